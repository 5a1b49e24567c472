/*
 * Hardware panel view model for one DAQ, produced by the async Create factory, which constructs it
 * and then initializes it. The constructor picks sub view models from the device's capabilities. A
 * Hall view is added for a Hall sensor, a piston motor view for purge, and a line motor view only
 * when the device has both purge and a line motor. InitializeAsync and Update run the chosen sub
 * view models one at a time, awaiting each before the next. When the source DaqViewModel closes,
 * this view model disposes itself and executes its close command.
 */
namespace Ixbelio.Daq
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    using Ixbelio.Framework;
    using Ixbelio.DevicesAsync;

    using NLog;
    using Ixbelio.Measurement;

    public class DaqHWViewModel : DeviceHWViewModel
    {
        #region FIELDS

        private List<HWViewModel> _subViewModels;

        #endregion FIELDS

        #region METHODS

        /// <summary>
        /// Use this instead of the private constructor, so the caller receives an instance whose
        /// sub view models are already initialized.
        /// </summary>
        public static async Task<DaqHWViewModel> Create(DaqViewModel daqUT) 
        {
            var vm = new DaqHWViewModel(daqUT);
            await vm.InitializeAsync();
            return vm;
        }

        private DaqHWViewModel(DaqViewModel daqUT)
        {
            // Subscribed first, so closing the DAQ view model later tears this panel down as well.
            daqUT.Closed += DaqUT_Closed;

            this.Daq = daqUT.Daq;
            _subViewModels = new List<HWViewModel>();

            if(this.Daq.HasHallSensor)
            {
                // The Hall and purge capabilities are handled as a Kips device, and the cast
                // throws InvalidCastException for any other Daq type.
                var daq = (Kips)this.Daq;

                HallVM = new HWHallViewModel(daq);
                _subViewModels.Add(HallVM);
            }

            if(this.Daq.HasPurge)
            {
                var daq = (Kips)this.Daq;

                // Each motor view receives the device's move and status calls, two positions of
                // its enum and a display label.
                PistonMotorVM = new HWMotorViewModel<PistonMotorPosition>(daq,
                                daq.KipsComm.MovePistonMotor, daq.KipsComm.GetPistonMotorStatus,
                                PistonMotorPosition.Measure, PistonMotorPosition.Purge, "Piston Motor");
                _subViewModels.Add(PistonMotorVM);
                
                if(this.Daq.HasLineMotor)
                {
                    LineMotorVM = new HWMotorViewModel<LineMotorPosition>(daq,
                                    daq.KipsComm.MoveLineMotor, daq.KipsComm.GetLineMotorStatus,
                                    LineMotorPosition.Cal, LineMotorPosition.Purge, "Line Motor");
                    _subViewModels.Add(LineMotorVM);
                }
            }
        }

        public override async Task InitializeAsync()
        {
            // The awaits run in sequence, in the order the sub view models were added. A failure
            // stops the sub view models that come after it.
            foreach(var vm in _subViewModels)
                await vm.InitializeAsync();
        }

        #endregion METHODS

        #region PROPERTIES

        public HWHallViewModel HallVM { get; private set; }
        public HWMotorViewModel<LineMotorPosition> LineMotorVM { get; private set; }
        public HWMotorViewModel<PistonMotorPosition> PistonMotorVM { get; private set; }
        public Daq Daq { get; private set; }

        #endregion PROPERTIES

        #region METHODS Overriden

        public override async Task Update()
        {
            // Call update for each of the sub viewmodels and await the answer
            foreach(var vm in _subViewModels)
                await vm.Update();
        }

        private void DaqUT_Closed(object sender, EventArgs e)
        {
            // Dispose runs before the close command executes.
            Dispose();
            base.CloseCommand.Execute(null);
        }

        #endregion METHODS Overriden
    }
}

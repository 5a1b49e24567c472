/*
 * Builds the hardware-control view model for one scanner from sub-view-models chosen by the
 * scanner's capabilities. Init, update and unit-change calls are passed to each sub-view-model in
 * turn. Create is the only entry point: it runs the private constructor and then awaits
 * InitializeAsync. When the scanner view model raises Closed, this object disposes itself and runs
 * CloseCommand.
 */
using Ixbelio.Measurement;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixbelio.Daq
{
    public class ScannerHWViewModel : DeviceHWViewModel
    {
        /// <summary>
        /// Holds the sub-view-models in creation order: the heater first if present, then at most
        /// one of solenoid, motor purge or Hall.
        /// </summary>
        private List<HWViewModel> _subViewModels;

        /// <summary>
        /// Async factory, because a constructor cannot await the sub-view-models' initialization.
        /// </summary>
        public static async Task<ScannerHWViewModel> Create(ScannerViewModel scannerUT)
        {
            var vm = new ScannerHWViewModel(scannerUT);
            await vm.InitializeAsync();
            return vm;
        }

        private ScannerHWViewModel(ScannerViewModel scannerUT)
        {
            scannerUT.Closed += ScannerUT_Closed;
            Scanner = scannerUT.Scanner;

            _subViewModels = new List<HWViewModel>();
            if (Scanner.HasHeater)
            {
                HeaterVM = new ScannerHWHeaterViewModel(Scanner);
                _subViewModels.Add(HeaterVM);
            }

            // Priority is solenoid purge, then motor purge, then Hall sensor, so HallVM is set
            // only when the scanner has neither purge type. A solenoid scanner with both line
            // pressure and a Hall sensor gets the line-pressure variant, and exactly one of the
            // two Has-solenoid flags is set.
            if (Scanner.HasSolenoidPurge)
            {
                if (Scanner.HasLinePressure && Scanner.HasHallSensor)
                {
                    SolenoidVM = new ScannerHWSolenoidLinePPurgeViewModel(Scanner);
                    HasSolenoidLineP = true;
                }
                else
                {
                    SolenoidVM = new ScannerHWSolenoidViewModel(Scanner);
                    HasSolenoidNoLineP = true;
                }
                _subViewModels.Add(SolenoidVM);
            }
            else if (Scanner.HasMotorPurge)
            {
                MotorPurgeVM = new ScannerHWMotorPurgeViewModel(Scanner);
                _subViewModels.Add(MotorPurgeVM);
            }
            else if (Scanner.HasHallSensor)
            {
                HallVM = new HWHallViewModel(Scanner);
                _subViewModels.Add(HallVM);
            }
        }

        /// <summary>
        /// Awaits each sub-view-model in sequence, so one finishes before the next starts, and an
        /// exception stops the rest.
        /// </summary>
        public override async Task InitializeAsync()
        {
            foreach (var vm in _subViewModels)
            {
                await vm.InitializeAsync();
            }
        }

        public Scanner Scanner { get; private set; }

        public ScannerHWHeaterViewModel HeaterVM { get; private set; }

        public HWHallViewModel HallVM { get; private set; }

        public ScannerHWSolenoidViewModel SolenoidVM { get; private set; }

        public ScannerHWMotorPurgeViewModel MotorPurgeVM { get; private set; }

        public bool HasSolenoidNoLineP { get; private set; }

        public bool HasSolenoidLineP { get; private set; }

        public override async Task Update()
        {
            foreach (var vm in _subViewModels)
            {
                await vm.Update();
            }
        }

        /// <summary>
        /// Disposes before running CloseCommand, so teardown happens before the view closes.
        /// </summary>
        private void ScannerUT_Closed(object sender, EventArgs e)
        {
            Dispose();
            CloseCommand.Execute(null);
        }

        /// <summary>
        /// The base unit is set before the unit is passed to each sub-view-model in list order.
        /// </summary>
        public async override Task SetPressureUnitAsync(PressureUnit pressureUnit)
        {
            await base.SetPressureUnitAsync(pressureUnit);

            foreach (var vm in _subViewModels)
            {
                await vm.SetPressureUnitAsync(pressureUnit);
            }
        }

        public async override Task SetTemperatureUnitAsync(TemperatureUnit temperatureUnit)
        {
                await base.SetTemperatureUnitAsync(temperatureUnit);

                foreach (var vm in _subViewModels)
                {
                    await vm.SetTemperatureUnitAsync(temperatureUnit);
                }
        }
    }
}

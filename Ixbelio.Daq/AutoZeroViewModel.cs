using Ixbelio.DevicesAsync;
using Ixbelio.Framework;
using Ixbelio.Measurement;
using Ixbelio.WpfControls;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Ixbelio.Daq
{
    /// <summary>
    /// View model of device auto zero.
    /// </summary>
    public class AutoZeroViewModel : OkCancelAsyncViewModel
    {

        #region Fields (2) 

        private List<CheckedItem<CommDevice>> _devices;
        private ReadOnlyCollection<CheckedItem<CommDevice>> _readOnlyDevices;

        #endregion Fields 

        #region Constructors (1) 

        /// <summary>
        /// Constructs an auto zero view model.
        /// </summary>
        /// <param name="devices">The sensors and/or devices in scope for the auto - zero attempt.</param>
        public AutoZeroViewModel(ICollection<CommDevice> devices)
        {
            // Only devices with a differential or dual-differential sensor are listed, all checked
            // at first. Other devices are left out.
            _devices = new List<CheckedItem<CommDevice>>(devices.Count);

            foreach (var dev in devices)
            {
                if (dev is Transducer && IsDifferential((Transducer)dev))
                {
                    _devices.Add(new CheckedItem<CommDevice>(dev, true));
                }
                else if (dev is Scanner && IsDifferential((Scanner)dev))
                {
                    _devices.Add(new CheckedItem<CommDevice>(dev, true));
                }
                else if (dev is Daq && IsDifferential((Daq)dev))
                {
                    _devices.Add(new CheckedItem<CommDevice>(dev, true));
                }
            }

            // A read-only wrapper over the same list, so check changes on items show through. The
            // list itself is not changed after construction.
            _readOnlyDevices = new ReadOnlyCollection<CheckedItem<CommDevice>>(_devices);

            // False when no device qualifies, including when the input is empty.
            CanAutoZero = _devices.Count > 0;
        }

        #endregion Constructors 

        #region Properties (2) 

        /// <summary>
        /// Gets the read only collection of checked item view model (which encapsulates device communication
        /// objects and IsChecked flag for view).
        /// </summary>
        public ReadOnlyCollection<CheckedItem<CommDevice>> Devices
        {
            get
            {
                return _readOnlyDevices;
            }
        }

        /// <summary>
        /// Gets a flag indicating whether any device is under test. If True, then Auto Zero command can then be used.
        /// This could happen if even a single device is in the list and this flag would be used to enable / disable auto zero button.
        /// </summary>
        public bool CanAutoZero { get; private set; }
        #endregion Properties 

        #region Methods (6) 

        /// <summary>
        /// Auto-zeroes all checked transducer input channels.
        /// </summary>
        private async Task AutoZero()
        {
            List<CommDevice> checkedDevices = GetCheckedDevices();

            // An empty selection shows a message and changes no device.
            if (checkedDevices.Count < 1)
            {
                WindowController.Show(new MessageViewModel("No devices are selected", "Auto-zero"));
                return;
            }

            foreach (var dev in checkedDevices)
            {
                DeviceComm comm = dev.Comm;

                // A failure to enter program mode is not caught. It leaves AutoZero, and the
                // remaining devices are not processed.
                await comm.RepeatAsync(() => comm.SetProgramMode());
                try
                {
                    await comm.RepeatAsync(() => comm.AutoZero());
                }
                catch (Exception e)
                {
                    WindowController.Show(new MessageViewModel(string.Format("Auto-zero of {0} failed:{1}{2}", dev.SerialNumber, Environment.NewLine, e.Message), "Auto-zero", MessageButtons.OK, MessageIcon.Error));
                }
                finally
                {
                    // Normal mode is restored even when auto-zero fails, before the next device is
                    // handled.
                    await comm.RepeatAsync(() => comm.SetNormalMode());
                }

            }

            // Shown after the last device, even if some of them failed.
            WindowController.Show(new MessageViewModel("Done", "Auto-zero", MessageButtons.OK, MessageIcon.Information));
        }

        /// <summary>
        /// Gets a list of devices that are checked for auto-zeroing.
        /// </summary>
        private List<CommDevice> GetCheckedDevices()
        {
            var checkedDevices = new List<CommDevice>(_devices.Count);

            foreach (var item in _devices)
            {
                if (item.IsChecked)
                {
                    checkedDevices.Add(item.Item);
                }
            }

            return checkedDevices;
        }

        /// <summary>
        /// Determines whether the specified transducer is a quasi-differential or differential transducer.
        /// </summary>
        /// <param name="transducer">A Transducer object.</param>
        /// <returns>True if quasi-differential or differential; otherwise false.</returns>
        private bool IsDifferential(Transducer transducer)
        {
            return transducer.Sensor.FullScale.Type == PressureType.Differential ||
                   transducer.Sensor.FullScale.Type == PressureType.DualDifferential;
        }

        /// <summary>
        /// Determines whether the specified scanner is a quasi-differential or differential scanner.
        /// Scanner is considered differential if atleast one difrerential input channels are present.
        /// </summary>
        /// <param name="scanner">A Scanner object.</param>
        /// <returns>True if quasi-differential or differential; otherwise false.</returns>
        private bool IsDifferential(Scanner scanner)
        {
            // Modules that are not present are skipped; one differential sensor in any present
            // module is enough.
            foreach (var module in scanner.Modules)
            {
                if (module.IsPresent)
                {
                    foreach (var sensor in module.Sensors)
                    {
                        if (sensor.FullScale.Type == PressureType.Differential ||
                            sensor.FullScale.Type == PressureType.DualDifferential)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Determines whether the specified DAQ is a quasi-differential or differential DAQ.
        /// DAQ is considered differential if atleast one difrerential input channels are present.
        /// </summary>
        /// <param name="daq">A Daq object.</param>
        /// <returns>True if quasi-differential or differential; otherwise false.</returns>
        private bool IsDifferential(Daq daq)
        {
            // A DAQ with no sensors counts as not differential.
            foreach (var sensor in daq.Sensors)
            {
                if (sensor.PressureType == PressureType.Differential ||
                    sensor.PressureType == PressureType.DualDifferential)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Override to continue auto-zeroing.
        /// </summary>
        protected override async Task ContinueAsync()
        {
            await AutoZero();

            // The window closes after AutoZero returns, including when nothing was selected.
            CloseViewCommand.Execute(null);
        }

        #endregion Methods 

    }
}

/*
 * Keeps a hardware control window over a collection of device view models and polls each device's
 * hardware once a second. Adding or removing a device raises a change for NoDevices, and closing
 * the window stops the polling timer. Temperature and pressure unit changes are passed straight
 * through to the device collection.
 */
using System;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Windows.Input;
using System.Windows.Threading;

using NLog;

using Ixbelio.Framework;
using Ixbelio.Measurement;
using Ixbelio.DevicesAsync;
using System.Threading.Tasks;

namespace Ixbelio.Daq
    {
    /// <summary>
    /// Hardware control dialog for all DEvices
    /// </summary>
    public class DevicesHWViewModel : WindowCollectionViewModel<DeviceHWViewModel>
        {
        #region Construction

        /// <summary>
        /// Create an instance, requires a collection.
        /// </summary>
        public DevicesHWViewModel(bool closeOnEmpty)
            : base( closeOnEmpty, new HWCollectionViewModel (closeOnEmpty))
            {
            Name = "Hardware Control";
            Collection.ItemAdded    += Collection_ItemAddedOrRemoved;
            Collection.ItemRemoved  += Collection_ItemAddedOrRemoved;
            // A DispatcherTimer raises Tick on the dispatcher thread, so ticks do not run in
            // parallel; they can only interleave where one tick awaits a device update.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += Timer_Tick;
            _timer.Start();
            // Stops polling once the window is closed, so devices are no longer updated for a view
            // that is gone.
            Closed += (s, e) => _timer.Stop();
            }
        #endregion

        /// <summary>
        /// OK button just closes dialog.
        /// </summary>
        public ICommand OKCommand
            {
            get
            {
                if ( _okCommand == null)
                {
                    _okCommand = new RelayCommand( ( x) =>
                                                                {
                                                                CloseViewCommand.Execute( null);
                                                                });  // Action
                    }
                return _okCommand;
                }
        
            }


        /// <summary>
        /// Devices having hardware
        /// </summary>
        public HWCollectionViewModel DevicesHW
            { get { return Collection as HWCollectionViewModel; } }



        /// <summary>
        /// Whether there are no devices.
        /// </summary>
        public bool NoDevices
            {
            get
           {
                return DevicesHW.Count < 1;
                }
        }


        public async  Task SetTemperatureUnitAsync( TemperatureUnit temperatureUnit)
            {
            await DevicesHW.SetTemperatureUnitAsync( temperatureUnit);
            }

        public async  Task SetPressureUnitAsync( PressureUnit pressureUnit)
            { 
                await DevicesHW.SetPressureUnitAsync( pressureUnit);
            }


        /// <summary>
        /// Both adding and removing can change the device count, so NoDevices is re-raised in
        /// either case.
        /// </summary>
        private void Collection_ItemAddedOrRemoved( object sender, CollectionEventArgs<DeviceHWViewModel> e)
            {
            NotifyPropertyChanged("NoDevices");
            }

        /// <summary>
        /// Polls the hardware of each device whose last poll is done.
        /// </summary>
        private async void Timer_Tick( object sender, EventArgs e)
            {
            // Devices already being updated are skipped, and the list is copied first so the loop
            // walks a fixed set of devices across its awaits.
            foreach (DeviceHWViewModel device in DevicesHW.Collection.Where(d => !d.Updating).ToList())
                {
                if (device.Updating)    // a later tick took it while this one waited on an earlier device
                    continue;
                // The flag is set before the await, so a tick that fires while this update is
                // still running skips this device.
                device.Updating = true;
                // An exception from one device's update is caught, so the loop moves on to the
                // next device and the flag below is still cleared.
                try
                    {
                    await device.Update();
                    }
                catch
                    {
                    }
                device.Updating = false;
                }
            }

        private DispatcherTimer _timer;

        #region Commands
        private RelayCommand _okCommand;
        #endregion
        }
    }

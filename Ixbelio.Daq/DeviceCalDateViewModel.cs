/*
 * Backs a calibration-date dialog. Each device group becomes a CalDateViewModel, and continuing
 * saves every entry's dates one after another before closing the view.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Threading.Tasks;

using Ixbelio.Framework;

namespace Ixbelio.Daq
{
    public class DeviceCalDateViewModel : OkCancelAsyncViewModel
    {
        /// <summary>
        /// Name is fixed text, while the name and subName arguments fill DeviceName and UserString.
        /// </summary>
        public DeviceCalDateViewModel(IList<CalDateDeviceGroup> deviceGroups, string name, string subName)
        {
            Name = "Calibration Date";
            DeviceName = name;
            UserString = subName;

            CalDates = new List<CalDateViewModel>();

            foreach (var group in deviceGroups)
            {
                CalDates.Add(new CalDateViewModel(group));
            }
        }

        public string DeviceName
        {
            get;
            private set;
        }

        public string UserString
        {
            get;
            private set;
        }
        /// <summary>
        /// False when subName was null or empty.
        /// </summary>
        public bool ShowUserName
        {
            get
            {
                return !string.IsNullOrEmpty(UserString);
            }
        }

        public List<CalDateViewModel> CalDates
        {
            get;
            private set;
        }

        /// <summary>
        /// All saves are awaited before closing, so an exception from any SetCalDates leaves the
        /// view open and skips the remaining entries.
        /// </summary>
        protected override async Task ContinueAsync()
        {
            await SetCalDates();
            CloseViewCommand.Execute(null); 
        }

        private async Task SetCalDates()
        {
            foreach (var cal in CalDates)
            {
                await cal.SetCalDates();
            }
        }
    }
}

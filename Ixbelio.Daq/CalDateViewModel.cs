using System;
using System.Threading.Tasks;
using Ixbelio.Framework;

namespace Ixbelio.Daq
{
    /// <summary>
    /// The calibration and due dates to write to a group of devices.
    /// </summary>
    public class CalDateViewModel : BaseViewModel
    {
        /// <summary>
        /// Pre-selects today as the calibration date; the due date starts empty.
        /// </summary>
        public CalDateViewModel(CalDateDeviceGroup group)
        {
            Group = group;
            Name = group.Name;
            CalDate = DateTime.Today;
        }

        public CalDateDeviceGroup Group { get; private set; }

        /// <summary>
        /// Gets or sets the calibration date; none: nothing is written
        /// </summary>
        public DateTime? CalDate { get; set; }

        /// <summary>
        /// Gets or sets the calibration due date; none: the due date is left
        /// </summary>
        public DateTime? CalDueDate { get; set; }

        /// <summary>
        /// Writes the dates to the devices and marks their calibration date changed
        /// </summary>
        public async Task SetCalDates()
        {
            // Without a calibration date nothing is written, not even a due date.
            if (!CalDate.HasValue)
                return;

            foreach (CalDevice device in Group.Devices)
            {
                // The device is written before its cached date and change flag are set, so a
                // failed write leaves them unchanged. Devices earlier in the loop keep their new
                // dates.
                await device.WriteCalibrationDate(CalDate.Value);
                device.CalDate = CalDate;
                device.CalDateChanged = true;

                if (CalDueDate.HasValue)
                {
                    // The due date is written only after the calibration date has been.
                    await device.WriteCalibrationDueDate(CalDueDate.Value);
                    device.CalDueDate = CalDueDate;
                }
            }
        }
    }
}

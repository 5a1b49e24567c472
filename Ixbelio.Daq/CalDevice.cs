using Ixbelio.DevicesAsync;
using System;
using System.Threading.Tasks;

namespace Ixbelio.Daq
{
    /// <summary>
    /// Dates are held as nullable properties; "not set" is null rather than a sentinel date.
    /// </summary>
    public abstract class CalDevice : Device, ICalibratable
    {
        #region member variables

        private DateTime? _priorCalDate;
        private DateTime? _calDate;
        private DateTime? _calDueDate;

        #endregion

        #region ICalDevice Members

        public abstract Task<DateTime> ReadManufactureDate();
        public abstract Task WriteCalibrationDate(DateTime date);
        public abstract Task<DateTime> ReadCalibrationDate();
        public abstract Task WriteCalibrationDueDate(DateTime date);
        public abstract Task<DateTime> ReadCalibrationDueDate();

        /// <summary>
        /// The prior calibration date
        /// </summary>
        public DateTime? PriorCalDate
        {
            get { return _priorCalDate; }
            set
            {
                if (_priorCalDate == value)
                    return;
                _priorCalDate = value;
                NotifyPropertyChanged("PriorCalDate");
            }
        }

        /// <summary>
        /// The calibration date
        /// </summary>
        public DateTime? CalDate
        {
            get { return _calDate; }
            set
            {
                if (_calDate == value)
                    return;
                _calDate = value;
                NotifyPropertyChanged("CalDate");
            }
        }

        /// <summary>
        /// The calibration due date
        /// </summary>
        public DateTime? CalDueDate
        {
            get { return _calDueDate; }
            set
            {
                // Nullable comparison, so assigning null over null or the same date again raises
                // no notification.
                if (_calDueDate == value)
                    return;
                _calDueDate = value;
                NotifyPropertyChanged("CalDueDate");
                // HasCalDue has no setter and is computed from CalDueDate, so its change must be
                // announced here or bound views would keep showing the old state.
                NotifyPropertyChanged("HasCalDue");
            }
        }

        /// <summary>
        /// Gets whether the calibration due date is set
        /// </summary>
        public bool HasCalDue
        {
            get { return CalDueDate.HasValue; }
        }

        /// <summary>
        /// True if the calibration date has been updated
        /// </summary>
        public bool CalDateChanged { get; set; }

        /// <summary>
        /// Gets the manufacture date
        /// </summary>
        public DateTime? ManufactureDate { get; protected set; }

        /// <summary>
        /// Gets whether the sensor calibration has expired
        /// </summary>
        public virtual bool CalExpired
        {
            get
            {
                // Calibration always OK if option is not set
                if (!UserOptions.CalWarnDue)
                    return false;
                // Calibration OK if there is no calibration due date
                if (!CalDueDate.HasValue)
                    return false;
                // Uses local time, and expiry is strictly after the due date: a due date equal to
                // now still counts as valid.
                return DateTime.Now > CalDueDate.Value;
            }
        }

        #endregion
    }
}

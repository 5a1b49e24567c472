using System;
using System.Threading.Tasks;
using Ixbelio.Measurement;
using Ixbelio.Utilities;

namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// Commands of a pressure transducer. Replies: one line; pressures "value unit type" (e.g. "15 psi Absolute");
    /// dates yyyy-MM-dd ("Not set" when unset); modes and formats by enum name. Set commands echo the value set.
    /// </summary>
    public abstract class TransducerComm : DeviceComm
    {
        #region Modes

        public override DeviceType Type { get { return DeviceType.Transducer; } }

        /// <summary>Puts the transducer in program mode: "MD Program".</summary>
        public override Task SetProgramMode() => Write("{0} MD {1}", "Program");

        /// <summary>Puts the transducer back in normal mode: "MD Normal".</summary>
        public override Task SetNormalMode() => Write("{0} MD {1}", "Normal");

        /// <summary>Sets the operating mode: "MD mode".</summary>
        public Task SetMode(TransducerMode mode) => Write("{0} MD {1}", mode);

        /// <summary>Sets the stream format: "FO format".</summary>
        public Task SetFormat(TransducerStreamFormat format) => Write("{0} FO {1}", format);

        #endregion

        #region Sampling

        /// <summary>Reads the sampling rate (kHz): "SR".</summary>
        public Task<float> ReadPressureSamplingRate_kHz() => Read(ParseFloat, "{0} SR");

        /// <summary>Sets the sampling rate (kHz): "SR value".</summary>
        public Task SetPressureSamplingRate(float rate_kHz) => Write("{0} SR {1}", rate_kHz);

        /// <summary>Reads the filter corner frequency (Hz): "FI"; null when it is none of the percentages of the sampling rate given.</summary>
        public Task<TransducerFilterFrequencyPercent?> ReadFilterFrequency(float samplingRate_kHz)
        {
            // The device replies in Hz, so the percent can only be found against the sampling
            // rate. Read SR first and pass it in kHz.
            return Read(r => TransducerFilter.GetFilterFrequencyPercent(ParseInt(r), samplingRate_kHz), "{0} FI");
        }

        /// <summary>Sets the filter corner frequency in percent of the sampling rate: "FI PE percent".</summary>
        public Task SetFilter(TransducerFilterFrequencyPercent frequency) => Write("{0} FI PE {1}", frequency.GetEnumValue());

        #endregion

        #region Pressure and coefficients

        /// <summary>Reads the full scale: "FS".</summary>
        public Task<Pressure> ReadFS() => Read(ParsePressure, "{0} FS");

        /// <summary>Reads the pressure: "PR".</summary>
        public Task<double> ReadPressure() => Read(ParseDouble, "{0} PR");

        /// <summary>Reads the pressure type: "PR TY".</summary>
        public Task<PressureType> ReadPressureType() => Read(ParseEnum<PressureType>, "{0} PR TY");

        /// <summary>Reads the offset: "OF".</summary>
        public Task<double> ReadOffset() => Read(ParseDouble, "{0} OF");

        /// <summary>Sets the offset: "OF value".</summary>
        public Task SetOffset(double offset) => Write("{0} OF {1}", offset);

        /// <summary>Reads the slope: "SL".</summary>
        public Task<double> ReadSlope() => Read(ParseDouble, "{0} SL");

        /// <summary>Sets the slope: "SL value".</summary>
        public Task SetSlope(double slope) => Write("{0} SL {1}", slope);

        #endregion

        #region Dates

        /// <summary>Reads the manufacture date: "DA MA".</summary>
        public Task<DateTime> ReadManufactureDate() => Read(ParseDate, "{0} DA MA");

        /// <summary>Reads the calibration date: "DA CA".</summary>
        public Task<DateTime> ReadCalibrationDate() => Read(ParseDate, "{0} DA CA");

        /// <summary>Reads the calibration due date: "DA DU".</summary>
        public Task<DateTime> ReadCalibrationDueDate() => Read(ParseDate, "{0} DA DU");

        /// <summary>Writes the calibration date: "DA CA yyyy-MM-dd".</summary>
        public Task WriteCalibrationDate(DateTime date) => Write("{0} DA CA {1}", FormatDate(date));

        /// <summary>Writes the calibration due date: "DA DU yyyy-MM-dd".</summary>
        public Task WriteCalibrationDueDate(DateTime date) => Write("{0} DA DU {1}", FormatDate(date));

        #endregion
    }
}

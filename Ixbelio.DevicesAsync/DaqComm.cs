using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixbelio.Measurement;

namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// Commands of a DAQ (KDAQ, KIPS). Channels count from 0. Replies: one line; lists comma-separated, one item per
    /// channel for the "CH AL" reads; dates yyyy-MM-dd ("Not set" when unset); ranges "min max" pairs; sensor types
    /// "Class [PressureType]" (e.g. "Pressure Absolute", "Voltage"); modes and formats by enum name. Set commands echo the value set.
    /// </summary>
    public abstract class DaqComm : DeviceComm
    {
        #region Modes

        /// <summary>Puts the DAQ in program mode: "MD Program".</summary>
        public override Task SetProgramMode() => Write("{0} MD {1}", "Program");

        /// <summary>Puts the DAQ back in normal mode: "MD Normal".</summary>
        public override Task SetNormalMode() => Write("{0} MD {1}", "Normal");

        /// <summary>Sets the mode the DAQ starts in: "MD DE mode".</summary>
        public Task SetDefaultMode(DaqMode mode) => Write("{0} MD DE {1}", mode);

        /// <summary>Sets the stream format: "FO format".</summary>
        public Task SetFormat(DaqStreamFormat format) => Write("{0} FO {1}", format);

        /// <summary>Reads the number of samples per streamed packet: "ST PK".</summary>
        public Task<int> GetSamplesPerPacket() => Read(ParseInt, "{0} ST PK");

        #endregion

        #region Sampling rates

        /// <summary>Reads the sampling rates (kHz): "SR LI"; after a timeout it calls reconnect and asks once more.</summary>
        public async Task<List<float>> GetPressureSamplingRates(Func<Task> reconnect)
        {
            // Kept as a delegate so the identical request can be sent again after reconnecting.
            // Count -1 accepts any number of rates.
            Func<Task<float[]>> read = () => Read(r => ParseList(r, -1, ParseFloat), "{0} SR LI");
            try
            {
                return (await read()).ToList();
            }
            catch (TimeoutException)
            {
                // Only one retry is made; a second timeout, or any other exception, reaches the
                // caller.
                await reconnect();
                return (await read()).ToList();
            }
        }

        /// <summary>Reads the sampling rate (kHz): "SR".</summary>
        public Task<float> ReadPressureSamplingRate_kHz() => Read(ParseFloat, "{0} SR");

        /// <summary>Selects a sampling rate by its index in the rate list: "SR IN i".</summary>
        public Task SetPressureSamplingRate(int index) => Write("{0} SR IN {1}", index);

        #endregion

        #region Channels

        /// <summary>Reads the number of channel slots: "LA CH".</summary>
        public Task<int> ReadMaxChannels() => Read(ParseInt, "{0} LA CH");

        /// <summary>Reads the serial number of every channel, "Missing" for an empty slot: "CH AL SE".</summary>
        public Task<string[]> ReadAllChannelsSerialNum(int maxChannels) => Read(r => ParseList(r, maxChannels, s => s), "{0} CH AL SE");

        /// <summary>Reads the serial number of a channel's sensor: "CH c SE".</summary>
        public Task<string> ReadChannelSerialNum(int channel) => Read(r => r, "{0} CH {1} SE", channel);

        /// <summary>Reads the part number of a channel's sensor: "CH c PA".</summary>
        public Task<string> ReadChannelPartNum(int channel) => Read(r => r, "{0} CH {1} PA", channel);

        /// <summary>Reads user string num of a channel's sensor: "CH c EE ST num".</summary>
        public Task<string> ReadUserString(int channel, int num) => Read(r => r, "{0} CH {1} EE ST {2}", channel, num);

        /// <summary>Reads the sensor type of a channel: "CH c TY".</summary>
        public Task<SensorType> ReadSensorType(int channel) => Read(ParseSensorType, "{0} CH {1} TY", channel);

        /// <summary>Reads the sensor type of every channel: "CH AL TY".</summary>
        public Task<SensorType[]> ReadSensorTypeAllChannels(int maxChannels) => Read(r => ParseList(r, maxChannels, ParseSensorType), "{0} CH AL TY");

        /// <summary>
        /// For example, "Pressure Gauge" gives Pressure and Gauge, while "Voltage" gives
        /// PressureType.Unknown. Names are matched ignoring case. An unknown name throws, and Read
        /// wraps that.
        /// </summary>
        private static SensorType ParseSensorType(string s)
        {
            string[] t = s.Split(' ');
            return new SensorType(ParseEnum<SensorClass>(t[0]), t.Length > 1 ? ParseEnum<PressureType>(t[1]) : PressureType.Unknown);
        }

        #endregion

        #region Dates

        /// <summary>Reads the manufacture date of a channel's sensor: "CH c DA MA".</summary>
        public Task<DateTime> ReadManufactureDate(int channel) => Read(ParseDate, "{0} CH {1} DA MA", channel);

        /// <summary>Reads the calibration date of a channel's sensor: "CH c DA CA".</summary>
        public Task<DateTime> ReadCalibrationDate(int channel) => Read(ParseDate, "{0} CH {1} DA CA", channel);

        /// <summary>Reads the calibration due date of a channel's sensor: "CH c DA DU".</summary>
        public Task<DateTime> ReadCalibrationDueDate(int channel) => Read(ParseDate, "{0} CH {1} DA DU", channel);

        /// <summary>Writes the calibration date of a channel's sensor: "CH c DA CA yyyy-MM-dd".</summary>
        public Task WriteCalibrationDate(int channel, DateTime date) => Write("{0} CH {1} DA CA {2}", channel, FormatDate(date));

        /// <summary>Writes the calibration due date of a channel's sensor: "CH c DA DU yyyy-MM-dd".</summary>
        public Task WriteCalibrationDueDate(int channel, DateTime date) => Write("{0} CH {1} DA DU {2}", channel, FormatDate(date));

        #endregion

        #region Ranges

        /// <summary>Reads the voltage ranges of a channel: "CH c RA V".</summary>
        public Task<DaqRanges> ReadChanVRanges(int channel) => Read(ParseRanges, "{0} CH {1} RA V", channel);

        /// <summary>Reads the pressure ranges of a channel's sensor: "CH c RA P".</summary>
        public Task<DaqRanges> ReadSensorPRanges(int channel) => Read(ParseRanges, "{0} CH {1} RA P", channel);

        /// <summary>Reads the number of a channel's active voltage range, "None" when none: "CH c RA V AC".</summary>
        public Task<DaqActiveRange> ReadChanActiveVRange(int channel) => Read(ParseActiveRange, "{0} CH {1} RA V AC", channel);

        /// <summary>Reads the number of a sensor's active pressure range, "None" when none: "CH c RA P AC".</summary>
        public Task<DaqActiveRange> ReadSensorActivePRange(int channel) => Read(ParseActiveRange, "{0} CH {1} RA P AC", channel);

        /// <summary>Selects a channel's active voltage range: "CH c RA V AC num".</summary>
        public Task SetChanActiveVRange(int channel, int range) => Write("{0} CH {1} RA V AC {2}", channel, range);

        /// <summary>Selects a sensor's active pressure range: "CH c RA P AC num".</summary>
        public Task SetSensorActivePRange(int channel, int range) => Write("{0} CH {1} RA P AC {2}", channel, range);

        /// <summary>Reads the full scale of a channel: "CH c FS".</summary>
        public Task<double> ReadFS(int channel) => Read(ParseDouble, "{0} CH {1} FS", channel);

        /// <summary>
        /// For example, "0 10,0 100" gives spans (0,10,#0) and (0,100,#1), so Num is the position
        /// in the reply. A space after a comma leaves an empty first token that fails to parse.
        /// </summary>
        private static DaqRanges ParseRanges(string s)
        {
            return new DaqRanges(ParseList(s, -1, r => r.Split(' ')).Select((r, i) => new DaqSpan(ParseDouble(r[0]), ParseDouble(r[1]), i)).ToList());
        }

        private static DaqActiveRange ParseActiveRange(string s)
        {
            // Any reply other than exactly "None" must be an integer.
            return new DaqActiveRange(s == "None" ? (int?)null : ParseInt(s));
        }

        #endregion

        #region Outputs and coefficients

        /// <summary>Reads the output of a channel: "CH c OU".</summary>
        public Task<float> ReadOutput(int channel) => Read(ParseFloat, "{0} CH {1} OU", channel);

        /// <summary>Reads the output of every channel: "CH AL OU".</summary>
        public Task<double[]> ReadOutputAllChannels(int maxChannels) => Read(r => ParseList(r, maxChannels, ParseDouble), "{0} CH AL OU");

        /// <summary>Reads the sensor offset of every channel: "CH AL OF".</summary>
        public Task<double[]> ReadSensorOffsetAll(int maxChannels) => Read(r => ParseList(r, maxChannels, ParseDouble), "{0} CH AL OF");

        /// <summary>Reads the sensor slope of every channel: "CH AL SL".</summary>
        public Task<double[]> ReadSensorSlopeAll(int maxChannels) => Read(r => ParseList(r, maxChannels, ParseDouble), "{0} CH AL SL");

        /// <summary>Sets the sensor offset of a channel: "CH c OF value".</summary>
        public Task SetSensorOffset(int channel, double offset) => Write("{0} CH {1} OF {2}", channel, offset);

        /// <summary>Sets the sensor slope of a channel: "CH c SL value".</summary>
        public Task SetSensorSlope(int channel, double slope) => Write("{0} CH {1} SL {2}", channel, slope);

        #endregion
    }
}

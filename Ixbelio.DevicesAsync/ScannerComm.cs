using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixbelio.Measurement;
using Ixbelio.Utilities;

namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// Commands of a pressure scanner. Modules and channels count from 0. Replies: one line; lists comma-separated;
    /// pressures "value unit type" (e.g. "15 psi Absolute"); dates yyyy-MM-dd ("Not set" when unset); switches ON/OFF;
    /// modes, formats and positions by enum name. Set commands echo the value set.
    /// </summary>
    public abstract class ScannerComm : DeviceComm, IHallBlockDeviceComm
    {
        #region Static members

        /// <summary>
        /// Lowest firmware versions for the features their names give; nothing in this class checks
        /// them, so any gating happens where they are read.
        /// </summary>
        public static readonly FirmwareVersion MinModbusLockVersion = new FirmwareVersion(2, 0, 0);
        public static readonly FirmwareVersion MinScannerBakeVersion = new FirmwareVersion(2, 1, 0);
        public static readonly FirmwareVersion MinSamplingListVersion = new FirmwareVersion(2, 2, 0);
        public static readonly FirmwareVersion MinDualRangeVersion = new FirmwareVersion(2, 3, 0);

        /// <summary>Pressure sampling rates (Hz) of the high-speed mode, and of its every-sample variant.</summary>
        public static readonly int[] PressureSamplingRatesHi = { 1000, 500, 250, 100, 50, 20, 10 };
        /// <summary>
        /// Same length and order as PressureSamplingRatesHi, so one rate index picks a rate in
        /// either list; the lists differ only at the three fastest rates, e.g. index 0 is 1000 Hz
        /// in one and 800 Hz in the other.
        /// </summary>
        public static readonly int[] PressureSamplingRatesHiEvery = { 800, 400, 200, 100, 50, 20, 10 };

        /// <summary>Names of the solenoid positions, indexed by (int)SolenoidPurgePosition.</summary>
        public static readonly string[] SolenoidPositions = Enum.GetNames(typeof(SolenoidPurgePosition));

        /// <summary>Names of the temperature sampling times, indexed by (int)ScannerTemperatureSamplingTime.</summary>
        public static readonly string[] TemperatureSamplingTimes = Enum.GetValues(typeof(ScannerTemperatureSamplingTime)).Cast<Enum>().Select(t => t.GetEnumDescription()).ToArray();

        /// <summary>Reply of a scanner that refuses to move its solenoids while the line pressure is too high.</summary>
        public const string LinePressureTooHigh = "Line pressure too high";

        /// <summary>Gets the name of a temperature sampling time.</summary>
        public static string TemperatureSamplingTimeToString(ScannerTemperatureSamplingTime time) => TemperatureSamplingTimes[(int)time];

        /// <summary>Gets the temperature sampling time of a name; null when the name is not one.</summary>
        public static ScannerTemperatureSamplingTime? StringToTemperatureSamplingTime(string name)
        {
            // IndexOf compares exactly and is case-sensitive, so "one shot" gives null. The index
            // equals the enum value only because the members are numbered 0 to 3 in declaration
            // order.
            int i = Array.IndexOf(TemperatureSamplingTimes, name);
            return i < 0 ? (ScannerTemperatureSamplingTime?)null : (ScannerTemperatureSamplingTime)i;
        }

        #endregion

        #region Modes

        public override DeviceType Type { get { return DeviceType.Scanner; } }

        /// <summary>Puts the scanner in program mode: "MD Program".</summary>
        public override Task SetProgramMode() => SetMode(ScannerMode.Program);

        /// <summary>Puts the scanner back in normal mode: "MD Normal".</summary>
        public override Task SetNormalMode() => SetMode(ScannerMode.Normal);

        /// <summary>Sets the operating mode: "MD mode".</summary>
        public Task SetMode(ScannerMode mode) => Write("{0} MD {1}", mode);

        /// <summary>Sets the mode the scanner starts in: "MD DE mode".</summary>
        public Task SetDefaultMode(ScannerMode mode) => Write("{0} MD DE {1}", mode);

        #endregion

        #region Layout

        /// <summary>Reads the number of module slots: "LA MO".</summary>
        public Task<int> ReadMaxModules() => Read(ParseInt, "{0} LA MO");

        /// <summary>Reads the number of A2Ds per module: "LA AD".</summary>
        public Task<int> ReadNumA2DsPerModule() => Read(ParseInt, "{0} LA AD");

        /// <summary>Reads the number of sensors per module: "LA SE".</summary>
        public Task<int> ReadNumSensorsPerModule() => Read(ParseInt, "{0} LA SE");

        /// <summary>Reads a module's serial number, "Module Missing" or "Module Unsupported": "MO m SE".</summary>
        public Task<string> ReadModuleSerialNum(int module) => Read(r => r, "{0} MO {1} SE", module);

        /// <summary>Reads user string num of a module: "MO m EE ST num".</summary>
        public Task<string> ReadUserString(int module, int num) => Read(r => r, "{0} MO {1} EE ST {2}", module, num);

        #endregion

        #region Sampling rates

        /// <summary>Reads the first numRates sampling rates (Hz) of the scanner's list: "SR LI n"; without the list, the high-speed rates.</summary>
        public async Task<List<int>> GetPressureSamplingRates(bool samplingList, int numRates)
        {
            // Without the sampling list, Take caps the count at the seven fixed rates, so asking
            // for 10 returns 7 and a negative count returns an empty list.
            return samplingList ? (await Read(r => ParseList(r, numRates, ParseInt), "{0} SR LI {1}", numRates)).ToList()
                : PressureSamplingRatesHi.Take(numRates).ToList();
        }

        /// <summary>Reads the pressure sampling rate (Hz): "SR"; without the sampling list the reply is an index in PressureSamplingRatesHi.</summary>
        public Task<int> ReadPressureSamplingRate(bool samplingList) => Read(r => samplingList ? ParseInt(r) : PressureSamplingRatesHi[ParseInt(r)], "{0} SR");

        /// <summary>Selects a sampling rate by its index in the rate list: "SR IN i".</summary>
        public Task SetPressureSamplingRate(int index) => Write("{0} SR IN {1}", index);

        /// <summary>Selects the high-speed (ON) or low-speed (OFF) rate list: "SR HI ON|OFF".</summary>
        public Task SetHiLoPressureSamplingRate(bool highSpeed) => Write("{0} SR HI {1}", OnOff(highSpeed));

        /// <summary>Reads the temperature sampling time: "TE SA".</summary>
        public Task<ScannerTemperatureSamplingTime> ReadTemperatureSamplingTime() => Read(ParseEnum<ScannerTemperatureSamplingTime>, "{0} TE SA");

        /// <summary>Sets the temperature sampling time: "TE SA time".</summary>
        public Task SetTemperatureSamplingTime(ScannerTemperatureSamplingTime time) => Write("{0} TE SA {1}", time);

        #endregion

        #region Full scale and ranges

        /// <summary>Reads the full scale of every channel: "FS AL".</summary>
        public Task<Pressure[]> ReadFSAllChannels(int maxChannels) => Read(r => ParseList(r, maxChannels, ParsePressure), "{0} FS AL");

        /// <summary>Reads the full scale of a channel: "FS ch".</summary>
        public Task<Pressure> ReadFS(int channel) => Read(ParsePressure, "{0} FS {1}", channel);

        /// <summary>Reads the full scales of a module's ranges: "MO m RA".</summary>
        public async Task<List<Pressure>> ReadAllRanges(int module) => (await Read(r => ParseList(r, -1, ParsePressure), "{0} MO {1} RA", module)).ToList();

        /// <summary>Reads a module's active range as "num,pressure": "MO m RA AC".</summary>
        public Task<Tuple<int, Pressure>> ReadCurrentRange(int module)
        {
            // Only the first two comma fields are used, e.g. "1,15 psi Absolute" gives (1, 15 psi
            // Absolute). Extra fields are ignored, and a reply with no comma throws
            // IndexOutOfRangeException.
            return Read(r => Tuple.Create(ParseInt(r.Split(',')[0]), ParsePressure(r.Split(',')[1])), "{0} MO {1} RA AC", module);
        }

        /// <summary>Selects a module's active range: "MO m RA AC num".</summary>
        public Task SetCurrentRange(int module, int range) => Write("{0} MO {1} RA AC {2}", module, range);

        /// <summary>Reads the compensated temperature span "min max" of each of a module's ranges: "MO m CT".</summary>
        public async Task<List<Tuple<double, double>>> ReadAllCompenstationTemperatures(int module)
        {
            // Each list item is split on a space into min and max, e.g. "-20 60" gives (-20, 60).
            // An item without a space throws IndexOutOfRangeException.
            return (await Read(r => ParseList(r, -1, s => Tuple.Create(ParseDouble(s.Split(' ')[0]), ParseDouble(s.Split(' ')[1]))), "{0} MO {1} CT", module)).ToList();
        }

        #endregion

        #region Dates

        /// <summary>Reads a module's manufacture date: "MO m DA MA".</summary>
        public Task<DateTime> ReadManufactureDate(int module) => Read(ParseDate, "{0} MO {1} DA MA", module);

        /// <summary>Reads a module's calibration date: "MO m DA CA".</summary>
        public Task<DateTime> ReadCalibrationDate(int module) => Read(ParseDate, "{0} MO {1} DA CA", module);

        /// <summary>Reads a module's calibration due date: "MO m DA DU".</summary>
        public Task<DateTime> ReadCalibrationDueDate(int module) => Read(ParseDate, "{0} MO {1} DA DU", module);

        /// <summary>Writes a module's calibration date: "MO m DA CA yyyy-MM-dd".</summary>
        public Task WriteCalibrationDate(int module, DateTime date) => Write("{0} MO {1} DA CA {2}", module, FormatDate(date));

        /// <summary>Writes a module's calibration due date: "MO m DA DU yyyy-MM-dd".</summary>
        public Task WriteCalibrationDueDate(int module, DateTime date) => Write("{0} MO {1} DA DU {2}", module, FormatDate(date));

        #endregion

        #region Pressures and coefficients

        /// <summary>Reads the pressure of a channel: "PR ch".</summary>
        public Task<double> ReadPressure(int channel) => Read(ParseDouble, "{0} PR {1}", channel);

        /// <summary>Reads the pressure type of a channel: "PR TY ch".</summary>
        public Task<PressureType> ReadPressureType(int channel) => Read(ParseEnum<PressureType>, "{0} PR TY {1}", channel);

        /// <summary>Reads the pressures of all channels: "PR AL".</summary>
        public Task<double[]> ReadPressureAllChannels(int maxChannels) => Read(r => ParseList(r, maxChannels, ParseDouble), "{0} PR AL");

        /// <summary>Reads the reference temperature: "TE RE".</summary>
        public Task<float> ReadReferenceTemperature() => Read(ParseFloat, "{0} TE RE");

        /// <summary>Reads the offsets of all channels: "OF AL".</summary>
        public Task<double[]> ReadOffsetAllChannels(int maxChannels) => Read(r => ParseList(r, maxChannels, ParseDouble), "{0} OF AL");

        /// <summary>Reads the slopes of all channels: "SL AL".</summary>
        public Task<double[]> ReadSlopeAllChannels(int maxChannels) => Read(r => ParseList(r, maxChannels, ParseDouble), "{0} SL AL");

        /// <summary>Sets the offset of a channel: "OF ch value".</summary>
        public Task SetOffset(int channel, double offset) => Write("{0} OF {1} {2}", channel, offset);

        /// <summary>Sets the slope of a channel: "SL ch value".</summary>
        public Task SetSlope(int channel, double slope) => Write("{0} SL {1} {2}", channel, slope);

        /// <summary>Stores the present temperature as the zero's reference and answers it: "TE TA".</summary>
        public Task<float> TakeTemperature() => Read(ParseFloat, "{0} TE TA");

        #endregion

        #region Streaming set-up

        /// <summary>Reads the streamed channels, as [A2D, slot]: "CH".</summary>
        public Task<int[,]> ReadChannels(int maxA2Ds) => Read(r => ParseChannels(r, maxA2Ds), "{0} CH");

        /// <summary>Selects the streamed channels ("*" or "0,3,7") and answers the channels streamed, as [A2D, slot]: "CH list".</summary>
        public Task<int[,]> SetChannels(string channels, int maxA2Ds) => Read(r => ParseChannels(r, maxA2Ds), "{0} CH {1}", channels);

        /// <summary>Switches the sync stamp of streamed packets: "SP SY ON|OFF".</summary>
        public Task SetSyncStamp(bool on) => Write("{0} SP SY {1}", OnOff(on));

        /// <summary>Switches the address stamp of streamed samples: "SP AD ON|OFF".</summary>
        public Task SetAddressStamp(bool on) => Write("{0} SP AD {1}", OnOff(on));

        /// <summary>Sets the status stamp of streamed packets: "SP ST stamp".</summary>
        public Task SetStatusStamp(StatusStamp stamp) => Write("{0} SP ST {1}", stamp);

        /// <summary>Sets the time stamp of streamed samples: "SP TI format".</summary>
        public Task SetTimeStamp(TimestampFormat format) => Write("{0} SP TI {1}", format);

        /// <summary>Sets the stream format: "FO format".</summary>
        public Task SetFormat(ScannerStreamFormat format) => Write("{0} FO {1}", format);

        // Channel k of the list is streamed by A2D k % maxA2Ds in slot k / maxA2Ds.
        private static int[,] ParseChannels(string reply, int maxA2Ds)
        {
            int[] list = ParseList(reply, -1, ParseInt);
            // The list must fill whole slots, so 10 channels with 4 A2Ds is rejected. A maxA2Ds of
            // 0 throws DivideByZeroException here.
            if (list.Length % maxA2Ds != 0)
                throw new FormatException();
            // With maxA2Ds 4, the list 0..7 gives channels[1,1] = 5, because k = 5 goes to A2D 5 %
            // 4 = 1 and slot 5 / 4 = 1. An empty list gives a [maxA2Ds, 0] array.
            var channels = new int[maxA2Ds, list.Length / maxA2Ds];
            for (int k = 0; k < list.Length; k++)
                channels[k % maxA2Ds, k / maxA2Ds] = list[k];
            return channels;
        }

        #endregion

        #region Heater and bake

        /// <summary>Reads the thermostat temperature: "HE TE".</summary>
        public Task<int> ReadThermostatTemperature() => Read(ParseInt, "{0} HE TE");

        /// <summary>Sets the thermostat temperature: "HE TE value".</summary>
        public Task SetThermostatTemperature(int temperature) => Write("{0} HE TE {1}", temperature);

        /// <summary>Reads the channel whose temperature the thermostat follows: "HE CH".</summary>
        public Task<int> ReadThermostatRefChannel() => Read(ParseInt, "{0} HE CH");

        /// <summary>Sets the channel whose temperature the thermostat follows: "HE CH ch".</summary>
        public Task SetThermostatRefChannel(int channel) => Write("{0} HE CH {1}", channel);

        /// <summary>Reads the bake temperature: "BA TE".</summary>
        public Task<int> ReadBakeTemperature() => Read(ParseInt, "{0} BA TE");

        /// <summary>Sets the bake temperature: "BA TE value".</summary>
        public Task SetBakeTemperature(int temperature) => Write("{0} BA TE {1}", temperature);

        /// <summary>Reads the bake time: "BA TI".</summary>
        public Task<int> ReadBakeTime() => Read(ParseInt, "{0} BA TI");

        /// <summary>Sets the bake time: "BA TI value".</summary>
        public Task SetBakeTime(int time) => Write("{0} BA TI {1}", time);

        /// <summary>Reads the bake time left: "BA ST"; -1 when off, 0 when done.</summary>
        public Task<int> ReadBakeStatus() => Read(ParseInt, "{0} BA ST");

        /// <summary>Starts baking: "BA ON".</summary>
        public Task StartBake() => Write("{0} BA {1}", OnOff(true));

        /// <summary>Stops baking: "BA OFF".</summary>
        public Task StopBake() => Write("{0} BA {1}", OnOff(false));

        #endregion

        #region Motor purge

        /// <summary>Reads the position of the motor purge block: "MP".</summary>
        public Task<BlockPosition> GetMotorPurgeStatus() => Read(ParseEnum<BlockPosition>, "{0} MP");

        /// <summary>Opens the motor purge (block to Pressure) and answers the position reached: "MP OP".</summary>
        public Task<BlockPosition> OpenMotorPurge() => Read(ParseEnum<BlockPosition>, "{0} MP OP");

        /// <summary>Closes the motor purge (block to Vacuum) and answers the position reached: "MP CL".</summary>
        public Task<BlockPosition> CloseMotorPurge() => Read(ParseEnum<BlockPosition>, "{0} MP CL");

        #endregion

        #region Solenoids and Hall block

        /// <summary>Reads the block position from the Hall sensor: "HA".</summary>
        public Task<BlockPosition> GetHallBlockPosition() => Read(ParseEnum<BlockPosition>, "{0} HA");

        /// <summary>Reads the solenoid position: "SO".</summary>
        public Task<SolenoidPurgePosition> GetSolenoidPurgePosition() => Read(ParseEnum<SolenoidPurgePosition>, "{0} SO");

        /// <summary>Moves the solenoids: "SO position"; false when the scanner answers LinePressureTooHigh.</summary>
        public Task<bool> SetSolenoidPurgePosition(SolenoidPurgePosition position)
        {
            // There are three outcomes. LinePressureTooHigh gives false, and an echo of the
            // requested position gives true. Any other reply ends in an exception, including a
            // valid position that differs from the one asked for.
            return Read(r => r == LinePressureTooHigh ? false : ParseEnum<SolenoidPurgePosition>(r) == position ? true : throw new FormatException(), "{0} SO {1}", position);
        }

        /// <summary>Reads the line pressure: "LP".</summary>
        public Task<float> ReadLinePressure() => Read(ParseFloat, "{0} LP");

        /// <summary>Tares the line pressure and answers it: "LP TA".</summary>
        public Task<float> TareLinePressure() => Read(ParseFloat, "{0} LP TA");

        /// <summary>Reads the highest line pressure the solenoids move at: "LP MA".</summary>
        public Task<float> ReadMaxLinePressure() => Read(ParseFloat, "{0} LP MA");

        /// <summary>Sets the highest line pressure the solenoids move at: "LP MA value".</summary>
        public Task WriteMaxLinePressure(float pressure) => Write("{0} LP MA {1}", pressure);

        /// <summary>Reads the highest line pressure for the enclosure purge: "LP EN".</summary>
        public Task<float> ReadMaxLinePressureEnclosure() => Read(ParseFloat, "{0} LP EN");

        /// <summary>Sets the highest line pressure for the enclosure purge: "LP EN value".</summary>
        public Task WriteMaxLinePressureEnclosure(float pressure) => Write("{0} LP EN {1}", pressure);

        /// <summary>Reads the pressure that slides the block: "LP SL".</summary>
        public Task<float> ReadSolenoidSlidePressure() => Read(ParseFloat, "{0} LP SL");

        /// <summary>Sets the pressure that slides the block: "LP SL value".</summary>
        public Task WriteSolenoidSlidePressure(float pressure) => Write("{0} LP SL {1}", pressure);

        /// <summary>Reads whether the cal input is external: "CI".</summary>
        public Task<bool> ReadCalInput() => Read(ParseOnOff, "{0} CI");

        /// <summary>Sets whether the cal input is external: "CI ON|OFF".</summary>
        public Task WriteCalInput(bool external) => Write("{0} CI {1}", OnOff(external));

        /// <summary>Reads whether the line vents through the enclosure: "EV".</summary>
        public Task<bool> ReadEnclosureVent() => Read(ParseOnOff, "{0} EV");

        /// <summary>Sets whether the line vents through the enclosure: "EV ON|OFF".</summary>
        public Task WriteEnclosureVent(bool useEnclosure) => Write("{0} EV {1}", OnOff(useEnclosure));

        #endregion
    }
}

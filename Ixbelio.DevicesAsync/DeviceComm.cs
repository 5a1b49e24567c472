/*
 * Provides the shared text command set for every device connection. Each method builds a command
 * from CommandPrefix and a short mnemonic, sends it over Stream with SendAndGetLineAsync, and
 * checks or parses the single reply line. A bad reply becomes a DeviceResultException carrying
 * both the command and the reply. Stream and Address must be set before any command, since the
 * prefix is derived from them on each call. Subclasses supply Type and the mode switches. Newer
 * commands can use the protected Read and Write helpers with the parse functions below, and the
 * RepeatAsync overloads hand retries to the stream.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using NLog;
using NLog.Fluent;
using System.IO.Ports;
using System.Threading;
using Ixbelio.CommAsync;
using Ixbelio.Measurement;
using Ixbelio.Utilities;
using System.Globalization;

namespace Ixbelio.DevicesAsync
{
    public abstract class DeviceComm
    {
        public static readonly DeviceType[] BootDeviceTypes = new DeviceType[] { DeviceType.ScannerBoot, DeviceType.TransducerBoot, DeviceType.DaqBoot };
        /// <summary>
        /// Shared by every instance; the parameterless RepeatAsync overloads read it at call time,
        /// so changing it affects all later calls.
        /// </summary>
        public static int DefaultTries = 10;

        public abstract DeviceType Type { get; }
        public abstract Task SetProgramMode();
        public abstract Task SetNormalMode();

        public string PartNum { get; set; }
        public string SerialNum { get; set; }
        public LineStream Stream { get; set; }
        /// <summary>
        /// True for any stream that is not a SerialLineStream, including a null Stream.
        /// </summary>
        public bool IsFullDuplex { get { return !(Stream is SerialLineStream); } }

        public Byte Address { get; set; }
        /// <summary>
        /// Recomputed on every access, so a new Stream, Address or MAC takes effect on the next
        /// command.
        /// </summary>
        public string CommandPrefix
        {
            get
            {
                return GetCommandPrefix(Stream, Address);
            }
        }

        #region Command methods

        public async Task<Byte> ReadAddress()
        {
            string command = string.Format("{0} AD", CommandPrefix);
            string result = await Stream.SendAndGetLineAsync(command);
            Byte addr;
            // The reply is parsed as bare hex, e.g. "1F" gives 31; a "0x" prefix or a value above
            // FF fails and throws.
            if (!Byte.TryParse(result, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.GetCultureInfo("en-US"), out addr))
            {
                throw new DeviceResultException(command, result, "Error reading address of scanner");
            }
            return addr;
        }

        public async Task SetAddress(Byte newAddress)
        {
            // The address goes out as two hex digits (10 becomes "0A"), and the echo is compared
            // numerically, so "a" also matches. Address itself is not updated here, so
            // CommandPrefix keeps the old address until the caller sets it.
            string command = string.Format("{0} AD {1:X2}", CommandPrefix, newAddress);
            string packet = await Stream.SendAndGetLineAsync(command);
            Byte confirmAddress;
            if (!Byte.TryParse(packet, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.GetCultureInfo("en-US"), out confirmAddress) || confirmAddress != newAddress)
            {
                throw new DeviceResultException(command, packet, "Error setting scanner address");
            }
        }

        public async Task<byte> ReadModbusAddress()
        {
            string command = string.Format("{0} AD MO", CommandPrefix);
            string result = await Stream.SendAndGetLineAsync(command);
            Byte addr;
            // Unlike ReadAddress, the MODBUS address is decimal and is parsed with the current
            // culture.
            if (!Byte.TryParse(result, out addr))
            {
                throw new DeviceResultException(command, result, "Error reading MODBUS address of scanner");
            }
            return addr;
        }

        public async Task SetModbusAddress(byte newAddress)
        {
            string command = string.Format("{0} AD MO {1}", CommandPrefix, newAddress);
            string packet = await Stream.SendAndGetLineAsync(command);
            Byte confirmAddress;
            if (!Byte.TryParse(packet, out confirmAddress) || confirmAddress != newAddress)
            {
                throw new DeviceResultException(command, packet, "Error setting MODBUS scanner address");
            }
        }

        public async Task<string> ReadSerialNum()
        {
            string command = string.Format("{0} SE", CommandPrefix);
            return await Stream.SendAndGetLineAsync(command);
        }

        public async Task<string> ReadPartNum()
        {
            string command = string.Format("{0} PA", CommandPrefix);
            return await Stream.SendAndGetLineAsync(command);
        }

        public async Task<string> ReadUserString(int num)
        {
            string command = string.Format("{0} EE ST {1}", CommandPrefix, num);
            return await Stream.SendAndGetLineAsync(command);
        }

        public async Task WriteUserString(int num, string s)
        {
            // s is inserted verbatim, and the reply is read but not checked, so a rejected write
            // raises no error.
            string command = string.Format("{0} EE ST {1} {2}", CommandPrefix, num, s);
            await Stream.SendAndGetLineAsync(command);
        }

        public async Task<PressureUnit> ReadPressureUnit()
        {
            string command = string.Format("{0} UN PR", CommandPrefix);
            return (await Stream.SendAndGetLineAsync(command)).ToPressureUnit();
        }

        public async Task SetPressureUnit(PressureUnit unit)
        {
            string command = string.Format("{0} UN PR {1}", CommandPrefix, unit.ToString());
            string result = await Stream.SendAndGetLineAsync(command);
            // The echo must equal the enum name, ignoring case; no other reply text is accepted.
            if (string.Compare(unit.ToString(), result, true) != 0)
            {
                throw new DeviceResultException(command, result, "Could not set pressure unit.");
            }
        }

        public async Task<TemperatureUnit> ReadTemperatureUnit()
        {
            string command = string.Format("{0} UN TE", CommandPrefix);
            return (await Stream.SendAndGetLineAsync(command)).ToTemperatureUnit();
        }

        public async Task SetTemperatureUnit(TemperatureUnit unit)
        {
            string command = string.Format("{0} UN TE {1}", CommandPrefix, unit.ToString());
            string result = await Stream.SendAndGetLineAsync(command);
            if (string.Compare(unit.ToString(), result, true) != 0)
            {
                throw new DeviceResultException(command, result, "Could not set temperature unit.");
            }
        }

        public async Task<UInt16> ReadEEProm(UInt16 EEPromAddress)
        {
            // The address is always sent as four hex digits, e.g. 0x1A becomes "001A", and the
            // reply is read as base 16.
            string command = string.Format("{0} EE {1:X4}", CommandPrefix, EEPromAddress);
            string packet = await Stream.SendAndGetLineAsync(command);

            try
            {
                return Convert.ToUInt16(packet, 16);
            }
            catch (FormatException ex)
            {
                // Only FormatException is wrapped; a reply above FFFF raises OverflowException
                // unchanged.
                throw new DeviceResultException(command, packet, string.Format("Error reading scanner EEPROM, address {0:X4}", EEPromAddress), ex);
            }
        }

        public async Task WriteEEProm(UInt16 EEPromAddress, UInt16 value)
        {
            string command = string.Format("{0} EE {1:X4} {2:X4}", CommandPrefix, EEPromAddress, value);
            string packet = await Stream.SendAndGetLineAsync(command);
            // The reply must be the value as exactly four hex digits in either case. Writing 255
            // expects "00FF" or "00ff", and "FF" fails.
            if (value.ToString("X4") != packet.ToUpper())
                throw new DeviceResultException(command, packet, "Error writing to scanner eeprom");
        }

        public async Task<FirmwareVersion> ReadFirmwareVersion()
        {
            string command = string.Format("{0} VE", CommandPrefix);
            // This is the same VE command that BootComm.ReadBootVersion sends, parsed here as a
            // FirmwareVersion, with any parse error wrapped.
            string packet = await Stream.SendAndGetLineAsync(command);

            try
            {
                return FirmwareVersion.FromString(packet);
            }
            catch (Exception ex)
            {
                throw new DeviceResultException(command, packet, "Error reading firmware version", ex);
            }
        }

        public async Task Reset(Int32 resetTimeout = 4000)
        {
            var origTimeout = Stream.Timeout;
            // The reset timeout applies only to this exchange; finally restores the original even
            // when the reply check throws.
            Stream.Timeout = resetTimeout;
            string command = String.Format("{0} RE", CommandPrefix);
            try
            {
                var response = await Stream.SendAndGetLineAsync(command);
                // A reply other than "reset", in any case, throws and skips ReconnectAsync. A
                // timeout is swallowed, and reconnection still runs.
                if (string.Compare(response, "reset", true) != 0)
                {
                    throw new DeviceResultException(command, response, "Error resetting scanner");
                }
            }
            catch (TimeoutException)
            {
                // Timeout is expected while GP reinitialized
            }
            finally
            {
                Stream.Timeout = origTimeout;
            }
            // Runs only after the timeout has been restored, so the reconnected stream uses the
            // caller's timeout.
            await Stream.ReconnectAsync();
        }

        /// <summary>
        /// Unlike Reset, a timeout here propagates and no reconnect follows; any reply containing
        /// "reset" is accepted.
        /// </summary>
        public async Task CommReset(Int32 resetTimeout = 4000)
        {
            var origTimeout = Stream.Timeout;
            Stream.Timeout = resetTimeout;
            try
            {
                string command = String.Format("{0} RE CO", CommandPrefix);
                var response = await Stream.SendAndGetLineAsync(command);
                if (!response.ToLower().Contains("reset"))
                {
                    throw new DeviceResultException(command, response, "Error resetting scanner");
                }
            }
            finally
            {
                Stream.Timeout = origTimeout;
            }
        }

        public async Task AutoZero()
        {
            string command = String.Format("{0} ZE", CommandPrefix);
            await Stream.SendAndGetLineAsync(command);
        }

        public async Task SetIenaKey(UInt16 key)
        {
            string command = string.Format("{0} IE KE {1:X4}", CommandPrefix, key);
            await Stream.SendAndGetLineAsync(command);
        }

        public async Task<UInt16> ReadIenaKey()
        {
            string command = string.Format("{0} IE KE", CommandPrefix);
            string result = await Stream.SendAndGetLineAsync(command);
            UInt16 val;
            if (!UInt16.TryParse(result, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.GetCultureInfo("en-US"), out val))
            {
                throw new DeviceResultException(command, result, "Error reading IENA key");
            }
            return val;
        }

        public async Task SetIenaEnd(UInt16 end)
        {
            string command = string.Format("{0} IE EN {1:X4}", CommandPrefix, end);
            await Stream.SendAndGetLineAsync(command);
        }

        public async Task<UInt16> ReadIenaEnd()
        {
            string command = string.Format("{0} IE EN", CommandPrefix);
            string result = await Stream.SendAndGetLineAsync(command);
            UInt16 val;
            if (!UInt16.TryParse(result, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.GetCultureInfo("en-US"), out val))
            {
                throw new DeviceResultException(command, result, "Error reading IENA end marker");
            }
            return val;
        }

        public async Task SetIenaStatus(UInt16 status)
        {
            string command = string.Format("{0} IE ST {1:X4}", CommandPrefix, status);
            await Stream.SendAndGetLineAsync(command);
        }

        public async Task<UInt16> ReadIenaStatus()
        {
            string command = string.Format("{0} IE ST", CommandPrefix);
            string result = await Stream.SendAndGetLineAsync(command);
            UInt16 val;
            if (!UInt16.TryParse(result, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.GetCultureInfo("en-US"), out val))
            {
                throw new DeviceResultException(command, result, "Error reading IENA status");
            }
            return val;
        }

        /// <summary>
        /// Triggers ONE sample per ST SA is received. Call multiple times to read multiple samples.
        /// </summary>
        public async Task StreamPressuresSample()
        {
            string command = string.Format("{0} ST SA", CommandPrefix);
            // Only sends; no reply is read here, so the sample output is left on the stream for
            // the caller.
            await Stream.SendLineAsync(command);
        }

        /// <summary>
        /// Instructs the scanner to begin streaming data for the specified amount of time.
        /// </summary>
        public async Task StreamPressures(int time)
        {
            // time goes out as a plain decimal integer. As with StreamPressuresSample, the
            // streamed data is left for the caller to read.
            string command = string.Format("{0} ST {1}", CommandPrefix, time);
            await Stream.SendLineAsync(command);
        }

        public async Task<double> ReadOperatingTemperature()
        {
            string command = string.Format("{0} TE OP", CommandPrefix);
            var result = await Stream.SendAndGetLineAsync(command);
            double temp; 
            // NumberStyles.Any with the invariant culture takes '.' as the decimal point and also
            // tolerates thousands separators, so "1,024.5" reads as 1024.5.
            if (!double.TryParse(result, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out temp))
            {
                throw new DeviceResultException(command, result, "Error reading operating temperature");
            }
            return temp;
        }

        /// <summary>
        /// Gets whether a scanner's MODBUS functionality is locked.
        /// </summary>
        /// <returns>True when locked, False when unlocked</returns>
        public async Task<Boolean> ReadModbusLock()
        {
            string command = string.Format("{0} LO", CommandPrefix);
            string result = await Stream.SendAndGetLineAsync(command);
            // Case is ignored; any reply other than on or off throws.
            if (result.ToLowerInvariant() == "on")
                return true;
            else if (result.ToLowerInvariant() == "off")
                return false;
            else
                throw new DeviceResultException(command, result, "Error reading MODBUS lock");
        }

        /// <summary>
        /// Locks or unlocks MODBUS functionality of a scanner.
        /// </summary>
        /// <param name="locked">SetModbusLock(true) will lock MODBUS. SetModbusLock(false) will unlock.</param>
        /// <remarks>Locking causes the scanner to revert to floating point ascii reporting.</remarks>
        public async Task SetModbusLock(bool locked)
        {
            // Sends lowercase on or off and requires the reply, ignoring case, to match the
            // requested state.
            string command = string.Format("{0} LO {1}", CommandPrefix, locked ? "on" : "off");
            string result = await Stream.SendAndGetLineAsync(command);
            if (locked && result.ToLowerInvariant() == "on")
                return;
            else if (!locked && result.ToLowerInvariant() == "off")
                return;
            else
                throw new DeviceResultException(command, result, "Error setting MODBUS lock");
        }

        /// <summary>
        /// Tells a scanner to go to normal operating mode after being unlocked. Use this method when ModBus is unlocked.
        /// </summary>
        public async Task ModbusUnlock()
        {
            string command = string.Format("{0} LO GO", CommandPrefix);
            string result = await Stream.SendAndGetLineAsync(command);
            // Success needs only the phrase modbus started somewhere in the reply, in any case.
            if (result.ToLowerInvariant().Contains("modbus started"))
                return;
            else
                throw new DeviceResultException(command, result, "Error unlocking MODBUS");
        }

        /// <summary>Reads streamed bytes until the binary sync stamp that starts every serial packet.</summary>
        public async Task FindBinarySyncStamp()
        {
            var b = new byte[1];
            // i counts the stamp bytes matched so far. On a mismatch the search restarts at 1 if
            // the byte is 0x55, and at 0 otherwise. Since no later stamp byte is 0x55, this never
            // skips an overlapping stamp. Example: the bytes 55 55 AA 5A A5 move i through 1, 1,
            // 2, 3 and 4, and the method returns with the stream just past the stamp.
            for (int i = 0; i < BinarySyncStamp.Length; )
            {
                await Stream.ReadBytesAsync(b, 0, 1);
                i = b[0] == BinarySyncStamp[i] ? i + 1 : b[0] == BinarySyncStamp[0] ? 1 : 0;
            }
        }

        #endregion

        #region Command helpers

        /// <summary>Bytes that start every binary packet streamed over a serial line.</summary>
        public static readonly byte[] BinarySyncStamp = { 0x55, 0xAA, 0x5A, 0xA5 };

        /// <summary>Sends the command string.Format(format, CommandPrefix, args...) and parses its reply; a reply that does not parse raises DeviceResultException.</summary>
        protected async Task<T> Read<T>(Func<string, T> parse, string format, params object[] args)
        {
            // The {0} placeholder in format receives the prefix and args fill {1} onward,
            // formatted with the invariant culture. Example on a serial stream at address 5:
            // Read(s => s, "{0} EE ST {1}", 3) sends "$05 EE ST 3". Any exception from parse is
            // wrapped together with the command and the reply.
            string command = string.Format(CultureInfo.InvariantCulture, format, new object[] { CommandPrefix }.Concat(args).ToArray());
            string result = await Stream.SendAndGetLineAsync(command);
            try
            {
                return parse(result);
            }
            catch (Exception ex)
            {
                throw new DeviceResultException(command, result, "Unexpected reply from device", ex);
            }
        }

        /// <summary>Sends a set command whose last argument is the value set; the device must echo that value.</summary>
        protected internal Task Write(string format, params object[] args)
        {
            // The expected echo is the plain invariant text of the last argument, compared
            // ignoring case. A mismatch throws FormatException inside the parse lambda, which Read
            // turns into DeviceResultException. A format specifier such as {1:X4} does not change
            // the expected echo. An empty args array throws IndexOutOfRangeException before
            // anything is sent.
            string value = Convert.ToString(args[args.Length - 1], CultureInfo.InvariantCulture);
            return Read(r => string.Compare(r, value, true) == 0 ? r : throw new FormatException(), format, args);
        }

        protected static int ParseInt(string s) { return int.Parse(s, CultureInfo.InvariantCulture); }
        protected static float ParseFloat(string s) { return float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture); }
        protected static double ParseDouble(string s) { return double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture); }
        protected static DateTime ParseDate(string s) { return DateTime.ParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture); }
        protected static string FormatDate(DateTime d) { return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Produces uppercase ON or OFF; ParseOnOff accepts any case and rejects anything else with
        /// FormatException.
        /// </summary>
        protected static string OnOff(bool on) { return on ? "ON" : "OFF"; }
        protected static bool ParseOnOff(string s)
        {
            switch (s.ToUpperInvariant())
            {
                case "ON": return true;
                case "OFF": return false;
                default: throw new FormatException();
            }
        }
        /// <summary>
        /// Matching ignores case, and Enum.Parse also accepts numeric text.
        /// </summary>
        protected static T ParseEnum<T>(string s) { return (T)Enum.Parse(typeof(T), s, true); }

        /// <summary>Parses a comma-separated list; a count of 0 or more must match the number of items.</summary>
        protected static T[] ParseList<T>(string s, int count, Func<string, T> parse)
        {
            // Example: "1,2,3" with count 3 gives three items, and with count 2 it throws
            // FormatException; a negative count skips the check. An empty string still yields one
            // empty item, which is passed to parse.
            T[] items = s.Split(',').Select(parse).ToArray();
            return count < 0 || items.Length == count ? items : throw new FormatException();
        }

        /// <summary>Parses a pressure answered as "value unit type", e.g. "15 psi Absolute".</summary>
        protected static Pressure ParsePressure(string s)
        {
            // Fields are split on single spaces, so fewer than three fields throws
            // IndexOutOfRangeException and a doubled space leaves an empty field. Fields after the
            // third are ignored.
            string[] t = s.Split(' ');
            return new Pressure(ParseDouble(t[0]), t[1].ToPressureUnit(), ParseEnum<PressureType>(t[2]));
        }

        #endregion

        #region Static methods
        /// <summary>
        /// Gets the device command prefix to be prepended to a command. For serial, it's the hex address, for UDP it's a MAC style address
        /// </summary>
        public static string GetCommandPrefix(LineStream stream, byte address)
        {
            // Examples: serial address 10 gives "$0A", and a UDP stream whose MAC ends 33-44-55
            // gives "%33:44:55", ignoring address. The prefix is empty for TCP, for a UDP stream
            // without a MAC, and for any other or null stream. An empty prefix leaves commands
            // starting with a space, e.g. " VE".
            if (stream is SerialLineStream)
                return string.Format("${0:X2}", address);
            else if (stream is TcpLineStream)
                return string.Empty;
            else if (stream is UdpLineStream || stream is UdpMultiClientLineStream)
            {
                var mac = (stream as IPLineStream).Mac;
                if (mac == null)
                    return string.Empty;
                var bytes = mac.GetAddressBytes();
                return string.Format("%{0:X2}:{1:X2}:{2:X2}", bytes[3], bytes[4], bytes[5]);
            }
            return string.Empty;
        }
        #endregion

        #region Repeated task methods
        /// <summary>
        /// How tries are counted and how failures are handled is left entirely to
        /// Stream.RepeatAsync.
        /// </summary>
        public async Task<T> RepeatAsync<T>(int numTries, Func<Task<T>> command)
        {
            // Repeat the command numTries times. First success gets returned
            return await Stream.RepeatAsync<T>(numTries, command);
        }

        /// <summary>
        /// Uses the value of DefaultTries at the moment of the call.
        /// </summary>
        public async Task<T> RepeatAsync<T>(Func<Task<T>> command)
        {
            return await RepeatAsync<T>(DefaultTries, command);
        }

        public async Task RepeatAsync(int numTries, Func<Task> command)
        {
            // Repeat the command numTries times. First success gets returned
            await Stream.RepeatAsync(numTries, command);
        }

        public async Task RepeatAsync(Func<Task> command)
        {
            await RepeatAsync(DefaultTries, command);
        }
        #endregion
    }
}

/*
 * Drives a CPC600 pressure controller over a line-based text stream by sending short commands and
 * parsing the replies. InitializeAsync must run first. It connects, reads the identity, selects
 * the channel, runs base initialization, and then enables both absolute and gauge modes. Each
 * reply has its first character dropped before parsing. Most queries go through RepeatAsync.
 * Pressures read back are tagged with _sourceUnit and _sourcePType, and SetPressureType updates
 * _sourcePType.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;

using Ixbelio.Measurement;

namespace Ixbelio.Daq
{
    public class CPC600PressureSource : PressureSource
    {
        // active channel used for reading pressures
        char _channel;

        public CPC600PressureSource(PressureSourceInfo info, string eol)
            : base(info, eol)
        {

        }

        public override async Task InitializeAsync()
        {
            // On any failure the stream is disposed and the original exception is rethrown to the
            // caller.
            try
            {
                await _stream.ConnectAsync();

                await GetIdentity();

                await SetChannel(Info.Channel);

                await base.InitializeAsync();
                // These flags are set only after base initialization succeeds, and SetPressureType
                // checks them before sending a mode command.
                CanAbsolute = true;
                CanGauge = true;
            }
            catch
            {
                _stream.Dispose();
                throw;
            }
        }

        public override async Task<string> GetIdentity()
        {
            // clear comms buffer
            await _stream.SendLineAsync("", true);
            // the first letter returned is the endline so remove it
            return (await _stream.SendAndGetLineAsync("ID?")).Substring(1);
        }

        public async Task SetChannel(char channel)
        {
            // Stored before the command is sent, so later reads use this channel even if the
            // settle delay is still running.
            _channel = channel;
            await _stream.RepeatAsync(() => _stream.SendLineAsync(string.Format("CHAN {0}", channel)));
            // give 250 ms to settle as CPC600 seems to need it to ensure channels are super responsive
            await Task.Delay(250);
        }

        public override async Task<PressureType> ReadPressureType()
        {
            string reply = await _stream.RepeatAsync(() => _stream.SendAndGetLineAsync("PTYPE?"));
            // "ABS" is tested before "GA", so a reply containing both maps to Absolute, and a
            // reply containing neither gives Unknown.
            reply = reply.Substring(1);
            return reply.ToUpperInvariant().Contains("ABS") ? PressureType.Absolute :
                   reply.ToUpperInvariant().Contains("GA") ? PressureType.Gauge : PressureType.Unknown;
        }

        /// <summary>
        /// set pressure type on pressure controller to absolute or gauge. Note that some controllers and pressure sources
        /// only support one form or other
        /// </summary>
        /// <param name="pressureType"></param>
        public override async Task SetPressureType(PressureType pressureType)
        {
            // SealedGauge is sent as the same gauge command and is recorded as plain Gauge.
            if (pressureType == PressureType.Absolute && CanAbsolute)
            {
                await _stream.SendLineAsync("PTYPE A");
                _sourcePType = PressureType.Absolute;
                return;
            }
            else if ((pressureType == PressureType.SealedGauge || pressureType == PressureType.Gauge) && CanGauge)
            {
                await _stream.SendLineAsync("PTYPE G");
                _sourcePType = PressureType.Gauge;
                return;
            }
            throw new NotSupportedException(string.Format("Pressure controller does not support {0} mode", pressureType.ToString()));
        }

        public override async Task SetPressure(Pressure pressure)
        {
            // The caller's unit is remembered, but the setpoint is converted to the controller's
            // unit. Invariant culture keeps a dot decimal, so 1.5 is sent as "SETPT 1.5". MODE
            // CONTROL follows so the controller acts on the new setpoint.
            _localUnit = pressure.PressureUnit;
            var src = pressure.ConvertPressure(_sourceUnit);
            await _stream.SendLineAsync(string.Format("SETPT {0}", src.Value.ToString(CultureInfo.InvariantCulture)));
            await _stream.SendLineAsync("MODE CONTROL");
        }

        public override async Task<List<Pressure>> ReadPressureRange()
        {
            string ranges = await _stream.RepeatAsync(() => _stream.SendAndGetLineAsync("Listrange?"));
            ranges = ranges.Substring(1);
            // Ranges are separated by ';' and fields by ','. Entries whose first field contains
            // "BAR" are skipped, and the fourth field is parsed as the range value.
            var rr = ranges.Split(';');
            var list = new List<Pressure>(rr.Length);
            foreach (var r in rr)
            {
                var l = r.Split(',');
                double value;
                if (!l[0].ToUpperInvariant().Contains("BAR") && double.TryParse(l[3], NumberStyles.Any, CultureInfo.InvariantCulture, out value))
                    list.Add(new Pressure(value, _sourceUnit, _sourcePType));
            }
            return list;
        }

        public override async Task Vent()
        {
            await _stream.SendLineAsync("MODE VENT");
        }

        public override async Task MeasureMode()
        {
            await _stream.SendLineAsync("MODE MEASURE");
        }

        public override async Task<Pressure> ReadPressure()
        {
            string value = await _stream.RepeatAsync(() => _stream.SendAndGetLineAsync(string.Format("{0}?", _channel)));
            double val;
            // An empty reply, a one-character reply, or an unparseable number yields null rather
            // than an exception.
            if (string.IsNullOrEmpty(value) || value.Length < 2 || !double.TryParse(value.Substring(1), NumberStyles.Any, CultureInfo.InvariantCulture, out val))
                return null;

            return new Pressure(val, _sourceUnit, _sourcePType);
        }

        public override async Task<Pressure> ReadBarometer()
        {
            string value = null;
            // Exceptions from "Baro?" are swallowed so that a failed or empty reply falls through
            // to the "A?" query below.
            try
            {
                value = await _stream.RepeatAsync(() => _stream.SendAndGetLineAsync("Baro?"));
            }
            catch { }
            double val;
            if (string.IsNullOrWhiteSpace(value) || !double.TryParse(value.Substring(1), NumberStyles.Any, CultureInfo.InvariantCulture, out val))
            {
                value = await _stream.RepeatAsync(() => _stream.SendAndGetLineAsync("A?"));
                if (string.IsNullOrWhiteSpace(value) || !double.TryParse(value.Substring(1), NumberStyles.Any, CultureInfo.InvariantCulture, out val))
                    return null;
            }

            // The result is marked Absolute regardless of the current _sourcePType.
            return new Pressure(val, _sourceUnit, PressureType.Absolute);
        }

        public override async Task<PressureUnit> ReadUnit()
        {
            string origUnit = await _stream.RepeatAsync(() => _stream.SendAndGetLineAsync("UNITS?"));
            origUnit = origUnit.Substring(1);
            // Only psi and bar are normalized to lowercase; any other unit string is kept as
            // returned.
            if (origUnit.Equals("psi", StringComparison.InvariantCultureIgnoreCase) ||
                origUnit.Equals("bar", StringComparison.InvariantCultureIgnoreCase))
                origUnit = origUnit.ToLowerInvariant();

            string range = await _stream.RepeatAsync(() => _stream.SendAndGetLineAsync("RangeMax?"));
            range = range.Substring(1);
            double rangeOrig = double.Parse(range, CultureInfo.InvariantCulture);
            // The controller is switched to psi to read the same range maximum, then restored to
            // the original unit.
            await _stream.SendLineAsync("UNITS psi");
            range = await _stream.RepeatAsync(() => _stream.SendAndGetLineAsync("RangeMax?"));
            range = range.Substring(1);
            double rangePsi = double.Parse(range, CultureInfo.InvariantCulture);
            await _stream.SendLineAsync(string.Format("UNITS {0}", origUnit));
            // The scale factor is psi per original unit, so a maximum of 10 in bar and 145.04 in
            // psi gives 14.504.
            double sf = rangePsi / rangeOrig;
            return new PressureUnit(origUnit, sf);
        }

        public override async Task<bool?> CheckStable()
        {
            string value = await _stream.RepeatAsync(() => _stream.SendAndGetLineAsync(string.Format("STABLE?")));
            // Any reply containing "YES" in any case returns true and anything else returns false,
            // so null is never returned.
            return value.ToUpper().Contains("YES") ? true : false;
        }
    }
}

/*
 * Drives a pressure controller over a line stream with short text commands. Every exchange goes
 * through SendCommandGetResponse or SendCommandNoResponse, which hold the stream lock and send a
 * prompt. They count the characters that come back to it, send the command, and use that count to
 * strip the extra characters around the reply. InitializeAsync must run first: it connects and
 * sets CanAbsolute and CanGauge, and those flags then gate SetPressureType and the type returned
 * by ReadPressureRange. ReadPressure tags its value with _sourceUnit and the _sourcePType last set
 * by SetPressureType.
 */
using Ixbelio.Measurement;
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace Ixbelio.Daq
{
    public class MS903xPressureSource : PressureSource
    {
        public MS903xPressureSource(PressureSourceInfo info)
            : base(info, "", "A")
        {
        }

        /// <summary>
        /// On any failure, including an empty reply that makes rangeType[0] throw, the stream is
        /// disposed and the exception rethrown, so a failed source does not keep its connection.
        /// </summary>
        public override async Task InitializeAsync()
        {
            try
            {
                await _stream.ConnectAsync();

                await base.InitializeAsync();

                await GetIdentity();
                var rangeType = (await SendCommandGetResponse("u00200")).Trim();
                // Only the first character of the trimmed reply counts: '1' or '2' allow gauge
                // only, while '0' and any other character allow both absolute and gauge.
                switch (rangeType[0])
                {
                    case '0':
                        CanAbsolute = true;
                        CanGauge = true;
                        break;

                    case '1':
                    case '2':
                        CanAbsolute = false;
                        CanGauge = true;
                        break;

                    default:
                        CanAbsolute = true;
                        CanGauge = true;
                        break;
                }
            }
            catch
            {
                _stream.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Counts the characters returned to the first prompt and cuts that count n from both ends
        /// of the final reply. For example, with n = 2 and a final read of "ab12.5cd" (8
        /// characters), cutting 2 from the end leaves "ab12.5" and cutting 2 from the start leaves
        /// "12.5". When n is 0 or the reply is shorter than n, the reply is returned untouched.
        /// </summary>
        public async Task<string> SendCommandGetResponse(string s)
        {
            try
            {
                // The lock keeps another caller's prompt and command from interleaving with this
                // exchange, and the finally always releases it.
                await _stream.Lock();

                await _stream.SendLineAsync("A", false);                    // send initial prompt
                await Task.Delay(150);             // delay
                var respStr = await _stream.GetLineAsync();        // read response that is probably garbage chars
                var numGarbageChars = respStr.Length;
                await _stream.SendLineAsync(s, true);				    // then send command
                await Task.Delay(150);							    // pause for response to be written

                await _stream.SendLineAsync("A", false);                    // send final prompt
                await Task.Delay(150);             // delay
                respStr = await _stream.GetLineAsync();               // read garbage chars plus the actual response to the command
                if (numGarbageChars > 0 && respStr.Length >= numGarbageChars)
                {
                    respStr = respStr.Substring(0, respStr.Length - numGarbageChars); // trim garbage from end
                    if (respStr.Length >= numGarbageChars)
                        respStr = respStr.Substring(numGarbageChars);	                // trim remaining garbage chars from start
                }

                return respStr;
            }
            finally
            {
                _stream.Unlock();
            }
        }

        /// <summary>
        /// Succeeds only when the reply after the command has exactly as many characters as the
        /// reply to the prompt, so any extra text from the device throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public async Task SendCommandNoResponse(string s)
        {
            try
            {
                await _stream.Lock();

                await _stream.SendLineAsync("A", false);                    // send initial prompt
                await Task.Delay(150);             // delay
                var respStr = await _stream.GetLineAsync();        // read response that is probably garbage chars
                var numGarbageChars = respStr.Length;
                await _stream.SendLineAsync(s, true);				    // then send command
                await Task.Delay(150);							    // pause for response to be written
                respStr = await _stream.GetLineAsync();               // read response that is probably garbage chars
                if (respStr.Length != numGarbageChars)
                    throw new ArgumentOutOfRangeException("Response too long");
            }
            finally
            {
                _stream.Unlock();
            }
        }

        public override async Task<string> GetIdentity()
        {
            return await SendCommandGetResponse("q00");
        }
        /// <summary>
        /// A reply of 0 gives Absolute, 1 gives Gauge and any other number gives Differential; a
        /// non-numeric reply makes double.Parse throw.
        /// </summary>
        public override async Task<PressureType> ReadPressureType()
        {
            var val = double.Parse(await SendCommandGetResponse("u00201"), CultureInfo.InvariantCulture);
            if (val == 0.0)
                return PressureType.Absolute;
            else if (val == 1.0)
                return PressureType.Gauge;
            else
                return PressureType.Differential;
        }
        /// <summary>
        /// SealedGauge is sent as gauge and remembered as Gauge, so later readings are tagged
        /// Gauge. A type the flags from InitializeAsync do not allow throws NotSupportedException
        /// without sending anything.
        /// </summary>
        public override async Task SetPressureType(PressureType pressureType)
        {
            if ((pressureType == PressureType.Absolute) && CanAbsolute)
            {
                await SendCommandNoResponse("v00201 0");
                _sourcePType = PressureType.Absolute;
            }
            else if ((pressureType == PressureType.SealedGauge || pressureType == PressureType.Gauge) && CanGauge)
            {
                await SendCommandNoResponse("v00201 1");
                _sourcePType = PressureType.Gauge;
            }
            else
                throw new NotSupportedException(String.Format("Pressure controller does not support {0} mode", pressureType.ToString()));
        }
        public override async Task SetPressure(Pressure pressure)
        {
            // Converts the target to the source's unit and formats it with the invariant culture,
            // so the decimal separator is always a period.
            var p = pressure.ConvertPressure(_sourceUnit);
            await SendCommandNoResponse($"p001 {p.Value.ToString(CultureInfo.InvariantCulture)}");
        }
        /// <summary>
        /// Returns one maximum, typed Absolute if the source can do absolute and SealedGauge
        /// otherwise.
        /// </summary>
        public override async Task<System.Collections.Generic.List<Pressure>> ReadPressureRange()
        {
            if (Double.TryParse(await SendCommandGetResponse("u00100"), NumberStyles.Any, CultureInfo.InvariantCulture, out var range))
            {
                var ranges = new System.Collections.Generic.List<Pressure>(1);
                if (CanAbsolute)
                    ranges.Add(new Pressure(range, _sourceUnit, PressureType.Absolute));
                else
                    ranges.Add(new Pressure(range, _sourceUnit, PressureType.SealedGauge));
                return ranges;
            }
            else
                throw new NotSupportedException("Unrecognized range");
        }
        public override async Task Vent()
        {
            await SendCommandNoResponse("p000");
        }
        /// <summary>
        /// Sends two commands, each followed by a 100 ms pause.
        /// </summary>
        public override async Task MeasureMode()
        {
            await SendCommandNoResponse("w0920");
            await Task.Delay(100);
            await SendCommandNoResponse("w0810");
            await Task.Delay(100);
        }
        /// <summary>
        /// Returns null for an empty or non-numeric reply, so callers must handle a missing
        /// reading.
        /// </summary>
        public override async Task<Pressure> ReadPressure()
        {
            var response = await SendCommandGetResponse("r00010");

            if (String.IsNullOrEmpty(response))
                return null;

            if (Double.TryParse(response, NumberStyles.Any, CultureInfo.InvariantCulture, out var val))
                return new Pressure(val, _sourceUnit, _sourcePType);

            return null;
        }
        public override Task<Pressure> ReadBarometer()
        {
            throw new NotSupportedException("903x does not have a barometer");
        }
        /// <summary>
        /// A reply of 1 gives psi. Otherwise a second reply val builds a unit named "user" with
        /// 1/val as its second argument, for example 0.5 for a val of 2.
        /// </summary>
        public override async Task<PressureUnit> ReadUnit()
        {
            var idx = Double.Parse(await SendCommandGetResponse("u00202"), CultureInfo.InvariantCulture);
            if (idx == 1.0)
                return PressureUnit.Psi;
            else
            {
                var val = Double.Parse(await SendCommandGetResponse("u00308"), CultureInfo.InvariantCulture);
                return new PressureUnit("user", 1.0 / val);
            }
        }
        /// <summary>
        /// Reads the reply as hexadecimal, and only bit 0x8000 counts: "8001" gives true, "0001"
        /// gives false, and a reply that does not parse gives null.
        /// </summary>
        public override async Task<bool?> CheckStable()
        {
            if (UInt16.TryParse(await SendCommandGetResponse("q03"), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var val))
            {
                return (val & 0x8000) == 0x8000;
            }
            else
                return null;
        }
    }
}

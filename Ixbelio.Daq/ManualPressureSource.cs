/*
 * A pressure source with no device behind it. Every member completes at once and returns NaN
 * pressures, null where nothing is known, or the serial number from its info, and both absolute
 * and gauge are allowed. Only SetPressureType keeps state, storing the requested type in
 * _sourcePType.
 */
using Ixbelio.Measurement;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixbelio.Daq
{
    public class ManualPressureSource : PressureSource
    {
        public ManualPressureSource(PressureSourceInfo info, string eol)
                                    : base(info, eol)
        {
            CanAbsolute = true;
            CanGauge = true;
        }

        /// <summary>
        /// Does not call the base InitializeAsync. Awaiting Task.Delay(0) here and below only makes
        /// each method return an already finished task.
        /// </summary>
        public override async Task InitializeAsync()
        {
            await Task.Delay(0);
        }

        public override async Task<string> GetIdentity()
        {
            await Task.Delay(0);
            return Info.SerialNumber;
        }

        public async Task SetChannel(char channel)
        {
            await Task.Delay(0);
        }

        public override async Task<PressureType> ReadPressureType()
        {
            await Task.Delay(0);
            return PressureType.Differential;
        }

        /// <summary>
        /// Stores any type, including ones other than absolute and gauge, without checking
        /// CanAbsolute or CanGauge.
        /// </summary>
        public override async Task SetPressureType(PressureType pressureType)
        {
            await Task.Delay(0);
            _sourcePType = pressureType;
        }

        public override async Task SetPressure(Pressure pressure)
        {
            await Task.Delay(0);
        }

        /// <summary>
        /// Returns null rather than an empty list, so callers must check for null.
        /// </summary>
        public override async Task<List<Pressure>> ReadPressureRange()
        {
            await Task.Delay(0);
            return null;
        }

        public override async Task Vent()
        {
            await Task.Delay(0);
        }

        public override async Task MeasureMode()
        {
            await Task.Delay(0);
        }

        /// <summary>
        /// The NaN reading is always tagged psi and absolute, whatever SetPressureType stored.
        /// </summary>
        public override async Task<Pressure> ReadPressure()
        {
            await Task.Delay(0);
            return new Pressure(double.NaN, PressureUnit.Psi, PressureType.Absolute);
        }

        public override async Task<Pressure> ReadBarometer()
        {
            await Task.Delay(0);
            return new Pressure(double.NaN, PressureUnit.Psi, PressureType.Absolute);
        }

        public override async Task<PressureUnit> ReadUnit()
        {
            await Task.Delay(0);
            return new PressureUnit("unknown", 1);
        }

        public override async Task<bool?> CheckStable()
        {
            await Task.Delay(0);
            return null;
        }
    }
}

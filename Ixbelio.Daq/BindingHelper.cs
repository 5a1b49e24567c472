using Ixbelio.Measurement;
using System.Collections.Generic;

namespace Ixbelio.Daq
{
    /// <summary>
    /// Helper view models for data binding.
    /// </summary>
    public static class BindingHelper
    {
        #region Fields (2)

        private static List<PressureUnit> _pressureUnits;
        private static List<TemperatureUnit> _temperatureUnits;

        #endregion Fields

        #region Properties (4)

        /// <summary>
        /// Gets the pressure units.
        /// </summary>
        public static List<PressureUnit> PressureUnits
        {
            get
            {
                // The list is built on first read and then reused, so every binding shares one
                // instance. List order is display order, with Psi first.
                if (_pressureUnits == null)
                    _pressureUnits = new List<PressureUnit>() { PressureUnit.Psi, PressureUnit.Bar };
                return _pressureUnits;
            }
        }

        /// <summary>
        /// Gets the scanner pressure sampling rates.
        /// </summary>
        public static int[] ScannerPressureSamplingRates => DevicesAsync.ScannerComm.PressureSamplingRatesHi;

        /// <summary>
        /// Gets the temperature units.
        /// </summary>
        public static List<TemperatureUnit> TemperatureUnits
        {
            get
            {
                // This list is also built once and shared. Fahrenheit is listed before Celsius.
                if (_temperatureUnits == null)
                    _temperatureUnits = new List<TemperatureUnit>() { TemperatureUnit.F, TemperatureUnit.C };
                return _temperatureUnits;
            }
        }

        /// <summary>
        /// Gets the scanner temperature sampling times.
        /// </summary>
        public static string[] ScannerTemperatureSamplingTimes => DevicesAsync.ScannerComm.TemperatureSamplingTimes;

        #endregion Properties
    }
}

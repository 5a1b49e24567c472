/*
 * Unit tests for the measurement types: pressure and temperature conversion with rounding,
 * arithmetic and comparison across units, and equality as used by dictionary keys. Each test
 * builds its values directly and asserts on the results, with no shared state.
 */
using System;
using Ixbelio.Measurement;
using Xunit;

namespace Ixbelio.Tests.Measurement
{
    public class MeasurementTests
    {
        [Fact]
        public void PressuresConvertBetweenPsiAndBarKeepingTheirType()
        {
            var bar = new Pressure(2, PressureUnit.Bar, PressureType.Gauge);
            var psi = bar.ConvertPressure(PressureUnit.Psi, 3);

            // 2 bar at about 14.50377738 psi per bar is 29.00755, rounded to the 3 decimals passed
            // to ConvertPressure.
            Assert.Equal(29.008, psi.Value);
            Assert.Equal(PressureType.Gauge, psi.Type);
            // The expected text shows the gauge type as a trailing g on the unit name.
            Assert.Equal("29.008 psig", psi.ToString(3));
            Assert.Equal(1, new Pressure(14.50377738, PressureUnit.Psi).ConvertPressure(PressureUnit.Bar).Value, 9);
        }

        [Fact]
        public void TemperaturesConvertBetweenFahrenheitAndCelsius()
        {
            // 100 °C × 9/5 + 32 = 212; -40 on the next line is the point where both scales agree.
            Assert.Equal(212, new Temperature(100, TemperatureUnit.C).ConvertTemperature(TemperatureUnit.F, 3).Value);
            Assert.Equal(-40, new Temperature(-40, TemperatureUnit.F).ConvertTemperature(TemperatureUnit.C, 3).Value);
        }

        [Fact]
        public void MeasurementsAddAndCompareAcrossUnits()
        {
            var sum = new Pressure(1, PressureUnit.Bar, PressureType.Absolute) + new Pressure(14.50377738, PressureUnit.Psi, PressureType.Absolute);
            // The sum is given in the left operand's unit: 1 bar plus 14.50377738 psi (1 bar) is 2
            // bar.
            Assert.Equal(2, sum.Value, 9);
            Assert.Equal(PressureUnit.Bar, sum.Unit);

            // 1 bar is about 14.504 psi, so 14 psi falls just below it and 15 psi just above.
            Assert.True(new Pressure(14, PressureUnit.Psi) < new Pressure(1, PressureUnit.Bar));
            Assert.True(new Pressure(15, PressureUnit.Psi) >= new Pressure(1, PressureUnit.Bar));
            // 31 °F is about -0.56 °C, just below 0 °C.
            Assert.True(new Temperature(0, TemperatureUnit.C) > new Temperature(31, TemperatureUnit.F));
            Assert.Throws<ArgumentException>(() => new Pressure(1, PressureUnit.Psi) < new Voltage(1, VoltageUnit.Volt));
        }

        [Fact]
        public void EqualMeasurementsFindTheSameDictionaryKey()
        {
            var groups = new System.Collections.Generic.Dictionary<Ixbelio.Measurement.Measurement, int>();
            groups.Add(new Pressure(15, PressureUnit.Psi, PressureType.Absolute), 1);

            Assert.True(groups.ContainsKey(new Pressure(15, PressureUnit.Psi, PressureType.Absolute)));
            // The same number in another unit is a different key, so equality and hashing compare
            // units rather than converted values.
            Assert.False(groups.ContainsKey(new Pressure(15, PressureUnit.Bar, PressureType.Absolute)));
            Assert.IsType<Voltage>(ConvertibleUnit.Convert(new Voltage(2, VoltageUnit.Volt), new VoltageUnit("mV", 0.001)));
        }
    }
}

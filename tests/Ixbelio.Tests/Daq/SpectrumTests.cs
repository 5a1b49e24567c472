/*
 * Feeds a 125 Hz sine sampled at 1000 Hz into Spectrum one point at a time. AddPoint must return
 * true only on point 1023 (the 1024th), and the magnitude peak must sit at 125 Hz, which is bin
 * 128 (125 ÷ 1000/1024).
 */
using System;
using System.Linq;
using Ixbelio.Daq;
using Xunit;

namespace Ixbelio.Tests.Daq
{
    public class SpectrumTests
    {
        [Fact]
        public void SpectrumOfASinePeaksAtItsFrequencyOnceABlockIsIn()
        {
            var spectrum = new Spectrum(1000, 1); // 1024 points: bins 1000/1024 Hz apart
            var done = Enumerable.Range(0, 1024).Select(i => spectrum.AddPoint(Math.Sin(2 * Math.PI * 125 * i / 1000.0))).ToList();

            Assert.Equal(new[] { 1023 }, done.Select((d, i) => d ? i : -1).Where(i => i >= 0));
            var magnitude = DSPLib.DSP.ConvertComplex.ToMagnitude(spectrum.FFTValues);
            Assert.Equal(125, spectrum.FFTFreq_Hz[Array.IndexOf(magnitude, magnitude.Max())], 6);
        }
    }
}

// Stand-in for DSPLib's FFT: single-sided amplitude spectrum of a real series, transform by FftSharp.
using System.Linq;
using System.Numerics;

namespace DSPLib
{
    /// <summary>FFT of n (a power of two) real samples into n/2+1 bins.</summary>
    public class FFT
    {
        private uint _n;

        /// <summary>Sets the number of samples per transform.</summary>
        public void Initialize(uint n)
        {
            _n = n;
        }

        /// <summary>Frequency of each bin [Hz] for sample rate fs.</summary>
        public double[] FrequencySpan(double fs)
        {
            return Enumerable.Range(0, (int)_n / 2 + 1).Select(i => i * fs / _n).ToArray();
        }

        /// <summary>Bins scaled so a magnitude reads as the amplitude of that frequency (bin 0: the mean).</summary>
        public Complex[] Execute(double[] timeSeries)
        {
            Complex[] bins = FftSharp.FFT.ForwardReal(timeSeries);
            for (int i = 0; i < bins.Length; i++)
                bins[i] *= (i == 0 || i == _n / 2 ? 1.0 : 2.0) / _n;
            return bins;
        }
    }

    /// <summary>Conversions of FFT results.</summary>
    public static class DSP
    {
        public static class ConvertComplex
        {
            /// <summary>Magnitude of each bin.</summary>
            public static double[] ToMagnitude(Complex[] values)
            {
                return values.Select(c => c.Magnitude).ToArray();
            }
        }
    }
}

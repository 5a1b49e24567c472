/*
 * Collects time samples into a buffer whose length is a power of two and runs an FFT each time the
 * buffer fills. It keeps the last result in FFTValues, with the matching frequencies in
 * FFTFreq_Hz.
 */
using DSPLib;
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Ixbelio.Daq
{
    public class Spectrum
    {
        private double[] _dataT;
        private int _inputInd;

        /// <summary>
        /// Length is the smallest power of two not below time_s × fSample_Hz. For example, 1000 Hz
        /// for 1.5 s gives 1500 samples, log2 about 10.55, rounded up to 11, so 2048 samples and a
        /// TSlice_s of 2.048 s.
        /// </summary>
        public Spectrum(double fSample_Hz, double time_s)
        {
            var exponent = Math.Ceiling(Math.Log(time_s * fSample_Hz, 2));
            var length = Math.Pow(2, exponent);
            Length = (uint)length;
            _dataT = new double[Length];
            FFT = new FFT();
            FFT.Initialize(Length);
            FFTFreq_Hz = FFT.FrequencySpan(fSample_Hz);
            FSample_Hz = fSample_Hz;
            TSlice_s = Length / fSample_Hz;
        }

        public FFT FFT { get; private set; }
        public double[] FFTFreq_Hz { get; private set; }
        public Complex[] FFTValues { get; private set; }
        public double FSample_Hz { get; private set; }
        public double TSlice_s { get; private set; }
        public uint Length { get; private set; }

        /// <summary>
        /// Returns true only on the sample that fills the buffer; the index then restarts at 0 and
        /// later samples overwrite the old ones.
        /// </summary>
        public bool AddPoint(double point)
        {
            _dataT[_inputInd++] = point;
            if (_inputInd == Length)
            {
                FFTValues = FFT.Execute(_dataT);
                _inputInd = 0;
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Returns true if at least one block completed, but FFTValues keeps only the latest
        /// result.
        /// </summary>
        public bool AddPoints(List<double> points)
        {
            var spectrumCalculated = false;
            foreach (double point in points)
                spectrumCalculated |= AddPoint(point);
            return spectrumCalculated;
        }
    }
}

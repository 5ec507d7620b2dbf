using System;
using System.Numerics;
using MathNet.Numerics.IntegralTransforms;

namespace CalviNex.Core.Analysis
{
    /// <summary>One window function of the mobile FFT "Window" menu.</summary>
    public enum FftWindow
    {
        None,
        Hann,
        BlackmanHarris,
        FlatTop,
    }

    /// <summary>The "Preprocess" soft key: a derivative turns noise amplitude into a spectral
    /// curve with a dominant and second-highest peak (the flow-noise style measurement).</summary>
    public enum Preprocess
    {
        None,
        Derivative,
    }

    /// <summary>Single-sided amplitude spectrum of a block of equally spaced samples —
    /// engineering analysis, not for the measurement path. Bin <c>0</c> is DC.</summary>
    public sealed class SpectrumResult
    {
        public double BinHz;

        /// <summary>Magnitude per bin (dB when requested); <c>Nyquist</c> maps to the last
        /// bin, above which nothing can be resolved.</summary>
        public double[] Magnitude = new double[0];

        public double PeakHz => PeakIndex < 0 ? double.NaN : PeakIndex * BinHz;
        public double PeakValue => PeakIndex < 0 ? double.NaN : Magnitude[PeakIndex];
        public int PeakIndex = -1;
    }

    /// <summary>Time-domain preprocessing and spectral estimation for log columns.</summary>
    public static class Spectrum
    {
        /// <summary>
        /// Central finite-difference derivative in channel units per second — the flow noise
        /// soft key's derivative. One-sided differences at the two ends.
        /// </summary>
        public static double[] Derivative(double[] data, double periodSeconds)
        {
            // !(periodSeconds > 0) also rejects NaN. Any rejected input gives an empty array.
            if (data == null || data.Length == 0 || !(periodSeconds > 0))
            {
                return new double[0];
            }
            var result = new double[data.Length];
            // A single sample has no neighbour, so its derivative is zero.
            if (data.Length == 1)
            {
                return result;
            }
            // Example: data {0, 1, 4} with period 0.5 s gives {2, 4, 6}.
            result[0] = (data[1] - data[0]) / periodSeconds;
            for (int i = 1; i < data.Length - 1; i++)
            {
                result[i] = (data[i + 1] - data[i - 1]) / (2.0 * periodSeconds);
            }
            result[data.Length - 1] = (data[data.Length - 1] - data[data.Length - 2]) / periodSeconds;
            return result;
        }

        /// <summary>
        /// With None, the same array instance is returned, not a copy.
        /// </summary>
        public static double[] Apply(Preprocess preprocess, double[] data, double periodSeconds) =>
            preprocess == Preprocess.Derivative ? Derivative(data, periodSeconds) : data;

        public static double WindowValue(FftWindow window, int i, int n)
        {
            // Periodic form, dividing by n rather than n - 1. Hann with n = 4 gives 0, 0.5, 1,
            // 0.5.
            double a = 2.0 * Math.PI * i / n;
            switch (window)
            {
                case FftWindow.Hann:
                    return 0.5 * (1.0 - Math.Cos(a));
                case FftWindow.BlackmanHarris:
                    return 0.35875 - 0.48829 * Math.Cos(a) + 0.14128 * Math.Cos(2.0 * a) - 0.01168 * Math.Cos(3.0 * a);
                case FftWindow.FlatTop:
                    return 0.21557895 - 0.41663158 * Math.Cos(a) + 0.27726316 * Math.Cos(2.0 * a)
                           - 0.08357895 * Math.Cos(3.0 * a) + 0.00694737 * Math.Cos(4.0 * a);
                default:
                    return 1.0;
            }
        }

        /// <summary>
        /// Single-sided amplitude spectrum of <c>count</c> samples at
        /// <c>data[offset .. offset + count)</c> sampled every
        /// <paramref name="periodSeconds"/>. <c>removeDc</c> subtracts the mean before the
        /// transform (spectrum peaks then exclude the slow flow drift).
        /// </summary>
        public static SpectrumResult Compute(double[] data, int offset, int count, double periodSeconds,
            FftWindow window, bool removeDc, bool decibel)
        {
            // Bad ranges return null rather than throwing.
            if (data == null || count < 2 || offset < 0 || offset + count > data.Length || !(periodSeconds > 0))
            {
                return null;
            }

            // NaN samples (invalid cells such as underflow fills) would poison the transform.
            double sum = 0;
            for (int i = 0; i < count; i++)
            {
                double v = data[offset + i];
                if (double.IsNaN(v))
                {
                    return null;
                }
                sum += v;
            }
            // The mean is taken over the raw samples, before windowing.
            double mean = removeDc ? sum / count : 0.0;

            var x = new Complex[count];
            double coherentGain = 0;
            for (int i = 0; i < count; i++)
            {
                double w = WindowValue(window, i, count);
                coherentGain += w;
                x[i] = new Complex((data[offset + i] - mean) * w, 0.0);
            }
            // The window sum normalises amplitude so a sinusoid keeps its height. It equals count
            // for None; the fallback covers windows summing to zero or less.
            if (coherentGain <= 0)
            {
                coherentGain = count;
            }

            // The Matlab option leaves the forward transform unscaled, so dividing by the window
            // sum yields amplitude.
            Fourier.Forward(x, FourierOptions.Matlab);
            // Example: count 8 at 1 ms gives 5 bins of 125 Hz. With odd count 7 there is no
            // Nyquist bin, and bin 3 is doubled.
            int bins = count / 2 + 1;
            var result = new SpectrumResult
            {
                BinHz = 1.0 / periodSeconds / count,
                Magnitude = new double[bins],
            };
            double peak = double.NegativeInfinity;
            for (int k = 0; k < bins; k++)
            {
                // Interior bins are mirrored in the one-sided amplitude spectrum.
                bool edge = k == 0 || (count % 2 == 0 && k == count / 2);
                double amplitude = x[k].Magnitude / coherentGain * (edge ? 1.0 : 2.0);
                // The peak includes the DC bin and keeps the first bin on ties. It is taken before
                // dB conversion, which is monotonic, so the index is the same either way.
                if (amplitude > peak)
                {
                    peak = amplitude;
                    result.PeakIndex = k;
                }
                // The 1e-12 floor caps empty bins at -240 dB instead of -infinity.
                result.Magnitude[k] = decibel
                    ? 20.0 * Math.Log10(Math.Max(amplitude, 1e-12))
                    : amplitude;
            }
            return result;
        }
    }
}

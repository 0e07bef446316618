// Stand-in for WaveletStudio, which no registry serves: a real multi-level discrete wavelet
// decomposition (db4, symmetric half-point extension), with the members Analysis calls.
using System;
using System.Collections.Generic;
using WaveletStudio.Functions;
using WaveletStudio.Wavelet;

namespace WaveletStudio
{
    /// <summary>
    /// A sampled signal.
    /// </summary>
    public class Signal
    {
        public Signal(double[] samples)
        {
            this.Samples = samples;
        }

        public double[] Samples { get; }
    }
}

namespace WaveletStudio.Wavelet
{
    /// <summary>
    /// A wavelet's decomposition filters.
    /// </summary>
    public class MotherWavelet
    {
        public double[] LowPass { get; set; }

        public double[] HighPass { get; set; }
    }

    public static class CommonMotherWavelets
    {
        /// <summary>
        /// Daubechies wavelets by name; db4 has four vanishing moments (eight taps).
        /// </summary>
        public static MotherWavelet GetWaveletFromName(string name)
        {
            if (!string.Equals(name, "db4", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Unknown wavelet " + name);
            }
            double[] lo =
            {
                -0.010597401784997278, 0.032883011666982945, 0.030841381835986965, -0.18703481171888114,
                -0.02798376941698385, 0.6308807679295904, 0.7148465705525415, 0.23037781330885523
            };
            // Quadrature mirror: hi[k] = (-1)^(k+1) lo[N-1-k].
            var hi = new double[lo.Length];
            for (int k = 0; k < lo.Length; k++)
            {
                hi[k] = (k % 2 == 0 ? -1 : 1) * lo[lo.Length - 1 - k];
            }
            return new MotherWavelet { LowPass = lo, HighPass = hi };
        }
    }

    /// <summary>
    /// One level of a decomposition.
    /// </summary>
    public class DecompositionLevel
    {
        public double[] Details { get; set; }
    }
}

namespace WaveletStudio.Functions
{
    public enum ConvolutionModeEnum
    {
        ManagedFFT,
        Normal
    }

    public static class SignalExtension
    {
        public enum ExtensionMode
        {
            SymmetricHalfPoint
        }
    }

    public static class DWT
    {
        /// <summary>
        /// Decomposes the signal level by level: each level filters the previous approximation
        /// and keeps every second value. It stops early once the approximation is shorter than
        /// the filter. Both convolution modes give the same values here.
        /// </summary>
        public static List<DecompositionLevel> ExecuteDWT(Signal signal, MotherWavelet wavelet, int levels, SignalExtension.ExtensionMode extension, ConvolutionModeEnum convolutionMode)
        {
            var result = new List<DecompositionLevel>();
            double[] approx = signal.Samples;
            for (int level = 0; level < levels && approx.Length >= wavelet.LowPass.Length; level++)
            {
                result.Add(new DecompositionLevel { Details = FilterDown(approx, wavelet.HighPass) });
                approx = FilterDown(approx, wavelet.LowPass);
            }
            return result;
        }

        /// <summary>
        /// Convolution with the signal mirrored at both ends (the edge sample repeated), keeping
        /// the odd outputs: (n + taps - 1) / 2 values.
        /// </summary>
        private static double[] FilterDown(double[] x, double[] f)
        {
            int n = x.Length;
            var y = new double[(n + f.Length - 1) / 2];
            for (int k = 0; k < y.Length; k++)
            {
                double sum = 0;
                for (int j = 0; j < f.Length; j++)
                {
                    int i = 2 * k + 1 - j;
                    while (i < 0 || i >= n)
                    {
                        i = i < 0 ? -i - 1 : 2 * n - i - 1;
                    }
                    sum += f[j] * x[i];
                }
                y[k] = sum;
            }
            return y;
        }
    }
}

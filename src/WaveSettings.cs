using System;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;
using MathNet.Numerics;
using MathNet.Numerics.IntegralTransforms;

namespace Wave
{
    /// <summary>
    /// Analysis settings and the FFT windows. Nothing loads or saves them: each run starts from
    /// these defaults.
    /// </summary>
    public class WaveSettings
    {
        /// <summary>
        /// FFT size of the spectra kept in a <see cref="Result"/>.
        /// </summary>
        public int SpectrumSize { get; set; } = 32768;

        /// <summary>
        /// Offers measurements such as Show Harmonics in the spectrum overlay.
        /// </summary>
        public bool enableMeasurement { get; set; } = true;

        /// <summary>
        /// Adds each spectrum's THD to the spectrum plot's legend.
        /// </summary>
        public bool AddTHDLegend { get; set; } = false;

        /// <summary>
        /// Keeps the PK error in dBFS rather than relative to each frame's level.
        /// </summary>
        public bool pkDBFS { get; set; } = false;

        /// <summary>
        /// Returns the named window of size points, unscaled. Names are matched without regard to
        /// case, and a number after a family name is its parameter (Kaiser3, Tukey0.25,
        /// PowerCosine10) or its number of terms (cosine15, FlatTop9, BlackmanHarris7). periodic
        /// gives the periodic form (the symmetric window one point longer, less its last point),
        /// otherwise the symmetric form.
        /// </summary>
        public double[] GetFFTWindow(int size, string name, bool periodic)
        {
            var m = Regex.Match(name.Trim().ToLowerInvariant(), @"^([a-z]+)([0-9.]*)(a?)$");
            string family = m.Groups[1].Value;
            string number = m.Groups[2].Value;
            // Cosine23a is the 23-term binomial sum on the other grid: symmetric where the periodic
            // form is asked for, and periodic where the symmetric one is.
            if (m.Groups[3].Value == "a")
                periodic = !periodic;
            double p = number.Length > 0 ? double.Parse(number, System.Globalization.CultureInfo.InvariantCulture) : double.NaN;

            int n = periodic ? size + 1 : size;
            double[] w = SymmetricWindow(n, family, p, name);
            if (periodic)
                Array.Resize(ref w, size);
            return w;
        }

        private static double[] SymmetricWindow(int n, string family, double p, string name)
        {
            switch (family)
            {
                case "bartlett": return Window.Bartlett(n);
                case "bartletthann": return Window.BartlettHann(n);
                case "blackman": return Window.Blackman(n);
                case "blackmanharris":
                    if (p == 7)
                        return CosineSum(n, 0.27105140069342, 0.43329793923448, 0.21812299954311, 0.06592544638803, 0.01081174209837, 0.00077658482522, 0.00001388721735);
                    return Window.BlackmanHarris(n);
                case "blackmannuttall": return Window.BlackmanNuttall(n);
                case "nuttall": return Window.Nuttall(n);
                case "dirichlet": return Window.Dirichlet(n);
                // Gauss has no default width in MathNet: sigma 0.4 is used.
                case "gauss": return Window.Gauss(n, 0.4);
                case "hamming": return Window.Hamming(n);
                case "hann": return Window.Hann(n);
                case "triangular": return Window.Triangular(n);
                case "tukey": return double.IsNaN(p) ? Window.Tukey(n) : Window.Tukey(n, p);
                case "flattop":
                    switch ((int)(double.IsNaN(p) ? 0 : p))
                    {
                        case 0: return Window.FlatTop(n);
                        case 7: return Normalized(CosineSum(n, 1, 1.96760033, 1.57983607, 0.81123644, 0.22583558, 0.02773848, 0.00090360));
                        case 8: return Normalized(CosineSum(n, 1, 1.97441842, 1.65409888, 0.95788186, 0.33673420, 0.06364621, 0.00521942, 0.00010599));
                        case 9: return Normalized(CosineSum(n, 1, 1.979280420, 1.710288951, 1.081629853, 0.448734314, 0.112376628, 0.015122992, 0.000871252, 0.000011896));
                        case 10: return Normalized(CosineSum(n, 1, 1.98298997309, 1.75556083063, 1.19037717712, 0.56155440797, 0.17296769663, 0.03233247087, 0.00324954578, 0.00013801040, 0.00000132725));
                    }
                    break;
                case "cosine":
                    if (!double.IsNaN(p) && p >= 2)
                    {
                        // N-term binomial sum, M = N - 1: c0 = 1 and ck = 2 C(2M, M-k) / C(2M, M),
                        // which is sin^(2M) of half the angle, the fastest side-lobe decay for N
                        // terms (ck without the 2 would not reach zero at the edges).
                        int terms = (int)p, M = terms - 1;
                        double mid = SpecialFunctions.Binomial(2 * M, M);
                        var c = Enumerable.Range(0, terms).Select(k => (k == 0 ? 1 : 2) * SpecialFunctions.Binomial(2 * M, M - k) / mid).ToArray();
                        return CosineSum(n, c);
                    }
                    break;
                case "powercosine":
                    if (!double.IsNaN(p))
                        return Enumerable.Range(0, n).Select(i => Math.Pow(Math.Sin(Math.PI * i / Math.Max(1, n - 1)), p)).ToArray();
                    break;
                case "kaiser":
                    // Plain Kaiser uses beta = 6.
                    return Kaiser(n, double.IsNaN(p) ? 6 : p);
                case "bohman":
                    return Enumerable.Range(0, n).Select(i =>
                    {
                        double x = Math.Abs(2.0 * i / Math.Max(1, n - 1) - 1);
                        return (1 - x) * Math.Cos(Math.PI * x) + Math.Sin(Math.PI * x) / Math.PI;
                    }).ToArray();
                case "chebyshev":
                    // Dolph-Chebyshev with 100 dB side-lobe attenuation.
                    return Chebyshev(n, 100);
                case "taylor":
                    // Taylor with nbar = 4 and side lobes at -30 dB.
                    return Taylor(n, 4, 30);
            }
            throw new ArgumentException("Unknown FFT window " + name);
        }

        /// <summary>
        /// c0 - c1 cos(t) + c2 cos(2t) - ..., t running from 0 to 2 pi over the n points.
        /// </summary>
        private static double[] CosineSum(int n, params double[] c)
        {
            var w = new double[n];
            for (int i = 0; i < n; i++)
            {
                double t = 2 * Math.PI * i / Math.Max(1, n - 1);
                for (int k = 0; k < c.Length; k++)
                    w[i] += (k % 2 == 0 ? 1 : -1) * c[k] * Math.Cos(k * t);
            }
            return w;
        }

        private static double[] Normalized(double[] w)
        {
            double max = w.Max();
            return w.Select(x => x / max).ToArray();
        }

        private static double[] Kaiser(int n, double beta)
        {
            double i0 = SpecialFunctions.BesselI0(beta);
            return Enumerable.Range(0, n).Select(i =>
            {
                double x = 2.0 * i / Math.Max(1, n - 1) - 1;
                return SpecialFunctions.BesselI0(beta * Math.Sqrt(Math.Max(0, 1 - x * x))) / i0;
            }).ToArray();
        }

        /// <summary>
        /// Dolph-Chebyshev window: the inverse transform of the Chebyshev polynomial sampled on
        /// the unit circle, so every side lobe sits attenuationDB below the main lobe.
        /// </summary>
        private static double[] Chebyshev(int n, double attenuationDB)
        {
            if (n < 2)
                return Enumerable.Repeat(1.0, n).ToArray();
            int order = n - 1;
            double x0 = Math.Cosh(MathNet.Numerics.Trig.Acosh(Math.Pow(10, attenuationDB / 20)) / order);
            var W = new Complex[n];
            for (int k = 0; k < n; k++)
            {
                double x = x0 * Math.Cos(Math.PI * k / n);
                double t = x > 1 ? Math.Cosh(order * MathNet.Numerics.Trig.Acosh(x))
                    : x < -1 ? (order % 2 == 0 ? 1 : -1) * Math.Cosh(order * MathNet.Numerics.Trig.Acosh(-x))
                    : Math.Cos(order * Math.Acos(x));
                // An even length needs half a sample of delay to come out symmetric.
                W[k] = n % 2 == 0 ? t * Complex.Exp(new Complex(0, Math.PI * k / n)) : t;
            }
            Fourier.Forward(W, FourierOptions.NoScaling);
            var w = new double[n];
            int half = n / 2;
            for (int i = 0; i < n; i++)
            {
                // Index 0 of the transform is the window's centre.
                int j = n % 2 == 0 ? Math.Abs(i - half + (i >= half ? 1 : 0)) : Math.Abs(i - half);
                w[i] = W[j].Real;
            }
            return Normalized(w);
        }

        /// <summary>
        /// Taylor window with nbar nearly equal side lobes at sllDB below the main lobe.
        /// </summary>
        private static double[] Taylor(int n, int nbar, double sllDB)
        {
            double B = Math.Pow(10, sllDB / 20);
            double A = MathNet.Numerics.Trig.Acosh(B) / Math.PI;
            double s2 = nbar * nbar / (A * A + (nbar - 0.5) * (nbar - 0.5));
            var F = new double[nbar];
            for (int m = 1; m < nbar; m++)
            {
                double numer = m % 2 == 1 ? 1 : -1, denom = 2;
                for (int i = 1; i < nbar; i++)
                {
                    numer *= 1 - m * m / s2 / (A * A + (i - 0.5) * (i - 0.5));
                    if (i != m)
                        denom *= 1 - (double)m * m / (i * i);
                }
                F[m] = numer / denom;
            }
            var w = Enumerable.Range(0, n).Select(i =>
            {
                double v = 1;
                for (int m = 1; m < nbar; m++)
                    v += 2 * F[m] * Math.Cos(2 * Math.PI * m * (i - n / 2.0 + 0.5) / n);
                return v;
            }).ToArray();
            return Normalized(w);
        }

        /// <summary>
        /// Amplitude correction of the named window: size over the sum of the window, so that a
        /// full-scale sine reads 0 dB.
        /// </summary>
        public double FFTWindowFactor(string name, int size)
        {
            return size / GetFFTWindow(size, name, true).Sum();
        }

        /// <summary>
        /// Correction for frames of size points that overlap by overlap percent: the window's mean
        /// over the mean of the overlap-added windows. Frames that don't overlap need none (1).
        /// </summary>
        public double FFTWindowCOLA(string name, int overlap, int size)
        {
            if (overlap <= 0)
                return 1;
            var w = GetFFTWindow(size, name, true);
            int hop = Math.Max(1, (int)(size * (100 - overlap) / 100.0));
            var sum = new double[hop];
            for (int i = 0; i < size; i++)
                sum[i % hop] += w[i];
            return w.Average() / sum.Average();
        }
    }
}

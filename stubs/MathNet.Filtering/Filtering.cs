// Stand-in for MathNet.Filtering, which no registry serves: a real Butterworth design (order from
// the specification, bilinear transform) and an IIR filter that runs sample by sample.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace MathNet.Filtering
{
    /// <summary>
    /// A filter that takes one sample at a time.
    /// </summary>
    public abstract class OnlineFilter
    {
        public abstract double ProcessSample(double sample);
    }
}

namespace MathNet.Filtering.IIR
{
    /// <summary>
    /// IIR filter, transposed direct form II. The coefficients are the numerator followed by the
    /// denominator, both of the same length.
    /// </summary>
    public class OnlineIirFilter : OnlineFilter
    {
        private readonly double[] b;
        private readonly double[] a;
        private readonly double[] state;

        public OnlineIirFilter(double[] coefficients)
        {
            int n = coefficients.Length / 2;
            double a0 = coefficients[n];
            this.b = coefficients.Take(n).Select(x => x / a0).ToArray();
            this.a = coefficients.Skip(n).Take(n).Select(x => x / a0).ToArray();
            this.state = new double[n];
        }

        public override double ProcessSample(double sample)
        {
            int n = this.b.Length;
            double y = this.b[0] * sample + this.state[0];
            for (int i = 1; i < n; i++)
            {
                this.state[i - 1] = this.b[i] * sample - this.a[i] * y + (i < n - 1 ? this.state[i] : 0);
            }
            return y;
        }
    }
}

namespace MathNet.Filtering.Butterworth
{
    /// <summary>
    /// Butterworth designs. Frequencies are fractions of Nyquist; ripple and attenuation are in dB.
    /// An edge at or past Nyquist sets no requirement.
    /// </summary>
    public static class IirCoefficients
    {
        /// <summary>
        /// Highest order of the polynomials returned: past it, edges far below Nyquist lose their
        /// poles to rounding in the transfer-function form that the callers take.
        /// </summary>
        private const int MaxOrder = 6;

        public static (double[] numerator, double[] denominator) HighPass(double stopbandFreq, double passbandFreq, double passbandRipple, double stopbandAttenuation)
        {
            double ws = Warp(stopbandFreq), wp = Warp(passbandFreq);
            int n = Order(new[] { wp / ws }, passbandRipple, stopbandAttenuation);
            var proto = Prototype(n, passbandRipple);
            // Low pass to high pass: s -> wp / s, n zeros at the origin.
            var p = proto.Select(x => wp / x).ToList();
            var z = Enumerable.Repeat(Complex.Zero, n).ToList();
            return Bilinear(z, p, 1);
        }

        public static (double[] numerator, double[] denominator) BandPass(double stopbandFreq1, double passbandFreq1, double passbandFreq2, double stopbandFreq2, double passbandRipple, double stopbandAttenuation)
        {
            double p1 = Warp(passbandFreq1), p2 = Warp(passbandFreq2);
            var nat = BandRatios(p1, p2, stopbandFreq1, stopbandFreq2);
            int n = Math.Min(MaxOrder / 2, Order(nat, passbandRipple, stopbandAttenuation));
            double bw = p2 - p1, w0 = Math.Sqrt(p1 * p2);
            // Low pass to band pass: s -> (s^2 + w0^2) / (bw s), n zeros at the origin.
            var proto = Prototype(n, passbandRipple);
            var p = proto.SelectMany(x => Split(x * bw / 2, w0)).ToList();
            var z = Enumerable.Repeat(Complex.Zero, n).ToList();
            return Bilinear(z, p, Product(proto.Select(x => -x)).Real * Math.Pow(bw, n));
        }

        public static (double[] numerator, double[] denominator) BandStop(double passbandFreq1, double stopbandFreq1, double stopbandFreq2, double passbandFreq2, double passbandRipple, double stopbandAttenuation)
        {
            double p1 = Warp(passbandFreq1), p2 = Warp(passbandFreq2);
            // The band stop's transform is the reciprocal of the band pass's.
            var nat = BandRatios(p1, p2, stopbandFreq1, stopbandFreq2).Select(r => 1 / r);
            int n = Math.Min(MaxOrder / 2, Order(nat, passbandRipple, stopbandAttenuation));
            double bw = Math.Abs(p2 - p1), w0 = Math.Sqrt(p1 * p2);
            // Low pass to band stop: s -> bw s / (s^2 + w0^2), zeros at +-j w0.
            var proto = Prototype(n, passbandRipple);
            var p = proto.SelectMany(x => Split(bw / 2 / x, w0)).ToList();
            var z = proto.SelectMany(x => new[] { new Complex(0, w0), new Complex(0, -w0) }).ToList();
            return Bilinear(z, p, 1);
        }

        /// <summary>
        /// For each stopband edge below Nyquist (warped), where the band-pass transform between
        /// the warped passband edges p1 and p2 puts it, relative to the prototype's edge at 1.
        /// </summary>
        private static IEnumerable<double> BandRatios(double p1, double p2, params double[] stopEdges) =>
            stopEdges.Where(f => f > 0 && f < 1).Select(Warp).Select(s => Math.Abs((s * s - p1 * p2) / (s * (p1 - p2))));

        /// <summary>
        /// The two roots of s^2 - 2 h s + w0^2: where one prototype root lands around w0.
        /// </summary>
        private static IEnumerable<Complex> Split(Complex h, double w0)
        {
            var r = Complex.Sqrt(h * h - w0 * w0);
            return new[] { h + r, h - r };
        }

        /// <summary>
        /// Pre-warps a frequency (fraction of Nyquist) for the bilinear transform at a sample rate
        /// of 2; edges at or past Nyquist are held just below it.
        /// </summary>
        private static double Warp(double f) => 4 * Math.Tan(Math.PI * Math.Max(1e-6, Math.Min(f, 0.9999)) / 2);

        /// <summary>
        /// The lowest order whose low-pass prototype meets the ripple at 1 and the attenuation at
        /// every ratio of stop to pass edge given (1 where no edge sets a requirement).
        /// </summary>
        private static int Order(IEnumerable<double> ratios, double ripple, double attenuation)
        {
            var list = ratios.Where(r => r > 1 && !double.IsInfinity(r)).ToList();
            if (list.Count == 0)
            {
                return 1;
            }
            double nat = list.Min();
            double n = Math.Log10((Math.Pow(10, 0.1 * Math.Abs(attenuation)) - 1) / (Math.Pow(10, 0.1 * Math.Abs(ripple)) - 1)) / (2 * Math.Log10(nat));
            return Math.Max(1, Math.Min(MaxOrder, (int)Math.Ceiling(n)));
        }

        /// <summary>
        /// Poles of the analog low pass of order n whose response at 1 falls by the ripple.
        /// </summary>
        private static List<Complex> Prototype(int n, double ripple)
        {
            double wc = Math.Pow(Math.Pow(10, 0.1 * Math.Abs(ripple)) - 1, -1.0 / (2 * n));
            return Enumerable.Range(0, n).Select(i => wc * Complex.Exp(new Complex(0, Math.PI * (2 * i + n + 1) / (2 * n)))).ToList();
        }

        private static Complex Product(IEnumerable<Complex> values) => values.Aggregate(Complex.One, (a, x) => a * x);

        /// <summary>
        /// Bilinear transform of analog zeros, poles and gain (sample rate 2) into polynomial
        /// coefficients in powers of z^-1.
        /// </summary>
        private static (double[] numerator, double[] denominator) Bilinear(List<Complex> z, List<Complex> p, double k)
        {
            const double fs2 = 4;
            var zz = z.Select(x => (fs2 + x) / (fs2 - x)).ToList();
            var pz = p.Select(x => (fs2 + x) / (fs2 - x)).ToList();
            while (zz.Count < pz.Count)
            {
                zz.Add(-Complex.One);
            }
            double gain = k * (Product(z.Select(x => fs2 - x)) / Product(p.Select(x => fs2 - x))).Real;
            return (Poly(zz).Select(x => x * gain).ToArray(), Poly(pz));
        }

        private static double[] Poly(List<Complex> roots)
        {
            var c = new Complex[roots.Count + 1];
            c[0] = Complex.One;
            for (int i = 0; i < roots.Count; i++)
            {
                for (int j = i + 1; j > 0; j--)
                {
                    c[j] -= roots[i] * c[j - 1];
                }
            }
            return c.Select(x => x.Real).ToArray();
        }
    }
}

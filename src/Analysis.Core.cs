using System;
using System.Linq;
using System.Numerics;
using FFTW.NET;

namespace Wave
{
    public partial class Analysis
    {
        public partial class IRSettings
        {
            /// <summary>
            /// Number of bins in the learned non-linearity curve; 0 until one is learned.
            /// </summary>
            public uint NLDblSize;

            /// <summary>
            /// Number of curves learned; 0 leaves CorrectNL doing nothing.
            /// </summary>
            public int NLCount;
        }

        public WaveSettings settings;
        public Result LastResult;
        private readonly WaveForm parent;

        /// <summary>
        /// Keeps the result and settings the analysis works with, making either where none is
        /// given (hence the refs). parent may be null; then nothing aborts the analysis.
        /// </summary>
        public Analysis(ref Result result, ref WaveSettings settings, WaveForm parent)
        {
            if (result == null)
                result = new Result();
            if (settings == null)
                settings = new WaveSettings();
            this.LastResult = result;
            this.settings = settings;
            this.parent = parent;
        }

        /// <summary>
        /// Throws once the user has asked the parent window to abort.
        /// </summary>
        public void CheckAbort()
        {
            parent?.CheckAbort();
        }

        /// <summary>
        /// Magnitude spectrum of pts samples of L from start: frames of fft_size, overlapping by
        /// overlap percent, windowed by the named window and corrected by FFTWindowFactor so that
        /// a full-scale sine reads 1 (0 dB), combined over the frames as type says. bPhase gives
        /// the phase in degrees (0..360) instead. freq, the sample rate, and bWindowed are not
        /// used: no caller gives the latter a meaning. Returns fft_size / 2 values.
        /// </summary>
        public unsafe double[] Spectrum(double[] L, int pts, int fft_size, bool bLog, bool bPhase, spectrumType type, int start, bool bWindowed, string window, int freq, int overlap)
        {
            var w = settings.GetFFTWindow(fft_size, window, true);
            double factor = settings.FFTWindowFactor(window, fft_size) * settings.FFTWindowCOLA(window, overlap, fft_size);
            int end = Math.Min(L.Length, start + pts);
            int hop = Math.Max(1, (int)(fft_size * (100 - overlap) / 100.0));
            double[] res = new double[fft_size / 2];
            int frames = 0;

            using (var tempIn = new AlignedArray<double>(32, fft_size))
            using (var tempOut = new AlignedArray<Complex>(32, fft_size / 2 + 1))
            using (var plan = FftwPlanRC.Create(tempIn, tempOut, DftDirection.Forwards, PlannerFlags.Default, Environment.ProcessorCount))
            {
                double* _in = (double*)tempIn.Pointer;
                Complex* _out = (Complex*)tempOut.Pointer;
                // A signal shorter than one frame is taken as one zero-padded frame.
                for (int pos = start; pos + fft_size <= end || (frames == 0 && pos < end); pos += hop)
                {
                    CheckAbort();
                    int sz = Math.Min(fft_size, end - pos);
                    for (int i = 0; i < fft_size; i++)
                        _in[i] = i < sz ? L[pos + i] * w[i] : 0;
                    plan.Execute();

                    for (int i = 0; i < res.Length; i++)
                    {
                        double v = bPhase ? _out[i].Phase / Math.PI / 2 * 180 + 180 : _out[i].Magnitude * 2 / fft_size * factor;
                        if (type == spectrumType.peak)
                            res[i] = Math.Max(res[i], v);
                        else
                            res[i] += v;
                    }
                    frames++;
                }
            }

            for (int i = 0; i < res.Length; i++)
            {
                if (type == spectrumType.average && frames > 0)
                    res[i] /= frames;
                // Zero is floored at 1e-20, which is -400 dB, so Log10 never sees 0.
                if (bLog && !bPhase)
                    res[i] = 20 * Math.Log10(Math.Max(res[i], 1e-20));
            }
            return res;
        }

        /// <summary>
        /// Band-limited interpolation to factor times the rate: the spectrum is zero-padded and
        /// transformed back. The result has 1/factor the amplitude, so callers multiply by factor.
        /// </summary>
        public static double[] oversample(double[] L, int freq, int factor, Analysis an)
        {
            int n = L.Length, m = n * factor;
            var spectrum = RealFFT(L);
            an?.CheckAbort();

            var padded = new Complex[m / 2 + 1];
            Array.Copy(spectrum, padded, spectrum.Length);
            // An even length's Nyquist bin stands for both signs of that frequency: half goes on
            // each side once the band is widened.
            if (n % 2 == 0 && factor > 1)
                padded[n / 2] /= 2;
            for (int i = 0; i < padded.Length; i++)
                padded[i] /= n;

            var res = InverseRealFFT(padded, m);
            for (int i = 0; i < res.Length; i++)
                res[i] /= factor;
            return res;
        }

        /// <summary>
        /// Forward transform of x through FFTW: x.Length / 2 + 1 bins, unnormalised. x is kept.
        /// </summary>
        internal static Complex[] RealFFT(double[] x)
        {
            var spectrum = new Complex[x.Length / 2 + 1];
            using (var input = new PinnedArray<double>(x))
            using (var output = new PinnedArray<Complex>(spectrum))
            {
                DFT.FFT(input, output, PlannerFlags.Default, Environment.ProcessorCount);
            }
            return spectrum;
        }

        /// <summary>
        /// Inverse transform of n / 2 + 1 bins into n real values, unnormalised (n times the mean
        /// inverse). FFTW overwrites the spectrum while it works.
        /// </summary>
        internal static double[] InverseRealFFT(Complex[] spectrum, int n)
        {
            var res = new double[n];
            using (var input = new PinnedArray<Complex>(spectrum))
            using (var output = new PinnedArray<double>(res))
            using (var plan = FftwPlanRC.Create(output, input, DftDirection.Backwards, PlannerFlags.Default, Environment.ProcessorCount))
            {
                plan.Execute();
            }
            return res;
        }

        /// <summary>
        /// A-weighting as a linear gain at f Hz (IEC 61672 R_A, not yet normalised to 1 kHz).
        /// </summary>
        public double weightA(double f)
        {
            double f2 = f * f;
            return 12194.0 * 12194.0 * f2 * f2 / ((f2 + 20.6 * 20.6) * Math.Sqrt((f2 + 107.7 * 107.7) * (f2 + 737.9 * 737.9)) * (f2 + 12194.0 * 12194.0));
        }

        /// <summary>
        /// The 29 frequencies of the ISO 226:2003 equal-loudness contours.
        /// </summary>
        public static readonly double[] iso226Freq = { 20, 25, 31.5, 40, 50, 63, 80, 100, 125, 160, 200, 250, 315, 400, 500, 630, 800, 1000, 1250, 1600, 2000, 2500, 3150, 4000, 5000, 6300, 8000, 10000, 12500 };

        private static readonly double[] iso226af = { 0.532, 0.506, 0.480, 0.455, 0.432, 0.409, 0.387, 0.367, 0.349, 0.330, 0.315, 0.301, 0.288, 0.276, 0.267, 0.259, 0.253, 0.250, 0.246, 0.244, 0.243, 0.243, 0.243, 0.242, 0.242, 0.245, 0.254, 0.271, 0.301 };
        private static readonly double[] iso226Lu = { -31.6, -27.2, -23.0, -19.1, -15.9, -13.0, -10.3, -8.1, -6.2, -4.5, -3.1, -2.0, -1.1, -0.4, 0.0, 0.3, 0.5, 0.0, -2.7, -4.1, -1.0, 1.7, 2.5, 1.2, -2.1, -7.1, -11.2, -10.7, -3.1 };
        private static readonly double[] iso226Tf = { 78.5, 68.7, 59.5, 51.1, 44.0, 37.5, 31.5, 26.5, 22.1, 17.9, 14.4, 11.4, 8.6, 6.2, 4.4, 3.0, 2.2, 2.4, 3.5, 1.7, -1.3, -4.2, -6.0, -5.4, -1.5, 6.0, 12.6, 13.9, 12.3 };

        /// <summary>
        /// The 0 and 100 phon contours as a sensitivity (-Lp in dB), largest where hearing is most
        /// sensitive.
        /// </summary>
        public static readonly double[] iso226DB_0 = ISO226Sensitivity(0);
        public static readonly double[] iso226DB_100 = ISO226Sensitivity(100);

        private static double[] ISO226Sensitivity(double phon)
        {
            return iso226Freq.Select((f, i) =>
            {
                double Af = 4.47e-3 * (Math.Pow(10, 0.025 * phon) - 1.15) + Math.Pow(0.4 * Math.Pow(10, (iso226Tf[i] + iso226Lu[i]) / 10 - 9), iso226af[i]);
                return -((10 / iso226af[i]) * Math.Log10(Af) - iso226Lu[i] + 94);
            }).ToArray();
        }
    }
}

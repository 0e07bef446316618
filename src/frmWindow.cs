/*
 * Shows how a chosen FFT window behaves: a time-domain plot of its shape, a plot of its response
 * to a test tone, and figures computed from both. Before the form loads, the opener must assign
 * window and settings; Load also passes result to the Analysis it creates. Picking a window or
 * size stores the choice and calls UpdateDisplay. UpdateDisplay draws both plots through the first
 * open WaveForm's chart helpers and writes the figures to lblOne. The reset button returns both
 * plots to auto-scaled axes.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using OxyPlot;
using OxyPlot.Series;
using NAudio.Dsp;
using OxyPlot.Axes;
using OxyPlot.WindowsForms;
using MathNet.Numerics.Interpolation;
using MathNet.Numerics.Statistics;

namespace Wave
{
    public partial class frmWindow : Form
    {
        internal string window;
        internal int fft_size;
        internal Analysis an;
        internal WaveSettings settings;
        internal Result result;
        public frmWindow()
        {
            InitializeComponent();
            InitializePlots();
        }

        private void frmWindow_Load(object sender, EventArgs e)
        {
            // Load reads result and settings here, and UpdateDisplay reads settings and window
            // later, so the opener must assign them first.
            an = new Analysis(ref result, ref settings, null);
            fft_size = 65536;
            cbWindow.Text = window;
        }

        void UpdateDisplay()
        {
            // Expects the first open form to be a WaveForm, since its chart helpers draw both
            // plots.
            WaveForm w = Application.OpenForms[0] as WaveForm;
            
            double[] window_data = settings.GetFFTWindow(fft_size, window, true);
            // The peak scaling below runs in place, so it works on a copy and leaves the array
            // returned by GetFFTWindow as it was.
            double[] window_copy = new double[window_data.Length];
            Array.Copy(window_data, window_copy, window_copy.Length);
            
            // Scales the samples so the largest magnitude is 1; later figures use this peak-1
            // copy.
            double max = window_copy.Max(x => Math.Abs(x));
            for (int i = 0; i < window_copy.Length; i++)
                window_copy[i] /= max;

            w.UpdateChartLine(plotView1, window_copy, null, window_copy.Length, fft_size, 1, 1, false, false, "Time Domain - " + window);

            double[] window_spectrum1 = new double[fft_size * 2];
            // Places the tone halfway between two bins for the worst case. With fft_size 65536:
            // test_tone_bin 256, test_tone_fft_size 1024, fractional 16384, p2 =
            // 16384.5/65536*1024 = 256.0078125. That is 16384.5 cycles per 65536 samples. The
            // signal holds two fft_size blocks.
            int test_tone_bin = 256;
            if (test_tone_bin >= fft_size)
                test_tone_bin = fft_size / 4;
            int test_tone_fft_size = test_tone_bin * 4;
            double test_tone_bin_fractional = (double)test_tone_bin * fft_size / test_tone_fft_size;
            double p2 = ((int)test_tone_bin_fractional + 0.5) / fft_size * test_tone_fft_size;
            double w_const = 2.0 * Math.PI * p2 / test_tone_fft_size;
            for (int i = 0; i < window_spectrum1.Length; i++)
                window_spectrum1[i] = Math.Sin(i * w_const);
            AudioTools.AddTDPFDither(ref window_spectrum1, 33, 0);

            double[] window_spectrum = an.Spectrum(window_spectrum1, window_spectrum1.Length, fft_size, true, false, Analysis.spectrumType.average, 0, true, window, test_tone_fft_size, 0);
            w.UpdateChartFFT(plotView2, window_spectrum, null, window_spectrum.Length * 2, test_tone_fft_size, false, "Frequency Response", "WindowFFT");
            
            // Converts ENBW to bins. An all-ones window gives N/N² times N, which is 1 bin.
            double e = enbw(window_copy) * window_copy.Length;

            // Rounds the tone position to a spectrum index. The fractional value is whole, so
            // 16384.0 becomes 16384.
            int bin = (int)(test_tone_bin_fractional + 0.5);

            // Starts the side lobe search two ENBW widths below the tone bin, or at bin 0.
            double first_bin = Math.Max(0, bin - e * 2);
            double side_lobe = window_spectrum[(int)first_bin];


            // find local peaks
            double[] window_spectrum_bins = window_spectrum.Select((x, i) => (double)i).ToArray();

            // A natural cubic spline through (bin, level) gives a smooth slope y2 at each bin for
            // spotting where the main lobe's skirt ends.
            var cubic = MathNet.Numerics.Interpolation.CubicSpline.InterpolateNaturalSorted(window_spectrum_bins, window_spectrum);

            double[] y2 = new double[window_spectrum.Length];
            for (int i = 0; i < window_spectrum.Length; i++)
                y2[i] = cubic.Differentiate(i);

            double rolloff = 0;
            // Levels below the 90th percentile count as floor and are left out of the rolloff.
            double percentile = window_spectrum.Percentile(90);

            int maxPos = (int)first_bin - 1;
            // Walks down from first_bin until the slope turns negative or flattens, then takes the
            // highest level in the next ten ENBW widths below as the side lobe. If no such point
            // exists, the side lobe stays at first_bin's level.
            for (int i = (int)first_bin - 1; i >= 0; i--)
            {
                if (y2[i] < 0 || y2[i] < y2[i + 1])
                {
                    side_lobe = window_spectrum[i + 2];
                    maxPos = i + 2;
                    for (int j = i + 2; j  > i - e * 10 && j >= 0; j--)
                    {
                        if (window_spectrum[j] > side_lobe)
                        {
                            side_lobe = window_spectrum[j];
                            maxPos = j;
                        }
                    }
                    break;
                }
            }

            // Side lobe height is measured against the level at the tone's bin.
            double h = side_lobe - window_spectrum[bin];

            int cnt = 0;
            // Compares levels one octave apart below the tone. With bin 16384 and i=1, bins 16383
            // and 16381 are compared. Only positive drops above the floor and at or below the side
            // lobe are summed.
            for (int i = 1; i < maxPos; i++)
            {
                int bin1_spos = (int)(bin - Math.Pow(2, i + 1) + 1);
                if (bin1_spos <= 0)
                    break;
                int bin1_pos = (int)(bin - Math.Pow(2, i) + 1);

                if (window_spectrum[bin1_spos] > side_lobe || window_spectrum[bin1_spos] < percentile || window_spectrum[bin1_pos] > side_lobe)
                    continue;

                if ((window_spectrum[bin1_pos] - window_spectrum[bin1_spos]) <= 0)
                    continue;

                if (bin1_spos > maxPos || bin1_pos > maxPos)
                    continue;

                cnt++; rolloff += window_spectrum[bin1_pos] - window_spectrum[bin1_spos];
            }

            // Needs at least three qualifying octaves; otherwise the label shows dashes.
            if (cnt > 2)
                rolloff /= cnt;
            else
                rolloff = 0;

            lblOne.Text = string.Format("Window: {0}*\r\nSize: {1}\r\nENBW: {2:0.#}Bins\r\n" + 
                "Power Gain: {3:0.##}dB\r\nScallop Loss: {4:0.##}dB\r\nSide Lobe Height: {5:0.##}dB\r\n", 
                window, fft_size, e, powerGain(window_copy), scallopingLoss(window_copy, fft_size), h);
            if (rolloff > 0)
                lblOne.Text += string.Format("Side Lobe Rolloff: {0:0}dB/Oct", rolloff);

            else
                lblOne.Text += "Side Lobe Rolloff: --- dB/Oct";
        }

        /// <summary>
        /// Sums the window with phase πk/N for a half-bin offset and compares that with the sum of
        /// |w|. A rectangular window gives about 2/π, or -3.92 dB.
        /// </summary>
        double scallopingLoss(double[] w, int fft_size)
        {
            double im = 0, re = 0, total = 0;
            for (int k = 0; k < w.Length; k++)
            {
                double cos = Math.Cos(Math.PI * k / w.Length);
                double sin = Math.Sin(Math.PI * k / w.Length);
                re = re + (w[k] * cos);
                im = im + (w[k] * sin);
                total = total + Math.Abs(w[k]);
            }
            return 20 * Math.Log10(Math.Sqrt(re * re + im * im) / total);
        }

        /// <summary>
        /// Uses the window's mean on the peak-1 scale: 0 dB for rectangular, and a mean of 0.5
        /// (Hann) gives -6.02 dB.
        /// </summary>
        double powerGain(double[] w)
        {
            double sum = w.Sum();
            return 20 * Math.Log10(sum / w.Length);
        }

        /// <summary>
        /// Returns Σw²/(Σw)², and the caller multiplies by N. For Hann that is (3N/8)/(N²/4) =
        /// 1.5/N, or 1.5 bins.
        /// </summary>
        double enbw(double[] w)
        {
            double m = 0;
            double m1 = 0;
            for (int i = 0; i < w.Length; i++)
            {
                m += Math.Abs(w[i]) * Math.Abs(w[i]);
                m1 += w[i];
            }
            return m / (m1 * m1);
        }

        private void cbWindow_SelectedIndexChanged(object sender, EventArgs e)
        {
            window = cbWindow.Text;
            UpdateDisplay();
        }

        private void cbFFTSize_SelectedIndexChanged(object sender, EventArgs e)
        {
            fft_size = int.Parse(cbFFTSize.Text);
            UpdateDisplay();
        }

        private void pbReset_Click(object sender, EventArgs e)
        {
            ResetAxis(plotView1);
            ResetAxis(plotView2);
        }
        /// <summary>
        /// Clears Tag during the reset and restores it afterward. NaN limits return each axis to
        /// auto-ranging, and InvalidatePlot(false) redraws without updating data.
        /// </summary>
        void ResetAxis(PlotView p)
        {
            if (p.Model == null)
                return;

            object o = p.Tag;
            p.Tag = null;
            p.Model.ResetAllAxes();

            foreach (Axis ax in p.Model.Axes)
            {
                ax.Reset();
                ax.Minimum = double.NaN;
                ax.Maximum = double.NaN;
            }

            p.InvalidatePlot(false);
            p.Tag = o;
        }
    }
}

using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace Wave.Tests
{
    public class AnalysisTests
    {
        private static Analysis NewAnalysis()
        {
            Result r = null;
            WaveSettings s = null;
            return new Analysis(ref r, ref s, null);
        }

        private static double Figure(string text, string name) =>
            double.Parse(Regex.Match(text, name + @": (-?[0-9.]+)").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);

        [Fact]
        public void FFTWindowInformation()
        {
            using (var main = new WaveForm())
            {
                main.Show();
                var form = new frmWindow { settings = main.settings, window = "Hann" };
                form.Show(main);
                Application.DoEvents();
                var label = form.Controls.Find("lblOne", true)[0];
                Assert.Equal(1.5, Figure(label.Text, "ENBW"));
                Assert.Equal(-6.02, Figure(label.Text, "Power Gain"));
                Assert.Equal(-1.42, Figure(label.Text, "Scallop Loss"));
                Assert.InRange(Figure(label.Text, "Side Lobe Height"), -33, -30);
                Assert.InRange(Figure(label.Text, "Side Lobe Rolloff"), 16, 20);

                var combo = (ComboBox)form.Controls.Find("cbWindow", true)[0];
                combo.Text = "Dirichlet";
                Assert.Equal(1, Figure(label.Text, "ENBW"));
                Assert.Equal(-3.92, Figure(label.Text, "Scallop Loss"));
                combo.Text = "Hamming";
                Assert.InRange(Figure(label.Text, "Side Lobe Height"), -44, -41);
                foreach (var name in new[] { "BlackmanHarris7", "Kaiser3", "FlatTop9", "cosine15", "PowerCosine10", "Chebyshev", "Taylor", "Tukey0.25" })
                {
                    combo.Text = name;
                    Assert.Contains("Window: " + name, label.Text);
                    Assert.NotEmpty(((OxyPlot.Series.LineSeries)form.Controls.Find("plotView2", true).Cast<OxyPlot.WindowsForms.PlotView>().First().Model.Series[0]).Points);
                }
                // Wide windows on the smallest transform keep the side lobe search inside the spectrum.
                ((ComboBox)form.Controls.Find("cbFFTSize", true)[0]).Text = "256";
                foreach (var name in new[] { "FlatTop9", "PowerCosine5000" })
                {
                    combo.Text = name;
                    Assert.Contains("Size: 256", label.Text);
                }
                foreach (string name in combo.Items)
                {
                    var w = main.settings.GetFFTWindow(1000, name, true);
                    Assert.Equal(1000, w.Length);
                    Assert.All(w, x => Assert.False(double.IsNaN(x) || double.IsInfinity(x), name));
                    Assert.True(w.Max() > 0, name);
                }
                form.Close();
            }
        }

        [Fact]
        public void SpectrogramFindsToneAndFlatDifference()
        {
            var an = NewAnalysis();
            int rate = 48000, fft = 1024, bin = 64;
            var tone = CoreTests.Sine(rate, bin * (double)rate / fft, rate, 0.5);
            var grid = an.Spectrogram(tone, tone.Length, fft, 10, true, false, false);
            for (int row = 0; row < 10; row++)
            {
                int best = Enumerable.Range(0, fft / 2).OrderByDescending(j => grid[row, j]).First();
                Assert.Equal(bin, best);
            }
            // The last row and column are scaled to dB like the others.
            Assert.True(grid[9, fft / 2 - 1] < 0);

            var diff = an.Spectrogram(tone, (double[])tone.Clone(), tone.Length, fft, 10, true, false, false);
            Assert.All(diff.Cast<double>(), v => Assert.Equal(0, v, 6));
        }

        [Fact]
        public void PerceptualError()
        {
            var an = NewAnalysis();
            int rate = 48000, size = 4096;
            var music = CoreTests.Sine(rate, 440, rate, 0.3).Zip(CoreTests.Sine(rate, 2500, rate, 0.1), (a, b) => a + b).ToArray();
            var plusTone = music.Zip(CoreTests.Sine(rate, 7000, rate, 0.01), (a, b) => a + b).ToArray();
            var iso = an.CreateISOFunc(rate, size / 2);

            var same = an.PKError(music, (double[])music.Clone(), music.Length, rate, size, iso);
            var differ = an.PKError(music, plusTone, music.Length, rate, size, iso);
            Assert.All(same, v => Assert.True(v < 1e-9));
            Assert.True(differ.Average() > 1e-4);

            int[] erbs = null;
            double[] res1 = null, res2 = null;
            double sameERB = an.PKErrorERB(music, music, music.Length, rate, size, 8192, iso, ref erbs, ref res1, ref res2);
            double differERB = an.PKErrorERB(music, plusTone, music.Length, rate, size, 8192, iso, ref erbs, ref res1, ref res2);
            Assert.True(sameERB < 1e-12);
            Assert.True(differERB > 1e-4);
            Assert.Equal(res1.Length, erbs.Length);

            // ERB bands start at bin 0, grow with frequency and end at Nyquist's bin.
            var bands = an.ERBs(rate, size);
            Assert.Equal(0, bands[0]);
            Assert.Equal(size / 2, bands.Last());
            Assert.True(bands[2] - bands[1] <= bands[bands.Length - 1] - bands[bands.Length - 2]);

            // Loudness is the sum over bands of band power to the 4/7: a signal 10 dB up reads
            // 10^(4/7) times louder.
            var sp = an.Spectrum(music, size, size, false, false, Analysis.spectrumType.average, 0, true, "Hann", rate, 0);
            double loud = an.ComputeLoudness(sp, rate, null);
            double louder = an.ComputeLoudness(sp.Select(x => x * Math.Sqrt(10)).ToArray(), rate, null);
            Assert.Equal(Math.Pow(10, 4.0 / 7), louder / loud, 6);
        }

        [Fact]
        public void TruePeakReadsTheAmplitudeBetweenSamples()
        {
            var an = NewAnalysis();
            var quarter = CoreTests.Sine(4096, 12000, 48000, 1, Math.PI / 4);
            Assert.InRange(quarter.Max(), 0.70, 0.71);
            Assert.InRange(an.TPeak(quarter, quarter.Length, 48000, 4096), 0.99, 1.01);
        }

        [Fact]
        public void AWeightAndPadArrays()
        {
            var an = NewAnalysis();
            var w = an.CreateAWeight(48000, 24000);
            Assert.Equal(1, w[1000], 6);
            Assert.InRange(20 * Math.Log10(w[100]), -19.4, -18.8);
            Assert.InRange(20 * Math.Log10(w[10000]), -2.8, -2.2);
            Assert.Equal(0, w[21000]);

            double[] a = new double[1000], b = new double[300];
            int length = 0;
            an.PadArrays(ref a, ref b, ref length);
            Assert.Equal(1000, length);
            Assert.Equal(2048, a.Length);
            Assert.Equal(2048, b.Length);
        }

        [Fact]
        public void CorrectNLUndoesABend()
        {
            var an = NewAnalysis();
            var x = Enumerable.Range(0, 200000).Select(i => 0.8 * Math.Sin(i * 0.001)).ToArray();
            var bent = x.Select(v => v + 0.1 * v * v * v).ToArray();
            var ir = new Analysis.IRSettings { NLSize = 12 };
            var corrected = ir.CorrectNL(x, (double[])bent.Clone(), an);
            // Below the peaks, where the curve has samples on both sides, it comes back exactly.
            double before = x.Zip(bent, (a, b) => Math.Abs(a) < 0.75 ? Math.Abs(a - b) : 0).Max();
            double after = x.Zip(corrected, (a, b) => Math.Abs(a) < 0.75 ? Math.Abs(a - b) : 0).Max();
            Assert.True(before > 0.03);
            Assert.True(after < 1e-4, "max error " + after);
        }
    }
}

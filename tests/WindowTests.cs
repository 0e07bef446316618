/*
 * Runs the main window and its helper forms end to end against WAV files written into a per-test
 * temporary folder, which the constructor creates and Dispose removes. Most tests build a
 * reference and a delayed, quieter comparison with MakePair, run a comparison, and then check the
 * result fields, the HTML report, the saved result and the delta file. Other tests cover batch
 * pairing through a private method, the overlay dialogs reached from the menu, and the FFT
 * aggregator used during playback. Asynchronous work is awaited by Wait, which pumps the Windows
 * Forms message loop so work posted back to the form can run.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using NAudio.Wave;
using OxyPlot.Series;
using Xunit;

namespace Wave.Tests
{
    public class WindowTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" format makes the folder name unique, so tests running side by side never
        /// share files.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "wavetests-" + Guid.NewGuid().ToString("N"));

        public WindowTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // The recursive delete also removes the reports, result files and WAVs that the tests
            // write.
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Writes a 16-bit stereo WAV of the signal in both channels.
        /// </summary>
        private string WriteWave(string name, double[] signal, int rate = 48000)
        {
            string path = Path.Combine(dir, name);
            // Both channels receive each value, so every stereo frame holds the same sample twice.
            using (var writer = new WaveFileWriter(path, new WaveFormat(rate, 16, 2)))
                foreach (var x in signal)
                {
                    writer.WriteSample((float)x);
                    writer.WriteSample((float)x);
                }
            return path;
        }

        /// <summary>
        /// Music-like content, and the same delayed by delay samples, 3 dB quieter, with a faint
        /// 5 kHz tone added.
        /// </summary>
        private (string reference, string comparison) MakePair(int delay)
        {
            // A fixed seed makes the noise the same on every run, so the asserted ranges stay
            // reproducible.
            var random = new Random(1);
            int n = 48000 * 2;
            // The 220 Hz part has a slow envelope whose multiplier moves between 0.2 and 1.0, and
            // there is a 331 Hz part and noise within ±0.01, so the content changes over the two
            // seconds.
            var music = Enumerable.Range(0, n).Select(i => 0.2 * Math.Sin(2 * Math.PI * 220 * i / 48000.0) * (0.6 + 0.4 * Math.Sin(i / 9000.0))
                + 0.1 * Math.Sin(2 * Math.PI * 331 * i / 48000.0) + 0.02 * (random.NextDouble() - 0.5)).ToArray();
            var tone = CoreTests.Sine(n, 5000, 48000, 0.002);
            // The first delay samples are silent; 10^(-3/20) ≈ 0.708 scales the amplitude by -3
            // dB, and the tone is added undelayed over the whole length.
            var shifted = Enumerable.Range(0, n).Select(i => (i >= delay ? music[i - delay] * Math.Pow(10, -3 / 20.0) : 0) + tone[i]).ToArray();
            return (WriteWave("ref.wav", music), WriteWave("cmp.wav", shifted));
        }

        /// <summary>
        /// Polling with DoEvents lets queued UI messages run while the task works; blocking on the
        /// task would stop those messages from running.
        /// </summary>
        private static void Wait(Task task)
        {
            while (!task.IsCompleted)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Matches a top-level menu item by its exact text; First throws if no item has that text.
        /// </summary>
        private static void Click(WaveForm main, string text) =>
            main.MainMenuStrip.Items.Cast<ToolStripItem>().First(x => x.Text == text).PerformClick();

        [Fact]
        public void CompareAndWriteTheReport()
        {
            var (reference, comparison) = MakePair(100);
            string report = Path.Combine(dir, "report.html");
            using (var main = new WaveForm())
            {
                main.Show();
                var task = main.FullReport(report, reference, comparison);
                Wait(task);
                Assert.Null(task.Exception);
                main.generateReport(report);

                var r = main.result;
                // The expected offset is the 100-sample delay passed to MakePair.
                Assert.Equal(100, r.offset);
                // The gain near -3 dB matches the 0.708 scaling applied to the comparison.
                Assert.InRange(r.gain, -3.1, -2.9);
                // What is left is the tone, raised 3 dB by the gain: -54 dB RMS.
                Assert.InRange(r.dbRMS, -56, -52);
                Assert.Equal(r.L1.Length, r.L2.Length);
                Assert.Equal(main.settings.SpectrumSize / 2, r.file1_spectrumDelta.Arr.Length);
                // Integer math gives the bin of 5 kHz; with a spectrum size of 65536, 5000 * 65536
                // / 48000 = 6826.
                int toneBin = 5000 * main.settings.SpectrumSize / 48000;
                // A tolerance of ±2 bins allows for leakage and for the rounding down in toneBin.
                Assert.InRange(Array.IndexOf(r.file1_spectrumDelta.Arr, r.file1_spectrumDelta.Arr.Max()), toneBin - 2, toneBin + 2);

                string html = File.ReadAllText(report);
                Assert.Contains("100 samples", html);
                Assert.Contains(r.gain.ToString("0.000") + " dB", html);
                Assert.Contains("LUFS", html);
                // Splitting on "<svg" yields one more piece than there are occurrences, so this
                // asserts exactly three charts.
                Assert.Equal(3, html.Split(new[] { "<svg" }, StringSplitOptions.None).Length - 1);
                // The finished comparison is kept under "Previous 1" for later overlays.
                Assert.True(main.results.ContainsKey("Previous 1"));
                Assert.Equal(100, Result.Load(Path.Combine(dir, "report.dwr")).offset);

                // Missing files and different rates fault the task with a plain message.
                var missing = main.FullReport(report, Path.Combine(dir, "none.wav"), comparison);
                Wait(missing);
                // A faulted task wraps the thrown exception, so its message is read from
                // InnerException.
                Assert.Contains("none.wav", missing.Exception.InnerException.Message);
                // 4410 silent samples at 44.1 kHz is a tenth of a second, at a rate that differs
                // from the reference's.
                var other = main.FullReport(report, reference, WriteWave("44k.wav", new double[4410], 44100));
                Wait(other);
                Assert.Contains("sample rates", other.Exception.InnerException.Message);

                // Abort stops the analysis until the next comparison clears it.
                main.SetAbort();
                Assert.Throws<OperationCanceledException>(() => main.CheckAbort());
            }
        }

        [Fact]
        public void CommandLineWritesReportAndDelta()
        {
            var (reference, comparison) = MakePair(10);
            // With these fields set, showing the form starts a run, which the test then waits on
            // through main.running.
            using (var main = new WaveForm { cmdFile1 = reference, cmdFile2 = comparison, cmdFile3 = Path.Combine(dir, "cmd.html"), cmdFile4 = Path.Combine(dir, "delta.wav") })
            {
                main.Show();
                Wait(main.running);
                Assert.True(File.Exists(main.cmdFile3));
                Assert.Equal(main.cmdFile4, Result.Load(main.cmdFile3).fileOut);
                using (var delta = new WaveFileReader(main.cmdFile4))
                {
                    // SampleCount counts frames, so the stereo buffer needs twice as many floats.
                    var samples = new float[delta.SampleCount * 2];
                    int read = delta.ToSampleProvider().Read(samples, 0, samples.Length);
                    Assert.Equal(main.result.L1.Length * 2, read);
                    // The delta is the 0.002 tone raised by the 3 dB gain correction, about 0.002
                    // × 1.41 ≈ 0.0028.
                    Assert.InRange(samples.Max(), 0.002, 0.005);
                }
            }
        }

        [Fact]
        public void BatchReportPairs()
        {
            using (var main = new WaveForm())
            using (var cruncher = new ReportCruncher { fParent = main })
            {
                var grid = (DataGridView)cruncher.Controls.Find("grid", true)[0];
                grid.Rows.Add("a.wav", "b.wav");
                grid.Rows.Add("c.wav", "d.wav");
                grid.Rows.Add("e.wav", "");
                // The pairing method is private, so reflection is used to call it.
                var pairs = typeof(ReportCruncher).GetMethod("GetAllPermutations", BindingFlags.NonPublic | BindingFlags.Instance);
                // Keys are "reference|comparison" pairs and values are report paths in the given
                // folder.
                var rows = (System.Collections.Generic.Dictionary<string, object>)pairs.Invoke(cruncher, new object[] { dir });
                Assert.Equal(new[] { "a.wav|b.wav", "c.wav|d.wav" }, rows.Keys);
                // The second pair's report file ends in -2.
                Assert.Equal(Path.Combine(dir, "DeltaWave-Report-2.html"), rows["c.wav|d.wav"]);

                ((CheckBox)cruncher.Controls.Find("ckAllPermutations", true)[0]).Checked = true;
                rows = (System.Collections.Generic.Dictionary<string, object>)pairs.Invoke(cruncher, new object[] { dir });
                // With all permutations each first-column file pairs with each non-empty
                // second-column entry: 3 × 2 = 6 pairs, so e.wav now appears as well.
                Assert.Equal(new[] { "a.wav|b.wav", "a.wav|d.wav", "c.wav|b.wav", "c.wav|d.wav", "e.wav|b.wav", "e.wav|d.wav" }, rows.Keys);
            }
        }

        [Fact]
        public void OverlaysShowAndHideCurves()
        {
            using (var main = new WaveForm())
            {
                main.Show();
                int fft = main.settings.SpectrumSize;
                // A fundamental and its second harmonic 40 dB below it.
                var spectrum = Enumerable.Repeat(-150.0, fft / 2).ToArray();
                // A 0 dB peak at bin 100 and -40 dB at bin 200 should give a THD of -40 dB.
                spectrum[100] = 0;
                spectrum[200] = -40;
                // Each run's delta of spectra was never computed.
                Func<Result> run = () =>
                {
                    // One ArrayDouble serves for every spectrum field of the result.
                    var spectra = new ArrayDouble(spectrum);
                    return new Result
                    {
                        L1 = new[] { 0.1, 0.2 }, L2 = new[] { 0.1, 0.1 }, freq = 48000, spectrum_fft_size = fft, file1_spectrumOriginal = spectra,
                        file2_spectrumOriginal = spectra, file1_spectrumMatched = spectra, file2_spectrumMatched = spectra, file1_spectrumDelta = spectra, file1_deltaSpectrum = new ArrayDouble()
                    };
                };
                main.results["Previous 1"] = run();
                // The main window's own spectrum starts at bin 1, on a logarithmic axis.
                main.UpdateChartFFT(main.plotSpectrum, spectrum, null, fft, 48000, true, "Spectrum", "main");

                foreach (var (menu, row, plot) in new[] { ("Waveform Overlay...", "run: Reference", main.plotWave), ("Spectrum Overlay...", "run: Original Reference", main.plotSpectrum) })
                {
                    // A fresh "run" is added on each pass because Clear Loaded removes it.
                    main.results["run"] = run();
                    Click(main, menu);
                    Form dialog = plot == main.plotWave ? (Form)main.waveSetup : main.spectrumSetup;
                    var list = (CheckedListBox)dialog.Controls.Find("lbOverlay", true)[0];
                    var names = list.Items.Cast<object>().Select(x => x.ToString()).ToList();
                    Assert.Contains(row, names);
                    int i = names.IndexOf(row);

                    // Swaps the three-character "run" prefix, turning "run: Reference" into
                    // "Previous 1: Reference".
                    string previousRow = "Previous 1" + row.Substring(3);
                    int p = names.IndexOf(previousRow);
                    list.SetItemChecked(p, true);
                    // The test follows each check change with a selection change so the plot picks
                    // up the new state.
                    list.SelectedIndex = p;
                    list.SetItemChecked(i, true);
                    list.SelectedIndex = i;
                    // Series are tagged with their row text; Single fails unless exactly one
                    // series matches.
                    var series = plot.Model.Series.Single(s => (s.Tag as string) == row);
                    Assert.True(series.IsVisible);
                    list.SetItemChecked(i, false);
                    list.SelectedIndex = p;
                    list.SelectedIndex = i;
                    Assert.False(series.IsVisible);

                    // Clear Loaded hides the loaded curves and leaves the previous ones as they were.
                    list.SetItemChecked(i, true);
                    list.SelectedIndex = p;
                    list.SelectedIndex = i;
                    // Selecting the "Clear Loaded..." entry performs that action.
                    list.SelectedIndex = names.IndexOf("Clear Loaded...");
                    Assert.DoesNotContain(row, list.Items.Cast<object>().Select(x => x.ToString()));
                    Assert.False(main.results.ContainsKey("run"));
                    Assert.False(series.IsVisible);
                    var previous = plot.Model.Series.Single(s => (s.Tag as string) == previousRow);
                    Assert.True(previous.IsVisible);

                    if (plot == main.plotSpectrum)
                    {
                        // One spectrum has one THD, whether its series starts at bin 0 or bin 1.
                        int harmonics = list.Items.Count - 1;
                        // The last list entry is the harmonics option.
                        list.SetItemChecked(harmonics, true);
                        list.SelectedIndex = harmonics;
                        Assert.True(main.settings.AddTHDLegend);
                        // The -40 dB second harmonic relative to the 0 dB fundamental gives THD
                        // -40.0dB.
                        Assert.EndsWith("THD -40.0dB", ((LineSeries)previous).Title);
                        Assert.EndsWith("THD -40.0dB", ((LineSeries)plot.Model.Series.Single(s => (s.Tag as string) == "main")).Title);
                    }
                    // A second click on the same menu item hides the open dialog.
                    Click(main, menu);
                    Assert.False(dialog.Visible);
                    // Mono keeps a hidden dialog among the open forms after its owner is gone.
                    dialog.Dispose();
                }
            }
        }

        [Fact]
        public void PlaybackFeedsTheLiveSpectrum()
        {
            // One second of a 1500 Hz tone at amplitude 0.5.
            string file = WriteWave("tone.wav", CoreTests.Sine(48000, 1500, 48000, 0.5));
            // With 4096 points at 48 kHz the bins are 48000 / 4096 ≈ 11.72 Hz apart.
            var aggregator = new SampleAggregator(4096) { PerformFFT = true };
            var done = new ManualResetEventSlim();
            int top = -1;
            aggregator.FftCalculated += (s, e) =>
            {
                // Bins 1 to 2047 skip DC and stop below the Nyquist bin at 2048.
                top = Enumerable.Range(1, 2047).OrderByDescending(i => e.Result[i].Magnitude).First();
                done.Set();
            };
            using (var reader = new WaveFileReader(file))
            {
                var provider = new AggregatorSampleProvider(reader.ToSampleProvider(), aggregator);
                var buffer = new float[8192];
                // Reading stops at end of file or once the event has fired; the 50 ms wait gives
                // an event raised elsewhere time to arrive.
                while (!done.IsSet && provider.Read(buffer, 0, buffer.Length) > 0)
                    done.Wait(50);
            }
            // The test fails if no FFT result arrives within five seconds.
            Assert.True(done.Wait(5000));
            // 1500 / 11.72 = 128, so the peak lands exactly on bin 128.
            Assert.Equal(128, top);
        }
    }
}

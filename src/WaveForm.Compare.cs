using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Numerics;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using NAudio.Wave;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace Wave
{
    /// <summary>
    /// The comparison: FullReport measures two recordings off the UI thread and generateReport
    /// draws and writes the result.
    /// </summary>
    public partial class WaveForm
    {
        /// <summary>
        /// Figures of the last FullReport that the result file doesn't hold.
        /// </summary>
        private double loudness1, loudness2, truePeak1, truePeak2;
        private double[,] deltaSpectrogram;
        private int previousCount;

        /// <summary>
        /// The comparison started from the menu or the command line, while it runs.
        /// </summary>
        internal Task running;

        /// <summary>
        /// Reads, aligns, level-matches and measures the two files, then saves the result beside
        /// reportPath and adds it to the overlay results as "Previous N". The task faults with a
        /// plain message when a file can't be read or the rates differ, and with the abort
        /// exception once SetAbort is called.
        /// </summary>
        public Task FullReport(string reportPath, string reference, string comparison)
        {
            abort = false;
            return Task.Run(() =>
            {
                var r = new Result { file1 = reference, file2 = comparison };
                ReadWave(reference, out double[] ref1, out double[] ref2, out int freq1, out int bits1, out int channels1);
                ReadWave(comparison, out double[] cmp1, out double[] cmp2, out int freq2, out int bits2, out int channels2);
                if (freq1 != freq2)
                    throw new InvalidDataException(string.Format("The files have different sample rates: {0} Hz and {1} Hz", freq1, freq2));
                r.freq = freq1;
                r.bits1 = bits1;
                r.bits2 = bits2;
                r.channels1 = channels1;
                r.channels2 = channels2;

                WaveSettings s = settings;
                var an = new Analysis(ref r, ref s, this);
                CheckAbort();

                // The comparison lags the reference by offset samples where the correlation peaks.
                int offset = FindOffset(ref1, cmp1, an);
                r.offset = offset;
                int start1 = Math.Max(0, -offset), start2 = Math.Max(0, offset);
                int len = Math.Min(ref1.Length - start1, cmp1.Length - start2);
                if (len <= 0)
                    throw new InvalidDataException("The recordings don't overlap");
                double[] L1 = ref1.Skip(start1).Take(len).ToArray(), L2 = cmp1.Skip(start2).Take(len).ToArray();

                // Least squares: the factor that brings the comparison closest to the reference.
                double num = 0, den = 0;
                for (int i = 0; i < len; i++)
                {
                    num += L1[i] * L2[i];
                    den += L2[i] * L2[i];
                }
                double g = den > 0 && num > 0 ? num / den : 1;
                r.gain = -20 * Math.Log10(g);
                for (int i = 0; i < len; i++)
                    L2[i] *= g;
                r.L1 = L1;
                r.L2 = L2;
                if (ref2 != null)
                    r.R1 = ref2.Skip(start1).Take(len).ToArray();
                if (cmp2 != null)
                    r.R2 = cmp2.Skip(start2).Take(len).Select(x => x * g).ToArray();
                CheckAbort();

                double[] delta = L1.Zip(L2, (a, b) => a - b).ToArray();
                r.dbRMS = RmsDB(delta);
                r.dbRMSA = RmsDB(Weighted(delta, an.CreateAWeight(r.freq, delta.Length / 2)));
                r.dbPKMetric = 20 * Math.Log10(an.PKError(L1, L2, len, r.freq, 8192, an.CreateISOFunc(r.freq, 4096)).Average());

                int fft = settings.SpectrumSize;
                r.spectrum_fft_size = fft;
                Func<double[], double[]> spectrum = x => an.Spectrum(x, x.Length, fft, true, false, Analysis.spectrumType.average, 0, true, "BlackmanHarris7", r.freq, 0);
                r.file1_spectrumOriginal = new ArrayDouble(spectrum(ref1));
                r.file2_spectrumOriginal = new ArrayDouble(spectrum(cmp1));
                r.file1_spectrumMatched = new ArrayDouble(spectrum(L1));
                r.file2_spectrumMatched = new ArrayDouble(spectrum(L2));
                r.file1_spectrumDelta = new ArrayDouble(spectrum(delta));
                r.file1_deltaSpectrum = new ArrayDouble(r.file2_spectrumMatched.Arr.Zip(r.file1_spectrumMatched.Arr, (b, a) => b - a).ToArray());

                var lufs = new LUFS();
                loudness1 = lufs.lufs(ref1, ref2, ref1.Length, r.freq, out _, out _);
                loudness2 = lufs.lufs(cmp1, cmp2, cmp1.Length, r.freq, out _, out _);
                truePeak1 = an.TPeak(ref1, ref1.Length, r.freq, fft);
                truePeak2 = an.TPeak(cmp1, cmp1.Length, r.freq, fft);
                deltaSpectrogram = an.Spectrogram(L1, L2, len, 2048, 200, true, false, false);

                r.Save(reportPath);
                lock (results)
                    results["Previous " + (++previousCount)] = r;
                result = r;
            });
        }

        /// <summary>
        /// Reads a WAV file (PCM or float, mono or stereo): channel 0 into L, channel 1 into R.
        /// </summary>
        private static void ReadWave(string file, out double[] L, out double[] R, out int freq, out int bits, out int channels)
        {
            try
            {
                using (var reader = new WaveFileReader(file))
                {
                    freq = reader.WaveFormat.SampleRate;
                    bits = reader.WaveFormat.BitsPerSample;
                    channels = reader.WaveFormat.Channels;
                    var samples = reader.ToSampleProvider();
                    var all = new System.Collections.Generic.List<float>();
                    var buffer = new float[freq * channels];
                    int read;
                    while ((read = samples.Read(buffer, 0, buffer.Length)) > 0)
                        all.AddRange(buffer.Take(read));
                    int ch = channels;
                    L = Enumerable.Range(0, all.Count / ch).Select(i => (double)all[i * ch]).ToArray();
                    R = ch > 1 ? Enumerable.Range(0, all.Count / ch).Select(i => (double)all[i * ch + 1]).ToArray() : null;
                }
            }
            catch (Exception e)
            {
                throw new InvalidDataException(string.Format("Can't read {0}: {1}", file, e.Message), e);
            }
        }

        /// <summary>
        /// Offset of the comparison against the reference, in samples, from the peak of their
        /// cross-correlation (both padded to the full correlation length).
        /// </summary>
        private static int FindOffset(double[] reference, double[] comparison, Analysis an)
        {
            // PadArrays resizes into new arrays, so the callers' arrays stay as they are.
            double[] a = reference, b = comparison;
            int data_length = 0;
            an.PadArrays(ref a, ref b, ref data_length);
            int n = a.Length;
            var fa = Analysis.RealFFT(a);
            var fb = Analysis.RealFFT(b);
            an.CheckAbort();
            for (int i = 0; i < fa.Length; i++)
                fa[i] *= Complex.Conjugate(fb[i]);
            var corr = Analysis.InverseRealFFT(fa, n);
            int peak = 0;
            for (int i = 1; i < n; i++)
                if (corr[i] > corr[peak])
                    peak = i;
            // corr[k] pairs reference[i + k] with comparison[i]: a lag of d lands at k = -d.
            return peak > n / 2 ? n - peak : -peak;
        }

        /// <summary>
        /// The signal with each frequency bin multiplied by its gain (x.Length / 2 + 1 gains).
        /// </summary>
        private static double[] Weighted(double[] x, double[] gains)
        {
            int n = x.Length;
            var spectrum = Analysis.RealFFT(x);
            for (int i = 0; i < spectrum.Length; i++)
                spectrum[i] *= gains[i] / n;
            return Analysis.InverseRealFFT(spectrum, n);
        }

        private static double RmsDB(double[] x) => 10 * Math.Log10(x.Sum(v => v * v) / Math.Max(1, x.Length));

        /// <summary>
        /// Draws the last result on the main window and writes the HTML report at reportPath.
        /// </summary>
        public void generateReport(string reportPath)
        {
            var r = result;
            UpdateChartLine(plotWave, r.L1, r.L2, r.L1.Length, r.freq, 1, 1, false, false, "Waveform");
            var delta = new LineSeries { Tag = "Delta", Title = "Delta", Decimator = Decimator.Decimate };
            int step = Math.Max(1, r.L1.Length / 200000);
            for (int i = 0; i < r.L1.Length; i += step)
                delta.Points.Add(new DataPoint((double)i / r.freq, r.L1[i] - r.L2[i]));
            plotWave.Model.Series.Add(delta);
            UpdateChartFFT(plotSpectrum, r.file1_spectrumMatched.Arr, r.file2_spectrumMatched.Arr, r.spectrum_fft_size, r.freq, true, "Spectrum", "Spectrum");
            var deltaSpectrum = new LineSeries { Tag = "Spectrum of Delta", Title = "Spectrum of Delta", Decimator = Decimator.Decimate };
            for (int i = 1; i < r.file1_spectrumDelta.Arr.Length; i++)
                deltaSpectrum.Points.Add(new DataPoint((double)i * r.freq / r.spectrum_fft_size, r.file1_spectrumDelta.Arr[i]));
            plotSpectrum.Model.Series.Add(deltaSpectrum);
            foreach (var model in new[] { plotWave.Model, plotSpectrum.Model })
            {
                model.Series[0].Title = "Reference";
                model.Series[1].Title = "Comparison";
            }
            plotWave.InvalidatePlot(true);
            plotSpectrum.InvalidatePlot(true);
            SetStatus(string.Format("Offset {0} samples, gain {1:0.00} dB, RMS difference {2:0.0} dBFS", r.offset, r.gain, r.dbRMS));

            var heat = new PlotModel { Title = "Delta Spectrogram (dB)" };
            heat.Axes.Add(new LinearColorAxis { Position = AxisPosition.Right, Palette = OxyPalettes.Jet(200) });
            heat.Axes.Add(new LinearAxis { Position = AxisPosition.Bottom, Title = "Time (s)" });
            heat.Axes.Add(new LinearAxis { Position = AxisPosition.Left, Title = "Hz" });
            heat.Series.Add(new HeatMapSeries { X0 = 0, X1 = (double)r.L1.Length / r.freq, Y0 = 0, Y1 = r.freq / 2.0, Data = deltaSpectrogram, Interpolate = false });

            var html = new StringBuilder();
            html.AppendLine("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>" + AppName + " Report</title></head><body>");
            html.AppendLine("<h1>" + AppName + " Report</h1><table>");
            Action<string, string> row = (name, value) => html.AppendLine("<tr><td>" + name + "</td><td>" + WebUtility.HtmlEncode(value) + "</td></tr>");
            row("Reference", string.Format("{0} ({1} Hz, {2} bit, {3} channels)", r.file1, r.freq, r.bits1, r.channels1));
            row("Comparison", string.Format("{0} ({1} Hz, {2} bit, {3} channels)", r.file2, r.freq, r.bits2, r.channels2));
            row("Offset", string.Format("{0} samples ({1:0.000} ms)", r.offset, r.offset * 1000.0 / r.freq));
            row("Gain", string.Format("{0:0.000} dB", r.gain));
            row("RMS difference", string.Format("{0:0.00} dBFS", r.dbRMS));
            row("RMS difference (A-weighted)", string.Format("{0:0.00} dBFS", r.dbRMSA));
            row("PK metric", string.Format("{0:0.00} dB", r.dbPKMetric));
            row("Reference loudness", string.Format("{0:0.00} LUFS, true peak {1:0.00} dBTP", loudness1, 20 * Math.Log10(truePeak1)));
            row("Comparison loudness", string.Format("{0:0.00} LUFS, true peak {1:0.00} dBTP", loudness2, 20 * Math.Log10(truePeak2)));
            html.AppendLine("</table>");
            foreach (var model in new[] { plotWave.Model, plotSpectrum.Model, heat })
            {
                // The exporter starts with an XML declaration, which has no place inside HTML.
                string svg = SvgExporter.ExportToString(model, 1000, 400, false, null, true);
                html.AppendLine("<div>" + svg.Substring(svg.IndexOf("<svg")) + "</div>");
            }
            html.AppendLine("</body></html>");
            File.WriteAllText(reportPath, html.ToString());
            miPlay.Enabled = true;
        }

        /// <summary>
        /// Writes the difference of the last result, L1 - L2 (and R1 - R2 where both are stereo),
        /// as a float WAV, and keeps its name in the result.
        /// </summary>
        private void WriteDelta(string file, string reportPath)
        {
            var r = result;
            bool stereo = r.R1 != null && r.R2 != null;
            using (var writer = new WaveFileWriter(file, WaveFormat.CreateIeeeFloatWaveFormat(r.freq, stereo ? 2 : 1)))
            {
                for (int i = 0; i < r.L1.Length; i++)
                {
                    writer.WriteSample((float)(r.L1[i] - r.L2[i]));
                    if (stereo)
                        writer.WriteSample((float)(r.R1[i] - r.R2[i]));
                }
            }
            r.fileOut = file;
            r.Save(reportPath);
        }

        /// <summary>
        /// Asks for the reference, the comparison and the report, then compares them.
        /// </summary>
        private void Compare()
        {
            string reference = AskFile("Select Reference File"), comparison = reference == null ? null : AskFile("Select Comparison File");
            if (comparison == null)
                return;
            var save = new SaveFileDialog { Filter = "HTML Report (*.html)|*.html", InitialDirectory = appFolder, Title = "Save Report" };
            if (save.ShowDialog(this) == DialogResult.OK)
                running = RunComparison(reference, comparison, save.FileName, null);
        }

        private string AskFile(string title)
        {
            var od = new OpenFileDialog { Filter = "WAV Files (*.wav)|*.wav|All Files (*.*)|*.*", CheckFileExists = true, InitialDirectory = appFolder, Title = title };
            return od.ShowDialog(this) == DialogResult.OK ? od.FileName : null;
        }

        /// <summary>
        /// Runs FullReport, then generateReport and, given a delta file, writes the difference
        /// there. A failure is shown in a message; the window stays usable.
        /// </summary>
        internal async Task RunComparison(string reference, string comparison, string reportPath, string deltaFile)
        {
            try
            {
                SetStatus("Comparing " + Path.GetFileName(reference) + " and " + Path.GetFileName(comparison) + "...");
                await FullReport(reportPath, reference, comparison);
                generateReport(reportPath);
                if (deltaFile != null)
                    WriteDelta(deltaFile, reportPath);
            }
            catch (Exception e)
            {
                SetStatus("Comparison failed");
                Show(this, "The comparison failed:\r\n\r\n" + e.Message, AppName);
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (cmdFile1 != null && cmdFile2 != null && cmdFile3 != null)
                running = RunComparison(cmdFile1, cmdFile2, cmdFile3, cmdFile4);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using NAudio.Wave;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.WindowsForms;

namespace Wave
{
    /// <summary>
    /// The main window: a menu, the waveform and spectrum plots and a status bar. It opens the
    /// other windows, handles the overlay dialogs' changes and runs comparisons.
    /// </summary>
    public partial class WaveForm : Form
    {
        public static string AppName = "DeltaWave";

        /// <summary>
        /// Files from the command line: reference, comparison, report and, optionally, the delta.
        /// </summary>
        public string cmdFile1, cmdFile2, cmdFile3, cmdFile4;

        /// <summary>
        /// Where the file dialogs start: the user's documents folder.
        /// </summary>
        public string appFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

        public WaveSettings settings = new WaveSettings();

        /// <summary>
        /// The last finished comparison.
        /// </summary>
        public Result result;

        /// <summary>
        /// Results the overlay dialogs list: finished comparisons as "Previous N" and loaded files.
        /// </summary>
        public Dictionary<string, Result> results = new Dictionary<string, Result>();

        internal PlotView plotWave, plotSpectrum;
        internal CustomProgressBar status;
        internal WavePlotSetup waveSetup;
        internal SpectrumSetup spectrumSetup;
        internal ToolStripMenuItem miPlay;
        private volatile bool abort;

        public WaveForm()
        {
            Text = AppName;
            Width = 1000;
            Height = 700;

            plotWave = new PlotView { Dock = DockStyle.Fill, Model = EmptyModel("Waveform") };
            plotSpectrum = new PlotView { Dock = DockStyle.Fill, Model = EmptyModel("Spectrum") };
            var table = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1 };
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            table.Controls.Add(plotWave, 0, 0);
            table.Controls.Add(plotSpectrum, 0, 1);

            status = new CustomProgressBar { Dock = DockStyle.Bottom, Height = 24, CustomText = "Ready" };

            var menu = new MenuStrip();
            menu.Items.Add("Compare...", null, (s, e) => Compare());
            menu.Items.Add("Batch Reports...", null, (s, e) => new ReportCruncher { fParent = this }.Show(this));
            menu.Items.Add("FFT Window...", null, (s, e) => new frmWindow { settings = settings, window = "Hann", result = result }.Show(this));
            menu.Items.Add("Waveform Overlay...", null, (s, e) => ToggleOverlay(waveSetup == null || waveSetup.IsDisposed ? waveSetup = NewWavePlotSetup() : waveSetup));
            menu.Items.Add("Spectrum Overlay...", null, (s, e) => ToggleOverlay(spectrumSetup == null || spectrumSetup.IsDisposed ? spectrumSetup = NewSpectrumSetup() : spectrumSetup));
            miPlay = new ToolStripMenuItem("Play", null, (s, e) => Play()) { Enabled = false };
            menu.Items.Add(miPlay);
            menu.Items.Add("Stop", null, (s, e) => StopPlaying());
            menu.Items.Add("Abort", null, (s, e) => SetAbort());

            Controls.Add(table);
            Controls.Add(status);
            Controls.Add(menu);
            MainMenuStrip = menu;
        }

        private static PlotModel EmptyModel(string title)
        {
            var model = new PlotModel { Title = title };
            model.Axes.Add(new LinearAxis { Position = AxisPosition.Bottom });
            model.Axes.Add(new LinearAxis { Position = AxisPosition.Left });
            return model;
        }

        /// <summary>
        /// Sets the text of the status bar.
        /// </summary>
        internal void SetStatus(string text)
        {
            status.CustomText = text;
            status.Invalidate();
        }

        public static DialogResult Show(string text) => MessageBox.Show(text, AppName);

        public static DialogResult Show(string text, string caption) => MessageBox.Show(text, caption);

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons) => MessageBox.Show(text, caption, buttons);

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon) => MessageBox.Show(text, caption, buttons, icon);

        public static DialogResult Show(IWin32Window owner, string text, string caption) => MessageBox.Show(owner, text, caption);

        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons) => MessageBox.Show(owner, text, caption, buttons);

        /// <summary>
        /// Asks the running analysis to stop; its next CheckAbort throws.
        /// </summary>
        public void SetAbort()
        {
            abort = true;
        }

        /// <summary>
        /// Throws once SetAbort has been called, until a new comparison starts.
        /// </summary>
        public void CheckAbort()
        {
            if (abort)
                throw new OperationCanceledException("Aborted by the user");
        }

        private WavePlotSetup NewWavePlotSetup()
        {
            var dlg = new WavePlotSetup { plotView = plotWave, settings = settings, results = results, Owner = this };
            dlg.OnSpectrumOverlayChange += OverlayChange;
            return dlg;
        }

        private SpectrumSetup NewSpectrumSetup()
        {
            var dlg = new SpectrumSetup { plotView = plotSpectrum, settings = settings, results = results, Owner = this };
            dlg.OnSpectrumOverlayChange += OverlayChange;
            dlg.VisibleChanged += (s, e) => { if (dlg.Visible) dlg.PopulateOverlays(); };
            return dlg;
        }

        /// <summary>
        /// The overlay dialogs have no close box: the menu item shows and hides them, and makes
        /// them anew where a window manager closed one.
        /// </summary>
        private void ToggleOverlay(Form dlg)
        {
            if (dlg.Visible)
                dlg.Hide();
            else
            {
                dlg.Location = new System.Drawing.Point(Right - dlg.Width - 20, Top + 60);
                dlg.Show();
            }
        }

        /// <summary>
        /// Handles a check change in an overlay dialog: the series whose Tag is the row's name is
        /// shown or hidden, and a checked row with no series yet gets one from its data. A null
        /// name asks for the spectrum legend to be rebuilt (Show Harmonics).
        /// </summary>
        internal void OverlayChange(PlotView pv, string name, double[] data, bool bVisible, int idx)
        {
            if (name == null)
            {
                UpdateLegend(plotSpectrum);
                return;
            }
            var series = pv.Model.Series.FirstOrDefault(x => (x.Tag as string) == name);
            if (series != null)
                series.IsVisible = bVisible;
            else if (bVisible && data != null)
            {
                // The row is "key: curve"; the key's result gives the sample rate and FFT size.
                int colon = name.LastIndexOf(": ");
                results.TryGetValue(colon > 0 ? name.Substring(0, colon) : name, out Result r);
                double freq = r != null && r.freq > 0 ? r.freq : 1;
                double step = pv == plotSpectrum ? freq / (r != null && r.spectrum_fft_size > 0 ? r.spectrum_fft_size : data.Length * 2) : 1 / freq;
                var line = new LineSeries { Tag = name, Title = name, Decimator = Decimator.Decimate };
                line.Points.AddRange(data.Select((y, i) => new DataPoint(i * step, y)));
                pv.Model.Series.Add(line);
            }
            if (pv == plotSpectrum)
                UpdateLegend(pv);
            pv.InvalidatePlot(true);
        }

        /// <summary>
        /// Sets each spectrum's legend entry: its name, and while AddTHDLegend is on, the THD of
        /// each visible spectrum.
        /// </summary>
        private void UpdateLegend(PlotView pv)
        {
            foreach (var s in pv.Model.Series.OfType<LineSeries>())
            {
                string title = s.Title ?? (s.Tag as string) ?? "";
                int cut = title.IndexOf(" THD ");
                if (cut >= 0)
                    title = title.Substring(0, cut);
                if (settings.AddTHDLegend && s.IsVisible && s.Points.Count > 2)
                    title += string.Format(" THD {0:0.0}dB", THD(s.Points));
                s.Title = title;
            }
            pv.Model.IsLegendVisible = true;
            pv.InvalidatePlot(false);
        }

        /// <summary>
        /// Total harmonic distortion in dB of a spectrum in dB, its points evenly spaced bins from
        /// any first bin: the fundamental is the highest bin above DC, the harmonics 2 to 5 the
        /// bins at its multiples.
        /// </summary>
        internal static double THD(List<DataPoint> spectrumDB)
        {
            int first = (int)Math.Round(spectrumDB[0].X / (spectrumDB[1].X - spectrumDB[0].X));
            int fund = Math.Max(1 - first, 0);
            for (int i = fund + 1; i < spectrumDB.Count; i++)
                if (spectrumDB[i].Y > spectrumDB[fund].Y)
                    fund = i;
            double harmonics = 0;
            for (int h = 2; h <= 5 && h * (fund + first) - first < spectrumDB.Count; h++)
                harmonics += Math.Pow(10, spectrumDB[h * (fund + first) - first].Y / 10);
            return 10 * Math.Log10(harmonics) - spectrumDB[fund].Y;
        }

        /// <summary>
        /// Draws one or two curves of pts values on pv, every step-th value: x in seconds at the
        /// sample rate freq, or in samples with bSamples; y in dB of the absolute value with bLog.
        /// The other int is not used: no caller gives it a meaning.
        /// </summary>
        public void UpdateChartLine(PlotView pv, double[] data, double[] data2, int pts, int freq, int step, int unused, bool bLog, bool bSamples, string title)
        {
            var model = new PlotModel { Title = title };
            model.Axes.Add(new LinearAxis { Position = AxisPosition.Bottom, Title = bSamples ? "Sample" : "Time (s)" });
            model.Axes.Add(new LinearAxis { Position = AxisPosition.Left, Title = bLog ? "dB" : "" });
            // Long recordings are thinned to about 200000 points; the decimator keeps their peaks.
            step = Math.Max(Math.Max(1, step), pts / 200000);
            foreach (var d in new[] { data, data2 }.Where(x => x != null))
            {
                var line = new LineSeries { Tag = title, Decimator = Decimator.Decimate };
                for (int i = 0; i < Math.Min(pts, d.Length); i += step)
                    line.Points.Add(new DataPoint(bSamples ? i : (double)i / freq, bLog ? 20 * Math.Log10(Math.Max(Math.Abs(d[i]), 1e-20)) : d[i]));
                model.Series.Add(line);
            }
            pv.Model = model;
        }

        /// <summary>
        /// Draws one or two spectra in dB on pv, bin i at i * freq / fft_size Hz, each series
        /// tagged with tag; bLogFreq gives a logarithmic frequency axis.
        /// </summary>
        public void UpdateChartFFT(PlotView pv, double[] spectrum, double[] spectrum2, int fft_size, int freq, bool bLogFreq, string title, string tag)
        {
            var model = new PlotModel { Title = title };
            if (bLogFreq)
                model.Axes.Add(new LogarithmicAxis { Position = AxisPosition.Bottom, Title = "Hz" });
            else
                model.Axes.Add(new LinearAxis { Position = AxisPosition.Bottom, Title = "Hz" });
            model.Axes.Add(new LinearAxis { Position = AxisPosition.Left, Title = "dB" });
            foreach (var d in new[] { spectrum, spectrum2 }.Where(x => x != null))
            {
                var line = new LineSeries { Tag = tag, Decimator = Decimator.Decimate };
                // A logarithmic axis can't show DC, so it starts at bin 1.
                for (int i = bLogFreq ? 1 : 0; i < d.Length; i++)
                    line.Points.Add(new DataPoint((double)i * freq / fft_size, d[i]));
                model.Series.Add(line);
            }
            pv.Model = model;
        }

        private WaveOutEvent player;

        /// <summary>
        /// Plays the reference of the last comparison, drawing its live spectrum as it plays.
        /// </summary>
        private void Play()
        {
            StopPlaying();
            var reader = new WaveFileReader(result.file1);
            var aggregator = new SampleAggregator(4096) { PerformFFT = true };
            double factor = settings.FFTWindowFactor("blackmanharris7", 4096);
            int freq = reader.WaveFormat.SampleRate;
            aggregator.FftCalculated += (s, e) =>
            {
                double[] db = e.Result.Take(2048).Select(c => 20 * Math.Log10(Math.Max(c.Magnitude * 2 / 4096 * factor, 1e-20))).ToArray();
                BeginInvoke(new Action(() => UpdateChartFFT(plotSpectrum, db, null, 4096, freq, true, "Live Spectrum", "Live")));
            };
            player = new WaveOutEvent();
            // Stop or the file's end; a Play that replaced this player keeps its own status.
            player.PlaybackStopped += (s, e) =>
            {
                reader.Dispose();
                BeginInvoke(new Action(() => { if (player == null || player == s) SetStatus("Playing stopped"); }));
            };
            player.Init(new NAudio.Wave.SampleProviders.SampleToWaveProvider(new AggregatorSampleProvider(reader.ToSampleProvider(), aggregator)));
            player.Play();
            SetStatus("Playing " + System.IO.Path.GetFileName(result.file1));
        }

        private void StopPlaying()
        {
            player?.Stop();
            player = null;
        }
    }

    /// <summary>
    /// Passes samples through unchanged, handing each left-channel sample to a
    /// <see cref="SampleAggregator"/> as it is read for playing.
    /// </summary>
    class AggregatorSampleProvider : ISampleProvider
    {
        private readonly ISampleProvider source;
        private readonly SampleAggregator aggregator;

        public AggregatorSampleProvider(ISampleProvider source, SampleAggregator aggregator)
        {
            this.source = source;
            this.aggregator = aggregator;
        }

        public WaveFormat WaveFormat => source.WaveFormat;

        public int Read(float[] buffer, int offset, int count)
        {
            int read = source.Read(buffer, offset, count);
            for (int i = 0; i < read; i += WaveFormat.Channels)
                aggregator.Add(buffer[offset + i]);
            return read;
        }
    }
}

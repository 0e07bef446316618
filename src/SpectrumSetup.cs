/*
 * Lists the stored spectra that can be overlaid on a host plot as a checklist and passes each
 * on/off choice back to the host. The host sets plotView, settings and results before the form
 * loads. PopulateOverlays then adds one row for each stored spectrum whose FFT size matches the
 * current setting. It ticks each row if the plot series with the same Tag is visible, and appends
 * command rows. Picking a data row raises OnSpectrumOverlayChange with the row's text, values,
 * check state and index, and the handler does all drawing. Command rows load a results file, drop
 * loaded results or toggle the harmonics legend.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using OxyPlot;
using OxyPlot.Series;
using OxyPlot.WindowsForms;
using System.IO;

namespace Wave
{
    public class SpectrumSetup : Form
    {
        /// <summary>
        /// Rows are matched to series by comparing each series' Tag with the row text, so the
        /// handler must tag series with the name it receives.
        /// </summary>
        public PlotView plotView;
        /// <summary>
        /// Read for SpectrumSize, which filters the rows, and for enableMeasurement and
        /// AddTHDLegend, which control the harmonics row.
        /// </summary>
        public WaveSettings settings;

        private IContainer components;
        private CheckedListBox lbOverlay;

        /// <summary>
        /// Each key becomes the prefix of its rows' text. Keys that start with "Previous" survive
        /// ClearLoaded.
        /// </summary>
        public Dictionary<string, Result> results = new Dictionary<string, Result>();

        /// <summary>
        /// Besides real overlays, the handler also receives a call with null name and null data
        /// when the harmonics row changes.
        /// </summary>
        public delegate void SetSpectrum(PlotView pv, String name, double[] data, bool bVisible, int idx);
        public event SetSpectrum OnSpectrumOverlayChange;

        /// <summary>
        /// One checklist row; its displayed text is name. Command rows carry a null result, and
        /// that is how ClearLoaded tells them apart from data rows.
        /// </summary>
        private class item
        {
            public string name { get; set; }
            public override string ToString()
            {
                return name;
            }
            public ArrayDouble result { get; set; }
        }

        public SpectrumSetup()
        {
            InitializeComponent();
        }

        private void SpectrumSetup_Load(object sender, EventArgs e)
        {
            // Copies the font of the first open application form so the list matches it.
            this.Font = System.Windows.Forms.Application.OpenForms[0].Font;
            PopulateOverlays();
        }

        /// <summary>
        /// Check states are synced before the command rows are appended, so only data rows take
        /// their state from the plot. The harmonics row then takes its state from the setting.
        /// </summary>
        public void PopulateOverlays()
        {
            lbOverlay.Items.Clear();

            foreach (KeyValuePair<string, Result> kvp in results)
            {
                Result r = kvp.Value;
                // A result computed at another FFT size, for example 32768 bins while SpectrumSize
                // is 65536, is left out entirely.
                if (settings.SpectrumSize == r.spectrum_fft_size)
                {
                    AddResult(kvp.Key, r);
                }
            }
            for (int i = 0; i < lbOverlay.Items.Count; i++)
            {
                item it = lbOverlay.Items[i] as item;
                lbOverlay.SetItemChecked(i, IsOverlayVisible(plotView, it.name));
            }
            lbOverlay.Items.Add(new item() { name = "Load...", result = null });
            lbOverlay.Items.Add(new item() { name = "Clear Loaded...", result = null });
            if (settings.enableMeasurement)
            {
                // Add line...
                int n = lbOverlay.Items.Add(new item() { name = "Show Harmonics", result = null });
                lbOverlay.SetItemCheckState(n, settings.AddTHDLegend ? CheckState.Checked : CheckState.Unchecked);
            }
        }


        private void AddResult(string key, Result r)
        {
            if (settings.SpectrumSize != r.spectrum_fft_size) return;

            // The other five spectra are listed only when the original reference spectrum has
            // data. A result without it adds no rows at all.
            if (HasData(r.file1_spectrumOriginal))
            {
                lbOverlay.Items.Add(new item() { name = key + ": Original Reference", result = r.file1_spectrumOriginal });
                if (HasData(r.file2_spectrumOriginal))
                {
                    lbOverlay.Items.Add(new item() { name = key + ": Original Comparison", result = r.file2_spectrumOriginal });
                }
                if (HasData(r.file1_spectrumMatched))
                {
                    lbOverlay.Items.Add(new item() { name = key + ": Matched Reference", result = r.file1_spectrumMatched });
                }
                if (HasData(r.file2_spectrumMatched))
                {
                    lbOverlay.Items.Add(new item() { name = key + ": Matched Comparison", result = r.file2_spectrumMatched });
                }
                if (HasData(r.file1_spectrumDelta))
                {
                    lbOverlay.Items.Add(new item() { name = key + ": Spectrum of Delta", result = r.file1_spectrumDelta });
                }
                if (HasData(r.file1_deltaSpectrum))
                {
                    lbOverlay.Items.Add(new item() { name = key + ": Delta of Spectra", result = r.file1_deltaSpectrum });
                }
            }
        }

        /// <summary>
        /// A spectrum is listed only when it holds values; one never computed has no array.
        /// </summary>
        private static bool HasData(ArrayDouble spectrum)
        {
            return spectrum != null && spectrum.Arr != null && spectrum.Arr.Length > 0;
        }

        /// <summary>
        /// Returns the visibility of the first series whose Tag equals the row text, or false when
        /// no series has that tag.
        /// </summary>
        bool IsOverlayVisible(PlotView pv, string name)
        {
            for (int i = 0; i < pv.Model.Series.Count; i++)
            {
                Series s = pv.Model.Series[i];
                if ((s.Tag as string) == name)
                {
                    return s.IsVisible;
                }
            }
            return false;
        }

        /// <summary>
        /// Replays every row to the handler, each with its current check state and position.
        /// </summary>
        private void pbApply_Click(object sender, EventArgs e)
        {
            for (int i = 0; i < lbOverlay.Items.Count; i++)
            {
                item it = lbOverlay.Items[i] as item;
                OnSpectrumOverlayChange(plotView, it.name, it.result.Arr, lbOverlay.GetItemChecked(i), i);
            }
        }

        private void lbOverlay_SelectedIndexChanged(object sender, EventArgs e)
        {
            int n = lbOverlay.SelectedIndex;
            // Rebuilding the list clears the selection, which comes back here with no row.
            if (n < 0)
                return;
            item it = lbOverlay.Items[n] as item;

            // Command rows are recognised by their displayed text.
            if (it.name == "Load...")
            {
                LoadResult();
                return;
            }
            if (it.name == "Clear Loaded...")
            {
                ClearLoaded();
                return;
            }
            if (it.name == "Show Harmonics")
            {
                // The row's check state becomes the setting, and the call after it carries no
                // series name or data.
                settings.AddTHDLegend = lbOverlay.GetItemChecked(n);
                // Recreate the legend...
                OnSpectrumOverlayChange(plotView, null, null, true, 0);
                return;
            }

            // idx is the row's current position in the list, which changes whenever the list is
            // rebuilt.
            OnSpectrumOverlayChange(plotView, it.name, it.result.Arr, lbOverlay.GetItemChecked(n), n);

            // The harmonics row counts as checked here too, so it alone keeps the legend shown.
            if (lbOverlay.CheckedIndices.Count == 0)
            {
                // Hide the legend...
                plotView.Model.IsLegendVisible = false;
                plotView.InvalidatePlot(true);
            }
            else
            {
                // Show the legend...
                plotView.Model.LegendFontWeight = 800;
                plotView.Model.LegendPosition = OxyPlot.LegendPosition.BottomLeft;
                plotView.Model.LegendPlacement = OxyPlot.LegendPlacement.Inside;
                plotView.Model.IsLegendVisible = true;
            }
        }

        private void ClearLoaded()
        {
            // The query is lazy and is only evaluated by ToList below, after the loop. Taking a
            // copy there lets entries be removed without changing the dictionary while it is being
            // enumerated.
            var list = results.Where(x => !x.Key.StartsWith("Previous"));
            for (int i = 0; i < lbOverlay.Items.Count; i++)
            {
                item it = lbOverlay.Items[i] as item;
                // Row text is "key: kind", so this tests the key's prefix. For keys "Previous 1"
                // and "run2", only the rows of "run2" are switched off and removed.
                if (it.result != null && !it.ToString().StartsWith("Previous"))
                {
                    // Turn off in graph...
                    OnSpectrumOverlayChange(plotView, it.ToString(), it.result.Arr, false, i);
                }
            }
            foreach (var result in list.ToList())
            {
                // Remove from dictionary...
                results.Remove(result.Key);
            }
            // Rebuilding drops the rows of removed results and restores the command rows.
            PopulateOverlays();
        }

        /// <summary>
        /// The dialog opens in the main form's application folder.
        /// </summary>
        private void LoadResult()
        {
            WaveForm wf = System.Windows.Forms.Application.OpenForms[0] as WaveForm;

            OpenFileDialog od = new OpenFileDialog();
            od.Filter = "DeltaWave Results file (*.dwr)|*.dwr|All Files (*.*)|*.*";
            od.FilterIndex = 0;
            od.CheckFileExists = true;
            od.Title = "Load DeltaView Results";
            od.InitialDirectory = wf.appFolder;
            DialogResult dr = od.ShowDialog(this);
            if (dr == DialogResult.OK)
            {
                string fileName = od.FileName;
                try
                {
                    Result result = Result.Load(fileName);
                    // The file name without its extension becomes the key, so "run2.dwr" yields
                    // rows such as "run2: Original Reference". A file whose name begins with
                    // "Previous" is kept by ClearLoaded.
                    string key = Path.GetFileNameWithoutExtension(fileName);
                    // Dictionary.Add would throw on a duplicate key. Result.Load has shown why a
                    // file gave no result.
                    if (result == null || results.ContainsKey(key))
                        return;

                    results.Add(key, result);
                    PopulateOverlays();
                }
                catch (Exception ex)
                {
                    // Any exception from loading or adding is reported in a message box, and the
                    // list is left as it was.
                    WaveForm.Show($"Failed to load results file {fileName}\r\n\r\nError: {ex.Message}", "DeltaWave");
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// With CheckOnClick set, a single click both selects a row and toggles it, so the
        /// selection handler does the work. ControlBox is off and StartPosition is Manual, which
        /// leaves closing and placing the form to its owner.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SpectrumSetup));
            this.lbOverlay = new System.Windows.Forms.CheckedListBox();
            this.SuspendLayout();
            // 
            // lbOverlay
            // 
            this.lbOverlay.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.lbOverlay.CheckOnClick = true;
            this.lbOverlay.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lbOverlay.IntegralHeight = false;
            this.lbOverlay.Location = new System.Drawing.Point(0, 0);
            this.lbOverlay.Name = "lbOverlay";
            this.lbOverlay.Size = new System.Drawing.Size(410, 187);
            this.lbOverlay.TabIndex = 0;
            this.lbOverlay.SelectedIndexChanged += new System.EventHandler(this.lbOverlay_SelectedIndexChanged);
            // 
            // SpectrumSetup
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoSize = true;
            this.ClientSize = new System.Drawing.Size(410, 187);
            this.ControlBox = false;
            this.Controls.Add(this.lbOverlay);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SpectrumSetup";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Spectrum Overlay";
            this.Load += new System.EventHandler(this.SpectrumSetup_Load);
            this.ResumeLayout(false);
        }
    }
}

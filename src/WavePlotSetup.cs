/*
 * Lists the time-domain waveforms of stored results as a checklist, so the user can overlay them
 * on a host plot. For each result there are rows for the reference, the comparison and their
 * sample-by-sample difference. The host sets plotView, settings and results. The list is rebuilt
 * when the form loads and each time it becomes visible, with check states taken from the
 * visibility of plot series tagged with the row text. Picking a data row raises
 * OnSpectrumOverlayChange with the row's text, samples, check state and index, and the handler
 * draws it. Two command rows load or drop results.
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
using MathNet.Numerics;

namespace Wave
{
    public class WavePlotSetup : Form
    {
        /// <summary>
        /// A row's check state is read from the series whose Tag equals the row text.
        /// </summary>
        public PlotView plotView;
        public WaveSettings settings;

        private IContainer components;
        private CheckedListBox lbOverlay;

        /// <summary>
        /// Keys prefix the row text. Keys that start with "Previous" are kept by ClearLoaded.
        /// </summary>
        public Dictionary<string, Result> results = new Dictionary<string, Result>();

        public delegate void SetSpectrum(PlotView pv, String name, double[] data, bool bVisible, int idx);
        public event SetSpectrum OnSpectrumOverlayChange;

        /// <summary>
        /// One checklist row shown by name. A null result marks a command row.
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

        public WavePlotSetup()
        {
            InitializeComponent();
        }

        private void WavePlotSetup_Load(object sender, EventArgs e)
        {
            // Copies the font of the first open application form.
            this.Font = System.Windows.Forms.Application.OpenForms[0].Font;
            PopulateOverlays();
        }

        public void PopulateOverlays()
        {
            lbOverlay.Items.Clear();

            foreach (KeyValuePair<string, Result> kvp in results)
            {
                AddResult(kvp.Key, kvp.Value);
            }
            // Only data rows exist at this point, so only they take a check state from the plot.
            // The command rows are added after.
            for (int i = 0; i < lbOverlay.Items.Count; i++)
            {
                item it = lbOverlay.Items[i] as item;
                lbOverlay.SetItemChecked(i, IsOverlayVisible(plotView, it.name));
            }
            lbOverlay.Items.Add(new item() { name = "Load...", result = null });
            lbOverlay.Items.Add(new item() { name = "Clear Loaded...", result = null });
        }

        /// <summary>
        /// Rows are added only for channels that are present, so a result with just L1 gives a
        /// single Reference row.
        /// </summary>
        private void AddResult(string key, Result r)
        {
            if (r.L1 != null)
            {
                lbOverlay.Items.Add(new item() { name = key + ": Reference", result = new ArrayDouble(r.L1) });
            }
            if (r.L2 != null)
            {
                lbOverlay.Items.Add(new item() { name = key + ": Comparison", result = new ArrayDouble(r.L2) });
            }
            if (r.L1 != null && r.L2 != null)
            {
                // Zip stops at the shorter array: 1000 reference and 998 comparison samples give
                // 998 differences, each reference minus comparison. The delta is rebuilt on every
                // repopulation and is never stored in the result.
                double[] diff = r.L1.Zip(r.L2, (x, y) => x - y).ToArray();
                lbOverlay.Items.Add(new item() { name = key + ": Delta", result = new ArrayDouble(diff) });
            }
        }

        /// <summary>
        /// First series with a matching Tag decides; no match counts as hidden.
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
        /// Sends every row with its check state and position to the handler.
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

            // n is the row's position in the current list and shifts when the list is rebuilt.
            OnSpectrumOverlayChange(plotView, it.name, it.result.Arr, lbOverlay.GetItemChecked(n), n);

            // The legend is shown while any row is checked and hidden when none is.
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

        /// <summary>
        /// Series of the loaded results' rows, those not named "Previous ...", are switched off
        /// while their rows and indices still exist. Only then are results pruned and the list rebuilt.
        /// </summary>
        private void ClearLoaded()
        {
            // Evaluated lazily at ToList after the loop, so removing entries does not change the
            // dictionary while it is enumerated.
            var list = results.Where(x => !x.Key.StartsWith("Previous"));
            for (int i = 0; i < lbOverlay.Items.Count; i++)
            {
                item it = lbOverlay.Items[i] as item;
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
            PopulateOverlays();
        }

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
                    // "run2.dwr" becomes key "run2", giving rows "run2: Reference" and so on.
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
                    // A failed load is reported and leaves results unchanged.
                    WaveForm.Show($"Failed to load results file {fileName}\r\n\r\nError: {ex.Message}", "DeltaWave");
                }
            }
        }

        /// <summary>
        /// Repopulating on each show picks up results the host added while the form was hidden,
        /// along with the plot's current visibility.
        /// </summary>
        private void WavePlotSetup_VisibleChanged(object sender, EventArgs e)
        {
            if (this.Visible)
            {
                this.PopulateOverlays();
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
        /// CheckOnClick makes one click select and toggle a row. VisibleChanged is wired here
        /// alongside Load, so the list refreshes whenever the form is shown.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WavePlotSetup));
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
            // WavePlotSetup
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
            this.Name = "WavePlotSetup";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Waveform Overlay";
            this.Load += new System.EventHandler(this.WavePlotSetup_Load);
            this.VisibleChanged += new System.EventHandler(this.WavePlotSetup_VisibleChanged);
            this.ResumeLayout(false);
        }
    }
}

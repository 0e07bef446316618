using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Wave {
	public class ReportCruncher: System.Windows.Forms.Form {
		private System.Windows.Forms.Timer tmrReport = new System.Windows.Forms.Timer();
		private string lastReport = "";

		public ReportCruncher() {
			this.InitializeComponent();
			this.lblStatus = new TransparentLabel();
			this.lblStatus.Location = new System.Drawing.Point(59, 746);
			this.lblStatus.Name = "lblStatus";
			this.lblStatus.Size = new System.Drawing.Size(41, 13);
			this.lblStatus.TabIndex = 0;
			this.lblStatus.Bounds = new System.Drawing.Rectangle(0, 0, this.progress.Width, this.progress.Height);
			this.lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.lblStatus.ForeColor = System.Drawing.Color.Black;
			this.lblStatus.Visible = true;
			this.progress.Controls.Add(this.lblStatus);
		}

		private void grid_CellDoubleClick(object sender, System.Windows.Forms.DataGridViewCellEventArgs e) {
			System.Windows.Forms.DataGridViewCell cell = null;
			string type = "";

			if (e.RowIndex < 0 || e.ColumnIndex < 0) {
				return;
			}

			// Reference File
			if (e.ColumnIndex == 0) {
				cell = this.grid.Rows[e.RowIndex].Cells[0];
				type = "Reference";
			}
			// Compare File
			else if (e.ColumnIndex == 1) {
				cell = this.grid.Rows[e.RowIndex].Cells[1];
				type = "Comparison";
			}
			// Actions
			else {
				return;
			}

			System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog();
			dialog.Filter = "Audio Files (*.wav;*.dsd;*.dsf;*.flac)|*.wav;*.dsd;*.dsf;*.flac|All Files (*.*)|*.*";
			dialog.FilterIndex = 0;
			dialog.CheckFileExists = true;
			dialog.Title = string.Format("Select {0} File", type);
			dialog.Multiselect = true;
			string file = cell.Value as string ?? "";
			dialog.InitialDirectory = file != "" ? System.IO.Path.GetDirectoryName(file) : null;

			if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
				int i = cell.RowIndex;
				int j = cell.ColumnIndex;
				foreach (string f in dialog.FileNames) {
					if (i < this.grid.Rows.Count && String.IsNullOrEmpty(this.grid.Rows[i].Cells[j].Value as string)) {
						this.grid.Rows[i].Cells[j].Value = f;
					} else {
						i = this.grid.Rows.Add();
						this.grid.Rows[i].Cells[j].Value = f;
					}

					i++;
				}
			}
		}

		private void pbAdd_Click(object sender, EventArgs e) {
			System.Collections.IEnumerator it = this.grid.SelectedRows.GetEnumerator();
			int index = -1;
			if (it.MoveNext()) {
				index = (it.Current as System.Windows.Forms.DataGridViewRow).Index;
			}
			index++;

			// No row can follow the uncommitted new row, so a row goes in before it at most.
			this.grid.Rows.Insert(Math.Min(index, this.grid.NewRowIndex), 1);
		}

		private void pbRemove_Click(object sender, EventArgs e) {
			System.Windows.Forms.DataGridViewSelectedRowCollection coll = this.grid.SelectedRows;
			foreach (var row in coll) {
				if (!(row as System.Windows.Forms.DataGridViewRow).IsNewRow) {
					this.grid.Rows.Remove(row as System.Windows.Forms.DataGridViewRow);
				}
			}
		}

		private void ReportCruncher_Load(object sender, EventArgs e) {
			this.grid.CancelEdit();
			this.pbAdd_Click(null, null);
		}

		public WaveForm fParent;
		private Dictionary<string, object> reports;
		private int totalReports;

		private void pbStart_Click(object sender, EventArgs e) {
			if (this.pbStart.Text == "Stop!") {
				this.tmrReport.Stop();
				this.reports.Clear();
				this.fParent.SetAbort();
				this.pbStart.Text = "Start!";
				this.lblStatus.Text = "Stopped";
				this.progress.Value = 0;
				return;
			}

			System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
			dialog.SelectedPath = this.fParent.appFolder;
			string outputDirectory = "";
			dialog.Description = "Select destination folder for reports";
			if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
				outputDirectory = dialog.SelectedPath;
			} else {
				return;
			}

			Dictionary<string, object> newReports = this.GetAllPermutations(outputDirectory);
			if (newReports == null || newReports.Count == 0) {
				WaveForm.Show(this, "No reports selected", WaveForm.AppName);
				return;
			}

			System.Windows.Forms.DialogResult result = WaveForm.Show(string.Format("Generate {0} reports in {1} folder?", newReports.Count, outputDirectory), WaveForm.AppName, System.Windows.Forms.MessageBoxButtons.OKCancel);
			if (result != System.Windows.Forms.DialogResult.OK) {
				return;
			}

			this.reports = newReports;
			this.lastTask = null;
			this.lastReport = "";
			this.totalReports = this.reports.Count();
			this.lblStatus.Text = string.Format("Generating {0} reports", this.totalReports);
			this.progress.Minimum = 0;
			this.progress.Maximum = this.totalReports;
			this.progress.Value = 0;
			this.tmrReport = new System.Windows.Forms.Timer();
			this.tmrReport.Interval = 1000;
			this.tmrReport.Tick += TmrReport_Tick;
			this.tmrReport.Start();
		}

		private System.Threading.Tasks.Task lastTask;

		private void TmrReport_Tick(object sender, EventArgs e) {
			this.tmrReport.Stop();

			if (this.lastTask != null) {
				try {
					if (this.lastTask.Status == System.Threading.Tasks.TaskStatus.Faulted) {
						throw new Exception();
					}

					this.fParent.CheckAbort();
				} catch {
					if (WaveForm.Show(this, "Do you want to continue generating reports?", WaveForm.AppName, System.Windows.Forms.MessageBoxButtons.YesNoCancel) != System.Windows.Forms.DialogResult.Yes) {
						this.pbStart.Text = "Start!";
						this.tmrReport.Stop();
						this.lblStatus.Text = "Stopped";
						this.progress.Value = 0;
						return;
					}
				}

				this.tmrReport.Start();
				if (this.lastTask.Status == System.Threading.Tasks.TaskStatus.Running) {
					return;
				}

				if (this.lastTask.Status == System.Threading.Tasks.TaskStatus.RanToCompletion) {
					this.fParent.Invoke(new Action(() => {
						this.fParent.generateReport(this.lastReport);
					}));
				}

				this.lastTask = null;
				this.lastReport = "";
				return;
			}

			if (this.reports.Count == 0) {
				this.tmrReport.Stop();
				this.pbStart.Text = "Start!";
				this.lblStatus.Text = "All done!";
				return;
			}

			KeyValuePair<string, object> report = this.reports.FirstOrDefault();
			this.reports.Remove(report.Key);
			string[] files = report.Key.Split('|');
			string @ref = files[0];
			string cmp = files[1];
			this.reports.Remove(cmp + "|" + @ref);

			string path = report.Value as string;
			this.lblStatus.Text = string.Format("Generating report {0} / {1}", (this.totalReports - this.reports.Count), this.totalReports);
			this.progress.Value = this.totalReports - this.reports.Count;
			this.lastReport = path;
			this.lastTask = this.fParent.FullReport(path, @ref, cmp);
			this.pbStart.Text = "Stop!";
			this.tmrReport.Start();
		}


		private Dictionary<string, object> GetAllPermutations(string outputDir) {
			Dictionary<string, object> reports = new Dictionary<string, object>();

			int reportNumber = 1;
			if (this.ckAllPermutations.Checked) {
				foreach (System.Windows.Forms.DataGridViewRow row in this.grid.Rows) {
					string left = row.Cells[0].Value as string;
					if (string.IsNullOrEmpty(left)) {
						continue;
					}

					foreach (string right in this.GetColumnCellValues(this.grid, 1)) {
						if (string.IsNullOrEmpty(right)) {
							continue;
						}

						if (left.ToLower() == right.ToLower() || reports.ContainsKey(left.ToLower() + "|" + right.ToLower()) || reports.ContainsKey(right.ToLower() + "|" + left.ToLower())) {
							continue;
						}

						string path = System.IO.Path.Combine(outputDir, string.Format("DeltaWave-Report-{0}.html", reportNumber++));
						reports[left.ToLower() + "|" + right.ToLower()] = path;
					}
				}
			} else {
				foreach (System.Windows.Forms.DataGridViewRow row in this.grid.Rows) {
					string left = row.Cells[0].Value as string;
					string right = row.Cells[1].Value as string;

					if (string.IsNullOrEmpty(left) || string.IsNullOrEmpty(right)) {
						continue;
					}

					if (left.ToLower() == right.ToLower() || reports.ContainsKey(left.ToLower() + "|" + right.ToLower()) || reports.ContainsKey(right.ToLower() + "|" + left.ToLower())) {
						continue;
					}

					string path = System.IO.Path.Combine(outputDir, string.Format("DeltaWave-Report-{0}.html", reportNumber++));
					reports[left.ToLower() + "|" + right.ToLower()] = path;
				}
			}

			return reports;
		}

		private IEnumerable<string> GetColumnCellValues(System.Windows.Forms.DataGridView grid, int c) {
			List<string> rtn = new List<string>();
			foreach (System.Windows.Forms.DataGridViewRow row in grid.Rows) {
				if (row.Cells[c].Value != null) {
					rtn.Add(row.Cells[c].Value as string);
				}
			}

			return rtn;
		}

		protected override void Dispose(bool disposing) {
			if (disposing && (components != null)) {
				components.Dispose();
			}
			if (disposing) {
				this.tmrReport.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent() {
			System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle4 = new System.Windows.Forms.DataGridViewCellStyle();
			System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle5 = new System.Windows.Forms.DataGridViewCellStyle();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ReportCruncher));
			this.grid = new System.Windows.Forms.DataGridView();
			this.Ref = new System.Windows.Forms.DataGridViewLinkColumn();
			this.Compare = new System.Windows.Forms.DataGridViewLinkColumn();
			this.pbStart = new System.Windows.Forms.Button();
			this.pbAdd = new System.Windows.Forms.Button();
			this.pbRemove = new System.Windows.Forms.Button();
			this.ckAllPermutations = new System.Windows.Forms.CheckBox();
			this.progress = new System.Windows.Forms.ProgressBar();
			((System.ComponentModel.ISupportInitialize)(this.grid)).BeginInit();
			this.SuspendLayout();
			this.grid.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
						| System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			dataGridViewCellStyle4.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
			dataGridViewCellStyle4.BackColor = System.Drawing.SystemColors.ActiveCaption;
			dataGridViewCellStyle4.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			dataGridViewCellStyle4.ForeColor = System.Drawing.SystemColors.WindowText;
			dataGridViewCellStyle4.SelectionBackColor = System.Drawing.SystemColors.Highlight;
			dataGridViewCellStyle4.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
			dataGridViewCellStyle4.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
			this.grid.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle4;
			this.grid.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
			this.grid.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
			this.Ref,
			this.Compare});
			this.grid.Location = new System.Drawing.Point(3, 12);
			this.grid.Name = "grid";
			dataGridViewCellStyle5.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
			dataGridViewCellStyle5.BackColor = System.Drawing.SystemColors.ActiveCaption;
			dataGridViewCellStyle5.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			dataGridViewCellStyle5.ForeColor = System.Drawing.SystemColors.WindowText;
			dataGridViewCellStyle5.SelectionBackColor = System.Drawing.SystemColors.Highlight;
			dataGridViewCellStyle5.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
			dataGridViewCellStyle5.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
			this.grid.RowHeadersDefaultCellStyle = dataGridViewCellStyle5;
			this.grid.ShowEditingIcon = false;
			this.grid.Size = new System.Drawing.Size(747, 370);
			this.grid.TabIndex = 0;
			this.grid.CellDoubleClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.grid_CellDoubleClick);
			this.Ref.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
			this.Ref.HeaderText = "Reference";
			this.Ref.Name = "Ref";
			this.Ref.Resizable = System.Windows.Forms.DataGridViewTriState.True;
			this.Ref.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.Automatic;
			this.Compare.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
			this.Compare.HeaderText = "Compare";
			this.Compare.Name = "Compare";
			this.Compare.Resizable = System.Windows.Forms.DataGridViewTriState.True;
			this.pbStart.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.pbStart.Location = new System.Drawing.Point(671, 397);
			this.pbStart.Name = "pbStart";
			this.pbStart.Size = new System.Drawing.Size(79, 23);
			this.pbStart.TabIndex = 1;
			this.pbStart.Text = "Start!";
			this.pbStart.UseVisualStyleBackColor = true;
			this.pbStart.Click += new System.EventHandler(this.pbStart_Click);
			this.pbAdd.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.pbAdd.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.pbAdd.Location = new System.Drawing.Point(3, 388);
			this.pbAdd.Name = "pbAdd";
			this.pbAdd.Size = new System.Drawing.Size(31, 31);
			this.pbAdd.TabIndex = 2;
			this.pbAdd.Text = "+";
			this.pbAdd.UseVisualStyleBackColor = true;
			this.pbAdd.Click += new System.EventHandler(this.pbAdd_Click);
			this.pbRemove.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.pbRemove.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.pbRemove.Location = new System.Drawing.Point(40, 389);
			this.pbRemove.Name = "pbRemove";
			this.pbRemove.Size = new System.Drawing.Size(31, 31);
			this.pbRemove.TabIndex = 3;
			this.pbRemove.Text = "-";
			this.pbRemove.UseVisualStyleBackColor = true;
			this.pbRemove.Click += new System.EventHandler(this.pbRemove_Click);
			this.ckAllPermutations.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.ckAllPermutations.AutoSize = true;
			this.ckAllPermutations.Location = new System.Drawing.Point(90, 397);
			this.ckAllPermutations.Name = "ckAllPermutations";
			this.ckAllPermutations.Size = new System.Drawing.Size(259, 17);
			this.ckAllPermutations.TabIndex = 4;
			this.ckAllPermutations.Text = "Compare every reference to every comparison file";
			this.ckAllPermutations.UseVisualStyleBackColor = true;
			this.progress.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.progress.BackColor = System.Drawing.SystemColors.ControlDark;
			this.progress.Location = new System.Drawing.Point(3, 429);
			this.progress.Name = "progress";
			this.progress.Size = new System.Drawing.Size(747, 23);
			this.progress.TabIndex = 30;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(752, 451);
			this.Controls.Add(this.progress);
			this.Controls.Add(this.ckAllPermutations);
			this.Controls.Add(this.pbRemove);
			this.Controls.Add(this.pbAdd);
			this.Controls.Add(this.pbStart);
			this.Controls.Add(this.grid);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "ReportCruncher";
			this.Text = "Report Cruncher";
			this.Load += new System.EventHandler(this.ReportCruncher_Load);
			((System.ComponentModel.ISupportInitialize)(this.grid)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		private IContainer components;

			#region Windows Form Designer generated code
		private TransparentLabel lblStatus;
		private System.Windows.Forms.DataGridView grid;
		private System.Windows.Forms.Button pbStart;
		private System.Windows.Forms.Button pbAdd;
		private System.Windows.Forms.Button pbRemove;
		private System.Windows.Forms.CheckBox ckAllPermutations;
		private System.Windows.Forms.ProgressBar progress;
		private System.Windows.Forms.DataGridViewLinkColumn Ref;
		private System.Windows.Forms.DataGridViewLinkColumn Compare;

			#endregion
	}
}

using System;
using System.Collections.Generic;
using System.Windows.Forms;
using OxyPlot;
using OxyPlot.Series;

namespace Wave
{
    public partial class frmWindow : Form
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private OxyPlot.WindowsForms.PlotView plotView1;
        private OxyPlot.WindowsForms.PlotView plotView2;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.ComboBox cbWindow;
        private System.Windows.Forms.Label label35;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.Label lblOne;
        private Label label26;
        private ComboBox cbFFTSize;
        private Button pbReset;
        private Label label1;

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmWindow));
            this.panel1 = new System.Windows.Forms.Panel();
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.panel2 = new System.Windows.Forms.Panel();
            this.lblOne = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.cbWindow = new System.Windows.Forms.ComboBox();
            this.label35 = new System.Windows.Forms.Label();
            this.label26 = new System.Windows.Forms.Label();
            this.cbFFTSize = new System.Windows.Forms.ComboBox();
            this.pbReset = new System.Windows.Forms.Button();
            this.panel1.SuspendLayout();
            this.tableLayoutPanel1.SuspendLayout();
            this.panel2.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panel1.Controls.Add(this.tableLayoutPanel1);
            this.panel1.Location = new System.Drawing.Point(0, 53);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(925, 654);
            this.panel1.TabIndex = 0;
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 2;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 67.2043F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 32.7957F));
            this.tableLayoutPanel1.Controls.Add(this.panel2, 1, 0);
            this.tableLayoutPanel1.Controls.Add(this.label1, 1, 1);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 2;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(925, 654);
            this.tableLayoutPanel1.TabIndex = 0;
            // 
            // panel2
            // 
            this.panel2.BackColor = System.Drawing.Color.White;
            this.panel2.Controls.Add(this.lblOne);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel2.Font = new System.Drawing.Font("Arial", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.panel2.Location = new System.Drawing.Point(624, 3);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(298, 321);
            this.panel2.TabIndex = 0;
            // 
            // lblOne
            // 
            this.lblOne.AutoSize = true;
            this.lblOne.Location = new System.Drawing.Point(17, 28);
            this.lblOne.Name = "lblOne";
            this.lblOne.Size = new System.Drawing.Size(61, 22);
            this.lblOne.TabIndex = 0;
            this.lblOne.Text = "label1";
            // 
            // label1
            // 
            this.label1.BackColor = System.Drawing.Color.White;
            this.label1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.label1.Location = new System.Drawing.Point(624, 327);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(298, 327);
            this.label1.TabIndex = 1;
            this.label1.Text = resources.GetString("label1.Text");
            // 
            // cbWindow
            // 
            this.cbWindow.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbWindow.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.cbWindow.ForeColor = System.Drawing.SystemColors.ControlText;
            this.cbWindow.FormattingEnabled = true;
            this.cbWindow.Items.AddRange(new object[] {
            "Bartlett",
            "BartlettHann",
            "Blackman",
            "BlackmanHarris",
            "BlackmanHarris7",
            "BlackmanNuttall",
            "Bohman",
            "Chebyshev",
            "cosine5",
            "cosine7",
            "cosine8",
            "cosine9",
            "cosine10",
            "cosine15",
            "cosine16",
            "cosine17",
            "cosine18",
            "cosine19",
            "cosine20",
            "cosine21",
            "Cosine23",
            "Cosine23a",
            "Dirichlet",
            "FlatTop",
            "FlatTop7",
            "FlatTop8",
            "FlatTop9",
            "FlatTop10",
            "Gauss",
            "Hamming",
            "Hann",
            "Kaiser",
            "Kaiser0.1",
            "Kaiser0.5",
            "Kaiser0.7",
            "Kaiser1",
            "Kaiser1.5",
            "Kaiser2",
            "Kaiser2.5",
            "Kaiser2.8",
            "Kaiser3",
            "Kaiser4",
            "Kaiser5",
            "Kaiser6",
            "Kaiser7",
            "Kaiser8",
            "Kaiser9",
            "Kaiser10",
            "Kaiser15",
            "Nuttall",
            "PowerCosine4",
            "PowerCosine5",
            "PowerCosine10",
            "PowerCosine15",
            "PowerCosine20",
            "PowerCosine50",
            "PowerCosine75",
            "PowerCosine100",
            "PowerCosine200",
            "PowerCosine500",
            "PowerCosine1000",
            "PowerCosine5000",
            "Taylor",
            "Triangular",
            "Tukey",
            "Tukey0.5",
            "Tukey0.25",
            "Tukey0.1",
            "Tukey0.01"});
            this.cbWindow.Location = new System.Drawing.Point(69, 12);
            this.cbWindow.Name = "cbWindow";
            this.cbWindow.Size = new System.Drawing.Size(173, 21);
            this.cbWindow.TabIndex = 31;
            this.cbWindow.SelectedIndexChanged += new System.EventHandler(this.cbWindow_SelectedIndexChanged);
            // 
            // label35
            // 
            this.label35.AutoSize = true;
            this.label35.Location = new System.Drawing.Point(11, 15);
            this.label35.Name = "label35";
            this.label35.Size = new System.Drawing.Size(49, 13);
            this.label35.TabIndex = 30;
            this.label35.Text = "Window:";
            // 
            // label26
            // 
            this.label26.AutoSize = true;
            this.label26.Location = new System.Drawing.Point(273, 15);
            this.label26.Name = "label26";
            this.label26.Size = new System.Drawing.Size(43, 13);
            this.label26.TabIndex = 33;
            this.label26.Text = "Length:";
            this.label26.Visible = false;
            // 
            // cbFFTSize
            // 
            this.cbFFTSize.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbFFTSize.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.cbFFTSize.FormattingEnabled = true;
            this.cbFFTSize.Items.AddRange(new object[] {
            "(disabled)",
            "256",
            "512",
            "1024",
            "2048",
            "4096",
            "8192",
            "16384",
            "32768",
            "65536",
            "131072",
            "262144",
            "524288",
            "1048576",
            "2097152"});
            this.cbFFTSize.Location = new System.Drawing.Point(322, 12);
            this.cbFFTSize.Name = "cbFFTSize";
            this.cbFFTSize.Size = new System.Drawing.Size(148, 21);
            this.cbFFTSize.TabIndex = 32;
            this.cbFFTSize.Visible = false;
            this.cbFFTSize.SelectedIndexChanged += new System.EventHandler(this.cbFFTSize_SelectedIndexChanged);
            // 
            // pbReset
            // 
            this.pbReset.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.pbReset.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.pbReset.Location = new System.Drawing.Point(838, 15);
            this.pbReset.Name = "pbReset";
            this.pbReset.Size = new System.Drawing.Size(74, 26);
            this.pbReset.TabIndex = 34;
            this.pbReset.Text = "Reset Axis";
            this.pbReset.UseVisualStyleBackColor = true;
            this.pbReset.Click += new System.EventHandler(this.pbReset_Click);
            // 
            // frmWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(924, 706);
            this.Controls.Add(this.pbReset);
            this.Controls.Add(this.label26);
            this.Controls.Add(this.cbFFTSize);
            this.Controls.Add(this.cbWindow);
            this.Controls.Add(this.label35);
            this.Controls.Add(this.panel1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "frmWindow";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "DeltaWave FFT Window Information";
            this.Load += new System.EventHandler(this.frmWindow_Load);
            this.panel1.ResumeLayout(false);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private void InitializePlots()
        {
            plotView1 = new OxyPlot.WindowsForms.PlotView();
            tableLayoutPanel1.Controls.Add(plotView1, 0, 0);
            this.plotView1.Location = new System.Drawing.Point(246, 79);
            this.plotView1.Name = "plotView1";
            this.plotView1.PanCursor = System.Windows.Forms.Cursors.Hand;
            this.plotView1.Size = new System.Drawing.Size(75, 23);
            this.plotView1.TabIndex = 0;
            this.plotView1.Text = "plotView1";
            this.plotView1.ZoomHorizontalCursor = System.Windows.Forms.Cursors.SizeWE;
            this.plotView1.ZoomRectangleCursor = System.Windows.Forms.Cursors.SizeNWSE;
            this.plotView1.ZoomVerticalCursor = System.Windows.Forms.Cursors.SizeNS;
            this.plotView1.Dock = System.Windows.Forms.DockStyle.Fill;

            plotView2 = new OxyPlot.WindowsForms.PlotView();
            tableLayoutPanel1.Controls.Add(plotView2, 0, 1);
            this.plotView2.Location = new System.Drawing.Point(246, 79);
            this.plotView2.Name = "plotView2";
            this.plotView2.PanCursor = System.Windows.Forms.Cursors.Hand;
            this.plotView2.Size = new System.Drawing.Size(75, 23);
            this.plotView2.TabIndex = 0;
            this.plotView2.Text = "plotView2";
            this.plotView2.ZoomHorizontalCursor = System.Windows.Forms.Cursors.SizeWE;
            this.plotView2.ZoomRectangleCursor = System.Windows.Forms.Cursors.SizeNWSE;
            this.plotView2.ZoomVerticalCursor = System.Windows.Forms.Cursors.SizeNS;
            this.plotView2.Dock = System.Windows.Forms.DockStyle.Fill;
        }
    }

}

/*
 * Calibrates a display from a window. Detect asks every serial port for a device spec and keeps
 * the ports that answer. Calibrate opens a colorimeter, shows twenty patches, builds one LUT per
 * channel from the first fourteen readings, sends the LUTs to the device and then measures six
 * greys through them. BuildLuts solves for the primary amounts that give the target white and
 * inverts the grey response with a cubic spline. ShowResults plots the LUTs and lists each grey's
 * colour temperature and CIE76 dE. All handlers share one SerialCalibrator, and each connects to a
 * single port and disconnects in a finally.
 */
namespace PeldeDex {
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.IO;
    using System.IO.Ports;
    using System.Windows.Forms;
    using System.Windows.Forms.DataVisualization.Charting;
    using Devices;
    using Model;
    using NativeExceptions;
    using Ui;

    public partial class MainForm : Form
    {
        private string deviceName;

        /// <summary>
        /// Set by Cancel, tested by the calibration loop before each step, and cleared when each
        /// run starts.
        /// </summary>
        private bool cancelRequested;

        /// <summary>
        /// True while the results panel shows the LUT chart rather than the grey table;
        /// buttonNextPrev_Click flips it together with the visibility of those controls.
        /// </summary>
        private bool chartShown;

        private int stepIndex;

        private int stepCount;

        /// <summary>
        /// Serial link shared by every handler; each Connect is paired with a Disconnect in a
        /// finally before another port is opened.
        /// </summary>
        private SerialCalibrator calibrator;

        private Label label1;

        private Button buttonCalibrate;

        private GroupBox groupBox1;

        private Label labelStatus;

        private Label label3;

        private Chart chartLut;

        private Label labelDeviceName;

        private Timer timer1;

        private GroupBox groupBox2;

        private Button buttonCancel;

        private Button buttonResetDevice;

        private Button buttonNextPrev;

        private DataGridView dataGridView1;

        private Label labelGreyScale;

        private Button buttonDetect;

        private GroupBox groupBox3;

        private ComboBox colourTempComboBox;

        private ComboBox brightnessComboBox;

        private Label label4;

        private Label label2;

        private DataGridViewTextBoxColumn colorTemp;

        private DataGridViewTextBoxColumn dE;

        private RadioButton device2Radio;

        private RadioButton device1Radio;

        private IContainer components;

        public unsafe MainForm()
        {
            this.InitializeComponent();
            this.calibrator = new SerialCalibrator();
            // The radio buttons overlap labelDeviceName: they are shown only when Detect finds two
            // devices.
            this.device1Radio.Visible = false;
            this.device2Radio.Visible = false;
            this.chartShown = true;
            // The About item of the window's system menu sends WM_SYSCOMMAND with command 1, which
            // WndProc answers.
            fixed (char* text = "About Galdavio Calibrator...")
            {
                // Reading this.Handle creates the window handle if it does not exist yet, and the
                // fixed block pins the menu text while the native call reads it.
                Module1.AppendMenuW(Module1.GetSystemMenu((Native.WindowHandle*)this.Handle.ToPointer(), 0), 0, 1, text);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // DisposeManaged runs inside try so that base.Dispose still runs if disconnecting
                // throws.
                try
                {
                    this.DisposeManaged();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }

        private void DisposeManaged()
        {
            this.calibrator.Disconnect();
            if (this.components != null)
            {
                this.components.Dispose();
            }
        }

        /// <summary>
        /// Builds the controls, and several settings here are relied on elsewhere. ShowResults
        /// looks the series up by the names Red, Green and Blue. The item order of the two combo
        /// boxes gives the indexes that buttonCalibrate_Click tests, where 1 means D93 and Matched.
        /// Calibrate and Cancel sit at almost the same spot, so SetRunning shows only one of them.
        /// The grid and the grey label start hidden behind the chart.
        /// </summary>
        private void InitializeComponent()
        {
            ChartArea chartArea1;
            DataGridViewCellStyle rowHeadersStyle;
            DataGridViewCellStyle dEColumnStyle;
            DataGridViewCellStyle columnHeadersStyle;
            DataGridViewCellStyle defaultCellStyle;
            DataGridViewCellStyle colorTempColumnStyle;
            Series redSeries;
            Series greenSeries;
            Series blueSeries;
            Title lutTitle;
            object[] colourTempItems;
            object[] brightnessItems;
            Legend legend1;
            ComponentResourceManager resources;
            this.components = new Container();
            chartArea1 = new ChartArea();
            legend1 = new Legend();
            redSeries = new Series();
            greenSeries = new Series();
            blueSeries = new Series();
            lutTitle = new Title();
            columnHeadersStyle = new DataGridViewCellStyle();
            defaultCellStyle = new DataGridViewCellStyle();
            rowHeadersStyle = new DataGridViewCellStyle();
            colorTempColumnStyle = new DataGridViewCellStyle();
            dEColumnStyle = new DataGridViewCellStyle();
            resources = new ComponentResourceManager(typeof(MainForm));
            this.label1 = new Label();
            this.buttonCalibrate = new Button();
            this.groupBox1 = new GroupBox();
            this.device2Radio = new RadioButton();
            this.device1Radio = new RadioButton();
            this.buttonDetect = new Button();
            this.buttonResetDevice = new Button();
            this.labelDeviceName = new Label();
            this.buttonCancel = new Button();
            this.label3 = new Label();
            this.labelStatus = new Label();
            this.chartLut = new Chart();
            this.timer1 = new Timer(this.components);
            this.groupBox2 = new GroupBox();
            this.labelGreyScale = new Label();
            this.dataGridView1 = new DataGridView();
            this.colorTemp = new DataGridViewTextBoxColumn();
            this.dE = new DataGridViewTextBoxColumn();
            this.buttonNextPrev = new Button();
            this.groupBox3 = new GroupBox();
            this.colourTempComboBox = new ComboBox();
            this.brightnessComboBox = new ComboBox();
            this.label4 = new Label();
            this.label2 = new Label();
            this.groupBox1.SuspendLayout();
            ((ISupportInitialize)this.chartLut).BeginInit();
            this.groupBox2.SuspendLayout();
            ((ISupportInitialize)this.dataGridView1).BeginInit();
            this.groupBox3.SuspendLayout();
            base.SuspendLayout();
            this.label1.AutoSize = true;
            this.label1.ForeColor = SystemColors.ActiveCaptionText;
            this.label1.Location = new Point(0x12, 0x1c);
            this.label1.Name = "label1";
            this.label1.Size = new Size(0x26, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Name:";
            this.buttonCalibrate.BackgroundImageLayout = ImageLayout.None;
            this.buttonCalibrate.Enabled = false;
            this.buttonCalibrate.ForeColor = Color.Black;
            this.buttonCalibrate.Location = new Point(0x7f, 0x4e);
            this.buttonCalibrate.Name = "Calibrate";
            this.buttonCalibrate.Size = new Size(86, 0x1a);
            this.buttonCalibrate.TabIndex = 1;
            this.buttonCalibrate.Text = "Calibrate";
            this.buttonCalibrate.UseVisualStyleBackColor = true;
            this.buttonCalibrate.Click += new EventHandler(this.buttonCalibrate_Click);
            this.groupBox1.Controls.Add(this.device2Radio);
            this.groupBox1.Controls.Add(this.device1Radio);
            this.groupBox1.Controls.Add(this.buttonDetect);
            this.groupBox1.Controls.Add(this.buttonResetDevice);
            this.groupBox1.Controls.Add(this.labelDeviceName);
            this.groupBox1.Controls.Add(this.buttonCancel);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Controls.Add(this.label3);
            this.groupBox1.Controls.Add(this.buttonCalibrate);
            this.groupBox1.Controls.Add(this.labelStatus);
            this.groupBox1.ForeColor = SystemColors.ActiveCaptionText;
            this.groupBox1.Location = new Point(0x11, 0x91);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new Size(0x1a0, 0x76);
            this.groupBox1.TabIndex = 2;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Galdavio Device";
            this.device2Radio.AutoSize = true;
            this.device2Radio.Location = new Point(0xe9, 0x1a);
            this.device2Radio.Name = "device2Radio";
            this.device2Radio.Size = new Size(0x55, 0x11);
            this.device2Radio.TabIndex = 14;
            this.device2Radio.TabStop = true;
            this.device2Radio.Text = "radioButton2";
            this.device2Radio.UseVisualStyleBackColor = true;
            this.device1Radio.AutoSize = true;
            this.device1Radio.Location = new Point(0x44, 0x1a);
            this.device1Radio.Name = "device1Radio";
            this.device1Radio.Size = new Size(0x55, 0x11);
            this.device1Radio.TabIndex = 13;
            this.device1Radio.TabStop = true;
            this.device1Radio.Text = "radioButton1";
            this.device1Radio.UseVisualStyleBackColor = true;
            this.buttonDetect.Location = new Point(0x15, 0x4d);
            this.buttonDetect.Name = "buttonDetect";
            this.buttonDetect.Size = new Size(86, 0x1b);
            this.buttonDetect.TabIndex = 12;
            this.buttonDetect.Text = "Detect";
            this.buttonDetect.UseVisualStyleBackColor = true;
            this.buttonDetect.Click += new EventHandler(this.buttonDetect_Click);
            this.buttonResetDevice.BackgroundImageLayout = ImageLayout.None;
            this.buttonResetDevice.Enabled = false;
            this.buttonResetDevice.ForeColor = Color.Black;
            this.buttonResetDevice.Location = new Point(0xe9, 0x4d);
            this.buttonResetDevice.Name = "buttonResetDevice";
            this.buttonResetDevice.Size = new Size(86, 0x1b);
            this.buttonResetDevice.TabIndex = 11;
            this.buttonResetDevice.Text = "Reset Device";
            this.buttonResetDevice.UseVisualStyleBackColor = true;
            this.buttonResetDevice.Click += new EventHandler(this.buttonResetDevice_Click);
            this.labelDeviceName.AutoSize = true;
            this.labelDeviceName.Location = new Point(0x41, 0x1c);
            this.labelDeviceName.Name = "labelDeviceName";
            this.labelDeviceName.Size = new Size(0x3f, 13);
            this.labelDeviceName.TabIndex = 1;
            this.labelDeviceName.Text = "None found";
            this.buttonCancel.BackgroundImageLayout = ImageLayout.None;
            this.buttonCancel.Enabled = false;
            this.buttonCancel.FlatStyle = FlatStyle.System;
            this.buttonCancel.ForeColor = Color.Black;
            this.buttonCancel.Location = new Point(0x7f, 0x4d);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new Size(86, 0x1a);
            this.buttonCancel.TabIndex = 10;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Visible = false;
            this.buttonCancel.Click += new EventHandler(this.buttonCancel_Click);
            this.label3.AutoSize = true;
            this.label3.ForeColor = SystemColors.ActiveCaptionText;
            this.label3.Location = new Point(0x13, 0x33);
            this.label3.Name = "label3";
            this.label3.Size = new Size(40, 13);
            this.label3.TabIndex = 1;
            this.label3.Text = "Status:";
            this.labelStatus.AutoSize = true;
            this.labelStatus.ForeColor = Color.Blue;
            this.labelStatus.Location = new Point(0x41, 0x33);
            this.labelStatus.Name = "labelStatus";
            this.labelStatus.Size = new Size(0x18, 13);
            this.labelStatus.TabIndex = 7;
            this.labelStatus.Text = "Idle";
            this.chartLut.BackColor = SystemColors.Control;
            this.chartLut.BackImageTransparentColor = Color.Transparent;
            chartArea1.AxisX.Interval = 50d;
            chartArea1.AxisX.LineColor = Color.White;
            chartArea1.AxisX.MajorGrid.LineColor = Color.Gray;
            chartArea1.AxisX.Maximum = 255d;
            chartArea1.AxisX.Minimum = 0d;
            chartArea1.AxisX.Title = "Input";
            chartArea1.AxisY.Interval = 50d;
            chartArea1.AxisY.MajorGrid.LineColor = Color.Gray;
            chartArea1.AxisY.Maximum = 260d;
            chartArea1.AxisY.Minimum = 0d;
            chartArea1.AxisY.Title = "Output";
            chartArea1.BackColor = Color.Black;
            chartArea1.BackSecondaryColor = Color.White;
            chartArea1.BorderColor = Color.White;
            chartArea1.BorderDashStyle = ChartDashStyle.Solid;
            chartArea1.CursorX.LineColor = Color.LawnGreen;
            chartArea1.Name = "ChartArea1";
            this.chartLut.ChartAreas.Add(chartArea1);
            this.chartLut.Enabled = false;
            legend1.Enabled = false;
            legend1.Name = "Legend1";
            this.chartLut.Legends.Add(legend1);
            this.chartLut.Location = new Point(0x15, 0x13);
            this.chartLut.Name = "chartLut";
            redSeries.ChartArea = "ChartArea1";
            redSeries.ChartType = SeriesChartType.FastLine;
            redSeries.LabelForeColor = Color.White;
            redSeries.Legend = "Legend1";
            redSeries.Name = "Red";
            greenSeries.ChartArea = "ChartArea1";
            greenSeries.ChartType = SeriesChartType.FastLine;
            greenSeries.Legend = "Legend1";
            greenSeries.Name = "Green";
            blueSeries.ChartArea = "ChartArea1";
            blueSeries.ChartType = SeriesChartType.FastLine;
            blueSeries.Legend = "Legend1";
            blueSeries.Name = "Blue";
            this.chartLut.Series.Add(redSeries);
            this.chartLut.Series.Add(greenSeries);
            this.chartLut.Series.Add(blueSeries);
            this.chartLut.Size = new Size(0x177, 0xfe);
            this.chartLut.TabIndex = 8;
            this.chartLut.Text = "chart1";
            lutTitle.Font = new Font("Microsoft Sans Serif", 9.75f, FontStyle.Regular, GraphicsUnit.Point, 0);
            lutTitle.Name = "Display LUT";
            lutTitle.Text = "Display LUT";
            this.chartLut.Titles.Add(lutTitle);
            this.groupBox2.Controls.Add(this.labelGreyScale);
            this.groupBox2.Controls.Add(this.dataGridView1);
            this.groupBox2.Controls.Add(this.buttonNextPrev);
            this.groupBox2.Controls.Add(this.chartLut);
            this.groupBox2.ForeColor = SystemColors.ActiveCaptionText;
            this.groupBox2.Location = new Point(0x11, 0x176);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new Size(0x1a0, 0x134);
            this.groupBox2.TabIndex = 9;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Calibration Results";
            this.labelGreyScale.AutoSize = true;
            this.labelGreyScale.Font = new Font("Microsoft Sans Serif", 9.75f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.labelGreyScale.ForeColor = SystemColors.ActiveCaptionText;
            this.labelGreyScale.Location = new Point(0xae, 0x1b);
            this.labelGreyScale.Name = "labelGreyScale";
            this.labelGreyScale.Size = new Size(0x4b, 0x10);
            this.labelGreyScale.TabIndex = 14;
            this.labelGreyScale.Text = "Gray Scale";
            this.labelGreyScale.Visible = false;
            this.dataGridView1.AllowUserToAddRows = false;
            this.dataGridView1.AllowUserToDeleteRows = false;
            this.dataGridView1.AllowUserToResizeColumns = false;
            this.dataGridView1.AllowUserToResizeRows = false;
            this.dataGridView1.BackgroundColor = SystemColors.Window;
            this.dataGridView1.CausesValidation = false;
            this.dataGridView1.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            columnHeadersStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            columnHeadersStyle.BackColor = SystemColors.Window;
            columnHeadersStyle.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Regular, GraphicsUnit.Point, 0);
            columnHeadersStyle.ForeColor = SystemColors.InactiveCaptionText;
            columnHeadersStyle.SelectionBackColor = SystemColors.Highlight;
            columnHeadersStyle.SelectionForeColor = SystemColors.HighlightText;
            columnHeadersStyle.WrapMode = DataGridViewTriState.True;
            this.dataGridView1.ColumnHeadersDefaultCellStyle = columnHeadersStyle;
            this.dataGridView1.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            this.dataGridView1.Columns.AddRange(new DataGridViewColumn[] { this.colorTemp, this.dE });
            defaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            defaultCellStyle.BackColor = SystemColors.Window;
            defaultCellStyle.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Regular, GraphicsUnit.Point, 0);
            defaultCellStyle.ForeColor = SystemColors.ActiveCaptionText;
            defaultCellStyle.SelectionBackColor = SystemColors.Highlight;
            defaultCellStyle.SelectionForeColor = SystemColors.HighlightText;
            defaultCellStyle.WrapMode = DataGridViewTriState.False;
            this.dataGridView1.DefaultCellStyle = defaultCellStyle;
            this.dataGridView1.GridColor = Color.LightGray;
            this.dataGridView1.Location = new Point(0x24, 0x34);
            this.dataGridView1.Name = "dataGridView1";
            this.dataGridView1.ReadOnly = true;
            this.dataGridView1.RowHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            rowHeadersStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            rowHeadersStyle.BackColor = SystemColors.Window;
            rowHeadersStyle.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Regular, GraphicsUnit.Point, 0);
            rowHeadersStyle.ForeColor = SystemColors.ActiveCaptionText;
            rowHeadersStyle.SelectionBackColor = SystemColors.Highlight;
            rowHeadersStyle.SelectionForeColor = SystemColors.ActiveCaptionText;
            rowHeadersStyle.WrapMode = DataGridViewTriState.True;
            this.dataGridView1.RowHeadersDefaultCellStyle = rowHeadersStyle;
            this.dataGridView1.RowHeadersWidth = 100;
            this.dataGridView1.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing;
            this.dataGridView1.RowTemplate.DefaultCellStyle.ForeColor = SystemColors.ActiveCaptionText;
            this.dataGridView1.RowTemplate.ReadOnly = true;
            this.dataGridView1.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this.dataGridView1.Size = new Size(0x15a, 0xb3);
            this.dataGridView1.TabIndex = 13;
            this.dataGridView1.Visible = false;
            colorTempColumnStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            colorTempColumnStyle.BackColor = SystemColors.Window;
            colorTempColumnStyle.ForeColor = SystemColors.ActiveCaptionText;
            colorTempColumnStyle.SelectionBackColor = SystemColors.Highlight;
            colorTempColumnStyle.SelectionForeColor = SystemColors.ActiveCaptionText;
            this.colorTemp.DefaultCellStyle = colorTempColumnStyle;
            this.colorTemp.HeaderText = "Color Temperature";
            this.colorTemp.MinimumWidth = 150;
            this.colorTemp.Name = "colorTemp";
            this.colorTemp.ReadOnly = true;
            this.colorTemp.Resizable = DataGridViewTriState.False;
            this.colorTemp.Width = 150;
            dEColumnStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            dEColumnStyle.BackColor = SystemColors.Window;
            dEColumnStyle.ForeColor = SystemColors.ActiveCaptionText;
            dEColumnStyle.SelectionBackColor = SystemColors.Highlight;
            dEColumnStyle.SelectionForeColor = SystemColors.ActiveCaptionText;
            this.dE.DefaultCellStyle = dEColumnStyle;
            this.dE.HeaderText = "dE";
            this.dE.MinimumWidth = 0x5d;
            this.dE.Name = "dE";
            this.dE.ReadOnly = true;
            this.dE.Resizable = DataGridViewTriState.False;
            this.dE.Width = 0x5d;
            this.buttonNextPrev.BackgroundImageLayout = ImageLayout.None;
            this.buttonNextPrev.ForeColor = Color.Black;
            this.buttonNextPrev.Location = new Point(0x128, 0x10c);
            this.buttonNextPrev.Name = "buttonNextPrev";
            this.buttonNextPrev.Size = new Size(86, 0x1a);
            this.buttonNextPrev.TabIndex = 12;
            this.buttonNextPrev.Text = "Next >>";
            this.buttonNextPrev.UseVisualStyleBackColor = true;
            this.buttonNextPrev.Click += new EventHandler(this.buttonNextPrev_Click);
            this.groupBox3.Controls.Add(this.colourTempComboBox);
            this.groupBox3.Controls.Add(this.brightnessComboBox);
            this.groupBox3.Controls.Add(this.label4);
            this.groupBox3.Controls.Add(this.label2);
            this.groupBox3.Location = new Point(0x11, 0x10d);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new Size(0x1a0, 0x62);
            this.groupBox3.TabIndex = 10;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Calibration Settings";
            this.colourTempComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            this.colourTempComboBox.Enabled = false;
            this.colourTempComboBox.FormattingEnabled = true;
            colourTempItems = new object[] { "6504K (D65)", "9305K (D93)" };
            this.colourTempComboBox.Items.AddRange(colourTempItems);
            this.colourTempComboBox.Location = new Point(0x8a, 0x3f);
            this.colourTempComboBox.Name = "colourTempComboBox";
            this.colourTempComboBox.Size = new Size(0x79, 0x15);
            this.colourTempComboBox.TabIndex = 3;
            this.brightnessComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            this.brightnessComboBox.Enabled = false;
            this.brightnessComboBox.FormattingEnabled = true;
            brightnessItems = new object[] { "Native", "Matched" };
            this.brightnessComboBox.Items.AddRange(brightnessItems);
            this.brightnessComboBox.Location = new Point(0x8a, 0x21);
            this.brightnessComboBox.Name = "brightnessComboBox";
            this.brightnessComboBox.Size = new Size(0x79, 0x15);
            this.brightnessComboBox.TabIndex = 2;
            this.label4.AutoSize = true;
            this.label4.Location = new Point(0x13, 0x3f);
            this.label4.Name = "label4";
            this.label4.Size = new Size(0x61, 13);
            this.label4.TabIndex = 1;
            this.label4.Text = "Color Temperature:";
            this.label2.AutoSize = true;
            this.label2.Location = new Point(0x13, 0x21);
            this.label2.Name = "label2";
            this.label2.Size = new Size(0x3b, 13);
            this.label2.TabIndex = 0;
            this.label2.Text = "Brightness:";
            base.AutoScaleDimensions = new SizeF(6f, 13f);
            base.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = SystemColors.Control;
            base.BackgroundImage = (Image) resources.GetObject("$this.BackgroundImage");
            this.BackgroundImageLayout = ImageLayout.None;
            base.ClientSize = new Size(450, 0x2b3);
            base.Controls.Add(this.groupBox3);
            base.Controls.Add(this.groupBox2);
            base.Controls.Add(this.groupBox1);
            base.Icon = (Icon) resources.GetObject("$this.Icon");
            base.MaximizeBox = false;
            base.MinimizeBox = false;
            base.Name = "MainForm";
            base.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Galdavio Calibrator";
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            ((ISupportInitialize) this.chartLut).EndInit();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            ((ISupportInitialize) this.dataGridView1).EndInit();
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            base.ResumeLayout(false);
        }

        private void buttonDetect_Click(object sender, EventArgs e)
        {
            List<string> ports = new List<string>();
            List<string> names = new List<string>();
            string status = null;
            // A port counts as a device only if its spec reply is read without error; names and
            // ports stay index-aligned because both are added after the read succeeds.
            foreach (string port in SerialPort.GetPortNames())
            {
                try
                {
                    this.calibrator.Connect(port);
                    this.calibrator.RequestSpec();
                    names.Add(this.calibrator.ReadString());
                    ports.Add(port);
                }
                catch (Exception ex) when (ex is TimeoutException || ex is IOException || ex is UnauthorizedAccessException || ex is DeviceError)
                {
                    // A port that does not answer holds no Galdavio device.
                }
                finally
                {
                    // Runs for every port, whether found or not, so each Connect starts with the
                    // previous port closed; exceptions of types not in the filter leave the
                    // handler after this runs.
                    this.calibrator.Disconnect();
                }
            }
            try
            {
                // The status shown is the first device's. If this request fails, the error is
                // shown and the handler returns before any control changes, so the earlier
                // detection stays in effect.
                if (ports.Count > 0)
                {
                    status = this.Request(ports[0], c => c.RequestStatus());
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Galdavio Calibrator", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }
            // One device is named by the label, two by the radio buttons, the first checked. Each
            // control keeps its device's port.
            this.labelDeviceName.Text = (ports.Count > 0) ? names[0] : "None found";
            // ChosenPort reads this Tag whenever device2Radio is unchecked, so it holds the first
            // port with one device or two; with no device it is null and Calibrate and Reset stay
            // disabled.
            this.labelDeviceName.Tag = (ports.Count > 0) ? ports[0] : null;
            this.labelDeviceName.Visible = ports.Count < 2;
            this.device1Radio.Visible = ports.Count >= 2;
            this.device2Radio.Visible = ports.Count >= 2;
            if (ports.Count >= 2)
            {
                this.device1Radio.Text = names[0];
                this.device1Radio.Tag = ports[0];
                this.device2Radio.Text = names[1];
                this.device2Radio.Tag = ports[1];
            }
            // Set even while the radios are hidden, which unchecks device2Radio from an earlier
            // two-device detection so that ChosenPort falls back to the first port.
            this.device1Radio.Checked = true;
            if (status != null)
            {
                this.labelStatus.Text = status;
            }
            this.buttonCalibrate.Enabled = ports.Count > 0;
            this.buttonResetDevice.Enabled = ports.Count > 0;
            this.colourTempComboBox.Enabled = ports.Count > 0;
            this.brightnessComboBox.Enabled = ports.Count > 0;
            // Index 0 selects the D65 white and Native brightness by default.
            if (ports.Count > 0)
            {
                this.colourTempComboBox.SelectedIndex = 0;
                this.brightnessComboBox.SelectedIndex = 0;
            }
        }

        private void buttonResetDevice_Click(object sender, EventArgs e)
        {
            try
            {
                // The device's reply to the reset becomes the status; on failure the status is
                // left unchanged.
                this.labelStatus.Text = this.Request(this.ChosenPort(), c => c.ResetLut());
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Galdavio Calibrator", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// The port of the device that Calibrate and Reset Device talk to: the checked radio
        /// button's, or the only device's.
        /// </summary>
        private string ChosenPort()
        {
            // labelDeviceName.Tag holds ports[0] after any detection, so a checked device1Radio
            // needs no branch of its own.
            return (string)(this.device2Radio.Checked ? this.device2Radio.Tag : this.labelDeviceName.Tag);
        }

        /// <summary>
        /// Connects to the device on port, sends it the request and returns its reply.
        /// </summary>
        private string Request(string port, Action<SerialCalibrator> request)
        {
            // Connect sits outside the try, so Disconnect runs only once a connection exists, and
            // then runs whether the request or the read succeeds or throws.
            this.calibrator.Connect(port);
            try
            {
                request(this.calibrator);
                return this.calibrator.ReadString();
            }
            finally
            {
                this.calibrator.Disconnect();
            }
        }

        private void buttonCalibrate_Click(object sender, EventArgs e)
        {
            // Target white chromaticity of the chosen colour temperature: D65 or D93.
            double[] white = (this.colourTempComboBox.SelectedIndex == 1) ? new double[] { 0.2831, 0.2971 } : new double[] { 0.3127, 0.3290 };
            // Index 1 is Matched, which caps the white at 80 in WhiteLuminance.
            bool matched = this.brightnessComboBox.SelectedIndex == 1;
            // Restored if the run fails, so the status shows what it showed before the run.
            string statusBefore = this.labelStatus.Text;
            Reading[] readings = new Reading[20];
            byte[][] lut = null;
            DeviceBase colorimeter = null;
            double luminance = 0;
            bool finished = false;
            // Cleared so that a Cancel from an earlier run does not stop this one.
            this.cancelRequested = false;
            this.SetRunning(true);
            try
            {
                colorimeter = OpenColorimeter();
                this.calibrator.Connect(this.ChosenPort());
                // Readings are of the native display.
                this.calibrator.ResetLut();
                using (CalibrationReader reader = new CalibrationReader())
                {
                    reader.SetEnabled(true);
                    reader.SetDelay(200);
                    // Cancellation is seen only between readings; the reading under way is
                    // completed first.
                    for (int step = 0; step < 20 && !this.cancelRequested; step++)
                    {
                        // Readings 1-3: red, green, blue; 4-14: greys at k/10, k = 0..10; then,
                        // once the LUT is sent, 15-20: greys at 100, 80, 60, 40, 20 and 10 %.
                        byte[] patch = new byte[3];
                        if (step < 3)
                        {
                            patch[step] = 255;
                        }
                        else
                        {
                            // Step 8 gives 255 * 0.5 = 127.5, rounded away from zero to 128, and
                            // step 19 gives 255 * 0.10 = 25.5, rounded to 26. BuildLut rounds 25.5
                            // * k the same way, so its knots match the levels that were actually
                            // sent.
                            patch[0] = patch[1] = patch[2] = (byte)Math.Round(255 * ((step < 14) ? (step - 3) / 10.0 : GreyPercent[step - 14] / 100.0), MidpointRounding.AwayFromZero);
                        }
                        readings[step] = new Reading();
                        reader.ReadStep(this.labelStatus, this.calibrator, colorimeter, patch[0], patch[1], patch[2], readings[step], step < 3);
                        // Reading 14 is full white; once it is taken, the LUTs are built and sent,
                        // so readings 15 to 20 are measured through them. A cancel before this
                        // point leaves lut null.
                        if (step == 13)
                        {
                            lut = BuildLuts(readings, white, matched, out luminance);
                            for (int channel = 0; channel < 3; channel++)
                            {
                                this.calibrator.SendLut(channel, lut[channel]);
                            }
                        }
                    }
                }
                if (this.cancelRequested)
                {
                    // The device LUT is left as reset and no results are shown.
                    this.calibrator.ResetLut();
                    foreach (Series series in this.chartLut.Series)
                    {
                        series.Points.Clear();
                    }
                    this.chartLut.Invalidate();
                    this.dataGridView1.Rows.Clear();
                }
                else
                {
                    // The string read below answers this request, or the reset when the run was
                    // cancelled.
                    this.calibrator.RequestStatus();
                    finished = true;
                }
                this.labelStatus.Text = this.calibrator.ReadString();
            }
            catch (Exception ex)
            {
                this.labelStatus.Text = statusBefore;
                MessageBox.Show(ex.Message, "Galdavio Calibrator", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            finally
            {
                if (colorimeter != null)
                {
                    // Dispose closes the colorimeter.
                    colorimeter.Dispose();
                }
                this.calibrator.Disconnect();
                this.SetRunning(false);
            }
            // Results are drawn only for a finished run, after the finally has closed both devices
            // and restored the controls.
            if (finished)
            {
                this.ShowResults(readings, lut, white, luminance);
            }
        }

        /// <summary>
        /// The grey levels of readings 15 to 20, in percent.
        /// </summary>
        private static readonly int[] GreyPercent = { 100, 80, 60, 40, 20, 10 };

        /// <summary>
        /// While a calibration runs only Cancel is at hand.
        /// </summary>
        private void SetRunning(bool running)
        {
            // Calibrate and Cancel share a position, so swapping their visibility replaces one
            // with the other in place.
            this.buttonCalibrate.Visible = !running;
            this.buttonCancel.Visible = running;
            this.buttonCancel.Enabled = running;
            this.buttonDetect.Enabled = !running;
            this.buttonResetDevice.Enabled = !running;
            this.colourTempComboBox.Enabled = !running;
            this.brightnessComboBox.Enabled = !running;
        }

        /// <summary>
        /// Opens the i1Display 3, or else the Spyder.
        /// </summary>
        private static DeviceBase OpenColorimeter()
        {
            // Each device that fails to start is disposed before the next one is tried, and the
            // start errors are replaced by a single DeviceError when both fail.
            DeviceBase colorimeter = new HandleDevice();
            try
            {
                colorimeter.Start();
            }
            catch (Exception)
            {
                colorimeter.Dispose();
                colorimeter = new ManagedDevice();
                try
                {
                    colorimeter.Start();
                }
                catch (Exception)
                {
                    colorimeter.Dispose();
                    throw new DeviceError("No colorimeter was found.\nPlease connect an i1Display 3 or a Spyder and try again");
                }
            }
            return colorimeter;
        }

        /// <summary>
        /// The three channel LUTs from readings 1 to 14, less the black of reading 4: the amounts
        /// g of the primaries that make the target white, scaled by the brightness rule to the
        /// white luminance, and LUT_c[i] = f^-1(g_c * (i/255)^2.2), f being the grey response
        /// normalised to 1.
        /// </summary>
        private static byte[][] BuildLuts(Reading[] readings, double[] white, bool matched, out double luminance)
        {
            // Columns are the red, green and blue primaries and rows their X, Y and Z, so this
            // matrix times an amount vector gives the XYZ of the mix.
            double[,] primaries = new double[3, 3];
            double[] response = new double[11];
            Reading black = readings[3];
            for (int channel = 0; channel < 3; channel++)
            {
                primaries[0, channel] = readings[channel].CoordinateX - black.CoordinateX;
                primaries[1, channel] = readings[channel].CoordinateY - black.CoordinateY;
                primaries[2, channel] = readings[channel].CoordinateZ - black.CoordinateZ;
            }
            for (int k = 0; k <= 10; k++)
            {
                // Dividing by the black-corrected Y of full white maps response[0] to 0 and
                // response[10] to 1.
                response[k] = (readings[3 + k].CoordinateY - black.CoordinateY) / (readings[13].CoordinateY - black.CoordinateY);
            }
            // The amounts are the fractions of each full primary that make the target white at Y =
            // 1; for D65 that white is X = 0.9505, Y = 1, Z = 1.0891.
            double[] amounts = Solve(primaries, WhiteXyz(white, 1));
            // 1 / largest amount is the brightest reachable white with no channel above full
            // drive. For amounts 0.004, 0.005 and 0.0045 this is 200: Native gives channel gains
            // 0.8, 1.0 and 0.9, while Matched caps at 80 and gives 0.32, 0.4 and 0.36.
            luminance = WhiteLuminance(1 / Math.Max(amounts[0], Math.Max(amounts[1], amounts[2])), matched);
            byte[][] lut = new byte[3][];
            for (int channel = 0; channel < 3; channel++)
            {
                lut[channel] = BuildLut(response, amounts[channel] * luminance);
            }
            return lut;
        }

        /// <summary>
        /// XYZ of the target white chromaticity at the luminance.
        /// </summary>
        private static double[] WhiteXyz(double[] white, double luminance)
        {
            // Converts xyY to XYZ: X = Y x / y and Z = Y (1 - x - y) / y.
            return new double[] { luminance * white[0] / white[1], luminance, luminance * (1 - white[0] - white[1]) / white[1] };
        }

        /// <summary>
        /// Native: the brightest white at the target colour; Matched: 80 cd/m2, the sRGB
        /// reference, or the native white where the display is dimmer.
        /// </summary>
        private static double WhiteLuminance(double native, bool matched)
        {
            return matched ? Math.Min(80, native) : native;
        }

        /// <summary>
        /// One channel's LUT: the drive level whose normalised response is amount * (i/255)^2.2,
        /// through a cubic spline of the drive levels the greys were sent at against
        /// response^(1/2.2), where the inverse is nearly straight, evaluated at
        /// amount^(1/2.2) * i/255; rounded and clamped to 0..255.
        /// </summary>
        private static unsafe byte[] BuildLut(double[] response, double amount)
        {
            byte[] lut = new byte[256];
            double* levels = stackalloc double[11];
            double* slope = stackalloc double[11];
            double* square = stackalloc double[11];
            double* cube = stackalloc double[11];
            int error = 0;
            int index = 0;
            for (int k = 0; k <= 10; k++)
            {
                // Rounds the same way as the patch levels, so k = 5 gives 127.5, rounded to 128.
                levels[k] = Math.Round(25.5 * k, MidpointRounding.AwayFromZero);
            }
            // Each knot is the response raised to 1/2.2; the array stays pinned while the native
            // spline routines read it.
            fixed (double* f = Array.ConvertAll(response, r => Math.Pow(r, 1 / 2.2)))
            {
                // levels are the values at the knots f, and the slope, square and cube buffers go
                // on to EvaluateSpline. A nonzero error aborts the run through the catch in
                // buttonCalibrate_Click.
                Module1.BuildCubicSpline(11, 0, 0, 0, 0, f, levels, slope, square, cube, &error);
                if (error != 0)
                {
                    throw new DeviceError("The grey readings do not rise with the grey level.\nPlease retry the calibration");
                }
                for (int i = 0; i < 256; i++)
                {
                    // The argument is the target response amount * (i/255)^2.2 raised to 1/2.2.
                    // For amount 1 and i = 255 it is 1, the full-white knot, giving level 255.
                    double level = Module1.EvaluateSpline(11, Math.Pow(amount, 1 / 2.2) * i / 255, f, levels, slope, square, cube, &index);
                    // A cubic spline can overshoot its knot values, so each value is clamped
                    // before the byte cast.
                    lut[i] = (byte)Math.Max(0, Math.Min(255, Math.Round(level, MidpointRounding.AwayFromZero)));
                }
            }
            return lut;
        }

        /// <summary>
        /// Solves m * x = v by Cramer's rule.
        /// </summary>
        private static double[] Solve(double[,] m, double[] v)
        {
            double[] x = new double[3];
            for (int column = 0; column < 3; column++)
            {
                double[,] replaced = (double[,])m.Clone();
                for (int row = 0; row < 3; row++)
                {
                    replaced[row, column] = v[row];
                }
                // This is double division, so a zero determinant yields infinite or NaN amounts
                // instead of an exception.
                x[column] = Determinant(replaced) / Determinant(m);
            }
            return x;
        }

        private static double Determinant(double[,] m)
        {
            return m[0, 0] * (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1]) - m[0, 1] * (m[1, 0] * m[2, 2] - m[1, 2] * m[2, 0]) + m[0, 2] * (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0]);
        }

        /// <summary>
        /// Plots the LUTs and lists readings 15 to 20 with their colour temperature and their dE
        /// against the target grey (the target white at the calibrated luminance), then shows the
        /// chart.
        /// </summary>
        private void ShowResults(Reading[] readings, byte[][] lut, double[] white, double luminance)
        {
            string[] names = { "Red", "Green", "Blue" };
            for (int channel = 0; channel < 3; channel++)
            {
                Series series = this.chartLut.Series[names[channel]];
                series.Points.Clear();
                for (int i = 0; i < 256; i++)
                {
                    series.Points.AddXY(i, lut[channel][i]);
                }
            }
            this.chartLut.Invalidate();
            // The Lab reference is the target white at the calibrated luminance, so a perfect 100
            // % grey has L* = 100 and a* = b* = 0.
            double[] whiteXyz = WhiteXyz(white, luminance);
            this.dataGridView1.Rows.Clear();
            for (int n = 0; n < GreyPercent.Length; n++)
            {
                // Readings 15 to 20 sit at indexes 14 to 19, in GreyPercent order.
                Reading reading = readings[14 + n];
                double sum = reading.CoordinateX + reading.CoordinateY + reading.CoordinateZ;
                double x = reading.CoordinateX / sum;
                double y = reading.CoordinateY / sum;
                // McCamy's formula.
                double m = (x - 0.3320) / (0.1858 - y);
                // For D65, x = 0.3127 and y = 0.3290 give m = -0.0193 / -0.1432 = 0.1348, and the
                // sum comes to about 6505 K.
                double temperature = 449 * m * m * m + 3525 * m * m + 6823.3 * m + 5520.33;
                // The target follows a 2.2 power curve, so 10 % gives 0.1^2.2 = 0.0063 of the
                // white.
                double level = Math.Pow(GreyPercent[n] / 100.0, 2.2);
                double[] measured = Lab(new double[] { reading.CoordinateX, reading.CoordinateY, reading.CoordinateZ }, whiteXyz);
                double[] target = Lab(new double[] { whiteXyz[0] * level, whiteXyz[1] * level, whiteXyz[2] * level }, whiteXyz);
                double dE = Math.Sqrt(Math.Pow(measured[0] - target[0], 2) + Math.Pow(measured[1] - target[1], 2) + Math.Pow(measured[2] - target[2], 2));
                int row = this.dataGridView1.Rows.Add(string.Format("{0:F0}K", temperature), string.Format("{0:F2}", dE));
                this.dataGridView1.Rows[row].HeaderCell.Value = GreyPercent[n] + "%";
            }
            // If the table was showing, toggling back makes new results always open on the chart.
            if (!this.chartShown)
            {
                this.buttonNextPrev_Click(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// CIE L*a*b* of xyz relative to the white.
        /// </summary>
        private static double[] Lab(double[] xyz, double[] white)
        {
            double[] f = new double[3];
            for (int n = 0; n < 3; n++)
            {
                double t = xyz[n] / white[n];
                // 216/24389 and 24389/27 are the CIE epsilon and kappa, and below epsilon the
                // linear branch applies. For example, t = 0.0063 gives f = (903.3 * 0.0063 + 16) /
                // 116 = 0.187 and L* = 5.7.
                f[n] = (t > 216.0 / 24389) ? Math.Pow(t, 1.0 / 3) : (24389.0 / 27 * t + 16) / 116;
            }
            return new double[] { 116 * f[1] - 16, 500 * (f[0] - f[1]), 200 * (f[1] - f[2]) };
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            // Only sets the flag; the loop in buttonCalibrate_Click stops before its next step.
            this.cancelRequested = true;
        }

        private void buttonNextPrev_Click(object sender, EventArgs e)
        {
            if (this.chartShown)
            {
                this.chartLut.Visible = false;
                this.labelGreyScale.Visible = true;
                this.dataGridView1.Visible = true;
                this.buttonNextPrev.Text = "<< Prev";
                this.chartShown = false;
            }
            else
            {
                this.chartLut.Visible = true;
                this.labelGreyScale.Visible = false;
                this.dataGridView1.Visible = false;
                this.buttonNextPrev.Text = "Next >>";
                this.chartShown = true;
            }
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            // Base handling runs first; the About dialog is modal and is disposed once it closes.
            if ((m.Msg == 0x112) && (((int) m.WParam) == 1))
            {
                Form aboutForm = new AboutForm();
                aboutForm.ShowDialog();
                aboutForm.Dispose();
            }
        }
    }
}

namespace SpectrumAnalyzerControl
{
	partial class StartupDialog
	{
		private System.ComponentModel.IContainer components = null;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		private void InitializeComponent()
		{
			this._chDevice = new System.Windows.Forms.ComboBox();
			this.label1 = new System.Windows.Forms.Label();
			this._pbMain = new System.Windows.Forms.ProgressBar();
			this.label2 = new System.Windows.Forms.Label();
			this._chLocalDevices = new System.Windows.Forms.ComboBox();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this._buttonPanel = new ControlPanel();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
			this.SuspendLayout();
			// 
			// _chDevice
			// 
			this._chDevice.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
			| System.Windows.Forms.AnchorStyles.Right)));
			this._chDevice.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this._chDevice.Enabled = false;
			this._chDevice.FormattingEnabled = true;
			this._chDevice.Location = new System.Drawing.Point(12, 45);
			this._chDevice.Name = "_chDevice";
			this._chDevice.Size = new System.Drawing.Size(657, 28);
			this._chDevice.TabIndex = 1;
			this._chDevice.SelectedIndexChanged += new System.EventHandler(this._chDevice_SelectedIndexChanged);
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.ForeColor = System.Drawing.Color.White;
			this.label1.Location = new System.Drawing.Point(236, 15);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(226, 20);
			this.label1.TabIndex = 2;
			this.label1.Text = AppRes.DeviceName + " Device ";
			// 
			// _pbMain
			// 
			this._pbMain.Location = new System.Drawing.Point(13, 151);
			this._pbMain.Name = "_pbMain";
			this._pbMain.Size = new System.Drawing.Size(656, 23);
			this._pbMain.TabIndex = 3;
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.ForeColor = System.Drawing.Color.White;
			this.label2.Location = new System.Drawing.Point(250, 83);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(190, 20);
			this.label2.TabIndex = 5;
			this.label2.Text = "Local Spectrum Cache";
			// 
			// _chLocalDevices
			// 
			this._chLocalDevices.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
			| System.Windows.Forms.AnchorStyles.Right)));
			this._chLocalDevices.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this._chLocalDevices.Enabled = false;
			this._chLocalDevices.FormattingEnabled = true;
			this._chLocalDevices.Location = new System.Drawing.Point(12, 113);
			this._chLocalDevices.Name = "_chLocalDevices";
			this._chLocalDevices.Size = new System.Drawing.Size(657, 28);
			this._chLocalDevices.TabIndex = 4;
			// 
			// pictureBox1
			// 
			this.pictureBox1.Image = AppRes.CompanyLogo;
			this.pictureBox1.InitialImage = AppRes.CompanyLogo;
			this.pictureBox1.Location = new System.Drawing.Point(617, 230);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(52, 51);
			this.pictureBox1.TabIndex = 6;
			this.pictureBox1.TabStop = false;
			// 
			// _buttonPanel
			// 
			this._buttonPanel.Location = new System.Drawing.Point(72, 194);
			this._buttonPanel.Margin = new System.Windows.Forms.Padding(5);
			this._buttonPanel.Name = "_buttonPanel";
			this._buttonPanel.Size = new System.Drawing.Size(537, 79);
			this._buttonPanel.TabIndex = 0;
			// 
			// StartupDialog
			// 
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
			this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(30)))), ((int)(((byte)(30)))), ((int)(((byte)(30)))));
			this.ClientSize = new System.Drawing.Size(681, 293);
			this.Controls.Add(this.pictureBox1);
			this.Controls.Add(this.label2);
			this.Controls.Add(this._chLocalDevices);
			this.Controls.Add(this._pbMain);
			this.Controls.Add(this.label1);
			this.Controls.Add(this._chDevice);
			this.Controls.Add(this._buttonPanel);
			this.DoubleBuffered = true;
			this.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(186)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
			this.Icon = AppRes.AppIcon;
			this.KeyPreview = true;
			this.Margin = new System.Windows.Forms.Padding(5);
			this.MaximizeBox = false;
			this.Name = "StartupDialog";
			this.Text = AppRes.AppName;
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.StartupDialog_FormClosing);
			this.Load += new System.EventHandler(this.StartupDialog_Load);
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion

		private ControlPanel _buttonPanel;
		private System.Windows.Forms.ComboBox _chDevice;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.ProgressBar _pbMain;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.ComboBox _chLocalDevices;
		private System.Windows.Forms.PictureBox pictureBox1;
	}
}

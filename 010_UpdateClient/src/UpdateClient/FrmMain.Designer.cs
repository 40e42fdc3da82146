namespace UpdateClient
{
  partial class FrmMain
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

    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      this.panelTop = new System.Windows.Forms.Panel();
      this.picStatus = new System.Windows.Forms.PictureBox();
      this.lblTitle = new System.Windows.Forms.Label();
      this.lblStatus = new System.Windows.Forms.Label();
      this.progressBar = new System.Windows.Forms.ProgressBar();
      this.panelBottom = new System.Windows.Forms.Panel();
      this.btnCancel = new System.Windows.Forms.Button();
      this.tmrProgress = new System.Windows.Forms.Timer(this.components);
      this.panelTop.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.picStatus)).BeginInit();
      this.panelBottom.SuspendLayout();
      this.SuspendLayout();
      // 
      // panelTop
      // 
      this.panelTop.BackColor = System.Drawing.Color.White;
      this.panelTop.Controls.Add(this.picStatus);
      this.panelTop.Controls.Add(this.lblTitle);
      this.panelTop.Controls.Add(this.lblStatus);
      this.panelTop.Dock = System.Windows.Forms.DockStyle.Top;
      this.panelTop.Location = new System.Drawing.Point(0, 0);
      this.panelTop.Name = "panelTop";
      this.panelTop.Size = new System.Drawing.Size(484, 96);
      this.panelTop.TabIndex = 0;
      // 
      // picStatus
      // 
      this.picStatus.Location = new System.Drawing.Point(16, 16);
      this.picStatus.Name = "picStatus";
      this.picStatus.Size = new System.Drawing.Size(48, 48);
      this.picStatus.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
      this.picStatus.TabIndex = 0;
      this.picStatus.TabStop = false;
      // 
      // lblTitle
      // 
      this.lblTitle.AutoSize = true;
      this.lblTitle.Font = new System.Drawing.Font(System.Drawing.SystemFonts.DefaultFont, System.Drawing.FontStyle.Bold);
      this.lblTitle.Location = new System.Drawing.Point(80, 16);
      this.lblTitle.Name = "lblTitle";
      this.lblTitle.TabIndex = 1;
      this.lblTitle.Text = "Atualização do LanlaRia";
      // 
      // lblStatus
      // 
      this.lblStatus.Location = new System.Drawing.Point(80, 40);
      this.lblStatus.Name = "lblStatus";
      this.lblStatus.Size = new System.Drawing.Size(392, 52);
      this.lblStatus.TabIndex = 2;
      this.lblStatus.Text = "Preparando...";
      // 
      // progressBar
      // 
      this.progressBar.Location = new System.Drawing.Point(16, 112);
      this.progressBar.Maximum = 100;
      this.progressBar.Name = "progressBar";
      this.progressBar.Size = new System.Drawing.Size(452, 20);
      this.progressBar.TabIndex = 1;
      // 
      // panelBottom
      // 
      this.panelBottom.Controls.Add(this.btnCancel);
      this.panelBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
      this.panelBottom.Location = new System.Drawing.Point(0, 148);
      this.panelBottom.Name = "panelBottom";
      this.panelBottom.Size = new System.Drawing.Size(484, 44);
      this.panelBottom.TabIndex = 2;
      this.panelBottom.Paint += new System.Windows.Forms.PaintEventHandler(this.Panels_Paint);
      // 
      // btnCancel
      // 
      this.btnCancel.Location = new System.Drawing.Point(380, 10);
      this.btnCancel.Name = "btnCancel";
      this.btnCancel.Size = new System.Drawing.Size(88, 26);
      this.btnCancel.TabIndex = 0;
      this.btnCancel.Text = "Cancelar";
      this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
      // 
      // tmrProgress
      // 
      this.tmrProgress.Interval = 200;
      this.tmrProgress.Tick += new System.EventHandler(this.tmrProgress_Tick);
      // 
      // FrmMain
      // 
      this.ClientSize = new System.Drawing.Size(484, 192);
      this.Controls.Add(this.progressBar);
      this.Controls.Add(this.panelBottom);
      this.Controls.Add(this.panelTop);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "FrmMain";
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
      this.Text = "Atualização";
      this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FrmMain_FormClosing);
      this.Shown += new System.EventHandler(this.FrmMain_Shown);
      this.panelTop.ResumeLayout(false);
      this.panelTop.PerformLayout();
      ((System.ComponentModel.ISupportInitialize)(this.picStatus)).EndInit();
      this.panelBottom.ResumeLayout(false);
      this.ResumeLayout(false);
    }

    private System.Windows.Forms.Panel panelTop;
    private System.Windows.Forms.PictureBox picStatus;
    private System.Windows.Forms.Label lblTitle;
    private System.Windows.Forms.Label lblStatus;
    private System.Windows.Forms.ProgressBar progressBar;
    private System.Windows.Forms.Panel panelBottom;
    private System.Windows.Forms.Button btnCancel;
    private System.Windows.Forms.Timer tmrProgress;
  }
}

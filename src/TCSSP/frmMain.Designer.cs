namespace TCSSP
{
	partial class frmMain
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.txtTerms = new System.Windows.Forms.TextBox();
			this.chkAccept = new System.Windows.Forms.CheckBox();
			this.chkCustom = new System.Windows.Forms.CheckBox();
			this.txtConnectionString = new System.Windows.Forms.TextBox();
			this.btnInstall = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// txtTerms
			// 
			this.txtTerms.Location = new System.Drawing.Point(12, 12);
			this.txtTerms.Multiline = true;
			this.txtTerms.Name = "txtTerms";
			this.txtTerms.ReadOnly = true;
			this.txtTerms.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.txtTerms.Size = new System.Drawing.Size(460, 250);
			this.txtTerms.TabIndex = 0;
			this.txtTerms.TabStop = false;
			// 
			// chkAccept
			// 
			this.chkAccept.Location = new System.Drawing.Point(12, 270);
			this.chkAccept.Name = "chkAccept";
			this.chkAccept.Size = new System.Drawing.Size(460, 24);
			this.chkAccept.TabIndex = 1;
			this.chkAccept.Text = "I accept the terms";
			this.chkAccept.CheckedChanged += new System.EventHandler(this.chkAccept_CheckedChanged);
			// 
			// chkCustom
			// 
			this.chkCustom.Location = new System.Drawing.Point(12, 300);
			this.chkCustom.Name = "chkCustom";
			this.chkCustom.Size = new System.Drawing.Size(460, 24);
			this.chkCustom.TabIndex = 2;
			this.chkCustom.Text = "Use custom server connection";
			// 
			// txtConnectionString
			// 
			this.txtConnectionString.Location = new System.Drawing.Point(12, 330);
			this.txtConnectionString.Name = "txtConnectionString";
			this.txtConnectionString.Size = new System.Drawing.Size(460, 20);
			this.txtConnectionString.TabIndex = 3;
			// 
			// btnInstall
			// 
			this.btnInstall.Enabled = false;
			this.btnInstall.Location = new System.Drawing.Point(397, 362);
			this.btnInstall.Name = "btnInstall";
			this.btnInstall.Size = new System.Drawing.Size(75, 23);
			this.btnInstall.TabIndex = 4;
			this.btnInstall.Text = "Install";
			this.btnInstall.Click += new System.EventHandler(this.btnInstall_Click);
			// 
			// frmMain
			// 
			this.ClientSize = new System.Drawing.Size(484, 397);
			this.Controls.Add(this.txtTerms);
			this.Controls.Add(this.chkAccept);
			this.Controls.Add(this.chkCustom);
			this.Controls.Add(this.txtConnectionString);
			this.Controls.Add(this.btnInstall);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.Name = "frmMain";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "TCSS 2025.0 Service Pack";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion

		private System.Windows.Forms.TextBox txtTerms;
		private System.Windows.Forms.CheckBox chkAccept;
		private System.Windows.Forms.CheckBox chkCustom;
		private System.Windows.Forms.TextBox txtConnectionString;
		private System.Windows.Forms.Button btnInstall;
	}
}

using System;
using System.Windows.Forms;
using TCSSP.Properties;

namespace TCSSP
{
	/// <summary>
	/// The main window: shows the terms and, once they are accepted, installs the pack.
	/// </summary>
	public partial class frmMain : Form
	{
		public frmMain()
		{
			InitializeComponent();
			txtTerms.Text = Resources.TermAndConditions.Replace("\n", Environment.NewLine);
		}

		private void chkAccept_CheckedChanged(object sender, EventArgs e)
		{
			btnInstall.Enabled = chkAccept.Checked;
		}

		private void btnInstall_Click(object sender, EventArgs e)
		{
			try
			{
				if (new TCSSInstaller().Install(chkCustom.Checked, txtConnectionString.Text))
				{
					MessageBox.Show("The service pack is installed.");
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message);
			}
		}
	}
}

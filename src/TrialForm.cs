using System;
using System.Windows.Forms;

namespace LicenseNS
{
	public class TrialForm : Form
	{
		//Set by a program that runs as a trial; also picks the registry key prefix
		public static Boolean ISTRIAL = false;

		public TrialForm (string softwareName)
		{
			Label label = new Label ();
			label.Text = softwareName + " runs as a trial version.";
			label.AutoSize = true;
			label.Location = new System.Drawing.Point (12, 15);

			Button ok = new Button ();
			ok.Text = "OK";
			ok.DialogResult = DialogResult.OK;
			ok.Location = new System.Drawing.Point (12, 45);

			this.Text = softwareName;
			this.ClientSize = new System.Drawing.Size (300, 80);
			this.Controls.Add (label);
			this.Controls.Add (ok);
			this.AcceptButton = ok;
		}

		public static Boolean ShowTrialForm()
		{
			return ISTRIAL;
		}
	}
}

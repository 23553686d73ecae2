/*
 * Builds a fixed-size About dialog entirely in code: the program image on the left, the name in
 * bold and the version beside it, and an OK button that closes it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SensorConfig
{
	/// <summary>
	/// The program's name, version and image.
	/// </summary>
	internal class AboutForm : Form
	{
		public AboutForm()
		{
			Text = "About " + Globals.AppName;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterParent;
			MinimizeBox = false;
			MaximizeBox = false;
			ShowInTaskbar = false;
			ClientSize = new Size(320, 110);

			PictureBox picture = new PictureBox();
			picture.Image = Properties.Resources.ImageSensorConfig;
			picture.SizeMode = PictureBoxSizeMode.Zoom;
			picture.Location = new Point(12, 12);
			picture.Size = new Size(32, 32);

			Label name = new Label();
			name.AutoSize = true;
			// The bold font is made from the form's own font, so the name keeps the dialog's font
			// family and size.
			name.Font = new Font(Font, FontStyle.Bold);
			name.Location = new Point(56, 12);
			name.Text = Globals.AppName;

			Label version = new Label();
			version.AutoSize = true;
			version.Location = new Point(56, 36);
			version.Text = "Version " + Globals.AppVersionString + Globals.AppVersionPostfix;

			Button ok = new Button();
			ok.Text = "OK";
			// Closes a ShowDialog call with OK; as AcceptButton and CancelButton it also answers
			// Enter and Escape.
			ok.DialogResult = DialogResult.OK;
			ok.Location = new Point(233, 75);

			Controls.Add(picture);
			Controls.Add(name);
			Controls.Add(version);
			Controls.Add(ok);
			AcceptButton = ok;
			CancelButton = ok;
		}
	}
}

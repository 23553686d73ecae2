using System;
using System.Drawing;
using System.Windows.Forms;

namespace SensorConfig
{
	/// <summary>
	/// Shows an exception: the title, its message and, when asked, the details (type, stack trace,
	/// inner exceptions). ShowDialog runs its own message loop, so it works on the UI thread, on a
	/// worker thread and before any other window exists.
	/// </summary>
	internal class ExceptionForm : Form
	{
		private ExceptionForm(string title, Exception exception, bool showDetails)
		{
			Text = title;
			StartPosition = FormStartPosition.CenterScreen;
			MinimizeBox = false;
			ClientSize = new Size(560, showDetails ? 340 : 110);

			// The exception may be null when the ExceptionObject is not an Exception.
			Label message = new Label();
			message.Dock = DockStyle.Top;
			message.Height = 60;
			message.Padding = new Padding(8);
			message.Text = (exception != null) ? exception.Message : "No exception information is available.";

			TextBox details = new TextBox();
			details.Dock = DockStyle.Fill;
			details.Multiline = true;
			details.ReadOnly = true;
			details.WordWrap = false;
			details.ScrollBars = ScrollBars.Both;
			details.Visible = showDetails;
			details.Text = (exception != null) ? exception.ToString().Replace("\r\n", "\n").Replace("\n", "\r\n") : String.Empty;

			Button ok = new Button();
			ok.Text = "OK";
			ok.DialogResult = DialogResult.OK;
			ok.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			ok.Location = new Point(ClientSize.Width - 88, 6);

			Panel buttons = new Panel();
			buttons.Dock = DockStyle.Bottom;
			buttons.Size = new Size(ClientSize.Width, 36);
			buttons.Controls.Add(ok);

			// Docking goes from the last added control to the first, so the filling box comes first.
			Controls.Add(details);
			Controls.Add(buttons);
			Controls.Add(message);
			AcceptButton = ok;
			CancelButton = ok;
			ActiveControl = ok;
		}

		public static void Show(IWin32Window owner, string title, Exception exception, bool showDetails)
		{
			using (ExceptionForm form = new ExceptionForm(title, exception, showDetails))
			{
				form.ShowDialog(owner);
			}
		}
	}
}

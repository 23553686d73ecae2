using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace SensorConfig
{
	/// <summary>
	/// Shows the text of an HTML file (tags removed, entities decoded), so it reads the same with
	/// or without a browser engine. A file that cannot be read shows the error instead.
	/// </summary>
	internal class HtmlViewerForm : Form
	{
		private HtmlViewerForm(string title, string htmlFileName)
		{
			Text = title;
			StartPosition = FormStartPosition.CenterParent;
			ShowInTaskbar = false;
			ClientSize = new Size(600, 450);

			RichTextBox text = new RichTextBox();
			text.Dock = DockStyle.Fill;
			text.ReadOnly = true;
			text.BackColor = SystemColors.Window;
			try
			{
				string html = File.ReadAllText(htmlFileName);
				html = Regex.Replace(html, "<head.*?</head>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
				text.Text = WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", "")).Trim();
			}
			catch (Exception exc)
			{
				text.Text = exc.Message;
			}
			Controls.Add(text);
		}

		public static void Show(IWin32Window owner, string title, string htmlFileName)
		{
			using (HtmlViewerForm form = new HtmlViewerForm(title, htmlFileName))
			{
				form.ShowDialog(owner);
			}
		}
	}
}

using System.Windows.Forms;

namespace Observer
{
	/// <summary>
	/// Shown while an unlisted page is checked against the allowed sites.
	/// </summary>
	public class InfoForm : Form
	{
		public InfoForm()
		{
			Text = "Observer";
			Width = 420;
			Height = 120;
			StartPosition = FormStartPosition.CenterScreen;
			Controls.Add(new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter, Text = "Checking this page against the allowed sites..." });
			CreateHandle();
		}
	}
}

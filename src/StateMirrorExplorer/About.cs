/*
 * Shows a fixed-size dialog with the executing assembly's version; OK, Enter and Escape all close
 * it with DialogResult.OK.
 */
namespace StateMirror
{
	using System.Drawing;
	using System.Reflection;
	using System.Windows.Forms;

	/// <summary>
	/// About box: the program's name and version.
	/// </summary>
	public class About : Form
	{
		private Label _lblName;
		private Button _btnOK;

		public About()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			_lblName = new Label();
			_btnOK = new Button();
			SuspendLayout();
			_lblName.Location = new Point(12, 12);
			_lblName.Size = new Size(268, 40);
			_lblName.Text = "StateMirror Explorer\nVersion " + Assembly.GetExecutingAssembly().GetName().Version;
			_btnOK.DialogResult = DialogResult.OK;
			_btnOK.Location = new Point(205, 60);
			_btnOK.Text = "OK";
			AcceptButton = _btnOK;
			CancelButton = _btnOK;
			ClientSize = new Size(292, 95);
			Controls.AddRange(new Control[] { _lblName, _btnOK });
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			Text = "About StateMirror Explorer";
			ResumeLayout(false);
		}
	}
}

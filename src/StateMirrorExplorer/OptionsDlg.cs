/*
 * Edits three whole-second settings of the ExplorerForm that owns it: the refresh interval and the
 * dead server and client timeouts. On Load it reads the owner's millisecond values into the spin
 * boxes. OK writes them back times 1000, then closes with DialogResult.OK. Cancel closes without
 * writing anything. Help opens a topic in a compiled help file.
 */
namespace StateMirror
{
	using System;
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;

	public class OptionsDlg : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button _btnOk;
		private System.Windows.Forms.Button _btnCancel;
		private System.Windows.Forms.Label _lblDeadServerTimeout;
		private System.Windows.Forms.Label _lblDeadClientTimeout;
		private System.Windows.Forms.Label _lblRefreshInterval;
		private System.Windows.Forms.Button _btnHelp;
		private System.Windows.Forms.NumericUpDown _numDeadServerTimeout;
		private System.Windows.Forms.NumericUpDown _numDeadClientTimeout;
		private System.Windows.Forms.NumericUpDown _numRefreshInterval;
		private System.ComponentModel.Container components = null;

		public OptionsDlg()
		{
			InitializeComponent();
		}

		protected override void Dispose( bool disposing )
		{
			// The container is disposed only when disposing is true, not on the finalizer path.
			if ( disposing )
				if ( components != null )
					components.Dispose();

			base.Dispose( disposing );
		}

		/// <summary>
		/// Every spin box is limited to 1–999999 seconds, so the OK handler's product stays inside
		/// int range (999999 × 1000 = 999999000). Cancel and Help skip validation so they still
		/// work while a box holds bad input.
		/// </summary>
		private void InitializeComponent()
		{
			_btnOk = new System.Windows.Forms.Button();
			_btnCancel = new System.Windows.Forms.Button();
			_lblDeadServerTimeout = new System.Windows.Forms.Label();
			_lblDeadClientTimeout = new System.Windows.Forms.Label();
			_lblRefreshInterval = new System.Windows.Forms.Label();
			_btnHelp = new System.Windows.Forms.Button();
			_numDeadServerTimeout = new System.Windows.Forms.NumericUpDown();
			_numDeadClientTimeout = new System.Windows.Forms.NumericUpDown();
			_numRefreshInterval = new System.Windows.Forms.NumericUpDown();
			((System.ComponentModel.ISupportInitialize)(_numDeadServerTimeout)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(_numDeadClientTimeout)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(_numRefreshInterval)).BeginInit();
			this.SuspendLayout();
			// 
			// _btnOk
			// 
			this._btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
			this._btnOk.Location = new System.Drawing.Point(16, 96);
			this._btnOk.Name = "_btnOk";
			this._btnOk.Size = new System.Drawing.Size(75, 23);
			this._btnOk.TabIndex = 6;
			this._btnOk.Text = "OK";
			this._btnOk.Click += new System.EventHandler(this._btnOk_Click);
			// 
			// _btnCancel
			// 
			this._btnCancel.CausesValidation = false;
			this._btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this._btnCancel.Location = new System.Drawing.Point(96, 96);
			this._btnCancel.Name = "_btnCancel";
			this._btnCancel.Size = new System.Drawing.Size(75, 23);
			this._btnCancel.TabIndex = 7;
			this._btnCancel.Text = "Cancel";
			// 
			// _lblDeadServerTimeout
			// 
			this._lblDeadServerTimeout.Location = new System.Drawing.Point(16, 11);
			this._lblDeadServerTimeout.Name = "_lblDeadServerTimeout";
			this._lblDeadServerTimeout.Size = new System.Drawing.Size(154, 16);
			this._lblDeadServerTimeout.TabIndex = 0;
			this._lblDeadServerTimeout.Text = "&Dead server timeout (sec):";
			// 
			// _lblDeadClientTimeout
			// 
			this._lblDeadClientTimeout.Location = new System.Drawing.Point(16, 35);
			this._lblDeadClientTimeout.Name = "_lblDeadClientTimeout";
			this._lblDeadClientTimeout.Size = new System.Drawing.Size(154, 16);
			this._lblDeadClientTimeout.TabIndex = 2;
			this._lblDeadClientTimeout.Text = "Dead &client timeout (sec):";
			// 
			// _lblRefreshInterval
			// 
			this._lblRefreshInterval.Location = new System.Drawing.Point(16, 67);
			this._lblRefreshInterval.Name = "_lblRefreshInterval";
			this._lblRefreshInterval.Size = new System.Drawing.Size(154, 16);
			this._lblRefreshInterval.TabIndex = 4;
			this._lblRefreshInterval.Text = "&Refresh interval (sec):";
			// 
			// _btnHelp
			// 
			this._btnHelp.CausesValidation = false;
			this._btnHelp.Location = new System.Drawing.Point(176, 96);
			this._btnHelp.Name = "_btnHelp";
			this._btnHelp.Size = new System.Drawing.Size(75, 23);
			this._btnHelp.TabIndex = 8;
			this._btnHelp.Text = "Help";
			this._btnHelp.Click += new System.EventHandler(this._btnHelp_Click);
			// 
			// _numDeadServerTimeout
			// 
			this._numDeadServerTimeout.Location = new System.Drawing.Point(176, 8);
			this._numDeadServerTimeout.Maximum = new System.Decimal(new int[] {
			999999,
			0,
			0,
			0});
			this._numDeadServerTimeout.Minimum = new System.Decimal(new int[] {
			1,
			0,
			0,
			0});
			this._numDeadServerTimeout.Name = "_numDeadServerTimeout";
			this._numDeadServerTimeout.Size = new System.Drawing.Size(72, 21);
			this._numDeadServerTimeout.TabIndex = 1;
			this._numDeadServerTimeout.Value = new System.Decimal(new int[] {
			1,
			0,
			0,
			0});
			// 
			// _numDeadClientTimeout
			// 
			this._numDeadClientTimeout.Location = new System.Drawing.Point(176, 32);
			this._numDeadClientTimeout.Maximum = new System.Decimal(new int[] {
			999999,
			0,
			0,
			0});
			this._numDeadClientTimeout.Minimum = new System.Decimal(new int[] {
			1,
			0,
			0,
			0});
			this._numDeadClientTimeout.Name = "_numDeadClientTimeout";
			this._numDeadClientTimeout.Size = new System.Drawing.Size(72, 21);
			this._numDeadClientTimeout.TabIndex = 3;
			this._numDeadClientTimeout.Value = new System.Decimal(new int[] {
			1,
			0,
			0,
			0});
			// 
			// _numRefreshInterval
			// 
			this._numRefreshInterval.Location = new System.Drawing.Point(176, 64);
			this._numRefreshInterval.Maximum = new System.Decimal(new int[] {
			999999,
			0,
			0,
			0});
			this._numRefreshInterval.Minimum = new System.Decimal(new int[] {
			1,
			0,
			0,
			0});
			this._numRefreshInterval.Name = "_numRefreshInterval";
			this._numRefreshInterval.Size = new System.Drawing.Size(72, 21);
			this._numRefreshInterval.TabIndex = 5;
			this._numRefreshInterval.Value = new System.Decimal(new int[] {
			1,
			0,
			0,
			0});
			// 
			// OptionsDlg
			// 
			this.AcceptButton = this._btnOk;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this._btnCancel;
			this.ClientSize = new System.Drawing.Size(264, 127);
			this.ControlBox = false;
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
			this._numRefreshInterval,
			this._numDeadClientTimeout,
			this._numDeadServerTimeout,
			this._btnHelp,
			this._lblRefreshInterval,
			this._lblDeadClientTimeout,
			this._lblDeadServerTimeout,
			this._btnCancel,
			this._btnOk});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "OptionsDlg";
			this.ShowInTaskbar = false;
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Options";
			this.Load += new System.EventHandler(this.OptionsDlg_Load);
			((System.ComponentModel.ISupportInitialize)(_numDeadServerTimeout)).EndInit();
			((System.ComponentModel.ISupportInitialize)(_numDeadClientTimeout)).EndInit();
			((System.ComponentModel.ISupportInitialize)(_numRefreshInterval)).EndInit();
			this.ResumeLayout(false);

		}

		private void OptionsDlg_Load(object sender, System.EventArgs e)
		{
			// Owner must be the ExplorerForm that opened this dialog, or the cast throws.
			ExplorerForm f = (ExplorerForm)Owner;
			// The owner keeps milliseconds and the boxes show whole seconds. Integer division
			// truncates (2500 ms shows as 2), and anything under 1000 shows as 1 because a Value
			// below Minimum would throw.
			_numRefreshInterval.Value = f.RefreshInterval>=1000 ? f.RefreshInterval/1000 : 1;
			_numDeadServerTimeout.Value = f.TreeView.DeadServerTimeout>=1000 ? f.TreeView.DeadServerTimeout/1000 : 1;
			_numDeadClientTimeout.Value = f.TreeView.DeadClientTimeout>=1000 ? f.TreeView.DeadClientTimeout/1000 : 1;
		}

		private void _btnOk_Click(object sender, System.EventArgs e)
		{
			ExplorerForm f = (ExplorerForm)Owner;
			// Converts seconds back to milliseconds, e.g. 30 becomes 30000.
			f.RefreshInterval = ((int)_numRefreshInterval.Value)*1000;
			f.TreeView.DeadServerTimeout = ((int)_numDeadServerTimeout.Value)*1000;
			f.TreeView.DeadClientTimeout = ((int)_numDeadClientTimeout.Value)*1000;
		}

		private void _btnHelp_Click(object sender, System.EventArgs e)
		{
			Help.ShowHelp(this, @"StateMirror.chm", HelpNavigator.Topic, @"Content\Components\ExplorerOptions.html");
		}
	}
}

/*
 * A modal dialog that loads one remote machine's settings from its registry, lets the user edit
 * them, and writes them back. The caller sets the settings type, machine and credentials, then
 * shows the form. Load links each tree node to a panel, stacks the panels in one spot, removes the
 * branch that does not apply and selects a node. That selection raises AfterSelect, which shows
 * the matching panel; ReadSettings then fills the controls. Times are kept in milliseconds in the
 * registry and shown in seconds. OK runs WriteSettings, which converts back, writes every value
 * and writes the trigger key last.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;
using System.ComponentModel;

namespace StateMirror
{
	/// <summary>
	/// Dialog that edits one remote machine's settings in the registry. Only the State Server or
	/// the Web Server branch is shown and saved, chosen by SettingsType; the trace level is common
	/// to both.
	/// </summary>
	public class SettingsServerDlg : Form
	{
		private const          string  _messageErrorReadWriteKeyRemote = "Cannot {0} registry on remote machine {1}. Reason: {2}";

		/// <summary>
		/// The registry holds intervals in milliseconds and the dialog shows whole seconds.
		/// </summary>
		private const          int     MS_IN_SEC = 1000;

		/// <summary>
		/// Height kept below the tree for the separator and buttons once the panels are stacked.
		/// </summary>
		private const          int     BUTTON_PANEL_HEIGHT = 70;

						       /// <summary>
						       /// Picks the registry branch that Load keeps, ReadSettings reads and
						       /// WriteSettings writes. Any value other than StateServer or
						       /// WebServer touches only the trace level (and, on save, the
						       /// trigger).
						       /// </summary>
						       SettingsType _settingsType;

					           /// <summary>
					           /// Passed to every RegistryHelper call and shown in the title bar.
					           /// </summary>
					           string  _remoteMachine;

					           /// <summary>
					           /// This login and the password below are passed unchanged to
					           /// RegistryHelper. The form itself never checks them.
					           /// </summary>
					           string  _remoteLogin;

					           string  _remotePassword;

		private Button _btnHelp;
		private Button _btnCancel;
		private Button _btnOk;
		private NumericUpDown _numServerHeartbeatRate;
		private Label _lblServerHeartbeatRate;
		private NumericUpDown _numDeadClientTimeout;
		private Label _lblDeadClientTimeout;
		private NumericUpDown _numDeadServerTimeout;
		private Label _lblDeadServerTimeout;
		/// <summary>
		/// Load stores each node's panel in its Tag, and AfterSelect uses those tags to pick the
		/// visible panel.
		/// </summary>
		private TreeView tvSettings;
		private Label _lblTraceLevel;
		private ComboBox cbTraceLevel;
		private Panel pnlStateServerSettings;
		private Panel pnlConnectionSettings;
		private Label _lblRefreshServerInfoRate;
		private NumericUpDown _numRefreshServerInfoRate;
		private Label _lblClientHearbeatRate;
		private NumericUpDown _numClientHearbeatRate;
		private Panel pnlTraceSettings; 
		private Panel pnlMiscellaneousSettings;
		private Panel pnlCachingSettings;
		private Label _lblCachedObjectCopies;
		private NumericUpDown _numCachedObjectCopies;
		private CheckBox _cbxSkipSavingIdenticalItems;
		/// <summary>
		/// Two pixels tall and anchored to the bottom, so it draws a separator line that moves up
		/// with the buttons when Load shrinks the form.
		/// </summary>
		private GroupBox groupBox1;
		private CheckBox _cbxUpdateLocalCacheOnGet;
		private Label _lblLocalCacheCleanupInterval;
		private NumericUpDown _numLocalCacheCleanupInterval;
		private Label _lblMaximumLifetimeInLocalCache;
		private Label _lblLocalCacheCapacity;
		private NumericUpDown _numMaximumLifetimeInLocalCache;
		private NumericUpDown _numLocalCacheCapacity;
		private CheckBox _cbxUseLocalCache;
		private GroupBox _grpLocalCache;
		private CheckBox _cbxCompressItems;
		private CheckBox _cbxTriggerSessionEnd;
		/// <summary>
		/// Set SettingsType and the remote properties before showing the form, because Load reads
		/// them.
		/// </summary>
		public	 SettingsType SettingsType
		{
			get
			{
				return _settingsType;
			}
			set
			{
				_settingsType = value;
			}
		}

		public	 string RemoteMachine
		{
			get
			{
				return _remoteMachine;
			}
			set
			{
				_remoteMachine = value;
			}
		}

		public	 string RemoteLogin
		{
			get
			{
				return _remoteLogin;
			}
			set
			{
				_remoteLogin = value;
			}
		}

		public	 string RemotePassword
		{
			get
			{
				return _remotePassword;
			}
			set
			{
				_remotePassword = value;
			}
		}

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Only builds the controls. The registry is not read until Load, so the properties can be
        /// set between construction and showing.
        /// </summary>
        public SettingsServerDlg()
		{
			InitializeComponent();
        }

		#region Events handlers

		/// <summary>
		/// Builds a topic path inside the compiled help file from the settings type, so each branch
		/// opens its own page.
		/// </summary>
		private void _btnHelp_Click(object sender, EventArgs e)
		{
			string contentFile = string.Empty;
			if (_settingsType == SettingsType.StateServer)
			{
				contentFile = "ExplorerServerSettings.html";
			}
			else if (_settingsType == SettingsType.WebServer)
			{
				contentFile = "ExplorerClientSettings.html";
			}

			Help.ShowHelp(this, "StateMirror.chm", HelpNavigator.Topic, "Content\\Components\\" + contentFile);
		}

		/// <summary>
		/// Tags are looked up by node name, so they must be set before any branch is removed.
		/// </summary>
		private void SettingsServerDlg_Load(object sender, EventArgs e)
		{
			// Expanding before the branch is removed means the Client Settings children are
			// visible whenever that branch is kept.
			tvSettings.ExpandAll();
			tvSettings.Nodes["StateServerSettings"].Tag = pnlStateServerSettings;
			tvSettings.Nodes["ClientSettings"].Tag = pnlConnectionSettings;
			tvSettings.Nodes["ClientSettings"].Nodes["ConnectionSettings"].Tag = 
				pnlConnectionSettings;
			tvSettings.Nodes["ClientSettings"].Nodes["CachingSettings"].Tag = pnlCachingSettings;
			tvSettings.Nodes["ClientSettings"].Nodes["MiscellaneousSettings"].Tag = 
				pnlMiscellaneousSettings;
			// The trace node is never removed, so its panel can be reached in both modes.
			tvSettings.Nodes["TraceSettings"].Tag = pnlTraceSettings;

			// The designer places the panels apart, so every top-level panel is moved onto the
			// first one's spot. Only one is visible at a time.
			foreach (Control control in Controls)
			{
				// Only direct children of the form are moved. The group boxes are not Panels, and
				// the separator stays anchored above the buttons.
				if (control is Panel)
				{
					(control as Panel).Top = pnlStateServerSettings.Top;
					(control as Panel).Left = pnlStateServerSettings.Left;
				}
			}

			// Setting SelectedNode raises AfterSelect, which needs every remaining node's Tag
			// already set. Any other SettingsType keeps both branches and selects nothing.
			if (_settingsType == SettingsType.StateServer)
			{
				// Removing the parent node also removes its three children, so their panels can
				// never become visible.
				tvSettings.Nodes["ClientSettings"].Remove();
				tvSettings.SelectedNode = tvSettings.Nodes["StateServerSettings"];
			}
			else if (_settingsType == SettingsType.WebServer)
			{
				tvSettings.Nodes["StateServerSettings"].Remove();
				tvSettings.SelectedNode = tvSettings.Nodes["ClientSettings"];
			}

            // The tree spans 12..193, so the form's Height becomes 263. The buttons are anchored
            // to the bottom and move up with it.
            this.Height = tvSettings.Bottom + BUTTON_PANEL_HEIGHT;
			// Replaces the designer title. A null machine name leaves just the prefix and the
			// dash.
			this.Text = "Server Settings - " + _remoteMachine;

			try
			{
				// Any exception goes to the catch below. This covers a registry failure, a value
				// that is not an int, or a value outside a control's 1..999999 range.
				ReadSettings();
			}
			catch (Exception ex)
			{
				// Only ex.Message is shown; the exception type and stack are dropped.
				MessageBox.Show(ex.Message, Application.ProductName, 
						MessageBoxButtons.OK, MessageBoxIcon.Warning);
 				// A read failure closes the dialog before it is shown.
 				Close();
			}
		}

		/// <summary>
		/// Each numeric value goes through GetValue, a cast to int, integer division by MS_IN_SEC
		/// when it is a time, and then a decimal into the control. The third argument is given in
		/// the registry's units, so MS_IN_SEC*15 = 15000 would display as 15.
		/// </summary>
		private void ReadSettings()
		{
			// The branches match those in WriteSettings, so each value read here is written back
			// under the same key and name.
			if (_settingsType == SettingsType.StateServer)
			{
				// State Server
				_numServerHeartbeatRate.Value = (decimal)(
					(int)RegistryHelper.GetValue(
						"SOFTWARE\\Lansator\\StateMirror\\Server", 
						"ServerHeartBeatInterval", 
						MS_IN_SEC, _remoteMachine, _remoteLogin, 
						_remotePassword) / MS_IN_SEC);

				// Integer division drops fractions, so 2500 ms shows as 2. Below 1000 ms it gives
				// 0, which is under the control's Minimum of 1, so the Value setter throws and
				// Load closes the dialog. A stored value that isn't an int fails the cast the same
				// way.
				_numDeadClientTimeout.Value = (decimal)(
					(int)RegistryHelper.GetValue(
						"SOFTWARE\\Lansator\\StateMirror\\Server", 
						"DeadClientTimeout", 
						MS_IN_SEC*15, _remoteMachine, _remoteLogin, 
						_remotePassword) / MS_IN_SEC);

				// A stored 3000 ms displays as 3. Values above 999999 seconds exceed the control's
				// Maximum and throw like values below it.
				_numDeadServerTimeout.Value = (decimal)(
					(int)RegistryHelper.GetValue(
						"SOFTWARE\\Lansator\\StateMirror\\Server", 
						"DeadServerTimeout", 
						MS_IN_SEC*3, _remoteMachine, _remoteLogin, 
						_remotePassword) / MS_IN_SEC);
			}
			else if (_settingsType == SettingsType.WebServer)
			{
				// Web Server
				_numRefreshServerInfoRate.Value = (decimal)(
					(int)RegistryHelper.GetValue(
						"SOFTWARE\\Lansator\\StateMirror\\Client", 
						"UpdateServerInfoPeriod", 
						MS_IN_SEC, _remoteMachine, _remoteLogin, 
						_remotePassword) / MS_IN_SEC);

				// Same scaling as the others: a stored 3000 displays as 3.
				_numClientHearbeatRate.Value = (decimal)(
					(int)RegistryHelper.GetValue(
						"SOFTWARE\\Lansator\\StateMirror\\Client", 
						"ClientHeartBeatInterval", 
						MS_IN_SEC*3, _remoteMachine, _remoteLogin, 
						_remotePassword) / MS_IN_SEC);

				// Object copies and cache capacity are plain counts, not scaled by MS_IN_SEC.
				_numCachedObjectCopies.Value = (decimal)(
					(int)RegistryHelper.GetValue(
						"SOFTWARE\\Lansator\\StateMirror\\Client", 
						"MaxTopConnections", Settings.Client.DefaultMaxTopConnections, 
						_remoteMachine, _remoteLogin, 
						_remotePassword));

				// Only an exact 1 means checked. Any other stored number reads as unchecked and is
				// saved back as 0.
				_cbxSkipSavingIdenticalItems.Checked = 
					((int)RegistryHelper.GetValue(
						"SOFTWARE\\Lansator\\StateMirror\\Client", 
						"SkipSavingIdenticalItems", 1, 
						_remoteMachine, _remoteLogin, 
						_remotePassword)) == 
						1;

				// This only sets Checked. The dependent controls are enabled or disabled by the
				// handler call at the end of this branch.
				_cbxUseLocalCache.Checked = 
					((int)RegistryHelper.GetValue(
						"SOFTWARE\\Lansator\\StateMirror\\Client", 
						"UseLocalCache", 1, 
						_remoteMachine, _remoteLogin, 
						_remotePassword)) == 
						1;

				_cbxUpdateLocalCacheOnGet.Checked = 
					((int)RegistryHelper.GetValue(
						"SOFTWARE\\Lansator\\StateMirror\\Client", 
						"UpdateCacheOnGet", 1, 
						_remoteMachine, _remoteLogin, 
						_remotePassword)) == 
						1;

				// A stored 10000 displays as 10 seconds.
				_numLocalCacheCleanupInterval.Value = (decimal)(
					(int)RegistryHelper.GetValue(
						"SOFTWARE\\Lansator\\StateMirror\\Client", 
						"CacheCleanupPeriod", MS_IN_SEC*10, 
						_remoteMachine, _remoteLogin, 
						_remotePassword) / MS_IN_SEC);

				// A plain count, so the stored number must itself lie in 1..999999. A count of 0,
				// for example, throws in the Value setter.
				_numLocalCacheCapacity.Value = (decimal)(
					(int)RegistryHelper.GetValue(
						"SOFTWARE\\Lansator\\StateMirror\\Client", 
						"CacheCapacity", Settings.Client.DefaultLocalCacheCapacity, 
						_remoteMachine, _remoteLogin, 
						_remotePassword));

				// A stored 60000 displays as 60. The control's maximum of 999999 seconds is
				// 999999000 ms, which still fits in an int when written back.
				_numMaximumLifetimeInLocalCache.Value = (decimal)(
					(int)RegistryHelper.GetValue(
						"SOFTWARE\\Lansator\\StateMirror\\Client", 
						"CacheMaxItemStay", MS_IN_SEC*60, 
						_remoteMachine, _remoteLogin, 
						_remotePassword) / MS_IN_SEC);

				// Unlike the other check boxes read here, this one passes 0 as its third argument.
				_cbxTriggerSessionEnd.Checked = 
					((int)RegistryHelper.GetValue(
						"SOFTWARE\\Lansator\\StateMirror\\Client", 
						"TriggerSessionEnd", 0, 
						_remoteMachine, _remoteLogin, 
						_remotePassword)) == 
						1;

				// Compared with 1 like the other flags, so the project default only gives a
				// checked box if it equals 1.
				_cbxCompressItems.Checked = 
					((int)RegistryHelper.GetValue(
						"SOFTWARE\\Lansator\\StateMirror\\Client", 
						"CompressItems", Settings.Client.DefaultCompressItems, 
						_remoteMachine, _remoteLogin, 
						_remotePassword)) == 
						1;

				// Setting Checked in code does not raise Click, so the handler is called here to
				// enable or disable the cache controls to match the loaded value.
				_cbxUseLocalCache_Click(null, null);
			}

			// Common
			int traceLevel = (int)RegistryHelper.GetValue(
						"SOFTWARE\\Lansator\\StateMirror\\Trace", 
						"TraceLevel", (int)TracePriority.Warning, 
						_remoteMachine, _remoteLogin, 
						_remotePassword);

			// A stored level that matches no case leaves no item selected. Saving then writes
			// Warning.
			switch (traceLevel)
			{
				// Each case sets the combo index of the matching item, counting from 0 for
				// "Critical Errors Only" down to 6 for "Debug".
				case (int)TracePriority.Critical:
					cbTraceLevel.SelectedIndex = 0;
                    break;
				case (int)TracePriority.Error:
					cbTraceLevel.SelectedIndex = 1;
                    break;
				case (int)TracePriority.Warning:
					cbTraceLevel.SelectedIndex = 2;
                    break;
				case (int)TracePriority.Info:
					cbTraceLevel.SelectedIndex = 3;
                    break;
				case (int)TracePriority.AdvancedInfo:
					cbTraceLevel.SelectedIndex = 4;
                    break;
				case (int)TracePriority.Verbose:
					cbTraceLevel.SelectedIndex = 5;
                    break;
				case (int)TracePriority.Debug:
					cbTraceLevel.SelectedIndex = 6;
                    break;
			}		
		}

        /// <summary>
        /// Walks the tree depth first, setting each node's panel visible only when it is the
        /// selected node's panel. A panel reached through two nodes gets the same answer both
        /// times. SelectedNode must be non-null, which holds when this is called from AfterSelect.
        /// </summary>
        private void SetVisiblePanel(TreeNodeCollection Nodes)
		{
			foreach(TreeNode node in Nodes)
			{
				Panel panel = node.Tag as Panel;
				// Every node needs a Panel in its Tag, or this dereferences null. ClientSettings
				// and ConnectionSettings share one panel, so either node shows it.
				panel.Visible = (panel == tvSettings.SelectedNode.Tag);
				if (node.Nodes.Count > 0)
					SetVisiblePanel(node.Nodes);
			}
		}

		/// <summary>
		/// Raised both by user clicks and by the SelectedNode assignment in Load, before
		/// ReadSettings runs.
		/// </summary>
		private void tvSettings_AfterSelect(object sender, TreeViewEventArgs e)
		{
			SetVisiblePanel(tvSettings.Nodes);
		}

		/// <summary>
		/// The button's DialogResult is OK, so the form closes with OK once this handler returns,
		/// unless the catch resets it.
		/// </summary>
		private void _btnOk_Click(object sender, EventArgs e)
		{
			try
			{
				WriteSettings();
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, Application.ProductName,
				MessageBoxButtons.OK, MessageBoxIcon.Warning);
				// The dialog stays open, so the user can try again or cancel.
				DialogResult = DialogResult.None;
			}
		}

		/// <summary>
		/// Writes stop at the first failing call. Values already written stay, and the trigger is
		/// not written.
		/// </summary>
		private void WriteSettings()
		{
			// Each value is multiplied back to milliseconds. The control holds whole numbers, so
			// 15 becomes 15000, and the largest value, 999999, becomes 999999000, within int
			// range.
			if (_settingsType == SettingsType.StateServer)
			{
				// State Server
				RegistryHelper.SetValue("SOFTWARE\\Lansator\\StateMirror\\Server",
					"ServerHeartBeatInterval",
					(int)_numServerHeartbeatRate.Value * MS_IN_SEC, 
					_remoteMachine, _remoteLogin, _remotePassword);

				RegistryHelper.SetValue("SOFTWARE\\Lansator\\StateMirror\\Server",
					"DeadClientTimeout",
					(int)_numDeadClientTimeout.Value * MS_IN_SEC, 
					_remoteMachine, _remoteLogin, _remotePassword);

				RegistryHelper.SetValue("SOFTWARE\\Lansator\\StateMirror\\Server",
					"DeadServerTimeout",
					(int)_numDeadServerTimeout.Value * MS_IN_SEC, 
					_remoteMachine, _remoteLogin, _remotePassword);
			}
			else if (_settingsType == SettingsType.WebServer)
			{
				// Web Server
				RegistryHelper.SetValue("SOFTWARE\\Lansator\\StateMirror\\Client",
					"UpdateServerInfoPeriod", 
					(int)_numRefreshServerInfoRate.Value * MS_IN_SEC, 
					_remoteMachine, _remoteLogin, _remotePassword);

				RegistryHelper.SetValue("SOFTWARE\\Lansator\\StateMirror\\Client",
					"ClientHeartBeatInterval",
					(int)_numClientHearbeatRate.Value * MS_IN_SEC, 
					_remoteMachine, _remoteLogin, _remotePassword);

				// Counts are written unscaled, matching how ReadSettings reads them.
				RegistryHelper.SetValue("SOFTWARE\\Lansator\\StateMirror\\Client",
					"MaxTopConnections",
					(int)_numCachedObjectCopies.Value, 
					_remoteMachine, _remoteLogin, _remotePassword);

				// Convert.ToInt32 turns true into 1 and false into 0, the values ReadSettings
				// compares against.
				RegistryHelper.SetValue("SOFTWARE\\Lansator\\StateMirror\\Client",
					"SkipSavingIdenticalItems",
					Convert.ToInt32(_cbxSkipSavingIdenticalItems.Checked), 
					_remoteMachine, _remoteLogin, _remotePassword);

				RegistryHelper.SetValue("SOFTWARE\\Lansator\\StateMirror\\Client",
					"UseLocalCache",
					Convert.ToInt32(_cbxUseLocalCache.Checked), 
					_remoteMachine, _remoteLogin, _remotePassword);

				RegistryHelper.SetValue("SOFTWARE\\Lansator\\StateMirror\\Client",
					"UpdateCacheOnGet",
					Convert.ToInt32(_cbxUpdateLocalCacheOnGet.Checked), 
					_remoteMachine, _remoteLogin, _remotePassword);

				RegistryHelper.SetValue("SOFTWARE\\Lansator\\StateMirror\\Client",
					"CacheCleanupPeriod",
					(int)_numLocalCacheCleanupInterval.Value * MS_IN_SEC, 
					_remoteMachine, _remoteLogin, _remotePassword);

				RegistryHelper.SetValue("SOFTWARE\\Lansator\\StateMirror\\Client",
					"CacheCapacity",
					(int)_numLocalCacheCapacity.Value, 
					_remoteMachine, _remoteLogin, _remotePassword);

				RegistryHelper.SetValue("SOFTWARE\\Lansator\\StateMirror\\Client",
					"CacheMaxItemStay",
					(int)_numMaximumLifetimeInLocalCache.Value * MS_IN_SEC, 
					_remoteMachine, _remoteLogin, _remotePassword);

				RegistryHelper.SetValue("SOFTWARE\\Lansator\\StateMirror\\Client",
					"TriggerSessionEnd",
					Convert.ToInt32(_cbxTriggerSessionEnd.Checked), 
					_remoteMachine, _remoteLogin, _remotePassword);

				// Last value in the Web Server branch. After it, only the trace level and the
				// trigger remain to be written.
				RegistryHelper.SetValue("SOFTWARE\\Lansator\\StateMirror\\Client",
					"CompressItems",
					Convert.ToInt32(_cbxCompressItems.Checked), 
					_remoteMachine, _remoteLogin, _remotePassword);
			}

			// Common
			int traceLevel = (int)TracePriority.Warning;
			// Indices follow the order of cbTraceLevel.Items, and must mirror the switch in
			// ReadSettings.
			switch (cbTraceLevel.SelectedIndex)
			{
				case 0:
					traceLevel = (int)TracePriority.Critical;
					break;
				case 1:
					traceLevel = (int)TracePriority.Error;
					break;
				case 2:
					traceLevel = (int)TracePriority.Warning;
					break;
				case 3:
					traceLevel = (int)TracePriority.Info;
					break;
				case 4:
					traceLevel = (int)TracePriority.AdvancedInfo;
					break;
				case 5:
					traceLevel = (int)TracePriority.Verbose;
					break;
				case 6:
					traceLevel = (int)TracePriority.Debug;
					break;
			}

			// Written in every mode, after the branch values and before the trigger.
			RegistryHelper.SetValue("SOFTWARE\\Lansator\\StateMirror\\Trace", 
				"TraceLevel", traceLevel, 
				_remoteMachine, _remoteLogin, _remotePassword);

			// After all necessary registry parameters were changed - write new "Trigger" value to the registry
			Random random = new Random();
			// Written last so that a change to the trigger signals that all the values above are
			// already in place.
			RegistryHelper.SetValue("SOFTWARE\\Lansator\\StateMirror\\Common\\RegistryTrigger", 
				null, random.Next(),
				_remoteMachine, _remoteLogin, _remotePassword);
		}

		#endregion

		/// <summary>
		/// The single Use local cache state drives every dependent control.
		/// </summary>
		private void _cbxUseLocalCache_Click(object sender, EventArgs e)
		{
			// The chained assignment is evaluated right to left, so every listed control gets the
			// check box's Checked value while the check box itself stays enabled. ReadSettings
			// calls this with null arguments, so the body must not use sender or e.
			_numMaximumLifetimeInLocalCache.Enabled = _numLocalCacheCapacity.Enabled = 
				_lblMaximumLifetimeInLocalCache.Enabled = _lblLocalCacheCapacity.Enabled = 
				_numLocalCacheCleanupInterval.Enabled = _lblLocalCacheCleanupInterval.Enabled = 
				_cbxUpdateLocalCacheOnGet.Enabled = _cbxUseLocalCache.Checked;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
            if( disposing && components != null )
            {
				components.Dispose();
			}
			// Base disposal also disposes the form's child controls.
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			TreeNode treeNode1 = new TreeNode("State Server Settings");
			TreeNode treeNode2 = new TreeNode("Connection Settings");
			TreeNode treeNode3 = new TreeNode("Caching Settings");
			TreeNode treeNode4 = new TreeNode("Miscellaneous Settings");
			TreeNode treeNode5 = new TreeNode("Client Settings", new TreeNode[]
				{treeNode2, treeNode3, treeNode4});
			TreeNode treeNode6 = new TreeNode("Trace Settings");

			this._btnHelp = new Button();
			this._btnCancel = new Button();
			this._btnOk = new Button();
			this._numServerHeartbeatRate = new NumericUpDown();
			this._lblServerHeartbeatRate = new Label();
			this._numDeadClientTimeout = new NumericUpDown();
			this._lblDeadClientTimeout = new Label();
			this._numDeadServerTimeout = new NumericUpDown();
			this._lblDeadServerTimeout = new Label();
			this.cbTraceLevel = new ComboBox();
			this._lblTraceLevel = new Label();
			this._cbxCompressItems = new CheckBox();
			this._cbxTriggerSessionEnd = new CheckBox();
			this._lblLocalCacheCleanupInterval = new Label();
			this._numLocalCacheCleanupInterval = new NumericUpDown();
			this._lblMaximumLifetimeInLocalCache = new Label();
			this._lblLocalCacheCapacity = new Label();
			this._numMaximumLifetimeInLocalCache = new NumericUpDown();
			this._cbxUpdateLocalCacheOnGet = new CheckBox();
			this._numLocalCacheCapacity = new NumericUpDown();
			this._cbxSkipSavingIdenticalItems = new CheckBox();
			this._lblCachedObjectCopies = new Label();
			this._numCachedObjectCopies = new NumericUpDown();
			this._lblRefreshServerInfoRate = new Label();
			this._numClientHearbeatRate = new NumericUpDown();
			this._lblClientHearbeatRate = new Label();
			this._numRefreshServerInfoRate = new NumericUpDown();
			this.tvSettings = new TreeView();
			this.pnlStateServerSettings = new Panel();
			this.pnlConnectionSettings = new Panel();
			this.pnlTraceSettings = new Panel();
			this.pnlMiscellaneousSettings = new Panel();
			this.pnlCachingSettings = new Panel();
			this._grpLocalCache = new GroupBox();
			this._cbxUseLocalCache = new CheckBox();
			this.groupBox1 = new GroupBox();
			((ISupportInitialize)(this._numServerHeartbeatRate)).BeginInit();
			((ISupportInitialize)(this._numDeadClientTimeout)).BeginInit();
			((ISupportInitialize)(this._numDeadServerTimeout)).BeginInit();
			((ISupportInitialize)(this._numLocalCacheCleanupInterval)).BeginInit();
			((ISupportInitialize)(this._numMaximumLifetimeInLocalCache)).BeginInit();
			((ISupportInitialize)(this._numLocalCacheCapacity)).BeginInit();
			((ISupportInitialize)(this._numCachedObjectCopies)).BeginInit();
			((ISupportInitialize)(this._numClientHearbeatRate)).BeginInit();
			((ISupportInitialize)(this._numRefreshServerInfoRate)).BeginInit();
			this.pnlStateServerSettings.SuspendLayout();
			this.pnlConnectionSettings.SuspendLayout();
			this.pnlTraceSettings.SuspendLayout();
			this.pnlMiscellaneousSettings.SuspendLayout();
			this.pnlCachingSettings.SuspendLayout();
			this._grpLocalCache.SuspendLayout();
			this.SuspendLayout();
			// 
			// _btnHelp
			// 
			this._btnHelp.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
			this._btnHelp.CausesValidation = false;
			this._btnHelp.Location = new Point(422, 489);
			this._btnHelp.Name = "_btnHelp";
			this._btnHelp.Size = new Size(75, 23);
			this._btnHelp.TabIndex = 9;
			this._btnHelp.Text = "Help";
			this._btnHelp.Click += new EventHandler(this._btnHelp_Click);
			// 
			// _btnCancel
			// 
			this._btnCancel.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
			this._btnCancel.CausesValidation = false;
			this._btnCancel.DialogResult = DialogResult.Cancel;
			this._btnCancel.Location = new Point(342, 489);
			this._btnCancel.Name = "_btnCancel";
			this._btnCancel.Size = new Size(75, 23);
			this._btnCancel.TabIndex = 8;
			this._btnCancel.Text = "Cancel";
			// 
			// _btnOk
			// 
			this._btnOk.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
			this._btnOk.DialogResult = DialogResult.OK;
			this._btnOk.Location = new Point(262, 489);
			this._btnOk.Name = "_btnOk";
			this._btnOk.Size = new Size(75, 23);
			this._btnOk.TabIndex = 7;
			this._btnOk.Text = "OK";
			this._btnOk.Click += new EventHandler(this._btnOk_Click);
			// 
			// _numServerHeartbeatRate
			// 
			this._numServerHeartbeatRate.Location = new Point(223, 6);
			this._numServerHeartbeatRate.Maximum = new Decimal(new int[] {
                                                                                                                 999999,
                                                                                                                 0,
                                                                                                                 0,
                                                                                                                 0});
			this._numServerHeartbeatRate.Minimum = new Decimal(new int[] {
                                                                                                                 1,
                                                                                                                 0,
                                                                                                                 0,
                                                                                                                 0});
			this._numServerHeartbeatRate.Name = "_numServerHeartbeatRate";
			this._numServerHeartbeatRate.Size = new Size(72, 20);
			this._numServerHeartbeatRate.TabIndex = 1;
			this._numServerHeartbeatRate.TextAlign = HorizontalAlignment.Right;
			this._numServerHeartbeatRate.Value = new Decimal(new int[] {
                                                                                                                1,
                                                                                                                0,
                                                                                                                0,
                                                                                                                0});
			// 
			// _lblServerHeartbeatRate
			// 
			this._lblServerHeartbeatRate.Location = new Point(3, 9);
			this._lblServerHeartbeatRate.Name = "_lblServerHeartbeatRate";
			this._lblServerHeartbeatRate.Size = new Size(209, 18);
			this._lblServerHeartbeatRate.TabIndex = 0;
			this._lblServerHeartbeatRate.Text = "Server &heartbeat rate (sec):";
			// 
			// _numDeadClientTimeout
			// 
			this._numDeadClientTimeout.Location = new Point(223, 33);
			this._numDeadClientTimeout.Maximum = new Decimal(new int[] {
                                                                                                                  999999,
                                                                                                                  0,
                                                                                                                  0,
                                                                                                                  0});
			this._numDeadClientTimeout.Minimum = new Decimal(new int[] {
                                                                                                                  1,
                                                                                                                  0,
                                                                                                                  0,
                                                                                                                  0});
			this._numDeadClientTimeout.Name = "_numDeadClientTimeout";
			this._numDeadClientTimeout.Size = new Size(72, 20);
			this._numDeadClientTimeout.TabIndex = 3;
			this._numDeadClientTimeout.TextAlign = HorizontalAlignment.Right;
			this._numDeadClientTimeout.Value = new Decimal(new int[] {
                                                                                                                 1,
                                                                                                                 0,
                                                                                                                 0,
                                                                                                                 0});
			// 
			// _lblDeadClientTimeout
			// 
			this._lblDeadClientTimeout.Location = new Point(3, 36);
			this._lblDeadClientTimeout.Name = "_lblDeadClientTimeout";
			this._lblDeadClientTimeout.Size = new Size(209, 18);
			this._lblDeadClientTimeout.TabIndex = 2;
			this._lblDeadClientTimeout.Text = "Dead &client timeout (sec):";
			// 
			// _numDeadServerTimeout
			// 
			this._numDeadServerTimeout.Location = new Point(223, 60);
			this._numDeadServerTimeout.Maximum = new Decimal(new int[] {
                                                                                                                  999999,
                                                                                                                  0,
                                                                                                                  0,
                                                                                                                  0});
			this._numDeadServerTimeout.Minimum = new Decimal(new int[] {
                                                                                                                  1,
                                                                                                                  0,
                                                                                                                  0,
                                                                                                                  0});
			this._numDeadServerTimeout.Name = "_numDeadServerTimeout";
			this._numDeadServerTimeout.Size = new Size(72, 20);
			this._numDeadServerTimeout.TabIndex = 5;
			this._numDeadServerTimeout.TextAlign = HorizontalAlignment.Right;
			this._numDeadServerTimeout.Value = new Decimal(new int[] {
                                                                                                                 1,
                                                                                                                 0,
                                                                                                                 0,
                                                                                                                 0});
			// 
			// _lblDeadServerTimeout
			// 
			this._lblDeadServerTimeout.Location = new Point(3, 63);
			this._lblDeadServerTimeout.Name = "_lblDeadServerTimeout";
			this._lblDeadServerTimeout.Size = new Size(206, 18);
			this._lblDeadServerTimeout.TabIndex = 4;
			this._lblDeadServerTimeout.Text = "Dead &server timeout (sec):";
			// 
			// cbTraceLevel
			// 
			this.cbTraceLevel.DropDownStyle = ComboBoxStyle.DropDownList;
			this.cbTraceLevel.FormattingEnabled = true;
			this.cbTraceLevel.Items.AddRange(new object[] {
                                                                                                "Critical Errors Only",
                                                                                                "Errors",
                                                                                                "Warnings",
                                                                                                "Info",
                                                                                                "Advanced Info",
                                                                                                "Verbose",
                                                                                                "Debug"});
			this.cbTraceLevel.Location = new Point(92, 9);
			this.cbTraceLevel.Name = "cbTraceLevel";
			this.cbTraceLevel.Size = new Size(203, 21);
			this.cbTraceLevel.TabIndex = 1;
			// 
			// _lblTraceLevel
			// 
			this._lblTraceLevel.Location = new Point(3, 12);
			this._lblTraceLevel.Name = "_lblTraceLevel";
			this._lblTraceLevel.Size = new Size(83, 18);
			this._lblTraceLevel.TabIndex = 0;
			this._lblTraceLevel.Text = "&Trace level:";
			// 
			// _cbxCompressItems
			// 
			this._cbxCompressItems.AutoSize = true;
			this._cbxCompressItems.Location = new Point(6, 31);
			this._cbxCompressItems.Name = "_cbxCompressItems";
			this._cbxCompressItems.Size = new Size(99, 17);
			this._cbxCompressItems.TabIndex = 1;
			this._cbxCompressItems.Text = "&Compress items";
			this._cbxCompressItems.UseVisualStyleBackColor = true;
			// 
			// _cbxTriggerSessionEnd
			// 
			this._cbxTriggerSessionEnd.AutoSize = true;
			this._cbxTriggerSessionEnd.Location = new Point(6, 8);
			this._cbxTriggerSessionEnd.Name = "_cbxTriggerSessionEnd";
			this._cbxTriggerSessionEnd.Size = new Size(118, 17);
			this._cbxTriggerSessionEnd.TabIndex = 0;
			this._cbxTriggerSessionEnd.Text = "&Trigger session end";
			this._cbxTriggerSessionEnd.UseVisualStyleBackColor = true;
			// 
			// _lblLocalCacheCleanupInterval
			// 
			this._lblLocalCacheCleanupInterval.Location = new Point(7, 43);
			this._lblLocalCacheCleanupInterval.Name = "_lblLocalCacheCleanupInterval";
			this._lblLocalCacheCleanupInterval.Size = new Size(195, 18);
			this._lblLocalCacheCleanupInterval.TabIndex = 2;
			this._lblLocalCacheCleanupInterval.Text = "&Local cache cleanup interval (sec):";
			// 
			// _numLocalCacheCleanupInterval
			// 
			this._numLocalCacheCleanupInterval.Location = new Point(222, 40);
			this._numLocalCacheCleanupInterval.Maximum = new Decimal(new int[] {
                                                                                                                         999999,
                                                                                                                         0,
                                                                                                                         0,
                                                                                                                         0});
			this._numLocalCacheCleanupInterval.Minimum = new Decimal(new int[] {
                                                                                                                         1,
                                                                                                                         0,
                                                                                                                         0,
                                                                                                                         0});
			this._numLocalCacheCleanupInterval.Name = "_numLocalCacheCleanupInterval";
			this._numLocalCacheCleanupInterval.Size = new Size(72, 20);
			this._numLocalCacheCleanupInterval.TabIndex = 3;
			this._numLocalCacheCleanupInterval.TextAlign = HorizontalAlignment.Right;
			this._numLocalCacheCleanupInterval.Value = new Decimal(new int[] {
                                                                                                                        1,
                                                                                                                        0,
                                                                                                                        0,
                                                                                                                        0});
			// 
			// _lblMaximumLifetimeInLocalCache
			// 
			this._lblMaximumLifetimeInLocalCache.Location = new Point(7, 98);
			this._lblMaximumLifetimeInLocalCache.Name = "_lblMaximumLifetimeInLocalCache";
			this._lblMaximumLifetimeInLocalCache.Size = new Size(206, 18);
			this._lblMaximumLifetimeInLocalCache.TabIndex = 6;
			this._lblMaximumLifetimeInLocalCache.Text = "&Maximum lifetime in local cache (sec):";
			// 
			// _lblLocalCacheCapacity
			// 
			this._lblLocalCacheCapacity.Location = new Point(7, 70);
			this._lblLocalCacheCapacity.Name = "_lblLocalCacheCapacity";
			this._lblLocalCacheCapacity.Size = new Size(195, 18);
			this._lblLocalCacheCapacity.TabIndex = 4;
			this._lblLocalCacheCapacity.Text = "L&ocal cache capacity (items):";
			// 
			// _numMaximumLifetimeInLocalCache
			// 
			this._numMaximumLifetimeInLocalCache.Location = new Point(222, 92);
			this._numMaximumLifetimeInLocalCache.Maximum = new Decimal(new int[] {
                                                                                                                        999999,
                                                                                                                        0,
                                                                                                                        0,
                                                                                                                        0});
			this._numMaximumLifetimeInLocalCache.Minimum = new Decimal(new int[] {
                                                                                                                        1,
                                                                                                                        0,
                                                                                                                        0,
                                                                                                                        0});
			this._numMaximumLifetimeInLocalCache.Name = "_numMaximumLifetimeInLocalCache";
			this._numMaximumLifetimeInLocalCache.Size = new Size(72, 20);
			this._numMaximumLifetimeInLocalCache.TabIndex = 7;
			this._numMaximumLifetimeInLocalCache.TextAlign = HorizontalAlignment.Right;
			this._numMaximumLifetimeInLocalCache.Value = new Decimal(new int[] {
                                                                                                                       1,
                                                                                                                       0,
                                                                                                                       0,
                                                                                                                       0});
			// 
			// _cbxUpdateLocalCacheOnGet
			// 
			this._cbxUpdateLocalCacheOnGet.AutoSize = true;
			this._cbxUpdateLocalCacheOnGet.Location = new Point(10, 23);
			this._cbxUpdateLocalCacheOnGet.Name = "_cbxUpdateLocalCacheOnGet";
			this._cbxUpdateLocalCacheOnGet.Size = new Size(152, 17);
			this._cbxUpdateLocalCacheOnGet.TabIndex = 1;
			this._cbxUpdateLocalCacheOnGet.Text = "&Update local cache on get";
			this._cbxUpdateLocalCacheOnGet.UseVisualStyleBackColor = true;
			// 
			// _numLocalCacheCapacity
			// 
			this._numLocalCacheCapacity.Location = new Point(222, 66);
			this._numLocalCacheCapacity.Maximum = new Decimal(new int[] {
                                                                                                                   999999,
                                                                                                                   0,
                                                                                                                   0,
                                                                                                                   0});
			this._numLocalCacheCapacity.Minimum = new Decimal(new int[] {
                                                                                                                   1,
                                                                                                                   0,
                                                                                                                   0,
                                                                                                                   0});
			this._numLocalCacheCapacity.Name = "_numLocalCacheCapacity";
			this._numLocalCacheCapacity.Size = new Size(72, 20);
			this._numLocalCacheCapacity.TabIndex = 5;
			this._numLocalCacheCapacity.TextAlign = HorizontalAlignment.Right;
			this._numLocalCacheCapacity.Value = new Decimal(new int[] {
                                                                                                                  1,
                                                                                                                  0,
                                                                                                                  0,
                                                                                                                  0});
			// 
			// _cbxSkipSavingIdenticalItems
			// 
			this._cbxSkipSavingIdenticalItems.AutoSize = true;
			this._cbxSkipSavingIdenticalItems.Location = new Point(6, 29);
			this._cbxSkipSavingIdenticalItems.Name = "_cbxSkipSavingIdenticalItems";
			this._cbxSkipSavingIdenticalItems.Size = new Size(150, 17);
			this._cbxSkipSavingIdenticalItems.TabIndex = 2;
			this._cbxSkipSavingIdenticalItems.Text = "&Skip saving identical items";
			this._cbxSkipSavingIdenticalItems.UseVisualStyleBackColor = true;
			// 
			// _lblCachedObjectCopies
			// 
			this._lblCachedObjectCopies.Location = new Point(3, 7);
			this._lblCachedObjectCopies.Name = "_lblCachedObjectCopies";
			this._lblCachedObjectCopies.Size = new Size(154, 19);
			this._lblCachedObjectCopies.TabIndex = 0;
			this._lblCachedObjectCopies.Text = "Cached &object copies:";
			// 
			// _numCachedObjectCopies
			// 
			this._numCachedObjectCopies.Location = new Point(222, 6);
			this._numCachedObjectCopies.Maximum = new Decimal(new int[] {
                                                                                                                   999999,
                                                                                                                   0,
                                                                                                                   0,
                                                                                                                   0});
			this._numCachedObjectCopies.Minimum = new Decimal(new int[] {
                                                                                                                   1,
                                                                                                                   0,
                                                                                                                   0,
                                                                                                                   0});
			this._numCachedObjectCopies.Name = "_numCachedObjectCopies";
			this._numCachedObjectCopies.Size = new Size(72, 20);
			this._numCachedObjectCopies.TabIndex = 1;
			this._numCachedObjectCopies.TextAlign = HorizontalAlignment.Right;
			this._numCachedObjectCopies.Value = new Decimal(new int[] {
                                                                                                                  1,
                                                                                                                  0,
                                                                                                                  0,
                                                                                                                  0});
			// 
			// _lblRefreshServerInfoRate
			// 
			this._lblRefreshServerInfoRate.Location = new Point(3, 10);
			this._lblRefreshServerInfoRate.Name = "_lblRefreshServerInfoRate";
			this._lblRefreshServerInfoRate.Size = new Size(196, 18);
			this._lblRefreshServerInfoRate.TabIndex = 0;
			this._lblRefreshServerInfoRate.Text = "&Refresh server info rate (sec):";
			// 
			// _numClientHearbeatRate
			// 
			this._numClientHearbeatRate.Location = new Point(223, 34);
			this._numClientHearbeatRate.Maximum = new Decimal(new int[] {
                                                                                                                    999999,
                                                                                                                    0,
                                                                                                                    0,
                                                                                                                    0});
			this._numClientHearbeatRate.Minimum = new Decimal(new int[] {
                                                                                                                    1,
                                                                                                                    0,
                                                                                                                    0,
                                                                                                                    0});
			this._numClientHearbeatRate.Name = "_numClientHearbeatRate";
			this._numClientHearbeatRate.Size = new Size(72, 20);
			this._numClientHearbeatRate.TabIndex = 3;
			this._numClientHearbeatRate.TextAlign = HorizontalAlignment.Right;
			this._numClientHearbeatRate.Value = new Decimal(new int[] {
                                                                                                                  1,
                                                                                                                  0,
                                                                                                                  0,
                                                                                                                  0});
			// 
			// _lblClientHearbeatRate
			// 
			this._lblClientHearbeatRate.Location = new Point(3, 37);
			this._lblClientHearbeatRate.Name = "_lblClientHearbeatRate";
			this._lblClientHearbeatRate.Size = new Size(196, 18);
			this._lblClientHearbeatRate.TabIndex = 2;
			this._lblClientHearbeatRate.Text = "Client &hearbeat rate (sec):";
			// 
			// _numRefreshServerInfoRate
			// 
			this._numRefreshServerInfoRate.Location = new Point(223, 7);
			this._numRefreshServerInfoRate.Maximum = new Decimal(new int[] {
                                                                                                                    999999,
                                                                                                                    0,
                                                                                                                    0,
                                                                                                                    0});
			this._numRefreshServerInfoRate.Minimum = new Decimal(new int[] {
                                                                                                                    1,
                                                                                                                    0,
                                                                                                                    0,
                                                                                                                    0});
			this._numRefreshServerInfoRate.Name = "_numRefreshServerInfoRate";
			this._numRefreshServerInfoRate.Size = new Size(72, 20);
			this._numRefreshServerInfoRate.TabIndex = 1;
			this._numRefreshServerInfoRate.TextAlign = HorizontalAlignment.Right;
			this._numRefreshServerInfoRate.Value = new Decimal(new int[] {
                                                                                                                 1,
                                                                                                                 0,
                                                                                                                 0,
                                                                                                                 0});
			// 
			// tvSettings
			// 
			this.tvSettings.Location = new Point(12, 12);
			this.tvSettings.Name = "tvSettings";
			treeNode1.Name = "StateServerSettings";
			treeNode1.Text = "State Server Settings";
			treeNode2.Name = "ConnectionSettings";
			treeNode2.Text = "Connection Settings";
			treeNode3.Name = "CachingSettings";
			treeNode3.Text = "Caching Settings";
			treeNode4.Name = "MiscellaneousSettings";
			treeNode4.Text = "Miscellaneous Settings";
			treeNode5.Name = "ClientSettings";
			treeNode5.Text = "Client Settings";
			treeNode6.Name = "TraceSettings";
			treeNode6.Text = "Trace Settings";
			this.tvSettings.Nodes.AddRange(new TreeNode[] {
                                                                                               treeNode1,
                                                                                               treeNode5,
                                                                                               treeNode6});
			this.tvSettings.Size = new Size(167, 181);
			this.tvSettings.TabIndex = 0;
			this.tvSettings.AfterSelect += new TreeViewEventHandler(this.tvSettings_AfterSelect);
			// 
			// pnlStateServerSettings
			// 
			this.pnlStateServerSettings.Controls.Add(this._lblServerHeartbeatRate);
			this.pnlStateServerSettings.Controls.Add(this._numDeadServerTimeout);
			this.pnlStateServerSettings.Controls.Add(this._numDeadClientTimeout);
			this.pnlStateServerSettings.Controls.Add(this._numServerHeartbeatRate);
			this.pnlStateServerSettings.Controls.Add(this._lblDeadClientTimeout);
			this.pnlStateServerSettings.Controls.Add(this._lblDeadServerTimeout);
			this.pnlStateServerSettings.Location = new Point(191, 12);
			this.pnlStateServerSettings.Name = "pnlStateServerSettings";
			this.pnlStateServerSettings.Size = new Size(306, 93);
			this.pnlStateServerSettings.TabIndex = 1;
			this.pnlStateServerSettings.Visible = false;
			// 
			// pnlConnectionSettings
			// 
			this.pnlConnectionSettings.Controls.Add(this._lblRefreshServerInfoRate);
			this.pnlConnectionSettings.Controls.Add(this._numClientHearbeatRate);
			this.pnlConnectionSettings.Controls.Add(this._numRefreshServerInfoRate);
			this.pnlConnectionSettings.Controls.Add(this._lblClientHearbeatRate);
			this.pnlConnectionSettings.Location = new Point(191, 111);
			this.pnlConnectionSettings.Name = "pnlConnectionSettings";
			this.pnlConnectionSettings.Size = new Size(306, 65);
			this.pnlConnectionSettings.TabIndex = 2;
			this.pnlConnectionSettings.Visible = false;
			// 
			// pnlTraceSettings
			// 
			this.pnlTraceSettings.Controls.Add(this.cbTraceLevel);
			this.pnlTraceSettings.Controls.Add(this._lblTraceLevel);
			this.pnlTraceSettings.Location = new Point(191, 433);
			this.pnlTraceSettings.Name = "pnlTraceSettings";
			this.pnlTraceSettings.Size = new Size(306, 40);
			this.pnlTraceSettings.TabIndex = 5;
			this.pnlTraceSettings.Visible = false;
			// 
			// pnlMiscellaneousSettings
			// 
			this.pnlMiscellaneousSettings.Controls.Add(this._cbxCompressItems);
			this.pnlMiscellaneousSettings.Controls.Add(this._cbxTriggerSessionEnd);
			this.pnlMiscellaneousSettings.Location = new Point(191, 367);
			this.pnlMiscellaneousSettings.Name = "pnlMiscellaneousSettings";
			this.pnlMiscellaneousSettings.Size = new Size(306, 60);
			this.pnlMiscellaneousSettings.TabIndex = 4;
			this.pnlMiscellaneousSettings.Visible = false;
			// 
			// pnlCachingSettings
			// 
			this.pnlCachingSettings.Controls.Add(this._grpLocalCache);
			this.pnlCachingSettings.Controls.Add(this._lblCachedObjectCopies);
			this.pnlCachingSettings.Controls.Add(this._cbxSkipSavingIdenticalItems);
			this.pnlCachingSettings.Controls.Add(this._numCachedObjectCopies);
			this.pnlCachingSettings.Location = new Point(191, 182);
			this.pnlCachingSettings.Name = "pnlCachingSettings";
			this.pnlCachingSettings.Size = new Size(306, 179);
			this.pnlCachingSettings.TabIndex = 3;
			this.pnlCachingSettings.Visible = false;
			// 
			// _grpLocalCache
			// 
			this._grpLocalCache.Controls.Add(this._lblLocalCacheCleanupInterval);
			this._grpLocalCache.Controls.Add(this._cbxUseLocalCache);
			this._grpLocalCache.Controls.Add(this._lblLocalCacheCapacity);
			this._grpLocalCache.Controls.Add(this._cbxUpdateLocalCacheOnGet);
			this._grpLocalCache.Controls.Add(this._numMaximumLifetimeInLocalCache);
			this._grpLocalCache.Controls.Add(this._numLocalCacheCleanupInterval);
			this._grpLocalCache.Controls.Add(this._lblMaximumLifetimeInLocalCache);
			this._grpLocalCache.Controls.Add(this._numLocalCacheCapacity);
			this._grpLocalCache.Location = new Point(0, 52);
			this._grpLocalCache.Name = "_grpLocalCache";
			this._grpLocalCache.Size = new Size(306, 121);
			this._grpLocalCache.TabIndex = 3;
			this._grpLocalCache.TabStop = false;
			// 
			// _cbxUseLocalCache
			// 
			this._cbxUseLocalCache.AutoSize = true;
			this._cbxUseLocalCache.Location = new Point(10, 0);
			this._cbxUseLocalCache.Name = "_cbxUseLocalCache";
			this._cbxUseLocalCache.Size = new Size(103, 17);
			this._cbxUseLocalCache.TabIndex = 0;
			this._cbxUseLocalCache.Text = "Use local cache";
			this._cbxUseLocalCache.UseVisualStyleBackColor = true;
			this._cbxUseLocalCache.Click += new EventHandler(this._cbxUseLocalCache_Click);
			// 
			// groupBox1
			// 
			this.groupBox1.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
			this.groupBox1.Location = new Point(191, 479);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new Size(306, 2);
			this.groupBox1.TabIndex = 6;
			this.groupBox1.TabStop = false;
			// 
			// SettingsServerDlg
			// 
			this.AcceptButton = this._btnOk;
			this.AutoScaleMode = AutoScaleMode.Inherit;
			this.CancelButton = this._btnCancel;
			this.ClientSize = new Size(509, 524);
			this.ControlBox = false;
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.pnlCachingSettings);
			this.Controls.Add(this.pnlMiscellaneousSettings);
			this.Controls.Add(this.pnlTraceSettings);
			this.Controls.Add(this.pnlConnectionSettings);
			this.Controls.Add(this.pnlStateServerSettings);
			this.Controls.Add(this.tvSettings);
			this.Controls.Add(this._btnHelp);
			this.Controls.Add(this._btnCancel);
			this.Controls.Add(this._btnOk);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SettingsServerDlg";
			this.ShowInTaskbar = false;
			this.SizeGripStyle = SizeGripStyle.Hide;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "Server Settings";
			this.Load += new EventHandler(this.SettingsServerDlg_Load);
			((ISupportInitialize)(this._numServerHeartbeatRate)).EndInit();
			((ISupportInitialize)(this._numDeadClientTimeout)).EndInit();
			((ISupportInitialize)(this._numDeadServerTimeout)).EndInit();
			((ISupportInitialize)(this._numLocalCacheCleanupInterval)).EndInit();
			((ISupportInitialize)(this._numMaximumLifetimeInLocalCache)).EndInit();
			((ISupportInitialize)(this._numLocalCacheCapacity)).EndInit();
			((ISupportInitialize)(this._numCachedObjectCopies)).EndInit();
			((ISupportInitialize)(this._numClientHearbeatRate)).EndInit();
			((ISupportInitialize)(this._numRefreshServerInfoRate)).EndInit();
			this.pnlStateServerSettings.ResumeLayout(false);
			this.pnlConnectionSettings.ResumeLayout(false);
			this.pnlTraceSettings.ResumeLayout(false);
			this.pnlMiscellaneousSettings.ResumeLayout(false);
			this.pnlMiscellaneousSettings.PerformLayout();
			this.pnlCachingSettings.ResumeLayout(false);
			this.pnlCachingSettings.PerformLayout();
			this._grpLocalCache.ResumeLayout(false);
			this._grpLocalCache.PerformLayout();
			this.ResumeLayout(false);

		}
		#endregion
	}
}

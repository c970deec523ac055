/*
 * Runs the main explorer window: a tree view on the left, a property list on the right, a menu, a
 * toolbar and a status bar. A System.Timers.Timer drives periodic refreshes; each tick first
 * creates the ExplorerMonitor if there is none yet, then runs the tree view's RefreshData on the
 * UI thread through Invoke. The public OnSelectionChanged and Update*Count methods enable menu
 * items, swap toolbar images and rewrite status bar text. The menu and toolbar handlers pass
 * commands on to the tree view only while the matching menu item is enabled. Window bounds and
 * splitter position are written to the registry on closing and read back in the constructor.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace StateMirror
{
	/// <summary>
	/// StateMirror Explorer main window.
	/// </summary>
	public class ExplorerForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// A machine name of "." makes EventLog write to the local machine's log.
		/// </summary>
		const string _localMachineIdentifier = ".";

		System.Windows.Forms.MenuItem _mnuItemExit;
		System.Windows.Forms.MainMenu _mainMenu;
		System.Windows.Forms.MenuItem _mnuFile;
		System.Windows.Forms.MenuItem _mnuServer;
		System.Windows.Forms.MenuItem _mnuHelp;
		System.Windows.Forms.StatusBarPanel _sbClients;
		System.Windows.Forms.StatusBarPanel _sbConnections;
		System.Windows.Forms.StatusBar _statusBar;
		System.Windows.Forms.Panel _mainPanel;
		ExplorerTreeView _treeView;
		System.Windows.Forms.Splitter _splitter;
		PropertyListView _listView;
		System.Windows.Forms.StatusBarPanel _sbStateServers;
		System.Windows.Forms.StatusBarPanel _sbWebServers;
		System.Windows.Forms.StatusBarPanel _sbReady;
		System.Windows.Forms.MenuItem _mnuTools;
		System.Windows.Forms.MenuItem _mnuItemOptions;
		System.Windows.Forms.MenuItem _mnuItemServerStart;
		System.Windows.Forms.MenuItem _mnuItemServerStop;
		System.Windows.Forms.MenuItem _mnuItemSeparator1;
		System.Windows.Forms.MenuItem _mnuItemAccept;
		System.Windows.Forms.MenuItem _mnuItemReject;
		System.Windows.Forms.MenuItem _mnuItemSeparator2;
		System.Windows.Forms.MenuItem _mnuItemDelete;
		System.Windows.Forms.MenuItem _mnuItemAbout;
		System.Windows.Forms.ToolBar _toolBar;
		System.Windows.Forms.ToolBarButton _toolBtnStart;
		System.Windows.Forms.ToolBarButton _toolBtnStop;
		System.Windows.Forms.ToolBarButton _toolBtnSeparator1;
		System.Windows.Forms.ToolBarButton _toolBtnAccept;
		System.Windows.Forms.ToolBarButton _toolBtnReject;
		System.Windows.Forms.ToolBarButton _toolBtnSeparator2;
		System.Windows.Forms.ToolBarButton _toolBtnDelete;
		System.Windows.Forms.ImageList _toolBarImageList;
		private System.ComponentModel.IContainer components;
		System.Windows.Forms.MenuItem _mnuItemHelp;
		System.Windows.Forms.MenuItem _mnuItemSeparator3;
		System.Windows.Forms.MenuItem _mnuItemSettings;
		System.Diagnostics.EventLog _eventLogger;

		/// <summary>
		/// Matches the signature of the tree view's RefreshData, so Invoke can run it on the thread
		/// that owns the control.
		/// </summary>
		delegate void RefreshDataDelegate();
		RefreshDataDelegate _refreshDataDelegate;

		/// <summary>
		/// Set on the first failed refresh and never cleared, so only that first exception is
		/// written to the event log; later ones are caught and dropped.
		/// </summary>
		bool _errorOnRefreshDataOccurred = false;

		/// <summary>
		/// ExplorerForm constructor.
		/// </summary>
		public ExplorerForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// The logger is created after InitializeComponent but before the timer starts, because
			// the timer's error path writes through it.
			_eventLogger = new System.Diagnostics.EventLog();
			_eventLogger.Source = Settings.EventLog.EventSourceExplorer;
			_eventLogger.MachineName = _localMachineIdentifier;

			RestoreWindowPosition();

			// Fills the tree once right away, so the window is not empty until the first timer
			// tick.
			_treeView.RefreshData();

			_refreshDataDelegate = new RefreshDataDelegate(_treeView.RefreshData);

			_refreshTimer.Elapsed += new System.Timers.ElapsedEventHandler(RefreshTimerElapsed);
			// The registry value comes back as an object and is cast to int, so the stored value
			// must be an integer, in milliseconds.
			_refreshTimer.Interval = (int)RegistryHelper.GetValue(Settings.Explorer.RootKey, Settings.Explorer.RefreshInterval, Settings.Explorer.DefaultRefreshInterval);
			_refreshTimer.Start();

		} // constructor

		/// <summary>
		/// Gets ExplorerMonitor object.
		/// </summary>
		public ExplorerMonitor Monitor
		{
			// Null until the first timer tick creates the monitor, and it stays null if that tick
			// fails to start receiving.
			get { return _monitor; }
		} // Monitor

		/// <summary>
		/// Gets or sets the refresh interval in milliseconds.
		/// </summary>
		public int RefreshInterval
		{
			// Timer.Interval is a double; the cast truncates any fraction.
			get { return (int)_refreshTimer.Interval; }

			set
			{
				_refreshTimer.Interval = value;

				// Persists the new interval so the constructor reads it back on the next start.
				RegistryHelper.SetValue(Settings.Explorer.RootKey, Settings.Explorer.RefreshInterval, value);
			} // set
		} // RefreshInterval

		/// <summary>
		/// Gets status bar object.
		/// </summary>
		public StatusBar StatusBar
		{
			get { return _statusBar; }
		} // StatusBar

		/// <summary>
		/// Gets list view beloging to this window.
		/// </summary>
		public PropertyListView PropListView
		{ 
			get { return _listView; }
		} // PropListView

		/// <summary>
		/// Gets tree view beloging to this window.
		/// </summary>
		public ExplorerTreeView TreeView
		{
			get { return _treeView; }
		} // TreeView

		// Starts the monitor if needed, refreshes the tree view and restarts the timer.
		private void RefreshTimerElapsed(object timer, System.Timers.ElapsedEventArgs args)
		{
			// Stopped for the whole handler, so a slow refresh cannot overlap the next tick, which
			// would fire on another pool thread.
			_refreshTimer.Stop();

			// The monitor is created lazily, on the first tick rather than in the constructor.
			if (_monitor == null)
			{
				_monitor = new ExplorerMonitor();
				bool result = _monitor.StartReceiving();
				if (!result)
				{
					MessageBox.Show("Cannot open control port for listening.\n" +
						"Please ensure there is no StateMirror service\n" +
						"running on this machine and restart StateMirror Explorer.",
						"Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
					// Returns before the timer is restarted, so no more ticks follow.
					return;
				} // if
			} // if

			try
			{
				// System.Timers.Timer raises Elapsed on a thread-pool thread, since no
				// SynchronizingObject is set, so the refresh is marshalled to the tree view's UI
				// thread.
				_treeView.Invoke(_refreshDataDelegate);
			} // try
			catch (Exception e)
			{
				if (!_errorOnRefreshDataOccurred)
				{
					_errorOnRefreshDataOccurred = true;

					_eventLogger.WriteEntry("Error invoking _refreshDataDelegate. " + e.ToString(), System.Diagnostics.EventLogEntryType.Error);
				} // if
			} // catch
			
			// Restarting after the work means the interval is measured from the end of one refresh
			// to the start of the next.
			_refreshTimer.Start();

		} // RefreshTimerElapsed

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if (disposing)
			{
				// The timer is disposed before the monitor stops, so no new tick can start
				// receiving again during shutdown.
				_refreshTimer.Dispose();
				if (_monitor != null)
					_monitor.StopReceiving();
				if (components != null)
					components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Field initializers run before the constructor body, so the timer already exists when the
		/// constructor wires it up.
		/// </summary>
		System.Timers.Timer _refreshTimer = new System.Timers.Timer();
		ExplorerMonitor _monitor = null;

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ExplorerForm));
			this._mainMenu = new System.Windows.Forms.MainMenu(this.components);
			this._mnuFile = new System.Windows.Forms.MenuItem();
			this._mnuItemExit = new System.Windows.Forms.MenuItem();
			this._mnuServer = new System.Windows.Forms.MenuItem();
			this._mnuItemServerStart = new System.Windows.Forms.MenuItem();
			this._mnuItemServerStop = new System.Windows.Forms.MenuItem();
			this._mnuItemSeparator1 = new System.Windows.Forms.MenuItem();
			this._mnuItemAccept = new System.Windows.Forms.MenuItem();
			this._mnuItemReject = new System.Windows.Forms.MenuItem();
			this._mnuItemSeparator2 = new System.Windows.Forms.MenuItem();
			this._mnuItemDelete = new System.Windows.Forms.MenuItem();
			this._mnuItemSeparator3 = new System.Windows.Forms.MenuItem();
			this._mnuItemSettings = new System.Windows.Forms.MenuItem();
			this._mnuTools = new System.Windows.Forms.MenuItem();
			this._mnuItemOptions = new System.Windows.Forms.MenuItem();
			this._mnuHelp = new System.Windows.Forms.MenuItem();
			this._mnuItemHelp = new System.Windows.Forms.MenuItem();
			this._mnuItemAbout = new System.Windows.Forms.MenuItem();
			this._statusBar = new System.Windows.Forms.StatusBar();
			this._sbReady = new System.Windows.Forms.StatusBarPanel();
			this._sbStateServers = new System.Windows.Forms.StatusBarPanel();
			this._sbWebServers = new System.Windows.Forms.StatusBarPanel();
			this._sbClients = new System.Windows.Forms.StatusBarPanel();
			this._sbConnections = new System.Windows.Forms.StatusBarPanel();
			this._mainPanel = new System.Windows.Forms.Panel();
			this._splitter = new System.Windows.Forms.Splitter();
			this._toolBar = new System.Windows.Forms.ToolBar();
			this._toolBtnStart = new System.Windows.Forms.ToolBarButton();
			this._toolBtnStop = new System.Windows.Forms.ToolBarButton();
			this._toolBtnSeparator1 = new System.Windows.Forms.ToolBarButton();
			this._toolBtnAccept = new System.Windows.Forms.ToolBarButton();
			this._toolBtnReject = new System.Windows.Forms.ToolBarButton();
			this._toolBtnSeparator2 = new System.Windows.Forms.ToolBarButton();
			this._toolBtnDelete = new System.Windows.Forms.ToolBarButton();
			this._toolBarImageList = new System.Windows.Forms.ImageList(this.components);
			this._listView = new StateMirror.PropertyListView();
			this._treeView = new StateMirror.ExplorerTreeView();
			((System.ComponentModel.ISupportInitialize)(this._sbReady)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this._sbStateServers)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this._sbWebServers)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this._sbClients)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this._sbConnections)).BeginInit();
			this._mainPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// _mainMenu
			// 
			this._mainMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this._mnuFile,
																					  this._mnuServer,
																					  this._mnuTools,
																					  this._mnuHelp});
			// 
			// _mnuFile
			// 
			this._mnuFile.Index = 0;
			this._mnuFile.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					 this._mnuItemExit});
			this._mnuFile.Text = "&File";
			// 
			// _mnuItemExit
			// 
			this._mnuItemExit.Index = 0;
			this._mnuItemExit.Text = "E&xit";
			this._mnuItemExit.Click += new System.EventHandler(this.OnExit);
			// 
			// _mnuServer
			// 
			this._mnuServer.Enabled = false;
			this._mnuServer.Index = 1;
			this._mnuServer.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					   this._mnuItemServerStart,
																					   this._mnuItemServerStop,
																					   this._mnuItemSeparator1,
																					   this._mnuItemAccept,
																					   this._mnuItemReject,
																					   this._mnuItemSeparator2,
																					   this._mnuItemDelete,
																					   this._mnuItemSeparator3,
																					   this._mnuItemSettings});
			this._mnuServer.Text = "&Server";
			// 
			// _mnuItemServerStart
			// 
			this._mnuItemServerStart.Index = 0;
			this._mnuItemServerStart.Text = "&Start";
			this._mnuItemServerStart.Click += new System.EventHandler(this.OnServerStart);
			// 
			// _mnuItemServerStop
			// 
			this._mnuItemServerStop.Index = 1;
			this._mnuItemServerStop.Text = "St&op";
			this._mnuItemServerStop.Click += new System.EventHandler(this.OnServerStop);
			// 
			// _mnuItemSeparator1
			// 
			this._mnuItemSeparator1.Index = 2;
			this._mnuItemSeparator1.Text = "-";
			// 
			// _mnuItemAccept
			// 
			this._mnuItemAccept.Index = 3;
			this._mnuItemAccept.Shortcut = System.Windows.Forms.Shortcut.CtrlA;
			this._mnuItemAccept.Text = "&Accept items";
			this._mnuItemAccept.Click += new System.EventHandler(this.OnServerAccept);
			// 
			// _mnuItemReject
			// 
			this._mnuItemReject.Index = 4;
			this._mnuItemReject.Shortcut = System.Windows.Forms.Shortcut.CtrlR;
			this._mnuItemReject.Text = "&Reject items";
			this._mnuItemReject.Click += new System.EventHandler(this.OnServerReject);
			// 
			// _mnuItemSeparator2
			// 
			this._mnuItemSeparator2.Index = 5;
			this._mnuItemSeparator2.Text = "-";
			// 
			// _mnuItemDelete
			// 
			this._mnuItemDelete.Index = 6;
			this._mnuItemDelete.Shortcut = System.Windows.Forms.Shortcut.Del;
			this._mnuItemDelete.Text = "&Delete";
			this._mnuItemDelete.Click += new System.EventHandler(this.OnServerDelete);
			// 
			// _mnuItemSeparator3
			// 
			this._mnuItemSeparator3.Index = 7;
			this._mnuItemSeparator3.Text = "-";
			// 
			// _mnuItemSettings
			// 
			this._mnuItemSettings.Index = 8;
			this._mnuItemSettings.Text = "&Settings...";
			this._mnuItemSettings.Click += new System.EventHandler(this.OnServerSettings);
			// 
			// _mnuTools
			// 
			this._mnuTools.Index = 2;
			this._mnuTools.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this._mnuItemOptions});
			this._mnuTools.Text = "&Tools";
			// 
			// _mnuItemOptions
			// 
			this._mnuItemOptions.Index = 0;
			this._mnuItemOptions.Text = "&Options...";
			this._mnuItemOptions.Click += new System.EventHandler(this.OnOptions);
			// 
			// _mnuHelp
			// 
			this._mnuHelp.Index = 3;
			this._mnuHelp.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					 this._mnuItemHelp,
																					 this._mnuItemAbout});
			this._mnuHelp.Text = "&Help";
			// 
			// _mnuItemHelp
			// 
			this._mnuItemHelp.Index = 0;
			this._mnuItemHelp.Shortcut = System.Windows.Forms.Shortcut.F1;
			this._mnuItemHelp.Text = "&Help";
			this._mnuItemHelp.Click += new System.EventHandler(this.OnHelp);
			// 
			// _mnuItemAbout
			// 
			this._mnuItemAbout.Index = 1;
			this._mnuItemAbout.Text = "&About";
			this._mnuItemAbout.Click += new System.EventHandler(this.OnAbout);
			// 
			// _statusBar
			// 
			this._statusBar.Location = new System.Drawing.Point(0, 333);
			this._statusBar.Name = "_statusBar";
			this._statusBar.Panels.AddRange(new System.Windows.Forms.StatusBarPanel[] {
																						  this._sbReady,
																						  this._sbStateServers,
																						  this._sbWebServers,
																						  this._sbClients,
																						  this._sbConnections});
			this._statusBar.RightToLeft = System.Windows.Forms.RightToLeft.No;
			this._statusBar.ShowPanels = true;
			this._statusBar.Size = new System.Drawing.Size(592, 20);
			this._statusBar.TabIndex = 4;
			this._statusBar.Text = "Ready";
			// 
			// _sbReady
			// 
			this._sbReady.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Spring;
			this._sbReady.BorderStyle = System.Windows.Forms.StatusBarPanelBorderStyle.None;
			this._sbReady.Name = "_sbReady";
			this._sbReady.Text = "Ready";
			this._sbReady.Width = 207;
			// 
			// _sbStateServers
			// 
			this._sbStateServers.Alignment = System.Windows.Forms.HorizontalAlignment.Right;
			this._sbStateServers.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Contents;
			this._sbStateServers.Name = "_sbStateServers";
			this._sbStateServers.Text = "State servers: 0";
			this._sbStateServers.Width = 93;
			// 
			// _sbWebServers
			// 
			this._sbWebServers.Alignment = System.Windows.Forms.HorizontalAlignment.Right;
			this._sbWebServers.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Contents;
			this._sbWebServers.Name = "_sbWebServers";
			this._sbWebServers.Text = "Web servers: 0";
			this._sbWebServers.Width = 90;
			// 
			// _sbClients
			// 
			this._sbClients.Alignment = System.Windows.Forms.HorizontalAlignment.Right;
			this._sbClients.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Contents;
			this._sbClients.Name = "_sbClients";
			this._sbClients.Text = "Clients: 0 ";
			this._sbClients.Width = 61;
			// 
			// _sbConnections
			// 
			this._sbConnections.Alignment = System.Windows.Forms.HorizontalAlignment.Right;
			this._sbConnections.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Contents;
			this._sbConnections.Name = "_sbConnections";
			this._sbConnections.Text = "Server connections: 0";
			this._sbConnections.Width = 124;
			// 
			// _mainPanel
			// 
			this._mainPanel.Controls.Add(this._listView);
			this._mainPanel.Controls.Add(this._splitter);
			this._mainPanel.Controls.Add(this._treeView);
			this._mainPanel.Controls.Add(this._toolBar);
			this._mainPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this._mainPanel.Location = new System.Drawing.Point(0, 0);
			this._mainPanel.Name = "_mainPanel";
			this._mainPanel.Size = new System.Drawing.Size(592, 333);
			this._mainPanel.TabIndex = 5;
			// 
			// _splitter
			// 
			this._splitter.Location = new System.Drawing.Point(280, 38);
			this._splitter.Name = "_splitter";
			this._splitter.Size = new System.Drawing.Size(4, 295);
			this._splitter.TabIndex = 2;
			this._splitter.TabStop = false;
			// 
			// _toolBar
			// 
			this._toolBar.Appearance = System.Windows.Forms.ToolBarAppearance.Flat;
			this._toolBar.Buttons.AddRange(new System.Windows.Forms.ToolBarButton[] {
																						this._toolBtnStart,
																						this._toolBtnStop,
																						this._toolBtnSeparator1,
																						this._toolBtnAccept,
																						this._toolBtnReject,
																						this._toolBtnSeparator2,
																						this._toolBtnDelete});
			this._toolBar.ButtonSize = new System.Drawing.Size(26, 26);
			this._toolBar.DropDownArrows = true;
			this._toolBar.ImageList = this._toolBarImageList;
			this._toolBar.Location = new System.Drawing.Point(0, 0);
			this._toolBar.Name = "_toolBar";
			this._toolBar.ShowToolTips = true;
			this._toolBar.Size = new System.Drawing.Size(592, 38);
			this._toolBar.TabIndex = 4;
			this._toolBar.ButtonClick += new System.Windows.Forms.ToolBarButtonClickEventHandler(this.OnToolBarBtnClick);
			// 
			// _toolBtnStart
			// 
			this._toolBtnStart.ImageIndex = 0;
			this._toolBtnStart.Name = "_toolBtnStart";
			this._toolBtnStart.ToolTipText = "Start server";
			// 
			// _toolBtnStop
			// 
			this._toolBtnStop.ImageIndex = 1;
			this._toolBtnStop.Name = "_toolBtnStop";
			this._toolBtnStop.ToolTipText = "Stop server";
			// 
			// _toolBtnSeparator1
			// 
			this._toolBtnSeparator1.Name = "_toolBtnSeparator1";
			this._toolBtnSeparator1.Style = System.Windows.Forms.ToolBarButtonStyle.Separator;
			// 
			// _toolBtnAccept
			// 
			this._toolBtnAccept.ImageIndex = 2;
			this._toolBtnAccept.Name = "_toolBtnAccept";
			this._toolBtnAccept.ToolTipText = "Accept items (Ctrl+A)";
			// 
			// _toolBtnReject
			// 
			this._toolBtnReject.ImageIndex = 3;
			this._toolBtnReject.Name = "_toolBtnReject";
			this._toolBtnReject.ToolTipText = "Reject items (Ctrl+R)";
			// 
			// _toolBtnSeparator2
			// 
			this._toolBtnSeparator2.Name = "_toolBtnSeparator2";
			this._toolBtnSeparator2.Style = System.Windows.Forms.ToolBarButtonStyle.Separator;
			// 
			// _toolBtnDelete
			// 
			this._toolBtnDelete.ImageIndex = 4;
			this._toolBtnDelete.Name = "_toolBtnDelete";
			this._toolBtnDelete.ToolTipText = "Delete (Del)";
			// 
			// _toolBarImageList
			// 
			this._toolBarImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("_toolBarImageList.ImageStream")));
			this._toolBarImageList.TransparentColor = System.Drawing.Color.Transparent;
			this._toolBarImageList.Images.SetKeyName(0, "");
			this._toolBarImageList.Images.SetKeyName(1, "");
			this._toolBarImageList.Images.SetKeyName(2, "");
			this._toolBarImageList.Images.SetKeyName(3, "");
			this._toolBarImageList.Images.SetKeyName(4, "");
			this._toolBarImageList.Images.SetKeyName(5, "");
			this._toolBarImageList.Images.SetKeyName(6, "");
			this._toolBarImageList.Images.SetKeyName(7, "");
			this._toolBarImageList.Images.SetKeyName(8, "");
			this._toolBarImageList.Images.SetKeyName(9, "");
			// 
			// _listView
			// 
			this._listView.AutoArrange = false;
			this._listView.Dock = System.Windows.Forms.DockStyle.Fill;
			this._listView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
			this._listView.HideSelection = false;
			this._listView.LabelWrap = false;
			this._listView.Location = new System.Drawing.Point(284, 38);
			this._listView.MultiSelect = false;
			this._listView.Name = "_listView";
			this._listView.Size = new System.Drawing.Size(308, 295);
			this._listView.TabIndex = 3;
			this._listView.UseCompatibleStateImageBehavior = false;
			this._listView.View = System.Windows.Forms.View.Details;
			// 
			// _treeView
			// 
			this._treeView.CausesValidation = false;
			this._treeView.DeadClientTimeout = 10000;
			this._treeView.DeadServerTimeout = 3000;
			this._treeView.Dock = System.Windows.Forms.DockStyle.Left;
			this._treeView.ImageIndex = 0;
			this._treeView.ItemHeight = 18;
			this._treeView.Location = new System.Drawing.Point(0, 38);
			this._treeView.Name = "_treeView";
			this._treeView.SelectedImageIndex = 0;
			this._treeView.ShowRootLines = false;
			this._treeView.Size = new System.Drawing.Size(280, 295);
			this._treeView.TabIndex = 1;
			// 
			// ExplorerForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(592, 353);
			this.Controls.Add(this._mainPanel);
			this.Controls.Add(this._statusBar);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Menu = this._mainMenu;
			this.Name = "ExplorerForm";
			this.Text = "StateMirror Explorer";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.OnClosing);
			((System.ComponentModel.ISupportInitialize)(this._sbReady)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this._sbStateServers)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this._sbWebServers)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this._sbClients)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this._sbConnections)).EndInit();
			this._mainPanel.ResumeLayout(false);
			this._mainPanel.PerformLayout();
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			// Main is marked STAThread because Windows Forms needs a single-threaded apartment on
			// the UI thread.
			Application.EnableVisualStyles();
			Application.Run(new ExplorerForm());
		} // Main

		#region Command Handlers

		void OnServerStart(object sender, System.EventArgs e)
		{
			// Toolbar buttons are never disabled, only re-imaged, so this check on both the menu
			// and the item is what blocks an action that does not apply to the current selection.
			if (_mnuServer.Enabled && _mnuItemServerStart.Enabled)
				_treeView.OnServerStart(sender, e);
		} // OnServerStart

		 void OnServerStop(object sender, System.EventArgs e)
		{
			if (_mnuServer.Enabled && _mnuItemServerStop.Enabled)
				_treeView.OnServerStop(sender, e);
		} // OnServerStop

		void OnServerAccept(object sender, System.EventArgs e)
		{
			if (_mnuServer.Enabled && _mnuItemAccept.Enabled)
				_treeView.OnServerAccept(sender, e);
		} // OnServerAccept

		void OnServerReject(object sender, System.EventArgs e)
		{
			if (_mnuServer.Enabled && _mnuItemReject.Enabled)
				_treeView.OnServerReject(sender, e);
		} // OnServerReject

		void OnServerDelete(object sender, System.EventArgs e)
		{
			if (_mnuServer.Enabled && _mnuItemDelete.Enabled)
				_treeView.OnServerDelete(sender, e);
		} // OnServerDelete

		#endregion Command Handlers

		#region Helper Functions

		/// <summary>
		/// Reports event of selection change in tree view.
		/// </summary>
		/// <param name="node">Currently selected tree view node.</param>
		public void OnSelectionChanged(ExplorerTreeNode node)
		{
			// For a state server the actions follow its state; for example, an alive server that
			// accepts items gets Start off, Stop on, Accept off, Reject on and Delete off.
			if (node.NodeType == TreeNodeType.StateServer)
			{
				ExplorerTreeNodeStateServer serverNode = (ExplorerTreeNodeStateServer)node;

				_mnuServer.Enabled = true;
				_mnuItemServerStart.Enabled = !serverNode.Alive;
				_mnuItemServerStop.Enabled = serverNode.Alive;
				_mnuItemAccept.Enabled = !serverNode.AcceptsItems && serverNode.Alive;
				_mnuItemReject.Enabled = serverNode.AcceptsItems && serverNode.Alive;
				_mnuItemDelete.Enabled = !serverNode.Alive;
				_mnuItemSettings.Enabled = true;
			} // if
			else if (node.NodeType == TreeNodeType.WebServer)
			{
				ExplorerTreeNodeWebServer serverNode = (ExplorerTreeNodeWebServer)node;

				_mnuServer.Enabled = true;
				_mnuItemServerStart.Enabled = false;
				_mnuItemServerStop.Enabled = false;
				_mnuItemAccept.Enabled = false;
				_mnuItemReject.Enabled = false;
				_mnuItemDelete.Enabled = !serverNode.Alive;
				_mnuItemSettings.Enabled = serverNode.Alive;

				_mnuItemSettings.Enabled = true;
			} // else if
			else
			{
				// For other node types the item flags keep their old values, but the disabled
				// Server menu alone turns every toolbar image and command off.
				_mnuServer.Enabled = false;
				_mnuItemSettings.Enabled = false;
			} // else

			// Each enabled image has its disabled twin five slots later in the image list, so
			// Start uses 0 or 5, Stop 1 or 6, and so on up to Delete with 4 or 9.
			_toolBtnStart.ImageIndex = _mnuServer.Enabled && _mnuItemServerStart.Enabled ? 0 : 5;
			_toolBtnStop.ImageIndex = _mnuServer.Enabled && _mnuItemServerStop.Enabled ? 1 : 6;
			_toolBtnAccept.ImageIndex = _mnuServer.Enabled && _mnuItemAccept.Enabled ? 2 : 7;
			_toolBtnReject.ImageIndex = _mnuServer.Enabled && _mnuItemReject.Enabled ? 3 : 8;
			_toolBtnDelete.ImageIndex = _mnuServer.Enabled && _mnuItemDelete.Enabled ? 4 : 9;
		} // OnSelectionChanged

		/// <summary>
		/// Updates count of servers in status bar.
		/// </summary>
		/// <param name="stateServers">Count of state servers.</param>
		/// <param name="conns">Count of connections aeccepted by all state servers.</param>
		public void UpdateServerCount(int stateServers, int conns)
		{
			_sbStateServers.Text = String.Format("State servers: {0} ", stateServers);
			// Overwrites the design-time "Server connections" label with the shorter "Connections"
			// text.
			_sbConnections.Text = String.Format("Connections: {0} ", conns);
		} // UpdateServerCount

		/// <summary>
		/// Updates count of clients in status bar.
		/// </summary>
		/// <param name="webServers">Count of web servers.</param>
		/// <param name="clients">Count of clients.</param>
		public void UpdateClientCount(int webServers, int clients)
		{
			_sbWebServers.Text = String.Format("Web servers: {0} ", webServers);
			_sbClients.Text = String.Format("Clients: {0} ", clients);
		} // UpdateClientCount

		#endregion Helper Functions

		#region Other handlers

		void OnOptions(object sender, System.EventArgs e)
		{
			OptionsDlg dlg = new OptionsDlg();
			
			dlg.ShowDialog(this);
		} // OnOptions

		void OnToolBarBtnClick(object sender, System.Windows.Forms.ToolBarButtonClickEventArgs e)
		{
			// Separator buttons match none of the branches, so clicking them does nothing.
			if (e.Button == _toolBtnStart)
			{
				OnServerStart(sender, e);
			} // if
			else if (e.Button == _toolBtnStop)
			{
				OnServerStop(sender, e);
			} // else if
			else if (e.Button == _toolBtnAccept)
			{
				OnServerAccept(sender, e);
			} // else if
			else if (e.Button == _toolBtnReject)
			{
				OnServerReject(sender, e);
			} // else if
			else if (e.Button == _toolBtnDelete)
			{
				OnServerDelete(sender, e);
			} // else if
		} // OnToolBarBtnClick

		void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Saved as six comma-separated integers: X, Y, width, height, window state, splitter
			// position; RestoreWindowPosition reads them in the same order, so both must change
			// together. A minimized window is saved as it was before, in the normal state.
			bool minimized = WindowState == FormWindowState.Minimized;
			Rectangle bounds = minimized ? RestoreBounds : Bounds;
			string res = String.Format("{0},{1},{2},{3},{4},{5}",
				bounds.X,
				bounds.Y,
				bounds.Width,
				bounds.Height,
				(int)(minimized ? FormWindowState.Normal : WindowState),
				_splitter.SplitPosition);

			// Stored under the same key and value name that RestoreWindowPosition reads.
			RegistryHelper.SetValue(Settings.Explorer.RootKey, Settings.Explorer.WindowPosition, res);
		} // OnClosing

		void RestoreWindowPosition()
		{
			string str;

			try
			{
				// On a first run the default empty string splits into a single empty item,
				// Int32.Parse throws, and the designer's layout stays as it is.
				str = (string)RegistryHelper.GetValue(Settings.Explorer.RootKey, Settings.Explorer.WindowPosition, String.Empty);

				string[] items = str.Split(',');
				// Fields are applied one by one, so a bad value partway through leaves the earlier
				// ones applied; for example, "100,50,800,600,2,280" gives location (100,50), size
				// 800x600, FormWindowState 2 (Maximized) and splitter 280.
				Location = new Point(Int32.Parse(items[0]), Int32.Parse(items[1]));
				Size = new Size(Int32.Parse(items[2]), Int32.Parse(items[3]));
				WindowState = (FormWindowState)Int32.Parse(items[4]);
				_splitter.SplitPosition = Int32.Parse(items[5]);
			}
			catch (Exception)
			{
			} // catch
		} // RestoreWindowPosition

		void OnExit(object sender, System.EventArgs e)
		{
			Close();
		} // OnExit

		void OnHelp(object sender, System.EventArgs e)
		{
			// The help topic depends on which pane has focus, with the general explorer page as
			// the fallback.
			if (_treeView.Focused)
			{
				Help.ShowHelp(this, "StateMirror.chm", HelpNavigator.Topic, "Content\\Components\\DeploymentView.html");
			}
			else if (_listView.Focused)
			{
				Help.ShowHelp(this, "StateMirror.chm", HelpNavigator.Topic, "Content\\Components\\PropertiesView.html");
			}
			else
			{
				Help.ShowHelp(this, "StateMirror.chm", HelpNavigator.Topic, "Content\\Components\\Explorer.html");
			} // else
		} // OnHelp

		void OnAbout(object sender, System.EventArgs e)
		{
			About dlg = new About();

			dlg.ShowDialog(this);
		} // OnAbout

		void OnServerSettings(object sender, System.EventArgs e)
		{
			// Guarded like the other server commands, because Settings can be disabled while the
			// Server menu is still enabled.
			if (_mnuServer.Enabled && _mnuItemSettings.Enabled)
				_treeView.OnServerSettings(sender, e);
		} // OnServerSettings

		#endregion Other handlers
    }
}

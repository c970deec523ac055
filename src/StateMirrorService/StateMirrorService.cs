using System.ServiceProcess;

namespace StateMirror
{
	/// <summary>
	/// The state server as a service: runs ClusterServer from start to stop.
	/// </summary>
	public class StateMirrorService : ServiceBase
	{
		private ClusterServer _server = null;

		private System.ComponentModel.Container components = null;

		public StateMirrorService()
		{
			InitializeComponent();
		}

		// The main entry point for the process
		static void Main()
		{
			ServiceBase.Run(new ServiceBase[] { new StateMirrorService() });
		}

		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
			this.ServiceName = "StateMirrorService";
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		protected override void OnStart(string[] args)
		{
			_server = new ClusterServer();
			_server.Initialize();
		}

		protected override void OnStop()
		{
			_server.ShutDown();
		}
	}
}

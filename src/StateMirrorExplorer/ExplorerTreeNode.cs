/*
 * Defines the nodes of an explorer tree view. The base node holds a type, a lookup key and a
 * property table. The server node adds liveness and removal flags. The state-server and web-server
 * nodes set their icon from liveness, and for state servers also from load. Each node uses its
 * TreeNodeType value as its default image index.
 */
using System.Collections;
using System.Windows.Forms;

namespace StateMirror
{
	public class ExplorerTreeNode : TreeNode
	{
		protected TreeNodeType _nodeType;
		protected string _key;
		protected Hashtable _props;

		/// <summary>
		/// Passing (int)nodeType as both image and selected image ties every TreeNodeType value to
		/// an icon position in the tree's image list.
		/// </summary>
		public ExplorerTreeNode(string name, string key, TreeNodeType nodeType)
			: base(name, (int)nodeType, (int)nodeType)
		{
			_props = new Hashtable();
			_key = key;
			_nodeType = nodeType;
		}

		#region Public methods
		public TreeNodeType NodeType
		{
			get { return _nodeType; }
		}

		public string Key
		{
			get { return _key; }
		}

		public Hashtable Props
		{
			get { return _props; }
		}
		#endregion
	}

	public class ExplorerTreeNodeServer : ExplorerTreeNode
	{
		protected bool _alive = false;
		protected bool _markedForRemoval = false;

		public ExplorerTreeNodeServer(string name, string key, TreeNodeType nodeType)
			: base(name, key, nodeType)
		{
		}
		#region Public methods
		public bool Alive
		{
			get { return _alive; }
		}

		public bool MarkedForRemoval
		{
			get { return _markedForRemoval; }
			set { _markedForRemoval = value; }
		}
		#endregion
	}

	public class ExplorerTreeNodeStateServer : ExplorerTreeNodeServer
	{
		protected bool _acceptsItems = true;

		public ExplorerTreeNodeStateServer(string name, string key)
			: 	base(name, key, TreeNodeType.StateServer)
		{
		}
		#region Public methods
		public bool AcceptsItems
		{
			get { return _acceptsItems; }
			set { _acceptsItems = value; }
		}

		/// <summary>
		/// A dead server gets image 11 whatever its load. Load below 25 keeps the StateServer icon,
		/// 25–49 gives 8, 50–74 gives 9, and 75 or more gives 10, so load 60 shows image 9.
		/// </summary>
		public void SetAppearance(bool alive, ushort load)
		{
			_alive = alive;
			if (!_alive)
			{
				ImageIndex = 11;
			}
			else if (load < 25)
			{
				ImageIndex = (int)TreeNodeType.StateServer;
			}
			else if (load < 50)
			{
				ImageIndex = 8;
			}
			else if (load < 75)
			{ 
				ImageIndex = 9;
			}
			else
			{
				ImageIndex = 10;
			}
			// Copying the index keeps the icon the same when the node is selected.
			SelectedImageIndex = ImageIndex;
		}
		#endregion
	}

	public class ExplorerTreeNodeWebServer : ExplorerTreeNodeServer
	{
		public ExplorerTreeNodeWebServer(string name, string key) :
			base(name, key, TreeNodeType.WebServer)
		{
		}
		#region Public methods
		/// <summary>
		/// A live server keeps the WebServer icon, and a dead one shows image 12.
		/// </summary>
		public void SetAppearance(bool alive)
		{
			_alive = alive;
			if (_alive)
			{
				ImageIndex = (int)TreeNodeType.WebServer;
			}
			else
			{
				ImageIndex = 12;
			}
			SelectedImageIndex = ImageIndex;
		}
		#endregion
	}
}

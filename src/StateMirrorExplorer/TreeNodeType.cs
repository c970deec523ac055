namespace StateMirror
{
	/// <summary>
	/// Kind of a node of the Explorer tree; the value is also the node's image index.
	/// </summary>
	public enum TreeNodeType
	{
		Root = 0,
		ServerRoot = 1,
		ClientRoot = 2,
		StateServer = 3,
		WebServer = 4,
		Client = 5,
		ServerConnection = 6,
		ClientConnection = 7
	}
}

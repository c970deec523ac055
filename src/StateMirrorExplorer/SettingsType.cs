namespace StateMirror
{
	/// <summary>
	/// Which branch of the settings the settings dialog shows and saves.
	/// </summary>
	public enum SettingsType
	{
		StateServer,
		WebServer
	}
}

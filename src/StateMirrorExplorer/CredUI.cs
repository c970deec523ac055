namespace StateMirror
{
	using System;
	using System.Runtime.InteropServices;

	/// <summary>
	/// CREDUI_INFO of the Windows credentials UI (credui.dll).
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
	public struct CREDUI_INFO
	{
		public int cbSize;
		public IntPtr hwndParent;
		public string pszMessageText;
		public string pszCaptionText;
		public IntPtr hbmBanner;
	}

	/// <summary>
	/// CREDUI_FLAGS_* values of CredUIPromptForCredentials.
	/// </summary>
	[Flags]
	public enum CREDUI_FLAGS
	{
		SHOW_SAVE_CHECK_BOX = 0x40,
		ALWAYS_SHOW_UI = 0x80,
		GENERIC_CREDENTIALS = 0x40000
	}

	/// <summary>
	/// Results of CredUIPromptForCredentials, Windows error codes.
	/// </summary>
	public enum CredUIReturnCodes
	{
		NO_ERROR = 0,
		ERROR_INVALID_PARAMETER = 87,
		ERROR_INSUFFICIENT_BUFFER = 122,
		ERROR_INVALID_FLAGS = 1004,
		ERROR_NOT_FOUND = 1168,
		ERROR_CANCELLED = 1223,
		ERROR_NO_SUCH_LOGON_SESSION = 1312,
		ERROR_INVALID_ACCOUNT_NAME = 1315
	}
}

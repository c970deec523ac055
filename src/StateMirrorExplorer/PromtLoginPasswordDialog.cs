/*
 * Prompts the user through the Windows credential dialog in credui.dll for an account on a remote
 * machine and keeps the login and password that were entered. Set Text (the caption) and
 * RemoteMachine before calling Show. Show builds a CREDUI_INFO, calls the prompt with
 * 256-character buffers and turns the return code into a short ErrorMessage. RemoteLogin and
 * RemotePassword are assigned only on NO_ERROR, so after a failed call they keep the values from
 * an earlier successful call, or null.
 */
namespace StateMirror
{
	using System;
	using System.Text;
	using System.Windows.Forms;
	using System.Runtime.InteropServices;

	public class PromtLoginPasswordDialog
	{
		/// <summary>
		/// The W entry point with Unicode marshalling writes the typed user name and password into
		/// the StringBuilders, with the max lengths given in characters.
		/// </summary>
		[DllImport("credui.dll", EntryPoint="CredUIPromptForCredentialsW", CharSet=CharSet.Unicode)]
		private static extern CredUIReturnCodes CredUIPromptForCredentials(ref CREDUI_INFO credUIInfo,
			string targetName,
			IntPtr reserved1, 
			int iError, 
			StringBuilder userName,
			int maxUserName,
			StringBuilder password,
			int maxPassword,
			ref int iSave,
			CREDUI_FLAGS flags);

		[DllImport("credui.dll", EntryPoint="CredUIConfirmCredentialsW", CharSet=CharSet.Unicode)]
		private static extern CredUIReturnCodes CredUIConfirmCredentials(string targetName,[MarshalAs(UnmanagedType.Bool)] bool confirm);

		private string _text;
		private string _remoteMachine;
		private string _remoteLogin;
		private string _remotePassword;
		private string _errorMessage;

		public string ErrorMessage {
			get { return _errorMessage; }
		}

		public string RemoteMachine
		{
			get { return _remoteMachine; }
			set { _remoteMachine = value; }
		}

		public string Text
		{
			get { return _text; }
			set { _text = value; }
		}

		public string RemoteLogin {
			get { return _remoteLogin; }
		}

		public string RemotePassword {
			get { return _remotePassword; }
		}

		// Returns one of predefined return-codes
		public CredUIReturnCodes Show(IWin32Window owner) {
			// intialize return code
			CredUIReturnCodes result; 
			// create a container for first dialog information
			CREDUI_INFO credui = new CREDUI_INFO();
			// set message title
			credui.pszCaptionText = _text;
			// set message main text			
			credui.pszMessageText = string.Format("Enter the name and password of an account with permissions for {0}.",_remoteMachine);
			// set window handle parent
			if (owner != null) credui.hwndParent = owner.Handle;
			// get the size of the object in memory
			credui.cbSize = Marshal.SizeOf(credui);

			// initialize buffer
			int saveDialogBox = 0;

			// A capacity of 256 matches the maxUserName and maxPassword arguments passed below, so
			// the dialog never writes past the buffer.
			StringBuilder loginStrBuilder = new StringBuilder(256);
			StringBuilder passwordStrBuilder = new StringBuilder(256);

			// ALWAYS_SHOW_UI shows the dialog even when a credential is already stored for this
			// target, and GENERIC_CREDENTIALS treats the machine name as a generic target rather
			// than a Windows domain one.
			result = CredUIPromptForCredentials(ref credui,
                 _remoteMachine,
                 IntPtr.Zero,
                 0,
                 loginStrBuilder, 256,
                 passwordStrBuilder, 256,
                 ref saveDialogBox,
                 CREDUI_FLAGS.SHOW_SAVE_CHECK_BOX |
                 CREDUI_FLAGS.ALWAYS_SHOW_UI |
                 CREDUI_FLAGS.GENERIC_CREDENTIALS
                 );

			switch(result) {
				case CredUIReturnCodes.ERROR_CANCELLED: 
					_errorMessage = "Cancelled";
					break;
				case CredUIReturnCodes.ERROR_INVALID_PARAMETER:
				// These three codes all come from bad arguments to the prompt, so they share one
				// message.
				case CredUIReturnCodes.ERROR_INSUFFICIENT_BUFFER:
				case CredUIReturnCodes.ERROR_INVALID_FLAGS:
					_errorMessage = "Invalid parameter";
					break;
				case CredUIReturnCodes.ERROR_INVALID_ACCOUNT_NAME:
					_errorMessage = "Invalid account name";
					break;
				case CredUIReturnCodes.ERROR_NO_SUCH_LOGON_SESSION:
					_errorMessage = "No such logon session";
					break;
				case CredUIReturnCodes.ERROR_NOT_FOUND:
					_errorMessage = "Host not found";
					break;
				case CredUIReturnCodes.NO_ERROR:
					// Only on success are the buffers copied out to the public properties.
					_remoteLogin = loginStrBuilder.ToString();
					_remotePassword = passwordStrBuilder.ToString();
					_errorMessage = "Success";
					break;

				// Any code not listed above falls here.
				default:
					_errorMessage = "Error connection to remote host";
					break;
			}
			return result;
		}
	}
}

using System;
using System.Security.Principal;
using System.Runtime.InteropServices;

namespace CodePlex.SharePointInstaller
{
	/// <summary>
	/// Private imperseonation function
	/// </summary>
	public class WindowsImpersonator: IDisposable
	{
		private WindowsImpersonationContext impersonationContext=null;
        private String username = String.Empty;
        private String password = String.Empty;
        private String domain = String.Empty;

		/// <summary>
		/// SetLastError lets Marshal.GetLastWin32Error report why LogonUser failed.
		/// </summary>
		[DllImport("advapi32.dll", SetLastError=true)]
		private static extern bool LogonUser(
            string lpszUsername, 
            string lpszDomain, 
            string lpszPassword, 
			int dwLogonType, 
            int dwLogonProvider, 
            ref IntPtr phToken);
		
		[DllImport("kernel32.dll",CharSet=System.Runtime.InteropServices.CharSet.Auto)]
		private static extern bool CloseHandle(
            IntPtr handle);

        // use as a dummy object when need one
		private WindowsImpersonator()
		{
			
		}
        /// <summary>
        /// Function to impersonate a user
        /// </summary>
        /// <param name="username">Username of the user</param>
        /// <param name="password">Password of the user</param>
        /// <param name="domain">Domain from which the user belongs</param>
		public WindowsImpersonator(String username, String password, String domain)
		{
			this.username = username;
			this.domain = domain;
			this.password = password;
		}
        /// <summary>
        /// Function to do login
        /// </summary>
        /// <returns></returns>
		private WindowsIdentity Logon()
		{
			IntPtr token = new IntPtr(0);
			token = IntPtr.Zero;
			
			// Type 8, network logon with cleartext credentials kept, yields a token usable for
			// impersonation.
			const int LOGON32_LOGON_NETWORK_CLEARTEXT = 8;
			const int LOGON32_PROVIDER_DEFAULT        = 0;
			bool returnValue = LogonUser(username, 
										 domain, 
										 password,
										 LOGON32_LOGON_NETWORK_CLEARTEXT,
										 LOGON32_PROVIDER_DEFAULT, 
										 ref token);
			
			if (returnValue == false) 
			{
				int	ret = Marshal.GetLastWin32Error();
				throw new System.Exception("User logon failed. Error Number: " + ret);
			}
			
			// WindowsIdentity duplicates the token, so the native handle can be closed right
			// after.
			var windowsIdentity = new WindowsIdentity(token);
			CloseHandle(token);
			return windowsIdentity;
		}

        /// <summary>
        /// Function to impersonate
        /// </summary>
        /// <returns></returns>
		public WindowsImpersonator Impersonate()
		{
            // With any credential null or empty this is a no-op and the code keeps running as the
            // current identity.
            if( (username != null) && (password != null) && (domain != null) &&
                (username.Length > 0) && (password.Length > 0) && (domain.Length > 0))
            {
                impersonationContext = Logon().Impersonate();
            }
			return this;
        }
        /// <summary>
        /// Function to revert impersonate
        /// </summary>
        /// <returns></returns>
		public void Undo()
		{
			if (impersonationContext != null)
			{
				impersonationContext.Undo();
			}
		}
        /// <summary>
        /// Function to dispose the context
        /// </summary>
		public void Dispose()
		{
			Undo();
		}
	}

	/// <summary>
	/// Its Dispose does nothing, so it can stand where an IDisposable is expected and no
	/// impersonation is wanted.
	/// </summary>
	public class DummyImpersonator: IDisposable
	{		
		public DummyImpersonator()
		{}
        /// <summary>
        /// Function to dispose the context
        /// </summary>
		public void Dispose()
		{}
	}
}

using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;

namespace ZenteVex.Tools
{
    /// <summary>
    /// Logs on as the given Windows account and impersonates it until Undo or Dispose; meant for a
    /// using block.
    /// </summary>
    public class WindowsImpersonator : IDisposable
	{
		#region Interop

        private const int LOGON32_LOGON_NETWORK_CLEARTEXT = 8;
        private const int LOGON32_PROVIDER_DEFAULT = 0;

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool LogonUser(
            string lpszUsername,
            string lpszDomain,
            string lpszPassword,
            int dwLogonType,
            int dwLogonProvider,
            ref IntPtr phToken
            );

        // Close Win32 Handle
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private extern static bool CloseHandle(IntPtr handle);

        #endregion

        #region Private Members
        private WindowsImpersonationContext impersonationContext;
        #endregion

        #region Credentials

        /// <summary>
        /// The username that will be used for impersonation.
        /// </summary>
        private string username = string.Empty;

        /// <summary>
        /// The password for the username 
        /// </summary>
        private string password = string.Empty;

        /// <summary>
        /// The target domain that will be used for impersonation.
        /// </summary>
        private string domain = string.Empty;

        #endregion

        #region Constructors
        private WindowsImpersonator()
		{
		}

		/// <summary>
		/// Constructor requiring target username and password.
		/// </summary>
        /// <param name="username">Target username.</param>
        /// <param name="password">Target password.</param>
        public WindowsImpersonator(string username, string password, string domain)
        {
            this.username = username;
            this.domain = domain;
            this.password = password;
		}
		#endregion

		#region Private methods
		/// <summary>
		/// Logon the target user on the current computer.
		/// </summary>
		/// <returns>Windowsidentity that fulfill the given username and password.</returns>
        private WindowsIdentity Logon()
        {
            IntPtr token = new System.IntPtr(0);
            token = IntPtr.Zero;
            // Network-cleartext logon keeps the credentials usable for outbound connections such
            // as a SQL Server sign-on.
            bool loggedOn = LogonUser(this.username, this.domain, this.password,
                                       LOGON32_LOGON_NETWORK_CLEARTEXT, //8
                                       LOGON32_PROVIDER_DEFAULT, //zero
                                      ref token);

            if (!loggedOn) //Check for error
            {
                int returnValue = Marshal.GetLastWin32Error();
                throw new Exception("User logon failed. Error Number: " + returnValue);
            }
            // WindowsIdentity takes its own duplicate of the token, so closing the original right
            // after is allowed.
            var id = new WindowsIdentity(token);

            CloseHandle(token); //don't forget to release the token to prevent resource leak

            return id;
        }
        #endregion

        #region Impersonation

        #region Impersonate
        /// <summary>
        /// Impersonate the given user identity	.
        /// </summary>
        /// <returns>Returns an impersonator object, want a disposable object</returns> 
        public WindowsImpersonator Impersonate()
        {
            // Any missing or empty username, password or domain skips logon, so the code keeps
            // running under the current identity.
            if (this.username != null && this.password != null && this.domain != null &&
                    this.username.Length != 0 && this.password.Length != 0 && this.domain.Length != 0)
                impersonationContext = Logon().Impersonate();    //Get the impersonation context
            
            return this;
        }
        #endregion

        #region Undo
        /// <summary>
        /// Revert to the system account identity.
        /// </summary>
        public void Undo()
        {
            if (impersonationContext != null)
                impersonationContext.Undo();
        }
        #endregion

        #region IDispose related

        /// <summary>
        /// Undo the impersonation if there is any impersonation returned. Ussually used in a using directive.
        /// </summary>
        public void Dispose()
        {
            this.Undo();
        }

        #endregion

        #endregion

    }
}

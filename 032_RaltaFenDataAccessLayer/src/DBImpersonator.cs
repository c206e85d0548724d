using System;
using System.Security.Principal;
using System.Runtime.InteropServices;

namespace RaltaFen.DataAccessLayer
{
    /// <summary>
    /// Create instance of DBImpersonator for database access impersonation
    /// </summary>
    class DBImpersonator : IDisposable
    {
        private System.Security.Principal.WindowsImpersonationContext impersonationContext;

        /// <summary>
        /// Logon with given credentials
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool LogonUser(  
            string lpszUsername,  
            string lpszDomain,  
            string lpszPassword,  
            int dwLogonType,  
            int dwLogonProvider,  
            ref IntPtr phToken);

        /// <summary>
        /// Close the logon handle
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]  
        private static extern bool CloseHandle(IntPtr handle);

        private string username = string.Empty;
        private string password = string.Empty;
        private string domain = string.Empty;

        /// <summary>
        /// Default constructor
        /// </summary>
        private DBImpersonator()
        {
        }

        /// <summary>
        /// Paramter constructor to set the impersonation credentials
        /// </summary>
        /// <param name="username">Username for impersonation which has privilege to access database</param>
        /// <param name="password">Password</param>
        /// <param name="domain">Active Direcoty domain name</param>
        public DBImpersonator(string username, string password, string domain)
        {
            this.username = username;
            this.domain = domain;
            this.password = password;
        }

        /// <summary>
        /// Create Windows Identity user token to access local resources
        /// </summary>
        /// <returns>Windows Identity</returns>
        private WindowsIdentity Logon()
        {
            IntPtr userToken = new IntPtr(0);
            userToken = IntPtr.Zero;
            // Logon type 8 is LOGON32_LOGON_NETWORK_CLEARTEXT and provider 0 is the default
            // provider. A logon failure throws here, so the caller never impersonates with an
            // invalid token.
            bool loggedOn = LogonUser(username, domain, password, 8, 0, ref userToken);
            if (!loggedOn)
            {
                int ret = Marshal.GetLastWin32Error();
                throw new System.Exception("User logon failed. Error Number: " + ret);
            }
            // WindowsIdentity duplicates the token it is given, so the raw handle can be closed
            // right after and the identity stays usable.
            WindowsIdentity newId = new WindowsIdentity(userToken);
            CloseHandle(userToken);
            return newId;
        }

        /// <summary>
        /// Impiersonate to the credentials provided with user which has the database access otherwise returns instance with current user login
        /// </summary>
        /// <returns></returns>
        public DBImpersonator Impersonate()
        {
            // All three credentials must be non-null and non-empty. If any is missing, no logon
            // happens and the instance keeps running as the current identity.
            if (username != null && password != null && domain != null && username.Length > 0 && password.Length > 0 && domain.Length > 0)
            {
                WindowsIdentity wi = Logon();
                // The context is kept so that Undo can restore the prior identity. Calling
                // Impersonate twice overwrites the first context, and then only the last one can
                // be undone.
                impersonationContext = wi.Impersonate();
            }
            return this;
        }

        /// <summary>
        /// Undo impersonation
        /// </summary>
        public void Undo()
        {
            // Null when Impersonate was never called or was skipped for missing credentials, so
            // Undo and Dispose do nothing in those cases.
            if (impersonationContext != null)
            {
                impersonationContext.Undo();
            }
        }

        /// <summary>
        /// Dispose the instance after job is done
        /// </summary>
        public void Dispose()
        {
            // Disposing only reverts the impersonation, so a using block guarantees the thread
            // returns to its own identity even when the work throws.
            Undo();
        }
    }

    /// <summary>
    /// Create Dummy impersonator to fake dispose the impersonating
    /// </summary>
    public class DummyImpersonator: IDisposable
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public DummyImpersonator()
        {
        }

        /// <summary>
        /// Fake dispose
        /// </summary>
        public void Dispose()
        {
        }
    }
}

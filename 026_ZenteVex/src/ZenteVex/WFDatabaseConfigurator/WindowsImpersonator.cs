/*
 * Runs code under another Windows account. The constructor stores credentials, Impersonate logs on
 * through the Win32 LogonUser call and impersonates the resulting identity on the current thread,
 * and Dispose undoes it. Impersonate returns the instance itself so a caller can wrap it in a
 * using block. If any credential is null or empty, nothing is impersonated and disposal does
 * nothing.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.Permissions;
using System.Security;
using Microsoft.Win32.SafeHandles;

namespace ZenteVex.WFDatabaseConfigurator
{
    /// <summary>
    /// Impersonates a Windows user with the provided credentials.
    /// Impersonation is skipped if username, password or domain is empty.
    /// </summary>
    public class WindowsImpersonator : IDisposable
    {
        /// <summary>
        /// Null until Impersonate actually logs on, so Undo and Dispose are harmless for a skipped
        /// impersonation.
        /// </summary>
        private WindowsImpersonationContext impersonationContext;

        private WindowsImpersonator()
        {
        }

        public WindowsImpersonator(String username, String password, String domain)
        {
            this.username = username;
            this.domain = domain;
            this.password = password;
        }

        // Logon using the provided credentials
        private WindowsIdentity Logon()
        {
            IntPtr token = new IntPtr(0);
            token = IntPtr.Zero;

            bool returnValue = LogonUser(username,
                                        domain,
                                        password,
                                        8,
                                        0,
                                        ref token);

            // A false return means no token was produced; the Win32 error is read immediately,
            // before another call can overwrite it.
            if (!returnValue)
            {
                int error = Marshal.GetLastWin32Error();
                throw new Exception("User logon failed. Error Number: " + error);
            }

            WindowsIdentity identity = new WindowsIdentity(token);
            // WindowsIdentity keeps its own duplicate of the token, so the logon handle is closed
            // here and is not leaked.
            CloseHandle(token);
            return identity;
        }

        // Impersonates the user, as returned by the Logon() function
        public WindowsImpersonator Impersonate()
        {
            if (username != null && password != null && domain != null && username.Length > 0 && password.Length > 0 && domain.Length > 0)
            {
                impersonationContext = Logon().Impersonate();
            }

            return this;
        }

        // Close the impersonated user context
        public void Undo()
        {
            if (impersonationContext != null)
            {
                impersonationContext.Undo();
            }
        }

        public void Dispose()
        {
            Undo();
        }

        #region Declarations
        //Platform Invoke for LogonUser and CloseHandle
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool LogonUser(string lpszUsername,
                                            string lpszDomain,
                                            string lpszPassword,
                                            int dwLogonType,
                                            int dwLogonProvider,
                                            ref IntPtr phToken);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private extern static bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Defaults to empty, so an instance made through the private constructor never
        /// impersonates.
        /// </summary>
        private String username = string.Empty; //database user
        private String password = string.Empty; //database password
        private String domain = string.Empty; //database domain
        #endregion
    }
}

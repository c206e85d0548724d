/*
 * Makes the calling thread act as the Windows user behind a logon token. ImpersonateValidUser
 * drops any impersonation already on the thread, duplicates the token, impersonates the duplicate
 * and returns the context whose Undo ends it. The Win32 imports are public, so callers can get a
 * token themselves, for example from LogonUser, which fills an IntPtr of the kind passed in here.
 */
using System;
using System.Security.Principal;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Talberen.Athena.AthenaEngine.Component
{
    public class ImpersonationUtil
    {
        public const int LOGON32_LOGON_INTERACTIVE = 2;
        public const int LOGON32_PROVIDER_DEFAULT = 0;

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int LogonUser(String lpszUserName,
            String lpszDomain, String lpszPassword, int dwLogonType,
            int dwLogonProvider, ref IntPtr phToken);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int DuplicateToken(IntPtr hToken,
            int impersonationLevel, ref IntPtr hNewToken);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool RevertToSelf();

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Closes the caller's token when done; use the two-argument overload with false to keep it
        /// open.
        /// </summary>
        public static WindowsImpersonationContext ImpersonateValidUser(IntPtr token)
        {
            return ImpersonateValidUser(token, true);
        }

        public static WindowsImpersonationContext ImpersonateValidUser(IntPtr token, bool blnCloseToken)
        {
            WindowsIdentity tempWindowsIdentity = null;
            IntPtr tokenDuplicate = IntPtr.Zero;
            try
            {
                // RevertToSelf and DuplicateToken report failure through their return values. Each
                // failure becomes a Win32Exception built from the last Win32 error, which
                // SetLastError on the imports keeps available.
                if (RevertToSelf())
                {
                    if (DuplicateToken(token, 2, ref tokenDuplicate) != 0)
                    {
                        tempWindowsIdentity = new WindowsIdentity(tokenDuplicate);
                        return tempWindowsIdentity.Impersonate();
                    }
                    else
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                }
                else
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            finally
            {
                // Runs on success and on every exception. With blnCloseToken true, the caller's
                // token is closed even when impersonation fails, so it must not be used or closed
                // again.
                if (blnCloseToken && token != IntPtr.Zero)
                {
                    CloseHandle(token);
                }
                if (tokenDuplicate != IntPtr.Zero)
                {
                    CloseHandle(tokenDuplicate);
                }
            }
        }
    }
}

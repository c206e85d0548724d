/*
 * Logs on a Windows account with LogonUser and impersonates it on the current thread. The
 * constructor only stores the credentials. Impersonate calls Logon, which decrypts the stored
 * password, turns the logon type text into a number, calls LogonUser and wraps the token in a
 * WindowsIdentity. Impersonate then keeps the impersonation context so Undo can restore the
 * earlier identity. Undo does nothing if Impersonate was never called.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;

using Microsoft.SharePoint;

using DataAccessLayer = RaltaFen.DataAccessLayer;

namespace ZenteVex.SVCore
{
  public class SVCoreImpersonator
  {
    [DllImport ("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern int DuplicateToken(IntPtr hToken, int impersonationLevel, ref IntPtr hNewToken);

    [DllImport ("advapi32.dll", SetLastError = true)]
    private static extern bool LogonUser(
          string lpszUsername,
          string lpszDomain,
          string lpszPassword,
          int dwLogonType,
          int dwLogonProvider,
          ref IntPtr phToken);

    [DllImport ("kernel32.dll", CharSet = CharSet.Auto)]
    private extern static bool CloseHandle (IntPtr handle);

    /// <summary>
    /// Kept private so every instance is built with credentials.
    /// </summary>
    private SVCoreImpersonator() {}

    public SVCoreImpersonator (string username, string domain, string password, string theLogonType)
    {
      this.username = username;
      this.domain = domain;
      this.password = password;
      this.logonType = theLogonType;
    }

    /// <summary>
    /// Accepts either numeric text or one of the named constants in the switch. Numeric text is
    /// used as it is; other text goes to the switch, and any unknown name becomes 8, the same value
    /// the switch gives LOGON32_LOGON_NETWORK_CLEARTEXT. Examples: "3" gives 3,
    /// "LOGON32_LOGON_BATCH" gives 4, "abc" gives 8.
    /// </summary>
    private int GetLogonType (string theLogonType)
    {
      trace_logger.Entering ();
      if (logger.IsDebugEnabled == true)
        logger.Debug ("Logon Type: {0}", theLogonType);

      int logonType = 8;

      // Convert.ToInt32 returns 0 for a null string, so a null logon type yields 0 and never
      // reaches the switch.
      try { logonType = Convert.ToInt32(theLogonType);
      }
      catch (FormatException)
        {
          switch (theLogonType)
            {
              case "LOGON32_LOGON_INTERACTIVE":
                logonType = 2;
                break;
              case "LOGON32_LOGON_NETWORK":
                logonType = 3;
                break;
              case "LOGON32_LOGON_BATCH":
                logonType = 4;
                break;
              case "LOGON32_LOGON_SERVICE":
                logonType = 5;
                break;
              case "LOGON32_LOGON_UNLOCK":
                logonType = 7;
                break;
              case "LOGON32_LOGON_NETWORK_CLEARTEXT":
                logonType = 8;
                break;
              case "LOGON32_LOGON_NEW_CREDENTIALS":
                logonType = 9;
                break;
              default:
                logonType = 8;
                break;
            }
        }

      if (logger.IsDebugEnabled == true)
        logger.Debug ("Return: {0}", logonType);

      trace_logger.Exiting ();

      return (logonType);
    }

    private WindowsIdentity Logon ()
    {
      trace_logger.Entering ();

      logger.Info ("About to create the handle.");

      IntPtr userHandle = IntPtr.Zero;

      logger.Info ("Created the handle.");

      logger.Info ("About to call LogonUser.");

      bool loggedOn = false;

      // The stored password is encrypted text; it is decrypted only for this LogonUser call.
      string passwordString = Protect.ToInsecureString (Protect.DecryptString (this.password));

      loggedOn = LogonUser (this.username, this.domain, passwordString, this.GetLogonType (this.logonType), 0, ref userHandle);
      
      logger.Info ("Called LogonUser.");

      int errorCode;

      // Counted as a failure only when the call returned false and no handle came back. The code
      // from GetLastWin32Error is put into the message of the thrown exception.
      if (!loggedOn && userHandle == IntPtr.Zero)
        {
          logger.Warn ("Logon failed.");

          errorCode = Marshal.GetLastWin32Error ();

          logger.Error ("Windows login did not succeed.  Error code: {0}", errorCode);
          throw new Exception (String.Format ("User login failed.  Error Number: {0}", errorCode));
        }

      logger.Info ("About to create the WindowsIdentity.");

      WindowsIdentity theReturn = new WindowsIdentity (userHandle);

      logger.Info ("Created the WindowsIdentity.");

      logger.Info ("About to close the handle.");

      // The handle is closed only after the WindowsIdentity has been built from it.
      if (userHandle != IntPtr.Zero)
        CloseHandle (userHandle);

      logger.Info ("Closed the handle.");

      trace_logger.Exiting ();

      return theReturn;
    }

    public SVCoreImpersonator Impersonate () 
    {
      if (timer_logger.IsDebugEnabled) SVTimerManager.Start (MethodBase.GetCurrentMethod().DeclaringType.ToString() + "." + MethodBase.GetCurrentMethod().Name);

      // Logs on again on every call. The identity is not kept, only its impersonation context,
      // which Undo uses.
      impersonationContext = Logon().Impersonate ();

      if (timer_logger.IsDebugEnabled) SVTimerManager.Stop ();        

      return (this);
    }

    public void Undo() 
    {
      if (impersonationContext != null)
        impersonationContext.Undo ();
    }

    private string username = String.Empty;
    /// <summary>
    /// Holds the encrypted form; Logon decrypts it.
    /// </summary>
    private string password = String.Empty;
    private string domain = String.Empty;
    private string logonType = String.Empty;

    private WindowsImpersonationContext impersonationContext;

    private static SVLogger logger = SVLogManager.GetLogger (MethodInfo.GetCurrentMethod().DeclaringType.ToString());
    private static SVLogger trace_logger = SVLogManager.GetLogger ("Trace."+MethodInfo.GetCurrentMethod().DeclaringType.ToString());
    private static SVLogger timer_logger = SVLogManager.GetLogger ("Timer."+MethodInfo.GetCurrentMethod().DeclaringType.ToString());
  }
}

/*
 * Lets code run as the process identity and then return to the identity it was impersonating
 * before. UseAppPoolIdentity ends the thread's impersonation unless the current identity is the
 * system account, and keeps the context that the revert returns. ReturnToImpersonatingCurrentUser,
 * or Dispose, undoes that revert, so a using block around the returned object restores the earlier
 * identity on exit.
 */
using System;
using System.Reflection;
using System.Security.Principal;

namespace ZenteVex.SVCore
{
  public class RevertToAppPool : System.IDisposable
  {
    /// <summary>
    /// Null until a revert succeeds; ReturnToImpersonatingCurrentUser does its work only when this
    /// is set.
    /// </summary>
    private WindowsImpersonationContext ctx;

    public RevertToAppPool UseAppPoolIdentity()
    {
      trace_logger.Entering();
      try
      {
        if (!WindowsIdentity.GetCurrent().IsSystem)
        {
          logger.Info("Account is a system account.");
          // A zero token ends impersonation on the thread. Any exception is swallowed below, which
          // leaves ctx null, so the later undo does nothing.
          ctx = WindowsIdentity.Impersonate(IntPtr.Zero);
        }
      }
      catch { }
      trace_logger.Exiting();

      return this;
    }

    public void ReturnToImpersonatingCurrentUser()
    {
      trace_logger.Entering();
      try
      {
        if (ctx != null)
        {
          logger.Info("Context is non-null.");
          ctx.Undo();
        }
      }
      catch { }

      trace_logger.Exiting();
    }

    public void Dispose()
    {
      trace_logger.Entering();
      ReturnToImpersonatingCurrentUser();
      trace_logger.Exiting();
    }

    private static SVLogger logger = SVLogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType.ToString());
    private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
    private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
  }
}

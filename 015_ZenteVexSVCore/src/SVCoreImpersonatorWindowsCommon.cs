/*
 * Shared base for impersonators whose credentials live in configuration under the key names given
 * to the constructor. Impersonate reads the username, domain, password and logon type under those
 * keys. It reads them from the injected configuration, or else the global one, checks them, and
 * starts impersonation through a new SVCoreImpersonator kept in impl. Undo and Dispose end that
 * impersonation, so Impersonate must run before either of them.
 */
using System;
using System.Reflection;

using Microsoft.SharePoint;

using DataAccessLayer = RaltaFen.DataAccessLayer;

namespace ZenteVex.SVCore
{
  public class SVCoreImpersonatorWindowsCommon : ISVCoreImpersonator, IDisposable
  {
    public SVCoreImpersonatorWindowsCommon (string theUsernameKey, string theDomainKey, string thePasswordKey, string theLogonTypeKey)
    {
      this.usernameKey = theUsernameKey;
      this.domainKey = theDomainKey;
      this.passwordKey = thePasswordKey;
      this.logonTypeKey = theLogonTypeKey;
    }

    public SVCoreImpersonatorWindowsCommon (string theUsernameKey, string theDomainKey, string thePasswordKey, string theLogonTypeKey, IGlobalConfiguration theConfiguration)
    {
      this.usernameKey = theUsernameKey;
      this.domainKey = theDomainKey;
      this.passwordKey = thePasswordKey;
      this.logonTypeKey = theLogonTypeKey;
      this.configuration = theConfiguration;
    }

    public SVCoreImpersonator GetImpersonator (string theUsernameKey, string theDomainKey, string thePasswordKey, string theLogonTypeKey)
    {
      trace_logger.Entering ();

      // Without an injected configuration, the global one is fetched again on each call.
      IGlobalConfiguration configuration = this.configuration;

      if (configuration == null)
        configuration = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration ();

      string domain = null;
      string username = null;
      string password = null;
      string logonType = null;

      try
        {
          domain = configuration.GetValue (theDomainKey);
          username = configuration.GetValue (theUsernameKey);
          password = configuration.GetValue (thePasswordKey);
          // "8" is passed as the fallback value; an empty result is also replaced with "8" below.
          logonType = configuration.GetValue (theLogonTypeKey, "8");
        }
      catch (Exception exception)
        {
          logger.Error ("Exception thrown: {0}", exception.ToString());

          throw exception;
        }

      // Username and password are required. The domain may be missing and becomes "" when null.
      if (username == null || username.Length == 0 || password == null || password.Length == 0)
        throw new Exception ("Username and password must be specified.");

      if (String.IsNullOrEmpty (domain))
        {
          domain = "";
        }

      if (logonType == null || logonType.Length == 0)
        logonType = "8";

      if (logger.IsDebugEnabled == true)
        logger.Debug ("About to return impersonation for '{0}\\{1}'.", domain, username);

      trace_logger.Exiting ();

      // The returned impersonator is already impersonating.
      return new SVCoreImpersonator (username, domain, password, logonType).Impersonate ();
    }

    public ISVCoreImpersonator Impersonate ()
    {
      this.impl = GetImpersonator (this.usernameKey, this.domainKey, this.passwordKey, this.logonTypeKey);

      return (this);
    }

    public void Undo ()
    {
      // impl is null until Impersonate has run, so calling this first throws.
      impl.Undo ();
    }

    public void Dispose ()
    {
      this.Undo ();
    }

    private SVCoreImpersonator impl;
    private string usernameKey;
    private string domainKey;
    private string passwordKey;
    private string logonTypeKey;

    private IGlobalConfiguration configuration;

    private static SVLogger logger = SVLogManager.GetLogger (MethodInfo.GetCurrentMethod().DeclaringType.ToString());
    private static SVLogger trace_logger = SVLogManager.GetLogger ("Trace."+MethodInfo.GetCurrentMethod().DeclaringType.ToString());
    private static SVLogger timer_logger = SVLogManager.GetLogger ("Timer."+MethodInfo.GetCurrentMethod().DeclaringType.ToString());
  }
}

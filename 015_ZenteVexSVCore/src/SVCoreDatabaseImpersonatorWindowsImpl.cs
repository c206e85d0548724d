/*
 * Impersonates the Windows account stored under the DatabaseImpersonation configuration keys,
 * reading them from the configuration passed in rather than from the global one.
 */
using System;

using Microsoft.SharePoint;

namespace ZenteVex.SVCore
{
  public class SVCoreDatabaseImpersonatorWindowsImpl : SVCoreImpersonatorWindowsCommon, ISVCoreImpersonator, IDisposable
  {
    public SVCoreDatabaseImpersonatorWindowsImpl (IGlobalConfiguration theConfiguration) : base ("DatabaseImpersonationUsername", "DatabaseImpersonationDomain", "DatabaseImpersonationPassword", "DatabaseImpersonationLogonType", theConfiguration) { }
  }
}

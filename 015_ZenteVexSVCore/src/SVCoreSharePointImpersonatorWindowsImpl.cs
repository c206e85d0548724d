/*
 * Impersonates the account under the SharePointImpersonation configuration keys. No configuration
 * is passed in, so the global one is read on every Impersonate.
 */
using System;

using Microsoft.SharePoint;

namespace ZenteVex.SVCore
{
  public class SVCoreSharePointImpersonatorWindowsImpl : SVCoreImpersonatorWindowsCommon, ISVCoreImpersonator, IDisposable
  {
    public SVCoreSharePointImpersonatorWindowsImpl () : base ("SharePointImpersonationUsername", "SharePointImpersonationDomain", "SharePointImpersonationPassword", "SharePointImpersonationLogonType") { }
  }
}

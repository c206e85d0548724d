/*
 * A license hook that approves everything: CheckLicense ignores all of its arguments and returns
 * true. The Pluggable attribute registers it with StructureMap under its full type name.
 */
using System;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;
using StructureMap;

namespace ZenteVex.SharePoint.Impl {
  [Pluggable("ZenteVex.SharePoint.Impl.LicenseHookTrivialImpl", "")]
  public class LicenseHookTrivialImpl : ILicenseHook {
    public bool CheckLicense(Guid theSiteGuid, Guid theWebGuid, Guid theListGuid, int theItemId, string theProcessName) {
      return true;
    }
  }
}

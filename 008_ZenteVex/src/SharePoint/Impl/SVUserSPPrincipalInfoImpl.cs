/*
 * Adapts a SharePoint SPPrincipalInfo to ISVUser. LoginName, Name and Email are read straight from
 * the wrapped info, which must be non-null. ID and IsDomainGroup are fixed values.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using ZenteVex.Model;

namespace ZenteVex.SharePoint.Impl {
  public class SVUserSPPrincipalInfoImpl : ISVUser {
    private SPPrincipalInfo info;

    public SVUserSPPrincipalInfoImpl(SPPrincipalInfo theInfo) {
      this.info = theInfo;
    }

    public int ID {
      get {
        // Always 0 whatever principal is wrapped, so callers cannot tell these users apart by ID.
        return 0;
      }
    }

    public bool IsDomainGroup {
      get {
        return false;
      }
    }

    public string LoginName {
      get {
        return this.info.LoginName;
      }
    }

    public string Name {
      get {
        return this.info.DisplayName;
      }
    }

    public string Email {
      get {
        return this.info.Email;
      }
    }
  }
}

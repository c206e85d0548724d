using Microsoft.SharePoint;
using ZenteVex.Model;

namespace ZenteVex.SharePoint.Impl {
  /// <summary>
  /// A SharePoint user seen as an ISVUser.
  /// </summary>
  public class SVUserSPUserImpl : ISVUser {
    /// <summary>
    /// Nothing is copied in the constructor: each property reads the wrapped SPUser at every call,
    /// so a null user fails only on the first read.
    /// </summary>
    private SPUser user;

    public SVUserSPUserImpl(SPUser theUser) {
      this.user = theUser;
    }

    public int ID {
      get {
        return this.user.ID;
      }
    }

    public bool IsDomainGroup {
      get {
        return this.user.IsDomainGroup;
      }
    }

    public string LoginName {
      get {
        return this.user.LoginName;
      }
    }

    public string Name {
      get {
        return this.user.Name;
      }
    }

    public string Email {
      get {
        return this.user.Email;
      }
    }
  }
}

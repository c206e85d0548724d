/*
 * Remote operations scoped to a site and web given by GUIDs: a role's users, simple field updates
 * on a referenced item, and an attachment URL prefix. Implementers must also be disposable.
 */
using System;
using System.Collections;

namespace ZenteVex.PluginHelper
{
    public interface IRemoteMethods : IDisposable
    {
        IList GetUsersForRole(string theRoleName, Guid theSiteGuid, Guid theWebGuid);
        void UpdateFieldsSimple(Hashtable theFields, string theReferenceId, Guid theSiteGuid, Guid theWebGuid);
        string GetAttachmentUrlPrefix(Guid theSiteGuid, Guid theWebGuid, string theReferenceId);
    }

}

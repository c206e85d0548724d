// Stand-in for SharePoint's client object model: enumerations, permissions and list forms.
using System.Collections.Generic;

namespace Microsoft.SharePoint.Client
{
    public enum CheckinType
    {
        MinorCheckIn = 0,
        MajorCheckIn = 1,
        OverwriteCheckIn = 2
    }

    public enum BaseType
    {
        None = -1,
        GenericList = 0,
        DocumentLibrary = 1
    }

    /// <summary>
    /// Four kinds only; the client library's PermissionKind has many more.
    /// </summary>
    public enum PermissionKind
    {
        EmptyMask = 0,
        ViewListItems = 1,
        AddListItems = 2,
        EditListItems = 3,
        DeleteListItems = 4
    }

    public class BasePermissions : ClientValueObject
    {
        private readonly HashSet<PermissionKind> kinds = new HashSet<PermissionKind>();

        public void Set(PermissionKind perm)
        {
            kinds.Add(perm);
        }

        public bool Has(PermissionKind perm)
        {
            return perm == PermissionKind.EmptyMask || kinds.Contains(perm);
        }
    }

    /// <summary>A list form.</summary>
    public class Form : ClientObject
    {
        internal Form(ClientRuntimeContext context) : base(context)
        {
        }
    }
}

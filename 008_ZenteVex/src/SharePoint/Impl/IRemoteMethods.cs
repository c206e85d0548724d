/*
 * Remote operations on SharePoint content, each scoped by a site GUID and a web GUID. They cover
 * role and group membership, permission checks, and lookups from a file name to an id, parent list
 * id or reference id. They also cover field updates and reads keyed by reference id, list item
 * XML, attachments, moderation status and file versions. The interface extends IDisposable, so
 * callers should dispose each implementation when done.
 */
namespace ZenteVex.SharePoint.Impl
{
    using System;
    using System.Collections;
    using Microsoft.SharePoint;

	/// <summary>
	/// This interface is used by ZenteVex code to call SharePoint web services, as well
	/// as to communicate with the ZenteVex web service.
	/// </summary>
    public interface IRemoteMethods : IDisposable
    {
        IList GetUsersForRole(string theRoleName, Guid theSiteGuid, Guid theWebGuid);
        IList GetUsersForGroup(string theGroupName, Guid theSiteGuid, Guid theWebGuid);
        IList GetRolesForUser(string theLoginName, Guid theSiteGuid, Guid theWebGuid);
        void SetDocumentLibraryForApproval(string theDocumentLibraryName, Guid theSiteGuid, Guid theWebGuid);
        /// <summary>
        /// Checks one login against an SPBasePermissions mask, which can combine several rights
        /// bits.
        /// </summary>
        bool UserHasPermission(string theLoginName, SPBasePermissions theRights, Guid theSiteGuid, Guid theWebGuid);
        int GetFileId(string theFileName, Guid theSiteGuid, Guid theWebGuid);
        string GetParentListId(string theFileName, Guid theSiteGuid, Guid theWebGuid);
        string GetReferenceId(string theFileName, Guid theSiteGuid, Guid theWebGuid);
        void UpdateFields(System.Collections.Hashtable theFields, string theReferenceId, Guid theSiteGuid, Guid theWebGuid);
        /// <summary>
        /// Takes the same arguments as UpdateFields: a Hashtable of field values and a reference
        /// id.
        /// </summary>
        void UpdateFieldsSimple(System.Collections.Hashtable theFields, string theReferenceId, Guid theSiteGuid, Guid theWebGuid);
        /// <summary>
        /// Reads one named field across several items, given as a list of reference ids, and
        /// returns the values as an object array.
        /// </summary>
        object[] GetFieldValues(IList theReferenceIds, Guid theSiteGuid, Guid theWebGuid, string theFieldName);
        string GetItemUrl(Guid theSiteGuid, Guid theWebGuid, string theReferenceId);
        /// <summary>
        /// Like GetFieldValues, but it reads a named XML attribute instead of a field.
        /// </summary>
        object[] GetXmlAttributes(IList theReferenceIds, Guid theSiteGuid, Guid theWebGuid, string theAttribute);
        /// <summary>
        /// The two GetListItemsXml overloads select items differently: this one by a moderation
        /// type code, the next by an explicit array of item ids.
        /// </summary>
        string[] GetListItemsXml(Guid theSiteGuid, Guid theWebGuid, Guid theListGuid, Guid theViewGuid, int theModerationType);
        string[] GetListItemsXml(Guid theSiteGuid, Guid theWebGuid, Guid theListGuid, Guid theViewGuid, int[] theItemIds);
        /// <summary>
        /// Takes lists of file names and temporary file names, and a flag for replacing existing
        /// attachments, and returns an IList.
        /// </summary>
        IList AddAttachments(Guid theSiteGuid, Guid theWebGuid, string theReferenceId, IList theFilenames, IList theTempFilenames, bool shouldReplace);
        void DeleteAttachments(Guid theSiteGuid, Guid theWebGuid, string theReferenceId, IList theFilenames);
        string GetAttachmentUrlPrefix(Guid theSiteGuid, Guid theWebGuid, string theReferenceId);
        /// <summary>
        /// Takes an explicit user name, password and domain for this one call.
        /// </summary>
        string SaveAttachment(Guid theSiteGuid, Guid theWebGuid, string thePath, string theUserName, string thePassword, string theDomain);
        void SetModerationStatus(Guid theSiteGuid, Guid theWebGuid, string theFilename, int theModerationStatus);
        void DeleteFileVersion(Guid theSiteGuid, Guid theWebGuid, string theFilename, int theVersion);
        /// <summary>
        /// Renders one item's fields, found by list GUID and item id, as XML with the given prefix
        /// and namespace URI.
        /// </summary>
        string GetSharePointFieldXml(Guid theSiteGuid, Guid theWebGuid, Guid theListGuid, int theItemId, string thePrefix, string theNamespaceUri);
    }
}

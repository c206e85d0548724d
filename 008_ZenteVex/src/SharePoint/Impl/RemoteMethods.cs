/*
 * Serves SharePoint operations to remote callers: listing the users behind a group, role or
 * permission level, listing a user's groups, checking rights, reading and writing list item fields
 * and moderation status, managing attachments, and rendering list items as XML. Each public method
 * takes a site and web GUID, opens both through SVCoreUtility.GetSiteWebPair in a using block,
 * works on that SPWeb and disposes the pair before returning. The only state shared between calls
 * is the static loggers, resource manager and update lock. The user lookups pass one dictionary of
 * lowercased logins between AddUser and AddGroupUsers so that each login is listed once.
 */
namespace ZenteVex.SharePoint.Impl
{
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Utilities;

    using ZenteVex.Core;
    using ZenteVex.SharePoint;
    using ZenteVex.SVCore;

    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Reflection;
    using System.Resources;
    using System.Runtime.Remoting.Lifetime;
    using System.Security;
    using System.Xml;

    /// <summary>
    /// Deriving from MarshalByRefObject means remote callers hold a proxy and every call runs here,
    /// in the process that owns the SharePoint objects. No SPSite or SPWeb is kept in a field; each
    /// method opens and disposes its own, so instances carry no per-call state.
    /// </summary>
    public class RemoteMethods : MarshalByRefObject, IRemoteMethods, IDisposable
    {
        /// <summary>
        /// General logger named after this class; most methods check IsDebugEnabled before building
        /// debug messages so the formatting is skipped when debug output is off.
        /// </summary>
        private static SVLogger logger = SVLogManager
            .GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// Separate logger, under the class name with a "Trace." prefix, used only for
        /// Entering/Exiting marks so method tracing can be switched on without the other debug
        /// output.
        /// </summary>
        private static SVLogger trace_logger = SVLogManager
            .GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// Logger under a "Timer." prefix; only the status-filtered GetListItemsXml uses it, to
        /// time the folder query.
        /// </summary>
        private static SVLogger timer_logger = SVLogManager
            .GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
             
        /// <summary>
        /// Looks up localized strings in the "ZenteVex.ZenteVex" resources of this assembly;
        /// GetFieldValues takes its error message text from here.
        /// </summary>
        private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex",
                                                 Assembly.GetExecutingAssembly());
        /// <summary>
        /// Static, so one lock is shared by every instance in the AppDomain; it serializes the list
        /// setting changes in SetDocumentLibraryForApproval.
        /// </summary>
        private static object sharePointUpdateLock = new object();
        /// <summary>
        /// Remoting lease created on the first InitializeLifetimeService call and returned
        /// unchanged on later calls.
        /// </summary>
        private ILease lease;

        /// <summary>
        /// Adds one principal to theList as a four-item list [ID, Name, LoginName, Email]. A domain
        /// group is not added itself; its members are expanded through AddGroupUsers. uniqueLogins
        /// is shared across the whole lookup, so a user reached both directly and through a group
        /// is listed only once.
        /// </summary>
        private void AddUser(SPUser theUser, IList theList, SPWeb theWeb, Dictionary<string, string> uniqueLogins)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("About to add user {0}.", theUser);
            }

            if (!theUser.IsDomainGroup)
            {
                // Logins are compared lowercased, so "DOMAIN\Bob" and "domain\bob" count as the
                // same user. The dictionary's value is never read; only its keys matter.
                if (!uniqueLogins.ContainsKey(theUser.LoginName.ToLowerInvariant()))
                {
                    uniqueLogins.Add(theUser.LoginName.ToLowerInvariant(), "");

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("About to add '{0}', '{1}', '{2}', '{3}'.",
                            theUser.ID,
                            theUser.Name,
                            theUser.LoginName,
                            theUser.Email);
                    }

                    // The caller gets a list of these tuples; GetUsersForRole later sorts them
                    // with RMUserComparer.
                    IList list = new ArrayList();
                    list.Add(theUser.ID);
                    list.Add(theUser.Name);
                    list.Add(theUser.LoginName);
                    list.Add(theUser.Email);

                    theList.Add(list);
                }
            }
            else
            {
                // Passes the group's login name as the group name to expand, sharing the same
                // result list and uniqueLogins.
                this.AddGroupUsers(theUser.LoginName, theList, theWeb, uniqueLogins);
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Expands a group through SPUtility.GetPrincipalsInGroup, which returns at most 9999
        /// principals. Users are added once each. Nested security groups are expanded by recursion
        /// with the same uniqueLogins, so a user seen at any depth is not added twice. Any
        /// exception is logged and swallowed, so a failing expansion leaves whatever was already
        /// added and the caller carries on.
        /// </summary>
        private void AddGroupUsers(string groupName, IList theList, SPWeb theWeb, Dictionary<string, string> uniqueLogins)
        {
            try
            {
                bool convertSidsToUsernames;
                // The out flag is required by the call but is not read afterwards.
                SPPrincipalInfo[] principalInfos = SPUtility.GetPrincipalsInGroup(theWeb, groupName, 9999, out convertSidsToUsernames);
                foreach (SPPrincipalInfo principalInfo in principalInfos)
                {
                    // Principal types other than User and SecurityGroup are skipped without a log
                    // entry.
                    if (principalInfo.PrincipalType == SPPrincipalType.User)
                    {
                        if (!uniqueLogins.ContainsKey(principalInfo.LoginName.ToLowerInvariant()))
                        {
                            uniqueLogins.Add(principalInfo.LoginName.ToLowerInvariant(), "");

                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("About to add '{0}', '{1}', '{2}', '{3}'.",
                                    principalInfo.LoginName,
                                    principalInfo.DisplayName,
                                    principalInfo.LoginName,
                                    principalInfo.Email);
                            }

                            // Unlike AddUser, the first tuple slot holds the login name rather
                            // than a numeric ID, because SPPrincipalInfo is used here instead of
                            // an SPUser; the tuple reads [login, display name, login, email].
                            IList list = new ArrayList();
                            list.Add(principalInfo.LoginName);
                            list.Add(principalInfo.DisplayName);
                            list.Add(principalInfo.LoginName);
                            list.Add(principalInfo.Email);

                            theList.Add(list);
                        }
                    }
                    else if (principalInfo.PrincipalType == SPPrincipalType.SecurityGroup)
                    {
                        this.AddGroupUsers(principalInfo.LoginName, theList, theWeb, uniqueLogins);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("Error occured :" + ex.ToString());
            }
        }

        /// <summary>
        /// Adds every user in a collection with a fresh uniqueLogins dictionary, so duplicates are
        /// removed only within this one collection.
        /// </summary>
        private void AddUsers(SPUserCollection theUsers, IList theList, SPWeb theWeb)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("About to add {0} users.", theUsers.Count);
            }
            Dictionary<string, string> uniqueLogins = new Dictionary<string, string>();
            foreach (SPUser user in theUsers)
            {
                this.AddUser(user, theList, theWeb, uniqueLogins);
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Collects the users whose role assignment on the web includes a binding with exactly the
        /// named permission level; the comparison uses string Equals and is case-sensitive. Only
        /// assignments whose member is an SPUser are considered, so SharePoint groups assigned that
        /// level are not expanded here, while domain groups are expanded by AddUser.
        /// </summary>
        public IList GetUsersForPermission(string thePermissionName,
                                           Guid theSiteGuid,
                                           Guid theWebGuid)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Permission Name: {0}", thePermissionName);
                logger.Debug("Site Guid: {0}", theSiteGuid);
                logger.Debug("Web Guid: {0}", theWebGuid);
            }

            ArrayList list = new ArrayList();

            // One dictionary for the whole scan, so a user found in several assignments is listed
            // once.
            Dictionary<String, String> uniqueLogins = new Dictionary<string, string>();

            using (SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(theSiteGuid, theWebGuid))
            {
                SPWeb web = siteWebPair.Web;

                for (int i = 0; i < web.RoleAssignments.Count; i++)
                {
                    for (int j = 0; j < web.RoleAssignments[i].RoleDefinitionBindings.Count; j++)
                    {
                        if (web.RoleAssignments[i].RoleDefinitionBindings[j].Name
                            .Equals(thePermissionName)
                            && web.RoleAssignments[i].Member is SPUser)
                        {
                            this.AddUser((SPUser)web.RoleAssignments[i].Member, list, web, uniqueLogins);
                            // Leaves the inner loop after the first matching binding, so an
                            // assignment that holds the level more than once is added once.
                            break;
                        }
                    }
                }
            }
            trace_logger.Exiting();
            return list;
        }

        /// <summary>
        /// Returns the users of a named SharePoint group as AddUser tuples. A missing group that
        /// comes back as null is logged as a warning and yields an empty list. Any exception from
        /// the group lookup propagates to the caller, and GetUsersForRole depends on that.
        /// </summary>
        public IList GetUsersForGroup(string theGroupName,
                                      Guid theSiteGuid,
                                      Guid theWebGuid)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Group Name: {0}", theGroupName);
                logger.Debug("Site Guid: {0}", theSiteGuid);
                logger.Debug("Web Guid: {0}", theWebGuid);
            }

            ArrayList list = new ArrayList();

            using (SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(theSiteGuid, theWebGuid))
            {
                SPWeb web = siteWebPair.Web;

                SPGroup group = web.Groups[theGroupName];

                if (group != null)
                {
                    this.AddUsers(group.Users, list, web);
                }
                else
                {
                    logger.Warn("ZenteVex.SharePoint.Impl.RemoteMethods.GetUsersForGroup: Did not find an SPGroup for '"
                                + theGroupName + "'.");
                }
            }
            trace_logger.Exiting();
            return list;
        }

        /// <summary>
        /// Treats the role name first as a group name. If that lookup throws SPException it retries
        /// the name as a permission level. Either result is then copied into a new ArrayList and
        /// sorted with RMUserComparer, so the caller gets a sorted list in both cases.
        /// </summary>
        public IList GetUsersForRole(string theRoleName,
                                     Guid theSiteGuid,
                                     Guid theWebGuid)
        {
            trace_logger.Entering();

            IList list = null;
            try
            {
                list = this.GetUsersForGroup(theRoleName, theSiteGuid, theWebGuid);
            }
            catch (SPException)
            {
                logger.Warn("Caught an SPException.  Attempting to find based on permission sets now.");
                // Only SPException starts the fallback; other exceptions from GetUsersForGroup
                // propagate.
                list = this.GetUsersForPermission(theRoleName, theSiteGuid, theWebGuid);
            }

            logger.Info("About to sort users.");
            // The sort works on a copy; the unsorted list is discarded when list is reassigned.
            ArrayList sortedUsers = new ArrayList();
            sortedUsers.AddRange(list);
            sortedUsers.Sort(new RMUserComparer());
            list = sortedUsers;
            logger.Info("Sorted users.");

            trace_logger.Exiting();
            return list;
        }

        /// <summary>
        /// Finds the user by login in the web's AllUsers and returns one [group ID, group name]
        /// tuple for each SharePoint group the user belongs to. A user returned as null is logged
        /// as a warning and yields an empty list.
        /// </summary>
        public IList GetRolesForUser(string theLoginName,
                                     Guid theSiteGuid,
                                     Guid theWebGuid)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Login Name: {0}", theLoginName);
                logger.Debug("Site GUID: {0}", theSiteGuid);
                logger.Debug("Web GUID: {0}", theWebGuid);
            }

            ArrayList list = new ArrayList();

            using (SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(theSiteGuid, theWebGuid))
            {
                SPWeb web = siteWebPair.Web;

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("About to get the user: '{0}'", theLoginName);
                }
                // AllUsers covers every user known to the web, not only those with explicit
                // permissions, so a user who only reaches the site through a group can still be
                // found.
                SPUser user = web.AllUsers[theLoginName];

                if (user != null)
                {
                    logger.Info("Retrieved a non-null SPUser.");
                    SPGroupCollection groups = user.Groups;
                    foreach (SPGroup group in groups)
                    {
                        IList groupTuple = new ArrayList();
                        groupTuple.Add(group.ID);
                        groupTuple.Add(group.Name);
                        list.Add(groupTuple);
                    }
                }
                else
                {
                    logger.Warn("ShareView.SharePoint.Impl.RemoteMethods.GetRolesForUser: Could not find the user '"
                                + theLoginName + "'.");
                }
            }

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Return: {0}", LogUtility.GetString(list));
            }
            trace_logger.Exiting();
            return list;
        }

        /// <summary>
        /// Prepares a document library for the workflow. First the list-level settings are changed
        /// if needed. Then the list's event receivers are scanned and each of seven receiver types
        /// is added only when no receiver of that type from this assembly is already registered.
        /// Calling it again on a library that is already set up changes nothing. Unlike the other
        /// public methods, it writes no trace or debug log entries.
        /// </summary>
        public void SetDocumentLibraryForApproval(string theDocumentLibraryName,
                                                  Guid theSiteGuid,
                                                  Guid theWebGuid)
        {
                using (SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(theSiteGuid, theWebGuid))
                {
                    SPWeb web = siteWebPair.Web;
                    SPListCollection lists = web.Lists;
                    // The list is looked up by title, and the result is used without a null check.
                    SPList list = web.Lists[theDocumentLibraryName];

                    // The settings are rewritten when any one is missing: no event sink assembly,
                    // an assembly string without the marker text, moderation off, or versioning
                    // off. When all four are already in place, no update or lock happens.
                    if (list.EventSinkAssembly == null || list.EventSinkAssembly.IndexOf("ZenteVex") == -1
                        || !list.EnableModeration
                        || !list.EnableVersioning)
                    {
                        // Only this settings update runs under the shared lock; the receiver
                        // registration below runs outside it.
                        lock (sharePointUpdateLock)
                        {
                            // Lets the list be changed from this code path; without it SharePoint
                            // can reject Update on a GET-context web.
                            web.AllowUnsafeUpdates = true;

                            list.EnableModeration = true;
                            list.EnableVersioning = true;
                            list.EventSinkAssembly = "ZenteVex, Version=5.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68";
                            list.EventSinkClass = "ZenteVex.SharePoint.Impl.DocumentLibraryListener";
                            list.EventSinkData = "ZenteVex Workflow";
                            list.Update();
                        }
                    }

                    // Each flag starts true and is cleared when a matching receiver is found
                    // below, so only receiver types that are still missing are added.
                    bool add_event_handler = true;
                    bool add_deleting_event_handler = true;
                    bool add_deleted_event_handler = true;
                    bool add_changing_event_handler = true;
                    bool add_changed_event_handler = true;
                    bool add_checked_in_event_handler = true;
                    // The e-mail receiver is wanted only when the list's base template number
                    // equals SVConstants.SPLISTTYPE_DOCEX; for other lists its flag starts false
                    // and no e-mail receiver is added.
                    bool add_email_event_handler = ((int)list.BaseTemplate
                              == SVConstants.SPLISTTYPE_DOCEX);

                    foreach (SPEventReceiverDefinition receiver in list.EventReceivers)
                    {
                        // A receiver counts as existing only when its Assembly string contains the
                        // same marker text used in the settings check above; receivers from other
                        // assemblies are ignored, so ours are added next to them.
                        if (receiver.Assembly.IndexOf("ZenteVex") != -1)
                        {
                            // Each case clears the flag whose block below registers that same
                            // receiver type. For example, an existing ItemCheckedOut receiver
                            // clears add_deleting_event_handler, and that block is the one that
                            // adds ItemCheckedOut. Receiver types not listed leave every flag
                            // unchanged.
                            switch (receiver.Type)
                            {
                                case SPEventReceiverType.ItemCheckedOut:
                                    add_deleting_event_handler = false; break;
                                case SPEventReceiverType.ItemCheckedIn:
                                    add_deleted_event_handler = false; break;
                                case SPEventReceiverType.ItemUncheckedOut:
                                    add_changing_event_handler = false; break;
                                case SPEventReceiverType.ItemUpdated:
                                    add_changed_event_handler = false; break;
                                case SPEventReceiverType.ItemAdded:
                                    add_event_handler = false; break;
                                case SPEventReceiverType.ItemDeleted:
                                    add_checked_in_event_handler = false; break;
                                case SPEventReceiverType.EmailReceived:
                                    add_email_event_handler = false; break;
                            }
                        }
                    }

                    // All seven blocks below follow the same pattern: create a definition, fill in
                    // name, type, sequence number 2000, assembly and class, and call Update. All
                    // of them point to DocumentLibraryListener except the e-mail block, which
                    // points to EmailHandler.
                    if (add_event_handler)
                    {
                        SPEventReceiverDefinition receiverdef = list.EventReceivers.Add();
                        receiverdef.Name = "ZenteVex Workflow";
                        receiverdef.Type = SPEventReceiverType.ItemAdded;
                        receiverdef.SequenceNumber = 2000;
                        receiverdef.Assembly = "ZenteVex, Version=5.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68";
                        receiverdef.Class = "ZenteVex.SharePoint.Impl.DocumentLibraryListener";
                        receiverdef.Data = null;
                        receiverdef.Update();
                    }
                    if (add_deleted_event_handler)
                    {
                        SPEventReceiverDefinition receiverdef = list.EventReceivers.Add();
                        receiverdef.Name = "ZenteVex Workflow";
                        receiverdef.Type = SPEventReceiverType.ItemCheckedIn;
                        receiverdef.SequenceNumber = 2000;
                        receiverdef.Assembly = "ZenteVex, Version=5.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68";
                        receiverdef.Class = "ZenteVex.SharePoint.Impl.DocumentLibraryListener";
                        receiverdef.Data = null;
                        receiverdef.Update();
                    }
                    if (add_deleting_event_handler)
                    {
                        SPEventReceiverDefinition receiverdef = list.EventReceivers.Add();
                        receiverdef.Name = "ZenteVex Workflow";
                        receiverdef.Type = SPEventReceiverType.ItemCheckedOut;
                        receiverdef.SequenceNumber = 2000;
                        receiverdef.Assembly = "ZenteVex, Version=5.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68";
                        receiverdef.Class = "ZenteVex.SharePoint.Impl.DocumentLibraryListener";
                        receiverdef.Data = null;
                        receiverdef.Update();
                    }
                    if (add_changing_event_handler)
                    {
                        SPEventReceiverDefinition receiverdef = list.EventReceivers.Add();
                        receiverdef.Name = "ZenteVex Workflow";
                        receiverdef.Type = SPEventReceiverType.ItemUncheckedOut;
                        receiverdef.SequenceNumber = 2000;
                        receiverdef.Assembly = "ZenteVex, Version=5.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68";
                        receiverdef.Class = "ZenteVex.SharePoint.Impl.DocumentLibraryListener";
                        receiverdef.Data = null;
                        receiverdef.Update();
                    }
                    if (add_changed_event_handler)
                    {
                        SPEventReceiverDefinition receiverdef = list.EventReceivers.Add();
                        receiverdef.Name = "ZenteVex Workflow";
                        receiverdef.Type = SPEventReceiverType.ItemUpdated;
                        receiverdef.SequenceNumber = 2000;
                        receiverdef.Assembly = "ZenteVex, Version=5.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68";
                        receiverdef.Class = "ZenteVex.SharePoint.Impl.DocumentLibraryListener";
                        receiverdef.Data = null;
                        receiverdef.Update();
                    }
                    if (add_checked_in_event_handler)
                    {
                        SPEventReceiverDefinition receiverdef = list.EventReceivers.Add();
                        receiverdef.Name = "ZenteVex Workflow";
                        receiverdef.Type = SPEventReceiverType.ItemDeleted;
                        receiverdef.SequenceNumber = 2000;
                        receiverdef.Assembly = "ZenteVex, Version=5.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68";
                        receiverdef.Class = "ZenteVex.SharePoint.Impl.DocumentLibraryListener";
                        receiverdef.Data = null;
                        receiverdef.Update();
                    }
                    // This block is the only one whose handler class differs from the others.
                    if (add_email_event_handler)
                    {
                        SPEventReceiverDefinition receiverdef = list.EventReceivers.Add();
                        receiverdef.Name = "ZenteVex Workflow";
                        receiverdef.Type = SPEventReceiverType.EmailReceived;
                        receiverdef.SequenceNumber = 2000;
                        receiverdef.Assembly = "ZenteVex, Version=5.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68";
                        receiverdef.Class = "ZenteVex.SharePoint.Impl.EmailHandler";
                        receiverdef.Data = null;
                        receiverdef.Update();
                    }
                }
        }

        /// <summary>
        /// Checks whether a login holds the given rights on the web through
        /// SPWeb.DoesUserHavePermissions. Every exception, including a failure to open the site or
        /// web or an unknown login, is logged and turned into false, so callers cannot tell "no
        /// rights" apart from "lookup failed".
        /// </summary>
        public bool UserHasPermission(string theLoginName,
                                      SPBasePermissions theRights,
                                      Guid theSiteGuid,
                                      Guid theWebGuid)
        {
            trace_logger.Entering();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("AppDomain.BaseDirectory: '{0}'", AppDomain.CurrentDomain.BaseDirectory);
                logger.Debug("About to check for the user '{0}' on the site '{1}' and web '{2}' for rights {3}.",
                             theLoginName,
                             theSiteGuid.ToString(),
                             theWebGuid.ToString(),
                             theRights.ToString());
            }
            bool hasRights = false;
            try
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("About to create the SPSite: {0}", theSiteGuid);
                }
                
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("About to create the SPWeb: {0}", theWebGuid);
                }
                using (SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(theSiteGuid, theWebGuid))
                {
                    SPWeb web = siteWebPair.Web;
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Site URL: {0}", web.Url);
                    }

                    hasRights = web.DoesUserHavePermissions(theLoginName, theRights);
                }
            }
            catch (Exception ex)
            {
                logger.Warn("Exception thrown (continuing): {0}", ex.ToString());
                hasRights = false;
            }
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Return: {0}", hasRights);
            }
            trace_logger.Exiting();
            return hasRights;
        }

        /// <summary>
        /// Returns the list item ID of the file at the given URL, or 0 when the file has no list
        /// item. Zero is never a valid item ID, so it serves as the "not found" value.
        /// </summary>
        public Int32 GetFileId(string theFileName, Guid theSiteGuid, Guid theWebGuid)
        {
            Int32 fileId = 0;

            using (SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(theSiteGuid, theWebGuid))
            {
                SPWeb web = siteWebPair.Web;
                SPFile file = web.GetFile(theFileName);
                SPListItem item = file.Item;
                if (item != null)
                {
                    fileId = item.ID;
                }
            }
            return fileId;
        }

        /// <summary>
        /// Returns the ID of the list that holds the file, as a Guid string, or null when the web
        /// returns no file or the item has no parent list.
        /// </summary>
        public string GetParentListId(string theFileName, Guid theSiteGuid, Guid theWebGuid)
        {
            string listId = null;
            using (SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(theSiteGuid, theWebGuid))
            {
                SPWeb web = siteWebPair.Web;
                SPFile file = web.GetFile(theFileName);
                if (file != null)
                {
                    SPList list = file.Item.ParentList;
                    if (list != null)
                    {
                        listId = list.ID.ToString();

                    }
                }
            }
            return listId;
        }

        /// <summary>
        /// Returns the reference ID that SVUtility.GetReferenceId computes for the file, or null
        /// when the web returns no file. The other methods take this string back to find the item
        /// again through SVUtility.GetListItem.
        /// </summary>
        public string GetReferenceId(string theFileName, Guid theSiteGuid, Guid theWebGuid)
        {
            string retValue = null;
            using (SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(theSiteGuid, theWebGuid))
            {
                SPWeb web = siteWebPair.Web;
                SPFile file = web.GetFile(theFileName);
                if (file != null)
                {
                    retValue = SVUtility.GetReferenceId(file);
                }
            }
            return retValue;
        }

        /// <summary>
        /// Finds the item by reference ID and hands the whole field table to
        /// FieldProcessor.ProcessFieldValues, which decides how each value is applied. This method
        /// does not call item.Update itself.
        /// </summary>
        public void UpdateFields(Hashtable theFields,
                                 string theReferenceId,
                                 Guid theSiteGuid,
                                 Guid theWebGuid)
        {
            using (SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(theSiteGuid, theWebGuid))
            {
                SPWeb web = siteWebPair.Web;
                SPListItem item = SVUtility.GetListItem(theReferenceId, web);
                FieldProcessor.ProcessFieldValues(theFields, item);
            }
        }

        /// <summary>
        /// Writes the table's values straight into the item's fields and applies an approval
        /// change. "Approval Status" and "_ModerationStatus" keys are taken out of the field loop
        /// and applied after it, and a single item.Update at the end saves everything.
        /// </summary>
        public void UpdateFieldsSimple(Hashtable theFields,
                                       string theReferenceId,
                                       Guid theSiteGuid,
                                       Guid theWebGuid)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Fields: {0}", LogUtility.GetString(theFields));
                logger.Debug("Reference ID: {0}", theReferenceId);
                logger.Debug("Site GUID: {0}", theSiteGuid);
                logger.Debug("Web GUID: {0}", theWebGuid);
            }
            // -1 marks "no approval change requested". A table holding both approval keys keeps
            // whichever is enumerated last, since Hashtable order is not fixed.
            Int32 approvalStatus = -1;
            
            using (SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(theSiteGuid, theWebGuid))
            {
                SPWeb web = siteWebPair.Web;

                logger.Info("About to get the SPListItem.");
                SPListItem item = SVUtility.GetListItem(theReferenceId, web);
                logger.Info("Got the SPListItem.");

                foreach (String key in theFields.Keys)
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Considering key: {0}", key);
                    }
                    if (key == "Approval Status" || key == "_ModerationStatus")
                    {
                        logger.Info("Key is the approval status.  Continuing.");
                        // The value must be a string holding an integer. The cast throws for other
                        // types, and Convert throws for text that is not a number.
                        approvalStatus = Convert.ToInt32((String)theFields[key]);
                        continue;
                    }

                    logger.Info("About to get the SPField.");
                    // The field is looked up in the parent list's field collection by the key, but
                    // it is written through the item indexer with the same key.
                    SPField field = item.ParentList.Fields.GetField(key);
                    logger.Info("Got the SPField.");
                    // Read-only fields are skipped with only an info log entry, so the caller is
                    // not told that a value was ignored.
                    if (!field.ReadOnlyField)
                    {
                        logger.Info("Field is not read-only.");
                        // DateTime fields given as strings are parsed with DateTime.Parse using
                        // the current culture; values of any other type are assigned as given.
                        if ((field.Type == SPFieldType.DateTime) && (theFields[key] is string))
                        {
                            logger.Info("SPField is a DateTime.  Converting.");
                            item[key] = DateTime.Parse((string)theFields[key]);
                        }
                        else
                        {
                            logger.Info("Setting to value object.");
                            item[key] = theFields[key];
                        }
                    }
                    else
                    {
                        logger.Info("SPField is read only.");
                    }
                }

                if (approvalStatus != -1)
                {
                    logger.Info("Approval status is not -1.");
                    // For a file, approval goes through the SPFile calls: Approve or Deny with an
                    // empty comment. A Pending request is done as a check-out followed by a
                    // check-in, which returns the file to pending on a moderated library. Status
                    // values other than these three are ignored.
                    if (item.File != null)
                    {
                        logger.Info("Item is a file.");
                        switch (approvalStatus)
                        {
                            case (int)SPModerationStatusType.Approved: logger.Info("About to approve.");
                                item.File.Approve(""); break;
                            case (int)SPModerationStatusType.Denied: logger.Info("About to deny."); ;
                                item.File.Deny(""); break;
                            case (int)SPModerationStatusType.Pending: logger.Info("About to set pending.");
                                item.File.CheckOut();
                                item.File.CheckIn(""); break;
                        }
                    }
                    else
                    {
                        // For a plain list item the moderation status is set directly, but only
                        // for Approved or Denied; Pending is ignored here. Items of lists that
                        // SVCoreUtility.IsFormExList reports as form lists get no status change at
                        // all.
                        if (!SVCoreUtility.IsFormExList(item.ParentList))
                        {
                            logger.Info("Item is not a form.");
                            if (item.ModerationInformation != null)
                            {
                                switch (approvalStatus)
                                {
                                    case (int)SPModerationStatusType.Approved: logger.Info("About to approve.");
                                        item.ModerationInformation.Status
                                            = SPModerationStatusType.Approved; break;
                                    case (int)SPModerationStatusType.Denied: logger.Info("About to deny.");
                                        item.ModerationInformation.Status
                                            = SPModerationStatusType.Denied; break;
                                }
                            }
                        }
                    }
                }
                logger.Info("About to update the list item.");
                // Runs in every case, including after a file approval, so the field values set in
                // the loop are saved.
                item.Update();
                logger.Info("Updated the list item.");
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Returns a flat array that alternates a reference ID with an object array. That array is
        /// [attribute name, value] when an attribute is given, or empty when theAttribute is null
        /// or empty. Example: IDs ["a","b"] and attribute "x" give ["a", ["x", va], "b", ["x",
        /// vb]]. A missing attribute gives a null value but keeps its pair.
        /// </summary>
        public Object[] GetXmlAttributes(IList theReferenceIds,
                                         Guid theSiteGuid,
                                         Guid theWebGuid,
                                         String theAttribute)
        {
            ArrayList returnTuple = new ArrayList();
            using (SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(theSiteGuid, theWebGuid))
            {
                SPWeb web = siteWebPair.Web;

                for (int i = 0, iMax = theReferenceIds.Count; i < iMax; i++)
                {
                    String referenceId = (String)theReferenceIds[i];
                    SPListItem item = SVUtility.GetListItem(referenceId, web);
                    ArrayList attributeValues = new ArrayList();
                    if (theAttribute != null && theAttribute.Length > 0)
                    {
                        XmlDocument document = new XmlDocument();
                        // item.Xml is parsed, and the attribute is read from the document's first
                        // child node, which is assumed to be the row element.
                        document.LoadXml(item.Xml);
                        XmlNode node = document.FirstChild;
                        XmlAttribute attribute = node.Attributes[theAttribute];
                        String attributeValue = (attribute != null ? attribute.Value : null);
                        attributeValues.Add(theAttribute);
                        attributeValues.Add(attributeValue);
                    }
                    returnTuple.Add(referenceId);
                    returnTuple.Add(attributeValues.ToArray());
                }
            }
            return returnTuple.ToArray();
        }

        public string GetItemUrl(Guid theSiteGuid,
                                 Guid theWebGuid,
                                 string theReferenceId)
        {
            String url = "";
            using (SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(theSiteGuid, theWebGuid))
            {
                SPWeb web = siteWebPair.Web;
                SPListItem item = SVUtility.GetListItem(theReferenceId, web);
                url = SVUtility.GetItemUrl(item);
            }
            return url;
        }

        /// <summary>
        /// Works like GetXmlAttributes, but reads column values through the item indexer. With a
        /// field name, each entry is [name, value]. Without one, every field of the item is added
        /// as title/value pairs in collection order. Null reference IDs are skipped and leave no
        /// entry, so the output can hold fewer pairs than the input.
        /// </summary>
        public Object[] GetFieldValues(IList theReferenceIds,
                                       Guid theSiteGuid,
                                       Guid theWebGuid,
                                       String theFieldName)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Field Name: {0}", theFieldName);
                if (theReferenceIds != null)
                {
                    for (int i = 0; i < theReferenceIds.Count; i++)
                    {
                        logger.Debug("Reference ID {0}: {1}", i, theReferenceIds[i]);
                    }
                }
            }
            ArrayList returnTuple = new ArrayList();
            using (SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(theSiteGuid, theWebGuid))
            {
                SPWeb web = siteWebPair.Web;

                for (int i = 0, iMax = theReferenceIds.Count; i < iMax; i++)
                {
                    String referenceId = (String)theReferenceIds[i];
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("About to get the SPListItem for Reference ID '{0}'.", referenceId);
                    }
                    if (referenceId != null)
                    {
                        logger.Info("BRANCH: Reference ID is not null.");
                        SPListItem item = SVUtility.GetListItem(referenceId, web);
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("List Item: {0}", item);
                            if (item != null)
                            {
                                logger.Debug("List Item XML: {0}", item.Xml);
                            }
                        }
                        ArrayList attributeValues = new ArrayList();
                        if (theFieldName != null && theFieldName.Length > 0)
                        {
                            // An indexer failure is logged and turned into a new Exception whose
                            // text comes from the localized resource string with the field name
                            // filled in. It ends the whole call and no partial results are
                            // returned.
                            try
                            {
                                Object o = item[theFieldName];
                                attributeValues.Add(theFieldName);
                                attributeValues.Add(o);
                            }
                            catch (Exception e1)
                            {
                                logger.Error("Exception thrown: {0}", e1.ToString());
                                logger.Error("Could not get the value of the SharePoint column '" + theFieldName + "'.");
                                String str = String.Format(rm.GetString("SharePoint.Impl.RemoteMethods.SharePointFieldError"), theFieldName);
                                throw new System.Exception(str);
                            }
                        }
                        else
                        {
                            // Fields are read by Title, not InternalName, because the item indexer
                            // also accepts display names.
                            SPFieldCollection fields = item.Fields;
                            foreach (SPField field in fields)
                            {
                                try
                                {
                                    Object o = item[field.Title];
                                    attributeValues.Add(field.Title);
                                    attributeValues.Add(o);
                                }
                                catch (Exception)
                                {
                                    logger.Error("Could not get the value of the field '" + theFieldName + "'.");
                                    String str = String.Format(rm.GetString("SharePoint.Impl.RemoteMethods.SharePointFieldError"), theFieldName);
                                    throw (new System.Exception(str));
                                }
                            }
                        }
                        returnTuple.Add(referenceId);
                        returnTuple.Add(attributeValues.ToArray());
                    }
                }
            }
            trace_logger.Exiting();
            return returnTuple.ToArray();
        }

        /// <summary>
        /// Turns an item's row XML into an Item document. The row element gains sv_ListId,
        /// sv_IconUrl, sv_ProgId and sv_ItemFolder attributes and is wrapped in SchemaXml. A
        /// Mapping section follows, pairing the internal and display name of each field that is
        /// visible and not from the base type. The item must have a file, because its icon URL and
        /// ProgID are read without a null check.
        /// </summary>
        private String ModifyXml(SPWeb theWeb, SPListItem theListItem, String theXml)
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml(theXml);
            // The folder is the item's server URL with the web's server-relative URL removed, then
            // any leading slash and the last path segment. Example: web "/sites/a" and server URL
            // "/sites/a/Docs/Sub/f.doc" give "/Docs/Sub/f.doc", then "Docs/Sub/f.doc", then
            // "Docs/Sub".
            String folder = document.DocumentElement.Attributes["ows_ServerUrl"].Value.Substring(theWeb.ServerRelativeUrl.Length);
            if (folder.StartsWith("/"))
            {
                folder = folder.Substring(1);
            }
            int index = folder.LastIndexOf('/');
            // A URL with no slash left after trimming has no folder segment to drop and is kept
            // whole.
            if (index != -1)
            {
                folder = folder.Substring(0, index);
            }
            SPList list = theListItem.ParentList;
            SPFile file = theListItem.File;

            // The attributes are inserted just before the last "/>", so the row XML must end in a
            // self-closing element; if "/>" is missing, LastIndexOf returns -1 and Insert throws.
            // The index is found again before each insert because the previous insert moves it.
            String finalIndicator = "/>";
            index = theXml.LastIndexOf(finalIndicator);

            // The list ID is a Guid string and cannot hold quote characters, so it is the only
            // value inserted without SecurityElement.Escape. Escape also encodes apostrophes,
            // which keeps the single-quoted attributes well formed.
            theXml = theXml.Insert(index, " sv_ListId='" + list.ID.ToString() + "'");
            index = theXml.LastIndexOf(finalIndicator);
            theXml = theXml.Insert(index, " sv_IconUrl='" + SecurityElement.Escape(file.IconUrl) + "'");
            index = theXml.LastIndexOf(finalIndicator);
            theXml = theXml.Insert(index, " sv_ProgId='" + SecurityElement.Escape(file.ProgID) + "'");
            index = theXml.LastIndexOf(finalIndicator);
            theXml = theXml.Insert(index, " sv_ItemFolder='" + SecurityElement.Escape(folder) + "'");

            // The Item element is left open here; it is closed after the Mapping section is
            // appended below.
            theXml = "<Item><SchemaXml>" + theXml + "</SchemaXml>";

            SPFieldCollection fieldcoll = theListItem.Fields;

            // The mapping is written by XmlTextWriter with no XML declaration, so its text can be
            // joined straight onto the string.
            StringWriter stringWriter = new StringWriter();
            XmlTextWriter writer = new XmlTextWriter(stringWriter);
            writer.WriteStartElement("Mapping");
            foreach (SPField field in fieldcoll)
            {
                if (!field.Hidden && !field.FromBaseType)
                {
                    writer.WriteStartElement("Field");

                    writer.WriteStartElement("InternalName");
                    writer.WriteString(field.InternalName);
                    writer.WriteEndElement();

                    writer.WriteStartElement("ExternalName");
                    writer.WriteString(field.Title);
                    writer.WriteEndElement();

                    writer.WriteEndElement();
                }
            }
            writer.WriteEndElement();
            writer.Close();

            theXml = theXml + stringWriter.ToString() + "</Item>";
            return theXml;
        }

        /// <summary>
        /// Returns one ModifyXml fragment for each requested item ID. Any failure on an item,
        /// whether a missing ID or an item with no file, is logged and that item is skipped, so the
        /// result can be shorter than theItemIds and its positions need not match the input.
        /// </summary>
        public string[] GetListItemsXml(Guid theSiteGuid,
                                        Guid theWebGuid,
                                        Guid theListGuid,
                                        Guid theViewGuid,
                                        Int32[] theItemIds)
        {
            ArrayList xmlFragments = new ArrayList();

            using (SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(theSiteGuid, theWebGuid))
            {
                SPWeb web = siteWebPair.Web;

                SPList list = web.Lists[theListGuid];
                for (int i = 0; i < theItemIds.Length; i++)
                {
                    try
                    {
                        SPListItem listItem = list.GetItemById(theItemIds[i]);
                        SPFile file = listItem.File;
                        String xml = null;
                        // When the item has an existing file, the XML is taken from file.Item;
                        // otherwise from the list item itself.
                        if (file != null && file.Exists)
                        {
                            xml = file.Item.Xml;
                        }
                        else
                        {
                            xml = listItem.Xml;
                        }
                        if (xml != null)
                        {
                            xml = this.ModifyXml(web, listItem, xml);

                            xmlFragments.Add(xml);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Warn("Exception thrown (continuing): {0}", ex.ToString());
                    }
                }
            }

            return (String[])xmlFragments.ToArray(typeof(String));
        }

        /// <summary>
        /// Returns ModifyXml fragments for the items in the library's root folder, as scoped by the
        /// given view, whose moderation status equals theModerationStatus, with folders excluded.
        /// There is no per-item error handling here, so one failing item aborts the whole call.
        /// </summary>
        public string[] GetListItemsXml(Guid theSiteGuid,
                                        Guid theWebGuid,
                                        Guid theListGuid,
                                        Guid theViewGuid,
                                        Int32 theModerationStatus)
        {
            ArrayList xmlFragments = new ArrayList();

            using (SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(theSiteGuid, theWebGuid))
            {
                SPWeb web = siteWebPair.Web;
                // Must be set before the list is read from web.Lists so that the library's
                // RootFolder is available for the GetItemsInFolder call below.
                web.Lists.IncludeRootFolder = true;

                // The cast throws InvalidCastException when the GUID names a list that is not a
                // document library.
                SPDocumentLibrary docLib = (SPDocumentLibrary)web.Lists[theListGuid];
                SPView view = docLib.GetView(theViewGuid);

                DateTime d1 = DateTime.Now;

                SPListItemCollection listItemCollection = docLib.GetItemsInFolder(view, docLib.RootFolder);

                if (timer_logger.IsDebugEnabled)
                {
                    timer_logger.Debug("GetItemsInFolder Time: {0}", DateTime.Now.Subtract(d1));
                }

                foreach (SPListItem item in listItemCollection)
                {
                    // The status enum is compared as an integer. For example, passing the Pending
                    // value returns only items awaiting approval.
                    if ((Int32)item.ModerationInformation.Status == theModerationStatus)
                    {
                        SPFile file = item.File;
                        String xml = null;
                        if (file != null && file.Exists)
                        {
                            xml = file.Item.Xml;
                        }
                        else
                        {
                            xml = item.Xml;
                        }
                        // An FSObjType of "1" marks a folder, so folder rows in the view are not
                        // returned.
                        if (xml != null && item["FSObjType"].ToString() != "1")
                        {
                            xml = this.ModifyXml(web, item, xml);
                            xmlFragments.Add(xml);
                        }
                    }
                }
            }

            return (string[])xmlFragments.ToArray(typeof(string));
        }

        /// <summary>
        /// Finds the item, lets SVUtility.AddAttachments attach the files (each filename paired
        /// with the temporary file holding its content, and shouldReplace controlling existing
        /// names), then saves the item. Whatever duplicate-name list the helper returns is passed
        /// back to the caller unchanged.
        /// </summary>
        public IList AddAttachments(Guid theSiteGuid,
                                    Guid theWebGuid,
                                    String theReferenceId,
                                    IList theFilenames,
                                    IList theTempFilenames,
                                    bool shouldReplace)
        {
            trace_logger.Entering();

            IList duplicateFilenames = null;

            using (SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(theSiteGuid, theWebGuid))
            {
                SPWeb web = siteWebPair.Web;
                // Required before changing the item from this context; it applies only to this
                // SPWeb instance, which is disposed at the end of the block.
                web.AllowUnsafeUpdates = true;
                SPListItem item = SVUtility.GetListItem(theReferenceId, web);
                duplicateFilenames = SVUtility.AddAttachments(item, theFilenames, theTempFilenames, shouldReplace);
                item.Update();
            }
            trace_logger.Exiting();
            return duplicateFilenames;
        }

        /// <summary>
        /// Deletes each named attachment and then saves the item once. Each delete only takes
        /// effect in SharePoint when item.Update runs, so an exception partway through the loop
        /// leaves the item unchanged.
        /// </summary>
        public void DeleteAttachments(Guid theSiteGuid,
                                      Guid theWebGuid,
                                      String theReferenceId,
                                      IList theFilenames)
        {
            trace_logger.Entering();

            using (SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(theSiteGuid, theWebGuid))
            {
                SPWeb web = siteWebPair.Web;
                web.AllowUnsafeUpdates = true;
                SPListItem item = SVUtility.GetListItem(theReferenceId, web);

                foreach (String filename in theFilenames)
                {
                    item.Attachments.Delete(filename);
                }
                item.Update();
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Returns the attachments' URL prefix for the item; a caller builds a full attachment URL
        /// by appending the filename.
        /// </summary>
        public String GetAttachmentUrlPrefix(Guid theSiteGuid,
                                             Guid theWebGuid,
                                             String theReferenceId)
        {
            trace_logger.Entering();

            String attachmentUrlPrefix = null;
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Reference ID: {0}", theReferenceId);
            }
            using (SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(theSiteGuid, theWebGuid))
            {
                SPWeb web = siteWebPair.Web;
                SPListItem item = SVUtility.GetListItem(theReferenceId, web);
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("List Item: {0}", item);
                    logger.Debug("List Item Attachments: {0}", item.Attachments);
                }
                attachmentUrlPrefix = item.Attachments.UrlPrefix;

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Attachment URL Prefix: {0}", attachmentUrlPrefix);
                }
            }
            trace_logger.Exiting();
            return attachmentUrlPrefix;
        }

        /// <summary>
        /// Downloads an attachment with the given credentials and stores it
        /// in a temporary local file.
        /// </summary>
        /// <param name="thePath">The path for the attachment.</param>
        /// <param name="theUserName">A user name.</param>
        /// <param name="thePassword">A password.</param>
        /// <param name="theDomain">A domain.</param>
        /// <returns>A temporary local path for the attachment.</returns>
        public string SaveAttachment(Guid theSiteGuid,
                                      Guid theWebGuid,
                                     string thePath,
                                     string theUserName,
                                     string thePassword,
                                     string theDomain)
        {
            // The site and web GUIDs are not used; the attachment is fetched over HTTP from
            // thePath with the given network credentials.
            String tempFilename = "";

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(thePath);
            request.Credentials = new NetworkCredential(theUserName, thePassword, theDomain);
            // GetResponse throws WebException for HTTP error statuses, so a failed download raises
            // an exception and no file path is returned.
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            
            using (Stream inputStream = response.GetResponseStream())
            {
                // GetTempFileName creates a zero-byte file and returns its path. FileMode.Create
                // then overwrites it, so the path returned is a real file the caller must delete.
                String tempFolder = Path.GetTempFileName();
                using (FileStream stream = new FileStream(tempFolder, FileMode.Create))
                {
                    inputStream.CopyTo(stream);
                    tempFilename = tempFolder;
                }
            }
            return tempFilename;
        }

        /// <summary>
        /// Sets the moderation status of the file's list item from a raw integer. The value is cast
        /// to SPModerationStatusType without a range check and saved with item.Update.
        /// </summary>
        public void SetModerationStatus(Guid theSiteGuid,
                                      Guid theWebGuid,
                                      String theFilename,
                                      Int32 theModerationStatus)
        {
            using (SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(theSiteGuid, theWebGuid))
            {
                SPWeb web = siteWebPair.Web;

                SPFile file = web.GetFile(theFilename);
                file.Item.ModerationInformation.Status
                    = (SPModerationStatusType)theModerationStatus;
                file.Item.Update();
            }
        }

        /// <summary>
        /// Deletes the version with the given ID from the file's version history. The ID is
        /// SharePoint's internal version ID, not the version label shown to users.
        /// </summary>
        public void DeleteFileVersion(Guid theSiteGuid,
                                      Guid theWebGuid,
                                      String theFilename,
                                      Int32 theVersion)
        {
            using (SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(theSiteGuid, theWebGuid))
            {
                SPWeb web = siteWebPair.Web;

                SPFile file = web.GetFile(theFilename);

                file.Versions.DeleteByID(theVersion);
            }
        }

        /// <summary>
        /// Writes the item's editable fields as XML: a SharePointFieldValues root holding, for each
        /// field, a SharePointFieldValue element with Name and Value children, all in the caller's
        /// prefix and namespace. The root is opened before the site is opened and closed after it
        /// is disposed, so the XML is always well formed when the call succeeds.
        /// </summary>
        public String GetSharePointFieldXml(Guid theSiteGuid,
                                            Guid theWebGuid,
                                            Guid theListGuid,
                                            Int32 theItemId,
                                            String thePrefix,
                                            String theNamespaceUri)
        {
            trace_logger.Entering();
            
            StringWriter stringWriter = new StringWriter();
            XmlTextWriter writer = new XmlTextWriter(stringWriter);

            writer.WriteStartElement(thePrefix, "SharePointFieldValues", theNamespaceUri);

            logger.Info("About to open the site.");
            logger.Info("Opened the site.");

            logger.Info("About to open the web.");
            using (SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(theSiteGuid, theWebGuid))
            {
                SPWeb web = siteWebPair.Web;
                logger.Info("Opened the web.");
                logger.Info("About to get the list.");
                SPList list = web.Lists[theListGuid];
                logger.Info("Got the list.");
                logger.Info("About to get the list item.");
                SPListItem listItem = list.GetItemById(theItemId);
                logger.Info("Got the list item.");
                logger.Info("About to get the fields.");
                SPFieldCollection fields = list.Fields;
                logger.Info("Got the fields.");

                logger.Info("About to iterate through the fields.");
                foreach (SPField field in fields)
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("About to process the field: {0}", field.Title);
                    }
                    // Only fields that are visible, writable and not inherited from the base type
                    // are written, so the output holds the user-editable columns.
                    if (!field.Hidden && !field.ReadOnlyField && !field.FromBaseType)
                    {
                        logger.Info("Field is not hidden, not read-only, and not from the base.");
                        writer.WriteStartElement(thePrefix, "SharePointFieldValue", theNamespaceUri);

                        writer.WriteStartElement(thePrefix, "Name", theNamespaceUri);
                        writer.WriteString(field.Title);
                        writer.WriteEndElement();

                        writer.WriteStartElement(thePrefix, "Value", theNamespaceUri);

                        logger.Info("About to get the list item value.");
                        // A null value is written as an empty string, so an empty field and an
                        // unset field look the same in the output. Other values are written using
                        // ToString.
                        String fieldValue
                            = (listItem[field.Title] != null ? listItem[field.Title].ToString() : "");
                        logger.Info("Got the list item value.");
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("List Item Value: {0}", fieldValue);
                        }
                        writer.WriteString(fieldValue);

                        writer.WriteEndElement();
                        writer.WriteEndElement();
                    }
                }
            }
            writer.WriteEndElement();
            writer.Close();

            String s = stringWriter.ToString();

            trace_logger.Exiting();

            return s;
        }

        /// <summary>
        /// Controls the remoting lifetime of this object. The lease is created once and its
        /// initial, sponsorship and renew-on-call times are all set to 3650 days, so the object is
        /// not collected while a client might still call it. Lease times can only be set while the
        /// lease is still in its initial state, which is why this happens on the first call only.
        /// </summary>
        public override Object InitializeLifetimeService()
        {
            if (lease == null)
            {
                lease = (ILease)base.InitializeLifetimeService();

                lease.InitialLeaseTime = TimeSpan.FromDays(3650);
                lease.SponsorshipTimeout = TimeSpan.FromDays(3650);
                lease.RenewOnCallTime = TimeSpan.FromDays(3650);
            }
            return lease;
        }

        /// <summary>
        /// Nothing is released here: every SharePoint object is opened and disposed within a single
        /// method call.
        /// </summary>
        public void Dispose()
        {
        }
    }
}

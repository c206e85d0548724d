/*
 * Provides SharePoint-side helpers for a workflow engine. These include permission and feature
 * checks driven by a configuration lookup keyed by site, web and list IDs, small string helpers
 * for field and lookup values, and StartProcess. StartProcess finds a released process definition
 * by name and list title, then creates an instance inside a transaction. It then resolves the
 * instance's performers, records Originator and ProcessOwner, starts the instance, commits, and
 * finally marks the list item's status. Configuration is fetched fresh through InstanceFactory's
 * IConfigurationFactory in each method that needs it, and several checks run their SharePoint or
 * remote calls inside SVCoreUtility.RunWithElevatedPrivileges. HasManageListsRights keeps its
 * answers in ObjectCacheManager for five minutes, so the other methods that call it can see a
 * cached result.
 */
using System;
using System.IO;
using System.Web;
using System.Data;
using System.Reflection;
using System.Security;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using System.Collections;
using System.Collections.Generic;
using System.ServiceModel;
using System.Web.Services;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.WebControls;

using RaltaFen;
using Talberen.Solution;

using ZenteVex.Model;
using ZenteVex.SVCore;
using ZenteVex.SVCache;
using ZenteVex.SVConfig;
using ZenteVex.SVRemotable;
using ZenteVex.View;

using ZenteVex.SharePoint.Impl;

using ZenteVex.NameGen;
using Microsoft.SharePoint.Utilities;
using ZenteVex.Core;

namespace ZenteVex.SharePoint.Impl
{
    /// <summary>
    /// This class generally has functions that have to do with
    /// only the biz layer.  They could have been put in SVCoreUtility, 
    /// but they involve references to the biz layer.
    /// </summary>
    public partial class SVUtility
    {
        /// <summary>
        /// Decides whether ad hoc routing is allowed for the list that theRequestUrl points into.
        /// The "AdHocRouterEnabled" setting defaults to "false". The value "adminonly" in any
        /// letter case makes the answer depend on HasManageListsRights for the current user. Any
        /// other value is passed to IsAffirmative.
        /// </summary>
        public static bool IsAdHocRouterEnabled(string theRequestUrl, SPWeb theWeb)
        {
            trace_logger.Entering();

            // The request URL is split relative to the web's URL, and element 0 is used below as
            // the list name, so the list is looked up by its title rather than by its GUID.
            string[] documentLibraryParts = ParseDocumentLibraryFileFromFullUrl(theRequestUrl, theWeb.Url);

            string documentLibraryName = documentLibraryParts[0];

            SPList parentList = theWeb.Lists[documentLibraryName];

            ZenteVex.Core.IConfigurationFactory configurationFactory = (ZenteVex.Core.IConfigurationFactory)ZenteVex.Core.InstanceFactory.GetInstance().GetClassInstance(typeof(ZenteVex.Core.IConfigurationFactory));
            ZenteVex.SVCore.SVConfigurationContext configurationContext = new ZenteVex.SVCore.SVConfigurationContext(theWeb.Url);
            ZenteVex.Core.IConfiguration configuration = configurationFactory.GetConfiguration(configurationContext);
            // Passing site, web and list IDs lets the setting be given per list, falling back
            // through the configuration's own rules to the default "false".
            string adhocValue = configuration.GetValue("AdHocRouterEnabled", "false",
                theWeb.Site.ID.ToString(),
                theWeb.ID.ToString(),
                parentList.ID.ToString());

            // This starting value is always replaced by one of the two branches below.
            bool isEnabled = true;

            if (adhocValue.ToLower() == "adminonly")
            {
                logger.Info("Route option is only set for admins.");

                SPUser user = theWeb.CurrentUser;

                // Uses the site and web IDs of the list's parent web; the result may come from the
                // five-minute cache in HasManageListsRights rather than a fresh permission check.
                isEnabled = SVUtility.HasManageListsRights(user.LoginName, parentList.ParentWeb.Site.ID, parentList.ParentWeb.ID);
            }
            else
            {
                isEnabled = IsAffirmative(adhocValue);
            }

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Return: {0}", isEnabled);
            }

            trace_logger.Exiting();

            return isEnabled;
        }

        /// <summary>
        /// Reports whether theLoginName belongs to the configured impersonation account, read from
        /// the global configuration because the context passed is null. The match ignores case and
        /// requires a backslash before the name. For example "CORP\WfSvc" matches a configured
        /// "wfsvc", but a bare "wfsvc" with no domain part does not.
        /// </summary>
        public static bool IsSuperUser(string theLoginName)
        {
            trace_logger.Entering();

            ZenteVex.Core.IConfigurationFactory configurationFactory = (ZenteVex.Core.IConfigurationFactory)ZenteVex.Core.InstanceFactory.GetInstance().GetClassInstance(typeof(ZenteVex.Core.IConfigurationFactory));
            ZenteVex.Core.IConfiguration configuration = configurationFactory.GetConfiguration(null);
            // The null check comes first so ToLower is never called on a missing setting; a
            // missing key makes every login a non-super user.
            bool isSuperUser = configuration.GetValue(Constants.ZENTEVEX_IMPERSONATION_USERNAME_KEY) != null &&
                theLoginName.ToLower().EndsWith(@"\" + configuration.GetValue(Constants.ZENTEVEX_IMPERSONATION_USERNAME_KEY).ToLower());

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Return: {0}", isSuperUser);
            }

            trace_logger.Exiting();

            return isSuperUser;
        }

        /// <summary>
        /// Bulk reassignment is allowed for the super user, or for anyone who is directly assigned,
        /// or belongs to a group assigned, one of the role definitions listed in
        /// "BulkReassignmentPermissionSets" on this web.
        /// </summary>
        public static bool HasBulkReassignmentPermission(SPWeb theWeb)
        {
            trace_logger.Entering();

            bool theReturn = IsSuperUser(theWeb.CurrentUser.LoginName);

            if (logger.IsDebugEnabled)
            {
                logger.Debug("IsSuperUser check: {0}", theReturn);
            }

            if (!theReturn)
            {
                logger.Info("About to check for BulkReassignmentPermissionSets.");

                // The delegate sets the captured theReturn, which is read after
                // RunWithElevatedPrivileges returns, so the scan must finish inside this call.
                SVCoreUtility.RunWithElevatedPrivileges(
                    delegate
                    {
                        // Role assignments are read from this newly opened web, while the user
                        // being checked is always taken from the caller's theWeb.CurrentUser.
                        using (SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(theWeb.Url))
                        {
                            SPSite site = siteWebPair.Site;

                            SPWeb web = siteWebPair.Web;

                            ZenteVex.Core.IConfigurationFactory configurationFactory = (ZenteVex.Core.IConfigurationFactory)ZenteVex.Core.InstanceFactory.GetInstance().GetClassInstance(typeof(ZenteVex.Core.IConfigurationFactory));
                            ZenteVex.SVCore.SVConfigurationContext configurationContext = new ZenteVex.SVCore.SVConfigurationContext(theWeb.Url);
                            ZenteVex.Core.IConfiguration configuration = configurationFactory.GetConfiguration(configurationContext);
                            // The list ID is null, so this setting is per web; the empty default
                            // yields no matching permission sets and the answer stays false.
                            string permissionSetsString = configuration.GetValue("BulkReassignmentPermissionSets", "",
                                            theWeb.Site.ID.ToString(),
                                            theWeb.ID.ToString(),
                                            null);
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Permission Sets String: {0}", permissionSetsString);
                            }

                            // Entries are split on commas without trimming, so each must equal a
                            // role definition name exactly. With "Approve, Design", the second
                            // entry is " Design" and does not match "Design".
                            string[] taggedPermissionSets = permissionSetsString.Split(',');

                            if (logger.IsDebugEnabled)
                            {
                                if (theWeb.CurrentUser != null)
                                {
                                    logger.Debug("Current User: {0}", theWeb.CurrentUser.LoginName);
                                }
                                else
                                {
                                    logger.Warn("Current user was null.  This could be because anonymous Web access is turned on.");
                                }
                            }

                            // The Hashtable serves as a set of permission set names: duplicate
                            // entries collapse to one key, and lookups are case-sensitive.
                            Hashtable permissionSetHash = new Hashtable();

                            for (int i = 0; i < taggedPermissionSets.Length; i++)
                            {
                                permissionSetHash[taggedPermissionSets[i]] = true;
                            }

                            // Set when a match is found so the two enclosing loops can be left as
                            // well as the innermost one.
                            bool breakOuter = false;

                            for (int i = 0; i < web.RoleAssignments.Count; i++)
                            {
                                for (int j = 0; j < web.RoleAssignments[i].RoleDefinitionBindings.Count; j++)
                                {
                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.Debug("About to check the permission set: {0}", web.RoleAssignments[i].RoleDefinitionBindings[j].Name);
                                    }
                                    // The Hashtable indexer returns null for a name that was not
                                    // configured, so only listed role definitions are considered.
                                    if (permissionSetHash[web.RoleAssignments[i].RoleDefinitionBindings[j].Name] != null)
                                    {
                                        // A role assigned straight to a user matches when that
                                        // user's login equals the current user's login, ignoring
                                        // case.
                                        if (web.RoleAssignments[i].Member is SPUser)
                                        {
                                            SPUser user = (SPUser)web.RoleAssignments[i].Member;

                                            if (logger.IsDebugEnabled)
                                            {
                                                logger.Debug("Considering user: {0}", user.LoginName);
                                            }

                                            if (theWeb.CurrentUser != null && user.LoginName.ToLower().Equals(theWeb.CurrentUser.LoginName.ToLower()))
                                            {
                                                logger.Info("Current user is in the specified permission set.  Exiting.");

                                                theReturn = true;
                                                breakOuter = true;
                                                break;
                                            }
                                        }
                                        else if (web.RoleAssignments[i].Member is SPGroup)
                                        {
                                            // A role assigned to a group matches when the current
                                            // user's Groups collection holds a group of the same
                                            // name, compared ignoring case; membership is judged
                                            // only through that collection.
                                            logger.Info("Member is an SPGroup.");

                                            SPGroup group = (SPGroup)web.RoleAssignments[i].Member;

                                            if (logger.IsDebugEnabled)
                                            {
                                                logger.Debug("Group: {0}", group.Name);
                                            }

                                            // With no current user, for example under anonymous
                                            // access, a group assignment can never match.
                                            if (theWeb.CurrentUser != null)
                                            {
                                                SPGroupCollection groups = theWeb.CurrentUser.Groups;

                                                foreach (SPGroup currentGroup in groups)
                                                {
                                                    if (logger.IsDebugEnabled)
                                                    {
                                                        logger.Debug("Considering group: {0}", currentGroup.Name);
                                                    }

                                                    if (currentGroup.Name.ToLower().Equals(group.Name.ToLower()))
                                                    {
                                                        logger.Info("Current user is in the specified permission set.  Exiting.");

                                                        theReturn = true;
                                                        breakOuter = true;
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    // Carries the inner foreach's break out through the
                                    // role-definition loop.
                                    if (breakOuter)
                                    {
                                        break;
                                    }
                                }
                                // Leaves the role-assignment loop once any match has been
                                // recorded.
                                if (breakOuter)
                                {
                                    break;
                                }
                            }
                        }
                    });
            }

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Return: {0}", theReturn);
            }

            trace_logger.Exiting();

            return theReturn;
        }

        /// <summary>
        /// Returns whether the login holds the CancelCheckout base permission on the given site and
        /// web. It asks the remote interface's loader only when the cache has no entry, and caches
        /// every answer, true or false, for five minutes.
        /// </summary>
        public static bool HasManageListsRights(string theLoginName, Guid theSiteGuid, Guid theWebGuid)
        {
            trace_logger.Entering();

            if (timer_logger.IsDebugEnabled)
            {
                // The timer label is built and started only when timer debugging is on, and is
                // stopped near the end under the same condition.
                SVTimerManager.Start(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString() +
                    "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "(" +
                    "DataTable" + "," +
                    "String" + "," +
                    "String" + "," +
                    "String" + "," +
                    "bool" + ")");
            }

            ObjectCacheManager cacheManager = ObjectCacheManager.GetInstance();

            // Second, let's check the cache...

            string key = theLoginName + theSiteGuid.ToString() + theWebGuid.ToString();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Cache key: {0}", key);
            }

            // A miss comes back as null; a cached false is boxed and therefore non-null, so
            // negative answers are cache hits too.
            object result = cacheManager.GetObject(key);

            bool manageLists = false;

            if (result != null)
            {
                logger.Info("Found Manage Lists setting in the cache.");

                // The unboxing cast relies on only bool values being stored under keys of this
                // form.
                manageLists = (bool)result;
            }
            else
            {
                logger.Info("DID NOT find Manage Lists setting in the cache.");

                // Third, we're going to talk to the Remote Interface instance to get the permissions.

                SVCoreUtility.RunWithElevatedPrivileges(
                    delegate()
                    {
                        using (RemoteInterfaceFactory remoteInterfaceFactory = new RemoteInterfaceFactory())
                        {
                            // Runs elevated; the captured manageLists is set inside the delegate
                            // and used after the call returns.
                            manageLists = remoteInterfaceFactory.Loader.UserHasPermission(theLoginName, SPBasePermissions.CancelCheckout, theSiteGuid, theWebGuid);
                        }
                    });
                // Fourth, cache the result and return.

                cacheManager.AddObject(key, manageLists, new TimeSpan(0, 5, 0));
            }

            if (timer_logger.IsDebugEnabled)
            {
                SVTimerManager.Stop();
            }

            trace_logger.Exiting();

            return manageLists;
        }

        /// <summary>
        /// When this class's logger has debug on, the current request's user login, email, display
        /// name and client address are put into the logging context. It expects an HTTP context
        /// whose web has a signed-in user.
        /// </summary>
        public static void SetupLoggerMDC(SVLogger theLogger)
        {
            if (logger.IsDebugEnabled)
            {
                SPWeb currentWeb = SPControl.GetContextWeb(System.Web.HttpContext.Current);

                SVLogger.SetupLoggerMDC(currentWeb.CurrentUser.LoginName,
                    currentWeb.CurrentUser.Email,
                    currentWeb.CurrentUser.Name,
                    System.Web.HttpContext.Current.Request.UserHostAddress);
            }
        }

        /// <summary>
        /// Finds the ID of the web application that hosts theSite. It opens the virtual server from
        /// the site URL reduced to scheme and authority. Any exception is logged, and the site's
        /// own ID is returned instead, so callers always get a GUID but cannot tell which kind it
        /// is.
        /// </summary>
        public static Guid GetVirtualServerGuid(SPSite theSite)
        {
            trace_logger.Entering();

            Guid theReturn = Guid.Empty;

            // Only exceptions that come back out of the elevated call reach the catch, where the
            // value falls back to theSite.ID.
            try
            {
                SVCoreUtility.RunWithElevatedPrivileges(
                    delegate()
                    {
                        using (SPGlobalAdmin admin = new SPGlobalAdmin())
                        {
                            logger.Info("About to get virtual server GUID.");

                            Uri theUri = new Uri(theSite.Url);

                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("About to create Uri with the string: '{0}'", theUri.Scheme + "://" + theUri.Authority);
                            }

                            Uri newUri = new Uri(theUri.Scheme + "://" + theUri.Authority);

                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Using SPSite.Url = " + theSite.Url);
                                logger.Debug("Using this URL to open virtual server: " + newUri.ToString());
                            }

                            SPVirtualServer currentWebApplication = admin.OpenVirtualServer(newUri);

                            theReturn = currentWebApplication.VirtualServerId;

                            logger.Info("Got the virtual server GUID.");

                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Virtual server GUID: " + theReturn.ToString());
                            }
                        }

                    });
            }
            catch (Exception e)
            {
                logger.Warn("Exception thrown:\r\n{0}", e.ToString());
                logger.Warn("Continuing with the SPSite GUID instead of the virtual server GUID.");

                theReturn = theSite.ID;
            }

            trace_logger.Exiting();

            return theReturn;
        }

        /// <summary>
        /// An extension-method form of SVCoreUtility.IsAffirmative, used by IsAdHocRouterEnabled on
        /// configuration values.
        /// </summary>
        public static bool IsAffirmative(this string s)
        {
            return SVCoreUtility.IsAffirmative(s);
        }

        /// <summary>
        /// Delegates to SVCoreUtility.IsNegative with the same input.
        /// </summary>
        public static bool IsNegative(string s)
        {
            return SVCoreUtility.IsNegative(s);
        }

        /// <summary>
        /// Creates a RevertToAppPool and returns the object given back by its UseAppPoolIdentity
        /// call.
        /// </summary>
        public static RevertToAppPool AssumeAppPoolIdentity()
        {
            RevertToAppPool theReturn = new RevertToAppPool().UseAppPoolIdentity();

            return theReturn;
        }

        /// <summary>
        /// StartProcess wraps all of its SharePoint work in a using block on the object returned
        /// here.
        /// </summary>
        public static IDisposable GetSharePointImpersonator()
        {
            IDisposable theReturn = SVCoreUtility.GetSharePointImpersonator();

            return theReturn;
        }

        /// <summary>
        /// This method is supposed to avoid the annoying null check that you have to do before calling ToString().
        /// </summary>
        /// <param name="o"></param>
        /// <returns></returns>
        public static string SafeToString(this object o)
        {
            // Null becomes an empty string, which SafeToBool and the query text in StartProcess
            // depend on.
            if (o == null)
            {
                return "";
            }

            return o.ToString();
        }

        /// <summary>
        /// Treats "1", "-1" and "true" in any case as true. "True" gives true, while "yes", " true"
        /// with a leading space, and null give false.
        /// </summary>
        public static bool SafeToBool(object o)
        {
            string val = SafeToString(o);

            return (val.Equals("-1") || val.Equals("1") || val.ToLower().Equals("true"));
        }

        /// <summary>
        /// DateTime.MinValue is treated as "no date" and gives an empty string; other values use
        /// DateTime.ToString with the current culture.
        /// </summary>
        public static string SafeToDate(DateTime theDateTime)
        {
            string theReturn = "";

            if (theDateTime != DateTime.MinValue)
            {
                theReturn = theDateTime.ToString();
            }

            return theReturn;
        }

        /// <summary>
        /// Converts the _HEX_ escaped characters in a SPField value to their unicode equivalents.
        /// </summary>
        /// <param name="theValue"></param>
        /// <returns></returns>
        public static string GetUnescapedFieldValue(string theValue)
        {
            // Decodes each _xHHHH_ token. For "_x0041_" (length 7), Substring(2, 4) takes "0041",
            // which parses to 65 and becomes "A". Values above 7FFF parse as negative Int16 and
            // still cast to the matching char.
            trace_logger.Entering();

            Match theMatch = Regex.Match(theValue, @"(?<esc>_x[0-9a-fA-F]{4}_)");

            while (theMatch.Success)
            {
                string t = theMatch.Value;

                string n = t.Substring(2, t.Length - 3);

                char c = (char)Convert.ToInt16(n, 16);

                // String.Replace swaps every copy of this token at once, and the search then
                // restarts on the changed string, so the loop ends when no token remains.
                theValue = theValue.Replace(theMatch.Value, Convert.ToString(c));

                theMatch = Regex.Match(theValue, @"(?<esc>_x[0-9a-fA-F]{4}_)");
            }

            trace_logger.Exiting();

            return theValue;
        }

        /// <summary>
        /// Starts a workflow instance for the list item named by theArguments.ReferenceId. If no
        /// released definition matches the process name and the list's title, it returns without
        /// doing anything. Otherwise, all writes up to the commit share one transaction, and a
        /// failure there is rolled back and rethrown.
        /// </summary>
        public static void StartProcess(StartProcessContext theArguments)
        {
            trace_logger.Entering();

            // The SVDateTime built for this site and web is passed to the definition query and to
            // fetching the parent process.
            ZenteVex.SVCore.SVDateTime dt = new ZenteVex.SVCore.SVDateTime(theArguments.SiteGuid, theArguments.WebGuid);

            using (IDisposable impersonator = SVUtility.GetSharePointImpersonator())
            {
                using (SiteWebPair sp = SVCoreUtility.GetSiteWebPair(theArguments.SiteGuid, theArguments.WebGuid))
                {
                    SPSite site = sp.Site;

                    SPWeb web = sp.Web;

                    string currentUserName = theArguments.CurrentUserName;

                    string referenceId = theArguments.ReferenceId;

                    // The reference ID supplies both the list GUID used to find the list and the
                    // item ID used later to update the item.
                    ReferenceId rid = new ReferenceId(referenceId);

                    string groupGuidString = rid.GetListGuid();

                    int itemId = rid.GetItemId();

                    SPList parentList = web.Lists[new Guid(groupGuidString)];

                    // The wrapper supplies the workflow context used for all queries and writes
                    // below, and is disposed when the method leaves this block.
                    using (ContextWrapper cw = GetContextWrapper(parentList, theArguments.Url))
                    {
                        ZenteVex.WorkFlow.WFContext context = cw.GetContext();

                        context.setContainer(theArguments.WebGuid.ToString());

                        // Single quotes are doubled so names such as "Ann's Review" become "Ann''s
                        // Review" in the filter; a null process name becomes an empty string via
                        // SafeToString.
                        object[] pd = ZenteVex.WorkFlow.WFProcessDef.query(context,
                            "name = '" + SafeToString(theArguments.ProcessDefinitionName).Replace("'", "''") + "' and " +
                            "status = " + (int)ZenteVex.WorkFlow.WFDefinitionState.Released + " and " +
                            "DocOrForm = '" + SafeToString(parentList.Title).Replace("'", "''") + "'", dt);

                        if (pd != null && pd.Length > 0)
                        {
                            string originator = null;

                            // A child process takes its parent's originator; for a top-level
                            // process, or when the parent is not found, the current user's login
                            // is used.
                            if (theArguments.ParentProcessId > 0)
                            {
                                // Get the parent user as the originator.
                                ZenteVex.WorkFlow.WFProcess parentProcess = ZenteVex.WorkFlow.WFProcess.fetch(context, theArguments.ParentProcessId, dt);

                                if (parentProcess != null)
                                {
                                    originator = parentProcess.getOriginator();
                                }
                            }

                            if (originator == null)
                            {
                                originator = theArguments.CurrentUserLoginName;
                            }

                            // The originator must be resolvable through web.AllUsers, because its
                            // display name and email are stored with the Originator performer and
                            // may also be stored as the ProcessOwner.
                            SPUser originatorUser = web.AllUsers[originator];

                            string originatorName = originatorUser.Name;

                            string originatorEmail = originatorUser.Email;

                            // When several definitions match, the first one returned by the query
                            // is used.
                            ZenteVex.WorkFlow.WFProcessDef process = (ZenteVex.WorkFlow.WFProcessDef)pd[0];

                            ZenteVex.WorkFlow.WFProcess p = null;

                            // Get the list of performer definitions for the workflow participants in
                            // this process.

                            IList processPerformers = process.getPerformerDefs(context);

                            try
                            {
                                // Everything from here until commitTransaction is undone by the
                                // rollback in the outer catch if any step throws.
                                context.beginTransaction();

                                // The item ID is 0, and the first GUID is whatever
                                // GetVirtualServerGuid returns, which may be the site ID. The
                                // serialized result is stored as the instance's process data.
                                ListItemInfo listItemInfo = new ListItemInfo(0, GetVirtualServerGuid(web.Site).ToString(), web.Site.ID.ToString(), web.ID.ToString());

                                string processData = Serialize(typeof(ListItemInfo), listItemInfo);

                                string handle = null;
                                byte[] salt = null;

                                // With signing enabled, a fresh random salt of SALT_SIZE bytes is
                                // made. The calculator is chosen by the list's base template. The
                                // handle stays null if no calculator exists for that template, but
                                // the salt is still passed to createInstance.
                                if (process.isSignatureEnabled())
                                {                                
                                    salt = new byte[ZenteVex.Core.Constants.SALT_SIZE];
                                    GetRandomBytes(salt);

                                    ZenteVex.Crypto.ISignatureCalculatorFactory calculator = (ZenteVex.Crypto.ISignatureCalculatorFactory)
                                        ZenteVex.Core.InstanceFactory.GetInstance().GetClassInstance(typeof(ZenteVex.Crypto.ISignatureCalculatorFactory));

                                    // This resolves the same list as parentList, through a second
                                    // ReferenceId parsed from the same string.
                                    ReferenceId referenceIdObj = new ReferenceId(referenceId);
                                    SPList parentListObj = web.Lists[new Guid(referenceIdObj.GetListGuid())];

                                    ZenteVex.Crypto.ISignatureCalculator signatureCalculator =
                                        calculator.GetSignatureCalculator((int)parentListObj.BaseTemplate);

                                    if (signatureCalculator != null)
                                    {
                                        handle = signatureCalculator.GetSignature(web.Url, referenceIdObj, salt);
                                    }
                                }

                                // Add the license hook to the WFPRocessDef before creating a ZenteVex instance.
                                ZenteVex.WorkFlow.ILicenseHook hook = (ZenteVex.WorkFlow.ILicenseHook)ZenteVex.Core.InstanceFactory.GetInstance().GetClassInstance(typeof(ZenteVex.WorkFlow.ILicenseHook));

                                // The license hook must be on the definition before createInstance
                                // is called.
                                process.setLicenseHook(hook);

                                // Called before the instance is created so the context already
                                // carries its default implementations.
                                AddDefaultContextImplementations(context);

                                // Create the instance.
                                p = process.createInstance(context, theArguments.ProcessName, originator,
                                    referenceId, "", processData, handle, salt, theArguments.ParentProcessId, null);

                                // Add the extended variables as context
                                ZenteVex.WorkFlow.IWFVariables extendedAttributes = new VariablesSPImpl(web.Site.ID,
                                    web.ID, new Guid(groupGuidString), context);
                                // Extended variables are bound to this site, web and list, so the
                                // instance's variables are read through the list's SharePoint
                                // data.
                                p.setVariableImpl(extendedAttributes);

                                p.setDispositionInterface(new DispositionSPImpl(2));

                                string processOwner = null;

                                // Each performer definition gets a resolver that fills in that
                                // role for the new instance; ProcessOwner is read here only, so it
                                // stays null when there are no performer definitions.
                                if (processPerformers != null)
                                {
                                    logger.Info("About to process the workflow participant resolvers.");

                                    IConfigurationFactory configurationFactory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
                                    SVConfigurationContext configurationContext = new SVConfigurationContext(web.Url);
                                    IConfiguration configuration = configurationFactory.GetConfiguration(configurationContext);
                                    processOwner = configuration.GetValue("ProcessOwner", "",
                                                    site.ID.ToString(),
                                                    web.ID.ToString(),
                                                    groupGuidString);

                                    // The whole configuration table is merged once per performer,
                                    // with the performer definition's own options taking
                                    // precedence.
                                    Hashtable configurationHash = configuration.GetHashtable();

                                    for (int j = 0; j < processPerformers.Count; j++)
                                    {
                                        ZenteVex.WorkFlow.WFPerformerDef performerDef = (ZenteVex.WorkFlow.WFPerformerDef)processPerformers[j];

                                        // Merge the hashes of options.  The performer def options override the global application configuration options.

                                        Hashtable mergedOptions = MergeHashtables(configurationHash, performerDef.getOptionsHashtable());

                                        // Find the PerformerResolutionManager.  This could be in the performer def options or in the
                                        // RoleResolution column of the workflow performer definition.

                                        string resolverName = null;
                                        string resolverArguments = null;

                                        // Resolver choice order: the "PerformerResolutionManager"
                                        // option, then the definition's RoleResolution, then
                                        // "SelectFromRole". Arguments are set only in the fallback
                                        // branch, so a resolver named through options receives
                                        // null arguments.
                                        if (mergedOptions["PerformerResolutionManager"] != null)
                                        {
                                            resolverName = mergedOptions["PerformerResolutionManager"].ToString();
                                        }
                                        else
                                        {
                                            // This is for backwards compatibility.  We'll only use this if nothing was found in the attributes.

                                            resolverName = performerDef.getRoleResolution();

                                            if (resolverName == null || resolverName.Length == 0)
                                            {
                                                resolverName = "SelectFromRole";
                                            }

                                            // Extended attribute references in the stored
                                            // resolution arguments are substituted using the
                                            // process definition before the resolver is created.
                                            resolverArguments = ReplaceExtendedAttributes(performerDef.getRoleResolutionArguments(), process);
                                        }

                                        // Now, create an instance of the resolver.

                                        IPerformerResolutionManagerFactory factory = (IPerformerResolutionManagerFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IPerformerResolutionManagerFactory));

                                        // The factory builds the resolver by name, with the
                                        // arguments and the web's configuration context.
                                        IPerformerResolutionManager resolver = factory.GetPerformerResolutionManager(resolverName, resolverArguments, configurationContext);

                                        PerformerResolutionManagerProcessContext resolverContext = new PerformerResolutionManagerProcessContext(
                                            context,
                                            p,
                                            performerDef,
                                            site.ID,
                                            web.ID,
                                            currentUserName,
                                            mergedOptions,
                                            null, null,
                                            true,
                                            dt);                                        

                                        // Each resolver works on the uncommitted instance p,
                                        // inside the open transaction.
                                        resolver.Process(resolverContext);
                                    }

                                    logger.Info("Processed the workflow participant resolvers.");
                                }
                                else
                                {
                                    logger.Warn("No WFPerformerDefs found associated with the process definition.");
                                }

                                logger.Info("About to store the actors.");

                                // An Originator performer is always stored, with the originator's
                                // login also used as the last value.
                                ZenteVex.WorkFlow.WFPerformer wfp = new ZenteVex.WorkFlow.WFPerformer(p.getId(), "Originator", originator, originatorEmail, originatorName, originator);

                                wfp.store(context);

                                bool wasProcessOwnerFoundInSharepoint = false;

                                // The configured ProcessOwner is used only if it is found in the
                                // web's user collection; otherwise the originator is stored in
                                // that role, so exactly one ProcessOwner row is written.
                                if (processOwner != null && processOwner.Length > 0)
                                {
                                    SVUserCollection users = GetUserCollection(web);

                                    ISVUser user = users.GetByUserName(processOwner);

                                    if (user != null)
                                    {
                                        wfp = new ZenteVex.WorkFlow.WFPerformer(p.getId(), "ProcessOwner", user.LoginName, user.Email, user.Name, user.LoginName);

                                        wfp.store(context);

                                        wasProcessOwnerFoundInSharepoint = true;
                                    }
                                }

                                // If it wasn't found in SharePoint, store the Originator as the ProcessOwner in the DB.
                                if (!wasProcessOwnerFoundInSharepoint)
                                {
                                    wfp = new ZenteVex.WorkFlow.WFPerformer(p.getId(), "ProcessOwner", originator, originatorEmail, originatorName, originator);

                                    wfp.store(context);
                                }

                                logger.Info("Stored the actors.");

                                logger.Info("About to start the process.");

                                // The instance starts with the caller's comments before the
                                // commit, so a failure while starting also rolls back the stored
                                // performers.
                                p.start(context, theArguments.Comments);

                                logger.Info("Started the process.");

                                // The commit happens before the list item is touched, so errors
                                // while updating the item cannot undo the started workflow.
                                context.commitTransaction();

                                logger.Info("About to set the ZenteVex Process Status in the SharePoint column, if applicable.");
                                // Failures in this block are only logged as warnings; the method
                                // still returns normally.
                                try
                                {
                                    SPList spList = web.Lists[new Guid(groupGuidString)];

                                    SPListItem spListItem = spList.GetItemById(itemId);

                                    SetZenteVexProcessStatus(web, spListItem, ZenteVex.WorkFlow.WFProcessState.Running);

                                    try
                                    {
                                        logger.Info("Going to make sure that modified column doesn't show workflow admin user as it must show the user adding the document.");
                                        // Editor is set to the requesting user's ID so the item's
                                        // Modified By column does not show the account used by
                                        // this method; if this fails, Update still runs and saves
                                        // the status.
                                        spListItem["Editor"] = theArguments.CurrentUserId;
                                        logger.Info("Set modified by successfully.");
                                    }
                                    catch (Exception ex)
                                    {
                                        logger.Error("Error received while setting modified by column:" + ex.StackTrace);
                                    }

                                    spListItem.Update();
                                }
                                catch (Exception e)
                                {
                                    logger.Warn("Exception thrown (continuing): {0}", e.ToString());
                                }
                                logger.Info("Set the ZenteVex Process Status in the SharePoint column.");
                            }
                            catch (Exception exception)
                            {
                                // Rolls back the whole transaction, then rethrows with the
                                // original stack so callers see the failure.
                                context.rollBackTransaction();
                                logger.WarnException("Threw exception", exception);
                                throw;
                            }
                        }
                    }
                }
            }

            trace_logger.Exiting();
        }

        /// <summary>
        /// The SP query results contain column names surrounded
        /// by square brackets.  This method strips those brackets.
        /// </summary>
        public static string  StripBrackets(string  theColumn)
        {
            // Trims the value, then removes at most one leading "[" and at most one trailing "]",
            // each on its own. "[Title]" becomes "Title", " [Name" becomes "Name", and "[[x]]"
            // becomes "[x]".
            trace_logger.Entering();

            theColumn = theColumn.Trim();

            if (theColumn.StartsWith("["))
            {
                theColumn = theColumn.Substring(1);
            }

            if (theColumn.EndsWith("]"))
            {
                theColumn = theColumn.Substring(0, theColumn.Length - 1);
            }

            trace_logger.Exiting();

            return theColumn;
        }

        /// <summary>
        ///  Strip out the ID from a multivalued SPFieldLookupValue.
        /// </summary>
        public static string StripName(string theName)
        {
            // Despite the summary, this keeps the text before the first ";#" when the value starts
            // with digits and ";#". For example, "12;#Ann" gives "12", and "12;#Ann;#13;#Bob" also
            // gives "12". Any other input is returned unchanged.
            Match match = Regex.Match(theName, @"\d+;#");

            if (match.Success && match.Index == 0)
            {
                int i = theName.IndexOf(";#");

                theName = theName.Substring(0, i);
            }

            return theName;
        }

        /// <summary>
        /// Strip out the name from a multivalued SPFieldLookupValue.
        /// </summary>
        /// <param name="theName"></param>
        /// <returns></returns>
        public static string StripId(string theName)
        {
            // Removes a leading "digits;#", then turns each later ";#digits;#" into a comma.
            // "12;#Ann;#13;#Bob" becomes "Ann;#13;#Bob" and then "Ann,Bob". "Ann" stays "Ann".
            Match match = Regex.Match(theName, @"\d+;#");

            if (match.Success && match.Index == 0)
            {
                int i = theName.IndexOf(";#");

                theName = theName.Substring(i + 2);
            }

            match = Regex.Match(theName, @";#\d+;#");

            if (match.Success)
            {
                theName = Regex.Replace(theName, @";#\d+;#", ",");
            }
            return theName;
        }

        /// <summary>
        /// Strip the trailing slash from a URL (if it exists).
        /// </summary>
        /// <param name="theUrl"></param>
        /// <returns></returns>
        public static string StripTrailingSlash(string theUrl)
        {
            string finalUrl = theUrl;

            if (finalUrl.EndsWith("/"))
            {
                finalUrl = finalUrl.Substring(0, finalUrl.Length - 1);
            }

            return finalUrl;
        }

        /// <summary>
        /// Returns false only when the login is a member of the SharePoint group named by
        /// "RestrictedFormLaunchersSPGroup" for this web. It returns true when the setting is
        /// empty, the group does not exist, or the user cannot be resolved.
        /// </summary>
        public static bool IsUserAllowedToLaunchForm(SPWeb pobjCurrentSPWeb, string pstrUserLoginId)
        {
            trace_logger.Entering();

            logger.Info("Got input:" + pstrUserLoginId);
            bool blnReturn = true;

            IConfigurationFactory configurationFactory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
            SVConfigurationContext configurationContext = new SVConfigurationContext(pobjCurrentSPWeb.Url);
            IConfiguration configuration = configurationFactory.GetConfiguration(configurationContext);
            string groupName = configuration.GetValue("RestrictedFormLaunchersSPGroup", "",
                pobjCurrentSPWeb.Site.ID.ToString(),
                pobjCurrentSPWeb.ID.ToString(),
                null);

            logger.Info("RestrictedFormLaunchersSPGroup:" + groupName);

            if (!string.IsNullOrEmpty(groupName))
            {
                logger.Info("User has provided value for key RestrictedFormLaunchersSPGroup.");

                // GetCollection returns only the named groups that exist, so a count of zero means
                // the configured group is absent.
                SPGroupCollection spGroupCollection = pobjCurrentSPWeb.SiteGroups.GetCollection(new string[] { groupName.ToString() });

                if (spGroupCollection != null && spGroupCollection.Count > 0)
                {
                    logger.Info("Got the group:" + groupName);

                    // The login is converted to its claims form before EnsureUser so it matches
                    // how the web stores the user.
                    pstrUserLoginId = SVCoreUtility.GetClaimsEquivalent(pstrUserLoginId, pobjCurrentSPWeb.Site.ID, pobjCurrentSPWeb.ID);

                    logger.Info("Claims equivalent login id is:" + pstrUserLoginId);

                    SPGroup spGroup = spGroupCollection[0];

                    logger.Info(string.Format("Going to check if user exists in group or not."));

                    SPUser userInGroup = null;

                    try
                    {
                        // EnsureUser may add the user to the web; when it throws, the user is
                        // treated as not restricted.
                        userInGroup = pobjCurrentSPWeb.EnsureUser(pstrUserLoginId);

                        logger.Info("User found.");
                    }
                    catch (Exception ex)
                    {
                        logger.Info("User not found:" + ex.Message);
                    }

                    if (userInGroup != null)
                    {
                        logger.Info("User object is not null.");

                        // Opening the site with the user's token makes ContainsCurrentUser
                        // evaluate that user rather than the caller; both objects are disposed at
                        // the end.
                        using (SPSite elevatedSite = new SPSite(pobjCurrentSPWeb.Url, userInGroup.UserToken))
                        {
                            using (SPWeb elevatedWeb = elevatedSite.OpenWeb())
                            {
                                // The answer is inverted: membership in the configured group means
                                // the user is not allowed to launch.
                                blnReturn = !elevatedWeb.SiteGroups[groupName].ContainsCurrentUser;
                            }
                        }
                    }
                    else
                    {
                        logger.Info("User object is null.");
                    }
                }
                else
                {
                    logger.Info("Group not found on sharepoint.");
                }
            }

            trace_logger.Exiting();

            return blnReturn;
        }

        /// <summary>
        /// Iterate through the version history fields and get the markup / generate the list of fields.
        /// </summary>
        /// <param name="theParentList"></param>
        public static VersionHistoryFieldsReturn GetVersionHistoryFieldsMarkup(SPList theParentList)
        {
            // Builds one header cell per list field that is neither hidden nor from the base type,
            // in collection order. It returns that markup with the matching fields in the same
            // order, so each header lines up with its field. A null list gives empty markup and an
            // empty array.
            trace_logger.Entering();

            StringWriter markUpBuilder = new StringWriter();

            ArrayList fields = new ArrayList();

            if (theParentList != null)
            {
                SPFieldCollection fieldCollection = theParentList.Fields;

                foreach (SPField currentField in fieldCollection)
                {
                    if (!currentField.Hidden &&
                        !currentField.FromBaseType)
                    {
                        // The field title is written into the cell as is, with the sv-vh2 class.
                        markUpBuilder.Write("<th class=\"sv-vh2\">" + currentField.Title + "</th>");

                        fields.Add(currentField);
                    }
                }
            }

            VersionHistoryFieldsReturn theReturn = new VersionHistoryFieldsReturn(markUpBuilder.ToString(), (SPField[])fields.ToArray(typeof(SPField)));

            trace_logger.Exiting();

            return theReturn;
        }

        /// <summary>
        /// Looks up an assignment by ID across all sites and returns the activity definition for
        /// its AssignmentTag within its process's definition. It returns null when no row is found.
        /// </summary>
        public static ZenteVex.WorkFlow.WFActivityDef GetActivityDef(SVTransactionContext theTransactionContext, long theAssignmentId,
            ZenteVex.SVCore.SVConfigurationContext theConfigurationContext)
        {
            trace_logger.Entering();

            ZenteVex.WorkFlow.WFActivityDef activityDef = null;

            // The wrapper builds a workflow context from the given transaction and configuration
            // contexts and is disposed before returning.
            using (SVTransactionContextWrapper transactionContext = new SVTransactionContextWrapper(theTransactionContext, theConfigurationContext))
            {
                ZenteVex.WorkFlow.WFContext context = transactionContext.GetContext();

                DataTable assignmentsDataTable = ZenteVex.WorkFlow.WFAssignmentHelper.QueryAllSites(context, "AssignmentId = " + theAssignmentId);

                if (assignmentsDataTable.Rows.Count > 0)
                {
                    DataRow data = assignmentsDataTable.Rows[0];

                    ZenteVex.WorkFlow.WFProcess process = null;

                    // When the transaction context already holds the assignment's process, that
                    // object is reused instead of being fetched again, so any unsaved changes on
                    // it are seen.
                    if (theTransactionContext != null &&
                        theTransactionContext.Process != null &&
                        theTransactionContext.Process.getId() == Convert.ToInt64(data["ProcessId"].ToString()))
                    {
                        process = theTransactionContext.Process;
                    }
                    else
                    {
                        process = ZenteVex.WorkFlow.WFProcess.fetch(context, Convert.ToInt64(data["ProcessId"].ToString()), theConfigurationContext.svDT);
                    }

                    // AssignmentTag is unboxed straight to int, so the column value must be stored
                    // as an int; ProcessId is instead converted through its string form.
                    activityDef = process.getDefinition().getActivityDef((int)data["AssignmentTag"]);
                }
            }

            trace_logger.Exiting();

            return activityDef;
        }


    }
}

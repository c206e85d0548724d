/*
 * Serves the script that builds a workflow-aware menu for a document in the parent window.
 * Page_Load resolves the ReferenceId request value, which may be a file URL or a reference id, and
 * hands the matching web to Handle_Page_Load. That method runs one delegate with elevated
 * privileges to fill the page's fields from the list item, its file, workflow state, configuration
 * and the current user's permissions. GetJavascript is called after Load. It writes those fields
 * into a call to window.parent.SVCreateFile, gives the new file object a unique id and replays the
 * saved mouse event on it.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Web;
using System.Web.Services;
using System.Web.Hosting;
using System.Text;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Security.Policy;
using System.IO;
using System.Resources;
using ZenteVex.Core;
using ZenteVex.WorkFlow;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using ZenteVex.WorkFlow;
using SVDynamicProxy = Thinktecture.Tools.Web.Services.DynamicProxy;
using System.Net.Mail;
using System.Data;
using System.Threading;
using RaltaFen.SQL;
using Microsoft.SharePoint.Utilities;

namespace ZenteVex.SharePoint.Page
{
    public class BuildMenuPage : WorkflowPageBase
    {
        private string name;
        private string location;
        private string description;
        private string modifiedBy;
        private string checkedOutBy;
        private string listGuid;
        private string listName;
        private string displayFormUrl;
        private string editFormUrl;
        private string iconUrl;
        /// <summary>
        /// Starts as the raw request value; when that value is a URL, Page_Load replaces it with
        /// the reference id of the file at that URL.
        /// </summary>
        private string referenceId;
        private string title;
        private string url;
        private string editText;
        private string openControl;
        /// <summary>
        /// True when configuration enables the ad hoc router; with the value adminonly, it is true
        /// only when the user may cancel checkouts.
        /// </summary>
        private bool adHocRouterEnabled;
        private bool isPrivileged;
        private bool isProcessRunning;
        private bool checkedOutToCurrentUser;
        private int version;
        /// <summary>
        /// Holds the item's moderation status as an integer, or 0 when the item has no moderation
        /// information.
        /// </summary>
        private int approvalStatus;
        private int lastApprovedVersion;
        private long processId;
        private bool manageLists;
        private bool deleteItems;
        /// <summary>
        /// Set only when the feature checked in Handle_Page_Load is activated on the web, and sent
        /// to the parent before the file object is created.
        /// </summary>
        private bool isWorkflowHistoryFeatureActive = false;

        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

        protected string GetJavascript() {
            trace_logger.Entering();
            try {
            string retVal = string.Empty;

            logger.Info("About to create stringwriter");
            StringWriter writer = new StringWriter();
            logger.Info("Created stringwriter");
            if (null == this.Context) {
                logger.Info("Context value is null");
            }
            logger.Info("About to create SPWeb object from context");
            SPWeb web = SPControl.GetContextWeb(this.Context);
            logger.Info("Created SPWeb object");
            // Without a context web, no script is produced and the empty string is returned.
            if (null == web) {
                logger.Warn("Web object is null");
                return retVal;
            }
            if (null == web.Url) {
                logger.Info("Url is found null");
            } else {
                logger.Info("Url is {0}", web.Url);
            }
            string webUrl = web.Url;
            logger.Info("Last approved version is {0}", lastApprovedVersion);
            // These local copies of the version and permission fields are the values that are
            // logged and written into the script below.
            int efLastApprovedVersion = lastApprovedVersion;
            logger.Info("Value of manageLists is {0}", manageLists);
            bool efmanageLists = manageLists;
            logger.Info("Value of deleteItems is {0}", deleteItems);
            bool efdeleteItems = deleteItems;
            
            if (null == referenceId) {
                logger.Info("Reference ID is found null");
            }
            logger.Info("About to create the object of the referenceID");
            // The stored reference id is parsed here so that its item id can be written as the
            // first, unquoted argument of SVCreateFile.
            ReferenceId refId = new ReferenceId(referenceId);
            logger.Info("Got the reference ID");
            if(logger.IsDebugEnabled) {
                logger.Debug("Name: {0}", name);
                logger.Debug("Description: {0}", description);
                logger.Debug("Modified By: {0}", modifiedBy);
                logger.Debug("Checked Out By: {0}", checkedOutBy);
                logger.Debug("Web URL: {0}", webUrl);
                logger.Debug("List Name: {0}", listName);
                logger.Debug("List GUID: {0}", listGuid);
                logger.Debug("Item ID: {0}", refId.GetItemId());
                logger.Debug("Display Form URL: {0}", displayFormUrl);
                logger.Debug("Edit Form URL: {0}", editFormUrl);
                logger.Debug("Icon URL: {0}", iconUrl);
                logger.Debug("Process ID: {0}", processId);
                logger.Debug("Last Approved Version: {0}", efLastApprovedVersion);
                logger.Debug("Manage Lists: {0}", efmanageLists);
                logger.Debug("Delete Items: {0}", efdeleteItems);
                logger.Debug("Title: {0}", title);
                logger.Debug("Version: {0}", version);
                logger.Debug("Approval Status: {0}", approvalStatus);
                logger.Debug("Ad Hoc Router Enabled: {0}", adHocRouterEnabled);
                logger.Debug("Is Privileged: {0}", isPrivileged);
                logger.Debug("File URL: {0}", url);
            }
            // The feature flag is sent first, so the parent already has it when the file object is
            // created.
            writer.WriteLine("window.parent.set_IsWorkflowHistoryFeatureActivated(" + isWorkflowHistoryFeatureActive.ToString().ToLower() + ");");
            // Name, location, description, the user names, web URL, list name and title go through
            // SPEncode.ScriptEncode before being put inside double quotes. The list GUID is
            // wrapped in braces, booleans are lower-cased into JavaScript literals and numbers are
            // written bare. The 0, false and the two trailing nulls are fixed arguments.
            writer.WriteLine("var file = window.parent.SVCreateFile(" + refId.GetItemId() + ", \"" + SPEncode.ScriptEncode(name) + "\", \"" + SPEncode.ScriptEncode(location) + "\", \"" + SPEncode.ScriptEncode(description) + "\", \"" + SPEncode.ScriptEncode(modifiedBy) + "\", \"" + SPEncode.ScriptEncode(checkedOutBy) + "\", " + checkedOutToCurrentUser.ToString().ToLower() + ", \"" + SPEncode.ScriptEncode(webUrl) + "\", \"" + SPEncode.ScriptEncode(listName) + "\", " + "\"{" + listGuid + "}\", \"" + displayFormUrl + "\", \"" + editFormUrl + "\", \"" + iconUrl + "\", \"" + SVUtility.SafeToString(editText) + "\", \"" + SVUtility.SafeToString(openControl) + "\", " + isProcessRunning.ToString().ToLower() + ", " + efLastApprovedVersion + ", " + efmanageLists.ToString().ToLower() + ", " + efdeleteItems.ToString().ToLower() + ", \"" + SPEncode.ScriptEncode(title) + "\", " + version.ToString() + ", " + approvalStatus.ToString() + ", 0, false, " + adHocRouterEnabled.ToString().ToLower() + ", " + isPrivileged.ToString().ToLower() + ", null, null);");
            string tableId = Request["TableId"];
            // A new GUID is appended to the table id, so each call yields a distinct file id; for
            // example, TableId t1 becomes t1_ followed by a fresh GUID.
            string fileId = tableId + "_" + Guid.NewGuid().ToString();
            writer.WriteLine("file.set_id(\"" + SPEncode.ScriptEncode(fileId) + "\")");
			writer.WriteLine("file.type = 0;");
            // The saved event is replayed against the table id and the new file id, so the
            // parent's mouse-down handling runs for this file object.
            writer.WriteLine("window.parent.SVOnMouseDown(null, window.parent.SVSavedEvent, \"" + SPEncode.ScriptEncode(tableId) + "\", \"" + SPEncode.ScriptEncode(fileId) + "\");");
            writer.Close();
            retVal = writer.ToString();
            if(logger.IsDebugEnabled) {
                logger.Debug("Javascript: {0}", retVal);
            }
            trace_logger.Exiting();
            return retVal;
            } catch(Exception exc) {
                logger.Error("Exception thrown: {0}", LogUtility.GetString(exc));
                // A bare throw rethrows after logging and keeps the original stack trace.
                throw;
            }
        }

        private void Page_Load(Object sender, EventArgs ev) {
            trace_logger.Entering();
            referenceId = Request["ReferenceId"];
            // A value containing "//" is taken as a full URL. The site and web are opened from it,
            // the file is fetched, and its reference id replaces the URL before the item is
            // loaded.
            if(null != referenceId && referenceId.Contains("//")) {
                using(SiteWebPair pair = SVCoreUtility.GetSiteWebPair(referenceId)) {
                    if(logger.IsDebugEnabled) logger.Debug("url: {0}", referenceId);
                    SPFile file = pair.Web.GetFile(referenceId);
                    referenceId = SVUtility.GetReferenceId(file);
                    // Handle_Page_Load runs inside the using block, so the opened web is not yet
                    // disposed while it is read.
                    Handle_Page_Load(pair.Web);
                }
            }
            else {
                // Otherwise the value is treated as a reference id and the request's own web is
                // used; a missing value also takes this path.
                SPWeb web = SPControl.GetContextWeb(Context);
                Handle_Page_Load(web);
            }
            trace_logger.Exiting();
        }

        private void Handle_Page_Load(SPWeb theWeb) {
            SPSecurity.CodeToRunElevated svc = null;
            trace_logger.Entering();
            try {
            if (logger.IsDebugEnabled) {
                logger.Debug("Reference ID: {0}", referenceId);
            }
            // All lookups run in one delegate passed to RunWithElevatedPrivileges. It writes the
            // page fields, so GetJavascript sees them only after this call returns.
            svc = delegate () {
                    SVConfigurationContext configurationContext = new SVConfigurationContext(theWeb.Url);
                IConfigurationFactory configurationFactory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
                IConfiguration configuration = configurationFactory.GetConfiguration(configurationContext);

                lastApprovedVersion = SVUtility.GetLastApprovedVersion(referenceId, configurationContext);
                manageLists = false;
                deleteItems = false;
                // Permissions are checked for the current user's login at site and web scope,
                // inside a SharePoint impersonator. Cancelling checkouts counts as list
                // management, and deleting list items gives delete rights.
                using (ISVCoreImpersonator impersonator = SVCoreUtility.GetSharePointImpersonator())
                {
                    using (RemoteInterfaceFactory remoteInterfaceFactory = new RemoteInterfaceFactory())
                    {
                        manageLists = remoteInterfaceFactory.Loader.UserHasPermission(theWeb.CurrentUser.LoginName, SPBasePermissions.CancelCheckout,
                            theWeb.Site.ID, theWeb.ID);
                        deleteItems = remoteInterfaceFactory.Loader.UserHasPermission(theWeb.CurrentUser.LoginName, SPBasePermissions.DeleteListItems,
                            theWeb.Site.ID, theWeb.ID);
                    }
                }
                SPListItem item = SVUtility.GetListItem(referenceId, theWeb);
                SPList list = item.ParentList;
                string displayForm = SVUtility.GetDisplayForm(list);
                string editForm = SVUtility.GetEditForm(list);
                displayFormUrl = displayForm;
                editFormUrl = editForm;
                iconUrl = item.File.IconUrl;
                url = item.File.Url;
                version = item.File.MajorVersion;
                // Items in lists without content approval have no moderation information, so they
                // get status 0.
                if (null != item.ModerationInformation) {
                    approvalStatus = (int)item.ModerationInformation.Status;
                } else {
                    approvalStatus = 0;
                }
                isProcessRunning = SVUtility.IsProcessRunning(referenceId, configurationContext);
                processId = SVUtility.GetLastProcessId(referenceId, configurationContext);
                string progId = null;
                if (null != item.File) {
                    progId = item.File.ProgID;
                    DocIconInfo docIconInfo = null;
                    // The document icon entry is found by ProgID when the file has one; otherwise
                    // it is found by the text after the last dot of the file name, so
                    // report.v2.docx gives docx. A name without a dot leaves editText and
                    // openControl unset.
                    if (null != progId && progId.Length > 0) {
                        docIconInfo = DocIconUtility.GetByProgId(progId);
                    } else {
                        string fileName = item.File.Name;
                        int pos = fileName.LastIndexOf(".");
                        if (-1 != pos) {
                            string extension = fileName.Substring(pos + 1);
                            docIconInfo = DocIconUtility.GetByExtension(extension);
                        }
                    }
                    if (null != docIconInfo) {
                        editText = docIconInfo.EditText;
                        openControl = docIconInfo.OpenControl;
                    }
                }

                // AdHocRouterEnabled defaults to "false" and is read at site, web and list scope.
                string adHocRouterEnabledString = configuration.GetValue("AdHocRouterEnabled", "false",
                    theWeb.Site.ID.ToString(), theWeb.ID.ToString(), list.ID.ToString());
                // The value adminonly, matched case-insensitively, limits the router to users who
                // may cancel checkouts; any other value is read as a yes/no string.
                if (adHocRouterEnabledString.ToLower() == "adminonly") {
                    logger.Info("Route is adminonly.");
                    if (logger.IsDebugEnabled) {
                        logger.Debug("Manage Lists: {0}", manageLists);
                    }
                    adHocRouterEnabled = manageLists;
                } else {
                    logger.Info("Route is a boolean.");
                    adHocRouterEnabled = SVUtility.IsAffirmative(adHocRouterEnabledString);
                }
                if (logger.IsDebugEnabled) {
                    logger.Debug("Ad Hoc Router enabled: {0}", adHocRouterEnabled);
                }
                // Privilege is checked only for an existing process. An id of 0 or less means
                // there is none, and the user stays unprivileged.
                if(processId > 0) {
                    isPrivileged = SVUtility.IsUserPrivilegedForProcess(theWeb, theWeb.CurrentUser.LoginName, processId);
                } else {
                    isPrivileged = false;
                }
                listName = list.Title;
                listGuid = list.ID.ToString();
                title = SVCoreUtility.GetListItemValueString(item, "Title");
                SPFile file = item.File;
                name = file.Name;

                string strLocation = file.Url;
                // Location is the file URL after its first slash, so Docs/Sub/a.docx gives
                // Sub/a.docx; with no slash, location stays unset.
                int pos2 = strLocation.IndexOf("/");
                if (-1 != pos2) {
                    location = strLocation.Substring(pos2 + 1);
                }
                description = "";
                modifiedBy = "";
                // Reading SVSubmitter can throw when the list lacks that field, and the exception
                // is ignored. Whenever no submitter is found, the Editor field with its id part
                // stripped is used instead.
                try {
                    modifiedBy = SVUtility.SafeToString(item["SVSubmitter"]);
                } catch (Exception ex) {
                }
                if (null == modifiedBy || 0 == modifiedBy.Length) {
                    modifiedBy = SVUtility.SafeToString(item["Editor"]);
                    modifiedBy = SVUtility.StripId(modifiedBy);
                }

                checkedOutBy = "";
                checkedOutToCurrentUser = false;
                // Checkout data is read only when the checked-out title field has a value. The
                // user id comes from CheckedOutUserId after StripId and is compared with the
                // current user's id.
                if(null != item[SVConstants.SPFIELD_DOCLIBCHECKEDOUTTITLE]) {
                    if(logger.IsDebugEnabled) {
                        logger.Debug("Checked Out User Id: {0}", item["CheckedOutUserId"].ToString());
                    }
                    int userId = Convert.ToInt32(SVUtility.StripId(item["CheckedOutUserId"].ToString()));
                    // If the user can't be resolved, a warning is logged and the item is treated
                    // as not checked out to the current user; checkedOutBy keeps whatever was
                    // already assigned.
                    try {
                        checkedOutBy = item[SVConstants.SPFIELD_DOCLIBCHECKEDOUTTITLE].ToString();
                        SPUser lockedByUser = theWeb.AllUsers.GetByID(userId);
                        checkedOutToCurrentUser = lockedByUser.ID == theWeb.CurrentUser.ID;
                    } catch (Exception ex2) {
                        logger.Warn("Exception thrown (continuing - probably a missing user): {0}", LogUtility.GetString(ex2));
                        checkedOutToCurrentUser = false;
                    }
                }
                logger.Info("About to check Workflow Archive History feature is enabled.");
                // The feature is looked up on the current web by this fixed ID, and a non-null
                // entry in Features means it is activated.
                Guid featureId = new Guid("473b382f-208f-47be-bd7d-844780bf3bc0");
                if (null != theWeb.Features[featureId]) {
                    logger.Info("Workflow Archive History feature found.");
                    isWorkflowHistoryFeatureActive = true;
                }
                };
                SVCoreUtility.RunWithElevatedPrivileges(svc);
                trace_logger.Exiting();
            } catch(Exception e) {
                logger.Error("Exception thrown: {0}", LogUtility.GetString(e));
                throw e;
            }
        }

        protected override void OnInit(EventArgs e) {
            // Load is wired here, before base.OnInit runs, so Page_Load runs during this page's
            // Load event.
            InitializeComponent();
            base.OnInit(e);
        }

        private void InitializeComponent() {
            this.Load += new EventHandler(Page_Load);
        }
    }
}

/*
 * Serves the script that creates an administrator's menu entry for a workflow item in the parent
 * window. Page_Load is wired to Load in OnInit. It reads ReferenceId and TableId from the request
 * and, under elevated privileges, fills the fields from the item's last workflow process, its list
 * item and configuration. GetJavascript therefore has to run after Load. It writes those fields
 * into a call to window.parent.SVCreateAdminEntry and then replays the saved mouse event on the
 * new entry through SVOnMouseDown. Errors in either method are logged and rethrown.
 */
using System;
using System.Reflection;
using System.ServiceModel;
using System.Web;
using System.Web.Hosting;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Security.Policy;
using System.IO;
using System.Resources;
using ZenteVex.Core;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SharePoint.Page;
using ZenteVex.Core;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;

namespace ZenteVex.SharePoint.Page
{
    public class BuildAdminMenuPage : WorkflowPageBase
    {
        private string url;
        private string referenceId;
        private string tableId;
        /// <summary>
        /// Holds the list's ID as a string, not its title.
        /// </summary>
        private string listName;
        /// <summary>
        /// Holds the part of ReferenceId from position 37 on; GetJavascript parses it as a long, so
        /// it has to be numeric.
        /// </summary>
        private string indexId;
        private long processId;
        private long processStatus;
        private bool isManageLists;
        private bool isOriginator;
        private bool isCheckedOut;
        private bool isCancelEnabled;

        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

        protected string GetJavascript() {
            trace_logger.Entering();
            try {
            StringWriter writer = new StringWriter();
            // The process id and status from Page_Load are passed as bare numbers, and each
            // boolean is lower-cased so it becomes a JavaScript literal.
            writer.WriteLine("var entry = window.parent.SVCreateAdminEntry(\"" + SPEncode.ScriptEncode(tableId) + "\", \"" + SPEncode.ScriptEncode(url) + "\", "
                + processId + ", " + processStatus + ", 1, \"\", \"\", \"\", " + isManageLists.ToString().ToLower() + ", " + isOriginator.ToString().ToLower()
                + ", " + isCheckedOut.ToString().ToLower() + ", \"" + listName + "\", " + long.Parse(indexId) + ", " + isCancelEnabled.ToString().ToLower() + ");");
            // Here the entry id is the table id itself, so the mouse-down call targets the element
            // named by TableId.
            string fileId = tableId;
            writer.WriteLine("entry.set_id(\"" + SPEncode.ScriptEncode(fileId) + "\")");
            writer.WriteLine("window.parent.SVOnMouseDown(null, window.parent.SVSavedEvent, \"" + SPEncode.ScriptEncode(tableId) + "\", \"" + SPEncode.ScriptEncode(fileId) + "\");");
            writer.Close();
            string retVal = writer.ToString();
            trace_logger.Exiting();
            return retVal;
            } catch (Exception exc) {
                logger.Error("Exception thrown: {0}", exc.ToString());
                throw exc;
            }
        }

        private void Page_Load(Object sender, EventArgs ev) {
            trace_logger.Entering();
            try {
            SPWeb web = SPControl.GetContextWeb(Context);

            // The user's display name and login are read from the request's context web before the
            // elevated block, and those values are what get compared and checked inside it.
            string currentUserName = web.CurrentUser.Name;
            string theCurrentUserLoginName = web.CurrentUser.LoginName;
                SVDateTime svDT = new SVDateTime(web);
            referenceId = Request["ReferenceId"];
            tableId = Request["TableId"];
            SVCoreUtility.RunWithElevatedPrivileges(delegate () {
                web = SPControl.GetContextWeb(Context);
                url = web.Url;
                SVConfigurationContext configurationContext = new SVConfigurationContext(web.Url);
                using (ContextWrapper wfContext = SVUtility.GetContextWrapper(configurationContext)) {
                    WFContext context = wfContext.GetContext();
                    // The returned array holds the last process id at index 0 and its status at
                    // index 1.
                    long[] procData = SVUtility.GetLastProcessData(referenceId, configurationContext);
                    processId = procData[0];
                    processStatus = procData[1];
                    isManageLists = false;
                    WFProcess wfProcess = WFProcess.fetch(context, processId, svDT);
                    // The process definition carries the list GUID in getContext2 and the web GUID
                    // in getContext. Together they locate the permission check and the list item
                    // below.
                    Guid listGuid = new Guid(wfProcess.getDefinition().getContext2());
                    Guid webGuid = new Guid(wfProcess.getDefinition().getContext());
                    string origName = SVUtility.GetOriginatorName(context, processId);
                    using (RemoteInterfaceFactory remoteInterfaceFactory = new RemoteInterfaceFactory()) {
                        // The right to cancel a checkout on that list is what counts as list
                        // management for this menu.
                        isManageLists = remoteInterfaceFactory.Loader.UserHasPermission(theCurrentUserLoginName, SPBasePermissions.CancelCheckout,
                            listGuid, webGuid);
                    }
                    // Compares the originator name with the current user's display name, ignoring
                    // case by lower-casing both.
                    isOriginator = origName.ToLower() == currentUserName.ToLower();
                    using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(listGuid, webGuid)) {
                        SPSite site = pair.Site;
                        SPWeb theWeb = pair.Web;
                        SPListItem item = SVUtility.GetListItem(referenceId, theWeb);
                        // An item counts as checked out only when it has a file and that file
                        // reports a user in CheckedOutBy.
                        if (null != item.File && null != item.File.CheckedOutBy) {
                            isCheckedOut = true;
                        } else {
                            isCheckedOut = false;
                        }
                        listName = item.ParentList.ID.ToString();
                        // ReferenceId is split by position. The first 36 characters, the length of
                        // a hyphenated GUID, go to the configuration lookup, and everything after
                        // the character at position 36 becomes the index. For example, 36
                        // characters, one separator and then 12 yields "12".
                        indexId = referenceId.Substring(37);
                        IConfigurationFactory factory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
                        IConfiguration configuration = factory.GetConfiguration(configurationContext);
                        // CancelEnabled defaults to "true" and is looked up by site, web and
                        // reference prefix; IsAffirmative turns the string into the flag.
                        isCancelEnabled = SVUtility.IsAffirmative(configuration.GetValue("CancelEnabled", "true",
                            site.ID.ToString(), theWeb.ID.ToString(), referenceId.Substring(0, 36)));
                    }
                }
                });
            } catch (Exception e) {
                logger.Error("Exception thrown: {0}", e.ToString());
                throw e;
            }
            trace_logger.Exiting();
        }

        protected override void OnInit(EventArgs e) {
            // The handler is attached before base.OnInit runs, so it is in place when the Load
            // event fires.
            InitializeComponent();
            base.OnInit(e);
        }

        private void InitializeComponent() {
            this.Load += new EventHandler(Page_Load);
        }
    }
}

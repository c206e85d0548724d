/*
 * Loads and exposes the workflow history of one SharePoint list item or document, found either by
 * a reference id or by a file name passed in the query string. OnInit creates the shared
 * configuration context and wires Page_Load to the Load event. Page_Load then resolves the
 * requested view, the web that holds the item, the item itself and the user's rights, and fills
 * the version list, process rows and assignment rows for that view. getChildProcesses runs last
 * and appends child processes of the first process row, with their assignments. The protected
 * properties and markup helpers only read the fields Page_Load filled, so they are meaningful only
 * after Load has run.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using ZenteVex.Core;
using ZenteVex.Model;
using ZenteVex.WorkFlow;
using ZenteVex.SVCore;
using ZenteVex.SharePoint.Impl;
using ZenteVex.View;
using System;
using System.IO;

namespace ZenteVex.SharePoint.Page
{
    /// <summary>
    /// All page state lives in instance fields that Page_Load fills once per request; the markup
    /// reads them through the protected properties and helper methods below while it renders.
    /// </summary>
    public class HistoryPage : WorkflowPageBase
    {
        /// <summary>
        /// All three loggers take their name from the declaring type; the Trace. and Timer.
        /// prefixes put entry/exit messages and elapsed-time messages into separate categories, so
        /// each can be switched on apart from ordinary logging.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// Localized strings for the access-denied message and the swim lane table labels come from
        /// the ZenteVex.ZenteVex resources in this assembly.
        /// </summary>
        private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

        /// <summary>
        /// The item's file; set to null when the item is looked up by reference id and that lookup
        /// throws, a case GetItemNameMarkup and the fallback branch of GetFieldValue check for.
        /// </summary>
        protected SPFile file;
        protected SPWeb web;
        /// <summary>
        /// Lowercased when taken from the query string; when only a file name is given it is
        /// replaced by the id read from the item.
        /// </summary>
        protected string referenceId;
        /// <summary>
        /// After Page_Load it holds only Version, All, Completed or Running (or an unrecognized
        /// value passed through); the composite values RunningOrCompleted and
        /// RunningCompletedOrVersion are always replaced by one of the first three.
        /// </summary>
        private string view;
        private SPList list;
        private bool versioningEnabled;
        /// <summary>
        /// Built only in the Version view: one SPFileVersionImpl per stored version plus an
        /// SPFileImpl for the current file, reversed so the current file comes first.
        /// </summary>
        protected IList versions;
        /// <summary>
        /// Created empty in the Version view; nothing in this class adds entries to it.
        /// </summary>
        protected ArrayList breakInfos;
        private bool manageLists;
        protected string sortCol;
        protected string listId;
        private string originatorName;
        protected string urlSource;
        protected string documentVersionColumn;
        /// <summary>
        /// Assignment collections in display order: the Running view's own assignments first when
        /// present, then one collection per accepted child process added by getChildProcesses.
        /// </summary>
        private List<IWorkflowAssignmentDataRowCollection> rows;
        protected bool blnSortByCompletionDate = false;
        private SPListItem listItem;
        /// <summary>
        /// Each entry is an object[] of { performer definition name, string[][] of { FullName,
        /// Email } }, built only in the Running view when the SwimLanesInHistory setting is
        /// affirmative.
        /// </summary>
        private ArrayList swimLanes;
        /// <summary>
        /// Process data rows for the item; index 0 is the parent whose child processes
        /// getChildProcesses looks up, and accepted children are appended after the existing rows.
        /// </summary>
        private ArrayList processRows;
        /// <summary>
        /// True only when the list's runtime type is exactly SPDocumentLibrary; a derived type
        /// gives false here even though the is-test in the RunningCompletedOrVersion branch would
        /// accept it.
        /// </summary>
        private bool isDocument;
        private bool isVersioning;
        /// <summary>
        /// Created in OnInit before the Load event fires, so it is already set whenever Page_Load,
        /// getChildProcesses or GetRevertedList pass it to the workflow calls.
        /// </summary>
        private SVConfigurationContext configurationContext;

        #region Page Lifecycle
        /// <summary>
        /// Runs the whole data load in a fixed order: view, reference id, process ids, containing
        /// web, rights, optional deletion, item, access check, view resolution, per-view queries,
        /// then child processes. Later steps rely on fields set by earlier ones, so steps cannot be
        /// reordered freely.
        /// </summary>
        private void Page_Load(object sender, EventArgs ev)
        {
            trace_logger.Entering();

            // start and i only feed the single timer message at the end, which reports the elapsed
            // time as point 0.
            DateTime start = DateTime.Now;
            int i = 0;

            SiteWebPair siteWebPair = null;

            try
            {
                // The request's context web; it stays the web used for the current user, for the
                // configuration URL and for the data source queries, even when the item lives in
                // another web.
                SPWeb cWeb = SPControl.GetContextWeb(Context);
                web = cWeb;

                // Defaults to the context web and is replaced only when the item already has
                // workflow processes whose definition records another site and web.
                SPWeb theContainingWeb = cWeb;

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Context Web URL: '{0}'", cWeb.Url.ToString());
                }

                if (Request["View"] != null && Request["View"].Length > 0)
                {
                    view = Request["View"];
                }
                else
                {
                    // A missing or empty View parameter falls back to the Version view.
                    view = "Version";
                }

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Selected View: {0}", view);
                }

                // Get the reference id from the querystring.
                string theReferenceId = Request["ReferenceId"];
                if (theReferenceId != null)
                {
                    // Lowercasing here means both the process id lookup and every later query
                    // receive the lowercased id.
                    theReferenceId = theReferenceId.ToLower();
                }
                referenceId = theReferenceId;

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("ReferenceId: {0}", referenceId);
                }

                logger.Info("About to get process ids for reference id.");

                // Get the process ids.
                long[] processIds = SVUtility.GetProcessIds(SPControl.GetContextWeb(Context), theReferenceId, this.configurationContext);
                logger.Info("Got process ids for reference id.");

                // If there are process IDs then get the containing web from the workflow definition.
                if (processIds != null && processIds.Length > 0)
                {
                    if (logger.IsDebugEnabled)
                    {
                        for (int i2 = 0; i2 < processIds.Length; i2++)
                        {
                            logger.Debug("Process ID #{1}: {0}", processIds[i2], i2);
                        }
                    }

                    logger.Info("About to get the containing Web for the item.");
                    using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(configurationContext))
                    {
                        ZenteVex.WorkFlow.WFContext ctx = contextWrapper.GetContext();
                        // Only the first process id is used; its definition decides the containing
                        // web for the whole page.
                        WFProcess process = WFProcess.fetch(ctx, processIds[0], configurationContext.svDT);
                        WFProcessDef defn = WFProcessDef.fetch(ctx, process.getDefinitionId(), configurationContext.svDT);

                        logger.Info("About to create the SPSite and SPWeb.");

                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Creating SPSite with GUID '{0}'.", defn.getContext2());
                        }

                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Creating SPWeb with GUID '{0}'.", defn.getContext());
                        }

                        // getContext2 supplies the site GUID and getContext the web GUID; a value
                        // that is not a GUID makes the Guid constructor throw, which the outer
                        // catch logs and rethrows. The pair is disposed in the finally block, so
                        // theContainingWeb may only be used inside this method.
                        siteWebPair = SVCoreUtility.GetSiteWebPair(new Guid(defn.getContext2()), new Guid(defn.getContext()));
                        theContainingWeb = siteWebPair.Web;
                        logger.Info("Created the SPSite and SPWeb.");
                    }

                    logger.Info("Got the containing Web for the item.");
                }

                // Determine if this user has Manage Lists Rights.
                logger.Info("About to check for Manage Lists.");
                // Rights are checked against the containing web, not the context web, using the
                // current user's login name.
                manageLists = SVUtility.HasManageListsRights(cWeb.CurrentUser.LoginName, theContainingWeb.Site.ID, theContainingWeb.ID);
                logger.Info("Checked for Manage Lists.");

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Manage Lists: {0}", manageLists);
                }

                // If its a postback and a reference id has been passed in the delete querystring
                // delete all versions that reference id doesn't belong to.
                if (IsPostBack
                    && Request["SVDeleteReferenceId"] != null && Request["SVDeleteReferenceId"].Length > 0
                    && ManageLists)
                {
                    // Deletion runs only on a postback by a user with Manage Lists rights, and
                    // before the item is loaded, so the version list built further down already
                    // reflects the removal.
                    logger.Info("About to delete non-ZenteVex versions.");
                    using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(configurationContext))
                    {
                        ZenteVex.WorkFlow.WFContext ctx = contextWrapper.GetContext();
                        SVUtility.DeleteNonZenteVexVersions(ctx, cWeb, Request["SVDeleteReferenceId"]);
                    }

                    logger.Info("Deleted non-ZenteVex versions.");
                }

                // If no reference id was passed in retrieve the item from the file name,
                // else, retrieve it from the reference id.
                string theListGuid = null;
                // A null or empty reference id means the item must be located by the FileName
                // query parameter instead.
                if (theReferenceId == null || theReferenceId.Length == 0)
                {
                    logger.Info("Reference Id is NOT valid, so attempting to get file name.");
                    // The file is resolved against the containing web, which here is always the
                    // context web because no reference id means no process ids were found above.
                    file = theContainingWeb.GetFile(Request["FileName"]);
                    listItem = file.Item;
                    list = listItem.ParentList;
                    referenceId = SVUtility.GetReferenceId(listItem);
                    theReferenceId = referenceId;
                    // Process ids are fetched again now that the reference id comes from the item;
                    // the earlier query had no id to look up with.
                    processIds = SVUtility.GetProcessIds(SPControl.GetContextWeb(Context), theReferenceId, this.configurationContext);
                    theListGuid = Request["list"];
                    logger.Info("Got file name and getting reference id.");
                }
                else
                {
                    logger.Info("Reference Id is valid, so attempting to get file object.");
                    // The item is read under elevated privileges through a freshly opened site and
                    // web identified by the containing web's IDs, so the lookup does not depend on
                    // the current user's own rights to the item.
                    SVCoreUtility.RunWithElevatedPrivileges(new SPSecurity.CodeToRunElevated(delegate()
                    {
                        using (SiteWebPair swPair = SVCoreUtility.GetSiteWebPair(theContainingWeb.Site.ID, theContainingWeb.ID))
                        {
                            SPSite site = swPair.Site;
                            SPWeb web = swPair.Web;

                            try
                            {
                                // A failing lookup is logged as a warning and the page continues
                                // with file set to null; listItem and list keep whatever values
                                // they had before the call.
                                listItem = SVUtility.GetListItem(theReferenceId, web);
                                file = listItem.File;
                                list = listItem.ParentList;
                            }
                            catch (Exception ex)
                            {
                                HistoryPage.logger.Warn("Exception thrown (continuing): {0}", ex.ToString());
                                file = null;
                            }

                            referenceId = theReferenceId;
                            // The list GUID is taken from the reference id itself and wrapped in
                            // braces, so listId has the same form in both branches.
                            theListGuid = "{" + new ReferenceId(theReferenceId).GetListGuid() + "}";
                        }
                    }));
                    logger.Info("Got file object.");
                }

                listId = theListGuid;

                // The configuration is obtained from the instance factory and scoped by a new
                // context built from the context web URL, separate from the configurationContext
                // field; each GetValue below passes a default and the site, web and list IDs to
                // look the setting up at.
                IConfigurationFactory theConfigurationFactory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));

                SVConfigurationContext context = new SVConfigurationContext(cWeb.Url);

                IConfiguration configuration = theConfigurationFactory.GetConfiguration(context);

                IWorkflowAssignmentDataRowCollection assignmentRows = null;

                // If FormEx list, check for "Affirmative" of the EnforcePrivilegedUser defined for this
                // list.  If true, check to see if the user is privileged for any of the processes.  If not,
                // throw an exception.
                if (SVCoreUtility.IsFormExList(list))
                {
                    logger.Info("List is a form list.");

                    // EnforcePrivilegedUser defaults to "true" for form lists. Access is refused
                    // only when the item has processes and the user is privileged for none of
                    // them; an item with no processes is never blocked here.
                    if (SVUtility.IsAffirmative(configuration.GetValue("EnforcePrivilegedUser", "true", list.ParentWeb.Site.ID, list.ParentWeb.ID, list.ID)))
                    {
                        logger.Info("EnforcePrivilegedUser is true -- about to test for privilege.");

                        if (processIds != null && processIds.Length > 0)
                        {
                            bool throwFlag = true;
                            // The loop stops at the first process the user is privileged for, so a
                            // single matching process is enough to grant access.
                            for (int z = 0; z < processIds.Length; z++)
                            {
                                if (SVUtility.IsUserPrivilegedForProcess(theContainingWeb, cWeb.CurrentUser.LoginName, processIds[z]))
                                {
                                    throwFlag = false;
                                    break;
                                }
                            }

                            if (throwFlag)
                            {
                                logger.Info("About to throw access exception.  This user should not be able to see anything here.");
                                // The access-denied exception is caught by the outer handler,
                                // logged and rethrown, so the request ends without any of the view
                                // data being loaded.
                                throw new Exception(rm.GetString("Common.AccessDenied"));
                            }
                        }
                    }
                }

                // If the view is RunningOrCompleted, determine if a process is running or not (this is usually
                // within the context of a "Current Process Assignment Viewer", but it is public code and can be
                // used for any viewer).  If true, the view should be Running else it should be Completed (not
                // Published!!).  This will make the SPDataSource retrieve the processes in the correct
                // ProcessStatus value.  We don't what to filter for different ProcessStatus.
                if (view == "RunningOrCompleted")
                {
                    logger.Info("About to check if a process is running.");

                    // Example: with a running process RunningOrCompleted becomes Running;
                    // otherwise it becomes Completed, and the two checks can never both apply
                    // because each replaces the value the other tests for.
                    if (SVUtility.IsProcessRunning(theReferenceId, configurationContext))
                    {
                        logger.Info("Found that a process is running.");

                        view = "Running";
                    }
                    else
                    {
                        logger.Info("Found that a process is NOT running.");

                        view = "Completed";
                    }
                }

                // If the view is RunningCompletedOrVersion, determine if a process is running or not (this
                // is usually within the context of a "Current Process Assignment Viewer", but it is public
                // code and can be used for any viewer).  If true, the view should be Running. If process is not
                // running then see if this is a doc lib. If true, this should be a Version view;
                // otherwise it should be a Completed view.
                if (view == "RunningCompletedOrVersion")
                {
                    logger.Info("About to check if a process is running.");

                    if (SVUtility.IsProcessRunning(theReferenceId, configurationContext))
                    {
                        logger.Info("Found that a process is running.");

                        view = "Running";
                    }
                    else
                    {
                        logger.Info("Found that a process is NOT running.");

                        // The is-test also accepts subclasses of SPDocumentLibrary, so a
                        // non-running item in any document library gets the Version view and every
                        // other list gets Completed.
                        if (list is SPDocumentLibrary)
                        {
                            view = "Version";
                        }
                        else
                        {
                            view = "Completed";
                        }
                    }
                }

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("View: {0}", view);
                }

                logger.Info("Going to retreive key SortProcessHistoryByCompletionDate");

                // SortProcessHistoryByCompletionDate defaults to "false"; when affirmative,
                // process and assignment queries below use the completion date column instead of
                // the creation date or no ordering.
                blnSortByCompletionDate =
                     SVUtility.IsAffirmative(
                            configuration.GetValue("SortProcessHistoryByCompletionDate", "false", list.ParentWeb.Site.ID, list.ParentWeb.ID, list.ID)
                     );

                logger.Info(string.Format("SortProcessHistoryByCompletionDate={0}", new object[] { blnSortByCompletionDate.ToString() }));

                // This needs to be done here since it counts processes that crossed document version boundaries.
                if (view == "Version" || view == "All")
                {
                    // Process rows for Version and All are loaded before the per-view branch
                    // because the history spans every document version, not only the current one.
                    Microsoft.SharePoint.SPSecurity.CodeToRunElevated process_history = null;
                    {
                        SPList theList = list;

                        IWorkflowDataSource theDataSource =
                            (IWorkflowDataSource)InstanceFactory.GetInstance().GetClassInstance(typeof(IWorkflowDataSource));

                        // This exact-type check decides whether the elevated, sorted query is
                        // used; any other list type goes straight to the unsorted fallback below.
                        isDocument = theList.GetType() == typeof(SPDocumentLibrary);

                        if (isDocument)
                        {
                            logger.Info("Item is a document.");

                            isVersioning = theList.EnableVersioning;

                            // Only versioned document libraries take the elevated path; the query
                            // itself still runs against the context web, ordered descending by
                            // completion or creation date.
                            if (isVersioning)
                            {
                                logger.Info("Document versioning is on.");
                                if (process_history == null)
                                process_history = new Microsoft.SharePoint.SPSecurity.CodeToRunElevated(delegate()
                                {
                                    using (SiteWebPair swPair = SVCoreUtility.GetSiteWebPair(theContainingWeb.Site.ID, theContainingWeb.ID))
                                    {
                                        SPSite site = swPair.Site;
                                        SPWeb web = swPair.Web;

                                        FilterCompoundImpl filter =
                                            new FilterCompoundImpl(new ArrayList(new IWorkflowFilter[] { new FilterStringImpl("ReferenceId", theReferenceId) }));

                                        logger.Info("About to get the processes for the reference id.");

                                        IList processes = null;
                                        if (blnSortByCompletionDate)
                                        {
                                            processes = theDataSource.QueryProcesses(SPControl.GetContextWeb(this.Context),
                                                WorkflowConstants.Column.CompletionDate, WorkflowConstants.OrderDirection.Descending, filter, configurationContext).GetList();
                                        }
                                        else
                                        {
                                            processes = theDataSource.QueryProcesses(SPControl.GetContextWeb(this.Context),
                                                WorkflowConstants.Column.CreationDate, WorkflowConstants.OrderDirection.Descending, filter, configurationContext).GetList();
                                        }
                                        processRows = new ArrayList(processes);

                                        logger.Info("Got the processes for the reference id.");
                                    }
                                });

                                // The delegate runs synchronously here, so processRows is set
                                // before the null check that follows.
                                SVCoreUtility.RunWithElevatedPrivileges(process_history);
                            }
                        }

                        // Reached for non-document lists, unversioned libraries, or an elevated
                        // query that produced no list; this query passes OrderDirection.None, so
                        // rows arrive in the data source's own order in every case.
                        if (processRows == null)
                        {
                            logger.Info("Process rows was null, so querying processes.");

                            if (blnSortByCompletionDate)
                            {
                                processRows = new ArrayList(
                                    theDataSource.QueryProcesses(
                                          SPControl.GetContextWeb(this.Context),
                                          WorkflowConstants.Column.CompletionDate, WorkflowConstants.OrderDirection.None, new FilterStringImpl("ReferenceId", theReferenceId),
                                          configurationContext).GetList());
                            }
                            else
                            {
                                processRows = new ArrayList(
                                    theDataSource.QueryProcesses(
                                          SPControl.GetContextWeb(this.Context),
                                          WorkflowConstants.Column.None, WorkflowConstants.OrderDirection.None, new FilterStringImpl("ReferenceId", theReferenceId),
                                          configurationContext).GetList());
                            }

                            logger.Info("Queried processes.");
                        }
                    }
                }

                // If the view is for Version, setup the collection of versions.
                if (view == "Version")
                {
                    logger.Info("About to process for 'Version'.");

                    versions = new ArrayList();
                    // file.Versions is read directly, so this view depends on the file having been
                    // resolved above.
                    foreach (SPFileVersion ver in file.Versions)
                    {
                        versions.Add(new SPFileVersionImpl(ver));
                    }
                    // The current file is appended after the stored versions so the Reverse call
                    // below moves it to the front.
                    versions.Add(new SPFileImpl(file));

                    // SharePoint sorts the versions in descending order and they show this way on the
                    // site when viewing versions.
                    versions.GetType().InvokeMember("Reverse", BindingFlags.Public | BindingFlags.InvokeMethod | BindingFlags.Instance, null, versions, new object[0]);

                    versioningEnabled = list.EnableVersioning;
                    urlSource = Request["Source"];
                    breakInfos = new ArrayList();
                    // DocumentVersionColumn defaults to an empty string and is looked up with the
                    // context web's site and web IDs together with the item's list ID.
                    documentVersionColumn = configuration.GetValue("DocumentVersionColumn", "", web.Site.ID, web.ID, list.ID);
                    logger.Info("Processed for 'Version'.");
                }
                else if (view == "All")
                {

                }
                else if (view == "Completed")
                {
                    logger.Info("About to process for 'Completed'.");

                    IWorkflowDataSource theDataSource =
                        (IWorkflowDataSource)InstanceFactory.GetInstance().GetClassInstance(typeof(IWorkflowDataSource));

                    // The Completed view combines the reference id filter with a ProcessStatusCode
                    // condition on the Running state, so the result holds the item's non-running
                    // process history, newest first.
                    FilterCompoundImpl filter =
                        new FilterCompoundImpl(
                            new ArrayList(
                                new IWorkflowFilter[] { new FilterStringImpl("ReferenceId", theReferenceId), new FilterIntImpl("ProcessStatusCode", (int)WFProcessState.Running, true) }));
                    IList processes = null;
                    if (blnSortByCompletionDate)
                    {
                        processes = theDataSource.QueryProcesses(SPControl.GetContextWeb(this.Context),
                            WorkflowConstants.Column.CompletionDate, WorkflowConstants.OrderDirection.Descending, filter, configurationContext).GetList();
                    }
                    else
                    {
                        processes = theDataSource.QueryProcesses(SPControl.GetContextWeb(this.Context),
                            WorkflowConstants.Column.CreationDate, WorkflowConstants.OrderDirection.Descending, filter, configurationContext).GetList();
                    }

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Process count from QueryProcesses: {0}", processes.Count);
                    }

                    processRows = new ArrayList(processes);
                    logger.Info("Processed for 'Completed'.");
                }
                else if (view == "Running")
                {
                    logger.Info("About to process for 'Running'.");

                    // On a postback nothing is loaded for Running: processRows stays null, rows
                    // stays empty and getChildProcesses does nothing.
                    if (!IsPostBack)
                    {
                        long[] processIds1;

                        using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(configurationContext))
                        {
                            ZenteVex.WorkFlow.WFContext ctx = contextWrapper.GetContext();
                            // Only processes in the Running state are requested, and only the
                            // first returned id is used for assignments, the process row, the
                            // originator and the swim lanes.
                            processIds1 = SVUtility.GetProcessIds(SPControl.GetContextWeb(this.Context),
                                theReferenceId, WFProcessState.Running, configurationContext);

                            processRows = new ArrayList();
                            IWorkflowDataSource theDataSource =
                                (IWorkflowDataSource)InstanceFactory.GetInstance().GetClassInstance(typeof(IWorkflowDataSource));

                            if (processIds1 != null && processIds1.Length > 0)
                            {
                                logger.Info("About to query assignments.");

                                if (blnSortByCompletionDate)
                                {
                                    // With completion-date sorting on, the CompletionDate column
                                    // is passed together with OrderDirection.None; without it,
                                    // both column and direction are None.
                                    assignmentRows = theDataSource.QueryProcessAssignments(
                                        processIds1[0],
                                        ZenteVex.Model.WorkflowConstants.Column.CompletionDate,
                                        ZenteVex.Model.WorkflowConstants.OrderDirection.None,
                                        null, configurationContext, list.ID);
                                }
                                else
                                {
                                    assignmentRows = theDataSource.QueryProcessAssignments(
                                           processIds1[0],
                                           ZenteVex.Model.WorkflowConstants.Column.None,
                                           ZenteVex.Model.WorkflowConstants.OrderDirection.None,
                                           null, configurationContext, list.ID);
                                }

                                logger.Info("Queried assignments.");

                                logger.Info("About to query process and add to process rows.");
                                // The running process becomes processRows[0], which makes it the
                                // parent whose children getChildProcesses appends.
                                processRows.Add(theDataSource.QueryProcess(SPControl.GetContextWeb(this.Context), processIds1[0], configurationContext));
                                logger.Info("Queried process and added to process rows.");

                                logger.Info("About to get Originator name.");
                                originatorName = SVUtility.GetOriginatorName(ctx, processIds1[0]);
                                logger.Info("Got Originator name.");

                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("Originator: {0}", originatorName);
                                }

                                ReferenceId rId = new ReferenceId(theReferenceId);
                                // SwimLanesInHistory defaults to "false" and is looked up by the
                                // containing web's site and web IDs as strings and the list GUID
                                // taken from the reference id.
                                bool bShowSwimLanes = SVUtility.IsAffirmative(
                                    configuration.GetValue("SwimLanesInHistory", "false",
                                    theContainingWeb.Site.ID.ToString()
                                    , theContainingWeb.ID.ToString(), rId.GetListGuid()));

                                if (bShowSwimLanes)
                                {
                                    swimLanes = new ArrayList();
                                    WFProcess process = WFProcess.fetch(ctx, processIds1[0], configurationContext.svDT);
                                    WFProcessDef processDef = process.getDefinition();
                                    ArrayList performers = processDef.getPerformerDefs(ctx);
                                    // Performer definitions with no actual performers are skipped,
                                    // so an empty lane never appears; each kept lane stores its
                                    // performers as { FullName, Email } pairs in the order
                                    // getPerformers returns them.
                                    foreach (WFPerformerDef performerDef in performers)
                                    {
                                        object[] actualPerformers = process.getPerformers(ctx, performerDef.getName());
                                        if (actualPerformers != null && actualPerformers.Length > 0)
                                        {
                                            ArrayList actuals = new ArrayList();
                                            foreach (WFPerformer performer in actualPerformers)
                                            {
                                                actuals.Add(new string[] { performer.FullName, performer.Email });
                                            }

                                            swimLanes.Add(new object[] { performerDef.getName(), actuals.ToArray(typeof(string[])) });
                                        }
                                    }
                                }
                            }
                            else
                            {
                                logger.Info("No process ids retrieved, so setting list to empty list and Originator to empty.");
                                // An empty wrapped collection is used instead of null, so rows
                                // still gets one entry and the markup sees an empty assignment
                                // list.
                                assignmentRows = theDataSource.WrapAssignments(new ArrayList());
                                originatorName = "";
                                logger.Info("Set list to empty list and Originator to empty.");
                            }
                        }
                    }

                    logger.Info("Processed for 'Running'.");
                }

                // rows is rebuilt on every request; only the Running view puts its own assignments
                // first, while other views start empty and receive only child-process assignments.
                rows = new List<IWorkflowAssignmentDataRowCollection>();
                if (assignmentRows != null)
                {
                    rows.Add(assignmentRows);
                }

                // Runs for every view; it returns at once when processRows is null or empty.
                getChildProcesses(blnSortByCompletionDate);
            }
            catch (Exception e)
            {
                logger.Error("Exception thrown: {0}", e.ToString());
                throw e;
            }
            finally
            {
                // Disposing the pair here, on success or failure, ends the lifetime of
                // theContainingWeb whenever it came from a process definition.
                if (siteWebPair != null)
                {
                    siteWebPair.Dispose();
                }
            }

            // Logs the time elapsed since start; it is skipped when an exception leaves the
            // method.
            timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(start), i++);

            trace_logger.Exiting();
        }

        /// <summary>
        /// Appends direct child processes of processRows[0] to processRows and their assignments to
        /// rows. In the Running view rows[0] is the parent, so rows[k] matches processRows[k]; in
        /// other views rows holds only children, so with n rows loaded earlier rows[j] matches
        /// processRows[n + j].
        /// </summary>
        private void getChildProcesses(bool blnSortByCompletionDate)
        {
            if (processRows != null && processRows.Count > 0)
            {
                trace_logger.Entering();

                try
                {
                    SPWeb cWeb = SPControl.GetContextWeb(Context);
                    web = cWeb;
                    IWorkflowDataSource theDataSource =
                    (IWorkflowDataSource)InstanceFactory.GetInstance().GetClassInstance(typeof(IWorkflowDataSource));

                    long[] childProcesses;
                    using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(configurationContext))
                    {
                        ZenteVex.WorkFlow.WFContext ctx = contextWrapper.GetContext();
                        // Only processRows[0] is used as the parent; children of the other process
                        // rows are not queried.
                        childProcesses = WFProcess.QueryChildIds(ctx, ((IWorkflowProcessDataRow)processRows[0]).ProcessId);
                    }

                    if (childProcesses.Length > 0)
                    {
                        IWorkflowProcessDataRowCollection coll = theDataSource.QueryProcesses(cWeb, childProcesses, configurationContext);

                        for (int i = 0; i < coll.Count; i++)
                        {
                            // Views other than Completed and Running accept every child; Completed
                            // accepts only children whose status code parses to the Completed
                            // state, and Running only those in the Running state.
                            // ProcessStatusCode is a string, so int.Parse throws on non-numeric
                            // values and the catch below rethrows.
                            if ((view != "Completed" && view != "Running") || (view == "Completed" && int.Parse(coll[i].ProcessStatusCode) == (int)WFProcessState.Completed)
                                || (view == "Running" && int.Parse(coll[i].ProcessStatusCode) == (int)WFProcessState.Running))
                            {
                                processRows.Add(coll[i]);

                                WorkflowConstants.Column col = WorkflowConstants.Column.None;
                                WorkflowConstants.OrderDirection dir = WorkflowConstants.OrderDirection.None;

                                // Child assignments are ordered descending by completion date only
                                // when the setting is on; otherwise no column or direction is
                                // passed.
                                if (blnSortByCompletionDate)
                                {
                                    col = WorkflowConstants.Column.CompletionDate;
                                    dir = WorkflowConstants.OrderDirection.Descending;
                                }

                                // Each child's assignments are queried with the item's list ID, in
                                // the same order the children are appended to processRows, which
                                // keeps the two collections aligned.
                                rows.Add(theDataSource.QueryProcessAssignments(long.Parse(coll[i].ProcessId), col, dir, null, configurationContext, list.ID));
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    logger.Error("Exception thrown: {0}", e.ToString());
                    throw e;
                }

                trace_logger.Exiting();
            }
        }
        #endregion

        protected void WriteDisplayLink(SPWeb web, ISPFileVersion ver, char quoteChar)
        {
            // Joins the web URL and the version's relative URL with a slash and writes the
            // URL-encoded result, wrapped in quoteChar, straight to the response instead of
            // returning it.
            SPEncode.WriteUrlEncodeAsUrlWithQuote(Response, web.Url + "/" + ver.Url, quoteChar);
        }

        protected string ReferenceId
        {
            get
            {
                return referenceId;
            }
        }

        protected bool ManageLists
        {
            get
            {
                return manageLists;
            }
        }

        public string View
        {
            get
            {
                return view;
            }
        }

        /// <summary>
        /// Divides by 1024 per step but switches unit once the value reaches 1000, so a size never
        /// shows four digits. Example: 1536000 bytes is 1500 KB, which is at least 1000, so it
        /// becomes 1.46484375 MB, rounded to 1.5 and returned as "1.5 MB". The number is formatted
        /// with the current culture.
        /// </summary>
        protected string SizeConversion(int theSize)
        {
            string theUnitOfMeasure = "KB";
            double theConvertedSize = (double)theSize / 1024d;

            if (theConvertedSize >= 1000)
            {
                theConvertedSize = theConvertedSize / 1024;
                theUnitOfMeasure = "MB";

                if (theConvertedSize >= 1000)
                {
                    theConvertedSize = theConvertedSize / 1024;
                    theUnitOfMeasure = "GB";
                }
            }

            // Rounding happens once, after the unit is chosen, so 1000 KB shows as "1 MB" rather
            // than "1000 KB".
            theConvertedSize = System.Math.Round(theConvertedSize, 1);

            return theConvertedSize.ToString() + " " + theUnitOfMeasure;
        }

        /// <summary>
        /// Looks the field up by display title or internal name in the item's list and returns
        /// "&amp;nbsp;" when none matches; if several fields match, the last one in the collection
        /// decides the value.
        /// </summary>
        protected string GetFieldValue(string theColumnName, int theVer)
        {
            trace_logger.Entering();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Column Name: {0}", theColumnName);
                logger.Debug("Version: {0}", theVer);
            }

            string val = "&nbsp;";

            SPFieldCollection fields = List.Fields;
            foreach (SPField field in fields)
            {
                if (field.Title == theColumnName || field.InternalName == theColumnName)
                {
                    val = GetFieldValue(field, theVer);
                }
            }

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Return: {0}", val);
            }

            trace_logger.Exiting();

            return val;
        }

        /// <summary>
        /// Reads the field's value as stored in the given file version, or from the current item
        /// when that version id is not found, then normalizes dates and user fields before
        /// returning it. It returns "&amp;nbsp;" when no value is found; exceptions from the
        /// lookups are logged and rethrown.
        /// </summary>
        protected string GetFieldValue(SPField theField, int theVer)
        {
            trace_logger.Entering();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Field: {0}", theField.Title);
                logger.Debug("Version: {0}", theVer);
            }

            // GetVersionFromID yields null for an id with no stored version, which sends the read
            // to the current item in the else branch below.
            SPFileVersion ver = file.Versions.GetVersionFromID(theVer);
            string val = "&nbsp;";
            try
            {
                if (ver != null && ver.Properties != null)
                {
                    logger.Info("SPFileVersion was non-null.");
                    logger.Info("About to get the field value.");

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Field Title: {0}", theField.Title);
                        logger.Debug("SPFileVersion properties: {0}", LogUtility.GetString(ver.Properties));
                    }

                    // Version properties may be keyed by display title, internal name, unescaped
                    // internal name or "vti_" plus the lowercased internal name; they are tried in
                    // that order and the first non-null value wins.
                    object valObj = ver.Properties[theField.Title];
                    logger.Info("Got the field value.");

                    if (valObj != null)
                    {
                        logger.Info("Field value was non-null.");

                        val = valObj.ToString();

                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Field Value: {0}", val);
                        }
                    }
                    else
                    {
                        logger.Info("Field value was null.");
                        logger.Info("About to get the field value using the internal name.");

                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Internal name: {0}", theField.InternalName);
                        }

                        valObj = ver.Properties[theField.InternalName];
                        logger.Info("Got the field value using the internal name.");

                        if (valObj != null)
                        {
                            logger.Info("Value was non-null.");

                            val = valObj.ToString();

                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Field Value: {0}", val);
                            }
                        }
                        else
                        {
                            logger.Info("Value was null.");
                            logger.Info("About to get the field value using the unescaped internal name.");

                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Unescaped internal name: {0}", SVUtility.GetUnescapedFieldValue(theField.InternalName));
                            }

                            valObj = ver.Properties[SVUtility.GetUnescapedFieldValue(theField.InternalName)];
                            logger.Info("Got the field value using the unescaped internal name.");

                            if (valObj != null)
                            {
                                logger.Info("Value was non-null.");

                                val = valObj.ToString();

                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("Field Value: {0}", val);
                                }
                            }
                            else
                            {
                                logger.Info("About to get the field value using the vti_ name.");

                                // Example: an internal name of "Status" is tried here as
                                // "vti_status".
                                valObj = ver.Properties["vti_" + theField.InternalName.ToLower()];
                                logger.Info("Got the field value using the vti_ name.");

                                if (valObj != null)
                                {
                                    logger.Info("Value was non-null.");

                                    val = valObj.ToString();

                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.Debug("Field Value: {0}", val);
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    logger.Info("SPFileVersion was null.");
                    object o = null;

                    // The fallback reads only by display title, not by internal name, and leaves
                    // "&nbsp;" when file or item is null.
                    if (file != null && file.Item != null)
                    {
                        logger.Info("File and item are non-null.");
                        o = file.Item[theField.Title];
                    }


                    if (o != null)
                    {
                        logger.Info("Field value is non-null.");
                        val = o.ToString();

                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Field value: {0}", val);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                HistoryPage.logger.Warn("Exception thrown: {0}", e.ToString());
                throw e;
            }

            // A trailing Z is removed before parsing, so the resulting DateTime has no kind set
            // and is formatted as-is with the server culture, with no time zone conversion
            // applied.
            if (theField.Type == SPFieldType.DateTime && val.EndsWith("Z"))
            {
                logger.Info("Field is a DateTime.");
                val =
                    val.Substring(0, val.Length - 1);
                val = DateTime.Parse(val).ToString();
            }
            else if (theField.TypeAsString == "User")
            {
                logger.Info("Field is a User.");

                try
                {
                    // The value must be a bare integer user id; anything else, such as "&nbsp;",
                    // makes int.Parse throw, the empty catch swallows it and the raw value is
                    // kept.
                    int userId = int.Parse(val);
                    SPWeb theWeb = SPControl.GetContextWeb(this.Context);

                    XmlDocument theXmlDoc = new XmlDocument();
                    theXmlDoc.LoadXml(theField.SchemaXml);
                    // ShowField in the field's schema chooses which user property is shown; a
                    // ShowField value outside the four cases leaves the numeric id in val, and a
                    // missing ShowField attribute throws and is swallowed like a parse failure.
                    string theShowField = theXmlDoc.DocumentElement.Attributes["ShowField"].Value;
                    SPUser theUser = theWeb.AllUsers.GetByID(userId);

                    switch (theShowField)
                    {
                        case "Title":
                            val = theUser.Name;
                            break;
                        case "EMail":
                            val = theUser.Email;
                            break;
                        case "Name":
                            val = theUser.LoginName;
                            break;
                        case "ID":
                            val = theUser.ID.ToString();
                            break;
                    }
                }
                catch (Exception)
                {

                }
            }

            // StripId is applied to every result, including the "&nbsp;" default and the values
            // converted above.
            val = SVUtility.StripId(val);

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Return: {0}", val);
            }

            trace_logger.Exiting();

            return val;
        }

        /// <summary>
        /// Returns an HTML link to the document when there is a file, the HTML-encoded value of the
        /// list's display-name column when only a list item is known, and an empty string when
        /// neither is set.
        /// </summary>
        protected string GetItemNameMarkup()
        {
            trace_logger.Entering();

            string docName = "";

            if (file == null)
            {
                if (listItem != null)
                {
                    IListDisplayNameMap map = (IListDisplayNameMap)InstanceFactory.GetInstance().GetClassInstance(typeof(IListDisplayNameMap));
                    // The display-name column is chosen from the list's base template through the
                    // registered IListDisplayNameMap, so different list types can show different
                    // columns.
                    string displayName = map.GetDisplayName((int)listItem.ParentList.BaseTemplate);
                    docName = SPEncode.HtmlEncode(listItem[displayName].ToString());
                }
            }
            else
            {
                // Example: "Report.docx" gives the extension ".docx", and the leading dot is
                // removed to look up the icon info for "docx"; a file with no extension looks up
                // the empty string.
                string ext = new FileInfo(file.Name).Extension;
                DocIconInfo docIconInfo = DocIconUtility.GetByExtension((ext.Length > 0 ? ext.Substring(1) : ""));
                // The ProgId from the icon info, or an empty string when none is found, is passed
                // to DispDocItem on click; the link text is the HTML-encoded file URL.
                docName = "<a id=\"onetidVersionsEditTitle\" href=" + SPEncode.UrlEncodeAsUrl(file.ServerRelativeUrl)
                    + " onclick=\"DispDocItem(this, '" + (docIconInfo != null ? docIconInfo.ProgId : "") + "')\">"
                    + SPEncode.HtmlEncode(file.Url) + "</a>";
            }

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Return: {0}", docName);
            }

            trace_logger.Exiting();

            return docName;
        }

        /// <summary>
        /// Collects the version numbers stored as item properties under the reverted-version key
        /// for the given reference id; the list is empty when none are stored.
        /// </summary>
        protected IList GetRevertedList(string theReferenceId)
        {
            trace_logger.Entering();

            ArrayList theList = new ArrayList();

            using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(configurationContext))
            {
                ZenteVex.WorkFlow.WFContext ctx = contextWrapper.GetContext();
                ItemProperty[] vals =
                    ItemProperty.Query(ctx,
                    Constants.ITEM_PROPERTY_ITEM_DATA_TYPE,
                    theReferenceId,
                    Constants.REVERTED_VERSION_KEY);

                for (int i = 0; i < vals.Length; i++)
                {
                    // Each stored value goes through Convert.ToInt32, so a non-numeric value
                    // throws and stops the method.
                    theList.Add(Convert.ToInt32(vals[i].Value));
                }
            }

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Return: {0}", theList);
            }

            trace_logger.Exiting();

            return theList;
        }

        /// <summary>
        /// Builds the swim lane table as an HTML string, or returns an empty string when swimLanes
        /// was not built, which happens outside the Running view, on postbacks and when the setting
        /// is off.
        /// </summary>
        protected string GetSwimLaneMarkup()
        {
            string returnValue = "";
            trace_logger.Entering();

            if (swimLanes != null)
            {
                StringWriter writer = new StringWriter();
                writer.Write("<table cellpadding=\"2\" cellspacing=\"0\" width=\"100%\" class=\"sv-expanded-process-assignments\" style=\"border-top-width: 1px\">");
                writer.Write("<tr>");

                writer.Write("<td colspan=\"3\" align=\"center\" class=\"sv-report-section-title\">");
                writer.Write(rm.GetString("Common.SwimLanes"));
                writer.Write("</td>");

                writer.Write("</tr>");
                writer.Write("<tr>");

                writer.Write("<th class=\"sv-vh2\">" + rm.GetString("SharePoint.Page.HistoryPage.SwimLane") + "</td>");
                writer.Write("<th class=\"sv-vh2\">" + rm.GetString("SharePoint.Page.HistoryPage.Name") + "</td>");
                writer.Write("<th class=\"sv-vh2\">" + rm.GetString("SharePoint.Page.HistoryPage.Email") + "</td>");

                writer.Write("</tr>");

                // Each row holds the lane name, then all performer names and all e-mail addresses
                // in two cells; both cells list people in the same order separated by <br>, so the
                // nth name lines up with the nth address.
                foreach (object[] pair in swimLanes)
                {
                    string swimlaneName = (string)pair[0];
                    object[] swimlanePeople = (object[])pair[1];

                    writer.Write("<tr>");

                    writer.Write("<td class=\"ms-vb2\">");
                    // Lane names, names and addresses are HTML-encoded because they come from
                    // workflow data rather than from fixed markup.
                    writer.Write(SPEncode.HtmlEncode(swimlaneName));
                    writer.Write("</td>");

                    writer.Write("<td class=\"ms-vb2\">");
                    bool needLine = false;
                    foreach (string[] person in swimlanePeople)
                    {
                        if (needLine) writer.Write("<br>");
                        writer.Write(SPEncode.HtmlEncode(person[0]));
                        needLine = true;
                    }
                    writer.Write("</td>");

                    writer.Write("<td class=\"ms-vb2\">");
                    needLine = false;
                    foreach (string[] person in swimlanePeople)
                    {
                        if (needLine) writer.Write("<br>");
                        writer.Write(SPEncode.HtmlEncode(person[1]));
                        needLine = true;
                    }
                    writer.Write("</td>");

                    writer.Write("</tr>");
                }

                writer.Write("</table>");

                writer.Close();
                returnValue = writer.ToString();
            }

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Return: {0}", returnValue);
            }

            trace_logger.Exiting();

            return returnValue;
        }

        protected string SortUrl(string theColumn)
        {
            return "";
        }

        protected string SortImage()
        {
            return "";
        }

        protected string SortAlt()
        {
            return "";
        }

        protected bool VersioningEnabled
        {
            get
            {
                return versioningEnabled;
            }
        }

        public SPList List
        {
            get
            {
                return list;
            }
        }

        protected List<IWorkflowAssignmentDataRowCollection> Rows
        {
            get
            {
                return rows;
            }
        }

        protected ArrayList ProcessRows
        {
            get
            {
                return processRows;
            }
        }

        protected SPListItem ListItem
        {
            get { return listItem; }
        }


        public SPFile File
        {
            get { return file; }
        }

        #region Web Form Designer generated code
        /// <summary>
        /// Raises OnInit event.
        /// </summary>
        /// <param name="e">
        /// An <see cref="EventArgs">EventArgs</see> that contains the event data.
        /// </param>
        protected override void OnInit(EventArgs e)
        {
            //
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            //
            InitializeComponent();

            // The configuration context is built from the context web URL before base.OnInit and
            // before Load fires, because Page_Load and getChildProcesses pass it to every workflow
            // query.
            configurationContext = new SVConfigurationContext(SPControl.GetContextWeb(this.Context).Url);

            base.OnInit(e);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.Load += new EventHandler(Page_Load);
        }
        #endregion
    }
}

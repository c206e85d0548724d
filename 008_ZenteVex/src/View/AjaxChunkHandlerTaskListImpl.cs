/*
 * Builds, in batches, the JavaScript that fills a task list web part with the current user's
 * workflow assignments, with one Handle call per AJAX round trip. The first call queries the
 * user's assignments, sorts them if asked, and keeps them in a DataTable on the instance. Each
 * later call filters the remaining rows, renders up to BatchRefreshSize of them as script entries
 * and deletes them, so the table shrinks as the list fills. Filter applies the optional validity,
 * background-processing, reference-ID and free-text filters, while GetIconsAndLinks and
 * GetPreferredHostname supply per-row styling, durations and host names. Once no rows remain the
 * state becomes Footer, and the next call returns a Delete directive.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using ZenteVex.Core;
using ZenteVex.Form;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;
using IConfiguration = ZenteVex.Core.IConfiguration;
using SPListItem = Microsoft.SharePoint.SPListItem;
using SPWeb = Microsoft.SharePoint.SPWeb;

namespace ZenteVex.View
{
    /// <summary>
    /// Ajax chunk handler for the task list web part.
    /// </summary>
    [Serializable]
    public class AjaxChunkHandlerTaskListImpl : IAjaxChunkHandler
    {
        /// <summary>
        /// Verbose logger.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Trace logger.
        /// </summary>
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Timer logger.
        /// </summary>
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Resource manager.
        /// </summary>
        private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

        /// <summary>
        /// Current user login name.
        /// </summary>
        private string currentUserLoginName;

        /// <summary>
        /// The web part's HTML DIV ID.
        /// </summary>
        private string webPartId;

        /// <summary>
        /// Should warning colors be displayed next to indicate approaching or exceeded deadlines.
        /// </summary>
        private bool showColorWarnings;

        /// <summary>
        /// The columns to display.
        /// </summary>
        private string columns;

        /// <summary>
        /// Maximum number of rows to display.
        /// </summary>
        private int maxDisplay;

        /// <summary>
        /// Batch refresh size.
        /// </summary>
        private int batchRefreshSize;

        /// <summary>
        /// List of rows to display.
        /// </summary>
        private DataTable dataTable;

        /// <summary>
        /// The current state of the chunk handler.
        /// </summary>
        private StateType state;

        /// <summary>
        /// Processed rows so far.
        /// </summary>
        private int processedRows;

        /// <summary>
        /// Only show items whose reference IDs match this filter (SQL wildcard search String) if non-null.
        /// </summary>
        private string filter;

        /// <summary>
        /// Only show items whose process name, title or list matches this filter string if non-null.
        /// </summary>
        private string userFilter;

        /// <summary>
        /// If true, the existance of lists and items will be verified before processing.
        /// </summary>
        private bool validateSharePointItems;

        /// <summary>
        /// The column to sort by.  The value of this variable is an int defined in the WF Database Access Layer.
        /// </summary>
        private int sortColumn;

        /// <summary>
        /// True if sorting in ascending order.
        /// </summary>
        private bool sortAscending;

        /// <summary>
        /// The starting item index.
        /// </summary>
        private int startItem;

        /// <summary>
        /// The ending item index.
        /// </summary>
        private int endItem;

        #region Properties

        /// <summary>
        /// Accessor method for the web part ID property.
        /// </summary>
        public string WebPartId
        {
            get
            {
                // Handle appends this ID to every JavaScript name it emits, such as
                // taskEntries_<id>, TaskListPageStatus_<id> and SVDoCall_<id>, so several task
                // list web parts on one page keep their client-side variables apart.
                return webPartId;
            }
        }

        /// <summary>
        /// Accessor method for the maximum number of items to display.
        /// </summary>
        public int MaxDisplay
        {
            get
            {
                // Handle compares processedRows with this cap. Filter stops counting included rows
                // once this many are kept. A value of 0 means Handle's row loop leaves at once and
                // no entries are rendered.
                return maxDisplay;
            }
        }

        /// <summary>
        /// Accessor method for the batch refresh size.
        /// </summary>
        public int BatchRefreshSize
        {
            get
            {
                // Upper bound on the rows rendered per Handle call. Handle takes the smaller of
                // this and the rows left in the table, so a table of 7 rows with a batch size of 5
                // is rendered as 5 rows and then 2.
                return batchRefreshSize;
            }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="theCurrentUserLoginName">the current user login name</param>
        /// <param name="theWebPartId">The web part's unique ID.</param>
        /// <param name="theMaxDisplay">the maximum number of rows to display</param>
        /// <param name="theBatchRefreshSize">The batch size of each refresh.</param>
        /// <param name="theShowColorWarnings">should we show color warnings?</param>
        /// <param name="theColumns">The columns to display.</param>
        /// <param name="theValidateSharePointItems">Should SharePoint items be verified for existance before being processed?</param>
        /// <param name="theFilter">Only show items whose reference IDs match this filter (SQL wildcard search String) if non-null.</param>
        /// <param name="theUserFilter">Only show items whose process name, title or list matches this filter string if non-null.</param>
        /// <param name="theSortColumn">Sort by this column.</param>
        /// <param name="theSortAscending">Are we sorting in ascending order?</param>
        public AjaxChunkHandlerTaskListImpl(string theCurrentUserLoginName, string theWebPartId, int theMaxDisplay, int theBatchRefreshSize,
            bool theShowColorWarnings, string theColumns, bool theValidateSharePointItems, string theFilter, string theUserFilter,
            int theSortColumn, bool theSortAscending)
        {
            // Only stores the settings; no query runs here. The assignments are loaded lazily by
            // the first Handle call, and the instance keeps them between calls.
            trace_logger.Entering();
            // The parameter values are logged only at debug level, so the ToString calls are not
            // paid for when debug logging is off.
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Current User Login Name: {0}", theCurrentUserLoginName);
                logger.Debug("Web Part ID: {0}", theWebPartId);
                logger.Debug("Max Display: {0}", theMaxDisplay);
                logger.Debug("Batch Refresh Size: {0}", theBatchRefreshSize);
                logger.Debug("showColorWarnings: {0}", theShowColorWarnings.ToString());
                logger.Debug("columns: {0}", theColumns);
                logger.Debug("validateSharePointItems: {0}", theValidateSharePointItems.ToString());
                logger.Debug("filter: {0}", theFilter);
                logger.Debug("userFilter: {0}", theUserFilter);
                logger.Debug("sortColumn: {0}", theSortColumn.ToString());
                logger.Debug("sortAscending: {0}", theSortAscending.ToString());
            }
            // These fields stay fixed for the handler's lifetime. Only state, processedRows,
            // dataTable, startItem and endItem change as Handle is called again.
            currentUserLoginName = theCurrentUserLoginName;
            webPartId = theWebPartId;
            maxDisplay = theMaxDisplay;
            batchRefreshSize = theBatchRefreshSize;
            showColorWarnings = theShowColorWarnings;
            columns = theColumns;
            validateSharePointItems = theValidateSharePointItems;
            filter = theFilter;
            userFilter = theUserFilter;
            sortColumn = theSortColumn;
            sortAscending = theSortAscending;
            trace_logger.Exiting();
        }

        /// <summary>
        /// Queries the assignments of the current user and sorts them by the selected column.
        /// </summary>
        /// <param name="theContext">the WF context</param>
        /// <param name="theAjaxContext">the AJAX context</param>
        private void Query(WFContext theContext, IAjaxChunkHandlerContext theAjaxContext)
        {
            trace_logger.Entering();
            // The container on the shared WF context is swapped for "%" just for the assignment
            // query. The original value is restored afterwards so later users of the same context
            // see it unchanged.
            string origContainer = theContext.getContainer();
            theContext.setContainer("%");
            // Loads every assignment whose actor is the login name given to the constructor, not
            // the login name of the current request; Handle checks beforehand that the two match.
            DataTable unsortedTable = WFAssignmentHelper.queryByActor(theContext, currentUserLoginName, true);
            SPWeb currentWeb = SPControl.GetContextWeb(HttpContext.Current);
            string sortColumnName = "";
            // Maps the numeric sort setting to a column of the query result: 1 TaskItemTitle, 2
            // AssignedDate, 3 DueDate, 4 ContextPath, 5 ActivityName. Any other value leaves
            // sortColumnName empty.
            switch (sortColumn)
            {
                case 1:
                    sortColumnName = "TaskItemTitle";
                    break;
                case 4:
                    sortColumnName = "ContextPath";
                    break;
                case 2:
                    sortColumnName = "AssignedDate";
                    break;
                case 3:
                    sortColumnName = "DueDate";
                    break;
                case 5:
                    sortColumnName = "ActivityName";
                    break;
                default:
                    // With no known sort column the query result is used as-is, in whatever order
                    // the query returned it, and the copy below is skipped.
                    dataTable = unsortedTable;
                    break;
            }
            // Only runs when the switch chose a column, so the default branch's assignment to
            // dataTable is not overwritten.
            if (!sortColumnName.Length.Equals(0))
            {
                dataTable = new DataTable(unsortedTable.TableName);
                string sortDirection = sortAscending ? "asc" : "desc";
                // A null filter makes Select return every row, ordered by the sort expression. For
                // example, sortColumn 3 with sortAscending false gives the expression "DueDate
                // desc".
                DataRow[] rows = unsortedTable.Select(null, sortColumnName + " " + sortDirection);
                // The new table gets only the column names and data types of the result.
                // Constraints, keys and other column settings are not copied, and the rows are
                // then added in sorted order as plain value arrays.
                foreach (DataColumn dc in unsortedTable.Columns)
                {
                    dataTable.Columns.Add(dc.ColumnName, dc.DataType);
                }
                foreach (DataRow row in rows)
                {
                    dataTable.Rows.Add(row.ItemArray);
                }
            }
            // Puts back the container saved before the query. Any code after Query that reads the
            // context sees the caller's container again.
            theContext.setContainer(origContainer);
            trace_logger.Exiting();
        }       

        /// <summary>
        /// Removes unwanted rows.
        /// </summary>
        /// <param name="theContext">the current WF context.</param>
        /// <param name="theCurrentUser">the current user</param>
        private void Filter(WFContext theContext, SPUser theCurrentUser)
        {
            // Validity statuses for webs, lists and reference IDs are kept in a cache keyed by the
            // user's login name. Filter takes copies of its three tables here and merges them back
            // after the elevated block.
            InvalidItemCache cache = InvalidItemCache.GetInstance(theCurrentUser.LoginName);
            Hashtable theWebStatuses = cache.GetWebs();
            Hashtable theListStatuses = cache.GetLists();
            Hashtable theReferenceIdStatuses = cache.GetItems();
            Hashtable theReferenceIdToListItem = new Hashtable();
            // Everything inside the delegate runs through SVCoreUtility.RunWithElevatedPrivileges.
            // The per-user status tables are filled there and merged into the cache outside it.
            SVCoreUtility.RunWithElevatedPrivileges(delegate()
            {
                if (validateSharePointItems)
                {
                    // Row validation is optional. It gets the status tables, maxDisplay and a
                    // fresh reference-ID-to-item table, and its results go back into the cache
                    // through the merges below.
                    SVUtility.GetValidDataRows(dataTable, theWebStatuses, theListStatuses, theReferenceIdStatuses, maxDisplay, theReferenceIdToListItem);
                }
                // Always applied, whatever the settings. Rows are passed to the background form
                // processing registry, which filters the same table in place.
                BackgroundFormProcessingRegistry.GetInstance().Filter(dataTable);
                // The reference-ID filter only applies when one was given; an empty string counts
                // as no filter.
                if (null != filter && filter.Length > 0)
                {
                    SVUtility.GetFilteredDataRows(theContext, dataTable, filter, theCurrentUser, maxDisplay);
                }
            });
            // Merges run on every Filter call, whether or not validation ran, so statuses found on
            // one call can be reused on later calls for the same user.
            cache.MergeWebs(theWebStatuses);
            cache.MergeLists(theListStatuses);
            cache.MergeItems(theReferenceIdStatuses);
            // The free-text filter, like the reference-ID filter, is off for both null and empty
            // strings.
            bool userFilterEnabled = null != userFilter && userFilter.Length > 0;
            if (timer_logger.IsDebugEnabled)
            {
                SVTimerManager.Start(MethodBase.GetCurrentMethod().DeclaringType.ToString() + "." + MethodBase.GetCurrentMethod().Name + "-A");
            }
            if (userFilterEnabled)
            {
                logger.Info("Filtering is active.");
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Filter: {0}", userFilter);
                }
                int itemsIncluded = 0;
                ArrayList rowsToRemove = new ArrayList();
                // A row is kept when the lowercased filter text appears in its process name, else
                // in its title, else in its list item's web URL or item XML. A row is marked for
                // removal only when all of these miss or its list item is null.
                foreach (DataRow row in dataTable.Rows)
                {
                    IAssignmentWrapper assignmentWrapper = new AssignmentWrapperWFAssignmentImpl(row, "");
                    try
                    {
                        // The wrapper is built with an empty web path here because only the
                        // process name, title and list item are read. Any exception from these
                        // lookups sends the row to the catch below, which also removes it.
                        SPListItem listItem = assignmentWrapper.getListItem(null);
                        string userFilterLowered = userFilter.ToLower();
                        // Matching is case-insensitive: both sides are lowercased before IndexOf.
                        // For example, the filter "Invoice" matches the process name "Monthly
                        // invoice run".
                        if (userFilterEnabled && assignmentWrapper.getProcessName().ToLower().IndexOf(userFilterLowered) == -1)
                        {
                            if (null == assignmentWrapper.getTitle() ||
                                assignmentWrapper.getTitle().ToLower().IndexOf(userFilterLowered) == -1)
                            {
                                if (null == listItem ||
                                    (listItem.ParentList.ParentWeb.Url.ToLower().IndexOf(userFilterLowered) == -1 && listItem.Xml.ToLower().IndexOf(userFilterLowered) == -1))
                                {
                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.Debug("Removing item:");
                                        logger.Debug("Process Name: {0}", assignmentWrapper.getProcessName());
                                        logger.Debug("Title: {0}", assignmentWrapper.getTitle());
                                        if (null != listItem)
                                        {
                                            logger.Debug("URL: {0}", listItem.ParentList.ParentWeb.Url);
                                            logger.Debug("Item XML: {0}", listItem.Xml);
                                        }
                                    }
                                    // Rows are only collected here. Removing them from
                                    // dataTable.Rows while the foreach is still enumerating that
                                    // collection would throw, so removal waits until after the
                                    // loop.
                                    rowsToRemove.Add(row);
                                    continue;
                                }
                            }
                        }
                        // Only kept rows count toward the cap. Once maxDisplay rows are kept the
                        // loop stops, and rows after that point are neither checked nor removed on
                        // this call.
                        itemsIncluded = itemsIncluded + 1;
                        if (itemsIncluded >= MaxDisplay)
                        {
                            break;
                        }
                    }
                    catch (Exception e)
                    {
                        // A row whose data cannot be read is dropped from the list rather than
                        // shown, and the loop moves on to the next row.
                        logger.Warn("Exception thrown (removing from list and continuing): {0}", e.ToString());
                        rowsToRemove.Add(row);
                    }
                }
                // Removal happens after enumeration ends, for the reason given where the rows are
                // collected.
                foreach (DataRow removeRow in rowsToRemove)
                {
                    dataTable.Rows.Remove(removeRow);
                }
                // Commits the removals together with any other pending changes in the table.
                dataTable.AcceptChanges();
            }
            if (timer_logger.IsDebugEnabled)
            {
                SVTimerManager.Stop();
            }
        }

        /// <summary>
        /// Run one iteration of the ajax handler.
        /// </summary>
        /// <exception cref="System.Exception">Thrown when the current user is not allowed to access the webpart.</exception>
        /// <returns>the results of the handler's invocation</returns>
        public AjaxChunkHandlerResults Handle(IAjaxChunkHandlerContext theAjaxContext)
        {
            trace_logger.Entering();
            // The handler is bound to one user. A request from any other login name, compared
            // case-insensitively, gets an exception with the localized access-denied text instead
            // of that user's tasks.
            if (theAjaxContext.GetCurrentUserLoginName().ToLower() != currentUserLoginName.ToLower())
            {
                throw new Exception(rm.GetString("Common.AccessDenied"));
            }
            // The count before this batch is kept so the client insert call further down can be
            // given the offset where this batch starts.
            int origProcessedRows = processedRows;
            // Configuration is resolved from the request URL. It supplies the link type, the
            // properties flag and the style names, and its context provides the svDT localization
            // object used for due dates and durations.
            SVConfigurationContext theConfigurationContext = new SVConfigurationContext(theAjaxContext.GetUrl());
            IConfigurationFactory configurationFactory = (IConfigurationFactory) InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
            IConfiguration theConfiguration  = configurationFactory.GetConfiguration(theConfigurationContext);
            StringBuilder sb = new StringBuilder();
            // SaveState is the default result. Only the Footer branch changes it to Delete.
            DirectiveType directive = DirectiveType.SaveState;
            // The context wrapper is disposed when this block ends, after all rows of the batch
            // have used the WF context it provides.
            using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(theConfigurationContext))
            {
                WFContext wFContext = contextWrapper.GetContext();
                // The state moves Query -> Contents -> Footer. The query runs only on the first
                // call. Later calls keep using the stored dataTable, which is why the handler
                // holds its state between calls.
                if (StateType.Query == state)
                {
                    // Query fills dataTable. The next branch is a plain if, so the first call also
                    // goes on to render its first batch.
                    Query(wFContext, theAjaxContext);
                    state = StateType.Contents;
                    // endItem starts one below startItem. After n rows are rendered it equals n -
                    // 1, so the status object's 'endItem' (endItem + 1) is the count of rows
                    // shown.
                    startItem = 0;
                    endItem = -1;
                }
                if (StateType.Contents == state)
                {
                    SPWeb theCurrentWeb = SPControl.GetContextWeb(HttpContext.Current);
                    SPUser theCurrentUser = theCurrentWeb.CurrentUser;
                    // Filter runs again on every Contents call, so the remaining rows are
                    // re-checked against the filters before each batch.
                    Filter(wFContext, theCurrentUser);
                    // With the default "item", FormEx rows get a review-page approve URL. Any
                    // other configured value leaves their approve URL empty.
                    bool shouldRenderItem = theConfiguration.GetValue("WebPartItemLinkType", "item") == "item";
                    // The properties flag is later written into the entry script as the literal
                    // true or false.
                    bool showProperties = SVUtility.IsAffirmative(theConfiguration.GetValue("TaskListPropertiesEnabled", "true"));
                    // Starts the script block returned to the client. Each call declares a fresh
                    // taskEntries_<webPartId> array, and this batch's display entries are pushed
                    // onto it.
                    sb.AppendLine("<script type=\"text/javascript\">");
                    sb.Append("var taskEntries_");
                    sb.Append(webPartId);
                    sb.Append(" = new Array();");
                    sb.AppendLine();
                    // Rendering reads SharePoint items under elevated privileges. A return inside
                    // this delegate ends only the delegate, not Handle.
                    SVCoreUtility.RunWithElevatedPrivileges(delegate()
                    {
                        // Example: 12 rows left and a batch size of 5 give 5 rows this call. With
                        // 3 rows left the loop runs 3 times.
                        int rows = Math.Min(dataTable.Rows.Count, BatchRefreshSize);
                        if (rows.Equals(0))
                        {
                            // An empty table moves the state to Footer now. The Footer branch is
                            // an else-if, so the Delete directive is only returned on the next
                            // call.
                            state = StateType.Footer;
                        }
                        // Rendered rows are deleted and removed from the table by the
                        // AcceptChanges after this loop, so each call starts again at index 0 with
                        // the rows not yet shown.
                        for (int rowIndex = 0; rowIndex < rows; rowIndex++)
                        {
                            // Once the page holds MaxDisplay entries the rest of the batch is left
                            // in the table for the next page. This return leaves only the
                            // delegate, and the status script below is still written.
                            if (processedRows == MaxDisplay)
                            {
                                return;
                            }
                            DataRow row = dataTable.Rows[rowIndex];
                            try
                            {
                                // The count goes up before any work on the row. A row that later
                                // fails gives its display slot back.
                                processedRows++;

                                // Every value written into the script starts empty, except the
                                // list item ID "0" and quick approval "true". A row whose item has
                                // no value in the display-name field keeps these defaults for its
                                // link fields.
                                string HTMLEntryText = "";
                                string HTMLEntryOffset = "";
                                string HTMLAssignmentId = "";
                                string HTMLLinkContextUrl = "";
                                string HTMLLinkUrl = "";
                                string HTMLLinkItemID = "";
                                string HTMLLinkListID = "";
                                string HTMLLinkListTitle = "";
                                string HTMLLinkWebID = "";
                                string HTMLLinkWebUrl = "";
                                string HTMLLinkListItemID = "0";
                                string HTMLLinkCompletionUrl = "";
                                string HTMLLinkNavigateScript = "";
                                string HTMLLinkDisplayUrl = "";
                                string HTMLLinkProperties = "";
                                string HTMLDisplayName = "";
                                string HTMLTimeIcon = "";
                                string HTMLTimeIconAlt = "";
                                string HTMLDuration = "";
                                string HTMLRowClass = "";
                                string HTMLDueDate = "";
                                string HTMLTaskName = "";
                                string HTMLTaskType = "";
                                string HTMLApproveUrl = "";
                                string HTMLQuickApprovalAvailable = "true";
                                string HTMLProcessName = "";
                                string HTMLStatus = "";
                                string HTMLType = "";
                                // These caches are created anew for each row, so host names and
                                // invalid columns are remembered only while that one row is
                                // processed.
                                Hashtable preferredHostnames = new Hashtable();
                                ArrayList valuesArr = new ArrayList();
                                Hashtable invalidLists = new Hashtable();
                                string[] columnNames = new string[0];
                                string[] columnIndexes = new string[0];
                                // The column setting is parsed per row. It is split on commas,
                                // with double quotes grouping text that contains commas, and each
                                // part becomes one column to read from the list item.
                                if (null != columns && columns.Length > 0)
                                {
                                    columnIndexes = SVUtility.SplitQuoted(columns, ",", "\"");
                                    columnNames = new string[columnIndexes.Length];
                                    for (int columnIndex = 0; columnIndex < columnIndexes.Length; columnIndex++)
                                    {
                                        // A part with a pipe keeps only the text before the first
                                        // pipe as both index and name. For example,
                                        // "Priority|High" reads the column "Priority", and
                                        // "Status" stays "Status".
                                        string[] parts = columnIndexes[columnIndex].Split(new char[] { '|' });
                                        if (parts.Length > 1)
                                        {
                                            columnIndexes[columnIndex] = parts[0];
                                            columnNames[columnIndex] = parts[0];
                                        }
                                        else
                                        {
                                            columnNames[columnIndex] = columnIndexes[columnIndex];
                                        }
                                    }
                                }
                                // This wrapper gets the current web's server-relative URL. Filter
                                // built its wrapper with an empty path because it did not need it.
                                IAssignmentWrapper assignment = new AssignmentWrapperWFAssignmentImpl(row, theCurrentWeb.ServerRelativeUrl);
                                long assignmentIDvalue = assignment.getId();
                                HTMLAssignmentId = assignmentIDvalue.ToString();
                                HTMLTaskName = assignment.getTaskName();
                                HTMLTaskType = assignment.getActivityDefType().ToString();
                                HTMLStatus = assignment.getStatus().ToString();
                                HTMLType = assignment.getActivityDefType().ToString();
                                HTMLProcessName = assignment.getProcessName();
                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("Assignment ID: {0}", HTMLAssignmentId);
                                    logger.Debug("Task Name: {0}", HTMLTaskName);
                                    logger.Debug("Task Type: {0}", HTMLTaskType);
                                }
                                HTMLLinkItemID = assignment.getReferenceId();
                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("About to process ajax item with reference id'{0}'.", HTMLLinkItemID);
                                }
                                // Fills the time icon, its alt text, the elapsed-time text and the
                                // row CSS class from the assignment type, its deadline flags and
                                // its process creation date.
                                GetIconsAndLinks(theConfiguration, assignment, theConfigurationContext.svDT, out HTMLTimeIcon, out HTMLTimeIconAlt, out HTMLDuration, out HTMLRowClass);
                                // The due date is localized through the configuration context's
                                // date helper, with an empty string as the extra format argument.
                                HTMLDueDate = theConfigurationContext.svDT.GetLocalizedTime(assignment.getDueDate(), "");
                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("Due Date String: {0}", HTMLDueDate);
                                }
                                // Resolves the assignment's site and web from their GUIDs. The
                                // pair is disposed in the finally below, even when the form
                                // template lookup skips the row with continue.
                                SiteWebPair pathElements = SVCoreUtility.GetSiteWebPair(assignment.getSiteGuid(), assignment.getWebGuid());
                                try
                                {
                                    SPSite site = pathElements.Site;
                                    SPWeb web = pathElements.Web;
                                    // Host names are cached by web GUID in the per-row table, so
                                    // within a row GetPreferredHostname resolves each web only
                                    // once.
                                    string hostname = GetPreferredHostname(site.ID.ToString(), web.ID.ToString(), preferredHostnames);
                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.Debug("Host name(1): {0}", hostname);
                                    }
                                    // The list item is found by the row's ReferenceId in the
                                    // assignment's web. If it cannot be found, the outer catch
                                    // deletes the row and gives back its slot.
                                    SPListItem siteItem = SVUtility.GetListItem((string) row["ReferenceId"], web);
                                    IListDisplayNameMap listDisplayNameMap = (IListDisplayNameMap) InstanceFactory.GetInstance().GetClassInstance(typeof (IListDisplayNameMap));
                                    SPList listContainer = siteItem.ParentList;
                                    // The list's base template is mapped to the name of the field
                                    // whose value decides whether the item is rendered with links
                                    // and column values.
                                    string displayName = listDisplayNameMap.GetDisplayName((int)listContainer.BaseTemplate);
                                    HTMLLinkListID = listContainer.ID.ToString();
                                    HTMLLinkWebID = web.ID.ToString();
                                    HTMLLinkWebUrl = web.ServerRelativeUrl;
                                    HTMLLinkListTitle = listContainer.Title;
                                    HTMLLinkContextUrl = listContainer.ParentWeb.Url;
                                    HTMLLinkListItemID = siteItem.ID.ToString();
                                    // Title, links, URLs and column values are only filled when
                                    // the display-name field has a value. Otherwise the entry is
                                    // emitted with the defaults set above.
                                    if (null != siteItem[displayName])
                                    {
                                        HTMLEntryText = siteItem.Title;
                                        // Inside this branch the null test is already true, so
                                        // quick approval is "false" for FormEx lists and "true"
                                        // for all other lists.
                                        HTMLQuickApprovalAvailable = null != siteItem[displayName] && SVCoreUtility.IsFormExList(listContainer) ? "false" : "true";
                                        if (logger.IsDebugEnabled)
                                        {
                                            logger.Debug("New Window: {0}", HTMLQuickApprovalAvailable);
                                        }
                                        string webURL = web.Url;
                                        if (logger.IsDebugEnabled)
                                        {
                                            logger.Debug("Web URL for assignment: {0}", webURL);
                                        }
                                        string assignmentTitle = assignment.getTitle();
                                        // FormEx items link to the fill-out form page through a
                                        // form identifier. Other items link to an approve/reject
                                        // page through a JavaScript call.
                                        if (SVCoreUtility.IsFormExList(listContainer))
                                        {
                                            logger.Info("BRANCH: Item is in a FormEx list.");
                                            int version = 0;
                                            object storedVersion = null;
                                            try
                                            {
                                                // A missing or unreadable SVVersion field leaves
                                                // version at 0, and the failure is only logged.
                                                storedVersion = siteItem["SVVersion"];
                                                if (null != storedVersion)
                                                {
                                                    version = (int) storedVersion;
                                                }
                                            }
                                            catch (Exception e)
                                            {
                                                logger.Warn("Exception thrown (continuing): {0}", e.ToString());
                                            }
                                            int templateVersion = 0;
                                            try
                                            {
                                                // The template is found by name as "<list
                                                // title>.xsn" in the forms library, and the ID of
                                                // its library item is used as the template version.
                                                // A failure here skips the row, as described below.
                                                string formTemplateName = listContainer.Title + ".xsn";
                                                SPFile file = web.GetFile(SVConstants.FORMSLIBRARY_NAME + "/" + formTemplateName);
                                                templateVersion = file.Item.ID;
                                            }
                                            catch (Exception e)
                                            {
                                                logger.Warn("Exception thrown (continuing): {0}", e.ToString());
                                                // Without a form template the row is skipped. It is
                                                // not rendered but is deleted, so it is not tried
                                                // again in the next call.
                                                row.Delete();
                                                processedRows--;
                                                continue;
                                            }
                                            // The layouts path depends on the site's compatibility
                                            // level and is the base for the review and fill-out
                                            // form pages.
                                            string siteRelativeUrl = SVCoreUtility.GetLayoutsPath(listContainer.ParentWeb.Site.CompatibilityLevel);
                                            HTMLDisplayName = HTMLEntryText;
                                            if (shouldRenderItem)
                                            {
                                                // The target is the item's display form on the
                                                // preferred host. It is URL-encoded in full so it
                                                // can travel as one Target argument to the review
                                                // page.
                                                string displayFormUrl = hostname + SVUtility.StripTrailingSlash(web.ServerRelativeUrl) + "/" + SVUtility.GetDisplayForm(listContainer) + "?ID=" + siteItem.ID;
                                                HTMLApproveUrl = siteRelativeUrl + "/review.zentevex.aspx?AssignmentId=" + assignment.getId() + "&Target=" + SPEncode.UrlEncode(displayFormUrl);
                                            }
                                            // The form identifier combines site ID, web ID,
                                            // template version and item version. Source points
                                            // back to the web on the preferred host, and a
                                            // no-cache argument is added afterwards.
                                            HTMLLinkCompletionUrl = hostname + SVUtility.StripTrailingSlash(web.ServerRelativeUrl) + siteRelativeUrl + "/fill_out_form.zentevex.aspx?SVFormReference=" +
                                                (new FormIdentifier(site.ID.ToString(), web.ID.ToString(), templateVersion.ToString(), version.ToString())).GetStringIdentifier() +
                                                "&SVLibraryName=" + SPEncode.UrlEncode(listContainer.Title) + "&ReferenceId="  + HTMLLinkItemID + "&AssignmentId=" + assignment.getId() +
                                                "&ListName=" + listContainer.Title + "&Source=" + SPEncode.UrlEncode(hostname + web.ServerRelativeUrl);
                                            HTMLLinkCompletionUrl = SVUtility.AddNoCacheArgument(HTMLLinkCompletionUrl);
                                            HTMLLinkDisplayUrl = hostname + SVUtility.StripTrailingSlash(web.ServerRelativeUrl) + "/" + SVUtility.GetDisplayForm(listContainer) + "?ID=" +
                                                siteItem.ID.ToString();
                                            // The display and edit form URLs are encoded with
                                            // UrlEncodeAsUrl and are script-encoded again when
                                            // written into the entry.
                                            HTMLLinkDisplayUrl = SPEncode.UrlEncodeAsUrl(HTMLLinkDisplayUrl);
                                            HTMLLinkUrl = hostname + SVUtility.StripTrailingSlash(web.ServerRelativeUrl) + "/" + SVUtility.GetEditForm(listContainer) + "?ID="
                                                + siteItem.ID.ToString();
                                            HTMLLinkUrl = SPEncode.UrlEncodeAsUrl(HTMLLinkUrl);
                                        }
                                        else
                                        {
                                            // HTMLDisplayName falls back to the entry text when
                                            // the item has no file.
                                            SPFile theFile = siteItem.File;
                                            HTMLDisplayName = null != theFile ? theFile.Url : HTMLEntryText;
                                            // Files that exist in a document library are approved
                                            // at the file's own URL. Anything else uses the list's
                                            // display form.
                                            if (null != theFile && theFile.Exists && theFile.InDocumentLibrary)
                                            {
                                                logger.Info("Item is a file.");
                                                HTMLApproveUrl = hostname + theFile.ServerRelativeUrl;
                                            }
                                            else
                                            {
                                                logger.Info("Item is a regular SharePoint list item.");
                                                // The ID argument is the reference ID from its 38th
                                                // character onward, not siteItem.ID.
                                                HTMLApproveUrl = hostname + SVUtility.StripTrailingSlash(listContainer.ParentWeb.ServerRelativeUrl) + "/" + SVUtility.GetDisplayForm(listContainer)
                                                                 + "?ID=" + HTMLLinkItemID.Substring(37);
                                            }
                                            HTMLLinkContextUrl = listContainer.ParentWeb.Url;
                                            // The completion link is a javascript: URL. Its query
                                            // arguments are URL-encoded and then script-encoded
                                            // because they sit inside a quoted JavaScript string.
                                            HTMLLinkCompletionUrl = "javascript:SVNavigateToZenteVexApproveRejectAspx('" + HTMLLinkContextUrl + "', 'ReferenceId=" + HTMLLinkItemID + "&AssignmentId="
                                                                    + assignment.getId() + "&WebPath=" + SPEncode.ScriptEncode(SPEncode.UrlEncodeAsUrl(HTMLLinkContextUrl)) +
                                                                    "&ListName=" + SPEncode.ScriptEncode(SPEncode.UrlEncodeAsUrl(listContainer.Title)) +
                                                                    "&FileName=" + SPEncode.ScriptEncode(SPEncode.UrlEncodeAsUrl(assignmentTitle)) + 
                                                                    "')";
                                            string rootFolderArgument = "";
                                            if (null != theFile)
                                            {
                                                // For items with a file, both the display and edit
                                                // URLs get a RootFolder argument built from the
                                                // parsed file path: part 0, plus "/" and part 3 when
                                                // part 3 is not empty.
                                                string[] documentParts = SVUtility.ParseDocumentLibraryFile(theFile.Url);
                                                rootFolderArgument = "&RootFolder=" + SVUtility.StripTrailingSlash(web.ServerRelativeUrl) + "/" + documentParts[0] + (documentParts[3].Length > 0 ? "/" + documentParts[3] : "");
                                            }
                                            HTMLLinkDisplayUrl = hostname + SVUtility.StripTrailingSlash(web.ServerRelativeUrl) + "/" + SVUtility.GetDisplayForm(listContainer) + "?ID=" + siteItem.ID + rootFolderArgument;
                                            HTMLLinkDisplayUrl = SPEncode.UrlEncodeAsUrl(HTMLLinkDisplayUrl);
                                            HTMLLinkUrl = hostname + SVUtility.StripTrailingSlash(web.ServerRelativeUrl) + "/" + SVUtility.GetEditForm(listContainer) + "?ID=" +
                                                                    siteItem.ID + rootFolderArgument;
                                            HTMLLinkUrl = SPEncode.UrlEncodeAsUrl(HTMLLinkUrl);
                                        }
                                        // Both branches end here. The completion URL goes through
                                        // the assignment's getCompleteUrl and is wrapped in an
                                        // SVSTSNavigate call for the client.
                                        HTMLLinkNavigateScript = "SVSTSNavigate('" + assignment.getCompleteUrl(HTMLLinkCompletionUrl) + "')";
                                        if (logger.IsDebugEnabled)
                                        {
                                            logger.Debug("Display URL: {0}", HTMLApproveUrl);
                                            logger.Debug("Completion URL: {0}", HTMLLinkNavigateScript);
                                        }
                                        // Column values follow the order of the column setting, so
                                        // each value in the row's value array lines up with one
                                        // configured column.
                                        foreach (string columnName in columnNames)
                                        {
                                            if (logger.IsDebugEnabled)
                                            {
                                                logger.Debug("Considering column index '{0}'.", columnName);
                                            }
                                            string colValue = "";
                                            // The key joins the list ID and the column name. After
                                            // one failed read the same list and column give ""
                                            // without trying again, but only for this row, because
                                            // invalidLists is new for each row.
                                            string invalidCacheKey = listContainer.ID.ToString() + columnName;
                                            if (null == invalidLists[invalidCacheKey])
                                            {
                                                try
                                                {
                                                    logger.Info("About to get the item.");
                                                    object theColObj = siteItem[columnName];
                                                    logger.Info("Got the item.");
                                                    if (null != theColObj)
                                                    {
                                                        logger.Info("Item was non-null.");
                                                        // DateTime.MinValue is treated as an empty date and
                                                        // shown as an empty string instead of the minimum
                                                        // date.
                                                        if (theColObj is DateTime && DateTime.MinValue == (DateTime) theColObj)
                                                        {
                                                            logger.Info("Item was an empty date.");
                                                            colValue = "";
                                                        }
                                                        else if (columnName == "Approval Status")
                                                        {
                                                            logger.Info("Setting approval status.");
                                                            // The stored number is cast to
                                                            // SPModerationStatusType, so the column shows the
                                                            // enum member name instead of the raw number.
                                                            colValue = ((SPModerationStatusType) Convert.ToInt32(theColObj)).ToString();
                                                        }
                                                        else
                                                        {
                                                            logger.Info("Doing ToString() on object.");
                                                            colValue = theColObj.ToString();
                                                        }
                                                    }
                                                    if (null == colValue)
                                                    {
                                                        logger.Info("Value was null.  Setting to empty string.");
                                                        colValue = "";
                                                    }
                                                }
                                                catch (Exception e)
                                                {
                                                    logger.Info("Exception thrown.  Continuing.");
                                                    // Any failure reading a column gives an empty value
                                                    // and marks the list-and-column pair so it is
                                                    // skipped for the rest of this row.
                                                    invalidLists[invalidCacheKey] = 1;
                                                    colValue = "";
                                                }
                                            }
                                            if (logger.IsDebugEnabled)
                                            {
                                                logger.Debug("Value: {0}", colValue);
                                            }
                                            // Unlike GetColumnValues, this inline loop does not
                                            // pass values through SVUtility.StripId.
                                            valuesArr.Add(colValue);
                                        }
                                    }
                                }
                                finally
                                {
                                    // The site/web pair is released whether the row rendered,
                                    // failed or was skipped with continue.
                                    if (null != pathElements)
                                    {
                                        ((IDisposable) pathElements).Dispose();
                                    }
                                }
                                // Produces the JavaScript literal true or false, written unquoted
                                // into the entry call.
                                HTMLLinkProperties = showProperties.ToString().ToLower();
                                // The offset joins the web part ID and the running count. For
                                // example, the third row of a page in web part "wp1" gives
                                // "wp1_3", and that suffix names its taskEntry_, taskColumnValues_
                                // and taskDisplayEntry_ variables.
                                HTMLEntryOffset = webPartId + "_" + processedRows.ToString();
                                string entryName = "taskEntry_" + HTMLEntryOffset;
                                sb.Append("var ");
                                sb.Append(entryName);
                                // Builds the entry through a function on the parent window. The
                                // order of these arguments must match SVCreateTaskEntry's
                                // signature on the client, so adding or moving one here needs the
                                // same change there.
                                sb.Append(" = window.parent.SVCreateTaskEntry(\"");
                                sb.Append(SPEncode.ScriptEncode(HTMLEntryText));
                                sb.Append("\", \"");
                                sb.Append(SPEncode.ScriptEncode(theAjaxContext.GetCurrentUserName()));
                                sb.Append("\", \"");
                                sb.Append(HTMLStatus);
                                sb.Append("\", \"");
                                sb.Append(HTMLType);
                                sb.Append("\", \"");
                                sb.Append(SPEncode.ScriptEncode(HTMLProcessName));
                                sb.Append("\", ");
                                // The assignment ID and list item ID are numbers and go in
                                // unquoted, like HTMLLinkProperties. The other arguments are
                                // quoted strings.
                                sb.Append(HTMLAssignmentId);
                                sb.Append(", \"");
                                sb.Append(HTMLEntryOffset);
                                sb.Append("\", \"");
                                sb.Append(SPEncode.ScriptEncode(HTMLLinkContextUrl));
                                sb.Append("\", \"");
                                sb.Append(SPEncode.ScriptEncode(HTMLLinkListTitle));
                                sb.Append("\", \"");
                                sb.Append(SPEncode.ScriptEncode(HTMLLinkListID));
                                sb.Append("\", ");
                                sb.Append(HTMLLinkListItemID);
                                sb.Append(", \"");
                                sb.Append(SPEncode.ScriptEncode(HTMLLinkDisplayUrl));
                                sb.Append("\", \"");
                                sb.Append(SPEncode.ScriptEncode(HTMLLinkUrl));
                                sb.Append("\", \"");
                                sb.Append(SPEncode.ScriptEncode(HTMLLinkItemID));
                                sb.Append("\", \"");
                                sb.Append(SPEncode.ScriptEncode(HTMLLinkCompletionUrl));
                                sb.Append("\", \"");
                                sb.Append(SPEncode.ScriptEncode(HTMLLinkNavigateScript));
                                sb.Append("\", ");
                                sb.Append(HTMLLinkProperties);
                                sb.Append(");");
                                sb.AppendLine();
                                string blobArrayName = "taskColumnValues_" + HTMLEntryOffset;
                                sb.Append("var " + blobArrayName + " = new Array();");
                                // Each column value is pushed as a single-quoted, script-encoded
                                // string in configured column order.
                                foreach (string value in valuesArr)
                                {
                                    sb.Append(blobArrayName);
                                    sb.Append(".push('");
                                    sb.Append(SPEncode.ScriptEncode(value));
                                    sb.Append("');");
                                }
                                sb.AppendLine();
                                string displayEntryName = "taskDisplayEntry_" + HTMLEntryOffset;
                                sb.Append("var ");
                                sb.Append(displayEntryName);
                                // The display entry takes the entry object and the column-value
                                // array as its last two arguments, so both must be declared above
                                // it.
                                sb.Append(" = window.parent.SVCreateTaskEntryDisplay(\"");
                                sb.Append(SPEncode.ScriptEncode(HTMLDisplayName));
                                sb.Append("\", \"");
                                sb.Append(SPEncode.ScriptEncode(HTMLLinkWebID));
                                sb.Append("\", \"");
                                sb.Append(SPEncode.ScriptEncode(HTMLLinkWebUrl));
                                sb.Append("\", \"");
                                sb.Append(SPEncode.ScriptEncode(HTMLDuration));
                                sb.Append("\", \"");
                                sb.Append(SPEncode.ScriptEncode(HTMLDueDate));
                                sb.Append("\", \"");
                                sb.Append(SPEncode.ScriptEncode(HTMLTaskName));
                                sb.Append("\", \"");
                                sb.Append(SPEncode.ScriptEncode(HTMLRowClass));
                                sb.Append("\", \"");
                                sb.Append(HTMLEntryOffset);
                                sb.Append("\", \"");
                                sb.Append(SPEncode.ScriptEncode(HTMLApproveUrl));
                                sb.Append("\", \"");
                                sb.Append(SPEncode.ScriptEncode(HTMLTimeIcon));
                                sb.Append("\", \"");
                                sb.Append(SPEncode.ScriptEncode(HTMLTimeIconAlt));
                                sb.Append("\", ");
                                // The activity type and the quick approval flag are written
                                // unquoted, as a number and a boolean literal.
                                sb.Append(HTMLType);
                                sb.Append(", ");
                                sb.Append(HTMLQuickApprovalAvailable);
                                sb.Append(", ");
                                sb.Append(entryName);
                                sb.Append(", ");
                                sb.Append(blobArrayName);
                                sb.Append(");");
                                sb.AppendLine();
                                // Adds the display entry to the batch array that
                                // SVInsertTaskListEntriesDynamic receives below.
                                sb.Append("taskEntries_");
                                sb.Append(webPartId);
                                sb.Append(".push(");
                                sb.Append(displayEntryName);
                                sb.Append(");");
                                sb.AppendLine();

                                // Only fully rendered rows advance endItem. The rendered row is
                                // marked deleted so AcceptChanges removes it from the table.
                                endItem++;
                                row.Delete();
                            }
                            catch (Exception e)
                            {
                                logger.Warn("Exception thrown (continuing): {0}", e.ToString());
                                // A failed row is deleted too, so it is not retried, and its slot
                                // is given back so the page still fills to MaxDisplay.
                                row.Delete();
                                processedRows--;
                            }
                        }
                    });
                    // Removes all rows deleted during this batch, whether rendered, failed or
                    // skipped, so the count below is the number still waiting.
                    dataTable.AcceptChanges();
                    int changes = dataTable.Rows.Count;
                    // moreItems is true while rows remain after this batch. Rows skipped by the
                    // form template continue are deleted and do not count.
                    bool moreItems = !changes.Equals(0);
                    sb.AppendLine();
                    string taskListPageStatusVariable = "TaskListPageStatus_" + webPartId;
                    sb.Append("var " + taskListPageStatusVariable + " = {");
                    sb.Append("'blobEntryId':'" + theAjaxContext.BlobEntryId() + "',");
                    sb.Append("'moreItems':" + moreItems.ToString().ToLower() + ",");
                    // Example: on the first page 4 rendered rows give startItem 0 and endItem 3,
                    // written as 1 and 4. With nothing rendered, Math.Min(0, -1) + 1 gives 0 and
                    // endItem gives 0.
                    sb.Append("'startItem':" + (Math.Min(startItem, endItem) + 1).ToString() + ",");
                    sb.Append("'endItem':" + (endItem + 1).ToString());
                    sb.AppendLine("};");
                    // The client inserts the batch into the table element whose ID is
                    // TASK_LIST_TABLE_ROOT followed by the web part ID. It gets the web part's
                    // configuration object and the status object declared above.
                    sb.Append("window.parent.SVInsertTaskListEntriesDynamic(");
                    sb.Append("taskEntries_");
                    sb.Append(webPartId);
                    sb.Append(", '");
                    sb.Append(ZenteVex.Core.Constants.TASK_LIST_TABLE_ROOT);
                    sb.Append(webPartId);
                    sb.Append("', ");
                    // The count of entries before this batch, so the client knows where on the
                    // page this batch's rows begin.
                    sb.Append(origProcessedRows);
                    sb.Append(", ");
                    sb.Append("window.parent.TaskListConfiguration_" + webPartId);
                    sb.Append(", ");
                    sb.Append("TaskListPageStatus_" + webPartId);
                    sb.Append(");");
                    // While the page is not full, the script calls back into the parent window to
                    // request the next chunk at once. A full page stops the chain.
                    if (processedRows < MaxDisplay)
                    {
                        sb.AppendLine();
                        sb.Append("window.parent.SVDoCall_");
                        sb.Append(webPartId);
                        sb.Append("();");
                    }
                    else
                    {
                        // A full page resets the per-page count and moves startItem past the last
                        // shown row. For example, endItem 9 makes startItem 10, and the next
                        // page's status starts at 11.
                        startItem = endItem + 1;
                        processedRows = 0;
                    }
                    sb.AppendLine();
                    sb.AppendLine("</script>");
                }
                else if (StateType.Footer == state)
                {
                    // In Footer state no script is produced and the Delete directive is returned
                    // instead of SaveState.
                    directive = DirectiveType.Delete;
                }
                // Checked after any rendering, so the call that empties the table still returns
                // its script, and the following call takes the Footer branch.
                if (dataTable.Rows.Count.Equals(0))
                {
                    state = StateType.Footer;
                }
            }
            // The directive and the script text are returned together. The text is empty in the
            // Footer case.
            AjaxChunkHandlerResults result = new AjaxChunkHandlerResults(directive, sb.ToString());
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Return: {0}", result);
            }
            trace_logger.Exiting();
            return result;
        }       

        /// <summary>
        /// Gets the type of time icon to display, alternate text identifying its mean, duration text to display and the row to class to use.
        /// </summary>
        /// <param name="theConfiguration">configuration object</param>
        /// <param name="theAssignment">the assignment</param>
        /// <param name="svDT">the localization object</param>
        /// <param name="theTimeIcon">the time icon URL</param>
        /// <param name="theDuration">the duration display text</param>
        /// <param name="theRowClass">the row class to use</param>
        /// <param name="theTimeIconAlt">the alt text for the time icon</param>
        private void GetIconsAndLinks(IConfiguration theConfiguration, IAssignmentWrapper theAssignment, SVDateTime svDT, out string theTimeIcon,
            out string theTimeIconAlt, out string theDuration, 
            out string theRowClass)
        {
            // Icon, alt text and row class start from defaults. Only activity types 3 and 4 get
            // icons, and only with color warnings on does the style change; any other type keeps
            // an empty icon and alt text.
            trace_logger.Entering();
            if (timer_logger.IsDebugEnabled)
            {
                SVTimerManager.Start(MethodBase.GetCurrentMethod().DeclaringType.ToString() + "." + MethodBase.GetCurrentMethod().Name);
            }
            DateTime now = DateTime.Now;
            // The normal row class comes from configuration, with a built-in default, and is
            // replaced only by the overdue or warning styles below.
            theRowClass = theConfiguration.GetValue("AssignmentStyleNormal", "sv-task-list-normal");
            theTimeIcon = "";
            theTimeIconAlt = "";
            // Type 3 is logged as an Activity and uses the activity icon set; type 4 below uses
            // the approval set.
            if (3 == theAssignment.getActivityDefType())
            {
                logger.Info("Task type is Activity.");
                theTimeIcon = "/_layouts/images/zentevex_activity_normal.gif";
                theTimeIconAlt = rm.GetString("TaskListWebPart.ActivityNormal");
                if (showColorWarnings)
                {
                    // Overdue is checked before warning, so an assignment that is both shows the
                    // overdue class and icon.
                    if (theAssignment.isOverdue())
                    {
                        theRowClass = theConfiguration.GetValue("AssignmentStyleOverdue", "sv-task-list-overdue");
                        theTimeIcon = "/_layouts/images/zentevex_activity_warn.gif";
                        theTimeIconAlt = rm.GetString("TaskListWebPart.ActivityWarn");
                    }
                    else if (theAssignment.isWarning())
                    {
                        theRowClass = theConfiguration.GetValue("AssignmentStyleWarn", "sv-task-list-warn");
                        theTimeIcon = "/_layouts/images/zentevex_activity_due.gif";
                        theTimeIconAlt = rm.GetString("TaskListWebPart.ActivityDue");
                    }
                }
            }
            else if (4 == theAssignment.getActivityDefType())
            {
                // This branch mirrors the activity branch with approval icons and alt texts.
                // Without color warnings only the normal approval icon is set.
                logger.Info("Task type is Approval.");
                theTimeIcon = "/_layouts/images/zentevex_approval_normal.gif";
                theTimeIconAlt = rm.GetString("TaskListWebPart.ApprovalNormal");
                if (showColorWarnings)
                {
                    if (theAssignment.isOverdue())
                    {
                        theRowClass = theConfiguration.GetValue("AssignmentStyleOverdue", "sv-task-list-overdue");
                        theTimeIcon = "/_layouts/images/zentevex_approval_warn.gif";
                        theTimeIconAlt = rm.GetString("TaskListWebPart.ApprovalWarn");
                    }
                    else if (theAssignment.isWarning())
                    {
                        theRowClass = theConfiguration.GetValue("AssignmentStyleWarn", "sv-task-list-warn");
                        theTimeIcon = "/_layouts/images/zentevex_approval_due.gif";
                        theTimeIconAlt = rm.GetString("TaskListWebPart.ApprovalDue");
                    }
                }
            }
            // The duration is the time elapsed since the process was created, not since the task
            // was assigned. Both sides are in local time so the subtraction is consistent.
            DateTime processCreationDate = theAssignment.getProcessCreationDate().ToLocalTime();
            TimeSpan theTimeSpan = now.Subtract(processCreationDate);
            // Example: 1 day, 2 hours, 5 minutes and 9 seconds fills the with-days format with 1,
            // 2, "05", "09". Under a day, 2:05:09 fills the shorter format with 2, "05", "09".
            if (theTimeSpan.Days == 0)
            {
                theDuration = rm.GetString("WebPart.TimeSpanFormatWithoutDays");
                theDuration = String.Format(theDuration, theTimeSpan.Hours, theTimeSpan.Minutes.ToString("00"), theTimeSpan.Seconds.ToString("00"));
            }
            else
            {
                theDuration = rm.GetString("WebPart.TimeSpanFormatWithDays");
                theDuration = String.Format(theDuration, theTimeSpan.Days, theTimeSpan.Hours, theTimeSpan.Minutes.ToString("00"), theTimeSpan.Seconds.ToString("00"));
            }
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Time Icon: {0}", theTimeIcon);
                logger.Debug("Time Icon Alt: {0}", theTimeIconAlt);
                logger.Debug("Duration: {0}", theDuration);
                logger.Debug("Row Class: {0}", theRowClass);
            }
            if (timer_logger.IsDebugEnabled)
            {
                SVTimerManager.Stop();
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Get the value of the requested fields.
        /// </summary>
        /// <param name="theListItem">The list item to retrieve the column values from.</param>
        /// <param name="theColumnIndexes">The column indexes to retrieve.</param>
        /// <param name="invalidLists">Caches the lists and item columns that cannot be validly accessed.</param>
        /// <returns>the column values</returns>
        private ArrayList GetColumnValues(SPListItem theListItem, string[] theColumnIndexes, Hashtable invalidLists)
        {
            // Returns one string per requested column, in the same order, with "" for null,
            // empty-date or unreadable values. Non-empty values go through StripId, and
            // invalidLists is shared with the caller, so failures are remembered across calls that
            // pass the same table.
            ArrayList result = new ArrayList();
            foreach (string columnIndex in theColumnIndexes)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Considering column index '{0}'.", columnIndex);
                }
                string colValue = "";
                // Example: list ID "abc" and column "Priority" give the key "abcPriority". Once a
                // read of that pair fails, later items of the same list skip it.
                string invalidCacheKey = theListItem.ParentList.ID.ToString() + columnIndex;
                if (null == invalidLists[invalidCacheKey])
                {
                    try
                    {
                        logger.Info("About to get the item.");
                        object theColObj = theListItem[columnIndex];
                        logger.Info("Got the item.");
                        if (null != theColObj)
                        {
                            logger.Info("Item was non-null.");
                            if (theColObj is DateTime && DateTime.MinValue == (DateTime) theColObj)
                            {
                                logger.Info("Item was an empty date.");
                                colValue = "";
                            }
                            else if (columnIndex == "Approval Status")
                            {
                                logger.Info("Setting approval status.");
                                colValue = ((SPModerationStatusType)Convert.ToInt32(theColObj)).ToString();
                            }
                            else
                            {
                                logger.Info("Doing ToString() on object.");
                                colValue = theColObj.ToString();
                            }
                        }
                        if (null == colValue)
                        {
                            logger.Info("Value was null.  Setting to empty string.");
                            colValue = "";
                        }
                        else
                        {
                            // Only the values from a successful read go through StripId. The
                            // empty-string defaults do not.
                            colValue = SVUtility.StripId(colValue);
                        }
                    }
                    catch(Exception e)
                    {
                        logger.Info("Exception thrown.  Continuing.");
                        // The failure is remembered by storing 1 under the key; only whether the
                        // key is present is checked later.
                        invalidLists[invalidCacheKey] = 1;
                        colValue = "";
                    }
                }
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Value: {0}", colValue);
                }
                result.Add(colValue);
            }
            return result;
        }

        /// <summary>
        /// Returns the effective hostname corresponding to the given parameters.
        /// </summary>
        /// <param name="theSiteGuid">site GUID</param>
        /// <param name="theWebGuid">web GUID</param>
        /// <param name="h">A hash table to cache preferred hostnames.</param>
        /// <returns>preferred hostname to use</returns>
        private string GetPreferredHostname(string theSiteGuid, string theWebGuid, Hashtable h)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Site GUID: {0}", theSiteGuid);
                logger.Debug("Web GUID: {0}", theWebGuid);
                logger.Debug("Hashtable: {0}", LogUtility.GetString(h));
            }
            // The cache is keyed by web GUID alone. The site GUID is only used to build the
            // configuration context when nothing is cached yet.
            string result = (string)h[theWebGuid];
            if(result == null)
            {
                logger.Info("BRANCH: Cache item is null.");
                // The global configuration is read for the assignment's own site and web, not for
                // the web of the current request.
                SVConfigurationContext configurationContext = new SVConfigurationContext(new Guid(theSiteGuid), new Guid(theWebGuid));
                IGlobalConfiguration globalConfiguration = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(configurationContext);
                // The configured preferred host name is used only when this switch is affirmative.
                // An empty configured value falls through to the fallbacks below.
                bool usePreferredHostnameForUrlComposition = SVUtility.IsAffirmative(globalConfiguration.GetValue("UsePreferredHostnameForUrlComposition", "false"));
                if (usePreferredHostnameForUrlComposition)
                {
                    logger.Info("BRANCH: UsePreferredHostnameForUrlComposition is true.");
                    result = globalConfiguration.GetValue("PreferredHostname", "");
                }
                if (null == result || result.Length == 0)
                {
                    logger.Info("BRANCH: Return is null.  About to get URL from the Web request context.");
                    // First fallback: the URL of the web in the current HTTP request, when there
                    // is a request and a context web.
                    if ((null != HttpContext.Current) && (null != SPControl.GetContextWeb(HttpContext.Current)))
                    {
                        logger.Info("BRANCH: Web context is not null.  About to get URL from the Web request context.");
                        result = SPControl.GetContextWeb(HttpContext.Current).Url;
                    }
                    if (null == result || result.Length == 0)
                    {
                        logger.Info("BRANCH: Return is null.  About to get URL from configuration context.");
                        // Last fallback: the URL held by the configuration context built from the
                        // site and web GUIDs.
                        result = configurationContext.Url;
                    }
                }
                // Whichever URL was chosen is reduced by SVUtility.GetHostName, and that result is
                // both cached and returned.
                result = SVUtility.GetHostName(result);
                // The reduced value is cached, so a later call for the same web in the same table
                // returns it without reading the configuration again.
                h[theWebGuid] = result;
            }
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Return: {0}", result);
            }
            trace_logger.Exiting();
            return result;
        }

        #endregion Methods
    }
}

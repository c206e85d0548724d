/*
 * Shows a SharePoint web part grid of workflow processes that have active or blocked assignments,
 * with optional expandable child processes. Page_Init reads display options from request
 * parameters, loads colour-warning settings, sets the paging mode and adds the custom list-item
 * columns. Page_Load restores the search text and sort from a per-user cookie on first load, and
 * Page_LoadComplete calls LoadData only when some handler has set ReloadData. LoadData builds SQL
 * with GetSQL and passes the filled DataTable through SVUtility filtering, custom column loading,
 * DetailView trimming, assignee name lookup and duplicate folding before binding. Row events then
 * render links, icons, times and CSS classes; Page_Unload disposes the SiteWebPairs that GetSPWeb
 * opened.
 */
namespace ZenteVex.SharePoint.WebPart
{
    using System;
    using System.Web;
    using System.Web.UI;
    using System.Reflection;
    using System.Web.UI.WebControls;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Utilities;
    using System.Collections;
    using System.Data.SqlClient;
    using System.Data;
    using ZenteVex.Core;
    using ZenteVex.SVCore;
    using System.Web.UI.WebControls.WebParts;
    using ZenteVex.WorkFlow;
    using ZenteVex.Model;
    using ZenteVex.SharePoint.Impl;
    using ZenteVex.SharePoint.Page;
    using System.Collections.Generic;
    using Microsoft.SharePoint.WebControls;

    public class ProcessListWidget : WorkflowPageBase
    {
        /// <summary>
        /// Both loggers are named after the declaring type; trace_logger adds a "Trace." prefix and
        /// receives the Entering/Exiting calls that bracket most methods, while logger gets the
        /// Info, Debug and Error messages.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        protected int height = 400;

        /// <summary>
        /// Cache from web GUID text to host name, filled by GetPreferredHostname. It lives on the
        /// control instance, so entries last only for the current request.
        /// </summary>
        private Hashtable theWebGuidToHostname = new Hashtable();

        /// <summary>
        /// These keys serve both as ViewState names and as sub-keys inside the one per-user cookie
        /// written by SetAllCookies. PROCESSLIST_SORTCOLUMN is what RenderTableHeader compares
        /// against each header's sort expression to decide where the sort arrow goes.
        /// </summary>
        public static string PROCESSLIST_FILTER = "ProcessList_Filter";
        public static string PROCESSLIST_SORTDIRECTION = "ProcessList_SortDirection";
        public static string PROCESSLIST_SORTEXPRESSION = "ProcessList_SortExpression";
        public static string PROCESSLIST_COLSORTEXPRESSION = "ProcessList_ColSortExpression";
        public static string PROCESSLIST_SORTCOLUMN = "ProcessList_SortColumn";
        /// <summary>
        /// Column used to detect several rows for the same process; the queries return it under the
        /// alias ProcessId.
        /// </summary>
        private const string PROCESSID_COLUMN = "ProcessID";

        /// <summary>
        /// Prepended to every custom column key in AddSharePointColumns, so those DataTable columns
        /// and sort expressions can be told apart from SQL columns. LoadSharePointRows and
        /// RenderSharePointRow strip it again before reading the list item; for example "Status"
        /// becomes "CUS_Status" and is read back as field "Status".
        /// </summary>
        public string CustomColumnPrefix = "CUS_";

        /// <summary>
        /// These controls are looked up with Page.FindControl in Page_Init; a control that is not
        /// found leaves its field null.
        /// </summary>
        protected GridView GridView1;
        protected Panel SVWidgetPanel;
        protected Label LabelExpireNotice;
        protected Panel PanelFooter;
        protected Panel PanelFilter;
        protected TextBox TextBoxFilter;
        protected Label LabelFilterMessage;

        /// <summary>
        /// The option fields below are set only in Page_Init from request parameters; see that
        /// method for the parameter codes and their defaults.
        /// </summary>
        private int _pageSize;
        private string _columns;
        private bool _columns_sortable;
        private string _filter;
        private bool _showColorWarnings;
        private bool _showSites;
        private bool _siteScope_AllSites;
        private bool _showDueDate;
        private string _dueDateFormat;
        private bool _showProcessTime;
        private bool _showTaskName;
        private bool _showAssignee;
        private bool _showSearch;
        private bool _validateSharePointItems;
        private string _overFlowBehavior;
        private int _gridHeight;
        private string _webpart_ID;
        private bool _showHierarchy;
        protected SPWeb theWeb = null;
        /// <summary>
        /// Maps the current Windows identity name plus a web GUID to an SPWeb opened by GetSPWeb.
        /// The owning SiteWebPair goes into theSiteWebPairs and is disposed in Page_Unload, so
        /// cached webs must not be used after unload.
        /// </summary>
        private Hashtable SPWebCache;
        private ArrayList theSiteWebPairs = new ArrayList();
        /// <summary>
        /// Prefixed field keys, one per custom column, built by AddSharePointColumns. They serve as
        /// DataTable column names in LoadSharePointRows, as label IDs in RenderSharePointRow and as
        /// sort expressions; each AddSharePointColumns call replaces the array.
        /// </summary>
        private string[] theColumnIndexes;
        private SVConfigurationContext theConfigurationContext;
        private IConfiguration theConfiguration;
        /// <summary>
        /// Read from configuration in Page_Init (default 7 with units "days"); isWarning turns the
        /// pair into hours.
        /// </summary>
        private int theColorWarningThreshold;
        private string theColorWarningThresholdUnits;
        /// <summary>
        /// Holds the rows removed from the bound table because an earlier row had the same process
        /// ID. RenderTableRow appends their activity and assignee to the surviving row; it stays
        /// null when no duplicates were found.
        /// </summary>
        private DataTable DuplicateRowsTable;
        /// <summary>
        /// Set by first load, sorting, paging, filter clicks and every SetViewState call;
        /// Page_LoadComplete queries and binds only when it is true, so a postback that changes
        /// nothing keeps the grid from ViewState.
        /// </summary>
        private bool ReloadData;


        /// <summary>
        /// Runs on every request, before ViewState is restored, so it rebuilds what must exist each
        /// time: control references, options, configuration, paging mode and the dynamic custom
        /// columns. The dynamic columns must be added on every request so the GridView can rebuild
        /// them on postback.
        /// </summary>
        protected void Page_Init(object sender, EventArgs e)
        {
            ReloadData = false;
            GridView1 = (GridView)Page.FindControl("GridView1");
            TextBoxFilter = (TextBox)Page.FindControl("TextBoxFilter");
            SVWidgetPanel = (Panel)Page.FindControl("SVWidgetPanel");
            PanelFooter = (Panel)Page.FindControl("PanelFooter");
            PanelFilter = (Panel)Page.FindControl("PanelFilter");
            LabelExpireNotice = (Label)Page.FindControl("LabelExpireNotice");
            LabelFilterMessage = (Label)Page.FindControl("LabelFilterMessage");
            SPWebCache = new Hashtable();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("QueryString: {0}", Request.QueryString);
            }

            // Request parameters use short codes. Booleans go through GetQueryStringBool and
            // numbers through GetQueryStringInt, so a missing or unparsable value falls back to
            // the default shown in each call.
            _columns = GetQueryString("co");
            _columns_sortable = GetQueryStringBool("cs", false);
            _validateSharePointItems = GetQueryStringBool("vl", false);
            _siteScope_AllSites = GetQueryStringBool("sp", true);
            _showSites = GetQueryStringBool("c3", true);
            _showProcessTime = GetQueryStringBool("c4", true);
            _showDueDate = GetQueryStringBool("c5", true);
            _showTaskName = GetQueryStringBool("c6", true);
            _showAssignee = GetQueryStringBool("c7", true);
            _showSearch = GetQueryStringBool("ss", true);
            _showColorWarnings = GetQueryStringBool("sc", true);
            _showHierarchy = GetQueryStringBool("sh", false);
            // The page size is clamped to at least 1; "ps=0" or "ps=-3" gives 1, and a non-numeric
            // value gives the default 5.
            _pageSize = Math.Max(GetQueryStringInt("ps", 5), 1);
            _gridHeight = GetQueryStringInt("gh", 200);
            // An absent "ob" gives the PreviousAndNext name. The value is later compared by exact
            // string equality, so an unknown or empty value matches none of the branches below and
            // leaves the grid's paging as declared in markup.
            _overFlowBehavior = GetQueryString("ob", ZenteVex.View.OverflowBehaviorType.PreviousAndNext.ToString());
            _dueDateFormat = GetQueryString("df");
            _filter = GetQueryString("ft");
            _webpart_ID = GetQueryString("wp");

            // The configuration context is keyed by the context web's URL; the factory is resolved
            // through InstanceFactory rather than constructed here.
            theWeb = SPControl.GetContextWeb(this.Context);
            theConfigurationContext = new SVConfigurationContext(theWeb.Url);
            IConfigurationFactory configurationFactory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
            theConfiguration = configurationFactory.GetConfiguration(theConfigurationContext);
            // Convert.ToInt32 throws on a non-numeric configured value, which makes Page_Init
            // fail.
            theColorWarningThreshold = Convert.ToInt32(theConfiguration.GetValue("ColorWarningThreshold", "7"));
            theColorWarningThresholdUnits = theConfiguration.GetValue("ColorWarningThresholdUnits", "days");

            if (logger.IsDebugEnabled)
            {
                logger.Debug("ColorWarningThreshold: {0}", theColorWarningThreshold);
                logger.Debug("ColorWarningThresholdUnits: {0}", theColorWarningThresholdUnits);
            }

            GridView1.Width = new Unit(100, UnitType.Percentage);

            // AllPages uses a numeric pager of _pageSize rows. DetailView turns paging off and
            // lets LoadData trim to _pageSize rows and toggle the footer. PreviousAndNext uses a
            // next/previous pager that GridView1_RowCreated labels with the item range. Scrolling
            // turns paging off and gives the panel a fixed height with a vertical scrollbar.
            if (_overFlowBehavior.Equals(ZenteVex.View.OverflowBehaviorType.AllPages.ToString()))
            {
                GridView1.AllowPaging = true;
                GridView1.PageSize = _pageSize;
                GridView1.PagerSettings.Mode = PagerButtons.Numeric;
            }
            else if (_overFlowBehavior.Equals(ZenteVex.View.OverflowBehaviorType.DetailView.ToString()))
            {
                GridView1.AllowPaging = false;
                PanelFooter.Visible = true;
            }
            else if (_overFlowBehavior.Equals(ZenteVex.View.OverflowBehaviorType.PreviousAndNext.ToString()))
            {
                GridView1.AllowPaging = true;
                GridView1.PageSize = _pageSize;
                GridView1.PagerStyle.HorizontalAlign = HorizontalAlign.Right;
                GridView1.PagerSettings.Mode = PagerButtons.NextPrevious;
            }
            else if (_overFlowBehavior.Equals(ZenteVex.View.OverflowBehaviorType.Scrolling.ToString()))
            {
                GridView1.AllowPaging = false;
                GridView1.Width = new Unit(98, UnitType.Percentage);

                // A "gh" of 0 or less leaves the panel height unset, so the grid grows with its
                // rows.
                if (_gridHeight > 0)
                {
                    SVWidgetPanel.Height = new Unit(_gridHeight, UnitType.Pixel);
                    SVWidgetPanel.ScrollBars = ScrollBars.Vertical;
                }
            }

            // Custom columns are appended after the declared ones, so the fixed cell indexes used
            // by GridView1_RowCreated still point at the declared columns.
            AddSharePointColumns(GridView1);
            trace_logger.Exiting();
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            trace_logger.Entering();

            string eventSourceId = Request.Form[postEventSourceID];

            // On the first GET the grid must be loaded and the saved filter and sort restored from
            // the cookie; GetAllCookies goes through SetViewState, which also sets ReloadData.
            // Postbacks rely on ViewState and the event handlers instead.
            if (!Page.IsPostBack)
            {
                ReloadData = true;
                LabelExpireNotice.Text = SVLicenseManager.GetInstance().Results.Message;
                GetAllCookies();
            }

            // The search panel and its message follow the "ss" option on every request; the
            // message text is cleared when search is hidden because GetSQL still writes it.
            PanelFilter.Visible = _showSearch;
            LabelFilterMessage.Visible = _showSearch;

            if (!_showSearch)
            {
                LabelFilterMessage.Text = "";
            }

            // Private cacheability keeps this per-user result out of shared caches.
            Response.Cache.SetCacheability(HttpCacheability.Private);
            trace_logger.Exiting();
        }

        protected void Page_LoadComplete(object sender, EventArgs e)
        {
            if (ReloadData)
            {
                LoadData();
            }
        }

        /// <summary>
        /// Disposes every SiteWebPair opened by GetSPWeb during this request and empties the list.
        /// SPWebCache still points at those webs until Page_Init creates a new one on the next
        /// request.
        /// </summary>
        protected void Page_Unload(object sender, EventArgs e)
        {
            foreach (SiteWebPair thePair in theSiteWebPairs)
            {
                thePair.Dispose();
            }
            theSiteWebPairs.Clear();
        }

        /// <summary>
        /// Cells 3 to 7 are the fixed positions of the site, process time, due date, task name and
        /// assignee columns in GridView1. Header and data cells are hidden together so the columns
        /// stay aligned; gvChildren_RowCreated uses 2 to 6 for the child grid.
        /// </summary>
        protected void GridView1_RowCreated(object sender, GridViewRowEventArgs e)
        {
            trace_logger.Entering();
            if (e.Row.RowType == DataControlRowType.DataRow || e.Row.RowType == DataControlRowType.Header)
            {
                e.Row.Cells[3].Visible = _showSites;
                e.Row.Cells[4].Visible = _showProcessTime;
                e.Row.Cells[5].Visible = _showDueDate;
                e.Row.Cells[6].Visible = _showTaskName;
                e.Row.Cells[7].Visible = _showAssignee;
            }
            else if (e.Row.RowType == DataControlRowType.Pager)
            {
                // For the next/previous pager a cell reading "(Items start to end)" is inserted
                // before the pager buttons. With PageIndex 2, PageSize 5 and 3 rows on the page,
                // start = 2*5+1 = 11 and end = 11+3-1 = 13.
                if (GridView1.PagerSettings.Mode == PagerButtons.NextPrevious)
                {
                    logger.Info("NextPrevious.");
                    int start = GridView1.PageIndex * GridView1.PageSize + 1;
                    int end = start + GridView1.Rows.Count - 1;

                    Literal lit = new Literal();
                    lit.Text = "(Items " + start + " to " + end + ")";
                    TableCell litCell = new TableCell();
                    litCell.Controls.Add(lit);

                    // The cast expects the pager cell's first control to hold a table whose first
                    // child is the pager's TableRow.
                    TableRow tableRow = (TableRow)e.Row.Cells[0].Controls[0].Controls[0];
                    tableRow.Controls.AddAt(0, litCell);
                    tableRow.Style.Add("vertical-align", "middle");
                }
            }
            trace_logger.Exiting();
        }

        protected void GridView1_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            trace_logger.Entering();
            // Header rows go to RenderTableHeader. Every other row type, including pager and
            // footer, goes to RenderTableRow, which checks its FindControl results and DataItem
            // for null.
            if (e.Row.RowType.ToString().Equals("Header"))
            {
                RenderTableHeader(e);
            }
            else
            {
                RenderTableRow(e);
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// The direction flips to descending only when the same expression is clicked again while
        /// it is ascending. A new column, or a click while descending, gives ascending; clicking
        /// DueDate three times gives Asc, Desc, Asc.
        /// </summary>
        protected void GridView1_Sorting(object sender, GridViewSortEventArgs e)
        {
            trace_logger.Entering();
            string sortDirection = SortDirectionType.Ascending.ToString();
            string sortExpressionTemp = GetViewState(PROCESSLIST_SORTEXPRESSION);

            if (sortExpressionTemp != null
                && sortExpressionTemp == e.SortExpression
                && GetViewState(PROCESSLIST_SORTDIRECTION) == sortDirection)
            {
                sortDirection = SortDirectionType.Descending.ToString();
            }

            // Expression and column both get e.SortExpression; each SetViewState call sets
            // ReloadData, so the new order is queried in Page_LoadComplete.
            SetViewState(PROCESSLIST_SORTDIRECTION, sortDirection);
            SetViewState(PROCESSLIST_SORTEXPRESSION, e.SortExpression);
            SetViewState(PROCESSLIST_SORTCOLUMN, e.SortExpression);

            ReloadData = true;
            trace_logger.Exiting();
        }

        protected void GridView1_PageIndexChanging(object sender, GridViewPageEventArgs e)
        {
            trace_logger.Entering();
            // The grid is bound from a DataTable rather than a data source control, so it does not
            // change page by itself; the handler sets the index and asks for a reload.
            GridView1.PageIndex = e.NewPageIndex;
            ReloadData = true;
            trace_logger.Exiting();
        }

        protected void ImageButtonFilter_Click(object sender, ImageClickEventArgs e)
        {
            trace_logger.Entering();
            // Applying the filter reloads only when the box has text. The text reaches the query
            // through @Filter and the clause built in GetSQL, and SetAllCookies saves it.
            ReloadData = !String.IsNullOrEmpty(TextBoxFilter.Text);
            trace_logger.Exiting();
        }

        protected void ImageButtonCancelFilter_Click(object sender, ImageClickEventArgs e)
        {
            trace_logger.Entering();
            // A reload is needed only if there was text to clear. The box is emptied before
            // Page_LoadComplete runs, so GetSQL then builds no filter clause and shows the "all
            // items" message.
            ReloadData = !String.IsNullOrEmpty(TextBoxFilter.Text);
            TextBoxFilter.Text = "";
            trace_logger.Exiting();
        }

        /// <summary>
        /// Uses the button's CommandArgument ("Show" or "Hide") as the row's expand state and swaps
        /// the plus/minus image. Showing reads the parent ID from the row's hidden field, adds the
        /// custom columns to the child grid and binds it with BindChildren. Hiding only hides the
        /// panel and does not touch the child grid's data.
        /// </summary>
        protected void imgExpandParent_Click(object sender, ImageClickEventArgs e)
        {
            trace_logger.Entering();
            ImageButton imgBtn = (sender as ImageButton);
            GridViewRow parentRow = (imgBtn.NamingContainer as GridViewRow);

            if (imgBtn.CommandArgument == "Show")
            {
                Control childProcessPnl = parentRow.FindControl("pnlChildProcesses");
                childProcessPnl.Visible = true;
                imgBtn.CommandArgument = "Hide";
                imgBtn.ImageUrl = "/_layouts/images/minus.gif";

                HiddenField parentPID = (HiddenField)parentRow.FindControl("ParentProcessId");

                // The hidden value is parsed as an int and widened to long; text outside the int
                // range throws OverflowException.
                long pPID = Convert.ToInt32(parentPID.Value);
                logger.Warn("Show child processes of: " + pPID);

                GridView gvChild = (parentRow.FindControl("gvChildren") as GridView);
                // This call also rebuilds theColumnIndexes, which LoadSharePointRows and
                // RenderSharePointRow read while BindChildren runs.
                AddSharePointColumns(gvChild);

                gvChild.Width = new Unit(100, UnitType.Percentage);

                BindChildren(pPID, gvChild);
            }
            else
            {
                Control childProcessPnl = parentRow.FindControl("pnlChildProcesses");
                childProcessPnl.Visible = false;
                imgBtn.CommandArgument = "Show";
                imgBtn.ImageUrl = "/_layouts/images/plus.gif";
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Runs the same pipeline as LoadData, but with GetChildSQL limited to one parent's
        /// processes. The impersonation here uses using blocks rather than
        /// RunWithElevatedPrivileges, an empty assignee is never turned into an error marker, and
        /// no cookies are written. theMaxRows sets no row limit on the filter call.
        /// </summary>
        private void BindChildren(long ParentProcessID, GridView gvChildren)
        {
            int theMaxRows = Int32.MaxValue;

            trace_logger.Entering();
            DataTable dt = new DataTable();

            using (ContextWrapper cwa = SVUtility.GetContextWrapper(theConfigurationContext))
            {
                WFContext ctxa = cwa.GetContext();
                SPUser theUser = theWeb.CurrentUser;
                string theCurrentLoginName = theUser.LoginName;
                // manageLists decides whether GetChildSQL adds the "Originator = @Actor"
                // restriction, and it is also passed to the permission filtering call.
                bool manageLists = SVUtility.HasManageListsRights(theCurrentLoginName, theWeb.Site.ID, theWeb.ID);

                string sql = GetChildSQL(ParentProcessID, manageLists);

                ////////////////////////
                // Load the data rows
                /////////////////////
                using (ISVCoreImpersonator coreImpersonator = SVCoreUtility.GetDatabaseImpersonator(GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration()))
                {
                    // The connection comes from the workflow context and is closed with
                    // ctxa.closeConnection only after filtering, because GetFilteredDataRows also
                    // receives that context.
                    SqlConnection cona = ctxa.getConn();
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("sql: {0}", sql);
                    }

                    SqlDataAdapter da = new SqlDataAdapter(sql, cona);
                    // All three parameters are always added, whether or not the built SQL text
                    // refers to them.
                    AddSqlParameters(da.SelectCommand, theCurrentLoginName);
                    da.Fill(dt);
                    da.Dispose();
                }

                ////////////////////////
                // Filter the rows based on permissions.
                /////////////////////
                using (ISVCoreImpersonator sharePointImpersonator = SVCoreUtility.GetSharePointImpersonator())
                {
                    SVUtility.GetPermissionFilteredRows(dt, theCurrentLoginName, theWeb.Site.ID.ToString(), theWeb.ID.ToString(), manageLists);

                    // _filter is the "ft" request parameter, not the search box. GetQueryString
                    // returns an empty string when it is absent, so only the length check actually
                    // skips the call.
                    if (_filter != null)
                    {
                        int len = _filter.Length;
                        if (!len.Equals(0))
                        {
                            SVUtility.GetFilteredDataRows(ctxa, dt, _filter, theUser, theMaxRows);
                        }
                    }
                }

                ctxa.closeConnection();
            }

            ////////////////////////
            // Filter datarows that cannot be resolved.
            /////////////////////
            if (_validateSharePointItems)
            {
                using (ISVCoreImpersonator sharePointImpersonator = SVCoreUtility.GetSharePointImpersonator())
                {
                    Hashtable h1 = new Hashtable();
                    Hashtable h2 = new Hashtable();
                    Hashtable h3 = new Hashtable();
                    Hashtable h4 = new Hashtable();

                    SVUtility.GetValidDataRows(dt, h1, h2, h3, theMaxRows, h4);
                }

                // AcceptChanges commits any pending row changes left by the validation call, so
                // deleted rows leave the collection and no filled row keeps an Added state.
                dt.AcceptChanges();
            }

            // _columns comes from GetQueryString, which returns an empty string rather than null
            // when "co" is missing.
            if (_columns.Trim() != String.Empty)
            {
                using (ISVCoreImpersonator sharePointImpersonator = SVCoreUtility.GetSharePointImpersonator())
                {
                    LoadSharePointRows(dt);
                }

                // GetChildSQL adds no ORDER BY for a custom column, so that sort is applied to the
                // DefaultView once the values are loaded. It needs sortable columns and an
                // existing DataTable column, and it uses the stored expression followed by the
                // GetSqlSortDirection result.
                if (_columns_sortable == true && IsSharePointColumn(GetViewState(PROCESSLIST_SORTEXPRESSION)))
                {
                    logger.Info("About to apply Sort on SharePoint column.");

                    if (dt.Columns.Contains(GetViewState(PROCESSLIST_SORTEXPRESSION)))
                    {
                        dt.DefaultView.Sort = GetViewState(PROCESSLIST_SORTEXPRESSION) + " " + SVUtility.GetSqlSortDirection(GetViewState(PROCESSLIST_SORTDIRECTION));
                    }
                }
            }

            // DetailView shows at most _pageSize rows. When sorting by a custom column,
            // GetTopDataRows first copies the first _pageSize+1 rows in view order into a new
            // table, so the sorted order becomes the physical order before rows are cut from the
            // end.
            if (_overFlowBehavior.Equals(ZenteVex.View.OverflowBehaviorType.DetailView.ToString()))
            {
                if (IsSharePointColumn(GetViewState(PROCESSLIST_SORTEXPRESSION)))
                {
                    dt = GetTopDataRows(dt.DefaultView, _pageSize + 1);
                }

                if (dt != null && dt.Rows.Count > _pageSize)
                {
                    // Rows are deleted from the physical end until _pageSize remain, and the
                    // footer shows that more existed. With _pageSize 5 and 8 rows, 3 are deleted
                    // and the footer is shown; with 5 rows nothing is deleted and the footer is
                    // hidden.
                    int rowCountToDelete = dt.Rows.Count - _pageSize;
                    for (int i = 0; i < rowCountToDelete; i++)
                    {
                        dt.Rows[dt.Rows.Count - 1].Delete();
                        dt.AcceptChanges();
                    }

                    PanelFooter.Visible = true;
                }
                else
                {
                    PanelFooter.Visible = false;
                }
            }

            // A non-empty actor login is looked up in the context web's user collection and
            // replaced by the display name when found; otherwise the login stays as it is.
            if (_showAssignee)
            {
                SPWeb web = SPControl.GetContextWeb(this.Context);
                SVUserCollection theUserCollection = SVUtility.GetUserCollection(web);

                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    DataRow theDataRow = dt.Rows[i];
                    string oldActor = (string)theDataRow["AssignmentActor"];
                    string newActor = oldActor;

                    if (newActor.Length.Equals(0))
                    {
                        // Leave the actor empty if it's role.
                    }
                    else
                    {
                        ISVUser theUser = theUserCollection.GetByUserName(oldActor);
                        if (theUser != null)
                        {
                            newActor = theUser.Name;
                        }
                    }

                    dt.Rows[i]["AssignmentActor"] = newActor;
                }
            }

            DataView dv = dt.DefaultView;

            // An empty result gets one blank row so the grid still renders its header. That row
            // has RowState Added, and filled rows are Unchanged, so RenderTableRow can find it and
            // hide it.
            if (dt.Rows.Count == 0)
            {
                dv.Table.Rows.InsertAt(dv.Table.NewRow(), 0);
            }
            else
            {
                logger.Info("About to filter distinct rows.");
                // ToTable with distinct=true returns one row per process ID. The counts differ
                // when one process has several active or blocked assignments, because the join
                // returns a row for each of them.
                DataTable dtDistincts = dv.ToTable(true, new string[] { PROCESSID_COLUMN });

                if (dt.Rows.Count != dtDistincts.Rows.Count)
                {
                    logger.Info("Duplicate records found.");

                    // For processes 10, 10, 11, 12 in table order, the second row of process 10 is
                    // copied into DuplicateRowsTable and marked for removal, and the first
                    // occurrence stays in the grid.
                    ArrayList firstRows = new ArrayList();
                    ArrayList rowsToDelete = new ArrayList();

                    DuplicateRowsTable = dt.Clone();

                    foreach (DataRow rowForDeletion in dt.Rows)
                    {
                        if (firstRows.Contains(rowForDeletion[PROCESSID_COLUMN]))
                        {
                            DuplicateRowsTable.ImportRow(rowForDeletion);
                            rowsToDelete.Add(rowForDeletion);
                        }
                        else
                        {
                            firstRows.Add(rowForDeletion[PROCESSID_COLUMN]);
                        }
                    }

                    logger.Info("About to remove duplicate records.");
                    // Rows are removed only after the scan, because removing them while
                    // enumerating dt.Rows would invalidate the enumerator.
                    foreach (DataRow unionRow in rowsToDelete)
                    {
                        dt.Rows.Remove(unionRow);
                    }
                }
            }

            // Each child grid is bound on its own; its paging is handled by
            // OnChildGrid_PageIndexChanging, which re-runs this method.
            gvChildren.DataSource = dt;
            gvChildren.DataBind();
            trace_logger.Exiting();
        }

        /// <summary>
        /// The child grid has one leading column fewer than GridView1, so the same five optional
        /// columns sit at cells 2 to 6.
        /// </summary>
        protected void gvChildren_RowCreated(object sender, GridViewRowEventArgs e)
        {
            trace_logger.Entering();
            if (e.Row.RowType == DataControlRowType.DataRow || e.Row.RowType == DataControlRowType.Header)
            {
                e.Row.Cells[2].Visible = _showSites;
                e.Row.Cells[3].Visible = _showProcessTime;
                e.Row.Cells[4].Visible = _showDueDate;
                e.Row.Cells[5].Visible = _showTaskName;
                e.Row.Cells[6].Visible = _showAssignee;
            }

            trace_logger.Exiting();
        }


        protected void gvChildren_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            trace_logger.Entering();
            if (e.Row.RowType.ToString().Equals("Header"))
            {
                RenderTableHeader(e);
            }
            else
            {
                RenderTableRow(e);
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Finds the parent's hidden ProcessId through the child grid's Parent, then re-runs the
        /// whole child query for the new page. theColumnIndexes is used as rebuilt from the same
        /// "co" value in Page_Init.
        /// </summary>
        protected void OnChildGrid_PageIndexChanging(object sender, GridViewPageEventArgs e)
        {
            GridView gvChildren = (sender as GridView);

            logger.Debug("Page Index changing for child process grid");
            gvChildren.PageIndex = e.NewPageIndex;

            HiddenField parentPID = (HiddenField)gvChildren.Parent.FindControl("ParentProcessId");

            long pPID = Convert.ToInt32(parentPID.Value);
            BindChildren(pPID, gvChildren);
        }

        /// <summary>
        /// The order of steps matters. The rows are loaded under the database impersonator,
        /// filtered by permissions and "ft" under elevated privileges, then optionally validated.
        /// Custom column values are added and sorted before the DetailView trim, which takes the
        /// view order. Assignees are resolved, duplicates folded or a placeholder row added, and
        /// the table is bound. The filter and sort are saved to the cookie last.
        /// </summary>
        private void LoadData()
        {
            int theMaxRows = Int32.MaxValue;

            trace_logger.Entering();
            DataTable dt = new DataTable();

            using (ContextWrapper cw = SVUtility.GetContextWrapper(theConfigurationContext))
            {
                WFContext ctx = cw.GetContext();
                SPUser theUser = theWeb.CurrentUser;

                logger.Info("About to call HasManageListsRights.");
                // manageLists decides whether GetSQL restricts rows to processes the current user
                // originated, and it is also passed to the permission filtering call.
                bool manageLists = SVUtility.HasManageListsRights(theWeb.CurrentUser.LoginName, theWeb.Site.ID, theWeb.ID);
                logger.Info("Called HasManageListsRights.");

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Manage Lists Rights: {0}", manageLists);
                }

                string theCurrentLoginName = theUser.LoginName;

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Current Login Name: {0}", theCurrentLoginName);
                }

                // Besides returning the query, GetSQL sets LabelFilterMessage for the current
                // search text.
                string sql = GetSQL(manageLists);

                ////////////////////////
                // Load the data rows
                /////////////////////
                using (ISVCoreImpersonator coreImpersonator = SVCoreUtility.GetDatabaseImpersonator(GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration()))
                {
                    SqlConnection con = ctx.getConn();
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("sql: {0}", sql);
                    }

                    SqlDataAdapter da = new SqlDataAdapter(sql, con);
                    // @Actor, @ThisSite and @Filter are added on every call; the SQL refers to
                    // them only when the originator, site and search clauses are present.
                    AddSqlParameters(da.SelectCommand, theCurrentLoginName);
                    da.Fill(dt);
                }

                ////////////////////////
                // Filter the rows based on permissions.
                /////////////////////
                SVCoreUtility.RunWithElevatedPrivileges(delegate()
                {
                    SVUtility.GetPermissionFilteredRows(dt, theCurrentLoginName, theWeb.Site.ID.ToString(), theWeb.ID.ToString(), manageLists);

                    if (_filter != null)
                    {
                        int len = _filter.Length;
                        if (!len.Equals(0))
                        {
                            SVUtility.GetFilteredDataRows(ctx, dt, _filter, theUser, theMaxRows);
                        }
                    }
                });

                ctx.closeConnection();
            }

            ////////////////////////
            // Filter datarows that cannot be resolved.
            /////////////////////
            if (_validateSharePointItems)
            {
                SVCoreUtility.RunWithElevatedPrivileges(delegate()
                {
                    Hashtable h1 = new Hashtable();
                    Hashtable h2 = new Hashtable();
                    Hashtable h3 = new Hashtable();
                    Hashtable h4 = new Hashtable();

                    SVUtility.GetValidDataRows(dt, h1, h2, h3, theMaxRows, h4);
                });

                dt.AcceptChanges();
            }

            if (_columns.Trim() != String.Empty)
            {
                SVCoreUtility.RunWithElevatedPrivileges(delegate()
                {
                    LoadSharePointRows(dt);
                });

                // A custom column sort cannot run in SQL (GetSQL omits ORDER BY for it), so it is
                // applied to the DefaultView once LoadSharePointRows has filled the column.
                if (_columns_sortable == true && IsSharePointColumn(GetViewState(PROCESSLIST_SORTEXPRESSION)))
                {
                    logger.Info("About to apply Sort on SharePoint column.");

                    if (dt.Columns.Contains(GetViewState(PROCESSLIST_SORTEXPRESSION)))
                    {
                        dt.DefaultView.Sort = GetViewState(PROCESSLIST_SORTEXPRESSION) + " " + SVUtility.GetSqlSortDirection(GetViewState(PROCESSLIST_SORTDIRECTION));
                    }
                }
            }

            if (_overFlowBehavior.Equals(ZenteVex.View.OverflowBehaviorType.DetailView.ToString()))
            {
                // For a custom column sort, GetTopDataRows copies the first _pageSize+1 rows in
                // sorted order, so deleting from the physical end keeps the top of the sorted
                // list.
                if (IsSharePointColumn(GetViewState(PROCESSLIST_SORTEXPRESSION)))
                {
                    dt = GetTopDataRows(dt.DefaultView, _pageSize + 1);
                }

                if (dt != null && dt.Rows.Count > _pageSize)
                {
                    // With _pageSize 5 and 8 rows, the last 3 rows are deleted and the footer is
                    // shown as a sign that more items exist.
                    int rowCountToDelete = dt.Rows.Count - _pageSize;
                    for (int i = 0; i < rowCountToDelete; i++)
                    {
                        dt.Rows[dt.Rows.Count - 1].Delete();
                        dt.AcceptChanges();
                    }

                    PanelFooter.Visible = true;
                }
                else
                {
                    PanelFooter.Visible = false;
                }
            }

            if (_showAssignee)
            {
                SPWeb web = SPControl.GetContextWeb(this.Context);
                SVUserCollection theUserCollection = SVUtility.GetUserCollection(web);

                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    DataRow theDataRow = dt.Rows[i];
                    string oldActor = (string)theDataRow["AssignmentActor"];
                    string newActor = oldActor;

                    if (newActor.Length.Equals(0))
                    {
                        // AssignmentNote is selected only without hierarchy. An empty actor whose
                        // note starts with "Error:" becomes an HTML span that reads "Error" and
                        // carries the HTML-encoded note as its tooltip.
                        if (!_showHierarchy)
                        {
                            // Leave the actor empty if it's role.
                            string notes = (string)theDataRow["AssignmentNote"];

                            if (notes.StartsWith("Error:"))
                            {
                                newActor = "<span title=\"" + HttpUtility.HtmlEncode(notes) + "\">Error</span>";
                            }
                        }
                    }
                    else
                    {
                        // A non-empty login is replaced by the user's display name when the
                        // context web's user collection knows it; otherwise the login is shown.
                        ISVUser theUser = theUserCollection.GetByUserName(oldActor);
                        if (theUser != null)
                        {
                            newActor = theUser.Name;
                        }
                    }

                    dt.Rows[i]["AssignmentActor"] = newActor;
                }
            }

            DataView dv = dt.DefaultView;

            // The blank placeholder row keeps the header visible; its Added row state is how
            // RenderTableRow recognises and hides it.
            if (dt.Rows.Count == 0)
            {
                dv.Table.Rows.InsertAt(dv.Table.NewRow(), 0);
            }
            else
            {
                logger.Info("About to filter distinct rows.");
                // One distinct row per process ID. When a process has several active or blocked
                // assignments, only the first row stays in the grid and the rest go to
                // DuplicateRowsTable for merging in RenderTableRow.
                DataTable dtDistincts = dv.ToTable(true, new string[] { PROCESSID_COLUMN });

                if (dt.Rows.Count != dtDistincts.Rows.Count)
                {
                    logger.Info("Duplicate records found.");

                    ArrayList firstRows = new ArrayList();
                    ArrayList rowsToDelete = new ArrayList();

                    DuplicateRowsTable = dt.Clone();

                    foreach (DataRow rowForDeletion in dt.Rows)
                    {
                        if (firstRows.Contains(rowForDeletion[PROCESSID_COLUMN]))
                        {
                            DuplicateRowsTable.ImportRow(rowForDeletion);
                            rowsToDelete.Add(rowForDeletion);
                        }
                        else
                        {
                            firstRows.Add(rowForDeletion[PROCESSID_COLUMN]);
                        }
                    }

                    logger.Info("About to remove duplicate records.");
                    foreach (DataRow unionRow in rowsToDelete)
                    {
                        dt.Rows.Remove(unionRow);
                    }
                }
            }

            GridView1.DataSource = dt;
            GridView1.DataBind();
            // The cookie is written after binding with the current search text and sort, so the
            // next first-time load restores them.
            SetAllCookies();
            trace_logger.Exiting();
        }

        /// <summary>
        /// Null values become empty strings. AddWithValue infers the parameter type from the string
        /// values.
        /// </summary>
        private void AddSqlParameters(SqlCommand command, string userName)
        {
            command.Parameters.AddWithValue("@Actor", userName ?? string.Empty);
            command.Parameters.AddWithValue("@ThisSite", theWeb.ServerRelativeUrl ?? string.Empty);
            command.Parameters.AddWithValue("@Filter", TextBoxFilter.Text ?? string.Empty);
        }

        /// <summary>
        /// Copies up to rowCount rows in the view's order, so sort and row filter are honoured,
        /// into a clone with the same columns, and gives the clone's view the same sort, filter and
        /// row-state settings. rowCount 6 against a 4-row view copies 4 rows.
        /// </summary>
        private DataTable GetTopDataRows(DataView dv, int rowCount)
        {
            trace_logger.Entering();
            DataTable tableClone = dv.Table.Clone();

            for (int i = 0; i < rowCount; i++)
            {
                if (i >= dv.Count)
                {
                    break;
                }

                tableClone.ImportRow(dv[i].Row);
            }

            tableClone.DefaultView.RowFilter = dv.RowFilter;
            tableClone.DefaultView.Sort = dv.Sort;
            tableClone.DefaultView.RowStateFilter = dv.RowStateFilter;
            trace_logger.Exiting();
            return tableClone;
        }

        /// <summary>
        /// Builds the process query with %TOPCLAUSE%, %SITECLAUSE%, %FILTERCLAUSE%,
        /// %SORTEXPRESSION% and %SORTDIRECTION% tokens that are replaced further down. Only ORDER
        /// BY text is put into the SQL directly, and only after IsValidColumn accepts it; user text
        /// goes through the @ parameters.
        /// </summary>
        private string GetSQL(bool manageLists)
        {
            trace_logger.Entering();
            string SQL;

            SQL = "SELECT  %TOPCLAUSE%";
            SQL += " p.Name AS ProcessName";
            SQL += ",p.ID AS ProcessId";
            SQL += ",p.CreationDate";
            SQL += ",p.DueDate";
            SQL += ",p.ReferenceId";
            SQL += ",WFPROCDEF.Context";
            SQL += ",p.TaskItemTitle";
            SQL += ",p.Originator";
            SQL += ",p.Status AS ProcessStatusCode";
            SQL += ",WFPROCDEF.ContextPath";
            SQL += ",WFPROCDEF.Context2";
            SQL += ",WFACTDEF.Name AS ActivityName";
            SQL += ",WFASSIGNMENT.ID AS AssignmentId";
            SQL += ",WFASSIGNMENT.Actor AS AssignmentActor";

            // AssignmentNote is left out in hierarchy mode, where the grouped query selects
            // ChildCount instead; LoadData reads AssignmentNote only when hierarchy is off.
            if (!_showHierarchy)
            {
                SQL += ",WFASSIGNMENT.Note AS AssignmentNote";
            }

            SQL += ",WFASSIGNMENT.Status AS AssignmentStatus";

            if (_showHierarchy)
            {
                SQL += ", COUNT(c.ID) as ChildCount";
            }

            SQL += " FROM WFPROCESS p";

            // In hierarchy mode each top-level process is joined to its child processes with
            // status 2 or 8, and COUNT(c.ID) gives 0 when none match because of the LEFT JOIN.
            if (_showHierarchy)
            {
                SQL += " LEFT JOIN WFPROCESS c ON c.ParentProcessId = p.ID AND (c.Status = 2 OR c.Status = 8)";
            }

            SQL += " INNER JOIN WFASSIGNMENT ON WFASSIGNMENT.ProcessId = p.ID";
            SQL += " INNER JOIN WFPROCDEF ON p.DefId = WFPROCDEF.ID";
            SQL += " INNER JOIN WFPROCESSSTATUS ON WFPROCESSSTATUS.Code = p.Status";
            SQL += " INNER JOIN WFACTDEF ON WFPROCDEF.ID = WFACTDEF.PROCID AND WFASSIGNMENT.InternalTag = WFACTDEF.InternalTag";
            SQL += " WHERE (p.Inactive = 0)";

            if (_showHierarchy)
            {
                SQL += " AND (p.ParentProcessId = 0)";
            }

            // The Active and Blocked enum values are put into the SQL as their numeric short
            // values.
            SQL += " AND (WFASSIGNMENT.Status=" + (short)(WFAssignmentState.Active);
            SQL += " OR WFASSIGNMENT.Status=" + (short)(WFAssignmentState.Blocked);
            SQL += " )";
            if (!manageLists)
            {
                SQL += " AND p.Originator = @Actor";
            }

            SQL += " %SITECLAUSE%";
            SQL += " %FILTERCLAUSE%";

            if (_showHierarchy)
            {
                // The GROUP BY repeats every selected non-aggregate column plus
                // WFASSIGNMENT.AssignedDate, which the "Item" sort expression uses as a secondary
                // ORDER BY key.
                SQL += " GROUP BY p.Name,p.ID,p.CreationDate,p.DueDate,p.ReferenceId,WFPROCDEF.Context,p.TaskItemTitle,p.Originator,p.Status,WFPROCDEF.ContextPath,WFPROCDEF.Context2,WFACTDEF.Name,WFASSIGNMENT.ID,WFASSIGNMENT.Actor,WFASSIGNMENT.Status,WFASSIGNMENT.AssignedDate";
            }

            // A custom column sort gets no ORDER BY here; LoadData sorts the DefaultView after
            // loading the custom column values.
            bool sortColumnIsSharePointListItemColumn = IsSharePointColumn(GetViewState(PROCESSLIST_SORTEXPRESSION));

            if (!sortColumnIsSharePointListItemColumn && IsValidColumn(GetViewState(PROCESSLIST_SORTEXPRESSION)))
            {
                // The expression token is replaced before the direction token, so the "Item"
                // expression's own %SORTDIRECTION% is also filled. It yields "ORDER BY
                // TaskItemTitle <dir>,WFASSIGNMENT.AssignedDate <dir>".
                SQL += " ORDER BY %SORTEXPRESSION% %SORTDIRECTION%";
                SQL = SQL.Replace("%SORTEXPRESSION%", GetViewState(PROCESSLIST_SORTEXPRESSION));
                SQL = SQL.Replace("%SORTDIRECTION%", SVUtility.GetSqlSortDirection(GetViewState(PROCESSLIST_SORTDIRECTION)));
            }

            string siteClause = "";
            if (!_siteScope_AllSites)
            {
                logger.Info("Adding site clause");
                // Without the all-sites option, only processes whose definition ContextPath equals
                // the current web's server-relative URL are returned.
                siteClause = " AND WFPROCDEF.ContextPath=@ThisSite";
            }

            SQL = SQL.Replace("%SITECLAUSE%", siteClause);

            string filterClause = "";
            // The label is updated every time the query is built; the search text is HTML-encoded
            // before it goes into the localized "searching on" message.
            if (!TextBoxFilter.Text.Equals(""))
            {
                logger.Info("Adding filter clause");
                LabelFilterMessage.Text = string.Format(SVUtility.GetString("AdminWebPart.SearchingOn"), HttpUtility.HtmlEncode(this.TextBoxFilter.Text));
                // The search matches any process name, task item title or activity name that
                // contains the text. The % signs are joined around @Filter in SQL, so LIKE
                // wildcard characters the user types still act as wildcards.
                filterClause = " AND (p.Name LIKE '%' + @Filter + '%'";
                filterClause = (filterClause + " OR p.TaskItemTitle LIKE '%' + @Filter + '%'");
                filterClause = (filterClause + " OR WFACTDEF.Name LIKE '%' + @Filter + '%')");
            }
            else
            {
                LabelFilterMessage.Text = SVUtility.GetString("AdminWebPart.ShowingAllItems");
            }

            SQL = SQL.Replace("%FILTERCLAUSE%", filterClause);

            string topClauseString = "";
            if (_overFlowBehavior.Equals((int)ZenteVex.View.OverflowBehaviorType.DetailView) && !sortColumnIsSharePointListItemColumn)
            {
                logger.Info("Adding top clause");
                topClauseString = "TOP " + _pageSize;
            }

            SQL = SQL.Replace("%TOPCLAUSE%", topClauseString);

            trace_logger.Exiting();
            return SQL;
        }

        /// <summary>
        /// Same columns and clauses as GetSQL without hierarchy: no AssignmentNote, no ChildCount
        /// and no GROUP BY. It is limited to direct children of parentProcessId, which is a long,
        /// so only digits are written into the SQL.
        /// </summary>
        private string GetChildSQL(long parentProcessId, bool manageLists)
        {
            trace_logger.Entering();
            string SQL;

            SQL = "SELECT  %TOPCLAUSE%";
            SQL += " p.Name AS ProcessName";
            SQL += ",p.ID AS ProcessId";
            SQL += ",p.CreationDate";
            SQL += ",p.DueDate";
            SQL += ",p.ReferenceId";
            SQL += ",WFPROCDEF.Context";
            SQL += ",p.TaskItemTitle";
            SQL += ",p.Originator";
            SQL += ",p.Status AS ProcessStatusCode";
            SQL += ",WFPROCDEF.ContextPath";
            SQL += ",WFPROCDEF.Context2";
            SQL += ",WFACTDEF.Name AS ActivityName";
            SQL += ",WFASSIGNMENT.ID AS AssignmentId";
            SQL += ",WFASSIGNMENT.Actor AS AssignmentActor";
            SQL += ",WFASSIGNMENT.Status AS AssignmentStatus";

            SQL += " FROM WFPROCESS p";

            SQL += " INNER JOIN WFASSIGNMENT ON WFASSIGNMENT.ProcessId = p.ID";
            SQL += " INNER JOIN WFPROCDEF ON p.DefId = WFPROCDEF.ID";
            SQL += " INNER JOIN WFPROCESSSTATUS ON WFPROCESSSTATUS.Code = p.Status";
            SQL += " INNER JOIN WFACTDEF ON WFPROCDEF.ID = WFACTDEF.PROCID AND WFASSIGNMENT.InternalTag = WFACTDEF.InternalTag";
            SQL += " WHERE (p.Inactive = 0)";
            SQL += " AND (p.ParentProcessId = " + parentProcessId + ")";

            SQL += " AND (WFASSIGNMENT.Status=" + (short)(WFAssignmentState.Active);
            SQL += " OR WFASSIGNMENT.Status=" + (short)(WFAssignmentState.Blocked);
            SQL += " )";
            if (!manageLists)
            {
                SQL += " AND p.Originator = @Actor";
            }

            SQL += " %SITECLAUSE%";
            SQL += " %FILTERCLAUSE%";

            bool sortColumnIsSharePointListItemColumn = IsSharePointColumn(GetViewState(PROCESSLIST_SORTEXPRESSION));

            if (!sortColumnIsSharePointListItemColumn && IsValidColumn(GetViewState(PROCESSLIST_SORTEXPRESSION)))
            {
                SQL += " ORDER BY %SORTEXPRESSION% %SORTDIRECTION%";
                SQL = SQL.Replace("%SORTEXPRESSION%", GetViewState(PROCESSLIST_SORTEXPRESSION));
                SQL = SQL.Replace("%SORTDIRECTION%", SVUtility.GetSqlSortDirection(GetViewState(PROCESSLIST_SORTDIRECTION)));
            }

            string siteClause = "";
            if (!_siteScope_AllSites)
            {
                logger.Info("Adding site clause");
                siteClause = " AND WFPROCDEF.ContextPath=@ThisSite";
            }

            SQL = SQL.Replace("%SITECLAUSE%", siteClause);

            string filterClause = "";
            if (!TextBoxFilter.Text.Equals(""))
            {
                logger.Info("Adding filter clause");
                LabelFilterMessage.Text = string.Format(SVUtility.GetString("AdminWebPart.SearchingOn"), HttpUtility.HtmlEncode(this.TextBoxFilter.Text));

                filterClause = " AND (p.Name LIKE '%' + @Filter + '%'";
                filterClause = (filterClause + " OR p.TaskItemTitle LIKE '%' + @Filter + '%'");
                filterClause = (filterClause + " OR WFACTDEF.Name LIKE '%' + @Filter + '%')");
            }
            else
            {
                LabelFilterMessage.Text = SVUtility.GetString("AdminWebPart.ShowingAllItems");
            }

            SQL = SQL.Replace("%FILTERCLAUSE%", filterClause);

            string topClauseString = "";
            if (_overFlowBehavior.Equals((int)ZenteVex.View.OverflowBehaviorType.DetailView) && !sortColumnIsSharePointListItemColumn)
            {
                logger.Info("Adding top clause");
                topClauseString = "TOP " + this._pageSize;
            }

            SQL = SQL.Replace("%TOPCLAUSE%", topClauseString);

            trace_logger.Exiting();
            return SQL;
        }

        /// <summary>
        /// Uses the row's ProcessName, and falls back to the list item's TaskItemTitle field when
        /// that column is empty or DBNull.
        /// </summary>
        public string GetProcessName(DataRow row, SPListItem theListItem)
        {
            trace_logger.Entering();
            string processName = RowField(row, "ProcessName");

            if (processName.Length == 0)
            {
                logger.Info("Using ListItem.");
                processName = (string)theListItem["TaskItemTitle"];
            }

            trace_logger.Exiting();
            return processName;
        }

        /// <summary>
        /// Adds one string column per custom key, then reads the list item for each row and copies
        /// each field. A null value gives "". A DateTime.MinValue leaves the cell DBNull. Any other
        /// value is ToString'd and passed through SVUtility.StripId, with no HTML encoding. Any
        /// exception, including a null list item from GetListItem, gives "".
        /// </summary>
        protected void LoadSharePointRows(DataTable dt)
        {
            trace_logger.Entering();

            foreach (string theColumnIndex in theColumnIndexes)
            {
                // Adding a column whose name already exists throws DuplicateNameException, so each
                // custom key must differ from the other keys and from the SQL column names.
                dt.Columns.Add(theColumnIndex, System.Type.GetType("System.String"));
            }

            foreach (DataRow theRow in dt.Rows)
            {
                SPListItem theListItem = GetListItem(theRow);

                foreach (string theIndex in theColumnIndexes)
                {
                    try
                    {
                        // Removes the prefix to get the field name; "CUS_Modified" reads field
                        // "Modified".
                        string index = theIndex.Substring(CustomColumnPrefix.Length);
                        logger.Info("About to get the item.");
                        object theItem = theListItem[index];
                        logger.Info("Got the item.");

                        if (theItem != null)
                        {
                            logger.Info("Item was non-null.");
                            // Dates equal to DateTime.MinValue are treated as empty and no value
                            // is written for them.
                            if (theItem is System.DateTime && System.DateTime.MinValue == (DateTime)theItem)
                            {
                                logger.Info("Item was an empty date.");
                            }
                            else if (theIndex == "Approval Status")
                            {
                                logger.Info("Setting approval status.");
                                theRow[theIndex] = ((SPModerationStatusType)Convert.ToInt32(theItem)).ToString();
                            }
                            else
                            {
                                logger.Info("Doing ToString() on object.");
                                string val = theItem.ToString();

                                if (val == null)
                                {
                                    val = "";
                                }
                                else
                                {
                                    val = SVUtility.StripId(val);
                                }

                                theRow[theIndex] = val;
                            }
                        }
                        else
                        {
                            logger.Info("Value was null.  Setting to empty string.");
                            theRow[theIndex] = "";
                        }
                    }
                    catch (Exception)
                    {
                        logger.Info("Exception thrown.  Continuing.");
                        theRow[theIndex] = "";
                        continue;
                    }
                }
            }

            trace_logger.Exiting();
        }

        /// <summary>
        /// The Context column holds the web GUID and Context2 the site GUID. Each web is opened
        /// once per identity and request and then taken from SPWebCache; the key joins the Windows
        /// identity name with the GUID text, so webs opened under elevated and normal identities
        /// are kept apart.
        /// </summary>
        private SPWeb GetSPWeb(DataRow row)
        {
            trace_logger.Entering();
            SPWeb spWeb = theWeb;

            string theWebGuid = RowField(row, "Context");

            if (logger.IsDebugEnabled)
            {
                logger.Debug("WebGuid: {0}", theWebGuid);
            }

            // new Guid throws FormatException for empty or badly formed text; GetListItem catches
            // that and returns null.
            Guid web = new Guid(theWebGuid);
            string key = System.Security.Principal.WindowsIdentity.GetCurrent().Name + web.ToString();

            spWeb = (SPWeb)SPWebCache[key];

            if (spWeb == null)
            {
                logger.Info("Loading spWeb");

                string theSiteGuid = RowField(row, "Context2");

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("SiteID: {0}", theSiteGuid);
                }

                Guid site = new Guid(theSiteGuid);

                // The pair is registered in theSiteWebPairs right after it is opened, so
                // Page_Unload disposes it at the end of the request.
                SiteWebPair siteWeb = SVCoreUtility.GetSiteWebPair(site, web);
                theSiteWebPairs.Add(siteWeb);
                {
                    spWeb = siteWeb.Web;

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Loaded SPWeb: {0}", spWeb.Title);
                    }

                    SPWebCache.Add(key, spWeb);
                }
            }

            trace_logger.Exiting();
            return spWeb;
        }

        /// <summary>
        /// Looks up the row's ReferenceID in the web returned by GetSPWeb. Any exception is logged
        /// and null is returned, so every caller has to handle a missing item.
        /// </summary>
        private SPListItem GetListItem(DataRow row)
        {
            trace_logger.Entering();
            string referenceID = RowField(row, "ReferenceID");

            if (logger.IsDebugEnabled)
            {
                logger.Debug("ReferenceID: {0}", referenceID);
            }

            SPListItem theListItem = null;

            try
            {
                theListItem = SVUtility.GetListItem(referenceID, GetSPWeb(row));
            }
            catch (Exception e)
            {
                logger.Error("Exception (continuing): {0}", e.ToString());
                ////////////////////////////////////////
                // Nothing.  Fail softly.
                ////////////////////////////////////////
            }

            trace_logger.Exiting();
            return theListItem;
        }

        /// <summary>
        /// Parses "co" with SVUtility.SplitQuoted on commas, with double quotes as the quote
        /// character. Each entry is "Title|Field" or just "Field", and the key gets the prefix.
        /// "Owner|AssignedTo,Status" gives headers Owner and Status and keys CUS_AssignedTo and
        /// CUS_Status. A template column is added per entry, with the key as its sort expression
        /// only when "cs" is set.
        /// </summary>
        private void AddSharePointColumns(GridView gv)
        {
            trace_logger.Entering();

            string[] theColumns = new string[0];
            // Reset first, so an empty "co" leaves no keys from an earlier call.
            theColumnIndexes = new string[0];

            if (_columns != null && _columns.Length > 0)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Columns: {0}", _columns);
                }

                theColumns = SVUtility.SplitQuoted(_columns, ",", "\"");
                theColumnIndexes = new string[theColumns.Length];

                for (int i = 0; i < theColumns.Length; i++)
                {
                    // Only the first two parts of a split count; "A|B|C" gives title A and field
                    // B.
                    var arg = theColumns[i].Split('|');
                    if (arg.Length > 1)
                    {
                        theColumns[i] = arg[0];
                        theColumnIndexes[i] = arg[1];
                    }
                    else
                    {
                        theColumnIndexes[i] = theColumns[i];
                    }

                    theColumnIndexes[i] = CustomColumnPrefix + theColumnIndexes[i];

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Title: {0}", theColumns[i]);
                        logger.Debug("Index: {0}", theColumnIndexes[i]);
                    }

                    TemplateField theField = new TemplateField();

                    if (_columns_sortable)
                    {
                        theField.SortExpression = theColumnIndexes[i];
                    }

                    theField.HeaderText = theColumns[i];
                    // The template receives both title and key plus the page ViewState.
                    theField.ItemTemplate = new ProcessListGridViewTemplate(ListItemType.Item, theColumns[i], theColumnIndexes[i], _columns_sortable, ViewState);
                    gv.Columns.Add(theField);
                }
            }

            trace_logger.Exiting();
        }

        /// <summary>
        /// Maps each header link's resource key to the sort expression the query uses, and only
        /// then replaces the text with the localized resource, since the switch needs the key. When
        /// the mapped value equals the stored sort column, a sort arrow is appended. Cells whose
        /// first control is not a LinkButton throw InvalidCastException, which the empty catch
        /// swallows, so those cells are left unchanged.
        /// </summary>
        protected void RenderTableHeader(GridViewRowEventArgs e)
        {
            trace_logger.Entering();
            string sortExpression = GetViewState(PROCESSLIST_SORTCOLUMN);

            foreach (TableCell theCell in e.Row.Cells)
            {
                // for monitoring GridView-HeaderColumn
                if (theCell.Controls.Count > 0)
                {
                    try
                    {
                        LinkButton link = (LinkButton)theCell.Controls[0];

                        if (link.Text.Length != 0)
                        {
                            string theTestValue = "";

                            switch (link.Text)
                            {
                                case "AdminWebPart.Item":
                                    theTestValue = "TaskItemTitle %SORTDIRECTION%,WFASSIGNMENT.AssignedDate";
                                    break;
                                case "AdminWebPart.Site":
                                    theTestValue = "WFPROCDEF.ContextPath";
                                    break;
                                case "AdminWebPart.ProcessTime":
                                    theTestValue = "p.CreationDate";
                                    break;
                                case "AdminWebPart.DueDate":
                                    theTestValue = "p.DueDate";
                                    break;
                                case "Common.ActivityName":
                                    theTestValue = "WFACTDEF.Name";
                                    break;
                                case "WorkflowFormatterSPImpl.Assignee":
                                    theTestValue = "WFASSIGNMENT.Actor";
                                    break;
                                default:
                                    // For a custom column the key is rebuilt from the header
                                    // title, so "CUS_Status" matches only a column titled
                                    // "Status"; a "Title|Field" entry whose title differs from its
                                    // field gets no arrow.
                                    if (sortExpression.StartsWith(CustomColumnPrefix, StringComparison.InvariantCulture))
                                    {
                                        theTestValue = string.Format("{0}{1}", CustomColumnPrefix, link.Text);
                                    }

                                    break;
                            }

                            string resource = SVUtility.GetString(link.Text);

                            // Link text is replaced only when a non-empty resource exists;
                            // otherwise the text stays as it is.
                            if (resource != null && resource.Length != 0)
                            {
                                link.Text = resource;
                            }

                            if ((!string.IsNullOrEmpty(sortExpression)) && sortExpression.Equals(theTestValue))
                            {
                                link.Text = (link.Text + "&nbsp;");

                                Image image = new Image();
                                image.ImageUrl = "/_layouts/images/sortdown.gif";

                                // The arrow points down by default and up only when the stored
                                // direction is exactly the Ascending enum name.
                                if (GetViewState(PROCESSLIST_SORTDIRECTION) == SortDirectionType.Ascending.ToString())
                                {
                                    image.ImageUrl = "/_layouts/images/sortup.gif";
                                }

                                theCell.Controls.Add(image);
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }

            trace_logger.Exiting();
        }

        /// <summary>
        /// Reformats the time and date labels, then for real data rows builds the item link cell
        /// and status icon, merges duplicate assignments and sets the row's CSS class. The blank
        /// placeholder row is recognised by its Added state and hidden.
        /// </summary>
        protected void RenderTableRow(GridViewRowEventArgs e)
        {
            trace_logger.Entering();
            Label ProcessTimeLabel = (Label)e.Row.FindControl("LabelProcessTime");

            if (ProcessTimeLabel != null && !string.IsNullOrEmpty(ProcessTimeLabel.Text))
            {
                // The label text is parsed with the current culture and subtracted from UtcNow, so
                // the creation date is read as UTC. 1 day 3:04:05 uses the with-days format with
                // 1, 3, "04", "05"; 2h 5m 9s uses the other format with 2, "05", "09".
                DateTime creationDate = Convert.ToDateTime(ProcessTimeLabel.Text);
                TimeSpan elapsedTime = System.DateTime.UtcNow.Subtract(creationDate);
                string elapsedString = "";

                if (elapsedTime.Days == 0)
                {
                    elapsedString = SVUtility.GetString("WebPart.TimeSpanFormatWithoutDays");
                    elapsedString = string.Format(elapsedString, elapsedTime.Hours, elapsedTime.Minutes.ToString("00"), elapsedTime.Seconds.ToString("00"));
                }
                else
                {
                    elapsedString = SVUtility.GetString("WebPart.TimeSpanFormatWithDays");
                    elapsedString = string.Format(elapsedString, elapsedTime.Days, elapsedTime.Hours, elapsedTime.Minutes.ToString("00"), elapsedTime.Seconds.ToString("00"));
                }

                ProcessTimeLabel.Text = elapsedString;
            }

            Label DueDateLabel = (Label)e.Row.FindControl("LabelDueDate");

            if (DueDateLabel != null && !string.IsNullOrEmpty(DueDateLabel.Text))
            {
                // The due date is converted by the configuration context's localization and
                // formatted with "df"; an empty format string gives the general date-time format.
                DateTime dueDate = Convert.ToDateTime(DueDateLabel.Text);
                dueDate = theConfigurationContext.svDT.GetLocalizedTime(dueDate);
                DueDateLabel.Text = dueDate.ToString(_dueDateFormat);
            }

            string theApprovalStatus = "";
            System.Data.DataRowView theRowView = (System.Data.DataRowView)e.Row.DataItem;

            if (theRowView != null)
            {
                DataRow row = theRowView.Row;

                Control ctl = e.Row.FindControl("imgExpandParent");

                if (ctl != null)
                {
                    // The expand icon appears only in hierarchy mode and only when the grouped
                    // query counted at least one child process.
                    ctl.Visible = _showHierarchy && RowFieldInt(row, "ChildCount") > 0;
                }

                bool isInsertedRow = false;

                if (row != null && row.RowState == DataRowState.Added)
                {
                    isInsertedRow = true;
                    e.Row.Visible = false;
                }

                if (!isInsertedRow)
                {
                    string theWebGuid = RowField(row, "Context");
                    string theSiteGuid = RowField(row, "Context2");
                    int theAssignmentStatus = RowFieldInt(row, "AssignmentStatus");
                    long AssignmentID = RowFieldLong(row, "AssignmentID");

                    // Set up some default values. 
                    string ItemName = RowField(row, "TaskItemTitle");
                    string ReferenceID = RowField(row, "ReferenceID");
                    // ReferenceID is split on ';'; the part at index 1 is used only in the
                    // ProcessName text built inside the elevated block.
                    string[] ReferenceIDParts = ReferenceID.Split(';');
                    string Link = "";
                    string CompleteLink = "";
                    string theTarget = "";

                    // The host name is resolved outside the elevated block and cached per web GUID
                    // for the rest of the request.
                    string theHostname = GetPreferredHostname(theSiteGuid, theWebGuid, theWebGuidToHostname);

                    // If the list item cannot be loaded, the delegate returns early and Link,
                    // CompleteLink and theTarget stay empty, so the item and icon cells are
                    // rendered with empty links.
                    SVCoreUtility.RunWithElevatedPrivileges(delegate()
                    {
                        SPListItem theListItem = GetListItem(row);

                        if (theListItem == null)
                        {
                            return;
                        }

                        string theContext = RowField(row, "ContextPath");
                        string ProcessName = theListItem.ParentList.DefaultViewUrl + "?ID=" + ReferenceIDParts[1];

                        // When custom columns are not sortable their labels are filled here
                        // straight from the list item; otherwise this method does not set them.
                        if (!_columns_sortable)
                        {
                            RenderSharePointRow(e, theListItem);
                        }

                        // Items in lists that IsFormExList accepts link to fr.sv.aspx with the
                        // reference ID and open the history page through script. Other items open
                        // in a new window: a file in a document library links to its own URL, and
                        // any other item links to the list's display form. Their script link
                        // carries URL- and script-encoded web, list and name values.
                        if (SVCoreUtility.IsFormExList(theListItem.ParentList))
                        {
                            logger.Info("BRANCH: Item is in a FormEx list.");
                            CompleteLink = "javascript:SVNavigateToHistoryAspx(&#39&#39, &#39View=RunningCompletedOrVersion&ReferenceId=" + ReferenceID + "&#39);";
                            Link = theHostname + SVUtility.StripTrailingSlash(theListItem.ParentList.ParentWeb.ServerRelativeUrl) + "/_layouts/fr.sv.aspx?rid=" + ReferenceID;
                        }
                        else
                        {
                            theTarget = "target='_blank'";
                            SPFile file = theListItem.File;
                            if (file != null && file.Exists && file.InDocumentLibrary)
                            {
                                logger.Info("Item is a file.");
                                Link = file.ServerRelativeUrl;
                            }
                            else
                            {
                                logger.Info("Item is a regular SharePoint list item.");
                                Link = SVUtility.StripTrailingSlash(theListItem.ParentList.ParentWeb.ServerRelativeUrl) + "/" + SVUtility.GetDisplayForm(theListItem.ParentList) + "?ID=" + ReferenceID.Substring(37);
                            }

                            string webURL = theListItem.ParentList.ParentWeb.Url;

                            string pName = GetProcessName(row, theListItem);

                            CompleteLink = "javascript:SVNavigateToZenteVexApproveRejectAspx('" + webURL
                                + "', '"
                                + "ReferenceId=" + ReferenceID
                                + "&AssignmentId=" + AssignmentID
                                + "&WebPath=" + SPEncode.ScriptEncode(SPEncode.UrlEncodeAsUrl(webURL))
                                + "&ListName=" + SPEncode.ScriptEncode(SPEncode.UrlEncodeAsUrl(theListItem.ParentList.Title))
                                + "&FileName=" + SPEncode.ScriptEncode(SPEncode.UrlEncodeAsUrl(pName))
                                + "')";
                        }
                    });

                    if (theApprovalStatus.StartsWith("Error:"))
                    {
                        Label LabelAssignee = (Label)e.Row.FindControl("LabelAssignee");

                        if (LabelAssignee != null)
                        {
                            if (LabelAssignee.Text.Length.Equals(0))
                            {
                                LabelAssignee.Text = "Error";
                            }

                            LabelAssignee.ToolTip = theApprovalStatus;
                        }
                    }

                    // The item cell's HTML comes from GetItemCell, which uses the row's UniqueID
                    // for element IDs and the script calls.
                    Literal LiteralItem = (Literal)e.Row.FindControl("LiteralItem");
                    if (LiteralItem != null)
                    {
                        LiteralItem.Text = GetItemCell(ReferenceID, e.Row.UniqueID, ItemName, Link, CompleteLink, theWeb.Url, theTarget);
                    }

                    Literal LiteralIcon = (Literal)e.Row.FindControl("LiteralIcon");
                    if (LiteralIcon != null)
                    {
                        LiteralIcon.Text = GetIconCell(row, CompleteLink);
                    }

                    // For each removed duplicate of this process, its activity name and actor are
                    // appended to the task and assignee labels after a <br>. Process 42 selects
                    // with the filter "42=ProcessID". The actor is not appended when the assignee
                    // label shows "Error".
                    if (DuplicateRowsTable != null)
                    {
                        // Merge Row
                        logger.Info("Sibling Records exists.");
                        Label taskName = (Label)e.Row.FindControl("LabelTaskName");
                        Label assignee = (Label)e.Row.FindControl("LabelAssignee");

                        DataRow[] siblings = DuplicateRowsTable.Select(string.Format("{0}={1}", Convert.ToString(row[PROCESSID_COLUMN]), PROCESSID_COLUMN));

                        foreach (DataRow sibling in siblings)
                        {
                            taskName.Text += string.Format("<br>{0}", sibling["ActivityName"]);

                            if (assignee.Text != "Error")
                            {
                                assignee.Text += string.Format("<br>{0}", sibling["AssignmentActor"]);
                            }
                        }
                    }

                    // An empty or unparsable due date comes back as DateTime.MinValue, which
                    // isPastDate counts as past, so such rows get the overdue class when colour
                    // warnings are on.
                    e.Row.CssClass = GetRowClass(RowFieldDateTime(row, "DueDate"), theAssignmentStatus);
                }
            }

            trace_logger.Exiting();
        }

        /// <summary>
        /// Applies the same value rules as LoadSharePointRows, but writes HTML-encoded text into
        /// the labels whose IDs are the custom keys. Labels that are not found are skipped, empty
        /// dates and null values give "", and any exception gives "".
        /// </summary>
        protected void RenderSharePointRow(GridViewRowEventArgs e, SPListItem theListItem)
        {
            trace_logger.Entering();
            foreach (string theIndex in theColumnIndexes)
            {
                Label theLabel = (Label)e.Row.FindControl(theIndex);

                if (theLabel != null)
                {
                    try
                    {
                        string index = theIndex.Substring(CustomColumnPrefix.Length);
                        logger.Info("About to get the item.");
                        object theItem = theListItem[index];
                        logger.Info("Got the item.");

                        if (theItem != null)
                        {
                            logger.Info("Item was non-null.");
                            if (theItem is System.DateTime && System.DateTime.MinValue == (DateTime)theItem)
                            {
                                logger.Info("Item was an empty date.");
                                theLabel.Text = "";
                            }
                            else if (theIndex == "Approval Status")
                            {
                                logger.Info("Setting approval status.");
                                theLabel.Text = ((SPModerationStatusType)Convert.ToInt32(theItem)).ToString();
                            }
                            else
                            {
                                logger.Info("Doing ToString() on object.");
                                string val = theItem.ToString();

                                if (val == null)
                                {
                                    val = "";
                                }
                                else
                                {
                                    val = HttpUtility.HtmlEncode(SVUtility.StripId(val));
                                }

                                theLabel.Text = val;
                            }
                        }
                        else
                        {
                            logger.Info("Value was null.  Setting to empty string.");
                            theLabel.Text = "";
                        }
                    }
                    catch (Exception)
                    {
                        logger.Info("Exception thrown.  Continuing.");
                        theLabel.Text = "";
                        continue;
                    }
                }
            }

            trace_logger.Exiting();
        }

        /// <summary>
        /// Precedence is blocked, then past due, then inside the warning window, then normal. Each
        /// class name comes from configuration with a built-in default, and with warnings off every
        /// row gets the normal class.
        /// </summary>
        private string GetRowClass(DateTime DueDate, int theAssignmentStatus)
        {
            trace_logger.Entering();
            string theAssignmentClass = "";

            if (_showColorWarnings)
            {
                if (theAssignmentStatus.Equals((int)WFAssignmentState.Blocked))
                {
                    logger.Info("Blocked.");
                    theAssignmentClass = theConfiguration.GetValue("AssignmentStyleBlocked", "sv-task-list-blocked");
                }
                else if (isPastDate(DueDate))
                {
                    logger.Info("Past Due.");
                    theAssignmentClass = theConfiguration.GetValue("AssignmentStyleOverdue", "sv-task-list-overdue");
                }
                else if (isWarning(DueDate))
                {
                    logger.Info("Warning.");
                    theAssignmentClass = theConfiguration.GetValue("AssignmentStyleWarn", "sv-task-list-warn");
                }
                else
                {
                    logger.Info("Normal.");
                    theAssignmentClass = theConfiguration.GetValue("AssignmentStyleNormal", "sv-task-list-normal");
                }
            }
            else
            {
                logger.Info("Normal.");
                theAssignmentClass = theConfiguration.GetValue("AssignmentStyleNormal", "sv-task-list-normal");
            }

            if (logger.IsDebugEnabled)
            {
                logger.Debug("RowClass: {0}", theAssignmentClass);
            }

            trace_logger.Exiting();
            return theAssignmentClass;
        }

        /// <summary>
        /// Completed or Approved shows the completed image, Cancelled or Rejected the rejected
        /// image, and Running the running image. Any other status code reaches the last branch and
        /// shows the saved image. The same script URL is placed in both onclick and href.
        /// </summary>
        private string GetIconCell(System.Data.DataRow Row, string URL)
        {
            trace_logger.Entering();
            int theProcessStatusCode = RowFieldInt(Row, "ProcessStatusCode");
            string theReferenceID = RowField(Row, "ReferenceID");

            if (logger.IsDebugEnabled)
            {
                logger.Debug("ProcessStatusCode: {0}", theProcessStatusCode);
                logger.Debug("ReferenceID: {0}", theReferenceID);
            }

            string SRC = "";
            string ALT = "";
            bool isRunningProcess = theProcessStatusCode == (int)(WFProcessState.Running);
            bool isProcessCompleted = theProcessStatusCode == (int)(WFProcessState.Completed) || theProcessStatusCode == (int)(WFProcessState.Approved);
            bool isProcessRejected = theProcessStatusCode == (int)(WFProcessState.Cancelled) || theProcessStatusCode == (int)(WFProcessState.Rejected);
            bool isProcessNew = !isRunningProcess && !isProcessCompleted && !isProcessRejected;

            if (isProcessCompleted)
            {
                logger.Info("Completed.");
                SRC = "/_layouts/images/zentevex_completed_process.gif";
                ALT = SVUtility.GetString("Common.Completed");
            }
            else if (isProcessRejected)
            {
                logger.Info("Rejected.");
                SRC = "/_layouts/images/zentevex_rejected_process.gif";
                ALT = SVUtility.GetString("Common.Rejected");
            }
            else if (isRunningProcess)
            {
                logger.Info("Running.");
                SRC = "/_layouts/images/zentevex_running_process.gif";
                ALT = SVUtility.GetString("Common.Running");
            }
            else if (isProcessNew)
            {
                logger.Info("Saved.");
                SRC = "/_layouts/images/zentevex_saved_form.gif";
                ALT = SVUtility.GetString("Common.Saved");
            }

            string theFormattedText = "";
            theFormattedText = theFormattedText + "&nbsp;" +
                                "<a target='_top' onclick=\"" +
                                     URL + "\" href=\"" + URL + "\">";

            theFormattedText = theFormattedText + "<img alt='" + ALT + "' src='" + SRC + "' border='0' width='24px' height='24px'>";
            theFormattedText = theFormattedText + "</a>&nbsp;";
            trace_logger.Exiting();
            return theFormattedText;
        }

        /// <summary>
        /// Fills the fixed HTML template by plain text replacement; only ItemName is HTML-encoded,
        /// and the other values are inserted as given.
        /// </summary>
        private string GetItemCell(string ReferenceID, string RowID, string ItemName, string Link, string ItemLink, string WebURL, string Target)
        {
            trace_logger.Entering();
            string theFormattedText = @"
		<table border='0' onmouseover='javascript:SVOnMouseOver(this, ""%ID%"");' onmouseout='javascript:SVOnMouseOut(this, ""%ID%"");' onmousedown='javascript:SVOnMouseDownBuildAdminMenu(this, event, ""%REFERENCEID%"", ""%ID%"", ""%WEBURL%"");' cellspacing='0' cellpadding='0' width='100%' id='%ID%_table'>
		  <tr>
			<td class='ms-vb-title'>
			    <a %TARGET% onmousedown='javascript:SVOnAnchorDown();' onmouseup='javascript:SVOnAnchorUp();' onmouseout='javascript:SVOnAnchorOut();' href=""%LINK%"" target=""_blank"">%ITEMNAME%</a>
			</td>
			<td align='right'>
			    <img id='%ID%_img' src='/_layouts/images/blank.gif' width='13'>
			</td>
		  </tr>
		</table>";

            theFormattedText = theFormattedText.Replace("%REFERENCEID%", ReferenceID);
            theFormattedText = theFormattedText.Replace("%ID%", RowID);
            theFormattedText = theFormattedText.Replace("%ITEMNAME%", HttpUtility.HtmlEncode(ItemName));
            theFormattedText = theFormattedText.Replace("%ITEMLINK%", ItemLink);
            theFormattedText = theFormattedText.Replace("%LINK%", Link);
            theFormattedText = theFormattedText.Replace("%WEBURL%", WebURL);
            theFormattedText = theFormattedText.Replace("%TARGET%", Target);
            trace_logger.Exiting();
            return theFormattedText;
        }

        /// <summary>
        /// True when the date lies before the current UTC time; a due date one hour ago gives
        /// -3,600,000 ms and therefore true.
        /// </summary>
        private bool isPastDate(System.DateTime dt)
        {
            trace_logger.Entering();
            System.DateTime dtNow = System.DateTime.UtcNow;

            TimeSpan ts = dt.Subtract(dtNow);
            double milliseconds = ts.TotalMilliseconds;
            bool boolReturn = milliseconds < 0;
            trace_logger.Exiting();
            return boolReturn;
        }

        /// <summary>
        /// The threshold counts as hours only when the units equal "hours" ignoring case; any other
        /// units value is treated as days and multiplied by 24. With 7 days the limit is 168 hours,
        /// so a due date 100 hours away is a warning. Past dates also qualify, but GetRowClass
        /// tests isPastDate first.
        /// </summary>
        public bool isWarning(DateTime DueDate)
        {
            trace_logger.Entering();
            int hours = theColorWarningThreshold;

            if (String.Compare("hours", theColorWarningThresholdUnits, true) != 0)
            {
                hours *= 24;
            }

            System.DateTime dtNow = System.DateTime.UtcNow;
            System.TimeSpan span = DueDate.Subtract(dtNow);
            bool bIsWarning = span.TotalHours < hours;
            trace_logger.Exiting();
            return bIsWarning;
        }

        /// <summary>
        /// All four values go into one cookie under separate keys; sort values are read from
        /// ViewState, so an unset entry is stored as "".
        /// </summary>
        private void SetAllCookies()
        {
            trace_logger.Entering();
            SetCookie(PROCESSLIST_FILTER, TextBoxFilter.Text);
            SetCookie(PROCESSLIST_SORTDIRECTION, GetViewState(PROCESSLIST_SORTDIRECTION));
            SetCookie(PROCESSLIST_SORTCOLUMN, GetViewState(PROCESSLIST_SORTCOLUMN));
            SetCookie(PROCESSLIST_SORTEXPRESSION, GetViewState(PROCESSLIST_SORTEXPRESSION));
            trace_logger.Exiting();
        }

        /// <summary>
        /// A missing cookie or key gives "" for every value. When no sort expression was saved, the
        /// default is p.DueDate descending, written straight to ViewState; the sort column stays
        /// empty, so no header arrow shows until the user sorts.
        /// </summary>
        private void GetAllCookies()
        {
            trace_logger.Entering();
            TextBoxFilter.Text = GetCookie(PROCESSLIST_FILTER);
            SetViewState(PROCESSLIST_SORTDIRECTION, GetCookie(PROCESSLIST_SORTDIRECTION));
            SetViewState(PROCESSLIST_SORTCOLUMN, GetCookie(PROCESSLIST_SORTCOLUMN));
            SetViewState(PROCESSLIST_SORTEXPRESSION, GetCookie(PROCESSLIST_SORTEXPRESSION));

            if (GetViewState(PROCESSLIST_SORTEXPRESSION).Length.Equals(0))
            {
                ViewState[PROCESSLIST_SORTEXPRESSION] = "p.DueDate";
                ViewState[PROCESSLIST_SORTDIRECTION] = SortDirectionType.Descending.ToString();
            }

            trace_logger.Exiting();
        }

        /// <summary>
        /// The cookie is named "&lt;wp&gt;-&lt;login&gt;", so each web part instance and user gets
        /// its own cookie; it expires 20 minutes after it is written.
        /// </summary>
        private void SetCookie(string CookieKey, string CookieVal)
        {
            string theCookieName = string.Format("{0}-{1}", _webpart_ID, theWeb.CurrentUser.LoginName);
            TimeSpan ts = new TimeSpan(0, 20, 0);
            SetCookie(theCookieName, CookieKey, CookieVal, ts);
        }

        /// <summary>
        /// The value is URL-encoded to match the UrlDecode in GetCookie, and any exception is
        /// swallowed, so a failed write just loses the saved state.
        /// </summary>
        private void SetCookie(string CookieName, string CookieKey, string CookieVal, TimeSpan ts)
        {
            try
            {
                DateTime dtNow = System.DateTime.Now;
                HttpContext.Current.Response.Cookies[CookieName][CookieKey] = HttpContext.Current.Server.UrlEncode(CookieVal);
                HttpContext.Current.Response.Cookies[CookieName].Expires = dtNow.Add(ts);
            }
            catch
            {
            }
        }

        private string GetCookie(string paramName)
        {
            string theCookieName = string.Format("{0}-{1}", _webpart_ID, theWeb.CurrentUser.LoginName);
            return GetCookie(paramName, theCookieName);
        }

        /// <summary>
        /// Returns null when the cookie is absent or reading it throws; the exception message is
        /// logged at Info level.
        /// </summary>
        static HttpCookie FindCookie(string theCookieName)
        {
            HttpCookie retVal = null;
            try
            {
                retVal = HttpContext.Current.Request.Cookies[theCookieName];
            }
            catch (Exception e)
            {
                logger.Info(e.Message);
            }

            return retVal;
        }

        /// <summary>
        /// Returns "" when the cookie or key is missing or any step throws, so callers never get
        /// null.
        /// </summary>
        private static string GetCookie(string paramName, string cookieName)
        {
            try
            {
                string strVal = string.Empty;
                HttpCookie theCookie = FindCookie(cookieName);

                if (theCookie != null)
                {
                    if (theCookie[paramName] != null)
                    {
                        strVal = theCookie[paramName].ToString();
                        strVal = HttpContext.Current.Server.UrlDecode(strVal);
                    }
                }

                return strVal;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Every write marks the grid for reload, including the restore from the cookie on first
        /// load.
        /// </summary>
        private void SetViewState(string paramName, string paramVal)
        {
            ViewState[paramName] = paramVal;
            ReloadData = true;
        }

        /// <summary>
        /// A missing key makes ToString throw NullReferenceException, which is caught, so callers
        /// get "" and never null.
        /// </summary>
        private string GetViewState(string paramName)
        {
            try
            {
                return ViewState[paramName].ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// HttpRequest's indexer searches the query string, form values, cookies and server
        /// variables, so a form field or cookie with the same short name also supplies the value. A
        /// missing value gives "".
        /// </summary>
        private string GetQueryString(string paramName)
        {
            try
            {
                object theValue = Request[paramName];
                if (theValue != null)
                {
                    return theValue.ToString();
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// The default is returned only when the name is absent; "ob=" with no value returns "",
        /// which no overflow mode in Page_Init matches.
        /// </summary>
        private string GetQueryString(string paramName, string theDefault)
        {
            try
            {
                object theValue = Request[paramName];
                if (theValue != null)
                {
                    return theValue.ToString();
                }
            }
            catch
            {
            }

            return theDefault;
        }

        /// <summary>
        /// int.Parse failures, including overflow, fall back to the default; "ps=abc" yields 5.
        /// </summary>
        private int GetQueryStringInt(string paramName, int theDefault)
        {
            int theRetVal = theDefault;
            string strVal = GetQueryString(paramName);

            if (!string.IsNullOrEmpty(strVal))
            {
                try
                {
                    return int.Parse(strVal);
                }
                catch
                {
                }
            }

            return theRetVal;
        }

        /// <summary>
        /// "1", "true" and "-1" give true; any other text goes to bool.Parse, which ignores case
        /// and accepts "True" or "false". Text such as "0" or "yes" fails to parse and keeps the
        /// default, so "c3=0" still shows the site column.
        /// </summary>
        private bool GetQueryStringBool(string paramName, bool theDefault)
        {
            bool theRetVal = theDefault;
            string strVal = GetQueryString(paramName);

            if (!string.IsNullOrEmpty(strVal))
            {
                if (strVal == "1" || strVal == "true" || strVal == "-1")
                {
                    theRetVal = true;
                }
                else
                {
                    try
                    {
                        theRetVal = bool.Parse(strVal);
                    }
                    catch
                    {
                    }
                }
            }

            return theRetVal;
        }

        /// <summary>
        /// Quote helpers that wrap text as it is: iq unboxes an int and returns it in single quotes
        /// (5 gives "'5'"), sq does the same for text, and dq uses double quotes.
        /// </summary>
        private string iq(object o)
        {
            int val = (int)o;
            string strVal = val.ToString();
            return sq(strVal);
        }

        private string sq(object o) 
        {
            string val = (string)o;
            return sq(val);
        }

        private string sq(string s)
        {
            return "'" + s + "'";
        }

        private string dq(string s)
        {
            return "\"" + s + "\"";
        }

        /// <summary>
        /// Returns true only for an exact match with one of the trimmed custom keys, so only
        /// prefixed expressions such as "CUS_Status" match; an empty "co" always gives false.
        /// </summary>
        private bool IsSharePointColumn(string sortExpression)
        {
            trace_logger.Entering();

            if (_columns != null && _columns.Length > 0)
            {
                foreach (string theCol in theColumnIndexes)
                {
                    if (theCol.Trim() == sortExpression)
                    {
                        return true;
                    }
                }
            }

            trace_logger.Exiting();
            return false;
        }

        /// <summary>
        /// Checks for columns that can be sorted.
        /// </summary>
        private bool IsValidColumn(string sortExpression)
        {
            trace_logger.Entering();
            bool retVal = false;

            // The accepted values are exactly those RenderTableHeader assigns to the built-in
            // headers. Anything else, including custom keys and "", gives no ORDER BY clause.
            switch (sortExpression)
            {
                case "WFPROCDEF.ContextPath":
                case "p.CreationDate":
                case "p.DueDate":
                case "WFACTDEF.Name":
                case "WFASSIGNMENT.Actor":
                case "TaskItemTitle %SORTDIRECTION%,WFASSIGNMENT.AssignedDate":
                    retVal = true;
                    break;
            }

            trace_logger.Exiting();
            return retVal;
        }

        /// <summary>
        /// Resolves once per web GUID and caches the result in h. The order is the configured
        /// PreferredHostname when UsePreferredHostnameForUrlComposition is affirmative, then the
        /// request's context web URL, then the URL of a configuration context built from the two
        /// GUIDs. The chosen value is reduced with SVUtility.GetHostName before caching.
        /// </summary>
        private string GetPreferredHostname(string theSiteGuid, string theWebGuid, Hashtable h)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Site GUID: {0}", theSiteGuid);
                logger.Debug("Web GUID: {0}", theWebGuid);
                logger.Debug("Hashtable: {0}", LogUtility.GetString(h));
            }

            string theHostname = (string)h[theWebGuid];
            if (theHostname == null)
            {
                logger.Info("BRANCH: Cache item is null.");
                SVConfigurationContext theConfigurationContext2 = new SVConfigurationContext(new Guid(theSiteGuid), new Guid(theWebGuid));
                IGlobalConfiguration theGlobalConfiguration2 = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(theConfigurationContext2);
                bool usePreferredHostname = SVUtility.IsAffirmative(theGlobalConfiguration2.GetValue("UsePreferredHostnameForUrlComposition", "false"));
                if (usePreferredHostname)
                {
                    logger.Info("BRANCH: UsePreferredHostnameForUrlComposition is true.");
                    theHostname = theGlobalConfiguration2.GetValue("PreferredHostname", "");
                }

                if (theHostname == null || theHostname.Length == 0)
                {
                    logger.Info("BRANCH: Return is null.  About to get URL from the Web request context.");
                    if (HttpContext.Current != null && SPControl.GetContextWeb(HttpContext.Current) != null)
                    {
                        logger.Info("BRANCH: Web context is not null.  About to get URL from the Web request context.");
                        theHostname = SPControl.GetContextWeb(HttpContext.Current).Url;
                    }

                    if (theHostname == null || theHostname.Length == 0)
                    {
                        logger.Info("BRANCH: Return is null.  About to get URL from configuration context.");
                        theHostname = theConfigurationContext2.Url;
                    }
                }

                theHostname = SVUtility.GetHostName(theHostname);
                h[theWebGuid] = theHostname;
            }

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Return: {0}", theHostname);
            }

            trace_logger.Exiting();
            return theHostname;
        }

        /// <summary>
        /// A DataRow indexer returns DBNull for a database null, and DBNull's ToString gives "", so
        /// null values come back empty. An unknown column name throws ArgumentException.
        /// </summary>
        private string RowField(DataRow row, string fieldname)
        {
            string theRowField = "";

            if (row[fieldname] != null)
            {
                theRowField = row[fieldname].ToString();
            }

            return theRowField;
        }

        /// <summary>
        /// "" or non-numeric text throws inside Convert and returns 0; "12" returns 12. A missing
        /// column still throws, because RowField is called outside the try.
        /// </summary>
        private int RowFieldInt(DataRow row, string fieldname)
        {
            string strValue = RowField(row, fieldname);

            try
            {
                return Convert.ToInt32(strValue);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Same as RowFieldInt for 64-bit values; empty or invalid text gives 0.
        /// </summary>
        private long RowFieldLong(DataRow row, string fieldname)
        {
            string strValue = RowField(row, fieldname);

            try
            {
                return Convert.ToInt64(strValue);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Empty or unparsable text gives DateTime.MinValue, which GetRowClass then classes as past
        /// due.
        /// </summary>
        private DateTime RowFieldDateTime(DataRow row, string fieldname)
        {
            string strValue = RowField(row, fieldname);

            try
            {
                return Convert.ToDateTime(strValue);
            }
            catch
            {
                return System.DateTime.MinValue;
            }
        }
    }
}

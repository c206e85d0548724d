/*
 * Shows the current user's open workflow assignments as a paged, sortable grid on a SharePoint
 * page. Page_Init reads display settings from the request, sets up paging or scrolling on
 * GridView1 and adds one template column per requested SharePoint field. Page_Load restores the
 * filter and sort choice from a per-web-part, per-user cookie into view state. After postback
 * events have run, Page_LoadComplete calls LoadData, which queries two assignment tables, merges
 * them into one DataTable, optionally validates, enriches, sorts and trims it, then binds. During
 * binding the row handlers hide columns, format times and build the link markup for each row.
 * Page_Unload disposes every site/web pair opened along the way, and the view-state keys carry
 * filter and sort between postbacks while cookies carry them across visits.
 */
using System;
using System.Collections;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Security.Principal;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

using ZenteVex.Core;
using ZenteVex.Form;
using ZenteVex.SVCore;
using ZenteVex.View;
using ZenteVex.WorkFlow;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SharePoint.Page;

namespace ZenteVex.SharePoint.WebPart
{
    /// <summary>
    /// Widget to display tasks from xml-forms definitions
    /// </summary>
    public class TaskListWidget : ZenteVex.SharePoint.Page.WorkflowPageBase
    {
        #region Member Variables...

        /// <summary>
        /// Site filter values kept in view state and cookies: "1" limits queries to the current web
        /// and the empty string means all sites.
        /// </summary>
        private const string SITEFILTER_THISSITE = "1";
        /// <summary>
        /// GetViewState returns String.Empty when a key is missing, so an unset filter compares
        /// equal to this value and reads as all sites.
        /// </summary>
        private const string SITEFILTER_ALLSITES = "";

        /// <summary>
        /// trace_logger uses the same type name with a "Trace." prefix, giving the Entering/Exiting
        /// calls a logger name of their own.
        /// </summary>
        private static readonly SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static readonly SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        
        /// <summary>
        /// These names serve both as view-state keys and as subkeys of the single per-user cookie
        /// written by SetAllCookies and read by GetAllCookies, so renaming one breaks restoring
        /// cookies that are already stored.
        /// </summary>
        public static string TASKLIST_SORTDIRECTION = "TaskList_SortDirection";
        public static string TASKLIST_SORTEXPRESSION = "TaskList_SortExpression";
        public static string TASKLIST_COLSORTEXPRESSION = "TaskList_ColSortExpression";
        public static string TASKLIST_SORTCOLUMN = "TaskList_SortColumn";
        public static string TASKLIST_SITEFILTER = "TaskList_SiteFilter";
        public static string TASKLIST_FILTER = "TaskList_Filter";

        #region Controls...

        /// <summary>
        /// The control fields are not wired up automatically; Page_Init assigns each one through
        /// Page.FindControl, so a control id missing from the markup leaves its field null and the
        /// first use of that field throws.
        /// </summary>
        protected GridView GridView1;
        protected TextBox TextBoxFilter;
        protected ImageButton ImageButtonThisSite;
        protected ImageButton ImageButtonAllSites;
        protected Panel SVWidgetPanel;
        protected Panel PanelFooter;
        protected Panel PanelFilter;
        protected Label LabelCurrentUser;
        protected Label LabelExpireNotice;
        protected Label LabelNoItemsMsg;
        protected Label LabelFilterMessage;

        #endregion
                                
        #region Propreties passed in from the actual web part.

        /// <summary>
        /// Filled from request values in Page_Init, with the defaults given there; every later step
        /// reads these fields rather than the request.
        /// </summary>
        private bool _siteScope_AllSites;
        private string _columns;
        private bool _columns_sortable;
        private string _filter;
        private string _emptyMessage;
        private int _sortColumn;
        private string _sortDirection;
        private bool _validateSharePointItems;
        private int _pageSize;
        private bool _showSites;
        private bool _showProcessTime;
        private bool _showDueDate;
        private string _dueDateFormat;
        private bool _showSearch;
        private bool _showTaskName;
        private bool _showSiteControl;
        private bool _showColorWarnings;
        private bool _showLoggedInAs;
        private string _overFlowBehavior;
        private int _gridHeight;
        private string _webpart_ID;
        private bool _editmode;

        #endregion

        #region Common...

        /// <summary>
        /// theWeb is the request's context web; SPWebCache maps a web Guid to an SPWeb opened by
        /// GetSPWeb and is rebuilt on every request.
        /// </summary>
        protected SPWeb theWeb;
        private Hashtable SPWebCache;
        /// <summary>
        /// CUS_-prefixed names parallel to the custom template columns added by
        /// AddSharePointColumns; empty when no columns were requested.
        /// </summary>
        private string[] theColumnIndexes;
        private SVConfigurationContext theConfigurationContext;
        private IConfiguration theConfiguration;
        /// <summary>
        /// Read once in Page_Init for logging; isWarning rereads the same settings from
        /// theConfiguration each time it runs.
        /// </summary>
        private int theColorWarningThreshold;
        private string theColorWarningThresholdUnits;

        #endregion

        #region Form Processing Page...

        /// <summary>
        /// Passed as a lower-case true/false argument into the SVNavigateToTask link built for
        /// forms-library items.
        /// </summary>
        private bool _showFormProcessingPage;

        #endregion

        #region Custom Columns...

        /// <summary>
        /// Prepended to every custom column index; Substring(CustomColumnPrefix.Length) recovers
        /// the SharePoint field name, e.g. "CUS_Status" gives "Status".
        /// </summary>
        public string CustomColumnPrefix = "CUS_";

        #endregion

        #region Hostname Translation...

        /// <summary>
        /// This prevents an issue with individuals editing their work.  The scenario is they are editing their
        /// forms on their local machines but the links are using some non-resolvable host name then they edit again and again.
        /// </summary>
        Hashtable theWebGuidToHostname;

        #endregion
        
        #region Other...

        /// <summary>
        /// Maps a lower-case web Guid string to that web's server-relative URL while merging
        /// SVAssignment rows, so each web is opened only once per request.
        /// </summary>
        private Hashtable theWebs = new Hashtable();
               
        #endregion

        #endregion

        #region ValidateOnSharePoint

        /// <summary>
        /// objImpersonatedCache maps the row's Context string to an SPWeb opened under elevated
        /// privileges; objImpersonatedPairs holds every SiteWebPair opened by GetSPWeb or
        /// GetSPWebImpersonated, because their webs are still used during row binding and can only
        /// be disposed in Page_Unload.
        /// </summary>
        private Hashtable objImpersonatedCache = new Hashtable();
        private ArrayList objImpersonatedPairs = new ArrayList();

        #endregion
        
        #region Event Handlers...

        /// <summary>
        /// Initialization handlers for the Webpart.
        /// </summary>
        protected void Page_Init(object sender, EventArgs e)
        {
            trace_logger.Entering();

            // The controls must be found before anything below touches them, including the tooltip
            // setup, the grid configuration and AddSharePointColumns.
            this.GridView1 = (GridView)this.Page.FindControl("GridView1");
            this.TextBoxFilter = (TextBox)this.Page.FindControl("TextBoxFilter");
            this.ImageButtonThisSite = (ImageButton)this.Page.FindControl("ImageButtonThisSite");
            this.ImageButtonAllSites = (ImageButton)this.Page.FindControl("ImageButtonAllSites");
            this.SVWidgetPanel = (Panel)this.Page.FindControl("SVWidgetPanel");
            this.PanelFooter = (Panel)this.Page.FindControl("PanelFooter");
            this.PanelFilter = (Panel)this.Page.FindControl("PanelFilter");
            this.LabelCurrentUser = (Label)this.Page.FindControl("LabelCurrentUser");
            this.LabelExpireNotice = (Label)this.Page.FindControl("LabelExpireNotice");
            this.LabelNoItemsMsg = (Label)this.Page.FindControl("LabelNoItemsMsg");
            this.LabelFilterMessage = (Label)this.Page.FindControl("LabelFilterMessage");

            SPWebCache = new Hashtable();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("QueryString: {0}", Request.QueryString);
            }
            
            #region Read Query Parameters...

            // GetQueryString returns the empty string for a missing key, so _columns and _filter
            // are never null here.
            _columns = GetQueryString("co");
            // GetQueryStringBool treats "1", "true" and "-1" as true and "0" and "false" as false;
            // any other unparsable value falls back to the default given here.
            _columns_sortable = GetQueryStringBool("cs", false);
            _validateSharePointItems = GetQueryStringBool("vl", false);
            _siteScope_AllSites = GetQueryStringBool("sp", false);
            _showSites = GetQueryStringBool("c3", true);
            _showProcessTime = GetQueryStringBool("c4", true);
            _showDueDate = GetQueryStringBool("c5", true);
            _showTaskName = GetQueryStringBool("c6", true);
            _showLoggedInAs = GetQueryStringBool("la", true);
            _showSearch = GetQueryStringBool("ss", true);
            _showColorWarnings = GetQueryStringBool("sc", true);
            _showSiteControl = GetQueryStringBool("ssc", true);
            // Math.Max keeps the page size at least 1, e.g. ps=0 or ps=-3 becomes 1, which both
            // GridView paging and the DetailView trimming in LoadData rely on.
            _pageSize = Math.Max(GetQueryStringInt("ps", 4), 1);
            _gridHeight = GetQueryStringInt("gh", 200);
            // Later compared by exact string against OverflowBehaviorType names; a value matching
            // none of the four branches leaves GridView1 with its markup settings.
            _overFlowBehavior = GetQueryString("ob", OverflowBehaviorType.PreviousAndNext.ToString());
            _dueDateFormat = GetQueryString("df");
            // GetQueryStringInt also accepts names such as "DueDate", mapping them to numbers
            // before GetAllCookies chooses a sort expression.
            _sortColumn = GetQueryStringInt("st", 0);
            _sortDirection = GetQueryString("sd", SortDirectionType.Ascending.ToString());
            _filter = GetQueryString("ft");
            _emptyMessage = GetQueryString("em", "You currently have no active ZenteVex assignments.");
            _webpart_ID = GetQueryString("wp");
            _editmode = GetQueryStringBool("emode", false);

            #endregion

            // The tooltips are only needed when the site buttons are shown; UpdateSiteFilter hides
            // both buttons otherwise.
            if (_showSiteControl)
            {
                this.ImageButtonAllSites.ToolTip = LoadResource("Common.AllSites");
                this.ImageButtonThisSite.ToolTip = LoadResource("Common.ThisSite");
            }

            // The configuration is scoped to the context web's URL; the threshold defaults to "7"
            // and Convert.ToInt32 throws if the configured value is not numeric.
            this.theWeb = SPControl.GetContextWeb(this.Context);
            this.theConfigurationContext = new SVConfigurationContext(theWeb.Url);
            IConfigurationFactory theConfigurationFactory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
            this.theConfiguration = theConfigurationFactory.GetConfiguration(theConfigurationContext);
            this.theColorWarningThreshold = Convert.ToInt32(theConfiguration.GetValue("ColorWarningThreshold", "7"));
            this.theColorWarningThresholdUnits = theConfiguration.GetValue("ColorWarningThresholdUnits", "days");

            if (logger.IsDebugEnabled)
            {
                logger.Debug("ColorWarningThreshold: {0}", theColorWarningThreshold);
                logger.Debug("ColorWarningThresholdUnits: {0}", theColorWarningThresholdUnits);
            }

            // Full width is the default; only the Scrolling branch narrows it.
            this.GridView1.Width = new Unit(100, UnitType.Percentage);

            // Exactly one of the four overflow modes applies: numeric pages, a trimmed detail view
            // with footer, previous/next paging, or a fixed-height scrolling panel.
            if (_overFlowBehavior.Equals(OverflowBehaviorType.AllPages.ToString()))
            {
                // Numeric
                this.GridView1.AllowPaging = true;
                this.GridView1.PageSize = _pageSize;
                this.GridView1.PagerSettings.Mode = PagerButtons.Numeric;
            }
            else if (_overFlowBehavior.Equals(OverflowBehaviorType.DetailView.ToString()))
            {
                this.GridView1.AllowPaging = false;
                // Paging is off; LoadData later cuts the table down to _pageSize rows and decides
                // again whether the footer stays visible.
                this.PanelFooter.Visible = true;
            }
            else if (_overFlowBehavior.Equals(OverflowBehaviorType.PreviousAndNext.ToString()))
            {
                // Mode = PreviousNext
                this.GridView1.AllowPaging = true;
                this.GridView1.PageSize = _pageSize;
                this.GridView1.PagerStyle.HorizontalAlign = HorizontalAlign.Right;
                // GridView1_RowCreated only adds its "(Items x to y)" label when this NextPrevious
                // mode is active.
                this.GridView1.PagerSettings.Mode = PagerButtons.NextPrevious;
            }
            else if (_overFlowBehavior.Equals(OverflowBehaviorType.Scrolling.ToString()))
            {
                this.GridView1.AllowPaging = false;

                //IE renders the table wider than 100% if there is a scroll bar, make the table width 98% to avoid redering the table with horizontal scroll bar.
                this.GridView1.Width = new Unit(98, UnitType.Percentage);

                // Only a positive height turns the panel into a fixed-height vertical scroller;
                // zero or a negative gh leaves the panel growing with the grid.
                if (_gridHeight > 0)
                {
                    this.SVWidgetPanel.Height = new Unit(_gridHeight, UnitType.Pixel);
                    this.SVWidgetPanel.ScrollBars = ScrollBars.Vertical;
                }
            }

            // Runs on every request, postbacks included, as it is the only place the custom
            // TemplateFields are added to GridView1.
            AddSharePointColumns();

            // Read with the site and web IDs as scope and defaulting to "true"; the result feeds
            // the form links built in RenderTableRow.
            _showFormProcessingPage = SVUtility.IsAffirmative(theConfiguration.GetValue("FormProcessingPage", "true", theWeb.Site.ID.ToString(), theWeb.ID.ToString(), null));

            trace_logger.Exiting();
        }

        /// <summary>
        /// Initial page load code.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void Page_Load(object sender, EventArgs e)
        {
            trace_logger.Entering();
            string target = Request.Form[postEventSourceID];

            // First request only: show the user label, restore state from cookies and then apply
            // the site scope from the request.
            if (!this.Page.IsPostBack)
            {
                if (_showLoggedInAs)
                {
                    // Name and e-mail are HTML-encoded because the label text is written into the
                    // page as markup.
                    this.LabelCurrentUser.Text = "&nbsp;&nbsp;&nbsp;Logged in as:&nbsp;&nbsp;&nbsp;" + SPEncode.HtmlEncode(theWeb.CurrentUser.Name) + "&nbsp;(" + SPEncode.HtmlEncode(theWeb.CurrentUser.Email) + ")";
                }

                // Shows the message from the license manager's results in the expire-notice label.
                this.LabelExpireNotice.Text = SVLicenseManager.GetInstance().Results.Message;
                GetAllCookies();
                // Written after GetAllCookies, so on a first load the scope from the request
                // always replaces a site filter restored from the cookie.
                SetViewState(TASKLIST_SITEFILTER, (_siteScope_AllSites) ? SITEFILTER_ALLSITES : SITEFILTER_THISSITE);
            }
            
            // Runs on every request so the site button images match the filter held in view state.
            UpdateSiteFilter();

            // Set early from the request value; LoadData may later swap in a resource string when
            // the message is empty.
            this.LabelNoItemsMsg.Text = SPEncode.HtmlEncode(_emptyMessage);            
            this.LabelCurrentUser.Visible = _showLoggedInAs;
            this.PanelFilter.Visible = _showSearch;            
            this.LabelFilterMessage.Visible = _showSearch;

            #region Turn off caching etc...

            if (!_showSearch)
            {
                // Without the search panel the filter message text set by GetSQL would have no
                // visible purpose, so it is cleared.
                this.LabelFilterMessage.Text = "";
            }

            // Private cacheability keeps shared caches from storing a page that lists one user's
            // assignments.
            Response.Cache.SetCacheability(HttpCacheability.Private);

            #endregion

            trace_logger.Exiting();
        }

        /// <summary>
        /// Runs after postback events such as sorting, paging, filter and site buttons have updated
        /// view state and controls, so LoadData binds the final state of the request.
        /// </summary>
        protected void Page_LoadComplete(object sender, EventArgs e)
        {
            LoadData();
        }

        protected void Page_Unload(object sender, EventArgs e)
        {
            // Each pair was added by GetSPWeb or GetSPWebImpersonated; disposing them here, after
            // rendering, releases the webs the rows used.
            foreach (SiteWebPair objPair in objImpersonatedPairs)
            {
                ((IDisposable)objPair).Dispose();
            }
            // Both collections are cleared so no disposed SPWeb remains reachable from the cache.
            objImpersonatedPairs.Clear();
            objImpersonatedCache.Clear();
        }

        protected void GridView1_RowCreated(object sender, GridViewRowEventArgs e)
        {
            trace_logger.Entering();

            // Cells 3 to 6 are fixed positions in the markup: site, process time, due date and
            // task name, hidden in both header and data rows so columns stay aligned.
            if (e.Row.RowType == DataControlRowType.DataRow || e.Row.RowType == DataControlRowType.Header)
            {
                // The site column shows only when _showSites is on and the filter is all sites;
                // with this-site filtering every row has the same site.
                e.Row.Cells[3].Visible = (_showSites) ? GetViewState(TASKLIST_SITEFILTER).Equals(SITEFILTER_ALLSITES) : _showSites;
                e.Row.Cells[4].Visible = _showProcessTime;
                e.Row.Cells[5].Visible = _showDueDate;
                e.Row.Cells[6].Visible = _showTaskName;
            }
            else if (e.Row.RowType == DataControlRowType.Pager)
            {
                // Example: PageIndex 2 and PageSize 4 give first = 1 + 2*4 = 9; with 3 rows
                // counted in GridView1.Rows when the pager row is created, last = 9 + 3 - 1 = 11,
                // shown as "(Items 9 to 11)".
                if (GridView1.PagerSettings.Mode == PagerButtons.NextPrevious)
                {
                    //
                    // Get starting number for paging
                    //
                    int firstStaringNumber = 1 + (GridView1.PageIndex * GridView1.PageSize);
                    int lastStaringNumber = firstStaringNumber + GridView1.Rows.Count - 1;

                    //
                    // Add Starting Num label
                    // 				
                    Literal lit = new Literal();
                    lit.Text = "(Items " + firstStaringNumber + " to " + lastStaringNumber + ")&nbsp;";
                    TableCell cell1 = new TableCell();
                    cell1.Controls.Add(lit);

                    // Add to container
                    TableRow containerRow = (TableRow)e.Row.Cells[0].Controls[0].Controls[0];
                    containerRow.Controls.AddAt(0, cell1);
                    containerRow.VerticalAlign = VerticalAlign.Middle;
                }
            }

            trace_logger.Exiting();
        }

        protected void GridView1_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            trace_logger.Entering();

            // The row type is compared by its name; every other row type, including pager and
            // footer, goes to RenderTableRow, which tolerates missing labels and a null DataItem.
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
        /// Called when a column header is clicked.
        /// </summary>
        protected void GridView1_Sorting(object sender, GridViewSortEventArgs e)
        {
            trace_logger.Entering();

            // Clicking the same expression again toggles Ascending to Descending; a new column, or
            // a second click on a descending column, goes back to Ascending.
            string strSortDesc = SortDirectionType.Ascending.ToString();

            string sortExp = GetViewState(TASKLIST_SORTEXPRESSION);
            if (sortExp != null && sortExp == e.SortExpression)
            {
                string dir = GetViewState(TASKLIST_SORTDIRECTION);

                if (GetViewState(TASKLIST_SORTDIRECTION) == SortDirectionType.Ascending.ToString())
                {
                    strSortDesc = SortDirectionType.Descending.ToString();
                }
            }

            // Nothing is sorted here: LoadData reads these keys at LoadComplete, and
            // TASKLIST_SORTCOLUMN mirrors the expression so RenderTableHeader can draw the arrow.
            SetViewState(TASKLIST_SORTDIRECTION, strSortDesc);
            SetViewState(TASKLIST_SORTEXPRESSION, e.SortExpression);
            SetViewState(TASKLIST_SORTCOLUMN, e.SortExpression);

            trace_logger.Exiting();
        }

        protected void GridView1_PageIndexChanging(object sender, GridViewPageEventArgs e)
        {
            trace_logger.Entering();

            // Only the index changes; LoadData rebinds the whole table at LoadComplete with this
            // page selected.
            GridView1.PageIndex = e.NewPageIndex;

            trace_logger.Exiting();
        }

        protected void ImageButtonThisSite_Click(object sender, ImageClickEventArgs e)
        {
            trace_logger.Entering();

            // GetSQL and the SVAssignment query add their site clauses when this value is present,
            // so the rebind shows only the current web.
            SetViewState(TASKLIST_SITEFILTER, SITEFILTER_THISSITE);
            UpdateSiteFilter();

            trace_logger.Exiting();
        }

        protected void ImageButtonAllSites_Click(object sender, ImageClickEventArgs e)
        {
            trace_logger.Entering();

            // The empty value removes both site clauses from the queries run by LoadData.
            SetViewState(TASKLIST_SITEFILTER, SITEFILTER_ALLSITES);
            UpdateSiteFilter();

            trace_logger.Exiting();
        }

        protected void RadioButtonListSites_SelectedIndexChanged(object sender, EventArgs e)
        {
            trace_logger.Entering();

            // Do Nothing.

            trace_logger.Exiting();
        }
              
        /// <summary>
        /// Nothing to do: the postback alone makes LoadData run, and GetSQL reads
        /// TextBoxFilter.Text to build the filter clause.
        /// </summary>
        protected void ImageButtonFilter_Click(object sender, ImageClickEventArgs e)
        {
            trace_logger.Entering();

            // Do Nothing.

            trace_logger.Exiting();
        }

        protected void ImageButtonCancelFilter_Click(object sender, ImageClickEventArgs e)
        {
            trace_logger.Entering();
            // Clearing the box before LoadComplete makes GetSQL drop the LIKE clause and
            // SetAllCookies store an empty filter.
            TextBoxFilter.Text = "";

            trace_logger.Exiting();
        }

        #endregion

        #region Helper Methods...

        /// <summary>
        /// Loads the data from the database.
        /// </summary>
        private void LoadData()
        {            
            trace_logger.Entering();

            #region Get the tasks from the database...

            // dt receives the workflow rows and becomes the bound table; DT holds SVAssignment
            // rows that are copied into dt one by one.
            DataTable dt = new DataTable();
            DataTable DT = new DataTable();

            // Passed as the row limit to the filter and validation helpers, so neither caps the
            // row count.
            int theMaxRows = int.MaxValue;
                                                                
            // The wrapper supplies the workflow context and is disposed in the finally block even
            // when a query throws.
            ContextWrapper contextWrapper = SVUtility.GetContextWrapper(theConfigurationContext);            

            try
            {
                WFContext ctx = contextWrapper.GetContext();

                #region Get the ZenteVex Admin Tasks (Stored in SharePoint)..
               
                // GetSQL also sets LabelFilterMessage as a side effect, so it must run during this
                // request's data load.
                string sql = this.GetSQL();
                // Selects the user's status-2 SVAssignment rows whose ReferenceId has no WFPROCESS
                // row, so items already in a workflow process are not listed twice.
                string svAssigned = @"SELECT SVAssignment.AssignedDate, SVAssignment.ID,SVAssignment.Status, SVAssignment.Assignee, SVAssignment.DueDate,SVAssignment.WebGuid, SVAssignment.SiteGuid, SVAssignment.ReferenceID, SVAssignment.AssignedDate  from SVAssignment Where SVAssignment.Status=2 and SVAssignment.Assignee = @assignee";

                if (GetViewState(TASKLIST_SITEFILTER).Equals(SITEFILTER_THISSITE))
                {
                    svAssigned += " and WebGuid = @webGuid";
                }

                svAssigned += " and Not Exists(Select ReferenceId from WFPROCESS Where WFPROCESS.ReferenceId = SVAssignment.ReferenceId)";

                // Both queries run inside the database impersonator scope, which ends when the
                // using block is left.
                using (ISVCoreImpersonator databaseImpersonator = SVCoreUtility.GetDatabaseImpersonator(GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration()))
                {
                    System.Data.SqlClient.SqlConnection conn = ctx.getConn();
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("sql: {0}", sql);
                        logger.Debug("SVAssignmentSQL : {0}", svAssigned);
                    }
                    System.Data.SqlClient.SqlDataAdapter da = new System.Data.SqlClient.SqlDataAdapter(sql, conn);
                    // Both parameters are always added; GetSQL only references @thisSite and
                    // @filter when the site or filter clause is present.
                    da.SelectCommand.Parameters.AddWithValue("@thisSite", theWeb.ServerRelativeUrl);
                    // The filter text is wrapped in % for a contains match, e.g. "inv" becomes
                    // "%inv%".
                    da.SelectCommand.Parameters.AddWithValue("@filter", "%" + TextBoxFilter.Text + "%");
                    da.Fill(dt);

                    da = new System.Data.SqlClient.SqlDataAdapter(svAssigned, conn);
                    // @webGuid is supplied even when the site clause was not appended.
                    da.SelectCommand.Parameters.AddWithValue("@assignee", theWeb.CurrentUser.LoginName);
                    da.SelectCommand.Parameters.AddWithValue("@webGuid", theWeb.ID.ToString());
                    da.Fill(DT);


                    if (DT.Rows.Count > 0)
                    {
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("SVAssignmentSQL query record count: {0}", DT.Rows.Count);
                        }
                        string siteguid = string.Empty, webguid = string.Empty;
                        for (int i = 0; i < DT.Rows.Count; i++)
                        {
                            // Each new row takes the column layout of the workflow query;
                            // ProcessId 0 marks it as an SVAssignment row, which GetItemLink later
                            // checks, and AssignmentType 3 gives it the activity icon and colors.
                            DataRow newrow = dt.NewRow();
                            newrow["ProcessId"] = 0;
                            newrow["AssignmentId"] = DT.Rows[i]["ID"];
                            newrow["AssignmentType"] = 3;
                            newrow["ActivityName"] = string.Empty;
                            newrow["AssignmentStatusCode"] = DT.Rows[i]["Status"];
                            newrow["AssignmentActor"] = DT.Rows[i]["Assignee"];
                            newrow["DueDate"] = DT.Rows[i]["DueDate"];
                            // The chained assignment stores the Guid text in the row and keeps it
                            // for the cache lookup below.
                            newrow["Context"] = webguid = DT.Rows[i]["WebGuid"].ToString();
                            newrow["Context2"] = siteguid = DT.Rows[i]["SiteGuid"].ToString();

                            // Lower-cased because theWebs is keyed by the lower-case pair.Web.ID,
                            // so Guids differing only in case hit the same entry.
                            webguid = webguid.ToLower();
                            if (theWebs[webguid] == null)
                            {
                                // The pair is disposed at the end of the using block; only the URL
                                // string outlives it.
                                using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(new Guid(siteguid), new Guid(webguid)))
                                {
                                    theWebs[pair.Web.ID.ToString().ToLower()] = pair.Web.ServerRelativeUrl;                                    
                                }
                            }

                            newrow["ContextPath"] = theWebs[webguid];

                            newrow["ReferenceId"] = DT.Rows[i]["ReferenceID"];
                            newrow["ProcessName"] = string.Empty;
                            newrow["ProcessDefName"] = string.Empty;
                            newrow["CreationDate"] = DT.Rows[i]["AssignedDate"];
                            newrow["AssignedDate"] = DT.Rows[i]["AssignedDate"];
                            dt.Rows.Add(newrow);
                        }
                        conn.Close();
                        // AcceptChanges moves the merged rows out of the Added state, which
                        // matters because RenderTableRow hides Added rows that have no list item.
                        dt.AcceptChanges();
                    }

                    // Only the seven known SQL expressions, and not custom CUS_ columns, are
                    // sorted here; GetSortingColumn maps the qualified name to the DataTable
                    // column, e.g. "WFASSIGNMENT.DueDate" becomes "DueDate" followed by what
                    // SVUtility.GetSqlSortDirection returns for the stored direction.
                    if (!IsSharePointColumn(GetViewState(TASKLIST_SORTEXPRESSION)) && IsValidColumn(GetViewState(TASKLIST_SORTEXPRESSION)))
                    {
                        string strExpression = "%SORTEXPRESSION% %SORTDIRECTION%";

                        string actCol = GetSortingColumn(GetViewState(TASKLIST_SORTEXPRESSION));
                        strExpression = strExpression.Replace("%SORTEXPRESSION%", actCol);
                        strExpression = strExpression.Replace("%SORTDIRECTION%", SVUtility.GetSqlSortDirection(GetViewState(TASKLIST_SORTDIRECTION)));
                        dt.DefaultView.Sort = strExpression;
                    }
                }
                #endregion

                #region Filter...

                // The configured filter is applied through SVUtility.GetFilteredDataRows only when
                // its text is non-empty.
                if (_filter != null)
                {
                    int nLength = _filter.Length;

                    if (!nLength.Equals(0))
                    {
                        SVUtility.GetFilteredDataRows(ctx, dt, _filter, theWeb.CurrentUser, theMaxRows);
                    }
                }

                #endregion
            }
            finally
            {
                // Runs whether or not the queries succeeded.
                if (contextWrapper != null)
                {
                    ((IDisposable)contextWrapper).Dispose();
                }
            }

            #endregion

            #region Validate the rows against SharePoint...

            // Validation runs inside SVCoreUtility.RunWithElevatedPrivileges with four fresh
            // Hashtables handed to SVUtility.GetValidDataRows.
            if (_validateSharePointItems)
            {
                Hashtable theWebStatuses = new Hashtable();
                Hashtable theListStatuses = new Hashtable();
                Hashtable theReferenceIdStatuses = new Hashtable();
                Hashtable theReferenceIdToListItem = new Hashtable();

                SVCoreUtility.RunWithElevatedPrivileges(
                    delegate()
                    {
                        SVUtility.GetValidDataRows(
                            dt,
                            theWebStatuses,
                            theListStatuses,
                            theReferenceIdStatuses,
                            theMaxRows,
                            theReferenceIdToListItem);

                        // Commits whatever row changes the validation made before sorting and
                        // trimming.
                        dt.AcceptChanges();
                    });
            }

            #endregion
           
            #region Add the columns & sort...
		
            // Custom field values become real DataTable columns only when sortable; otherwise
            // RenderSharePointRow fills the template labels row by row during binding.
            if (_columns_sortable && _columns.Trim() != string.Empty)
            {
                LoadSharePointRows(dt);

                //
                // dt.DefaultView.Sort does not work for sharepoint columns as by default 
                // there are no columns for these columns i.e. these columns are added explicitly by us .
                // Our current column for sorting is stored in GetViewState(TASKLIST_SORTEXPRESSION)
                // 
                if (IsSharePointColumn(GetViewState(TASKLIST_SORTEXPRESSION)) && dt.Columns.Contains(GetViewState(TASKLIST_SORTEXPRESSION)))
                {
                    dt.DefaultView.Sort = GetViewState(TASKLIST_SORTEXPRESSION) + " " + SVUtility.GetSqlSortDirection(GetViewState(TASKLIST_SORTDIRECTION));
                }
            }

            #endregion

            #region Detail View: Show Only a Few Rows...

            // Example: 10 rows and _pageSize 4 give theLength 6; deleting DefaultView[4] six times
            // removes view rows 5 to 10 in sorted order and keeps the first four, and
            // AcceptChanges then removes them from the table.
            if (_overFlowBehavior.Equals(OverflowBehaviorType.DetailView.ToString()))
            {
                if (dt != null && dt.Rows.Count > _pageSize)
                {
                    // Only display _pageSize or less.
                    int theLength = dt.Rows.Count - _pageSize;
                    for (int index = 0; index < theLength; index++)
                    {
                        dt.DefaultView[_pageSize].Delete();
                    }

                    dt.AcceptChanges();

                    // The footer shows only when rows were actually cut off.
                    this.PanelFooter.Visible = true;
                }
                else
                {
                    this.PanelFooter.Visible = false;
                }
            }

            #endregion

            #region Handle Empty Messages...

            // The empty message appears only when there are no rows and no search text; during a
            // search the filter message label reports the result instead.
            this.LabelNoItemsMsg.Visible = dt.Rows.Count.Equals(0) && TextBoxFilter.Text.Length.Equals(0);

            if (this.LabelNoItemsMsg.Visible)
            {
                // Reached only when the request passed an empty message value, since the default
                // in Page_Init is non-empty.
                if (this._emptyMessage.Length.Equals(0))
                {
                    this._emptyMessage = SVUtility.GetString("TaskListWebPart.NoActiveAssignments");
                }

                this.LabelNoItemsMsg.Text = SPEncode.HtmlEncode(this._emptyMessage);
            }

            #endregion

            #region Bind, Write Cookies...

            // An empty source makes GridView skip the header, so a blank row is inserted; it stays
            // in the Added state, finds no list item and is hidden by RenderTableRow.
            if (dt.Rows.Count == 0)
            {
                DataView view = dt.DefaultView;
                view.Table.Rows.InsertAt(view.Table.NewRow(), 0);
            }

            this.GridView1.DataSource = dt;
            this.GridView1.DataBind();

            // Written after binding so the cookie captures the sort, filter and site state this
            // request ended with.
            SetAllCookies();

            #endregion

            trace_logger.Exiting();
        }

        /// <summary>
        /// Returns the SQL for the active tasks.
        /// </summary>
        private string GetSQL()
        {
            trace_logger.Entering();

            #region Get the SQL Query...

            // The placeholders %ACTOR%, %SITECLAUSE% and %FILTERCLAUSE% are replaced below; the
            // query keeps active processes, non-history assignments with status 1 or 2, and
            // activity types 3 or 4.
            string sql = @"SELECT
		                 WFASSIGNMENT.ProcessId
                        ,WFASSIGNMENT.AssignedDate
		                ,WFASSIGNMENT.ID AS AssignmentId
		                ,WFACTDEF.Type AS AssignmentType
		                ,WFACTDEF.Name AS ActivityName
		                ,WFASSIGNMENT.Status AS AssignmentStatusCode
		                ,WFASSIGNMENT.Actor AS AssignmentActor
		                ,WFASSIGNMENT.DueDate
		                ,WFPROCDEF.Context
		                ,WFPROCDEF.Context2
		                ,WFPROCDEF.ContextPath
		                ,WFPROCESS.ReferenceId
		                ,WFPROCESS.TaskItemTitle AS ProcessName
		                ,WFPROCDEF.Name AS ProcessDefName
		                ,WFPROCESS.CreationDate
		                FROM  WFASSIGNMENT WITH (NOLOCK)
		                INNER JOIN  WFPROCESS ON WFASSIGNMENT.ProcessId = WFPROCESS.ID
		                INNER JOIN  WFPROCDEF ON WFPROCESS.DefId = WFPROCDEF.ID
		                INNER JOIN WFACTDEF ON WFPROCDEF.ID = WFACTDEF.PROCID AND WFASSIGNMENT.InternalTag = WFACTDEF.InternalTag
		                WHERE (WFPROCESS.Inactive = 0)
		                AND lower(WFASSIGNMENT.Actor) = '%ACTOR%'
                        %SITECLAUSE%
		                AND (WFACTDEF.Type =4 OR WFACTDEF.Type =3)
		                AND  WFASSIGNMENT.History = 0
		                AND (WFASSIGNMENT.Status=2 OR WFASSIGNMENT.Status=1)
		                %FILTERCLAUSE%";

            #region Actor...

            string actor = theWeb.CurrentUser.LoginName;
            // The login name is inlined as a SQL literal with single quotes doubled, e.g. o'neil
            // becomes o''neil, keeping it inside the quoted string.
            sql = sql.Replace("%ACTOR%", actor.Replace("'", "''"));

            #endregion

            #region Site Portion...
            string siteClause = "";
            // The clause names @thisSite, which LoadData binds to the current web's
            // server-relative URL.
            if (this.GetViewState(TASKLIST_SITEFILTER).Equals(SITEFILTER_THISSITE))
            {
                logger.Info("Adding site clause.");
                siteClause = " AND WFPROCDEF.ContextPath=@thisSite";
            }
            sql = sql.Replace("%SITECLAUSE%", siteClause);
            #endregion

            #region Optional Filter...

            string theFilterClause = "";
            // A non-empty search box adds three LIKE tests on @filter and sets LabelFilterMessage
            // to the encoded search text; otherwise the label shows the all-items string.
            if (!this.TextBoxFilter.Text.Length.Equals(0))
            {
                logger.Info("Adding filter clause.");
                this.LabelFilterMessage.Text = string.Format(SVUtility.GetString("AdminWebPart.SearchingOn"), SPEncode.HtmlEncode(TextBoxFilter.Text));
                theFilterClause = " AND (WFPROCESS.Name LIKE @filter";
                theFilterClause += " OR WFPROCESS.TaskItemTitle LIKE @filter";
                theFilterClause += " OR WFACTDEF.Name LIKE @filter)";
            }
            else
            {
                this.LabelFilterMessage.Text = SVUtility.GetString("AdminWebPart.ShowingAllItems");
            }
            sql = sql.Replace("%FILTERCLAUSE%", theFilterClause);
            #endregion

            #endregion

            trace_logger.Exiting();

            return sql;
        }

        private string GetProcessName(DataRow row, SPListItem theListItem)
        {
            trace_logger.Entering();

            // SVAssignment rows carry an empty ProcessName, so those fall back to the list item's
            // Title.
            string processName = RowField(row, "ProcessName");

            if (processName.Length.Equals(0))
            {
                logger.Info("Using ListItem.");
                processName = SVCoreUtility.GetListItemValueString(theListItem, "Title");
            }

            trace_logger.Exiting();

            return processName;
        }

        #region Custom Columns...

        protected void LoadSharePointRows(DataTable dt)
        {
            trace_logger.Entering();

            // Each custom index becomes a string column first, so every row can be assigned below
            // even when its lookup fails.
            foreach (string strColumn in theColumnIndexes)
            {
                dt.Columns.Add(strColumn, Type.GetType("System.String"));
            }

            foreach (DataRow row in dt.Rows)
            {
                // GetListItem returns null when the item can't be found; the indexer below then
                // throws and the catch writes an empty string.
                SPListItem theListItem = GetListItem(row);                

                foreach (string theColumn in theColumnIndexes)
                {
                    try
                    {
                        // Strips the CUS_ prefix to get the SharePoint field name, e.g.
                        // "CUS_Assigned To" gives "Assigned To".
                        string idx = theColumn.Substring(CustomColumnPrefix.Length);

                        logger.Info("About to get the item.");
                        object theValue = theListItem[idx];
                        logger.Info("Got the item.");

                        if (theValue != null)
                        {
                            logger.Info("Item was non-null.");
                            // DateTime.MinValue counts as no date, and the cell is left
                            // unassigned, holding DBNull.
                            if (theValue is DateTime && DateTime.MinValue.Equals((DateTime)theValue))
                            {
                                logger.Info("Item was an empty date.");
                            }
                            else if (theColumn == "Approval Status")
                            {
                                logger.Info("Setting approval status.");
                                row[theColumn] = ((SPModerationStatusType)Convert.ToInt32(theValue)).ToString();
                            }
                            else
                            {
                                logger.Info("Doing ToString() on object.");

                                string st = theValue.ToString();
                                if (st == null)
                                {
                                    st = "";
                                }
                                else
                                {
                                    // Non-null text goes through SVUtility.StripId before being
                                    // stored.
                                    st = SVUtility.StripId(st);
                                }
                                row[theColumn] = st;                                
                            }
                        }
                        else
                        {
                            logger.Info("Value was null.  Setting to empty string.");
                            row[theColumn] = "";
                        }
                    }
                    catch (Exception)
                    {
                        // Any failure, such as an unknown field name, yields an empty cell so one
                        // bad column does not stop the row loop.
                        logger.Info("Exception thrown.  Continuing.");
                        row[theColumn] = "";
                    }
                }
            }
            trace_logger.Exiting();
        }

        #endregion


        private SPWeb GetSPWeb(DataRow row)
        {            
            trace_logger.Entering();

            // Rows from the context web reuse theWeb; others are opened once and cached in
            // SPWebCache by Guid.
            SPWeb theSPWeb = this.theWeb;
            string siteGuid;
            string webGuid = this.RowField(row, "Context");

            if (logger.IsDebugEnabled)
            {
                logger.Debug("WebGuid: {0}", webGuid);
            }

            // new Guid throws FormatException for malformed Context text; callers reach this
            // through GetSPWebImpersonated and GetListItem, whose catch logs and returns null.
            Guid theWebGuid = new Guid(webGuid);

            if (!theSPWeb.ID.Equals(theWebGuid))
            {
                theSPWeb = (SPWeb)SPWebCache[theWebGuid];
                if (theSPWeb == null)
                {
                    logger.Info("Loading spWeb");
                    siteGuid = this.RowField(row, "Context2");
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("SiteID: {0}", siteGuid);
                    }
                    Guid theSiteGuid = new Guid(siteGuid);
                    SiteWebPair thePair = SVCoreUtility.GetSiteWebPair(theSiteGuid, theWebGuid);
                    // Recorded before use so Page_Unload disposes the pair; it is not disposed
                    // here because the returned web stays in use while rows bind.
                    objImpersonatedPairs.Add(thePair);
                    {
                        theSPWeb = thePair.Web;
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Loaded SPWeb: {0}", theSPWeb.Title);
                        }
                        SPWebCache.Add(theWebGuid, theSPWeb);
                    }
                }
            }

            trace_logger.Exiting();

            return theSPWeb;
        }

        private SPWeb GetSPWebImpersonated(DataRow pobjDataRow)
        {
            trace_logger.Entering();

            SPWeb objReturn = null;
            try
            {
                // Get the Web GUID
                string strWebGuid = RowField(pobjDataRow, "Context");
                // The cache key is the Context string exactly as stored in the row, so Guids in
                // different text forms get separate entries.
                if (objImpersonatedCache.ContainsKey(strWebGuid))
                {
                    objReturn = (SPWeb)objImpersonatedCache[strWebGuid];
                }

                if (objReturn == null)
                {
                    // Create the SPWeb object
                    Guid objSiteGuid;
                    logger.Info("Loading spWeb");

                    // Get Site GUID
                    string strSiteGuid = RowField(pobjDataRow, "Context2");
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("SiteID: {0}", strSiteGuid);
                    }
                    objSiteGuid = new Guid(strSiteGuid);

                    // The pair is opened inside SVCoreUtility.RunWithElevatedPrivileges, and the
                    // web it yields is cached and returned after the delegate finishes.
                    SVCoreUtility.RunWithElevatedPrivileges(delegate()
                    {
                        SiteWebPair objPair = SVCoreUtility.GetSiteWebPair(objSiteGuid, new Guid(strWebGuid));
                        objImpersonatedPairs.Add(objPair);
                        {
                            objReturn = objPair.Web;
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Loaded SPWeb: {0}", objReturn.Title);
                            }

                            objImpersonatedCache.Add(strWebGuid, objReturn);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // Any failure falls back to GetSPWeb, which opens the web without the elevated
                // call.
                logger.Error("An error occured while getting impersonated object. Going to call legacy method of getting SPWeb:" + ex.Message);
                objReturn = this.GetSPWeb(pobjDataRow);
            }
            trace_logger.Exiting();
            return objReturn;
        }

        private SPListItem GetListItem(DataRow row)
        {
            trace_logger.Entering();

            #region Get the SPListItem...

            // ReferenceID is the text SVUtility.GetListItem resolves inside the row's web.
            string strSPObjectId = this.RowField(row, "ReferenceID");

            SPListItem theListItem = null;

            if (logger.IsDebugEnabled)
            {
                logger.Debug("ReferenceID: {0}", strSPObjectId);
            }

            // Get the item.
            try
            {
                // Exceptions from opening the web or finding the item are logged and turned into a
                // null result, which callers treat as no list item.
                theListItem = SVUtility.GetListItem(strSPObjectId, GetSPWebImpersonated(row));
            }
            catch (Exception e)
            {
                logger.Error("An exception was thrown: {0}", e.ToString());
            }

            #endregion

            trace_logger.Exiting();

            return theListItem;
        }
    
        #region Custom Columns...
        
        /// <summary>
        /// Process columns parameter provided by the user.
        /// </summary>
        /// <returns></returns>
        private void AddSharePointColumns()
        {
            trace_logger.Entering();

            // STEP ONE: Set Defaults...
            string[] theColumnQueries = new string[0];
            // Both arrays start empty so IsSharePointColumn and the row loops work when no columns
            // are requested.
            theColumnIndexes = new string[0];

            #region Break the comma-separated values into two parallel string arrays.

            if (_columns != null && _columns.Length > 0)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Columns: {0}", _columns);
                }

                // theColumnQueries is comma-separated list of column names.
                theColumnQueries = SVUtility.SplitQuoted(_columns, ",", "\"");

                // theColumnIndexes is a comma-separated list of indexes that contain names with spaces and potential '|' symbols.
                theColumnIndexes = new string[theColumnQueries.Length];

                // Each entry is "Header|Field" or just "Field"; e.g. Owner|AssignedTo,Status gives
                // headers Owner and Status with indexes CUS_AssignedTo and CUS_Status, and text
                // after a second '|' is ignored.
                for (int count = 0; count < theColumnQueries.Length; count++)
                {
                    string[] items = theColumnQueries[count].Split(new char[] { '|' });

                    if (items.Length > 1)
                    {
                        theColumnQueries[count] = items[0];
                        theColumnIndexes[count] = items[1];
                    }
                    else
                    {
                        theColumnIndexes[count] = theColumnQueries[count];
                    }

                    theColumnIndexes[count] = CustomColumnPrefix + theColumnIndexes[count];

                    // Add SharePoint Columns to Output.
                    TemplateField tfield = new TemplateField();

                    // Only sortable columns get a SortExpression, which is the CUS_ index that
                    // GridView1_Sorting stores and IsSharePointColumn recognizes.
                    if (_columns_sortable)
                    {
                        tfield.SortExpression = theColumnIndexes[count];
                    }
                    tfield.HeaderText = theColumnQueries[count];

                    // The template receives header, index, sortable flag and this control's
                    // ViewState; RenderSharePointRow later looks up a Label whose ID equals the
                    // index.
                    tfield.ItemTemplate = new ProcessListGridViewTemplate(ListItemType.Item,
                        theColumnQueries[count],
                        theColumnIndexes[count], 
                        _columns_sortable,
                        this.ViewState);

                    GridView1.Columns.Add(tfield);
                }
            }
            #endregion
            
            trace_logger.Exiting();
        }

        #endregion

        #region Render...

        protected void RenderTableHeader(GridViewRowEventArgs e)
        {
            trace_logger.Entering();
            // GetViewState never returns null, so the StartsWith call in the default branch is
            // safe to reach.
            string theSortColumn = GetViewState(TASKLIST_SORTCOLUMN);

            foreach (TableCell headerCell in e.Row.Cells)
            {
                if (headerCell.Controls.Count > 0)
                {
                    try
                    {
                        // Headers whose first control is not a LinkButton throw an
                        // InvalidCastException that the empty catch swallows, leaving that cell
                        // untouched.
                        LinkButton headerControl = (LinkButton)headerCell.Controls[0];

                        if (!headerControl.Text.Length.Equals(0))
                        {

                            string theColumn = "";
                            // The header text is still a resource key here; known keys map to the
                            // SQL sort expression that the stored sort column is compared with.
                            switch (headerControl.Text)
                            {
                                case "AdminWebPart.Item":
                                    theColumn = "WFASSIGNMENT.AssignedDate";
                                    break;
                                case "AdminWebPart.Site":
                                    theColumn = "WFPROCDEF.ContextPath";
                                    break;
                                case "AdminWebPart.ProcessTime":
                                    theColumn = "WFPROCESS.CreationDate";
                                    break;
                                case "AdminWebPart.DueDate":
                                    theColumn = "WFASSIGNMENT.DueDate";
                                    break;
                                case "Common.ActivityName":
                                    theColumn = "WFACTDEF.Name";
                                    break;
                                default:
                                    if (theSortColumn.StartsWith(CustomColumnPrefix, StringComparison.InvariantCulture))
                                    {
                                        // Builds CUS_ plus the header text, so it matches the
                                        // stored sort column only when the header text equals the
                                        // field part of the column entry.
                                        theColumn = String.Format("{0}{1}", CustomColumnPrefix, headerControl.Text);
                                    }
                                    break;
                            }

                            // Translation happens after the switch, because the switch needs the
                            // untranslated key.
                            string translated = SVUtility.GetString(headerControl.Text);

                            if (translated != null && !translated.Length.Equals(0))
                            {
                                headerControl.Text = translated;
                            }

                            if (theSortColumn != null && theSortColumn.Equals(theColumn))
                            {
                                headerControl.Text += "&nbsp;";
                                Image img = new Image();
                                img.ImageUrl = "/_layouts/images/sortdown.gif";
                                // Up arrow for Ascending, down arrow for any other stored
                                // direction.
                                if (GetViewState(TASKLIST_SORTDIRECTION) == SortDirectionType.Ascending.ToString())
                                {
                                    img.ImageUrl = "/_layouts/images/sortup.gif";
                                }
                                headerCell.Controls.Add(img);
                            }
                        }
                    }
                    catch
                    {
                        // Do Nothing.
                    }
                }
            }

            trace_logger.Exiting();
        }

        protected void RenderTableRow(GridViewRowEventArgs e)
        {
            trace_logger.Entering();

            #region Process Time...

            // The label is bound to a creation time and is replaced by the elapsed time since
            // DateTime.UtcNow; e.g. 1 day 3h 5m 9s gives the with-days format with 1, 3, "05",
            // "09", and under one day the format without days gets hours, minutes and seconds.
            Label theProcessTimeLabel = (Label)e.Row.FindControl("LabelProcessTime");
            if (theProcessTimeLabel != null)
            {
                if (!theProcessTimeLabel.Text.Length.Equals(0))
                {
                    DateTime dt = Convert.ToDateTime(theProcessTimeLabel.Text);
                    TimeSpan ts = DateTime.UtcNow.Subtract(dt);
                    string strDisplay = "";
                    if (ts.Days == 0)
                    {
                        strDisplay = SVUtility.GetString("WebPart.TimeSpanFormatWithoutDays");
                        strDisplay = String.Format(strDisplay, ts.Hours, ts.Minutes.ToString("00"), ts.Seconds.ToString("00"));
                    }
                    else
                    {
                        strDisplay = SVUtility.GetString("WebPart.TimeSpanFormatWithDays");
                        strDisplay = String.Format(strDisplay, ts.Days, ts.Hours, ts.Minutes.ToString("00"), ts.Seconds.ToString("00"));
                    }
                    theProcessTimeLabel.Text = strDisplay;
                }
            }

            #endregion

            #region Due Date...

            Label theDueDateLabel = (Label)e.Row.FindControl("LabelDueDate");
            if (theDueDateLabel != null)
            {
                if (!theDueDateLabel.Text.Length.Equals(0))
                {
                    // The stored due date is converted by the context's svDT before formatting; an
                    // empty df gives DateTime's general format.
                    DateTime dt = Convert.ToDateTime(theDueDateLabel.Text);
                    dt = theConfigurationContext.svDT.GetLocalizedTime(dt);

                    theDueDateLabel.Text = dt.ToString(_dueDateFormat);
                }
            }

            #endregion

            // DataItem is null for header, pager and footer rows, so only data rows reach the list
            // item lookup.
            DataRowView rowView = (DataRowView)e.Row.DataItem;
            if (rowView != null)
            {

                DataRow theRow = rowView.Row;
                SPListItem theListItem = this.GetListItem(theRow);

                if (theListItem != null)
                {
                    string ctx = this.RowField(theRow, "Context");
                    string ctx2 = this.RowField(theRow, "Context2");
                    string assignmentActor = this.RowField(theRow, "AssignmentActor");
                    string[] stringSplit = assignmentActor.Split(new char[] { '\\' });
                    string actor = stringSplit[stringSplit.Length - 1];

                    long assignmentID = this.RowFieldLong(theRow, "AssignmentID");
                    string processName = this.RowField(theRow, "ProcessName");
                    // SVAssignment rows have no process name; the list's base template picks a
                    // display field through IListDisplayNameMap and that field's value becomes the
                    // name.
                    if (string.IsNullOrEmpty(processName))
                    {
                        IListDisplayNameMap listTemplateMapper = (IListDisplayNameMap)(InstanceFactory.GetInstance().GetClassInstance(typeof(IListDisplayNameMap)));
                        string displayField = listTemplateMapper.GetDisplayName((int)theListItem.ParentList.BaseTemplate);
                        processName = theListItem[displayField].ToString();
                    }

                    string referenceID = this.RowField(theRow, "ReferenceID");
                    // ReferenceID must contain at least one ';', because strReference[1] supplies
                    // the item ID for the form URLs.
                    string[] strReference = referenceID.Split(new char[] { ';' });
                    string thePath = this.RowField(theRow, "ContextPath");

                    // Form URLs come from the list's default view URL; the AllItems replacements
                    // only change anything when that URL contains "AllItems".
                    string strEditFormUrl = theListItem.ParentList.DefaultViewUrl + "?ID=" + strReference[1];
                    string strDispFormUrl = strEditFormUrl.Replace("AllItems", "DispForm");
                    strEditFormUrl = strEditFormUrl.Replace("AllItems", "EditForm");

                    // In the sortable case the values were already loaded into the DataTable by
                    // LoadSharePointRows.
                    if (!_columns_sortable)
                        RenderSharePointRow(e, theListItem);

                    string strDisplayUrl = "";
                    string strLink = "";
                    string strCompleteApproveReviewLink = "";
                    // Opens item links in the top window, outside any frame the web part sits in.
                    string strTarget = "target='_top'";

                    // Forms-library items get a fill-out-form link; all other items get a review
                    // page link with an approve/reject script.
                    if (SVCoreUtility.IsFormExList(theListItem.ParentList))
                    {
                        logger.Info("BRANCH: Item is in a FormEx list.");
                        strDisplayUrl = this.GetItemLink(theRow, theListItem);

                        if (strDisplayUrl == String.Empty)
                        {
                            logger.Info("Form definition not found.");
                            // An item whose form template can't be found is hidden rather than
                            // shown without a link.
                            e.Row.Visible = false;
                        }
                        else
                        {
                            // &#39 stands for the quote characters, since this script text is
                            // placed inside single-quoted onclick attributes.
                            strLink = "javascript:SVNavigateToTask(&#39" + strDisplayUrl + "&#39, " + _showFormProcessingPage.ToString().ToLower() + ")";
                            strCompleteApproveReviewLink = strLink;
                        }
                    }
                    else
                    {
                        SPFile spFile = theListItem.File;

                        if (spFile != null && spFile.Exists && spFile.InDocumentLibrary)
                        {
                            logger.Info("Item is a file.");

                            // Files in a document library link to the file itself; other items
                            // link to the list's display form.
                            strDisplayUrl = theListItem.ParentList.ParentWeb.Url + "/" + spFile.Url;
                        }
                        else
                        {
                            logger.Info("Item is a regular SharePoint list item.");
                            // Substring(37) takes the text after the first 37 characters, which
                            // equals strReference[1] when the part before ';' is 36 characters
                            // long.
                            strDisplayUrl = SVUtility.StripTrailingSlash(theListItem.ParentList.ParentWeb.ServerRelativeUrl) + "/" + SVUtility.GetDisplayForm(theListItem.ParentList) + "?ID=" + referenceID.Substring(37);
                        }

                        string strWebUrl = theListItem.ParentList.ParentWeb.Url;
                        string strProcessName = this.GetProcessName(theRow, theListItem);
                        // The review page receives the assignment and the URL-encoded target built
                        // above.
                        strDisplayUrl = "review.zentevex.aspx?AssignmentId=" + assignmentID + "&Target=" + SPEncode.UrlEncode(strDisplayUrl);
                        // Each value passed in the query part is URL-encoded and then
                        // script-encoded, because the whole string sits inside a single-quoted
                        // JavaScript argument.
                        strLink = "javascript:SVNavigateToZenteVexApproveRejectAspx('" + strWebUrl + "', 'ReferenceId=" + referenceID + "&AssignmentId=" + assignmentID + "&WebPath=" + SPEncode.ScriptEncode(SPEncode.UrlEncodeAsUrl(strWebUrl)) + "&ListName=" + SPEncode.ScriptEncode(SPEncode.UrlEncodeAsUrl(theListItem.ParentList.Title)) + "&FileName=" + SPEncode.ScriptEncode(SPEncode.UrlEncodeAsUrl(strProcessName)) + "')";
                        strCompleteApproveReviewLink = "javascript:SVNavigateTo(\"" + strDisplayUrl + "\")";
                    }

                    // Literals and row class are filled only when a link exists; hidden
                    // forms-library rows skip this.
                    if (strDisplayUrl != String.Empty)
                    {
                        Literal theItemScriptLiteral = (Literal)e.Row.FindControl("LiteralNameScript");
                        if (theItemScriptLiteral != null)
                        {
                            // The script literal uses the row's UniqueID, the same id GetItemCell
                            // gives the item's table, linking the script to the markup.
                            theItemScriptLiteral.Text = this.GetItemJavaScript(e.Row.UniqueID, theRow, strDispFormUrl, strEditFormUrl, strDisplayUrl, strLink);
                        }

                        Literal theItemLiteral = (Literal)e.Row.FindControl("LiteralItem");
                        if (theItemLiteral != null)
                        {
                            theItemLiteral.Text = this.GetItemCell(
                                assignmentID.ToString(),
                                e.Row.UniqueID,
                                SPEncode.HtmlEncode(processName),
                                strCompleteApproveReviewLink,
                                strDisplayUrl,
                                strTarget
                                );
                        }

                        Literal theIconLiteral = (Literal)e.Row.FindControl("LiteralIcon");
                        if (theIconLiteral != null)
                        {
                            theIconLiteral.Text = this.GetIconCell(
                                this.RowFieldInt(theRow, "AssignmentType"),
                                this.RowFieldDateTime(theRow, "DueDate"),
                                strCompleteApproveReviewLink,
                                strDisplayUrl
                                );
                        }

                        e.Row.CssClass = this.GetRowClass(this.RowFieldInt(theRow, "AssignmentType"), this.RowFieldDateTime(theRow, "DueDate"));
                    }
                }
                else
                {
                    logger.Info("ListItem is null.");

                    // Review Tasks... (i.e. approved to be reviewed by others after the assignment is made).
                    if (theRow != null)
                    {
                        // Database rows are Unchanged after the adapter's fill, and merged rows
                        // were accepted in LoadData, so this hides the blank placeholder inserted
                        // for an empty table.
                        if (theRow.RowState == DataRowState.Added)
                        {
                            e.Row.Visible = false;
                        }
                    }
                }
            }

            trace_logger.Exiting();
        }

        protected void RenderSharePointRow(GridViewRowEventArgs e, SPListItem theListItem)
        {
            trace_logger.Entering();

            foreach (string theColumn in theColumnIndexes)
            {
                // Columns whose template has no matching Label are skipped.
                Label theLabel = (Label)e.Row.FindControl(theColumn);

                if (theLabel != null)
                {
                    try
                    {
                        string idx = theColumn.Substring(CustomColumnPrefix.Length);

                        logger.Info("About to get the item.");
                        object theValue = theListItem[idx];
                        logger.Info("Got the item.");

                        if (theValue != null)
                        {
                            logger.Info("Item was non-null.");
                            // DateTime.MinValue counts as no date and shows as blank.
                            if (theValue is DateTime && DateTime.MinValue.Equals((DateTime)theValue))
                            {
                                logger.Info("Item was an empty date.");
                                theLabel.Text = "";
                            }
                            else if (theColumn == "Approval Status")
                            {
                                logger.Info("Setting approval status.");
                                theLabel.Text = ((SPModerationStatusType)Convert.ToInt32(theValue)).ToString();
                            }
                            else
                            {
                                logger.Info("Doing ToString() on object.");

                                string st = theValue.ToString();
                                if (st == null)
                                {
                                    st = "";
                                }
                                else
                                {
                                    // The value is HTML-encoded here because the label renders its
                                    // text as markup.
                                    st = HttpUtility.HtmlEncode(SVUtility.StripId(st));
                                }

                                theLabel.Text = st;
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
                        // Any lookup failure, including a null list item, leaves the label blank.
                        theLabel.Text = "";
                    }
                }
            }

            trace_logger.Exiting();
        }

        #region Render HTML...

        /// <summary>
        /// The CSS Classname to use when rendering rows.
        /// </summary>
        /// <param name="ActivityDefType"></param>
        /// <param name="DueDate"></param>
        /// <returns></returns>
        private string GetRowClass(int ActivityDefType, DateTime DueDate)
        {
            trace_logger.Entering();
            string theRowClass = "";

            // Enable highligting?
            if (_showColorWarnings && !DueDate.Equals(DateTime.MinValue))
            {
                // Past Due?
                if (isPastDate(DueDate))
                {
                    logger.Info("Past Due.");
                    // CSS class names come from configuration, with the built-in names as
                    // defaults.
                    theRowClass = theConfiguration.GetValue("AssignmentStyleOverdue", "sv-task-list-overdue");
                }
                else
                {
                    // Warning if it is approval and are past the configured threshold.
                    if (isWarning(DueDate))
                    {
                        logger.Info("Warning.");
                        theRowClass = theConfiguration.GetValue("AssignmentStyleWarn", "sv-task-list-warn");
                    }
                    else
                    {
                        logger.Info("Normal.");
                        theRowClass = theConfiguration.GetValue("AssignmentStyleNormal", "sv-task-list-normal");
                    }
                }
            }
            else
            {
                logger.Info("Normal.");
                theRowClass = theConfiguration.GetValue("AssignmentStyleNormal", "sv-task-list-normal");
            }

            if (logger.IsDebugEnabled)
            {
                logger.Debug("RowClass: {0}", theRowClass);
            }
            trace_logger.Exiting();
            return theRowClass;
        }

        private string GetIconCell(int ActivityDefType, DateTime DueDate, string Link, string URL)
        {
            trace_logger.Entering();

            string theIconUrl = "";
            string theIconAlt = "";

            // Activity...
            if (ActivityDefType == 3)
            {
                // Type 3 is drawn as an activity and type 4 as an approval; any other type returns
                // an empty string and no icon.
                logger.Info("Task type is Activity.");

                theIconUrl = "/_layouts/images/zentevex_activity_normal.gif";
                theIconAlt = SVUtility.GetString("TaskListWebPart.ActivityNormal");

                // Do we want to highlight it?
                if (_showColorWarnings && !DueDate.Equals(DateTime.MinValue))
                {
                    // Past due?
                    if (isPastDate(DueDate))
                    {
                        theIconUrl = "/_layouts/images/zentevex_activity_warn.gif";
                        theIconAlt = SVUtility.GetString("TaskListWebPart.ActivityWarn");
                    }
                    else
                    {
                        // Warning if it is approval and are past the configured threshold.
                        if (isWarning(DueDate))
                        {
                            // Due Soon Icon
                            theIconUrl = "/_layouts/images/zentevex_activity_due.gif";
                            theIconAlt = SVUtility.GetString("TaskListWebPart.ActivityDue");
                        }
                    }
                }
            }
            else
            {
                // Approval...
                if (ActivityDefType == 4)
                {
                    logger.Info("Task type is Approval.");

                    theIconUrl = "/_layouts/images/zentevex_approval_normal.gif";
                    theIconAlt = SVUtility.GetString("TaskListWebPart.ApprovalNormal");

                    // Do we want to highlight it?
                    if (_showColorWarnings)
                    {
                        // Late Icon
                        if (isPastDate(DueDate))
                        {
                            theIconUrl = "/_layouts/images/zentevex_approval_warn.gif";
                            theIconAlt = SVUtility.GetString("TaskListWebPart.ApprovalWarn");
                        }
                        else
                        {
                            // Warning if it is approval and are past the configured threshold.
                            if (isWarning(DueDate))
                            {
                                // Warning Icon
                                theIconUrl = "/_layouts/images/zentevex_approval_due.gif";
                                theIconAlt = SVUtility.GetString("TaskListWebPart.ApprovalDue");
                            }
                        }
                    }
                }
            }

            string retVal = "";
            if (!theIconUrl.Length.Equals(0))
            {
                // The same link and URL as the item cell are inserted into the anchor, so clicking
                // the icon and clicking the name behave alike.
                retVal += "&nbsp;<a target='_top' onclick='%DISPLAYLINK%;return false;' href='%DISPLAYURL%'>";
                retVal += "<img title='%ICONALT%' alt='%ICONALT%' src='%ICONURL%' border='0' width='24px' height='24px'>";
                retVal += "</a>&nbsp;";

                retVal = retVal.Replace("%DISPLAYURL%", URL);
                retVal = retVal.Replace("%DISPLAYLINK%", Link);
                retVal = retVal.Replace("%ICONALT%", theIconAlt);
                retVal = retVal.Replace("%ICONURL%", theIconUrl);
            }

            trace_logger.Exiting();

            return retVal;
        }

        private string GetItemLink(DataRow Row, SPListItem theListItem)
        {
            trace_logger.Entering();

            // ---------------------------- //
            // Step One: Get the Form Name. //
            // ---------------------------- //
            string theFormName = theListItem.ParentList.Title + ".xsn";
            // The form template must exist in the forms library as the list title plus ".xsn"; a
            // missing item returns the empty string and RenderTableRow hides the row.
            SPFile theFile = theListItem.Web.GetFile(SVConstants.FORMSLIBRARY_NAME + "/" + theFormName);
            if (theFile.Item == null)
            {
                logger.Info("Form: {0} not found.", theFormName);
                return string.Empty;
            }

            int itemId = theFile.Item.ID;

            string siteGuid = RowField(Row, "Context2");
            string webGuid = RowField(Row, "Context");
            string referenceID = RowField(Row, "ReferenceID");
            long assignmentID = RowFieldLong(Row, "AssignmentID");

            String strHostName = this.GetPreferredHostname(siteGuid.ToString(), webGuid.ToString());
            int nFormVersion = 0;

            // Get the Item's Form-Version.
            object objItem = theListItem["SVVersion"];
            if (objItem != null)
            {
                // The unboxing cast needs SVVersion to hold an int; without the field the form
                // version stays 0.
                nFormVersion = (int)objItem;
            }

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Name: {0}", theFormName);
                logger.Debug("File: {0}", theFile);
                logger.Debug("ItemId: {0}", itemId);
                logger.Debug("SiteGuid: {0}", siteGuid);
                logger.Debug("WebGuid: {0}", webGuid);
                logger.Debug("ReferenceID: {0}", referenceID);
                logger.Debug("AssignmentID: {0}", assignmentID);
                logger.Debug("HostName: {0}", strHostName);
            }

            Guid newUniqueURL = Guid.NewGuid();

            string layoutPath = "_layouts";
            // The layouts folder depends on the site's compatibility level; the leading slash is
            // trimmed because one is added when joining.
            layoutPath = SVCoreUtility.GetLayoutsPath(theWeb.Site.CompatibilityLevel).TrimStart('/');

            string theLink = SVUtility.StripTrailingSlash(theListItem.Web.Url) + "/" + layoutPath + "/fill_out_form.zentevex.aspx";
            // . . . Add the Form ID . . . //
            theLink += "?SVFormReference=" + new FormIdentifier(siteGuid, webGuid, itemId.ToString(), nFormVersion.ToString()).GetStringIdentifier();
            theLink += "&SVLibraryName=" + SPEncode.UrlEncode(theListItem.ParentList.Title);
            theLink += "&ReferenceId=" + referenceID;
            theLink += "&AssignmentId=" + assignmentID.ToString();
            theLink += "&ListName=" + theListItem.ParentList.Title;
            // A new Guid without dashes makes each generated URL unique.
            theLink += "&nocache=" + newUniqueURL.ToString().Replace("-", "");
            // Source points back to the current web through the preferred hostname from
            // GetPreferredHostname.
            theLink += "&Source=" + SPEncode.UrlEncode(strHostName + theWeb.ServerRelativeUrl);

            // SVAssignment rows carry ProcessId 0 and get the SVAssignmentId parameter instead,
            // e.g. "&AssignmentId=42" becomes "&SVAssignmentId=42".
            if (RowFieldInt(Row, "ProcessId") == 0)
            {
                theLink = theLink.Replace("AssignmentId", "SVAssignmentId");
            }

            trace_logger.Exiting();

            return theLink;
        }

        private string GetItemJavaScript(string RowID, DataRow Row, string DisplayFormURL, string EditFormURL, string Link, string CompleteLink)
        {
            trace_logger.Entering();

            // The flag is emitted as the last argument, in lower case, as a JavaScript boolean.
            bool blnEnabled = SVUtility.IsAffirmative(theConfiguration.GetValue("TaskListPropertiesEnabled", "true"));
            string strReferenceID = RowField(Row, "ReferenceID");
            string[] strReference = strReferenceID.Split(new char[] { ';' });

            // Emits one SVCreateTaskEntry call per row; its argument order is the only link to the
            // client function, so reordering changes what each parameter receives.
            string retVal = "<script language='javascript'>";
            retVal += "SVCreateTaskEntry";
            retVal += "(" + sq(SPEncode.ScriptEncode(RowField(Row, "ProcessDefName")));
            // Backslashes are doubled before quotes are escaped, e.g. DOM\o'n becomes DOM\\o\'n
            // inside the single-quoted argument.
            retVal += "," + sq(RowField(Row, "AssignmentActor").Replace("\\", "\\\\").Replace("'", "\\'"));
            // iq renders an int as a quoted string, e.g. 2 becomes '2'.
            retVal += "," + iq(RowFieldInt(Row, "AssignmentStatusCode"));
            retVal += "," + iq(RowFieldInt(Row, "AssignmentType"));
            retVal += "," + sq(SPEncode.ScriptEncode(RowField(Row, "ProcessName")));
            retVal += "," + RowFieldLong(Row, "AssignmentID");
            retVal += "," + sq(RowID);
            retVal += "," + sq(RowField(Row, "ContextPath"));
            retVal += "," + sq(SPEncode.ScriptEncode(RowField(Row, "ProcessDefName")));
            retVal += "," + sq(strReference[0]);
            // The item ID from ReferenceID is emitted unquoted, as a bare number.
            retVal += "," + strReference[1];
            retVal += "," + sq(DisplayFormURL);
            retVal += "," + sq(EditFormURL);
            retVal += "," + sq(strReferenceID);
            retVal += "," + sq(Link);
            retVal += "," + dq(CompleteLink);
            retVal += "," + blnEnabled.ToString().ToLower();
            retVal += ")";
            retVal += "</script>";

            trace_logger.Exiting();

            return retVal;
        }

        private string GetItemCell(string AssignmentID, string RowID, string ItemName, string Link, string URL, string Target)
        {
            trace_logger.Entering();
            // %ID% is the row's UniqueID and also names the table and image elements, e.g.
            // "<id>_table" and "<id>_img", used by the mouse handlers.
            string retVal = @"
		<table border='0' onmouseover='javascript:SVOnMouseOver(this, ""%ID%"");' onmouseout='javascript:SVOnMouseOut(this, ""%ID%"");' onmousedown='javascript:SVOnMouseDown(this, event, ""%ID%"", ""%ID%"");' cellspacing='0' cellpadding='0' width='100%' id='%ID%_table'>
		  <tr>
			<td class='ms-vb-title'>
			    <a %TARGET% onmousedown='javascript:SVOnAnchorDown();' onmouseup='javascript:SVOnAnchorUp();' onmouseout='javascript:SVOnAnchorOut();' onclick='%DISPLAYLINK%;return false;' href='%DISPLAYURL%'>%ITEMNAME%</a>
			</td>
			<td align='right'>
			    <img id='%ID%_img' src='/_layouts/images/blank.gif' width='13'>
			</td>
		  </tr>
		</table>";

            retVal = retVal.Replace("%ASSIGNEMNTID%", AssignmentID);
            retVal = retVal.Replace("%ID%", RowID);
            retVal = retVal.Replace("%ITEMNAME%", ItemName);
            retVal = retVal.Replace("%DISPLAYURL%", URL);
            retVal = retVal.Replace("%DISPLAYLINK%", Link);
            retVal = retVal.Replace("%TARGET%", Target);

            trace_logger.Exiting();

            return retVal;
        }

        private void UpdateSiteFilter()
        {
            trace_logger.Entering();
            // With the site control off both buttons are hidden; otherwise the selected image
            // marks the active filter.
            if (!_showSiteControl)
            {
                this.ImageButtonThisSite.Visible = false;
                this.ImageButtonAllSites.Visible = false;
            }
            else if (GetViewState(TASKLIST_SITEFILTER).Equals(SITEFILTER_THISSITE))
            {
                this.ImageButtonThisSite.ImageUrl = "/_layouts/images/zentevex_this_site_selected.gif";
                this.ImageButtonAllSites.ImageUrl = "/_layouts/images/zentevex_all_sites.gif";
            }
            else
            {
                this.ImageButtonThisSite.ImageUrl = "/_layouts/images/zentevex_this_site.gif";
                this.ImageButtonAllSites.ImageUrl = "/_layouts/images/zentevex_all_sites_selected.gif";
            }
            trace_logger.Exiting();
        }

        #endregion

        #endregion

        #region Get/Set ViewState and Cookieing..

        #region GET/SET

        private void SetAllCookies()
        {
            trace_logger.Entering();

            // All five values go under one cookie named for this web part and user, each as a
            // separate key.
            SetCookie(TASKLIST_SITEFILTER, GetViewState(TASKLIST_SITEFILTER));
            SetCookie(TASKLIST_FILTER, TextBoxFilter.Text);
            SetCookie(TASKLIST_SORTDIRECTION, GetViewState(TASKLIST_SORTDIRECTION));
            SetCookie(TASKLIST_SORTEXPRESSION, GetViewState(TASKLIST_SORTEXPRESSION));
            SetCookie(TASKLIST_SORTCOLUMN, GetViewState(TASKLIST_SORTCOLUMN));

            trace_logger.Exiting();
        }

        private void GetAllCookies()
        {
            trace_logger.Entering();

            // The filter text and site filter come from the cookie, with the request's site scope
            // as the fallback.
            TextBoxFilter.Text = GetCookie(TASKLIST_FILTER, "");
            SetViewState(TASKLIST_SITEFILTER, GetCookie(TASKLIST_SITEFILTER, (_siteScope_AllSites) ? SITEFILTER_ALLSITES : SITEFILTER_THISSITE));

            // In edit mode the sort direction and expression come from the configured settings and
            // the cookie is ignored.
            if (_editmode)
            {
                SetViewState(TASKLIST_SORTDIRECTION, _sortDirection);
            }
            else
            {
                SetViewState(TASKLIST_SORTDIRECTION, GetCookie(TASKLIST_SORTDIRECTION, _sortDirection));
            }

            string strSortExpression = String.Empty;
            // GetQueryStringInt turns names such as "DueDate" into 3, which is compared against
            // the SortColumnType cases; anything unmatched sorts by assigned date.
            switch (_sortColumn)
            {
                case (int)SortColumnType.Title: // Title
                    strSortExpression = "WFPROCESS.TaskItemTitle";
                    break;
                case (int)SortColumnType.ProcessTime: // ProcessTime
                    strSortExpression = "WFPROCESS.CreationDate";
                    break;
                case (int)SortColumnType.DueDate: // DueDate
                    strSortExpression = "WFASSIGNMENT.DueDate";
                    break;
                case (int)SortColumnType.Site: // Site
                    strSortExpression = "WFPROCDEF.ContextPath";
                    break;
                case (int)SortColumnType.TaskName: // Task Name
                    strSortExpression = "WFACTDEF.Name";
                    break;
                case (int)SortColumnType.Assignee: // Actor
                    strSortExpression = "WFASSIGNMENT.Actor";
                    break;
                default: // None
                    strSortExpression = "WFASSIGNMENT.AssignedDate";
                    break;
            }

            if (_editmode)
            {
                SetViewState(TASKLIST_SORTEXPRESSION, strSortExpression);
                // TASKLIST_SORTCOLUMN always mirrors the expression so the header arrow shows on
                // the restored column.
                SetViewState(TASKLIST_SORTCOLUMN, GetViewState(TASKLIST_SORTEXPRESSION));
            }
            else
            {
                SetViewState(TASKLIST_SORTEXPRESSION, GetCookie(TASKLIST_SORTEXPRESSION, strSortExpression));
                SetViewState(TASKLIST_SORTCOLUMN, GetViewState(TASKLIST_SORTEXPRESSION));
            }

            trace_logger.Exiting();
        }
        #endregion

        #region Cookies...

        private static HttpCookie FindCookie(string theCookieName)
        {
            trace_logger.Entering();

            HttpCookie theReturn = null;

            try
            {
                // Any exception while reading the request's cookies is logged and the method
                // returns null.
                theReturn = HttpContext.Current.Request.Cookies[theCookieName];
            }
            catch (Exception e)
            {
                logger.Info(e.Message);
            }

            trace_logger.Exiting();

            return theReturn;
        }

        /// <summary>
        /// Get the cookie for the web part
        /// </summary>
        private string GetCookie(string theParamName, string Default)
        {
            trace_logger.Entering();
            string theReturn = Default;

            // The cookie name is "<web part id>-<login name>", giving each web part and user
            // separate stored state.
            string theCookieName = String.Format("{0}-{1}", _webpart_ID, theWeb.CurrentUser.LoginName);
            HttpCookie theCookie = FindCookie(theCookieName);
            if (theCookie != null && (theCookie[theParamName] != null))
            {
                theReturn = theCookie[theParamName].ToString();
                // Values are URL-decoded because SetCookie stores them URL-encoded; a missing
                // cookie or key returns Default.
                theReturn = HttpContext.Current.Server.UrlDecode(theReturn);
            }

            trace_logger.Exiting();
            return theReturn;
        }

        /// <summary>
        /// Set a cookie for the web part
        /// </summary>
        private void SetCookie(string CookieName, string CookieVal)
        {
            trace_logger.Entering();
            string theCookieName = String.Format("{0}-{1}", _webpart_ID, theWeb.CurrentUser.LoginName);
            // Twenty minutes from now; since LoadData rewrites the cookie on every request, the
            // expiry moves forward with each use.
            TimeSpan ts = new TimeSpan(0, 20, 0);

            SetCookie(theCookieName, CookieName, CookieVal, ts);
            trace_logger.Exiting();
        }

        /// <summary>
        /// Set a cookie for the web part
        /// </summary>
        private void SetCookie(string CookieName, string CookieKey, string CookieVal, TimeSpan ts)
        {
            trace_logger.Entering();
            try
            {
                // Expiry is measured from the local DateTime.Now; any failure writing the response
                // cookie is ignored.
                DateTime dt = DateTime.Now;
                HttpContext.Current.Response.Cookies[CookieName][CookieKey] = HttpContext.Current.Server.UrlEncode(CookieVal);
                HttpContext.Current.Response.Cookies[CookieName].Expires = dt.Add(ts);
            }
            catch
            {
            }
            trace_logger.Exiting();
        }

        #endregion

        #region ViewState...

        private void SetViewState(string paramName, string paramVal)
        {
            this.ViewState[paramName] = paramVal;
        }

        private string GetViewState(string paramName)
        {
            try
            {
                // A missing key makes ToString throw, which returns String.Empty, the same value
                // as SITEFILTER_ALLSITES.
                return this.ViewState[paramName].ToString();
            }
            catch
            {
                return String.Empty;
            }
        }

        private bool isPastDate(DateTime dt)
        {
            // DueDate is compared with UtcNow, so stored dates are treated as UTC; RenderTableRow
            // only localizes them for display.
            DateTime now = DateTime.UtcNow;
            TimeSpan diffSpan = dt.Subtract(now);

            return diffSpan.TotalMilliseconds < 0.0;
        }

        private bool isWarning(DateTime DueDate)
        {
            // Settings are reread on each call; only "hours", in any case, is used as hours, and
            // any other unit counts as days times 24.
            int theThreshold = Convert.ToInt32(theConfiguration.GetValue("ColorWarningThreshold", "7"));
            string theUnits = theConfiguration.GetValue("ColorWarningThresholdUnits", "days");
            if (string.Compare("hours", theUnits, true) != 0)
            {
                // Days ...
                theThreshold = theThreshold * 24;
            }

            DateTime now = DateTime.UtcNow;
            TimeSpan diffSpan = DueDate.Subtract(now);
            // Example: the default 7 days becomes 168 hours, so a due date 100 hours away is a
            // warning and one 200 hours away is not; a past date also returns true, but callers
            // test isPastDate first.
            return diffSpan.TotalHours < theThreshold;
        }

        #endregion

        #endregion

        #region Get Query String Wrappers.

        private string GetQueryString(string paramName)
        {
            try
            {
                // HttpRequest's indexer looks in the query string, form, cookies and server
                // variables, so a posted field with the same key is also accepted.
                object paramVal = Request[paramName];
                if (paramVal != null)
                {
                    return paramVal.ToString();
                }
            }
            catch
            {
                // Do Nothing.
            }

            // A missing key or a failure gives the empty string, never null.
            return String.Empty;
        }

        private string GetQueryString(string paramName, string theDefault)
        {
            try
            {
                object paramVal = Request[paramName];
                if (paramVal != null)
                {
                    return paramVal.ToString();
                }
            }
            catch
            {
            }

            return theDefault;
        }

        private int GetQueryStringInt(string paramName, int theDefault)
        {
            int theReturn = theDefault;
            string theParamValue = GetQueryString(paramName);
            // Sort-column names map to fixed numbers before parsing, e.g. "Title" gives 1 and
            // "Assignee" gives 6; numeric text is parsed and anything else returns theDefault.
            switch (theParamValue)
            {
                case "None":
                    return 0;
                case "Title":
                    return 1;
                case "ProcessTime":
                    return 2;
                case "DueDate":
                    return 3;
                case "Site":
                    return 4;
                case "TaskName":
                    return 5;
                case "Assignee":
                    return 6;
            }

            if (!string.IsNullOrEmpty(theParamValue))
            {
                try
                {
                    return int.Parse(theParamValue);
                }
                catch
                {
                }
            }

            return theReturn;
        }

        private bool GetQueryStringBool(string paramName, bool theDefault)
        {
            bool theReturn = theDefault;
            string theParamValue = GetQueryString(paramName);

            if (!string.IsNullOrEmpty(theParamValue))
            {
                // "1", "true" and "-1" mean true and "0" and "false" mean false; bool.Parse then
                // accepts other spellings such as "True", and unparsable text returns theDefault.
                if (theParamValue == "1" ||
                    theParamValue == "true" ||
                    theParamValue == "-1")
                    return true;

                if (theParamValue == "0" ||
                    theParamValue == "false")
                    return false;

                try
                {
                    return bool.Parse(theParamValue);
                }
                catch
                {
                }
            }

            return theReturn;
        }

        private string iq(object o)
        {
            // The unboxing cast requires a boxed int; any other type throws InvalidCastException.
            int iVal = (int)o;

            string sVal = iVal.ToString();

            return sq(sVal);
        }

        private string sq(object o)
        {
            // Casting to string routes the call to the string overload below.
            string s = (string)o;

            return sq(s);
        }

        private string sq(string s)
        {
            // Wraps the text in single quotes without escaping; callers escape the value first
            // where needed.
            return "'" + s + "'";
        }

        private string dq(string s)
        {
            // Wraps the text in double quotes without escaping.
            return '"' + s + '"';
        }

        #endregion

        #region Datarow accessors...

        private string RowField(DataRow row, string fieldname)
        {
            string val = "";
            // DBNull.ToString() returns the empty string; a column name missing from the table
            // throws ArgumentException.
            if (row[fieldname] != null)
            {
                val = row[fieldname].ToString();
            }

            return val;
        }

        private int RowFieldInt(DataRow row, string fieldname)
        {
            string val = RowField(row, fieldname);

            try
            {
                // Empty or non-numeric text makes Convert.ToInt32 throw, and the result is 0.
                return Convert.ToInt32(val);
            }
            catch
            {
                return 0;
            }
        }

        private long RowFieldLong(DataRow row, string fieldname)
        {
            string val = RowField(row, fieldname);

            try
            {
                // Empty or non-numeric text makes Convert.ToInt64 throw, and the result is 0.
                return Convert.ToInt64(val);
            }
            catch
            {
                return 0;
            }
        }

        private DateTime RowFieldDateTime(DataRow row, string fieldname)
        {
            string val = RowField(row, fieldname);

            try
            {
                return Convert.ToDateTime(val);
            }
            catch
            {
                // DateTime.MinValue stands for no date, and GetRowClass and GetIconCell test for
                // it before highlighting.
                return DateTime.MinValue;
            }
        }

        #endregion

        #region Hostnames...

        /// <summary>
        /// Gets the hostname to use for the specified site and web.
        /// </summary>
        /// <param name="theSiteGuid">The Site's GUID String.</param>
        /// <param name="theWebGuid">The Web's GUID String.</param>
        /// <returns>Returns the hostname (relative url if not configured, full url if configured) used to access the current SharePoint instance.</returns>
        protected string GetPreferredHostname(string theSiteGuid, string theWebGuid)
        {
            trace_logger.Entering();

            // The cache lives for one request and is keyed by the web Guid string.
            if (theWebGuidToHostname == null)
            {
                theWebGuidToHostname = new Hashtable();
            }

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Site GUID: {0}", theSiteGuid);
                logger.Debug("Web GUID: {0}", theWebGuid);
                logger.Debug("Hashtable: {0}", LogUtility.GetString(theWebGuidToHostname));
            }

            string theReturn = (string)theWebGuidToHostname[theWebGuid];
            if (theReturn == null)
            {
                logger.Info("BRANCH: Cache item is null.");

                SVConfigurationContext svContext = new SVConfigurationContext(new Guid(theSiteGuid), new Guid(theWebGuid));
                IGlobalConfiguration globalConfig = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(svContext);
                // Sources are tried in order: PreferredHostname when the flag is on, then the
                // context web's URL, then the configuration context's URL.
                bool useSharePointURLs = SVUtility.IsAffirmative(globalConfig.GetValue("UsePreferredHostnameForUrlComposition", "false"));

                if (useSharePointURLs)
                {
                    logger.Info("BRANCH: UsePreferredHostnameForUrlComposition is true.");
                    theReturn = globalConfig.GetValue("PreferredHostname", "");
                }

                if (theReturn == null || theReturn.Length == 0)
                {                    
                    logger.Info("BRANCH: Return is null.  About to get URL from the Web request context.");
                    if (System.Web.HttpContext.Current != null && SPControl.GetContextWeb(HttpContext.Current) != null)
                    {
                        logger.Info("BRANCH: Web context is not null.  About to get URL from the Web request context.");
                        theReturn = SPControl.GetContextWeb(HttpContext.Current).Url;
                    }

                    if (theReturn == null || theReturn.Length == 0)
                    {
                        logger.Info("BRANCH: Return is null.  About to get URL from configuration context.");
                        theReturn = svContext.Url;
                    }
                }

                // Whatever source won is passed through SVUtility.GetHostName and cached, even
                // when it is empty.
                theReturn = SVUtility.GetHostName(theReturn);
                theWebGuidToHostname[theWebGuid] = theReturn;
            }

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Return: {0}", theReturn);
            }

            trace_logger.Exiting();

            return theReturn;
        }

        #endregion

        #region Translations & Resources...

        private string LoadResource(string theKey)
        {
            trace_logger.Entering();

            string theResource = string.Empty;
            // A new ResourceManager is built on each call; GetString returns null for a missing
            // key, and an exception leaves the empty string.
            System.Resources.ResourceManager theResourceManager = new System.Resources.ResourceManager("ZenteVex.ZenteVex", System.Reflection.Assembly.GetExecutingAssembly());

            try
            {
                theResource = theResourceManager.GetString(theKey);
            }
            catch (Exception e)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Debug(e.Message, e);
                }
            }

            trace_logger.Exiting();

            return theResource;
        }

        #endregion

        #region Sorting...

        private bool IsSharePointColumn(string sortExpression)
        {
            trace_logger.Entering();

            // Without configured columns nothing counts as a SharePoint column; otherwise the
            // expression must equal a trimmed CUS_ index.
            if (_columns != null && _columns.Length >0)
            {
                foreach (string theColumn in theColumnIndexes)
                {
                    if (theColumn.Trim() == sortExpression)
                    {
                        return true;
                    }
                }
            }
            trace_logger.Exiting();
            return false;
        }

        private bool IsValidColumn(string sortExpression)
        {
            trace_logger.Entering();

            bool status = false;

            // Only these seven expressions are accepted, so a sort value restored from a cookie
            // that is not one of them leaves dt.DefaultView.Sort unset.
            switch (sortExpression)
            {
                case "WFASSIGNMENT.AssignedDate":
                case "WFPROCESS.TaskItemTitle":
                case "WFPROCESS.CreationDate":
                case "WFASSIGNMENT.DueDate":
                case "WFPROCDEF.ContextPath":
                case "WFACTDEF.Name":
                case "WFASSIGNMENT.Actor":
                    status = true;
                    break;
            }

            trace_logger.Exiting();

            return status;
        }

        private string GetSortingColumn(string theSortExpression)
        {
            trace_logger.Entering();

            string theSortColumn = string.Empty;
            // Maps each SQL expression to the DataTable column it fills in GetSQL, e.g.
            // "WFACTDEF.Name" gives "ActivityName"; unknown text falls back to AssignedDate.
            switch (theSortExpression)
            {
                case "WFASSIGNMENT.AssignedDate":
                    theSortColumn = "AssignedDate";
                    break;
                case "WFPROCESS.TaskItemTitle":
                    theSortColumn = "ProcessName";
                    break;
                case "WFPROCESS.CreationDate":
                    theSortColumn = "CreationDate";
                    break;
                case "WFASSIGNMENT.DueDate":
                    theSortColumn = "DueDate";
                    break;
                case "WFPROCDEF.ContextPath":
                    theSortColumn = "ContextPath";
                    break;
                case "WFACTDEF.Name":
                    theSortColumn = "ActivityName";
                    break;
                case "WFASSIGNMENT.Actor":
                    theSortColumn = "AssignmentActor";
                    break;
                default:
                    theSortColumn = "AssignedDate";
                    break;
            }

            trace_logger.Exiting();

            return theSortColumn;
        }

        #endregion

        #endregion
    }
}

/*
 * Renders a SharePoint web part that lists form submissions. The submissions come from a cache of
 * SharePoint form lists joined to workflow process records. Users can filter by status, type,
 * text, days and participant, sort, page, expand child processes and show extra SharePoint
 * columns. Page_Init reads settings from the query string and configuration and shapes the
 * GridView. On the first request Page_Load copies per-user cookie values into ViewState, and later
 * click handlers only rewrite ViewState; every write sets ReloadData, so Page_LoadComplete calls
 * LoadData once after all events. LoadData refreshes the SVSPListItem cache per list, runs the SQL
 * built by GetSQL, fills in archived rows, filters and sorts in memory, binds the grid and writes
 * ViewState back to the cookie. Row events then build each row's links, icon and script from its
 * SharePoint list item, and every SiteWebPair opened along the way is disposed in Page_Unload.
 */
using System;
using System.Collections;
using System.ComponentModel;

using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using System.Data.SqlClient;
using System.Data;
using ZenteVex.View;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Text;
using System.Reflection;
using System.Threading;
using ZenteVex.SVCore;
using ZenteVex.Form;
using ZenteVex;
using ZenteVex.SharePoint.Impl;
using ZenteVex.Core;
using ZenteVex.WorkFlow;

using ZenteVex.SharePoint.Page;

namespace ZenteVex.SharePoint.WebPart
{
	/**-
	 * <summary>
	 * Controller for Form Library WebPart (UI Renderer).
	 * <br>$Workfile: FormLibraryWidget.ascx.cs $
	 * <br>$Revision: 3 $
	 * <br>$Date: 12-02-28 3:01p $
	 * <h1>Description</h1><br><br> 
	 * <p>
	 * A form library web-part is used to display a list of forms and a 
	 * selected form type.  Each row in the list corresponds to a form 
	 * and that form's current state.  The row contains an icon showing 
	 * the current state of the form and the title of the form.  Clicking
	 * the title of the form will open that form.  The icon in the first
	 * column of the form library grid allows one to perform actions such
	 * as resubmit and copy.
	 * </p>
	 * <br>&nbsp;
	 * <h1>Usage</h1><br><br>
	 * <p>
	 * To add a form library web-part to a page, ensure that the ZenteVex
	 * web-part collection has been uploaded to the gallery.  Enter the 
	 * edit mode of the page, select add web-part.  Under the ZenteVex
	 * web-part collection will be a list of available web-parts.  
	 * Select the form library web-part from the list.  Choose the appropriate
	 * web-part zone from the layout, and then close the web-part selection 
	 * dialog. 
	 * </p>
	 * <p>
	 * To modify the properties of the web-part, right click on its title bar and choose
	 * edit web-part.  The web-part properties will be shown on the right hand side of
	 * the screen.  Modify the properties and affect the changes by clicking the OK button.
	 * </p>
	 * </summary>
	 **/
	public class FormLibraryWidget : WorkflowPageBase
	{
		/// <summary>
		/// Prefix put in front of every extra SharePoint column index so those columns can be told
		/// apart from the fixed result columns. LoadSharePointRows and RenderSharePointRow strip
		/// exactly this many characters to get the field name back, e.g. CUS_Status reads the list
		/// item field Status.
		/// </summary>
		public string CustomColumnPrefix = "CUS_";
		/// <summary>
		/// Set in Page_Init from configuration only. When true, Page_Load fills the participant
		/// drop-down with values 1, 2 and 3. Value 2 adds an originator clause in GetSQL and value
		/// 3 runs FilterData after the query.
		/// </summary>
		private bool _showParticipantFormFilter;
		/// <summary>
		/// Result of SVUtility.IsUserAllowedToLaunchForm in Page_Init. It hides the new-form button
		/// when false and also turns off the resubmit and copy flags that GetItemJavaScript emits
		/// for each row.
		/// </summary>
		private bool blnAllowFormLaunch = true;

		/// <summary>
		/// The controls below are located by ID through Page.FindControl in Page_Init; every later
		/// member assumes those lookups found them, only PanelSearch is checked for null.
		/// </summary>
		protected GridView GridView1;
		protected Panel SVWidgetPanel;
		protected Panel PanelParticipantFilter;
		protected Panel PanelFooter;
		protected Panel PanelSearch;
		protected Panel PanelFilter;
		protected Panel PanelDayLimit;
		protected Button ButtonDaylimit;
		protected ImageButton ImageButtonDisplayForm;
		protected ImageButton ImageButtonRunning;
		protected ImageButton ImageButtonCompleted;
		protected ImageButton ImageButtonRejected;
		protected ImageButton ImageButtonSaved;
		protected Label LabelDayLimit;
		protected Label LabelExpireNotice;
		protected Label LabelFilter;
		protected Label LabelFilterMessage;
		protected Label LabelParticipantFilter;
		protected DropDownList DropDownListParticipantFilter;
		protected DropDownList DropDownListForms;
		protected TextBox TextBoxDayLimit;
		protected TextBox TextBoxFilter;

		/// <summary>
		/// Web part settings read from short query-string parameters in Page_Init; each keeps its
		/// default when the parameter is missing or cannot be parsed.
		/// </summary>
		private string _formSite;
		/// <summary>
		/// Rows per page, never below 1; in DetailView it also sets the TOP n+1 size of the query
		/// and the footer check in LoadData.
		/// </summary>
		private int _pageSize;
		/// <summary>
		/// A value below zero means no day limit; GetSQL uses it when the day-limit box is not
		/// shown.
		/// </summary>
		private int _dayLimit;
		private bool _showDayLimit;
		private string _formType;
		private bool _completedView;
		private bool _runningView;
		private bool _rejectedView;
		private bool _savedView;
		private bool _showFilter;
		private bool _showDescription;
		private bool _showType;
		private bool _showCreationDate;
		private string _columns;
		private bool _columns_sortable;
		private string _typeFilter;
		/// <summary>
		/// Holds the name of an OverflowBehaviorType value and is compared as a string; defaults to
		/// PreviousAndNext.
		/// </summary>
		private string _overFlowBehavior;
		private int _gridHeight;
		private string _creationDateFormat;
		/// <summary>
		/// Joined with the current user's login name to name the cookie holding this web part's
		/// filter state, so each web part and user keeps separate settings.
		/// </summary>
		private string _webpart_ID;
		/// <summary>
		/// When true, GetAllCookies replaces the stored status filters with the cv, rv, rj and sv
		/// settings, so the web part's own settings decide what is shown.
		/// </summary>
		private bool _editmode;
		/// <summary>
		/// Turns on the child-process count in GetSQL, the expander image per row and the
		/// restriction to top-level processes.
		/// </summary>
		private bool _showHierarchy;
		/// <summary>
		/// Web whose lists feed the cache and the form drop-down: the page's context web, or the
		/// web of the site named by fs.
		/// </summary>
		protected SPWeb theWeb;
		/// <summary>
		/// Maps a web GUID to an SPWeb opened by GetSPWeb so each other web is opened at most once
		/// per request; the webs belong to pairs in theSiteWebPairs and are disposed with them.
		/// </summary>
		private Hashtable SPWebCache;
		/// <summary>
		/// Every SiteWebPair opened during the request; Page_Unload disposes them all, so no SPWeb
		/// taken from them may be used after unload.
		/// </summary>
		private ArrayList theSiteWebPairs = new ArrayList();
		/// <summary>
		/// Passed to the WFContext before FilterData queries assignments.
		/// </summary>
		private bool UseAssignmentView2;
		/// <summary>
		/// Prefixed names of the extra SharePoint columns, rebuilt by each AddSharePointColumns
		/// call. They serve as DataTable column names, Label IDs and sort expressions, and are
		/// empty when no columns are configured.
		/// </summary>
		private string[] theColumnIndexes;
		private SVConfigurationContext theConfigurationContext;
		private ZenteVex.Core.IConfiguration theConfiguration;
		/// <summary>
		/// Set by SetViewState and by paging. Page_LoadComplete calls LoadData only when it is
		/// true, so any number of state changes in one postback cause a single reload.
		/// </summary>
		private bool ReloadData;
		/// <summary>
		/// When true, each free-text term in GetSQL is also matched against the process ItemXml
		/// column.
		/// </summary>
		private bool _filterOnFormXML;

		/// <summary>
		/// Keys shared by ViewState and the per-user cookie; SetAllCookies and GetAllCookies copy
		/// each one between the two stores.
		/// </summary>
		public static string FORMLIBRARY_SORTDIRECTION = "FormLibrary_SortDirection";
		public static string FORMLIBRARY_SORTEXPRESSION = "FormLibrary_SortExpression";
		public static string FORMLIBRARY_COLSORTEXPRESSION = "FormLibrary_ColSortExpression";
		public static string FORMLIBRARY_SORTCOLUMN = "FormLibrary_SortColumn";
		/// <summary>
		/// The four status filter keys hold a single space when that status is hidden and an empty
		/// string when it is shown; readers test only the length.
		/// </summary>
		public static string FORMLIBRARY_RUNNINGFILTER = "FormLibrary_RunningFilter";
		public static string FORMLIBRARY_COMPLETEDFILTER = "FormLibrary_CompletedFilter";
		public static string FORMLIBRARY_REJECTEDFILTER = "FormLibrary_RejectedFilter";
		public static string FORMLIBRARY_SAVEDFILTER = "FormLibrary_SavedFilter";
		public static string FORMLIBRARY_FORMTYPEFILTER = "FormLibrary_FormTypeFilter";
		public static string FORMLIBRARY_FORMFILTER = "FormLibrary_FormFilter";
		public static string FORMLIBRARY_DAYLIMIT = "FormLibrary_DayLimit";
		/// <summary>
		/// Holds 1 once ConnectEventListeners has run. It is restored from the cookie, so the
		/// receiver check runs again only when the cookie is missing or has expired.
		/// </summary>
		public static string FORMLIBRARY_EVENTSDONE = "FormLibrary_EventsDone";

		private static ZenteVex.SVCore.SVLogger logger = ZenteVex.SVCore.SVLogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType.ToString());
		private static ZenteVex.SVCore.SVLogger trace_logger = ZenteVex.SVCore.SVLogManager.GetLogger("Trace." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
		/// <summary>
		/// Static lock taken by GetSharePointListWhereClauseString, so threads in this process
		/// check and refresh the cache table one at a time.
		/// </summary>
		private static object _lockobject = new object();
		
        /**-
		 * Page_Init.
		 * <p>Used to handle web control events like a form submit.</p>
		 * @param sender  Object sending the event.
		 * @param e  EventArgs associated with event.
		 */
		protected void Page_Init(object sender, EventArgs e)
		{
			trace_logger.Entering();

            // Cleared first; any SetViewState call later in this request sets it again.
            ReloadData = false;
            // A missing ID makes FindControl return null and the cast keeps null, so a renamed
            // control in the markup shows up later as a NullReferenceException rather than here.
            GridView1 = (GridView)this.Page.FindControl("GridView1");
            SVWidgetPanel = (Panel)this.Page.FindControl("SVWidgetPanel");
            PanelParticipantFilter = (Panel)this.Page.FindControl("PanelParticipantFilter");
            PanelFooter = (Panel)this.Page.FindControl("PanelFooter");
            PanelSearch = (Panel)this.Page.FindControl("PanelSearch");
            PanelFilter = (Panel)this.Page.FindControl("PanelFilter");
            PanelDayLimit = (Panel)this.Page.FindControl("PanelDayLimit");
            ButtonDaylimit = (Button)this.Page.FindControl("ButtonDaylimit");
            ImageButtonDisplayForm = (ImageButton)this.Page.FindControl("ImageButtonDisplayForm");
            ImageButtonRunning = (ImageButton)this.Page.FindControl("ImageButtonRunning");
            ImageButtonCompleted = (ImageButton)this.Page.FindControl("ImageButtonCompleted");
            ImageButtonRejected = (ImageButton)this.Page.FindControl("ImageButtonRejected");
            ImageButtonSaved = (ImageButton)this.Page.FindControl("ImageButtonSaved");
            LabelDayLimit = (Label)this.Page.FindControl("LabelDayLimit");
            LabelExpireNotice = (Label)this.Page.FindControl("LabelExpireNotice");
            LabelFilter = (Label)this.Page.FindControl("LabelFilter");
            LabelFilterMessage = (Label)this.Page.FindControl("LabelFilterMessage");
            LabelParticipantFilter = (Label)this.Page.FindControl("LabelParticipantFilter");
            DropDownListParticipantFilter = (DropDownList)this.Page.FindControl("DropDownListParticipantFilter");
            DropDownListForms = (DropDownList)this.Page.FindControl("DropDownListForms");
            TextBoxDayLimit = (TextBox)this.Page.FindControl("TextBoxDayLimit");
            TextBoxFilter = (TextBox)this.Page.FindControl("TextBoxFilter");

			SPWebCache = new Hashtable();
			//---------------------------------------------------------------
			// Get events that are posted back from the browser.
			//---------------------------------------------------------------
			if (logger.IsDebugEnabled) 
			{
				logger.Debug("QueryString: {0}", Request.QueryString);
			}
			// Parameter examples: ps=10 gives ten rows per page, ps=0 or ps=-3 becomes 1 through
			// Math.Max, and a non-numeric ps keeps the default 5.
			_formSite           = GetQueryString("fs");
			_pageSize           = Math.Max(GetQueryStringInt("ps", 5), 1);
			_dayLimit           = GetQueryStringInt("dl", -1);
			// Booleans accept 1, true, -1 or any text Boolean.Parse takes; other text keeps the
			// default. So sd=0 leaves sd false, and cv=0 likewise leaves cv at its default of
			// true.
			_showDayLimit       = GetQueryStringBool("sd", false);
			_formType           = GetQueryString("ft");
			_completedView      = GetQueryStringBool("cv", true);
			_runningView        = GetQueryStringBool("rv", true);
			_rejectedView       = GetQueryStringBool("rj", true);
			_savedView          = GetQueryStringBool("sv", true);
			_showFilter         = GetQueryStringBool("sf", true);
			_showDescription    = GetQueryStringBool("sn", true);
            _showType           = GetQueryStringBool("st", true);
			_showCreationDate   = GetQueryStringBool("sc", true);
			_columns            = GetQueryString("co");
			_columns_sortable   = GetQueryStringBool("cs", false);
			_typeFilter         = GetQueryString("tf");
			_overFlowBehavior   = GetQueryString("ob", "PreviousAndNext");
			_gridHeight         = GetQueryStringInt("gh", 200);
			_creationDateFormat = GetQueryString("df");
			_webpart_ID         = GetQueryString("wp");
			_editmode           = GetQueryStringBool("em", false);
			_showHierarchy      = GetQueryStringBool("sh", false);
            
            // An empty fs uses the page's own web. Otherwise a SiteWebPair is opened for that site
            // and recorded so Page_Unload disposes it.
            if (_formSite.Length.Equals(0))
            {
                //---------------------------------------------------------------------
				// Get a reference to the appropriate site and web.
				//---------------------------------------------------------------------
				theWeb = SPControl.GetContextWeb(this.Context);
            }
            else
            {
				SiteWebPair theSiteWebPair = SVCoreUtility.GetSiteWebPair(_formSite);
				theSiteWebPairs.Add(theSiteWebPair);
				{
					theWeb = theSiteWebPair.Web;
				}
            }

            // Configuration is looked up by the web URL; later GetValue calls add site, web and
            // sometimes list GUIDs to narrow a setting.
            theConfigurationContext = new SVConfigurationContext(theWeb.Url);
            IConfigurationFactory factory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));

            // Fetch the configuration
            theConfiguration = factory.GetConfiguration(theConfigurationContext);

            //---------------------------------------------------------------
			// Load all the views
			//---------------------------------------------------------------
			UseAssignmentView2 = SVUtility.IsAffirmative(theConfiguration.GetValue("ForceUseAssignmentView2", "false"));
			// ForceUseAssignmentView2 is read first and UseAssignmentView2 only when it is not
			// affirmative, so either key being set turns the option on.
			if (!UseAssignmentView2)
			{
				UseAssignmentView2 = SVUtility.IsAffirmative(theConfiguration.GetValue("UseAssignmentView2", "false"));
			}
			
			GridView1.Width  = new Unit(100, UnitType.Percentage);	
			
			// Sets paging per overflow mode. AllPages shows numbered pages and DetailView turns
			// paging off with a footer. PreviousAndNext shows next/previous buttons, and Scrolling
			// shows every row in a fixed-height scrolling panel. A value matching none of them
			// leaves the grid's paging settings as they are.
			if (_overFlowBehavior.Equals(OverflowBehaviorType.AllPages.ToString()))
			{
				GridView1.AllowPaging     = true;
				GridView1.PageSize        = _pageSize;
				GridView1.PagerSettings.Mode = PagerButtons.Numeric;
			}
			else if (_overFlowBehavior.Equals(OverflowBehaviorType.DetailView.ToString()))
			{
				GridView1.AllowPaging     = false;
				PanelFooter.Visible = true;
			}
			else if (_overFlowBehavior.Equals(OverflowBehaviorType.PreviousAndNext.ToString()))
			{
				GridView1.AllowPaging     = true;
				GridView1.PageSize        = _pageSize;
				GridView1.PagerStyle.HorizontalAlign = HorizontalAlign.Right;
				GridView1.PagerSettings.Mode = PagerButtons.NextPrevious;         
			}
			else if (_overFlowBehavior.Equals(OverflowBehaviorType.Scrolling.ToString()))
			{
				GridView1.AllowPaging = false;
				// Width drops to 98 percent, leaving room beside the grid for the vertical scroll
				// bar.
				GridView1.Width              = new Unit(98, UnitType.Percentage);	
				
				// A height of zero or less means no fixed height and no scroll bar.
				if (_gridHeight > 0)
				{
					SVWidgetPanel.Height         = new Unit(_gridHeight, UnitType.Pixel);
					SVWidgetPanel.ScrollBars     = ScrollBars.Vertical;
				}
			}

			// Must run before any binding: it builds theColumnIndexes, which LoadData,
			// IsSharePointColumn and RenderSharePointRow read.
			AddSharePointColumns(GridView1);
			
			// If the FormParticipantFilter has been disabled in the configuration file, then
			// over-ride the web part property.
            _showParticipantFormFilter = SVUtility.IsAffirmative(theConfiguration.GetValue(Constants.PARTICIPANT_FORM_FILTER_KEY, "false", theWeb.Site.ID.ToString(), theWeb.ID.ToString(), null));

            // Passed to the new-form button's client script as a lower-case true or false.
            bool IsNewFormCompositionNeeded = SVUtility.IsAffirmative(theConfiguration.GetValue("FormProcessingPage", "true", theWeb.Site.ID.ToString(), theWeb.ID.ToString(), null));

			// Launch permission is checked against the page's context web even when theWeb points
			// to another site.
			SPWeb theCurrentWeb = SPControl.GetContextWeb(this.Context);
            this.blnAllowFormLaunch = SVUtility.IsUserAllowedToLaunchForm(theCurrentWeb, theCurrentWeb.CurrentUser.LoginName);
            if (this.blnAllowFormLaunch)
            {
                // The client function gets the drop-down's ID; each drop-down value is the
                // fill-out URL built in LoadFormTypeList. The trailing return false stops the
                // postback.
                ImageButtonDisplayForm.OnClientClick = "javascript:SVFormOnCreateNewForm('DropDownListForms', " + IsNewFormCompositionNeeded.ToString().ToLower() + ");return false;";
                ImageButtonDisplayForm.ToolTip = SVUtility.GetString("FormLibraryWebPart.NewForm");
                ImageButtonDisplayForm.Visible = true;
            }
            else
            {
                ImageButtonDisplayForm.Visible = false;
            }

            // The filter buttons inside PanelSearch get localized tooltips; each lookup is checked
            // for null, so markup without them still loads.
            if (PanelSearch != null)
            {
                ImageButton filter = (ImageButton)PanelSearch.FindControl("ImageButtonFilter");
                ImageButton cancelFilter = (ImageButton)PanelSearch.FindControl("ImageButtonCancelFilter");

                if (filter != null)
                {
                    filter.ToolTip = SVUtility.GetString("FormLibraryWebpart.FilterButtonTooltip");
                }

                if (cancelFilter != null)
                {
                    cancelFilter.ToolTip = SVUtility.GetString("FormLibraryWebPart.CancelAllFilters");
                }
            }

            // Defaults to true, so free-text search covers the process XML unless the
            // configuration turns it off.
            _filterOnFormXML = SVUtility.IsAffirmative(theConfiguration.GetValue("FormLibraryFilterFormXML", "true", theWeb.Site.ID.ToString(), theWeb.ID.ToString(),  null));

			trace_logger.Exiting();
		}

		/**-
		 * Page_Load.
		 * <p>Used to handle web control events like a form submit.</p>
		 * @param sender  Object sending the event.
		 * @param e  EventArgs associated with event.
		 */
		protected void Page_Load(object sender, System.EventArgs e)
		{
			trace_logger.Entering();
				
			string __eventargument = Request.Form[postEventSourceID];
			// Only on the first request: restoring cookies goes through SetViewState, which sets
			// ReloadData, so the first request always loads data in Page_LoadComplete. Postbacks
			// keep their state in ViewState instead.
			if (!Page.IsPostBack)
			{
                GetAllCookies();

                // The receiver check runs at most once per cookie lifetime; the flag set here
                // reaches the cookie through SetAllCookies at the end of LoadData.
                if (!GetViewState(FORMLIBRARY_EVENTSDONE).Equals("1"))
                {
                    ConnectEventListeners();
                    SetViewState(FORMLIBRARY_EVENTSDONE, "1");
                }
				LoadFormTypeList();

                if (_showDayLimit)
                {
                    ButtonDaylimit.Text = SVUtility.GetString("FormLibraryWebPart.Update");
                    LabelDayLimit.Text = SVUtility.GetString("FormLibraryWebPart.DayLimit");

                    // A day limit kept from the cookie wins over the dl parameter. Without one,
                    // the parameter value is shown and stored, e.g. dl=-1 shows -1, which GetSQL
                    // treats as no limit.
                    string dayLimit_fromViewState = GetViewState(FORMLIBRARY_DAYLIMIT);
                    logger.Info("DayLimit from View State in Page_Load : " + dayLimit_fromViewState);
                    if (string.IsNullOrEmpty(dayLimit_fromViewState))
                    {
                        TextBoxDayLimit.Text = _dayLimit.ToString();
                        SetViewState(FORMLIBRARY_DAYLIMIT, _dayLimit.ToString());
                    }
                    else
                    {
                        TextBoxDayLimit.Text = dayLimit_fromViewState;
                    }
                }

                // Shows the license manager's current message in the expiry label.
                LabelExpireNotice.Text = SVLicenseManager.GetInstance().Results.Message;
                

                // The participant options carry the values 1, 2 and 3 that GetSQL and LoadData
                // compare against.
                if (_showParticipantFormFilter)
                {
                    LabelFilter.Text = SVUtility.GetString("FormLibraryWebPart.ProcessStatusFilterWithBreaks");
                    LabelParticipantFilter.Text = SVUtility.GetString("FormLibraryWebPart.ShowFormsWhere");
                    DropDownListParticipantFilter.Items.Add(new ListItem(SVUtility.GetString("FormLibraryWebPart.ShowFormsWherePermission"), "1"));
                    DropDownListParticipantFilter.Items.Add(new ListItem(SVUtility.GetString("FormLibraryWebPart.ShowFormsWhereOriginator"), "2"));
                    DropDownListParticipantFilter.Items.Add(new ListItem(SVUtility.GetString("FormLibraryWebPart.ShowFormsWhereParticipant"), "3"));
                }
                else
                {
                    LabelFilter.Text = SVUtility.GetString("FormLibraryWebPart.ProcessStatusFilter");
                }
			}

            // Visibility is set again on every request, first load or postback, from the settings
            // read in Page_Init.
            PanelDayLimit.Visible = _showDayLimit;
            PanelParticipantFilter.Visible = _showParticipantFormFilter;
			PanelSearch.Visible   = _showFilter;
            PanelFilter.Visible   = _showFilter;
            LabelFilterMessage.Visible = _showFilter;

            // Remove filter text if filter is not located.
            if (!_showFilter)
            {
                LabelFilterMessage.Text = "";
            }

            // Marks the response private so shared caches do not store one user's filtered list
            // for others.
            Response.Cache.SetCacheability(HttpCacheability.Private);
			
			trace_logger.Exiting();
		}

		/// <summary>
		/// Disposes every SiteWebPair opened in Page_Init and GetSPWeb. The list is then cleared,
		/// so webs cached in SPWebCache must not be touched after this point.
		/// </summary>
		private void Page_Unload(object sender, EventArgs e)
		{
			foreach (SiteWebPair thePair in theSiteWebPairs)
			{
				thePair.Dispose();
			}
			theSiteWebPairs.Clear();
		}

		/// <summary>
		/// Runs after all postback event handlers, so LoadData sees this request's final ViewState;
		/// a postback that changed no state binds no data here.
		/// </summary>
		protected void Page_LoadComplete(object sender, EventArgs e)
		{
            if (ReloadData)
            {
                LoadData();
            }
        }

		protected void GridView1_RowCreated(object sender, GridViewRowEventArgs e)
		{
            trace_logger.Entering();

			// Header and data rows hide the same cells so columns stay aligned. Cells 4, 5 and 6
			// of the main grid follow _showType, _showCreationDate and _showDescription.
			if (e.Row.RowType == DataControlRowType.DataRow || e.Row.RowType == DataControlRowType.Header)
			{
				e.Row.Cells[4].Visible = _showType;
				e.Row.Cells[5].Visible = _showCreationDate;
				e.Row.Cells[6].Visible = _showDescription;
			}
			else if (e.Row.RowType == DataControlRowType.Pager)
			{
				// Adds an item range before the next/previous buttons. E.g. PageIndex 2, PageSize
				// 5 and 5 rows on the page give startRow 11 and endRow 15.
				if (GridView1.PagerSettings.Mode.Equals(PagerButtons.NextPrevious))
				{
					int pageItemCnt  = GridView1.Rows.Count;
					int startRow     = 1 + (GridView1.PageIndex * GridView1.PageSize);
					int endRow       = startRow + pageItemCnt - 1;
					string rowMsg    = "(Items " + startRow + " to " + endRow + ")";
					Literal rowText  = new Literal();

                    rowText.Text = rowMsg;
                    TableCell td = new TableCell();
                    td.Controls.Add(rowText);

                    // In the code below, there is a reference to Cells[0].
                    // If we change the ZenteVex webpart to have its own paging
                    // buttons instead of the built-in .NET ones, the line
                    // below will need to be adjusted.
                    TableRow tr = (TableRow) e.Row.Cells[0].Controls[0].Controls[0];
                    // Inserted at position 0 of the pager's inner table row so the text sits left
                    // of the buttons.
                    tr.Controls.AddAt(0, td);
                    tr.Style.Add("vertical-align", "middle");
				}
			}
			
            trace_logger.Exiting();
		}

        /**-
         * Event handler when the row is being bound to data.
         * @param sender The event source.
         * @param e Event arguments.
         */
        protected void GridView1_RowDataBound(object sender, GridViewRowEventArgs e)
		{
            trace_logger.Entering();
          // The header row is translated and marked with the sort arrow. Every other row type goes
          // to RenderTableRow, which acts only on rows carrying the creation-date label or a data
          // item.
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

        /**-
         * Event handler when the sort operation occurs.
         * @param sender The event source.
         * @param e Event arguments.
         */
        protected void GridView1_Sorting(object sender, System.Web.UI.WebControls.GridViewSortEventArgs e)
        {
            trace_logger.Entering();

            // A click on the column already sorted ascending flips it to descending; any other
            // click sorts ascending. E.g. Title ascending clicked again gives descending, then
            // ascending again, and a click on ListName gives ListName ascending. GetEqColumn lets
            // SVSPListItem.Title and Title compare equal.
            string nextDirType = SortDirectionType.Ascending.ToString();
            string cur_sortExpression = this.GetEqColumn(GetViewState(FORMLIBRARY_SORTEXPRESSION));
            if (!cur_sortExpression.Length.Equals(0) && cur_sortExpression == this.GetEqColumn(e.SortExpression) && GetViewState(FORMLIBRARY_SORTDIRECTION) == nextDirType)
            {
                nextDirType = SortDirectionType.Descending.ToString();
            }
            
            // Only ViewState changes here; the grid is queried again in Page_LoadComplete because
            // SetViewState sets ReloadData.
            SetViewState(FORMLIBRARY_SORTDIRECTION, nextDirType);
            SetViewState(FORMLIBRARY_SORTEXPRESSION, this.GetEqColumn(e.SortExpression));
            SetViewState(FORMLIBRARY_SORTCOLUMN, this.GetEqColumn(e.SortExpression));

            trace_logger.Exiting();
        }

        /**-
         * Event handler when the page is changing.
         * @param sender The event source.
         * @param e Event arguments.
         */
        protected void GridView1_PageIndexChanging(Object sender, GridViewPageEventArgs e)
        {
            trace_logger.Entering();

			// Grab the next few records...
			GridView1.PageIndex = e.NewPageIndex;

			// Paging writes no ViewState key, so the reload flag is set directly.
			ReloadData = true;
            trace_logger.Exiting();
        }

        /**-
         * Event handler when the user clicks the filter button.
         * @param sender The event source.
         * @param e Event arguments.
         */
        protected void ImageButtonFilter_Click(object sender, ImageClickEventArgs e)
        {
            trace_logger.Entering();

			// The selected drop-down text, a form name, becomes the type filter on every click of
			// the filter button.
			string theFormTypeFilter = "";
			if (DropDownListForms.SelectedItem != null) 
			{
				theFormTypeFilter = DropDownListForms.SelectedItem.Text;
			}            

            SetViewState(FORMLIBRARY_FORMTYPEFILTER, theFormTypeFilter);
            // Search terms accumulate. Entering abc and later xyz stores abc,xyz, and GetSQL
            // requires every term to match. The box is emptied for the next term.
            if (!string.IsNullOrEmpty(TextBoxFilter.Text))
            {
                string formFilter = GetViewState(FORMLIBRARY_FORMFILTER);
                if (!string.IsNullOrEmpty(formFilter))
                {
                    formFilter += ",";
                }
                formFilter += TextBoxFilter.Text;
                TextBoxFilter.Text = "";
                SetViewState(FORMLIBRARY_FORMFILTER, formFilter);
            }

            trace_logger.Exiting();
        }

        /**-
         * Event handler when the user clicks the cancel button.
         * @param sender The event source.
         * @param e Event arguments.
         */
        protected void ImageButtonCancelFilter_Click(object sender, ImageClickEventArgs e)
        {
            trace_logger.Entering();
            // Clears only the type and text filters; status, day limit and sort settings stay as
            // they are.
            TextBoxFilter.Text = "";
            SetViewState(FORMLIBRARY_FORMTYPEFILTER, "");
            SetViewState(FORMLIBRARY_FORMFILTER, "");
            trace_logger.Exiting();
        }

        /**-
         * Event handler when the user clicks the running button.
         * @param sender The event source.
         * @param e Event arguments.
         */
        protected void ImageButtonRunning_Click(object sender, ImageClickEventArgs e)
        {
            trace_logger.Entering();
            // Toggles between a single space (status hidden) and an empty string (status shown);
            // GetSQL, LoadData and UpdateProcessFilterbuttons read only the length.
            SetViewState(FORMLIBRARY_RUNNINGFILTER, (GetViewState(FORMLIBRARY_RUNNINGFILTER).Length.Equals(0)) ? " " : "");
            trace_logger.Exiting();
        }

        /**-
         * Event handler when the user clicks the completed button.
         * @param sender The event source.
         * @param e Event arguments.
         */
        protected void ImageButtonCompleted_Click(object sender, ImageClickEventArgs e)
        {
            trace_logger.Entering();
            SetViewState(FORMLIBRARY_COMPLETEDFILTER, (GetViewState(FORMLIBRARY_COMPLETEDFILTER).Length.Equals(0)) ? " " : "");
            trace_logger.Exiting();
        }

        /**-
         * Event handler when the user clicks the rejected button.
         * @param sender The event source.
         * @param e Event arguments.
         */
        protected void ImageButtonRejected_Click(object sender, ImageClickEventArgs e)
        {
            trace_logger.Entering();
            SetViewState(FORMLIBRARY_REJECTEDFILTER, (GetViewState(FORMLIBRARY_REJECTEDFILTER).Length.Equals(0)) ? " " : "");
            trace_logger.Exiting();
        }

        /**-
         * Event handler when the user clicks the saved button.
         * @param sender The event source.
         * @param e Event arguments.
         */
        protected void ImageButtonSaved_Click(object sender, ImageClickEventArgs e)
        {
            trace_logger.Entering();
            SetViewState(FORMLIBRARY_SAVEDFILTER, (GetViewState(FORMLIBRARY_SAVEDFILTER).Length.Equals(0)) ? " " : "");
            trace_logger.Exiting();
        }

        /**-
         * Event handler when the user has selected browsing forms based upon user list.
         * @param sender The event source.
         * @param e Event arguments.
         */
        protected void DropDownListParticipantFilter_SelectedIndexChanged(Object sender, EventArgs e)
        {
            // The handler changes no state; GetSQL and LoadData read the drop-down's selection
            // directly when they run.
            trace_logger.Entering();
            trace_logger.Exiting();
        }

        /**-
         * Event handler when the user clicks the day limit button.
         * @param sender The event source.
         * @param e Event arguments.
         */
        protected void ButtonDaylimit_Click(object sender, EventArgs e)
        {
            trace_logger.Entering();
            // Stored as typed; GetSQL converts it and treats non-numeric text as no limit.
            SetViewState(FORMLIBRARY_DAYLIMIT, TextBoxDayLimit.Text);
            trace_logger.Exiting();
        }

		/**-
         * Event handler when the user clicks the toggle hierarchy button for a particular row.
         * @param sender The event source.
         * @param e Event arguments.
         */
        protected void imgExpandParent_Click(object sender, ImageClickEventArgs e)
        {
            trace_logger.Entering();
			// The button's CommandArgument holds the next action, Show or Hide, and flips on each
			// click along with the plus or minus image.
			ImageButton btn = sender as ImageButton;
            GridViewRow gr = btn.NamingContainer as GridViewRow;

			if (btn.CommandArgument == "Show") 
			{
				// Show child grid
				gr.FindControl("pnlChildProcesses").Visible = true;

				// Change to Hide
				btn.CommandArgument = "Hide";

				// Change to minus image
				btn.ImageUrl = "/_layouts/images/minus.gif";

				// Get Parent process ID
				HiddenField ctrlParentProcessId = (HiddenField)gr.FindControl("ParentProcessId");
				// The parent process ID comes from the row's hidden field; its child grid is then
				// given columns and bound.
				long ParentProcessId = Convert.ToInt32(ctrlParentProcessId.Value);
				logger.Warn("Show child processes of: " + ParentProcessId);

				// Get grid view
				GridView gvChildren = gr.FindControl("gvChildren") as GridView;
				
				gvChildren.Width  = new Unit(100, UnitType.Percentage);

				// Ensure the child grid is up-to-date with the current columns
				AddSharePointColumns(gvChildren);

				// Re-bind the child grid ot the database
				BindChildren(ParentProcessId, gvChildren);
			}
			else
			{
				gr.FindControl("pnlChildProcesses").Visible = false;
				btn.CommandArgument = "Show";
				btn.ImageUrl = "/_layouts/images/plus.gif";
			}
            
            trace_logger.Exiting();
        }
		/// <summary>
		/// Loads the child processes of one parent with GetChildSQL, adds extra SharePoint column
		/// values and binds them to the given child grid. The impersonation scope covers only
		/// opening the connection; the query runs after it ends.
		/// </summary>
		private void BindChildren(long ParentProcessID, GridView gvChildren)
		{
			trace_logger.Entering();

			DataTable dtResults = new DataTable();

			using (ContextWrapper theContextWrapper = SVUtility.GetContextWrapper(theConfigurationContext))
			{
				WFContext theWFContext = theContextWrapper.GetContext();
				SqlConnection dbconn = null;
				using (SVCoreUtility.GetDatabaseImpersonator(GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration()))
				{
					dbconn = theWFContext.getConn();
				}

				string theSQL = GetChildSQL(ParentProcessID);
				if (logger.IsDebugEnabled)
				{
					logger.Debug("sql: {0}", theSQL);
				}

				SqlDataAdapter da = new SqlDataAdapter(theSQL, dbconn);
				da.Fill(dtResults);
				da.Dispose();

				dbconn.Close();
			}


			// With extra columns configured, their values come from the list items. A sort on one
			// of them is then done in memory, because the SQL has no such column.
			if (_columns.Trim() != string.Empty)
			{
				LoadSharePointRows(dtResults);
				if (_columns_sortable)
				{
					if (IsSharePointColumn(GetViewState(FormLibraryWidget.FORMLIBRARY_SORTEXPRESSION)))
					{
						// The sort is applied only if the column exists in the table, so a sort
						// key restored from the cookie that no longer names a column is ignored.
						if (dtResults.Columns.Contains(GetViewState(FormLibraryWidget.FORMLIBRARY_SORTEXPRESSION)))
						{
							dtResults.DefaultView.Sort = this.GetEqColumn(GetViewState(FormLibraryWidget.FORMLIBRARY_SORTEXPRESSION)) + " " + SVUtility.GetSqlSortDirection(GetViewState(FormLibraryWidget.FORMLIBRARY_SORTDIRECTION));
						}
					}
				}
			}
				
			gvChildren.DataSource     = dtResults;
			gvChildren.DataBind();
			
			trace_logger.Exiting();
		}

		/// <summary>
		/// Child-grid counterpart of GridView1_RowCreated; here cells 3, 4 and 5 follow _showType,
		/// _showCreationDate and _showDescription.
		/// </summary>
		protected void gvChildren_RowCreated(Object sender, GridViewRowEventArgs e)
		{
			trace_logger.Entering();
          if (e.Row.RowType == DataControlRowType.DataRow || e.Row.RowType == DataControlRowType.Header)
			{
						e.Row.Cells[3].Visible = _showType;
						e.Row.Cells[4].Visible = _showCreationDate;
						e.Row.Cells[5].Visible = _showDescription;
            }
			trace_logger.Exiting();
		}

        /// <summary>
        /// Uses the same header and row rendering as the main grid, so child rows get the same
        /// links, icons and scripts.
        /// </summary>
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
		/// The parent ID is read from the hidden field in the container holding the child grid; the
		/// new page index is set before rebinding so BindChildren returns that page.
		/// </summary>
		protected void OnChildGrid_PageIndexChanging(Object sender, GridViewPageEventArgs e)
		{
			GridView gvChildren = sender as GridView;
			logger.Debug("Page Index changing for child process grid");
			HiddenField ctrlParentProcessId = (HiddenField)gvChildren.Parent.FindControl("ParentProcessId");
			long ParentProcessId = Convert.ToInt32(ctrlParentProcessId.Value);
			gvChildren.PageIndex = e.NewPageIndex;
			BindChildren(ParentProcessId, gvChildren);
		}

        /// <summary>
        /// Deletes every cache row the current user created. With those rows gone, the next
        /// GetSharePointListWhereClauseString call finds no cached batch for the user and reloads
        /// the lists. RenderTableRow calls this when a row's list item can no longer be found.
        /// </summary>
        private void DeleteFormCacheForCurrentUser()
        {
            trace_logger.Entering();
            
            using (ContextWrapper theContextWrapper = SVUtility.GetContextWrapper(theConfigurationContext))
            {
                WFContext theWFContext = theContextWrapper.GetContext();
                SqlConnection dbconn = null;
                using (SVCoreUtility.GetDatabaseImpersonator(GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration()))
                {
                    dbconn = theWFContext.getConn();
                }

                
                //-----------------------------------------------------------------------
			    // Get the current user.
			    //-----------------------------------------------------------------------
			    string theLoginName = theWeb.CurrentUser.LoginName;
			    
			    //-----------------------------------------------------------------------
			    // Purge all items for the user.
			    //-----------------------------------------------------------------------
                string theSQL = "DELETE FROM SVSPListItem";
                theSQL += " WHERE CreatedBy=" + sq(theLoginName);
			    if (logger.IsDebugEnabled) 
			    { 
				    logger.Debug("sql: {0}", theSQL); 
			    }
                SqlCommand cmd = new SqlCommand(theSQL, dbconn);
                cmd.ExecuteNonQuery();

                dbconn.Close();
            }

            
            trace_logger.Exiting();
        }
        
		/// <summary>
		/// Makes sure the SVSPListItem cache holds current rows for one list, then returns extra
		/// WHERE text for that list. The text adds a CreatedBy match unless the cache is shared,
		/// and a creation-date floor when FormLibraryCacheDayLimit is 0 or more. Inside the static
		/// lock it compares the list's LastItemModifiedDate with the newest ready batch. When they
		/// differ, it loads all items under a fresh timestamp, releases them and deletes older
		/// rows.
		/// </summary>
		private string GetSharePointListWhereClauseString(SPList theList, SqlConnection dbconn, CultureInfo ci)
		{
			trace_logger.Entering();

			string theWhereString = string.Empty;

			// Both cache settings can be set per site, web and list.
			bool cacheShared = SVUtility.IsAffirmative(theConfiguration.GetValue("FormLibraryCacheShared", "false", theWeb.Site.ID, theWeb.ID, theList.ID));
			int cacheDayLimit = Convert.ToInt32(theConfiguration.GetValue("FormLibraryCacheDayLimit", "-1", theWeb.Site.ID, theWeb.ID, theList.ID));
			string  theLoginName = theWeb.CurrentUser.LoginName;
			if (!cacheShared)
			{
				 // Compared in lower case, so login names that differ only in case match the same
				 // rows.
				 theWhereString += (" AND (Lower(SVSPListItem.CreatedBy) Like " + sq(theLoginName.ToLower()) + ") ");
			}
			// E.g. a limit of 30 keeps rows created on or after the day 30 days before today. The
			// date is formatted with culture ci, the same culture used when the rows were
			// inserted.
			if (cacheDayLimit >= 0)
			{
				theWhereString += " AND (SVSPListItem.CreationDate >= " + sq(DateTime.Today.AddDays(-cacheDayLimit).ToString(ci)) + ")";
			}
			
			if (logger.IsDebugEnabled) 
			{ 
				logger.Debug("FormLibraryCacheShared: {0}", cacheShared);
				logger.Debug("FormLibraryCacheDayLimit: {0}", cacheDayLimit);
				logger.Debug("Current User: {0}", theLoginName);
			}

			//-----------------------------------------------------------
			// Get the latest timestamp.
			//-----------------------------------------------------------
			
			// lock this whole checking for old records and deleting logic
			// to serialize access to this, so that two threads do not end up
			// inserting the same records
            lock (_lockobject)
            {
                bool GoodCache = false;
                DateTime theTimestamp = DateTime.MinValue;

                // Reads the newest ready batch for this list, and for this user when not shared.
                // Each batch stores the list's modification time at load, so an equal
                // LastItemModifiedDate means nothing changed since.
                string theSQL = "SELECT TOP 1 ListModifedTime,TimeStamp FROM SVSPListItem";
                theSQL += " WHERE ReadyForUse=1";
                theSQL += " AND ListID=" + sq(theList.ID.ToString());
                if (!cacheShared)
                {
                    theSQL += " AND CreatedBy=" + sq(theLoginName);
                }
                theSQL += " ORDER BY TimeStamp DESC";
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("sql: {0}", theSQL);
                }
                SqlCommand cmd = new SqlCommand(theSQL, dbconn);
                SqlDataReader rs = cmd.ExecuteReader(CommandBehavior.Default);
                // TOP 1 yields at most one row. With none, GoodCache stays false and theTimestamp
                // stays MinValue.
                while (rs.Read())
                {
                    theTimestamp = RSFieldDateTime(rs, "TimeStamp");
                    DateTime ListModifedTime_Cached = RSFieldDateTime(rs, "ListModifedTime");

                    // Exact equality decides. A stored time that fails to parse becomes MinValue
                    // in RSFieldDateTime and forces a reload.
                    GoodCache = (theList.LastItemModifiedDate.Equals(ListModifedTime_Cached));
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Title: {0}", theList.Title);
                        logger.Debug("ListModifedTime_Cache: {0}", ListModifedTime_Cached);
                        logger.Debug("theList.LastItemModifiedDate: {0}", theList.LastItemModifiedDate);
                        logger.Debug("CacheOK: {0}", GoodCache);
                        logger.Debug("TimeStamp: {0}", theTimestamp);
                    }
                }
                rs.Close();

                
		//-----------------------------------------------------------
		// Update the cache.
		//-----------------------------------------------------------
                if (!GoodCache)
                {
                    logger.Info("Cache is stale.");
                    // One timestamp marks the whole new batch; the release and cleanup below find
                    // exactly these rows by it.
                    DateTime timestamp = DateTime.Now;

                    int itemsadded = 0;

                    string FilterDate = "";
                    // With a cache day limit, only items created since the cut-off are read,
                    // through a CAML Geq query on Created. If the ISO date cannot be built,
                    // FilterDate stays empty and all items are read.
                    if (cacheDayLimit >= 0)
                    {
                        try
                        {
                            FilterDate = SPUtility.CreateISO8601DateTimeFromSystemDateTime(DateTime.Today.AddDays(-cacheDayLimit));
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("FilterDate={0}", FilterDate);
                            }
                        }
                        catch
                        {
                        }
                    }

                    SPListItemCollection listitems;
                    if (FilterDate.Length.Equals(0))
                    {
                        logger.Info("Getting all items");
                        listitems = theList.Items;

                    }
                    else
                    {
                        SPQuery theQuery = new SPQuery();
                        theQuery.Query = "<Where><Geq><FieldRef Name=\"Created\"/><Value Type=\"DateTime\">" + FilterDate + "</Value></Geq></Where>";

                        listitems = theList.GetItems(theQuery);
                        logger.Info("Using SPQuery to get items");
                    }
                    foreach (SPListItem theListItem in listitems)
                    {
                        itemsadded++;

                        string theTitle = SVCoreUtility.GetListItemValueString(theListItem, "Title");
                        string theDescription = (string)theListItem["SVDescription"];
                        int theVersion = 0;
                        // Items without a readable integer SVVersion are stored with version 0.
                        try
                        {
                            theVersion = (int)theListItem["SVVersion"];
                        }
                        catch (System.Exception ex)
                        {
                            // no worries
                            theVersion = 0;
                        }

                        DateTime crea = (DateTime)theListItem["Created"];
                        // Each item becomes one row whose ReferenceID is the list GUID, a
                        // semicolon and the item ID, e.g. {list-guid};42; GetListItem and the
                        // SQL's Substring after ';' rely on that form. ReadyForUse is not written
                        // here; the release step sets it to 1 for the whole batch at once.
                        theSQL = "INSERT SVSPListItem(ListModifedTime, ListID, ListName, ReferenceID, Title, SVVersion, SVDescription, CreationDate, CreatedBy, TimeStamp, WebAppGUID, SiteGUID, WebGUID) VALUES";
                        theSQL += "(" + sq(theList.LastItemModifiedDate.ToString(ci));
                        theSQL += "," + sq(theList.ID.ToString());
                        theSQL += "," + sq(theList.Title);
                        theSQL += "," + sq(theList.ID.ToString() + ";" + theListItem.ID);
                        theSQL += "," + sq(theTitle);
                        theSQL += "," + theVersion;
                        theSQL += "," + sq(theDescription);
                        theSQL += "," + sq(crea.ToString(ci));
                        // CreatedBy records the user doing the load, also when the cache is
                        // shared.
                        theSQL += "," + sq(theLoginName);
                        theSQL += "," + sq(timestamp.ToString(ci));
                        theSQL += "," + sq(theList.ParentWeb.Site.WebApplication.Id.ToString());
                        theSQL += "," + sq(theList.ParentWeb.Site.ID.ToString());
                        theSQL += "," + sq(theList.ParentWeb.ID.ToString());
                        theSQL += ")";
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("sql: {0}", theSQL);
                        }
                        cmd = new SqlCommand(theSQL, dbconn);
                        cmd.ExecuteNonQuery();
                        cmd.Dispose();
                    }
                    logger.Info("Inserted {0} entries", itemsadded);

                    // An empty batch has nothing to release, but the cleanup below still runs when
                    // an earlier batch existed.
                    if (!itemsadded.Equals(0))
                    {
                        //-----------------------------------------------------------
                        // Release the entries.
                        //-----------------------------------------------------------
                        logger.Info("Releasing new entries");
                        theSQL = "UPDATE SVSPListItem";
                        theSQL += " SET ReadyForUse=1";
                        theSQL += " WHERE ListID=" + sq(theList.ID.ToString());
                        theSQL += " AND TimeStamp=" + sq(timestamp.ToString(ci));
                        if (!cacheShared)
                        {
                            theSQL += " AND CreatedBy=" + sq(theLoginName);
                        }
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("sql: {0}", theSQL);
                        }
                        cmd = new SqlCommand(theSQL, dbconn);
                        cmd.ExecuteNonQuery();
                        cmd.Dispose();
                    }


                    //-----------------------------------------------------------
                    // Cleanup
                    //-----------------------------------------------------------
                    if (!theTimestamp.Equals(DateTime.MinValue))
                    {
                        logger.Info("Deleting old entries");
                        theSQL = "DELETE FROM SVSPListItem";
                        theSQL += " WHERE ListID=" + sq(theList.ID.ToString());
                        theSQL += " AND TimeStamp<" + sq(timestamp.ToString(ci));
                        if (!cacheShared)
                        {
                            theSQL += " AND CreatedBy=" + sq(theLoginName);
                        }
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("sql: {0}", theSQL);
                        }
                        cmd = new SqlCommand(theSQL, dbconn);
                        cmd.ExecuteNonQuery();
                        cmd.Dispose();
                    }

                    //-----------------------------------------------------------
                    // Done loading
                    //-----------------------------------------------------------
                    theTimestamp = timestamp;

                }
            }
			trace_logger.Exiting();
			return theWhereString;
		}
			
		/**-
		 * GetSharepointListKeys
		 * <p></p>
		 * @param dbconn 
		 * @return 
		 */
		private string GetSharepointListKeys(SqlConnection dbconn)
		{
			// Builds one SQL condition per form list of theWeb, refreshing that list's cache on
			// the way, and ends each with a comma. E.g. two lists give Lower(SVSPListItem.ListID)
			// Like 'guid1' AND (...), Lower(SVSPListItem.ListID) Like 'guid2' AND (...), which
			// GetSQL splits on commas and ORs together.
			trace_logger.Entering();

            // WorkflowDatabaseLocale names the culture for dates written to the database; when
            // empty the thread's UI culture is used. An invalid name is logged and leaves ci null,
            // and DateTime.ToString with a null provider then uses the current culture.
            var localeString = theConfiguration.GetValue("WorkflowDatabaseLocale", "", theWeb.Site.ID.ToString(), theWeb.ID.ToString(), null);
            var ci = (CultureInfo)null;

            if (string.IsNullOrEmpty(localeString))
            {
                ci = new CultureInfo(System.Threading.Thread.CurrentThread.CurrentUICulture.LCID);
                logger.Info("Locale of Current Thread Used : " + ci.Name);
            }
            else
            {
                try
                {
                    ci = new CultureInfo(localeString);
                    logger.Info("Locale Specified at site/global level used: " + ci.Name);
                }
                catch (ArgumentException ae)
                {
                    logger.Error("Exception thrown : {0}", LogUtility.GetString(ae));
                }
            }

            StringBuilder sb = new StringBuilder();
			foreach (SPList theList in theWeb.Lists)
			{
				// Only lists accepted by SVCoreUtility.IsFormExList take part; the web's other
				// lists are skipped.
				if (SVCoreUtility.IsFormExList(theList))
				{
					logger.Info("Processing List {0}", theList.Title);
					string theWhereString = GetSharePointListWhereClauseString(theList, dbconn, ci);
					sb.Append(" Lower(SVSPListItem.ListID) Like " + sq(theList.ID.ToString().ToLower()) + theWhereString);
					sb.Append(",");
				}
			}

			trace_logger.Exiting();
			return sb.ToString();
		}
		
		/**-
		 * LoadData
		 * <p></p>
		 * @return 
		 */
		private void LoadData()
		{
			// Steps in order: refresh the cache and build list keys, run GetSQL, and fill status
			// and creation date of archived rows from history XML. It then filters by status in
			// memory, applies the optional participant filter, loads extra columns with an
			// in-memory sort and trims DetailView. It adds a placeholder when empty, binds,
			// updates the status buttons and saves cookies. Only Page_LoadComplete calls it.
			trace_logger.Entering();       
		
			DataTable galResults = new DataTable();
            bool flagArchivedColumnAdded = false;

			using (ContextWrapper theContextWrapper = SVUtility.GetContextWrapper(theConfigurationContext))
			{
				WFContext theWFContext = theContextWrapper.GetContext();
				SqlConnection dbconn = null;
				// Only opening the connection runs under the database impersonator; the cache
				// refresh and the query run after that scope ends.
				using (SVCoreUtility.GetDatabaseImpersonator(GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration()))
				{
					dbconn = theWFContext.getConn();
				}
				// The cache is refreshed before the main query so the query reads current rows.
				string theSharePointListKeys = GetSharepointListKeys(dbconn);


				//-----------------------------------------------------------------------
				// Get the primary query.
				//-----------------------------------------------------------------------
				string theSQL = GetSQL(theSharePointListKeys);
                
				if (logger.IsDebugEnabled) 
				{ 
					logger.Debug("sql: {0}", theSQL); 
				}

				SqlDataAdapter da = new SqlDataAdapter(theSQL, dbconn);
				da.Fill(galResults);
                da.Dispose();
				dbconn.Close();

                //-----------------------------------------------------------------------
                // Special handling of archived processes. 
                // Add the archived flag along with the process status and creation date.
                //-----------------------------------------------------------------------
                try
                {
                    logger.Info("About to add new column for archived status.");
                    // The Archived column is always added; GetIconCell checks for it by name
                    // before reading it.
                    DataColumn archivedColumn = new DataColumn("Archived");
                    galResults.Columns.Add(archivedColumn);

                    logger.Info("About to get the status from history XML for archived items.");
                    // Rows with neither a status nor a process may be archived forms, so their
                    // status and creation date are read from the list item's history XML. A status
                    // of 0 means none was found; the row keeps no status and is shown as saved.
                    DataRow[] rs = galResults.Select("ProcessStatusCode Is NULL AND ProcessID Is NULL");

                    int formStatus = 0;
                    foreach (DataRow row in rs)
                    {
                        logger.Info("Processing:{0}", row["Title"]);

                        SPListItem theListItem = this.GetListItem(row);
                        formStatus = SVUtility.GetDispositionFromHistoryXml(theListItem);
                        if (formStatus != 0)
                        {
                            logger.Info("Process status found:{0}", formStatus);
                            row["ProcessStatusCode"] = formStatus;
                            row[archivedColumn] = 1;

                            logger.Info("About to set creation date from SharePoint list for archived items.");
                            row["CreationDate"] = SVUtility.GetCreationDateFromHistoryXml(theListItem);

                            flagArchivedColumnAdded = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure stops archived processing for the remaining rows but not the load.
                    logger.Error("Error occurred processing archived items. Error:{0}{1}{2}", ex.Message, Environment.NewLine, ex.StackTrace);
                    logger.Info("Continuing..");
                }


				//-----------------------------------------------------------------------
				// Filter the cached list as needed.
				//-----------------------------------------------------------------------
				{
                    //---------------------------------------------------------------
                    // Filter on Process Status
                    //---------------------------------------------------------------
                    string theFilter = string.Empty;
                    // The status filters of GetSQL are applied again on the DataView, so archived
                    // rows whose status was just filled in are filtered too. Every clause starts
                    // with AND except the running one.
                    if (GetViewState(FORMLIBRARY_RUNNINGFILTER).Length > 0)
                    {
                        logger.Info("Adding Running filter");
                        theFilter += " (ProcessStatusCode IS NULL OR ProcessStatusCode<>" + (int)WFProcessState.Running + ")";
                    }
                    if (GetViewState(FORMLIBRARY_COMPLETEDFILTER).Length > 0)
                    {
                        logger.Info("Adding Completed filter");
                        theFilter += " AND (ProcessStatusCode IS NULL OR (ProcessStatusCode<>" + (int)WFProcessState.Completed + " AND ProcessStatusCode<>" + (int)WFProcessState.Approved + "))";
                    }
                    if (GetViewState(FORMLIBRARY_REJECTEDFILTER).Length > 0)
                    {
                        logger.Info("Adding Rejected filter");
                        theFilter += " AND (ProcessStatusCode IS NULL OR (ProcessStatusCode<>" + (int)WFProcessState.Rejected + " AND ProcessStatusCode<>" + (int)WFProcessState.Cancelled + "))";
                    }
                    if (GetViewState(FORMLIBRARY_SAVEDFILTER).Length > 0)
                    {
                        logger.Info("Adding Saved filter");
                        theFilter += " AND (";
                        theFilter += " ProcessStatusCode=" + (int)WFProcessState.Running;
                        theFilter += " OR ProcessStatusCode=" + (int)WFProcessState.Completed;
                        theFilter += " OR ProcessStatusCode=" + (int)WFProcessState.Approved;
                        theFilter += " OR ProcessStatusCode=" + (int)WFProcessState.Rejected;
                        theFilter += " OR ProcessStatusCode=" + (int)WFProcessState.Cancelled;
                        theFilter += ")";
                    }

					if (theFilter != string.Empty)
					{
						// remove when first character is an " AND"
						if (theFilter.Trim().StartsWith("AND"))
						{
							// Without the running clause the text begins with " AND", and removing
							// four characters drops it. E.g. hiding only Completed turns " AND
							// (ProcessStatusCode IS NULL OR ...)" into " (ProcessStatusCode IS
							// NULL OR ...)".
							theFilter = theFilter.Remove(0, 4);
						}
                        logger.Info("About to apply filter expression on DefaultView.");
						// Appends to the view's filter, which is empty on this newly filled table.
						galResults.DefaultView.RowFilter += theFilter;
					} 

                    // The SQL sorted by creation date before archived dates were filled in. So
                    // when any archived row changed and the sort is on creation date, the view is
                    // sorted again in memory.
                    if (flagArchivedColumnAdded && GetEqColumn(GetViewState(FORMLIBRARY_SORTEXPRESSION)) == "CreationDate")
                    {
                        logger.Info("About to apply sort on creation date.");
                        galResults.DefaultView.Sort = string.Format("{0} {1}", GetEqColumn(GetViewState(FORMLIBRARY_SORTEXPRESSION)), SVUtility.GetSqlSortDirection(GetViewState(FORMLIBRARY_SORTDIRECTION)));
                    }
                    //---------------------------------------------------------------
                    // Filter by Participant
                    //---------------------------------------------------------------
                    if (_showParticipantFormFilter && DropDownListParticipantFilter.SelectedItem.Value.Equals("3"))
                    {
                        // Participant option 3 removes rows whose assignments name only other
                        // users; see FilterData.
                        FilterData(galResults, theContextWrapper);
                    }
				}
			}

			// Extra column values come from each row's list item; sorting on them replaces the SQL
			// order for the view.
			if (_columns.Trim() != string.Empty)
			{
				LoadSharePointRows(galResults);
				if (_columns_sortable)
				{
					if (IsSharePointColumn(GetViewState(FormLibraryWidget.FORMLIBRARY_SORTEXPRESSION)))
					{
						if (galResults.Columns.Contains(GetViewState(FormLibraryWidget.FORMLIBRARY_SORTEXPRESSION)))
						{
							galResults.DefaultView.Sort = this.GetEqColumn(GetViewState(FormLibraryWidget.FORMLIBRARY_SORTEXPRESSION)) + " " + SVUtility.GetSqlSortDirection(GetViewState(FormLibraryWidget.FORMLIBRARY_SORTDIRECTION));
						}
					}
				}
			}

			// Do not bind the result set if nothing is to be displayed.
			if (_overFlowBehavior.Equals(OverflowBehaviorType.DetailView.ToString()))
			{
                // When sorting by an extra column, GetSQL could not apply TOP, so the first
                // _pageSize + 1 rows are taken here from the sorted view.
                if (IsSharePointColumn(GetViewState(FormLibraryWidget.FORMLIBRARY_SORTEXPRESSION)))
                {
                    galResults = GetTopDataRows(galResults.DefaultView, _pageSize + 1);

                }

				// One row beyond the page size means more data exists. E.g. page size 5 and 6
				// rows: the sixth (index 5) is deleted and the footer shown, while 5 or fewer rows
				// hide the footer.
				if (galResults != null && galResults.Rows.Count == (_pageSize + 1))
				{
					galResults.Rows[_pageSize].Delete();
					PanelFooter.Visible = true;
				}
				else
				{
					PanelFooter.Visible = false;
				}
			}

			// An empty table gets one blank row so the grid still renders its header and controls.
			// That row is in Added state, which RenderTableRow uses to hide it.
			if (galResults.Rows.Count == 0)
			{
				DataView dv = galResults.DefaultView;
				DataRow dr = dv.Table.NewRow();
				dv.Table.Rows.InsertAt(dr,0);
			}
			
			GridView1.DataSource     = galResults;
			GridView1.DataBind();

			// Button images and tooltips are refreshed from ViewState after each load, then the
			// state is saved to the cookie.
			UpdateProcessFilterbuttons();

			SetAllCookies();
			trace_logger.Exiting();
		}

        /**-
         * Gets a data table for the top N rows.
         * @param dv The data view that presumably has a filter already applied.
         * @param rowCount The number of rows to return.
         * @returns A data table that has a copy of the schema as well as the top N rows.
         **/
        private DataTable GetTopDataRows(DataView dv, int rowCount)
        {
            // Clone copies only the schema, and rows are imported in the view's sort order. E.g.
            // rowCount 6 on a view of 4 rows copies 4.
            trace_logger.Entering();

            DataTable result = dv.Table.Clone();
            for (int i = 0; i < rowCount; i++)
            {
                if (i >= dv.Count)
                {
                    break;
                }
                result.ImportRow(dv[i].Row);
            }

            // Added sorting to fix problem related to sorting + sharepoint columns
            // showing columns in the wrong order in the grid.
            result.DefaultView.RowFilter = dv.RowFilter;
            result.DefaultView.Sort = dv.Sort;
            result.DefaultView.RowStateFilter = dv.RowStateFilter;

            trace_logger.Exiting();

            return result;
        }

        /**-
         * Filters the current data based upon what the current user can do.
         * @param dt The current data table.
         * @param theContextWrapper The context wrapper.
         **/
        private void FilterData(DataTable dt, ContextWrapper theContextWrapper)
        {
            // Used for participant option 3. It deletes rows in place, then commits the deletions.
            trace_logger.Entering();

            // Set up the local variables for all the rows to be used in the filtering.
            WFContext theWFContext = theContextWrapper.GetContext();

            // The login name is lower-cased and each actor is lower-cased below, so the match
            // ignores case.
            SPUser theUser = theWeb.CurrentUser;
            string theLoginName = theUser.LoginName.ToLower();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("theLoginName: {0}", theLoginName);
            }

            // A row stays when it has no process, when no assignment names an actor, or when the
            // current user is one of the actors. CanUserParticipate starts true and turns false
            // when the user is found; a row with at least one actor is deleted while it is still
            // true.
            foreach (DataRow theRow in dt.Rows)
            {
                // If there are no participants defined, then the current user "can" participate.
                bool CanUserParticipate = true;

                long theProcessId = this.RowFieldLong(theRow, "ProcessId");
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("ProcessID: {0}", theProcessId);
                }

                int participantCount = 0;
                if (!theProcessId.Equals(0))
                {
                    //-------------------------------------------------------------------
                    // Find the assignments.
                    //-------------------------------------------------------------------
                    theWFContext.SetUseAssignmentView2(UseAssignmentView2);
                    // Assignments for this process are queried across all sites with the
                    // assignment view chosen in Page_Init.
                    DataTable dtAssignments = WFAssignmentHelper.QueryAllSites(theWFContext, "ProcessId = " + theProcessId.ToString());

                    foreach (DataRow theRow2 in dtAssignments.Rows)
                    {
                        string theParticipant = RowField(theRow2, "AssignmentActor").ToLower();
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("AssignmentActor: {0}", theParticipant);
                        }
                        
                        // if there are participants defined, then the default is that the current user cannot parrticipate in the form
                        if (!string.IsNullOrEmpty(theParticipant)) 
                        {
                            participantCount++;
                        }
                        if (theParticipant == theLoginName)
                        {
                            CanUserParticipate = false;
                            // Stopping early is enough: the user has been found, so the row stays
                            // whatever the count.
                            break;
                        }
                    }
                }
                if (participantCount != 0)
                {
                    if (CanUserParticipate)
                    {
                        trace_logger.Info("Removing row");
                        theRow.Delete();
                    }
                }
            }
            
            // AcceptChanges removes the deleted rows from the table, so the grid and row counts no
            // longer see them.
            dt.AcceptChanges();

            trace_logger.Exiting();
        }


		/// <summary>
		/// Builds the query for the child processes of one parent, using the same joins as GetSQL
		/// without the child count. It is restricted to ParentProcessId, the status filters and the
		/// form names of the library. Unlike GetSQL it keeps every RowNum, using DISTINCT, and adds
		/// no list-key, type, text, originator or day clauses.
		/// </summary>
		private string GetChildSQL(long parentProcessId)
		{
			trace_logger.Entering();

			string theSQL = "SELECT DISTINCT %TOPCLAUSE% *  FROM (";
			theSQL += " SELECT ";
			theSQL += "Row_Number() Over (Partition by SVSPListItem.REFERENCEID Order by ";
			theSQL += " CASE WHEN SVSPListItem.CREATIONDATE IS NULL THEN ";
			// A cached row without a creation date is ordered by a date built from the item ID
			// after ';', e.g. {list-guid};42 orders as the current time plus 42 seconds.
			theSQL += " DateAdd(s, Cast(Substring(SVSPListItem.REFERENCEID, CHARINDEX(';', SVSPListItem.REFERENCEID) + 1, LEN(SVSPListItem.REFERENCEID)) as Int), Current_Timestamp) ";
			theSQL += " ELSE SVSPListItem.CREATIONDATE END DESC) as RowNum ";
			theSQL += ",SVSPListItem.ListID";
			theSQL += ",SVSPListItem.ListName";        
			theSQL += ",SVSPListItem.Title";
			theSQL += ",SVSPListItem.SVDescription";
			theSQL += ",SVSPListItem.SVVersion";
			theSQL += ",[WFPROCESS].[Name] AS ProcessName";        
			theSQL += ",WFPROCESS.ID AS ProcessId";
			theSQL += ",WFPROCESS.ParentProcessId AS ParentProcessId";
			theSQL += ",WFPROCESS.CreationDate";
			theSQL += ",WFPROCESS.Status AS ProcessStatusCode";        
			theSQL += ",SVSPListItem.ReferenceId";
			theSQL += ",WFPROCDEF.Context";
			theSQL += ",WFPROCESSSTATUS.Description AS ProcessStatus";
			theSQL += ",WFPROCDEF.ContextPath";
			theSQL += ",WFPROCDEF.Context2";
			theSQL += ",WFPROCDEF.Status";
			theSQL += " FROM SVSPListItem";
			theSQL += " LEFT OUTER JOIN WFPROCESS ON WFPROCESS.ReferenceId COLLATE DATABASE_DEFAULT = SVSPListItem.ReferenceId COLLATE DATABASE_DEFAULT  AND WFPROCESS.Inactive = 0";
			theSQL += " LEFT OUTER JOIN WFPROCDEF ON WFPROCESS.DefId = WFPROCDEF.ID";
			theSQL += " LEFT OUTER JOIN WFPROCESSSTATUS ON WFPROCESS.Status = WFPROCESSSTATUS.Code";            
			theSQL += ") AS RESULT WHERE ParentProcessId = " + parentProcessId;
            
			// Filter on Process Status          
			if (GetViewState(FORMLIBRARY_RUNNINGFILTER).Length > 0)
			{
				logger.Info("Adding Running filter");
                theSQL += " AND (ProcessStatusCode IS NULL OR ProcessStatusCode<>" + (int)WFProcessState.Running + ")";
			}
			if (GetViewState(FORMLIBRARY_COMPLETEDFILTER).Length > 0)
			{
				logger.Info("Adding Completed filter");
                theSQL += " AND (ProcessStatusCode IS NULL OR (ProcessStatusCode<>" + (int)WFProcessState.Completed + " AND ProcessStatusCode<>" + (int)WFProcessState.Approved + "))";
            }
			if (GetViewState(FORMLIBRARY_REJECTEDFILTER).Length > 0)
			{
				logger.Info("Adding Rejected filter");
                theSQL += " AND (ProcessStatusCode IS NULL OR (ProcessStatusCode<>" + (int)WFProcessState.Rejected + " AND ProcessStatusCode<>" + (int)WFProcessState.Cancelled + "))";
            }
			if (GetViewState(FORMLIBRARY_SAVEDFILTER).Length > 0)
			{
				logger.Info("Adding Saved filter");
	                theSQL += " AND (";
                theSQL += " ProcessStatusCode=" + (int)WFProcessState.Running;
                theSQL += " OR ProcessStatusCode=" + (int)WFProcessState.Completed;
                theSQL += " OR ProcessStatusCode=" + (int)WFProcessState.Approved;
                theSQL += " OR ProcessStatusCode=" + (int)WFProcessState.Rejected;
                theSQL += " OR ProcessStatusCode=" + (int)WFProcessState.Cancelled;
				theSQL += ")";
			}            

			// An empty name list becomes '' so the clause reads IN (''), which matches no form
			// instead of leaving an empty IN list.
			string theSharePointListKeys = GetFormNames();
			if (theSharePointListKeys == string.Empty)
			{
				theSharePointListKeys = "''";
			}
			theSQL += " AND ListName IN (" + theSharePointListKeys + ")";
            
			string theTopClause = "";
			if (_overFlowBehavior.Equals(OverflowBehaviorType.DetailView.ToString()))
			{
				logger.Info("Adding top clause");
				// DetailView asks for one row more than a page, matching the footer check in
				// LoadData.
				theTopClause =  "TOP " + (_pageSize + 1);
			}

			theSQL = theSQL.Replace("%TOPCLAUSE%", theTopClause);

			trace_logger.Exiting();
			return theSQL;

		}

		/**-
		 * GetSQL.
		 * <p></p>
		 * @param ListKeys 
		 * @return 
		 */
		private string GetSQL(string ListKeys)
		{
			// Builds the main query. The inner SELECT joins cache rows to their active process,
			// definition and status, numbers each ReferenceID's rows newest first and applies
			// list-key, type, text, originator and day filters. The outer SELECT keeps RowNum = 1,
			// so each form appears once with its latest process, then adds status, form-name and
			// hierarchy filters, ORDER BY and TOP. It also sets LabelFilterMessage.
			trace_logger.Entering();

            string theSQL = "SELECT %TOPCLAUSE% * FROM (";
            theSQL += " SELECT ";
            // Newest process first per reference, ordered by process creation date. A form without
            // a process uses the current time plus the item ID in seconds, taken from up to 10
            // characters after ';'.
            theSQL += "Row_Number() Over (Partition by SVSPListItem.REFERENCEID Order by CASE WHEN p.CREATIONDATE IS NULL THEN DateAdd(s, Cast(Substring(SVSPListItem.REFERENCEID, CHARINDEX(';', SVSPListItem.REFERENCEID) + 1, 10) as Int), Current_Timestamp) ELSE p.CREATIONDATE END DESC) as RowNum";

			// With hierarchy on, a second WFPROCESS join counts the child processes, which needs
			// the GROUP BY added further down.
			if (_showHierarchy) 
			{
				theSQL += ", COUNT(c.ID) as ChildCount"; 
			}

			theSQL += ",SVSPListItem.ListID";
			theSQL += ",SVSPListItem.ListName";        
			theSQL += ",SVSPListItem.Title";
			theSQL += ",SVSPListItem.SVDescription";
			theSQL += ",SVSPListItem.SVVersion";
			theSQL += ",[p].[Name] AS ProcessName";        
			theSQL += ",p.ID AS ProcessId";
			theSQL += ",p.ParentProcessId AS ParentProcessId";
			theSQL += ",p.CreationDate";
			theSQL += ",p.Status AS ProcessStatusCode";        
			theSQL += ",SVSPListItem.ReferenceId";
			theSQL += ",WFPROCDEF.Context";
			theSQL += ",WFPROCESSSTATUS.Description AS ProcessStatus";
			theSQL += ",WFPROCDEF.ContextPath";
			theSQL += ",WFPROCDEF.Context2";
			theSQL += ",WFPROCDEF.Status";
			
			
			theSQL += " FROM SVSPListItem";
			theSQL += " LEFT OUTER JOIN WFPROCESS p ON p.ReferenceId COLLATE DATABASE_DEFAULT = SVSPListItem.ReferenceId COLLATE DATABASE_DEFAULT  AND p.Inactive = 0";
			if (_showHierarchy)
			{
				theSQL += " LEFT JOIN WFPROCESS c ON c.ParentProcessId = p.ID";
			}
			theSQL += " LEFT OUTER JOIN WFPROCDEF ON p.DefId = WFPROCDEF.ID";
			theSQL += " LEFT OUTER JOIN WFPROCESSSTATUS ON p.Status = WFPROCESSSTATUS.Code";            
			// 1=2 starts a false OR chain that each list key extends, so without keys the query
			// matches nothing. E.g. keys k1 and k2 give WHERE (1=2 OR (k1 ) OR (k2 ) ).
			theSQL += " WHERE (1=2";

			// Start Where Clause
			// Filter with the predefined set of lists.
			// The closing parentheses on the predefined list filter has a space before it to ensure that "COLLATE" doesn't get stuck on the end of the SQL.         
            foreach (string key in ListKeys.Split(','))
			{
				// The piece after the trailing comma is empty and is skipped.
				int len = key.Length;
				if (!len.Equals(0))
				{
					theSQL += " OR (" + key;
					theSQL += " ) ";
				}
			}
			theSQL += ")";

			// Filter by Requested Form Type.                
			if (_formType != "")
			{
				logger.Info("Adding web-part Form Type filter");
				// Spaces around commas are dropped and each name quoted. E.g. ft=Expense , Travel
				// becomes ListName IN ('Expense','Travel'), with single quotes in names doubled.
				_formType = Regex.Replace(_formType, @"[\s]*,[\s]*", ",");
				theSQL += " AND SVSPListItem.ListName IN ('" + _formType.Replace("'", "''").Replace(",", "','") + "')";
            }
            
			// Cleared on every build; the type and text filters below add to it, HTML-encoding
			// what the user entered.
			LabelFilterMessage.Text = "";
            {
                // Filter by Chosen Form Type in Form Library Web-Part                    
                // Filter by Form Name and Description
                string theFormTypeFilter = GetViewState(FORMLIBRARY_FORMTYPEFILTER);                
                {
                    {
                        {
                            if (!theFormTypeFilter.Length.Equals(0))
                            {
                                logger.Info("Adding user Form Type filter");
                                // The type filter is the single form name picked in the drop-down,
                                // quoted by sq.
                                theSQL += " AND SVSPListItem.ListName IN (" + sq(theFormTypeFilter) + ")";
                                logger.Debug("FormTypeFilter: {0}.", theFormTypeFilter);
                                LabelFilterMessage.Text = "Filtering on form type '" + HttpUtility.HtmlEncode(theFormTypeFilter) + "'";
                            }

                            string theFormFilters = GetViewState(FORMLIBRARY_FORMFILTER);
                            if (!theFormFilters.Length.Equals(0))
                            {
                                logger.Info("Adding user Form Name filter");                                
                                // Each comma-separated term adds its own AND group, so every term
                                // must occur in the title, the description or, when enabled, the
                                // process ItemXml. Blank terms from doubled commas are skipped.
                                string[] theFormFilterArray = theFormFilters.Split(',');
                                foreach (string theFormFilter in theFormFilterArray)
                                {
                                    string localFormFilter = theFormFilter.Trim();
                                    if (!localFormFilter.Length.Equals(0))
                                    {
                                        theSQL += " AND (";
                                        theSQL += " SVSPListItem.Title LIKE " + sq("%" + localFormFilter + "%");                                        
                                        theSQL += " OR SVSPListItem.SVDescription LIKE " + sq("%" + localFormFilter + "%");
                                        if (this._filterOnFormXML)
                                        {
                                            theSQL += " OR p.ItemXml LIKE " + sq("%" + localFormFilter + "%");
                                        }
                                        theSQL += ")";
                                    }
                                }
                                // E.g. abc,xyz adds: containing "abc AND xyz".
                                LabelFilterMessage.Text += " containing \"" + HttpUtility.HtmlEncode(theFormFilters.Replace(",", " AND ")) + "\"";
                            }

							// Participant option 2 keeps forms with no process and forms the
							// current user originated.
							if (_showParticipantFormFilter && DropDownListParticipantFilter.SelectedItem.Value.Equals("2"))
							{
								logger.Info("Adding user filter");                                           
								SPUser theUser   = theWeb.CurrentUser;
								string theLoginName = theUser.LoginName; 
								theSQL += " AND (p.Originator IS NULL OR p.Originator=" + sq(theLoginName) + ")";
							}

                            // With the day-limit box shown, its stored text decides, and
                            // non-numeric text means no limit. Otherwise the dl setting decides.
                            int theDayLimit = -1;
                            if (this._showDayLimit)
                            {
                                try
                                {
                                    theDayLimit = Convert.ToInt32(GetViewState(FORMLIBRARY_DAYLIMIT));
                                }
                                catch (Exception ex)
                                {
                                    logger.WarnException("Daylimit from ViewState is not an Integer.", ex);
                                    theDayLimit = -1;
                                }
                            }
                            else
                            {
                                logger.Info("Falling back to _daylimit property of webpart.");
                                theDayLimit = _dayLimit;
                            }

							if (theDayLimit >= 0)
							{
								logger.Info("Adding day limit");
								// Same culture choice as GetSharepointListKeys, so dates compare
								// in the format the cache rows were written in.
								var localeString = theConfiguration.GetValue("WorkflowDatabaseLocale", "", theWeb.Site.ID.ToString(), theWeb.ID.ToString(), null);
                                var ci = (CultureInfo)null;

                                if (string.IsNullOrEmpty(localeString))
                                {
                                    ci = new CultureInfo(System.Threading.Thread.CurrentThread.CurrentUICulture.LCID);
                                    logger.Info("Locale of Current Thread Used : " + ci.Name);
                                }
                                else
                                {
                                    try
                                    {
                                        ci = new CultureInfo(localeString);
                                        logger.Info("Locale Specified at site/global level used : " + ci.Name);
                                    }
                                    catch (ArgumentException ae)
                                    {
                                        logger.Error("Exception thrown : {0}", LogUtility.GetString(ae));
                                    }
                                }
								// E.g. a limit of 7 keeps forms created since midnight seven days
								// before today, as DateTime.Today has no time part.
								theSQL += " AND SVSPListItem.CreationDate >= " + sq(DateTime.Today.AddDays(-theDayLimit).ToString(ci));
							}
				
							if (_showHierarchy)
							{
								// The GROUP BY names every selected column other than the child
								// count.
								theSQL += " GROUP BY p.ReferenceId,p.CreationDate,SVSPListItem.ListID,SVSPListItem.ListName,SVSPListItem.Title,SVSPListItem.SVDescription,SVSPListItem.SVVersion,p.Name,p.ID,p.ParentProcessId,p.Status,SVSPListItem.ReferenceId,WFPROCDEF.Context,WFPROCESSSTATUS.Description,WFPROCDEF.ContextPath,WFPROCDEF.Context2,WFPROCDEF.Status";
							}
            
							bool isSPColumnSortingExpression    = IsSharePointColumn(GetViewState(FormLibraryWidget.FORMLIBRARY_SORTEXPRESSION));
							string theSortExpression            = this.GetEqColumn(GetViewState(FormLibraryWidget.FORMLIBRARY_SORTEXPRESSION));
							// In DetailView with a SQL-sortable column the inner query is ordered
							// too, so TOP picks rows in the chosen order. SQL Server accepts ORDER
							// BY in a derived table only with TOP, hence TOP 100 PERCENT.
							if (_overFlowBehavior.Equals(OverflowBehaviorType.DetailView.ToString()) && !isSPColumnSortingExpression)
							{
								// Only CreationDate, Title, ListName and SVDescription are ever
								// placed into ORDER BY.
								if (IsValidColumn(theSortExpression))
								{
									theSQL = theSQL.Replace("FROM ( SELECT Row_Number()", "FROM ( SELECT TOP 100 PERCENT Row_Number()");
									theSQL += " ORDER BY %SORTEXPRESSION% %SORTDIRECTION%";
									theSQL = theSQL.Replace("%SORTEXPRESSION%", theSortExpression);
									theSQL = theSQL.Replace("%SORTDIRECTION%", SVUtility.GetSqlSortDirection(GetViewState(FormLibraryWidget.FORMLIBRARY_SORTDIRECTION)));
								}
							}

							// Closes the derived table; the outer filters below see its column
							// aliases such as ProcessStatusCode and ParentProcessId.
							theSQL += ") AS RESULT WHERE RowNum = 1";
                

							//---------------------------------------------------------------
							// Filter on Process Status
							//---------------------------------------------------------------
							if (GetViewState(FORMLIBRARY_RUNNINGFILTER).Length > 0)
							{
								logger.Info("Adding Running filter");
								theSQL += " AND (ProcessStatusCode IS NULL OR ProcessStatusCode<>" + (int)WFProcessState.Running + ")";
							}

							if (GetViewState(FORMLIBRARY_COMPLETEDFILTER).Length > 0)
							{
								logger.Info("Adding Completed filter");
								theSQL += " AND (ProcessStatusCode IS NULL OR (ProcessStatusCode<>" + (int)WFProcessState.Completed + " AND ProcessStatusCode<>" + (int)WFProcessState.Approved + "))";
							}
				
							if (GetViewState(FORMLIBRARY_REJECTEDFILTER).Length > 0)
							{
								logger.Info("Adding Rejected filter");
								theSQL += " AND (ProcessStatusCode IS NULL OR (ProcessStatusCode<>" + (int)WFProcessState.Rejected + " AND ProcessStatusCode<>" + (int)WFProcessState.Cancelled + "))";
							}
				
							// Here the saved filter also keeps rows without a status; LoadData's
							// in-memory saved filter does not include that case.
							if (GetViewState(FORMLIBRARY_SAVEDFILTER).Length > 0)
							{
								logger.Info("Adding Saved filter");									
									theSQL += " AND (";
									theSQL += " ProcessStatusCode=" + (int)WFProcessState.Running;
									theSQL += " OR ProcessStatusCode=" + (int)WFProcessState.Completed;
									theSQL += " OR ProcessStatusCode=" + (int)WFProcessState.Approved;
									theSQL += " OR ProcessStatusCode=" + (int)WFProcessState.Rejected;
									theSQL += " OR ProcessStatusCode=" + (int)WFProcessState.Cancelled;
                                    theSQL += " OR ProcessStatusCode IS NULL ";
									theSQL += ")";
							}

							string theSharePointListKeys = GetFormNames();
							if (theSharePointListKeys == string.Empty)
							{
								theSharePointListKeys = "''";
							}
							theSQL += " AND ListName IN (" + theSharePointListKeys + ")";

							// Only top-level processes and forms without a process are listed;
							// children appear through the expander.
							if (_showHierarchy)
							{
								theSQL += " AND (ParentProcessId = 0 OR ParentProcessId IS NULL)";
							}

							// Sorts on extra SharePoint columns are left to LoadData, which sorts
							// the DataView after loading them.
							if (!isSPColumnSortingExpression)
							{
								if (IsValidColumn(theSortExpression))
								{
									theSQL += " ORDER BY %SORTEXPRESSION% %SORTDIRECTION%";
									theSQL = theSQL.Replace("%SORTEXPRESSION%", theSortExpression);
									theSQL = theSQL.Replace("%SORTDIRECTION%", SVUtility.GetSqlSortDirection(GetViewState(FormLibraryWidget.FORMLIBRARY_SORTDIRECTION)));
								}
							}
                

							string theTopClause = "";
							// TOP is left out when sorting by an extra column, since the needed
							// rows are known only after the in-memory sort.
							if (_overFlowBehavior.Equals(OverflowBehaviorType.DetailView.ToString()) && !isSPColumnSortingExpression)
							{
								logger.Info("Adding top clause");
								theTopClause =  "TOP " + (_pageSize + 1);
							}

							theSQL = theSQL.Replace("%TOPCLAUSE%", theTopClause);

							trace_logger.Exiting();
							return theSQL;
						}

					}
				}
            }
            

		}

        /**-
         * Gets a comma separated string of form names that will be used for filtering.
         * @returns A string of form names.
         **/
        private string GetFormNames()
        {
            // Quotes each form name from the web's form source and joins them with commas, e.g.
            // Expense and Travel give 'Expense','Travel'. A failure is logged and the text built
            // so far is returned.
            trace_logger.Entering();
            StringBuilder filter = new StringBuilder();
            try
            {
                IFormSourceFactory factory = (IFormSourceFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IFormSourceFactory));
                logger.Info("About to get the form source.");
                IFormSource source = factory.GetFormSource(theWeb.Url);
                logger.Info("Got the form source.");

                logger.Info("About to get the forms.");
                IList forms = null;
                forms = source.GetForms();
                foreach (FormInfo info in forms)
                {
                    filter.Append(sq(info.Name) + ",");
                }
                if (filter.Length > 0)
                {
                    // Trim off the last comma.
                    filter.Remove(filter.Length - 1, 1);
                }
            }
            catch (Exception e)
            {
                logger.Error("Exception thrown: {0}", e.ToString());
            }
            trace_logger.Exiting();
            return filter.ToString();
        }

        /// <summary>
        /// Makes sure every form list of theWeb has the cache event receivers. It works with
        /// elevated privileges on a separately opened site and web that the using block disposes.
        /// </summary>
        private void ConnectEventListeners()
        {
            trace_logger.Entering();

            logger.Info("About to impersonate.");
            SVCoreUtility.RunWithElevatedPrivileges(delegate()
            {
                logger.Info("Impersonated.");
                using (SiteWebPair theSiteWebPair = SVCoreUtility.GetSiteWebPair(theWeb.Site.ID, theWeb.ID))
                {
                    logger.Info("Got SharePoint site webpair.");
                    // Lets receiver changes be saved although the request may be a GET.
                    theSiteWebPair.Web.AllowUnsafeUpdates = true;

                    bool tryAgain = false;
                    // After a list gains a receiver the scan of Lists stops and starts over; the
                    // loop ends after a full pass adds nothing. Lists that already have all three
                    // receivers report false.
                    do
                    {
                        foreach (SPList theList in theSiteWebPair.Web.Lists)
                        {
                            if (SVCoreUtility.IsFormExList(theList))
                            {
                                tryAgain = ConnectEventListener(theList);
                                if (tryAgain)
                                { break; }
                            }
                        }
                    } while (tryAgain);
                }
            });


            trace_logger.Exiting();
        }

        /// <summary>
        /// Notes which of ItemAdded, ItemUpdated and ItemDeleted already exist among receivers
        /// whose assembly name contains either of the two names searched, and adds each missing
        /// one. Returns true when at least one was added.
        /// </summary>
        private bool ConnectEventListener(SPList theList)
        {
            trace_logger.Entering();
            bool tryAgain = false;

            //-------------------------------------------------------------------
            // Find receivers of interest.
            //-------------------------------------------------------------------
            bool foundAfterItemUpdated = false;
            bool foundAfterItemAdded = false;
            bool foundAfterItemDeleted = false;
            foreach (SPEventReceiverDefinition theReceiver in theList.EventReceivers)
            {
                // Receivers from any other assembly are ignored and do not count as present.
                int x = theReceiver.Assembly.IndexOf("ZenteVex");
                if (x.Equals(-1))
                {
                    x = theReceiver.Assembly.IndexOf("SVCore");
                    if (x.Equals(-1))
                    {
                        continue;
                    }
                }

                switch (theReceiver.Type)
                {
                    case SPEventReceiverType.ItemAdded:
                        foundAfterItemAdded = true;
                        break;

                    case SPEventReceiverType.ItemUpdated:
                        foundAfterItemUpdated = true;
                        break;

                    case SPEventReceiverType.ItemDeleted:
                        foundAfterItemDeleted = true;
                        break;
                }

            }

            //-------------------------------------------------------------------
            // Add AfterItemUpdated receiver?
            //-------------------------------------------------------------------
            if (!foundAfterItemUpdated)
            {
                // Each missing receiver type gets its own fixed sequence number passed to
                // ConnectEvent.
                tryAgain = ConnectEvent(theList, SPEventReceiverType.ItemUpdated, 2001);
            }

            //-------------------------------------------------------------------
            // Add an AfterItemAdded receiver?
            //-------------------------------------------------------------------
            if (!foundAfterItemAdded)
            {
                tryAgain = ConnectEvent(theList, SPEventReceiverType.ItemAdded, 2000);
            }

            //-------------------------------------------------------------------
            // Add AfterItemDeleted receiver?
            //-------------------------------------------------------------------
            if (!foundAfterItemDeleted)
            {
                tryAgain = ConnectEvent(theList, SPEventReceiverType.ItemDeleted, 2002);
            }

            trace_logger.Exiting();
            return tryAgain;
        }

        /// <summary>
        /// Registers one receiver of the given type for FormLibraryListListener and saves it with
        /// Update. It always returns true, which makes the caller restart its scan.
        /// </summary>
        private bool ConnectEvent(SPList theList, SPEventReceiverType theReceiverType, int SequenceNumber)
        {
            trace_logger.Entering();
            SPEventReceiverDefinition theReceiverDef = theList.EventReceivers.Add();
            theReceiverDef.Type = theReceiverType;
            theReceiverDef.Name = "ZenteVex Cache";
            theReceiverDef.SequenceNumber = SequenceNumber;
            theReceiverDef.Assembly = "ZenteVex, Version=5.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68";
            theReceiverDef.Class = "ZenteVex.SharePoint.Impl.FormLibraryListListener";
            theReceiverDef.Data = null;

            logger.Info("About to update.");
            theReceiverDef.Update();
            trace_logger.Exiting();

            return true;
        }



		/// <summary>
		/// Adds one string column per extra SharePoint column and fills it for every row from the
		/// row's list item, so binding and in-memory sorting can use the values. A missing item or
		/// a read error gives an empty string, and a DateTime.MinValue date leaves the cell DBNull.
		/// Needs theColumnIndexes from AddSharePointColumns, and a second call on the same table
		/// would hit duplicate column names.
		/// </summary>
		protected void LoadSharePointRows(DataTable dt)
		{
			trace_logger.Entering();
            
			foreach (string theColumnIndex in theColumnIndexes)
			{
				dt.Columns.Add(theColumnIndex, Type.GetType("System.String"));
			}


			foreach (DataRow row in dt.Rows)
			{
				// GetListItem returns null when the item cannot be found; reading from null then
				// fails inside the try below and leaves empty strings.
				SPListItem theListItem = this.GetListItem(row);

				foreach (string theColumnIndex in theColumnIndexes)
				{
                    try
                    {
                        // Strips the prefix to get the field name, e.g. CUS_Due reads the field
                        // Due.
                        string theColumnTitle = theColumnIndex.Substring(CustomColumnPrefix.Length);
                        logger.Info("About to get the item.");
                        object theValue = theListItem[theColumnTitle];
                        logger.Info("Got the item.");
                        if (theValue != null)
                        {
                            logger.Info("Item was non-null.");
                            if (theValue is DateTime && DateTime.MinValue.Equals((DateTime)theValue))
                            {
                                logger.Info("Item was an empty date.");
                            }
                            else if (theColumnIndex == "Approval Status")
                            {
                                logger.Info("Setting approval status.");
                                row[theColumnIndex] = ((SPModerationStatusType)Convert.ToInt32(theValue)).ToString();
                            }
                            else
                            {
                                logger.Info("Doing ToString() on object.");
                                string theFormattedValue = theValue.ToString();  
                                if (theFormattedValue == null)
                                {
                                    theFormattedValue = "";
                                }
                                else
                                {
                                    // Text goes through SVUtility.StripId but is not HTML-encoded
                                    // here; the label's binding handler encodes it on display.
                                    theFormattedValue = SVUtility.StripId(theFormattedValue);
                                }
                                row[theColumnIndex] = theFormattedValue;
                            }

                        }
                        else
                        {
                            logger.Info("Value was null.  Setting to empty string.");
                            row[theColumnIndex] = "";
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Info("Exception thrown.  Continuing.");
                        row[theColumnIndex] = "";
                    }

				}
			}

            trace_logger.Exiting();
        }
		/// <summary>
		/// Returns the web a row's form belongs to, using the GUIDs in Context (web) and Context2
		/// (site). An empty Context or the current web's own ID returns theWeb. Other webs are
		/// opened once, cached in SPWebCache and disposed at unload.
		/// </summary>
		private SPWeb GetSPWeb(DataRow row)
		{
			trace_logger.Entering();

			SPWeb theSPWeb  = this.theWeb;
			string theWebID = this.RowField(row, "Context");
			if (logger.IsDebugEnabled)
			{
				logger.Debug("WebGuid: {0}", theWebID);
			}
			if (! theWebID.Length.Equals(0))
			{
				Guid theWebGuid = new Guid(theWebID);
				if (!theSPWeb.ID.Equals(theWebGuid))
				{
					theSPWeb = (SPWeb)SPWebCache[theWebGuid];
					if (theSPWeb == null)
					{
						logger.Info("Loading spWeb");
						string theSiteID  = this.RowField(row, "Context2");
						if (logger.IsDebugEnabled)
						{
							logger.Debug("SiteID: {0}", theSiteID);
						}
						Guid  theSiteGuid = new Guid(theSiteID);
						SiteWebPair theSiteWebPair = SVCoreUtility.GetSiteWebPair(theSiteGuid, theWebGuid);
						theSiteWebPairs.Add(theSiteWebPair);
						{
							theSPWeb = theSiteWebPair.Web;
							if (logger.IsDebugEnabled)
							{
								logger.Debug("Loaded SPWeb: {0}", theSPWeb.Title);
							}	
							SPWebCache.Add(theWebGuid, theSPWeb);
						}
					}
					else
					{
						trace_logger.Info("Using cache");
					}
				}
			}
            		
			trace_logger.Exiting();
			return theSPWeb;
		}
		/// <summary>
		/// Resolves the row's ReferenceID in the row's web. Any failure is logged and gives null,
		/// which RenderTableRow treats as a missing item and LoadSharePointRows as empty values.
		/// </summary>
		private SPListItem GetListItem(DataRow row)
		{
			trace_logger.Entering();
            
			string theReferenceID = this.RowField(row, "ReferenceID");
			if (logger.IsDebugEnabled)
			{
				logger.Debug("ReferenceID: {0}", theReferenceID);
			}

			SPListItem theListItem = null;
			try
			{
				theListItem = SVUtility.GetListItem(theReferenceID, this.GetSPWeb(row));
			}
			catch (Exception ex)
			{
				logger.Error("An exception was thrown: {0}", ex.ToString());
			} 
			trace_logger.Exiting();
			return theListItem;
		}

        /// <summary>
        /// Parses _columns into TemplateFields appended to the given grid and rebuilds
        /// theColumnIndexes. Entries are comma-separated, double quotes protect commas inside a
        /// title, and Title|Field gives a header and a field name. E.g. Status,"Due, Date"|Due
        /// gives headers Status and Due, Date with indexes CUS_Status and CUS_Due.
        /// </summary>
        private void AddSharePointColumns(GridView gv)
        {
            trace_logger.Entering();
                    
            // Reset to empty first, so the loops elsewhere run zero times when no columns are
            // configured.
            string[] theColumns     = new string[0];
			theColumnIndexes        = new string[0];
            if (_columns != null)
            {
				if (_columns.Length>0)
				{
					if (logger.IsDebugEnabled) 
					{ 
						logger.Debug("Columns: {0}", _columns); 
					}
                    theColumns   = SVUtility.SplitQuoted(_columns, ",", "\"");
                    theColumnIndexes = new string[theColumns.Length];
                    for (int i = 0; i < theColumns.Length; i++)
					{ 
						string[] temp = theColumns[i].Split('|');
						if (temp.Length > 1)
						{
							theColumns[i]       = temp[0];
							theColumnIndexes[i] = temp[1];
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

						TemplateField theColumn = new TemplateField();
						// A sort expression makes the header clickable, and GridView1_Sorting then
						// receives the prefixed index.
						if (_columns_sortable)
						{
							theColumn.SortExpression    = theColumnIndexes[i]; 
						}
						theColumn.HeaderText        = theColumns[i]; 
						// The template creates a Label whose ID is the index; RenderSharePointRow
						// finds the label by that ID.
						theColumn.ItemTemplate      = new FormLibraryGridViewTemplate(ListItemType.Item, theColumns[i], theColumnIndexes[i], _columns_sortable, this.ViewState);
						gv.Columns.Add(theColumn);      

					} 
				}
            }

            trace_logger.Exiting();
        }

		/**-
		 * UpdateProcessFilterbuttons.
		 * <p></p>
		 */
		protected void UpdateProcessFilterbuttons()
		{
			// A non-empty ViewState value (status hidden) shows the unselected image and a Show
			// tooltip; an empty value shows the selected image and a Hide tooltip.
			trace_logger.Entering();
			
			if (!GetViewState(FORMLIBRARY_RUNNINGFILTER).Length.Equals(0))
			{
				ImageButtonRunning.ImageUrl = "/_layouts/images/zentevex_running_process_filter_unselected.png";
                ImageButtonRunning.ToolTip = SVUtility.GetString("FormLibraryWebPart.ShowRunning");
			}
			else
			{
				logger.Info("Running");
				ImageButtonRunning.ImageUrl = "/_layouts/images/zentevex_running_process_filter_selected.png";
                ImageButtonRunning.ToolTip = SVUtility.GetString("FormLibraryWebPart.HideRunning");
			}

			if (!GetViewState(FORMLIBRARY_COMPLETEDFILTER).Length.Equals(0))
			{
				ImageButtonCompleted.ImageUrl = "/_layouts/images/zentevex_completed_process_filter_unselected.png";
                ImageButtonCompleted.ToolTip = SVUtility.GetString("FormLibraryWebPart.ShowCompleted");
			}
			else
			{
				logger.Info("Completed");
				ImageButtonCompleted.ImageUrl = "/_layouts/images/zentevex_completed_process_filter_selected.png";
                ImageButtonCompleted.ToolTip = SVUtility.GetString("FormLibraryWebPart.HideCompleted");
            }

			if (!GetViewState(FORMLIBRARY_REJECTEDFILTER).Length.Equals(0))
			{
				ImageButtonRejected.ImageUrl = "/_layouts/images/zentevex_rejected_process_filter_unselected.png";
                ImageButtonRejected.ToolTip = SVUtility.GetString("FormLibraryWebPart.ShowRejected");
            }
			else
			{
				logger.Info("Rejected");
				ImageButtonRejected.ImageUrl = "/_layouts/images/zentevex_rejected_process_filter_selected.png";
                ImageButtonRejected.ToolTip = SVUtility.GetString("FormLibraryWebPart.HideRejected");
            }

			if (!GetViewState(FORMLIBRARY_SAVEDFILTER).Length.Equals(0))
			{
				ImageButtonSaved.ImageUrl = "/_layouts/images/zentevex_saved_process_filter_unselected.png";
                ImageButtonSaved.ToolTip = SVUtility.GetString("FormLibraryWebPart.ShowSaved");
            }
			else
			{
				logger.Info("Saved");
				ImageButtonSaved.ImageUrl = "/_layouts/images/zentevex_saved_process_filter_selected.png";
                ImageButtonSaved.ToolTip = SVUtility.GetString("FormLibraryWebPart.HideSaved");
            }
			
			trace_logger.Exiting();
		}

        /**-
        * Loads the list of available form types that exist in this form library.
        */
        private void LoadFormTypeList()
        {
            // Fills DropDownListForms with the active forms of theWeb: the text is the form name
            // and the value the fill-out URL opened by the new-form script. If reading the forms
            // fails, the list stays empty.
            trace_logger.Entering();

            string theToken = "";

            // Get a list of all the form names.
            IFormSourceFactory factory = (IFormSourceFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IFormSourceFactory));
            logger.Info("About to get the form source.");
            IFormSource source = factory.GetFormSource(theWeb.Url);
            logger.Info("Got the form source.");

            IList forms = null;
            try
            {
                forms = source.GetForms();
            }
            catch (Exception e)
            {
                logger.Error("Exception thrown: {0}", e.ToString());
                return;
            }

            string layoutsDirectoryName = "_layouts";

            // Set the layouts literal based upon the site web compabitility level.
            layoutsDirectoryName = SVCoreUtility.GetLayoutsPath(theWeb.Site.CompatibilityLevel).TrimStart('/');

            // tf is a comma-separated, case-insensitive list of form names. An empty or blank-only
            // tf allows every form, and e.g. Expense, Travel admits forms named expense or travel
            // in any case.
            string[] filterArray = _typeFilter.ToLower().Trim().Split(',');
            bool allowAllTypes = false;
            if (string.IsNullOrEmpty(_typeFilter))
            {
                allowAllTypes = true;
            }
            else
            {
                int theBlankFilterCount = 0;
                for (int i = 0; i < filterArray.Length; i++)
                {
                    if (string.IsNullOrEmpty(filterArray[i]))
                    {
                        theBlankFilterCount++;
                    }
                }
                if (theBlankFilterCount == filterArray.Length)
                {
                    allowAllTypes = true;
                }
            }

            foreach (FormInfo formInfo in forms)
            {
                // If the form info is active, then add it to the drop down list.
                if (formInfo.Active)
                {
                    // The URL points to the fill-out page under the site's layouts path, carrying
                    // the form's identifier, its encoded name and the web URL as Source;
                    // AddNoCacheArgument is applied to it next.
                    string theURL = SVUtility.StripTrailingSlash(theWeb.Url) + "/" + layoutsDirectoryName + theToken + "/fill_out_form.zentevex.aspx?SVFormReference=" + formInfo.Id.GetStringIdentifier() + "&SVLibraryName=" + SPEncode.UrlEncode(formInfo.Name) + "&Source=" + theWeb.Url;

                    theURL = SVUtility.AddNoCacheArgument(theURL);
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Selection URL: {0}", theURL);
                    }

                    if (!allowAllTypes)
                    {
                        for (int i = 0; i < filterArray.Length; i++)
                        {
                            if (!string.IsNullOrEmpty(filterArray[i].Trim()) && string.Compare(filterArray[i].Trim(), formInfo.Name.ToLower()) == 0)
                            {
                                ListItem dsListItem = new ListItem(formInfo.Name, theURL);
                                DropDownListForms.Items.Add(dsListItem);
                            }
                        }
                    }
                    else
                    {
                        ListItem dsListItem = new ListItem(formInfo.Name, theURL);
                        DropDownListForms.Items.Add(dsListItem);
                    }
                }
                else
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Form with name '{0}' is not active.", formInfo.Name);
                    }
                }
            }
            // The first form is preselected so the new-form button has a URL whenever any form
            // exists.
            if (DropDownListForms.Items.Count > 0)
            {
                DropDownListForms.SelectedIndex = 0;
            }

            trace_logger.Exiting();
        }

		/**-
		 * RenderTableHeader.
		 * <p></p>
		 * @param e 
		 */
		protected void RenderTableHeader(GridViewRowEventArgs e)
		{
			trace_logger.Entering();
			
			// Header link buttons carry resource keys as text. Each key maps to the column it
			// sorts, is translated through SVUtility.GetString and gets an arrow when it matches
			// the stored sort column: sortup for ascending, sortdown otherwise. Cells whose first
			// control is not a LinkButton fail the cast and are skipped by the empty catch.
			string theSortColumn = GetViewState(FormLibraryWidget.FORMLIBRARY_SORTCOLUMN);

      foreach (TableCell theCell in e.Row.Cells)
      {
        // Replace labels
        if (theCell.Controls.Count > 0)
        {
          try
          {
            LinkButton theLinkButton = (LinkButton)(theCell.Controls[0]);
            if (!theLinkButton.Text.Length.Equals(0))
            {
              String theSortField = "";
              switch (theLinkButton.Text)
              {
                // The item column and the creation-date column both sort by CreationDate, so
                // either shows the arrow for that sort.
                case "AdminWebPart.Item":
                  theSortField = "CreationDate";
                  break;

                case "FormLibraryWebPart.Name":
                  theSortField = "Title";
                  break;

                case "FormLibraryWebPart.Type":
                  theSortField = "ListName";
                  break;

                case "Common.CreationDate":
                  theSortField = "CreationDate";
                  break;

                case "FormLibraryWebPart.Description":
                  theSortField = "SVDescription";
                  break;

                default:
                  // Tried only while the current sort is on an extra column; the header text gets
                  // the prefix added before it is compared with the stored sort column.
                  if (theSortColumn.StartsWith(CustomColumnPrefix, StringComparison.InvariantCulture))
                  {
                    theSortField = string.Format("{0}{1}", CustomColumnPrefix, theLinkButton.Text);
                  }
                  break;
              }

              // Replace the header with the correct translation.
              string theResult = SVUtility.GetString(theLinkButton.Text);

              // A null or empty translation keeps the key as the visible text.
              if (theResult != null)
              {
                if (!theResult.Length.Equals(0))
                {
                    theLinkButton.Text = theResult;
                }
              }


              if (!string.IsNullOrEmpty(theSortColumn) && theSortColumn.Equals(theSortField))
              {  
                theLinkButton.Text += "&nbsp;";
                Image theImage = new Image();
                theImage.ImageUrl = "/_layouts/images/sortdown.gif";
                if (GetViewState(FormLibraryWidget.FORMLIBRARY_SORTDIRECTION) == SortDirectionType.Ascending.ToString())
                {
                  theImage.ImageUrl = "/_layouts/images/sortup.gif";
                }
                theCell.Controls.Add(theImage);
              }
            }
          }
          catch
          { // no worries
          }
        }
      }


			trace_logger.Exiting();
		}

		/**-
		 * RenderTableRow.
		 * <p></p>
		 * @param e 
		 */
		protected void RenderTableRow(GridViewRowEventArgs e)
		{
			trace_logger.Entering();
			
			//-----------------------------------------------------------------------
			// Localize creation date
			//-----------------------------------------------------------------------
			Label theCreationDate = (Label)e.Row.FindControl("LabelCreationDate");
			// The label text is parsed with Convert.ToDateTime, adjusted by the configuration
			// context's localization and formatted with df; an empty df gives the general date and
			// time format.
			if (theCreationDate != null)
			{
				if (!theCreationDate.Text.Length.Equals(0))
				{
					DateTime LocalizedTime  = Convert.ToDateTime(theCreationDate.Text);
					LocalizedTime = theConfigurationContext.svDT.GetLocalizedTime(LocalizedTime);           
					theCreationDate.Text    = LocalizedTime.ToString(_creationDateFormat);
				}
			}

			//-----------------------------------------------------------------------
			// Gather values to be rendered.
			//-----------------------------------------------------------------------
			DataRowView rowView = (DataRowView)e.Row.DataItem;
			// Rows without a DataRowView, such as pager or footer rows, are left as they are.
			if (rowView != null)
			{
				//-------------------------------------------------------------------
				// Row
				//-------------------------------------------------------------------
				DataRow theRow = rowView.Row;

                //-------------------------------------------------------------------
                // Expander Image
                //-------------------------------------------------------------------
                System.Web.UI.Control imgB = e.Row.FindControl("imgExpandParent");
				if(imgB != null)
				{
					// The && keeps ChildCount from being read when hierarchy is off, since GetSQL
					// selects that column only with hierarchy on.
					imgB.Visible = (_showHierarchy && (this.RowFieldInt(theRow, "ChildCount") > 0));
				}

				//-------------------------------------------------------------------
				// List Item
				//-------------------------------------------------------------------
				SPListItem theListItem = this.GetListItem(theRow);
				if (theListItem == null)
				{
					//----------------------------------------------------------
					// Cannot get list item.  Check to see if this item was 
					// added in the latest round of updates or if it is 
					// really deleted.
					//----------------------------------------------------------
					bool hideRow = false;
					if (theRow != null)
					{
						// Only the placeholder row added by LoadData for an empty result is in
						// Added state; it is hidden instead of triggering a reload.
						if (theRow.RowState == DataRowState.Added)
						{
							hideRow = true;
							e.Row.Visible = false;
						}
					}

					//----------------------------------------------------------
					// Reload the page if necessary.
					//----------------------------------------------------------
					if (Request.QueryString["rld"] == null && !hideRow)
					{    
						// Any other missing item means the cache is out of date: the user's cache
						// rows are deleted and the page is requested again with rld=1. The rld
						// check above allows only one such retry.
						DeleteFormCacheForCurrentUser();

						// Delete the cache from the database, and reload the page.
						string theURL = Request.RawUrl + "&rld=1";
						Response.Redirect(theURL);
					}
				}
				else
				{

					//-------------------------------------------------------------------
					// Labels
					//-------------------------------------------------------------------
					if (!_columns_sortable)
					{
						// With sorting on, the labels get their text through the template's
						// DataBinding from columns LoadSharePointRows filled; without sorting they
						// are set here from the list item.
						this.RenderSharePointRow(e, theListItem);
					}
					  
					//-------------------------------------------------------------------
					// Links
					//-------------------------------------------------------------------
					string theHRef      = "";
					string theTargetAttribute = "";
					// The plain form link is used as href; the navigation script built from it
					// goes into onclick.
					string theLink      = GetItemLink(theRow, theListItem);
					theHRef             = theLink;                  
                  
					// Translate into read-only form for completed forms
                    var theRowProcessId = RowFieldLong(theRow, "ProcessId");
                    // A form that has a process opens read-only.
                    if (theRowProcessId != 0)
                    {
                        theHRef += "&SVReadOnly=1";
                    }

					// Wraps the link in a call to the client navigation function; the link is
					// placed between double quotes.
					theHRef             = "javascript:SVNavigateTo(\"" + theHRef + "\")";
					
					// Target link opens on the top-most frame so that a modal dialog does not hide behind the browser window
					theTargetAttribute = "target='_top'";

					// Literal for name scripts
					Literal theLiteralNameScript = (Literal)e.Row.FindControl("LiteralNameScript");
					if (theLiteralNameScript != null)
					{
						// The per-row script registers the row with the client-side menu for
						// resubmit and copy.
						theLiteralNameScript.Text = GetItemJavaScript(theListItem, e.Row.UniqueID, theRow, theLink);
					}
					
					// Literal for item
					Literal theLiteralItem = (Literal)e.Row.FindControl("LiteralItem");
					if (theLiteralItem != null)
					{
						// The item cell's href is the plain link and its onclick the SVNavigateTo
						// call, opening in the top frame.
						theLiteralItem.Text = GetItemCell(e.Row.UniqueID, RowField(theRow, "Title"), theLink, theHRef, theTargetAttribute);
					}
					
					// Literal for icon cell
					Literal theLiteralIcon = (Literal)e.Row.FindControl("LiteralIcon");
					if (theLiteralIcon != null)
					{
						theLiteralIcon.Text = GetIconCell(theRow, theLink, theHRef);
					}
				
				}
			}

			trace_logger.Exiting();
		}

		/// <summary>
		/// Sets each extra column label of the row from the list item. Null, unreadable or
		/// DateTime.MinValue values give an empty label; other values pass through
		/// SVUtility.StripId and are HTML-encoded.
		/// </summary>
		protected void RenderSharePointRow(GridViewRowEventArgs e, SPListItem theListItem)
		{
			trace_logger.Entering();

			//-----------------------------------------------------------------------
			// SharePoint Columns
			//-----------------------------------------------------------------------

		foreach (string theColumnIndex in theColumnIndexes)
		{
			Label theLabel = (Label)e.Row.FindControl(theColumnIndex);
			if (theLabel != null)
			{
				try
					{
						string theColumnTitle = theColumnIndex.Substring(CustomColumnPrefix.Length);
						logger.Info("About to get the item.");
						object theValue = theListItem[theColumnTitle];
						logger.Info("Got the item.");
						if (theValue != null)
						{
							logger.Info("Item was non-null.");
							if (theValue is DateTime && DateTime.MinValue.Equals((DateTime)theValue))
							{
								logger.Info("Item was an empty date.");
								theLabel.Text = "";
							}
							else if (theColumnIndex == "Approval Status")
							{
								logger.Info("Setting approval status.");
								theLabel.Text = ((SPModerationStatusType)Convert.ToInt32(theValue)).ToString();
							}
							else
							{
								logger.Info("Doing ToString() on object.");
								string theFormattedValue = theValue.ToString();  
								if (theFormattedValue == null)
								{
									theFormattedValue = "";
								}
								else
								{
									theFormattedValue	= HttpUtility.HtmlEncode(SVUtility.StripId(theFormattedValue));
								}
								theLabel.Text = theFormattedValue;
							}
                        }
						else
						{
							logger.Info("Value was null.  Setting to empty string.");
							theLabel.Text = "";
						}
					}
                    catch (Exception ex)
                    {
                        logger.Info("Exception thrown.  Continuing.");
                        theLabel.Text = "";
                    }

				}
			}

			trace_logger.Exiting();
		}

		/**-
		 * GetIconCell.
		 * <p></p>
		 * @param Row 
		 * @param URL 
		 * @param Link 
		 * @return 
		 */
		private string GetIconCell(DataRow Row, string URL, string Link)
		{
			trace_logger.Entering();

			// Codes are checked in this order: Completed or Approved count as complete, Rejected
			// or Cancelled as rejected, then Running. Every other code, including 0 for rows
			// without a process, counts as saved.
			int    theProcessStatusCode = RowFieldInt(Row, "ProcessStatusCode");
            string theReferenceID       = RowField(Row, "ReferenceID");
			if (logger.IsDebugEnabled)
			{
				logger.Debug("ProcessStatusCode: {0}", theProcessStatusCode);
				logger.Debug("ReferenceID: {0}", theReferenceID);
			}
			
			string theView          = "";
			string theIconURL       = "";
            string theIconToolTip   = "";
			bool isRunning = (theProcessStatusCode.Equals((int)WFProcessState.Running));
			bool isComplete = (theProcessStatusCode.Equals((int)WFProcessState.Completed)|| theProcessStatusCode.Equals((int)WFProcessState.Approved));
			bool isRejected = (theProcessStatusCode.Equals((int)WFProcessState.Rejected)|| theProcessStatusCode.Equals((int)WFProcessState.Cancelled));
			bool isSaved   = (!isRunning && !isComplete && !isRejected);
            // Archived is read only when LoadData added the column, and it changes the icon for
            // complete and rejected forms only.
            bool isArchived = Row.Table.Columns.Contains("Archived") ? SVUtility.IsAffirmative(RowField(Row, "Archived")) : false;

 			if (isComplete)
			{               
                logger.Info("Completed.");
                theView = "Completed";

                if (isArchived)
                {
                    theIconURL = "zentevex_archived_completed_process";
                }
                else
                {					
                    theIconURL = "zentevex_completed_process";

                }

                theIconToolTip = SVUtility.GetString("Common.Completed");
            }
			else if (isRejected)
			{
                logger.Info("Rejected.");
                theView = "Completed";

                if (isArchived)
                {
                    theIconURL = "zentevex_archived_rejected_process";
                }
                else
                {					
                    theIconURL = "zentevex_rejected_process";
                }
                theIconToolTip = SVUtility.GetString("Common.Rejected");
			}
			else if (isRunning)
			{
				logger.Info("Running.");
				theView        = "RunningOrCompleted";
				theIconURL     = "zentevex_running_process";
                theIconToolTip = SVUtility.GetString("Common.Running");
			}
			else if (isSaved)
			{
				logger.Info("Saved.");
				theView        = "RunningOrCompleted";
				theIconURL     = "zentevex_saved_form";
                theIconToolTip = SVUtility.GetString("Common.Saved");
            }          

			string theIconCell = "";
			if (!theIconURL.Length.Equals(0))
			{
				// The icon is a link whose href is the plain form URL and whose onclick runs the
				// navigation script. The image is looked up under /_layouts/images by the chosen
				// icon name with .gif appended.
				theIconCell += "<a target='_top' onclick='%DISPLAYLINK%;return false;' href='%DISPLAYURL%'>";
				theIconCell += "<img alt='%ICONALT%' src='/_layouts/images/%ICONURL%.gif'  border='0' width='24px' height='24px'>";
				theIconCell += "</a>";

				theIconCell = theIconCell.Replace("%VIEW%", theView);
				theIconCell = theIconCell.Replace("%WEBURL%", theWeb.Url);
				theIconCell = theIconCell.Replace("%ICONALT%", theIconToolTip);
				theIconCell = theIconCell.Replace("%ICONURL%", theIconURL);
				theIconCell = theIconCell.Replace("%DISPLAYURL%", URL);
				theIconCell = theIconCell.Replace("%DISPLAYLINK%", Link);
			} 

			trace_logger.Exiting();
			return theIconCell;
		}

		/**-
		 * GetItemLink.
		 * <p></p>
		 * @param Row 
		 * @param theListItem 
		 * @return 
		 */
		private string GetItemLink(DataRow Row, SPListItem theListItem)
		{
			trace_logger.Entering();
     
            string theReferenceID   = RowField(Row, "ReferenceID");
            string theFormName      = RowField(Row, "ListName");
			string theFormEncoded   = SPEncode.UrlEncode(theFormName);

			int    theSVVersion     = RowFieldInt(Row, "SVVersion");
            string theVersion       = theSVVersion.ToString();
    
            long   theProcessID     = RowFieldLong(Row, "ProcessId");
			string theWeb_Url       = SVUtility.StripTrailingSlash(theListItem.Web.Url);
			// A new GUID without hyphens is appended as nocache, so every rendering gives a
			// different URL.
			Guid   theGuidSalt	    = System.Guid.NewGuid();			        
            string theSiteID        = RowField(Row, "Context2");
			// Site and web IDs come from the process definition's Context2 and Context; when
			// empty, the list item's own web supplies them.
			if (theSiteID.Length.Equals(0))
			{
				logger.Info("Using theListItem.Web.Site.ID");
				theSiteID = theListItem.Web.Site.ID.ToString();
			}
            string theWebID         = RowField(Row, "Context");
			if (theWebID.Length.Equals(0))
			{
				logger.Info("Using theListItem.Web.ID");
                theWebID = theListItem.Web.ID.ToString();            
			}
			if (logger.IsDebugEnabled)
			{
				logger.Debug("ReferenceID: {0}", theReferenceID);
				logger.Debug("ListName: {0}", theFormName);
				logger.Debug("SVVersion: {0}", theVersion);
				logger.Debug("thePath: {0}", theWeb_Url);
				logger.Debug("theSiteID: {0}", theSiteID);
				logger.Debug("theWebID: {0}", theWebID);
			}

            logger.Info("About  to get the file.");
			// The form template is the .xsn named after the list in the forms library of the
			// item's web. Its item ID goes into SVFormReference together with the site, web and
			// version.
			SPFile theFile     = theListItem.Web.GetFile(SVConstants.FORMSLIBRARY_NAME + "/" + theFormName + ".xsn");
            logger.Info("Got the file.");

            string theFileItemId = theFile.Item.ID.ToString();

			logger.Info("Got the file item ID.");
			string theLink = theWeb_Url + "/_layouts/fill_out_form.zentevex.aspx";
			theLink += "?SVFormReference=" + new FormIdentifier(theSiteID, theWebID, theFileItemId, theVersion).GetStringIdentifier();
			theLink += "&SVLibraryName=" + theFormEncoded;
			theLink += "&ReferenceId=" + theReferenceID;
			theLink += "&ListName=" + theFormEncoded;
			theLink += "&nocache=" + theGuidSalt.ToString().Replace("-", "");
            // The web URL is URL-encoded as Source, unlike the unencoded Source in
            // LoadFormTypeList.
            theLink += "&Source=" + Server.UrlEncode(theWeb_Url);

			trace_logger.Exiting();
			return theLink;
		}      

		/**-
		 * GetItemJavaScript.
		 * <p></p>
		 * @param theListItem 
		 * @param RowID 
		 * @param Row 
		 * @param theLink 
		 * @return 
		 */
		private string GetItemJavaScript(SPListItem theListItem, string RowID, DataRow Row, string theLink)
		{
			trace_logger.Entering();

			int theProcessStatusCode   = RowFieldInt(Row, "ProcessStatusCode");
            string theReferenceID      = RowField(Row, "ReferenceID");
			Guid   theListGuid      = new Guid(RowField(Row, "ListID"));
			Guid   theSiteGuid      = theListItem.Web.Site.ID;
			Guid   theWebGuid       = theListItem.Web.ID;
			if (logger.IsDebugEnabled)
			{
				logger.Debug("ProcessStatusCode: {0}", theProcessStatusCode);
				logger.Debug("ReferenceID: {0}", theReferenceID);
				logger.Debug("ListID: {0}", theListGuid);
				logger.Debug("theSiteGuid: {0}", theSiteGuid);
				logger.Debug("theWebGuid: {0}", theWebGuid);
			}
			bool isRunning = (theProcessStatusCode.Equals((int)WFProcessState.Running));
			bool isRejected = (theProcessStatusCode.Equals((int)WFProcessState.Rejected)|| theProcessStatusCode.Equals((int)WFProcessState.Cancelled));
			// Resubmit and copy are read per list and turned off when the user may not launch
			// forms; resubmit on approved forms defaults to false.
			bool resubmitEnabled = SVUtility.IsAffirmative(theConfiguration.GetValue("FormResubmitEnabled", "true", theSiteGuid, theWebGuid, theListGuid));
			 // Ignore resubmit setting if user doesn't have rights to resubmit
			 resubmitEnabled = resubmitEnabled && blnAllowFormLaunch;
			bool copyEnabled     = SVUtility.IsAffirmative(theConfiguration.GetValue("FormCopyEnabled", "true", theSiteGuid, theWebGuid, theListGuid));
			// Ignore copy setting if user doesn't have rights to resubmit
			copyEnabled = copyEnabled && blnAllowFormLaunch;
			bool allowResubmitOnApproved = SVUtility.IsAffirmative(theConfiguration.GetValue("FormResubmitAllowedOnApprovedForm", "false", theSiteGuid, theWebGuid, theListGuid));

			if (logger.IsDebugEnabled)
			{
				logger.Debug("resubmitEnabled: {0}", resubmitEnabled);
				logger.Debug("copyEnabled: {0}", copyEnabled);
				logger.Debug("allowResubmitOnApproved: {0}", allowResubmitOnApproved);
			}
			// Emits one call with the row ID, web URL and reference in quotes, flags as lower-case
			// true or false, and the link script-encoded before quoting.
			string theScript    = "<script language='javascript'>";
			theScript += "SVCreateFormEntry";
			theScript += "(" + sq(RowID);
			theScript += "," + sq(theListItem.Web.Url);
			theScript += "," + sq(theReferenceID);
			theScript += "," + isRunning.ToString().ToLower();
			theScript += "," + isRejected.ToString().ToLower();
			theScript += "," + sq(SPEncode.ScriptEncode(theLink));
			theScript += "," + resubmitEnabled.ToString().ToLower();
			theScript += "," + copyEnabled.ToString().ToLower();
			theScript += "," + allowResubmitOnApproved.ToString().ToLower();
			theScript += ");";
			theScript += "</script>";

			trace_logger.Exiting();
			return theScript;
		}

		/**=
		 * GetItemCell.
		 * <p></p>
		 * @param RowID 
		 * @param ItemName 
		 * @param URL 
		 * @return 
		 */
		private string GetItemCell(string RowID, string ItemName, string URL, string Link,string Target)
		{
			trace_logger.Entering();

			// Placeholders: {0} row ID for element IDs and mouse handlers, {1} encoded title, {2}
			// href, {3} onclick script and {4} target attribute. Doubled double quotes in the
			// verbatim string become single double quotes in the output.
			string theCell = @"
		<table border='0' onmouseover='javascript:SVOnMouseOver(this, ""{0}"");' onmouseout='javascript:SVOnMouseOut(this, ""{0}"");' onmousedown='javascript:SVOnMouseDown(this, event, ""{0}"", ""{0}"");' cellspacing='0' cellpadding='0' width='100%' id='{0}_table'>
		  <tr>
			<td style='padding-left:0px'>
			    <a {4} onmousedown='javascript:SVOnAnchorDown();' onmouseup='javascript:SVOnAnchorUp();' onmouseout='javascript:SVOnAnchorOut();' onclick='{3};return false;' href='{2}'>{1}</a>
			</td>
			<td align='right'>
			    <img id='{0}_img' src='/_layouts/images/blank.gif' width='13'>
			</td>
		  </tr>
		</table>";
			// Only the title is HTML-encoded; the URL, script and target are inserted as the
			// callers built them.
			theCell  = string.Format(theCell, RowID, HttpUtility.HtmlEncode(ItemName), URL, Link,Target);
  
			trace_logger.Exiting();
			return theCell;
		}    

		#region Utilities

		/**-
		 * RSField.
		 * <p></p>
		 * @param rs 
		 * @param fieldname 
		 * @return 
		 */
		private string RSField(SqlDataReader rs, string fieldname)
		{
			// A NULL column is DBNull rather than null, so its ToString gives an empty string.
			string theValue = "";
			if (rs[fieldname] != null)
			{
				theValue = rs[fieldname].ToString();
			}
			return theValue;
		}

		/**-
		 * RSField.
		 * <p></p>
		 * @param rs 
		 * @param fieldname 
		 * @return 
		 */
		private DateTime RSFieldDateTime(SqlDataReader rs, string fieldname)
		{
			// Empty or unparsable text gives DateTime.MinValue, which the cache check treats as no
			// cached batch.
			string theValue = RSField(rs, fieldname);
			try
			{
				return DateTime.Parse(theValue);
			}
			catch
			{
				return DateTime.MinValue;
			}
		}

		/**-
		 * RowField.
		 * <p></p>
		 * @param row 
		 * @param fieldname 
		 * @return 
		 */
		private string RowField(DataRow row, string fieldname)
		{
			// A NULL value gives an empty string; a name not in the table throws from the indexer.
			string theValue = "";
			if (row[fieldname] != null)
			{
				theValue = row[fieldname].ToString();
			}
			return theValue;
		}

		/**-
		 * RowFieldInt.
		 * <p></p>
		 * @param row 
		 * @param fieldname 
		 * @return 
		 */
		private int RowFieldInt(DataRow row, string fieldname)
		{
			// Empty or non-numeric text gives 0, e.g. a row without a process yields status 0.
			string theValue = RowField(row, fieldname);
			try
			{
				return Convert.ToInt32(theValue);
			}
			catch
			{
				return 0;
			}
		}

		/**-
		 * RowFieldLong.
		 * <p></p>
		 * @param row 
		 * @param fieldname 
		 * @return 
		 */
		private long RowFieldLong(DataRow row, string fieldname)
		{
			// Empty or non-numeric text gives 0, e.g. a row without a process yields process ID 0,
			// which callers read as no process.
			string theValue = RowField(row, fieldname);
			try
			{
				return Convert.ToInt64(theValue);
			}
			catch
			{
				return 0;
			}
		}
            

		#endregion

		#region Navigation Persistence

		/**-
		 * SetAllCookies.
		 * <p></p>
		 */
		private void SetAllCookies()
		{
			// Writes the persisted ViewState keys into this web part's per-user cookie at the end
			// of every LoadData, which also renews its 20-minute expiry.
			trace_logger.Entering();
			
			SetCookie(FORMLIBRARY_FORMTYPEFILTER, GetViewState(FORMLIBRARY_FORMTYPEFILTER));
			SetCookie(FORMLIBRARY_FORMFILTER, GetViewState(FORMLIBRARY_FORMFILTER));
			SetCookie(FORMLIBRARY_DAYLIMIT, GetViewState(FORMLIBRARY_DAYLIMIT));
			//---------------------------------------
			SetCookie(FORMLIBRARY_RUNNINGFILTER, GetViewState(FORMLIBRARY_RUNNINGFILTER));
			SetCookie(FORMLIBRARY_COMPLETEDFILTER, GetViewState(FORMLIBRARY_COMPLETEDFILTER));
			SetCookie(FORMLIBRARY_REJECTEDFILTER, GetViewState(FORMLIBRARY_REJECTEDFILTER));
			SetCookie(FORMLIBRARY_SAVEDFILTER, GetViewState(FORMLIBRARY_SAVEDFILTER));
			SetCookie(FORMLIBRARY_SORTDIRECTION, GetViewState(FORMLIBRARY_SORTDIRECTION));
			SetCookie(FORMLIBRARY_SORTCOLUMN, GetViewState(FORMLIBRARY_SORTCOLUMN));
			SetCookie(FORMLIBRARY_SORTEXPRESSION, GetViewState(FORMLIBRARY_SORTEXPRESSION));
			SetCookie(FORMLIBRARY_EVENTSDONE, GetViewState(FORMLIBRARY_EVENTSDONE));

			trace_logger.Exiting();
		}

		/**-
		 * GetAllCookies.
		 * <p></p>
		 */
		private void GetAllCookies()
		{
			// Copies cookie values into ViewState on the first request. A status filter without a
			// cookie value falls back to the cv, rv, rj or sv setting: true maps to an empty
			// string (shown), false to a space (hidden).
			trace_logger.Entering();

			SetViewState(FORMLIBRARY_FORMTYPEFILTER, GetCookie(FORMLIBRARY_FORMTYPEFILTER));
			SetViewState(FORMLIBRARY_FORMFILTER, GetCookie(FORMLIBRARY_FORMFILTER));
			SetViewState(FORMLIBRARY_DAYLIMIT, GetCookie(FORMLIBRARY_DAYLIMIT));
            SetViewState(FORMLIBRARY_RUNNINGFILTER,     GetCookie(FORMLIBRARY_RUNNINGFILTER, _runningView));
			SetViewState(FORMLIBRARY_COMPLETEDFILTER,   GetCookie(FORMLIBRARY_COMPLETEDFILTER, _completedView));
			SetViewState(FORMLIBRARY_REJECTEDFILTER,    GetCookie(FORMLIBRARY_REJECTEDFILTER, _rejectedView));
            SetViewState(FORMLIBRARY_SAVEDFILTER,       GetCookie(FORMLIBRARY_SAVEDFILTER, _savedView));
			SetViewState(FORMLIBRARY_SORTDIRECTION, GetCookie(FORMLIBRARY_SORTDIRECTION));
			SetViewState(FORMLIBRARY_SORTCOLUMN, GetCookie(FORMLIBRARY_SORTCOLUMN));
			SetViewState(FORMLIBRARY_SORTEXPRESSION, GetCookie(FORMLIBRARY_SORTEXPRESSION));
            SetViewState(FORMLIBRARY_EVENTSDONE, GetCookie(FORMLIBRARY_EVENTSDONE));

			// Without a stored sort, forms are sorted by creation date, newest first.
			if (GetViewState(FORMLIBRARY_SORTEXPRESSION).Length.Equals(0))
			{
				// Written straight into ViewState; ReloadData is already set by the calls above.
				this.ViewState[FORMLIBRARY_SORTEXPRESSION] = "SVSPListItem.CreationDate";                
				this.ViewState[FORMLIBRARY_SORTDIRECTION]  = SortDirectionType.Descending.ToString();
			}

			// In edit mode the settings override the cookie, e.g. rv=false hides running forms
			// whatever the user chose earlier.
			if (_editmode)
			{
                SetViewState(FORMLIBRARY_RUNNINGFILTER,     _runningView ? "" : " ");
				SetViewState(FORMLIBRARY_COMPLETEDFILTER,   _completedView ? "" : " ");
				SetViewState(FORMLIBRARY_REJECTEDFILTER,    _rejectedView ? "" : " ");
                SetViewState(FORMLIBRARY_SAVEDFILTER,       _savedView ? "" : " ");
			}

			trace_logger.Exiting();
		}

		/**-
		 * SetCookie.
		 * <p></p>
		 * @param CookieName 
		 * @param CookieVal 
		 */
		private void SetCookie(string CookieName, string CookieVal)
		{            
			// One cookie per web part and user, e.g. web part wp1 and login user1 give the cookie
			// wp1-user1, with each setting stored as a key inside it.
			string theToken = _webpart_ID + "-" + theWeb.CurrentUser.LoginName; 
			TimeSpan ts = new TimeSpan(0,20,0);
			SetCookie(theToken, CookieName, CookieVal, ts);      
		}

		/**-
		 * SetCookie.
		 * <p></p>
		 * @param CookieName 
		 * @param CookieKey 
		 * @param CookieVal 
		 * @param ts 
		 */
		private void SetCookie(string CookieName, string CookieKey, string CookieVal, TimeSpan ts)  
		{
			try
			{
				// Every write moves the whole cookie's expiry to now plus ts. Values are
				// URL-encoded, and any failure is ignored.
				DateTime expireDate = DateTime.Now;

				System.Web.HttpContext.Current.Response.Cookies[CookieName][CookieKey] = System.Web.HttpContext.Current.Server.UrlEncode(CookieVal);
				System.Web.HttpContext.Current.Response.Cookies[CookieName].Expires    = expireDate.Add(ts);
			}
			catch
			{
			}
		}

		/**-
		 * GetCookie.
		 * <p></p>
		 * @param paramName 
		 * @return 
		 */
		private string GetCookie(string paramName)
		{
			// Reads from the same wp1-user1 style cookie that SetCookie writes.
			string theToken = _webpart_ID + "-" + theWeb.CurrentUser.LoginName; 
			return GetCookie(paramName, theToken);
		}

		/**-
		 * GetCookie.
		 * <p></p>
		 * @param theParamName 
		 * @param theDefault 
		 * @return 
		 */
		private string GetCookie(string theParamName, bool theDefault)
		{
			// A missing cookie or key returns the default as a status value: true gives an empty
			// string (shown), false a single space (hidden).
			string thePageName  = _webpart_ID + "-" + theWeb.CurrentUser.LoginName; 
			string theParamVal  = string.Empty;
            HttpCookie theCookie = FindCookie(thePageName);
			if (theCookie != null && theCookie[theParamName] != null)
			{
				theParamVal = theCookie[theParamName].ToString();
				theParamVal = System.Web.HttpContext.Current.Server.UrlDecode(theParamVal);
			}
			else
			{
				if (theDefault)
				{
					theParamVal = "";
				}
				else
				{
					theParamVal = " ";
				}
			}
            return theParamVal;
		}

        
        /** 
         * Finds a cookie.
         * @param theCookieName The cookie name.
         * @returns The cookie.
         **/
        private static HttpCookie FindCookie(string theCookieName)
        {
            // Any failure while reading the request cookies is logged and gives null.
            HttpCookie theCookie = null;

            try
            {
                theCookie = System.Web.HttpContext.Current.Request.Cookies[theCookieName];
            }
            catch (Exception ex)
            {
                logger.Info(ex.Message);
            }
            return theCookie;
        }


        /**-
		 * GetCookie.
		 * <p></p>
		 * @param paramName 
		 * @param cookieName 
		 * @return 
		 */
		private static string GetCookie(string paramName, string cookieName)
		{
			// A missing cookie or key, or any failure, gives an empty string; found values are
			// URL-decoded.
			try
			{   
				//-------------------------------------------------------------------------------------------
				// Get the actual parameter value.
				//-------------------------------------------------------------------------------------------
				string theParamVal                      = string.Empty;
                HttpCookie theCookie = FindCookie(cookieName);
				if (theCookie != null)
				{
					if (theCookie[paramName] != null)
					{
						theParamVal = theCookie[paramName].ToString();
						theParamVal = System.Web.HttpContext.Current.Server.UrlDecode(theParamVal);
					}
				}


				return theParamVal;
			}
			catch
			{
				return string.Empty;
			}
		}

		/**-
		 * SetViewState.
		 * <p></p>
		 * @param paramName 
		 * @param paramVal 
		 */
		private void SetViewState(string paramName, string paramVal)
		{
			// Every write sets ReloadData, even with an unchanged value, so each call makes
			// LoadData run in Page_LoadComplete.
			this.ViewState[paramName] = paramVal;			
			ReloadData = true;
		}

		/**-
		 * GetViewState.
		 * <p></p>
		 * @param paramName 
		 * @return 
		 */
		private string GetViewState(string paramName)
		{
			// A missing key makes ToString fail on null; the catch turns that into an empty
			// string, which callers read as not set.
			try
			{
				return this.ViewState[paramName].ToString();
			}
			catch
			{
				return string.Empty;
			}
		}

		/**
		 * Gets a query string, or empty string if no value was found.
		 * @param paramName The parameter name.
		 * @returns The value of the query string if it is found or empty string otherwise.
		 **/
		private string GetQueryString(string paramName)
		{   
			// Request[...] searches the query string, then form fields, cookies and server
			// variables; a name found nowhere gives an empty string.
			try
			{
				object valObj = Request[paramName];
    
				if (valObj != null)
				{
					return valObj.ToString();
				}
			}
			catch
			{
			}
			return string.Empty;
		}

		/**
		 * Gets a query string, or the specified default if no value was found.
		 * @param paramName The parameter name.
		 * @param theDefault The default value.
		 * @returns The value of the query string if it is found or the default otherwise.
		 **/
		private string GetQueryString(string paramName, string theDefault)
		{   
			// Same lookup as the one-argument form, returning the given default instead of an
			// empty string.
			try
			{
				object valObj = Request[paramName];
    
				if (valObj != null)
				{
					return valObj.ToString();
				}
			}
			catch
			{
			}
			return theDefault;
		}

		/**-
		 * GetQueryStringInt.
		 * <p></p>
		 * @param paramName 
		 * @param theDefault 
		 * @return 
		 */
		private int GetQueryStringInt(string paramName, int theDefault)
		{   
			// E.g. gh=abc keeps the default 200, and gh=-5 is returned as -5.
			int paramVal = theDefault;
			string theVal = GetQueryString(paramName);  
			if (!string.IsNullOrEmpty(theVal))
			{
				try
				{
					return Int32.Parse(theVal);
				}
                catch (System.Exception cE)
                {
                    // Nothing to do
                }
			}

			return paramVal;
		}

		/**-
		 * GetQueryStringBool.
		 * <p></p>
		 * @param paramName 
		 * @param theDefault 
		 * @return 
		 */
		private bool GetQueryStringBool(string paramName, bool theDefault)
		{   
			// E.g. sh=1 or sh=True gives true, while sh=yes keeps the default.
			bool paramVal     = theDefault;
			string theVal     = GetQueryString(paramName);
			if (!string.IsNullOrEmpty(theVal))
			{
				if (theVal=="1" || theVal=="true" || theVal=="-1")
				{
					paramVal = true;
				}
				else
				{
					try
					{
						paramVal = Boolean.Parse(theVal);
					}
					catch
					{
					}
				}
			}

			return paramVal;
		}

		#endregion

		#region Quoting

		/**-
		 * iq.
		 * <p></p>
		 * @param o 
		 * @return 
		 */
		private string iq(Object o)
		{
			// The object must be a boxed int; its text is then quoted by sq.
			int p   = (int)o;
			string i = p.ToString();
			return sq(i);
		}
		/**-
		 * sq.
		 * <p></p>
		 * @param o 
		 * @return 
		 */
		private string sq(Object o)
		{
			// The object must be a string or null; null is quoted as ''.
			string p = (string)o;
			return sq(p);
		}

		/**-
		 * sq.
		 * <p></p>
		 * @param s 
		 * @return 
		 */
		private string sq(string s)
		{
			// Doubles single quotes and wraps in single quotes, e.g. O'Brien gives 'O''Brien';
			// null or empty gives ''.
			if (string.IsNullOrEmpty(s))
			{
				return "''";
			}
			return "'" + s.Replace("'","''") + "'";
		}

		/**-
		 * dq.
		 * <p></p>
		 * @param s 
		 * @return 
		 */
		private string dq(string s)
		{
			// Wraps in double quotes without escaping any quotes inside.
			return "\"" + s + "\"";
		}
		#endregion

		/**-
		 * IsSharePointColumn.
		 * <p></p>
		 * @param sortExpression 
		 * @return 
		 */
		private bool IsSharePointColumn(string sortExpression)
		{
			// True when the sort expression equals one of the prefixed indexes, e.g. CUS_Status;
			// with no extra columns configured it is always false.
			trace_logger.Entering();
			if (_columns != null)
			{
				if (_columns.Length>0)
				{
					foreach (string theColumnIndex in theColumnIndexes)
					{
						if (theColumnIndex.Trim() == sortExpression)
						{
							return true;
						}
					}
				}
			}
			trace_logger.Exiting();
			return false;
		}

		/**-
		 * IsValidColumn.
		 * <p></p>
		 * @param sortExpression 
		 * @return 
		 */
		private bool IsValidColumn(string sortExpression)
		{
			// Only these four result columns may be placed into an ORDER BY; anything else leaves
			// the SQL unsorted by the user's choice.
			trace_logger.Entering();

			// Validate if the column is a valid column...
			bool isValid = false;
			switch (sortExpression)
			{
				case "CreationDate":
				case "Title":
				case "ListName":
				case "SVDescription":
					isValid = true;
					break;
			}

			trace_logger.Exiting();
			return isValid;
		}

		/**-
		 * GetEqColumn.
		 * <p></p>
		 * @param sortExpression 
		 * @return 
		 */
		private string GetEqColumn(string sortExpression)
		{
            logger.Entering();

			// Maps qualified names to result column names, e.g. SVSPListItem.Title to Title, with
			// both creation-date forms mapping to CreationDate. Anything else, including prefixed
			// extra column indexes, is returned unchanged.
			string theColumn = sortExpression;
			switch (sortExpression)
			{
                case "SVSPListItem.CreationDate":   theColumn = "CreationDate"; break;
                case "SVSPListItem.Title":          theColumn = "Title"; break;
                case "SVSPListItem.ListName":       theColumn = "ListName"; break;
                case "WFPROCESS.CreationDate":      theColumn = "CreationDate"; break;
                case "SVSPListItem.SVDescription":  theColumn = "SVDescription"; break;		
			}

            logger.Exiting();
			return theColumn;        
		}

		/// <summary>
		/// Item template for one extra SharePoint column. InstantiateIn adds a Label whose ID is
		/// the prefixed index; with sorting on, the label fills itself during binding from the
		/// DataTable column of that name.
		/// </summary>
		public class FormLibraryGridViewTemplate : ITemplate
		{
			private ListItemType _templateType;
			private string _columnTitle;
			private string _columnIndex;
			private bool _sortable;
			private StateBag _viewState;

			public FormLibraryGridViewTemplate(ListItemType type, string ColumnTitle, string ColumnIndex, bool Sortable, StateBag ViewState)
			{
				_templateType = type;
				_columnTitle = ColumnTitle;
				_columnIndex = ColumnIndex;
				_sortable = Sortable;
				_viewState = ViewState;
			}
    
			/// <summary>
			/// Only Item templates create a control; other template types leave the cell empty.
			/// </summary>
			void ITemplate.InstantiateIn(System.Web.UI.Control container)
			{
				trace_logger.Entering();
				
				Label l;

				switch (_templateType)
				{

					case ListItemType.Item:           
						l = new Label();
						l.ID = _columnIndex;
						if (_sortable)
						{
							l.DataBinding += new EventHandler(lb1_DataBinding);
						}

						container.Controls.Add(l);
						break;

				}

				
				trace_logger.Exiting();
			}
    
			/**-
			 * lb1_DataBinding.
			 * <p></p>
			 * @param sender 
			 * @param e 
			 */
	        private void lb1_DataBinding(object sender, EventArgs e)
	        {
	            // The label's naming container is the GridViewRow, whose DataItem is the row being
	            // bound. DBNull leaves the text empty; any other value is HTML-encoded.
	            Label l = (Label)sender;
	            GridViewRow row = (GridViewRow)l.NamingContainer;
	            object dataValue = DataBinder.Eval(row.DataItem, _columnIndex);
	            if (dataValue != DBNull.Value)
	            {
	                l.Text = HttpUtility.HtmlEncode(dataValue.ToString());
	            }
	        }

	        /// <summary>
	        /// The nested class has its own loggers, named after the nested type.
	        /// </summary>
	        private static ZenteVex.SVCore.SVLogger logger = ZenteVex.SVCore.SVLogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType.ToString());
	        private static ZenteVex.SVCore.SVLogger trace_logger = ZenteVex.SVCore.SVLogManager.GetLogger("Trace." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
		}
	}
}

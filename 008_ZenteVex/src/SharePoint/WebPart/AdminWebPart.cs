/*
 * Renders a web part that lists workflow processes visible to the current user, in one of two ways
 * chosen on each render. OnPreRender must run first: it registers the stylesheets and scripts,
 * points the title link at the admin page and reads the assignment-view flag that later queries
 * use. RenderWebPart may let configuration override the saved refresh setting and then either
 * writes an iframe aimed at a loader page, with every setting in its query string, or builds the
 * whole table on the server. The server path reads sort, search and page state from posted form
 * fields, falls back to cookies, queries, filters, sorts and pages the processes, then writes the
 * table, pager, per-row client script and hidden fields that carry the state to the next post.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Resources;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using System.Security.Principal;
using System.IO;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using ZenteVex.Model;
using ZenteVex.Core;
using ZenteVex.SVCore;
using ZenteVex.SharePoint.Impl;
using WF = ZenteVex.WorkFlow;

namespace ZenteVex.SharePoint.WebPart
{
	/// <summary>
	/// XmlRoot gives the namespace for the serialized property values, and ToolboxData is the tag
	/// template used when the part is placed on a page; every public property below is one of its
	/// settings.
	/// </summary>
	[XmlRoot(Namespace = "ZenteVex.SharePoint.WebPart"), System.ComponentModel.DefaultProperty("Text"), ToolboxData("<{0}:AdminWebPart runat=server></{0}:AdminWebPart>")]
	public class AdminWebPart : ZenteVexWebPart
	{
		/// <summary>
		/// Initial page size, matching the DefaultValue(5) declared on MaxDisplay.
		/// </summary>
		private const int defaultMaxDisplay = 5;
		private int maxDisplay = AdminWebPart.defaultMaxDisplay;
		private bool showFilter = false;
		/// <summary>
		/// Chooses how the server-side render handles more rows than fit: numbered pages (the
		/// default), previous/next links, one scrolling list, or a fixed first page plus a link to
		/// the admin page.
		/// </summary>
		private ZenteVex.View.OverflowBehaviorType overflowBehavior = ZenteVex.View.OverflowBehaviorType.AllPages;
		private bool showColorWarnings = true;

		private bool showAllSites = true;
		private bool showSite = true;
		private bool showDueDate = true;
		private bool showProcessTime = true;
		private bool dynamicRefresh = true;
		/// <summary>
		/// Passed unchanged as the format argument when due dates are localized; empty by default.
		/// </summary>
		private string dueDateFormat = "";
		/// <summary>
		/// Comma-separated list of extra columns, optionally quoted; each entry is either
		/// "Header|FieldName" or a single name used as both header and list field name.
		/// </summary>
		private string columns;
		private bool columns_sortable = false;
		private int scrollingListHeight = 300;
		private bool showTaskName = false;
		private bool showAssignee = false;
		/// <summary>
		/// Custom filter handed to the filtering helper after validation; it is separate from the
		/// search text a user types into the filter bar.
		/// </summary>
		private string filter;
		private bool validateSharePointItems = true;
		private bool showHierarchy = false;
		/// <summary>
		/// Holds the assignment status of the row being rendered; it is reset to 0 and rescanned
		/// for every row, so its value only means something inside one row's rendering.
		/// </summary>
		private int theAssignmentStatus;
		/// <summary>
		/// Set in OnPreRender from configuration and passed to the workflow context and the sort
		/// comparer during rendering, so rendering relies on OnPreRender having run first.
		/// </summary>
		private bool UseAssignmentView2;

		/// <summary>
		/// General logger for branch and debug messages; the two below take prefixed names so
		/// entry/exit tracing and timing can be switched on separately.
		/// </summary>
		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		/// <summary>
		/// Shared resource manager, used by the ScrollingListHeight setter; the static render
		/// creates its own local one.
		/// </summary>
		private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

		/// <summary>
		/// Builds a new resource manager for each lookup instead of reusing the static one;
		/// ResourceManager.GetString returns null for an unknown id.
		/// </summary>
		public override string LoadResource(string id)
		{
			ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());
			return rm.GetString(id);
		}

		/// <summary>
		/// Shared storage gives all users the same value; RenderWebPart may replace the field from
		/// configuration before reading it.
		/// </summary>
		[Resources("AdminWebPart.DynamicRefresh", "AdminWebPart.Category", "AdminWebPart.DynamicRefreshDescription"),
		System.ComponentModel.Browsable(true),
		System.ComponentModel.DefaultValue(true),
		System.ComponentModel.Description("This setting controls the dynamic refresh of the Web Part."),
		System.ComponentModel.Category("ZenteVex Settings"),
		WebPartStorage(Storage.Shared),
		FriendlyName("Dynamic Refresh")]
		public bool DynamicRefresh
		{
			get
			{
				return dynamicRefresh;
			}
			set
			{
				dynamicRefresh = value;
			}
		}

		/// <summary>
		/// Stored per user, and used as rows per page, as the divisor in page counts and as the
		/// number of IDs queried per page.
		/// </summary>
		[Resources("AdminWebPart.MaximumToDisplay", "AdminWebPart.Category", "AdminWebPart.MaximumToDisplayDescription"),
		System.ComponentModel.Browsable(true),
		System.ComponentModel.DefaultValue(5),
		System.ComponentModel.Description("This setting controls the maximum number of items to display in the ZenteVex Process List."),
		System.ComponentModel.Category("ZenteVex Settings"),
		WebPartStorage(Storage.Personal),
		FriendlyName("Maximum To Display")]
		public int MaxDisplay
		{
			get
			{
				return maxDisplay;
			}
			set
			{
				// Zero or a negative page size is rejected because the server render divides by
				// this value and multiplies the page number by it to find the first row.
				if (value < 1)
				{
					throw new WebPartPageUserException("Enter a positive number.");
				}
				maxDisplay = value;
			}
		}

		/// <summary>
		/// Shared, so every user sees the same extra columns; it is URL-encoded into the iframe
		/// query string and parsed into headers and field names by the server render.
		/// </summary>
		[Resources("AdminWebPart.Columns", "AdminWebPart.Category", "AdminWebPart.ColumnsDescription"),
		System.ComponentModel.Browsable(true),
		System.ComponentModel.DefaultValue(""),
		System.ComponentModel.Description("Set the columns that are displayed in the ZenteVex Process List Web Part."),
		System.ComponentModel.Category("ZenteVex Settings"),
		WebPartStorage(Storage.Shared),
		FriendlyName("Columns")]
		public string Columns
		{
			get
			{
				return columns;
			}
			set
			{
				columns = value;
			}
		}

		/// <summary>
		/// Only forwarded in the iframe query string; the server render emits sort links for the
		/// extra columns whatever this value is.
		/// </summary>
		[Resources("AdminWebPart.ColumnsSortable", "AdminWebPart.Category", "AdminWebPart.ColumnsSortableDescription"),
		System.ComponentModel.Browsable(true),
		System.ComponentModel.DefaultValue(false),
		System.ComponentModel.Description("Indicates wether or not the extra columns are sortable."),
		System.ComponentModel.Category("ZenteVex Settings"),
		WebPartStorage(Storage.Shared),
		FriendlyName("Columns Sortable")]
		public bool Columns_Sortable
		{
			get
			{
				return columns_sortable;
			}
			set
			{
				columns_sortable = value;
			}
		}

		/// <summary>
		/// An empty or null value skips the custom filter step entirely in the server render.
		/// </summary>
		[Resources("AdminWebPart.Filter", "AdminWebPart.Category", "AdminWebPart.FilterDescription"),
		System.ComponentModel.Browsable(true),
		System.ComponentModel.DefaultValue(""),
		System.ComponentModel.Description("Set the filter used to determine which processes are shown."),
		System.ComponentModel.Category("ZenteVex Settings"),
		WebPartStorage(Storage.Shared),
		FriendlyName("Filter")]
		public string Filter
		{
			get
			{
				return filter;
			}
			set
			{
				filter = value;
			}
		}

		/// <summary>
		/// When false every row keeps the normal style class; when true rows can be styled as
		/// blocked, overdue or nearing due.
		/// </summary>
		[Resources("AdminWebPart.ShowColorWarnings", "AdminWebPart.Category", "AdminWebPart.ShowColorWarningsDescription"),
		System.ComponentModel.Browsable(true),
		System.ComponentModel.DefaultValue(true),
		System.ComponentModel.Description("Indicates whether or not to use colors for close or overdue assignments."),
		System.ComponentModel.Category("ZenteVex Settings"),
		WebPartStorage(Storage.Personal),
		FriendlyName("Show Color Warnings")]
		public bool ShowColorWarnings
		{
			get
			{
				return showColorWarnings;
			}
			set
			{
				showColorWarnings = value;
			}
		}

		/// <summary>
		/// Controls both the Site header and the per-row cell holding the process's context path.
		/// </summary>
		[Resources("AdminWebPart.ShowSites", "AdminWebPart.Category", "AdminWebPart.ShowSitesDescription"),
		System.ComponentModel.Browsable(true),
		System.ComponentModel.DefaultValue(true),
		System.ComponentModel.Description("Shows or hides the site column."),
		System.ComponentModel.Category("ZenteVex Settings"),
		WebPartStorage(Storage.Personal),
		FriendlyName("Show Sites")]
		public bool ShowSite
		{
			get
			{
				return showSite;
			}
			set
			{
				showSite = value;
			}
		}

		/// <summary>
		/// When false the query is limited to processes whose Context equals the current web's ID.
		/// </summary>
		[Resources("AdminWebPart.ShowAllSites", "AdminWebPart.Category", "AdminWebPart.ShowAllSitesDescription"),
		System.ComponentModel.Browsable(true),
		System.ComponentModel.DefaultValue(true),
		System.ComponentModel.Description("Whether or not to show processes from all sites or just this one."),
		System.ComponentModel.Category("ZenteVex Settings"),
		WebPartStorage(Storage.Personal),
		FriendlyName("Show From All Sites")]
		public bool ShowAllSites
		{
			get
			{
				return showAllSites;
			}
			set
			{
				showAllSites = value;
			}
		}

		/// <summary>
		/// Its display texts come from the task list part's resource keys, while the category key
		/// is this part's.
		/// </summary>
		[Resources("TaskListWebPart.ShowDueDate", "AdminWebPart.Category", "TaskListWebPart.ShowDueDateDescription"),
		System.ComponentModel.Browsable(true),
		System.ComponentModel.DefaultValue(true),
		System.ComponentModel.Description("Shows or hides the Due Date."),
		System.ComponentModel.Category("ZenteVex Settings"),
		WebPartStorage(Storage.Personal),
		FriendlyName("Show Due Date")]
		public bool ShowDueDate
		{
			get
			{
				return showDueDate;
			}
			set
			{
				showDueDate = value;
			}
		}

		[Resources("AdminWebPart.DueDateFormat", "AdminWebPart.Category", "AdminWebPart.DueDateFormatDescription"),
		System.ComponentModel.Browsable(true),
		System.ComponentModel.DefaultValue(""),
		System.ComponentModel.Description("The format to use for the Due Date."),
		System.ComponentModel.Category("ZenteVex Settings"),
		WebPartStorage(Storage.Personal),
		FriendlyName("Due Date Format")]
		public string DueDateFormat
		{
			get
			{
				return dueDateFormat;
			}
			set
			{
				dueDateFormat = value;
			}
		}

		[Resources("AdminWebPart.ShowProcessTime", "AdminWebPart.Category", "AdminWebPart.ShowProcessTimeDescription"),
		System.ComponentModel.Browsable(true),
		System.ComponentModel.DefaultValue(true),
		System.ComponentModel.Description("Shows or hides the Process Time."),
		System.ComponentModel.Category("ZenteVex Settings"),
		WebPartStorage(Storage.Personal),
		FriendlyName("Show Process Time")]
		public bool ShowProcessTime
		{
			get
			{
				return showProcessTime;
			}
			set
			{
				showProcessTime = value;
			}
		}

		[Resources("AdminWebPart.ShowTaskName", "AdminWebPart.Category", "AdminWebPart.ShowTaskNameDescription"),
		System.ComponentModel.Browsable(true),
		System.ComponentModel.DefaultValue(false),
		System.ComponentModel.Description("Shows or hides the Task Name(s) for the assignment(s) currently active in the process."),
		System.ComponentModel.Category("ZenteVex Settings"),
		WebPartStorage(Storage.Personal),
		FriendlyName("Show Task Name")]
		public bool ShowTaskName
		{
			get
			{
				return showTaskName;
			}
			set
			{
				showTaskName = value;
			}
		}

		[Resources("AdminWebPart.ShowAssignee", "AdminWebPart.Category", "AdminWebPart.ShowAssigneeDescription"),
		System.ComponentModel.Browsable(true),
		System.ComponentModel.DefaultValue(false),
		System.ComponentModel.Description("Shows or hides the assignee(s) for the assignment(s) currently active in the process."),
		System.ComponentModel.Category("ZenteVex Settings"),
		WebPartStorage(Storage.Personal),
		FriendlyName("Show Assignee")]
		public bool ShowAssignee
		{
			get
			{
				return showAssignee;
			}
			set
			{
				showAssignee = value;
			}
		}

		/// <summary>
		/// When false any posted or cookie-stored search text is discarded, so rows are never
		/// filtered by user search.
		/// </summary>
		[Resources("AdminWebPart.ShowFilter", "AdminWebPart.Category", "AdminWebPart.ShowFilterDescription"),
		System.ComponentModel.Browsable(true),
		System.ComponentModel.DefaultValue(false),
		System.ComponentModel.Description("Shows or hides the filter."),
		System.ComponentModel.Category("ZenteVex Settings"),
		WebPartStorage(Storage.Personal),
		FriendlyName("Show Filter")]
		public bool ShowFilter
		{
			get
			{
				return showFilter;
			}
			set
			{
				showFilter = value;
			}
		}

		/// <summary>
		/// Shared; when true, rows whose list items cannot be resolved are dropped and the resolved
		/// items are cached by reference ID for the row loop.
		/// </summary>
		[Resources("AdminWebPart.ValidateSharePointItems", "AdminWebPart.Category", "AdminWebPart.ValidateSharePointItemsDescription"),
		System.ComponentModel.Browsable(true),
		System.ComponentModel.DefaultValue(true),
		System.ComponentModel.Description("Checks that the underlying SharePoint items are valid."),
		System.ComponentModel.Category("ZenteVex Settings"),
		WebPartStorage(Storage.Shared),
		FriendlyName("Validate SharePoint Items")]
		public bool ValidateSharePointItems
		{
			get
			{
				return validateSharePointItems;
			}
			set
			{
				validateSharePointItems = value;
			}
		}

		/// <summary>
		/// Only forwarded in the iframe query string; the server render does not read it.
		/// </summary>
		[Resources("AdminWebPart.ShowHierarchy", "AdminWebPart.Category", "AdminWebPart.ShowHierarchyDescription"),
		System.ComponentModel.Browsable(true),
		System.ComponentModel.DefaultValue(false),
		System.ComponentModel.Description("Displays processes in a parent/child a hierarchy."),
		System.ComponentModel.Category("ZenteVex Settings"),
		WebPartStorage(Storage.Shared),
		FriendlyName("Show Process Hierarchy")]
		public bool ShowHierarchy
		{
			get
			{
				return showHierarchy;
			}
			set
			{
				showHierarchy = value;
			}
		}

		/// <summary>
		/// Stored per user; the AllPages default matches the field initializer.
		/// </summary>
		[Resources("ZenteVexWebPart.OverflowBehavior", "AdminWebPart.Category", "ZenteVexWebPart.OverflowBehaviorDescription"),
		System.ComponentModel.Browsable(true),
		System.ComponentModel.DefaultValue(ZenteVex.View.OverflowBehaviorType.AllPages),
		System.ComponentModel.Description("Controls how the Web Part handles more items than it can display at one time."),
		System.ComponentModel.Category("ZenteVex Settings"),
		WebPartStorage(Storage.Personal),
		FriendlyName("Overflow Behavior")]
		public ZenteVex.View.OverflowBehaviorType OverflowBehavior
		{
			get
			{
				return overflowBehavior;
			}
			set
			{
				overflowBehavior = value;
			}
		}

		/// <summary>
		/// Only used in Scrolling mode, and only when above zero; zero is accepted and leaves the
		/// list unbounded.
		/// </summary>
		[Resources("WebPart.ScrollingListHeight", "AdminWebPart.Category", "WebPart.ScrollingListHeightDescription"),
		System.ComponentModel.Browsable(true),
		System.ComponentModel.DefaultValue(300),
		System.ComponentModel.Description("Height in pixels of the scrolling list when in scrolling mode."),
		System.ComponentModel.Category("ZenteVex Settings"),
		WebPartStorage(Storage.Personal),
		FriendlyName("Scrolling List Height")]
		public int ScrollingListHeight
		{
			get
			{
				return scrollingListHeight;
			}
			set
			{
				// Negative heights are rejected with a localized message taken from the form
				// library part's resource key.
				if (value < 0)
				{
					throw new WebPartPageUserException(rm.GetString("FormLibraryWebPart.ScrollingListHeightValidation"));
				}
				scrollingListHeight = value;
			}
		}

		/// <summary>
		/// All defaults come from the field initializers; nothing is set here.
		/// </summary>
		public AdminWebPart()
		{
		}
		/// <summary>
		/// The culture LCID places the stylesheet and script under a language folder, and the
		/// revision query value changes the URL whenever the revision changes, so a new build is
		/// not served from a browser cache.
		/// </summary>
		protected override void OnPreRender(EventArgs e)
		{
			string cssTag = "<link rel='stylesheet' type='text/css' href='/_layouts/" + System.Threading.Thread.CurrentThread.CurrentUICulture.LCID + "/styles/sv.css?v=" + ZenteVex.SharePoint.Impl.SVUtility.GetRevision() + "'/>";
			SPWeb contextWeb = SPControl.GetContextWeb(Context);
			string layoutsPath = "_layouts";
			// The leading slash is trimmed because the path is joined to the web URL with an
			// explicit "/"; the "_layouts" value above is always overwritten.
			layoutsPath = ZenteVex.SVCore.SVCoreUtility.GetLayoutsPath(contextWeb.Site.CompatibilityLevel).TrimStart(new Char[] {'/'});
			IConfigurationFactory factory = (IConfigurationFactory) InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
			SVConfigurationContext configContext = new SVConfigurationContext(contextWeb.Url);
			IConfiguration config = factory.GetConfiguration(configContext);
			// The forcing key is read first; only when it is not affirmative does the ordinary key
			// decide.
			UseAssignmentView2 = SVUtility.IsAffirmative(config.GetValue("ForceUseAssignmentView2", "false"));
			if (UseAssignmentView2 == false)
			{
				UseAssignmentView2 = SVUtility.IsAffirmative(config.GetValue("UseAssignmentView2", "false"));
			}
			// A configured custom stylesheet is appended after the built-in one in the same block,
			// so its rules come later in the cascade and can override.
			string result = config.GetValue("CustomCss", "");
			if (result.Length > 0)
			{
				cssTag += "<link rel='stylesheet' type='text/css' href='" + result + "'/>";
			}
			// ASP.NET emits a client script block once per type and key, so several instances of
			// this part on a page produce a single copy of these tags.
			this.Page.ClientScript.RegisterClientScriptBlock(this.Page.GetType(), "CustomCssKey", cssTag);
			String jsTag = "<script language=\"javascript\" src=\"/_layouts/" + System.Threading.Thread.CurrentThread.CurrentUICulture.LCID + "/sv.js?v=" + ZenteVex.SharePoint.Impl.SVUtility.GetRevision() + "\"></script>";
			this.Page.ClientScript.RegisterClientScriptBlock(this.Page.GetType(), "CustomJsKey", jsTag);
			this.TitleUrl = ZenteVex.SharePoint.Impl.SVUtility.StripTrailingSlash(contextWeb.ServerRelativeUrl) + "/" + layoutsPath + "/admin.zentevex.aspx";
			// Loads the module loader bundled with jQuery, whose data-main attribute names the web
			// part script entry point.
			String requireJsTag = "<script type=\"text/javascript\" data-main=\"/_layouts/js/rt/wp\" src=\"/_layouts/js/rt/require-jquery.js\"></script>";
			this.Page.ClientScript.RegisterClientScriptBlock(this.Page.GetType(), "jQueryKey", requireJsTag);
			string jqueryCss = "<link rel=\"stylesheet\" type=\"text/css\" href=\"/_layouts/css/rt/jquery-ui.css\"/>";
			this.Page.ClientScript.RegisterClientScriptBlock(this.Page.GetType(), "jQueryCSSKey", jqueryCss);
		}

		/// <summary>
		/// Chooses the render path on every request; a configuration override read for this site
		/// and web takes precedence over the stored DynamicRefresh value.
		/// </summary>
		protected override void RenderWebPart(HtmlTextWriter output)
		{
			trace_logger.Entering();
			SPWeb contextWeb = SPControl.GetContextWeb(Context);
			IConfigurationFactory factory = (IConfigurationFactory) InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
			SVConfigurationContext configContext = new SVConfigurationContext(contextWeb.Url);
			IConfiguration config = factory.GetConfiguration(configContext);
			// The configuration value is looked up with the site ID and web ID, and an empty Guid
			// in the last position.
			String smartDynamicRefresh = config.GetValue("OverrideDynamicRefreshProperty", String.Empty, contextWeb.Site.ID, contextWeb.ID, Guid.Empty);
			if (!String.IsNullOrEmpty(smartDynamicRefresh))
			{
				dynamicRefresh = SVUtility.IsAffirmative(smartDynamicRefresh);
			}
			// Dynamic refresh writes only an iframe and leaves the list to the loader page;
			// otherwise the whole list is built here.
			if (DynamicRefresh == true)
			{
				logger.Info("BRANCH: Dynamic refresh is on.");
				RenderWebPartDotNet(output);
			}
			else
			{
				logger.Info("BRANCH: Dynamic refresh is off.");
				RenderWebPartStaticImpl(output);
			}
			trace_logger.Exiting();
		}

		/// <summary>
		/// Cookie names for the stored page number and search text; neither includes the part ID,
		/// so every instance on a site reads and writes the same two cookies.
		/// </summary>
		public const string PROCESSLIST_PAGENUM = "ProcessList_PageNum";

		public const string PROCESSLIST_FILTER = "ProcessList_Filter";

		/// <summary>
		/// Writes an iframe whose source is the widget loader page with all settings in the query
		/// string, plus a script that sizes the frame to its content.
		/// </summary>
		private void RenderWebPartDotNet(HtmlTextWriter output)
		{
			// Minimum frame height in pixels: 160 when the UI culture LCID is 1033, 200 for any
			// other.
			String minHeight = "160";
			if (System.Threading.Thread.CurrentThread.CurrentUICulture.LCID != 1033)
			{
				minHeight = "200";
			}

			// The embedded script scans every iframe named ProcessList_Frame, reads its document
			// height or body scroll height, raises it to the minimum and applies it as the frame's
			// pixel height; a null height leaves the frame unchanged.
			String siteframeTag = @"<iframe name='ProcessList_Frame' id='ProcessList_Frame' frameborder='0' marginheight='0' marginwidth='0' scrolling='no' width='100%' src='%SRC%'></iframe>
<script type='text/javascript'>
	function sv_get_ProcessListWidgetHeight(IFrameDoc) {
		 return (typeof IFrameDoc.height != 'undefined') ? 
					IFrameDoc.height: 
				(IFrameDoc.body && typeof IFrameDoc.body.scrollHeight != 'undefined') ? 
					IFrameDoc.body.scrollHeight:
					null;
	}
    function sv_AdjustProcessListWidgetFrame() {
    var IFrames=document.getElementsByTagName('iframe');
         for (i=0;i<IFrames.length;i++)
         {
           if (IFrames[i].name=='ProcessList_Frame')
           {
		     var IFrameDoc, oIframe = IFrames[i];
		     if (typeof oIframe != null) {
			   if (oIframe.contentDocument) IFrameDoc = oIframe.contentDocument; 
			   else if (oIframe.contentWindow) IFrameDoc = oIframe.contentWindow.document;
			   else if (oIframe.document) IFrameDoc = oIframe.document;

		     var hgt = sv_get_ProcessListWidgetHeight(IFrameDoc);
             if (hgt < @MINHEIGHT) hgt = @MINHEIGHT;
		     if (hgt) oIframe.style.height = String(hgt + 'px');
           }
         }
	   }
	}
</script>";

			// String.Replace swaps every occurrence, so both the comparison and the assignment in
			// the script get the same minimum.
			siteframeTag = siteframeTag.Replace("@MINHEIGHT", minHeight);
			
			// Unlike OnPreRender, the leading slash is kept here because the path is appended
			// straight after the web URL with its trailing slash removed; if reading the context
			// web fails, the error is logged and this default is used.
			string layoutsPath = "/_layouts";
			SPWeb contextWeb = null;
			try
			{
				contextWeb = SPControl.GetContextWeb(Context);
				if (contextWeb != null)
				{
					layoutsPath = ZenteVex.SVCore.SVCoreUtility.GetLayoutsPath(contextWeb.Site.CompatibilityLevel);
				}
			}
			catch (Exception e)
			{
				logger.Error(e.Message, e);
			}
			finally
			{
				contextWeb = null;
			}

			// The web is read again outside the try block, so a failure here is not caught in this
			// method.
			SPWeb theSite = SPControl.GetContextWeb(Context);
			// Every setting goes out as a short query key: booleans become "True" or "False", the
			// overflow mode becomes its enum name, and the free-text columns, date format and
			// filter are URL-encoded.
			string siteString = SVUtility.StripTrailingSlash(theSite.Url) + layoutsPath + "/zentevex.processlistwidget.load.aspx?PortalTemplate=1";

			siteString += "&cs=" + this.Columns_Sortable;
			siteString += "&co=" + this.Page.Server.UrlEncode(Columns);
			siteString += "&vl=" + this.ValidateSharePointItems;
			siteString += "&sp=" + this.ShowAllSites;
			siteString += "&c3=" + this.ShowSite;
			siteString += "&c4=" + this.ShowProcessTime;
			siteString += "&c5=" + this.ShowDueDate;
			siteString += "&c6=" + this.ShowTaskName;
			siteString += "&c7=" + this.ShowAssignee;
			siteString += "&ss=" + this.ShowFilter;
			siteString += "&sc=" + this.ShowColorWarnings;
			siteString += "&ps=" + this.MaxDisplay;
			siteString += "&gh=" + this.ScrollingListHeight;
			siteString += "&ob=" + this.OverflowBehavior;
			siteString += "&df=" + this.Page.Server.UrlEncode(this.DueDateFormat);
			siteString += "&sh=" + this.ShowHierarchy;
			siteString += "&ft=" + this.Page.Server.UrlEncode(this.Filter);
			// Passes the part ID so the loaded list can build element names that match this
			// instance.
			siteString += "&wp=" + this.ID;

			siteframeTag = siteframeTag.Replace("%SRC%", siteString);

			output.Write(siteframeTag);
		}

		/// <summary>
		/// Builds the full process list on the server: reads request state, writes the header row,
		/// queries and narrows the processes, computes paging, writes the rows and pager, then
		/// joins table, footer, script and hidden sort fields into one write.
		/// </summary>
		protected void RenderWebPartStaticImpl(HtmlTextWriter output)
		{
			trace_logger.Entering();
			// Timers run only when the timer logger is at debug level; this outermost timer is
			// stopped at the end of the method.
			if (timer_logger.IsDebugEnabled)
			{
				SVTimerManager.Initialize();
				SVTimerManager.Start(MethodBase.GetCurrentMethod().DeclaringType.ToString() + "." + MethodBase.GetCurrentMethod().Name);
			}

			DateTime startTime = DateTime.Now;

			try
			{
				if (logger.IsDebugEnabled)
				{
					logger.Debug("AppDomain.BaseDirectory: '{0}'", AppDomain.CurrentDomain.BaseDirectory);
					logger.Debug("ZenteVex Version: {0}", SVUtility.GetRevision());
				}

				//
				// The string used for the textbox the search expression is in.
				//
				string textboxNameSegment = "SVAdminFilterState_" + this.ID.ToString();
				string formOperationSegment = "SVAdminFilterOperation_" + this.ID.ToString();

				// Sort field names use the part ID without its first two characters, while the
				// filter and page fields use the full ID; an ID shorter than two characters makes
				// Substring throw.
				String formidSegmentString = this.ID.ToString().Substring(2);
				String searchIsActive = null;
				// The search text posted from this instance's filter box, which is null when the
				// field was not posted.
				searchIsActive = Page.Request[textboxNameSegment];

				//
				// If we got punted back with nothing to search on, just reset the searchIsActive variable and pull
				// it back from the cookie (if there is one).
				//
				if (String.IsNullOrEmpty(searchIsActive))
				{
					// With nothing posted, the search persisted in the cookie by the previous
					// render is reused.
					searchIsActive = GetCookie(PROCESSLIST_FILTER);
				}

				//
				// If the cancel filter button is pressed...
				//
				if (Page.Request[formOperationSegment] == "CancelFilter" || showFilter == false)
				{
					// Cancelling, or having the filter hidden, clears the search; the cleared
					// value is written back to the cookie at the end of the render.
					searchIsActive = null;
				}

				string sortColumnSegment = "SVSortColumnState_" + formidSegmentString;
				string sortDirectionSegment = "SVSortDirectionState_" + formidSegmentString;

				int theSortColumn = 0;
				bool isAscending = false;

				// Sort column 0 means unsorted; a posted column is parsed with Convert.ToInt32 and
				// the direction with Convert.ToBoolean, which accepts only "true" or "false" in
				// any case, and any parse failure reaches the outer catch and is rethrown.
				string theSortInfo = Page.Request["SVFormSortColumn_" + formidSegmentString];
				if (theSortInfo != null && theSortInfo.Length > 0)
				{
					theSortColumn = Convert.ToInt32(theSortInfo);

					string theSortDirection = Page.Request["SVFormSortDirection_" + formidSegmentString];
					isAscending = Convert.ToBoolean(theSortDirection);
				}

				if (logger.IsDebugEnabled)
				{
					logger.Debug("Sort Column: {0}", theSortColumn);
					logger.Debug("Sort Direction (ascending): {0}", isAscending);
				}

				ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

				//
				// Emit javascript.
				//
				StringWriter beginScriptWriter = new StringWriter();
				// Collects client script: the shared script include, then an open script block to
				// which each paged row appends its registration call; it is closed and placed
				// after the table at the end.
				beginScriptWriter.WriteLine("<script language=\"javascript\" src=\"/_layouts/" + System.Threading.Thread.CurrentThread.CurrentUICulture.LCID + "/sv.js?v=" + SVUtility.GetRevision() + "\"></script>");
				beginScriptWriter.WriteLine("<script language=\"javascript\">");

				// Holds the visible table markup; it is wrapped in the outer layout table before
				// output.
				StringWriter middleScriptWriter = new StringWriter();
				HtmlTextWriter middleScriptWriter_HTML = new HtmlTextWriter(middleScriptWriter, "    ");

				//
				// Emit a search button in an HTML table at the top if we're configured to do so.
				//
				String searchRewriteString = this.ID;
				// The filter bar is a right-aligned cell with a text box, a hidden operation field
				// and search and cancel links; the client functions write into the operation
				// field, which is read back on the next post.
				if (showFilter)
				{
					middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Width, "100%");
					middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Table);
					middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Tr);

					//
					// Right align...
					//
					middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Align, "right");
					middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Td);

					//
					// Add the text box.
					//
					middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Type, "text");
					middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Name, "SVAdminFilterState_" + this.ID);
					middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Input);
					middleScriptWriter_HTML.RenderEndTag();

					//
					// Add the hidden operation variable.
					//
					middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Type, "hidden");
					middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Name, "SVAdminFilterOperation_" + this.ID);
					middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Id, "SVAdminFilterOperation_" + this.ID);
					middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Input);
					middleScriptWriter_HTML.RenderEndTag();

					middleScriptWriter_HTML.Write("&nbsp;");

					//
					// Add the search button.  After that, the JavaScript function SVWebPartSetFilter is triggered.
					//
					middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Href, "javascript:SVWebPartSetFilter('SVAdminFilterOperation_" + this.ID + "');");
					middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.A);
					middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Title, "Filter on Process List");
					middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Style, "display: inline-block; background-image: url(/_layouts/images/zentevex_search.png); filter: progid:DXImageTransform.Microsoft.AlphaImageLoader(src='/_layouts/images/zentevex_search.png', sizingMethod='scale'); width: 24px; height: 24px; cursor: hand;");
					middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Span);
					middleScriptWriter_HTML.RenderEndTag();
					middleScriptWriter_HTML.RenderEndTag();

					middleScriptWriter_HTML.Write("&nbsp;");

					//
					// Add the cancel search button.  After that, the JavaScript function SVWebPartCancelFilter is triggered.
					//
					middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Href, "javascript:SVWebPartCancelFilter('SVAdminFilterOperation_" + this.ID + "');");
					middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.A);
					middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Title, "Cancel Filter on Process List");
					middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Style, "display: inline-block; background-image: url(/_layouts/images/zentevex_cancel_search.png); filter: progid:DXImageTransform.Microsoft.AlphaImageLoader(src='/_layouts/images/zentevex_cancel_search.png', sizingMethod='scale'); width: 24px; height: 24px; cursor: hand;");
					middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Span);
					middleScriptWriter_HTML.RenderEndTag();
					middleScriptWriter_HTML.RenderEndTag();

					middleScriptWriter_HTML.Write("<br/>");

					//
					// Let the user know when they're showing all items...
					//
					if (searchIsActive == null || searchIsActive.Length == 0)
					{
						middleScriptWriter_HTML.Write(rm.GetString("AdminWebPart.ShowingAllItems"));
					}
					else
					{
						// The active search text is HTML-encoded before being placed in the
						// localized message.
						middleScriptWriter_HTML.Write(String.Format(rm.GetString("AdminWebPart.SearchingOn"), HttpUtility.HtmlEncode(searchIsActive)));
					}

					// Closes the cell, row and table of the filter bar.
					middleScriptWriter_HTML.RenderEndTag();
					middleScriptWriter_HTML.RenderEndTag();
					middleScriptWriter_HTML.RenderEndTag();
				}

				// The div ID is the part ID plus "_div"; in scrolling mode each header cell style
				// reads this element's scrollTop by that ID.
				middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Id, searchRewriteString + "_div");
				// A fixed-height scrolling container is applied only in Scrolling mode with a
				// positive height; otherwise the div grows with the rows.
				if (overflowBehavior == ZenteVex.View.OverflowBehaviorType.Scrolling && scrollingListHeight > 0)
				{
					middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Style, "overflow:auto;height:" + scrollingListHeight.ToString() + "px;");
				}
				middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Div);
				middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Border, "0");
				middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Width, "100%");
				middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Height, "100%");
				middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
				middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "0");
				middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Table);
				middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Tr);
				middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Style, "vertical-align: bottom;font-size:11px");
				middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Class, "ms-vh2");

				// In scrolling mode each header cell gets a style whose top is computed from the
				// container's scroll offset, so the headers move down with the scrolled list.
				if (overflowBehavior == ZenteVex.View.OverflowBehaviorType.Scrolling)
				{
					middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Style, "position:relative;top:expression(document.getElementById('" + searchRewriteString + "_div').scrollTop-2);z-index:20;background-image:url('/_layouts/images/header_background.zentevex.jpg');background-repeat:repeat-x");
				}
				middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Th);
				// Clicking the column already sorted on flips its direction; any other column
				// starts ascending. Example: sorted by column 1 ascending, so this link passes
				// false and the next post sorts descending.
				bool columnAscending = theSortColumn == 1 ? !isAscending : true;
				middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Href, "javascript:SVSetSortColumn('SVFormOperation_" + formidSegmentString + "', 'SVFormSortColumn_" + formidSegmentString + "', 'SVFormSortDirection_" + formidSegmentString + "', " + 1 + " , " + columnAscending.ToString().ToLower() + ");");
				middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Style, "font-weight: bold;color:#0072bc");
				middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.A);
				middleScriptWriter_HTML.Write(rm.GetString("AdminWebPart.Item"));
				middleScriptWriter_HTML.RenderEndTag();
				middleScriptWriter_HTML.Write("&nbsp;&nbsp;");
				// Only the active sort column shows an arrow: up for ascending, down for
				// descending.
				if (theSortColumn == 1)
				{
					if (isAscending)
					{
						middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Src, "/_layouts/images/sortup.gif");
						middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Img);
						middleScriptWriter_HTML.RenderEndTag();
					}
					else
					{
						middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Src, "/_layouts/images/sortdown.gif");
						middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Img);
						middleScriptWriter_HTML.RenderEndTag();
					}
				}
				middleScriptWriter_HTML.RenderEndTag();

				// Optional headers use fixed sort codes, which the comparer receives later: 4 for
				// site, 2 for process time, 3 for due date, 5 for task name and 6 for assignee;
				// the item column is 1.
				if (showSite)
				{
					logger.Info("Show sites is true.");
					middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Style, "vertical-align: bottom;font-size:11px");
					middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Class, "ms-vh2");
					if (overflowBehavior == ZenteVex.View.OverflowBehaviorType.Scrolling)
					{
						middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Style, "position:relative;top:expression(document.getElementById('" + searchRewriteString + "_div').scrollTop-2);z-index:20;background-image:url('/_layouts/images/header_background.zentevex.jpg');background-repeat:repeat-x");
					}
					middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Th);
					columnAscending = theSortColumn == 4 ? !isAscending : true;
					middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Href, "javascript:SVSetSortColumn('SVFormOperation_" + formidSegmentString + "', 'SVFormSortColumn_" + formidSegmentString + "', 'SVFormSortDirection_" + formidSegmentString + "', " + 4 + " , " + columnAscending.ToString().ToLower() + ");");
					middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Style, "font-weight: bold;color:#0072bc");
					middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.A);
					middleScriptWriter_HTML.Write(rm.GetString("AdminWebPart.Site"));
					middleScriptWriter_HTML.RenderEndTag();
					middleScriptWriter_HTML.Write("&nbsp;&nbsp;");
					if (theSortColumn == 4)
					{
						if (isAscending)
						{
							middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Src, "/_layouts/images/sortup.gif");
							middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Img);
							middleScriptWriter_HTML.RenderEndTag();
						}
						else
						{
							middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Src, "/_layouts/images/sortdown.gif");
							middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Img);
							middleScriptWriter_HTML.RenderEndTag();
						}
					}
					middleScriptWriter_HTML.RenderEndTag();
				}
				else
				{
					logger.Info("Show sites is false.");
				}

				if (showProcessTime)
				{
					logger.Info("Show process time is true.");
					middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Style, "vertical-align: bottom;font-size:11px");
					middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Class, "ms-vh2");
					if (overflowBehavior == ZenteVex.View.OverflowBehaviorType.Scrolling)
					{
						middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Style, "position:relative;top:expression(document.getElementById('" + searchRewriteString + "_div').scrollTop-2);z-index:20;background-image:url('/_layouts/images/header_background.zentevex.jpg');background-repeat:repeat-x");
					}
					middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Th);
					columnAscending = theSortColumn == 2 ? !isAscending : true;
					middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Href, "javascript:SVSetSortColumn('SVFormOperation_" + formidSegmentString + "', 'SVFormSortColumn_" + formidSegmentString + "', 'SVFormSortDirection_" + formidSegmentString + "', " + 2 + " , " + columnAscending.ToString().ToLower() + ");");
					middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Style, "font-weight: bold;color:#0072bc");
					middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.A);
					middleScriptWriter_HTML.Write(rm.GetString("AdminWebPart.ProcessTime"));
					middleScriptWriter_HTML.RenderEndTag();
					middleScriptWriter_HTML.Write("&nbsp;&nbsp;");
					if (theSortColumn == 2)
					{
						if (isAscending)
						{
							middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Src, "/_layouts/images/sortup.gif");
							middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Img);
							middleScriptWriter_HTML.RenderEndTag();
						}
						else
						{
							middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Src, "/_layouts/images/sortdown.gif");
							middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Img);
							middleScriptWriter_HTML.RenderEndTag();
						}
					}
					middleScriptWriter_HTML.RenderEndTag();
				}
				else
				{
					logger.Info("Show process time is false.");
				}

				if (showDueDate)
				{
					logger.Info("Show due date is true.");
					middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Style, "vertical-align: bottom;font-size:11px");
					middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Class, "ms-vh2");
					if (overflowBehavior == ZenteVex.View.OverflowBehaviorType.Scrolling)
					{
						middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Style, "position:relative;top:expression(document.getElementById('" + searchRewriteString + "_div').scrollTop-2);z-index:20;background-image:url('/_layouts/images/header_background.zentevex.jpg');background-repeat:repeat-x");
					}
					middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Th);
					columnAscending = theSortColumn == 3 ? !isAscending : true;
					middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Href, "javascript:SVSetSortColumn('SVFormOperation_" + formidSegmentString + "', 'SVFormSortColumn_" + formidSegmentString + "', 'SVFormSortDirection_" + formidSegmentString + "', " + 3 + " , " + columnAscending.ToString().ToLower() + ");");
					middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Style, "font-weight: bold;color:#0072bc");
					middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.A);
					middleScriptWriter_HTML.Write(rm.GetString("AdminWebPart.DueDate"));
					middleScriptWriter_HTML.RenderEndTag();
					middleScriptWriter_HTML.Write("&nbsp;&nbsp;");
					if (theSortColumn == 3)
					{
						if (isAscending)
						{
							middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Src, "/_layouts/images/sortup.gif");
							middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Img);
							middleScriptWriter_HTML.RenderEndTag();
						}
						else
						{
							middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Src, "/_layouts/images/sortdown.gif");
							middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Img);
							middleScriptWriter_HTML.RenderEndTag();
						}
					}
					middleScriptWriter_HTML.RenderEndTag();
				}
				else
				{
					logger.Info("Show due date is false.");
				}

				if (showTaskName)
				{
					logger.Info("Show task name is true.");
					middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Style, "vertical-align: bottom;font-size:11px");
					middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Class, "ms-vh2");
					if (overflowBehavior == ZenteVex.View.OverflowBehaviorType.Scrolling)
					{
						middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Style, "position:relative;top:expression(document.getElementById('" + searchRewriteString + "_div').scrollTop-2);z-index:20;background-image:url('/_layouts/images/header_background.zentevex.jpg');background-repeat:repeat-x");
					}
					middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Th);
					columnAscending = theSortColumn == 5 ? !isAscending : true;
					middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Href, "javascript:SVSetSortColumn('SVFormOperation_" + formidSegmentString + "', 'SVFormSortColumn_" + formidSegmentString + "', 'SVFormSortDirection_" + formidSegmentString + "', " + 5 + " , " + columnAscending.ToString().ToLower() + ");");
					middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Style, "font-weight: bold;color:#0072bc");
					middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.A);
					middleScriptWriter_HTML.Write(rm.GetString("Common.ActivityName"));
					middleScriptWriter_HTML.RenderEndTag();
					middleScriptWriter_HTML.Write("&nbsp;&nbsp;");
					if (theSortColumn == 5)
					{
						if (isAscending)
						{
							middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Src, "/_layouts/images/sortup.gif");
							middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Img);
							middleScriptWriter_HTML.RenderEndTag();
						}
						else
						{
							middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Src, "/_layouts/images/sortdown.gif");
							middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Img);
							middleScriptWriter_HTML.RenderEndTag();
						}
					}
					middleScriptWriter_HTML.RenderEndTag();
				}
				else
				{
					logger.Info("Show task name is false.");
				}

				if (showAssignee)
				{
					logger.Info("Show assignee is true.");
					middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Style, "vertical-align: bottom;font-size:11px");
					middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Class, "ms-vh2");
					if (overflowBehavior == ZenteVex.View.OverflowBehaviorType.Scrolling)
					{
						middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Style, "position:relative;top:expression(document.getElementById('" + searchRewriteString + "_div').scrollTop-2);z-index:20;background-image:url('/_layouts/images/header_background.zentevex.jpg');background-repeat:repeat-x");
					}
					middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Th);
					columnAscending = theSortColumn == 6 ? !isAscending : true;
					middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Href, "javascript:SVSetSortColumn('SVFormOperation_" + formidSegmentString + "', 'SVFormSortColumn_" + formidSegmentString + "', 'SVFormSortDirection_" + formidSegmentString + "', " + 6 + " , " + columnAscending.ToString().ToLower() + ");");
					middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Style, "font-weight: bold;color:#0072bc");
					middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.A);
					middleScriptWriter_HTML.Write(rm.GetString("WorkflowFormatterSPImpl.Assignee"));
					middleScriptWriter_HTML.RenderEndTag();
					middleScriptWriter_HTML.Write("&nbsp;&nbsp;");
					if (theSortColumn == 6)
					{
						if (isAscending)
						{
							middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Src, "/_layouts/images/sortup.gif");
							middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Img);
							middleScriptWriter_HTML.RenderEndTag();
						}
						else
						{
							middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Src, "/_layouts/images/sortdown.gif");
							middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Img);
							middleScriptWriter_HTML.RenderEndTag();
						}
					}
					middleScriptWriter_HTML.RenderEndTag();
				}
				else
				{
					logger.Info("Show assignee is false.");
				}

				// Both arrays stay empty when no columns are configured, so the header loop and
				// each row's extra-cell loop do nothing.
				String[] theColumns = new String[0];
				String[] theColumnIndexes = new String[0];

				logger.Info("About to process columns.");
				if (columns != null && columns.Length > 0)
				{
					// Split on commas, keeping quoted sections together; then each entry is split
					// on '|', taking the first part as the header and the second as the list field
					// name. Example: Owner|Author,Status gives headers Owner and Status with
					// fields Author and Status; parts after a second '|' are ignored.
					theColumns = SVUtility.SplitQuoted(columns, ",", "\"");
					theColumnIndexes = new String[theColumns.Length];
					for (int theColumnIndex = 0; theColumnIndex < theColumns.Length; theColumnIndex++)
					{
						String[] xcomponents = theColumns[theColumnIndex].Split(new Char[] {'|'});
						if (xcomponents.Length > 1)
						{
							theColumns[theColumnIndex] = xcomponents[0];
							theColumnIndexes[theColumnIndex] = xcomponents[1];
						}
						else
						{
							theColumnIndexes[theColumnIndex] = theColumns[theColumnIndex];
						}
					}
				}
				// Each extra column gets sort code 100 plus its position, so the first extra
				// column is 100, the second 101, and the comparer maps the code back through the
				// field-name array.
				for (int theColumnIndex = 0; theColumnIndex < theColumns.Length; theColumnIndex++)
				{
					middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Style, "vertical-align: bottom;font-size:11px");
					middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Class, "ms-vh2");
					if (overflowBehavior == ZenteVex.View.OverflowBehaviorType.Scrolling)
					{
						middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Style, "position:relative;top:expression(document.getElementById('" + searchRewriteString + "_div').scrollTop-2);z-index:20;background-image:url('/_layouts/images/header_background.zentevex.jpg');background-repeat:repeat-x");
					}
					middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Th);
					columnAscending = theSortColumn == 100 + theColumnIndex ? !isAscending : true;
					middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Href, "javascript:SVSetSortColumn('SVFormOperation_" + formidSegmentString + "', 'SVFormSortColumn_" + formidSegmentString + "', 'SVFormSortDirection_" + formidSegmentString + "', " + (100 + theColumnIndex) + " , " + columnAscending.ToString().ToLower() + ");");
					middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Style, "font-weight: bold;color:#0072bc");
					middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.A);
					middleScriptWriter_HTML.Write(theColumns[theColumnIndex]);
					middleScriptWriter_HTML.RenderEndTag();
					middleScriptWriter_HTML.Write("&nbsp;&nbsp;");
					if (theSortColumn == 100 + theColumnIndex)
					{
						if (isAscending)
						{
							middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Src, "/_layouts/images/sortup.gif");
							middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Img);
							middleScriptWriter_HTML.RenderEndTag();
						}
						else
						{
							middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Src, "/_layouts/images/sortdown.gif");
							middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Img);
							middleScriptWriter_HTML.RenderEndTag();
						}
					}
					middleScriptWriter_HTML.RenderEndTag();
				}
				// Closes the header row; the rows below are added to the same table.
				middleScriptWriter_HTML.RenderEndTag();

				logger.Info("Processed the columns.");

				//
				// Emit pager scripts for submission...
				//
				string thePagerMarkup = "";
				string sessionKey = "SVAdminPageState_" + this.ID.ToString();
				int currentPageNumber = 0;

                // The current web supplies the configuration scope, the layouts path, the current
                // user and the site and web IDs for the query filters.
                SPWeb theSite = SPControl.GetContextWeb(Context);
				SVConfigurationContext theConfigurationContext = new SVConfigurationContext(theSite.Url);

				// Trimmed of its leading slash, this path is used only by the DetailView "more
				// items" link, which is therefore relative to the current page.
				string layoutsPath = "_layouts";
				// Strip off the leading forward slash; otherwise, it complicates the URL construction 
				layoutsPath = ZenteVex.SVCore.SVCoreUtility.GetLayoutsPath(theSite.Site.CompatibilityLevel).TrimStart(new Char[] {'/'});

				// The wrapper is disposed when the block ends, so the workflow context obtained
				// here must not be used after it.
				using (ContextWrapper wrapper = SVUtility.GetContextWrapper(theConfigurationContext))
				{
					WF.WFContext context = wrapper.GetContext();
					SPUser theUser = theSite.CurrentUser;

					logger.Info("About to call HasManageListsRights.");
					// Users with Manage Lists rights see every process; everyone else is limited
					// to processes they originated.
					bool manageLists = SVUtility.HasManageListsRights(theUser.LoginName, theSite.Site.ID, theSite.ID);
					logger.Info("Called HasManageListsRights.");
					if (logger.IsDebugEnabled)
					{
						logger.Debug("Manage Lists Rights: {0}", manageLists);
					}

					String currentLoginName = theUser.LoginName;
					if (logger.IsDebugEnabled)
					{
						logger.Debug("Current Login Name: {0}", currentLoginName);
					}

					int currentId = theUser.ID;

					IWorkflowDataSource dataSource = (IWorkflowDataSource)ZenteVex.Core.InstanceFactory.GetInstance().GetClassInstance(typeof(IWorkflowDataSource));

					// The WHERE text starts as null and is built from up to two conditions joined
					// with " and ".
					String theWhere = null;
					// Is this user a search admin?  If not, they get their own processes only...
					if (!manageLists)
					{
						// Single quotes in the login are doubled for the string literal. Example:
						// a login containing O'Neil is written as O''Neil.
						theWhere = "Originator = '" + theUser.LoginName.Replace("'", "''") + "'";
					}

					if (!showAllSites)
					{
						if (theWhere == null)
						{
							theWhere = "";
						}
						if (theWhere.Length > 0)
						{
							theWhere += " and ";
						}
						// Example: a non-manager with ShowAllSites off gets the originator clause,
						// then " and ", then the Context clause with the current web's ID.
						theWhere += "Context = '" + theSite.ID.ToString() + "'";
					}

					// A page number posted from this instance's hidden pager field wins; otherwise
					// the cookie value is used, or 0 when missing or unparseable.
					if (Page.Request["SVAdminPage_" + this.ID.ToString()] != null && Page.Request["SVAdminPage_" + this.ID.ToString()].Length > 0)
					{
						currentPageNumber = Convert.ToInt32(Page.Request["SVAdminPage_" + this.ID.ToString()]);
					}
					else
					{
						currentPageNumber = GetCookie(PROCESSLIST_PAGENUM, currentPageNumber);
					}

					// One query returns the candidate processes across sites, already narrowed by
					// the WHERE text built above.
					System.Data.DataTable theDataTable = WF.WFProcessHelper.QueryAllSites(context, theWhere, true);

					// Per-login cache of webs, lists and items already found invalid; its tables
					// are handed to validation and merged back into the cache afterwards.
					InvalidItemCache theCache = InvalidItemCache.GetInstance(theUser.LoginName);
					Hashtable theWebStatuses = theCache.GetWebs();
					Hashtable theListStatuses = theCache.GetLists();
					Hashtable theReferenceIdStatuses = theCache.GetItems();

					Hashtable manageListsHashtable = null;

					Hashtable theReferenceIdToListItem = new Hashtable();
					Hashtable theWebGuidToHostname = new Hashtable();
					int theBeginItem;
					int theEndItem;
					// Begin and end are 1-based item positions used for the "items x to y" text
					// and as the custom filter's limit; Scrolling covers all rows and DetailView
					// always shows the first page.
					if (overflowBehavior == ZenteVex.View.OverflowBehaviorType.Scrolling)
					{
						theBeginItem = 1;
						theEndItem = theDataTable.Rows.Count;
					}
					else if (overflowBehavior == ZenteVex.View.OverflowBehaviorType.DetailView)
					{
						theBeginItem = 1;
						theEndItem = maxDisplay;
						currentPageNumber = 0;
					}
					else
					{
						// Example: page 2 (zero-based) with 5 per page gives begin 11 and end 15,
						// or fewer when the table is shorter.
						theBeginItem = currentPageNumber * maxDisplay + 1;
						theEndItem = Math.Min(theBeginItem + maxDisplay - 1, theDataTable.Rows.Count);
					}

					// The search is case-insensitive and matches a substring of the process name,
					// the item title or the stored item XML; a row is kept as soon as any one of
					// them matches.
					if (searchIsActive != null && searchIsActive.Length > 0)
					{
						logger.Info("Filter is non-null.");
						if (logger.IsDebugEnabled)
						{
							logger.Debug("Filter: {0}", searchIsActive);
						}
						if (logger.IsDebugEnabled)
						{
							logger.Debug("Before Row Count: {0}", theDataTable.Rows.Count);
						}
						// Lower-casing both sides once here makes IndexOf a case-insensitive
						// substring test.
						String lowercaseSearchIsActive = searchIsActive.ToLower();
						foreach (DataRow theDataRow in theDataTable.Rows)
						{
							if (theDataRow["ProcessName"] is string
							&&  ((string)theDataRow["ProcessName"]).ToLower().IndexOf(lowercaseSearchIsActive) != -1)
							{
								if (logger.IsDebugEnabled)
								{
									logger.Debug("Continuing because process name matches: {0}", theDataRow["ProcessName"]);
								}
								continue;
							}
							if (theDataRow["TaskItemTitle"] is string
							&&  ((string)theDataRow["TaskItemTitle"]).ToLower().IndexOf(lowercaseSearchIsActive) != -1)
							{
								if (logger.IsDebugEnabled)
								{
									logger.Debug("Continuing because title matches: {0}", theDataRow["TaskItemTitle"]);
								}
								continue;
							}
							if (theDataRow["ItemXml"] is string
							&&  ((string)theDataRow["ItemXml"]).ToLower().IndexOf(lowercaseSearchIsActive) != -1)
							{
								if (logger.IsDebugEnabled)
								{
									logger.Debug("Continuing because XML matches: {0}", theDataRow["ItemXml"]);
								}
								continue;
							}
							// Rows matching none of the three fields are deleted.
							theDataRow.Delete();
						}
						// Commits the deletions so the row count and later loops see only the
						// matching rows.
						theDataTable.AcceptChanges();
						if (logger.IsDebugEnabled)
						{
							logger.Debug("After Row Count: {0}", theDataTable.Rows.Count);
						}
					}

					Hashtable theReferenceIdToListItems = new Hashtable();

					//
					// Filter out the process entries that are not valid list item references.
					//
					ArrayList theAdminEntryList = new ArrayList();

					// Runs with elevated privileges so permission checks, validation and sorting
					// can read items the current user may not open; the outer locals are assigned
					// from inside the delegate.
					SVCoreUtility.RunWithElevatedPrivileges(
						delegate
						{
							// Produces a table keyed by site ID text followed by web ID text,
							// whose boolean value says whether the user may manage lists there;
							// the row loop reads it for each process.
							manageListsHashtable = SVUtility.GetPermissionFilteredRows(theDataTable, currentLoginName, theSite.Site.ID.ToString(), theSite.ID.ToString(), manageLists);

							if (validateSharePointItems)
							{
								// int.MaxValue places no cap on how many rows are validated;
								// resolved list items are stored by reference ID for the row loop.
								SVUtility.GetValidDataRows(theDataTable, theWebStatuses, theListStatuses, theReferenceIdStatuses, int.MaxValue, theReferenceIdToListItem);
							}

							if (filter != null && filter.Length > 0)
							{
								// The custom filter receives the current end position as its
								// limit.
								SVUtility.GetFilteredDataRows(context, theDataTable, filter, theUser, theEndItem);
							}

							for (int theRowIndex = 0; theRowIndex < theDataTable.Rows.Count; theRowIndex++)
							{
								theAdminEntryList.Add(theDataTable.Rows[theRowIndex]);
							}

							// With a non-zero code the rows are sorted by the comparer, which
							// receives the sort code, the extra field names and the
							// assignment-view flag; code 0 keeps the query order.
							if (theSortColumn != 0)
							{
								SortDirectionType theSortDirection = isAscending ? SortDirectionType.Ascending : SortDirectionType.Descending;
								AdminListComparer theComparer = new AdminListComparer(context, theSortColumn, theSortDirection, theColumnIndexes, theReferenceIdToListItems, theSite, UseAssignmentView2);

								theAdminEntryList.Sort(theComparer);
							}
						});

					// Pulls the begin position back into range when it lies past the filtered
					// list. Example: 12 rows at 5 per page with begin 16 gives 12 minus 2, so 10;
					// with 10 rows the result equals the count, so it becomes 10 minus 5 plus 1,
					// giving 6.
					if (theBeginItem >= theAdminEntryList.Count)
					{
						theBeginItem = theAdminEntryList.Count - theAdminEntryList.Count % maxDisplay;
						if (theBeginItem == theAdminEntryList.Count)
						{
							theBeginItem = theAdminEntryList.Count - maxDisplay + 1;
						}
					}

					// Recomputed against the filtered, sorted list, which can be shorter than the
					// raw query result.
					theEndItem = Math.Min(theBeginItem + maxDisplay - 1, theAdminEntryList.Count);

					// Invalid webs, lists and items found during validation are merged back so
					// later renders for this login can reuse them.
					theCache.MergeWebs(theWebStatuses);
					theCache.MergeLists(theListStatuses);
					theCache.MergeItems(theReferenceIdStatuses);

					//
					// Emit pager if there are entries.
					//
					if (theAdminEntryList.Count > 0)
					{
						// Stays 1 in Scrolling mode, so no pager is written and the page number is
						// clamped to 0.
						int theNumberOfPages = 0;

						if (overflowBehavior == ZenteVex.View.OverflowBehaviorType.Scrolling)
						{
							theNumberOfPages = 1;
						}
						else
						{
							// Ceiling division. Example: 12 rows at 5 per page gives 16 / 5, which
							// is 3 pages.
							theNumberOfPages = (theAdminEntryList.Count + maxDisplay - 1) / maxDisplay;
						}

						//
						// If the current page number has come back as too large, reset it...
						//
						if (currentPageNumber >= theNumberOfPages)
						{
							// A stored page beyond the list, for example after a search shrank it,
							// becomes the last page; never below 0.
							currentPageNumber = Math.Max(0, theNumberOfPages - 1);
						}

						if (theNumberOfPages > 1)
						{
							if (overflowBehavior == ZenteVex.View.OverflowBehaviorType.AllPages)
							{
								//
								// Row limiting logic
								//
								int theMaxPagesInRow = 25;

								// The page links are wrapped in rows of at most 25. Example: 30
								// pages produce a first row of links 1 to 25 closed inside the
								// loop and a second row of 26 to 30 closed after it.
								StringWriter thePagerWriter = new StringWriter();
								thePagerWriter.Write("<table width=\"100%\"><tr><td align=\"center\">");
								thePagerWriter.Write("<table>");
								bool rowIsDirty = true;
								for (int pageNum = 0; pageNum < theNumberOfPages; pageNum++)
								{
									if (pageNum % theMaxPagesInRow == 0)
									{
										thePagerWriter.Write("<tr><td class=\"ms-vb\" align=\"center\">");
										rowIsDirty = false;
									}
									if (pageNum != currentPageNumber)
									{
										// Other pages become links that call SVAdminPageSubmit
										// with the zero-based page, the part ID and the hidden
										// field name; the current page is shown in bold; labels
										// are page plus one.
										thePagerWriter.Write("<a href=\"javascript:SVAdminPageSubmit(" + pageNum + ", '" + this.ID.ToString() + "', 'SVAdminPage_" + this.ID.ToString() + "');\">");
									}
									else
									{
										thePagerWriter.Write("<b>");
									}
									thePagerWriter.Write(pageNum + 1);
									if (pageNum != currentPageNumber)
									{
										thePagerWriter.Write("</a>");
									}
									else
									{
										thePagerWriter.Write("</b>");
									}
									thePagerWriter.Write("&nbsp;&nbsp;");
									if (pageNum % theMaxPagesInRow == theMaxPagesInRow - 1)
									{
										thePagerWriter.Write("</td></tr>");
										rowIsDirty = true;
									}
								}
								// A row still open after the last link is closed here; rowIsDirty
								// is true whenever no row is open.
								if (rowIsDirty == false)
								{
									thePagerWriter.Write("</td></tr>");
								}
								thePagerWriter.Write("</table>");
								thePagerWriter.WriteLine("</td></tr></table>");
								// The hidden field carries the current page, and the posted value
								// is read back at the top of the next render.
								thePagerWriter.WriteLine("<input type=\"hidden\" name=\"SVAdminPage_" + this.ID.ToString() + "\" id=\"SVAdminPage_" + this.ID.ToString() + "\" value=\"" + currentPageNumber + "\">");
								thePagerMarkup = thePagerWriter.ToString();
							}
							else if (overflowBehavior == ZenteVex.View.OverflowBehaviorType.PreviousAndNext)
							{
								//
								// Emit navigation for forward and back.
								//
								StringWriter thePagerWriter = new StringWriter();
								thePagerWriter.Write("<table width=\"100%\">");
								thePagerWriter.Write("<tr>");
								thePagerWriter.Write("<td align=\"right\">");
								thePagerWriter.Write("<table>");
								thePagerWriter.Write("<tr>");
								thePagerWriter.Write("<td>");
								// Shows the 1-based range computed above, for example items 6 to
								// 10.
								thePagerWriter.Write(String.Format(rm.GetString("WebPart.CurrentItems"), theBeginItem, theEndItem));
								thePagerWriter.Write("</td>");
								// Previous links appear only after the first page and next links
								// only before the last page.
								if (currentPageNumber > 0)
								{
									thePagerWriter.Write("<td>");
									thePagerWriter.Write("<a href=\"javascript:SVAdminPageSubmit(" + ((currentPageNumber - 1).ToString()) + ", '" + this.ID.ToString() + "', 'SVAdminPage_" + this.ID.ToString() + "');\">");
									thePagerWriter.Write("<img border=\"0\" src=\"/_layouts/images/prev.gif\">");
									thePagerWriter.Write("</a>");
									thePagerWriter.Write("</td>");
									thePagerWriter.Write("<td>");
									thePagerWriter.Write("<a href=\"javascript:SVAdminPageSubmit(" + ((currentPageNumber - 1).ToString()) + ", '" + this.ID.ToString() + "', 'SVAdminPage_" + this.ID.ToString() + "');\">");
									thePagerWriter.Write(rm.GetString("WebPart.Previous"));
									thePagerWriter.Write("</a>");
									thePagerWriter.Write("</td>");
									thePagerWriter.Write("<td>");
									thePagerWriter.Write("&nbsp;");
									thePagerWriter.Write("</td>");
								}
								if (currentPageNumber < theNumberOfPages - 1)
								{
									thePagerWriter.Write("<td>");
									thePagerWriter.Write("<a href=\"javascript:SVAdminPageSubmit(" + ((currentPageNumber + 1).ToString()) + ", '" + this.ID.ToString() + "', 'SVAdminPage_" + this.ID.ToString() + "');\">");
									thePagerWriter.Write(rm.GetString("WebPart.Next"));
									thePagerWriter.Write("</a>");
									thePagerWriter.Write("</td>");
									thePagerWriter.Write("<td>");
									thePagerWriter.Write("<a href=\"javascript:SVAdminPageSubmit(" + ((currentPageNumber + 1).ToString()) + ", '" + this.ID.ToString() + "', 'SVAdminPage_" + this.ID.ToString() + "');\">");
									thePagerWriter.Write("<img border=\"0\" src=\"/_layouts/images/next.gif\">");
									thePagerWriter.Write("</a>");
									thePagerWriter.Write("</td>");
									thePagerWriter.Write("<td>");
									thePagerWriter.Write("&nbsp;");
									thePagerWriter.Write("</td>");
								}
								thePagerWriter.Write("</tr>");
								thePagerWriter.Write("</table>");
								thePagerWriter.WriteLine("</td></tr></table>");
								thePagerWriter.WriteLine("<input type=\"hidden\" name=\"SVAdminPage_" + this.ID.ToString() + "\" id=\"SVAdminPage_" + this.ID.ToString() + "\" value=\"" + currentPageNumber + "\">");
								thePagerMarkup = thePagerWriter.ToString();
							}
							else if (overflowBehavior == ZenteVex.View.OverflowBehaviorType.DetailView)
							{
								// DetailView writes no pager, only a link to the admin page built
								// on the relative layouts path.
								thePagerMarkup = "<div align=\"right\"><a href=\"" + layoutsPath + "/admin.zentevex.aspx\">" + rm.GetString("Common.MoreItems") + "</a></div>";
							}
						}

						// A fresh GUID with underscores instead of hyphens, combined with the row
						// index, gives element IDs and client script keys that are unique to this
						// render.
						string idSegment = Guid.NewGuid().ToString().Replace("-", "_");

						IConfigurationFactory factory = (IConfigurationFactory) InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
						IConfiguration config = factory.GetConfiguration(theConfigurationContext);

						//
						// Warn if it expires in seven days.  Of course, day units are the default...
						//
						int theHoursBeforeAssignmentExpires = 7;
						// The warning threshold defaults to 7; any unit other than "hours"
						// (case-insensitive) counts as days and is multiplied by 24. Example: 7
						// days becomes 168 hours, while 12 hours stays 12.
						if (config.GetValue("ColorWarningThreshold") != null && config.GetValue("ColorWarningThreshold").Length > 0)
						{
							theHoursBeforeAssignmentExpires = Convert.ToInt32(config.GetValue("ColorWarningThreshold"));
						}
						string theHoursBeforeAssignmentExpiresUnits = config.GetValue("ColorWarningThresholdUnits", "days");
						if (String.Compare("hours", theHoursBeforeAssignmentExpiresUnits, true) != 0)
						{
							theHoursBeforeAssignmentExpires *= 24;
						}

						// Always true here, because this code runs only when the list has at least
						// one row.
						if (theNumberOfPages > 0)
						{
							Hashtable badCols = new Hashtable(); 

							int maxDisplayTouse;
							// In Scrolling mode every row is shown; otherwise one page's worth.
							if (overflowBehavior == ZenteVex.View.OverflowBehaviorType.Scrolling)
							{
								maxDisplayTouse = theAdminEntryList.Count;
							}
							else
							{
								maxDisplayTouse = maxDisplay;
							}

							logger.Info("About to enter item processing loop.");
							if (logger.IsDebugEnabled)
							{
								logger.Debug("Max Display: {0}", maxDisplayTouse);
							}

							// Caches the user collection for assignee names, keyed by the current
							// web, so the scrolling loop loads it once.
							Hashtable sites = new Hashtable();
							
							// Scrolling mode renders every row from the query rows themselves,
							// with no batched process query and no client registration call per
							// row.
							if (overflowBehavior == ZenteVex.View.OverflowBehaviorType.Scrolling)
							{
								if (logger.IsDebugEnabled)
								{
									logger.Debug(ZenteVex.Core.LogUtility.GetString(theAdminEntryList));
								}

								// Taken once, so every row's due and elapsed time is measured
								// against the same instant.
								DateTime startTime1 = DateTime.Now;
								for (int rowIndex = 0; rowIndex < theAdminEntryList.Count; rowIndex++)
								{
									// Reset for every row, so the lookup delegate is created anew
									// and captures that row's reference ID, site and web IDs.
									SPSecurity.CodeToRunElevated theElevatedCode = null;
								{
								if (timer_logger.IsDebugEnabled)
								{
									SVTimerManager.Start(MethodBase.GetCurrentMethod().DeclaringType.ToString() + "." + MethodBase.GetCurrentMethod().Name + "-A");
								}

									String theIdSegment = idSegment + "_" + rowIndex.ToString();
									String theReferenceId = (String)((DataRow)theAdminEntryList[rowIndex])["ReferenceId"];
									String theSContextPath = (String)((DataRow)theAdminEntryList[rowIndex])["ContextPath"];
									String theSiteIdString = (String)((DataRow)theAdminEntryList[rowIndex])["Context2"];
									String theWebIdString = (String)((DataRow)theAdminEntryList[rowIndex])["Context"];
									String thePreferredSiteString = GetPreferredHostname(theSiteIdString, theWebIdString, theWebGuidToHostname);
									// The list GUID is the first 36 characters of the reference
									// ID, the length of a GUID in text form.
									String theListGuid = theReferenceId.Substring(0, 36);
									String theSListItemTitle = "";
									String theHyperlink = null;

									// Uses the item resolved during validation; if it is missing,
									// the item is fetched with elevated rights, and any failure is
									// logged and leaves it null.
									SPListItem theListItem = (SPListItem)theReferenceIdToListItem[theReferenceId];
									if (theListItem == null)
									{
										if (theElevatedCode == null)
										{
										theElevatedCode = delegate
											{
												try
												{
													using (ZenteVex.SVCore.SiteWebPair theSiteWebpair = ZenteVex.SVCore.SVCoreUtility.GetSiteWebPair(new Guid(theSiteIdString), new Guid(theWebIdString)))
													{
														SPSite theSite1 = theSiteWebpair.Site;
														SPWeb theWeb1 = theSiteWebpair.Web;
														theListItem = SVUtility.GetListItem(theReferenceId, theWeb1);
													}
												}
												catch (Exception e)
												{
													logger.Warn("Exception thrown (continuing): {0}", e.ToString());
													theListItem = null;
												}
											};
										}
										SVCoreUtility.RunWithElevatedPrivileges(theElevatedCode);
										}

									// A row whose list item cannot be resolved is skipped entirely
									// in this mode, so no table row is written for it.
									if (theListItem != null)
									{
										if (theListItem != null)
										{
											// For files the title is the file name, prefixed with
											// each enclosing folder's name for as long as the
											// folder reports a containing document library; other
											// items use their Title.
											if (theListItem.File != null)
											{
												theSListItemTitle = theListItem.File.Name;
												SPFolder theFolder = theListItem.File.ParentFolder;
												while (theFolder != null && theFolder.ContainingDocumentLibrary != Guid.Empty)
												{
													theSListItemTitle = theFolder.Name + "/" + theSListItemTitle;
													theFolder = theFolder.ParentFolder;
												}
											}
											else
											{
												theSListItemTitle = theListItem.Title;
											}

											// Forms lists link to the form viewer page with the
											// reference ID, document library files link to the
											// file, and other items link to the list's display
											// form with the item ID taken from the reference ID
											// after its first 37 characters.
											if ((int)theListItem.ParentList.BaseTemplate == SVConstants.SPLISTTYPE_FORMS)
											{
												theHyperlink = thePreferredSiteString + SVUtility.StripTrailingSlash(theListItem.ParentList.ParentWeb.ServerRelativeUrl) + "/_layouts/fr.sv.aspx?rid=" + theReferenceId;
											}
											else
											{
												SPFile theFile = theListItem.File;
												if (theFile != null && theFile.Exists && theFile.InDocumentLibrary)
												{
													theHyperlink = thePreferredSiteString + theFile.ServerRelativeUrl;
												}
												else
												{
													theHyperlink = thePreferredSiteString + theListItem.ParentList.ParentWeb.ServerRelativeUrl + SVUtility.GetDisplayForm(theListItem.ParentList) + "?ID=" + theReferenceId.Substring(37);
												}
											}
										}

										// Due minus now: a negative span means overdue, and a span
										// shorter than the threshold means nearing due.
										DateTime theCurrentTime_pre = startTime1;
										DateTime theCurrentTime = (DateTime)((DataRow)theAdminEntryList[rowIndex])["DueDate"];
										TimeSpan theTimeSpan = theCurrentTime.Subtract(theCurrentTime_pre);

										//
										// Temporarily switch to the process's context...
										//
										String currentContext = context.getContainer();
										// The context is switched to the process's own web for the
										// assignment query and then restored, so later queries run
										// against the original container.
										context.setContainer((String)((DataRow)theAdminEntryList[rowIndex])["Context"]);
										context.SetUseAssignmentView2(UseAssignmentView2);

										DataTable theAssignments = ZenteVex.WorkFlow.WFAssignmentHelper.queryByProcessId(context, (Int64)((DataRow)theAdminEntryList[rowIndex])["ProcessId"], true, true);
										context.setContainer(currentContext);

										// After the scan this holds the first ReAssigned status if
										// there is one, otherwise the last assignment's status, or
										// 0 when the process has no assignments.
										theAssignmentStatus = 0;

										for (int theJ = 0; theJ < theAssignments.Rows.Count; theJ++)
										{
											DataRow theAssignmentRow = theAssignments.Rows[theJ];

											theAssignmentStatus = (Int32)theAssignmentRow["AssignmentStatusCode"];

											if (theAssignmentStatus.Equals((Int32)WF.WFAssignmentState.ReAssigned))
											{
												break;
											}
										}

										// Style priority is blocked, then overdue, then warn, then
										// normal, with each class name configurable. Example: due
										// in 100 hours with a 168-hour threshold gives the warn
										// class.
										String theProcessTimeStyle = config.GetValue("ProcessStyleNormal", "sv-task-list-normal");
										if (showColorWarnings)
										{
											if (theAssignmentStatus.Equals((Int32)WF.WFAssignmentState.ReAssigned))
											{
												theProcessTimeStyle = config.GetValue("AssignmentStyleBlocked", "sv-task-list-blocked");
											}
											else if (theTimeSpan.TotalMilliseconds < 0)
											{
												theProcessTimeStyle = config.GetValue("ProcessStyleOverdue", "sv-task-list-overdue");
											}
											else if (theTimeSpan.TotalHours < theHoursBeforeAssignmentExpires)
											{
												theProcessTimeStyle = config.GetValue("ProcessStyleWarn", "sv-task-list-warn");
											}
										}
										middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Class, theProcessTimeStyle);
										middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Tr);

										middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Style, "padding-left:0px");
										// Mouse handlers use the row's ID segment to find the row
										// table and its menu image, whose IDs are built from the
										// same segment.
										middleScriptWriter_HTML.AddAttribute("onmouseover", "javascript:SVOnMouseOver(this, '" + theIdSegment + "');");
										middleScriptWriter_HTML.AddAttribute("onmouseout", "javascript:SVOnMouseOut(this, '" + theIdSegment + "');");
										middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Td);
										middleScriptWriter_HTML.AddAttribute("ReferenceId", theReferenceId);
										middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Id, theIdSegment + "_table");
										middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
										middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "0");
										middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Width, "100%");
										middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Border, "0");
										// The mouse-down handler receives the reference ID, the
										// row segment and the script-encoded URL of the item's web
										// to build the admin menu.
										middleScriptWriter_HTML.AddAttribute("onmousedown", "javascript:SVOnMouseDownBuildAdminMenu(this, event, '" + theReferenceId + "', '" + theIdSegment + "', '" + SPEncode.ScriptEncode(theListItem.ParentList.ParentWeb.Url) + "');");
										middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Table);
										middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Tr);

										middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Td);
										middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Target, "_blank");
										middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Href, theHyperlink);
										middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.A);
										middleScriptWriter_HTML.Write(HttpUtility.HtmlEncode(theSListItemTitle));
										middleScriptWriter_HTML.RenderEndTag();
										middleScriptWriter_HTML.RenderEndTag();

										middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Align, "right");
										middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Td);
										middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Id, theIdSegment + "_img");
										middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Src, "/_layouts/images/blank.gif");
										middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Width, "13");
										middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Img);
										middleScriptWriter_HTML.RenderEndTag();
										middleScriptWriter_HTML.RenderEndTag();

										middleScriptWriter_HTML.RenderEndTag();
										middleScriptWriter_HTML.RenderEndTag();
										middleScriptWriter_HTML.RenderEndTag();

										// Optional cells are written in the same order as their
										// headers, so cells line up with columns.
										if (showSite)
										{
											middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Style, "padding-left:0px");
											middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Td);
											middleScriptWriter_HTML.Write(theSContextPath);
											middleScriptWriter_HTML.RenderEndTag();
										}
										if (showProcessTime)
										{
											middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Style, "padding-left:0px");
											middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Td);
											// Elapsed time is the captured now minus the localized
											// creation date.
											DateTime theStartTime = theConfigurationContext.svDT.GetLocalizedTime((DateTime)((DataRow)theAdminEntryList[rowIndex])["CreationDate"]);
											TimeSpan theDurationTimeSpan = theCurrentTime_pre.Subtract(theStartTime);
											String theStringSpan;
											// The format without days is used when the span has
											// fewer than whole days. Example: 1 day 3 hours 5
											// minutes 9 seconds uses the with-days format with 1,
											// 3, "05" and "09".
											if (theDurationTimeSpan.Days == 0)
											{
												theStringSpan = rm.GetString("WebPart.TimeSpanFormatWithoutDays");
												theStringSpan = String.Format(theStringSpan, theDurationTimeSpan.Hours, theDurationTimeSpan.Minutes.ToString("00"), theDurationTimeSpan.Seconds.ToString("00"));
											}
											else
											{
												theStringSpan = rm.GetString("WebPart.TimeSpanFormatWithDays");
												theStringSpan = String.Format(theStringSpan, theDurationTimeSpan.Days, theDurationTimeSpan.Hours, theDurationTimeSpan.Minutes.ToString("00"), theDurationTimeSpan.Seconds.ToString("00"));
											}
											middleScriptWriter_HTML.Write(theStringSpan);
											middleScriptWriter_HTML.RenderEndTag();
										}
										if (showDueDate)
										{
											middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Style, "padding-left:0px");
											middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Td);
											// The due date is localized with the configured
											// format.
											DateTime theProcessDate = (DateTime)((DataRow)theAdminEntryList[rowIndex])["DueDate"];
											String theProcessDateString = theConfigurationContext.svDT.GetLocalizedTime(theProcessDate, dueDateFormat);
											middleScriptWriter_HTML.Write(theProcessDateString);
											middleScriptWriter_HTML.RenderEndTag();
										}
										if (showTaskName)
										{
											middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Style, "padding-left:0px");
											middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Td);

											// Activity names of the assignments, one per line.
											for (int theAssignmentIndex = 0; theAssignmentIndex < theAssignments.Rows.Count; theAssignmentIndex++)
											{
												DataRow theRow = theAssignments.Rows[theAssignmentIndex];
												middleScriptWriter_HTML.Write((String)theRow["ActivityName"]);
												middleScriptWriter_HTML.Write("<br>");
											}

											middleScriptWriter_HTML.RenderEndTag();
										}
										if (showAssignee)
										{
											// The first row loads the collection, and later rows
											// reuse it from the table.
											SVUserCollection theUserCollection = (SVUserCollection)sites[theSite];
											if (theUserCollection == null)
											{
												theUserCollection = SVUtility.GetUserCollection(theSite);
												sites[theSite] = theUserCollection;
											}

											middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Style, "padding-left:0px");
											middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Td);

											for (int theAssignmentIndex = 0; theAssignmentIndex < theAssignments.Rows.Count; theAssignmentIndex++)
											{
												DataRow theRow = theAssignments.Rows[theAssignmentIndex];
												// An empty actor whose note starts with "Error:"
												// shows "Error" with the note as an encoded tooltip;
												// an empty actor with any other note shows nothing;
												// otherwise the display name is shown when the user
												// is found, or the raw actor text when not.
												string theAssignee = (String)theRow["AssignmentActor"];
												string theValue = theAssignee;
												if (theValue.Length.Equals(0))
												{
													string theNote = (String)theRow["AssignmentNote"];

													if (theNote.StartsWith("Error:"))
													{
														  theValue = "<span title=\"" + HttpUtility.HtmlEncode(theNote) + "\">Error</span>";
													}
												}
												else
												{
													ISVUser theAssigneeUser = theUserCollection.GetByUserName(theAssignee);
													if (theAssigneeUser != null)
													{
														theValue = theAssigneeUser.Name;
													}
												}
												middleScriptWriter_HTML.Write(theValue);
												middleScriptWriter_HTML.Write("<br>");
											}

											middleScriptWriter_HTML.RenderEndTag();
										}

										// One cell per configured extra column, read from the list
										// item by its field name; every row gets the cell even
										// when the item or field yields nothing.
										foreach (string theColumnIndex in theColumnIndexes)
										{
											String theItemValue = "";
											if (theListItem != null)
											{
												// The failure table is keyed by list ID plus field
												// name, so once a field fails on a list, later rows
												// from that list skip it and show a blank cell.
												string theCacheKey = theListItem.ParentList.ID.ToString() + theColumnIndex;
												if (badCols[theCacheKey] == null)
												{
													try
													{
														Object theFieldValue = theListItem[theColumnIndex];
														if (theFieldValue != null)
														{
															// An unset date field, DateTime.MinValue, is shown
															// blank.
															if (theFieldValue is DateTime && DateTime.MinValue == (DateTime)theFieldValue)
															{
																theItemValue = "";
															}
															else if (theColumnIndex == "Approval Status")
															{
																// A field named "Approval Status" is converted to
																// its moderation status name instead of showing the
																// raw number.
																theItemValue = ((SPModerationStatusType)Convert.ToInt32(theFieldValue)).ToString();
															}
															else
															{
																theItemValue = theFieldValue.ToString();
															}
														}
														if (theItemValue == null)
														{
															theItemValue = "";
														}
														else
														{
															// Values pass through StripId and are HTML-encoded
															// before being written.
															theItemValue = HttpUtility.HtmlEncode(SVUtility.StripId(theItemValue));
														}
													}
													catch (Exception ex)
													{
														logger.Warn("Exception thrown (continuing): {0}", ex.ToString());
														logger.Warn("Setting list as invalid.");
														// The read failure is recorded for this list and
														// field; the cell is left blank.
														badCols[theCacheKey] = 1;
														theItemValue = "";
													}
												}
											}
											// Empty values become a non-breaking space so the cell
											// still renders.
											if (theItemValue == null || theItemValue.Length == 0)
											{
												theItemValue = "&nbsp;";
											}
											middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Style, "padding-left:0px");
											middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Td);
											middleScriptWriter_HTML.Write(theItemValue);
											middleScriptWriter_HTML.RenderEndTag();
										}

										middleScriptWriter_HTML.RenderEndTag();

										if (timer_logger.IsDebugEnabled)
										{
											SVTimerManager.Stop();
										}
									}
								}
								}
							}
							else
							{
								// Paged modes first collect the process IDs for the current page,
								// query them in one batch, then render each row from the batched
								// result.
								logger.Info("About to query all of the processes.");

								//
								// First, get the IDs.
								//

								ArrayList theBatchedProcessIds = new ArrayList();
								// Stops early on the last, partial page.
								for (int theProcessIndex = 0; theProcessIndex < maxDisplayTouse; theProcessIndex++)
								{
									// Example: page 1 (zero-based) at 5 per page covers list
									// positions 5 to 9.
									int theAdjustedProcessIndex = theProcessIndex + currentPageNumber * maxDisplayTouse;

									if (logger.IsDebugEnabled)
									{
										logger.Debug("Current Index: {0}", theAdjustedProcessIndex);
									}
									if (theAdjustedProcessIndex >= theAdminEntryList.Count)
									{
										logger.Info("Current Index exceeds row count.  Breaking.");
										break;
									}
									theBatchedProcessIds.Add(Convert.ToInt64(((DataRow)theAdminEntryList[theAdjustedProcessIndex])["ProcessId"]));
								}

								//
								// Then, batch them...
								//
								IWorkflowProcessDataRowCollection theDataRows = dataSource.QueryProcesses(context, theSite, theBatchedProcessIds);

								// The batched collection is indexed by position within the page,
								// so it must keep the order of the ID list.
								logger.Info("Queried all of the processes.");

								logger.Info("About to process all rows.");

								for (int theProcessIndex = 0; theProcessIndex < maxDisplayTouse; theProcessIndex++)
								{
									if (logger.IsDebugEnabled)
									{
										logger.Debug("Considering item {0}.", theProcessIndex);
									}
									
								int theAdjustedProcessIndex = theProcessIndex + currentPageNumber * maxDisplayTouse;

								if (logger.IsDebugEnabled)
								{
									logger.Debug("Current Index: {0}", theAdjustedProcessIndex);
								}
								if (theAdjustedProcessIndex >= theAdminEntryList.Count)
								{
									logger.Info("Current Index exceeds row count.  Breaking.");
									break;
								}
								
								if (timer_logger.IsDebugEnabled)
								{
									SVTimerManager.Start(MethodBase.GetCurrentMethod().DeclaringType.ToString() + "." + MethodBase.GetCurrentMethod().Name + "-A");
								}

								DataRow theRow = (DataRow)theAdminEntryList[theAdjustedProcessIndex];

								if (logger.IsDebugEnabled)
								{
									logger.Debug("About to get process with id {0}.", theRow["ProcessId"]);
								}

								// The full process record for this position comes from the batch,
								// while the sorted list row still supplies the site and web keys
								// for permission lookup.
								IWorkflowProcessDataRow theDataRow = theDataRows[theProcessIndex];

								String theIdSegment = idSegment + "_" + theProcessIndex.ToString();
								String theReferenceId = theDataRow.ReferenceId;
								String theUrl = null;
								SPFile theFile = null;
								SPListItem theListItem = null;
								string theSiteGuidString = null;
								string theWebGuidString = null;
								string theListGuidString = null;

								// With elevated rights, opens the process's site and web, records
								// their IDs and the list ID for configuration lookups, resolves
								// the list item and builds its link; any failure is logged and
								// leaves these values null.
								SVCoreUtility.RunWithElevatedPrivileges(
									delegate
									{
									logger.Info("About to instantiate the SharePoint site.");
									try
									{
										using (ZenteVex.SVCore.SiteWebPair theSiteWebpair = ZenteVex.SVCore.SVCoreUtility.GetSiteWebPair(new Guid((string)theDataRow["Context2"]), new Guid((string)theDataRow["Context"])))
										{
											SPSite theSite1 = theSiteWebpair.Site;
											SPWeb theWeb1 = theSiteWebpair.Web;
											logger.Info("Opened SPSite and SPWeb.");

											if (logger.IsDebugEnabled)
											{
												logger.Debug("Reference Id: {0}", theReferenceId);
												logger.Debug("URL: {0}", theSite1.Url);
											}

											// The list GUID is again the first 36 characters of
											// the reference ID.
											String theListGuid = theReferenceId.Substring(0, 36);
											theListGuidString = theListGuid;
											theWebGuidString = theWeb1.ID.ToString();
											theSiteGuidString = theSite1.ID.ToString();

											String thePreferredSiteString = GetPreferredHostname(theSiteGuidString, theWebGuidString, theWebGuidToHostname);

											logger.Info("About to get the list item.");
											// Items resolved during validation are reused;
											// otherwise the item is fetched, and a failure leaves
											// it null.
											theListItem = (SPListItem)theReferenceIdToListItem[theReferenceId];
											if (theListItem == null)
											{
												logger.Info("List item is null and the cache wasn't loaded.");
												try
												{
													theListItem = SVUtility.GetListItem(theReferenceId, theWeb1);
												}
												catch (Exception e)
												{
													logger.Warn("Exception thrown (continuing): {0}", e.ToString());
												}
											}
											logger.Info("Got the list item.");

											if (timer_logger.IsDebugEnabled)
											{
												SVTimerManager.Start(MethodBase.GetCurrentMethod().DeclaringType.ToString() + "." + MethodBase.GetCurrentMethod().Name + "-A1");
											}

											if (theListItem != null)
											{
												logger.Info("List item is non-null.");
												// Link choice matches the scrolling branch: form
												// viewer for forms lists, the file for document
												// library files, otherwise the display form with the
												// item ID.
												if ((int)theListItem.ParentList.BaseTemplate == SVConstants.SPLISTTYPE_FORMS)
												{
													theUrl = thePreferredSiteString + SVUtility.StripTrailingSlash(theListItem.ParentList.ParentWeb.ServerRelativeUrl) + "/_layouts/fr.sv.aspx?rid=" + theReferenceId;
												}
												else
												{
													theFile = theListItem.File;
													if (theFile != null && theFile.Exists && theFile.InDocumentLibrary)
													{
														theUrl = thePreferredSiteString + theFile.ServerRelativeUrl;
													}
													else
													{
														theUrl = thePreferredSiteString + theListItem.ParentList.ParentWeb.ServerRelativeUrl + SVUtility.GetDisplayForm(theListItem.ParentList) + "?ID=" + theReferenceId.Substring(37);
													}
												}
											}

											if (timer_logger.IsDebugEnabled)
											{
												SVTimerManager.Stop();
											}
										}
									}
									catch (Exception e)
									{
										logger.Warn("Exception thrown (continuing): {0}", e.ToString());
									}
									});

								if (timer_logger.IsDebugEnabled)
								{
									SVTimerManager.Stop();
									SVTimerManager.Start(MethodBase.GetCurrentMethod().DeclaringType.ToString() + "." + MethodBase.GetCurrentMethod().Name + "-B");
								}

								// Cancel permission is read from configuration scoped by site, web
								// and list IDs and defaults to true; when the lookup above failed,
								// these IDs are null.
								bool theCancelEnabled = SVUtility.IsAffirmative(config.GetValue("CancelEnabled", "true", theSiteGuidString, theWebGuidString, theListGuidString));

								// Registers the row with client script so its menu has the data it
								// needs: ID segment, site URL with the preferred host, process ID
								// and status, manage rights, whether the current user is the
								// originator, list GUID, item ID and cancel permission.
								beginScriptWriter.Write("SVCreateAdminEntry(\"" + theIdSegment + "\", \"");
								String siteUrl = theSite.Url;
								
								String preferredSiteString = GetPreferredHostname(theSiteGuidString, theWebGuidString, theWebGuidToHostname);
								// The site URL's authority is replaced by the preferred hostname
								// for the process's web.
								siteUrl = SVUtility.ReplaceAuthority(siteUrl, preferredSiteString);
								
									beginScriptWriter.Write(siteUrl);
								ReferenceId theReferenceIdObject = new ReferenceId(theReferenceId);

								// Looks up manage rights by the process's site ID text followed by
								// its web ID text; a missing entry counts as no rights.
								object xx = manageListsHashtable[(string)theRow["Context2"] + (string)theRow["Context"]];
								bool manageListsEnabled = xx != null ? (bool)xx : false;
								// The originator test compares the lower-cased current login with
								// the lower-cased process originator.
								beginScriptWriter.Write("\", " + theDataRow.ProcessId + ", " + theDataRow.ProcessStatusCode + ", 1, \"\", \"\", \"\", " + manageListsEnabled.ToString().ToLower() + ", " + (((string)theUser.LoginName.ToLower()) == (theDataRow.Originator.ToLower())).ToString().ToLower() + ", false, \"" + theReferenceIdObject.GetListGuid() + "\", " + theReferenceIdObject.GetItemId() + ", " + theCancelEnabled.ToString().ToLower() + ");\n");

								// Unlike the scrolling branch, now is read separately for each
								// row.
								DateTime theCurrentTime_pre = DateTime.Now;
								DateTime theCurrentTime = theDataRow.DueDate;
								TimeSpan theTimeSpan = theCurrentTime.Subtract(theCurrentTime_pre);


								// Default class for the row, used unless a warning style below
								// replaces it.
								String theProcessTimeStyle = config.GetValue("ProcessStyleNormal", "sv-task-list-normal");

								// Hack alert!
								bool hackVariable = false;
 
								//
								// Temporarily switch to the process's context...
								//
								String currentContext = context.getContainer();
								// The context is switched to the process's web for the assignment
								// query and then restored.
								context.setContainer(theDataRow.Context);
								context.SetUseAssignmentView2(UseAssignmentView2);

								DataTable theAssignments = ZenteVex.WorkFlow.WFAssignmentHelper.queryByProcessId(context, Convert.ToInt64(theDataRow.ProcessId), true, true);
								context.setContainer(currentContext);

								// Same scan as in the scrolling branch: the first ReAssigned
								// status wins, otherwise the last status, or 0 when there are no
								// assignments.
								theAssignmentStatus = 0;

								for (int theJ = 0; theJ < theAssignments.Rows.Count; theJ++)
								{
									DataRow theAssignmentRow = theAssignments.Rows[theJ];

									theAssignmentStatus = (Int32)theAssignmentRow["AssignmentStatusCode"];

									if (theAssignmentStatus.Equals((Int32)WF.WFAssignmentState.ReAssigned))
									{
										break;
									}
								}

								// Style priority is blocked, then overdue, then warn, then normal;
								// a due date equal to DateTime.MinValue counts as no due date and
								// never triggers overdue or warn.
								if (showColorWarnings)
								{
									if (theAssignmentStatus.Equals((Int32)WF.WFAssignmentState.ReAssigned))
									{
										theProcessTimeStyle = config.GetValue("AssignmentStyleBlocked", "sv-task-list-blocked");
									}
									else if (theCurrentTime != DateTime.MinValue && theTimeSpan.TotalMilliseconds < 0)
									{
										theProcessTimeStyle = config.GetValue("ProcessStyleOverdue", "sv-task-list-overdue");
										hackVariable = true;
									}
									else if (theCurrentTime != DateTime.MinValue && theTimeSpan.TotalHours < theHoursBeforeAssignmentExpires)
									{
										theProcessTimeStyle = config.GetValue("ProcessStyleWarn", "sv-task-list-warn");
									}
								}
								middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Class, theProcessTimeStyle);
								middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Tr);
								middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Class, "ms-vb-title");

								middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Td);
								middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Border, "0");
								middleScriptWriter_HTML.AddAttribute("onmouseover", "javascript:SVOnMouseOver(this, '" + theIdSegment + "')");
								middleScriptWriter_HTML.AddAttribute("onmouseout", "javascript:SVOnMouseOut(this, '" + theIdSegment + "')");
								middleScriptWriter_HTML.AddAttribute("onmousedown", "javascript:SVOnMouseDown(this, event, '" + theIdSegment + "', '" + theIdSegment + "')");
								middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "0");
								middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
								middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Width, "100%");
								middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Id, theIdSegment + "_table");
								middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Table);
								middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Tr);

								middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Class, "ms-vb");
								// Overdue rows draw the title cell's text in white.
								if (hackVariable)
								{
									middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Style, "color:white;padding-left:0px");
								}
								middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Td);

								// Non-file items take their title from the stored MiscInfo display
								// name, falling back to the list's mapped display field by base
								// template; the title stays empty when MiscInfo is empty, and
								// files use their URL.
								String theSListItemTitle = "";
								if (theListItem != null)
								{
									if (theListItem.File == null)
									{
										ListItemInfo theInfo = null;
										string theMiscInfo = theDataRow.MiscInfo;
										if (theMiscInfo != null && theMiscInfo.Length > 0)
										{
											// MiscInfo holds a serialized ListItemInfo; its
											// display name is tried first.
											theInfo= (ListItemInfo)SVUtility.Deserialize(typeof(ListItemInfo), theMiscInfo);
											theSListItemTitle = theInfo.DisplayName;
											if (theSListItemTitle == null || theSListItemTitle.Length == 0)
											{
												ZenteVex.View.IListDisplayNameMap theMap = (ZenteVex.View.IListDisplayNameMap)ZenteVex.Core.InstanceFactory.GetInstance().GetClassInstance(typeof(ZenteVex.View.IListDisplayNameMap));
												string theFieldName = theMap.GetDisplayName((int)theListItem.ParentList.BaseTemplate);
												theSListItemTitle = (String)theListItem[theFieldName];
											}
										}
									}
									else
									{
										// Files show their URL relative to the web instead of the
										// file name.
										theSListItemTitle = theListItem.File.Url;
									}
								}

								// The link URL is encoded as a URL and the title is HTML-encoded;
								// the anchor handlers let client script tell a link click from a
								// row click.
								middleScriptWriter_HTML.Write("<a target=\"_blank\" onmousedown=\"javascript:SVOnAnchorDown();\" onmouseup=\"javascript:SVOnAnchorUp();\" onmouseout=\"javascript:SVOnAnchorOut();\" href=\"" + SPEncode.UrlEncodeAsUrl(theUrl) + "\">" + HttpUtility.HtmlEncode(theSListItemTitle) + "</a>");
								middleScriptWriter_HTML.RenderEndTag();

								middleScriptWriter_HTML.Write("<td align=\"right\">");
								middleScriptWriter_HTML.Write("<img id=\"" + theIdSegment + "_img\" src=\"/_layouts/images/blank.gif\" width=\"13\">");
								middleScriptWriter_HTML.Write("</td>");

								middleScriptWriter_HTML.RenderEndTag();

								middleScriptWriter_HTML.RenderEndTag();
								middleScriptWriter_HTML.RenderEndTag();

								if (showSite)
								{
									middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Style, "padding-left:0px");
									middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Td);
									middleScriptWriter_HTML.Write(theDataRow.ContextPath);
									middleScriptWriter_HTML.RenderEndTag();
								}

								if (showProcessTime)
								{
									middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Style, "padding-left:0px");
									middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Td);
									// Elapsed time is measured from the batched row's creation
									// date as stored, without the localization step the scrolling
									// branch applies.
									TimeSpan theDurationTimeSpan = theCurrentTime_pre.Subtract(theDataRow.CreationDate);
									String theStringSpan;
									if (theDurationTimeSpan.Days == 0)
									{
										theStringSpan = rm.GetString("WebPart.TimeSpanFormatWithoutDays");
										theStringSpan = String.Format(theStringSpan, theDurationTimeSpan.Hours, theDurationTimeSpan.Minutes.ToString("00"), theDurationTimeSpan.Seconds.ToString("00"));
									}
									else
									{
										theStringSpan = rm.GetString("WebPart.TimeSpanFormatWithDays");
										theStringSpan = String.Format(theStringSpan, theDurationTimeSpan.Days, theDurationTimeSpan.Hours, theDurationTimeSpan.Minutes.ToString("00"), theDurationTimeSpan.Seconds.ToString("00"));
									}
									middleScriptWriter_HTML.Write(theStringSpan);
									middleScriptWriter_HTML.RenderEndTag();
								}

								if (showDueDate)
								{
									middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Style, "padding-left:0px");
									middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Td);

									// Uses the three-argument localization call, with an empty
									// second argument and the configured format.
									String theProcessDateString = theConfigurationContext.svDT.GetLocalizedTime(theDataRow.DueDate, "", dueDateFormat);
									middleScriptWriter_HTML.Write(theProcessDateString);
									middleScriptWriter_HTML.RenderEndTag();
								}

								if (showTaskName)
								{
									middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Style, "padding-left:0px");
									middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Td);

									for (int theAssignmentIndex = 0; theAssignmentIndex < theAssignments.Rows.Count; theAssignmentIndex++)
									{
										DataRow theAssignmentRow = theAssignments.Rows[theAssignmentIndex];
										middleScriptWriter_HTML.Write((String)theAssignmentRow["ActivityName"]);
										middleScriptWriter_HTML.Write("<br>");
									}

									middleScriptWriter_HTML.RenderEndTag();
								}
								if (showAssignee)
								{
									// In paged modes the user collection is loaded again for each
									// row.
									SVUserCollection theUserCollection = SVUtility.GetUserCollection(theSite);

									middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Style, "padding-left:0px");
									middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Td);

									for (int theAssignmentIndex = 0; theAssignmentIndex < theAssignments.Rows.Count; theAssignmentIndex++)
									{
										DataRow theAssignmentRow = theAssignments.Rows[theAssignmentIndex];
										string theAssignee = (String)theAssignmentRow["AssignmentActor"];
										string theValue = theAssignee;
										if (theValue.Length.Equals(0))
										{
											string theNote = (String)theAssignmentRow["AssignmentNote"];

											if (theNote.StartsWith("Error:"))
											{
												  theValue = "<span title=\"" + HttpUtility.HtmlEncode(theNote) + "\">Error</span>";
											}
										}
										else
										{
											ISVUser theAssigneeUser = theUserCollection.GetByUserName(theAssignee);
											if (theAssigneeUser != null)
											{
												theValue = theAssigneeUser.Name;
											}
										}
										middleScriptWriter_HTML.Write(theValue);
										middleScriptWriter_HTML.Write("<br>");
									}

									middleScriptWriter_HTML.RenderEndTag();
								}

								// Same extra-column logic as the scrolling branch, sharing the
								// failure table across rows of the page.
								foreach (string theColumnIndex in theColumnIndexes)
								{
									String theItemValue = "";
									if (theListItem != null)
									{
										string theCacheKey = theListItem.ParentList.ID.ToString() + theColumnIndex;
										if (badCols[theCacheKey] == null)
										{
											try
											{
												Object theFieldValue = theListItem[theColumnIndex];
												if (theFieldValue != null)
												{
													if (theFieldValue is DateTime && DateTime.MinValue == (DateTime)theFieldValue)
													{
														theItemValue = "";
													}
													else if (theColumnIndex == "Approval Status")
													{
														theItemValue = ((SPModerationStatusType)Convert.ToInt32(theFieldValue)).ToString();
													}
													else
													{
														theItemValue = theFieldValue.ToString();
													}
												}
												if (theItemValue == null)
												{
													theItemValue = "";
												}
												else
												{
													theItemValue = HttpUtility.HtmlEncode(SVUtility.StripId(theItemValue));
												}
											}
											catch (Exception ex)
											{
												logger.Warn("Exception thrown (continuing): {0}", ex.ToString());
												logger.Warn("Setting list as invalid.");
												badCols[theCacheKey] = 1;
												theItemValue = "";
											}
										}
									}
									if (theItemValue == null || theItemValue.Length == 0)
									{
										theItemValue = "&nbsp;";
									}
									middleScriptWriter_HTML.AddAttribute(HtmlTextWriterAttribute.Style, "padding-left:0px");
									middleScriptWriter_HTML.RenderBeginTag(HtmlTextWriterTag.Td);
									middleScriptWriter_HTML.Write(theItemValue);
									middleScriptWriter_HTML.RenderEndTag();
								}

								middleScriptWriter_HTML.RenderEndTag();

								if (timer_logger.IsDebugEnabled)
								{
									SVTimerManager.Stop();
								}
								}
								logger.Info("Processed all rows.");
							}
						}
					}
				}

				// Closes the table and the wrapping div opened before the header row.
				middleScriptWriter_HTML.RenderEndTag();
				middleScriptWriter_HTML.RenderEndTag();
				middleScriptWriter_HTML.Close();

				beginScriptWriter.WriteLine("</script>");
				beginScriptWriter.Close();

				// The page and search are stored in cookies that expire after 20 minutes, so a
				// later render without posted values shows the same page and search.
				SetCookie(PROCESSLIST_PAGENUM, currentPageNumber.ToString());
				SetCookie(PROCESSLIST_FILTER, searchIsActive);

				//
				// Emit the MOSS footer
				//
				string texpirationNotice = ZenteVex.Core.SVLicenseManager.GetInstance().Results.Message;
				// A non-empty license message is added as its own row after the footer; otherwise
				// nothing is added.
				if (texpirationNotice != null && texpirationNotice.Length > 0)
				{
					texpirationNotice = "<tr><td class=\"sv-expiration-notice\">" + texpirationNotice + "</td></tr>";
				}

				// Hidden fields carry the sort column and direction; the sort links' client script
				// sets them, and the next render reads them back by these names.
				string sortTag = "<input type=\"hidden\" id=\"SVFormOperation_" + formidSegmentString + "\" name=\"SVFormOperation_" + formidSegmentString + "\" value=\"\">";
				sortTag += "<input type=\"hidden\" id=\"SVFormSortColumn_" + formidSegmentString + "\" name=\"SVFormSortColumn_" + formidSegmentString + "\" value=\"" + theSortColumn + "\">";
				sortTag += "<input type=\"hidden\" id=\"SVFormSortDirection_" + formidSegmentString + "\" name=\"SVFormSortDirection_" + formidSegmentString + "\" value=\"" + isAscending.ToString() + "\">";

				// The final markup stacks the list, the pager and the footer with the about link
				// in one table, then the script block and the hidden sort fields after it.
				string theMarkup = "\r\n<table width=\"100%\" border=\"0\">\r\n\t<tr>\r\n\t\t<td>" + middleScriptWriter.ToString() + "\r\n\t\t</td>\r\n\t</tr>\r\n\t<tr>\r\n\t\t<td>" + thePagerMarkup + "\r\n\t\t</td>\r\n\t</tr>\r\n" +
					"\t<tr>\r\n\t\t<td style=\"border-top: #2254b1 1px solid\">\r\n\t\t\t<a href=\"javascript:void(0)\" onclick=\"javascript:SVLaunchAbout();\">\r\n\t\t\t\t<img border=\"0\" src=\"/_layouts/images/zentevex_footer.png\">\r\n\t\t\t</a>\r\n\t\t</td>\r\n\t</tr>" +
					texpirationNotice +
					"\r\n</table>" +
					beginScriptWriter.ToString() +
					sortTag;

				if (logger.IsDebugEnabled)
				{
					logger.Debug("Markup:\r\n" + theMarkup);
				}
				
				output.Write(theMarkup);
				// Elapsed wall-clock time for the whole render, logged through the timer logger.
				timer_logger.Debug("RenderWebPart Time: {0}", DateTime.Now.Subtract(startTime));
			}
			catch (Exception e)
			{
				// Any failure during the render is logged with its full text and thrown again, so
				// the page sees the error.
				logger.Error("Exception thrown: {0}", e.ToString());
				throw e;
			}

			// Stops the outermost timer and logs the collected performance data only when timing
			// was enabled at the start.
			if (timer_logger.IsDebugEnabled)
			{
				SVTimerManager.Stop();
				timer_logger.Debug("Performance Data: {0}", SVTimerManager.GetPerformanceData());
			}

			trace_logger.Exiting();
		}

		/// <summary>
		/// Default 20-minute lifetime for the page and search cookies.
		/// </summary>
		private void SetCookie(string CookieName, string CookieVal)
		{
			TimeSpan ts = new TimeSpan(0, 20, 0);
			SetCookie(CookieName, CookieVal, ts);
		}

		/// <summary>
		/// The value is URL-encoded and expires after the given span; any exception while adding
		/// the cookie is swallowed, so cookie problems never stop the render.
		/// </summary>
		private void SetCookie(string CookieName, string CookieVal, TimeSpan ts)
		{
			try
			{
				HttpCookie myCookie = new HttpCookie(CookieName);

				// Encoded here and decoded by GetCookie, so characters such as spaces or
				// semicolons survive the round trip.
				myCookie.Value = HttpContext.Current.Server.UrlEncode(CookieVal);
				DateTime now = DateTime.Now;
				myCookie.Expires = now.Add(ts);

				// The cookie is added to the current response, so it only reaches the browser if
				// the response has not already been sent.
				HttpContext.Current.Response.Cookies.Add(myCookie);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Returns the URL-decoded cookie value, or an empty string when the cookie is absent or
		/// reading it fails.
		/// </summary>
		private static string GetCookie(string paramName)
		{
			try
			{
				string cookieVal = string.Empty;

				HttpCookie ReqCookie = HttpContext.Current.Request.Cookies[paramName];

				if (ReqCookie != null)
				{
					// The value is stored URL-encoded by SetCookie, so it is decoded after
					// reading.
					cookieVal = ReqCookie.Value.ToString();
					cookieVal = HttpContext.Current.Server.UrlDecode(cookieVal);
				}
				return cookieVal;
			}
			catch
			{
				// Any failure reading the request cookies yields an empty string instead of an
				// exception.
				return string.Empty;
			}
		}

		/// <summary>
		/// Parses the cookie as an integer and returns the default for a missing, empty,
		/// non-numeric or out-of-range value. Example: a stored "3" returns 3, while "abc" returns
		/// the default.
		/// </summary>
		private int GetCookie(string paramName, int theDefault)
		{
			int result = theDefault;
			string theString = GetCookie(paramName);
			if (!String.IsNullOrEmpty(theString))
			{
				try
				{
					// Convert.ToInt32 throws on bad or overflowing text; the empty catch keeps the
					// default in those cases.
					result = Convert.ToInt32(theString);
				}
				catch
				{
				}
			}
			return result;
		}

	}
}

/*
 * Renders the toolbar for the admin page of the current SharePoint web: a description row, then a
 * toolbar table holding a Settings menu with a color toggle, an Actions menu for bulk reassignment
 * and delegations, a spacer, a separator and a View selector listing process views. Rights are
 * looked up once at the start and decide which items appear, and super users are sent to a
 * different delegations page. Each menu is built as a MenuItemDescriptor array inside a
 * MenuDescriptor and turned into markup by the inherited GetMenuMarkup. The color and view query
 * values choose the toggle argument and the selector label. All HTML is built in a local
 * StringWriter and written to output in one call at the end.
 */
using System;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Reflection;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Resources;

using ZenteVex.SVCore;

namespace ZenteVex.SharePoint.Control
{
	[DefaultProperty("Text"), ToolboxData("<{0}:AdminMenuControl runat=server></{0}:AdminMenuControl>")]
	public class AdminMenuControl : ControlCommon
	{
		/// <summary>
		/// Three loggers are named after this class, the second and third with Trace. and Timer.
		/// prefixes; in a static initializer GetCurrentMethod returns the type initializer, so
		/// DeclaringType is this class.
		/// </summary>
		private static ZenteVex.SVCore.SVLogger logger = ZenteVex.SVCore.SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static ZenteVex.SVCore.SVLogger trace_logger = ZenteVex.SVCore.SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static ZenteVex.SVCore.SVLogger timer_logger = ZenteVex.SVCore.SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		/// <summary>
		/// Shared by all instances, it looks up localized strings under the base name
		/// ZenteVex.ZenteVex in this assembly; GetString returns null for an unknown key, and
		/// writing null renders nothing.
		/// </summary>
		private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());
		
		/// <summary>
		/// Kept in ViewState so the value persists across postbacks; the getter turns a missing or
		/// null entry into String.Empty, so callers never get null.
		/// </summary>
		[Bindable(true), Category("Appearance"), DefaultValue(""), Localizable(true)]
		public string Text
		{
			get
			{
				String text = (String)ViewState["Text"];
				return ((text == null) ? String.Empty : text);
			}
			set
			{
				ViewState["Text"] = value;
			}
		}
		
		protected override void RenderContents(HtmlTextWriter output)
		{
			// Paired with Exiting at the end; with no finally block, an exception thrown in
			// between means Exiting is never logged.
			trace_logger.Entering();
			
			Microsoft.SharePoint.SPWeb objWeb = Microsoft.SharePoint.WebControls.SPControl.GetContextWeb(HttpContext.Current);
			// Both rights checks run once, before any markup is written, and their results are
			// used below to choose the Actions and View item lists.
			bool bRunningManageListsRights = ZenteVex.SharePoint.Impl.SVUtility.HasManageListsRights(objWeb.CurrentUser.LoginName, objWeb.Site.ID, objWeb.ID);
			
			bool bRunningBulkReassignmentPermission = ZenteVex.SharePoint.Impl.SVUtility.HasBulkReassignmentPermission(objWeb);

			string strLayoutPath = ZenteVex.SVCore.SVCoreUtility.GetLayoutsPath(objWeb.Site.CompatibilityLevel);

			MenuItemDescriptor[] items;
			MenuDescriptor descriptor;
			string strMarkup;
			
			// Markup goes to a local buffer rather than straight to output, so if anything throws
			// before the final Write, the response gets none of this control's HTML.
			System.IO.StringWriter stringWriter = new System.IO.StringWriter();
			System.Web.UI.HtmlTextWriter myWriter = new System.Web.UI.HtmlTextWriter(stringWriter);
			
			myWriter.AddAttribute(HtmlTextWriterAttribute.Width, "100%");
			myWriter.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "2");
			myWriter.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
			myWriter.AddAttribute(HtmlTextWriterAttribute.Border, "0");
			myWriter.RenderBeginTag(HtmlTextWriterTag.Table);
			
			// Description
			myWriter.RenderBeginTag(HtmlTextWriterTag.Tr);
			myWriter.AddAttribute(HtmlTextWriterAttribute.Valign, "top");
			myWriter.AddAttribute(HtmlTextWriterAttribute.Class, "ms-descriptiontext");
			myWriter.AddAttribute(HtmlTextWriterAttribute.Style, "padding-bottom: 10px");
			myWriter.RenderBeginTag(HtmlTextWriterTag.Td);
			myWriter.Write(rm.GetString("AdminMenuControl.PageDescription"));
			myWriter.RenderEndTag();
			myWriter.RenderEndTag();
			
			myWriter.RenderBeginTag(HtmlTextWriterTag.Tr);
			// This cell stays open until the closing run of end tags; the toolbar table inside it
			// holds all the menu, spacer and separator cells in one row.
			myWriter.RenderBeginTag(HtmlTextWriterTag.Td);
			
			myWriter.AddAttribute(HtmlTextWriterAttribute.Class, "ms-menutoolbar");
			myWriter.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "2");
			myWriter.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
			myWriter.AddAttribute(HtmlTextWriterAttribute.Border, "0");
			myWriter.AddAttribute(HtmlTextWriterAttribute.Width, "100%");
			myWriter.RenderBeginTag(HtmlTextWriterTag.Table);
			myWriter.RenderBeginTag(HtmlTextWriterTag.Tr);
			
			// Settings
			myWriter.RenderBeginTag(HtmlTextWriterTag.Td);
			// The color query value picks the argument: absent, empty or "1" gives
			// SVToggleColor(false), while any other value, such as "0" or "2", gives
			// SVToggleColor(true).
			string strToggleColorAction = "javascript:SVToggleColor(" + (HttpContext.Current.Request["color"] == null || HttpContext.Current.Request["color"].Length == 0 || HttpContext.Current.Request["color"] == "1" ? "false" : "true") + ");";
			items = new MenuItemDescriptor[] {
				new MenuItemDescriptor(null, strToggleColorAction, rm.GetString("AdminMenuControl.ToggleColor"), rm.GetString("AdminMenuControl.ToggleColorDescription"), null, null, null, "100")
			};
			descriptor = new MenuDescriptor(rm.GetString("AdminMenuControl.Settings"), true, false, null, "N", false, null, items);
			strMarkup = GetMenuMarkup(descriptor);
			myWriter.Write(strMarkup);
			myWriter.RenderEndTag();

			// Operations
			myWriter.RenderBeginTag(HtmlTextWriterTag.Td);
			// Navigation URLs are built in two encoding steps: the Source return address is
			// URL-encoded so it stays a single query value, then the whole URL is script-encoded
			// so it can sit inside the single-quoted JavaScript string passed to SVSTSNavigate.
			string strExportListAction = "javascript:SVSTSNavigate('" + Microsoft.SharePoint.Utilities.SPEncode.ScriptEncode(objWeb.Url + "/_layouts/reports.zentevex.aspx?Source=" + Microsoft.SharePoint.Utilities.SPEncode.UrlEncodeAsUrl(objWeb.Url + "/_layouts/admin.zentevex.aspx")) + "');";
			string strExportProcessesAction = "javascript:SVSTSNavigate('" + Microsoft.SharePoint.Utilities.SPEncode.ScriptEncode(objWeb.Url + "/_layouts/export_processes.zentevex.aspx") + "');";
			string strExportAssignmentsAction = "javascript:SVSTSNavigate('" + Microsoft.SharePoint.Utilities.SPEncode.ScriptEncode(objWeb.Url + "/_layouts/export_assignments.zentevex.aspx") + "');";
			string strBulkReassignmentAction = "javascript:SVSTSNavigate('" + Microsoft.SharePoint.Utilities.SPEncode.ScriptEncode(objWeb.Url + "/_layouts/bulk_reassignment.zentevex.aspx?Source=" + Microsoft.SharePoint.Utilities.SPEncode.UrlEncodeAsUrl(objWeb.Url + "/_layouts/admin.zentevex.aspx")) + "');";
			string strDelegationsAction = "";
			// Super users go to delegations.zentevex.aspx and everyone else to
			// delegations_user.zentevex.aspx; both carry the same Source pointing back to
			// admin.zentevex.aspx.
			if (IsSuperUser())
			{
				strDelegationsAction = "javascript:SVSTSNavigate('" + Microsoft.SharePoint.Utilities.SPEncode.ScriptEncode(objWeb.Url + "/_layouts/delegations.zentevex.aspx?Source=" + Microsoft.SharePoint.Utilities.SPEncode.UrlEncodeAsUrl(objWeb.Url + "/_layouts/admin.zentevex.aspx")) + "');";
			}
			else
			{
				strDelegationsAction = "javascript:SVSTSNavigate('" + Microsoft.SharePoint.Utilities.SPEncode.ScriptEncode(objWeb.Url + "/_layouts/delegations_user.zentevex.aspx?Source=" + Microsoft.SharePoint.Utilities.SPEncode.UrlEncodeAsUrl(objWeb.Url + "/_layouts/admin.zentevex.aspx")) + "');";
			}

			// With the bulk reassignment permission, the Actions menu has two items with bulk
			// reassignment first; without it, Delegations is the only item.
			if (bRunningBulkReassignmentPermission) {
				items = new MenuItemDescriptor[] {
					new MenuItemDescriptor(null, strBulkReassignmentAction, rm.GetString("AdminMenuControl.BulkReassignment"), rm.GetString("AdminMenuControl.BulkReassignmentDescription"), null, null, null, "100"),
					new MenuItemDescriptor(null, strDelegationsAction, rm.GetString("AdminMenuControl.Delegations"), rm.GetString("AdminMenuControl.DelegationsDescription"), null, null, null, "100")
				};
			}
			else {
				items = new MenuItemDescriptor[] {
					new MenuItemDescriptor(null, strDelegationsAction, rm.GetString("AdminMenuControl.Delegations"), rm.GetString("AdminMenuControl.DelegationsDescription"), null, null, null, "100")
				};
			}
			
			descriptor = new MenuDescriptor(rm.GetString("AdminMenuControl.Actions"), true, false, null, "N", false, null, items);
			strMarkup = GetMenuMarkup(descriptor);
			myWriter.Write(strMarkup);
			myWriter.RenderEndTag();
			
			// Spacer cell taking 99% of the row width; the 1 by 18 blank image keeps it from
			// collapsing, and the empty ms-separator cell follows it.
			myWriter.AddAttribute(HtmlTextWriterAttribute.Width, "99%");
			myWriter.AddAttribute(HtmlTextWriterAttribute.Class, "ms-toolbar");
			myWriter.AddAttribute(HtmlTextWriterAttribute.Nowrap, "nowrap");
			myWriter.RenderBeginTag(HtmlTextWriterTag.Td);
			myWriter.AddAttribute(HtmlTextWriterAttribute.Src, "/_layouts/images/blank.gif");
			myWriter.AddAttribute(HtmlTextWriterAttribute.Width, "1");
			myWriter.AddAttribute(HtmlTextWriterAttribute.Height, "18");
			myWriter.AddAttribute(HtmlTextWriterAttribute.Alt, "");
			myWriter.RenderBeginTag(HtmlTextWriterTag.Img);
			myWriter.RenderEndTag();
			myWriter.RenderEndTag();
			myWriter.AddAttribute(HtmlTextWriterAttribute.Class, "ms-separator");
			myWriter.RenderBeginTag(HtmlTextWriterTag.Td);
			myWriter.RenderEndTag();
			
			myWriter.AddAttribute(HtmlTextWriterAttribute.Class, "ms-toolbar");
			myWriter.AddAttribute(HtmlTextWriterAttribute.Nowrap, "nowrap");
			myWriter.RenderBeginTag(HtmlTextWriterTag.Td);
			myWriter.AddAttribute(HtmlTextWriterAttribute.Border, "0");
			myWriter.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "0");
			myWriter.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
			myWriter.AddAttribute(HtmlTextWriterAttribute.Style, "margin-right: 4px");
			myWriter.RenderBeginTag(HtmlTextWriterTag.Table);
			myWriter.RenderBeginTag(HtmlTextWriterTag.Tr);
			myWriter.AddAttribute(HtmlTextWriterAttribute.Nowrap, "nowrap");
			myWriter.AddAttribute(HtmlTextWriterAttribute.Class, "ms-listheaderlabel");
			myWriter.RenderBeginTag(HtmlTextWriterTag.Td);
			myWriter.Write(rm.GetString("AdminMenuControl.View"));
			myWriter.Write("&nbsp;");
			myWriter.RenderEndTag();
			
			// A fresh GUID on each render becomes the id of the view selector cell and is also
			// passed to the View MenuDescriptor, so the cell and its menu markup share one id.
			string strMenuId = Guid.NewGuid().ToString();
			myWriter.AddAttribute(HtmlTextWriterAttribute.Nowrap, "nowrap");
			myWriter.AddAttribute(HtmlTextWriterAttribute.Class, "ms-viewselector");
			myWriter.AddAttribute("onmouseover", "this.className='ms-viewselectorhover'");
			myWriter.AddAttribute("onmouseout", "this.className='ms-viewselector'");
			myWriter.AddAttribute("id", strMenuId);
			myWriter.RenderBeginTag(HtmlTextWriterTag.Td);
			
			// Manage-lists rights add a fourth view, Exceptions; the Running, Rejected and All
			// views are offered to everyone.
			if (bRunningManageListsRights)
			{
				items = new MenuItemDescriptor[] {
					new MenuItemDescriptor(null, "javascript:SVSetView('Running');", rm.GetString("AdminMenuControl.Running"), null, null, null, null, "100"),
					new MenuItemDescriptor(null, "javascript:SVSetView('Rejected');", rm.GetString("AdminMenuControl.RejectedOrCancelled"), null, null, null, null, "100"),
					new MenuItemDescriptor(null, "javascript:SVSetView('All');", rm.GetString("AdminMenuControl.AllProcesses"), null, null, null, null, "100"),
					new MenuItemDescriptor(null, "javascript:SVSetView('Exceptions');", rm.GetString("AdminMenuControl.Exceptions"), null, null, null, null, "100")
				};
			}
			else
			{
				items = new MenuItemDescriptor[] {
					new MenuItemDescriptor(null, "javascript:SVSetView('Running');", rm.GetString("AdminMenuControl.Running"), null, null, null, null, "100"),
					new MenuItemDescriptor(null, "javascript:SVSetView('Rejected');", rm.GetString("AdminMenuControl.RejectedOrCancelled"), null, null, null, null, "100"),
					new MenuItemDescriptor(null, "javascript:SVSetView('All');", rm.GetString("AdminMenuControl.AllProcesses"), null, null, null, null, "100")
				};
			}
			
			string strView = rm.GetString("AdminMenuControl.Running");
			// The view query value picks the selector label: Rejected, All and Exceptions map to
			// their own strings, and anything else, including a missing value or Running, keeps
			// the Running label set just above.
			switch (HttpContext.Current.Request["view"])
			{
				case "Rejected":
					strView = rm.GetString("AdminMenuControl.RejectedOrCancelled");
					break;
				case "All":
					strView = rm.GetString("AdminMenuControl.AllProcesses");
					break;
				case "Exceptions":
					strView = rm.GetString("AdminMenuControl.Exceptions");
					break;
				default:
					break;
			}
			
			// Unlike the Settings and Actions menus, this descriptor takes the current view label
			// as its title along with the cell id from above.
			descriptor = new MenuDescriptor(strView, false, true, null, "W", true, strMenuId, items);
			strMarkup = GetMenuMarkup(descriptor);
			myWriter.Write(strMarkup);
			
			// Nine end tags close, in order, the view selector cell, the inner row and table, the
			// toolbar cell around them, the toolbar row and table, the outer cell and row, and
			// finally the outer table.
			myWriter.RenderEndTag();
			myWriter.RenderEndTag();
			myWriter.RenderEndTag();
			myWriter.RenderEndTag();
			myWriter.RenderEndTag();
			myWriter.RenderEndTag();
			myWriter.RenderEndTag();
			myWriter.RenderEndTag();
			myWriter.RenderEndTag();
			
			// StringWriter.ToString still returns the buffered text after Close, so the complete
			// HTML reaches output in a single Write.
			myWriter.Close();
			stringWriter.Close();
			
			output.Write(stringWriter.ToString());
			
			trace_logger.Exiting();
		}
	}
}

/*
 * Renders the toolbar for the bulk reassignment confirmation page: an outer table whose single
 * cell holds a toolbar table with an Operations menu, followed by a wide spacer cell and a
 * separator. The menu offers select all, unselect all and go back, each bound to a fixed client
 * script call, and its markup comes from the inherited GetMenuMarkup. The HTML is assembled in a
 * local StringWriter and written to output in one step at the end, so output stays untouched if
 * rendering throws partway.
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
	[DefaultProperty("Text"), ToolboxData("<{0}:BulkReassignmentConfirmationMenuControl runat=server></{0}:BulkReassignmentConfirmationMenuControl>")]
	public class BulkReassignmentConfirmationMenuControl : ControlCommon
	{
		/// <summary>
		/// Loggers are named after this class, the second and third with Trace. and Timer.
		/// prefixes.
		/// </summary>
		private static ZenteVex.SVCore.SVLogger logger = ZenteVex.SVCore.SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static ZenteVex.SVCore.SVLogger trace_logger = ZenteVex.SVCore.SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static ZenteVex.SVCore.SVLogger timer_logger = ZenteVex.SVCore.SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());
		
		/// <summary>
		/// ViewState-backed so it survives postbacks; a missing or null entry reads back as
		/// String.Empty.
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
			trace_logger.Entering();
			
			Microsoft.SharePoint.SPWeb objWeb = Microsoft.SharePoint.WebControls.SPControl.GetContextWeb(HttpContext.Current);
			bool bRunningManageListsRights = ZenteVex.SharePoint.Impl.SVUtility.HasManageListsRights(objWeb.CurrentUser.LoginName, objWeb.Site.ID, objWeb.ID);
			
			MenuItemDescriptor[] items;
			MenuDescriptor descriptor;
			string strMarkup;
			
			System.IO.StringWriter stringWriter = new System.IO.StringWriter();
			System.Web.UI.HtmlTextWriter myWriter = new System.Web.UI.HtmlTextWriter(stringWriter);
			
			myWriter.AddAttribute(HtmlTextWriterAttribute.Width, "100%");
			myWriter.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "2");
			myWriter.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
			myWriter.AddAttribute(HtmlTextWriterAttribute.Border, "0");
			myWriter.RenderBeginTag(HtmlTextWriterTag.Table);
			myWriter.RenderBeginTag(HtmlTextWriterTag.Tr);

			// Operations
			myWriter.RenderBeginTag(HtmlTextWriterTag.Td);
			
			myWriter.AddAttribute(HtmlTextWriterAttribute.Class, "ms-menutoolbar");
			myWriter.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "2");
			myWriter.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
			myWriter.AddAttribute(HtmlTextWriterAttribute.Border, "0");
			myWriter.AddAttribute(HtmlTextWriterAttribute.Width, "100%");
			myWriter.RenderBeginTag(HtmlTextWriterTag.Table);
			myWriter.RenderBeginTag(HtmlTextWriterTag.Tr);
			
			// Settings
			myWriter.AddAttribute(HtmlTextWriterAttribute.Nowrap, "nowrap");
			myWriter.RenderBeginTag(HtmlTextWriterTag.Td);
			string strSelectAllAction = "javascript:SVSelectAll();";
			string strUnselectAllAction = "javascript:SVUnselectAll();";
			string strGoBackAction = "javascript:GoBack();";
			// Select all and unselect all reuse their label resource as the description; only go
			// back has a separate description resource.
			items = new MenuItemDescriptor[] {
				new MenuItemDescriptor(null, strSelectAllAction, rm.GetString("BulkReassignmentConfirmationControl.SelectAll"), rm.GetString("BulkReassignmentConfirmationControl.SelectAll"), null, null, null, "100"),
				new MenuItemDescriptor(null, strUnselectAllAction, rm.GetString("BulkReassignmentConfirmationControl.UnselectAll"), rm.GetString("BulkReassignmentConfirmationControl.UnselectAll"), null, null, null, "100"),
				new MenuItemDescriptor(null, strGoBackAction, rm.GetString("BulkReassignmentConfirmationControl.GoBack"), rm.GetString("BulkReassignmentConfirmationControl.GoBackDescription"), null, null, null, "100")
			};
			descriptor = new MenuDescriptor(rm.GetString("BulkReassignmentConfirmationControl.Operations"), true, false, null, "N", false, null, items);
			strMarkup = GetMenuMarkup(descriptor);
			myWriter.Write(strMarkup);
			myWriter.RenderEndTag();
			
			// Spacer cell taking 99% of the row width, kept 18 pixels high by the blank image,
			// followed by an empty ms-separator cell.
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
			
			// Five end tags close the toolbar row and table, then the outer cell, row and table,
			// in that order.
			myWriter.RenderEndTag();
			myWriter.RenderEndTag();
			myWriter.RenderEndTag();
			myWriter.RenderEndTag();
			myWriter.RenderEndTag();
			
			myWriter.Close();
			stringWriter.Close();
			
			// The buffered string is written to output only after both writers are closed;
			// StringWriter.ToString still returns its contents after Close.
			output.Write(stringWriter.ToString());
			
			trace_logger.Exiting();
		}
	}
}

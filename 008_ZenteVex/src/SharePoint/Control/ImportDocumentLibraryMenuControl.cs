/*
 * Renders the toolbar for importing into a document library: a description row read from
 * resources, then a toolbar table with an Actions menu whose one Import item calls SVImport(). A
 * wide spacer cell and a separator follow, and the last toolbar cell contains a nested table with
 * an empty row. The item goes through a MenuDescriptor to the inherited GetMenuMarkup, and the
 * returned string is written into the first toolbar cell. All HTML is built in a local
 * StringWriter and sent to output with one Write at the end.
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
	[DefaultProperty("Text"), ToolboxData("<{0}:ImportDocumentLibraryMenuControl runat=server></{0}:ImportDocumentLibraryMenuControl>")]
	public class ImportDocumentLibraryMenuControl : ControlCommon
	{
		private static ZenteVex.SVCore.SVLogger logger = ZenteVex.SVCore.SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static ZenteVex.SVCore.SVLogger trace_logger = ZenteVex.SVCore.SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static ZenteVex.SVCore.SVLogger timer_logger = ZenteVex.SVCore.SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		/// <summary>
		/// The description and menu labels are read from here; an unknown key gives null, which
		/// writes nothing.
		/// </summary>
		private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());
	
		/// <summary>
		/// ViewState-backed so it survives postbacks; the getter never returns null, mapping a
		/// missing entry to String.Empty.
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
			
			// Description
			myWriter.RenderBeginTag(HtmlTextWriterTag.Tr);
			myWriter.AddAttribute(HtmlTextWriterAttribute.Valign, "top");
			myWriter.AddAttribute(HtmlTextWriterAttribute.Class, "ms-descriptiontext");
			myWriter.AddAttribute(HtmlTextWriterAttribute.Style, "padding-bottom: 10px");
			myWriter.RenderBeginTag(HtmlTextWriterTag.Td);
			// The description key is ImportDocumentLibrary.Description, while the menu keys below
			// use the ImportDocumentLibraryMenuControl prefix.
			myWriter.Write(rm.GetString("ImportDocumentLibrary.Description"));
			myWriter.RenderEndTag();
			myWriter.RenderEndTag();
			
			myWriter.RenderBeginTag(HtmlTextWriterTag.Tr);
			// This cell is left open to hold the toolbar table and is closed only by the last
			// group of end tags.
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
			string strImportAction = "javascript:SVImport();";
			items = new MenuItemDescriptor[] {
				new MenuItemDescriptor(null, strImportAction, rm.GetString("ImportDocumentLibraryMenuControl.Import"), rm.GetString("ImportDocumentLibraryMenuControl.ImportDescription"), null, null, null, "100")
			};
			// The descriptor's title is the Actions string, and its item list is just the Import
			// item built above.
			descriptor = new MenuDescriptor(rm.GetString("ImportDocumentLibraryMenuControl.Actions"), true, false, null, "N", false, null, items);
			strMarkup = GetMenuMarkup(descriptor);
			myWriter.Write(strMarkup);
			myWriter.RenderEndTag();
			
			// Spacer cell taking 99% of the row width, kept 18 pixels high by the 1 by 18 blank
			// image, then an empty ms-separator cell.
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
			
			// The last toolbar cell holds a borderless table with a 4px right margin whose single
			// row has no cells; the two end tags right after it close that row and table.
			myWriter.AddAttribute(HtmlTextWriterAttribute.Class, "ms-toolbar");
			myWriter.AddAttribute(HtmlTextWriterAttribute.Nowrap, "nowrap");
			myWriter.RenderBeginTag(HtmlTextWriterTag.Td);
			myWriter.AddAttribute(HtmlTextWriterAttribute.Border, "0");
			myWriter.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "0");
			myWriter.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
			myWriter.AddAttribute(HtmlTextWriterAttribute.Style, "margin-right: 4px");
			myWriter.RenderBeginTag(HtmlTextWriterTag.Table);
			myWriter.RenderBeginTag(HtmlTextWriterTag.Tr);
			myWriter.RenderEndTag();
			myWriter.RenderEndTag();
			
			// These three close the last toolbar cell, the toolbar row and the toolbar table; the
			// next three close the outer cell, row and table.
			myWriter.RenderEndTag();
			myWriter.RenderEndTag();
			myWriter.RenderEndTag();
			
			myWriter.RenderEndTag();
			myWriter.RenderEndTag();
			myWriter.RenderEndTag();

			myWriter.Close();
			stringWriter.Close();
			
			// Output gets the whole buffered string at once, after both writers are closed.
			output.Write(stringWriter.ToString());
			trace_logger.Exiting();
		}
	}
}

/*
 * Renders a toolbar above a document library view in the style of the built-in SharePoint list
 * toolbar. The code resolves the library from the request URL and the context web, then builds
 * four drop-down menus, New, Upload, Actions and Settings, as MenuDescriptor objects. Each menu is
 * turned into markup by GetMenuMarkup from the ControlCommon base class. The result of
 * SVUtility.HasManageListsRights decides whether the New menu appears at all and which items the
 * Upload and Actions menus carry. The table is composed in a separate StringWriter, so a small
 * script block that defines offlineBtnText and offlineBtnImg reaches the output before the table
 * does.
 */
using System;
using System.ComponentModel;
using System.IO;

using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

using System.Resources;
using System.Reflection;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;

using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;

namespace ZenteVex.SharePoint.Control
{
	/// <summary>
	/// These attributes only affect the designer and toolbox: ToolboxData is the tag inserted when
	/// the control is dropped on a page, and DefaultProperty selects Text.
	/// </summary>
	[DefaultProperty("Text"), ToolboxData("<{0}:DocumentLibraryContentsControl runat=server></{0}:DocumentLibraryContentsControl>")]
	public class DocumentLibraryContentsControl : SharePoint.Control.ControlCommon
	{
        /// <summary>
        /// These are static field initializers, so they run in the type initializer, where
        /// GetCurrentMethod().DeclaringType is this class; the logger name is therefore the full
        /// class name.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// The "Trace." and "Timer." prefixes give separately configurable logger names, for
        /// example "Trace.ZenteVex.SharePoint.Control.DocumentLibraryContentsControl".
        /// </summary>
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

		/// <summary>
		/// The value lives in ViewState, so it survives postbacks.
		/// </summary>
		[Bindable(true), Category("Appearance"), DefaultValue(""), Localizable(true)]
		public string Text
		{
			get
			{
				String s = (String)ViewState["Text"];
				// A value that was never set comes back as an empty string rather than null.
				return ((s == null) ? String.Empty : s);
			}
			set
			{
				ViewState["Text"] = value;
			}
		}

		/// <summary>
		/// Called by WebControl.Render between the control's own begin and end tags. Each request
		/// resolves the web, list and view again, and the method keeps no state between calls.
		/// </summary>
		protected override void RenderContents(HtmlTextWriter output)
		{
            // This is paired with trace_logger.Exiting at the end. Because there is no
            // try/finally, an exception thrown along the way skips the exit trace.
            trace_logger.Entering();

            // Menu labels and descriptions are looked up by key from the "ZenteVex.ZenteVex"
            // resources embedded in this assembly, using the current UI culture.
            ResourceManager resourceCore = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

            SPWeb web = SPControl.GetContextWeb(HttpContext.Current);

            // The check is keyed by the current user's login name plus the site and web IDs. The
            // resulting flag is read again when the New, Upload and Actions menus are built.
            bool has_manage_list_right = ZenteVex.SharePoint.Impl.SVUtility.HasManageListsRights(web.CurrentUser.LoginName, web.Site.ID, web.ID);

            string currentUrlFull = HttpContext.Current.Request.Url.ToString();
            // The view is resolved from the full request URL and is used only for the View
            // parameter of the spreadsheet export, so the URL must identify a view.
            SPView view = web.GetViewFromUrl(currentUrlFull);
            // Everything after the last slash becomes currentFileName. For example,
            // ".../Docs/Forms/AllItems.aspx" gives "AllItems.aspx", and any query string in the
            // URL stays attached. With no slash the name stays empty.
            int lastIndex = currentUrlFull.LastIndexOf("/");
            string currentFileName = "";
            string layouts_root_path = "/_layouts";

            // The "/_layouts" default set just above is replaced by the path matching the site's
            // compatibility level, and it is used in every layouts page URL built below.
            layouts_root_path = ZenteVex.SVCore.SVCoreUtility.GetLayoutsPath(web.Site.CompatibilityLevel);

            if (lastIndex != -1)
            {
                currentFileName = currentUrlFull.Substring(lastIndex+1);
            }
            // Element 0 of the result is used both as the key into web.Lists and as the path
            // segment after the web URL in every library URL built below.
            string[] fileInfo = ZenteVex.SharePoint.Impl.SVUtility.ParseDocumentLibraryFileFromFullUrl(HttpContext.Current.Request.Url.ToString(), web.Url);

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Document Library: {0}", fileInfo[0]);
            }

            // The SPListCollection string indexer looks a list up by title and throws if no list
            // matches.
            SPList list = web.Lists[fileInfo[0]];

            // The cast throws InvalidCastException if the list is not a document library. The
            // template URL is then prefixed with web.Url.
            string NewDocumentUrl = ((SPDocumentLibrary) list).DocumentTemplateUrl;
            NewDocumentUrl = web.Url + NewDocumentUrl;

            string UploadInfoPathFormUrl = web.Url + "/" + fileInfo[0];

            // ScriptEncode escapes each URL for use inside a single-quoted JavaScript string. The
            // same script is both the New menu's own click action and its first item.
            String NewDocumentScriptStr = "createNewDocumentWithProgID('" + SPEncode.ScriptEncode(NewDocumentUrl) + "', '" + SPEncode.ScriptEncode(UploadInfoPathFormUrl) + "', 'SharePoint.OpenDocuments', false)";



            // The table is built here rather than in output so that the script block can be
            // written ahead of it at the end of the method.
            StringWriter stringWriter = new StringWriter();
            HtmlTextWriter writer = new HtmlTextWriter(stringWriter);
            // There is an outer full-width table with one cell, and inside it a second table
            // styled ms-menutoolbar whose single row holds one cell per menu. Separator cells sit
            // between the menus.
            writer.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "0");
            writer.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
            writer.AddAttribute(HtmlTextWriterAttribute.Border, "0");
            writer.AddAttribute(HtmlTextWriterAttribute.Width, "100%");
            writer.RenderBeginTag(HtmlTextWriterTag.Table);
            writer.RenderBeginTag(HtmlTextWriterTag.Tr);
            writer.AddAttribute(HtmlTextWriterAttribute.Valign, "top");
            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "ms-menutoolbar");
            writer.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "2");
            writer.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
            writer.AddAttribute(HtmlTextWriterAttribute.Border, "0");
            writer.AddAttribute(HtmlTextWriterAttribute.Width, "100%");
            writer.RenderBeginTag(HtmlTextWriterTag.Table);
            writer.RenderBeginTag(HtmlTextWriterTag.Tr);

            // Only users with the rights flag get the New menu and the separator cell that follows
            // it.
            if (has_manage_list_right)
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Class, "ms-toolbar");
                writer.AddAttribute(HtmlTextWriterAttribute.Nowrap, "nowrap");
                writer.RenderBeginTag(HtmlTextWriterTag.Td);

                // Here the whole folder URL, including the RootFolder and Type=1 parameters, is
                // script-encoded in one piece, and its parameter values are not URL-encoded
                // separately.
                string NewFolderUrl = "javascript:NewItem('" + SPEncode.ScriptEncode(web.ServerRelativeUrl + "/new_folder.zentevex.aspx?RootFolder=" + web.ServerRelativeUrl + "/" + fileInfo[0] + "&Type=1") + "');";
                // The fifth to seventh constructor arguments are null for both items here and are
                // filled in only for some items further down.
                MenuItemDescriptor[] menuItems = new MenuItemDescriptor[] { new MenuItemDescriptor("/_layouts/images/lg_icdoc.gif", NewDocumentScriptStr, resourceCore.GetString("DocumentLibraryContentsControl.NewDocument"), resourceCore.GetString("DocumentLibraryContentsControl.NewDocumentDescription"), null, null, null, "100"),
                                                                         new MenuItemDescriptor("/_layouts/images/MenuNewFolder.gif", NewFolderUrl, resourceCore.GetString("DocumentLibraryContentsControl.NewFolder"), resourceCore.GetString("DocumentLibraryContentsControl.NewFolderDescription"), null, null, null, "100") };
                // The menu carries its title, its default click action and the one-letter string
                // "N"; the other menus pass "U", "C" and "I" in the same position.
                MenuDescriptor menu = new MenuDescriptor(resourceCore.GetString("DocumentLibraryContentsControl.New"), true, false, NewDocumentScriptStr, "N", false, null, menuItems);
                // The base class returns the menu markup as a string, which is written as-is into
                // the current toolbar cell.
                string menuMarkup = this.GetMenuMarkup(menu);
                writer.Write(menuMarkup);
                writer.RenderEndTag();
                writer.AddAttribute(HtmlTextWriterAttribute.Class, "ms-separator");
                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                writer.AddAttribute(HtmlTextWriterAttribute.Src, "/_layouts/images/blank.gif");
                writer.AddAttribute(HtmlTextWriterAttribute.Alt, "");
                writer.RenderBeginTag(HtmlTextWriterTag.Img);
                writer.RenderEndTag();
                writer.RenderEndTag();
            }
            // The Upload cell is rendered for every user, whatever the rights flag.
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "ms-toolbar");
            writer.AddAttribute(HtmlTextWriterAttribute.Nowrap, "nowrap");
            writer.RenderBeginTag(HtmlTextWriterTag.Td);

            // Parameter values are URL-encoded one by one, and the separators are written as
            // "&amp;", the same form the Alert, Column and View scripts use.
            string uploadScriptStr = "window.location = '" + web.ServerRelativeUrl + layouts_root_path + "/upload.zentevex.aspx?List=" + SPEncode.UrlEncode(list.ID.ToString("B")) + "&amp;RootFolder=" + SPEncode.UrlEncode(web.ServerRelativeUrl + "/" + fileInfo[0]) + "&amp;Source=" + SPEncode.UrlEncode(web.Url + "/" + fileInfo[0] + "/Forms/" + currentFileName) + "';";
            // This is the single-upload URL with "&amp;MultipleUpload=1" appended. The list ID is
            // formatted with "B", which gives the GUID in braces, before it is URL-encoded.
            string multipleUploadScriptStr = "window.location = '" + web.ServerRelativeUrl + layouts_root_path + "/upload.zentevex.aspx?List=" + SPEncode.UrlEncode(list.ID.ToString("B")) + "&amp;RootFolder=" + SPEncode.UrlEncode(web.ServerRelativeUrl + "/" + fileInfo[0]) + "&amp;Source=" + SPEncode.UrlEncode(web.Url + "/" + fileInfo[0] + "/Forms/" + currentFileName) + "&amp;MultipleUpload=1';";
            MenuItemDescriptor[] menuItems2;
            // With the rights flag the menu offers single and multiple upload; without it only
            // single upload. The multiple-upload item also passes the script expression
            // "!GetMultipleUploadEnabled()".
            if (has_manage_list_right)
            {
                menuItems2 = new MenuItemDescriptor[] { new MenuItemDescriptor("/_layouts/images/MenuUploadDocument.gif", uploadScriptStr, resourceCore.GetString("DocumentLibraryContentsControl.UploadDocument"), resourceCore.GetString("DocumentLibraryContentsControl.UploadDocumentDescription"), null, null, null, "100"), new MenuItemDescriptor("/_layouts/images/MenuUploadMultiple.gif", multipleUploadScriptStr, resourceCore.GetString("DocumentLibraryContentsControl.UploadMultipleDocuments"), resourceCore.GetString("DocumentLibraryContentsControl.UploadMultipleDocumentsDescription"), "!GetMultipleUploadEnabled()", null, null, "100") };
            }
            else
            {
                menuItems2 = new MenuItemDescriptor[] { new MenuItemDescriptor("/_layouts/images/MenuUploadDocument.gif", uploadScriptStr, resourceCore.GetString("DocumentLibraryContentsControl.UploadDocument"), resourceCore.GetString("DocumentLibraryContentsControl.UploadDocumentDescription"), null, null, null, "100") };
            }

            // As with New, the upload script doubles as the menu's own click action.
            MenuDescriptor menu2 = new MenuDescriptor(resourceCore.GetString("DocumentLibraryContentsControl.Upload"), true, false, uploadScriptStr, "U", false, null, menuItems2);
            string menuMarkup2 = this.GetMenuMarkup(menu2);
            writer.Write(menuMarkup2);
            writer.RenderEndTag();
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "ms-separator");
            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            writer.AddAttribute(HtmlTextWriterAttribute.Src, "/_layouts/images/blank.gif");
            writer.AddAttribute(HtmlTextWriterAttribute.Alt, "");
            writer.RenderBeginTag(HtmlTextWriterTag.Img);
            writer.RenderEndTag();
            writer.RenderEndTag();
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "ms-toolbar");
            writer.AddAttribute(HtmlTextWriterAttribute.Nowrap, "nowrap");
            writer.RenderBeginTag(HtmlTextWriterTag.Td);

            // NavigateHttpFolder receives the library's absolute URL and the target "_blank".
            string NavigateHttpFolderScriptStr = "NavigateHttpFolder('" + SPEncode.ScriptEncode(web.Url + "/" + fileInfo[0]) + "', '_blank');";
            // The list ID goes in unencoded, and Substring(1) drops the leading slash of the web
            // path. For example, "/sites/team" becomes "sites/team", and a root web "/" becomes an
            // empty string.
            string ExportHailStormScriptStr = "javaScript:ExportHailStorm('documents','" + SPEncode.ScriptEncode(web.Url) + "','" + (list.ID.ToString("B")) + "','" + (web.ServerRelativeUrl.Substring(1)) + "','" + SPEncode.ScriptEncode(list.Title) + "','" + SPEncode.ScriptEncode(web.ServerRelativeUrl + "/" + fileInfo[0]) + "','','" + SPEncode.ScriptEncode(web.ServerRelativeUrl + "/" + fileInfo[0]) + "');";
            // The query values are URL-encoded one by one and joined with a plain "&", and the
            // whole owssvr.dll URL is then script-encoded. This reads view.ID, which was resolved
            // from the request URL.
            string ExportListScriptStr = "javascript:EnsureSSImporter();javaScript:ExportList('" + (SPEncode.ScriptEncode(web.ServerRelativeUrl + "/_vti_bin/owssvr.dll?CS=65001&Using=_layouts/query.iqy&List=" + SPEncode.UrlEncode(list.ID.ToString("B")) + "&View=" + SPEncode.UrlEncode(view.ID.ToString("B")) + "&RootFolder=" + SPEncode.UrlEncode(web.ServerRelativeUrl + "/" + fileInfo[0]) + "&CacheControl=1")) + "');";
            // The RSS feed URL carries only the list ID and no Source parameter.
            string ViewRssScriptStr = "window.location = '" + web.ServerRelativeUrl + layouts_root_path + "/listfeed.aspx?List=" + SPEncode.UrlEncode(list.ID.ToString("B")) + "';";
            // The Source value points back to the current Forms page, so the alert page can return
            // to it.
            string AlertMeScriptStr = "window.location = '" + web.ServerRelativeUrl + layouts_root_path + "/SubNew.aspx?List=" + SPEncode.UrlEncode(list.ID.ToString("B")) + "&amp;Source=" + SPEncode.UrlEncode(web.Url + "/" + fileInfo[0] + "/Forms/" + currentFileName) + "';";

            MenuItemDescriptor[] menuItems3;
            // The rights flag adds "Open with Windows Explorer" in first place; the remaining four
            // items are the same in both branches.
            if (has_manage_list_right)
            {
                // The offline item passes a null label and refers to offlineBtnText and
                // offlineBtnImg, which exist only through the script block written to output at
                // the end of the method.
                menuItems3 = new MenuItemDescriptor[] { new MenuItemDescriptor(null, NavigateHttpFolderScriptStr, resourceCore.GetString("DocumentLibraryContentsControl.OpenWithWindowsExplorer"), resourceCore.GetString("DocumentLibraryContentsControl.OpenWithWindowsExplorerDescription"), "!(SupportsNavigateHttpFolder())", null, null, "200"), 
                                                                        new MenuItemDescriptor("/_layouts/images/MenuPIM.gif", ExportHailStormScriptStr, null, resourceCore.GetString("DocumentLibraryContentsControl.MakeAvailableOfflineDescription"), "!offlineBtnText", "javascript:offlineBtnText", "javascript:offlineBtnImg", "400"), 
                                                                        new MenuItemDescriptor("/_layouts/images/MenuSpreadsheet.gif", ExportListScriptStr, resourceCore.GetString("DocumentLibraryContentsControl.ExportToSpreadsheet"), resourceCore.GetString("DocumentLibraryContentsControl.ExportToSpreadsheetDescription"), null, null, null, "400"), 
                                                                        new MenuItemDescriptor("/_layouts/images/MenuRSS.gif", ViewRssScriptStr, resourceCore.GetString("DocumentLibraryContentsControl.ViewRssFeed"), resourceCore.GetString("DocumentLibraryContentsControl.ViewRssFeedDescription"), null, null, null, "500"), 
                                                                        new MenuItemDescriptor("/_layouts/images/MenuAlert.gif", AlertMeScriptStr, resourceCore.GetString("DocumentLibraryContentsControl.AlertMe"), resourceCore.GetString("DocumentLibraryContentsControl.AlertMeDescription"), null, null, null, "500") };
            }
            else
            {
                menuItems3 = new MenuItemDescriptor[] { new MenuItemDescriptor("/_layouts/images/MenuPIM.gif", ExportHailStormScriptStr, null, resourceCore.GetString("DocumentLibraryContentsControl.MakeAvailableOfflineDescription"), "!offlineBtnText", "javascript:offlineBtnText", "javascript:offlineBtnImg", "400"), 
                                                                        new MenuItemDescriptor("/_layouts/images/MenuSpreadsheet.gif", ExportListScriptStr, resourceCore.GetString("DocumentLibraryContentsControl.ExportToSpreadsheet"), resourceCore.GetString("DocumentLibraryContentsControl.ExportToSpreadsheetDescription"), null, null, null, "400"), 
                                                                        new MenuItemDescriptor("/_layouts/images/MenuRSS.gif", ViewRssScriptStr, resourceCore.GetString("DocumentLibraryContentsControl.ViewRssFeed"), resourceCore.GetString("DocumentLibraryContentsControl.ViewRssFeedDescription"), null, null, null, "500"), 
                                                                        new MenuItemDescriptor("/_layouts/images/MenuAlert.gif", AlertMeScriptStr, resourceCore.GetString("DocumentLibraryContentsControl.AlertMe"), resourceCore.GetString("DocumentLibraryContentsControl.AlertMeDescription"), null, null, null, "500") };
            }

            // Unlike New and Upload, the Actions menu has a null default action, so it only opens
            // its item list.
            MenuDescriptor menu3 = new MenuDescriptor(resourceCore.GetString("DocumentLibraryContentsControl.Actions"), true, false, null, "C", false, null, menuItems3);
            string menuMarkup3 = this.GetMenuMarkup(menu3);
            writer.Write(menuMarkup3);
            writer.RenderEndTag();
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "ms-separator");
            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            writer.AddAttribute(HtmlTextWriterAttribute.Src, "/_layouts/images/blank.gif");
            writer.AddAttribute(HtmlTextWriterAttribute.Alt, "");
            writer.RenderBeginTag(HtmlTextWriterTag.Img);
            writer.RenderEndTag();
            writer.RenderEndTag();
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "ms-toolbar");
            writer.AddAttribute(HtmlTextWriterAttribute.Nowrap, "nowrap");
            writer.RenderBeginTag(HtmlTextWriterTag.Td);

            // The Settings menu and its three items are built for every user, whatever the rights
            // flag.
            string CreateColumnScriptStr = "window.location = '" + web.ServerRelativeUrl + layouts_root_path + "/fldNew.aspx?List=" + SPEncode.UrlEncode(list.ID.ToString("B")) + "&amp;Source=" + SPEncode.UrlEncode(web.Url + "/" + fileInfo[0] + "/Forms/" + currentFileName) + "';";
            string CreateViewScriptStr = "window.location = '" + web.ServerRelativeUrl + layouts_root_path + "/ViewType.aspx?List=" + SPEncode.UrlEncode(list.ID.ToString("B")) + "&amp;Source=" + SPEncode.UrlEncode(web.Url + "/" + fileInfo[0] + "/Forms/" + currentFileName) + "';";
            // Here the list ID is inserted in its braced "B" form without URL-encoding, unlike the
            // column and view URLs above.
            string DocumentLibrarySettingsScriptStr = "window.location = '" + web.ServerRelativeUrl + layouts_root_path + "/listedit.aspx?List=" + (list.ID.ToString("B")) + "';";
            MenuItemDescriptor[] menuItems4 = new MenuItemDescriptor[] { 
                    new MenuItemDescriptor("/_layouts/images/MenuAddColumn.gif", CreateColumnScriptStr, resourceCore.GetString("DocumentLibraryContentsControl.CreateColumn"), resourceCore.GetString("DocumentLibraryContentsControl.CreateColumnDescription"), null, null, null, "100"), 
                    new MenuItemDescriptor("/_layouts/images/MenuAddView.gif", CreateViewScriptStr, resourceCore.GetString("DocumentLibraryContentsControl.CreateView"), resourceCore.GetString("DocumentLibraryContentsControl.CreateViewDescription"), null, null, null, "100"), 
                    new MenuItemDescriptor("/_layouts/images/MenuListSettings.gif", DocumentLibrarySettingsScriptStr, resourceCore.GetString("DocumentLibraryContentsControl.DocumentLibrarySettings"), resourceCore.GetString("DocumentLibraryContentsControl.DocumentLibrarySettingsDescription"), null, null, null, "200") 
                };
            MenuDescriptor menu4 = new MenuDescriptor(resourceCore.GetString("DocumentLibraryContentsControl.Settings"), true, false, null, "I", false, null, menuItems4);
            string menuMarkup4 = this.GetMenuMarkup(menu4);
            writer.Write(menuMarkup4);
            writer.RenderEndTag();
            // This 99%-wide filler cell, with a 1x18 blank image, gives the toolbar row its height
            // and pushes the menus to the left. It is followed by one empty toolbar cell.
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "ms-toolbar");
            writer.AddAttribute(HtmlTextWriterAttribute.Nowrap, "nowrap");
            writer.AddAttribute(HtmlTextWriterAttribute.Width, "99%");
            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            writer.AddAttribute(HtmlTextWriterAttribute.Src, "/_layouts/images/blank.gif");
            writer.AddAttribute(HtmlTextWriterAttribute.Width, "1");
            writer.AddAttribute(HtmlTextWriterAttribute.Height, "18");
            writer.AddAttribute(HtmlTextWriterAttribute.Alt, "");
            writer.RenderBeginTag(HtmlTextWriterTag.Img);
            writer.RenderEndTag();
            writer.RenderEndTag();
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "ms-toolbar");
            writer.AddAttribute(HtmlTextWriterAttribute.Nowrap, "nowrap");
            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            // These six calls close, in order, the last cell, the inner row, the inner table, the
            // outer cell, the outer row and the outer table. Each one must match a RenderBeginTag
            // above.
            writer.RenderEndTag();
            writer.RenderEndTag();
            writer.RenderEndTag();
            writer.RenderEndTag();
            writer.RenderEndTag();
            writer.RenderEndTag();
            // Closing the HtmlTextWriter flushes it. The StringWriter's text can still be read
            // afterwards through ToString.
            writer.Close();
            // This script defines the two variables the offline menu item reads. It depends on
            // GetStssyncAppNameForType and GetStssyncIconPath being defined by the page's scripts,
            // and it is written before the table markup.
            output.Write("\r\n<script language=\"javascript\">\r\nvar offlineBtnText = GetStssyncAppNameForType('documents','Connect to Client');\r\nvar offlineBtnImg = GetStssyncIconPath('', '/_layouts/images/menu');\r\n</script>\r\n");

            output.Write(stringWriter.ToString());

            trace_logger.Exiting();
		}
	}
}

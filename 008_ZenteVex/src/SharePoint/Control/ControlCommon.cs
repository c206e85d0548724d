/*
 * Provides a WebControl base class with three services for derived controls: permission checks for
 * the current user of the context web, enrichment of table XML with a State element describing a
 * SharePoint list item, and generation of dropdown menu markup. AddListItemState reads identifiers
 * from the first Table row of the XML, opens the referenced site, web, list and item, and hands
 * the item to AddListItemStateToNode, which writes the State element under the document root.
 * GetMenuMarkup turns a MenuDescriptor into a hidden menu template plus a visible trigger, linked
 * by generated client ids. The static resource manager supplies the localized menu tooltip text.
 */
using System;
using System.Xml;
using System.Resources;
using System.Reflection;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics;
using Microsoft.SharePoint.Utilities;

namespace ZenteVex.SharePoint.Control
{
	/// <summary>
	/// Common functionality available to all controls in ZenteVex.WSS.
	/// </summary>
	[SuppressMessage("Microsoft.Usage", "CA2237:MarkISerializableTypesWithSerializable")]
	public class ControlCommon : System.Web.UI.WebControls.WebControl
	{
		/// <summary>
		/// Defines the logger for this class.
		/// </summary>
        private static readonly ZenteVex.SVCore.SVLogger logger = ZenteVex.SVCore.SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static readonly ZenteVex.SVCore.SVLogger trace_logger = ZenteVex.SVCore.SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static readonly ZenteVex.SVCore.SVLogger timer_logger = ZenteVex.SVCore.SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// Resources are read from the "ZenteVex.ZenteVex" base name in the executing assembly;
        /// within this class only GetMenuMarkup uses it, for the "ControlCommon.OpenMenu" text.
        /// </summary>
        private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

		/// <summary>
		/// Returns true if the current user has admin rights on ZenteVex
		/// </summary>
		/// <returns>True if the current user has admin rights on ZenteVex</returns>
		protected bool IsSuperUser()
		{
			// The web comes from the current HTTP context, so this only works during a request;
			// the decision rests entirely on SVUtility.IsSuperUser for the current user's login
			// name.
			var theWeb = Microsoft.SharePoint.WebControls.SPControl.GetContextWeb(Context);
			return ZenteVex.SharePoint.Impl.SVUtility.IsSuperUser(theWeb.CurrentUser.LoginName);
		}

		protected bool IsManageLists()
		{
			var theWeb = Microsoft.SharePoint.WebControls.SPControl.GetContextWeb(Context);
			// Unlike IsSuperUser, the check is scoped by passing the site collection ID and web ID
			// along with the login name.
			return ZenteVex.SharePoint.Impl.SVUtility.HasManageListsRights(theWeb.CurrentUser.LoginName, theWeb.Site.ID, theWeb.ID);
		}

		/// <summary>
		/// Replaces a Context, Context2 and ReferenceId child nodes with a single
		/// State child node.  Assumes the child nodes live under the Table child node
		/// of the root element.  If unsuccessful, or the child nodes are not found,
		/// the original set of XML is returned unmodified.
		/// </summary>
		/// <param name="theXml"></param>
        /// <param name="theCacheId"></param>
		/// <returns></returns>
        protected string AddListItemState(string theXml, string theCacheId)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, loading does not fetch external DTDs or entities referenced by the
            // input.
            doc.XmlResolver = null;
            // Malformed XML throws here; the try block below does not cover this call, so the
            // exception reaches the caller.
            doc.LoadXml(theXml);

            // Only the first Table element directly under a DocumentElement root is examined; with
            // several rows, only the first row's values decide which list item is described.
            XmlNode tableNode = doc.SelectSingleNode("/DocumentElement/Table");
            if (tableNode != null)
            {
                string context = null;
                string context2 = null;
                // A null value marks a missing child element; all three must be found before any
                // SharePoint lookup is attempted.
                string referenceId = null;

                XmlNode child = tableNode.SelectSingleNode("Context");
                if (child != null)
                {
                    context = child.InnerText;
                }

                child = tableNode.SelectSingleNode("Context2");
                if (child != null)
                {
                    context2 = child.InnerText;
                }

                child = tableNode.SelectSingleNode("ReferenceId");
                if (child != null)
                {
                    referenceId = child.InnerText;
                }

                // An element that is present but empty still passes this test; its empty text then
                // makes a Guid constructor below throw, which the catch turns into a warning.
                if ((context != null) && (context2 != null) && (referenceId != null))
                {
                    try
                    {
                        // context2 is passed as the first argument and context as the second; the
                        // using block disposes the pair once the State element has been written.
                        using (var siteWebPair = ZenteVex.SVCore.SVCoreUtility.GetSiteWebPair(new Guid(context2), new Guid(context)))
                        {
                            var theSite = siteWebPair.Site;
                            var theWeb = siteWebPair.Web;

                            // The reference id text is parsed into a list GUID string and an item
                            // id, which locate the item in the web opened above.
                            ZenteVex.SharePoint.Impl.ReferenceId rid = new ZenteVex.SharePoint.Impl.ReferenceId(referenceId);
                            // A list GUID not found in the web, or an item id not found in the
                            // list, throws and ends up in the catch below.
                            var theList = theWeb.Lists[new Guid(rid.GetListGuid())];
                            var theListItem = theList.GetItemById(rid.GetItemId());

                            // State is appended to the Table element's parent, so it becomes a
                            // sibling that follows the data rows under the root.
                            AddListItemStateToNode(tableNode.ParentNode, theListItem, theCacheId);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Every exception from the lookup is logged and swallowed, so a bad
                        // reference never stops rendering; the document is still serialized below.
                        logger.Warn("Exception thrown (continuing): {0}", ex.ToString());
                    }
                }
            }

            // Serialization goes through SVUtility.GetString and happens on every path, including
            // when no State element was added.
            return ZenteVex.SharePoint.Impl.SVUtility.GetString(doc);
        }


		/// <summary>
		/// Generate a State child node from a SPListItem and append it to
		/// its parent XmlNode
		/// </summary>
		/// <param name="theNode">Parent XmlNode</param>
		/// <param name="theListItem">SPListItem from which to generate state</param>
        /// <param name="theCacheId">Cache Id</param>
		private void AddListItemStateToNode(XmlNode theNode, Microsoft.SharePoint.SPListItem theListItem, string theCacheId)
		{
			// New elements must be created by the document that owns the parent node, otherwise
			// AppendChild would throw.
			XmlDocument doc = theNode.OwnerDocument;

			XmlNode state = doc.CreateElement("State");
			// State is attached first and each child is appended to it in turn, so the child order
			// below is the order in the output XML.
			theNode.AppendChild(state);

			XmlNode stateChildNode = null;

			stateChildNode = doc.CreateElement("BaseType");
			// Enum values are cast to int so the numeric value is written instead of the enum
			// member name.
			stateChildNode.InnerText = ((int) theListItem.ParentList.BaseType).ToString();
			state.AppendChild(stateChildNode);

			stateChildNode = doc.CreateElement("BaseTemplate");
			stateChildNode.InnerText = ((int) theListItem.ParentList.BaseTemplate).ToString();
			state.AppendChild(stateChildNode);

			// For implied Guid standard formatted string with enclosing '{'...'}'
			stateChildNode = doc.CreateElement("ListGuid");
			// The "B" format writes the 32 hex digits with hyphens, enclosed in braces.
			stateChildNode.InnerText = theListItem.ParentList.ID.ToString("B");
			state.AppendChild(stateChildNode);

			stateChildNode = doc.CreateElement("ListView");
			// This element and several others below carry fixed values independent of the item:
			// empty strings, RecycleBinEnabled as -1, WriteSecurity as 1 and IsWebEditorPreview as
			// 0.
			stateChildNode.InnerText = "";
			state.AppendChild(stateChildNode);

			stateChildNode = doc.CreateElement("ListUrlDir");
			// The web's server-relative URL is passed through StripTrailingSlash before "/" and
			// the list title are appended; ScriptEncode escapes the result for use inside script
			// string literals.
			stateChildNode.InnerText = SPEncode.ScriptEncode(SharePoint.Impl.SVUtility.StripTrailingSlash(theListItem.ParentList.ParentWeb.ServerRelativeUrl) + "/" + theListItem.ParentList.Title);
			state.AppendChild(stateChildNode);

			stateChildNode = doc.CreateElement("HttpPath");
			stateChildNode.InnerText = "";
			state.AppendChild(stateChildNode);

			stateChildNode = doc.CreateElement("HttpRoot");
			// HttpRoot holds the web's full URL, whereas ListUrlDir and the form URLs are built
			// from its server-relative URL.
			stateChildNode.InnerText = SPEncode.ScriptEncode(theListItem.ParentList.ParentWeb.Url);
			state.AppendChild(stateChildNode);

			stateChildNode = doc.CreateElement("ImagesPath");
			// The images path is a fixed layouts folder, encoded the same way as the item-derived
			// values.
			stateChildNode.InnerText = SPEncode.ScriptEncode("/_layouts/images");
			state.AppendChild(stateChildNode);

			stateChildNode = doc.CreateElement("PortalUrl");
			stateChildNode.InnerText = "";
			state.AppendChild(stateChildNode);

			stateChildNode = doc.CreateElement("SendToLocationName");
			stateChildNode.InnerText = "";
			state.AppendChild(stateChildNode);

			stateChildNode = doc.CreateElement("SendToLocationUrl");
			stateChildNode.InnerText = "";
			state.AppendChild(stateChildNode);

			stateChildNode = doc.CreateElement("RecycleBinEnabled");
			stateChildNode.InnerText = "-1";
			state.AppendChild(stateChildNode);

			stateChildNode = doc.CreateElement("OfficialFileName");
			stateChildNode.InnerText = "";
			state.AppendChild(stateChildNode);

			stateChildNode = doc.CreateElement("WriteSecurity");
			stateChildNode.InnerText = "1";
			state.AppendChild(stateChildNode);

			stateChildNode = doc.CreateElement("SiteTitle");
			stateChildNode.InnerText = SPEncode.ScriptEncode(theListItem.ParentList.ParentWeb.Title);
			state.AppendChild(stateChildNode);

			stateChildNode = doc.CreateElement("ListTitle");
			stateChildNode.InnerText = SPEncode.ScriptEncode(theListItem.ParentList.Title);
			state.AppendChild(stateChildNode);

			stateChildNode = doc.CreateElement("DisplayFormUrl");
			// The display form URL is joined in the same way as ListUrlDir, with the form name
			// taken from SVUtility.GetDisplayForm for the item's list.
			stateChildNode.InnerText = SPEncode.ScriptEncode(SharePoint.Impl.SVUtility.StripTrailingSlash(theListItem.ParentList.ParentWeb.ServerRelativeUrl) + "/" + SharePoint.Impl.SVUtility.GetDisplayForm(theListItem.ParentList));
			state.AppendChild(stateChildNode);

			stateChildNode = doc.CreateElement("EditFormUrl");
			// Built like DisplayFormUrl, using SVUtility.GetEditForm.
			stateChildNode.InnerText = SPEncode.ScriptEncode(SharePoint.Impl.SVUtility.StripTrailingSlash(theListItem.ParentList.ParentWeb.ServerRelativeUrl) + "/" + SharePoint.Impl.SVUtility.GetEditForm(theListItem.ParentList));
			state.AppendChild(stateChildNode);

			stateChildNode = doc.CreateElement("IsWebEditorPreview");
			stateChildNode.InnerText = "0";
			state.AppendChild(stateChildNode);

            stateChildNode = doc.CreateElement("CurrentUserId");
            // The numeric ID of the current user of the list's parent web is written, not a login
            // name.
            stateChildNode.InnerText = theListItem.ParentList.ParentWeb.CurrentUser.ID.ToString();
            state.AppendChild(stateChildNode);

			stateChildNode = doc.CreateElement("CacheId");
			// The caller's cache id is copied verbatim so that the transformed output can refer
			// back to the cached table.
			stateChildNode.InnerText = theCacheId;
			state.AppendChild(stateChildNode);
		}

		/// <summary>
		/// Output has two parts: a hidden span holding the menu template, then a visible trigger
		/// that is either a split-button table, when OnClick is set, or nested divs. The template
		/// id (menuId) and the trigger id (guid) are generated fresh on each call and are how the
		/// client script calls locate each part.
		/// </summary>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Security", "CA2119:SealMethodsThatSatisfyPrivateInterfaces")]
        protected string GetMenuMarkup(MenuDescriptor theDescriptor)
        {
            // Markup for the dropdown.

            // Grab the ecb item string builder. This method generates special
            // xml that we use only for ECBs. 
            System.IO.StringWriter xmlString = new System.IO.StringWriter();
            string menuId;
            bool acceptsOnClick;
            Guid guidMenu = Guid.NewGuid();
            // Default GUID formatting gives 32 hex digits with hyphens and no braces; a new value
            // per call keeps template ids distinct when several menus render on one page.
            menuId = guidMenu.ToString();

            // Check if the menu should be a 'onclick' type. In that case, the drop down should
            // be a split.
            acceptsOnClick = theDescriptor.OnClick != null && theDescriptor.OnClick.Length > 0;

            // First, make the menu template markup. This is used by the client code to
            // create the actual dropdown.
            xmlString.Write("<span style=\"display:none\">");
            xmlString.Write("<menu type='ServerMenu' id=\"");
            xmlString.Write(menuId);
            xmlString.Write("\"");
            // CompactMode takes precedence: when it is set only CompactMode="true" is written and
            // largeIconMode is omitted.
            if (!theDescriptor.CompactMode) xmlString.Write(" largeIconMode=\"" + (theDescriptor.LargeIconMode ? "true" : "false") + "\"");
            else xmlString.Write(" CompactMode=\"true\"");
            xmlString.Write(">");

            // One ie:menuitem is written per descriptor in array order, each with its own newly
            // generated id.
            for (int i = 0; i < theDescriptor.Descriptors.Length; i++)
            {
                MenuItemDescriptor menuItem = theDescriptor.Descriptors[i];
                xmlString.Write("<ie:menuitem id=\"");
                xmlString.Write(Guid.NewGuid().ToString());
                xmlString.Write("\" type=\"option\"");
                // iconSrc, hidden, text and textScript are written only when non-empty, whereas
                // onMenuClick, description and menuGroupId are always written, with empty quotes
                // when the value is null.
                if (menuItem.IconSrc != null && menuItem.IconSrc.Length > 0)
                {
                    xmlString.Write(" iconSrc=\"");
                    xmlString.Write(menuItem.IconSrc);
                    xmlString.Write("\"");
                }
                xmlString.Write(" onMenuClick=\"");
                xmlString.Write(menuItem.OnMenuClick);
                xmlString.Write("\"");
                if (menuItem.Hidden != null && menuItem.Hidden.Length > 0)
                {
                    xmlString.Write(" hidden=\"");
                    xmlString.Write(menuItem.Hidden);
                    xmlString.Write("\"");
                }
                xmlString.Write(" ");
                if (menuItem.Text != null && menuItem.Text.Length > 0)
                {
                    xmlString.Write(" text=\"");
                    xmlString.Write(menuItem.Text);
                    xmlString.Write("\"");
                }
                if (menuItem.TextScript != null && menuItem.TextScript.Length > 0)
                {
                    xmlString.Write(" textScript=\"");
                    xmlString.Write(menuItem.TextScript);
                    xmlString.Write("\"");
                }
                xmlString.Write(" description=\"");
                xmlString.Write(menuItem.Description);
                xmlString.Write("\" menuGroupId=\"" + menuItem.MenuGroupId + "\"></ie:menuitem>");
            }

            xmlString.Write("</menu>");
            xmlString.Write("</span>");

            // Now, generate the actual item bar for this dropdown. It consists of the
            // label that takes either a menu or an onclick action.
            xmlString.Write("<span title=\"" + rm.GetString("ControlCommon.OpenMenu") + "\">");

            // generate unique IDs
            string guid = System.Guid.NewGuid().ToString();

            // the outer table
            if (acceptsOnClick)
            {
                xmlString.Write("<table height=\"100%\" cellspacing=\"0\" id=\"");
                xmlString.Write(guid);
                xmlString.Write("_t\" foa=\"MMU_GetMenuFromClientId('");
                xmlString.Write(guid);
                xmlString.Write("')\" ");
                // acceptsOnClick is always true inside this branch, so each conditional here
                // resolves to its split-button class name.
                xmlString.Write((acceptsOnClick ? "class=\"ms-splitbutton\"" : ""));
                xmlString.Write(" onmouseover=\"MMU_PopMenuIfShowing(this.rows[0].cells[1]);MMU_EcbTableMouseOverOut(this, true)\" hoverActive=\"" + (acceptsOnClick ? "ms-splitbuttonhover" : "ms-menubuttonactivehover") + "\" hoverInactive=\"" + (acceptsOnClick ? "ms-splitbutton" : "ms-menubuttoninactivehover") + "\" downArrowTitle=\"" + rm.GetString("ControlCommon.OpenMenu") + "\">");

                // second row
                xmlString.Write("<tr><td valign=\"middle\" ");
                xmlString.Write((acceptsOnClick ? "class=\"ms-splitbuttontext\"" : ""));

                // The same condition as acceptsOnClick, so in this branch the OnClick script is
                // always attached to the text cell.
                if (theDescriptor.OnClick != null && theDescriptor.OnClick.Length > 0)
                {
                    xmlString.Write(" onclick=\"");
                    xmlString.Write(theDescriptor.OnClick);
                    xmlString.Write("\"");
                }

                xmlString.Write(">");

                xmlString.Write("<a id=\"");
                xmlString.Write(guid);
                xmlString.Write("\" accesskey=\"");
                xmlString.Write(theDescriptor.AccessKey);
                xmlString.Write("\" href=\"#\" onclick=\"javascript:return false;\" style=\"cursor:hand;white-space:nowrap;\" onfocus=\"MMU_EcbLinkOnFocusBlur(byid('");
                xmlString.Write(menuId);
                xmlString.Write("'),this,true);\" onkeydown=\"");

                // OnClick is non-empty in this branch, so the keydown handler written is
                // MMU_HandleArrowSplitButtonKeyDown, targeting the dropdown cell whose id ends in
                // "_ti".
                if (theDescriptor.OnClick == null || theDescriptor.OnClick.Length == 0)
                {
                    xmlString.Write("return MMU_EcbLinkOnKeyDown(byid('");
                    xmlString.Write(menuId);
                    xmlString.Write("'), MMU_GetMenuFromClientId('");
                    xmlString.Write(guid);
                    xmlString.Write("'),event);\" ");
                    xmlString.Write("onclick=\"MMU_Open(byid('");
                    xmlString.Write(menuId);
                    xmlString.Write("'), MMU_GetMenuFromClientId(byid('");
                    xmlString.Write(guid);
                    xmlString.Write("'),event,false,null,0);\" ");
                    xmlString.Write("oncontextmenu=\"this.click(); return false;\"");
                }
                else
                {
                    xmlString.Write("return MMU_HandleArrowSplitButtonKeyDown(event,'");
                    xmlString.Write(menuId);
                    xmlString.Write("',byid('");
                    xmlString.Write(guid);
                    xmlString.Write("_ti'),this);\" ");
                    xmlString.Write("href = \"#\"");
                }

                // menuTokenValues maps MENUCLIENTID to the trigger id and TEMPLATECLIENTID to the
                // template id, pairing the two parts for the client script.
                xmlString.Write(" menuTokenValues=\"MENUCLIENTID=");
                xmlString.Write(guid);
                xmlString.Write(",TEMPLATECLIENTID=");
                xmlString.Write(menuId);
                xmlString.Write("\" serverclientid=\"");
                xmlString.Write(guid);
                xmlString.Write("\" ");
                xmlString.Write("onclick=\"MMU_Open(byid('");
                xmlString.Write(menuId);
                xmlString.Write("'), MMU_GetMenuFromClientId('");
                xmlString.Write(guid);
                xmlString.Write("'),event,");

                // For a view selector, MMU_Open receives true and the descriptor's TdId; otherwise
                // it receives false, null and 0.
                if (!theDescriptor.ViewSelector) xmlString.Write("false,null,0);\"");
                else xmlString.Write("true,'" + theDescriptor.TdId + "',0);\"");

                xmlString.Write(">");
                xmlString.Write(theDescriptor.Title);
                xmlString.Write("<img src=\"/_layouts/images/blank.gif\" border=\"0\" alt=\"Use SHIFT+ENTER to open the menu (new window).\"/></a></td>");

                // second cell holding menu image
                xmlString.Write("<td " + (acceptsOnClick ? "class=\"ms-splitbuttondropdown\"" : "") + " onclick=\"MMU_Open(byid('");
                xmlString.Write(menuId);
                xmlString.Write("'), MMU_GetMenuFromClientId('");
                xmlString.Write(guid);
                xmlString.Write("'),event,false, null, 0);\" oncontextmenu=\"this.click(); return false;\" id=\"");
                xmlString.Write(guid);
                xmlString.Write("_ti\">");
                xmlString.Write("<img src=\"/_layouts/images/menudark.gif\" alt=\"\"/>");
                xmlString.Write("</td>");

                xmlString.Write("</tr></table>");
                xmlString.Write("</span>");
            }
            else
            {
                // Without OnClick, the trigger is a div whose class and hover classes depend only
                // on ViewSelector.
                string classId = "ms-menubuttoninactivehover";
                if (theDescriptor.ViewSelector) classId = "ms-viewselector";
                xmlString.Write("<div oncontextmenu=\"this.click();return false;\" class=\"");
                xmlString.Write(classId);
                xmlString.Write("\" id=\"");
                xmlString.Write(guid);
                xmlString.Write("_t\" foa=\"MMU_GetMenuFromClientId('");
                xmlString.Write(guid);
                xmlString.Write("')\" onmouseover=\"MMU_PopMenuIfShowing(this);MMU_EcbTableMouseOverOut(this, true)\" onclick=\"MMU_Open(byid('" +
                    menuId + "'), MMU_GetMenuFromClientId('" + guid + "'),event,");

                if (!theDescriptor.ViewSelector) xmlString.Write("false,null,0);\" ");
                else xmlString.Write("true,'" + theDescriptor.TdId + "',0);\" ");

                if (theDescriptor.ViewSelector) xmlString.Write("hoverActive=\"ms-viewselectorhover\" hoverInactive=\"ms-viewselector\" ");
                else xmlString.Write("hoverActive=\"ms-menubuttonactivehover\" hoverInactive=\"ms-menubuttoninactivehover\" ");

                xmlString.Write(">");
                xmlString.Write("<div style=\"white-space:nowrap;\">");
                xmlString.Write("<a id=\"");
                xmlString.Write(guid);
                xmlString.Write("\" accesskey=\"");
                xmlString.Write(theDescriptor.AccessKey);
                xmlString.Write("\" href=\"#\" onclick=\"javascript:return false;\" style=\"cursor:hand;white-space:nowrap;\" onfocus=\"MMU_EcbLinkOnFocusBlur(byid('");
                xmlString.Write(menuId);
                xmlString.Write("'),this,true);\" onkeydown=\"");
                // Here the keydown call has no "return" prefix, unlike the split-button branch.
                xmlString.Write("MMU_EcbLinkOnKeyDown(byid('");
                xmlString.Write(menuId);
                xmlString.Write("'), MMU_GetMenuFromClientId('");
                xmlString.Write(guid);
                xmlString.Write("'),event);\" ");
                // Only a view selector gets this extra onclick on the anchor, passing TdId to
                // MMU_Open.
                if (theDescriptor.ViewSelector)
                {
                    xmlString.Write("onclick=\"MMU_Open(byid('" +
                        menuId + "'), MMU_GetMenuFromClientId('" + guid + "'),event,true,'" + theDescriptor.TdId + "', 0);\" ");
                }
                xmlString.Write("oncontextmenu=\"this.click(); return false;\" ");
                xmlString.Write("menuTokenValues=\"MENUCLIENTID=");
                xmlString.Write(guid);
                xmlString.Write(",TEMPLATECLIENTID=");
                xmlString.Write(menuId);
                xmlString.Write("\" serverclientid=\"");
                xmlString.Write(guid);
                xmlString.Write("\">");
                xmlString.Write(theDescriptor.Title);
                xmlString.Write("<img src=\"/_layouts/images/blank.gif\" border=\"0\" alt=\"Use SHIFT+ENTER to open the menu (new window).\"/></a>");
                // A view selector shows a blank image, while a plain menu button shows the dark
                // menu arrow image.
                if (theDescriptor.ViewSelector) xmlString.Write("<img align=\"absbottom\" src=\"/_layouts/images/blank.gif\" alt=\"\"/>");
                else xmlString.Write("<img src=\"/_layouts/images/menudark.gif\" alt=\"\"/>");
                // Closes the inner div, the outer div and the tooltip span opened before the
                // branch.
                xmlString.Write("</div></div></span>");
            }

            xmlString.Close();

            // The assembled markup is returned as a string for the caller to write into its own
            // output.
            return xmlString.ToString();
        }
	}
}

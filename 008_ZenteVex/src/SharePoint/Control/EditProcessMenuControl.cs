/*
 * Renders the toolbar of an edit-process page as one HTML string. A full-width outer table holds
 * an ms-menutoolbar table, which in turn holds an Operations drop-down, a stretching spacer cell
 * and a View selector. RenderContents writes all markup into a private StringWriter through its
 * own HtmlTextWriter and copies it to the real output only at the end, so the finished string can
 * also be sent to the debug log. Both menus are built as MenuDescriptor and MenuItemDescriptor
 * values and turned into markup by the inherited GetMenuMarkup. The host page is cast to
 * EditProcessPage, so the control works only on that page type.
 */
using System;
using System.Web;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.ComponentModel;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using ZenteVex.SVCore;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SharePoint.Page;

namespace ZenteVex.SharePoint.Control
{
    /// <summary>
    /// Design-time attributes: Text is the default property in the property grid, and ToolboxData
    /// gives the tag that is inserted when the control is dropped onto a page.
    /// </summary>
    [DefaultProperty("Text"),
          ToolboxData("<{0}:EditProcessMenuControl runat=server></{0}:EditProcessMenuControl>")]
    public class EditProcessMenuControl : ControlCommon
    {
        /// <summary>
        /// The loggers are static and named after the declaring type, so every instance shares
        /// them; the Trace. and Timer. prefixes give the other two their own logger names, which
        /// can be configured separately.
        /// </summary>
        private static SVLogger logger =
            SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger =
            SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger =
            SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// Every visible label and description is looked up through this shared manager, which
        /// reads the ZenteVex.ZenteVex resources embedded in this assembly for the current UI
        /// culture.
        /// </summary>
        private static System.Resources.ResourceManager rm = new System.Resources.ResourceManager("ZenteVex.ZenteVex",
            System.Reflection.Assembly.GetExecutingAssembly());

	    [Bindable(true), 
        Category("Appearance"), 
        DefaultValue(""), 
        Localizable(true)] 
        public string Text 
        { 
            get
            {
                // Text lives in ViewState, so a value set on one request is kept across postbacks.
                String text = (String)ViewState["Text"];
                // An unset ViewState entry is null, which is mapped to an empty string so callers
                // never get null, matching DefaultValue("").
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

            #region Validating access rights

            // The context web supplies the current user's login name and the site and web IDs,
            // which together are what SVUtility.HasManageListsRights takes.
            SPWeb web = SPControl.GetContextWeb(HttpContext.Current);
            string claimsUserName = ((SPPrincipal)web.CurrentUser).LoginName;
            Guid siteId = web.Site.ID;
            Guid webId = web.ID;

            bool hasManagePerms =
                SVUtility.HasManageListsRights(claimsUserName, siteId, webId);

            #endregion

            // Markup goes into a StringWriter rather than straight to output, so the complete
            // string can be written once and also logged.
            System.IO.StringWriter sw = new System.IO.StringWriter();
            HtmlTextWriter renderer = new HtmlTextWriter(sw);

            #region ButtonSetTable

            renderer.AddAttribute(HtmlTextWriterAttribute.Width, "100%");
            renderer.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "2");
            renderer.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
            renderer.AddAttribute(HtmlTextWriterAttribute.Border, "0");
            // Outermost table; it is closed by the last of the end tags at the bottom.
            renderer.RenderBeginTag(HtmlTextWriterTag.Table);

            #region Markup


                #region ButtonRow

                renderer.RenderBeginTag(HtmlTextWriterTag.Tr);
                renderer.RenderBeginTag(HtmlTextWriterTag.Td);

                renderer.AddAttribute(HtmlTextWriterAttribute.Class, "ms-menutoolbar");
                renderer.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "2");
                renderer.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
                renderer.AddAttribute(HtmlTextWriterAttribute.Border, "0");
                renderer.AddAttribute(HtmlTextWriterAttribute.Width, "100%");
                renderer.RenderBeginTag(HtmlTextWriterTag.Table);
                renderer.RenderBeginTag(HtmlTextWriterTag.Tr);

                    // This cast throws InvalidCastException if the control sits on any page other
                    // than EditProcessPage; Color is read from it below.
                    EditProcessPage page = ((EditProcessPage)this.Page);

                    #region OperationsMenu

                    renderer.AddAttribute(HtmlTextWriterAttribute.Nowrap, "nowrap");
                    renderer.RenderBeginTag(HtmlTextWriterTag.Td);



                    // The lower-cased string form of Color is placed unquoted as the script
                    // argument, so the browser reads it as a script token rather than as a string
                    // literal.
                    string toggleColor = "javascript:SVToggleColor(" + page.Color.ToString().ToLower() + ");";
                    string goBack = "javascript:GoBack();";
                    MenuItemDescriptor[] operationItems = {
                    new MenuItemDescriptor(
                        null,
                        toggleColor,
                        rm.GetString("EditProcessMenuControl.ToggleColor"),
                        rm.GetString("EditProcessMenuControl.ToggleColorDescription"),
                        null,null,null,"100"),
                    new MenuItemDescriptor(
                        null,
                        goBack,
                        rm.GetString("EditProcessMenuControl.GoBack"),
                        rm.GetString("EditProcessMenuControl.GoBackDescription"),
                        null,null,null,"100")};

                    // Operations is a real drop-down (HasMenu true) with no arrow and no popout;
                    // the View selector below reverses all three flags and passes an element id.
                    MenuDescriptor operations = new MenuDescriptor(
                        rm.GetString("EditProcessMenuControl.Operations"),
                        true, // HasMenu,
                        false, // HasArrow,
                        null, // ImageCss,
                        "N", // MenuFlag,
                        false, //Popout,
                        null,
                        operationItems
                        );

                    // GetMenuMarkup comes from ControlCommon and returns finished markup, which is
                    // written unescaped into the open cell; the cell is closed right after.
                    string operationsMarkup = GetMenuMarkup(operations);

                    renderer.Write(operationsMarkup);

                    renderer.RenderEndTag();

                    #endregion
                #endregion

                #region Buttonbar

                // A 99% wide nowrap cell holding only a 1x18 blank image takes up the free width,
                // which pushes the View selector to the right edge and keeps the row at least 18
                // pixels high.
                renderer.AddAttribute(HtmlTextWriterAttribute.Width, "99%");
                renderer.AddAttribute(HtmlTextWriterAttribute.Class, "ms-toolbar");
                renderer.AddAttribute(HtmlTextWriterAttribute.Nowrap, "nowrap");
                renderer.RenderBeginTag(HtmlTextWriterTag.Td);

                renderer.AddAttribute(HtmlTextWriterAttribute.Src, "/_layouts/images/blank.gif");
                renderer.AddAttribute(HtmlTextWriterAttribute.Width, "1");
                renderer.AddAttribute(HtmlTextWriterAttribute.Height, "18");
                renderer.AddAttribute(HtmlTextWriterAttribute.Alt, "");
                renderer.RenderBeginTag(HtmlTextWriterTag.Img);
                renderer.RenderEndTag(); // Img

                renderer.RenderEndTag(); // Td

                #endregion

                #region ViewMenu

                renderer.AddAttribute(HtmlTextWriterAttribute.Class, "ms-toolbar");

                renderer.AddAttribute(HtmlTextWriterAttribute.Nowrap, "nowrap");
                renderer.RenderBeginTag(HtmlTextWriterTag.Td);

                renderer.AddAttribute(HtmlTextWriterAttribute.Border, "0");
                renderer.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "0");
                renderer.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
                renderer.AddAttribute(HtmlTextWriterAttribute.Style, "margin-right: 4px");
                renderer.RenderBeginTag(HtmlTextWriterTag.Table);
                renderer.RenderBeginTag(HtmlTextWriterTag.Tr);

                renderer.AddAttribute(HtmlTextWriterAttribute.Nowrap, "nowrap");
                renderer.AddAttribute(HtmlTextWriterAttribute.Class, "ms-listheaderlabel");
                renderer.RenderBeginTag(HtmlTextWriterTag.Td);
                renderer.Write(rm.GetString("EditProcessMenuControl.View"));
                renderer.Write("&nbsp;");
                renderer.RenderEndTag();

                // A new GUID on each render gives the selector cell an id that cannot clash with
                // other menus on the page; the same string is passed to the MenuDescriptor, so the
                // cell id and the menu share one value.
                string viewMenuName = Guid.NewGuid().ToString();

                renderer.AddAttribute(HtmlTextWriterAttribute.Nowrap, "nowrap");
                renderer.AddAttribute(HtmlTextWriterAttribute.Class, "ms-viewselector");
                renderer.AddAttribute("onmouseover", "this.className='ms-viewselectorhover'");
                renderer.AddAttribute("onmouseout", "this.className='ms-viewselector'");

                // Set name such that this can be found from client scripts
                renderer.AddAttribute("id", viewMenuName);
                renderer.RenderBeginTag(HtmlTextWriterTag.Td);

                MenuItemDescriptor[] viewItems = {
                    new MenuItemDescriptor(
                        null,
                        "javascript:SVSetView('Active');",
                        rm.GetString("EditProcessMenuControl.Active"),
                        null,null,null,null,"100"),
                    new MenuItemDescriptor(
                        null,
                        "javascript:SVSetView('All');",
                        rm.GetString("EditProcessMenuControl.All"),
                        null,null,null,null,"100")};

                // The closed selector shows the label for the View request value. "All" selects
                // the All label; "Active", a missing value or anything else selects Active,
                // because the switch is case-sensitive and has no default branch.
                string selItem = rm.GetString("EditProcessMenuControl.Active");

                switch (HttpContext.Current.Request["View"])
                {
                    case "Active": selItem = rm.GetString("EditProcessMenuControl.Active"); break;
                    case "All": selItem = rm.GetString("EditProcessMenuControl.All"); break;
                }

                MenuDescriptor view = new MenuDescriptor(
                    selItem,
                    false, // HasMenu,
                    true, // HasArrow,
                    null, // ImageCss,
                    "W", // MenuFlag,
                    true, //Popout,
                    viewMenuName,
                    viewItems
                        );

                string viewMarkup = GetMenuMarkup(view);

                renderer.Write(viewMarkup);

                renderer.RenderEndTag(); // Td

                #endregion

                

                #endregion
            #endregion

            #region EndTags

            // The first three end tags close the View selector's inner row, table and cell. The
            // next two close the ms-menutoolbar row and table, and the last three close the cell,
            // row and outer table that were opened first.
            renderer.RenderEndTag(); // Tr
            renderer.RenderEndTag(); // Table

            renderer.RenderEndTag(); // Td
            renderer.RenderEndTag(); // Tr
            renderer.RenderEndTag(); // Table

            renderer.RenderEndTag(); // Td
            renderer.RenderEndTag(); // Tr
            renderer.RenderEndTag(); // Table

            #endregion

            renderer.Close();

            sw.Close();

            // The finished markup reaches the page only here. StringWriter.ToString still works
            // after Close, and the debug check comes first so that building the log message is
            // skipped when debug logging is off.
            output.Write(sw.ToString());
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Output: {0}",sw.ToString());
            }
            trace_logger.Exiting();
        }


    }
}

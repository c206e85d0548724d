/*
 * Renders the toolbar of a history page as one HTML string. A description row comes first; below
 * it an ms-menutoolbar table holds an Operations drop-down, a spacer, separators, an optional
 * Break on selector and a View selector. Which items appear depends on the page's View, List and
 * File, on the SVFilter, ReferenceId and view request values, and on the result of
 * SVUtility.HasManageListsRights for the current user. Markup is built in a StringWriter through a
 * private HtmlTextWriter and copied to the output at the end, and each menu is described with
 * MenuDescriptor and MenuItemDescriptor and rendered by the inherited GetMenuMarkup. The host page
 * must be a HistoryPage.
 */
using System;
using System.Web;
using System.Collections;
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
         ToolboxData("<{0}:HistoryMenuControl runat=server></{0}:HistoryMenuControl>")]
    public class HistoryMenuControl : ControlCommon
    {
        /// <summary>
        /// The loggers are static and shared by every instance; the Trace. and Timer. prefixes give
        /// the other two their own names under the type name.
        /// </summary>
        private static SVLogger logger =
            SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger =
            SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger =
            SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// All labels and descriptions come from the ZenteVex.ZenteVex resources embedded in this
        /// assembly and are resolved for the current UI culture.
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
                // Text is kept in ViewState so it survives postbacks; when it is unset the getter
                // turns null into an empty string.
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

            #region Validating access rights

            // The current user's login name, together with the site and web IDs, goes to
            // HasManageListsRights. The result decides only whether the delete item is offered in
            // Version view.
            SPWeb web = SPControl.GetContextWeb(HttpContext.Current);
            string claimsUserName = ((SPPrincipal)web.CurrentUser).LoginName;
            Guid siteId = web.Site.ID;
            Guid webId = web.ID;

            bool hasManagePerms =
                SVUtility.HasManageListsRights(claimsUserName, siteId, webId);

            #endregion

            // This cast throws InvalidCastException on any page other than HistoryPage; View, List
            // and File are all read from it below.
            HistoryPage page = (HistoryPage)this.Page;

            // The markup is buffered here and written to output in one piece at the end.
            System.IO.StringWriter sw = new System.IO.StringWriter();
            HtmlTextWriter renderer = new HtmlTextWriter(sw);

            #region Markup

            #region HeaderDescriptionRow

            // The outer table's first row only carries the page description; the toolbar sits in a
            // second row.
            renderer.AddAttribute(HtmlTextWriterAttribute.Width, "100%");
            renderer.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "2");
            renderer.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
            renderer.AddAttribute(HtmlTextWriterAttribute.Border, "0");
            renderer.RenderBeginTag(HtmlTextWriterTag.Table);
            renderer.RenderBeginTag(HtmlTextWriterTag.Tr);
            renderer.AddAttribute(HtmlTextWriterAttribute.Valign, "top");
            renderer.AddAttribute(HtmlTextWriterAttribute.Class, "ms-descriptiontext");
            renderer.AddAttribute(HtmlTextWriterAttribute.Style, "padding-bottom: 10px");
            renderer.RenderBeginTag(HtmlTextWriterTag.Td);
            renderer.Write(rm.GetString("HistoryMenuControl.PageDescription"));
            renderer.RenderEndTag();
            renderer.RenderEndTag();

            #endregion

            // The second row and cell of the outer table wrap the toolbar table; both stay open
            // until the end tags at the bottom.
            renderer.RenderBeginTag(HtmlTextWriterTag.Tr);
            renderer.RenderBeginTag(HtmlTextWriterTag.Td);

            #region ButtonSetTable

            renderer.AddAttribute(HtmlTextWriterAttribute.Class, "ms-menutoolbar");
            renderer.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "2");
            renderer.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
            renderer.AddAttribute(HtmlTextWriterAttribute.Border, "0");
            renderer.AddAttribute(HtmlTextWriterAttribute.Width, "100%");
            renderer.RenderBeginTag(HtmlTextWriterTag.Table);
            renderer.RenderBeginTag(HtmlTextWriterTag.Tr);

                #region OperationMenu

                renderer.AddAttribute(HtmlTextWriterAttribute.Nowrap, "nowrap");
                renderer.RenderBeginTag(HtmlTextWriterTag.Td);

                // Go back is the last Operations item in each of the three view branches below.
                string goBack = "javascript:GoBack();";

                MenuItemDescriptor[] operationItems;

                // The Operations items depend on page.View, compared case-sensitively. Version
                // gets the filter toggle, the delete item for managers, and Go back. Completed or
                // All get Expand all, Collapse all and Go back. Any other value, null included,
                // gets only Go back.
                if (page.View == "Version")
                {
                    string toggleSVFilter = "javascript:SVToggleSVFilter();";

                    MenuItemDescriptor toggleVersionHistoryItem = null;

                    // Both branches run the same SVToggleSVFilter script and differ only in text.
                    // An SVFilter request value of exactly "1" selects the
                    // ShowOnlyZenteVexVersions strings; a missing or different value selects
                    // ShowAllVersions.
                    if ("1" == this.Page.Request["SVFilter"])
                    {
                        toggleVersionHistoryItem = new MenuItemDescriptor(
                            null,
                            toggleSVFilter,
                            rm.GetString("HistoryMenuControl.ShowOnlyZenteVexVersions"),
                            rm.GetString("HistoryMenuControl.ShowOnlyZenteVexVersionsDescription"),
                            null, null, null, "100");
                    }
                    else
                    {
                        toggleVersionHistoryItem = new MenuItemDescriptor(
                            null,
                            toggleSVFilter,
                            rm.GetString("HistoryMenuControl.ShowAllVersions"),
                            rm.GetString("HistoryMenuControl.ShowAllVersionsDescription"),
                            null, null, null, "100");
                    }

                    // Users who pass the rights check get three items (toggle, delete, Go back);
                    // all other users get two.
                    if (hasManagePerms)
                    {
                        // The ReferenceId request value goes through JavaScriptStringEncode before
                        // it is placed inside the single-quoted script argument, so quotes and
                        // backslashes in it are escaped rather than ending the literal.
                        string deleteNonZenteVexVersions =
                            "javascript:SVDeleteNonZenteVexVersions('" +
                            HttpUtility.JavaScriptStringEncode(this.Page.Request["ReferenceId"]) + "');";

                        operationItems = new MenuItemDescriptor[]
                            {
                                toggleVersionHistoryItem,
                                new MenuItemDescriptor(
                                    null,
                                    deleteNonZenteVexVersions,
                                    rm.GetString("HistoryMenuControl.DeleteNonZenteVexVersions"),
                                    rm.GetString("HistoryMenuControl.DeleteNonZenteVexVersionsDescription"),
                                    null,null,null,"100"),
                                new MenuItemDescriptor(
                                    null,
                                    goBack,
                                    rm.GetString("HistoryMenuControl.GoBack"),
                                    rm.GetString("HistoryMenuControl.GoBackDescription"),
                                    null,null,null,"100")
                            };
                    }
                    else
                    {
                        operationItems = new MenuItemDescriptor[]
                            {
                                toggleVersionHistoryItem,
                                new MenuItemDescriptor(
                                    null,
                                    goBack,
                                    rm.GetString("HistoryMenuControl.GoBack"),
                                    rm.GetString("HistoryMenuControl.GoBackDescription"),
                                    null,null,null,"100")
                            };
                    }
                }
                else if (page.View == "Completed" || page.View == "All")
                {
                    string expandAll = "javascript:SVExpandAll();";
                    string collapseAll = "javascript:SVCollapseAll();";

                    operationItems = new MenuItemDescriptor[]
                    {
                        new MenuItemDescriptor(
                            null,
                            expandAll,
                            rm.GetString("HistoryMenuControl.ExpandAll"),
                            rm.GetString("HistoryMenuControl.ExpandAllDescription"),
                            null,null,null,"100"),
                        new MenuItemDescriptor(
                            null,
                            collapseAll,
                            rm.GetString("HistoryMenuControl.CollapseAll"),
                            rm.GetString("HistoryMenuControl.CollapseAllDescription"),
                            null,null,null,"100"),
                        new MenuItemDescriptor(
                            null,
                            goBack,
                            rm.GetString("HistoryMenuControl.GoBack"),
                            rm.GetString("HistoryMenuControl.GoBackDescription"),
                            null,null,null,"100")
                    };
                }
                else
                {
                    operationItems = new MenuItemDescriptor[]
                    {
                        new MenuItemDescriptor(
                            null,
                            goBack,
                            rm.GetString("HistoryMenuControl.GoBack"),
                            rm.GetString("HistoryMenuControl.GoBackDescription"),
                            null,null,null,"100")
                    };
                }


                // Operations is the drop-down form (HasMenu true, no arrow, no popout, no element
                // id) with a fixed label, whatever items were chosen above.
                MenuDescriptor operations = new MenuDescriptor(
                    rm.GetString("HistoryMenuControl.Operations"),
                    true, // HasMenu,
                    false, // HasArrow,
                    null, // ImageCss,
                    "N", // MenuFlag,
                    false, //Popout,
                    null,
                    operationItems
                        );

                // The generated markup is written unescaped into the open Operations cell, and the
                // next call closes that cell.
                string operationsMarkup = GetMenuMarkup(operations);

                renderer.Write(operationsMarkup);

                renderer.RenderEndTag();

                #endregion

                #region Buttonbar

                // A 99% wide nowrap cell holding only a 1x18 blank image takes up the spare width,
                // which pushes the selectors that follow to the right and keeps the row at least
                // 18 pixels high.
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

                #region Separator

                // An empty ms-separator cell divides the spacer from the selectors; it is rendered
                // in every view.
                renderer.AddAttribute(HtmlTextWriterAttribute.Class, "ms-separator");
                renderer.RenderBeginTag(HtmlTextWriterTag.Td);
                renderer.RenderEndTag();

                #endregion

                #region Breakon

                // Break on appears only in Version view, and it is placed inside an ms-separator
                // cell that is opened here.
                if (page.View == "Version")
                {
                    #region Separator

                    renderer.AddAttribute(HtmlTextWriterAttribute.Class, "ms-separator");
                    renderer.RenderBeginTag(HtmlTextWriterTag.Td);

                    #endregion

                    #region BreakOnMenu

                    // Only the Fields array of the result is used. When it is empty, no Break on
                    // table is written and the separator cell stays empty.
                    VersionHistoryFieldsReturn ret =
                        SVUtility.GetVersionHistoryFieldsMarkup(page.List);

                    SPField[] historyFields = ret.Fields;

                    if (historyFields.Length > 0)
                    {
                        renderer.AddAttribute(HtmlTextWriterAttribute.Border, "0");
                        renderer.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "0");
                        renderer.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
                        renderer.AddAttribute(HtmlTextWriterAttribute.Style, "margin-right: 4px");
                        renderer.RenderBeginTag(HtmlTextWriterTag.Table);
                        renderer.RenderBeginTag(HtmlTextWriterTag.Tr);
                        renderer.AddAttribute(HtmlTextWriterAttribute.Nowrap, "nowrap");
                        renderer.AddAttribute(HtmlTextWriterAttribute.Class, "ms-listheaderlabel");
                        renderer.RenderBeginTag(HtmlTextWriterTag.Td);
                        renderer.Write(rm.GetString("HistoryMenuControl.BreakOn"));
                        renderer.Write("&nbsp;");
                        renderer.RenderEndTag();

                        renderer.AddAttribute(HtmlTextWriterAttribute.Nowrap, "nowrap");
                        renderer.AddAttribute(HtmlTextWriterAttribute.Class, "ms-listheaderlabel");
                        renderer.RenderBeginTag(HtmlTextWriterTag.Td);

                        // A fresh GUID on each render gives the selector cell a page-unique id;
                        // the same string is passed to the MenuDescriptor below.
                        string breakOnMenuName = Guid.NewGuid().ToString();

                        renderer.AddAttribute(HtmlTextWriterAttribute.Nowrap, "nowrap");
                        renderer.AddAttribute(HtmlTextWriterAttribute.Class, "ms-viewselector");
                        renderer.AddAttribute("onmouseover", "this.className='ms-viewselectorhover'");
                        renderer.AddAttribute("onmouseout", "this.className='ms-viewselector'");

                        // Set name such that this can be found from client scripts
                        renderer.AddAttribute("id", breakOnMenuName);
                        renderer.RenderBeginTag(HtmlTextWriterTag.Td);

                        ArrayList breakOnItems = new ArrayList();

                        // Each history field becomes one item, in array order. The script gets the
                        // field's InternalName and the item shows its Title, so a field with
                        // internal name Status renders javascript:SVSetBreakOn('Status');.
                        foreach (SPField field in historyFields)
                        {
                            MenuItemDescriptor breakOnItem =
                                new MenuItemDescriptor(
                                    null,
                                    "javascript:SVSetBreakOn('" + field.InternalName + "');",
                                    field.Title,
                                    null, null, null, null, "100");

                            breakOnItems.Add(breakOnItem);
                        }

                        // Reassigning operationItems does not change the Operations menu, because
                        // that menu's markup string was already written above.
                        operationItems = (MenuItemDescriptor[])
                            breakOnItems.ToArray(typeof(MenuItemDescriptor));

                        // The Break on menu gets no text, whereas the View selector below is given
                        // the current view's label; the flags are the same selector form as View.
                        MenuDescriptor breakOn = new MenuDescriptor(
                            null, // Text,
                            false, // HasMenu,
                            true, // HasArrow,
                            null, // ImageCss,
                            "W", // MenuFlag,
                            true, //PopOut,
                            breakOnMenuName,
                            operationItems);

                        string breakOnMarkup = GetMenuMarkup(breakOn);

                        renderer.Write(breakOnMarkup);

                        renderer.RenderEndTag();


                        renderer.RenderEndTag();
                        renderer.RenderEndTag();
                    }

                    #endregion


                    renderer.RenderEndTag();
                }

                #endregion

                #region Separator

                // This second separator precedes the View selector and is rendered in every view.
                renderer.AddAttribute(HtmlTextWriterAttribute.Class, "ms-separator");
                renderer.RenderBeginTag(HtmlTextWriterTag.Td);
                renderer.RenderEndTag();

                #endregion

                #region ViewSelector

                // This toolbar cell is always opened and closed; the View selector inside it is
                // written only when the page has a List, so a page without one gets an empty cell.
                renderer.AddAttribute(HtmlTextWriterAttribute.Class, "ms-toolbar");

                renderer.AddAttribute(HtmlTextWriterAttribute.Nowrap, "nowrap");
                renderer.RenderBeginTag(HtmlTextWriterTag.Td);

                if (page.List != null)
                {
                    renderer.AddAttribute(HtmlTextWriterAttribute.Border, "0");
                    renderer.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "0");
                    renderer.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
                    renderer.AddAttribute(HtmlTextWriterAttribute.Style, "margin-right: 4px");
                    renderer.RenderBeginTag(HtmlTextWriterTag.Table);
                    renderer.RenderBeginTag(HtmlTextWriterTag.Tr);

                    renderer.AddAttribute(HtmlTextWriterAttribute.Nowrap, "nowrap");
                    renderer.AddAttribute(HtmlTextWriterAttribute.Class, "ms-listheaderlabel");
                    renderer.RenderBeginTag(HtmlTextWriterTag.Td);
                    renderer.Write(rm.GetString("HistoryMenuControl.View"));
                    renderer.Write("&nbsp;");
                    renderer.RenderEndTag();

                    string viewMenuName = Guid.NewGuid().ToString();

                    renderer.AddAttribute(HtmlTextWriterAttribute.Nowrap, "nowrap");
                    renderer.AddAttribute(HtmlTextWriterAttribute.Class, "ms-viewselector");
                    renderer.AddAttribute("onmouseover", "this.className='ms-viewselectorhover'");
                    renderer.AddAttribute("onmouseout", "this.className='ms-viewselector'");

                    // Set name such that this can be found from client scripts
                    renderer.AddAttribute("id", viewMenuName);
                    renderer.RenderBeginTag(HtmlTextWriterTag.Td);

                    // Version history is offered only when the page has a File. Both lists then
                    // offer All, Completed and Running, in that order.
                    if (page.File != null)
                    {
                        operationItems = new MenuItemDescriptor[]{
                        new MenuItemDescriptor(
                            null,
                            "javascript:SVSetView('Version');",
                            rm.GetString("HistoryMenuControl.VersionHistory"),
                            null,null,null,null,"100"),
                        new MenuItemDescriptor(
                            null,
                            "javascript:SVSetView('All');",
                            rm.GetString("HistoryMenuControl.AllProcesses"),
                            null,null,null,null,"100"),
                        new MenuItemDescriptor(
                            null,
                            "javascript:SVSetView('Completed');",
                            rm.GetString("HistoryMenuControl.CompletedProcesses"),
                            null,null,null,null,"100"),
                        new MenuItemDescriptor(
                            null,
                            "javascript:SVSetView('Running');",
                            rm.GetString("HistoryMenuControl.RunningProcess"),
                            null,null,null,null,"100"),
                    };
                    }
                    else
                    {
                        operationItems = new MenuItemDescriptor[]{
                        new MenuItemDescriptor(
                            null,
                            "javascript:SVSetView('All');",
                            rm.GetString("HistoryMenuControl.AllProcesses"),
                            null,null,null,null,"100"),
                        new MenuItemDescriptor(
                            null,
                            "javascript:SVSetView('Completed');",
                            rm.GetString("HistoryMenuControl.CompletedProcesses"),
                            null,null,null,null,"100"),
                        new MenuItemDescriptor(
                            null,
                            "javascript:SVSetView('Running');",
                            rm.GetString("HistoryMenuControl.RunningProcess"),
                            null,null,null,null,"100"),
                    };
                    }

                    // The closed selector's label comes from the view request value. Version, All,
                    // Completed and Running each map to their own label, and a missing or
                    // unmatched value falls back to Running. Version maps to its label even when
                    // the page has no File.
                    string selItem = rm.GetString("HistoryMenuControl.RunningProcess");

                    switch (HttpContext.Current.Request["view"])
                    {
                        case "Version": selItem = rm.GetString("HistoryMenuControl.VersionHistory"); break;
                        case "All": selItem = rm.GetString("HistoryMenuControl.AllProcesses"); break;
                        case "Completed": selItem = rm.GetString("HistoryMenuControl.CompletedProcesses"); break;
                        case "Running": selItem = rm.GetString("HistoryMenuControl.RunningProcess"); break;
                    }

                    // The selector form: no drop-down flag, an arrow, popout, and the GUID id that
                    // links it to the cell.
                    MenuDescriptor view = new MenuDescriptor(
                        selItem,
                        false, // HasMenu,
                        true, // HasArrow,
                        null, // ImageCss,
                        "W", // MenuFlag,
                        true, //Popout,
                        viewMenuName,
                        operationItems
                        );

                    string viewMarkup = GetMenuMarkup(view);

                    renderer.Write(viewMarkup);
                    // These three close the View selector's cell, row and table; the enclosing
                    // toolbar cell is closed just after the if block.
                    renderer.RenderEndTag(); // Td
                    renderer.RenderEndTag(); // Tr
                    renderer.RenderEndTag(); // Table

                }
                renderer.RenderEndTag(); // Td

                
                #endregion

            #endregion
            #endregion

            #region End Tags

            // When the view is not Version, these close the toolbar row and table, then the cell,
            // row and outer table opened before the toolbar.
            renderer.RenderEndTag(); // Tr
            renderer.RenderEndTag(); // Table

            renderer.RenderEndTag(); // Td
            renderer.RenderEndTag(); // Tr
            renderer.RenderEndTag(); // Table

            #endregion

            renderer.Close();

            sw.Close();

            // The finished markup reaches the page only here, after the private writer and buffer
            // have been closed.
            output.Write(sw.ToString());
            trace_logger.Exiting();
        }
    }
}

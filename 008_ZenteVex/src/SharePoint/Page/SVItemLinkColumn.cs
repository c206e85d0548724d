/*
 * A DataGrid column template that renders each row as a hyperlink. InstantiateIn adds an empty
 * link, and BindData fills it once row data exists. The link text is taken from the named column.
 * The URL runs window.opener.SVSelectTemplate with the row's ID, the site, the library, a title
 * built from a resource string, and an optional name template, and then closes the window.
 */
using System;
using System.Text;

using System.Reflection;

using Microsoft.SharePoint.Utilities;
using System.Web.UI;
using System.Web.UI.WebControls;

using ZenteVex.SharePoint.Impl;

namespace ZenteVex.SharePoint.Page
{
    public class SVItemLinkColumn : ITemplate
    {

        private string name;
        private string site;
        private string documentLibrary;
        private string nameTemplateColumn;

        private static System.Resources.ResourceManager rm = new System.Resources.ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

        /// <summary>
        /// theName is the column shown as the link text; theNameTemplateColumn may be null or empty
        /// when there is no name template column.
        /// </summary>
        public SVItemLinkColumn(string theName, string theSite, string theDocumentLibrary, string theNameTemplateColumn)
        {
            name = theName;
            site = theSite;
            documentLibrary = theDocumentLibrary;
            nameTemplateColumn = theNameTemplateColumn;
        }
        public void InstantiateIn(System.Web.UI.Control container)
        {
            // create the hyperlink for the template
            HyperLink l = new HyperLink();
            // The row's data is not available when the template is instantiated, so filling the
            // link waits for DataBinding.
            l.DataBinding += new EventHandler(this.BindData);
            container.Controls.Add(l);
        }

        public void BindData(object sender, EventArgs e)
        {
            HyperLink l = (HyperLink)sender;
            // The link's naming container must be a DataGridItem whose DataItem is a DataRowView;
            // any other shape throws an InvalidCastException.
            DataGridItem container = (DataGridItem)l.NamingContainer;

            // A DBNull value passes this check, but its ToString is empty, so the text is empty
            // either way.
            if (null != ((System.Data.DataRowView)(container.DataItem))[name])
            {
                l.Text = SPEncode.HtmlEncode(((System.Data.DataRowView)(container.DataItem))[name].ToString());
            }
            else
            {
                l.Text = "";
            }

            // The resource format string receives the row's Title, and the result is shown to the
            // opener as the selected template.
            String title = String.Format(rm.GetString("DocumentLibraryTemplatesPage.SelectedTemplate"), ((System.Data.DataRowView)(container.DataItem))["Title"].ToString());
            
            String nameTemplate = "";
            // Reading a column that does not exist throws; this catch turns that failure into an
            // empty name template.
            try
            {
                // nameTemplateColumn might not be populated
                if (nameTemplateColumn != null && nameTemplateColumn.Length > 0)
                {
                    nameTemplate = ((System.Data.DataRowView)(container.DataItem))[nameTemplateColumn].ToString();
                }
            }
            catch (Exception)
            {
                nameTemplate = "";
            }

            // The row ID goes in unquoted as a number, and each string argument is script-encoded
            // and wrapped in single quotes.
            l.NavigateUrl = "javascript:window.opener.SVSelectTemplate(" + ((System.Data.DataRowView)(container.DataItem))["ID"].ToString() + ", '" +
            SPEncode.ScriptEncode(site) + "', '" + SPEncode.ScriptEncode(documentLibrary) + "', '" + SPEncode.ScriptEncode(title) + "', '" + SPEncode.ScriptEncode(SVUtility.SafeToString(nameTemplate))
            + "');javascript:window.close();";
        }
    }
}

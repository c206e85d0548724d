/*
 * Fills a DataGrid template column with labels that show one named field of each bound
 * DataRowView, HTML-encoded. Labels made in InstantiateIn get their text later, when data binding
 * raises BindData.
 */
using System;
using System.Data;

using System.Web.UI;
using System.Web.UI.WebControls;


namespace ZenteVex.SharePoint.Page
{
    public class SVItemColumn : ITemplate
    {
        string name;
        public SVItemColumn(string theName)
        {
            name = theName;
        }

        public void InstantiateIn(System.Web.UI.Control container)
        {

            Label lbl = new Label();
            lbl.DataBinding += new EventHandler(BindData);

            container.Controls.Add(lbl);
        }

        public void BindData(object sender, EventArgs e)
        {
            Label lbl = (Label)sender;
            // Assumes the label sits directly in a DataGridItem whose DataItem is a DataRowView;
            // other containers fail these casts.
            DataGridItem container = (DataGridItem)lbl.NamingContainer;

            if ((container.DataItem as DataRowView)[name] != null)
                lbl.Text = System.Web.HttpUtility.HtmlEncode((container.DataItem as DataRowView)[name].ToString());
            else
                lbl.Text = "";
        }
    }

}

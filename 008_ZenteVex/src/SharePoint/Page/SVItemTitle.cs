/*
 * A DataGrid header template with two rows. The top row holds a bold link button showing the
 * column name, plus an optional arrow image. The bottom row holds an auto-postback text box. A
 * click on the link calls the owning page's SortChanged, and a text change calls its
 * FilterChanged. Each call passes the control itself, so the page can tell columns apart by the
 * control IDs given to the constructor.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace ZenteVex.SharePoint.Page
{
    public class SVItemTitle : ITemplate
    {

        private string name;
        private string id;
        private string text;
        private string linkId;
        private string arrow;
        /// <summary>
        /// The page that receives sort and filter events; both handlers call it directly.
        /// </summary>
        private DocumentLibraryTemplatesPage page;

        public SVItemTitle(DocumentLibraryTemplatesPage thePage, string theColumnName, string theTextId, string theText, string theLinkId)
        {
            page = thePage;
            name = theColumnName;
            id = theTextId;
            text = theText;
            linkId = theLinkId;
        }

        /// <summary>
        /// Same as the shorter constructor but also takes an arrow image URL; the shorter one
        /// leaves arrow null, so no image is drawn.
        /// </summary>
        public SVItemTitle(DocumentLibraryTemplatesPage thePage, string theColumnName, string theTextId, string theText, string theLinkId, string theArrow)
        {
            page = thePage;
            name = theColumnName;
            id = theTextId;
            text = theText;
            linkId = theLinkId;
            arrow = theArrow;
        }

        public void InstantiateIn(System.Web.UI.Control container)
        {

            Table table = new Table();
            TableRow r = new TableRow();
            table.Rows.Add(r);
            TableCell c = new TableCell();
            r.Cells.Add(c);

            // text heading 
            LinkButton label = new LinkButton();
            // Giving the link a known ID lets SortChanged identify which column was clicked.
            label.ID = linkId;
            label.Click += new System.EventHandler(this.Label_Click);
            label.Font.Bold = true;
            label.Font.Name = "Tahoma";
            label.Font.Size = FontUnit.Medium;


            label.Text = name;
            c.Controls.Add(label);


            // The arrow image is added only when this instance was built with an arrow URL.
            if (arrow != null)
            {
                Image arrowImage = new Image();
                arrowImage.ImageUrl = arrow;
                c.Controls.Add(arrowImage);
            }


            r = new TableRow();
            table.Rows.Add(r);

            c = new TableCell();
            r.Cells.Add(c);


            TextBox label2 = new TextBox();
            label2.TextChanged += new System.EventHandler(this.TextBox_TextChanged);
            // The text box ID is what FilterChanged reads to find the column being filtered.
            label2.ID = id;

            // Prefills the box only when there is non-empty filter text.
            if (null != text && text.Length > 0)
            {
                label2.Text = text;
            }
            // Auto-postback makes TextChanged fire when the user leaves the box after editing,
            // without needing a separate submit.
            label2.AutoPostBack = true;

            c.Controls.Add(label2);

            container.Controls.Add(table);
        }

        /// <summary>
        /// Forwards the clicked link button to the page, which performs the sort.
        /// </summary>
        private void Label_Click(object sender, System.EventArgs e)
        {
            System.Web.UI.WebControls.LinkButton link = (System.Web.UI.WebControls.LinkButton)sender;

            page.SortChanged(link);
        }

        /// <summary>
        /// Forwards the changed text box to the page, which applies the filter.
        /// </summary>
        public void TextBox_TextChanged(object sender, EventArgs e)
        {
            TextBox tb = (System.Web.UI.WebControls.TextBox)sender;

            page.FilterChanged(tb);
        }

    }
}

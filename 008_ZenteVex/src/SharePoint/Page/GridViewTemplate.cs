/*
 * Builds the contents of GridView cells on demand. ASP.NET calls InstantiateIn for each cell that
 * uses this template, and the template type given to the constructor decides which controls are
 * added. Header types add a label with fixed text. Item types add a control whose text is filled
 * from the row's data item when the row is bound. The select-link type adds a link button and a
 * hidden field.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
namespace ZenteVex.SharePoint.Page
{
    public class GridViewTemplate : ITemplate
    {
        /// <summary>
        /// Set once by the constructor; it picks the branch taken in InstantiateIn.
        /// </summary>
        private TemplateType _templateType;
        /// <summary>
        /// Used as the header text and as the data field that the item bindings look up; it stays
        /// null when the one-argument constructor is used.
        /// </summary>
        private string _columnName;
        private string _columnDisplayName;

        //Overload to assign the value of the template type.
        public GridViewTemplate(TemplateType type)
        {
            _templateType = type;
        }

        //Overload to assign values fof template type and column name
        public GridViewTemplate(TemplateType type, string colname)
        {
            _templateType = type;
            _columnName = colname;
        }

        //Overload to assign value of template-type, column name, and display name.
        public GridViewTemplate(TemplateType type, string colname, string colDisplayName)
        {
            _templateType = type;
            _columnName = colname;
            _columnDisplayName = colDisplayName;
        }
        
        /// <summary>
        /// The method instantiate the control specified in the select statement.
        /// </summary>
        /// <param name="container">Container Control</param>
        void ITemplate.InstantiateIn(System.Web.UI.Control container)
        {
            switch (_templateType)
            {
                case TemplateType.FieldLookUpHeader:
                    Label lb = new Label();
                    lb.Text = _columnName;
                    container.Controls.Add(lb);
                    
                    break;

                case TemplateType.PageLookUpHeader:
                    Label lb1 = new Label();
                    lb1.Text = _columnDisplayName;
                    container.Controls.Add(lb1);
                    
                    break;

                case TemplateType.FieldLookUpItem:
                    HyperLink lb2 = new HyperLink();
                    // Text can't be set here because the row's data item is only available during
                    // binding, so the handler fills it in then.
                    lb2.DataBinding += new EventHandler(tb1_DataBinding);
                    container.Controls.Add(lb2);

                    break;

                case TemplateType.PageLookUpItem:

                    Label lb3 = new Label();
                    lb3.DataBinding += new EventHandler(lb1_DataBinding);
                    container.Controls.Add(lb3);

                    break;
                case TemplateType.PageLookUpSelectLink:

                    LinkButton linkButton = new LinkButton();
                    // Each GridViewRow is a naming container, so these fixed IDs don't clash
                    // between rows and can be found per row with FindControl.
                    linkButton.ID = "link";
           
                    HiddenField hidden = new HiddenField();
                    hidden.ID = "formXml";

                    container.Controls.Add(linkButton);
                    container.Controls.Add(hidden);
                    break;

            }
        }

        private void tb1_DataBinding(object sender, EventArgs e)
        {
            HyperLink lb2 = (HyperLink)sender;
            // The naming container is the row that holds the link, so its DataItem is that row's
            // record; the cast requires the template to be used inside a GridView.
            GridViewRow container = (GridViewRow)lb2.NamingContainer;

            Object o = DataBinder.Eval(container.DataItem, _columnName);
            // For a database null the text is left unset instead of being set to an empty value.
            if (o != System.DBNull.Value)
            {
                lb2.Text = o.ToString();
            }
         }

        
        /// <summary>
        /// Same as tb1_DataBinding, but for the Label added for PageLookUpItem cells.
        /// </summary>
        private void lb1_DataBinding(object sender, EventArgs e)
        {
            Label lb3 = (Label)sender;
            GridViewRow container = (GridViewRow)lb3.NamingContainer;

            Object o = DataBinder.Eval(container.DataItem, _columnName);
            if (o != System.DBNull.Value)
            {
                lb3.Text = o.ToString();
            }
        }
    }

}

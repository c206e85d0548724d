/*
 * Builds the cell content for one GridView column. When instantiated as an item template it adds a
 * Label whose ID is the column's data field name. For sortable columns it hooks data binding, so
 * the label shows that field of the row's data item, HTML-encoded.
 */
using System;

using System.Web;
using System.Web.Security;
using System.Reflection;

using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;

using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;

namespace ZenteVex.SharePoint.WebPart
{
    public class ProcessListGridViewTemplate : System.Web.UI.ITemplate
    {
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        private ListItemType _templateType;
        private string _columnTitle;
        private string _columnIndex;
        private bool _sortable;
        private StateBag _viewState;

        public ProcessListGridViewTemplate(ListItemType type, string ColumnTitle, string ColumnIndex, bool Sortable, StateBag ViewState)
        {
            _templateType = type;
            _columnTitle = ColumnTitle;
            _columnIndex = ColumnIndex;
            _sortable = Sortable;
            _viewState = ViewState;
        }

        void System.Web.UI.ITemplate.InstantiateIn(System.Web.UI.Control container)
        {
            trace_logger.Entering();
            System.Web.UI.WebControls.Label l;
            // Only ListItemType.Item adds a control; header, footer and other template types leave
            // the container empty.
            switch (_templateType)
            {
                case ListItemType.Item:
                    {
                        l = new Label();
                        l.ID = _columnIndex;

                        if (_sortable)
                        {
                            // Non-sortable columns get no handler, so their labels receive no text
                            // during binding.
                            l.DataBinding += new EventHandler(this.lb1_DataBinding);
                        }

                        container.Controls.Add(l);

                        break;
                    }
            }
            trace_logger.Exiting();
        }

        private void lb1_DataBinding(object sender, EventArgs e)
        {
            Label dataLabel = (Label)sender;
            // The label's naming container must be the GridViewRow, whose DataItem supplies the
            // bound record.
            GridViewRow container = (GridViewRow)dataLabel.NamingContainer;
            object dataValue = DataBinder.Eval(container.DataItem, _columnIndex);

            // DBNull leaves the label text empty instead of printing it.
            if (dataValue != System.DBNull.Value)
            {
                dataLabel.Text = HttpUtility.HtmlEncode(dataValue.ToString());
            }
        }
    }
}

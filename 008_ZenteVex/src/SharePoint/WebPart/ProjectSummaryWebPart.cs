/*
 * Renders the first item of a configured SharePoint list as an HTML form-style table. ListName,
 * ColumnarFields and SummaryFields are shared, editable web part settings; the last two hold
 * comma-separated field names. RenderWebPart finds the list on the context web and writes one
 * label/value row per columnar field. It then writes a nested table: a header row from the summary
 * entries, then a row of the matching field values. Values pass through stringFormat, which
 * formats by field type, and all text is HTML-encoded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Reflection;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;

namespace ZenteVex.SharePoint.WebPart
{
    [XmlRoot(Namespace = "ProjectSummary")]
    [DefaultProperty("Text")]
    [ToolboxData("<{0}:ProjectSummaryWebPart runat=server></{0}:ProjectSummaryWebPart>")]
    public class ProjectSummaryWebPart : Microsoft.SharePoint.WebPartPages.WebPart
    {
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private string _listName = "Project Summary";

        [Browsable(true)]
        [Category("Custom Properties")]
        [DefaultValue("Project Summary")]
        [FriendlyName("Summary List Name")]
        [Description("Enter name of Project Summary list.")]
        [WebPartStorage(Storage.Shared)]
        public string ListName {
            get {
                return _listName;
            }

            set {
                _listName = value;
            }
        }

        /// <summary>
        /// Split on commas without trimming, so a space after a comma becomes part of the field
        /// name looked up in the item.
        /// </summary>
        private string _columnar = "Title,Description,Owner,Program Manager,Marketing Manager,Current Phase,TO Date,MP Date";

        [Browsable(true)]
        [Category("Custom Properties")]
        [DefaultValue("Title,Description,Owner,Program Manager,Marketing Manager,Current Phase,TO Date,MP Date")]
        [FriendlyName("Show Column")]
        [Description("Enter list field names.")]
        [WebPartStorage(Storage.Shared)]
        public string ColumnarFields {
            get {
                return _columnar;
            }

            set {
                _columnar = value;
            }
        }

        /// <summary>
        /// The first entry is only the label of the summary row; entries from the second onward are
        /// field names, shown as column headers with their values beneath.
        /// </summary>
        private string _summary = "Business Summary,RD Cost,Project Cost,Total Sales,Average ASP,Average GM,Net Present Value";

        [Browsable(true)]
        [Category("Custom Properties")]
        [DefaultValue("Business Summary,RD Cost,Project Cost,Total Sales,Average ASP,Average GM,Net Present Value")]
        [FriendlyName("Show Summary")]
        [Description("Enter summary label and list field names.")]
        [WebPartStorage(Storage.Shared)]
        public string SummaryFields {
            get {
                return _summary;
            }

            set {
                _summary = value;
            }
        }

        protected override void RenderWebPart(HtmlTextWriter output)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled) {
                logger.Debug(@"ZenteVex Version: {0}", SVUtility.GetRevision());
            }

            string content = "";
            this.EnsureChildControls();

            content = "";

            content += "<table>";

            String _tdWidth = " width=100 nowrap ";

            try {
                string[] _columnarFields = _columnar.Split(',');
                string[] _SummaryFields = _summary.Split(',');

                SPWeb web = SPControl.GetContextWeb(this.Context);
                SPList list = null;
                try {
                    // A missing list makes the indexer throw; the message is written and the
                    // method returns before any table markup.
                    list = web.Lists[_listName];
                } catch (Exception) {
                    output.Write("<br><br>List '<b>" + SPHttpUtility.HtmlEncode(_listName) + "</b>' not found");
                    return;
                }

                SPListItemCollection items = list.Items;

                if (items != null && items.Count > 0) {
                    // Only the first item is shown, even when the list holds more.
                    SPListItem item = items[0];
                    SPFieldCollection fields = list.Fields;

                    String navURLBase = "<a href='" + web.Url + "/Lists/" + list + "/EditForm.aspx?ID=" + item.ID + "'>";

                    foreach (string _field in _columnarFields) {
                        content = content + "<tr><td class='ms-formlabel'>" + SPHttpUtility.HtmlEncode(_field) + "</td><td class='ms-formbody'>" +
                            SPHttpUtility.HtmlEncode(stringFormat((item[_field]), fields[_field])) + "</td></tr>";
                    }

                    // Example with the default setting: Business Summary labels the row, and the
                    // six remaining names become header cells followed by a row of their formatted
                    // values.
                    content = content + "<tr><td class='ms-formlabel'>" + SPHttpUtility.HtmlEncode(_SummaryFields[0]) + "</td><td class='ms-formlabel'><table><tr>";

                    for (int i = 1; i < _SummaryFields.Length; i++) {
                        content = content + "<td class='ms-formlabel'  " + _tdWidth + ">" + SPHttpUtility.HtmlEncode(_SummaryFields[i]) + "</td>";
                    }

                    content += "</tr>";
                    if (SummaryFields.Length > 0) {
                        content += "<tr>";
                        for (int i = 1; i < _SummaryFields.Length; i++) {
                            content = content + "<td class='ms-formbody' " + _tdWidth + ">" +
                                SPHttpUtility.HtmlEncode(stringFormat((item[_SummaryFields[i]]), fields[_SummaryFields[i]])) + "</td>";
                        }
                        content += "</tr>";
                    }
                    content += "</table></td></tr>";
                } else {
                    // The message is written before the content, and the empty table markup is
                    // still written after it.
                    output.Write("<br><br>No project list item was found.");
                }
            } catch (Exception ex) {
                // Any failure while building rows adds an error row with the full exception text,
                // HTML-encoded, and rendering continues with the partial content.
                content = content + "<tr><td>Error:</td><td>" + SPHttpUtility.HtmlEncode(ex.ToString()) + "</td></tr>";
            }

            content += "</table>";

            output.Write(content);
        }

        protected override void CreateChildControls()
        {
        }

        /// <summary>
        /// Converts a raw item value to display text by field type. Null gives an empty string,
        /// dates use the short date format, and currency and numbers use the current culture's C
        /// and N formats. Other types use ToString. The casts assume the stored types match, e.g. a
        /// Number value must be a double.
        /// </summary>
        private string stringFormat(Object o, SPField field)
        {
            string value = "";

            if (o == null) {
                return value;
            }

            switch (field.Type) {
                case SPFieldType.DateTime: {
                        DateTime dtvalue = (DateTime)o;
                        value = dtvalue.ToShortDateString();
                        break;
                    }

                case SPFieldType.Currency: {
                        double dvalue = (double)o;
                        value = dvalue.ToString("C");
                        break;
                    }

                case SPFieldType.Number: {
                        double dvalue = (double)o;
                        value = dvalue.ToString("N");
                        break;
                    }

                case SPFieldType.User: {
                        value = (string)o;
                        // User values are stored as id;#name, so the text after the first ;# is
                        // kept: 5;#Admin becomes Admin, and values without the separator are shown
                        // whole.
                        int index = value.IndexOf(";#");
                        if (index > -1) {
                            value = value.Substring(index + 2);
                        }
                        break;
                    }

                default: {
                        value = o.ToString();
                        break;
                    }
            }

            return value;
        }
    }
}

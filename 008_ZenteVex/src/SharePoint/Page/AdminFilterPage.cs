/*
 * Builds an HTML drop-down of the distinct values in one column of a cached DataTable, for
 * filtering a view by that field. The request's ViewId picks the table from the page Cache, and
 * FieldInternalName picks the column. When the id or the cached table is missing, an empty string
 * is returned. The markup is written through an HtmlTextWriter over a StringWriter and then
 * flattened to a single line.
 */
using System;
using System.Reflection;
using System.Collections;
using System.Linq;
using System.ServiceModel;
using System.Web;
using System.Web.Services;
using System.Text;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.Hosting;
using System.Security.Policy;
using System.IO;
using System.Data;
using System.Resources;
using ZenteVex.Core;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Net.Mail;
using ZenteVex.Core;
using ZenteVex.WorkFlow;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;
namespace ZenteVex.SharePoint.Page
{
    public class AdminFilterPage : WorkflowPageBase
    {
        /// <summary>
        /// Logger categories come from the declaring type's full name, and the trace and timer
        /// loggers add the "Trace." and "Timer." prefixes, which gives three distinct categories.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// Localized strings, such as the label of the first option, come from the
        /// ZenteVex.ZenteVex resources embedded in this assembly.
        /// </summary>
        private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

        protected string GetDistinctValues()
        {

            StringWriter writer = new StringWriter();
            string viewId = Request["ViewId"];
            if(null != viewId && viewId.Length > 0) {
                // A missing cache entry yields null, and the method then returns an empty string.
                DataTable table = (DataTable)Cache[viewId];
                if(null != table) {
                    string fieldName = Request["FieldInternalName"];
                    // Create an HtmlTextWriter that writes to the StringWriter.  
                    HtmlTextWriter textWriter = new HtmlTextWriter(writer);

                    // Now use HTMLTextWriter methods to write out  
                    // the HTML to the string.  
                    textWriter.AddAttribute(HtmlTextWriterAttribute.Id, "diidFilter" + fieldName);
                    textWriter.AddAttribute(HtmlTextWriterAttribute.Title, "Filter By " + fieldName);
                    // The field name is escaped as a JavaScript string literal because it sits
                    // inside a quoted handler argument; the handler passes the chosen option's
                    // value and index to FilterField.
                    textWriter.AddAttribute(HtmlTextWriterAttribute.Onchange, "FilterField(\"{0D2FCCD6-B0C3-4146-BA41-016CED6C11F8}\", \"" + SPHttpUtility.EcmaScriptStringLiteralEncode(fieldName) + "\",this.options[this.selectedIndex].value, this.selectedIndex);");
                    textWriter.AddAttribute(HtmlTextWriterAttribute.Dir, String.Empty);
                    textWriter.RenderBeginTag(HtmlTextWriterTag.Select);
                    // Hashtable keys collect the distinct values, because equal boxed values, such
                    // as two cells both holding 5, land on the same key.
                    Hashtable ht = new Hashtable();
                    foreach(DataRow row in table.Rows) {
                        object val = row[fieldName];
                        // Dates are cut to the day by formatting them with the short date pattern
                        // and parsing them back under the current culture. So cells at 09:00 and
                        // 14:30 on the same day both become midnight and share one key.
                        if(val is DateTime) {
                            string dStr = ((DateTime)val).ToString("d");
                            val = DateTime.Parse(dStr);
                        }
                        ht[val] = 1;
                    }
                    ArrayList tmpAl = new ArrayList();
                    // DBNull cells are dropped. A DataTable column holds one type besides DBNull,
                    // so the remaining values can be sorted with the default comparer.
                    foreach(object val in ht.Keys) {
                        if(!(val is DBNull)) tmpAl.Add(val);
                    }
                    tmpAl.Sort();
                    // The first option has an empty value and the localized "All" label, and it
                    // starts selected.
                    textWriter.AddAttribute(HtmlTextWriterAttribute.Selected, "selected");
                    textWriter.AddAttribute(HtmlTextWriterAttribute.Value, String.Empty);
                    textWriter.RenderBeginTag(HtmlTextWriterTag.Option);
                    textWriter.Write(rm.GetString("SharePoint.Page.AdminFilterPage.All"));
                    textWriter.RenderEndTag();
                    foreach(object val in tmpAl) {
                        // Each option's value and text are the value's ToString, so a date shows
                        // with its midnight time in the current culture's general format.
                        textWriter.AddAttribute(HtmlTextWriterAttribute.Value, val.ToString());
                        textWriter.RenderBeginTag(HtmlTextWriterTag.Option);
                        textWriter.WriteEncodedText(val.ToString());
                        textWriter.RenderEndTag();
                    }
                    textWriter.RenderEndTag();
                    textWriter.Close();
                }
            }
            writer.Close();
            String retString = writer.ToString();
            // Carriage returns, line feeds and tabs, including the indentation the HtmlTextWriter
            // adds, are removed so the markup comes back on one line.
            retString = retString.Replace("\r", String.Empty);
            retString = retString.Replace("\n", String.Empty);
            retString = retString.Replace("\t", String.Empty);

            return retString;
        }
    }


}

/*
 * Serves a lookup popup for a form field. Page_Load reads the request parameters and loads the
 * form, then finds the data object for the requested view and field. Under elevated privileges it
 * runs the lookup and stores the returned rows, display rows, column captions and field names in
 * instance fields. GetMarkup reads those fields, so it relies on Page_Load having run first. With
 * exactly one display row, the generated script sends that row to SVFormSetLookupField on the
 * opener window and closes the popup. Otherwise it renders a table whose links, or checkboxes when
 * multiple selection is allowed, send the chosen rows back the same way.
 */
using System;
using System.Data.SqlClient;


using System.IO;
using System.ComponentModel;
using System.Collections;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;

using System.Reflection;
using ZenteVex.SVCore;
using ZenteVex.Core;
using System.Xml;
using ZenteVex.Form;

namespace ZenteVex.SharePoint.Page
{
    /// <summary>
    /// Displays a simple popup window to allow users to do lookups.
    /// </summary>
    public class LookupPage : WorkflowPageBase
    {
        #region Member variables

        /// <summary>
        /// Static loggers shared by every instance, named after the declaring type's full name; the
        /// Trace. and Timer. prefixes give separate categories, and Entering/Exiting calls go to
        /// the Trace. one.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// Localized strings come from the ZenteVex.ZenteVex resource in this assembly; they supply
        /// the default table title and the multi-select link text.
        /// </summary>
        private static System.Resources.ResourceManager rm = new System.Resources.ResourceManager("ZenteVex.ZenteVex", System.Reflection.Assembly.GetExecutingAssembly());

        /// <summary>
        /// Copied from SVWindowTitle and written, script-encoded, into document.title in both
        /// branches of GetMarkup.
        /// </summary>
        private String windowTitle = "";
        /// <summary>
        /// Copied from SVTableTitle; when null or empty, GetMarkup falls back to the resource
        /// title.
        /// </summary>
        private String tableTitle = "";

        /// <summary>
        /// Column captions for the results table; when null, no inner table is rendered and
        /// theValues stays empty.
        /// </summary>
        private String[] columns;
        /// <summary>
        /// Field names emitted as the theFields script array and paired with every returned row
        /// through sv_lookup_row.
        /// </summary>
        private String[] fields;
        private String[] databaseColumns;
        /// <summary>
        /// Raw values, one String[] per result; entry i belongs to displayRows[i], and these
        /// values, not the display strings, are sent to the opener.
        /// </summary>
        private ArrayList rows;
        /// <summary>
        /// Display strings per result; its count decides between sending the single row at once and
        /// showing the table.
        /// </summary>
        private ArrayList displayRows;
        /// <summary>
        /// True only when SVAllowMultiple is exactly "true"; any other value, including a missing
        /// parameter, means single selection.
        /// </summary>
        private Boolean allowMultiple;
        private Boolean append;
        /// <summary>
        /// XPath of the posted element whose SVFormElementId matches the request; stays null when
        /// no element matches.
        /// </summary>
        private String formElementXPath;

        #endregion

        #region Variables

        /// <summary>
        /// Built in OnInit from the current web URL and passed to GetForm in Page_Load.
        /// </summary>
        private ZenteVex.SVCore.SVConfigurationContext configurationContext;

        #endregion

        #region Get markup

        //
        // Returns markup and script based on the parameters that were posted.  
        //

        protected String GetMarkup()
        {
            trace_logger.Entering();
            try
            {
                #region Create markup and script buffers

                // Markup and script are built separately and joined at the end, markup first.
                StringWriter theMarkup = new StringWriter();
                StringWriter theScript = new StringWriter();

                #endregion

                #region Create script to store information in local arrays

                theScript.WriteLine("<script language=\"javascript\">");

                // For fields {"Title","Id"} this writes var theFields = new Array('Title','Id');
                // each value is script-encoded inside single quotes.
                theScript.Write("var theFields = new Array(");
                for (int i = 0; i < fields.Length; i++)
                {
                    theScript.Write("'" + SPEncode.ScriptEncode(fields[i]) + "'");
                    // A comma goes only between elements, so the array literal has no trailing
                    // comma.
                    if (i < (fields.Length - 1))
                    {
                        theScript.Write(",");
                    }
                }
                theScript.WriteLine(");");

                // With one result there is nothing to choose, so no table is built and the script
                // returns the row and closes the window; a null displayRows falls to the table
                // branch.
                if (displayRows != null && displayRows.Count == 1)
                {
                    // The raw row from rows, not the display row, is what the opener receives.
                    String[] theRow = (String[])rows[0];
                    theScript.Write("var theNewRow = new Array(");
                    for (int i = 0; i < theRow.Length; i++)
                    {
                        theScript.Write("'" + SPEncode.ScriptEncode(theRow[i]) + "'");
                        if (i < (theRow.Length - 1))
                        {
                            theScript.Write(",");
                        }
                    }
                    theScript.WriteLine(");");

                    // The single row is wrapped in an array so the opener gets the same shape as
                    // from the multi-select path.
                    theScript.WriteLine("var a = new Array();");
                    theScript.WriteLine("a.push(new sv_lookup_row(theFields, theNewRow));");

                    // append.ToString() yields "True" or "False"; ToLower turns it into a
                    // JavaScript boolean literal.
                    theScript.WriteLine("window.opener.SVFormSetLookupField(a, theFields, '" + formElementXPath + "', " + append.ToString().ToLower() + ");");

                    theScript.WriteLine("window.close();");
                }
                else
                {
                    String theTableTitle = tableTitle;
                    if (theTableTitle == null || theTableTitle.Length == 0)
                    {
                        theTableTitle = rm.GetString("SharePoint.Page.LookupPage.Title");
                    }

                    // Filled below with one raw row per table row, so theValues[i] matches the
                    // i-th displayed row.
                    theScript.WriteLine("var theValues = new Array();");
                    theMarkup.WriteLine("\r\n" +
                        "<table width=\"100%\"  border=\"0\" align=\"center\" cellpadding=\"0\" cellspacing=\"0\">\r\n" +
                        "  <tr>\r\n" +
                        "    <td valign=\"middle\" class=\"tableHeader\"><div class=\"tableHeaderText\"><img src=\"/_layouts/images/lookupPopIcon.gif\" class=\"tableHeaderIcon\">&nbsp;&nbsp;" + SPEncode.HtmlEncode(theTableTitle) + "</div></td>\r\n" +
                        "  </tr>\r\n");
                    // Multi-select adds a link that calls the SVFormInternalSetLookupFields
                    // function defined in the same script block.
                    if (allowMultiple)
                    {
                        theMarkup.WriteLine("<tr><td class=\"sv-text\" align=\"center\"><a href=\"javascript:SVFormInternalSetLookupFields();\">" + rm.GetString("SharePoint.Page.LookupPage.SetLookupFields") + "</a></td></tr>");

                        theScript.WriteLine("function SVFormInternalSetLookupFields() {");
                        // The generated function walks every INPUT element on the page and uses
                        // its position i to index theValues, so the checkboxes must be the only
                        // INPUT elements and must appear in row order.
                        theScript.WriteLine("var theElements = document.getElementsByTagName(\"INPUT\");");
                        theScript.WriteLine("var theSelectedValues = new Array();");
                        theScript.WriteLine("for(var i = 0; i < theElements.length; i++) {");
                        theScript.WriteLine("if(theElements[i].checked) {");
                        theScript.WriteLine("theSelectedValues.push(new sv_lookup_row(theFields, theValues[i]));");
                        theScript.WriteLine("}}");
                        // The opener is called only when at least one box is checked; the window
                        // closes either way.
                        theScript.WriteLine("if(theSelectedValues.length > 0) { window.opener.SVFormSetLookupField(theSelectedValues, theFields, '" + formElementXPath + "', " + append.ToString().ToLower() + "); } window.close(); }");
                    }
                    theMarkup.WriteLine("<tr><td>");
                    if (columns != null)
                    {
                        theMarkup.WriteLine("<table width=\"100%\">");
                        theMarkup.WriteLine("<tr>");
                        // A blank header cell sits above the checkbox column so the captions line
                        // up with their data.
                        if (allowMultiple)
                        {
                            theMarkup.WriteLine("<td class=\"columnHeader\">&nbsp;</td>");
                        }
                        for (int i = 0; i < columns.Length; i++)
                        {
                            theMarkup.Write("<td class=\"columnHeader\"><div class=\"columnHeaderText\">");
                            theMarkup.Write(SPEncode.HtmlEncode(columns[i]));
                            theMarkup.WriteLine("</div></td>");
                        }
                        theMarkup.WriteLine("</tr>");

                        #region Output display strings

                        // Each pass writes the table row from displayRows[i] and pushes rows[i]
                        // into theValues, keeping both indexes aligned; rows must hold at least as
                        // many entries as displayRows.
                        for (int i = 0, x = displayRows.Count; i < x; i++)
                        {
                            theMarkup.WriteLine("<tr>");
                            if (allowMultiple)
                            {
                                // The checkbox has no id or value; the generated function
                                // identifies it only by its position.
                                theMarkup.Write("<td class=\"columnResultsText\"><input type=\"checkbox\"></td>");
                            }
                            String[] theRow = (String[])displayRows[i];
                            for (int ii = 0; ii < theRow.Length; ii++)
                            {
                                theMarkup.Write("<td class=\"columnResultsText\">");
                                // Clicking a cell sends theValues[i], the raw row for this table
                                // row, to the opener and closes the popup.
                                theMarkup.Write("<a class=\"columnResultsText\" href=\"javascript:var a = new Array();" +
                                    " javascript:a.push(new sv_lookup_row(theFields, theValues[" + i + "]));" +
                                    " javascript:window.opener.SVFormSetLookupField(a, theFields, '" + formElementXPath + "', " + append.ToString().ToLower() + ");" +
                                    " javascript:window.close();\">");
                                theMarkup.Write(SPEncode.HtmlEncode(theRow[ii]));
                                if (ii == 0)
                                {
                                    theMarkup.Write("</a>");
                                }
                                theMarkup.Write("</td>");
                                theMarkup.WriteLine("");
                            }
                            theMarkup.WriteLine("</tr>");

                            // theRow is reused to hold the raw row that becomes the script entry
                            // for this table row.
                            theRow = (String[])rows[i];
                            theScript.Write("theNewRow = new Array(");
                            for (int ii = 0; ii < theRow.Length; ii++)
                            {
                                theScript.Write("'" + SPEncode.ScriptEncode(theRow[ii]) + "'");
                                if (ii < (theRow.Length - 1))
                                {
                                    theScript.Write(",");
                                }
                            }
                            theScript.WriteLine(");");
                            theScript.WriteLine("theValues.push(theNewRow);");
                        }

                        #endregion

                        theMarkup.WriteLine("</table>");
                    }
                    
                    theMarkup.WriteLine("</td></tr></table>");
                    theMarkup.Close();
                }
                // The window title is set in both branches.
                theScript.WriteLine("document.title = '" + SPEncode.ScriptEncode(windowTitle) + "';");
                theScript.WriteLine("</script>");
                theScript.Close();

                // In the single-row case theMarkup is empty, so only the script block is returned.
                String theReturn = theMarkup.ToString() + "\r\n" + theScript.ToString();

                if (logger.IsDebugEnabled)
                {
                    // The full generated output is logged only when debug logging is on.
                    logger.Debug("Return: {0}", theReturn);
                }

                trace_logger.Exiting();

                return theReturn;

                #endregion
            }
            catch (Exception e)
            {
                // Errors are logged with their full text before being rethrown.
                logger.Error("Exception thrown: {0}", e.ToString());
                throw e;
            }
        }
        #endregion

        #region Page_Load
        /// <summary>
        /// Registered as the Load handler in InitializeComponent; it fills the fields GetMarkup
        /// reads, and they stay unset when no data object or lookup result is found.
        /// </summary>
        private void Page_Load(object sender, System.EventArgs ev)
        {
            trace_logger.Entering();

            try
            {
                // Both factories are resolved from InstanceFactory by interface type.
                IFormSourceFactory theFormSourceFactory = (IFormSourceFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IFormSourceFactory));
                SPWeb theCurrentWeb = SPControl.GetContextWeb(Context);

                #region Get configuration
                
                IConfigurationFactory theConfigurationFactory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
                // This configuration is passed to ProcessLookup, while GetForm uses the context
                // built in OnInit from the same web URL.
                ZenteVex.SVCore.SVConfigurationContext theConfigurationContext = new SVConfigurationContext(theCurrentWeb.Url);
                IConfiguration theConfiguration = theConfigurationFactory.GetConfiguration(theConfigurationContext);

                #endregion

                IFormSource theFormSource = theFormSourceFactory.GetFormSource(theCurrentWeb.Url);

                #region Retrieve form
                
                // Backslashes in this reference become semicolons before it is wrapped in a
                // FormIdentifier, so a\b is looked up as a;b.
                String theFormReference = Request["SVFormReference"];

                String theReferenceId = Request["SVReferenceId"];
                String theXml = Request["SVXml"];

                // Both flags are exact string comparisons, so "True" or "1" count as false.
                allowMultiple = Request["SVAllowMultiple"] == "true";
                append = Request["SVAppend"] == "true";

                windowTitle = Request["SVWindowTitle"];
                tableTitle = Request["SVTableTitle"];

                IForm theForm = theFormSource.GetForm(configurationContext, new FormIdentifier(theFormReference.Replace(@"\", ";")), true);

                // A null data object means no lookup runs.
                IFormDataObject theFormDataObject = theForm.GetDataObjectByFieldName(Request["SVViewName"], Request["SVField"]);

                LookupInfo theLookupInfo = null;
                if (theFormDataObject != null)
                {
                    // The delegate's results reach the page only through assignments to instance
                    // fields and formElementXPath.
                    SPSecurity.CodeToRunElevated theDelegate = new SPSecurity.CodeToRunElevated(delegate()
                    {
                        // Site and web are opened from the current web's ids; the using block
                        // disposes the pair when the delegate ends.
                        using (SiteWebPair theSiteWebPair = SVCoreUtility.GetSiteWebPair(theCurrentWeb.Site.ID, theCurrentWeb.ID))
                        {
                            SPSite theCurrentSite = theSiteWebPair.Site;
                            SPWeb theCorrectWeb = theSiteWebPair.Web;

                            SPListItem theListItem = null;

                            // A list item is loaded only for a non-empty reference id; otherwise
                            // ProcessLookup receives null.
                            if (theReferenceId != null && theReferenceId.Length > 0)
                            {
                                theListItem = SharePoint.Impl.SVUtility.GetListItem(theReferenceId, theCorrectWeb);
                            }
                            String formElementId = Request["SVFormElementId"];
                            #region Retrieve lookup information

                            XmlDocument theXmlDocument = new XmlDocument();
                            // With no resolver, external resources referenced by the posted XML
                            // are not fetched during parsing.
                            theXmlDocument.XmlResolver = null;
                            theXmlDocument.LoadXml(theXml);
                            FormUtility.LoadXmlNamespace(theXmlDocument);

                            // Finds the first element anywhere in the posted XML whose
                            // SVFormElementId attribute equals the request value.
                            XmlNode theNode = theXmlDocument.SelectSingleNode("//*[@SVFormElementId='" + formElementId + "']");
                            if (theNode != null)
                            {
                                formElementXPath = FormUtility.GetXPath(theNode, true);
                            }

                            // The search key goes through SafeToString; the other values are
                            // passed as read from the request.
                            theLookupInfo = theFormDataObject.ProcessLookup(Request["SVViewName"],
                                                                            Request["SVFormReference"],
                                                                            Request["SVField"],
                                                                            SharePoint.Impl.SVUtility.SafeToString(Request["SVSearchKey"]),
                                                                            theListItem,
                                                                            Request["SVFormElementId"],
                                                                            theXml,
                                                                            theConfiguration);

                            // The result's arrays are copied to the fields GetMarkup uses.
                            if (theLookupInfo != null)
                            {
                                rows = theLookupInfo.rows;
                                displayRows = theLookupInfo.displayRows;
                                databaseColumns = theLookupInfo.databaseColumns;
                                columns = theLookupInfo.columns;
                                fields = theLookupInfo.fields;
                            }
                            else
                            {
                                logger.Warn("ProcessLookup returned null.");
                            }

                            #endregion
                        }
                    });
                    SVCoreUtility.RunWithElevatedPrivileges(theDelegate);
                }
                #endregion
            }
            catch (Exception e)
            {
                logger.Error("Exception thrown: {0}", e.ToString());
                throw e;
            }

            trace_logger.Exiting();
        }
        #endregion

        #region Web Form Designer generated code
        /// <summary>
        /// Registers the Load handler and builds configurationContext before base.OnInit, so the
        /// context already exists when Page_Load runs.
        /// </summary>
        override protected void OnInit(EventArgs e)
        {
            //
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            //
            InitializeComponent();
            configurationContext = new ZenteVex.SVCore.SVConfigurationContext(SPControl.GetContextWeb(Context).Url);

            base.OnInit(e);
        }
		
        /// <summary>
        ///		Required method for Designer support - do not modify
        ///		the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {    
            this.Load += new System.EventHandler(this.Page_Load);
        }
        #endregion
    }
}

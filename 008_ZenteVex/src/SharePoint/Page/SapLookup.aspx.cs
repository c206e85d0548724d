/*
 * Shows a popup list of lookup values for one form field and hands the chosen value back to the
 * window that opened it. On the first request, Page_Load reads the request parameters, loads the
 * form, gets search results and a binding name from LookupHelper.ProcessF4HelpClick, finds the
 * XPath of the target element in the posted XML, and binds the results to GridView1. During
 * binding, GridView1_RowDataBound turns each row's two links into javascript: URLs that call
 * SVFormSetLookupField on window.opener and then close the popup. When the search fails, the
 * script-encoded message is kept in strException, and GetJavaScript writes an alert that closes
 * the window.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Resources;
using System.IO;
using System.Xml;
using System.ComponentModel;
using System.Data;
using ZenteVex.SVCore;


using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

using ZenteVex.Core;
using ZenteVex.Form;

using ZenteVex.SharePoint.Impl;

namespace ZenteVex.SharePoint.Page
{
    public class SapLookupPage : ZenteVex.SharePoint.Page.WorkflowPageBase
    {

        private static SVLogger logger       = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", System.Reflection.Assembly.GetExecutingAssembly());

        private string[] columns;
        protected System.Web.UI.WebControls.GridView GridView1;
        protected System.Web.UI.WebControls.Label lblHeading;
        /// <summary>
        /// Holds one XPath built from the search result's binding; each row's script sends it as
        /// the theFields array.
        /// </summary>
        private  string[] fields;
        private  string[] databaseColumns;
        
        private ArrayList rows;
        private ArrayList displayRows;
        /// <summary>
        /// A non-empty value marks a failed search. GetJavaScript and GridView1_PreRender both read
        /// it.
        /// </summary>
        private string strException = string.Empty;
        private string windowTitle = "";
        private string tableTitle = "";

        private bool allowMultiple;
        private bool append;
        
        /// <summary>
        /// XPath of the element whose SVFormElementId matches the request. It stays null when no
        /// element matches and is passed to the opener unchanged.
        /// </summary>
        private string formElementXPath;

        /// <summary>
        /// Created in OnInit and passed to form.GetForm.
        /// </summary>
        private ZenteVex.SVCore.SVConfigurationContext configurationContext;

        /// <summary>
        /// Hidden input that carries the page size to the client.
        /// </summary>
        protected System.Web.UI.HtmlControls.HtmlInputHidden hdnPageSize;

        /// <summary>
        /// Builds a script that alerts the pending error message and closes the window;
        /// returns an empty string when there is no error.
        /// </summary>
        protected string GetJavaScript()
        {
            StringWriter sb = new StringWriter();
            string strRetVal = string.Empty;

            trace_logger.Entering();

            try
            {
                // The opening tag is always written to the buffer, but the buffer is only returned
                // when an error is pending, so the no-error result is an empty string.
                sb.WriteLine("<script language=\"javascript\">");

                if (strException != null && strException.Length > 0)
                {
                   
                    // Single quotes are stripped so the message cannot end the alert's string
                    // literal; for example, "can't find" becomes "cant find".
                    strException = strException.Replace("'", "");
                    sb.WriteLine(string.Format("alert('{0}');", strException));
                    sb.WriteLine("window.close();");
                    sb.Write("</script>");
                    sb.Close();
                    trace_logger.Exiting();
                    strRetVal = sb.ToString();
                }
            }
            catch (Exception e)
            {
                logger.Error(@"Exception thrown: {0}", e.ToString());
                throw;
            }
            return strRetVal;
        }

        /// <summary>
        /// All work happens on the first request only; on postbacks the page does nothing here.
        /// </summary>
        private void Page_Load(object sender, System.EventArgs ev)
        {
            trace_logger.Entering();

            try
            {

                if (!this.Page.IsPostBack)
                {
                    IFormSourceFactory form_factory = (IFormSourceFactory)InstanceFactory.GetInstance().GetClassInstance(typeof (IFormSourceFactory));

                    SPWeb webContext                = SPControl.GetContextWeb(Context);

                    IConfigurationFactory cf        = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof (IConfigurationFactory));
                    SVConfigurationContext ctx      = new SVConfigurationContext(webContext.Url);
                    IConfiguration         config   = cf.GetConfiguration(ctx);

                    IFormSource form                = form_factory.GetFormSource(webContext.Url);

                    string     formReference        = Request["SVFormReference"];

                    string     referenceId          = Request["SVReferenceId"];
                    string     xml                  = Request["SVXml"];

                    string strAllowMultiple = Request["SVAllowMultiple"];
                    // Only the exact lowercase string "true" sets the flag; "True" or a missing
                    // value gives false. The append flag below follows the same rule.
                    this.allowMultiple = (strAllowMultiple != null && strAllowMultiple == "true") ? true : false;

                    string strAppend = Request["SVAppend"];
                    this.append = (strAppend != null && strAppend == "true") ? true : false;

                    this.windowTitle        = Request["SVWindowTitle"];
                    this.tableTitle         = Request["SVTableTitle"];

                    // Backslashes in the form reference become semicolons before the identifier is
                    // built; for example, "lib\form" becomes "lib;form".
                    form.GetForm(   this.configurationContext,
                                    new FormIdentifier(formReference.Replace("\\",";")),
                                    true);

                    // Failures from here on are shown to the user as an alert that closes the
                    // popup, instead of an error page.
                    try
                    {
                        string formElementId    = Request["SVFormElementId"];
                        
                        // This call will create searchresults from LOB

                        Hashtable searchResults = LookupHelper.ProcessF4HelpClick(  Request["SVViewName"], 
                                                                                    formReference, 
                                                                                    Request["SVField"], 
                                                                                    formElementId, 
                                                                                    xml,
                                                                                    Request["SVFormLibraryName"]);

                        // These defaults apply when the search omits PageSize or TotalRecords.
                        int pageSize = 100;
                        int totalRecords = 500;

                        //Page size can be returned from F4Help
                        if(searchResults["PageSize"]!=null)
                        {
                            pageSize = Convert.ToInt32(searchResults["PageSize"]);
                        }

                        //Total records can be returned from F4Help
                        if(searchResults["TotalRecords"]!=null)
                        {
                            totalRecords = Convert.ToInt32(searchResults["TotalRecords"]);
                        }

                        hdnPageSize.Value=pageSize.ToString();



                       
                        // The result must be an ArrayList; the same list serves as rows,
                        // displayRows and the grid's data source.
                        ArrayList arr1 = (ArrayList)searchResults["SearchResult"];

                        rows              = arr1;
                        displayRows       = arr1;


                        databaseColumns   = new string[] {"Field Value","Field Description"}; // database column names
                        columns           = new string[] {"Field Value","Field Description"}; // display names


                        
                        
                        // get binding

                        /*
                         * This is to bring the 'binding' generated from LOB.
                         * We know that as soon as we hit search, its likely that .NET Type of Return Param(Search Results Param) may or may not be known.
                         * So for someone in future coming here, the answer wisely lies in returning a String.
                         * Any soln. like object[] would lead to further changes in absolutely everything.
                         */
                        string colName2 = "//my:" + searchResults["Binding"].ToString();

                        // For a binding "Vendor", the field XPath is "//my:Vendor".
                        fields              = new string[] {colName2};

                        // find the lookup element in the form XML
                        XmlDocument xmlDoc  = new XmlDocument();
                        // With no resolver, the posted form XML cannot pull in external DTDs or
                        // entities.
                        xmlDoc.XmlResolver  = null;
                        xmlDoc.LoadXml(xml);
                        XmlNode lookupNode  = null;
                        // Ids are compared in code instead of inside the XPath, so quotes in the
                        // id cannot alter the query. The first element in document order wins, and
                        // a null id matches an empty attribute.
                        string wantedElementId = formElementId ?? "";
                        foreach ( XmlNode candidate in xmlDoc.SelectNodes("//*[@SVFormElementId]") )
                        {
                            XmlAttribute idAttribute = candidate.Attributes["SVFormElementId"];
                            if ( idAttribute != null && idAttribute.Value == wantedElementId )
                            {
                                lookupNode = candidate;
                                break;
                            }
                        }
                        if ( lookupNode != null ) {
                            formElementXPath = FormUtility.GetXPath(lookupNode, true);
                        }

                        // With a totalRecords of 500, for example, exactly 500 rows add the
                        // max-limit warning, while 499 rows show only the count. Zero rows leave
                        // the heading unchanged.
                        if (displayRows.Count > 0)
                        {

                            lblHeading.Text = "Search Result : " + (displayRows.Count) + " record(s) found.";

                            if (displayRows.Count >= totalRecords)
                            {
                                lblHeading.Text = lblHeading.Text + " Search has reached its max. limit, please consider to refine your search.";
                            }
                        }

                        // DataBind raises GridView1_RowDataBound once per row, which needs fields
                        // and formElementXPath to be set already.
                        GridView1 = (System.Web.UI.WebControls.GridView)Page.FindControl("GridView1");

                        GridView1.DataSource   = arr1;
                        GridView1.DataBind();
                    }
                    catch(Exception e)
                    {
                        logger.Error(@"Exception thrown: {0} ",e.ToString());
                        // The message is script-encoded before GetJavaScript strips its quotes,
                        // and the alert is written straight into the response.
                        strException       = SPEncode.ScriptEncode(e.Message);
                        Response.Write(GetJavaScript());
                    }
                }
            }
            catch ( Exception e )
            {
                logger.Error(@"Exception thrown: {0} ",e.ToString());
                throw;
            }

            trace_logger.Exiting();
        }

        protected override void OnInit(EventArgs e)
        {
            InitializeComponent();
            configurationContext = new ZenteVex.SVCore.SVConfigurationContext(SPControl.GetContextWeb(Context).Url);
            base.OnInit(e);
        }

        private void InitializeComponent()
        {    
            this.Load += new System.EventHandler(this.Page_Load);
        }

        /// <summary>
        /// Only when no error is pending does the header row render inside a thead section.
        /// </summary>
        protected void GridView1_PreRender(object sender, System.EventArgs e)
        {
            if ( GridView1 != null )
            {
                if ( ((strException != null && strException.Length != 0)) == false )
                {
                    GridView1.UseAccessibleHeader = false;
                    if ( GridView1.HeaderRow != null )
                    {
                        GridView1.HeaderRow.TableSection = TableRowSection.TableHeader;
                    }
                }
            }
        }

        /// <summary>
        /// For each data row, builds one script and assigns it to both the ValueTracking and the
        /// DescriptionTracking links, so clicking either one returns the row's value. For a field
        /// "//my:Vendor" and a value "1000", the script sets theFields=['//my:Vendor'] and
        /// theValues=['1000'].
        /// </summary>
        protected void GridView1_RowDataBound(object sender, System.Web.UI.WebControls.GridViewRowEventArgs e)
        {
            if ( e.Row.RowType == DataControlRowType.DataRow )
            {
                HyperLink valueLink         = (HyperLink)e.Row.FindControl("ValueTracking");
                HyperLink descriptionLink   = (HyperLink)e.Row.FindControl("DescriptionTracking");

                StringWriter sb = new StringWriter();

                trace_logger.Entering();
                sb.Write("javascript:var theFields = new Array(");
                for ( int i = 0; i < fields.Length; i++ ) 
                {
                    sb.Write("'" + SPEncode.ScriptEncode(fields[i]) + "'");
                    if ( i < fields.Length-1 ) sb.Write(",");
                }
                sb.WriteLine(");");

                sb.Write("javascript:var theValues= new Array(");

                // The link text is HTML-decoded before it is script-encoded, so the script
                // receives the value as displayed rather than its HTML-escaped form.
                sb.Write("'" + SPEncode.ScriptEncode(HttpUtility.HtmlDecode(valueLink.Text)) + "'");
                
                sb.WriteLine(");");

                // The append flag is lowercased to become a JavaScript true or false literal.
                sb.WriteLine("javascript:var a = new Array();javascript:a.push(new sv_lookup_row(theFields,theValues)); " +
                    "javascript:window.opener.SVFormSetLookupField(a, theFields, '" + SPEncode.ScriptEncode(formElementXPath) + "', " + this.append.ToString().ToLower() + "); " +
                    "javascript:window.close();");
                // The whole script is HTML-decoded again before it becomes the link URL.
                valueLink.NavigateUrl       = HttpUtility.HtmlDecode(sb.ToString());
                descriptionLink.NavigateUrl = HttpUtility.HtmlDecode(sb.ToString());
            }
        }
    }
}

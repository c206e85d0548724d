/*
 * Answers a lookup request for a page running in a frame of a parent window. Page_Load loads the
 * form, finds the data object for the requested view and field, and runs the lookup under elevated
 * privileges. From the result it keeps the first display column of each row, the field names and
 * the raw rows. GetJavascript turns these into a data object and calls
 * window.parent.SVFormSetLookupData with the matched element's XPath and the target name, then
 * signals completion for the SVLookupFrame frame. Fields left null become empty arrays, so the
 * script is still produced when no lookup ran.
 */
#region using

using System;

using System.Collections;
using System.Xml;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;

using ZenteVex.Core;
using ZenteVex.Form;
using ZenteVex.SVCore;
using ZenteVex.SharePoint.Impl;
using System.Reflection;
using System.IO;
#endregion

namespace ZenteVex.SharePoint.Page
{
    public class LookupQueryPage : ZenteVex.SharePoint.Page.WorkflowPageBase
    {
        #region Member variables

        /// <summary>
        /// Static loggers named after the declaring type, with Trace. and Timer. prefixes for
        /// separate categories.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        #region For setting options

        /// <summary>
        /// One string per result: the first entry of each display row.
        /// </summary>
        private ArrayList displayItems;
        /// <summary>
        /// Raw values per result, each a String[], emitted as data.rows.
        /// </summary>
        private ArrayList rows;
        private String lookupField;
        private String formElementId;
        /// <summary>
        /// Taken from SVTargetXPath and passed as the third argument to SVFormSetLookupData.
        /// </summary>
        private String dropDownListName;
        /// <summary>
        /// XPath of the element whose SVFormElementId matches the request; null when none matches.
        /// </summary>
        private String formElementXPath;
        /// <summary>
        /// Field names from the lookup, emitted as data.fieldNames.
        /// </summary>
        private String[] fieldNames;

        #endregion

        #endregion

        #region Variables

        /// <summary>
        /// Built in OnInit from the current web URL and used by GetForm.
        /// </summary>
        private ZenteVex.SVCore.SVConfigurationContext configurationContext;
	    #endregion

        #region Get javascript
        /// <summary>
        /// Returns bare script statements with no script tags. For displayItems {"A","B"} it writes
        /// data.displayItems.push('A'); then data.displayItems.push('B');.
        /// </summary>
        protected String GetJavascript()
        {
            trace_logger.Entering();
            StringWriter theOutput = new StringWriter();

            theOutput.WriteLine("var data = new Object();");
            theOutput.WriteLine("data.displayItems = new Array();");
            // A null list gives zero iterations, leaving an empty array instead of failing.
            for (int i = 0, x = (displayItems == null ? 0 : displayItems.Count); i < x; i++)
            {
                theOutput.WriteLine("data.displayItems.push('" + SPEncode.ScriptEncode((String)displayItems[i]) + "');");
            }

            theOutput.WriteLine("data.fieldNames = new Array();");
            for (int i = 0, x = (fieldNames == null ? 0 : fieldNames.Length); i < x; i++)
            {
                theOutput.WriteLine("data.fieldNames.push('" + SPEncode.ScriptEncode(fieldNames[i]) + "');");
            }

            theOutput.WriteLine("data.rows = new Array();");
            for (int i = 0, x = (rows == null ? 0 : rows.Count); i < x; i++)
            {
                String[] theValues = (String[])rows[i];

                // Each raw row becomes its own array of script-encoded strings pushed onto
                // data.rows; redeclaring var row on every pass is allowed in JavaScript.
                theOutput.WriteLine("var row = new Array();");
                for (int ii = 0, xx = theValues.Length; ii < xx; ii++)
                {
                    theOutput.WriteLine("row.push('" + SPEncode.ScriptEncode(theValues[ii]) + "');");
                }

                theOutput.WriteLine("data.rows.push(row);");
            }

            // The XPath and target name become the second and third arguments, after the data
            // object.
            theOutput.WriteLine("window.parent.SVFormSetLookupData(data, '" + formElementXPath + "', '" + SPEncode.ScriptEncode(dropDownListName) + "');");
            // Completion is signalled only after the data has been handed to the parent.
            theOutput.WriteLine("window.parent.SVCompleteServerCall('SVLookupFrame');");
            theOutput.Close();

            string theReturn = theOutput.ToString();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Javascript: {0}", theReturn);
            }

            trace_logger.Exiting();
            return theReturn;
        }
        #endregion

        #region Page load

        /// <summary>
        /// Registered as the Load handler; it fills the fields GetJavascript reads.
        /// </summary>
        private void Page_Load(object sender, EventArgs ev)
        {
            trace_logger.Entering();

            if (logger.IsDebugEnabled)
            {
                // Logger MDC setup happens only when debug logging is on.
                SVUtility.SetupLoggerMDC(logger);
            }

            try
            {
                IFormSourceFactory theFormSourceFactory = (IFormSourceFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IFormSourceFactory));
                SPWeb theCurrentWeb = SPControl.GetContextWeb(Context);

                #region Get configuration

                IConfigurationFactory theConfigurationFactory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
                ZenteVex.SVCore.SVConfigurationContext theConfigurationContext = new SVConfigurationContext(theCurrentWeb.Url);
                IConfiguration theConfiguration = theConfigurationFactory.GetConfiguration(theConfigurationContext);

                #endregion

                IFormSource theFormSource = theFormSourceFactory.GetFormSource(theCurrentWeb.Url);
                
                #region Retrieve form parameters

                String theFormReference = Request["SVFormReference"];
                String theReferenceId = Request["SVReferenceId"];
                String theXml = Request["SVXml"];

                #endregion

                #region Retrieve form

                // Backslashes in the form reference become semicolons before the FormIdentifier is
                // built.
                IForm theForm = theFormSource.GetForm(configurationContext, new FormIdentifier(theFormReference.Replace(@"\", ";")), true);

                IFormDataObject theFormDataObject = theForm.GetDataObjectByFieldName(Request["SVViewName"], Request["SVField"]);
                
                // Without a data object nothing is looked up, and GetJavascript emits empty
                // arrays.
                if (theFormDataObject != null)
                {
                    SPSecurity.CodeToRunElevated theDelegate = new SPSecurity.CodeToRunElevated(delegate()
                    {
                        // The site and web for the current web's ids are disposed when the using
                        // block ends.
                        using (SiteWebPair theSiteWebPair = SVCoreUtility.GetSiteWebPair(theCurrentWeb.Site.ID, theCurrentWeb.ID))
                        {
                            SPSite theCurrentSite = theSiteWebPair.Site;
                            SPWeb theCorrectWeb = theSiteWebPair.Web;

                            SPListItem theListItem = null;

                            // A list item is loaded only for a non-empty reference id; otherwise
                            // null is passed on.
                            if (theReferenceId != null && theReferenceId.Length > 0)
                            {
                                theListItem = SharePoint.Impl.SVUtility.GetListItem(theReferenceId, theCorrectWeb);
                            }

                            formElementId = Request["SVFormElementId"];
                            #region Retrieve lookup information

                            XmlDocument theXmlDocument = new XmlDocument();
                            // With no resolver, external resources referenced by the posted XML
                            // are not fetched.
                            theXmlDocument.XmlResolver = null;
                            theXmlDocument.LoadXml(theXml);
                            FormUtility.LoadXmlNamespace(theXmlDocument);

                            // First element anywhere in the document with a matching
                            // SVFormElementId attribute.
                            XmlNode theNode = theXmlDocument.SelectSingleNode("//*[@SVFormElementId='" + formElementId + "']");
                            if (theNode != null)
                            {
                                formElementXPath = FormUtility.GetXPath(theNode, true);
                            }

                            LookupInfo theLookupInfo = theFormDataObject.ProcessLookup(Request["SVViewName"],
                                                                            Request["SVFormReference"],
                                                                            Request["SVField"],
                                                                            SharePoint.Impl.SVUtility.SafeToString(Request["SVSearchKey"]),
                                                                            theListItem,
                                                                            formElementId,
                                                                            theXml,
                                                                            theConfiguration);

                            if (theLookupInfo != null)
                            {
                                // These fields are set only when ProcessLookup returns a result.
                                this.lookupField = Request["SVField"];
                                this.dropDownListName = Request["SVTargetXPath"];

                                //
                                // The display field is the first field in the lookup query.
                                //

                                this.displayItems = new ArrayList();
                                // When displayRows is null, displayItems stays empty; otherwise
                                // every display row needs at least one entry for theRow[0].
                                if (theLookupInfo.displayRows != null)
                                {
                                    for (int i = 0; i < theLookupInfo.displayRows.Count; i++)
                                    {
                                        String[] theRow = (String[])theLookupInfo.displayRows[i];
                                        this.displayItems.Add(theRow[0]);
                                    }
                                }

                                this.fieldNames = theLookupInfo.fields;
                                this.rows = theLookupInfo.rows;
                            }
                            else
                            {
                                // A null result leaves every output field at its previous value
                                // and is only logged.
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
                // Errors are logged with their full text and rethrown.
                logger.Error("Exception thrown: {0}", e.ToString());
                throw e;
            }

            trace_logger.Exiting();
        }

        #endregion


        #region Web Form Designer generated code

        #region OnInit

        /// <summary>
        /// Registers the Load handler and creates configurationContext before base.OnInit, so it is
        /// ready when Page_Load runs.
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

        #endregion

		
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

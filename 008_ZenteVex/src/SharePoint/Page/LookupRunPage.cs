/*
 * Answers a lookup request from a form frame by running the lookup for one view and field and
 * returning script that hands the result to the parent window. Page_Load resolves the form and the
 * data object bound to SVViewName and SVField, then runs that object's ProcessLookup under
 * elevated privileges. It stores the field names, rows, target XPaths and auto-run lockouts in
 * instance fields. GetJavascript reads only those stored fields, so it produces lookup data only
 * when it runs after the load event. OnInit creates the configuration context that Page_Load needs
 * and attaches Page_Load to the Load event.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;

using ZenteVex.Form;
using ZenteVex.Core;
using ZenteVex.SVCore;
using ZenteVex.SharePoint.Impl;

namespace ZenteVex.SharePoint.Page
{

    public class LookupRunPage : WorkflowPageBase
    {
        /// <summary>
        /// Each element is a String[] holding one result row, taken from LookupInfo.rows;
        /// GetJavascript casts every element back to String[].
        /// </summary>
        ArrayList rows;
        String lookupField;
        /// <summary>
        /// Copied from the SVIndexedXPath request value and passed back so the parent script knows
        /// which form element the data belongs to.
        /// </summary>
        String indexedXPath;
        /// <summary>
        /// Stays null unless the configuration enables start-and-end auto-run and the request
        /// supplies a non-empty changed-field path; null makes the script pass a JavaScript null as
        /// the fourth argument.
        /// </summary>
        String changedFieldIndexedXPath;
        String[] fieldNames;
        /// <summary>
        /// Built in OnInit from the context web URL and passed to GetForm in Page_Load.
        /// </summary>
        SVConfigurationContext configurationContext;
        /// <summary>
        /// The empty default still gives a quoted empty string in the script when no lookup-control
        /// entry sets it; a null from the hashtable also concatenates as an empty string.
        /// </summary>
        private String autoRunLockouts = "";

        /// <summary>
        /// Inside a static initializer GetCurrentMethod runs in the type initializer, so
        /// DeclaringType is this class and the logger name is the full class name.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Builds the script from fields set in Page_Load; if ProcessLookup returned null or no
        /// data object was found, fieldNames and rows are still null and empty arrays are
        /// written.
        /// </summary>
        protected String GetJavascript()
        {
            trace_logger.Entering();
            StringWriter sw = new StringWriter();

	        sw.WriteLine("var data = new Object();");
	        sw.WriteLine("data.fieldNames = new Array();");
            // The length is read once; a null fieldNames gives zero iterations, so only the empty
            // array declaration is written.
            for (int i = 0, l = (fieldNames == null ? 0 : fieldNames.Length); i < l; i++)
	        {
		        // ScriptEncode is applied before each name is placed between single quotes.
		        sw.WriteLine("data.fieldNames.push('" + SPEncode.ScriptEncode(fieldNames[i]) + "');");
	        }
	        sw.WriteLine("data.rows = new Array();");
            for (int i = 0, l = (rows == null ? 0 : rows.Count); i < l; i++)
	        {
                // Each row becomes its own JavaScript array pushed onto data.rows; for example,
                // two rows of two values produce two row arrays of two strings each.
                String[] row = (String[])rows[i];

		        // Redeclaring row with var is allowed in JavaScript, and new Array() gives a fresh
		        // array for each row, so earlier pushes are not overwritten.
		        sw.WriteLine("var row = new Array();");
                for (int j = 0, k = row.Length; j < k; j++)
		        {
			        sw.WriteLine("row.push('" + SPEncode.ScriptEncode(row[j]) + "');");
		        }
		        sw.WriteLine("data.rows.push(row);");
	        }
	        // The changed-field path goes as a fourth string argument only when Page_Load set it;
	        // otherwise a literal null is written.
	        if (changedFieldIndexedXPath != null)
	        {
		        sw.WriteLine("window.parent.SVFormSetAutorunLookupData(data, '" + HttpUtility.JavaScriptStringEncode(indexedXPath) + "', '" + autoRunLockouts + "', '" + HttpUtility.JavaScriptStringEncode(changedFieldIndexedXPath) + "');");
	        }
	        else
	        {
		        sw.WriteLine("window.parent.SVFormSetAutorunLookupData(data, '" + HttpUtility.JavaScriptStringEncode(indexedXPath) + "', '" + autoRunLockouts + "', null);");
	        }
	        // Tells the parent window that the server call made through the SVLookupFrame frame
	        // has finished.
	        sw.WriteLine("window.parent.SVCompleteServerCall('SVLookupFrame');");

            // Closing a StringWriter keeps its buffer, so ToString below still returns the whole
            // script.
            sw.Close();

            String output = sw.ToString();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Javascript: {0}", output);
            }

            trace_logger.Exiting();
            return output;
        }

        void Page_Load(Object sender, EventArgs ev)
        {
            trace_logger.Entering();

            if (logger.IsDebugEnabled)
            {
                // The logging context is set up only when debug output will actually be written.
                SVUtility.SetupLoggerMDC(logger);
            }

            if (logger.IsDebugEnabled)
            {
                logger.Debug("SVFormReference: {0}", Request["SVFormReference"]);
                logger.Debug("SVReferenceId: {0}", Request["SVReferenceId"]);
                logger.Debug("SVXml: {0}", Request["SVXml"]);
		        logger.Debug("SVViewName: {0}", Request["SVViewName"]);
		        logger.Debug("SVField: {0}", Request["SVField"]);
                logger.Debug("SVFormReference: {0}", Request["SVFormReference"]);
                logger.Debug("SVSearchKey: {0}", Request["SVSearchKey"]);
                logger.Debug("SVFormElementId: {0}", Request["SVFormElementId"]);
                logger.Debug("SVField: {0}", Request["SVField"]);
                logger.Debug("SVIndexedXPath: {0}", Request["SVIndexedXPath"]);
                logger.Debug("SVChangedFieldIndexedXPath: {0}", Request["SVChangedFieldIndexedXPath"]);
            }

            try
            {
                // Both factories come from the shared InstanceFactory and are cast to the
                // interface they were requested by.
                IFormSourceFactory theFormSourceFactory = (IFormSourceFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IFormSourceFactory));
                SPWeb theCurrentWeb = SPControl.GetContextWeb(Context);
                IConfigurationFactory theConfigurationFactory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));

                IFormSource theFormSource = theFormSourceFactory.GetFormSource(theCurrentWeb.Url);
                String theFormReference = Request["SVFormReference"];
                String theReferenceId = Request["SVReferenceId"];
                String theXml = Request["SVXml"];

		        // Backslashes in the form reference become semicolons before it is parsed, so a
		        // reference written as a\b\c is read as a;b;c.
		        IForm theForm = theFormSource.GetForm(configurationContext, new FormIdentifier(theFormReference.Replace("\\", ";")), true);
		        // A null data object skips the whole lookup, leaving every stored field at its
		        // default and giving an empty script payload.
		        IFormDataObject theFormDataObject = theForm.GetDataObjectByFieldName(Request["SVViewName"], Request["SVField"]);

                if (theFormDataObject != null)
                {
                    // The site and web are reopened by ID inside the elevated delegate; the using
                    // block disposes the pair when the delegate ends.
                    SVCoreUtility.RunWithElevatedPrivileges(delegate()
                    {
                        using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(theCurrentWeb.Site.ID, theCurrentWeb.ID))
                        {
                            SPSite theSite = pair.Site;
                            SPWeb theWeb = pair.Web;

                            logger.Info("About to get the SPList.");
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Name: {0}", theForm.GetName());
                            }

                            // The list is found by the form's name and is used only to supply its
                            // ID to the configuration lookup below.
                            SPList theList = theWeb.Lists[theForm.GetName()];
                            SPListItem theItem = null;

                            // An item is fetched only for a non-empty reference ID; otherwise
                            // ProcessLookup receives a null item.
                            if (theReferenceId != null && theReferenceId.Length > 0)
                            {
                                theItem = SVUtility.GetListItem(theReferenceId, theWeb);
                            }

			                SVConfigurationContext theConfigurationContext = new SVConfigurationContext(theCurrentWeb.Url);
			                IConfiguration theConfiguration = theConfigurationFactory.GetConfiguration(theConfigurationContext);
                            // The search key goes through SafeToString before use; every other
                            // argument is taken straight from the request.
                            LookupInfo theLookupInfo = theFormDataObject.ProcessLookup(Request["SVViewName"], Request["SVFormReference"], Request["SVField"], SVUtility.SafeToString(Request["SVSearchKey"]), theItem, Request["SVFormElementId"], theXml, theConfiguration);

                            if (theLookupInfo != null)
                            {
				                lookupField = Request["SVField"];

				                indexedXPath = Request["SVIndexedXPath"];
				                // The setting defaults to "start" and is resolved for this site,
				                // web and list; only the exact value "startandend" together with a
				                // non-empty changed-field path stores that path.
				                if (theConfiguration.GetValue("AutoRunLookupRunRules", "start", theSite.ID, theWeb.ID, theList.ID) == "startandend" && Request["SVChangedFieldIndexedXPath"] != null && Request["SVChangedFieldIndexedXPath"].Length > 0)
                                {
					                changedFieldIndexedXPath = Request["SVChangedFieldIndexedXPath"];
                                }

                                fieldNames = theLookupInfo.fields;
				                rows = theLookupInfo.rows;

				                // The view's FormZombie keeps a hashtable of lookup controls keyed
				                // by field name; a field without an entry keeps the default
				                // lockouts.
				                FormZombie theFormZombie = theForm.GetFormZombie(Request["SVViewName"]);
				                Hashtable theLookupControlHashtable = (Hashtable)theFormZombie.LookupControls[Request["SVField"]];

				                if (theLookupControlHashtable != null)
                                {
                                    autoRunLockouts = (String)theLookupControlHashtable["AutorunLockouts"];
				                }
                            }
                            else
                            {
                                // The stored fields stay null, so GetJavascript writes empty
                                // field-name and row arrays.
                                logger.Warn("ProcessLookup returned null.");
                            }
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // The full exception text is logged before the exception is rethrown to the page.
                logger.Error("Exception thrown: {0}", ex.ToString());
                throw ex;
            }

            trace_logger.Exiting();
        }

        #region Web Form Designer generated code
        /// <summary>
        /// Load is wired before base.OnInit raises Init, and the configuration context is built
        /// here so it exists before Page_Load reads it.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            
            InitializeComponent();
	        configurationContext = new SVConfigurationContext(SPControl.GetContextWeb(Context).Url);
            
            base.OnInit(e);
        }
        
        private void InitializeComponent()
        {    
            this.Load += new System.EventHandler(this.Page_Load);
        }
        #endregion
    }
}

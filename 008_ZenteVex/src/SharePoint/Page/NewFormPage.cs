/*
 * Redirects a request for a new form of a given type to fill_out_form.zentevex.aspx. Page_Load
 * reads the type from "type" or "Type" and throws a resource-based message when it is null. It
 * resolves the form through the form source for the current web and writes that form's string
 * identifier, the URL-encoded type as SVLibraryName, and a Source taken from "source", "Source" or
 * the web URL. The URL is built in a StringWriter, given a no-cache argument and passed to
 * DoRedirect. OnInit creates the configuration context used by GetForm before the load event runs.
 */
using System;
using System.Reflection;
using System.Resources;
using System.IO;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;

using ZenteVex.Core;
using ZenteVex.SVCore;
using ZenteVex.SharePoint.Impl;
using ZenteVex.Form;

namespace ZenteVex.SharePoint.Page
{

    public class NewFormPage : WorkflowPageBase
    {
        SVConfigurationContext configurationContext;

        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Messages are read by key from the ZenteVex.ZenteVex resources in this assembly.
        /// </summary>
        static readonly ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

        void Page_Load(Object sender, EventArgs ev)
        {
            trace_logger.Entering();

            String theFormType = Request["type"];
            if (theFormType == null || theFormType.Length == 0)
            {
                theFormType = Request["Type"];
            }

            // Only null is rejected here; an empty type passes through to GetForm.
            if (theFormType == null)
            {
                throw new Exception(rm.GetString("SharePoint.Page.NewFormPage.TypeNotFound"));
            }

            SPWeb currentWeb = SPControl.GetContextWeb(Context);
            StringWriter sw = new StringWriter();

            // The redirect URL is the web URL, then the layouts path for the site's compatibility
            // level, then the page name and the SVFormReference key.
            sw.Write(currentWeb.Url);

            String theLayouts = "/_layouts";
            theLayouts = SVCoreUtility.GetLayoutsPath(currentWeb.Site.CompatibilityLevel);
            sw.Write(theLayouts);
            sw.Write("/fill_out_form.zentevex.aspx?SVFormReference=");

            IFormSourceFactory theFormSourceFactory = (IFormSourceFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IFormSourceFactory));
            IFormSource theFormSource = theFormSourceFactory.GetFormSource(currentWeb.Url);

            IForm theForm = null;
            try
            {
                // Both a null form and any exception from GetForm end in the same
                // FormTypeRetrievalError message, formatted with the type and web URL; the
                // original exception is only logged.
                theForm = theFormSource.GetForm(configurationContext, theFormType);
                if (theForm == null)
                {
                    throw new Exception(String.Format(rm.GetString("SharePoint.Page.NewFormPage.FormTypeRetrievalError"), theFormType, currentWeb.Url));
                }
            }
            catch (Exception ex)
            {
                logger.Error("Exception thrown: {0}", ex.ToString());
                logger.Error("About to throw a more descriptive exception.");
                throw new Exception(String.Format(rm.GetString("SharePoint.Page.NewFormPage.FormTypeRetrievalError"), theFormType, currentWeb.Url));
            }

            FormIdentifier theFormIdentifier = theForm.GetFormIdentifier();
            // The form identifier string is written as returned, while the type is URL-encoded as
            // the library name.
            sw.Write(theFormIdentifier.GetStringIdentifier());
            sw.Write("&SVLibraryName=");
            sw.Write(SPEncode.UrlEncode(theFormType));

            String theSource = Request["source"];
            if (theSource == null || theSource.Length == 0)
            {
                theSource = Request["Source"];
            }

            // With no source in the request, the context web URL is used, so the check below fails
            // only if that URL is empty.
            if (theSource == null || theSource.Length == 0)
            {
                theSource = SPControl.GetContextWeb(Context).Url;
            }
            if (theSource != null && theSource.Length > 0)
            {
                sw.Write("&Source=");
                sw.Write(SPEncode.UrlEncode(theSource));
            }
            sw.Close();

            // The no-cache argument is added to the finished URL before the redirect.
            String theURL = SVUtility.AddNoCacheArgument(sw.ToString());

            SVUtility.DoRedirect(theURL);

            trace_logger.Exiting();
        }

        #region Web Form Designer generated code
        protected override void OnInit(EventArgs e)
        {
            
            InitializeComponent();
            // The context is built before base.OnInit so it exists by the time Page_Load calls
            // GetForm.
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

/*
 * Starts a workflow data dump without holding the request open: Dump checks the inputs, packs them
 * into a DumpData object and queues RunAsynchronously on the thread pool, then answers at once
 * with a text message. The dump itself runs later on a pool thread through WorkflowDataDump.Start,
 * so its outcome reaches only the log, never the HTTP response.
 */
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Web.Mvc;
using WFAdminWeb.Models;
using ZenteVex.SVConfig;
using ZenteVex.SVCore;

namespace WFAdminWeb.Controllers
{
    public class WorkflowDumpController : Controller
    {
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Carries the request values from Dump to RunAsynchronously as the single state object
        /// that the thread pool passes along.
        /// </summary>
        private class DumpData
        {
            public string WebAppUrl;
            public string SiteUrl;
            public string DocLibName;
            public string EmailTo;
            public string Extension;
        }

        WorkflowDataDump m_oWorkflowDataDump;
        // GET: /WorkflowDump/

        public ActionResult Index()
        {
            return View();
        }

        public ActionResult Dump(string webappUrl, string siteUrl, string doclib, string email, string ext)
        {
            trace_logger.Entering();
            // Email is the only optional input; a missing web application, site, library or
            // extension returns 400 before any work is queued.
            if(string.IsNullOrEmpty(webappUrl) || string.IsNullOrEmpty(siteUrl) || string.IsNullOrEmpty(doclib) || string.IsNullOrEmpty(ext))
            {
                return this.HttpStatusResult(HttpStatusCode.BadRequest, Resources.Resource.WFAdminWeb_Page_WorkflowDump_MandatoryFieldMessage);
            }
            StringBuilder sb = new StringBuilder();
            DumpData oData = new DumpData()
            {
                DocLibName = doclib,
                EmailTo = email,
                Extension = ext,
                SiteUrl = siteUrl,
                WebAppUrl = webappUrl
            };
            logger.Info("Handing over the job to execute in a different thread.");

            // QueueUserWorkItem returns as soon as the item is queued, so the response built below
            // only reports that the dump started, not that it succeeded.
            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(RunAsynchronously), oData);

            sb.Append(Resources.Resource.WFAdminWeb_Page_WorkflowDump_ExcelDumpStarted);
            if(!string.IsNullOrEmpty(email))
            {
                sb.AppendFormat(Resources.Resource.WFAdminWeb_Page_WorkflowDump_EmailNotificationMessage, email);
            }
            trace_logger.Exiting();
            return Content(sb.ToString(), ContentType.Text);
        }

        public void RunAsynchronously(object oData)
        {
            trace_logger.Entering();
            DumpData oDumpData = oData as DumpData;
            if(oDumpData == null)
            {
                logger.Info("Dump data is null.");
                return;
            }
            // Exceptions are caught here because an unhandled exception on a thread-pool thread
            // ends the whole worker process; failures are only logged.
            try
            {
                logger.Info("Dump starts.");
                m_oWorkflowDataDump = new WorkflowDataDump();
                m_oWorkflowDataDump.Start(oDumpData.WebAppUrl, oDumpData.SiteUrl, oDumpData.DocLibName, oDumpData.EmailTo, oDumpData.Extension);
                logger.Info("Dump finished.");
            }
            catch (Exception exGeneral)
            {
                logger.Error("Exception occured: {0}", exGeneral.Message);
            }
            trace_logger.Exiting();
        }
    }
}

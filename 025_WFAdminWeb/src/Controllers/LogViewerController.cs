/*
 * Lets the log viewer page show, download and bulk-download log output through LogManager. GetLogs
 * returns formatted text for display, and DownloadCurrentLogs fetches unformatted text for the
 * same component, size, filter and context and sends it as a UTF-8 Logs.log file. DownloadAll
 * sends LogManager's bytes as Logs.zip. Each action creates its own LogManager in the
 * m_oLogManager field before use; an empty result gets a 200 with the no-logs message instead of a
 * file, and exceptions become 400 responses with the exception message.
 */
#region + Using Directives

using System;
using System.Net;
using System.Reflection;
using System.Text;
using System.Web.Mvc;

using Resources;

using WFAdminWeb.Models;

using ZenteVex.SVCore;

#endregion

namespace WFAdminWeb.Controllers
{
    public class LogViewerController : Controller
    {
        #region + Variable Declarations +

        static private SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        static private SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Reassigned at the start of each action, so no LogManager state carries from one action
        /// to the next.
        /// </summary>
        private LogManager m_oLogManager;

        #endregion

        #region + Page Actions +

        public ActionResult index()
        {
            return View();
        }
        #endregion

        #region + GET +

        /// <summary>
        /// The four query values reach GetFormattedLogs unchanged, and the text is returned through
        /// Content without a content type argument.
        /// </summary>
        public ActionResult GetLogs(string component, string logSize, string filter, string context)
        {
            trace_logger.Entering();
            string oRet = string.Empty;

            this.m_oLogManager = new LogManager();

            try
            {
                oRet = this.m_oLogManager.GetFormattedLogs(component, logSize, filter, context);
            }
            catch (Exception exp)
            {
                logger.Error("Exception thrown: {0}", exp.ToString());
                return this.HttpStatusResult(HttpStatusCode.BadRequest, exp.Message);
            }
            trace_logger.Exiting();
            return Content(oRet);
        }

        public ActionResult DownloadCurrentLogs(string component, string logSize, string filter, string context)
        {
            trace_logger.Entering();
            string result = string.Empty;
            this.m_oLogManager = new LogManager();

            try
            {
                result = this.m_oLogManager.GetUnFormattedLogs(component, logSize, filter, context);
            }
            catch (Exception exp)
            {
                logger.Error("Exception thrown: {0}", exp.ToString());
                return this.HttpStatusResult(HttpStatusCode.BadRequest, exp.Message);
            }

            // null or empty string result.
            if (string.IsNullOrEmpty(result))
            {
                // The empty case answers 200 with the no-logs message instead of a file, so no
                // empty download is produced.
                logger.Info("File result is empty. Exiting...");
                return this.HttpStatusResult(HttpStatusCode.OK, Resource.WFAdminWeb_Page_LogViewer_NoLogsFound);
            }
            Byte[] fileResult = null;

            if (!string.IsNullOrEmpty(result))
            {
                // The text is encoded as UTF-8 without a byte-order mark before it is sent as
                // Logs.log.
                fileResult = System.Text.Encoding.UTF8.GetBytes(result);
            }
            logger.Info("Sending file to response.");
            trace_logger.Exiting();
            return File(fileResult, ContentType.Text, "Logs.log");
        }

        /// <summary>
        /// Fetches all logs as one archive; null or zero-length bytes get a 200 with the no-logs
        /// message, and otherwise the bytes are sent as Logs.zip with ContentType.Attachment as the
        /// type.
        /// </summary>
        public ActionResult DownloadAll()
        {
            trace_logger.Entering();
            Byte[] oRet = null;

            this.m_oLogManager = new LogManager();

            try
            {
                oRet = this.m_oLogManager.DownloadAllLogs();
            }
            catch (Exception exp)
            {
                logger.Error("Exception thrown: {0}", exp.ToString());
                return this.HttpStatusResult(HttpStatusCode.BadRequest, exp.Message);
            }

            // null or empty string result.
            if (oRet == null || oRet.Length == 0)
            {
                logger.Info("No logs found.");
                return this.HttpStatusResult(HttpStatusCode.OK, Resource.WFAdminWeb_Page_LogViewer_NoLogsFound);
            }
            logger.Info("Sending file(s) to response.");
            trace_logger.Exiting();
            return File(oRet, ContentType.Attachment, "Logs.zip");
        }
        #endregion
    }
}

/*
 * Extends the workflow installation to a web application. It forwards the posted URL, installation
 * flags and database login settings to ExtensionManager.Extend and returns the status result that
 * call produces. Any exception is logged and becomes a 400 result carrying the exception message.
 */
using System;
using System.Net;
using System.Reflection;
using System.Web.Mvc;
using WFAdminWeb.Models;
using ZenteVex.SVCore;

namespace WFAdminWeb.Controllers
{
    public class ExtendWorkflowController : Controller
    {
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        public ActionResult Index()
        {
            return View();
        }

        /// <summary>
        /// Request validation is disabled, so fields such as passwords containing characters like
        /// '&lt;' reach the action instead of being rejected first.
        /// </summary>
        [ValidateInput(false)]
        public ActionResult ExtendWorkflow(string url, bool isTrustedInstallation, string dbcUser, string dbcPwd,
                                            string dbcDomain, bool isTrustedLogin, string dbUser, string dbPwd,
                                            string dbDomain, string dbInstance, string dbName)
        {
            trace_logger.Entering();
            HttpStatusCodeResult statusCode = null;
            try
            {
                statusCode = ExtensionManager.Extend(url, isTrustedInstallation, dbcUser, dbcPwd, dbcDomain, isTrustedLogin,
                        dbUser, dbPwd, dbDomain, dbInstance, dbName);
            }
            catch (Exception ex)
            {
                logger.Error("An error occured: {0}", ex.ToString());
                statusCode = this.HttpStatusResult(HttpStatusCode.BadRequest, ex.Message);
            }
            if(logger.IsInfoEnabled)
            {
                logger.Info(statusCode.ToString());
            }

            return statusCode;
        }
    }
}

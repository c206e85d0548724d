/*
 * Lists the farm's front-end servers and schedules a timer job that refreshes configuration on
 * selected ones. Both actions use an FEConfigurationManager created per controller instance in
 * Initialize. ExecuteJob schedules only when the signed-in user is the impersonation account named
 * in the global configuration, and sends back the list the manager returns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Web;
using System.Web.Mvc;
using Resources;
using ZenteVex.Core;
using WFAdminWeb.Models;
using ZenteVex.SVCore;
using System.Web.Routing;

namespace WFAdminWeb.Controllers
{
    public class FrontEndConfigurationController : Controller
    {
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Created in Initialize, which MVC runs before any action, so the actions use it without
        /// null checks.
        /// </summary>
        private FEConfigurationManager m_oFEConfigurationManager;

        public ActionResult Index()
        {
            return View();
        }

        protected override void Initialize(RequestContext requestContext)
        {
            m_oFEConfigurationManager = new FEConfigurationManager();
            base.Initialize(requestContext);
        }

        /// <summary>
        /// Fetches all front ends.
        /// </summary>
        /// <returns>Returns an array list having all the front ends.</returns>
        public ActionResult FetchAllFrontEnds()
        {
            trace_logger.Entering();
            try
            {
                // The ArrayList is serialized to JSON as-is; any failure becomes 400 with the
                // exception message.
                ArrayList lstFrontEnds = m_oFEConfigurationManager.FetchAllFrontEnds();
                trace_logger.Exiting();
                return Json(lstFrontEnds, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                trace_logger.Exiting();
                return this.HttpStatusResult(HttpStatusCode.BadRequest, ex.Message);
            }
        }

        /// <summary>
        /// Schedules the run job to refresh configuration on the Front ends
        /// </summary>
        public ActionResult ExecuteJob(string[] servers)
        {
            trace_logger.Entering();
            ActionResult returnVal = null;

            // A null or empty server array is rejected before any configuration is read.
            if ((servers == null) || (servers.Length == 0))
            {
                logger.Info("Front ends array received on the server is null or empty.");
                returnVal = this.HttpStatusResult(HttpStatusCode.BadRequest, Resource.WFAdminWeb_Page_FrontEndConfiguration_NoFrontEndSelected);
                trace_logger.Exiting();
                return returnVal;
            }

            string strCurrentUser = System.Web.HttpContext.Current.User.Identity.Name;
            logger.Debug("Current logged in user: {0}.", strCurrentUser);

            IGlobalConfiguration globalConfig = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration();
            string strSharePointImpersonationDomain =
                globalConfig.GetValue(Constants.ZENTEVEX_IMPERSONATION_DOMAIN_KEY);
            logger.Debug("SharePointImpersonationDomain: {0}.", strSharePointImpersonationDomain);

            string strSharePointImpersonationUserName =
                globalConfig.GetValue(Constants.ZENTEVEX_IMPERSONATION_USERNAME_KEY);
            logger.Debug("SharePointImpersonationUsername: {0}.", strSharePointImpersonationUserName);

            // The identity must equal <domain>\<username> from the global configuration, compared
            // ignoring case. For example, domain CORP and username wfadmin accept corp\WFADMIN.
            // Any other user gets 400 with the admin-only message.
            if (string.Compare(strCurrentUser, strSharePointImpersonationDomain + "\\" + strSharePointImpersonationUserName, true) == 0)
            {
                logger.Debug("Current logged-in user is Workflow Administrator.");
                try
                {
                    // The server list returned by the manager is sent back as JSON; an exception
                    // while scheduling becomes 400 with its message.
                    List<string> succssfullyScheduledSrvrs = m_oFEConfigurationManager.ScheduleTimerJob(servers);
                    returnVal = Json(succssfullyScheduledSrvrs, JsonRequestBehavior.AllowGet);
                }
                catch (Exception ex)
                {
                    returnVal = this.HttpStatusResult(HttpStatusCode.BadRequest, ex.Message);
                }
            }
            else
            {
                logger.Debug("Current logged-in user is not the Workflow Administrator.");
                returnVal = this.HttpStatusResult(HttpStatusCode.BadRequest, Resource.WFAdminWeb_Page_FrontEndConfiguration_AdminOnlyMessage);
            }
            
            trace_logger.Exiting();
            return returnVal;
        }
    }
}

using ZenteVex.SVCore;
using System;
using System.Reflection;
using System.Web;
using System.Web.Mvc;
using WFAdminWeb.Models;

namespace WFAdminWeb.Controllers
{
    #region SERVICE CONTROLLER
    /// <summary>
    /// Service Controller
    /// </summary>
    public class ServiceController : Controller
    {
        #region VARIABLES
        /// <summary>
        /// Service Manager
        /// </summary>
        ServiceManager m_oServiceManager;

        /// <summary>
        /// Logger
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Trace logger
        /// </summary>
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        #endregion

        #region PUBLIC FUNCTIONS
        /// <summary>
        /// Get service details
        /// </summary>
        /// <param name="url">Server Url</param>
        /// <param name="id">Service Id</param>
        /// <returns>Json Result</returns>
        public ActionResult Detail(string url, string id)
        {
            // Trace logger entering
            trace_logger.Entering();

            // This stays null if Detail returns null, and null is then serialized as the response.
            ServiceInfo oServiceDetail = null;

            // A new ServiceManager is created for the given url on every call and stored in the
            // field. The catch returns immediately, so a failure skips the trace exit.
            try
            {
                // Create object of service manager
                m_oServiceManager = new ServiceManager(url);

                // Get service details
                oServiceDetail = m_oServiceManager.Detail(id);
            }
            catch (Exception exp)
            {
                // Log the error in log file
                logger.Error("Exception thrown: {0}", exp.ToString());

                // Set error response code and return
                return this.HttpStatusResult(System.Net.HttpStatusCode.BadRequest, exp.Message);
            }

            // Trace logger exiting
            trace_logger.Exiting();

            // Return the service details
            return Json(oServiceDetail, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Sets the service status as pending
        /// </summary>
        /// <param name="url">Server Url</param>
        /// <param name="id">Service Id</param>
        /// <returns></returns>
        public ActionResult SetPending(string url, string id)
        {
            // Trace logger entering
            trace_logger.Entering();

            // Any failure, including one from the constructor, becomes a 400 with the exception
            // message and skips the trace exit. On success the response is a 200 whose description
            // is the pending-status resource text.
            try
            {
                // Create object of service manager
                m_oServiceManager = new ServiceManager(url);

                // Change status of service to 'Pending'
                m_oServiceManager.ChangeStatus(id, ZenteVex.Service.SVService.STATUS_PENDING);
            }
            catch (Exception exp)
            {
                // Log the error in log file
                logger.Error("Exception thrown: {0}", exp.ToString());

                // Set error response code and return
                return this.HttpStatusResult(System.Net.HttpStatusCode.BadRequest, exp.Message);
            }

            // Trace logger exiting
            trace_logger.Exiting();

            // Set success response
            return this.HttpStatusResult(System.Net.HttpStatusCode.OK, Resources.Resource.WFAdminWeb_Page_SVService_StatusSetToPending);
        }
        #endregion
    }
    #endregion
}

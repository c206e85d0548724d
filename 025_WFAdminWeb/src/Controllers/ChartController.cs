/*
 * Handles chart requests: Draw parses the date strings and hands every option to a ChartManager,
 * Detail and GetChartTypes return that manager's data as JSON, and RetrieveError reports a failure
 * from Draw. Draw returns nothing, so its errors travel through TempData["ChartError"] and the
 * client reads them by calling RetrieveError on a later request. Detail and GetChartTypes answer
 * failures directly with BadRequest and the exception message.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Mvc;
using ZenteVex.SVCore;
using WFAdminWeb.Models;
using System.Net;

namespace WFAdminWeb.Controllers
{
    public class ChartController : Controller
    {
        private static SVLogger logger =
            SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

        private static SVLogger trace_logger =
            SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

        private ChartManager m_oChartManager;

        /// <summary>
        /// Runs before any action, so m_oChartManager is set before Draw, Detail or GetChartTypes
        /// use it; each controller instance gets its own manager.
        /// </summary>
        protected override void Initialize(System.Web.Routing.RequestContext requestContext)
        {
            m_oChartManager = new ChartManager();
            base.Initialize(requestContext);
        }

        /// <summary>
        /// Displays the chart page
        /// </summary>
        /// <returns></returns>
        public ActionResult Index()
        {
            return View();
        }

        /// <summary>
        /// Action for creating chart with the selected options
        /// </summary>
        /// <param name="site"></param>
        /// <param name="startDate"></param>
        /// <param name="endDate"></param>
        /// <param name="title"></param>
        /// <param name="process"></param>
        /// <param name="reportType"></param>
        /// <param name="chartType"></param>
        /// <param name="height"></param>
        /// <param name="width"></param>
        [ValidateInput(false)]
        public void Draw(String site, String startDate, String endDate, String title, String process, String reportType, String chartType, String height, String width)
        {
            trace_logger.Entering();

            try
            {
                #region Debug Logs
                if (logger.IsInfoEnabled)
                {
                    logger.Info("Site: {0}", site);
                    logger.Info("Start Date: {0}", startDate);
                    logger.Info("End Date: {0}", endDate);
                    logger.Info("Title: {0}", title);
                    logger.Info("Process Name: {0}", process);
                    logger.Info("Report Type: {0}", reportType);
                    logger.Info("Chart Type: {0}", chartType);
                }//if ends
                #endregion Debug Logs

                // Both dates are parsed with the month/day/four-digit-year pattern "M/d/yyyy"
                // before DrawChart; height and width are passed through unparsed as strings.
                DateTime realStartDate = ZenteVex.SVCore.SVCoreUtility.GetLocalizedDateTimeObject(startDate, "M/d/yyyy");
                DateTime realEndDate = ZenteVex.SVCore.SVCoreUtility.GetLocalizedDateTimeObject(endDate, "M/d/yyyy");
                m_oChartManager.DrawChart(site, realStartDate, realEndDate, title, process, reportType, chartType, height, width);
            }
            catch (Exception ex)
            {
                logger.Error("Exception occured: {0}", ex.Message);
                // TempData keeps the message into the next request, where RetrieveError picks it
                // up; no error status is sent since Draw returns nothing.
                TempData["ChartError"] = ex.Message;
            }
            
            trace_logger.Exiting();
        }

        /// <summary>
        /// Action for displaying error message
        /// </summary>
        /// <returns></returns>
        public String RetrieveError()
        {
            // Returns an empty string when Draw stored no error; reading the TempData entry marks
            // it for removal, so one message is normally reported once.
            String errorMessage = TempData["ChartError"] != null ? TempData["ChartError"].ToString() : "";
            return errorMessage;
        } 

        /// <summary>
        /// Retrieve a chart
        /// </summary>
        /// <returns></returns>
        public ActionResult Detail(String site)
        {
            trace_logger.Entering();
            logger.Info("Getting chart data for site: {0}", site);

            ChartData chartData = null;
            try
            {
                // Chart data comes only from the manager for the given site; the result is
                // serialized as-is.
                chartData = m_oChartManager.GetChartData(site);
            }
            catch (Exception ex)
            {
                logger.Error("Exception occured: {0}", ex.Message);
                return this.HttpStatusResult(HttpStatusCode.BadRequest, ex.Message);
            }

            trace_logger.Exiting();
            return Json(chartData, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Gets all the chart types for the selected report type
        /// </summary>
        /// <param name="reportType"></param>
        /// <returns></returns>
        public ActionResult GetChartTypes(String site, String reportType)
        {
            trace_logger.Entering();
            Dictionary<String, String> chartTypes = null;
            logger.Info("Getting chart types for site: {0}, report type: {1}", site, reportType);
            try
            {
                // Chart types come back as a string-to-string dictionary, serialized to a JSON
                // object whose keys are the dictionary keys.
                chartTypes = m_oChartManager.GetChartTypes(site, reportType);
            }
            catch (Exception ex)
            {
                logger.Error("Exception occured: {0}", ex.Message);
                return this.HttpStatusResult(HttpStatusCode.BadRequest, ex.Message);
            }

            trace_logger.Exiting();
            return Json(chartTypes, JsonRequestBehavior.AllowGet);                        
        }
    }//class ends
}//namespace ends

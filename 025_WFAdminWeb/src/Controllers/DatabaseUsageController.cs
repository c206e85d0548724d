/*
 * Exposes database usage figures as JSON: per-table data usage and counts of inactive and obsolete
 * solutions for a given server. Each action creates a fresh DatabaseUsage, serializes the returned
 * DataTable or DataSet with Json.NET, and on any exception logs it and answers 400 with the
 * exception message.
 */
using System;
using System.Data;
using System.Net;
using System.Reflection;
using System.Web.Mvc;
using Newtonsoft.Json;
using WFAdminWeb.Models;
using ZenteVex.SVCore;

namespace WFAdminWeb.Controllers
{
    public class DatabaseUsageController : Controller
    {
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// Reassigned at the start of every action; no value is carried from one action call to the
        /// next.
        /// </summary>
        private DatabaseUsage oDatabaseUsage;

        public ActionResult Index()
        {
            return View();
        }

        public ActionResult GetDataUsageforTables(string server)
        {
            trace_logger.Entering();
            var jsonResponse = string.Empty;
            try
            {
                oDatabaseUsage = new DatabaseUsage();
                DataTable dtDataUsageTables = oDatabaseUsage.GetDataUsageforTables(server);
                // Json.NET writes a DataTable as an array of row objects keyed by column name.
                jsonResponse = JsonConvert.SerializeObject(dtDataUsageTables);
            }
            catch (Exception ex)
            {
                logger.Error("Error occured while retrieving logs setting{0}", ex.ToString());
                return this.HttpStatusResult(HttpStatusCode.BadRequest, ex.Message);
            }

            trace_logger.Exiting();
            return Content(jsonResponse, ContentType.Json);
        }

        public ActionResult GetInactiveAndObsoleteSolutionsCount(string server)
        {
            trace_logger.Entering();
            var jsonResponse = string.Empty;
            try
            {
                oDatabaseUsage = new DatabaseUsage();
                // A DataSet serializes as an object with one property per table, each holding that
                // table's rows.
                DataSet dsInactiveAndObsoleteSolutionCount = oDatabaseUsage.GetInactiveAndObsoleteSolutionsCount(server);
                jsonResponse = JsonConvert.SerializeObject(dsInactiveAndObsoleteSolutionCount);
            }
            catch (Exception ex)
            {
                logger.Error("Error occured while retrieving logs setting{0}", ex.ToString());
                return this.HttpStatusResult(HttpStatusCode.BadRequest, ex.Message);
            }

            trace_logger.Exiting();
            return Content(jsonResponse, ContentType.Json);
        }
    }
}

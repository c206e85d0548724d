/*
 * Serves the job pages and the JSON endpoints that list job statuses and types, page through jobs,
 * set the status of several jobs at once and export a filtered job list as a CSV download. Each
 * data action hands its work to the static Job model and wraps the result as JSON or as a file.
 * Each data action follows one pattern: a trace entry, a try block, and on any exception an error
 * log with the stack trace and a 400 response carrying the exception message, then a trace exit.
 * Only the status list is cached, through CacheManager; the other endpoints query the Job model on
 * every call.
 */
#region + Using Directives

using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Net;
using System.IO;

using ZenteVex.SVCore;

using WFAdminWeb.Models;

#endregion

namespace WFAdminWeb.Controllers
{
	public class JobController : Controller
	{
		#region - Variable Declarations -

		/// <summary>
		/// Error logger named after this controller's full type name, which is resolved through
		/// reflection inside the static initializer.
		/// </summary>
		static private SVLogger logger = SVLogManager.GetLogger( System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString() );
        /// <summary>
        /// Separate logger under the "Trace." prefix, used only for the Entering/Exiting markers,
        /// so tracing can be switched on apart from error logging.
        /// </summary>
        static private SVLogger trace_logger = SVLogManager.GetLogger( "Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString() );

		#endregion

		#region + Page Actions +

		public ActionResult Index()
		{
			return View();
		}

		public ActionResult Detail()
		{
			return View();
		}

		#endregion

		#region + GET +
		/// <summary>
		/// Returns the job statuses as an array of {status, value} objects, built from the
		/// key/value pairs that Job.GetJobStatuses returns.
		/// </summary>
		public ActionResult GetJobStatuses()
		{
            trace_logger.Entering();
            ActionResult oRet = null;
            try
            {
                // The cache holds the finished JsonResult rather than the raw data, so a hit
                // returns that result object without calling the Job model.
                object cached = CacheManager.Get("Job.GetJobStatuses");
                if (cached == null)
                {
                    var statuses = from a in Job.GetJobStatuses()
                                   select new { status = a.Key, value = a.Value };

                    oRet = Json(statuses, JsonRequestBehavior.AllowGet);
                    // Caching happens only after the query is built and wrapped; if
                    // Job.GetJobStatuses throws, nothing is stored and the next request tries
                    // again.
                    CacheManager.Insert("Job.GetJobStatuses", oRet);
                }
                else
                {
                    // A cache hit is read back as a JsonResult, the same type this method stores
                    // under this key.
                    oRet = cached as JsonResult;
                }
            }
            catch (Exception exp)
            {
				logger.Error( "An error occured: {0}.", exp.StackTrace );
                oRet = new HttpStatusCodeResult(HttpStatusCode.BadRequest, exp.Message);
            }
            trace_logger.Exiting();
            return oRet;
		}

		/// <summary>
		/// Passes the server name straight to the Job model and returns its job types as JSON.
		/// </summary>
		public ActionResult GetJobTypes(string server)
		{
            trace_logger.Entering();
            ActionResult oRet = null;
            try
            {
                oRet = Json(Job.GetJobTypes(server), JsonRequestBehavior.AllowGet);
            }
            catch (Exception exp)
            {
				logger.Error( "An error occured: {0}.", exp.StackTrace );
                oRet = new HttpStatusCodeResult(HttpStatusCode.BadRequest, exp.Message);
            }
            trace_logger.Exiting();
            return oRet;
		}

		/// <summary>
		/// Returns one page of jobs filtered by server, period, type and status and sorted by
		/// orderby and ascdesc; the paging and sorting are done by Job.GetJobs.
		/// </summary>
		public ActionResult GetJobs(string server, string period, string type, string status, int pagesize, int pagenumber, string orderby, string ascdesc)
		{
            trace_logger.Entering();
            ActionResult oRet = null;

            try
            {
                // A missing or empty filter becomes "all", and any other value loses its
                // surrounding whitespace, so " x " is passed on as "x".
                if (string.IsNullOrEmpty(period))
                {
                    period = "all";
                }
                else
                {
                    period = period.Trim();
                }
                if (string.IsNullOrEmpty(type))
                {
                    type = "all";
                }
                else
                {
                    type = type.Trim();
                }
                if (string.IsNullOrEmpty(status))
                {
                    status = "all";
                }
                else
                {
                    status = status.Trim();
                }
                // Null sort arguments become empty strings so Job.GetJobs never gets null for
                // them; unlike the filters, they are not trimmed.
                if (string.IsNullOrEmpty(orderby)) orderby = "";
                if (string.IsNullOrEmpty(ascdesc)) ascdesc = "";

                // The server value is trimmed but has no default, so a missing server makes Trim
                // throw, and the request ends in the 400 branch.
                oRet = Json(Job.GetJobs(server.Trim(), period, type, status, pagesize, pagenumber, orderby, ascdesc), JsonRequestBehavior.AllowGet);
            }
            catch (Exception exp)
            {
				logger.Error( "An error occured: {0}.", exp.StackTrace );
                oRet = new HttpStatusCodeResult(HttpStatusCode.BadRequest, exp.Message);
            }
            trace_logger.Exiting();
            return oRet;
		}

		#endregion

		#region + POST +

		/// <summary>
		/// Applies one status value to each id in a comma-separated list; for example, ids "4,x,9"
		/// updates jobs 4 and 9 and skips "x".
		/// </summary>
		public ActionResult UpdateEntry(string server, string ids, int status)
		{
            trace_logger.Entering();
            ActionResult oRet = null;
            try
            {
                var idslist = ids.Split(',');
                int dataResult;
                foreach (var id in idslist)
                {
                    // Pieces that do not parse as Int32 are skipped without an error, including
                    // empty ones from "1,,2"; surrounding spaces such as " 2" still parse.
                    if (Int32.TryParse(id, out dataResult))
                    {
                        // Updates run one at a time with no rollback; if one throws, the earlier
                        // ids stay updated and the response is a 400.
                        Job.UpdateEntry(server, dataResult, status);
                    }
                }

                // Success is reported once the loop ends, even when no id parsed and nothing was
                // updated.
                oRet = Json(new { success = true }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception exp)
            {
				logger.Error( "An error occured: {0}.", exp.StackTrace );
                oRet = new HttpStatusCodeResult(HttpStatusCode.BadRequest, exp.Message);
            }
            trace_logger.Exiting();
            return oRet;
		}

		#endregion

		#region + Exports +

		/// <summary>
		/// Applies the same filter defaults as GetJobs, then sends back the file whose path
		/// Job.ExportedTable returns, under the download name ExportedData.csv.
		/// </summary>
		public ActionResult ExportLogs(string server, string period, string type, string status)
		{
            trace_logger.Entering();
            ActionResult oRet = null;

            try
            {
                if (string.IsNullOrEmpty(period))
                {
                    period = "all";
                }
                else
                {
                    period = period.Trim();
                }
                if (string.IsNullOrEmpty(type))
                {
                    type = "all";
                }
                else
                {
                    type = type.Trim();
                }
                if (string.IsNullOrEmpty(status))
                {
                    status = "all";
                }
                else
                {
                    status = status.Trim();
                }

                // The whole file is read into memory before the response is built, so a missing
                // path or a read error is caught here and reported as a 400.
                oRet = this.File(System.IO.File.ReadAllBytes(Job.ExportedTable(server.Trim(), period, type, status)), ContentType.Text, "ExportedData.csv");
            }
            catch (Exception exp)
            {
				logger.Error( "An error occured: {0}.", exp.StackTrace );
                oRet = new HttpStatusCodeResult(HttpStatusCode.BadRequest, exp.Message);
            }
            trace_logger.Exiting();
            return oRet;
		}

		#endregion
	}
}

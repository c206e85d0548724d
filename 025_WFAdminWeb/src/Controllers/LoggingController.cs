/*
 * Reads and saves logging settings through the Logging model. GetData serializes the settings
 * DataTable for a server with Json.NET. Add passes every option to AddLogging, then stores a save
 * message naming the chosen applications in TempData for the next request. Both actions create a
 * fresh Logging instance in the oLogging field and turn any exception into a logged error and a
 * 400.
 */
#region + Using Directives

using System;
using System.Data;
using System.Net;
using System.Reflection;
using System.Text;
using System.Web.Mvc;

using Newtonsoft.Json;

using ZenteVex.SVCore;

using WFAdminWeb.Models;

using Resources;

#endregion

namespace WFAdminWeb.Controllers
{
    public class LoggingController : Controller
    {
        #region + Declarations +

        static private SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        static private SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// Replaced by a new Logging instance in each action before use.
        /// </summary>
        Logging oLogging;

        #endregion

        #region GET
        public ActionResult Index()
        {
            return View();
        }
        /// <summary>
        /// The server value goes to GetLogging unchanged, and the table is returned as a JSON array
        /// of row objects.
        /// </summary>
        public ActionResult GetData(string server)
        {
            trace_logger.Entering();
            string logging = string.Empty;
            try
            {
                oLogging = new Logging();
                DataTable logDT = oLogging.GetLogging(server);

                logging = JsonConvert.SerializeObject(logDT);
            }
            catch (Exception exp)
            {
                logger.Error("Error occured while retrieving logs setting{0}", exp.ToString());
                return this.HttpStatusResult(HttpStatusCode.BadRequest, exp.Message);
            }
            trace_logger.Exiting();
            return Content(logging, ContentType.Json);
        }
        #endregion

        #region POST

        /// <summary>
        /// Saves the settings and answers 200 with the string AddLogging returned.
        /// </summary>
        public ActionResult Add(string webappUrl, bool isCore, bool isTimer, bool isSVService, bool isSVAdm, bool isCA, string loggingLevel, bool logRetention, bool stackTrace, bool asyncLogging, string loggingClasses)
        {
            trace_logger.Entering();
            string result = string.Empty;
            try
            {
                oLogging = new Logging();
                result = oLogging.AddLogging(webappUrl, isCore, isTimer, isSVService, isSVAdm, isCA, loggingLevel,
                    logRetention, stackTrace, asyncLogging, loggingClasses);
                // Text used when no application flag is set; its leading space matches the one
                // each appended name carries.
                string application = " none";

                StringBuilder builder = new StringBuilder();

                if (isCore) builder.Append(" Core,");
                if (isTimer) builder.Append(" Timer,");
                if (isSVService) builder.Append(" SVService,");
                if (isSVAdm) builder.Append(" SVAdm,");
                // Central Admin adds no trailing comma, and TrimEnd removes the comma left after
                // any other last name; isCore and isTimer give " Core, Timer,", which becomes "
                // Core, Timer".
                if (isCA) builder.Append(" Central Admin");

                if (builder.Length > 0)
                    application = builder.ToString().TrimEnd(',');

                // The save message is set only when AddLogging returned without throwing, and
                // TempData keeps it for the next request.
                this.TempData["Logging_Message"] = string.Format(Resource.WFAdminWeb_Page_Logging_SaveMessage, application);
            }
            catch (Exception exp)
            {
                logger.Error("Error occured while adding logging: {0}", exp.ToString());
                return this.HttpStatusResult(HttpStatusCode.BadRequest, exp.Message);
            }
            trace_logger.Exiting();
            return this.HttpStatusResult(HttpStatusCode.OK, result);
        }
        #endregion
    }
}

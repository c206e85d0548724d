/*
 * Serves the process-control page: it lists process controls for a web application, applies one
 * action to chosen processes and exports a filtered process list as CSV. Each action builds a
 * fresh ProcessControlManager for the requested web application and keeps it in
 * m_oProcessControlManager, so nothing carries over between requests. DoAction runs its command
 * through SVCoreUtility.RunWithElevatedPrivileges and turns any exception into a 400 response,
 * while Export turns the first table of the fetched DataSet into CSV with the column-map overload
 * of ToCSV.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using Microsoft.SharePoint.Administration;
using System.Web;
using System.Web.Mvc;
using System.Web.SessionState;
using WFAdminWeb.Models;
using Microsoft.SharePoint;
using ZenteVex.SVConfig;
using ZenteVex.SVCore;

namespace WFAdminWeb.Controllers
{
    public class WorkflowProcessController : Controller
    {
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        ProcessControlManager m_oProcessControlManager;

        public ActionResult Index()
        {
            return View();
        }

        /// <summary>
        /// Returns the whole DataSet from GetAllControls serialized as JSON; no filtering or paging
        /// happens here.
        /// </summary>
        public ActionResult GetControls(string webApp)
        {
            trace_logger.Entering();
            logger.Info("Retrieving process controls for web app: {0}", webApp);
            m_oProcessControlManager = new ProcessControlManager(webApp);
            DataSet oAllProcessDataSet = m_oProcessControlManager.GetAllControls();
            string strData = Utility.SerializeObjectToJson(oAllProcessDataSet);
            logger.Debug(strData);
            trace_logger.Exiting();
            return Content(strData, ContentType.Json);
        }

        /// <summary>
        /// Request validation is off for this action, so a comment containing markup-like text
        /// reaches the handler instead of being rejected by ASP.NET.
        /// </summary>
        [ValidateInput(false)]
        public ActionResult DoAction(string webApp, string[] processId, string ops, string comment)
        {
            SPSecurity.CodeToRunElevated oCode = null;
            trace_logger.Entering();
            if(logger.IsInfoEnabled)
            {
                logger.Info("Url: {0}", webApp);
                logger.Info("Process Id: {0}", processId == null ? string.Empty : string.Join(",", processId));
                logger.Info("Action: {0}", ops);
                logger.Info("Comment: {0}", comment);
            }
            // A null or empty id list gives 400 with a message formatted with the requested
            // operation, and nothing is executed.
            if(processId == null || processId.Length == 0)
            {
                logger.Info("Process Id array is empty or null.");
                return this.HttpStatusResult(HttpStatusCode.BadRequest, String.Format(Resources.Resource.WFAdminWeb_Page_ProcessControl_NoProcessSendMessage, ops));
            }
            
            

            #region "General exception"
            try
            {
                if(oCode == null)
                {
                    // The manager is built inside the delegate, so both its construction and
                    // ExecuteCommand run within the RunWithElevatedPrivileges call.
                    oCode = new SPSecurity.CodeToRunElevated(delegate
                    {
                        m_oProcessControlManager = new ProcessControlManager(webApp);
                        m_oProcessControlManager.ExecuteCommand(processId, ops, comment);
                    });
                }

                SVCoreUtility.RunWithElevatedPrivileges(oCode);
            }
            catch (Exception exGeneral)
            {
                // Any failure, including one thrown by ExecuteCommand, is reported as 400 with the
                // exception message as the body.
                return this.HttpStatusResult(HttpStatusCode.BadRequest, exGeneral.Message);
            }
            #endregion
            trace_logger.Exiting();
            // The success text receives the operation description and the ids joined with commas,
            // e.g. ops "approve" with ids {"12","15"} gives "Approved" and "12,15".
            return this.HttpStatusResult(HttpStatusCode.OK, String.Format(Resources.Resource.WFAdminWeb_Page_ProcessControl_SuccessOperationMessage, GetOperationDescription(ops), string.Join(",", processId)));
        }

        public ActionResult Export(string webApp, string site, string procDef, string originator, string overdueDate, string procStatus, string docOrForm, string procName)
        {
            trace_logger.Entering();
            if(logger.IsInfoEnabled)
            {
                logger.Info("Url: {0}", webApp);
                logger.Info("Site: {0}", site);
                logger.Info("ProcDef: {0}", procDef);
                logger.Info("Originator: {0}", originator);
                logger.Info("Overdue Date: {0}", overdueDate);
                logger.Info("Proc Status: {0}", procStatus);
                logger.Info("DocOrForm: {0}", docOrForm);
                logger.Info("Process Name: {0}", procName);
            }

            m_oProcessControlManager = new ProcessControlManager(webApp);
            // DateTime.MinValue is passed when no overdue date is given; offset and batch are
            // always -1 here.
            DateTime overdue = DateTime.MinValue;
            int offset = -1;
            int batch = -1;
            string sProcessNameSearchPattern = string.Empty;
 
            if (!String.IsNullOrEmpty(overdueDate))
            {
                // DateTime.Parse uses the server culture, and text it cannot parse throws
                // FormatException out of the action.
                overdue = DateTime.Parse(overdueDate);
            }
            // The name filter is wrapped in % on both sides, e.g. "Invoice" becomes "%Invoice%";
            // an empty name becomes a lone "%".
            if (string.IsNullOrEmpty(procName))
            {
                sProcessNameSearchPattern = "%";
            }
            else
            {
                sProcessNameSearchPattern = String.Format("%{0}%", procName);
            }

            DataSet oResultDataSet = m_oProcessControlManager.FetchData(site, procDef, originator, overdue, procStatus, docOrForm, sProcessNameSearchPattern, offset, batch);

            // An empty result is answered with a JSON object whose result property holds the
            // message instead of an empty CSV file; the doubled braces in the format string
            // produce literal braces.
            if (oResultDataSet == null || oResultDataSet.Tables.Count == 0 || oResultDataSet.Tables[0].Rows.Count == 0)
            {
                logger.Debug("No Result found.");
                return Content(String.Format("{{\"result\" : \"{0}\"}}", Resources.Resource.WFAdminWeb_Page_ProcessControl_NoRecordFoundMessage), ContentType.Json);
            }

            // Only these columns reach the CSV, renamed to the values shown; their order follows
            // the table's column order, not this map's insertion order.
            Dictionary<string, string> oColumnMap = new Dictionary<string, string>();
            oColumnMap.Add("ProcessId", "Id");
            oColumnMap.Add("ProcessStatus", "Status");
            oColumnMap.Add("ContextPath", "Site");
            oColumnMap.Add("ProcessDefinitionName", "Definition");
            oColumnMap.Add("TaskItemTitle", "Process");
            oColumnMap.Add("Originator", "Originator");
            oColumnMap.Add("CreationDate", "Created");
            oColumnMap.Add("CompletionDate", "Completed");
            oColumnMap.Add("Duration", "Days");
            oColumnMap.Add("DueDate", "Due on");
            
            string strProcessInCSV = oResultDataSet.Tables[0].ToCSV(oColumnMap);
            logger.Debug(strProcessInCSV);

            byte[] bOutput = Encoding.UTF8.GetBytes(strProcessInCSV);
            trace_logger.Exiting();
            return File(bOutput, ContentType.Attachment, "Process.csv");
        }

        /// <summary>
        /// Retrieve the localized description of the operation based on the op code.
        /// </summary>
        /// <param name="strOpCode"></param>
        /// <returns></returns>
        private string GetOperationDescription(string strOpCode)
        {
            var oResult = string.Empty;

            // ToLower makes the match case-insensitive, so "Approve" and "APPROVE" both give
            // "Approved"; any other code yields an empty string in the success message.
            switch (strOpCode.ToLower())
            {
                case "cancel":
                    oResult = "Cancelled";
                    break;
                case "approve":
                    oResult = "Approved";
                    break;
                case "reject":
                    oResult = "Rejected";
                    break;
                default:
                    break;
            }

            return oResult;
        }
    }
}

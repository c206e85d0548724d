/*
 * Lists and acts on workflow processes for one SharePoint web application, reading a ProcessView
 * table through WFAdminSQLHelper keyed by the application's Id. The constructor resolves the URL
 * to that Id once. GetAllControls then builds the filter option tables (distinct statuses,
 * definitions, document or form values, originators and context paths, plus a fixed overdue
 * choice), and FetchData runs the filtered, parameterized process query. ExecuteCommand cancels,
 * approves or rejects each given process through a workflow context, clearing HttpContext.Current
 * while the work runs and rebuilding it afterwards from the saved request and response.
 */
using System;
using System.Drawing.Imaging;
using System.Web;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;
using System.Reflection;
using ZenteVex.SharePoint.Impl;
using System.Data;
using System.Data.SqlClient;
using Microsoft.SharePoint;
using RaltaFen.SQL;
using Microsoft.SharePoint.Administration;
using RaltaFen.DataAccessLayer;

namespace WFAdminWeb.Models
{
	public class ProcessControlManager
	{
		private static SVLogger logger = SVLogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());

		private string m_strWebAppUrl;
		/// <summary>
		/// Id string of the web application, passed as the first argument of every ExecuteFill call
		/// here.
		/// </summary>
		private string m_strWebAppGuid;

		public ProcessControlManager(string strWebAppUrl)
		{
			this.m_strWebAppUrl = strWebAppUrl;
			SPWebApplication webApp = SharePointClient.GetWebApplication(strWebAppUrl);
			this.m_strWebAppGuid = webApp.Id.ToString();
		}

		public DataSet GetAllControls()
		{
			trace_logger.Entering();
			DataTable dtStatus = GetAllStatus(m_strWebAppGuid);
			DataTable dtProcDef = GetAllProcDefinition(m_strWebAppGuid);
			DataTable dtDocOrForm = GetDocOrForm(m_strWebAppGuid);
			DataTable dtOriginator = GetOriginator(m_strWebAppGuid);
			DataTable dtContextPath = GetContextPaths(m_strWebAppGuid);
			DataTable dtOverdue = GetOverdue("All");

			DataSet allCtrlsDataSet = new DataSet();
			// Table order is status, definition, document or form, originator, overdue, then
			// context path, under the names AllStatus, ProcDef, DocOrForm, Originator, Overdue and
			// AllContextPath. Each table is a fresh copy or a new table, so none already belongs
			// to another DataSet, which AddRange would reject.
			allCtrlsDataSet.Tables.AddRange(new DataTable[] { dtStatus, dtProcDef, dtDocOrForm, dtOriginator, dtOverdue, dtContextPath });
			trace_logger.Exiting();

			return allCtrlsDataSet;

		}

		public void ExecuteCommand(string[] astrProcessIds, string strAction, string strComments)
		{
			trace_logger.Entering();
			// Request and response are captured before the context is cleared, because the finally
			// block needs them to rebuild it.
			HttpRequest request = HttpContext.Current.Request;
			HttpResponse response = HttpContext.Current.Response;
			SVConfigurationContext oConfigurationContext = null;
			IGlobalConfiguration oConfiguration = null;
			string strCurUserName = null;
			try
			{
				oConfigurationContext = GetConfigurationContext(m_strWebAppUrl);
				oConfiguration = GetConfiguration(oConfigurationContext);
				// This configured user name is recorded as the actor for every cancel, approve or
				// reject.
				strCurUserName = oConfiguration.GetValue("SharePointImpersonationUsername");
				using (ContextWrapper oContextWrapper = SVUtility.GetContextWrapper(oConfigurationContext))
				{
					WFContext oContext = oContextWrapper.GetContext();
					// From here until the finally block, code called by the workflow sees no HTTP
					// context.
					HttpContext.Current = null;
					oContext.setHost(m_strWebAppUrl);
					foreach (string strProcessId in astrProcessIds)
					{
						logger.Info("Performing action: {0} for process id: {1}", strAction, strProcessId);
						// A non-numeric id throws here and skips the rest of the ids, but actions
						// already done stay done; an id of 0 is skipped.
						long lPocId = Convert.ToInt64(strProcessId);
						if (lPocId != 0)
						{
							ExecuteCommand(m_strWebAppUrl, oContext, oConfigurationContext, oContextWrapper, strAction, strComments, strCurUserName, lPocId);
						}
					}
				}
			}
			catch (Exception ex)
			{
				logger.Error("Exception occured: {0}", ex.Message);
				throw ex;
			}
			finally
			{
				// Runs on success and on failure; the rebuilt context is a new object, so items
				// stored in the old context's Items are not carried over.
				HttpContext.Current = new HttpContext(request, response);
			}
			trace_logger.Exiting();
		}

		public DataSet FetchData(string strSite, string strProcDefName, string strOriginator, DateTime dtOverdueDate,
					 string strProcStatus, string strDocOrForm, string strProcName, int nPageSize, int nCurPage)
		{
			trace_logger.Entering();
			DataSet dsData = null;
			try
			{
				// Every filter is a LIKE, so callers pass patterns such as "%" to match anything.
				// Rows whose DueDate or a filtered column is NULL never match, because the
				// comparisons are unknown in SQL. Duration counts days from creation to
				// completion, or to now while still open; for example, created 10 days ago and
				// open gives 10. Overdue is '1' once DueDate has passed, and Mark is always 0.
				String strSelCmd = "SELECT ProcessId, ProcessStatus, ContextPath, ProcessDefinitionName, TaskItemTitle, Originator, CreationDate, CompletionDate, DocOrForm, \r\n\t\t\t\t\t\t\t\t\t(SELECT CASE WHEN [CompletionDate] IS NULL THEN DATEDIFF(DAY , CreationDate , GETDATE()) ELSE DATEDIFF(DAY , CreationDate , CompletionDate) END AS Duration) AS Duration, DueDate,\r\n\t\t\t\t\t\t\t\t\t(SELECT CASE WHEN [DueDate] < getdate() THEN '1' ELSE '0' END AS overdue) AS overdue, 0 AS Mark\r\n\t\t\t\t\t\t\t\tFROM ProcessView \r\n\t\t\t\t\t\t\t\tWHERE (ContextPath LIKE @Site) AND (ProcessDefinitionName LIKE @ProcessDefinitionName) AND (Originator LIKE @Originator) \r\n\t\t\t\t\t\t\t\t\t   AND (DueDate < @OverDueDate) AND (ProcessStatus LIKE @ProcessStatus) AND (DocOrForm LIKE @DocOrForm) AND TaskItemTitle like @ProcessName";
				logger.Info("Sql Query: {0}", strSelCmd);

				SqlParameter param1 = new SqlParameter("@Site", strSite);
				SqlParameter param2 = new SqlParameter("@ProcessDefinitionName", strProcDefName);
				SqlParameter param3 = new SqlParameter("@Originator", strOriginator);
				SqlParameter param4 = new SqlParameter("@OverDueDate", dtOverdueDate);
				SqlParameter param5 = new SqlParameter("@ProcessStatus", strProcStatus);
				SqlParameter param6 = new SqlParameter("@DocOrForm", strDocOrForm);
				SqlParameter param7 = new SqlParameter("@ProcessName", strProcName);


				dsData = WFAdminSQLHelper.ExecuteFill(this.m_strWebAppGuid, strSelCmd, CommandType.Text
									, new SqlParameter[] { param1, param2, param3, param4, param5, param6, param7 });

			}
			catch (Exception ex)
			{
				// The error is only logged, so any failure returns null and callers must check for
				// it.
				logger.Error("Exception occured: {0}", ex.Message);
			}
			trace_logger.Exiting();
			return dsData;
		}

		/// <summary>
		/// Fixed two-row menu whose values are sortable "s" date strings for the DueDate bound. "-
		/// All -" uses DateTime.MaxValue, so every non-null due date passes. "Overdue" uses local
		/// time at the moment the table is built, so it keeps only processes already due then.
		/// </summary>
		private DataTable GetOverdue(string strStatus)
		{
			DataTable dtMenu = new DataTable("Overdue");
			dtMenu.Columns.Add("Name");
			dtMenu.Columns.Add("Value");

			DataRow menuRow = dtMenu.NewRow();
			menuRow["Name"] = "- All -";
			menuRow["Value"] = DateTime.MaxValue.ToString("s");
			dtMenu.Rows.Add(menuRow);

			menuRow = dtMenu.NewRow();
			menuRow["Name"] = "Overdue";
			menuRow["Value"] = DateTime.Now.ToString("s");
			dtMenu.Rows.Add(menuRow);

			return dtMenu;
		}

		private DataTable GetAllStatus(string strWebAppGuid)
		{
			trace_logger.Entering();
			// Unlike the other option lists, statuses are sorted in descending order.
			String strSelCmd = "SELECT Distinct ProcessStatus FROM ProcessView as AllStatus Order By ProcessStatus DESC";
			logger.Info("Sql Query: {0}", strSelCmd);
			DataSet dsData = WFAdminSQLHelper.ExecuteFill(strWebAppGuid, strSelCmd, CommandType.Text, null);
			trace_logger.Exiting();
			return RetrieveDataTable(dsData, "AllStatus");
		}

		private DataTable GetContextPaths(string strWebAppGuid)
		{
			trace_logger.Entering();
			String strSelCmd = "SELECT Distinct ContextPath FROM ProcessView Order by ContextPath";
			logger.Info("Sql Query: {0}", strSelCmd);
			DataSet dsData = WFAdminSQLHelper.ExecuteFill(strWebAppGuid, strSelCmd, CommandType.Text, null);
			trace_logger.Exiting();
			return RetrieveDataTable(dsData, "AllContextPath");
		}

		private DataTable GetAllProcDefinition(string strWebAppGuid)
		{
			trace_logger.Entering();
			String strSelCmd = "SELECT Distinct ProcessDefinitionName FROM ProcessView As ProcDef Order By ProcessDefinitionName";
			logger.Info("SqlQuery: {0}", strSelCmd);
			DataSet dsData = WFAdminSQLHelper.ExecuteFill(strWebAppGuid, strSelCmd, CommandType.Text, null);
			trace_logger.Exiting();
			return RetrieveDataTable(dsData, "ProcDef");
		}

		private DataTable GetDocOrForm(string strWebAppGuid)
		{
			trace_logger.Entering();
			String strSelCmd = "SELECT Distinct DocOrForm FROM ProcessView DocOrForm Order By DocOrForm";
			logger.Info("Sql Query: {0}", strSelCmd);
			DataSet dsData = WFAdminSQLHelper.ExecuteFill(strWebAppGuid, strSelCmd, CommandType.Text, null);
			trace_logger.Exiting();
			return RetrieveDataTable(dsData, "DocOrForm");
		}

		private DataTable GetOriginator(string strWebAppGuid)
		{
			trace_logger.Entering();
			String strSelCmd = "SELECT Distinct Originator FROM ProcessView As Originator Order By Originator";
			logger.Info("Sql Query: {0}", strSelCmd);
			DataSet dsData = WFAdminSQLHelper.ExecuteFill(strWebAppGuid, strSelCmd, CommandType.Text, null);
			trace_logger.Exiting();
			return RetrieveDataTable(dsData, "Originator");
		}
		/// <summary>
		/// Actions are matched case-sensitively; any other string loads the process and does
		/// nothing. Approve and reject both force completion, differing only in the true or false
		/// flag.
		/// </summary>
		private void ExecuteCommand(string strWebAppURL, WFContext oContext, SVConfigurationContext oConfigurationContext, ContextWrapper oContextWrapper, string strAction, string strComments, string strCurUserName, long theProcessId)
		{
			trace_logger.Entering();
			// The process is loaded with the configuration context's svDT value.
			WFProcess oProcess = SVUtility.GetProcess(oContext, strWebAppURL, theProcessId, oConfigurationContext.svDT);
			switch (strAction)
			{
				case "cancel":
					oProcess.CancelProcess(oContext, strCurUserName, strComments);
					break;
				case "approve":
					oProcess.ForcedComplete(oContext, true, strCurUserName, strComments);
					break;
				case "reject":
					oProcess.ForcedComplete(oContext, false, strCurUserName, strComments);
					break;
			}
			trace_logger.Exiting();
		}

		private IGlobalConfiguration GetConfiguration(SVConfigurationContext oContext)
		{
			GlobalConfigurationFactory factory = GlobalConfigurationFactory.GetInstance();
			IGlobalConfiguration oConfiguration = factory.GetGlobalConfiguration(oContext);
			return oConfiguration;
		}

		private SVConfigurationContext GetConfigurationContext(string strWebAppUrl)
		{
			return new SVConfigurationContext(strWebAppUrl);
		}

		/// <summary>
		/// Returns a copy of the first result table, or an empty table with no columns when there
		/// is no result. The copy is detached from the fill's DataSet, so it can be added to a new
		/// one under the given name.
		/// </summary>
		private DataTable RetrieveDataTable(DataSet dsData, string strTableName)
		{
			DataTable dtTablesCollection = (dsData != null && dsData.Tables.Count > 0) ? dsData.Tables[0].Copy() : new DataTable();
			dtTablesCollection.TableName = strTableName;
			return dtTablesCollection;
		}
	}
}

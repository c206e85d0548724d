/*
 * Runs SQL reads against a process view and calls stored procedures for web-service caching,
 * purging, archival status, jobs and process-definition cleanup, all through static methods. The
 * process queries build a select from a caller-supplied filter and fill a DataSet. When the UI
 * culture's LCID is not 1033, they replace the ProcessStatus text with resource strings. Unless an
 * order clause is given, they then reorder rows by CreationDate, newest first. Methods taking a
 * WFContext use its connection and, when present, its transaction; methods taking an
 * IGlobalConfiguration open and close a connection of their own. SetofflineHistory turns a
 * finished process into an XML history and can then call SetArchivalStatus.
 */
using System;
using System.Data;
using System.Reflection;
using System.Collections;
using System.Data.SqlClient;
using System.Security.Principal;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Resources;
using System.Runtime.CompilerServices;

using ZenteVex.SVRemotable;
using ZenteVex.SVCore;
using RaltaFen.DataAccessLayer;

namespace ZenteVex.WorkFlow
{
    /// <summary>
    /// Helper class for returning process informations.
    /// </summary>
	public class WFProcessHelper
	{
        #region Constructor and Member Variables

		/// <summary>
		/// Every member is static, so an instance has no state of its own and this constructor does
		/// nothing.
		/// </summary>
		public WFProcessHelper()
		{
            
        }

        // rm for localization.
        private static ResourceManager rm = new ResourceManager("ZenteVex.WorkFlow.WorkFlowDef", 
                System.Reflection.Assembly.GetExecutingAssembly());

        // Logger for logging messages
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());

        // Logger for logging trace messages
        private static SVLogger trace_logger = SVLogManager.GetLogger(
                "Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        // Logger for logging timer messages
        private static SVLogger timer_logger = SVLogManager.GetLogger(
                "Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        #endregion

       
        /// <summary>
        /// Returns data table of processes using the process definition id in which isOpen status is specified.
        /// </summary>        
        public static DataTable queryByProcessDefId(WFContext context, long pDefId, bool isOpen) 
        {
            // The definition id is a long, so it is appended as digits without quotes; pDefId 42
            // gives " ProcessDefId =42", which query then wraps in parentheses ahead of its status
            // and Context clauses.
            string exp = " ProcessDefId =" + pDefId;
            return query(context,exp,isOpen);
        }

        /// <summary>
        /// Returns data table of processes using the process id in which isOpen status is specified.
        /// </summary>
        public static DataTable queryByProcessId(WFContext context, long pid, bool isOpen) 
        {
            // pid 7 becomes "ProcessId = 7"; the spacing differs from the other filters, which
            // does not matter because query places the text inside "(...)".
            string exp = "ProcessId = " + pid;
            return query(context,exp, isOpen);
        }       

        /// <summary>
        /// Returns data table of processes using the reference id in which isOpen status is specified.
        /// </summary>
        public static DataTable queryByReferenceId(WFContext context, string referenceId, bool isOpen) 
        {
            // The reference id is free text, so it is quoted and its single quotes doubled; "a'b"
            // becomes " ReferenceId= 'a''b'". A null id comes back null from EscapeSqlLiteral, and
            // concatenation turns that into an empty string, giving ReferenceId= ''.
            string exp = " ReferenceId= '"+ EscapeSqlLiteral(referenceId) +"'";
            return query(context, exp, isOpen);
        }
        
        /// <summary>
        /// Returns data table of processes using the originator in which isOpen status is specified.
        /// </summary>
        public static DataTable queryByOriginator(WFContext context, long theUserId, bool isOpen) 
        {
            // The numeric user id is written inside quotes, so the view's Originator column is
            // compared with a string literal such as '15' rather than with a number.
            string exp = "Originator='" + theUserId + "'";
            return query(context, exp, isOpen);
        }

        /// <summary>
        /// Doubles single quotes so the value can be used inside a quoted SQL literal.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            // Only single quotes are changed; T-SQL writes a quote inside a quoted literal as two
            // quotes, so "it's" becomes "it''s". Null passes through as null instead of throwing.
            return value == null ? null : value.Replace("'", "''");
        }
     
        /// <summary>
        /// Returns data table of processes using select expression in which isOpen status is specified.
        /// </summary>
        public static DataTable query(WFContext context, string exp, bool isOpen) 
        {
            // Every statement built here ends with the Context test, so results are always limited
            // to the current container. The optional filter and the open-state test each end in "
            // AND " so that they chain onto that final clause.
            trace_logger.Entering();
            DataSet ds= null;   
			SqlConnection conn = context.getConn();
            // WHERE is written unconditionally; this is valid only because the Context clause
            // below is always appended.
            string strQuery = "select * from PROCESSVIEW WHERE ";
            // A null or empty filter skips the clause entirely. The parentheses keep an OR inside
            // the caller's filter from binding with the AND terms that follow.
            if(exp != null && exp.Length > 0) 
            {
                strQuery  = strQuery + "(" + exp + ")  AND ";
            }
            
            if(isOpen) 
            {
                // The enum is cast to int, so the SQL compares against its numeric value, e.g. "
                // ProcessStatusCode=<Running as int> AND ".
                strQuery = strQuery + " ProcessStatusCode=" + (int) WFProcessState.Running + " AND ";
            }
            // A null container turns into an empty string, either through Convert.ToString or
            // through null concatenation, so it matches only rows whose Context is ''. Quotes in
            // the container text are doubled like any other literal.
            strQuery = strQuery + " Context = '" + EscapeSqlLiteral(Convert.ToString(context.getContainer())) + "'";
			SqlCommand cmd = new SqlCommand(strQuery, conn);
            // When the context holds an open transaction the command must be enlisted in it,
            // because a SqlCommand on a connection with a pending local transaction refuses to
            // execute without one.
            if (context.getTransaction() != null)
                cmd.Transaction = context.getTransaction();
			SqlDataAdapter da = new SqlDataAdapter(cmd);
			ds = new DataSet();
			// Fill opens and closes the connection if it was closed and leaves an already open
			// connection open; only the first result table is used.
			da.Fill(ds);
            // Localization changes the filled table in place and returns the same reference. Sort
            // may then return either that table or a new, reordered copy.
            DataTable dt = LoadLocalizedStrings(ds.Tables[0]);
            dt = Sort(dt);
            trace_logger.Exiting();
            return dt;
        }

        /// <summary>
        /// Method to load the localized value for ProcessStatus
        /// </summary>
        private static DataTable LoadLocalizedStrings(DataTable theDataTable)
        {
            trace_logger.Entering();

            DataTable dt = theDataTable;

            // At LCID 1033 rows are left as they are. For any other UI culture, each row's
            // ProcessStatus text is used as a key into the WorkFlowDef resources, and the value
            // found for the current UI culture replaces it.
            if (Thread.CurrentThread.CurrentUICulture.LCID != 1033)
            {
                for (int index = 0; index < theDataTable.Rows.Count; ++index)
                {
                    DataRow dr = theDataTable.Rows[index];
                    // The cast requires ProcessStatus to hold a string in every row.
                    string status = (string)dr["ProcessStatus"];
                    dr["ProcessStatus"] = rm.GetString(status);
                }
            }
            trace_logger.Exiting();
            return dt;
        }

        /// <summary>
        /// Method to sort datatable in descending order of creationdate
        /// </summary>
        private static DataTable Sort(DataTable dt)
        {
            // By default the input is returned, so callers get the same instance when there is
            // nothing to sort or the rows are already in order.
            DataTable sortedTable = dt;

            // A null table, or a table without rows, is returned unchanged.
            if (dt != null && dt.Rows != null && dt.Rows.Count > 0)
            {
               bool shouldsort = false;

               //check if it is already in desecnding order. then there is no need to sort it again.
               for (int i = 1; i < dt.Rows.Count; i++)
               {
                  if (dt.Rows[i]["CreationDate"] != null && dt.Rows[i - 1]["CreationDate"] != null)
                  {
                      
                       if ((DateTime)dt.Rows[i]["CreationDate"] > (DateTime)dt.Rows[i - 1]["CreationDate"]) //not sorted
                       {
                           shouldsort = true;
                           break;
                       }
                  }
               }

               if (shouldsort)
               {
                    // Clone copies the schema but no rows. Select with an empty filter and
                    // "CreationDate desc" returns every row, newest first, and ImportRow copies
                    // each one into the new table, keeping its values and row state.
                    sortedTable = dt.Clone();
                    DataRow[] rows = dt.Select("", "CreationDate desc");
                    foreach (DataRow row in rows)
                    {
                        sortedTable.ImportRow(row);
                    }
               }
            }
            return sortedTable;
        }

        #region QueryAllSites

        /// <summary>
        /// Returns data table of processes using ADO LIKE Clause.
        /// Returns all rows matching with the specified expression.
        /// </summary>        
        public static DataTable QueryAllSites(WFContext context, string exp, string order)
        {
            // Unlike query, this overload adds no Context restriction, so matching rows from every
            // container are returned; with no filter and no order it returns the whole view.
            trace_logger.Entering();
            DataSet ds = null;
            SqlConnection conn = context.getConn();
            string strQuery = "select * from ProcessView";
            if (exp != null && exp.Length > 0)
            {
                strQuery += " WHERE ";
                strQuery = strQuery + "(" + exp + ")";
            }
            // order is appended as given after a space, so the caller must pass a complete clause
            // such as "ORDER BY ProcessId". A non-null empty string adds only a trailing space.
            if (order != null)
            {
                strQuery += " ";
                strQuery += order;
            }
            SqlCommand cmd = new SqlCommand(strQuery, conn);
            if (context.getTransaction() != null)
                cmd.Transaction = context.getTransaction();
            SqlDataAdapter da = new SqlDataAdapter(cmd);
            ds = new DataSet();
            da.Fill(ds);
            DataTable dt = LoadLocalizedStrings(ds.Tables[0]);
            // The client-side reorder runs only when no order was requested, so a caller's ORDER
            // BY is never overridden by the CreationDate sort.
            if (order == null || order.Length == 0)
            {
                dt = Sort(dt);
            }

            // Writing the whole table as XML costs a full pass over the data, so it is done only
            // when debug logging is enabled.
            if (logger.IsDebugEnabled)
            {
                StringWriter sw = new StringWriter();
                dt.WriteXml(sw);
                sw.Close();
                string inner = sw.ToString();

                logger.Debug("Return: {0}", inner);
            }

            trace_logger.Exiting();
            return dt;
        }

        /// <summary>
        /// Works like the three-argument overload, but the caller picks the column list, e.g.
        /// "ProcessId, ProcessStatus, CreationDate". LoadLocalizedStrings reads ProcessStatus from
        /// each row when the LCID is not 1033, and the unordered path reads CreationDate once two
        /// or more rows come back, so those columns must be selected in those cases.
        /// </summary>
        public static DataTable QueryAllSites(WFContext context, string exp, string order, string pstrSelectionExpression)
        {
            trace_logger.Entering();
            DataSet ds = null;
            SqlConnection conn = context.getConn();
            // The selection text is placed between select and from exactly as given; passing "*"
            // gives the same query as the other overload.
            string strQuery = "select " + pstrSelectionExpression + " from ProcessView";
            if (exp != null && exp.Length > 0)
            {
                strQuery += " WHERE ";
                strQuery = strQuery + "(" + exp + ")";
            }
            if (order != null)
            {
                strQuery += " ";
                strQuery += order;
            }
            SqlCommand cmd = new SqlCommand(strQuery, conn);
            if (context.getTransaction() != null)
                cmd.Transaction = context.getTransaction();
            SqlDataAdapter da = new SqlDataAdapter(cmd);
            ds = new DataSet();
            da.Fill(ds);
            DataTable dt = LoadLocalizedStrings(ds.Tables[0]);
            if (order == null || order.Length == 0)
            {
                dt = Sort(dt);
            }
            if (logger.IsDebugEnabled)
            {
                StringWriter sw = new StringWriter();
                dt.WriteXml(sw);
                sw.Close();
                string inner = sw.ToString();

                logger.Debug("Return: {0}", inner);
            }

            trace_logger.Exiting();
            return dt;
        }



        /// <summary>
        /// Returns the count of processes using ADO LIKE Clause.
        /// </summary>          
        public static int QueryCountAllSites(WFContext context, string exp)
        {
            // Returns how many rows match without fetching them. It takes the same raw filter
            // fragment as the QueryAllSites overloads, and like them adds no Context restriction.
            trace_logger.Entering();
            int count = 0;
            SqlConnection conn = context.getConn();
            string strQuery = "select count(*) from ProcessView";
            if (exp != null && exp.Length > 0)
            {
                strQuery += " where ";
                strQuery = strQuery + "(" + exp + ")";
            }
            SqlCommand cmd = new SqlCommand(strQuery, conn);
            if (context.getTransaction() != null)
                cmd.Transaction = context.getTransaction();
            // ExecuteScalar returns the first column of the first row, and count(*) produces an
            // int, so the unboxing cast matches.
            count = (int)cmd.ExecuteScalar();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Return: {0}", count);
            }

            trace_logger.Exiting();
            return count;
        }

        /// <summary>
        /// Returns data table of processes using ADO LIKE Clause.
        /// </summary>          
        public static DataTable QueryAllSites(WFContext context, string exp)
        {
            // This overload takes no order clause, so its result is always put through the
            // CreationDate descending sort.
            trace_logger.Entering();
            DataSet ds = null;
            SqlConnection conn = context.getConn();
            string strQuery = "select * from ProcessView";
            if (exp != null && exp.Length > 0)
            {
                strQuery += " WHERE ";
                strQuery = strQuery + "(" + exp + ")";
            }
            SqlCommand cmd = new SqlCommand(strQuery, conn);
            if (context.getTransaction() != null)
                cmd.Transaction = context.getTransaction();
            SqlDataAdapter da = new SqlDataAdapter(cmd);
            ds = new DataSet();
            da.Fill(ds);
            DataTable dt = LoadLocalizedStrings(ds.Tables[0]);
            dt = Sort(dt);
            if (logger.IsDebugEnabled)
            {
                StringWriter sw = new StringWriter();
                dt.WriteXml(sw);
                sw.Close();
                string inner = sw.ToString();

                logger.Debug("Return: {0}", inner);
            }

            trace_logger.Exiting();
            return dt;
        }

        /// <summary>
        /// Returns data table of processes using ADO LIKE Clause
        /// Returns all rows if isOpen is false
        /// Returns all rows matching with the specified expression.
        /// </summary>          
        public static DataTable QueryAllSites(WFContext context, string exp, bool isOpen)
        {
            // noWhere records whether a WHERE has been written, so the open-state test can be
            // joined with either WHERE or AND.
            trace_logger.Entering();
            DataSet ds = null;
            SqlConnection conn = context.getConn();
            string strQuery = "select * from ProcessView";
            bool noWhere = true;
            if (exp != null && exp.Length > 0)
            {
                strQuery += " WHERE ";
                strQuery = strQuery + "(" + exp + ")";
                noWhere = false;
            }

            // Example: exp "ProcessDefId = 3" with isOpen true gives "select * from ProcessView
            // WHERE (ProcessDefId = 3) AND  ProcessStatusCode = n", where n is Running as an int.
            // With an empty exp the same call gives "... WHERE  ProcessStatusCode = n". With
            // isOpen false, rows in every state are returned.
            if (isOpen)
            {
                if(noWhere)
                    strQuery += " WHERE ";
                else
                    strQuery += " AND ";
                strQuery = strQuery + " ProcessStatusCode = " + (int)WFProcessState.Running;
            }

            // The final SQL text is logged before execution, which shows exactly what a filter
            // fragment expanded to.
            if(logger.IsDebugEnabled)
            {
                logger.Debug("Query: {0}", strQuery);
            }

            SqlCommand cmd = new SqlCommand(strQuery, conn);
            if (context.getTransaction() != null)
                cmd.Transaction = context.getTransaction();
            SqlDataAdapter da = new SqlDataAdapter(cmd);
            ds = new DataSet();
            da.Fill(ds);
            // This dump shows the raw DataSet before localization and sorting, and the later dump
            // shows the table after both, so comparing the two isolates those steps.
            if (logger.IsDebugEnabled)
            {
                StringWriter sw = new StringWriter();
                ds.WriteXml(sw);
                sw.Close();
                string inner = sw.ToString();

                logger.Debug("Query XML: {0}", inner);
            }

            // Unlike query, this path is not limited to the caller's container, although
            // localization and sorting are applied the same way.
            DataTable dt = LoadLocalizedStrings(ds.Tables[0]);
            dt = Sort(dt);
            
            if (logger.IsDebugEnabled)
            {
                StringWriter sw = new StringWriter();
                dt.WriteXml(sw);
                sw.Close();
                string inner = sw.ToString();

                logger.Debug("Return: {0}", inner);
            }

            trace_logger.Exiting();
            return dt;
        }

        #endregion

        #region Jobs related WS SP methods

        /// <summary>
        /// Looks up a stored WSDL by file name, list id and process name through ws_GetWSDL. When
        /// the procedure yields no row, ExecuteScalar returns null and the method returns an empty
        /// string. A DBNull value passes the null test, but its string form is also empty.
        /// </summary>
        public static string GetWSDLFromDB(WFContext pobjContext, string pstrFileName, string pstrListGuid, string pstrProcessName)
        {
            trace_logger.Entering();
            logger.Info("FileName:" + pstrFileName);
            logger.Info("ListGuid:" + pstrListGuid);
            logger.Info("ProcessName:" + pstrProcessName);
            SqlConnection sqlConn = pobjContext.getConn();
            SqlCommand sqlSelectCmd = new SqlCommand("ws_GetWSDL", sqlConn);
            sqlSelectCmd.CommandType = CommandType.StoredProcedure;
            sqlSelectCmd.Parameters.Add("@FileName", SqlDbType.NVarChar).Value = pstrFileName;
            sqlSelectCmd.Parameters.Add("@ListGuid", SqlDbType.NVarChar).Value = pstrListGuid;
            sqlSelectCmd.Parameters.Add("@ProcessName", SqlDbType.NVarChar).Value = pstrProcessName;
            // Only the first column of the first row is read; any further rows or columns are
            // ignored.
            object objWSDL = sqlSelectCmd.ExecuteScalar();
            string strWSDL = string.Empty;
            if (objWSDL != null)
            {
                logger.Info("WSDL Found in database");
                strWSDL = objWSDL.ToString();
            }

            trace_logger.Exiting();
            return strWSDL;
        }

        /// <summary>
        /// Returns the cached timestamp for a list and process as text, creating it on demand. If
        /// the first read is null, ManageCachingDetails runs ws_ManageWebserviceCaching in a
        /// context transaction, and the value is read again. If the second read is still null, an
        /// empty string is returned rather than null.
        /// </summary>
        public static string GetProcessTimeStampFromDB(WFContext pobjContext, string pstrListGuid, string pstrProcessName)
        {
            trace_logger.Entering();
            logger.Info("ListGuid:" + pstrListGuid);
            logger.Info("ProcessName:" + pstrProcessName);
            object objProcessTS = InternalGetProcessTimeStampFromDB(pobjContext, pstrListGuid, pstrProcessName);
            if (objProcessTS == null)
            {
                logger.Info("Timestamp returned is null.");
                logger.Debug("About to update timestamp.");
                WFProcessHelper.ManageCachingDetails(pobjContext, pstrListGuid, pstrProcessName);
                logger.Info("Updated timestamp in DB, which was null earlier.");
                // The second read comes after ManageCachingDetails has committed, so it sees
                // whatever that procedure wrote.
                objProcessTS = InternalGetProcessTimeStampFromDB(pobjContext, pstrListGuid, pstrProcessName);
                logger.Info("Returned timestamp is: {0}", objProcessTS);
            }
            // Exiting is logged before the return value is chosen, so it comes before both return
            // paths.
            trace_logger.Exiting();
            if (objProcessTS != null)
            {
                return objProcessTS.ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns the raw scalar from ws_GetProcessTimeStamp: null when the procedure yields no
        /// rows, DBNull when the first cell is NULL. Only a null result makes
        /// GetProcessTimeStampFromDB refresh the cache and read again.
        /// </summary>
        private static object InternalGetProcessTimeStampFromDB(WFContext pobjContext, string pstrListGuid, string pstrProcessName)
        {
            trace_logger.Entering();
            object retObject = null;
            SqlConnection objSqlConnection = pobjContext.getConn();
            SqlCommand objSqlCmd = new SqlCommand("ws_GetProcessTimeStamp", objSqlConnection);

            objSqlCmd.CommandType = CommandType.StoredProcedure;

            //add the parameter to the cmd
            objSqlCmd.Parameters.Add("@ListGuid", SqlDbType.NVarChar).Value = pstrListGuid;
            objSqlCmd.Parameters.Add("@ProcessName", SqlDbType.NVarChar).Value = pstrProcessName;

            retObject = objSqlCmd.ExecuteScalar();
            logger.Debug("Value returned is: {0}", retObject);

            trace_logger.Exiting();
            return retObject;
        }

        public static void InsertOrUpdateWSDLInDB(WFContext pobjContext, string pstrFileName, string pstrListGuid, string pstrProcessName, string pstrWSDL)
        {
            trace_logger.Entering();
            logger.Info("File Name:" + pstrFileName);
            logger.Info("ListGuid:" + pstrListGuid);
            logger.Info("ProcessName:" + pstrProcessName);
            SqlConnection sqlConn = pobjContext.getConn();
            SqlCommand sqlInsertCmd = new SqlCommand("ws_InsertOrUpdateWSDL", sqlConn);
            sqlInsertCmd.CommandType = CommandType.StoredProcedure;
            sqlInsertCmd.Parameters.Add("@FileName", SqlDbType.NVarChar).Value = pstrFileName;
            sqlInsertCmd.Parameters.Add("@ListGuid", SqlDbType.NVarChar).Value = pstrListGuid;
            sqlInsertCmd.Parameters.Add("@ProcessName", SqlDbType.NVarChar).Value = pstrProcessName;
            sqlInsertCmd.Parameters.Add("@WSDL", SqlDbType.Xml).Value = pstrWSDL;
            try
            {
                // The transaction is begun first and then read back and attached, because the
                // command must carry its connection's transaction object before it can execute.
                pobjContext.beginTransaction();
                sqlInsertCmd.Transaction = pobjContext.getTransaction();
                sqlInsertCmd.ExecuteNonQuery();
                pobjContext.commitTransaction();
            }
            catch (Exception ex)
            {
                // Any failure in begin, execute or commit rolls back the context transaction, then
                // the message is logged and the exception rethrown to the caller.
                pobjContext.rollBackTransaction();
                logger.Error(ex.Message);
                throw ex;
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Runs ws_ManageWebserviceCaching for a list and process in a context transaction, and
        /// GetProcessTimeStampFromDB calls it to fill a missing timestamp. Begin, attach, execute
        /// and commit follow the same order as InsertOrUpdateWSDLInDB. On failure it rolls back and
        /// rethrows with throw;, which keeps the original stack trace.
        /// </summary>
        public static void ManageCachingDetails(WFContext pobjContext, string pstrListGuid, string pstrProcessName)
        {
            trace_logger.Entering();
            logger.Info("ListGuid:" + pstrListGuid);
            logger.Info("ProcessName:" + pstrProcessName);
            SqlConnection sqlConn = pobjContext.getConn();
            SqlCommand sqlInsertCmd = new SqlCommand("ws_ManageWebserviceCaching", sqlConn);
            sqlInsertCmd.CommandType = CommandType.StoredProcedure;
            sqlInsertCmd.Parameters.Add("@ListGuid", SqlDbType.NVarChar).Value = pstrListGuid;
            sqlInsertCmd.Parameters.Add("@ProcessName", SqlDbType.NVarChar).Value = pstrProcessName;
            try
            {
                pobjContext.beginTransaction();
                sqlInsertCmd.Transaction = pobjContext.getTransaction();
                sqlInsertCmd.ExecuteNonQuery();
                pobjContext.commitTransaction();
            }
            catch (Exception ex)
            {
                pobjContext.rollBackTransaction();
                logger.Error(ex.Message);
                throw;
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Purges workflow data for a list through ws_RemoveWorkflowDetails. It uses a connection
        /// of its own, built from the "SqlConnection" configuration value, instead of a WFContext,
        /// so the purge is not part of any context transaction.
        /// </summary>
        public static void RemoveWorkflowDetails(IGlobalConfiguration pobjGlobalConfiguration, string pstrListGuid, DateTime pobjPurgeProcessesBefore)
        {
            trace_logger.Entering();
            logger.Info("Received list guid:" + pstrListGuid);
            logger.Info("Processes to be purged before:" + pobjPurgeProcessesBefore);
            string strConnectionString = pobjGlobalConfiguration.GetValue("SqlConnection");
            logger.Info("Got connection string.");
            SqlConnection objSqlConn = new SqlConnection(strConnectionString);
            // Only Open runs inside the scope returned by GetDatabaseImpersonator; the scope is
            // disposed right after, and the command then runs on the connection that is already
            // open.
            using (SVCoreUtility.GetDatabaseImpersonator(pobjGlobalConfiguration))
            {
                logger.Info("Opening connection.");
                objSqlConn.Open();
            }
            SqlCommand objSqlCmd = new SqlCommand("ws_RemoveWorkflowDetails", objSqlConn);
            objSqlCmd.CommandType = CommandType.StoredProcedure;
            //add the parameter to the cmd
            objSqlCmd.Parameters.Add("@ListGuid", SqlDbType.NVarChar).Value = pstrListGuid;

            // The cutoff is sent as text in the sortable "s" pattern, yyyy-MM-ddTHH:mm:ss. That
            // pattern does not depend on culture, and it drops fractional seconds and the
            // time-zone kind.
            objSqlCmd.Parameters.Add("@PurgeBefore", SqlDbType.NVarChar).Value = pobjPurgeProcessesBefore.ToString("s");
            try
            {
                logger.Info("Executing procedure.");
                objSqlCmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                logger.Error("Error thrown:" + ex.Message, ex);
                throw ex;
            }
            finally
            {
                // The try begins after Open, so this block runs only once the connection has been
                // opened. The state check skips Close if the connection has already been closed or
                // broken.
                if (objSqlConn != null)
                {
                    if (objSqlConn.State == ConnectionState.Open)
                    {
                        logger.Info("Closing connection.");
                        objSqlConn.Close();
                    }
                }
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Writes one workflow's archival status through ws_SetArchivalStatus on a dedicated
        /// connection, using the same open, execute and close sequence as RemoveWorkflowDetails.
        /// SetofflineHistory calls it with the status it computed when an explicit database write
        /// is requested.
        /// </summary>
        public static void SetArchivalStatus(IGlobalConfiguration pobjGlobalConfiguration, long plongWorkflowID, int pintStatus)
        {
            trace_logger.Entering();
            logger.Info("Received WorkflowID:" + plongWorkflowID);
            string strConnectionString = pobjGlobalConfiguration.GetValue("SqlConnection");
            logger.Info("Got connection string.");
            SqlConnection objSqlConn = new SqlConnection(strConnectionString);
            using (SVCoreUtility.GetDatabaseImpersonator(pobjGlobalConfiguration))
            {
                logger.Info("Opening connection.");
                objSqlConn.Open();
            }
            SqlCommand objSqlCmd = new SqlCommand("ws_SetArchivalStatus", objSqlConn);
            objSqlCmd.CommandType = CommandType.StoredProcedure;
            //add the parameter to the cmd
            objSqlCmd.Parameters.Add("@WorkflowID", SqlDbType.BigInt).Value = plongWorkflowID;
            objSqlCmd.Parameters.Add("@SetStatus", SqlDbType.Int).Value = pintStatus;
            try
            {
                logger.Info("Executing procedure.");
                objSqlCmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                logger.Error("Error thrown:" + ex.Message, ex);
                throw ex;
            }
            finally
            {
                if (objSqlConn != null)
                {
                    if (objSqlConn.State == ConnectionState.Open)
                    {
                        logger.Info("Closing connection.");
                        objSqlConn.Close();
                    }
                }
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Deletes the caching details for a list and process with ws_RemoveCachingDetails inside a
        /// context transaction. It commits on success and rolls back before rethrowing on failure.
        /// </summary>
        public static void RemoveCachingDetails(WFContext pobjContext, string pstrListGuid, string pstrProcessName)
        {
            trace_logger.Entering();
            logger.Info("ListGuid:" + pstrListGuid);
            logger.Info("ProcessName:" + pstrProcessName);
            SqlConnection objSqlConn = pobjContext.getConn();
            SqlCommand objSqlCmd = new SqlCommand("ws_RemoveCachingDetails", objSqlConn);
            objSqlCmd.CommandType = CommandType.StoredProcedure;
            //add the parameter to the cmd
            objSqlCmd.Parameters.Add("@ListGuid", SqlDbType.NVarChar).Value = pstrListGuid;
            objSqlCmd.Parameters.Add("@ProcessName", SqlDbType.NVarChar).Value = pstrProcessName;
            try
            {
                pobjContext.beginTransaction();
                objSqlCmd.Transaction = pobjContext.getTransaction();
                objSqlCmd.ExecuteNonQuery();
                pobjContext.commitTransaction();
            }
            catch (Exception ex)
            {
                pobjContext.rollBackTransaction();
                logger.Error(ex.Message);
                throw;
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Builds an XML history of a finished process, stores it for the process's item through
        /// SVCoreUtility, and sets the process's archival status, with an optional database write.
        /// Exceptions from any step inside the try are caught and only logged, so they do not reach
        /// the caller, and the steps after a failure are skipped.
        /// </summary>
        public static void SetofflineHistory(WFContext pobjContext, WFProcess pobjWorkflowProcess, bool pblnSetStatusInDBExplicitly)
        {
            trace_logger.Entering();
            try
            {
                // Step 1:
                // Get workflow details and history details.
                string strProcessName = pobjWorkflowProcess.getName();
                logger.Info("Process name:" + strProcessName);
                // Dates use the fixed pattern "MM/dd/yyyy hh:mm:ss tt": month first, 12-hour
                // clock, AM/PM designator. The designator comes from the current culture, so its
                // text depends on the thread's culture.
                string strCreationDate = pobjWorkflowProcess.getCreationDate().ToString("MM/dd/yyyy hh:mm:ss tt");
                logger.Info("Creation Date:" + strCreationDate);
                string strCompletionDate = pobjWorkflowProcess.getCompletionDate().ToString("MM/dd/yyyy hh:mm:ss tt");
                logger.Info("Completion Date:" + strCompletionDate);
                string strNote = pobjWorkflowProcess.getNote();
                logger.Info("Note:" + strNote);
                WFProcessState enuState = pobjWorkflowProcess.getStatus();
                logger.Info("Disposition:" + enuState);
                WFProcessDef objProdDef = pobjWorkflowProcess.getDefinition();
                // A process whose definition is not loaded has it fetched by id, because the rest
                // of the method reads the process type, task names and both context values from
                // objProdDef.
                if (objProdDef == null)
                {
                    logger.Info("Process definition is null. Trying second retrieval.");
                    objProdDef = WFProcessDef.fetch(pobjContext, pobjWorkflowProcess.getDefinitionId(), pobjWorkflowProcess.svDT);
                }

                // Step 2:
                // After getting the above details, create the XML.
                XmlDocument objHistoryXml = new XmlDocument();
                XmlElement objTalberenHistoryElement = objHistoryXml.CreateElement("TalberenHistory");
                XmlElement objProcessDetailsElement = objHistoryXml.CreateElement("ProcessDetails");
                objProcessDetailsElement.SetAttribute("ProcessName", strProcessName);
                objProcessDetailsElement.SetAttribute("ProcessType", objProdDef.getProcessType().ToString());
                objProcessDetailsElement.SetAttribute("ProcessCreationDate", strCreationDate);
                objProcessDetailsElement.SetAttribute("ProcessCompletionDate", strCompletionDate);
                objProcessDetailsElement.SetAttribute("Note", strNote);
                // Disposition holds the numeric value of the state cast to Int16, not its name.
                objProcessDetailsElement.SetAttribute("Disposition", ((Int16)enuState).ToString());

                // Step 3:
                // Get the history details.
                foreach (object objAssignment in pobjWorkflowProcess.getAssignmentsHistory(false))
                {
                    // An element is created for every assignment but appended only inside the
                    // branch below, so skipped assignments add nothing to the document.
                    XmlElement objAssignmentDetailsElement = objHistoryXml.CreateElement("AssignmentDetails");
                    WFAssignment objWFAssignment = (WFAssignment)objAssignment;
                    if (objWFAssignment.isCompletedAssignment() && IsValidForShowingInHistory(objWFAssignment))
                    {
                        string strActor = objWFAssignment.getActor();
                        logger.Info("Actor:" + strActor);
                        objAssignmentDetailsElement.SetAttribute("Assignee", strActor);
                        // The task name comes from the activity definition matching the
                        // assignment's internal tag in objProdDef.
                        string strTaskName = objProdDef.getActivityDef(objWFAssignment.getInternalTag()).getName();
                        logger.Info("TaskName:"+strTaskName);
                        objAssignmentDetailsElement.SetAttribute("TaskName", strTaskName);
                        string strStatus = objWFAssignment.getStatus().ToString();
                        logger.Info("TaskName:"+ strStatus);
                        objAssignmentDetailsElement.SetAttribute("Status", objWFAssignment.getStatus().ToString());
                        objAssignmentDetailsElement.SetAttribute("Comments", objWFAssignment.getNote());
                        objAssignmentDetailsElement.SetAttribute("AssignedDate", objWFAssignment.getAssignedDate().ToString("MM/dd/yyyy hh:mm:ss tt"));
                        objAssignmentDetailsElement.SetAttribute("ReviewDate", objWFAssignment.getReviewDate().ToString("MM/dd/yyyy hh:mm:ss tt"));
                        objAssignmentDetailsElement.SetAttribute("CompletionDate", objWFAssignment.getCompletedDate().ToString("MM/dd/yyyy hh:mm:ss tt"));
                        objProcessDetailsElement.AppendChild(objAssignmentDetailsElement);
                    }
                }
                // Elements are attached bottom-up: assignment entries go into ProcessDetails, that
                // goes into the root element, and the root goes into the document, giving the
                // single root element that XmlDocument requires.
                objTalberenHistoryElement.AppendChild(objProcessDetailsElement);
                objHistoryXml.AppendChild(objTalberenHistoryElement);

                // Step 4:
                // Get WebGuid,ListGuid and ItemID from the process.
                Guid guidWebGuid = new Guid(objProdDef.getContext2());
                // getContext2 and getContext are each parsed as a Guid and used as the first two
                // arguments to InsertHistoryXml. Text that is not in a GUID format makes the
                // constructor throw, which ends the method through the catch block.
                Guid guidListGuid = new Guid(objProdDef.getContext());
                string strReferenceId = pobjWorkflowProcess.getReferenceId();
                // The reference id must have the form "<guid>;<number>": the text before the first
                // semicolon becomes the item's unique id and the rest becomes the integer item id,
                // so "<guid>;17" gives 17. Without a semicolon, IndexOf returns -1 and
                // Substring(0, -1) throws.
                int intIndexOfSemiColon = strReferenceId.IndexOf(";");
                Guid guidItemUniqueId = new Guid(strReferenceId.Substring(0, intIndexOfSemiColon));
                int intItemId = Convert.ToInt32(strReferenceId.Substring(intIndexOfSemiColon + 1));
                SVCoreUtility.InsertHistoryXml(guidWebGuid, guidListGuid, guidItemUniqueId, intItemId, objHistoryXml.OuterXml);

                // Step 5:
                // Set field in the archival status.
                int intStatus = 2;
                // The list's base template decides the status. A forms list gives 1 and passes
                // false to SetOfflineHistoryReadyStatus; any other template gives 0 and passes
                // true. The initial 2 is always replaced before setArchivalStatus.
                int intBaseTemplate = SVCoreUtility.GetListBaseTemplate(guidWebGuid, guidListGuid, guidItemUniqueId);
                if (intBaseTemplate == SVConstants.SPLISTTYPE_FORMS)
                {
                    logger.Info("Its a formex workflow.");
                    intStatus = 1;
                    SVCoreUtility.SetOfflineHistoryReadyStatus(guidWebGuid, guidListGuid, guidItemUniqueId, intItemId, false);
                }
                else
                {
                    logger.Info("Its a docex workflow.");
                    intStatus = 0;
                    SVCoreUtility.SetOfflineHistoryReadyStatus(guidWebGuid, guidListGuid, guidItemUniqueId, intItemId, true);
                }
                // Only the in-memory process object is updated here. The database write happens in
                // the next step, and only when pblnSetStatusInDBExplicitly is true.
                pobjWorkflowProcess.setArchivalStatus(intStatus);

                // Step 6:
                // Set it explicitly if desired
                if(pblnSetStatusInDBExplicitly)
                {
                    logger.Info("Explicit set is required.");

                    // Get the global configuration object
                    IGlobalConfiguration objGlobalConfiguration = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(pobjContext.GetConfigurationContext());
                    // The global configuration is resolved from the context so SetArchivalStatus
                    // can open its own connection; the write does not use the context's connection
                    // or transaction.
                    SetArchivalStatus(objGlobalConfiguration, pobjWorkflowProcess.getId(), intStatus);
                }
            }
            catch (Exception ex)
            {
                // Errors from every step above end here, and the method then returns normally
                // after logging the message.
                logger.Error("Following Error occurred while setting offline History: {0}", ex.Message);
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Returns the jobs of one type reported by ws_GetPendingOrRunningJobs, as the first table
        /// of the result, using a dedicated connection. A failure during Fill is logged and
        /// rethrown, and the connection is closed either way.
        /// </summary>
        public static DataTable GetPendingOrRunningJobs(IGlobalConfiguration pobjGlobalConfiguration, string pstrJobType)
        {
            trace_logger.Entering();
            DataTable objJobsDataTable = new DataTable();
            string strConnectionString = pobjGlobalConfiguration.GetValue("SqlConnection");
            logger.Info("Got connection string.");
            SqlConnection objSqlConn = new SqlConnection(strConnectionString);
            using (SVCoreUtility.GetDatabaseImpersonator(pobjGlobalConfiguration))
            {
                logger.Info("Opening connection.");
                objSqlConn.Open();
            }
            SqlCommand objSqlCmd = new SqlCommand("ws_GetPendingOrRunningJobs", objSqlConn);
            objSqlCmd.CommandType = CommandType.StoredProcedure;
            //add the parameter to the cmd
            objSqlCmd.Parameters.Add("@JobType", SqlDbType.VarChar).Value = pstrJobType;
            try
            {
                // Create DataSet object
                SqlDataAdapter objSqlDataAdap = new SqlDataAdapter(objSqlCmd);
                DataSet objDataSetToReturn = new DataSet();
                logger.Info("Executing procedure.");
                objSqlDataAdap.Fill(objDataSetToReturn);
                objJobsDataTable = objDataSetToReturn.Tables[0];
            }
            catch (Exception ex)
            {
                logger.Error("Error thrown:" + ex.Message, ex);
                throw ex;
            }
            finally
            {
                if (objSqlConn != null)
                {
                    if (objSqlConn.State == ConnectionState.Open)
                    {
                        logger.Info("Closing connection.");
                        objSqlConn.Close();
                    }
                }
            }
            trace_logger.Exiting();
            return objJobsDataTable;
        }

        /// <summary>
        /// Reads a process definition's solution file through ws_GetSolution, taking the first
        /// column as the file name and the second as its contents. It returns null when the
        /// procedure yields no row.
        /// </summary>
        public static WSSLNFile GetSolutionFile(IGlobalConfiguration pobjGlobalConfiguration, long plongProcessDefinitionID)
        {
            trace_logger.Entering();
            WSSLNFile objSolutionFileToReturn = null;
            SqlConnection objSqlConn = null;
            try
            {
                string strConnectionString = pobjGlobalConfiguration.GetValue("SqlConnection");
                logger.Info("Got connection string.");
                objSqlConn = new SqlConnection(strConnectionString);
                using (SVCoreUtility.GetDatabaseImpersonator(pobjGlobalConfiguration))
                {
                    logger.Info("Opening connection.");
                    objSqlConn.Open();
                }
                SqlCommand objSqlCmd = new SqlCommand("ws_GetSolution", objSqlConn);
                objSqlCmd.CommandType = CommandType.StoredProcedure;
                //add the parameter to the cmd
                objSqlCmd.Parameters.Add("@ProcessDefinitionID", SqlDbType.BigInt).Value = plongProcessDefinitionID;

                SqlDataReader objSolutionFileData = objSqlCmd.ExecuteReader();
                if (objSolutionFileData != null)
                {
                    //Make sure that a solution file actually exists for the given context Id
                    bool blnBuffersEmpty = objSolutionFileData.Read();
                    // Read returns true only when a row is available, so a WSSLNFile is built only
                    // in that case.
                    if (blnBuffersEmpty)
                    {
                        string strBuffer = objSolutionFileData[0].ToString();
                        //remove the extension from the solution file
                        strBuffer = strBuffer.Substring(0, strBuffer.LastIndexOf("."));
                        // Column 1 must hold binary data, because the cast to byte[] fails on a
                        // NULL value.
                        objSolutionFileToReturn = new WSSLNFile(strBuffer, (byte[])objSolutionFileData[1]);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("Error thrown:" + ex.Message, ex);
                throw ex;
            }
            finally
            {
                if (objSqlConn != null)
                {
                    if (objSqlConn.State == ConnectionState.Open)
                    {
                        logger.Info("Closing connection.");
                        objSqlConn.Close();
                    }
                }
            }
            trace_logger.Exiting();
            return objSolutionFileToReturn;
        }

        /// <summary>
        /// Lists the process definitions that ws_GetStaleProcessDefinitions reports for a web, and
        /// splits them by whether processes still exist for them. For each id,
        /// ws_GetExistingProcessCount runs on the same connection. Ids with a count of zero go into
        /// ProcessDefinitionIDs; the others are only counted.
        /// </summary>
        public static ObsoleteProcessDefinitions GetObsoletedProcessDefinitionIDs(IGlobalConfiguration pobjGlobalConfiguration, string pstrWebGuid)
        {
            trace_logger.Entering();
            ArrayList objProcessDefinitionIDsToReturn = new ArrayList();
            SqlConnection objSqlConn = null;
            ObsoleteProcessDefinitions objObsProcessDefnData = new ObsoleteProcessDefinitions();
            int intTotalObsoletedProcDef = 0;
            int intProcessesHavingWorkflow = 0;
            try
            {
                string strConnectionString = pobjGlobalConfiguration.GetValue("SqlConnection");
                logger.Info("Got connection string.");
                objSqlConn = new SqlConnection(strConnectionString);
                using (SVCoreUtility.GetDatabaseImpersonator(pobjGlobalConfiguration))
                {
                    logger.Info("Opening connection.");
                    objSqlConn.Open();
                }
                SqlCommand objSqlCmd = new SqlCommand("ws_GetStaleProcessDefinitions", objSqlConn);
                objSqlCmd.CommandType = CommandType.StoredProcedure;
                //add the parameter to the cmd
                objSqlCmd.Parameters.Add("@WebGuid", SqlDbType.NVarChar).Value = pstrWebGuid;
                // Create DataSet object
                SqlDataAdapter objSqlDataAdap = new SqlDataAdapter(objSqlCmd);
                DataSet objDataSetToReturn = new DataSet();
                logger.Info("Executing procedure.");
                objSqlDataAdap.Fill(objDataSetToReturn);
                if (objDataSetToReturn != null)
                {
                    if (objDataSetToReturn.Tables != null)
                    {
                        if (objDataSetToReturn.Tables.Count > 0)
                        {
                            DataTable objObsoleteProcDefData = objDataSetToReturn.Tables[0];
                            if (objObsoleteProcDefData != null)
                            {
                                // Example: five stale definitions, two of which still have
                                // processes, give TotalObsoletedProcDefs 5,
                                // ProcessesHavingWorkflowData 2 and three ids in the list.
                                intTotalObsoletedProcDef = objObsoleteProcDefData.Rows.Count;
                                foreach (DataRow objRow in objObsoleteProcDefData.Rows)
                                {
                                    // The first column must hold a bigint, because the unboxing
                                    // cast to long accepts only a boxed long.
                                    long longProcDefID = (long)objRow[0];
                                    logger.Info("Got process definition id:" + longProcDefID);
                                    // A second command can run on the same connection here because
                                    // Fill has already read the first result to the end and closed
                                    // it.
                                    objSqlCmd = new SqlCommand("ws_GetExistingProcessCount", objSqlConn);
                                    objSqlCmd.CommandType = CommandType.StoredProcedure;
                                    objSqlCmd.Parameters.Add("@ProcessDefinitionID", SqlDbType.BigInt).Value = longProcDefID;
                                    logger.Info("Executing second procedure to get existing process count.");
                                    // Convert.ToInt32 turns a null result, meaning the count query
                                    // returned no row, into 0, so that definition counts as having
                                    // no processes.
                                    object objExistingProcessCount = objSqlCmd.ExecuteScalar();
                                    if (Convert.ToInt32(objExistingProcessCount) == 0)
                                    {
                                        logger.Info("No process found.");
                                        objProcessDefinitionIDsToReturn.Add(longProcDefID);
                                    }
                                    else
                                    {
                                        logger.Info(String.Format("Got {0} processes.", Convert.ToInt32(objExistingProcessCount)));
                                        intProcessesHavingWorkflow = intProcessesHavingWorkflow + 1;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("Error thrown:" + ex.Message, ex);
                throw ex;
            }
            finally
            {
                if (objSqlConn != null)
                {
                    if (objSqlConn.State == ConnectionState.Open)
                    {
                        logger.Info("Closing connection.");
                        objSqlConn.Close();
                    }
                }
            }
            // The result object is filled only after the connection has been closed. If anything
            // above threw, the exception propagates and nothing is returned.
            objObsProcessDefnData.ProcessDefinitionIDs = objProcessDefinitionIDsToReturn;
            objObsProcessDefnData.ProcessesHavingWorkflowData = intProcessesHavingWorkflow;
            objObsProcessDefnData.TotalObsoletedProcDefs = intTotalObsoletedProcDef;
            trace_logger.Exiting();
            return objObsProcessDefnData;
        }

        /// <summary>
        /// Deletes one process definition's data through ws_DeleteProcessDefinitionData on a
        /// dedicated connection; no transaction is begun here. Failures are logged and rethrown,
        /// and the connection is closed either way.
        /// </summary>
        public static void DeleteProcessDefinitionData(IGlobalConfiguration pobjGlobalConfiguration, long plongProcessDefinitionID)
        {
            trace_logger.Entering();
            SqlConnection objSqlConn = null;
            logger.Info("Got ProcDefID:" + plongProcessDefinitionID);
            try
            {
                string strConnectionString = pobjGlobalConfiguration.GetValue("SqlConnection");
                logger.Info("Got connection string.");
                objSqlConn = new SqlConnection(strConnectionString);
                using (SVCoreUtility.GetDatabaseImpersonator(pobjGlobalConfiguration))
                {
                    logger.Info("Opening connection.");
                    objSqlConn.Open();
                }
                SqlCommand objSqlCmd = new SqlCommand("ws_DeleteProcessDefinitionData", objSqlConn);
                objSqlCmd.CommandType = CommandType.StoredProcedure;
                //add the parameter to the cmd
                objSqlCmd.Parameters.Add("@ProcessDefinitionID", SqlDbType.BigInt).Value = plongProcessDefinitionID;
                logger.Info("Executing procedure.");
                objSqlCmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                logger.Error("Error thrown:" + ex.Message, ex);
                throw ex;
            }
            finally
            {
                if (objSqlConn != null)
                {
                    if (objSqlConn.State == ConnectionState.Open)
                    {
                        logger.Info("Closing connection.");
                        objSqlConn.Close();
                    }
                }
            }
            trace_logger.Exiting();
        }

        /// <summary>
		/// This method decides whether this assignment is to be shown in 
		/// history tab or not. Activity and approval assignments are shown,
		/// and start assignments that do not belong to a block.
		/// </summary>
		/// <param name="pobjWFAssignment"></param>
		public static bool IsValidForShowingInHistory(WFAssignment pobjWFAssignment)
		{
			// The activity definition is reached through the assignment's own process and
			// definition, so both must be available. Activity and Approval types always qualify, a
			// Start activity qualifies only when its block id is -1, and every other type is
			// rejected.
			trace_logger.Entering();
			bool blnToReturn = false;
			WFActivityDef objActDef = pobjWFAssignment.getProcess().getDefinition().getActivityDef(pobjWFAssignment.getInternalTag());
			if (objActDef.getType() == WFActivityType.Activity || objActDef.getType() == WFActivityType.Approval ||
				((objActDef.getType() == WFActivityType.Start) && (objActDef.getBlockID() == -1)))
			{
				logger.Info("Valid assignment.");
				blnToReturn = true;
			}
			trace_logger.Exiting();
			return blnToReturn;
        }
        #endregion
	}
}

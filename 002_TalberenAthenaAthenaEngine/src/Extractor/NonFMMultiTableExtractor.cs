/*
 * Reads the tables of a joined query from SAP into a per-run SQLite database, narrows the stored
 * rows along the joins, then counts or pages the joined result from SQLite. The public methods
 * parse the query text, build field, table, join and where-clause lists in InitializeStructure,
 * and call RunQuery. Tables with one join partner are read first on background delegates that each
 * bump a static counter when done; callers poll it, then join the SQLite writer threads. Later
 * tables are read with IN lists from stored join columns, leftover joins become DELETE ... NOT IN
 * statements, and worker failures surface through the SQLite engine's error flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using ERPConnect.Utils;
using log4net;
using Talberen.Athena.AthenaEngine.AppOptions;
using Talberen.Athena.AthenaEngine.Component;
using Talberen.Athena.AthenaEngine.NonWFMClasses;
using Talberen.Athena.AthenaEngine.QBVisualInfo;
using Talberen.Athena.AthenaEngine.QueryFieldList;
using Talberen.Athena.AthenaEngine.SQLite;
using Talberen.Athena.AthenaEngine.Resource;
using Talberen.Common.SapConnectorApi;

namespace Talberen.Athena.AthenaEngine.Extractor
{
    /// <summary>
    /// Relies on inherited members such as MobjSapConnector, ImpersonateToken,
    /// MdtblAuthFieldsTable, StopDataExtraction and GetReadTableObj. Almost all run state lives in
    /// instance fields that InitializeStructure resets, so one instance serves one run at a time;
    /// the completion counter is static and so shared by every instance.
    /// </summary>
    public class NonFMMultiTableExtractor : NonFMDataExtractor
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(NonFMMultiTableExtractor));

        /// <summary>
        /// Only passes the connector to the base; DBFilePath must be assigned before a run because
        /// InitializeStructure hands it to each new SQLiteEngine.
        /// </summary>
        public NonFMMultiTableExtractor(ref SapConnector pobjSapConnector):base(ref pobjSapConnector)
        {
        }

        /// <summary>
        /// Holds the last SELECT text built by GetChunkFromSQLLite; it is rebuilt from scratch on
        /// every call.
        /// </summary>
        private string mstrQuery = String.Empty;
        /// <summary>
        /// InitializeStructure copies one of these two factors into mintResultFactor: the low one
        /// for RFC_READ_TABLE or a non-Unicode system, the high one otherwise.
        /// ShouldGoForDataOfThisTable compares its estimated number of read calls against the
        /// chosen factor.
        /// </summary>
        private int mintHighFactor = 4;
        private int mintLowFactor = 2;

        /// <summary>
        /// Location passed to each new SQLiteEngine together with the run GUID.
        /// </summary>
        public string DBFilePath
        {
            get;
            set;
        }

        /// <summary>
        /// Filled by ExtractLeftRightSide with the inner joins; mlstLeftJoin below gets every other
        /// join type. GetFieldSize also searches mlstLeftJoin after mlstJoinInfo, which matters
        /// once mlstJoinInfo has been replaced by the inner-join list.
        /// </summary>
        private List<TableJoinInfo> mlstInnerJoin = new List<TableJoinInfo>();
        private List<TableJoinInfo> mlstLeftJoin = new List<TableJoinInfo>();
        /// <summary>
        /// Output fields in query order. GetChunkFromSQLLite selects columns in this order and
        /// renames the result columns by the same position, so the two must stay in step.
        /// </summary>
        private List<OutputFieldInfo> mlstOutputFieldInfo;
        /// <summary>
        /// Tables of the query. After InitializeStructure, TableName holds the real table name and
        /// AliasTableName the alias, if any; IsTableProcessed marks tables already queued for
        /// reading so later stages skip them.
        /// </summary>
        private List<TableInfo> mlstTableInfo;
        /// <summary>
        /// Where clauses per table and field, built in InitializeStructure and extended by
        /// CheckForSameCriteriaFieldWithValue, which copies criteria across join fields.
        /// </summary>
        private List<WhereClauseInfo> mlstWhereClauseInfo;
        /// <summary>
        /// Criteria fields that are neither output nor part of a join; they are added to a table's
        /// field list when a read must be retried without a where clause, so the later SQLite
        /// DELETE can test them.
        /// </summary>
        private List<SelectionOnlyFieldInfo> mlstSelOnlyFieldInfo;
        /// <summary>
        /// Working copy of the joins, with table names replaced by aliases. ExtractLeftRightSide
        /// swaps it for the inner or left list, and RunQuery clears it when it ends.
        /// </summary>
        private List<TableJoinInfo> mlstJoinInfo;
        /// <summary>
        /// Keyed by alias or table name; each value lists that table's join fields, built by
        /// GetJoinedFieldsOfTableInfo.
        /// </summary>
        private Dictionary<string, StringCollection> mdictTableJoinedFields;
        /// <summary>
        /// Names of tables already queued or stored. RunQueryAlgorithm uses it to decide whether a
        /// table's join partners are available for building IN lists.
        /// </summary>
        private List<string> mlstSinglyProcessTables;
        /// <summary>
        /// Query text with line breaks turned into spaces; RunQuery rewrites "table AS alias" to
        /// the alias before GetJoinQuery reuses its FROM part.
        /// </summary>
        private string mstrRunnableQueryString;
        /// <summary>
        /// New GUID per run, passed to the SQLiteEngine.
        /// </summary>
        private string mstrGUID;
        /// <summary>
        /// Row limit for paging. It starts as the input RowCount and is overwritten with the
        /// returned record count; GetChunkFromSQLLite disposes the SQLite connection once the rows
        /// requested reach it.
        /// </summary>
        private int mintNoOfRecords;
        /// <summary>
        /// Upper bound on estimated SAP read calls for a leaf table to be read up front; set from
        /// the two factors above.
        /// </summary>
        private int mintResultFactor;
        /// <summary>
        /// Running total of rows requested by GetChunkFromSQLLite, reset by InitializeStructure.
        /// </summary>
        private int mintChunkIndex = 0;
        private ModuleName menumModuleName;
        /// <summary>
        /// Counts finished DumpDataFromSAPToDB calls, incremented with Interlocked in its finally
        /// block. Waiting loops poll it against the number of reads they started and reset it to
        /// zero afterwards.
        /// </summary>
        private static int noOfSinglyTableObtained = 0;
        /// <summary>
        /// Matches DumpDataFromSAPToDB so CreateQueryForSinglyLinkedTable can start it
        /// asynchronously with BeginInvoke.
        /// </summary>
        private delegate void DlgGetDataFromSAP(StringCollection objStringCollection, string strWhereClauseString, TableInfo strTableName);
        /// <summary>
        /// Shared by the calling thread and every writer thread; its ErrorOccured and ErrorMessage
        /// carry failures from those threads back to CheckforFailureWhileDumpingData.
        /// </summary>
        private SQLiteEngine mobjSQLiteEngine;
        /// <summary>
        /// Set by GetQueryResult: index 0 holds the name returned by GetTableName, index 1 the
        /// where text with that name and its "~" removed.
        /// </summary>
        private string[] mstrTable;
        /// <summary>
        /// Writer threads started by DumpDataFromSAPToDB. Additions are locked because several dump
        /// calls can run at once; the waiting loops join and remove every entry.
        /// </summary>
        private List<Thread> threadCollection;
        /// <summary>
        /// Left and right table names of the first left join, read by ExtractLeftRightSide.
        /// </summary>
        private string mstrLeftTable;
        private string mstrRigthTable;

        /// <summary>
        /// Performs the whole extraction into SQLite and returns only the joined row count from
        /// RunQuery. Unlike GetQueryResult, its finally block disposes the SQLite connection on
        /// every exit, so no paging can follow, and the SAP connector is closed and reopened either
        /// way.
        /// </summary>
        public override int GetQueryResultNoOfRecords(ExtractorInputDetail pobjQueryRunnableData)
        {
            int intReturnValue;

            try
            {
                // IntPtr.Zero means no token; otherwise the current thread impersonates that user
                // before any file or SAP access.
                if (ImpersonateToken != IntPtr.Zero)
                {
                    ImpersonationUtil.ImpersonateValidUser(ImpersonateToken, false);
                }
                
                // The culture from the default application language is set on the calling thread
                // only.
                string locale =
                    AppDefaultsOptions.GetLocale(ApplicationOptions.Instance.ApplicationDefault.DefaultLaunguage);
                Thread.CurrentThread.CurrentCulture = new CultureInfo(locale);
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(locale);

                string strSapQuery = string.Empty;
                if (pobjQueryRunnableData.QueryResult == QueryResult.QueryRun && pobjQueryRunnableData.AppEdition == AppEdition.querySHUTTLEServerRunner)
                {
                    strSapQuery = pobjQueryRunnableData.SqlQueryText;
                }
                else if (pobjQueryRunnableData.FieldList != null && pobjQueryRunnableData.FieldList.ListOfFields != null)
                {
                    strSapQuery = pobjQueryRunnableData.RunInfo.GetAthenaSqlQueryWithoutWhere() + pobjQueryRunnableData.FieldList.GetRunningWhereClauseForTableQuery();
                }
                else
                {
                    strSapQuery = pobjQueryRunnableData.RunInfo.GetAthenaSqlQuery();
                }
                strSapQuery = pobjQueryRunnableData.RunInfo.SqlQueryText;
                // Turning line breaks into spaces lets GetJoinQuery find " FROM " and " WHERE "
                // even when a keyword started a new line.
                strSapQuery = strSapQuery.Replace("\r\n", " ");
                GetTableName(strSapQuery);

                // Kept for RunQuery's alias rewrite and for GetJoinQuery, which cuts the FROM and
                // JOIN part out of it.
                mstrRunnableQueryString = strSapQuery;

                #region GetFAtable information

                // The authorization table comes from the input for the server-runner edition, from
                // AuthorizationFields for editions other than server and web service, and from
                // ServerRunner for those two when it is set; otherwise the inherited value is left
                // unchanged.
                if (pobjQueryRunnableData.AppEdition.Equals(AppEdition.querySHUTTLEServerRunner))
                {
                    MdtblAuthFieldsTable = pobjQueryRunnableData.FieldAuthorizationTable;
                }
                else if (!pobjQueryRunnableData.AppEdition.Equals(AppEdition.querySHUTTLEServer) && !pobjQueryRunnableData.AppEdition.Equals(AppEdition.querySHUTTLEWebService))
                {
                    MdtblAuthFieldsTable = AuthorizationFields.ReadAuthorizationFields();
                }
                else if (pobjQueryRunnableData.ServerRunner != null)
                {
                    MdtblAuthFieldsTable = pobjQueryRunnableData.ServerRunner.FieldsAuthorizationTable;
                }
                #endregion

                //Check for connection
                if (!MobjSapConnector.SapConnectionObj.Ping())
                {
                    // Raised when the SAP connection fails its ping, before any SQLite or
                    // worker-thread state is created.
                    throw new SapExtractorException(AthenaEngineResource.EXT_IDM_NoConnToSap);
                }

                // An empty query text is rejected only after the ping.
                if (strSapQuery.Length == 0)
                {
                    throw new SapExtractorException(AthenaEngineResource.EXT_IDM_QueryStringNull);
                }

                // Must precede RunQuery: it creates the SQLite engine and every list RunQuery and
                // its helpers read.
                InitializeStructure(pobjQueryRunnableData);

                // RunQuery reads all tables into SQLite and returns the joined row count.
                intReturnValue = RunQuery();
            }
            catch (Exception ex)
            {
                // Logged and rethrown with the original stack so the caller sees the failure.
                log.Error(ex.Message,ex);
                throw;
            }
            finally
            {
                // Can be null when the failure happened before InitializeStructure on a new
                // instance.
                if (mobjSQLiteEngine != null)
                {
                    mobjSQLiteEngine.DisposeConnection();
                }
                // Closing and reopening on every exit leaves the shared connector open for the
                // next call whether or not the run succeeded.
                MobjSapConnector.CloseConnection(false);
                MobjSapConnector.OpenConnection();
            }
            return intReturnValue;
        }

        /// <summary>
        /// Runs the full extraction and returns the output field names and the joined record count.
        /// Preview runs instead return the first 100 joined rows; other runs keep the SQLite data
        /// so the caller can page it with GetQueryResultDetailFromDB.
        /// </summary>
        public override QueryResultDetail GetQueryResult(ExtractorInputDetail pobjQueryRunnableData)
        {

            if (ImpersonateToken != IntPtr.Zero)
            {
                ImpersonationUtil.ImpersonateValidUser(ImpersonateToken, false);
            }

            string locale =
                AppDefaultsOptions.GetLocale(ApplicationOptions.Instance.ApplicationDefault.DefaultLaunguage);
            Thread.CurrentThread.CurrentCulture = new CultureInfo(locale);
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(locale);

            QueryResultDetail objReturnValue = new QueryResultDetail(false);


            // With UseEncoding set, the SAP connection switches to Encoding.Default before any
            // read.
            if (pobjQueryRunnableData.UseEncoding)
            {
                MobjSapConnector.SapConnectionObj.SetEncoding(Encoding.Default);
            }

            #region GetFAtable information

            if (pobjQueryRunnableData.AppEdition.Equals(AppEdition.querySHUTTLEServerRunner))
            {
                MdtblAuthFieldsTable = pobjQueryRunnableData.FieldAuthorizationTable;
            }
            else if (!pobjQueryRunnableData.AppEdition.Equals(AppEdition.querySHUTTLEServer) && !pobjQueryRunnableData.AppEdition.Equals(AppEdition.querySHUTTLEWebService))
            {
                MdtblAuthFieldsTable = AuthorizationFields.ReadAuthorizationFields();
            }
            else if (pobjQueryRunnableData.ServerRunner != null)
            {
                MdtblAuthFieldsTable = pobjQueryRunnableData.ServerRunner.FieldsAuthorizationTable;
            }
            #endregion

            string strSapQuery = string.Empty;

            if (pobjQueryRunnableData.QueryResult == QueryResult.QueryRun && pobjQueryRunnableData.AppEdition == AppEdition.querySHUTTLEServerRunner)
            {
                strSapQuery = pobjQueryRunnableData.SqlQueryText;
            }
            else if (pobjQueryRunnableData.FieldList != null && pobjQueryRunnableData.FieldList.ListOfFields != null)
            {
                strSapQuery = pobjQueryRunnableData.RunInfo.GetAthenaSqlQueryWithoutWhere() + pobjQueryRunnableData.FieldList.GetRunningWhereClauseForTableQuery();
            }
            else
            {
                strSapQuery = pobjQueryRunnableData.RunInfo.GetAthenaSqlQuery();
            }
            strSapQuery = pobjQueryRunnableData.RunInfo.SqlQueryText;
            log.Debug("SQL statement = " + strSapQuery);
            // See GetQueryResultNoOfRecords: spaces instead of line breaks keep GetJoinQuery's
            // keyword search working.
            strSapQuery = strSapQuery.Replace("\r\n", " ");
            // The returned name is used just below to strip "name~" prefixes from the where text.
            string strWhereClauseTable = GetTableName(strSapQuery);

            mstrRunnableQueryString = strSapQuery;

            // Example: for table T1 and where text "T1~F1 = 'A'", the stored text becomes "F1 =
            // 'A'".
            string strWhereClausestr = GetWhereClauseString(strSapQuery);
            strWhereClausestr = strWhereClausestr.Replace(strWhereClauseTable + "~", string.Empty);
            mstrTable = new string[2];
            mstrTable[0] = strWhereClauseTable;
            mstrTable[1] = strWhereClausestr;
            try
            {
                //Check for connection
                if (!MobjSapConnector.SapConnectionObj.Ping())
                {
                    throw new SapExtractorException(AthenaEngineResource.EXT_IDM_NoConnToSap);
                }

                if (strSapQuery.Length == 0)
                {
                    throw new SapExtractorException(AthenaEngineResource.EXT_IDM_QueryStringNull);
                }

                // Builds all per-run structures and the SQLite engine; a stop request can already
                // be set when it returns.
                InitializeStructure(pobjQueryRunnableData);

                // On a stop the empty result is returned, and the finally block still runs,
                // disposing SQLite and reopening SAP.
                if (StopDataExtraction)
                {
                    return objReturnValue;
                }


                // Element 0 of the list is the array of output field names in query order.
                ArrayList alAuthorisedFields = GetFieldsArrayList();
                objReturnValue.AstrFieldList = (string[])alAuthorisedFields[0];

                // Fills SQLite from SAP and counts the joined rows.
                int noOfRecords = RunQuery();

                // A positive RowCount caps the count: 5000 joined rows with RowCount 1000 report
                // 1000; zero or less reports all 5000.
                if (pobjQueryRunnableData.RowCount > 0)
                {
                    objReturnValue.IntRecordCount = noOfRecords > pobjQueryRunnableData.RowCount ? pobjQueryRunnableData.RowCount : noOfRecords;
                }
                else
                {
                    objReturnValue.IntRecordCount = noOfRecords;
                }

                // Paging in GetChunkFromSQLLite disposes the SQLite connection once this many rows
                // have been requested, so it must hold the capped count.
                mintNoOfRecords = objReturnValue.IntRecordCount;

                // Replaces the whole result, so a preview's record count becomes the number of
                // rows in that first chunk of at most 100, not the total.
                if (pobjQueryRunnableData.QueryResult == QueryResult.QueryPreviewRun)
                {
                    objReturnValue = GetQueryResultDetailFromDB(QueryResult.QueryPreviewRun, 100, 0);
                }
            }
            catch (Exception e)
            {
                log.Error(e.Message,e);
                throw e;
            }
            finally
            {
                // SQLite is disposed here only on a stop; otherwise the engine stays for later
                // GetQueryResultDetailFromDB calls, and RunQuery has already closed its
                // connection.
                if (StopDataExtraction)
                {
                    mobjSQLiteEngine.DisposeConnection();
                }
                // As in GetQueryResultNoOfRecords, the SAP connector is closed and reopened on
                // every exit.
                MobjSapConnector.CloseConnection(false);
                MobjSapConnector.OpenConnection();
            }
            return objReturnValue;
        }

        /// <summary>
        /// Returns one page of joined rows read from SQLite: pintChunkValue rows after skipping
        /// pintSkipIndex rows. The field list is always set; the record count is set only when a
        /// non-empty page came back. Any failure disposes the SQLite engine before rethrowing.
        /// </summary>
        public QueryResultDetail GetQueryResultDetailFromDB(QueryResult poObjQueryResult, int pintChunkValue, int pintSkipIndex)
        {
            QueryResultDetail objReturnValue = new QueryResultDetail(false);
            try
            {
                ArrayList alAuthorisedFields = GetFieldsArrayList();
                objReturnValue.AstrFieldList = (string[])alAuthorisedFields[0];
                // Note the argument order: skip count first, then page size.
                DataTable dtblData = GetChunkFromSQLLite(pintSkipIndex, pintChunkValue);

                // An empty page adds nothing, leaving AlQueryResult empty and IntRecordCount as
                // the constructor set it.
                if (dtblData.Rows.Count > 0)
                {


                    // Preview results merge into the first table when one already exists; other
                    // runs simply append the page.
                    if (poObjQueryResult == QueryResult.QueryPreviewRun)
                    {
                        if (objReturnValue.AlQueryResult.Count == 0)
                        {
                            objReturnValue.AlQueryResult.Add(dtblData);
                        }
                        else
                        {

                            AddResultNewResultColumns((DataTable)objReturnValue.AlQueryResult[0], dtblData);
                        }

                    }
                    else
                    {
                        objReturnValue.AlQueryResult.Add(dtblData);
                    }
                }

                // The record count is the row count of the first returned table.
                if (objReturnValue.AlQueryResult.Count > 0 && objReturnValue.AlQueryResult[0] != null)
                {
                    objReturnValue.IntRecordCount = ((DataTable)objReturnValue.AlQueryResult[0]).Rows.Count;
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.Message,ex);
                mobjSQLiteEngine.DisposeConnection();
                throw ex;
            }

            return objReturnValue;
        }

        /// <summary>
        /// Returns an ArrayList whose only element is a string array of output field names in
        /// mlstOutputFieldInfo order; an empty field list gives an empty array. Callers read
        /// element 0 and cast it.
        /// </summary>
        private ArrayList GetFieldsArrayList()
        {
            ArrayList alReturnValue = new ArrayList();
            string[] strColumns = new string[mlstOutputFieldInfo.Count];

            int intCounter = 0;

            foreach (OutputFieldInfo objOP in mlstOutputFieldInfo)
            {
                strColumns[intCounter] = objOP.FieldName;
                intCounter++;
            }

            alReturnValue.Add(strColumns);

            return alReturnValue;
        }

        /// <summary>
        /// Chooses the extraction path, then counts the joined rows in SQLite. A left join anywhere
        /// sends the run through ExtractLeftRightSide; otherwise GoForDataExtraction handles inner
        /// joins only. The finally block closes the SQLite connection and clears the join list and
        /// the processed-table list, so RunQuery needs a fresh InitializeStructure before it can
        /// run again.
        /// </summary>
        private int RunQuery()
        {
            int totalNoOfRecords = 0;

            try
            {
                // Only the first left join is used; its two table names seed
                // ExtractLeftRightSide's leaf test.
                TableJoinInfo objLeftJoinStarter = mlstJoinInfo.Find(join => join.JoinType == JoinTypeEngine.Left);

                if (objLeftJoinStarter != null)
                {
                    mstrLeftTable = objLeftJoinStarter.LeftTableName;
                    mstrRigthTable = objLeftJoinStarter.RightTableName;

                    ExtractLeftRightSide();
                }
                else
                {
                    GoForDataExtraction();
                }

                // A stop request skips the count and returns zero.
                if (!StopDataExtraction)
                {
                    string aliasToReplace = string.Empty;
                    string regexPattern = string.Empty;

                    foreach (TableInfo objTabInfo in mlstTableInfo)
                    {
                        // SQLite tables are stored under the alias when one exists, so the reused
                        // FROM clause must name them by alias: with T1 aliased A1, "T1 AS A1"
                        // becomes "A1", matched as whole words and ignoring case.
                        if (!string.IsNullOrEmpty(objTabInfo.AliasTableName))
                        {
                            aliasToReplace = objTabInfo.TableName + " AS " + objTabInfo.AliasTableName;
                            regexPattern = "\\b(" + aliasToReplace + ")\\b";
                            Regex regex = new Regex(regexPattern, RegexOptions.Multiline | RegexOptions.IgnoreCase);
                            mstrRunnableQueryString = regex.Replace(mstrRunnableQueryString, objTabInfo.AliasTableName);
                            aliasToReplace = string.Empty;
                            regexPattern = string.Empty;
                        }
                    }

                    // Only the FROM and JOIN part of the original query is reused, because
                    // criteria were already applied to the stored rows. "~" is the field
                    // separator in the query text and is turned into "." for SQLite.
                    totalNoOfRecords = mobjSQLiteEngine.GetQueryResultNoOfRecords(("SELECT COUNT(*)" + GetJoinQuery().Replace("~", ".")).Trim());
                }
            }
            catch (Exception e)
            {
                log.Debug("Error in method RunQuery");
                log.Error(e.Message,e);
                // The SQLite engine is disposed before rethrowing; the finally block still closes
                // its connection and clears the lists.
                mobjSQLiteEngine.DisposeConnection();
                throw e;
            }
            finally
            {
                // Runs on success, stop and failure alike.
                mobjSQLiteEngine.CloseSQLLiteConnection();
                mlstJoinInfo.Clear();
                mlstSinglyProcessTables.Clear();
            }

            return totalNoOfRecords;
        }

        /// <summary>
        /// Inner-join path. After copying criteria across joins, it starts a background read for
        /// every table that has criteria and sits on a join, throttling as it goes, waits for all
        /// of them, resets the shared counter, joins the writer threads and hands over to
        /// RunQueryAlgorithm. Tables read here are marked processed and listed in
        /// mlstSinglyProcessTables, so RunQueryAlgorithm skips its leaf stage and continues with
        /// the remaining tables.
        /// </summary>
        private void GoForDataExtraction()
        {
            threadCollection = new List<Thread>();
            // Must run before the loop below because it adds where clauses to partner tables, and
            // those additions decide which tables are read first.
            CheckForSameCriteriaFieldWithValue();
            log.Debug("---------------------------------------------------------------------------------------------------------------");
            log.Debug("Writing Where Clause information in the script, which are either applied by user or set internally by app");
            log.Debug(string.Format("Total where clause added in the script are = {0}", mlstWhereClauseInfo.Count));
            foreach (WhereClauseInfo whereInfo in mlstWhereClauseInfo)
            {
                log.Debug(string.Format("Table = {0} Field = {1} and where clause = {2}", whereInfo.TableName, whereInfo.FieldName, whereInfo.FieldWhereClause));
            }
            log.Debug("Writing Where Clause information in the script, which are either applied by user or set internally by app :DONE");
            log.Debug("---------------------------------------------------------------------------------------------------------------");

            // With no criteria at all, nothing is started here and RunQueryAlgorithm begins with
            // its leaf stage.
            if (mlstWhereClauseInfo.Count > 0)
            {
                // set for extradata case .. try to find max data first to start with.
                int intCounter = 0;
                TableInfo objtempTableInfo;

                // RunQuery clears this list after each run, so it is normally not null here; a new
                // list is made only on the first use.
                if (mlstSinglyProcessTables == null)
                {
                    mlstSinglyProcessTables = new List<string>();
                }

                // find all the tables which have where clause criteria..make where clause obj assignment with TablejoinInfo object..
                // this will fetch processed data on where clause criteria..
                foreach (TableJoinInfo tableInfo in mlstJoinInfo)
                {
                    //left data
                    WhereClauseInfo leftWhereClause = mlstWhereClauseInfo.Find(where => where.TableName.Equals(tableInfo.LeftTableName));
                    // Table names are compared exactly; after InitializeStructure join names are
                    // aliases where an alias exists.
                    if (leftWhereClause != null)
                    {
                        objtempTableInfo = mlstTableInfo.Find(t => t.TableName.Equals(leftWhereClause.TableName));
                        // The Contains check starts each table once: with joins T1-T2 and T2-T3
                        // and criteria on T2, T2 is read once, from the first join.
                        if (objtempTableInfo != null && !mlstSinglyProcessTables.Contains(objtempTableInfo.TableName))
                        {
                            mlstSinglyProcessTables.Add(objtempTableInfo.TableName);
                            CreateQueryForSinglyLinkedTable(objtempTableInfo);
                            // so that it won't be look up later..
                            objtempTableInfo.IsTableProcessed = true;
                            intCounter++;
                        }
                    }

                    // Same steps for the right side of the join.
                    WhereClauseInfo rightWhereClause = mlstWhereClauseInfo.Find(where => where.TableName.Equals(tableInfo.RightTableName));
                    if (rightWhereClause != null)
                    {
                        objtempTableInfo = mlstTableInfo.Find(t => t.TableName.Equals(rightWhereClause.TableName));
                        if (objtempTableInfo != null && !mlstSinglyProcessTables.Contains(objtempTableInfo.TableName))
                        {
                            mlstSinglyProcessTables.Add(objtempTableInfo.TableName);
                            CreateQueryForSinglyLinkedTable(objtempTableInfo);
                            // so that it won't be look up later..
                            objtempTableInfo.IsTableProcessed = true;
                            intCounter++;
                        }
                    }

                    // Throttling: whenever the number started so far is even, including zero, the
                    // loop waits until that many reads have finished. With odd counts, such as 1
                    // or 3, it moves on without waiting.
                    if (intCounter % 2 == 0)
                    {
                        // DumpDataFromSAPToDB increments the counter in its finally block, so this
                        // wait also ends when a read fails or stops.
                        while (intCounter != noOfSinglyTableObtained)
                        {
                            System.Threading.Thread.Sleep(100);
                        }
                    }
                }

                // Waits until every started read has finished, checking every 100 ms.
                while (mlstSinglyProcessTables.Count != noOfSinglyTableObtained)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }

            //Every thread of query operation is completed so now reset noOfSinglyTableObtained
            noOfSinglyTableObtained = 0;

            //Wait for all the threads to join.
            for (int i = 0; i < threadCollection.Count;)
            {
                // Index i stays at zero: each pass joins the first writer thread and removes it,
                // so the loop ends when the list is empty. All dump calls have finished here, so
                // no thread can be added meanwhile.
                threadCollection[i].Join();
                threadCollection.RemoveAt(i);
            }

            // Reads the tables not yet processed and trims the joins.
            RunQueryAlgorithm();
        }

        /// <summary>
        /// Left-join path. The joins are split into inner and other types. When both kinds exist,
        /// one table of the first left join that has exactly one join partner is held out of the
        /// table list, RunQueryAlgorithm runs over the inner joins, the held table is put back, and
        /// a second pass runs over the left joins. With one kind only, a single pass runs over all
        /// joins. Unlike GoForDataExtraction, this path does not copy criteria across joins first.
        /// </summary>
        private void ExtractLeftRightSide()
        {
            TableInfo objLeftTableInfo = null;
            int leftTableInnerJoinNo = 0;
            int leftTableLeftJoinNo = 0;
            log.Debug("Extering extraction of joins in case left join exists");
            mlstInnerJoin = new List<TableJoinInfo>();
            mlstLeftJoin = new List<TableJoinInfo>();

            // Every join type other than Inner goes to the left list.
            foreach (TableJoinInfo tableInfo in mlstJoinInfo)
            {
                if (tableInfo.JoinType.Equals(JoinTypeEngine.Inner))
                {
                    mlstInnerJoin.Add(tableInfo);
                }
                else
                {
                    mlstLeftJoin.Add(tableInfo);
                }
            }

            // Both kinds present: two passes are needed.
            if (mlstInnerJoin.Count != 0 && mlstLeftJoin.Count != 0)
            {
                objLeftTableInfo = null;
                leftTableInnerJoinNo = 0;
                leftTableLeftJoinNo = 0;

                // Partner counts are taken over all joins: distinct right partners where the table
                // is on the left, and distinct left partners where it is on the right.
                TableInfo objLeftTableInfo1 = mlstTableInfo.Find(t => t.TableName == mstrLeftTable);
                IEnumerable<string> leftTableInnerJoinTables = (from e in mlstJoinInfo where e.LeftTableName.Equals(objLeftTableInfo1.TableName) select e.RightTableName).Distinct();
                IEnumerable<string> leftTableLeftJoinTables = (from e in mlstJoinInfo
                                                               where e.RightTableName.Equals(objLeftTableInfo1.TableName)
                                                               select e.LeftTableName).Distinct();

                leftTableInnerJoinNo = leftTableInnerJoinTables.Count();
                leftTableLeftJoinNo = leftTableLeftJoinTables.Count();

                // A table with exactly one partner in total, such as T1 in the single join T1-T2,
                // counts as a leaf and is held out.
                if ((leftTableInnerJoinNo == 0 && leftTableLeftJoinNo == 1) || (leftTableInnerJoinNo == 1 && leftTableLeftJoinNo == 0))
                {
                    objLeftTableInfo = objLeftTableInfo1;
                    // Removing it keeps the inner pass from reading this table; it is added back
                    // below so the left pass reads it.
                    mlstTableInfo.Remove(objLeftTableInfo1);
                }

                // If the left table has more than one partner, the right table of the same left
                // join is tested the same way.
                if (objLeftTableInfo == null)
                {

                    TableInfo objRightTableInfo = mlstTableInfo.Find(t => t.TableName == mstrRigthTable);
                    leftTableInnerJoinTables = (from e in mlstJoinInfo where e.LeftTableName.Equals(objRightTableInfo.TableName) select e.RightTableName).Distinct();
                    leftTableLeftJoinTables = (from e in mlstJoinInfo
                                               where e.RightTableName.Equals(objRightTableInfo.TableName)
                                               select e.LeftTableName).Distinct();
                    leftTableInnerJoinNo = 0;
                    leftTableLeftJoinNo = 0;
                    leftTableInnerJoinNo = leftTableInnerJoinTables.Count();
                    leftTableLeftJoinNo = leftTableLeftJoinTables.Count();

                    if ((leftTableInnerJoinNo == 0 && leftTableLeftJoinNo == 1) || (leftTableInnerJoinNo == 1 && leftTableLeftJoinNo == 0))
                    {
                        objLeftTableInfo = objRightTableInfo;
                        mlstTableInfo.Remove(objRightTableInfo);
                    }
                }
                log.Debug("process inner joins");
                // The inner pass sees only inner joins, and a new processed list makes
                // RunQueryAlgorithm start with its leaf stage.
                mlstJoinInfo = mlstInnerJoin;
                mlstSinglyProcessTables = new List<string>();
                RunQueryAlgorithm();

                // The held table returns at the end of the list with IsTableProcessed still false,
                // so the left pass picks it up.
                if (objLeftTableInfo != null)
                {
                    mlstTableInfo.Add(objLeftTableInfo);
                }


                // The inner pass leaves the counter raised by its synchronous multi-linked reads,
                // for example at 2; without this reset the left pass's leaf wait for one read
                // would see 3 and never end.
                noOfSinglyTableObtained = 0;
                log.Debug("process left joins");
                mlstJoinInfo = mlstLeftJoin;
                // Tables read in the inner pass keep IsTableProcessed, so the left pass reads only
                // tables still unread, then trims rows over the left joins.
                mlstSinglyProcessTables = new List<string>();
                RunQueryAlgorithm();
            }
            else
            {
                // One join kind only: InitializeStructure already reset the counter to zero.
                mlstSinglyProcessTables = new List<string>();
                RunQueryAlgorithm();
            }


            log.Debug("Exiting extraction of joins in case left join exists");
        }

        /// <summary>
        /// Pages the joined result out of SQLite. It builds "SELECT [table].[field], ..." over the
        /// output fields plus the FROM and JOIN part of the query with "~" turned into ".", reads
        /// pintChunkIndex rows after pintSkipIndex, and renames the columns to fully qualified
        /// names by position. Example: fields T1.F1 and T2.F2 give "SELECT [T1].[F1], [T2].[F2]
        /// FROM ...".
        /// </summary>
        private DataTable GetChunkFromSQLLite(int pintSkipIndex, int pintChunkIndex)
        {
            log.Debug("Call to get data from SQLite in chunk is being done");
            log.Debug(string.Format("parameters are pintSkipIndex = {0} and pintChunkIndex = {1}", pintSkipIndex, pintChunkIndex));

            mstrQuery = ("SELECT ");

            int fieldSize = 0;
            foreach (OutputFieldInfo tempOutFieldInfo in mlstOutputFieldInfo)
            {
                mstrQuery = mstrQuery + "[" + tempOutFieldInfo.TableName + "]" + ".[" + tempOutFieldInfo.FieldName + "], ";
                fieldSize = fieldSize + tempOutFieldInfo.FieldSize;
            }

            // Removes the ", " left after the last field.
            if (mstrQuery.EndsWith(", "))
            {
                mstrQuery = mstrQuery.Substring(0, mstrQuery.Length - 2);
            }

            // Only the FROM and JOIN part is reused; criteria were already applied while storing
            // the rows.
            mstrQuery = mstrQuery + GetJoinQuery().Replace("~", ".");
            mstrQuery = mstrQuery.Trim();

            DataTable dblRecordtable = null;
            if (!string.IsNullOrEmpty(mstrQuery))
            {
                dblRecordtable = mobjSQLiteEngine.GetChunkFromDB(mstrQuery, pintSkipIndex, pintChunkIndex);
                // Running total of requested rows: with mintNoOfRecords 250 and pages of 100, the
                // third call brings it to 300 and the connection is disposed; a preview of 100
                // rows with 80 records disposes it after the first call.
                mintChunkIndex = mintChunkIndex + pintChunkIndex;
                if (mintChunkIndex >= mintNoOfRecords)
                {
                    mobjSQLiteEngine.DisposeConnection();
                }

                int j = 0;
                // Relies on SQLite returning exactly one column per output field, in SELECT order.
                foreach (var item in mlstOutputFieldInfo)
                {
                    dblRecordtable.Columns[j].ColumnName = item.FullyQualifiedFieldName;
                    ++j;
                }
            }
            return dblRecordtable;
        }

        /// <summary>
        /// Returns the query text from " FROM " up to, not including, " WHERE ", or to the end when
        /// there is no WHERE; the leading space is kept. Example: "SELECT A~X FROM T1 AS A INNER
        /// JOIN T2 ON ... WHERE A~X = '1'" gives " FROM T1 AS A INNER JOIN T2 ON ...". The search
        /// is case-sensitive, and text without " FROM " makes Substring throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        private string GetJoinQuery()
        {
            int SelectIndex = mstrRunnableQueryString.IndexOf(" FROM ");
            int WhereIndex = mstrRunnableQueryString.IndexOf(" WHERE ");
            if (WhereIndex > -1)
            {
                return mstrRunnableQueryString.Substring(SelectIndex, WhereIndex - SelectIndex);
            }
            else
            {
                return mstrRunnableQueryString.Substring(SelectIndex);
            }
        }

        /// <summary>
        /// Resets all per-run state and builds the lists the extraction works on. The order
        /// matters: joins are copied before selection-only fields, because
        /// IsFieldParticipatingInJoins compares them with real table names; join names switch to
        /// aliases only after the where clauses are built; and GetJoinedFieldsOfTableInfo runs last
        /// because it keys on aliases. Any output, join or selection field wider than 512 aborts
        /// with a SapExtractorException that names the fields.
        /// </summary>
        private void InitializeStructure(ExtractorInputDetail pobjQueryRunnableData)
        {
            // Resets the shared static counter and the paging total for the new run.
            noOfSinglyTableObtained = 0;
            mintChunkIndex = 0;
            mintNoOfRecords = pobjQueryRunnableData.RowCount;
            mlstOutputFieldInfo = new List<OutputFieldInfo>();
            mlstTableInfo = new List<TableInfo>();
            mlstWhereClauseInfo = new List<WhereClauseInfo>();
            mlstSelOnlyFieldInfo = new List<SelectionOnlyFieldInfo>();
            mstrGUID = Guid.NewGuid().ToString();
            // A new SQLiteEngine per run, named by the new GUID; mintNoOfRecords may be zero when
            // no row limit was given.
            mobjSQLiteEngine = new SQLiteEngine(DBFilePath, mstrGUID, mintNoOfRecords);
            mobjSQLiteEngine.ErrorOccured = false;
            mobjSQLiteEngine.ErrorMessage = string.Empty;

            mlstJoinInfo = new List<TableJoinInfo>();
            TableJoinInfo objJoinInfo;

            // Copies each join so the processed flags and the alias renaming below do not change
            // the caller's visual data.
            foreach (TableJoinInfo tableInfo in pobjQueryRunnableData.QBVisualData.ListOfJoin)
            {
                objJoinInfo = new TableJoinInfo();
                objJoinInfo.FullyQualifiedLeftFieldName = tableInfo.FullyQualifiedLeftFieldName;
                objJoinInfo.FullyQualifiedRightFieldName = tableInfo.FullyQualifiedRightFieldName;
                objJoinInfo.LeftFieldName = tableInfo.LeftFieldName;
                objJoinInfo.RightFieldName = tableInfo.RightFieldName;
                objJoinInfo.LeftTableAliasName = tableInfo.LeftTableAliasName;
                objJoinInfo.RightTableAliasName = tableInfo.RightTableAliasName;
                objJoinInfo.LeftTableName = tableInfo.LeftTableName;
                objJoinInfo.RightTableName = tableInfo.RightTableName;
                objJoinInfo.RightFieldSize = tableInfo.RightFieldSize;
                objJoinInfo.LeftFieldSize = tableInfo.LeftFieldSize;
                objJoinInfo.JoinType = tableInfo.JoinType;
                objJoinInfo.Operator = tableInfo.Operator;
                objJoinInfo.IsLeftSideProcessed = tableInfo.IsLeftSideProcessed;
                objJoinInfo.IsRightSideProcessed = tableInfo.IsRightSideProcessed;
                mlstJoinInfo.Add(objJoinInfo);
            }

            menumModuleName = GetCallingModuleName();

            // Example: YRFC_READ_TABLE on a Unicode system gets the high factor 4; RFC_READ_TABLE
            // always gets the low factor 2.
            switch (menumModuleName)
            {
                case ModuleName.RFC_READ_TABLE:
                    mintResultFactor = mintLowFactor;
                    break;

                case ModuleName.YRFC_READ_TABLE:
                case ModuleName.BBP_RFC_READ_TABLE:
                default:
                    if (!MobjSapConnector.SapConnectionObj.IsUnicode)
                    {
                        mintResultFactor = mintLowFactor;
                    }
                    else
                    {
                        mintResultFactor = mintHighFactor;
                    }
                    break;
            }

            // OutputFieldInfo takes the table display name as its table name, which later lookups
            // compare with alias-or-name values.
            IEnumerable<FieldDetail> outputFields = from e in
                                                        pobjQueryRunnableData.FieldList.RunTimeListOfFields
                                                    where e.Output == true
                                                    select e;

            OutputFieldInfo objTempOPField = null;
            foreach (FieldDetail fDetails in outputFields)
            {
                objTempOPField = new OutputFieldInfo(fDetails.TableDisplayName, fDetails.FieldName, fDetails.TechnicalName, fDetails.FieldSize);
                mlstOutputFieldInfo.Add(objTempOPField);
            }

            // Criteria fields that are not output and not on any join; at this point joins still
            // carry real table names, matching TableActualName.
            IEnumerable<FieldDetail> selectionFields = from e in
                                                           pobjQueryRunnableData.FieldList.RunTimeListOfFields
                                                       where e.Output == false &&
                                                               e.Criteria == true && IsFieldParticipatingInJoins(e) == false
                                                       select e;

            SelectionOnlyFieldInfo objTempSelFieldInfo = null;
            foreach (FieldDetail selFields in selectionFields)
            {
                objTempSelFieldInfo = new SelectionOnlyFieldInfo(selFields.TableDisplayName, selFields.FieldName, selFields.FieldSize);
                mlstSelOnlyFieldInfo.Add(objTempSelFieldInfo);
            }

            // Splits the comma list of used tables and skips empty entries, so "T1,T2," yields two
            // tables.
            string[] tables = pobjQueryRunnableData.RunInfo.TablesUsed.Split(',');
            TableInfo objTempTableInfo = null;
            foreach (string tempStr in tables)
            {
                if (!string.IsNullOrEmpty(tempStr))
                {
                    objTempTableInfo = new TableInfo(tempStr);
                    mlstTableInfo.Add(objTempTableInfo);
                }
            }


            // for import data case Run May not Binds any table because of Not a new table hook ... so enumerate it.
            if (mlstTableInfo.Count == 0)
            {
                // Fallback when no table came through TablesUsed: one entry per distinct actual
                // table name among the fields.
                IEnumerable<string> uniqueTables = (from e in pobjQueryRunnableData.FieldList.RunTimeListOfFields
                                                    where !string.IsNullOrEmpty(e.TableActualName)
                                                    select e.TableActualName).Distinct();
                foreach (string aStr in uniqueTables)
                {
                    objTempTableInfo = new TableInfo(aStr);
                    mlstTableInfo.Add(objTempTableInfo);
                }
            }

            // Returns the names of fields wider than 512, or an empty string when none are.
            string strFieldName = IsFieldSizeLimitCrossed();
            if (!string.IsNullOrEmpty(strFieldName))
            {
                throw new SapExtractorException(string.Format(AthenaEngineResource.EXT_IDM_FieldGT512, strFieldName));
            }

            //if a table name is an alias used in the joins then set the original table name and keep the alias separately
            foreach (TableInfo objTInfo in mlstTableInfo)
            {
                // A table listed under a join alias gets its real name back and keeps the alias:
                // with TablesUsed "A1" and a join whose left table T1 has alias A1, the entry
                // becomes TableName T1, AliasTableName A1. The right-side check below compares
                // against the updated name.
                TableJoinInfo objaliasData = mlstJoinInfo.Find(l => l.LeftTableAliasName == objTInfo.TableName);

                if (objaliasData != null)
                {
                    objTInfo.TableName = objaliasData.LeftTableName;
                    objTInfo.AliasTableName = objaliasData.LeftTableAliasName;
                }

                objaliasData = mlstJoinInfo.Find(l => l.RightTableAliasName == objTInfo.TableName);

                if (objaliasData != null)
                {
                    objTInfo.TableName = objaliasData.RightTableName;
                    objTInfo.AliasTableName = objaliasData.RightTableAliasName;
                }
            }

            //Initialize mlstWhereClauseInfo
            IEnumerable<FieldDetail> usedFieldList = from e in pobjQueryRunnableData.FieldList.RunTimeListOfFields
                                                     where e.TypeOfRow == RowType.DatabaseRow && e.Criteria == true
                                                     select e;

            WhereClauseInfo objTempWhereClause = null;
            string strWhereClause = string.Empty;
            string regexPattern = string.Empty;

            foreach (FieldDetail tempFieldData in usedFieldList)
            {
                // Each criteria field gives its own clause, padded by SetCriteriaForSapVersion;
                // the table display name (whole word, ignoring case) and every "~" are then
                // removed, so "T1~F1 = 'A'" becomes "F1 = 'A'".
                strWhereClause = tempFieldData.GetFieldWhereClause();
                strWhereClause = SetCriteriaForSapVersion(strWhereClause);
                if (!string.IsNullOrEmpty(strWhereClause))
                {
                    regexPattern = "\\b(" + tempFieldData.TableDisplayName + ")\\b";
                    Regex regex = new Regex(regexPattern, RegexOptions.Multiline | RegexOptions.IgnoreCase);
                    strWhereClause = regex.Replace(strWhereClause, string.Empty);
                    strWhereClause = strWhereClause.Replace("~", string.Empty);
                    // The clause is keyed by the table display name and field name.
                    objTempWhereClause = new WhereClauseInfo(tempFieldData.TableDisplayName, tempFieldData.FieldName,
                                                             tempFieldData.TechnicalName, strWhereClause);
                    mlstWhereClauseInfo.Add(objTempWhereClause);
                }
            }

            // From here on, join table names are aliases where an alias exists: T1 aliased A1
            // becomes A1 on both sides of its joins.
            for (int i = 0; i < mlstJoinInfo.Count; i++)
            {
                if (!string.IsNullOrEmpty(mlstJoinInfo[i].LeftTableAliasName))
                {
                    mlstJoinInfo[i].LeftTableName = mlstJoinInfo[i].LeftTableAliasName;
                }


                if (!string.IsNullOrEmpty(mlstJoinInfo[i].RightTableAliasName))
                {
                    mlstJoinInfo[i].RightTableName = mlstJoinInfo[i].RightTableAliasName;
                }
            }

            // Built last, keyed by alias or table name, after the join renaming above.
            mdictTableJoinedFields = GetJoinedFieldsOfTableInfo();
        }

        /// <summary>
        /// Copies criteria across the joins so partner tables can be read with the same
        /// restriction. For each join, a clause on the left field is copied to the right field with
        /// the field name replaced; the right-to-left copy happens only if nothing went
        /// left-to-right. Example: join T1.F1 = T2.F2 with "F1 = '5'" on T1 adds "F2 = '5'" for T2.
        /// Copies land in the list being searched, so later joins can chain them onward.
        /// </summary>
        private void CheckForSameCriteriaFieldWithValue()
        {
            try
            {
                if (mlstWhereClauseInfo.Count > 0)
                {
                    string strWhereClause = string.Empty;
                    bool blnLeftProcessed = false;
                    WhereClauseInfo tempData;

                    foreach (TableJoinInfo joininfo in mlstJoinInfo)
                    {
                        tempData = mlstWhereClauseInfo.Find(where => where.FieldName.Equals(joininfo.LeftFieldName, StringComparison.InvariantCultureIgnoreCase)
                            && where.TableName.Equals(joininfo.LeftTableName));
                        if (tempData != null)
                        {
                            strWhereClause = tempData.FieldWhereClause;
                            // Every occurrence of the field name in the clause text is replaced,
                            // not just the leading one.
                            strWhereClause = strWhereClause.Replace(tempData.FieldName, joininfo.RightFieldName);
                            mlstWhereClauseInfo.Add(new WhereClauseInfo(joininfo.RightTableName, joininfo.RightFieldName, joininfo.FullyQualifiedRightFieldName, strWhereClause));
                            strWhereClause = string.Empty;
                            blnLeftProcessed = true;
                        }

                        tempData = mlstWhereClauseInfo.Find(where => where.FieldName.Equals(joininfo.RightFieldName, StringComparison.InvariantCultureIgnoreCase)
                            && where.TableName.Equals(joininfo.RightTableName));
                        // One join yields at most one new clause: the right-to-left copy is
                        // skipped when the left side was already copied.
                        if (tempData != null && !blnLeftProcessed)
                        {
                            strWhereClause = tempData.FieldWhereClause;
                            strWhereClause = strWhereClause.Replace(tempData.FieldName, joininfo.LeftFieldName);
                            mlstWhereClauseInfo.Add(new WhereClauseInfo(joininfo.LeftTableName, joininfo.LeftFieldName, joininfo.FullyQualifiedLeftFieldName, strWhereClause));
                            strWhereClause = string.Empty;
                        }
                        // Reset for the next join.
                        blnLeftProcessed = false;
                    }

                    // A criteria-only field takes a clause from any where clause with the same
                    // field name, but only when its own table has no clause at all.
                    foreach (SelectionOnlyFieldInfo selFields in mlstSelOnlyFieldInfo)
                    {
                        WhereClauseInfo fieldWhereData = mlstWhereClauseInfo.Find(where => where.FieldName.Equals(selFields.FieldName, StringComparison.InvariantCultureIgnoreCase));
                        if (fieldWhereData != null)
                        {
                            tempData = mlstWhereClauseInfo.Find(where => where.TableName.Equals(selFields.TableName, StringComparison.InvariantCultureIgnoreCase));
                            if (tempData == null)
                            {
                                strWhereClause = fieldWhereData.FieldWhereClause;
                                mlstWhereClauseInfo.Add(new WhereClauseInfo(selFields.TableName, selFields.FieldName, selFields.TableName + "." + selFields.FieldName, strWhereClause));
                                strWhereClause = string.Empty;
                            }
                        }
                    }

                    StringCollection tempFieldCollection;
                    //instead of copying where clause from one field to other..just copy entire criteria of the table to other field..
                    foreach (var valuePair in mdictTableJoinedFields)
                    {
                        // For a table with no clause on any of its own join fields, the first
                        // clause found on a field of the same name in another table is copied over
                        // under this table's key.
                        tempFieldCollection = valuePair.Value;
                        IEnumerable<WhereClauseInfo> tempWhereClauseColl = mlstWhereClauseInfo.Where(whereClauseField => tempFieldCollection.Contains(whereClauseField.FieldName)
                            && whereClauseField.TableName.Equals(valuePair.Key));

                        if (tempWhereClauseColl.Count() == 0)
                        {
                            tempWhereClauseColl = mlstWhereClauseInfo.Where(whereClauseField => tempFieldCollection.Contains(whereClauseField.FieldName));

                            if (tempWhereClauseColl.Count() > 0 && tempWhereClauseColl != null)
                            {
                                // First match in list order; other matches are not used.
                                WhereClauseInfo objData = tempWhereClauseColl.First();
                                mlstWhereClauseInfo.Add(new WhereClauseInfo(valuePair.Key, objData.FieldName, valuePair.Key + "." + objData.FieldName, objData.FieldWhereClause));
                            }
                        }
                    }

                }
            }
            catch (Exception e)
            {
                log.Debug(e);
                throw e;
            }
        }

        /// <summary>
        /// Pads every "(" and ")" with a space, then removes that padding just inside each IN list.
        /// Example: "F1 IN ('A','B') AND (F2 = 1)" is padded to "F1 IN ( 'A','B' ) AND ( F2 = 1 )";
        /// " IN " is found at 2, "(" at 6 and ")" at 16; Remove(7,1) drops the space after "(",
        /// shifting ")" to 15, so Remove(14,1) drops the space before it, giving "F1 IN ('A','B')
        /// AND ( F2 = 1 )".
        /// </summary>
        private string SetCriteriaForSapVersion(string strWhereClause)
        {
            strWhereClause = strWhereClause.Replace("(", "( ");
            strWhereClause = strWhereClause.Replace(")", " )");
            int INCount = 0;
            int len = strWhereClause.Length;
            // The loop ends once IndexOf finds no further " IN " and returns -1; each search
            // starts one past the previous hit.
            while (INCount < len && INCount != -1)
            {
                INCount = strWhereClause.IndexOf(" IN ", INCount + 1);

                if (INCount > -1)
                {
                    int sIndex = strWhereClause.IndexOf("(", INCount);
                    int lIndex = strWhereClause.IndexOf(")", INCount);
                    if (sIndex > -1 && lIndex > -1 && sIndex < lIndex)
                    {
                        strWhereClause = strWhereClause.Remove(sIndex + 1, 1);//space
                        // The closing index was found before the first Remove, so after that
                        // removal the ")" sits at lIndex - 1 and its padding space at lIndex - 2.
                        strWhereClause = strWhereClause.Remove(lIndex - 2, 1); //spaces calculation
                    }
                }

            }
            return strWhereClause;
        }

        /// <summary>
        /// Reads every table not yet processed and then trims rows across the joins. When nothing
        /// is processed yet, leaf tables judged cheap enough are read in the background first, in
        /// pairs, and waited for. Then come tables whose partners are all stored, followed by every
        /// other table, each read synchronously with IN lists from stored partners. Last, joins
        /// whose sides were not used for IN lists become DELETE ... NOT IN statements. Worker
        /// errors turn into exceptions here; a stop request returns early.
        /// </summary>
        private void RunQueryAlgorithm()
        {
            if (threadCollection == null)
            {
                threadCollection = new List<Thread>();
            }

            if (mlstSinglyProcessTables == null)
            {
                mlstSinglyProcessTables = new List<string>();
            }

            // Only an empty processed list triggers the leaf stage; GoForDataExtraction's criteria
            // reads already fill it.
            if (mlstSinglyProcessTables.Count == 0)
            {
                List<TableInfo> objTabTempColl = new List<TableInfo>();
                // Fills both the local list and mlstSinglyProcessTables with the same leaf tables,
                // so the loop bound below matches the local list.
                CheckForLeafNodeandProcess(objTabTempColl);

                for (int i = 0; i < Enumerable.Count(mlstSinglyProcessTables); i++)
                {
                    log.Debug("Call for single leaf node processing is sent");
                    // Marked before the read starts so the later stages never read this table
                    // again.
                    objTabTempColl[i].IsTableProcessed = true;
                    CreateQueryForSinglyLinkedTable(objTabTempColl[i]);

                    // Waits after every second start: with five leaf tables it waits after the 2nd
                    // and 4th, and the wait below covers the 5th.
                    if ((i + 1) % 2 == 0)
                    {
                        while (i + 1 != noOfSinglyTableObtained)
                        {
                            Thread.Sleep(100);
                        }
                    }
                }

                // All leaf reads must finish before their columns are used for IN lists.
                while (objTabTempColl.Count != noOfSinglyTableObtained)
                {
                    Thread.Sleep(100);
                }

                log.Debug("Call for single leaf node processing is compeleted");

                objTabTempColl.Clear();
                objTabTempColl = null;

                // Zeroed so the next wait on the shared counter starts from zero.
                noOfSinglyTableObtained = 0;

                //Wait for all the threads to join.
                for (int i = 0; i < threadCollection.Count;)
                {
                    threadCollection[i].Join();
                    threadCollection.RemoveAt(i);
                }
            }

            // Turns a failure recorded by a writer or reader thread into a SapExtractorException
            // here.
            CheckforFailureWhileDumpingData();

            string strTableName = string.Empty;

            // The first pass runs only when something is stored; it takes tables whose join
            // partners are all listed as stored.
            if (Enumerable.Count(mlstSinglyProcessTables) > 0)
            {
                IEnumerable<TableInfo> objRemainedTables =
               from e in mlstTableInfo
               where !e.IsTableProcessed
               select e;

                foreach (TableInfo objTableInfo in objRemainedTables)
                {
                    strTableName = objTableInfo.TableName;

                    if (!string.IsNullOrEmpty(objTableInfo.AliasTableName))
                    {
                        strTableName = objTableInfo.AliasTableName;
                    }

                    // Both queries must come back empty: no join with this table on the left has
                    // an unstored right partner, and none with it on the right has an unstored
                    // left partner. Example: T2 joined to T1 and T3, both stored, is read now with
                    // IN lists from both.
                    if (Enumerable.Count(from e in mlstJoinInfo
                                         where e.LeftTableName.Equals(strTableName) && !mlstSinglyProcessTables.Contains(e.RightTableName)
                                         select e) == 0)
                    {
                        if (Enumerable.Count(from e in mlstJoinInfo
                                             where e.RightTableName.Equals(strTableName) && !mlstSinglyProcessTables.Contains(e.LeftTableName)
                                             select e) == 0)
                        {
                            objTableInfo.IsTableProcessed = true;
                            // The first argument holds the joins where this table is the left
                            // side, the second those where it is the right side.
                            CreateQueryForMultiLinkedTable(objTableInfo, (from e in mlstJoinInfo
                                                                          where e.LeftTableName.Equals(strTableName)
                                                                          select e), (from e in mlstJoinInfo
                                                                                      where e.RightTableName.Equals(strTableName)
                                                                                      select e));
                            // Listing it as stored lets later tables use its columns for their own
                            // IN lists.
                            mlstSinglyProcessTables.Add(objTableInfo.TableName);
                            if (StopDataExtraction)
                            {
                                return;
                            }
                        }
                    }
                }
            }


            // The second pass takes every table still unread, in list order, whatever the state of
            // its partners.
            IEnumerable<TableInfo> objUnRemainedTables = from e in mlstTableInfo
                                                         where !e.IsTableProcessed
                                                         select e;

            strTableName = string.Empty;

            foreach (TableInfo objTableInfo in objUnRemainedTables)
            {
                strTableName = objTableInfo.TableName;

                if (!string.IsNullOrEmpty(objTableInfo.AliasTableName))
                {
                    strTableName = objTableInfo.AliasTableName;
                }

                IEnumerable<TableJoinInfo> leftSideJoins = from e in mlstJoinInfo where e.LeftTableName.Equals(strTableName) select e;
                IEnumerable<TableJoinInfo> rightSideJoins = from e in mlstJoinInfo where e.RightTableName.Equals(strTableName) select e;

                // Marked before the read so the table is not picked up twice.
                objTableInfo.IsTableProcessed = true;
                CreateQueryForMultiLinkedTable(objTableInfo, leftSideJoins, rightSideJoins);
                if (StopDataExtraction)
                {
                    return;
                }
                // Stops before the next table as soon as a stored chunk failed.
                CheckforFailureWhileDumpingData();
                mlstSinglyProcessTables.Add(objTableInfo.TableName);
            }

            //Filter remainning joins..
            ProcessRemainingLeftSideJoins(from e in mlstJoinInfo where e.IsLeftSideProcessed == false && e.IsRightSideProcessed == true select e);
            // After the left-side trim above, joins whose left side fed an IN list but whose right
            // side did not are trimmed the other way.
            ProcessRemainingRightSideJoins(from e in mlstJoinInfo where e.IsRightSideProcessed == false && e.IsLeftSideProcessed == true select e);
            // Joins whose sides were used for no IN list at all.
            IEnumerable<TableJoinInfo> unProcessedData = (from e in mlstJoinInfo where e.IsLeftSideProcessed == false && e.IsRightSideProcessed == false select e);
            if (StopDataExtraction)
            {
                return;
            }
            ProcessRemainingLeftSideJoins(unProcessedData);
            ProcessRemainingRightSideJoins(unProcessedData);
            if (StopDataExtraction)
            {
                return;
            }
            CheckforFailureWhileDumpingData();
        }

        /// <summary>
        /// Worker threads cannot throw into this thread, so they set the engine's flag and message;
        /// this converts them into a SapExtractorException.
        /// </summary>
        private void CheckforFailureWhileDumpingData()
        {
            if (mobjSQLiteEngine.ErrorOccured)
            {
                throw new SapExtractorException(mobjSQLiteEngine.ErrorMessage);
            }
        }

        /// <summary>
        /// Collects tables with exactly one distinct join partner, for example T1 and T3 in joins
        /// T1-T2 and T2-T3, that are not yet processed and that ShouldGoForDataOfThisTable accepts.
        /// Each accepted table goes into both the given list and mlstSinglyProcessTables. Every
        /// candidate leaf costs a SAP count call in that check.
        /// </summary>
        private void CheckForLeafNodeandProcess(List<TableInfo> pSingleTableCollection)
        {
            string strTableName = string.Empty;
            foreach (TableInfo objTableInfo in mlstTableInfo)
            {
                strTableName = objTableInfo.TableName;

                if (!string.IsNullOrEmpty(objTableInfo.AliasTableName))
                {
                    strTableName = objTableInfo.AliasTableName;
                }

                IEnumerable<string> leftTableInnerJoinTables = (from e in mlstJoinInfo
                                                                where e.LeftTableName.Equals(strTableName)
                                                                select e.RightTableName).Distinct();
                IEnumerable<string> rightTableInnerJoinTables = (from e in mlstJoinInfo
                                                                 where e.RightTableName.Equals(strTableName)
                                                                 select e.LeftTableName).Distinct();


                int intTableOnLeftSide = Enumerable.Count(leftTableInnerJoinTables);
                int intTableOnRightSide = Enumerable.Count(rightTableInnerJoinTables);

                // Exactly one partner in total, counted from either side.
                if ((intTableOnLeftSide == 0 && intTableOnRightSide == 1) || (intTableOnLeftSide == 1 && intTableOnRightSide == 0))
                {
                    if (!objTableInfo.IsTableProcessed && ShouldGoForDataOfThisTable(objTableInfo))
                    {
                        mlstSinglyProcessTables.Add(objTableInfo.TableName);
                        pSingleTableCollection.Add(objTableInfo);
                    }
                }
            }
        }

        /// <summary>
        /// Reads one table synchronously, restricted either by its own criteria or by IN lists from
        /// partners already stored. Without own criteria, each join field towards a stored partner
        /// gets the values common to all those partner columns, taken from SQLite and written as
        /// "field IN ('v1','v2')". With own criteria, only those are ANDed and no join flags are
        /// set, so its joins are trimmed later by DELETE statements. All writer threads are joined
        /// before returning.
        /// </summary>
        private void CreateQueryForMultiLinkedTable(TableInfo pobjTableInfo, IEnumerable<TableJoinInfo> pobjRightJoinsInfo, IEnumerable<TableJoinInfo> pobjLeftJoinsInfo)
        {
            log.Debug("Query for multi linked table is being created and will be sent to SAP for extraction purpose");

            string strQueryString = string.Empty;

            string strTableName = string.Empty;
            strTableName = pobjTableInfo.TableName;

            if (!string.IsNullOrEmpty(pobjTableInfo.AliasTableName))
            {
                strTableName = pobjTableInfo.AliasTableName;
            }

            // Clauses are matched on the alias or table name.
            List<WhereClauseInfo> objWCInfo = (from e in mlstWhereClauseInfo
                                               where e.TableName.Equals(strTableName)
                                               select e).ToList();

            if (Enumerable.Count(objWCInfo) == 0)
            {

                StringCollection strcolWhereFields = new StringCollection();
                // Join fields towards stored partners: left field names from joins where this
                // table is the left side, then right field names from the other joins that are not
                // already listed.
                strcolWhereFields.AddRange((from e in pobjRightJoinsInfo where mlstSinglyProcessTables.Contains(e.RightTableName) select e.LeftFieldName).Distinct().ToArray());
                strcolWhereFields.AddRange((from e in pobjLeftJoinsInfo
                                            where mlstSinglyProcessTables.Contains(e.LeftTableName) && !strcolWhereFields.Contains(e.RightFieldName)
                                            select e.RightFieldName).Distinct().ToArray());

                foreach ( string strFieldName in strcolWhereFields )
                {
                    // The joins that feed this field's IN list from either side.
                    IEnumerable<TableJoinInfo> LSinglyProcessedLinkedTable = from e in pobjRightJoinsInfo
                                                                   where (e.LeftFieldName.Equals(strFieldName) && mlstSinglyProcessTables.Contains(e.RightTableName))
                                                                   select e;

                    IEnumerable<TableJoinInfo> RSinglyProcessedLinkedTable = from e in pobjLeftJoinsInfo
                                                                   where (e.RightFieldName.Equals(strFieldName) && mlstSinglyProcessTables.Contains(e.LeftTableName))
                                                                   select e;

                    string strPreviousFieldqueryString = string.Empty;

                    int intLPrevTabCount = 0;
                    int intRPrevTabCount = 0;

                    foreach (TableJoinInfo objInfo in LSinglyProcessedLinkedTable)
                    {
                        intLPrevTabCount++;
                        // Each stored partner adds "SELECT [field] FROM [table]", a new line and
                        // "INTERSECT\n"; the join side used is flagged as processed.
                        strPreviousFieldqueryString = strPreviousFieldqueryString + "SELECT [" + objInfo.RightFieldName + "] FROM [" + objInfo.RightTableName + "]" + Environment.NewLine + "INTERSECT\n";
                        objInfo.IsRightSideProcessed = true;
                    }

                    foreach (TableJoinInfo objInfo in RSinglyProcessedLinkedTable)
                    {
                        intRPrevTabCount++;
                        strPreviousFieldqueryString = strPreviousFieldqueryString + "SELECT [" + objInfo.LeftFieldName + "] FROM [" + objInfo.LeftTableName + "]" + Environment.NewLine + "INTERSECT\n";
                        objInfo.IsLeftSideProcessed = true;
                    }

                    if (!string.IsNullOrEmpty(strPreviousFieldqueryString) && strPreviousFieldqueryString.EndsWith("INTERSECT\n"))
                    {
                        // Cutting 10 characters removes the final "INTERSECT\n" (nine letters plus
                        // the line feed) and keeps the preceding new line.
                        strPreviousFieldqueryString = strPreviousFieldqueryString.Substring(0, strPreviousFieldqueryString.Length - 10);

                        // With a single partner there is no INTERSECT to remove duplicates, so
                        // DISTINCT is added: "SELECT DISTINCT [F] FROM [T1]".
                        if ((intRPrevTabCount + intLPrevTabCount) == 1)
                        {
                            strPreviousFieldqueryString = strPreviousFieldqueryString.Remove(0, "SELECT".Length);
                            strPreviousFieldqueryString = "SELECT DISTINCT" + strPreviousFieldqueryString;
                        }
                    }


                    DataTable objInTabColl = null;

                    // If the SQLite query throws, this field gets no IN condition and the table is
                    // read without it.
                    try
                    {
                        objInTabColl = mobjSQLiteEngine.GetQueryResult(strPreviousFieldqueryString);
                        // Values are quoted with single quotes doubled, so O'K becomes 'O''K'.
                        if (objInTabColl != null && objInTabColl.Rows.Count > 0 && objInTabColl.Columns.Count == 1)
                        {
                            string strTempStr = string.Empty;
                            foreach (DataRow objrow in objInTabColl.Rows)
                            {
                                strTempStr = strTempStr + "'" + objrow[0].ToString().Replace("'", "''") + "',";
                            }

                            if (strTempStr.Length > 0)
                            {
                                // Example: values A and B for field F give "F IN ('A','B') AND ",
                                // appended to the criteria built so far.
                                strTempStr = strFieldName + " IN (" + strTempStr.Substring(0, strTempStr.Length - 1) + ") AND ";
                                strQueryString = strQueryString + strTempStr;
                            }
                        }
                    }
                    catch
                    {

                    }
                    finally
                    {
                        if (objInTabColl != null)
                        {
                            objInTabColl.Clear();
                            objInTabColl.Dispose();
                        }
                    }
                }
            }
            else
            {
                // Own criteria are ANDed as they stand.
                if (objWCInfo.Count > 0)
                {
                    foreach (WhereClauseInfo obj in objWCInfo)
                    {
                        strQueryString = strQueryString + obj.FieldWhereClause + " AND ";
                    }
                }
            }

            if (!string.IsNullOrEmpty(strQueryString))
            {
                // Dropping the last character and then " AND" turns "F1 = 1 AND F2 = 2 AND " into
                // "F1 = 1 AND F2 = 2".
                strQueryString = strQueryString.Substring(0, strQueryString.Length - 1);
                if (strQueryString.EndsWith(" AND"))
                {
                    strQueryString = strQueryString.Substring(0, strQueryString.Length - 4);
                }

                strQueryString = SetCriteriaForSapVersion(strQueryString);
            }

            StringCollection pobjStringCollection = GetOutputFields(pobjTableInfo);
            // A direct call, so its finally block also increments the shared counter.
            DumpDataFromSAPToDB(pobjStringCollection, strQueryString, pobjTableInfo);
            // Joins every writer thread started for this table before the field collection is
            // cleared below.
            for (int i = 0; i < threadCollection.Count;)
            {
                threadCollection[i].Join();
                threadCollection.RemoveAt(i);
            }
            // The field collection is also held by the writer threads. It is cleared only
            // after all of them have been joined.
            pobjStringCollection.Clear();

            log.Debug("Query for multi linked table has been created and be sent to SAP for extraction purpose");
        }

        /// <summary>
        /// Maps each table, by alias or name, to its join fields: first the right field names of
        /// joins where it is on the right, then left field names of joins where it is on the left
        /// that are not already listed. Two tables with the same key make Dictionary.Add throw
        /// ArgumentException.
        /// </summary>
        private Dictionary<string, StringCollection> GetJoinedFieldsOfTableInfo()
        {
            log.Debug("Join participating fields are being checked");
            Dictionary<string, StringCollection> objReturnDict = new Dictionary<string, StringCollection>();
            StringCollection objStringColl = null;
            string strTableName = string.Empty;

            foreach (TableInfo objTableInfo in mlstTableInfo)
            {
                strTableName = objTableInfo.TableName;
                if (!string.IsNullOrEmpty(objTableInfo.AliasTableName))
                {
                    strTableName = objTableInfo.AliasTableName;
                }

                objStringColl = new StringCollection();
                objStringColl.AddRange((from e in mlstJoinInfo where e.RightTableName.Equals(strTableName) select e.RightFieldName).Distinct().ToArray());
                objStringColl.AddRange((from e in mlstJoinInfo where e.LeftTableName.Equals(strTableName) && !objStringColl.Contains(e.LeftFieldName) select e.LeftFieldName).Distinct().ToArray());
                objReturnDict.Add(GetTableNameString(objTableInfo), objStringColl);
            }

            log.Debug("Join participating fields have been checked");

            return objReturnDict;
        }

        /// <summary>
        /// True when the field's actual table and name match either side of any join; called while
        /// joins still carry real table names.
        /// </summary>
        private bool IsFieldParticipatingInJoins(FieldDetail pobjfielddetail)
        {
            return (from e in mlstJoinInfo
                    where (e.LeftTableName.Equals(pobjfielddetail.TableActualName) && e.LeftFieldName.Equals(pobjfielddetail.FieldName) || (e.RightTableName.Equals(pobjfielddetail.TableActualName) && e.RightFieldName.Equals(pobjfielddetail.FieldName)))
                    select e).Count() > 0;
        }

        /// <summary>
        /// Returns a comma-separated list of every output, join or selection field wider than 512,
        /// or an empty string when none is. Join and selection entries are written with AppendLine,
        /// so a line break follows each before its ", ". The last two characters remove the
        /// trailing ", ", as in "T1.F1, T2.F9".
        /// </summary>
        private string IsFieldSizeLimitCrossed()
        {

            log.Debug("Field size limit is being checked");
            StringBuilder strBuilderFieldName = new StringBuilder();
            IEnumerable<OutputFieldInfo> objOPFieldSizeCrossFields = from e in mlstOutputFieldInfo where e.FieldSize > 512 select e;
            IEnumerable<TableJoinInfo> objTableInfoColl = from e in mlstJoinInfo where e.LeftFieldSize > 512 || e.RightFieldSize > 512 select e;
            IEnumerable<SelectionOnlyFieldInfo> objSelOnAlyFieldSizeCrossFields = from e in mlstSelOnlyFieldInfo where e.FieldSize > 512 select e;

            if ((Enumerable.Count(objOPFieldSizeCrossFields)) > 0 || (Enumerable.Count(objTableInfoColl)) > 0 || (Enumerable.Count(objSelOnAlyFieldSizeCrossFields)) > 0)
            {
                if (Enumerable.Count(objOPFieldSizeCrossFields) > 0)
                {
                    foreach (OutputFieldInfo objinfo in objOPFieldSizeCrossFields)
                    {
                        strBuilderFieldName.Append(objinfo.FullyQualifiedFieldName);
                        strBuilderFieldName.Append(", ");
                    }
                }

                if (Enumerable.Count(objTableInfoColl) > 0)
                {
                    foreach (TableJoinInfo objTabColl in objTableInfoColl)
                    {
                        if (!string.IsNullOrEmpty(objTabColl.LeftFieldName))
                        {
                            strBuilderFieldName.AppendLine(objTabColl.FullyQualifiedLeftFieldName);
                            strBuilderFieldName.Append(", ");
                        }

                        if (!string.IsNullOrEmpty(objTabColl.RightFieldName))
                        {
                            strBuilderFieldName.AppendLine(objTabColl.FullyQualifiedRightFieldName);
                            strBuilderFieldName.Append(", ");
                        }
                    }
                }

                if (Enumerable.Count(objSelOnAlyFieldSizeCrossFields) > 0)
                {
                    foreach (SelectionOnlyFieldInfo objTabColl in objSelOnAlyFieldSizeCrossFields)
                    {
                        strBuilderFieldName.AppendLine(objTabColl.TableName + "." + objTabColl.FieldName);
                        strBuilderFieldName.Append(", ");
                    }
                }

                strBuilderFieldName = strBuilderFieldName.Remove(strBuilderFieldName.Length - 2, 2);
            }

            log.Debug("Field size limit has been checked");
            return strBuilderFieldName.ToString();
        }

        /// <summary>
        /// Sums each field's size plus one separator character and reports whether the total
        /// exceeds 512; the sum is returned through the out parameter. Example: sizes 100, 200 and
        /// 209 give 101 + 201 + 210 = 512, not exceeded; one more field of any size passes it.
        /// </summary>
        private bool IsLimitExceeded(StringCollection pstrcolTableFields, TableInfo pobjTableInfo, out int intSumOfFields)
        {
            int intSum = 0;
            string strTableName = pobjTableInfo.TableName;
            if (!string.IsNullOrEmpty(pobjTableInfo.AliasTableName))
            {
                strTableName = pobjTableInfo.AliasTableName;
            }
            foreach (string fieldName in pstrcolTableFields)
            {
                // GetFieldSize throws when a field is not found in any list.
                intSum = intSum + GetFieldSize(strTableName, fieldName) + 1;
            }

            intSumOfFields = intSum;

            if (intSumOfFields <= 512)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Finds a field's size, ignoring case, in this order: output fields, left sides of the
        /// current joins, left sides of mlstLeftJoin, right sides of the current joins, right sides
        /// of mlstLeftJoin, selection-only fields. Output matches are summed, so a field listed
        /// twice as output counts twice.
        /// </summary>
        private int GetFieldSize(string pstrTableName, string pstrFieldName)
        {
            IEnumerable<OutputFieldInfo> objOPDetails = from e in mlstOutputFieldInfo
                                                        where e.TableName.Equals(pstrTableName, StringComparison.InvariantCultureIgnoreCase)
                                                            && e.FieldName.Equals(pstrFieldName, StringComparison.InvariantCultureIgnoreCase)
                                                        select e;

            if (Enumerable.Count(objOPDetails) > 0)
            {
                return Enumerable.Sum(objOPDetails, x => x.FieldSize);
            }

            List<TableJoinInfo> objListJoinWIthLeftFields = (from e in mlstJoinInfo
                                                             where e.LeftTableName.Equals(pstrTableName, StringComparison.InvariantCultureIgnoreCase)
                                                             && e.LeftFieldName.Equals(pstrFieldName, StringComparison.InvariantCultureIgnoreCase)
                                                             select e).ToList<TableJoinInfo>();

            if (Enumerable.Count(objListJoinWIthLeftFields) > 0)
            {
                return objListJoinWIthLeftFields[0].LeftFieldSize;
            }

            // mlstLeftJoin is consulted too because mlstJoinInfo may hold only the inner joins
            // during ExtractLeftRightSide.
            objListJoinWIthLeftFields = (from e in mlstLeftJoin
                                         where e.LeftTableName.Equals(pstrTableName, StringComparison.InvariantCultureIgnoreCase)
                                             && e.LeftFieldName.Equals(pstrFieldName, StringComparison.InvariantCultureIgnoreCase)
                                         select e).ToList<TableJoinInfo>();

            if (Enumerable.Count(objListJoinWIthLeftFields) > 0)
            {
                return objListJoinWIthLeftFields[0].LeftFieldSize;
            }

            List<TableJoinInfo> objListJoinWIthRightFields = (from e in mlstJoinInfo
                                                              where e.RightTableName.Equals(pstrTableName, StringComparison.InvariantCultureIgnoreCase)
                                                            && e.RightFieldName.Equals(pstrFieldName, StringComparison.InvariantCultureIgnoreCase)
                                                              select e).ToList<TableJoinInfo>();

            if (Enumerable.Count(objListJoinWIthRightFields) > 0)
            {
                return objListJoinWIthRightFields[0].RightFieldSize;
            }

            objListJoinWIthRightFields = (from e in mlstLeftJoin
                                          where e.RightTableName.Equals(pstrTableName, StringComparison.InvariantCultureIgnoreCase)
                                                         && e.RightFieldName.Equals(pstrFieldName, StringComparison.InvariantCultureIgnoreCase)
                                          select e).ToList<TableJoinInfo>();

            if (Enumerable.Count(objListJoinWIthRightFields) > 0)
            {
                return objListJoinWIthRightFields[0].RightFieldSize;
            }

            List<SelectionOnlyFieldInfo> objTempField = (from e in mlstSelOnlyFieldInfo
                                                         where e.TableName.Equals(pstrTableName, StringComparison.InvariantCultureIgnoreCase)
                                                         && e.FieldName.Equals(pstrFieldName, StringComparison.InvariantCultureIgnoreCase)
                                                         select e).ToList<SelectionOnlyFieldInfo>();

            if (Enumerable.Count(objTempField) > 0)
            {
                return objTempField[0].FieldSize;
            }

            // No list holds the field.
            throw new Exception("Field not found for Size");
        }

        /// <summary>
        /// For each join, deletes rows of the left table whose left field value does not appear in
        /// the right table's right field, then flags the right side as processed. Example: left T1
        /// with F = 1, 2, 3 and right T2 with F = 2, 3 leaves 2 and 3 in T1.
        /// </summary>
        private void ProcessRemainingRightSideJoins(IEnumerable<TableJoinInfo> rightsideunprocessedjoins)
        {
            string rightTableName = string.Empty;
            string leftTableName = string.Empty;

            foreach (TableJoinInfo remainingjoin in rightsideunprocessedjoins)
            {
                rightTableName = remainingjoin.RightTableName;

                if (!string.IsNullOrEmpty(remainingjoin.RightTableAliasName))
                {
                    rightTableName = remainingjoin.RightTableAliasName;
                }

                leftTableName = remainingjoin.LeftTableName;

                if (!string.IsNullOrEmpty(remainingjoin.LeftTableAliasName))
                {
                    leftTableName = remainingjoin.LeftTableAliasName;
                }

                log.Debug("DELETE FROM [" + leftTableName + "]" +
                            "WHERE [" + remainingjoin.LeftFieldName + "] NOT IN " +
                            "( SELECT DISTINCT [" + remainingjoin.RightFieldName + "] FROM [" + rightTableName + "])");
                // If the subquery column holds a NULL, NOT IN is never true in SQLite, so no rows
                // are deleted.
                mobjSQLiteEngine.DeleteRecords("DELETE FROM [" + leftTableName + "] " +
                            "WHERE [" + remainingjoin.LeftFieldName + "] NOT IN " +
                            "( SELECT DISTINCT [" + remainingjoin.RightFieldName + "] FROM [" + rightTableName + "])");
                remainingjoin.IsRightSideProcessed = true;
            }
        }

        /// <summary>
        /// Mirror of ProcessRemainingRightSideJoins: deletes rows of the right table whose right
        /// field value is missing from the left table's left field, then flags the left side as
        /// processed.
        /// </summary>
        private void ProcessRemainingLeftSideJoins(IEnumerable<TableJoinInfo> leftsideunprocessedjoins)
        {
            string rightTableName = string.Empty;
            string leftTableName = string.Empty;

            foreach (TableJoinInfo remainingjoin in leftsideunprocessedjoins)
            {
                leftTableName = remainingjoin.LeftTableName;

                if (!string.IsNullOrEmpty(remainingjoin.LeftTableAliasName))
                {
                    leftTableName = remainingjoin.LeftTableAliasName;
                }

                rightTableName = remainingjoin.RightTableName;

                if (!string.IsNullOrEmpty(remainingjoin.RightTableAliasName))
                {
                    rightTableName = remainingjoin.RightTableAliasName;
                }

                log.Debug("DELETE FROM [" + rightTableName + "] " +
                            "WHERE [" + remainingjoin.RightFieldName + "] NOT IN " +
                            "( SELECT DISTINCT [" + remainingjoin.LeftFieldName + "] FROM [" + leftTableName + "])");
                // The same NULL rule applies to the subquery column here.
                mobjSQLiteEngine.DeleteRecords("DELETE FROM [" + rightTableName + "] " +
                            "WHERE [" + remainingjoin.RightFieldName + "] NOT IN " +
                            "( SELECT DISTINCT [" + remainingjoin.LeftFieldName + "] FROM [" + leftTableName + "])");
                remainingjoin.IsLeftSideProcessed = true;
            }

            log.Debug("Entered into ProcessRemainingLeftSideJoins : Success");
        }

        /// <summary>
        /// Reads one SAP table in row batches on its own connection and hands each batch to a new
        /// SQLite writer thread. When the fields are wider than 512 in total, each batch is read as
        /// several column slices gathered in a DataSet; otherwise each batch is one read. The first
        /// batch creates the table and later ones append; a batch shorter than the batch size ends
        /// the loop. A failing first read is retried without the where clause, and the clause is
        /// then applied in SQLite with a DELETE.
        /// </summary>
        private void DumpDataFromSAPToDB(StringCollection pobjStringCollection, string pstrWhereClauseString, TableInfo pobjTableInfo)
        {
            ERPConnect.R3Connection connection = null;
            try
            {
                if (!mobjSQLiteEngine.ErrorOccured)
                {
                    // Set on the shared connector before its connection string is copied; each
                    // dump call opens its own R3Connection because several may run at once.
                    MobjSapConnector.SapConnectionObj.MultithreadingEnvironment = true;
                    MobjSapConnector.SapConnectionObj.CacheMetadata = false;
                    connection = new ERPConnect.R3Connection(MobjSapConnector.SapConnectionObj.ConnectionString);
                    connection.Open();
                    int intLimit = 0;
                    string strTableName = pobjTableInfo.TableName;

                    if (!string.IsNullOrEmpty(pobjTableInfo.AliasTableName))
                    {
                        strTableName = pobjTableInfo.AliasTableName;
                    }

                    // Fills intLimit with the total width of the requested fields plus separators.
                    if (IsLimitExceeded(pobjStringCollection, pobjTableInfo, out intLimit))
                    {
                        ReadTable objReadTable = GetReadTableObj(connection);

                        bool blnContinueExec = true;
                        int rowSkipped = 0;
                        //instead of intLimit use constant..because if intlimit comes out to be very big for say number like 1023 then table would have only two columns..obiously a read table call would occur with whole lot of data..would result in unexpected exception..
                        int intBatchSize = SapDataExtractor.CalculateApplicationMaxChunkValue(512 * 2, menumModuleName, MobjSapConnector.SapConnectionObj.IsUnicode);

                        //split column first when number of field is greater than 1023..

                        while (blnContinueExec) // condition blnContinue
                        {
                            // Checked once per batch; the finally block still closes the
                            // connection and increments the counter.
                            if (StopDataExtraction)
                            {
                                connection.Close();
                                return;
                            }

                            //alright statement may return 0 or may return atleast 1 or mre records..
                            //if statement return greter than 0 records then blncontinue = true else blncontinue = false;

                            int iter = 0, intSum = 0;
                            int noOfDataRow = 0;
                            int intCounter = 0;

                            // A new DataSet per batch gathers that batch's column slices.
                            DataSet objSet = new DataSet(pobjTableInfo.TableName);
                            DataTable objDatatable = null;

                            objReadTable.WhereClause = pstrWhereClauseString;
                            objReadTable.TableName = pobjTableInfo.TableName;

                            // Slicing example with sizes 300, 150 and 200: 301 and 452 stay within
                            // 512, 653 does not, so slice one reads F1 and F2 and slice two reads
                            // F3. Every slice of a batch uses the same RowSkip and RowCount.
                            while (iter != pobjStringCollection.Count)
                            {
                                intSum = 0;
                                objReadTable.Fields.Clear();
                                objReadTable.RowCount = intBatchSize;
                                objReadTable.RowSkip = rowSkipped;

                                for (; iter < pobjStringCollection.Count; iter++)
                                {
                                    intSum = intSum + GetFieldSize(strTableName, pobjStringCollection[iter]);
                                    intSum = intSum + 1; // for column seperating character
                                    if (intSum <= 512)
                                    {
                                        objReadTable.AddField(pobjStringCollection[iter]);
                                    }
                                    else
                                    {
                                        // The field that overflowed is taken back out and becomes
                                        // the first of the next slice.
                                        intSum = intSum - GetFieldSize(strTableName, pobjStringCollection[iter]);
                                        intSum = intSum - 1;
                                        break;
                                    }
                                }

                                try
                                {
                                    if (StopDataExtraction)
                                    {
                                        connection.Close();
                                        return;
                                    }

                                    Thread.Sleep(1);
                                    objReadTable.Run();
                                    objDatatable = objReadTable.Result;
                                    SetColumnLengthIntable(objDatatable, strTableName);
                                    // Slices are named Table0, Table1, and so on, within the
                                    // batch.
                                    objDatatable.TableName = "Table" + intCounter.ToString();
                                    objSet.Tables.Add(objDatatable);
                                }
                                catch (Exception readEx)
                                {
                                    // An SAP error naming an invalid, unavailable or empty table
                                    // becomes a SapExtractorException; any other error falls
                                    // through to the retry logic.
                                    if (readEx is ERPConnect.ERPException)
                                    {
                                        ThrowValidException(objReadTable.TableName, readEx);
                                    }

                                    //Rare scenario: but possible because of number of data row which exisst long...4001
                                    if (intCounter == 0) //scenario where in we are deailing with the first column
                                    {
                                        // Retry after the first slice of a batch failed:
                                        // reconnect, add this table's selection-only fields so the
                                        // where clause can be tested later in SQLite, and read the
                                        // rest without any where clause.
                                        connection.Close();
                                        connection.Open();

                                        if (Enumerable.Count(mlstSelOnlyFieldInfo) > 0)
                                        {
                                            pobjStringCollection.AddRange((from e in mlstSelOnlyFieldInfo where e.TableName.Equals(strTableName) && !pobjStringCollection.Contains(e.FieldName) select e.FieldName).Distinct().ToArray());
                                        }

                                        objReadTable = GetReadTableObj(connection);

                                        while (blnContinueExec)
                                        {
                                            //reset those variable...
                                            iter = 0;
                                            intSum = 0;
                                            noOfDataRow = 0;
                                            objSet = new DataSet(pobjTableInfo.TableName);
                                            objDatatable = null;

                                            // The SAP read runs unrestricted; the DELETE after the
                                            // loop applies the criteria to the stored rows.
                                            objReadTable.WhereClause = string.Empty;
                                            objReadTable.TableName = pobjTableInfo.TableName;

                                            while (iter != pobjStringCollection.Count)
                                            {
                                                intSum = 0;
                                                objReadTable.Fields.Clear();
                                                objReadTable.RowCount = intBatchSize;
                                                objReadTable.RowSkip = rowSkipped;

                                                for (; iter < pobjStringCollection.Count; iter++)
                                                {
                                                    intSum = intSum + GetFieldSize(strTableName, pobjStringCollection[iter]);
                                                    intSum = intSum + 1; // for column seperating character
                                                    if (intSum <= 512)
                                                    {
                                                        objReadTable.AddField(pobjStringCollection[iter]);
                                                    }
                                                    else
                                                    {
                                                        intSum = intSum - GetFieldSize(strTableName, pobjStringCollection[iter]);
                                                        intSum = intSum - 1;
                                                        break;
                                                    }
                                                }

                                                try
                                                {
                                                    if (StopDataExtraction)
                                                    {
                                                        connection.Close();
                                                        return;
                                                    }

                                                    Thread.Sleep(1);
                                                    objReadTable.Run();
                                                    objDatatable = objReadTable.Result;
                                                    SetColumnLengthIntable(objDatatable, strTableName);
                                                    objDatatable.TableName = "Table" + intCounter.ToString();
                                                    objSet.Tables.Add(objDatatable);
                                                }
                                                catch
                                                {
                                                    mobjSQLiteEngine.DisposeConnection();
                                                    throw;
                                                }

                                                intCounter++;
                                            }

                                            // The row count of the last slice read decides the
                                            // storing step and whether to continue.
                                            noOfDataRow = objDatatable.Rows.Count;

                                            // The first chunk (rowSkip 0) is stored with table
                                            // creation, and every later chunk is appended. This
                                            // also holds on this retry path.
                                            if (rowSkipped == 0)
                                            {
                                                SqliteThreadOperation strthreadOperation = new SqliteThreadOperation();
                                                strthreadOperation.MethodCalled = MethodTobeCalled.FillDBWithTableCreationParamCountFive;
                                                strthreadOperation.NoofRecords = noOfDataRow;
                                                strthreadOperation.FieldCollection = pobjStringCollection;
                                                strthreadOperation.TableName = strTableName;
                                                strthreadOperation.DataTableCollection = objSet;
                                                SqliteThreadOperation queryResultInfo = strthreadOperation;
                                                Thread pthread = new Thread(new ParameterizedThreadStart(DoOperationonSQLite));
                                                pthread.Start(queryResultInfo);
                                                lock (threadCollection) { threadCollection.Add(pthread); }

                                                // A short batch is the last: with a batch size of
                                                // 5000, 5000 rows continue with RowSkip 5000, while
                                                // 1234 rows stop the loop.
                                                if (noOfDataRow < intBatchSize)
                                                {
                                                    blnContinueExec = false;
                                                }
                                            }
                                            else if (noOfDataRow > 0)
                                            {
                                                SqliteThreadOperation strthreadOperation = new SqliteThreadOperation();
                                                strthreadOperation.MethodCalled = MethodTobeCalled.FillDBWithoutTableCreationParamCountFour;
                                                strthreadOperation.NoofRecords = noOfDataRow;
                                                strthreadOperation.FieldCollection = pobjStringCollection;
                                                strthreadOperation.TableName = strTableName;
                                                strthreadOperation.DataTableCollection = objSet;
                                                SqliteThreadOperation queryResultInfo = strthreadOperation;
                                                Thread pthread = new Thread(new ParameterizedThreadStart(DoOperationonSQLite));
                                                pthread.Start(queryResultInfo);
                                                lock (threadCollection) { threadCollection.Add(pthread); }

                                                if (noOfDataRow < intBatchSize)
                                                {
                                                    blnContinueExec = false;
                                                }
                                            }
                                            else
                                            {
                                                blnContinueExec = false;
                                            }

                                            // The next batch starts after the rows read so far.
                                            rowSkipped = rowSkipped + noOfDataRow;
                                        }

                                        // Once every chunk of this table is stored, the rows that do not
                                        // meet the where clause are deleted from it.
                                        if (!string.IsNullOrEmpty(pstrWhereClauseString))
                                        {
                                            // A snapshot under the lock lets other dump calls keep
                                            // adding threads while this one joins every writer it
                                            // can see, so the DELETE runs after this table's
                                            // inserts.
                                            Thread[] storingThreads;
                                            lock (threadCollection) { storingThreads = threadCollection.ToArray(); }
                                            foreach (Thread storingThread in storingThreads) { storingThread.Join(); }
                                            // Removes stored rows that fail the criteria: "F1 =
                                            // 'A'" gives "DELETE FROM [T1] WHERE NOT (F1 = 'A')",
                                            // with the table under its alias when set.
                                            mobjSQLiteEngine.CopyQueryResultInDB("DELETE FROM [" + GetTableNameString(pobjTableInfo) + "] WHERE NOT (" + pstrWhereClauseString + ")");
                                        }

                                        // The retry loop read every batch, so the outer loop must
                                        // not continue.
                                        return;
                                    }
                                    else
                                    {
                                        log.Debug("Exception is thrown");
                                        log.Error(readEx);
                                        // A failure on a later slice disposes SQLite and is
                                        // rethrown to the outer handler.
                                        mobjSQLiteEngine.DisposeConnection();
                                        throw;
                                    }
                                }

                                intCounter++;
                            }

                            // As in the retry path, the last slice's row count drives the storing
                            // step.
                            noOfDataRow = objDatatable.Rows.Count;

                            // The DataSet variants pass the field collection so the writer can
                            // rebuild full rows from the slices; the first batch also creates the
                            // table.
                            if (rowSkipped == 0)
                            {
                                SqliteThreadOperation strthreadOperation = new SqliteThreadOperation();
                                strthreadOperation.MethodCalled = MethodTobeCalled.FillDBWithTableCreationParamCountFive;
                                strthreadOperation.NoofRecords = noOfDataRow;
                                strthreadOperation.FieldCollection = pobjStringCollection;
                                strthreadOperation.TableName = strTableName;
                                strthreadOperation.DataTableCollection = objSet;
                                SqliteThreadOperation queryResultInfo = strthreadOperation;
                                Thread pthread = new Thread(new ParameterizedThreadStart(DoOperationonSQLite));
                                pthread.Start(queryResultInfo);
                                lock (threadCollection) { threadCollection.Add(pthread); }

                                if (noOfDataRow < intBatchSize)
                                {
                                    blnContinueExec = false;
                                }
                            }
                            else if (noOfDataRow > 0)
                            {
                                // Later non-empty batches append to the existing table; an empty
                                // batch ends the loop without storing anything.
                                SqliteThreadOperation strthreadOperation = new SqliteThreadOperation();
                                strthreadOperation.MethodCalled = MethodTobeCalled.FillDBWithoutTableCreationParamCountFour;
                                strthreadOperation.NoofRecords = noOfDataRow;
                                strthreadOperation.FieldCollection = pobjStringCollection;
                                strthreadOperation.TableName = strTableName;
                                strthreadOperation.DataTableCollection = objSet;
                                SqliteThreadOperation queryResultInfo = strthreadOperation;
                                Thread pthread = new Thread(new ParameterizedThreadStart(DoOperationonSQLite));
                                pthread.Start(queryResultInfo);
                                lock (threadCollection) { threadCollection.Add(pthread); }

                                if (noOfDataRow < intBatchSize)
                                {
                                    blnContinueExec = false;
                                }
                            }
                            else
                            {
                                blnContinueExec = false;
                            }

                            // Advances RowSkip by the rows just read.
                            rowSkipped = rowSkipped + noOfDataRow;
                        }
                    }
                    else
                    {
                        // Narrow case: all fields fit into one read per batch.
                        ReadTable objReadTable = GetReadTableObj(connection);
                        bool continueExec = true;
                        int rowSkip = 0;
                        // The batch size depends on the summed width of the requested fields.
                        int intBatchSize = SapDataExtractor.CalculateApplicationMaxChunkValue(intLimit, menumModuleName, connection.IsUnicode);
                        //if stats return count = 0 then dont hit if but statement return count = 0 then blncontinue = false;
                        while (continueExec)
                        {
                            DataTable objDataTable = null;
                            int noOfDataRow = 0;
                            objReadTable.Fields.Clear();
                            objReadTable.RowCount = intBatchSize;
                            objReadTable.RowSkip = rowSkip;
                            objReadTable.TableName = pobjTableInfo.TableName;
                            objReadTable.WhereClause = pstrWhereClauseString;

                            for (int p = 0; p < pobjStringCollection.Count; p++)
                            {
                                objReadTable.AddField(pobjStringCollection[p]);
                            }
                            try
                            {
                                if (StopDataExtraction)
                                {
                                    connection.Close();
                                    return;
                                }
                                System.Threading.Thread.Sleep(1);
                                objReadTable.Run();
                                objDataTable = objReadTable.Result;
                                SetColumnLengthIntable(objDataTable, strTableName);
                                // The DataTable is named by alias or table name, which
                                // FilterAuthorisationData compares with output field table names.
                                objDataTable.TableName = GetTableNameString(pobjTableInfo);
                                noOfDataRow = objDataTable.Rows.Count;

                                if (rowSkip == 0)
                                {
                                    SqliteThreadOperation strthreadOperation = new SqliteThreadOperation();
                                    // The single-table variants filter by authorization before
                                    // storing; the first batch also creates the table with the
                                    // given fields.
                                    strthreadOperation.MethodCalled = MethodTobeCalled.FillDBWithTableCreationParamCountTwo;
                                    strthreadOperation.SingelDataTable = objDataTable;
                                    strthreadOperation.FieldCollection = pobjStringCollection;
                                    // The real SAP table name: FilterAuthorisationData prefixes
                                    // each column with it and DoOperationonSQLite strips the same
                                    // length again, so F1 becomes T1.F1 and then F1.
                                    strthreadOperation.TableName = objReadTable.TableName;
                                    SqliteThreadOperation queryResultInfo = strthreadOperation;
                                    Thread pthread = new Thread(new ParameterizedThreadStart(DoOperationonSQLite));
                                    pthread.Start(queryResultInfo);
                                    lock (threadCollection)
                                    {
                                        threadCollection.Add(pthread);
                                    }

                                    if (noOfDataRow < intBatchSize)
                                    {
                                        continueExec = false;
                                    }
                                }
                                else if (noOfDataRow > 0)
                                {
                                    SqliteThreadOperation strthreadOperation = new SqliteThreadOperation();
                                    // Later batches append without the field collection.
                                    strthreadOperation.MethodCalled = MethodTobeCalled.FillDBWithoutTableCreationParamCountOne;
                                    strthreadOperation.SingelDataTable = objDataTable;
                                    strthreadOperation.TableName = objReadTable.TableName;
                                    SqliteThreadOperation queryResultInfo = strthreadOperation;
                                    Thread pthread = new Thread(new ParameterizedThreadStart(DoOperationonSQLite));
                                    pthread.Start(queryResultInfo);
                                    lock (threadCollection)
                                    {
                                        threadCollection.Add(pthread);
                                    }

                                    if (noOfDataRow < intBatchSize)
                                    {
                                        continueExec = false;
                                    }
                                }
                                else
                                {
                                    continueExec = false;
                                }

                                // The next batch starts after the rows read so far.
                                rowSkip = rowSkip + noOfDataRow;
                            }
                            catch (Exception readEx)
                            {
                                // Logged before deciding whether to retry or rethrow.
                                log.Error(readEx);
                                log.Debug("Exception is bypassed");
                                if (readEx is ERPConnect.ERPException)
                                {
                                    ThrowValidException(objReadTable.TableName, readEx);
                                }

                                // Only a failure on the first batch is retried; later failures
                                // dispose SQLite and rethrow below.
                                if (rowSkip == 0)
                                {
                                    if (Enumerable.Count(mlstSelOnlyFieldInfo) > 0)
                                    {
                                        pobjStringCollection.AddRange((from e in mlstSelOnlyFieldInfo where e.TableName.Equals(strTableName) && !pobjStringCollection.Contains(e.FieldName) select e.FieldName).Distinct().ToArray());
                                    }

                                    intLimit = 0;
                                    // Widths are summed again after the selection-only fields are
                                    // added: a total over 512 switches to sliced reads, otherwise
                                    // single reads continue, both without a where clause.
                                    if (IsLimitExceeded(pobjStringCollection, pobjTableInfo, out intLimit))
                                    {
                                        connection.Close();
                                        connection.Open();

                                        objReadTable = GetReadTableObj(connection);
                                        //instead of intLimit use constant..because if intlimit comes out to be very big for say number like 1023 then table would have only two columns..obiously a read table call would occur with whole lot of data..would result in unexpected exception..
                                        intBatchSize = SapDataExtractor.CalculateApplicationMaxChunkValue(512 * 2, menumModuleName, MobjSapConnector.SapConnectionObj.IsUnicode);

                                        //split column first when number of field is greater than 1023..
                                        while (continueExec)
                                        {
                                            //alright statement may return 0 or may return atleast 1 or mre records..
                                            //if statement return greter than 0 records then blncontinue = true else blncontinue = false;

                                            int iter = 0, intSum = 0;
                                            noOfDataRow = 0;
                                            int intCounter = 0;

                                            DataSet objSet = new DataSet(GetTableNameString(pobjTableInfo));
                                            DataTable objDatatable = null;
                                            // Unrestricted read; the DELETE after the retry
                                            // applies the criteria.
                                            objReadTable.WhereClause = string.Empty;
                                            objReadTable.TableName = pobjTableInfo.TableName;

                                            while (iter != pobjStringCollection.Count)
                                            {
                                                intSum = 0;
                                                objReadTable.Fields.Clear();
                                                objReadTable.RowCount = intBatchSize;
                                                objReadTable.RowSkip = rowSkip;

                                                for (; iter < pobjStringCollection.Count; iter++)
                                                {
                                                    intSum = intSum + GetFieldSize(strTableName, pobjStringCollection[iter]);
                                                    intSum = intSum + 1; // for column seperating character
                                                    if (intSum <= 512)
                                                    {
                                                        objReadTable.AddField(pobjStringCollection[iter]);
                                                    }
                                                    else
                                                    {
                                                        intSum = intSum - GetFieldSize(strTableName, pobjStringCollection[iter]);
                                                        intSum = intSum - 1;
                                                        break;
                                                    }
                                                }

                                                try
                                                {
                                                    if (StopDataExtraction)
                                                    {
                                                        connection.Close();
                                                        return;
                                                    }
                                                    Thread.Sleep(1);
                                                    objReadTable.Run();
                                                    objDatatable = objReadTable.Result;
                                                    SetColumnLengthIntable(objDatatable, strTableName);
                                                    objDatatable.TableName = "Table" + intCounter.ToString();
                                                    objSet.Tables.Add(objDatatable);
                                                }
                                                catch
                                                {
                                                    mobjSQLiteEngine.DisposeConnection();
                                                    throw;
                                                }

                                                intCounter++;
                                            }

                                            noOfDataRow = objDatatable.Rows.Count;


                                            if (rowSkip == 0)
                                            {
                                                SqliteThreadOperation strthreadOperation = new SqliteThreadOperation();
                                                strthreadOperation.MethodCalled = MethodTobeCalled.FillDBWithTableCreationParamCountFive;
                                                strthreadOperation.NoofRecords = noOfDataRow;
                                                strthreadOperation.FieldCollection = pobjStringCollection;
                                                strthreadOperation.TableName = strTableName;
                                                strthreadOperation.DataTableCollection = objSet;
                                                SqliteThreadOperation queryResultInfo = strthreadOperation;
                                                Thread pthread = new Thread(new ParameterizedThreadStart(DoOperationonSQLite));
                                                pthread.Start(queryResultInfo);
                                                lock (threadCollection) { threadCollection.Add(pthread); }

                                                if (noOfDataRow < intBatchSize)
                                                {
                                                    continueExec = false;
                                                }
                                            }
                                            else if (noOfDataRow > 0)
                                            {
                                                SqliteThreadOperation strthreadOperation = new SqliteThreadOperation();
                                                strthreadOperation.MethodCalled = MethodTobeCalled.FillDBWithoutTableCreationParamCountFour;
                                                strthreadOperation.NoofRecords = noOfDataRow;
                                                strthreadOperation.FieldCollection = pobjStringCollection;
                                                strthreadOperation.TableName = strTableName;
                                                strthreadOperation.DataTableCollection = objSet;
                                                SqliteThreadOperation queryResultInfo = strthreadOperation;
                                                Thread pthread = new Thread(new ParameterizedThreadStart(DoOperationonSQLite));
                                                pthread.Start(queryResultInfo);
                                                lock (threadCollection) { threadCollection.Add(pthread); }

                                                if (noOfDataRow < intBatchSize)
                                                {
                                                    continueExec = false;
                                                }
                                            }
                                            else
                                            {
                                                continueExec = false;
                                            }

                                            rowSkip = rowSkip + noOfDataRow;
                                        }
                                    }
                                    else
                                    {
                                        connection.Close();
                                        connection.Open();

                                        objReadTable = GetReadTableObj(connection);
                                        // Batch size recomputed from the new width.
                                        intBatchSize = SapDataExtractor.CalculateApplicationMaxChunkValue(intLimit, menumModuleName, connection.IsUnicode);

                                        //if stats return count = 0 then dont hit if but statement return count = 0 then blncontinue = false;
                                        while (continueExec)
                                        {
                                            objDataTable = null;
                                            noOfDataRow = 0;
                                            objReadTable.Fields.Clear();
                                            objReadTable.RowCount = intBatchSize;
                                            objReadTable.RowSkip = rowSkip;
                                            objReadTable.TableName = pobjTableInfo.TableName;
                                            // Unrestricted read, filtered afterwards in SQLite.
                                            objReadTable.WhereClause = string.Empty;

                                            for (int p = 0; p < pobjStringCollection.Count; p++)
                                            {
                                                objReadTable.AddField(pobjStringCollection[p]);
                                            }
                                            try
                                            {
                                                if (StopDataExtraction)
                                                {
                                                    connection.Close();
                                                    return;
                                                }
                                                System.Threading.Thread.Sleep(1);
                                                objReadTable.Run();
                                                objDataTable = objReadTable.Result;
                                                SetColumnLengthIntable(objDataTable, strTableName);
                                                objDataTable.TableName = GetTableNameString(pobjTableInfo);
                                                noOfDataRow = objDataTable.Rows.Count;

                                                if (rowSkip == 0)
                                                {
                                                    SqliteThreadOperation strthreadOperation = new SqliteThreadOperation();
                                                    strthreadOperation.MethodCalled = MethodTobeCalled.FillDBWithTableCreationParamCountTwo;
                                                    strthreadOperation.SingelDataTable = objDataTable;
                                                    strthreadOperation.FieldCollection = pobjStringCollection;
                                                    strthreadOperation.TableName = objReadTable.TableName;
                                                    SqliteThreadOperation queryResultInfo = strthreadOperation;
                                                    Thread pthread = new Thread(new ParameterizedThreadStart(DoOperationonSQLite));
                                                    pthread.Start(queryResultInfo);
                                                    lock (threadCollection) { threadCollection.Add(pthread); }

                                                    if (noOfDataRow < intBatchSize)
                                                    {
                                                        continueExec = false;
                                                    }
                                                }
                                                else if (noOfDataRow > 0)
                                                {
                                                    SqliteThreadOperation strthreadOperation = new SqliteThreadOperation();
                                                    strthreadOperation.MethodCalled = MethodTobeCalled.FillDBWithoutTableCreationParamCountOne;
                                                    strthreadOperation.SingelDataTable = objDataTable;
                                                    strthreadOperation.TableName = objReadTable.TableName;
                                                    SqliteThreadOperation queryResultInfo = strthreadOperation;
                                                    Thread pthread = new Thread(new ParameterizedThreadStart(DoOperationonSQLite));
                                                    pthread.Start(queryResultInfo);
                                                    lock (threadCollection) { threadCollection.Add(pthread); }

                                                    if (noOfDataRow < intBatchSize)
                                                    {
                                                        continueExec = false;
                                                    }
                                                }
                                                else
                                                {
                                                    continueExec = false;
                                                }

                                                rowSkip = rowSkip + noOfDataRow;
                                            }
                                            catch
                                            {
                                                mobjSQLiteEngine.DisposeConnection();
                                                throw;
                                            }
                                        }
                                    }

                                    // Once every chunk of this table is stored, the rows that do not
                                    // meet the where clause are deleted from it.
                                    if (!string.IsNullOrEmpty(pstrWhereClauseString))
                                    {
                                        // Same joining of writer threads as in the wide path, so
                                        // the DELETE follows every insert of this table.
                                        Thread[] storingThreads;
                                        lock (threadCollection) { storingThreads = threadCollection.ToArray(); }
                                        foreach (Thread storingThread in storingThreads) { storingThread.Join(); }
                                        mobjSQLiteEngine.CopyQueryResultInDB("DELETE FROM [" + GetTableNameString(pobjTableInfo) + "] WHERE NOT (" + pstrWhereClauseString + ")");
                                    }
                                }
                                else
                                {
                                    // Disposes SQLite and rethrows the original error.
                                    mobjSQLiteEngine.DisposeConnection();
                                    throw;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The flag and message are how callers on other threads learn of the failure; the
                // exception is still rethrown.
                log.Error(e.Message, e);
                mobjSQLiteEngine.ErrorOccured = true;
                mobjSQLiteEngine.ErrorMessage = e.Message;
                throw e;
            }
            finally
            {
                // Closes this read's own connection on every exit.
                if (connection != null)
                {
                    connection.Close();
                }

                // Incremented on every exit, including stops and failures, so every wait on the
                // counter can end; Interlocked because several dump calls finish concurrently.
                Interlocked.Increment(ref noOfSinglyTableObtained);
            }
        }

        /// <summary>
        /// Runs "DELETE FROM [table] WHERE clause" on a new writer thread and adds that thread to
        /// threadCollection; "F1 = 'A'" deletes the rows where F1 is 'A'.
        /// </summary>
        private void CreateThreadOperation(string pstrWhereClauseString, TableInfo pobjTableInfo)
        {
            log.Debug("Create thread operation is called");
            string deleteString = "DELETE FROM [" + GetTableNameString(pobjTableInfo) + "]" + " WHERE " + pstrWhereClauseString;
            log.Debug(string.Format("Delete sql statement = {0}", deleteString));
            SqliteThreadOperation objThreadOP = new SqliteThreadOperation();
            objThreadOP.QueryString = deleteString;
            objThreadOP.MethodCalled = MethodTobeCalled.CopyQueryResultInDB;
            Thread thread = new Thread(new ParameterizedThreadStart(DoOperationonSQLite));
            thread.Start(objThreadOP);
            // Added without taking the lock that DumpDataFromSAPToDB uses.
            threadCollection.Add(thread);
        }

        /// <summary>
        /// Expects an ERPException, since it casts without checking. Its three listed ABAP
        /// exceptions become a SapExtractorException with a formatted message naming the table and
        /// system; any other exception returns normally and the caller carries on with its own
        /// handling.
        /// </summary>
        private void ThrowValidException(string pstrTablename, Exception ex)
        {
            string temp = (ex as ERPConnect.ERPException).ABAPException;
            temp = temp.ToUpper();
            if (temp.Equals("TABLE_NOT_VALID", StringComparison.InvariantCultureIgnoreCase)
                || temp.Equals("TABLE_NOT_AVAILABLE", StringComparison.InvariantCultureIgnoreCase)
                || temp.Equals("TABLE_WITHOUT_DATA", StringComparison.InvariantCultureIgnoreCase))
            {
                log.Error(string.Format("Valid Exception is thrown = {0}", temp));
                throw new SapExtractorException(FormattedMessage(temp, pstrTablename, string.Empty, MobjSapConnector.SystemName));
            }
        }

        /// <summary>
        /// Decides whether a leaf table is cheap enough to read up front by estimating SAP read
        /// calls. Its criteria are ANDed; the matching rows are counted through a read of the first
        /// field when the criteria are longer than 72 characters, or else through
        /// CATT_GET_TABLE_ENTRIES. Calls = ceil(rows / rows per call) times the number of 1024-wide
        /// column splits. Example: 12000 rows at 5000 per call in one split needs 3 calls, accepted
        /// with factor 4 and rejected with factor 2. Any SAP error answers false.
        /// </summary>
        private bool ShouldGoForDataOfThisTable(TableInfo pobjTableInfo)
        {
            string strTableName = pobjTableInfo.TableName;


            if (!string.IsNullOrEmpty(pobjTableInfo.AliasTableName))
            {
                strTableName = pobjTableInfo.AliasTableName;
            }


            IEnumerable<WhereClauseInfo> whereInfo = from e in mlstWhereClauseInfo
                                                     where e.TableName.Equals(strTableName)
                                                     select e;

            string strQueryString = string.Empty;

            if (Enumerable.Count(whereInfo) > 0)
            {
                foreach (WhereClauseInfo info in whereInfo)
                {
                    strQueryString = strQueryString + info.FieldWhereClause + " AND ";
                }

                if (!string.IsNullOrEmpty(strQueryString))
                {
                    strQueryString = strQueryString.Substring(0, strQueryString.Length - 1);
                    if (strQueryString.EndsWith(" AND"))
                    {
                        strQueryString = strQueryString.Substring(0, strQueryString.Length - 4);
                    }
                }
            }


            StringCollection strcolNames = GetOutputFields(pobjTableInfo);

            // Past 72 characters after trimming, the count comes from a read of the first field,
            // and its result row count is used as the number of matching rows.
            if (strQueryString.Trim().Length > 72)
            {
                ERPConnect.Utils.ReadTable objReadTable = GetReadTableObj(MobjSapConnector.SapConnectionObj);
                objReadTable.RowCount = 0;
                objReadTable.TableName = pobjTableInfo.TableName;
                int noOfaffectedRow = 0;
                int remainingData = 0;
                int noOfDataPerCall = 0;
                int noOfSplit = 1;
                int tempsplit = 1;

                objReadTable.AddField(strcolNames[0]);
                objReadTable.WhereClause = strQueryString;
                try
                {
                    objReadTable.Run();
                    noOfaffectedRow = objReadTable.Result.Rows.Count;

                    // Fields wider than 512 in total are priced in 1024-wide splits: a width of
                    // 1500 gives ceil(1500 / 1024.0) = 2 splits.
                    if (IsLimitExceeded(strcolNames, pobjTableInfo, out remainingData))
                    {
                        noOfDataPerCall = SapDataExtractor.CalculateApplicationMaxChunkValue(1024, menumModuleName, MobjSapConnector.SapConnectionObj.IsUnicode);
                        noOfSplit = (int)System.Math.Ceiling(remainingData / 1024.0);
                    }
                    else
                    {
                        noOfDataPerCall = SapDataExtractor.CalculateApplicationMaxChunkValue(remainingData, menumModuleName, MobjSapConnector.SapConnectionObj.IsUnicode);
                    }

                    // The double cast keeps the division fractional before Ceiling: 12000 / 5000 =
                    // 2.4 rounds up to 3.
                    tempsplit = (int)System.Math.Ceiling((double)noOfaffectedRow / noOfDataPerCall);

                    // Accepted when the total call estimate does not exceed mintResultFactor.
                    if ((tempsplit * noOfSplit) <= mintResultFactor)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }

                }
                catch
                {
                    // Any failure while counting means the table is not read up front and is
                    // handled by the later stages.
                    return false;
                }
            }
            else
            {
                ProxyNonFM objReadTable = new ProxyNonFM(MobjSapConnector.SapConnectionObj, MobjSapConnector.SapConnectionObj.IsUnicode ? 2 : 1);
                int noOfaffectedRow = 0;
                int remainingData = 0;
                int noOfDataPerCall = 0;
                int noOfSplit = 1;
                int tempsplit = 1;
                try
                {
                    // Row count for the table under the given criteria, with an empty string
                    // meaning no criteria.
                    noOfaffectedRow = objReadTable.CATT_GET_TABLE_ENTRIES(pobjTableInfo.TableName, strQueryString);
                    if (IsLimitExceeded(strcolNames, pobjTableInfo, out remainingData))
                    {
                        noOfDataPerCall = SapDataExtractor.CalculateApplicationMaxChunkValue(1024, menumModuleName, MobjSapConnector.SapConnectionObj.IsUnicode);
                        noOfSplit = (int)System.Math.Ceiling(remainingData / 1024.0);
                    }
                    else
                    {
                        noOfDataPerCall = SapDataExtractor.CalculateApplicationMaxChunkValue(remainingData, menumModuleName, MobjSapConnector.SapConnectionObj.IsUnicode);
                    }

                    tempsplit = (int)System.Math.Ceiling((double)noOfaffectedRow / noOfDataPerCall);

                    if ((tempsplit * noOfSplit) <= mintResultFactor)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Builds the field list and the ANDed, padded criteria for one table, then starts
        /// DumpDataFromSAPToDB in the background and returns at once; callers learn of completion
        /// only through the shared counter.
        /// </summary>
        private void CreateQueryForSinglyLinkedTable(TableInfo pobjTableInfo)
        {
            StringCollection strcolNames = GetOutputFields(pobjTableInfo);
            string strTableName = string.Empty;

            strTableName = pobjTableInfo.TableName;

            if (!string.IsNullOrEmpty(pobjTableInfo.AliasTableName))
            {
                strTableName = pobjTableInfo.AliasTableName;
            }

            IEnumerable<WhereClauseInfo> whereInfo = from e in mlstWhereClauseInfo
                                                     where e.TableName.Equals(strTableName)
                                                     select e;

            string strWhereClause = string.Empty;

            if (Enumerable.Count(whereInfo) > 0)
            {
                foreach (WhereClauseInfo info in whereInfo)
                {
                    strWhereClause = strWhereClause + info.FieldWhereClause + " AND ";
                }

                if (!string.IsNullOrEmpty(strWhereClause))
                {
                    strWhereClause = strWhereClause.Substring(0, strWhereClause.Length - 1);
                    if (strWhereClause.EndsWith(" AND"))
                    {
                        strWhereClause = strWhereClause.Substring(0, strWhereClause.Length - 4);
                    }
                }

                strWhereClause = SetCriteriaForSapVersion(strWhereClause);
                log.Debug(string.Format("where clause criteria for table {0} = {1}", strTableName, strWhereClause));
            }

            DlgGetDataFromSAP objDGetData = new DlgGetDataFromSAP(DumpDataFromSAPToDB);
            // The asynchronous call runs on a thread-pool thread; its exceptions reach callers
            // only through the SQLite engine's error flag.
            objDGetData.BeginInvoke(strcolNames, strWhereClause, pobjTableInfo, null, null);
            log.Debug(string.Format("Call for single table {0} is sent", strTableName));
        }

        /// <summary>
        /// Lists the fields to read for a table, each once: its output fields, then left and right
        /// join fields, then any joined fields recorded in mdictTableJoinedFields. Lookups use the
        /// alias when one is set.
        /// </summary>
        private StringCollection GetOutputFields(TableInfo pobjTableInfo)
        {
            StringCollection objSCOutputFields = new StringCollection();

            string strTableName = pobjTableInfo.TableName;


            if (!string.IsNullOrEmpty(pobjTableInfo.AliasTableName))
            {
                strTableName = pobjTableInfo.AliasTableName;
            }

            objSCOutputFields.AddRange((from e in mlstOutputFieldInfo where e.TableName.Equals(strTableName) select e.FieldName).Distinct().ToArray());
            objSCOutputFields.AddRange((from e in mlstJoinInfo where e.LeftTableName.Equals(strTableName) && !objSCOutputFields.Contains(e.LeftFieldName) select e.LeftFieldName).Distinct().ToArray());
            objSCOutputFields.AddRange((from e in mlstJoinInfo where e.RightTableName.Equals(strTableName) && !objSCOutputFields.Contains(e.RightFieldName) select e.RightFieldName).Distinct().ToArray());

            StringCollection strCollection = new StringCollection();
            // TryGetValue replaces the new collection, so the loop walks the dictionary entry for
            // this table.
            mdictTableJoinedFields.TryGetValue(strTableName, out strCollection);
            for (int i = 0; i < strCollection.Count; i++)
            {
                if (!objSCOutputFields.Contains(strCollection[i]))
                {
                    objSCOutputFields.Add(strCollection[i]);
                }
            }

            return objSCOutputFields;
        }

        /// <summary>
        /// Entry point of every writer thread: dispatches on MethodCalled to the SQLiteEngine. The
        /// single-table variants first run the authorization filter, stop if that set the error
        /// flag, then strip the "table." prefix from the column names; the DataSet variants store
        /// directly with the field count.
        /// </summary>
        private void DoOperationonSQLite(object queryOperations)
        {
            SqliteThreadOperation pobjThreadOperation = queryOperations as SqliteThreadOperation;
            log.Debug(string.Format("Method called = {0}", (pobjThreadOperation.MethodCalled).ToString()));
            if (pobjThreadOperation != null)
            {
                switch (pobjThreadOperation.MethodCalled)
                {
                    case MethodTobeCalled.CopyQueryResultInDB:
                        mobjSQLiteEngine.CopyQueryResultInDB(pobjThreadOperation.QueryString);
                        break;

                    // Append variant; the filter sets the error flag rather than throwing, hence
                    // the check before storing.
                    case MethodTobeCalled.FillDBWithoutTableCreationParamCountOne:
                        FilterAuthorisationData(pobjThreadOperation.SingelDataTable, pobjThreadOperation.TableName, pobjThreadOperation.NoofRecords);
                        if (mobjSQLiteEngine.ErrorOccured)
                        {
                            break;
                        }
                        // Strips the "TableName." prefix FilterAuthorisationData added: for T1 the
                        // first 3 characters go, so T1.F1 becomes F1.
                        int intTableNameLength = pobjThreadOperation.TableName.Length + 1;
                        foreach (DataColumn col in pobjThreadOperation.SingelDataTable.Columns)
                        {
                            col.ColumnName = col.ColumnName.Substring(intTableNameLength);
                        }
                        mobjSQLiteEngine.FillDataBaseWithoutTableCreation(pobjThreadOperation.SingelDataTable);
                        break;

                    case MethodTobeCalled.FillDBWithTableCreationParamCountTwo:
                        FilterAuthorisationData(pobjThreadOperation.SingelDataTable, pobjThreadOperation.TableName, pobjThreadOperation.NoofRecords);
                        if (mobjSQLiteEngine.ErrorOccured)
                        {
                            break;
                        }
                        int tableNameLength = pobjThreadOperation.TableName.Length + 1;
                        foreach (DataColumn col in pobjThreadOperation.SingelDataTable.Columns)
                        {
                            col.ColumnName = col.ColumnName.Substring(tableNameLength);
                        }
                        mobjSQLiteEngine.FillDataBaseWithTableCreation(pobjThreadOperation.SingelDataTable, pobjThreadOperation.FieldCollection);
                        break;

                    // The sliced DataSet variants pass the field count so the engine can combine
                    // the slices into rows.
                    case MethodTobeCalled.FillDBWithoutTableCreationParamCountFour:
                        mobjSQLiteEngine.FillDataBaseWithoutTableCreation(pobjThreadOperation.DataTableCollection, pobjThreadOperation.TableName,
                            pobjThreadOperation.NoofRecords, pobjThreadOperation.FieldCollection.Count);
                        break;

                    case MethodTobeCalled.FillDBWithTableCreationParamCountFive:
                        mobjSQLiteEngine.FillDataBaseWithTableCreation(pobjThreadOperation.DataTableCollection, pobjThreadOperation.FieldCollection,
                            pobjThreadOperation.TableName, pobjThreadOperation.NoofRecords, pobjThreadOperation.FieldCollection.Count);
                        break;
                }

                // When requested, indexes the stored fields and drops the "<table>_TEMPORARY"
                // table.
                if (pobjThreadOperation.CreateIndexesandDeleteTempTable)
                {
                    mobjSQLiteEngine.CreateIndexes(pobjThreadOperation.FieldCollection, pobjThreadOperation.TableName);
                    mobjSQLiteEngine.DropTableQuery(pobjThreadOperation.TableName + "_TEMPORARY");
                }


            }
        }

        /// <summary>
        /// Runs the inherited authorization filter on one batch before it is stored. Columns get a
        /// "table." prefix, the table's output field names and ANDed criteria are gathered, and
        /// FilterResultByAuthValues receives the batch. The DataTable itself is passed, not a copy,
        /// so any rows that call removes are missing from the insert that follows. Failures set the
        /// SQLite error flag and return instead of throwing.
        /// </summary>
        private void FilterAuthorisationData(DataTable dataTable, string pstrTableName, int pintNoOfRecords)
        {
            log.Debug("Filter Authorisation is applied");
            log.Debug(string.Format("Table is null = {0}", dataTable == null ? "True" : "False"));
            log.Debug(string.Format("Table name is null = {0}", string.IsNullOrEmpty(pstrTableName).ToString()));
            QueryResultDetail objReturnValue = new QueryResultDetail(false);
            string strTempWhereClause = string.Empty;


            GetFieldsArrayList();
            ArrayList pobjarrayList = new ArrayList();

            try
            {
                if (dataTable != null && !string.IsNullOrEmpty(pstrTableName))
                {
                    log.Debug(string.Format("Table name is = {0}", pstrTableName));
                    log.Debug(string.Format("No. of columns in datatable = {0}", dataTable.Columns.Count.ToString()));
                    foreach (DataColumn dtCol in dataTable.Columns)
                    {
                        // Example: F1 of table T1 becomes T1.F1; DoOperationonSQLite removes the
                        // prefix afterwards.
                        dtCol.ColumnName = pstrTableName + "." + dtCol.ColumnName;
                    }
                    int count = 0;
                    // DataTable.TableName holds the alias-or-name set by DumpDataFromSAPToDB,
                    // compared with each output field's table name.
                    foreach (OutputFieldInfo fieldInfo in mlstOutputFieldInfo)
                    {
                        if (fieldInfo.TableName == dataTable.TableName)
                        {
                            count = count + 1;
                        }
                    }

                    string[] strColumns = new string[count];

                    int intCounter = 0;

                    foreach (OutputFieldInfo objOP in mlstOutputFieldInfo)
                    {
                        if (objOP.TableName == dataTable.TableName)
                        {
                            strColumns[intCounter] = objOP.FieldName;
                            intCounter++;
                        }
                    }

                    pobjarrayList.Add(strColumns);
                    objReturnValue.AstrFieldList = (string[])pobjarrayList[0];
                    DataTable filterTable = dataTable;
                    if (filterTable.Rows.Count > 0)
                    {
                        objReturnValue.AlQueryResult.Add(filterTable);
                    }

                    if (objReturnValue.AlQueryResult.Count > 0)
                    {
                        // Criteria are matched ignoring case and ANDed, with the trailing " AND"
                        // trimmed as elsewhere.
                        IEnumerable<WhereClauseInfo> whereInfo = mlstWhereClauseInfo.Where(e => e.TableName.Equals(dataTable.TableName, StringComparison.InvariantCultureIgnoreCase));
                        if (whereInfo != null && Enumerable.Count(whereInfo) > 0)
                        {
                            foreach (WhereClauseInfo info in whereInfo)
                            {
                                strTempWhereClause = strTempWhereClause + info.FieldWhereClause + " AND ";
                            }

                            if (!string.IsNullOrEmpty(strTempWhereClause))
                            {
                                strTempWhereClause = strTempWhereClause.Substring(0, strTempWhereClause.Length - 1);
                                if (strTempWhereClause.EndsWith(" AND"))
                                {
                                    strTempWhereClause = strTempWhereClause.Substring(0, strTempWhereClause.Length - 4);
                                }
                            }
                        }

                        // A TableInfo with no alias, so GetOutputFields looks fields up under this
                        // name.
                        TableInfo temptableInfo = new TableInfo(dataTable.TableName);

                        string[] aa = GetOutputFields(temptableInfo).Cast<string>().ToArray();
                        FilterResultByAuthValues(objReturnValue.AlQueryResult, aa, MdtblAuthFieldsTable, pstrTableName, strTempWhereClause, dataTable.Rows.Count, 0);

                        strTempWhereClause = string.Empty;
                    }
                }
            }
            catch (Exception ex)
            {
                // Recorded on the engine so the calling thread raises it later through
                // CheckforFailureWhileDumpingData.
                log.Error("Authorization failed");
                log.Error(ex);
                mobjSQLiteEngine.ErrorOccured = true;
                mobjSQLiteEngine.ErrorMessage = ex.Message;
                return;
            }
            log.Debug("Filter Authorisation is applied: Successfully");
        }

        /// <summary>
        /// The alias when one is set, else the table name; this is the name of the table in SQLite
        /// and the key of mdictTableJoinedFields.
        /// </summary>
        private string GetTableNameString(TableInfo pobjTableInfo)
        {
            if (string.IsNullOrEmpty(pobjTableInfo.AliasTableName))
            {
                return pobjTableInfo.TableName;
            }
            else
            {
                return pobjTableInfo.AliasTableName;
            }
        }

        /// <summary>
        /// Sets each column's MaxLength to its field size plus 10, so a field of size 10 allows 20
        /// characters. GetFieldSize throws when a returned column name matches no known field of
        /// the table.
        /// </summary>
        private void SetColumnLengthIntable(DataTable pdtTable, string pstrTablename)
        {
            log.Debug(string.Format("Setting column length in data table for table {0}", pstrTablename));
            int intLen = 0;
            for (int i = 0; i < pdtTable.Columns.Count; i++)
            {
                intLen = GetFieldSize(pstrTablename, pdtTable.Columns[i].ColumnName);
                pdtTable.Columns[i].MaxLength = intLen + 10;
            }

            log.Debug(string.Format("Column length in data table for table {0} is set correctly", pstrTablename));
        }
    }
}

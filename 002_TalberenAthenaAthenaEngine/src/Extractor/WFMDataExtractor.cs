using System;
using System.Text;
using System.Data;
using System.Threading;
using System.Globalization;
using ERPConnect;
using Talberen.Athena.AthenaEngine.Resource;
using Talberen.Athena.AthenaEngine.Component;
using log4net;

using Talberen.Athena.AthenaEngine.AppOptions;
using Talberen.Common.SapConnectorApi;
using Talberen.Athena.AthenaEngine.Extractor;

namespace Talberen.Athena.AthenaEngine.Extractor
{
    /// <summary>
    /// SapDataExtractor implementation whose SAP access goes through a ProxyWFM created inside each
    /// call; between calls it keeps only the option and result tables declared below, and it uses
    /// the connector, separator, Unicode factor and field table from the base class.
    /// </summary>
    public class WFMDataExtractor : SapDataExtractor
    {
        /// <summary>
        /// Class-wide logger. Every catch block logs here before reconnecting or rethrowing, except
        /// the last general one in GetFieldValues.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(WFMDataExtractor));
        #region CONSTANTS

        /// <summary>
        /// Timeout argument for the record count, the searches, the view check and the field value
        /// reads. GetMetaData and IsTableTypeSupported pass 0 instead, and GetQueryResult passes
        /// the caller's ExecutionTimeout.
        /// </summary>
        private const int MintF4nspTimeOut = 120;

        #endregion CONSTANTS

        #region PRIVATE FIELDS

        /// <summary>
        /// Option rows sent with each select. InitializeTables replaces this with an empty table,
        /// and GetQueryResult and LeftTableHasNULL then append TEXT1 keywords such as TRACE, DIRECT
        /// or CHECKNULL. InitializeTables must therefore run before those appends, or keywords from
        /// an earlier call would be sent again.
        /// </summary>
        private ProxyWFM.OPTIONSTable mOptionCollection;
        /// <summary>
        /// Result rows of the latest select, passed by ref to the proxy. Each row is read with
        /// GetRowData as one string whose columns are split on the first separator character. In a
        /// full run this same object is handed to the caller inside AlQueryResult; because
        /// InitializeTables assigns a new instance instead of clearing it, that handed-out object
        /// keeps its rows.
        /// </summary>
        private DifferentDataTableCollection mobjDifferentDataTableCollection;

        #endregion PRIVATE FIELDS

        #region CONSTRUCTOR & DESTRUCTOR

        /// <summary>
        /// Passes the connector to the base class by reference. The shared tables stay null until
        /// the first InitializeTables call, so every method here that uses them calls
        /// InitializeTables before its first select.
        /// </summary>
        public WFMDataExtractor(
            ref SapConnector pobjSapConnector)
            : base(ref pobjSapConnector)
        {
        }

        #endregion CONSTRUCTOR & DESTRUCTOR


        #region PUBLIC METHODS


        /// <summary>
        /// Returns a DataSet named TableInfo with two tables. The first is named after the SAP
        /// table and holds one row built from columns 6 and 7 of the first result row; the second
        /// is a MetaData table filled by FillMetaDataTable from the same rows. The name is trimmed
        /// and a blank name is rejected before the connection is pinged. If the select returns no
        /// rows, the DataSet comes back with no tables at all rather than with empty ones.
        /// </summary>
        public override DataSet GetMetaData(string pstrSapTableName)
        {
            pstrSapTableName = pstrSapTableName.Trim();
            DataSet objExtractedData = new DataSet("TableInfo");
            DataTable objTableInfo = new DataTable(pstrSapTableName);
            DataTable objMetaData = new DataTable("MetaData");

            if (pstrSapTableName.Length == 0)
                throw (new SapExtractorException(AthenaEngineResource.EXT_IDM_BlankTableName));

            // A failed Ping throws straight away without the reconnect that the select failures
            // below perform.
            if (!this.MobjSapConnector.SapConnectionObj.Ping())
                throw (new SapExtractorException(AthenaEngineResource.EXT_IDM_NoConnToSap));

            // The proxy is built from the live connection, the connector's function-module flag,
            // the expected client version and MintUnicodeFactor.
            ProxyWFM objProxyWFM = new ProxyWFM(this.MobjSapConnector.SapConnectionObj, this.MobjSapConnector.FMExistence, this.MobjSapConnector.ExpectedClientVersion, MintUnicodeFactor);


            // Fresh tables ensure that rows from an earlier call cannot reach
            // FillTableInfoDataTable.
            InitializeTables();
            try
            {
                // Only two versions send a call: exactly 6100 uses the shorter overload, and 6200
                // or above uses the one with an extra empty string and a trailing zero. Any other
                // version skips the select, so the fresh result table stays empty and an empty
                // DataSet is returned. The table name itself is passed as the query text, with "X"
                // in the reading-option position.
                if (MobjSapConnector.ExpectedClientVersion == 6100)
                    objProxyWFM._WINSHTLQ_QRE_RFC_SELECT(MstrSapResultSeprator, string.Empty, 0, "X", string.Empty, pstrSapTableName, MobjSapConnector.UserName.ToString().ToUpper(),
                                                            0, 0, ref mobjDifferentDataTableCollection, MFieldCollection, mOptionCollection);
                else if (MobjSapConnector.ExpectedClientVersion >= 6200)
                    objProxyWFM._WINSHTLQ_QRE_RFC_SELECT(MstrSapResultSeprator, string.Empty, 0, "X", string.Empty, pstrSapTableName, string.Empty, MobjSapConnector.UserName.ToString().ToUpper(),
                                                            0, 0, 0, ref mobjDifferentDataTableCollection, MFieldCollection, mOptionCollection);
            }
            catch (ERPException objERPException)
            {
                // Closing and reopening the connection before rethrowing leaves the connector open
                // for the next call. A non-blank ABAP exception name is preferred over the general
                // message, and the table name is passed to FormattedMessage so that the error can
                // name it.
                log.Error("ERP error while extracting table meta data", objERPException);
                this.MobjSapConnector.CloseConnection(false);
                this.MobjSapConnector.OpenConnection();

                string strErrorMessage = string.Empty;

                if (objERPException.ABAPException.Trim().Length > 0)
                    strErrorMessage = objERPException.ABAPException.Trim();
                else
                    strErrorMessage = objERPException.Message.Trim();

                //Prepare the detailed error message and throw the SapExtractorException
                throw (new SapExtractorException(FormattedMessage(strErrorMessage, pstrSapTableName, string.Empty, MobjSapConnector.SystemName)));
            }
            catch (Exception objException)
            {
                // Any other failure gets the same reconnect, using the exception message. ERP
                // errors never reach this clause, because the ERPException clause above catches
                // them first.
                log.Error("Error while extracting table meta data", objException);
                this.MobjSapConnector.CloseConnection(false);
                this.MobjSapConnector.OpenConnection();

                //Prepare the detailed error message and throw the SapExtractorException
                throw (new SapExtractorException(FormattedMessage(objException.Message.ToString(), pstrSapTableName, string.Empty, MobjSapConnector.SystemName)));
            }

            // Rows are parsed only when the select returned something. FillTableInfoDataTable
            // throws for an unsupported table class outside the try block above, so that error is
            // raised without a reconnect.
            if (mobjDifferentDataTableCollection.RowCount > 0)
            {
                //First fill the table info dataset
                CreateTableInfoColumns(ref objTableInfo);
                // FillTableInfoDataTable can call IsViewSupported, which uses its own tables. The
                // shared result rows are therefore still intact when FillMetaDataTable reads them
                // next.
                FillTableInfoDataTable(mobjDifferentDataTableCollection, ref objTableInfo);

                //Second fill the metadata
                CreateMetaDataColumns(ref objMetaData);
                FillMetaDataTable(mobjDifferentDataTableCollection, ref objMetaData, pstrSapTableName);

                //Finally add these two tables in the data set and return the result
                objExtractedData.Tables.Add(objTableInfo);
                objExtractedData.Tables.Add(objMetaData);
            }
            return objExtractedData;
        }


        /// <summary>
        /// Returns the record count reported as the select's return value for the query. The query
        /// text is the caller's SQL for a server-runner query run; otherwise it comes from RunInfo,
        /// with FieldList's running WHERE clause appended when a field list is present. Unlike
        /// GetQueryResult, the built text is not cached in RunInfo.EvaluatedSqlText, so it is
        /// rebuilt on every call.
        /// </summary>
        public override int GetQueryResultNoOfRecords(ExtractorInputDetail pobjQueryRunnableData)
        {
            //Perform Windows Impersonation in case the user has opted for Windows Authentication
            if (ImpersonateToken != IntPtr.Zero)
                ImpersonationUtil.ImpersonateValidUser(ImpersonateToken, false);

            //Initialize thread for Globalization
            string strCultureName = AppDefaultsOptions.GetLocale(ApplicationOptions.Instance.ApplicationDefault.DefaultLaunguage);
            // Culture and UI culture of the calling thread are set from the application's default
            // language, so messages and formatting in the rest of the call use that locale. The
            // setting stays on the thread after the method returns.
            Thread.CurrentThread.CurrentCulture = new CultureInfo(strCultureName);
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(strCultureName);

            // The connection is recycled up front, so the count never runs on a session left over
            // from an earlier select.
            MobjSapConnector.CloseConnection(false);
            MobjSapConnector.OpenConnection();

            #region Create SQL Query
            //Create SQL Query if RunInfo object is not null and input this SQL Query into our SAP RFC

            string strQuery = String.Empty;
            //Adding condition for server Test Run
            if (pobjQueryRunnableData.QueryResult == QueryResult.QueryRun && pobjQueryRunnableData.AppEdition == AppEdition.querySHUTTLEServerRunner)
                strQuery = pobjQueryRunnableData.SqlQueryText;
            else
            {
                // When both FieldList and its ListOfFields are set, RunInfo supplies only the
                // SELECT/FROM part and FieldList supplies the WHERE clause. Otherwise RunInfo
                // supplies the complete query.
                if (pobjQueryRunnableData.FieldList != null && pobjQueryRunnableData.FieldList.ListOfFields != null)
                    strQuery = pobjQueryRunnableData.RunInfo.GetAthenaSqlQueryWithoutWhere() + pobjQueryRunnableData.FieldList.GetRunningWhereClauseForTableQuery();
                else
                    strQuery = pobjQueryRunnableData.RunInfo.GetAthenaSqlQuery();
            }

            // Whitespace-only text trims to empty and is rejected before any SAP call.
            strQuery = strQuery.Trim();
            if (strQuery.Length == 0)
                throw (new SapExtractorException(AthenaEngineResource.EXT_IDM_QueryStringNull));

            #endregion Create SQL Query

            // This proxy is built from the connector object itself, through a different
            // constructor than the other methods use.
            ProxyWFM objProxyWFM = new ProxyWFM(this.MobjSapConnector, MintUnicodeFactor);

            int intNoOfRecords = 0;

            //...Initialize all the WFM kernel specific datatables...
            InitializeTables();

            //...Call the RFC Function module in the SAP system for number of records...
            try
            {
                // The count is the select's return value. Both calls use reading option "F",
                // MintF4nspTimeOut and zero row arguments. A version that matches neither branch
                // leaves the count at 0.
                if (MobjSapConnector.ExpectedClientVersion == (int)RfcVersion.RfcRelease6100)
                    intNoOfRecords = objProxyWFM._WINSHTLQ_QRE_RFC_SELECT(MstrSapResultSeprator, string.Empty, MintF4nspTimeOut, "F", "x", strQuery, MobjSapConnector.UserName.ToString().ToUpper(),
                                                                            0, 0, ref mobjDifferentDataTableCollection, MFieldCollection, mOptionCollection);
                else if (MobjSapConnector.ExpectedClientVersion >= (int)RfcVersion.RfcRelease620)
                    intNoOfRecords = objProxyWFM._WINSHTLQ_QRE_RFC_SELECT(MstrSapResultSeprator, string.Empty, MintF4nspTimeOut, "F", "x", strQuery, string.Empty, MobjSapConnector.UserName.ToString().ToUpper(),
                                                                            0, 0, 0, ref mobjDifferentDataTableCollection, MFieldCollection, mOptionCollection);
            }
            catch (ERPException objERPException)
            {
                // The reconnect happens before the message check, so it also runs for the two
                // names that are treated as no data.
                log.Error("ERP error while getting number of records", objERPException);
                this.MobjSapConnector.CloseConnection(false);
                this.MobjSapConnector.OpenConnection();

                string strErrorMessage = string.Empty;
                if (objERPException.ABAPException.Trim().Length > 0)
                    strErrorMessage = objERPException.ABAPException.Trim();
                else
                    strErrorMessage = objERPException.Message.Trim();

                // The comparison ignores case. For NO_RECORD_FOUND or TABLE_WITHOUT_DATA the
                // exception is swallowed and the method returns the initial 0; any other name or
                // message is rethrown.
                if (string.Compare(strErrorMessage, "NO_RECORD_FOUND", true) != 0 && string.Compare(strErrorMessage, "TABLE_WITHOUT_DATA", true) != 0)
                    throw (new SapExtractorException(FormattedMessage(strErrorMessage, string.Empty, string.Empty, MobjSapConnector.SystemName)));

            }
            catch (Exception objGeneralException)
            {
                log.Error("Error while getting number of records", objGeneralException);
                this.MobjSapConnector.CloseConnection(false);
                this.MobjSapConnector.OpenConnection();

                throw (new SapExtractorException(FormattedMessage(objGeneralException.Message.ToString(), string.Empty, string.Empty, MobjSapConnector.SystemName)));
            }
            return intNoOfRecords;
        }



        /// <summary>
        /// Runs the caller's query and returns a QueryResultDetail whose contents depend on the
        /// run. A preview gets a DataTable with named and captioned columns, and a full run gets
        /// the raw result collection plus field names and captions. Later pages of a multi-table
        /// run on version 620 or later get only names and captions. On 620 or later, a multi-table
        /// full run can go through a background job that is polled until it ends. Every failure,
        /// including those rethrown by the inner handlers, leaves through the outer catch as a
        /// SapExtractorException, with QueryRunException set.
        /// </summary>
        public override QueryResultDetail GetQueryResult(ExtractorInputDetail pobjQueryRunnableData)
        {
            try
            {
                //Perform Windows Impersonation in case the user has opted for Windows Authentication
                if (ImpersonateToken != IntPtr.Zero)
                    ImpersonationUtil.ImpersonateValidUser(ImpersonateToken, false);

                //Initialize thread for Globalization
                string strCultureName = AppDefaultsOptions.GetLocale(ApplicationOptions.Instance.ApplicationDefault.DefaultLaunguage);
                Thread.CurrentThread.CurrentCulture = new CultureInfo(strCultureName);
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(strCultureName);


                //Declare this variable here to so that catch method catches the latest query result
                QueryResultDetail objQueryResult = new QueryResultDetail(true);
                // The separator travels with the result because the raw rows added in run mode are
                // still separator-joined strings.
                objQueryResult.StrResultSeparator = MstrSapResultSeprator;

                // OpenCloseSAPConnection supplies the conversation id stored on the input. That id
                // is later passed to the background job call and to the multi-table full-run
                // select.
                pobjQueryRunnableData.ConversationId = this.OpenCloseSAPConnection();

                string strQuery = String.Empty;
                Boolean blnNotExistInAuthobj = false;
                // QueryRunException and IsMainWFMCallSent are reset at the start, so values left
                // by a previous query cannot be read as belonging to this one.
                QueryRunException = String.Empty;
                IsMainWFMCallSent = false;
                // With UseEncoding set, the connection switches to Encoding.Default, the system's
                // default encoding. Nothing in this method switches it back.
                if (pobjQueryRunnableData.UseEncoding == true)
                {
                    this.MobjSapConnector.SapConnectionObj.SetEncoding(Encoding.Default);
                }
            #region Create SQL Query
                //Create SQL Query if RunInfo object is not null and input this SQL Query into our SAP RFC
                //Adding condition for server Test Run
                if (pobjQueryRunnableData.QueryResult == QueryResult.QueryRun && pobjQueryRunnableData.AppEdition == AppEdition.querySHUTTLEServerRunner)
                    strQuery = pobjQueryRunnableData.SqlQueryText;
                else
                {
                    // The built text is cached in RunInfo.EvaluatedSqlText. A later call with the
                    // same input, for example with a different RowSkipIndex, sends exactly the
                    // same text without rebuilding the WHERE clause.
                    if (string.IsNullOrEmpty(pobjQueryRunnableData.RunInfo.EvaluatedSqlText))
                    {
                        if (pobjQueryRunnableData.FieldList != null && pobjQueryRunnableData.FieldList.ListOfFields != null)
                            pobjQueryRunnableData.RunInfo.EvaluatedSqlText = pobjQueryRunnableData.RunInfo.GetAthenaSqlQueryWithoutWhere() + pobjQueryRunnableData.FieldList.GetRunningWhereClauseForTableQuery();
                        else
                            pobjQueryRunnableData.RunInfo.EvaluatedSqlText = pobjQueryRunnableData.RunInfo.GetAthenaSqlQuery();
                    }
                    strQuery = pobjQueryRunnableData.RunInfo.EvaluatedSqlText;
                }

                strQuery = strQuery.Trim();
                if (strQuery.Length == 0)
                    throw (new SapExtractorException(AthenaEngineResource.EXT_IDM_QueryStringNull));

                // The length limit depends on the client version: up to and including
                // RfcRelease620 the query may be at most 4000 characters, and above it at most
                // 65536. For example, a 5000-character query passes only on a later release. These
                // exceptions are wrapped again by the outer catch.
                if (MobjSapConnector.ExpectedClientVersion <= (int)RfcVersion.RfcRelease620)
                {
                    if (strQuery.Length > 4000)
                        throw (new SapExtractorException(AthenaEngineResource.EXT_IDM_QueryLengthValidation_4000));
                }
                else
                {
                    if (strQuery.Length > 65536)
                        throw (new SapExtractorException(AthenaEngineResource.EXT_IDM_QueryLengthValidation_65536));
                }

            #endregion Create SQL Query

                DataTable dtQueryResult = new DataTable("QueryResult");

                ProxyWFM objProxyWFM = new ProxyWFM(this.MobjSapConnector.SapConnectionObj, this.MobjSapConnector.FMExistence, this.MobjSapConnector.ExpectedClientVersion, MintUnicodeFactor);

                int intNoOfRecords = 0;

                //...Initialize all the WFM kernel specific datatables...
                InitializeTables();

                //Store the field names in a string array after parsing the query
                MastrFieldArray = GetFieldList(strQuery);

                // The reading option is chosen from the run type before the call.
                string strReadingOption = string.Empty;

                // Previews send reading option "F"; full runs and any other QueryResult value send
                // "Q".
                switch (pobjQueryRunnableData.QueryResult)
                {
                    case QueryResult.QueryPreviewRun: strReadingOption = "F"; break;
                    case QueryResult.QueryRun: strReadingOption = "Q"; break;
                    default: strReadingOption = "Q"; break;
                }

                //...Call the RFC Function module in the SAP system...
                try
                {
                    // A stop requested before the call returns the empty result at once, with
                    // IsMainWFMCallSent still false and no select sent. Once the flag is set
                    // below, the finally block clears it whether the call returns or fails.
                    if (StopDataExtraction == true)
                        return objQueryResult;

                    IsMainWFMCallSent = true;

                    // The 6100 path sends RowCount and then RowSkipIndex. It never adds the TRACE
                    // or DIRECT options, never starts the background job and never runs the
                    // authorization check below.
                    if (MobjSapConnector.ExpectedClientVersion == (int)RfcVersion.RfcRelease6100)
                    {
                        //In case of 4.6C...
                        intNoOfRecords = objProxyWFM._WINSHTLQ_QRE_RFC_SELECT(MstrSapResultSeprator, string.Empty, pobjQueryRunnableData.ExecutionTimeout, strReadingOption, string.Empty, strQuery, MobjSapConnector.UserName.ToString().ToUpper(),
                                                            pobjQueryRunnableData.RowCount, pobjQueryRunnableData.RowSkipIndex, ref mobjDifferentDataTableCollection, MFieldCollection, mOptionCollection);
                    }
                    else if (MobjSapConnector.ExpectedClientVersion >= (int)RfcVersion.RfcRelease620)
                    {
                        //In case of 620 or above...

                        //3.5 F Support for TRACE Run
                        if (pobjQueryRunnableData.AdvanceRunInfo.WriteTraceOfRun == true && pobjQueryRunnableData.QueryResult == QueryResult.QueryRun)
                        {
                            // TRACE is added only for full runs with WriteTraceOfRun set. It goes
                            // into the options table that InitializeTables has just emptied.
                            ProxyWFM.OPTIONSStructure row = mOptionCollection.Rows.Add();
                            row.TEXT1 = "TRACE";
                        }

                        //5.3 F Support for Non Adaptive Throttling Run
                        if (pobjQueryRunnableData.AdvanceRunInfo.AdaptiveQueryThrottling == false && pobjQueryRunnableData.QueryResult == QueryResult.QueryRun && MobjSapConnector.ExpectedClientVersion >= (int)RfcVersion.RfcRelease620_NetWeaverPI && pobjQueryRunnableData.AdvanceRunInfo.WFMBackgroundRun == false)
                        {
                            // DIRECT is added only for full runs without adaptive throttling, on
                            // RfcRelease620_NetWeaverPI or later, and only when no background run
                            // is requested. TRACE and DIRECT can be sent together.
                            ProxyWFM.OPTIONSStructure othRow = mOptionCollection.Rows.Add();
                            othRow.TEXT1 = "DIRECT";
                        }



                        // Multi-table queries split three ways. A full run goes either to a
                        // background job or to the select with RowSkipIndex, RowCount and the
                        // conversation id. A preview sends 0 and RowCount without a conversation
                        // id. Any other QueryResult sends nothing and keeps the count at 0.
                        // Single-table queries instead pass RowSkipIndex in the last row position.
                        if (!pobjQueryRunnableData.RunInfo.IsSingleTableQuery)
                        {
                            if (pobjQueryRunnableData.QueryResult == QueryResult.QueryRun)
                            {
                                if (pobjQueryRunnableData.AdvanceRunInfo.WFMBackgroundRun)
                                {

                                    // The background call is sent with run status "C" and a new
                                    // job log table. It returns the job name and count used for
                                    // polling, plus a first status in strRunResult.
                                    string strRunStatus = "C";
                                    ProxyWFM.JOBLOGTBLTable objJobLog = new ProxyWFM.JOBLOGTBLTable(MintUnicodeFactor);

                                    string strJobCountReturn;
                                    string strJobNameReturn;
                                    string strRunResult;

                                    objProxyWFM._WINSHTLQ_QRB_BGD_RFC_SELECT(out strJobCountReturn, out strJobNameReturn, out strRunResult, pobjQueryRunnableData.ConversationId
                                                        , MstrSapResultSeprator, string.Empty, strRunStatus, pobjQueryRunnableData.ExecutionTimeout, strQuery
                                                        , pobjQueryRunnableData.QueryID, MobjSapConnector.UserName.ToUpper(), pobjQueryRunnableData.RowSkipIndex, pobjQueryRunnableData.RowCount.ToString(),
                                                        objJobLog, mOptionCollection, strReadingOption);
                                    //wait for job to complete
                                    while (!strRunResult.Equals("F") && !strRunResult.Equals("A"))
                                    {
                                        // The status returned by the job call is checked first.
                                        // After that, each pass reads the job status again and
                                        // then sleeps 2000 ms, until the status is "F" or "A".
                                        strRunResult = objProxyWFM.BDL_READ_JOB_STATUS(strJobNameReturn, strJobCountReturn);
                                        Thread.Sleep(2000);
                                    }

                                    // Status "A" raises an error. On "F" the method continues with
                                    // intNoOfRecords still 0, so the authorization check below
                                    // always runs after a background run. The background call is
                                    // not given the shared result table.
                                    if (strRunResult.Equals("A"))
                                        throw (new SapExtractorException(AthenaEngineResource.EXT_IDM_BackgroundRun_Exception));
                                }
                                else
                                    intNoOfRecords = objProxyWFM._WINSHTLQ_QRE_RFC_SELECT(MstrSapResultSeprator, string.Empty, pobjQueryRunnableData.ExecutionTimeout, strReadingOption, string.Empty, strQuery,
                                                       pobjQueryRunnableData.QueryID, MobjSapConnector.UserName.ToString().ToUpper(), pobjQueryRunnableData.RowSkipIndex, pobjQueryRunnableData.RowCount, 0, ref mobjDifferentDataTableCollection, MFieldCollection, mOptionCollection, pobjQueryRunnableData.ConversationId);
                            }
                            else if (pobjQueryRunnableData.QueryResult == QueryResult.QueryPreviewRun)
                                intNoOfRecords = objProxyWFM._WINSHTLQ_QRE_RFC_SELECT(MstrSapResultSeprator, string.Empty, pobjQueryRunnableData.ExecutionTimeout, strReadingOption, string.Empty, strQuery,
                                pobjQueryRunnableData.QueryID, MobjSapConnector.UserName.ToString().ToUpper(), 0, pobjQueryRunnableData.RowCount, 0, ref mobjDifferentDataTableCollection, MFieldCollection, mOptionCollection);
                        }
                        else
                        {
                            intNoOfRecords = objProxyWFM._WINSHTLQ_QRE_RFC_SELECT(MstrSapResultSeprator, string.Empty, pobjQueryRunnableData.ExecutionTimeout, strReadingOption, string.Empty, strQuery,
                                pobjQueryRunnableData.QueryID, MobjSapConnector.UserName.ToString().ToUpper(), 0, pobjQueryRunnableData.RowCount, pobjQueryRunnableData.RowSkipIndex, ref mobjDifferentDataTableCollection, MFieldCollection, mOptionCollection);
                        }

                        // On 620 or later, a zero count triggers PopulateAuthTable_WFM on the
                        // result rows. A true result makes the conversion below report 0 records,
                        // even when rows are present.
                        if (intNoOfRecords == 0)
                            blnNotExistInAuthobj = PopulateAuthTable_WFM(this.mobjDifferentDataTableCollection);
                    }
                }
                catch (ERPException objERPException)
                {
                    // Reconnects and stores the formatted message in QueryRunException. It
                    // rethrows unless the ABAP name is TABLE_WITHOUT_DATA, compared without regard
                    // to case. In that case execution goes on to the conversion with whatever the
                    // result table holds, and QueryRunException keeps the message even though no
                    // error is raised.
                    log.Error("ERP error while getting query result", objERPException);
                    this.MobjSapConnector.CloseConnection(false);
                    this.MobjSapConnector.OpenConnection();

                    string strErrorMessage = string.Empty;
                    if (objERPException.ABAPException.Trim().Length > 0)
                        strErrorMessage = objERPException.ABAPException.Trim();
                    else
                        strErrorMessage = objERPException.Message.Trim();

                    QueryRunException = FormattedMessage(strErrorMessage, string.Empty, string.Empty, MobjSapConnector.SystemName);
                    if (string.Compare(strErrorMessage, "TABLE_WITHOUT_DATA", true) != 0)
                        throw (new SapExtractorException(QueryRunException));
                }
                catch (Exception objGeneralException)
                {
                    // Non-ERP errors, including the background-job error thrown above, are handled
                    // the same way but compared by their raw message. The exception thrown here is
                    // caught by the outer handler, which passes its message through
                    // FormattedMessage again.
                    log.Error("Error while getting query result", objGeneralException);
                    this.MobjSapConnector.CloseConnection(false);
                    this.MobjSapConnector.OpenConnection();

                    //Prepare the detailed error message and throw the SapExtractorException
                    QueryRunException = FormattedMessage(objGeneralException.Message.ToString(), string.Empty, string.Empty, MobjSapConnector.SystemName);
                    if (string.Compare(objGeneralException.Message, "TABLE_WITHOUT_DATA", true) != 0)
                        throw (new SapExtractorException(QueryRunException));
                }
                finally
                {
                    // Clearing the flag in finally means it is true only while the select or
                    // background job is in progress.
                    IsMainWFMCallSent = false;
                }



                #region Convert datatable to string

                // Rows are converted only for version 6100, single-table queries, previews, or the
                // first page (RowSkipIndex 0). For example, a multi-table full run on 620 with
                // RowSkipIndex 500 goes to the else branch: it gets field names and captions, but
                // no rows are added and the record count is not set.
                if ((MobjSapConnector.ExpectedClientVersion == (int)RfcVersion.RfcRelease6100) || (pobjQueryRunnableData.RunInfo.IsSingleTableQuery) || (pobjQueryRunnableData.QueryResult == QueryResult.QueryPreviewRun) || (pobjQueryRunnableData.RowSkipIndex == 0))
                {
                    // Rows are reported only when the result table is non-empty and the
                    // authorization check did not flag them. Otherwise IntRecordCount is set to 0.
                    if (mobjDifferentDataTableCollection.RowCount > 0 && !blnNotExistInAuthobj)
                    {
                        // Captions start as a copy of the parsed names, so ModifyFieldNames can
                        // change them while MastrFieldArray keeps naming the columns.
                        string[] strFieldCaptionsArray = new string[MastrFieldArray.Length];
                        Array.Copy(MastrFieldArray, strFieldCaptionsArray, MastrFieldArray.Length);

                        switch (pobjQueryRunnableData.QueryResult)
                        {
                            case QueryResult.QueryPreviewRun:
                                // Columns take the parsed field names. Captions are rewritten only
                                // when the number of parsed names differs from MFieldCollection's
                                // row count, for example 3 names against 4 field rows.
                                CreateQueryResultTableColumns(ref dtQueryResult, MastrFieldArray);

                                //...Get the Field Captions for Field Names used in the table columns for identification...
                                if (MastrFieldArray.Length != MFieldCollection.RowCount)
                                {
                                    ModifyFieldNames(ref strFieldCaptionsArray);
                                    SetColumnCaption(ref dtQueryResult, strFieldCaptionsArray);
                                }

                                FillQueryResultTable(mobjDifferentDataTableCollection, MastrFieldArray, strFieldCaptionsArray, ref dtQueryResult);
                                objQueryResult.AlQueryResult.Add(dtQueryResult);

                                // On 6100 the count is the number of rows placed in the DataTable;
                                // on later versions it is the count returned by the select.
                                if (this.MobjSapConnector.ExpectedClientVersion == (int)RfcVersion.RfcRelease6100)
                                    objQueryResult.IntRecordCount = dtQueryResult.Rows.Count;
                                else
                                    objQueryResult.IntRecordCount = intNoOfRecords;
                                break;

                            // A full run returns the raw result collection itself rather than a
                            // DataTable. The field names and captions sit beside it, and the
                            // cluster field identifier is set to a pipe. The count rule is the
                            // same as for previews, except that on 6100 it is the collection's row
                            // count.
                            case QueryResult.QueryRun:
                                if (MastrFieldArray.Length != MFieldCollection.RowCount)
                                {
                                    ModifyFieldNames(ref strFieldCaptionsArray);
                                }

                                objQueryResult.AstrFieldsCaptionsArray = strFieldCaptionsArray;
                                objQueryResult.AstrFieldList = MastrFieldArray;

                                //Database run value
                                objQueryResult.AlQueryResult.Add(mobjDifferentDataTableCollection);
                                if (this.MobjSapConnector.ExpectedClientVersion == (int)RfcVersion.RfcRelease6100)
                                    objQueryResult.IntRecordCount = mobjDifferentDataTableCollection.RowCount;
                                else
                                    objQueryResult.IntRecordCount = intNoOfRecords;

                                objQueryResult.StrHRClusterFieldIdentifier = "|";
                                break;
                        }
                    }
                    else
                    {
                        objQueryResult.IntRecordCount = 0;
                    }
                }
                else
                {
                    // Later pages only receive the field names and unmodified captions; nothing is
                    // added to AlQueryResult.
                    string[] strFieldCaptionsArray = new string[MastrFieldArray.Length];
                    Array.Copy(MastrFieldArray, strFieldCaptionsArray, MastrFieldArray.Length);

                    objQueryResult.AstrFieldsCaptionsArray = strFieldCaptionsArray;
                    objQueryResult.AstrFieldList = MastrFieldArray;
                    objQueryResult.StrHRClusterFieldIdentifier = "|";
                }
                #endregion

                return objQueryResult;

            }
            catch (Exception objException)
            {
                // Catches everything in the method, including SapExtractorExceptions raised above,
                // and wraps it again. Unlike the inner handlers, it records the raw message in
                // QueryRunException and does not reconnect.
                log.Error("Error while getting query result", objException);

                QueryRunException = objException.Message;

                //Prepare the detailed error message and throw the SapExtractorException
                throw (new SapExtractorException(FormattedMessage(objException.Message.ToString(), string.Empty, string.Empty, MobjSapConnector.SystemName)));
            }
        }

        #region Added by 6.7
        /// <summary>
        /// Sends pstrListOfField as query text with a CHECKNULL option, and returns the table~field
        /// entries that SAP flags with "Y" as a two-column table. It runs only with a connector
        /// whose function modules exist and whose version is RfcRelease620_NetWeaverPI or later.
        /// Otherwise, or when nothing comes back, the returned table has no columns. Errors are not
        /// caught here and reach the caller unwrapped.
        /// </summary>
        public DataTable LeftTableHasNULL(ExtractorInputDetail pobjQueryRunnableData, string pstrListOfField)
        {
            DataTable dtOutner = new DataTable();
            if (MobjSapConnector != null && MobjSapConnector.FMExistence && MobjSapConnector.ExpectedClientVersion >= (int)RfcVersion.RfcRelease620_NetWeaverPI)
            {
                ProxyWFM objProxyWFM = new ProxyWFM(this.MobjSapConnector.SapConnectionObj, this.MobjSapConnector.FMExistence, this.MobjSapConnector.ExpectedClientVersion, MintUnicodeFactor);

                //...Initialize all the WFM kernel specific datatables...
                InitializeTables();
                // CHECKNULL is the only option row, because InitializeTables has just emptied the
                // options.
                ProxyWFM.OPTIONSStructure row = mOptionCollection.Rows.Add();
                row.TEXT1 = "CHECKNULL";

                //In case of 620 or above...
                objProxyWFM._WINSHTLQ_QRE_RFC_SELECT(MstrSapResultSeprator, string.Empty, pobjQueryRunnableData.ExecutionTimeout, string.Empty, string.Empty, pstrListOfField,
                                pobjQueryRunnableData.QueryID, MobjSapConnector.UserName.ToString().ToUpper(), 0, 0, 0, ref mobjDifferentDataTableCollection, MFieldCollection, mOptionCollection, pobjQueryRunnableData.ConversationId);

                if (mobjDifferentDataTableCollection.RowCount > 0)
                {
                    dtOutner.Columns.Add(AthenaEngineResource.EXT_IDM_Table_Name);
                    dtOutner.Columns.Add(AthenaEngineResource.EXT_IDM_Field_Name);
                    for (int count = 0; count < mobjDifferentDataTableCollection.RowCount; count++)
                    {
                        // Null characters are turned into spaces, so they do not end up in the
                        // names.
                        string strRowData = mobjDifferentDataTableCollection.GetRowData(count);
                        //replace null value with space
                        strRowData = strRowData.Replace("\0", " ");
                        // The second part is the flag and the first is TABLE~FIELD. For example,
                        // with '|' as the separator's first character, "T1~F1|Y" adds the row T1,
                        // F1, while "T1~F1|N" is skipped.
                        string[] result = strRowData.Split(MstrSapResultSeprator.ToCharArray()[0]);
                        if (result[1] == "Y")
                        {
                            string[] tablefieldArray = result[0].Split('~');
                            DataRow dr = dtOutner.NewRow();
                            dr[0] = tablefieldArray[0];
                            dr[1] = tablefieldArray[1];
                            dtOutner.Rows.Add(dr);
                        }

                    }
                }
            }
            return dtOutner;
        }
        #endregion

        #region Search Table Methods

        #region Search Table By Table Name And Description

        /// <summary>
        /// Searches the data dictionary for tables by name expression, description expressions, or
        /// both, and returns Selection, name, class and description per hit. Missing input for the
        /// chosen mode returns an empty table without touching SAP. The expressions are pasted into
        /// the WHERE clause by CreateTableSearchSQLString.
        /// </summary>
        public override DataTable SearchSapTable(string[] astrTableNameExpression, string[] astrTableDescExpression, SearchTable searchType)
        {
            //Initialize thread for Globalization
            string strCultureName = AppDefaultsOptions.GetLocale(ApplicationOptions.Instance.ApplicationDefault.DefaultLaunguage);
            Thread.CurrentThread.CurrentCulture = new CultureInfo(strCultureName);
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(strCultureName);

            DataTable dtSearchResult = new DataTable("SearchResult");

            if (astrTableNameExpression == null && searchType == SearchTable.TableName)
                return dtSearchResult;
            if (astrTableDescExpression == null && searchType == SearchTable.TableDesc)
                return dtSearchResult;
            // With Both, either array being null ends the search; in the other modes the unused
            // array may be null.
            if (astrTableNameExpression == null || astrTableDescExpression == null)
                if (searchType == SearchTable.Both)
                    return dtSearchResult;

            // A failed Ping throws without the reconnect that the select failures get.
            if (!this.MobjSapConnector.SapConnectionObj.Ping())
                throw (new SapExtractorException(AthenaEngineResource.EXT_IDM_NoConnToSap));

            string strQuery = CreateTableSearchSQLString(astrTableNameExpression, astrTableDescExpression, searchType);

            ProxyWFM objProxyWFM = new ProxyWFM(this.MobjSapConnector.SapConnectionObj, this.MobjSapConnector.FMExistence, this.MobjSapConnector.ExpectedClientVersion, MintUnicodeFactor);

            //...Initialize all the WFM kernel specific datatables...
            InitializeTables();

            //...Call the RFC Function module in the SAP system...
            try
            {
                // Both overloads get MintF4nspTimeOut, reading option "F" and zero row arguments;
                // a version that matches neither branch yields an empty result.
                if (MobjSapConnector.ExpectedClientVersion == (int)RfcVersion.RfcRelease6100)
                    objProxyWFM._WINSHTLQ_QRE_RFC_SELECT(MstrSapResultSeprator, string.Empty, MintF4nspTimeOut, "F", string.Empty, strQuery, this.MobjSapConnector.UserName.ToString().ToUpper(),
                                                            0, 0, ref mobjDifferentDataTableCollection, MFieldCollection, mOptionCollection);
                else if (MobjSapConnector.ExpectedClientVersion >= (int)RfcVersion.RfcRelease620)
                    objProxyWFM._WINSHTLQ_QRE_RFC_SELECT(MstrSapResultSeprator, string.Empty, MintF4nspTimeOut, "F", string.Empty, strQuery, string.Empty, this.MobjSapConnector.UserName.ToString().ToUpper(),
                                                            0, 0, 0, ref mobjDifferentDataTableCollection, MFieldCollection, mOptionCollection);
            }
            catch (ERPConnect.ERPException objERPException)
            {
                // Uses the same reconnect-and-wrap pattern as the other lookups. No table name is
                // passed to FormattedMessage because a search has none.
                log.Error("ERP error while searching for a table in SAP", objERPException);
                this.MobjSapConnector.CloseConnection(false);
                this.MobjSapConnector.OpenConnection();

                string strErrorMessage = string.Empty;

                if (objERPException.ABAPException.Trim().Length > 0)
                    strErrorMessage = objERPException.ABAPException.Trim();
                else
                    strErrorMessage = objERPException.Message.Trim();

                //Prepare the detailed error message and throw the SapExtractorException
                throw (new SapExtractorException(FormattedMessage(strErrorMessage, string.Empty, string.Empty, MobjSapConnector.SystemName)));
            }
            catch (Exception objException)
            {
                log.Error("Error while searching for a table in SAP", objException);
                this.MobjSapConnector.CloseConnection(false);
                this.MobjSapConnector.OpenConnection();

                //Prepare the detailed error message and throw the SapExtractorException
                throw (new SapExtractorException(FormattedMessage(objException.Message, string.Empty, string.Empty, MobjSapConnector.SystemName)));
            }
            // Columns are created inside FillTableSearchDT, so a search with no hits returns a
            // table without columns.
            if (mobjDifferentDataTableCollection.RowCount > 0)
                FillTableSearchDT(mobjDifferentDataTableCollection, ref dtSearchResult);
            return dtSearchResult;
        }

        #endregion Search Table By Table Name And Description

        #region Search Table By Table Field Name And Description

        /// <summary>
        /// Field-level counterpart of SearchSapTable. It searches DDFTX field texts joined to the
        /// table class and table text, and returns Selection, table name, class, field name, field
        /// text and table text per hit. The null-input rules, ping check, select call and error
        /// handling match the table search.
        /// </summary>
        public override DataTable SearchSapField(string[] pstrFieldNameExpression, string[] pstrFieldDescExpression, SearchField searchType)
        {
            //Initialize thread for Globalization
            string strCultureName = AppDefaultsOptions.GetLocale(ApplicationOptions.Instance.ApplicationDefault.DefaultLaunguage);
            Thread.CurrentThread.CurrentCulture = new CultureInfo(strCultureName);
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(strCultureName);

            DataTable dtFieldSearchResult = new DataTable("SearchResult");

            if (pstrFieldNameExpression == null && searchType == SearchField.FieldName)
                return dtFieldSearchResult;
            if (pstrFieldDescExpression == null && searchType == SearchField.FieldDesc)
                return dtFieldSearchResult;
            if (pstrFieldNameExpression == null || pstrFieldDescExpression == null)
                if (searchType == SearchField.Both)
                    return dtFieldSearchResult;

            if (!this.MobjSapConnector.SapConnectionObj.Ping())
                throw (new SapExtractorException(AthenaEngineResource.EXT_IDM_NoConnToSap));

            string strQuery = CreateFieldSearchSQLString(pstrFieldNameExpression, pstrFieldDescExpression, searchType);

            ProxyWFM objProxyWFM = new ProxyWFM(this.MobjSapConnector.SapConnectionObj, this.MobjSapConnector.FMExistence, this.MobjSapConnector.ExpectedClientVersion, MintUnicodeFactor);

            //...Initialize all the WFM kernel specific datatables...
            InitializeTables();

            //...Call the RFC Function module in the SAP system...
            try
            {

                if (MobjSapConnector.ExpectedClientVersion == (int)RfcVersion.RfcRelease6100)
                    objProxyWFM._WINSHTLQ_QRE_RFC_SELECT(MstrSapResultSeprator, string.Empty, MintF4nspTimeOut, "F", string.Empty, strQuery, MobjSapConnector.UserName.ToString().ToUpper(),
                                                            0, 0, ref mobjDifferentDataTableCollection, MFieldCollection, mOptionCollection);
                else if (MobjSapConnector.ExpectedClientVersion >= (int)RfcVersion.RfcRelease620)
                    objProxyWFM._WINSHTLQ_QRE_RFC_SELECT(MstrSapResultSeprator, string.Empty, MintF4nspTimeOut, "F", string.Empty, strQuery, string.Empty, MobjSapConnector.UserName.ToString().ToUpper(),
                                                            0, 0, 0, ref mobjDifferentDataTableCollection, MFieldCollection, mOptionCollection);
            }
            catch (ERPConnect.ERPException objERPException)
            {
                log.Error("ERP error while searching for a field in SAP", objERPException);
                this.MobjSapConnector.CloseConnection(false);
                this.MobjSapConnector.OpenConnection();

                string strErrorMessage = string.Empty;

                if (objERPException.ABAPException.Trim().Length > 0)
                    strErrorMessage = objERPException.ABAPException.Trim();
                else
                    strErrorMessage = objERPException.Message.Trim();

                //Prepare the detailed error message and throw the SapExtractorException
                throw (new SapExtractorException(FormattedMessage(strErrorMessage, string.Empty, string.Empty, MobjSapConnector.SystemName)));
            }
            catch (Exception objException)
            {
                log.Error("Error while searching for a field in SAP", objException);
                this.MobjSapConnector.CloseConnection(false);
                this.MobjSapConnector.OpenConnection();

                //Prepare the detailed error message and throw the SapExtractorException
                throw (new SapExtractorException(FormattedMessage(objException.Message, string.Empty, string.Empty, MobjSapConnector.SystemName)));
            }
            // As with tables, FillFieldSearchDT adds the columns, so no hits means a table without
            // columns.
            if (mobjDifferentDataTableCollection.RowCount > 0)
                FillFieldSearchDT(mobjDifferentDataTableCollection, ref dtFieldSearchResult);
            return dtFieldSearchResult;
        }

        #endregion Search Table By Table Field Name And Description

        #endregion Search Table Methods

        #region Get Field Values
        /// <summary>
        /// Reads the values of a field into a FieldValues table with Selection set to false,
        /// passing pintRecordCount as a row argument. First it looks in DD03L for a better source:
        /// the field's check table, then a field of the same name in that check table, and failing
        /// that a check-table field with the original field's domain. The final select reads from
        /// the table and field chosen this way. Numeric types read every value; other types exclude
        /// empty ones.
        /// </summary>
        public override DataTable GetFieldValues(string pstrTableName, string pstrFieldName, int pintRecordCount, string pstrFieldType)
        {
            //Initialize thread for Globalization
            string strCultureName = AppDefaultsOptions.GetLocale(ApplicationOptions.Instance.ApplicationDefault.DefaultLaunguage);
            Thread.CurrentThread.CurrentCulture = new CultureInfo(strCultureName);
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(strCultureName);
            // Names are uppercased and trimmed before use, so the blank checks below see the
            // trimmed text.
            pstrTableName = pstrTableName.ToUpper().Trim();
            pstrFieldName = pstrFieldName.ToUpper().Trim();

            if (!this.MobjSapConnector.SapConnectionObj.Ping())
                throw (new SapExtractorException(AthenaEngineResource.EXT_IDM_NoConnToSap));

            if (pstrTableName == null || pstrTableName.Trim().Equals(String.Empty))
                throw (new SapExtractorException(AthenaEngineResource.EXT_IDM_BlankTableName));
            if (pstrFieldName == null || pstrFieldName.Trim().Equals(String.Empty))
                throw (new SapExtractorException(AthenaEngineResource.EXT_IDM_FieldNameNull));

            // Column types are resolved by name: Selection is Boolean and FieldValue is String.
            DataTable dtInner = new DataTable("FieldValues");
            dtInner.Columns.Add(FieldValues.Selection.ToString(), System.Type.GetType("System.Boolean"));
            dtInner.Columns.Add(FieldValues.FieldValue.ToString(), System.Type.GetType("System.String"));

            ProxyWFM objProxyWFM = new ProxyWFM(this.MobjSapConnector.SapConnectionObj, this.MobjSapConnector.FMExistence, this.MobjSapConnector.ExpectedClientVersion, MintUnicodeFactor);

            //...Initialize all the WFM kernel specific datatables...
            InitializeTables();

            //Get the check table from DD03L
            string strQuery = "SELECT DD03L~CHECKTABLE FROM DD03L WHERE (DD03L~TABNAME = '" + EscapeSqlLiteral(pstrTableName) + "') AND (DD03L~FIELDNAME = '" + EscapeSqlLiteral(pstrFieldName) + "')";

            //...Call the RFC Function module in the SAP system...
            try
            {
                // The first lookup reads CHECKTABLE for the field. pintRecordCount is passed here
                // and in the later DD03L lookups, in the first row position of the 6100 overload
                // and the second of the longer one.
                if (MobjSapConnector.ExpectedClientVersion == (int)RfcVersion.RfcRelease6100)
                    objProxyWFM._WINSHTLQ_QRE_RFC_SELECT(MstrSapResultSeprator, string.Empty, MintF4nspTimeOut, "F", string.Empty, strQuery, MobjSapConnector.UserName.ToString().ToUpper(),
                                                            pintRecordCount, 0, ref mobjDifferentDataTableCollection, MFieldCollection, mOptionCollection);
                else if (MobjSapConnector.ExpectedClientVersion >= (int)RfcVersion.RfcRelease620)
                    objProxyWFM._WINSHTLQ_QRE_RFC_SELECT(MstrSapResultSeprator, string.Empty, MintF4nspTimeOut, "F", string.Empty, strQuery, string.Empty, MobjSapConnector.UserName.ToString().ToUpper(),
                                                            0, pintRecordCount, 0, ref mobjDifferentDataTableCollection, MFieldCollection, mOptionCollection);
            }
            catch (ERPConnect.ERPException objERPException)
            {
                log.Error("ERP error while getting the check table for the giiven field from DD03L", objERPException);
                this.MobjSapConnector.CloseConnection(false);
                this.MobjSapConnector.OpenConnection();

                string strErrorMessage = String.Empty;
                if (objERPException.ABAPException.Trim().Length > 0)
                    strErrorMessage = objERPException.ABAPException.Trim();
                else
                    strErrorMessage = objERPException.Message.Trim();

                throw (new SapExtractorException(FormattedMessage(strErrorMessage, string.Empty, pstrFieldName, MobjSapConnector.SystemName)));

            }
            catch (Exception objException)
            {
                log.Error("Error while getting the check table for the giiven field from DD03L", objException);
                this.MobjSapConnector.CloseConnection(false);
                this.MobjSapConnector.OpenConnection();
                throw (new SapExtractorException(FormattedMessage(objException.Message.ToString(), string.Empty, pstrFieldName, MobjSapConnector.SystemName)));
            }
            // Both stay empty unless the lookups below find a replacement; an empty value keeps
            // the caller's table or field name.
            string strCheckTable = String.Empty;
            string strCheckField = String.Empty;

            if (mobjDifferentDataTableCollection.RowCount > 0)
            {
                string strQueryResult = mobjDifferentDataTableCollection.GetRowData(0);
                string[] strResultArray = strQueryResult.Split(MstrSapResultSeprator.ToCharArray()[0]);
                strResultArray[0] = strResultArray[0].Trim();
                // A blank check table or "*" means there is none, and the original table is read.
                // For example, a CHECKTABLE value of T1 continues with strCheckTable set to T1.
                if (strResultArray[0].Length != 0 && strResultArray[0].ToString() != "*")
                {
                    strCheckTable = strResultArray[0].Trim();
                    //New Centralized Line Item Configurator And One Field Search Enhancements
                    //Check whether the CheckTable and the Field name exists in the CheckTable mentioned in the DD03L table
                    string strErrorMessage = String.Empty;

                    try
                    {
                        // Second lookup: whether the check table has a field with the same name.
                        // If it does, only the table changes and the field name is kept.
                        this.InitializeTables();
                        strQuery = "SELECT DD03L~FIELDNAME FROM DD03L WHERE (DD03L~TABNAME = '" + EscapeSqlLiteral(strCheckTable) + "') AND (DD03L~FIELDNAME = '" + EscapeSqlLiteral(pstrFieldName) + "')";


                        if (MobjSapConnector.ExpectedClientVersion == (int)RfcVersion.RfcRelease6100)
                            objProxyWFM._WINSHTLQ_QRE_RFC_SELECT(MstrSapResultSeprator, string.Empty, MintF4nspTimeOut, "F", string.Empty, strQuery, MobjSapConnector.UserName.ToString().ToUpper(),
                                                                    pintRecordCount, 0, ref mobjDifferentDataTableCollection, MFieldCollection, mOptionCollection);
                        else if (MobjSapConnector.ExpectedClientVersion >= (int)RfcVersion.RfcRelease620)
                            objProxyWFM._WINSHTLQ_QRE_RFC_SELECT(MstrSapResultSeprator, string.Empty, MintF4nspTimeOut, "F", string.Empty, strQuery, string.Empty, MobjSapConnector.UserName.ToString().ToUpper(),
                                                                    0, pintRecordCount, 0, ref mobjDifferentDataTableCollection, MFieldCollection, mOptionCollection);
                    }
                    catch (ERPConnect.ERPException objERPException)
                    {
                        log.Error("Error while getting value from the check table for the given field", objERPException);
                        // TABLE_WITHOUT_DATA, compared after uppercasing, is not an error here. It
                        // is stored in strErrorMessage, the connection is left open, and the
                        // domain lookup below runs. Any other name reconnects and throws.
                        if (objERPException.ABAPException.ToString().ToUpper() == "TABLE_WITHOUT_DATA")
                        {
                            strErrorMessage = objERPException.ABAPException.ToString().ToUpper();
                        }
                        else
                        {
                            this.MobjSapConnector.CloseConnection(false);
                            this.MobjSapConnector.OpenConnection();

                            strErrorMessage = String.Empty;
                            if (objERPException.ABAPException.Trim().Length > 0)
                                strErrorMessage = objERPException.ABAPException.Trim();
                            else
                                strErrorMessage = objERPException.Message.Trim();

                            throw (new SapExtractorException(FormattedMessage(strErrorMessage, string.Empty, pstrFieldName, MobjSapConnector.SystemName)));
                        }
                    }
                    catch (Exception objException)
                    {
                        log.Error("Error while getting value from the check table for the given field", objException);
                        // Same rule for other exceptions, checked against the message text.
                        if (objException.Message.ToString().ToUpper() == "TABLE_WITHOUT_DATA")
                        {
                            strErrorMessage = objException.Message.ToString().ToUpper();
                        }
                        else
                        {
                            this.MobjSapConnector.CloseConnection(false);
                            this.MobjSapConnector.OpenConnection();

                            throw (new SapExtractorException(FormattedMessage(objException.Message.ToString(), string.Empty, pstrFieldName, MobjSapConnector.SystemName)));
                        }
                    }

                    // The domain fallback runs when the check table has no field of the same name,
                    // or when that lookup reported TABLE_WITHOUT_DATA.
                    if (mobjDifferentDataTableCollection.RowCount == 0 || strErrorMessage.Length > 0)
                    {
                        //Get the DomainName for the SelectedField
                        try
                        {
                            this.InitializeTables();
                            // Reads the domain of the original field, so that a check-table field
                            // with the same domain can be looked up next.
                            strQuery = "SELECT DD03L~DOMNAME FROM DD03L WHERE (DD03L~TABNAME = '" + EscapeSqlLiteral(pstrTableName) + "') AND (DD03L~FIELDNAME = '" + EscapeSqlLiteral(pstrFieldName) + "')";


                            if (MobjSapConnector.ExpectedClientVersion == (int)RfcVersion.RfcRelease6100)
                                objProxyWFM._WINSHTLQ_QRE_RFC_SELECT(MstrSapResultSeprator, string.Empty, MintF4nspTimeOut, "F", string.Empty, strQuery, MobjSapConnector.UserName.ToString().ToUpper(),
                                                                        pintRecordCount, 0, ref mobjDifferentDataTableCollection, MFieldCollection, mOptionCollection);
                            else if (MobjSapConnector.ExpectedClientVersion >= (int)RfcVersion.RfcRelease620)
                                objProxyWFM._WINSHTLQ_QRE_RFC_SELECT(MstrSapResultSeprator, string.Empty, MintF4nspTimeOut, "F", string.Empty, strQuery, string.Empty, MobjSapConnector.UserName.ToString().ToUpper(),
                                                                        0, pintRecordCount, 0, ref mobjDifferentDataTableCollection, MFieldCollection, mOptionCollection);
                        }
                        catch (ERPConnect.ERPException objERPException)
                        {
                            log.Error("ERP Error while getting  get he DOM Name for the F4 Field from CheckTable for the given field", objERPException);
                            this.MobjSapConnector.CloseConnection(false);
                            this.MobjSapConnector.OpenConnection();

                            strErrorMessage = string.Empty;

                            if (objERPException.ABAPException.Trim().Length > 0)
                                strErrorMessage = objERPException.ABAPException.Trim();
                            else
                                strErrorMessage = objERPException.Message.Trim();

                            throw (new SapExtractorException(FormattedMessage(strErrorMessage, string.Empty, pstrFieldName, MobjSapConnector.SystemName)));
                        }
                        catch (Exception objException)
                        {
                            log.Error("Error while getting  get he DOM Name for the F4 Field from CheckTable for the given field", objException);
                            this.MobjSapConnector.CloseConnection(false);
                            this.MobjSapConnector.OpenConnection();

                            throw (new SapExtractorException(FormattedMessage(objException.Message.ToString(), string.Empty, pstrFieldName, MobjSapConnector.SystemName)));
                        }
                        // If the domain lookup returns no row, neither name changes: the check
                        // table is kept and read with the original field name.
                        if (mobjDifferentDataTableCollection.RowCount > 0)
                        {
                            string strDomain = string.Empty;
                            strQueryResult = mobjDifferentDataTableCollection.GetRowData(0);
                            string[] strResultArrayTemp = strQueryResult.Split(MstrSapResultSeprator.ToCharArray()[0]);
                            strResultArrayTemp[0] = strResultArrayTemp[0].Trim();
                            // A blank domain leaves strDomain empty, and the next query then looks
                            // for check-table fields with an empty DOMNAME.
                            if (strResultArrayTemp[0].Length != 0)
                            {
                                strDomain = strResultArrayTemp[0];
                            }
                            //Get the field name from the check name against the domain if there is no check table
                            try
                            {
                                this.InitializeTables();
                                // Third lookup: a check-table field with the same domain; the
                                // first matching row becomes strCheckField.
                                strQuery = "SELECT DD03L~FIELDNAME FROM DD03L WHERE (DD03L~TABNAME = '" + EscapeSqlLiteral(strCheckTable) + "') AND (DD03L~DOMNAME = '" + EscapeSqlLiteral(strDomain) + "')";

                                if (MobjSapConnector.ExpectedClientVersion == (int)RfcVersion.RfcRelease6100)
                                    objProxyWFM._WINSHTLQ_QRE_RFC_SELECT(MstrSapResultSeprator, string.Empty, MintF4nspTimeOut, "F", string.Empty, strQuery, MobjSapConnector.UserName.ToString().ToUpper(),
                                                                            pintRecordCount, 0, ref mobjDifferentDataTableCollection, MFieldCollection, mOptionCollection);
                                else if (MobjSapConnector.ExpectedClientVersion >= (int)RfcVersion.RfcRelease620)
                                    objProxyWFM._WINSHTLQ_QRE_RFC_SELECT(MstrSapResultSeprator, string.Empty, MintF4nspTimeOut, "F", string.Empty, strQuery, string.Empty, MobjSapConnector.UserName.ToString().ToUpper(),
                                                                            0, pintRecordCount, 0, ref mobjDifferentDataTableCollection, MFieldCollection, mOptionCollection);
                            }
                            catch (ERPConnect.ERPException objERPException)
                            {
                                log.Error("ERP Error while getting the Fieldname against the DOMName", objERPException);
                                this.MobjSapConnector.CloseConnection(false);
                                this.MobjSapConnector.OpenConnection();

                                strErrorMessage = string.Empty;
                                if (objERPException.ABAPException.Trim().Length > 0)
                                    strErrorMessage = objERPException.ABAPException.Trim();
                                else
                                    strErrorMessage = objERPException.Message.Trim();

                                throw (new SapExtractorException(FormattedMessage(strErrorMessage, string.Empty, pstrFieldName, MobjSapConnector.SystemName)));
                            }
                            catch (Exception objException)
                            {
                                log.Error("Error while getting the Fieldname against the DOMName", objException);
                                this.MobjSapConnector.CloseConnection(false);
                                this.MobjSapConnector.OpenConnection();

                                throw (new SapExtractorException(FormattedMessage(objException.Message.ToString(), string.Empty, pstrFieldName, MobjSapConnector.SystemName)));
                            }
                            if (mobjDifferentDataTableCollection.RowCount > 0)
                            {
                                strQueryResult = string.Empty;
                                strQueryResult = mobjDifferentDataTableCollection.GetRowData(0);
                                string[] strResult = strQueryResult.Split(MstrSapResultSeprator.ToCharArray()[0]);
                                strResult[0] = strResult[0].Trim();
                                if (strResult[0].Length != 0)
                                {
                                    strCheckField = strResult[0];
                                }
                            }
                            else
                            {
                                // No field of that domain in the check table clears strCheckTable,
                                // so the caller's own table and field are read after all.
                                strCheckTable = String.Empty;
                            }
                        }
                    }
                }
            }
            // The resolved names are swapped in. For example, table T2 with field F2, check table
            // T1 and a same-domain field F1 in T1 ends as a read of T1~F1.
            if (!(String.IsNullOrEmpty(strCheckTable)))
            {
                pstrTableName = strCheckTable;
            }
            if (!(String.IsNullOrEmpty(strCheckField)))
            {
                pstrFieldName = strCheckField;
            }
            //Get the Actual Values after Getting the Check Table Name and Field Name
            this.InitializeTables();
            // blnIsTable marks the path that sends "X" as the second select argument. It is later
            // passed as pIsDistinct, which skips the duplicate check while filling.
            bool blnIsTable = false;
            try
            {
                string strQueryF4 = string.Empty;
                // The listed numeric type names read every value. Any other type, including null,
                // filters out empty values; for example, a String field F1 of T1 gives SELECT
                // T1~F1 FROM T1 WHERE (T1~F1 NOT = '').
                switch (pstrFieldType)
                {
                    case "Int16":
                    case "Int32":
                    case "Byte":
                    case "Decimal":
                    case "Double":
                        strQueryF4 = "SELECT " + pstrTableName + "~" + pstrFieldName + " FROM " + pstrTableName;
                        break;
                    default:
                        strQueryF4 = "SELECT " + pstrTableName + "~" + pstrFieldName + " FROM " + pstrTableName + " WHERE (" + pstrTableName + "~" + pstrFieldName + " NOT = '')";
                        break;
                }

                string strTableType = String.Empty;
                // IsTableTypeSupported runs its own select and replaces the shared tables that
                // InitializeTables has just created, so the select below gets the tables it left.
                // Its SapConnectorException is caught below and wrapped again.
                int tablestatus = IsTableTypeSupported(pstrTableName, out strTableType);
                if (tablestatus == 0)
                {
                    // Only status 0 with TRANSP or VIEW uses the "X" call. POOL, CLUSTER,
                    // unsupported classes and names missing from DD02L all use the plain call.
                    if (strTableType == "TRANSP" || strTableType == "VIEW")
                    {
                        if (MobjSapConnector.ExpectedClientVersion == (int)RfcVersion.RfcRelease6100)
                            objProxyWFM._WINSHTLQ_QRE_RFC_SELECT(MstrSapResultSeprator, "X", MintF4nspTimeOut, "F", string.Empty, strQueryF4, MobjSapConnector.UserName.ToString().ToUpper(),
                                                                    pintRecordCount, 0, ref mobjDifferentDataTableCollection, MFieldCollection, mOptionCollection);
                        else if (MobjSapConnector.ExpectedClientVersion >= (int)RfcVersion.RfcRelease620)
                            objProxyWFM._WINSHTLQ_QRE_RFC_SELECT(MstrSapResultSeprator, "X", MintF4nspTimeOut, "F", string.Empty, strQueryF4, string.Empty, MobjSapConnector.UserName.ToString().ToUpper(),
                                                                    0, pintRecordCount, 0, ref mobjDifferentDataTableCollection, MFieldCollection, mOptionCollection);
                        blnIsTable = true;
                    }
                    else
                    {
                        if (MobjSapConnector.ExpectedClientVersion == (int)RfcVersion.RfcRelease6100)
                            objProxyWFM._WINSHTLQ_QRE_RFC_SELECT(MstrSapResultSeprator, string.Empty, MintF4nspTimeOut, "F", string.Empty, strQueryF4, MobjSapConnector.UserName.ToString().ToUpper(),
                                                                        pintRecordCount, 0, ref mobjDifferentDataTableCollection, MFieldCollection, mOptionCollection);
                        else if (MobjSapConnector.ExpectedClientVersion >= (int)RfcVersion.RfcRelease620)
                            objProxyWFM._WINSHTLQ_QRE_RFC_SELECT(MstrSapResultSeprator, string.Empty, MintF4nspTimeOut, "F", string.Empty, strQueryF4, string.Empty, MobjSapConnector.UserName.ToString().ToUpper(),
                                                                        0, pintRecordCount, 0, ref mobjDifferentDataTableCollection, MFieldCollection, mOptionCollection);
                    }
                }
                else
                {
                    if (MobjSapConnector.ExpectedClientVersion == (int)RfcVersion.RfcRelease6100)
                        objProxyWFM._WINSHTLQ_QRE_RFC_SELECT(MstrSapResultSeprator, string.Empty, MintF4nspTimeOut, "F", string.Empty, strQueryF4, MobjSapConnector.UserName.ToString().ToUpper(),
                                                                    pintRecordCount, 0, ref mobjDifferentDataTableCollection, MFieldCollection, mOptionCollection);
                    else if (MobjSapConnector.ExpectedClientVersion >= (int)RfcVersion.RfcRelease620)
                        objProxyWFM._WINSHTLQ_QRE_RFC_SELECT(MstrSapResultSeprator, string.Empty, MintF4nspTimeOut, "F", string.Empty, strQueryF4, string.Empty, MobjSapConnector.UserName.ToString().ToUpper(),
                                                                    0, pintRecordCount, 0, ref mobjDifferentDataTableCollection, MFieldCollection, mOptionCollection);
                }
            }
            catch (ERPConnect.ERPException objERPException)
            {
                log.Error("ERP Error while extracting query result for the field values", objERPException);
                this.MobjSapConnector.CloseConnection(false);
                this.MobjSapConnector.OpenConnection();

                string strErrorMessage = string.Empty;
                if (objERPException.ABAPException.Trim().Length > 0)
                    strErrorMessage = objERPException.ABAPException.Trim();
                else
                    strErrorMessage = objERPException.Message.Trim();

                throw (new SapExtractorException(FormattedMessage(strErrorMessage, string.Empty, pstrFieldName, MobjSapConnector.SystemName)));
            }
            catch (Exception objException)
            {
                // Unlike the other handlers in this method, this one reconnects and wraps the
                // error without logging it.
                this.MobjSapConnector.CloseConnection(false);
                this.MobjSapConnector.OpenConnection();

                throw (new SapExtractorException(FormattedMessage(objException.Message.ToString(), string.Empty, pstrFieldName, MobjSapConnector.SystemName)));
            }

            // Filling happens only when the final select returned rows; otherwise the two-column
            // table is returned empty.
            if (mobjDifferentDataTableCollection.RowCount > 0)
            {
                FillFieldValueResult(ref dtInner, ref mobjDifferentDataTableCollection, blnIsTable);
            }
            return dtInner;
        }
        #endregion Get Field Values

        #endregion PUBLIC METHODS

        #region PRIVATE METHODS

        /// <summary>
        /// Extracts the select list from query text: the part between the first SELECT (any case)
        /// and the first " FROM ", trimmed, with each ~ turned into a dot and split on spaces. For
        /// example, "SELECT T1~F1  T1~F2 FROM T1" gives ["T1.F1", "T1.F2"]. Returns null for empty
        /// text or when either keyword is missing.
        /// </summary>
        private static string[] GetFieldList(string pstrQuery)
        {
            int index1 = 0;
            int index2 = 0;
            string strFieldList = String.Empty;
            string[] strFields = null;

            if (pstrQuery.Length != (int)StringLength.IsEmpty)
            {
                index1 = pstrQuery.IndexOf("SELECT", 0, StringComparison.OrdinalIgnoreCase);
                index2 = pstrQuery.IndexOf(" FROM ", 0, StringComparison.OrdinalIgnoreCase);

                if (index1 != -1 && index2 != -1)
                {
                    index1 = index1 + "SELECT".Length;
                    strFieldList = pstrQuery.Substring(index1, index2 - index1);
                    strFieldList = strFieldList.Trim();

                    //Replace the tilde with a dot and double spaces with single space
                    strFieldList = strFieldList.Replace('~', '.');
                    // One Replace pass collapses each pair of spaces, so a run of three spaces
                    // still leaves two and Split then yields an empty entry.
                    strFieldList = strFieldList.Replace("  ", " ");
                    strFields = strFieldList.Split(' ');
                }
            }
            return strFields;
        }


        /// <summary>
        /// Checks the table class in column 6 of the first result row. If the class is supported,
        /// it adds one row: the DataTable's own name (set by GetMetaData to the SAP table), column
        /// 7, and the class. TRANSP, POOL and CLUSTER pass directly; VIEW passes only when
        /// IsViewSupported finds view class P or D. Anything else throws TableNotSupported with the
        /// table name.
        /// </summary>
        private void FillTableInfoDataTable(DifferentDataTableCollection pobjTableCollection, ref DataTable pdtblTableInfoTable)
        {
            if (pobjTableCollection.RowCount > 0)
            {
                string strTableType = string.Empty;
                string strResponse = string.Empty;
                strResponse = pobjTableCollection.GetRowData(0);
                string[] resultArray;
                resultArray = strResponse.Split(MstrSapResultSeprator.ToCharArray()[0]);

                strTableType = resultArray[6].ToString().Trim();
                if (string.Compare(strTableType, "TRANSP") == 0 || string.Compare(strTableType, "POOL") == 0 || string.Compare(strTableType, "CLUSTER") == 0 || string.Compare(strTableType, "VIEW") == 0)
                {
                    bool blnIsViewSupported = true;
                    if (string.Compare(strTableType, "VIEW") == 0)
                        blnIsViewSupported = IsViewSupported(pdtblTableInfoTable.TableName.ToString().Trim());
                    if (blnIsViewSupported)
                    {
                        DataRow nRow;
                        nRow = pdtblTableInfoTable.NewRow();
                        nRow[0] = pdtblTableInfoTable.TableName.ToString().Trim();
                        nRow[1] = resultArray[7].ToString().Trim();
                        nRow[2] = resultArray[6].ToString().Trim();
                        pdtblTableInfoTable.Rows.Add(nRow);
                    }
                    else
                        throw (new SapExtractorException(String.Format(AthenaEngineResource.EXT_IDM_TableNotSupported, pdtblTableInfoTable.TableName.ToString().Trim())));
                }
                else
                    throw (new SapExtractorException(String.Format(AthenaEngineResource.EXT_IDM_TableNotSupported, pdtblTableInfoTable.TableName.ToString().Trim())));
            }
        }


        /// <summary>
        /// Builds the DD02T/DD02L join for SearchSapTable. Each expression string is appended
        /// unchanged after its column name, so it carries its own operator and value, such as "LIKE
        /// 'T%'". Only the first name expression is used; description expressions are joined with
        /// OR.
        /// </summary>
        private string CreateTableSearchSQLString(string[] pstrTableNameExpression, string[] pstrTableDescExpression, SearchTable searchType)
        {
            string strQuery = String.Empty;
            string strTableNameExpression = String.Empty;
            string strTableDescExpression = String.Empty;
            string strLangugageCriterion = String.Empty;

            if (pstrTableNameExpression != null)
                strTableNameExpression = "DD02T~TABNAME " + pstrTableNameExpression[0];
            if (pstrTableDescExpression != null)
            {
                foreach (string temp in pstrTableDescExpression)
                    strTableDescExpression = strTableDescExpression + "DD02T~DDTEXT " + temp + " OR ";
                // Cuts from one character before the last OR to drop the trailing " OR ". For
                // example, ["LIKE '%A%'", "= 'B'"] builds "DD02T~DDTEXT LIKE '%A%' OR DD02T~DDTEXT
                // = 'B' OR " and leaves "DD02T~DDTEXT LIKE '%A%' OR DD02T~DDTEXT = 'B'". An empty
                // array finds no OR, so Substring gets length -2 and throws.
                strTableDescExpression = strTableDescExpression.Substring(0, strTableDescExpression.LastIndexOf("OR") - 1);
            }
            // The connector's language filters DD02T; a blank language falls back to
            // DefaultLanguage.
            strLangugageCriterion = MobjSapConnector.Language;
            if (MobjSapConnector.Language.Trim().Length == 0)
                strLangugageCriterion = MobjSapConnector.DefaultLanguage;

            // All three modes limit results to TRANSP, CLUSTER and POOL tables and to views of
            // class P or D, the same classes FillTableInfoDataTable accepts. A searchType outside
            // the three cases returns an empty query.
            switch (searchType)
            {
                case SearchTable.TableName:
                    strQuery = "SELECT DD02T~TABNAME DD02L~TABCLASS DD02T~DDTEXT FROM DD02T INNER JOIN DD02L ON DD02T~TABNAME = DD02L~TABNAME WHERE (" + strTableNameExpression
                        + ") AND (DD02T~DDLANGUAGE = '" + strLangugageCriterion + "')"
                        + " AND (DD02L~TABCLASS = 'TRANSP' OR DD02L~TABCLASS = 'CLUSTER'" +
                    " OR DD02L~TABCLASS = 'POOL' OR (DD02L~TABCLASS = 'VIEW' AND (DD02L~VIEWCLASS = 'P' OR DD02L~VIEWCLASS = 'D')))";
                    break;
                case SearchTable.TableDesc:
                    strQuery = "SELECT DD02T~TABNAME DD02L~TABCLASS DD02T~DDTEXT FROM DD02T INNER JOIN DD02L ON DD02T~TABNAME = DD02L~TABNAME WHERE (" + strTableDescExpression + ") AND (DD02T~DDLANGUAGE = '" + strLangugageCriterion + "')"
                        + " AND (DD02L~TABCLASS = 'TRANSP' OR DD02L~TABCLASS = 'CLUSTER'" +
                    " OR DD02L~TABCLASS = 'POOL' OR (DD02L~TABCLASS = 'VIEW' AND (DD02L~VIEWCLASS = 'P' OR DD02L~VIEWCLASS = 'D')))";
                    break;
                case SearchTable.Both:
                    strQuery = "SELECT DD02T~TABNAME DD02L~TABCLASS DD02T~DDTEXT FROM DD02T INNER JOIN DD02L ON DD02T~TABNAME = DD02L~TABNAME WHERE (" + strTableNameExpression + ") AND (" + strTableDescExpression + ") AND (DD02T~DDLANGUAGE = '" + strLangugageCriterion + "')"
                        + " AND (DD02L~TABCLASS = 'TRANSP' OR DD02L~TABCLASS = 'CLUSTER'" +
                    " OR DD02L~TABCLASS = 'POOL' OR (DD02L~TABCLASS = 'VIEW' AND (DD02L~VIEWCLASS = 'P' OR DD02L~VIEWCLASS = 'D')))";
                    break;
            }
            return strQuery;
        }


        /// <summary>
        /// Builds the DDFTX query for SearchSapField with the same expression, OR-trimming and
        /// language rules as the table search. DDFTX is joined to DD02L for the class filter and to
        /// DD02T for the table text in the same language.
        /// </summary>
        private string CreateFieldSearchSQLString(string[] pstrFieldNameExpression, string[] pstrFieldDescExpression, SearchField searchType)
        {
            string strQuery = String.Empty;
            string strFieldNameExpression = String.Empty;
            string strFieldDescExpression = String.Empty;
            string strLangugageCriterion = String.Empty;
            if (pstrFieldNameExpression != null)
                strFieldNameExpression = "DDFTX~FIELDNAME " + pstrFieldNameExpression[0];
            if (pstrFieldDescExpression != null)
            {
                foreach (string temp in pstrFieldDescExpression)
                    strFieldDescExpression = strFieldDescExpression + "DDFTX~FIELDTEXT " + temp + " OR ";
                strFieldDescExpression = strFieldDescExpression.Substring(0, strFieldDescExpression.LastIndexOf("OR") - 1);
            }

            strLangugageCriterion = MobjSapConnector.Language;
            if (MobjSapConnector.Language.Trim().Length == 0)
                strLangugageCriterion = MobjSapConnector.DefaultLanguage;

            // Up to version 10100, DD02T is joined with INNER JOIN, so a field appears only when
            // its table has a text in that language. Above that, a LEFT OUTER JOIN keeps such
            // fields with an empty table text.
            if (MobjSapConnector.ExpectedClientVersion <= 10100)
            {
                switch (searchType)
                {
                    case SearchField.FieldName:
                        strQuery = "SELECT DDFTX~TABNAME DD02L~TABCLASS DDFTX~FIELDNAME DDFTX~FIELDTEXT DD02T~DDTEXT"
                            + " FROM DDFTX INNER JOIN DD02L ON DDFTX~TABNAME = DD02L~TABNAME INNER JOIN DD02T ON DDFTX~TABNAME = DD02T~TABNAME AND DDFTX~DDLANGUAGE = DD02T~DDLANGUAGE WHERE (" + strFieldNameExpression + ") AND (DDFTX~DDLANGUAGE = '" + strLangugageCriterion + "')"
                            + " AND (DD02L~TABCLASS = 'TRANSP' OR DD02L~TABCLASS = 'CLUSTER'" +
                            " OR DD02L~TABCLASS = 'POOL' OR (DD02L~TABCLASS = 'VIEW' AND (DD02L~VIEWCLASS = 'P' OR DD02L~VIEWCLASS = 'D')))";

                        break;
                    case SearchField.FieldDesc:
                        strQuery = "SELECT DDFTX~TABNAME DD02L~TABCLASS DDFTX~FIELDNAME DDFTX~FIELDTEXT DD02T~DDTEXT"
                            + " FROM DDFTX INNER JOIN DD02L ON DDFTX~TABNAME = DD02L~TABNAME INNER JOIN DD02T ON DDFTX~TABNAME = DD02T~TABNAME AND DDFTX~DDLANGUAGE = DD02T~DDLANGUAGE WHERE (" + strFieldDescExpression + ") AND (DDFTX~DDLANGUAGE = '" + strLangugageCriterion + "')"
                            + " AND (DD02L~TABCLASS = 'TRANSP' OR DD02L~TABCLASS = 'CLUSTER'" +
                            " OR DD02L~TABCLASS = 'POOL' OR (DD02L~TABCLASS = 'VIEW' AND (DD02L~VIEWCLASS = 'P' OR DD02L~VIEWCLASS = 'D')))";

                        break;
                    case SearchField.Both:
                        strQuery = "SELECT DDFTX~TABNAME DD02L~TABCLASS DDFTX~FIELDNAME DDFTX~FIELDTEXT DD02T~DDTEXT"
                            + " FROM DDFTX INNER JOIN DD02L ON DDFTX~TABNAME = DD02L~TABNAME INNER JOIN DD02T ON DDFTX~TABNAME = DD02T~TABNAME AND DDFTX~DDLANGUAGE = DD02T~DDLANGUAGE WHERE (" + strFieldNameExpression + ") AND (" + strFieldDescExpression + ") AND (DDFTX~DDLANGUAGE = '" + strLangugageCriterion + "')"
                            + " AND (DD02L~TABCLASS = 'TRANSP' OR DD02L~TABCLASS = 'CLUSTER'" +
                            " OR DD02L~TABCLASS = 'POOL' OR (DD02L~TABCLASS = 'VIEW' AND (DD02L~VIEWCLASS = 'P' OR DD02L~VIEWCLASS = 'D')))";

                        break;
                }
            }
            else
            {
                switch (searchType)
                {
                    case SearchField.FieldName:
                        strQuery = "SELECT DDFTX~TABNAME DD02L~TABCLASS DDFTX~FIELDNAME DDFTX~FIELDTEXT DD02T~DDTEXT"
                            + " FROM DDFTX INNER JOIN DD02L ON DDFTX~TABNAME = DD02L~TABNAME LEFT OUTER JOIN DD02T ON DDFTX~TABNAME = DD02T~TABNAME AND DDFTX~DDLANGUAGE = DD02T~DDLANGUAGE WHERE (" + strFieldNameExpression + ") AND (DDFTX~DDLANGUAGE = '" + strLangugageCriterion + "')"
                            + " AND (DD02L~TABCLASS = 'TRANSP' OR DD02L~TABCLASS = 'CLUSTER'" +
                            " OR DD02L~TABCLASS = 'POOL' OR (DD02L~TABCLASS = 'VIEW' AND (DD02L~VIEWCLASS = 'P' OR DD02L~VIEWCLASS = 'D')))";

                        break;
                    case SearchField.FieldDesc:
                        strQuery = "SELECT DDFTX~TABNAME DD02L~TABCLASS DDFTX~FIELDNAME DDFTX~FIELDTEXT DD02T~DDTEXT"
                            + " FROM DDFTX INNER JOIN DD02L ON DDFTX~TABNAME = DD02L~TABNAME LEFT OUTER JOIN DD02T ON DDFTX~TABNAME = DD02T~TABNAME AND DDFTX~DDLANGUAGE = DD02T~DDLANGUAGE WHERE (" + strFieldDescExpression + ") AND (DDFTX~DDLANGUAGE = '" + strLangugageCriterion + "')"
                            + " AND (DD02L~TABCLASS = 'TRANSP' OR DD02L~TABCLASS = 'CLUSTER'" +
                            " OR DD02L~TABCLASS = 'POOL' OR (DD02L~TABCLASS = 'VIEW' AND (DD02L~VIEWCLASS = 'P' OR DD02L~VIEWCLASS = 'D')))";

                        break;
                    case SearchField.Both:
                        strQuery = "SELECT DDFTX~TABNAME DD02L~TABCLASS DDFTX~FIELDNAME DDFTX~FIELDTEXT DD02T~DDTEXT"
                            + " FROM DDFTX INNER JOIN DD02L ON DDFTX~TABNAME = DD02L~TABNAME LEFT OUTER JOIN DD02T ON DDFTX~TABNAME = DD02T~TABNAME AND DDFTX~DDLANGUAGE = DD02T~DDLANGUAGE WHERE (" + strFieldNameExpression + ") AND (" + strFieldDescExpression + ") AND (DDFTX~DDLANGUAGE = '" + strLangugageCriterion + "')"
                            + " AND (DD02L~TABCLASS = 'TRANSP' OR DD02L~TABCLASS = 'CLUSTER'" +
                            " OR DD02L~TABCLASS = 'POOL' OR (DD02L~TABCLASS = 'VIEW' AND (DD02L~VIEWCLASS = 'P' OR DD02L~VIEWCLASS = 'D')))";

                        break;
                }
            }

            return strQuery;
        }



        /// <summary>
        /// Adds the search columns, then one row per result: Selection false, then name, class and
        /// description from columns 0 to 2, each trimmed. The columns must exist before the named
        /// assignments, so CreateTableSearchResultColumns runs first.
        /// </summary>
        private void FillTableSearchDT(DifferentDataTableCollection pobjTableCollection, ref DataTable dtSearchResult)
        {
            CreateTableSearchResultColumns(ref dtSearchResult);
            if (pobjTableCollection.RowCount > 0)
            {
                for (int intCount = 0; intCount < pobjTableCollection.RowCount; intCount++)
                {
                    string strResponse = String.Empty;
                    strResponse = pobjTableCollection.GetRowData(intCount);
                    string[] resultArray = strResponse.Split(MstrSapResultSeprator.ToCharArray()[0]);
                    DataRow nRow;
                    nRow = dtSearchResult.NewRow();
                    nRow[TableSearchResultDT.Selection.ToString()] = false;
                    nRow[TableSearchResultDT.TableName.ToString()] = resultArray[0].Trim();
                    nRow[TableSearchResultDT.TableType.ToString()] = resultArray[1].Trim();
                    nRow[TableSearchResultDT.TableDesc.ToString()] = resultArray[2].Trim();
                    dtSearchResult.Rows.Add(nRow);
                }
            }
        }
        /// <summary>
        /// Follows the same pattern with five columns, in the select-list order of
        /// CreateFieldSearchSQLString: table name, class, field name, field text and table text.
        /// </summary>
        private void FillFieldSearchDT(DifferentDataTableCollection pobjTableCollection, ref DataTable dtFieldSearchResult)
        {
            CreateFieldSearchResultsColumns(ref dtFieldSearchResult);
            if (pobjTableCollection.RowCount > 0)
            {
                for (int intCount = 0; intCount < pobjTableCollection.RowCount; intCount++)
                {
                    string strResponse = string.Empty;
                    strResponse = pobjTableCollection.GetRowData(intCount);
                    string[] resultArray = strResponse.Split(MstrSapResultSeprator.ToCharArray()[0]);
                    DataRow nRow;
                    nRow = dtFieldSearchResult.NewRow();
                    nRow[FieldSearchResultDT.Selection.ToString()] = false;
                    nRow[FieldSearchResultDT.TableName.ToString()] = resultArray[0].Trim();
                    nRow[FieldSearchResultDT.TableType.ToString()] = resultArray[1].Trim();
                    nRow[FieldSearchResultDT.FieldName.ToString()] = resultArray[2].Trim();
                    nRow[FieldSearchResultDT.FieldDesc.ToString()] = resultArray[3].Trim();
                    nRow[FieldSearchResultDT.TableDesc.ToString()] = resultArray[4].Trim();
                    dtFieldSearchResult.Rows.Add(nRow);

                }
            }
        }
        /// <summary>
        /// Adds each row's first column, trimmed, as a FieldValue with Selection false. When
        /// pIsDistinct is false, a value already in the table is skipped, so rows A, B, A give A
        /// and B. When it is true, every row is added.
        /// </summary>
        private void FillFieldValueResult(ref DataTable pdtFieldValues, ref DifferentDataTableCollection pobjTableCollection, bool pIsDistinct)
        {
            if (pobjTableCollection.RowCount > 0)
            {
                for (int intCount = 0; intCount < pobjTableCollection.RowCount; intCount++)
                {
                    string strResponse = string.Empty;
                    strResponse = pobjTableCollection.GetRowData(intCount);
                    string[] resultArray = strResponse.Split(MstrSapResultSeprator.ToCharArray()[0]);
                    string field = resultArray[0].Trim();
                    // Quotes are doubled only for the Select filter; the stored value is the
                    // original text. For example, O'X is looked up as 'O''X' and stored as O'X.
                    field = field.Replace("'", "''");
                    if (!pIsDistinct)
                    {
                        DataRow[] dr = pdtFieldValues.Select(FieldValues.FieldValue.ToString() + "='" + field + "'");
                        if (dr.Length == 0)
                        {
                            DataRow fRow;
                            fRow = pdtFieldValues.NewRow();
                            fRow[FieldValues.Selection.ToString()] = false;
                            fRow[FieldValues.FieldValue.ToString()] = resultArray[0].Trim();
                            pdtFieldValues.Rows.Add(fRow);
                        }
                    }
                    else
                    {
                        DataRow fRow;
                        fRow = pdtFieldValues.NewRow();
                        fRow[FieldValues.Selection.ToString()] = false;
                        fRow[FieldValues.FieldValue.ToString()] = resultArray[0].Trim();
                        pdtFieldValues.Rows.Add(fRow);
                    }
                }
                // Sorting runs once, after all rows are added. Its result replaces the caller's
                // table through the ref parameter, so GetFieldValues returns the sorted table.
                pdtFieldValues = SortDataTable(pdtFieldValues, FieldValues.FieldValue.ToString(), "ASC");
            }
        }

        /// <summary>
        /// Reads the table class from DD02L. It returns 0 with the class for TRANSP, POOL, CLUSTER
        /// or a view that IsViewSupported accepts; -1 with an empty type for any other class or an
        /// unsupported view; and -2 when DD02L has no row. Unlike the other selects, it sends a
        /// single space as separator, timeout 0, no reading option, and the user name without
        /// uppercasing.
        /// </summary>
        private int IsTableTypeSupported(string pstrSapTableName, out string pstrTableType)
        {
            pstrSapTableName = pstrSapTableName.Trim().ToUpper();
            ProxyWFM objProxyWFM = new ProxyWFM(this.MobjSapConnector.SapConnectionObj, this.MobjSapConnector.FMExistence, this.MobjSapConnector.ExpectedClientVersion, MintUnicodeFactor);

            //...Initialize all the WFM kernel specific datatables...
            InitializeTables();

            //Get the Table type

            string strQuery = "Select DD02L~TABCLASS From DD02L WHERE DD02L~TABNAME = " + "'" + EscapeSqlLiteral(pstrSapTableName) + "'";

            string strTableType = String.Empty;

            // The name is already uppercase, so this changes only the lowercase parts of the
            // statement such as "Select" and "From".
            strQuery = strQuery.ToUpper();

            try
            {
                if (MobjSapConnector.ExpectedClientVersion == (int)RfcVersion.RfcRelease6100)
                    objProxyWFM._WINSHTLQ_QRE_RFC_SELECT(" ", string.Empty, 0, string.Empty, string.Empty, strQuery, MobjSapConnector.UserName.ToString(), 0, 0, ref mobjDifferentDataTableCollection, MFieldCollection, mOptionCollection);
                else if (MobjSapConnector.ExpectedClientVersion >= (int)RfcVersion.RfcRelease620)
                    objProxyWFM._WINSHTLQ_QRE_RFC_SELECT(" ", string.Empty, 0, string.Empty, string.Empty, strQuery, string.Empty, MobjSapConnector.UserName.ToString(), 0, 0, 0, ref mobjDifferentDataTableCollection, MFieldCollection, mOptionCollection);
            }
            catch (ERPConnect.ERPException objERPException)
            {
                log.Error("ERP Error while validating table names allowed", objERPException);
                this.MobjSapConnector.CloseConnection(false);
                this.MobjSapConnector.OpenConnection();


                string strErrorMessage = String.Empty;
                if (objERPException.ABAPException.Trim().Length > 0)
                    strErrorMessage = objERPException.ABAPException.Trim();
                else
                    strErrorMessage = objERPException.Message.Trim();

                // Errors surface as SapConnectorException; in GetFieldValues the general handler
                // catches them and wraps them again.
                throw (new SapConnectorException(strErrorMessage));
            }
            catch (Exception objException)
            {
                log.Error("Error while validating table names allowed", objException);
                this.MobjSapConnector.CloseConnection(false);
                this.MobjSapConnector.OpenConnection();

                throw (new SapConnectorException(objException.Message.ToString()));
            }
            if (mobjDifferentDataTableCollection.RowCount > 0)
            {
                // The whole first row, trimmed and uppercased, is taken as the class, because only
                // one column is selected.
                strQuery = mobjDifferentDataTableCollection.GetRowData((int)Row.Zero);
                strQuery = strQuery.Trim().ToUpper();
                if (string.Compare(strQuery, "TRANSP") == 0 || string.Compare(strQuery, "POOL") == 0 || string.Compare(strQuery, "CLUSTER") == 0 || string.Compare(strQuery, "VIEW") == 0)
                {
                    bool blnIsViewSupported = true;
                    if (string.Compare(strQuery, "VIEW") == 0)
                        blnIsViewSupported = IsViewSupported(pstrSapTableName);
                    if (blnIsViewSupported)
                    {
                        pstrTableType = strQuery;
                        return 0;
                    }
                    else
                    {
                        pstrTableType = string.Empty;
                        return -1;
                    }
                }
                else
                {
                    pstrTableType = string.Empty;
                    return -1;
                }
            }
            else
            {
                pstrTableType = string.Empty;
                return -2;
            }
        }

        /// <summary>
        /// Returns true only when DD02L holds the name with view class P or D. It uses its own
        /// field, option and result tables, so callers' shared tables, such as the metadata rows
        /// GetMetaData is still parsing, are left untouched. A null name returns false, a failed
        /// ping throws, and any select failure reconnects and returns false.
        /// </summary>
        private bool IsViewSupported(string pstrSapTableName)
        {
            if (pstrSapTableName == null)
                return false;

            if (!this.MobjSapConnector.SapConnectionObj.Ping())
                throw (new SapExtractorException(AthenaEngineResource.EXT_IDM_NoConnToSap));


            string strQuery = "SELECT DD02L~TABNAME FROM DD02L WHERE (DD02L~TABNAME = '" + EscapeSqlLiteral(pstrSapTableName) + "') AND (DD02L~VIEWCLASS = 'P' OR DD02L~VIEWCLASS = 'D')";

            ProxyWFM objProxyWFM = new ProxyWFM(this.MobjSapConnector.SapConnectionObj, this.MobjSapConnector.FMExistence, this.MobjSapConnector.ExpectedClientVersion, MintUnicodeFactor);
            ProxyWFM.FIELDSTable fieldCollection = new ProxyWFM.FIELDSTable(MintUnicodeFactor);
            ProxyWFM.OPTIONSTable optionCollection = new ProxyWFM.OPTIONSTable(MintUnicodeFactor);
            DifferentDataTableCollection dataRow = new DifferentDataTableCollection(MintUnicodeFactor);

            //...Call the RFC Function module in the SAP system...
            try
            {
                if (MobjSapConnector.ExpectedClientVersion == (int)RfcVersion.RfcRelease6100)
                    objProxyWFM._WINSHTLQ_QRE_RFC_SELECT(MstrSapResultSeprator, string.Empty, MintF4nspTimeOut, "F", string.Empty, strQuery, MobjSapConnector.UserName.ToString().ToUpper(),
                                                            0, 0, ref dataRow, fieldCollection, optionCollection);
                else if (MobjSapConnector.ExpectedClientVersion >= (int)RfcVersion.RfcRelease620)
                    objProxyWFM._WINSHTLQ_QRE_RFC_SELECT(MstrSapResultSeprator, string.Empty, MintF4nspTimeOut, "F", string.Empty, strQuery, string.Empty, MobjSapConnector.UserName.ToString().ToUpper(),
                                                            0, 0, 0, ref dataRow, fieldCollection, optionCollection);
                // Any row is enough; its content is not read.
                if (dataRow.RowCount > 0)
                    return true;
            }
            catch (Exception objException)
            {
                log.Error("Exception occured while validating if view is supported", objException);
                this.MobjSapConnector.CloseConnection(false);
                this.MobjSapConnector.OpenConnection();

                return false;
            }

            return false;


        }

        /// <summary>
        /// Doubles each single quote so the value fits inside a quoted literal: O'X becomes O''X.
        /// Null is returned unchanged.
        /// </summary>
        private static string EscapeSqlLiteral(string pstrValue)
        {
            if (pstrValue == null)
                return pstrValue;
            return pstrValue.Replace("'", "''");
        }

        /// <summary>
        /// Replaces the shared field, option and result tables with new empty ones sized with
        /// MintUnicodeFactor. New instances are created instead of clearing the old ones, so a
        /// result collection already placed in a QueryResultDetail keeps its rows.
        /// </summary>
        private void InitializeTables()
        {
            MFieldCollection = new ProxyWFM.FIELDSTable(MintUnicodeFactor);
            mOptionCollection = new ProxyWFM.OPTIONSTable(MintUnicodeFactor);
            mobjDifferentDataTableCollection = new DifferentDataTableCollection(MintUnicodeFactor);
        }

        #endregion PRIVATE METHODS
    }

}

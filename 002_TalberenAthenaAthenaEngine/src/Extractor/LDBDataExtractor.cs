/*
 * Reads SAP logical database (LDB) metadata, runs LDB queries, counts matching records, and
 * searches LDBs and their nodes, all through a ProxyLDB built over the shared SAP connector. Each
 * operation resets the shared fields with InitializeTables and fills a where table or option rows
 * where needed. It then makes one or more remote calls and splits every returned row on the first
 * character of MstrSapResultSeprator into DataTable rows. GetMetaData runs in a fixed order:
 * description, node structure, field metadata of the reference tables, then selection screen, and
 * later steps read tables built by earlier ones. On any failure the connection is closed and
 * reopened, and the error is rethrown as SapExtractorException, preferring the ABAP exception text
 * when it is present.
 */
using System;
using System.Data;
using System.Security;
using ERPConnect;
using System.Text;
using Talberen.Common.SapConnectorApi;
using Talberen.Athena.AthenaEngine.Component;
using Talberen.Athena.AthenaEngine.Extractor;
using Talberen.Athena.AthenaEngine.QueryFieldList;
using Talberen.Athena.AthenaEngine.AppOptions;
using Talberen.Athena.AthenaEngine.Resource;

namespace Talberen.Athena.AthenaEngine.Extractor
{
    /// <summary>
    /// Befined the methods to extract different attributes of SAP LDB
    /// </summary>
    public class LDBDataExtractor : SapDataExtractor
    {
        /// <summary>
        /// Selection criteria rows sent with the LDB process call. InitializeTables replaces it
        /// with an empty table, and GetQueryResult and GetQueryResultNoOfRecords fill it from their
        /// condition table after that reset.
        /// </summary>
        private ProxyLDB.QWHERETable mWhereClauseTable;
        /// <summary>
        /// Option rows passed with every remote call. GetMetaData adds an "LDB" row before reading
        /// reference tables, and GetQueryResult may add a "TRACE" row. InitializeTables replaces
        /// the object, so rows must be added after the reset, not before it.
        /// </summary>
        private ProxyWFM.OPTIONSTable mOptionCollection;
        /// <summary>
        /// Receives the raw result rows of the latest remote call. It is passed by ref to the
        /// proxy, and every parsing helper reads from this field, so it must still hold the
        /// intended call's output when a helper runs.
        /// </summary>
        private DifferentDataTableCollection mobjDifferentDataTableCollection;

        //Timeout used for the F4 NSP calls.
        private const int MintF4nspTimeOut = 120;

        /// <summary>
        /// One logger shared by all instances. Every catch block writes the exception here before
        /// reconnecting and rethrowing.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(LDBDataExtractor));

        /// <summary>
        /// Intialise object with an object of Sap connector, field collection and WFM execution criteria
        /// </summary>
        /// <param name="pobjSapConnector">Object of SAP connector which is availble in main form</param>
        /// <summary>
        /// The nodes of a logical database are dictionary tables, so their values are read as for a
        /// table query through the query function modules.
        /// </summary>
        public override DataTable GetFieldValues(string pstrTableName, string pstrFieldName, int pintRecordCount, string pstrFieldType)
        {
            // The connector is copied into a local because the WFMDataExtractor constructor takes
            // it by ref; any reassignment made there lands on the local, not on this instance's
            // connector.
            SapConnector objSapConnector = MobjSapConnector;
            // A new extractor is built for each call, so its tables and result collection are
            // separate from this instance's fields.
            return new WFMDataExtractor(ref objSapConnector).GetFieldValues(pstrTableName, pstrFieldName, pintRecordCount, pstrFieldType);
        }

        /// <summary>
        /// The result separator is chosen once, here, and every later Split uses only its first
        /// character. GetMetaData, the search helpers and GetQueryResult all depend on this choice
        /// matching the separator the SAP side writes into result rows.
        /// </summary>
        public LDBDataExtractor(ref SapConnector pobjSapConnector)
            : base(ref pobjSapConnector)
        {
            // Only an open connection is asked whether it is Unicode. A null connector takes the
            // else branch instead of being dereferenced.
            if (MobjSapConnector != null && MobjSapConnector.IsConnectionOpen)
            {
                // Unicode systems get mstrUnicodedSeprator. Non-Unicode systems get
                // mstrNonUnicodeSeprator.
                if (MobjSapConnector.SapConnectionObj.IsUnicode)
                {
                    MstrSapResultSeprator = mstrUnicodedSeprator;
                }
                else
                {
                    MstrSapResultSeprator = mstrNonUnicodeSeprator;
                }
            }
            else
            {
                // With no open connection the non-Unicode separator is the default. It stays in
                // place for the life of this instance, even if the connection opens later.
                MstrSapResultSeprator = mstrNonUnicodeSeprator;
            }
        }

        /// <summary>
        /// Retrieves meta data of LDB e.g Table Description, Field Descriptions, Field Data Type etc
        /// </summary>
        /// <param name="pstrLDBName">Name of the LDB to retrieves matadata</param>
        /// <returns>Dataset with all meta data</returns>
        public override DataSet GetMetaData(string pstrLDBName)
        {
            // All four tables are added to the returned set in this order when every step
            // succeeds. The structure and selection tables only get columns when their remote
            // calls return rows, so either may come back with no columns.
            DataSet ldbMetaDataSet = new DataSet("LDBInfo");
            DataTable ldbMatadataTable = new DataTable(pstrLDBName);
            DataTable ldbStructureTable = new DataTable("LDBStructure");
            DataTable fieldMetaDataTable = new DataTable("FieldMetaData");
            DataTable ldbFieldSelectionTable = new DataTable("LDBFieldSelection");

            // The blank-name check runs before the connection is pinged. A null name throws
            // NullReferenceException on Length rather than the blank-name error.
            if (pstrLDBName.Length == 0)
            {
                throw new SapExtractorException(AthenaEngineResource.EXT_IDM_BlankTableName);
            }

            // Pinging first makes a dead connection show up as the no-connection error instead of
            // an ERPException from the first remote call.
            if (!MobjSapConnector.SapConnectionObj.Ping())
            {
                throw new SapExtractorException(AthenaEngineResource.EXT_IDM_NoConnToSap);
            }

            //Create WFM proxy for LDB usage.
            ProxyLDB ProxyLDB = new ProxyLDB(MobjSapConnector.SapConnectionObj, MobjSapConnector.FMExistence, MobjSapConnector.ExpectedClientVersion, MintUnicodeFactor);
            // The reset must come before the first call so that rows or options left by an earlier
            // operation on this instance are not sent along.
            InitializeTables();
            try
            {
                // First remote step: runs the LDB process function for this LDB with the "Y" mode
                // argument, the fixed F4 timeout, zero skip and row count, and the empty where
                // table.
                ProxyLDB._WINSHTLQ_QRL_LDB_PROCESS(MstrSapResultSeprator, MintF4nspTimeOut, pstrLDBName, "Y", "", "", "", 0, 0, ref mobjDifferentDataTableCollection, mOptionCollection, mWhereClauseTable, "");
                string strLanguage = string.Empty;

                // A blank or whitespace-only connector language falls back to DefaultLanguage. The
                // same rule is used by both search SQL builders.
                if (MobjSapConnector.Language.Trim().Length == 0)
                {
                    strLanguage = MobjSapConnector.DefaultLanguage;
                }
                else
                {
                    strLanguage = MobjSapConnector.Language;
                }

                // Single quotes in the LDB name are doubled so the name stays one literal. For
                // example, O'X is written as 'O''X' inside the condition.
                string strSelectStatement = @"SELECT LDBT~LDBTEXT FROM LDBT WHERE (LDBT~LDBNAME = '" + pstrLDBName.Replace("'", "''") + "') AND (LDBT~SPRAS = '" + strLanguage + "')";

                // The reset clears the previous call's rows, so RowCount below reflects only the
                // description query.
                InitializeTables();
                // Reads the LDB text with the "F" mode argument. The user name is upper-cased
                // before being passed, as in every select in this class.
                ProxyLDB._WINSHTLQ_QRE_RFC_SELECT(MstrSapResultSeprator, "", MintF4nspTimeOut, "F", "", strSelectStatement,
                    "", MobjSapConnector.UserName.ToUpper(), 0, 0, 0, ref mobjDifferentDataTableCollection, MFieldCollection, mOptionCollection);

                // Columns are created before either branch, so the info table always has LDBName
                // and LDBDescription and exactly one row.
                CreateColumnsInLDBInfo(ref ldbMatadataTable);
                DataRow ldbInfoRow;
                if (mobjDifferentDataTableCollection.RowCount > 0)
                {
                    // Only the first returned row is read. The query selects one column, so a row
                    // such as "Flights " splits into one element, and its trimmed value "Flights"
                    // becomes the description.
                    string[] strSplitData = mobjDifferentDataTableCollection.GetRowData(0).Split(MstrSapResultSeprator.ToCharArray()[0]);

                    ldbInfoRow = ldbMatadataTable.NewRow();
                    ldbInfoRow[LDBInfo.LDBName.ToString()] = pstrLDBName;
                    if (strSplitData.Length > 0)
                    {
                        ldbInfoRow[LDBInfo.LDBDescription.ToString()] = strSplitData[0].Trim();
                    }
                    ldbMatadataTable.Rows.Add(ldbInfoRow);
                }
                else
                {
                    // With no text row, the LDB still gets a row with an empty description, so
                    // callers can read row 0 in every successful case.
                    DataRow newRow = ldbMatadataTable.NewRow();
                    newRow[LDBInfo.LDBName.ToString()] = pstrLDBName;
                    newRow[LDBInfo.LDBDescription.ToString()] = string.Empty;
                   
                    ldbMatadataTable.Rows.Add(newRow);
                }


                //Get LDB structure...
                string strQueryStatement = "SELECT LDBN~LDBNODE LDBN~PARENTNODE LDBN~CURRNUMB LDBN~STRUCTURE LDBN~TYPE FROM LDBN" +
                " WHERE (LDBN~LDBNAME = '" + pstrLDBName.Replace("'", "''") + "')";

                // The reset comes before the node query. Each returned row carries node, parent
                // node, level, structure and type, in that order, which FillLDBStructure maps by
                // position.
                InitializeTables();
                ProxyLDB._WINSHTLQ_QRE_RFC_SELECT(MstrSapResultSeprator, "", MintF4nspTimeOut, "F", "", strQueryStatement,
                    "", MobjSapConnector.UserName.ToUpper(), 0, 0, 0, ref mobjDifferentDataTableCollection, MFieldCollection, mOptionCollection);

                // Columns and rows are created only when nodes come back. FillLDBStructure takes
                // the table by ref and swaps in a copy sorted by level, so from here on
                // ldbStructureTable refers to that sorted copy.
                if (mobjDifferentDataTableCollection.RowCount > 0)
                {
                    //Create columns in metadata table...
                    CreateColumnsInLDBStructure(ref ldbStructureTable);

                    //Fill metadata table...
                    FillLDBStructure(ref ldbStructureTable, pstrLDBName);
                }

                // The option row is added after the reset because InitializeTables replaces
                // mOptionCollection. The same pair is repeated after each successful
                // reference-table read.
                InitializeTables();
                mOptionCollection.AddRow().TEXT1 = "LDB";
                // ToTable(true, ...) keeps one row per distinct ReferenceTable value, so a table
                // shared by several nodes is read only once. For example, nodes A and B that both
                // use table T give a single T row.
                DataTable objTableNames = ldbStructureTable.DefaultView.ToTable(true, LDBStructure.ReferenceTable.ToString());
              
                // Field metadata columns are created up front, so the table has its shape even
                // when no reference table returns rows.
                SapDataExtractor.CreateMetaDataColumns(ref fieldMetaDataTable);

           
                string refTableName = null;

                foreach (DataRow rowdt in objTableNames.Rows)
                {
                    refTableName = rowdt[LDBStructure.ReferenceTable.ToString()].ToString();

                    // Nodes whose reference table is an empty string are skipped without a remote
                    // call.
                    if (!string.IsNullOrEmpty(refTableName))
                    {
                        // Unlike the other selects, this call passes timeout 0, the "X" mode
                        // argument and the table name itself where the other calls pass a select
                        // statement.
                        ProxyLDB._WINSHTLQ_QRE_RFC_SELECT(MstrSapResultSeprator, "", 0, "X", "", refTableName, "", 
                            MobjSapConnector.UserName.ToString().ToUpper(), 0, 0, 0, ref mobjDifferentDataTableCollection, MFieldCollection, mOptionCollection);

                        // The reset and the re-added option row come only after a call that
                        // returned rows. After an empty result, the next iteration reuses the same
                        // tables as they stand.
                        if (mobjDifferentDataTableCollection.RowCount > 0)
                        {

                            // The table description is field index 7 of the first returned row,
                            // and it is taken only when that row has at least eight fields.
                            string[] strSplitData = mobjDifferentDataTableCollection.GetRowData(0).Split(MstrSapResultSeprator.ToCharArray()[0]);
                            if (strSplitData.Length >= 8)
                            {
                                // Every structure row that uses this reference table gets the
                                // description, since several nodes can share one table.
                                DataRow[] drow = ldbStructureTable.Select(LDBStructure.ReferenceTable.ToString() + " ='" + refTableName + "'");
                                if (drow.Length > 0)
                                {
                                    foreach (DataRow dr in drow)
                                    {
                                        dr[LDBStructure.TableDesc.ToString()] = strSplitData[7];
                                    }
                                }
                            }

                            // Field rows of every reference table are appended to the single
                            // fieldMetaDataTable, tagged with their table name. IsOutputAllowed
                            // later looks up fields by name across all of them.
                            FillMetaDataTable(mobjDifferentDataTableCollection, ref fieldMetaDataTable, refTableName);
                            // Clears the rows just parsed before the next reference table is read,
                            // then restores the "LDB" option that the reset removed.
                            InitializeTables();
                            mOptionCollection.AddRow().TEXT1 = "LDB";
                        }
                    }
                }

                //Get LDB selection screen field... selection table
                InitializeTables();
                // Second run of the LDB process function, this time with the "X" mode argument and
                // a new empty where table passed directly instead of mWhereClauseTable. Its rows
                // are the selection screen parameters that FillLDBSelectionTable parses.
                ProxyLDB._WINSHTLQ_QRL_LDB_PROCESS(MstrSapResultSeprator, MintF4nspTimeOut, pstrLDBName, "X", "", "", "", 0, 0,
                    ref mobjDifferentDataTableCollection, mOptionCollection, new ProxyLDB.QWHERETable(MintUnicodeFactor), "");

                // This step has to stay last. FillLDBSelectionTable reads both the sorted
                // structure table and the collected field metadata built above.
                if (mobjDifferentDataTableCollection.RowCount > 0)
                {
                    CreateColumnsInLDBSelectionTable(ref ldbFieldSelectionTable);

                    FillLDBSelectionTable(ref ldbFieldSelectionTable, ldbStructureTable, fieldMetaDataTable, pstrLDBName);
                }
            }
            catch (ERPException eRPException)
            {
                // Both catch blocks log the error, then close and reopen the connection so the
                // connector can be used for the next call. They then wrap the error in
                // SapExtractorException together with the system name.
                log.Error("ERP Exception while retriving LDB meta data", eRPException);

                MobjSapConnector.CloseConnection(false);
                MobjSapConnector.OpenConnection();

                string strERPException = string.Empty;
                // The ABAP exception text is used when it is not blank. Otherwise the ERPException
                // message is used.
                if (eRPException.ABAPException.Trim().Length > 0)
                {
                    strERPException = eRPException.ABAPException.Trim();
                }
                else
                {
                    strERPException = eRPException.Message.Trim();
                }

                // Nothing partial is returned on failure; the tables built so far are discarded
                // with the exception.
                throw new SapExtractorException(FormattedMessage(strERPException, string.Empty, string.Empty, MobjSapConnector.SystemName));
            }
            catch (Exception exception)
            {
                log.Error("Exception while retriving LDB meta data", exception);

                MobjSapConnector.CloseConnection(false);
                MobjSapConnector.OpenConnection();

                throw new SapExtractorException(FormattedMessage(exception.Message.ToString(), string.Empty, string.Empty, MobjSapConnector.SystemName));
            }

            // Tables are attached only after every remote step has succeeded.
            ldbMetaDataSet.Tables.Add(ldbMatadataTable);
            ldbMetaDataSet.Tables.Add(ldbStructureTable);
            ldbMetaDataSet.Tables.Add(fieldMetaDataTable);
            ldbMetaDataSet.Tables.Add(ldbFieldSelectionTable);
            return ldbMetaDataSet;
        }

        /// <summary>
        /// Gets the result based on the LDB specified and Query as input criteria
        /// </summary>
        /// <param name="pobjQueryRunnableData">QueryRunnableData object containing the LDB name selected and the selection criteria</param>
        /// <returns>QueryResultDetail containing the query result </returns>
        public override QueryResultDetail GetQueryResult(ExtractorInputDetail pobjQueryRunnableData)
        {
            // The outer handler logs any failure, stores its message in QueryRunException and
            // rethrows it wrapped. An SapExtractorException raised by the inner handlers is
            // therefore wrapped a second time.
            try
            {
                // Impersonation happens only when a token was set. IntPtr.Zero leaves the call
                // running under the current identity.
                if (this.ImpersonateToken != IntPtr.Zero)
                {
                    ImpersonationUtil.ImpersonateValidUser(this.ImpersonateToken, false);
                }

                // Both CurrentCulture and CurrentUICulture of the running thread are set to the
                // locale of the application's default language. This affects formatting and
                // resource lookup on this thread after the method returns.
                string defaultLauguage = AppDefaultsOptions.GetLocale(ApplicationOptions.Instance.ApplicationDefault.DefaultLaunguage);
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(defaultLauguage);
                System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(defaultLauguage);

                // The conversation id from OpenCloseSAPConnection is stored on the input and
                // passed only by the full-run call below.
                pobjQueryRunnableData.ConversationId = OpenCloseSAPConnection();

                QueryResultDetail queryResultDetail = new QueryResultDetail(true);
                // The result carries the separator so consumers split raw rows with the same
                // character used here.
                queryResultDetail.StrResultSeparator = MstrSapResultSeprator;
                DataTable pdtblQueryCondition = null;

                string strWFMQueryType;

                // When UseEncoding is set, the shared connection's encoding becomes the system
                // default encoding; nothing in this method resets it afterwards.
                if (pobjQueryRunnableData.UseEncoding)
                {
                    MobjSapConnector.SapConnectionObj.SetEncoding(System.Text.Encoding.Default);
                }

                // A full run from the server-runner edition reads its condition XML from
                // SqlQueryText. Every other case uses RunInfo.EvaluatedSqlText, which is built
                // from the field list on first use and stored back on RunInfo for later calls.
                if (pobjQueryRunnableData.QueryResult == QueryResult.QueryRun && pobjQueryRunnableData.AppEdition == AppEdition.querySHUTTLEServerRunner)
                {
                    pdtblQueryCondition = FieldList.GetDataTableFromXMLForLDBQuery(pobjQueryRunnableData.SqlQueryText);
                }
                else
                {
                    if (string.IsNullOrEmpty(pobjQueryRunnableData.RunInfo.EvaluatedSqlText))
                    {
                        pobjQueryRunnableData.RunInfo.EvaluatedSqlText = pobjQueryRunnableData.FieldList.GetRunningWhereClauseForLDBAsXML();
                    }
                    pdtblQueryCondition = FieldList.GetDataTableFromXMLForLDBQuery(pobjQueryRunnableData.RunInfo.EvaluatedSqlText);
                }

                // The LDB name travels in RunInfo.SqlQueryText, while SqlQueryText on the input
                // itself may carry the condition XML used above.
                string strLDBName = pobjQueryRunnableData.RunInfo.SqlQueryText;
                string strLDBFields = pobjQueryRunnableData.FieldList.GetSelectStatementForLDB();

                // A blank LDB name or an empty field list stops the run before the proxy is built
                // or any remote call is made.
                if (strLDBName.Length == 0)
                {
                    throw new SapExtractorException(AthenaEngineResource.EXT_IDM_BlankLDBName);
                }

                if (strLDBFields.Length == 0)
                {
                    throw new SapExtractorException(AthenaEngineResource.EXT_IDM_QueryStringNull);
                }

                DataTable queryResultTable = new DataTable("QueryResult");

                //Creat WFM proxy for LDB usage.
                ProxyLDB ProxyLDB = new ProxyLDB(MobjSapConnector.SapConnectionObj, MobjSapConnector.FMExistence, MobjSapConnector.ExpectedClientVersion, MintUnicodeFactor);

                // The reset must come before the where table is filled. MastrFieldArray is split
                // from the same select statement sent to SAP, so its order matches the returned
                // columns.
                InitializeTables();
                MastrFieldArray = GetFieldList(strLDBFields);
                strWFMQueryType = string.Empty;
                // QueryRunException and IsMainWFMCallSent are cleared so that state left by an
                // earlier run on this instance does not show through.
                QueryRunException = string.Empty;
                IsMainWFMCallSent = false;

                int intQueryRecordCount = 0;
                // Preview maps to the "F" mode argument, while a full run and any other value map
                // to "Q".
                switch (pobjQueryRunnableData.QueryResult)
                {
                    //Preview show the fields in the selection screen of the query table 
                    case QueryResult.QueryPreviewRun:
                        strWFMQueryType = "F";
                        break;

                    //Actual execution to dump the data in excel
                    case QueryResult.QueryRun:
                        strWFMQueryType = "Q";
                        break;

                    default:
                        strWFMQueryType = "Q";
                        break;
                }

                //Create a table for selection criteria to be passed to WFM for getting the LDB result
                foreach (DataRow dr in pdtblQueryCondition.Rows)
                {
                    // Each condition row becomes one where-table row with SELNAME, KIND, SIGN,
                    // OPTION1, LOW and HIGH copied as strings. A DBNull cell becomes an empty
                    // string through ToString.
                    ProxyLDB.QWHEREStructure newrow = mWhereClauseTable.Rows.Add();
                    newrow.SELNAME = dr[LDBCriteriaFields.ParameterName.ToString()].ToString();
                    newrow.KIND = dr[LDBCriteriaFields.FieldType.ToString()].ToString();
                    newrow.SIGN = dr[LDBCriteriaFields.Sign.ToString()].ToString();
                    newrow.OPTION1 = dr[LDBCriteriaFields.Operator.ToString()].ToString();
                    newrow.LOW = dr[LDBCriteriaFields.Low.ToString()].ToString();
                    newrow.HIGH = dr[LDBCriteriaFields.High.ToString()].ToString();
                }

                try
                {
                    // IsMainWFMCallSent is true only while the remote call is in progress. The
                    // finally block resets it whether the call returns or throws.
                    IsMainWFMCallSent = true;
                    // The trace option row is added only for full runs that ask for a trace. It
                    // has to follow the reset at 302.
                    if (pobjQueryRunnableData.AdvanceRunInfo.WriteTraceOfRun && pobjQueryRunnableData.QueryResult == QueryResult.QueryRun)
                    {
                        ProxyWFM.OPTIONSStructure newRow1 = mOptionCollection.Rows.Add();
                        newRow1.TEXT1 = "TRACE";
                    }

                    // A QueryResult other than preview or run makes no call, which leaves
                    // intQueryRecordCount at 0 and the result collection as created by the reset.
                    switch (pobjQueryRunnableData.QueryResult)
                    {
                        case QueryResult.QueryPreviewRun:
                            // Preview passes skip 0 and an empty conversation id, capped at
                            // RowCount. A full run passes RowSkipIndex and ConversationId, so only
                            // full runs page through results.
                            intQueryRecordCount = ProxyLDB._WINSHTLQ_QRL_LDB_PROCESS(MstrSapResultSeprator, pobjQueryRunnableData.ExecutionTimeout, strLDBName,
                            strWFMQueryType, "", strLDBFields, pobjQueryRunnableData.QueryID, 0, pobjQueryRunnableData.RowCount,
                            ref mobjDifferentDataTableCollection, mOptionCollection, mWhereClauseTable, "");
                            break;

                        case QueryResult.QueryRun:
                            intQueryRecordCount = ProxyLDB._WINSHTLQ_QRL_LDB_PROCESS(MstrSapResultSeprator, pobjQueryRunnableData.ExecutionTimeout, strLDBName,
                            strWFMQueryType, "", strLDBFields, pobjQueryRunnableData.QueryID, pobjQueryRunnableData.RowSkipIndex, pobjQueryRunnableData.RowCount,
                            ref mobjDifferentDataTableCollection, mOptionCollection, mWhereClauseTable, pobjQueryRunnableData.ConversationId);
                            break;
                    }
                }
                catch (ERPException eRPException)
                {
                    log.Error("ERP Exception while retriving LDB query result", eRPException);

                    MobjSapConnector.CloseConnection(false);
                    MobjSapConnector.OpenConnection();

                    string strERPException = string.Empty;
                    if (eRPException.ABAPException.Trim().Length > 0)
                    {
                        strERPException = eRPException.ABAPException.Trim();
                    }
                    else
                    {
                        strERPException = eRPException.Message.Trim();
                    }

                    QueryRunException = strERPException;

                    // An error text equal to "NO_DATA", in any case, is not rethrown.
                    // QueryRunException keeps it, and the method goes on to build a result from
                    // the collection as it stands.
                    if (string.Compare(strERPException, "NO_DATA", true) != 0)
                    {
                        throw new SapExtractorException(FormattedMessage(strERPException, string.Empty, string.Empty, MobjSapConnector.SystemName));
                    }
                }
                catch (Exception exception)
                {
                    log.Error("Exception while retriving LDB query result", exception);

                    MobjSapConnector.CloseConnection(false);
                    MobjSapConnector.OpenConnection();

                    // The same "NO_DATA" rule applies to non-ERP exceptions, compared against
                    // their message.
                    QueryRunException = exception.Message;

                    if (string.Compare(exception.Message, "NO_DATA", true) != 0)
                    {
                        throw new SapExtractorException(FormattedMessage(exception.Message.ToString(), string.Empty, string.Empty, MobjSapConnector.SystemName));
                    }
                }
                finally
                {
                    IsMainWFMCallSent = false;
                }

                // Columns and data are returned for previews and for the first page of a full run
                // (RowSkipIndex 0). Later pages only get the field arrays.
                if (pobjQueryRunnableData.QueryResult == QueryResult.QueryPreviewRun ||
                        pobjQueryRunnableData.RowSkipIndex == 0)
                {
                    if (mobjDifferentDataTableCollection.RowCount > 0)
                    {
                        // The caption array is a separate copy of the field names, so captions can
                        // be changed without altering AstrFieldList.
                        string[] strFieldsCaptionsArray = new String[MastrFieldArray.Length];
                        Array.Copy(MastrFieldArray, strFieldsCaptionsArray, MastrFieldArray.Length);

                        switch (pobjQueryRunnableData.QueryResult)
                        {
                            case QueryResult.QueryPreviewRun:

                                // Preview turns the raw rows into a DataTable with one column per
                                // field, in MastrFieldArray order.
                                SapDataExtractor.CreateQueryResultTableColumns(ref queryResultTable, MastrFieldArray);

                                FillQueryResultTable(mobjDifferentDataTableCollection, MastrFieldArray, MastrFieldArray, ref queryResultTable);

                                queryResultDetail.AlQueryResult.Add(queryResultTable);
                                queryResultDetail.IntRecordCount = intQueryRecordCount;
                                break;

                            case QueryResult.QueryRun:

                                // A full run hands over the raw row collection rather than a
                                // DataTable. Consumers split its rows with StrResultSeparator, and
                                // StrHRClusterFieldIdentifier is set to "|".
                                queryResultDetail.AstrFieldsCaptionsArray = strFieldsCaptionsArray;
                                queryResultDetail.AstrFieldList = MastrFieldArray;
                                queryResultDetail.AlQueryResult.Add(mobjDifferentDataTableCollection);
                                queryResultDetail.StrHRClusterFieldIdentifier = "|";
                                queryResultDetail.IntRecordCount = intQueryRecordCount;
                                break;
                        }
                    }
                    else
                    {
                        // When no rows come back, the count is 0 and nothing is added to
                        // AlQueryResult.
                        queryResultDetail.IntRecordCount = 0;
                    }
                }
                else
                {
                    // For pages after the first, the field arrays and identifier are set, but no
                    // rows or record count are attached in this branch.
                    string[] strFieldsCaptionsArray = new String[MastrFieldArray.Length];
                    Array.Copy(MastrFieldArray, strFieldsCaptionsArray, MastrFieldArray.Length);

                    queryResultDetail.AstrFieldsCaptionsArray = strFieldsCaptionsArray;
                    queryResultDetail.AstrFieldList = MastrFieldArray;
                    queryResultDetail.StrHRClusterFieldIdentifier = "|";
                }
                return queryResultDetail;
            }
            catch (Exception exception)
            {
                log.Error("Error while getting query result", exception);

                QueryRunException = exception.Message;
                throw new SapExtractorException(FormattedMessage(exception.Message.ToString(), string.Empty, string.Empty, MobjSapConnector.SystemName));
            }
        }

        /// <summary>
        /// Gets the number of records with the query restriction against the LDB specified
        /// </summary>
        /// <param name="pobjExtractorInputDetail">ExtractorInputDetail object containing the LDB name and restrictions</param>
        /// <returns>number of records satisfing the restriction</returns>
        public override int GetQueryResultNoOfRecords(ExtractorInputDetail pobjExtractorInputDetail)
        {
            // Uses the same impersonation and thread culture setup as GetQueryResult.
            if (this.ImpersonateToken != IntPtr.Zero)
            {
                ImpersonationUtil.ImpersonateValidUser(this.ImpersonateToken, false);
            }

            string defaultLauguage = AppDefaultsOptions.GetLocale(ApplicationOptions.Instance.ApplicationDefault.DefaultLaunguage);
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(defaultLauguage);
            System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(defaultLauguage);

            // Conditions come straight from GetRunningWhereClauseForLDB as a DataTable, not
            // through the XML path used by GetQueryResult.
            DataTable pdtblQueryCondition = pobjExtractorInputDetail.FieldList.GetRunningWhereClauseForLDB();

            string strLDBName = pobjExtractorInputDetail.RunInfo.SqlQueryText;
            string strLDBFields = pobjExtractorInputDetail.FieldList.GetSelectStatementForLDB();

            if (strLDBName.Length == 0)
            {
                throw new SapExtractorException(AthenaEngineResource.EXT_IDM_BlankLDBName);
            }

            if (strLDBFields.Length == 0)
            {
                throw new SapExtractorException(AthenaEngineResource.EXT_IDM_QueryStringNull);
            }

            //Creat WFM proxy for LDB usage.
            ProxyLDB ProxyLDB = new ProxyLDB(MobjSapConnector.SapConnectionObj, MobjSapConnector.FMExistence, MobjSapConnector.ExpectedClientVersion, MintUnicodeFactor);

            int intQueryRecordCount = 0;
            // The reset must come before the where table is filled, so that only this call's
            // conditions are sent.
            InitializeTables();
            //Create a table for selection criteria to be passed to WFM for getting the LDB result
            foreach (DataRow dr in pdtblQueryCondition.Rows)
            {
                ProxyLDB.QWHEREStructure newrow = mWhereClauseTable.Rows.Add();
                newrow.SELNAME = dr[LDBCriteriaFields.ParameterName.ToString()].ToString();
                newrow.KIND = dr[LDBCriteriaFields.FieldType.ToString()].ToString();
                newrow.SIGN = dr[LDBCriteriaFields.Sign.ToString()].ToString();
                newrow.OPTION1 = dr[LDBCriteriaFields.Operator.ToString()].ToString();
                newrow.LOW = dr[LDBCriteriaFields.Low.ToString()].ToString();
                newrow.HIGH = dr[LDBCriteriaFields.High.ToString()].ToString();
            }

            try
            {
                // The count uses the fixed F4 timeout, the "F" and "x" mode arguments, zero skip
                // and row count, and the integer the proxy returns. Unlike GetQueryResult,
                // "NO_DATA" is not treated specially here, so every failure is rethrown.
                intQueryRecordCount = ProxyLDB._WINSHTLQ_QRL_LDB_PROCESS(MstrSapResultSeprator, MintF4nspTimeOut, strLDBName, "F", "x", strLDBFields,
                    "", 0, 0, ref mobjDifferentDataTableCollection, mOptionCollection, mWhereClauseTable, "");
            }
            catch (ERPException eRPException)
            {
                log.Error("ERP Exception while retriving LDB number of records", eRPException);

                MobjSapConnector.CloseConnection(false);
                MobjSapConnector.OpenConnection();

                string strERPException = string.Empty;
                if (eRPException.ABAPException.Trim().Length > 0)
                {
                    strERPException = eRPException.ABAPException.Trim();
                }
                else
                {
                    strERPException = eRPException.Message.Trim();
                }
                QueryRunException = strERPException;

                throw new SapExtractorException(FormattedMessage(strERPException, string.Empty, string.Empty, MobjSapConnector.SystemName));
            }
            catch (Exception exception)
            {
                log.Error("Exception while retriving LDB number of records", exception);

                MobjSapConnector.CloseConnection(false);
                MobjSapConnector.OpenConnection();

                QueryRunException = exception.Message;
                throw new SapExtractorException(FormattedMessage(exception.Message.ToString(), string.Empty, string.Empty, MobjSapConnector.SystemName));
            }
            return intQueryRecordCount;
        }

        /// <summary>
        /// Searches LDB as per the Search Criteria given, it will just return the matched LDB names and 
        /// their description as result
        /// </summary>
        /// <param name="pstrTableNameExpression">Search criteria for the LDB name, specifies in the form of "IN ('LDBName1', 'LDBName2') or 'Like LDBName3'"</param>
        /// <param name="pstrTableDescExpression">Search criteria for the LDB name, specifies in the form of "IN ('Description 1', 'Description 2') or 'Like Description3'"</param>
        /// <param name="searchType">Search criteria type - "Name", "Description" or "Both"</param>
        /// <returns>Data table result containing the matched LDBs</returns>
        public override DataTable SearchSapTable(string[] pstrTableNameExpression, string[] pstrTableDescExpression, SearchTable searchType)
        {
            string defaultLauguage = AppDefaultsOptions.GetLocale(ApplicationOptions.Instance.ApplicationDefault.DefaultLaunguage);
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(defaultLauguage);
            System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(defaultLauguage);

            DataTable searchResultDataTable = new DataTable("SearchLDBResult");
            DataTable searchTextResultDataTable = new DataTable("SearchTextResult");
            DataTable pdtblSearchResult = new DataTable("SearchResult");

            // If the expression needed by the requested search type is missing, an empty table
            // with no columns is returned without contacting SAP.
            if (pstrTableNameExpression == null && searchType == SearchTable.TableName)
            {
                return pdtblSearchResult;
            }
            else if (pstrTableDescExpression == null && searchType == SearchTable.TableDesc)
            {
                return pdtblSearchResult;
            }
            else if ((pstrTableNameExpression == null || pstrTableDescExpression == null) && searchType == SearchTable.Both)
            {
                return pdtblSearchResult;
            }
            else if (!MobjSapConnector.SapConnectionObj.Ping())
            {
                throw new SapExtractorException(AthenaEngineResource.EXT_IDM_NoConnToSap);
            }
            else
            {
                // Two queries are built before the proxy: names only from LDBD, and names with
                // texts from LDBT in the connector language.
                string strSearch = CreateLDBSearchSQLString(pstrTableNameExpression);
                string strTextSearch = CreateLDBTextSearchSQLString(pstrTableNameExpression, pstrTableDescExpression, searchType);

                ProxyLDB ProxyLDB = new ProxyLDB(MobjSapConnector.SapConnectionObj, MobjSapConnector.FMExistence, MobjSapConnector.ExpectedClientVersion, MintUnicodeFactor);

                InitializeTables();

                try
                {
                    // Both searches run only when ExpectedClientVersion is at least 10000. Below
                    // that no call is made, and the final table gets its columns but no rows.
                    if (MobjSapConnector.ExpectedClientVersion >= 10000)
                    {
                        //Search by LDB Name
                        ProxyLDB._WINSHTLQ_QRE_RFC_SELECT(MstrSapResultSeprator, "", MintF4nspTimeOut, "F", "",
                            strSearch, "", MobjSapConnector.UserName.ToString().ToUpper(), 0, 0, 0, ref mobjDifferentDataTableCollection, MFieldCollection, mOptionCollection);

                    }
                }
                catch (ERPException eRPException)
                {
                    log.Error("ERP Exception while searching a valid LDB in SAP", eRPException);

                    MobjSapConnector.CloseConnection(false);
                    MobjSapConnector.OpenConnection();

                    string strERPException = string.Empty;
                    if (eRPException.ABAPException.Trim().Length > 0)
                    {
                        strERPException = eRPException.ABAPException.Trim();
                    }
                    else
                    {
                        strERPException = eRPException.Message.Trim();
                    }

                    throw new SapExtractorException(FormattedMessage(strERPException, string.Empty, string.Empty, MobjSapConnector.SystemName));
                }
                catch (Exception exception)
                {
                    log.Error("Exception while searching a valid LDB in SAP", exception);

                    MobjSapConnector.CloseConnection(false);
                    MobjSapConnector.OpenConnection();

                    throw new SapExtractorException(FormattedMessage(exception.Message, string.Empty, string.Empty, MobjSapConnector.SystemName));
                }

                //Gets only the LDb's in searchresultdatatable
                if (mobjDifferentDataTableCollection.RowCount > 0)
                {
                    // LDB names found in LDBD, one column, used below as the set of names an LDB
                    // result may contain.
                    FillLDBDSearchDT(mobjDifferentDataTableCollection, ref searchResultDataTable);
                }


                try
                {
                    // The second search reads names and texts from LDBT under the same version
                    // gate and the same reconnect-and-wrap error handling.
                    if (MobjSapConnector.ExpectedClientVersion >= 10000)
                    {
                        //Searches LDB Name and LDB Description...
                        ProxyLDB._WINSHTLQ_QRE_RFC_SELECT(MstrSapResultSeprator, "", MintF4nspTimeOut,
                            "F", "", strTextSearch, "", MobjSapConnector.UserName.ToString().ToUpper(),
                            0, 0, 0, ref mobjDifferentDataTableCollection, MFieldCollection, mOptionCollection);
                    }
                }
                catch (ERPException eRPException)
                {
                    log.Error("ERP Exception while searching a valid LDB in SAP for version grater than 10000", eRPException);

                    MobjSapConnector.CloseConnection(false);
                    MobjSapConnector.OpenConnection();

                    string strERPException = string.Empty;
                    if (eRPException.ABAPException.Trim().Length > 0)
                    {
                        strERPException = eRPException.ABAPException.Trim();
                    }
                    else
                    {
                        strERPException = eRPException.Message.Trim();
                    }

                    throw new SapExtractorException(FormattedMessage(strERPException, string.Empty, string.Empty, MobjSapConnector.SystemName));
                }
                catch (Exception exception)
                {
                    log.Error("Exception while searching a valid LDB in SAP for version grater than 10000", exception);

                    MobjSapConnector.CloseConnection(false);
                    MobjSapConnector.OpenConnection();

                    throw new SapExtractorException(FormattedMessage(exception.Message, string.Empty, string.Empty, MobjSapConnector.SystemName));
                }

                //Gets only the LDb's in searchTextresultdatatable
                if (mobjDifferentDataTableCollection.RowCount > 0)
                {
                    // Names with their texts from LDBT, which FillLDBSearchTables joins against
                    // the LDBD names.
                    FillLDBTextSearchDT(mobjDifferentDataTableCollection, ref searchTextResultDataTable);
                }

                // The merge rules depend on searchType and are described in FillLDBSearchTables.
                FillLDBSearchTables(ref pdtblSearchResult, searchResultDataTable, searchTextResultDataTable, searchType);
            }
            return pdtblSearchResult;
        }

        /// <summary>
        /// Searches Field in LDB as per the Search Criteria given, it will just return the matched LDBNodes names and 
        /// their description as result
        /// </summary>
        /// <param name="pstrNodeNameExpression">Search criteria for the Node name, specifies in the form of "IN ('LDBNodeName1', 'LDBNodeName2') or 'Like LDBNodeName3'"</param>
        /// <param name="pstrNodeDescExpression">Search criteria for the Node Description, specifies in the form of "IN ('Description 1', 'Description 2') or 'Like Description3'"</param>
        /// <param name="searchType">Search criteria type - "Name", "Description" or "Both"</param>
        /// <returns>Data table result containing the matched LDBs</returns>
        public override DataTable SearchSapField(string[] pstrNodeNameExpression, string[] pstrNodeDescExpression, SearchField searchType)
        {
            string defaultLauguage = AppDefaultsOptions.GetLocale(ApplicationOptions.Instance.ApplicationDefault.DefaultLaunguage);
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(defaultLauguage);
            System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(defaultLauguage);

            DataTable pdtblSearchResult = new DataTable("SearchResult");

            // If the expression needed by the requested search type is missing, an empty table
            // with no columns is returned without a remote call.
            if (pstrNodeNameExpression == null && searchType == SearchField.FieldName)
            {
                return pdtblSearchResult;
            }
            else if (pstrNodeDescExpression == null && searchType == SearchField.FieldDesc)
            {
                return pdtblSearchResult;
            }
            else if ((pstrNodeNameExpression == null || pstrNodeDescExpression == null) && searchType == SearchField.Both)
            {
                return pdtblSearchResult;
            }
            else if (!MobjSapConnector.SapConnectionObj.Ping())
            {
                throw new SapExtractorException(AthenaEngineResource.EXT_IDM_NoConnToSap);
            }
            else
            {
                // A single query against LDBNT returns LDB name, node and node text, filtered by
                // the node expressions and the connector language.
                string strFieldSearch = CreateLDBNodeSearchSQLString(pstrNodeNameExpression, pstrNodeDescExpression, searchType);

                ProxyLDB ProxyLDB = new ProxyLDB(MobjSapConnector.SapConnectionObj, MobjSapConnector.FMExistence, MobjSapConnector.ExpectedClientVersion, MintUnicodeFactor);

                InitializeTables();

                try
                {
                    // The search runs only when ExpectedClientVersion is at least 10000. Below
                    // that the result table stays without columns or rows.
                    if (MobjSapConnector.ExpectedClientVersion >= 10000)
                    {
                        ProxyLDB._WINSHTLQ_QRE_RFC_SELECT(MstrSapResultSeprator, "", MintF4nspTimeOut, "F", "", strFieldSearch,
                            "", MobjSapConnector.UserName.ToString().ToUpper(), 0, 0, 0, ref mobjDifferentDataTableCollection, MFieldCollection, mOptionCollection);
                    }
                }
                catch (ERPException eRPException)
                {
                    log.Error("ERP Exception while searching a valid field in SAP for version grater than 10000", eRPException);

                    MobjSapConnector.CloseConnection(false);
                    MobjSapConnector.OpenConnection();

                    string strERPException = string.Empty;
                    if (eRPException.ABAPException.Trim().Length > 0)
                    {
                        strERPException = eRPException.ABAPException.Trim();
                    }
                    else
                    {
                        strERPException = eRPException.Message.Trim();
                    }

                    throw new SapExtractorException(FormattedMessage(strERPException, string.Empty, string.Empty, MobjSapConnector.SystemName));
                }
                catch (Exception exception)
                {
                    log.Error("Exception while searching a valid Field in SAP for version grater than 10000", exception);

                    MobjSapConnector.CloseConnection(false);
                    MobjSapConnector.OpenConnection();

                    throw new SapExtractorException(FormattedMessage(exception.Message, string.Empty, string.Empty, MobjSapConnector.SystemName));
                }

                //Gets only the LDb's in searchresultdatatable
                if (mobjDifferentDataTableCollection.RowCount > 0)
                {
                    // Columns are added only when rows came back, so an empty search returns a
                    // table with no columns.
                    FillLDBNodeSearchDT(mobjDifferentDataTableCollection, ref pdtblSearchResult);
                }
            }
            return pdtblSearchResult;
        }

        /// <summary>
        /// Fills all different table required for Search Functionality available through All Wizards Insert Menu
        /// </summary>
        /// <param name="pdtSearchResult">DataTable which is used to store Compbine SearchResultfrom</param>
        /// <param name="pdtLDBDSearch">DataTable which containes all LDBs which macthed for given LDB text expression</param>
        /// <param name="pdtLDBTSearch">DataTable which containes all LDBs which macthed for given LDB Description expression</param>
        /// <param name="pSearchType">LDBTable search where Input given to Search TableName/TableDesc/Both</param>
        private static void FillLDBSearchTables(ref DataTable pdtSearchResult, DataTable pdtLDBDSearch,
            DataTable pdtLDBTSearch, SearchTable pSearchType)
        {
            //Create DataTable to get Search Rsult
            SapDataExtractor.CreateLDBSearchResultColumns(ref pdtSearchResult);

            DataRow pdrowSearchResultDRow;
            DataRow[] browLDBTRows;
            DataRow[] browLDBDRows;
            // By name: one output row per LDBD name, with the description taken from the first
            // LDBT row with the same name, or empty. For example, LDBD {A, B} and LDBT {A "Text
            // A"} give (A, "Text A") and (B, "").
            switch (pSearchType)
            {
                case SearchTable.TableName:
                    foreach (DataRow drowLDBD in pdtLDBDSearch.Rows)
                    {
                        pdrowSearchResultDRow = pdtSearchResult.NewRow();

                        pdrowSearchResultDRow[LDBSearchResultDT.LDBName.ToString()] = drowLDBD[LDBSearchResultDT.LDBName.ToString()].ToString();

                        if (pdtLDBTSearch.Rows.Count > 0)
                        {
                            browLDBTRows =
                                pdtLDBTSearch.Select(LDBSearchResultDT.LDBName.ToString() + " = '" +
                                drowLDBD[LDBSearchResultDT.LDBName.ToString()].ToString() + "'");
                            if (browLDBTRows.Length > 0)
                            {
                                pdrowSearchResultDRow[LDBSearchResultDT.LDBDesc.ToString()] =
                                    browLDBTRows[0][LDBSearchResultDT.LDBDesc.ToString()].ToString();
                            }
                            else
                            {
                                pdrowSearchResultDRow[LDBSearchResultDT.LDBDesc.ToString()] = string.Empty;
                            }
                        }
                        else
                        {
                            pdrowSearchResultDRow[LDBSearchResultDT.LDBDesc.ToString()] = string.Empty;
                        }
                        // Every result row starts with Selection set to false.
                        pdrowSearchResultDRow[LDBSearchResultDT.Selection.ToString()] = false;
                        pdtSearchResult.Rows.Add(pdrowSearchResultDRow);
                    }
                    break;

                case SearchTable.TableDesc:
                case SearchTable.Both:
                    // By description or both: LDBT rows drive the output and are kept only if
                    // their name also appears in LDBD. For example, LDBT {A, C} and LDBD {A} give
                    // one row, A. An empty LDBD result yields no rows.
                    if (pdtLDBDSearch.Rows.Count > 0)
                    {
                        foreach (DataRow drowTextResult in pdtLDBTSearch.Rows)
                        {
                            //Select from ddicTableSearch mactched for table name expression
                            //and fill matched Text Desription from search results
                            browLDBDRows =
                                pdtLDBDSearch.Select(LDBSearchResultDT.LDBName.ToString() + " = '" +
                                drowTextResult[LDBSearchResultDT.LDBName.ToString()].ToString() + "'");
                            if (browLDBDRows.Length > 0)
                            {
                                pdrowSearchResultDRow = pdtSearchResult.NewRow();
                                pdrowSearchResultDRow[LDBSearchResultDT.LDBName.ToString()] =
                                    drowTextResult[LDBSearchResultDT.LDBName.ToString()].ToString();
                                pdrowSearchResultDRow[LDBSearchResultDT.LDBDesc.ToString()] =
                                    drowTextResult[LDBSearchResultDT.LDBDesc.ToString()].ToString();
                                pdrowSearchResultDRow[LDBSearchResultDT.Selection.ToString()] = false;
                                pdtSearchResult.Rows.Add(pdrowSearchResultDRow);
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Fills LDBTextSearch DataTable based upon search LDBTable according to LDBTable Name/LDB Text
        /// </summary>
        /// <param name="dtSearchResult">Get LDBTable Name and LDB Text into dataTable from searchResult DataColletion Object</param>
        private void FillLDBTextSearchDT(DifferentDataTableCollection pobjTableCollection,
            ref DataTable dtSearchResult)
        {
            // Columns are created even when there are no rows, so the merge step can always use
            // Select on this table.
            SapDataExtractor.CreateLDBTSearchResultColumns(ref dtSearchResult);
            if (pobjTableCollection.RowCount > 0)
            {
                int intRowCounter = 0;

                for (intRowCounter = 0; intRowCounter < pobjTableCollection.RowCount; intRowCounter++)
                {
                    string strRowData = string.Empty;

                    strRowData = pobjTableCollection.GetRowData(intRowCounter);

                    // Each row is expected to hold at least two fields: index 0 is the LDB name
                    // and index 1 its text, both trimmed.
                    string[] strSplitData = strRowData.Split(MstrSapResultSeprator.ToCharArray()[0]);

                    DataRow drowSearchResult = dtSearchResult.NewRow();
                    drowSearchResult[LDBSearchResultDT.LDBName.ToString()] = strSplitData[0].Trim();
                    drowSearchResult[LDBSearchResultDT.LDBDesc.ToString()] = strSplitData[1].Trim();
                    dtSearchResult.Rows.Add(drowSearchResult);
                }
            }
        }

        /// <summary>
        /// Create SQl query fro search criteria
        /// </summary>
        /// <param name="pstrTableNameExpression">Search criteria for the LDB name, specifies in the form of "IN ('LDBName1', 'LDBName2') or 'Like LDBName3'"</param>
        /// <param name="pstrTableDescExpression">Search criteria for the LDB Description, specifies in the form of "IN ('Description 1', 'Description 2') or 'Like Description3'"</param>
        /// <param name="searchType">Search criteria type - "Name", "Description" or "Both"</param>
        /// <returns>SQL query as string</returns>
        private string CreateLDBTextSearchSQLString(string[] pstrTableNameExpression,
            string[] pstrTableDescExpression, SearchTable searchType)
        {
            string pstrSQLString = string.Empty;
            string pstrTableName = string.Empty;
            string pstrTableDesc = string.Empty;
            // Only the first name expression is used. For example, ["LIKE 'F%'"] becomes
            // "LDBT~LDBNAME LIKE 'F%'".
            if(pstrTableNameExpression != null)
            {
                pstrTableName = "LDBT~LDBNAME " + pstrTableNameExpression[0];
            }

            if(pstrTableDescExpression != null)
            {
                // Each description expression is appended as "LDBT~LDBTEXT <expr> OR ". The
                // substring then cuts at the last "OR" and drops the space before it, so ["LIKE
                // '%a%'", "LIKE '%b%'"] becomes "LDBT~LDBTEXT LIKE '%a%' OR LDBT~LDBTEXT LIKE
                // '%b%'".
                foreach (string expression in pstrTableDescExpression)
                {
                    pstrTableDesc = pstrTableDesc + "LDBT~LDBTEXT " + expression + " OR ";
                }
                
                pstrTableDesc = pstrTableDesc.Substring(0, pstrTableDesc.LastIndexOf("OR") - 1);
            }

            // A blank or whitespace-only connector language falls back to DefaultLanguage.
            string strLanguage = MobjSapConnector.Language;

            if (MobjSapConnector.Language.Trim().Length == 0)
            {
                strLanguage = MobjSapConnector.DefaultLanguage;
            }

            // The description filter is always wrapped in its own parentheses, so its ORs do not
            // bind with the language condition. For example, Both gives "WHERE (name) AND (desc1
            // OR desc2) AND (LDBT~SPRAS = 'E')".
            switch (searchType)
            {
                case SearchTable.TableName:
                    pstrSQLString = @"SELECT LDBT~LDBNAME LDBT~LDBTEXT FROM LDBT WHERE (" + pstrTableName + ") AND (LDBT~SPRAS = '" + strLanguage + "')";
                    break;
                case SearchTable.TableDesc:
                    pstrSQLString = @"SELECT LDBT~LDBNAME LDBT~LDBTEXT FROM LDBT WHERE (" + pstrTableDesc + ") AND (LDBT~SPRAS = '" + strLanguage + "')";
                    break;
                case SearchTable.Both:
                    pstrSQLString = @"SELECT LDBT~LDBNAME LDBT~LDBTEXT FROM LDBT WHERE (" + pstrTableName + ") AND (" + pstrTableDesc
                        + ") AND (LDBT~SPRAS = '" + strLanguage + "')";
                    break;
            }

            return pstrSQLString;
        }

        /// <summary>
        /// Fills LDBD DataTableable based upon search LDBTable according to LDBTable Name/LDB Text
        /// </summary>
        /// <param name="dtSearchResult">Get LDBTable Names and LDB texts into dataTable from searchResult DataColletion Object</param>
        private void FillLDBDSearchDT(DifferentDataTableCollection pobjTableCollection,
            ref DataTable dtSearchResult)
        {
            // Only the LDBName column is filled. The search selects that single field, so index 0
            // of each split row is used.
            SapDataExtractor.CreateLDBDSearchResultColumns(ref dtSearchResult);

            if (pobjTableCollection.RowCount > 0)
            {
                int intRowCounter = 0;

                for (intRowCounter = 0; intRowCounter < pobjTableCollection.RowCount; intRowCounter++)
                {
                    string strRowData = string.Empty;

                    strRowData = pobjTableCollection.GetRowData(intRowCounter);

                    string[] strSplitData = strRowData.Split(MstrSapResultSeprator.ToCharArray()[0]);

                    DataRow drowSearchResult = dtSearchResult.NewRow();
                    drowSearchResult[LDBSearchResultDT.LDBName.ToString()] = strSplitData[0].Trim();
                    dtSearchResult.Rows.Add(drowSearchResult);
                }
            }
        }

        /// <summary>
        /// Gives the SQl query fro search LDBNode
        /// </summary>
        /// <param name="pstrFieldNameExpression">Search criteria for the LDBNode name, specifies in the form of "IN ('LDBNodeName1', 'LDBNodeName2') or 'Like LDBNodeName3'"</param>
        /// <param name="pstrFieldDescExpression">Search criteria for the LDBNode Description, specifies in the form of "IN ('Description 1', 'Description 2') or 'Like Description3'"</param>
        /// <param name="searchType">Search criteria type - "Name", "Description" or "Both"</param>
        /// <returns>SQL query as string</returns>
        private string CreateLDBNodeSearchSQLString(string[] pstrFieldNameExpression, string[] pstrFieldDescExpression, SearchField searchType)
        {
            string pstrSQLString = string.Empty;
            string pstrFieldName = string.Empty;
            string pstrFieldDesc = string.Empty;
            if(pstrFieldNameExpression != null)
            {
                // Only the first node name expression is used, prefixed with "LDBNT~LDBNODE ".
                pstrFieldName = "LDBNT~LDBNODE " + pstrFieldNameExpression[0];
            }
            if(pstrFieldDescExpression != null)
            {
                // Description expressions are OR-joined against LDBNT~NODETEXT, and the trailing "
                // OR " is removed the same way as in CreateLDBTextSearchSQLString.
                foreach (string expression in pstrFieldDescExpression)
                {
                    pstrFieldDesc = pstrFieldDesc + "LDBNT~NODETEXT " + expression + " OR ";
                }

                pstrFieldDesc = pstrFieldDesc.Substring(0, pstrFieldDesc.LastIndexOf("OR") - 1);
            }

            string strLanguage = MobjSapConnector.Language;

            if (MobjSapConnector.Language.Trim().Length == 0)
            {
                strLanguage = MobjSapConnector.DefaultLanguage;
            }

            // All three forms select LDB name, node and node text in that order, which
            // FillLDBNodeSearchDT maps by position.
            switch (searchType)
            {
                case SearchField.FieldName:
                    pstrSQLString = @"SELECT LDBNT~LDBNAME LDBNT~LDBNODE LDBNT~NODETEXT FROM LDBNT WHERE (" + pstrFieldName + ") AND (LDBNT~SPRAS = '" + strLanguage + "')";
                    break;
                case SearchField.FieldDesc:
                    pstrSQLString = @"SELECT LDBNT~LDBNAME LDBNT~LDBNODE LDBNT~NODETEXT FROM LDBNT WHERE (" + pstrFieldDesc + ") AND (LDBNT~SPRAS = '" + strLanguage + "')";
                    break;
                case SearchField.Both:
                    pstrSQLString = @"SELECT LDBNT~LDBNAME LDBNT~LDBNODE LDBNT~NODETEXT FROM LDBNT WHERE (" + pstrFieldName + ") AND (" + pstrFieldDesc
                        + ") AND (LDBNT~SPRAS = '" + strLanguage + "')";
                    break;
            }

            return pstrSQLString;
        }

        /// <summary>
        /// Fills LDBD DataTable based upon search Field according to Field Name / Field Description
        /// </summary>
        /// <param name="pdtSearchResult">Get Field Names and Field Description into dataTable from searchResult DataColletion Object</param>
        private void FillLDBNodeSearchDT(DifferentDataTableCollection pobjSearchResult,
            ref DataTable pdtSearchResult)
        {
            // Selection starts false for each row. Fields 0 to 2 map to LDB name, node name and
            // node text, in the order selected by CreateLDBNodeSearchSQLString.
            SapDataExtractor.CreateLDBNodeSearchResultColumns(ref pdtSearchResult);

            if (pobjSearchResult.RowCount > 0)
            {
                int intRowCounter = 0;

                for (intRowCounter = 0; intRowCounter < pobjSearchResult.RowCount; intRowCounter++)
                {
                    string strRowData = string.Empty;

                    strRowData = pobjSearchResult.GetRowData(intRowCounter);

                    string[] strSplitData = strRowData.Split(MstrSapResultSeprator.ToCharArray()[0]);

                    DataRow drowSearchResult = pdtSearchResult.NewRow();
                    drowSearchResult[LDBNodeSearchResultDT.Selection.ToString()] = false;
                    drowSearchResult[LDBNodeSearchResultDT.LDBName.ToString()] = strSplitData[0].Trim();
                    drowSearchResult[LDBNodeSearchResultDT.LDBNodeName.ToString()] = strSplitData[1].Trim();
                    drowSearchResult[LDBNodeSearchResultDT.LDBNodeDesc.ToString()] = strSplitData[2].Trim();
                    pdtSearchResult.Rows.Add(drowSearchResult);
                }
            }
        }

        #region Initialize Tables
        /// <summary>
        /// Replaces the field, option, where and result tables with new empty ones sized by
        /// MintUnicodeFactor. Call it before adding options or where rows, and between remote calls
        /// whose results are parsed separately.
        /// </summary>
        private void InitializeTables()
        {
            MFieldCollection = new ProxyWFM.FIELDSTable(MintUnicodeFactor);
            mOptionCollection = new ProxyWFM.OPTIONSTable(MintUnicodeFactor);
            mWhereClauseTable = new ProxyLDB.QWHERETable(MintUnicodeFactor);
            mobjDifferentDataTableCollection = new DifferentDataTableCollection(MintUnicodeFactor);
        }
        #endregion

        #region Fileld query spliting function
        /// <summary>
        /// Retrives individual fields from select string 
        /// </summary>      
        /// <param name="pstrQuery">Select statement</param>
        /// <returns>It returns a array containg list of fields to be queried</returns>   
        private static string[] GetFieldList(string pstrQuery)
        {
            // Turns the select statement into the field array used for column order. "~" becomes
            // ".", double spaces become single ones, and the text is split on spaces. For example,
            // "LDBN~LDBNODE  LDBN~TYPE" gives ["LDBN.LDBNODE", "LDBN.TYPE"].
            string[] strGetFieldList = null;
            if (pstrQuery.Length != -1)
            {
                //* Changed for ~ handling.
                pstrQuery = pstrQuery.Replace('~', '.');
                //* Replace double spaces with single space.
                pstrQuery = pstrQuery.Replace("  ", " ");
                strGetFieldList = pstrQuery.Split(' ');
            }
            return strGetFieldList;
        }
        #endregion

        #region Get Selection table of LDB
        /// <summary>
        /// Gets the selection screen fields in the LDB
        /// </summary>
        /// <param name="pdtblLDBFieldSelection">DataTable for the fields to be returned</param>
        /// <param name="pdtblLDBStructure">LDB structure DataTable</param>
        /// <param name="pdtblLDBRefTableFields">MetaData of the Field</param>
        /// <param name="pstrLDBName">Name of the LDB</param>
        private void FillLDBSelectionTable(ref DataTable pdtblLDBFieldSelection,
                DataTable pdtblLDBStructure, DataTable pdtblLDBRefTableFields, string pstrLDBName)
        {
            DataRow datarowLDBFieldSelection = null;
            bool isOutputAllowed = false;

            // Builds one row per selection parameter. Rows with fewer than twelve fields are
            // skipped, since the new row is only added inside the length check.
            for (int i = 0; i < mobjDifferentDataTableCollection.RowCount; i++)
            {
                datarowLDBFieldSelection = pdtblLDBFieldSelection.NewRow();

                string[] strSplitData = mobjDifferentDataTableCollection.GetRowData(i).Split(MstrSapResultSeprator.ToCharArray()[0]);

                if (strSplitData.Length >= 12)
                {
                    datarowLDBFieldSelection[LDBSelection.ParameterName.ToString()] = strSplitData[0].Trim();
                    datarowLDBFieldSelection[LDBSelection.ParameterText.ToString()] = strSplitData[1].Trim();
                    datarowLDBFieldSelection[LDBSelection.TechnicalType.ToString()] = strSplitData[2].Trim();
                    // The user-facing type is derived from the technical type in field 2 by
                    // DataTypeConversion.
                    datarowLDBFieldSelection[LDBSelection.FieldUserType.ToString()] = SapDataExtractor.DataTypeConversion(strSplitData[2].Trim());
                    datarowLDBFieldSelection[LDBSelection.Length.ToString()] = strSplitData[3].Trim();
                    datarowLDBFieldSelection[LDBSelection.ParameterType.ToString()] = strSplitData[4].Trim();
                    datarowLDBFieldSelection[LDBSelection.FieldType.ToString()] = strSplitData[5].Trim();
                    // The flag fields are true only for an exact "Y", or "O" for Required, after
                    // trimming. Any other value, including an empty one, gives false.
                    datarowLDBFieldSelection[LDBSelection.Low.ToString()] = (strSplitData[6].Trim().Equals("Y")) ? true : false;
                    datarowLDBFieldSelection[LDBSelection.High.ToString()] = (strSplitData[7].Trim().Equals("Y")) ? true : false;
                    datarowLDBFieldSelection[LDBSelection.Required.ToString()] = (strSplitData[8].Trim().Equals("O")) ? true : false;
                    datarowLDBFieldSelection[LDBSelection.MultiValue.ToString()] = (strSplitData[9].Trim().Equals("Y")) ? true : false;
                    datarowLDBFieldSelection[LDBSelection.ReferenceTable.ToString()] = strSplitData[10].Trim();
                    datarowLDBFieldSelection[LDBSelection.ReferenceField.ToString()] = strSplitData[11].Trim();
                    datarowLDBFieldSelection[LDBSelection.LDBName.ToString()] = pstrLDBName;

                    //Now check if the output is allowed on this particular using the meta data and LDB structure..
                    isOutputAllowed = IsOutputAllowed(pdtblLDBStructure, pdtblLDBRefTableFields,
                        datarowLDBFieldSelection[LDBSelection.ReferenceTable.ToString()].ToString(),
                        datarowLDBFieldSelection[LDBSelection.ReferenceField.ToString()].ToString());

                    // Output is allowed only if IsOutputAllowed matched both table and field. A
                    // FieldType of "Check", in any case, then turns it off. So does an earlier row
                    // that already allowed output for the same reference table and field, so each
                    // pair is output-enabled at most once; for example, two parameters on T and F
                    // give true, then false.
                    if (isOutputAllowed)
                    {
                        if (string.Compare(datarowLDBFieldSelection[LDBSelection.FieldType.ToString()].ToString(),
                            "Check", StringComparison.InvariantCultureIgnoreCase) == 0)
                        {
                            isOutputAllowed = false;
                        }
                        else if (pdtblLDBFieldSelection.Select(LDBSelection.ReferenceTable.ToString() + " ='" +
                                datarowLDBFieldSelection[LDBSelection.ReferenceTable.ToString()].ToString() + "' And " +
                                LDBSelection.ReferenceField.ToString() + " ='" +
                                datarowLDBFieldSelection[LDBSelection.ReferenceField.ToString()].ToString() +
                                "' And " + LDBSelection.IsOutputAllowed.ToString() + " ='True'").Length > 0)
                        {
                            isOutputAllowed = false;
                        }
                    }
                    datarowLDBFieldSelection[LDBSelection.IsOutputAllowed.ToString()] = isOutputAllowed;
                    pdtblLDBFieldSelection.Rows.Add(datarowLDBFieldSelection);
                }
            }
        }

        /// <summary>
        /// Check if any output could be obtained using the given table and chekc whether teh given field is
        /// of type check or field.
        /// </summary>
        /// <param name="pdtblLDBStructure">LDB structure</param>
        /// <param name="pdtblLDBRefTableFields">Refernece table field to check against the output is allowed or not</param>
        /// <param name="pstrSelScreenRefTableName">Reference table</param>
        /// <param name="pstrSelScreenRefTableFieldName">Reference field name</param>
        /// <returns>True if output is allowed else false</returns>
        private static bool IsOutputAllowed(DataTable pdtblLDBStructure, DataTable pdtblLDBRefTableFields, string pstrSelScreenRefTableName, string pstrSelScreenRefTableFieldName)
        {
            // Returns true only when some structure row's LDBNode equals the reference table name
            // and some metadata row, from any reference table, has the field name.
            if (pdtblLDBStructure.Select(LDBStructure.LDBNode.ToString() + " ='" + pstrSelScreenRefTableName + "'").Length > 0)
            {
                if (pdtblLDBRefTableFields.Select(MetaDataElementFields.FieldName.ToString() + " ='" + pstrSelScreenRefTableFieldName + "'").Length > 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Creates the columns for the LDB selection table
        /// </summary>
        /// <param name="dtblLDBFieldSelection">Create selection column in this Data Table</param>
        private static void CreateColumnsInLDBSelectionTable(ref DataTable dtblLDBFieldSelection)
        {
            //Create columns
            dtblLDBFieldSelection.Columns.Add(LDBSelection.ParameterName.ToString(), typeof (string));
            dtblLDBFieldSelection.Columns.Add(LDBSelection.ParameterText.ToString(), typeof (string));
            dtblLDBFieldSelection.Columns.Add(LDBSelection.TechnicalType.ToString(), typeof (string));
            dtblLDBFieldSelection.Columns.Add(LDBSelection.FieldUserType.ToString(), typeof (string));
            dtblLDBFieldSelection.Columns.Add(LDBSelection.Length.ToString(), typeof (string));
            dtblLDBFieldSelection.Columns.Add(LDBSelection.ParameterType.ToString(), typeof (string));
            dtblLDBFieldSelection.Columns.Add(LDBSelection.FieldType.ToString(), typeof (string));
            // Low, High, Required, MultiValue and IsOutputAllowed are bool columns, matching the
            // booleans set in FillLDBSelectionTable. IsOutputAllowed must stay bool for the
            // "='True'" filter used there.
            dtblLDBFieldSelection.Columns.Add(LDBSelection.Low.ToString(), typeof (bool));
            dtblLDBFieldSelection.Columns.Add(LDBSelection.High.ToString(), typeof (bool));
            dtblLDBFieldSelection.Columns.Add(LDBSelection.Required.ToString(), typeof (bool));
            dtblLDBFieldSelection.Columns.Add(LDBSelection.MultiValue.ToString(), typeof (bool));
            dtblLDBFieldSelection.Columns.Add(LDBSelection.ReferenceTable.ToString(), typeof (string));
            dtblLDBFieldSelection.Columns.Add(LDBSelection.ReferenceField.ToString(), typeof(string));
            dtblLDBFieldSelection.Columns.Add(LDBSelection.LDBName.ToString(), typeof(string));
            dtblLDBFieldSelection.Columns.Add(LDBSelection.IsOutputAllowed.ToString(), typeof(bool));
        }
        #endregion

        #region Get Structure of LDB
        /// <summary>
        /// Fills the LDB structure table
        /// </summary>
        /// <param name="pdtblLDBStructure">DataTable to fill with structure</param>
        /// <param name="pstrLDBName">Name of the LDB</param>
        private void FillLDBStructure(ref DataTable pdtblLDBStructure, string pstrLDBName)
        {
            DataRow datarowLDBStructure = null;

            int i;
            // Each returned node row becomes one structure row. A row with fewer than five fields
            // is still added, with all its columns left null.
            for (i = 0; i < mobjDifferentDataTableCollection.RowCount; i++)
            {

                datarowLDBStructure = pdtblLDBStructure.NewRow();

                string[] strSplitData = mobjDifferentDataTableCollection.GetRowData(i).Split(MstrSapResultSeprator.ToCharArray()[0]);

                if (strSplitData.Length >= 5)
                {
                    datarowLDBStructure[LDBStructure.LDBName.ToString()] = pstrLDBName;
                    datarowLDBStructure[LDBStructure.LDBNode.ToString()] = strSplitData[0].Trim();
                    datarowLDBStructure[LDBStructure.NodeParent.ToString()] = strSplitData[1].Trim();
                    // The level is parsed to an int so the sort below is numeric; for example,
                    // levels 10 and 2 order as 2, 10. A non-numeric level throws here.
                    datarowLDBStructure[LDBStructure.CurrentLevel.ToString()] = Convert.ToInt32(strSplitData[2].Trim());
                    datarowLDBStructure[LDBStructure.ReferenceTable.ToString()] = strSplitData[3].Trim();
                    datarowLDBStructure[LDBStructure.TableType.ToString()] = strSplitData[4].Trim();
                    // TableDesc starts empty and is filled in GetMetaData from each reference
                    // table's read.
                    datarowLDBStructure[LDBStructure.TableDesc.ToString()] = string.Empty;
                }
                pdtblLDBStructure.Rows.Add(datarowLDBStructure);
            }
            DataView view = pdtblLDBStructure.DefaultView;
            view.Sort = LDBStructure.CurrentLevel.ToString() + " ASC";
            // ToTable returns a sorted copy. Because the parameter is ref, the caller's variable
            // now points to that copy, and the unsorted table is dropped.
            pdtblLDBStructure = view.ToTable();
        }

        /// <summary>
        /// Creates the Column of LDB Structure Datatable
        /// </summary>
        /// <param name="pdtblLDBStructure">Add LDB structure column to data table</param>
        private static void CreateColumnsInLDBStructure(ref DataTable pdtblLDBStructure)
        {
            // CurrentLevel is an int column so that sorting by level is numeric. The other columns
            // hold trimmed strings from the node query.
            pdtblLDBStructure.Columns.Add(LDBStructure.LDBName.ToString(), typeof (string));
            pdtblLDBStructure.Columns.Add(LDBStructure.LDBNode.ToString(), typeof (string));
            pdtblLDBStructure.Columns.Add(LDBStructure.NodeParent.ToString(), typeof (string));
            pdtblLDBStructure.Columns.Add(LDBStructure.CurrentLevel.ToString(), typeof(int));
            pdtblLDBStructure.Columns.Add(LDBStructure.ReferenceTable.ToString(), typeof(string));
            pdtblLDBStructure.Columns.Add(LDBStructure.TableType.ToString(), typeof(string));
            pdtblLDBStructure.Columns.Add(LDBStructure.TableDesc.ToString(), typeof(string));
        }
        #endregion

        #region Get LDB Information
        /// <summary>
        /// Create table to hold mete data of LDB
        /// </summary>
        /// <param name="pdtblLDBInfo">Data table used to store LDB information</param>
        private static void CreateColumnsInLDBInfo(ref DataTable pdtblLDBInfo)
        {
            // Two string columns, the LDB name and its description. GetMetaData always adds
            // exactly one row.
            pdtblLDBInfo.Columns.Add(LDBInfo.LDBName.ToString(), typeof(string));
            pdtblLDBInfo.Columns.Add(LDBInfo.LDBDescription.ToString(), typeof(string));
        }
        #endregion

        #region Search for LDB
        /// <summary>
        /// Create a where clause for LDB search
        /// </summary>
        /// <param name="pstrTableNameExpression">Search criteria for the LDB node name, specifies in the form of "IN ('LDBName1', 'LDBName2') or 'Like LDBName3'"</param>
        /// <returns>WHERE clause for LDB search in a string</returns>
        private static string CreateLDBSearchSQLString(string[] pstrTableNameExpression)
        {
            string pstrSQLString = string.Empty;
            string pstrwhereClause = string.Empty;
            // Only the first name expression is used, and a null array gives a query with no WHERE
            // clause. For example, ["IN ('A','B')"] gives "SELECT LDBD~LDBNAME FROM LDBD WHERE
            // (LDBD~LDBNAME IN ('A','B'))".
            if(pstrTableNameExpression != null)
            {
                pstrwhereClause = " WHERE (LDBD~LDBNAME " + pstrTableNameExpression[0] + ")";
            }

            pstrSQLString = @"SELECT LDBD~LDBNAME FROM LDBD" + pstrwhereClause;

            return pstrSQLString;
        }
        #endregion
    }
}

/*
 * Reads SAP tables and their dictionary metadata through ERPConnect ReadTable calls and turns the
 * answers into ADO.NET DataTables for the query engine. The public overrides cover table metadata,
 * row counts, query results, table and field search, and value lists for a field. Each one
 * validates its input, pings the connection, runs one or more reads against dictionary tables such
 * as DD02L, DD02T, DD03L, DD17S and DD27VV, and fills a result table. Query text is parsed with
 * plain string searches for SELECT, FROM and WHERE, and wide field lists are split into groups
 * that fit 512 characters per read. Every remote failure is logged, the connector is closed and
 * reopened, and a SapExtractorException carrying the ABAP or library message is thrown.
 */
using System;
using System.Collections;
using System.Data;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using ERPConnect;
using ERPConnect.Utils;
using Talberen.Athena.AthenaEngine.Resource;
using Talberen.Athena.AthenaEngine.Component;
using Talberen.Athena.AthenaEngine.AppOptions;
using Talberen.Athena.AthenaEngine.QueryFieldList;


using Talberen.Common.SapConnectorApi;

namespace Talberen.Athena.AthenaEngine.Extractor
{
    /// <summary>
    /// Extractor that answers every request by reading tables directly. The connector, the
    /// authorization table, the impersonation token and the stop flag come from SapDataExtractor;
    /// this class adds only the two fields below and a logger, so every result is rebuilt from
    /// remote reads on each call.
    /// </summary>
    public class NonFMDataExtractor : SapDataExtractor
    {
        /// <summary>
        /// One log4net logger shared by all instances. Every catch block logs the original
        /// exception here before wrapping it, so the remote stack trace is kept only in the log.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(NonFMDataExtractor));
        #region Enumerations

        /// <summary>
        /// Upper-cased, the member names match the DD03L column names that GetFieldsKeyFlags reads
        /// (FieldName to FIELDNAME, KeyFlag to KEYFLAG and so on), which is why lookups call
        /// ToString().ToUpper(). LENG has no member and is read by its literal name.
        /// </summary>
        private enum FieldsKeyFlags
        {
            FieldName, KeyFlag, DataType, CheckTable, DomName
        }
        #endregion

        #region Private Members

        /// <summary>
        /// Single-character delimiter given to every ReadTable. GetFieldsArrayList counts its
        /// Length once per field when it sizes a read, so a longer delimiter would change how
        /// fields are grouped.
        /// </summary>
        private const string MstrSapResultSeprator = "Ä";
        // IndexOf result for "not found".
        private const int NegativeOne = -1;

        #endregion

        #region Constructor

        /// <summary>
        /// Hands the connector to the base class; the ref is only passed along and nothing else is
        /// set up. The connection must already be usable, and every public method pings it before
        /// its first read.
        /// </summary>
        public NonFMDataExtractor(ref SapConnector pobjSapConnector)
            : base(ref pobjSapConnector)
        {
            //Nothing here as of now
        }

        #endregion
        /// <summary>
        /// Row limit shared by the dictionary reads. Each method sets it to 0 just before giving it
        /// to a ReadTable's RowCount, so whatever it holds between calls carries no meaning.
        /// </summary>
        private int mintRowCount = 0;
        /// <summary>
        /// FillViewFieldDetails sets this to null on every call, so its local copy starts at null
        /// and a table that is not a view yields null.
        /// </summary>
        private DataTable mdtViewFieldsDetails;
        /// <summary>
        /// Builds a DataSet named "TableInfo" with two tables: a one-row table named after the SAP
        /// table that holds its name, description and class, and the "MetaData" field table from
        /// GetTableFields. The checks run in a fixed order (blank name, connection ping, dictionary
        /// class), and each fails with its own resource message before any field is read.
        /// </summary>
        public override DataSet GetMetaData(string pstrSapTableName)
        {
            // Trimming first makes a name of only spaces fail the blank-name check and keeps
            // padding out of the info table's name.
            pstrSapTableName = pstrSapTableName.Trim();
            DataSet objTableMetaDataSet = new DataSet("TableInfo");
            DataTable dtblTableInfoTable = new DataTable(pstrSapTableName);
            DataTable dtblMetaData;

            // Validation throws before any remote read, so a blank name never costs a round trip.
            if (pstrSapTableName.Length == 0)
            {
                throw new SapExtractorException(AthenaEngineResource.EXT_IDM_BlankTableName);
            }
            else if (!MobjSapConnector.SapConnectionObj.Ping())
            {
                throw new SapExtractorException(AthenaEngineResource.EXT_IDM_NoConnToSap);
            }

            string pstrTableType = string.Empty;
            // IsTableTypeSupported returns -2 when DD02L has no row for the name and -1 when the
            // class is not supported. It returns 0 for a supported class and passes that class
            // string back for the info row.
            int intReturnValue = IsTableTypeSupported(pstrSapTableName, out pstrTableType);
            if (intReturnValue == -2)
            {
                throw new SapExtractorException(string.Format(AthenaEngineResource.EXT_IDM_WrongTableName, pstrSapTableName));
            }
            if (intReturnValue == -1)
            {
                throw new SapExtractorException(
                    string.Format(AthenaEngineResource.EXT_IDM_TableNotSupported, pstrSapTableName));
            }

            // The description, the info row and the field list are read in this order. Any failure
            // lands in one of the handlers below, including the SapExtractorException the helpers
            // already throw. Those handlers cycle the connection again and rethrow through
            // FormattedMessage with the table and system name.
            try
            {
                string pstrTableDesc = GetTableDescription(pstrSapTableName);
                CreateTableInfoColumns(ref dtblTableInfoTable);
                FillTableInfoDataTable(ref dtblTableInfoTable, pstrSapTableName, pstrTableDesc, pstrTableType);
                dtblMetaData = GetTableFields(pstrSapTableName);
            }
            catch (ERPConnect.ERPException ex)
            {
                log.Error("ERP exception caught while retrieving meta data in NonFM", ex);
                // Closing and reopening before the rethrow leaves the connector ready for the next
                // call after a failed read. Every handler in this class does the same.
                MobjSapConnector.CloseConnection(false);
                MobjSapConnector.OpenConnection();
                string strErrorMessage = string.Empty;
                // The ABAP exception text names the remote error, so it wins whenever it is not
                // blank; otherwise the library message is used. Every ERPException handler in the
                // class makes this choice.
                if (ex.ABAPException.Trim().Length > 0)
                {
                    strErrorMessage = ex.ABAPException.Trim();
                }
                else
                {
                    strErrorMessage = ex.Message.Trim();
                }
                throw new SapExtractorException(FormattedMessage(strErrorMessage, pstrSapTableName, string.Empty, MobjSapConnector.SystemName));
            }
            catch (Exception ex)
            {
                log.Error("Exception caught while retrieving meta data in NonFM", ex);
                MobjSapConnector.CloseConnection(false);
                MobjSapConnector.OpenConnection();
                throw new SapExtractorException(FormattedMessage(ex.Message.ToString(), pstrSapTableName, string.Empty, MobjSapConnector.SystemName));
            }
            // The info table is added first and the field metadata second, so they become
            // Tables[0] and Tables[1] of the returned DataSet.
            objTableMetaDataSet.Tables.Add(dtblTableInfoTable);
            objTableMetaDataSet.Tables.Add(dtblMetaData);
            return objTableMetaDataSet;
        }

        /// <summary>
        /// Counts the rows a query would return. With a WHERE clause it reads the first selected
        /// field of every matching row and counts the rows. Without one it asks
        /// EM_GET_NUMBER_OF_ENTRIES for the table's total and falls back to the read if that call
        /// fails.
        /// </summary>
        public override int GetQueryResultNoOfRecords(ExtractorInputDetail pobjQueryRunnableData)
        {
            // Impersonation runs only when a token was supplied, so the remote calls that follow
            // run under that identity.
            if (ImpersonateToken != IntPtr.Zero)
            {
                ImpersonationUtil.ImpersonateValidUser(ImpersonateToken, false);
            }

            // Both thread cultures come from the application's default language, so formatting and
            // resource messages follow it for the rest of this thread's work.
            string strLocal = AppDefaultsOptions.GetLocale(ApplicationOptions.Instance.ApplicationDefault.DefaultLaunguage);
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(strLocal);
            System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(strLocal);
            string strSapQueryFullText = string.Empty;
            // Query runs on the server runner carry ready SQL text. Otherwise the text is built
            // from the run info, with the field list's running WHERE clause when a field list
            // exists, so the count matches the filter that will run.
            if (pobjQueryRunnableData.QueryResult == QueryResult.QueryRun && pobjQueryRunnableData.AppEdition == AppEdition.querySHUTTLEServerRunner)
            {
                strSapQueryFullText = pobjQueryRunnableData.SqlQueryText;
            }
            else if (pobjQueryRunnableData.FieldList != null && pobjQueryRunnableData.FieldList.ListOfFields != null)
            {
                strSapQueryFullText = pobjQueryRunnableData.RunInfo.GetAthenaSqlQueryWithoutWhere() + pobjQueryRunnableData.FieldList.GetRunningWhereClauseForTableQuery();
            }
            else
            {
                strSapQueryFullText = pobjQueryRunnableData.RunInfo.GetAthenaSqlQuery();
            }

            strSapQueryFullText = strSapQueryFullText.Trim();
            string strSapTableName;

            if (!MobjSapConnector.SapConnectionObj.Ping())
            {
                throw new SapExtractorException(AthenaEngineResource.EXT_IDM_NoConnToSap);
            }
            else if (strSapQueryFullText.Length == 0)
            {
                throw new SapExtractorException(AthenaEngineResource.EXT_IDM_QueryStringNull);
            }

            // Example: "SELECT T~A T~B FROM T WHERE T~A = '1'" gives table "T" and clause "T~A =
            // '1'". Removing "T~" leaves "A = '1'", a clause with no table qualifier as the read
            // takes it.
            strSapTableName = GetTableName(strSapQueryFullText);
            string strSapWhereClauseString;
            strSapWhereClauseString = GetWhereClauseString(strSapQueryFullText);
            strSapWhereClauseString = strSapWhereClauseString.Replace(strSapTableName + "~", string.Empty);
            // A clause made only of spaces counts as no filter and goes to the whole-table count.
            if (!string.IsNullOrEmpty(strSapWhereClauseString.Trim()))
            {
                return GetNoOfRecords_ReadTable(strSapQueryFullText, strSapTableName, strSapWhereClauseString);
            }
            else
            {
                try
                {
                    return GetNoOfRecords_EM_GET_NUMBER_OF_ENTRIES(strSapTableName);
                }
                catch (SapExtractorException)
                {
                    // The function-module helper wraps every failure as SapExtractorException, so
                    // any failure there ends up here and the count is taken by reading rows
                    // instead.
                    return GetNoOfRecords_ReadTable(strSapQueryFullText, strSapTableName, strSapWhereClauseString);
                }
            }
        }

        /// <summary>
        /// Runs a query and returns its rows in a QueryResultDetail. Fields are split into groups
        /// that each fit one read. Every group is read with the same table, WHERE clause, RowCount
        /// and RowSkip, so row n of each group is the same record. The groups are then merged or
        /// kept side by side, depending on the result mode, and filtered by field authorizations.
        /// </summary>
        public override QueryResultDetail GetQueryResult(ExtractorInputDetail pobjQueryRunnableData)
        {
            if (ImpersonateToken != IntPtr.Zero)
            {
                ImpersonationUtil.ImpersonateValidUser(ImpersonateToken, false);
            }
            string strLocal = AppDefaultsOptions.GetLocale(ApplicationOptions.Instance.ApplicationDefault.DefaultLaunguage);
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(strLocal);
            System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(strLocal);
            QueryResultDetail objQueryResultDetail = new QueryResultDetail(false);

            // Encoding.Default is set on the connection only when the input asks for it; otherwise
            // the connection keeps the encoding it already has.
            if (pobjQueryRunnableData.UseEncoding)
            {
                MobjSapConnector.SapConnectionObj.SetEncoding(Encoding.Default);
            }

            //set authorization field table
            if (pobjQueryRunnableData.AppEdition.Equals(AppEdition.querySHUTTLEServerRunner))
            {
                // The server runner brings its own authorization table. Editions other than the
                // web service and the server read it through
                // AuthorizationFields.ReadAuthorizationFields. Those two take it from the
                // ServerRunner object, and when that object is null the base-class table keeps its
                // earlier value.
                MdtblAuthFieldsTable = pobjQueryRunnableData.FieldAuthorizationTable;
            }
            else if (!(pobjQueryRunnableData.AppEdition.Equals(AppEdition.querySHUTTLEWebService) || pobjQueryRunnableData.AppEdition.Equals(AppEdition.querySHUTTLEServer)))
            {

                MdtblAuthFieldsTable = AuthorizationFields.ReadAuthorizationFields();
            }
            else
            {
                //query shuttle server run and webservice run
                if (pobjQueryRunnableData.ServerRunner != null)
                {
                    MdtblAuthFieldsTable = pobjQueryRunnableData.ServerRunner.FieldsAuthorizationTable;
                }
            }


            string strSapQueryFullText = string.Empty;
            DataTable dtblEachResult = null;
            if (pobjQueryRunnableData.QueryResult == QueryResult.QueryRun && pobjQueryRunnableData.AppEdition == AppEdition.querySHUTTLEServerRunner)
            {
                strSapQueryFullText = pobjQueryRunnableData.SqlQueryText;
            }
            else
            {
                // EvaluatedSqlText is built once and cached on the run info. Later calls for the
                // same run, such as the next page with another RowSkip, reuse that text even if
                // the field list has changed since.
                if (string.IsNullOrEmpty(pobjQueryRunnableData.RunInfo.EvaluatedSqlText))
                {
                    if (pobjQueryRunnableData.FieldList != null && pobjQueryRunnableData.FieldList.ListOfFields != null)
                    {
                        pobjQueryRunnableData.RunInfo.EvaluatedSqlText = pobjQueryRunnableData.RunInfo.GetAthenaSqlQueryWithoutWhere() + pobjQueryRunnableData.FieldList.GetRunningWhereClauseForTableQuery();
                    }
                    else
                    {
                        pobjQueryRunnableData.RunInfo.EvaluatedSqlText = pobjQueryRunnableData.RunInfo.GetAthenaSqlQuery();
                    }
                }
                strSapQueryFullText = pobjQueryRunnableData.RunInfo.EvaluatedSqlText;
            }

            strSapQueryFullText = strSapQueryFullText.Trim();
            string strSapTableName;

            if (!MobjSapConnector.SapConnectionObj.Ping())
            {
                throw new SapExtractorException(AthenaEngineResource.EXT_IDM_NoConnToSap);
            }
            else if (strSapQueryFullText.Length == 0)
            {
                throw new SapExtractorException(AthenaEngineResource.EXT_IDM_QueryStringNull);
            }

            strSapTableName = GetTableName(strSapQueryFullText);
            string strSapWhereClauseString;
            strSapWhereClauseString = GetWhereClauseString(strSapQueryFullText);
            strSapWhereClauseString = strSapWhereClauseString.Replace(strSapTableName + "~", string.Empty);
            // Output fields come from the field list when one exists and from the query's SELECT
            // list otherwise. Both give bare field names with no "TABLE~" prefix.
            string[] astrFieldsArray = (pobjQueryRunnableData.FieldList != null && pobjQueryRunnableData.FieldList.ListOfFields != null) ? GetFieldList(pobjQueryRunnableData.FieldList) : GetFieldList(strSapQueryFullText);
            // Each element is a string[] of field names whose combined width, plus one delimiter
            // per field, stays within 512 characters. An empty list, when no sizes were found,
            // means no reads run and an empty result comes back.
            ArrayList alFieldsLimitedArrayList = GetFieldsArrayList(strSapTableName, astrFieldsArray);
            objQueryResultDetail.AstrFieldList = astrFieldsArray;

            for (int intFieldsArrayListCounter = 0;
                 intFieldsArrayListCounter < alFieldsLimitedArrayList.Count;
                 intFieldsArrayListCounter++)
            {
                string[] astrFieldsHalfArray = (string[])alFieldsLimitedArrayList[intFieldsArrayListCounter];
                // Each group gets a fresh ReadTable. GetReadTableObj probes the system for the
                // custom read functions every time, so each group costs extra remote calls.
                ERPConnect.Utils.ReadTable objReadTable = GetReadTableObj(MobjSapConnector.SapConnectionObj);
                // RowCount and RowSkip are the same for every group, and that is what keeps row
                // positions aligned across groups.
                objReadTable.RowCount = pobjQueryRunnableData.RowCount;
                objReadTable.RowSkip = pobjQueryRunnableData.RowSkipIndex;
                objReadTable.TableName = strSapTableName;
                objReadTable.WhereClause = strSapWhereClauseString;
                for (int intFieldArrayCounter = 0; intFieldArrayCounter < astrFieldsHalfArray.Length; intFieldArrayCounter++)
                {
                    objReadTable.AddField(astrFieldsHalfArray[intFieldArrayCounter]);
                }
                try
                {
                    objReadTable.Run();
                }
                catch (ERPConnect.ERPException ex)
                {
                    log.Error("ERP exception caught while retrieving results in NonFM ", ex);
                    MobjSapConnector.CloseConnection(false);
                    MobjSapConnector.OpenConnection();
                    string strErrorMessage = string.Empty;
                    if (ex.ABAPException.Trim().Length > 0)
                    {
                        strErrorMessage = ex.ABAPException.Trim();
                    }
                    else
                    {
                        strErrorMessage = ex.Message.Trim();
                    }
                    throw new SapExtractorException(FormattedMessage(strErrorMessage, strSapTableName, string.Empty, MobjSapConnector.SystemName));
                }
                catch (Exception ex)
                {
                    log.Error("Exception caught while retrieving results in NonFM ", ex);
                    MobjSapConnector.CloseConnection(false);
                    MobjSapConnector.OpenConnection();
                    throw new SapExtractorException(FormattedMessage(ex.Message.ToString(), strSapTableName, string.Empty, MobjSapConnector.SystemName));
                }

                // Group tables are named TABLE0, TABLE1 and so on, in read order.
                objReadTable.Result.TableName = "TABLE" + intFieldsArrayListCounter.ToString();
                dtblEachResult = objReadTable.Result;

                // Columns are renamed "TABLE.FIELD", the form that FilterResultByAuthValues and
                // FindFieldInArrayList look for.
                foreach (DataColumn objDataColumn in dtblEachResult.Columns)
                {
                    objDataColumn.ColumnName = strSapTableName + "." + objDataColumn.ColumnName;
                }

                // A group that returned no rows is dropped, so the list can hold fewer tables than
                // there were groups.
                if (dtblEachResult.Rows.Count > 0)
                {
                    // For HTML results the first non-empty group becomes the only result table,
                    // and later groups' columns are appended to it row by row. Other modes keep
                    // one table per group in AlQueryResult.
                    if (pobjQueryRunnableData.QueryResult == QueryResult.HTMLResult)
                    {
                        if (objQueryResultDetail.AlQueryResult.Count == 0)
                        {
                            objQueryResultDetail.AlQueryResult.Add(dtblEachResult);
                        }
                        else
                        {
                            AddResultNewResultColumns((DataTable)objQueryResultDetail.AlQueryResult[0], dtblEachResult);
                        }
                    }
                    else
                    {
                        objQueryResultDetail.AlQueryResult.Add(dtblEachResult);
                    }
                }

            }
            // Filtering runs only when something was read, and it may delete rows from every table
            // in the list.
            if (objQueryResultDetail.AlQueryResult.Count > 0)
            {
                FilterResultByAuthValues(objQueryResultDetail.AlQueryResult, objQueryResultDetail.AstrFieldList, MdtblAuthFieldsTable, strSapTableName, strSapWhereClauseString, pobjQueryRunnableData.RowCount, pobjQueryRunnableData.RowSkipIndex);
            }
            // The record count is taken after filtering, from the first table; filtering removes
            // rows from all tables alike.
            if (objQueryResultDetail.AlQueryResult.Count > 0 && objQueryResultDetail.AlQueryResult[0] != null)
            {
                objQueryResultDetail.IntRecordCount =
                ((DataTable)objQueryResultDetail.AlQueryResult[0]).Rows.Count;
            }
            return objQueryResultDetail;
        }

        /// <summary>
        /// Searches the dictionary for tables by name pattern, description pattern or both.
        /// Expressions are fragments placed after a column name, such as "LIKE 'Z%'". Only the
        /// first name expression is used, while all description expressions are joined with OR. A
        /// needed expression array that is null gives back an empty table with no columns.
        /// </summary>
        public override DataTable SearchSapTable(string[] astrTableNameExpression, string[] astrTableDescExpression, SearchTable searchType)
        {
            string strLocal = AppDefaultsOptions.GetLocale(ApplicationOptions.Instance.ApplicationDefault.DefaultLaunguage);
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(strLocal);
            System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(strLocal);
            DataTable dtblSearchResult = new DataTable("SearchResult");//This table is returned from extractor containing the results of table search
            // True only for a name-only search with no description expressions. Tables are then
            // kept even without a description in the login language; otherwise a matching
            // description row is required.
            bool blnOnlyTableNameSearch = false;

            if (astrTableNameExpression == null && searchType == SearchTable.TableName)
            {
                return dtblSearchResult;
            }
            if (astrTableDescExpression == null && searchType == SearchTable.TableDesc)
            {
                return dtblSearchResult;
            }
            if (astrTableNameExpression == null || astrTableDescExpression == null)
            {
                if (searchType == SearchTable.Both)
                {
                    return dtblSearchResult;
                }
            }
            if (astrTableDescExpression == null && astrTableNameExpression != null)
            {
                if (searchType == SearchTable.TableName)
                {
                    blnOnlyTableNameSearch = true;
                }
            }

            // First read: the TABNAME and DDTEXT description rows that match the criteria from
            // GetCriteriaTableSearch, limited to the login language.
            const string strTable001T = "DD02T";
            mintRowCount = 0;
            ERPConnect.Utils.ReadTable objTable001Table = new ERPConnect.Utils.ReadTable(MobjSapConnector.SapConnectionObj);
            objTable001Table.Delimiter = MstrSapResultSeprator; //or "\0"
            objTable001Table.AddField("TABNAME");
            objTable001Table.AddField("DDTEXT");
            string strCriteria = GetCriteriaTableSearch(astrTableNameExpression, astrTableDescExpression, searchType);
            objTable001Table.WhereClause = strCriteria;
            objTable001Table.TableName = strTable001T;
            objTable001Table.RowCount = mintRowCount;

            try
            {
                objTable001Table.Run();
            }
            catch (ERPConnect.ERPException ex)
            {
                log.Error("ERP exception caught while searching in NonFM in table DD02T while getting table description", ex);
                MobjSapConnector.CloseConnection(false);
                MobjSapConnector.OpenConnection();
                string strErrorMessage = string.Empty;
                if (ex.ABAPException.Trim().Length > 0)
                {
                    strErrorMessage = ex.ABAPException.Trim();
                }
                else
                {
                    strErrorMessage = ex.Message.Trim();
                }
                throw new SapExtractorException(strErrorMessage);
            }
            catch (Exception ex)
            {
                log.Error("Exception caught while searching in NonFM in table DD02T while getting table description", ex);
                MobjSapConnector.CloseConnection(false);
                MobjSapConnector.OpenConnection();
                throw new SapExtractorException(ex.Message);
            }

            // Second read: class data from DD02L, limited to the supported classes and, except for
            // a description-only search, to the name pattern. FillTableSearchDT joins the two
            // results by table name.
            ERPConnect.Utils.ReadTable objTable002Table = new ERPConnect.Utils.ReadTable(MobjSapConnector.SapConnectionObj);
            objTable002Table.Delimiter = MstrSapResultSeprator; //or "\0"
            objTable002Table.AddField("TABNAME");
            objTable002Table.AddField("TABCLASS");
            objTable002Table.AddField("VIEWCLASS");
            objTable002Table.WhereClause =
                "( TABCLASS IN ('TRANSP','POOL','CLUSTER') OR ( TABCLASS = 'VIEW' AND VIEWCLASS IN ('D','P') ) )";

            // The name expression is read only for TableName and Both searches, and the null
            // checks above have already returned for those cases when the array is null.
            if (searchType != SearchTable.TableDesc)
            {
                objTable002Table.WhereClause = objTable002Table.WhereClause + " AND ( TABNAME " + astrTableNameExpression[0] + " )";
            }

            objTable002Table.TableName = "DD02L";
            objTable002Table.RowCount = mintRowCount;

            try
            {
                objTable002Table.Run();

            }
            catch (ERPConnect.ERPException ex)
            {
                log.Error("ERP exception caught while searching in NonFM in table DD02L while getting table type", ex);
                MobjSapConnector.CloseConnection(false);
                MobjSapConnector.OpenConnection();
                string strErrorMessage = string.Empty;
                if (ex.ABAPException.Trim().Length > 0)
                {
                    strErrorMessage = ex.ABAPException.Trim();
                }
                else
                {
                    strErrorMessage = ex.Message.Trim();
                }
                throw new SapExtractorException(ex.Message);
            }
            catch (Exception ex)
            {
                log.Error("Exception caught while searching in NonFM in table DD02L while getting table type", ex);
                MobjSapConnector.CloseConnection(false);
                MobjSapConnector.OpenConnection();
                throw new SapExtractorException(ex.Message);
            }

            // Result rows follow the DD02L read, so only tables of a supported class appear, in
            // the order that read returned them.
            FillTableSearchDT(objTable002Table.Result, objTable001Table.Result, ref dtblSearchResult, blnOnlyTableNameSearch);

            return dtblSearchResult;
        }

        /// <summary>
        /// Field counterpart of the table search. It reads DDFTX for field names and texts that
        /// match the criteria in the login language. FillFieldSearchDT then keeps only fields whose
        /// tables have a supported class and attaches each table's type and description.
        /// </summary>
        public override DataTable SearchSapField(string[] astrFieldNameExpression, string[] astrFieldDescExpression, SearchField searchType)
        {
            string strLocal = AppDefaultsOptions.GetLocale(ApplicationOptions.Instance.ApplicationDefault.DefaultLaunguage);
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(strLocal);
            System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(strLocal);
            DataTable dtblSearchResult = new DataTable("SearchResult");//This table is returned from extractor containing the results of table search

            if (astrFieldNameExpression == null && searchType == SearchField.FieldName)
            {
                return dtblSearchResult;
            }
            if (astrFieldDescExpression == null && searchType == SearchField.FieldDesc)
            {
                return dtblSearchResult;
            }
            if (astrFieldNameExpression == null || astrFieldDescExpression == null)
            {
                if (searchType == SearchField.Both)
                {
                    return dtblSearchResult;
                }
            }

            const string strTable002T = "DDFTX";
            mintRowCount = 0;
            ERPConnect.Utils.ReadTable objTable002Table = new ERPConnect.Utils.ReadTable(MobjSapConnector.SapConnectionObj);
            objTable002Table.Delimiter = MstrSapResultSeprator; //or "\0"
            objTable002Table.AddField("TABNAME");
            objTable002Table.AddField("FIELDNAME");
            objTable002Table.AddField("FIELDTEXT");
            string strCriteria = GetCriteriaFieldSearch(astrFieldNameExpression, astrFieldDescExpression, searchType);
            objTable002Table.WhereClause = strCriteria;
            objTable002Table.TableName = strTable002T;
            objTable002Table.RowCount = mintRowCount;

            try
            {
                objTable002Table.Run();

            }
            catch (ERPConnect.ERPException ex)
            {
                log.Error("ERP Exception caught while searching in NonFM in fields DDFTX ", ex);
                MobjSapConnector.CloseConnection(false);
                MobjSapConnector.OpenConnection();
                string strErrorMessage = string.Empty;
                if (ex.ABAPException.Trim().Length > 0)
                {
                    strErrorMessage = ex.ABAPException.Trim();
                }
                else
                {
                    strErrorMessage = ex.Message.Trim();
                }
                throw new SapExtractorException(strErrorMessage);
            }
            catch (Exception ex)
            {
                log.Error("Exception caught while searching in NonFM in fields DDFTX ", ex);
                MobjSapConnector.CloseConnection(false);
                MobjSapConnector.OpenConnection();
                throw new SapExtractorException(ex.Message);
            }

            // When no field rows match, the returned table has no columns at all, unlike a filled
            // result.
            if (objTable002Table.Result.Rows.Count > 0)
            {
                FillFieldSearchDT(objTable002Table.Result, ref dtblSearchResult);
            }

            return dtblSearchResult;
        }

        /// <summary>
        /// Builds a value list for one field. If the field has a check table, values come from that
        /// table: from its field of the same name, or else from its field of the same domain. If
        /// neither exists, the original table is used. Returns rows of (Selection = false,
        /// FieldValue), trimmed and without duplicates.
        /// </summary>
        public override DataTable GetFieldValues(string pstrTableName, string pstrFieldName, int pintRecordCount, string pstrFieldType)
        {
            string strLocal = AppDefaultsOptions.GetLocale(ApplicationOptions.Instance.ApplicationDefault.DefaultLaunguage);
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(strLocal);
            System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(strLocal);
            // Names are upper-cased because they are compared literally inside the WHERE clauses
            // below.
            pstrTableName = pstrTableName.ToUpper().Trim();
            pstrFieldName = pstrFieldName.ToUpper().Trim();
            if (!MobjSapConnector.SapConnectionObj.Ping())
            {
                throw new SapExtractorException(AthenaEngineResource.EXT_IDM_NoConnToSap);
            }
            else if (string.IsNullOrEmpty(pstrTableName))
            {
                throw new SapExtractorException(AthenaEngineResource.EXT_IDM_BlankTableName);
            }

            else if (string.IsNullOrEmpty(pstrFieldName))
            {
                throw new SapExtractorException(AthenaEngineResource.EXT_IDM_FieldNameNull);
            }

            DataTable dtblFieldValuesTable = new DataTable("FieldValues");
            // Column names come from the FieldValues enum, and FillFieldValueResult and
            // GetDistinctFieldValues address the columns by those names.
            dtblFieldValuesTable.Columns.Add(FieldValues.Selection.ToString(), typeof(bool));
            dtblFieldValuesTable.Columns.Add(FieldValues.FieldValue.ToString(), typeof(string));

            const string strFieldsDetailsTable = "DD03L";
            mintRowCount = 0;
            ERPConnect.Utils.ReadTable objFieldsExtractor = new ERPConnect.Utils.ReadTable(MobjSapConnector.SapConnectionObj);
            objFieldsExtractor.Delimiter = MstrSapResultSeprator;//or "\0"
            objFieldsExtractor.AddField("CHECKTABLE");
            objFieldsExtractor.WhereClause = "TABNAME = '" + EscapeQuotes(pstrTableName) + "' AND FIELDNAME = '" + EscapeQuotes(pstrFieldName) + "'";
            objFieldsExtractor.RowCount = mintRowCount;
            objFieldsExtractor.TableName = strFieldsDetailsTable;
            try
            {
                objFieldsExtractor.Run();
            }
            catch (ERPConnect.ERPException ex)
            {
                log.Error("ERP Exception caught while retriving Field Values in NonFM in DD03L finding check tables", ex);
                MobjSapConnector.CloseConnection(false);
                MobjSapConnector.OpenConnection();
                string strErrorMessage = string.Empty;
                if (ex.ABAPException.Trim().Length > 0)
                {
                    strErrorMessage = ex.ABAPException.Trim();
                }
                else
                {
                    strErrorMessage = ex.Message.Trim();
                }
                throw new SapExtractorException(FormattedMessage(strErrorMessage, string.Empty, pstrFieldName, MobjSapConnector.SystemName));
            }
            catch (Exception ex)
            {
                log.Error("Exception caught while retriving Field Values in NonFM in DD03L finding check tables", ex);
                MobjSapConnector.CloseConnection(false);
                MobjSapConnector.OpenConnection();
                throw new SapExtractorException(FormattedMessage(ex.Message.ToString(), string.Empty, pstrFieldName, MobjSapConnector.SystemName));
            }
            string strChekcTableName = string.Empty;
            string strActualFieldName = string.Empty;
            // find check table name (if any)
            if (objFieldsExtractor.Result.Rows.Count > 0 && objFieldsExtractor.Result.Rows[0][0].ToString().Length != 0 && objFieldsExtractor.Result.Rows[0][0].ToString() != "*")
            {
                // A blank CHECKTABLE or "*" skips this block, and values come from the table
                // itself.
                strChekcTableName = objFieldsExtractor.Result.Rows[0][0].ToString();
                objFieldsExtractor = new ERPConnect.Utils.ReadTable(MobjSapConnector.SapConnectionObj);
                objFieldsExtractor.Delimiter = MstrSapResultSeprator;//or "\0"
                objFieldsExtractor.AddField("FIELDNAME");
                objFieldsExtractor.WhereClause = "TABNAME = '" + EscapeQuotes(strChekcTableName) + "' AND FIELDNAME = '" +
                                                 EscapeQuotes(pstrFieldName) + "'";
                objFieldsExtractor.RowCount = 0;

                objFieldsExtractor.TableName = strFieldsDetailsTable;
                try
                {
                    objFieldsExtractor.Run();
                }
                catch (ERPConnect.ERPException ex)
                {
                    log.Error("ERP Exception caught while checking for particular field name in check table", ex);
                    MobjSapConnector.CloseConnection(false);
                    MobjSapConnector.OpenConnection();
                    string strErrorMessage = string.Empty;
                    if (ex.ABAPException.Trim().Length > 0)
                    {
                        strErrorMessage = ex.ABAPException.Trim();
                    }
                    else
                    {
                        strErrorMessage = ex.Message.Trim();
                    }
                    throw new SapExtractorException(FormattedMessage(strErrorMessage, string.Empty, pstrFieldName, MobjSapConnector.SystemName));
                }
                catch (Exception ex)
                {
                    log.Error("Exception caught while checking for particular field name in check table", ex);
                    MobjSapConnector.CloseConnection(false);
                    MobjSapConnector.OpenConnection();
                    throw new SapExtractorException(FormattedMessage(ex.Message.ToString(), string.Empty, pstrFieldName, MobjSapConnector.SystemName));
                }
                // if field not found in check table then search by domain name
                if (objFieldsExtractor.Result.Rows.Count == 0)
                {
                    // DOMNAME is read from the original table's row for the field, so the check
                    // table can then be searched for a field of the same domain.
                    objFieldsExtractor = new ERPConnect.Utils.ReadTable(MobjSapConnector.SapConnectionObj);
                    objFieldsExtractor.Delimiter = MstrSapResultSeprator;//or "\0"
                    objFieldsExtractor.AddField("DOMNAME");
                    objFieldsExtractor.TableName = strFieldsDetailsTable;
                    objFieldsExtractor.WhereClause = "TABNAME = '" + EscapeQuotes(pstrTableName) + "' AND FIELDNAME = '" +
                                                     EscapeQuotes(pstrFieldName) + "'";
                    objFieldsExtractor.RowCount = 0;
                    try
                    {
                        objFieldsExtractor.Run();
                    }
                    catch (ERPConnect.ERPException ex)
                    {
                        log.Error("ERP Exception caught while checking for particular field name in check table", ex);
                        MobjSapConnector.CloseConnection(false);
                        MobjSapConnector.OpenConnection();
                        string strErrorMessage = string.Empty;
                        if (ex.ABAPException.Trim().Length > 0)
                        {
                            strErrorMessage = ex.ABAPException.Trim();
                        }
                        else
                        {
                            strErrorMessage = ex.Message.Trim();
                        }
                        throw new SapExtractorException(FormattedMessage(strErrorMessage, string.Empty, pstrFieldName, MobjSapConnector.SystemName));
                    }
                    catch (Exception ex)
                    {
                        log.Error("Exception caught while retriving Field Values in NonFM", ex);
                        MobjSapConnector.CloseConnection(false);
                        MobjSapConnector.OpenConnection();
                        throw new SapExtractorException(FormattedMessage(ex.Message.ToString(), string.Empty, pstrFieldName, MobjSapConnector.SystemName));
                    }
                    // If the field has no DD03L row in the original table, nothing changes here:
                    // the check table is kept and read with the original field name.
                    if (objFieldsExtractor.Result.Rows.Count > 0)
                    {
                        string strDomName = objFieldsExtractor.Result.Rows[0][0].ToString();
                        objFieldsExtractor = new ERPConnect.Utils.ReadTable(MobjSapConnector.SapConnectionObj);
                        objFieldsExtractor.Delimiter = MstrSapResultSeprator;//or "\0"
                        objFieldsExtractor.AddField("FIELDNAME");
                        objFieldsExtractor.TableName = strFieldsDetailsTable;
                        objFieldsExtractor.WhereClause = "TABNAME = '" + EscapeQuotes(strChekcTableName) + "' AND DOMNAME = '" +
                                                         EscapeQuotes(strDomName) + "'";
                        objFieldsExtractor.RowCount = 0;
                        try
                        {
                            objFieldsExtractor.Run();
                        }
                        catch (ERPConnect.ERPException ex)
                        {
                            log.Error("ERP Exception caught while getting the fieldname in the checktable with the help of DomName", ex);
                            MobjSapConnector.CloseConnection(false);
                            MobjSapConnector.OpenConnection();
                            string strErrorMessage = string.Empty;
                            if (ex.ABAPException.Trim().Length > 0)
                            {
                                strErrorMessage = ex.ABAPException.Trim();
                            }
                            else
                            {
                                strErrorMessage = ex.Message.Trim();
                            }
                            throw new SapExtractorException(FormattedMessage(strErrorMessage, string.Empty, pstrFieldName, MobjSapConnector.SystemName));
                        }
                        catch (Exception ex)
                        {
                            log.Error("Exception caught while getting the fieldname in the checktable with the help of DomName", ex);
                            MobjSapConnector.CloseConnection(false);
                            MobjSapConnector.OpenConnection();
                            throw new SapExtractorException(FormattedMessage(ex.Message.ToString(), string.Empty, pstrFieldName, MobjSapConnector.SystemName));
                        }
                        if (objFieldsExtractor.Result.Rows.Count > 0)
                        {
                            strActualFieldName = objFieldsExtractor.Result.Rows[0][0].ToString();
                        }
                        else
                        {
                            // The check table has no field of that domain, so clearing its name
                            // makes the final read fall back to the original table and field.
                            strChekcTableName = string.Empty;
                        }
                    }

                }


            }
            // Example: field F of table T has check table C, and C has no F but does have G in F's
            // domain, so the values are read from C.G.
            if (!string.IsNullOrEmpty(strChekcTableName))
            {
                pstrTableName = strChekcTableName;
            }
            if (!string.IsNullOrEmpty(strActualFieldName))
            {
                pstrFieldName = strActualFieldName;
            }
            string strWhereClauseString = string.Empty;

            objFieldsExtractor = GetReadTableObj(MobjSapConnector.SapConnectionObj);
            objFieldsExtractor.AddField(pstrFieldName);
            // pintRecordCount limits the rows read, so fewer distinct values than that may remain
            // after duplicates are removed.
            objFieldsExtractor.RowCount = pintRecordCount;
            objFieldsExtractor.TableName = pstrTableName;
            // Numeric types skip the filter. Every other type, including one not listed here,
            // drops blank values with "FIELD NOT = ''".
            switch (pstrFieldType)
            {
                case "Int16":
                case "Int32":
                case "Byte":
                case "Decimal":
                case "Double":
                    break;
                default:
                    strWhereClauseString = pstrFieldName + " NOT = ''";
                    break;
            }
            objFieldsExtractor.WhereClause = strWhereClauseString;
            try
            {
                objFieldsExtractor.Run();
            }
            catch (ERPConnect.ERPException ex)
            {
                log.Error("ERP Exception caught while getting the filed values form the final table(either check table or the initial table)", ex);
                MobjSapConnector.CloseConnection(false);
                MobjSapConnector.OpenConnection();
                string strErrorMessage = string.Empty;
                if (ex.ABAPException.Trim().Length > 0)
                {
                    strErrorMessage = ex.ABAPException.Trim();
                }
                else
                {
                    strErrorMessage = ex.Message.Trim();
                }
                throw new SapExtractorException(FormattedMessage(strErrorMessage, string.Empty, pstrFieldName, MobjSapConnector.SystemName));
            }
            catch (Exception ex)
            {
                log.Error("Exception caught while getting the filed values form the final table(either check table or the initial table)", ex);
                MobjSapConnector.CloseConnection(false);
                MobjSapConnector.OpenConnection();
                throw new SapExtractorException(FormattedMessage(ex.Message.ToString(), string.Empty, pstrFieldName, MobjSapConnector.SystemName));
            }
            // When the read returns no rows, nothing is added and the result keeps only its two
            // columns.
            if (objFieldsExtractor.Result.Rows.Count > 0)
            {
                FillFieldValueResult(ref dtblFieldValuesTable, objFieldsExtractor.Result);
                GetDistinctFieldValues(ref dtblFieldValuesTable);
            }
            return dtblFieldValuesTable;
        }

        #region other functions
        /// <summary>
        /// Finds tables that could join the given ones. For each table in pastrTables it collects
        /// that table's index field names from pdtIndexFieldsInfo and looks up tables that carry
        /// those fields as key or index fields. Only the lists of the first two tables are
        /// intersected by table name, so pastrTables needs at least two entries. Table type, table
        /// description and field description are then filled in, and tables without a supported
        /// class are removed.
        /// </summary>
        public DataTable GetAutoJoinTables(DataTable pdtIndexFieldsInfo, string[] pastrTables)
        {
            string strLocal = AppDefaultsOptions.GetLocale(ApplicationOptions.Instance.ApplicationDefault.DefaultLaunguage);
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(strLocal);
            System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(strLocal);
            DataTable dtblFieldSearchResult = new DataTable();
            CreateFieldSearchResultsColumns(ref dtblFieldSearchResult);
            DataTable[] dtblIndexSearchResult = new DataTable[pastrTables.Length];

            for (int intTableCount = 0; intTableCount < pastrTables.Length; intTableCount++)
            {
                // These are the pdtIndexFieldsInfo rows for the current table, and column 1 of
                // each row is taken as the field name.
                DataRow[] objindexFields = pdtIndexFieldsInfo.Select(string.Format("TableName = '{0}'", pastrTables[intTableCount]));
                StringBuilder objindexFieldNameStringBuilder = new StringBuilder();
                foreach (DataRow row in objindexFields)
                {
                    objindexFieldNameStringBuilder.Append("'" + EscapeQuotes(row[1].ToString()) + "',");
                }

                // Drops the trailing comma, so fields A and B give "'A','B'", ready for an IN
                // list.
                if (objindexFieldNameStringBuilder.Length > 1)
                {
                    objindexFieldNameStringBuilder = objindexFieldNameStringBuilder.Remove(objindexFieldNameStringBuilder.Length - 1, 1);
                }

                dtblIndexSearchResult[intTableCount] = GetTablesWithGivenFieldsAsPrimaryAndIndex(objindexFieldNameStringBuilder.ToString());

                // StopDataExtraction is checked between remote steps. Returning here or below
                // gives a table with its columns and no rows, or only the rows built so far.
                if (StopDataExtraction)
                    return dtblFieldSearchResult;
            }

            // The inner join on TABNAME keeps tables that carry key or index fields of both
            // inputs. The field name is taken from the first list's match, and Distinct removes
            // repeated name pairs.
            var objFieldMatchResult = from x in dtblIndexSearchResult[0].AsEnumerable()
                                      join y in dtblIndexSearchResult[1].AsEnumerable() on x.Field<string>("TABNAME")
                                          equals y.Field<string>("TABNAME")
                                      select new { TABLENAME = x.Field<string>("TABNAME"), FIELDNAME = x.Field<string>("FIELDNAME") };

            objFieldMatchResult = objFieldMatchResult.Distinct();
            if (objFieldMatchResult.Count() > 0)
            {
                // Reorders the columns made by CreateFieldSearchResultsColumns so that, from
                // ordinal 1 on, they read table name, table description, field name, field
                // description.
                dtblFieldSearchResult.Columns[FieldSearchResultDT.TableName.ToString()].SetOrdinal(1);
                dtblFieldSearchResult.Columns[FieldSearchResultDT.TableDesc.ToString()].SetOrdinal(2);
                dtblFieldSearchResult.Columns[FieldSearchResultDT.FieldName.ToString()].SetOrdinal(3);
                dtblFieldSearchResult.Columns[FieldSearchResultDT.FieldDesc.ToString()].SetOrdinal(4);

                foreach (var e in objFieldMatchResult)
                {
                    DataRow row = dtblFieldSearchResult.NewRow();
                    row[FieldSearchResultDT.TableName.ToString()] = e.TABLENAME;
                    row[FieldSearchResultDT.FieldName.ToString()] = e.FIELDNAME;
                    dtblFieldSearchResult.Rows.Add(row);
                }

                if (StopDataExtraction)
                    return dtblFieldSearchResult;

                // Fills TableType and TableDesc on rows matched by table name; rows left with an
                // empty type are removed below.
                GetTableTypeAndDescription(ref dtblFieldSearchResult);

                if (StopDataExtraction)
                    return dtblFieldSearchResult;

                // Maps each field name to a description, using the distinct (FieldName, FieldDesc)
                // pairs of the input. A pair is skipped when its name or its description is
                // already present, so each name keeps its first description and a shared
                // description stays with one name. A field with no entry gets a null description.
                Hashtable objTableValns = new Hashtable();
                DataView dView = pdtIndexFieldsInfo.DefaultView;
                DataTable dtF = dView.ToTable(true, new string[] { FieldSearchResultDT.FieldName.ToString(), FieldSearchResultDT.FieldDesc.ToString() });

                foreach (DataRow dr in dtF.Rows)
                {
                    if (!objTableValns.ContainsKey(dr[FieldSearchResultDT.FieldName.ToString()]) && !objTableValns.ContainsValue(dr[FieldSearchResultDT.FieldDesc.ToString()]))
                    {
                        objTableValns.Add(dr[FieldSearchResultDT.FieldName.ToString()], dr[FieldSearchResultDT.FieldDesc.ToString()]);
                    }
                }

                // The index moves on only when a row is kept, because removing a row shifts the
                // next one into the current position.
                for (int intCounter = 0; intCounter < dtblFieldSearchResult.Rows.Count; )
                {
                    DataRow dr = dtblFieldSearchResult.Rows[intCounter];
                    if (!string.IsNullOrEmpty(dr[FieldSearchResultDT.TableType.ToString()].ToString()))
                    {
                        dr[FieldSearchResultDT.FieldDesc.ToString()] = objTableValns[dr[FieldSearchResultDT.FieldName.ToString()]];
                        intCounter++;
                    }
                    else
                        dtblFieldSearchResult.Rows.Remove(dr);
                }
            }
            return dtblFieldSearchResult;
        }

        /// <summary>
        /// Reports which read function the system offers, probing in order. YRFC_READ_TABLE comes
        /// first, BBP_RFC_READ_TABLE second and only on non-Unicode systems, and RFC_READ_TABLE is
        /// the default. A probe succeeds when RFC_GET_FUNCTION_INTERFACE returns without throwing;
        /// failures are only logged. GetReadTableObj probes in the same order.
        /// </summary>
        public ModuleName GetCallingModuleName()
        {
            ProxyNonFM ObjProxy = new ProxyNonFM(MobjSapConnector.SapConnectionObj, MintUnicodeFactor);
            try
            {
                ObjProxy.RFC_GET_FUNCTION_INTERFACE("YRFC_READ_TABLE", MobjSapConnector.Language, " ");
                return ModuleName.YRFC_READ_TABLE;
            }
            catch (Exception e)
            {
                log.Error("Exception caught while checking for YRFC_READ_TABLE for currency and assignment issue of RFC_READ_TABLE.", e);
            }
            if (!MobjSapConnector.SapConnectionObj.IsUnicode)
            {
                try
                {
                    ObjProxy.RFC_GET_FUNCTION_INTERFACE("BBP_RFC_READ_TABLE", MobjSapConnector.Language, " ");
                    return ModuleName.BBP_RFC_READ_TABLE;
                }
                catch (Exception ex)
                {
                    log.Error("Exception while checking and set BBP_RFC_READ_TABLE for currency and assignment issue of RFC_READ_TABLE.", ex);
                }
            }
            return ModuleName.RFC_READ_TABLE;
        }
        #endregion

        #region Private Helper Methods

        /// <summary>
        /// Doubles single quotes so a value can sit inside '...' in a WHERE clause. For example,
        /// A'B becomes A''B, and null becomes an empty string.
        /// </summary>
        private static string EscapeQuotes(string pstrValue)
        {
            if (pstrValue == null)
            {
                return string.Empty;
            }
            return pstrValue.Replace("'", "''");
        }

        /// <summary>
        /// Returns the table's DDTEXT in the login language, or in the connector's default language
        /// when the login language is blank. Returns an empty string when no text exists. Read
        /// failures cycle the connection and throw with the bare ABAP or library message.
        /// </summary>
        private string GetTableDescription(string pstrSapTableName)
        {
            string strTableDesc = string.Empty;
            pstrSapTableName = pstrSapTableName.ToUpper().Trim();
            if (pstrSapTableName.Length == 0)
            {
                throw new SapExtractorException(AthenaEngineResource.EXT_IDM_BlankTableName);
            }
            if (!MobjSapConnector.SapConnectionObj.Ping())
            {
                throw new SapExtractorException(AthenaEngineResource.EXT_IDM_NoConnToSap);
            }
            const string strtable002T = "DD02T";
            mintRowCount = 0;

            //Code Added to return Table Decription as DDTEXT field of Table Name with DDLANGUAGE = for current login Language .
            ERPConnect.Utils.ReadTable objTable002Table;
            objTable002Table = new ERPConnect.Utils.ReadTable(MobjSapConnector.SapConnectionObj);
            objTable002Table.Delimiter = MstrSapResultSeprator; //or "\0"
            string strDDLANGUAGE = MobjSapConnector.Language.Trim();
            if (strDDLANGUAGE.Length == 0)
            {
                //- - - -Assigning DDLANGUAGE as connection default language
                strDDLANGUAGE = MobjSapConnector.DefaultLanguage;
            }
            objTable002Table.AddField("DDTEXT");

            objTable002Table.WhereClause = "TABNAME = '" + EscapeQuotes(pstrSapTableName) + "' AND DDLANGUAGE ='" + strDDLANGUAGE + "'";
            objTable002Table.TableName = strtable002T;
            objTable002Table.RowCount = mintRowCount;

            try
            {
                objTable002Table.Run();
            }
            catch (ERPConnect.ERPException e)
            {
                log.Error("ERP Exception occured while retirving table description from DDTEXT", e);
                MobjSapConnector.CloseConnection(false);
                MobjSapConnector.OpenConnection();
                string strErrorMessage = string.Empty;
                if (e.ABAPException.Trim().Length > 0)
                {
                    strErrorMessage = e.ABAPException.Trim();
                }
                else
                {
                    strErrorMessage = e.Message.Trim();
                }
                throw new SapExtractorException(strErrorMessage);
            }
            catch (Exception ex)
            {
                log.Error("Exception occured while retirving table description from DDTEXT", ex);
                MobjSapConnector.CloseConnection(false);
                MobjSapConnector.OpenConnection();
                throw new SapExtractorException(ex.Message);
            }
            // When several rows come back, only the first DDTEXT is used.
            if (objTable002Table.Result.Rows.Count > 0)
            {
                strTableDesc = objTable002Table.Result.Rows[0]["DDTEXT"].ToString();
            }
            return strTableDesc;
        }

        /// <summary>
        /// Builds the "MetaData" table from three sources: the field list from
        /// RetrieveAllFieldsOfTable, index fields from DD17S without the client fields MANDT and
        /// MANDANT, and per-field key flags, types, sizes and check tables from DD03L. Key fields
        /// are sorted to the top. A table with no fields comes back empty and without columns.
        /// </summary>
        private DataTable GetTableFields(string pstrSapTableName)
        {
            pstrSapTableName = pstrSapTableName.ToUpper().Trim();
            if (pstrSapTableName.Length == 0)
            {
                throw new SapExtractorException(AthenaEngineResource.EXT_IDM_BlankTableName);
            }
            if (!MobjSapConnector.SapConnectionObj.Ping())
            {
                throw new SapExtractorException(AthenaEngineResource.EXT_IDM_NoConnToSap);
            }
            DataTable dtblTableFields = new DataTable("MetaData");
            mintRowCount = 0;

            ERPConnect.Utils.ReadTable prdFieldCollection = new ERPConnect.Utils.ReadTable(MobjSapConnector.SapConnectionObj);
            prdFieldCollection.Delimiter = MstrSapResultSeprator;
            prdFieldCollection.TableName = pstrSapTableName;
            ERPConnect.Utils.ReadTable objIndexFieldsList = new ERPConnect.Utils.ReadTable(MobjSapConnector.SapConnectionObj);
            objIndexFieldsList.Delimiter = MstrSapResultSeprator;
            objIndexFieldsList.TableName = "DD17S";
            objIndexFieldsList.AddField("FIELDNAME");
            objIndexFieldsList.WhereClause = "SQLTAB = '" + EscapeQuotes(pstrSapTableName) + "' AND FIELDNAME NOT = 'MANDT' AND FIELDNAME NOT = 'MANDANT'"; //MANDT fields are not to be displayed

            try
            {
                // Both reads must succeed before any row is built, and a failure in either goes to
                // the same handlers.
                prdFieldCollection.RetrieveAllFieldsOfTable();
                objIndexFieldsList.Run();
            }
            catch (ERPConnect.ERPException e)
            {
                log.Error("ERP Exception occured while retirving fields from DD17S", e);
                MobjSapConnector.CloseConnection(false);
                MobjSapConnector.OpenConnection();
                string strErrorMessage = string.Empty;
                if (e.ABAPException.Trim().Length > 0)
                {
                    strErrorMessage = e.ABAPException.Trim();
                }
                else
                {
                    strErrorMessage = e.Message.Trim();
                }
                throw new SapExtractorException(strErrorMessage);
            }
            catch (Exception ex)
            {
                log.Error("Exception occured while retirving fields from DD17S", ex);
                MobjSapConnector.CloseConnection(false);
                MobjSapConnector.OpenConnection();
                throw new SapExtractorException(ex.Message);
            }

            // Columns are created only when the table has fields.
            if (prdFieldCollection.Fields.Count > 0)
            {
                CreateMetaDataColumns(ref dtblTableFields);

                //only if there are fields present
                //get fields & key flags from DD03L
                try
                {
                    // GetFieldsKeyFlags runs inside this try, and so does GetCheckTableField, once
                    // per field and with no handler of its own, so a remote failure in either is
                    // caught here.
                    AddKeyFlagToFieldsTable(ref dtblTableFields, GetFieldsKeyFlags(pstrSapTableName), prdFieldCollection, objIndexFieldsList.Result);
                }
                catch (ERPConnect.ERPException e)
                {
                    log.Error("ERP Exception occured while making call to DD03L table to fetch the primary key flag info", e);
                    MobjSapConnector.CloseConnection(false);
                    MobjSapConnector.OpenConnection();
                    string strErrorMessage = string.Empty;
                    if (e.ABAPException.Trim().Length > 0)
                    {
                        strErrorMessage = e.ABAPException.Trim();
                    }
                    else
                    {
                        strErrorMessage = e.Message.Trim();
                    }
                    throw new SapExtractorException(strErrorMessage);
                }
                catch (Exception ex)
                {
                    log.Error("Exception occured while making call to DD03L table to fetch the primary key flag info", ex);
                    MobjSapConnector.CloseConnection(false);
                    MobjSapConnector.OpenConnection();
                    throw new SapExtractorException(ex.Message);
                }
                // A descending sort on the boolean PrimaryKey puts key fields before the rest, and
                // SortDataTable's result replaces the table built above.
                dtblTableFields = SortDataTable(dtblTableFields, MetaDataElementFields.PrimaryKey.ToString(), "DESC");
            }
            return dtblTableFields;
        }

        private DataTable GetFieldsKeyFlags(string pstrSapTableName)
        {
            //This method retrieves into a datatable the 
            //field name, key flag, field sap type, check table,
            //Domain name and size for each field
            pstrSapTableName = pstrSapTableName.Trim().ToUpper();
            if (pstrSapTableName.Length == 0)
            {
                throw new SapExtractorException(AthenaEngineResource.EXT_IDM_BlankTableName);
            }

            // Unlike most dictionary reads here, this one sets no RowCount and does not ping the
            // connection; GetTableFields pings before calling it.
            const string strFieldsDataTable = "DD03L";
            mintRowCount = 0;


            ERPConnect.Utils.ReadTable objPrimaryKeyExtracter = new ERPConnect.Utils.ReadTable(MobjSapConnector.SapConnectionObj);
            objPrimaryKeyExtracter.Delimiter = MstrSapResultSeprator;
            objPrimaryKeyExtracter.TableName = strFieldsDataTable;
            objPrimaryKeyExtracter.AddField("FIELDNAME");
            objPrimaryKeyExtracter.AddField("KEYFLAG");
            objPrimaryKeyExtracter.AddField("DATATYPE");
            objPrimaryKeyExtracter.AddField("CHECKTABLE");
            objPrimaryKeyExtracter.AddField("DOMNAME");
            objPrimaryKeyExtracter.AddField("LENG"); //giving the size of the field
            objPrimaryKeyExtracter.WhereClause = "TABNAME = '" + EscapeQuotes(pstrSapTableName) + "'";
            try
            {
                objPrimaryKeyExtracter.Run();
            }
            catch (ERPConnect.ERPException ex)
            {
                log.Error("ERP exception while checking for Table Name string.", ex);
                MobjSapConnector.CloseConnection(false);
                MobjSapConnector.OpenConnection();
                string strErrorMessage = string.Empty;
                if (ex.ABAPException.Trim().Length > 0)
                {
                    strErrorMessage = ex.ABAPException.Trim();
                }
                else
                {
                    strErrorMessage = ex.Message.Trim();
                }
                throw new SapExtractorException(strErrorMessage);
            }
            catch (Exception ex)
            {
                log.Error("Exception while checking for Table Name string.", ex);
                MobjSapConnector.CloseConnection(false);
                MobjSapConnector.OpenConnection();
                throw new SapExtractorException(ex.Message);

            }
            return objPrimaryKeyExtracter.Result;
        }

        /// <summary>
        /// Adds the info table's single row. The columns must already exist, which GetMetaData
        /// ensures by calling CreateTableInfoColumns first.
        /// </summary>
        private static void FillTableInfoDataTable(ref DataTable pdtblTableInfoTable, string pstrTableName, string pstrTableDesc, string pstrTableType)
        {
            DataRow dtblDataRowValue = pdtblTableInfoTable.NewRow();
            dtblDataRowValue[TableInfoFields.TableName.ToString()] = pstrTableName;
            dtblDataRowValue[TableInfoFields.TableDesc.ToString()] = pstrTableDesc;
            dtblDataRowValue[TableInfoFields.TableType.ToString()] = pstrTableType;
            pdtblTableInfoTable.Rows.Add(dtblDataRowValue);
        }

        /// <summary>
        /// Builds one metadata row per field in the ReadTable field collection, skipping names that
        /// start with a dot, and fills it from the matching DD03L row. A field with no DD03L row is
        /// still added but keeps default key, type, size and check-table values. No rows are added
        /// when the DD03L result is empty. A second pass then marks DD17S index fields.
        /// </summary>
        private void AddKeyFlagToFieldsTable(ref DataTable pdtFieldsTable, DataTable pdtFieldsKeyFlags, ERPConnect.Utils.ReadTable prdFieldCollection, DataTable pdtIndexFieldsList)
        {
            if (pdtFieldsKeyFlags.Rows.Count > 0)
            {
                for (int intFieldCounter = 0; intFieldCounter < prdFieldCollection.Fields.Count; intFieldCounter++)
                {
                    if (!prdFieldCollection.Fields[intFieldCounter].FieldName.StartsWith("."))
                    {
                        DataRow dataRowValue = pdtFieldsTable.NewRow();
                        dataRowValue[MetaDataElementFields.TableName.ToString()] = prdFieldCollection.TableName;
                        dataRowValue[MetaDataElementFields.FieldName.ToString()] = prdFieldCollection.Fields[intFieldCounter].FieldName;
                        dataRowValue[MetaDataElementFields.FieldDesc.ToString()] = prdFieldCollection.Fields[intFieldCounter].FieldText;

                        DataRow[] dtblFieldsValue = null;
                        // The filter has the form "FIELDNAME= 'F1'", and only the first matching
                        // DD03L row is used.
                        dtblFieldsValue = pdtFieldsKeyFlags.Select(FieldsKeyFlags.FieldName.ToString().ToUpper() + "= '" + prdFieldCollection.Fields[intFieldCounter].FieldName + "'");
                        string strCheckTableName = string.Empty;
                        if (dtblFieldsValue.Length > 0)
                        {
                            // KEYFLAG "X" marks a key field, and every key field also counts as an
                            // index field.
                            if (dtblFieldsValue[0][FieldsKeyFlags.KeyFlag.ToString()].ToString() == "X")
                            {
                                // A DataRow column lookup by name falls back to a case-insensitive
                                // match, so the upper-cased name still finds the PrimaryKey
                                // column.
                                dataRowValue[MetaDataElementFields.PrimaryKey.ToString().ToUpper()] = true;
                                dataRowValue[MetaDataElementFields.IsIndexField.ToString()] = true;
                            }
                            else
                            {
                                dataRowValue[MetaDataElementFields.PrimaryKey.ToString()] = false;
                                dataRowValue[MetaDataElementFields.IsIndexField.ToString()] = false;
                            }
                            dataRowValue[MetaDataElementFields.FieldSapType.ToString()] = dtblFieldsValue[0][FieldsKeyFlags.DataType.ToString().ToUpper()].ToString();
                            // FieldType is derived from the dictionary DATATYPE by the base-class
                            // DataTypeConversion, and FieldSize is the raw LENG text.
                            dataRowValue[MetaDataElementFields.FieldType.ToString()] = DataTypeConversion(dataRowValue[MetaDataElementFields.FieldSapType.ToString()].ToString());
                            dataRowValue[MetaDataElementFields.FieldSize.ToString()] = dtblFieldsValue[0]["LENG"].ToString();
                            strCheckTableName = dtblFieldsValue[0][FieldsKeyFlags.CheckTable.ToString().ToUpper()].ToString().Trim();

                            // There are three cases. A real check table gets its matching field
                            // from GetCheckTableField; "*" is kept as the check table with no
                            // field; a blank value leaves both columns empty.
                            if (strCheckTableName.Length > 0 && strCheckTableName != "*")
                            {
                                dataRowValue[MetaDataElementFields.CheckTable.ToString()] = strCheckTableName;
                                dataRowValue[MetaDataElementFields.CheckTableField.ToString()] =
                                 GetCheckTableField(strCheckTableName,
                                             dtblFieldsValue[0][FieldsKeyFlags.DomName.ToString().ToUpper()].
                                                 ToString().Trim());
                            }
                            else if (strCheckTableName.Equals("*"))
                            {
                                dataRowValue[MetaDataElementFields.CheckTable.ToString()] = strCheckTableName;
                                dataRowValue[MetaDataElementFields.CheckTableField.ToString()] = string.Empty;
                            }
                            else
                            {
                                dataRowValue[MetaDataElementFields.CheckTable.ToString()] = string.Empty;
                                dataRowValue[MetaDataElementFields.CheckTableField.ToString()] = string.Empty;
                            }
                        }
                        pdtFieldsTable.Rows.Add(dataRowValue);
                    }
                }
            }
            // DD17S can list non-key index fields, and every metadata row with a matching name is
            // flagged. MANDT and MANDANT never appear here because the DD17S read excluded them.
            if (pdtIndexFieldsList != null && pdtIndexFieldsList.Rows.Count > 0)
            {
                string strRowFilterExpression;
                foreach (DataRow drFieldRow in pdtIndexFieldsList.Rows)
                {
                    strRowFilterExpression = MetaDataElementFields.FieldName.ToString() + " = '" + drFieldRow["FIELDNAME"].ToString() + "'";
                    DataRow[] drFoundDataRowsOfCurrentIndexField = pdtFieldsTable.Select(strRowFilterExpression);
                    if (drFoundDataRowsOfCurrentIndexField != null && drFoundDataRowsOfCurrentIndexField.Length > 0)
                    {
                        foreach (DataRow drFoundDataRowOfCurrentIndexField in drFoundDataRowsOfCurrentIndexField)
                        {
                            drFoundDataRowOfCurrentIndexField[MetaDataElementFields.IsIndexField.ToString()] = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Picks the check-table field in the given domain: the first one flagged as a key if there
        /// is one, otherwise the first row returned. Returns an empty string when no field shares
        /// the domain. Remote errors are not caught here and reach the caller's handler.
        /// </summary>
        private string GetCheckTableField(string pstrCheckTable, string pstrDomName)
        {
            ERPConnect.Utils.ReadTable objFieldsExtractor = new ERPConnect.Utils.ReadTable(MobjSapConnector.SapConnectionObj);
            objFieldsExtractor.Delimiter = MstrSapResultSeprator;
            objFieldsExtractor.AddField("FIELDNAME");
            objFieldsExtractor.AddField("KEYFLAG");
            objFieldsExtractor.TableName = "DD03L";
            objFieldsExtractor.WhereClause = "TABNAME = '" + EscapeQuotes(pstrCheckTable) + "' And DOMNAME = '" + EscapeQuotes(pstrDomName) + "'";
            objFieldsExtractor.Run();
            if (objFieldsExtractor.Result.Rows.Count > 0)
            {
                DataRow[] primaryKeyFieldRow = objFieldsExtractor.Result.Select(FieldsKeyFlags.KeyFlag.ToString() + " = 'X'");
                if (primaryKeyFieldRow.Length > 0)
                {
                    return primaryKeyFieldRow[0]["FIELDNAME"].ToString();
                }
                return objFieldsExtractor.Result.Rows[0]["FIELDNAME"].ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// Extracts field names from the text between the first "Select" and the first " from ",
        /// matched without regard to case. Returns null when either marker is missing. Example:
        /// "SELECT T~A T~B FROM T" gives ["A", "B"].
        /// </summary>
        protected internal string[] GetFieldList(string pstrQuery)
        {
            int intSelectStartPosition = 0;
            int intFromStartPosition = 0;
            string strFieldListString = string.Empty;
            string[] arrFieldList = null;//The fields list string will be split
            //To Identify the list of fields
            int intCounter = 0;

            if (pstrQuery.Length != NegativeOne)
            {
                intSelectStartPosition = pstrQuery.IndexOf("Select", 0, StringComparison.CurrentCultureIgnoreCase);
                intFromStartPosition = pstrQuery.IndexOf(" from ", 0, StringComparison.CurrentCultureIgnoreCase);
                if (intSelectStartPosition != NegativeOne && intFromStartPosition != NegativeOne)
                {
                    intSelectStartPosition = intSelectStartPosition + "Select".Length;
                    strFieldListString = pstrQuery.Substring(intSelectStartPosition, intFromStartPosition - intSelectStartPosition);
                    strFieldListString = strFieldListString.Trim();
                    // Fields are split on single spaces, and each token keeps only what follows
                    // its first '~'. A token without '~' stays whole, because IndexOf returns -1
                    // and Substring(0) copies everything.
                    arrFieldList = strFieldListString.Split(' ');
                    for (intCounter = 0; intCounter < arrFieldList.Length; intCounter++)
                    {
                        int intIndexDotPosition = arrFieldList[intCounter].IndexOf('~');
                        arrFieldList[intCounter] = arrFieldList[intCounter].Substring(intIndexDotPosition + 1);
                    }
                }
            }
            return arrFieldList;
        }

        /// <summary>
        /// Returns the trimmed text between " from " and " where ", or up to the end when there is
        /// no WHERE. Returns an empty string when " from " is absent. Example: "SELECT T~A FROM T
        /// WHERE A = 1" gives "T".
        /// </summary>
        protected string GetTableName(string pstrQuery)
        {
            int intFromStartPosition = 0;
            int intWhereStartPosition = 0;
            string strTableName = string.Empty;

            if (pstrQuery.Length != NegativeOne)
            {
                intFromStartPosition = pstrQuery.IndexOf(" from ", 0, StringComparison.OrdinalIgnoreCase);
                intWhereStartPosition = pstrQuery.IndexOf(" where ", 0, StringComparison.OrdinalIgnoreCase);
            }
            if (intWhereStartPosition == NegativeOne)
            {
                intWhereStartPosition = pstrQuery.Length;
            }
            if (intFromStartPosition != NegativeOne && intWhereStartPosition != NegativeOne)
            {
                intFromStartPosition = intFromStartPosition + " from ".Length;
                strTableName = pstrQuery.Substring(intFromStartPosition, intWhereStartPosition - intFromStartPosition);
                strTableName = strTableName.Trim();
            }
            return strTableName;
        }

        /// <summary>
        /// Returns the trimmed text after the first " Where " in any case, with spaces added inside
        /// parentheses except those that follow " IN ". Returns an empty string when there is no
        /// WHERE.
        /// </summary>
        protected string GetWhereClauseString(string pstrQuery)
        {
            int intWhereStartPosition = 0;
            int allLengthPosition = 0;
            string strWhereClauseString = string.Empty;
            if (pstrQuery.Length != NegativeOne)
            {
                intWhereStartPosition = pstrQuery.IndexOf(" Where ", 0, StringComparison.OrdinalIgnoreCase);
                allLengthPosition = pstrQuery.Length;
                if (intWhereStartPosition != NegativeOne && allLengthPosition != NegativeOne)
                {
                    intWhereStartPosition = intWhereStartPosition + " Where ".Length;
                    strWhereClauseString = pstrQuery.Substring(intWhereStartPosition, allLengthPosition - intWhereStartPosition);
                    strWhereClauseString = strWhereClauseString.Trim();
                    // Pads every parenthesis, so "(A = 1)" becomes "( A = 1 )".
                    strWhereClauseString = strWhereClauseString.Replace("(", "( ");
                    strWhereClauseString = strWhereClauseString.Replace(")", " )");

                    int Pos = 0;
                    int TotalStringLength = strWhereClauseString.Length;
                    const string subString1 = " IN ";
                    // After each upper-case " IN ", the padding of the next parenthesis pair is
                    // undone. "F IN ('1','2')" becomes "F IN ( '1','2' )" above and goes back to
                    // "F IN ('1','2')". The second Remove uses iRightPos - 2 because the first
                    // removal moved the closing parenthesis one place left.
                    while (Pos != NegativeOne && Pos < TotalStringLength)
                    {
                        // Searching from Pos + 1 steps past the previous match, and the loop ends
                        // once IndexOf returns -1.
                        Pos = strWhereClauseString.IndexOf(subString1, Pos + 1);
                        if (Pos > -1)
                        {
                            int iLeftPos = strWhereClauseString.IndexOf("(", Pos);
                            int iRightPos = strWhereClauseString.IndexOf(")", Pos);
                            if (iLeftPos > -1 && iRightPos > -1 && iLeftPos < iRightPos)
                            {
                                strWhereClauseString = strWhereClauseString.Remove(iLeftPos + 1, 1);
                                strWhereClauseString = strWhereClauseString.Remove(iRightPos - 2, 1);
                            }
                        }
                    }

                }
            }
            return strWhereClauseString;
        }

        /// <summary>
        /// Splits the requested fields into groups whose widths, plus one delimiter per field,
        /// total at most 512, so each group fits one read. Throws when any single field is wider
        /// than 512. Returns string[] groups in the original field order.
        /// </summary>
        protected ArrayList GetFieldsArrayList(string pstrSapTableName, string[] pastrFieldsToExtract)
        {
            ArrayList objFieldsLimitedArrayList = new ArrayList();
            ArrayList objFieldsBreakPointIndexList = new ArrayList();
            const int cintMaxSapTableRecordSize = 512;

            // Rows of the size table follow pastrFieldsToExtract in order, and their indices slice
            // pastrFieldsToExtract below, so the two are expected to match one to one.
            DataTable dtblFieldsSizeTable = GetFieldsSizeTable(pstrSapTableName, pastrFieldsToExtract);

            // Offending field names are joined with ", ", and the trailing separator is removed
            // before the message is built.
            DataRow[] fieldsWithLargeSize = dtblFieldsSizeTable.Select("LENG > 512");

            if (fieldsWithLargeSize.Length > 0)
            {
                StringBuilder messageBuilder = new StringBuilder();
                foreach (DataRow currentRow in fieldsWithLargeSize)
                {
                    messageBuilder.Append(currentRow["FIELDNAME"].ToString() + ", ");

                }
                messageBuilder = messageBuilder.Remove(messageBuilder.Length - 2, 2);
                throw new SapExtractorException(string.Format(AthenaEngineResource.EXT_IDM_FieldGT512, messageBuilder.ToString()));
            }
            else
            {
                if (dtblFieldsSizeTable.Rows.Count > 0)
                {
                    int intTotalFieldsSize = 0;
                    int intDelimiterSize = MstrSapResultSeprator.Length;

                    // Example with widths 200, 300 and 100. The totals reach 201, then 502. Adding
                    // 100 gives 603, which is over 512, so a break is recorded after index 1 and
                    // the counter steps back. Index 2 then starts a new group at 101. Breaks [1,
                    // 2] give the groups {0, 1} and {2}.
                    for (int intCounter = 0; intCounter < dtblFieldsSizeTable.Rows.Count; intCounter++)
                    {
                        int intFieldSize = Convert.ToInt32(dtblFieldsSizeTable.Rows[intCounter]["LENG"].ToString());

                        intTotalFieldsSize = intTotalFieldsSize + intFieldSize;
                        // A field exactly 512 wide fills a group alone, with no delimiter counted,
                        // and a break after it is recorded only when more fields follow. A
                        // 512-wide field that follows others first overflows, is retried from a
                        // total of 0, and then lands here.
                        if (intTotalFieldsSize == cintMaxSapTableRecordSize && intFieldSize == cintMaxSapTableRecordSize)
                        {
                            if (intCounter < dtblFieldsSizeTable.Rows.Count - 1)
                            {
                                objFieldsBreakPointIndexList.Add(intCounter);
                                intTotalFieldsSize = 0;
                            }

                        }
                        else
                        {
                            //add delimiter size also
                            intTotalFieldsSize = intTotalFieldsSize + intDelimiterSize;

                            // An overflow closes the group at the previous field. Decrementing the
                            // counter makes the loop's increment look at this field again,
                            // starting from an empty total.
                            if (intTotalFieldsSize > cintMaxSapTableRecordSize)
                            {
                                objFieldsBreakPointIndexList.Add(intCounter - 1);
                                intCounter--;
                                intTotalFieldsSize = 0;
                            }
                        }
                    }
                    // The last field always closes the final group.
                    objFieldsBreakPointIndexList.Add(pastrFieldsToExtract.Length - 1);

                    int intStartIndex = 0, intEndIndex = 0;
                    for (int intFieldsBreakPointIndexListCounter = 0;
                         intFieldsBreakPointIndexListCounter < objFieldsBreakPointIndexList.Count;
                         intFieldsBreakPointIndexListCounter++)
                    {
                        // Each group runs from the field after the previous break up to and
                        // including the current break.
                        if (intFieldsBreakPointIndexListCounter > 0)
                        {
                            intStartIndex = Convert.ToInt32(objFieldsBreakPointIndexList[intFieldsBreakPointIndexListCounter - 1]) + 1;
                        }
                        intEndIndex = Convert.ToInt32(objFieldsBreakPointIndexList[intFieldsBreakPointIndexListCounter]);

                        string[] arrTempFieldsArray = new string[intEndIndex - intStartIndex + 1];

                        int intTempFieldsArrayCounter;
                        for (intTempFieldsArrayCounter = intStartIndex; intTempFieldsArrayCounter <= intEndIndex; intTempFieldsArrayCounter++)
                        {
                            arrTempFieldsArray[intTempFieldsArrayCounter - intStartIndex] = pastrFieldsToExtract[intTempFieldsArrayCounter];
                        }
                        objFieldsLimitedArrayList.Add(arrTempFieldsArray);
                    }
                }
            }
            return objFieldsLimitedArrayList;
        }

        /// <summary>
        /// Reads FIELDNAME and LENG for every field of the table from DD03L, then keeps the first
        /// row for each requested name, in request order. Names not found are left out. The
        /// returned table has the read's columns even when it has no rows.
        /// </summary>
        private DataTable GetFieldsSizeTable(string pstrSapTableName, string[] pastrFieldsToExtract)
        {
            const string strTable = "DD03L";
            mintRowCount = 0;

            ERPConnect.Utils.ReadTable ordtRfcRead = new ERPConnect.Utils.ReadTable(MobjSapConnector.SapConnectionObj);
            ordtRfcRead.Delimiter = MstrSapResultSeprator;
            ordtRfcRead.TableName = strTable;
            ordtRfcRead.AddField("FIELDNAME");
            ordtRfcRead.AddField("LENG");
            ordtRfcRead.WhereClause = "TABNAME = '" + EscapeQuotes(pstrSapTableName) + "'";

            try
            {
                ordtRfcRead.Run();
            }
            catch (ERPConnect.ERPException e)
            {
                log.Error("ERP error occured while  extracting all the fields list of the specified table and their sizes", e);
                MobjSapConnector.CloseConnection(false);
                MobjSapConnector.OpenConnection();
                string strErrorMessage = string.Empty;
                if (e.ABAPException.Trim().Length > 0)
                {
                    strErrorMessage = e.ABAPException.Trim();
                }
                else
                {
                    strErrorMessage = e.Message.Trim();
                }
                throw new SapExtractorException(strErrorMessage);
            }
            catch (Exception ex)
            {
                log.Error("Error occured while  extracting all the fields list of the specified table and their sizes", ex);
                MobjSapConnector.CloseConnection(false);
                MobjSapConnector.OpenConnection();
                throw new SapExtractorException(ex.Message);
            }

            DataTable dtblFieldSizeFinalTable = new DataTable();
            dtblFieldSizeFinalTable = ordtRfcRead.Result.Clone();
            if (ordtRfcRead.Result.Rows.Count > 0)
            {

                foreach (string pstrCurrentFieldItem in pastrFieldsToExtract)
                {
                    DataRow[] drFieldSizeRow = ordtRfcRead.Result.Select("FIELDNAME = '" + pstrCurrentFieldItem + "'");
                    if (drFieldSizeRow.Length > 0)
                    {
                        dtblFieldSizeFinalTable.ImportRow(drFieldSizeRow[0]);
                    }
                }
            }
            return dtblFieldSizeFinalTable;
        }

        /// <summary>
        /// Appends each column of pdataTable to pdtblTempResultTable and copies values by row
        /// position. Row n of both tables must describe the same record, and the first table needs
        /// at least as many rows. New columns are added without a type.
        /// </summary>
        protected void AddResultNewResultColumns(DataTable pdtblTempResultTable, DataTable pdataTable)
        {
            if (pdtblTempResultTable.Columns.Count == 0)
            {
                pdtblTempResultTable = pdataTable;
                return;
            }
            foreach (DataColumn objDataColumn in pdataTable.Columns)
            {
                pdtblTempResultTable.Columns.Add(objDataColumn.ColumnName);
                for (int Counter = 0; Counter < pdataTable.Rows.Count; Counter++)
                {
                    pdtblTempResultTable.Rows[Counter][objDataColumn.ColumnName] = pdataTable.Rows[Counter][objDataColumn.ColumnName];
                }
            }
        }

        /// <summary>
        /// GetCriteriaTableSearch:Extracting Criteria of Search Expression
        /// </summary>
        /// <param name="astrTableNameExpression">array of Table Name Expression</param>
        /// <param name="astrTableDescExpression">array of Table Desc Expression</param>
        /// <param name="searchType">Type of search(TableName,TableDesc or Both)</param>
        /// <returns>returns string containing criteria of search </returns>
        private string GetCriteriaTableSearch(string[] astrTableNameExpression, string[] astrTableDescExpression, SearchTable searchType)
        {
            string strCriteria = string.Empty;
            string strTableNameCriteria = string.Empty;
            string strTableDescCriteria = string.Empty;
            if (astrTableNameExpression != null)
            {
                // Only the first name expression is read; for example, "LIKE 'Z%'" gives "TABNAME
                // LIKE 'Z%'".
                strTableNameCriteria = "TABNAME " + astrTableNameExpression[0];
            }
            if (astrTableDescExpression != null)
            {
                foreach (string str in astrTableDescExpression)
                {
                    strTableDescCriteria = strTableDescCriteria + "DDTEXT " + str + " OR ";
                }
                // Cuts off the trailing " OR ". For ["LIKE '%A%'", "LIKE '%B%'"], "DDTEXT LIKE
                // '%A%' OR DDTEXT LIKE '%B%' OR " becomes "DDTEXT LIKE '%A%' OR DDTEXT LIKE
                // '%B%'". The array needs at least one element so that LastIndexOf finds an "OR".
                strTableDescCriteria = strTableDescCriteria.Substring(0, strTableDescCriteria.LastIndexOf("OR") - 1);
            }
            // For Both, each criterion is bracketed and the two are joined with AND, so a table
            // must match a name pattern and a description pattern.
            switch (searchType)
            {
                case SearchTable.TableName:
                    strCriteria = strTableNameCriteria;
                    break;
                case SearchTable.TableDesc:
                    strCriteria = strTableDescCriteria;
                    break;
                case SearchTable.Both:
                    strCriteria = "( " + strTableNameCriteria + " ) AND ( " + strTableDescCriteria + " )";
                    break;
            }
            //Get Current Login Language
            string strDDLANGUAGE = MobjSapConnector.Language.Trim();
            if (strDDLANGUAGE.Length == 0)
            {
                //- - - -Assigning DDLANGUAGE as connection default language
                strDDLANGUAGE = MobjSapConnector.DefaultLanguage;
            }
            // Every search is limited to one language, for example "TABNAME LIKE 'Z%' AND (
            // DDLANGUAGE = 'E' )".
            strCriteria = strCriteria + " AND ( DDLANGUAGE = '" + strDDLANGUAGE + "' )";
            return strCriteria;
        }

        /// <summary>
        /// GetCriteriaFieldSearch:Extracting Criteria of Search Expression
        /// </summary>
        /// <param name="astrFieldNameExpression">array of Field Name Expression</param>
        /// <param name="astrFieldDescExpression">array of Field Desc Expression</param>
        /// <param name="searchType">Type of search(FieldName,FieldDesc or Both)</param>
        /// <returns>returns string containing criteria of search </returns>
        private string GetCriteriaFieldSearch(string[] astrFieldNameExpression, string[] astrFieldDescExpression, SearchField searchType)
        {
            string strCriteria = string.Empty;
            string strFieldNameCriteria = string.Empty;
            string strFieldDescCriteria = string.Empty;
            if (astrFieldNameExpression != null)
            {
                strFieldNameCriteria = "FIELDNAME " + astrFieldNameExpression[0];
            }
            if (astrFieldDescExpression != null)
            {
                foreach (string str in astrFieldDescExpression)
                {
                    strFieldDescCriteria = strFieldDescCriteria + "FIELDTEXT " + str + " OR ";
                }
                // Same trimming as in the table search, here over FIELDTEXT expressions.
                strFieldDescCriteria = strFieldDescCriteria.Substring(0, strFieldDescCriteria.LastIndexOf("OR") - 1);
            }
            switch (searchType)
            {
                case SearchField.FieldName:
                    strCriteria = strFieldNameCriteria;
                    break;
                case SearchField.FieldDesc:
                    strCriteria = strFieldDescCriteria;
                    break;
                case SearchField.Both:
                    strCriteria = "( " + strFieldNameCriteria + " ) AND ( " + strFieldDescCriteria + " )";
                    break;
            }
            //Get Current Login Language
            string strDDLANGUAGE = MobjSapConnector.Language.Trim();
            if (strDDLANGUAGE.Length == 0)
            {
                //- - - -Assigning DDLANGUAGE as connection default language
                strDDLANGUAGE = MobjSapConnector.DefaultLanguage;
            }
            // The language filter applies to the DDFTX rows too, so a field with no text in that
            // language is not found.
            strCriteria = strCriteria + " AND ( DDLANGUAGE = '" + strDDLANGUAGE + "' )";
            return strCriteria;

        }

        /// <summary>
        /// Builds the table search result from the DD02L class rows (pdtReturnTableType) and the
        /// description rows (pdtReturnTable). Selection starts as false on every row.
        /// </summary>
        private static void FillTableSearchDT(DataTable pdtReturnTableType, DataTable pdtReturnTable, ref DataTable pdtblSearchResult, bool pblnIsOnlyTableNameSearch)
        {
            CreateTableSearchResultColumns(ref pdtblSearchResult);
            for (int intCounter = 0; intCounter < pdtReturnTableType.Rows.Count; intCounter++)
            {
                string strTableName = pdtReturnTableType.Rows[intCounter]["TABNAME"].ToString();
                string strTableType = pdtReturnTableType.Rows[intCounter]["TABCLASS"].ToString();
                // Description and combined searches list a table only when it has a description
                // row. A name-only search lists every class row and uses an empty description when
                // none is found.
                if (!pblnIsOnlyTableNameSearch)
                {
                    DataRow[] drFound = pdtReturnTable.Select("TABNAME = '" + strTableName + "'");
                    if (drFound.Length != 0)
                    {
                        DataRow dtblDataRow = pdtblSearchResult.NewRow();
                        dtblDataRow[TableSearchResultDT.Selection.ToString()] = false; ;
                        dtblDataRow[TableSearchResultDT.TableName.ToString()] = strTableName;
                        dtblDataRow[TableSearchResultDT.TableType.ToString()] = strTableType;
                        dtblDataRow[TableSearchResultDT.TableDesc.ToString()] = drFound[0]["DDTEXT"];
                        pdtblSearchResult.Rows.Add(dtblDataRow);
                    }
                }
                else
                {
                    DataRow dtblDataRowValue = pdtblSearchResult.NewRow();
                    dtblDataRowValue[TableSearchResultDT.Selection.ToString()] = false; ;
                    dtblDataRowValue[TableSearchResultDT.TableName.ToString()] = strTableName;
                    dtblDataRowValue[TableSearchResultDT.TableType.ToString()] = strTableType;
                    DataRow[] drFound = pdtReturnTable.Select("TABNAME = '" + strTableName + "'");
                    if (drFound.Length != 0)
                    {
                        dtblDataRowValue[TableSearchResultDT.TableDesc.ToString()] = drFound[0]["DDTEXT"];
                    }
                    else
                    {
                        dtblDataRowValue[TableSearchResultDT.TableDesc.ToString()] = string.Empty;
                    }
                    pdtblSearchResult.Rows.Add(dtblDataRowValue);
                }
            }
        }

        /// <summary>
        /// Turns DDFTX rows into the field search result. Each distinct table name gets its type
        /// and description from GetTableTypeAndDescription. Each field row is then joined to its
        /// table and kept only when that table got a supported type.
        /// </summary>
        private void FillFieldSearchDT(DataTable pobjReturnTable, ref DataTable pdtblSearchResult)
        {
            CreateFieldSearchResultsColumns(ref pdtblSearchResult);

            DataTable dtblDistinctTablesByFields = new DataTable("DistinctTables");
            StringBuilder objDistinctTableNames = new StringBuilder();

            dtblDistinctTablesByFields = pobjReturnTable.DefaultView.ToTable(true, "TABNAME");
            dtblDistinctTablesByFields.Columns.Add(FieldSearchResultDT.TableType.ToString(), typeof(string));
            dtblDistinctTablesByFields.Columns.Add(FieldSearchResultDT.TableDesc.ToString(), typeof(string));
            // Renaming TABNAME to the enum's TableName column lets GetTableTypeAndDescription find
            // and update rows under that name.
            dtblDistinctTablesByFields.Columns["TABNAME"].ColumnName = FieldSearchResultDT.TableName.ToString();

            GetTableTypeAndDescription(ref dtblDistinctTablesByFields);

            var objSapResult = from fieldTable in pobjReturnTable.AsEnumerable()
                               join typeTable in dtblDistinctTablesByFields.AsEnumerable() on fieldTable.Field<string>("TABNAME") equals typeTable.Field<string>(FieldSearchResultDT.TableName.ToString())
                               select new { fieldTable, typeTable };

            var objFinalResult = from e in objSapResult
                                 where !string.IsNullOrEmpty(e.typeTable.Field<string>(FieldSearchResultDT.TableType.ToString()))
                                 select new
                                 {
                                     FIELDNAME = e.fieldTable.Field<string>("FIELDNAME"),
                                     FIELDTEXT = e.fieldTable.Field<string>("FIELDTEXT"),
                                     TABLENAME = e.fieldTable.Field<string>("TABNAME"),
                                     TABLETYPE = e.typeTable.Field<string>(FieldSearchResultDT.TableType.ToString()),
                                     TABLEDESC = e.typeTable.Field<string>(FieldSearchResultDT.TableDesc.ToString())
                                 };

            foreach (var e in objFinalResult)
            {
                DataRow dataRowValue = pdtblSearchResult.NewRow();
                dataRowValue[FieldSearchResultDT.Selection.ToString()] = false;
                dataRowValue[FieldSearchResultDT.TableName.ToString()] = e.TABLENAME;
                dataRowValue[FieldSearchResultDT.TableType.ToString()] = e.TABLETYPE;
                dataRowValue[FieldSearchResultDT.FieldName.ToString()] = e.FIELDNAME;
                dataRowValue[FieldSearchResultDT.FieldDesc.ToString()] = e.FIELDTEXT;
                dataRowValue[FieldSearchResultDT.TableDesc.ToString()] = e.TABLEDESC;

                pdtblSearchResult.Rows.Add(dataRowValue);
            }
        }

        /// <summary>
        /// Copies the first column of every returned row, trimmed, as an unselected value, in the
        /// order the read returned them.
        /// </summary>
        private static void FillFieldValueResult(ref DataTable pdtFieldValues, DataTable pobjReturnTable)
        {
            if (pobjReturnTable.Rows.Count > 0)
            {
                //It is possible that the results can be less than 30 also
                for (int intCounter = 0; intCounter < pobjReturnTable.Rows.Count; intCounter++)
                {
                    DataRow dataRowValue = pdtFieldValues.NewRow();
                    dataRowValue[FieldValues.Selection.ToString()] = false;
                    dataRowValue[FieldValues.FieldValue.ToString()] = pobjReturnTable.Rows[intCounter][0].ToString().Trim();
                    pdtFieldValues.Rows.Add(dataRowValue);
                }
            }
        }

        /// <summary>
        /// Rebuilds the value table, keeping the first occurrence of each value, so A, B, A gives
        /// A, B. The new table replaces the caller's through ref.
        /// </summary>
        private static void GetDistinctFieldValues(ref DataTable pdtblFieldValues)
        {
            DataTable dtblTempFieldValue = pdtblFieldValues.Clone();
            dtblTempFieldValue.Clear();
            foreach (DataRow dr in pdtblFieldValues.Rows)
            {
                string strFieldValue = dr[FieldValues.FieldValue.ToString()].ToString();
                // Quotes are doubled only for the Select filter, so a value containing ' still
                // matches the rows already kept.
                strFieldValue = strFieldValue.Replace("'", "''");
                DataRow[] drFound = dtblTempFieldValue.Select(
                    FieldValues.FieldValue.ToString() + "='" + strFieldValue + "'");
                if (drFound.Length == 0)
                {
                    DataRow objNewRow = dtblTempFieldValue.NewRow();
                    objNewRow[FieldValues.Selection.ToString()] = false;
                    objNewRow[FieldValues.FieldValue.ToString()] = dr[FieldValues.FieldValue.ToString()].ToString().Trim();
                    dtblTempFieldValue.Rows.Add(objNewRow);
                }
            }
            pdtblFieldValues.Clear();
            pdtblFieldValues = null;
            pdtblFieldValues = dtblTempFieldValue;
        }

        /// <summary>
        /// Reads TABCLASS and VIEWCLASS for the name from DD02L and classifies it. Returns 0 and
        /// the class when it is supported, -1 when the table exists with another class, and -2 when
        /// DD02L has no row.
        /// </summary>
        private int IsTableTypeSupported(string pstrSapTableName, out string pstrTableType)
        {
            string strTableClass = string.Empty;
            string strViewClass = string.Empty;
            pstrSapTableName = pstrSapTableName.Trim().ToUpper();
            const string strtable001L = "DD02L";
            mintRowCount = 0;

            ERPConnect.Utils.ReadTable ordtRfcRead = new ERPConnect.Utils.ReadTable(MobjSapConnector.SapConnectionObj);
            ordtRfcRead.Delimiter = MstrSapResultSeprator; //or "\0"
            ordtRfcRead.AddField("TABCLASS");
            ordtRfcRead.AddField("VIEWCLASS");
            ordtRfcRead.WhereClause = " TABNAME = '" + EscapeQuotes(pstrSapTableName) + "'";
            ordtRfcRead.TableName = strtable001L;
            ordtRfcRead.RowCount = mintRowCount;

            try
            {
                ordtRfcRead.Run();
            }
            catch (ERPConnect.ERPException e)
            {
                log.Error("ERP Exception occured while looking for table type from this DD02L", e);
                MobjSapConnector.CloseConnection(false);
                MobjSapConnector.OpenConnection();
                string strErrorMessage = string.Empty;
                if (e.ABAPException.Trim().Length > 0)
                {
                    strErrorMessage = e.ABAPException.Trim();
                }
                else
                {
                    strErrorMessage = e.Message.Trim();
                }

                throw new SapExtractorException(FormattedMessage(strErrorMessage, pstrSapTableName, string.Empty, MobjSapConnector.SystemName));
            }
            catch (Exception ex)
            {
                log.Error("Exception occured while looking for table type from this DD02L", ex);
                MobjSapConnector.CloseConnection(false);
                MobjSapConnector.OpenConnection();
                throw new SapExtractorException(FormattedMessage(ex.Message.ToString(), pstrSapTableName, string.Empty, MobjSapConnector.SystemName));
            }
            // Only the first DD02L row is looked at.
            if (ordtRfcRead.Result.Rows.Count > 0)
            {
                strTableClass = ordtRfcRead.Result.Rows[0]["TABCLASS"].ToString();
                strTableClass = strTableClass.Trim().ToUpper();

                strViewClass = ordtRfcRead.Result.Rows[0]["VIEWCLASS"].ToString().ToUpper();
                // Supported classes are TRANSP, POOL, CLUSTER, and VIEW with view class D or P.
                // SearchSapTable's DD02L filter, GetTableTypeAndDescription and
                // GetTableTypeSupported repeat this test, so they must be changed together.
                if ((string.Compare(strTableClass, "TRANSP") == 0) || (string.Compare(strTableClass, "POOL") == 0) || (string.Compare(strTableClass, "CLUSTER") == 0) || (string.Compare(strTableClass, "VIEW") == 0 && (string.Compare(strViewClass, "D") == 0 || string.Compare(strViewClass, "P") == 0)))
                {
                    pstrTableType = strTableClass;
                    return 0;
                }

                pstrTableType = string.Empty;
                return -1;
            }
            pstrTableType = string.Empty;
            return -2;
        }

        /// <summary>
        /// Fills TableType and TableDesc on the given table in batches of 10 names. Each batch
        /// reads class and text in the login language from DD02V. Names missing from that answer
        /// get their class from DD02L and an empty description. After the first DD02V library
        /// error, every later batch uses DD02L for classes and DD02T for texts instead. Rows of
        /// unsupported classes keep empty values.
        /// </summary>
        private void GetTableTypeAndDescription(ref DataTable pdtblDistinctTables)
        {
            string strLevel3TableType001L = string.Empty;
            string strActualTableType001L = string.Empty;
            string strActualViewClass001L = string.Empty;
            string strLevel3TableDesc001T = string.Empty;

            // Batch size for the IN lists; 23 tables, for example, are read as 10, 10 and 3.
            const int cintNumOfInClause = 10;
            mintRowCount = 0;

            int intTableListMaxLimit = 0;
            int intTableCounter = 0;
            int dtblDistinctTablesCount = pdtblDistinctTables.Rows.Count;

            StringBuilder strInClauseString = new StringBuilder();
            DataRow[] dtblFoundRowsFieldsTable = null;

            bool blnIsAnyTableException = false;

            // Each name that DD02V returns is removed from the copy, so what remains are the names
            // that need the DD02L lookup.
            List<string> strlstTableNameLocal = new List<string>();
            List<string> strlstTableNameLocalCopy = new List<string>();

            while (intTableCounter < dtblDistinctTablesCount)
            {
                strlstTableNameLocal.Clear();
                strlstTableNameLocalCopy.Clear();
                intTableListMaxLimit = 0;
                while (intTableListMaxLimit < cintNumOfInClause && intTableCounter < dtblDistinctTablesCount)
                {
                    strlstTableNameLocal.Add(pdtblDistinctTables.Rows[intTableCounter][FieldSearchResultDT.TableName.ToString().ToUpper()].ToString());
                    strlstTableNameLocalCopy.Add(pdtblDistinctTables.Rows[intTableCounter][FieldSearchResultDT.TableName.ToString().ToUpper()].ToString());
                    strInClauseString.Append("'");
                    strInClauseString.Append(EscapeQuotes(pdtblDistinctTables.Rows[intTableCounter][FieldSearchResultDT.TableName.ToString().ToUpper()].ToString()));
                    strInClauseString.Append("',");
                    intTableListMaxLimit++;
                    intTableCounter++;
                }
                // Drops the trailing comma of the IN list.
                strInClauseString.Remove(strInClauseString.Length - 1, 1);
                const string strtable002V = "DD02V";
                mintRowCount = 0;
                string strDDLANGUAGE = MobjSapConnector.Language;
                if (strDDLANGUAGE.Length == 0)
                {
                    //- - - -Assigning DDLANGUAGE as connection default language
                    strDDLANGUAGE = MobjSapConnector.DefaultLanguage;
                }

                ERPConnect.Utils.ReadTable ordtRfcReadTable001V = new ERPConnect.Utils.ReadTable(MobjSapConnector.SapConnectionObj);
                ordtRfcReadTable001V.Delimiter = MstrSapResultSeprator;

                Dictionary<string, string> objTableLevelTableType001L = new Dictionary<string, string>();
                Dictionary<string, string> objTableLevelTableDesc001T = new Dictionary<string, string>();

                if (!blnIsAnyTableException)
                {
                    ordtRfcReadTable001V.AddField("TABNAME");
                    ordtRfcReadTable001V.AddField("TABCLASS");
                    ordtRfcReadTable001V.AddField("VIEWCLASS");
                    ordtRfcReadTable001V.AddField("DDTEXT");
                    ordtRfcReadTable001V.WhereClause = "( TABNAME IN (" + strInClauseString.ToString() + ") AND DDLANGUAGE = '" + strDDLANGUAGE + "' )";
                    ordtRfcReadTable001V.TableName = strtable002V;
                    ordtRfcReadTable001V.RowCount = mintRowCount;
                    // Cleared before the read, so the next batch builds a fresh list.
                    strInClauseString.Remove(0, strInClauseString.Length);
                    if (StopDataExtraction)
                    {
                        //Data Extraction Has Been Stopped. Hence return.
                        return;
                    }
                    try
                    {
                        ordtRfcReadTable001V.Run();
                    }
                    catch (ERPConnect.ERPException ex)
                    {
                        // The flag is never reset, so every remaining batch takes the fallback
                        // path. This ERPException is not rethrown, unlike the other errors.
                        blnIsAnyTableException = true;
                        log.Error("ERP Exception occured while looking for table type and description from this DD02V", ex);
                        MobjSapConnector.CloseConnection(false);
                        MobjSapConnector.OpenConnection();
                    }
                    catch (Exception ex)
                    {
                        log.Error("Exception occured while looking for table type and description", ex);
                        MobjSapConnector.CloseConnection(false);
                        MobjSapConnector.OpenConnection();
                        throw new SapExtractorException(FormattedMessage(ex.Message.ToString(), strInClauseString.ToString(), string.Empty, MobjSapConnector.SystemName));
                    }
                }

                if (!blnIsAnyTableException)
                {
                    int intReturnRowsCount = ordtRfcReadTable001V.Result.Rows.Count;
                    for (int intReturnRowCounter = 0; intReturnRowCounter < intReturnRowsCount; intReturnRowCounter++)
                    {
                        strActualTableType001L = string.Empty;
                        strActualViewClass001L = string.Empty;
                        strLevel3TableType001L = ordtRfcReadTable001V.Result.Rows[intReturnRowCounter]["TABNAME"].ToString();
                        if (strlstTableNameLocalCopy.Contains(strLevel3TableType001L))
                        {
                            strlstTableNameLocalCopy.Remove(strLevel3TableType001L);
                        }
                        if (ordtRfcReadTable001V.Result.Rows[intReturnRowCounter]["TABCLASS"].ToString().Length > 0)
                        {
                            strActualTableType001L = ordtRfcReadTable001V.Result.Rows[intReturnRowCounter]["TABCLASS"].ToString();
                            strActualTableType001L = strActualTableType001L.Trim().ToUpper();

                            strActualViewClass001L = ordtRfcReadTable001V.Result.Rows[intReturnRowCounter]["VIEWCLASS"].ToString().ToUpper();
                            if ((string.Compare(strActualTableType001L, "TRANSP") == 0) || (string.Compare(strActualTableType001L, "POOL") == 0) || (string.Compare(strActualTableType001L, "CLUSTER") == 0) || (string.Compare(strActualTableType001L, "VIEW") == 0 && (string.Compare(strActualViewClass001L, "D") == 0 || string.Compare(strActualViewClass001L, "P") == 0)))
                            {
                                // Only the first row with this table name is updated, which covers
                                // every row when names are distinct, as they are in the table
                                // FillFieldSearchDT passes.
                                dtblFoundRowsFieldsTable = pdtblDistinctTables.Select(FieldSearchResultDT.TableName.ToString() + " = '" + strLevel3TableType001L + "'");
                                dtblFoundRowsFieldsTable[0][FieldSearchResultDT.TableType.ToString()] = strActualTableType001L;
                                if (ordtRfcReadTable001V.Result.Rows[intReturnRowCounter]["DDTEXT"].ToString().Length > 0)
                                {
                                    dtblFoundRowsFieldsTable[0][FieldSearchResultDT.TableDesc.ToString()] = ordtRfcReadTable001V.Result.Rows[intReturnRowCounter]["DDTEXT"].ToString();
                                }
                            }
                        }
                    }

                    // Fewer returned rows than names in the batch means some names had no DD02V
                    // row for this language, and those names get their class from DD02L.
                    if (intReturnRowsCount < intTableListMaxLimit)
                    {
                        if (StopDataExtraction)
                        {
                            //Data Extraction Has Been Stopped. Hence return.
                            return;
                        }
                        // Names absent from the DD02V answer get an empty description alongside
                        // their class.
                        objTableLevelTableType001L = GetTableTypeSupported(strlstTableNameLocalCopy);
                        foreach (KeyValuePair<string, string> objEntry in objTableLevelTableType001L)
                        {
                            dtblFoundRowsFieldsTable = pdtblDistinctTables.Select(FieldSearchResultDT.TableName.ToString() + " = '" + objEntry.Key + "'");
                            dtblFoundRowsFieldsTable[0][FieldSearchResultDT.TableDesc.ToString()] = string.Empty;
                            dtblFoundRowsFieldsTable[0][FieldSearchResultDT.TableType.ToString()] = objEntry.Value;
                        }
                    }
                }
                else
                {
                    if (StopDataExtraction)
                    {
                        //Data Extraction Has Been Stopped. Hence return.
                        return;
                    }
                    // Fallback path: classes come from DD02L, then descriptions come from DD02T
                    // for the supported names only. A table with no text keeps the empty string
                    // that GetTableDescription put in first.
                    objTableLevelTableType001L = GetTableTypeSupported(strlstTableNameLocal);
                    if (objTableLevelTableType001L.Count > 0)
                    {
                        List<string> objTableList = new List<string>();
                        foreach (KeyValuePair<string, string> objEntry in objTableLevelTableType001L)
                        {
                            objTableList.Add(objEntry.Key);
                        }

                        if (StopDataExtraction)
                        {
                            //Data Extraction Has Been Stopped. Hence return.
                            return;
                        }
                        objTableLevelTableDesc001T = GetTableDescription(objTableList);

                        foreach (KeyValuePair<string, string> objEntry in objTableLevelTableType001L)
                        {
                            strLevel3TableDesc001T = string.Empty;
                            if (objTableLevelTableDesc001T.ContainsKey(objEntry.Key))
                            {
                                strLevel3TableDesc001T = objTableLevelTableDesc001T[objEntry.Key];
                            }
                            dtblFoundRowsFieldsTable = pdtblDistinctTables.Select(FieldSearchResultDT.TableName.ToString() + " = '" + objEntry.Key + "'");
                            dtblFoundRowsFieldsTable[0][FieldSearchResultDT.TableDesc.ToString()] = strLevel3TableDesc001T;
                            dtblFoundRowsFieldsTable[0][FieldSearchResultDT.TableType.ToString()] = objEntry.Value;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Reads TABNAME, TABCLASS and VIEWCLASS from DD02L for the listed names and returns name
        /// to class for the supported ones only. An empty list gives an empty dictionary without a
        /// remote call.
        /// </summary>
        private Dictionary<string, string> GetTableTypeSupported(List<string> plstTableName)
        {
            //The RFC is used to retreive just the table type
            string strTableClass = string.Empty;
            string strViewClass = string.Empty;
            string strTempTableName = string.Empty;

            StringBuilder objOrInClauseStringBuilder = new StringBuilder();
            Dictionary<string, string> objFinalTableTypeDictionary = new Dictionary<string, string>();
            if (plstTableName.Count > 0)
            {
                foreach (string strTableNameValue in plstTableName)
                {
                    objOrInClauseStringBuilder.Append("'");
                    objOrInClauseStringBuilder.Append(EscapeQuotes(strTableNameValue));
                    objOrInClauseStringBuilder.Append("',");
                }

                objOrInClauseStringBuilder.Remove(objOrInClauseStringBuilder.Length - 1, 1);
                const string strtable001L = "DD02L";
                mintRowCount = 0;
                ERPConnect.Utils.ReadTable ordtRfcReadTable = new ERPConnect.Utils.ReadTable(MobjSapConnector.SapConnectionObj);
                ordtRfcReadTable.Delimiter = MstrSapResultSeprator;
                ordtRfcReadTable.AddField("TABNAME");
                ordtRfcReadTable.AddField("TABCLASS");
                ordtRfcReadTable.AddField("VIEWCLASS");
                ordtRfcReadTable.WhereClause = "( TABNAME IN (" + objOrInClauseStringBuilder.ToString() + ") )";
                ordtRfcReadTable.TableName = strtable001L;
                ordtRfcReadTable.RowCount = mintRowCount;

                try
                {
                    ordtRfcReadTable.Run();
                }
                catch (ERPConnect.ERPException ex)
                {
                    log.Error("ERP Exception occured while looking for table type from this DD02L", ex);
                    MobjSapConnector.CloseConnection(false);
                    MobjSapConnector.OpenConnection();
                    string strErrorMessage = string.Empty;
                    if (ex.ABAPException.Trim().Length > 0)
                    {
                        strErrorMessage = ex.ABAPException.Trim();
                    }
                    else
                    {
                        strErrorMessage = ex.Message.Trim();
                    }

                    throw new SapExtractorException(FormattedMessage(ex.Message.ToString(), objOrInClauseStringBuilder.ToString(), string.Empty, MobjSapConnector.SystemName));
                }
                catch (Exception ex)
                {
                    log.Error("Exception occured while looking for table type from DD02L", ex);
                    MobjSapConnector.CloseConnection(false);
                    MobjSapConnector.OpenConnection();
                    throw new SapExtractorException(FormattedMessage(ex.Message.ToString(), objOrInClauseStringBuilder.ToString(), string.Empty, MobjSapConnector.SystemName));
                }

                int intNumOfRows = ordtRfcReadTable.Result.Rows.Count;
                for (int intRowCounter = 0; intRowCounter < intNumOfRows; intRowCounter++)
                {
                    strTempTableName = ordtRfcReadTable.Result.Rows[intRowCounter]["TABNAME"].ToString();
                    if (ordtRfcReadTable.Result.Rows[intRowCounter]["TABCLASS"].ToString().Length > 0)
                    {
                        strTableClass = ordtRfcReadTable.Result.Rows[intRowCounter]["TABCLASS"].ToString();
                        strTableClass = strTableClass.Trim().ToUpper();

                        strViewClass = ordtRfcReadTable.Result.Rows[intRowCounter]["VIEWCLASS"].ToString().ToUpper();
                        if (
                            (string.Compare(strTableClass, "TRANSP") == 0) || (string.Compare(strTableClass, "POOL") == 0) ||
                            (string.Compare(strTableClass, "CLUSTER") == 0) ||
                            (string.Compare(strTableClass, "VIEW") == 0 &&
                             (string.Compare(strViewClass, "D") == 0 ||
                              string.Compare(strViewClass, "P") == 0)))
                        {
                            objFinalTableTypeDictionary.Add(strTempTableName, strTableClass);
                        }
                    }
                }
            }
            return objFinalTableTypeDictionary;
        }

        /// <summary>
        /// Returns name to description for every listed name. Every name starts with an empty
        /// string, so names with no text still have an entry, and non-empty DDTEXT values in the
        /// login language replace those empty strings.
        /// </summary>
        private Dictionary<string, string> GetTableDescription(List<string> plstTableName)
        {
            const string strtable002T = "DD02T";
            string strLevel3TableType002L = string.Empty;

            StringBuilder objOrClauseStringBuilder = new StringBuilder();
            Dictionary<string, string> objFinalTableDescDictionary = new Dictionary<string, string>();
            if (plstTableName.Count > 0)
            {
                foreach (string strTableName in plstTableName)
                {
                    // Starting every name with an empty string means callers can read any listed
                    // name without first checking ContainsKey.
                    objFinalTableDescDictionary.Add(strTableName, string.Empty);
                    objOrClauseStringBuilder.Append("'");
                    objOrClauseStringBuilder.Append(EscapeQuotes(strTableName));
                    objOrClauseStringBuilder.Append("',");
                }
                objOrClauseStringBuilder.Remove(objOrClauseStringBuilder.Length - 1, 1);
                mintRowCount = 0;
                ERPConnect.Utils.ReadTable ordtRfcRead = new ERPConnect.Utils.ReadTable(MobjSapConnector.SapConnectionObj);
                ordtRfcRead.Delimiter = MstrSapResultSeprator; //or "\0"

                string strDDLANGUAGE = MobjSapConnector.Language.Trim();
                if (strDDLANGUAGE.Length == 0)
                {
                    //- - - -Assigning DDLANGUAGE as connection default language
                    strDDLANGUAGE = MobjSapConnector.DefaultLanguage;
                }
                ordtRfcRead.AddField("TABNAME");
                ordtRfcRead.AddField("DDTEXT");
                ordtRfcRead.WhereClause = "( TABNAME IN (" + objOrClauseStringBuilder.ToString() + ") AND DDLANGUAGE ='" + strDDLANGUAGE + "')";
                ordtRfcRead.TableName = strtable002T;
                ordtRfcRead.RowCount = mintRowCount;

                try
                {
                    ordtRfcRead.Run();
                }
                catch (ERPConnect.ERPException ex)
                {
                    log.Error("ERP Exception occured while looking for table type from this DD02L", ex);
                    MobjSapConnector.CloseConnection(false);
                    MobjSapConnector.OpenConnection();
                    string strErrorMessage = string.Empty;
                    if (ex.ABAPException.Trim().Length > 0)
                    {
                        strErrorMessage = ex.ABAPException.Trim();
                    }
                    else
                    {
                        strErrorMessage = ex.Message.Trim();
                    }

                    throw new SapExtractorException(FormattedMessage(ex.Message.ToString(), objOrClauseStringBuilder.ToString(), string.Empty, MobjSapConnector.SystemName));
                }
                catch (Exception ex)
                {
                    log.Error("Exception occured while looking for table type from DD02L", ex);
                    MobjSapConnector.CloseConnection(false);
                    MobjSapConnector.OpenConnection();
                    throw new SapExtractorException(FormattedMessage(ex.Message.ToString(), objOrClauseStringBuilder.ToString(), string.Empty, MobjSapConnector.SystemName));
                }

                int intNumOfRows = ordtRfcRead.Result.Rows.Count;
                for (int intRowCounter = 0; intRowCounter < intNumOfRows; intRowCounter++)
                {
                    strLevel3TableType002L = ordtRfcRead.Result.Rows[intRowCounter]["TABNAME"].ToString();
                    if (ordtRfcRead.Result.Rows[intRowCounter]["DDTEXT"].ToString().Length > 0)
                    {
                        objFinalTableDescDictionary[strLevel3TableType002L] = ordtRfcRead.Result.Rows[intRowCounter]["DDTEXT"].ToString();
                    }
                }
            }
            return objFinalTableDescDictionary;
        }
        /// <summary>
        /// Removes result rows the user may not see. For each field that has authorization rules,
        /// on the table or on a view's base tables, values are checked with
        /// CheckFieldValueAuthorization. A value that fails deletes every row holding it from every
        /// table in palRawQueryResult, which keeps the tables aligned. Fields needed for checks but
        /// not selected are read in an extra pass with the same WHERE, RowCount and RowSkip, held
        /// in temporary columns, and removed at the end.
        /// </summary>
        protected void FilterResultByAuthValues(ArrayList palRawQueryResult, string[] pastrFieldsArray, DataTable pdtblAuthorizationFields, string pstrTableName, string pstrWhereClause, int pintRowCount, int pintRowskipIndex)
        {
            string strTableName = pstrTableName;
            DataTable TableResult = null;
            Dictionary<string, string> dataList = new Dictionary<string, string>();
            // Nothing happens unless an authorization table with columns is given.
            if (pdtblAuthorizationFields != null && pdtblAuthorizationFields.Columns.Count > 0)
            {
                DataTable dtblEntityFields = null;
                int alazzyRecord = palRawQueryResult.Count;
                // Temporary columns go into the last result table.
                TableResult = (DataTable)palRawQueryResult[alazzyRecord - 1];
                // Non-null only for views listed in DD27VV; its rows give the base table and field
                // behind each view field.
                dtblEntityFields = FillViewFieldDetails(strTableName);
                DataRow[] drAuthFields = pdtblAuthorizationFields.Select(AuthorizationTableColumns.TableName.ToString() + "='" + strTableName + "'");
                ArrayList dataColumn = new ArrayList();
                ArrayList arlValideFieldsToCheck = new ArrayList();
                if (drAuthFields.Length > 0 || dtblEntityFields != null)
                {


                    ERPConnect.Utils.ReadTable objReadTable = GetReadTableObj(MobjSapConnector.SapConnectionObj);
                    objReadTable.TableName = strTableName;
                    objReadTable.RowCount = pintRowCount;
                    objReadTable.RowSkip = pintRowskipIndex;
                    // Plain table: temporary columns keep the bare field name, and a field that
                    // was already selected is checked under its "TABLE.FIELD" column.
                    if (dtblEntityFields == null)
                    {
                        foreach (DataRow dr in drAuthFields)
                        {
                            // dataColumn stops a field that appears in several rules from being
                            // read or added more than once.
                            if (dataColumn.Contains(dr[AuthorizationTableColumns.FieldName.ToString()].ToString()))
                                continue;
                            if (Array.IndexOf<string>(pastrFieldsArray, dr[AuthorizationTableColumns.FieldName.ToString()].ToString()) == -1)
                            {
                                TableResult.Columns.Add(dr[AuthorizationTableColumns.FieldName.ToString()].ToString());
                                objReadTable.AddField(dr[AuthorizationTableColumns.FieldName.ToString()].ToString());
                                arlValideFieldsToCheck.Add(dr[AuthorizationTableColumns.FieldName.ToString()].ToString());
                                dataColumn.Add(dr[AuthorizationTableColumns.FieldName.ToString()].ToString());
                            }
                            else
                            {
                                arlValideFieldsToCheck.Add(strTableName + "." + dr[AuthorizationTableColumns.FieldName.ToString()].ToString());
                            }

                        }
                    }
                    else
                    {
                        // View path: rules are matched on the base table and field of each view
                        // field, and temporary columns are named "VIEW.FIELD". dataList records
                        // the base table of each field so that the check is made against that
                        // table.
                        foreach (DataRow dr in dtblEntityFields.Rows)
                        {
                            drAuthFields = pdtblAuthorizationFields.Select(AuthorizationTableColumns.TableName.ToString() + "='" + dr[AuthorizationTableColumns.TableName.ToString()].ToString() + "' and " + AuthorizationTableColumns.FieldName.ToString() + "='" + dr[AuthorizationTableColumns.FieldName.ToString()].ToString() + "'");
                            if (drAuthFields.Length > 0)
                            {
                                foreach (DataRow drAux in drAuthFields)
                                {
                                    if (dataColumn.Contains(strTableName + "." + drAux[AuthorizationTableColumns.FieldName.ToString()].ToString()))
                                        continue;
                                    if (Array.IndexOf<string>(pastrFieldsArray, drAux[AuthorizationTableColumns.FieldName.ToString()].ToString()) == -1)
                                    {
                                        TableResult.Columns.Add(strTableName + "." + drAux[AuthorizationTableColumns.FieldName.ToString()].ToString());
                                        arlValideFieldsToCheck.Add(strTableName + "." + drAux[AuthorizationTableColumns.FieldName.ToString()].ToString());
                                        dataColumn.Add(strTableName + "." + drAux[AuthorizationTableColumns.FieldName.ToString()].ToString());
                                        objReadTable.AddField(drAux[AuthorizationTableColumns.FieldName.ToString()].ToString());


                                    }
                                    else
                                    {
                                        arlValideFieldsToCheck.Add(strTableName + "." + drAux[AuthorizationTableColumns.FieldName.ToString()].ToString());

                                    }
                                    dataList[dr[AuthorizationTableColumns.FieldName.ToString()].ToString()] = dr[AuthorizationTableColumns.TableName.ToString()].ToString();
                                }
                            }
                        }
                    }

                    // The extra read runs only when a temporary column was added. It has no
                    // handler here, so a failure reaches the caller.
                    if (dataColumn != null && dataColumn.Count > 0)
                    {
                        objReadTable.WhereClause = pstrWhereClause;
                        objReadTable.Run();
                    }
                    if (dataColumn != null)
                    {
                        for (int i = 0; i < dataColumn.Count; i++)
                        {
                            string temp = dataColumn[i].ToString();
                            // The text after the first dot is the column name in the extra read.
                            // For a bare name, IndexOf returns -1 and the whole name is used.
                            temp = temp.Substring(temp.IndexOf('.') + 1);
                            for (int j = 0; j < TableResult.Rows.Count; j++)
                            {
                                // Row j of the extra read fills row j of the result, relying on
                                // the same WHERE, RowCount and RowSkip returning rows in the same
                                // order.
                                TableResult.Rows[j][dataColumn[i].ToString()] = objReadTable.Result.Rows[j][temp].ToString();
                            }
                        }
                    }


                    string fieldsValue = string.Empty;
                    bool blnContinue = false;
                    if (arlValideFieldsToCheck != null)
                    {
                        // Holds the values already found authorized for the current field, so each
                        // distinct value is checked only once.
                        ArrayList arlFoundValue = new ArrayList();
                        for (int fieldCounter = 0; fieldCounter < arlValideFieldsToCheck.Count; fieldCounter++)
                        {
                            arlFoundValue.Clear();
                            int rowCount = TableResult.Rows.Count;
                            int qry = -1;
                            // The column can live in any group table, so the table that holds it
                            // becomes TableResult for this field.
                            FindFieldInArrayList(palRawQueryResult, arlValideFieldsToCheck[fieldCounter].ToString(), out qry);
                            TableResult = (DataTable)palRawQueryResult[qry];
                            for (int row = 0; row < rowCount; row++)
                            {
                                if (arlFoundValue.IndexOf(TableResult.Rows[row][arlValideFieldsToCheck[fieldCounter].ToString()].ToString()) == -1)
                                {
                                    fieldsValue = TableResult.Rows[row][arlValideFieldsToCheck[fieldCounter].ToString()].ToString();
                                    if (dataList != null && dataList.Count > 0)
                                    {

                                        int index = arlValideFieldsToCheck[fieldCounter].ToString().LastIndexOf('.');
                                        string AuthorizationField = arlValideFieldsToCheck[fieldCounter].ToString().Substring(index + 1);
                                        // For a view, the base table from dataList is passed to
                                        // the check in place of the view name.
                                        dataList.TryGetValue(AuthorizationField, out strTableName);
                                        blnContinue = CheckFieldValueAuthorization(strTableName, arlValideFieldsToCheck[fieldCounter].ToString(), fieldsValue, pdtblAuthorizationFields);
                                    }
                                    else
                                    {
                                        blnContinue = CheckFieldValueAuthorization(strTableName, arlValideFieldsToCheck[fieldCounter].ToString(), fieldsValue, pdtblAuthorizationFields);
                                    }
                                    if (blnContinue)
                                    {
                                        arlFoundValue.Add(fieldsValue);
                                    }
                                }
                                else
                                {
                                    blnContinue = true;
                                }

                                // Example: rows hold X, Y, X and Y is not authorized. At row 1
                                // every Y row is removed from all tables, rowCount drops by one,
                                // and row is decremented so the row that moved into index 1 is
                                // checked next. Earlier rows never hold the failing value, since a
                                // value is checked at its first occurrence.
                                if (blnContinue == false)
                                {
                                    DataRow[] drTobeDeleted = TableResult.Select(arlValideFieldsToCheck[fieldCounter].ToString() + " = '" + EscapeQuotes(fieldsValue) + "'");
                                    rowCount -= drTobeDeleted.Length;
                                    row--;
                                    for (int i = 0; i < drTobeDeleted.Length; i++)
                                    {
                                        // The index is taken from TableResult before each removal,
                                        // and the row at that position is removed from every
                                        // table, last table first.
                                        int userIndex = TableResult.Rows.IndexOf(drTobeDeleted[i]);
                                        for (int recordCount = palRawQueryResult.Count - 1; recordCount >= 0; recordCount--)
                                        {
                                            ((DataTable)palRawQueryResult[recordCount]).Rows.RemoveAt(userIndex);
                                        }

                                    }
                                }
                            }
                        }
                    }

                    // Temporary columns are dropped from whichever table holds them, so the caller
                    // sees only the fields it asked for.
                    if (dataColumn != null)
                    {
                        for (int columncount = 0; columncount < dataColumn.Count; columncount++)
                        {
                            int index = -1;
                            FindFieldInArrayList(palRawQueryResult, dataColumn[columncount].ToString(), out index);
                            TableResult = (DataTable)palRawQueryResult[index];
                            TableResult.Columns.Remove(dataColumn[columncount].ToString());
                        }
                    }

                }

            }
        }


        /// <summary>
        /// Sets pintTableIndex to the first table that has the column, or to -1 when no table does.
        /// </summary>
        private static void FindFieldInArrayList(ArrayList palDataList, string pstrFieldName, out int pintTableIndex)
        {
            DataTable dtblResult = null;
            pintTableIndex = -1;
            for (int i = 0; i < palDataList.Count; i++)
            {
                dtblResult = (DataTable)palDataList[i];
                if (dtblResult.Columns.Contains(pstrFieldName))
                {

                    pintTableIndex = i;
                    return;
                }
            }
        }

        /// <summary>
        /// Returns (TableName, FieldName) rows from DD27VV for the given view name. Returns null
        /// when there are no rows or the read fails; the error is logged and not rethrown.
        /// </summary>
        private DataTable FillViewFieldDetails(string pstrTableName)
        {
            mdtViewFieldsDetails = null;
            DataTable dtblViewFields = mdtViewFieldsDetails;
            ERPConnect.Utils.ReadTable pobjQueryRfcRead = new ERPConnect.Utils.ReadTable(MobjSapConnector.SapConnectionObj);
            pobjQueryRfcRead.Delimiter = MstrSapResultSeprator;
            pobjQueryRfcRead.AddField("TABNAME");
            pobjQueryRfcRead.AddField("FIELDNAME");
            pobjQueryRfcRead.WhereClause = "VIEWNAME = '" + EscapeQuotes(pstrTableName.Trim()) + "'";
            pobjQueryRfcRead.TableName = "DD27VV";

            try
            {
                pobjQueryRfcRead.Run();

                if (pobjQueryRfcRead.Result.Rows.Count > 0)
                {
                    dtblViewFields = new DataTable("ViewFieldDetails");
                    dtblViewFields.Columns.Add(AuthorizationTableColumns.TableName.ToString(), typeof(string));
                    dtblViewFields.Columns.Add(AuthorizationTableColumns.FieldName.ToString(), typeof(string));

                    int rowCount = pobjQueryRfcRead.Result.Rows.Count;

                    for (int i = 0; i < rowCount; i++)
                    {
                        DataRow dr = dtblViewFields.NewRow();
                        dr[AuthorizationTableColumns.TableName.ToString()] =
                            pobjQueryRfcRead.Result.Rows[i]["TABNAME"];
                        dr[AuthorizationTableColumns.FieldName.ToString()] =
                            pobjQueryRfcRead.Result.Rows[i]["FIELDNAME"];
                        dtblViewFields.Rows.Add(dr);
                    }
                }
            }
            catch(Exception ex)
            {
                log.Error("Exception while filling in view details from DD27VV", ex);
            }

            return dtblViewFields;
        }

        /// <summary>
        /// Returns read table connection object with custom function name.
        /// </summary>
        /// <param name="pobjConnection">R3Connection</param>
        /// <returns>Returns ReadTableConnection object.</returns>
        protected ReadTable GetReadTableObj(R3Connection pobjConnection)
        {
            // The probe repeats on every call. A failed YRFC_READ_TABLE probe is swallowed without
            // logging. A failed BBP_RFC_READ_TABLE probe is logged, and the reader keeps the
            // library's default function.
            bool blnYReadTableFound = false;
            ERPConnect.Utils.ReadTable objReadTable = new ERPConnect.Utils.ReadTable(pobjConnection);
            objReadTable.Delimiter = MstrSapResultSeprator;

            // check YRFC_READ_TABLE exist in system or not
            ProxyNonFM ObjFMProxy = new ProxyNonFM(pobjConnection, MintUnicodeFactor);
            try
            {
                ObjFMProxy.RFC_GET_FUNCTION_INTERFACE("YRFC_READ_TABLE", pobjConnection.Language, " ");
                blnYReadTableFound = true;
            }
            catch
            {
            }
            if (blnYReadTableFound)
            {
                // set custom function YRFC_READ_TABLE to use
                objReadTable.SetCustomFunctionName("YRFC_READ_TABLE");
            }
            // check for non unicode system  and YRFC_READ_TABLE not found then 
            // unicodeclusterstructure exception will occur   so  check and set BBP_RFC_READ_TABLE function if found
            else if (!blnYReadTableFound && !pobjConnection.IsUnicode)
            {
                try
                {
                    ObjFMProxy.RFC_GET_FUNCTION_INTERFACE("BBP_RFC_READ_TABLE", pobjConnection.Language, " ");
                    // set custom function BBP_RFC_READ_TABLE to use
                    objReadTable.SetCustomFunctionName("BBP_RFC_READ_TABLE");
                }
                catch (Exception e)
                {
                    log.Error("Error while checking and set BBP_RFC_READ_TABLE for currency and assignment issue of RFC_READ_TABLE.", e);
                    // use standard RFC_READ_TABLE
                }
            }
            return objReadTable;

        }

        /// <summary>
        /// Counts matching rows by reading the first selected field of every matching row and
        /// returning that read's row count. It uses a plain ReadTable rather than GetReadTableObj,
        /// so no custom read function is chosen.
        /// </summary>
        private int GetNoOfRecords_ReadTable(string pstrSapQuery, string pstrSapTableName, string pstrWhereClauseString)
        {
            log.Debug("GetQueryResultNoOfRecords: Using Read Table");
            ERPConnect.Utils.ReadTable objReadTable =
                       new ERPConnect.Utils.ReadTable(MobjSapConnector.SapConnectionObj);
            objReadTable.Delimiter = MstrSapResultSeprator;
            objReadTable.RowCount = 0;
            objReadTable.TableName = pstrSapTableName;
            string[] fieldArray = GetFieldList(pstrSapQuery);
            // Only one field is read, to keep rows small. The query must have a SELECT list, since
            // fieldArray[0] is taken.
            objReadTable.AddField(fieldArray[0]);

            objReadTable.WhereClause = pstrWhereClauseString;
            try
            {
                objReadTable.Run();
            }
            catch (ERPConnect.ERPException e)
            {
                log.Error("ERP exception caught while retrieving number of records in NonFM in case when the where clause string is greater than 72", e);
                MobjSapConnector.CloseConnection(false);
                MobjSapConnector.OpenConnection();
                string strErrorMessage = string.Empty;
                if (e.ABAPException.Trim().Length > 0)
                {
                    strErrorMessage = e.ABAPException.Trim();
                }
                else
                {
                    strErrorMessage = e.Message.Trim();
                }

                throw new SapExtractorException(FormattedMessage(strErrorMessage, pstrSapTableName, string.Empty, MobjSapConnector.SystemName));
            }
            catch (Exception ex)
            {
                log.Error("Exception caught while retrieving number of records in NonFM", ex);
                MobjSapConnector.CloseConnection(false);
                MobjSapConnector.OpenConnection();
                throw new SapExtractorException(FormattedMessage(ex.Message.ToString(), pstrSapTableName, string.Empty, MobjSapConnector.SystemName));
            }


            return objReadTable.Result.Rows.Count;
        }
        /// <summary>
        /// Calls EM_GET_NUMBER_OF_ENTRIES with one IT_TABLES row for the table and returns its
        /// TABROWS. Returns -1 when the function has no IT_TABLES table. A TABROWS value that does
        /// not parse gives 0, because int.TryParse sets its out value to 0. Every failure is
        /// wrapped as SapExtractorException, which the caller uses to fall back.
        /// </summary>
        private int GetNoOfRecords_EM_GET_NUMBER_OF_ENTRIES(string pstrSapTableName)
        {
            log.Debug("GetQueryResultNoOfRecords: Using Read Table");
            int NoOfRecords = -1;
            bool tableRowFound = false;
            ERPConnect.RFCFunction function;
            try
            {
                function = MobjSapConnector.SapConnectionObj.CreateFunction("EM_GET_NUMBER_OF_ENTRIES");
                foreach (ERPConnect.RFCTable table in function.Tables)
                {
                    if (table.Name.Equals("IT_TABLES"))
                    {
                        ERPConnect.RFCStructure row = table.AddRow();
                        row["TABNAME"] = pstrSapTableName;
                        tableRowFound = true;
                        break;
                    }
                }
                function.Execute();
            }
            catch (ERPException ex)
            {

                log.Error("ERP EM_GET_NUMBER_OF_ENTRIES exception caught while retrieving number of records in NonFM in case when the where clause string is greater than 72", ex);
                MobjSapConnector.CloseConnection(false);
                MobjSapConnector.OpenConnection();
                string strErrorMessage = string.Empty;
                if (ex.ABAPException.Trim().Length > 0)
                {
                    strErrorMessage = ex.ABAPException.Trim();
                }
                else
                {
                    strErrorMessage = ex.Message.Trim();
                }

                throw new SapExtractorException(FormattedMessage(strErrorMessage, pstrSapTableName, string.Empty, MobjSapConnector.SystemName));
            }
            catch (Exception ex)
            {
                log.Error("Exception caught while retrieving number of records in NonFM via EM_GET_NUMBER_OF_ENTRIES", ex);
                MobjSapConnector.CloseConnection(false);
                MobjSapConnector.OpenConnection();
                throw new SapExtractorException(FormattedMessage(ex.Message.ToString(), pstrSapTableName, string.Empty, MobjSapConnector.SystemName));
            }
            if (tableRowFound)
            {
                // Rows[0] is the row added above, now holding the count the function filled in.
                int.TryParse((function.Tables["IT_TABLES"].Rows[0]["TABROWS"]).ToString(), out NoOfRecords);
            }
            return NoOfRecords;
        }
        /// <summary>
        /// Returns distinct (TABNAME, FIELDNAME) pairs for tables in which any given field is a key
        /// field (DD03L with KEYFLAG 'X') or part of an index (DD17S). pstrFields is a quoted,
        /// comma-separated list placed inside IN (...). Returns null when extraction is stopped or
        /// any error occurs; errors are logged.
        /// </summary>
        private DataTable GetTablesWithGivenFieldsAsPrimaryAndIndex(string pstrFields)
        {
            try
            {
                //Get table by Index fields
                ERPConnect.Utils.ReadTable objReadTablesByFields = new ERPConnect.Utils.ReadTable(MobjSapConnector.SapConnectionObj);
                objReadTablesByFields.AddField("TABNAME");
                objReadTablesByFields.AddField("FIELDNAME");
                objReadTablesByFields.TableName = "DD03l";
                objReadTablesByFields.WhereClause = string.Format("( FIELDNAME IN ({0}) AND KEYFLAG = 'X' )", pstrFields);


                if (StopDataExtraction)
                    return null;

                objReadTablesByFields.Run();

                ERPConnect.Utils.ReadTable objReadIndexByFields = new ERPConnect.Utils.ReadTable(MobjSapConnector.SapConnectionObj);
                objReadIndexByFields.AddField("SQLTAB");
                objReadIndexByFields.AddField("FIELDNAME");
                objReadIndexByFields.TableName = "DD17S";
                objReadIndexByFields.WhereClause = string.Format("( FIELDNAME IN ({0}) )", pstrFields);


                if (StopDataExtraction)
                    return null;

                objReadIndexByFields.Run();
                DataTable dtResult = objReadTablesByFields.Result;
                DataTable dtIndex = objReadIndexByFields.Result;
                // Renaming SQLTAB lets Merge line up the index rows and the key rows under one
                // TABNAME column before duplicates are removed.
                dtIndex.Columns["SQLTAB"].ColumnName = "TABNAME";
                dtIndex.Merge(dtResult);

                //eliminate duplicates
                DataView objDataView = dtIndex.DefaultView;
                dtIndex = objDataView.ToTable(true, new string[] { "TABNAME", "FIELDNAME" });
                return dtIndex;
            }
            catch (Exception e)
            {
                log.Error(string.Format("Error in getting table names : {0}", e.Message));
                return null;
            }
        }

        /// <summary>
        /// Returns the names of fields marked for output, in list order, or an empty array when
        /// none are marked.
        /// </summary>
        private  string[] GetFieldList(FieldList fieldList)
        {
            List<string> ListofFields = new List<string>();
            var someField = from x in fieldList.ListOfFields
                            where x.Output == true
                            select x.FieldName;

            if (someField.Count() > 0)
            {
                ListofFields = someField.ToList();
            }
            return ListofFields.ToArray();
        }
        #endregion

    }
}

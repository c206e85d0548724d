/*
 * Run-time helpers for AthenaQuery: they prepare field conditions before a SAP extraction, choose
 * the run type, run form and chunk size, and handle what follows a run, namely the run log, the
 * notification mail and the hand-off to a linked query. IN-operator conditions get their file
 * values resolved here. A value may be pointed at the Excel result file, filled from an uploaded
 * input file in server auto-post, or expanded in place into the values the file lists.
 * StoreLinkingCarrySettings and RetreiveLinkingCarrySettings work as a pair through
 * _mobjLinkedQryInfo, carrying the result file, sheet, start row and record count from one query
 * to the query it links to. In the server edition QueryAutopostRun runs the script list in order,
 * reopening the query for each script after the first and writing the chained result stream back
 * into the first script's data source.
 */
namespace Talberen.Athena.AthenaEngine
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Net.Mail;
    using System.IO.Compression;
    using System.Xml;
    using System.Net.NetworkInformation;
    using System.Xml.Serialization;


    using Talberen.Athena.AthenaEngine;
    using Talberen.Athena.AthenaEngine.Resource;
    using Talberen.Athena.AthenaEngine.QueryResultWriter;
    using Talberen.Athena.AthenaEngine.Extractor;
    using Talberen.Athena.AthenaEngine.LogMngr;
    using Talberen.Athena.AthenaEngine.ShuttleQuery;
    using Talberen.Athena.AthenaEngine.QueryFieldList;
    using Talberen.Athena.AthenaEngine.WSQueryFieldList;
    using Talberen.Athena.AthenaEngine.Component;

    using Microsoft.Win32;

    using Talberen.Common.SapConnectorApi;
    using Talberen.Athena.AthenaEngine.QBVisualInfo;
    using Talberen.Athena.AthenaEngine.AthenaDataTypes;

    using System.Linq;
    using AppOptions;
    using System.Xml.Linq;



    /// <summary>
    /// Responsible for Fetching data according to the Query file provided.
    /// </summary>
    public partial class AthenaQuery
    {
        #region Private method

        /// <summary>
        /// Performs the action on linked script.
        /// </summary>
        /// <param name="blnRetValue">if set to <c>true</c> [BLN ret value].</param>
        private bool PerformActionOnLinkedScript(bool blnRetValue)
        {
            // Once extraction has been stopped, nothing is carried and no linked query is opened;
            // the run is reported as aborted and false is returned.
            if (!_stopDataExtraction)
            {
                // The carry settings must be captured before the linked query opens, because
                // opening it replaces the result writer and run info that they are read from.
                StoreLinkingCarrySettings();
                // Mail is only handled when at least one non-blank address is set. A mail failure
                // is logged and swallowed here, so it never prevents the linked query from
                // running.
                if (!string.IsNullOrEmpty(EmailAddresses.Trim()))
                {
                    try
                    {
                        WaitForMailSend();
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error in sending mail", ex);
                    }
                }

                // Path of the next level query to open
                string linedQryPath = _mobjAdvanceRunInfo.LinkedQryPath;
                // In the enterprise app, a handler of OnEshuttleEvent may replace the linked query path; an
                // empty reply keeps the path saved with the query. In the server edition no linked
                // query is opened from here, because the server walks its script list in
                // QueryAutopostRun instead.
                if (ApplicationOptions.Instance.ApplicationDefault.LastRunAsAppType == RunAsAppType.EnterpriseApp
                && OnEshuttleEvent != null)
                {
                    // The handler fills LinkQryPath on the same args object it receives, so the
                    // value is read back after the call returns.
                    EshuttleEventArgs eShuttleEventArgs = new EshuttleEventArgs(EshuttleEventType.GetLinkedQryPath);
                    OnEshuttleEvent(this, eShuttleEventArgs);
                    if (!string.IsNullOrEmpty(eShuttleEventArgs.LinkQryPath))
                        linedQryPath = eShuttleEventArgs.LinkQryPath;
                }
                else if (_menumAppEdition == AppEdition.querySHUTTLEServer)
                    linedQryPath = string.Empty;

            

                // With no linked path, blnRetValue comes back exactly as the caller passed it.
                if (!string.IsNullOrEmpty(linedQryPath))
                {
                    // The second argument marks this open as coming from a link; the handler runs
                    // the linked query and reports the outcome through RunSuccess.
                    OpenFromEngineEventArgs objLinkedQryEventArgs = new OpenFromEngineEventArgs(linedQryPath, true);
                    OnQryOpenFromEngine(this, objLinkedQryEventArgs);
                    // A failed linked run sets _linkRunFail. The generic abort status is raised
                    // only when the engine has not already reported its own error, so the user
                    // does not get two messages for one failure.
                    if (!objLinkedQryEventArgs.RunSuccess)
                    {
                        _linkRunFail = true;
                        if (!_errorFromEngine)
                            OnRunTaskStatus(RunTaskStatus.error, AthenaEngineResource.IDM_RunAborted);
                    }
                    else
                        blnRetValue = true;
                }
            }
            else
            {
                // Stopping is reported as an error status, and false is returned whatever value
                // was passed in.
                OnRunTaskStatus(RunTaskStatus.error, AthenaEngineResource.IDM_RunAborted);
                blnRetValue = false;
            }
            return blnRetValue;
        }

        #endregion

        /// <summary>
        /// Executes the query for auto post mode i.e.
        /// for server runner mode.
        /// </summary>
        public void QueryAutopostRun()
        {
            // Any failure is logged at debug level and rethrown as a plain Exception carrying only
            // the message, so callers receive neither the original exception type nor an inner
            // exception.
            try
            {
                switch (_menumAppEdition)
                {
                    // The server edition runs every script in ScriptInfo in order, starting from
                    // the current ScriptIndex and advancing it after each Run.
                    case AppEdition.querySHUTTLEServer:
                        // For an Excel destination, the first script's data source stream and name
                        // become the writer's target, and the query file name is taken from the
                        // script at the current index.
                        if ((_mobjResultWriter is ExcelWriter) && (_mobjWSInterface.QueryAutoPost.ScriptInfo != null))
                        {
                            this.MobjResultWriter.DataSourceStream = this.ServerRunner.QueryAutoPost.ScriptInfo[0].DataSourceStream;
                            this.MobjResultWriter.ResultFileName = this.ServerRunner.QueryAutoPost.ScriptInfo[0].DataSourceName;
                            _qryFileName = ServerRunner.QueryAutoPost.ScriptInfo[ServerRunner.ScriptIndex].ScriptName;
                        }

                        // ScriptIndex lives on the shared interface object, so its value after the
                        // loop equals the script count. For example, three scripts run at indexes
                        // 0, 1 and 2, and the loop ends at 3.
                        while (_mobjWSInterface.ScriptIndex < _mobjWSInterface.QueryAutoPost.ScriptInfo.Length)
                        {
                            // Script 0 runs with the query that is already open. Each later script
                            // clears the engine state and opens its own script stream before
                            // running.
                            if (_mobjWSInterface.ScriptIndex > 0)
                            {
                                this.ClearAthenaQuery();
                                this.Open(_mobjWSInterface.QueryAutoPost.ScriptInfo[_mobjWSInterface.ScriptIndex].ScriptStream);

                                // The writer's output from the previous script becomes the data
                                // source for this one, and it is also stored back into
                                // ScriptInfo[0]. Later scripts therefore keep building on the same
                                // chained stream.
                                this.MobjResultWriter.DataSourceStream = this.ServerRunner.ResultWriterOutput;
                                _mobjWSInterface.QueryAutoPost.ScriptInfo[0].DataSourceStream = this.MobjResultWriter.DataSourceStream;
                                this.MobjResultWriter.ResultFileName = this.ServerRunner.QueryAutoPost.ScriptInfo[0].DataSourceName;

                                //This method was added to check whether any Linked At log was selected, but the corresponding
                                //destination was not sent with the SOAP or self Hosted request.
                                //If so, Log was not getting linked.
                                MobjResultWriter.ValidateIfLogColumnMapped(MdtMapperData, MobjResultWriter.LogCellOrColumn);
                                // Validation runs after the writer is repointed, so checks see the
                                // new stream and file name rather than those of the previous
                                // script.
                                this.MobjResultWriter.ValidateResultWriter();
                            }
                            this.Run(null);
                            _mobjWSInterface.ScriptIndex++;
                        }
                        break;

                    // The web service edition runs only the query that is already open, once.
                    case AppEdition.querySHUTTLEWebService:
                        this.Run(null);
                        break;
                }


            }
            catch (Exception ex)
            {
                log.Debug(ex.Message);
                throw new Exception(ex.Message);
            }

        }

        /// <summary>
        /// Gets the runnable SAP query depending upon the Sql mode of the query.
        /// </summary>
        /// <returns>SAP query which is ready to be run.</returns>
        public string GetRunnableSAPQuery()
        {
            // File-backed IN values have to be resolved to file paths before any WHERE clause is
            // generated from them.
            SetInputFilePathinFieldCondition();

            // The query type decides the output shape. Table queries get SQL text, while InfoSet
            // and LDB queries get their selection as XML. Any other type, or a missing field list
            // for InfoSet or LDB, gives an empty string.
            switch (MobjHeader.QueryType)
            {
                case ShuttleQuery.QueryDatasourceType.Table:
                    // When a field list exists, the stored SQL without its WHERE part is joined to
                    // a WHERE clause rebuilt from the current field conditions. Otherwise the full
                    // stored SQL is returned as saved.
                    if (_mobjQueryFieldList != null && _mobjQueryFieldList.ListOfFields != null)
                    {
                        return (MobjRunInfo.GetAthenaSqlQueryWithoutWhere() + _mobjQueryFieldList.GetRunningWhereClauseForTableQuery());
                    }
                        
                    else
                        return (MobjRunInfo.GetAthenaSqlQuery());

                case ShuttleQuery.QueryDatasourceType.InfoSetQuery:
                    if (_mobjQueryFieldList != null && _mobjQueryFieldList.ListOfFields != null)
                    {
                        return (_mobjQueryFieldList.GetRunningWhereClauseForInfosetQueryAsXML());
                    }
                    else
                        return string.Empty;

                case ShuttleQuery.QueryDatasourceType.LDB:
                    if (_mobjQueryFieldList != null && _mobjQueryFieldList.ListOfFields != null)
                    {
                       
                            return (_mobjQueryFieldList.GetRunningWhereClauseForLDBAsXML());
                        
                    }
                    else
                        return string.Empty;

                default:
                    return String.Empty;
            }
        }

        /// <summary>
        /// Counts the comma-separated names in TablesUsed. "MARA,MAKT" gives 2. An empty or null
        /// list counts as 1, so single-table logic still applies.
        /// </summary>
        public int GetTableCountInQuery()
        {
            string strTables = MobjRunInfo.TablesUsed;
            if (!string.IsNullOrEmpty(strTables))
            {
                return strTables.Split(',').Length;
            }
            else
                return 1;
        }

        /// <summary>
        /// Retreives linking carry settings.
        /// </summary>
        public void RetreiveLinkingCarrySettings()
        {
            // Carried values are applied only for Excel writers outside the server edition,
            // matching the conditions under which StoreLinkingCarrySettings records them.
            if ((this._mobjResultWriter is ExcelWriter) && _menumAppEdition != AppEdition.querySHUTTLEServer)
            {
                // Each carried value is applied only when its flag was set during the store step,
                // so a value left over from an earlier link is ignored.
                if (_mobjLinkedQryInfo.FileCarrySelected)
                    this._mobjResultWriter.ResultFileName = _mobjLinkedQryInfo.FileCarried;

                if (_mobjLinkedQryInfo.SheetCarrySelected)
                    this._mobjResultWriter.ResultDestination = _mobjLinkedQryInfo.SheetCarried;

                // Start row and fetched-record count are carried together, so the linked query can
                // continue writing below the rows already placed in the sheet.
                if (_mobjLinkedQryInfo.StartRowNoOfRecCarrySelected)
                {
                    _mobjRunInfo.NoOfRecordsFetched = _mobjLinkedQryInfo.NoOfRecCarried;
                    ((ExcelWriter)this._mobjResultWriter).StartRow = _mobjLinkedQryInfo.StartRowCarried;
                }
            }
            // The trace setting is carried even for non-Excel writers and in the server edition.
            this._mobjAdvanceRunInfo.WriteTraceOfRun = _mobjLinkedQryInfo.WriteSapTrace;
        }

        /// <summary>
        /// Converts fixed input files to values
        /// </summary>
        public void ConvertFixedInputFilesToValues()
        {
            // Each file value in an IN condition of a criteria field is replaced by the individual
            // values read from the file. Afterwards the conditions no longer depend on the file
            // being present.
            try
            {
                for (int i = 0; i < _mobjQueryFieldList.ListOfFields.Count; i++)
                {
                    // Only fields used as criteria with UsingCriteria selection are expanded. The
                    // operator must match "In" exactly, with case.
                    if (_mobjQueryFieldList.ListOfFields[i].Criteria)
                    {
                        if (_mobjQueryFieldList.ListOfFields[i].FieldSelectionType == SelectionType.UsingCriteria)
                        {
                            // objGetList and objFileList are separate lists, so items.Values can
                            // be changed while they are iterated without breaking either loop.
                            List<FieldCondition> objGetList = _mobjQueryFieldList.ListOfFields[i].Conditions.FindAll(delegate(FieldCondition cl) { return cl.Operator == "In"; });
                            foreach (FieldCondition item in objGetList)
                            {
                                List<BaseDataType> objFileList = item.Values.FindAll(delegate(BaseDataType vl) { return vl.ValueType == DataValueType.FileValue; });

                                for (int j = 0; j < objFileList.Count; j++)
                                {
                                    string[] strAllValues = null;
                                    // GetRunnableValue returns the file's contents as one
                                    // comma-separated string. Padding follows the condition's
                                    // DoPadding only when the admin lets users manage padding;
                                    // otherwise padding is forced on.
                                    strAllValues = objFileList[j].GetRunnableValue(true, (AdminOptions.Instance.PaddingManagedByUser) ? item.DoPadding : true).Split(',');

                                    // Each file value is swapped for the values it expands to.
                                    // The file value itself is removed from item.Values, and its
                                    // expanded values are added at the end of the list.
                                    item.Values.Remove(objFileList[j]);
                                    // A trace of the swap: values [file F holding "A,B", "X"]
                                    // become ["X", "A", "B"]. Each new value is typed by the
                                    // field's type and size.
                                    for (int k = 0; k < strAllValues.Length; k++)
                                    {
                                        BaseDataType objTempDatatype = BaseDataType.GetDataTypeObjectWithValue(new FieldInfo(_mobjQueryFieldList.ListOfFields[i].FieldType, _mobjQueryFieldList.ListOfFields[i].FieldSize), null);

                                        objTempDatatype.Value = strAllValues[k];

                                        item.Values.Add(objTempDatatype);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An empty-file error is turned into the publish-specific message. Every other
                // exception is rethrown unchanged, keeping its stack.
                if (string.Compare(ex.Message, AthenaEngineResource.RF_IDM_EmptyFile) == 0)
                {
                    throw new Exception(AthenaEngineResource.RF_IDM_EmptyFile_OnPublish);
                }
                else throw;
            }
        }

        #region Private methods
        /// <summary>
        /// Set the Input file path in FieldConditionList
        /// </summary>
        private void SetInputFilePathinFieldCondition()
        {
            // Run-time field list entries, when that list exists, take precedence over the saved
            // field list. Only criteria fields with IN conditions, matched ignoring case, are
            // passed on.
            log.Debug("Setting input file for IN clause");

            if (_mobjQueryFieldList.RunTimeListOfFields != null)
            {
                for (int iListCount = 0; iListCount < _mobjQueryFieldList.RunTimeListOfFields.Count; iListCount++)
                {
                    if (_mobjQueryFieldList.RunTimeListOfFields[iListCount].Criteria)
                    {
                        List<FieldCondition> listFieldCondition = _mobjQueryFieldList.RunTimeListOfFields[iListCount].Conditions.FindAll(delegate(FieldCondition cl) { return cl.Operator.Equals("In", StringComparison.InvariantCultureIgnoreCase); });

                        SetValueForFileVariable(listFieldCondition);
                    }
                }
            }
            else if (_mobjQueryFieldList.ListOfFields != null && _mobjQueryFieldList.ListOfFields.Count > 0)
            {
                for (int iListCount = 0; iListCount < _mobjQueryFieldList.ListOfFields.Count; iListCount++)
                {
                    if (_mobjQueryFieldList.ListOfFields[iListCount].Criteria)
                    {
                        List<FieldCondition> listFieldCondition = _mobjQueryFieldList.ListOfFields[iListCount].Conditions.FindAll(delegate(FieldCondition cl) { return cl.Operator.Equals("In", StringComparison.InvariantCultureIgnoreCase); });

                        SetValueForFileVariable(listFieldCondition);
                    }
                }
            }


            log.Debug("Setting input file for IN clause : Success");
        }

        /// <summary>
        /// Set the value of file variable
        /// </summary>
        /// <param name="objConditionList">List of Field Condition</param>
        private void SetValueForFileVariable(List<FieldCondition> objConditionList)
        {
            // Only values flagged UseResultFileForInCriteria are changed. Their value becomes the
            // Excel result file name, so the IN list is read from the query's own output file.
            log.Debug("Assigning input file for IN clause");

            foreach (FieldCondition item in objConditionList)
            {
                for (int iListCount = 0; iListCount < item.Values.Count; iListCount++)
                {
                    if (item.Values[iListCount].UseResultFileForInCriteria)
                    {
                        // A flagged value without a result writer, or with a non-Excel writer,
                        // throws. The run then stops before any SQL is built.
                        if (MobjResultWriter == null)
                            throw new Exception(AthenaEngineResource.QR_IDM_NotMappedExcelFile);

                        //IN Clause Mapping: Update Exception Handling for IN Clause Use Scenario
                        if (_mobjResultWriter is ExcelWriter)
                            item.Values[iListCount].Value = MobjResultWriter.ResultFileName;
                        else
                        {
                            log.Debug("Exception is thrown, since destination is of not Excel");
                            throw new Exception(AthenaEngineResource.QR_IDM_ScriptNotMappedToExcel);
                        }
                    }
                }
            }


            log.Debug("Assigning input file for IN clause : SUCCESS");
        }

        /// <summary>
        /// Check if the query is from a version pre 4.0.
        /// If it is from pre 4.0 version and the query type is Advanced RPC and is more than one table then throw
        /// an exception indicating latest knowledge information is required.
        /// </summary>
        /// <param name="objExtractor">Query extractor instance</param>
        private void CheckForVisualInfo(SapDataExtractor objExtractor)
        {

            // An error is raised only for a multi-table Table query run through
            // NonFMMultiTableExtractor whose visual info holds no join list. Such a query lacks
            // the join data that this extractor path needs.
            if (objExtractor != null && objExtractor is NonFMMultiTableExtractor
                 &&
                this.MobjHeader.QueryType == ShuttleQuery.QueryDatasourceType.Table
                 && !this.MobjRunInfo.IsSingleTableQuery && this.MobjVisualInfo.ListOfJoin == null)
            {
                throw new Exception(AthenaEngineResource.QR_UpdateOldQuery);
            }
        }

        /// <summary>
        /// Check for null values
        /// </summary>
        /// <param name="pobjExtractor">Query extractor instance</param>
        /// <param name="pintAdminQryExecTimeout">Query execution timeout</param>
        /// <returns>Message listing the left table fields holding null values</returns>
        private string CheckNullinLeftTable(SapDataExtractor pobjExtractor, int pintAdminQryExecTimeout)
        {
            string strNullValue = string.Empty;

            // Without left-table fields the result is an empty string, which means no nulls were
            // found.
            if (((RunInfoTable)(this.MobjRunInfo)).LeftTableFields.Count > 0)
            {
                string strLeftTable = string.Empty;
                // The field names are joined with spaces, for example " F1 F2" before trimming
                // gives "F1 F2", which is the form LeftTableHasNULL receives.
                for (int i = 0; i < ((RunInfoTable)(this.MobjRunInfo)).LeftTableFields.Count; i++)
                {
                    strLeftTable = strLeftTable + " " + ((RunInfoTable)(this.MobjRunInfo)).LeftTableFields[i].ToString();
                }

                // The detail is built with zero for both numeric arguments and the QueryRun result
                // type. It serves only the null check and not a data fetch.
                ExtractorInputDetail objLJTableDetail = new ExtractorInputDetail(this.MobjRunInfo, 0, 0,
                                                                  pintAdminQryExecTimeout, QueryResult.QueryRun,
                                                                  MenumAppEdition, string.Empty, this.MobjAdvanceRunInfo,
                                                                  this._mobjQueryFieldList, this._mdtQueryNonOutputData,
                                                                  MobjSrvrRunnerData.SqlQueryText, ServerRunner,
                                                                  this.UseEncoding, string.Empty,
                                                                  MobjSrvrRunnerData.FieldAuthorizationTable, this.MobjVisualInfo);

                // The extractor is cast to WFMDataExtractor, so callers must pass an instance of
                // that type here.
                DataTable dtNullValues = ((WFMDataExtractor)pobjExtractor).LeftTableHasNULL(objLJTableDetail, strLeftTable.Trim());

                if (dtNullValues.Rows.Count > 0)
                {
                    for (int i = 0; i < dtNullValues.Rows.Count; i++)
                    {
                        // Each row contributes "table~field," and the trailing comma is then
                        // removed. Rows for tables T1/F1 and T2/F2 give "T1~F1,T2~F2", which is
                        // placed into the AQ_IDM_LOJNullValues message.
                        strNullValue = strNullValue + dtNullValues.Rows[i][AthenaEngineResource.EXT_IDM_Table_Name] + "~" + dtNullValues.Rows[i][AthenaEngineResource.EXT_IDM_Field_Name] + ",";
                    }
                    strNullValue = strNullValue.Remove(strNullValue.Length - 1, 1);
                    strNullValue = string.Format(AthenaEngineResource.AQ_IDM_LOJNullValues, strNullValue);
                }
            }
            return strNullValue;

        }
        /// <summary>
        /// Get the RunFormType for the RunForm dialog.
        /// </summary>
        /// <param name="pobjConnector"></param>
        /// <returns></returns>
        private RunFormType GetRunFormType(SapConnector pobjConnector)
        {
            // The result stays OldForm when there is no connector, and the rules are applied in
            // order so that later ones override earlier ones.
            RunFormType enumRunFormType = RunFormType.OldForm;
            if (pobjConnector != null)
            {
                // A single-table query on a system without the function module uses the NonFM
                // form.
                if (!pobjConnector.FMExistence && this._mobjRunInfo.IsSingleTableQuery)
                {
                    enumRunFormType = RunFormType.NonFM;
                }
                if (this._mobjHeader.QueryType == ShuttleQuery.QueryDatasourceType.Table)
                {
                    // For Table queries, a client version of 10300 or higher, or a multi-table
                    // query without the function module, overrides any earlier choice with
                    // AdvancedForm.
                    if (pobjConnector.ExpectedClientVersion >= 10300 || (!pobjConnector.FMExistence && !this._mobjRunInfo.IsSingleTableQuery))
                    {
                        enumRunFormType = RunFormType.AdvancedForm;
                    }
                }
            }
            return enumRunFormType;
        }

        /// <summary>
        /// Gets a message to be displayed when No rec istiuation is encountered.
        /// </summary>
        /// <param name="pstrSapSystemName">Sap sytem name to which it is requested</param>
        /// <param name="pstrAuthFilterString">auth filter string which is dispalyed with stop condition on</param>
        /// <returns>message</returns>
        private string HandleNoRecordFoundError(string pstrSapSystemName, string pstrAuthFilterString)
        {
            string strMessage = string.Empty;
            // A non-empty authorization filter message takes precedence over the generic no-record
            // text that names the SAP system.
            if (!string.IsNullOrEmpty(pstrAuthFilterString))
            {
                strMessage = pstrAuthFilterString;
            }
            else
            {
                string strHeaderText = string.Format(AthenaEngineResource.AQ_IDM_NoRecFound, pstrSapSystemName);
                strMessage = strHeaderText;
            }

            return strMessage;


        }



        /// <summary>
        /// Splits the variable information.
        /// </summary>
        /// <param name="pstrVariableInfo">The pstr variable info.</param>
        /// <returns></returns>
        private static string[] SplitVarInfo(string pstrVariableInfo)
        {
            // "A.B#C" splits into ["A", "B", "C"]. When '#' is missing or is the first character,
            // the array comes back holding three nulls.
            string[] arrVarInfo = new string[3];

            int intvalue = pstrVariableInfo.IndexOf('#', 0);

            if (intvalue > 0)
            {
                // The part before '#' must contain a '.' so that both connector names exist.
                string[] arrConnectorNames = (pstrVariableInfo.Substring(0, intvalue)).Split('.');

                arrVarInfo[0] = arrConnectorNames[0];
                arrVarInfo[1] = arrConnectorNames[1];
                arrVarInfo[2] = pstrVariableInfo.Substring(intvalue + 1);
            }
            return arrVarInfo;
        }

        /// <summary>
        /// Syncs the field list input.
        /// </summary>
        private void SyncFieldListCriteriaInput()
        {
            // This runs only when an auto-post request is attached. Every FileValue in the
            // run-time conditions is then filled with bytes, either from uploaded input files or
            // from the chained result stream.
            if (ServerRunner.QueryAutoPost != null)
            {
                foreach (FieldDetail objFieldDetail in this._mobjQueryFieldList.RunTimeListOfFields)
                {
                    if (objFieldDetail.Conditions != null && objFieldDetail.Conditions.Count > 0)
                    {
                        // The condition count is read once before the loop, and the list is not
                        // changed inside it.
                        int cnt = objFieldDetail.Conditions.Count;

                        for (int i = 0; i < cnt; i++)
                        {
                            FieldCondition objFieldCondition = objFieldDetail.Conditions[i];
                            for (int j = 0; j < objFieldCondition.Values.Count; j++)
                            {
                                if (objFieldCondition.Values[j].ValueType == DataValueType.FileValue)
                                {

                                    // Ordinary file values are matched against the uploaded files
                                    // by file name alone, with folders ignored. "C:\a\mat.txt"
                                    // matches an upload keyed "D:\b\mat.txt". A blank file name
                                    // never matches.
                                    if (!objFieldCondition.Values[j].UseResultFileForInCriteria)
                                    {
                                        if (ServerRunner.QueryAutoPost.InputFiles != null)
                                        {
                                            if (ServerRunner.QueryAutoPost.InputFiles.Count > 0)
                                            {
                                                objFieldCondition.Values[j].ValueByteArray = ServerRunner.QueryAutoPost.InputFiles.Find
                                                    (
                                                    kvpFileByteArray =>
                                                    (
                                                    !string.IsNullOrEmpty(objFieldCondition.Values[j].FileName.Trim()) &&
                                                     Path.GetFileName(objFieldCondition.Values[j].FileName)
                                                     ==
                                                     Path.GetFileName(kvpFileByteArray.Key)
                                                    )
                                                    ).Value;
                                                // A missing upload, an empty upload list or a null
                                                // list all end in QR_IDM_InputFilesNotProvided.
                                                if (objFieldCondition.Values[j].ValueByteArray == null)
                                                    throw new ShuttleQuery.AthenaQueryException(AthenaEngineResource.QR_IDM_InputFilesNotProvided);

                                            }
                                            else
                                                throw new ShuttleQuery.AthenaQueryException(AthenaEngineResource.QR_IDM_InputFilesNotProvided);
                                        }
                                        else
                                            throw new ShuttleQuery.AthenaQueryException(AthenaEngineResource.QR_IDM_InputFilesNotProvided);
                                    }
                                    else if (_mobjResultWriter is ExcelWriter)
                                        objFieldCondition.Values[j].ValueByteArray = ServerRunner.QueryAutoPost.ScriptInfo[0].DataSourceStream;
                                    else
                                        throw new Exception(AthenaEngineResource.QR_IDM_ScriptNotMappedToExcel);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Syncs the field list info for "Let AWSAE Manage String Padding" field.
        /// </summary>
        /// <param name="pblnAllowUserToManageStringPadding">Valu of Let AWSAE Manage String Padding.</param>
        private void SyncFieldListForDoPadding(bool pblnAllowUserToManageStringPadding)
        {
            // When users may not manage padding, DoPadding is forced to true on every run-time
            // condition. When they may, each condition keeps its own setting.
            if (this._mobjQueryFieldList.RunTimeListOfFields != null)
            {
                foreach (FieldDetail objFieldDetail in this._mobjQueryFieldList.RunTimeListOfFields)
                {
                    if (objFieldDetail.Conditions != null && objFieldDetail.Conditions.Count > 0)
                    {
                        foreach (FieldCondition item in objFieldDetail.Conditions)
                        {
                            item.DoPadding = (pblnAllowUserToManageStringPadding) ? item.DoPadding : true;
                        }
                    }

                }
            }
        }



        /// <summary>
        /// Stores the linking carry settings.
        /// </summary>
        private void StoreLinkingCarrySettings()
        {
            // All three flags are cleared first, so only carries selected on this run can be
            // picked up by RetreiveLinkingCarrySettings.
            this._mobjLinkedQryInfo.FileCarrySelected = this._mobjLinkedQryInfo.SheetCarrySelected = this._mobjLinkedQryInfo.StartRowNoOfRecCarrySelected = false;
            // Nothing is stored for non-Excel writers or in the server edition. The trace setting
            // below is stored in every case.
            if ((this._mobjResultWriter is ExcelWriter) && _menumAppEdition != AppEdition.querySHUTTLEServer)
            {
                if (_mobjAdvanceRunInfo.FileCarry)
                {
                    _mobjLinkedQryInfo.FileCarried = this._mobjResultWriter.ResultFileName;
                    _mobjLinkedQryInfo.FileCarrySelected = true;
                }

                if (_mobjAdvanceRunInfo.SheetCarry)
                {
                    _mobjLinkedQryInfo.SheetCarried = this._mobjResultWriter.ResultDestination;
                    _mobjLinkedQryInfo.SheetCarrySelected = true;
                }

                if (_mobjAdvanceRunInfo.StartRowNoOfRecCarry)
                {
                    // The cast is valid because the branch is entered only for an ExcelWriter.
                    _mobjLinkedQryInfo.StartRowCarried = ((ExcelWriter)this._mobjResultWriter).StartRow;
                    _mobjLinkedQryInfo.NoOfRecCarried = this._mobjRunInfo.NoOfRecordsFetched;
                    _mobjLinkedQryInfo.StartRowNoOfRecCarrySelected = true;
                }
            }
            _mobjLinkedQryInfo.WriteSapTrace = _mobjAdvanceRunInfo.WriteTraceOfRun;
        }

        /// <summary>
        /// Gets the runtype for the current query.
        /// </summary>
        /// <param name="pobjSapConnector">Sapconnector instance</param>
        /// <returns>Runtype</returns>
        private RunType GetRunTypeForCurrentQuery(SapConnector pobjSapConnector)
        {
            // For Table queries the connector is dereferenced, so it must not be null there.
            switch (this.MobjHeader.QueryType)
            {
                case ShuttleQuery.QueryDatasourceType.Table:
                    // As the branches stand, a single-table query returns ClientTableChunking
                    // whatever the function-module presence or client version.
                    if (this.MobjRunInfo.IsSingleTableQuery)
                    {
                        if (pobjSapConnector.FMExistence)
                        {
                            if (pobjSapConnector.ExpectedClientVersion >= 10000)
                            {
                                return RunType.ClientTableChunking;
                            }
                            else
                            {
                                return RunType.ClientTableChunking;
                            }
                        }
                        else
                        {
                            return RunType.ClientTableChunking;
                        }
                    }
                    else
                    {
                        // A multi-table query uses WFM chunking when the function module exists
                        // and non-FM chunking otherwise.
                        if (pobjSapConnector.FMExistence)
                        {
                            return RunType.WFMTableChunking;
                        }
                        else
                        {
                            return RunType.MultiTableNonFMChunking;
                        }
                    }

                case ShuttleQuery.QueryDatasourceType.InfoSetQuery:
                    return RunType.InfosetQuery;

                case ShuttleQuery.QueryDatasourceType.LDB:
                    return RunType.LDBExecution;

                default:
                    return RunType.None;
            }
        }
        /// <summary>
        /// Writes the log after run.
        /// </summary>
        /// <param name="pobjRunLogInfoStruct">Runlog for sql server</param>
        private void WriteLogAfterRun(RunLogInfoStruct pobjRunLogInfoStruct)
        {
            // SQL Server destinations in the server-runner edition log to the runner's configured
            // log path.
            if ((_mobjResultWriter is SqlServerWriter) && _menumAppEdition == AppEdition.querySHUTTLEServerRunner)
            {
                LogManager objLogMngr = new LogManager(MobjSrvrRunnerData.LogFilePathSrvrRunner);
                objLogMngr.WriteLog(pobjRunLogInfoStruct);
            }
            else if (_menumAppEdition != AppEdition.querySHUTTLEWebService && _menumAppEdition != AppEdition.querySHUTTLEServer)
            {
                LogManager objLogMngr = new LogManager();
                objLogMngr.WriteLog(pobjRunLogInfoStruct);
            }
            else
            {
                // For the web service and server editions the log is returned to the caller.
                // RunLog holds only the latest run as text, while RunLogDetails accumulates one
                // entry per run.
                _mobjWSInterface.RunLog = ResultWriter.GetLogString(pobjRunLogInfoStruct).ToString();
                _mobjWSInterface.RunLogDetails.Add(pobjRunLogInfoStruct);
            }
        }

        /// <summary>
        /// Sends the email after run.
        /// </summary>
        /// <param name="pstrSystemName">Sap System name</param>
        /// <param name="pintActualRecordsExtractedCount">Actual record count of query</param>
        /// <param name="ptsExecutionTime">Execution time</param>
        private void SendEmailAfterRun(string pstrSystemName, int pintActualRecordsExtractedCount, TimeSpan ptsExecutionTime)
        {

            // No mail is sent when the address list is blank.
            if (!string.IsNullOrEmpty(EmailAddresses.Trim()))
            {

                // The hosted mail option sends synchronously through SendEmail and never changes
                // _isMailSent.
                if (ApplicationOptions.Instance.Mail.UseTalberenEmail)
                {
                    SendEmail objSendEmail = new SendEmail();
                    objSendEmail.FromAddress = "support@mailservice.example";
                    objSendEmail.ToAddress = this.EmailAddresses;
                    objSendEmail.EmailComponentURL = "http://apps.mailservice.example/customemail/default.aspx";
                    objSendEmail.Subject = string.Format(AthenaEngineResource.AQ_IDM_EmailSubject,
                                                                                Path.GetFileName(this.QryFileName),
                                                                                mdtmRunStartTime.ToString("MMMM, d, yyyy hh:mm tt"), pstrSystemName);
                    objSendEmail.Body = CreateBody(pintActualRecordsExtractedCount.ToString(),
                                                                    ptsExecutionTime.ToString(), pstrSystemName, string.Empty);
                    objSendEmail.Send();
                    log.Info("Email sent using talberen email.");
                }
                else
                {
                    // The SMTP path marks the mail as Sending before any work. Each failure path
                    // below sets it to SendComplete before throwing, so nothing is left waiting on
                    // a mail that will never go out.
                    this._isMailSent = MailSendingState.Sending;

                    MailMessage objEmail = new MailMessage();

                    string strAttachmentError = string.Empty;
                    SmtpClient objSmtp;

                    try
                    {
                        if (string.IsNullOrEmpty(ApplicationOptions.Instance.Mail.Host))
                            throw new ShuttleQuery.AthenaQueryException("Invalid Exchange Server name.");

                        // The host is pinged with a 3000 ms timeout. A host that does not answer
                        // is treated like a missing host name and reported as an invalid Exchange
                        // server parameter.
                        Ping objPing = new Ping();
                        PingReply objReply = objPing.Send(ApplicationOptions.Instance.Mail.Host, 3000);
                        if (objReply.Status != IPStatus.Success)
                            throw new ShuttleQuery.AthenaQueryException("Invalid Exchange Server name.");

                        objSmtp = new SmtpClient(ApplicationOptions.Instance.Mail.Host, ApplicationOptions.Instance.Mail.Port);
                        objSmtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                        objSmtp.UseDefaultCredentials = true;
                        log.Info("Email being sent using user defined credentials.");
                        objEmail.From = new MailAddress(ApplicationOptions.Instance.Mail.FromEmailAddress);
                    }
                    catch (Exception oExc)
                    {
                        log.Error("Error in exchange server settings : ", oExc);
                        this._isMailSent = MailSendingState.SendComplete;
                        throw new ShuttleQuery.AthenaQueryException(AthenaEngineResource.IDM_InvalidExchangeServerParam);
                    }

                    try
                    {
                        objEmail.To.Add(this.EmailAddresses);
                        objEmail.Subject = string.Format(AthenaEngineResource.AQ_IDM_EmailSubject,
                                                                                Path.GetFileName(this.QryFileName),
                                                                                mdtmRunStartTime.ToString("MMMM, d, yyyy hh:mm tt"), pstrSystemName);

                        objEmail.IsBodyHtml = true;

                        // SQL Server results have no result file, so attaching is skipped for
                        // them.
                        if (!(_mobjResultWriter is SqlServerWriter))
                        {
                            if (this.AttachResultFile)
                            {
                                log.Info("Result file is being attached to email.");
                                try
                                {
                                    System.IO.FileInfo objInfo = new System.IO.FileInfo(_mobjResultWriter.ResultFileName);

                                    // AttachmentSizeLimit is read in units of 1,000,000 bytes. A
                                    // limit of 5 allows files up to 5,000,000 bytes. A larger file
                                    // is not attached, and the reason goes into the body instead.
                                    if (objInfo.Length > ApplicationOptions.Instance.Mail.AttachmentSizeLimit * 1000000)
                                    {
                                        strAttachmentError = AthenaEngineResource.IDM_ExceedingFileSize;
                                    }
                                    else
                                    {
                                        Attachment objAttachment = new Attachment(_mobjResultWriter.ResultFileName);
                                        objEmail.Attachments.Add(objAttachment);
                                    }
                                }
                                catch (Exception oExc)
                                {
                                    // An attachment failure does not stop the mail. The error text
                                    // is added to the body.
                                    log.Error("Error in attaching result file in mail : ", oExc);
                                    strAttachmentError = AthenaEngineResource.IDM_AttachmentError + oExc.Message;
                                }
                            }
                        }

                        objEmail.Body = CreateBody(pintActualRecordsExtractedCount.ToString(), ptsExecutionTime.ToString(), pstrSystemName, strAttachmentError);

                        // The send happens in the background. A composing error before this call
                        // throws, but a send error is not caught here.
                        this.SendMailAsynch(objSmtp, objEmail);
                    }
                    catch (Exception oExc)
                    {
                        log.Error("Error in composing mail : ", oExc);
                        this._isMailSent = MailSendingState.SendComplete;
                        throw new ShuttleQuery.AthenaQueryException(oExc.Message);
                    }
                }

            }

        }

        /// <summary>
        /// Sends the mail asynch.
        /// </summary>
        /// <param name="smtp">SMTP object</param>
        /// <param name="pobjMailMessage">Mail message</param>
        private void SendMailAsynch(SmtpClient smtp, MailMessage pobjMailMessage)
        {
            // The delegate and the message are passed as the async state, so the completion
            // callback can finish the call through the delegate and reach the message.
            DlgSendMail objDelegate = new DlgSendMail(smtp.Send);
            AsyncCallback objCallbackComplete = new AsyncCallback(SendMailCompleted);
            ArrayList objParList = new ArrayList();
            objParList.Add(objDelegate);
            objParList.Add(pobjMailMessage);

            objDelegate.BeginInvoke(pobjMailMessage, objCallbackComplete, objParList);
        }

        private void SetChunkForMultiTableAndLDBQuery(int pintRecordsToFetch,
                                                      ref int pintChunkValue, bool pblnIsThrottling)
        {
            // The upper bound comes from the mapped data through
            // CalculateApplicationMaxChunkValue.
            int intMaxChunkValue = SapDataExtractor.CalculateApplicationMaxChunkValue(this.MdtMapperData);

            // With throttling on and no chunk set, the maximum is used when all records are wanted
            // (0), or when the requested count is at least the maximum. With max 5000, 0 or 10000
            // records give 5000, while 100 records leave the chunk at 0.
            if (pintChunkValue == 0 && pblnIsThrottling == true)
            {
                if (pintRecordsToFetch == 0)
                    pintChunkValue = intMaxChunkValue;
                else
                {
                    if (pintRecordsToFetch >= intMaxChunkValue)
                        pintChunkValue = intMaxChunkValue;
                }
            }
            else
            {
                // A chunk above the maximum is lowered to the maximum only when all records are
                // wanted, or when the request is at least the chunk. With max 5000 and chunk 8000,
                // a request of 0 or 9000 gives 5000, a request of 6000 keeps 8000, and a chunk of
                // 3000 is never changed.
                if (pintChunkValue > intMaxChunkValue)
                {
                    if (pintRecordsToFetch == 0)
                        pintChunkValue = intMaxChunkValue;
                    else
                    {
                        if (pintRecordsToFetch >= pintChunkValue)
                            pintChunkValue = intMaxChunkValue;
                    }
                }
            }

        }



        #endregion

    }
}

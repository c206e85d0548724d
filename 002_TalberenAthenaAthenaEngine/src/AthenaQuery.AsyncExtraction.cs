using System;
using System.Collections;
using System.Data;
using System.Globalization;
using System.Net.Mail;
using System.Threading;
using System.Xml;
using Talberen.Athena.AthenaEngine.AppOptions;
using Talberen.Athena.AthenaEngine.Extractor;
using Talberen.Athena.AthenaEngine.QueryResultWriter;
using Talberen.Athena.AthenaEngine.Resource;
using Talberen.Athena.AthenaEngine.ShuttleQuery;

namespace Talberen.Athena.AthenaEngine
{
    public partial class AthenaQuery
    {
        /// <summary>
        /// Callback for the Mail sending method.
        /// </summary>
        /// <param name="result"></param>
        private void SendMailCompleted(IAsyncResult result)
        {
            // This callback runs on a thread-pool thread, so the application's language is set
            // again here before anything culture-dependent happens, such as resource strings in
            // the log.
            string applicationDefaultCulture = AppDefaultsOptions.GetLocale(ApplicationOptions.Instance.ApplicationDefault.DefaultLaunguage);
            Thread.CurrentThread.CurrentCulture = new CultureInfo(applicationDefaultCulture);
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(applicationDefaultCulture);

            ArrayList alResult = (ArrayList)result.AsyncState;
            DlgSendMail objDlgSendMail = (DlgSendMail)alResult[0];

            try
            {
                // Any error from the send surfaces from EndInvoke and is turned into the Failed
                // state instead of being thrown on the pool thread.
                objDlgSendMail.EndInvoke(result);
                _isMailSent = MailSendingState.SendComplete;
            }
            catch (Exception ex)
            {
                log.Error("Error in sending mail : ", ex);
                _isMailSent = MailSendingState.Failed;
            }
            finally
            {
                // Attachments are released whether the send succeeded or failed, so that the
                // attached result files are not left open.
                MailMessage m = alResult[1] as MailMessage;
                if (m != null && m.Attachments != null)
                    foreach (Attachment attach in m.Attachments)
                        attach.Dispose();
            }
        }

        /// <summary>
        /// This is the save call used to save additional properties, such as sequence,
        /// result type etc, in xml format.
        /// The datatables that are extracted are merged in a Dataset, which
        /// is finally written into the template file in xml format
        /// </summary>
        /// <param name="xt">Pointer to the text file Object </param>
        private void SaveWithoutPreSaveOperations(XmlTextWriter xt)
        {
            DataSet dsMerge = new DataSet();
            DataTable dtHeader = new DataTable();
            DataTable dtRunInfo = new DataTable();
            DataTable dtFieldList = new DataTable();
            DataTable dtAdvanceRunInfo = new DataTable();
            DataTable dtMapperData = new DataTable();
            DataTable dtFieldListData = new DataTable();
            DataTable dtVisualInfo = new DataTable();

            // Every table is copied because a DataTable can belong to only one DataSet. Adding the
            // live tables would fail or take them away from their owners.
            dtHeader = mdtHeader.Copy();
            dtRunInfo = MobjRunInfo.GetRunInfoTable().Copy();
            dtAdvanceRunInfo = mdtAdvanceRunInfo.Copy();
            dtMapperData = MobjResultWriter.GetWriterData().Copy();
            dtFieldListData = MobjFieldList.GetFieldListDatatable(MobjHeader.QueryType).Copy();

            // When no join list exists, an empty table is still added. The copied tables get no
            // explicit names, so they take whatever TableName the source tables carried.
            if (_mobjVisualInfo.ListOfJoin != null)
                dtVisualInfo = MobjVisualInfo.GetJoinInfoDatatable();

            dsMerge.Tables.Add(dtHeader);
            dsMerge.Tables.Add(dtRunInfo);
            dsMerge.Tables.Add(dtAdvanceRunInfo);
            dsMerge.Tables.Add(dtMapperData);
            dsMerge.Tables.Add(dtFieldListData);
            dsMerge.Tables.Add(dtVisualInfo);

            // For InfoSet queries only, the non-output field data is added as an extra table. The
            // written XML therefore has one more table for that query type.
            if (MobjHeader.QueryType == QueryDatasourceType.InfoSetQuery)
            {
                // To add non output fields data of info set as a table to dataset so that it is availble in XML file
                DataTable dt = new DataTable();
                dt = _mdtQueryNonOutputData.Copy();
                dsMerge.Tables.Add(dt);
            }
            // AcceptChanges clears the row states, so the XML holds plain current values and not
            // diffgram-style change tracking.
            dsMerge.AcceptChanges();
            // The schema is written along with the data so that the tables can later be read back
            // with their column types intact.
            dsMerge.WriteXml(xt, XmlWriteMode.WriteSchema);
        }
        /// <summary>
        /// Extracts the trace from the sap and writes to the log.txt
        /// </summary>
        /// <param name="pobjExtractor">Contains the pointer to the extractor object</param>
        /// <param name="pstrQueryID">Contains the query ID used in the run</param>
        /// <returns></returns>
        private bool ExtractAndWriteTrace(SapDataExtractor pobjExtractor, string pstrQueryID)
        {
            try
            {
                QueryResultDetail objSQD = null;

                // This reuses the chunk call to fetch the trace. Chunk number 0 with a null result
                // detail asks only for the trace text.
                string strTrace = pobjExtractor.ContinueForNextChunk(ref objSQD,
                         MobjAdvanceRunInfo.WriteTraceOfRun, pstrQueryID, 0, false, false);

                // For a SQL Server destination, the trace is kept only for run-now jobs and is
                // otherwise dropped. A server runner collects the trace in memory when tracing is
                // on. In every other case, the trace goes to the trace file, and that write's
                // result becomes the return value.
                if (MobjResultWriter is SqlServerWriter)
                {
                    if (MobjSrvrRunnerData.IsRunNow)
                        MobjSrvrRunnerData.SapTrace = strTrace;
                }
                else if (ServerRunner != null && ServerRunner.WriteTraceOfRun)
                    ServerRunner.SAPTrace = ServerRunner.SAPTrace + strTrace;
                else
                    return WriteTrace(strTrace);
            }
            catch (Exception ex)
            {
                log.Error("Error in extracting trace : ", ex);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Extracts and reads the query data from SAP with the speciifed chunkSize. It continues reading the data until the
        /// complete query result is fetched. Whenever it reads a chunk it simultaneously writes that chunk data into the
        /// output as well.
        /// Whereas it does not call extract method to exract data if RowSkipIndex is -1. Otherwise, it uses GetQueryResult
        /// Method to continue reading and non-asynchroniously, writes the data correspondingly.
        /// </summary>
        /// <param name="objExtractor">The RFC/ODBC DataSource/Connection specific Extractor</param>
        /// <param name="pobjRunInfo">Total Query Result related information from database</param>
        /// <param name="pintRowCount">Number of rows to be fetched in a chunk (used for Chunking)</param>
        /// <param name="pintRowSkipIndex">Number of rows to be skipped for Chunking == 0 (No Chukning)</param>
        /// <param name="pintExecutionTimeout">Set to 120 currently.</param>
        /// <param name="penumQueryResult">Enum to specify a functionality like QueryRun/GetNoOfRecords</param>
        /// <param name="pstrQueryID">generatec chunk query id used to identify record on server</param>
        /// <param name="pobjReportType">Object of Result writer</param>
        /// <param name="pstrSystemName">SystemName to get fieldAuthorization error display</param>
        /// <param name="pblnTerminateMainCall">Denote the status of the call: true/false</param>
        /// <param name="pstrConversationId">SharePoint conversation identified for wfm/webservice calls</param>
        /// <param name="pblnNoRecFound">Boolean that decides whether SapDataEx is to be called to create filter string</param>
        /// <param name="pstrErr_NoRecFound">contains filter and authorization strings</param>
        /// <returns>Returns the record count written to the destination</returns>
        private int GetAndWriteQueryResultForMultiAsync(SapDataExtractor objExtractor, ShuttleQuery.RunInfo pobjRunInfo, int pintRowCount, int pintRowSkipIndex, int pintExecutionTimeout, QueryResult penumQueryResult,
            string pstrQueryID, ResultWriter pobjResultWriter, string pstrSystemName, out bool pblnTerminateMainCall, string pstrConversationId,
            out bool pblnNoRecFound, out string pstrErr_NoRecFound)
        {
            QueryResultDetail objQueryResultDetail = null;
            int intRecordCount = 0;
            pblnTerminateMainCall = false;
            pblnNoRecFound = false;
            pstrErr_NoRecFound = string.Empty;
            int intAbortCalled = 0;

            // A positive skip index selects server chunking; zero or negative takes the
            // single-fetch path below.
            if (pintRowSkipIndex > 0) //chunking
            {
                DlgGetQueryResult dlgGetQueryResult = new DlgGetQueryResult(objExtractor.GetQueryResult);

                //Creates an object containing the required variable set to be passed to the Extractor Method.
                ExtractorInputDetail objExtractorInput = new ExtractorInputDetail(pobjRunInfo, pintRowCount, pintRowSkipIndex,
                                            pintExecutionTimeout, penumQueryResult, MenumAppEdition, pstrQueryID, MobjAdvanceRunInfo,
                                MobjFieldList, _mdtQueryNonOutputData, MobjSrvrRunnerData.SqlQueryText, ServerRunner, UseEncoding, pstrConversationId, MobjSrvrRunnerData.FieldAuthorizationTable, MobjVisualInfo);

                IAsyncResult handleGetqueryResult = dlgGetQueryResult.BeginInvoke(objExtractorInput, null, null);
                log.Info("Main call sent for server chunking.");
                bool blnContinueMainCall = true;
                int intChunkNo = 0; //ongoing chunk num.

                // The extractor sets IsMainWFMCallSent from the other thread once the main call
                // has gone out. The loop spins until that happens or the main call finishes first,
                // for example by failing early.
                while (!objExtractor.IsMainWFMCallSent && !handleGetqueryResult.IsCompleted)
                {
                    // An abort before the main call is sent only sets the stop flag on the
                    // extractor. No abort is sent to SAP, and the method waits for the main call
                    // to end.
                    if (_stopDataExtraction)
                    {
                        objExtractor.StopDataExtraction = true;
                        try
                        {
                            // This busy-wait keeps updating the status and the running icon until
                            // the background call returns. It does not sleep.
                            while (!handleGetqueryResult.IsCompleted)
                            {
                                OnRunTaskStatus(RunTaskStatus.abortingQuery, AthenaEngineResource.AQ_IDM_AbortingQuery);
                                StartShowRunningIcon(this, ShowRunningIconOptions.Show);
                            }
                            objQueryResultDetail = dlgGetQueryResult.EndInvoke(handleGetqueryResult);
                        }
                        catch (SapExtractorException ex)
                        {
                            log.Error("SAP Extraction error in getting the query result details : ", ex);
                        }
                        // No result exists at this point, so the run is marked as no-records,
                        // which suppresses the filter/authorization message. Zero is returned.
                        pblnNoRecFound = true; //to avoid filterstring msg, as queryresult is null.
                        return 0;
                    }
                    else
                        StartShowRunningIcon(this, ShowRunningIconOptions.Show);
                }

                /*
                 * Main call (asynch) will send by other thread, hence we need to check with the main call has sent
                 * or not and, if it has sent we will block next call to send to extract output untill
                 * some amount of records are created and ready on the server to fetch
                 */
                if (!objExtractor.IsMainWFMCallSent)
                {
                    if (objExtractor.QueryRunException != null && objExtractor.QueryRunException.Length > 0)
                        throw new AthenaQueryException(objExtractor.QueryRunException);
                }
                //to avoid data extract if no data created.
                objExtractor.IsMainWFMCallSent = false;

                //system sleep added to avoid no data exist on first call
                Thread.Sleep(1500);
                log.Info("1.5 seconds sleep completed");

                while (blnContinueMainCall)
                {
                    if (_stopDataExtraction)
                    {
                        try
                        {
                            if (!handleGetqueryResult.IsCompleted)
                            {
                                // The abort request is counted so that a throwing abort can be
                                // retried.
                                intAbortCalled += 1;
                                OnRunTaskStatus(RunTaskStatus.abortingQuery, AthenaEngineResource.AQ_IDM_AbortingQuery);
                                objExtractor.TriggerAbortQueryInSAP(pstrQueryID);

                                //added to check if abort should have thrown error or not
                                try
                                {
                                    while (!handleGetqueryResult.IsCompleted)
                                    {
                                        OnRunTaskStatus(RunTaskStatus.abortingQuery, AthenaEngineResource.AQ_IDM_AbortingQuery);
                                        StartShowRunningIcon(this, ShowRunningIconOptions.Show);
                                    }
                                    objQueryResultDetail = dlgGetQueryResult.EndInvoke(handleGetqueryResult);
                                }
                                catch (SapExtractorException ex)
                                {
                                    log.Error("SAP Extraction error in getting the query result details : ", ex);
                                }
                            }
                        }
                        catch
                        {
                            // If the abort itself throws, the outer loop runs again and retries
                            // while at most three attempts have been made. After that, the loop
                            // falls through and returns.
                            if (intAbortCalled <= 3)
                                continue;
                        }

                        // If the abort happens before any chunk is written, the run is treated as
                        // no-records, so no filter message is built. After that point, the count
                        // written so far is returned.
                        if (intChunkNo == 0) //to avoid filterstring msg, as queryresult is null.
                        {
                            pblnNoRecFound = true;
                            return 0;
                        }

                        return intRecordCount;
                    }
                    else
                    {
                        OnRunTaskStatus(RunTaskStatus.infoextraction, AthenaEngineResource.IDS_ExtractDataiFromSAP);

                        DlgGetChunkResult dlgGetChunkResult = new DlgGetChunkResult(objExtractor.ContinueForNextChunk);
                        // Chunk numbers sent to the server start at 1, while intChunkNo counts the
                        // chunks already written, starting at 0.
                        IAsyncResult handleGetChunkResult = dlgGetChunkResult.BeginInvoke(ref objQueryResultDetail,
                                                                        false, pstrQueryID, intChunkNo + 1, false, UseEncoding, null, null);
                        log.Info("Call sent for data extraction of chunk number " + intChunkNo.ToString());
                        while (!handleGetChunkResult.IsCompleted)
                            StartShowRunningIcon(this, ShowRunningIconOptions.Show);

                        try
                        {
                            dlgGetChunkResult.EndInvoke(ref objQueryResultDetail, handleGetChunkResult);
                        }
                        catch (SapExtractorException ex)
                        {
                            log.Error("Error while extracting data for the above specified chunk number : ", ex);
                            // The terminate flag is set before throwing so that the caller knows
                            // the server-side main call must be ended as well.
                            pblnTerminateMainCall = true;
                            throw new AthenaQueryException(ex.Message);
                        }
                        catch (Exception ex)
                        {
                            log.Error("Error while extracting data for the above specified chunk number : ", ex);
                            pblnTerminateMainCall = true;
                            throw new AthenaQueryException(ex.Message);
                        }

                        // The server's ContinueForNextChunk value decides whether the loop runs
                        // again. It is overridden only for the dummy-row case and for the Excel
                        // row limit.
                        blnContinueMainCall = objQueryResultDetail.ContinueForNextChunk;
                        //to avoid writing a blank record to output.
                        if (!blnContinueMainCall && objQueryResultDetail.IntRecordCount == 1 &&
                            ((DifferentDataTableCollection)
                                  (objQueryResultDetail.AlQueryResult[0])).GetRowData(0) == "DUMMY") //check for blank record. 
                        {
                            log.Info("Dummy record found.");
                            if (objExtractor.QueryRunException != null && objExtractor.QueryRunException.Length > 0)
                                throw new AthenaQueryException(objExtractor.QueryRunException);
                            // This wait plus forcing the loop to continue makes the same chunk
                            // number be requested again, because intChunkNo is not advanced on
                            // this path.
                            Thread.Sleep(1500);
                            blnContinueMainCall = true;
                        }
                        else
                        {
                            // An empty result is reported as "no records" only when it is the very
                            // first chunk. An empty later chunk just ends the loop with the count
                            // gathered so far.
                            if (blnContinueMainCall == false && intChunkNo == 0 && objQueryResultDetail.IntRecordCount == 0)
                            {
                                //ERPConnect may or may not throw an error. checking for the result is required if its continues or not for next chunk.
                                string str = objExtractor.CreateFilterAuthString();
                                pblnNoRecFound = true;
                                pstrErr_NoRecFound = HandleNoRecordFoundError(pstrSystemName, str);
                                return 0;
                            }

                            intChunkNo++;
                            intRecordCount += objQueryResultDetail.IntRecordCount;
                            // The writer's chunk index is zero-based, so it lags one behind the
                            // incremented intChunkNo. For example, the first written chunk gives
                            // intChunkNo 1 and index 0.
                            pobjResultWriter.ChunkWritingSpecs.CurrentChunkIndex = intChunkNo - 1;
                            OnRunTaskStatus(RunTaskStatus.infowriting, AthenaEngineResource.IDS_WriteDataToOutput);
                            // Every chunk is passed with the last-chunk flag set to true, whatever
                            // its actual position.
                            WriteDataAsyn(objQueryResultDetail, pobjResultWriter, true);

                            //check for excel row limit reached
                            ExcelWriter excelWriter = pobjResultWriter as ExcelWriter;
                            // Once the sheet's row limit is hit, extraction stops and the rows
                            // that did not fit are subtracted from the count. For example, 70,000
                            // fetched with 4,464 over the limit reports 65,536.
                            if (excelWriter != null && excelWriter.ExcelRowLimitExceeded)
                            {
                                pblnTerminateMainCall = true;
                                blnContinueMainCall = false;
                                intRecordCount -= excelWriter.WriteReportLimitExceededCount;
                            }
                        }
                    }
                }
            }
            else //for no-chunking
            {
                objQueryResultDetail = GetQueryResultAsyn(objExtractor, MobjRunInfo, pintRowCount,
                                                                        0, pintExecutionTimeout,
                                                                        QueryResult.QueryRun, pstrQueryID);
                // A null result is accepted here only when the user aborted. Otherwise a null
                // result would fail at the next check.
                if (_stopDataExtraction && objQueryResultDetail == null)
                {
                    pblnNoRecFound = true; //to avoid filterstring msg, as queryresult is null.
                    return 0;
                }

                // A missing result list and a record count of zero or less are both treated as no
                // records found, and the filter/authorization text is built for the message.
                if (objQueryResultDetail.AlQueryResult == null || objQueryResultDetail.IntRecordCount <= 0)
                {
                    string str = objExtractor.CreateFilterAuthString();
                    pblnNoRecFound = true;
                    pstrErr_NoRecFound = HandleNoRecordFoundError(pstrSystemName, str);
                    return 0;
                }

                intRecordCount = objQueryResultDetail.IntRecordCount;
                OnRunTaskStatus(RunTaskStatus.infowriting, AthenaEngineResource.IDS_WriteDataToOutput);
                WriteDataAsyn(objQueryResultDetail, pobjResultWriter, true);

                //check for excel row limit reached
                ExcelWriter excelWriter = pobjResultWriter as ExcelWriter;
                if (excelWriter != null && excelWriter.ExcelRowLimitExceeded)
                {
                    pblnTerminateMainCall = true;
                    intRecordCount -= excelWriter.WriteReportLimitExceededCount;
                }
            }
            return intRecordCount;
        }
        /// <summary>
        /// This is a wrapper method for calling the extraction method asynchronously.
        /// This is used when we are not doing chunking ie; RowSkipIndex = -1
        /// </summary>
        /// <param name="objExtractor">Extractor Object</param>
        /// <param name="pobjRunInfo">RunInfo of query</param>
        /// <param name="pintRowCount">RowCount for the extractor method</param>
        /// <param name="pintRowSkipIndex">RowSkipIndex for the extractor method</param>
        /// <param name="pintExecutionTimeout">ExecutionTimeout for the extractor method</param>
        /// <param name="penumQueryResult">QueryResult mode for the extractor method</param>
        /// <param name="pstrQueryID">The ID for the query</param>
        /// <returns>The query result detail</returns>
        private QueryResultDetail GetQueryResultAsyn(SapDataExtractor objExtractor, ShuttleQuery.RunInfo pobjRunInfo, int pintRowCount,
                                                        int pintRowSkipIndex, int pintExecutionTimeout,
                                                        QueryResult penumQueryResult, string pstrQueryID)
        {
            QueryResultDetail objQueryResultDetail = null;

            DlgGetQueryResult dlgGetQueryResult = new DlgGetQueryResult(objExtractor.GetQueryResult);
            ExtractorInputDetail objExtractorInput = new ExtractorInputDetail(pobjRunInfo, pintRowCount, pintRowSkipIndex,
                                                            pintExecutionTimeout, penumQueryResult, MenumAppEdition, pstrQueryID, MobjAdvanceRunInfo,
                                                            MobjFieldList, _mdtQueryNonOutputData, MobjSrvrRunnerData.SqlQueryText, ServerRunner, UseEncoding, string.Empty, MobjSrvrRunnerData.FieldAuthorizationTable, MobjVisualInfo);
            IAsyncResult result = dlgGetQueryResult.BeginInvoke(objExtractorInput, null, null);
            int intAbortCalled = 0;
            bool isAbortCalled = false;
            // This loop polls without sleeping. The current stop flag is copied to the extractor
            // on each pass.
            while (!result.IsCompleted)
            {
                objExtractor.StopDataExtraction = _stopDataExtraction;
                if (!_stopDataExtraction)
                {
                    OnRunTaskStatus(RunTaskStatus.infoextraction, AthenaEngineResource.IDS_ExtractDataiFromSAP);
                    StartShowRunningIcon(this, ShowRunningIconOptions.Show);
                }
                else
                {
                    try
                    {
                        // In the single-fetch path, the abort is sent to SAP only for the WFM
                        // extractor and only once per call, because isAbortCalled stays true after
                        // the first success. If the abort throws, it is retried on later loop
                        // passes, up to three attempts in all.
                        if (!isAbortCalled && intAbortCalled < 3 && objExtractor is WFMDataExtractor)
                        {
                            intAbortCalled++;
                            objExtractor.TriggerAbortQueryInSAP(pstrQueryID);
                            isAbortCalled = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error("Aborting query has thorwn exception :", ex);
                        if (intAbortCalled < 3)
                        {
                            log.Info("Attempting abort number" + intAbortCalled);
                        }
                    }
                    OnRunTaskStatus(RunTaskStatus.abortingQuery, AthenaEngineResource.AQ_IDM_AbortingQuery);
                    StartShowRunningIcon(this, ShowRunningIconOptions.Show);
                }
            }
            try
            {
                objQueryResultDetail = dlgGetQueryResult.EndInvoke(result);
            }
            catch (SapExtractorException ex)
            {
                log.Error("SAP Extraction error in getting the query result details : ", ex);
                // Once an abort has been sent, an extraction error is expected. It is logged and
                // swallowed, and the method returns null, which the caller reads as aborted.
                if (!isAbortCalled)
                    throw new AthenaQueryException(ex.Message);
            }
            catch (Exception ex)
            {
                log.Error("Error in getting the query result details : ", ex);
                if (!isAbortCalled)
                    throw new AthenaQueryException(ex.Message);
            }
            return objQueryResultDetail;
        }
        /// <summary>
        /// This method is a wrapper for writing the result asynchronously.
        /// </summary>
        /// <param name="pobjQueryResultDetail">Contains the query result information</param>
        /// <param name="pobjReportType">Object of the Result writer</param>
        /// <param name="pblnLastChunk">true if it is the last chunk</param>
        /// <returns>true if method succesfully executed</returns>
        private bool WriteDataAsyn(QueryResultDetail pobjQueryResultDetail, ResultWriter pobjResultWriter,
             bool pIsLastChunk)
        {
            bool blnSuccess = false;
            IAsyncResult handle = null;
            // The web-service edition keeps the result as XML text in memory instead of writing to
            // a destination.
            if (!MenumAppEdition.Equals(AppEdition.querySHUTTLEWebService))
            {
                DlgWriteData dlgWriteData = new DlgWriteData(WriteData);
                handle = dlgWriteData.BeginInvoke(pobjQueryResultDetail, pobjResultWriter, pIsLastChunk, null, null);
                log.Info("Call sent for asynch data extraction");
                // This waits by polling while the write runs on the pool thread, refreshing the
                // status and icon. Writer errors are rewrapped as AthenaQueryException with only
                // the message kept.
                while (!handle.IsCompleted)
                {
                    OnRunTaskStatus(RunTaskStatus.infowriting, AthenaEngineResource.IDS_WriteDataToOutput);
                    StartShowRunningIcon(this, ShowRunningIconOptions.Show);
                }
                try
                {
                    blnSuccess = dlgWriteData.EndInvoke(handle);
                }
                catch (ResultWriterException ex)
                {
                    log.Error("ResultWriter error in writing result details : ", ex);
                    throw new AthenaQueryException(ex.Message);
                }
                catch (Exception ex)
                {
                    log.Error("Error in writing result details : ", ex);
                    throw new AthenaQueryException(ex.Message);
                }
            }
            else
            {
                DlgWriteDataInMemory dlgWriteData = new DlgWriteDataInMemory(WriteDataInMemory);
                handle = dlgWriteData.BeginInvoke(pobjQueryResultDetail, pobjResultWriter, pIsLastChunk, null, null);
                log.Info("Call sent for asynch data writing");
                while (!handle.IsCompleted)
                {
                    StartShowRunningIcon(this, ShowRunningIconOptions.Show);
                }
                try
                {
                    // The first chunk is appended whole and becomes the outer document that later
                    // chunks are spliced into.
                    if (_mobjWSInterface.QueryDataAsXML.Length == 0)
                    {
                        _mobjWSInterface.QueryDataAsXML.Append(dlgWriteData.EndInvoke(handle));
                    }
                    else
                    {
                        // The XML built so far already ends with the closing "</NewDataSet>" tag,
                        // so each later chunk is inserted just before that tag and the document
                        // stays one well-formed root. This only holds if the first chunk's output
                        // ends with exactly that tag and nothing after it.
                        _mobjWSInterface.QueryDataAsXML.Insert(_mobjWSInterface.QueryDataAsXML.Length - "</NewDataSet>".Length, dlgWriteData.EndInvoke(handle) + "\r\n");
                    }
                    blnSuccess = true;
                }
                catch (ResultWriterException ex)
                {
                    log.Error("ResultWriter error in writing result details : ", ex);
                    throw new AthenaQueryException(ex.Message);
                }
                catch (Exception ex)
                {
                    log.Error("Error in writing result details : ", ex);
                    throw new AthenaQueryException(ex.Message);
                }
            }

            return blnSuccess;
        }
        /// <summary>
        /// Wrapper method to get the chunk data asynchronously
        /// </summary>
        /// <param name="pobjExtractor">Pointer to the extractor object</param>
        /// <param name="pintChunkValue">Chunk number of the result to be extracted</param>
        /// <param name="pintRowSkipindex">Chunk size</param>
        /// <returns>The requested chunk in QueryResultDetail object</returns>
        private QueryResultDetail GetChunkDataAsyn(SapDataExtractor pobjExtractor, int pintChunkValue,
                                                                                                                                                                        int pintRowSkipindex)
        {
            IAsyncResult objLoadResult = null;
            // The chunk is read from the local SQLite store on a background thread while this
            // thread keeps the UI status updated.
            DlgGetDataFromSQLLite objDlgGetDataFromSQLite = new DlgGetDataFromSQLLite(this.GetChunkFromSQLLite);
            objLoadResult = objDlgGetDataFromSQLite.BeginInvoke(pobjExtractor, pintChunkValue, pintRowSkipindex, null, null);
            log.Info("Call sent for asynch data extraction");
            while (!objLoadResult.IsCompleted)
            {
                OnRunTaskStatus(RunTaskStatus.infoextraction, AthenaEngineResource.IDS_ExtractDataiFromSAP);
                StartShowRunningIcon(this, ShowRunningIconOptions.Show);
            }
            try
            {
                return (QueryResultDetail)objDlgGetDataFromSQLite.EndInvoke(objLoadResult);
            }
            catch (SapExtractorException ex)
            {
                log.Error("Extractor error in writing result details : ", ex);
                throw new AthenaQueryException(ex.Message);
            }
            catch (Exception ex)
            {
                log.Error("Error in extracting result details from SQLLite : ", ex);
                throw new AthenaQueryException(ex.Message);
            }
        }

        private int GetNoOfRecordAsyn(SapDataExtractor objExtractor)
        {
            int intTotalRowCount = 0;
            DlgGetNoOfRecords dlgGetNoOfRecords = new DlgGetNoOfRecords(objExtractor.GetQueryResultNoOfRecords);

           
            // A timeout of 120 is passed with zero row count and skip index.
            ExtractorInputDetail objExtractorInput = new ExtractorInputDetail(MobjRunInfo, 0, 0, 120,
                                                            QueryResult.QueryRun, MenumAppEdition, string.Empty,
                                                            MobjAdvanceRunInfo, MobjFieldList, _mdtQueryNonOutputData, MobjSrvrRunnerData.SqlQueryText, ServerRunner, false, string.Empty, MobjSrvrRunnerData.FieldAuthorizationTable, MobjVisualInfo);

            // Before counting, WFM runs check the left join table for null values. If a warning
            // handler is attached and declines, the run is aborted by throwing.
            if (this.OnAthenaEngineWarnings != null && objExtractor is WFMDataExtractor)
            {
                string talbeName = CheckNullinLeftTable(objExtractor,120);
                if (!string.IsNullOrEmpty(talbeName))
                {
                    if (!OnAthenaEngineWarnings(this, new AthenEngineWarningsEventArgs(talbeName, WarningType.LeftJoinNullValue)))
                    {
                        throw new Exception(AthenaEngineResource.IDM_RunAborted);
                    }
                }
            }
            //Changed the call to call it with no timeout
            IAsyncResult objLoadResult = dlgGetNoOfRecords.BeginInvoke(objExtractorInput, null, null);
            while (!objLoadResult.IsCompleted)
            {
                StartShowRunningIcon(this, ShowRunningIconOptions.Show);
            }
            try
            {
                intTotalRowCount = dlgGetNoOfRecords.EndInvoke(objLoadResult);
            }
            catch (SapExtractorException ex)
            {
                log.Error("SAP Extracion error in getting max number of records : ", ex);
                throw new AthenaQueryException(ex.Message);
            }
            catch (Exception ex)
            {
                log.Error("Error in getting max number of records : ", ex);
                throw new AthenaQueryException(ex.Message);
            }
            return intTotalRowCount;
        }

        /// <summary>
        /// This is a wrapper method for the calling on clear undeleted chunks on server asynchronously
        /// </summary>
        /// <param name="objExtractor">Contains the pointer to the extractor object</param>
        private void ClearLingeringChunksOnServerAsync(SapDataExtractor objExtractor)
        {
            DlgClearLingeringChunk dlgClearLingeringChunk = new DlgClearLingeringChunk(objExtractor.ClearUndeletedChunksOnServer);
            // This is fire-and-forget. EndInvoke is never called, so any failure in the clean-up
            // goes unobserved, and the flag records only that the call was started.
            dlgClearLingeringChunk.BeginInvoke(null, null);
            ClearChunkCallSent = true;
        }

        private int GetInfosetQueryNoOfRecordAsyn(SapDataExtractor objExtractor)
        {
            int intTotalRowCount = 0;
            DlgGetNoOfRecords dlgGetNoOfRecords = new DlgGetNoOfRecords(objExtractor.GetQueryResultNoOfRecords);
            // InfoSet counting passes a row count of -1 and always uses the querySHUTTLE edition,
            // whatever edition is current.
            ExtractorInputDetail objExtractorInput = new ExtractorInputDetail(MobjRunInfo, -1, 0, 120,
                                                    QueryResult.QueryRun, AppEdition.querySHUTTLE, string.Empty,
                                                    MobjAdvanceRunInfo, MobjFieldList, _mdtQueryNonOutputData, MobjSrvrRunnerData.SqlQueryText, ServerRunner, false, string.Empty, MobjSrvrRunnerData.FieldAuthorizationTable, MobjVisualInfo);
            IAsyncResult objLoadResult = dlgGetNoOfRecords.BeginInvoke(objExtractorInput, null, null);
            while (!objLoadResult.IsCompleted)
            {
                StartShowRunningIcon(this, ShowRunningIconOptions.Show);
            }
            try
            {
                intTotalRowCount = dlgGetNoOfRecords.EndInvoke(objLoadResult);
            }
            catch (SapExtractorException ex)
            {
                log.Error("SAP Extracion error in getting max number of records for Infoset/Query : ", ex);
                throw new AthenaQueryException(ex.Message);
            }
            catch (Exception ex)
            {
                log.Error("Error in getting max number of records for Infoset/Query : ", ex);
                throw new AthenaQueryException(ex.Message);
            }
            return intTotalRowCount;
        }
        /// <summary>
        /// This function does all neccessary tasks that are performed after 
        /// query execution has been done successfully
        /// 1. Give file name for said Excel destination
        /// 2. Log details to user database
        /// 3. Save and close file based on user option
        /// 4. else lock the file so that user dose not accidently overwrite the file
        /// 5. Unlock file for modifications if enabled
        /// </summary>
        /// <param name="tempRunLogInfoStruct">The log info to be logged</param>
        /// <param name="pobjReportType">Object of the result writer</param>
        private void PerformFinishingTasks(RunLogInfoStruct tempRunLogInfoStruct,
                                                        ResultWriter pobjResultWriter,
                                             bool pblnLinkScenario)
        {
            if (!MenumAppEdition.Equals(AppEdition.querySHUTTLEWebService))
            {
                if (pobjResultWriter is ExcelWriter)
                    ((ExcelWriter)pobjResultWriter).WriteExcelFormulas(MdtMapperData, tempRunLogInfoStruct.NumberOfRecords);

                // When the result is to be attached to mail, an Excel result is always saved and
                // closed, with the link scenario off.
                if (AttachResultFile && (pobjResultWriter is ExcelWriter))
                    pobjResultWriter.PerformFinishingTasks(true, tempRunLogInfoStruct, false);
                else
                    pobjResultWriter.PerformFinishingTasks(MobjAdvanceRunInfo.SaveAndClose,
                                         tempRunLogInfoStruct, pblnLinkScenario);

                // A non-Excel result is opened for the user only when it is neither
                // saved-and-closed nor attached. An Excel result that is not saved stays open
                // through its own finishing tasks.
                if ((MobjAdvanceRunInfo.SaveAndClose || AttachResultFile) && pobjResultWriter is ExcelWriter)
                {
                    ((ExcelWriter)pobjResultWriter).SaveAsWorksheet(pobjResultWriter.ResultFileName);
                    ((ExcelWriter)pobjResultWriter).Close(true);
                }
                else if (!MobjAdvanceRunInfo.SaveAndClose && !AttachResultFile && !(pobjResultWriter is ExcelWriter))
                    pobjResultWriter.OpenResultFile(true, pblnLinkScenario);
            }
        }

        /// <summary>
        /// This is a wrapper method for CheckForDataExistence method executed asynchronously.
        /// </summary>
        /// <param name="pobjResultWriter">Gets the pointer of Result writer</param>
        /// <param name="pintTotalRowCount">Max-record count derived prior to this wrapper call</param>
        /// <returns></returns>
        private DataOverwriteOptions CheckForDataExistence(out ResultWriter pobjResultWriter,
                                                                                int pintTotalRowCount)
        {
            pobjResultWriter = null;
            // The running icon is hidden while the overwrite prompt may be shown, and shown again
            // on every path except "No".
            StartShowRunningIcon(this, ShowRunningIconOptions.Hide);
            // The warning is raised only when the advanced run info reports an empty result source
            // and the writer finds existing data that the run would overwrite.
            if (MobjAdvanceRunInfo.IsResultSourceEmpty &&
                MobjResultWriter.DataExistenceWarning(MdtMapperData, pintTotalRowCount))
            {
                DataOverwriteEventArgs objEventArgs = new DataOverwriteEventArgs();
                if (OnDataExistenceWarning != null)
                    OnDataExistenceWarning(this, objEventArgs);

                if (objEventArgs.DataOverwrite == DataOverwriteOptions.NewFile)
                {
                    StartShowRunningIcon(this, ShowRunningIconOptions.Show);
                    // setting up new writer in case of File change
                    ResultWriter newWriter = null;
                    // Creating and validating a new writer can change the static QueryDataCanged
                    // flag, so it is saved here and restored afterwards.
                    bool curerntQueryCanged = AthenaQuery.QueryDataCanged;

                    // A writer type outside these five leaves newWriter null, and the next line
                    // then throws.
                    switch (MobjRunInfo.ResultWriterType.ToUpper())
                    {
                        case "EXCELWRITER":
                            newWriter =
                                ResultWriter.GetReportTypeObject(ResultWriterType.Excel);
                            newWriter.ResultDestination = AthenaEngineResource.AQ_IDC_Sheet1;//"Sheet1";
                            ((ExcelWriter)(newWriter)).StartRow =
                                 ((ExcelWriter)(MobjResultWriter)).StartRow;
                            ((ExcelWriter)(newWriter)).LogCellOrColumn =
                                 ((ExcelWriter)(MobjResultWriter)).LogCellOrColumn;
                            break;

                        case "ACCESSWRITER":
                            newWriter =
                                ResultWriter.GetReportTypeObject(ResultWriterType.Access);
                            newWriter.ResultDestination = AthenaEngineResource.AQ_IDC_Table1;//"Table1";
                            break;

                        case "XMLWRITER":
                            newWriter = ResultWriter.GetReportTypeObject(ResultWriterType.XML);
                            break;

                        case "TEXTWRITER":
                            newWriter =
                                ResultWriter.GetReportTypeObject(ResultWriterType.Text);
                            ((TextWriter)(newWriter)).RecordDelimeter =
                                 ((TextWriter)(MobjResultWriter)).RecordDelimeter;
                            ((TextWriter)(newWriter)).FieldDelimeter =
                                 ((TextWriter)(MobjResultWriter)).FieldDelimeter;
                            break;

                        case "SQLWRITER":
                            newWriter =
                                ResultWriter.GetReportTypeObject(ResultWriterType.SqlServer);
                            newWriter.ResultDestination = AthenaEngineResource.AQ_IDC_Table1;//"Table1";

                            break;
                    }
                    newWriter.ResultFileName = objEventArgs.NewFilename;
                    newWriter.ValidateResultWriter();
                    AthenaQuery.QueryDataCanged = curerntQueryCanged;
                    pobjResultWriter = newWriter;
                    return DataOverwriteOptions.NewFile;
                }
                else if (objEventArgs.DataOverwrite == DataOverwriteOptions.No)
                {
                    return DataOverwriteOptions.No;
                }
                else
                {
                    StartShowRunningIcon(this, ShowRunningIconOptions.Show);
                    return DataOverwriteOptions.Yes;
                }
            }
            else
            {
                StartShowRunningIcon(this, ShowRunningIconOptions.Show);
                return DataOverwriteOptions.Yes;
            }
        }

        /// <summary>
        /// Method to extract the chunk from SQLLite file asynchroniously
        /// </summary>
        /// <param name="pobjExtractor">Contains the pointer to Extractor object</param>
        /// <param name="pintChunkValue">The chunk assigned to the chunk to be extracted</param>
        /// <param name="pintRowSkipindex">The number of records to be skipped (chunk size)</param>
        /// <returns>The object of QueryResultData</returns>
        private QueryResultDetail GetChunkFromSQLLite(SapDataExtractor pobjExtractor, int pintChunkValue,
                                                                                                                                                int pintRowSkipindex)
        {
            // This runs on a delegate thread, so the application culture is set here as well. The
            // cast assumes that the extractor is a NonFMMultiTableExtractor.
            string applicationDefaultCulture = AppDefaultsOptions.GetLocale(ApplicationOptions.Instance.ApplicationDefault.DefaultLaunguage);
            Thread.CurrentThread.CurrentCulture = new CultureInfo(applicationDefaultCulture);
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(applicationDefaultCulture);

            return ((NonFMMultiTableExtractor)pobjExtractor).GetQueryResultDetailFromDB(QueryResult.QueryRun,
                                                            pintChunkValue, pintRowSkipindex);
        }
    }
}

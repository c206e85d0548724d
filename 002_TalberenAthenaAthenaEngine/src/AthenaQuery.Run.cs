/*
 * Runs one saved query from start to finish and returns whether it, and any linked script after
 * it, completed. It first sets the thread culture and reads limits (timeout, record cap, padding
 * rights) from the source that matches the application edition. It then picks the SAP connector:
 * the one passed in, one built from an ALF file, or the parent connector of a linked chain. Next
 * it runs the pre-run checks, chooses an extractor and a RunType, and extracts and writes data in
 * chunks or in one call. Afterwards it writes the run log, e-mail and status, and the finally
 * block clears the linked-chain state, stored chunk records, ALF connections and impersonation.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.ComponentModel;
using System.Configuration;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

using Talberen.Athena.AthenaEngine.Extractor;
using Talberen.Common.SapConnectorApi;
using Talberen.Athena.AthenaEngine.AppOptions;
using Talberen.Athena.AthenaEngine.ShuttleQuery;
using Talberen.Athena.AthenaEngine.Resource;
using Talberen.Athena.AthenaEngine.QueryResultWriter;
using Talberen.Athena.AthenaEngine.LogMngr;
using Talberen.Athena.AthenaEngine.QueryFieldList;
using Talberen.Athena.AthenaEngine.Component;
using System.Data;


namespace Talberen.Athena.AthenaEngine
{
    public partial class AthenaQuery
    {
        /// <summary>
        /// Runs a query.
        /// </summary>
        public bool Run(SapConnector pobjConnector)
        {
            // result is true only when the advance run info marks the query as linked and gives a
            // non-empty linked-query path. It later decides whether this query starts a linked
            // chain, whether PerformActionOnLinkedScript runs, and whether success is reported as
            // successfulLinkQuery.
            bool result = false;
            if (_mobjAdvanceRunInfo.QueryLinked && _mobjAdvanceRunInfo.LinkedQryPath.Length > 0)
                result = true;

            // Captured before the run starts. The finally block compares it, ignoring case, with
            // the first entry of LinkedQueries to tell whether this query heads a linked chain and
            // so owns the cleanup of that chain.
            string currentQueryName = _qryFileName;

            //Linking must be successful, to set these values to true or further down the road.
            bool linkingSucesful = false;
            // Set once the trace has been written on the success path. The catch block checks it
            // so that an exception raised after that point doesn't write the same trace a second
            // time.
            bool runHasTakenPlace = false;
            // Reset at the start of every run so the status flag reflects only this run; only the
            // catch block sets it back to true.
            _errorFromEngine = false;
            // When set, the code after the switch takes the no-record path (zero count, unattended
            // log, message status) instead of the normal logging and e-mail path. noRecordMessage
            // carries the text built by HandleNoRecordFoundError.
            bool noRecordsFetch = false;
            string noRecordMessage = string.Empty;
            this.IsMailSent = MailSendingState.SendComplete;
            // The locale comes from the default language option and is applied to both
            // CurrentCulture and CurrentUICulture. Number and date formatting later in the run
            // follow it, which is why the separators and date format are written to the log just
            // below.
            string language = AppDefaultsOptions.GetLocale(ApplicationOptions.Instance.ApplicationDefault.DefaultLaunguage);
            Thread.CurrentThread.CurrentCulture = new
                 System.Globalization.CultureInfo(language);
            Thread.CurrentThread.CurrentUICulture = new
                 System.Globalization.CultureInfo(language);

            mdtmRunStartTime = DateTime.Now;
            log.Info("Application options - Is regional selected: " + ApplicationOptions.Instance.SAPDefault.UseRegionalSettings.ToString());
            log.Info("Regional culture : " + Thread.CurrentThread.CurrentCulture.ToString());
            log.Info("Current culture Number Decimal Seprator : " + Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator.ToString());
            log.Info("Current culture Number group Seprator : " + Thread.CurrentThread.CurrentCulture.NumberFormat.NumberGroupSeparator.ToString());
            log.Info("Application options date format : " + ApplicationOptions.Instance.SAPDefault.DateFormat);

            // The connector that extraction actually uses. It may differ from pobjConnector when
            // an ALF file or the parent of a linked chain supplies the connection, and the finally
            // block closes it only in the ALF case.
            SapConnector pobjFMsapConnector = null;
            AthenaEngine.Extractor.SapDataExtractor pobjSAPDataExtractor = null;
            AthenaEngine.Extractor.NonFMDataExtractor pobjNonFMSAPExtractor = null;
            // Chunk size taken from the advance run info. A value of zero or less means no
            // explicit size; the run type branches below may replace it with an optimum or capped
            // value.
            int lintChunkValue = MobjAdvanceRunInfo.ChunkValue;
            int lintNoOfChunk = 0;
            int lintNoOfRecExtracted = 0;
            // Stays -1 until the run finishes. It becomes the extracted count on the normal path
            // or 0 on the no-record path, so -1 after a call means the run never reached either
            // path.
            RecordsExtractedinRun = -1;
            RunLogInfoStruct pstrRunLogInfo = new RunLogInfoStruct();
            QueryResultWriter.ResultWriter pobjCorrectResultWriter = null;

            DataOverwriteOptions pobjOverwriteDataOption;

            bool blnLastChunk = false;
            StopDataExtraction = false;
            string pstrQueryWFMID = string.Empty;
            QueryResultDetail pobjQryResultDetail = null;

            DateTime StartDate = DateTime.Now;
            bool pblnHasSpecialFields = false;
            UnDeletedChunks pobjUDChunk = null;
            UnDeletedChunks.CurrentChunkInformation pobjCurrChunkInfo = null;
            string pstrTableRFCOutputPartialPath = string.Empty;
            RunType menumRunType = RunType.None;
            // True for a SQL Server output in the ServerRunner edition that is not a Run Now. It
            // blocks the run trace from being written, both on success and in the catch block.
            bool blnNoWriteRunAsNonFM = MobjResultWriter is SqlServerWriter && _menumAppEdition == AppEdition.querySHUTTLEServerRunner && !MobjSrvrRunnerData.IsRunNow;

            // Computed from the passed connector first. It is computed again once an ALF file has
            // supplied a different connector.
            _mobjRunFormType = GetRunFormType(pobjConnector);

            try
            {
                // For a linked child run, the chain list detects loops. If this query's name is
                // already in the chain, the run stops. For example, in A→B→A the second run of A
                // finds "A" in the list and throws AQ_IDM_LoopInLinking. SQL Server output is not
                // allowed inside a chain. Otherwise the name is appended and the carried-over link
                // settings are loaded.
                if (_linkQryRun)
                {
                    OnRunTaskStatus(RunTaskStatus.linkRunStart, AthenaEngineResource.IDS_ExtractDataiFromSAP);
                    if (_mobjLinkedQryInfo.LinkedQueries.Contains(_qryFileName))
                    {
                        throw new AthenaQueryException(AthenaEngineResource.AQ_IDM_LoopInLinking);
                    }

                    if (MobjResultWriter is SqlServerWriter)
                    {
                        throw new AthenaQueryException(AthenaEngineResource.AQ_IDM_LinkQryisSQL);
                    }
                    _mobjLinkedQryInfo.LinkedQueries.Add(_qryFileName);

                    RetreiveLinkingCarrySettings();
                }
                else
                {
                    // A query that has a link path but is not yet running as a child starts a new
                    // chain with its own name and turns _linkQryRun on. From here on the checks
                    // for LinkedQueries.Count == 1 treat it as the head of the chain.
                    if (result && _mobjLinkedQryInfo != null)
                    {
                        if (_mobjLinkedQryInfo.LinkedQueries == null || _mobjLinkedQryInfo.LinkedQueries.Count == 0)
                        {
                            _mobjLinkedQryInfo.LinkedQueries = new List<string>();
                            _mobjLinkedQryInfo.LinkedQueries.Add(_qryFileName);
                            _linkQryRun = true;
                            _linkRunFail = false;
                        }
                    }
                    // Cleared on every non-child run so that a failure flag left by an earlier
                    // chain can't suppress the success message in the finally block.
                    _linkRunFail = false;
                }

                // The record count the user asked for. Zero means no explicit limit; the edition
                // cap, the SAP count or the license limit may fill it in or lower it further down.
                int numberOfRecords = MobjRunInfo.NoOfRecordsFetched;
                MobjResultWriter.AppEdition = MenumAppEdition;

                // A run needs at least one mapped output column, so an empty mapper table stops it
                // before any connection work starts.
                if (MdtMapperData.Rows.Count == 0)
                    throw new AthenaQueryException(AthenaEngineResource.SQ_IDM_NoSelectedColumn);


                if (MobjResultWriter == null)
                    throw new AthenaQueryException(AthenaEngineResource.QR_IDM_ResultSourceTypeNull);

                OnRunTaskStatus(RunTaskStatus.infoextraction, AthenaEngineResource.IDS_ExtractDataiFromSAP);

                int noOfRecordToFetch = 0;
                int clientTimeout = 0;
                bool noLimitOnRecord = false;
                _mobjRunInfo.EvaluatedSqlText = string.Empty;
                bool allowUserManagePadding = false;

                // Three branches fill the same four settings: timeout, maximum records, the
                // no-limit flag and the padding permission. ServerRunner reads them from its
                // runner data, the web service and server editions read them from ServerRunner,
                // and every other edition reads them from AdminOptions.
                if (MenumAppEdition == AppEdition.querySHUTTLEServerRunner)
                {
                    noOfRecordToFetch = MobjSrvrRunnerData.MaxNoOfRec;
                    clientTimeout = MobjSrvrRunnerData.QryExecTimeout;
                    noLimitOnRecord = MobjSrvrRunnerData.NoLimitOnNoOfRec;
                    // Partial path under the runner user folder. It is passed to UnDeletedChunks
                    // when the chunk record file is created.
                    pstrTableRFCOutputPartialPath = MobjSrvrRunnerData .UserFolderPath + "\\";
                    // The clone of the field list is synced with the base list before runtime
                    // values are filled in, so the values land on the current field set.
                    MobjFieldList.SyncCloneWithBaseFieldList();
                    if (!string.IsNullOrEmpty(MobjSrvrRunnerData.RTVString))
                    {
                        DataTable mdtFieldRTVData = null;
                        // The runtime variable table is a dictionary keyed by query name. For a
                        // named query the matching entry is used; for a query without a name the
                        // first entry found is used. No match leaves mdtFieldRTVData null, and the
                        // runtime fields keep their stored values.
                        Dictionary<string, DataTable> mdtQueryRTVDataTable = GetRunTimeVariableTable(MobjSrvrRunnerData.RTVString);
                        List<QueryFieldList.FieldDetail> mlistRunTimeField = MobjFieldList.GetRunTimeCriteriaFields();
                        if (!string.IsNullOrEmpty(_qryFileName))
                        {
                            if (mdtQueryRTVDataTable.ContainsKey(QryFileName))
                                mdtQueryRTVDataTable.TryGetValue(_qryFileName, out mdtFieldRTVData);
                        }
                        else
                        {
                            //In case of a single query, there will be no query name assiged in Field RTV, so we will get single element in dictionary
                            foreach (var item in mdtQueryRTVDataTable)
                            {
                                mdtFieldRTVData = item.Value;
                                break;
                            }
                        }

                        if (mdtFieldRTVData != null)
                            FillRunTimeValues(mlistRunTimeField, mdtFieldRTVData);
                    }
                }
                else if (MenumAppEdition.Equals(AppEdition.querySHUTTLEWebService) || 
                         MenumAppEdition.Equals(AppEdition.querySHUTTLEServer))
                {
                    clientTimeout = ServerRunner.QueryTimeOut;
                    noOfRecordToFetch = ServerRunner.MaxNoOfRecords;
                    noLimitOnRecord = ServerRunner.NoLimitOnRecordsToDownload;
                    allowUserManagePadding = ServerRunner.AllowUserToManageStringPadding;
                    MobjAdvanceRunInfo.WriteTraceOfRun = ServerRunner.WriteTraceOfRun;
                    MobjAdvanceRunInfo.AlfFilePath = ServerRunner.SAPCredentials;
                    // Adaptive query throttling is on when either the server setting or the
                    // query's own setting enables it; the server can switch it on but not off.
                    MobjAdvanceRunInfo.AdaptiveQueryThrottling = ServerRunner.EnableAQT || MobjAdvanceRunInfo.AdaptiveQueryThrottling;
                    // The server's record count takes over only when it has a value of 0 or more,
                    // and it is written both to the local value and to MobjRunInfo. A null value
                    // or a negative value such as -1 keeps the count stored in the query.
                    if (ServerRunner.NumberOfRecordsToFetch.HasValue)
                    {
                        if (ServerRunner.NumberOfRecordsToFetch.Value > -1)
                        {
                            numberOfRecords = MobjRunInfo.NoOfRecordsFetched = ServerRunner.NumberOfRecordsToFetch.Value;
                        }
                    }
                    // For XML and SharePoint writers, sorting is turned off when there is no
                    // record limit (0), when chunking is set, or when more than 450000 records are
                    // asked for. For example, 1000 records, no chunking and one mapper row with
                    // Sorting = 'true' turns sorting on. If no row is marked, DoSorting keeps the
                    // value it already had.
                    if (MobjResultWriter is QueryResultWriter.XmlWriter || MobjResultWriter is SharePointListWriter)
                    {
                        if (numberOfRecords == 0 || MobjAdvanceRunInfo.ChunkValue > 0 || numberOfRecords > 450000)
                        {
                            MobjResultWriter.DoSorting = false;
                        }
                        else
                        {
                            DataRow[] rowList = MdtMapperData.Select(MapperDataFields.Sorting.ToString() + " = 'true'");
                            if (rowList != null && rowList.Length > 0)
                            {
                                MobjResultWriter.DoSorting = true;
                            }
                        }
                    }

                    if (MenumAppEdition.Equals( AppEdition.querySHUTTLEServer))
                    {
                        if (MobjResultWriter is SqlServerWriter && ServerRunner.QueryJobInfo != null)
                        {
                            // On the server edition, the SQL Server writer's ResultFileName holds
                            // the connection string from the job. Domain credentials are copied
                            // over only when a domain name is set, and the password is decrypted
                            // just before use.
                            MobjResultWriter.ResultFileName = ServerRunner.QueryJobInfo.SqlConnStr;
                            if (ServerRunner.QueryJobInfo.DomainName.Length > 0)
                            {
                                ((SqlServerWriter)(MobjResultWriter)).UserName = ServerRunner.QueryJobInfo.UserName;
                                ((SqlServerWriter)(MobjResultWriter)).UserPasswd =
                                    Talberen.Athena.AthenaEngine.AppOptions.EncryptionHandler.DecryptString(ServerRunner.QueryJobInfo.UserPasswd);
                                ((SqlServerWriter)(MobjResultWriter)).DomainName = ServerRunner.QueryJobInfo.DomainName;
                            }
                        }

                        // The clone is synced again here because the server edition has its own
                        // runtime variable source, the job's RunTimeVar string, which is matched
                        // by query name in the same way as the runner branch above.
                        MobjFieldList.SyncCloneWithBaseFieldList();

                        if (ServerRunner.QueryJobInfo != null && !string.IsNullOrEmpty(ServerRunner.QueryJobInfo.RunTimeVar))
                        {
                            DataTable mdtFieldRTVData = null;
                            Dictionary<string, DataTable> mdtQueryRTVDataTable = GetRunTimeVariableTable(ServerRunner.QueryJobInfo.RunTimeVar);
                            List<QueryFieldList.FieldDetail> mlistRunTimeField = MobjFieldList.GetRunTimeCriteriaFields();
                            if (!string.IsNullOrEmpty(_qryFileName))
                            {
                                if (mdtQueryRTVDataTable.ContainsKey(_qryFileName))
                                    mdtQueryRTVDataTable.TryGetValue(_qryFileName, out mdtFieldRTVData);
                            }
                            else
                            {
                                //In case of a single query, there will be no query name assiged in Field RTV, so we will get single element in dictionary
                                foreach (var item in mdtQueryRTVDataTable)
                                {
                                    mdtFieldRTVData = item.Value;
                                    break;
                                }
                            }

                            if (mdtFieldRTVData != null)
                                FillRunTimeValues(mlistRunTimeField, mdtFieldRTVData);
                        }

                        // Runs after the runtime values are filled in, so the criteria input of
                        // the field list reflects the values supplied by the job.
                        SyncFieldListCriteriaInput();

                        // SharePoint credentials are chosen in this order. First comes the job's
                        // encrypted connection string, but only when no AD credentials exist. Next
                        // come AD credentials that are not the app pool identity. Otherwise
                        // Windows authentication is used.
                        SharePointListWriter pobjSPOutputDest = MobjResultWriter as SharePointListWriter;
                        if (pobjSPOutputDest != null)
                        {
                            if (ServerRunner.QueryJobInfo != null && !string.IsNullOrEmpty(ServerRunner.QueryJobInfo.SPConnStr) && ServerRunner.ADCredentials == null)
                            {
                                // The decrypted string is split on a single separator character
                                // into user, password and domain, with an optional fourth part for
                                // the upload buffer limit. If that part doesn't parse, TryParse
                                // leaves the limit at 0.
                                string[] credentials = Talberen.Athena.AthenaEngine.AppOptions.EncryptionHandler.DecryptString(ServerRunner.QueryJobInfo.SPConnStr).Split(new char[] { '\u00A0' });
                                pobjSPOutputDest.UserName = credentials[0];
                                pobjSPOutputDest.Password = credentials[1];
                                pobjSPOutputDest.DomainName = credentials[2];
                                if (credentials.Length > 3)
                                {
                                    int mnToUpload = 0;
                                    int.TryParse(credentials[3], out mnToUpload);
                                    pobjSPOutputDest.BufferUploadLimit = mnToUpload;
                                }
                                pobjSPOutputDest.UseWinAuthentication = false;
                            }
                            else if (ServerRunner.ADCredentials != null && !ServerRunner.ADCredentials.IsAppPoolIdentity)
                            {
                                pobjSPOutputDest.UserName = ServerRunner.ADCredentials.UserName;
                                if (pobjSPOutputDest.UserName.Contains("\\"))
                                {
                                    string[] username = pobjSPOutputDest.UserName.Split(new string[] { "\\" }, StringSplitOptions.RemoveEmptyEntries);
                                   pobjSPOutputDest .DomainName = username[0];
                                    pobjSPOutputDest.UserName = username[1];
                                }
                                pobjSPOutputDest.Password = EncryptionHandler.DecryptString(ServerRunner.ADCredentials.Password);
                                pobjSPOutputDest.UseWinAuthentication = false;
                            }
                            else
                            {
                                pobjSPOutputDest.UseWinAuthentication = true;
                            }
                        }
                    }
                }
                else
                {
                    // Every edition not handled above, such as the desktop runner and the add-ins,
                    // takes its limits from the administrator options.
                    clientTimeout = AdminOptions.Instance.QueryTimeOut;
                    noOfRecordToFetch = AdminOptions.Instance.MaxNoOfRecords;
                    noLimitOnRecord = AdminOptions.Instance.NoLimitOnRecordsToDownload;
                    allowUserManagePadding = AdminOptions.Instance.PaddingManagedByUser;

                }
                // Every edition except ServerRunner stores chunk records under the roaming
                // application data folder; ServerRunner already set its user folder above.
                if (MenumAppEdition != AppEdition.querySHUTTLEServerRunner)
                    pstrTableRFCOutputPartialPath = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\TalbeRen\\Query\\";

                // The record cap applies only while a limit is in force. A positive request above
                // the maximum is lowered to it, and 0 becomes the maximum. For example, with a
                // maximum of 1000, a request of 5000 becomes 1000, 0 becomes 1000, and 500 stays
                // 500. A negative request is left as it is.
                if (!noLimitOnRecord)
                {
                    if (numberOfRecords > 0)
                    {
                        if (numberOfRecords > noOfRecordToFetch)
                            numberOfRecords = noOfRecordToFetch;
                    }
                    else if (numberOfRecords == 0)
                        numberOfRecords = noOfRecordToFetch;
                }

                // Decides for each field whether string padding is applied, depending on whether
                // the user may manage padding in this edition.
                SyncFieldListForDoPadding(allowUserManagePadding);

                // The server edition skips this step, so input-file paths in field conditions are
                // set only for the other editions.
                if (_menumAppEdition != AppEdition.querySHUTTLEServer)
                {
                    SetInputFilePathinFieldCondition();
                }

                //If the method is called from Richclient & SQL server is selected as Output option.
                if (MobjResultWriter is SqlServerWriter && ((SqlServerWriter)(MobjResultWriter)).DomainName.Length > 0)
                {
                    IntPtr lPtrImpersonationtoken = IntPtr.Zero;
                    // LogonUser returning 0 is treated as failure, and the last Win32 error code
                    // is raised as a Win32Exception, which the catch block below handles.
                    if (ImpersonationUtil.LogonUser((
                        (SqlServerWriter)(MobjResultWriter)).UserName,
                        ((SqlServerWriter)(MobjResultWriter)).DomainName,
                        ((SqlServerWriter)(MobjResultWriter)).UserPasswd,
                        2, 0, ref lPtrImpersonationtoken) == 0)
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }

                    ImpersonationUtil.ImpersonateValidUser(lPtrImpersonationtoken);
                    log.Info("User impersonation done.");
                }

                // Linked child queries (chain longer than one) reuse the connector that the head
                // query stored, rather than the one passed in.
                if (_linkQryRun && _mobjLinkedQryInfo.LinkedQueries.Count > 1)
                {
                    pobjFMsapConnector = _mobjLinkedQryInfo.ParentSapConnector;
                }

                // An ALF-supplied connection is used for a standalone run with an ALF path, for
                // the head of a chain with an ALF path, and for every child in a chain. Only the
                // standalone run or the head builds a new connector from the ALF file and marks
                // ParentQryHasALF, which later makes the finally block close that connector.
                // Children inherit the connector taken above.
                if (!_linkQryRun && MobjAdvanceRunInfo.AlfFilePath.Trim().Length > 0 || (_linkQryRun && _mobjLinkedQryInfo.LinkedQueries.Count == 1 && MobjAdvanceRunInfo.AlfFilePath.Trim().Length > 0) || (_linkQryRun && _mobjLinkedQryInfo.LinkedQueries.Count > 1))
                {
                    if ((!_linkQryRun) || (_linkQryRun && _mobjLinkedQryInfo.LinkedQueries.Count == 1))
                    {
                        _mobjLinkedQryInfo.ParentQryHasALF = true;
                        GetConnectorObjFromAlf(ref pobjFMsapConnector);
                        _mobjRunFormType = GetRunFormType(pobjFMsapConnector);
                        if (pobjFMsapConnector != null)
                        {
                            if (OnFMWarnings != null)
                            {
                                // A subscribed FM-warnings handler can cancel the run by returning
                                // false; the run then reports "aborted" and returns false before
                                // any extraction starts.
                                if (OnFMWarnings(null, new FMWarningsEventArgs(pobjFMsapConnector)) == false)
                                {
                                    OnRunTaskStatus(RunTaskStatus.info, AthenaEngineResource.IDM_RunAborted);
                                    return false;
                                }
                            }
                        }
                    }

                    // In enterprise mode a policy check event is raised with the SAP client and
                    // system name. If the handler clears ContinueRun, the run is aborted.
                    // Otherwise the record count is read again from MobjRunInfo, so a value the
                    // handler placed there replaces the capped value computed above.
                    if (ApplicationOptions.Instance.ApplicationDefault.LastRunAsAppType == RunAsAppType.EnterpriseApp && OnEshuttleEvent!=null)
                    {
                        EshuttleEventArgs eadPolicyCheck = new EshuttleEventArgs(EshuttleEventType.CheckPolicy);
                        eadPolicyCheck.Client = pobjFMsapConnector.Client;
                        eadPolicyCheck.SapSystemName = pobjFMsapConnector.SystemName;
                        OnEshuttleEvent(this, eadPolicyCheck);
                        if (!eadPolicyCheck.ContinueRun)
                        {
                             OnRunTaskStatus(RunTaskStatus.info, AthenaEngineResource.IDM_RunAborted);
                             return false;
                        }

                        numberOfRecords = MobjRunInfo.NoOfRecordsFetched;
                    }
                }
                else if (!_linkQryRun || _mobjLinkedQryInfo.LinkedQueries.Count == 1)
                {
                    pobjFMsapConnector = pobjConnector;
                }

                // The head of a linked chain stores its connector so that the children can take it
                // as ParentSapConnector.
                if (result && _mobjLinkedQryInfo.LinkedQueries.Count == 1)
                {
                    _mobjLinkedQryInfo.ParentSapConnector = pobjFMsapConnector;

                }
                //[ZBEXT-5467]
                // Setting SAP connector default encoding before actual run initialization
                if (UseEncoding)
                {
                    // Runs before the extractor is created, so all data read through this
                    // connection is decoded with the system's default encoding.
                    pobjFMsapConnector.SapConnectionObj.SetEncoding(Encoding.Default);
                }

                // Pre-run prompts apply only to outputs other than SQL Server, and only to a
                // standalone run or the head of a chain. A declined production-server warning
                // aborts the run. A missing FM only raises the custom warning and does not stop
                // the run.
                if (!(MobjResultWriter is SqlServerWriter))
                {
                    OnRunTaskStatus(RunTaskStatus.warning, AthenaEngineResource.IDS_ExtractDataiFromSAP);
                    if (!_linkQryRun || (_linkQryRun && _mobjLinkedQryInfo.LinkedQueries.Count == 1))
                    {
                        //1. On pre run check
                        if (!CheckProductionServerWarning(ref pobjFMsapConnector))
                        {
                            OnRunTaskStatus(RunTaskStatus.info, AthenaEngineResource.IDM_RunAborted);
                            return false;
                        }
                        //2. Handling no FM error
                        if (OnCustomWarning != null && pobjFMsapConnector.FMExistence == false)
                        {
                            OnCustomWarning();
                        }
                    }
                }

                // selecting correct writer based FM existance.
                if ((MobjResultWriter is SqlServerWriter && !MobjSrvrRunnerData.IsRunNow) || _logErrorMsg)
                {
                    // FM version checks run for unattended SQL Server runs (not Run Now) and
                    // whenever _logErrorMsg is set.
                    FMVersionChecks(pobjFMsapConnector);     
                }

                // A four-table query that is not single-table cannot run as a WFM background run
                // against a client version below 10300. The message shows the version divided by
                // 1000, so 10200 is shown as "10.2" against the required "10.3".
                if (MobjHeader.QueryType == ShuttleQuery.QueryDatasourceType.FourTables && pobjFMsapConnector.ExpectedClientVersion < 10300 && !MobjRunInfo.IsSingleTableQuery && MobjAdvanceRunInfo.WFMBackgroundRun)
                {
                    throw new AthenaQueryException(string.Format(AthenaEngineResource.AQ_IDM_WFMBackgroundRun, Convert.ToString(pobjFMsapConnector.ExpectedClientVersion / 1000.0), "10.3"));
                }

                //Select correct data extractor...
                SapDataExtractor.GetDataExtractorObject(ref pobjFMsapConnector, ref pobjSAPDataExtractor, MobjRunInfo);
                CheckForVisualInfo(pobjSAPDataExtractor);
                // Holds a value only when the extractor is the non-FM type; it is used later to
                // ask which read module that extractor calls.
                pobjNonFMSAPExtractor = pobjSAPDataExtractor as AthenaEngine.Extractor.NonFMDataExtractor;

                if (pobjSAPDataExtractor != null)
                {
                    // WFM and LDB extractors get a new uppercase GUID as the query ID. The same ID
                    // is later used for the chunk record file, the extraction calls and the trace;
                    // other extractors keep an empty ID.
                    if (pobjSAPDataExtractor.GetType().Equals(typeof(AthenaEngine.Extractor.WFMDataExtractor)) || pobjSAPDataExtractor.GetType().Equals(typeof(AthenaEngine.Extractor.LDBDataExtractor)))
                        pstrQueryWFMID = System.Guid.NewGuid().ToString().ToUpper();
                }

                //Initializing AutorizationException table if required.
                pobjSAPDataExtractor.InitializeAuthorizationExceptionTable();
                // The running indicator is shown here and hidden either at the end of the try
                // block or in the catch block.
                StartShowRunningIcon(this, ShowRunningIconOptions.Show);
                //If called from server...
                if (MenumAppEdition.Equals(AppEdition.querySHUTTLEWebService) || MenumAppEdition.Equals(AppEdition.querySHUTTLEServer))
                {
                    if (ServerRunner != null && ServerRunner.ImpersonateToken != IntPtr.Zero)
                    {
                        // On server editions, a non-zero impersonation token held by ServerRunner
                        // is handed to the extractor.
                        pobjSAPDataExtractor.ImpersonateToken = ServerRunner.ImpersonateToken;
                    }
                }

                // Reset here so that the run log time covers extraction and writing only, not
                // setup and prompts.
                StartDate = DateTime.Now;
                OnRunTaskStatus(RunTaskStatus.infoextraction, AthenaEngineResource.IDS_ExtractDataiFromSAP);

                //By defualt'MobjResultWriter' would get the data in the table. Only in the case chunking and multi-table extraction has some value...
                MobjResultWriter.ChunkWritingSpecs = new AthenaEngine.QueryResultWriter.ChunkWritingSpecs(0, 0);

                menumRunType = GetRunTypeForCurrentQuery(pobjFMsapConnector);

                // For client table chunking with no count yet, SAP is asked how many records
                // match. A zero count throws inside this try, and the local catch handles both
                // that and a failed count the same way: the error is logged and the count is set
                // to 1, so the chunk loop runs once and its first fetch decides whether records
                // exist.
                if (menumRunType == RunType.ClientTableChunking && numberOfRecords == 0)
                {
                    try
                    {
                        numberOfRecords = GetNoOfRecordAsyn(pobjSAPDataExtractor);

                        if (numberOfRecords == 0)
                            throw new AthenaQueryException(string.Format(AthenaEngineResource.AQ_IDM_NoRecFound, pobjFMsapConnector.SystemName));
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error in getting number of Records", ex);
                        numberOfRecords = 1;
                    }
                }

                // A license limit replaces the count when the count reaches the limit or is 0. For
                // example, with a limit of 10000, a count of 0 or 50000 becomes 10000, while 2000
                // stays 2000.
                if (MobjLicenseInformation.LicenseFeature != null && MobjLicenseInformation.MaxNumberOfRecords > 0)
                {
                    if (numberOfRecords >= MobjLicenseInformation.MaxNumberOfRecords || numberOfRecords == 0)
                    {
                        numberOfRecords = MobjLicenseInformation.MaxNumberOfRecords;
                    }
                }

                // For single-table queries without a user chunk size, the optimum chunk size is
                // used once the count reaches it. For example, with an optimum of 5000, 20000
                // records get chunks of 5000, while 3000 records leave the chunk size at 0.
                int lintOptimumChunkValue = SapDataExtractor.CalculateOptimumChunkValue(MdtMapperData, numberOfRecords);

                if (MobjRunInfo.IsSingleTableQuery && numberOfRecords >= lintOptimumChunkValue && lintChunkValue <= 0)
                    lintChunkValue = lintOptimumChunkValue;

                log.Info("FM Existence :" + pobjFMsapConnector.FMExistence);
                log.Info(string.Format("SAP System details: Name:{0}, Client:{1}, UserName:{2}", pobjFMsapConnector.SystemName, pobjFMsapConnector.Client, pobjFMsapConnector.UserName));
                log.Info(string.Format("SAP System FM deails: FM Exists:{0}, Expected Client Version:{1}", pobjFMsapConnector.FMExistence.ToString(), pobjFMsapConnector.ExpectedClientVersion));
                log.Info("Type of run: " + menumRunType.ToString());
                log.Info("Records to fetch: " + numberOfRecords.ToString());
                log.Info("Chunk value : " + lintChunkValue.ToString());

                //Clearing chunks only for RichClient & Console.
                if (pobjFMsapConnector.FMExistence && pobjFMsapConnector.ExpectedClientVersion >= 10200 && !ClearChunkCallSent)
                {
                    if (MenumAppEdition == AppEdition.querySHUTTLERunner || MenumAppEdition  == AppEdition.querySHUTTLERunAddIn2003 || MenumAppEdition == AppEdition.querySHUTTLERunAddIn2007)
                    {
                        ClearLingeringChunksOnServerAsync(pobjSAPDataExtractor);
                    }
                }

                switch (menumRunType)
                {
                    // Client table chunking fetches and writes one chunk at a time. The stop flag
                    // is checked both before and after the Excel row check, because that check may
                    // prompt the user. ExcelRowCountExceed may lower numberOfRecords through its
                    // out argument or abort the run.
                    case RunType.ClientTableChunking:
                        if (_stopDataExtraction)
                        {
                            OnRunTaskStatus(RunTaskStatus.info, AthenaEngineResource.IDM_RunAborted);
                            return false;
                        }

                        if (MobjResultWriter is ExcelWriter && ExcelRowCountExceed(numberOfRecords, out numberOfRecords) == ExcelRowCountExceedOptions.ExceededFail)
                        {
                            OnRunTaskStatus(RunTaskStatus.info, AthenaEngineResource.IDM_RunAborted);
                            return false;
                        }

                        if (_stopDataExtraction)
                        {
                            OnRunTaskStatus(RunTaskStatus.info, AthenaEngineResource.IDM_RunAborted);
                            return false;
                        }

                        // CheckForDataExistence decides what happens to existing output data. No
                        // aborts the run, Yes writes through the main writer, and any other option
                        // uses the writer it returns through the out argument.
                        pobjOverwriteDataOption = CheckForDataExistence(out pobjCorrectResultWriter, numberOfRecords);
                        if (pobjOverwriteDataOption == DataOverwriteOptions.No)
                        {
                            OnRunTaskStatus(RunTaskStatus.info, AthenaEngineResource.IDM_RunAborted);
                            return false;
                        }

                        if (pobjOverwriteDataOption == DataOverwriteOptions.Yes)
                            pobjCorrectResultWriter = MobjResultWriter;

                        // The non-FM extractor caps the chunk size at NEW_MODULE_CHUNK_VALUE when
                        // it reads through YRFC_READ_TABLE or BBP_RFC_READ_TABLE; other modules
                        // keep the larger size.
                        if (lintChunkValue > SapDataExtractor.NEW_MODULE_CHUNK_VALUE)
                        {
                            if (pobjSAPDataExtractor != null && pobjSAPDataExtractor.GetType().Equals(typeof(AthenaEngine.Extractor.NonFMDataExtractor)))
                            {
                                switch (pobjNonFMSAPExtractor.GetCallingModuleName())
                                {
                                    case ModuleName.YRFC_READ_TABLE:
                                    case ModuleName.BBP_RFC_READ_TABLE:
                                        lintChunkValue = SapDataExtractor.NEW_MODULE_CHUNK_VALUE;
                                        break;
                                }
                            }
                        }

                        // With no chunk size set, the whole total is fetched in one call.
                        if (lintChunkValue <= 0)
                            lintChunkValue = numberOfRecords;

                        int lintRecordsExtracted = 0;
                        DateTime dtmChunkStartTime = DateTime.Now;
                        // The offset grows by the chunk size until it reaches the total, and the
                        // final chunk is trimmed. For example, 2500 records with chunks of 1000
                        // are fetched at offsets 0, 1000 and 2000. At 2000, 2000 + 1000 ≥ 2500, so
                        // the chunk becomes 500 and is marked last.
                        while (lintRecordsExtracted < numberOfRecords)
                        {
                            dtmChunkStartTime = DateTime.Now;
                            if (lintRecordsExtracted + lintChunkValue >= numberOfRecords)
                            {
                                lintChunkValue = numberOfRecords - lintRecordsExtracted;
                                blnLastChunk = true;
                            }

                            // A stop before any data is fetched aborts the run. A later stop
                            // leaves the loop without calling PerformFinishingTasks, and execution
                            // goes on to the logging after the switch.
                            if (_stopDataExtraction)
                            {
                                if (lintRecordsExtracted == 0) //it can only happend in the first time
                                {
                                    OnRunTaskStatus(RunTaskStatus.info, AthenaEngineResource.IDM_RunAborted);
                                    return false;
                                }
                                else
                                    break;
                            }

                            OnRunTaskStatus(RunTaskStatus.infoextraction, AthenaEngineResource.IDS_ExtractDataiFromSAP);
                            //Fetching data from SAP
                            int lintRecordCount = 0;
                            // Each call asks for lintChunkValue rows starting at offset
                            // lintRecordsExtracted, using the same WFM ID throughout, so that the
                            // chunks belong to one extraction.
                            pobjQryResultDetail = GetQueryResultAsyn(pobjSAPDataExtractor, MobjRunInfo, lintChunkValue, lintRecordsExtracted, clientTimeout, Extractor.QueryResult.QueryRun, pstrQueryWFMID);
                            if (pobjQryResultDetail != null)
                            {
                                lintRecordCount = pobjQryResultDetail.IntRecordCount;
                            }
                            else
                            {
                                // A null result aborts the run only on the first chunk. After
                                // that, the loop ends and the chunks already written stay in
                                // place.
                                if (lintRecordsExtracted == 0)
                                {
                                    OnRunTaskStatus(RunTaskStatus.info, AthenaEngineResource.IDM_RunAborted);
                                    return false;
                                }
                                break;
                            }

                            if (lintNoOfChunk == 0)
                            {
                                // A first chunk with no rows sends the run to the no-record path.
                                // The message includes the filter and authorization string built
                                // by the extractor.
                                if (lintRecordCount == 0)
                                {
                                    string filterString = pobjSAPDataExtractor.CreateFilterAuthString();
                                    noRecordsFetch = true;
                                    noRecordMessage = HandleNoRecordFoundError(pobjFMsapConnector.SystemName, filterString);
                                    break;
                                }
                                TimeSpan TimeforExcweb = DateTime.Now.Subtract(dtmChunkStartTime);
                                double firstChunckrunrtime = ParseTimeSpan(TimeforExcweb).TotalSeconds;
                                dtmChunkStartTime = DateTime.Now;
                            }

                            if (_stopDataExtraction)
                                blnLastChunk = true;

                            // A chunk shorter than requested marks the data as exhausted. For
                            // example, asking for 1000 and getting 700 makes this the last chunk,
                            // even if the expected total was larger.
                            lintNoOfRecExtracted += lintRecordCount;
                            if (lintRecordCount < lintChunkValue)
                                blnLastChunk = true;

                            OnRunTaskStatus(RunTaskStatus.infowriting, AthenaEngineResource.IDS_WriteDataToOutput);
                            bool lblnSubmitDataSuccessful = false;
                            // The writer is called only when rows came back. An empty chunk counts
                            // as written, so it ends the loop through the last-chunk check instead
                            // of failing.
                            if (lintRecordCount > 0)
                            {
                                lblnSubmitDataSuccessful = WriteDataAsyn(pobjQryResultDetail, pobjCorrectResultWriter, blnLastChunk);
                            }
                            else
                                lblnSubmitDataSuccessful = true; //If chunk size = 0

                            if (lintNoOfChunk == 0)
                            {
                                TimeSpan TimeforExcweb = DateTime.Now.Subtract(dtmChunkStartTime);
                                double firstChunckrunrtime = ParseTimeSpan(TimeforExcweb).TotalSeconds;
                            }

                            if (_stopDataExtraction)
                                blnLastChunk = true;

                            // A failed write raises the status event directly with an empty info
                            // message and returns false. PerformFinishingTasks is skipped, so a
                            // partly written output is not finalized.
                            if (lblnSubmitDataSuccessful == false)
                            {
                                if (RunTaskStatusEvent != null)
                                {
                                    RunTaskStatusEvent(this, new RunTaskStatusEventArgs(RunTaskStatus.info, string.Empty));
                                }

                                return false;
                            }

                            // On the last chunk, the run log counts the offset plus the rows just
                            // received, and the writer is finalized through PerformFinishingTasks.
                            if (blnLastChunk)
                            {
                                pstrRunLogInfo = GetRunLogInfoStruct(pobjFMsapConnector, StartDate, lintRecordsExtracted + lintRecordCount);
                                PerformFinishingTasks(pstrRunLogInfo, pobjCorrectResultWriter, _linkQryRun);
                                break;
                            }

                            lintNoOfChunk++;
                            // The writer is told the index of the next chunk before it arrives.
                            // The offset then moves on by the requested size; a shorter chunk has
                            // already been marked last.
                            pobjCorrectResultWriter.ChunkWritingSpecs.CurrentChunkIndex = lintNoOfChunk;

                            lintRecordsExtracted += lintChunkValue;
                        }

                        break;
                    // The multi-table non-FM run first extracts the whole result in one call and
                    // then reads it back in chunks. Its first steps (stop checks, Excel limit,
                    // overwrite choice) match the client table case.
                    case RunType.MultiTableNonFMChunking:
                        OnRunTaskStatus(RunTaskStatus.infoextraction, AthenaEngineResource.IDS_ExtractDataiFromSAP);

                        if (_stopDataExtraction)
                        {
                            OnRunTaskStatus(RunTaskStatus.info, AthenaEngineResource.IDM_RunAborted);
                            return false;
                        }

                        if (MobjResultWriter is ExcelWriter && ExcelRowCountExceed(numberOfRecords, out numberOfRecords) == ExcelRowCountExceedOptions.ExceededFail)
                        {
                            OnRunTaskStatus(RunTaskStatus.info, AthenaEngineResource.IDM_RunAborted);
                            return false;
                        }

                        if (_stopDataExtraction)
                        {
                            OnRunTaskStatus(RunTaskStatus.info, AthenaEngineResource.IDM_RunAborted);
                            return false;
                        }

                        pobjOverwriteDataOption = CheckForDataExistence(out pobjCorrectResultWriter, numberOfRecords);
                        if (pobjOverwriteDataOption == DataOverwriteOptions.No)
                        {
                            OnRunTaskStatus(RunTaskStatus.info, AthenaEngineResource.IDM_RunAborted);
                            return false;
                        }
                        if (pobjOverwriteDataOption == DataOverwriteOptions.Yes)
                            pobjCorrectResultWriter = MobjResultWriter;

                        DateTime dtmNonFMChunkStartTime = DateTime.Now;
                        string pstrSQLLiteFilePath = string.Empty;
                        // The non-FM multi-table extractor gets a database file path:
                        // ServerRunner's SQLLiteFilePath on server editions, the user folder on
                        // ServerRunner, and an empty path in every other edition.
                        if (pobjSAPDataExtractor is Extractor.NonFMMultiTableExtractor)
                        {
                            if (_menumAppEdition == AppEdition.querySHUTTLEServer || _menumAppEdition == AppEdition.querySHUTTLEWebService)
                            {
                                pstrSQLLiteFilePath = ServerRunner.SQLLiteFilePath;
                            }
                            else if (_menumAppEdition == AppEdition.querySHUTTLEServerRunner)
                            {
                                pstrSQLLiteFilePath = MobjSrvrRunnerData.UserFolderPath;
                            }
                            ((Extractor.NonFMMultiTableExtractor)(pobjSAPDataExtractor)).DBFilePath = pstrSQLLiteFilePath;
                        }
                        // The single full extraction. An empty result caused by a stop aborts the
                        // run, while an empty result without a stop goes to the no-record path.
                        pobjQryResultDetail = GetQueryResultAsyn(pobjSAPDataExtractor, MobjRunInfo, numberOfRecords, 0, clientTimeout, Extractor.QueryResult.QueryRun, pstrQueryWFMID);
                        if (_stopDataExtraction && pobjQryResultDetail.IntRecordCount == 0)
                        {
                            OnRunTaskStatus(RunTaskStatus.info, AthenaEngineResource.IDM_RunAborted);
                            return false;
                        }
                        if (pobjQryResultDetail.IntRecordCount == 0)
                        {
                            string lstrFilterString = pobjSAPDataExtractor.CreateFilterAuthString();
                            noRecordsFetch = true;
                            noRecordMessage = HandleNoRecordFoundError(pobjFMsapConnector.SystemName, lstrFilterString);
                            break;
                        }
                        // The expected count is replaced by the number of rows actually extracted.
                        // The optimum chunk size is then recomputed from it and used only when no
                        // chunk size is set yet.
                        numberOfRecords = pobjQryResultDetail.IntRecordCount;
                        lintOptimumChunkValue = SapDataExtractor.CalculateOptimumChunkValue(MdtMapperData, numberOfRecords);

                        if (numberOfRecords >= lintOptimumChunkValue && lintChunkValue <= 0)
                            lintChunkValue = lintOptimumChunkValue;

                        int lintChunkRowOffset = 0;
                        // Same offset pattern as the client table loop. For example, 1200 rows in
                        // chunks of 500 are read at offsets 0, 500 and 1000, and the last chunk is
                        // trimmed to 200.
                        while (lintChunkRowOffset < numberOfRecords)
                        {
                            OnRunTaskStatus(RunTaskStatus.infoextraction, AthenaEngineResource.IDS_ExtractDataiFromSAP);
                            dtmNonFMChunkStartTime = DateTime.Now;
                            if (lintChunkRowOffset + lintChunkValue >= numberOfRecords)
                            {
                                lintChunkValue = numberOfRecords - lintChunkRowOffset;
                                blnLastChunk = true;
                            }

                            if (_stopDataExtraction)
                            {
                                if (lintChunkRowOffset == 0) //it can only happend in the first time
                                {
                                    OnRunTaskStatus(RunTaskStatus.info, AthenaEngineResource.IDM_RunAborted);
                                    return false;
                                }
                                else
                                    break;
                            }

                            int lintRecordCount = 0;
                            pobjQryResultDetail = null;
                            // Asks the extractor for lintChunkValue rows from offset
                            // lintChunkRowOffset of the result extracted above. The previous chunk
                            // is dropped first, so a failed call can't be mistaken for old data.
                            pobjQryResultDetail = GetChunkDataAsyn(pobjSAPDataExtractor, lintChunkValue, lintChunkRowOffset);
                            OnRunTaskStatus(RunTaskStatus.infoextraction, AthenaEngineResource.IDS_ExtractDataiFromSAP);
                            if (pobjQryResultDetail != null)
                            {
                                lintRecordCount = pobjQryResultDetail.IntRecordCount;
                            }
                            else
                            {
                                if (lintChunkRowOffset == 0)
                                {
                                    OnRunTaskStatus(RunTaskStatus.info, AthenaEngineResource.IDM_RunAborted);
                                    return false;
                                }
                                else
                                    break;
                            }

                            if (lintNoOfChunk == 0)
                            {
                                if (lintRecordCount == 0)
                                {
                                    string filterString = pobjSAPDataExtractor.CreateFilterAuthString();
                                    noRecordsFetch = true;
                                    noRecordMessage = HandleNoRecordFoundError(pobjFMsapConnector.SystemName, filterString);
                                    break;
                                }
                                TimeSpan Timefornonfm = DateTime.Now.Subtract(dtmNonFMChunkStartTime);
                                double firstChunckrunrtime = ParseTimeSpan(Timefornonfm).TotalSeconds;
                                dtmNonFMChunkStartTime = DateTime.Now;
                            }

                            if (_stopDataExtraction)
                                blnLastChunk = true;

                            lintNoOfRecExtracted += lintRecordCount;
                            if (lintRecordCount < lintChunkValue)
                                blnLastChunk = true;

                            OnRunTaskStatus(RunTaskStatus.infowriting, AthenaEngineResource.IDS_WriteDataToOutput);
                            bool lblnSubmitDataSuccessful = false;
                            if (lintRecordCount > 0)
                            {
                                lblnSubmitDataSuccessful = WriteDataAsyn(pobjQryResultDetail, pobjCorrectResultWriter, blnLastChunk);
                            }
                            else
                                lblnSubmitDataSuccessful = true; //If chunk size = 0

                            if (lintNoOfChunk == 0)
                            {
                                TimeSpan Timefornonfm = DateTime.Now.Subtract(dtmNonFMChunkStartTime);
                                double firstChunckrunrtime = ParseTimeSpan(Timefornonfm).TotalSeconds;
                            }

                            if (_stopDataExtraction)
                                blnLastChunk = true;

                            if (lblnSubmitDataSuccessful == false)
                            {
                                if (RunTaskStatusEvent != null)
                                {
                                    RunTaskStatusEvent(this, new RunTaskStatusEventArgs(RunTaskStatus.info, string.Empty));
                                }

                                return false;
                            }

                            if (blnLastChunk)
                            {
                                // On the last chunk, the run log counts the offset plus the final
                                // chunk's rows before the writer is finalized.
                                pstrRunLogInfo = GetRunLogInfoStruct(pobjFMsapConnector, StartDate, lintChunkRowOffset + lintRecordCount);
                                PerformFinishingTasks(pstrRunLogInfo, pobjCorrectResultWriter, _linkQryRun);
                                break;
                            }

                            lintNoOfChunk++;
                            pobjCorrectResultWriter.ChunkWritingSpecs.CurrentChunkIndex = lintNoOfChunk;

                            lintChunkRowOffset += lintChunkValue;
                        }

                        break;

                    // An infoset query is fetched and written in a single call. It has no stop
                    // check before the fetch, unlike the chunked branches.
                    case RunType.InfosetQuery:

                        if (MobjResultWriter is ExcelWriter && ExcelRowCountExceed(numberOfRecords, out numberOfRecords) == ExcelRowCountExceedOptions.ExceededFail)
                        {
                            OnRunTaskStatus(RunTaskStatus.info, AthenaEngineResource.IDM_RunAborted);
                            return false;
                        }

                        pobjOverwriteDataOption = CheckForDataExistence(out pobjCorrectResultWriter, numberOfRecords);
                        if (pobjOverwriteDataOption == DataOverwriteOptions.No)
                        {
                            OnRunTaskStatus(RunTaskStatus.info, AthenaEngineResource.IDM_RunAborted);
                            return false;
                        }

                        if (pobjOverwriteDataOption == DataOverwriteOptions.Yes)
                            pobjCorrectResultWriter = MobjResultWriter;

                        OnRunTaskStatus(RunTaskStatus.infoextraction, AthenaEngineResource.IDS_ExtractDataiFromSAP);

                        //For displaying all Column Data.
                        if (numberOfRecords == 0)
                        {
                            // A count of 0 is passed as -1 so that the extractor returns every
                            // record instead of none.
                            numberOfRecords = -1;
                        }

                        pobjQryResultDetail = GetQueryResultAsyn(pobjSAPDataExtractor, MobjRunInfo, numberOfRecords, 0, clientTimeout, Extractor.QueryResult.QueryRun, pstrQueryWFMID);

                        if (pobjQryResultDetail.IntRecordCount == 0)
                        {
                            string filterString = pobjSAPDataExtractor.CreateFilterAuthString();
                            noRecordsFetch = true;
                            noRecordMessage = HandleNoRecordFoundError(pobjFMsapConnector.SystemName, filterString);
                            break;
                        }
                        lintNoOfRecExtracted = pobjQryResultDetail.IntRecordCount;
                        OnRunTaskStatus(RunTaskStatus.infowriting, AthenaEngineResource.IDS_WriteDataToOutput);
                        // blnLastChunk is never set in this branch, so the writer gets false here
                        // and the output is finalized by PerformFinishingTasks instead.
                        bool lblnSubmitInfosetDataSuccessful = WriteDataAsyn(pobjQryResultDetail, pobjCorrectResultWriter, blnLastChunk);

                        // When the Excel writer hit its row limit, the rows it dropped are taken
                        // off the reported count. For example, 5000 fetched with 300 over the
                        // limit reports 4700. The run log below still uses the full fetched count.
                        if (pobjCorrectResultWriter is ExcelWriter && ((ExcelWriter)(pobjCorrectResultWriter)).ExcelRowLimitExceeded)
                            lintNoOfRecExtracted -= ((ExcelWriter)(pobjCorrectResultWriter)).WriteReportLimitExceededCount;

                        if (lblnSubmitInfosetDataSuccessful == false)
                        {
                            if (RunTaskStatusEvent != null)
                            {
                                RunTaskStatusEvent(this, new RunTaskStatusEventArgs(RunTaskStatus.info, string.Empty));
                            }

                            return false;
                        }

                        pstrRunLogInfo = GetRunLogInfoStruct(pobjFMsapConnector, StartDate, pobjQryResultDetail.IntRecordCount);
                        PerformFinishingTasks(pstrRunLogInfo, pobjCorrectResultWriter, _linkQryRun);

                        break;
                    // An LDB run needs the FM to exist at version 10000 or later. Chunk sizing for
                    // it always follows the adaptive rule (true), whatever the query's setting.
                    case RunType.LDBExecution:
                        if (!pobjFMsapConnector.FMExistence || pobjFMsapConnector.ExpectedClientVersion < 10000)
                            throw new AthenaQueryException(string.Format(AthenaEngineResource.IDM_NoLDBRunForNonFM, "10.0"));

                        SetChunkForMultiTableAndLDBQuery(numberOfRecords, ref lintChunkValue, true);

                        if (MobjResultWriter is ExcelWriter && ExcelRowCountExceed(numberOfRecords, out numberOfRecords) == ExcelRowCountExceedOptions.ExceededFail)
                        {
                            OnRunTaskStatus(RunTaskStatus.info, AthenaEngineResource.IDM_RunAborted);
                            return false;
                        }

                        pobjOverwriteDataOption = CheckForDataExistence(out pobjCorrectResultWriter, numberOfRecords);
                        if (pobjOverwriteDataOption == DataOverwriteOptions.No)
                        {
                            OnRunTaskStatus(RunTaskStatus.info, AthenaEngineResource.IDM_RunAborted);
                            return false;
                        }

                        if (pobjOverwriteDataOption == DataOverwriteOptions.Yes)
                            pobjCorrectResultWriter = MobjResultWriter;

                        //Creating a xml file with chunk id.
                        if (lintChunkValue > 0 && !MenumAppEdition.Equals(AppEdition.querySHUTTLEWebService) && !MenumAppEdition.Equals(AppEdition.querySHUTTLEServer))
                        {
                            pobjCurrChunkInfo = new UnDeletedChunks.CurrentChunkInformation(pstrQueryWFMID, pobjFMsapConnector.SystemName, pobjFMsapConnector.Client, pobjFMsapConnector.UserName);
                            pobjUDChunk = new UnDeletedChunks(pobjCurrChunkInfo, pstrTableRFCOutputPartialPath, MenumAppEdition);
                            pobjUDChunk.InsertCurrentQueryIDToXml();
                        }

                        OnRunTaskStatus(RunTaskStatus.infoextraction, AthenaEngineResource.IDS_ExtractDataiFromSAP);
                        // Fetching and writing happen together here. The call returns the
                        // extracted count and reports through out arguments whether special fields
                        // were present and whether nothing was found, so finishing runs only when
                        // records exist.
                        lintNoOfRecExtracted = GetAndWriteQueryResultForMultiAsync(pobjSAPDataExtractor, MobjRunInfo, numberOfRecords, lintChunkValue, clientTimeout, Extractor.QueryResult.QueryRun, pstrQueryWFMID, pobjCorrectResultWriter, pobjFMsapConnector.SystemName, out pblnHasSpecialFields, string.Empty, out noRecordsFetch, out noRecordMessage);

                        if(!noRecordsFetch)
                        {
                            pstrRunLogInfo = GetRunLogInfoStruct(pobjFMsapConnector, StartDate, lintNoOfRecExtracted);
                            PerformFinishingTasks(pstrRunLogInfo, pobjCorrectResultWriter, _linkQryRun);
                        }
                        break;
                    case RunType.WFMTableChunking:
                        // A plain non-FM extractor can't run a multi-table WFM query. Background
                        // runs always size chunks adaptively, while foreground runs follow the
                        // adaptive throttling setting.
                        if (!MobjRunInfo.IsSingleTableQuery && pobjSAPDataExtractor.GetType().Equals(typeof(AthenaEngine.Extractor.NonFMDataExtractor)))
                            throw new AthenaQueryException(AthenaEngineResource.AQ_IDM_NoMultiTable);


                        if (MobjAdvanceRunInfo.WFMBackgroundRun)
                        {
                            SetChunkForMultiTableAndLDBQuery(numberOfRecords, ref lintChunkValue, true);
                        }
                        else
                        {
                            SetChunkForMultiTableAndLDBQuery(numberOfRecords, ref lintChunkValue, MobjAdvanceRunInfo.AdaptiveQueryThrottling);
                        }

                        // Client version 6100 turns chunking off completely, so no chunk record
                        // file is created for it below.
                        if (pobjFMsapConnector.ExpectedClientVersion == 6100)
                            lintChunkValue = 0;

                        if (MobjResultWriter is ExcelWriter && ExcelRowCountExceed(numberOfRecords, out numberOfRecords) == ExcelRowCountExceedOptions.ExceededFail)
                        {
                            OnRunTaskStatus(RunTaskStatus.info, AthenaEngineResource.IDM_RunAborted);
                            return false;
                        }

                        pobjOverwriteDataOption = CheckForDataExistence(out pobjCorrectResultWriter, numberOfRecords);
                        if (pobjOverwriteDataOption == DataOverwriteOptions.No)
                        {
                            OnRunTaskStatus(RunTaskStatus.info, AthenaEngineResource.IDM_RunAborted);
                            return false;
                        }
                        if (pobjOverwriteDataOption == DataOverwriteOptions.Yes)
                            pobjCorrectResultWriter = MobjResultWriter;

                        //Creating a xml file with chunk id.
                        if (lintChunkValue > 0 && !MenumAppEdition.Equals(AppEdition.querySHUTTLEWebService) && !MenumAppEdition.Equals(AppEdition.querySHUTTLEServer))
                        {
                            pobjCurrChunkInfo = new UnDeletedChunks.CurrentChunkInformation(pstrQueryWFMID, pobjFMsapConnector.SystemName, pobjFMsapConnector.Client, pobjFMsapConnector.UserName);
                            pobjUDChunk = new UnDeletedChunks(pobjCurrChunkInfo, pstrTableRFCOutputPartialPath, MenumAppEdition);
                            pobjUDChunk.InsertCurrentQueryIDToXml();
                        }

                        OnRunTaskStatus(RunTaskStatus.infoextraction, AthenaEngineResource.IDS_ExtractDataiFromSAP);
                        // From version 10300, left-join tables are checked for null rows when a
                        // warnings handler is subscribed. A non-empty table name is sent to the
                        // handler, and a false reply aborts the run.
                        if (OnAthenaEngineWarnings!=null && pobjFMsapConnector!=null && pobjFMsapConnector.FMExistence && pobjFMsapConnector.ExpectedClientVersion >= 10300)
                        {
                            string pstrNullRowLeftTable = CheckNullinLeftTable(pobjSAPDataExtractor, clientTimeout);
                            if (!string.IsNullOrEmpty(pstrNullRowLeftTable))
                            {
                                if (OnAthenaEngineWarnings(this, new AthenEngineWarningsEventArgs(pstrNullRowLeftTable, WarningType.LeftJoinNullValue)) == false)
                                {
                                    OnRunTaskStatus(RunTaskStatus.info, AthenaEngineResource.IDM_RunAborted);
                                    return false;
                                }
                            }
                        }

                        // Mismatched fields force adaptive throttling on. _queryDataChanged is
                        // saved and put back around the assignment, so whatever the property
                        // setter does to that flag is undone.
                        if (MobjRunInfo.MismatchFieldInQuery)
                        {
                            bool queryDataChanged = _queryDataChanged;
                            MobjAdvanceRunInfo.AdaptiveQueryThrottling = true;
                            _queryDataChanged = queryDataChanged;
                        }

                        lintNoOfRecExtracted = GetAndWriteQueryResultForMultiAsync(pobjSAPDataExtractor, MobjRunInfo, numberOfRecords, lintChunkValue, clientTimeout, Extractor.QueryResult.QueryRun, pstrQueryWFMID, pobjCorrectResultWriter, pobjFMsapConnector.SystemName, out pblnHasSpecialFields, string.Empty, out noRecordsFetch, out noRecordMessage);

                        // A stop that left no records aborts the run. A stop after some records
                        // were written still goes through the finishing tasks for what was
                        // extracted.
                        if(_stopDataExtraction)
                        {
                            if (noRecordsFetch)
                            {
                                OnRunTaskStatus(RunTaskStatus.info, AthenaEngineResource.IDM_RunAborted);
                                return false;
                            }
                        }

                        if (!noRecordsFetch)
                        {
                            pstrRunLogInfo = GetRunLogInfoStruct(pobjFMsapConnector, StartDate, lintNoOfRecExtracted);
                            PerformFinishingTasks(pstrRunLogInfo, pobjCorrectResultWriter, _linkQryRun);
                        }

                        break;
                    // RunType.None extracts nothing. Execution falls through to the success path
                    // with 0 records and a default run log struct.
                    case RunType.None:
                        break;
                }
                // The impersonation started before extraction is reverted here; the finally block
                // reverts it again for the paths that return early or throw.
                if (MobjResultWriter is SqlServerWriter && ((SqlServerWriter)(MobjResultWriter)).DomainName.Length > 0)
                {

                        ImpersonationUtil.RevertToSelf();
                        log.Info("User impersonation reverted.");

                }

               
                OnRunTaskStatus(RunTaskStatus.info, AthenaEngineResource.IDS_WriteRunLog);
                RunTaskStatus lenmruntaskstatus = RunTaskStatus.successful;
                // A linked head query reports successfulLinkQuery instead of successful, so the
                // status can tell chain runs apart.
                if (result)
                    lenmruntaskstatus = RunTaskStatus.successfulLinkQuery;

                // On the normal path, the extracted count is stored, the run log is written and
                // the e-mail is sent. If the Excel writer cut rows, the status says "partially
                // written"; otherwise it gives the full count. On the server edition, the writer's
                // DataSourceStream is handed to ServerRunner as the output.
                if (!noRecordsFetch)
                {
                    RecordsExtractedinRun = lintNoOfRecExtracted;
                    WriteLogAfterRun(pstrRunLogInfo);
                    SendEmailAfterRun(pobjFMsapConnector.SystemName, lintNoOfRecExtracted, pstrRunLogInfo.TimeToExecute);

                    if (pobjCorrectResultWriter is ExcelWriter && ((ExcelWriter)(pobjCorrectResultWriter)).ExcelRowLimitExceeded)
                    {
                        OnRunTaskStatus(lenmruntaskstatus, string.Format(AthenaEngineResource.IDS_PartiallyRecordsWritten, lintNoOfRecExtracted.ToString()));
                    }
                    else
                    {
                        OnRunTaskStatus(lenmruntaskstatus, string.Format(AthenaEngineResource.IDS_NumberOfRecordsExtracted, lintNoOfRecExtracted.ToString()));
                    }

                    if (ServerRunner != null && _menumAppEdition == AppEdition.querySHUTTLEServer)
                        ServerRunner.ResultWriterOutput = MobjResultWriter.DataSourceStream;

                }
                else
                {
                    // On the no-record path, a run log with 0 records is built. Server and web
                    // service editions add it to ServerRunner with the message; the web service
                    // also sets RunLog and clears QueryDataAsXML. The other editions write an
                    // unattended log entry instead.
                    RecordsExtractedinRun = 0;
                    LogManager pobjSrvrLogManager = null;
                    pstrRunLogInfo = GetRunLogInfoStruct(pobjFMsapConnector, StartDate, 0);
                    if ((MenumAppEdition.Equals(AppEdition.querySHUTTLEServer) || MenumAppEdition.Equals(AppEdition.querySHUTTLEWebService)) && ServerRunner != null)
                    {
                        ServerRunner.RunUnattendedLogDetails = null;
                        pstrRunLogInfo.Message = noRecordMessage;
                        ServerRunner.RunLogDetails.Add(pstrRunLogInfo);

                        if (MenumAppEdition.Equals(AppEdition.querySHUTTLEWebService))
                        {
                            ServerRunner.RunLog = ResultWriter.GetLogString(pstrRunLogInfo).ToString();
                            ServerRunner.QueryDataAsXML = null;
                        }
                    }
                    else
                    {
                        // Unattended SQL Server runs on ServerRunner log to the runner's own log
                        // file; every other case logs to the default log path from the application
                        // options.
                        if (MobjResultWriter is SqlServerWriter && MenumAppEdition == AppEdition.querySHUTTLEServerRunner)
                        {
                            pobjSrvrLogManager = new LogManager(MobjSrvrRunnerData.LogFilePathSrvrRunner);
                        }
                        else
                        {
                            pobjSrvrLogManager = new LogManager(AppOptions.ApplicationOptions.Instance.ApplicationDefault.DefaultPathLogFile);
                        }

                        UnattendedLogInfoStruct pstrUnAttendedLogInfo = new UnattendedLogInfoStruct { Message = noRecordMessage, TimeOfOccurence = DateTime.Now };
                        pobjSrvrLogManager.WriteUnattendedLog(pstrRunLogInfo, pstrUnAttendedLogInfo);
                    }
                    OnRunTaskStatus(lenmruntaskstatus, noRecordMessage);
                }

                if (pobjSAPDataExtractor is AthenaEngine.Extractor.WFMDataExtractor || pobjSAPDataExtractor is AthenaEngine.Extractor.LDBDataExtractor)
                {
                    // For WFM and LDB runs from version 6200 with tracing on and not suppressed,
                    // the trace for this WFM ID is extracted and written. The flag then stops the
                    // catch block from writing it again.
                    if (pobjFMsapConnector.ExpectedClientVersion >= 6200 && MobjAdvanceRunInfo.WriteTraceOfRun && !blnNoWriteRunAsNonFM)
                    {
                        ExtractAndWriteTrace(pobjSAPDataExtractor, pstrQueryWFMID);
                        runHasTakenPlace = true;
                    }
                }

                if (result)
                {
                    // A linked head query returns whatever the linked script action returns. A
                    // standalone run that gets this far returns true.
                    linkingSucesful = PerformActionOnLinkedScript(linkingSucesful);
                }
                else
                {
                    linkingSucesful = true;
                }

                StartShowRunningIcon(this, ShowRunningIconOptions.Hide);

                return linkingSucesful;

            }
            catch (Exception exp)
            {
                // Any failure in setup, extraction or writing ends up here. It is logged with its
                // stack trace, the engine error flag is set and the running indicator is hidden.
                log.Error("Error in Run: " + exp.Message);
                log.Error(exp.StackTrace);
                _errorFromEngine = true;//for status
                StartShowRunningIcon(this, ShowRunningIconOptions.Hide);
                if (pobjSAPDataExtractor is AthenaEngine.Extractor.WFMDataExtractor || pobjSAPDataExtractor is AthenaEngine.Extractor.LDBDataExtractor)
                {
                    // The trace is written even after a failure, unless the success path already
                    // wrote it, so that a failed WFM or LDB run still leaves a trace.
                    if (pobjFMsapConnector.ExpectedClientVersion >= 6200 && MobjAdvanceRunInfo.WriteTraceOfRun && !blnNoWriteRunAsNonFM && !runHasTakenPlace)
                    {
                        ExtractAndWriteTrace(pobjSAPDataExtractor, pstrQueryWFMID);
                    }
                }

                if (MenumAppEdition.Equals(AppEdition.querySHUTTLEWebService) && ServerRunner != null)
                {
                    ServerRunner.QueryDataAsXML = null;
                }

                // Only MobjResultWriter is cleaned up here; a different writer chosen by
                // CheckForDataExistence is not touched in this block.
                if (MobjResultWriter is ExcelWriter)
                {
                    ((ExcelWriter)(MobjResultWriter)).CleanUp();
                }

                if (MenumAppEdition.Equals(AppEdition.querySHUTTLEServer) && ServerRunner != null)
                {

                    // The server edition records the failed run with -1 records and keeps the
                    // exception message as the unattended log details.
                    pstrRunLogInfo = GetRunLogInfoStruct(pobjFMsapConnector, StartDate, -1);
                    ServerRunner.RunLogDetails.Add(pstrRunLogInfo);
                    ServerRunner.RunUnattendedLogDetails = new UnattendedLogInfoStruct { Message = exp.Message, TimeOfOccurence = DateTime.Now };
                }

                // Unattended SQL Server runs on ServerRunner, and runs with _logErrorMsg set, also
                // write the error to an unattended log file. The file is the runner's log for SQL
                // Server output and the default log path otherwise.
                if ((MobjResultWriter is SqlServerWriter && MenumAppEdition == AppEdition.querySHUTTLEServerRunner && !MobjSrvrRunnerData.IsRunNow) || _logErrorMsg)
                {
                    LogManager pobjSrvrLogManager = null;
                    if (MobjResultWriter is SqlServerWriter)
                    {
                        pobjSrvrLogManager = new LogManager(MobjSrvrRunnerData.LogFilePathSrvrRunner);
                    }
                    else
                    {
                        pobjSrvrLogManager = new LogManager(AppOptions.ApplicationOptions.Instance.ApplicationDefault.DefaultPathLogFile);
                    }
                    pstrRunLogInfo = GetRunLogInfoStruct(pobjFMsapConnector, StartDate, -1);
                    UnattendedLogInfoStruct pstrUnAttendedLogInfo = new UnattendedLogInfoStruct { Message = exp.Message, TimeOfOccurence = DateTime.Now };
                    pobjSrvrLogManager.WriteUnattendedLog(pstrRunLogInfo, pstrUnAttendedLogInfo);
                }

                // Callers without a status subscriber, and the server edition, get an
                // AthenaQueryException. Everyone else gets an error status and a false return. For
                // an out-of-memory inner exception, the message is the resource text plus the
                // inner message, except on the server edition, which uses the outer message.
                if (exp.InnerException != null && exp.InnerException is OutOfMemoryException)
                    if (RunTaskStatusEvent == null)
                        throw new AthenaQueryException(AthenaEngineResource.IDM_OutOfMemoryException + "\n\n" + exp.InnerException.Message);
                    else if (MenumAppEdition.Equals(AppEdition.querySHUTTLEServer))
                        throw new AthenaQueryException(exp.Message);
                    else
                        OnRunTaskStatus(RunTaskStatus.error, AthenaEngineResource.IDM_OutOfMemoryException + "\n\n" + exp.InnerException.Message);
                else
                    if (RunTaskStatusEvent == null)
                    throw new AthenaQueryException(exp.Message);
                else if (MenumAppEdition.Equals(AppEdition.querySHUTTLEServer))
                    throw new AthenaQueryException(exp.Message);
                else
                    OnRunTaskStatus(RunTaskStatus.error, exp.Message);

                return false;
            }
            finally
            {
                //This code block reverts the error flow for linked run forms.
                bool queryIsLinked = _mobjLinkedQryInfo.LinkedQueries != null && 
                    _mobjLinkedQryInfo.LinkedQueries.Count > 0 && 
                    _mobjLinkedQryInfo.LinkedQueries[0].Equals(currentQueryName, StringComparison.InvariantCultureIgnoreCase);

                // WFM and LDB multi-table runs that created a chunk record delete their own chunks
                // and any orphan chunks. Being in finally, this runs on success, on abort and on
                // error.
                if (pobjSAPDataExtractor is AthenaEngine.Extractor.WFMDataExtractor || pobjSAPDataExtractor is AthenaEngine.Extractor.LDBDataExtractor)
                {
                    if (pobjFMsapConnector.ExpectedClientVersion >= 6200 && !MobjRunInfo.IsSingleTableQuery && lintChunkValue > 0 && !MenumAppEdition.Equals(AppEdition.querySHUTTLEWebService) && !MenumAppEdition.Equals(AppEdition.querySHUTTLEServer) && pobjUDChunk != null)
                    {
                        pobjUDChunk.DeleteCurrentAndAllOrphanChunks(pobjSAPDataExtractor, pblnHasSpecialFields);
                    }
                }

                // If run was linked to use ALF file, then the connector object created this class i.e. responsibility to close connector also lies with this
                // method.
                if ((queryIsLinked && _mobjLinkedQryInfo.ParentQryHasALF )|| (!_linkQryRun && MobjAdvanceRunInfo.AlfFilePath.Trim().Length > 0))
                {
                    if (pobjFMsapConnector != null)
                    {
                        pobjFMsapConnector.CloseConnection(true);
                    }
                    pobjFMsapConnector = null;
                    if (pobjConnector != null && pobjConnector.IsConnectionOpen)
                    {
                        pobjConnector.CloseConnection(false);
                        pobjConnector.OpenConnection();
                    }
                }
                // Only the head of a chain runs this. It reopens the head query through the event,
                // reports linked-run success when linking worked and no child failed, and clears
                // the chain list and the linked flag so the next run starts fresh.
                if (queryIsLinked)
                {
                    if (OnQryOpenFromEngine != null)
                    {
                        OnQryOpenFromEngine(this, new OpenFromEngineEventArgs(_mobjLinkedQryInfo.LinkedQueries[0], false));
                    }
                    if (linkingSucesful && _linkRunFail == false)
                    {                        
                        OnRunTaskStatus(RunTaskStatus.successful, AthenaEngineResource.AQ_IDM_SuccessfulLinkRun);
                    }

                    _mobjLinkedQryInfo.LinkedQueries.Clear();
                    _linkQryRun = false;
                }

                // The stop request is cleared so that it can't cancel the next run. Impersonation
                // is reverted again because the early returns and exceptions skip the revert after
                // the switch.
                _stopDataExtraction = false;
                if (MobjResultWriter is SqlServerWriter && ((SqlServerWriter)(MobjResultWriter)).DomainName.Length > 0)
                {
                    ImpersonationUtil.RevertToSelf();
                }
            }
        }
    }
}

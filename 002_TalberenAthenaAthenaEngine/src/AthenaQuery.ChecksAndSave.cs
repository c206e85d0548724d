using System;
using System.IO;
using System.Threading;
using System.Xml;
using System.ComponentModel;

using Talberen.Common.SapConnectorApi;
using EH = Talberen.Athena.AthenaEngine.Extractor;
using SQD = Talberen.Athena.AthenaEngine.ShuttleQuery;
using QW = Talberen.Athena.AthenaEngine.QueryResultWriter;
using VI = Talberen.Athena.AthenaEngine.QBVisualInfo;
using CM = Talberen.Athena.AthenaEngine.Component;
using WSI = Talberen.Athena.AthenaEngine.WSQueryFieldList;
using System.Linq;
using Talberen.Athena.AthenaEngine.Resource;

namespace Talberen.Athena.AthenaEngine
{
    /// <summary>
    /// This is the AthenaQuery class, and holds all the necessary attributes and methods for handling an AthenaQuery.
    /// </summary>
    public partial class AthenaQuery
    {
        /// <summary>
        /// This function performs FM Version specific checks on the query. This should be called after the FM Version is known
        /// </summary>
        /// <param name="pobjSapConnector">SapConnector ref obj, to check the FM version and sap version</param>
        public void FMVersionChecks(SapConnector pobjSapConnector)
        {
            if (pobjSapConnector.FMExistence)
            {
                // The FM version is held as an integer times 1000, so 6100 is shown as 6.1 and
                // 10200 as 10.2 in the messages.
                double versionToScina = pobjSapConnector.ExpectedClientVersion / 1000.0;
                switch (MobjHeader.QueryType)
                {
                    case ShuttleQuery.QueryDatasourceType.Table:
                        {
                            // Alias table queries need FM version 6.2 or later; only version 6100
                            // is rejected here.
                            if (pobjSapConnector.ExpectedClientVersion == 6100 && ((ShuttleQuery.RunInfoTable)this.MobjRunInfo).IsAliasTableQuery)
                            {
                                throw new ShuttleQuery.AthenaQueryException(String.Format(AthenaEngineResource.IDM_NoAliasQueryOnOldFM, versionToScina.ToString(), "6.2"));
                            }
                            // From 6200 on, an alias query is still refused when it reads a single
                            // table.
                            if (pobjSapConnector.ExpectedClientVersion >= 6200 && MobjRunInfo.IsSingleTableQuery && ((ShuttleQuery.RunInfoTable)this.MobjRunInfo).IsAliasTableQuery)
                            {
                                throw new ShuttleQuery.AthenaQueryException(AthenaEngineResource.IDM_NoRunForSingleTableAliasQuery);
                            }
                            // Up to and including version 10000, at most 9 tables may be joined in
                            // one query.
                            if (pobjSapConnector.ExpectedClientVersion <= 10000 && GetTableCountInQuery() > 9)
                            {
                                throw new ShuttleQuery.AthenaQueryException(String.Format(AthenaEngineResource.IDM_CannotRunMoreTablesQuery, versionToScina.ToString(), "10.1"));
                            }
                            // Left outer joins need FM version 10.2 or later.
                            if (pobjSapConnector.ExpectedClientVersion < 10200 && ((ShuttleQuery.RunInfoTable)this.MobjRunInfo).JoinType == ShuttleQuery.JoinType.LeftOuter)
                            {
                                throw new ShuttleQuery.AthenaQueryException(String.Format(AthenaEngineResource.IDM_NoLeftJoinOnOldFM
                                , Convert.ToString(pobjSapConnector.ExpectedClientVersion / 1000.0), "10.2"));
                            }
                        }
                        break;
                    case ShuttleQuery.QueryDatasourceType.LDB:
                        // Logical database queries need FM version 10.0 or later.
                        if (pobjSapConnector.ExpectedClientVersion < 10000)
                        {
                            throw new ShuttleQuery.AthenaQueryException(String.Format(AthenaEngineResource.IDM_NoLDBRunForOldFM, versionToScina.ToString(), "10.0"));
                        }
                        break;
                    case ShuttleQuery.QueryDatasourceType.InfoSetQuery:
                        break;
                }
            }
            else
            {
                // Without the function module, logical database queries cannot run at all; table
                // and InfoSet queries pass unchecked.
                switch (MobjHeader.QueryType)
                {
                    case ShuttleQuery.QueryDatasourceType.LDB:
                        throw new ShuttleQuery.AthenaQueryException(String.Format(AthenaEngineResource.IDM_NoLDBRunForNonFM, "10.0"));
                }
            }
        }

        /// <summary>
        /// Clear the AthenaQuery and QueryData Objects
        /// </summary>
        public void ClearAthenaQuery()
        {
            // Initialize all the tables & set the all corresponding attributes to Empty string
            InitalizeShuttleQueryTable();
            // Header, run info and visual data wrap the freshly initialised tables by reference,
            // so they must be rebuilt after InitalizeShuttleQueryTable. Run info is reset to the
            // table query type.
            MobjHeader = new ShuttleQuery.Header(ref mdtHeader);
            MobjRunInfo = ShuttleQuery.RunInfo.GetRunInfoTypeObject(ShuttleQuery.QueryDatasourceType.Table, ref mdtRunInfo, true);
            MobjVisualData = new ShuttleQuery.VisualData(ref mdtVisualData);
            MobjAdvanceRunInfo = new ShuttleQuery.AdvanceRunInfo(ref mdtAdvanceRunInfo);

            _mobjQueryFieldList = new QueryFieldList.FieldList();
            _mobjVisualInfo = new VI.VisualInfo();

        }

        /// <summary>
        /// Check for the Row limit is set for the excel target
        /// </summary>
        public void CheckExcelRowCountExceed()
        {
            if (MobjResultWriter is QW.ExcelWriter)
            {
                int lintStartRow = ((QW.ExcelWriter)MobjResultWriter).StartRow;
                int lintNoOfRows = QW.ExcelWriter.ExcelResultFileRowCount((QW.ExcelWriter)MobjResultWriter);
                // A start row beyond the sheet's row count is reported separately from a result
                // that does not fit.
                if (lintStartRow > lintNoOfRows)
                {
                    throw new ShuttleQuery.AthenaQueryException(String.Format(AthenaEngineResource.AQ_IDM_StartRowGTExcelvalue, lintNoOfRows));
                }
                else if (Convert.ToInt64(lintStartRow + MobjRunInfo.NoOfRecordsFetched - 1) > lintNoOfRows)
                {
                    throw new ShuttleQuery.AthenaQueryException(String.Format(AthenaEngineResource.AQ_IDM_NotEnoughXLRows, (MobjRunInfo.NoOfRecordsFetched).ToString()));
                }
            }
        }

        /// <summary>
        /// Wait for the mail send request to be send completely
        /// </summary>
        public void WaitForMailSend()
        {
            OnRunTaskStatus(RunTaskStatus.infomail, AthenaEngineResource.IDS_SendingMail);

            while (_isMailSent == AthenaQuery.MailSendingState.Sending) System.Threading.Thread.Sleep(100);
            if (_isMailSent == AthenaQuery.MailSendingState.Failed)
            {
                // The state is moved to SendComplete before throwing, so a later wait does not
                // report the same failure again.
                IsMailSent = AthenaQuery.MailSendingState.SendComplete;
                throw new ShuttleQuery.AthenaQueryException(AthenaEngineResource.IDM_MailSendingFailed);
            }
        }

        /// <summary>
        /// Returns the number of records the query would fetch, or -1 when the query type matches
        /// no case. In the web service and server editions the connection is always closed on exit,
        /// also when an exception is thrown.
        /// </summary>
        public int GetQueryResultNoOfrecords(SapConnector pobjConnector)
        {
            int returnValue = -1;
            try
            {
                if (MenumAppEdition.Equals(AppEdition.querySHUTTLEWebService) || MenumAppEdition.Equals(AppEdition.querySHUTTLEServer))
                {
                    // In the server editions the connector is rebuilt from the runner's credential
                    // file when one is set, replacing the connector passed in.
                    MobjAdvanceRunInfo.AlfFilePath = ServerRunner.SAPCredentials;
                    if (MobjAdvanceRunInfo.AlfFilePath.Trim().Length > 0)
                        GetConnectorObjFromAlf(ref pobjConnector);
                }
                //Set the Input File path used in field condition with the corresponding value from AdvanceRunInfo
                SetInputFilePathinFieldCondition();
                EH.SapDataExtractor lobjSapExtractor = null;
                EH.SapDataExtractor.GetDataExtractorObject(ref pobjConnector, ref lobjSapExtractor, MobjRunInfo);
                this.CheckForVisualInfo(lobjSapExtractor);
                if (MenumAppEdition.Equals(AppEdition.querySHUTTLEWebService) || MenumAppEdition.Equals(AppEdition.querySHUTTLEServer))
                {
                    // The extractor runs under the runner's impersonation token only when one was
                    // obtained.
                    if (ServerRunner != null && ServerRunner.ImpersonateToken != IntPtr.Zero)
                    {
                        // pass the impersonate token into the Extractor
                        lobjSapExtractor.ImpersonateToken = ServerRunner.ImpersonateToken;
                    }
                }
                switch (MobjHeader.QueryType)
                {
                    case ShuttleQuery.QueryDatasourceType.Table:
                        if (lobjSapExtractor is EH.NonFMMultiTableExtractor)
                        {
                            (lobjSapExtractor).InitializeAuthorizationExceptionTable();
                        }
                        if (MobjRunInfo.MismatchFieldInQuery)
                        {
                            // need to retain the property value, when query data is changed, because getting exacount
                            //will change the query data value to true which may cause display the save dialog
                            bool queryDataChanged = _queryDataChanged;
                            // Setting this property marks the query data as changed, so the flag
                            // is read before and restored after; otherwise counting records could
                            // make a save prompt appear.
                            MobjAdvanceRunInfo.AdaptiveQueryThrottling = true;
                            _queryDataChanged = queryDataChanged;
                        }
                        returnValue = GetNoOfRecordAsyn(lobjSapExtractor);
                        break;

                    case ShuttleQuery.QueryDatasourceType.InfoSetQuery:
                        returnValue = GetInfosetQueryNoOfRecordAsyn(lobjSapExtractor);
                        break;

                    case ShuttleQuery.QueryDatasourceType.LDB:
                        // Repeats the version rules of FMVersionChecks for logical databases,
                        // since the count may be requested without those checks having run.
                        if (!pobjConnector.FMExistence)
                        {
                            throw new ShuttleQuery.AthenaQueryException(String.Format(AthenaEngineResource.IDM_NoLDBRunForNonFM, "10.0"));
                        }
                        else if (pobjConnector.ExpectedClientVersion < 10000)
                        {
                            double versionToScina = pobjConnector.ExpectedClientVersion / 1000.0;
                            throw new ShuttleQuery.AthenaQueryException(String.Format(AthenaEngineResource.IDM_NoLDBRunForOldFM, versionToScina.ToString(), "10.0"));
                        }
                        returnValue = GetNoOfRecordAsyn(lobjSapExtractor);
                        break;
                }

            }
            finally
            {
                if (MenumAppEdition.Equals(AppEdition.querySHUTTLEWebService) || MenumAppEdition.Equals(AppEdition.querySHUTTLEServer))
                {
                    if (pobjConnector != null)
                    {
                        pobjConnector.CloseConnection(false);
                    }
                    // Clears only the local reference; the caller still holds its own variable,
                    // but the connection behind it is closed.
                    pobjConnector = null;
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Save the query to the given file path
        /// </summary>
        /// <param name="pstrQueryFilePath">Local file path to save the query xml file to</param>
        public bool Save(string pstrQueryFilePath)
        {
            //Preserve the compatibilty for ask type run info - reinitalizes the run table with supported elements.
            PerformPreSaveOperations();

            //Save the athena query
            CM.UnicodedXml.WriteUnicodedXml(this.mdsShuttleQuery, pstrQueryFilePath);
            // Always returns true; write failures surface as exceptions instead.
            return true;
        }

        public bool Save(System.Xml.XmlTextWriter xt)
        {
            //Preserve the compatibilty for ask type run info - reinitalizes the run table with supported elements.
            PerformPreSaveOperations();
            // The pre-save step must come first so the written XML carries only the run info
            // elements that stay compatible.
            SaveWithoutPreSaveOperations(xt);
            return true;
        }
    }
}

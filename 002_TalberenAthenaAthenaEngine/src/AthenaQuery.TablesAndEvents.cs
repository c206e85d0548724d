using System;
using System.Data;
using System.Data.SQLite;
using System.Security.Cryptography;
using System.Net.Mail;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using SpreadsheetGear;
using Talberen.Common.SapConnectorApi;
using Talberen.Athena.AthenaEngine.Component;
using Talberen.Athena.AthenaEngine.Extractor;
using Talberen.Athena.AthenaEngine.QueryResultWriter;
using Talberen.Athena.AthenaEngine.Resource;
using Talberen.Athena.AthenaEngine.QueryFieldList;
using log4net;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.Versioning;

namespace Talberen.Athena.AthenaEngine
{
    /// <summary>
    /// All attributes needed for query are exposed in this object.
    /// </summary>
    public partial class AthenaQuery
    {
        #region Delegates

        /// <summary>
        /// Delegate for method AthenaQuery.WriteData().
        /// </summary>
        /// <param name="pobjQueryResultDetail">Query result.</param>
        /// <param name="pobjResultWriter">Writer object for writing the query result to the respective destination.</param>
        /// <param name="pIsLastChunk">Indicates if the chunk is the last chunk.</param>
        /// <returns>returns false if client is write data in memory; otherwise true.</returns>
        private delegate bool DlgWriteData(QueryResultDetail pobjQueryResultDetail, ResultWriter pobjResultWriter, bool pIsLastChunk);

        /// <summary>
        /// Delegate for method AthenaQuery.WriteDataInMemory().
        /// </summary>
        /// <param name="pobjQueryResultDetail">Query result.</param>
        /// <param name="pobjResultWriter">Writer object for writing the query result to the respective destination.</param>
        /// <param name="pIsLastChunk">Indicates if the chunk is the last chunk.</param>
        /// <returns>returns result in Xml; </returns>
        private delegate string DlgWriteDataInMemory(QueryResultDetail pobjQueryResultDetail, ResultWriter pobjResultWriter, bool pIsLastChunk);

        /// <summary>
        /// Delegate for method AthenaQuery.GetQueryResult().
        /// </summary>
        /// <param name="pobjQueryRunnableData">Container object for all data regarding the query.</param>
        /// <returns>Returns query result.</returns>
        private delegate QueryResultDetail DlgGetQueryResult(ExtractorInputDetail pobjQueryRunnableData);

        /// <summary>
        /// Delegate for method AthenaQuery.GetChunkResult().
        /// </summary>
        /// <param name="pobjQueryResultDetail">Query result.</param>        
        /// <param name="pblnWriteTrace">Indicates whether to write log file.</param>
        /// <param name="pstrQueryID">Unique guid for the query.</param>
        /// <param name="pintChunkNumber">Chunk number of the extracted query. For example, for a query hitting 150000 records and the chunk value being 50000, the extracted data will be in 3 chunks - 1,2 and 3.</param>
        /// <param name="pblnDeleteChunk">chunk should be deleted or not</param>
        private delegate string DlgGetChunkResult(ref QueryResultDetail pobjQueryResultDetail, bool pblnWriteTrace, string pstrQueryID, int pintChunkNumber, bool pblnDeleteChunk, bool pblnUseEncoding);

        /// <summary>
        /// Delegate for method AthenaQuery.GetNoOfRecords().
        /// </summary>
        /// <param name="pobjQueryRunnableData">Container object for all data regarding the query.</param>
        /// <returns>Returns number of records.</returns>
        private delegate int DlgGetNoOfRecords(ExtractorInputDetail pobjQueryRunnableData);

        /// <summary>
        /// Delegate for method AthenaQuery.GetDataFromSQLLite().
        /// </summary>
        /// <param name="pobjExtractor">Extractor object which is main object for extraction of data.</param>
        /// <param name="pintChunkValue">Maximum number of records per chunk.</param>
        /// <param name="pintRowSkipindex">Offset index.</param>
        /// <returns>Returns one chunk of data.</returns>
        private delegate QueryResultDetail DlgGetDataFromSQLLite(SapDataExtractor pobjExtractor, int pintChunkValue, int pintRowSkipindex);

        /// <summary>
        /// Delegate for method AthenaQuery.SendMail().
        /// </summary>
        /// <param name="pobjMailMessage">Mail message.</param>
        private delegate void DlgSendMail(MailMessage pobjMailMessage);

        /// <summary>
        /// Delegate for method AthenaQuery.ClearLingeringChunk().
        /// </summary>
        private delegate void DlgClearLingeringChunk();

        #endregion

        /// <summary>
        /// State of mail sending.
        /// </summary>
        public enum MailSendingState
        {
            SendComplete = 0,
            Sending = 1,
            Failed = 2,
        }

        #region Member Variables

        public static readonly string StrKeyValue = "StartOfYear,StartOfMonth,StartOfWeek,Today,EndOfYear,EndOfMonth,EndOfWeek";


        #endregion

        #region method members

        /// <summary>
        /// It initializes the shuttle query file  schema.
        /// </summary>
        private void InitalizeShuttleQueryTable()
        {
            // The Header, RunInfo and VisualData tables each get exactly one empty row here, so
            // readers and writers can use Rows[0] without checking for an empty table.
            mdtHeader = new DataTable(ShuttleQueryTableName.Header.ToString());
            mdtRunInfo = new DataTable(ShuttleQueryTableName.RunInfo.ToString());
            mdtVisualData = new DataTable(ShuttleQueryTableName.VisualData.ToString());

            //Initial schema of header
            mdtHeader.Columns.Add(HeaderFields.SAPSystemID.ToString(), typeof(string));
            mdtHeader.Columns.Add(HeaderFields.SAPClient.ToString(), typeof(string));
            mdtHeader.Columns.Add(HeaderFields.QueryCreator.ToString(), typeof(string));
            mdtHeader.Columns.Add(HeaderFields.DateTimeOfCreation.ToString(), typeof(DateTime));
            mdtHeader.Columns.Add(HeaderFields.Password.ToString(), typeof(string));
            mdtHeader.Columns.Add(HeaderFields.ReasonToCreate.ToString(), typeof(string));
            mdtHeader.Columns.Add(HeaderFields.Title.ToString(), typeof(string));
            mdtHeader.Columns.Add(HeaderFields.Comments.ToString(), typeof(string));
            mdtHeader.Columns.Add(HeaderFields.QuerySAPType.ToString(), typeof(string));
            //BI 4.0 changes
            mdtHeader.Columns.Add(HeaderFields.QueryType.ToString(), typeof(string));
            //End of BI 4.0 changes
            DataRow ldrHeader = mdtHeader.NewRow();
            // This single row is the only header row; adding a second one would leave Rows[0]
            // holding only part of the values.
            mdtHeader.Rows.Add(ldrHeader);

            //Initial schema of Run Info
            mdtRunInfo.Columns.Add(RunInfoFields.IsSingleTableQuery.ToString(), typeof(bool));
            mdtRunInfo.Columns.Add(RunInfoFields.SqlQueryText.ToString(), typeof(string));
            mdtRunInfo.Columns.Add(RunInfoFields.TablesUsed.ToString(), typeof(string));
            mdtRunInfo.Columns.Add(RunInfoFields.ReasonForRun.ToString(), typeof(string));
            mdtRunInfo.Columns.Add(RunInfoFields.NoOfRecordsFetched.ToString(), typeof(int));
            mdtRunInfo.Columns.Add(RunInfoFields.ResultWriterType.ToString(), typeof(string));
            mdtRunInfo.Columns.Add(RunInfoFields.WebPublishSupported.ToString(), typeof(string));
            mdtRunInfo.Columns.Add(RunInfoFields.JoinType.ToString(), typeof(int));
            // RunInfo also keeps a single row, and its int column starts out as DBNull until it is
            // set, not as zero.
            DataRow ldrRunInfo = mdtRunInfo.NewRow();
            mdtRunInfo.Rows.Add(ldrRunInfo);
            
            //Initial schema for VisualData
            mdtVisualData.Columns.Add(VisualDataFields.QueryTableInfo.ToString(), typeof(string));
            mdtVisualData.Columns.Add(VisualDataFields.TableList.ToString(), typeof(string));
            mdtVisualData.Columns.Add(VisualDataFields.SqlLayout.ToString(), typeof(string));
            DataRow ldrVisualData = mdtVisualData.NewRow();
            mdtVisualData.Rows.Add(ldrVisualData);

            //Initial schema of MapperData
            MdtMapperData = new DataTable(ShuttleQueryTableName.MapperData.ToString());
            MdtMapperData.Columns.Add(MapperDataFields.FieldName.ToString(), typeof(string));
            MdtMapperData.Columns.Add(MapperDataFields.Expression.ToString(), typeof(string));
            MdtMapperData.Columns.Add(MapperDataFields.ExpressionAlias.ToString(), typeof(string));
            MdtMapperData.Columns.Add(MapperDataFields.FieldDesc.ToString(), typeof(string));
            MdtMapperData.Columns.Add(MapperDataFields.FieldType.ToString(), typeof(string));
            MdtMapperData.Columns.Add(MapperDataFields.FieldSize.ToString(), typeof(int));
            MdtMapperData.Columns.Add(MapperDataFields.MappedColumn.ToString(), typeof(string));
            MdtMapperData.Columns.Add(MapperDataFields.FieldSapType.ToString(), typeof(string));
            MdtMapperData.Columns.Add(MapperDataFields.ExcelExpression.ToString(), typeof(string));
            MdtMapperData.Columns.Add(MapperDataFields.RowKey.ToString(), typeof(string));
            MdtMapperData.Columns.Add(MapperDataFields.EvaluatedColumn.ToString(), typeof(string));
            MdtMapperData.Columns.Add(MapperDataFields.ClearEvaluatedColumn.ToString(), typeof(bool));
            MdtMapperData.Columns.Add(MapperDataFields.EvaluatedColumnDescription.ToString(), typeof(string));
            MdtMapperData.Columns.Add(MapperDataFields.Sorting.ToString(), typeof(bool));
            // The SortType column stores the enum type itself, so any value put into it has to be
            // a QueryFieldList.SortType.
            MdtMapperData.Columns.Add(MapperDataFields.SortType.ToString(), typeof(QueryFieldList.SortType));

            //Initial schema of AdvanceRunInfo
            mdtAdvanceRunInfo = new DataTable(ShuttleQueryTableName.AdvanceRunInfo.ToString());
            mdtAdvanceRunInfo.Columns.Add(AdvanceRunInfoFields.AlfFilePath.ToString(), typeof(string));
            mdtAdvanceRunInfo.Columns.Add(AdvanceRunInfoFields.AppendDataInResultSouce.ToString(), typeof(bool));
            mdtAdvanceRunInfo.Columns.Add(AdvanceRunInfoFields.ClearResultSource.ToString(), typeof(bool));
            mdtAdvanceRunInfo.Columns.Add(AdvanceRunInfoFields.CloseAfterRun.ToString(), typeof(bool));
            mdtAdvanceRunInfo.Columns.Add(AdvanceRunInfoFields.IsResultSourceEmpty.ToString(), typeof(bool));
            mdtAdvanceRunInfo.Columns.Add(AdvanceRunInfoFields.SaveAndClose.ToString(), typeof(bool));
            mdtAdvanceRunInfo.Columns.Add(AdvanceRunInfoFields.ChunkValue.ToString(), typeof(int));
            mdtAdvanceRunInfo.Columns.Add(AdvanceRunInfoFields.TimeOut.ToString(), typeof(int));
            mdtAdvanceRunInfo.Columns.Add(AdvanceRunInfoFields.WriteHeader.ToString(), typeof(bool));
            mdtAdvanceRunInfo.Columns.Add(AdvanceRunInfoFields.WriteExpression.ToString(), typeof(bool));
            mdtAdvanceRunInfo.Columns.Add(AdvanceRunInfoFields.WriteTraceOfRun.ToString(), typeof(bool));
            mdtAdvanceRunInfo.Columns.Add(AdvanceRunInfoFields.AdaptiveQueryThrottling.ToString(), typeof(bool));
            mdtAdvanceRunInfo.Columns.Add(AdvanceRunInfoFields.QueryLinked.ToString(), typeof(bool));
            mdtAdvanceRunInfo.Columns.Add(AdvanceRunInfoFields.LinkedQryPath.ToString(), typeof(string));
            mdtAdvanceRunInfo.Columns.Add(AdvanceRunInfoFields.DataCarryOptions.ToString(), typeof(int));
            mdtAdvanceRunInfo.Columns.Add(AdvanceRunInfoFields.WFMBackgroundRun.ToString(), typeof(bool));
            mdtAdvanceRunInfo.Rows.Add(mdtAdvanceRunInfo.NewRow());
            // The infoset and deleted-join tables get no rows here; they are filled only when
            // there is data to record.
            InitializeNonOutputDataTableForInfoset();
            InitializeDeletedJoinsTable();
        }
        /// <summary>
        /// Data Table for non output data for infoset query
        /// </summary>
        private void InitializeNonOutputDataTableForInfoset()
        {
            // This table keeps one row for each field name, with a flag that says whether that
            // field was also added to the output.
            _mdtQueryNonOutputData = new DataTable(ShuttleQueryTableName.QueryNonOutputData.ToString());
            _mdtQueryNonOutputData.Columns.Add(QueryNonOutputDataFields.FieldName.ToString(), typeof(string));
            _mdtQueryNonOutputData.Columns.Add(QueryNonOutputDataFields.IsAddedInOutPut.ToString(), typeof(bool));

        }
        private void InitializeDeletedJoinsTable()
        {
            //Initializes the DataTable for the Deleted Joins
            MdtDeletedJoinsInfo = new DataTable(ShuttleQueryTableName.DeletedJoinsInfo.ToString());
            MdtDeletedJoinsInfo.Columns.Add(DeletedJoinsInfo.PrimaryTable.ToString(), typeof(string));
            MdtDeletedJoinsInfo.Columns.Add(DeletedJoinsInfo.PrimaryField.ToString(), typeof(string));
            MdtDeletedJoinsInfo.Columns.Add(DeletedJoinsInfo.ForeignTable.ToString(), typeof(string));
            MdtDeletedJoinsInfo.Columns.Add(DeletedJoinsInfo.ForeignField.ToString(), typeof(string));
        }


        /// <summary>
        /// Extracts the seconds from the TimeSpan and rounds it
        /// Takes a TimeSpan as a parameter. 
        /// If the value of the Hours, Minutes and Seconds is 0 then it returns one second.
        /// If the value of milliseconds more than 500 then it rounds the seconds i.e increments the seconds by 1.
        /// Otherwise milliseconds wont be used in the returned TimeSpan
        /// </summary>
        /// <param name="pTimespan">The TimeSpan Value sent by the Caller Method</param>
        /// <returns>Returns the Rounded TimeSpan </returns>
        private static TimeSpan ParseTimeSpan(TimeSpan pTimespan)
        {
            // Days is not checked, so a span of whole days with zero hours, minutes and seconds
            // also returns one second. For example, 2.00:00:00.300 gives 00:00:01.
            if (pTimespan.Hours == 0 && pTimespan.Minutes == 0 && pTimespan.Seconds == 0)
            {
                // Every span under one second, including zero and negative spans below a second,
                // comes out as one second.
                return new TimeSpan(0, 0, 0, 1);
            }

            // Milliseconds are rounded half up to the nearest second. For example, 00:01:05.500
            // gives 00:01:06 and 00:01:05.499 gives 00:01:05.
            if (pTimespan.Milliseconds >= 500)
            {
                // The TimeSpan constructor carries the extra second over, so 00:00:59.700 becomes
                // 00:01:00.
                pTimespan = new TimeSpan(pTimespan.Days, pTimespan.Hours, pTimespan.Minutes, pTimespan.Seconds + 1, 0);
            }
            else
            {
                pTimespan = new TimeSpan(pTimespan.Days, pTimespan.Hours, pTimespan.Minutes, pTimespan.Seconds, 0);
            }
            return pTimespan;
        }

        void StartShowRunningIcon(object sender, ShowRunningIconOptions pRunningIconOption)
        {
            // The shared event args object is changed and then raised again; with no handler
            // attached, the method only waits 100 ms.
            if (OnShowRunningIcon != null)
            {
                mobjShowRunningIconEventArgs.RunningIconOptions = pRunningIconOption;
                this.OnShowRunningIcon(this, mobjShowRunningIconEventArgs);
            }
            else
            {
                Thread.Sleep(100);
            }
        }

        private void SapConnector_SAPConnectionState(object sender, ConnectionStateEvent e)
        {
        }

        /// <summary>
        /// The status event is raised only when a handler is attached; if none is, the message is
        /// dropped.
        /// </summary>
        private void OnRunTaskStatus( RunTaskStatus pRunStatusTask, string pstrMessage)
        {
            if (RunTaskStatusEvent != null)
            {
                RunTaskStatusEventArgs e = new RunTaskStatusEventArgs(pRunStatusTask, pstrMessage);
                RunTaskStatusEvent(this, e);
            }
        }

        /// <summary>
        /// The visual data and layout strings go to the handler together with this query, so it can
        /// fill the query's field list.
        /// </summary>
        private void OnConvertVisualDataIntoFieldList(string pstrVisualData, string pstrLayout)
        {
            if (ConvertVisualDataIntoFieldList != null)
            {
                ConvertVisualDataIntoFieldList(new StringParameter(pstrVisualData, pstrLayout, this));
            }
        }

        /// <summary>
        /// If no handler is attached, nothing happens, and the join information is not extracted.
        /// </summary>
        private void OnExtractJoinInfoFromVisualData(string pstrVisualData, string pstrLayout)
        {
            if (ExtractJoinInfoFromVisualData != null)
            {
                ExtractJoinInfoFromVisualData(new StringParameter(pstrVisualData, pstrLayout, this));
            }
        }
        #endregion
    }
}

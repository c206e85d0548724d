using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Text;
using Talberen.Athena.AthenaEngine.Extractor;
using Talberen.Athena.AthenaEngine.QueryResultWriter;
using Talberen.Athena.AthenaEngine.Resource;
using Talberen.Athena.AthenaEngine.ShuttleQuery;

namespace Talberen.Athena.AthenaEngine.QueryResultWriter
{
    #region Class ResultWriter

    /// <summary>
    /// Common base for all result writers: holds destination settings, picks a concrete writer by
    /// type, builds the run log text, maps fields to result columns and applies optional sorting.
    /// </summary>
    public abstract class ResultWriter
    {
        #region Private variables

        private string _resultFileName = string.Empty;
        private string _resultDestination = string.Empty;
        private string _logCellOrColumn = string.Empty;
        /// <summary>
        /// Starts with an empty chunk spec (0, 0) so the property is never null before a caller
        /// sets it.
        /// </summary>
        private ChunkWritingSpecs _chunkWritingSpecs = new ChunkWritingSpecs(0, 0);
        private bool _isOverwriteFile;
        private AppEdition _appEdition;

        #endregion

        #region Public Implementations

        /// <summary>
        /// Passes the ChunkWritingSpecs to the Result Writer.
        /// </summary>
        /// <value></value>
        public ChunkWritingSpecs ChunkWritingSpecs
        {
            get { return _chunkWritingSpecs; }
            set { _chunkWritingSpecs = value; }
        }

        /// <summary>
        /// Whether the existing result file is overwritten.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if the result file is overwritten; otherwise, <c>false</c>.
        /// </value>
        public bool IsOverwriteFile
        {
            get
            {
                return _isOverwriteFile;
            }
            set
            {
                _isOverwriteFile = value;
            }
        }

        /// <summary>
        /// The query result file name
        /// </summary>
        public string ResultFileName
        {
            get
            {
                return _resultFileName;
            }
            set
            {
                if (value != _resultFileName)
                {
                    // Only a real change marks the query as altered, so setting the same name
                    // again does not flag unsaved changes.
                    AthenaQuery.QueryDataCanged = true;
                }
                _resultFileName = value;
            }
        }

        /// <summary>
        /// The destination where the query results are published.
        /// </summary>
        public string ResultDestination
        {
            get
            {
                return _resultDestination;
            }
            set
            {
                if (value != _resultDestination)
                {
                    // As with the file name, only a different value raises the changed flag.
                    AthenaQuery.QueryDataCanged = true;
                }
                _resultDestination = value;
            }
        }
        /// <summary>
        /// AppEdition: Web or Desktop version
        /// </summary>
        public AppEdition AppEdition
        {
            get
            {
                return _appEdition;
            }
            set
            {
                _appEdition = value;
            }
        }
        /// <summary>
        /// The cell in the result (MS Excel only) to log data update report.
        /// </summary>
        public string LogCellOrColumn
        {
            get
            {
                return _logCellOrColumn;
            }
            set
            {
                if (value != _logCellOrColumn)
                {
                    // Only a different value raises the changed flag.
                    AthenaQuery.QueryDataCanged = true;
                }
                _logCellOrColumn = value;
            }
        }
        /// <summary>
        /// Gets or sets the data stream whose mapping is to be displayed.
        /// </summary>
        /// <value>The data stream.</value>
        public byte[] DataSourceStream
        {
            get;
            set;
        }
        /// <summary>
        /// Used to get the sorting option from APp or Admin
        /// </summary>
        public bool DoSorting
        {
            get;
            set;
        }

        /// <summary>
        /// Return reference to the requested result writer type
        /// </summary>
        /// <param name="prwType">The result writer whose object is to be created.</param>
        /// <returns></returns>
        public static ResultWriter GetReportTypeObject(ResultWriterType prwType)
        {
            // Stays null for an unlisted type, so the method returns null rather than throwing;
            // callers must check.
            object objCreatedObject = null;
            switch (prwType)
            {
                case ResultWriterType.Text:
                    // Uses the first public constructor by reflection with no arguments, so each
                    // writer's first constructor must take no parameters or Invoke throws.
                    objCreatedObject = typeof(TextWriter).GetConstructors()[0].Invoke(null);
                    break;
                case ResultWriterType.XML:
                    objCreatedObject = typeof(XmlWriter).GetConstructors()[0].Invoke(null);
                    break;
                case ResultWriterType.Excel:
                    objCreatedObject = typeof(ExcelCom).GetConstructors()[0].Invoke(null);
                    break;
                case ResultWriterType.Access:
                    objCreatedObject = typeof(AccessWriter).GetConstructors()[0].Invoke(null);
                    break;
                case ResultWriterType.SqlServer:
                    objCreatedObject = typeof(SqlServerWriter).GetConstructors()[0].Invoke(null);
                    break;
                case ResultWriterType.ExcelSpreadSheet:
                    objCreatedObject = typeof(ExcelSpreadSheet).GetConstructors()[0].Invoke(null);
                    break;
                case ResultWriterType.SharePointList:
                    // This writer is created directly rather than by reflection.
                    objCreatedObject = new SharePointListWriter();
                    break;
                default:
                    break;
            }
            return (ResultWriter)objCreatedObject;
        }

        /// <summary>
        /// Returns a StringBuilder containing the data log.
        /// </summary>
        /// <param name="pRunLogInfoStruct">Instance of RunLogInfoStruct containing the value.</param>
        /// <returns></returns>
        public static StringBuilder GetLogString(RunLogInfoStruct pRunLogInfoStruct)
        {
            // Lines are joined with "\n" and the last line (reason for run) has no trailing
            // newline.
            StringBuilder sbLog = new StringBuilder();

            sbLog.Append(AthenaEngineResource.QR_IDM_SAPSytemAndClient);
            sbLog.Append(" - ");
            sbLog.Append(pRunLogInfoStruct.SAPSystem);
            sbLog.Append(" : ");
            sbLog.Append(pRunLogInfoStruct.Client);
            sbLog.Append("\n");

            sbLog.Append(AthenaEngineResource.QR_IDM_Username);
            sbLog.Append(" - ");
            sbLog.Append(pRunLogInfoStruct.UserName);
            sbLog.Append("\n");

            sbLog.Append(AthenaEngineResource.QR_IDM_QueryFileName);
            sbLog.Append(" - ");
            // Only the file name is logged, not its folder path.
            sbLog.Append(Path.GetFileName(pRunLogInfoStruct.QueryFileName));
            sbLog.Append("\n");

            sbLog.Append(AthenaEngineResource.QR_IDM_RecordsExtracted);
            sbLog.Append(" - ");
            sbLog.Append(pRunLogInfoStruct.NumberOfRecords.ToString());
            sbLog.Append("\n");

            sbLog.Append(AthenaEngineResource.QR_IDM_TimeToExecute);
            sbLog.Append(" - ");
            sbLog.Append(pRunLogInfoStruct.TimeToExecute.ToString());
            sbLog.Append("\n");

            sbLog.Append(AthenaEngineResource.QR_IDM_DwnldDateTime);
            sbLog.Append(" - ");
            // Long date and time formats follow the current culture, so the log text varies by
            // machine settings.
            sbLog.Append(pRunLogInfoStruct.DateTimeOfRun.ToLongDateString());
            sbLog.Append(" ");
            sbLog.Append(pRunLogInfoStruct.DateTimeOfRun.ToLongTimeString());
            sbLog.Append("\n");

            sbLog.Append(AthenaEngineResource.QR_IDM_ReasonForRun);
            sbLog.Append(" - ");
            sbLog.Append(pRunLogInfoStruct.ReasonForRun);

            return sbLog;
        }

        /// <summary>
        /// Used to determine whether a result file exists.
        /// </summary>
        /// <returns><c>true</c> if [result file exist]; otherwise, <c>false</c>.</returns>
        public bool ResultFileExist()
        {
            if (File.Exists(_resultFileName))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// checks if Result Writer Extension is correct
        /// </summary>
        /// <returns>Status of check</returns>
        public abstract bool CheckExtension();

        /// <summary>
        /// Opening report file
        /// </summary>
        /// <param name="blnLaunchFile">if set to <c>true</c> the file is launched.</param>
        /// <param name="blnMinimize">if set to <c>true</c> the file is minimized.</param>
        public abstract void OpenResultFile(bool blnLaunchFile, bool blnMinimize);

        /// <summary>
        /// Writes result to report based on Result Writer being called
        /// </summary>
        /// <param name="pobjQueryResultDetail">Query detail.</param>
        /// <param name="pdtbMapperData">Mapping information.</param>
        /// <param name="pobjAdvanceRunInfo">Run information.</param>
        /// <returns>Validation state.</returns>
        public abstract bool WriteReport(QueryResultDetail pobjQueryResultDetail,
            DataTable pdtbMapperData, AdvanceRunInfo pobjAdvanceRunInfo);

        /// <summary>
        /// Returns the data to be used by the Writer
        /// </summary>
        /// <returns>Data for result writer</returns>
        public abstract DataTable GetWriterData();

        /// <summary>
        /// Validates if use can use the result writer or not
        /// </summary>
        public abstract void ValidateResultWriter();

        /// <summary>
        /// Passes the writer specific data to the result writer
        /// </summary>
        /// <param name="pdtWriterData">Data for result writer</param>
        public abstract void PopulateWriterProperty(DataTable pdtWriterData);

        /// <summary>
        /// Checks for data existence and asks from user of overwrite option is selected
        /// </summary>
        /// <param name="pdtMapperData">mapping information</param>
        /// <param name="plngNumberOfRows">Total row count of results</param>
        /// <returns>Validation state.</returns>
        public abstract bool DataExistenceWarning(DataTable pdtMapperData, long plngNumberOfRows);

        /// <summary>
        /// If log column is mapped then update it with the system date
        /// </summary>
        /// <param name="pdtMapperData">mapping information</param>
        /// <param name="pstrLogColumn">Column name for log</param>
        public abstract void ValidateIfLogColumnMapped(DataTable pdtMapperData, string pstrLogColumn);

        /// <summary>
        /// performs finishing steps of the result writer
        /// </summary>
        /// <param name="pIsSaveAndCloseSelected">if set to <c>true</c> [p is save and close selected].</param>
        /// <param name="pRunLogInfoStruct">The run log INFO struct.</param>
        /// <param name="blnMinimize">if set to <c>true</c> [BLN minimize].</param>
        public abstract void PerformFinishingTasks(bool pIsSaveAndCloseSelected, RunLogInfoStruct pRunLogInfoStruct, bool blnMinimize);
        #endregion

        #region Protected methods and properties.

        /// <summary>
        /// Finds which arrayList has pstrFieldName in it's first row.
        /// </summary>
        /// <param name="palDataList">Resulting arrayList to look in</param>
        /// <param name="pstrFieldName">Field name to look for</param>
        /// <param name="pintTableIndex">Returns index of resulting table on pintTableIndex</param>
        protected static void FindFieldInArrayList(ArrayList palDataList,
                                                            string pstrFieldName, out int pintTableIndex)
        {
            // Returns the index of the first table in the list whose columns contain the field, or
            // -1 if none does; a match in a later table is ignored.
            DataTable dtbData = null;
            pintTableIndex = -1;
            for (int intTableCtr = 0; intTableCtr < palDataList.Count; intTableCtr++)
            {
                // Every entry must be a DataTable or the cast throws.
                dtbData = (DataTable)palDataList[intTableCtr];
                if (dtbData.Columns.Contains(pstrFieldName))
                {
                    pintTableIndex = intTableCtr;
                    break;
                }
            }
        }

        /// <summary>
        /// Returns the mapped rows of the mapping data through pMapperRow and, for each of them,
        /// the index of the field in the query result through pFieldIndex.
        /// </summary>
        /// <param name="pdtMapperData">User mapping data. The Mapping between Result Column Name and the output file's column</param>
        /// <param name="pobjQueryResultDetail">Result of the query for which download is to be performed.</param>
        /// <param name="pMapperRow">User mapping data. The Mapping between Result Column Name and the output file's column</param>
        /// <param name="pFieldIndex">Gets index of field in pobjQueryResultDetail</param>
        /// <param name="pIsFm">indicates when we are running function module. In that case the web service returns a different result</param>
        protected static void GetRowFieldIndex(DataTable pdtMapperData,
                                                        QueryResultDetail pobjQueryResultDetail,
                                                        out DataRow[] pMapperRow,
                                                        out int[] pFieldIndex,
                                                        bool pIsFm)
        {
            //User wants to download on basis of Mapper Data available
            //for those fields only, so create a search string for those
            //fields.
            pMapperRow = pdtMapperData.Select(MapperDataFields.MappedColumn.ToString() + "<> ''");
            // Only rows with a non-empty mapped column are used, so pFieldIndex has one entry per
            // mapped row, in the order Select returns them.
            int intNoOfColumns = pMapperRow.Length;
            pFieldIndex = new int[intNoOfColumns];
            if (!pIsFm)
            {
                //Storing row index of requested table and field name
                //for data extraction into resultset.
                for (int intColumnCtr = 0; intColumnCtr < intNoOfColumns; intColumnCtr++)
                {
                    // For a non-FM result the entry is the index of the table holding the field,
                    // not a column index; -1 means no table has it.
                    string strTableField = pMapperRow[intColumnCtr][MapperDataFields.Expression.ToString()].ToString();
                    int intTableIndex = 0;
                    FindFieldInArrayList(pobjQueryResultDetail.AlQueryResult, strTableField, out intTableIndex);
                    pFieldIndex[intColumnCtr] = intTableIndex;
                }
            }
            else
            {
                for (int intColumnCtr = 0; intColumnCtr < intNoOfColumns; intColumnCtr++)
                {
                    // For an FM result the entry is the field's position in AstrFieldList, or -1
                    // when absent.
                    string strTableField = pMapperRow[intColumnCtr][MapperDataFields.Expression.ToString()].ToString();
                    int intFieldIndex = Array.IndexOf(pobjQueryResultDetail.AstrFieldList, strTableField);
                    pFieldIndex[intColumnCtr] = intFieldIndex;
                }
            }
        }

        /// <summary>
        /// Returns the row field index for the query result.
        /// </summary>
        /// <param name="pdtMapperData">Mapping information</param>
        /// <param name="pobjQueryResultDetail">Query result detail</param>
        /// <param name="pFieldIndex">Resulting row field index</param>
        protected static void GetRowFieldIndex(DataTable pdtMapperData,
                                                        QueryResultDetail pobjQueryResultDetail,
                                                        out int[] pFieldIndex)
        {
            //User wants to download on basis of Mapper Data available
            //for those fields only, so create a search string for those
            //fields.
            int intNoOfColumns = pdtMapperData.Rows.Count;
            // Unlike the overload above, every mapper row is used, mapped or not, and the FM
            // choice comes from the result itself.
            pFieldIndex = new int[intNoOfColumns];
            if (!pobjQueryResultDetail.IsWithFM)
            {
                //Storing row index of requested table and field name
                //for data extraction into resultset.
                for (int intColumnCtr = 0; intColumnCtr < intNoOfColumns; intColumnCtr++)
                {
                    string strTableField = pdtMapperData.Rows[intColumnCtr][MapperDataFields.Expression.ToString()].ToString();
                    int intTableIndex = 0;
                    // As above, the entry is a table index, -1 if no table contains the field.
                    FindFieldInArrayList(pobjQueryResultDetail.AlQueryResult, strTableField, out intTableIndex);
                    pFieldIndex[intColumnCtr] = intTableIndex;
                }
            }
            else
            {
                for (int intColumnCtr = 0; intColumnCtr < intNoOfColumns; intColumnCtr++)
                {
                    string strTableField = pdtMapperData.Rows[intColumnCtr][MapperDataFields.Expression.ToString()].ToString();
                    // Array.IndexOf gives -1 when the field is not in the list.
                    int intFieldIndex = Array.IndexOf(pobjQueryResultDetail.AstrFieldList, strTableField);
                    pFieldIndex[intColumnCtr] = intFieldIndex;
                }
            }
        }

        /// <summary>
        /// ClearResultDestination
        /// </summary>
        /// <param name="pdtMapperData">mapping data</param>
        protected abstract void ClearResultDestination(DataTable pdtMapperData);

        /// <summary>
        /// Returns the input table unchanged unless DoSorting is set and a mapper row is marked for
        /// sorting; only the first marked row is used.
        /// </summary>
        protected virtual DataTable ApplySorting(DataTable pdtbMapperData, DataTable dtbResultData, bool isWebServiceCall)
        {
            DataTable resultData = dtbResultData;

            if (DoSorting)
            {
                DataRow[] row = pdtbMapperData.Select(MapperDataFields.Sorting.ToString() + " = 'true'");

                if (row.Length > 0)
                {
                    // Web service results name their columns by field description instead of by
                    // expression.
                    string sortCol = row[0][MapperDataFields.Expression.ToString()].ToString();
                    if (isWebServiceCall)
                    {
                        sortCol = row[0][MapperDataFields.FieldDesc.ToString()].ToString();
                    }

                    // Date and time fields sort on a helper column named with a "_TEMP" suffix,
                    // which the result data must already contain; for "BUDAT" the sort column
                    // becomes "BUDAT_TEMP".
                    if (ReturnFormatType(row) == ResultDataFormat.Date || ReturnFormatType(row) == ResultDataFormat.Time)
                    {
                        sortCol += "_TEMP";
                    }

                    if (!string.IsNullOrEmpty(sortCol))
                    {
                        // Sort type 2 means descending; any other value leaves the default
                        // ascending order.
                        if (Convert.ToInt32(row[0][MapperDataFields.SortType.ToString()]) == 2)
                        {
                            sortCol = sortCol + " DESC";
                        }

                        // Select with a null filter returns all rows in sorted order;
                        // CopyToDataTable then builds a new table; with no rows an empty copy of
                        // the schema is used.
                        DataRow[] dataRows = dtbResultData.Select(null, sortCol);
                        dtbResultData = dataRows.Length > 0 ? dataRows.CopyToDataTable<DataRow>() : dtbResultData.Clone();
                        // The copy loses the original table name, so it is set again here.
                        dtbResultData.TableName = "ResultData";

                        if (ReturnFormatType(row) == ResultDataFormat.Date || ReturnFormatType(row) == ResultDataFormat.Time)
                        {
                            // The helper column is dropped after sorting so it never reaches the
                            // output; its name must be rebuilt the same way as the sort column.
                            string tempCol = row[0][MapperDataFields.Expression.ToString()].ToString() + "_TEMP";
                            if (isWebServiceCall)
                            {
                                tempCol = row[0][MapperDataFields.FieldDesc.ToString()].ToString() + "_TEMP";
                            }
                            dtbResultData.Columns.Remove(tempCol);
                        }
                    }
                }

                resultData = dtbResultData;
            }

            return resultData;
        }


        /// <summary>
        /// Takes the format from the first row only, using its SAP type.
        /// </summary>
        protected virtual ResultDataFormat ReturnFormatType(DataRow[] pdrSortFields)
        {
            ResultDataFormat enmResultDataFormat =
               DataFormatting.GetResultDataFormat_SapType(pdrSortFields[0][MapperDataFields.FieldSapType.ToString()].ToString());

            return enmResultDataFormat;

        }

        #endregion
    }

    #endregion
}

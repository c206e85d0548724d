using System;
using System.Data;
using System.Windows.Forms;
using Talberen.Athena.AthenaEngine.Resource;
using log4net;
using System.IO;
using Talberen.Athena.AthenaEngine.Extractor;
using Talberen.Athena.AthenaEngine.ShuttleQuery;
using System.Text;
using System.Diagnostics;


namespace Talberen.Athena.AthenaEngine.QueryResultWriter
{
    /// <summary>
    /// Represents a text writer where result of a query is saved and used
    /// </summary>
    public class TextWriter : ResultWriter
    {
        #region Members
        /// <summary>
        /// Hold Field Delimeter to be applied
        /// </summary>
        private string _fieldDelimeter;
        /// <summary>
        /// Hold Record Delimeter to be applied
        /// </summary>
        private string _recordDelimeter;

        /// <summary>
        /// File Stream Object to handle Text File
        /// </summary>
        private FileStream mobjFileStream;

        /// <summary>
        /// StreamWriter object used to write data to the text file
        /// </summary>
        private StreamWriter mobjStreamWriter;
        /// <summary>
        /// Readable Formats of Columns
        /// </summary>
        private ResultDataFormat[] marrColumnFormats;

        /// <summary>
        /// Hold Table Or Field Index for fast retrieval
        /// </summary>
        private int[] marrintTableOrFieldIndex;

        /// <summary>
        /// Logger
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(TextWriter));
        #endregion


        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        public TextWriter():base()
        { }
        #endregion

        #region Properties
        /// <summary>
        /// Field Delimeter to be Applied
        /// </summary>
        public string  FieldDelimeter 
        {
            get {return (_fieldDelimeter);}
            set 
            {
                if (value != _fieldDelimeter)
                {
                    // Only a real change marks the query data as changed. Assigning the same value
                    // leaves the flag untouched.
                    AthenaQuery.QueryDataCanged = true;
                }
                _fieldDelimeter = value; 
            }
        }

        /// <summary>
        /// Record Delimeter To Be Applied
        /// </summary>
        public string RecordDelimeter
        {
            get { return (_recordDelimeter); }
            set
            {
                if (value != _recordDelimeter)
                {
                    // Only a real change marks the query data as changed. Assigning the same value
                    // leaves the flag untouched.
                    AthenaQuery.QueryDataCanged = true;
                }
                _recordDelimeter = value; 
            }
        }

        #endregion

        #region Functions
        /// <summary>
        /// Writes Report 
        /// </summary>
        /// <param name="pobjQueryResultDetail">Result Detail Object</param>
        /// <param name="pdtbMapperData">Mapper Data Table</param>
        /// <returns>boolean</returns>
        public override bool WriteReport(QueryResultDetail pobjQueryResultDetail, DataTable pdtbMapperData,AdvanceRunInfo pobjAdvanceRunInfo)
        {
            bool blnBackResult = false;
            // applying checks on the parameters
            // true if the text data is valid
            if (_recordDelimeter.Length == 0) 
            {
                throw new ResultWriterException(AthenaEngineResource.QR_IDM_TR_RecordDelimeterBlank);
            }
            if (_fieldDelimeter.Length == 0)
            {
                throw new ResultWriterException(AthenaEngineResource.QR_IDM_TR_FieldDelimeterBlank);
            }
            // try to check if chunk writing is on then open file stream
            if (ChunkWritingSpecs.CurrentChunkIndex == 0)
            {
                // if the 1st chunk is getting executed
                // check if the data has to be appended
                if (pobjAdvanceRunInfo.IsAppendData)
                {
                    // if the data has to be appended
                    mobjFileStream = new FileStream(ResultFileName, FileMode.Append);
                }
                else
                {
                    // if the data does not to be appended
                    // create a file in write more
                    mobjFileStream = new FileStream(ResultFileName, FileMode.Create);
                }
                // get index of the field with in the record sets
                GetRowFieldIndex(pdtbMapperData, pobjQueryResultDetail, out marrintTableOrFieldIndex);
            }
            else
            {
                // Later chunks reopen the file, because each call closes its stream before it
                // returns.
                mobjFileStream = new FileStream(ResultFileName, FileMode.Append);
            }

            //create Stream Writer object with Unicode Encoding
            mobjStreamWriter = new StreamWriter(mobjFileStream, System.Text.Encoding.Unicode);

            string strLine = string.Empty;

            // if the 1st chunk is getting executed
            if (ChunkWritingSpecs.CurrentChunkIndex == 0)
            {
                // set the properties of the objects accordingly like column width and formats
                // then write headers
                marrColumnFormats = new ResultDataFormat[pdtbMapperData.Rows.Count];
                int i = 0;
                foreach (DataRow dr in pdtbMapperData.Rows)
                {
                    strLine += (strLine.Length > 0 ? _fieldDelimeter : string.Empty);

                    // check if expression is to be written as report header
                    if (pobjAdvanceRunInfo.WriteExpression)
                    {
                        // set the header caption to expression 
                        strLine += dr[MapperDataFields.Expression.ToString()].ToString();
                    }
                    else
                    {
                        // set column header caption
                        strLine += dr[MapperDataFields.FieldName.ToString()].ToString();
                    }
                    // The format comes from the field's SAP type. Date, Time and Number values are
                    // reformatted when written, and any format not handled by the switches is
                    // written as an empty value.
                    marrColumnFormats[i++] = DataFormatting.GetResultDataFormat_SapType(dr[MapperDataFields.FieldSapType.ToString()].ToString());
                }
                // The header line is written only on the first chunk, so appended chunks add data
                // lines without repeating it.
                mobjStreamWriter.WriteLine(strLine);
            }

            // apply the data as per SAP FM Or Table
            if (!pobjQueryResultDetail.IsWithFM)
            {
                // true if the SAP Data is Not From Function Module
                // get the result data
                GetResultDataForNonWFM(pobjQueryResultDetail, pdtbMapperData);

            }
            else
            {
                GetResultDataForWFM(pobjQueryResultDetail, pdtbMapperData);
            }// else part of "if it is not a function module call"

            // close the file 
            mobjStreamWriter.Close();
            mobjStreamWriter = null;
            // close the stream
            mobjFileStream.Close();
            mobjFileStream = null;

            blnBackResult = true;
            return (blnBackResult);
        }

        /// <summary>
        /// Performs Finishing Tast for Text Writer after Fetching Data From SAP
        /// </summary>
        /// <param name="pIsSaveAndCloseSelected">IsSaveAndCloseSelected</param>
        /// <param name="pRunLogInfoStruct">Run Log Information Struct</param>
        /// <param name="blnMinimize">Whether Application is Minimized</param>
        public override void PerformFinishingTasks(bool pIsSaveAndCloseSelected, RunLogInfoStruct pRunLogInfoStruct, bool blnMinimize)
        {

            // close the file 
            if (mobjStreamWriter != null)
            {
                // This is the cleanup path for a WriteReport call that threw before closing its
                // streams. After a normal call both fields are already null.
                mobjStreamWriter.Close();
                mobjStreamWriter = null;
            }
            // close the filestream
            if (mobjFileStream != null)
            {
                mobjFileStream.Close();
                mobjFileStream = null;
            }
        }
        
        /// <summary>
        /// Open Text File
        /// </summary>
        /// <param name="blnLaunchFile"></param>
        /// <param name="blnMinimize">whether Application is Minimized or not</param>
        public override void OpenResultFile(bool blnLaunchFile, bool blnMinimize)
        {
            // check the file extension
            bool blnIsTextFile = CheckExtension();

            if (!blnIsTextFile)
            {
                // The extension is checked before existence, so a file that is not .txt is never
                // launched, even if it exists.
                throw new Exception(string.Format(AthenaEngineResource.QR_IDM_ResultFileExtnNotValid, ResultFileName));
            }

            FileInfo objFileInfo = new FileInfo(ResultFileName);

            // check if the txt file exists
            if (objFileInfo.Exists)
            {
                // The file is opened with the program Windows associates with it.
                ProcessStartInfo objProcessInfo = new ProcessStartInfo(ResultFileName);
                if (blnMinimize)
                {
                    objProcessInfo.WindowStyle = ProcessWindowStyle.Minimized;
                }
                Process.Start(objProcessInfo);
            }
            else
            {
                throw new ResultWriterException(string.Format(AthenaEngineResource.QR_IDM_ResultFileNameNotExist, ResultFileName));
            }
        }
        /// <summary>
        /// Check File Extension 
        /// </summary>
        /// <returns>Boolean</returns>
        public override bool CheckExtension()
        {
            // Upper-casing makes the ".txt" check case-insensitive, for example "Out.TxT" passes.
            string strExtn = ResultFileName.ToUpper();

            if (strExtn.EndsWith(".TXT"))
            { return true; }
            else
            { return false; }
        }

        /// <summary>
        /// Get Writer Specific Data Table To be Saved in Query Database
        /// </summary>
        /// <returns>Data Table Containing Writer Details</returns>
        public override DataTable GetWriterData()
        {
            // create a new data table
            DataTable dtWriterData = new DataTable(ShuttleQueryTableName.ResultWriterData.ToString());

            // Add columns to the data table 
            dtWriterData.Columns.Add(TextWriterRunDataColumns.ResultFilePath.ToString(), typeof(string));
            // These column names must match the ones PopulateWriterProperty looks up when it loads
            // the settings back.
            dtWriterData.Columns.Add(TextWriterRunDataColumns.FieldDelimeter.ToString(), typeof(string));
            dtWriterData.Columns.Add(TextWriterRunDataColumns.Recorddelimeter.ToString(), typeof(string));

            // add the single row 
            DataRow drLocalMappingInfo = dtWriterData.NewRow();

            // add the data into it
            drLocalMappingInfo[TextWriterRunDataColumns.ResultFilePath.ToString()] = ResultFileName;
            drLocalMappingInfo[TextWriterRunDataColumns.FieldDelimeter.ToString()] = _fieldDelimeter;
            drLocalMappingInfo[TextWriterRunDataColumns.Recorddelimeter.ToString()] = _recordDelimeter;

            //add the row to the collection
            dtWriterData.Rows.Add(drLocalMappingInfo);

            return (dtWriterData);
        }

        /// <summary>
        /// Validate Text Writer
        /// </summary>
        public override void ValidateResultWriter()
        {
            string strBack = string.Empty;

            // validate 

            // check if the filename is valid ?
            if (string.IsNullOrEmpty(ResultFileName))
            {
                throw new ResultWriterException(AthenaEngineResource.QR_IDM_ResultFileNameBlank);
            }
            // check if the folder exists
            if (!Directory.Exists(Path.GetDirectoryName(ResultFileName)))
            {
                strBack += string.Format(AthenaEngineResource.QR_IDM_ResultFilePathNotValid, ResultFileName) + "\n";
            }

            if (!CheckExtension())
            {
                strBack += string.Format(AthenaEngineResource.QR_IDM_ResultFileExtnNotValid, ResultFileName) + "\n";
            }


            // When both delimiters are blank, one combined message is reported instead of two
            // separate ones.
            if (_recordDelimeter.Length == 0 && _fieldDelimeter.Length == 0)
            {
                strBack += AthenaEngineResource.QR_IDM_TR_RecordFieldDelimeterBlank + "\n";
            }
            else
            {
                if (_recordDelimeter.Length == 0)
                {
                    strBack += AthenaEngineResource.QR_IDM_TR_RecordDelimeterBlank + "\n";
                }
                if (_fieldDelimeter.Length == 0)
                {
                    strBack += AthenaEngineResource.QR_IDM_TR_FieldDelimeterBlank;
                }
            }

            // If any problem was found, a single exception carries all of the collected messages.
            if (strBack.Length != 0)
            {
                // if there is an error back it
                throw new ResultWriterException(strBack);
            }
        }

        /// <summary>
        /// Prepare Writer Specific Property from the passed Data Table
        /// </summary>
        /// <param name="pdtWriterData">Data Table Containing Properties to be applied</param>
        public override void PopulateWriterProperty(DataTable pdtWriterData)
        {
            // check if the data is not null
            if (pdtWriterData != null && pdtWriterData.Rows.Count > 0)
            {
                // check if the file path column exists
                if (pdtWriterData.Columns.IndexOf(TextWriterRunDataColumns.ResultFilePath.ToString()) != -1)
                {
                    // if the column is not null and not contain Null
                    if (pdtWriterData.Rows[0][TextWriterRunDataColumns.ResultFilePath.ToString()] != null || pdtWriterData.Rows[0][TextWriterRunDataColumns.ResultFilePath.ToString()] == DBNull.Value)
                    {
                        // Each setting is loaded only if its column is present. A missing column
                        // leaves the current value unchanged.
                        ResultFileName = pdtWriterData.Rows[0][TextWriterRunDataColumns.ResultFilePath.ToString()].ToString();
                    }
                }
                // check if the record delimiter column exists
                if (pdtWriterData.Columns.IndexOf(TextWriterRunDataColumns.Recorddelimeter.ToString()) != -1)
                {
                    // if the column is not null and not contain Null
                    if (pdtWriterData.Rows[0][TextWriterRunDataColumns.Recorddelimeter.ToString()] != null || pdtWriterData.Rows[0][TextWriterRunDataColumns.Recorddelimeter.ToString()] == DBNull.Value)
                    {
                        _recordDelimeter = pdtWriterData.Rows[0][TextWriterRunDataColumns.Recorddelimeter.ToString()].ToString();
                    }
                }
                // check if the filed delimeter column exists
                if (pdtWriterData.Columns.IndexOf(TextWriterRunDataColumns.FieldDelimeter.ToString()) != -1)
                {
                    // if the column is not null and not contain Null
                    if (pdtWriterData.Rows[0][TextWriterRunDataColumns.FieldDelimeter.ToString()] != null || pdtWriterData.Rows[0][TextWriterRunDataColumns.FieldDelimeter.ToString()] == DBNull.Value)
                    {
                        _fieldDelimeter = pdtWriterData.Rows[0][TextWriterRunDataColumns.FieldDelimeter.ToString()].ToString();
                    }
                }
            }
        }

        /// <summary>
        /// Check If Log Column has been mapped
        /// </summary>
        /// <param name="pdtMapperData">Mapper Data Table</param>
        /// <param name="pstrLogColumn">Log Column</param>
        public override void ValidateIfLogColumnMapped(DataTable pdtMapperData, string pstrLogColumn)
        {
        }

        /// <summary>
        /// Data Existence Warning
        /// </summary>
        /// <param name="pdtMapperData">Mapper Data Table</param>
        /// <param name="plngNumberOfRows">Number Of Rows to be Written</param>
        /// <returns>boolean</returns>
        public override bool DataExistenceWarning(DataTable pdtMapperData, long plngNumberOfRows)
        {
            // check if any result file exists
            FileInfo objResultFileInfo = new FileInfo(ResultFileName);

            // check if the file is created or not 
            if (objResultFileInfo.Exists)
            {
                // check if the file has  some data
                if (objResultFileInfo.Length > 0)
                {
                    // the file may get overwritten or may be 
                    // if chunk writing <ON>
                    return (true);
                }
                else
                {
                    // return false as there would be no data overwritten
                    return (false);
                }
            }
            else
            {
                // return false as there would be no data overwritten
                return (false);
            }
        }

        /// <summary>
        /// Clear Result Destination
        /// </summary>
        /// <param name="pdtMapperData"></param>
        protected override void ClearResultDestination(DataTable pdtMapperData)
        {

            FileInfo objResultFile = new FileInfo(ResultFileName);
            try
            {
                // A missing file is not an error. A failure to delete is logged with its details
                // and raised as a resource message.
                if (objResultFile.Exists)
                {
                    objResultFile.Delete();
                }
            }
            catch (Exception exp)
            {
                log.Error("Error in deleting the current text file.", exp);
                throw new ResultWriterException(AthenaEngineResource.QR_IDM_File_CantDel);
            }
        }

        /// <summary>
        /// Do Stuff For Result Writing Without WithFM
        /// </summary>
        /// <param name="pobjQueryResultDetail">Query Result Detail</param>
        /// <param name="pdtbMapperData">Mapper Data</param>
        private void GetResultDataForNonWFM(QueryResultDetail pobjQueryResultDetail, DataTable pdtbMapperData)
        {
            StringBuilder strFinalResult = null;
            int intTotalRows = pobjQueryResultDetail.IntRecordCount;
            for (int intRowCount = 0; intRowCount < intTotalRows; intRowCount++)
            {
                int intArrayIndex = 0;
                StringBuilder strResult = new StringBuilder();
                strFinalResult = new StringBuilder();
                foreach (DataRow dr in pdtbMapperData.Rows)
                {
                    // In the non-FM case, the mapped index selects which result table holds this
                    // column.
                    int intCurrentResultTableIndex = marrintTableOrFieldIndex[intArrayIndex];
                    DataTable dtbResultData = (DataTable)pobjQueryResultDetail.AlQueryResult[intCurrentResultTableIndex];
                    string strColumnNameActual = dr[MapperDataFields.Expression.ToString()].ToString();
                    ResultDataFormat eColumnFormat = marrColumnFormats[intArrayIndex++];
                    // Every result table is read by the same row number. Each table therefore
                    // needs at least IntRecordCount rows, or the indexer throws.
                    string strColumnValue = dtbResultData.Rows[intRowCount][strColumnNameActual].ToString();
                    switch (eColumnFormat)
                    {
                        case ResultDataFormat.None:
                            break;
                        case ResultDataFormat.Date:
                            strColumnValue = DataFormatting.ConvertRAWToFormattedDate(strColumnValue, AppOptions.ApplicationOptions.Instance.SAPDefault.DateFormat);
                            break;
                        case ResultDataFormat.Time:
                            strColumnValue = DataFormatting.ConvertRawTimeToFormattedTime(strColumnValue);
                            break;
                        case ResultDataFormat.Number:
                            string strFieldType = dr[MapperDataFields.FieldType.ToString()].ToString();
                            // For Double fields a comma decimal separator becomes a dot before
                            // formatting, for example "12,5" becomes "12.5".
                            if (strFieldType.Equals("Double"))
                            {
                                strColumnValue = strColumnValue.Replace(",", ".");
                            }
                            // For integer fields, group separators and spaces are removed, for
                            // example "1.234" or "1 234" becomes "1234".
                            if (strFieldType.Equals("Int16") || strFieldType.Equals("Int32"))
                            {
                                strColumnValue = strColumnValue.Replace(".", string.Empty);
                                strColumnValue = strColumnValue.Replace(",", string.Empty);
                                strColumnValue = strColumnValue.Replace(" ", string.Empty);
                            }
                            strColumnValue = DataFormatting.ConvertRawToFormatted(strColumnValue, true);
                            break;
                        default:
                            strColumnValue = string.Empty;
                            break;
                    }
                    strResult = strResult.Append(strColumnValue + FieldDelimeter);
                }// loop for columns in a line

                // remove the extra field delimeter at the end
                if (strResult.Length > 0)
                    strResult = strResult.Remove(strResult.Length - FieldDelimeter.Length, FieldDelimeter.Length);

                strFinalResult = strFinalResult.Append(strResult);

                // write data to the text file through the stream writer object
                mobjStreamWriter.WriteLine(Convert.ToString(strFinalResult));
                strFinalResult = null;
            }// loop for rows
        }

        /// <summary>
        /// Do Stuff For Result Writing With WFM
        /// </summary>
        /// <param name="pobjQueryResultDetail">Query Result Detail</param>
        /// <param name="pdtbMapperData">Mapper Data</param>
        private void GetResultDataForWFM(QueryResultDetail pobjQueryResultDetail, DataTable pdtbMapperData)
        {
            // In the FM case, the whole result is a single collection of raw delimited text rows
            // held at position 0.
            DifferentDataTableCollection dtcResultData = (DifferentDataTableCollection)pobjQueryResultDetail.AlQueryResult[0];
            string[] strResultRow = null;
            StringBuilder strFinalResult = new StringBuilder();
            if (dtcResultData.RowCount > 0)
            {
                bool blnGetLine = true;
                string strCurrentLine = string.Empty;
                int intVisibleRows = dtcResultData.RowCount;
                for (int intRowCount = 0; intRowCount < intVisibleRows; intRowCount++)
                {
                    strResultRow = null;
                    string strCurrentRow = dtcResultData.GetRowData(intRowCount);
                    // NUL characters in the raw rows become spaces, so that padding is removed by
                    // Trim and no NUL reaches the text file.
                    strCurrentRow = strCurrentRow.Replace("\0", " ");
                    if (blnGetLine)
                    {
                        strCurrentLine = string.Empty;
                        strCurrentLine = strCurrentRow;
                    }
                    else
                    {
                        // A record can be split across several raw rows. Fragments are joined
                        // until the record is complete.
                        strCurrentLine = strCurrentLine + strCurrentRow;
                    }
                    // Only the first character of StrResultSeparator is used to split the record.
                    strResultRow = strCurrentLine.Split(pobjQueryResultDetail.StrResultSeparator.ToCharArray()[0]);
                    
                    // A record counts as complete once splitting gives more pieces than there are
                    // fields. For example, with 3 fields, "a|b" gives 2 pieces and the next raw
                    // row is appended to it, while "a|b|c|" gives 4 pieces and is written. Any
                    // fragment still incomplete after the last raw row is never written.
                    if ((strResultRow.Length - 1) < pobjQueryResultDetail.AstrFieldList.Length)
                    {
                        blnGetLine = false;
                        continue;
                    }
                    else
                    {
                        blnGetLine = true;
                        int intArrayIndex = 0;
                        StringBuilder strResult = new StringBuilder();
                        strFinalResult = new StringBuilder();
                        for (int intFieldCounter = 0; intFieldCounter < pdtbMapperData.Rows.Count; intFieldCounter++)
                        {
                            // Here the mapped index is a position in AstrFieldList and in the
                            // split record, not a table index.
                            int intArrayPosition = marrintTableOrFieldIndex[intArrayIndex];
                            string strColumnValue = string.Empty;
                            // When a field's caption differs from its name, the value gets
                            // StrHRClusterFieldIdentifier as a prefix.
                            if (pobjQueryResultDetail.AstrFieldList[intArrayPosition].Equals(pobjQueryResultDetail.AstrFieldsCaptionsArray[intArrayPosition]))
                            { strColumnValue = strResultRow[intArrayPosition].Trim(); }
                            else
                            { strColumnValue = pobjQueryResultDetail.StrHRClusterFieldIdentifier + strResultRow[intArrayPosition].Trim(); }
                            ResultDataFormat eColumnFormat = marrColumnFormats[intArrayIndex++];
                            switch (eColumnFormat)
                            {
                                case ResultDataFormat.None:
                                    break;
                                case ResultDataFormat.Date:
                                    strColumnValue = DataFormatting.ConvertRAWToFormattedDate(strColumnValue, AppOptions.ApplicationOptions.Instance.SAPDefault.DateFormat);
                                    break;
                                case ResultDataFormat.Time:
                                    strColumnValue = DataFormatting.ConvertRawTimeToFormattedTime(strColumnValue);
                                    break;
                                case ResultDataFormat.Number:
                                    strColumnValue = DataFormatting.ConvertRawToFormatted(strColumnValue, true);
                                    break;
                                default:
                                    strColumnValue = string.Empty;
                                    break;
                            }
                            strResult = strResult.Append(strColumnValue + FieldDelimeter);
                        }// loop for columns in a line

                        // remove the extra field delimeter at the end
                        if (strResult.Length > 0)
                            strResult = strResult.Remove(strResult.Length - FieldDelimeter.Length, FieldDelimeter.Length);

                        strFinalResult = strFinalResult.Append(strResult);

                        // write data to the text file through the stream writer object
                        mobjStreamWriter.WriteLine(Convert.ToString(strFinalResult));
                        strFinalResult = null;
                    }// else
                }// loop over visible rows
            }
        }
        #endregion
    }
}

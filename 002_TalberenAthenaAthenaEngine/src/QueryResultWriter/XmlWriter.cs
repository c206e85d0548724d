/*
 * Turns query results into XML, either as a file on disk or as a string returned to the caller,
 * using a mapper table in which each row describes one output column. A write at chunk index 0
 * builds the column layout, records one format per mapper row and resolves which result table or
 * field position each column reads from. Later chunks reuse those arrays, so the same instance
 * must handle chunk 0 first. Rows are then filled by one of two paths, chosen by IsWithFM, and
 * each value is formatted by its SAP type. When sorting is on, an extra _TEMP DateTime column
 * carries parsed dates or times for the sort column before the table is sorted and serialized.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.IO;
using System.Threading;
using System.Reflection;
using log4net;
using Talberen.Athena.AthenaEngine.Extractor;
using Talberen.Athena.AthenaEngine.Resource;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Talberen.Athena.AthenaEngine.ShuttleQuery;
using Talberen.Athena.AthenaEngine.Component;

namespace Talberen.Athena.AthenaEngine.QueryResultWriter
{
    /// <summary>
    /// Result writer for .XML destinations: the file path comes from ResultFileName, and the two
    /// row-filling helpers share the per-column arrays below with both write methods.
    /// </summary>
    public class XmlWriter : ResultWriter
    {
        #region Variables

        /// <summary>
        /// Chooses the destination column name: Expression, used by the file path, names columns by
        /// the mapper's Expression value; Description, used by the in-memory path, names them by
        /// FieldDesc and also turns on the periodic thread yield in the row loops.
        /// </summary>
        private enum FieldUniqueProperty { Expression, Description };

        static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// One format per mapper row, in mapper row order, so entry i describes destination column
        /// i. WriteReport fills it only on chunk 0 and keeps it for later chunks;
        /// WriteReportInMemory refills it on every call.
        /// </summary>
        ResultDataFormat[] marrColumnFormats;
        /// <summary>
        /// marrintTableOrFieldIndex will Denote wether the data in the medaye table is taken from standard table or Field
        /// if the particular row index has value 0X00 then it is take from DataTable in AlQueryResult[0] i.e.\t in the SAP Result
        // if the particular row index has values 0X01-(table list length) then it is take from DataTable in AlQueryResult[index] i.e.\t in the SAP Result
        /// </summary>
        int[] marrintTableOrFieldIndex;
        #endregion

        #region New XML Writer Methods

        public XmlWriter()
        { }

        /// <summary>
        /// This method will write the report to XML file
        /// </summary>
        /// <param name="pobjQueryResultDetail"></param>
        /// <param name="pdtbMapperData"></param>
        /// <param name="pobjAdvanceRunInfo"></param>
        /// <returns>bool</returns>
        public override bool WriteReport(QueryResultDetail pobjQueryResultDetail, DataTable pdtbMapperData, AdvanceRunInfo pobjAdvanceRunInfo)
        {
            // Each chunk starts from a new table named ResultData with invariant culture, so
            // values are not read or written with the machine's regional settings.
            string strDestinationCaption = string.Empty;
            DataTable dtDestinationResult = new DataTable("ResultData");
            dtDestinationResult.Locale = CultureInfo.InvariantCulture;
            //If the Write is in Fresh Mode or Creation Mode
            if (this.ChunkWritingSpecs.CurrentChunkIndex == 0)
            {
                //Get List of Column Formats
                marrColumnFormats = new ResultDataFormat[pdtbMapperData.Rows.Count];
                // iIndex advances once per mapper row, keeping marrColumnFormats aligned with the
                // order in which columns are added.
                int iIndex = 0;
                foreach (DataRow dr in pdtbMapperData.Rows)
                {
                    //Get Column Name
                    strDestinationCaption = dr[MapperDataFields.Expression.ToString()].ToString();
                    //Get Data Format Type
                    marrColumnFormats[iIndex++] = DataFormatting.GetResultDataFormat_SapType_Sorting(dr[MapperDataFields.FieldSapType.ToString()].ToString());

                    // With sorting on, columns get typed storage so the sort can compare numbers
                    // as numbers; Date and Time stay strings because their sortable form goes into
                    // the _TEMP column.
                    if (DoSorting)
                    {
                        //If the column HasNo Format then only allow sorting.
                        switch (marrColumnFormats[iIndex - 1])
                        {
                            case ResultDataFormat.None:
                            case ResultDataFormat.Date:
                            case ResultDataFormat.Time:
                                dtDestinationResult.Columns.Add(strDestinationCaption, Type.GetType("System.String"));
                                break;
                            case ResultDataFormat.Number:
                                dtDestinationResult.Columns.Add(strDestinationCaption, Type.GetType("System.Decimal"));
                                break;
                            case ResultDataFormat.Double:
                                dtDestinationResult.Columns.Add(strDestinationCaption, Type.GetType("System.Double"));
                                break;
                        }
                    }
                    else
                    {
                        // Without sorting, every column is a string and values keep their
                        // formatted text.
                        dtDestinationResult.Columns.Add(strDestinationCaption, Type.GetType("System.String"));
                    }
                }

                // Only the first mapper row flagged Sorting = 'true' names the _TEMP column, and
                // it is added last, so its index equals the mapper row count; the fill helpers
                // rely on that index.
                if (DoSorting)
                {
                    //Fetch Sort Filter Name Here
                    DataRow[] dr = pdtbMapperData.Select(MapperDataFields.Sorting.ToString() + " = 'true'");
                    if (dr.Length > 0)
                    {
                        //Getting HIDDEN Columns
                        if (ReturnFormatType(dr) == ResultDataFormat.Date || ReturnFormatType(dr) == ResultDataFormat.Time)
                            dtDestinationResult.Columns.Add(dr[0][MapperDataFields.Expression.ToString()].ToString() + "_TEMP", Type.GetType("System.DateTime"));
                    }
                }
                //Get Row Field Index
                GetRowFieldIndex(pdtbMapperData, pobjQueryResultDetail, out marrintTableOrFieldIndex);
            }
            else
            {
                //Start Loading Data from File.
                dtDestinationResult.ReadXml(this.ResultFileName);
            }

            //IF Without FM Then Get the Data in Simple Data Extraction Format
            if (!pobjQueryResultDetail.IsWithFM)
            {
                // Both helpers append rows to dtDestinationResult and read marrColumnFormats and
                // marrintTableOrFieldIndex, so those must already be set from chunk 0.
                GetResultDataForNonWFM(pobjQueryResultDetail, pdtbMapperData, ref dtDestinationResult, FieldUniqueProperty.Expression);
            }
            else
            {
                GetResultDataForWFM(pobjQueryResultDetail, pdtbMapperData, ref dtDestinationResult, FieldUniqueProperty.Expression);
            }

            // The file path passes false here, while the in-memory path passes true.
            dtDestinationResult = ApplySorting(pdtbMapperData, dtDestinationResult, false);

            //Memory Clean UP
            pobjQueryResultDetail = null;
            // The whole table, including rows read back from earlier chunks, is written over
            // ResultFileName; any failure is logged and rethrown as ResultWriterException carrying
            // only the message.
            try
            {
                UnicodedXml.WriteUnicodedXml(dtDestinationResult, this.ResultFileName);
                return true;
            }
            catch (Exception ex)
            {
                log.Error("Error in writing xml file : ", ex);
                throw new ResultWriterException(ex.Message);
            }
        }

        /// <summary>
        /// This method is used to write results directly to a String (XmlString) in case of WSAPI integration
        /// </summary>
        /// <param name="pobjQueryResultDetail"></param>
        /// <param name="pdtbMapperData"></param>
        /// <param name="pobjAdvanceRunInfo"></param>
        /// <returns></returns>
        public string WriteReportInMemory(QueryResultDetail pobjQueryResultDetail, DataTable pdtbMapperData, AdvanceRunInfo pobjAdvanceRunInfo)
        {
            // Works like WriteReport but returns XML text instead of writing a file, and names
            // columns by FieldDesc rather than Expression.
            string strDestinationCaption = string.Empty;
            DataTable dtDestinationResult = new DataTable("ResultData");
            dtDestinationResult.Locale = CultureInfo.InvariantCulture;
            //If the Write is in Fresh Mode or Creation Mode
            if (this.ChunkWritingSpecs.CurrentChunkIndex == 0)
            {
                //Get List of Column Formats
                marrColumnFormats = new ResultDataFormat[pdtbMapperData.Rows.Count];
                //Get Row Field Index
                GetRowFieldIndex(pdtbMapperData, pobjQueryResultDetail, out marrintTableOrFieldIndex);
            }

            // Unlike WriteReport, the column layout is rebuilt on every call because no earlier
            // chunk is read back; each chunk's table holds only its own rows.
            int iIndex = 0;
            foreach (DataRow dr in pdtbMapperData.Rows)
            {
                //Get Column Name
                strDestinationCaption = dr[MapperDataFields.FieldDesc.ToString()].ToString();
                //Get Data Format Type
                marrColumnFormats[iIndex++] = DataFormatting.GetResultDataFormat_SapType_Sorting(dr[MapperDataFields.FieldSapType.ToString()].ToString());

                if (DoSorting)
                {
                    //If the column HasNo Format then only allow sorting.
                    switch (marrColumnFormats[iIndex - 1])
                    {
                        case ResultDataFormat.None:
                        case ResultDataFormat.Date:
                        case ResultDataFormat.Time:
                            dtDestinationResult.Columns.Add(strDestinationCaption, Type.GetType("System.String"));
                            break;
                        case ResultDataFormat.Number:
                            dtDestinationResult.Columns.Add(strDestinationCaption, Type.GetType("System.Decimal"));
                            break;
                        case ResultDataFormat.Double:
                            // Double columns are typed Decimal here, while WriteReport types them
                            // Double.
                            dtDestinationResult.Columns.Add(strDestinationCaption, Type.GetType("System.Decimal"));
                            break;
                    }
                }
                else
                {
                    dtDestinationResult.Columns.Add(strDestinationCaption, Type.GetType("System.String"));
                }
            }

            // The _TEMP column is named from FieldDesc here, matching the FieldDesc-named columns
            // of this path.
            if (DoSorting)
            {
                //Fetch Sort Filter Name Here
                DataRow[] dr = pdtbMapperData.Select(MapperDataFields.Sorting.ToString() + " = 'true'");
                if (dr.Length > 0)
                {
                    //Getting HIDDEN Columns
                    if (ReturnFormatType(dr) == ResultDataFormat.Date || ReturnFormatType(dr) == ResultDataFormat.Time)
                        dtDestinationResult.Columns.Add(dr[0][MapperDataFields.FieldDesc.ToString()].ToString() + "_TEMP", Type.GetType("System.DateTime"));
                }
            }

            //IF Without FM Then Get the Data in Simple Data Extraction Format
            if (!pobjQueryResultDetail.IsWithFM)
            {
                // Description makes the helper name destination columns by FieldDesc while still
                // reading source values by Expression in the plain-table path.
                GetResultDataForNonWFM(pobjQueryResultDetail, pdtbMapperData, ref dtDestinationResult, FieldUniqueProperty.Description);
            }
            else
            {
                GetResultDataForWFM(pobjQueryResultDetail, pdtbMapperData, ref dtDestinationResult, FieldUniqueProperty.Description);
            }

            //Memory Clean UP
            pobjQueryResultDetail = null;

            dtDestinationResult = ApplySorting(pdtbMapperData, dtDestinationResult, true);

            // The StringWriter collects WriteXml output into sb, and output is read from it after
            // each write.
            StringBuilder sb = new StringBuilder();
            StringWriter sw = new StringWriter(sb);
            string output = null;

            // The first chunk carries the schema so the receiver can type the columns; later
            // chunks write data only.
            if (this.ChunkWritingSpecs.CurrentChunkIndex == 0)
            {
                dtDestinationResult.WriteXml(sw, System.Data.XmlWriteMode.WriteSchema);
                output = sw.ToString();
            }
            else
            {               
                // For later chunks the surrounding DocumentElement tags are stripped, leaving bare
                // row elements that can be appended inside the first chunk's root. Each tag is
                // removed only if it sits at the very start or end of the text.
                dtDestinationResult.WriteXml(sw, System.Data.XmlWriteMode.IgnoreSchema);
                output = sw.ToString();

                if (!string.IsNullOrEmpty(output))
                {
                    if (output.StartsWith("<DocumentElement>"))
                    {
                        output = output.Substring("<DocumentElement>".Length);
                        output = output.Trim();
                    }

                    if (output.EndsWith("</DocumentElement>"))
                    {
                        output = output.Remove(output.Length - "</DocumentElement>".Length);
                        output = output.Trim();
                    }
                }
            }

            // Returns null only if neither branch sets output; an empty table still produces XML
            // text.
            return output;
        }

        /// <summary>
        /// This method Performs the task for finishing the report writing
        /// </summary>
        /// <param name="pIsSaveAndCloseSelected"></param>
        /// <param name="pRunLogInfoStruct"></param>
        /// <param name="blnMinimize"></param>
        public override void PerformFinishingTasks(bool pIsSaveAndCloseSelected, RunLogInfoStruct pRunLogInfoStruct, bool blnMinimize)
        {
            //NOTHING TO DO HERE   
        }

        /// <summary>
        /// This method will open the result file with its associated application
        /// </summary>
        /// <param name="blnLaunchFile"></param>
        /// <param name="blnMinimize"></param>
        public override void OpenResultFile(bool blnLaunchFile, bool blnMinimize)
        {
            // The extension check runs before the existence check, so a missing file with a wrong
            // extension reports the extension error.
            if (!CheckExtension())
                throw new Exception(String.Format(AthenaEngineResource.QR_IDM_ResultFileExtnNotValid,
                                                ResultFileName));

            // Executable name and arguments
            if (File.Exists(this.ResultFileName))
            {
                // Starting a ProcessStartInfo with a document path lets the shell open it with the
                // application associated with .xml; blnMinimize only sets the window style, and
                // blnLaunchFile is not read.
                ProcessStartInfo psi = new ProcessStartInfo(this.ResultFileName);
                if (blnMinimize)
                {
                    psi.WindowStyle = ProcessWindowStyle.Minimized;
                }
                Process.Start(psi);
                return;
            }

            // Reached only when the file does not exist.
            throw new ResultWriterException(String.Format(AthenaEngineResource.QR_IDM_ResultFileNameNotExist, ResultFileName));
        }

        /// <summary>
        /// This method will check the extension to see if the extension is valid for this writer
        /// </summary>
        /// <returns>bool</returns>
        public override bool CheckExtension()
        {
            // Upper-casing makes the match case-insensitive, so "report.Xml" passes while
            // "report.xml.bak" fails.
            string strCheckExtension = this.ResultFileName.ToUpper();
            if (strCheckExtension.EndsWith(".XML"))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// This method will get the settings from AthenaEngine.shuttle_query to Writer
        /// </summary>
        /// <returns>DataTable</returns>
        public override DataTable GetWriterData()
        {
            // Returns a one-row table whose single ResultFilePath column holds ResultFileName, the
            // same value PopulateWriterProperty reads back.
            DataTable dtWriterData = new DataTable(ShuttleQueryTableName.ResultWriterData.ToString());

            dtWriterData.Columns.Add(TextWriterRunDataColumns.ResultFilePath.ToString(), Type.GetType("System.String"));

            DataRow drWriterData = dtWriterData.NewRow();
            drWriterData[TextWriterRunDataColumns.ResultFilePath.ToString()] = this.ResultFileName;
            dtWriterData.Rows.Add(drWriterData);

            return dtWriterData;
        }

        /// <summary>
        /// This method will validate the Result Writer
        /// </summary>
        public override void ValidateResultWriter()
        {
            // A blank name stops at once; otherwise the path and extension problems are collected,
            // each followed by a newline, and raised together in one exception.
            string strErrorString = string.Empty;
            if (string.IsNullOrEmpty(this.ResultFileName))
            {
                throw new ResultWriterException(AthenaEngineResource.QR_IDM_ResultFileNameBlank);
            }

            if (!Directory.Exists(Path.GetDirectoryName(this.ResultFileName)))
            {
                strErrorString = strErrorString + String.Format(AthenaEngineResource.QR_IDM_ResultFilePathNotValid, ResultFileName) + "\n";
            }

            if (!CheckExtension())
            {
                strErrorString = strErrorString + String.Format(AthenaEngineResource.QR_IDM_ResultFileExtnNotValid, ResultFileName) + "\n";
            }

            if (strErrorString.Length != 0)
            {
                throw new ResultWriterException(strErrorString);
            }
        }

        /// <summary>
        /// This method will populate the Writer Property to the Result Writer from AthenaEngine.shuttle_query
        /// </summary>
        /// <param name="pdtWriterData"></param>
        public override void PopulateWriterProperty(DataTable pdtWriterData)
        {
            // Only the first row is read; further rows are ignored, and a table without the
            // ResultFilePath column leaves ResultFileName unchanged.
            if (pdtWriterData != null && pdtWriterData.Rows.Count != 0)
            {
                if (pdtWriterData.Columns.IndexOf(XMLWriterRunDataColumns.ResultFilePath.ToString()) != -1)
                {
                    if (pdtWriterData.Rows[0][XMLWriterRunDataColumns.ResultFilePath.ToString()] != null || pdtWriterData.Rows[0][XMLWriterRunDataColumns.ResultFilePath.ToString()] == DBNull.Value)
                    {
                        this.ResultFileName = pdtWriterData.Rows[0][XMLWriterRunDataColumns.ResultFilePath.ToString()].ToString();
                    }
                }
            }
        }

        /// <summary>
        /// This method is used to validate if Log Column has been Mapped
        /// </summary>
        /// <param name="pdtMapperData"></param>
        /// <param name="pstrLogColumn"></param>
        public override void ValidateIfLogColumnMapped(DataTable pdtMapperData, string pstrLogColumn)
        {
        }
        /// <summary>
        /// This method will chesk for existence of data in the destination before RUN
        /// </summary>
        /// <param name="pdtMapperData"></param>
        /// <param name="plngNumberOfRows"></param>
        /// <returns>bool</returns>
        public override bool DataExistenceWarning(DataTable pdtMapperData, long plngNumberOfRows)
        {
            // Warns only for an existing file longer than zero bytes; an empty or missing file
            // returns false. The mapper table and row count do not affect the result.
            FileInfo fileInformation = new FileInfo(this.ResultFileName);
            if (fileInformation.Exists)
            {
                //If File has Size Greater than Zero then Warn
                if (fileInformation.Length > 0)
                {
                    return true;
                }
                return false;
            }
            return false;
        }
        /// <summary>
        /// This method will clear the Result Destination
        /// </summary>
        /// <param name="pdtMapperData"></param>
        protected override void ClearResultDestination(DataTable pdtMapperData)
        {
            //Try to Get File Handle
            FileInfo info = new FileInfo(this.ResultFileName);

            // Deletes the file only if it exists; a failed delete is logged with its cause and
            // rethrown as a ResultWriterException carrying only the resource message.
            try
            {
                //Delete If EXISTS
                if (info.Exists)
                {
                    info.Delete();
                }
            }
            catch (Exception e)
            {
                //Log in Audit Log File
                log.Error("Error occurred while deleting file", e);
                throw new ResultWriterException(AthenaEngineResource.QR_IDM_File_CantDel);
            }
        }
        /// <summary>
        /// This method will get the Result Data from SAP and format it.
        /// </summary>
        /// <param name="pobjQueryResultDetail"></param>
        /// <param name="pdtbMapperData"></param>
        /// <param name="pdtDestinationResult"></param>
        /// <returns>DataTable</returns>
        private void GetResultDataForWFM(QueryResultDetail pobjQueryResultDetail, DataTable pdtbMapperData,
            ref DataTable pdtDestinationResult, FieldUniqueProperty penumUniqueProp)
        {
            // This path reads only AlQueryResult[0], whose rows are delimited strings rather than
            // a DataTable; marrintTableOrFieldIndex entries here are positions within each split
            // record.
            DifferentDataTableCollection deSAPResult = (DifferentDataTableCollection)pobjQueryResultDetail.AlQueryResult[0];
           
            //CODE FOR THE WITH FM CASES
            // get number of rows
            string[] arrValueStrings = null;
            if (deSAPResult.RowCount > 0)
            {
                // blnMerged true means the previous record was complete, so the next raw row
                // starts a new record instead of being appended.
                bool blnMerged = true;
                string strRecord = string.Empty;
                int iRowCount = deSAPResult.RowCount;
                // rowData is sized to the destination column count, which includes the _TEMP
                // column when one was added.
                int iColumnCount = pdtDestinationResult.Columns.Count;
                for (int iRowLoop = 0; iRowLoop < iRowCount; iRowLoop++)
                {
                    if (penumUniqueProp.Equals(FieldUniqueProperty.Description))
                    {
                        // In the Description path the thread sleeps for 1 ms at rows 0, 50, 100
                        // and so on.
                        if (iRowLoop % 50 == 0)
                            Thread.Sleep(1);
                    }

                    arrValueStrings = null;
                    string strCurData = deSAPResult.GetRowData(iRowLoop);
                    // NUL characters become spaces before splitting, so they neither end up in
                    // values nor affect field positions.
                    strCurData = strCurData.Replace("\0", " ");

                    if (blnMerged)
                    {
                        strRecord = string.Empty;
                        strRecord = strCurData;
                    }
                    else
                    {
                        strRecord = strRecord + strCurData;
                    }
                    // Only the first character of StrResultSeparator is used as the delimiter.
                    arrValueStrings = strRecord.Split(pobjQueryResultDetail.StrResultSeparator.ToCharArray()[0]);

                    // A record is complete once it has at least as many separators as listed
                    // fields. With 3 fields and '|', row "a|b" splits into 2 parts (1 < 3), so it
                    // is held; the next row "|c|" makes "a|b|c|", 4 parts (3 not < 3), and it is
                    // written. A record still incomplete after the last raw row adds no row.
                    if ((arrValueStrings.Length - 1) < pobjQueryResultDetail.AstrFieldList.Length)
                    {
                        blnMerged = false;
                    }
                    else
                    {
                        blnMerged = true;

                        int iColLoop = 0;
                        //Take a field data and add inside data table as a new row
                        object[] rowData = new object[iColumnCount];
                        ResultDataFormat enumFormat = ResultDataFormat.None;

                        if (DoSorting)
                        {
                            // The sorting format is looked up again for every completed record; it
                            // depends only on the mapper table.
                            DataRow[] drr = pdtbMapperData.Select(MapperDataFields.Sorting.ToString() + " = 'true'");

                            if (drr.Length > 0)
                            {
                                enumFormat = ReturnFormatType(drr);
                            }
                        }

                        for (int innerLoop = 0; innerLoop < pdtbMapperData.Rows.Count; innerLoop++)
                        {
                            // iColLoop and innerLoop advance together, so mapper row i reads field
                            // position marrintTableOrFieldIndex[i] and fills column i.
                            int iTableIndex = marrintTableOrFieldIndex[iColLoop];
                            string strData = string.Empty;

                            // When a field's name differs from its caption,
                            // StrHRClusterFieldIdentifier is put in front of the trimmed value.
                            if (pobjQueryResultDetail.AstrFieldList[iTableIndex].Equals(pobjQueryResultDetail.AstrFieldsCaptionsArray[iTableIndex]))
                                strData = arrValueStrings[iTableIndex].Trim();
                            else
                                strData = pobjQueryResultDetail.StrHRClusterFieldIdentifier + arrValueStrings[iTableIndex].Trim();

                            ResultDataFormat upperDataType = marrColumnFormats[iColLoop++];
                            string strRowData = string.Empty;

                            switch (upperDataType)
                            {
                                // None and Double values are stored as the trimmed text, with no
                                // reformatting.
                                case ResultDataFormat.None:
                                case ResultDataFormat.Double:
                                    rowData[innerLoop] = strData;
                                    break;

                                case ResultDataFormat.Date:

                                    // The raw date is formatted with the SAP default date format
                                    // from application options.
                                    strRowData = DataFormatting.ConvertRAWToFormattedDate(strData, Talberen.Athena.AthenaEngine.AppOptions.ApplicationOptions.Instance.SAPDefault.DateFormat);
                                    rowData[innerLoop] = strRowData;

                                    if (DoSorting && enumFormat == ResultDataFormat.Date)
                                    {
                                        DateTime date;
                                        // TryParse's result is ignored; text that fails to parse
                                        // leaves date as DateTime.MinValue, which is still stored
                                        // in the _TEMP slot at index mapper row count.
                                        DateTime.TryParse(strRowData, DataFormatting.GetDateValueCulture(strRowData), DateTimeStyles.None, out date);
                                        rowData[pdtbMapperData.Rows.Count] = date;
                                    }
                                    break;

                                case ResultDataFormat.Time:
                                    strRowData = DataFormatting.ConvertRawTimeToFormattedTime(strData);
                                    rowData[innerLoop] = strRowData;

                                    if (DoSorting && enumFormat == ResultDataFormat.Time)
                                    {
                                        DateTime date;
                                        // Unlike the date case, the time is parsed with the
                                        // current culture and no style flags.
                                        DateTime.TryParse(strRowData, out date);
                                        rowData[pdtbMapperData.Rows.Count] = date;
                                    }
                                    break;

                                case ResultDataFormat.Number:
                                    // Number values are passed through ConvertRawToFormatted with
                                    // true, as in the plain-table path.
                                    strRowData = DataFormatting.ConvertRawToFormatted(strData, true);
                                    rowData[innerLoop] = strRowData;
                                    break;
                            }
                        }
                        // Rows.Add with an object array fills columns by position; slots left
                        // unset, such as _TEMP when the sort column is neither Date nor Time, stay
                        // null.
                        pdtDestinationResult.Rows.Add(rowData); 
                    }
                }
            }
        }

        /// <summary>
        /// This method will get the SAP Result Data in appropriate format for simple Data Extraction (Without FM) results.
        /// </summary>
        /// <param name="pobjQueryResultDetail"></param>
        /// <param name="pdtbMapperData"></param>
        /// <param name="pdtDestinationResult"></param>
        /// <returns>DataTable</returns>
        private void GetResultDataForNonWFM(QueryResultDetail pobjQueryResultDetail, DataTable pdtbMapperData,
            ref DataTable pdtDestinationResult, FieldUniqueProperty penumUniqueProp)
        {
            //CODE FOR THE WITHOUT FM CASES
            //get number of rows
            int iRowCount = pobjQueryResultDetail.IntRecordCount;
            //Performing on EACH ROW
            for (int iRowLoop = 0; iRowLoop < iRowCount; iRowLoop++)
            {
                // Counts mapper rows so the format and table index arrays stay aligned with the
                // current mapper row.
                int iInnerLoop = 0;
                //Take a field data and add inside data table as a new row
                DataRow drDestinationResult = pdtDestinationResult.NewRow();

                // Same periodic 1 ms yield as the other path, only for Description.
                if (penumUniqueProp.Equals(FieldUniqueProperty.Description))
                {
                    if (iRowLoop % 50 == 0)
                        Thread.Sleep(1);
                }

                // Recomputed per row from the mapper rows flagged Sorting; None unless sorting is
                // on and a sort column exists.
                ResultDataFormat enumFormat = ResultDataFormat.None;
                if (DoSorting)
                {
                    //Get Format
                    DataRow[] drr = pdtbMapperData.Select(MapperDataFields.Sorting.ToString() + " = 'true'");

                    if (drr.Length > 0)
                    {
                        enumFormat = ReturnFormatType(drr);
                    }
                }

                // Each mapper row selects its source table through marrintTableOrFieldIndex, so
                // one output row can combine columns from several result tables, all read at the
                // same row index iRowLoop.
                foreach (DataRow drMapperRow in pdtbMapperData.Rows)
                {

                    //Determine if TheData exists in Standard CLASS_SELECTION or Else
                    int iTableIndex = marrintTableOrFieldIndex[iInnerLoop];

                    //Get I.Table or S.Table
                    DataTable dtbTableData = (DataTable)pobjQueryResultDetail.AlQueryResult[iTableIndex];

                    // The destination column is named by Expression or FieldDesc, but the source
                    // column is always looked up by Expression, since the source tables use
                    // Expression names.
                    string strColDesc = penumUniqueProp.Equals(FieldUniqueProperty.Expression) ? drMapperRow[MapperDataFields.Expression.ToString()].ToString() : drMapperRow[MapperDataFields.FieldDesc.ToString()].ToString();
                    string strResult = penumUniqueProp.Equals(FieldUniqueProperty.Expression) ? dtbTableData.Rows[iRowLoop][strColDesc].ToString() : dtbTableData.Rows[iRowLoop][drMapperRow[MapperDataFields.Expression.ToString()].ToString()].ToString();

                    ResultDataFormat iDataType = marrColumnFormats[iInnerLoop++];

                    switch (iDataType)
                    {
                        // None and Double keep the source text unchanged.
                        case ResultDataFormat.None:
                        case ResultDataFormat.Double:
                            drDestinationResult[strColDesc] = strResult;
                            break;
                            
                        case ResultDataFormat.Time:
                            strResult = DataFormatting.ConvertRawTimeToFormattedTime(strResult);
                            drDestinationResult[strColDesc] = strResult;

                            if (DoSorting && enumFormat == ResultDataFormat.Time)
                            {
                                DateTime date;
                                // Time parsing here uses the culture from GetDateValueCulture and
                                // AdjustToUniversal; a failed parse stores DateTime.MinValue in
                                // the _TEMP column.
                                DateTime.TryParse(strResult, DataFormatting.GetDateValueCulture(strResult), DateTimeStyles.AdjustToUniversal, out date);
                                drDestinationResult[pdtbMapperData.Rows.Count] = date;
                            }
                            break;

                        case ResultDataFormat.Number:
                            //If strings are to be used in the ODBC connector only the commas are replaced
                            if (drMapperRow[MapperDataFields.FieldType.ToString()].ToString().Equals("Double"))
                            {
                                strResult = strResult.Replace(",", ".");
                            }

                            // For Int16 and Int32, dots, commas and spaces are removed, so "1.234"
                            // becomes "1234" and "1 234" becomes "1234".
                            if ((drMapperRow[MapperDataFields.FieldType.ToString()].ToString().Equals("Int16")) ||
                                (drMapperRow[MapperDataFields.FieldType.ToString()].ToString().Equals("Int32")))
                            {
                                strResult = strResult.Replace(".", string.Empty);
                                strResult = strResult.Replace(",", string.Empty);
                                strResult = strResult.Replace(" ", string.Empty);
                            }

                            strResult = DataFormatting.ConvertRawToFormatted(strResult, true);
                            drDestinationResult[strColDesc] = strResult;

                            break;

                        case ResultDataFormat.Date:
                            // Dates use the same SAP default date format as the other path.
                            strResult = DataFormatting.ConvertRAWToFormattedDate(strResult, Talberen.Athena.AthenaEngine.AppOptions.ApplicationOptions.Instance.SAPDefault.DateFormat);
                            drDestinationResult[strColDesc] = strResult;

                            if (DoSorting && enumFormat == ResultDataFormat.Date)
                            {
                                DateTime date;
                                // The parsed date goes into the _TEMP column, found by position at
                                // mapper row count; a failed parse leaves DateTime.MinValue.
                                DateTime.TryParse(strResult, DataFormatting.GetDateValueCulture(strResult), DateTimeStyles.AdjustToUniversal, out date);
                                drDestinationResult[pdtbMapperData.Rows.Count] = date;
                            }

                            break;
                    }
                }

                // Each source row adds exactly one destination row, so IntRecordCount rows are
                // appended per call.
                pdtDestinationResult.Rows.Add(drDestinationResult);
            }
        }

        #endregion
    }
}

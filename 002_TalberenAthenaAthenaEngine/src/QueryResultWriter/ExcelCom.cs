/*
 * Writes query results, Excel formulas, run logs and exported tables into a named worksheet of an
 * Excel workbook, and reads criteria values and stored script text back out of one, by driving
 * Excel through late-bound COM reflection. Operations follow the same chain: Open attaches to the
 * Excel instance that already has ResultFileName open (found through the running object table) or
 * creates one, OpenExcelFile opens or adds the workbook, and OpenWorkSheet selects or adds the
 * sheet named by ResultDestination. The Excel work then goes through GetPropertyValue,
 * SetPropertyValue and InvokeXLMethod, which retry on certain COM error codes. The application,
 * workbook and sheet references sit in three shared fields, so they must be filled in that order
 * and are given back through ReleaseExcelObjects, CleanUp or Close. WriteReport can be called once
 * per chunk of a result: the first chunk opens the file and writes headers, and each call stores
 * the next free row in ChunkWritingSpecs.StartRow.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using log4net;
using System.Data;
using Talberen.Athena.AthenaEngine.Extractor;
using Talberen.Athena.AthenaEngine.Component;
using Talberen.Athena.AthenaEngine.ShuttleQuery;
using Talberen.Athena.AthenaEngine.AppOptions;
using Talberen.Athena.AthenaEngine.Resource;
using System.Runtime.InteropServices;
using System.Linq;

namespace Talberen.Athena.AthenaEngine.QueryResultWriter
{
    /// <summary>
    /// Excel result writer that holds every Excel object as a plain object and reaches each Excel
    /// member by its string name through reflection, so no Excel interop types appear in its
    /// signatures.
    /// </summary>
    public class ExcelCom : ExcelWriter
    {
        #region < Members >
        /// <summary>
        /// Excel Application object, filled by ReadXLobjectFromROT when the file is already open in
        /// a running Excel, otherwise by CreateXLObject. mblnAppAlreadyOpen records which of the
        /// two supplied it, and CleanUp uses that to decide whether to quit Excel.
        /// </summary>
        private object mobjExcelApp;
        /// <summary>
        /// Workbook for ResultFileName, set by OpenXLWorkBook or by Workbooks.Add in OpenExcelFile;
        /// each release sequence here frees it after the sheet and before the application.
        /// </summary>
        private object mobjWorkBook;
        /// <summary>
        /// Worksheet named ResultDestination, kept by WorkSheetExists when found or returned by
        /// AddWorkSheet; most range reads and writes start from this object.
        /// </summary>
        private object mobjworkSheet;
        /// <summary>
        /// Scratch argument array for COM calls, shared by several methods; each user assigns a new
        /// array or fills both slots before making its call.
        /// </summary>
        private object[] aobjParameters;
        /// <summary>
        /// Row position that WriteReport computes on the first chunk of an append run, and 0 for
        /// other runs; WriteExcelFormulas reads it to choose where formula ranges and expression
        /// headers begin.
        /// </summary>
        private int apendRowStart = 0;
        #endregion

        #region < Windows API's >

        /// <summary>
        /// Used by ReadXLobjectFromROT to enumerate the COM running object table and to build the
        /// bind context needed to read each moniker's display name.
        /// </summary>
        [DllImport("ole32.dll")]
        private static extern int GetRunningObjectTable(uint reserved, out System.Runtime.InteropServices.ComTypes.IRunningObjectTable pprot);

        [DllImport("ole32.dll")]
        private static extern int CreateBindCtx(uint reserved, out System.Runtime.InteropServices.ComTypes.IBindCtx pctx);

        /// <summary>
        /// Used by Close to post the quit message to Excel's main window after Quit.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool PostMessage(int hWnd, int msg, uint wParam, uint lParam);

        /// <summary>
        /// Used by Close to turn Excel's window handle into a process id so that process can be
        /// ended.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);
        #endregion

        #region< Override Methods >

        /// <summary>
        /// This function writes query result to Excel sheet
        /// </summary>
        /// <param name="pobjQueryResultDetail">QueryResultDetail Object</param>
        /// <param name="pdtbMapperData">DataTable object containing to be mapped information fetched from 
        /// MapperData.XML file</param>
        /// <returns></returns>

        public override bool WriteReport(QueryResultDetail pobjQueryResultDetail, DataTable pdtbMapperData, AdvanceRunInfo pobjAdvanceRunInfo)
        {
            // Writes one chunk of query results into the mapped columns and returns true, or false
            // without touching Excel when the field count and the mapper row count differ. The
            // overflow markers are cleared first so that they describe only this call; they are
            // set again below when rows would pass the last row of the sheet.
            ExcelRowLimitExceeded = false;
            WriteReportLimitExceededCount = 0;

            // Taken from the query's field list; it is checked against the mapper rows and later
            // replaced by the number of mapped rows.
            int intDataColumnCount = pobjQueryResultDetail.AstrFieldList.Length;
            int intRecordCount = pobjQueryResultDetail.IntRecordCount;
            // Used below as the last writable row: ranges are cut at this row and a start beyond
            // it stops the write.
            int xlRowCount = ExcelResultFileRowCount(this);

            // Each query field needs exactly one mapper row, since the mapper rows are later
            // matched to the result columns.
            if (intDataColumnCount != pdtbMapperData.Rows.Count)
            {
                return false;
            }

            try
            {
                // Starts at the configured StartRow; append runs may move it on the first chunk,
                // and later chunks replace it with the stored chunk position.
                int startRow = StartRow;
                // First chunk (index 0 or below): rebuild the COM chain from nothing, then save
                // once so that a new file exists on disk under ResultFileName before any data goes
                // in. Later chunks reuse the references this method left open.
                if (ChunkWritingSpecs.CurrentChunkIndex <= 0)
                {
                    ReleaseExcelObjects();
                    Open();
                    OpenExcelFile();
                    OpenWorkSheet();
                    //AFTER OPENING FOR GETTING FILENAME WILL BE XLS FOR 2007 
                    SaveAsWorksheet(ResultFileName);

                    // Clear mode empties every mapped column from StartRow down; append mode moves
                    // the start below the rows already holding data.
                    if (pobjAdvanceRunInfo.IsClearResultSource)
                    {
                        ClearResultDestination(pdtbMapperData);
                    }
                    else if (pobjAdvanceRunInfo.IsAppendData)
                    {
                        string[] mappedColumns = GetMappedColumnsArray(pdtbMapperData);
                        // GetIndexOfRowToStartDumpingData scans the mapped columns from StartRow;
                        // its result is converted into a start row by the offsets below.
                        int index = GetIndexOfRowToStartDumpingData(mappedColumns, StartRow);
                        // The index is reduced by 4 with headers and by 5 without. For example, an
                        // index of 20 gives row 16 with headers and row 15 without; the same value
                        // goes into apendRowStart.
                        if (ToWriteHeaders)
                        {
                            startRow = index - 4;
                        }
                        else
                        {
                            startRow = index - 5;
                        }
                        apendRowStart = startRow;
                    }
                    else
                    {
                        // A run that neither clears nor appends leaves apendRowStart at 0, so
                        // WriteExcelFormulas anchors its ranges on the evaluated column's own
                        // start row.
                        apendRowStart = 0;
                    }
                    // Outside the add-in editions the Excel window is hidden while the data is
                    // written; PerformFinishingTasks or Close shows it again.
                    if ((AppEdition != AppEdition.querySHUTTLERunAddIn2003) && (AppEdition != AppEdition.querySHUTTLERunAddIn2007))
                    {
                        DisplaySheetInExcel(false, false);
                    }
                    // Remembers the first data row of this run; when ClearEvaluatedColumn is set,
                    // WriteExcelFormulas copies evaluated values back into the mapped column
                    // starting at this row.
                    _dataTransformationStartRow = startRow;
                }

                // Holds one typed 2-D array per mapped column, in the same order as
                // drMapper_WithMappedCols, so the write loop below can take
                // xl2DArrayList[intColumn] for the column at the same position.
                ArrayList xl2DArrayList = new ArrayList();

                //Fetching the rows containing data in mapper list with Mapped Column information present
                DataRow[] drMapper_WithMappedCols = pdtbMapperData.Select(MapperDataFields.MappedColumn.ToString() + "<> ''");

                // Each array is built from intRecordCount and the .NET type converted from the
                // field type text in the mapper row.
                foreach (DataRow dr in drMapper_WithMappedCols)
                {
                    Type tyMappedFieldType = ExcelWriter.ConvertQSTypeToNETType(dr[MapperDataFields.FieldType.ToString()].ToString());
                    object o2DArrayForExcel = ExcelWriter.Get2DArrayForExcel(intRecordCount, tyMappedFieldType);
                    xl2DArrayList.Add(o2DArrayForExcel);
                }

                //SAP Function Module Enabled
                if (pobjQueryResultDetail.IsWithFM)
                {
                    // IsWithFM results are filled from the whole result detail; other results are
                    // filled from the AlQueryResult list and the record count.
                    GetResultDataForWFM(xl2DArrayList, pobjQueryResultDetail, drMapper_WithMappedCols);
                }
                else
                {
                    GetResultDataForNonWFM(xl2DArrayList, pobjQueryResultDetail.AlQueryResult, drMapper_WithMappedCols, intRecordCount);
                }

                // Headers go in the row just above startRow and only on chunk 0, so a negative
                // chunk index opens the file but writes no header. WriteMapperHeader skips the
                // write when that row is below 1, as with StartRow 1.
                if ((ChunkWritingSpecs.CurrentChunkIndex == 0) && ToWriteHeaders)
                {
                    WriteMapperHeader(pobjQueryResultDetail, drMapper_WithMappedCols, startRow - 1, pobjAdvanceRunInfo.WriteExpression);
                }

                // Later chunks continue at the row stored by the previous call, whatever StartRow
                // or the append offset would give.
                if (ChunkWritingSpecs.CurrentChunkIndex > 0)
                {
                    startRow = ChunkWritingSpecs.StartRow;
                }

                // From here on the loop runs over mapped rows only, so intColumn indexes both
                // drMapper_WithMappedCols and xl2DArrayList.
                intDataColumnCount = drMapper_WithMappedCols.Length;

                for (int intColumn = 0; intColumn < intDataColumnCount; intColumn++)
                {
                    aobjParameters = new object[2];
                    string strMappedColumn = drMapper_WithMappedCols[intColumn][MapperDataFields.MappedColumn.ToString()].ToString();
                    string strFieldSapType = drMapper_WithMappedCols[intColumn][MapperDataFields.FieldSapType.ToString()].ToString();
                    int intFieldSize = 0;
                    // A blank or non-numeric FieldSize leaves 0, which the width rule below raises
                    // to the 9-character minimum.
                    int.TryParse(drMapper_WithMappedCols[intColumn][MapperDataFields.FieldSize.ToString()].ToString(), out intFieldSize);
                    // Date fields are given a width of 11 whatever their declared size.
                    if (DataFormatting.GetResultDataFormat_SapType(strFieldSapType) == ResultDataFormat.Date)
                    {
                        intFieldSize = 11;
                    }
                    if (strMappedColumn.Length > 0)
                    {
                        // The whole block would start past the last row: nothing is written for
                        // this column or any later one, all records of this call count as cut, and
                        // the method still returns true.
                        if (startRow > xlRowCount)
                        {
                            ExcelRowLimitExceeded = true;
                            WriteReportLimitExceededCount = intRecordCount;
                            return true;
                        }

                        // Cut the range at the last row. With xlRowCount 100, startRow 91 and 15
                        // records, rows 91 to 100 are written and 15 + 91 - 100 - 1 = 5 records
                        // are counted as cut.
                        if (intRecordCount + startRow - 1 > xlRowCount)
                        {
                            aobjParameters[0] = strMappedColumn + startRow.ToString() + ":" + strMappedColumn + xlRowCount.ToString();
                            ExcelRowLimitExceeded = true;
                            WriteReportLimitExceededCount = intRecordCount + startRow - xlRowCount - 1;
                        }
                        else
                        {
                            // The whole block fits; with column C, startRow 5 and 10 records the
                            // range is C5:C14.
                            aobjParameters[0] = strMappedColumn + startRow.ToString() + ":" + strMappedColumn + (intRecordCount + startRow - 1).ToString();
                        }

                        aobjParameters[1] = Missing.Value;
                        object o2DArray = xl2DArrayList[intColumn];
                        object oRangeObject = GetPropertyValue<object>(mobjworkSheet, "Range", aobjParameters);
                        // The target width is the field size held between 9 and 50 characters:
                        // size 4 gives 9, size 30 gives 30, size 80 gives 50.
                        double dblMinFieldLength = 9;
                        double dblTempColWidth = dblMinFieldLength;

                        if (intFieldSize <= dblMinFieldLength)
                        {
                            dblTempColWidth = dblMinFieldLength;
                        }
                        else if (intFieldSize > dblMinFieldLength && intFieldSize <= 50)
                        {
                            dblTempColWidth = intFieldSize;
                        }
                        else if (intFieldSize > 50)
                        {
                            dblTempColWidth = 50;
                        }

                        aobjParameters[0] = strMappedColumn + ":" + strMappedColumn;
                        aobjParameters[1] = Missing.Value;
                        object oColumnObject = GetPropertyValue<object>(mobjworkSheet, "Columns", aobjParameters);
                        double dblColWidth = GetPropertyValue<double>(oColumnObject, "ColumnWidth", null);

                        // Because the target is never below 9, the column only grows: a current
                        // width above the target is left as it is.
                        if (dblColWidth <= dblMinFieldLength || dblColWidth <= dblTempColWidth)
                        {
                            SetPropertyValue(oColumnObject, "ColumnWidth", new object[] { dblTempColWidth.ToString() });
                        }
                        ReleaseComObject(ref oColumnObject);
                        bool blnIsDateFormat = false;
                        ResultDataFormat format = DataFormatting.GetResultDataFormat_SapType(strFieldSapType);

                        // Formats are set before the values are assigned below. None and Time get
                        // the text format '@'; a format that is not listed leaves the range's
                        // number format unchanged.
                        switch (format)
                        {
                            case ResultDataFormat.None:
                            case ResultDataFormat.Time:
                                SetPropertyValue(oRangeObject, "NumberFormat", new object[] { "@" });
                                break;

                            case ResultDataFormat.Number:
                                // With regional settings, the grouped pattern is assembled from
                                // the separators of objCulture_en_US, the same culture
                                // SetPropertyValue hands to InvokeMember; with comma and point
                                // separators it reads '#,##0.000'. A current culture with no group
                                // separator falls back to '0.000'.
                                if (ApplicationOptions.Instance.SAPDefault.UseRegionalSettings)
                                {
                                    if (string.IsNullOrEmpty(objCurrentCultureInfo.NumberFormat.NumberGroupSeparator))
                                    {
                                        SetPropertyValue(oRangeObject, "NumberFormat", new object[] { "0.000" });
                                    }
                                    else
                                    {
                                        SetPropertyValue(oRangeObject, "NumberFormat", new object[] { "#" + objCulture_en_US.NumberFormat.NumberGroupSeparator + "##0" + objCulture_en_US.NumberFormat.NumberDecimalSeparator + "000" });
                                    }
                                }
                                else
                                {
                                    SetPropertyValue(oRangeObject, "NumberFormat", new object[] { "0.000" });
                                }
                                break;

                            // The date pattern is followed by ';@', a second Excel format section
                            // that applies to text entries; the pattern is the culture's short
                            // date or the configured DateFormat.
                            case ResultDataFormat.Date:
                                blnIsDateFormat = true;
                                //INSERTING DATE AS TEXT IN THE EXCEL SHEET
                                if (ApplicationOptions.Instance.SAPDefault.UseRegionalSettings)
                                {
                                    SetPropertyValue(oRangeObject, "NumberFormat", new object[] { objCurrentCultureInfo.DateTimeFormat.ShortDatePattern.ToString() + ";@" });
                                }
                                else
                                {
                                    SetPropertyValue(oRangeObject, "NumberFormat", new object[] { ApplicationOptions.Instance.SAPDefault.DateFormat + ";@" });
                                }
                                break;
                        }
                        // Assigning the whole 2-D array to Formula writes the entire column block
                        // in one COM call.
                        SetPropertyValue(oRangeObject, "Formula", new object[] { o2DArray });
                        if (blnIsDateFormat)
                        {
                            // For date columns, the text this culture would show for an empty date
                            // is built by formatting a fixed sample date and swapping its digits:
                            // the day becomes 0 or 00, the month stays 1 or 01, and any year form
                            // becomes 1900. With the pattern d/M/yyyy the parts come out as 0, 1
                            // and 1900.
                            string strCurDateFormat = new DateTime(1987, 1, 2).ToString(objCurrentCultureInfo.DateTimeFormat.ShortDatePattern, objCurrentCultureInfo);
                            strCurDateFormat = strCurDateFormat.Replace("02", "00");
                            strCurDateFormat = strCurDateFormat.Replace("2", "0");
                            strCurDateFormat = strCurDateFormat.Replace("1987", "1900");
                            strCurDateFormat = strCurDateFormat.Replace("987", "1900");
                            strCurDateFormat = strCurDateFormat.Replace("87", "1900");
                            strCurDateFormat = strCurDateFormat.Replace("7", "1900");
                            string strSeparator = objCurrentCultureInfo.DateTimeFormat.DateSeparator;
                            // The cleanup only runs when splitting on the culture's date separator
                            // gives exactly three parts; other layouts leave the column as
                            // written.
                            string[] oDateIndex = strCurDateFormat.Split(new string[] { strSeparator }, StringSplitOptions.RemoveEmptyEntries);
                            // A separator longer than one character is cut to its first character
                            // for rejoining, after the split used the full separator.
                            if (strSeparator.Length > 1)
                            {
                                strSeparator = strSeparator.Substring(0, 1);
                            }
                            if (oDateIndex.Length == 3)
                            {
                                // Month names, long or abbreviated, become '01' and day names
                                // become '00', so named patterns turn into all-digit text like the
                                // numeric ones.
                                oDateIndex = oDateIndex.Select(x =>
                                {
                                    x = x.Trim();
                                    if (objCurrentCultureInfo.DateTimeFormat.AbbreviatedMonthNames.Contains(x) || objCurrentCultureInfo.DateTimeFormat.MonthNames.Contains(x))
                                    {
                                        x = "01";
                                    }

                                    if (objCurrentCultureInfo.DateTimeFormat.AbbreviatedDayNames.Contains(x) || objCurrentCultureInfo.DateTimeFormat.DayNames.Contains(x))
                                    {
                                        x = "00";
                                    }
                                    return x;
                                }).ToArray();
                                strCurDateFormat = string.Format("{0}{1}{2}{3}{4}", oDateIndex[0], strSeparator, oDateIndex[1], strSeparator, oDateIndex[2]);
                                // Every occurrence of the built text in this column's range is
                                // replaced with an empty string.
                                ReplaceOnRange(oRangeObject, strCurDateFormat, string.Empty);
                            }
                        }
                        ReleaseComObject(ref oRangeObject);
                    }

                    // Next free row for the following chunk, the row after this call's last
                    // record: startRow 5 with 10 records stores 15. Each pass of the loop stores
                    // the same value.
                    ChunkWritingSpecs.StartRow = intRecordCount + (startRow - 1) + 1;
                }
            }

            catch (Exception ex)
            {
                // Any failure is logged, Excel is closed through CleanUp, and a
                // ResultWriterException carries the message, plus the inner message when there is
                // one.
                log.Error("Error in writing data to excel file", ex);
                CleanUp();
                string strError = ex.Message;
                if (ex.InnerException != null)
                    strError = strError + "\n\n" + ex.InnerException.Message;
                throw new ResultWriterException(strError);
            }
            return true;
        }

        public override void WriteExcelFormulas(DataTable pdtMapperData, int pintNumberOfRecords)
        {
            // Only mapper rows with both an Excel expression and an evaluated column take part. An
            // evaluated address without '$' gets a formula range sized to the records written;
            // with '$' the range is built from the address alone.
            string strSelect = MapperDataFields.ExcelExpression.ToString() + " <> ''" + " And " + MapperDataFields.EvaluatedColumn.ToString() + " <> ''";
            DataRow[] oRow = pdtMapperData.Select(strSelect);
            if (oRow.Length > 0)
            {
                string strExcelExpression = string.Empty;
                string strEvaluatedColumn = string.Empty;
                string strMappedColumn = string.Empty;
                int intStartRow, intEndRow;
                string strEColumnName = string.Empty;
                bool blnValidateRange;
                foreach (DataRow oDataRow in oRow)
                {
                    strExcelExpression = oDataRow[MapperDataFields.ExcelExpression.ToString()].ToString().Trim();
                    strEvaluatedColumn = oDataRow[MapperDataFields.EvaluatedColumn.ToString()].ToString().Trim();
                    strMappedColumn = oDataRow[MapperDataFields.MappedColumn.ToString()].ToString();
                    // The address is validated without its '$' signs; the start row comes back in
                    // intStartRow, and the value in intEndRow is passed to GetColumnName to
                    // produce the column used for the range end and the header cell.
                    blnValidateRange = ValidateLogCell_Column(strEvaluatedColumn.Replace("$", string.Empty), out intStartRow, out intEndRow);
                    if (!strEvaluatedColumn.Contains("$"))
                    {
                        if (blnValidateRange)
                        {
                            int intEragetRow = 0;
                            strEColumnName = GetColumnName(intEndRow);
                            // Append runs begin the formula range at StartRow and end it at
                            // GetFormulaEndRow(apendRowStart, records); other runs begin at the
                            // evaluated address and end at GetFormulaEndRow(intStartRow, records).
                            if (apendRowStart > 0)
                            {
                                intEragetRow = GetFormulaEndRow(apendRowStart, pintNumberOfRecords);
                                aobjParameters = new object[] { strEColumnName + StartRow + ":" + strEColumnName + intEragetRow, Missing.Value };
                            }
                            else
                            {
                                intEragetRow = GetFormulaEndRow(intStartRow, pintNumberOfRecords);
                                aobjParameters = new object[] { strEvaluatedColumn + ":" + strEColumnName + intEragetRow, Missing.Value };
                            }
                            object oEvaluatedRange = GetPropertyValue<object>(mobjworkSheet, "Range", aobjParameters);

                            // Clear removes old values and formats before the single formula is
                            // assigned to the whole range. The formula text is passed with Excel's
                            // language culture from MsOfficeStructure rather than
                            // objCulture_en_US.
                            InvokeXLMethod<object>(oEvaluatedRange, "Clear", null);
                            SetPropertyValue(oEvaluatedRange, "Formula", new object[] { strExcelExpression }, new CultureInfo(MsOfficeStructure.Instance.ExcelLanguageID));
                            // When set, the computed values replace the data in the mapped column,
                            // and the formulas are then cleared from the evaluated range.
                            if ((bool)oDataRow[MapperDataFields.ClearEvaluatedColumn.ToString()])
                            {
                                object oEvaluatedRangeValue = GetPropertyValue<object>(oEvaluatedRange, "Value2", null);
                                // The target rows are shifted so that they begin at this run's
                                // first data row. With _dataTransformationStartRow 5, intStartRow
                                // 2 and an end row of 11, the ten values go to rows 5 to 14 of the
                                // mapped column.
                                object[] objClearedRangeParameters = new object[] { strMappedColumn + _dataTransformationStartRow + ":" + strMappedColumn + (intEragetRow - intStartRow + _dataTransformationStartRow), Missing.Value };
                                object objRangeValuesCleared = GetPropertyValue<object>(mobjworkSheet, "Range", objClearedRangeParameters);
                                SetPropertyValue(objRangeValuesCleared, "Formula", new object[] { oEvaluatedRangeValue });

                                object oMergeRange = GetPropertyValue<object>(oEvaluatedRange, "MergeCells", null);
                                string strIsMergeRange = oMergeRange.ToString();
                                // The evaluated range's contents are cleared only when its
                                // MergeCells text is not empty and is not TRUE.
                                if (!string.IsNullOrEmpty(strIsMergeRange) && (!strIsMergeRange.ToUpperInvariant().Equals("TRUE")))
                                    InvokeXLMethod<object>(oEvaluatedRange, "ClearContents", null);
                                ReleaseComObject(ref objRangeValuesCleared);
                            }
                            else if (intStartRow > 1)
                            {
                                // An expression header goes one row above where the formulas
                                // begin: above apendRowStart when it is greater than 3, otherwise
                                // above intStartRow. A start on row 1 leaves no room, so no header
                                // is written.
                                if (apendRowStart > 3)
                                {
                                    WriteExcelExpHeaders(oDataRow[MapperDataFields.EvaluatedColumnDescription.ToString()].ToString(), strEColumnName + (apendRowStart - 1));
                                }
                                else
                                {
                                    WriteExcelExpHeaders(oDataRow[MapperDataFields.EvaluatedColumnDescription.ToString()].ToString(), strEColumnName + (intStartRow - 1));
                                }
                            }
                            ReleaseComObject(ref oEvaluatedRange);
                        }
                    }
                    else if (blnValidateRange)
                    {
                        // Fixed-address branch: a header is written when the start row leaves room
                        // for one, then the formula is written into the address.
                        strEColumnName = GetColumnName(intEndRow);

                        if (intStartRow > 1)
                        {
                            WriteExcelExpHeaders(oDataRow[MapperDataFields.EvaluatedColumnDescription.ToString()].ToString(), strEColumnName + (intStartRow - 1));
                        }
                        // The stripped address is doubled into a range, so '$D' becomes D:D.
                        strEvaluatedColumn = strEvaluatedColumn.Replace("$", string.Empty);
                        aobjParameters = new object[] { strEvaluatedColumn + ":" + strEvaluatedColumn, Missing.Value };
                        object oEvaluatedRange = GetPropertyValue<object>(mobjworkSheet, "Range", aobjParameters);

                        InvokeXLMethod<object>(oEvaluatedRange, "Clear", null);
                        SetPropertyValue(oEvaluatedRange, "Formula", new object[] { strExcelExpression }, new CultureInfo(MsOfficeStructure.Instance.ExcelLanguageID));
                        ReleaseComObject(ref oEvaluatedRange);
                    }
                }
            }
        }

        /// <summary>
        /// This function performs the finishing tasks like writing a log string as defined
        /// in the options and closing in Excel application
        /// </summary>
        public override void PerformFinishingTasks(bool pIsSaveAndCloseSelected, RunLogInfoStruct pRunLogInfoStruct, bool blnMinimize)
        {
            // The log text goes to LogCellOrColumn when it is set. The leading letters are split
            // off so that a bare column such as 'F' can be told apart from a cell such as 'F3'.
            if (!string.IsNullOrEmpty(LogCellOrColumn))
            {
                string strLogCell = LogCellOrColumn;
                string strLogColumn = string.Empty;
                //Fetching the column eg A from A1
                for (int i = 0; i < strLogCell.Length; i++)
                {
                    if (Char.IsDigit(strLogCell[i]))
                        break;
                    else
                        strLogColumn = strLogColumn + strLogCell[i].ToString();
                }
                aobjParameters = new object[2];
                //Entire logColumn will be filled with log text. Hence if column is there then the entire column will be used as target for the log
                if (strLogColumn == LogCellOrColumn)
                {
                    // A bare column places the log one row above StartRow: 'F' with StartRow 5
                    // targets F4:F4. A cell address is used exactly as configured.
                    aobjParameters[0] = strLogColumn + (StartRow - 1) + ":" + strLogColumn + (StartRow - 1);
                    aobjParameters[1] = Missing.Value;
                }
                else
                {
                    aobjParameters[0] = LogCellOrColumn;
                    aobjParameters[1] = Missing.Value;
                }

                object oRangeObject = GetPropertyValue<object>(mobjworkSheet, "Range", aobjParameters);
                WriteLogColumn(oRangeObject, pRunLogInfoStruct);
                ReleaseComObject(ref oRangeObject);
            }
            // Unless the caller chose save-and-close, Excel is handed over to the user: alerts
            // come back on, the window is shown, and only this object's references are released,
            // so the workbook stays open.
            if (!pIsSaveAndCloseSelected)
            {
                if (mobjExcelApp != null)
                {
                    SetPropertyValue(mobjExcelApp, "DisplayAlerts", new object[] { true });
                }

                DisplaySheetInExcel(true, blnMinimize);
                ReleaseExcelObjects();
            }
        }

        /// <summary>
        /// Calls Range.Replace with the search and replacement texts followed by fixed positional
        /// options; the returned flag is not used.
        /// </summary>
        public override void ReplaceOnRange(object objRange, string replaceWhat, string replacement)
        {
            InvokeXLMethod<bool>(objRange, "Replace", new object[] { replaceWhat, replacement, 2, 1, false, false, false });
        }

        /// <summary>
        /// Opens the result for the user: through LaunchApplication when asked to or when
        /// IsServerFile_ES reports a server file, through the shell for an existing local file, and
        /// by throwing when the local file is missing.
        /// </summary>
        public override void OpenResultFile(bool blnLaunchFile, bool blnMinimize)
        {
            //Checking the extension of the file. If unsupported one then throws error
            if (!CheckExtension())
                throw new Exception(string.Format(AthenaEngineResource.QR_IDM_ResultFileExtnNotValid, ResultFileName));

            if (blnLaunchFile)
                LaunchApplication(ResultFileName, ResultDestination, blnMinimize);
            else if (ExcelWriter.IsServerFile_ES(ResultFileName))
            {
                LaunchApplication(ResultFileName, ResultDestination, blnMinimize);
            }
            // If the result file does exist  in the system then open it through shell (Window already open)
            else if (File.Exists(ResultFileName))
            {
                // A ProcessStartInfo holding only the file name makes the shell open the file with
                // its registered application.
                ProcessStartInfo psi = new ProcessStartInfo(ResultFileName);
                if (blnMinimize)
                {
                    psi.WindowStyle = ProcessWindowStyle.Minimized;
                }

                Process.Start(psi);
            }
            else
                throw new ResultWriterException(String.Format(AthenaEngineResource.QR_IDM_ResultFileNameNotExist, ResultFileName));

        }

        /// <summary>
        /// Needs mobjWorkBook from OpenExcelFile. It selects the sheet named ResultDestination, or
        /// adds one after the last sheet when the name is absent; the sheet collection reference is
        /// released at the end.
        /// </summary>
        public override void OpenWorkSheet()
        {
            try
            {
                aobjParameters = new object[1];

                object oWorkSheets = GetPropertyValue<object>(mobjWorkBook, "Sheets", null);
                mblnAddWorksheet = true;
                // WorkSheetExists fills mobjworkSheet itself when it finds the name, so only the
                // missing-sheet path assigns the field here.
                if (!WorkSheetExists())
                {
                    if (mblnAddWorksheet)
                        mobjworkSheet = AddWorkSheet(oWorkSheets, ResultDestination);
                    else
                    {
                        ReleaseComObject(ref oWorkSheets);
                        ReleaseComObject(ref mobjWorkBook);
                        ReleaseComObject(ref mobjExcelApp);
                        throw new ResultWriterException(String.Format(AthenaEngineResource.QR_IDM_EXCEL_SheetNotFoundInFile, ResultDestination, ResultFileName));
                    }
                }
                else
                {
                    InvokeXLMethod<object>(mobjworkSheet, "Activate", null);
                    // An existing sheet is activated, and the workbook's read-only flag is
                    // checked; a read-only workbook releases the collection, workbook and
                    // application and throws.
                    _readOnly = GetPropertyValue<bool>(mobjWorkBook, "ReadOnly", null);
                    if (_readOnly)
                    {
                        ReleaseComObject(ref oWorkSheets);
                        ReleaseComObject(ref mobjWorkBook);

                        ReleaseComObject(ref mobjExcelApp);
                        throw new ResultWriterException(string.Format(AthenaEngineResource.QR_IDM_ResultFileReadOnly, ResultFileName));
                    }
                }
                ReleaseComObject(ref oWorkSheets);
            }

            catch (COMException e)
            {
                // Both catch paths release the sheet, workbook and application before wrapping the
                // message, so Open has to run again before any further Excel call.
                log.Error("Error occurred in opening Excel worksheet", e);
                ReleaseComObject(ref mobjworkSheet);
                ReleaseComObject(ref mobjWorkBook);
                ReleaseComObject(ref mobjExcelApp);
                throw new Exception(AthenaEngineResource.QR_IDM_EXCEL_ErrInOpeningSheet + "\n\n" + e.Message);
            }
            catch (Exception e)
            {
                log.Error("Error occurred in opening Excel worksheet", e);
                ReleaseComObject(ref mobjworkSheet);
                ReleaseComObject(ref mobjWorkBook);
                ReleaseComObject(ref mobjExcelApp);
                throw new Exception(AthenaEngineResource.QR_IDM_EXCEL_ErrInOpeningSheet + "\n\n" + e.Message);
            }

        }

        /// <summary>
        /// Compares ResultDestination with each worksheet name, by 1-based index and without regard
        /// to case. A match is kept in mobjworkSheet without being released; each sheet that does
        /// not match is released. An empty Worksheets collection returns false.
        /// </summary>
        public override bool WorkSheetExists()
        {
            bool blnExists = false;
            object oWorkSheet = null;

            object oWorkSheets = GetPropertyValue<object>(mobjWorkBook, "WorkSheets", null);

            int count = GetPropertyValue<int>(oWorkSheets, "Count", null);
            object[] oProperty = new object[1];
            for (int i = 1; i <= count; i++)
            {
                oProperty[0] = i;
                oWorkSheet = GetPropertyValue<object>(oWorkSheets, "Item", oProperty);
                string strSheetName = GetPropertyValue<string>(oWorkSheet, "Name", null);
                if (strSheetName.ToUpper() == ResultDestination.ToUpper())
                {
                    mobjworkSheet = oWorkSheet;
                    blnExists = true;
                    break;
                }
                else
                {
                    ReleaseComObject(ref oWorkSheet);
                }
            }
            ReleaseComObject(ref oWorkSheets);

            return blnExists;
        }

        /// <summary>
        /// The add-in editions never close Excel here. Other editions quit Excel only when this
        /// object created it (mblnAppAlreadyOpen false). The references are released in every
        /// edition.
        /// </summary>
        public override void CleanUp()
        {
            if ((AppEdition != AppEdition.querySHUTTLERunAddIn2003) && (AppEdition != AppEdition.querySHUTTLERunAddIn2007))
            {
                Close(!mblnAppAlreadyOpen);
            }
            ReleaseExcelObjects();
        }
        /// <summary>
        /// Same as CleanUp() except that the caller decides whether Excel is closed.
        /// </summary>
        public override void CleanUp(bool pblnCloseExcel)
        {
            if ((AppEdition != AppEdition.querySHUTTLERunAddIn2003) && (AppEdition != AppEdition.querySHUTTLERunAddIn2007))
            {
                Close(pblnCloseExcel);
            }
            ReleaseExcelObjects();
        }

        /// <summary>
        /// Calls Workbook.Close with the save flag and file name, then drops the sheet and workbook
        /// references, even when no workbook was open.
        /// </summary>
        public override void CloseBook(bool pblnSaveChanges, string pstrFilename)
        {
            if (mobjWorkBook != null)
            {
                object[] objValueToClose = new object[] { pblnSaveChanges, pstrFilename, Missing.Value };
                InvokeXLMethod<object>(mobjWorkBook, "Close", objValueToClose);
            }

            ReleaseComObject(ref mobjworkSheet);
            ReleaseComObject(ref mobjWorkBook);
        }

        /// <summary>
        /// With pblnCloseApplicationinEnd the workbook is closed without saving, and Excel quits
        /// only if no other workbook is left; otherwise only the sheet and workbook references are
        /// dropped. In both cases the application reference is then released and a garbage
        /// collection is forced, so that the runtime wrappers let go of Excel.
        /// </summary>
        public override void Close(bool pblnCloseApplicationinEnd)
        {
            if (mobjExcelApp != null)
            {
                if (pblnCloseApplicationinEnd)
                {
                    CloseBook(false, ResultFileName);
                    object oWorkBooks = GetPropertyValue<object>(mobjExcelApp, "Workbooks", null);
                    Int32 workBookCount = GetPropertyValue<Int32>(oWorkBooks, "count", null);

                    // No workbook is left, so Excel is quit; the later process step needs the
                    // window handle, which is read before Quit.
                    if (workBookCount == 0)
                    {
                        string strExcelVersion = GetPropertyValue<string>(mobjExcelApp, "Version", null);
                        int intHWND = 0;
                        strExcelVersion = strExcelVersion.Trim();
                        // Hwnd is read for any version string that does not start with '9';
                        // otherwise intHWND stays 0.
                        if (!strExcelVersion.StartsWith("9"))
                            intHWND = GetPropertyValue<int>(mobjExcelApp, "Hwnd", null);
                        InvokeXLMethod<object>(mobjExcelApp, "Quit", null);
                        if (intHWND > 0)
                        {
                            // After Quit, a version string starting with 12 has its process found
                            // from the window handle and killed; other versions get WmQuit posted
                            // to that window.
                            if (strExcelVersion.StartsWith("9") || strExcelVersion.StartsWith("12"))
                            {
                                // Get the process ID from the window handle and kill the Excel process manually.
                                uint pID;
                                GetWindowThreadProcessId(new IntPtr(intHWND), out pID);
                                if (pID != 0)
                                {
                                    Process excelProcess = Process.GetProcessById((int)pID);
                                    if (excelProcess != null)
                                        excelProcess.Kill();
                                }
                            }
                            else
                            {
                                const int WmQuit = 18;
                                PostMessage(intHWND, WmQuit, 0, 0);
                            }
                        }
                    }
                    else
                    {
                        // Other workbooks are still open, so Excel keeps running: it is made
                        // visible and alerts are switched back on.
                        if (mobjExcelApp != null)
                        {
                            SetPropertyValue(mobjExcelApp, "DisplayAlerts", new object[] { true });
                            DisplaySheetInExcel(true, false);
                        }
                    }

                }
                else
                {
                    ReleaseComObject(ref mobjworkSheet);
                    ReleaseComObject(ref mobjWorkBook);
                }

                // This wait, release and collection run for both branches, whenever an application
                // reference existed.
                System.Threading.Thread.Sleep(500);
                ReleaseComObject(ref mobjExcelApp);
                //Collecting the memory so that the hold by the object is released
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        /// <summary>
        /// A file that does not exist yet is created with SaveAs. An existing file is saved in
        /// place unless the last open found the workbook read-only.
        /// </summary>
        public override void SaveAsWorksheet(string tmpName)
        {
            if (File.Exists(tmpName) == false)
            {
                // This check is added since VBA does not support default save format since it throws error when
                // its .XLS then default for 2007 should be .XLSX. Default we keeping it as 56 which is excel 2003
                if (MsOfficeStructure.Instance.Version.StartsWith("12") || MsOfficeStructure.Instance.Version.StartsWith("14") || MsOfficeStructure.Instance.Version.StartsWith("15") || MsOfficeStructure.Instance.Version.StartsWith("16"))
                {
                    // For Office version strings 12 to 16 the format code follows the extension:
                    // 'Out.xlsx' passes 51, 'Out.xlsm' 52, and any other name 56.
                    if (tmpName.EndsWith(".XLSX", StringComparison.OrdinalIgnoreCase))
                    {
                        InvokeXLMethod<object>(mobjWorkBook, "SaveAs", new object[] { tmpName, 51 });
                    }
                    else if (tmpName.EndsWith(".XLSM", StringComparison.OrdinalIgnoreCase))
                    {
                        InvokeXLMethod<object>(mobjWorkBook, "SaveAs", new object[] { tmpName, 52 });
                    }
                    else
                    {
                        InvokeXLMethod<object>(mobjWorkBook, "SaveAs", new object[] { tmpName, 56 });
                    }
                }
                else
                {
                    // For excel below 2007 version only XLS format is support hence using defaults.
                    InvokeXLMethod<object>(mobjWorkBook, "SaveAs", new object[] { tmpName });
                }
            }
            else if (_readOnly == false)
                InvokeXLMethod<object>(mobjWorkBook, "Save", null);
        }

        /// <summary>
        /// Opens pstrFileName at the sheet pstrSheetName in a visible Excel window for the user,
        /// and minimizes the window on request. The finally block only releases this object's
        /// references and never closes the workbook, so the window stays open after the call.
        /// </summary>
        public override void LaunchApplication(string pstrFileName, string pstrSheetName, bool blnMinimize)
        {
            try
            {
                ResultFileName = pstrFileName;
                ResultDestination = pstrSheetName;
                // In this mode the retry helpers throw on the retryable outer error code instead
                // of waiting. The mode is reset to None only when the launch fails.
                mOpeningXLFrom = OpeningXLFrom.LaunchApplication;
                Open();
                OpenExcelFile();
                OpenWorkSheet();
                SetPropertyValue(mobjExcelApp, "Visible", new object[] { true });
                InvokeXLMethod<object>(mobjworkSheet, "Activate", null);
                if (blnMinimize)
                {
                    SetPropertyValue(mobjExcelApp, "WindowState", new object[] { XLMinimizedWindow });
                }
            }
            catch (Exception e)
            {
                log.Error("Error in launching the excel file", e);
                mOpeningXLFrom = OpeningXLFrom.None;
                throw e;
            }
            finally
            {
                ReleaseExcelObjects();
            }
        }

        /// <summary>
        /// Opens the result file, sets the font ColorIndex to 3 on each listed row from column A to
        /// column pintNumberOfColumns, and saves. When the sheet is missing it returns without
        /// saving, and the finally CleanUp still runs.
        /// </summary>
        public override void ColorSpecificRows(ArrayList pintIndexToBeColoured, int pintNumberOfColumns)
        {
            try
            {
                Open();
                OpenExcelFile();
                // WorkSheetExists already stores the found sheet; OpenWorkSheet then activates it
                // and checks the workbook for read-only.
                if (WorkSheetExists())
                    OpenWorkSheet();
                else
                    return;

                object[] objRowParameters = new object[2];
                foreach (object rowIndex in pintIndexToBeColoured)
                {
                    int intIndex = (int)rowIndex;
                    // The list must hold boxed int values, since a value of any other type fails
                    // the cast. Row 7 becomes the range from A7 to the column
                    // GetColumnName(pintNumberOfColumns) on row 7.
                    objRowParameters[0] = "A" + intIndex.ToString() + ":" + GetColumnName(pintNumberOfColumns) + intIndex.ToString();
                    objRowParameters[1] = Missing.Value;

                    //Get the row range to be colored - 'Red'
                    object oRowRange = GetPropertyValue<object>(mobjworkSheet, "Range", objRowParameters);
                    object oRowFont = GetPropertyValue<object>(oRowRange, "Font", null);

                    //Set the font Color property to red
                    SetPropertyValue(oRowFont, "ColorIndex", new object[] { 3 });
                }
                SaveAsWorksheet(ResultFileName);
            }
            catch (Exception e)
            {
                log.Error("Error in coloring rows of the excel file", e);
                throw e;
            }
            finally
            {
                CleanUp();
            }
        }

        /// <summary>
        /// Writes a DataTable to the ResultDestination sheet, adding the sheet if needed: one
        /// header row at row 1, then each column's values as ToString() text from row 2 down, then
        /// an autofit over the used columns and a save. CleanUp in finally closes Excel if this
        /// object started it.
        /// </summary>
        public override void ExportDataTableToExcel(DataTable pdtExport, string[] pastrCustomHeaders, bool plnUseCustomHeaders, bool pblnUseColoredHeaders)
        {
            try
            {
                Open();
                OpenExcelFile();
                if (WorkSheetExists())
                    OpenWorkSheet();
                else
                {
                    object oWorkSheets = GetPropertyValue<object>(mobjWorkBook, "Sheets", null);
                    mobjworkSheet = AddWorkSheet(oWorkSheets, ResultDestination);
                }
                int intColCount = pdtExport.Columns.Count;
                int intRowCount = pdtExport.Rows.Count;

                string[] astrHeaders = new string[intColCount];

                // Custom headers are taken by position; columns beyond the end of the supplied
                // array get empty headers. Without custom headers the column captions are used.
                if (plnUseCustomHeaders)
                {
                    for (int i = 0; i < intColCount; i++)
                    {
                        if (pastrCustomHeaders.Length >= i + 1)
                        {
                            astrHeaders[i] = pastrCustomHeaders[i];
                        }
                        else
                        {
                            astrHeaders[i] = string.Empty;
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < intColCount; i++)
                        astrHeaders[i] = pdtExport.Columns[i].Caption;
                }

                //Export Each Column as individual row
                ExportDataArray(astrHeaders, 1, "A", ExportToExcelDataStructure.Row, pblnUseColoredHeaders, false, true);

                int intColumnCount = pdtExport.Columns.Count;
                int intRowsCount = pdtExport.Rows.Count;
                // Values are gathered column by column, one string array per table column, so that
                // each column can be written as a single vertical block by ExportDataArray.
                ArrayList alExportData = new ArrayList();

                for (int i = 1; i <= intColumnCount; i++)
                {
                    string[] astrRowData = new string[intRowsCount];
                    alExportData.Add(astrRowData);
                }

                int intExportRowCount = 0;
                foreach (DataRow dr in pdtExport.Rows)
                {
                    for (int i = 0; i < intColumnCount; i++)
                    {
                        ((string[])alExportData[i])[intExportRowCount] = dr[i].ToString();
                    }
                    intExportRowCount++;
                }

                //Write each column data to excle workbook
                for (int i = 0; i < intColumnCount; i++)
                {
                    // Excel columns are 1-based, so table column 0 is written under
                    // GetColumnName(1) from row 2.
                    int intExcelColumnIndex = i + 1;
                    ExportDataArray((string[])alExportData[i], 2, GetColumnName(intExcelColumnIndex), ExportToExcelDataStructure.Column, false, false, false);
                }

                // An empty table still gets its header row autofitted, because the row count used
                // for the range is raised to 1.
                if (intRowCount == 0)
                {
                    intRowCount = 1;
                }
                object[] objRangeParameters = new object[] { "A1:" + GetColumnName(intColCount).ToString() + intRowCount.ToString(), Missing.Value };
                object oRange = GetPropertyValue<object>(mobjworkSheet, "Range", objRangeParameters);

                AutoFitExcelColumnsByRange(oRange);

                SaveAsWorksheet(ResultFileName);
            }
            catch (Exception e)
            {
                log.Error("Error in exporting log to excel file", e);
                throw e;
            }
            finally
            {
                CleanUp();
            }
        }

        /// <summary>
        /// Returns true as soon as a mapped column holds data in the rows the write would cover, so
        /// the caller can warn before overwriting. StartRow 0 is rejected before Excel is touched.
        /// </summary>
        public override bool DataExistenceWarning(DataTable pdtMapperData, long plngNumberOfRows)
        {
            if (StartRow == 0)
            {
                throw new ResultWriterException(AthenaEngineResource.QR_IDM_Invalid_SrwRec);
            }

            // These opens run before the try, so a failure in them skips the finally CleanUp and
            // relies on each method's own cleanup.
            Open();
            OpenExcelFile();
            OpenWorkSheet();

            // The row limit comes from MsOfficeStructure, except for .xls files, which use the
            // older format's limit.
            long lngRowCount = MsOfficeStructure.Instance.RowCount;
            if (string.Compare(Path.GetExtension(ResultFileName), ".XLS", true) == 0)
                lngRowCount = Xl2003RowCount;

            try
            {
                foreach (DataRow dr in pdtMapperData.Rows)
                {
                    string strMappedColumn = dr[MapperDataFields.MappedColumn.ToString()].ToString();
                    if (!string.IsNullOrEmpty(strMappedColumn))
                    {
                        // A row count of 0 means everything to the end of the sheet: with a limit
                        // of 100 and StartRow 5, rows 5 to 100 (96 rows) are checked. Once set,
                        // this value also applies to the later columns.
                        if (plngNumberOfRows == 0)
                        {
                            plngNumberOfRows = (lngRowCount - StartRow + 1);
                        }
                        //Generally data are placed from  StartRow onwards
                        string strRangeToBeChecked = strMappedColumn + StartRow.ToString() + ":" + strMappedColumn + (plngNumberOfRows + StartRow - 1).ToString();
                        // The first non-empty range ends the search; the finally block still runs
                        // CleanUp.
                        if (!CheckRangeEmpty(strRangeToBeChecked))
                        {
                            //Incase of data presenet in a mapped column then only mssg displayed - break from the loop
                            return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("Error in checking presence of data in the excel file", e);
                throw new Exception(e.Message);
            }
            finally
            {
                CleanUp(!mblnAppAlreadyOpen);
            }
            return false;
        }

        /// <summary>
        /// Returns the trimmed, non-empty display texts of one column of a sheet between two rows,
        /// in row order and with repeated values kept.
        /// </summary>
        public override ArrayList GetCriteriaValues(string pstrFilename, string pstrSheetName, string pstrColumnName, int pintStartRow, int pintEndRow)
        {
            ArrayList arlUniqueStringsList = new ArrayList();
            bool blnIsQuery = false;
            string strMsg = string.Empty;
            try
            {
                // The flag is captured here and written back in finally, whatever the calls in
                // between do to it.
                blnIsQuery = AthenaQuery.QueryDataCanged;
                string strError = string.Empty;
                // The column name is turned into a 1-based column number for Cells.
                int intcolNumber = GetColumnNumber(pstrColumnName);
                ResultFileName = pstrFilename;
                ResultDestination = pstrSheetName;

                // Row limits depend on the extension; each bad item adds its label and a '/' to
                // strMsg, and other extensions skip these checks.
                if (Path.GetExtension(pstrFilename).ToLower() == ".xls")
                {
                    if (pintStartRow < 1 || pintStartRow > Xl2003RowCount)
                    {
                        strMsg = strMsg + AthenaEngineResource.IDM_StartRow + "/";
                    }
                    if (pintEndRow > Xl2003RowCount || pintEndRow < 0)
                    {
                        strMsg = strMsg + AthenaEngineResource.IDM_EndRow + "/";
                    }
                }
                else if ((Path.GetExtension(pstrFilename).ToLower() == ".xlsx") || (Path.GetExtension(pstrFilename).ToLower() == ".xlsm"))
                {
                    if (pintStartRow < 1 || pintStartRow > Xl2007RowCount)
                    {
                        strMsg = strMsg + AthenaEngineResource.IDM_StartRow + "/";
                    }
                    if (pintEndRow > Xl2007RowCount || pintEndRow < 0)
                    {
                        strMsg = strMsg + AthenaEngineResource.IDM_EndRow + "/";
                    }
                }

                // Extension, blank sheet name, sheet name validity and column are checked in turn,
                // and the first failure stops the chain. Excel is opened only when all of them
                // pass.
                if (!CheckExtension())
                {
                    strError = strError + string.Format(AthenaEngineResource.QR_IDM_InputFileExtnNotValid, ResultFileName) + "\n";
                }
                else if (ResultDestination.Length == 0)
                {
                    strError = strError + AthenaEngineResource.QR_IDM_EXCEL_SheetBlank + "\n";
                }
                else if (!ValidateSheetName())
                {
                    strMsg = AthenaEngineResource.IDM_Sheet + "/";
                }
                else if (!ValidateExcelColumn(intcolNumber, 0))
                {
                    strMsg = strMsg + AthenaEngineResource.IDM_Column + "/";
                }
                else
                {
                    ReleaseExcelObjects();
                    Open();
                    OpenExcelFile();

                    if (File.Exists(ResultFileName))
                    {
                        if (!WorkSheetExists())
                        {
                            strError = strError + String.Format(AthenaEngineResource.QR_IDM_EXCEL_SheetNotFoundInFile, ResultDestination, ResultFileName);
                        }
                    }
                    else
                    {
                        strError = strError + String.Format(AthenaEngineResource.QR_IDM_ResultFileNameNotExist, ResultFileName);
                    }
                }

                // The trailing '/' is cut off before the labels are placed into the
                // IDM_WrongExcelSpecification text, which goes ahead of any other error.
                if (!string.IsNullOrEmpty(strMsg))
                {
                    strMsg = strMsg.Substring(0, strMsg.Length - 1);
                    strMsg = string.Format(AthenaEngineResource.IDM_WrongExcelSpecification, strMsg, ResultFileName);
                    strError = strMsg + "\n" + strError;
                }

                if (!string.IsNullOrEmpty(strError))
                    throw new Exception(strError);

                mblnAddWorksheet = false;
                // The sheet was found above, so this call activates it and rejects a read-only
                // workbook.
                OpenWorkSheet();
                aobjParameters = new object[2];

                bool blnTempEndRowFlag = false;
                int intEmptyCellCounter = 0;

                // End row 0 means the range is open: scan up to the format's last row, but stop
                // after 5 empty cells in a row. With an explicit end row, empty cells never stop
                // the scan.
                if (pintEndRow == 0 && Path.GetExtension(pstrFilename).ToLower() == ".xls")
                {
                    pintEndRow = Xl2003RowCount;
                    blnTempEndRowFlag = true;
                }
                else if (pintEndRow == 0)
                {
                    if ((Path.GetExtension(pstrFilename).ToLower() == ".xlsx") || (Path.GetExtension(pstrFilename).ToLower() == ".xlsm"))
                    {
                        pintEndRow = Xl2007RowCount;
                        blnTempEndRowFlag = true;
                    }
                }

                //from start row to end row (fetching criteria field values) 
                for (int intRowCounter = pintStartRow; intRowCounter <= pintEndRow; intRowCounter++)
                {
                    // Text is the cell as Excel displays it, so numbers and dates come back in
                    // their displayed format.
                    object objRange = GetPropertyValue<object>(mobjworkSheet, "Cells", new object[] { intRowCounter, intcolNumber });
                    string strText = GetPropertyValue<string>(objRange, "Text", null);

                    if (!string.IsNullOrEmpty(strText) && strText.Trim().Length > 0)
                    {
                        arlUniqueStringsList.Add(strText.Trim());
                        intEmptyCellCounter = 0;
                    }
                    else
                    {
                        if (blnTempEndRowFlag)
                            intEmptyCellCounter++;
                    }
                    // With values on rows 2 and 3 and none below, rows 4 to 8 are empty, and the
                    // scan stops at row 8.
                    if (intEmptyCellCounter == 5)
                    {
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("Error in reading the input values from the excel file", e);
                throw e;
            }
            finally
            {
                AthenaQuery.QueryDataCanged = blnIsQuery;
                CleanUp(!mblnAppAlreadyOpen);
            }
            return arlUniqueStringsList;
        }

        /// <summary>
        /// Releases the sheet, workbook and application references in that order without closing
        /// anything, then forces a collection. Each field is nulled by ReleaseComObject, so a
        /// second call finds nothing to release and only collects.
        /// </summary>
        public void ReleaseExcelObjects()
        {
            if (mobjworkSheet != null)
                ReleaseComObject(ref mobjworkSheet);

            if (mobjWorkBook != null)
                ReleaseComObject(ref mobjWorkBook);

            if (mobjExcelApp != null)
                ReleaseComObject(ref mobjExcelApp);

            //Collecting the memory so that the hold by the object is released
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// Reads stored query script text from the fixed sheet name assigned to ResultDestination
        /// and returns it, or an empty string when nothing is found. CleanUp in finally closes
        /// Excel if this object started it.
        /// </summary>
        public string ReadEmbeddedFile(string pstrFileName, string pstrQueryName, int pintLinkedLevel)
        {
            ResultDestination = "_" + "EmbeddedQuerySHUTTLEfiles";
            ResultFileName = pstrFileName;
            try
            {
                ReleaseExcelObjects();
                Open();
                OpenExcelFile();
                mblnAddWorksheet = false;
                OpenWorkSheet();
                aobjParameters = new object[2];
                string embeddedFile = string.Empty;
                int startRow;

                // Column 1 from row 3 to row 255 is searched for 'qsq_' plus the query name,
                // ignoring case; the text sits pintLinkedLevel rows below the match, in column 2.
                for (startRow = 3; startRow <= 255; startRow++)
                {
                    object objRange = GetPropertyValue<object>(mobjworkSheet, "Cells", new object[] { startRow, 1 });

                    string strText = GetPropertyValue<string>(objRange, "Value2", null);

                    if (!string.IsNullOrEmpty(strText) && strText.Trim().Length > 0
                        && strText.Equals("qsq_" + pstrQueryName.ToLower(), StringComparison.InvariantCultureIgnoreCase))
                    {
                        // The cell read here holds either the script text itself or a marker
                        // beginning with QRYRANGE that points to the cells holding it.
                        object objRange1 = GetPropertyValue<object>(mobjworkSheet, "Cells", new object[] { startRow + pintLinkedLevel, 2 });
                        embeddedFile = GetPropertyValue<string>(objRange1, "value2", null);
                        break;
                    }
                }

                if (!string.IsNullOrEmpty(embeddedFile) && embeddedFile.StartsWith("QRYRANGE"))
                {
                    // A marker split on '_' must give exactly four parts: the second names the
                    // first column and the fourth the number of cells. Any other shape returns an
                    // empty string.
                    string[] strtemp = embeddedFile.Split(new char[] { '_' });
                    embeddedFile = string.Empty;
                    if (strtemp.Length == 4)
                    {
                        //If Query is present in 5 columnns then total file would have been split into 5 parts, retrieving the query parts and joining it
                        //Note for each header formatted column will store only 255 Lengthof data
                        for (int i = 0, L = Convert.ToInt32(strtemp[3]); i < L; i++)
                        {
                            // The parts are read from adjacent cells on the same row and joined in
                            // order; a marker naming column C with a count of 3 reads the cell at
                            // C and the two to its right.
                            object objRange1 = GetPropertyValue<object>(mobjworkSheet, "Cells",
                                new object[] { startRow + pintLinkedLevel, i + GetColumnNumber(strtemp[1]) });
                            embeddedFile = embeddedFile + GetPropertyValue<string>(objRange1, "value2", null);
                        }
                    }
                }
                return embeddedFile;
            }
            catch (Exception e)
            {
                log.Error("Error in reading the embedded script from the excel file", e);
                throw e;
            }
            finally
            {
                CleanUp(!mblnAppAlreadyOpen);
            }
        }
        #endregion

        #region<Protected>
        /// <summary>
        /// Empties each mapped column from StartRow to the last row of the file format. A range
        /// with merged cells is refused before anything is cleared, so columns earlier in the loop
        /// may already be empty when the error is raised.
        /// </summary>
        protected override void ClearResultDestination(DataTable pdtMapperData)
        {
            try
            {
                int intLastAvailableRow = 0;
                // Only .xlsx and .xlsm use the larger row limit; every other extension gets the
                // .xls limit.
                if ((Path.GetExtension(ResultFileName).ToLower() == ".xlsx") || (Path.GetExtension(ResultFileName).ToLower() == ".xlsm"))
                {
                    intLastAvailableRow = Xl2007RowCount;
                }
                else
                {
                    intLastAvailableRow = Xl2003RowCount;
                }

                foreach (DataRow dr in pdtMapperData.Rows)
                {
                    string strMappedColumn = dr[MapperDataFields.MappedColumn.ToString()].ToString();
                    if (!string.IsNullOrEmpty(strMappedColumn))
                    {
                        aobjParameters = new object[2];
                        aobjParameters[0] = strMappedColumn + StartRow + ":" + strMappedColumn + intLastAvailableRow.ToString();
                        aobjParameters[1] = Missing.Value;
                        // The range runs from StartRow to the last row; with column B and StartRow
                        // 5 it is B5 down to the format's final row.
                        object oRangeObject = GetPropertyValue<object>(mobjworkSheet, "Range", aobjParameters);
                        object oMergeObject = GetPropertyValue<object>(oRangeObject, "MergeCells", null);
                        string strIsMergeRange = oMergeObject.ToString();
                        // object having Empty return value while executing .ToString(). If readonly then value will be empty or blank
                        if (string.IsNullOrEmpty(strIsMergeRange) || (strIsMergeRange.ToUpperInvariant().Equals("TRUE")))
                        {
                            throw new ResultWriterException(AthenaEngineResource.QR_IDM_Err_MergedCellsInRange);
                        }

                        InvokeXLMethod<object>(oRangeObject, "ClearContents", null);
                    }
                }
            }
            catch (ResultWriterException e)
            {
                // A ResultWriterException keeps its message; any other failure becomes the generic
                // clearing-error text.
                log.Error("Error in clearing contents of the excel sheet", e);
                throw new ResultWriterException(e.Message);
            }
            catch (Exception e)
            {
                log.Error("Error in clearing contents of the excel sheet", e);
                throw new ResultWriterException(AthenaEngineResource.QR_IDM_Err_ClearingSheet);
            }
        }

        /// <summary>
        /// Shows or hides Excel through Application.Visible. Showing does nothing when Excel is
        /// already visible, so blnMinimize only applies when this call makes the window visible.
        /// </summary>
        protected override void DisplaySheetInExcel(bool blnDisplay, bool blnMinimize)
        {
            object oExcelApp = GetPropertyValue<object>(mobjExcelApp, "Application", null);
            bool bblnExcelIsVisible = GetPropertyValue<bool>(oExcelApp, "Visible", null);
            object[] obWorkSheet = new object[1];

            if (blnDisplay)
            {
                // Hiding always sets Visible to false, whatever its current state.
                if (!bblnExcelIsVisible)
                {
                    obWorkSheet[0] = true;
                    SetPropertyValue(oExcelApp, "Visible", obWorkSheet);

                    if (blnMinimize)
                    {
                        SetPropertyValue(oExcelApp, "WindowState", new object[] { XLMinimizedWindow });
                    }
                }
            }
            else
            {
                obWorkSheet[0] = false;
                SetPropertyValue(oExcelApp, "Visible", obWorkSheet);
            }

            ReleaseComObject(ref oExcelApp);
        }

        /// <summary>
        /// Writes one styled header cell per mapped row at row pintXLRowIndex, holding the field's
        /// expression or name plus its description on a second line.
        /// </summary>
        protected override void WriteMapperHeader(QueryResultDetail pobjQueryResultDetail, DataRow[] padrwMappedRows, int pintXLRowIndex, bool pToWriteFieldExpression)
        {
            bool isEmbedded = false;
            Dictionary<string, string> customheadernames = new Dictionary<string, string>();
            // For IsWithFM results, each field whose caption differs from its name is collected; a
            // repeated field name makes Add throw out of this method, because this runs before the
            // try.
            if (pobjQueryResultDetail.IsWithFM)
            {
                for (int i = 0; i < pobjQueryResultDetail.AstrFieldList.Length; i++)
                {
                    if (pobjQueryResultDetail.AstrFieldList[i] != pobjQueryResultDetail.AstrFieldsCaptionsArray[i])
                    {
                        customheadernames.Add(pobjQueryResultDetail.AstrFieldList[i], pobjQueryResultDetail.AstrFieldsCaptionsArray[i]);
                        isEmbedded = true;
                    }
                }
            }
            // A row below 1 writes nothing; WriteReport passes startRow - 1, which is 0 when
            // StartRow is 1.
            if (pintXLRowIndex < 1)
                return;
            int intXLRowIndex = pintXLRowIndex;
            object[] objParamters = new object[2];
            object objRangeToFormat = null;
            object objRangeFont = null;
            object objRangeInterior = null;

            string strColumnCaption = string.Empty;
            try
            {
                foreach (DataRow dr in padrwMappedRows)
                {
                    strColumnCaption = string.Empty;

                    if (dr[MapperDataFields.MappedColumn.ToString()] != null && dr[MapperDataFields.MappedColumn.ToString()].ToString().Length > 0)
                    {
                        string strColumn = dr[MapperDataFields.MappedColumn.ToString()].ToString();
                        string strFieldDescription = dr[MapperDataFields.FieldDesc.ToString()].ToString();
                        string strFieldName = dr[MapperDataFields.FieldName.ToString()].ToString();
                        string strExpression = dr[MapperDataFields.Expression.ToString()].ToString();

                        // A collected key matches when it equals its own text before the first
                        // '.', plus '.', plus this row's FieldName. The caption then replaces both
                        // the name and the expression. A key without '.' makes Substring throw,
                        // which the catch below logs, and no further headers are written.
                        if (isEmbedded)
                        {
                            foreach (KeyValuePair<string, string> kvp in customheadernames)
                            {
                                string verifyfield = kvp.Key.ToString().Substring(0, kvp.Key.IndexOf("."));

                                if (kvp.Key.ToString() == verifyfield + "." + dr[MapperDataFields.FieldName.ToString()].ToString())
                                {
                                    strFieldName = kvp.Value.ToString();
                                    strExpression = kvp.Value.ToString();

                                }
                            }
                        }
                        objParamters[0] = strColumn + intXLRowIndex;
                        objParamters[1] = Missing.Value;

                        // WriteExpression selects which text appears in the header: the mapper's
                        // expression or the field name.
                        if (pToWriteFieldExpression)
                            strColumnCaption = strExpression;
                        else
                            strColumnCaption = strFieldName;

                        // A description adds a second line to the header: field name 'MATNR' with
                        // description 'Material' gives 'MATNR\nMaterial'.
                        if (!string.IsNullOrEmpty(strFieldDescription))
                            strColumnCaption = strColumnCaption + "\n" + strFieldDescription;

                        objRangeToFormat = GetPropertyValue<object>(mobjworkSheet, "Range", objParamters);
                        objRangeFont = GetPropertyValue<object>(objRangeToFormat, "Font", null);
                        objRangeInterior = GetPropertyValue<object>(objRangeToFormat, "Interior", null);

                        // The header styling is the same one WriteExcelExpHeaders uses, so
                        // expression headers match the data headers.
                        SetPropertyValue(objRangeInterior, "ColorIndex", new object[] { 37 });
                        SetPropertyValue(objRangeFont, "Bold", new object[] { true });
                        SetPropertyValue(objRangeFont, "Size", new object[] { FontSize });
                        SetPropertyValue(objRangeFont, "Name", new object[] { "Tahoma" });
                        SetPropertyValue(objRangeFont, "ColorIndex", new object[] { 0 });
                        SetPropertyValue(objRangeToFormat, "VerticalAlignment", new object[] { (short)XlVAlign.xlVAlignTop });
                        SetPropertyValue(objRangeToFormat, "HorizontalAlignment", new object[] { (short)XlHAlign.xlHAlignCenter });
                        SetPropertyValue(objRangeToFormat, "WrapText", new object[] { true });
                        if (strColumnCaption.Length > 0)
                        {
                            // Setting Cells on the one-cell range writes the caption into it; an
                            // empty caption leaves any old text in place.
                            SetPropertyValue(objRangeToFormat, "Cells", new object[] { strColumnCaption });
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Header errors are logged and not rethrown, so WriteReport goes on to write the
                // data.
                log.Error("Error in writing header information to the excel file", e);
            }
            finally
            {
                ReleaseComObject(ref objRangeFont);
                ReleaseComObject(ref objRangeInterior);
                ReleaseComObject(ref objRangeToFormat);
            }
        }

        /// <summary>
        /// True when WorksheetFunction.CountBlank over the range equals the range's cell count. For
        /// C5:C104 the Count is 100, so 100 blanks means the range is empty. Failures surface as a
        /// ResultWriterException.
        /// </summary>
        protected override bool CheckRangeEmpty(string pstrRange)
        {
            object[] objParamters = new object[2];
            object objEmptyRange = null;
            object objWorkSheetFunctions = null;

            try
            {
                objParamters[0] = pstrRange;
                objParamters[1] = Missing.Value;
                objEmptyRange = GetPropertyValue<object>(mobjworkSheet, "Range", objParamters);
                objWorkSheetFunctions = GetPropertyValue<object>(mobjExcelApp, "WorksheetFunction", null);

                // Count is read as an int and then compared as a long with the CountBlank result.
                long lngCountEmpty = GetPropertyValue<int>(objEmptyRange, "Count", null);

                // Counting the blank cells specified by countEmpty parameter
                object objCountBlank = InvokeXLMethod<object>(objWorkSheetFunctions, "CountBlank", new object[] { objEmptyRange });

                // Comparing the number of blank cells with the total number of cells in range
                if (lngCountEmpty == Convert.ToInt64(objCountBlank))
                {
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                log.Error(String.Format("Error in checking whether the specified range '{0}' is empty in excel", pstrRange), e);
                throw new ResultWriterException(AthenaEngineResource.QR_IDM_Err_CheckDataOnSheet);
            }
            finally
            {
                ReleaseComObject(ref objEmptyRange);
                ReleaseComObject(ref objWorkSheetFunctions);
            }
        }
        /// <summary>
        /// Writes a string array into the sheet in one Formula assignment, either as a single row
        /// (1 by n) or as a single column (n by 1), after applying the font and the optional header
        /// styling, wrapping and autofit. A null array writes nothing.
        /// </summary>
        protected override void ExportDataArray(string[] pastrData, int pintRowNumber, string pstrExcelColumnName, ExportToExcelDataStructure pExportToExcelDataStructure, bool pblnUseHeaderColors, bool pblnWrapText, bool pblnAutoFitColumns)
        {
            int intLengthOfData;
            string[,] t2DArray = null;
            object objWriteRange = null;
            object[] objRangeParameters = new object[2];
            if (pastrData != null)
            {
                intLengthOfData = pastrData.Length;
                if (pExportToExcelDataStructure == ExportToExcelDataStructure.Row)
                {
                    t2DArray = new string[1, intLengthOfData];
                }
                else if (pExportToExcelDataStructure == ExportToExcelDataStructure.Column)
                {
                    t2DArray = new string[intLengthOfData, 1];
                }
            }
            else
            {
                return;
            }

            for (int i = 0; i < pastrData.Length; i++)
            {
                if (pExportToExcelDataStructure == ExportToExcelDataStructure.Row)
                {
                    t2DArray[0, i] = pastrData[i];
                }
                else if (pExportToExcelDataStructure == ExportToExcelDataStructure.Column)
                {
                    t2DArray[i, 0] = pastrData[i];
                }
            }

            try
            {
                string strRange = string.Empty;
                if (pExportToExcelDataStructure == ExportToExcelDataStructure.Row)
                {
                    // For a row, the end column is GetColumnName(length), which lines up with the
                    // data when the row starts in column A, as in ExportDataTableToExcel.
                    strRange = pstrExcelColumnName + pintRowNumber.ToString() + ":" + GetColumnName(intLengthOfData) + pintRowNumber.ToString();
                }
                else if (pExportToExcelDataStructure == ExportToExcelDataStructure.Column)
                {
                    // For a column, the data runs down from the given cell: three values at C2
                    // fill C2:C4.
                    strRange = pstrExcelColumnName + pintRowNumber.ToString() + ":" + pstrExcelColumnName + (intLengthOfData + pintRowNumber - 1).ToString();
                }
                objRangeParameters[0] = strRange;
                objRangeParameters[1] = Missing.Value;

                //Storing the reference to range in order to write the data
                objWriteRange = GetPropertyValue<object>(mobjworkSheet, "Range", objRangeParameters);
                //Get the range to be formatted
                object oFormatRange = GetPropertyValue<object>(objWriteRange, "Font", null);
                //Get the interior of the range to be formatted so that color could be applied to the same
                object oFormatInterior = GetPropertyValue<object>(objWriteRange, "Interior", null);

                // Header colours and alignment apply only to row-shaped data; the font size, font
                // name and wrapping apply to both shapes.
                if (pExportToExcelDataStructure == ExportToExcelDataStructure.Row)
                {
                    //Set the color of the range to be excel style header
                    if (pblnUseHeaderColors)
                    {
                        SetPropertyValue(oFormatInterior, "ColorIndex", new object[] { 37 });
                        //set the text style to bold for the formatted range
                        SetPropertyValue(oFormatRange, "Bold", new object[] { true });

                        SetPropertyValue(objWriteRange, "VerticalAlignment", new object[] { (short)XlVAlign.xlVAlignTop });
                        SetPropertyValue(objWriteRange, "HorizontalAlignment", new object[] { (short)XlHAlign.xlHAlignCenter });
                    }
                }
                SetPropertyValue(oFormatRange, "Size", new object[] { FontSize });
                SetPropertyValue(oFormatRange, "Name", new object[] { "Tahoma" });
                SetPropertyValue(objWriteRange, "WrapText", new object[] { pblnWrapText });
                if (pblnAutoFitColumns)
                {
                    object oColumns = GetPropertyValue<object>(objWriteRange, "Columns", null);
                    InvokeXLMethod<object>(oColumns, "AutoFit", null);
                }
                // The 2-D string array is assigned to the range in one COM call.
                SetPropertyValue(objWriteRange, "Formula", new object[] { t2DArray });
            }
            catch (Exception e)
            {
                // The error is rethrown as a plain Exception with the message only.
                log.Error("Error in setting the font and display of excel sheets", e);
                throw new Exception(e.Message);
            }
        }
        /// <summary>
        /// Autofits the width of every column the given range spans.
        /// </summary>
        protected override void AutoFitExcelColumnsByRange(object pobjRange)
        {
            object oColumn = GetPropertyValue<object>(pobjRange, "Columns", null);
            InvokeXLMethod<object>(oColumn, "AutoFit", null);
        }

        /// <summary>
        /// Adds a sheet after the current last sheet (the After argument of Sheets.Add set, the
        /// others missing), gives it the requested name, and returns it unreleased for the caller
        /// to keep.
        /// </summary>
        protected override object AddWorkSheet(object pobjWorkSheets, string pstrSheetName)
        {
            aobjParameters = new object[1];
            aobjParameters[0] = GetPropertyValue<int>(pobjWorkSheets, "Count", null);
            object oCurSheet = GetPropertyValue<object>(pobjWorkSheets, "Item", aobjParameters);
            aobjParameters = new object[4];
            aobjParameters[0] = Missing.Value;
            aobjParameters[1] = oCurSheet;
            aobjParameters[2] = Missing.Value;
            aobjParameters[3] = Missing.Value;
            object newSheet = InvokeXLMethod<object>(pobjWorkSheets, "Add", aobjParameters);
            // A name Excel rejects makes this assignment fail, and the error propagates with the
            // new sheet already added to the workbook.
            SetPropertyValue(newSheet, "Name", new object[] { pstrSheetName });
            ReleaseComObject(ref oCurSheet);
            return (newSheet);
        }

        /// <summary>
        /// Looks for ResultFileName among the workbooks open in mobjExcelApp, matching the full
        /// path or, for a server file, the file name only, in both cases ignoring case. Any failure
        /// releases the workbook and the application and becomes a ResultWriterException.
        /// </summary>
        protected override void OpenXLWorkBook()
        {
            try
            {
                string strFileName = string.Empty;
                aobjParameters = new object[1];

                object oWorkBooks = GetPropertyValue<object>(mobjExcelApp, "Workbooks", null);

                //Make the workbook to be worked as local variable
                ReleaseComObject(ref mobjWorkBook);

                object indWorkBook = null;

                int intWorkBookCount = GetPropertyValue<int>(oWorkBooks, "count", null);

                for (int i = 1; i <= intWorkBookCount; i++)
                {
                    aobjParameters[0] = i;
                    indWorkBook = GetPropertyValue<object>(oWorkBooks, "Item", aobjParameters);
                    strFileName = GetPropertyValue<string>(indWorkBook, "FullName", null);

                    // Server files are compared by file name only, since the path Excel reports
                    // may differ from ResultFileName.
                    if (ExcelWriter.IsServerFile_ES(ResultFileName))
                    {
                        strFileName = Path.GetFileName(strFileName);
                        if (strFileName.ToUpperInvariant() == Path.GetFileName(ResultFileName.ToUpperInvariant()))
                        {
                            mobjWorkBook = indWorkBook;
                            break;
                        }
                    }
                    else if (strFileName.ToUpper() == ResultFileName.ToUpper())
                    {
                        mobjWorkBook = indWorkBook;
                        break;
                    }

                    ReleaseComObject(ref indWorkBook);
                }
                // No open workbook matched. If the application holds other workbooks, a new Excel
                // instance is created for this file and marked as owned (mblnAppAlreadyOpen
                // false). An application with no workbooks is reused.
                if (mobjWorkBook == null)
                {
                    if (intWorkBookCount > 0)
                    {
                        ReleaseComObject(ref oWorkBooks);
                        ReleaseComObject(ref mobjExcelApp);
                        CreateXLObject();
                        mblnAppAlreadyOpen = false;
                        SetPropertyValue(mobjExcelApp, "DisplayAlerts", new object[] { false });
                        oWorkBooks = GetPropertyValue<object>(mobjExcelApp, "Workbooks", null);
                    }
                    aobjParameters = new object[1];
                    aobjParameters[0] = ResultFileName;
                    // Workbooks.Open opens the file in whichever application remains after the
                    // step above.
                    mobjWorkBook = InvokeXLMethod<object>(oWorkBooks, "Open", aobjParameters);
                }
                ReleaseComObject(ref oWorkBooks);
            }
            catch (System.Security.SecurityException e)
            {
                log.Error("Error in open excel workbook", e);
                ReleaseComObject(ref mobjWorkBook);
                ReleaseComObject(ref mobjExcelApp);
                throw (new ResultWriterException(String.Format(AthenaEngineResource.QR_IDM_ErrResultFileOpening, ResultFileName) + "\n\n" + e.Message));
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                log.Error("Error in open excel workbook", e);
                ReleaseComObject(ref mobjWorkBook);
                ReleaseComObject(ref mobjExcelApp);
                throw (new ResultWriterException(String.Format(AthenaEngineResource.QR_IDM_ErrResultFileOpening, ResultFileName) + "\n\n" + e.Message));
            }
            catch (Exception e)
            {
                log.Error("Error in open excel workbook", e);
                ReleaseComObject(ref mobjWorkBook);
                ReleaseComObject(ref mobjExcelApp);
                throw (new ResultWriterException(String.Format(AthenaEngineResource.QR_IDM_ErrResultFileOpening, ResultFileName) + "\n\n" + e.Message));
            }
        }

        /// <summary>
        /// Creates a new Excel instance from the Excel.Application ProgID; a ProgID that is not
        /// registered raises a ResultWriterException.
        /// </summary>
        protected override void CreateXLObject()
        {
            Type objXLAppType = Type.GetTypeFromProgID("Excel.Application");
            //Make sure that Excel.Application is registered properly
            if (objXLAppType != null)
            {
                //Create a new excel object
                mobjExcelApp = Activator.CreateInstance(objXLAppType);
            }
            else
            {
                throw new ResultWriterException(AthenaEngineResource.QR_IDM_EXCEL_ErrInExcelInstance);
            }
        }

        protected override bool CheckXLEdit(string pstrCellAddress)
        {
            aobjParameters = new object[2];
            aobjParameters[0] = pstrCellAddress;
            aobjParameters[1] = Missing.Value;

            object oRangeToBeChecked = GetPropertyValue<object>(mobjworkSheet, "Range", aobjParameters);
            ReleaseComObject(ref oRangeToBeChecked);
            return false;
        }

        /// <summary>
        /// First step of each Excel operation here: drop any held application reference, then
        /// attach to an Excel instance that already has ResultFileName open, or create a new one.
        /// Only the application reference is released here; the workbook and sheet fields are left
        /// as they were.
        /// </summary>
        protected override void Open()
        {
            ReleaseComObject(ref mobjExcelApp);
            // Stays true only when the running object table supplied the application; CleanUp()
            // then leaves that Excel running.
            mblnAppAlreadyOpen = true;

            //Reading the excel application object from the workbook
            ReadXLobjectFromROT();

            try
            {
                //Logic to check whether the application already exists
                //if object do not exist then it will be created
                if (mobjExcelApp == null)
                {
                    CreateXLObject();
                    mblnAppAlreadyOpen = false;
                }

                //Setting the preferrence in the excel application to send alert messages to the user
                //if the same is not set then for any update it waits for user ok which may affect the program execution
                SetPropertyValue(mobjExcelApp, "DisplayAlerts", new object[] { false });
            }

            catch (COMException e)
            {
                // Failures run CleanUp, drop the application, and come back as a plain Exception
                // with the message.
                log.Error("Error occurred in opening excel file", e);
                CleanUp();
                ReleaseComObject(ref mobjExcelApp);
                throw new Exception(e.Message);
            }
            catch (Exception e)
            {
                log.Error("Error occurred in opening excel file", e);
                CleanUp();
                ReleaseComObject(ref mobjExcelApp);
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// Needs mobjExcelApp from Open. An existing local file or a server file is opened through
        /// OpenXLWorkBook and refused if Excel opened it read-only; a missing local file gets a new
        /// blank workbook, which SaveAsWorksheet later saves under ResultFileName.
        /// </summary>
        protected override void OpenExcelFile()
        {
            try
            {
                //If the File open in workbook and not exist then throws error
                if (File.Exists(ResultFileName) || ExcelWriter.IsServerFile_ES(ResultFileName))
                {
                    //Opening the workbook and assigning it to local workbook
                    OpenXLWorkBook();

                    // The read-only flag is kept in _readOnly, which SaveAsWorksheet also checks
                    // before saving an existing file.
                    _readOnly = GetPropertyValue<bool>(mobjWorkBook, "ReadOnly", null);
                    if (_readOnly)
                    {
                        //If that file is already opened in Read-Only mode, then set the flag and don't write
                        CleanUp();
                        ReleaseComObject(ref mobjWorkBook);
                        ReleaseComObject(ref mobjExcelApp);
                        throw new ResultWriterException(AthenaEngineResource.QR_IDM_ResultFile_ReadOnly);
                    }
                }
                else
                {
                    object oWorkBooks = GetPropertyValue<object>(mobjExcelApp, "Workbooks", null);
                    mobjWorkBook = InvokeXLMethod<object>(oWorkBooks, "Add", null);
                    ReleaseComObject(ref oWorkBooks);
                }
            }
            catch (ResultWriterException e)
            {
                // Each failure runs CleanUp and drops the workbook and application references; a
                // ResultWriterException is rethrown as it is, and other errors are wrapped with
                // the file name.
                log.Error("Error in opening Result file in OpenExcelFile", e);
                CleanUp();
                ReleaseComObject(ref mobjWorkBook);
                ReleaseComObject(ref mobjExcelApp);
                throw;
            }
            catch (COMException e)
            {
                log.Error("Error while opening the excel file", e);
                CleanUp();
                ReleaseComObject(ref mobjWorkBook);
                ReleaseComObject(ref mobjExcelApp);
                throw (new ResultWriterException(String.Format(AthenaEngineResource.QR_IDM_ErrResultFileOpening, ResultFileName) + "\n\n" + e.Message));
            }
            catch (Exception e)
            {
                log.Error("Error while opening the excel file", e);
                CleanUp();
                ReleaseComObject(ref mobjWorkBook);
                ReleaseComObject(ref mobjExcelApp);
                throw (new ResultWriterException(String.Format(AthenaEngineResource.QR_IDM_ErrResultFileOpening, ResultFileName) + "\n\n" + e.Message));
            }
        }

        /// <summary>
        /// Writes the text from ResultWriter.GetLogString into the range, styles the font, the fill
        /// and thin borders, sets the row height and column width, and then autofits the range's
        /// columns.
        /// </summary>
        protected override void WriteLogColumn(object pobjRange, RunLogInfoStruct pRunLogInfoStruct)
        {
            //Modify the width of the columns by setting the values to
            //nice sized proportions for the texts given
            SetPropertyValue(pobjRange, "Value2", new object[] { ResultWriter.GetLogString(pRunLogInfoStruct).ToString() });
            object oLogFont = GetPropertyValue<object>(pobjRange, "Font", null);
            object oLogInterior = GetPropertyValue<object>(pobjRange, "Interior", null);
            object oLogBorder = GetPropertyValue<object>(pobjRange, "Borders", null);

            SetPropertyValue(oLogFont, "ColorIndex", new object[] { 5 });
            SetPropertyValue(oLogFont, "Name", new object[] { "Tahoma" });
            SetPropertyValue(oLogFont, "FontStyle", new object[] { "Bold" });
            SetPropertyValue(oLogFont, "Size", new object[] { FontSize });

            SetPropertyValue(oLogInterior, "ColorIndex", new object[] { 44 });
            SetPropertyValue(oLogInterior, "Pattern", new object[] { Int16.Parse("1") });

            SetPropertyValue(oLogBorder, "LineStyle", new object[] { XlContinuousLineStyle });
            SetPropertyValue(oLogBorder, "Weight", new object[] { XlThinWeight });
            SetPropertyValue(oLogBorder, "ColorIndex", new object[] { XlAutomaticColorIndex });

            // Row height 85 and column width 45 are fixed values, applied before
            // AutoFitExcelColumnsByRange runs.
            SetPropertyValue(pobjRange, "RowHeight", new object[] { 85 });
            SetPropertyValue(pobjRange, "ColumnWidth", new object[] { 45 });

            AutoFitExcelColumnsByRange(pobjRange);

            ReleaseComObject(ref oLogBorder);
            ReleaseComObject(ref oLogInterior);
            ReleaseComObject(ref oLogFont);
        }

        /// <summary>
        /// Writes an expression header into one cell with the same styling that WriteMapperHeader
        /// uses; null or empty header text writes nothing.
        /// </summary>
        protected override void WriteExcelExpHeaders(string pstrExcelExpressionHeader, string pstrHeaderCell)
        {
            if (!string.IsNullOrEmpty(pstrExcelExpressionHeader))
            {
                object[] objRangeParameters = new object[] { pstrHeaderCell, System.Reflection.Missing.Value };
                object objSheetRange = null;
                object oRangeFont = null;
                object oRangeInterior = null;

                objSheetRange = GetPropertyValue<object>(mobjworkSheet, "Range", objRangeParameters);
                oRangeFont = GetPropertyValue<object>(objSheetRange, "Font", null);
                oRangeInterior = GetPropertyValue<object>(objSheetRange, "Interior", null);

                SetPropertyValue(oRangeInterior, "ColorIndex", new object[] { 37 });
                SetPropertyValue(oRangeFont, "Bold", new object[] { true });
                SetPropertyValue(oRangeFont, "Size", new object[] { FontSize });
                SetPropertyValue(oRangeFont, "Name", new object[] { "Tahoma" });
                SetPropertyValue(oRangeFont, "ColorIndex", new object[] { 0 });
                SetPropertyValue(objSheetRange, "VerticalAlignment", new object[] { (short)XlVAlign.xlVAlignTop });
                SetPropertyValue(objSheetRange, "HorizontalAlignment", new object[] { (short)XlHAlign.xlHAlignCenter });
                SetPropertyValue(objSheetRange, "WrapText", new object[] { true });
                SetPropertyValue(objSheetRange, "Cells", new object[] { pstrExcelExpressionHeader });

                ReleaseComObject(ref objSheetRange);
                ReleaseComObject(ref oRangeFont);
                ReleaseComObject(ref oRangeInterior);
            }
        }
        #endregion
        #region < Methods >
        /// <summary>
        /// Calls a COM method by name with objCulture_en_US and returns its result cast to T,
        /// retrying inside a loop on certain error codes. A null pObject fails inside the try and
        /// surfaces as a plain Exception carrying the null-reference message.
        /// </summary>
        private T InvokeXLMethod<T>(object pObject, string pstrPropName, object[] pParameters)
        {
            T type = default(T);
            while (true)
            {
                try
                {
                    // Pending Windows messages are processed before each attempt. Retries run back
                    // to back with no delay, so a code that keeps coming back keeps the loop
                    // running.
                    System.Windows.Forms.Application.DoEvents();
                    // The busy flag is cleared at each attempt; only a retry in Run mode sets it
                    // again.
                    IsExcelBusy = false;
                    type = (T)pObject.GetType().InvokeMember(pstrPropName, BindingFlags.InvokeMethod, null, pObject, pParameters, objCulture_en_US);
                }
                catch (Exception ex)
                {
                    log.Error("Error in invoke excel method. Method name : " + pstrPropName, ex);
                    if (ex is ExternalException)
                    {
                        // This outer code is retried. LaunchApplication mode throws instead, with
                        // an empty message and the COM error inside; Preview mode gives up and
                        // returns default(T), such as null or false; any other mode loops again.
                        if (((ExternalException)ex).ErrorCode == -2147418111)
                        {
                            if (mOpeningXLFrom == OpeningXLFrom.LaunchApplication)
                                throw new Exception(string.Empty, ex);
                            else if (mOpeningXLFrom == OpeningXLFrom.Preview)
                                break;
                            else if (mOpeningXLFrom == OpeningXLFrom.Run)
                                IsExcelBusy = true;
                            continue;
                        }
                        else if (((ExternalException)ex).ErrorCode == -2147417848)
                        {
                            throw new Exception(string.Format(AthenaEngineResource.IDM_ErrMsg, AthenaEngineResource.IDM_ErrXLFileClosed));
                        }
                    }

                    // The inner exception is examined when reflection wraps the COM error rather
                    // than throwing it directly.
                    if (ex.InnerException != null && ex.InnerException is ExternalException)
                    {
                        // The first inner code is always retried; the second is retried only in
                        // the add-in editions and otherwise falls through to the read-denied
                        // message below.
                        if (((ExternalException)ex.InnerException).ErrorCode == -2146777998 || (((ExternalException)ex.InnerException).ErrorCode == -2146827284
                            && (this.AppEdition == AppEdition.querySHUTTLERunAddIn2003 || this.AppEdition == AppEdition.querySHUTTLERunAddIn2007)))
                        {
                            if (mOpeningXLFrom == OpeningXLFrom.Run)
                                IsExcelBusy = true;
                            continue;
                        }
                        //'hresult = -2146827864 for excel objects  opened by user   
                        else if (((ExternalException)ex.InnerException).ErrorCode == -2146827864)
                        {
                            throw new Exception(string.Format(AthenaEngineResource.IDM_ErrMsg, AthenaEngineResource.IDM_ErrXLFileClosed));
                        }
                        else if (((ExternalException)ex.InnerException).ErrorCode == -2146827284)
                        {
                            // For the second code outside the add-in editions, a server file
                            // reports the raw code and message, while a local file gets the
                            // save-and-replace and read-denied texts.
                            if (ExcelWriter.IsServerFile_ES(ResultFileName))
                                throw new Exception(AthenaEngineResource.IDM_Error + ((ExternalException)ex.InnerException).ErrorCode + ": " + ex.InnerException.Message, ex.InnerException);

                            throw new Exception(AthenaEngineResource.IDT_XLSaveAndReplaceError + "\n" + string.Format(AthenaEngineResource.QR_IDM_ResultFileReadDenied, ResultFileName) + "\n\n"
                                + AthenaEngineResource.IDM_Error + ((ExternalException)ex.InnerException).ErrorCode + ": " + ex.InnerException.Message, ex.InnerException);
                        }
                        else
                            throw new Exception(AthenaEngineResource.IDM_Error + ((ExternalException)ex.InnerException).ErrorCode + ": " + ex.InnerException.Message, ex.InnerException);
                    }

                    // Any error without a recognized code is rethrown as a plain Exception holding
                    // only its message.
                    throw new Exception(ex.Message);
                }
                break;
            }
            return type;
        }

        /// <summary>
        /// Walks the running object table for a moniker whose display name equals ResultFileName or
        /// its UNC form, ignoring case. The object registered under that name is asked for its
        /// Parent, which becomes mobjExcelApp. No match or any failure leaves mobjExcelApp as it
        /// was, which is null after Open, and the failure is only logged.
        /// </summary>
        private void ReadXLobjectFromROT()
        {
            System.Runtime.InteropServices.ComTypes.IRunningObjectTable rot = null;
            System.Runtime.InteropServices.ComTypes.IEnumMoniker enumMoniker = null;

            try
            {
                IntPtr nt = IntPtr.Zero;

                // Without a running object table the method returns quietly and Open creates a new
                // Excel instance.
                if (GetRunningObjectTable(0, out rot) != 0)
                    return;
                if (rot == null)
                    return;

                rot.EnumRunning(out enumMoniker);
                enumMoniker.Reset();

                System.Runtime.InteropServices.ComTypes.IMoniker[] moniker = new System.Runtime.InteropServices.ComTypes.IMoniker[1];
                // Next fetches one moniker per call and returns 0 while one was fetched, so the
                // loop ends when the table is exhausted.
                while (enumMoniker.Next(1, moniker, nt) == 0)
                {
                    System.Runtime.InteropServices.ComTypes.IBindCtx context;
                    CreateBindCtx(0, out context);

                    string runningObjectName;
                    // A new bind context is created and released for each moniker, just to read
                    // its display name.
                    moniker[0].GetDisplayName(context, null, out runningObjectName);
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(context);

                    if (String.Compare(runningObjectName, ResultFileName, true) == 0)
                    {
                        object ob;
                        rot.GetObject(moniker[0], out ob);
                        this.mobjExcelApp = GetPropertyValue<object>(ob, "Parent", null);
                        return;
                    }
                    else if (String.Compare(runningObjectName, GetUNCFileName(ResultFileName), true) == 0)
                    {                                                                                      //to handle network shared file
                        // The UNC form of the path matches a file opened through a network share.
                        object ob;
                        rot.GetObject(moniker[0], out ob);
                        this.mobjExcelApp = GetPropertyValue<object>(ob, "Parent", null);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so a failed lookup simply means a new Excel
                // instance is created.
                log.Error("Error occurred in reading excel object from ROT", ex);
                return;
            }
            finally
            {
                if (rot != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(rot);
                }

                if (enumMoniker != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(enumMoniker);
                }
            }
        }

        /// <summary>
        /// Reads a COM property by name with objCulture_en_US and casts it to T, using the same
        /// retry scheme as InvokeXLMethod. Indexed properties such as Range, Item and Cells take
        /// their arguments in pParameters; a Preview-mode give-up returns default(T).
        /// </summary>
        private T GetPropertyValue<T>(object pObject, string pstrPropName, object[] pParameters)
        {
            T type = default(T);
            while (true)
            {
                try
                {
                    System.Windows.Forms.Application.DoEvents();
                    _isExcelBusy = false;
                    type = (T)pObject.GetType().InvokeMember(pstrPropName, BindingFlags.GetProperty, null, pObject, pParameters, objCulture_en_US);
                }
                catch (Exception ex)
                {
                    log.Error("Error while getting property value from excel. Property name :" + pstrPropName, ex);
                    if (ex is ExternalException)
                    {
                        if (((ExternalException)ex).ErrorCode == -2147418111)
                        {
                            if (mOpeningXLFrom == OpeningXLFrom.LaunchApplication)
                                throw new Exception(string.Empty, ex);
                            else if (mOpeningXLFrom == OpeningXLFrom.Preview)
                                break;
                            else if (mOpeningXLFrom == OpeningXLFrom.Run)
                                IsExcelBusy = true;
                            continue;
                        }
                        else if (((ExternalException)ex).ErrorCode == -2147417848)
                        {
                            throw new Exception(string.Format(AthenaEngineResource.IDM_ErrMsg, AthenaEngineResource.IDM_ErrXLFileClosed));
                        }
                    }

                    if (ex.InnerException != null && ex.InnerException is ExternalException)
                    {
                        // The first inner code is always retried and the second only in the add-in
                        // editions; in other editions the second code is reported with its code
                        // and message.
                        if (((ExternalException)ex.InnerException).ErrorCode == -2146777998 || (((ExternalException)ex.InnerException).ErrorCode == -2146827284
                            && (this.AppEdition == AppEdition.querySHUTTLERunAddIn2003 || this.AppEdition == AppEdition.querySHUTTLERunAddIn2007)))
                        {
                            if (mOpeningXLFrom == OpeningXLFrom.Run)
                                IsExcelBusy = true;
                            continue;
                        }
                        //'hresult = -2146827864 for excel objects  opened by user   
                        else if (((ExternalException)ex.InnerException).ErrorCode == -2146827864)
                        {
                            throw new Exception(string.Format(AthenaEngineResource.IDM_ErrMsg, AthenaEngineResource.IDM_ErrXLFileClosed));
                        }
                        else
                        {
                            throw new Exception(AthenaEngineResource.IDM_Error + ((ExternalException)ex.InnerException).ErrorCode + ": " + ex.InnerException.Message, ex.InnerException);
                        }
                    }
                    // An unrecognized error is rethrown as a plain Exception holding only its
                    // message.
                    throw new Exception(ex.Message);
                }
                break;
            }
            return type;
        }

        /// <summary>
        /// Uses objCulture_en_US for the value conversion; formula writes use the other overload to
        /// pass Excel's language culture.
        /// </summary>
        private void SetPropertyValue(object pObject, string pstrPropName, object[] pParameters)
        {
            SetPropertyValue(pObject, pstrPropName, pParameters, objCulture_en_US);
        }

        /// <summary>
        /// Sets a COM property by name with the same retry scheme as GetPropertyValue. A
        /// Preview-mode give-up skips the assignment without an error.
        /// </summary>
        private void SetPropertyValue(object pObject, string pstrPropName, object[] pParameters, CultureInfo pCultureInfo)
        {
            while (true)
            {
                try
                {
                    System.Windows.Forms.Application.DoEvents();
                    IsExcelBusy = false;
                    // The property name is trimmed before the call, so stray spaces in the name do
                    // not break the lookup.
                    pObject.GetType().InvokeMember(pstrPropName.Trim(), BindingFlags.SetProperty, null, pObject, pParameters, pCultureInfo);
                }
                catch (Exception ex)
                {
                    log.Error("Error while setting property value from excel. Property name :" + pstrPropName, ex);
                    if (ex is ExternalException)
                    {
                        if (((ExternalException)ex).ErrorCode == -2147418111)
                        {
                            if (mOpeningXLFrom == OpeningXLFrom.LaunchApplication)
                                throw new Exception(string.Empty, ex);
                            else if (mOpeningXLFrom == OpeningXLFrom.Preview)
                                break;
                            else if (mOpeningXLFrom == OpeningXLFrom.Run)
                                IsExcelBusy = true;
                            continue;
                        }
                        else if (((ExternalException)ex).ErrorCode == -2147417848)
                        {
                            throw new Exception(string.Format(AthenaEngineResource.IDM_ErrMsg, AthenaEngineResource.IDM_ErrXLFileClosed));
                        }
                    }
                    if (ex.InnerException != null)
                    {
                        if (ex.InnerException is ExternalException)
                        {
                            if (((ExternalException)ex.InnerException).ErrorCode == -2146777998 || (((ExternalException)ex.InnerException).ErrorCode == -2146827284
                                && (this.AppEdition == AppEdition.querySHUTTLERunAddIn2003 || this.AppEdition == AppEdition.querySHUTTLERunAddIn2007)))
                            {
                                if (mOpeningXLFrom == OpeningXLFrom.Run)
                                    IsExcelBusy = true;
                                continue;
                            }
                            else if (((ExternalException)ex.InnerException).ErrorCode == -2146827864)
                            {
                                throw new Exception(string.Format(AthenaEngineResource.IDM_ErrMsg, AthenaEngineResource.IDM_ErrXLFileClosed));
                            }
                            else
                                throw new Exception(AthenaEngineResource.IDM_Error + ((ExternalException)ex.InnerException).ErrorCode + ": " + ex.InnerException.Message, ex.InnerException);
                        }
                    }

                    // Unlike the other helpers, an unrecognized error here is rethrown as the
                    // original exception.
                    throw ex;
                }

                break;
            }
        }

        /// <summary>
        /// Releases the runtime's COM wrapper for the object once and nulls the caller's variable;
        /// a failed release is logged, not thrown, and a null argument stays null.
        /// </summary>
        private static void ReleaseComObject(ref object pobjCom)
        {
            try
            {
                if (pobjCom != null)
                    Marshal.ReleaseComObject(pobjCom);
                //Prevent use of the COM after releasing it
                pobjCom = null;
            }
            catch (Exception e)
            {
                log.Error("Error while releasing com object", e);
            }
            finally
            {
                // Runs even after a failed release, so the caller never keeps a reference to a
                // wrapper that may already have been released.
                pobjCom = null;
            }
        }
        #endregion

    }
}

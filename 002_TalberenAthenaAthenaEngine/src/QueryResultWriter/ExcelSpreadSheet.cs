/*
 * Writes query result columns into one worksheet of a SpreadsheetGear workbook held in memory. The
 * same code also applies mapper formulas, writes a run log cell, colours rows and reads criteria
 * values back from a sheet. OpenXLWorkBook rebuilds the workbook from the bytes in
 * DataSourceStream, or creates a blank one when there are none. SaveAsWorksheet writes the
 * workbook back into DataSourceStream, so edits last only after a save, and the next open sees
 * them. Cell work needs OpenExcelFile and then OpenWorkSheet to set the shared worksheet field.
 * WriteReport may run once per chunk of rows, continuing at the row kept in ChunkWritingSpecs, and
 * PerformFinishingTasks writes the log and saves at the end.
 */
using System;
using System.Data;
using System.IO;
using System.Windows.Forms;

using System.Collections;
using Talberen.Athena.AthenaEngine.Extractor;
using Talberen.Athena.AthenaEngine.ShuttleQuery;
using Talberen.Athena.AthenaEngine.Component;
using Talberen.Athena.AthenaEngine.Resource;
using System.Drawing;
using System.Collections.Generic;
using System.Threading;
using System.Globalization;
using System.Linq;
using Talberen.Athena.AthenaEngine.AppOptions;

using SpreadsheetGear;

namespace Talberen.Athena.AthenaEngine.QueryResultWriter
{
    public class ExcelSpreadSheet : ExcelWriter
    {
        /// <summary>
        /// Replaced on every OpenXLWorkBook call, together with the workbook set. Its FullName is
        /// set to ResultFileName so that SaveAsWorksheet can pick the save format from the
        /// extension.
        /// </summary>
        private IWorkbook mobjWorkbook;
        private IWorkbookSet mobjWorkbookSet;
        /// <summary>
        /// Sheet named ResultDestination, set by OpenWorkSheet and read by every method that
        /// addresses cells, so it stays null until OpenWorkSheet has run.
        /// </summary>
        private IWorksheet mobjworkSheet;

        /// <summary>
        /// Writes one chunk of query rows into the mapped worksheet columns and returns false only
        /// when the result's field count differs from the mapper's row count. Reaching the sheet's
        /// row limit still returns true, but sets ExcelRowLimitExceeded and sets
        /// WriteReportLimitExceededCount to the rows that did not fit. Each mapped column is filled
        /// as one block: values go into a typed one-column array, are converted to object[,], and
        /// are assigned to a range such as A5:A14 for ten rows starting at row 5.
        /// </summary>
        public override bool WriteReport(QueryResultDetail pobjQueryResultDetail, DataTable pdtbMapperData, AdvanceRunInfo pobjAdvanceRunInfo)
        {
            // Reset on every call so that a flag or count from an earlier chunk does not carry
            // over into this one.
            ExcelRowLimitExceeded = false;
            WriteReportLimitExceededCount = 0;
            int lintNumberOfColumns = pobjQueryResultDetail.AstrFieldList.Length;
            int lintNumberOfRows = pobjQueryResultDetail.IntRecordCount;
            // Last usable row of the result file, as given by the base class for this writer;
            // every range end below is clamped to it.
            int lintNumberOfExcelRows = ExcelWriter.ExcelResultFileRowCount(this);

            //When QueryResultDetail provides column count different than that found in mapper data, result writing should be aborted  
            if (lintNumberOfColumns != pdtbMapperData.Rows.Count)
            {
                return false;
            }

            try
            {
                //primary variables declaration and intialization
                int intXLRowIndex = base.StartRow;

                // Only the first chunk opens the workbook from DataSourceStream, selects or
                // creates the sheet and saves it back to memory; later chunks reuse the sheet
                // already in mobjworkSheet. Clearing or appending is also decided only here, once
                // per report.
                if (this.ChunkWritingSpecs.CurrentChunkIndex <= 0)
                {
                    OpenExcelFile();
                    OpenWorkSheet();
                    SaveAsWorksheet(ResultFileName);

                    // Clearing takes priority over appending when both options are set; with
                    // neither, writing starts at the configured StartRow.
                    if (pobjAdvanceRunInfo.IsClearResultSource)
                        this.ClearResultDestination(pdtbMapperData);
                    else if (pobjAdvanceRunInfo.IsAppendData)
                    {
                        string[] astrMappedColumns = ExcelWriter.GetMappedColumnsArray(pdtbMapperData);
                        // The next free row below the existing data of the mapped columns becomes
                        // the new start, shifted back by 4 rows when headers are written or by 5
                        // when they are not.
                        int availableRow = this.GetIndexOfRowToStartDumpingData(astrMappedColumns, base.StartRow);
                        if (ToWriteHeaders)
                            intXLRowIndex = availableRow - 4;
                        else
                            intXLRowIndex = availableRow - 5;
                    }
                    // Kept so that WriteExcelFormulas can paste evaluated values starting at the
                    // same first data row.
                    _dataTransformationStartRow = intXLRowIndex;
                }


                //fetch result data in a collection of arrays as long as number of MappedColumns
                #region fetch resut data in a collection of arrays
                ArrayList arrMappedColumnsResultData = new ArrayList();
                // Only mapper rows with a mapped column take part. Their order fixes the index
                // into arrMappedColumnsResultData and into the write loop below, so both must
                // follow this same array.
                DataRow[] adrwMappedRows = pdtbMapperData.Select(MapperDataFields.MappedColumn.ToString() + "<> ''");
                foreach (DataRow adrwMappedRow in adrwMappedRows)
                {
                    // Each mapped column gets an empty two-dimensional array sized for all rows
                    // and typed from the field type; the fill routines below populate these arrays
                    // in place.
                    Type ResultFieldType = ExcelWriter.ConvertQSTypeToNETType(adrwMappedRow[MapperDataFields.FieldType.ToString()].ToString());
                    object o = Get2DArrayForExcel(lintNumberOfRows, ResultFieldType);

                    arrMappedColumnsResultData.Add(o);
                }

                // IsWithFM results and other results use separate fill routines, but both write
                // into the same list of per-column arrays built above.
                if (pobjQueryResultDetail.IsWithFM)
                {
                    GetResultDataForWFM(arrMappedColumnsResultData, pobjQueryResultDetail, adrwMappedRows);
                }
                else
                {
                    GetResultDataForNonWFM(arrMappedColumnsResultData, pobjQueryResultDetail.AlQueryResult, adrwMappedRows, lintNumberOfRows);
                }
                #endregion

                //Write the Expression/Description for Mapping in the first row.
                if (this.ChunkWritingSpecs.CurrentChunkIndex == 0 && ToWriteHeaders)
                {
                    // The header goes one row above the first data row. When data starts at row 1
                    // that row is 0, and WriteMapperHeader then writes nothing.
                    this.WriteMapperHeader(pobjQueryResultDetail, adrwMappedRows, intXLRowIndex - 1, pobjAdvanceRunInfo.WriteExpression);
                }

                // Later chunks ignore the start row worked out above and continue where the
                // previous chunk stopped.
                if (this.ChunkWritingSpecs.CurrentChunkIndex > 0)
                {
                    intXLRowIndex = this.ChunkWritingSpecs.StartRow;
                }


	            //write result data in Excel file
                lintNumberOfColumns = adrwMappedRows.Length;

                // lintNumberOfColumns now counts mapped rows, not query fields, so the index
                // matches both adrwMappedRows and the per-column arrays. After each column, the
                // next chunk's start row is set to the row after this block; for example, 10 rows
                // from row 5 give 15.
                for (int intColumnIndex = 0; intColumnIndex < lintNumberOfColumns; intColumnIndex++)
                {

                    string xlMappedColumnCellRange = string.Empty;
                    string strMappedColumn = adrwMappedRows[intColumnIndex][MapperDataFields.MappedColumn.ToString()].ToString();
                    string lstrQSType = adrwMappedRows[intColumnIndex][MapperDataFields.FieldSapType.ToString()].ToString(); //Qs Reference data type

                    //For column width calculation
                    int lintFieldSize = 0; //Size of field as returned in FM result
                    // A field size that does not parse leaves lintFieldSize at 0, which later
                    // receives the minimum width.
                    Int32.TryParse(adrwMappedRows[intColumnIndex][MapperDataFields.FieldSize.ToString()].ToString(), out lintFieldSize);
                    if (Talberen.Athena.AthenaEngine.DataFormatting.GetResultDataFormat_SapType(lstrQSType) == ResultDataFormat.Date)
                    {
                        lintFieldSize = 11; //width for date and time is hardcoded in QS
                    }

                    if (!string.IsNullOrEmpty(strMappedColumn))
                    {
                        // When the start row is already past the last sheet row, nothing from this
                        // chunk is written and every row counts as exceeded. The method then
                        // returns true at once.
                        if (intXLRowIndex > lintNumberOfExcelRows)
                        {
                            ExcelRowLimitExceeded = true;
                            WriteReportLimitExceededCount = lintNumberOfRows;
                            return true;
                        }

                        // When the block would run past the last row, it is cut at the limit and
                        // the overflow is recorded. Example with a limit of 100, start row 95 and
                        // 10 rows: 10 + 95 - 1 = 104 exceeds 100, so rows 95 to 100 (6 rows) are
                        // written and 10 + 95 - 100 - 1 = 4 are counted as left out.
                        if (lintNumberOfRows + intXLRowIndex - 1 > lintNumberOfExcelRows)
                        {
                            xlMappedColumnCellRange = strMappedColumn + intXLRowIndex + ":" + strMappedColumn + lintNumberOfExcelRows;
                            ExcelRowLimitExceeded = true;
                            WriteReportLimitExceededCount = lintNumberOfRows + intXLRowIndex - lintNumberOfExcelRows - 1;
                        }
                        else
                        {
                            xlMappedColumnCellRange = strMappedColumn + intXLRowIndex + ":" + strMappedColumn + (lintNumberOfRows + (intXLRowIndex - 1)); //minus 1 to compensate the value on same row as column-header's
                        }

                        var objData = arrMappedColumnsResultData[intColumnIndex];
                        // Copies the typed array into an object[,] of the same length so that the
                        // whole block can be assigned to the range in one call.
                        object[,] arrval = GetObjectArrayForExcelSpreadSheet(objData, lintNumberOfRows);

                        IRange data = mobjworkSheet.Cells[xlMappedColumnCellRange].Range;

                        // The column width is clamped between 9 and 50: a field size of 4 gives 9,
                        // 30 gives 30 and 80 gives 50. Date fields were forced to 11 above.
                        double l_MinColumnWidth = 9;
                        double lFnlVal = l_MinColumnWidth;
                        if (lintFieldSize <= l_MinColumnWidth) //let min width be applied on such fields
                        {
                            lFnlVal = l_MinColumnWidth;
                        }
                        else if (lintFieldSize > l_MinColumnWidth && lintFieldSize <= 50)
                        {
                            lFnlVal = lintFieldSize;
                        }
                        else if (lintFieldSize > 50)
                        {
                            lFnlVal = 50; 
                        }

                        // The width is applied to the whole column, for example B:B, not only to
                        // the written block.
                        xlMappedColumnCellRange = strMappedColumn + ":" + strMappedColumn;

                        var curWidth = mobjworkSheet.Cells[xlMappedColumnCellRange].ColumnWidth;
                        // A column already wider than both the minimum and the computed value
                        // keeps its width. A current width of 20 with a computed 12 stays 20,
                        // while a current 10 with a computed 12 becomes 12.
                        if (!(curWidth > l_MinColumnWidth && curWidth > lFnlVal))
                            mobjworkSheet.Cells[xlMappedColumnCellRange].Columns[xlMappedColumnCellRange].ColumnWidth = lFnlVal;

                        //Apply Number Format to each column
                        bool blnNumDataTypeDateOrTime = false; //Special flag whwn Sap Data Type is Date or time, we need to set cell.NumberFromat to short Date format on Windows language

                        // The number format is set on the range before the values are assigned:
                        // None and Time become text, Number gets three decimals, and Date gets a
                        // date pattern.
                        switch (Talberen.Athena.AthenaEngine.DataFormatting.GetResultDataFormat_SapType(lstrQSType))
                        {
                            case ResultDataFormat.None:
                            case ResultDataFormat.Time:
                                {
                                    data.Cells.NumberFormat = "@";
                                }
                                break;
                            case ResultDataFormat.Number:
                                // With regional settings on, the grouped format is used only when
                                // the current culture has a group separator; otherwise, or with
                                // regional settings off, the plain 0.000 format applies.
                                if (ApplicationOptions.Instance.SAPDefault.UseRegionalSettings)
                                {
                                    if (string.IsNullOrEmpty(objCurrentCultureInfo.NumberFormat.NumberGroupSeparator))
                                    {
                                        data.NumberFormat = "0.000";
                                    }
                                    else
                                    {
                                        // This branch sets the number format on the written range
                                        // with en-US group and decimal separators.
                                        data.NumberFormat = "#" + objCulture_en_US.NumberFormat.NumberGroupSeparator + "##0" + objCulture_en_US.NumberFormat.NumberDecimalSeparator + "000";
                                    }                                    

                                }
                                else
                                    data.NumberFormat = "0.000";

                                    
                                break;
                            case ResultDataFormat.Date: //date and time excluded in this case due to following checked conditions
                                // Marks this column for the zero-date blanking step that runs
                                // after the values are written.
                                blnNumDataTypeDateOrTime = true;
                                if (ApplicationOptions.Instance.SAPDefault.UseRegionalSettings)
                                {
                                    // Uses the current culture's short date pattern, or the
                                    // configured DateFormat when regional settings are off,
                                    // followed by ;@.
                                    data.NumberFormat = objCurrentCultureInfo.DateTimeFormat.ShortDatePattern.ToString() + ";@";
                                }
                                else
                                    data.NumberFormat = ApplicationOptions.Instance.SAPDefault.DateFormat + ";@";

                                break;
                        }
                        //Copy data from arr to XL
                        data.Cells.Value = arrval;

                        // Builds the text that the culture's short date pattern shows for day 00
                        // of month 01 of 1900, then blanks that text inside the written block. It
                        // starts by formatting 2 January 1987 and swaps its parts: for dd.MM.yyyy,
                        // 02.01.1987 becomes 00.01.1987 and then 00.01.1900.
                        if (blnNumDataTypeDateOrTime) //check a special condition for date and time both
                        {
                            string strRegionalDateFormat = new System.DateTime(1987, 1, 2).ToString(objCurrentCultureInfo.DateTimeFormat.ShortDatePattern, objCurrentCultureInfo);
                            // The day is replaced before the year: 02 first, so a two-digit day
                            // becomes 00, then any remaining 2 for a one-digit day. For M/d/yyyy,
                            // 1/2/1987 becomes 1/0/1987.
                            strRegionalDateFormat = strRegionalDateFormat.Replace("02", "00"); //this covers dd part
                            strRegionalDateFormat = strRegionalDateFormat.Replace("2", "0"); //this covers d part if "d" is only format returned previously

                            // Year forms are replaced longest first, so yyyy, yyy, yy and y
                            // patterns all end as 1900. A shorter form never matches text the
                            // longer one has already changed; for example, 02.01.87 ends as
                            // 00.01.1900.
                            strRegionalDateFormat = strRegionalDateFormat.Replace("1987", "1900");
                            strRegionalDateFormat = strRegionalDateFormat.Replace("987", "1900");
                            strRegionalDateFormat = strRegionalDateFormat.Replace("87", "1900");
                            strRegionalDateFormat = strRegionalDateFormat.Replace("7", "1900");


                            string strDSeperator = objCurrentCultureInfo.DateTimeFormat.DateSeparator;
                            // Only a date that splits into exactly three parts on the culture's
                            // separator goes on to the replace; any other shape skips it.
                            string[] arrRegionalDateFormatSegments = strRegionalDateFormat.Split(new String[] { strDSeperator }, StringSplitOptions.RemoveEmptyEntries);
                            // A multi-character separator is cut to its first character for
                            // rejoining, although the split above used the full separator.
                            if (strDSeperator.Length > 1) //this means we are facing an asian language locale based DateSeperator, since data.ToString() below only returns strigns with a single char separator, we have to accommodate this as well
                            {
                                strDSeperator = strDSeperator.Substring(0, 1);
                            }

                            //proceed further as we receive necessary segments
                            if (arrRegionalDateFormatSegments.Length == 3)
                            {
                                //find out which month short/long format is used and correspondingly replace it locale specifc month short/long descriptions
                                //note: dayofweek is not a concern here

                                string[] arrRegionalDateSegments = arrRegionalDateFormatSegments.Select(x =>
                                    {
                                        x = x.Trim();
                                        // A segment that is a month name becomes 01 and a day name
                                        // becomes 00, so patterns with spelled-out months still
                                        // yield numeric text; for example, the segments 00, Jan,
                                        // 1900 become 00, 01, 1900.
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
                                // Rejoins the three parts with the single-character separator,
                                // giving for example 1/0/1900 in en-US.
                                strRegionalDateFormat = string.Format("{0}{1}{2}{3}{4}", arrRegionalDateSegments[0], strDSeperator, arrRegionalDateSegments[1], strDSeperator, arrRegionalDateSegments[2]);

                                // A partial, case-insensitive replace with empty text, limited to
                                // this column's written block.
                                ReplaceOnRange(data, strRegionalDateFormat, string.Empty);
                            }
                        }
                    }

                    //When sufficient rows are recieved, the Row index must be incremented to make sure... 
                    //...the new data is written in new row number
                    this.ChunkWritingSpecs.StartRow = lintNumberOfRows + (intXLRowIndex - 1) + 1;
                }
            }
            catch (Exception exp)
            {
                // Failures are logged, CleanUp runs, and the message, plus any inner message after
                // a blank line, is rethrown as ResultWriterException.
                log.Error("Error in writing data to excel file", exp);
                CleanUp();
                string errMsg = exp.Message;
                if (exp.InnerException != null)
                    errMsg = errMsg + "\n\n" + exp.InnerException.Message;

                throw new ResultWriterException(errMsg);
            }

            return true;
        }

        /// <summary>
        /// Applies mapper Excel expressions after the data is written. Each mapper row with both an
        /// expression and an evaluated cell gets a formula, either over a block running down from a
        /// single start cell or on the range named by a $-marked reference.
        /// </summary>
        public override void WriteExcelFormulas(DataTable pdtMapperData, int pintNumberOfRecords)
        {
            DataRow[] adrwExcelMappedRows = pdtMapperData.Select(MapperDataFields.ExcelExpression.ToString() + " <> '' And " + MapperDataFields.EvaluatedColumn.ToString() + " <> ''");
            if (adrwExcelMappedRows.Length > 0)
            {
                string strExcelExpression = string.Empty;
                string strLogCell = string.Empty;
                string strMappedColumn = string.Empty;
                int intRow = 0;
                int intColumn = 0;
                string strColumnName = string.Empty; //will not contain "$"
                string strSelection = string.Empty; //will not contain "$"
                bool blnValidRange = false;
                int intEndRow = 0;

                foreach (DataRow dataRow in adrwExcelMappedRows)
                {
                    strExcelExpression = dataRow[MapperDataFields.ExcelExpression.ToString()].ToString().Trim();
                    strLogCell = dataRow[MapperDataFields.EvaluatedColumn.ToString()].ToString().Trim();
                    strMappedColumn = dataRow[MapperDataFields.MappedColumn.ToString()].ToString();
                    // The reference is checked with its $ signs removed and yields the row and
                    // column numbers used by both branches below.
                    blnValidRange = ValidateLogCell_Column(strLogCell.Replace("$", string.Empty), out intRow, out intColumn);

                    // Without $, the reference is a start cell such as C5, and the formula is
                    // written to every cell from there down to the row returned by
                    // GetFormulaEndRow in the same column.
                    if (!strLogCell.Contains("$")) //let's assume it will be always one cell only
                    {
                        if (blnValidRange)
                        {
                            intEndRow = GetFormulaEndRow(intRow, pintNumberOfRecords); //receive last row where our values would be written

                            strColumnName = GetColumnName(intColumn);  //column
                            strSelection = strLogCell + ":" + strColumnName + intEndRow.ToString(); //row

                            //write formula
                            mobjworkSheet.Cells[strSelection].Formula = strExcelExpression;

                            //if ClearEvalColumn is set then copy results and paste them over selection
                            if (((bool)dataRow[MapperDataFields.ClearEvaluatedColumn.ToString()]))
                            {
                                //copy to local var
                                Object objResult = mobjworkSheet.Cells[strSelection].Value;

                                //paste them to mapped column (mapped column with logical start row to specify the range where they lie which must be written)
                                string PasteRange = strMappedColumn + _dataTransformationStartRow.ToString() + ":" + strMappedColumn + ((intEndRow - intRow) + _dataTransformationStartRow).ToString();
                                // Calculated values are copied into the mapped column as
                                // constants, starting at _dataTransformationStartRow and spanning
                                // the same row count. Formula rows 5 to 14 with a data start of 3
                                // and mapped column B paste into B3:B12, since 14 - 5 + 3 = 12.
                                mobjworkSheet.Cells[PasteRange].Range.Value = objResult;

                                
                                // The temporary formula block is cleared afterwards, but only when
                                // the range does not report merged cells.
                                bool mergedCheck = mobjworkSheet.Cells[strSelection].MergeCells;
                                if (!mergedCheck)
                                    mobjworkSheet.Cells[strSelection].ClearContents();
                            }
                            else
                            {
                                //write headers in one row before start row
                                if (intRow > 1)
                                {
                                    // When the evaluated column is kept, the
                                    // EvaluatedColumnDescription header goes one row above the
                                    // formula start, which needs a start row above 1.
                                    WriteExcelExpHeaders(dataRow[MapperDataFields.EvaluatedColumnDescription.ToString()].ToString(), strColumnName + (intRow - 1).ToString());
                                }
                            }
                        }
                    }
                    else //$ available, and must contain logical start row as row number otherwise rejected by logic above
                    {
                        // A $-marked reference skips the end-row computation. Its header goes
                        // above it when the row allows, then the addressed range is cleared and
                        // given the expression as its formula.
                        if (blnValidRange)
                        {
                            //Route through this flow only when Result writer is given a range where formula is written on a single column, and maximum as many records as fetched

                            if (intRow > 1)
                            {
                                strColumnName = ExcelWriter.GetColumnName(intColumn);
                                //write headers in one row before start row
                                WriteExcelExpHeaders(dataRow[MapperDataFields.EvaluatedColumnDescription.ToString()].ToString(), strColumnName + (intRow - 1).ToString());
                            }

                            //normalize code for further action
                            strLogCell = strLogCell.Replace("$", string.Empty);

                            // Takes the address of the range named by the cleaned reference, so
                            // that the clear and the formula apply to exactly that range.
                            string strTmpCell = mobjworkSheet.Cells[strLogCell + ":" + strLogCell].Range.Address;//get colun address

                            //clear out the whole column at this point
                            mobjworkSheet.Cells[strTmpCell].Clear();

                            //compute the big formula to column cell of selection range
                            mobjworkSheet.Cells[strTmpCell].Formula = strExcelExpression;

                        }
                    }
                } //in the end of for loop
            }
        }

        /// <summary>
        /// Writes the run log, saves the workbook to memory and calls Close. LogCellOrColumn is
        /// read up to its first digit. When only letters are given, as in D, the log goes into that
        /// column one row above StartRow, so D4 for StartRow 5. A cell such as D2 is used as given.
        /// </summary>
        public override void PerformFinishingTasks(bool pIsSaveAndCloseSelected, RunLogInfoStruct pRunLogInfoStruct, bool blnMinimize)
        {
            if (!string.IsNullOrEmpty(this.LogCellOrColumn))
            {
                string strWholeSelection = this.LogCellOrColumn;
                string strLogColumn = string.Empty;

                for (int intIncrementer = 0; intIncrementer < strWholeSelection.Length; intIncrementer++)
                {
                    char chrCharacter = strWholeSelection[intIncrementer];

                    if (char.IsDigit(chrCharacter))
                    {
                        break;
                    }
                    else
                        strLogColumn = strLogColumn + chrCharacter;
                }

                IRange objRange = null;

                // Case-insensitive compare: a match means the setting held only column letters.
                if (string.Compare(strLogColumn, this.LogCellOrColumn, true) == 0)
                {
                    objRange = mobjworkSheet.Cells[strLogColumn + (StartRow - 1) + ":" + strLogColumn + (StartRow - 1)].Range;
                }
                else
                {
                    objRange = mobjworkSheet.Cells[this.LogCellOrColumn].Range;
                }

                WriteLogColumn(objRange, pRunLogInfoStruct);
            }

            // Saving happens whether or not a log was written, so DataSourceStream ends up holding
            // the final workbook.
            SaveAsWorksheet(ResultFileName);
            Close(true);
        }

        /// <summary>
        /// Replaces every occurrence of replaceWhat inside the cell contents of the given range,
        /// matching part of a cell, searching by rows and ignoring case.
        /// </summary>
        public override void ReplaceOnRange(object objRange, string replaceWhat, string replacement)
        {
            ((IRange)objRange).Replace(replaceWhat, replacement, LookAt.Part, SearchOrder.ByRows, false);
        }

        public override void OpenResultFile(bool blnLaunchFile, bool blnMinimize)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Selects the sheet named ResultDestination, or adds it under that name when it is
        /// missing, so it needs an open workbook. The finally block stores whatever was obtained
        /// even when a step throws. Any error is rethrown as ResultWriterException.
        /// </summary>
        public override void OpenWorkSheet()
        {
            try
            {
                IWorksheet objWorkSheet = null;
                try
                {
                    if (!WorkSheetExists())
                    {
                        objWorkSheet = mobjWorkbook.Worksheets.Add();
                        objWorkSheet.Name = ResultDestination;
                    }
                    else
                    {
                        objWorkSheet = mobjWorkbook.Worksheets[ResultDestination];
                    }
                }
                finally
                {
                    mobjworkSheet = objWorkSheet;
                    objWorkSheet = null;
                }
            }
            catch (Exception e)
            {
                throw new ResultWriterException(e.Message);
            }
        }

        /// <summary>
        /// False when no workbook is open or the lookup by ResultDestination returns null.
        /// </summary>
        public override bool WorkSheetExists()
        {
            bool blnResult = false;
            if (mobjWorkbook != null && mobjWorkbook.Worksheets[ResultDestination] != null)
                blnResult = true;

            return blnResult;
        }

        public override void CleanUp()
        {
            //NA
        }

        /// <summary>
        /// Checks the settings before a run and throws one ResultWriterException with every message
        /// found. The thread's culture and UI culture are switched to the configured default
        /// language first, so culture-dependent formatting later on this thread follows that
        /// language.
        /// </summary>
        public override void ValidateResultWriter()
        {
            String localeInFormat = Talberen.Athena.AthenaEngine.AppOptions.AppDefaultsOptions.GetLocale(ApplicationOptions.Instance.ApplicationDefault.DefaultLaunguage);
            Thread.CurrentThread.CurrentCulture = new CultureInfo(localeInFormat);
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(localeInFormat);
            string strexception = string.Empty;
            mOpeningXLFrom = OpeningXLFrom.Run; //set it before your function begins

            // The sheet checks exclude each other: a blank name, an invalid name, or, only when a
            // workbook stream exists, the log cell check. The log cell check opens the workbook
            // first.
            if (ResultDestination.Length == 0)
                strexception = strexception + AthenaEngineResource.QR_IDM_EXCEL_SheetBlank + "\n";
            else if (!ValidateSheetName())
                strexception = strexception + string.Format(AthenaEngineResource.QR_IDM_EXCEL_SheetInvalid, ResultDestination) + "\n";
            else if (DataSourceStream != null)
            {
                OpenExcelFile();
                if (!string.IsNullOrEmpty(LogCellOrColumn))
                {
                    int intCol = 0;
                    int intRow = 0;
                    // A reference that fails to parse adds the invalid-log message. A parsed
                    // reference outside the sheet's limits adds the out-of-range message instead.
                    bool f = ExcelWriter.ValidateLogCell_Column(LogCellOrColumn, out intCol, out intRow);
                    if (f)
                    {
                        if (!ValidateExcelColumn(intRow, intCol))
                        {
                            strexception += AthenaEngineResource.QR_IDM_LogColumnOutOfRange;
                        }
                    }
                    else
                    {
                        strexception += AthenaEngineResource.QR_IDM_SpecifyValidLog;
                    }
                }
            }

            //if strexception has text then throw it
            if (strexception.Length != 0)
            {
                throw new ResultWriterException(strexception);
            }
        }

        public override void CleanUp(bool pblnCloseExcel)
        {
            throw new NotImplementedException();
        }

        public override void CloseBook(bool pblnSaveChanges, string pstrFilename)
        {
            throw new NotImplementedException();
        }

        public override void Close(bool pblnCloseApplicationinEnd)
        {
        }

        /// <summary>
        /// Serialises the workbook into DataSourceStream in the format that matches FullName's
        /// extension: .xls as Excel8, .xlsm as macro-enabled Open XML, anything else as Open XML
        /// workbook. The new bytes replace the previous DataSourceStream; nothing happens when no
        /// workbook is open.
        /// </summary>
        public override void SaveAsWorksheet(string tmpName)
        {
            if (mobjWorkbook != null)
            {
                if (mobjWorkbook.FullName.EndsWith(".xls", StringComparison.InvariantCultureIgnoreCase))
                {
                    DataSourceStream = mobjWorkbook.SaveToMemory(FileFormat.Excel8);
                }
                else if (mobjWorkbook.FullName.EndsWith(".xlsm", StringComparison.InvariantCultureIgnoreCase))
                {
                    DataSourceStream = mobjWorkbook.SaveToMemory(FileFormat.OpenXMLWorkbookMacroEnabled);
                }
                else
                {
                    DataSourceStream = mobjWorkbook.SaveToMemory(FileFormat.OpenXMLWorkbook);
                }
            }
        }

        public override void LaunchApplication(string pstrFileName, string pstrSheetName, bool blnMinimize)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Highlights whole rows with colour index 3, from column A to the column numbered
        /// pintNumberOfColumns, then saves back to memory; row 7 with 5 columns gives A7:E7. Each
        /// list entry must be a boxed int or the cast throws. The method returns without colouring
        /// when the sheet is not yet in the workbook, and CleanUp in finally still runs.
        /// </summary>
        public override void ColorSpecificRows(ArrayList pintIndexToBeColoured, int pintNumberOfColumns)
        {
            try
            {
                // Reopens from DataSourceStream so that the colouring applies to the latest saved
                // state.
                OpenExcelFile();

                if (this.WorkSheetExists())
                    this.OpenWorkSheet();
                else
                    return; //if worksheet does not exist in file then there's chance that this is 1st run/pass durign which we shld not process coloring as that errors out

               
                foreach (Object Index in pintIndexToBeColoured)
                {
                    int rowIndex = (int)Index; //cast object with true wrapped-int-type we have programmed
                    mobjworkSheet.Cells["A" + rowIndex + ":" + ExcelWriter.GetColumnName(pintNumberOfColumns) + rowIndex].Interior.ColorIndex = 3;
                }

                SaveAsWorksheet(ResultFileName);
            }
            catch (Exception ex)
            {
                log.Error("Error in coloring rows of the excel file", ex);
                throw ex;
            }
            finally
            {
                CleanUp();
            }
        }

        public override void ExportDataTableToExcel(DataTable pdtExport, string[] pastrCustomHeaders, bool plnUseCustomHeaders, bool pblnUseColoredHeaders)
        {
            throw new NotImplementedException();
        }

        public override bool DataExistenceWarning(DataTable pdtMapperData, long plngNumberOfRows)
        {
            return false;
        }

        /// <summary>
        /// Reads the trimmed, non-blank text of one column from pintStartRow to pintEndRow of an
        /// existing sheet and returns the values in row order. Settings errors are gathered into
        /// one exception. AthenaQuery.QueryDataCanged is saved first and restored in finally, so
        /// this read leaves that flag as it was.
        /// </summary>
        public override ArrayList GetCriteriaValues(string pstrFilename, string pstrSheetName, string pstrColumnName, int pintStartRow, int pintEndRow)
        {
            //Function to read criteria data

            ArrayList lstrRetValues = new ArrayList();
            bool blnQueryDataChanged = false;
            string lstrErrorMsg = string.Empty;


            try
            {
                blnQueryDataChanged = AthenaQuery.QueryDataCanged;

                //initialize variable for error collection
                string lstrErrMsgs = string.Empty;

                //Validate column name column name is numric, Strat Row and End Row from 1 to 1048576
                int lintCol = ExcelWriter.GetColumnNumber(pstrColumnName);

                ResultFileName = pstrFilename;
                ResultDestination = pstrSheetName;

                // With no file name, a zero end row defaults by the Office version from
                // MsOfficeStructure: major versions 12, 14, 15 and 16 use Xl2007RowCount, and all
                // others use Xl2003RowCount.
                if (string.IsNullOrEmpty(pstrFilename))
                {
                    string lstrVersion = MsOfficeStructure.Instance.Version;
                    if (lstrVersion.StartsWith("12") || lstrVersion.StartsWith("14") || lstrVersion.StartsWith("15") || lstrVersion.StartsWith("16"))
                    {
                        if (pintEndRow == 0)
                            pintEndRow = ExcelWriter.Xl2007RowCount; //using case when none is specified: read until excel did not find any row
                    }
                    else
                    {
                        if (pintEndRow == 0)
                            pintEndRow = ExcelWriter.Xl2003RowCount;
                    }
                }

                // Row bounds are checked against the format given by the extension, and other
                // extensions skip these checks. Each failing part adds its name and a slash to
                // lstrErrorMsg.
                if (System.IO.Path.GetExtension(pstrFilename).ToLower() == ".xls")
                {

                    if (pintStartRow < 1 || pintStartRow > Xl2003RowCount)
                    {
                        lstrErrorMsg = lstrErrorMsg + AthenaEngineResource.IDM_StartRow + "/";
                    }
                    if (pintEndRow > Xl2003RowCount || pintEndRow < 0)
                    {
                        lstrErrorMsg = lstrErrorMsg + AthenaEngineResource.IDM_EndRow + "/";
                    }
                }
                else if (System.IO.Path.GetExtension(pstrFilename).ToLower() == ".xlsx" || System.IO.Path.GetExtension(pstrFilename).ToLower() == ".xlsm")
                {
                    if (pintStartRow < 1 || pintStartRow > Xl2007RowCount)
                    {
                        lstrErrorMsg = lstrErrorMsg + AthenaEngineResource.IDM_StartRow + "/";
                    }

                    if (pintEndRow > Xl2007RowCount || pintEndRow < 0)
                    {
                        lstrErrorMsg = lstrErrorMsg + AthenaEngineResource.IDM_EndRow + "/";
                    }
                }

                //// if no cell is blank in ExcelResultDestination(Value is Empty).
                if (ResultDestination.Length == 0)
                {
                    lstrErrMsgs = lstrErrMsgs + AthenaEngineResource.QR_IDM_EXCEL_SheetBlank + "\n";
                }

                //// if Excel sheet Name is wrong
                else if (!ValidateSheetName())
                {
                    // These checks stop at the first failure. Only the stream branch opens the
                    // workbook to confirm that the sheet exists, and without a stream the file is
                    // reported as missing.
                    lstrErrorMsg = AthenaEngineResource.IDM_Sheet + "/";
                }
                else if (!ValidateExcelColumn(lintCol, 0))
                {
                    lstrErrorMsg = lstrErrorMsg + AthenaEngineResource.IDM_Column + "/";
                }

                else if (DataSourceStream != null)
                {
                    //check exist Excel sheet in Excel file
                    OpenExcelFile();
                    if (!WorkSheetExists())
                    {
                        lstrErrMsgs = lstrErrMsgs + string.Format(AthenaEngineResource.QR_IDM_EXCEL_SheetNotFoundInFile, ResultDestination, ResultFileName);
                    }

                }
                else
                {
                    lstrErrMsgs = lstrErrMsgs + string.Format(AthenaEngineResource.QR_IDM_ResultFileNameNotExist, ResultFileName);
                }
                // The trailing slash is dropped and the collected part names go into the
                // wrong-specification message, which is placed before any other messages.
                if (!string.IsNullOrEmpty(lstrErrorMsg))
                {
                    lstrErrorMsg = lstrErrorMsg.Substring(0, lstrErrorMsg.Length - 1);
                    lstrErrorMsg = string.Format(AthenaEngineResource.IDM_WrongExcelSpecification, lstrErrorMsg, ResultFileName);

                    lstrErrMsgs = lstrErrorMsg + "\n" + lstrErrMsgs;
                }

                //if lstrErrMsgs has text then throe it
                if (!string.IsNullOrEmpty(lstrErrMsgs))
                {
                    throw new Exception(lstrErrMsgs);
                }

                //// do not add worksheet in ms excel if not exist in ms excel, in Runtime, after select criteria column.
                this.mblnAddWorksheet = false;
                // Reaching this point means the workbook is open and the sheet was found, so this
                // call selects the existing sheet rather than adding one.
                this.OpenWorkSheet();
                bool blnResultEndRowZero = false;
                int intCounter = 0;
                // A zero end row means reading to the end: the bound becomes the format's row
                // limit, and blnResultEndRowZero turns on the stop-after-blanks rule below.
                if (pintEndRow == 0 && System.IO.Path.GetExtension(pstrFilename).ToLower() == ".xls")
                {
                    pintEndRow = ExcelWriter.Xl2003RowCount;
                    blnResultEndRowZero = true;
                }
                else if (pintEndRow == 0)
                {
                    if (System.IO.Path.GetExtension(pstrFilename).ToLower() == ".xlsx" || System.IO.Path.GetExtension(pstrFilename).ToLower() == ".xlsm")
                    {
                        pintEndRow = ExcelWriter.Xl2007RowCount;
                        blnResultEndRowZero = true;
                    }
                }

                // Uses each cell's displayed Text. In open-ended mode the scan stops after 5 blank
                // rows in a row, and each value resets the count; values in rows 1 to 3 followed
                // by blanks stop the scan at row 8. With an explicit end row, every row up to it
                // is read.
                for (int i = pintStartRow; i <= pintEndRow; i++)
                {
                    string lstrRange = pstrColumnName + i + ":" + pstrColumnName + i;
                    string lstrCriteriaValue = mobjworkSheet.Cells[lstrRange].Text;
                    if (!string.IsNullOrEmpty(lstrCriteriaValue) && lstrCriteriaValue.Trim().Length > 0)
                    {
                        lstrRetValues.Add(lstrCriteriaValue.Trim());
                        intCounter = 0;
                    }
                    else
                    {
                        if (blnResultEndRowZero)
                            intCounter++;
                    }
                    if (intCounter == 5)
                        break;
                }
            }
            catch (Exception ex)
            {
                log.Error("Error in reading the input values from the excel file", ex);
                throw ex;
            }
            finally
            {
                AthenaQuery.QueryDataCanged = blnQueryDataChanged;
            }
            return lstrRetValues;
        }


        /// <summary>
        /// Clears each mapped column from StartRow to the last row of the format: Xl2007RowCount
        /// for .xlsx and .xlsm, Xl2003RowCount otherwise. A range that reports merged cells aborts
        /// with the merged-cells error, and columns cleared before that stay cleared. A
        /// ResultWriterException keeps its message; any other error becomes the generic clearing
        /// message.
        /// </summary>
        protected override void ClearResultDestination(DataTable pdtMapperData)
        {
            try
            {
                int intLastRow = 0;
                if (System.IO.Path.GetExtension(ResultFileName).ToLower() == ".xlsx" || System.IO.Path.GetExtension(ResultFileName).ToLower() == ".xlsm")
                {
                    intLastRow = ExcelWriter.Xl2007RowCount;
                }
                else
                {
                    intLastRow = ExcelWriter.Xl2003RowCount;
                }
                
                foreach (DataRow dataRow in pdtMapperData.Rows)
                {
                    //if a column letter was in mapper, delete it from start row to possible rows since no one knows if the rows after lastRow was having any data
                    string strMappedColumn = dataRow[MapperDataFields.MappedColumn.ToString()].ToString();
                    if (!string.IsNullOrEmpty(strMappedColumn))
                    {
                        string strRange = strMappedColumn + StartRow + ":" + strMappedColumn + intLastRow.ToString();
                        IRange objRange = mobjworkSheet.Cells[strRange].Range;
                        bool mergedCell = objRange.MergeCells;
                        
                        if (mergedCell)
                        {
                            throw new ResultWriterException(AthenaEngineResource.QR_IDM_Err_MergedCellsInRange);
                        }

                        objRange.ClearContents();
                    }
                }
            }
            catch (ResultWriterException objException)
            {
                log.Error("Error in clearing contents of the excel sheet", objException);
                throw new ResultWriterException(objException.Message);
            }
            catch (Exception ex)
            {
                log.Error("Error in clearing contents of the excel sheet", ex);
                throw new ResultWriterException(AthenaEngineResource.QR_IDM_Err_ClearingSheet);
            }
        }

        protected override void DisplaySheetInExcel(bool blnDisplay, bool blnMinimize)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Writes one styled header cell per mapped column at row pintXLRowIndex, and writes
        /// nothing when that row is below 1. The text is the field expression or the field name,
        /// followed by a newline and the description when there is one. Errors inside the loop are
        /// only logged, so a failed header does not stop the report.
        /// </summary>
        protected override void WriteMapperHeader(QueryResultDetail pobjQueryResultDetail, DataRow[] padrwMappedRows, int pintXLRowIndex, bool pToWriteFieldExpression)
        {
            //Header Writer
            //store the header info in this dictionary, taking the fieldname as the key and the headername as the value.
            bool blnHeaderConvert = false;
            Dictionary<string, string> htblHeaderInfo = new Dictionary<string, string>();

            //Dictionary creation
            if (pobjQueryResultDetail.IsWithFM)
            {
                // For IsWithFM results, field names whose caption differs are collected as keys. A
                // repeated field name makes Dictionary.Add throw, outside the try below.
                for (int intIndex = 0; intIndex < pobjQueryResultDetail.AstrFieldList.Length; intIndex++)
                {
                    if (pobjQueryResultDetail.AstrFieldList[intIndex] != pobjQueryResultDetail.AstrFieldsCaptionsArray[intIndex])
                    {
                        htblHeaderInfo.Add(pobjQueryResultDetail.AstrFieldList[intIndex], pobjQueryResultDetail.AstrFieldsCaptionsArray[intIndex]);
                        blnHeaderConvert = true;
                    }
                }
            }
            if (pintXLRowIndex < 1)
            {
                return;
            }

            int intXLRowIndex = pintXLRowIndex;
            string strSheetAddress = null;
            IRange objRange = null;
            IFont ojbFont = null; //Font;
            IInterior objInterior = null; //Interior;
            string Result = string.Empty;
            try
            {

                foreach (DataRow dataRow in padrwMappedRows)
                {                   
                    Result = string.Empty;
                    if (dataRow[MapperDataFields.MappedColumn.ToString()] != null && dataRow[MapperDataFields.MappedColumn.ToString()].ToString().Length > 0)
                    {

                        string strMappedColumn = dataRow[MapperDataFields.MappedColumn.ToString()].ToString();
                        string strHeaderDescription = dataRow[MapperDataFields.FieldDesc.ToString()].ToString();
                        string strHeaderName = dataRow[MapperDataFields.FieldName.ToString()].ToString();
                        string strHeaderExpression = dataRow[MapperDataFields.Expression.ToString()].ToString();

                        if (blnHeaderConvert)
                        {
                            foreach (KeyValuePair<string, string> keyValuePair in htblHeaderInfo)
                            {
                                // Keys look like table.field. The text before the first dot is
                                // taken from the key, and the caption replaces both name and
                                // expression when the key equals that table plus this row's
                                // FieldName.
                                string strTable = keyValuePair.Key.ToString().Substring(0, keyValuePair.Key.IndexOf("."));
                                if (keyValuePair.Key.ToString() == strTable + "." + dataRow[MapperDataFields.FieldName.ToString()].ToString())
                                {
                                    strHeaderName = keyValuePair.Value.ToString();
                                    strHeaderExpression = keyValuePair.Value.ToString();
                                }
                            }
                        }

                        strSheetAddress = strMappedColumn + intXLRowIndex;

                        //Use the expression of the column or its name, followed by the description when available.
                        if (pToWriteFieldExpression)
                        {
                            Result = strHeaderExpression;
                        }
                        else
                        {
                            Result = strHeaderName;
                        }
                        if (!string.IsNullOrEmpty(strHeaderDescription))
                        {
                            Result = Result + "\n" + strHeaderDescription;
                        }

                        //Graphically Make The Header Look Better <Start>
                        objRange = mobjworkSheet.Cells[strSheetAddress].Range;
                        ojbFont = objRange.Font;
                        objInterior = objRange.Interior;

                        //Style LightBlue
                        if (Result.Length != 0)
                            objRange.Cells.Value = (Object)Result;

                        // Styling is applied even when the header text was empty and no value was
                        // written.
                        objInterior.Color = SpreadsheetGear.Drawing.Color.FromArgb(153, 204, 255);
                        ojbFont.Bold = true;
                        ojbFont.Size = 8.43f;
                        ojbFont.Name = "Tahoma";
                        ojbFont.ColorIndex = 0;
                        objRange.VerticalAlignment = VAlign.Top;
                        objRange.HorizontalAlignment = HAlign.Center;
                        objRange.WrapText = true;
                        //Graphically Make The Header Look Better <End>

                    }
                }
            }
            catch (Exception exp)
            {
                log.Error("Error in writing header information to the excel file", exp);
            }
        }

        /// <summary>
        /// Returns false at the first row whose first-column value is non-empty text; a range with
        /// a null value counts as empty. Only column 0 of the value array is examined, so a
        /// multi-column range is judged by its first column.
        /// </summary>
        protected override bool CheckRangeEmpty(string pstrRange)
        {
            IRange objRange = mobjworkSheet.Cells[pstrRange].Range;
            if (objRange.Value != null)
            {
                for (int intRowIndex = 0; intRowIndex < objRange.RowCount; intRowIndex++)
                {
                    object[,] values = (object[,])objRange.Value;
                    if (values[intRowIndex, 0] != null && !string.IsNullOrEmpty(values[intRowIndex, 0].ToString()))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        protected override void ExportDataArray(String[] pastrData, int pintRowNumber, String pstrExcelColumnName, ExportToExcelDataStructure pExportToExcelDataStructure, Boolean pblnUseHeaderColors, Boolean pblnWrapText, Boolean pblnAutoFitColumns)
        {
            throw new NotImplementedException();
        }

        protected override void AutoFitExcelColumnsByRange(object pobjRange)
        {
            ((IRange)pobjRange).Columns.AutoFit();
        }

        protected override object AddWorkSheet(object pobjWorkSheets, string pstrSheetName)
        {
            IWorksheet worksheet = (IWorksheet)mobjWorkbook.Worksheets.Add();
            worksheet.Name = pstrSheetName;
            return worksheet;
        }

        /// <summary>
        /// Each call creates a new workbook set: opened from DataSourceStream when one exists,
        /// otherwise a blank workbook. FullName is set to ResultFileName in both cases so that
        /// SaveAsWorksheet can choose the format. Any error is rethrown as ResultWriterException.
        /// </summary>
        protected override void OpenXLWorkBook()
        {
            try
            {

                if (DataSourceStream != null)
                {
                    mobjWorkbookSet = Factory.GetWorkbookSet();
                    mobjWorkbook = mobjWorkbookSet.Workbooks.OpenFromMemory(DataSourceStream);
                    mobjWorkbook.FullName = ResultFileName;
                }
                else
                {
                    mobjWorkbookSet = Factory.GetWorkbookSet();
                    mobjWorkbook = mobjWorkbookSet.Workbooks.Add();
                    mobjWorkbook.FullName = ResultFileName;
                }
            }
            catch (Exception e)
            {
                throw new ResultWriterException(e.Message);
            }
        }

        protected override void CreateXLObject()
        {
            throw new NotImplementedException();
        }

        protected override bool CheckXLEdit(string pstrCellAddress)
        {
            throw new NotImplementedException();
        }

        protected override void OpenExcelFile()
        {
            try
            {
                OpenXLWorkBook();
            }
            catch (Exception e)
            {
                throw new ResultWriterException(e.Message);
            }
        }

        protected override void Open()
        {
        }

        /// <summary>
        /// Writes the text from ResultWriter.GetLogString into the given range and styles it: bold
        /// Tahoma on a solid fill with dash-dot borders, top and centre aligned, wrapped, with row
        /// height 85 and column width 45. AutoFit runs last, after the fixed width is set.
        /// </summary>
        protected override void WriteLogColumn(object pobjRange, RunLogInfoStruct pRunLogInfoStruct)
        {
            IRange objRange = (IRange)pobjRange;
            IFont ojbFont = null; //Font;
            IInterior objInterior = null; //Interior;
            IBorders objBorders = null;

            //write the cell value
            objRange.Cells.Value = ResultWriter.GetLogString(pRunLogInfoStruct).ToString();

            //Format
            ojbFont = objRange.Font;
            objInterior = objRange.Interior;
            objBorders = objRange.Borders;

            objRange.Style.VerticalAlignment = VAlign.Top;
            objRange.Style.HorizontalAlignment = HAlign.Center;

            ojbFont.Color = SpreadsheetGear.Drawing.Color.FromArgb(0, 0, 255);

            ojbFont.Name = "Tahoma";

            ojbFont.Bold = Boolean.Parse("true");

            ojbFont.Size = 8.43f;


            objInterior.Color = SpreadsheetGear.Drawing.Color.FromArgb(255, 204, 0);


            objInterior.Pattern = Pattern.Solid;

            objBorders.LineStyle = LineStyle.SlantDashDot;


            objRange.RowHeight = double.Parse("85");


            objRange.ColumnWidth = double.Parse("45");


            objRange.WrapText = Boolean.Parse("true");


            AutoFitExcelColumnsByRange(pobjRange);
        }

        /// <summary>
        /// This Function writes the Excel Expression Header
        /// </summary>
        /// <param name="pstrExcelExpressionHeader"></param>
        /// <param name="pstrHeaderCell"></param>
        protected override void WriteExcelExpHeaders(string pstrExcelExpressionHeader, string pstrHeaderCell)
        {
            //Write Headers of the Excel Evalute Expression <Start>
            if (!string.IsNullOrEmpty(pstrExcelExpressionHeader))
            {
                // Reached only for non-empty header text; the header gets the same styling as the
                // mapper headers.
                IRange objRange = null;
                IFont objFont = null;
                IInterior objInterior = null;

                objRange = mobjworkSheet.Cells[pstrHeaderCell].Range;
                objFont = objRange.Font;
                objInterior = objRange.Interior;

                //Graphically Make it look better <Start>
                objRange.Cells.Value = (Object)pstrExcelExpressionHeader;
                // Style LightBlue
                objInterior.Color = SpreadsheetGear.Drawing.Color.FromArgb(153, 204, 255);
                objFont.Bold = true;
                objFont.Size = 8.43f;
                objFont.Name = "Tahoma";
                objFont.ColorIndex = 0;
                objRange.VerticalAlignment = VAlign.Top;
                objRange.HorizontalAlignment = HAlign.Center;
                objRange.WrapText = true;

                //Graphically Make it look better <End>

            }
        }

        /// <summary>
        /// Copies the first column of a typed two-dimensional array into a new object[pCount, 1] so
        /// that it can be assigned to a range. The type is matched by its upper-cased runtime name,
        /// so String[,] matches STRING[,]. String, double, Int16, Int32 and DateTime arrays are
        /// copied; any other type leaves every entry null. The source needs at least pCount rows.
        /// </summary>
        private object[,] GetObjectArrayForExcelSpreadSheet(object pobjData, int pCount)
        {
            object[,] arr = new object[pCount, 1];

            // Determine the type of pobjData
            Type t = pobjData.GetType();

            // Depending on the type of pobjData, treat the data
            // accordingly.
            switch (t.Name.ToUpper())
            {
                case "STRING[,]":
                    string[,] sArr = (string[,])pobjData;
                    for (int i = 0; i < pCount; i++)
                    {
                        arr[i, 0] = sArr[i, 0];
                    }
                    break;
                case "DOUBLE[,]":
                    double[,] dArr = (double[,])pobjData;
                    for (int i = 0; i < pCount; i++)
                    {
                        arr[i, 0] = dArr[i, 0];
                    }
                    break;
                case "INT16[,]":
                    Int16[,] i16Arr = (Int16[,])pobjData;
                    for (int i = 0; i < pCount; i++)
                    {
                        arr[i, 0] = i16Arr[i, 0];
                    }
                    break;
                case "INT32[,]":
                    int[,] i32Arr = (int[,])pobjData;
                    for (int i = 0; i < pCount; i++)
                    {
                        arr[i, 0] = i32Arr[i, 0];
                    }
                    break;
                case "DATETIME[,]":
                    DateTime[,] dtArr = (DateTime[,])pobjData;
                    for (int i = 0; i < pCount; i++)
                    {
                        arr[i, 0] = dtArr[i, 0];
                    }
                    break;

            }

            return arr;
        }
    }
}

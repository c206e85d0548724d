using System;
using System.Collections;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

using log4net;

using Talberen.Athena.AthenaEngine.AppOptions;
using Talberen.Athena.AthenaEngine.Component;
using Talberen.Athena.AthenaEngine.Extractor;
using Talberen.Athena.AthenaEngine.Resource;
using Talberen.Athena.AthenaEngine.ShuttleQuery;
using System.Text.RegularExpressions;

namespace Talberen.Athena.AthenaEngine.QueryResultWriter
{
    /// <summary>
    /// This class is a specialized writer object for Excel documents which provides
    /// support to a generic caller which may
    /// </summary>
    public abstract class ExcelWriter : ResultWriter
    {


        #region Constants

        /// <summary>
        /// Maximum column count for xl2007.
        /// </summary>
        public static readonly int Xl2007ColumnCount = 16384;


        /// <summary>
        /// Maximum column count for xl2003.
        /// </summary>
        public static readonly int Xl2003ColumnCount = 256;


        /// <summary>
        /// Maximum row count for xl2007.
        /// </summary>
        public static readonly int Xl2007RowCount = 1048576;


        /// <summary>
        /// Maximum row count for xl2003.
        /// </summary>
        public static readonly int Xl2003RowCount = 65536;

        /// <summary>
        /// Logger for the excel writer
        /// </summary>
        protected static readonly ILog log = LogManager.GetLogger(typeof(ExcelWriter));

        #endregion

        #region Interop Constants

        protected const short XLLeft = -4131;
        protected const short XLTop = -4160;
        protected const short XLCenter = -4108;
        protected const short XLBottom = -4107;
        protected const short XLRight = -4152;
        protected const float FontSize = 8.43f;
        protected const Int16 XlGeneral = 1;
        protected const short XlOpenXMLTemplate = 54;
        protected const short XlOpenXMLTemplateMacroEnabled = 53;
        protected const short XlTemplate8 = 17;
        protected const short XlUnderlineStyleSingle = unchecked((short)0x2);
        protected const int XlUnderlineStyleNone = -4142;
        protected const short XlPatternSolid = unchecked((short)0x1);
        protected const short XlPatternNone = -4142;
        protected const short XlContinuousLineStyle = 1;
        protected const short XlThinWeight = 2;
        protected const int XlAutomaticColorIndex = -4105;
        protected const int XlByRows = 1;
        protected const int XlPart = 2;
        protected const int XlSheetHidden = 0;
        protected const int XlSheetVeryHidden = 2;
        protected const int XlSheetVisible = -1;
        protected const int XLMinimizedWindow = -4140;

        #endregion


        /// <summary>
        /// Defines the type of column dumping strategy, the object will be used to decide when the rowchunk for dumping
        /// data should be modified and when data dumping should be continued on the same coloumn
        /// </summary>
        private struct ColumnStrategy
        {
            #region public Member variables
            /// <summary>
            /// Number of rows to dump at one time so that the total size of data which is
            /// being dumped should not be more than the available excel memory
            /// </summary>
            public int RowsToDumpAtOneTime;
            /// <summary>
            /// Indicates whether to wait for the next chunk of rows or proceed further for current column
            /// </summary>
            public bool BreakBeforeDumpingColumn;
            #endregion

        };

        /// <summary>
        /// Denotes from where the excel file is being opened
        /// </summary>
        protected enum OpeningXLFrom
        {
            None = 0,
            Run = 1,
            Preview = 2,
            LaunchApplication = 3,
        }


        #region Public Data Members
        /// <summary>
        /// additional mapper data is being supplied to writer for adding extra worksheets
        /// </summary>
        protected bool mblnAddWorksheet;
        //Check variable to check if there is an excel instance already open

        protected bool mblnAppAlreadyOpen;

        /// <summary>
        /// Start row for the purpose of exporting
        /// </summary>
        protected int _startRow;

        /// <summary>
        /// Specifies whether the excel file is in read only mode
        /// </summary>
        protected bool _readOnly;

        /// <summary>
        /// Specifies whether to write header in excel file
        /// </summary>
        protected bool _toWriteHeaders;

        /// <summary>
        /// To be used when open a new workbook in Excel
        /// </summary>
        protected System.Globalization.CultureInfo objCurrentCultureInfo = DataFormatting.OSCulture;

        /// <summary>
        /// Supported normalization culture for CreateWM Csv Files
        /// </summary>
        protected System.Globalization.CultureInfo objCulture_en_US = new System.Globalization.CultureInfo("en-US");

        /// <summary>
        /// Checks for whether excel is Busy or not
        /// </summary>
        protected bool _isExcelBusy;

        /// <summary>
        /// Status of the number of rows available in the excel after truncation
        /// </summary>
        protected int _noOfRecAfterTruncation = -1;

        /// <summary>
        /// Helps in calculating total no of row in excel
        /// </summary>
        protected int _dataTransformationStartRow;
        protected OpeningXLFrom mOpeningXLFrom;

        /// <summary>
        /// To Check whether CSV file has row count greater than Excel row limit
        /// </summary>
        public bool ExcelRowLimitExceeded { get; set; }

        /// <summary>
        /// To track the row count if there is an exception during CSV write
        /// </summary>
        public int WriteReportLimitExceededCount { get; set; }

        #endregion


        #region ctor
        public ExcelWriter() : base() { objCulture_en_US.NumberFormat.NumberDecimalSeparator = "."; objCulture_en_US.NumberFormat.NumberGroupSeparator = ","; }

        #endregion

        #region Public properties

        /// <summary>
        /// Start row for the purpose of exporting data
        /// </summary>
        public int StartRow
        {
            get
            {
                return _startRow;
            }
            set
            {
                // Setting the same value does not mark the query data as changed. Only a real
                // change sets the flag.
                if (value != _startRow)
                {
                    AthenaQuery.QueryDataCanged = true;
                }
                _startRow = value;
            }
        }

        /// <summary>
        /// Specifies whether the excel file is in read only mode or not
        /// </summary>
        public bool ReadOnly
        {
            get
            {
                return _readOnly;
            }
        }

        /// <summary>
        /// Specifies whether to write header in excel file or not
        /// </summary>
        public bool ToWriteHeaders
        {
            get
            {
                return _toWriteHeaders;
            }
            set
            {
                _toWriteHeaders = value;
            }
        }

        /// <summary>
        /// The status of the number of rows available in the excel after truncation
        /// </summary>
        public int NoOfRecAfterTruncation
        {
            get { return _noOfRecAfterTruncation; }
            set { _noOfRecAfterTruncation = value; }
        }

        /// <summary>
        /// Checks if Excel is Busy or not
        /// </summary>
        public bool IsExcelBusy
        {
            get { return _isExcelBusy; }
            set { _isExcelBusy = value; }
        }


        #endregion

        #region public functions

        #region Abstract Functions Copied From Original File

        /// <summary>
        /// Open the work sheet specified by the user, if not specified then work sheet 1 should be taken
        /// </summary>
        public abstract void OpenWorkSheet();

        /// <summary>
        /// Creates new work sheet if work sheet name specified is not there
        /// </summary>
        /// <returns></returns>
        public abstract bool WorkSheetExists();

        /// <summary>
        /// Export the result data to the excel file with specified file name and sheet
        /// name as specified by the user
        /// </summary>
        /// <param name="pobjQueryResultDetail">Result data</param>
        /// <param name="pdtbMapperData">The data containing the table information</param>
        /// <param name="pobjAdvanceRunInfo">AdvanceRunInfo object</param>
        /// <returns>boolean denoting successful completion</returns>
        public abstract override bool WriteReport(QueryResultDetail pobjQueryResultDetail, DataTable pdtbMapperData,
            AdvanceRunInfo pobjAdvanceRunInfo);

        /// <summary>
        /// Writes excel formula to the respective row
        /// </summary>
        /// <param name="pdtMapperData">The datatable containing the mapper data</param>
        /// <param name="pintNumberOfRecords">Number of records</param>
        public abstract void WriteExcelFormulas(DataTable pdtMapperData, int pintNumberOfRecords);

        /// <summary>
        /// Performs the finishing tasks like logging and saving excel file with the changes made
        /// </summary>
        /// <param name="pIsSaveAndCloseSelected">Save and close option to close the open files</param>
        /// <param name="pRunLogInfoStruct">Object containing the info about the log</param>
        /// <param name="blnMinimize">To minimize the excel window</param>
        public abstract override void PerformFinishingTasks(bool pIsSaveAndCloseSelected, RunLogInfoStruct pRunLogInfoStruct, bool blnMinimize);

        /// <summary>
        /// Find and replace certain string in Range
        /// </summary>
        /// <param name="objRange">Excel range on which find and replace is to be applied</param>
        /// <param name="replaceWhat">Target string to be replaced</param>
        /// <param name="replacement">Updated string</param>
        public abstract void ReplaceOnRange(object objRange, string replaceWhat, string replacement);

        /// <summary>
        /// Opens the result excel file
        /// </summary>
        /// <param name="blnLaunchFile">Specifies whether to launch excel file, set to false while doing batch run, Preview, build mapping result preview</param>
        /// <param name="blnMinimize">Specifies whether the excel window needs to be minimized or not</param>
        public abstract override void OpenResultFile(bool blnLaunchFile, bool blnMinimize);

        /// <summary>
        /// To be used to 'Release' the remaining excel resources
        /// </summary>
        public abstract void CleanUp();

        /// <summary>
        /// To be used to 'Release' the remaining excel resources
        /// </summary>
        /// <param name="pblnCloseExcel">If true then method closes the excel instance that was opened for this API object</param>
        public abstract void CleanUp(bool pblnCloseExcel);

        /// <summary>
        /// To be used to close an open workbook
        /// </summary>
        /// <param name="pblnSaveChanges">Specifies whether saves the changes before closing the workbook</param>
        /// <param name="pstrFilename">Specifies the name of the file</param>
        public abstract void CloseBook(bool pblnSaveChanges, string pstrFilename);

        /// <summary>
        /// To be used to release the excel resources associated with this object
        /// </summary>
        /// <param name="pblnCloseApplicationinEnd">If true then application instance is closed as this function does the last operation of releasing all remaining resources</param>
        public abstract void Close(bool pblnCloseApplicationinEnd);

        /// <summary>
        /// Saves the worksheet with the file name specified
        /// </summary>
        /// <param name="tmpName">Name of the file</param>
        public abstract void SaveAsWorksheet(string tmpName);

        /// <summary>
        /// launches either Excel instance for viewing results or individual column statistics
        /// </summary>
        /// <param name="pstrFileName">Filename to load up</param>
        /// <param name="pstrSheetName">Sheet to load up</param>
        /// <param name="blnMinimize">Window minimize</param>
        public abstract void LaunchApplication(string pstrFileName, string pstrSheetName, bool blnMinimize);

        /// <summary>
        /// Used to color specific rows
        /// </summary>
        /// <param name="pintIndexToBeColoured">Index of rows to be colored</param>
        /// <param name="pintNumberOfColumns">Total number of columns present in the excel file</param>
        public abstract void ColorSpecificRows(ArrayList pintIndexToBeColoured, int pintNumberOfColumns);

        /// <summary>
        /// It creates the new Excel Report for the data exported from any point in result set
        /// </summary>
        /// <param name="pdtExport">it's a datatable with exportable data</param>
        /// <param name="pastrCustomHeaders">Custom headers to be replaced with result column captions</param>
        /// <param name="plnUseCustomHeaders">specifies whether to use custom headers</param>
        /// <param name="pblnUseColoredHeaders">to color the header cell</param>
        public abstract void ExportDataTableToExcel(DataTable pdtExport, string[] pastrCustomHeaders, bool plnUseCustomHeaders, bool pblnUseColoredHeaders);

        /// <summary>
        /// Used to prompt message about data existence warning
        /// </summary>
        /// <param name="pdtMapperData">Datatable containing mapper data</param>
        /// <param name="plngNumberOfRows">Number of rows excel writer will be dumping the data into</param>
        public abstract override bool DataExistenceWarning(DataTable pdtMapperData, long plngNumberOfRows);

        /// <summary>
        /// Gets the values of a column within a row range of an excel sheet
        /// </summary>
        /// <param name="pstrFilename">Excel file name</param>
        /// <param name="pstrSheetName">Sheet name</param>
        /// <param name="pstrColumnName">Column name</param>
        /// <param name="pintStartRow">Start row</param>
        /// <param name="pintEndRow">End row</param>
        /// <returns>List of values</returns>
        public abstract ArrayList GetCriteriaValues(string pstrFilename, string pstrSheetName, string pstrColumnName, int pintStartRow, int pintEndRow);
        #endregion

        #endregion


        #region protected functions

        #region Abstract Functions Copied From Original File

        /// <summary>
        /// Clears the result destination of existing query results
        /// </summary>
        /// <param name="pdtMapperData">MapperData needed for make up of the result destination</param>
        protected abstract override void ClearResultDestination(DataTable pdtMapperData);

        /// <summary>
        /// Writes the mapper header in the excel file
        /// </summary>
        /// <param name="pobjQueryResultDetail">ResultDetail object</param>
        /// <param name="padrwMappedRows">Rows containing the mapped headers in the mapper data</param>
        /// <param name="pintXLRowIndex">Row index where it has to start writing the header</param>
        protected abstract void WriteMapperHeader(QueryResultDetail pobjQueryResultDetail, DataRow[] padrwMappedRows, int pintXLRowIndex, bool pToWriteFieldExpression);

        /// <summary>
        /// to check whether the range  is empty or not
        /// </summary>
        /// <param name="pstrRange">range</param>
        /// <returns>false if not empty</returns>
        protected abstract bool CheckRangeEmpty(string pstrRange);

        protected abstract void ExportDataArray(string[] pastrData, int pintRowNumber, string pstrExcelColumnName, ExportToExcelDataStructure pExportToExcelDataStructure, bool pblnUseHeaderColors, bool pblnWrapText, bool pblnAutoFitColumns);

        protected abstract void AutoFitExcelColumnsByRange(object pobjRange);

        protected abstract object AddWorkSheet(object pobjWorkSheets, string pstrSheetName);

        protected abstract void OpenXLWorkBook();

        protected abstract void CreateXLObject();

        protected abstract bool CheckXLEdit(string pstrCellAddress);

        protected abstract void OpenExcelFile();

        /// <summary>
        /// Sets the external references of workbook
        /// </summary>
        protected abstract void Open();

        protected abstract void DisplaySheetInExcel(bool blnDisplay, bool blnMinimize);

        protected abstract void WriteLogColumn(object pobjRange, RunLogInfoStruct pRunLogInfoStruct);

        protected abstract void WriteExcelExpHeaders(string pstrExcelExpressionHeader, string pstrHeaderCell);
        #endregion

        #endregion 

        #region Static Functions

        /// <summary>
        /// Validates the extension of the result file
        /// </summary>
        /// <returns>Returns true if the extension validation succeeded otherwise returns false</returns>
        public override bool CheckExtension()
        {
            bool blnRetValue = false;

            string strUpperFileName = ResultFileName.Trim().ToUpper();
            string strAppExcelVersion = MsOfficeStructure.Instance.Version;
            // A name that is only ".XLS", or that ends in a backslash followed by ".XLS", has no
            // file name part and is rejected. The .xls extension is accepted for any Office
            // version.
            if (strUpperFileName.EndsWith(".XLS") && !strUpperFileName.EndsWith("\\.XLS") && strUpperFileName.Length != 4)
            {
                blnRetValue = true;
            }
            else if (strAppExcelVersion.StartsWith("12") || strAppExcelVersion.StartsWith("14") || strAppExcelVersion.StartsWith("15") || strAppExcelVersion.StartsWith("16"))
            {
                //To check whether office 2007 or office 2010 is installed
                if (strUpperFileName.EndsWith(".XLSX") && !strUpperFileName.EndsWith("\\.XLSX") && strUpperFileName.Length != 5)
                {
                    blnRetValue = true;
                }
                else if (strUpperFileName.EndsWith(".XLSM") && !strUpperFileName.EndsWith("\\.XLSM") && strUpperFileName.Length != 5)
                {
                    blnRetValue = true;
                }
            }

            return blnRetValue;
        }

        /// <summary>
        /// Validates the log cell column number and row number
        /// </summary>
        /// <param name="pstrLog">Log cell entered by user</param>
        /// <param name="pintRowNumber">Out parameter represents row number</param>
        /// <param name="pintColumnNumber">Out parameter represents excel compatible column number</param>
        /// <returns>Returns true if the log cell validation succeeded otherwise returns false</returns>
        public static bool ValidateLogCell_Column(string pstrLog, out int pintRowNumber, out int pintColumnNumber)
        {
            pintColumnNumber = -1;
            pintRowNumber = -1;
            // The input must be one or more letters followed by optional digits. A bare column
            // such as "C" is accepted, and its row stays -1.
            const string strregExp = @"^([a-zA-Z]+)([0-9]*)$";
            var regExp = new Regex(strregExp);
            

            if (regExp.IsMatch(pstrLog))
            {
                int intCount = 0;
                // Counts the leading letters; the regex guarantees that everything after them is
                // digits.
                foreach (char c in pstrLog)
                {
                    if (!char.IsLetter(c))
                    {
                        break;
                    }
                    intCount++;
                }
                string strCellName = string.Empty;
                int intRowNumber = 0;

                try
                {
                    strCellName = pstrLog.Substring(0, intCount);
                    int intColumnNumber = GetColumnNumber(strCellName);
                    pintColumnNumber = intColumnNumber;
                    if (intCount < pstrLog.Length)
                    {
                        intRowNumber = Convert.ToInt32(pstrLog.Substring(intCount, (pstrLog.Length - intCount)));
                        pintRowNumber = intRowNumber;
                    }
                    //checks if the column of the log cell is valid
                        if (intColumnNumber < 0)
                        return false;
                    return true;

                }
                catch (Exception ex)
                {
                    log.Error("Error occurred in validating the log cell value :" + pstrLog, ex);
                    if(ex is ArgumentOutOfRangeException)
                    {
                    intRowNumber = -1;
                    } 
                }
                // This point is reached after a conversion error, such as a digit run too long for
                // Int32. The error is logged and the method still reports a match, and the out
                // values keep whatever was assigned before the failure.
                return true;
            }
            return false;
        }


        #endregion

        #region public Functions Copied From Original File
        /// <summary>
        /// Gets the writer data
        /// </summary>
        /// <returns>A datatable containing the information related to the QueryWriter</returns>
        public override DataTable GetWriterData()
        {
            //Create datatable object to store excel writer info.
            DataTable dtWriterData = new DataTable(ShuttleQueryTableName.ResultWriterData.ToString());
            dtWriterData.Columns.Add(ExcelWriterRunDataColumns.ResultFilePath.ToString(), typeof(string));
            dtWriterData.Columns.Add(ExcelWriterRunDataColumns.ResultSource.ToString(), typeof(string));
            dtWriterData.Columns.Add(ExcelWriterRunDataColumns.StartRow.ToString(), typeof(Int32));
            dtWriterData.Columns.Add(ExcelWriterRunDataColumns.LogCell.ToString(), typeof(string));

            DataRow drwExcelWriterData = dtWriterData.NewRow();
            drwExcelWriterData[ExcelWriterRunDataColumns.ResultFilePath.ToString()] = ResultFileName;
            drwExcelWriterData[ExcelWriterRunDataColumns.ResultSource.ToString()] = ResultDestination;
            drwExcelWriterData[ExcelWriterRunDataColumns.StartRow.ToString()] = _startRow;
            drwExcelWriterData[ExcelWriterRunDataColumns.LogCell.ToString()] = LogCellOrColumn;

            dtWriterData.Rows.Add(drwExcelWriterData);

            return dtWriterData;
        }

        /// <summary>
        /// Validates various properties of this Excel writer.
        /// Throws ResultWriterException with proper message if any validation fails   
        /// </summary>
        public override void ValidateResultWriter()
        {
            // Thread cultures are set from the application language first, so the resource
            // messages built below come out in that language.
            string strarrayCurrentculture = AppDefaultsOptions.GetLocale(ApplicationOptions.Instance.ApplicationDefault.DefaultLaunguage);
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(strarrayCurrentculture);
            System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(strarrayCurrentculture);
            string strErrorMessage = string.Empty;

            if (string.IsNullOrEmpty(ResultFileName))
            {
                throw new ResultWriterException(AthenaEngineResource.QR_IDM_ResultFileNameBlank);
            }

            // The open source is recorded as Run before any workbook is opened.
            mOpeningXLFrom = OpeningXLFrom.Run;

            // The extension and sheet-name checks form an else-if chain. Only the first failure
            // among them is reported, and the workbook is opened only after all of them pass.
            if (!CheckExtension())
            {
                strErrorMessage = strErrorMessage +
                                  string.Format(AthenaEngineResource.QR_IDM_ResultFileExtnNotValid, ResultFileName) + "\n";
            }
            else if (ResultDestination.Length == 0)
            {
                strErrorMessage = strErrorMessage + AthenaEngineResource.QR_IDM_EXCEL_SheetBlank + "\n";
            }
            else if (!ValidateSheetName())
            {
                strErrorMessage = strErrorMessage +
                                  string.Format(AthenaEngineResource.QR_IDM_EXCEL_SheetInvalid, ResultDestination) +
                                  "\n";
            }
            else
            {
                // Open and OpenExcelFile must run before the worksheet checks below, which operate
                // on the opened workbook.
                Open();
                OpenExcelFile();

                if (File.Exists(ResultFileName))
                {
                    // check if the sheet exist
                    if (!WorkSheetExists())
                    {
                        strErrorMessage = strErrorMessage +
                                          string.Format(AthenaEngineResource.QR_IDM_EXCEL_SheetNotFoundInFile,
                                              ResultDestination, ResultFileName);
                    }
                }
                else
                {
                    // Remote http or https files cannot be created here, so a missing remote file
                    // is an error rather than a file to create.
                    if (IsServerFile_ES(ResultFileName))
                    {
                        strErrorMessage = strErrorMessage +
                                          string.Format(AthenaEngineResource.QR_IDM_ResultFileNameNotExist,
                                              ResultFileName) + "\n";
                    }
                    else
                    {
                        string strDataFileDriveName = Path.GetDirectoryName(ResultFileName);
                        if (!Directory.Exists(strDataFileDriveName))
                        {
                            // A file name with no directory part yields an empty directory name
                            // and gets its own message.
                            if (strDataFileDriveName.Trim().Length == 0)
                            {
                                strErrorMessage = strErrorMessage + AthenaEngineResource.QR_IDM_NoPathExists;
                            }
                            else
                            {
                                strErrorMessage = strErrorMessage +
                                                  string.Format(AthenaEngineResource.QR_IDM_Path_NotExists,
                                                      strDataFileDriveName) + "\n";
                            }
                        }
                        else
                        {
                            // create a new Excel File
                            OpenWorkSheet();
                            SaveAsWorksheet(ResultFileName);
                            ToWriteHeaders = true;
                        }
                    }
                }

                if (!string.IsNullOrEmpty(LogCellOrColumn))
                {
                    int intEndRowNumber = 0;
                    int intColumnNumber = 0;

                     bool isFormatcorrect=ValidateLogCell_Column(LogCellOrColumn, out intColumnNumber,out intEndRowNumber);
                     if (isFormatcorrect)
                     {
                         if (!ValidateExcelColumn(intEndRowNumber, intColumnNumber))
                             strErrorMessage = strErrorMessage + AthenaEngineResource.QR_IDM_LogColumnOutOfRange;
                     }
                     else
                     {                       
                         strErrorMessage = strErrorMessage + AthenaEngineResource.QR_IDM_SpecifyValidLog;
                     }
                }
            }

            //Throwing exception to caller if some validation fails
            if (strErrorMessage.Length != 0)
            {
                //Closing excel object instance since there was error is validation stage and
                //this instance will not be destroyed on it's own
                CleanUp();

                throw new ResultWriterException(strErrorMessage);
            }
        }

        /// <summary>
        /// Validates that the log column has not been mapped
        /// </summary>
        /// <param name="pdtMapperData">Mapper Data</param>
        /// <param name="pstrLogColumn">User entered Log Column</param>
        public override void ValidateIfLogColumnMapped(DataTable pdtMapperData, string pstrLogColumn)
        {
            if (pstrLogColumn.Trim().Length > 0)
            {
                string strActualLogColumn = string.Empty;
                int intCounter;
                char charLetter;

                //Get the Pure Excel Log Column, Ignore the start Row Number
                for (intCounter = 0; intCounter < pstrLogColumn.Length; intCounter++)
                {
                    charLetter = pstrLogColumn[intCounter];
                    if (char.IsDigit(charLetter))
                    {
                        break;
                    }
                    strActualLogColumn = strActualLogColumn + charLetter;
                }
                string strResultExcelColumn;

                foreach (DataRow drwMapperData in pdtMapperData.Rows)
                {
                    //Comparison should be case insensitive                    
                    if (drwMapperData[MapperDataFields.MappedColumn.ToString()].ToString().ToUpper() ==
                        strActualLogColumn.ToUpper())
                    {
                        throw new Exception(AthenaEngineResource.QR_IDM_LogColContainsData);
                    }
                    if (!string.IsNullOrEmpty(drwMapperData[MapperDataFields.ExcelExpression.ToString()].ToString()) &&
                        !string.IsNullOrEmpty(drwMapperData[MapperDataFields.EvaluatedColumn.ToString()].ToString()))
                    {
                        // "$" is removed from absolute references before the column is read, so
                        // "$D$5" becomes "D5" and then "D".
                        strResultExcelColumn =
                            GetCellColumnName(drwMapperData[MapperDataFields.EvaluatedColumn.ToString()].ToString().Replace("$", string.Empty));
                        if (!string.IsNullOrEmpty(strResultExcelColumn) &&
                            strResultExcelColumn.ToUpper() == strActualLogColumn.ToUpper())
                        {
                            throw new Exception(AthenaEngineResource.QR_IDM_LogColContainsExcelExpression);
                        }
                    }
                }
            }
        }



        /// <summary>
        /// Populates the writer DataTable from the passed DataTable argument
        /// </summary>
        /// <param name="pdtWriterData">WriterData being passed</param>
        public override void PopulateWriterProperty(DataTable pdtWriterData)
        {
            // Only the first row is read. A missing column leaves the corresponding property
            // unchanged.
            if (pdtWriterData != null && pdtWriterData.Rows.Count != 0)
            {
                if (pdtWriterData.Columns.IndexOf(ExcelWriterRunDataColumns.ResultFilePath.ToString()) != -1)
                {
                    if (pdtWriterData.Rows[0][ExcelWriterRunDataColumns.ResultFilePath.ToString()] != null || pdtWriterData.Rows[0][ExcelWriterRunDataColumns.ResultFilePath.ToString()] == DBNull.Value)
                    {
                        ResultFileName = pdtWriterData.Rows[0][ExcelWriterRunDataColumns.ResultFilePath.ToString()].ToString();
                    }
                }

                if (pdtWriterData.Columns.IndexOf(ExcelWriterRunDataColumns.ResultSource.ToString()) != -1)
                {
                    if (pdtWriterData.Rows[0][ExcelWriterRunDataColumns.ResultSource.ToString()] != null || pdtWriterData.Rows[0][ExcelWriterRunDataColumns.ResultSource.ToString()] == DBNull.Value)
                    {
                        ResultDestination = pdtWriterData.Rows[0][ExcelWriterRunDataColumns.ResultSource.ToString()].ToString();
                    }
                }
                if (pdtWriterData.Columns.IndexOf(ExcelWriterRunDataColumns.StartRow.ToString()) != -1)
                {
                    if (pdtWriterData.Rows[0][ExcelWriterRunDataColumns.StartRow.ToString()] != null || pdtWriterData.Rows[0][ExcelWriterRunDataColumns.StartRow.ToString()] == DBNull.Value)
                    {
                        // A start row that is not a whole number sets _startRow to 0, because
                        // TryParse zeroes its out value on failure.
                        Int32.TryParse(pdtWriterData.Rows[0][ExcelWriterRunDataColumns.StartRow.ToString()].ToString(), out _startRow);
                    }
                }
                if (pdtWriterData.Columns.IndexOf(ExcelWriterRunDataColumns.LogCell.ToString()) != -1)
                {
                    if (pdtWriterData.Rows[0][ExcelWriterRunDataColumns.LogCell.ToString()] != null || pdtWriterData.Rows[0][ExcelWriterRunDataColumns.LogCell.ToString()] == DBNull.Value)
                    {
                        LogCellOrColumn = pdtWriterData.Rows[0][ExcelWriterRunDataColumns.LogCell.ToString()].ToString();
                    }
                }
            }
        }
        #endregion

        #region Support Functions Copied From Original File

        /// <summary>
        /// Function to get the total number of records in an excel file
        /// </summary>
        /// <param name="pobjExcelWriter">ExcelWriter instance</param>
        /// <returns>The number of rows in the respective excel file</returns>
        public static int ExcelResultFileRowCount(ExcelWriter pobjExcelWriter)
        {
            int intNumberOfRecords = 0;
            try
            {
                // The application's row count is used only for extensions other than .xls, .xlsx
                // and .xlsm. Any error is logged, and 0 is returned.
                intNumberOfRecords = Convert.ToInt32(MsOfficeStructure.Instance.RowCount);
                if (Path.GetExtension(pobjExcelWriter.ResultFileName).ToUpper() == ".XLSX" || Path.GetExtension(pobjExcelWriter.ResultFileName).ToUpper() == ".XLSM")
                {
                    intNumberOfRecords = Xl2007RowCount;
                }
                else if (Path.GetExtension(pobjExcelWriter.ResultFileName).ToUpper() == ".XLS")
                {
                    intNumberOfRecords = Xl2003RowCount;
                }
            }
            catch (Exception ex)
            {
                log.Error("Error in getting the total number of rows in current excel file.", ex);
            }

            return intNumberOfRecords;
        }

        /// <summary>
        /// returns column name (letter)
        /// </summary>
        /// <param name="intCol">column number</param>
        /// <returns>column name (letter)</returns>
        public static string GetColumnName(int intCol)
        {
            string strLetters = "";
            while (intCol > 0)
            {
                intCol -= 1;
                // This is bijective base-26 with no zero digit; subtracting 1 first maps 1 to "A"
                // and 26 to "Z". For example, 28 gives 27 % 26 = 1 ("B"), then 27 / 26 = 1, which
                // gives "A", so the result is "AB". A value of 0 or less gives an empty string.
                strLetters = Convert.ToChar(65 + (intCol % 26)) + strLetters;
                intCol /= 26;
            }
            return strLetters;
        }

        /// <summary>
        /// converts string character column index to int
        /// </summary>
        /// <param name="colCharIndex">string column index</param>
        /// <returns>int column index</returns>
        public static int GetColumnNumber(string colCharIndex)
        {
            char char1;
            char char2;
            char char3;
            int intRetValue = -1;
            int intTot;
            int intLen;

            // Any non-letter, including a space, returns -1 before trimming takes place.
            foreach (char c in colCharIndex)
            {
                if (!Char.IsLetter(c))
                {
                    intRetValue = -1;
                    return intRetValue;
                }
            }

            char1 = ' ';
            char2 = ' ';
            char3 = ' ';
            intTot = -1;
            // Names of length 0 or longer than three letters match no case, so intTot stays at -1.
            intLen = colCharIndex.Trim().Length;
            colCharIndex = colCharIndex.Trim().ToUpper();

            switch (intLen)
            {
                case 1:
                    char1 = Convert.ToChar(colCharIndex.Substring(0, 1));
                    intTot = char1 - 64;
                    break;
                case 2:
                    char1 = Convert.ToChar(colCharIndex.Substring(0, 1));
                    char2 = Convert.ToChar(colCharIndex.Substring(1, 1));
                    intTot = char1 - 64;
                    intTot = intTot * 26;
                    intTot = intTot + (char2 - 64);
                    break;
                case 3:
                    char1 = Convert.ToChar(colCharIndex.Substring(0, 1));
                    char2 = Convert.ToChar(colCharIndex.Substring(1, 1));
                    char3 = Convert.ToChar(colCharIndex.Substring(2, 1));
                    // Each letter is worth its alphabet position, and position is multiplied by 26
                    // per place. For example, "XFD" gives (24*26 + 6)*26 + 4 = 16384, the last
                    // xl2007 column.
                    intTot = char1 - 64;
                    intTot = intTot * 26;
                    intTot = intTot + (char2 - 64);
                    intTot = intTot * 26;
                    intTot = intTot + (char3 - 64);
                    break;
            }

            // Three-letter names beyond "XFD" are rejected the same way as invalid input.
            if (intTot > Xl2007ColumnCount)
            {
                return -1;
            }

            return intTot;
        }

        /// <summary>
        /// Finds the row from which the mapped columns are empty and data can be dumped
        /// </summary>
        /// <param name="pastrMappedColumns">Mapped excel columns</param>
        /// <param name="pintStartRow">Row from which the search starts</param>
        /// <returns>Row index to start dumping data, 0 if the sheet limit is reached</returns>
        public int GetIndexOfRowToStartDumpingData(string[] pastrMappedColumns, int pintStartRow)
        {
            int intCount = 0;
            bool blnLoop = false;
            int intRowCount = pintStartRow;
            int intMappedColumns = 0;

            if (pastrMappedColumns != null)
            {
                intMappedColumns = pastrMappedColumns.Length;
            }

            // Rows are probed in blocks of six (row to row+5) for every mapped column. The next
            // probe starts at row+5, so consecutive blocks share one row.
            do
            {
                intCount = 0;
                foreach (string strColumn in pastrMappedColumns)
                {
                    int intEndRow = intRowCount + 5;
                    // If a block would pass the application's row limit, 0 is returned to signal
                    // that no free area exists.
                    if (intEndRow > MsOfficeStructure.Instance.RowCount)
                        return 0;
                    string strRange = strColumn + intRowCount + ":" + strColumn + intEndRow;

                    // A non-empty block in any column abandons this row position and moves five
                    // rows further down.
                    if (CheckRangeEmpty(strRange) == false)
                    {
                        break;
                    }

                    intCount++;
                }
                // The offset is added even after a successful pass, so the returned row is five
                // past the start of the first all-empty block. For example, starting at 2 with
                // rows 2 to 7 empty, the result is 7.
                intRowCount = intRowCount + 5;

            } while (!(intCount == intMappedColumns || blnLoop));

            // An empty column array satisfies the loop at once, because 0 == 0, and returns the
            // start row plus 5.
            return intRowCount;
        }

        /// <summary>
        /// Converts the mapper infomation to array of mapped column 
        /// </summary>
        /// <param name="pdtMapperData">Mapper Info table</param>
        /// <returns>Array of mapped columns</returns>
        public static string[] GetMappedColumnsArray(DataTable pdtMapperData)
        {
            string strValue = string.Empty;
            foreach (DataRow drMapperRow in pdtMapperData.Rows)
            {
                strValue = strValue + drMapperRow[MapperDataFields.MappedColumn.ToString()] + ",";
            }
            // Empty mapped-column cells are dropped from the result, so the array can be shorter
            // than the row count.
            return strValue.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
        }

        #endregion
        #region Other Support Functions From ExcelResultWriter

        protected static object Get2DArrayForExcel(int totalDataRows, Type type)
        {
            switch (type.Name.ToUpper())
            {
                // Arrays are n rows by 1 column, so each mapped column is transferred as one
                // block. Decimal is held as double and Byte as short. Both the element type name
                // and the array type name are accepted, and any other type falls back to string.
                case "DECIMAL[,]":
                case "DECIMAL":
                    double[,] decimalArray = new double[totalDataRows, 1];
                    return decimalArray;
                case "STRING[,]":
                case "STRING":
                    string[,] stringArray = new string[totalDataRows, 1];
                    return stringArray;
                case "DOUBLE[,]":
                case "DOUBLE":
                    double[,] doubleArray = new double[totalDataRows, 1];
                    return doubleArray;
                case "INT16[,]":
                case "INT16":
                    short[,] shortArray = new short[totalDataRows, 1];
                    return shortArray;
                case "INT32[,]":
                case "INT32":
                    int[,] integerArray = new int[totalDataRows, 1];
                    return integerArray;
                case "DATETIME[,]":
                case "DATETIME":
                    DateTime[,] dateArray = new DateTime[totalDataRows, 1];
                    return dateArray;
                case "BYTE[,]":
                case "BYTE":
                    short[,] byteValueArray = new short[totalDataRows, 1];
                    return byteValueArray;
                default:
                    string[,] strArray = new string[totalDataRows, 1];
                    return strArray;
            }
        }

        /// <summary>
        /// Returns true if the file is on a server
        /// </summary>
        /// <param name="pstrFilename">File name.</param>
        /// <returns>True if file is on a network, false otherwise.</returns>
        protected static bool IsServerFile_ES(string pstrFilename)
        {
            bool blnReturn = false;

            if (pstrFilename.StartsWith("HTTP://", StringComparison.InvariantCultureIgnoreCase) || pstrFilename.StartsWith("https://", StringComparison.InvariantCultureIgnoreCase))
            {
                blnReturn = true;
            }

            return blnReturn;
        }

        /// <summary>
        /// Validates Excel result file with column and number of rows n given file extention
        /// </summary>
        /// <param name="intColumnNumber">column number</param>
        /// <param name="intEndRowNumber">number of rows</param>
        /// <returns>true if location within the file exists else false</returns>
        protected bool ValidateExcelColumn(int intColumnNumber, int intEndRowNumber)
        {
            // The .xls limits apply here: 256 columns and 65536 rows. A row of 0 or less means a
            // whole column was given, so only the column is checked.
            if(ResultFileName.ToLower().EndsWith("xls"))
            {                
                if (intEndRowNumber <= 0)
                {
                    if (intColumnNumber < 1 || intColumnNumber > Xl2003ColumnCount)
                    {
                        return false;
                    }
                }
                else if (intColumnNumber < 1 || intColumnNumber > Xl2003ColumnCount || intEndRowNumber <= 0 || intEndRowNumber > Xl2003RowCount)
                {
                    return false;
                }
            }
            else if (Path.GetExtension(ResultFileName).ToLower() == ".xlsx" || Path.GetExtension(ResultFileName).ToLower() == ".xlsm")
            {
                
                if (intEndRowNumber <= 0)
                {
                    if (intColumnNumber < 1 || intColumnNumber > Xl2007ColumnCount)
                    {
                        return false;
                    }
                }
                else if (intColumnNumber < 1 || intColumnNumber > Xl2007ColumnCount || intEndRowNumber <= 0 || intEndRowNumber > Xl2007RowCount)
                {
                    return false;
                }
            }
            return true;
        }

        protected void GetResultDataForWFM(ArrayList arlResultSetColumns, QueryResultDetail pobjQueryResultDetail, DataRow[] padrwMappedRows)
        {
            int intMappedColumns = padrwMappedRows.Length;
            DifferentDataTableCollection pdtableFinalResult = (DifferentDataTableCollection)pobjQueryResultDetail.AlQueryResult[0];
            int intMaxRows = pdtableFinalResult.RowCount;
            string parrRowDataString = string.Empty;
            bool blnCompleteRow = true;
            bool blnTruncated = false;
            // More stored lines than records means that some records were split across several raw
            // lines. In that case lines are joined until a full record is present.
            if (intMaxRows > pobjQueryResultDetail.IntRecordCount) blnTruncated = true;

            int[] arrResultSetWFMCol = new int[intMappedColumns];

            #region block to support result caption change
            //this block finds the position in the result based on the Clusterfield name
            //For non-excle data extractors clusterfield name is same as the display name 
            //so no need to do this there.
            for (int j = 0; j < intMappedColumns; j++)
            {
                string pstrClusterField = padrwMappedRows[j][MapperDataFields.Expression.ToString()].ToString();
                arrResultSetWFMCol[j] = Array.IndexOf(pobjQueryResultDetail.AstrFieldList, pstrClusterField);
            }
            #endregion

            int intCellMappedCnt = -1;
            // Raw rows are read one at a time; intCellMappedCnt counts only complete records and
            // is the target row index in the column arrays.
            for (int rowIndex = 0; rowIndex < intMaxRows; rowIndex++)
            {
                //This would relinquish the control for now so that the excel execution get a chance to 
                //process the order placed above for finishing 
                if (rowIndex % 50 == 0) System.Threading.Thread.Sleep(1);
                //No need to format any more data since enough data has been extracted already
                if (_noOfRecAfterTruncation != -1 && intCellMappedCnt >= _noOfRecAfterTruncation - 1)
                {
                    return;
                }
                //1. we need to combine the data from WFM to get complete rows 
                //2. Then we need to first format that data since the WFM has stored it in RAW format
                //3. Finally the data will be used
                string[] arrRowData = null;
                string strRowData = pdtableFinalResult.GetRowData(rowIndex);

                // Embedded NUL characters are turned into spaces before splitting, so they do not
                // end up in cell text.
                strRowData = strRowData.Replace("\0", " ");

                if (blnTruncated)
                {
                    if (blnCompleteRow)
                    {
                        parrRowDataString = string.Empty;
                        parrRowDataString = strRowData;
                    }
                    else
                    {
                        parrRowDataString = parrRowDataString + strRowData;
                    }

                    arrRowData = parrRowDataString.Split(pobjQueryResultDetail.StrResultSeparator.ToCharArray()[0]);
                    // A complete record has at least as many separators as there are fields. Fewer
                    // means that the next raw line continues this record, so it is carried over.
                    if ((arrRowData.Length - 1) < pobjQueryResultDetail.AstrFieldList.Length)
                    {
                        blnCompleteRow = false;
                        continue;
                    }
                    else
                    {
                        blnCompleteRow = true;
                    }

                }
                else
                {
                    parrRowDataString = strRowData;
                    arrRowData = parrRowDataString.Split(pobjQueryResultDetail.StrResultSeparator.ToCharArray()[0]);
                }
                if (blnCompleteRow)
                {
                    intCellMappedCnt++;
                    for (int intColumnCount = 0; intColumnCount < intMappedColumns; intColumnCount++)
                    {
                        //find the sap type of the row, helps use determine the SAP's type and thereby format the RAW data
                        string strSapExpr = padrwMappedRows[intColumnCount][MapperDataFields.Expression.ToString()].ToString();
                        Int32 filePos = arrResultSetWFMCol[intColumnCount];
                        // Fields whose caption differs from the field name get the cluster-field
                        // identifier prefixed in the written value.
                        if (!pobjQueryResultDetail.AstrFieldList[filePos].Equals(pobjQueryResultDetail.AstrFieldsCaptionsArray[filePos]))
                        {
                            arrRowData[filePos] = pobjQueryResultDetail.StrHRClusterFieldIdentifier + arrRowData[filePos];
                        }
                        Type coloumnType = arlResultSetColumns[intColumnCount].GetType();
                        ResultDataFormat resultDataFormat = new ResultDataFormat();
                        try
                        {
                            //Format the fields from the RAW based on the type of field, this is done for Time, Numeric/ currency
                            resultDataFormat = DataFormatting.GetResultDataFormat_SapType(padrwMappedRows[intColumnCount][MapperDataFields.FieldSapType.ToString()].ToString());
                            switch (resultDataFormat)
                            {
                                case ResultDataFormat.Time:
                                    arrRowData[filePos] = DataFormatting.ConvertRawTimeToFormattedTime(arrRowData[filePos]);
                                    break;
                                case ResultDataFormat.Number:
                                    string rowItemValue = arrRowData[filePos];
                                    rowItemValue = DataFormatting.GetMinusInFront(rowItemValue);
                                    arrRowData[filePos] = rowItemValue;
                                    if (arrRowData[filePos].Trim().Length == 0)
                                    {
                                        // An empty numeric value becomes "0" so that the numeric
                                        // conversion below does not fail.
                                        arrRowData[filePos] = "0";
                                    }
                                    break;
                                default:
                                    break;
                            }
                            //Just find the column type and use it to write the result into the 2D array which is eventually used to write the data to excel
                            switch (coloumnType.Name.ToUpper())
                            {
                                case "STRING[,]":
                                    //to write a maximum of 8192 characters in a single cell from xl2007 version else write a maximum of 1024 characters
                                    int intMaximumChars = 0;
                                    // A version string starting at 12 gets the larger limit.
                                    // Parsing uses the fixed en-US culture so that "12.0" reads
                                    // the same on every machine.
                                    if (Convert.ToDouble(MsOfficeStructure.Instance.Version, objCulture_en_US) >= 12d)
                                    {
                                        intMaximumChars = 8192;
                                    }
                                    else
                                    {
                                        intMaximumChars = 1024;
                                    }
                                    //truncate data to the maximum if more characters.
                                    if (arrRowData[filePos].Length > intMaximumChars)
                                    {
                                        // Longer values are cut to the limit rather than rejected,
                                        // so text beyond 8192 (or 1024) characters is lost
                                        // silently.
                                        arrRowData[filePos] = arrRowData[filePos].Substring(0, intMaximumChars);
                                    }
                                    ((string[,])arlResultSetColumns[intColumnCount])[intCellMappedCnt, 0] = arrRowData[filePos];
                                    break;
                                case "DOUBLE[,]":
                                    ((double[,])arlResultSetColumns[intColumnCount])[intCellMappedCnt, 0] = Convert.ToDouble(arrRowData[filePos],objCulture_en_US);
                                    break;
                                case "INT16[,]":
                                    ((short[,])arlResultSetColumns[intColumnCount])[intCellMappedCnt, 0] = Convert.ToInt16(arrRowData[filePos]);
                                    break;
                                case "INT32[,]":
                                    ((int[,])arlResultSetColumns[intColumnCount])[intCellMappedCnt, 0] = Convert.ToInt32(arrRowData[filePos]);
                                    break;
                                case "DATETIME[,]":
                                    ((DateTime[,])arlResultSetColumns[intColumnCount])[intCellMappedCnt, 0] = DataFormatting.ConvertRAWToREGIONALDate(arrRowData[filePos]);
                                    break;
                                default:
                                    ((string[,])arlResultSetColumns[intColumnCount])[intCellMappedCnt, 0] = arrRowData[filePos];
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            log.Error("Error in formatting data from WFM for writing to excel file", ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// speed up function for the above function as it is called multiple times (e.g for each cell) and determines the
        /// type and formats the data for each cell.
        /// </summary>
        /// <param name="arlResultSetColumns">array of columns populated with the formatted results</param>
        /// <param name="palQueryResult">query results, one datatable per field</param>
        /// <param name="padrwMappedRows">datarow which acts as mapper between source and sink</param>
        /// <param name="pintTotalDataRows">total rows of data</param>
        protected void GetResultDataForNonWFM(ArrayList arlResultSetColumns, ArrayList palQueryResult, DataRow[] padrwMappedRows, int pintTotalDataRows)
        {
            int intMappedColumns = padrwMappedRows.Length;
            for (int i = 0; i < intMappedColumns; i++)
            {
                //This would relinquish the control for now so that the excel execution get a chance to 
                //process the order placed above for finishing 
                if ((i % 50) == 0) System.Threading.Thread.Sleep(1);

                string strFieldExpression = padrwMappedRows[i][MapperDataFields.Expression.ToString()].ToString();
                int intFieldExpressionIndex = -1;
                //For a non - WFM query results, the ResultSet has a DataTable corresponding to each field
                //The field order may not match, hence we need to find the right data table corresponding to 
                // the field expression
                ResultWriter.FindFieldInArrayList(palQueryResult, strFieldExpression, out intFieldExpressionIndex);
                DataTable dtColumnData = (DataTable)palQueryResult[intFieldExpressionIndex];
                Type coloumnType = arlResultSetColumns[i].GetType();
                ResultDataFormat resultDataFormat = DataFormatting.GetResultDataFormat_SapType(padrwMappedRows[i][MapperDataFields.FieldSapType.ToString()].ToString());
                for (int rowIndex = 0; rowIndex < pintTotalDataRows; rowIndex++)
                {
                    try
                    {
                        //Format the fields from the RAW based on the type of field, this is done for Time, Numeric/ currency
                        switch (resultDataFormat)
                        {
                            case ResultDataFormat.Time:
                                // Formatting is written back into the source DataTable, so the
                                // caller's result data is changed in place.
                                dtColumnData.Rows[rowIndex][strFieldExpression] = DataFormatting.ConvertRawTimeToFormattedTime(dtColumnData.Rows[rowIndex][strFieldExpression].ToString());
                                break;
                            case ResultDataFormat.Number:
                                //S and K fields are of type currency and hence were replacing the comma with a dot
                                if (padrwMappedRows[i][MapperDataFields.FieldType.ToString()].ToString() == "Double")
                                {
                                    // Double fields get their comma turned into a dot so that the
                                    // en-US conversion below reads it as a decimal separator. For
                                    // example, "12,5" becomes "12.5".
                                    dtColumnData.Rows[rowIndex][strFieldExpression] = dtColumnData.Rows[rowIndex][strFieldExpression].ToString().Replace(",", ".");
                                }

                                //Quantity fields are returned with separators such as 0.000 which cannot be converted to integers,
                                //hence the dots, commas and spaces are replaced with empty strings.

                                if (padrwMappedRows[i][MapperDataFields.FieldType.ToString()].ToString() == "Int16" || padrwMappedRows[i][MapperDataFields.FieldType.ToString()].ToString() == "Int32")
                                {
                                        string tempValue=  dtColumnData.Rows[rowIndex][strFieldExpression].ToString();
                                        // Integer fields have dots, commas and spaces stripped.
                                        // For example, "1.234" becomes "1234" and "0.000" becomes
                                        // "0000".
                                        tempValue = tempValue.Replace(".", string.Empty);
                                        tempValue = tempValue.Replace(",", string.Empty);
                                        tempValue = tempValue.Replace(" ", string.Empty);
                                        dtColumnData.Rows[rowIndex][strFieldExpression] = tempValue;
                                }

                                string rowItemValue = dtColumnData.Rows[rowIndex][strFieldExpression].ToString();
                                rowItemValue = DataFormatting.GetMinusInFront(rowItemValue);
                                dtColumnData.Rows[rowIndex][strFieldExpression] = rowItemValue;
                                if (dtColumnData.Rows[rowIndex][strFieldExpression].ToString().Trim().Length == 0)
                                {
                                    // Values that are empty after the sign is moved to the front
                                    // are stored as 0.
                                    dtColumnData.Rows[rowIndex][strFieldExpression] = 0;
                                }
                                break;
                            default:
                                break;
                        }

                        //Just find the column type and use it to write the result into the 2D array which is eventually used to write the data to excel
                        switch (coloumnType.Name.ToUpper())
                        {
                            case "STRING[,]":                        
                                //to write a maximum of 8192 characters in a single cell from xl2007 version else 1024 characters
                                //truncate string to max excel cell-size if larger.
                                int intMaximumChars = 0;
                                if (Convert.ToDouble(MsOfficeStructure.Instance.Version, objCulture_en_US) >= 12d)
                                {
                                    intMaximumChars = 8192;
                                }
                                else
                                {
                                    intMaximumChars = 1024;
                                }
                                // Over-long strings are truncated in the source table as well,
                                // before being copied to the array.
                                if (dtColumnData.Rows[rowIndex][strFieldExpression].ToString().Length > intMaximumChars) dtColumnData.Rows[rowIndex][strFieldExpression] = dtColumnData.Rows[rowIndex][strFieldExpression].ToString().Substring(0, intMaximumChars);
                                ((string[,]) arlResultSetColumns[i])[rowIndex, 0] = System.Convert.ToString(dtColumnData.Rows[rowIndex][strFieldExpression]);                                
                                break;
                            case "DOUBLE[,]":                                
                                ((double[,]) arlResultSetColumns[i])[rowIndex, 0] = Convert.ToDouble(dtColumnData.Rows[rowIndex][strFieldExpression], objCulture_en_US);
                                break;
                            case "INT16[,]":
                                ((short[,]) arlResultSetColumns[i])[rowIndex, 0] = System.Convert.ToInt16(dtColumnData.Rows[rowIndex][strFieldExpression]);                             
                                break;
                            case "INT32[,]":
                                ((int[,]) arlResultSetColumns[i])[rowIndex, 0] = System.Convert.ToInt32(dtColumnData.Rows[rowIndex][strFieldExpression]);
                                break;
                            case "DATETIME[,]":
                                ((DateTime[,]) arlResultSetColumns[i])[rowIndex, 0] =
                                    DataFormatting.ConvertRAWToREGIONALDate(
                                        dtColumnData.Rows[rowIndex][strFieldExpression].ToString());
                                break;
                            default:
                                ((string[,]) arlResultSetColumns[i])[rowIndex, 0] =
                                    System.Convert.ToString(dtColumnData.Rows[rowIndex][strFieldExpression]);
                                break;
                        }                        
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error in formatting data from Non-FM for writing to excel file", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the UNC path of a file lying on a mapped network drive
        /// </summary>
        /// <param name="pstrFileName">File name with drive letter</param>
        /// <returns>UNC file name, or empty string if the file is local or the connection could not be resolved</returns>
        protected static string GetUNCFileName(string pstrFileName)
        {
            // Files on fixed local drives return an empty string, as do failed lookups, so callers
            // must treat empty as "no UNC name".
            if (!IsPathLocal(pstrFileName))
            {
                log.Info("The excel result file is on network drive...");
                String drive = GetDriveLetter(pstrFileName) + ":";
                // The buffer length passed in has to match the capacity of the StringBuilder, so
                // both are 10000 characters.
                uint pathlength = 10000;
                StringBuilder path = new StringBuilder(10000);
                int result = WNetGetConnection(drive, path, out pathlength);
                log.Info("Error code for connection to drive file : " + result);
                if (result == 0)
                {
                    // Substring(2) drops the drive letter and colon and keeps the rest of the
                    // path. For example, "Z:\dir\f.xls" becomes the remote name followed by
                    // "\dir\f.xls".
                    pstrFileName = path + pstrFileName.Substring(2);
                    return pstrFileName;
                }
                return string.Empty;
            }
            return string.Empty;            
        }

        /// <summary>
        /// Returns the part of the path before the first colon, upper-cased, or an empty string if
        /// the path has no colon.
        /// </summary>
        private static string GetDriveLetter(string pstrFileName)
        {
            if (!string.IsNullOrEmpty(pstrFileName) && pstrFileName.IndexOf(':') >= 0)
                return pstrFileName.Substring(0, pstrFileName.IndexOf(':')).ToUpperInvariant();
            return string.Empty;
        }

        /// <summary>
        /// Win32 call that resolves a mapped drive such as "Z:" to the remote name it is connected
        /// to. The return value is zero on success and an error code otherwise.
        /// </summary>
        [DllImport("mpr.dll")]
        private static extern int WNetGetConnection(string lpLocalName, StringBuilder lpRemoteName, out uint lpnLength);


        /// <summary>
        /// Validates the result sheet name against the Excel sheet name rules.
        /// </summary>
        protected bool ValidateSheetName()
        {
            //Excel sheet name rules         
            //Space allowed, it is not mentioned in the rules below

            bool blnValid = true;
            //Name cannot contain any of following
            //The sheet name cannot be blank (i.e., there should be at least one character in the sheet name)
            //The sheet name cannot contain the symbols : ? * [ ] / \
            //The sheet name cannot have more than 31 characters
            string strNameRule = "?*[]/\\:";

            // Sheet names must have 1 to 31 characters and none of the characters in strNameRule;
            // spaces are allowed.
            if (ResultDestination.Length > 31 || ResultDestination.Length == 0)
            {
                blnValid = false;
            }
            else
            {
                foreach (char c in strNameRule)
                {
                    if (ResultDestination.IndexOf(c) != -1)
                    {
                        blnValid = false;
                        break;
                    }
                }
            }

            return blnValid;
        }

        protected static Type ConvertQSTypeToNETType(string pstrType)
        {
            switch (pstrType.ToUpper())
            {
                case "STRING":
                    return typeof(String);
                case "DOUBLE":
                    return typeof(Double);
                case "INT16":
                    return typeof(Int16);                   
                case "INT32":
                    return typeof(Int32);
                case "DECIMAL":
                    return typeof(System.Decimal);                   
                case "DATE":
                    return typeof(DateTime);                   
                case "TIME":
                    // Time values are carried as text. Unknown type names give null, which the
                    // caller has to handle.
                    return typeof(String);                    
                case "BYTE":
                    return typeof(Byte);                    
                default:
                    return null;
            }
        }

        /// <summary>
        /// Gets end Excel row number based on number of record and starting excel row
        /// </summary>
        /// <param name="intRowNumber">Excel row from where data to Excel is exported</param>
        /// <param name="pintNumberOfRecords">Available record count</param>
        /// <returns>Returns end excel row number</returns>
        protected int GetFormulaEndRow(int intRowNumber, int pintNumberOfRecords)
        {
            // This is the inclusive last row. For example, starting at row 10 with 5 records gives
            // 14.
            int intEndRowNumber = intRowNumber + pintNumberOfRecords - 1;
            // Clamping to the sheet's row limit happens only when the export starts below the
            // data-transformation start row.
            if (intRowNumber > _dataTransformationStartRow)
            {
                if (Path.GetExtension(ResultFileName).ToUpper() == ".XLSX" || Path.GetExtension(ResultFileName).ToUpper() == ".XLSM")
                {
                    if (intEndRowNumber > Xl2007RowCount)
                    {
                        intEndRowNumber = Xl2007RowCount;
                    }
                }
                if (Path.GetExtension(ResultFileName).ToUpper() == ".XLS")
                {
                    if (intEndRowNumber > Xl2003RowCount)
                    {
                        intEndRowNumber = Xl2003RowCount;
                    }
                }
            }
            return intEndRowNumber;
        }

        /// <summary>
        /// The function determines whether given path's drive is Local or Network
        /// </summary>
        /// <param name="pstrFileName">: Original File Name</param>
        /// <returns>Retrun true if path is on LOCAL drive else returns false</returns>
        private static bool IsPathLocal(string pstrFileName)
        {
            bool isLocal = false;
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                string DriveLetter = drive.Name;
                // Only drives of type Fixed count as local. Mapped, removable and UNC paths all
                // give false here, which sends them through the WNetGetConnection lookup.
                if (pstrFileName.StartsWith(DriveLetter) && drive.DriveType == DriveType.Fixed)
                {
                    isLocal = true;
                    break;
                }
            }
            return isLocal;
        }

        /// <summary>
        /// Returns an array of Column Dump strategies for the excel dump based upon the result size and current excel memory
        /// </summary>
        /// <param name="padrwMappedRows">array of mapper rows</param>
        /// <param name="memorySize">Available memory size</param>
        /// <param name="rowCount">total number of rows to be dumped</param>
        /// <returns>An array of column dumping strategies based on the size and available memory</returns>
        private static ColumnStrategy[] GetDumpingStrategy(DataRow[] padrwMappedRows, long memorySize, int rowCount)
        {
            // There is one strategy per mapped row, in the same order, so the caller can index
            // strategies by mapped-column position.
            ColumnStrategy[] columnStrategy = new ColumnStrategy[padrwMappedRows.Length];
            int counter = 0;
            long lngCurrentCollSize = 0;
            foreach (DataRow dataRow in padrwMappedRows)
            {
                long lngFieldSize = Convert.ToInt64(dataRow[MapperDataFields.FieldSize.ToString()]);
                long lngColumnSize = lngFieldSize * rowCount;
                long lngTotalSize = lngCurrentCollSize + lngColumnSize;
                // Integer division, so the test passes once the running total plus this column
                // reaches memorySize. For example, with memory 1000, field size 10 and 150 rows,
                // the column needs 1500, 1500/1000 = 1, and the column is broken into chunks.
                if (lngTotalSize/memorySize >= 1)
                {
                    // A chunk as large as the whole row count needs no chunking, so 0 means "dump
                    // all rows at once" even though the column still starts a new break.
                    if (FindRowChunkValue(memorySize, lngFieldSize) >= rowCount)
                    {
                        columnStrategy[counter].RowsToDumpAtOneTime = 0;
                    }
                    else
                    {
                        // Continuing the example, 1000/10 = 100 rows are dumped per chunk, which
                        // is fewer than 150.
                        columnStrategy[counter].RowsToDumpAtOneTime = FindRowChunkValue(memorySize, lngFieldSize);
                    }

                    columnStrategy[counter].BreakBeforeDumpingColumn = true;
                }
                else
                {
                    // Only columns that fit are added to the running total. A column that triggers
                    // a break does not add to it, so later columns are measured against what was
                    // accumulated before that break.
                    columnStrategy[counter].BreakBeforeDumpingColumn = false;
                    columnStrategy[counter].RowsToDumpAtOneTime = 0;
                    lngCurrentCollSize = lngCurrentCollSize + lngColumnSize;
                }
                counter++;
            }
            return columnStrategy;
        }

        private static int FindRowChunkValue(long pAvailableMemorySize, long pFieldSize)
        {
            // A single cell value that is as large as the available memory can never be dumped, so
            // this stops the whole write with an exception rather than returning a chunk of 0
            // rows.
            if (pFieldSize >= pAvailableMemorySize)
            {
                throw new ResultWriterException(AthenaEngineResource.RW_IDM_ExceedingExcelMemory);
            }
            // The result is the number of whole rows of this field that fit into memory, truncated
            // toward zero.
            return (int)(pAvailableMemorySize / pFieldSize);
        }

        // Any excel formatting of int16/32/etc data coming from SAP breaks this functionality - so we will explicitly set the data types
        private static bool IsNumeric(string pstrData)
        {
            if (pstrData == null)
            {
                return false;
            }
            try
            {
                double v;
                // NumberStyles.Any with the OS culture accepts currency symbols, thousands
                // separators and exponents as numeric.
                return Double.TryParse(pstrData.Trim(), NumberStyles.Any, DataFormatting.OSCulture, out v);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks if the cell has to be set as text format otherwise returns false for other data
        /// </summary>
        /// <param name="strFieldSAPType">SAP Data Type for the field under verification</param>
        /// <returns>True if the field type is to be written in Text format</returns>
        private static bool SetToTextFormat(string strFieldSAPType)
        {
            // Unlisted types fall to the default and are written as text. Only the listed numeric
            // types (INT1, INT2, PREC, CURR, DEC, QUAN, FLTP) are left in number format.
            switch (strFieldSAPType.ToUpper())
            {
                case "INT2":                    
                    return false;
                case "PREC":
                    return false;
                case "ACCP":                    
                    return true;
                case "INT4":
                    return true;
                case "INT1":
                    return false;
                case "CHAR":
                case "CLNT":
                case "CUKY":
                case "LANG":
                case "LCHR":
                case "RAW":
                case "RAWSTRING":
                case "SSTRING":
                case "STRING":
                case "VARC":
                case "UNIT":
                case "LRAW":
                    return true;
                case "CURR":
                    return false;
                case "DEC":
                case "QUAN":
                    return false;
                case "FLTP":
                    return false;
                case "DATS":
                case "TIMS":
                    return true;
                case "NUMC":
                    return true;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Extract the column name out of the fully qualified excel cell address
        /// </summary>
        /// <param name="pstrCellAddress"> A fully qualified excel cell address</param>
        /// <returns> A string containing the column name</returns>
        private static string GetCellColumnName(string pstrCellAddress)
        {
            int intRowNumber;
            int intColumnNumber;
            // Returns an empty string for anything that is not a letters-then-digits cell
            // reference.
            bool blnValidate = ValidateLogCell_Column(pstrCellAddress, out intRowNumber, out intColumnNumber);
            if (blnValidate)
            {
                return GetColumnName(intColumnNumber);
            }
           
            return string.Empty;
        }

        #endregion
    }
}

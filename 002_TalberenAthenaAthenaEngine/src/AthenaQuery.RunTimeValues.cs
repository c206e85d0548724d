/*
 * Fills query field conditions from a table of runtime variable values. It also writes those
 * conditions back out as a command-line string, using the same '#', '|' and '*' value syntax per
 * field. Opening a query from bytes reads UTF-16 XML; server and web service editions first
 * replace the option singletons with fixed SAP defaults. Save round-trips the query through a
 * fresh copy, so run-control flags are cleared only on the copy. Callers get runtime values either
 * through the OnRunTimeVariables event or through the generic getter, whose return shape depends
 * on the engine version. PreviewRun drives an SAP extractor through the left-table stages, and
 * WriteTrace dumps an SAP trace to a time-stamped text file.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using log4net;
using Talberen.Athena.AthenaEngine.AppOptions;
using Talberen.Athena.AthenaEngine.AthenaDataTypes;
using Talberen.Athena.AthenaEngine.Component;
using Talberen.Athena.AthenaEngine.Extractor;
using Talberen.Athena.AthenaEngine.QueryFieldList;
using Talberen.Athena.AthenaEngine.QueryResultWriter;
using Talberen.Athena.AthenaEngine.Resource;
using Talberen.Athena.AthenaEngine.ShuttleQuery;
using Talberen.Athena.AthenaEngine.WSQueryFieldList;
using Talberen.Common.SapConnectorApi;

#endregion

namespace Talberen.Athena.AthenaEngine
{
    public partial class AthenaQuery
    {
        #region Fill runtime values

        /// <summary>
        /// This function fills the runtime values
        /// </summary>
        /// <param name="objFieldDetail">This is an input parameter referring FieldDetail structure</param>
        /// <param name="pdtblRunTimeValuesTable">This is a DataTable having runtime values</param>
        public static void FillRunTimeValues(List<FieldDetail> objFieldDetail, DataTable pdtblRunTimeValuesTable)
        {
            bool blnValueSet = true;
            DataRow[] dataRowArray;
            string[] strConditionSegments;
            int intCountOfValues;
            FieldCondition fieldConditionTemp;
            string[] strSegmentValues;
            string strData;
            BaseDataType objBaseDataType;
            string strLowValue;
            string strHighValue;
            BaseDataType objLowDataType;
            BaseDataType objHighDataType;
            bool blnRequiredError;
            string[] strSpreadsheetParts;
            bool blnFileValue;
            bool blnExcelFile;
            string strTemp;
            bool blnUseResultFile;

            // Each field is handled on its own. Its runtime row, if any, is applied to its
            // conditions. A required field is then checked whether or not a row was found.
            foreach (FieldDetail fd in objFieldDetail)
            {
                // Rows are matched on table display name and field name, with both names placed
                // inside single quotes in the DataTable filter expression. Only the first matching
                // row is used.
                dataRowArray = pdtblRunTimeValuesTable.Select(RunTimeDataTableFields.TableName.ToString() + " = '" +
                                                fd.TableDisplayName + "' AND " + RunTimeDataTableFields.FieldName + " = '" +
                                                fd.FieldName.ToString() + "'");

                // With no matching row, the conditions keep the values already stored in the
                // query.
                if (dataRowArray.Length > 0)
                {
                    //Fill runtime values for not-null results
                    strConditionSegments = dataRowArray[0][RunTimeDataTableFields.VariableValue.ToString()].ToString().Split('#');
                    // VariableValue holds one '#'-separated segment per condition, in condition
                    // order, and each segment holds '|'-separated values. For example, 'A#10|20'
                    // on an '=' condition followed by a 'Between' condition gives 'A' to the first
                    // and 10 and 20 to the second. The counter advances for every condition slot,
                    // null or not, so positions stay aligned.
                    intCountOfValues = 0;
                    foreach (FieldCondition fieldCondition in fd.Conditions)
                    {
                        fieldConditionTemp = fieldCondition;

                        // A null condition slot is handled through a local condition built from
                        // the field type and size.
                        if (fieldCondition == null)
                        {
                            fieldConditionTemp = new FieldCondition(new FieldInfo(fd.FieldType, fd.FieldSize));
                        }

                        // Conditions beyond the number of segments are left with their stored
                        // values.
                        if ((strConditionSegments.Length > intCountOfValues))
                        {
                            strSegmentValues = (strConditionSegments[intCountOfValues]).Split('|');

                            // The list is created here so the cases below can index into it and
                            // append to it.
                            if (fieldConditionTemp.Values == null)
                            {
                                fieldConditionTemp.Values = new List<BaseDataType>();
                            }

                            switch (fieldConditionTemp.Operator)
                            {
                                case "=":
                                case ">":
                                case "<":
                                case "<=":
                                case ">=":
                                case "Like":
                                case "<>":
                                    // String.Split always returns at least one element, so an
                                    // empty segment arrives here as one empty string.
                                    if (strSegmentValues.Length <= 0)
                                    {
                                        break;
                                    }
                                    // Comparison operators use only the first value; any further
                                    // '|' values in the segment are ignored.
                                    strData = strSegmentValues[0];
                                    // An existing first value is updated in place, keeping its
                                    // object. Otherwise a new typed value is created from the
                                    // field type and size.
                                    if (fieldConditionTemp.Values.Count > 0)
                                    {

                                        // A Date value stored as Constant keeps the Constant kind
                                        // and takes the raw string without ConvertRawToFormatted.
                                        // Every other existing value is converted from raw to
                                        // formatted and marked UserDefined.
                                        if (fd.FieldType == QSDataTypes.Date && fieldConditionTemp.Values[0].ValueType == DataValueType.Constant)
                                        {
                                            //For metadata variables
                                            blnValueSet = fieldConditionTemp.Values[0].SetValue(strData, DataValueType.Constant);
                                        }
                                        else
                                        {
                                            strData = fieldConditionTemp.Values[0].ConvertRawToFormatted(strData);
                                            blnValueSet = fieldConditionTemp.Values[0].SetValue(strData,
                                                                        DataValueType.UserDefined);
                                        }
                                    }
                                    else
                                    {
                                        // The new value is added only when SetValue accepts it, so
                                        // a rejected value leaves the list empty.
                                        objBaseDataType = BaseDataType.GetDataTypeObjectWithValue(
                                                                new FieldInfo(fd.FieldType, fd.FieldSize), null);
                                        strData = objBaseDataType.ConvertRawToFormatted(strData);
                                        blnValueSet = objBaseDataType.SetValue(strData, DataValueType.UserDefined);

                                        if (blnValueSet)
                                        {
                                            fieldConditionTemp.Values.Add(objBaseDataType);
                                        }
                                    }

                                    // A rejected value raises an error only for required fields.
                                    // For optional fields it is dropped without notice.
                                    if (!blnValueSet && fd.Required)
                                    {
                                        throw new Exception(AthenaEngineResource.IDC_WorngValuesInReq);
                                    }
                                    break;

                                case "Between":
                                    // Between needs exactly two values, low then high. Any other
                                    // count leaves the stored values unchanged.
                                    if (strSegmentValues.Length != 2)
                                    {
                                        break;
                                    }
                                    strLowValue = strSegmentValues[0];
                                    strHighValue = strSegmentValues[1];

                                    //If nothing saved in given cell
                                    if (fieldConditionTemp.Values.Count == 0)
                                    {
                                        // With no stored values the low bound is created and, if
                                        // accepted, appended first.
                                        objLowDataType = BaseDataType.GetDataTypeObjectWithValue(
                                                                new FieldInfo(fd.FieldType, fd.FieldSize), null);
                                        strLowValue = objLowDataType.ConvertRawToFormatted(strLowValue);
                                        blnValueSet = objLowDataType.SetValue(strLowValue, DataValueType.UserDefined);

                                        if (blnValueSet)
                                        {
                                            // Appending only on success keeps index 0 reserved for
                                            // a valid low bound.
                                            fieldConditionTemp.Values.Add(objLowDataType);
                                        }

                                        if (!blnValueSet && fd.Required)
                                        {
                                            throw new Exception(AthenaEngineResource.IDC_WorngValuesInReq);
                                        }
                                    }
                                    else
                                    {
                                        if (fd.FieldType == QSDataTypes.Date && fieldConditionTemp.Values[0].ValueType == DataValueType.Constant)
                                        {
                                            //For metadata variables
                                            blnValueSet = fieldConditionTemp.Values[0].SetValue(strLowValue, DataValueType.Constant);
                                        }
                                        else
                                        {
                                            strLowValue = fieldConditionTemp.Values[0].ConvertRawToFormatted(strLowValue);
                                            blnValueSet = fieldConditionTemp.Values[0].SetValue(strLowValue,
                                                                        DataValueType.UserDefined);
                                        }

                                        if (!blnValueSet && fd.Required)
                                        {
                                            throw new Exception(AthenaEngineResource.IDC_WorngValuesInReq);
                                        }
                                    }

                                    // A count of one means the list holds only the low bound, so a
                                    // new high object is appended. Otherwise Values[1] is updated
                                    // in place, using the same Date/Constant rule as the low
                                    // bound.
                                    if (fieldConditionTemp.Values.Count == 1)
                                    {
                                        objHighDataType = BaseDataType.GetDataTypeObjectWithValue(
                                                                new FieldInfo(fd.FieldType, fd.FieldSize), null);
                                        strHighValue = objHighDataType.ConvertRawToFormatted(strHighValue);
                                        blnValueSet = objHighDataType.SetValue(strHighValue, DataValueType.UserDefined);

                                        if (blnValueSet)
                                        {
                                            fieldConditionTemp.Values.Add(objHighDataType);
                                        }

                                        // A rejected high bound fails only for required fields, as
                                        // with the low bound.
                                        if (!blnValueSet && fd.Required)
                                        {
                                            throw new Exception(AthenaEngineResource.IDC_WorngValuesInReq);
                                        }
                                    }
                                    else
                                    {
                                        if (fd.FieldType == QSDataTypes.Date && fieldConditionTemp.Values[1].ValueType == DataValueType.Constant)
                                        {
                                            //For metadata variables
                                            blnValueSet = fieldConditionTemp.Values[1].SetValue(strHighValue, DataValueType.Constant);
                                        }
                                        else
                                        {
                                            strHighValue = fieldConditionTemp.Values[1].ConvertRawToFormatted(strHighValue);
                                            blnValueSet = fieldConditionTemp.Values[1].SetValue(strHighValue,
                                                                        DataValueType.UserDefined);
                                        }

                                        if (!blnValueSet && fd.Required)
                                        {
                                            throw new Exception(AthenaEngineResource.IDC_WorngValuesInReq);
                                        }
                                    }
                                    break;

                                // In replaces all stored values. The list is cleared and rebuilt
                                // from the segment, either as one file reference or as a list of
                                // literal values.
                                case "In":
                                    strSpreadsheetParts = null;
                                    fieldCondition.Clone(fd.FieldType, fd.FieldSize);
                                    fieldConditionTemp.Values.Clear();
                                    blnRequiredError = false;
                                    blnUseResultFile = false;

                                    if (strSegmentValues.Length > 0)
                                    {
                                        blnFileValue = false;
                                        blnExcelFile = false;

                                        // Only a single-value segment can be a file reference. A
                                        // spreadsheet reference uses '*' parts:
                                        // path*sheet*column*startRow*endRow, with an optional
                                        // sixth part read as a bool. For example,
                                        // 'list.xls*Sheet1*B*2*50' gives five parts: path
                                        // list.xls, sheet Sheet1, column B, rows 2 to 50.
                                        if (strSegmentValues.Length == 1)
                                        {
                                            strTemp = strSegmentValues[0];
                                            if (strTemp.Contains("*"))
                                            {
                                                strSpreadsheetParts = strTemp.Split(Convert.ToChar("*"));

                                                if (strSpreadsheetParts.Length == 6)
                                                {
                                                    // TryParse leaves the flag false unless the sixth
                                                    // part is 'true' or 'false' in any case.
                                                    Boolean.TryParse(strSpreadsheetParts[5], out blnUseResultFile);
                                                }

                                                // Five parts count as Excel only when the path part
                                                // passes CheckXLExtension. Six parts are taken as
                                                // Excel without checking the extension.
                                                if ((strSpreadsheetParts.Length == 5 && CheckXLExtension(strSpreadsheetParts[0])) || strSpreadsheetParts.Length == 6)
                                                {
                                                    blnFileValue = true;
                                                    blnExcelFile = true;
                                                }
                                            }

                                            // The whole segment is tested for a '.txt' extension
                                            // with a case-sensitive comparison. A match makes it a
                                            // text file and overrides the Excel decision.
                                            if (Path.GetExtension(strSegmentValues[0]) == ".txt")
                                            {
                                                blnFileValue = true;
                                                blnExcelFile = false;
                                            }
                                        }

                                        // The list is cleared again just before it is rebuilt, so
                                        // only values from this segment remain.
                                        fieldConditionTemp.Values.Clear();

                                        if (blnFileValue)
                                        {
                                            // The full segment, not just the path part, is stored
                                            // with the FileValue kind. For Excel files, Value is
                                            // later overwritten with the path part alone.
                                            objBaseDataType = BaseDataType.GetDataTypeObjectWithValue(
                                                                    new FieldInfo(fd.FieldType, fd.FieldSize), null);
                                            blnValueSet = objBaseDataType.SetValue(strSegmentValues[0],
                                                                                    DataValueType.FileValue);
                                            // The use-result-file flag is set even when SetValue
                                            // rejects the value; it stays false for five-part and
                                            // text references.
                                            objBaseDataType.UseResultFileForInCriteria = blnUseResultFile;

                                            if (blnValueSet)
                                            {
                                                if (blnExcelFile)
                                                {
                                                    objBaseDataType.FileType = FileValueType.Excel;
                                                    objBaseDataType.SheetName = strSpreadsheetParts[1];
                                                    objBaseDataType.ColName = strSpreadsheetParts[2];
                                                    bool resultWhileStartRow = false;
                                                    int startRow = 0;
                                                    // Start and end rows must parse as integers, or the
                                                    // whole call fails with a syntax error whether or
                                                    // not the field is required.
                                                    resultWhileStartRow = Int32.TryParse(strSpreadsheetParts[3], out startRow);

                                                    if (!resultWhileStartRow)
                                                    {
                                                        throw new Exception(AthenaEngineResource.IDC_WrongSyntax);

                                                    }

                                                    // TryParse reuses startRow for the end row, so the
                                                    // start value is stored before the second parse
                                                    // overwrites it.
                                                    objBaseDataType.StartRow = startRow;
                                                    resultWhileStartRow = Int32.TryParse(strSpreadsheetParts[4], out startRow);

                                                    if (!resultWhileStartRow)
                                                    {
                                                        throw new Exception(AthenaEngineResource.IDC_WrongSyntax);

                                                    }

                                                    objBaseDataType.EndRow = startRow;

                                                    objBaseDataType.Value = strSpreadsheetParts[0];
                                                }
                                                else
                                                {
                                                    // Any file value that is not Excel is recorded as a
                                                    // text file.
                                                    objBaseDataType.FileType = FileValueType.Text;
                                                }

                                                fieldCondition.Values.Add(objBaseDataType);
                                            }

                                            if (!blnValueSet && fd.Required)
                                            {
                                                throw new Exception(AthenaEngineResource.IDC_WorngValuesInReq);
                                            }
                                        }
                                        else
                                        {
                                            // Literal list: each '|' value is converted and kept
                                            // if accepted; a rejected value only sets the error
                                            // flag.
                                            foreach (string value in strSegmentValues)
                                            {
                                                objBaseDataType = BaseDataType.GetDataTypeObjectWithValue(
                                                        new FieldInfo(fd.FieldType, fd.FieldSize), null);

                                                strData = objBaseDataType.ConvertRawToFormatted(value);

                                                blnValueSet = objBaseDataType.SetValue(strData, DataValueType.UserDefined);

                                                if (blnValueSet)
                                                {
                                                    fieldConditionTemp.Values.Add(objBaseDataType);
                                                }

                                                if (!blnValueSet)
                                                {
                                                    blnRequiredError = true;
                                                }
                                            }
                                        }

                                        // An error is raised only when the field is required and
                                        // no value at all survived. For example, 'A|x|C' with x
                                        // rejected keeps A and C and raises nothing.
                                        if ((blnRequiredError))
                                        {
                                            if (fieldConditionTemp.Values == null || fieldConditionTemp.Values.Count <= 0)
                                            {
                                                if (fd.Required)
                                                {
                                                    throw new Exception(AthenaEngineResource.IDC_WorngValuesInReq);
                                                }
                                            }
                                        }
                                    }
                                    break;
                            }
                        }
                        intCountOfValues++;
                    }
                }

                // Check for While Required field if null then error message
                if (fd.Required)
                {
                    // Required fields are checked after filling, so values stored in the query can
                    // satisfy the check when no runtime row exists. Null condition slots are
                    // skipped.
                    foreach (FieldCondition fieldCondition in fd.Conditions)
                    {
                        if (fieldCondition != null)
                        {
                            // Operators outside these cases are not checked.
                            switch (fieldCondition.Operator)
                            {
                                case "=":
                                case ">":
                                case "<":
                                case "<=":
                                case ">=":
                                case "Like":
                                case "<>":
                                case "In":
                                    // Single-value operators and In need a first value whose
                                    // displayable form is not empty.
                                    if (fieldCondition.Values == null
                                        || fieldCondition.Values.Count < 1
                                        || string.IsNullOrEmpty(fieldCondition.Values[0].GetUserDisplayableValue()))
                                    {
                                        throw new Exception(AthenaEngineResource.IDM_FillRequiredField);
                                    }
                                    break;

                                // Between needs both bounds present and both displayable forms
                                // non-empty.
                                case "Between":
                                    //If nothing saved in given cell
                                    if ((fieldCondition.Values == null)
                                        || (fieldCondition.Values.Count < 2)
                                        || string.IsNullOrEmpty(fieldCondition.Values[0].GetUserDisplayableValue())
                                        || string.IsNullOrEmpty(fieldCondition.Values[1].GetUserDisplayableValue()))
                                    {
                                        throw new Exception(AthenaEngineResource.IDM_FillRequiredField);
                                    }
                                    break;
                            }
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Returns true for a name ending in ".XLS" (any case) that has a file name before the
        /// extension. A bare ".XLS" or a name ending in "\.XLS" is rejected. ".XLSX" is accepted
        /// only when the Office version starts with 12, 14, 15 or 16.
        /// </summary>
        public static bool CheckXLExtension(string pstrExcelFile)
        {
            bool returnValue = false;

            // This test runs first; a name that fails it falls through to the version-dependent
            // .XLSX test.
            if(pstrExcelFile.Length != 4 && (pstrExcelFile.ToUpper().EndsWith(".XLS"))&& !pstrExcelFile.ToUpper().EndsWith("\\.XLS"))
            {
                returnValue = true;
            }
            else if (MsOfficeStructure.Instance.Version.StartsWith("12") || MsOfficeStructure.Instance.Version.StartsWith("14") || MsOfficeStructure.Instance.Version.StartsWith("15") || MsOfficeStructure.Instance.Version.StartsWith("16"))
            {
                // A length of 5 rejects a bare '.xlsx', and a name ending in a separator followed
                // by the extension is rejected too.
                if (pstrExcelFile.ToUpper().EndsWith(".XLSX") && !pstrExcelFile.ToUpper().EndsWith("\\.XLSX") && pstrExcelFile.Length != 5)
                {
                    returnValue = true;
                }
            }

            return returnValue;
        }

        #endregion Fill runtime values

        /// <summary>
        /// Loads a query from UTF-16 XML bytes, then sets up state that depends on the loaded
        /// query: Excel behavior, the web service interface and the script file name.
        /// </summary>
        public void Open(byte[] pabytQueryBytes)
        {
            // Server and web service editions start from new option objects with fixed SAP
            // defaults, so dates read as YYYY-MM-DD and numbers ignore regional settings while the
            // query is parsed. Other editions keep the current options.
            if (this.MenumAppEdition.Equals(AppEdition.querySHUTTLEWebService) ||
                this.MenumAppEdition.Equals(AppEdition.querySHUTTLEServer))
            {
                AdminOptions.Instance = new AdminOptions(true);
                ApplicationOptions.Instance = new ApplicationOptions(true);
                ApplicationOptions.Instance.SAPDefault.UseRegionalSettings = false;
                ApplicationOptions.Instance.SAPDefault.DateFormat = "YYYY-MM-DD";
                ApplicationOptions.Instance.SAPDefault.NumberFormat = NumberFormatTypes.None_Decimal;
            }
            // Bytes are decoded as UTF-16 little-endian, which matches the bytes that Save
            // produces.
            this.Open(new XmlTextReader((new StreamReader(new MemoryStream(pabytQueryBytes), Encoding.Unicode))));
            // Excel behavior follows the result file extension: '.XLS' in any case selects '11',
            // and every other extension, including none, selects '12'.
            if (this.MobjResultWriter is ExcelSpreadSheet)
            {
                string strExcelVersion = "12";
                switch (Path.GetExtension(this.MobjResultWriter.ResultFileName).ToUpper())
                {
                    case ".XLS":
                        strExcelVersion = "11";
                        break;
                    case ".XLSX":
                    case ".XLSM":
                    default:
                        strExcelVersion = "12";
                        break;
                }
                MsOfficeStructure.Instance.SetExcelBehavior(strExcelVersion);
            }
            // The interface object is created once and then kept across later opens.
            if (this._mobjWSInterface == null)
            {
                this._mobjWSInterface = new WSInterface();
            }
            // When the run comes from an auto-post script list, the query file name is taken from
            // the entry at ScriptIndex.
            if (this.ServerRunner.QueryAutoPost!= null && this.ServerRunner.QueryAutoPost.ScriptInfo != null)
            {
                this._qryFileName = this.ServerRunner.QueryAutoPost.ScriptInfo[this.ServerRunner.ScriptIndex].ScriptName;
            }
            // Shares the freshly loaded field list with the interface, so this step must come
            // after the XML load.
            this._mobjWSInterface.MobjFieldList = MobjFieldList;
        }

        /// <summary>
        /// Loads the query and returns its re-saved bytes for use as an XML data source. For other
        /// editions nothing is loaded and null is returned.
        /// </summary>
        public byte[] OpenForXMLDataSource(byte[] pabytQueryBytes)
        {
            byte[] abytQueryBytes = null;

            try
            {
                if (this.MenumAppEdition.Equals(AppEdition.querySHUTTLEWebService) || this.MenumAppEdition.Equals(AppEdition.querySHUTTLEServer))
                {
                    AdminOptions.Instance = new AdminOptions(true);
                    ApplicationOptions.Instance = new ApplicationOptions(true);
                    ApplicationOptions.Instance.SAPDefault.UseRegionalSettings = false;
                    ApplicationOptions.Instance.SAPDefault.DateFormat = "YYYY-MM-DD";
                    ApplicationOptions.Instance.SAPDefault.NumberFormat = NumberFormatTypes.None_Decimal;
                    this.Open(new XmlTextReader((new StreamReader(new MemoryStream(pabytQueryBytes), Encoding.Unicode))));

                    // Queries that link to another script are refused, whether the link is given
                    // by path or by flag.
                    if (!string.IsNullOrEmpty(_mobjAdvanceRunInfo.LinkedQryPath) || _mobjAdvanceRunInfo.QueryLinked)
                    {
                        throw new AthenaQueryException("QUERY script has linked script with it.");
                    }

                    // Only queries whose result writer is the XML writer are accepted; any other
                    // writer, or none, is refused.
                    if (MobjResultWriter != null && MobjResultWriter is Talberen.Athena.AthenaEngine.QueryResultWriter.XmlWriter)
                    {
                        abytQueryBytes = Save();
                    }
                    else
                    {
                        throw new AthenaQueryException("QUERY script is not mapped to XML Destination.");
                    }
                }

            }
            catch (Exception e)
            {
                // Any failure, including the two refusals above, is logged with its message and
                // rethrown to the caller.
                log.Error("Error in OpenForXMLDataSource method - " + e.Message, e);
                throw e;
            }

            return abytQueryBytes;
        }

        /// <summary>
        /// Produces a web-service-ready copy of the query without changing this object. The query
        /// is written to XML, reopened into a new querySHUTTLE-edition instance, adjusted and
        /// written again. The querySHUTTLE edition means the copy's Open leaves the option
        /// singletons alone.
        /// </summary>
        public byte[] Save()
        {
            StringWriter stringWriter = new StringWriter();
            this.Save(new XmlTextWriter(stringWriter));

            AthenaQuery objAthenaQueryCopy = new AthenaQuery(AppEdition.querySHUTTLE);
            objAthenaQueryCopy.Open(new UnicodeEncoding().GetBytes(stringWriter.ToString()));
            // Descriptions and run-control flags are changed on the copy only, so the saved copy
            // carries trace, empty-source, clear-source, save-and-close and close-after-run as
            // false.
            objAthenaQueryCopy.MobjFieldList.ChangeDescriptionsForWS();
            objAthenaQueryCopy.MobjAdvanceRunInfo.WriteTraceOfRun = false;
            objAthenaQueryCopy.MobjAdvanceRunInfo.IsResultSourceEmpty = false;
            objAthenaQueryCopy.MobjAdvanceRunInfo.IsClearResultSource = false;
            objAthenaQueryCopy.MobjAdvanceRunInfo.SaveAndClose = false;
            objAthenaQueryCopy.MobjAdvanceRunInfo.CloseAfterRun = false;

            stringWriter = new StringWriter();
            // The copy is written without pre-save operations. The result is returned as UTF-16
            // bytes without a byte order mark.
            objAthenaQueryCopy.SaveWithoutPreSaveOperations(new XmlTextWriter(stringWriter));

            return new UnicodeEncoding().GetBytes(stringWriter.ToString());

        }
        #region Initialize RunInfo

        /// <summary>
        /// This method create instance of RunInfo object on the basis of Query type.  
        /// </summary>
        /// <param name="penumQueryType">This is an input parameter referring QueryTypes enumeration</param>
        public void InitalizeRunInfo(QueryDatasourceType penumQueryType)
        {
            // mdtRunInfo is passed by reference, so the factory can replace the table this object
            // holds.
            MobjRunInfo = RunInfo.GetRunInfoTypeObject(penumQueryType, ref mdtRunInfo, true);

        }
        #endregion

        #region File Constant Paths

        /// <summary>
        /// This function modifies a path given in the file constants
        /// </summary>
        /// <param name="pdtblFileConstPaths">This is an input parameter referring to a DataTable having file constant paths</param>
        /// <param name="penuReplaceOption">This is an input parameter referring to an EshuttleFilePathReplace enumeration</param>
        public void ReplaceFileConstPaths(DataTable pdtblFileConstPaths,
                                          EshuttleFilePathReplace penuReplaceOption)
        {
            // The column indexes start at -1 and are set only for Submit, AfterRun and BeforeRun.
            int intOrgPathIndex = -1;
            int intRePathIndex = -1;

            switch (penuReplaceOption)
            {
                // Submit and AfterRun replace original paths with replaced paths, while BeforeRun
                // swaps the columns. For example, a row with original A and replaced B makes
                // AfterRun turn A into B, and BeforeRun turn B back into A.
                case EshuttleFilePathReplace.Submit:
                case EshuttleFilePathReplace.AfterRun:
                    intOrgPathIndex = (int)FileConstPathColumns.OrignalPath;
                    intRePathIndex = (int)FileConstPathColumns.ReplacedPath;
                    break;
                case EshuttleFilePathReplace.BeforeRun:
                    intOrgPathIndex = (int)FileConstPathColumns.ReplacedPath;
                    intRePathIndex = (int)FileConstPathColumns.OrignalPath;
                    break;
            }

            // A null or empty table leaves the field list unchanged; otherwise each row's pair is
            // handed to the field list in table order.
            if ((pdtblFileConstPaths != null) && (pdtblFileConstPaths.Rows.Count > 0))
            {
                // Loop the paths in pabyQueryBytes byte array 
                string strOrgPath = string.Empty;
                string strNewPath = string.Empty;
                foreach (DataRow fileconstRow in pdtblFileConstPaths.Rows)
                {
                    // From pathrow - replace 'strOrigPath' with 'strNewpath' 
                    strOrgPath = fileconstRow[intOrgPathIndex].ToString();
                    strNewPath = fileconstRow[intRePathIndex].ToString();
                    MobjFieldList.ReplaceFilePaths_Eshuttle(strOrgPath, strNewPath);
                }
            }
        }

        #endregion File Constant Paths

        #region Run Time Variables

        #region GetRunTimeVariablesValues
        
        /// <summary>
        /// Shortcut that runs with TypeOfRun.RunNow.
        /// </summary>
        public bool GetRunTimeVariablesValues(bool pblnSingleScript, List<AthenaQuery> pLinkedQueryObject) 
        {
            return GetRunTimeVariablesValues(pblnSingleScript, TypeOfRun.RunNow, pLinkedQueryObject);
        }
        /// <summary>
        /// This function gets the runtime variables for given single or multiple query script
        /// </summary>
        /// <param name="pblnSingleScript">Setting of this parameter is obsolete and will be removed in future.</param>
        /// <param name="pLinkedQueryObject">This is an input/output parameter referring to a list of AthenaQuery object</param>
        /// <returns>A logical value referring a function success</returns>
        public bool GetRunTimeVariablesValues(bool pblnSingleScript, TypeOfRun pTypeOfRun, List<AthenaQuery> pLinkedQueryObject)
        {
            // Defaults to false, so with a handler attached only a scheduler run or an 'OK' result
            // returns true.
            bool blnResult = false;

            // With no handler attached there is nobody to ask for values, and the call succeeds.
            if (OnRunTimeVariables != null)
            {
                RuntimeVariableEventArgs objRuntimeVariableEventArgs = new RuntimeVariableEventArgs();

                // Chooses the list for the event. A single script with an empty list adds this
                // query to the caller's own list. A linked run with an empty list gets a list from
                // ValidateLinkedQueryForRuntimeVars. A non-empty list is passed as given.
                if ((pLinkedQueryObject.Count == 0) && (pblnSingleScript))
                {
                    pLinkedQueryObject.Add(this);
                    objRuntimeVariableEventArgs.LinkedQueryObject = pLinkedQueryObject;
                }
                else if ((pLinkedQueryObject.Count == 0) && (!pblnSingleScript))
                {
                    objRuntimeVariableEventArgs.LinkedQueryObject = ValidateLinkedQueryForRuntimeVars(this, pLinkedQueryObject);
                }
                else
                {
                    objRuntimeVariableEventArgs.LinkedQueryObject = pLinkedQueryObject;
                }

                //Set the MobjRunInfo to mobjLinkedQueryObject before calling raiseEvent, because this code is common
                //across linked and single query scenarios.
                pLinkedQueryObject = objRuntimeVariableEventArgs.LinkedQueryObject;
                objRuntimeVariableEventArgs.TypeOfRun = pTypeOfRun;
                // The handler fills the event arguments. The parameter was reassigned just before,
                // but that changes only the local reference, not the caller's variable.
                OnRunTimeVariables(this, objRuntimeVariableEventArgs);
                // RunByScheduler takes precedence over Result. Otherwise Result is compared by its
                // upper-cased text, so 'ok' or 'Ok' also count.
                if(objRuntimeVariableEventArgs.RunByScheduler)
                    blnResult = true;
				else if(objRuntimeVariableEventArgs.Result.ToString().ToUpper() == "OK")
                    blnResult = true;
            }
            else
            {
                blnResult = true;
            }
            return blnResult;
        }

        /// <summary>
        /// Returns runtime criteria in a shape that depends on the engine version: a
        /// List&lt;FieldDetail&gt; for qs10000, and the run info's runtime DataTable otherwise. T
        /// must match that shape or the cast through object throws InvalidCastException. When
        /// nothing is found, default(T) is returned.
        /// </summary>
        public T GetRunTimeVariablesValues<T>(TypeOfRun pTypeOfRun)
        {
            log.Debug("GetRunTimeVariableValue Generic method being called");
            T resultReturn = default(T);
            if(_enumAthenaEnginerVer == AthenaEngineVersion.qs10000)
            {
                // The clone is synchronized with the base field list before the runtime criteria
                // are read from it.
                this.MobjFieldList.SyncCloneWithBaseFieldList();
                List<FieldDetail> runTimeCriteriaField = this.MobjFieldList.GetRunTimeCriteriaFields();
                if(runTimeCriteriaField.Count > 0)
                {
                    resultReturn = (T)(object)runTimeCriteriaField;
                    log.Debug("Object type caste to List<FieldDetail> type: Success");
                }
            }
            else
            {
                // As a side effect, this also refreshes MdtRunTimeVariable from the run info.
                MdtRunTimeVariable = MobjRunInfo.RunTimeVariables;
                if(this.MdtRunTimeVariable != null && this.MdtRunTimeVariable.Rows.Count > 0)
                {
                    resultReturn = (T)(object)this.MdtRunTimeVariable;
                    log.Debug("Object type caste to DataTable type: Success");
                }
            }
            log.Debug("GetRunTimeVariableValue Generic method call: Success");
            return resultReturn;
        }
        public string GetRunTimeVariableCmdLineString(List<AthenaQuery> plsLinkedQueryObject)
        {
            return GetRunTimeVariableCmdLineString(plsLinkedQueryObject, false);
        }
        /// <summary>
        /// Builds the runtime values of all given queries as one string. Each query contributes
        /// 'name~~fields', queries are joined by '~~', and fields by '~'. Each field is written as
        /// 'Table.Field' followed by '#values' for every non-null condition, with the values joined
        /// by '|'.
        /// </summary>
        public string GetRunTimeVariableCmdLineString(List<AthenaQuery> plsLinkedQueryObject, bool pblnForSQL)
        {
            StringBuilder sbQueryName = new StringBuilder();
            string strRTVar = string.Empty;
            foreach (AthenaQuery objLinkedQueryObject in plsLinkedQueryObject)
            {
                List<FieldDetail> fieldDetailObj = objLinkedQueryObject.MobjFieldList.GetRunTimeCriteriaFields();

                // For example, field T.F with a Between 10..20 condition and an '=' X condition
                // yields 'T.F#10|20#X'.
                foreach (FieldDetail objFieldDetail in fieldDetailObj)
                {
                    bool isFirstCondition = true;
                    string strFirstPart = string.Empty;
                    foreach (FieldCondition objFieldCondition in objFieldDetail.Conditions)
                    {
                        // Null condition slots are skipped entirely and add no '#'.
                        if (objFieldCondition != null)
                        {
                            // The field name is written once, before the first non-null
                            // condition's '#'.
                            if (isFirstCondition)
                            {
                                strFirstPart = strFirstPart + objFieldDetail.TableDisplayName + "." + objFieldDetail.FieldName;
                            }

                            isFirstCondition = false;
                            strFirstPart += "#";
                            string strSecondPart = string.Empty;

                            if (objFieldCondition.Values != null)
                            {
                                foreach (BaseDataType baseDataType in objFieldCondition.Values)
                                {
                                    if (baseDataType != null)
                                    {
                                        // Excel file values are written in the '*' form that
                                        // FillRunTimeValues parses:
                                        // path*sheet*column*startRow*endRow*useResultFile, always
                                        // with the sixth part. Other values write Value alone.
                                        if (baseDataType.ValueType == DataValueType.FileValue && baseDataType.FileType == FileValueType.Excel)
                                        {
                                            strSecondPart += baseDataType.Value + "*" + baseDataType.SheetName + "*" + baseDataType.ColName + "*" + baseDataType.StartRow.ToString() + "*" + baseDataType.EndRow + "*" + baseDataType.UseResultFileForInCriteria + "|";
                                        }
                                        else
                                        {
                                            strSecondPart = strSecondPart + baseDataType.Value + "|";
                                        }

                                    }
                                }
                            }
                            // Removes the trailing '|'. A condition with no values still leaves
                            // its '#', so 'T.F#' marks an empty condition.
                            if (!string.IsNullOrEmpty(strSecondPart))
                            {
                                strSecondPart = strSecondPart.Substring(0, strSecondPart.Length - 1);
                                strFirstPart = strFirstPart + strSecondPart;
                            }
                        }
                    }
                    // The part is empty only when every condition slot of the field is null; such
                    // a field adds nothing.
                    if (!string.IsNullOrEmpty(strFirstPart))
                    {

                        strRTVar = strRTVar + strFirstPart;
                        strRTVar = strRTVar + "~";
                    }
                }
                // Drops the trailing '~'. A query with no runtime fields adds nothing, not even
                // its name.
                if (strRTVar.Length > 1)
                {
                    strRTVar = strRTVar.Substring(0, strRTVar.Length - 1);

                    // For SQL only the file name part of QryFileName is kept; otherwise the full
                    // stored value is used.
                    if (pblnForSQL)
                        sbQueryName.Append(Path.GetFileName(objLinkedQueryObject.QryFileName) + "~~" + strRTVar + "~~");
                    else
                        sbQueryName.Append(objLinkedQueryObject.QryFileName + "~~" + strRTVar + "~~");
                }

                // Reset per query so the next query's fields start from an empty string.
                strRTVar = string.Empty;
            }

            // Drops the final '~~'. For example, two queries give 'q1~~T.F#A~~q2~~T.G#B'. With no
            // runtime fields anywhere the result is empty.
            if (!string.IsNullOrEmpty(sbQueryName.ToString()))
            {
                strRTVar = sbQueryName.ToString();
                strRTVar = strRTVar.Substring(0, strRTVar.Length - 2);
            }

            return strRTVar;
        }

        #endregion GetRunTimeVariablesValues

        #endregion Run Time Variables

        #region PreviewRun

        /// <summary>
        /// This functions executes the Preview run if the count of recoreds is more than 0
        /// </summary>
        /// <param name="pobjConnector">This is an input/output parameter referring an instance of SapConnector object</param>
        /// <param name="pdtblMapperData"></param>
        /// <returns></returns>
        public DataTable PreviewRun(ref SapConnector pobjConnector, DataTable pdtblMapperData)
        {
            QueryResultDetail objQueryResult = null;
            SapDataExtractor objSapDataExtractor = null;

            // With UseEncoding set, the connection uses Encoding.Default, which is the system's
            // default code page.
            if (UseEncoding)
            {
                pobjConnector.SapConnectionObj.SetEncoding(Encoding.Default);
            }

            // The extractor is chosen from the run info and returned through the ref parameter;
            // the connector is passed by reference as well.
            SapDataExtractor.GetDataExtractorObject(ref pobjConnector, ref objSapDataExtractor, MobjRunInfo);
            string strCompanyCode = string.Empty;
            // Clears the SQL text left from any earlier run and resets the authorization exception
            // table before extraction.
            _mobjRunInfo.EvaluatedSqlText = string.Empty;
            objSapDataExtractor.InitializeAuthorizationExceptionTable();

            // WFM and LDB extractors get a new GUID string as the company code on each preview;
            // other extractors get an empty string.
            if (objSapDataExtractor is WFMDataExtractor || objSapDataExtractor is LDBDataExtractor)
            {
                strCompanyCode = Guid.NewGuid().ToString();
            }

            //Raise event to get user acceptance about left join null values
            if (OnAthenaEngineWarnings != null && objSapDataExtractor is WFMDataExtractor)
            {
                //120 – For LeftTableNullValues
                //Don't allow to execute Preview and keep showing warning
                string strWarningMsg = CheckNullinLeftTable(objSapDataExtractor, (int)SQLConstructStage.LeftTableNullValues);
                // A warning is raised only when the null check returned a message. A handler
                // returning false aborts the preview.
                if (!string.IsNullOrEmpty(strWarningMsg))
                {
                    if (!OnAthenaEngineWarnings(this, new AthenEngineWarningsEventArgs(strWarningMsg, WarningType.LeftJoinNullValue)))
                    {
                        throw new Exception(AthenaEngineResource.IDM_RunAborted);
                    }
                }
            }

            // Input file paths are placed in the field conditions before the extraction reads
            // them.
            SetInputFilePathinFieldCondition();

            //Getting Query Result 
            objQueryResult = GetQueryResultAsyn(objSapDataExtractor, MobjRunInfo, (int)SQLConstructStage.LeftTableConstruction, 0, (int)SQLConstructStage.LeftTableNullValues, QueryResult.QueryPreviewRun, strCompanyCode);
            //Stop running icon for progress dialog if run is completed
            StartShowRunningIcon(this, ShowRunningIconOptions.Hide);

            // A null result, an empty result list or zero records all count as no data. The
            // authorization filter message is used when it is non-empty; otherwise the no-records
            // message names the SAP system.
            if ((objQueryResult == null) ||
                (objQueryResult.AlQueryResult.Count <= 0) ||
                (objQueryResult.IntRecordCount == 0))
            {
                // To check if table filter results in given status.
                string strErrorMessage = objSapDataExtractor.CreateFilterAuthString();
                if (!string.IsNullOrEmpty(strErrorMessage))
                {
                    throw new AthenaQueryException(strErrorMessage);
                }
                else
                {
                    throw new AthenaQueryException(string.Format(AthenaEngineResource.AQ_IDM_NoRecFound, pobjConnector.SystemName));
                }
            }
            // Only the first result table is used; FormatPreviewData receives it by reference and
            // may replace it.
            DataTable dtNewQueryResult = (DataTable)objQueryResult.AlQueryResult[0];
            FormatPreviewData(ref dtNewQueryResult, pdtblMapperData, pobjConnector.FMExistence);

            return dtNewQueryResult;
        }
        #endregion

        #region Sap Trace Functions

        /// <summary>
        /// This function writes SAP Trace into the file created
        /// </summary>
        /// <param name="pstrSapTrace">This is an input parameter referring to a string object</param>
        /// <returns>A logical value referring that the function succeeded</returns>
        public static bool WriteTrace(string pstrSapTrace)
        {
            FileStream fsFileStream = null;
            StreamWriter swStreamWriter = null;

            // The log folder setting is joined by plain concatenation, so it needs its trailing
            // separator. The second-resolution time stamp names the file, and FileMode.Create
            // overwrites a file written in the same second.
            string strFilePath = (ApplicationOptions.Instance.ApplicationDefault.DefaultPathLogFile + "SAPTrace_" +
                                  DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) +
                                  ".txt");
            try
            {
                fsFileStream = new FileStream(strFilePath, FileMode.Create);
                // The trace is written as UTF-16.
                swStreamWriter = new StreamWriter(fsFileStream, Encoding.Unicode);
                // A null or empty trace still leaves an empty file.
                if (!string.IsNullOrEmpty(pstrSapTrace))
                {
                    swStreamWriter.WriteLine(pstrSapTrace);
                }
                if (File.Exists(strFilePath))
                {
                    // Process.Start opens the file with the program the shell associates with .txt
                    // files.
                    Process.Start(strFilePath);
                }
            }
            catch (Exception e)
            {
                // Any failure, including one from Process.Start, is logged and reported as false
                // rather than thrown.
                log.Error("Error in writing trace : ", e);
                return false;
            }
            finally
            {
                // The writer is closed before the stream it wraps, and both references are
                // cleared.
                if(swStreamWriter != null)
                {
                    swStreamWriter.Close();
                    swStreamWriter = null;
                }
                if (fsFileStream != null)
                {
                    fsFileStream.Close();
                    fsFileStream = null;
                }
            }
            return true;
        }        
        #endregion SAP Trace Functions
    }
}

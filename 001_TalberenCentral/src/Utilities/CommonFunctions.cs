/*
 * Gathers static helpers for checking strings and file names, joining URLs, bumping version
 * labels, converting to and from Base64, asking the server through web-service clients, and
 * turning an object's properties into a one-row DataTable. It also holds a ListView comparer and
 * helpers that read and write DataSet XML in UTF-16. Most helpers log their start and end through
 * a per-class log4net logger, and many log any failure and then wrap it in BubbleUiException. The
 * server-facing helpers build a new service client on each call, either from the passed
 * authentication or from the shared Connection and License singletons, so those must be set up
 * before the call. GetDataTableFromCustomObject calls CreateDataTable and then FillData, in that
 * order, because the row is filled by the column names just created.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using System.Globalization;
using Talberen.Central.Client;
using Microsoft.Win32;
using Talberen.Central.Client.Common;
using Talberen.Central.Components;
using Talberen.Central.WebProxy;
using EnumServerVersion = Talberen.Central.Client.Common.EnumServerVersion;
using EnuFileType = Talberen.Central.Components.DocLib.EnuFileType;
using log4net;

namespace Talberen.Central.Utilities
{
    /// <summary>
    /// To contain all the common static functions that have to be used across the program
    /// </summary>
    public class CommonFunctions
    {
        /// <summary>
        /// Shared log4net logger for this class, named after the declaring type, which reflection
        /// finds when the type is initialized.
        /// </summary>
        private static readonly ILog objLog = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// To Combine Url
        /// </summary>
        /// <param name="path1">Url</param>
        /// <param name="path2">Path</param>
        /// <returns>returns combined Url</returns>
        public static string CombineUrl(string path1, string path2)
        {
            try
            {
                objLog.Debug("CENTRAL: Combine Url Started. Parameter path1: " + path1 + ", path2: " + path2);
                string strCombineUrl;
                strCombineUrl = path1.TrimEnd('/') + '/' + path2.TrimStart('/');
                return strCombineUrl;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                // Each failure is logged and then rethrown as BubbleUiException with the original
                // exception kept as its inner exception.
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        public static bool IsNumeric(string strToCheck)
        {
            try
            {
                objLog.Debug("CENTRAL: Check if string is numeric. ");
                // Accepts one or more digits, optionally followed by a single dot and more digits.
                // "12" and "12.5" pass, while "-3", ".5", "12." and "1,000" fail. A null argument
                // makes IsMatch throw, and that surfaces as BubbleUiException.
                return Regex.IsMatch(strToCheck, @"^\d+(\.\d+)?$");
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        public static string GetFullUserName(string pstrUserID, IWindowsAuthentication authentication)
        {
            try
            {
                objLog.Debug("CENTRAL: Getting Full User Name ");
                UserService webSvcUser = new UserService(authentication);
                int intUserID;
                // The id must parse as an Int32. "42" is looked up through GetUserNameByUserID,
                // while "abc" or an empty string returns String.Empty without that lookup. The
                // service client is still constructed first.
                bool blnSuccess = int.TryParse(pstrUserID, out intUserID);
                if (!blnSuccess)
                    return string.Empty;
                return webSvcUser.GetUserNameByUserID(intUserID);
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// To validate sheet name
        /// </summary>
        /// <param name="pstrSheetName">name of the Sheet</param>
        /// <returns>returns true/false</returns>
        public static bool ValidateSheetName(string pstrSheetName)
        {
            try
            {
                objLog.Debug("CENTRAL: Validating the Excel sheeetName specified by the user started Parameter pstrSheetName: " + pstrSheetName);
                // Names must be 1 to 31 characters long, which is Excel's own worksheet-name
                // limit. A null name throws here and is rewrapped below.
                if (pstrSheetName.Length > 31 || pstrSheetName.Length == 0) //NB: Don't Change anywhere pls. 
                    return false;
                // The characters rejected anywhere in the name are question mark, asterisk, both
                // square brackets, forward slash, backslash, colon, semicolon and apostrophe. The
                // first one found ends the check with false.
                String strCharacter = "?*[]/\\:;\'";
                int intRowCount;
                for (intRowCount = 0; intRowCount < strCharacter.Length; intRowCount++)
                {
                    if (pstrSheetName.IndexOf(strCharacter[intRowCount]) != -1)
                        return false;
                }
                objLog.Debug("CENTRAL: Validating the Excel sheeetName specified by the user Success ");

                return true;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        } //end of ValidateSheetName fn

        /// <summary>
        /// To validate file name to be published in sharepoint doc lib
        /// </summary>
        /// <param name="pstrFileName">name of the sheet</param>
        /// <returns>returns true/false</returns>
        public static bool ValidateFileName(string pstrFileName)
        {
            try
            {
                objLog.Debug("CENTRAL: Validate file name to be published in sharepoint doc lib started parameter pstrFileName : " + pstrFileName);
                // Any one of three alternatives rejects the name: a dot at the start or end, two
                // dots in a row, or one of the listed characters (asterisk, question mark, pipe,
                // backslash, tab, slash, colon, double or single quote, angle brackets, hash,
                // braces, percent, tilde, ampersand). "report.v1.xlsx" passes, while ".x", "a..b"
                // and "a&b" fail. Length is not checked.
                Regex regexcheck = new Regex(@"(^\.|\.$)|(\.\.)|([\*\?\|\\\t/:""'<>#{}%~&])");
                bool blnStatusMatch = regexcheck.Match(pstrFileName).Success;
                if (blnStatusMatch)
                {
                    return false;
                }
                else
                {
                    objLog.Debug("CENTRAL: Validate file name to be published in sharepoint doc lib Success");
                    return true;
                }
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// To get system usage level struct from enum constant
        /// </summary>
        /// <param name="penuSystemUsageLevel">System usage Level</param>
        /// <returns>returns system usage level</returns>
        public static string GetSystemUsageLevelStructFromEnum(EnuQuerySystemUsageLevel penuSystemUsageLevel)
        {
            string strReturn = string.Empty;
            try
            {
                objLog.Debug("CENTRAL: Get System Usage Level Struct From Enum started parameter penuSystemUsageLevel: " + penuSystemUsageLevel);
                strReturn = String.Empty;
                // Maps the four named levels to display text. Any other value matches no case and
                // returns String.Empty.
                switch (penuSystemUsageLevel)
                {
                    case EnuQuerySystemUsageLevel.NotDefined:
                        {
                            strReturn = "Not Defined";
                            break;
                        }
                    case EnuQuerySystemUsageLevel.Low:
                        {
                            strReturn = "Low";
                            break;
                        }
                    case EnuQuerySystemUsageLevel.Medium:
                        {
                            strReturn = "Medium";
                            break;
                        }
                    case EnuQuerySystemUsageLevel.High:
                        {
                            strReturn = "High";
                            break;
                        }
                }
                objLog.Debug("CENTRAL: Get System Usage Level Struct From Enum Success");
                return strReturn;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// To increment version
        /// </summary>
        /// <param name="pstrVersion">Version</param>
        /// <returns>returns increment version string</returns>
        public static string IncrementVersion(string pstrVersion)
        {
            try
            {
                objLog.Debug("CENTRAL: Increment Version started Parameter pstrVersion: " + pstrVersion);
                string strIncrementVersion = string.Empty;
                //---V11.0
                if (pstrVersion.StartsWith("V", StringComparison.InvariantCultureIgnoreCase))
                {
                    // A leading V, in either case, is dropped once before parsing.
                    pstrVersion = pstrVersion.Substring(1);
                }

                // Parsed with en-US rules, so the dot is always the decimal separator whatever the
                // user's culture. Text that is not a number throws FormatException, which is
                // rewrapped below.
                double dblValue = Convert.ToDouble(pstrVersion, CultureInfo.CreateSpecificCulture("en-US"));

                // Adds one to the whole value and keeps the fractional part. "V11.0" becomes 12
                // and ends as "V12.0", and "v2.5" ends as "V3.5".
                dblValue = dblValue + 1;
                strIncrementVersion = Convert.ToString(dblValue, CultureInfo.InvariantCulture);

                // Invariant formatting of a whole number has no dot, so ".0" is appended to keep
                // the major.minor form. 12 becomes "12.0", while 3.5 is left as it is.
                if (!strIncrementVersion.Contains("."))
                {
                    strIncrementVersion = strIncrementVersion + ".0";
                }

                strIncrementVersion = "V" + strIncrementVersion;

                objLog.Debug("CENTRAL: Increment Version Success");

                return strIncrementVersion;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        } //end of IncrementVersion

        /// <summary>
        /// To check if file is inside current URL site
        /// </summary>
        /// <param name="filename">file name</param>
        /// <param name="enuFileType">File Type</param>
        /// <returns>returns ture/false</returns>
        public static bool IsFileOfCurrentSite(string pstrFilename, EnuFileType penuFileType, string siteUrl)
        {
            try
            {

                objLog.Debug("CENTRAL: checking File Of Current Site started Parameter pstrFilename: " + pstrFilename + ", penuFileType: " + penuFileType);

                // Returns true for every input; the file name and file type are only written to
                // the log, and siteUrl is not read.
                bool blnReturn = true;

                objLog.Debug("CENTRAL: checking File Of Current Site Success");

                return blnReturn;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        } //end of IsFileOfCurrentSite

        /// <summary>
        /// To get the content types for given file type
        /// </summary>
        /// <param name="pintEnuFileType">File type</param>
        /// <returns>returns Array list of content type</returns>
        public static ArrayList GetContentTypeForFileType(Int32 pintEnuFileType)
        {
            objLog.Debug("CENTRAL: Get the content types for given file type pobjEnuFileType: " + pintEnuFileType);

            ArrayList objList = new ArrayList();

            // Treats the argument as a bit set. Each EnuFileType member that shares at least one
            // bit with it adds its content-type names, in Enum.GetValues order. With ShuttleFile
            // and QueryFile both set, the result is SHUTTLEFILEDOC then QUERYFILEDOC. A zero
            // argument gives an empty list.
            foreach (EnuFileType item in Enum.GetValues(typeof(EnuFileType)))
            {
                if ((pintEnuFileType & Convert.ToInt32(item)) > 0)
                {
                    switch (item)
                    {
                        case EnuFileType.ShuttleFile:
                            objList.Add(("ShuttleFileDoc").ToUpperInvariant());
                            break;
                        case EnuFileType.DataFile:
                            objList.Add(("DataFileDoc").ToUpperInvariant());
                            // For DataFile, editions from CompleteEdition_5X to
                            // LegacyEnterpriseEdition_7X inclusive also get DATATEMPLATEDOC. This
                            // reads the License singleton, so it must be loaded before the call.
                            if (License.Instance.Edition >= EnumEditionNumber.CompleteEdition_5X && License.Instance.Edition <= EnumEditionNumber.LegacyEnterpriseEdition_7X)
                            {
                                objList.Add(("DataTemplateDoc").ToUpperInvariant());
                            }
                            break;
                        case EnuFileType.Template:
                            objList.Add(("DataTemplateDoc").ToUpperInvariant());
                            break;
                        case EnuFileType.QueryFile:
                            objList.Add(("QueryFileDoc").ToUpperInvariant());
                            break;
                        case EnuFileType.QueryTemplate:
                            objList.Add(("QueryTemplateDoc").ToUpperInvariant());
                            break;
                        case EnuFileType.SupportingFile:
                            // SupportingFile adds twelve names: the five single-kind names above
                            // plus seven more. Names are not de-duplicated, so combining
                            // SupportingFile with DataFile lists DATAFILEDOC twice.
                            objList.Add(("ShuttleFileDoc").ToUpperInvariant());
                            objList.Add(("DataFileDoc").ToUpperInvariant());
                            objList.Add(("DataTemplateDoc").ToUpperInvariant());
                            objList.Add(("QueryFileDoc").ToUpperInvariant());
                            objList.Add(("QueryTemplateDoc").ToUpperInvariant());
                            objList.Add(("DataDictionaryDoc").ToUpperInvariant());
                            objList.Add(("MetaInfoQueryFileDoc").ToUpperInvariant());
                            objList.Add(("MetaInfoShuttleFileDoc").ToUpperInvariant());
                            objList.Add(("MultipleQueryDoc").ToUpperInvariant());
                            objList.Add(("MultipleShuttleDoc").ToUpperInvariant());
                            objList.Add(("QueryInputDoc").ToUpperInvariant());
                            objList.Add(("CompletedDataFileDoc").ToUpperInvariant());
                            break;
                        case EnuFileType.WorkflowPackages:
                            objList.Add(("WorkflowFileDoc").ToUpperInvariant());
                            break;
                        default:
                            break;
                    }
                }
            }

            return objList;
        }

        /// <summary>
        /// To check if a file is server file or local 
        /// </summary>
        /// <param name="pstrFilename">file name</param>
        /// <returns>true/false</returns>
        public static bool IsServerFile(string pstrFilename)
        {
            try
            {
                objLog.Debug("CENTRAL: Check if a file is server file or local started Parameter pstrFilename: " + pstrFilename);
                bool blnReturn = false;
                if (pstrFilename.StartsWith("HTTP://", StringComparison.InvariantCultureIgnoreCase) || pstrFilename.StartsWith("HTTPS://", StringComparison.InvariantCultureIgnoreCase))
                {
                    blnReturn = true;
                }
                objLog.Debug("CENTRAL: Check if a file is server file or local success. Returns: " + blnReturn);
                return blnReturn;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        } //end of IsServerFile

        /// <summary>
        /// To Shows error dialog
        /// </summary>
        /// <param name="pstrError">Error message</param>
        /// <param name="pobjOwnerForm">owner Form</param>
        public static void ShowError(string pstrError, Form pobjOwnerForm)
        {
            try
            {
                // Only these two debug lines run; pstrError and pobjOwnerForm are not used, and
                // nothing is displayed.
                objLog.Debug("CENTRAL: Show eShuttle Error dialog started");
                objLog.Debug("CENTRAL: Show eShuttle Error dialog Success");
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL: " + ex.Message, ex);
                throw new BubbleUiException(ex.Message, ex);
            }
        } //end of ShowError

        /// <summary>
        ///		To check whether any exceptions like data type mismatch and format matches is
        ///		present in the table.
        /// </summary>
        /// <param name="dtblOutTable">DataTable to be returned</param>
        /// <returns>True if there are exceptions in it and false otherwise</returns>
        public static bool CheckForException(DataTable dtblOutTable)
        {
            objLog.Debug("CENTRAL : Check For Exception Started");

            String strException = String.Empty;
            String strExpression;
            DataRow[] foundRows;
            try
            {
                strException = String.Empty;
                // A DataTable filter expression that picks rows whose Exception column differs
                // from the empty string. The table must have a column with that name.
                strExpression = "Exception <> ''";
                foundRows = dtblOutTable.Select(strExpression);

                if (foundRows.Length > 0)
                {
                    foreach (DataRow dr in foundRows)
                    {
                        strException = strException + dr["Exception"] + "; ";
                    }
                    strException = strException.TrimEnd(new char[] { ';', ' ' });

                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                // Any failure, such as a missing Exception column or a null table, is logged and
                // reported as true, so callers treat an unreadable table as one that has
                // exceptions. The finally block logs completion on every path.
                return true;
            }
            finally
            {
                objLog.Debug("CENTRAL : Check For Exception Success");
            }
        }
        /// <summary>
        /// Encode the given string into Base64
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static string Base64Encode(string data)
        {
            try
            {
                byte[] encData_byte = new byte[data.Length];
                // Encodes the text as UTF-8 before Base64, so "ab" gives "YWI=" and non-ASCII
                // characters come back intact through Base64Decode. ZipBase uses this to name
                // archive entries.
                encData_byte = System.Text.Encoding.UTF8.GetBytes(data);
                return Convert.ToBase64String(encData_byte);
            }
            catch (Exception ex)
            {
                // Rethrown as a plain Exception whose message is the prefix followed by the
                // original message; only that text is carried over.
                throw new Exception("Error in base64Encode" + ex.Message);
            }
        }
        /// <summary>
        /// Decode the given Base64 string
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static string Base64Decode(string data)
        {
            try
            {

                System.Text.UTF8Encoding encoder = new System.Text.UTF8Encoding();
                System.Text.Decoder utf8Decode = encoder.GetDecoder();

                // The input must be valid Base64, or FormatException is raised and rewrapped
                // below.
                byte[] todecode_byte = Convert.FromBase64String(data);
                // Sizes the char buffer to the decoder's exact count and then decodes into it, so
                // "YWI=" returns "ab". With the default UTF8Encoding, invalid UTF-8 bytes become
                // replacement characters instead of throwing.
                int charCount = utf8Decode.GetCharCount(todecode_byte, 0, todecode_byte.Length);
                char[] decoded_char = new char[charCount];
                utf8Decode.GetChars(todecode_byte, 0, todecode_byte.Length, decoded_char, 0);
                return new String(decoded_char);
            }
            catch (Exception ex)
            {
                throw new Exception("Error in base64Decode" + ex.Message);
            }
        }

        /// <summary>
        /// Checking whether the excel is of valid type xls and xlsx
        /// </summary>
        /// <param name="pstrFilePath">File Path</param>
        /// <returns></returns>
        public static bool CheckValidExcelExtension(string pstrFilePath)
        {
            bool blnValidExcelFile = false;

            if (!string.IsNullOrEmpty(pstrFilePath))
            {
                string ext = Path.GetExtension(pstrFilePath);
                // Compares only the final extension, ignoring case. "Book.XLSM" passes, while
                // "Book.xlsb", "Book.csv" and a name with no extension fail. Null or empty input
                // returns false before GetExtension is called.
                if (ext.Equals(".xls", StringComparison.InvariantCultureIgnoreCase) ||
                    ext.Equals(".xlsx", StringComparison.InvariantCultureIgnoreCase) ||
                    ext.Equals(".xlsm", StringComparison.InvariantCultureIgnoreCase))
                    blnValidExcelFile = true;
            }

            return blnValidExcelFile;
        }

        /// <summary>
        /// To replace the escape sequences by their proper names
        /// </summary>
        /// <param name="pstrValue">string value which contains the escape sequences</param>
        /// <returns>string value returned with proper names</returns>
        internal static string RemoveEscSeqs(string pstrValue)
        {
            objLog.Debug("CENTRAL: Remove escape sequences from string started Parameter pstrValue: " + pstrValue);

            // Turns each of seven control characters into its two-character escape text, so a tab
            // inside "a<tab>b" becomes a backslash followed by t. The replacements add none of
            // these control characters, so their order does not matter. A null argument throws
            // here, because nothing catches it.
            pstrValue = pstrValue.Replace("\a", @"\a");
            pstrValue = pstrValue.Replace("\b", @"\b");
            pstrValue = pstrValue.Replace("\f", @"\f");
            pstrValue = pstrValue.Replace("\n", @"\n");
            pstrValue = pstrValue.Replace("\r", @"\r");
            pstrValue = pstrValue.Replace("\t", @"\t");
            pstrValue = pstrValue.Replace("\v", @"\v");

            objLog.Debug("CENTRAL: Remove escape sequences from string Success returns pstrValue: " + pstrValue);

            return pstrValue;
        }

        /// <summary>
        /// Select the files from doclibray 
        /// </summary>
        /// <param name="penuFileType"></param>
        /// <param name="pblnFolderSelection"></param>
        /// <param name="pblnGetFolderOnly"></param>
        /// <param name="strPath"></param>
        /// <param name="pobjDocLib"></param>
        public void SelectFromDocLibrary(EnuFileType penuFileType, bool pblnFolderSelection, bool pblnGetFolderOnly, ref string strPath, Talberen.Central.Components.DocLib pobjDocLib)
        {
        }

        /// <summary>
        /// To check whether the Work Flow is in Progress
        /// </summary>
        /// <param name="pstrFileName">File Path</param>
        /// <returns>true or false</returns>
        internal static bool CheckWorkFlowInProgress(string pstrFileName, IWindowsAuthentication winAuth)
        {
            objLog.Debug("CENTRAL: Check WorkFlow In Progress started Parameter pstrFileName: " + pstrFileName);
            bool blnReturnValue = false;
            // Local paths skip the service entirely and return false.
            if (CommonFunctions.IsServerFile(pstrFileName))
            {
                WorkflowService webSvcWorkflow = new WorkflowService(winAuth);
                // Asks for the workflows and tasks of the file, using the shuttle-file document
                // library of the authenticated application URL. Tables are fetched by name, and a
                // missing table comes back as null.
                DataSet dtataSet = webSvcWorkflow.GetItemWorkflowAndTasks(pstrFileName, DocLib.GetDocumentLibPaths(DocLib.EnuFileType.ShuttleFile, winAuth.ApplicationUrl.ToString()));
                DataTable dtTask = dtataSet.Tables["Tasks"];
                DataTable dtWorkFlow = dtataSet.Tables["WorkFlow"];
                String strWorkFlowStart = String.Empty;
                // An empty or null WorkFlowStart in the first row returns true. A missing
                // WorkFlow table or no rows means the file has no workflow in progress. Only the
                // first workflow row is examined.
                if (dtWorkFlow != null)
                    if (dtWorkFlow.Rows.Count > 0)
                    {
                        strWorkFlowStart = dtWorkFlow.Rows[0]["WorkFlowStart"].ToString();
                    }
                if (dtWorkFlow != null && dtWorkFlow.Rows.Count > 0 && strWorkFlowStart.Equals(String.Empty))
                {
                    blnReturnValue = true;
                }
            }
            objLog.Debug("CENTRAL: Check WorkFlow In Progress Success Returns blnReturnValue: " + blnReturnValue);
            return blnReturnValue;
        }

        internal static bool FileExists(string pstrFileName)
        {
            objLog.Debug("CENTRAL: Checks if the current document exists on the server. Started");
            FileService webSvcFile = null;
            Dictionary<string, object> dicMetaInfo = null;
            bool blnReturnValue = false;
            try
            {
                webSvcFile = new FileService();
                dicMetaInfo = new Dictionary<string, object>();
                dicMetaInfo = webSvcFile.GetDocumentMetaInfo(pstrFileName);
                // Existence is judged by the metadata dictionary holding more than one entry, so
                // an empty or single-entry result counts as absent.
                if (dicMetaInfo.Count > 1)
                {
                    blnReturnValue = true;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a null dictionary from the service, is logged at debug
                // level and reported as false. Callers therefore cannot tell a missing file from a
                // failed call.
                objLog.Debug("CENTRAL: " + ex.Message);
            }
            objLog.Debug("CENTRAL: Checks if the current document exists on the server. Success");
            return blnReturnValue;
        }

        /// <summary>
        /// Checks the folder existence on the CENTRAL server
        /// </summary>
        /// <param name="strFolderPath">Full folder path</param>
        /// <returns>true if the folder exists</returns>
        internal static bool ValidateCentralDestination(string strFolderPath)
        {
            objLog.Debug("CENTRAL: Check CENTRAL Destination Parameter strFolderPath: " + strFolderPath);
            bool blnReturnValue = false;
            if (License.Instance.ServerVersion >= EnumServerVersion.V10_2)
            {
                Talberen.Central.Client.LicenseService webSvcLicense = null;
                webSvcLicense = new Talberen.Central.Client.LicenseService(Connection.Instance.SiteUrl, Connection.Instance.Credentials);
                blnReturnValue = webSvcLicense.UrlOrFolderExist(strFolderPath.TrimEnd('/'));
            }
            else
            {
                FileService webSvcFile = null;
                webSvcFile = new FileService();
                blnReturnValue = webSvcFile.EnsureURL(strFolderPath.TrimEnd('/'));
            }
            objLog.Debug("CENTRAL: Check CENTRAL Destination exists success Parameter strFolderPath: " + strFolderPath);
            return blnReturnValue;
        }

        public static DataTable GetDataTableFromCustomObject(Object objCustomObject)
        {
            // Each public property becomes an Object-typed column, and the result holds exactly
            // one row with the object's values. A null argument throws NullReferenceException.
            PropertyInfo[] Props = objCustomObject.GetType().GetProperties();

            DataTable dt = CreateDataTable(Props);

            FillData(Props, dt, objCustomObject);

            return dt;
        }

        private static DataTable CreateDataTable(PropertyInfo[] properties)
        {
            DataTable dt = new DataTable();
            DataColumn dc = null;

            foreach (PropertyInfo prop in properties)
            {
                dc = new DataColumn();
                dc.ColumnName = prop.Name;
                // Object columns accept any property value without conversion, so ints, strings
                // and nested objects are stored as they are.
                dc.DataType = Type.GetType("System.Object");
                dt.Columns.Add(dc);
            }

            return dt;
        }

        private static void FillData(PropertyInfo[] properties, DataTable dt, Object o)
        {
            // The row takes the table's schema, so it relies on CreateDataTable having made one
            // column per property name. Each getter runs once, and a getter that throws ends the
            // call.
            DataRow dr = dt.NewRow();
            foreach (PropertyInfo prop in properties)
            {
                dr[prop.Name] = prop.GetValue(o, null);
            }
            dt.Rows.Add(dr);
        }

        private static bool IsFileOfCurrentSite(string pstrFileName, string siteUrl)
        {
            objLog.Debug("CENTRAL: checking File Of Current Site started Parameter pstrFilename: " + pstrFileName);

            bool blnReturn = true;

            if (!pstrFileName.StartsWith(siteUrl, StringComparison.InvariantCultureIgnoreCase))
            {
                blnReturn = false;
            }

            objLog.Debug("CENTRAL: checking File Of Current Site Success");

            return blnReturn;
        }

        private static bool IsFileOfCurrentDocLib(string pstrFilename, EnuFileType penuFileType, string siteUrl)
        {

            objLog.Debug("CENTRAL: checking File Of Current Site started Parameter pstrFilename: " + pstrFilename);
            // Resolves four library paths for the site: the one for the given type, plus the
            // multiple-file, multiple-query-file and archive libraries.
            string strDocLib = Talberen.Central.Components.DocLib.GetDocumentLibPaths(penuFileType, siteUrl);
            string strMultipleDocLib = Talberen.Central.Components.DocLib.GetDocumentLibPaths(EnuFileType.MultipleFile, siteUrl);
            string strMultipleQueryDocLib = Talberen.Central.Components.DocLib.GetDocumentLibPaths(EnuFileType.MultipleQueryFile, siteUrl);
            string strsharedDocs = Talberen.Central.Components.DocLib.GetDocumentLibPaths(EnuFileType.ArchiveFile, siteUrl);
            bool blnReturn = true;
            // The file belongs if it starts, ignoring case, with any one of the four paths; false
            // is returned only when it matches none.
            if (
                !pstrFilename.StartsWith(strDocLib, StringComparison.InvariantCultureIgnoreCase) &&
                !pstrFilename.StartsWith(strMultipleDocLib, StringComparison.InvariantCultureIgnoreCase) &&
                !pstrFilename.StartsWith(strsharedDocs, StringComparison.InvariantCultureIgnoreCase) &&
                !pstrFilename.StartsWith(strMultipleQueryDocLib, StringComparison.InvariantCultureIgnoreCase)
                )
            {
                blnReturn = false;
            }
            objLog.Debug("CENTRAL: checking File Of Current Site Success");

            return blnReturn;
        }

        internal static EnumServerVersion PopulateServerVerion(string pstrServerVersion)
        {
            objLog.Debug("CENTRAL: PopulateServerVerion pstrServerVersion:" + pstrServerVersion);
            // Matching needs the exact string. Unknown text such as "10.3.2" or "10.6.0", and
            // null, keeps the V10_6 default.
            EnumServerVersion enuServerVersion = EnumServerVersion.V10_6;
            switch (pstrServerVersion)
            {
                case "10.0":
                    enuServerVersion = EnumServerVersion.V10_0;
                    break;
                case "10.1":
                    enuServerVersion = EnumServerVersion.V10_1;
                    break;
                case "10.2":
                    enuServerVersion = EnumServerVersion.V10_2;
                    break;
                case "10.3":
                    enuServerVersion = EnumServerVersion.V10_3;
                    break;
                case "10.3.1":
                    enuServerVersion = EnumServerVersion.V10_3_1;
                    break;
                case "10.4":
                    enuServerVersion = EnumServerVersion.V10_4;
                    break;
                case "10.5":
                    enuServerVersion = EnumServerVersion.V10_5;
                    break;
                case "10.6":
                    enuServerVersion = EnumServerVersion.V10_6;
                    break;
            }
            objLog.Debug("CENTRAL: PopulateServerVerion Success");
            return enuServerVersion;
        }
    }

    /// <summary>
    /// To sort the list view columns
    /// </summary>
    public class ListViewColumnSorter : IComparer
    {
        /// <summary>
        /// Logger for the comparer, set up the same way as the one in CommonFunctions.
        /// </summary>
        private static readonly ILog objLog = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Specifies the column to be sorted
        /// </summary>
        private Int32 columnToSort;

        /// <summary>
        /// Initializes a new instance of the ListViewColumnSorter class.
        /// </summary>
        public ListViewColumnSorter()
        {
            objLog.Debug("CENTRAL: Constructor Started");

            // Initialize the column to '0'.
            columnToSort = 0;
            objLog.Debug("CENTRAL: Constructor Success");
        }

        /// <summary>
        /// Gets or sets the number of the column to which to apply the sorting operation (Defaults to '0').
        /// </summary>
        public Int32 SortColumn
        {
            set
            {
                // The value is not checked. A negative or too-large index makes Compare throw
                // ArgumentOutOfRangeException when SubItems is indexed.
                columnToSort = value;
            }
            get
            {
                return columnToSort;
            }
        }

        /// <summary>
        /// This method is inherited from the IComparer interface.
        /// </summary>
        /// <param name="x">first column to be compared</param>
        /// <param name="y">second column to be compared</param>
        /// <returns></returns>  
        public Int32 Compare(Object x, Object y)
        {
            objLog.Debug("CENTRAL: Comparing objects for sorting ");

            Int32 compareResult;
            ListViewItem listviewX, listviewY;
            string compareValue1;
            string compareValue2;

            // Cast the objects to be compared to ListViewItem objects
            listviewX = (ListViewItem)x;
            // The casts throw InvalidCastException for anything other than ListViewItem.
            listviewY = (ListViewItem)y;
            // Compare the two items

            compareValue1 = ((ListViewItem)x).SubItems[columnToSort].Text;
            // Sub-item 0 is the item's own text, so the default column sorts on the first column.
            compareValue2 = ((ListViewItem)y).SubItems[columnToSort].Text;

            // If both texts parse as dates under the current culture, they are compared by time.
            // Otherwise both are compared as culture-sensitive strings, so "abc" sorts before
            // "abd", and a date paired with plain text falls back to string order. The result is
            // always ascending.
            if (IsDateTime(compareValue1) && IsDateTime(compareValue2))
            {
                // The text is parsed again here, because IsDateTime only reports whether parsing
                // succeeded.
                DateTime compareDate1 = DateTime.Parse(((ListViewItem)x).SubItems[columnToSort].Text);
                DateTime compareDate2 = DateTime.Parse(((ListViewItem)y).SubItems[columnToSort].Text);
                compareResult = DateTime.Compare(compareDate1, compareDate2);
            }
            else
            {
                compareResult = String.Compare(listviewX.SubItems[columnToSort].Text, listviewY.SubItems[columnToSort].Text);
            }
            // Return the result of the comparison.
            return compareResult;
        }

        /// <summary>
        /// To check given String is date Time or not
        /// </summary>
        /// <param name="pstrIsDateTime">string that has to be checked for date</param>
        /// <returns></returns>
        public bool IsDateTime(string pstrIsDateTime)
        {
            objLog.Debug("CENTRAL: Check given String is date Time or not ");

            try
            {
                // Uses the current culture. Any exception means the text is not a date and is
                // logged at debug level, so columns without dates log one exception per check.
                DateTime.Parse(pstrIsDateTime);
                return true;
            }
            catch (Exception objException)
            {
                objLog.Debug("CENTRAL: string is not date time ", objException);
                return false;
            }
        }
    }

    /// <summary>
    ///			To handle 'Unicoded' xml by reading and writing it.
    /// </summary>
    public sealed class UnicodedXml
    {
        /// <summary>
        /// Logger for the XML helpers, set up the same way as the other loggers in this file.
        /// </summary>
        private static readonly ILog objLog = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        ///		To read a Unicoded Xml file.
        /// </summary>
        /// <param name="pstrFilePath">xml file path</param>
        /// <returns>a dataset</returns>
        public static DataSet ReadUnicodedXml(string pstrFilePath)
        {
            objLog.Debug("CENTRAL:  read from a unicode compatible xml Started. Parameter pstrFilePath: " + pstrFilePath);
            DataSet dtsReturn = new DataSet();
            // Opened read-only; a missing file throws here with nothing to catch it. XmlTextReader
            // then detects the encoding from the byte order mark or the XML declaration.
            FileStream objFileStm = new FileStream(pstrFilePath, FileMode.Open, FileAccess.Read);
            XmlTextReader objXmlReader = new XmlTextReader(objFileStm);
            // A null resolver stops the reader from fetching DTDs or external entities that the
            // document refers to.
            objXmlReader.XmlResolver = null;
            // ReadXml uses any inline schema, and otherwise infers tables and columns from the
            // element structure.
            dtsReturn.ReadXml((XmlReader)objXmlReader);
            objXmlReader.Close();
            objLog.Debug("CENTRAL:  read from a unicode compatible xml Success.");
            return dtsReturn;
        }

        /// <summary>
        ///		To write a DataTable as a 'Unicoded' xml file.
        /// </summary>
        /// <param name="pdtData">the data table</param>
        /// <param name="pstrFilePath">xml file path</param>
        /// <returns>true on success</returns>
        public static bool WriteUnicodedXml(DataTable pdtData, string pstrFilePath)
        {
            objLog.Debug("CENTRAL: Writing DataTable to a unicode compatible xml. Started.");
            try
            {
                // FileMode.Create replaces any file that already exists at the path.
                FileStream objFile = new FileStream(pstrFilePath, FileMode.Create, FileAccess.ReadWrite);
                // Encoding.Unicode writes UTF-16 little-endian output with a byte order mark.
                XmlTextWriter objXmlTextWriter = new XmlTextWriter(objFile, Encoding.Unicode);
                objXmlTextWriter.Formatting = Formatting.Indented;

                // DataTable.WriteXml needs a non-empty TableName, or it throws
                // InvalidOperationException, which the catch below logs and rethrows.
                pdtData.WriteXml(objXmlTextWriter);
                objFile.Close();

                return true;
            }
            catch (Exception ex)
            {
                objLog.Error("CENTRAL :" + ex.Message, ex);
                // The exception is logged and rethrown. The finally block writes the success
                // message on both paths.
                throw ex;
            }
            finally
            {
                objLog.Debug("CENTRAL: Writing DataTable to a unicode compatible xml Success.");
            }
        }
    }
}

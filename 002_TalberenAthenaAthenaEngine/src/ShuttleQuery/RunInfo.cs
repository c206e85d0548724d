/*
 * Holds the run settings of one query and turns its marked-up query text into runnable SQL text.
 * Each table-backed property reads and writes row 0 of the run-info table, and keeps a field copy
 * that it returns when that table has no rows. The protected helpers rewrite the query through
 * marker-delimited segments: quoted string values are swapped for numbered placeholders and later
 * put back, date constants and run-time variables are replaced with values, date literals become
 * yyyyMMdd text, and LIKE patterns get SQL wildcards. GetUniqueVariableList must run on the same
 * query before ReplaceVariablesConstantsWithValue, because the order of the unique list matches
 * the row order of the run-time variable table. GetRunInfoTypeObject creates the concrete RunInfo
 * by reflection, based on the data source type.
 */
using System;
using System.Data;
using System.Collections;

using log4net;
using Talberen.Athena.AthenaEngine.Resource;

namespace Talberen.Athena.AthenaEngine.ShuttleQuery
{
    /// <summary>
    /// Derived types supply the SQL builders and the run-time variable table; this base class keeps
    /// the shared state and the text-rewriting helpers they call.
    /// </summary>
    public abstract class RunInfo
    {
        /// <summary>
        /// Does no setup, so _mdtRunInfo stays null until it is assigned through MdtRunInfo; every
        /// table-backed property dereferences it and throws a NullReferenceException if it is still
        /// null.
        /// </summary>
        protected RunInfo() { }

        /// <summary>
        /// Used only by SetDate, which logs the original exception before replacing it with an
        /// AthenaQueryException.
        /// </summary>
        private static readonly log4net.ILog log = LogManager.GetLogger(typeof(RunInfo));

        #region Properties

        /// <summary>
        /// This field and the three below are fallbacks: the matching properties return them only
        /// when the run-info table has no rows, and otherwise overwrite them with the row 0 value
        /// on every read.
        /// </summary>
        private string _sqlQueryText = string.Empty;
        private string _tablesUsed = string.Empty;
        private string _reasonForRun = string.Empty;
        private string _resultWriterType = string.Empty;
        /// <summary>
        /// Gets each constant segment found by GetRunTimeVariableList; nothing in this class clears
        /// it, so repeated scans keep appending to it.
        /// </summary>
        private ArrayList _astrConstantsList = new ArrayList();
        private string evaluatedSqlText = string.Empty;
        /// <summary>
        /// Written by the RunTimeVariables setter and read by ReplaceVariablesConstantsWithValue,
        /// where row i must hold the value for item i of astrUniqueVariables; the RunTimeVariables
        /// getter does not return this field.
        /// </summary>
        protected DataTable runTimeVariables;

        #region DateTime propeties for DateConstants
        /// <summary>
        /// Output slots of SetDayAndMonth: callers read them right after each call to build
        /// yyyyMMdd text, so any call in between overwrites them.
        /// </summary>
        private string strDay = string.Empty;
        private string strMonth = string.Empty;
        #endregion

        private int _noOfRecordsFetched = 0;

        #region Date Constants
        /// <summary>
        /// Only ConvertToSapDateTimeType searches for this character, and it is only set through
        /// the ChrDateTimeSpecialCharacter or ChrSpecialCharacter property; the integer code in
        /// _mintDateTimeSpecialCharacter is never converted into it here.
        /// </summary>
        private char _chrDateTimeSpecialCharacter = default(char);
        private char _chrSpecialCharacter = default(char);
        /// <summary>
        /// Character codes for the marker characters; each using method converts its code with
        /// Convert.ToChar at the start of the call, so a new value set through the protected
        /// properties applies on the next call.
        /// </summary>
        private int _mintConstVarSpecialCharacter = 176;
        private int _mintParserSpecialCharacter = 160;
        private char chrConstVarSpecialCharacter = default(char);
        private int _mintLikeOperatorSpecialCharacter = 168;
        private char chrLikeOperatorSpecialCharacter = default(char);

        /// <summary>
        /// Set by GetUniqueVariableList, which may set it to null, and read by the variable branch
        /// of ReplaceVariablesConstantsWithValue.
        /// </summary>
        private ArrayList astrUniqueVariables = new ArrayList();
        #endregion

        /// <summary>
        /// The mdt run info holds the information from AthenaQueryTable, which can be either from QueryRuninfo/QueryRunInfoSAP Table
        /// </summary>
        private DataTable _mdtRunInfo;
        /// <summary>
        /// Holds the latest AthenaVars Table for the current Query
        /// </summary>
        private DataTable _mdtLatestVars;
        private int _mintDateTimeSpecialCharacter = 35;
        /// <summary>
        /// Fallback value, returned only while the run-info table has no rows.
        /// </summary>
        private bool _isSingleTableQuery = true;

        private bool _mismatchFieldInQuery = false;

        /// <summary>
        /// Stored as an optional boolean column in row 0; the column is created the first time a
        /// value is set while a row exists.
        /// </summary>
        public bool IsSingleTableQuery
        {
            get
            {
                // When a row exists, this field is overwritten on each read, even if the column is
                // missing.
                if (_mdtRunInfo.Rows.Count != 0)
                {
                    // Stays false when the column is missing or its text does not parse as a
                    // boolean, so a row without the column reads as a multi-table query.
                    bool bResult = false;
                    if (_mdtRunInfo.Columns.IndexOf(RunInfoFields.IsSingleTableQuery.ToString()) != -1)
                    {
                        bool.TryParse((_mdtRunInfo.Rows[0][RunInfoFields.IsSingleTableQuery.ToString()].ToString()), out bResult);
                    }
                    _isSingleTableQuery = bResult;
                }
                return _isSingleTableQuery;
            }
            // The field is always updated; the table is only written when row 0 exists, and then
            // the column is added first if needed so the assignment cannot fail on an unknown
            // column.
            set
            {
                _isSingleTableQuery = value;
                if (_mdtRunInfo.Rows.Count != 0)
                {
                    if (_mdtRunInfo.Columns.IndexOf(RunInfoFields.IsSingleTableQuery.ToString()) == -1)
                        _mdtRunInfo.Columns.Add(new DataColumn(RunInfoFields.IsSingleTableQuery.ToString(), typeof(bool)));
                    _mdtRunInfo.Rows[0][RunInfoFields.IsSingleTableQuery.ToString()] = _isSingleTableQuery;
                }
            }
        }


        /// <summary>
        /// Row 0 is the source of truth; unlike the IsSingleTableQuery column, the SqlQueryText
        /// column is assumed to exist, so a missing column makes both the getter and the setter
        /// throw.
        /// </summary>
        public string SqlQueryText
        {
            get
            {
                if (_mdtRunInfo.Rows.Count != 0)
                {
                    // A DBNull cell becomes an empty string through ToString, so this never
                    // returns null while a row exists.
                    _sqlQueryText = _mdtRunInfo.Rows[0][RunInfoFields.SqlQueryText.ToString()].ToString();
                }
                return _sqlQueryText;
            }
            set
            {
                _sqlQueryText = value;
                if (_mdtRunInfo.Rows.Count != 0)
                {
                    _mdtRunInfo.Rows[0][RunInfoFields.SqlQueryText.ToString()] = _sqlQueryText;
                }
            }
        }

        /// <summary>
        /// Same row 0 read-through and write-through as SqlQueryText; the column must exist
        /// whenever the table has rows.
        /// </summary>
        public string TablesUsed
        {
            get
            {
                if (_mdtRunInfo.Rows.Count != 0)
                {
                    _tablesUsed = _mdtRunInfo.Rows[0][RunInfoFields.TablesUsed.ToString()].ToString();
                }
                return _tablesUsed;
            }
            set
            {
                _tablesUsed = value;
                if (_mdtRunInfo.Rows.Count != 0)
                {
                    _mdtRunInfo.Rows[0][RunInfoFields.TablesUsed.ToString()] = _tablesUsed;
                }
            }
        }

        /// <summary>
        /// Read from row 0 only when the cell is not DBNull; otherwise the last value held in the
        /// field is returned.
        /// </summary>
        public int NoOfRecordsFetched
        {
            get
            {
                if (_mdtRunInfo.Rows.Count != 0 && _mdtRunInfo.Rows[0][RunInfoFields.NoOfRecordsFetched.ToString()] != DBNull.Value)
                {
                    _noOfRecordsFetched = Convert.ToInt32(_mdtRunInfo.Rows[0][RunInfoFields.NoOfRecordsFetched.ToString()]);
                }
                return _noOfRecordsFetched;
            }
            set
            {
                // Compares against the field, not the table cell, so if the table changed since
                // the last read, the change flag may not match the stored data.
                if (value != _noOfRecordsFetched)
                    AthenaQuery.QueryDataCanged = true;
                _noOfRecordsFetched = value;
                if (_mdtRunInfo.Rows.Count != 0)
                {
                    _mdtRunInfo.Rows[0][RunInfoFields.NoOfRecordsFetched.ToString()] = _noOfRecordsFetched;
                }
            }
        }


        /// <summary>
        /// A DBNull cell keeps the previous field value instead of returning an empty string.
        /// </summary>
        public string ReasonForRun
        {
            get
            {
                if ((_mdtRunInfo.Rows.Count != 0) && (_mdtRunInfo.Rows[0][RunInfoFields.ReasonForRun.ToString()] != DBNull.Value))
                {
                    _reasonForRun = _mdtRunInfo.Rows[0][RunInfoFields.ReasonForRun.ToString()].ToString();
                }
                return _reasonForRun;
            }
            set
            {
                // Any different value, including a change between null and empty, marks the query
                // data as changed.
                if (value != _reasonForRun)
                    AthenaQuery.QueryDataCanged = true;

                _reasonForRun = value;

                if (_mdtRunInfo.Rows.Count != 0)
                {
                    _mdtRunInfo.Rows[0][RunInfoFields.ReasonForRun.ToString()] = _reasonForRun;
                }
            }
        }

        /// <summary>
        /// Purpose : To Get the ResultWriterType 
        /// in which Result Iteration are stored in Different ways based on 
        /// 1. Excel
        /// 2. ADO
        /// </summary>
        public string ResultWriterType
        {
            // Null-safe read like ReasonForRun; the setter below calls ToUpper on the new value,
            // so assigning null throws.
            get
            {
                if ((_mdtRunInfo.Rows.Count != 0) && (_mdtRunInfo.Rows[0][RunInfoFields.ResultWriterType.ToString()] != DBNull.Value))
                {
                    _resultWriterType = _mdtRunInfo.Rows[0][RunInfoFields.ResultWriterType.ToString()].ToString();
                }
                return _resultWriterType;
            }
            set
            {
                // A change in letter case alone is not treated as a data change, but the new
                // casing is still stored.
                if (value.ToUpper() != _resultWriterType.ToUpper())
                    AthenaQuery.QueryDataCanged = true;

                _resultWriterType = value;

                if (_mdtRunInfo.Rows.Count != 0)
                {
                    _mdtRunInfo.Rows[0][RunInfoFields.ResultWriterType.ToString()] = _resultWriterType;
                }
            }
        }

        /// <summary>
        /// Only held in memory; unlike the properties above, it is not mirrored into the run-info
        /// table.
        /// </summary>
        public string EvaluatedSqlText
        {
            get { return evaluatedSqlText; }
            set { evaluatedSqlText = value; }
        }
        #endregion

        #region DATE CONSTANTS

        /// <summary>
        /// To get Latest ExecutionTimeRunTimeVariables
        /// </summary>
        public DataTable RunTimeVariables
        {
            // Rebuilds the table on every read by passing the trimmed query text to the derived
            // GetRunTimeVariableTable; a table assigned through the setter is not what this
            // returns.
            get
            {
                return GetRunTimeVariableTable(this.SqlQueryText.Trim());
            }
            set
            {
                // Stores the table for ReplaceVariablesConstantsWithValue, which reads
                // runTimeVariables directly.
                runTimeVariables = value;
            }
        }

        /// <summary>
        /// Same optional-column pattern as IsSingleTableQuery, but reached through the MdtRunInfo
        /// property.
        /// </summary>
        public bool MismatchFieldInQuery
        {
            get
            {
                if (MdtRunInfo.Rows.Count != 0)
                {
                    bool bResult = false;
                    if (MdtRunInfo.Columns.IndexOf(RunInfoFields.MismatchFieldInQuery.ToString()) != -1)
                    {
                        bool.TryParse((MdtRunInfo.Rows[0][RunInfoFields.MismatchFieldInQuery.ToString()].ToString()), out bResult);
                    }
                    _mismatchFieldInQuery = bResult;
                }
                return _mismatchFieldInQuery;
            }
            set
            {
                _mismatchFieldInQuery = value;
                if (MdtRunInfo.Rows.Count != 0)
                {
                    if (MdtRunInfo.Columns.IndexOf(RunInfoFields.MismatchFieldInQuery.ToString()) == -1)
                        MdtRunInfo.Columns.Add(new DataColumn(RunInfoFields.MismatchFieldInQuery.ToString(), typeof(bool)));
                    MdtRunInfo.Rows[0][RunInfoFields.MismatchFieldInQuery.ToString()] = _mismatchFieldInQuery;
                }
            }
        }
        #endregion

        #region Object Initialize

        /// <summary>
        /// this function initializes the Runinfo datatable for the QueryTable and SqlQueryTable
        /// based on the parameters .
        /// </summary>
        /// <param name="prunInfoType"></param>
        /// <param name="pdtRunInfo"></param>
        /// <param name="pIsInitalizeTable"></param>
        /// <returns></returns>
        public static RunInfo GetRunInfoTypeObject(QueryDatasourceType prunInfoType, ref DataTable pdtRunInfo, bool pIsInitalizeTable)
        {
            // Stays null for a data source type without a case, so the caller gets null back.
            object mobjRunInfo = null;
            // pdtRunInfo is passed as ref but never reassigned here; the constructed object gets
            // the same table instance.
            if (pIsInitalizeTable)
            {
                // Calls the first public constructor returned by reflection with the table as its
                // only argument, so that constructor must take exactly one DataTable.
                object[] mobjUnPlannedArgs = new object[] { pdtRunInfo };
                switch (prunInfoType)
                {
                    case QueryDatasourceType.Table:
                        // Table, InfoSetQuery and LDB each map to their own RunInfo subtype; an
                        // argument mismatch on Invoke throws instead of returning null.
                        mobjRunInfo = typeof(RunInfoTable).GetConstructors()[0].Invoke(mobjUnPlannedArgs);
                        break;

                    case QueryDatasourceType.InfoSetQuery:
                        mobjRunInfo = typeof(RunInfoQuery).GetConstructors()[0].Invoke(mobjUnPlannedArgs);
                        break;

                    case QueryDatasourceType.LDB:
                        mobjRunInfo = typeof(RunInfoLDB).GetConstructors()[0].Invoke(mobjUnPlannedArgs);
                        break;
                    default:
                        break;
                }
            }
            else
            {
                // Without initialization, the second public constructor is used with the flag
                // first and the table second.
                object[] mobjUnPlannedArgs = new object[] { pIsInitalizeTable, pdtRunInfo };
                switch (prunInfoType)
                {
                    case QueryDatasourceType.Table:
                        mobjRunInfo = typeof(RunInfoTable).GetConstructors()[1].Invoke(mobjUnPlannedArgs);
                        break;

                    case QueryDatasourceType.InfoSetQuery:
                        mobjRunInfo = typeof(RunInfoQuery).GetConstructors()[1].Invoke(mobjUnPlannedArgs);
                        break;

                    case QueryDatasourceType.LDB:
                        // LDB has no second-constructor path: both branches use the one-argument
                        // constructor.
                        mobjRunInfo = typeof(RunInfoLDB).GetConstructors()[0].Invoke(new object[] { pdtRunInfo });
                        break;
                }
            }
            // The cast succeeds on null, so an unmatched type returns null instead of throwing.
            return (RunInfo)mobjRunInfo;
        }
        #endregion

        #region CLASS PADDING
        /// <summary>
        /// To add Leading Zeros
        /// </summary>
        /// <param name="pstrConditionString"></param>
        public static void GetPaddedValue(ref string pstrConditionString, int pintFieldLength, int pintSpecialChar)
        {
            // Holds the TryParse output only; its value is never used.
            long result = 0;
            // Removes every occurrence of the marker character before the outer quotes are
            // stripped.
            pstrConditionString = pstrConditionString.Replace(Convert.ToChar(pintSpecialChar).ToString(), string.Empty);
            // Drops the first and last character, the enclosing quotes; a value under two
            // characters after marker removal throws ArgumentOutOfRangeException.
            pstrConditionString = pstrConditionString.Substring(1, pstrConditionString.Length - 2);
            if (pstrConditionString.Length > 0)
            {
                // Pads only numeric text that starts with 1 to 9: for example, with a field length
                // of 6, 42 becomes 000042, while 042 or ABC stays as it is.
                if (long.TryParse(pstrConditionString.Substring(0, 1), out result))
                {
                    if (pstrConditionString.StartsWith("0").Equals(false))
                    {
                        if (long.TryParse(pstrConditionString, out result))
                        {
                            // PadLeft leaves values already at or above the field length
                            // unchanged, so padding never truncates.
                            pstrConditionString = pstrConditionString.PadLeft(pintFieldLength, '0');
                        }
                    }
                }
            }
            // Always re-wraps as quote, marker, value, marker, quote, even when no padding was
            // applied.
            pstrConditionString = "'" + Convert.ToChar(pintSpecialChar).ToString() + pstrConditionString + Convert.ToChar(pintSpecialChar).ToString() + "'";
        }

        /// <summary>
        /// To remove leading Zeros
        /// </summary>
        /// <param name="pstrConditionString"></param>
        public static void GetUnPaddedValue(ref string pstrConditionString, int pintSpecialChar)
        {
            // Removes the markers and outer quotes, with the same two-character minimum as
            // GetPaddedValue.
            pstrConditionString = pstrConditionString.Replace(Convert.ToChar(pintSpecialChar).ToString(), string.Empty);
            pstrConditionString = pstrConditionString.Substring(1, pstrConditionString.Length - 2);
            int count = 0;
            // count never changes; each pass checks index 0 and cuts one character, so the loop
            // ends at the first non-zero character or when the text is empty. For example, 00120
            // becomes 120 and 000 becomes empty.
            while (count < pstrConditionString.Length)
            {
                if (pstrConditionString[count].Equals('0').Equals(false))
                {
                    break;
                }
                pstrConditionString = pstrConditionString.Substring(1);
            }
            // The result keeps the marker wrapping, so GetPaddedValue can later be applied to the
            // same value.
            pstrConditionString = "'" + Convert.ToChar(pintSpecialChar).ToString() + pstrConditionString + Convert.ToChar(pintSpecialChar).ToString() + "'";
        }

        #endregion

        #region DateConstants
        /// <summary>
        /// Replaces the wildcard characters between the like operator characters with their SQL counterparts
        /// </summary>
        /// <param name="pstrAthenaQuery"></param>
        /// <returns></returns>
        protected string ReplaceWildCardCharacters(string pstrAthenaQuery)
        {
            // Markers are handled in pairs; an opening marker with no closing partner stays in the
            // query unchanged.
            int startWildcardCharIndex = 0;
            int endWildcardCharIndex = 0;
            string strStart = string.Empty;
            string strWildCard = string.Empty;
            string strEnd = string.Empty;
            // Read from the code field on each call, so a value set through
            // MintLikeOperatorSpecialCharacter takes effect here.
            chrLikeOperatorSpecialCharacter = Convert.ToChar(_mintLikeOperatorSpecialCharacter);

            startWildcardCharIndex = pstrAthenaQuery.IndexOf(chrLikeOperatorSpecialCharacter, 0);
            while (startWildcardCharIndex != -1)
            {
                endWildcardCharIndex = pstrAthenaQuery.IndexOf(chrLikeOperatorSpecialCharacter, startWildcardCharIndex + 1);
                if (endWildcardCharIndex == -1)
                {
                    break;
                }
                if (endWildcardCharIndex != -1)
                {
                    strStart = pstrAthenaQuery.Substring(0, startWildcardCharIndex);
                    // Only the text between the two markers is rewritten; the markers themselves
                    // are removed from the result, so the string gets two characters shorter.
                    strWildCard = pstrAthenaQuery.Substring(startWildcardCharIndex + 1, endWildcardCharIndex - startWildcardCharIndex - 1);
                    // Maps user wildcards to SQL LIKE wildcards: a pattern such as Jo*n? becomes
                    // Jo%n_.
                    strWildCard = strWildCard.Replace('*', '%');
                    strWildCard = strWildCard.Replace('?', '_');
                    strEnd = pstrAthenaQuery.Substring(endWildcardCharIndex + 1);

                    // The new query is built from the parts, so the indexes below refer to the
                    // shortened string.
                    pstrAthenaQuery = strStart + strWildCard + strEnd;
                }

                // Searches again after the old closing index in the rewritten string, so each
                // marker pair is only handled once.
                startWildcardCharIndex = pstrAthenaQuery.IndexOf(chrLikeOperatorSpecialCharacter, endWildcardCharIndex + 1);
            }

            return pstrAthenaQuery;
        }


        /// <summary>
        /// Formatting the destination Values
        /// </summary>
        /// <param name="pdtRunTimeVarTable"></param>
        protected static void FormatDestinationValues(DataTable pdtRunTimeVarTable)
        {
            // Only Date and Number rows are changed; other formats keep their DisplayValue.
            ResultDataFormat rs;
            foreach (DataRow dr in pdtRunTimeVarTable.Rows)
            {
                // The field type text decides the format through DataFormatting; the row's
                // FieldType column must exist.
                rs = DataFormatting.GetResultDataFormat_DotNet(dr[RunTimeVarInformation.FieldType.ToString()].ToString());
                // DisplayValue is rebuilt from the raw VariableValue, not reformatted from itself,
                // and only when DisplayValue is non-empty and FieldSize does not end with C or V.
                if (rs == ResultDataFormat.Date)
                {
                    // This is to format the BBP date format to User's current culture.
                    if (!string.IsNullOrEmpty(dr[RunTimeVarInformation.DisplayValue.ToString()].ToString()) && !dr[RunTimeVarInformation.FieldSize.ToString()].ToString().EndsWith("C") && !dr[RunTimeVarInformation.FieldSize.ToString()].ToString().EndsWith("V"))
                    {
                        dr[RunTimeVarInformation.DisplayValue.ToString()] = DataFormatting.ConvertRAWToREGIONALDateString(dr[RunTimeVarInformation.VariableValue.ToString()].ToString());
                    }
                }
                else if (rs == ResultDataFormat.Number)
                {
                    // Same skip rules as the date branch; false is passed as the second argument
                    // of ConvertRawToFormatted.
                    if (!string.IsNullOrEmpty(dr[RunTimeVarInformation.DisplayValue.ToString()].ToString()) && !dr[RunTimeVarInformation.FieldSize.ToString()].ToString().EndsWith("C") && !dr[RunTimeVarInformation.FieldSize.ToString()].ToString().EndsWith("V"))
                    {
                        dr[RunTimeVarInformation.DisplayValue.ToString()] = DataFormatting.ConvertRawToFormatted(dr[RunTimeVarInformation.VariableValue.ToString()].ToString(), false);
                    }
                }
            }

        }




        /// <summary>
        /// Replaces the string values enclosed in parser characters with numbered placeholders
        /// </summary>
        /// <param name="pstrAthenaQuery"></param>
        /// <param name="pastrAllStringValues"></param>
        /// <returns></returns>
        protected string HandleHashesInStringValue(string pstrAthenaQuery, ref ArrayList pastrAllStringValues)
        {
            // Works like a tokenizer: each marker-delimited string value is moved into the list
            // and replaced with a placeholder, so later rewriting steps cannot touch its contents.
            string sapAthenaQuery = string.Empty;
            string value = string.Empty;
            string restOfQuery = string.Empty;

            _chrSpecialCharacter = Convert.ToChar(_mintParserSpecialCharacter);
            // This character ends every placeholder, so M1 followed by it can never match part of
            // M10 followed by it in SubstituteStringValue.
            char ch = Convert.ToChar(170);
            int iOpenIndex = -2;
            int iCloseIndex = -2;

            // Restarts from index 0 after every replacement; this works because each placeholder
            // removes both markers of its pair.
            iOpenIndex = pstrAthenaQuery.IndexOf(_chrSpecialCharacter, 0);
            if (iOpenIndex != -1)
            {
                while (iOpenIndex != -1)
                {
                    // An opening marker with no closing partner ends the scan and stays in the
                    // returned text.
                    iCloseIndex = pstrAthenaQuery.IndexOf(_chrSpecialCharacter, iOpenIndex + 1);
                    if (iCloseIndex == -1)
                    {
                        break;
                    }

                    // Cuts one character before the opening marker, the opening quote, so a marker
                    // at index 0 makes Substring throw.
                    sapAthenaQuery = pstrAthenaQuery.Substring(0, iOpenIndex - 1);
                    // The stored value includes the character before the opening marker and the
                    // one after the closing marker. For example, in a = 'mABCm' with m as the
                    // marker, the stored entry is 'mABCm' including quotes.
                    value = pstrAthenaQuery.Substring(iOpenIndex - 1, iCloseIndex - iOpenIndex + 3);
                    pastrAllStringValues.Add(value);
                    // Numbering starts at 1 and follows list order, so existing entries in a
                    // reused list move the numbers along.
                    value = "M" + pastrAllStringValues.Count.ToString() + Convert.ToString(ch);
                    // Skips the closing marker and the character after it, the closing quote,
                    // which is now part of the stored value.
                    restOfQuery = pstrAthenaQuery.Substring(iCloseIndex + 2, pstrAthenaQuery.Length - iCloseIndex - 2);
                    pstrAthenaQuery = sapAthenaQuery + value + restOfQuery;
                    iOpenIndex = pstrAthenaQuery.IndexOf(_chrSpecialCharacter, 0);
                }
            }
            return pstrAthenaQuery;
        }


        /// <summary>
        /// Puts the string values back in place of their numbered placeholders
        /// </summary>
        /// <param name="pstrSapAthenaQuery"></param>
        /// <param name="pastrAllStringValues"></param>
        /// <returns></returns>
        protected static string SubstituteStringValue(string pstrSapAthenaQuery, ArrayList pastrAllStringValues)
        {
            // Must be given the same list, in the same order, that HandleHashesInStringValue
            // filled, because placeholder n maps to entry n-1.
            int index = 0;
            char ch = Convert.ToChar(170);
            for (int i = 0; i < pastrAllStringValues.Count; i++)
            {
                index = i + 1;
                // Replace swaps every copy of the placeholder, so duplicate placeholders would all
                // get the same value.
                pstrSapAthenaQuery = pstrSapAthenaQuery.Replace("M" + index.ToString() + Convert.ToString(ch), pastrAllStringValues[i].ToString());
            }
            return pstrSapAthenaQuery;
        }


        /// <summary>
        /// Added method for removing extra chrs  
        /// </summary>
        /// <param name="pstrSapAthenaQuery"></param>
        /// <returns></returns>
        protected string RemoveStringSpecialChars(string pstrSapAthenaQuery)
        {
            // Run after substitution to strip parser markers left in the text; the order matters,
            // because the four list forms remove a marker-only item together with its comma before
            // bare markers are removed.
            _chrSpecialCharacter = Convert.ToChar(_mintParserSpecialCharacter);
            // The four patterns cover a marker-only quoted item followed by a comma, with or
            // without a space, and one preceded by a comma, with or without a space.
            pstrSapAthenaQuery = pstrSapAthenaQuery.Replace("'" + _chrSpecialCharacter + "', ", string.Empty);
            pstrSapAthenaQuery = pstrSapAthenaQuery.Replace(", '" + _chrSpecialCharacter + "'", string.Empty);
            pstrSapAthenaQuery = pstrSapAthenaQuery.Replace("'" + _chrSpecialCharacter + "',", string.Empty);
            pstrSapAthenaQuery = pstrSapAthenaQuery.Replace(",'" + _chrSpecialCharacter + "'", string.Empty);
            // The empty-string concatenation just builds a one-character string, so this removes
            // every remaining marker.
            pstrSapAthenaQuery = pstrSapAthenaQuery.Replace(string.Empty + _chrSpecialCharacter + string.Empty, string.Empty);
            return pstrSapAthenaQuery;
        }

        /// <summary>
        /// Gets the ProperName for Variable or Constant
        /// </summary>
        protected static string GetVariableConstName(string pstrVarInfo)
        {
            // Uses the first opening and first closing brace; if either is missing, the computed
            // length is invalid and Substring throws.
            int startIndex = pstrVarInfo.IndexOf("{");
            int endIndex = pstrVarInfo.IndexOf("}");

            // The braces are kept in the result: for example, x {Today} y returns {Today}.
            return pstrVarInfo.Substring(startIndex, (endIndex - startIndex) + 1);

        }

        /// <summary>
        /// Converts the date values enclosed in date time characters to the SAP date format
        /// </summary>
        /// <param name="pstrAthenaQuery"></param>
        /// <returns></returns>
        protected string ConvertToSapDateTimeType(string pstrAthenaQuery)
        {
            int startDateTimeCharIndex;
            int endDateTimeCharIndex;
            DateTime datTime;
            string strDateTime;
            string strStart = string.Empty;
            string strDateTimeValue = string.Empty;
            string strEnd = string.Empty;
            // The character searched for must be set through ChrDateTimeSpecialCharacter first;
            // while it is still the default char, the scan matches only null characters.
            startDateTimeCharIndex = pstrAthenaQuery.IndexOf(_chrDateTimeSpecialCharacter, 0);

            if (startDateTimeCharIndex != -1)
            {
                while (startDateTimeCharIndex != -1)
                {
                    endDateTimeCharIndex = pstrAthenaQuery.IndexOf(_chrDateTimeSpecialCharacter, startDateTimeCharIndex + 1);
                    if (endDateTimeCharIndex == -1)
                    {
                        break;
                    }
                    // As in HandleHashesInStringValue, one character is dropped on each side of
                    // the pair, the surrounding quotes, and a marker at index 0 throws.
                    strStart = pstrAthenaQuery.Substring(0, startDateTimeCharIndex - 1);
                    // A comma inside the markers means a list of dates, each converted and quoted
                    // separately.
                    strDateTimeValue = pstrAthenaQuery.Substring(startDateTimeCharIndex + 1, endDateTimeCharIndex - startDateTimeCharIndex - 1);
                    strEnd = pstrAthenaQuery.Substring(endDateTimeCharIndex + 2, pstrAthenaQuery.Length - endDateTimeCharIndex - 2);
                    // For a list, the result is quote-wrapped items joined by commas: for example,
                    // two dates give '20xx0305','20xx0401', replacing the single quoted literal.
                    if (strDateTimeValue.IndexOf(',') != -1)
                    {
                        string[] strValuesList = (strDateTimeValue.Split(new char[] { ',' }));

                        for (int valueCount = 0; valueCount < strValuesList.Length; valueCount++)
                        {
                            strDateTime = string.Empty;
                            // Any of the six all-zero spellings becomes 00000000 without parsing,
                            // since they are not valid DateTime values.
                            if ((strValuesList[valueCount] == "0000-00-00") || (strValuesList[valueCount] == "00-00-0000") || (strValuesList[valueCount] == "00/00/0000") || (strValuesList[valueCount] == "0000/00/00") || (strValuesList[valueCount] == "0000.00.00") || (strValuesList[valueCount] == "00.00.0000"))
                            {
                                strDateTime = "00000000";
                            }
                            else
                            {
                                bool booRaw = false;
                                // When no culture recognizes the text, the value is kept as it was
                                // and the returned DateTime is ignored.
                                datTime = GetFormattedDate(strValuesList[valueCount], out booRaw);
                                if (booRaw == false)
                                {
                                    // SetDayAndMonth pads day and month to two digits: day 5,
                                    // month 3 gives 05 and 03, so the value reads yyyy0305.
                                    SetDayAndMonth(datTime.Day.ToString(), datTime.Month.ToString());
                                    strDateTime = datTime.Year.ToString() + strMonth + strDay;
                                }
                                else
                                {
                                    strDateTime = strValuesList[valueCount];
                                }
                            }
                            strValuesList[valueCount] = "'" + strDateTime + "'";
                        }
                        strDateTime = string.Empty;
                        for (int valueCount = 0; valueCount < strValuesList.Length; valueCount++)
                        {
                            strDateTime += strValuesList[valueCount] + ",";
                        }
                        // Drops the trailing comma added by the join loop above.
                        strDateTime = strDateTime.Substring(0, strDateTime.Length - 1);
                    }
                    else
                    {
                        strDateTime = string.Empty;
                        if ((strDateTimeValue == "0000-00-00") || (strDateTimeValue == "00-00-0000") || (strDateTimeValue == "00/00/0000") || (strDateTimeValue == "0000/00/00") || (strDateTimeValue == "0000.00.00") || (strDateTimeValue == "00.00.0000"))
                        {
                            // The single-value path adds the quotes itself, matching the per-item
                            // quoting in the list path.
                            strDateTime = "'00000000'";
                        }
                        else
                        {
                            bool isRaw = false;
                            datTime = GetFormattedDate(strDateTimeValue, out isRaw);
                            if (isRaw == false)
                            {
                                SetDayAndMonth(datTime.Day.ToString(), datTime.Month.ToString());
                                strDateTime = "'" + datTime.Year.ToString() + strMonth + strDay + "'";
                            }
                            else
                            {
                                strDateTime = "'" + strDateTimeValue + "'";
                            }
                        }
                    }
                    pstrAthenaQuery = strStart + strDateTime + strEnd;
                    // Restarts from the beginning, because the rewritten text no longer holds the
                    // markers of the pair just handled.
                    startDateTimeCharIndex = pstrAthenaQuery.IndexOf(_chrDateTimeSpecialCharacter, 0);
                }
            }
            return pstrAthenaQuery;
        }

        /// <summary>
        /// Date time is passed as a parameter as a String and based on whether it's RAW or formatted,
        /// it Converts into DateTime.
        /// </summary>
        /// <param name="pstrDateTimeString"></param>
        /// <param name="pblnIsRaw"></param>
        /// <returns></returns>
        protected static DateTime GetFormattedDate(string pstrDateTimeString, out bool pblnIsRaw)
        {
            // A null culture means DataFormatting could not match the text to a known date format.
            System.Globalization.CultureInfo culture = DataFormatting.GetDateValueCulture(pstrDateTimeString);
            if (culture != null)
            {
                pblnIsRaw = false;
                // Convert.ToDateTime can still throw FormatException if the text matches a culture
                // but is not a valid date.
                return Convert.ToDateTime(pstrDateTimeString, culture);
            }
            else
            {
                pblnIsRaw = true;
                // The returned value is only a filler; callers must check pblnIsRaw and use the
                // original text when it is true.
                return DateTime.Now;
            }
        }

        /// <summary>
        /// Splits the Athena VariableInfo
        /// </summary>
        /// <param name="pstrVariableInfo"></param>
        /// <returns></returns>
        protected static string[] SplitVarInfo(string pstrVariableInfo)
        {
            // Splits on the last two underscores: A_B_C_D gives A_B, C and D, so only the first
            // part may contain underscores.
            string[] vars = new string[3];

            // The input needs at least two underscores; with one, the second search returns -1 and
            // the later Substring call throws.
            int count = pstrVariableInfo.LastIndexOf('_');
            vars[2] = pstrVariableInfo.Substring(count + 1);
            pstrVariableInfo = pstrVariableInfo.Substring(0, count);

            count = pstrVariableInfo.LastIndexOf('_');
            vars[1] = pstrVariableInfo.Substring(count + 1);
            pstrVariableInfo = pstrVariableInfo.Substring(0, count);

            vars[0] = pstrVariableInfo;

            return vars;
        }

        /// <summary>
        /// Filling the destination dataTable with the sourceDataTable
        /// </summary>
        /// <param name="pdtSource"></param>
        /// <param name="pdtDestination"></param>
        protected static void FillDataTable(DataTable pdtSource, DataTable pdtDestination)
        {
            // A null source or destination is skipped without error.
            if ((pdtSource != null) && (pdtDestination != null))
            {
                foreach (DataRow drRow in pdtSource.Rows)
                {
                    // ImportRow copies values and row state into the destination, so both tables
                    // need compatible columns.
                    pdtDestination.ImportRow(drRow);
                }
            }
        }

        /// <summary>
        /// Returns the Comparison string i.e. variable or constant and Operator   
        /// </summary>
        /// <param name="pstrVarElement"></param>
        /// <returns></returns>
        protected static string GetComparisonString(string pstrVarElement)
        {
            // The element is expected as {name}, a space, an underscore-separated triple, then one
            // trailing character.
            int startIndex = -2;
            int endIndex = -2;
            string strComparisonString = string.Empty;
            startIndex = pstrVarElement.IndexOf("{");
            endIndex = pstrVarElement.IndexOf("}");
            strComparisonString = pstrVarElement.Substring(startIndex, (endIndex - startIndex) + 1);
            // Starts two characters after the closing brace and drops the final character: for {v}
            // F_C_10; this gives F_C_10.
            pstrVarElement = pstrVarElement.Substring(endIndex + 2, pstrVarElement.Length - endIndex - 3);
            // Only the first part of the triple is kept: the example gives {v} F.
            string[] strCompVars = SplitVarInfo(pstrVarElement);
            strComparisonString += " " + strCompVars[0];
            return strComparisonString;
        }

        /// <summary>
        /// Used to Create Columns for the RunTimeVariables
        /// </summary>
        /// <param name="pdtRunTimeVars"></param>
        protected static void CreateColumns(ref DataTable pdtRunTimeVars)
        {
            // Replaces the caller's reference with a new empty table; any table it pointed to
            // before is not changed or filled.
            pdtRunTimeVars = new DataTable();
            // The seven columns are the ones that FormatDestinationValues and
            // ReplaceVariablesConstantsWithValue read by name.
            pdtRunTimeVars.Columns.Add(RunTimeVarInformation.Padding.ToString(), typeof(bool));
            pdtRunTimeVars.Columns.Add(RunTimeVarInformation.VariableName.ToString(), typeof(string));
            pdtRunTimeVars.Columns.Add(RunTimeVarInformation.FieldName.ToString(), typeof(string));
            pdtRunTimeVars.Columns.Add(RunTimeVarInformation.FieldType.ToString(), typeof(string));
            pdtRunTimeVars.Columns.Add(RunTimeVarInformation.FieldSize.ToString(), typeof(string));
            pdtRunTimeVars.Columns.Add(RunTimeVarInformation.VariableValue.ToString(), typeof(string));
            pdtRunTimeVars.Columns.Add(RunTimeVarInformation.DisplayValue.ToString(), typeof(string));
        }

        /// <summary>
        /// This function accepts the variable for Unique Variables and then generates unique variables excluding constants 
        /// </summary>
        /// <returns></returns>
        protected ArrayList GetUniqueVariableList(ArrayList pastrAllVarsList)
        {
            // Keeps first-seen order and drops exact, case-sensitive duplicates: A, B, A, C gives
            // A, B, C.
            ArrayList astrUniqueVariableslist = new ArrayList();
            bool _intMatch = false;
            if (pastrAllVarsList != null)
            {
                for (int count = 0; count < pastrAllVarsList.Count; count++)
                {
                    // The first item is always added, so the inner loop below always has at least
                    // one entry to compare against.
                    if (count == 0)
                    {
                        astrUniqueVariableslist.Add(pastrAllVarsList[count].ToString());
                        continue;
                    }



                    for (int innercount = 0; innercount < astrUniqueVariableslist.Count; innercount++)
                    {
                        if (pastrAllVarsList[count].ToString() == astrUniqueVariableslist[innercount].ToString())
                        {
                            _intMatch = true;
                            break;
                        }
                        // Reset on every non-matching comparison, so after the loop it is true
                        // only if a match caused the break.
                        _intMatch = false;
                    }

                    if (!_intMatch)
                    {
                        astrUniqueVariableslist.Add(pastrAllVarsList[count].ToString());
                    }
                }
            }
            else
            {
                // A null input gives a null result, and the shared field below also becomes null.
                astrUniqueVariableslist = null;
            }
            // Stored because ReplaceVariablesConstantsWithValue uses this order to map variables
            // to runTimeVariables rows.
            astrUniqueVariables = astrUniqueVariableslist;
            return astrUniqueVariableslist;


        }

        /// <summary>
        /// Returns the arrayList of variables
        /// </summary>
        /// <param name="pstrAthenaQueryText"></param>
        /// <returns></returns>
        protected ArrayList GetRunTimeVariableList(string pstrAthenaQueryText)
        {
            // Markers are handled in pairs; an opening marker without a closing one gives a
            // negative length and Substring throws.
            chrConstVarSpecialCharacter = Convert.ToChar(_mintConstVarSpecialCharacter);
            int startVarSpecialChar;
            int endVarSpecialChar;
            int firstSpaceIndex;
            int startCharIndex;
            int endCharIndex;
            bool booIsConst = false;
            ArrayList allVarsList = new ArrayList();
            // With no marker at all, the method returns null rather than an empty list.
            startVarSpecialChar = pstrAthenaQueryText.IndexOf(chrConstVarSpecialCharacter, 0);
            if (startVarSpecialChar != -1)
            {
                while (startVarSpecialChar != -1)
                {
                    //Getting endVarSpecialCharIndex
                    endVarSpecialChar = pstrAthenaQueryText.IndexOf(chrConstVarSpecialCharacter, startVarSpecialChar + 1);
                    string strVariableName = string.Empty;
                    // The text between the markers is expected to hold a {name} section; without
                    // braces, the inner Substring throws.
                    strVariableName = pstrAthenaQueryText.Substring((startVarSpecialChar + 1), (endVarSpecialChar - startVarSpecialChar - 1));

                    startCharIndex = strVariableName.IndexOf("{", 0);
                    endCharIndex = strVariableName.IndexOf("}", 0);
                    firstSpaceIndex = strVariableName.IndexOf(" ");

                    strVariableName = strVariableName.Substring((startCharIndex + 1), (endCharIndex - startCharIndex - 1));
                    if (firstSpaceIndex == -1)
                    {
                        // Constant names come from AthenaQuery.StrKeyValue through
                        // CheckForConstant.
                        booIsConst = CheckForConstant(strVariableName);
                    }
                    else
                    {
                        booIsConst = CheckForConstant(strVariableName.Substring(0, firstSpaceIndex));
                    }

                    if (!booIsConst)
                    {
                        // The full text between the markers, braces included, is stored, so these
                        // entries match the quoted-marker text that
                        // ReplaceVariablesConstantsWithValue searches for.
                        allVarsList.Add(pstrAthenaQueryText.Substring((startVarSpecialChar + 1), (endVarSpecialChar - startVarSpecialChar - 1)));
                    }
                    else
                    {
                        // Constants are gathered as a side effect and not returned; they build up
                        // in the shared list across calls.
                        _astrConstantsList.Add(pstrAthenaQueryText.Substring((startVarSpecialChar + 1), (endVarSpecialChar - startVarSpecialChar - 1)));
                    }
                    // Continues after the closing marker, so each pair is classified once and
                    // duplicates stay in the list for GetUniqueVariableList to remove.
                    startVarSpecialChar = pstrAthenaQueryText.IndexOf(chrConstVarSpecialCharacter, endVarSpecialChar + 1);
                }
                return allVarsList;
            }
            return null;
        }

        /// <summary>
        /// Replacing all Variables and Constants With their value
        /// </summary>
        /// <param name="pstrAthenaQuery"></param>
        /// <returns></returns>
        protected string ReplaceVariablesConstantsWithValue(string pstrAthenaQuery)
        {
            // Expects each item as a quote, marker, {name or name operator number}, marker, quote;
            // the quotes around the markers are dropped.
            chrConstVarSpecialCharacter = Convert.ToChar(_mintConstVarSpecialCharacter);

            int startCharIndex;
            int endCharIndex;
            int firstSpaceIndex;
            bool booIsConst = false;
            string strStart = string.Empty;
            string strDateTime = string.Empty;
            string strEnd = string.Empty;
            string value = string.Empty;
            // Midnight of the current local day is the base for every date constant.
            DateTime dtCurrentDate = DateTime.Now.Date;
            DateTime dtStart;


            // Rescanned from 0 after each replacement; both branches remove the markers they
            // handle before the next search.
            startCharIndex = pstrAthenaQuery.IndexOf(chrConstVarSpecialCharacter, 0);

            if (startCharIndex != -1)
            {
                while (startCharIndex != -1)
                {
                    endCharIndex = pstrAthenaQuery.IndexOf(chrConstVarSpecialCharacter, startCharIndex + 1);
                    // One character before the opening marker and one after the closing marker,
                    // the quotes, are dropped.
                    strStart = pstrAthenaQuery.Substring(0, startCharIndex - 1);
                    // Skips the marker and the opening brace; the next line cuts the text at the
                    // closing brace, leaving for example EndOfMonth - 3.
                    strDateTime = pstrAthenaQuery.Substring(startCharIndex + 2, endCharIndex - startCharIndex - 3);
                    strEnd = pstrAthenaQuery.Substring(endCharIndex + 2, pstrAthenaQuery.Length - endCharIndex - 2);
                    strDateTime = strDateTime.Substring(0, strDateTime.IndexOf("}"));
                    firstSpaceIndex = strDateTime.IndexOf(" ");
                    if (firstSpaceIndex == -1)
                    {
                        booIsConst = CheckForConstant(strDateTime);
                    }
                    else
                    {
                        booIsConst = CheckForConstant(strDateTime.Substring(0, firstSpaceIndex));
                    }

                    // Variable items are not replaced one by one: one pass swaps every known
                    // variable throughout the whole query.
                    if (!booIsConst)
                    {

                        #region Variables
                        value = string.Empty;
                        // Row count in runTimeVariables must be at least
                        // astrUniqueVariables.Count, in the same order, or the row index throws.
                        for (int count = 0; count < astrUniqueVariables.Count; count++)
                        {
                            // Rebuilds the exact quoted-marker text around each unique variable,
                            // so the replacement also removes the surrounding quotes and markers.
                            value = "'" + Convert.ToString(chrConstVarSpecialCharacter) + astrUniqueVariables[count].ToString() + Convert.ToString(chrConstVarSpecialCharacter) + "'";
                            // The value is put in as it is, with no quotes added.
                            pstrAthenaQuery = pstrAthenaQuery.Replace(value, runTimeVariables.Rows[count][RunTimeVarInformation.VariableValue.ToString()].ToString());
                        }

                        #endregion



                    }
                    else
                    {
                        #region Constants
                        #region without Operator and Value
                        // A constant alone resolves to a yyyyMMdd date; the other branch handles a
                        // constant followed by an operator and a day count.
                        if (firstSpaceIndex == -1)
                        {
                            if (strDateTime.Equals("StartOfYear", StringComparison.CurrentCultureIgnoreCase))
                            {
                                // The result here is always January 1 of the current year, as
                                // yyyy0101.
                                SetDayAndMonth("01", "01");
                                strDateTime = dtCurrentDate.Year + strMonth + strDay;
                            }
                            else if (strDateTime.Equals("EndOfYear", StringComparison.CurrentCultureIgnoreCase))
                            {
                                SetDayAndMonth("31", "12");
                                strDateTime = dtCurrentDate.Year + strMonth + strDay;
                            }
                            else if (strDateTime.Equals("StartOfMonth", StringComparison.CurrentCultureIgnoreCase))
                            {
                                SetDayAndMonth("01", dtCurrentDate.Month.ToString());
                                strDateTime = dtCurrentDate.Year + strMonth + strDay;
                            }
                            else if (strDateTime.Equals("EndOfMonth", StringComparison.CurrentCultureIgnoreCase))
                            {
                                // December rolls over to January of the next year, because
                                // DateTime has no month 13.
                                if (dtCurrentDate.Month == 12)
                                {
                                    int intMonth = 1;
                                    int intYear = dtCurrentDate.Year + 1;
                                    dtStart = new DateTime(intYear, intMonth, 1);
                                }
                                else
                                {
                                    dtStart = new DateTime(dtCurrentDate.Year, dtCurrentDate.Month + 1, 1);
                                }
                                // The first day of the next month minus one day gives the last day
                                // of this month, for months of any length.
                                dtStart = dtStart.AddDays(-1);
                                SetDayAndMonth(dtStart.Day.ToString(), dtStart.Month.ToString());
                                strDateTime = dtStart.Year + strMonth + strDay;
                            }
                            else if (strDateTime.Equals("StartOfWeek", StringComparison.CurrentCultureIgnoreCase))
                            {
                                // This is for week to start from sunday;
                                dtStart = dtCurrentDate.AddDays(-Convert.ToDouble(dtCurrentDate.DayOfWeek));
                                // DayOfWeek counts from Sunday as 0, so on a Wednesday (3) this
                                // goes back three days to Sunday.
                                SetDayAndMonth(dtStart.Day.ToString(), dtStart.Month.ToString());
                                strDateTime = dtStart.Year + strMonth + strDay;
                            }
                            else if (strDateTime.Equals("EndOfWeek", StringComparison.CurrentCultureIgnoreCase))
                            {
                                // Sunday of the week plus six days gives Saturday: on a Wednesday,
                                // -3 + 6 = +3 days.
                                dtStart = dtCurrentDate.AddDays(-Convert.ToDouble(dtCurrentDate.DayOfWeek) + 6);
                                SetDayAndMonth(dtStart.Day.ToString(), dtStart.Month.ToString());
                                strDateTime = dtStart.Year + strMonth + strDay;
                            }
                            else if (strDateTime.Equals("Today", StringComparison.CurrentCultureIgnoreCase))
                            {
                                SetDayAndMonth(dtCurrentDate.Day.ToString(), dtCurrentDate.Month.ToString());
                                strDateTime = dtCurrentDate.Year + strMonth + strDay;
                            }
                        }
                        #endregion

                        #region With Operator and Constant Value
                        else
                        {
                            // Parses the text as constant, operator and day count, each separated
                            // by a single space, such as StartOfMonth + 5.
                            string strConstant = string.Empty;
                            string strOperator = string.Empty;
                            string strValue = string.Empty;
                            strConstant = strDateTime.Substring(0, firstSpaceIndex);
                            strDateTime = strDateTime.Substring(firstSpaceIndex + 1, strDateTime.Length - firstSpaceIndex - 1);
                            firstSpaceIndex = strDateTime.IndexOf(" ");
                            // With no second space, firstSpaceIndex is -1 and Substring throws, so
                            // the day count must follow the operator after a space.
                            strOperator = strDateTime.Substring(0, firstSpaceIndex);
                            strDateTime = strDateTime.Substring(firstSpaceIndex + 1, strDateTime.Length - firstSpaceIndex - 1);
                            // A count that is not an integer throws FormatException here, before
                            // any constant is matched.
                            int intValue = Convert.ToInt32(strDateTime);
                            // Each case builds the base date as in the branch without an operator,
                            // then shifts it in days through SetDate.
                            if (strConstant.Equals("StartOfYear", StringComparison.CurrentCultureIgnoreCase))
                            {
                                dtStart = new DateTime(dtCurrentDate.Year, 1, 1);
                                dtStart = SetDate(strOperator, dtStart, intValue);
                                SetDayAndMonth(dtStart.Day.ToString(), dtStart.Month.ToString());
                                strDateTime = dtStart.Year + strMonth + strDay;
                            }
                            else if (strConstant.Equals("EndOfYear", StringComparison.CurrentCultureIgnoreCase))
                            {
                                dtStart = new DateTime(dtCurrentDate.Year, 12, 31);
                                dtStart = SetDate(strOperator, dtStart, intValue);
                                SetDayAndMonth(dtStart.Day.ToString(), dtStart.Month.ToString());
                                strDateTime = dtStart.Year + strMonth + strDay;
                            }
                            else if (strConstant.Equals("StartOfMonth", StringComparison.CurrentCultureIgnoreCase))
                            {
                                dtStart = new DateTime(dtCurrentDate.Year, dtCurrentDate.Month, 1);
                                dtStart = SetDate(strOperator, dtStart, intValue);
                                SetDayAndMonth(dtStart.Day.ToString(), dtStart.Month.ToString());
                                strDateTime = dtStart.Year + strMonth + strDay;
                            }
                            else if (strConstant.Equals("EndOfMonth", StringComparison.CurrentCultureIgnoreCase))
                            {
                                if (dtCurrentDate.Month == 12)
                                {
                                    int intMonth = 1;
                                    int intYear = dtCurrentDate.Year + 1;
                                    dtStart = new DateTime(intYear, intMonth, 1);
                                }
                                else
                                {
                                    dtStart = new DateTime(dtCurrentDate.Year, dtCurrentDate.Month + 1, 1);
                                }
                                dtStart = dtStart.AddDays(-1);
                                // The offset is applied after the last day is found: EndOfMonth -
                                // 3 in a 31-day month gives the 28th.
                                dtStart = SetDate(strOperator, dtStart, intValue);
                                SetDayAndMonth(dtStart.Day.ToString(), dtStart.Month.ToString());
                                strDateTime = dtStart.Year + strMonth + strDay;
                            }
                            else if (strConstant.Equals("StartOfWeek", StringComparison.CurrentCultureIgnoreCase))
                            {
                                // This is for week to start from sunday;
                                dtStart = dtCurrentDate.AddDays(-Convert.ToDouble(dtCurrentDate.DayOfWeek));
                                dtStart = SetDate(strOperator, dtStart, intValue);
                                SetDayAndMonth(dtStart.Day.ToString(), dtStart.Month.ToString());
                                strDateTime = dtStart.Year + strMonth + strDay;
                            }
                            else if (strConstant.Equals("EndOfWeek", StringComparison.CurrentCultureIgnoreCase))
                            {
                                dtStart = dtCurrentDate.AddDays(-Convert.ToDouble(dtCurrentDate.DayOfWeek) + 6);
                                dtStart = SetDate(strOperator, dtStart, intValue);
                                SetDayAndMonth(dtStart.Day.ToString(), dtStart.Month.ToString());
                                strDateTime = dtStart.Year + strMonth + strDay;

                            }
                            else if (strConstant.Equals("Today", StringComparison.CurrentCultureIgnoreCase))
                            {
                                dtStart = dtCurrentDate;
                                dtStart = SetDate(strOperator, dtStart, intValue);
                                SetDayAndMonth(dtStart.Day.ToString(), dtStart.Month.ToString());
                                strDateTime = dtStart.Year + strMonth + strDay;

                            }
                        }
                        #endregion

                        // Only this occurrence is replaced, with the date in quotes, unlike the
                        // variable branch.
                        pstrAthenaQuery = strStart + "'" + strDateTime + "'" + strEnd;
                        #endregion
                    }
                    // After a variable pass, the next search finds the next item still carrying a
                    // marker, often a constant.
                    startCharIndex = pstrAthenaQuery.IndexOf(chrConstVarSpecialCharacter, 0);
                }
            }
            // Text with no marker is returned unchanged.
            return pstrAthenaQuery;
        }

        /// <summary>
        /// Parsing and Setting the day and month 
        /// </summary>
        /// <param name="pstrDay"></param>
        /// <param name="pstrMonth"></param>
        protected void SetDayAndMonth(string pstrDay, string pstrMonth)
        {
            // Day and month are padded on their own; each gains a leading zero only if it has one
            // digit: 5 and 12 give 05 and 12.
            if (pstrDay.Length == 1)
            {
                strDay = "0" + pstrDay;
                if (pstrMonth.Length == 1)
                {
                    strMonth = "0" + pstrMonth;
                }
                else
                {
                    strMonth = pstrMonth;
                }
            }
            else
            {
                strDay = pstrDay;
                if (pstrMonth.Length == 1)
                {
                    strMonth = "0" + pstrMonth;
                }
                else
                {
                    strMonth = pstrMonth;
                }
            }
        }

        /// <summary>
        /// Determines whether the Condition is a constant or not.
        /// </summary>
        /// <param name="pstrCheckCondition"></param>
        /// <returns></returns>
        protected static bool CheckForConstant(string pstrCheckCondition)
        {
            bool booIsConst = false;
            // Split on commas only, so a list entry with spaces around its name will not match,
            // because only the input is trimmed.
            string[] strConstList = AthenaQuery.StrKeyValue.Split(new char[] { ',' });
            pstrCheckCondition = pstrCheckCondition.Trim();
            for (int count = 0; count < strConstList.Length; count++)
            {
                // Case-insensitive compare: today matches Today.
                if (strConstList[count].ToLower() == pstrCheckCondition.ToLower())
                {
                    booIsConst = true;
                    break;
                }
            }
            return booIsConst;
        }

        /// <summary>
        /// Setting the Athena Data With offset 
        /// </summary>
        /// <param name="pstrOperator"></param>
        /// <param name="pdtConst"></param>
        /// <param name="pintValue"></param>
        /// <returns></returns>
        protected static DateTime SetDate(string pstrOperator, DateTime pdtConst, int pintValue)
        {
            // Operators other than + or - leave the date unchanged without error.
            try
            {
                if (pstrOperator == "-")
                {
                    // AddDays throws ArgumentOutOfRangeException past the DateTime range, for
                    // example a very large day count, which is caught below.
                    pdtConst = pdtConst.AddDays(-(pintValue));
                }
                else if (pstrOperator == "+")
                {
                    pdtConst = pdtConst.AddDays(pintValue);
                }
            }
            catch (Exception ex)
            {
                // The original exception is only logged; callers see an AthenaQueryException with
                // the date-out-of-range resource message.
                log.Error("Error in getting the value of date ", ex);
                throw new AthenaQueryException(AthenaEngineResource.IDM_DateOutOfRange);
            }
            return pdtConst;
        }
        #endregion

        #region Public Abstarct Methods
        /// <summary>
        /// Derived types build the final SQL text; this base class only supplies the rewriting
        /// helpers they combine.
        /// </summary>
        public abstract string GetAthenaSqlQuery();
        /// <summary>
        /// Called by the RunTimeVariables getter on every read, with the trimmed SqlQueryText.
        /// </summary>
        public abstract DataTable GetRunTimeVariableTable(string pstrAthenaQuery);
        public abstract DataTable GetRunInfoTable();
        public abstract string GetAthenaSqlQueryWithoutWhere();
        #endregion

        #region Class Variables
        /// <summary>
        /// Protected access to the marker codes; changes apply to the next call of each helper,
        /// which converts its code when it starts.
        /// </summary>
        protected int MintDateTimeSpecialCharacter { get { return _mintDateTimeSpecialCharacter; } set { _mintDateTimeSpecialCharacter = value; } }
        protected int MintConstVarSpecialCharacter { get { return _mintConstVarSpecialCharacter; } set { _mintConstVarSpecialCharacter = value; } }
        protected int MintParserSpecialCharacter { get { return _mintParserSpecialCharacter; } set { _mintParserSpecialCharacter = value; } }
        /// <summary>
        /// This property reads and writes the same field as ChrDateTimeSpecialCharacter, so setting
        /// either one changes the character that ConvertToSapDateTimeType searches for.
        /// </summary>
        protected char ChrSpecialCharacter { get { return _chrDateTimeSpecialCharacter; } set { _chrDateTimeSpecialCharacter = value; } }
        protected char ChrDateTimeSpecialCharacter { get { return _chrDateTimeSpecialCharacter; } set { _chrDateTimeSpecialCharacter = value; } }
        protected int MintLikeOperatorSpecialCharacter { get { return _mintLikeOperatorSpecialCharacter; } set { _mintLikeOperatorSpecialCharacter = value; } }

        /// <summary>
        /// Replacing the list also changes where GetRunTimeVariableList appends constants.
        /// </summary>
        protected ArrayList AstrConstantsList { get { return _astrConstantsList; } set { _astrConstantsList = value; } }
        /// <summary>
        /// Holds the I/p variable Information for QueryRunInfo/QueryRunInfoSap Table
        /// </summary>
        protected DataTable MdtRunInfo { get { return _mdtRunInfo; } set { _mdtRunInfo = value; } }

        /// <summary>
        /// Holds the latest AthenaVars Table for the current Query
        /// </summary>
        protected DataTable MdtLatestVars { get { return _mdtLatestVars; } set { _mdtLatestVars = value; } }
        #endregion
    }
}

/*
 * Keeps one query's run settings in the first row of a DataTable and rewrites the stored query
 * text into the form the engine executes. GetAthenaSqlQuery chains the private helpers in a fixed
 * order: strip brackets and select-list commas, uppercase operators while marked segments sit
 * behind numbered placeholders, substitute values, convert dates, uppercase keywords, inline
 * values read from text or Excel files, mark table-qualified fields with "~" and restore encoded
 * brackets. GetRunTimeVariableTable builds or refreshes the runTimeVariables rows from the markers
 * in a query. It also fills astrFileConstantsList, which ReplaceFileVariablesConstantsWithValue
 * reads, so file constants are inlined only after that call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Talberen.Athena.AthenaEngine.QueryResultWriter;
namespace Talberen.Athena.AthenaEngine.ShuttleQuery
{
    /// <summary>
    /// Manages Athena query related information in table(data) format and implements method to work with 
    /// query and related information
    /// </summary>
    public class RunInfoTable : RunInfo
    {

        /// <summary>
        /// Character code that GetFormattedQuery turns into a plain comma before any other comma
        /// handling, so list separators written with this code come out as ordinary commas.
        /// </summary>
        private readonly int intInSpecialCharacter = 184;
        /// <summary>
        /// Character code of the delimiter that wraps file constant and file variable markers in
        /// the query text. Every method that scans for those markers first rebuilds
        /// chrFileConstVarSpecialChar from this value, so the int is the value that counts.
        /// </summary>
        private int intFileConstVarSpecialChar = 164;
        /// <summary>
        /// Scratch table used only in the refresh branch of GetRunTimeVariableTable: it collects
        /// the file-variable rows still present in the query, is copied into runTimeVariables and
        /// is then set back to null.
        /// </summary>
        private DataTable mdtLatestFileVars = null;
        /// <summary>
        /// Char form of intFileConstVarSpecialChar; the scanning methods reassign it from the int
        /// before each use.
        /// </summary>
        private char chrFileConstVarSpecialChar = System.Convert.ToChar(164);
        /// <summary>
        /// Encoded left square bracket. GetAthenaSqlQuery rebuilds it from
        /// mintLeftSquareBracketSpecialChar and ReplaceWithSquareBrackets turns it into a real "["
        /// as the last step.
        /// </summary>
        private char mchrLeftSquareBracketSpecialChar = System.Convert.ToChar(185);
        /// <summary>
        /// Encoded right square bracket, rebuilt from mintRightSquareBracketSpecialChar and turned
        /// into "]" by ReplaceWithSquareBrackets.
        /// </summary>
        private char mchrRightSquareBracketSpecialChar = System.Convert.ToChar(178);
        /// <summary>
        /// Source value for mchrLeftSquareBracketSpecialChar; GetAthenaSqlQuery converts it to a
        /// char on every call.
        /// </summary>
        private int mintLeftSquareBracketSpecialChar = 185;
        /// <summary>
        /// Source value for mchrRightSquareBracketSpecialChar; converted on every GetAthenaSqlQuery
        /// call.
        /// </summary>
        private int mintRightSquareBracketSpecialChar = 178;
        /// <summary>
        /// File constant markers (text ending in 'C') found by the last GetFileVariableList scan.
        /// That scan clears the list first, so it never holds entries from an older query;
        /// ReplaceFileVariablesConstantsWithValue reads it to inline constant values.
        /// </summary>
        private ArrayList astrFileConstantsList = new ArrayList();
        // The direct execution Supported flag is used to identify whether the query can be executed directly or not
        private bool _directExecutionSupported = false;
        /// <summary>
        /// The default true is only returned while the run-info table has no rows; once a row
        /// exists the getter overwrites this field from row 0, and a missing column yields false.
        /// </summary>
        private bool _webPublishSupported = true;
        /// <summary>
        /// Cached value of IsAliasTableQuery; only returned unchanged when the table has no rows.
        /// </summary>
        private bool _isAliasTableQuery = false;
        /// <summary>
        /// Cached join type; unlike the boolean settings it keeps its last value when the column is
        /// missing or null.
        /// </summary>
        private JoinType _joinType = JoinType.None;
        /// <summary>
        /// Cached left-table field list, replaced by the list stored in row 0 when that cell holds
        /// one.
        /// </summary>
        private List<string> _lstLeftTableFields = new List<string>();

        #region Constructor(s)
        /// <summary>
        /// Create a RunInfo object.
        /// </summary>
        public RunInfoTable(DataTable pdtRunInfo)
        {
            // The passed table is kept by reference and InitalizeTable removes and adds columns on
            // that same table, so the caller sees the column changes.
            MdtRunInfo = pdtRunInfo;
            InitalizeTable();
        }

        /// <summary>
        /// Keeps the table as given without calling InitalizeTable; the bool parameter is not read,
        /// so setting columns only appear when a property setter adds them.
        /// </summary>
        public RunInfoTable(bool pisInitalizeTable, DataTable pdtRunInfo)
        {
            MdtRunInfo = pdtRunInfo;
        }
        #endregion

        #region Property(ies)

        public bool DirectExecutionSupported
        {
            get
            {
                // With at least one row the stored cell wins over the cached field: a missing
                // column, a null cell (DBNull prints as empty) or text that is not "True"/"False"
                // all give false. Only an empty table returns the cached field.
                if (((MdtRunInfo.Rows.Count) != 0))
                {
                    bool isDirectExecutable = false;
                    if (MdtRunInfo.Columns.IndexOf(RunInfoFields.DirectExecutionSupported.ToString()) != -1)
                    {
                        // TryParse leaves isDirectExecutable false when parsing fails, so no
                        // exception escapes for bad cell content.
                        Boolean.TryParse(MdtRunInfo.Rows[0][RunInfoFields.DirectExecutionSupported.ToString()].ToString(), out isDirectExecutable);
                    }
                    _directExecutionSupported = isDirectExecutable;
                }
                return _directExecutionSupported;
            }
            set
            {
                _directExecutionSupported = value;
                // With no rows only the cached field changes and the value is not persisted; with
                // rows the Boolean column is created on demand and row 0 is updated, so a later
                // get reads the same value back.
                if (MdtRunInfo.Rows.Count > 0)
                {
                    if (MdtRunInfo.Columns.IndexOf(RunInfoFields.DirectExecutionSupported.ToString()) == -1)
                    {
                        MdtRunInfo.Columns.Add(new DataColumn(RunInfoFields.DirectExecutionSupported.ToString(), typeof(System.Boolean)));
                    }

                    MdtRunInfo.Rows[0][RunInfoFields.DirectExecutionSupported.ToString()] = _directExecutionSupported;
                }
            }
        }

        /// <summary>
        /// Same read-through pattern as DirectExecutionSupported: row 0 is the source of truth
        /// whenever it exists, and the field default only shows for an empty table.
        /// </summary>
        public bool WebPublishSupported
        {
            get
            {
                if (MdtRunInfo.Rows.Count > 0)
                {
                    bool isWebPublishSupported = false;
                    if (MdtRunInfo.Columns.IndexOf(RunInfoFields.WebPublishSupported.ToString()) != -1)
                    {
                        // Cell text is parsed rather than cast, so string values such as "true" in
                        // a loosely typed column are also accepted.
                        Boolean.TryParse(MdtRunInfo.Rows[0][RunInfoFields.WebPublishSupported.ToString()].ToString(), out isWebPublishSupported);
                    }
                    _webPublishSupported = isWebPublishSupported;
                }
                return _webPublishSupported;
            }
            set
            {
                this._webPublishSupported = value;
                // The column is added lazily because InitalizeTable does not create a
                // WebPublishSupported column.
                if (MdtRunInfo.Rows.Count > 0)
                {
                    if (MdtRunInfo.Columns.IndexOf(RunInfoFields.WebPublishSupported.ToString()) == -1)
                    {
                        MdtRunInfo.Columns.Add(new DataColumn(RunInfoFields.WebPublishSupported.ToString(), typeof(System.Boolean)));
                    }

                    MdtRunInfo.Rows[0][RunInfoFields.WebPublishSupported.ToString()] = _webPublishSupported;
                }
            }
        }

        /// <summary>
        /// Read from row 0 when present; a missing column or unparsable cell gives false and
        /// overwrites the cached field.
        /// </summary>
        public bool IsAliasTableQuery
        {
            get
            {
                if (MdtRunInfo.Rows.Count > 0)
                {
                    bool isAliasTableQuery = false;
                    if (MdtRunInfo.Columns.IndexOf(RunInfoFields.IsAliasTableQuery.ToString()) != -1)
                    {
                        Boolean.TryParse(MdtRunInfo.Rows[0][RunInfoFields.IsAliasTableQuery.ToString()].ToString(), out isAliasTableQuery);
                    }
                    _isAliasTableQuery = isAliasTableQuery;
                }
                return _isAliasTableQuery;
            }
            set
            {
                this._isAliasTableQuery = value;
                // Without rows the setting lives only in the field and is lost as soon as a row
                // appears and the getter rereads the table.
                if (MdtRunInfo.Rows.Count > 0)
                {
                    if (MdtRunInfo.Columns.IndexOf(RunInfoFields.IsAliasTableQuery.ToString()) == -1)
                    {
                        MdtRunInfo.Columns.Add(new DataColumn(RunInfoFields.IsAliasTableQuery.ToString(), typeof(System.Boolean)));
                    }

                    MdtRunInfo.Rows[0][RunInfoFields.IsAliasTableQuery.ToString()] = _isAliasTableQuery;
                }
            }
        }

        /// <summary>
        /// The column is created as Int32, so the cell holds the enum's number; ToString gives
        /// digits such as "2" and Enum.Parse accepts numeric text, so 2 round-trips to the JoinType
        /// member with that value.
        /// </summary>
        public JoinType JoinType
        {
            get
            {
                // All three checks must pass before reading; a missing column or a null cell
                // leaves the last cached value in place instead of resetting it.
                if (MdtRunInfo.Rows.Count > 0 && MdtRunInfo.Columns.IndexOf(RunInfoFields.JoinType.ToString()) != -1 && !MdtRunInfo.Rows[0].IsNull(RunInfoFields.JoinType.ToString()))
                {
                    _joinType = (JoinType)Enum.Parse(typeof(JoinType), MdtRunInfo.Rows[0][RunInfoFields.JoinType.ToString()].ToString());
                }
                return _joinType;
            }
            set
            {
                this._joinType = value;
                if (MdtRunInfo.Rows.Count > 0)
                {
                    if (MdtRunInfo.Columns.IndexOf(RunInfoFields.JoinType.ToString()) == -1)
                    {
                        MdtRunInfo.Columns.Add(new DataColumn(RunInfoFields.JoinType.ToString(), typeof(System.Int32)));
                    }

                    MdtRunInfo.Rows[0][RunInfoFields.JoinType.ToString()] = _joinType;
                }
            }
        }

        /// <summary>
        /// Stores the whole List&lt;string&gt; object in a single cell of a column typed
        /// List&lt;string&gt;; the getter casts that cell back to the list.
        /// </summary>
        public List<string> LeftTableFields
        {
            get
            {
                if (MdtRunInfo.Rows.Count > 0 && MdtRunInfo.Columns.IndexOf(RunInfoFields.LeftTableFields.ToString()) != -1 && !MdtRunInfo.Rows[0].IsNull(RunInfoFields.LeftTableFields.ToString()))
                {
                    _lstLeftTableFields = (List<string>)MdtRunInfo.Rows[0][RunInfoFields.LeftTableFields.ToString()];
                }
                return this._lstLeftTableFields;
            }
            set
            {
                this._lstLeftTableFields = value;
                // Unlike the other setters the column is added even when the table has no rows,
                // but the value is written to row 0 only when a row exists.
                if (MdtRunInfo.Columns.IndexOf(RunInfoFields.LeftTableFields.ToString()) == -1)
                {
                    MdtRunInfo.Columns.Add(new DataColumn(RunInfoFields.LeftTableFields.ToString(), typeof(List<string>)));
                }
                if (MdtRunInfo.Rows.Count > 0)
                {
                    MdtRunInfo.Rows[0][RunInfoFields.LeftTableFields.ToString()] = this._lstLeftTableFields;
                }
            }
        }

        #endregion

        #region Override Definition

        /// <summary>
        /// Gives RunInfo Table
        /// </summary>
        /// <returns>DataTable</returns>
        public override DataTable GetRunInfoTable()
        {
            // Returns the same DataTable instance this object reads its settings from, so changes
            // made by the caller are seen by the properties.
            return MdtRunInfo;
        }

        /// <summary>
        /// Gives formatted Athena Query
        /// </summary>
        /// <returns>string having formated Athena Query</returns>
        public override string GetAthenaSqlQuery()
        {
            // The helper methods compare against these cached chars, so they are rebuilt from
            // their int codes before the pipeline starts.
            ChrDateTimeSpecialCharacter = System.Convert.ToChar(MintDateTimeSpecialCharacter);
            mchrLeftSquareBracketSpecialChar = System.Convert.ToChar(mintLeftSquareBracketSpecialChar);
            mchrRightSquareBracketSpecialChar = System.Convert.ToChar(mintRightSquareBracketSpecialChar);
            string strAthenaSqlQuery = string.Empty;
            // The pipeline starts from SqlQueryText; every step below takes the previous step's
            // output.
            string strOldSubString = SqlQueryText;
            // Filled by HandleHashesInFileConstVarValue with the quoted file markers it hides, and
            // emptied back into the query by SubstituteFileConstVarValue.
            ArrayList astrFileVarValues = new ArrayList();
            // ArrayList for storing file constants & file vars values
            ArrayList astrStringValues = new ArrayList(); // ArrayList for storing string value information

            // true means commas and parentheses in the part before WHERE are dropped and the
            // keyword is rewritten as upper-case " WHERE ".
            strOldSubString = GetFormattedQuery(strOldSubString, true);

            //To handle spaces around =, >, <, >=, <=, <> operator and to make it to upper
            strOldSubString = FormatOperatorsOfQuery(strOldSubString);
            // Variable and constant markers are substituted after operator formatting, so the
            // substituted values are not passed through MakeOperatorsInUpperCase.
            strAthenaSqlQuery = ReplaceVariablesConstantsWithValue(strOldSubString);

            // Runs before the file and string values are hidden, so it still sees that text.
            strAthenaSqlQuery = ReplaceWildCardCharacters(strAthenaSqlQuery);         // To replace wild card characters
            // Each quoted file marker is replaced by "Z<n>" plus the indicator char, and the
            // original text is kept in astrFileVarValues in order, so the date conversion below
            // sees only the placeholders.
            strAthenaSqlQuery = HandleHashesInFileConstVarValue(strAthenaSqlQuery, ref astrFileVarValues);
            strAthenaSqlQuery = HandleHashesInStringValue(strAthenaSqlQuery, ref astrStringValues);
            // Runs while file values and string values are parked behind placeholders; both are
            // restored right after, string values first and file markers second.
            strAthenaSqlQuery = ConvertToSapDateTimeType(strAthenaSqlQuery);
            strAthenaSqlQuery = SubstituteStringValue(strAthenaSqlQuery, astrStringValues);
            strAthenaSqlQuery = SubstituteFileConstVarValue(strAthenaSqlQuery, astrFileVarValues);
            strAthenaSqlQuery = RemoveStringSpecialChars(strAthenaSqlQuery);
            // Only the text up to and including the first "where" is uppercased, so values in the
            // condition keep their case.
            strAthenaSqlQuery = MakeKeyWordsInUpperCase(strAthenaSqlQuery); // To make key words in upper case
            strAthenaSqlQuery = strAthenaSqlQuery.Trim();
            // File constants and file variables are inlined after the restore steps, because the
            // replacement looks for the full quoted marker text that SubstituteFileConstVarValue
            // has just put back.
            strAthenaSqlQuery = ReplaceFileVariablesConstantsWithValue(strAthenaSqlQuery);
            // Run a second time over the text that now also contains the values read from files.
            strAthenaSqlQuery = RemoveStringSpecialChars(strAthenaSqlQuery);
            strAthenaSqlQuery = ReplaceDotInFieldName(strAthenaSqlQuery); // To replace "." to "~" in field name
            // Last step: encoded bracket chars become real "[" and "]" only after
            // PerformBracketsReplacements has already stripped real brackets, so these are the
            // only brackets in the result.
            strAthenaSqlQuery = ReplaceWithSquareBrackets(strAthenaSqlQuery);
            return strAthenaSqlQuery;
        }

        /// <summary>
        /// Gives formatted Athena Query without where clause
        /// </summary>
        /// <returns>string having formated Athena Query without where clause</returns>
        public override string GetAthenaSqlQueryWithoutWhere()
        {
            string query = this.SqlQueryText;
            // After formatting with true, any where keyword found case-insensitively has been
            // rewritten as upper-case " WHERE ", so the case-sensitive searches below can find it.
            query = GetFormattedQuery(query, true);
            // Prefers the parenthesised form and falls back to a bare " WHERE ". Example: "Select
            // a, b from T where x = 1" formats to "Select a b from T WHERE x = 1", is cut to
            // "Select a b from T" and ends as "SELECT A B FROM T".
            int whereClauseIndex = query.IndexOf(" WHERE (");
            if (whereClauseIndex == -1)
            {
                whereClauseIndex = query.IndexOf(" WHERE ");
            }

            // Without any WHERE the whole formatted query is kept.
            if (whereClauseIndex != -1)
            {
                query = query.Substring(0, whereClauseIndex);
            }

            query = MakeKeyWordsInUpperCase(query);  //To make key words in upper case
            query = query.Trim();
            // Unlike GetAthenaSqlQuery, no variable substitution or bracket restoring happens
            // here; only keyword case and the "~" table qualifier are applied.
            query = ReplaceDotInFieldName(query); //To replace "." to "~" in field name
            return query;
        }

        /// <summary>
        /// Gives the query in displayable form, with variable and constant names and without the where clause.
        /// </summary>
        /// <returns>displayable query</returns>
        public string GetDisplayableQuery(string pstrQueryString)
        {
            // Rebuilds the parser marker char from its code, since the removals below match on it.
            this.ChrSpecialCharacter = System.Convert.ToChar(this.MintParserSpecialCharacter);
            ArrayList astrConstFileParameters = new ArrayList();
            ArrayList astrConstVarParameters = new ArrayList();
            ChrDateTimeSpecialCharacter = System.Convert.ToChar(MintDateTimeSpecialCharacter);
            // false keeps commas and parentheses, so the select list keeps its original
            // punctuation for display.
            pstrQueryString = GetFormattedQuery(pstrQueryString, false);
            pstrQueryString = FormatOperatorsOfQuery(pstrQueryString);
            // Removes quoted parser markers that sit as separate list items, whether the comma
            // comes before or after and with or without a space; bare markers left over are
            // removed on the following line.
            pstrQueryString = pstrQueryString.Replace("'" + this.ChrSpecialCharacter + "', ", string.Empty);
            pstrQueryString = pstrQueryString.Replace(", '" + this.ChrSpecialCharacter + "'", string.Empty);
            pstrQueryString = pstrQueryString.Replace("'" + this.ChrSpecialCharacter + "',", string.Empty);
            pstrQueryString = pstrQueryString.Replace("," + "'" + this.ChrSpecialCharacter + "'", string.Empty);
            pstrQueryString = pstrQueryString.Replace("" + this.ChrSpecialCharacter + "", string.Empty);
            // Also drops the LIKE marker character so only readable text remains.
            pstrQueryString = pstrQueryString.Replace(System.Convert.ToString(System.Convert.ToChar(this.MintLikeOperatorSpecialCharacter)), string.Empty);

            // Each variable marker found is swapped for the name that RunInfo.GetVariableConstName
            // returns, so the display shows names instead of marker text.
            astrConstVarParameters = this.GetRunTimeVariableList(pstrQueryString);

            if (astrConstVarParameters != null && astrConstVarParameters.Count > 0)
            {
                for (int intCounter = 0; intCounter < astrConstVarParameters.Count; intCounter++)
                {
                    pstrQueryString = pstrQueryString.Replace(System.Convert.ToChar(this.MintConstVarSpecialCharacter) + astrConstVarParameters[intCounter].ToString() + System.Convert.ToChar(this.MintConstVarSpecialCharacter), RunInfo.GetVariableConstName(astrConstVarParameters[intCounter].ToString()));
                }
            }
            // Constants from the base list get the same marker-to-name replacement as the
            // variables.
            if (AstrConstantsList != null && AstrConstantsList.Count > 0)
            {
                for (int intCounter = 0; intCounter < this.AstrConstantsList.Count; intCounter++)
                {
                    pstrQueryString = pstrQueryString.Replace(System.Convert.ToChar(this.MintConstVarSpecialCharacter) + AstrConstantsList[intCounter].ToString() + System.Convert.ToChar(this.MintConstVarSpecialCharacter), RunInfo.GetVariableConstName(AstrConstantsList[intCounter].ToString()));
                }
            }
            // Uppercases up to and including the first "where", which turns a lowercase "where ("
            // into "WHERE (" for the cut below.
            pstrQueryString = MakeKeyWordsInUpperCase(pstrQueryString);

            // File markers are replaced by their "<...>" part alone; for example a marker holding
            // "<a.txt>_F_string_5C" shows as "<a.txt>".
            astrConstFileParameters = this.GetFileRunTimeVariableList(pstrQueryString);

            if (astrConstFileParameters != null && astrConstFileParameters.Count > 0)
            {
                for (int intCounter = 0; intCounter < astrConstFileParameters.Count; intCounter++)
                {
                    pstrQueryString = pstrQueryString.Replace(System.Convert.ToChar(this.intFileConstVarSpecialChar) + astrConstFileParameters[intCounter].ToString() + System.Convert.ToChar(this.intFileConstVarSpecialChar), GetFileVarConstName(astrConstFileParameters[intCounter].ToString()));
                }
            }
            pstrQueryString = pstrQueryString.Trim();
            // Only the parenthesised " WHERE (" form is cut, searched from the end; a bare " WHERE
            // " stays in the displayed text.
            int whereClauseIndex = pstrQueryString.LastIndexOf(" WHERE (");
            if (whereClauseIndex != -1)
            {
                pstrQueryString = pstrQueryString.Substring(0, whereClauseIndex);
            }
            return pstrQueryString;
        }

        /// <summary>
        /// Splits "path:a:b:c:d" from the right at the last four colons into slots 4, 3, 2 and 1,
        /// leaving the rest in slot 0. Example: "C:\f.xls:S1:A:1:2" gives [0]="C:\f.xls", [1]="S1",
        /// [2]="A", [3]="1", [4]="2"; the drive colon stays in the path because splitting stops
        /// after four. The array needs at least five slots, and slots not reached keep what the
        /// array already held.
        /// </summary>
        public static void SplitExcelInformation(ref string[] pastrExcelInfo, string pstrFileInformation)
        {
            int index = -2;

            index = pstrFileInformation.LastIndexOf(":");
            if (index != -1)
            {
                pastrExcelInfo[4] = pstrFileInformation.Substring(index + 1);
                pstrFileInformation = pstrFileInformation.Substring(0, index);
            }

            index = pstrFileInformation.LastIndexOf(":");
            if (index != -1)
            {
                pastrExcelInfo[3] = pstrFileInformation.Substring(index + 1);
                pstrFileInformation = pstrFileInformation.Substring(0, index);
            }

            index = pstrFileInformation.LastIndexOf(":");
            if (index != -1)
            {
                pastrExcelInfo[2] = pstrFileInformation.Substring(index + 1);
                pstrFileInformation = pstrFileInformation.Substring(0, index);
            }

            index = pstrFileInformation.LastIndexOf(":");

            if (index != -1)
            {
                pastrExcelInfo[1] = pstrFileInformation.Substring(index + 1);
                pstrFileInformation = pstrFileInformation.Substring(0, index);
            }
            pastrExcelInfo[0] = pstrFileInformation;
        }

        /// <summary>
        /// This method prepare run time variables table
        /// </summary>
        /// <param name="pstrAthenaQuery"></param>
        /// <returns></returns>
        public override DataTable GetRunTimeVariableTable(string pstrAthenaQuery)
        {
            ArrayList astrAllVarsList = new ArrayList();
            ArrayList astrUniqueVarsList = null;
            bool blnIsContainsVar = false;
            String strTableName = string.Empty;
            ArrayList astrAllFileVarsList = new ArrayList();
            ArrayList astrUniqueFileVarsList = new ArrayList();
            DataRow drwRunInfoVariable = null;
            string[] aastrTableColInfo = null;
            int IntFirstIndex = -2;
            int intSecondIndex = -2;
            astrAllVarsList = null;
            astrUniqueVarsList = null;
            astrAllFileVarsList = null;
            astrUniqueFileVarsList = null;
            // Ordinary variables come from the base class scan; file variables come from
            // GetFileVariableList, which also refills astrFileConstantsList as a side effect.
            astrAllVarsList = this.GetRunTimeVariableList(pstrAthenaQuery);
            astrUniqueVarsList = GetUniqueVariableList(astrAllVarsList);
            astrAllFileVarsList = this.GetFileVariableList(pstrAthenaQuery);
            astrUniqueFileVarsList = GetUniqueFileVariableList(astrAllFileVarsList);

            if (runTimeVariables == null)
            {
                if (astrUniqueVarsList != null && astrUniqueVarsList.Count > 0)
                {

                    // Only created here when there are ordinary variables; the file-variable block
                    // below creates it otherwise.
                    CreateColumns(ref runTimeVariables);
                    for (int intTableCounter = 0; intTableCounter < astrUniqueVarsList.Count; intTableCounter++)
                    {
                        strTableName = astrUniqueVarsList[intTableCounter].ToString();
                        // Element text is "{name}" then one separator char then the field
                        // description. Example "{ABC}_rest": "{" at 0, "}" at 4, VariableName =
                        // "{ABC}", and Substring(6) leaves "rest" for SplitVarInfo.
                        IntFirstIndex = strTableName.IndexOf("{");
                        intSecondIndex = strTableName.IndexOf("}");
                        drwRunInfoVariable = runTimeVariables.NewRow();
                        drwRunInfoVariable[RunTimeVarInformation.Padding.ToString()] = false;
                        drwRunInfoVariable[RunTimeVarInformation.VariableName.ToString()] = strTableName.Substring(IntFirstIndex, intSecondIndex - IntFirstIndex + 1);
                        strTableName = strTableName.Substring(intSecondIndex + 2);
                        // SplitVarInfo yields field name, type and size in slots 0, 1 and 2; value
                        // and display value start empty for the user to fill.
                        aastrTableColInfo = SplitVarInfo(strTableName);
                        drwRunInfoVariable[RunTimeVarInformation.FieldName.ToString()] = aastrTableColInfo[0];
                        drwRunInfoVariable[RunTimeVarInformation.FieldType.ToString()] = aastrTableColInfo[1];
                        drwRunInfoVariable[RunTimeVarInformation.FieldSize.ToString()] = aastrTableColInfo[2];
                        drwRunInfoVariable[RunTimeVarInformation.VariableValue.ToString()] = string.Empty;
                        drwRunInfoVariable[RunTimeVarInformation.DisplayValue.ToString()] = string.Empty;
                        runTimeVariables.Rows.Add(drwRunInfoVariable);
                    }
                }
                if (astrUniqueFileVarsList != null && astrUniqueFileVarsList.Count > 0)
                {
                    if (runTimeVariables == null)
                    {
                        CreateColumns(ref runTimeVariables);
                    }

                    for (int intTableCounter = 0; intTableCounter < astrUniqueFileVarsList.Count; intTableCounter++)
                    {
                        strTableName = astrUniqueFileVarsList[intTableCounter].ToString();
                        // File variable elements use angle brackets. Example
                        // "<d.txt>_F_string_10V": VariableName is "<d.txt>", and skipping ">" plus
                        // the "_" leaves "F_string_10V", whose size keeps the trailing "V" that
                        // ReplaceFileVariablesConstantsWithValue later checks.
                        IntFirstIndex = strTableName.IndexOf("<");
                        intSecondIndex = strTableName.IndexOf(">");
                        drwRunInfoVariable = runTimeVariables.NewRow();
                        drwRunInfoVariable[RunTimeVarInformation.Padding.ToString()] = false;
                        drwRunInfoVariable[RunTimeVarInformation.VariableName.ToString()] = strTableName.Substring(IntFirstIndex, intSecondIndex - IntFirstIndex + 1);
                        strTableName = strTableName.Substring(intSecondIndex + 2);
                        aastrTableColInfo = SplitVarInfo(strTableName);
                        drwRunInfoVariable[RunTimeVarInformation.FieldName.ToString()] = aastrTableColInfo[0];
                        drwRunInfoVariable[RunTimeVarInformation.FieldType.ToString()] = aastrTableColInfo[1];
                        drwRunInfoVariable[RunTimeVarInformation.FieldSize.ToString()] = aastrTableColInfo[2];
                        drwRunInfoVariable[RunTimeVarInformation.VariableValue.ToString()] = string.Empty;
                        drwRunInfoVariable[RunTimeVarInformation.DisplayValue.ToString()] = string.Empty;
                        runTimeVariables.Rows.Add(drwRunInfoVariable);
                    }
                }
            }
            else
            {
                String strNewTableName = string.Empty;
                if (astrUniqueVarsList != null && astrUniqueVarsList.Count > 0)
                {
                    // The latest runtime variables
                    MdtLatestVars = runTimeVariables.Clone();
                    for (int intTableCounter = 0; intTableCounter < astrUniqueVarsList.Count; intTableCounter++)
                    {
                        // Rows are matched on "VariableName FieldName" joined with one space; the
                        // value columns are not part of the key, so an entered value survives a
                        // query change that keeps the same variable and field.
                        strNewTableName = GetComparisonString(astrUniqueVarsList[intTableCounter].ToString());
                        foreach (DataRow drwItem in runTimeVariables.Rows)
                        {
                            if (strNewTableName == drwItem[RunTimeVarInformation.VariableName.ToString()].ToString() + " " + drwItem[RunTimeVarInformation.FieldName.ToString()].ToString())
                            {
                                blnIsContainsVar = true;
                                // AcceptChanges before ImportRow makes the imported copy arrive in
                                // the Unchanged state.
                                drwItem.AcceptChanges();
                                MdtLatestVars.ImportRow(drwItem);
                                break;
                            }
                            blnIsContainsVar = false;
                        }

                        if (!blnIsContainsVar)
                        {
                            strTableName = astrUniqueVarsList[intTableCounter].ToString();
                            IntFirstIndex = strTableName.IndexOf("{");
                            intSecondIndex = strTableName.IndexOf("}");
                            drwRunInfoVariable = MdtLatestVars.NewRow();
                            drwRunInfoVariable[RunTimeVarInformation.Padding.ToString()] = false;
                            drwRunInfoVariable[RunTimeVarInformation.VariableName.ToString()] = strTableName.Substring(IntFirstIndex, intSecondIndex - IntFirstIndex + 1);
                            strTableName = strTableName.Substring(intSecondIndex + 2);
                            aastrTableColInfo = SplitVarInfo(strTableName);
                            drwRunInfoVariable[RunTimeVarInformation.FieldName.ToString()] = aastrTableColInfo[0];
                            drwRunInfoVariable[RunTimeVarInformation.FieldType.ToString()] = aastrTableColInfo[1];
                            drwRunInfoVariable[RunTimeVarInformation.FieldSize.ToString()] = aastrTableColInfo[2];
                            drwRunInfoVariable[RunTimeVarInformation.VariableValue.ToString()] = string.Empty;
                            drwRunInfoVariable[RunTimeVarInformation.DisplayValue.ToString()] = string.Empty;
                            MdtLatestVars.Rows.Add(drwRunInfoVariable);
                        }
                    }
                }
                if (astrUniqueFileVarsList != null && astrUniqueFileVarsList.Count > 0)
                {
                    mdtLatestFileVars = runTimeVariables.Clone();
                    for (int intTableCounter = 0; intTableCounter < astrUniqueFileVarsList.Count; intTableCounter++)
                    {
                        strNewTableName = GetFileComparisonString(astrUniqueFileVarsList[intTableCounter].ToString());
                        foreach (DataRow drwItem in runTimeVariables.Rows)
                        {
                            if (strNewTableName == drwItem[RunTimeVarInformation.VariableName.ToString()].ToString() + " " + drwItem[RunTimeVarInformation.FieldName.ToString()].ToString())
                            {
                                blnIsContainsVar = true;
                                drwItem.AcceptChanges();
                                mdtLatestFileVars.ImportRow(drwItem);
                                break;
                            }
                            blnIsContainsVar = false;
                        }
                        if (!blnIsContainsVar)
                        {
                            strTableName = astrUniqueFileVarsList[intTableCounter].ToString();
                            IntFirstIndex = strTableName.IndexOf("<");
                            intSecondIndex = strTableName.IndexOf(">");
                            drwRunInfoVariable = mdtLatestFileVars.NewRow();
                            drwRunInfoVariable[RunTimeVarInformation.Padding.ToString()] = false;
                            drwRunInfoVariable[RunTimeVarInformation.VariableName.ToString()] = strTableName.Substring(IntFirstIndex, intSecondIndex - IntFirstIndex + 1);
                            strTableName = strTableName.Substring(intSecondIndex + 2);
                            aastrTableColInfo = SplitVarInfo(strTableName);
                            drwRunInfoVariable[RunTimeVarInformation.FieldName.ToString()] = aastrTableColInfo[0];
                            drwRunInfoVariable[RunTimeVarInformation.FieldType.ToString()] = aastrTableColInfo[1];
                            drwRunInfoVariable[RunTimeVarInformation.FieldSize.ToString()] = aastrTableColInfo[2];
                            drwRunInfoVariable[RunTimeVarInformation.VariableValue.ToString()] = string.Empty;
                            drwRunInfoVariable[RunTimeVarInformation.DisplayValue.ToString()] = string.Empty;
                            mdtLatestFileVars.Rows.Add(drwRunInfoVariable);
                        }
                    }
                }
                // Latest Runtime Variables Table is ready to use
                runTimeVariables.Rows.Clear();
                FillDataTable(MdtLatestVars, runTimeVariables);
                if (runTimeVariables != null && runTimeVariables.Rows.Count > 0)
                {
                    // Formatting runs after ordinary variables are copied in and before file
                    // variables are appended.
                    FormatDestinationValues(runTimeVariables);
                }
                FillDataTable(mdtLatestFileVars, runTimeVariables);
                // The scratch tables are cleared so the next refresh starts from new clones.
                MdtLatestVars = null; // release memory allocated for latest runtime variables
                mdtLatestFileVars = null;
                // True whenever both lists are null or empty in any combination, so a query
                // without variables leaves runTimeVariables null.
                if (astrUniqueVarsList == null && astrUniqueFileVarsList == null || (astrUniqueVarsList != null && astrUniqueVarsList.Count == 0 && (astrUniqueFileVarsList != null && astrUniqueFileVarsList.Count == 0) || astrUniqueVarsList == null && astrUniqueFileVarsList != null && astrUniqueFileVarsList.Count == 0 || astrUniqueFileVarsList == null && astrUniqueVarsList != null && astrUniqueVarsList.Count == 0))
                {
                    runTimeVariables = null;
                }
            }
            return runTimeVariables;
        }

        #endregion

        #region Other Method(s)

        /// <summary>
        /// Method to subsitute file constant and variable values stored in ArrayList.
        /// </summary>
        /// <param name="pstrSapAthenaQuery">Sap Athena Query</param>
        /// <param name="pastrFileConstVarsValues">array of strings of file constant or variable values to be substituted</param>
        /// <returns>Sap Athena Query after subsitution.</returns>
        private static string SubstituteFileConstVarValue(string pstrSapAthenaQuery, ArrayList pastrFileConstVarsValues)
        {
            int intCounter = 0;
            char chrStringIndicator = System.Convert.ToChar(170);

            for (int intVarCounter = 0; intVarCounter < pastrFileConstVarsValues.Count; intVarCounter++)
            {
                intCounter = intVarCounter + 1;
                pstrSapAthenaQuery = pstrSapAthenaQuery.Replace("Z" + intCounter.ToString() + System.Convert.ToString(chrStringIndicator), pastrFileConstVarsValues[intVarCounter].ToString());
            }
            return pstrSapAthenaQuery;
        }

        /// <summary>
        /// This method handles # inFile const/var value.
        /// </summary>
        /// <param name="pstrAthenaQuery">Contains Athena Query.</param>
        /// <param name="astrFileConstVarValues">Contains file constant or var value </param>
        /// <returns>formated Athena Query</returns>
        private string HandleHashesInFileConstVarValue(string pstrAthenaQuery, ref ArrayList astrFileConstVarValues)
        {
            string strLeftString = string.Empty;
            string strNeedRepString = string.Empty;
            string strRightString = string.Empty;

            this.chrFileConstVarSpecialChar = System.Convert.ToChar(intFileConstVarSpecialChar);

            char chrStringIndicator = System.Convert.ToChar(170);

            int intFirstIndex = -2;
            int intSecondIndex = -2;

            // Expects a character, normally the opening quote, just before each first marker
            // because the cut starts one position earlier.
            intFirstIndex = pstrAthenaQuery.IndexOf(this.chrFileConstVarSpecialChar, 0);

            if (intFirstIndex != -1)
            {
                while (intFirstIndex != -1)
                {
                    intSecondIndex = pstrAthenaQuery.IndexOf(this.chrFileConstVarSpecialChar, intFirstIndex + 1);

                    // An unpaired marker ends the loop and stays in the text as it is.
                    if (intSecondIndex == -1)
                    {
                        break;
                    }

                    strLeftString = pstrAthenaQuery.Substring(0, intFirstIndex - 1);
                    strNeedRepString = pstrAthenaQuery.Substring(intFirstIndex - 1, intSecondIndex - intFirstIndex + 3);
                    astrFileConstVarValues.Add(strNeedRepString);
                    // The number is the list count after adding, so the first hidden value becomes
                    // "Z1" and lines up with index 0 in SubstituteFileConstVarValue.
                    strNeedRepString = "Z" + (astrFileConstVarValues.Count) + System.Convert.ToString(chrStringIndicator);
                    strRightString = pstrAthenaQuery.Substring(intSecondIndex + 2, pstrAthenaQuery.Length - intSecondIndex - 2);
                    pstrAthenaQuery = strLeftString + strNeedRepString + strRightString;
                    // Searching restarts from 0 because the marker pair just handled is no longer
                    // in the text.
                    intFirstIndex = pstrAthenaQuery.IndexOf(this.chrFileConstVarSpecialChar, 0);
                }
            }
            return pstrAthenaQuery;
        }

        /// <summary>
        /// This method replace file variables or constans with its value, along with or without padding.
        /// </summary>
        /// <param name="pstrAthenaQuery">To parse Athena Query</param>
        /// <returns>Sap edited Athena Query</returns>
        private string ReplaceFileVariablesConstantsWithValue(string pstrAthenaQuery)
        {
            this.chrFileConstVarSpecialChar = System.Convert.ToChar(intFileConstVarSpecialChar);
            string strAbsoluteNewFileName = string.Empty;
            string strOldFileConstVarTableName = string.Empty;
            string strNewFileConstVarValue = string.Empty;
            string[] astrExcelInfo = new string[5];
            int intFieldSize = 0;
            string strFileConstVarCoulmnSize = string.Empty;
            int intNewFieldSize;
            string strTableName = string.Empty;
            string strFieldType = string.Empty;

            // This is to replace File constants

            for (int intFileConstVarItem = 0; intFileConstVarItem < this.astrFileConstantsList.Count; intFileConstVarItem++)
            {
                strAbsoluteNewFileName = GetFileVarConstName(this.astrFileConstantsList[intFileConstVarItem].ToString());

                strOldFileConstVarTableName = "'" + chrFileConstVarSpecialChar + this.astrFileConstantsList[intFileConstVarItem].ToString() + chrFileConstVarSpecialChar + "'";

                //'Split file info to get file name , field name , field size , field type
                strTableName = this.astrFileConstantsList[intFileConstVarItem].ToString();
                // Parses the trailing size. For "<d.txt>_F_string_10C" the last "_" precedes
                // "10C"; charCount leaves out the final 'C', so fSize = "10". Int32.Parse throws
                // if that part is not a number.
                int lastIndex = strTableName.LastIndexOf('_');
                int charCount = strTableName.Length - (lastIndex + 1) - 1;
                string fSize = strTableName.Substring(lastIndex + 1, charCount);
                intFieldSize = Int32.Parse(fSize);

                // Cutting fSize.Length + 2 characters removes "_10C", leaving "<d.txt>_F_string",
                // whose last segment "string" is the field type.
                strTableName = strTableName.Substring(0, strTableName.Length - (fSize.Length + 2));
                lastIndex = strTableName.LastIndexOf('_');
                strFieldType = strTableName.Substring(lastIndex + 1);
                strNewFileConstVarValue = GetValueFromTextFile(strAbsoluteNewFileName, strFieldType, intFieldSize);

                // The search text includes the surrounding quotes and marker chars, matching how
                // the marker appears after SubstituteFileConstVarValue restored it.
                pstrAthenaQuery = pstrAthenaQuery.Replace(strOldFileConstVarTableName, strNewFileConstVarValue);
            }

            // This is to replace file variables
            if (RunTimeVariables != null)
            {
                foreach (DataRow drwItem in RunTimeVariables.Rows)
                {
                    // Only rows whose size ends in "V" are file variables; ordinary variable rows
                    // are left alone.
                    if (drwItem[RunTimeVarInformation.FieldSize.ToString()].ToString().EndsWith("V") == true)
                    {
                        strAbsoluteNewFileName = drwItem[RunTimeVarInformation.VariableValue.ToString()].ToString();
                        strFieldType = drwItem[RunTimeVarInformation.FieldType.ToString()].ToString(); ;
                        strFileConstVarCoulmnSize = drwItem[RunTimeVarInformation.FieldSize.ToString()].ToString();
                        intFieldSize = Int32.Parse(strFileConstVarCoulmnSize.Substring(0, strFileConstVarCoulmnSize.Length - 1));
                        // At most one colon (IndexOf and LastIndexOf agree, also when both are -1)
                        // means a plain text path; its first and last characters are dropped
                        // before reading, e.g. "'C:\in.txt'" becomes "C:\in.txt". More colons mean
                        // Excel details split by SplitExcelInformation.
                        if (strAbsoluteNewFileName.IndexOf(":") == (strAbsoluteNewFileName.LastIndexOf(":")))
                        {
                            strNewFileConstVarValue = GetValueFromTextFile(strAbsoluteNewFileName.Substring(1, strAbsoluteNewFileName.Length - 2), strFieldType, intFieldSize);
                        }
                        else
                        {
                            SplitExcelInformation(ref astrExcelInfo, strAbsoluteNewFileName);
                            strNewFileConstVarValue = GetValueFromExcelFile(astrExcelInfo, strFieldType, intFieldSize);
                        }
                        // GetFileVarInfo rebuilds the exact quoted marker for this row so Replace
                        // hits every occurrence.
                        pstrAthenaQuery = pstrAthenaQuery.Replace(GetFileVarInfo(drwItem), strNewFileConstVarValue);
                    }
                }
            }
            return pstrAthenaQuery;
        }

        /// <summary>
        /// This methiods gets file value from excel file
        /// </summary>
        /// <param name="pastrExcelFileInfo">Excel file information</param>
        /// <param name="pstrFieldType">file constant or var field type</param>
        /// <param name="pintFieldLength">file constant or var field length</param>
        /// <returns></returns>
        private static string GetValueFromExcelFile(string[] pastrExcelFileInfo, string pstrFieldType, int pintFieldLength)
        {
            ArrayList astrValuesFromFile = new ArrayList();
            int intSheetNumber;
            int intStartDataRow;

            Int32.TryParse(pastrExcelFileInfo[3], out intSheetNumber);
            Int32.TryParse(pastrExcelFileInfo[4], out intStartDataRow);

            string strOldFileConstValue = string.Empty;
            string strNewFileConstValue = string.Empty;
            try
            {

                ExcelWriter objCom = new ExcelCom();
                astrValuesFromFile = objCom.GetCriteriaValues(pastrExcelFileInfo[0].Replace("'", string.Empty), pastrExcelFileInfo[1], pastrExcelFileInfo[2], intSheetNumber, intStartDataRow);

            }
            catch (Exception ex)
            {
                // Any failure is logged and rethrown as a plain Exception carrying only the
                // message.
                log.Error("Error in reading value from excel file ", ex);
                throw new Exception(ex.Message);
            }

            for (int i = 0; i < astrValuesFromFile.Count; i++)
            {

                // Each cell value is quoted and padded, then joined with commas; for a non-string
                // type the values a and b give "'a','b'".
                strNewFileConstValue = AddQuotes(astrValuesFromFile[i].ToString());
                strOldFileConstValue += ApplyPadding(strNewFileConstValue, pstrFieldType, pintFieldLength) + ",";
            }
            // No values at all is an error, reported with the empty-file resource message.
            if (string.IsNullOrEmpty(strOldFileConstValue) || strOldFileConstValue.Trim().Length == 0)
            {
                throw new AthenaQueryException(Resource.AthenaEngineResource.RF_IDM_EmptyFile);
            }
            return strOldFileConstValue.Substring(0, strOldFileConstValue.Length - 1);
        }

        /// <summary>
        /// This method aaplies padding and single quote to file constant value
        /// </summary>
        /// <param name="pstrValueString">file constant value</param>
        /// <param name="pstrFieldType">file constant field type</param>
        /// <param name="pintFieldLength">file constant field length</param>
        /// <returns>file constant value with quotes and padding if required</returns>
        private static string ApplyPadding(string pstrValueString, string pstrFieldType, int pintFieldLength)
        {
            // Padding uses character code 160 and is applied only when the type is exactly
            // "string" (case-sensitive); other types return the quoted value unchanged.
            int PADDING_CHARACTER = 160;
            if (pstrFieldType == "string")
            {
                GetPaddedValue(ref pstrValueString, pintFieldLength, PADDING_CHARACTER);
            }
            return pstrValueString;
        }

        /// <summary>
        /// Gives file variable information.
        /// </summary>
        /// <param name="drwFileVariableRow">drwItem</param>
        /// <returns>file variable information.</returns>
        private string GetFileVarInfo(DataRow drwFileVariableRow)
        {
            // Rebuilds "'" + marker + VariableName_FieldName_FieldType_FieldSize + marker + "'",
            // the inverse of how GetRunTimeVariableTable split the element, so the result equals
            // the text found in the query.
            this.chrFileConstVarSpecialChar = System.Convert.ToChar(intFileConstVarSpecialChar);
            string strFileName = drwFileVariableRow[RunTimeVarInformation.VariableName.ToString()].ToString();
            string strFileVarInfo = "'" + this.chrFileConstVarSpecialChar + strFileName + "_" + drwFileVariableRow[RunTimeVarInformation.FieldName.ToString()].ToString() + "_" + drwFileVariableRow[RunTimeVarInformation.FieldType.ToString()].ToString() + "_" + drwFileVariableRow[RunTimeVarInformation.FieldSize.ToString()].ToString() + this.chrFileConstVarSpecialChar + "'";
            return strFileVarInfo;
        }

        /// <summary>
        /// This method gets file constant value from text file 
        /// </summary>
        /// <param name="pstrConstFilePath">file constant path</param>
        /// <param name="pstrFieldType">file constant field type</param>
        /// <param name="pintFieldLength">file constant field length</param>
        /// <returns></returns>
        private static string GetValueFromTextFile(string pstrConstFilePath, string pstrFieldType, int pintFieldLength)
        {
            string strLine = string.Empty;
            string strFileConstAllVal = string.Empty;
            // Angle brackets from the "<path>" form are stripped so the rest can be used as a file
            // path.
            pstrConstFilePath = pstrConstFilePath.Replace("<", string.Empty);
            pstrConstFilePath = pstrConstFilePath.Replace(">", string.Empty);
            if (System.IO.File.Exists(pstrConstFilePath) == true)
            {
                System.IO.StreamReader objStreamReader = new System.IO.StreamReader(pstrConstFilePath);
                try
                {
                    // Blank lines are skipped; every other line becomes a quoted, padded item
                    // followed by a comma, and the final comma is cut off on return. A file with
                    // lines a and b gives "'a','b'" for a non-string type.
                    while ((strLine = objStreamReader.ReadLine()) != null)
                    {
                        if (string.IsNullOrEmpty(strLine))
                        {
                            continue;
                        }

                        strLine = AddQuotes(strLine);
                        strFileConstAllVal += ApplyPadding(strLine, pstrFieldType, pintFieldLength) + ",";
                    }
                    objStreamReader.Close();
                }
                catch (Exception ex)
                {
                    // Read errors are logged and rethrown as AthenaQueryException with the
                    // original message.
                    log.Error("Error in reading values from Text File", ex);
                    throw new AthenaQueryException(ex.Message);
                }
                // This check runs outside the try block, so a file with only blank lines raises
                // the empty-file message directly.
                if (string.IsNullOrEmpty(strFileConstAllVal) || strFileConstAllVal.Trim().Length == 0)
                {
                    throw new AthenaQueryException(Resource.AthenaEngineResource.RF_IDM_EmptyFile);
                }
                return strFileConstAllVal.Substring(0, strFileConstAllVal.Length - 1);
            }
            else
            {
                // A missing file raises the no-file message with the path shown in single quotes.
                throw new AthenaQueryException(string.Format(Resource.AthenaEngineResource.RF_IDM_NoFile, "'" + pstrConstFilePath + "'"));
            }
        }

        /// <summary>
        /// This method add quotes for each file constant value
        /// </summary>
        /// <param name="pstrStringValue">file constant value</param>
        /// <returns>file constant value within quotes</returns>
        private static string AddQuotes(string pstrStringValue)
        {
            int intCounter = 0;
            int localCounter = 0;
            // Ten spare slots leave room for the added quotes; unused slots stay '\0' and are
            // turned into spaces and trimmed below.
            char[] astrStringAlongWithQuote = new char[pstrStringValue.Length + 10];
            if (!string.IsNullOrEmpty(pstrStringValue))
            {
                string strStringValue;
                if (pstrStringValue[intCounter].ToString() == "'")
                {
                    intCounter = intCounter + 1;
                }
                astrStringAlongWithQuote[localCounter] = '\'';
                localCounter++;
                for (; intCounter < pstrStringValue.Length; intCounter++)
                {
                    astrStringAlongWithQuote[localCounter] = System.Convert.ToChar(pstrStringValue[intCounter]);
                    localCounter++;
                }
                // intCounter now equals the length, so this looks at the original last character
                // to decide whether a closing quote is still needed.
                if (pstrStringValue[intCounter - 1].ToString() != "'")
                {
                    astrStringAlongWithQuote[localCounter] = '\'';
                    localCounter++;
                }
                strStringValue = new string(astrStringAlongWithQuote);
                strStringValue = strStringValue.Replace('\0', ' ');
                // Trimming removes only the spaces made from unused slots; spaces inside the
                // quotes are kept.
                strStringValue = strStringValue.Trim();
                return strStringValue;
            }
            return string.Empty;
        }


        /// <summary>
        /// Gives file variable Constname.
        /// </summary>
        /// <param name="pstrVarInfo">file variable.</param>
        /// <returns>file variable Constname</returns>
        private static string GetFileVarConstName(string pstrVarInfo)
        {
            int intFirstIndex = pstrVarInfo.IndexOf("<");
            int intSecondIndex = pstrVarInfo.IndexOf(">");
            return pstrVarInfo.Substring(intFirstIndex, intSecondIndex - intFirstIndex + 1);
        }

        /// <summary>
        /// This method gets all file variables in a Athena Query.
        /// </summary>
        /// <param name="pstrAthenaQueryText">contains Athena Query Text</param>
        /// <returns>file variable list</returns>
        private ArrayList GetFileRunTimeVariableList(string pstrAthenaQueryText)
        {
            this.chrFileConstVarSpecialChar = System.Convert.ToChar(intFileConstVarSpecialChar);
            ArrayList astrTableList = new ArrayList();
            int intFirstIndex;
            int intSecondIndex;
            int intIndex;
            int intTemp;
            intFirstIndex = pstrAthenaQueryText.IndexOf(this.chrFileConstVarSpecialChar, 0);
            if (intFirstIndex != -1)
            {
                while (intFirstIndex != -1)
                {
                    intSecondIndex = pstrAthenaQueryText.IndexOf(this.chrFileConstVarSpecialChar, intFirstIndex + 1);
                    string strFileName = string.Empty;
                    strFileName = pstrAthenaQueryText.Substring(intFirstIndex + 1, intSecondIndex - intFirstIndex - 1);
                    intIndex = strFileName.IndexOf("<", 0);
                    intTemp = strFileName.IndexOf(">", 0);
                    strFileName = strFileName.Substring(intIndex + 1, intTemp - intIndex - 1);
                    astrTableList.Add((pstrAthenaQueryText.Substring(intFirstIndex + 1, intSecondIndex - intFirstIndex - 1)));
                    intFirstIndex = pstrAthenaQueryText.IndexOf(this.chrFileConstVarSpecialChar, intSecondIndex + 1);
                }
                return astrTableList;
            }
            return null;
        }

        /// <summary>
        /// Gets comparable string fro runtime variable element.
        /// </summary>
        /// <param name="pstrVarElement">run time variable </param>
        /// <returns>run time variable </returns>
        private static string GetFileComparisonString(string pstrVarElement)
        {
            int intFirstIndex = -2;
            int intSecondIndex = -2;
            string strTableName = string.Empty;
            intFirstIndex = pstrVarElement.IndexOf("<");
            intSecondIndex = pstrVarElement.IndexOf(">");
            strTableName = pstrVarElement.Substring(intFirstIndex, intSecondIndex - intFirstIndex + 1);
            pstrVarElement = pstrVarElement.Substring(intSecondIndex + 2, pstrVarElement.Length - intSecondIndex - 3);
            string[] strVarInfo = SplitVarInfo(pstrVarElement);
            strTableName = strTableName + " " + strVarInfo[0];
            return strTableName;
        }

        /// <summary>
        /// Gets Only Unique File Variables from All File Variables present in Query.
        /// </summary>
        /// <param name="pastrAllVarsList">Arraylist containing all the  run time Constant variables.</param>
        /// <returns>Unique file Constant Variable List Contained in <paramref name="pastrAllVarsList"/> </returns>
        private static ArrayList GetUniqueFileVariableList(ArrayList pastrAllVarsList)
        {
            ArrayList astrUniqueVarsList = new ArrayList();
            bool blnItemExist = false;
            if (pastrAllVarsList != null)
            {
                for (int i = 0; i < pastrAllVarsList.Count; i++)
                {
                    if (i == 0)
                    {
                        astrUniqueVarsList.Add(pastrAllVarsList[i].ToString());
                        continue;
                    }
                    for (int j = 0; j < astrUniqueVarsList.Count; j++)
                    {
                        if (pastrAllVarsList[i].ToString() == astrUniqueVarsList[j].ToString())
                        {
                            blnItemExist = true;
                            break;
                        }
                        blnItemExist = false;
                    }
                    if (blnItemExist == false)
                    {
                        astrUniqueVarsList.Add(pastrAllVarsList[i].ToString());
                    }
                }
            }
            else
            {
                astrUniqueVarsList = null;
            }
            return astrUniqueVarsList;
        }

        /// <summary>
        /// This method gets all file variables in a Athena Query.
        /// </summary>
        /// <param name="pstrAthenaQueryText">contains Athena Query Text</param>
        /// <returns>file variable list</returns>
        private ArrayList GetFileVariableList(string pstrAthenaQueryText)
        {
            this.chrFileConstVarSpecialChar = System.Convert.ToChar(intFileConstVarSpecialChar);
            ArrayList astrFileVarsList = new ArrayList();
            int intFirstIndex;
            int intSecondIndex;
            int intIndex;
            int intTemp;
            if (astrFileConstantsList != null && astrFileConstantsList.Count > 0)
            {
                astrFileConstantsList.Clear();
            }
            intFirstIndex = pstrAthenaQueryText.IndexOf(this.chrFileConstVarSpecialChar, 0);
            if (intFirstIndex != -1)
            {
                while (intFirstIndex != -1)
                {
                    intSecondIndex = pstrAthenaQueryText.IndexOf(this.chrFileConstVarSpecialChar, intFirstIndex + 1);
                    string strFileName = string.Empty;
                    string strExactFileVar = string.Empty;
                    strFileName = pstrAthenaQueryText.Substring(intFirstIndex + 1, intSecondIndex - intFirstIndex - 1);
                    strExactFileVar = strFileName;
                    intIndex = strFileName.IndexOf("<", 0);
                    intTemp = strFileName.IndexOf(">", 0);
                    strFileName = strFileName.Substring(intIndex + 1, intTemp - intIndex - 1);
                    if (strExactFileVar[strExactFileVar.Length - 1] == 'V')
                    {
                        astrFileVarsList.Add((pstrAthenaQueryText.Substring(intFirstIndex + 1, intSecondIndex - intFirstIndex - 1)));
                    }

                    if (strExactFileVar[strExactFileVar.Length - 1] == 'C')
                    {
                        astrFileConstantsList.Add((pstrAthenaQueryText.Substring(intFirstIndex + 1, intSecondIndex - intFirstIndex - 1)));
                    }
                    intFirstIndex = pstrAthenaQueryText.IndexOf(this.chrFileConstVarSpecialChar, intSecondIndex + 1);
                }
                return astrFileVarsList;
            }
            return null;
        }

        /// <summary>
        /// returns formatted Athena Query
        /// </summary>
        /// <param name="pstrAthenaQuery">Athena query</param>
        /// <param name="pblnRemoveCommas">true if required to remove comma in between Athena Query</param>
        /// <returns>formatted Athena Query</returns>
        private string GetFormattedQuery(string pstrAthenaQuery, bool pblnRemoveCommas)
        {
            if (pstrAthenaQuery.Length > 0)
            {
                pstrAthenaQuery = PerformBracketsReplacements(pstrAthenaQuery);
                pstrAthenaQuery = pstrAthenaQuery.Replace(System.Convert.ToChar(intInSpecialCharacter), ',');

                if (pblnRemoveCommas)
                {
                    int selectClauseEndIndex = pstrAthenaQuery.IndexOf(" Where ", 0, System.StringComparison.CurrentCultureIgnoreCase);
                    // An index of 0 fits neither branch, so such a query keeps its commas.
                    if (selectClauseEndIndex > 0)
                    {
                        string selectClause = string.Empty;
                        string whereClause = string.Empty;
                        selectClause = pstrAthenaQuery.Substring(0, selectClauseEndIndex);
                        whereClause = pstrAthenaQuery.Substring(selectClauseEndIndex, pstrAthenaQuery.Length - selectClauseEndIndex);
                        selectClause = selectClause.Replace(",", string.Empty);
                        selectClause = selectClause.Replace("(", string.Empty);
                        selectClause = selectClause.Replace(")", string.Empty);
                        // Runs of spaces shrink step by step: six spaces become two after the
                        // five-space pass and one after the two-space pass.
                        selectClause = selectClause.Replace("     ", " ");
                        selectClause = selectClause.Replace("    ", " ");
                        selectClause = selectClause.Replace("   ", " ");
                        selectClause = selectClause.Replace("  ", " ");
                        // Substring(6) drops " Where" so the condition text, trimmed, follows the
                        // rewritten upper-case keyword.
                        pstrAthenaQuery = selectClause + " WHERE " + whereClause.Substring(6).Trim();
                    }

                    if (selectClauseEndIndex == -1)
                    {
                        pstrAthenaQuery = pstrAthenaQuery.Replace(",", string.Empty);
                        pstrAthenaQuery = pstrAthenaQuery.Replace("(", string.Empty);
                        pstrAthenaQuery = pstrAthenaQuery.Replace(")", string.Empty);
                        pstrAthenaQuery = pstrAthenaQuery.Replace("     ", " ");
                        pstrAthenaQuery = pstrAthenaQuery.Replace("    ", " ");
                        pstrAthenaQuery = pstrAthenaQuery.Replace("   ", " ");
                        pstrAthenaQuery = pstrAthenaQuery.Replace("  ", " ");
                    }
                }
            }
            return pstrAthenaQuery;
        }

        /// <summary>
        /// Peforms Athena query string replacments related to paranthesis.
        /// </summary>
        /// <param name="pstrAthenaQuery">Athena query string to be processed.</param>
        /// <returns>processed Athena query string.</returns>
        private static string PerformBracketsReplacements(string pstrAthenaQuery)
        {
            pstrAthenaQuery = pstrAthenaQuery.Replace("\r\n", " ");
            pstrAthenaQuery = pstrAthenaQuery.Replace("dbo.", string.Empty);  // added for normalized Athena Query
            pstrAthenaQuery = pstrAthenaQuery.Replace("!=", "<>");

            // The split point matters: the "= [" variants are removed only from the WHERE part,
            // not from the select list.
            int whereClauseIndex = pstrAthenaQuery.IndexOf(" WHERE (");

            if (whereClauseIndex == -1)
            {
                whereClauseIndex = pstrAthenaQuery.IndexOf(" WHERE ");
            }

            if (whereClauseIndex != -1)
            {
                string beforeWhereClause = pstrAthenaQuery.Substring(0, whereClauseIndex);
                string afterWhereClause = pstrAthenaQuery.Substring(whereClauseIndex);
                afterWhereClause = afterWhereClause.Replace("= [ ", string.Empty);
                afterWhereClause = afterWhereClause.Replace("= [", string.Empty);
                afterWhereClause = afterWhereClause.Replace("=  [ ", string.Empty);
                afterWhereClause = afterWhereClause.Replace("=  [", string.Empty);
                afterWhereClause = afterWhereClause.Replace("=   [ ", string.Empty);
                afterWhereClause = afterWhereClause.Replace("=   [", string.Empty);
                afterWhereClause = afterWhereClause.Replace("=  ' [ ", string.Empty);
                afterWhereClause = afterWhereClause.Replace("=  ' [", string.Empty);
                afterWhereClause = afterWhereClause.Replace("=   ' [ ", string.Empty);
                afterWhereClause = afterWhereClause.Replace("=   ' [", string.Empty);
                afterWhereClause = afterWhereClause.Replace("=  '[ ", string.Empty);
                afterWhereClause = afterWhereClause.Replace("=  '[", string.Empty);
                afterWhereClause = afterWhereClause.Replace("  ]'", string.Empty);
                afterWhereClause = afterWhereClause.Replace(" ]'", string.Empty);
                afterWhereClause = afterWhereClause.Replace("]'", string.Empty);
                afterWhereClause = afterWhereClause.Replace("  ]", string.Empty);
                afterWhereClause = afterWhereClause.Replace(" ]", string.Empty);
                pstrAthenaQuery = beforeWhereClause + afterWhereClause;
            }

            // Real brackets never survive this method; brackets that must appear in the final
            // query travel as the encoded chars restored by ReplaceWithSquareBrackets.
            pstrAthenaQuery = pstrAthenaQuery.Replace("[", string.Empty);
            pstrAthenaQuery = pstrAthenaQuery.Replace("]", string.Empty);
            return pstrAthenaQuery;
        }

        /// <summary>
        /// Gives Athena Query by converting keywords to upper case
        /// </summary>
        /// <param name="pstrSapAthenaQuery">Sap Athena Query</param>
        /// <returns>Athena Query by converting keywords to upper case</returns>
        private static string MakeKeyWordsInUpperCase(string pstrSapAthenaQuery)
        {
            int intIndex = 0;
            if (pstrSapAthenaQuery.Length > 0)
            {
                intIndex = pstrSapAthenaQuery.IndexOf("where", 0, System.StringComparison.CurrentCultureIgnoreCase);
                if (intIndex == -1)
                {
                    return pstrSapAthenaQuery.ToUpper();
                }
                else
                {
                    return pstrSapAthenaQuery.Substring(0, intIndex + "where".Length).ToUpper() + pstrSapAthenaQuery.Substring(intIndex + "where".Length);
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Replacing operators in Athena Query.
        /// </summary>
        /// <param name="pstrAthenaQuery"></param>
        /// <returns></returns>
        private string FormatOperatorsOfQuery(string pstrAthenaQuery)
        {
            string strLeftString = string.Empty;
            string strNeedRepString = string.Empty;
            string strRightString = string.Empty;
            this.ChrSpecialCharacter = System.Convert.ToChar(this.MintParserSpecialCharacter);
            char chrNewVariableModifier = System.Convert.ToChar(this.MintConstVarSpecialCharacter);
            this.chrFileConstVarSpecialChar = System.Convert.ToChar(intFileConstVarSpecialChar);
            char chrStringIndicator = System.Convert.ToChar(170);
            int intFirstIndex = -2;
            int intSecondIndex = -2;
            int intCounter = 0;
            ArrayList astrStringValues = new ArrayList();
            ArrayList astrVariableValues = new ArrayList();
            ArrayList astrFileVariablesValues = new ArrayList();
            // Each pass restarts its search at 0 after a replacement because the pair just handled
            // has been removed.
            intFirstIndex = pstrAthenaQuery.IndexOf(this.ChrSpecialCharacter, 0);
            if (intFirstIndex != -1)
            {
                while (intFirstIndex != -1)
                {
                    intSecondIndex = pstrAthenaQuery.IndexOf(this.ChrSpecialCharacter, intFirstIndex + 1);
                    if (intSecondIndex == -1)
                    {
                        break;
                    }

                    strLeftString = pstrAthenaQuery.Substring(0, intFirstIndex - 1);
                    strNeedRepString = pstrAthenaQuery.Substring(intFirstIndex - 1, intSecondIndex - intFirstIndex + 3);
                    astrStringValues.Add(strNeedRepString);
                    strNeedRepString = "X" + (astrStringValues.Count) + System.Convert.ToString(chrStringIndicator);
                    strRightString = pstrAthenaQuery.Substring(intSecondIndex + 2, pstrAthenaQuery.Length - intSecondIndex - 2);
                    pstrAthenaQuery = strLeftString + strNeedRepString + strRightString;
                    intFirstIndex = pstrAthenaQuery.IndexOf(this.ChrSpecialCharacter, 0);
                }
            }
            // This pass sees the X placeholders, so variable markers inside already parked parser
            // segments stay hidden.
            intFirstIndex = pstrAthenaQuery.IndexOf(chrNewVariableModifier, 0);
            if (intFirstIndex != -1)
            {
                while (intFirstIndex != -1)
                {
                    intSecondIndex = pstrAthenaQuery.IndexOf(chrNewVariableModifier, intFirstIndex + 1);
                    if (intSecondIndex == -1)
                    {
                        break;
                    }
                    strLeftString = pstrAthenaQuery.Substring(0, intFirstIndex - 1);
                    strNeedRepString = pstrAthenaQuery.Substring(intFirstIndex - 1, intSecondIndex - intFirstIndex + 3);
                    astrVariableValues.Add(strNeedRepString);
                    strNeedRepString = "Y" + (astrVariableValues.Count) + System.Convert.ToString(chrStringIndicator);
                    strRightString = pstrAthenaQuery.Substring(intSecondIndex + 2, pstrAthenaQuery.Length - intSecondIndex - 2);
                    pstrAthenaQuery = strLeftString + strNeedRepString + strRightString;
                    intFirstIndex = pstrAthenaQuery.IndexOf(chrNewVariableModifier, 0);
                }
            }
            intFirstIndex = pstrAthenaQuery.IndexOf(this.chrFileConstVarSpecialChar, 0);
            if (intFirstIndex != -1)
            {
                while (intFirstIndex != -1)
                {
                    intSecondIndex = pstrAthenaQuery.IndexOf(this.chrFileConstVarSpecialChar, intFirstIndex + 1);
                    if (intSecondIndex == -1)
                    {
                        break;
                    }
                    strLeftString = pstrAthenaQuery.Substring(0, intFirstIndex - 1);
                    strNeedRepString = pstrAthenaQuery.Substring(intFirstIndex - 1, intSecondIndex - intFirstIndex + 3);
                    astrFileVariablesValues.Add(strNeedRepString);
                    strNeedRepString = "Z" + (astrFileVariablesValues.Count) + System.Convert.ToString(chrStringIndicator);
                    strRightString = pstrAthenaQuery.Substring(intSecondIndex + 2, pstrAthenaQuery.Length - intSecondIndex - 2);
                    pstrAthenaQuery = strLeftString + strNeedRepString + strRightString;
                    intFirstIndex = pstrAthenaQuery.IndexOf(this.chrFileConstVarSpecialChar, 0);
                }
            }
            // Operators are rewritten only here, while all marked segments are parked.
            pstrAthenaQuery = MakeOperatorsInUpperCase(pstrAthenaQuery);
            // Segments are restored in X, Y, Z order; each placeholder ends with the indicator
            // char so "X1" does not match inside "X10".
            for (intCounter = 0; intCounter < astrStringValues.Count; intCounter++)
            {
                int count = intCounter + 1;
                pstrAthenaQuery = pstrAthenaQuery.Replace("X" + count.ToString() + System.Convert.ToString(chrStringIndicator), astrStringValues[intCounter].ToString());
            }

            for (intCounter = 0; intCounter < astrVariableValues.Count; intCounter++)
            {
                int count = intCounter + 1;
                pstrAthenaQuery = pstrAthenaQuery.Replace("Y" + count.ToString() + System.Convert.ToString(chrStringIndicator), astrVariableValues[intCounter].ToString());
            }

            for (intCounter = 0; intCounter < astrFileVariablesValues.Count; intCounter++)
            {
                int count = intCounter + 1;
                pstrAthenaQuery = pstrAthenaQuery.Replace("Z" + count.ToString() + System.Convert.ToString(chrStringIndicator), astrFileVariablesValues[intCounter].ToString());
            }

            return pstrAthenaQuery;
        }

        /// <summary>
        /// Removes columns not needed in the run info table and adds the missing setting columns.
        /// </summary>
        private void InitalizeTable()
        {
            if (MdtRunInfo.Columns.Contains(RunInfoFields.InfosetQueryName.ToString()))
            {
                MdtRunInfo.Columns.Remove(RunInfoFields.InfosetQueryName.ToString());
            }
            if (MdtRunInfo.Columns.Contains(RunInfoFields.UserGroup.ToString()))
            {
                MdtRunInfo.Columns.Remove(RunInfoFields.UserGroup.ToString());
            }
            if (MdtRunInfo.Columns.Contains(RunInfoFields.WorkArea.ToString()))
            {
                MdtRunInfo.Columns.Remove(RunInfoFields.WorkArea.ToString());
            }

            if (!MdtRunInfo.Columns.Contains(RunInfoFields.DirectExecutionSupported.ToString()))
            {
                MdtRunInfo.Columns.Add(RunInfoFields.DirectExecutionSupported.ToString(), typeof(System.Boolean));
            }
            if (!MdtRunInfo.Columns.Contains(RunInfoFields.IsAliasTableQuery.ToString()))
            {
                MdtRunInfo.Columns.Add(RunInfoFields.IsAliasTableQuery.ToString(), typeof(System.Boolean));
            }
            if (!MdtRunInfo.Columns.Contains(RunInfoFields.JoinType.ToString()))
            {
                MdtRunInfo.Columns.Add(RunInfoFields.JoinType.ToString(), typeof(System.Int32));
            }
        }

        /// <summary>
        /// Replacing "." in Athena query table name with "~"
        /// </summary>
        /// <param name="pstrSapAthenaQuery">Athena query string to be processed.</param>
        /// <returns>processed Athena query string.</returns>
        private static string ReplaceDotInFieldName(string pstrSapAthenaQuery)
        {
            ArrayList astrTableList = new ArrayList();
            astrTableList = GetTableList(pstrSapAthenaQuery);
            for (int i = 0; i < astrTableList.Count; i++)
            {
                pstrSapAthenaQuery = pstrSapAthenaQuery.Replace(astrTableList[i].ToString() + ".", astrTableList[i].ToString() + "~");
            }
            return pstrSapAthenaQuery;
        }

        /// <summary>
        /// Gives Athena Query table names
        /// </summary>
        /// <param name="pstrSapAthenaQuery">Athena Query.</param>
        /// <returns>Athena Query table names</returns>
        private static ArrayList GetTableList(string pstrSapAthenaQuery)
        {
            int FIndex = 0;
            int SIndex = 0;
            string StrNeedRepString = string.Empty;
            ArrayList astrTableList = new ArrayList();
            if (pstrSapAthenaQuery.Length > 0)
            {
                FIndex = pstrSapAthenaQuery.IndexOf(" from ", 0, System.StringComparison.CurrentCultureIgnoreCase);
                SIndex = pstrSapAthenaQuery.IndexOf(" where ", 0, System.StringComparison.CurrentCultureIgnoreCase);
                if (SIndex == -1)
                {
                    FIndex = FIndex + " from".Length;
                    StrNeedRepString = pstrSapAthenaQuery.Substring(FIndex, pstrSapAthenaQuery.Length - FIndex);
                }
                else
                {
                    FIndex = FIndex + " from".Length;
                    StrNeedRepString = pstrSapAthenaQuery.Substring(FIndex, SIndex - FIndex);
                }
                StrNeedRepString = StrNeedRepString.Trim();
                string[] strTable = StrNeedRepString.Split(new char[] { ' ' });
                for (int i = 0; i < strTable.Length; i++)
                {
                    astrTableList.Add(strTable[i]);
                }
                for (int i = 0; i < astrTableList.Count; i++)
                {
                    if (astrTableList[i].ToString().ToUpper() == "Outer".ToUpper() || astrTableList[i].ToString().ToUpper() == "Inner".ToUpper() || astrTableList[i].ToString().ToUpper() == "Join".ToUpper() || astrTableList[i].ToString().ToUpper() == "On".ToUpper() || astrTableList[i].ToString().IndexOf(".") != -1 || astrTableList[i].ToString() == "=" || astrTableList[i].ToString() == "<" || astrTableList[i].ToString() == ">" || astrTableList[i].ToString() == "<=" || astrTableList[i].ToString() == ">=" || astrTableList[i].ToString() == "<>" || astrTableList[i].ToString().ToUpper() == "And".ToUpper() || astrTableList[i].ToString().ToUpper() == "Left".ToUpper() || astrTableList[i].ToString().ToUpper() == "Right".ToUpper() || astrTableList[i].ToString().ToUpper() == "Order".ToUpper() || astrTableList[i].ToString().ToUpper() == "By".ToUpper() || astrTableList[i].ToString().ToUpper() == "Desc".ToUpper() || astrTableList[i].ToString().Length == 0 || astrTableList[i].ToString() == " " || astrTableList[i].ToString() == "  ")
                    {
                        // Stepping i back keeps the next token from being skipped after the list
                        // shifts left.
                        astrTableList.Remove(astrTableList[i]);
                        i--;
                    }
                }
            }
            return astrTableList;
        }

        /// <summary>
        /// This method replaces operators text to upper case
        /// </summary>
        /// <param name="pstrAthenaQuery">Athena Query</param>
        /// <returns>string with opertors in upper case</returns>
        private static string MakeOperatorsInUpperCase(string pstrAthenaQuery)
        {
            pstrAthenaQuery = pstrAthenaQuery.Replace("  Like  ", " LIKE ");
            pstrAthenaQuery = pstrAthenaQuery.Replace("  Like ", " LIKE ");
            pstrAthenaQuery = pstrAthenaQuery.Replace(" Like  ", " LIKE ");
            pstrAthenaQuery = pstrAthenaQuery.Replace(" Like ", " LIKE ");
            pstrAthenaQuery = pstrAthenaQuery.Replace("  Between  ", " BETWEEN ");
            pstrAthenaQuery = pstrAthenaQuery.Replace("  Between ", " BETWEEN ");
            pstrAthenaQuery = pstrAthenaQuery.Replace(" Between  ", " BETWEEN ");
            pstrAthenaQuery = pstrAthenaQuery.Replace(" Between ", " BETWEEN ");
            pstrAthenaQuery = pstrAthenaQuery.Replace("  In  ", " IN ");
            pstrAthenaQuery = pstrAthenaQuery.Replace("  In ", " IN ");
            pstrAthenaQuery = pstrAthenaQuery.Replace(" In  ", " IN ");
            pstrAthenaQuery = pstrAthenaQuery.Replace(" In ", " IN ");
            pstrAthenaQuery = pstrAthenaQuery.Replace("  Is Not Null  ", " NOT = '' ");
            pstrAthenaQuery = pstrAthenaQuery.Replace("  Is Not Null", " NOT = ''");
            pstrAthenaQuery = pstrAthenaQuery.Replace("Is Not Null  ", "NOT = '' ");
            pstrAthenaQuery = pstrAthenaQuery.Replace("Is Not Null", "NOT = ''");
            pstrAthenaQuery = pstrAthenaQuery.Replace("AND   ", "AND ");
            pstrAthenaQuery = pstrAthenaQuery.Replace("   AND ", " AND ");
            pstrAthenaQuery = pstrAthenaQuery.Replace("  AND ", " AND ");
            pstrAthenaQuery = pstrAthenaQuery.Replace(" AND  ", " AND ");
            pstrAthenaQuery = pstrAthenaQuery.Replace("   OR ", " OR ");
            pstrAthenaQuery = pstrAthenaQuery.Replace("  OR ", " OR ");
            pstrAthenaQuery = pstrAthenaQuery.Replace(" OR  ", " OR ");
            pstrAthenaQuery = pstrAthenaQuery.Replace(" And ", " AND ");
            pstrAthenaQuery = pstrAthenaQuery.Replace(" Or ", " OR ");
            // Null tests become comparisons with an empty string, so " x Is Null" becomes " x =
            // ''".
            pstrAthenaQuery = pstrAthenaQuery.Replace("  Is Null  ", " = '' ");
            pstrAthenaQuery = pstrAthenaQuery.Replace("  Is Null", " = ''");
            pstrAthenaQuery = pstrAthenaQuery.Replace("Is Null  ", "= '' ");
            pstrAthenaQuery = pstrAthenaQuery.Replace("Is Null", "= ''");
            pstrAthenaQuery = pstrAthenaQuery.Replace("  Not  ", " NOT ");
            pstrAthenaQuery = pstrAthenaQuery.Replace("  Not", " NOT");
            pstrAthenaQuery = pstrAthenaQuery.Replace("Not  ", "NOT ");
            pstrAthenaQuery = pstrAthenaQuery.Replace(" Not ", " NOT ");
            // Only a double space before these operators is collapsed; the space after is left
            // alone.
            pstrAthenaQuery = pstrAthenaQuery.Replace("  = ", " = ");
            pstrAthenaQuery = pstrAthenaQuery.Replace("  > ", " > ");
            pstrAthenaQuery = pstrAthenaQuery.Replace("  < ", " < ");
            pstrAthenaQuery = pstrAthenaQuery.Replace("  <= ", " <= ");
            pstrAthenaQuery = pstrAthenaQuery.Replace("  >= ", " >= ");
            pstrAthenaQuery = pstrAthenaQuery.Replace("  <> ", " <> ");
            return pstrAthenaQuery;
        }

        /// <summary>
        /// Turns the encoded bracket chars into real "[" and "]"; GetAthenaSqlQuery calls it last,
        /// after every step that strips real brackets.
        /// </summary>
        private string ReplaceWithSquareBrackets(string pstrAthenaQuery)
        {
            pstrAthenaQuery = pstrAthenaQuery.Replace(mchrLeftSquareBracketSpecialChar, '[');
            pstrAthenaQuery = pstrAthenaQuery.Replace(mchrRightSquareBracketSpecialChar, ']');
            return pstrAthenaQuery;
        }

        /// <summary>
        /// Shared logger for this type; the text and Excel file readers log their failures here
        /// before rethrowing.
        /// </summary>
        static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(RunInfoTable));
        #endregion

    }
}

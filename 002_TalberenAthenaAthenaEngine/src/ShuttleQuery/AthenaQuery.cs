using System;
using System.Data;
using System.Collections;
using Talberen.Athena.AthenaEngine.AppOptions;
using System.Linq;
namespace Talberen.Athena.AthenaEngine.ShuttleQuery
{
    /// <summary>
    /// Exception which occurs in the query execution.
    /// </summary>
    public class AthenaQueryException : ApplicationException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AthenaQueryException"/> class.
        /// </summary>
        /// <param name="strUserMessage">The STR user message.</param>
        public AthenaQueryException(string strUserMessage) : base(strUserMessage) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="AthenaQueryException"/> class.
        /// </summary>
        /// <param name="strUserMessage">The STR user message.</param>
        /// <param name="innerException">The inner exception.</param>
        public AthenaQueryException(string strUserMessage, Exception innerException) : base(strUserMessage, innerException) { }

    }

    /// <summary>
    /// This acts as a wrapper to the Header DataTable. This further does a validation.
    /// </summary>
    public class Header
    {
        /// <summary>
        /// Private DataTable refers to the header DataTable
        /// </summary>
        private DataTable mdtHeader;

        /// <summary>
        /// The SAP system ID
        /// </summary>
        private string _sAPSystemID = string.Empty;

        /// <summary>
        /// The SAP client
        /// </summary>
        private string _sAPClient = string.Empty;

        /// <summary>
        /// The query creator
        /// </summary>
        private string _queryCreator = string.Empty;

        /// <summary>
        /// The reason to create
        /// </summary>
        private string _reasonToCreate = string.Empty;

        /// <summary>
        /// The _date time of creation
        /// </summary>
        private DateTime _dateTimeOfCreation;

        /// <summary>
        /// The password
        /// </summary>
        private string _password = string.Empty;

        /// <summary>
        /// The title
        /// </summary>
        private string _title = string.Empty;

        /// <summary>
        /// The _user comments
        /// </summary>
        private string _comments = string.Empty;

        /// <summary>
        /// The _query SAP type
        /// </summary>
        private string _querySAPType = string.Empty;

        private QueryDatasourceType queryType;

        /// <summary>
        /// Initializes a new instance of the <see cref="Header"/> class.
        /// </summary>
        /// <param name="pdtHeader">The pdt header.</param>
        public Header(ref DataTable pdtHeader)
        {
            // The wrapper keeps the caller's table rather than a copy, so every write below lands
            // in that same table. Only row 0 is ever read or written.
            mdtHeader = pdtHeader;
        }

        /// <summary>
        /// SAP ID is the system id e.g. PHL
        /// </summary>
        /// <value>The SAP system ID.</value>
        public string SAPSystemID
        {
            // When the table has a row, each getter re-reads row 0 and caches the value. Without a
            // row it returns whatever was last set or the initial empty value, and this pattern
            // holds for every property in this class.
            get
            {
                if (mdtHeader.Rows.Count != 0)
                {
                    _sAPSystemID = mdtHeader.Rows[0][HeaderFields.SAPSystemID.ToString()].ToString();
                }

                return _sAPSystemID;
            }
            set
            {
                // This is the only header setter that rejects null. The other setters pass null
                // straight through to the cache and the row.
                if (value == null) throw new ArgumentNullException("SAPSystemID");

                // When the table has no rows, the value lives only in this field and never reaches
                // the table.
                _sAPSystemID = value;
                if (mdtHeader.Rows.Count != 0)
                {
                    mdtHeader.Rows[0][HeaderFields.SAPSystemID.ToString()] = _sAPSystemID;
                }
            }
        }

        /// <summary>
        /// Represents the SAP client.
        /// </summary>
        /// <value>The SAP client.</value>
        public string SAPClient
        {
            get
            {
                if (mdtHeader.Rows.Count != 0)
                {
                    _sAPClient = mdtHeader.Rows[0][HeaderFields.SAPClient.ToString()].ToString();
                }

                return _sAPClient;
            }
            set
            {
                _sAPClient = value;
                if (mdtHeader.Rows.Count != 0)
                {
                    mdtHeader.Rows[0][HeaderFields.SAPClient.ToString()] = _sAPClient;
                }
            }
        }

        /// <summary>
        /// Represents the query creator.
        /// </summary>
        /// <value>The query creator.</value>
        public string QueryCreator
        {
            get
            {
                if (mdtHeader.Rows.Count != 0)
                {
                    _queryCreator = mdtHeader.Rows[0][HeaderFields.QueryCreator.ToString()].ToString();
                }

                return _queryCreator;
            }
            set
            {
                _queryCreator = value;
                if (mdtHeader.Rows.Count != 0)
                {
                    mdtHeader.Rows[0][HeaderFields.QueryCreator.ToString()] = _queryCreator;
                }
            }
        }

        /// <summary>
        /// Represents the reason to create the query. For some environments this informaion could be mandatory in all the roles. 
        /// In other envionments this information would be mandatory in roles like producion environments. This can be done 
        /// by specifying minum role information in configuration information
        /// </summary>
        /// <value>The reason to create.</value>
        public string ReasonToCreate
        {
            get
            {
                if (mdtHeader.Rows.Count != 0)
                {
                    _reasonToCreate = mdtHeader.Rows[0][HeaderFields.ReasonToCreate.ToString()].ToString();
                }

                return _reasonToCreate;
            }
            set
            {
                // The comparison is against the cached field, not row 0, so a value the getter has
                // not refreshed yet can raise or miss the change flag. Only ReasonToCreate,
                // Password, Title and Comments raise the flag in this class.
                if (value != _reasonToCreate)
                {
                    AthenaQuery.QueryDataCanged = true;
                }

                _reasonToCreate = value;
                if (mdtHeader.Rows.Count != 0)
                {
                    mdtHeader.Rows[0][HeaderFields.ReasonToCreate.ToString()] = _reasonToCreate;
                }
            }
        }

        /// <summary>
        /// Represents the Date and time of creation of the current query.
        /// </summary>
        /// <value>The date of creation.</value>
        public DateTime DateOfCreation
        {
            get
            {
                if (mdtHeader.Rows.Count != 0)
                {
                    // Convert.ToDateTime throws on a value it cannot parse. It returns
                    // DateTime.MinValue for DBNull.
                    _dateTimeOfCreation = Convert.ToDateTime(mdtHeader.Rows[0][HeaderFields.DateTimeOfCreation.ToString()]);
                }

                return _dateTimeOfCreation;
            }
            set
            {
                _dateTimeOfCreation = value;
                if (mdtHeader.Rows.Count != 0)
                {
                    mdtHeader.Rows[0][HeaderFields.DateTimeOfCreation.ToString()] = _dateTimeOfCreation;
                }
            }
        }

        /// <summary>
        /// Represents the password.
        /// </summary>
        /// <value>The password.</value>
        public string Password
        {
            get
            {
                if (mdtHeader.Rows.Count != 0)
                {
                    // A blank stored value is not decrypted. The previously cached plain-text
                    // value is returned instead.
                    if (mdtHeader.Rows[0][HeaderFields.Password.ToString()].ToString().Trim().Length > 0)
                    {
                        // Decrypt before returning the password
                        _password = EncryptionHandler.DecryptString(mdtHeader.Rows[0][HeaderFields.Password.ToString()].ToString().Trim());
                    }
                }

                return _password;
            }
            set
            {
                // This is compared against the cached plain text, never against the encrypted
                // column.
                if (value != _password)
                {
                    AthenaQuery.QueryDataCanged = true;
                }

                _password = value;
                if (mdtHeader.Rows.Count != 0)
                {
                    // Null or empty is stored as an empty string rather than encrypting it. The
                    // getter treats the blank column as "nothing to decrypt".
                    if (!string.IsNullOrEmpty(_password))
                    {
                        // The column always holds the encrypted form, and callers only ever see
                        // plain text through the getter.
                        mdtHeader.Rows[0][HeaderFields.Password.ToString()] = (EncryptionHandler.EncryptString(_password)).Trim(); // Stored encrypted
                    }
                    else
                    {
                        mdtHeader.Rows[0][HeaderFields.Password.ToString()] = string.Empty;
                    }
                }
            }
        }

        /// <summary>
        /// Represents the title.
        /// </summary>
        /// <value>The title.</value>
        public string Title
        {
            get
            {
                if (mdtHeader.Rows.Count != 0)
                {
                    _title = mdtHeader.Rows[0][HeaderFields.Title.ToString()].ToString();
                }

                return _title;
            }
            set
            {
                if (value != _title)
                {
                    AthenaQuery.QueryDataCanged = true;
                }

                _title = value;
                if (mdtHeader.Rows.Count != 0)
                {
                    mdtHeader.Rows[0][HeaderFields.Title.ToString()] = _title;
                }
            }
        }

        /// <summary>
        /// Represents a user comments .
        /// </summary>
        /// <value>The comments.</value>
        public string Comments
        {
            get
            {
                if (mdtHeader.Rows.Count != 0)
                {
                    _comments = mdtHeader.Rows[0][HeaderFields.Comments.ToString()].ToString();
                }

                return _comments;
            }
            set
            {
                if (value != _comments)
                {
                    AthenaQuery.QueryDataCanged = true;
                }

                _comments = value;
                if (mdtHeader.Rows.Count != 0)
                {
                    mdtHeader.Rows[0][HeaderFields.Comments.ToString()] = _comments;
                }
            }
        }

        public string QuerySAPType
        {
            get
            {
                if (mdtHeader.Rows.Count != 0)
                {
                    _querySAPType = mdtHeader.Rows[0][HeaderFields.QuerySAPType.ToString()].ToString();
                }

                return _querySAPType;
            }
            set
            {
                _querySAPType = value;
                if (mdtHeader.Rows.Count != 0)
                {
                    mdtHeader.Rows[0][HeaderFields.QuerySAPType.ToString()] = _querySAPType;
                }
            }
        }

        public QueryDatasourceType QueryType
        {
            get
            {
                if (mdtHeader.Rows.Count != 0)
                {
                    // The stored text is matched against the enum names. Anything other than
                    // InfoSetQuery or LDB, including an empty column, reads back as Table.
                    if (mdtHeader.Rows[0][HeaderFields.QueryType.ToString()].ToString() == QueryDatasourceType.InfoSetQuery.ToString())
                    {
                        queryType = QueryDatasourceType.InfoSetQuery;
                    }
                    else if (mdtHeader.Rows[0][HeaderFields.QueryType.ToString()].ToString() == QueryDatasourceType.LDB.ToString())
                    {
                        queryType = QueryDatasourceType.LDB;
                    }
                    else
                    {
                        queryType = QueryDatasourceType.Table;
                    }

                }
                return queryType;
            }
            set
            {
                this.queryType = value;
                if (mdtHeader.Rows.Count != 0)
                {
                    // The value is stored by enum name so the getter's string comparison can map
                    // it back.
                    mdtHeader.Rows[0][HeaderFields.QueryType.ToString()] = queryType.ToString();
                }
            }
        }


    }
    /// <summary>
    /// This acts as a wrapper to the RunInfo DataTable
    /// This informatio this information is applicable for Query tool which uses Infoset queries.
    /// This inherits from RunInfo Class.
    /// </summary>
    public class RunInfoQuery : RunInfo
    {
        /// <summary>
        /// The name of the InfoSet Query.
        /// </summary>
        private string _infosetQueryName = string.Empty;

        /// <summary>
        /// Represents work area in case of IS-Retail queries.
        /// </summary>
        private string _workArea = string.Empty;

        /// <summary>
        /// Represents User group in case of IS-Retail queries.
        /// </summary>
        private string _userGroup = string.Empty;

        /// <summary>
        /// Initializes a new instance of the RunInfo class.
        /// </summary>
        /// <param name="pdtRunInfo">Represents previous  run options.</param>
        public RunInfoQuery(DataTable pdtRunInfo)
        {
            // Adds the infoset-specific columns before any property touches them. Reading a
            // missing column by name would throw.
            MdtRunInfo = pdtRunInfo;
            InitalizeQuery();
        }

        /// <summary>
        /// Initializes a new instance of the RunInfo class.
        /// </summary>
        /// <param name="pisInitalizeTable">The flag represents whether run infor DataTable intialization is required.</param>
        /// <param name="pdtRunInfo">Represents last run information.</param>
        public RunInfoQuery(bool pisInitalizeTable, DataTable pdtRunInfo)
        {
            // This overload skips InitalizeQuery, so the table must already carry the
            // InfosetQueryName, UserGroup and WorkArea columns before those properties are used.
            // The flag argument is not read.
            MdtRunInfo = pdtRunInfo;
        }

        #region Properties

        /// <summary>
        /// Represents the Infoset query name.
        /// </summary>
        public string InfosetQueryName
        {
            get
            {
                if (MdtRunInfo.Rows.Count != 0)
                {
                    _infosetQueryName = MdtRunInfo.Rows[0][RunInfoFields.InfosetQueryName.ToString()].ToString();
                }

                return _infosetQueryName;
            }
            set
            {

                _infosetQueryName = value;
                if (MdtRunInfo.Rows.Count != 0)
                {
                    MdtRunInfo.Rows[0][RunInfoFields.InfosetQueryName.ToString()] = _infosetQueryName;
                }
            }
        }

        /// <summary>
        /// Represents work area in case of IS-Retail queries.
        /// </summary>
        /// <value>The work area.</value>
        public string WorkArea
        {
            get
            {
                if (MdtRunInfo.Rows.Count != 0)
                {
                    _workArea = MdtRunInfo.Rows[0][RunInfoFields.WorkArea.ToString()].ToString();
                }

                return _workArea;
            }
            set
            {
                _workArea = value;
                if (MdtRunInfo.Rows.Count != 0)
                {
                    MdtRunInfo.Rows[0][RunInfoFields.WorkArea.ToString()] = _workArea;
                }
            }
        }

        /// <summary>
        /// Represents User group in case of IS-Retail queries.
        /// </summary>
        /// <value>The user group.</value>
        public string UserGroup
        {
            get
            {
                if (MdtRunInfo.Rows.Count != 0)
                {
                    _userGroup = MdtRunInfo.Rows[0][RunInfoFields.UserGroup.ToString()].ToString();
                }

                return _userGroup;
            }
            set
            {
                _userGroup = value;
                if (MdtRunInfo.Rows.Count != 0)
                {
                    MdtRunInfo.Rows[0][RunInfoFields.UserGroup.ToString()] = _userGroup;
                }
            }
        }

        #endregion


        /// <summary>
        /// Gets the RunInfo DataTable.
        /// </summary>
        /// <returns>Returns the RunInfo DataTable.</returns>
        public override DataTable GetRunInfoTable()
        {
            return MdtRunInfo;
        }

        /// <summary>
        /// Gets Athena SQL query
        /// </summary>
        /// <returns></returns>
        public override string GetAthenaSqlQuery()
        {
            // Always returns an empty string here, so GetAthenaSqlQueryWithoutWhere also returns
            // empty unless a subclass overrides this method.
            return string.Empty;
        }

        /// <summary>
        /// Gets the run time variables of the query and initializes default values 
        /// in the query substitution table.
        /// </summary>
        /// <param name="pstrAthenaQueryXMLString">
        /// Represents the athena sql query XML string.
        /// </param>
        /// <remarks>
        /// This information is useful for running query later on.
        /// </remarks>
        public override DataTable GetRunTimeVariableTable(string pstrAthenaQueryXMLString)
        {
            // Builds or refreshes the run-time variable table from the query XML. On first call it
            // creates one row per unique variable. Later calls keep the rows whose name and field
            // still match, add rows for new variables and drop the rest. The result is null when
            // the query has no variables.
            ArrayList marrRTVariables = new ArrayList();
            ArrayList marrUniqueVars = new ArrayList();
            bool found = false;

            string strTempQry = string.Empty;

            DataRow newRow;
            string[] strFieldAndType;

            int indexOfOpen = -2;
            int indexOfClose = -2;

            // These null assignments are overwritten immediately below.
            marrRTVariables = null;
            marrUniqueVars = null;

            marrRTVariables = GetRunTimeVariableList(pstrAthenaQueryXMLString);
            // Get Unique RT Variables
            marrUniqueVars = GetUniqueVariableList(marrRTVariables);

            // On the first call each variable gets a fresh row with empty values. Nothing is
            // carried over.
            if (runTimeVariables == null)
            {
                if (marrUniqueVars != null)
                {
                    if (marrUniqueVars.Count > 0)
                    {
                        // The table is passed by ref because CreateColumns is handed the field
                        // itself, which is still null at this point.
                        RunInfo.CreateColumns(ref runTimeVariables);

                        for (int i = 0; i < marrUniqueVars.Count; i++)
                        {
                            strTempQry = (string)marrUniqueVars[i];

                            // Each entry is expected as "{name}" followed by one separator
                            // character and then the field description. An entry without braces
                            // makes the Substring calls below throw.
                            indexOfOpen = strTempQry.IndexOf("{");
                            indexOfClose = strTempQry.IndexOf("}");

                            newRow = runTimeVariables.NewRow();

                            newRow[RunTimeVarInformation.Padding.ToString()] = false;
                            // The name keeps its braces. For "{A} x", open is 0 and close is 2, so
                            // the length is 2 - 0 + 1 = 3, giving "{A}".
                            newRow[RunTimeVarInformation.VariableName.ToString()] = strTempQry.Substring(indexOfOpen, (indexOfClose - indexOfOpen + 1));
                            // The + 2 skips the closing brace and the single separator after it.
                            // For "{A} x" the remainder starts at index 4 and is "x".
                            strTempQry = strTempQry.Substring(indexOfClose + 2);
                            // Index 0 is the field name, 1 the type and 2 the size. SplitVarInfo
                            // must return at least three items or the next lines throw.
                            strFieldAndType = RunInfo.SplitVarInfo(strTempQry);
                            newRow[RunTimeVarInformation.FieldName.ToString()] = strFieldAndType[0];
                            newRow[RunTimeVarInformation.FieldType.ToString()] = strFieldAndType[1];
                            newRow[RunTimeVarInformation.FieldSize.ToString()] = strFieldAndType[2];
                            newRow[RunTimeVarInformation.VariableValue.ToString()] = string.Empty;
                            newRow[RunTimeVarInformation.DisplayValue.ToString()] = string.Empty;
                            runTimeVariables.Rows.Add(newRow);
                        }
                    }
                }
            }
            else
            {
                string strTemp = string.Empty;
                if (marrUniqueVars != null)
                {
                    if (marrUniqueVars.Count > 0)
                    {
                        // Clone copies the schema only. The rebuilt list starts empty and is
                        // filled in the order of the unique variable list.
                        MdtLatestVars = runTimeVariables.Clone();

                        for (int i = 0; i < marrUniqueVars.Count; i++)
                        {
                            // The key has the form "name field", which is the same shape as the
                            // VariableName + " " + FieldName concatenation it is compared with
                            // below.
                            strTemp = RunInfo.GetComparisonString((string)marrUniqueVars[i]);
                            foreach (DataRow row in runTimeVariables.Rows)
                            {
                                if (strTemp == row[RunTimeVarInformation.VariableName.ToString()].ToString() + " " + row[RunTimeVarInformation.FieldName.ToString()].ToString())
                                {
                                    // The flag is reset for each row and the loop breaks on the
                                    // first match, so found reflects only whether some row
                                    // matched.
                                    found = true;
                                    // Accepting changes first means the imported copy carries
                                    // Unchanged state, because ImportRow keeps the source row's
                                    // state. The entered value and display value are preserved.
                                    row.AcceptChanges();
                                    MdtLatestVars.ImportRow(row);
                                    break;
                                }
                                else
                                {
                                    found = false;
                                }
                            }
                            // A variable that is new to the query gets a blank row built exactly
                            // as on the first call.
                            if (!found)
                            {
                                strTempQry = (string)marrUniqueVars[i];

                                indexOfOpen = strTempQry.IndexOf("{");
                                indexOfClose = strTempQry.IndexOf("}");

                                newRow = MdtLatestVars.NewRow();

                                newRow[RunTimeVarInformation.Padding.ToString()] = false;
                                newRow[RunTimeVarInformation.VariableName.ToString()] = strTempQry.Substring(indexOfOpen, (indexOfClose - indexOfOpen + 1));
                                strTempQry = strTempQry.Substring(indexOfClose + 2);
                                strFieldAndType = RunInfo.SplitVarInfo(strTempQry);
                                newRow[RunTimeVarInformation.FieldName.ToString()] = strFieldAndType[0];
                                newRow[RunTimeVarInformation.FieldType.ToString()] = strFieldAndType[1];
                                newRow[RunTimeVarInformation.FieldSize.ToString()] = strFieldAndType[2];
                                newRow[RunTimeVarInformation.VariableValue.ToString()] = string.Empty;
                                newRow[RunTimeVarInformation.DisplayValue.ToString()] = string.Empty;
                                MdtLatestVars.Rows.Add(newRow);
                            }
                        }
                    }
                }

                // Rows not imported above are discarded here, which is how variables removed from
                // the query disappear.
                runTimeVariables.Rows.Clear();
                // The rows are copied back into the existing table object so that references held
                // elsewhere to runTimeVariables stay valid.
                FillDataTable(MdtLatestVars, runTimeVariables);

                if (runTimeVariables != null && runTimeVariables.Rows.Count > 0)
                {
                    FormatDestinationValues(runTimeVariables);
                }

                // Reinitialize latest variable table to null after proceessing is done
                MdtLatestVars = null;

                // With no variables left the table is dropped entirely, so the next call takes the
                // first-call branch again.
                if (marrUniqueVars == null || (marrUniqueVars != null && marrUniqueVars.Count == 0))
                {
                    // There are no runtime variables
                    runTimeVariables = null;
                }
            }
            return runTimeVariables;
        }


        /// <summary>
        /// Returns the query without where condition. This function is used
        /// for query builder in case of InfoSet queries.
        /// </summary>
        /// <returns>Returns the Athena sql string without where condition.</returns>
        public override string GetAthenaSqlQueryWithoutWhere()
        {
            string strAthenaQuery = GetAthenaSqlQuery();
            // The cut is made at the last " WHERE (" so that an earlier occurrence, for example
            // inside a subquery, is kept. The match is case-sensitive and includes the space and
            // the parenthesis.
            int lastindexwhere = strAthenaQuery.LastIndexOf(" WHERE (");
            
            if (lastindexwhere != -1)
            {
                strAthenaQuery = strAthenaQuery.Substring(0, lastindexwhere);
            }
            
            return strAthenaQuery;
        }
        /// <summary>
        /// Initializes the query.
        /// </summary>
        private void InitalizeQuery()
        {
            // Each column is added only if it is absent, so calling this on an already-extended
            // table is harmless.
            if (!MdtRunInfo.Columns.Contains(RunInfoFields.InfosetQueryName.ToString()))
            {
                MdtRunInfo.Columns.Add(RunInfoFields.InfosetQueryName.ToString(), typeof(string));


            }

            if (!MdtRunInfo.Columns.Contains(RunInfoFields.UserGroup.ToString()))
            {
                MdtRunInfo.Columns.Add(RunInfoFields.UserGroup.ToString(), typeof(string));
            }

            if (!MdtRunInfo.Columns.Contains(RunInfoFields.WorkArea.ToString()))
            {
                MdtRunInfo.Columns.Add(RunInfoFields.WorkArea.ToString(), typeof(string));
            }
        }
    }

    /// <summary>
    /// This acts as a wrapper to the AdvanceRunInfo DataTable. 
    /// This provides all the advance run time options for executing an Athena query.
    /// </summary>
    public class AdvanceRunInfo
    {
        /// <summary>
        /// DataTable refers to the AdvanceRunInfo values.
        /// </summary>
        private DataTable mdtAdvRunOption;

        /// <summary>
        /// Holds the result of boolean parsing.
        /// </summary>
        private bool mblnResult;

        /// <summary>
        /// Holds the result of integer parsing.
        /// </summary>
        private int mintResult;

        /// <summary>
        /// The file path of the .alf file which is generated for the WFM Background execution.
        /// </summary>
        private string _alfFilePath = string.Empty;
        /// <summary>
        /// Represents whether to clear result source before executing query
        /// </summary>
        private bool _isClearResultSource = true;
        /// <summary>
        /// Represents whether to throttle insert operations from a query
        /// </summary>
        private bool _adaptiveQueryThrottling = true;

        /// <summary>
        /// Linked Query file path to execute sequentially.
        /// </summary>
        private string _linkquerypath = string.Empty;

        /// <summary>
        /// The _run quereu background
        /// </summary>
        private bool _blnWFMBackgroundRun;

        #region private member
        /// <summary>
        /// The _write trace of run
        /// </summary>
        private bool _writeTraceOfRun;

        /// <summary>
        /// Represents the _close after run boolean variable which is set from the UI.
        /// </summary>
        private bool _closeAfterRun;

        /// <summary>
        /// The _save and close
        /// </summary>
        private bool _saveAndClose;

        /// <summary>
        /// Represents the _write header boolean variable which is set from the UI.
        /// </summary>
        private bool _writeHeader;

        /// <summary>
        /// The _is result source empty
        /// </summary>
        private bool _isResultSourceEmpty;

        /// <summary>
        /// The _append data in result source
        /// </summary>
        private bool _isAppendData;

        /// <summary>
        /// The _chunk value
        /// </summary>
        private int _chunkValue;

        /// <summary>
        /// The _time out
        /// </summary>
        private int _timeOut;

        /// <summary>
        /// The _write expression
        /// </summary>
        private bool _writeExpression;
        /// <summary>
        /// The _querylinked
        /// </summary>
        private bool _querylinked;


        /// <summary>
        /// The remember data/file name choice.
        /// </summary>
        private bool _fileCarry;

        /// <summary>
        /// The remember worksheet choice.
        /// </summary>
        private bool _sheetCarry;

        /// <summary>
        /// The remember start row or number of records choice.
        /// </summary>
        private bool _startrowNoOfRecCarry;
        #endregion

        /// <summary>
        /// Wrapper for the DataTable.
        /// </summary>
        /// <param name="pdtAdvRunOption">The DataTable object.</param>
        public AdvanceRunInfo(ref DataTable pdtAdvRunOption)
        {
            // As with Header, this is the caller's table and only row 0 is used. Without rows,
            // values are held only in the backing fields.
            mdtAdvRunOption = pdtAdvRunOption;
        }

        /// <summary>
        /// Gets or sets a value indicating whether [write trace of run].
        /// </summary>
        /// <value><c>True</c> if [write trace of run]; otherwise, <c>False</c>.</value>
        public bool WriteTraceOfRun
        {
            get
            {
                // This option is never written to the table, so it is not saved with the query and
                // does not raise the change flag.
                return _writeTraceOfRun;
            }
            set
            {
                _writeTraceOfRun = value;
            }
        }


        /// <summary>
        /// Gets or sets a value indicating whether [close after run].
        /// If set, this will close the current excel window after run.
        /// </summary>
        /// <value><c>True</c> if [close after run]; otherwise, <c>False</c>.</value>
        public bool CloseAfterRun
        {
            get
            {
                if (mdtAdvRunOption.Rows.Count != 0)
                {
                    // If the stored text does not parse as a boolean (empty, DBNull or other
                    // text), the previous cached value is kept. mblnResult is shared scratch space
                    // for every boolean property.
                    if (bool.TryParse(mdtAdvRunOption.Rows[0][AdvanceRunInfoFields.CloseAfterRun.ToString()].ToString(), out mblnResult))
                    {
                        _closeAfterRun = mblnResult;
                    }
                }

                return _closeAfterRun;
            }
            set
            {
                // Every setter in this class raises the change flag when the value differs from
                // the cached field, except WriteTraceOfRun.
                if (value != _closeAfterRun)
                {
                    AthenaQuery.QueryDataCanged = true;
                }

                _closeAfterRun = value;
                if (mdtAdvRunOption.Rows.Count != 0)
                {
                    mdtAdvRunOption.Rows[0][AdvanceRunInfoFields.CloseAfterRun.ToString()] = _closeAfterRun;
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="AdvanceRunInfo"/> is WFM background run.
        /// </summary>
        /// <value><c>True</c> if WFM background run; otherwise, <c>False</c>.</value>
        public bool WFMBackgroundRun
        {
            get
            {
                if (mdtAdvRunOption.Rows.Count != 0)
                {
                    if (bool.TryParse(mdtAdvRunOption.Rows[0][AdvanceRunInfoFields.WFMBackgroundRun.ToString()].ToString(), out mblnResult))
                    {
                        _blnWFMBackgroundRun = mblnResult;
                    }
                }

                return _blnWFMBackgroundRun;
            }
            set
            {
                if (value != _blnWFMBackgroundRun)
                {
                    AthenaQuery.QueryDataCanged = true;
                }

                _blnWFMBackgroundRun = value;
                if (mdtAdvRunOption.Rows.Count != 0)
                {
                    mdtAdvRunOption.Rows[0][AdvanceRunInfoFields.WFMBackgroundRun.ToString()] = _blnWFMBackgroundRun;
                }
            }
        }

        /// <summary>
        /// Gets or sets the alf file path.
        /// </summary>
        /// <value>The alf file path.</value>
        public string AlfFilePath
        {
            get
            {
                if (mdtAdvRunOption.Rows.Count != 0)
                {
                    _alfFilePath = mdtAdvRunOption.Rows[0][AdvanceRunInfoFields.AlfFilePath.ToString()].ToString();
                }

                return _alfFilePath;
            }
            set
            {
                if (value != _alfFilePath)
                {
                    AthenaQuery.QueryDataCanged = true;
                }

                _alfFilePath = value;
                if (mdtAdvRunOption.Rows.Count != 0)
                {
                    mdtAdvRunOption.Rows[0][AdvanceRunInfoFields.AlfFilePath.ToString()] = _alfFilePath;
                }
            }
        }
        /// <summary>
        /// Gets or sets a value indicating whether [save and close].
        /// </summary>
        /// <value><c>True</c> if [save and close]; otherwise, <c>False</c>.</value>
        public bool SaveAndClose
        {
            get
            {
                if (mdtAdvRunOption.Rows.Count != 0)
                {
                    if (bool.TryParse(mdtAdvRunOption.Rows[0][AdvanceRunInfoFields.SaveAndClose.ToString()].ToString(), out mblnResult))
                    {
                        _saveAndClose = mblnResult;
                    }
                }

                return _saveAndClose;
            }
            set
            {
                if (value != _saveAndClose)
                {
                    AthenaQuery.QueryDataCanged = true;
                }

                _saveAndClose = value;
                if (mdtAdvRunOption.Rows.Count != 0)
                {
                    mdtAdvRunOption.Rows[0][AdvanceRunInfoFields.SaveAndClose.ToString()] = _saveAndClose;
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to write header to excel.
        /// </summary>
        /// <value><c>True</c> if [write header]; otherwise, <c>False</c>.</value>
        public bool WriteHeader
        {
            get
            {
                // The getter tolerates a table without this column and returns the cached value,
                // which defaults to false.
                if (mdtAdvRunOption.Rows.Count != 0 && mdtAdvRunOption.Columns.Contains(AdvanceRunInfoFields.WriteHeader.ToString()))
                {
                    if (bool.TryParse(mdtAdvRunOption.Rows[0][AdvanceRunInfoFields.WriteHeader.ToString()].ToString(), out mblnResult))
                    {
                        _writeHeader = mblnResult;
                    }
                }

                return _writeHeader;
            }
            set
            {
                if (value != _writeHeader)
                {
                    AthenaQuery.QueryDataCanged = true;
                }

                _writeHeader = value;
                if (mdtAdvRunOption.Rows.Count != 0)
                {
                    mdtAdvRunOption.Rows[0][AdvanceRunInfoFields.WriteHeader.ToString()] = _writeHeader;
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="AdvanceRunInfo"/> is result source empty.
        /// </summary>
        /// <value><c>True</c> if result source empty; otherwise, <c>False</c>.</value>
        public bool IsResultSourceEmpty
        {
            get
            {
                if (mdtAdvRunOption.Rows.Count != 0)
                {
                    if (bool.TryParse(mdtAdvRunOption.Rows[0][AdvanceRunInfoFields.IsResultSourceEmpty.ToString()].ToString(), out mblnResult))
                    {
                        _isResultSourceEmpty = mblnResult;
                    }
                }

                return _isResultSourceEmpty;
            }
            set
            {
                if (value != _isResultSourceEmpty)
                {
                    AthenaQuery.QueryDataCanged = true;
                }

                _isResultSourceEmpty = value;
                if (mdtAdvRunOption.Rows.Count != 0)
                {
                    mdtAdvRunOption.Rows[0][AdvanceRunInfoFields.IsResultSourceEmpty.ToString()] = _isResultSourceEmpty;
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="AdvanceRunInfo"/> is append data.
        /// </summary>
        /// <value><c>True</c> if append data; otherwise, <c>False</c>.</value>
        public bool IsAppendData
        {
            get
            {
                if (mdtAdvRunOption.Rows.Count != 0)
                {
                    if (bool.TryParse(mdtAdvRunOption.Rows[0][AdvanceRunInfoFields.AppendDataInResultSouce.ToString()].ToString(), out mblnResult))
                    {
                        _isAppendData = mblnResult;
                    }
                }

                return _isAppendData;
            }
            set
            {
                if (value != _isAppendData)
                {
                    AthenaQuery.QueryDataCanged = true;
                }

                _isAppendData = value;
                if (mdtAdvRunOption.Rows.Count != 0)
                {
                    mdtAdvRunOption.Rows[0][AdvanceRunInfoFields.AppendDataInResultSouce.ToString()] = _isAppendData;
                }
            }
        }

        /// <summary>
        /// Sets whether to clear results source before executing queries
        /// </summary>
        public bool IsClearResultSource
        {
            // A missing or unparsable value reads as true, because the backing field starts as
            // true.
            get
            {
                if (mdtAdvRunOption.Rows.Count != 0)
                {
                    if (bool.TryParse(mdtAdvRunOption.Rows[0][AdvanceRunInfoFields.ClearResultSource.ToString()].ToString(), out mblnResult))
                    {
                        _isClearResultSource = mblnResult;
                    }
                }

                return _isClearResultSource;
            }
            set
            {
                if (value != _isClearResultSource)
                {
                    AthenaQuery.QueryDataCanged = true;
                }

                _isClearResultSource = value;

                if (mdtAdvRunOption.Rows.Count != 0)
                {
                    mdtAdvRunOption.Rows[0][AdvanceRunInfoFields.ClearResultSource.ToString()] = _isClearResultSource;
                }
            }
        }

        /// <summary>
        /// Gets or sets the _chunk value.
        /// </summary>
        /// <value>The _chunk value.</value>
        public int ChunkValue
        {
            get
            {
                if (mdtAdvRunOption.Rows.Count != 0)
                {
                    // If the value does not parse as an integer, the last cached value is kept.
                    // The cache starts at 0 and no range is enforced.
                    if (int.TryParse(mdtAdvRunOption.Rows[0][AdvanceRunInfoFields.ChunkValue.ToString()].ToString(), out mintResult))
                    {
                        _chunkValue = mintResult;
                    }
                }

                return _chunkValue;
            }
            set
            {
                if (value != _chunkValue)
                {
                    AthenaQuery.QueryDataCanged = true;
                }

                _chunkValue = value;
                if (mdtAdvRunOption.Rows.Count != 0)
                {
                    mdtAdvRunOption.Rows[0][AdvanceRunInfoFields.ChunkValue.ToString()] = _chunkValue;
                }
            }
        }

        /// <summary>
        /// Gets or sets the TimeOut value.
        /// </summary>
        /// <value>The TimeOut value.</value>
        public int TimeOut
        {
            get
            {
                if (mdtAdvRunOption.Rows.Count != 0)
                {
                    // The same parse rule applies here: an unparsable value keeps the previous
                    // value, and no range is enforced.
                    if (int.TryParse(mdtAdvRunOption.Rows[0][AdvanceRunInfoFields.TimeOut.ToString()].ToString(), out mintResult))
                    {
                        _timeOut = mintResult;
                    }
                }

                return _timeOut;
            }
            set
            {
                if (value != _timeOut)
                {
                    AthenaQuery.QueryDataCanged = true;
                }

                _timeOut = value;
                if (mdtAdvRunOption.Rows.Count != 0)
                {
                    mdtAdvRunOption.Rows[0][AdvanceRunInfoFields.TimeOut.ToString()] = _timeOut;
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [write expression].
        /// </summary>
        /// <value><c>True</c> if [write expression]; otherwise, <c>False</c>.</value>
        public bool WriteExpression
        {
            get
            {
                if (mdtAdvRunOption.Rows.Count != 0 && mdtAdvRunOption.Columns.Contains(AdvanceRunInfoFields.WriteExpression.ToString()))
                {
                    if (bool.TryParse(mdtAdvRunOption.Rows[0][AdvanceRunInfoFields.WriteExpression.ToString()].ToString(), out mblnResult))
                    {
                        _writeExpression = mblnResult;
                    }
                }

                return _writeExpression;
            }
            set
            {
                if (value != _writeExpression)
                {
                    AthenaQuery.QueryDataCanged = true;
                }

                _writeExpression = value;
                if (mdtAdvRunOption.Rows.Count != 0)
                {
                    mdtAdvRunOption.Rows[0][AdvanceRunInfoFields.WriteExpression.ToString()] = _writeExpression;
                }
            }
        }

        /// <summary>
        /// Sets whether to throttle insert operations from a query Only applicable to MSSql 
        /// </summary>
        public bool AdaptiveQueryThrottling
        {
            get
            {
                // A missing column or an unparsable value reads as true, the field's initial
                // value.
                if (mdtAdvRunOption.Rows.Count != 0 && mdtAdvRunOption.Columns.Contains(AdvanceRunInfoFields.AdaptiveQueryThrottling.ToString()))
                {
                    if (bool.TryParse(mdtAdvRunOption.Rows[0][AdvanceRunInfoFields.AdaptiveQueryThrottling.ToString()].ToString(), out mblnResult))
                    {
                        _adaptiveQueryThrottling = mblnResult;
                    }
                }

                return _adaptiveQueryThrottling;
            }
            set
            {
                if (value != _adaptiveQueryThrottling)
                {
                    AthenaQuery.QueryDataCanged = true;
                }

                _adaptiveQueryThrottling = value;

                if (mdtAdvRunOption.Rows.Count != 0)
                {
                    mdtAdvRunOption.Rows[0][AdvanceRunInfoFields.AdaptiveQueryThrottling.ToString()] = _adaptiveQueryThrottling;
                }
            }
        }

        public bool QueryLinked
        {
            get
            {
                if (mdtAdvRunOption.Rows.Count != 0)
                {
                    if (bool.TryParse(mdtAdvRunOption.Rows[0][AdvanceRunInfoFields.QueryLinked.ToString()].ToString(), out mblnResult))
                    {
                        _querylinked = mblnResult;
                    }
                }

                return _querylinked;
            }
            set
            {
                if (value != _querylinked)
                {
                    AthenaQuery.QueryDataCanged = true;
                }

                _querylinked = value;
                if (mdtAdvRunOption.Rows.Count != 0)
                {
                    mdtAdvRunOption.Rows[0][AdvanceRunInfoFields.QueryLinked.ToString()] = _querylinked;
                }
            }
        }

        public string LinkedQryPath
        {
            get
            {
                if (mdtAdvRunOption.Rows.Count != 0)
                {
                    _linkquerypath = mdtAdvRunOption.Rows[0][AdvanceRunInfoFields.LinkedQryPath.ToString()].ToString();
                }

                return _linkquerypath;
            }
            set
            {
                if (value != _linkquerypath)
                {
                    AthenaQuery.QueryDataCanged = true;
                }

                _linkquerypath = value;
                if (mdtAdvRunOption.Rows.Count != 0)
                {
                    mdtAdvRunOption.Rows[0][AdvanceRunInfoFields.LinkedQryPath.ToString()] = _linkquerypath;
                }
            }
        }

        #region Carry options

        /// <summary>
        /// Remember data/file name choice.
        /// </summary>
        public bool FileCarry
        {
            // The three carry options share one integer column as bit flags: 1 is the file, 2 the
            // sheet, and 4 the start row or record count. A stored 5 reads as file on, sheet off,
            // and start row on.
            get
            {
                if (mdtAdvRunOption.Rows.Count != 0)
                {
                    if (int.TryParse(mdtAdvRunOption.Rows[0][AdvanceRunInfoFields.DataCarryOptions.ToString()].ToString(), out mintResult))
                    {
                        // Only bit 1 is tested, and the other bits are ignored here.
                        _fileCarry = ((mintResult & 1) == 0 ? false : true);
                    }
                }

                return _fileCarry;
            }
            set
            {
                if (value != _fileCarry)
                {
                    AthenaQuery.QueryDataCanged = true;
                }

                _fileCarry = value;
                if (mdtAdvRunOption.Rows.Count != 0)
                {
                    // The other bits are read first so that only bit 1 changes. If the stored text
                    // does not parse, TryParse yields 0, and the other two flags are written back
                    // as off.
                    int.TryParse(mdtAdvRunOption.Rows[0][AdvanceRunInfoFields.DataCarryOptions.ToString()].ToString(), out mintResult);
                    if (_fileCarry)
                    {
                        // Setting the flag ORs the bit in. For example, 4 becomes 5.
                        mintResult = (mintResult | 1);
                    }
                    else
                    {
                        // Clearing the flag ANDs with the complement. For example, 7 becomes 6.
                        mintResult = (mintResult & ~1);
                    }
                    mdtAdvRunOption.Rows[0][AdvanceRunInfoFields.DataCarryOptions.ToString()] = mintResult;
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [sheet carry].
        /// </summary>
        public bool SheetCarry
        {
            get
            {
                if (mdtAdvRunOption.Rows.Count != 0)
                {
                    if (int.TryParse(mdtAdvRunOption.Rows[0][AdvanceRunInfoFields.DataCarryOptions.ToString()].ToString(), out mintResult))
                    {
                        _sheetCarry = ((mintResult & 2) == 0 ? false : true);
                    }
                }

                return _sheetCarry;
            }
            set
            {
                if (value != _sheetCarry)
                {
                    AthenaQuery.QueryDataCanged = true;
                }

                _sheetCarry = value;
                if (mdtAdvRunOption.Rows.Count != 0)
                {
                    // The same read-modify-write applies to bit 2, so a stored 5 becomes 7 when
                    // the sheet flag is set.
                    int.TryParse(mdtAdvRunOption.Rows[0][AdvanceRunInfoFields.DataCarryOptions.ToString()].ToString(), out mintResult);
                    if (_sheetCarry)
                    {
                        mintResult = (mintResult | 2);
                    }
                    else
                    {
                        mintResult = (mintResult & ~2);
                    }
                    mdtAdvRunOption.Rows[0][AdvanceRunInfoFields.DataCarryOptions.ToString()] = mintResult;
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [start row or number of record carry].
        /// </summary>
        /// <value><c>True</c> if [start row or number of record carry]; otherwise, <c>False</c>.</value>
        public bool StartRowNoOfRecCarry
        {
            get
            {
                if (mdtAdvRunOption.Rows.Count != 0)
                {
                    if (int.TryParse(mdtAdvRunOption.Rows[0][AdvanceRunInfoFields.DataCarryOptions.ToString()].ToString(), out mintResult))
                    {
                        _startrowNoOfRecCarry = ((mintResult & 4) == 0 ? false : true);
                    }
                }

                return _startrowNoOfRecCarry;
            }
            set
            {
                if (value != _startrowNoOfRecCarry)
                {
                    AthenaQuery.QueryDataCanged = true;
                }

                _startrowNoOfRecCarry = value;
                if (mdtAdvRunOption.Rows.Count != 0)
                {
                    // The same read-modify-write applies to bit 4, so a stored 7 becomes 3 when
                    // this flag is cleared.
                    int.TryParse(mdtAdvRunOption.Rows[0][AdvanceRunInfoFields.DataCarryOptions.ToString()].ToString(), out mintResult);
                    if (_startrowNoOfRecCarry)
                    {
                        mintResult = (mintResult | 4);
                    }
                    else
                    {
                        mintResult = (mintResult & ~4);
                    }
                    mdtAdvRunOption.Rows[0][AdvanceRunInfoFields.DataCarryOptions.ToString()] = mintResult;
                }
            }
        }

        #endregion

    }
}

/*
 * Defines the data carriers exchanged with an SAP extractor. One object bundles the settings for a
 * run, another collects the result list and metadata a run produces, and an exception type wraps
 * failures with a user-facing message. None of these classes does any extraction; they only hold
 * state behind get/set properties, so the code that reads and writes them gives the values their
 * meaning. ExtractorInputDetail gets all its values at construction, while QueryResultDetail
 * starts mostly empty and is filled in afterwards. Neither class validates or copies what it
 * receives, so tables, arrays and lists stay shared with the caller.
 */
using System;
using System.Data;
using System.Collections;

using Talberen.Athena.AthenaEngine.ShuttleQuery;
using Talberen.Athena.AthenaEngine.QueryFieldList;
using Talberen.Athena.AthenaEngine.QBVisualInfo;
using Talberen.Athena.AthenaEngine.WSQueryFieldList;
using WSQD = Talberen.Athena.AthenaEngine.WSQueryFieldList;


namespace Talberen.Athena.AthenaEngine.Extractor
{
    #region Classes Related to SAP Extractor Functioning
    /// <summary>
    /// Holds the outcome of a query run. Only IsWithFM is set by the constructor, so the arrays
    /// stay null, the count stays zero and ContinueForNextChunk stays false until a consumer
    /// assigns them.
    /// </summary>
    public class QueryResultDetail
    {
        /// <summary>
        /// Starts as an empty list so callers can add entries without a null check, although the
        /// setter can still replace it with null.
        /// </summary>
        private ArrayList _alQueryResult = new ArrayList();
        private string[] _astrFieldList;
        private string[] _astrFieldsCaptionsArray;

        /// <summary>
        /// These two strings start empty rather than null, so reading them before any assignment
        /// gives an empty string, not a null reference.
        /// </summary>
        private string _strResultSeparator = string.Empty;
        private string _strHRClusterFieldIdentifier = string.Empty;

        private bool _continueforNextChunk;

        private int _intRecordCount;
        /// <summary>
        /// The true initializer is always overwritten by the only declared constructor, so the real
        /// default is whatever the caller passes.
        /// </summary>
        private bool _isWithFM = true;
        public QueryResultDetail(bool pIsWithFM)
        {
            _isWithFM = pIsWithFM;
        }

        public string[] AstrFieldList
        {
            get { return _astrFieldList; }
            set { _astrFieldList = value; }
        }

        public string[] AstrFieldsCaptionsArray
        {
            get { return _astrFieldsCaptionsArray; }
            set { _astrFieldsCaptionsArray = value; }
        }
        public ArrayList AlQueryResult
        {
            get { return _alQueryResult; }
            set { _alQueryResult = value; }
        }
        public string StrResultSeparator
        {
            get { return _strResultSeparator; }
            set { _strResultSeparator = value; }
        }
        public string StrHRClusterFieldIdentifier
        {
            get { return _strHRClusterFieldIdentifier; }
            set { _strHRClusterFieldIdentifier = value; }
        }
        public int IntRecordCount
        {
            get { return _intRecordCount; }
            set { _intRecordCount = value; }
        }

        public bool IsWithFM
        {
            get { return _isWithFM; }
            set { _isWithFM = value; }
        }

        public bool ContinueForNextChunk
        {
            get { return _continueforNextChunk; }
            set { _continueforNextChunk = value; }
        }
    }

    /// <summary>
    /// Parameter bag for one extractor run. The constructor stores each of its sixteen arguments in
    /// its matching field without checks, so a null table, interface or string passes straight
    /// through to whatever reads it later.
    /// </summary>
    public class ExtractorInputDetail
    {
        private RunInfo objRunInfo;
        private int intRowCount;
        private int intRowSkipIndex;
        private int intExecutionTimeout;
        private QueryResult enumQueryResult;
        private AppEdition enumAppEdition;
        private string strQueryID;
        private AdvanceRunInfo objAdvanceRunInfo;
        private FieldList objFieldList;
        private DataTable _mdtQueryNonOutputData;
        private string _sqlQueryText;
        private WSInterface objWSInterface;
        private bool _useEncoding;
        private string _conversationId;
        private DataTable _fieldAuthorizationTable;
        private VisualInfo objVisualInfo;

        /// <summary>
        /// Several parameters share a type: three ints, three strings and two DataTables. Swapping
        /// neighbouring arguments of the same type still compiles and silently misassigns values,
        /// so keep the positional order exactly as declared.
        /// </summary>
        public ExtractorInputDetail(RunInfo pobjRunInfo, int pintRowCount, int pintRowSkipIndex, int pintExecutionTimeOut,
                                    QueryResult penumQueryResult, AppEdition penumAppEdition, string pstrQueryID,
                                    AdvanceRunInfo pobjAdvanceRunInfo, FieldList pobjFieldList, DataTable pmdtQueryNonOutputData,
                                    string pstrSqlQueryText, WSInterface pobjWSInterface, bool pblnUseEncoding, string pConversationID,
                                    DataTable pFieldAuthorizationTable, VisualInfo pobjVisualInfo)
        {
            objRunInfo = pobjRunInfo;
            intRowCount = pintRowCount;
            intRowSkipIndex = pintRowSkipIndex;
            intExecutionTimeout = pintExecutionTimeOut;
            enumQueryResult = penumQueryResult;
            enumAppEdition = penumAppEdition;
            strQueryID = pstrQueryID;
            objAdvanceRunInfo = pobjAdvanceRunInfo;
            objFieldList = pobjFieldList;
            _mdtQueryNonOutputData = pmdtQueryNonOutputData;
            _sqlQueryText = pstrSqlQueryText;
            objWSInterface = pobjWSInterface;
            _useEncoding = pblnUseEncoding;
            _conversationId = pConversationID;
            _fieldAuthorizationTable = pFieldAuthorizationTable;
            objVisualInfo = pobjVisualInfo;
        }

        public DataTable FieldAuthorizationTable
        {
            get { return _fieldAuthorizationTable; }
            set { _fieldAuthorizationTable = value; }
        }

        public RunInfo RunInfo
        {
            get { return objRunInfo; }
            set { objRunInfo = value; }
        }

        public int RowCount
        {
            get { return intRowCount; }
            set { intRowCount = value; }
        }

        /// <summary>
        /// Like RowCount and ExecutionTimeout, this value is stored as given; no range or sign
        /// check is made here.
        /// </summary>
        public int RowSkipIndex
        {
            get { return intRowSkipIndex; }
            set { intRowSkipIndex = value; }
        }

        public int ExecutionTimeout
        {
            get { return intExecutionTimeout; }
            set { intExecutionTimeout = value; }
        }

        public QueryResult QueryResult
        {
            get { return enumQueryResult; }
            set { enumQueryResult = value; }
        }

        public AppEdition AppEdition
        {
            get { return enumAppEdition; }
            set { enumAppEdition = value; }
        }

        public string QueryID
        {
            get { return strQueryID; }
            set { strQueryID = value; }
        }

        public AdvanceRunInfo AdvanceRunInfo
        {
            get { return objAdvanceRunInfo; }
            set { objAdvanceRunInfo = value; }
        }

        public FieldList FieldList
        {
            get { return objFieldList; }
            set { objFieldList = value; }
        }

        public DataTable MdtQueryNonOutputData
        {
            get { return _mdtQueryNonOutputData; }
            set { _mdtQueryNonOutputData = value; }
        }

        public string SqlQueryText
        {
            get { return _sqlQueryText; }
            set { _sqlQueryText = value; }
        }

        /// <summary>
        /// The property name differs from its backing field, but both refer to the same WSInterface
        /// instance; setting one replaces the other.
        /// </summary>
        public WSInterface ServerRunner
        {
            get { return objWSInterface; }
            set { objWSInterface = value; }
        }

        public bool UseEncoding
        {
            get
            {
                return _useEncoding;
            }
            set
            {
                _useEncoding = value;
            }
        }

        public string ConversationId
        {
            get
            {
                return this._conversationId;
            }
            set
            {
                this._conversationId = value;
            }
        }
        /// <summary>
        /// Exposes the objVisualInfo field under a different name; the getter returns the same
        /// reference that was passed in.
        /// </summary>
        public VisualInfo QBVisualData
        {
            get { return objVisualInfo; }
            set { objVisualInfo = value; }
        }
    }

    /// <summary>
    /// Adds no members beyond constructors that forward to ApplicationException, so callers catch
    /// it by type to tell extractor failures apart from other errors.
    /// </summary>
    public class SapExtractorException : ApplicationException
    {
        public SapExtractorException(string strUserMessage) : base(strUserMessage)
        {
        }

        /// <summary>
        /// Keeps the wrapped exception as InnerException, so its type and stack trace survive after
        /// the message is replaced with the user-facing one.
        /// </summary>
        public SapExtractorException(string strUserMessage, Exception innerException) : base(strUserMessage, innerException)
        {
        }
    }
    #endregion
}

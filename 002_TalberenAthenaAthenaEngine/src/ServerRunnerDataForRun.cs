using System;
using System.Data;

namespace Talberen.Athena.AthenaEngine
{
    /// <summary>
    /// This object will be send from client to server for running the query.
    /// </summary>
    public class ServerRunnerDataForRun
    {
        string _logFilePathSrvrRunner = string.Empty;
        private int _qryExecTimeout;
        /// <summary>
        /// This value is meant to reflect both the licence limit and the client setting;
        /// NoLimitOnNoOfRec has its own separate flag.
        /// </summary>
        private int _maxNoOfRec;
        private bool _noLimitOnNoOfRec;
        private bool _isRunNow = true;
        private int _expectedClientVersion;
        private string _sapTrace = string.Empty;
        private string _userFolderPath = string.Empty;
        /// <summary>
        /// The field authorization table has no default value and stays null until it is set.
        /// </summary>
        private DataTable _fieldAuthTable;
        private string _sqlQueryText = string.Empty;

        /// <summary>
        /// Gets / sets  table which contains field level authorization setting.
        /// </summary>
        public DataTable FieldAuthorizationTable
        {
            get
            {
                return _fieldAuthTable;
            }
            set
            {
                _fieldAuthTable = value;
            }
        }

        /// <summary>
        /// Gets / sets log file path name needed by server runner.
        /// </summary>
        public string LogFilePathSrvrRunner
        {
            get
            {
                return _logFilePathSrvrRunner;
            }
            set
            {
                _logFilePathSrvrRunner = value;
            }
        }

        /// <summary>
        /// Gets / sets TimeOut Value for query execution
        /// </summary>
        public int QryExecTimeout
        {
            get
            {
                return _qryExecTimeout;
            }
            set
            {
                _qryExecTimeout = value;
            }
        }

        /// <summary>
        /// Gets / sets max no of records goverened by license setting and client setting.
        /// </summary>
        public int MaxNoOfRec
        {
            get
            {
                return _maxNoOfRec;
            }
            set
            {
                _maxNoOfRec = value;
            }
        }



        /// <summary>
        /// Gets / sets boolean value whether run now or schedule run.
        /// </summary>
        public bool IsRunNow
        {
            get
            {
                return _isRunNow;
            }
            set
            {
                _isRunNow = value;
            }
        }



        /// <summary>
        /// Gets / sets boolean value whether to run having no limit on number of records.
        /// </summary>
        public bool NoLimitOnNoOfRec
        {
            get
            {
                return _noLimitOnNoOfRec;
            }
            set
            {
                _noLimitOnNoOfRec = value;
            }
        }


        /// <summary>
        /// Gets / sets Client Version number.
        /// </summary>
        public int ExpectedClientVersion
        {
            get
            {
                return _expectedClientVersion;
            }
            set
            {
                _expectedClientVersion = value;
            }
        }

        /// <summary>
        /// Gets/sets the SapTrace information
        /// </summary>
        public string SapTrace
        {
            get
            {
                return _sapTrace;
            }
            set
            {
                _sapTrace = value;
            }
        }

        /// <summary>
        /// Gets/sets user folder path
        /// </summary>
        /// 
        public string UserFolderPath
        {
            get
            {
                return _userFolderPath;
            }
            set
            {
                _userFolderPath = value;
            }
        }

        /// <summary>
        /// Gets/sets SqlQueryText If query is Single Table Query
        /// It will used for query runnung.
        /// </summary>
        public string SqlQueryText
        {
            get
            {
                return _sqlQueryText;
            }
            set
            {
                _sqlQueryText = value;
            }
        }
        public string RTVString { set; get; }

    }
}

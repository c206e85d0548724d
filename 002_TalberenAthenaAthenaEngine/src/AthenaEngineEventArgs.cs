using System;
using System.Collections.Generic;
using System.Data;
using Talberen.Common.SapConnectorApi;

namespace Talberen.Athena.AthenaEngine
{
	/// <summary>
	/// OpenFromEngineEventArgs
	/// </summary>
	public class OpenFromEngineEventArgs : EventArgs
	{
		string _qryfilepath = string.Empty;
		bool _runQuery = true;
		/// <summary>
		/// OpenFromEngineEventArgs
		/// </summary>
		public OpenFromEngineEventArgs(string pstrQryFilePath, bool pblnRunQuery)
		{
			_qryfilepath = pstrQryFilePath;
			_runQuery = pblnRunQuery;
			RunSuccess = true;
		}
		/// <summary>
		/// RunSuccess
		/// </summary>
		public bool RunSuccess
		{
			get;
			set;
		}
		/// <summary>
		/// QueryFilePath
		/// </summary>
		public string QueryFilePath
		{
			get
			{
				return _qryfilepath;
			}
		}
		/// <summary>
		/// RunQuery
		/// </summary>
		public bool RunQuery
		{
			get
			{
				return _runQuery;
			}
		}
	}

	/// <summary>
	/// StatusMessageEventArgs
	/// </summary>
	public class StatusMessageEventArgs : EventArgs
	{
		string _message;
		RunStatus _currentRunStatus = RunStatus.None;

		/// <summary>
		/// StatusMessageEventArgs
		/// </summary>
		public StatusMessageEventArgs() { }

		/// <summary>
		/// StatusMessageEventArgs
		/// </summary>
		/// <param name="message"></param>            
		public StatusMessageEventArgs(string message)
		{
			_message = message;
		}

		/// <summary>
		/// StatusMessageEventArgs
		/// </summary>
		/// <param name="message"></param>
		/// <param name="runstatus"></param>
		public StatusMessageEventArgs(string message, RunStatus runstatus)
		{
			_message = message;
			_currentRunStatus = runstatus;
		}

		/// <summary>
		/// Message
		/// </summary>
		public string Message
		{
			get { return _message; }
			set { _message = value; }

		}

		/// <summary>
		/// CurrentRunStatus
		/// </summary>
		public RunStatus CurrentRunStatus
		{
			get { return _currentRunStatus; }
			set { _currentRunStatus = value; }
		}
	}


	/// <summary>
	/// Class DataOverwriteEventArgs defines the arguments that are passed during the DataOverwriteQuery event of the engine.
	/// </summary>
	public class DataOverwriteEventArgs : EventArgs
	{
		private string _newFilename;

		/// <summary>
		/// Represents the file name for save as option to be used by the client.
		/// </summary>
		public string NewFilename
		{
			get { return _newFilename; }
			set { _newFilename = value; }
		}

		private DataOverwriteOptions _dataOverwrite;

		/// <summary>
		/// Represents the selected option on closing of the completed query.
		/// </summary>
		public DataOverwriteOptions DataOverwrite
		{
			get { return _dataOverwrite; }
			set { _dataOverwrite = value; }
		}
	}

	/// <summary>
	/// Handler sets the chosen option to answer a row-count warning.
	/// </summary>
	public class ExcelNoOfRowsEventArgs : EventArgs
	{
		private ExcelNoOfRowsWarningOptions _noOfRowsWarningOptions;

		public ExcelNoOfRowsWarningOptions NoOfRowsWarningOptions
		{
			get { return _noOfRowsWarningOptions; }
			set { _noOfRowsWarningOptions = value; }
		}
	}

	/// <summary>
	/// ShowRunningIconEventArgs
	/// </summary>
	public class ShowRunningIconEventArgs : EventArgs
	{
		ShowRunningIconOptions _runningIconOptions;

		/// <summary>
		/// RunningIconOptions
		/// </summary>
		public ShowRunningIconOptions RunningIconOptions
		{
			get { return _runningIconOptions; }
			set { _runningIconOptions = value; }
		}

		bool _showStopButton = true;

		/// <summary>
		/// ShowStopButton
		/// </summary>
		public bool ShowStopButton
		{
			get { return _showStopButton; }
			set { _showStopButton = value; }
		}
	}

	/// <summary>
	/// Runtime check for variable prompt
	/// </summary>
	public class RuntimeVariableEventArgs : EventArgs
	{
		string _result = string.Empty;

		bool _runByScheduler = false;

		TypeOfRun _typeOfRun;

		List<AthenaQuery> _linkedQueryCollection = null;

		/// <summary>
		/// Result
		/// </summary>
		public string Result
		{
			get { return _result; }
			set { _result = value; }
		}

		/// <summary>
		/// RunByScheduler
		/// </summary>
		public bool RunByScheduler
		{
			get { return _runByScheduler; }
			set { _runByScheduler = value; }
		}

		/// <summary>
		/// LinkedQueryObject
		/// </summary>
		public List<AthenaQuery> LinkedQueryObject
		{
			get { return _linkedQueryCollection; }
			set { _linkedQueryCollection = value; }
		}

		public TypeOfRun TypeOfRun
		{
			get
			{
				return _typeOfRun;
			}
			set
			{
				_typeOfRun = value;
			}
		}
	}

	/// <summary>
	/// Handler sets DialogBoxResult to report the user's answer to the production server warning.
	/// </summary>
	public class ProductionServerTasksEventArgs : EventArgs
	{
		private ProdSvrWarningDialogOptions _prodSvrDialogOptions;

		public ProdSvrWarningDialogOptions ProdSvrDialogOptions
		{
			get { return _prodSvrDialogOptions; }
			set { _prodSvrDialogOptions = value; }
		}

		private bool _dialogBoxResult;

		public bool DialogBoxResult
		{
			get { return _dialogBoxResult; }
			set { _dialogBoxResult = value; }
		}
	}

	/// <summary>
	/// Filled by the IsLiveAddInExists subscriber. False when nobody sets it, which makes
	/// MsOfficeStructure close Excel at once.
	/// </summary>
	public class IsLiveAddInEventArgs : EventArgs
	{
		private bool _liveAddPresent = false;

		public bool LiveAddPresent
		{
			get { return _liveAddPresent; }
			set { _liveAddPresent = value; }
		}
	}

	/// <summary>
	/// LogTable has no default value and is null until set.
	/// </summary>
	public class SentinelEventArgs : EventArgs
	{
		public DataTable LogTable { get; set; }

	}

	/// <summary>
	/// Holds a SapConnector set once in the constructor; it can be replaced through the setter.
	/// </summary>
	public class FMWarningsEventArgs : EventArgs
	{

		private SapConnector _sapConnector;

		/// <summary>
		/// Contructor to intialize the sapconnector object
		/// </summary>
		public FMWarningsEventArgs(SapConnector pobjSapConnector)
		{
			_sapConnector = pobjSapConnector;
		}

		/// <summary>
		/// SapConnector
		/// </summary>
		public SapConnector SapConnector
		{
			get { return _sapConnector; }
			set { _sapConnector = value; }
		}
	}

	/// <summary>
	/// EshuttleEventArgs
	/// </summary>
	public class EshuttleEventArgs : EventArgs
	{
		private EshuttleEventType _eventType;
		private string _sapSystemName = String.Empty;
		private string _client = String.Empty;
		private bool _continueRun;
		private DataTable _authorizationFields;
		private DataTable _logTable;
		private DataTable _unattendedLogTable;

		/// <summary>
		/// Default Constructor
		/// </summary>
		public EshuttleEventArgs()
		{ }

		/// <summary>
		/// Paramaterized constructor
		/// </summary>
		public EshuttleEventArgs(EshuttleEventType pEshuttleEventType)
		{
			_eventType = pEshuttleEventType;
		}

		/// <summary>
		/// Type of eshuttle event 
		/// </summary>
		public EshuttleEventType EventType
		{
			get { return _eventType; }
			set { _eventType = value; }
		}

		/// <summary>
		/// Confirm authorization att
		/// </summary>
		public bool ContinueRun
		{
			get { return _continueRun; }
			set { _continueRun = value; }
		}

		/// <summary>
		/// Sap System Name
		/// </summary>
		public string SapSystemName
		{
			get { return _sapSystemName; }
			set { _sapSystemName = value; }
		}

		/// <summary>
		/// Client 
		/// </summary>
		public string Client
		{
			get { return _client; }
			set { _client = value; }
		}

		/// <summary>
		/// Authorization field
		/// </summary>
		public DataTable AuthorizationFields
		{
			get { return _authorizationFields; }
			set { _authorizationFields = value; }
		}

		/// <summary>
		/// LogTable
		/// </summary>
		public DataTable LogTable
		{
			get { return _logTable; }
			set { _logTable = value; }
		}

		/// <summary>
		/// UnattendedLogTable
		/// </summary>
		public DataTable UnattendedLogTable
		{
			get { return _unattendedLogTable; }
			set { _unattendedLogTable = value; }
		}
        /// <summary>
		/// LinkQryPath
		/// </summary>
		public string LinkQryPath { get; set; }
        
    }
}

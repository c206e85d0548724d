using System;
using log4net;

namespace Talberen.Athena.AthenaEngine
{
	/// <summary>
	/// Launch GUITheme
	/// </summary>
	public class GUILauncherArgs : EventArgs
	{
		private bool _show;

		/// <summary>
		/// GUILauncherArgs
		/// </summary>
		public GUILauncherArgs(bool blnLaunch)
		{
			_show = blnLaunch;
		}

		/// <summary>
		/// Show
		/// </summary>
		public bool Show
		{
			get { return _show; }
			set { _show = value; }
		}
	}

	/// <summary>
	/// AthenEngineWarningsEventArgs
	/// </summary>
	public class AthenEngineWarningsEventArgs : EventArgs
	{
		string _strWarningMessage = string.Empty;
		WarningType _enuWarningType;

		/// <summary>
		/// AthenEngineWarningsEventArgs
		/// </summary>
		/// <param name="pstrWarningMessage"></param>
		/// <param name="penuWarningType"></param>
		public AthenEngineWarningsEventArgs(string pstrWarningMessage, WarningType penuWarningType)
		{
			_strWarningMessage = pstrWarningMessage;
			_enuWarningType = penuWarningType;
		}

		/// <summary>
		/// WarningMessage
		/// </summary>
		public string WarningMessage
		{
			get { return _strWarningMessage; }
			set { _strWarningMessage = value; }
		}

		/// <summary>
		/// EnuWarningType
		/// </summary>
		public WarningType EnuWarningType
		{
			get { return _enuWarningType; }
			set { _enuWarningType = value; }
		}
	}

	/// <summary>
	/// RunTaskStatusEventArgs
	/// </summary>
	public class RunTaskStatusEventArgs : EventArgs
	{

		RunTaskStatus _runTaskResult;
		string _runmessage = string.Empty;

		/// <summary>
		/// RunTaskStatusEventArgs
		/// </summary>
		public RunTaskStatusEventArgs() { }

		/// <summary>
		/// RunTaskStatusEventArgs
		/// </summary>
		public RunTaskStatusEventArgs(RunTaskStatus pRunTaskStatus, string pRunMessage)
		{
			_runTaskResult = pRunTaskStatus;
			_runmessage = pRunMessage;
		}


		/// <summary>
		/// RunTaskResult
		/// </summary>
		public RunTaskStatus RunTaskResult
		{
			get { return _runTaskResult; }
			set { _runTaskResult = value; }
		}

		/// <summary>
		/// RunMessage
		/// </summary>
		public string RunMessage
		{
			get { return _runmessage; }
			set { _runmessage = value; }
		}
	}

	/// <summary>
	/// StringParameter
	/// </summary>
	public class StringParameter : EventArgs
	{
		private string _param1;
		private string _param2;
		private AthenaQuery _query;

		/// <summary>
		/// StringParameter
		/// </summary>
		public StringParameter() { }

		/// <summary>
		/// StringParameter
		/// </summary>
		/// <param name="pParam1"></param>
		/// <param name="pParam2"></param>
		/// <param name="pQuery"></param>
		public StringParameter(string pParam1, string pParam2, AthenaQuery pQuery)
		{
			_param1 = pParam1;
			_param2 = pParam2;
			_query = pQuery;
		}

		/// <summary>
		/// Param1
		/// </summary>
		public string Param1
		{
			get { return _param1; }
			set { _param1 = value; }
		}

		/// <summary>
		/// Param2
		/// </summary>
		public string Param2
		{
			get { return _param2; }
			set { _param2 = value; }
		}

		/// <summary>
		/// Query
		/// </summary>
		public AthenaQuery Query
		{
			get { return _query; }
			set { _query = value; }
		}
	}
}

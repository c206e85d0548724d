/*
 * Stores the logging settings at construction and, when Execute runs, passes them unchanged to the
 * inherited EnableLogging together with the installation directory.
 */
namespace ZenteVex.Admin.Operation
{
	public class OperationAddLoggingImpl : OperationLoggingCommon, IOperation
	{
		private bool verbose;
		private string type;
		private string configUrl;
		private string level;
		private string strInstallationDirecotry = string.Empty;
		private bool includeStackTrace;
		private bool all;
		private bool clear;
		private bool async;
		private string[] classes;
		public OperationAddLoggingImpl(bool theVerbose, 
			string theType, 
			bool theIncludeStackTrace, 
			string theConfigUrl, 
			bool theAll, 
			bool theClear, 
			string theLevel, 
			bool theAsync,
			string[] theClasses,
			string pstrInstallationDirectory)
		{
			verbose = theVerbose;
			type = theType;
			includeStackTrace = theIncludeStackTrace;
			configUrl = theConfigUrl;
			all = theAll;
			clear = theClear;
			level = theLevel;
			async = theAsync;
			classes = theClasses;
			strInstallationDirecotry = pstrInstallationDirectory;
		}

		public void Execute()
		{
			// This argument order differs from the constructor's: the directory comes first and
			// verbose follows includeStackTrace, so reordering same-typed flags here would swap
			// them silently.
			EnableLogging(strInstallationDirecotry, type, includeStackTrace, verbose, configUrl, all, clear, level, async, classes);
		}
	}
}

using System;
using System.Collections;
using System.Data;
using System.Resources;
using System.Text.RegularExpressions;
using System.Reflection;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

using System.Data.Odbc;

using ZenteVex.SVCore;
using ZenteVex.PluginHelper;

namespace ZenteVex.Plugin
{
	/// <summary>
	/// OdbcQueryPlugin is a Workflow plugin that can execute a SQL query, such as
	/// SELECT, UPDATE, DELETE, INSERT, etc... before or after a workflow step.<br />
	/// <b>Argument Description:<br /></b>
	/// <b>MachineId - </b> (ex. machineid=20b9f12e-f296-46b1-8581-af9b5c69ff27)<br />
	/// Machine Identifier for the ODBC connection.<br />
	/// <b>Query - </b> (ex. query=UPDATE jobInfo set status='Completed'
	/// where jobid=##MyFormDataID## and actid=##MyFormDataID##)<br />
	/// The Update query to be run against the database.<br />
	/// Note that query can be specified using substitution patterns.
	/// </summary>
	public class OdbcQueryPlugin : PluginCommon, IWFPluginAction
	{
		private static SVLogger logger				= SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger		= SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger		= SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static ResourceManager rm = new ResourceManager("ZenteVex.Plugin.DalsaLin",System.Reflection.Assembly.GetExecutingAssembly());

		/// <summary>Contructor for OdbcQueryPlugin</summary>
		public OdbcQueryPlugin () {}

		/// <summary>This method is executed by the ZenteVex framework when
		/// the OdbcQueryPlugin is invoked within SharePoint.  The
		/// <code>connectionstring</code> and query must be specified and it
		/// is executed against the machine specified by <code>machineid</code> on
		/// the arguments element of the StageMachineAssociation.
		/// </summary>
		/// <returns>Boolean indicating if this method has caught any exceptions.</returns>
		public bool OnWorkFlowEvent()
		{
			trace_logger.Entering();
			if(logger.IsDebugEnabled)
			{
				logger.Debug("AppDomain.BaseDirectory: '{0}'",AppDomain.CurrentDomain.BaseDirectory);
				logger.Debug("Site Url: "      + relativeURL);
				logger.Debug("Host: "          + hostName);
				logger.Debug("Web Guid: "      + webId);
				logger.Debug("List Name: "     + listName);
				logger.Debug("List Guid: "     + listId);
				logger.Debug("Item Id: "       + itemId);
			}
			// Parse the arguments - <machineid> and <query>
			string theArguments       = arguments;
			Hashtable parameterMap    = base.ParseArguments(theArguments, false);

			// Find the connectionstring associated with the given ODBC machine (argument).
			string theConnectionString = ProcessArgumentSubstitutions((string)parameterMap["connectionstring"], FormXml, false);

			// Find the query (argument)
			bool escapeSQL             = true;
			string escapeSQLAsString    = (string)parameterMap["escapesql"];
			if(escapeSQLAsString!=null)
				escapeSQL          = base.IsAffirmative(escapeSQLAsString);
			string theQuery            = ProcessArgumentSubstitutions((string)parameterMap["query"], FormXml, false, escapeSQL);

			// Make sure things are specificed
			if(theConnectionString==null || theQuery==null || theConnectionString.Length==0 || theQuery.Length==0)
			{
				String errorMessage = String.Format(rm.GetString("Plugin.OdbcQueryPlugin.MissingParameters"),arguments);
				throw new Exception(errorMessage);
			}
			else
			{
				if(logger.IsDebugEnabled)
				{
					// Masks password values before logging. "DSN=x;Pwd=secret;UID=u" is logged as
					// "DSN=x;Pwd=*****;UID=u".
					logger.Debug("Connection String: {0}",Regex.Replace(theConnectionString, @"(?i)(pwd|password)\s*=[^;]*", "$1=*****"));
					logger.Debug("Query: {0}",theQuery);
				}
			}

			// Create the command and connection objects.
			OdbcConnection theOdbcConnection = new OdbcConnection(theConnectionString);
			OdbcCommand theOdbcCommand = new OdbcCommand();
			theOdbcCommand.Connection = theOdbcConnection;

			try
			{
				theOdbcConnection.Open();
				// The query runs in one transaction and is committed only after ExecuteNonQuery
				// returns.
				theOdbcCommand.Transaction = theOdbcConnection.BeginTransaction();

				// Set the sql text for the command object
				theOdbcCommand.CommandText = theQuery;
				theOdbcCommand.ExecuteNonQuery();
				theOdbcCommand.Transaction.Commit();
			}
			catch(Exception ex)
			{
				logger.Error("Exception thrown: {0}",ex.ToString());
				// Transaction is still null if Open or BeginTransaction failed, and then there is
				// nothing to roll back.
				if(theOdbcCommand.Transaction!=null)
				{
					theOdbcCommand.Transaction.Rollback();
				}
				// A failure surfaces as an exception to the caller, never as a false return.
				throw;
			}
			finally
			{
				theOdbcConnection.Close();
			}
			trace_logger.Exiting();
			return true;
		}
	}
}

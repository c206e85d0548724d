using System;
using System.Collections;
using System.Data;
using System.Data.OleDb;
using System.Resources;
using System.Reflection;
using System.Text.RegularExpressions;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;


using ZenteVex.SVCore;
using ZenteVex.PluginHelper;

namespace ZenteVex.Plugin
{
	/// <summary>
	/// OleDbQueryPlugin can execute a SQL query, such as
	/// SELECT, UPDATE, DELETE, INSERT, etc... before or after a workflow step.
	/// <b>Argument Description:</b>
	/// <b>ConnectionString - </b> (ex. connectionstring=Provider=MSDAORA.1;Data Source=oraclesrv;Initial Catalog=myDB;
	/// User ID=oracle; Password=oracle)
	/// The OleDB installed on the machine.<br />
	/// <b>Query - </b> (ex. query=UPDATE jobInfo set status='Completed'
	/// where jobid=##MyFormDataID## and actid=##MyFormDataID##)<br />
	/// The Update query to be run against the database.<br />
	/// Note that query can be specified using substitution patterns.
	/// </summary>
	public class OleDbQueryPlugin : PluginCommon, IWFPluginAction
	{
		private static SVLogger logger				= SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger		= SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger		= SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static ResourceManager rm			= new ResourceManager("ZenteVex.Plugin.DalsaLin",System.Reflection.Assembly.GetExecutingAssembly());

		/// <summary>Contructor for OleDbQueryPlugin</summary>
		public OleDbQueryPlugin () {}

		/// <summary>This method is executed by the ZenteVex framework when
		/// the OleDbQueryPlugin is invoked within SharePoint.  The
		/// <code>connectionstring</code> and query must be specified and it
		/// is executed against the connection specified by
		/// ConnectionString on the arguments element of the StageMachineAssociation.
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
			string argumentsAsString=arguments;
			Hashtable keysNotToBeEscaped = new Hashtable();
			keysNotToBeEscaped["query"] = "query";
			Hashtable parameterMap = base.ParseArguments(argumentsAsString, true, keysNotToBeEscaped);

			// Find the connectionstring associated with the given ODBC machine (argument).
			string theConnectionString = ProcessArgumentSubstitutions((string)parameterMap["connectionstring"], FormXml, false);

			// Find the query (argument)
			bool escapeSQL=true;
			string escapeSQLAsString=(string)parameterMap["escapesql"];
			if(escapeSQLAsString!=null)
				escapeSQL=base.IsAffirmative(escapeSQLAsString);
			string theQuery              = ProcessArgumentSubstitutions((string)parameterMap["query"], FormXml, false, escapeSQL);
			string theParameters         = (string)parameterMap["parameters"];
			string theParameterTypes     = (string)parameterMap["parametertypes"];
			string theArgValues          = (string)parameterMap["values"];
			bool isStoredProcedure       = PluginUtil.IsAffirmative((string)parameterMap["isstoredprocedure"]);

			// Make sure things are specificed
			string errorMessage;
			if(theConnectionString==null || theQuery==null || theConnectionString.Length==0 || theQuery.Length==0)
			{
				errorMessage = rm.GetString("Plugin.OleDbQueryPlugin.MissingParameters");
				throw new Exception(errorMessage);
			}
			if(theParameters!=null || theParameterTypes!=null || theArgValues!=null)
			{
				if(theParameters==null || theParameterTypes==null || theArgValues==null)
				{
					errorMessage = rm.GetString("Plugin.OleDbQueryPlugin.MissingParameters2");
					throw new Exception(errorMessage);
				}
			}
			if(logger.IsDebugEnabled)
			{
				logger.Debug("Connection String: {0}", Regex.Replace(theConnectionString, @"(?i)(pwd|password)\s*=[^;]*", "$1=*****"));
				logger.Debug("Query: {0}"            , theQuery);
				logger.Debug("Parameters: {0}"       , theParameters);
				logger.Debug("Parameter Types: {0}"  , theParameterTypes);
				logger.Debug("Values: {0}"           , theArgValues);
			}

			//added the split for semicolon for store procedure
			string[] iSqlStatmentArray= SplitStatements(theQuery);

			// declare the execution variables
			OleDbConnection theConnection = new OleDbConnection(theConnectionString);
			OleDbCommand theCommand = new OleDbCommand();
			theCommand.Connection = theConnection;
			try
			{
				theConnection.Open();
				theCommand.Transaction = theConnection.BeginTransaction();
				
				int i,j;
				if(theParameters != null)
				{
					/* Create an array of parameter names  theParamName[i] */
					string[] theParamName = theParameters.Split(',');
					/* Create an array of parameter types  theParamType[i] */
					string[] theParamType = theParameterTypes.Split(',');
					/* Create an array of parameter values theParamValue[i]*/
					string[] theParamValue = theArgValues.Split(',');
					/* If theParamName[], theParamType[] and theParamValue[] have different lengths that's an error... */
					if((theParamName.Length != theParamType.Length) || (theParamType.Length != theParamValue.Length)) 
					{
						string IncompleteParams  = rm.GetString ("Plugin.OleDbQueryPlugin.MissingParameters3");
						throw new Exception(IncompleteParams );
					}
			
					/* Replacement of argument's xpath if any... */
					for(i=0;i<theParamValue.Length;i++)
					{
						theParamValue[i] = ProcessArgumentSubstitutions(theParamValue[i], FormXml);
					}
					if(isStoredProcedure)
					{
						theCommand.CommandType = System.Data.CommandType.StoredProcedure;
					}
					for(j=0; j<iSqlStatmentArray.Length; j++)
					{
						
						/* Add the parameters */
						theCommand.Parameters.Clear();
						for(i=0; i<theParamName.Length; i++) 
						{
							theCommand.Parameters.Add(theParamName[i], PluginUtil.ConvertObject(theParamValue[i], theParamType[i]));
						}
						/*
						* Since you are putting the "@" in the sql and the command type is not text
						* for store procedures you can not use the query text wrappers...
						*/
						string theSqlStatement=iSqlStatmentArray[j].Trim();
						if(theSqlStatement.Length>0)
						{
							theCommand.CommandText = theSqlStatement;
							theCommand.ExecuteNonQuery();
						}
					}
					
				}
				else
				{
					for(j=0; j<iSqlStatmentArray.Length; j++)
					{
						//remove any white space
						string iSqlStatement = iSqlStatmentArray[j];
						iSqlStatement = iSqlStatement.Trim();
						if(iSqlStatement.Length>0)
						{
							// Set the sql text for the command object
							theCommand.CommandText = iSqlStatement;
							theCommand.ExecuteNonQuery();
						}
					}
				}

				theCommand.Transaction.Commit();
			}
			catch(Exception ex)
			{
				logger.Error("Exception thrown: {0}",ex.ToString());
				if(theCommand.Transaction!=null)
				{
					theCommand.Transaction.Rollback();
				}
				throw;
			}
			finally
			{
				theConnection.Close();
			}
			trace_logger.Exiting();
			return true;
		}

		private static string[] SplitStatements(string query)
		{
			ArrayList statements = new ArrayList();
			bool inQuote = false;
			int start = 0;
			for(int k=0; k<query.Length; k++)
			{
				if(query[k]=='\'')
					inQuote = !inQuote;
				else if(query[k]==';' && !inQuote)
				{
					statements.Add(query.Substring(start, k-start));
					start = k+1;
				}
			}
			statements.Add(query.Substring(start));
			return (string[])statements.ToArray(typeof(string));
		}
	}
}

using System;
using System.IO;
using System.Data;
using System.Data.SqlClient;
using System.Resources;
using System.Reflection;

using Microsoft.SharePoint;
using ZenteVex.PluginHelper;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;
using WFParms = ZenteVex.PluginHelper.WFParms ;

namespace ZenteVex.Plugin
{
	public class SetColumnWithProcessInheritance: PluginCommon, ZenteVex.PluginHelper.IWFPluginAction
	{
		static SVLogger logger       = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		static ResourceManager rm    = new ResourceManager("ZenteVex.Plugin.DalsaLin", Assembly.GetExecutingAssembly());

		#region IWFPluginAction interface
		public bool OnWorkFlowEvent()
		{
			trace_logger.Entering();

			if(logger.IsDebugEnabled)
			{
				logger.Debug("AppDomain.BaseDirectory: '{0}'", AppDomain.CurrentDomain.BaseDirectory);

				logger.Debug( "Site Url: " + relativeURL);
				logger.Debug( "Host: " + hostName);
				logger.Debug( "Web Guid: " + webId );
				logger.Debug( "List Name: " + listName);
				logger.Debug( "List Guid: " + listId);
				logger.Debug( "Item Id: " + itemId);
			}

			// With no processname option, the arguments and the current item, list and process
			// pass through unchanged; they are replaced only when a process matches.
			string newArguments = this.arguments;

			SetColumn action = new SetColumn();

			WFParms opts = new WFParms();
			opts.parse(arguments,true);

			// See if a process name was specified
			string processname = opts.getParm( "processname" );
			bool isProcessUsed = false;
			int newItemId = itemId;
			string newListName = listName;
			string newListId = listId;
			long newProcessId = processId;
			if( processname != null && processname.Length > 0 )
			{
				isProcessUsed = true;

				// Get list	of other parameters. Since we're
				// using an alternative target, all the other options
				// will be applied to the alternative specifié
				StringWriter writer = new StringWriter();
				bool bFlag = false;
				// The forwarded string is rebuilt as key=value pairs joined by commas, with values
				// written unescaped, so a value that contains a comma or "=" may not parse back
				// the same.
				foreach( string opt in opts.getKeys() )
				{
					if( opt != "processname" )
					{
						if( bFlag == true )
						{
							writer.Write(",");
						}
						writer.Write(opt);
						writer.Write("=");
						writer.Write(opts.getParm(opt));
						bFlag = true;
					}
				}
				writer.Close();
				newArguments = writer.ToString();

				// Go up the process chain
				SVConfigurationContext ctx = new SVConfigurationContext(hostName + relativeURL);
				IGlobalConfiguration configuration = ZenteVex.SVCore.GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(ctx);
				using(ISVCoreImpersonator impersonator = SVCoreUtility.GetDatabaseImpersonator(configuration))
				{
					// Connect to database
					string concatDSN = configuration.GetValue("SqlConnection");

					using(SqlConnection sqlConn = new SqlConnection(concatDSN))
					{
						sqlConn.Open();

						// Select all the processes with the same listItemReferenceId.
						// Filter out the ones that are not marked a Started.
						string concatDocId = listId + ";" + itemId.ToString();
						string strSQL = "select * from processview where referenceid = @referenceid and processstatuscode = 2";
						SqlCommand sqlComm = new SqlCommand(strSQL, sqlConn);
						sqlComm.Parameters.AddWithValue("@referenceid", concatDocId);
						SqlDataAdapter sqlAdapter = new SqlDataAdapter(sqlComm);
						DataSet ds = new DataSet();
						sqlAdapter.Fill(ds);

						DataTable tbl = ds.Tables[0];
						DataRowCollection rows = tbl.Rows;

						// This walks up the chain from the first started process through
						// ParentProcessId until the name matches. The loop ends when a lookup
						// returns no rows, and then the error below is thrown.
						while( rows.Count > 0 )
						{
							DataRow row = rows[0];
							string name = (string)row["ProcessDefinitionName"];

							// Compare the last name. If it doesn't match, grab the parent process id and continue
							if( name == processname )
							{
								concatDocId = (string)row["ReferenceId"];
								int intIndex = concatDocId.IndexOf(";");
								if( intIndex == -1 )
								{
									throw new Exception("Reference id '" + concatDocId + "' is not in the expected format.");
								}
								// The target comes from the matched process's own reference id, so
								// the inner action writes to that ancestor's item.
								newItemId = Convert.ToInt32(concatDocId.Substring(intIndex+1));
								newListId = concatDocId.Substring(0, intIndex);
								newListName = (string)row["DocOrForm"];
								newProcessId = (long)row["ProcessId"];
								isProcessUsed = false;
								break;
							}

							strSQL = "select * from processview where id = @id";
							sqlComm = new SqlCommand(strSQL, sqlConn);
							sqlComm.Parameters.AddWithValue("@id", (long)row["ParentProcessId"]);
							sqlAdapter = new SqlDataAdapter(sqlComm);
							ds = new DataSet();
							sqlAdapter.Fill(ds);

							tbl = ds.Tables[0];
							rows = tbl.Rows;
						}
					}
				}

				if( isProcessUsed == true )
				{
					// The process name could not be matched with a launched process.
					string strErr = string.Format( rm.GetString("Plugin.SetColumnWithProcessInheritance.NoRunningProcess"), processname );
					throw new Exception(strErr);
				}
			}


			action.arguments = newArguments;
			action.assignmentId = this.assignmentId;
			action.hostName = this.hostName;
			action.itemId = newItemId;
			action.listId = newListId;
			action.listName = newListName;
			action.processId = newProcessId;
			// The inner action keeps this web and URL, so the ancestor's list is looked up by name
			// in the current web.
			action.relativeURL = relativeURL;
			action.webId = webId;
			action.OnWorkFlowEvent();
			trace_logger.Exiting();
			return true;
		}
		#endregion

	}
}

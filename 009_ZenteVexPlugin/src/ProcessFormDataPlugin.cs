using System;
using System.Collections;
using System.IO;
using System.Xml;
using System.Data;
using System.Data.OleDb;
using System.Resources;
using System.Reflection;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;


using ZenteVex.SVCore;
using ZenteVex.PluginHelper;

namespace ZenteVex.Plugin
{
	/// <summary>
	/// ProcessFormDataPlugin can execute a SQL query, such as
	/// SELECT, UPDATE, DELETE, INSERT, etc... before or after a workflow step.
	/// <b>Argument Description:</b>
	/// <b>ConnectionString - </b> (ex. connectionstring=Provider=MSDAORA.1;Data Source=oraclesrv;Initial Catalog=myDB;User ID=oracle; Password=oracle)<br />
	/// The OleDB installed on the machine.<br />
	/// <b>Query - </b> (ex. query=UPDATE jobInfo set status='Completed' where jobid=@svprocessid and value=@svformvalue)<br />
	/// The ProcessFormData query to be run against the database.<br />
	/// Note that query can be specified using substitution patterns.
	/// </summary>
	public class ProcessFormDataPlugin : PluginCommon, IWFPluginAction
	{
		private static SVLogger logger				= SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger		= SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger		= SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static ResourceManager rm			= new ResourceManager("ZenteVex.Plugin.DalsaLin",System.Reflection.Assembly.GetExecutingAssembly());

		/// <summary>Contructor for ProcessFormDataPlugin</summary>
		public ProcessFormDataPlugin () {}

		/// <summary>This method is executed by the ZenteVex framework when
		/// the Plugin is invoked within SharePoint.  The
		/// <code>xpath</code>,<code>isxml</code> and <code>file</code> arguments are optional.
		/// <code>type</code> can be "string","double","long" or "datetime".  The 
		/// value retrieved from the xpath or the complete form xml are persisted to
		/// some place based on the values of the arguments.  Evaluated arguments  
		/// have their single quotes doubled in the query text.
		/// </summary>
		/// <returns>Boolean indicating if this method has caught any exceptions.</returns>
		public bool OnWorkFlowEvent()
		{
			Hashtable parameterMap = ParseArguments(ProcessArgumentSubstitutions(arguments));		      
			parameterMap["query"] = ParseArguments(ProcessArgumentSubstitutions(arguments, null, false, true))["query"];
			string returnValue=""; 
			string xml="";
			SVCoreUtility.RunWithElevatedPrivileges(
				delegate()
				{
					using( SiteWebPair sitewebpair = SVCoreUtility.GetSiteWebPair(hostName + relativeURL) )
					{
					SPSite    site    = sitewebpair.Site;
					SPWeb     web     = sitewebpair.Web;
					SPList    list    = web.Lists[listName];
					SPListItem item   = list.GetItemById(base.itemId);	
					xml               = ((SPItem)item)["FormXml"].ToString();
					returnValue       = xml;
					}
				}
			);
			if(parameterMap["xpath"]!=null)
			{
				// Load the Xml document and create a namespace manager
				XmlDocument outputXmlDoc         = new XmlDocument();
				outputXmlDoc.LoadXml(returnValue);
				XmlNamespaceManager namespaceMgr = LoadXmlNamespace(outputXmlDoc);

				// Select all the nodes matching the xpath
				string path                      = (string)parameterMap["xpath"];
				XmlNodeList nl                   = outputXmlDoc.SelectNodes(path, namespaceMgr);

				// Loop through all the selected nodes and append them to the string buffer
				returnValue                      = "";
				bool addCarriageReturn           = false;
				foreach(XmlNode node in nl)
				{
					if(addCarriageReturn)
						returnValue             += "\r\n";
					returnValue                 += node.InnerText;
					addCarriageReturn            = true;
				}
			}

			string type = "string";
			if(parameterMap["type"]!=null)
			{
				// Set the type (if it exists)
				type = (string)parameterMap["type"];
				if(type==null || (type.ToLower()!="double" && type.ToLower()!="long" && type.ToLower()!="datetime" && type.ToLower()!="string"))
					type="string";
			}
			if(parameterMap["file"]!=null)
			{
				// If the output file was specified, then write out the file.
				string outFile    = (string)parameterMap["file"];
				try
				{
					using(StreamWriter writer   = new StreamWriter(outFile))
					{
						writer.Write(returnValue);
					}
				}
				catch(Exception ex)
				{
					logger.Warn("An exception was thrown: {0}",ex.ToString());
					throw ex;
				}
			}

			// If a connection string and a query were given, then we must save the data
			// into the database...the text was stored in 'returnValue'
			if(parameterMap["connectionstring"]!=null && parameterMap["query"]!=null)
			{
				/*
					Oracle - Database Connect String
				*/
				string connectionString	= (string)parameterMap["connectionstring"];
				if(connectionString.Trim()=="")
					throw new Exception("Connection string is empty.");

				/*
					Insert/Update/Delete Query
				*/
				string query	= (string)parameterMap["query"];

				// The ordering of the parameters must line up with the ordering of
				// the question marks...as per instructions in the OleDb API.
				ArrayList parameters = new ArrayList();
				if(query.IndexOf("@svprocessid")!=-1)
				{
					parameters.Add(new object[] { "@svprocessid", OleDbType.BigInt, processId });
				}
				if(query.IndexOf("@svformvalue")!=-1)
				{
					object convertedData;
					OleDbType dbType;
					switch( type.ToLower() )
					{
						case "string":
							dbType = OleDbType.VarWChar;
							convertedData = returnValue;
							break;
						case "double":
							dbType = OleDbType.Double;
							try
							{
								convertedData = Convert.ToDouble(returnValue);
							}
							catch(Exception ex)
							{
								logger.Error("Exception thrown: {0}",ex.ToString());
								string message = string.Format(rm.GetString("Plugin.ProcessFormDataPlugin.DoubleConversionFailed"),returnValue);
								throw new Exception(message);
							}
							break;
						case "long":
							dbType = OleDbType.BigInt;
							try
							{
								convertedData = Convert.ToInt64(returnValue);
							}
							catch(Exception ex)
							{
								logger.Error("Exception thrown: {0}",ex.ToString());
								string message = string.Format(rm.GetString("Plugin.ProcessFormDataPlugin.LongConversionFailed"),returnValue);
								throw new Exception(message);
							}
							break;
						case "datetime":
							dbType = OleDbType.Date;
							try
							{
								convertedData = Convert.ToDateTime(returnValue);
							}
							catch(Exception ex)
							{
								logger.Error("Exception thrown: {0}",ex.ToString());
								string message = string.Format(rm.GetString("Plugin.ProcessFormDataPlugin.DateTimeConversionFailed"),returnValue);
								throw new Exception(message);
							}
							break;
						default:
							string message2 = string.Format(rm.GetString("Plugin.ProcessFormDataPlugin.UnknownType"),type);
							throw new Exception(message2);
					}
					parameters.Add(new object[] { "@svformvalue", dbType , convertedData});
				}
				parameters.Sort(new ParameterComparer(query));

				// Replace the arguments in the query with question marks
				// since that's how the API wants things.
				query	= query.Replace("@svprocessid","?");
				query   = query.Replace("@svformvalue","?");

				// Create the connection object.
				OleDbConnection connection = new OleDbConnection(connectionString);
				try
				{
					connection.Open();
					// Create the command object.
					OleDbCommand command = connection.CreateCommand();
					command.CommandText = query;
					foreach(object[] item in parameters)
					{
						command.Parameters.Add((string)item[0],(OleDbType)item[1]).Value = item[2];
					}

					command.ExecuteNonQuery();
				}
				catch(Exception ex)
				{
					logger.Error("Exception thrown: {0}",ex.ToString());
					throw ex;
				}
				finally
				{
					// Close the connection.
					connection.Close();
				}
			}
			return true;
		}

	}

	internal class ParameterComparer : IComparer
	{
		private string query;
		internal ParameterComparer(string theQuery)
		{
			this.query=theQuery;
		}
		public int Compare(object x, object y)
		{
			object[] xx = (object[])x;
			object[] yy = (object[])y;
			
			int xIndex  = query.IndexOf((string)xx[0]);
			int yIndex  = query.IndexOf((string)yy[0]);
			return xIndex - yIndex;
		}
	}
}

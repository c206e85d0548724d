/*
 * Reads the "FormXml" field of a SharePoint list item under elevated privileges and inserts values
 * picked from that XML by XPath into an OLE DB table. It can also add one row per repeating
 * line-item node to a second table. The plugin's argument string supplies the connection string,
 * the table names and the "Column=xpath" pairs. Each target table's schema is read first, so every
 * column's .NET type drives how its parameter is typed and converted. All inserts share one
 * connection, one transaction and one reused OleDbCommand, and any failure rolls back the whole
 * export. prepareInsertCommand turns a pair list into positional "?" SQL and refills a shared
 * parameter list on each call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;

using System.Web;

using System.Xml;

using ZenteVex.PluginHelper;

using ZenteVex.SVCore;

using System.Reflection;

using System.Resources;


using System.Data;
using System.Data.OleDb;

///////////////////////////////////////////////////////////////////////////////////////////////
namespace ZenteVex.Plugin
{
	public class ExportFormDataToOleDB : PluginCommon, ZenteVex.PluginHelper.IWFPluginAction
	{
		/////////////////////////////////////////////////////////////////////////////
		// local logger object variable
		// The "logger" below is also defined in PluginCommon.
		// However, HAL.OnWorkFlowEvent(String) does not have any access to the "logger"
		// defined in PluginCommon.
		// Therefore, we have logger of its own.
		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		/// <summary>
		/// The "Trace." and "Timer." prefixes give these loggers their own categories, so they can
		/// be configured apart from the main logger.
		/// </summary>
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

		/// <summary>
		/// Supplies the localized format strings for the error messages below, looked up by key.
		/// </summary>
		private static ResourceManager rm = new ResourceManager("ZenteVex.Plugin.DalsaLin", Assembly.GetExecutingAssembly());

		public ExportFormDataToOleDB()
		{
		}

		/// <summary>
		/// Depends on the inherited hostName, relativeURL, listName, itemId and arguments being set
		/// before the call. It returns true whenever no exception escapes, and every failure
		/// propagates to the caller as an exception.
		/// </summary>
		public bool OnWorkFlowEvent()
		{
			trace_logger.Entering();

			if (logger.IsDebugEnabled)
			{
				logger.Debug("AppDomain.BaseDirectory: '{0}'", AppDomain.CurrentDomain.BaseDirectory);
				logger.Debug("Site Url: " + relativeURL);
				logger.Debug("Host: " + hostName);
				logger.Debug("Web Guid: " + webId);
				logger.Debug("List Name: " + listName);
				logger.Debug("List Guid: " + listId);
				logger.Debug("Item Id: " + itemId);
			}

			// These are declared outside the delegate so that the anonymous method can assign
			// them.
			SPList spList = null;
			SPListItem spItem = null;
			SPFieldCollection spFields = null;

			String formXmlStr = "";

			// The whole export, database work included, runs inside this elevated delegate, so
			// anything thrown here leaves OnWorkFlowEvent.
			SVCoreUtility.RunWithElevatedPrivileges(delegate()
			{
				using (SiteWebPair sitePair = SVCoreUtility.GetSiteWebPair(hostName + relativeURL))
				{
					SPSite spSite = sitePair.Site;

					SPWeb spWeb = sitePair.Web;

					// Open the List and list item
					spList = spWeb.Lists[listName];
					spItem = spList.GetItemById(itemId);
					spFields = spList.Fields;

					// The form XML stored on the item is the only source of the exported values.
					formXmlStr = spItem["FormXml"].ToString();

					// Arguments:
					//<Args>
					//    connectionstring="Provider=Microsoft.JET.OLEDB.4.0;Data Source=C:\Program Files\Microsoft Office\OFFICE11\Samples\Northwind.mdb"
					//    table="Categories"
					//    column="Field1=accessFs:field1,Field2=accessFs:field2,Field3=accessFs:field3,Field4=accessFs:field4"
					//    lineitemtable="Products"
					//    lineitem="/form/part2/AccessTable2/item"
					//    lineitemcolumn="ProductName=productName,Field2=field2,Field5=field5"
					//    lineitemimportkey="CategoryID=/form/part1/CategoryID"
					//</Arguments>

					// Parse Arguments
					ZenteVex.PluginHelper.WFParms wfPlugParser = new ZenteVex.PluginHelper.WFParms();
					// Line breaks are removed so that an argument block written over several lines
					// parses as one line.
					String adjArgs = arguments.Replace("\r", "");
					adjArgs = adjArgs.Replace("\n", "");
					wfPlugParser.parse(adjArgs, true);
					wfPlugParser.getKeys();
					String connectionString = wfPlugParser.getParm("connectionstring");
					if (connectionString == null || connectionString.Length == 0)
					{
						connectionString = wfPlugParser.getParm("connectionstring");
					}

					String tableName = wfPlugParser.getParm("table");

					// The main table name is wrapped in brackets so that names with spaces work in
					// SQL, e.g. "Categories" becomes "[Categories]". The line-item table name is
					// used exactly as given.
					if (!tableName.StartsWith("["))
					{
						tableName = "[" + tableName;
					}

					if (!tableName.EndsWith("]"))
					{
						tableName = tableName + "]";
					}

					// Expected form: "Col1=xpath1,Col2=xpath2"; see prepareInsertCommand for how
					// it is split.
					String table_columnList = wfPlugParser.getParm("column");
					String lineItemTable = wfPlugParser.getParm("lineitemtable");
					String lineItem = wfPlugParser.getParm("lineitem");
					String lineItemColumn = wfPlugParser.getParm("lineitemcolumn");
					String lineItemKey = wfPlugParser.getParm("lineitemimportkey");

					if (logger.IsDebugEnabled)
					{
						logger.Debug("Connection String: {0}", maskConnectionString(connectionString));
						logger.Debug("Table: {0}", tableName);
						logger.Debug("Columns: {0}", table_columnList);
						logger.Debug("Line Item Table: {0}", lineItemTable);
						logger.Debug("Line Item: {0}", lineItem);
						logger.Debug("Line Item Columns: {0}", lineItemColumn);
						logger.Debug("Line Item Import Key: {0}", lineItemKey);
					}

					bool bLineItem = false;
					String errStr;
					// The connection string, table and column list are required. If any is
					// missing, the raw argument text is put into the thrown message.
					if (connectionString == null || tableName == null || table_columnList == null || connectionString.Length == 0 ||
						tableName.Length == 0 || table_columnList.Length == 0)
					{
						errStr = String.Format(rm.GetString("Plugin.ExportFormDataToOleDB.MissingParameters"), arguments);
						throw new Exception(errStr);
					}

					Hashtable lineItemHashTable = null;
					String debug_lineItemCommand = null;

					// The connection is still closed here; FillSchema in getTableSchema opens and
					// closes a closed connection by itself.
					OleDbConnection conn = new OleDbConnection(connectionString);

					// Both schemas are read before anything is inserted, so an unknown column name
					// fails before any transaction starts.
					Hashtable tableHashTable = getTableSchema(tableName, conn);
					if (lineItemTable != null && lineItemTable.Length > 0)
					{
						logger.Info("BRANCH: Line Item Table is non-null.");

						// lineitem and lineitemcolumn are required only when a line-item table is
						// named.
						if (lineItem == null || lineItemColumn == null || lineItem.Length == 0 || lineItemColumn.Length == 0)
						{
							errStr = String.Format(rm.GetString("Plugin.ExportFormDataToOleDB.MissingExportParameters"), arguments);
							throw new Exception(errStr);
						}

						lineItemHashTable = getTableSchema(lineItemTable, conn);
						bLineItem = true;
					}

					XmlDocument xmldoc = new XmlDocument();
					// A null resolver stops the document from fetching any external resource while
					// it loads.
					xmldoc.XmlResolver = null;
					xmldoc.LoadXml(formXmlStr);

					// The same prefix mappings are passed to every XPath query below, so form
					// prefixes such as "accessFs:" resolve.
					XmlNamespaceManager nsmgr = LoadXmlNamespace(xmldoc);

					ArrayList parms = new ArrayList();

					// Fills parms in the same order as the "?" placeholders; OLE DB binds them by
					// position.
					String command = prepareInsertCommand(table_columnList, tableName, tableHashTable, xmldoc, nsmgr, parms);

					OleDbCommand odbcCommand = new OleDbCommand(command, conn);

					odbcCommand.Parameters.Clear();

					foreach (OleDbParameter param in parms)
					{
						odbcCommand.Parameters.Add(param);
					}

					try
					{
						conn.Open();
						// OLE DB requires the command's Transaction to be the connection's pending
						// transaction before it executes.
						odbcCommand.Transaction = conn.BeginTransaction();

						// Execute the command
						odbcCommand.ExecuteNonQuery();

						if (bLineItem)
						{
							// The import key is resolved once against the whole document, and the
							// same value goes into every line-item row. For example,
							// "CategoryID=/form/part1/CategoryID" yields ["CategoryID", "7"].
							String[] importKeyValue = getImportKeyValue(lineItemKey, xmldoc, nsmgr);

							// Brackets are stripped from the path before it is selected.
							XmlNodeList lineNodes = xmldoc.SelectNodes(stripEscape(lineItem), nsmgr);
							// Finding no line items throws inside the try block, so the header row
							// already inserted is rolled back.
							if (lineNodes.Count <= 0)
							{
								String warnStr = String.Format(rm.GetString("Plugin.ExportFormDataToOleDB.MissingLineItem"), lineItem);
								throw new Exception(warnStr);
							}

							// For each node, parms is rebuilt and the same command object is given
							// new text and parameters inside the same transaction.
							foreach (XmlNode curNode in lineNodes)
							{
								// columnList, tableName, hashTable, theNode, nsmgr, parms, importKey

								debug_lineItemCommand = prepareInsertCommand(lineItemColumn, lineItemTable, lineItemHashTable,
									curNode,
									nsmgr,
									parms,
									importKeyValue);

								odbcCommand.CommandText = debug_lineItemCommand;

								odbcCommand.Parameters.Clear();

								foreach (OleDbParameter param in parms)
								{
									odbcCommand.Parameters.Add(param);
								}

								// Execute the line item command
								odbcCommand.ExecuteNonQuery();
							}
						}

						// Commits only after the header row and every line-item row have
						// succeeded.
						odbcCommand.Transaction.Commit();
						conn.Close();
					}
					catch (Exception ex)
					{
						// Transaction is still null if Open or BeginTransaction failed, and then
						// there is nothing to roll back.
						if (odbcCommand.Transaction != null)
						{
							odbcCommand.Transaction.Rollback();
						}
						conn.Close();

						throw ex;
					}
				}// using
			}); // delegate

			trace_logger.Exiting();
			return true;
		}

		/// <summary>
		/// Hides password values for logging. Any key containing "password", or equal to "pwd",
		/// gets "*****", and a string the builder cannot parse is replaced entirely. The keys are
		/// copied into a new ArrayList because assigning builder[key] while enumerating the live
		/// Keys collection would change it mid-loop.
		/// </summary>
		private static String maskConnectionString(String connStr)
		{
			if (String.IsNullOrEmpty(connStr))
			{
				return connStr;
			}

			try
			{
				OleDbConnectionStringBuilder builder = new OleDbConnectionStringBuilder(connStr);
				foreach (String key in new ArrayList(builder.Keys))
				{
					if (key.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0 || key.Equals("pwd", StringComparison.OrdinalIgnoreCase))
					{
						builder[key] = "*****";
					}
				}
				return builder.ConnectionString;
			}
			catch (ArgumentException)
			{
				return "*****";
			}
		}

		private String[] getImportKeyValue(String lineItemKey, XmlNode theNode, XmlNamespaceManager theNameSpace)
		{
			// Returning null tells prepareInsertCommand to add no extra column.
			if (lineItemKey == null || lineItemKey.Length <= 0)
			{
				return null;
			}

			String delimStr = "=";
			char[] splitter = delimStr.ToCharArray();

			String[] kvp = lineItemKey.Split(splitter);
			// Exactly one '=' is allowed, so an XPath that itself contains '=' is rejected here.
			if (kvp.Length != 2)
			{
				String msg = String.Format(rm.GetString("Plugin.ExportFormDataToOleDB.InvalidLineItemImportKey"), lineItemKey);
				throw new Exception(msg);
			}

			kvp[0] = kvp[0].Trim();

			kvp[1] = kvp[1].Trim();

			// Need to escape the '[' and ']'
			String lineItemXPath = stripEscape(kvp[1]);

			// Search using the aboslute XPath
			XmlNode tmpLineItemNode2 = theNode.SelectSingleNode(lineItemXPath, theNameSpace);

			if (tmpLineItemNode2 == null)
			{
				String msg = String.Format(rm.GetString("Plugin.ExportFormDataToOleDB.InvalidXPath"), lineItemXPath);
				throw new Exception(msg);
			}

			kvp[1] = tmpLineItemNode2.InnerText;

			return kvp;
		}

		/// <summary>
		/// Maps a schema type name to a parsed value; parsing uses the current culture, so dates
		/// and decimals depend on the server's regional settings. Empty text for a non-string type
		/// yields DBNull.
		/// </summary>
		private object convertValue(String valueStr, String toDataType)
		{
			object retVal = null;
			// Empty text becomes DBNull for every type but String, which keeps "". For example,
			// ("", "Int32") gives DBNull, and ("42", "Int32") gives 42.
			if (toDataType != "String" && String.IsNullOrEmpty(valueStr))
				return DBNull.Value;
			switch (toDataType)
			{
				case "Int32":
					retVal = Int32.Parse(valueStr);
					break;
				case "Int64":
					retVal = Int64.Parse(valueStr);
					break;
				case "Int16":
					retVal = Int16.Parse(valueStr);
					break;
				case "Double":
					retVal = Double.Parse(valueStr);
					break;
				case "DateTime":
					retVal = DateTime.Parse(valueStr);
					break;
				case "Single":
					retVal = float.Parse(valueStr);
					break;
				case "String":
					retVal = valueStr;
					break;
				case "Decimal":
					retVal = Decimal.Parse(valueStr);
					break;
				case "Boolean":
					retVal = Boolean.Parse(valueStr);
					break;
				// A type name not listed here, such as "Byte" or "Guid", leaves the parameter
				// value null.
				default:
					break;
			}

			return retVal;
		}

		/// <summary>
		/// Header-row form: no import-key column is appended.
		/// </summary>
		private String prepareInsertCommand(String columnList, String tableName,
			Hashtable hashTable, XmlNode theNode, XmlNamespaceManager theNameSpace, ArrayList parms)
		{
			return prepareInsertCommand(columnList, tableName, hashTable, theNode, theNameSpace, parms, null);
		}


		/// <summary>
		/// Builds, for example, "insert into [Categories](Field1,Field2) values (?,?)" and adds one
		/// typed parameter per column, in the same order, to parms.
		/// </summary>
		private String prepareInsertCommand(String columnList, String tableName,
			Hashtable hashTable, XmlNode theNode, XmlNamespaceManager theNameSpace, ArrayList parms, String[] importKey)
		{
			// Clear the parameter list each time we call this function
			parms.Clear();

			String delimStr = ",";
			char[] splitter = delimStr.ToCharArray();

			// Pairs are split on every comma, so neither a column name nor an XPath can contain
			// one.
			String[] colPairs = columnList.Split(splitter);

			String tmpCommand = "insert into " + tableName;

			String columns = "(";
			String parameters = "(";

			for (int i = 0; i < colPairs.Length; i++)
			{
				String curPair = colPairs[i];

				String delimStr1 = "=";
				char[] splitter1 = delimStr1.ToCharArray();

				String[] columnPair = curPair.Split(splitter1);
				if (columnPair.Length != 2)
				{
					throw new Exception("ExportFormDataToOleDB - Invalid column param  >> " + columnList);
				}

				columnPair[0] = columnPair[0].Trim();

				columnPair[1] = columnPair[1].Trim();

				// The key is looked up in the schema Hashtable with its default comparer, which is
				// case-sensitive.
				if (!hashTable.ContainsKey(columnPair[0]))
				{
					String errStr = String.Format(rm.GetString("Plugin.ExportFormDataToOleDB.ColumnDoesNotExist"), columnPair[0], tableName);
					throw new Exception(errStr);
				}

				// Need to escape the '[' and ']'
				String nodeXPath = stripEscape(columnPair[1]);

				// Search using the absolute XPath
				// Except for the 'document element level, we need to use relative XPath
				XmlNode tmpNode;
				// The document is searched with the full path. A line-item node is searched with
				// only the path's last step, relative to that node: "/form/part2/item/field2"
				// becomes "field2".
				if (theNode is XmlDocument)
				{
					tmpNode = theNode.SelectSingleNode(nodeXPath, theNameSpace);
				}
				else
				{
					nodeXPath = getRelativeXpath(nodeXPath);
					tmpNode = theNode.SelectSingleNode(nodeXPath, theNameSpace);
				}

				if (tmpNode == null)
				{
					String errStr = String.Format(rm.GetString("Plugin.ExportFormDataToOleDB.InvalidXPath"), nodeXPath);
					throw new Exception(errStr);
				}

				// The schema column's DataType sets both the parameter type and, through its Name
				// (e.g. "Int32"), the conversion applied to the node text.
				DataColumn dateColumn = (DataColumn)hashTable[columnPair[0]];

				OleDbParameter curParam = new OleDbParameter("@" + columnPair[0], dateColumn.DataType);
				curParam.Value = convertValue(tmpNode.InnerText, dateColumn.DataType.Name);

				parms.Add(curParam);

				// Commas go only between entries, so n pairs give n names and n "?" placeholders.
				if (i > 0)
				{
					columns = columns + "," + columnPair[0];
					parameters = parameters + ",?";
				}
				else
				{
					columns += columnPair[0];
					parameters += "?";
				}
			}


			// The import-key column is always appended last, after the mapped columns, with its
			// parameter in the matching position.
			if (importKey != null)
			{
				columns = columns + "," + importKey[0];
				parameters = parameters + ",?";

				DataColumn dateColumn = (DataColumn)hashTable[importKey[0]];

				OleDbParameter curParam = new OleDbParameter("@" + importKey[0], dateColumn.DataType);
				curParam.Value = convertValue(importKey[1], dateColumn.DataType.Name);

				parms.Add(curParam);
			}

			columns += ")";
			parameters += ")";

			tmpCommand = "insert into " + tableName + columns + " values " + parameters;

			return tmpCommand;
		}

		/// <summary>
		/// Runs "select * from &lt;table&gt;" through FillSchema with SchemaType.Source and maps
		/// each column name to its DataColumn. The DataTable is named with the exact string passed
		/// in, so a bracketed name such as "[Categories]" still matches the lookup below.
		/// </summary>
		private Hashtable getTableSchema(String tableName,
			OleDbConnection conn)
		{
			trace_logger.Entering();

			if (logger.IsDebugEnabled)
			{
				logger.Debug("Table Name: {0}", tableName);
			}

			String sqlCommand = "select * from " + tableName;
			OleDbDataAdapter adapter = new OleDbDataAdapter(sqlCommand, conn);
			DataSet dataSet = new DataSet();

			adapter.FillSchema(dataSet, SchemaType.Source, tableName);

			DataTable tableSchema = dataSet.Tables[tableName];

			Hashtable retTable = new Hashtable();

			foreach (DataColumn dc in tableSchema.Columns)
			{
				if (logger.IsDebugEnabled)
				{
					logger.Debug("Key: {0}", dc.ColumnName);
					logger.Debug("Value: {0}", dc);
				}

				retTable.Add(dc.ColumnName, dc);
			}

			trace_logger.Exiting();

			return retTable;
		}

		// Gets the last part of the passed term. 
		// E.g., if inField = "accessfs:Field1", this function will return "Field1"
		private String getFieldName(String inName)
		{
			String retStr = "";

			// A name ending in ':' yields an empty string.
			int lastIndex = inName.LastIndexOf(":");
			if (lastIndex == -1)
			{
				return inName;
			}

			retStr = inName.Substring(lastIndex + 1);

			return retStr;
		}

		/// <summary>
		/// Removes every square bracket, e.g. "a[1]/b" becomes "a1/b".
		/// </summary>
		private String stripEscape(String inStr)
		{
			String retStr = inStr.Replace("[", "");
			retStr = retStr.Replace("]", "");

			return retStr;
		}

		/// <summary>
		/// Returns the text after the last '/', e.g. "/form/part2/item/field2" gives "field2". A
		/// path ending in '/' gives "", and a path with no '/' is returned unchanged.
		/// </summary>
		private String getRelativeXpath(String inName)
		{
			String retStr = "";

			int lastIndex = inName.LastIndexOf("/");
			if (lastIndex == -1)
			{
				return inName;
			}

			retStr = inName.Substring(lastIndex + 1);

			return retStr;
		}

	} // end class ExportFormDataToOleDB


} //end namespace

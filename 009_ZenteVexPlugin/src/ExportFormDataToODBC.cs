/*
 * Exports a workflow item's form data into database tables over ODBC. OnWorkFlowEvent reads the
 * item's FormXml, parses the connection, table and column arguments, reads each target table's
 * schema with getTableSchema, and builds a parameterized INSERT with prepareInsertCommand. That
 * method pulls its values from the form by XPath and converts them to each column's type with
 * convertValue. When a line-item table is named, one more INSERT runs for each matching repeating
 * node, each with an extra key column taken from the form by getImportKeyValue. All inserts share
 * one transaction, which commits only after every row succeeds.
 */
using Microsoft.SharePoint;
using ZenteVex.PluginHelper;
using ZenteVex.SVCore;
using System;
using System.Collections;
using System.Data;
using System.Data.Odbc;
using System.Reflection;
using System.Resources;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;

namespace ZenteVex.Plugin
{
    public class ExportFormDataToODBC : PluginCommon, IWFPluginAction
    {
        public ExportFormDataToODBC()
        {
        }

        /// <summary>
        /// All reads and database work run inside the elevated block; argument and schema errors
        /// throw before the try block, so they never reach the rollback path.
        /// </summary>
        public bool OnWorkFlowEvent()
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("AppDomain.BaseDirectory: '{0}'", AppDomain.CurrentDomain.BaseDirectory);
                logger.Debug("Site Url: " + this.relativeURL);
                logger.Debug("Host: " + this.hostName);
                logger.Debug("Web Guid: " + this.webId);
                logger.Debug("List Name: " + this.listName);
                logger.Debug("List Guid: " + this.listId);
                logger.Debug("Item Id: " + this.itemId);
            }

            SPList oSPList = null;
            SPListItem oListItem = null;
            SPFieldCollection oFieldCollection = null;
            String strFormXml = "";

            SVCoreUtility.RunWithElevatedPrivileges(delegate()
            {
                using (SiteWebPair sw = SVCoreUtility.GetSiteWebPair(this.hostName + this.relativeURL))
                {
                    SPSite site = sw.Site;
                    SPWeb Web = sw.Web;

                    oSPList = Web.Lists[this.listName];
                    oListItem = oSPList.GetItemById(this.itemId);
                    oFieldCollection = oSPList.Fields;

                    strFormXml = oListItem["FormXml"].ToString();

                    //----------------------------------------------------
                    // Process arguments
                    WFParms parms = new WFParms();
                    // Carriage returns and line feeds are removed from the whole argument string
                    // before parsing, so an argument written over several lines reads as one line.
                    String strArguments = arguments.Replace("\r", "");
                    strArguments = strArguments.Replace("\n", "");
                    parms.parse(strArguments, true);
                    parms.getKeys();


                    // connection takes precedence; connectionstring is read only when connection
                    // is missing or empty.
                    string connStr = parms.getParm("connection");
                    if ((connStr == null) || (connStr.Length == 0))
                        connStr = parms.getParm("connectionstring");

                    string table = parms.getParm("table");
                    string column = parms.getParm("column");

                    string lineItemTable = parms.getParm("lineitemtable");
                    string lineItem = parms.getParm("lineitem");
                    string lineItemColumn = parms.getParm("lineitemcolumn");
                    string lineItemImportKey = parms.getParm("lineitemimportkey");

                    bool isLineItemExportSpecified = false;
                    // check parms
                    if ((connStr == null) || (table == null) || (column == null) ||
                        (connStr.Length == 0) || (table.Length == 0) || (column.Length == 0))
                    {
                        // connection, table and column must all be non-empty, otherwise this
                        // throws with the raw argument string in the message.
                        string msg = string.Format(rm.GetString("Plugin.ExportFormDataToODBC.MissingParameters"), arguments);
                        throw new Exception(msg);
                    }



                    Hashtable lineItemSchemaData = null;
                    string cmdText = null;


                    OdbcConnection conn = new OdbcConnection(connStr);

                    // The schema is read before any insert so each mapped column can be checked
                    // and each parameter typed; FillSchema opens and closes the still-closed
                    // connection by itself.
                    Hashtable columns = getTableSchema(table, conn);
                    if ((lineItemTable != null) && (lineItemTable.Length > 0))
                    {
                        // A line-item table also needs lineitem, the XPath of the repeating nodes,
                        // and lineitemcolumn, the column mapping applied to each of them.
                        if ((lineItem == null) || (lineItemColumn == null) ||
                            (lineItem.Length == 0) || (lineItemColumn.Length == 0))
                        {
                            string msg = string.Format(rm.GetString("Plugin.ExportFormDataToODBC.MissingExportParameters"), arguments);
                            throw new Exception(msg);
                        }

                        lineItemSchemaData = getTableSchema(lineItemTable, conn);
                        isLineItemExportSpecified = true;
                    }

                    XmlDocument formXML = new XmlDocument();
                    formXML.LoadXml(strFormXml);

                    XmlNamespaceManager nameSpace = LoadXmlNamespace(formXML);

                    // prepareInsertCommand clears and refills parms2 on each call, so its contents
                    // always belong to the most recent command text.
                    ArrayList parms2 = new ArrayList();
                    cmdText = prepareInsertCommand(column, table, columns, formXML, nameSpace, parms2);

                    OdbcCommand sqlCommand = new OdbcCommand(cmdText, conn);
                    sqlCommand.Parameters.Clear();
                    // OdbcCommand binds parameters by position to the ? markers, so the order they
                    // are added here must match the column order in the command text.
                    foreach (OdbcParameter parmItem in parms2)
                    {
                        sqlCommand.Parameters.Add(parmItem);
                    }

                    try
                    {
                        conn.Open();

                        // The transaction is attached to the command, and the line-item inserts
                        // reuse this same command object, so every row joins this transaction.
                        sqlCommand.Transaction = conn.BeginTransaction();

                        sqlCommand.ExecuteNonQuery();

                        if (isLineItemExportSpecified)
                        {
                            // The import key is read once from the whole form and appended to
                            // every line-item row.
                            string[] importKeyValue = getImportKeyValue(lineItemImportKey, formXML, nameSpace);

                            // Brackets are stripped from the lineitem XPath, and an empty match
                            // throws inside the try, so the header row already inserted is rolled
                            // back.
                            XmlNodeList nodeList = formXML.SelectNodes(this.stripEscape(lineItem), nameSpace);

                            if (nodeList.Count <= 0)
                            {
                                string msg = string.Format(rm.GetString("Plugin.ExportFormDataToODBC.MissingLineItem"), lineItem);
                                throw new Exception(msg);
                            }

                            foreach (XmlNode node in nodeList)
                            {
                                // Each node gets its own command text and freshly built
                                // parameters, with column XPaths reduced to their last step and
                                // evaluated relative to the node.
                                cmdText = prepareInsertCommand(lineItemColumn, lineItemTable, lineItemSchemaData,
                                                               node, nameSpace, parms2, importKeyValue);
                                sqlCommand.CommandText = cmdText;

                                sqlCommand.Parameters.Clear();
                                foreach (OdbcParameter parmItem in parms2)
                                {
                                    sqlCommand.Parameters.Add(parmItem);
                                }

                                sqlCommand.ExecuteNonQuery();
                            }
                        }

                        sqlCommand.Transaction.Commit();
                        conn.Close();
                    }
                    catch (Exception ex)
                    {
                        // Transaction is still null when Open or BeginTransaction failed, so
                        // rollback is attempted only once a transaction exists.
                        if (sqlCommand.Transaction != null)
                            sqlCommand.Transaction.Rollback();
                        conn.Close();
                        throw ex;
                    }
                }
            });

            trace_logger.Exiting();
            return true;
        }


        /// <summary>
        /// Splits lineitemimportkey, written as Column = xpath, into the column name and the text
        /// of the node the XPath selects; "OrderId = /my:f/my:id" with id 42 returns ["OrderId",
        /// "42"]. Any count of '=' other than one, or an XPath matching nothing, throws.
        /// </summary>
        private string[] getImportKeyValue(string lineItemKey, XmlNode theNode, XmlNamespaceManager theNameSpace)
        {
            char[] equalSign = { '=' };
            string[] keys = lineItemKey.Split(equalSign);

            if (keys.Length != 2)
            {
                string msg = string.Format(rm.GetString("Plugin.ExportFormDataToODBC.InvalidLineItemImportKey"), lineItemKey);
                throw new Exception(msg);
            }

            keys[0] = keys[0].Trim();
            keys[1] = keys[1].Trim();

            string xPath = this.stripEscape(keys[1]);
            XmlNode valueNode = theNode.SelectSingleNode(xPath, theNameSpace);

            if (valueNode == null)
            {
                string msg = string.Format(rm.GetString("Plugin.ExportFormDataToODBC.InvalidXPath"), xPath);
                throw new Exception(msg);
            }

            keys[1] = valueNode.InnerText;

            return keys;
        }

        /// <summary>
        /// Maps the column's .NET type name to a parsed value. Parsing uses the current culture and
        /// throws on bad text. Empty text for a non-string type yields DBNull. A type name not
        /// listed here, for example "Byte", yields null.
        /// </summary>
        private object convertValue(string valueStr, string toDataType)
        {
            object value = null;
            // String columns keep empty text as it is; for every other type this check runs first,
            // so empty text never reaches Parse.
            if (toDataType != "String" && String.IsNullOrEmpty(valueStr))
                return DBNull.Value;
            switch (toDataType)
            {
                case "Int32":
                    value = Int32.Parse(valueStr);
                    break;

                case "Int64":
                    value = Int64.Parse(valueStr);
                    break;

                case "Int16":
                    value = Int16.Parse(valueStr);
                    break;

                case "Double":
                    value = Double.Parse(valueStr);
                    break;

                case "DateTime":
                    value = DateTime.Parse(valueStr);
                    break;

                case "Single":
                    value = float.Parse(valueStr);
                    break;

                case "String":
                    value = valueStr;
                    break;

                case "Decimal":
                    value = Decimal.Parse(valueStr);
                    break;

                case "Boolean":
                    value = bool.Parse(valueStr);
                    break;

            }

            return value;
        }

        private string prepareInsertCommand(string columnList, string tableName, Hashtable hashTable,
                                      XmlNode theNode, XmlNamespaceManager theNameSpace,
                                      ArrayList parms)
        {
            return this.prepareInsertCommand(columnList, tableName, hashTable, theNode, theNameSpace,
                                              parms, null);
        }

        /// <summary>
        /// Builds one positional INSERT from a comma-separated list of Column = xpath pairs and
        /// refills parms in the same order. For "Name=/my:f/my:name, Qty=/my:f/my:qty" on table
        /// Orders it returns "insert into Orders(Name,Qty) values (?,?)"; with importKey
        /// ["OrderId","42"] this becomes "(Name,Qty,OrderId) values (?,?,?)". Neither a column name
        /// nor an XPath can contain a comma.
        /// </summary>
        private string prepareInsertCommand(string columnList, string tableName, Hashtable hashTable,
                                      XmlNode theNode, XmlNamespaceManager theNameSpace,
                                      ArrayList parms, string[] importKey)
        {
            parms.Clear();
            char[] comma = { ',' };
            char[] equalSign = { '=' };

            string[] columns = columnList.Split(comma);

            string sqlCmd = "insert into " + tableName;
            string strInsertColumns = "(";
            string strInsertValues = "(";


            for (int i = 0; i < columns.Length; i++)
            {
                string columnItem = columns[i];

                string[] keys = columnItem.Split(equalSign);

                // Each entry must split into exactly two parts, so an XPath containing '=' also
                // fails here.
                if (keys.Length != 2)
                {
                    string msg = string.Format(rm.GetString("Plugin.ExportFormDataToODBC.InvalidColumnParameter"), columnList);
                    throw new Exception(msg);
                }

                keys[0] = keys[0].Trim();
                keys[1] = keys[1].Trim();

                string tableColumnName = keys[0];

                // Hashtable lookup is case-sensitive, so the column name must match the schema's
                // spelling exactly.
                if(!hashTable.Contains(tableColumnName))
                {
                    string msg = string.Format(rm.GetString("Plugin.ExportFormDataToODBC.ColumnDoesNotExist"), tableColumnName, tableName);
                    throw new Exception(msg);
                }

                string xPath = this.stripEscape(keys[1]);             

                // Against the whole document the full XPath is used; against a line-item node only
                // its last step is kept, e.g. /my:f/my:items/my:item/my:qty becomes my:qty,
                // selected relative to that node.
                if(!(theNode is XmlDocument))
                {
                    xPath = this.getRelativeXpath(xPath);
                }

                XmlNode valueNode = theNode.SelectSingleNode(xPath, theNameSpace);

                if (valueNode == null)
                {
                    string msg = string.Format(rm.GetString("Plugin.ExportFormDataToODBC.InvalidXPath"), xPath);
                    throw new Exception(msg);
                }

                DataColumn odata = (DataColumn)hashTable[tableColumnName];
                // The parameter's type comes from the schema column; its name plays no part in
                // binding it to its ? marker.
                OdbcParameter parmItem = new OdbcParameter("@" + tableColumnName, odata.DataType);
                parmItem.Value = this.convertValue(valueNode.InnerText, odata.DataType.Name);
                parms.Add(parmItem);

                // The first column is written without a leading comma, and each later one adds
                // ",name" and ",?".
                if (i > 0)
                {
                    strInsertColumns = strInsertColumns + "," + tableColumnName;
                    strInsertValues += ",?";
                }
                else
                {
                    strInsertColumns += tableColumnName;
                    strInsertValues += "?";
                }
            }

            if (importKey != null)
            {
                // The key column is appended after all mapped columns, in the text and in parms
                // alike, so positions still line up.
                strInsertColumns = strInsertColumns + "," + importKey[0];
                strInsertValues += ",?";

                DataColumn odata = (DataColumn)hashTable[importKey[0]];
                OdbcParameter parmItem = new OdbcParameter("@" + importKey[0], odata.DataType);
                parmItem.Value = this.convertValue(importKey[1], odata.DataType.Name);
                parms.Add(parmItem);
            }


            strInsertColumns += ")";
            strInsertValues += ")";

            sqlCmd = "insert into " + tableName + strInsertColumns + " values " + strInsertValues;
            return sqlCmd;

        }

        /// <summary>
        /// Maps each column name to its DataColumn by running FillSchema on a select-all query,
        /// which reads only the schema; the name is checked first because it is concatenated into
        /// the SQL.
        /// </summary>
        private Hashtable getTableSchema(string tableName, OdbcConnection conn)
        {
            checkTableName(tableName);

            OdbcDataAdapter da = new OdbcDataAdapter("select * from " + tableName, conn);

            DataSet ds = new DataSet();
            da.FillSchema(ds, SchemaType.Source, tableName);

            DataTable schemaData = ds.Tables[tableName];

            Hashtable columns = new Hashtable();

            foreach (DataColumn column in schemaData.Columns)
            {
                columns.Add(column.ColumnName, column);
            }

            return columns;
        }

        /// <summary>
        /// A null name passes unchecked; any other name must match tableNamePattern or an Exception
        /// naming it is thrown.
        /// </summary>
        private void checkTableName(string tableName)
        {
            if (tableName != null && !tableNamePattern.IsMatch(tableName))
            {
                throw new Exception(string.Format("Invalid table name: '{0}'", tableName));
            }
        }

        /// <summary>
        /// Returns the text after the last ':', e.g. my:amount gives amount, or the whole input
        /// when there is no colon.
        /// </summary>
        private string getFieldName(String inName)
        {
            String strFieldName = "";

            int index = inName.LastIndexOf(":");
            if (index == -1)
            {
                return inName;
            }
            else
            {
                strFieldName = inName.Substring(index + 1);
            }

            return strFieldName;
        }

        /// <summary>
        /// Removes every '[' and ']', so [my:field] becomes my:field, and any bracketed predicate
        /// in an XPath loses its brackets.
        /// </summary>
        private string stripEscape(string inStr)
        {
            string value = inStr.Replace("[", "");
            value = value.Replace("]", "");

            return value;
        }

        /// <summary>
        /// Returns the text after the last '/', or the whole input when there is no slash.
        /// </summary>
        private string getRelativeXpath(string inName)
        {
            String strFieldName = "";

            int index = inName.LastIndexOf("/");
            if (index == -1)
            {
                return inName;
            }
            else
            {
                strFieldName = inName.Substring(index + 1);
            }

            return strFieldName;
        }


        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        
        /// <summary>
        /// Error messages are looked up by key in this resource set and filled in with
        /// string.Format.
        /// </summary>
        private static ResourceManager rm = new System.Resources.ResourceManager("ZenteVex.Plugin.DalsaLin", System.Reflection.Assembly.GetExecutingAssembly());

        /// <summary>
        /// Accepts one or more dot-separated name parts with optional surrounding whitespace. Each
        /// part is [bracketed], "double-quoted", `backticked`, or a run of word characters and $#@.
        /// No part may contain a semicolon or single quote, and a delimited part may not contain
        /// its own delimiter. dbo.[Order Lines] matches; Orders;x does not.
        /// </summary>
        private static readonly Regex tableNamePattern = new Regex(
            @"^\s*(\[[^\[\];']+\]|""[^"";']+""|`[^`;']+`|[\w$#@]+)(\.(\[[^\[\];']+\]|""[^"";']+""|`[^`;']+`|[\w$#@]+))*\s*$");

    }
}

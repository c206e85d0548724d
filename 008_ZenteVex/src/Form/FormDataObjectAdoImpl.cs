/*
 * Fills a data connection node with rows from an ADO query. Retrieve first derives one element
 * name per nesting level from the "as [name]" or "as "name"" aliases in the command text. It then
 * opens an ADODB connection and recordset and replaces the template row under
 * dfs:myFields/dfs:dataFields with one element per top-level row, built by ProcessRecordSetRow.
 * Chapter fields become nested child elements, and all other fields become attributes.
 * ProcessLookup hands lookups to LookupHelper under elevated privileges.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using ZenteVex.Core;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;
using Microsoft.SharePoint;

using ADODB;

namespace ZenteVex.Form
{
    /// <summary>
    /// Instance state is four strings; the ADO objects exist only inside Retrieve.
    /// </summary>
    [Serializable]
    public class FormDataObjectAdoImpl : IFormDataObject
    {
        private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

        private static System.Resources.ResourceManager rm = new System.Resources.ResourceManager("ZenteVex.ZenteVex", System.Reflection.Assembly.GetExecutingAssembly());

        private String name;
        private String connectionString;
        private String commandText;
        private String adapterName;

        public FormDataObjectAdoImpl(String theName, String theConnectionString, String theCommandText, String theAdapterName)
        {
            trace_logger.Entering();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Name: {0}", theName);
                // Passwords are masked before the connection string is logged.
                logger.Debug("Connection String: {0}", SVLogUtility.SearchAndHidePasswords(theConnectionString, ";Persist Security Info", "Password=", "Password=XXXXXX"));
                logger.Debug("Command Text: {0}", theCommandText);
                logger.Debug("Adapter Name: {0}", theAdapterName);
            }

            this.name = theName;
            this.connectionString = theConnectionString;
            this.commandText = theCommandText;
            this.adapterName = theAdapterName;

            trace_logger.Exiting();
        }

        public string Name
        {
            get
            {
                return this.name;
            }
        }

        /// <summary>
        /// Recursively process a recordset row into an XML node.
        /// </summary>
        private XmlNode ProcessRecordSetRow(Recordset rs, IList theNameList, int theIndex, XmlDocument theXmlDocument)
        {
            // theNameList holds one element name per nesting level: index 0 names top-level rows,
            // index 1 the rows of their chapter fields, and so on. A recordset nested deeper than
            // the list has entries makes this indexer throw.
            string lstrName = (string)theNameList[theIndex];

            // Elements are created in the dataFields namespace with prefix "d".
            XmlNode lobjNode =
                theXmlDocument.CreateElement(
                    "d",
                    lstrName,
                    "http://schemas.microsoft.com/office/infopath/2003/ado/dataFields");


            for (int i = 0; i < rs.Fields.Count; i++)
            {
                // A chapter field holds a child recordset. Its rows are walked from the current
                // position to EOF, and each becomes a child element one level deeper.
                if (rs.Fields[i].Type == DataTypeEnum.adChapter) // if type is recordset, recursively process and add to current node
                {
                    Recordset rs1 =
                        (Recordset)rs.Fields[i].Value;

                    while (!rs1.EOF)
                    {
                        XmlNode lobjChildNode =
                            ProcessRecordSetRow(rs1, theNameList, theIndex + 1, theXmlDocument);

                        lobjNode.AppendChild(lobjChildNode);
                        rs1.MoveNext();
                    }
                }
                else // add as attribute
                {
                    // The attribute name is the field name with no namespace. A database null
                    // arrives as DBNull and is written as an empty string.
                    XmlAttribute lobjAttribute =
                        theXmlDocument.CreateAttribute(
                            rs.Fields[i].Name);

                    lobjAttribute.Value =
                        rs.Fields[i].Value.ToString();

                    lobjNode.Attributes.Append(lobjAttribute);
                }
            }


            return lobjNode;
        }

        public void Retrieve(XmlDocument theXmlDocument, XmlNode theDataConnectionNode, XmlNamespaceManager theNamespaceManager, IConfiguration theCurrentConfiguration)
        {
            Connection lobjConnection = null;
            Recordset lobjRecordSet = null;
            bool lblnOpenConnection = false;

            try
            {
                string lstrConnectionString =
                    connectionString;

                string lstrCommandText =
                    commandText;

                // The command text must contain FROM in some letter case; otherwise IndexOf gives
                // -1 and Substring throws. Aliases are searched only from the first FROM onward.
                string lstrInclCommandText =
                    lstrCommandText.Substring(lstrCommandText.ToUpperInvariant().IndexOf("FROM"));

                ArrayList lobjColumns = new ArrayList();
                // Captures the word-character name inside "as [name]", ignoring case. Only
                // adjacent repeats are dropped, so [Orders], [Orders], [Lines], [Orders] give
                // Orders, Lines, Orders.
                string lstrRegularExpression = "as \\[([\\w]+)\\]";
                System.Text.RegularExpressions.Regex lobjRegEx = new System.Text.RegularExpressions.Regex(lstrRegularExpression, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                System.Text.RegularExpressions.Match lobjMatch = lobjRegEx.Match(lstrInclCommandText);
                string lstrAsName = null;
                while (lobjMatch.Success)
                {
                    lstrAsName = lobjMatch.Groups[1].ToString();
                    if (lobjColumns.Count == 0 || lstrAsName != (string)lobjColumns[lobjColumns.Count - 1])
                    {
                        lobjColumns.Add(lstrAsName);
                    }

                    // Next match
                    lobjMatch = lobjMatch.NextMatch();
                }

                //if we don´t find columns with as [colName], try as "colNAme"
                if (lobjColumns.Count == 0)
                {
                    // The second attempt reads names in double quotes, which may hold any
                    // character except a quote, and applies the same repeat rule.
                    lstrRegularExpression = "as \\\"([^\\\"]*)\\\"";
                    lobjRegEx = new System.Text.RegularExpressions.Regex(lstrRegularExpression, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    lobjMatch = lobjRegEx.Match(lstrInclCommandText);
                    lstrAsName = null;
                    while (lobjMatch.Success)
                    {
                        lstrAsName = lobjMatch.Groups[1].ToString();
                        if (lobjColumns.Count == 0 || lstrAsName != (string)lobjColumns[lobjColumns.Count - 1])
                        {
                            lobjColumns.Add(lstrAsName);
                        }

                        // Next match
                        lobjMatch = lobjMatch.NextMatch();
                    }
                }

                if (lobjColumns.Count == 0)
                {
                    // For MySQL or Oracle driver strings with no aliases, the object's Name
                    // becomes the single row element name.
                    if (connectionString.ToLower().Contains("driver={mysql") ||
                        connectionString.ToLower().Contains("driver={oracle"))
                    {
                        lobjColumns.Add(this.Name);
                    }
                }

                if (lobjColumns.Count == 0)
                {
                    // Any other command without aliases fails with a localized message containing
                    // the text after FROM.
                    throw new System.Exception(
                        string.Format(
                            rm.GetString("Form.FormDataObjectAdoImpl.CouldNotExtractRow"),
                            lstrInclCommandText
                        )
                    );
                }

                lobjConnection =
                    new ConnectionClass();

                lobjConnection.Errors.Clear();

                lobjConnection.Open(lstrConnectionString, "", "", (int)CommandTypeEnum.adCmdUnspecified);
                // Records that Open returned, so finally closes only a connection that was
                // actually opened.
                lblnOpenConnection = true;

                try
                {
                    lobjRecordSet =
                        new RecordsetClass();

                    // Uses a static cursor with batch optimistic locking, and runs the command as
                    // text.
                    lobjRecordSet.Open(lstrCommandText, lstrConnectionString, CursorTypeEnum.adOpenStatic, LockTypeEnum.adLockBatchOptimistic, (int)CommandTypeEnum.adCmdText);
                }
                catch (Exception e)
                {
                    logger.Error("Exception thrown: {0}", e.ToString());
                    throw e;
                }

                // An empty result leaves the data connection node and its template row unchanged.
                if (!lobjRecordSet.EOF)
                {
                    // Adds the dfs prefix to the caller's namespace manager, where it stays after
                    // return.
                    theNamespaceManager.AddNamespace("dfs", "http://schemas.microsoft.com/office/infopath/2003/dataFormSolution");
                    XmlNode lobjResultNode = theDataConnectionNode.SelectSingleNode("dfs:myFields", theNamespaceManager);

                    // If myFields or dataFields is missing, nothing is written.
                    if (lobjResultNode != null)
                    {
                        lobjResultNode = lobjResultNode.SelectSingleNode("dfs:dataFields", theNamespaceManager);
                        if (lobjResultNode != null)
                        {
                            // Remove the template row
                            XmlNode lobjChildNode = lobjResultNode.FirstChild;
                            if (lobjChildNode != null)
                            {
                                lobjChildNode.ParentNode.RemoveChild(lobjChildNode);
                            }

                            while (!lobjRecordSet.EOF)
                            {
                                // Rows are built with the data connection node's OwnerDocument,
                                // because XmlNode.AppendChild throws when a node belongs to a
                                // different document than its new parent.
                                XmlNode lobjNode =
                                    ProcessRecordSetRow(lobjRecordSet, lobjColumns, 0, theDataConnectionNode.OwnerDocument);

                                lobjResultNode.AppendChild(lobjNode);
                                lobjRecordSet.MoveNext();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("Exception thrown: {0}", e.ToString());
                throw e;
            }
            finally
            {
                // Close is called only when the recordset object exists and is open.
                if (lobjRecordSet != null && (lobjRecordSet.State & (int)ObjectStateEnum.adStateOpen) != 0)
                {

                    lobjRecordSet.Close();

                }

                // The connection is closed only when lblnOpenConnection shows that Open succeeded.
                if (lobjConnection != null)
                {
                    if (lblnOpenConnection)
                    {

                        lobjConnection.Close();

                    }
                }
            }
        }

        /// <summary>
        /// Runs LookupHelper.ProcessLookup inside the elevated delegate. The result leaves the
        /// delegate through the captured returner variable, which stays null if the delegate does
        /// not assign it.
        /// </summary>
        public LookupInfo ProcessLookup(
            String theViewName,
            String theFormReference,
            String theField,
            String theSearchKey,
            SPListItem theListItem,
            String theFormElementId,
            String theXml,
            IConfiguration theCurrentConfiguration)
        {
            LookupInfo returner = null;

            SVCoreUtility.RunWithElevatedPrivileges(delegate
            {
                returner = LookupHelper.ProcessLookup(theViewName, theFormReference, theField, theSearchKey, theListItem, theFormElementId, theXml);
            });

            return returner;
        }
    }
}

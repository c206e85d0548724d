/*
 * Fetches rows through an ADO connection and writes them into a form's data connection XML as
 * nested elements. Retrieve takes the element names from the command's column aliases, opens the
 * connection and a static recordset, and clears the first child under dfs:myFields/dfs:dataFields.
 * It then appends one element per top-level row. ProcessRecordSetRow recurses into chapter fields,
 * using the next alias for each deeper level. ProcessLookup hands a lookup to a helper under
 * elevated privileges.
 */
#region Namespaces

using System;
using System.Data;
using System.Data.OleDb;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Resources;
using System.Text.RegularExpressions;
using System.Xml;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

using ADODB;

using ZenteVex.Core;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;

#endregion

namespace ZenteVex.Form
{
	/// <summary>
	/// Summary description for FormDataObjectOdbcImpl.
	/// </summary>
	[Serializable]
	public class FormDataObjectOdbcImpl : IFormDataObject
	{
		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		/// <summary>
		/// Holds the localised message used when no row names can be found in the command text.
		/// </summary>
		private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

		private String name;
		private String connectionString;
		private String commandText;

		public FormDataObjectOdbcImpl(String theName, String theConnectionString, String theCommandText)
		{
			this.name = theName;
			this.connectionString = theConnectionString;
			this.commandText = theCommandText;
		}

		public string Name
		{
			get { return name; }
		}

		//***************************************************************************
		//***************************************************************************
		// This takes a ADO recordset and a node name and it recursively drills down
		// through the recordset creating nodes and populating attributes
		private System.Xml.XmlNode ProcessRecordSetRow(ADODB.Recordset rs, System.Collections.IList theNameList, int theIndex, XmlDocument theXmlDocument)
		{
			// theIndex is the nesting depth, so the top-level rows use namelist[0], their chapter
			// rows namelist[1], and so on. Nesting deeper than the name list throws
			// ArgumentOutOfRangeException.
			System.Xml.XmlNode retval = theXmlDocument.CreateElement("d", theNameList[theIndex].ToString(), "http://schemas.microsoft.com/office/infopath/2003/ado/dataFields");

			for (int i = 0; i < rs.Fields.Count; i++)
			{
				// A chapter field holds a child recordset; each of its rows becomes a nested
				// element, walked until EOF.
				if (rs.Fields[i].Type == ADODB.DataTypeEnum.adChapter)
				{
					ADODB.Recordset childrs = (ADODB.Recordset)rs.Fields[i].Value;
					while (!childrs.EOF)
					{
						System.Xml.XmlNode node = ProcessRecordSetRow(childrs, theNameList, theIndex + 1, theXmlDocument);
						retval.AppendChild(node);
						childrs.MoveNext();
					}
				}
				else
				{
					// Every non-chapter column becomes an attribute named after the field, holding
					// the string form of its value.
					XmlAttribute attr = theXmlDocument.CreateAttribute(rs.Fields[i].Name);
					attr.Value = rs.Fields[i].Value.ToString();
					retval.Attributes.Append(attr);
				}
			}

			return retval;
		}

		//***************************************************************************
		//***************************************************************************
		// This uses the ADO recordset to query data from the database
        public void Retrieve(XmlDocument theXmlDocument, XmlNode theDataConnectionNode, XmlNamespaceManager theNamespaceManager, IConfiguration theCurrentConfiguration)
		{
            ADODB.Connection cn = null;
            ADODB.Recordset rs = null;

            bool needToClose = false;

			try
			{
				string hardodbcplaceholder = connectionString;
				string hardcommandplaceholder = commandText;

				// Here we're going to find the node names from the query statement
				System.Collections.ArrayList namelist = new ArrayList();
				// For "a as [Order], b as [Order], c as [Line]", the matches are Order, Order,
				// Line. Only a repeat of the previous name is skipped, giving [Order, Line]. A
				// name repeated after a different one is kept.
				string pattern = "as \\[([\\w]+)\\]";
				Regex r = new Regex(pattern, RegexOptions.IgnoreCase);
				Match m = r.Match(hardcommandplaceholder);
				System.String addval = null;
				while (m.Success)
				{
					addval = m.Groups[1].ToString();
					if (namelist.Count == 0 || addval != (string)namelist[namelist.Count - 1])
					{
						namelist.Add(addval);
					}
					m = m.NextMatch();
				}

				// If we didn't find a _match, try to find another match using double-quotes for field identifier as opposed
				// to square brackets.  This is to support ADO queries against a DB2 iSeries server
				if (namelist.Count == 0)
				{
					// Matches the same alias form with double quotes, for example `as "Order"`
					// yields Order.
					pattern = "as \\\"([^\\\"]*)\\\"";
					r = new Regex(pattern, RegexOptions.IgnoreCase);
					m = r.Match(hardcommandplaceholder);
					addval = null;
					while (m.Success)
					{
						addval = m.Groups[1].ToString();
						if (namelist.Count == 0 || addval != (string)namelist[namelist.Count - 1])
						{
							namelist.Add(addval);
						}
						m = m.NextMatch();
					}
				}

				// Without at least one name, no row element could be created, so the method stops
				// before opening any connection.
				if (namelist.Count == 0)
				{
					String msg = String.Format(rm.GetString("Form.FormDataObjectOdbcImpl.CouldNotExtractRow"), hardcommandplaceholder);
					throw new Exception(msg);
				}

                cn = new ADODB.ConnectionClass();
                cn.Errors.Clear();
                cn.Open(hardodbcplaceholder, "", "", -1);
                // Set only after Open succeeds, so the finally block does not close a connection
                // that never opened.
                needToClose = true;
                

				try
				{
                    
                    rs = new ADODB.RecordsetClass();
                    // The recordset is opened with the connection string itself; the final 1 is
                    // ADO's adCmdText option.
                    rs.Open(hardcommandplaceholder, hardodbcplaceholder, ADODB.CursorTypeEnum.adOpenStatic, ADODB.LockTypeEnum.adLockBatchOptimistic, 1);
				}
				catch (Exception ex)
				{
					logger.Error("Exception thrown: {0}", ex.ToString());
					throw ex;
				}

				// Note that using the recordset recordcount here is a potential problem
				// because it crashes with certain legal queries.  Instead we use the 
				// recordset BOF and EOF flags:
				if (!rs.EOF)
				{

					// Registers dfs so the myFields/dataFields XPath below resolves.
					theNamespaceManager.AddNamespace("dfs", "http://schemas.microsoft.com/office/infopath/2003/dataFormSolution");
					System.Xml.XmlNode firstNode = theDataConnectionNode.SelectSingleNode("dfs:myFields", theNamespaceManager);
					if (firstNode != null)
					{
						firstNode = firstNode.SelectSingleNode("dfs:dataFields", theNamespaceManager);
						if (firstNode != null)
						{
							// If there is a child node, remove it:
							System.Xml.XmlNode childNode = firstNode.FirstChild;
							if (childNode != null)
							{
								childNode.ParentNode.RemoveChild(childNode);
							}

							// A do-while is enough here because EOF was already checked once. An
							// empty result leaves the data connection XML untouched.
							do
							{
								// Elements are created in the data connection node's own document,
								// so AppendChild accepts them.
								System.Xml.XmlNode node = this.ProcessRecordSetRow(rs, namelist, 0, theDataConnectionNode.OwnerDocument);
								firstNode.AppendChild(node);
								rs.MoveNext();
							} while (!rs.EOF);

						}
					}
				}

			}
			catch (Exception ex)
			{
				logger.Error("Exception thrown: {0}", ex.ToString());
				throw ex;
			}
			finally
			{
                // Close recordset and connection:
                if (rs != null && (rs.State & (int)ADODB.ObjectStateEnum.adStateOpen) != 0)
				    rs.Close();

                if (cn != null)
                {
                    if (needToClose)
                        cn.Close();
                }
            }
		}



		//***************************************************************************
		//***************************************************************************
		// This runs the lookup with elevated privileges
        public LookupInfo ProcessLookup(String theViewName, String theFormReference, String theField, String theSearchKey, SPListItem theListItem, String theFormElementId, String theXml, IConfiguration theCurrentConfiguration)
		{
			LookupInfo returnValue = null;
            // The delegate writes into the captured local, which is returned after the elevated
            // call completes.
            SVCoreUtility.RunWithElevatedPrivileges(delegate
            {
                returnValue = LookupHelper.ProcessLookup(theViewName, theFormReference, theField, theSearchKey, theListItem, theFormElementId, theXml, true);
            });
			return returnValue;
		}
	}
}

/*
 * Schedules an e-mail by inserting an XML message for the SendEmailExecutor service type, and can
 * replace the recipients with addresses read from an OLE DB query. The XML overload of
 * OnWorkFlowEvent gathers arguments, substituting values from the supplied XML and from FormXml.
 * If a connection string and query are given, it binds list-item field values as query parameters
 * under elevated privileges and builds the To list from the results. When server, to, from and
 * body are all non-empty, it writes and inserts the message, delayed by the send delay in days.
 */
using System;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Xml;
using System.Data.OleDb;
using System.Collections;

using ZenteVex.PluginHelper;
using ZenteVex.SVCore;

using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint;

namespace ZenteVex.Plugin
{
	public class SendEmailPlugin : PluginCommon, IWFPluginAction
	{
		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static ResourceManager rm = new ResourceManager("ZenteVex.Plugin.DalsaLin", Assembly.GetExecutingAssembly());

		/// <summary>
		/// Hides the parameterless base method and only returns false; the e-mail work is done in
		/// the overload that takes XML.
		/// </summary>
		public new bool OnWorkFlowEvent()
		{
			trace_logger.Entering();
			trace_logger.Exiting();
			return false;
		}

		public override bool OnWorkFlowEvent(string theXml)
		{
			trace_logger.Entering();

			Hashtable parsedArguments = null;
			parsedArguments = ParseArguments(this.arguments);
			string theConnectionString = null;
			string theQuery = null;
			string theArguments = null;
			// Defaults to zero days, so without a "senddelay" argument the entry is scheduled for
			// the current time.
			string theSendDelay = "0";
			string theServer = null;
			string theTo = null;
			string theFrom = null;
			string theSubject = null;
			string theBody = null;
			string theView = null;
			string theFormat = "";
			bool includeItem = false;

			// When the supplied XML is the form XML itself, the second substitution pass is
			// skipped, so the same substitutions are not applied twice.
			bool formImport = (theXml == FormXml);

			//Argument value substitutions.
			foreach (string key in parsedArguments.Keys)
			{
				// Keys match case-insensitively and unknown keys are ignored. If two keys differ
				// only in case, the one enumerated last wins, and Hashtable enumeration order is
				// not defined.
				switch (key.ToLower())
				{
					case "senddelay":
						theSendDelay = ProcessArgumentSubstitutions((string)parsedArguments[key], theXml);
						if (formImport == false)
							theSendDelay = ProcessArgumentSubstitutions(theSendDelay, FormXml);
						break;
					case "server":
						theServer = (string)parsedArguments[key];
						break;
					case "to":
						theTo = ProcessArgumentSubstitutions((string)parsedArguments[key], theXml);
						if (formImport == false)
							theTo = ProcessArgumentSubstitutions(theTo, FormXml);
						break;
					case "from":
						theFrom = ProcessArgumentSubstitutions((string)parsedArguments[key], theXml);
						if (formImport == false)
							theFrom = ProcessArgumentSubstitutions(theFrom, FormXml);
						break;
					case "subject":
						theSubject = ProcessArgumentSubstitutions((string)parsedArguments[key], theXml);
						if (formImport == false)
							theSubject = ProcessArgumentSubstitutions(theSubject, FormXml);
						break;
					case "body":
						theBody = ProcessArgumentSubstitutions((string)parsedArguments[key], theXml);
						if (formImport == false)
							theBody = ProcessArgumentSubstitutions(theBody, FormXml);
						break;
					case "connectionstring":
						theConnectionString = (string)parsedArguments[key];
						break;
					case "query":
						theQuery = (string)parsedArguments[key];
						break;
					case "arguments":
						theArguments = (string)parsedArguments[key];
						break;
					case "includeitem":
						includeItem = PluginUtil.IsAffirmative((string)parsedArguments[key]);
						break;
					case "formview":
						theView = (string)parsedArguments[key];
						break;
					case "format":
						theFormat = (string)parsedArguments[key];
						break;
				}
			}

			// Needs both a connection string and a query; the query result then replaces any "to"
			// argument.
			if ((theConnectionString != null) && (theConnectionString.Length > 0) && (theQuery != null) && (theQuery.Length > 0))
			{
				string[] splitArguments = (theArguments != null) ? theArguments.Split(new char[] { ',' }) : new string[0];
				logger.Info("About to impersonate.");
				SVCoreUtility.RunWithElevatedPrivileges(
					delegate()
					{
						using (SiteWebPair spSiteWeb = SVCoreUtility.GetSiteWebPair(this.hostName + this.relativeURL))
						{
							SPSite spSite = spSiteWeb.Site;
							SPWeb spWeb = spSiteWeb.Web;
							OleDbConnection dataSourceConnection = null;
							OleDbDataReader dataSourceReader = null;
							try
							{
								dataSourceConnection = new OleDbConnection(theConnectionString);
								dataSourceConnection.Open();
								OleDbCommand dataSourceCommand = dataSourceConnection.CreateCommand();
								OleDbParameterCollection theParameters = dataSourceCommand.Parameters;

								// Field values come from the item given by itemId in the list
								// named by listName, not by listId.
								SPList spList = spWeb.Lists[this.listName];
								SPListItem spItem = spList.GetItemById(this.itemId);
								// Parameters are added in argument order, and OLE DB binds them by
								// position to the query's ? placeholders, so the two orders must
								// match.
								for (int i = 0; i < splitArguments.Length; i++)
								{
									// Trims spaces and square brackets, so the argument list
									// "[Title], [Due]" yields the field names Title and Due.
									string bareInternalFieldName = splitArguments[i].Trim(new char[] { ' ', '[', ']' });
									SPField spField = spList.Fields[bareInternalFieldName];
									string theTypeAsString = spField.TypeAsString;
									try
									{
										object fieldVal = spItem[bareInternalFieldName];
										// A null or empty-string value counts as an error for that
										// field.
										if ((fieldVal == null) || ((fieldVal.GetType() == typeof(string)) && (((string)fieldVal).Length == 0)))
										{
											string errorMsg = String.Format(rm.GetString("Plugin.SendEmailPlugin.FieldError"), bareInternalFieldName);
											throw new Exception(errorMsg);
										}

										OleDbParameter oleDbParameter = null;
										// Numeric fields bind as Integer through Convert.ToInt32,
										// so a value like "3.5" fails and is reported as a field
										// error. Date and DateTime fields bind as dates, and every
										// other type binds as text.
										if (theTypeAsString == "Numeric")
										{
											oleDbParameter = theParameters.Add(bareInternalFieldName, OleDbType.Integer);
											oleDbParameter.Value = Convert.ToInt32(fieldVal.ToString());
										}
										else if ((theTypeAsString == "Date") || (theTypeAsString == "DateTime"))
										{
											oleDbParameter = theParameters.Add(bareInternalFieldName, OleDbType.Date);
											oleDbParameter.Value = DateTime.Parse(fieldVal.ToString());
										}
										else
										{
											oleDbParameter = theParameters.Add(bareInternalFieldName, OleDbType.VarWChar);
											oleDbParameter.Value = fieldVal.ToString();
										}
									}
									catch (Exception e2)
									{
										// Any failure while binding a field, including the
										// empty-value case above, is logged and rethrown as the
										// localized FieldError message naming that field.
										logger.Error("Exception thrown: {0}", e2.ToString());
										string errorMsg = String.Format(rm.GetString("Plugin.SendEmailPlugin.FieldError"), bareInternalFieldName);
										throw new Exception(errorMsg);
									}
								}

								Hashtable resultHashtable = new Hashtable();
								dataSourceCommand.CommandText = theQuery;
								dataSourceReader = dataSourceCommand.ExecuteReader();
								// Only the first column of each row is read as an address. Keying
								// by the lower-cased value drops duplicates that differ only in
								// case and keeps the casing of the last one read.
								while (dataSourceReader.Read())
								{
									string theEmail = dataSourceReader.GetString(0);
									resultHashtable[theEmail.ToLower()] = theEmail;
								}

								// Addresses are joined with semicolons in Hashtable order, which
								// need not match the query's row order. A query with no rows gives
								// an empty To, which later skips the send.
								bool addSemi = false;
								StringWriter theAddresses = new StringWriter();
								foreach (string theEmail in resultHashtable.Keys)
								{
									if (addSemi)
										theAddresses.Write(";");
									theAddresses.Write((string)resultHashtable[theEmail]);
									addSemi = true;
								}
								theAddresses.Close();
								theTo = theAddresses.ToString();
							}
							catch (Exception e2)
							{
								logger.Error("Exception thrown: {0}", e2.ToString());
								throw e2;
							}
							finally
							{
								// The reader is closed before the connection, whether the query
								// succeeded or not.
								if (dataSourceReader != null)
									dataSourceReader.Close();
								if (dataSourceConnection != null)
									dataSourceConnection.Close();
							}
						}
					}
				);
			}

			// Subject may be null or empty here, but a missing server, to, from or body skips the
			// entry with a warning.
			if ((theServer != null) && (theServer.Length > 0) && (theTo != null) && (theTo.Length > 0) && (theFrom != null) && (theFrom.Length > 0) && (theBody != null) && (theBody.Length > 0))
			{
				SPSecurity.CodeToRunElevated codeToRunElevated = null;
				logger.Info("About to create the XML and insert into the SVService table.");
				// The send delay is in days and may be fractional, so "0.5" schedules the entry
				// twelve hours ahead; a non-numeric value throws here.
				DateTime now = DateTime.Now.AddDays(Convert.ToDouble(theSendDelay));
				StringWriter theXmlDocument = new StringWriter();
				XmlTextWriter theWriter = new XmlTextWriter(theXmlDocument);
				theWriter.WriteStartDocument();
				theWriter.WriteStartElement("SendEmailExecutor");
				theWriter.WriteAttributeString("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
				theWriter.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
				theWriter.WriteElementString("Server", theServer);
				theWriter.WriteElementString("To", theTo);
				theWriter.WriteElementString("From", theFrom);
				theWriter.WriteElementString("Subject", theSubject);
				theWriter.WriteElementString("Body", theBody);
				theWriter.WriteElementString("HostName", this.hostName.ToString());
				theWriter.WriteElementString("RelativeUrl", this.relativeURL.ToString());
				theWriter.WriteElementString("ProcessId", this.processId.ToString());
				theWriter.WriteElementString("Tag", this.internalTag.ToString());
				theWriter.WriteElementString("ListId", this.listId);
				// The delegate writes into the open writer, so it must run before WriteEndElement
				// closes the root element.
				if (includeItem)
				{
					logger.Info("About to impersonate.");
					if (codeToRunElevated == null)
					{
						codeToRunElevated = delegate()
						{
							using (SiteWebPair spSiteWeb = SVCoreUtility.GetSiteWebPair(this.hostName + this.relativeURL))
							{
								SPSite spSite = spSiteWeb.Site;
								SPWeb spWeb = spSiteWeb.Web;
								// The attachment reference is the site id, web id, list id and
								// item id joined by semicolons.
								theWriter.WriteElementString("Attachment", spSite.ID.ToString() + ";" + spWeb.ID.ToString() + ";" + this.listId + ";" + this.itemId.ToString());
								theWriter.WriteElementString("IncludeAttachments", "true");
								theWriter.WriteElementString("FormView", theView);
								theWriter.WriteElementString("Format", theFormat);
							}
						};
					}
					SVCoreUtility.RunWithElevatedPrivileges(codeToRunElevated);
				}
				theWriter.WriteEndElement();
				theWriter.WriteEndDocument();
				theWriter.Close();
				string theXmlCopy = theXmlDocument.ToString();
				WFPluginUtil.InsertServiceEntry(now, "sendemail", theXmlCopy, SVCoreUtility.ZenteVexAssemblyName, "ZenteVex.Service.SendEmailExecutor", this.hostName + this.relativeURL);
				logger.Info("Inserted XML into the SVService table.");
			}
			else
			{
				logger.Warn("Skipped XML insertion because server, to, from, or body did not exist.");
			}

			trace_logger.Exiting();
			// Returns true whether or not an entry was inserted.
			return true;
		}
	}
}

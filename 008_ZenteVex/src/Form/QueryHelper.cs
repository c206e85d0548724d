using System;
using System.Collections;
using System.Reflection;
using System.IO;
using ZenteVex.SVCore;

namespace ZenteVex.Form
{
	public class QueryHelper
	{
		private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

		/// <summary>
		/// Each query opens and closes its own connection, and its rows are appended in query
		/// order. An empty array returns an empty list, and an exception from any query ends the
		/// whole call without returning earlier rows.
		/// </summary>
		static public ArrayList DoQuery(string theConnectionString, string[] theQueries)
		{
			trace_logger.Entering();

			ArrayList results = new ArrayList();

			for(int i=0;i<theQueries.Length;i++)
			{
				if(logger.IsDebugEnabled)
				{
					logger.Debug("About to add results from querying with '{0}'.", theQueries[i]);
				}
				results.AddRange(QueryHelper.DoQuery(theConnectionString, theQueries[i]));
			}

			trace_logger.Exiting();
			return results;
		}

		static public ArrayList DoQuery(string theConnectionString, string theQuery)
		{
			trace_logger.Entering();

			if(logger.IsDebugEnabled)
			{
				// The password is masked only for the log; the unmodified string is what gets used
				// to connect.
				logger.Debug("Connection String: {0}", HidePassword(theConnectionString));
				logger.Debug("Query: {0}", theQuery);
			}

			ADODB.Connection conn = null;
			ADODB.Recordset rs = null;
			// These flags let the finally block call Close only on objects whose Open succeeded.
			bool connectionOpened = false;
			bool recordSetOpened = false;
			try
			{
				ArrayList returnRows = new ArrayList();
				

				logger.Info("About to test the connection string.");

				// Check if LDAP
				if(theConnectionString.ToLower().IndexOf("ldap:")!= -1
					|| theConnectionString.ToLower().IndexOf("gc:")!= -1)
				{
					logger.Info("Connection string points to LDAP.");

					// Only the spellings ldap:, Ldap:, LDap:, gc: and Gc: are upper-cased, so a
					// mix such as "lDAP:" still matches the test above but passes through
					// unchanged.
					theConnectionString =theConnectionString.Replace("ldap:", "LDAP:");
					theConnectionString =theConnectionString.Replace("Ldap:", "LDAP:");
					theConnectionString =theConnectionString.Replace("LDap:", "LDAP:");
					
					theConnectionString =theConnectionString.Replace("gc:", "GC:");
					theConnectionString =theConnectionString.Replace("Gc:", "GC:");

					if(!theConnectionString.StartsWith("<"))
					{
						theConnectionString = "<" + theConnectionString;
					}
					if(!theConnectionString.EndsWith(">"))
					{
						theConnectionString = theConnectionString + ">";
					}

					theQuery = theConnectionString + ";" + theQuery;

					conn = new ADODB.Connection();
					conn.Provider = "ADsDSOObject";
					// The provider is opened with empty user and password arguments, so the
					// connection string itself carries no credentials.
					conn.Open("Active Directory Provider","","", -1);
					connectionOpened = true;

					rs = new ADODB.Recordset();
					logger.Info("About to open the connection.");
					if(logger.IsDebugEnabled)
					{
						logger.Debug("Query: {0}", theQuery);
					}
					rs.Open(theQuery,conn, ADODB.CursorTypeEnum.adOpenStatic, ADODB.LockTypeEnum.adLockBatchOptimistic,1);
					logger.Info("Opened the connection.");
					recordSetOpened = true;

					while(!rs.EOF)
					{
						logger.Info("About to process a record.");

						Hashtable row = new Hashtable();
						if(logger.IsDebugEnabled)
						{
							logger.Debug("Field count: {0}", rs.Fields.Count);
						}
						for(int i=0;i<rs.Fields.Count;i++)
						{
							// For a multi-valued attribute, each array element becomes its own
							// one-key row. The row built so far for this record is replaced, and
							// the break skips the record's remaining fields, so with cn="A" then
							// memberOf=[x,y] the result is {memberOf:x} and {memberOf:y}.
							if( rs.Fields[i].Value is Object[] )
							{
								logger.Info("The value is an Object[].");
								Object[] v = (Object[]) rs.Fields[i].Value;
								logger.Info("About to save the items in the array.");
								for(int j=0;j<v.Length;j++)
								{
									if(logger.IsDebugEnabled)
									{
										logger.Debug("About to store name '{0}' with value '{1}' in the new hashtable.", 
											rs.Fields[i].Name, v[j]);
									}
									row = new Hashtable();
									row[ rs.Fields[i].Name ] = v[j];
									returnRows.Add(row);
								}
								logger.Info("Saved the items in the array.");
								// Nulling the row stops the check below from adding it again.
								row = null;
								break;
							}

							logger.Info("The value is NOT an Object[].");
							if(logger.IsDebugEnabled)
							{
								logger.Debug("About to store name '{0}' with value '{1}' in the hashtable.", 
									rs.Fields[i].Name, rs.Fields[i].Value);
							}
							// Single values are stored as strings here, unlike the database
							// branch, which keeps the native values.
							row[ rs.Fields[i].Name ] = (rs.Fields[i].Value).ToString();
						}
						if(row != null)
							returnRows.Add(row);
						rs.MoveNext();

						logger.Info("Processed a record.");
					}
				}
				// Check if a web site list
				else if (theConnectionString.ToLower().IndexOf("http://") != -1
					|| theConnectionString.ToLower().IndexOf("https://") != -1)
				{
					// The query is a list of name=value pairs split on ';', for example
					// "list=Tasks;filter=...;select=Title". Names are case-insensitive, unknown
					// names are ignored, a later duplicate overrides an earlier one, and an '='
					// inside a value is kept. No ADODB object is opened in this branch, so the
					// finally block has nothing to close.
					logger.Info("Connection string points to a Web Site.");
						
					string host = theConnectionString;
					string listName = "";
					string selectStr = "";
					string filterStr = "";
					string[] tokens = theQuery.Split(new char[] { ';' });
					foreach (string token in tokens)
					{
						if (token != null && token.Length > 0)
						{
							int idx = token.IndexOf("=");
							if (idx != -1)
							{
								string name = token.Substring(0, idx).Trim();
								string val = token.Substring(idx+1).Trim();
								switch (name.ToLower())
								{
									case "list":
										listName = val;
										break;
									case "filter":
										filterStr = val;
										break;
									case "select":
										selectStr = val;
										break;
									default:
										break;
								}
							}
							else
								logger.Warn("The query string '{0}' contains an invalid argument.", theQuery); 
						}
					}

					// The result of the SharePoint query replaces the empty list created above.
					returnRows = FormUtility.QuerySharePointList(host, listName, filterStr, selectStr);
				}
					// Else interpret as database query
				else
				{
					logger.Info("Connection string points to a database.");

					logger.Info("About to create the connection.");
					conn = new ADODB.Connection();
					logger.Info("Created the connection.");
					logger.Info("About to clear the errors.");
					conn.Errors.Clear();
					logger.Info("Cleared the errors.");

					logger.Info("About to open the connection.");
					// The connection string is passed to ADODB unchanged, with empty user and
					// password arguments.
					conn.Open(theConnectionString,"","",-1);
					logger.Info("Opened the connection.");
					connectionOpened = true;

					rs = new ADODB.Recordset();
					logger.Info("About to open the record set.");
					rs.Open( theQuery, conn, ADODB.CursorTypeEnum.adOpenStatic, ADODB.LockTypeEnum.adLockBatchOptimistic, 1);
					logger.Info("Opened the record set.");

					// A statement that returns no rowset leaves the recordset closed. Skipping the
					// read loop in that case returns an empty list instead of touching EOF on a
					// closed recordset.
					if( rs.State != (int) ADODB.ObjectStateEnum.adStateClosed)
					{
						logger.Info("About to read the records.");
						while(!rs.EOF)
						{
							logger.Info("Processing a record.");
							Hashtable row = new Hashtable();
							for(int i=0;i<rs.Fields.Count;i++)
							{
								// Values keep their provider types, so a database null stays in
								// the row as a value and is not stored as a string.
								row[ rs.Fields[i].Name ] = rs.Fields[i].Value ;
							}
							returnRows.Add(row);
							rs.MoveNext();
						}
						logger.Info("Read the records.");
					}
				}

				// The debug dump calls ToString on every value, so it runs only when debug logging
				// is on.
				if(logger.IsDebugEnabled)
				{
					logger.Debug("Returned row length: {0}", returnRows.Count);
					int i=0;
					foreach(Hashtable row in returnRows)
					{
						foreach(String key in row.Keys)
						{
							logger.Debug("Row {2}: {0} = {1}",key, (row[key]).ToString(), i);
						}
						i++;
					}
				}

				trace_logger.Exiting();
				return returnRows;
			}
			catch(Exception e)
			{
				// The error is logged and rethrown; the finally block still closes whatever was
				// opened.
				logger.Error("Exception thrown: {0}", e.ToString());
				throw e;
			}
			finally
			{
				// The recordset is closed before the connection it belongs to.
				if(rs != null)
				{
					if(recordSetOpened)
					{
						rs.Close();
					}
				}
				if(conn != null)
				{
					if(connectionOpened)
					{
						conn.Close();
					}
				}
			}
		}

		// standard check for passwords as used in log4net components
		private static String HidePassword(String hidePWInMe)
		{
			// hide any password info in the object to be logged
			String retString = hidePWInMe;
			// The two calls are chained, so the second one works on the output of the first and
			// both key spellings are masked.
			retString = SVLogUtility.SearchAndHidePasswords(retString, "AT_THE_END", "Password=", "Password=XXXXXX");
			retString = SVLogUtility.SearchAndHidePasswords(retString, "AT_THE_END", "Pwd=", "Pwd=XXXXXX");

			return retString;
		}
	}
}

/*
 * Rewrites a user's login name, or a whole domain, wherever it is stored across the SV and WF
 * tables. Execute works through the tables in a fixed order, and each table goes through two
 * phases. First a reader collects the keys and the values rewritten by Replace into parallel
 * lists. Then, once the reader is closed, one parameterized update runs per collected row. All of
 * this shares one connection, one transaction and one reused command. The transaction is committed
 * only after the last table, so a failure anywhere rolls back everything.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;

using ZenteVex.WorkFlow;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;

namespace ZenteVex.Admin.Operation
{
	/// <summary>
	/// Performs various corrections to the database across all tables in SVTools and WF databases to handle
	/// effectively changing a user's login name in sharepoint. This makes the assumption that the user,
	/// at this point, has either the same SID attached to the new login name or at least the same username
	/// as was assiged prior to the login name change. Otherwise, permissions will be generally effed.
	/// </summary>
	public class OperationMigrateUserImpl : OperationCommon, IOperation
	{
		/// <summary>
		/// The login fields are kept in normalized form by the constructor: they always contain a
		/// backslash, and the part before it is upper-cased.
		/// </summary>
		private SVConfigurationContext configurationContext;
		private string oldLogin;
		private string newLogin;

		/// <summary>
		/// A value without a backslash is taken as a bare domain: "corp" becomes "CORP\", so
		/// Replace then rewrites every login under that domain. With a backslash, only the text
		/// before the first one is upper-cased, so "corp\Bob" becomes "CORP\Bob".
		/// </summary>
		public OperationMigrateUserImpl(SVConfigurationContext theConfigurationContext, string theOldLogin, string theNewLogin)
		{
			configurationContext = theConfigurationContext;
			oldLogin = theOldLogin;
			newLogin = theNewLogin;

			// determine values for domain and login name
			if (oldLogin.IndexOf("\\") == -1) oldLogin += "\\";
			if (newLogin.IndexOf("\\") == -1) newLogin += "\\";

			// The domain part is upper-cased here. The filtered queries below compare it against
			// upper(column) LIKE 'OLD%'.
			int i = oldLogin.IndexOf("\\");
			oldLogin = oldLogin.Substring(0, i).ToUpper() + oldLogin.Substring(i);

			i = newLogin.IndexOf("\\");
			newLogin = newLogin.Substring(0, i).ToUpper() + newLogin.Substring(i);
		}

		/// <summary>
		/// Replace all instances of the old login with the new login. May or may not be valid depending on the
		/// actual content of the text...if needs to be put into a site then it will be nearly certainly valid.
		/// </summary>
		/// <param name="theString"></param>
		/// <returns></returns>
		private string Replace(string theString, string theOldDomain, string theNewDomain)
		{
			StringManipulator sm = new StringManipulator(theString);
			// The search is case-insensitive, and the loop runs until no further match is reported
			// (position -1).
			while (sm.Find(theOldDomain, StringManipulator.FindType.CaseInsensitive, StringManipulator.PositionType.PositionAtStart)
				.Position != -1)
			{
				// A match that runs on into a longer login name (CORP\bob in CORP\bobby) is another
				// user's and is passed over.
				int end = sm.Position + theOldDomain.Length;
				string value = sm.Value;
				// The boundary check is skipped when the old value ends in a backslash, because a
				// bare-domain migration must rewrite every login under it. Example: old "CORP\bob"
				// in "CORP\bobby": end lands on 'b', a letter, so the match is skipped. In
				// "CORP\bob;X" the ';' lets it be replaced.
				if (!theOldDomain.EndsWith("\\") && end < value.Length
					&& (Char.IsLetterOrDigit(value[end]) || value[end] == '.' || value[end] == '_' || value[end] == '-'))
				{
					sm.Position = end;
					continue;
				}
				// Exactly the old value's length is replaced, so the old and new values may differ
				// in length. Because matching ignores case, "corp\BOB" is found by "CORP\bob" and
				// is written out in the new value's case.
				sm.Replace(theNewDomain, theOldDomain.Length);
			}

			return sm.Value;
		}

		/// <summary>
		/// Workhorse of the operation class that actually executes the command and performs the update
		/// </summary>
		public void Execute()
		{
			// Every section below runs inside the transaction started here.
			using (ContextWrapper cw = SVUtility.GetContextWrapper(configurationContext))
			{
				ZenteVex.WorkFlow.WFContext wfc = cw.GetContext();
				wfc.beginTransaction();
				try
				{
					// Grab a SQL Connection
					SqlConnection conn = wfc.getConn();

					// Create a command regardless, we'll use it later
					SqlCommand cmd = new SqlCommand();
					cmd.Connection = conn;
					cmd.CommandType = CommandType.Text;
					cmd.Transaction = wfc.getTransaction();

					#region Processing of SVAssignment table
					Console.WriteLine("");
					Console.WriteLine("Working on table SVAssignment...");

					// Prepare old/new assignee list
					Hashtable dic = new Hashtable();

					// Prepare reading from SVAssignment
					cmd.CommandText = "select id, assignee from svassignment";

					// Read in values
					using (SqlDataReader dr = cmd.ExecuteReader())
					{
						// Every assignment row is read with no filter, because the login may
						// appear anywhere in the assignee text. Updates wait until the reader is
						// disposed, since a SqlConnection without multiple active result sets
						// cannot run another command while a reader is open.
						while (dr.Read())
						{
							int i = dr.GetOrdinal("id");
							long value = dr.GetInt64(i);

							i = dr.GetOrdinal("assignee");
							string assignee = dr.GetString(i);

							// The map is keyed by id, so a repeated id keeps its last value. Every
							// row is written back, even when Replace changed nothing.
							dic[value] = Replace(assignee, oldLogin, newLogin);
						}
					}

					if (dic.Count > 0)
					{
						Console.WriteLine("About to process " + dic.Count + " rows...");
						cmd.CommandText = "update svassignment set assignee = @assignee where id = @id";

						// Write out updated values
						foreach(long l in dic.Keys)
						{
							cmd.Parameters.Clear();
							cmd.Parameters.Add("@assignee", (string)dic[l]);
							cmd.Parameters.Add("@id", l);

							cmd.ExecuteNonQuery();
						}
					}
					#endregion

					#region Processing of SVConfig Table
					Console.WriteLine("");
					Console.WriteLine("Working on table SVConfig...");

					// These lists are parallel: index i of each belongs to the same row, and the
					// first four together form the update's key.
					ArrayList siteGuids = new ArrayList();
					ArrayList webGuids = new ArrayList();
					ArrayList listGuids = new ArrayList();
					ArrayList parmNames = new ArrayList();
					ArrayList parmValues = new ArrayList();

					cmd.Parameters.Clear();
					cmd.CommandText = "select * from svconfig where upper(parmvalue) like @oldlogin";
					// This matches only values that start with the old login, for example
					// 'CORP\BOB%'. A value that holds the login later in its text is not selected,
					// unlike in the unfiltered tables.
					cmd.Parameters.Add("@oldlogin", oldLogin.ToUpper() + "%");
					using (SqlDataReader dr = cmd.ExecuteReader())
					{
						while (dr.Read())
						{
							int val = dr.GetOrdinal("siteguid");
							siteGuids.Add(dr.GetString(val));

							val = dr.GetOrdinal("webguid");
							webGuids.Add(dr.GetString(val));

							val = dr.GetOrdinal("listguid");
							listGuids.Add(dr.GetString(val));

							val = dr.GetOrdinal("parmname");
							parmNames.Add(dr.GetString(val));

							val = dr.GetOrdinal("parmvalue");
							string parmValue = dr.GetString(val);
							parmValue = Replace(parmValue, oldLogin, newLogin);
							parmValues.Add(parmValue);
						}
					}

					// Write out new value
					if (siteGuids.Count > 0)
					{
						Console.WriteLine("About to process " + siteGuids.Count + " rows...");
						// An SVConfig row is identified by site, web, list and parameter name
						// together.
						cmd.CommandText = "update svconfig set parmvalue = @parmvalue where siteguid = @siteguid and webguid = @webguid and listguid = @listguid and parmname = @parmname";
						for (int i = 0, j = siteGuids.Count; i < j; i++)
						{
							cmd.Parameters.Clear();
							cmd.Parameters.Add("@siteguid", (string)siteGuids[i]);
							cmd.Parameters.Add("@webguid", (string)webGuids[i]);
							cmd.Parameters.Add("@listguid", (string)listGuids[i]);
							cmd.Parameters.Add("@parmname", (string)parmNames[i]);
							cmd.Parameters.Add("@parmvalue", (string)parmValues[i]);

							cmd.ExecuteNonQuery();
						}
					}
					#endregion

					#region Processing of SVPreupload Table
					Console.WriteLine("");
					Console.WriteLine("Working on table SVPreUpload...");

					// Every SVPreUpload row is read and its xml rewritten. Rows are keyed by
					// context plus file URL.
					ArrayList contexts = new ArrayList();
					ArrayList fileUrls = new ArrayList();
					ArrayList xmls = new ArrayList();

					cmd.Parameters.Clear();
					cmd.CommandText = "select * from svpreupload";
					using (SqlDataReader dr = cmd.ExecuteReader())
					{
						while (dr.Read())
						{
							int val = dr.GetOrdinal("context");
							contexts.Add(dr.GetString(val));

							val = dr.GetOrdinal("fileurl");
							fileUrls.Add(dr.GetString(val));

							val = dr.GetOrdinal("xml");
							string xml = dr.GetString(val);
							xml = Replace(xml, oldLogin, newLogin);
							xmls.Add(xml);
						}
					}

					if (contexts.Count > 0)
					{
						Console.WriteLine("About to process " + contexts.Count + " rows...");
						cmd.CommandText = "update svpreupload set xml = @xml where context = @context and fileurl = @fileurl";
						for (int i = 0, j = contexts.Count; i < j; i++)
						{
							cmd.Parameters.Clear();
							cmd.Parameters.Add("@context", (string)contexts[i]);
							cmd.Parameters.Add("@fileurl", (string)fileUrls[i]);
							cmd.Parameters.Add("@xml", (string)xmls[i]);

							cmd.ExecuteNonQuery();
						}
					}
					#endregion

					#region Processing of SVService Table
					Console.WriteLine("");
					Console.WriteLine("Working on table SVService...");

					ArrayList ids = new ArrayList();

					// Reset parameters and values
					cmd.Parameters.Clear();
					// xmls is reused from the SVPreUpload section. It must be emptied here, or its
					// indexes would not line up with ids.
					xmls.Clear();

					// Only rows with status 1 are rewritten. Rows with any other status keep the
					// old login.
					cmd.CommandText = "select id, xml from svservice where status = 1";
					using (SqlDataReader dr = cmd.ExecuteReader())
					{
						while (dr.Read())
						{
							int val = dr.GetOrdinal("id");
							ids.Add(dr.GetInt64(val));

							val = dr.GetOrdinal("xml");
							string xml = dr.GetString(val);
							xml = Replace(xml, oldLogin, newLogin);
							xmls.Add(xml);
						}
					}

					if (ids.Count > 0)
					{
						Console.WriteLine("About to process " + ids.Count + " rows...");
						cmd.CommandText = "update svservice set xml = @xml where id = @id";
						for (int i = 0, j = ids.Count; i < j; i++)
						{
							cmd.Parameters.Clear();
							cmd.Parameters.Add("@id", (long)ids[i]);
							cmd.Parameters.Add("@xml", (string)xmls[i]);
							cmd.ExecuteNonQuery();
						}
					}
					#endregion

					#region Processing of wfassignment
					Console.WriteLine("");
					Console.WriteLine("Working on table WFAssignment...");

					// Reset parameters and values
					cmd.Parameters.Clear();
					// ids is shared by every later section and cleared before each one, so its
					// indexes always match that section's own lists.
					ids.Clear();

					ArrayList actors = new ArrayList();
					cmd.CommandText = "select id, actor from wfassignment where upper(actor) like @oldlogin";
					cmd.Parameters.Add("@oldlogin", oldLogin.ToUpper() + "%");
					using (SqlDataReader dr = cmd.ExecuteReader())
					{
						while (dr.Read())
						{
							int val = dr.GetOrdinal("id");
							ids.Add(dr.GetInt64(val));

							val = dr.GetOrdinal("actor");
							string actor = dr.GetString(val);
							actor = Replace(actor, oldLogin, newLogin);
							actors.Add(actor);
						}
					}

					if (ids.Count > 0)
					{
						Console.WriteLine("About to process " + ids.Count + " rows...");
						cmd.CommandText = "update wfassignment set actor = @actor where id = @id";
						for (int i = 0, j = ids.Count; i < j; i++)
						{
							cmd.Parameters.Clear();
							cmd.Parameters.Add("@id", (long)ids[i]);
							cmd.Parameters.Add("@actor", (string)actors[i]);

							cmd.ExecuteNonQuery();
						}
					}
					#endregion

					#region Processing of wfdelegation
					Console.WriteLine("");
					Console.WriteLine("Working on table WFDelegation...");

					// Reset parameters and values
					cmd.Parameters.Clear();
					ids.Clear();

					ArrayList userKeys = new ArrayList();
					ArrayList delegatedUsers = new ArrayList();
					// A row is selected when either column starts with the old login. Both columns
					// go through Replace, so a column without the login is written back unchanged.
					cmd.CommandText = "select id, userkey, delegateloginname from wfdelegation where upper(userkey) like @oldlogin or upper(delegateloginname) like @oldlogin";
					cmd.Parameters.Add("@oldlogin", oldLogin.ToUpper() + "%");
					using (SqlDataReader dr = cmd.ExecuteReader())
					{
						while (dr.Read())
						{
							int val = dr.GetOrdinal("id");
							ids.Add(dr.GetInt64(val));

							val = dr.GetOrdinal("userkey");
							string userKey = dr.GetString(val);
							userKey = Replace(userKey, oldLogin, newLogin);
							userKeys.Add(userKey);

							val = dr.GetOrdinal("delegateloginname");
							string delegatedUser = dr.GetString(val);
							delegatedUser = Replace(delegatedUser, oldLogin, newLogin);
							delegatedUsers.Add(delegatedUser);
						}
					}


					if (ids.Count > 0)
					{
						Console.WriteLine("About to process " + ids.Count + " rows...");
						cmd.CommandText = "update wfdelegation set userkey = @userkey, delegateloginname = @delegateloginname where id = @id";
						for (int i = 0, j = ids.Count; i < j; i++)
						{
							cmd.Parameters.Clear();
							cmd.Parameters.Add("@id", (long)ids[i]);
							cmd.Parameters.Add("@userkey", (string)userKeys[i]);
							cmd.Parameters.Add("@delegateloginname", (string)delegatedUsers[i]);

							cmd.ExecuteNonQuery();
						}
					}
					#endregion

					#region Processing of wfperformer
					Console.WriteLine("");
					Console.WriteLine("Working on table WFPerformer...");

					// Reset parameters and values
					cmd.Parameters.Clear();
					ids.Clear();

					ArrayList oldNames = new ArrayList();
					ArrayList newNames = new ArrayList();
					ArrayList performerDefinitionNames = new ArrayList();
					ArrayList lookupKeys = new ArrayList();
					// The original name is kept alongside the rewritten one, because name is the
					// column being changed and also part of the key used to find the row.
					cmd.CommandText = "select procid, name, performerdefname, lookupkey from wfperformer where upper(name) like @oldlogin or upper(lookupkey) like @oldlogin";
					cmd.Parameters.Add("@oldlogin", oldLogin.ToUpper() + "%");
					using (SqlDataReader dr = cmd.ExecuteReader())
					{
						while (dr.Read())
						{
							int val = dr.GetOrdinal("procid");
							ids.Add(dr.GetInt64(val));

							val = dr.GetOrdinal("name");
							string name = dr.GetString(val);
							oldNames.Add(name);
							string newName = Replace(name, oldLogin, newLogin);
							newNames.Add(newName);

							val = dr.GetOrdinal("performerdefname");
							performerDefinitionNames.Add(dr.GetString(val));

							val = dr.GetOrdinal("lookupkey");
							string lookupKey = dr.GetString(val);
							lookupKey = Replace(lookupKey, oldLogin, newLogin);
							lookupKeys.Add(lookupKey);
						}
					}

					if (ids.Count > 0)
					{
						Console.WriteLine("About to process " + ids.Count + " rows...");
						// The row is located by procid, performer definition name and the old
						// name, and gets the new name and rewritten lookup key.
						cmd.CommandText = "update wfperformer set name = @newname, lookupkey = @lookupkey where procid = @procid and performerdefname = @performerdefname and name = @oldname";
						for (int i = 0, j = ids.Count; i < j; i++)
						{
							cmd.Parameters.Clear();
							cmd.Parameters.Add("@procid", (long)ids[i]);
							cmd.Parameters.Add("@newname", (string)newNames[i]);
							cmd.Parameters.Add("@oldname", (string)oldNames[i]);
							cmd.Parameters.Add("@lookupkey", (string)lookupKeys[i]);
							cmd.Parameters.Add("@performerdefname", (string)performerDefinitionNames[i]);

							cmd.ExecuteNonQuery();
						}
					}
					#endregion

					#region Processing of wfprocdef
					Console.WriteLine("");
					Console.WriteLine("Working on table WFProcDef...");

					// Reset parameters and values
					cmd.Parameters.Clear();
					ids.Clear();

					// Process designs are read with no filter and rewritten in full, because a
					// login can appear anywhere in the design text.
					ArrayList designs = new ArrayList();
					cmd.CommandText = "select id, design from wfprocdef";
					using (SqlDataReader dr = cmd.ExecuteReader())
					{
						while (dr.Read())
						{
							int val = dr.GetOrdinal("id");
							ids.Add(dr.GetInt64(val));

							val = dr.GetOrdinal("design");
							string design = dr.GetString(val);
							design = Replace(design, oldLogin, newLogin);
							designs.Add(design);
						}
					}

					if (ids.Count > 0)
					{
						Console.WriteLine("About to process " + ids.Count + " rows...");
						cmd.CommandText = "update wfprocdef set design = @design where id = @id";
						for (int i = 0, j = ids.Count; i < j; i++)
						{
							cmd.Parameters.Clear();
							cmd.Parameters.Add("@id", (long)ids[i]);
							cmd.Parameters.Add("@design", (string)designs[i]);

							cmd.ExecuteNonQuery();
						}
					}
					#endregion

					#region Processing of wfprocess
					Console.WriteLine("");
					Console.WriteLine("Working on table WFProcess...");

					// Reset parameters and values
					cmd.Parameters.Clear();
					ids.Clear();

					ArrayList origs = new ArrayList();
					cmd.CommandText = "select id, originator from wfprocess where upper(originator) like @oldlogin";
					// Only processes whose originator starts with the old login are selected.
					cmd.Parameters.Add("@oldlogin", oldLogin.ToUpper() + "%");
					using (SqlDataReader dr = cmd.ExecuteReader())
					{
						while (dr.Read())
						{
							int val = dr.GetOrdinal("id");
							ids.Add(dr.GetInt64(val));

							val = dr.GetOrdinal("originator");
							string orig = dr.GetString(val);
							orig = Replace(orig, oldLogin, newLogin);
							origs.Add(orig);
						}
					}

					if (ids.Count > 0)
					{
						Console.WriteLine("About to process " + ids.Count + " rows...");
						cmd.CommandText = "update wfprocess set originator = @originator where id = @id";
						for (int i = 0, j = ids.Count; i < j; i++)
						{
							cmd.Parameters.Clear();
							cmd.Parameters.Add("@id", (long)ids[i]);
							cmd.Parameters.Add("@originator", (string)origs[i]);

							cmd.ExecuteNonQuery();
						}
					}
					#endregion

					// Commit changes
					wfc.commitTransaction();
				}
				catch (Exception ex)
				{
					// The error is printed and the transaction rolled back, but the exception is
					// not rethrown. Execute returns normally, and no table keeps any change.
					Console.WriteLine(ex.ToString());
					wfc.rollBackTransaction();
				}
			}
		}
	}
}

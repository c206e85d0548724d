/*
 * Shared base for administrative operations. It finds configuration file paths, opens database
 * connections under an impersonated identity, removes a reference's workflow records in one
 * transaction, and queues a pending service entry. The path lookup reads the local machine
 * registry, and error text comes from an embedded resource set. The database helpers work either
 * on a plain SqlConnection or on the connection and transaction held by a workflow context.
 * DeleteWorkflows gathers process IDs first, then deletes dependent rows before the processes
 * themselves, and commits only if every statement succeeds.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Win32;
using System.Resources;
using System.Reflection;
using ZenteVex.SVCore;
using System.Data.SqlClient;
using System.IO;
using System.Collections;
using ZenteVex.WorkFlow;

namespace ZenteVex.Admin.Operation
{
	public class OperationCommon
	{
        /// <summary>
        /// Resource set embedded in the executing assembly, shared by all instances for localized
        /// messages.
        /// </summary>
        private static ResourceManager rm = new ResourceManager("SVAdmin.SVAdm", Assembly.GetExecutingAssembly());

		/// <summary>
		/// Always throws, with the localized Common.InstallationError text as the message.
		/// </summary>
		private void ThrowException()
		{
			throw new Exception(rm.GetString("Common.InstallationError"));
		}

		/// <summary>
		/// A non-empty cf becomes the only entry. Otherwise paths come from the registry subkey
		/// named by the CurrentVersion value under the local machine's software key. The list is
		/// empty, not null, when any key or value on that path is missing.
		/// </summary>
		protected IList GetConfigFiles(string cf, bool all)
		{
			ArrayList theStringList = new ArrayList();

			if ((cf != null) && (cf.Length > 0))
			{
				theStringList.Add(cf);
			}
			else
			{
				RegistryKey theKey = Registry.LocalMachine.OpenSubKey("Software\\ZenteVex");
				if (theKey != null)
				{
					object value = theKey.GetValue("CurrentVersion");
					if (value != null)
					{
						RegistryKey subKey = theKey.OpenSubKey((string)value);
						if (subKey != null)
						{
							if (all)
							{
								// Reads ConfigFile0, ConfigFile1 and so on in order until one is
								// missing or empty, so a gap ends the list. If ConfigFile0 and
								// ConfigFile2 exist but ConfigFile1 does not, only ConfigFile0 is
								// returned.
								int index = 0;
								while (true)
								{
									string aConfigFileName = (string)subKey.GetValue("ConfigFile" + index.ToString());
									if ((aConfigFileName == null) || (aConfigFileName.Length <= 0)) break;
                                    theStringList.Add(aConfigFileName);
									index++;
								}
							}
							else
							{
								// Without all, only the single unnumbered ConfigFile value is
								// read.
								string aConfigFileName = (string)subKey.GetValue("ConfigFile");
								if ((aConfigFileName != null) && (aConfigFileName.Length > 0))
								{
                                    theStringList.Add(aConfigFileName);
								}
							}
						}
					}
				}
			}

			return theStringList;
		}

		/// <summary>
		/// The connection is opened while the configuration's database impersonator is in effect,
		/// so the login uses that identity. Impersonation ends once Open returns. The caller owns
		/// the open connection and must release it, for example through CloseConnection.
		/// </summary>
		public SqlConnection OpenConnection(IGlobalConfiguration theConfiguration)
		{
			SqlConnection conn = null;

			using (SVCoreUtility.GetDatabaseImpersonator(theConfiguration))
			{
				conn = new SqlConnection(theConfiguration.GetValue("SqlConnection"));
				conn.Open();
			}

			return conn;
		}

		public void CloseConnection(SqlConnection theConnection)
		{
			// Accepts null so callers can pass a connection that was never opened.
			if (theConnection != null)
			{
				theConnection.Close();
			}
		}

		/**
		 * Deletes the workflows and the related records of the given reference.
		 */
		public void DeleteWorkflows(WFContext theContext, String theReferenceId)
		{
			// Passing null as the second reference turns off every ReferenceId2 filter in the
			// overload below.
			DeleteWorkflows(theContext, theReferenceId, null);
		}

        /// <summary>
        /// Everything runs on the context's connection inside a transaction begun here. On any
        /// exception the error is written to the console and the transaction is rolled back. The
        /// exception is not rethrown, so the caller gets no failure signal from this call.
        /// </summary>
        public void DeleteWorkflows(WFContext theContext, String theReferenceId, String theReferenceId2)
        {

            ArrayList itemsToDelete = new ArrayList();

            string sql = "select ID from WFProcess where ReferenceId = @ReferenceId";
            // A null or empty second reference is handled exactly like an absent one.
            if ((theReferenceId2 != null) && (theReferenceId2.Length > 0))
            {
                sql += " and ReferenceId2 = @ReferenceId2";
            }
            SqlDataReader reader = null;
            try
            {
                theContext.beginTransaction();

                SqlCommand cmd = new SqlCommand(sql, theContext.getConn());
                cmd.Transaction = theContext.getTransaction();
                // A null reference is sent as an empty string, so it matches rows whose
                // ReferenceId is empty.
                cmd.Parameters.AddWithValue("@ReferenceId", theReferenceId ?? String.Empty);
                if ((theReferenceId2 != null) && (theReferenceId2.Length > 0))
                {
                    cmd.Parameters.AddWithValue("@ReferenceId2", theReferenceId2);
                }
                reader = cmd.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        int i = reader.GetOrdinal("ID");
                        long id = reader.GetInt64(i);
                        itemsToDelete.Add(id);
                    }
                }
                // The reader must be closed before the same connection runs the deletes, since a
                // SqlConnection normally allows only one open reader. Setting it to null keeps the
                // finally block from closing it twice.
                reader.Close();
                reader = null;

                //
                // Delete items that are connected only to ReferenceId
                //
                sql = "delete from SVAssignment where ReferenceId = @ReferenceId";
                // These three deletes reuse the command and its parameters but filter only on
                // @ReferenceId. They therefore remove rows for the whole reference even when a
                // second reference was given.
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
                sql = "delete from SVEvent where ReferenceId = @ReferenceId";
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
                sql = "delete from SVItemProperty where ReferenceId = @ReferenceId and Type != 'ItemData'";
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
                //
                // Delete ItemData properties. However, note that ItemData also has a 'V' column,
                // reserved for ReferenceId2.
                //
                sql = "delete from SVItemProperty where ReferenceId = @ReferenceId and Type = 'ItemData'";
                // For ItemData rows, a second reference narrows the delete through the V column.
                if ((theReferenceId2 != null) && (theReferenceId2.Length > 0))
                {
                    sql += " and V = @ReferenceId2";
                }
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();

                if (itemsToDelete.Count > 0)
                {
                    StringWriter writer = new StringWriter();
                    writer.Write("(");
                    // The flag starts false and becomes true after the first id, so a comma
                    // precedes every id except the first. For example, ids 5 and 9 give "(5,9)".
                    bool first = false;
                    foreach (long id in itemsToDelete)
                    {
                        if (first)
                        {
                            writer.Write(",");
                        }
                        first = true;
                        writer.Write(id);
                    }
                    writer.Write(")");
                    writer.Close();
                    String idSet = writer.ToString();
                    //
                    // Delete items that are connected to ProcId
                    //
                    sql = "delete from WFAssignment where ProcessId in " + idSet;
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();
                    sql = "delete from WFPerformer where ProcId in " + idSet;
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();
                    sql = "delete from WFPerformer where OriginalProcId in " + idSet;
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();

                    sql = "delete from WFAttribute where ProcId in " + idSet;
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();
                    //
                    // Delete process records
                    //
                    sql = "delete from WFProcess where Id in " + idSet;
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();
                }
                theContext.commitTransaction();
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception thrown: {0}", e);
                theContext.rollBackTransaction();
            }
            finally
            {
                // Closes the reader only when the exception happened while it was still open.
                if (reader != null)
                {
                    reader.Close();
                }
            }
        }

        /// <summary>
        /// Inserts one SVSERVICE row with the pending status, in its own transaction on the given
        /// connection. That connection must already be open and have no other active transaction.
        /// On failure the insert is rolled back and the exception rethrown.
        /// </summary>
        protected void InsertServiceEntry(SqlConnection theConnection, DateTime theStartDateTime, string theType,
            string theXml, string theAssemblyName, string theClassName)
        {
            string insert = "INSERT INTO SVSERVICE (StartDate, Type, Status, Xml, AssemblyName, ClassName) " +
                "VALUES(@StartDate, @Type, @Status, @Xml, @AssemblyName, @ClassName)";
            SqlTransaction trans = null;
            try
            {
                trans = theConnection.BeginTransaction();

                SqlCommand cmd = new SqlCommand(insert, theConnection);
                cmd.Transaction = trans;
                cmd.Parameters.Add("@StartDate", theStartDateTime);
                cmd.Parameters.Add("@Type", theType);
                cmd.Parameters.Add("@Status", ZenteVex.Service.SVService.STATUS_PENDING);
                cmd.Parameters.Add("@Xml", theXml);
                cmd.Parameters.Add("@AssemblyName", theAssemblyName);
                cmd.Parameters.Add("@ClassName", theClassName);
                cmd.ExecuteNonQuery();

                trans.Commit();
            }
            catch (Exception e)
            {
                trans.Rollback();
                throw e;
            }
        }
	}
}

/*
 * Stores, updates, reads and deletes rows of the SVPREUPLOAD table, each holding a
 * ProcessRouteInfo serialized to XML and keyed by a web GUID (the Context column) and a file URL.
 * Add and Update open a workflow context for the site and web GUIDs carried by the info, and they
 * begin and commit their own transaction, rolling back on failure. The remove and single-get
 * methods come in pairs: one overload opens a context from a web URL and hands it to the other,
 * which runs the SQL on that context. GetPreUploadEntries reads every row, or only older ones, and
 * deserializes each.
 */
namespace ZenteVex.SharePoint.Impl {
	using System;
	using System.Collections;
	using System.Data;
	using System.Data.SqlClient;
	using System.IO;
	using System.Reflection;
	using System.Xml.Serialization;
	
	using ZenteVex.Core;
	using ZenteVex.SharePoint.Impl;
	using ZenteVex.SVCore;
	using ZenteVex.WorkFlow;
	using Microsoft.SharePoint;
	using Microsoft.SharePoint.Administration;
	using ZenteVex.Model;

	public class DataSource {
		private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

		/// <summary>
		/// Serializes the info and inserts it as a new row; nothing here checks for an existing row
		/// with the same web GUID and file URL, and the single-entry reader picks the newest by
		/// CreatedDate when several match.
		/// </summary>
		public static void AddPreUploadEntry(ProcessRouteInfo theProcessRouteInfo) {
			trace_logger.Entering();
			try {
				XmlSerializer xs = new XmlSerializer(typeof(ProcessRouteInfo));
				TextWriter tw = new StringWriter();
				xs.Serialize(tw, theProcessRouteInfo);
				tw.Close();
				String xml = tw.ToString();

				if (logger.IsDebugEnabled) {
					logger.Debug("About to store the following ProcessRouteInfo in the preupload table: \r\n" + xml);
					logger.Debug("Context: {0}", theProcessRouteInfo.WebGuid);
					logger.Debug("File: {0}", theProcessRouteInfo.FileUrl);
				}

				logger.Info("About to store the ProcessRouteInfo.");

				// Guid construction throws if SiteGuid or WebGuid is null or not in GUID format;
				// this happens before any database work and lands in the outer catch.
				SVConfigurationContext configurationContext = new SVConfigurationContext(new Guid(theProcessRouteInfo.SiteGuid), new Guid(theProcessRouteInfo.WebGuid));

				using (ContextWrapper wrapper = SVUtility.GetContextWrapper(configurationContext)) {
					WFContext theContext = wrapper.GetContext();

					String query = "insert into SVPREUPLOAD (Context, FileUrl, Xml, CreatedDate) VALUES (@Context, @File, @Xml, @CreatedDate)";
					SqlConnection connection = theContext.getConn();
					SqlCommand cmd = new SqlCommand(query, connection);

					// The transaction is begun on the context and attached to the command before
					// executing; on any failure it is rolled back and the exception rethrown, so
					// the outer catch logs it a second time.
					theContext.beginTransaction();
					try {
						cmd.Transaction = theContext.getTransaction();
						cmd.Parameters.Add("@Context", theProcessRouteInfo.WebGuid);
						cmd.Parameters.Add("@File", theProcessRouteInfo.FileUrl);
						cmd.Parameters.Add("@Xml", xml);
						// CreatedDate is local server time, the same clock that
						// GetPreUploadEntries compares its cutoff date against.
						cmd.Parameters.Add("@CreatedDate", DateTime.Now);

						cmd.ExecuteNonQuery();

						theContext.commitTransaction();
					}
					catch (Exception e) {
						theContext.rollBackTransaction();
						logger.Error("ZenteVex.SharePoint.Impl.DataSource.AddPreUploadEntry threw an exception: " + e.ToString());
						throw e;
					}

					logger.Info("Stored the ProcessRouteInfo.");
				}
			}
			catch (Exception ex) {
				logger.Error("ZenteVex.SharePoint.Impl.DataSource.AddPreUploadEntry threw an exception: " + ex.ToString());
				throw ex;
			}
			
			trace_logger.Exiting();
		}

		/// <summary>
		/// Rewrites the Xml column of every row whose Context and FileUrl match the info's WebGuid
		/// and FileUrl; when none match, zero rows change and no error is raised, so this never
		/// creates an entry.
		/// </summary>
		public static void UpdatePreUploadEntry(ProcessRouteInfo theProcessRouteInfo) {
			trace_logger.Entering();
			try {
				XmlSerializer xs = new XmlSerializer(typeof(ProcessRouteInfo));
				TextWriter tw = new StringWriter();
				xs.Serialize(tw, theProcessRouteInfo);
				tw.Close();
				String xml = tw.ToString();

				if (logger.IsDebugEnabled) {
					logger.Debug("About to store the following ProcessRouteInfo in the preupload table: \r\n" + xml);
					logger.Debug("Context: {0}", theProcessRouteInfo.WebGuid);
					logger.Debug("File: {0}", theProcessRouteInfo.FileUrl);
				}

				logger.Info("About to store the ProcessRouteInfo.");

				SVConfigurationContext configurationContext = new SVConfigurationContext(new Guid(theProcessRouteInfo.SiteGuid), new Guid(theProcessRouteInfo.WebGuid));

				using (ContextWrapper wrapper = SVUtility.GetContextWrapper(configurationContext)) {
					WFContext theContext = wrapper.GetContext();

					String query = "update SVPREUPLOAD set Xml = @Xml where Context = @Context and FileUrl = @File";
					SqlConnection connection = theContext.getConn();
					SqlCommand cmd = new SqlCommand(query, connection);

					theContext.beginTransaction();
					try {
						cmd.Transaction = theContext.getTransaction();
						cmd.Parameters.Add("@Xml", xml);
						cmd.Parameters.Add("@Context", theProcessRouteInfo.WebGuid ?? "");
						cmd.Parameters.Add("@File", theProcessRouteInfo.FileUrl ?? "");

						cmd.ExecuteNonQuery();

						theContext.commitTransaction();
					}
					catch (Exception e) {
						theContext.rollBackTransaction();
						logger.Error("Exception thrown: " + e.ToString());
						throw e;
					}

					logger.Info("Stored the ProcessRouteInfo.");
				}
			}
			catch (Exception ex) {
				logger.Error("ZenteVex.SharePoint.Impl.DataSource.AddPreUploadEntry threw an exception: " + ex.ToString());
				throw ex;
			}
			
			trace_logger.Exiting();
		}
		
		/// <summary>
		/// Opens a context from the web URL and delegates; the wrapper is disposed when the using
		/// block ends, after the delete has run.
		/// </summary>
		public static void RemovePreUploadEntry(String theWebGuid, String theFileUrl, String theWebUrl) {
			trace_logger.Entering();

			SVConfigurationContext configurationContext = new SVConfigurationContext(theWebUrl);

			using (ContextWrapper wrapper = SVUtility.GetContextWrapper(configurationContext)) {
				WFContext theContext = wrapper.GetContext();

				RemovePreUploadEntry(theContext, theWebGuid, theFileUrl);
			}

			trace_logger.Exiting();
		}

		/// <summary>
		/// Enlists the delete in whatever transaction the context currently holds and neither
		/// begins nor commits one, so commit or rollback is up to the caller that owns the context.
		/// Null keys are sent as empty strings.
		/// </summary>
		public static void RemovePreUploadEntry(WFContext theContext, String theWebGuid, String theFileUrl) {
			trace_logger.Entering();

			try {
				if (logger.IsDebugEnabled) {
					logger.Debug("About to delete the preupload entry with (WebGuid='" + theWebGuid + "',FileUrl='" + theFileUrl + "')");
				}

				logger.Info("About to delete the preupload entry.");

				String query = "delete from SVPREUPLOAD where Context = @Context AND FileUrl = @File";
				SqlConnection connection = theContext.getConn();
				SqlCommand cmd = new SqlCommand(query, connection);
				cmd.Transaction = theContext.getTransaction();
				cmd.Parameters.Add("@Context", theWebGuid ?? "");
				cmd.Parameters.Add("@File", theFileUrl ?? "");

				cmd.ExecuteNonQuery();

				logger.Info("Deleted the preupload entry.");
			}
			catch (Exception e) {
				logger.Error("Exception thrown: " + e.ToString());
				throw e;
			}

			trace_logger.Exiting();
		}

		/// <summary>
		/// Passes an empty web URL to the three-string overload; a string literal binds to the
		/// String parameter rather than to the WFContext one.
		/// </summary>
		public static ProcessRouteInfo GetPreUploadEntry(String theWebGuid, String theFileUrl) {
			trace_logger.Entering();

			ProcessRouteInfo returnValue = GetPreUploadEntry("", theWebGuid, theFileUrl);
			
			trace_logger.Exiting();
			return returnValue;
		}

		/// <summary>
		/// Reads matching rows newest first by CreatedDate and deserializes only the first, so with
		/// duplicate keys the latest entry wins; when no row matches it returns null.
		/// </summary>
		public static ProcessRouteInfo GetPreUploadEntry(WFContext theContext, String theWebGuid, String theFileUrl) {
			trace_logger.Entering();

			ProcessRouteInfo returnValue = null;

			try {
				if (logger.IsDebugEnabled) {
					logger.Debug("About to retrieve the preupload entry with (WebGuid='" + theWebGuid + "',FileUrl='" + theFileUrl + "')");
				}

				logger.Info("About to retrieve the preupload entry.");

				String xml = "";
				String query = "select Xml from SVPREUPLOAD where Context = @Context AND FileUrl = @File order by CreatedDate desc";

				if (logger.IsDebugEnabled) {
					logger.Debug("Query: {0}", query);
				}

				SqlConnection connection = theContext.getConn();
				SqlCommand cmd = new SqlCommand(query, connection);
				cmd.Parameters.Add("@Context", theWebGuid ?? "");
				cmd.Parameters.Add("@File", theFileUrl ?? "");

				SqlDataReader reader = cmd.ExecuteReader();
				if (reader.Read()) {
					logger.Info("Retrieved the preupload entry.");

					int xmlColumn = reader.GetOrdinal("Xml");
					xml = reader.GetString(xmlColumn);
					
					StringReader sr = new StringReader(xml);
					XmlSerializer xs = new XmlSerializer(typeof(ProcessRouteInfo));
					returnValue = (ProcessRouteInfo) xs.Deserialize(sr);
				}
				else {
					logger.Info("DID NOT retrieve the preupload entry.");
				}

				// The reader is closed before the debug log of the XML, which is still empty when
				// nothing was found.
				reader.Close();

				if (logger.IsDebugEnabled) {
					logger.Debug("Retrieved the following ProcessRouteInfo:\r\n" + xml);
				}
			}
			catch (Exception e) {
				logger.Error("Exception thrown: " + e.ToString());
				throw e;
			}
			
			trace_logger.Exiting();

			return returnValue;
		}

		/// <summary>
		/// Runs the context-based lookup inside a wrapper opened from the web URL, so the wrapper
		/// is disposed even when the lookup throws; errors are logged here and rethrown.
		/// </summary>
		public static ProcessRouteInfo GetPreUploadEntry(String theWebUrl, String theWebGuid, String theFileUrl) {
			trace_logger.Entering();

			ProcessRouteInfo returnValue = null;

			try {
				if (logger.IsDebugEnabled) {
					logger.Debug("About to retrieve the preupload entry with (WebGuid='" + theWebGuid + "',FileUrl='" + theFileUrl + "')");
				}

				logger.Info("About to retrieve the preupload entry.");
				
				using (ContextWrapper wrapper = SVUtility.GetContextWrapper(theWebUrl)) {
					WFContext theContext = wrapper.GetContext();

					returnValue = GetPreUploadEntry(theContext, theWebGuid, theFileUrl);
				}

				logger.Info("Retrieved the preupload entry.");
			}
			catch (Exception ex) {
				logger.Error("ZenteVex.SharePoint.Impl.DataSource.GetPreUploadEntry threw an exception: " + ex.ToString());
				throw ex;
			}
			
			trace_logger.Exiting();

			return returnValue;
		}

		/// <summary>
		/// Returns the deserialized entries created before theDate, or every entry when theDate is
		/// DateTime.MinValue, which acts as "no cutoff"; with no rows the list is empty, not null.
		/// </summary>
		public static IList GetPreUploadEntries(DateTime theDate, String theWebUrl) {
			trace_logger.Entering();

			ArrayList returnValue = new ArrayList();
			
			try {
				
				bool logDebug = logger.IsDebugEnabled;
				if (logDebug) {
					logger.Debug("About to retrieve the preupload entries with (CreatedDate < " + theDate.ToString() + ")");
				}

				logger.Info("About to retrieve the preupload entries.");

				ArrayList xmlDocs = new ArrayList();
				
				SVConfigurationContext configurationContext = new SVConfigurationContext(theWebUrl);

				using (ContextWrapper wrapper = SVUtility.GetContextWrapper(configurationContext)) {
					WFContext theContext = wrapper.GetContext();

					String query = "select * from SVPREUPLOAD";

					// Example: DateTime.MinValue leaves the query as "select * from SVPREUPLOAD"
					// with no parameter, while any other date appends the where clause and binds
					// @CreatedDate in the matching check below, so the two checks must stay in
					// step.
					if (theDate != DateTime.MinValue) {
						query += " where CreatedDate < @CreatedDate";
					}

					SqlConnection connection = theContext.getConn();
					SqlCommand cmd = new SqlCommand(query, connection);

					if (theDate != DateTime.MinValue) {
						cmd.Parameters.Add("@CreatedDate", theDate);
					}

					SqlDataReader reader = cmd.ExecuteReader();
					if (reader.HasRows) {
						XmlSerializer xs = new XmlSerializer(typeof(ProcessRouteInfo));

						// Read data.
						while (reader.Read()) {
							// Each row's XML goes through one shared serializer; a row that fails
							// to deserialize aborts the whole call through the catch below, and
							// the entries read so far are discarded.
							int xmlColumn = reader.GetOrdinal("Xml");
							String xml = reader.GetString(xmlColumn);
							// Raw XML is kept only when debug logging is on and is logged after
							// the reader is closed, each index matching its entry's position in
							// the returned list.
							if (logDebug) {
								xmlDocs.Add(xml);
							}

							StringReader sr = new StringReader(xml);
							ProcessRouteInfo pri = (ProcessRouteInfo) xs.Deserialize(sr);
						
							returnValue.Add(pri);
						}
					}

					// Close reader.
					reader.Close();
				}

				logger.Info("Retrieved the preupload entries.");

				if (logDebug) {
					for (int i = 0; i < xmlDocs.Count; i++) {
						String xml = (String) xmlDocs[i];
						logger.Debug("Retrieved the following ProcessRouteInfo at index " + i + ":\r\n" + xml);
					}
				}
			}
			catch (Exception ex) {
				logger.Error("ZenteVex.SharePoint.Impl.DataSource.GetPreUploadEntry threw an exception: " + ex.ToString());
				throw ex;
			}
			
			trace_logger.Exiting();

			return returnValue;
		}
	}
}

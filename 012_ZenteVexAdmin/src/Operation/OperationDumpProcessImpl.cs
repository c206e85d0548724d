/*
 * Reads the rows tied to one workflow reference id from the SV and WF tables, plus every
 * WFDelegation row, and writes them into a single SVProcessDump XML document together with the XML
 * of the matching SharePoint list item. Each table is read with one shared parameterized command
 * inside the context's transaction. It is serialized with DataTable.WriteXml and embedded as
 * escaped text under an element named after the table. The WFProcDef query supplies the two ids
 * that locate the SharePoint site and web, so it must run before the list item step. The finished
 * document goes to the given file or, without one, to the console.
 */
namespace ZenteVex.Admin.Operation {
	using System;
	using System.IO;
	using System.Xml;
	using System.Data;
	using System.Data.SqlClient;

	using Microsoft.SharePoint;

	using ZenteVex.SVCore;
	using ZenteVex.SharePoint.Impl;
	using ZenteVex.WorkFlow;
	using ZenteVex.SharePoint;

	public class OperationDumpProcessImpl : OperationCommon, IOperation {
		/// <summary>
		/// Settings passed to SVUtility.GetContextWrapper to open the workflow context and its
		/// database connection.
		/// </summary>
		private SVConfigurationContext configurationContext;
		/// <summary>
		/// Shared by all queries and also split by position to find the SharePoint list and item,
		/// so it is expected to hold a 36-character list GUID, one separator character, then the
		/// numeric item id.
		/// </summary>
		private String referenceId;
		/// <summary>
		/// Output path; null or empty sends the dump to the console instead.
		/// </summary>
		private String file;
		
		public OperationDumpProcessImpl(SVConfigurationContext theConfigurationContext, String theFile, String theReferenceId) {
			this.configurationContext = theConfigurationContext;
			this.file = theFile;
			this.referenceId = theReferenceId;
		}
		
		public void Execute() {
			// The wrapper is disposed when Execute returns, including after an exception caught
			// below.
			using (ContextWrapper cw = SharePoint.Impl.SVUtility.GetContextWrapper(configurationContext)) {
				WFContext context = cw.GetContext();
				// The command built below is bound to this transaction, so every read happens
				// inside it.
				context.beginTransaction();
				
				try {
					////////////////////////////
					//	Create the XML Document
					////////////////////////////
					StringWriter docWriter = new StringWriter();
					// The whole dump is buffered in memory in docWriter and only written out once
					// it is complete.
					XmlTextWriter writer = new XmlTextWriter(docWriter);
					// Root element; each table below becomes one child element whose text is that
					// table's own XML, which OperationLoadProcessImpl finds again by the same
					// element names.
					writer.WriteStartElement("SVProcessDump");
					
					///////////////////////
					// Create a SQL helper

                    SqlConnection dbConnection = context.getConn();
					// One command object is reused for every query: only CommandText changes, and
					// the @referenceId parameter added once stays attached for all of them.
					SqlCommand command = new SqlCommand();
					command.Connection = dbConnection;
					command.CommandType = CommandType.Text;		
					command.Transaction = context.getTransaction();
					// A null reference id is sent as DBNull, because a parameter whose value is
					// null is not supplied to the server at all.
					command.Parameters.AddWithValue("@referenceId", (object) referenceId ?? DBNull.Value);
					
					// Filled from the first WFProcDef row and needed to open the SharePoint site
					// and web; both stay null if no WFProcDef row matches.
					String defId = null;
					String submissionId = null;
					
					///////////////////////
					// SVEvent
					///////////////////////
					Console.WriteLine("");
					Console.WriteLine("Working on table SVEvent...");
					
					// These rows are matched directly through their own ReferenceId column.
					command.CommandText = "select * from svevent where referenceid = @referenceId";						
					SqlDataAdapter svEventAdapter = new SqlDataAdapter(command);
					DataSet svEventDataSet = new DataSet();
					// Fill names the single result table "Table" inside a DataSet named
					// "NewDataSet", which is why the loader looks for /NewDataSet/Table.
					svEventAdapter.Fill(svEventDataSet);
					
					DataTable svEventDataTable = svEventDataSet.Tables[0];
					
					StringWriter svEventDataTableStringWriter = new StringWriter();
					// WriteXml leaves out columns whose value is DBNull, so each row element lists
					// only its non-null columns.
					svEventDataTable.WriteXml(svEventDataTableStringWriter);
					svEventDataTableStringWriter.Close();
					
					writer.WriteStartElement("SVEvent");
					// WriteString escapes the table XML, so it is stored as text rather than as
					// child elements and must be parsed again when read back.
					writer.WriteString(svEventDataTableStringWriter.ToString());
					writer.WriteEndElement();

					///////////////////////
					// SVItemProperty
					///////////////////////
					Console.WriteLine("");
					Console.WriteLine("Working on table SVItemProperty...");
					
					command.CommandText = "select * from svitemproperty where referenceid = @referenceId";						
					SqlDataAdapter svItemPropertyAdapter = new SqlDataAdapter(command);
					DataSet svItemPropertyDataSet = new DataSet();
					svItemPropertyAdapter.Fill(svItemPropertyDataSet);
					
					DataTable svItemPropertyDataTable = svItemPropertyDataSet.Tables[0];
					
					StringWriter svItemPropertyDataTableStringWriter = new StringWriter();
					svItemPropertyDataTable.WriteXml(svItemPropertyDataTableStringWriter);
					svItemPropertyDataTableStringWriter.Close();
					
					writer.WriteStartElement("SVItemProperty");
					writer.WriteString(svItemPropertyDataTableStringWriter.ToString());
					writer.WriteEndElement();

					///////////////////////
					// WFActDef
					///////////////////////
					Console.WriteLine("");
					Console.WriteLine("Working on table WFActDef...");
					
					// Definition tables have no ReferenceId, so they are reached from WFProcess
					// through DefID to the process definition and then to rows whose ProcId points
					// at that definition.
					command.CommandText = "select w.* from WFActDef w inner join WFProcDef d on d.ID = w.ProcId inner join WFProcess p on p.DefID = d.ID where p.ReferenceId = @referenceId";						
					SqlDataAdapter wfActDefAdapter = new SqlDataAdapter(command);
					DataSet wfActDefDataSet = new DataSet();
					wfActDefAdapter.Fill(wfActDefDataSet);
					
					DataTable wfActDefDataTable = wfActDefDataSet.Tables[0];
					
					StringWriter wfActDefDataTableStringWriter = new StringWriter();
					wfActDefDataTable.WriteXml(wfActDefDataTableStringWriter);
					wfActDefDataTableStringWriter.Close();
					
					writer.WriteStartElement("WFActDef");
					writer.WriteString(wfActDefDataTableStringWriter.ToString());
					writer.WriteEndElement();

					///////////////////////
					// WFActorGroup
					///////////////////////
					Console.WriteLine("");
					Console.WriteLine("Working on table WFActorGroup...");
					
					command.CommandText = "select g.* from WFActorGroup g inner join WFProcDef d on d.ID = g.ProcessDefId inner join WFProcess p on p.DefID = d.ID where p.ReferenceId = @referenceId";						
					SqlDataAdapter wfActorGroupAdapter = new SqlDataAdapter(command);
					DataSet wfActorGroupDataSet = new DataSet();
					wfActorGroupAdapter.Fill(wfActorGroupDataSet);
					
					DataTable wfActorGroupDataTable = wfActorGroupDataSet.Tables[0];
					
					StringWriter wfActorGroupDataTableStringWriter = new StringWriter();
					wfActorGroupDataTable.WriteXml(wfActorGroupDataTableStringWriter);
					wfActorGroupDataTableStringWriter.Close();
					
					writer.WriteStartElement("WFActorGroup");
					writer.WriteString(wfActorGroupDataTableStringWriter.ToString());
					writer.WriteEndElement();

					///////////////////////
					// WFAssignment
					///////////////////////
					Console.WriteLine("");
					Console.WriteLine("Working on table WFAssignment...");
					
					// Per-instance rows join on the process instance's ID rather than on its
					// definition.
					command.CommandText = "select a.* from WFAssignment a inner join WFProcess p on p.ID = a.ProcessId where p.ReferenceId = @referenceId";						
					SqlDataAdapter wfAssignmentAdapter = new SqlDataAdapter(command);
					DataSet wfAssignmentDataSet = new DataSet();
					wfAssignmentAdapter.Fill(wfAssignmentDataSet);
					
					DataTable wfAssignmentDataTable = wfAssignmentDataSet.Tables[0];
					
					StringWriter wfAssignmentDataTableStringWriter = new StringWriter();
					wfAssignmentDataTable.WriteXml(wfAssignmentDataTableStringWriter);
					wfAssignmentDataTableStringWriter.Close();
					
					writer.WriteStartElement("WFAssignment");
					writer.WriteString(wfAssignmentDataTableStringWriter.ToString());
					writer.WriteEndElement();

					///////////////////////
					// WFDelegation
					///////////////////////
					Console.WriteLine("");
					Console.WriteLine("Working on table WFDelegation...");
					
					// Not filtered by reference: every WFDelegation row is dumped, and this query
					// does not use the @referenceId parameter.
					command.CommandText = "select * from WFDelegation";						
					SqlDataAdapter wFDelegationAdapter = new SqlDataAdapter(command);
					DataSet wFDelegationDataSet = new DataSet();
					wFDelegationAdapter.Fill(wFDelegationDataSet);
					
					DataTable wFDelegationDataTable = wFDelegationDataSet.Tables[0];
					
					StringWriter wFDelegationDataTableStringWriter = new StringWriter();
					wFDelegationDataTable.WriteXml(wFDelegationDataTableStringWriter);
					wFDelegationDataTableStringWriter.Close();
					
					writer.WriteStartElement("WFDelegation");
					writer.WriteString(wFDelegationDataTableStringWriter.ToString());
					writer.WriteEndElement();

					///////////////////////
					// WFPerformer
					///////////////////////
					Console.WriteLine("");
					Console.WriteLine("Working on table WFPerformer...");
					
					command.CommandText = "select p1.* from WFPerformer p1 inner join WFProcess p on p.ID = p1.ProcId where p.ReferenceId = @referenceId";						
					SqlDataAdapter wfPerformerAdapter = new SqlDataAdapter(command);
					DataSet wfPerformerDataSet = new DataSet();
					wfPerformerAdapter.Fill(wfPerformerDataSet);
					
					DataTable wfPerformerDataTable = wfPerformerDataSet.Tables[0];
					
					StringWriter wfPerformerDataTableStringWriter = new StringWriter();
					wfPerformerDataTable.WriteXml(wfPerformerDataTableStringWriter);
					wfPerformerDataTableStringWriter.Close();
					
					writer.WriteStartElement("WFPerformer");
					writer.WriteString(wfPerformerDataTableStringWriter.ToString());
					writer.WriteEndElement();

					///////////////////////
					// WFPerformerDef
					///////////////////////
					Console.WriteLine("");
					Console.WriteLine("Working on table WFPerformerDef...");
					
					// Same definition-level join as WFActDef, here through the ProcDefId column.
					command.CommandText = "select pd.* from WFPerformerDef pd inner join WFProcDef d on d.ID = pd.ProcDefId inner join WFProcess p on p.DefID = d.ID where p.ReferenceId = @referenceId";						
					SqlDataAdapter wfPerformerDefAdapter = new SqlDataAdapter(command);
					DataSet wfPerformerDefDataSet = new DataSet();
					wfPerformerDefAdapter.Fill(wfPerformerDefDataSet);
					
					DataTable wfPerformerDefDataTable = wfPerformerDefDataSet.Tables[0];
					
					StringWriter wfPerformerDefDataTableStringWriter = new StringWriter();
					wfPerformerDefDataTable.WriteXml(wfPerformerDefDataTableStringWriter);
					wfPerformerDefDataTableStringWriter.Close();
					
					writer.WriteStartElement("WFPerformerDef");
					writer.WriteString(wfPerformerDefDataTableStringWriter.ToString());
					writer.WriteEndElement();

					///////////////////////
					// WFProcDef
					///////////////////////
					Console.WriteLine("");
					Console.WriteLine("Working on table WFProcDef...");
					
					// If several WFProcess rows share the reference id and the same definition,
					// the join returns that definition once per process row.
					command.CommandText = "select d.* from WFProcDef d inner join WFProcess p on p.DefID = d.ID where p.ReferenceId = @referenceId";
										
					SqlDataAdapter wfProcDefAdapter = new SqlDataAdapter(command);
					DataSet wfProcDefDataSet = new DataSet();
					wfProcDefAdapter.Fill(wfProcDefDataSet);
					
					DataTable wfProcDefDataTable = wfProcDefDataSet.Tables[0];
					
					StringWriter wfProcDefDataTableStringWriter = new StringWriter();
					wfProcDefDataTable.WriteXml(wfProcDefDataTableStringWriter);
					wfProcDefDataTableStringWriter.Close();
					
					writer.WriteStartElement("WFProcDef");
					writer.WriteString(wfProcDefDataTableStringWriter.ToString());
					writer.WriteEndElement();
					
					// Only the first row is read, and with no row both ids stay null. A DBNull in
					// Context or Context2 fails the string cast and sends control to the outer
					// catch.
					if (wfProcDefDataTable.Rows.Count > 0) {
						defId = (String) wfProcDefDataTable.Rows[0]["Context"];
						submissionId = (String) wfProcDefDataTable.Rows[0]["Context2"];
					}
				
					///////////////////////
					// WFProcess
					///////////////////////
					Console.WriteLine("");
					Console.WriteLine("Working on table WFProcess...");
					
					command.CommandText = "select p.* from WFProcess p where p.ReferenceId = @referenceId";						
					SqlDataAdapter wfProcessAdapter = new SqlDataAdapter(command);
					DataSet wfProcessDataSet = new DataSet();
					wfProcessAdapter.Fill(wfProcessDataSet);
					
					DataTable wfProcessDataTable = wfProcessDataSet.Tables[0];
					
					StringWriter wfProcessDataTableStringWriter = new StringWriter();
					wfProcessDataTable.WriteXml(wfProcessDataTableStringWriter);
					wfProcessDataTableStringWriter.Close();
					
					writer.WriteStartElement("WFProcess");
					writer.WriteString(wfProcessDataTableStringWriter.ToString());
					writer.WriteEndElement();

					///////////////////////
					// WFTransDef
					///////////////////////
					Console.WriteLine("");
					Console.WriteLine("Working on table WFTransDef...");
					
					command.CommandText = "select t.* from WFTransDef t inner join WFProcDef d on d.ID = t.ProcID inner join WFProcess p on p.DefID = d.ID where p.ReferenceId = @referenceId";						
					SqlDataAdapter wfTransDefAdapter = new SqlDataAdapter(command);
					DataSet wfTransDefDataSet = new DataSet();
					wfTransDefAdapter.Fill(wfTransDefDataSet);
					
					DataTable wfTransDefDataTable = wfTransDefDataSet.Tables[0];
					
					StringWriter wfTransDefDataTableStringWriter = new StringWriter();
					wfTransDefDataTable.WriteXml(wfTransDefDataTableStringWriter);
					wfTransDefDataTableStringWriter.Close();
					
					writer.WriteStartElement("WFTransDef");
					writer.WriteString(wfTransDefDataTableStringWriter.ToString());
					writer.WriteEndElement();

					///////////////////////
					// SPListItem XML
					///////////////////////
					try {
						Console.WriteLine("");
						Console.WriteLine("Working on the SharePoint list item...");

						// Context2 goes in as the first argument and Context as the second. Null
						// ids make the Guid constructor throw, and the catch below absorbs that.
						using (SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(new Guid(submissionId), new Guid(defId))) {
							SPSite submitSite = siteWebPair.Site;
							SPWeb submitWeb = siteWebPair.Web;
							
							// The first 36 characters are the list GUID. Character 36 is skipped
							// as a separator, and the rest is parsed as the item id, so a suffix
							// of 42 selects item 42.
							String absReferenceId = referenceId.Substring(0, 36);
							SPList submitList = submitWeb.Lists[new Guid(absReferenceId)];
							SPListItem submitItem = submitList.Items.GetItemById(Convert.ToInt32(referenceId.Substring(37)));
							
							writer.WriteStartElement("SharePointListItem");
							// Like the tables, the item's XML is embedded as escaped text.
							writer.WriteString(submitItem.Xml);
							writer.WriteEndElement();
						}
					}
					catch (Exception sharePointException) {
						Console.WriteLine(sharePointException.ToString());
					}
						
					// Closes SVProcessDump, leaving the complete document in docWriter.
					writer.WriteEndElement();
					docWriter.Close();
					
					if ((file != null) && (file.Length > 0)) {
						SharePoint.Impl.SVUtility.WriteFile(file, docWriter.ToString());
					}
					else {
						// With no file given, the dump follows the progress lines on the console.
						Console.WriteLine(docWriter.ToString());
					}
				}
				catch (Exception e) {
					// Any failure outside the SharePoint step leaves no output: the error is
					// printed and the transaction is rolled back.
					Console.WriteLine(e.ToString());
					context.rollBackTransaction();
				}			
			}
		}
	}
}

/*
 * Force-completes each workflow process listed in a CSV file by reading the ProcessId column of
 * every row and calling ForcedComplete with the same approval flag, user and comment. All
 * processes share one transaction, so an error on any row rolls back the ones already completed
 * and none are committed.
 */
namespace ZenteVex.Admin.Operation {
	using System;
	using System.Data;

	using ZenteVex.SVCore;
	using ZenteVex.SharePoint.Impl;
	using ZenteVex.WorkFlow;
	using ZenteVex.SharePoint;

	public class OperationForceCompleteImpl : OperationSVServiceCommon, IOperation {
	
		public enum DateType {
			Before,
			After
		};
		
		private SVConfigurationContext configurationContext;
		private String file;
		private String user;
		private String comment;
		private bool approved;
		private SVDateTime _svDT;
		
		public OperationForceCompleteImpl(SVConfigurationContext theConfigurationContext, String theFile, bool theApproved, String theUser, String theComment, SVDateTime thesvDT) {
			this.configurationContext = theConfigurationContext;
			this.file = theFile;
			this.approved = theApproved;
			this.user = theUser;
			this.comment = theComment;
			this._svDT = thesvDT;
		}
		
		public void Execute() {
			using (ContextWrapper cw = SharePoint.Impl.SVUtility.GetContextWrapper(configurationContext)) {
				WFContext context = cw.GetContext();
				context.beginTransaction();
				
				try {
					/////////////////////////////
					//	Read and parse the file
					/////////////////////////////

					String csv = SharePoint.Impl.SVUtility.ReadFile(file);
					DataTable table = CsvParser.Parse(csv, true);
					
					long processId;
					WFProcess process;

					// Rows are handled in file order. A ProcessId that is not a whole number makes
					// Convert.ToInt64 throw, which ends the loop through the catch below.
					foreach (DataRow row in table.Rows) {
						/////////////////////////////
						//	Forced complete process
						/////////////////////////////
						
						processId = Convert.ToInt64(row["ProcessId"]);
						process = SharePoint.Impl.SVUtility.GetProcess(context, processId, configurationContext.svDT);
						Console.WriteLine("Force completing process with ID " + processId + "...");
						process.ForcedComplete(context, approved, user, comment);
					}
					
					// Reached only after every row has succeeded.
					context.commitTransaction();
				}
				catch (Exception e) {
					Console.WriteLine("Exception thrown: {0}", e.ToString());
					context.rollBackTransaction();
				}			
			}
		}
	}
}

/*
 * Writes an export of assignments for a date range to the console by delegating to
 * ExportAssignmentsHandler.
 */
using System;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;

namespace ZenteVex.Admin.Operation
{
	/// <summary>
	/// Summary description for OperationExportAssignmentsImpl.
	/// </summary>
	public class OperationExportAssignmentsImpl : OperationCommon, IOperation
	{
        private SVConfigurationContext configurationContext;
        private DateTime startDate;
        private DateTime endDate;
        private int max;
        private string dateColumn;

		public OperationExportAssignmentsImpl(SVConfigurationContext theConfigurationContext, DateTime theStartDate, DateTime theEndDate, string theDateColumn, int theMax)
		{
            this.configurationContext = theConfigurationContext;
            this.startDate = theStartDate;
            this.endDate = theEndDate;
            this.dateColumn = theDateColumn;
            this.max = theMax;
		}

		public void Execute()
		{
            // Only the configuration context, start and end dates and date column are forwarded;
            // the other arguments are null and the last is true.
            ExportAssignmentsHandler h =
                new ExportAssignmentsHandler(this.configurationContext, null, null,
                    null, null, null, null, null, null, this.startDate,
                    this.endDate, this.dateColumn, null, true);

 			// Console.Write adds no trailing newline after the handler's result.
 			Console.Write(h.Execute());
		}		
	}
}

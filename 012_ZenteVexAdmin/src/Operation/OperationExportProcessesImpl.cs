/*
 * Writes an export of processes for a date range to the console by delegating to
 * ExportProcessesHandler.
 */
using System;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;

namespace ZenteVex.Admin.Operation
{
	/// <summary>
	/// Summary description for OperationExportProcessesImpl.
	/// </summary>
	public class OperationExportProcessesImpl : OperationCommon, IOperation
	{
        private SVConfigurationContext configurationContext;
        private DateTime startDate;
        private DateTime endDate;
        private int max;
        private string dateColumn;

		public OperationExportProcessesImpl(SVConfigurationContext theConfigurationContext, DateTime theStartDate, DateTime theEndDate, string theDateColumn, int theMax)
		{
            this.configurationContext = theConfigurationContext;
            this.startDate = theStartDate;
            this.endDate = theEndDate;
            this.dateColumn = theDateColumn;
            this.max = theMax;
		}

		public void Execute()
		{
            // The context, start date, end date, date column and max are forwarded in that order,
            // followed by null and true.
            ExportProcessesHandler h =
                new ExportProcessesHandler(this.configurationContext, this.startDate, this.endDate,
                    this.dateColumn, this.max, null, true);

 			// The handler's result is written with no trailing newline.
 			Console.Write(h.Execute());
		}		
	}
}

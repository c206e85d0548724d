namespace ZenteVex.Report
{
	/// <summary>
	/// Report queries that group process timings into bins between a start and end date.
	/// </summary>
	public interface IReportDataSource
	{
		/// <summary>
		/// Get enterprise process bin report data.  This method "bins" the processes by date, according to the
		/// database type.
		/// </summary>
		/// <param name="theProcessDefinitionName">The workflow name.  Null indicates all definitions</param>
		/// <param name="theContext">The context.  Null indicates enterprise.</param>
		/// <param name="theStartDate">The start date</param>
		/// <param name="theEndDate">The end date</param>
		/// <param name="theFilter">The threshold filter</param>
		/// <returns>double[]</returns>
		double[] GetEnterpriseProcessBinReportData(string theProcessDefinitionName, string theContext, System.DateTime theStartDate, System.DateTime theEndDate, IThresholdFilter theFilter);
        /// <summary>
        /// Returns a hashtable rather than a flat array, with one set of bins per site.
        /// </summary>
        System.Collections.Hashtable GetEnterpriseSiteProcessBinReportData(string theProcessDefinitionName, string theContext, System.DateTime theStartDate, System.DateTime theEndDate, IThresholdFilter theFilter);

        /// <summary>
        /// Per-task bins for the selected definition and context, keyed in a hashtable.
        /// </summary>
        System.Collections.Hashtable GetEnterpriseProcessTasksBinReportData(string theProcessDefinitionName, string theContext, System.DateTime theStartDate, System.DateTime theEndDate, IThresholdFilter theFilter);
        /// <summary>
        /// Per-actor bins for the selected definition and context, keyed in a hashtable.
        /// </summary>
        System.Collections.Hashtable GetEnterpriseProcessActorsBinReportData(string theProcessDefinitionName, string theContext, System.DateTime theStartDate, System.DateTime theEndDate, IThresholdFilter theFilter);
		/// <summary>
		/// Bins restricted to one task of the definition.
		/// </summary>
		double[] GetProcessTaskBinReportData(string theProcessDefinitionName, string theContext, string theTaskName, System.DateTime theStartDate, System.DateTime theEndDate, IThresholdFilter theFilter);
		/// <summary>
		/// Bins restricted to one participant on one task.
		/// </summary>
		double[] GetWorkflowParticipantBinReportData(string theProcDefName, string theContext, string theTaskName, string theWorkflowParticipant, System.DateTime theStartDate, System.DateTime theEndDate, IThresholdFilter theFilter);
	}
}

/*
 * Formats workflow data as strings. Assignments come from a DataTable with an originator name, or
 * from assignment rows. Processes come from rows plus a list of expanded processes and a data
 * source.
 */
namespace ZenteVex.View
{
	using System.Data;
	using System.Collections;

	using ZenteVex.Model;

	/// <summary>
	/// Summary description for IWorkflowFormatter.
	/// </summary>
	public interface IWorkflowFormatter
	{
		string FormatAssignments(
			DataTable theDataTable,
			string theOriginatorName);

		string FormatAssignments(
			IWorkflowAssignmentDataRowCollection theRows);			

		string FormatProcesses(
			IWorkflowProcessDataRowCollection theRows,
			IList theExpandedProcessList,
			IWorkflowDataSource theDataSource);
	}
}

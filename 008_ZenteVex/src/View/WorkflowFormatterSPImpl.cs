using System.Collections;
using System.Data;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Web;

using ZenteVex.Model;

namespace ZenteVex.View
{
	/// <summary>
	/// Renders assignment and process history as HTML tables styled for SharePoint pages.
	/// </summary>
	public class WorkflowFormatterSPImpl : IWorkflowFormatter
	{
		private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

		protected virtual string CssClass
		{
			get { return "ms-vb"; }
		}

		/// <summary>
		/// CssClass is read for every cell, so subclasses restyle every table.
		/// </summary>
		private void WriteRow(StringWriter theWriter, params object[] theCells)
		{
			theWriter.Write("<tr>");
			foreach (object cell in theCells)
			{
				// Cells are HTML-encoded, so markup in data shows as text. A null cell is empty.
				theWriter.Write("<td class=\"" + CssClass + "\">" + HttpUtility.HtmlEncode(cell == null ? "" : cell.ToString()) + "</td>");
			}
			theWriter.WriteLine("</tr>");
		}

		/// <summary>
		/// One row per table row, its columns in order, under a line naming the originator.
		/// </summary>
		public string FormatAssignments(DataTable theDataTable, string theOriginatorName)
		{
			StringWriter writer = new StringWriter();
			writer.WriteLine("<table cellspacing=\"0\" cellpadding=\"2\">");
			// The originator row has one cell and does not span the columns below it.
			WriteRow(writer, theOriginatorName);
			foreach (DataRow row in theDataTable.Rows)
			{
				// ItemArray gives the column values in table order. DBNull prints as an empty
				// string.
				WriteRow(writer, row.ItemArray);
			}
			writer.WriteLine("</table>");
			return writer.ToString();
		}

		public string FormatAssignments(IWorkflowAssignmentDataRowCollection theRows)
		{
			StringWriter writer = new StringWriter();
			writer.WriteLine("<table cellspacing=\"0\" cellpadding=\"2\">");
			// These four cells line up with the four assignment columns; only the second one has a
			// label.
			WriteRow(writer, "", rm.GetString("WorkflowFormatterSPImpl.Assignee"), "", "");
			for (int i = 0; i < theRows.Count; i++)
			{
				IWorkflowAssignmentDataRow row = theRows[i];
				WriteRow(writer, row.ActivityName, row.ActorName, row.AssignmentStatus, row.CompletionDate);
			}
			writer.WriteLine("</table>");
			return writer.ToString();
		}

		/// <summary>
		/// One row per process; an expanded process is followed by its assignments.
		/// </summary>
		public string FormatProcesses(IWorkflowProcessDataRowCollection theRows, IList theExpandedProcessList, IWorkflowDataSource theDataSource)
		{
			StringWriter writer = new StringWriter();
			writer.WriteLine("<table cellspacing=\"0\" cellpadding=\"2\">");
			for (int i = 0; i < theRows.Count; i++)
			{
				IWorkflowProcessDataRow row = theRows[i];
				WriteRow(writer, row.ProcessName, row.Originator, row.ProcessStatus, row.CreationDate, row.CompletionDate);
				// IList.Contains uses Equals, so the list must hold strings equal to ProcessId. A
				// null list expands nothing, and theDataSource is then never used.
				if (theExpandedProcessList != null && theExpandedProcessList.Contains(row.ProcessId))
				{
					// colspan 5 spans the five process columns above.
					writer.Write("<tr><td colspan=\"5\">");
					// long.Parse throws FormatException on a non-numeric ProcessId. The
					// assignments come sorted by assigned date, oldest first.
					writer.Write(FormatAssignments(theDataSource.QueryProcessAssignments(long.Parse(row.ProcessId), WorkflowConstants.Column.AssignedDate, WorkflowConstants.OrderDirection.Ascending, null, null)));
					writer.WriteLine("</td></tr>");
				}
			}
			writer.WriteLine("</table>");
			return writer.ToString();
		}
	}
}

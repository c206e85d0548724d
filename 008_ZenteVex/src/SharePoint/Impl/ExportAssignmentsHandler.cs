using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Web;
using Microsoft.SharePoint;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;

namespace ZenteVex.SharePoint.Impl
{
	/// <summary>
	/// The assignments of the export page (ExportAssignmentsPage) as an HTML table, one row per
	/// assignment, filtered by the page's choices: site, list, the last hours, finished or not,
	/// assignee and originator ("SVAll" leaves a filter off), and an optional date range.
	/// </summary>
	public class ExportAssignmentsHandler
	{
		private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static System.Resources.ResourceManager rm = new System.Resources.ResourceManager("ZenteVex.ZenteVex", System.Reflection.Assembly.GetExecutingAssembly());
		/// <summary>
		/// A name, behalf name or list filter set to this value is left off.
		/// </summary>
		private const string All = "SVAll";

		private SVConfigurationContext configurationContext;
		private string site;
		private string listName;
		private string filterDate;
		private string filterStatus;
		private string name;
		private string behalfName;
		private DateTime startDate;
		private DateTime endDate;
		private string dateColumn;
		private string loginName;
		private bool isManageLists;

		public ExportAssignmentsHandler(SVConfigurationContext theConfigurationContext, string theSite, string theListName,
			string theFilterDate, string theFilterStatus, string theName, string theType, string theBehalfName, string theBehalfType,
			DateTime theStartDate, DateTime theEndDate, string theDateColumn, string theLoginName, bool theIsManageLists)
		{
			configurationContext = theConfigurationContext;
			site = theSite;
			listName = theListName;
			filterDate = theFilterDate;
			filterStatus = theFilterStatus;
			name = theName;
			behalfName = theBehalfName;
			startDate = theStartDate;
			endDate = theEndDate;
			dateColumn = theDateColumn;
			loginName = theLoginName;
			isManageLists = theIsManageLists;
		}

		/// <summary>
		/// Whether an assignment row passes the filters. Users without manage-lists rights see
		/// only their own assignments.
		/// </summary>
		private bool IsIncluded(DataRow theRow, Guid theListId)
		{
			string actor = SVUtility.SafeToString(theRow["ActorLoginName"]);
			// Without manage-lists rights only the user's own rows pass; when loginName is null
			// this check is skipped.
			if (!isManageLists && loginName != null && !string.Equals(actor, loginName, StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}
			// The assignee filter matches either the login name or the display name, ignoring
			// case.
			if (name != null && name != All && !string.Equals(actor, name, StringComparison.OrdinalIgnoreCase)
				&& !string.Equals(SVUtility.SafeToString(theRow["ActorName"]), name, StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}
			if (behalfName != null && behalfName != All && !string.Equals(SVUtility.SafeToString(theRow["Originator"]), behalfName, StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}
			// Only "SVThis" narrows by site, to rows whose Context is the current web's GUID; any
			// other value keeps every site.
			if (site == "SVThis" && !string.Equals(SVUtility.SafeToString(theRow["Context"]), configurationContext.WebGuid.ToString(), StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}
			// Reference ids read "listGuid;itemId", so a prefix match on the list GUID selects the
			// list's rows; Guid.Empty means no list filter.
			if (theListId != Guid.Empty && !SVUtility.SafeToString(theRow["ReferenceId"]).StartsWith(theListId.ToString(), StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}
			if (filterStatus == "SVFinished" || filterStatus == "SVNotFinished")
			{
				// Assigned and Active count as open: "SVFinished" drops open rows, "SVNotFinished"
				// drops the rest, and any other status keeps all.
				WFAssignmentState status = (WFAssignmentState)Convert.ToInt16(theRow["AssignmentStatusCode"]);
				bool open = status == WFAssignmentState.Assigned || status == WFAssignmentState.Active;
				if (open == (filterStatus == "SVFinished"))
				{
					return false;
				}
			}
			DateTime created = theRow.IsNull("CreationDate") ? DateTime.MinValue : (DateTime)theRow["CreationDate"];
			// filterDate is a count of hours: "24" keeps rows created in the last 24 hours; null,
			// empty or "0" sets no limit. A row without CreationDate counts as oldest and is
			// dropped whenever a limit applies.
			int hours = filterDate == null || filterDate.Length == 0 ? 0 : Convert.ToInt32(filterDate);
			if (hours > 0 && created < DateTime.Now.AddHours(-hours))
			{
				return false;
			}
			// Only DueDate and CompletionDate may be chosen; any other column name falls back to
			// CreationDate. A MinValue bound is open, and a missing date is MinValue, so it fails
			// any start bound.
			string column = dateColumn == "DueDate" || dateColumn == "CompletionDate" ? dateColumn : "CreationDate";
			DateTime date = theRow.IsNull(column) ? DateTime.MinValue : (DateTime)theRow[column];
			return (startDate == DateTime.MinValue || date >= startDate) && (endDate == DateTime.MinValue || date <= endDate);
		}

		private static void WriteCell(StringWriter theWriter, DataRow theRow, string theColumn)
		{
			theWriter.Write("<td>");
			if (theRow.IsNull(theColumn) || theRow[theColumn].ToString().Length == 0)
			{
				theWriter.Write("&nbsp;");
			}
			else if (theRow[theColumn] is DateTime)
			{
				// Dates are written in the current culture's format without encoding; MinValue
				// shows as blank, like a null.
				theWriter.Write(((DateTime)theRow[theColumn]) == DateTime.MinValue ? "&nbsp;" : theRow[theColumn].ToString());
			}
			else
			{
				theWriter.Write(HttpUtility.HtmlEncode(theRow[theColumn].ToString()));
			}
			theWriter.Write("</td>");
		}

		public string Execute()
		{
			trace_logger.Entering();
			StringWriter aWriter = new StringWriter();
			aWriter.Write("\n<html>\n  <body>\n    <table>\n      <tr>\n");
			// Twelve headers: the item title column comes first, then one for each column of the
			// row loop below, in the same order.
			foreach (string header in new string[] { "ItemName", "TaskName", "Assignee", "AssignmentStatus", "CreationDate", "DueDate",
				"CompletionDate", "ProcessName", "ProcessDefinitionName", "Originator", "Site", "Note" })
			{
				aWriter.Write("        <th>" + rm.GetString("SharePoint.Page.ExportAssignmentsPage." + header) + "</th>\n");
			}
			aWriter.Write("      </tr>\n");

			Guid listId = Guid.Empty;
			if (listName != null && listName != All)
			{
				// Elevated so the list is found whatever the current user's rights.
				SVCoreUtility.RunWithElevatedPrivileges(delegate()
				{
					using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(configurationContext.SiteGuid, configurationContext.WebGuid))
					{
						listId = pair.Web.Lists[listName].ID;
					}
				});
			}

			DataTable aTable;
			// The connection closes here; the filtering below works on the table in memory.
			using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(configurationContext))
			{
				aTable = WFAssignmentHelper.QueryAllSites(contextWrapper.GetContext(), null);
			}

			Hashtable siteCache = new Hashtable();
			SVUtility.GetListItemTitles(aTable, siteCache);

			foreach (DataRow row in aTable.Rows)
			{
				if (!IsIncluded(row, listId))
				{
					continue;
				}
				aWriter.Write("<tr><td>");
				// siteCache maps a reference id to its item title; a missing entry writes nothing.
				aWriter.Write(HttpUtility.HtmlEncode((string)siteCache[(string)row["ReferenceId"]]));
				aWriter.Write("</td>");
				foreach (string column in new string[] { "ActivityName", "ActorName", "AssignmentStatus", "CreationDate", "DueDate",
					"CompletionDate", "ProcessName", "ProcessDefinitionName", "Originator", "SiteUrl", "AssignmentNote" })
				{
					WriteCell(aWriter, row, column);
				}
				aWriter.Write("</tr>");
			}

			aWriter.WriteLine("\n    </table>\n  </body>\n</html>\n");
			// A closed StringWriter still returns its text.
			aWriter.Close();
			trace_logger.Exiting();
			return aWriter.ToString();
		}
	}
}

/*
 * Builds an HTML table of workflow processes for export, filtered by a date range and, for most
 * callers, by originator. Execute writes a localized header row and calls GetClauses to get a
 * where fragment and an order-by fragment on one date column. It then queries all sites through a
 * context that is disposed as soon as the query ends, and writes one table row per result row. The
 * first column shows a title looked up by the row's ReferenceId, from a cache that
 * SVUtility.GetListItemTitles is given along with the table. The finished markup comes back as one
 * string.
 */
using System;
using System.Web;
using System.Data;
using System.IO;
using System.Collections;

using ZenteVex.Core;
using ZenteVex.Model;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;

namespace ZenteVex.SharePoint.Impl
{
	public class ExportProcessesHandler 
	{
		private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
                /// <summary>
                /// Supplies the localized captions for the header cells, looked up by the
                /// SharePoint.Page.ExportProcessPage keys below.
                /// </summary>
                private static System.Resources.ResourceManager rm  = new System.Resources.ResourceManager("ZenteVex.ZenteVex", System.Reflection.Assembly.GetExecutingAssembly());
		private SVConfigurationContext configurationContext;
		private DateTime startDate;
		private DateTime endDate;
		private int max;
		private string dateColumn;
                private string loginName;
                private bool isManageLists;

                /// <summary>
                /// A start or end date equal to DateTime.MinValue leaves that bound open.
                /// theDateColumn picks the column that is both filtered and sorted on.
                /// </summary>
                public ExportProcessesHandler( SVConfigurationContext theConfigurationContext, DateTime theStartDate, DateTime theEndDate, string theDateColumn, int theMax, string theLoginName, bool theIsManageLists)
		{
			configurationContext = theConfigurationContext;
			startDate = theStartDate;
			endDate = theEndDate;
			dateColumn = theDateColumn;
			max = theMax;
                        loginName = theLoginName;
                        isManageLists = theIsManageLists;
		}

		/// <summary>
		/// Builds the where text without the word "where" and the order text with it. For example,
		/// dateColumn "DueDate", a start date set and endDate MinValue give "DueDate &gt;=
		/// '&lt;start&gt;'" and " order by DueDate". With both dates MinValue the where text is
		/// empty.
		/// </summary>
		private void GetClauses(out string theWhere, out string theOrder)
		{
			StringWriter aWriter = new StringWriter();
			// Records whether a condition has already been written, so the end-date condition gets
			// the " and " joiner only when a start-date condition comes before it.
			bool first = false;

			// Only "DueDate" or "CompletionDate" are taken from the caller. Any other value, null
			// included, falls back to CreationDate.
			string dateColumnInQuery = "CreationDate";

			if (dateColumn == "DueDate" || dateColumn == "CompletionDate")
			{
				dateColumnInQuery = dateColumn;
			}

			if (startDate != DateTime.MinValue)
			{
				aWriter.Write(dateColumnInQuery + " >= '" + startDate.ToString() + "'");
				first = true;
			}

			if (endDate != DateTime.MinValue)
			{
				if (first)
				{
					aWriter.Write(" and ");
				}
				aWriter.Write(dateColumnInQuery + " <= '" + endDate.ToString() + "'");
				first = true;
			}

			// The order clause is set even when there are no date conditions.
			theOrder = " order by " + dateColumnInQuery;

			aWriter.Close();
			theWhere = aWriter.ToString();
		}

		public string Execute()
		{
			trace_logger.Entering();
			StringWriter aWriter = new StringWriter();

			aWriter.Write(@"
<html>
  <body>
    <table>
      <tr>
        <th>" + rm.GetString("SharePoint.Page.ExportProcessPage.ItemName")  + @"</th>
        <th>" + rm.GetString("SharePoint.Page.ExportProcessPage.OriginatorEmail")  + @"</th>
        <th>" + rm.GetString("SharePoint.Page.ExportProcessPage.ProcessId")  + @"</th>
        <th>" + rm.GetString("SharePoint.Page.ExportProcessPage.CreationDate")  + @"</th>
        <th>" + rm.GetString("SharePoint.Page.ExportProcessPage.DueDate")  + @"</th>
        <th>" + rm.GetString("SharePoint.Page.ExportProcessPage.CompletionDate")  + @"</th>
        <th>" + rm.GetString("SharePoint.Page.ExportProcessPage.EstimatedDuration")  + @"</th>
        <th>" + rm.GetString("SharePoint.Page.ExportProcessPage.ProcessDefinitionName")  + @"</th>
        <th>" + rm.GetString("SharePoint.Page.ExportProcessPage.ProcessStatus")  + @"</th>
        <th>" + rm.GetString("SharePoint.Page.ExportProcessPage.Site")  + @"</th>
        <th>" + rm.GetString("SharePoint.Page.ExportProcessPage.Forced")  + @"</th>
        <th>" + rm.GetString("SharePoint.Page.ExportProcessPage.Note")  + @"</th>
");
			aWriter.Write(@"
      </tr>
");

			DataTable aTable = null;
			ContextWrapper contextWrapper = SVUtility.GetContextWrapper(configurationContext);

			try
			{
				WFContext context = contextWrapper.GetContext();

				string aWhere;
				string aOrder;
				GetClauses(out aWhere, out aOrder);
                        
				// Users who manage lists, or calls with no login name, see every originator.
				// Everyone else is limited to processes whose Originator is their login.
				if (isManageLists || loginName == null)
				{
				    aTable = WFProcessHelper.QueryAllSites(context, aWhere, aOrder);
				}
                                else
				{
					// Doubles each single quote so that a login containing an apostrophe stays
					// inside the quoted literal.
					string escapedLoginName = loginName.Replace("'", "''");
					// Prepends the originator test so an existing date filter is kept. For
					// example, "CreationDate >= '...'" becomes "Originator='<login>' and
					// CreationDate >= '...'".
					if (aWhere.Length > 0)
					{
						aWhere = "Originator='" + escapedLoginName + "' and " + aWhere;
					}
					else
					{
						aWhere = "Originator='" + escapedLoginName + "'";
					}
					aTable = WFProcessHelper.QueryAllSites(context, aWhere, aOrder);
				}
			}
			finally
			{
				// Runs in finally so the context is released even when the query throws.
				if (contextWrapper != null)
				{
					contextWrapper.Dispose();
				}
			}

			Hashtable siteCache = new Hashtable();
			SVUtility.GetListItemTitles(aTable, siteCache);

			for (int i = 0; i < aTable.Rows.Count; i++)
			{
				aWriter.Write("<tr>");
				aWriter.Write("<td>");
				aWriter.Write(HttpUtility.HtmlEncode((string)siteCache[(string)aTable.Rows[i]["ReferenceId"]]));
				aWriter.Write("</td>");
				aWriter.Write("<td>");
				aWriter.Write(HttpUtility.HtmlEncode((string)aTable.Rows[i]["Originator"]));
				aWriter.Write("</td>");
				aWriter.Write("<td>");
				aWriter.Write((long)aTable.Rows[i]["ProcessId"]);
				aWriter.Write("</td>");
				aWriter.Write("<td>");

				// A DBNull value and a stored DateTime.MinValue are both shown as a non-breaking
				// space, so the cell is never empty. The due and completion dates below follow the
				// same rule.
				DateTime creationDate = DateTime.MinValue;
				if (!aTable.Rows[i].IsNull("CreationDate"))
				{
					creationDate = (DateTime) aTable.Rows[i]["CreationDate"];
				}
				if (creationDate != DateTime.MinValue)
				{
					aWriter.Write(creationDate);
				}
				else
				{
					aWriter.Write("&nbsp;");
				}

				aWriter.Write("</td>");
				aWriter.Write("<td>");

				DateTime dueDate = DateTime.MinValue;
				if (!aTable.Rows[i].IsNull("DueDate"))
				{
					dueDate = (DateTime) aTable.Rows[i]["DueDate"];
				}
				if (dueDate != DateTime.MinValue)
				{
					aWriter.Write(dueDate);
				}
				else
				{
					aWriter.Write("&nbsp;");
				}

				aWriter.Write("</td>");
				aWriter.Write("<td>");

				DateTime completionDate = DateTime.MinValue;
				if (!aTable.Rows[i].IsNull("CompletionDate"))
				{
					completionDate = (DateTime) aTable.Rows[i]["CompletionDate"];
				}
				if (completionDate != DateTime.MinValue)
				{
					aWriter.Write(completionDate);
				}
				else
				{
					aWriter.Write("&nbsp;");
				}

				aWriter.Write("</td>");
				aWriter.Write("<td>");
				// EstimateDuration and ProcessId are cast and written without encoding. The
				// columns must hold an int and a long, or the cast throws.
				aWriter.Write((int)aTable.Rows[i]["EstimateDuration"]);
				aWriter.Write("</td>");
				aWriter.Write("<td>");
				aWriter.Write(HttpUtility.HtmlEncode((string)aTable.Rows[i]["ProcessDefinitionName"]));
				aWriter.Write("</td>");
				aWriter.Write("<td>");
				aWriter.Write(HttpUtility.HtmlEncode((string)aTable.Rows[i]["ProcessStatus"]));
				aWriter.Write("</td>");
				aWriter.Write("<td>");

				// Of the text columns, only ContextPath and Note are checked for DBNull. The
				// others are cast straight to string.
				if (!aTable.Rows[i].IsNull("ContextPath"))
				{
					aWriter.Write(HttpUtility.HtmlEncode((string)aTable.Rows[i]["ContextPath"]));
				}
				else
				{
					aWriter.Write("&nbsp;");
				}

				aWriter.Write("</td>");
				aWriter.Write("<td>");
				aWriter.Write(HttpUtility.HtmlEncode((string)aTable.Rows[i]["IsForced"]));
				aWriter.Write("</td>");
				aWriter.Write("<td>");

				if (!aTable.Rows[i].IsNull("Note"))
				{
					aWriter.Write(HttpUtility.HtmlEncode((string)aTable.Rows[i]["Note"]));
				}
				else
				{
					aWriter.Write("&nbsp;");
				}

				aWriter.Write("</td>");
				aWriter.Write("</tr>");
			}

			aWriter.WriteLine(@"
    </table>
  </body>
</html>
");
			aWriter.Close();
			string aReturn = aWriter.ToString();
			trace_logger.Exiting();
			return aReturn;
		}
	}
}

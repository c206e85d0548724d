/*
 * Holds the chart types, report types, process names and default report type that
 * ChartManager.GetChartData returns.
 */
using System.Collections.Generic;

namespace WFAdminWeb.Models
{
	public class ChartData
	{
		public Dictionary<string, string> ChartTypes { get; set; }

		public Dictionary<string, string> ReportTypes { get; set; }

		public string[] ProcessNames { get; set; }

		public string SelectedReportType { get; set; }
	}
}

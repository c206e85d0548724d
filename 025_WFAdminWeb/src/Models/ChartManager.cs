/*
 * Builds report charts from ReportHelper data and supplies the option lists used to pick a chart.
 * Each public method gets a new ReportHelper for the site URL through GetReportHelper, which
 * creates it under elevated privileges, so no helper state is kept between calls. DrawChart sets
 * the report parameters, takes a threshold filter and the data from the helper, then reshapes the
 * data into the jagged array that ChartControl expects before rendering. GetChartData and
 * GetChartTypes turn the helper's ListItem arrays into value-to-text dictionaries.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using ZenteVex.SVCore;
using ZenteVex.Report;

namespace WFAdminWeb.Models
{
	public class ChartManager
	{
		private static SVLogger logger = SVLogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType.ToString());
		/// <summary>
		/// Separate logger under a "Trace." name prefix, used in this class only for the Entering
		/// and Exiting calls around methods.
		/// </summary>
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());

		public void DrawChart(string strSiteUrl, DateTime oStartDate, DateTime oEndDate, string strChartTitle, string strProcess,
					 string strReportType, string strChartType, string strHeight, string strWidth)
		{
			trace_logger.Entering();
			double[][] adChartData = null;
			ReportHelper oReportHelper = GetReportHelper(strSiteUrl);
			// Dates are passed in UTC, and the report type goes in both as its string and parsed
			// into the ReportType enum; a name that matches no enum member makes Enum.Parse throw
			// before any chart is built.
			oReportHelper.setReportParms(strChartTitle, strReportType, strProcess, "", "", oStartDate.ToUniversalTime(), oEndDate.ToUniversalTime(),
					(ReportType)Enum.Parse(typeof(ReportType), strReportType));
			IThresholdFilter oFilter = oReportHelper.getChartFilter();
			object oData = oReportHelper.getChartData(oFilter);

			ChartControl oChart = new ChartControl();
			oChart.ChartTitle = strChartTitle;
			oChart.ChartType = strChartType;
			oChart.StartDate = oStartDate;
			oChart.EndDate = oEndDate;
			oChart.ProcessName = strProcess;
			oChart.Type = (ReportType)Enum.Parse(typeof(ReportType), strReportType);
			string[] astrLabels = oFilter.GetLabels();
			oChart.AxisLabels = oReportHelper.GetAxisLabels(strReportType, strChartType);
			Color[] aColors = oFilter.GetColors();
			oChart.CriteriaLabels = astrLabels;
			oChart.Colors = aColors;
			// A null or empty height or width becomes 0, while a non-numeric string makes
			// int.Parse throw.
			oChart.Height = !string.IsNullOrEmpty(strHeight) ? int.Parse(strHeight) : 0;
			oChart.Width = !string.IsNullOrEmpty(strWidth) ? int.Parse(strWidth) : 0;

			// A flat array is one series: for example [3, 5, 2] becomes ChartData [[3, 5, 2]] with
			// DimX 1 and DimY 3, labelled by the filter's own labels.
			if (oData is double[])
			{
				adChartData = new double[1][];
				adChartData[0] = (double[])oData;
				oChart.ChartData = adChartData;
				oChart.GroupLabels = astrLabels;
				oChart.DimX = 1;
				oChart.DimY = adChartData[0].Length;
			}
			else if (oData is Hashtable)
			{
				// Each Hashtable entry maps a group label to a per-threshold array, and the loops
				// transpose it so rows are thresholds and columns are groups: with two thresholds,
				// {A: [1, 2], B: [3, 4]} gives [[1, 3], [2, 4]] and labels A and B in enumeration
				// order.
				int nThresholdCount = oFilter.GetThresholdCount();
				Hashtable htData = (Hashtable)oData;
				string[] astrGroupLabels = new string[htData.Keys.Count];
				adChartData = new double[nThresholdCount][];
				for (int i = 0; i < nThresholdCount; i++)
				{
					adChartData[i] = new double[htData.Keys.Count];
				}

				int nGroup = 0;
				foreach (string strKey in htData.Keys)
				{
					double[] adValues = (double[])htData[strKey];
					for (int nThreshold = 0; nThreshold < nThresholdCount; nThreshold++)
					{
						// Every value array needs at least nThresholdCount entries, or this index
						// throws.
						adChartData[nThreshold][nGroup] = adValues[nThreshold];
					}
					// The label is written in the same pass as its column, so labels and columns
					// stay aligned even though Hashtable enumeration order is not defined.
					astrGroupLabels[nGroup++] = strKey;
				}
				oChart.GroupLabels = astrGroupLabels;
				oChart.ChartData = adChartData;
				oChart.DimX = nThresholdCount;
				oChart.DimY = astrGroupLabels.Length;
			}
			// If the data is neither shape, no data or dimensions are set before Render.
			oChart.Render();
			trace_logger.Exiting();
		}

		public ChartData GetChartData(string strSiteUrl)
		{
			trace_logger.Entering();
			ReportHelper oReportHelper = GetReportHelper(strSiteUrl);
			Dictionary<string, string> dictReportTypes = GetReportType(oReportHelper);
			Dictionary<string, string>.Enumerator enumReportTypes = dictReportTypes.GetEnumerator();
			// The first report type the dictionary enumerates becomes the default, and its chart
			// types are the ones loaded.
			enumReportTypes.MoveNext();
			Dictionary<string, string> dictChartTypes = GetChartType(oReportHelper, enumReportTypes.Current.Key);
			string[] astrProcessNames = GetProcessNames(oReportHelper, strSiteUrl);
			ChartData oChartData = new ChartData()
			{
				ChartTypes = dictChartTypes,
				ReportTypes = dictReportTypes,
				ProcessNames = astrProcessNames,
				SelectedReportType = enumReportTypes.Current.Key
			};
			trace_logger.Exiting();
			return oChartData;
		}

		public Dictionary<string, string> GetChartTypes(string strSite, string strReportType)
		{
			trace_logger.Entering();
			ReportHelper oReportHelper = GetReportHelper(strSite);
			ListItem[] aItems = oReportHelper.getReportChartType(strReportType);
			trace_logger.Exiting();
			return GetKeyValueCol(aItems);
		}

		private Dictionary<string, string> GetReportType(ReportHelper oReportHelper)
		{
			trace_logger.Entering();
			ListItem[] aItems = oReportHelper.getReportType();
			trace_logger.Exiting();
			return GetKeyValueCol(aItems);
		}

		private string[] GetProcessNames(ReportHelper oReportHelper, string strSiteUrl)
		{
			trace_logger.Entering();
			SVDateTime oDateTime = new SVDateTime(strSiteUrl);
			string[] astrProcessNames = oReportHelper.getProcessNames(oDateTime);
			trace_logger.Exiting();
			return astrProcessNames;
		}

		private Dictionary<string, string> GetChartType(ReportHelper oReportHelper, string strReportType)
		{
			ListItem[] aItems = oReportHelper.getReportChartType(strReportType);
			return GetKeyValueCol(aItems);
		}

		private ReportHelper GetReportHelper(string strSiteUrl)
		{
			trace_logger.Entering();
			ReportHelper oReportHelper = null;
			// The helper is assigned to a captured local inside the delegate and read once the
			// call returns.
			SVCoreUtility.RunWithElevatedPrivileges(new SPSecurity.CodeToRunElevated(() =>
			{
				oReportHelper = new ReportHelper(strSiteUrl);
			}));
			trace_logger.Exiting();
			return oReportHelper;
		}

		/// <summary>
		/// The ListItem Value becomes the key and Text the shown value, so two items with the same
		/// Value make Dictionary.Add throw.
		/// </summary>
		private Dictionary<string, string> GetKeyValueCol(ListItem[] oItems)
		{
			trace_logger.Entering();
			Dictionary<string, string> dictItems = new Dictionary<string, string>();
			foreach (ListItem oItem in oItems)
			{
				dictItems.Add(oItem.Value, oItem.Text);
			}
			trace_logger.Exiting();
			return dictItems;
		}
	}
}

/*
 * Lets a user choose a report type, period, process and chart type, then draws the result in
 * ChartUserControl1. Page_Load rebuilds reportHelper from SharePointSite on every request and
 * fills the lists only on the first one. initControl repeats that filling on demand. Changing the
 * report type reloads the chart types. The button handler turns the period into a date range,
 * hands the choices to ReportHelper and copies them to the chart. It then reshapes the helper's
 * data into the row-per-series matrix the chart takes.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Reflection;
using ZenteVex.SVCore;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using ZenteVex.Report;
using System.Drawing;
using System.Collections;

namespace ZenteVex.SharePoint.Control
{
	/// <summary>
	///		Summary description for ReportControl.
	/// </summary>
	public class ReportControl : UserControl
	{
		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger =  SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

		protected System.Web.UI.WebControls.DropDownList reporttypelist;
		protected System.Web.UI.WebControls.DropDownList reportPeriodlist;

		protected System.Web.UI.WebControls.DropDownList tasklist;
		protected System.Web.UI.WebControls.DropDownList assigneelist;
		protected System.Web.UI.WebControls.Button genreportbutton;
		protected System.Web.UI.WebControls.DropDownList chartypelist;
		protected System.Web.UI.WebControls.DropDownList processnamelist;

		protected ChartUserControl ChartUserControl1;

		/// <summary>
		/// Page_Load rebuilds this on every request before postback events run, so
		/// reporttypelist_SelectedIndexChanged can use it. The click handler and initControl also
		/// create their own.
		/// </summary>
		ReportHelper reportHelper;
		string site;

		#region Web Form Designer generated code

		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		protected override void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}

		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.reporttypelist.SelectedIndexChanged += new System.EventHandler(this.reporttypelist_SelectedIndexChanged);
			this.genreportbutton.Click += new System.EventHandler(this.genreportbutton_Click);
			this.Load += new System.EventHandler(this.Page_Load);
		}

		#endregion

		#region Page Load
		/// <summary>
		/// On postbacks it only rebuilds reportHelper and relies on the lists keeping their items
		/// and selections between requests.
		/// </summary>
		private void Page_Load(object sender, System.EventArgs e) {
			trace_logger.Entering();
			// SharePointSite must already be set when Load fires; otherwise ReportHelper receives
			// null.
			reportHelper = new ReportHelper(this.SharePointSite);

			// If this is the first time the page is loaded
			if(!Page.IsPostBack) {
				//arrange the control
				SPWeb web = SPControl.GetContextWeb(this.Context);
				SVDateTime dt = new SVDateTime(web);
				reporttypelist.Items.Clear();
				reporttypelist.Items.AddRange(reportHelper.getReportType());
				processnamelist.Items.Clear();
				string[] keys = reportHelper.getProcessNames(dt);
				foreach (string x in keys) {
					processnamelist.Items.Add(x);
				}
				reportPeriodlist.Items.Clear();
				// Each value is a day count followed by D. genreportbutton_Click strips the D and
				// parses the rest, so a new entry such as 90D must keep that form.
				reportPeriodlist.Items.Add(new ListItem("Last 7 days","7D"));
				reportPeriodlist.Items.Add(new ListItem("Last 15 days","15D"));
				reportPeriodlist.Items.Add(new ListItem("Last 30 days","30D"));
				reportPeriodlist.Items.Add(new ListItem("Last 60 days","60D"));
				reportPeriodlist.Items.Add(new ListItem("Last 180 days","180D"));
				reportPeriodlist.Items.Add(new ListItem("Last 365 days","365D"));
				
				chartypelist.Items.Clear();
				// Chart types depend on the report type, so they are loaded for the report type
				// selected after refilling, which is the first item.
				chartypelist.Items.AddRange(reportHelper.getReportChartType(reporttypelist.SelectedValue));			
				ChartUserControl1.Visible = false;
				trace_logger.Exiting();
			}	
		}
		#endregion

		#region Init the control layout
		/// <summary>
		/// Repeats the first-load filling of Page_Load unconditionally and without trace logging,
		/// and resets the chart to hidden. It can be called again to restore the control to its
		/// starting state.
		/// </summary>
		public void initControl() {
			reportHelper = new ReportHelper(this.SharePointSite);	
			//arrange the control
			SPWeb web = SPControl.GetContextWeb(this.Context);
			SVDateTime dt = new SVDateTime(web);
			reporttypelist.Items.Clear();
			reporttypelist.Items.AddRange(reportHelper.getReportType());
			processnamelist.Items.Clear();
			
			string[] keys = reportHelper.getProcessNames(dt);
			foreach (string x in keys) {
				processnamelist.Items.Add(x);
			}
			reportPeriodlist.Items.Clear();
			reportPeriodlist.Items.Add(new ListItem("Last 7 days","7D"));
			reportPeriodlist.Items.Add(new ListItem("Last 15 days","15D"));
			reportPeriodlist.Items.Add(new ListItem("Last 30 days","30D"));
			reportPeriodlist.Items.Add(new ListItem("Last 60 days","60D"));
			reportPeriodlist.Items.Add(new ListItem("Last 180 days","180D"));
			reportPeriodlist.Items.Add(new ListItem("Last 365 days","365D"));
			
			chartypelist.Items.Clear();
			chartypelist.Items.AddRange(reportHelper.getReportChartType(reporttypelist.SelectedValue));			
			ChartUserControl1.Visible = false;
		}
		#endregion

		#region reporttypelist OnSelectedIndexChanged
		/// <summary>
		/// Clears the chart type list before adding, so types from the previously selected report
		/// type do not remain.
		/// </summary>
		private void reporttypelist_SelectedIndexChanged(object sender, System.EventArgs e) {
			this.chartypelist.Items.Clear();
			this.chartypelist.Items.AddRange(reportHelper.getReportChartType(reporttypelist.SelectedValue));
		}
		#endregion

		#region genreportbutton onclick
		private void genreportbutton_Click(object sender, System.EventArgs e) {
			trace_logger.Entering();
			reportHelper = new ReportHelper(this.SharePointSite);
			
			// Replace removes every D, so 30D becomes 30, dayNum is 30 and start falls 30 days
			// before now.
			string reportPeriod = reportPeriodlist.SelectedValue.Replace("D","");
			int dayNum = int.Parse(reportPeriod);
			
			// Local times go to the chart control, and their UTC forms go to the helper below.
			DateTime end = DateTime.Now;
			DateTime start = end.AddDays(-dayNum);
			
			// The title comes from the raw request parameter charttitle. The report type value
			// must match a ReportType member name, or Enum.Parse throws.
			reportHelper.setReportParms(this.Page.Request.Params["charttitle"],
										chartypelist.SelectedValue,
										processnamelist.SelectedValue,
										"",
										"",
										start.ToUniversalTime(),
										end.ToUniversalTime(),
										(ReportType)Enum.Parse(typeof(ReportType),reporttypelist.SelectedValue));
		
			ChartUserControl1.Visible = true;
			ChartUserControl1.ChartTitle = this.Page.Request.Params["charttitle"];
			// An empty title falls back to the display text of the selected report type.
			if(this.Page.Request.Params["charttitle"].Length == 0) {
				ChartUserControl1.ChartTitle = reporttypelist.SelectedItem.Text;
			}
			ChartUserControl1.ChartType = chartypelist.SelectedValue;
			ChartUserControl1.StartDate = start;
			ChartUserControl1.EndDate = end;
			ChartUserControl1.ProcessName = processnamelist.SelectedValue;
			ChartUserControl1.Type = (ReportType)Enum.Parse(typeof(ReportType),reporttypelist.SelectedValue);

			// The same filter supplies the series labels and colours and, in the Hashtable case,
			// the number of rows.
			IThresholdFilter filter = reportHelper.getChartFilter();
			string[] groupNames = filter.GetLabels();
			ChartUserControl1.AxisLabels = reportHelper.GetAxisLabels(reporttypelist.SelectedValue, chartypelist.SelectedValue);
			Color[] col = filter.GetColors();
			ChartUserControl1.CriteriaLabels = groupNames;
			ChartUserControl1.Colors = col;
			ChartUserControl1.DrawIt = true;
			
			// getChartData's result is handled as a double[] with one series or as a Hashtable of
			// string keys to double[].
			object data = reportHelper.getChartData(filter);

			if(data is double[]) {
				// Wraps the array as a one-row matrix. For example, [4,2,7] gives DimX 1 and DimY
				// 3.
				double[][] infostatus = new double[1][];
				infostatus[0] = (double[])data;

				ChartUserControl1.ChartData = infostatus;
				ChartUserControl1.GroupLabels = groupNames;
				ChartUserControl1.DimX = 1;
				ChartUserControl1.DimY = infostatus[0].Length;
			} else if(data is Hashtable) {
				// Transposes each key's array into thresCount rows with one column per key. Keys
				// A->[1,2] and B->[3,4] with 2 thresholds give rows [1,3] and [2,4], DimX 2 and
				// DimY 2. Each array needs at least thresCount values, or indexing throws.
				int thresCount = filter.GetThresholdCount();

				Hashtable table = (Hashtable)data;
				string[] y_name = new string[table.Keys.Count];
				double[][] infostatus = new double[thresCount][];
				int pos = 0;

				for(pos=0;pos<thresCount;pos++) {
					infostatus[pos] = new double[table.Keys.Count];
				}

				pos = 0;
				foreach(string x in table.Keys) {
					double[] tmp = (double[])table[x];
					for(int i = 0;i<thresCount;i++) {
						infostatus[i][pos] = tmp[i];
					}
					// Labels are filled in the same enumeration order as the columns, so each
					// label matches its column. That order is the Hashtable's, not the insertion
					// order.
					y_name[pos++] = x;
				}

				ChartUserControl1.GroupLabels = y_name;
				ChartUserControl1.ChartData = infostatus;
				ChartUserControl1.DimX = thresCount;
				ChartUserControl1.DimY = y_name.Length;
			}

			trace_logger.Exiting();
		}
		#endregion

		/// <summary>
		/// Read in Page_Load, initControl and the click handler to build ReportHelper, so it must
		/// be set before the control loads.
		/// </summary>
		public string SharePointSite {
			get { 
				return site;
			}
			set { 
				this.site = value; 
			}
		}

	}
}

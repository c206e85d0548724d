using System;
using System.Drawing;
using System.Diagnostics;
using System.ComponentModel;
using ZenteVex.WorkFlow;
using ZenteVex.Core;

using ZedGraph;

using ZenteVex.Report;

namespace ZenteVex.SharePoint.Control
{
	/// <summary>
	/// Report Chart User Control
	/// </summary>
	public class ChartUserControl : System.Web.UI.UserControl
	{
		/// <summary>
		/// Defines the logger for this class.
		/// </summary>
		private static readonly ZenteVex.SVCore.SVLogger logger = ZenteVex.SVCore.SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());    
		private static readonly ZenteVex.SVCore.SVLogger trace_logger = ZenteVex.SVCore.SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static readonly ZenteVex.SVCore.SVLogger timer_logger = ZenteVex.SVCore.SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

		/// <summary>
		/// Chart title
		/// </summary>
		public string ChartTitle { set { chartTitle = value; } }

		/// <summary>
		/// Draw graph or not
		/// </summary>
		public bool DrawIt { set { draw = value; } }

		/// <summary>
		/// Chart type - bar or pie
		/// </summary>
		public string ChartType { set { chartType = value; } }

		/// <summary>
		/// Workflow process name
		/// </summary>
		public string ProcessName { set { procDefName = value; } }

		/// <summary>
		/// Task name
		/// </summary>
		public string TaskName { set { taskDefName = value; } }

		/// <summary>
		/// Task Actor name
		/// </summary>
		public string ActorName { set { actorName = value; } }

		/// <summary>
		/// Task Start Date
		/// </summary>
		public DateTime StartDate { set { startDate = value; } }

		/// <summary>
		/// Task End Date
		/// </summary>
		public DateTime EndDate { set { endDate = value; } }

		/// <summary>
		/// Report type
		/// </summary>
		public ReportType Type { set { reportType = value; } }

		/// <summary>
		/// Report criteria labels
		/// </summary>
		public String[] CriteriaLabels { set { criteriaLabels = value; } }

		/// <summary>
		/// Report axis labels
		/// </summary>
		public String[] AxisLabels { set { axisLabels = value; } }

		/// <summary>
		/// Report group labels
		/// </summary>
		public String[] GroupLabels { set { groupLabels = value; } }

		/// <summary>
		/// Report bar/slice colors
		/// </summary>
		public System.Drawing.Color[] Colors { set { colors = value; } }

		/// <summary>
		/// Report x data
		/// </summary>
		public double[][] ChartData { set { x = value; } }
		
		/// <summary>
		/// Report X dimension
		/// </summary>
		public int DimX { set { dimX = value; } }

		/// <summary>
		/// Report Y dimension
		/// </summary>
		public int DimY { set { dimY = value; } }

		/// <summary>
		/// Generate all params
		/// </summary>
		/// <param name="_procDefName"></param>
		/// <param name="_taskDefName"></param>
		/// <param name="_actorName"></param>
		/// <param name="_startDate"></param>
		/// <param name="_endDate"></param>
		/// <param name="_chartTitle"></param>
		/// <param name="_reportType"></param>
		public void setMoreParams(String _procDefName, String _taskDefName,
									String _actorName, DateTime _startDate,
									DateTime _endDate, String _chartTitle, ReportType _reportType)
		{
			this.procDefName = _procDefName;
			this.taskDefName = _taskDefName;
			this.actorName = _actorName;
			this.startDate = _startDate;
			this.endDate = _endDate;
			this.chartTitle = _chartTitle;
			this.reportType = _reportType;
		}

		/// <summary>
		/// Width of the chart
		/// </summary>
		public int Width
		{
			get
			{
				return width;
			}
			set
			{
				width = value;
			}
		}
		
		/// <summary>
		/// Height of the chart
		/// </summary>
		public int Height
		{
			get
			{
				return height;
			}
			set
			{
				height = value;
			}
		}

		protected string chartTitle = string.Empty;
		protected string chartType = "BAR";
		protected string[] criteriaLabels;
		protected string[] groupLabels;
		protected double[][] x;
		protected int dimX = 1;
		protected bool draw = false;
		protected System.Drawing.Color[] colors;
		protected String procDefName;
		protected string taskDefName;
		protected string actorName;
		protected DateTime startDate;
		protected DateTime endDate;
		private int width = 600, height = 400;

		/// <summary>
		/// ZedGraph
		/// </summary>
		protected global::ZedGraph.ZedGraphWeb ZedGraphWeb1;

		/// <summary>
		/// Report type
		/// </summary>
		protected ReportType reportType;

		/// <summary>
		/// Y dimension 
		/// </summary>
		protected int dimY;

		/// <summary>
		/// Axis labels
		/// </summary>
		protected string[] axisLabels;

		/// <summary>
		/// Replaces a zero or negative Width or Height with the defaults 600 by 400 before sizing
		/// the graph, so a page that sets Width = 0 still gets a 600 pixel wide chart.
		/// </summary>
		private void Page_Load(object sender, System.EventArgs e)
		{
			var theWidth = this.Width;
			var theHeight = this.Height;
			if (theWidth <= 0)
				theWidth = 600;
			if (theHeight <= 0)
				theHeight = 400;

			ZedGraphWeb1.Width = theWidth;
			ZedGraphWeb1.Height = theHeight;
		}

		#region Web Form Designer generated code
		protected override void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
			this.ZedGraphWeb1.RenderGraph += new ZedGraph.ZedGraphWebControlEventHandler(this.OnRenderGraph);
			this.Load += new System.EventHandler(this.Page_Load);

		}
		#endregion

		// customize each chart

		private void OnRenderGraph(Graphics graph, MasterPane mPane)
		{
			trace_logger.Entering();

			// Nothing at all is drawn, not even the title, until DrawIt has been set to true.
			if (draw == false) return;

			// graph
			GraphPane pane = mPane[0];

			// axis
			pane.Chart.Fill.Type = FillType.None;

			// title and date range

			String temp = String.Empty;
			
			// A site process report covers many processes, so no process name goes into the title.
			// A blank line is added instead so the title keeps the same number of lines either
			// way.
			if (reportType != ReportType.SiteProcessReport)
			{
				temp += "\nProcess Name: " + procDefName;
			}
			else
			{
				temp += "\n ";
			}
            
			temp += "\nReport Period: " + startDate.ToShortDateString() + " - "
					+ endDate.ToShortDateString();

			pane.Title.Text = chartTitle + temp;
			pane.Title.FontSpec.IsItalic = true;
			pane.Title.FontSpec.Size = 16;
			pane.Title.FontSpec.Family = "Times";

			// With no data only the title and date range are rendered, and AxisChange is not
			// called.
			if (x == null)
				return; // there is no data !!!

			if ("BAR".Equals(chartType))
			{
				// The bar chart expects axisLabels to hold at least two entries. Index 0 is the X
				// title and index 1 the Y title.
				pane.YAxis.Title.Text = axisLabels[1];
				pane.XAxis.Title.Text = axisLabels[0];

				// In the single-series case each value gets its own series of length dimY. Only
				// slot i is filled, so each bar sits in its own group. dimY must therefore be at
				// least x[0].Length, and criteriaLabels and colors need one entry per value.
				if (dimX == 1)
				{
					for (int i = 0; i < x[0].Length; i++)
					{
						double[] y = new double[dimY];
						y[i] = x[0][i];
						BarItem myBar = pane.AddBar(criteriaLabels[i], y, null, colors[i]);
						myBar.Bar.Fill = new Fill(colors[i], System.Drawing.Color.White, colors[i], 90F);
					}
				}
				else
				{
					// In the multi-series case, row x[i] is one series across all groups. x,
					// criteriaLabels and colors need at least dimX entries each.
					for (int i = 0; i < dimX; i++)
					{
						BarItem myBar = pane.AddBar(criteriaLabels[i], x[i], null, colors[i]);
						myBar.Bar.Fill = new Fill(colors[i], System.Drawing.Color.White, colors[i], 90F);
					}
				}

				// Bars grow along X from a Y base, so the group labels belong on the Y axis as
				// text labels.
				pane.YAxis.MajorTic.IsBetweenLabels = true;
				pane.YAxis.Scale.TextLabels = groupLabels;
				pane.YAxis.Type = AxisType.Text;
				pane.BarSettings.Type = BarType.Cluster;
				pane.BarSettings.Base = BarBase.Y;

				pane.Chart.Fill = new Fill(System.Drawing.Color.White, System.Drawing.Color.FromArgb(255, 255, 166), 45.0f);
			}
			else
			{
				// The pie uses only the first data row, one slice per value, so colors and
				// criteriaLabels need at least x[0].Length entries.
				for (int i = 0; i < x[0].Length; i++)
				{
					pane.AddPieSlice(x[0][i], colors[i], Color.White, 45.0F, 0, criteriaLabels[i]);
				}
			}

			// AxisChange recalculates the axis ranges for the series just added. It has to run
			// after every AddBar or AddPieSlice call.
			pane.AxisChange(graph);

			trace_logger.Exiting();
		}
	}
}

/*
 * Draws a bar or pie chart as a raw image with ZedGraph from values supplied through write-only
 * properties. Callers set the title, report data, labels and colours first and then call Render,
 * which creates a ZedGraphWeb control and draws it; the control calls back into OnRenderGraph to
 * fill the pane. OnRenderGraph reads every field set earlier, so the label and colour arrays must
 * be at least as long as the data they describe.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Drawing;
using ZedGraph;
using System.Reflection;
using ZenteVex.SVCore;
using ZenteVex.SVConfig;
using ZenteVex.Report;

namespace WFAdminWeb.Models
{
    public class ChartControl
    {
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        private String m_strChartTitle;
        /// <summary>
        /// Only the exact, case-sensitive text "BAR" selects a bar chart; any other value,
        /// including "bar", draws a pie.
        /// </summary>
        private String m_strChartType = "BAR"; //BAR or PIE
        private String m_strProcDefName;
        private String m_strTaskDefName;
        private String m_strActorName;
        private DateTime m_oStartDate;
        private DateTime m_oEndDate;
        //Chart labels
        private String[] m_strCriteriaLabels;
        private String[] m_strGroupLabels;
        private Double[][] chartData;
        private Color[] colors;
        //Chart properties
        private int dimX = 1;
        /// <summary>
        /// Length of the per-bar arrays built in single-series bar mode; it must exceed the highest
        /// index of chartData[0].
        /// </summary>
        private int dimY;
        private int width = 600;
        private int height = 400;
        private ZedGraphWeb m_oZedGraphWeb1;
        private ZenteVex.Report.ReportType m_oReportType;
        private String[] m_strAxisLabels;


        public string ChartTitle
        {
            set { m_strChartTitle = value; }
        }
        public string ChartType
        {
            set { m_strChartType = value; }
        }
        public string ProcessName
        {
            set { m_strProcDefName = value; }
        }
        public string TaskName
        {
            set { m_strTaskDefName = value; }
        }
        public string ActorName
        {
            set { m_strActorName = value; }
        }
        public DateTime StartDate
        {
            set { m_oStartDate = value; }
        }
        public DateTime EndDate
        {
            set { m_oEndDate = value; }
        }
        public ZenteVex.Report.ReportType Type
        {
            set { m_oReportType = value; }
        }
        public String[] CriteriaLabels
        {
            set { this.m_strCriteriaLabels = value; }
        }
        public String[] AxisLabels
        {
            set { this.m_strAxisLabels = value; }
        }
        public String[] GroupLabels
        {
            set { this.m_strGroupLabels = value; }
        }
        public Color[] Colors
        {
            set { colors = value; }
        }
        public Double[][] ChartData
        {
            set { this.chartData = value; }
        }
        public int DimX
        {
            set { this.dimX = value; }
        }
        public int DimY
        {
            set { this.dimY = value; }
        }
        public int Width
        {
            get { return width; }
            set { this.width = value; }
        }
        public int Height
        {
            get { return height; }
            set { this.height = value; }
        }
        public void Render()
        {
            m_oZedGraphWeb1 = new ZedGraphWeb();
            m_oZedGraphWeb1.Width = this.Width;
            m_oZedGraphWeb1.Height = this.Height;

            m_oZedGraphWeb1.RenderMode = ZedGraph.RenderModeType.RawImage;
            // The handler must be attached before Draw, because Draw raises RenderGraph to let
            // OnRenderGraph build the pane.
            m_oZedGraphWeb1.RenderGraph += new ZedGraphWebControlEventHandler(OnRenderGraph);

            m_oZedGraphWeb1.Draw(false);
        }

        private void OnRenderGraph(Graphics graph, MasterPane mPane)
        {
            trace_logger.Entering();
            GraphPane g = mPane[0];

            g.Chart.Fill.Type = FillType.None;

            string strTitle = string.Empty;

            // Actor overdue reports leave out the process name but still add a line break, keeping
            // the title's line count; e.g. title "Overdue" for another report type becomes
            // "Overdue\nProcess Name: X\nReport Period: start - end".
            if (this.m_oReportType != ZenteVex.Report.ReportType.ACTOR_OVERDUE)
            {
                strTitle = strTitle + "\nProcess Name: " + m_strProcDefName;
            }
            else
            {
                strTitle += "\n ";
            }

            strTitle = strTitle + "\nReport Period: " + m_oStartDate.ToShortDateString() + " - " + m_oEndDate.ToShortDateString();
            g.Title.Text = this.m_strChartTitle + strTitle;
            g.Title.FontSpec.IsItalic = true;
            g.Title.FontSpec.Size = 16;
            g.Title.FontSpec.Family = "Times";

            // Without data only the title is drawn.
            if (chartData == null)
            {
                return;
            }
            if ("BAR".Equals(m_strChartType))
            {
                // AxisLabels must hold at least two entries: index 0 titles the X axis and index 1
                // the Y axis.
                g.YAxis.Title.Text = m_strAxisLabels[1];
                g.XAxis.Title.Text = m_strAxisLabels[0];

                //-- To get different colors.  Do not use with MULTIPLE BARS.
                if (dimX == 1)
                {
                    for (int d = 0; d < chartData[0].Length; d++)
                    {
                        // Each value gets its own bar item whose array is zero except at position
                        // d, so it lands in its own group slot with its own colour; e.g. values
                        // {3,5} with DimY 2 give items {3,0} and {0,5}.
                        Double[] data = new Double[this.dimY];
                        data[d] = chartData[0][d];
                        BarItem curve = g.AddBar(m_strCriteriaLabels[d], data, null, colors[d]);
                        curve.Bar.Fill = new Fill(colors[d], Color.White, colors[d], 90.0f);
                    }
                }
                else
                {
                    //-- To get all bars with same color
                    for (int d = 0; d < dimX; d++)
                    {
                        // Here each row of chartData becomes one series drawn in colors[d] and
                        // named by m_strCriteriaLabels[d].
                        BarItem curve = g.AddBar(m_strCriteriaLabels[d], chartData[d], null, colors[d]);
                        curve.Bar.Fill = new Fill(colors[d], Color.White, colors[d], 90.0f);
                    }
                }
                g.YAxis.MajorTic.IsBetweenLabels = true;
                g.YAxis.Scale.TextLabels = m_strGroupLabels;
                g.YAxis.Type = AxisType.Text;
                g.BarSettings.Type = BarType.Cluster;
                // Basing bars on the Y axis draws them horizontally, so the group labels go on the
                // text-type Y axis and values run along X.
                g.BarSettings.Base = BarBase.Y;

                g.Chart.Fill = new Fill(Color.White, Color.FromArgb(255, 255, 166), 45);
            }
            else
            {
                for (int d = 0; d < chartData[0].Length; d++)
                {
                    // One slice per value of the first data row, each with its own colour and
                    // label.
                    g.AddPieSlice(chartData[0][d], colors[d], Color.White, 45.0F, 0.0, m_strCriteriaLabels[d]);
                }
            }
            g.AxisChange(graph);
            trace_logger.Exiting();
        }
    }
}

using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;
using ZenteVex.Report;
using ZenteVex.SVCore;

namespace Enterprise.Tests.Core008
{
    /// <summary>
    /// The report chart as the chart pages draw it, from the report templates that ship in
    /// 008_ZenteVex/config (setting ReportXml): the choices, axes and bands come from the templates,
    /// the counts from the workflow database (nothing listens there).
    /// </summary>
    [Collection("SharePoint farm")]
    public class ReportChartTests : IDisposable
    {
        const string Site = "http://localhost/sites/reports";
        static readonly string Templates = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../008_ZenteVex/config/ReportTemplates.xml"));
        readonly ZenteVexConfiguration configuration;

        public ReportChartTests()
        {
            configuration = new ZenteVexConfiguration("<add key='ReportXml' value='" + Templates + "' />"
                + ZenteVexConfiguration.UnreachableDatabase);
            configuration.Farm("5a1e0000-0000-4000-8000-0000000000c1",
                "<Site Id='5a1e0000-0000-4000-8000-000000000070' Url='" + Site + "'><Web Id='5a1e0000-0000-4000-8000-000000000072' Name='' Title='Reports' /></Site>");
            // The site's settings are those of its web application, which an earlier test may have loaded from its own file.
            GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration("5a1e0000-0000-4000-8000-0000000000c1").Invalidate();
        }

        public void Dispose()
        {
            configuration.Dispose();
        }

        [Fact]
        public void TheChartIsLaidOutFromTheTemplatesAndCountedInTheDatabase()
        {
            ReportHelper report = new ReportHelper(Site);
            string[] types = report.getReportType().Select(t => t.Value).ToArray();
            Assert.Equal(new[] { "0", "1", "3", "4", "5" }, types);
            foreach (string type in types)
            {
                // Every listed report and chart can be drawn: its type names a report, and it has bands and axes.
                ReportType reportType = (ReportType)Enum.Parse(typeof(ReportType), type);
                report.setReportParms("Overdue", "BAR", "Approval", "", "", DateTime.Now.AddMonths(-1), DateTime.Now, reportType);
                IThresholdFilter filter = report.getChartFilter();
                Assert.Equal(filter.GetThresholdCount(), filter.GetColors().Length);
                Assert.Contains("BAR", report.getReportChartType(type).Select(c => c.Value));
                Assert.DoesNotContain("", report.GetAxisLabels(type, "BAR"));
            }

            report.setReportParms("Processes", "BAR", "Approval", "", "", DateTime.Now.AddMonths(-1), DateTime.Now, ReportType.ProcessReport);
            IThresholdFilter bands = report.getChartFilter();
            Assert.Equal(new[] { "On time", "Late" }, bands.GetLabels());
            Assert.Equal(Color.FromArgb(192, 0, 0), bands.GetThresholdColor(1));
            // Two days allowed: done within two days is on time, later is late.
            DateTime start = new DateTime(2024, 3, 4, 9, 0, 0);
            Assert.Equal(0, bands.GetThresholdID(new ChartDataPoint(start, start.AddHours(5), 2)));
            Assert.Equal(0, bands.GetThresholdID(new ChartDataPoint(start, start.AddDays(1.9), 2)));
            Assert.Equal(1, bands.GetThresholdID(new ChartDataPoint(start, start.AddDays(2.5), 2)));

            Exception failure = Assert.ThrowsAny<Exception>(() => report.getChartData(bands));
            Assert.Contains("System.Data.SqlClient.SqlConnection.Open", failure.ToString());
        }
    }
}

/*
 * Backs a report page for one site: it reads the connection string and report XML path from that
 * site's configuration, stores the site web's ID as the report context, and loads the XML. It
 * lists process and task names from the database, and report types, chart types and axis labels
 * from the XML. Callers construct it, call setReportParms, get a filter from getChartFilter, then
 * pass that filter to getChartData, which hands the stored parameters to a ReportEngine.
 * ProcessDefComparer orders process definitions so that duplicate names end up next to each other.
 */
#region Using Directives

using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Reflection;
using System.Web.UI.WebControls;
using System.Xml;
using System.Xml.Xsl;
using Microsoft.SharePoint;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;

#endregion

namespace ZenteVex.Report
{
    public class ReportHelper
    {
        #region Class Variables

        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Title and chart type are only stored by setReportParms; the process, task, actor, date
        /// and report-type fields drive getChartFilter and getChartData.
        /// </summary>
        protected string _chartTitle = string.Empty;
        protected string _chartType = "BAR";

        protected string _procDefName;
        protected string _taskDefName;
        protected string _actorName;
        protected DateTime _startDate;
        protected DateTime _endDate;
        protected ReportType _reportType;

        /// <summary>
        /// Holds the SharePoint web's ID as a string; it becomes the context that queries match
        /// against WFPROCDEF.Context and ProcessContext.
        /// </summary>
        protected string _reqContext;
        protected string _sqlString;
        protected string _reportXmlFile;
        protected string _graphDir;
        protected XmlDocument _xmlDoc;

        #endregion

        #region Constructor

        /// <summary>
        /// The web ID is read under SharePoint impersonation, and the site/web pair is disposed as
        /// soon as the ID is copied out. XmlDocument.Load throws if the configured report file
        /// cannot be read, so construction then fails.
        /// </summary>
        public ReportHelper(string theSite)
        {
            trace_logger.Entering();
            SVConfigurationContext ctx = new SVConfigurationContext(theSite);
            IGlobalConfiguration globalConfiguration = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(ctx);

            _sqlString = globalConfiguration.GetValue("SqlConnection");
            _reportXmlFile = globalConfiguration.GetValue("ReportXml");
            using (IDisposable imp = SVUtility.GetSharePointImpersonator())
            {
                using (SiteWebPair theSiteWebPair = SVCoreUtility.GetSiteWebPair(theSite))
                {
                    SPSite site = theSiteWebPair.Site;
                    SPWeb web = theSiteWebPair.Web;
                    _reqContext = web.ID.ToString();
                }
            }
            _xmlDoc = new XmlDocument();
            _xmlDoc.Load(_reportXmlFile);
            trace_logger.Exiting();
        }
        #endregion

        #region Public Method

        public void setReportParms(string title, string type, string processName, string taskname, string actorName,
            DateTime startDate, DateTime endDate, ReportType reportType)
        {
            trace_logger.Entering();
            _chartTitle = title;
            _chartType = type;
            _procDefName = processName;
            _taskDefName = taskname;
            _actorName = actorName;
            // ToUniversalTime treats Unspecified values as local time and leaves Utc values
            // unchanged; the engine later formats these dates without any zone marker.
            _startDate = startDate.ToUniversalTime();
            _endDate = endDate.ToUniversalTime();
            _reportType = reportType;
            trace_logger.Exiting();
        }

        /// <summary>
        /// Returns the names of process definitions with ProcessType 0 and Status 3 in this
        /// context, one entry per name, or an empty array when the query returns null. Sorting by
        /// name and then version puts equal names side by side, so comparing each name with the
        /// previous one keeps exactly one per name. Example: [B v1, A v2, A v1] sorts to [A v1, A
        /// v2, B v1] and gives ["A", "B"].
        /// </summary>
        public string[] getProcessNames(SVDateTime svDT)
        {
            trace_logger.Entering();

            string[] lprocessDefs = new string[0];
            WFContext lContext = new WFContext();
            lContext.setSqlConnection(_sqlString);
            IGlobalConfiguration globalConfiguration = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration();
            using (ISVCoreImpersonator c = SVCoreUtility.GetDatabaseImpersonator(globalConfiguration))
            {
                lContext.openConnection();
            }

            lContext.setContainer(_reqContext);
            Object[] processDefs = WFProcessDef.query(lContext, " Name like '%' AND ProcessType = 0 AND Status = 3", svDT);
            if (processDefs != null)
            {
                Array.Sort(processDefs, new ProcessDefComparer());
                ArrayList newProcessDefs = new ArrayList();
                string lastName = null;

                foreach (WFProcessDef aProcessDef in processDefs)
                {
                    if (aProcessDef.getName() != lastName)
                    {
                        lastName = aProcessDef.getName();
                        newProcessDefs.Add(aProcessDef);
                    }
                }

                lprocessDefs = new string[newProcessDefs.Count];
                int lCount = 0;

                foreach (WFProcessDef aProcessDef in newProcessDefs)
                {
                    lprocessDefs[lCount++] = aProcessDef.getName();
                }
            }
            lContext.closeConnection();
            trace_logger.Exiting();
            return lprocessDefs;
        }

        /// <summary>
        /// Returns the distinct task names of types 3 and 4 for one process in this context, or an
        /// empty array when there are no rows; a DBNull TaskName makes the string cast throw.
        /// </summary>
        public string[] getTaskNames(string theProcessDef)
        {
            trace_logger.Entering();
            string[] lTaskNames = new string[0];
            WFContext lContext = new WFContext();
            lContext.setSqlConnection(_sqlString);
            IGlobalConfiguration globalConfiguration = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration();
            using (ISVCoreImpersonator c = SVCoreUtility.GetDatabaseImpersonator(globalConfiguration))
            {
                lContext.openConnection();
            }

            lContext.setContainer(_reqContext);

            string lqb = "select DISTINCT  TaskName from TaskDefinitionReportView where ProcessName=@processName AND ProcessContext=@context AND TaskType in (3,4)";

            SqlCommand cmd = null;
            cmd = new SqlCommand(lqb, lContext.getConn());
            cmd.Parameters.AddWithValue("@processName", theProcessDef ?? string.Empty);
            cmd.Parameters.AddWithValue("@context", Convert.ToString(lContext.getContainer()));
            SqlDataAdapter da = new SqlDataAdapter(cmd);
            DataSet ds = new DataSet();
            da.Fill(ds);
            if (ds.Tables[0].Rows.Count > 0)
            {
                lTaskNames = new string[ds.Tables[0].Rows.Count];
                int lCount = 0;

                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    lTaskNames[lCount++] = (string)row["TaskName"];
                }
            }
            lContext.closeConnection();

            trace_logger.Exiting();
            return lTaskNames;
        }

        /// <summary>
        /// Builds one ListItem per /Reports/Report element, with the label as its text and the type
        /// as its value; a missing label or type attribute throws NullReferenceException.
        /// </summary>
        public ListItem[] getReportType()
        {
            trace_logger.Entering();

            ListItem[] retVal = new ListItem[0];
            XmlNodeList Nodes = _xmlDoc.SelectNodes("/Reports/Report");

            retVal = new ListItem[Nodes.Count];
            int x = 0;

            foreach (XmlNode aNode in Nodes)
            {
                ListItem li;
                li = new ListItem(aNode.Attributes["label"].Value, aNode.Attributes["type"].Value);
                retVal[x++] = li;
            }
            trace_logger.Exiting();
            return retVal;
        }

        /// <summary>
        /// An unknown reportType makes SelectSingleNode return null, so the following SelectNodes
        /// call throws NullReferenceException.
        /// </summary>
        public ListItem[] getReportChartType(string reportType)
        {
            trace_logger.Entering();
            ListItem[] retVal = new ListItem[0];

            XmlNode reportNode = _xmlDoc.SelectSingleNode("/Reports/Report[@type='" + reportType + "']");
            XmlNodeList Nodes = reportNode.SelectNodes("chart");

            retVal = new ListItem[Nodes.Count];
            int x = 0;

            foreach (XmlNode aNode in Nodes)
            {
                ListItem li;
                li = new ListItem(aNode.Attributes["label"].Value, aNode.Attributes["type"].Value);
                retVal[x++] = li;
            }

            trace_logger.Exiting();
            return retVal;
        }

        /// <summary>
        /// Each attribute is read inside its own try block, so a missing labelX still lets labelY
        /// be read. A missing chart node leaves both entries as empty strings.
        /// </summary>
        public string[] GetAxisLabels(string reportType, string chartType)
        {
            trace_logger.Entering();
            string[] retVal = new string[2];
            retVal[0] = "";
            retVal[1] = "";
            XmlNode Node = _xmlDoc.SelectSingleNode("/Reports/Report[@type='" + reportType + "']/chart[@type='" + chartType + "']");

            try
            {
                retVal[0] = Node.Attributes["labelX"].Value;
            }
            catch (Exception)
            {
            }

            try
            {
                retVal[1] = Node.Attributes["labelY"].Value;
            }
            catch (Exception)
            {
            }

            trace_logger.Exiting();
            return retVal;
        }

        /// <summary>
        /// The filter is found through the numeric value of _reportType, so the XML Report type
        /// attributes must be those numbers. Before setReportParms is called, _reportType holds the
        /// enum's zero value.
        /// </summary>
        public IThresholdFilter getChartFilter()
        {
            trace_logger.Entering();
            IThresholdFilter retVal = ThresholdFilter.getThresholdFilter(((short)_reportType).ToString(), _xmlDoc);

            trace_logger.Exiting();
            return retVal;
        }

        public object getChartData(IThresholdFilter iFilter)
        {
            trace_logger.Entering();

            // These calls also fill the filter's cached label and color arrays, which
            // GetThresholdLabel and GetThresholdColor read later.
            string[] labels = iFilter.GetLabels();
            System.Drawing.Color[] colors = iFilter.GetColors();

            object retVal = null;
            IReportDataSource rds = new ReportEngine();
            // ActorReport and any other type without a case leave retVal null; otherwise the
            // result is a double[] for single-series reports or a Hashtable for grouped ones.
            switch (_reportType)
            {
                case ReportType.ProcessReport:
                    retVal = rds.GetEnterpriseProcessBinReportData(_procDefName, _reqContext, _startDate, _endDate, iFilter);
                    break;

                case ReportType.TaskReport:
                    retVal = rds.GetProcessTaskBinReportData(_procDefName, _reqContext, _taskDefName, _startDate, _endDate, iFilter);
                    break;

                case ReportType.ProcessTasksReport:
                    retVal = rds.GetEnterpriseProcessTasksBinReportData(_procDefName, _reqContext, _startDate, _endDate, iFilter);
                    break;

                case ReportType.SiteProcessReport:
                    retVal = rds.GetEnterpriseSiteProcessBinReportData(_procDefName, _reqContext, _startDate, _endDate, iFilter);
                    break;

                case ReportType.ProcessActorsReport:
                    retVal = rds.GetEnterpriseProcessActorsBinReportData(_procDefName, _reqContext, _startDate, _endDate, iFilter);
                    break;
            }

            trace_logger.Exiting();
            return retVal;
        }
        #endregion
    }

    //
    // Sort Process Def
    //
    class ProcessDefComparer : IComparer
    {
        /// <summary>
        /// Compares by name and then by version. Example: two definitions named "A" with versions 1
        /// and 2 compare by version, so version 1 sorts first.
        /// </summary>
        public int Compare(Object x, Object y)
        {
            WFProcessDef obj1 = (WFProcessDef)x;
            WFProcessDef obj2 = (WFProcessDef)y;

            int iCompare = obj1.getName().CompareTo(obj2.getName());

            if (iCompare == 0)
            {
                iCompare = obj1.getVersion().CompareTo(obj2.getVersion());
            }
            return iCompare;
        }
    }
}

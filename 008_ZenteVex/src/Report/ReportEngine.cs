/*
 * Pulls completed workflow records from the database for one of several report kinds, turns each
 * row into a ChartDataPoint, and counts those points into bins chosen by an IThresholdFilter. Each
 * public Get...BinReportData method calls GetDataPoint with a ReportType, asks the filter how many
 * bins there are, and asks it which bin each point falls in. Points whose bin index is out of
 * range are not counted. The single-series methods return one array of counts, and the grouped
 * methods return a Hashtable holding one array per GroupBy value. GetDataPoint opens its own
 * connection on every call and returns null when no rows come back, and each caller passes that
 * null on unchanged.
 */
#region Using Directives

using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;

#endregion

namespace ZenteVex.Report
{
    /// <summary>
    /// Calculate the Data Point Data
    /// </summary>
    public class ReportEngine : IReportDataSource
    {
        #region Class Variables

        /// <summary>
        /// Loggers are named after the declaring type, and the trace logger adds a "Trace." prefix;
        /// trace_logger brackets each public method with Entering and Exiting calls.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        #endregion

        #region Constructors

        /// <summary>
        /// The engine keeps no per-instance state, because every call reads the global
        /// configuration and opens its own connection.
        /// </summary>
        public ReportEngine()
        {
        }
        #endregion

        #region Public Interface

        /// <summary>
        /// Returns null when GetDataPoint finds no rows; otherwise returns one count per filter
        /// criterion. Example: with 3 criteria and points mapped to 0, 2, 2 and -1, the result is
        /// [1, 0, 2].
        /// </summary>
        public double[] GetEnterpriseProcessBinReportData(string theProcDefName, string theContext, DateTime theStartDate,
            DateTime theEndDate, IThresholdFilter theFilter)
        {
            trace_logger.Entering();

            ChartDataPoint[] lDataPointArray = GetDataPoint(theProcDefName, theContext, "", "", theStartDate,
                theEndDate, ReportType.ProcessReport);
            if (logger.IsDebugEnabled)
            {
                // Concatenating an array into a string prints its type name rather than its
                // contents, so the length is logged on a separate line.
                logger.Debug("dataPointArray = " + lDataPointArray);
                if (lDataPointArray != null) 
	                logger.Debug("dataPointArray.Length = " + lDataPointArray.Length);
            }

            if (lDataPointArray == null)
                return null;

            int lBinCount = theFilter.GetThresholdCount();
            if (logger.IsDebugEnabled)
	            logger.Debug("binCount = " + lBinCount);

            double[] lBins = new double[lBinCount];

            for (int x = 0; x < lBinCount; x++)
            {
                lBins[x] = 0;
            }

            for (int x = 0; x < lDataPointArray.Length; x++)
            {
                ChartDataPoint lDataPoint = lDataPointArray[x];
                int lBinKey = theFilter.GetThresholdID(lDataPoint);

                // GetThresholdID returns -1 when no criterion range matches, so such points are
                // left out and the bin totals can be smaller than the number of points.
                if (lBinKey > -1 && lBinKey < lBinCount)
                {
                    lBins[lBinKey]++;
                }
            }

            trace_logger.Exiting();
            return lBins;
        }

        /// <summary>
        /// Groups task assignments by each point's GroupBy value, and each group gets its own
        /// zeroed bin array of length GetThresholdCount. Example: with 2 bins and points (A→0),
        /// (B→1), (A→0), the result is {A: [2, 0], B: [0, 1]}.
        /// </summary>
        public Hashtable GetEnterpriseProcessTasksBinReportData(string theProcessDefinitionName, string theContext,
            DateTime theStartDate, DateTime theEndDate, IThresholdFilter theFilter)
        {
            trace_logger.Entering();

            ChartDataPoint[] lDataPointArray = GetDataPoint(theProcessDefinitionName, theContext, "", "", theStartDate,
                  theEndDate, ReportType.ProcessTasksReport);

            if (lDataPointArray == null) 
                return null;

            Hashtable retVal = new Hashtable();

            int lBinCount = theFilter.GetThresholdCount();
            double[] bins = null;

            for (int x = 0; x < lDataPointArray.Length; x++)
            {
                ChartDataPoint lDataPoint = lDataPointArray[x];
                // The first point of a group creates and stores its array, and later points fetch
                // that same array by key and increment it in place. Hashtable.Contains throws
                // ArgumentNullException on a null key, so a point with a null GroupBy makes the
                // whole call fail.
                if (!retVal.Contains(lDataPoint.GroupBy))
                {
                    bins = new double[lBinCount];
                    for (int y = 0; y < lBinCount; y++)
                    {
                        bins[y] = 0;
                    }
                    retVal.Add(lDataPoint.GroupBy, bins);
                }
                else
                {
                    bins = (double[])retVal[lDataPoint.GroupBy];
                }

                int lBinKey = theFilter.GetThresholdID(lDataPoint);
                if (lBinKey > -1 && lBinKey < lBinCount)
                {
                    bins[lBinKey]++;
                }
            }

            trace_logger.Exiting();
            return retVal;
        }

        /// <summary>
        /// The SiteProcessReport query does not filter on the process name; it groups every
        /// completed process in the context by definition name, which is taken from the query's
        /// fourth column.
        /// </summary>
        public Hashtable GetEnterpriseSiteProcessBinReportData(string theProcessDefinitionName, string theContext,
            DateTime theStartDate, DateTime theEndDate, IThresholdFilter theFilter)
        {
            trace_logger.Entering();

            ChartDataPoint[] lDataPointArray = GetDataPoint(theProcessDefinitionName, theContext, "", "",
                  theStartDate, theEndDate, ReportType.SiteProcessReport);

            if (lDataPointArray == null)
                return null;

            Hashtable retVal = new Hashtable();

            int lBinCount = theFilter.GetThresholdCount();
            double[] bins = null;

            for (int x = 0; x < lDataPointArray.Length; x++)
            {
                ChartDataPoint lDataPoint = lDataPointArray[x];
                if (!retVal.Contains(lDataPoint.GroupBy))
                {
                    bins = new double[lBinCount];
                    for (int y = 0; y < lBinCount; y++)
                    {
                        bins[y] = 0;
                    }
                    retVal.Add(lDataPoint.GroupBy, bins);
                }
                else
                {
                    bins = (double[])retVal[lDataPoint.GroupBy];
                }

                int lBinKey = theFilter.GetThresholdID(lDataPoint);

                if (lBinKey > -1 && lBinKey < lBinCount)
                    bins[lBinKey]++;
            }

            trace_logger.Exiting();
            return retVal;
        }

        /// <summary>
        /// Groups assignments by the performer's full name, which the ProcessActorsReport query
        /// returns as its fourth column; the counting is the same as in the other grouped methods.
        /// </summary>
        public Hashtable GetEnterpriseProcessActorsBinReportData(string theProcessDefinitionName, string theContext,
            DateTime theStartDate, DateTime theEndDate, IThresholdFilter theFilter)
        {
            trace_logger.Entering();

            ChartDataPoint[] lDataPointArray = GetDataPoint(theProcessDefinitionName, theContext, "", "",
                  theStartDate, theEndDate, ReportType.ProcessActorsReport);

            if (lDataPointArray == null) 
                return null;

            Hashtable retVal = new Hashtable();

            int lBinCount = theFilter.GetThresholdCount();
            double[] bins = null;

            for (int x = 0; x < lDataPointArray.Length; x++)
            {
                ChartDataPoint lDataPoint = lDataPointArray[x];
                if (!retVal.Contains(lDataPoint.GroupBy))
                {
                    bins = new double[lBinCount];
                    for (int y = 0; y < lBinCount; y++)
                    {
                        bins[y] = 0;
                    }
                    retVal.Add(lDataPoint.GroupBy, bins);
                }
                else
                {
                    bins = (double[])retVal[lDataPoint.GroupBy];
                }

                int lBinKey = theFilter.GetThresholdID(lDataPoint);

                if (lBinKey > -1 && lBinKey < lBinCount)
                {
                    bins[lBinKey]++;
                }
            }

            trace_logger.Exiting();
            return retVal;
        }

        /// <summary>
        /// Bins the assignments of one named task within one process definition, using the
        /// TaskReport query, and returns null when no rows match.
        /// </summary>
        public double[] GetProcessTaskBinReportData(string theProcDefName, string theContext, string theTaskName,
            DateTime theStartDate, DateTime theEndDate, IThresholdFilter theFilter)
        {
            trace_logger.Entering();

            ChartDataPoint[] lDataPointArray = GetDataPoint(theProcDefName, theContext, theTaskName, "", theStartDate,
                theEndDate, ReportType.TaskReport);

            if (lDataPointArray == null) 
                return null;

            int lBinCount = theFilter.GetThresholdCount();
            double[] lBins = new double[lBinCount];

            for (int x = 0; x < lBinCount; x++)
            {
                lBins[x] = 0;
            }

            for (int x = 0; x < lDataPointArray.Length; x++)
            {
                ChartDataPoint lDataPoint = lDataPointArray[x];
                int lBinKey = theFilter.GetThresholdID(lDataPoint);

                if (lBinKey > -1 && lBinKey < lBinCount)
                {
                    lBins[lBinKey]++;
                }
            }

            trace_logger.Exiting();
            return lBins;
        }

        public double[] GetWorkflowParticipantBinReportData(string theProcDefName, string theContext,
            string theTaskName, string theWorkflowParticipant, DateTime theStartDate, DateTime theEndDate,
            IThresholdFilter theFilter)
        {
            trace_logger.Entering();

            ChartDataPoint[] lDataPointArray = GetDataPoint(theProcDefName, theContext, theTaskName,
                theWorkflowParticipant, theStartDate, theEndDate, ReportType.ActorReport);

            if (lDataPointArray == null) 
                return null;

            int lBinCount = theFilter.GetThresholdCount();
            double[] lBins = new double[lBinCount];

            for (int x = 0; x < lBinCount; x++)
            {
                lBins[x] = 0;
            }

            for (int x = 0; x < lDataPointArray.Length; x++)
            {
                ChartDataPoint lDataPoint = lDataPointArray[x];
                int lBinKey = theFilter.GetThresholdID(lDataPoint);

                if (lBinKey > -1 && lBinKey < lBinCount)
                {
                    lBins[lBinKey]++;
                }
            }

            trace_logger.Exiting();
            return lBins;
        }


        /// <summary>
        /// Reads the "SqlConnection" setting, opens a connection, chooses the SQL by type, binds
        /// the parameters, fills a DataSet and maps each row to a ChartDataPoint. Returns null when
        /// there is no table or the table has no rows.
        /// </summary>
        public ChartDataPoint[] GetDataPoint(string theProcDefName, string theContext, string theTaskName,
            string theWorkflowParticipant, DateTime theStartDate, DateTime theEndDate, ReportType type)
        {
            trace_logger.Entering();

            IGlobalConfiguration globalConfiguration = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration();
            string connectionString = globalConfiguration.GetValue("SqlConnection");
            WorkFlow.WFContext lContext = new WorkFlow.WFContext();
            lContext.setSqlConnection(connectionString);
            // Only openConnection runs inside the impersonation scope; the impersonator is
            // disposed straight afterwards, and the query then uses the connection that is already
            // open.
            using (ISVCoreImpersonator c = SVCoreUtility.GetDatabaseImpersonator(globalConfiguration))
            {
                lContext.openConnection();
            }

            // The container set here is read back later through getContainer and bound to
            // @context, so every query is limited to this context.
            lContext.setContainer(theContext);

            string lsql = "";

            // A ReportType with no case here leaves lsql empty; the fill below then fails, and the
            // catch block closes the connection and rethrows.
            switch (type)
            {
                case ReportType.ProcessReport:
                    // The dates are written inline in invariant "s" format (yyyy-MM-ddTHH:mm:ss),
                    // and both ends of the range are inclusive. The column order must stay
                    // Duration, start date, end date, because the row mapping below reads the
                    // columns by position.
                    lsql = "select Duration, WFPROCESS.CreationDate, WFPROCESS.CompletionDate from WFPROCDEF,WFPROCESS where WFPROCDEF.Name=@procDefName AND WFPROCESS.defid=WFPROCDEF.ID AND WFPROCESS.CreationDate>='" +
                        theStartDate.ToString("s", System.Globalization.CultureInfo.InvariantCulture) + "' AND WFPROCESS.CreationDate<='" + theEndDate.ToString("s", System.Globalization.CultureInfo.InvariantCulture) + "' AND WFPROCESS.status in (3,5,6) AND WFPROCDEF.Context = @context";
                    break;

                case ReportType.SiteProcessReport:
                    // Unlike ProcessReport, this query does not restrict WFPROCDEF.Name, and it
                    // adds that name as a fourth column for grouping.
                    lsql = "select Duration, WFPROCESS.CreationDate, WFPROCESS.CompletionDate, WFPROCDEF.Name from WFPROCDEF,WFPROCESS where  WFPROCESS.defid=WFPROCDEF.ID AND WFPROCESS.CreationDate>='" +
                        theStartDate.ToString("s", System.Globalization.CultureInfo.InvariantCulture) + "' AND WFPROCESS.CreationDate<='" + theEndDate.ToString("s", System.Globalization.CultureInfo.InvariantCulture) + "' AND WFPROCESS.status in (3,5,6) AND WFPROCDEF.Context = @context";
                    break;

                case ReportType.TaskReport:
                    // The date range applies to WFASSIGNMENT.AssignedDate rather than to the
                    // process creation date, and the assignment's completed date becomes the
                    // point's end date.
                    lsql = "select WFACTDEF.Duration, WFASSIGNMENT.AssignedDate, WFASSIGNMENT.CompletedDate from WFACTDEF, WFASSIGNMENT, WFPROCESS, WFPROCDEF where  WFASSIGNMENT.ProcessId = WFPROCESS.ID and  WFASSIGNMENT.InternalTag = WFACTDEF.InternalTag and WFASSIGNMENT.Status in (3,4,5"
                        + ") and WFPROCESS.DefId = WFPROCDEF.ID and WFPROCDEF.ID = WFACTDEF.PROCID and WFACTDEF.Type in ("
                        + "3,4) and WFPROCDEF.ProcessType=0 and WFACTDEF.Name =@taskName"
                        + " and WFPROCDEF.Name =@procDefName AND WFASSIGNMENT.AssignedDate>='"
                        + theStartDate.ToString("s", System.Globalization.CultureInfo.InvariantCulture) + "' AND WFASSIGNMENT.AssignedDate<='" + theEndDate.ToString("s", System.Globalization.CultureInfo.InvariantCulture)
                        + "' AND WFPROCDEF.Context = @context";
                    break;

                case ReportType.ProcessTasksReport:
                    // DISTINCT applies to the four selected values, so two assignments of the same
                    // task with the same duration and the same dates collapse into one point.
                    lsql = "select DISTINCT WFACTDEF.Duration, WFASSIGNMENT.AssignedDate, WFASSIGNMENT.CompletedDate, WFACTDEF.Name from WFASSIGNMENT INNER JOIN  WFPROCESS ON WFASSIGNMENT.ProcessId = WFPROCESS.ID INNER JOIN  WFPROCDEF ON WFPROCESS.DefId = WFPROCDEF.ID INNER JOIN  WFACTDEF ON WFPROCDEF.ID = WFACTDEF.PROCID AND WFASSIGNMENT.InternalTag = WFACTDEF.InternalTag  where WFASSIGNMENT.Status in ("
                        + "3,4,5) and WFACTDEF.Type in ("
                        + "3,4) and WFPROCDEF.ProcessType=0 and WFPROCDEF.Name ="
                        + "@procDefName AND WFASSIGNMENT.AssignedDate>='"
                        + theStartDate.ToString("s", System.Globalization.CultureInfo.InvariantCulture) + "' AND WFASSIGNMENT.AssignedDate<='" + theEndDate.ToString("s", System.Globalization.CultureInfo.InvariantCulture)
                        + "' AND WFPROCDEF.Context = @context";
                    break;

                case ReportType.ProcessActorsReport:
                    // The join matches WFASSIGNMENT.Actor to WFPERFORMER.Name within the same
                    // process, and it returns FullName as the grouping column; DISTINCT collapses
                    // identical rows as in the query above.
                    lsql = "select DISTINCT WFACTDEF.Duration, WFASSIGNMENT.AssignedDate, WFASSIGNMENT.CompletedDate, WFPERFORMER.FullName from WFASSIGNMENT INNER JOIN  WFPROCESS ON WFASSIGNMENT.ProcessId = WFPROCESS.ID INNER JOIN  WFPROCDEF ON WFPROCESS.DefId = WFPROCDEF.ID INNER JOIN  WFACTDEF ON WFPROCDEF.ID = WFACTDEF.PROCID AND WFASSIGNMENT.InternalTag = WFACTDEF.InternalTag INNER JOIN  WFPERFORMER ON WFPERFORMER.ProcId = WFPROCESS.ID AND WFASSIGNMENT.Actor = WFPERFORMER.Name  where WFASSIGNMENT.Status in ("
                        + "3,4,5) and WFACTDEF.Type in ("
                        + "3,4) and WFPROCDEF.ProcessType=0 and WFPROCDEF.Name ="
                        + "@procDefName AND WFASSIGNMENT.AssignedDate>='"
                        + theStartDate.ToString("s", System.Globalization.CultureInfo.InvariantCulture) + "' AND WFASSIGNMENT.AssignedDate<='" + theEndDate.ToString("s", System.Globalization.CultureInfo.InvariantCulture)
                        + "' AND WFPROCDEF.Context = @context";
                    break;

                case ReportType.ActorReport:
                    // This is the TaskReport query with an extra WFASSIGNMENT.Actor = @actor
                    // condition.
                    lsql = "select WFACTDEF.Duration, WFASSIGNMENT.AssignedDate, WFASSIGNMENT.CompletedDate from WFACTDEF, WFASSIGNMENT, WFPROCESS, WFPROCDEF where  WFASSIGNMENT.ProcessId = WFPROCESS.ID and  WFASSIGNMENT.InternalTag = WFACTDEF.InternalTag and WFASSIGNMENT.Status in (3,4,5"
                        + ") and WFPROCESS.DefId = WFPROCDEF.ID and WFPROCDEF.ID = WFACTDEF.PROCID and WFACTDEF.Type in ("
                        + "3,4) and WFPROCDEF.ProcessType=0 and WFACTDEF.Name =@taskName"
                        + " and WFPROCDEF.Name =@procDefName AND WFASSIGNMENT.AssignedDate>='"
                        + theStartDate.ToString("s", System.Globalization.CultureInfo.InvariantCulture) + "' AND WFASSIGNMENT.AssignedDate<='" + theEndDate.ToString("s", System.Globalization.CultureInfo.InvariantCulture)
                          + "' AND WFASSIGNMENT.Actor = @actor"
                          + " AND WFPROCDEF.Context = @context";
                    break;
            }
            if (logger.IsDebugEnabled)
                logger.Debug("Query: " + lsql);

            try
            {
            SqlCommand cmd = new SqlCommand(lsql, lContext.getConn());
            // All four parameters are added for every report type, even when the query text does
            // not use them, and null name arguments are bound as empty strings.
            cmd.Parameters.AddWithValue("@procDefName", theProcDefName ?? string.Empty);
            cmd.Parameters.AddWithValue("@taskName", theTaskName ?? string.Empty);
            cmd.Parameters.AddWithValue("@actor", theWorkflowParticipant ?? string.Empty);
            cmd.Parameters.AddWithValue("@context", Convert.ToString(lContext.getContainer()));
            SqlDataAdapter da = new SqlDataAdapter(cmd);
            DataSet ds = new DataSet();
            da.Fill(ds);

            // A SELECT normally fills one table; having no table at all and having zero rows both
            // lead to null rather than an empty array.
            if (ds.Tables.Count == 0)
            {
                lContext.closeConnection();
                return null;
            }

            int lResultCount = ds.Tables[0].Rows.Count;
            if (logger.IsDebugEnabled)
                logger.Debug("Result Count: " + lResultCount);

            if (lResultCount == 0)
            {
                lContext.closeConnection();
                return null;
            }

            ArrayList lResultDataPoint = new ArrayList();

            foreach (DataRow aRow in ds.Tables[0].Rows)
            {
                ChartDataPoint dataPoint = null;

                switch (type)
                {
                    case ReportType.ProcessTasksReport:
                    case ReportType.ProcessActorsReport:
                    case ReportType.SiteProcessReport:
                        // Column 0 must come back as a 32-bit int and columns 1 and 2 as DateTime;
                        // a DBNull or any other type makes the cast throw. Column 0 is divided by
                        // 24 using integer division, so 50 becomes 2. Column 3 is passed as the
                        // point's string grouping value.
                        dataPoint = new ChartDataPoint((DateTime)aRow.ItemArray[1], (DateTime)aRow.ItemArray[2], (int)aRow.ItemArray[0] / 24, (string)aRow.ItemArray[3]);
                        break;

                    default:
                        dataPoint = new ChartDataPoint((DateTime)aRow.ItemArray[1], (DateTime)aRow.ItemArray[2], (int)aRow.ItemArray[0] / 24);
                        break;
                }

                lResultDataPoint.Add(dataPoint);
            }

            // The connection is closed on the normal paths shown, and also when Fill or a row
            // cast throws.
            lContext.closeConnection();
            // Copies the untyped ArrayList into a typed array with the same length and order as
            // the rows.
            ChartDataPoint[] lChartDataPoint = new ChartDataPoint[lResultDataPoint.Count];
            lResultDataPoint.CopyTo(lChartDataPoint, 0);
            
            trace_logger.Exiting();
            return lChartDataPoint;
            }
            catch
            {
                // Closes the connection on any failure, for example from the fill or a cast, and
                // then rethrows the original exception with its stack trace.
                lContext.closeConnection();
                throw;
            }
        }

        #endregion
    }
}

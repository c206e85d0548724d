/*
 * Waits for a workflow process's child processes. It loads ProcessId through a context built from
 * SiteUrl; once no child is running it completes the waiting assignment and returns OK. Otherwise
 * it returns a resume time so the executor runs again later. The wait between checks comes from
 * Interval, with one minute as the fallback.
 */
using System;
using System.Threading;
using System.Resources;
using System.Reflection;
using Microsoft.SharePoint;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;
using ZenteVex.SharePoint.Impl;

namespace ZenteVex.Service
{
    public class WaitForChildProcessesExecutor : ExecutorCommon, IServiceExecutor
    {
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());
        
        private string rescheduleType;
        private string siteUrl;
        private string interval;

        public override String ToString()
        {
            return base.ToString() + ", Reschedule Type: " + this.RescheduleType + ", Site URL: " + this.SiteUrl + ", Interval: " + this.Interval;
        }

        public String RescheduleType
        {
            get { return rescheduleType; }
            set { rescheduleType = value; }
        }
        
        public String Interval
        {
            get { return interval; }
            set { interval = value; }
        }

        public String SiteUrl
        {
            get { return siteUrl; }
            set { siteUrl = value; }
        }

        public ServiceExecutorReturn Execute(ServiceExecutorConfig theConfig)
        {
            trace_logger.Entering();

            ServiceExecutorReturn theReturn = null;

            try
            {
                using (ContextWrapper theContextWrapper = SVUtility.GetContextWrapper(this.siteUrl))
                {
                    WFContext context = theContextWrapper.GetContext();

                    WFProcess process = WFProcess.fetch(context, ProcessId, theConfig.ConfigurationContext.svDT);

                    // Completion uses the inherited ProcessId and Tag, the same ID that located
                    // the process.
                    if (process.GetRunningChildCount(context) == 0)
                    {
                        logger.Info("BRANCH: Running child count is 0.");

                        CompleteAssignment(context, this.ProcessId, this.Tag);

                        theReturn = new ServiceExecutorReturn(ServiceExecutorReturnResult.OK);
                    }
                    else
                    {
                        logger.Info("BRANCH: Running child count is not 0.");

                        logger.Info("About to reschedule.");

                        String intervalStr = this.interval;

                        TimeSpan ts = TimeSpan.Zero;

                        // Interval is tried first as a TimeSpan, so "00:05:00" waits five minutes.
                        // A bare number such as "30" is also accepted there, as 30 days, so the
                        // whole-minutes fallback only sees strings TimeSpan.Parse rejects. If both
                        // parses fail, the zero default remains.
                        if (intervalStr != null && intervalStr.Length > 0)
                        {
                            try
                            {
                                ts = TimeSpan.Parse(intervalStr);
                            }
                            catch (Exception e)
                            {
                                try
                                {
                                    int mins = Convert.ToInt32(intervalStr);

                                    ts = new TimeSpan(0, mins, 0);
                                }
                                catch (Exception ex)
                                {
                                    // Just accept the default....
                                }
                            }
                        }

                        // Null, empty, unparsable or zero intervals all become one minute.
                        if (ts == TimeSpan.Zero)
                        {
                            ts = new TimeSpan(0, 1, 0);
                        }

                        // The resume time is counted from now in local time and returned as the
                        // time to run again.
                        DateTime resumeDateTime = DateTime.Now.Add(ts);

                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Rescheduling to run at: {0}", resumeDateTime);
                        }

                        theReturn = new ServiceExecutorReturn(resumeDateTime);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("Exception thrown: {0}", e.ToString());

                theReturn = new ServiceExecutorReturn(e);
            }

            trace_logger.Exiting();

            return theReturn;
        }
    }
}

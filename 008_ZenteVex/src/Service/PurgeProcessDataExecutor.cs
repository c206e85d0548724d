/*
 * Purges old workflow process data for a site, or for one list of it, and reports the outcome.
 * Execute does the work only when the global setting WorkflowProcessAutoCopyEnable is affirmative.
 * It turns PurgeProcessCriteria into a cutoff date, and for a site-level job it gets from
 * GetIgnoreCandidates the lists that have their own pending or running purge jobs, then hands both
 * to SVUtility.PurgeProcesses. It then maps the inherited GetScheduleTime result to a return
 * value, emails the summary in the finally block, and records the same value through
 * InsertSchedulerJobSummary.
 */
#region " Using Directives "

using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using System.Diagnostics;

using ZenteVex.SVCore;
using ZenteVex.WorkFlow;

using System.Collections;
using System.Xml.Serialization;
using System.IO;
using System.Resources;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;

using RaltaFen.DataAccessLayer;

using ZenteVex.SharePoint.Impl;

using Microsoft.SharePoint.Administration;
using System.Data;
using System.Data.SqlClient;

#endregion

namespace ZenteVex.Service
{

    /// <summary>
    /// An empty List makes the job site-level, which changes both GetIgnoreCandidates and the error
    /// message Execute builds.
    /// </summary>
    public class PurgeProcessDataExecutor : ExecutorCommon, IServiceExecutor
    {

        /// <summary>
        /// URL of the SharePoint site.
        /// </summary>
        private string site;

        /// <summary>
        /// Name of the list, if a list-level purge is required.
        /// </summary>
        private string list;

        /// <summary>
        /// String containing the list of users to notify.
        /// </summary>
        private string usersList;

        /// <summary>
        /// Criteria for purging, ex 6, 9, 12 MONTH(S) OLD.
        /// </summary>
        private string purgeProcessCriteria;

        /// <summary>
        /// Gets the SharePoint site URL.
        /// </summary>
        public string Site
        {
            get { return site; }
            set { site = value; }
        }

        /// <summary>
        /// Gets List Name.
        /// </summary>
        public string List
        {
            get { return list; }
            set { list = value; }
        }

        /// <summary>
        /// Gets Purge process criteria.
        /// </summary>
        public string PurgeProcessCriteria
        {
            get { return purgeProcessCriteria; }
            set { purgeProcessCriteria = value; }
        }

        /// <summary>
        /// Get the semi-colon delimited set of users to notify.
        /// </summary>
        public string UsersToNotify
        {
            get { return usersList; }
            set { usersList = value; }
        }

        #region IServiceExecutor Members

        /// <summary>
        /// Purges the process data
        /// </summary>
        /// <param name="theConfig">Contains configuration that we are under so we can determine
        ///  if we need to run ourselves again.</param>
        /// <returns>An object to indicate if we need to reschedule ourselves or die.</returns>
        public ServiceExecutorReturn Execute(ServiceExecutorConfig theConfig)
        {
            trace_logger.Entering();

            // Every path sets retVal before the finally block. A run where the feature is disabled
            // still goes through scheduling and is reported as Success.
            ServiceExecutorReturn retVal = null;

            string sDescription = String.Empty;

            DateTime jobStartTime = DateTime.Now;

            try
            {
                IGlobalConfiguration configuration = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(theConfig.ConfigurationContext);

                // A missing setting defaults to "false", so the purge runs only when the setting
                // is present and affirmative.
                string strIsAutomaticCopyEnabled = configuration.GetValue("WorkflowProcessAutoCopyEnable", "false");
                if (SVUtility.IsAffirmative(strIsAutomaticCopyEnabled))
                {
                // With empty criteria, the cutoff stays at DateTime.MinValue, the earliest
                // possible date.
                DateTime dtPriorTo = DateTime.MinValue.ToUniversalTime();

                if (String.IsNullOrEmpty(purgeProcessCriteria) == false)
                {
                    logger.Info("Purge process criteria: " + purgeProcessCriteria);

                    Int32 intPurgeProcessAge = 99;
                    // The criteria is a whole number of months; for example, "6" gives a cutoff
                    // six months before now, converted to UTC. Non-numeric text throws, and the
                    // run ends as an Error.
                    intPurgeProcessAge = Convert.ToInt32(purgeProcessCriteria);
                    dtPriorTo = DateTime.Now.AddMonths(-intPurgeProcessAge);
                    dtPriorTo = dtPriorTo.ToUniversalTime();
                }

                // The returned string is placed in the success summary right after the site URL.
                string strProcessIdsJSON = SVUtility.PurgeProcesses(
                    theConfig.ConfigurationContext, 
                    this.site, 
                    this.list, 
                    dtPriorTo,
                    GetIgnoreCandidates(theConfig));

                sDescription = String.Format(objResourceManager.GetString("PurgeProcessDataExecutor.JobSuccess"), new object[] { this.site, strProcessIdsJSON });

            }
            else
            {
                sDescription = "No action taken because the Auto Process Copy feature is disabled.";
            }

                // Read after the purge, so schedule XML that fails to parse reports an Error even
                // though PurgeProcesses has already run.
                DateTime? reschedTime = GetScheduleTime();

                if (reschedTime == null)
                {
                    retVal = new ServiceExecutorReturn(
                                        ServiceExecutorReturnResult.OK,
                                        null,
                                        null,
                                        DateTime.MinValue,
                                        null,
                                        "PurgeProcessData",
                                        jobStartTime,
                                        DateTime.Now,
                                        sDescription,
                                        theConfig.ID);
                }
                else if (reschedTime == DateTime.MinValue)
                {
                    // MinValue marks an incomplete schedule: the result is still OK but carries
                    // the rescheduling error text.
                    retVal = new ServiceExecutorReturn(
                                        ServiceExecutorReturnResult.OK,
                                        null,
                                        objResourceManager.GetString("Service.ScheduleJobReschedulingError"),
                                        DateTime.MinValue,
                                        null,
                                        "PurgeProcessData",
                                        jobStartTime,
                                        DateTime.Now,
                                        sDescription,
                                        theConfig.ID);
                }
                else
                {
                    logger.Info("Rescheduling archive list service at: {0}", new object[] { reschedTime });

                    retVal = new ServiceExecutorReturn(
                                        ServiceExecutorReturnResult.Reschedule,
                                        null,
                                        null,
                                        reschedTime.Value,
                                        null,
                                        "PurgeProcessData",
                                        jobStartTime,
                                        DateTime.Now,
                                        sDescription,
                                        theConfig.ID);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());

                // The error summary is formatted with the site alone for a site-level job, and
                // with both site and list otherwise.
                if (String.IsNullOrEmpty(list))
                {
                    sDescription = String.Format(objResourceManager.GetString("PurgeProcessDataExecutor.JobErrorSiteScope"), this.site);
                }
                else
                {
                    sDescription = String.Format(objResourceManager.GetString("PurgeProcessDataExecutor.JobErrorSiteScope"), this.site, this.list);
                }

                retVal = new ServiceExecutorReturn(
                                        ServiceExecutorReturnResult.Error,
                                        null,
                                        ex.ToString(),
                                        DateTime.MinValue,
                                        null,
                                        "PurgeProcessData",
                                        jobStartTime,
                                        DateTime.Now,
                                        sDescription,
                                        theConfig.ID);
            }
            finally
            {

                // Runs after both success and failure. The notify list is null-checked before Trim
                // here, and the wrapper is disposed even if sending throws, though such an
                // exception leaves Execute before the summary is recorded.
                ContextWrapper objWrapper = SVUtility.GetContextWrapper(theConfig.ConfigurationContext);

                try
                {
                    WFContext context = objWrapper.GetContext();

                    logger.Info("About to create send email svservice entry to: {0}", new object[] { usersList });

                    if (usersList != null && String.IsNullOrEmpty((usersList.Trim())) == false)
                    {
                        String strSubject = "Purge Process Data job summary";
                        // The result reads Failure only for an Error return; OK and Reschedule
                        // read Success.
                        String strBody = "Result: " + (((retVal.Type == ServiceExecutorReturnResult.Error) ? "Failure" : "Success") + Environment.NewLine + "Comments: " + sDescription);

                        SVUtility.SendEmail(context, usersList, strSubject, strBody);
                    }
                }
                finally
                {
                    if (objWrapper != null)
                    {
                        objWrapper.Dispose();
                    }
                }
            }

            // Throws if the history insert fails, so Execute can end with an exception after the
            // email has gone out.
            InsertSchedulerJobSummary(retVal);

            trace_logger.Exiting();

            return retVal;
        }
        #endregion

        /// <summary>
        /// Gets the set of individual lists that we need to ignore if we are running a site
        ///  level job.
        /// </summary>
        /// <param name="pobjConfig">The configuration of the service executor</param>
        /// <returns>The set of individual lists to ignore, if any</returns>
        private ArrayList GetIgnoreCandidates(ServiceExecutorConfig pobjConfig)
        {
            trace_logger.Entering();

            // Stays empty for a list-level job. For a site-level job, the first column of each
            // pending or running Purge Process Data job is deserialized as an executor of this
            // type. The list of any job on exactly the same site URL, compared case-sensitively,
            // is added, while site-level jobs have no list and add nothing.
            ArrayList arlIgnoreCandidates = new ArrayList();

            if (String.IsNullOrEmpty(this.list))
            {
                logger.Info("Current list name is empty. So this is site level job.");

                SVConfigurationContext configurationContext = pobjConfig.ConfigurationContext;

                IGlobalConfiguration objConfiguration = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(configurationContext);

                DataTable dtAllPendingJobs = WFProcessHelper.GetPendingOrRunningJobs(objConfiguration, "Purge Process Data");

                foreach (DataRow drow in dtAllPendingJobs.Rows)
                {
                    Assembly thisExeAssem = Assembly.GetExecutingAssembly();
                    // The serializer is built for the runtime type found by full name in this
                    // assembly, and its result is cast to PurgeProcessDataExecutor.
                    Type executorType = thisExeAssem.GetType(this.GetType().FullName);

                    XmlSerializer serializer = new XmlSerializer(executorType);

                    StringReader sr = new StringReader(drow[0].ToString());
                    PurgeProcessDataExecutor temp = (PurgeProcessDataExecutor)serializer.Deserialize(sr);

                    if (String.IsNullOrEmpty(temp.List) == false && temp.Site.Equals(this.site))
                    {
                        arlIgnoreCandidates.Add(temp.List);
                    }
                }
            }

            trace_logger.Exiting();

            return arlIgnoreCandidates;
        }

        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// Supplies the JobSuccess, JobErrorSiteScope and rescheduling-error strings from the
        /// ZenteVex.ZenteVex resources of this assembly.
        /// </summary>
        private static ResourceManager objResourceManager = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());
    }
}

/*
 * Deletes background-job service records by status for the web application found from HostName,
 * then reports and reschedules. Complete, Error and Pending choose which statuses are purged, in
 * that order. PurgeDuration is a budget reduced by the time each earlier pass takes. After the
 * purge, GetScheduleTime decides whether the job ends, reports a rescheduling problem or is
 * rescheduled, and any exception turns into an Error return. A summary email goes to UsersToNotify
 * on success and on failure, and InsertSchedulerJobSummary records the final result.
 */
using System;
using System.Reflection;
using System.Resources;
using Microsoft.SharePoint.Administration;
using RaltaFen.SQL;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;

namespace ZenteVex.Service
{
    public class PurgeSVServiceExecutor : ExecutorCommon, IServiceExecutor
    {
        private static SVLogger logger =
            SVLogManager.GetLogger
                (MethodBase.GetCurrentMethod().DeclaringType.ToString());

        private static SVLogger trace_logger =
            SVLogManager.GetLogger
                ("Trace." +
                 MethodBase.GetCurrentMethod().DeclaringType.ToString());

        private static SVLogger timer_logger =
            SVLogManager.GetLogger
                ("Timer." +
                 MethodBase.GetCurrentMethod().DeclaringType.ToString());

        private bool complete;
        private bool error;
        private bool pending;
        /// <summary>
        /// Starts at -1 when not set; the value is passed to DeleteByStatus as is and reduced after
        /// the complete and error passes.
        /// </summary>
        private int purgeDuration = -1;
        /// <summary>
        /// Recipients for the summary email; null or whitespace-only text sends no email.
        /// </summary>
        private string usersList;

        /// <summary>
        /// Resource strings under the ZenteVex.ZenteVex base name in this assembly; only the
        /// rescheduling error message is read from them.
        /// </summary>
        private static ResourceManager objResourceManager =
            new ResourceManager
            ("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

        public bool Complete
        {
            get { return complete; }
            set { complete = Convert.ToBoolean(value); }
        }

        public bool Error
        {
            get { return error; }
            set { error = Convert.ToBoolean(value); }
        }

        public bool Pending
        {
            get { return pending; }
            set { pending = Convert.ToBoolean(value); }
        }

        public int PurgeDuration
        {
            get { return purgeDuration; }
            set { purgeDuration = Convert.ToInt32(value); }
        }

        public string UsersToNotify
        {
            get { return usersList; }
            set { usersList = value; }
        }

        public ServiceExecutorReturn Execute(ServiceExecutorConfig
                                                 pobjConfiguration)
        {
            PurgeSVServiceExecutor.trace_logger.Entering();
            ServiceExecutorReturn retVal = null;
            PurgeActionOutput purgeOutput = null;
            string strResult = string.Empty;
            // The start time is taken before any work, so the times reported in the return cover
            // the whole run, failures included.
            DateTime dtStartTime = DateTime.Now;

            try
            {
                SPWebApplication webApp =
                    SVCoreUtility.GetWebAppByUrl(this.HostName);

                // The connection string handed to every DeleteByStatus call is looked up by the
                // web application's id.
                string connectionString =
                    DBConnection.GetConnectionString
                        (webApp.Id.ToString());

                IGlobalConfiguration configuration =
                    GlobalConfigurationFactory.GetInstance().
                        GetGlobalConfiguration
                        (pobjConfiguration.ConfigurationContext);

                PurgeSVServiceExecutor.logger.Info("Got the connection string.");
                using (ContextWrapper contextWrapper =
                    SVUtility.GetContextWrapper
                        (pobjConfiguration.ConfigurationContext))
                {
                    WFContext context = contextWrapper.GetContext();
                    ISVCoreImpersonator databaseImpersonator =
                        SVCoreUtility.GetDatabaseImpersonator
                            (configuration);
                    SVServiceContext svServiceContext = null;

                    try
                    {
                        // The service context uses the workflow context's connection and
                        // transaction. It is begun before the purges and committed only after all
                        // selected passes return, so an exception skips the commit.
                        svServiceContext = new SVServiceContext(context.getConn(), context.getTransaction());
                        svServiceContext.BeginTransaction();

                        if (this.complete)
                        {
                            purgeOutput = SVService.DeleteByStatus
                                (connectionString,
                                    SVService.STATUS_COMPLETE,
                                    this.purgeDuration);
                            // Worked example: with a budget of 60, a complete pass taking 12.3 is
                            // rounded up to 13, leaving 47 for the error pass. The pending pass
                            // gets whatever remains, and nothing is subtracted after it.
                            this.purgeDuration =
                                this.purgeDuration -
                                Convert.ToInt32
                                    (Math.Ceiling
                                        (purgeOutput.TimeTakenForPurging));
                            // Summaries accumulate with a line break after each one; the pending
                            // summary comes last and gets none.
                            strResult = purgeOutput.GetSummary() + Environment.NewLine;
                        }

                        if (this.error)
                        {
                            purgeOutput = SVService.DeleteByStatus
                                (connectionString,
                                    SVService.STATUS_ERROR,
                                    this.purgeDuration);
                            this.purgeDuration =
                                this.purgeDuration -
                                Convert.ToInt32
                                    (Math.Ceiling
                                        (purgeOutput.TimeTakenForPurging));
                            strResult = strResult + purgeOutput.GetSummary() + Environment.NewLine;
                        }

                        if (this.pending)
                        {
                            purgeOutput = SVService.DeleteByStatus
                                (connectionString,
                                    SVService.STATUS_PENDING,
                                    this.purgeDuration);
                            strResult += purgeOutput.GetSummary();
                        }

                        PurgeSVServiceExecutor.logger.Info("Purge output: {0}", strResult);

                        svServiceContext.CommitTransaction();
                    }
                    finally
                    {
                        // The impersonator is disposed whether or not a purge throws, before the
                        // scheduling and email steps run.
                        if (databaseImpersonator != null)
                        {
                            databaseImpersonator.Dispose();
                        }
                    }

                    PurgeSVServiceExecutor.logger.Info("About to create send email svservice entry to: {0}", this.UsersToNotify);

                }

                // There are three outcomes. No time ends the job OK, DateTime.MinValue ends it OK
                // but with the rescheduling error message, and any other time reschedules the job
                // at that time.
                DateTime? nullableScheduleTime = this.GetScheduleTime();

                if (!nullableScheduleTime.HasValue)
                {
                    retVal = new ServiceExecutorReturn(ServiceExecutorReturnResult.OK, null, null, DateTime.MinValue, null, "PurgeBackgroundJobs", dtStartTime, DateTime.Now, strResult, pobjConfiguration.ID);
                }
                else if (nullableScheduleTime == DateTime.MinValue)
                {
                    retVal = new ServiceExecutorReturn(ServiceExecutorReturnResult.OK, null, objResourceManager.GetString("Service.ScheduleJobReschedulingError"), DateTime.MinValue, null, "PurgeBackgroundJobs", dtStartTime, DateTime.Now, strResult, pobjConfiguration.ID);
                }
                else
                {
                    PurgeSVServiceExecutor.logger.Info("Rescheduling archive list service at: {0}", nullableScheduleTime);
                    retVal = new ServiceExecutorReturn(ServiceExecutorReturnResult.Reschedule, null, null, nullableScheduleTime.Value, null, "PurgeBackgroundJobs", dtStartTime, DateTime.Now, strResult, pobjConfiguration.ID);
                }
            }
            catch (Exception ex)
            {
                PurgeSVServiceExecutor.logger.Error(ex.ToString());
                // The summary text is replaced with a fixed message for the email, while the
                // exception text goes into the return.
                strResult = "Error occurred while purging background jobs.";
                retVal = new ServiceExecutorReturn(ServiceExecutorReturnResult.Error, null, ex.ToString(), DateTime.MinValue, null, "PurgeBackgroundJobs", dtStartTime, DateTime.Now, strResult, pobjConfiguration.ID);
            }
            finally
            {
                // The email step runs after try or catch has set retVal, using a new context
                // because the first one is already disposed; the mail says Failure only for an
                // Error return.
                using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(pobjConfiguration.ConfigurationContext))
                {
                    WFContext wfContext = contextWrapper.GetContext();
                    PurgeSVServiceExecutor.logger.Info("About to create send email svservice entry.");
                    if (this.UsersToNotify != null && string.IsNullOrEmpty(this.UsersToNotify.Trim()) == false)
                    {
                        SVUtility.SendEmail(wfContext, this.UsersToNotify, "Purge Background job summary", string.Format("Result: {0}{1}Comments: {2}", retVal.Type == ServiceExecutorReturnResult.Error ? "Failure" : "Success", Environment.NewLine, strResult));
                    }
                }

            }

            // The scheduler job summary is recorded from the same retVal that the email reported.
            this.InsertSchedulerJobSummary(retVal);
            PurgeSVServiceExecutor.trace_logger.Exiting();
            return retVal;
        }
    }
}

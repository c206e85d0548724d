/*
 * Moves the stored solutions of obsolete workflow process definitions from the database into a
 * SharePoint document library, then reports the outcome. Execute reads the source web's ID and
 * asks WFProcessHelper for the obsolete definition IDs under it. For each definition that has a
 * stored solution it calls AddSolutionToLibrary, and it deletes that definition's data only after
 * the upload succeeds. It then maps the inherited GetScheduleTime result to a return value, emails
 * the summary in the finally block, and records the same return value through
 * InsertSchedulerJobSummary.
 */
#region " Using Directives "

using System;
using System.Text;
using System.Reflection;
using System.Diagnostics;

using ZenteVex.SVCore;
using ZenteVex.WorkFlow;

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
    /// Execute reads the source site, destination site, destination library and notify list from
    /// the backing fields below. The host name used to record the job and the schedule XML come
    /// from ExecutorCommon.
    /// </summary>
    public class ArchiveObsoleteSolutionExecutor : ExecutorCommon, IServiceExecutor
    {

        private string strSourceSite = String.Empty;
        private string strDestinationServer = String.Empty;
        private string strDestinationSite = String.Empty;
        private string strDestinationLibrary = String.Empty;
        private string strCriteriaDate = String.Empty;
        /// <summary>
        /// Starts as an empty string rather than null, so the Trim check in Execute's finally block
        /// has a value when no recipients are set.
        /// </summary>
        private string strUsersToNotify = String.Empty;
        private bool blnArchiveObsoleteRevisionsOnly = false;

        public string SourceSite
        {
            get { return strSourceSite; }
            set { strSourceSite = value; }
        }

        public string DestinationServer
        {
            get { return strDestinationServer; }
            set { strDestinationServer = value; }
        }

        public string DestinationSite
        {
            get { return strDestinationSite; }
            set { strDestinationSite = value; }
        }

        public string DestinationLibrary
        {
            get { return strDestinationLibrary; }
            set { strDestinationLibrary = value; }
        }

        public string UsersToNotify
        {
            get { return strUsersToNotify; }
            set { strUsersToNotify = value; }
        }

        /// <summary>
        /// Every path builds a ServiceExecutorReturn. It is OK when no reschedule is needed, OK
        /// with the rescheduling error text when the schedule is incomplete, Reschedule with the
        /// next run time, or Error when anything in the try block throws.
        /// </summary>
        public ServiceExecutorReturn Execute(ServiceExecutorConfig pobjConfiguration)
        {
            trace_logger.Entering();

            String strSummary = String.Empty;
            int intArchivedSolutionCount = 0;
            ServiceExecutorReturn objServiceExecutorReturn = null;
            DateTime jobStartTime = DateTime.Now;

            try
            {

                // Read before any solution is moved, so malformed schedule XML fails the run at
                // this point. Null means run once, DateTime.MinValue means an incomplete schedule,
                // and any other value is the next run.
                DateTime? objRescheduleDateTime = GetScheduleTime(); //Get schedule from database

                IGlobalConfiguration configuration = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(pobjConfiguration.ConfigurationContext);

                logger.Info("Got global configuration.");

                string strSourceWebGuid = string.Empty;

                // The source site is opened only to read its web ID, which keys the lookup of
                // obsolete definitions; both objects are disposed right away.
                using (SPSite objSourceSite = new SPSite(strSourceSite))
                {
                    using (SPWeb objSourceWeb = objSourceSite.OpenWeb())
                    {
                        strSourceWebGuid = objSourceWeb.ID.ToString();
                    }
                }

                logger.Info("Got WebGuid:" + strSourceWebGuid);

                ObsoleteProcessDefinitions objObsoletedProcessDefinitions =
                    WFProcessHelper.GetObsoletedProcessDefinitionIDs(configuration, strSourceWebGuid);

                foreach (long lngProcessDefinitionID in objObsoletedProcessDefinitions.ProcessDefinitionIDs)
                {
                    logger.Info("Processing process definition id:" + lngProcessDefinitionID);

                    // A null result means no solution is stored for this definition, so it is
                    // skipped and its data is kept.
                    WSSLNFile objSolutionFile = WFProcessHelper.GetSolutionFile(configuration, lngProcessDefinitionID);

                    if (objSolutionFile != null)
                    {
                        logger.Info("Solution exists.");

                        // Deletion waits for a successful upload. AddSolutionToLibrary catches its
                        // own errors and returns false, and in that case the definition data stays
                        // in the database and the count does not rise.
                        bool blnUploaded = AddSolutionToLibrary(objSolutionFile.SolutionName, objSolutionFile.SolutionBytes, lngProcessDefinitionID);

                        if (blnUploaded)
                        {
                            logger.Info("File uploaded successfully.");

                            WFProcessHelper.DeleteProcessDefinitionData(configuration, lngProcessDefinitionID);
                            // Counts only definitions that were both uploaded and deleted. An
                            // exception from DeleteProcessDefinitionData ends the loop and turns
                            // the whole run into an Error.
                            intArchivedSolutionCount = intArchivedSolutionCount + 1;
                        }
                    }
                    else
                    {
                        logger.Info("Corresponding solution doesn't exist.");
                    }
                }

                // The format arguments are source site, destination site, library and archived
                // count, in that order.
                strSummary = String.Format(objResourceManager.GetString("ArchiveObsoleteSolutions.JobSuccess"), new object[] { strSourceSite, strDestinationSite, strDestinationLibrary, intArchivedSolutionCount });

                if (objRescheduleDateTime == null)
                {
                    logger.Info("Rescheduling not required.");

                    // Else no reschedule is to be done.
                    objServiceExecutorReturn = new ServiceExecutorReturn(
                                        ServiceExecutorReturnResult.OK,
                                        null,
                                        null,
                                        DateTime.MinValue,
                                        null,
                                        "ArchiveObsoleteSolution",
                                        jobStartTime,
                                        DateTime.Now,
                                        strSummary,
                                        pobjConfiguration.ID);
                }
                else if (objRescheduleDateTime == DateTime.MinValue)
                {
                    // GetScheduleTime gives DateTime.MinValue when the XML asks for a schedule but
                    // lacks a positive day or a time, or when the day is one GetNextScheduleTime
                    // does not handle. The job still reports OK, but it carries the rescheduling
                    // error text.
                    logger.Info("Reschedule date is set to minimum value.");

                    objServiceExecutorReturn = new ServiceExecutorReturn(
                                        ServiceExecutorReturnResult.OK,
                                        null,
                                        objResourceManager.GetString("Service.ScheduleJobReschedulingError"),
                                        DateTime.MinValue,
                                        null,
                                        "ArchiveObsoleteSolution",
                                        jobStartTime,
                                        DateTime.Now,
                                        strSummary,
                                        pobjConfiguration.ID);
                }
                else
                {
                    // Only this branch returns Reschedule, and it passes the computed next run
                    // time.
                    logger.Info("Rescheduling archive list service at: {0}", new object[] { objRescheduleDateTime });

                    // Else reschedule is to be done.
                    objServiceExecutorReturn = new ServiceExecutorReturn(
                                        ServiceExecutorReturnResult.Reschedule,
                                        null,
                                        null,
                                        objRescheduleDateTime.Value,
                                        null,
                                        "ArchiveObsoleteSolution",
                                        jobStartTime,
                                        DateTime.Now,
                                        strSummary,
                                        pobjConfiguration.ID);
                }
            }
            catch (Exception ex)
            {
                // Any failure in the try block lands here, including schedule parsing, lookup,
                // deletion or formatting. The full exception text goes into the message slot, and
                // the summary uses the JobError resource, which takes no count.
                logger.Error(ex.ToString());

                strSummary = String.Format(objResourceManager.GetString("ArchiveObsoleteSolutions.JobError"), new object[] { strSourceSite, strDestinationSite, strDestinationLibrary });

                objServiceExecutorReturn = new ServiceExecutorReturn(
                                        ServiceExecutorReturnResult.Error,
                                        null,
                                        ex.ToString(),
                                        DateTime.MinValue,
                                        null,
                                        "ArchiveObsoleteSolution",
                                        jobStartTime,
                                        DateTime.Now,
                                        strSummary,
                                        pobjConfiguration.ID);
            }
            finally
            {

                // Runs on success and failure alike. The wrapper supplies the workflow context
                // that SendEmail needs and is disposed in the inner finally even if sending
                // throws; such an exception still leaves Execute.
                ContextWrapper objWrapper = SVUtility.GetContextWrapper(pobjConfiguration.ConfigurationContext);

                try
                {
                    WFContext context = objWrapper.GetContext();

                    logger.Info("About to create send email svservice entry.");

                    if (!String.IsNullOrEmpty(strUsersToNotify.Trim()))
                    {
                        // The result reads Failure only for an Error return; OK and Reschedule
                        // both report Success.
                        SVUtility.SendEmail(context, strUsersToNotify, "Archive Obsolete Workflow Solution job summary",
                            "Result: " + ((objServiceExecutorReturn.Type == ServiceExecutorReturnResult.Error) ? "Failure" : "Success") +
                            Environment.NewLine + "Comments: " + strSummary);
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

            // Runs after the finally block, so it is skipped if the email step throws.
            // InsertSchedulerJobSummary rethrows its own failures out of Execute.
            InsertSchedulerJobSummary(objServiceExecutorReturn);

            trace_logger.Exiting();

            return objServiceExecutorReturn;
        }

        /// <summary>
        /// Uploads the bytes under a name built from the solution name and definition ID; for
        /// example, "Invoice" with ID 42 becomes "Invoice_42.wssln", which keeps definitions that
        /// share a solution name apart. Any exception, such as an unknown library or a failed add,
        /// is logged and turned into a false return.
        /// </summary>
        private bool AddSolutionToLibrary(string pstrSolutionName, byte[] parrSolutionBytes, long plongProcessDefinitionID)
        {
            trace_logger.Entering();

            logger.Info("Got file name:" + pstrSolutionName);
            logger.Info("Got process definition id:" + plongProcessDefinitionID);

            bool isUploaded = false;

            try
            {
                using (SPSite objDestinationSite = new SPSite(strDestinationSite))
                {
                    using (SPWeb objDestinationWeb = objDestinationSite.OpenWeb())
                    {

                        // The library is looked up as a folder of the destination web, using the
                        // configured library string.
                        SPFolder objDestinationLibrary = objDestinationWeb.Folders[strDestinationLibrary];

                        objDestinationLibrary.Files.Add(pstrSolutionName + "_" + plongProcessDefinitionID + ".wssln", parrSolutionBytes);
                        objDestinationLibrary.Update();

                        isUploaded = true;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("Error occured while uploading:" + ex.Message);
            }

            trace_logger.Exiting();

            return isUploaded;
        }

        /// <summary>
        /// In a static field initializer, GetCurrentMethod is the type's static constructor, so
        /// DeclaringType is this class and the loggers are named after it.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// Supplies the JobSuccess, JobError and rescheduling-error strings from the resources
        /// embedded under ZenteVex.ZenteVex in the executing assembly.
        /// </summary>
        private static ResourceManager objResourceManager = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());
    }
}

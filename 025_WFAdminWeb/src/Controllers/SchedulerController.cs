/*
 * Serves the scheduler admin pages. Plain actions render views, and the others create, update,
 * list, cancel and export background service jobs through a SchedulerManager built fresh for each
 * request. Each create or update action follows the same path. It builds the job's XML settings,
 * then picks a start time, either now or one computed from the day and time fields. It then adds a
 * new entry or updates one by id and timestamp, and finally composes a confirmation sentence.
 * Exceptions inside the try blocks are logged and answered with a 400 carrying the exception
 * message.
 */
using Newtonsoft.Json;
using ZenteVex.SVCore;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Web;
using System.Web.Mvc;
using WFAdminWeb.Models;

namespace WFAdminWeb.Controllers
{
    /// <summary>
    /// The controller keeps no instance state between actions. Only the two static loggers are
    /// shared, and every action that touches job data creates its own SchedulerManager.
    /// </summary>
    public class SchedulerController : Controller
    {
        /// <summary>
        /// Shared by all requests. The logger name comes from the declaring type through
        /// reflection, so it follows the class if it is renamed or moved to another namespace.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// Same name with a "Trace." prefix, used only for the Entering/Exiting calls around each
        /// data action, which gives entry and exit tracing a logger name of its own.
        /// </summary>
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Index and the next four actions only render their views; they read no request data and
        /// call no SchedulerManager.
        /// </summary>
        public ActionResult Index()
        {
            return View();
        }

        public ActionResult PurgeBackgroundJobs()
        {
            return View();
        }

        public ActionResult PurgeProcessData()
        {
            return View();
        }

        public ActionResult ArchiveObsoleteWorkflowSolution()
        {
            return View();
        }

        public ActionResult MarkInactiveProcesses()
        {
            return View();
        }

        /// <summary>
        /// Schedules a new purge of background jobs. The status flags and schedule fields go into
        /// the XML, and isPurgeNow chooses between the current time and a computed start. The
        /// returned text lists the chosen statuses in the fixed order Complete, Error, Pending,
        /// whatever the parameter order. For example, Complete and Pending checked gives
        /// "Background Jobs with Complete, Pending status(es) will be purged" followed by the
        /// schedule phrase.
        /// </summary>
        public ActionResult CreatePurgeServiceEntry(bool isStatusComplete, bool isStatusPending, bool isStatusError, bool isPurgeNow, string scheduleType, string scheduleDay, string scheduleTime, string usersToNotify, string purgeDuration, string hostName)
        {
            // Only the success path reaches Exiting below; the catch and any early return leave
            // without a matching exit trace.
            trace_logger.Entering();
            string xmlForPurgeBackgroundJobStatus = string.Empty;
            string messageToBeDisplayed = string.Empty;

            // Created before the try block, unlike the other create actions, so an exception
            // thrown by its constructor is not turned into a 400 by this action's catch.
            SchedulerManager objSchedulerManager = new SchedulerManager();
            try
            {
                // Built first so the same string can be logged and then handed to Add along with
                // the job's type and executor names.
                xmlForPurgeBackgroundJobStatus = objSchedulerManager.GetPurgeSVServiceXML(isStatusComplete, isStatusPending, isStatusError, scheduleType, scheduleDay, scheduleTime, usersToNotify, purgeDuration, hostName);
                logger.Info("Got Purge Background Jobs XMl: {0}", xmlForPurgeBackgroundJobStatus);

                // MinValue is only a placeholder; both branches below overwrite it.
                DateTime runJobFrom = DateTime.MinValue;
                if (isPurgeNow)
                {
                    // Immediate runs take the web server's local clock, not UTC.
                    runJobFrom = DateTime.Now;
                }
                else
                {
                    // scheduleDay must be numeric here. Convert.ToInt32 turns a null string into 0
                    // and throws FormatException on text such as "Mon", which the catch answers
                    // with a 400. The current year and month are passed along with the day and
                    // time.
                    runJobFrom = objSchedulerManager.GetStartTime(Convert.ToInt32(scheduleDay), scheduleTime, DateTime.Now.Year, DateTime.Now.Month);
                }
                logger.Info("Got start date: {0}", runJobFrom.ToString());

                // The job is registered under the type "PurgeBackgroundJobs" and the executor
                // class "ZenteVex.Service.PurgeSVServiceExecutor" in the assembly named by
                // SVCoreUtility. The executor is identified only by these strings, so a renamed
                // class would no longer match them.
                objSchedulerManager.Add(xmlForPurgeBackgroundJobStatus, ZenteVex.SVCore.SVCoreUtility.ZenteVexAssemblyName, "PurgeBackgroundJobs", "ZenteVex.Service.PurgeSVServiceExecutor", runJobFrom, hostName);
                logger.Info("Successfully created SVService entry.");

                // The start time is passed in 12-hour form with an AM/PM designator; a run at
                // 14:05 becomes "02:05 PM". GetScheduleOfJob combines it with the schedule fields
                // into the phrase that ends the confirmation.
                string jobScheduledTime = objSchedulerManager.GetScheduleOfJob(runJobFrom.ToString("hh:mm tt"), scheduleType, scheduleDay, scheduleTime);
                // A separator is added only before the second and later names, so one checked
                // status gives "Complete" and all three give "Complete, Error, Pending". With none
                // checked the string stays empty.
                string statusToBePurged = string.Empty;
                if (isStatusComplete)
                {
                    statusToBePurged += "Complete";
                }

                if (isStatusError)
                {
                    if (!string.IsNullOrEmpty(statusToBePurged))
                    {
                        statusToBePurged += ", ";
                    }

                    statusToBePurged += "Error";
                }

                if (isStatusPending)
                {
                    if (!string.IsNullOrEmpty(statusToBePurged))
                    {
                        statusToBePurged += ", ";
                    }

                    statusToBePurged += "Pending";
                }

                messageToBeDisplayed = string.Format("Background Jobs with {0} status(es) will be purged {1}.", statusToBePurged, jobScheduledTime);

                // The notify sentence is appended only when a recipient list was given; an empty
                // or null value leaves the message as it is.
                if (!string.IsNullOrEmpty(usersToNotify))
                {
                    messageToBeDisplayed += string.Format(" {0} will be notified upon completion.", usersToNotify);
                }

                // TempData keeps the message for the next request, in addition to returning it in
                // the response body below.
                TempData["Scheduling_Message"] = messageToBeDisplayed;
            }
            catch (Exception ex)
            {
                logger.Error("Error occurred while Scheduling Job for Purge: {0}", ex.Message);
                // Returns the raw exception message to the caller with status 400, after logging
                // it.
                return this.HttpStatusResult(HttpStatusCode.BadRequest, ex.Message);
            }
            trace_logger.Exiting();
            return this.HttpStatusResult(HttpStatusCode.OK, messageToBeDisplayed);
        }

        /// <summary>
        /// Rewrites an existing purge entry by id instead of adding one. It rebuilds the XML and
        /// start time exactly as CreatePurgeServiceEntry does, then hands the client's timeStamp to
        /// Update. The job type and executor are not passed to Update, so an update cannot turn an
        /// entry into a different kind of job.
        /// </summary>
        public ActionResult UpdatePurgeServiceEntry(long id, bool isStatusComplete, bool isStatusPending, bool isStatusError, bool isPurgeNow, string scheduleType, string scheduleDay, string scheduleTime, string usersToNotify, string purgeDuration, string hostName, string timeStamp)
        {
            trace_logger.Entering();
            string xmlForPurgeBackgroundJobStatus = string.Empty;
            string messageToBeDisplayed = string.Empty;

            SchedulerManager objSchedulerManager = new SchedulerManager();
            try
            {
                xmlForPurgeBackgroundJobStatus = objSchedulerManager.GetPurgeSVServiceXML(isStatusComplete, isStatusPending, isStatusError, scheduleType, scheduleDay, scheduleTime, usersToNotify, purgeDuration, hostName);
                logger.Info("Got Purge Background Jobs XMl: {0}", xmlForPurgeBackgroundJobStatus);

                DateTime runJobFrom = DateTime.MinValue;
                if (isPurgeNow)
                {
                    runJobFrom = DateTime.Now;
                }
                else
                {
                    // Same numeric requirement on scheduleDay as in the create action, and it
                    // applies only when isPurgeNow is false.
                    runJobFrom = objSchedulerManager.GetStartTime(Convert.ToInt32(scheduleDay), scheduleTime, DateTime.Now.Year, DateTime.Now.Month);
                }
                logger.Info("Got start date: {0}", runJobFrom.ToString());

                // Update's result decides the outcome. 1 means the entry changed since the
                // client's timeStamp, 2 means it is running or canceled, and any other value
                // continues to the success message.
                int updateEntryFlag = objSchedulerManager.Update(id, hostName, runJobFrom, xmlForPurgeBackgroundJobStatus, timeStamp);
                if (updateEntryFlag == 1)
                {
                    // Both refusals return 400 with fixed user-facing text, skipping TempData, the
                    // success log line and the exit trace.
                    return this.HttpStatusResult(HttpStatusCode.BadRequest, "This job has been modified. Please refresh the page to view the updated job.");
                }
                else if (updateEntryFlag == 2)
                {
                    return this.HttpStatusResult(HttpStatusCode.BadRequest, "This job cannot be modified because it is running or has been canceled.");
                }
                logger.Info("Successfully updated SVService entry.");

                // From here the message is built as in the create action, with lower-case "jobs"
                // in the text.
                string jobScheduledTime = objSchedulerManager.GetScheduleOfJob(runJobFrom.ToString("hh:mm tt"), scheduleType, scheduleDay, scheduleTime);
                string statusToBePurged = string.Empty;
                if (isStatusComplete)
                {
                    statusToBePurged += "Complete";
                }

                if (isStatusError)
                {
                    if (!string.IsNullOrEmpty(statusToBePurged))
                    {
                        statusToBePurged += ", ";
                    }

                    statusToBePurged += "Error";
                }

                if (isStatusPending)
                {
                    if (!string.IsNullOrEmpty(statusToBePurged))
                    {
                        statusToBePurged += ", ";
                    }

                    statusToBePurged += "Pending";
                }

                messageToBeDisplayed = string.Format("Background jobs with {0} status(es) will be purged {1}.", statusToBePurged, jobScheduledTime);

                if (!string.IsNullOrEmpty(usersToNotify))
                {
                    messageToBeDisplayed += string.Format(" {0} will be notified upon completion.", usersToNotify);
                }

                TempData["Scheduling_Message"] = messageToBeDisplayed;
            }
            catch (Exception ex)
            {
                logger.Error("Error occurred while updating Job for Purge: {0}", ex.Message);
                return this.HttpStatusResult(HttpStatusCode.BadRequest, ex.Message);
            }

            trace_logger.Exiting();
            return this.HttpStatusResult(HttpStatusCode.OK, messageToBeDisplayed);
        }

        /// <summary>
        /// Schedules a purge of process data for one list, or every list when sourceList is empty,
        /// on sourceSite. Unlike the background-job purge, the "now" flag is also written into the
        /// XML.
        /// </summary>
        public ActionResult CreateArchiveListServiceEntry(string sourceSite, string sourceList, bool isArchiveNow, string scheduleType, string scheduleDay, string scheduleTime, string usersToNotify, string purgeProcessCriteria, string hostName)
        {
            trace_logger.Entering();
            string xmlForPurgeProcessDataStatus = string.Empty;
            string messageToBeDisplayed = string.Empty;

            try
            {
                // Created inside the try, so a construction failure is logged and returned as a
                // 400 like any other error.
                SchedulerManager objSchedulerManager = new SchedulerManager();

                xmlForPurgeProcessDataStatus = objSchedulerManager.GetArchiveListSVServiceXML(sourceSite, sourceList, isArchiveNow, scheduleType, scheduleDay, scheduleTime, usersToNotify, purgeProcessCriteria, hostName);
                logger.Info("Got Purge Archive List XMl: {0}", xmlForPurgeProcessDataStatus);

                DateTime runJobFrom = DateTime.MinValue;
                if (isArchiveNow)
                {
                    runJobFrom = DateTime.Now;
                }
                else
                {
                    runJobFrom = objSchedulerManager.GetStartTime(Convert.ToInt32(scheduleDay), scheduleTime, DateTime.Now.Year, DateTime.Now.Month);
                }
                logger.Info("Got start date: {0}", runJobFrom.ToString());

                // Registered as "PurgeProcessData" with executor
                // "ZenteVex.Service.PurgeProcessDataExecutor". The update action for this job
                // reuses the entry id and never restates these names.
                objSchedulerManager.Add(xmlForPurgeProcessDataStatus, ZenteVex.SVCore.SVCoreUtility.ZenteVexAssemblyName, "PurgeProcessData", "ZenteVex.Service.PurgeProcessDataExecutor", runJobFrom, hostName);
                logger.Info("Successfully created SVService entry.");

                string jobScheduledTime = objSchedulerManager.GetScheduleOfJob(runJobFrom.ToString("hh:mm tt"), scheduleType, scheduleDay, scheduleTime);

                string sourceListName = string.Empty;

                // An empty or null list name is shown as "All", as in "Process data for All
                // list(s) at" followed by the site and schedule phrase.
                if (string.IsNullOrEmpty(sourceList))
                {
                    sourceListName = "All";
                }
                else
                {
                    sourceListName = sourceList;
                }

                messageToBeDisplayed = string.Format("Process data for {0} list(s) at {1} will be purged {2}.", sourceListName, sourceSite, jobScheduledTime);

                if (!string.IsNullOrEmpty(usersToNotify))
                {
                    messageToBeDisplayed += string.Format(" {0} will be notified upon completion.", usersToNotify);
                }
                TempData["Scheduling_Message"] = messageToBeDisplayed;
            }
            catch (Exception ex)
            {
                logger.Error("Error occurred while Scheduling Job for Archive List: {0}", ex.Message);
                return this.HttpStatusResult(HttpStatusCode.BadRequest, ex.Message);
            }
            trace_logger.Exiting();
            return this.HttpStatusResult(HttpStatusCode.OK, messageToBeDisplayed);
        }

        /// <summary>
        /// Updates an existing process-data purge entry. The XML, start time and message match
        /// CreateArchiveListServiceEntry, and Update's return codes 1 and 2 are handled as in
        /// UpdatePurgeServiceEntry.
        /// </summary>
        public ActionResult UpdateArchiveListServiceEntry(long id, string sourceSite, string sourceList, bool isArchiveNow, string scheduleType, string scheduleDay, string scheduleTime, string usersToNotify, string purgeProcessCriteria, string hostName, string timeStamp)
        {
            trace_logger.Entering();
            string xmlForPurgeProcessDataStatus = string.Empty;
            string messageToBeDisplayed = string.Empty;

            try
            {
                SchedulerManager objSchedulerManager = new SchedulerManager();

                xmlForPurgeProcessDataStatus = objSchedulerManager.GetArchiveListSVServiceXML(sourceSite, sourceList, isArchiveNow, scheduleType, scheduleDay, scheduleTime, usersToNotify, purgeProcessCriteria, hostName);
                logger.Info("Got Purge Archive List XMl: {0}", xmlForPurgeProcessDataStatus);

                DateTime runJobFrom = DateTime.MinValue;
                if (isArchiveNow)
                {
                    runJobFrom = DateTime.Now;
                }
                else
                {
                    runJobFrom = objSchedulerManager.GetStartTime(Convert.ToInt32(scheduleDay), scheduleTime, DateTime.Now.Year, DateTime.Now.Month);
                }
                logger.Info("Got start date: {0}", runJobFrom.ToString());

                // timeStamp is the value the client received with the job; if Update returns 1 the
                // user is asked to reload instead of overwriting the newer entry.
                int updateEntryFlag = objSchedulerManager.Update(id, hostName, runJobFrom, xmlForPurgeProcessDataStatus, timeStamp);
                if (updateEntryFlag == 1)
                {
                    return this.HttpStatusResult(HttpStatusCode.BadRequest, "This job has been modified. Please refresh the page to the view updated job.");
                }
                else if (updateEntryFlag == 2)
                {
                    return this.HttpStatusResult(HttpStatusCode.BadRequest, "This job cannot be modified because it is running or has been canceled.");
                }
                logger.Info("Successfully updated SVService entry.");

                string jobScheduledTime = objSchedulerManager.GetScheduleOfJob(runJobFrom.ToString("hh:mm tt"), scheduleType, scheduleDay, scheduleTime);

                string sourceListName = string.Empty;

                if (string.IsNullOrEmpty(sourceList))
                {
                    sourceListName = "All";
                }
                else
                {
                    sourceListName = sourceList;
                }

                // The confirmation is rebuilt from the request values, not read back from the
                // stored entry.
                messageToBeDisplayed = string.Format("Process data for {0} list(s) at {1} will be purged {2}.", sourceListName, sourceSite, jobScheduledTime);

                if (!string.IsNullOrEmpty(usersToNotify))
                {
                    messageToBeDisplayed += string.Format(" {0} will be notified upon completion.", usersToNotify);
                }
                TempData["Scheduling_Message"] = messageToBeDisplayed;
            }
            catch (Exception ex)
            {
                logger.Error("Error occurred while updating Job for Archive List: {0}", ex.Message);
                return this.HttpStatusResult(HttpStatusCode.BadRequest, ex.Message);
            }

            trace_logger.Exiting();
            return this.HttpStatusResult(HttpStatusCode.OK, messageToBeDisplayed);
        }

        /// <summary>
        /// Schedules archiving of obsolete workflow solutions from sourceSite to a destination
        /// server, site and library. The destination values go only into the XML, and the
        /// confirmation names just the source site.
        /// </summary>
        public ActionResult CreateArchiveSolutionServiceEntry(string sourceSite, bool isArchiveNow, string scheduleType, string scheduleDay, string scheduleTime, string usersToNotify, string destinationServer, string destinationSite, string destinationLibrary, string hostName)
        {
            trace_logger.Entering();
            string xmlForArchiveObsoleteWorkflowSolution = string.Empty;
            string messageToBeDisplayed = string.Empty;

            try
            {
                SchedulerManager objSchedulerManager = new SchedulerManager();

                xmlForArchiveObsoleteWorkflowSolution = objSchedulerManager.GetArchiveSolutionSVServiceXML(sourceSite, isArchiveNow, scheduleType, scheduleDay, scheduleTime, usersToNotify, destinationServer, destinationSite, destinationLibrary, hostName);
                logger.Info("Got Archive Obsolete Workflow Solution XMl: {0}", xmlForArchiveObsoleteWorkflowSolution);
                DateTime runJobFrom = DateTime.MinValue;
                if (isArchiveNow)
                {
                    runJobFrom = DateTime.Now;
                }
                else
                {
                    runJobFrom = objSchedulerManager.GetStartTime(Convert.ToInt32(scheduleDay), scheduleTime, DateTime.Now.Year, DateTime.Now.Month);
                }
                logger.Info("Got start date: {0}", runJobFrom.ToString());

                // Registered as "ArchiveObsoleteSolution" with executor
                // "ZenteVex.Service.ArchiveObsoleteSolutionExecutor".
                objSchedulerManager.Add(xmlForArchiveObsoleteWorkflowSolution, ZenteVex.SVCore.SVCoreUtility.ZenteVexAssemblyName, "ArchiveObsoleteSolution", "ZenteVex.Service.ArchiveObsoleteSolutionExecutor", runJobFrom, hostName);
                logger.Info("Successfully created SVService entry.");

                string jobScheduledTime = objSchedulerManager.GetScheduleOfJob(runJobFrom.ToString("hh:mm tt"), scheduleType, scheduleDay, scheduleTime);

                messageToBeDisplayed = string.Format("Obsolete Workflow Solutions published in {0} will be archived {1}.", sourceSite, jobScheduledTime);

                if (!string.IsNullOrEmpty(usersToNotify))
                {
                    messageToBeDisplayed += string.Format(" {0} will be notified upon completion.", usersToNotify);
                }

                TempData["Scheduling_Message"] = messageToBeDisplayed;
            }
            catch (Exception ex)
            {
                logger.Error("Error occurred while Scheduling Job for Archive Obsolete Workflow Solution: {0}", ex.Message);
                return this.HttpStatusResult(HttpStatusCode.BadRequest, ex.Message);
            }

            trace_logger.Exiting();
            return this.HttpStatusResult(HttpStatusCode.OK, messageToBeDisplayed);
        }

        /// <summary>
        /// Updates an archive-solution entry by id, rebuilding its XML with the same
        /// GetArchiveSolutionSVServiceXML call as the create action. Update's conflict codes are
        /// applied before the message is composed.
        /// </summary>
        public ActionResult UpdateArchiveSolutionServiceEntry(long id, string sourceSite, bool isArchiveNow, string scheduleType, string scheduleDay, string scheduleTime, string usersToNotify, string destinationServer, string destinationSite, string destinationLibrary, string criteriaDate, string isObsoleteRevisionOnly, string hostName, string timeStamp)
        {
            trace_logger.Entering();
            string xmlForArchiveObsoleteWorkflowSolution = string.Empty;
            string messageToBeDisplayed = string.Empty;

            try
            {
                SchedulerManager objSchedulerManager = new SchedulerManager();
                xmlForArchiveObsoleteWorkflowSolution = objSchedulerManager.GetArchiveSolutionSVServiceXML(sourceSite, isArchiveNow, scheduleType, scheduleDay, scheduleTime, usersToNotify, destinationServer, destinationSite, destinationLibrary, hostName);
                logger.Info("Got Archive Obsolete Workflow Solution XMl: {0}", xmlForArchiveObsoleteWorkflowSolution);

                DateTime runJobFrom = DateTime.MinValue;
                if (isArchiveNow)
                {
                    runJobFrom = DateTime.Now;
                }
                else
                {
                    runJobFrom = objSchedulerManager.GetStartTime(Convert.ToInt32(scheduleDay), scheduleTime, DateTime.Now.Year, DateTime.Now.Month);
                }
                logger.Info("Got start date: {0}", runJobFrom.ToString());

                // A refusal returns before the success log line, so "Successfully updated" appears
                // in the log only for accepted updates.
                int updateEntryFlag = objSchedulerManager.Update(id, hostName, runJobFrom, xmlForArchiveObsoleteWorkflowSolution, timeStamp);
                if (updateEntryFlag == 1)
                {
                    return this.HttpStatusResult(HttpStatusCode.BadRequest, "This job has been modified. Please refresh the page to view the updated job.");
                }
                else if (updateEntryFlag == 2)
                {
                    return this.HttpStatusResult(HttpStatusCode.BadRequest, "This job cannot be modified because it is running or has been canceled.");
                }
                logger.Info("Successfully updated SVService entry.");

                string jobScheduledTime = objSchedulerManager.GetScheduleOfJob(runJobFrom.ToString("hh:mm tt"), scheduleType, scheduleDay, scheduleTime);

                messageToBeDisplayed = string.Format("Obsolete workflow solutions published in {0} will be archived {1}.", sourceSite, jobScheduledTime);

                if (!string.IsNullOrEmpty(usersToNotify))
                {
                    messageToBeDisplayed += string.Format(" {0} will be notified upon completion.", usersToNotify);
                }
                TempData["Scheduling_Message"] = messageToBeDisplayed;
            }
            catch (Exception ex)
            {
                logger.Error("Error occurred while updating scheduling job for Archive Obsolete Workflow Solution: {0}", ex.Message);
                return this.HttpStatusResult(HttpStatusCode.BadRequest, ex.Message);
            }

            trace_logger.Exiting();
            return this.HttpStatusResult(HttpStatusCode.OK, messageToBeDisplayed);
        }

        /// <summary>
        /// Schedules the job that marks inactive processes. isDryRun and isDeleteInactiveProcesses
        /// go into the XML, and isMarckInactiveNow picks the start time. In a dry run the message
        /// only says where the list will be sent, and no schedule phrase is computed.
        /// </summary>
        public ActionResult CreateMarkInactiveProcessesEntry(bool isDryRun, bool isDeleteInactiveProcesses, bool isMarckInactiveNow, string scheduleType, string scheduleDay, string scheduleTime, string usersToNotify, string hostName)
        {
            trace_logger.Entering();
            string xmlForMarkInactiveProcesses = string.Empty;
            string messageToBeDisplayed = string.Empty;

            try
            {
                SchedulerManager objSchedulerManager = new SchedulerManager();
                xmlForMarkInactiveProcesses = objSchedulerManager.GetMarkInactiveProcessesXML(isDryRun, isDeleteInactiveProcesses, scheduleType, scheduleDay, scheduleTime, usersToNotify, hostName);
                logger.Info("Got Archive Obsolete Workflow Solution XMl: {0}", xmlForMarkInactiveProcesses);
                DateTime runJobFrom = DateTime.MinValue;
                if (isMarckInactiveNow)
                {
                    runJobFrom = DateTime.Now;
                }
                else
                {
                    runJobFrom = objSchedulerManager.GetStartTime(Convert.ToInt32(scheduleDay), scheduleTime, DateTime.Now.Year, DateTime.Now.Month);
                }
                logger.Info("Got start date: {0}", runJobFrom.ToString());

                // Registered as "MarkInactiveProcesses" with executor
                // "ZenteVex.Service.MarkInactiveProcessesExecutor".
                objSchedulerManager.Add(xmlForMarkInactiveProcesses, ZenteVex.SVCore.SVCoreUtility.ZenteVexAssemblyName, "MarkInactiveProcesses", "ZenteVex.Service.MarkInactiveProcessesExecutor", runJobFrom, hostName);
                logger.Info("Successfully created SVService entry.");

                // The dry-run message uses usersToNotify whether or not it is empty; the check for
                // an empty recipient list applies only in the non-dry branch.
                if (isDryRun)
                {
                    messageToBeDisplayed = string.Format("List of Inactive processes which are ready to be marked will be sent at {0}.", usersToNotify);
                }
                else
                {
                    string jobScheduledTime = objSchedulerManager.GetScheduleOfJob(runJobFrom.ToString("hh:mm tt"), scheduleType, scheduleDay, scheduleTime);
                    string keyword = string.Empty;
                    // "and deleted" is inserted only when deletion was requested, giving "Inactive
                    // processes will be marked and deleted" followed by the schedule phrase.
                    if (isDeleteInactiveProcesses)
                    {
                        keyword = "and deleted";
                    }
                    messageToBeDisplayed = string.Format("Inactive processes will be marked {0} {1}. ", keyword, jobScheduledTime);
                    if (!string.IsNullOrEmpty(usersToNotify))
                    {
                        messageToBeDisplayed += string.Format(" {0} will be notified upon completion.", usersToNotify);
                    }
                }

                TempData["Scheduling_Message"] = messageToBeDisplayed;
            }
            catch (Exception ex)
            {
                logger.Error("Error occurred while Scheduling Job for Mark Inactive Processes: {0}", ex.Message);
                return this.HttpStatusResult(HttpStatusCode.BadRequest, ex.Message);
            }

            trace_logger.Exiting();
            return this.HttpStatusResult(HttpStatusCode.OK, messageToBeDisplayed);
        }

        /// <summary>
        /// Update counterpart of CreateMarkInactiveProcessesEntry. It uses the same XML and start
        /// time and the same dry-run and keyword rules for the message, and it turns Update's codes
        /// 1 and 2 into 400 replies.
        /// </summary>
        public ActionResult UpdateMarkInactiveProcessesEntry(long id, bool isDryRun, bool isDeleteInactiveProcesses, bool isMarckInactiveNow, string scheduleType, string scheduleDay, string scheduleTime, string usersToNotify, string hostName, string timeStamp)
        {
            trace_logger.Entering();
            string xmlForMarkInactiveProcesses = string.Empty;
            string messageToBeDisplayed = string.Empty;

            try
            {
                SchedulerManager objSchedulerManager = new SchedulerManager();
                xmlForMarkInactiveProcesses = objSchedulerManager.GetMarkInactiveProcessesXML(isDryRun, isDeleteInactiveProcesses, scheduleType, scheduleDay, scheduleTime, usersToNotify, hostName);
                logger.Info("Got Mark inactive process XMl: {0}", xmlForMarkInactiveProcesses);

                DateTime runJobFrom = DateTime.MinValue;
                if (isMarckInactiveNow)
                {
                    runJobFrom = DateTime.Now;
                }
                else
                {
                    runJobFrom = objSchedulerManager.GetStartTime(Convert.ToInt32(scheduleDay), scheduleTime, DateTime.Now.Year, DateTime.Now.Month);
                }
                logger.Info("Got start date: {0}", runJobFrom.ToString());

                int updateEntryFlag = objSchedulerManager.Update(id, hostName, runJobFrom, xmlForMarkInactiveProcesses, timeStamp);
                if (updateEntryFlag == 1)
                {
                    return this.HttpStatusResult(HttpStatusCode.BadRequest, "This job has been modified. Please refresh the page to view the updated job.");
                }
                else if (updateEntryFlag == 2)
                {
                    return this.HttpStatusResult(HttpStatusCode.BadRequest, "This job cannot be modified because it is running or has been canceled.");
                }
                logger.Info("Successfully updated SVService entry.");

                if (isDryRun)
                {
                    messageToBeDisplayed = string.Format("List of Inactive processes which are ready to be marked will be sent at {0}.", usersToNotify);
                }
                else
                {
                    string jobScheduledTime = objSchedulerManager.GetScheduleOfJob(runJobFrom.ToString("hh:mm tt"), scheduleType, scheduleDay, scheduleTime);
                    string keyword = string.Empty;
                    if (isDeleteInactiveProcesses)
                    {
                        keyword = "and deleted";
                    }
                    messageToBeDisplayed = string.Format("Inactive processes will be marked {0} {1}. ", keyword, jobScheduledTime);
                    if (!string.IsNullOrEmpty(usersToNotify))
                    {
                        messageToBeDisplayed += string.Format(" {0} will be notified upon completion.", usersToNotify);
                    }
                }
                TempData["Scheduling_Message"] = messageToBeDisplayed;
            }
            catch (Exception ex)
            {
                logger.Error("Error occurred while Scheduling Job for Mark Inactive Processes: {0}", ex.Message);
                return this.HttpStatusResult(HttpStatusCode.BadRequest, ex.Message);
            }

            trace_logger.Exiting();
            return this.HttpStatusResult(HttpStatusCode.OK, messageToBeDisplayed);
        }

        /// <summary>
        /// Returns every scheduled job for hostName as JSON shaped {"scheduledJobs": [...]}, each
        /// item carrying ID, HostName, Type, Schedule and ProcessingDate. Sorting is left to the
        /// manager through sortKey and sortOrder, and no paging is applied.
        /// </summary>
        public ActionResult GetScheduledJobs(string hostName, string sortKey, string sortOrder)
        {
            trace_logger.Entering();

            string result = string.Empty;
            try
            {
                SchedulerManager objSchedulerManager = new SchedulerManager();
                DataTable dtScheduledJobs = objSchedulerManager.RetreiveAllScheduledJobs(hostName, sortKey, sortOrder);

                // The row indexer needs each named column in the returned table; a missing one
                // throws, and the catch returns that as a 400.
                var data = dtScheduledJobs.AsEnumerable().Select(row => new
                {
                    ID = row["ID"],
                    HostName = row["HostName"],
                    Type = row["Type"],
                    Schedule = row["Schedule"],
                    ProcessingDate = row["ProcessingDate"]
                }).ToList();

                var json = new { scheduledJobs = data };
                // Serialized with the project's Utility helper and returned as raw content with
                // the JSON content type, not through MVC's Json result.
                result = Utility.SerializeObjectToJson(json);
                logger.Debug(result);
            }
            catch(Exception ex)
            {
                logger.Error("Error occurred while fetching all the scheduled jobs: {0}", ex.Message);
                return this.HttpStatusResult(HttpStatusCode.BadRequest, ex.Message);
            }
            trace_logger.Exiting();
            return Content(result, ContentType.Json);
        }

        /// <summary>
        /// Returns one page of job history as JSON. All matching rows are fetched and projected
        /// first, and then the page is cut in memory with Skip and Take. The response carries the
        /// total row count, the page count under the key recordCountPerPage, the page items and the
        /// requested page echoed back as its original string.
        /// </summary>
        public ActionResult FetchJobHistory(string hostName, string jobType, string resultType, string pageSize, string curPage, string sortKey, string sortOrder)
        {
            trace_logger.Entering();
            string result = string.Empty;
            // Defaults used when the client sends no paging values: 100 rows per page, first page.
            int recordPerPage = 100;
            int currentPage = 1;
            if (!string.IsNullOrEmpty(pageSize))
            {
                // Parsed before the try block, so a non-numeric pageSize or curPage makes
                // int.Parse throw outside this action's catch.
                recordPerPage = int.Parse(pageSize);
            }

            if (!string.IsNullOrEmpty(curPage))
            {
                currentPage = int.Parse(curPage);
            }

            try
            {
                SchedulerManager objSchedulerManager = new SchedulerManager();

                // The incoming job type is passed through GetScheduleJobType before querying;
                // CancelJob and ExportHistory do the same conversion with the same false argument.
                jobType = objSchedulerManager.GetScheduleJobType(jobType, false);

                DataTable dtJobHistory = objSchedulerManager.RetreiveScheduledJobsHistory(hostName, jobType, resultType, sortKey, sortOrder);

                // A null or empty table yields a fixed literal body with Count 0 and a text Result
                // instead of the paged shape, so callers must accept both shapes.
                if (dtJobHistory == null || dtJobHistory.Rows.Count == 0)
                {
                    logger.Debug("No Result found.");
                    return Content("{\"Count\" : 0, \"Result\" : \"No result found\"}", ContentType.Json);
                }

                int recordCount = dtJobHistory.Rows.Count;
       
                var data = (from row in dtJobHistory.AsEnumerable()
                            select new
                            {
                                // Output names differ from column names: CompletedDate is read
                                // from StartDate, StartTime from EndDate, Status from Result and
                                // Details from Comments. A change on either side must keep this
                                // mapping in step.
                                Id = row["Id"],
                                Job = row["Job"],
                                CompletedDate = row["StartDate"],
                                StartTime = row["EndDate"],
                                Status = row["Result"],
                                Details = row["Comments"],
                                Duration = row["Duration"],
                                WebAppGuid = row["WebAppGuid"]
                            }).ToList().Skip(recordPerPage * (currentPage - 1)).Take(recordPerPage);

                // Ceiling division of rows by page size. With 250 rows and 100 per page, 250 % 100
                // is 50, so the result is 250 / 100 + 1 = 3. Page 3 then skips 200 rows and takes
                // the last 50.
                int totalNumOfPages = recordCount % recordPerPage == 0 ? recordCount / recordPerPage : (recordCount / recordPerPage) + 1;

                var jobHistoryList = new { Count = recordCount, recordCountPerPage = totalNumOfPages, scheduledJobHistory = data, curPage = curPage };
                result = Utility.SerializeObjectToJson(jobHistoryList);
                logger.Debug(result);
            }
            catch(Exception ex)
            {
                logger.Error("Error occurred while fetching the scheduled jobs history: {0}", ex.Message);
                return this.HttpStatusResult(HttpStatusCode.BadRequest, ex.Message);
            }
            trace_logger.Exiting();
            return Content(result, ContentType.Json);
        }

        /// <summary>
        /// Deletes job history for the given host and reports the count that DeleteJobHistory
        /// returns, e.g. "42 rows successfully deleted."; zero deletions still return 200.
        /// </summary>
        public ActionResult ClearJobHistory(string hostname)
        {
            trace_logger.Entering();
            int result = 0;
            try
            {
                SchedulerManager objSchedulerManager = new SchedulerManager();
                result = objSchedulerManager.DeleteJobHistory(hostname);
            }
            catch(Exception ex)
            {
                logger.Error("Error occurred while clearing job history: {0}", ex.Message);
                return this.HttpStatusResult(HttpStatusCode.BadRequest, ex.Message);
            }
            trace_logger.Exiting();
            return this.HttpStatusResult(HttpStatusCode.OK, result + " rows successfully deleted.");
        }


        /// <summary>
        /// Cancels one scheduled job identified by host, id and converted job type. Nothing is read
        /// back from the manager, so the 200 reply is sent whenever CancelScheduledJob returns
        /// without throwing.
        /// </summary>
        public ActionResult CancelJob(string hostName, long id, string jobType)
        {
            trace_logger.Entering();
            try
            {
                SchedulerManager objSchedulerManager = new SchedulerManager();

                jobType = objSchedulerManager.GetScheduleJobType(jobType, false);

                objSchedulerManager.CancelScheduledJob(hostName, id, jobType);
            }
            catch(Exception ex)
            {
                logger.Error("Error occurred while cancelling the scheduled job: {0}", ex.Message);
                return this.HttpStatusResult(HttpStatusCode.BadRequest, ex.Message);
            }
            trace_logger.Exiting();
            return this.HttpStatusResult(HttpStatusCode.OK, "The selected job was successfully cancelled.");
        }

        /// <summary>
        /// Sends the filtered job history as a CSV download named JobHistory.csv. The rows are
        /// limited to the allowed columns and renamed through the header map before the manager
        /// turns them into bytes.
        /// </summary>
        public ActionResult ExportHistory(string hostName, string jobType, string resultType)
        {
            trace_logger.Entering();
            ActionResult returnValue = null;
            byte[] readBuffer = null;
            try
            {
                SchedulerManager objSchedulerManager = new SchedulerManager();

                logger.Info("About to get the history.");
                jobType = objSchedulerManager.GetScheduleJobType(jobType, false);
                // Empty sort key and order are passed, leaving the row order of the export to the
                // manager.
                DataTable dtJobHistory = objSchedulerManager.RetreiveScheduledJobsHistory(hostName, jobType, resultType, string.Empty, string.Empty);

                logger.Info("Declare columns to be excluded.");
                // Passed to ToCSV as the allowed columns; Id, StartDate and WebAppGuid, which
                // FetchJobHistory reads, are not among them.
                string[] allowedColumns = { "Job", "EndDate", "Result", "Comments", "Duration" };

                logger.Info("Declare any column names to be replaced in CSV.");
                Hashtable headerText = new Hashtable();
                // Maps a column name to the header text written in its place; the only entry is
                // for CompletedDate.
                headerText.Add("CompletedDate", "Date Run");

                logger.Info("About to convert data to CSV.");
                readBuffer = objSchedulerManager.ToCSV(dtJobHistory, allowedColumns, headerText);
                // The whole CSV is held in memory as one byte array and sent with the text content
                // type.
                returnValue = File(readBuffer, ContentType.Text, "JobHistory.csv");

            }
            catch(Exception ex)
            {
                logger.Error("Error occurred while fetching the scheduled jobs history: {0}", ex.Message);
                return this.HttpStatusResult(HttpStatusCode.BadRequest, ex.Message);
            }
            trace_logger.Exiting();
            // The try either completes and assigns returnValue or the catch returns early, so a
            // file result always reaches this line.
            return returnValue;
        }

    }
}

/*
 * Builds the XML payloads for scheduled administrative jobs, and reads, stores, updates and
 * cancels those jobs. Each Get...XML method first wraps the schedule type, day and time in a small
 * ScheduleSVService document through GetScheduleXml. It then writes that document as text inside a
 * job-specific root element. Add stores such a payload as a service entry, and
 * RetreiveAllScheduledJobs later parses the nested document back out to build a readable schedule
 * through GetScheduleOfJob. GetStartTime computes the first future run time for a day of the
 * month, where 100 means the last day. Every data call resolves its store from the host name it is
 * given.
 */
namespace WFAdminWeb.Models
{
    using System;
    using System.Linq;
    using System.Data;
    using System.Data.SqlClient;
    using System.IO;
    using System.Xml;
    using System.Collections;

    using ZenteVex.SVCore;
    using RaltaFen.DataAccessLayer;
    using ZenteVex.Service;

    /// <summary>
    /// Holds only the two static loggers, so one instance can serve several web applications; each
    /// method takes the host name it needs.
    /// </summary>
    public class SchedulerManager
    {
        #region members

        /// <summary>
        /// The logger name comes from the declaring type through reflection rather than from a
        /// literal string.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// Same name with a "Trace." prefix, used for the Entering/Exiting pairs so method tracing
        /// can be configured apart from the informational log. Exiting is not written when a method
        /// throws before reaching it.
        /// </summary>
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

        #endregion

        #region Pulic Methods
        /// <summary>
        /// Produces the purge job payload. The three status flags are written as lowercase
        /// "true"/"false", because bool.ToString yields "True"/"False". The other arguments are
        /// written as given.
        /// </summary>
        public string GetPurgeSVServiceXML(bool isStatusComplete, bool isStatusPending, bool isStatusError, string scheduleType, string scheduleDay, string scheduleTime, string usersToNotify, string purgeDuration, string hostName)
        {
            trace_logger.Entering();
            string strReturnXml = string.Empty;
            // The schedule is serialized first so it can be embedded below as a single escaped
            // text value.
            string strScheduleXml = GetScheduleXml(scheduleType, scheduleDay, scheduleTime);

            // The StringWriter collects the output in memory; its UTF-16 encoding is the one the
            // XML declaration will name.
            StringWriter sw = new StringWriter();
            XmlTextWriter xw = new XmlTextWriter(sw);

            // Writes the XML declaration, so the returned string starts with it.
            xw.WriteStartDocument();
            xw.WriteStartElement("PurgeSVServiceExecutor");
            xw.WriteAttributeString("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
            xw.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
            xw.WriteElementString("Complete", isStatusComplete.ToString().ToLower());
            xw.WriteElementString("Pending", isStatusPending.ToString().ToLower());
            xw.WriteElementString("Error", isStatusError.ToString().ToLower());
            // WriteElementString escapes markup, so the nested document is stored as text
            // ("<Type>" becomes "&lt;Type&gt;"). Readers must take InnerText and parse it again,
            // as RetreiveAllScheduledJobs does.
            xw.WriteElementString("ScheduleXml", strScheduleXml);
            xw.WriteElementString("UsersToNotify", usersToNotify);
            xw.WriteElementString("PurgeDuration", purgeDuration);
            xw.WriteElementString("HostName", hostName);
            xw.WriteEndElement();
            xw.WriteEndDocument();

            // Closing flushes everything written into the StringWriter; ToString on the
            // StringWriter still works after it is closed.
            xw.Close();

            strReturnXml = sw.ToString();
            trace_logger.Exiting();
            return strReturnXml;
        }

        /// <summary>
        /// Builds the payload for purging process data from one list; PurgeProcessCriteria is
        /// copied into the XML as given, without being parsed or checked.
        /// </summary>
        public string GetArchiveListSVServiceXML(string sourceSite, string sourceList, bool isArchiveNow, string scheduleType, string scheduleDay, string scheduleTime, string usersToNotify, string purgeProcessCriteria, string strHostName)
        {
            trace_logger.Entering();
            string strReturnXml = string.Empty;
            string strScheduleXml = GetScheduleXml(scheduleType, scheduleDay, scheduleTime);

            StringWriter sw = new StringWriter();
            XmlTextWriter xw = new XmlTextWriter(sw);

            xw.WriteStartDocument();
            xw.WriteStartElement("PurgeProcessDataExecutor");
            xw.WriteAttributeString("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
            xw.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
            xw.WriteElementString("Site", sourceSite);
            xw.WriteElementString("List", sourceList);
            xw.WriteElementString("ScheduleXml", strScheduleXml);
            xw.WriteElementString("UsersToNotify", usersToNotify);
            xw.WriteElementString("PurgeProcessCriteria", purgeProcessCriteria);
            xw.WriteElementString("HostName", strHostName);
            xw.WriteEndElement();
            xw.WriteEndDocument();

            xw.Close();

            strReturnXml = sw.ToString();

            trace_logger.Exiting();

            return strReturnXml;
        }

        /// <summary>
        /// Builds the payload that moves an obsolete solution from the source site to the
        /// destination server, site and library. The elements appear in the output in the order
        /// they are written here.
        /// </summary>
        public string GetArchiveSolutionSVServiceXML(string sourceSite, bool isArchiveNow, string scheduleType, string scheduleDay, string scheduleTime, string usersToNotify, string destinationServer, string destinationSite, string destinationLibrary, string pstrhostName)
        {
            trace_logger.Entering();
            string strReturnXml = string.Empty;
            string strScheduleXml = GetScheduleXml(scheduleType, scheduleDay, scheduleTime);

            StringWriter sw = new StringWriter();
            XmlTextWriter xw = new XmlTextWriter(sw);

            xw.WriteStartDocument();
            xw.WriteStartElement("ArchiveObsoleteSolutionExecutor");
            xw.WriteAttributeString("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
            xw.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
            xw.WriteElementString("SourceSite", sourceSite);
            xw.WriteElementString("ScheduleXml", strScheduleXml);
            xw.WriteElementString("UsersToNotify", usersToNotify);
            xw.WriteElementString("DestinationServer", destinationServer);
            xw.WriteElementString("DestinationSite", destinationSite);
            xw.WriteElementString("DestinationLibrary", destinationLibrary);
            xw.WriteElementString("HostName", pstrhostName);
            xw.WriteEndElement();
            xw.WriteEndDocument();

            xw.Close();

            strReturnXml = sw.ToString();

            trace_logger.Exiting();

            return strReturnXml;
        }

        /// <summary>
        /// Builds the payload for marking inactive processes; both flags are written as lowercase
        /// text, like the purge flags.
        /// </summary>
        public string GetMarkInactiveProcessesXML(bool pblnIsDryRun, bool pblnIsDeleteProcesses, string scheduleType, string scheduleDay, string scheduleTime, string usersToNotify, string pstrhostName)
        {
            trace_logger.Entering();
            string strReturnXml = string.Empty;
            string strScheduleXml = GetScheduleXml(scheduleType, scheduleDay, scheduleTime);

            StringWriter sw = new StringWriter();
            XmlTextWriter xw = new XmlTextWriter(sw);

            xw.WriteStartDocument();
            xw.WriteStartElement("MarkInactiveProcessesExecutor");
            xw.WriteAttributeString("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
            xw.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
            xw.WriteElementString("IsDryRun", pblnIsDryRun.ToString().ToLower());
            xw.WriteElementString("IsDeleteProcesses", pblnIsDeleteProcesses.ToString().ToLower());
            xw.WriteElementString("ScheduleXml", strScheduleXml);
            xw.WriteElementString("UsersToNotify", usersToNotify);
            xw.WriteElementString("HostName", pstrhostName);
            xw.WriteEndElement();
            xw.WriteEndDocument();

            xw.Close();

            strReturnXml = sw.ToString();

            trace_logger.Exiting();

            return strReturnXml;
        }

        /// <summary>
        /// Wraps the three schedule values in a ScheduleSVService document, with its own XML
        /// declaration, and returns it as a string. The values are not checked here; GetStartTime
        /// and GetScheduleOfJob interpret them later.
        /// </summary>
        private string GetScheduleXml(string scheduleType, string scheduleDay, string scheduleTime)
        {
            trace_logger.Entering();
            string strReturnXml = string.Empty;

            StringWriter sw = new StringWriter();
            XmlTextWriter xw = new XmlTextWriter(sw);

            xw.WriteStartDocument();
            xw.WriteStartElement("ScheduleSVService");

            xw.WriteElementString("Type", scheduleType);
            xw.WriteElementString("ScheduleDay", scheduleDay);
            xw.WriteElementString("ScheduleTime", scheduleTime);

            xw.WriteEndElement();
            xw.WriteEndDocument();
            //free up the memory
            xw.Close();

            strReturnXml = sw.ToString();
            trace_logger.Exiting();
            return strReturnXml;
        }

        /// <summary>
        /// Returns the next run time at strScheduleTime on day intScheduleDay, starting from
        /// intYear/intMonth. Day 100 selects the month's last day. Days 1 to 31 select that day,
        /// moving to later months while the month is too short. Any other value is logged and
        /// thrown. If the result is already in the past, the method calls itself for the following
        /// month, so the returned time is not earlier than the moment of comparison.
        /// </summary>
        public DateTime GetStartTime(int intScheduleDay, string strScheduleTime, int intYear, int intMonth)
        {
            trace_logger.Entering();
            DateTime startDate = DateTime.MinValue;

            logger.Info("Schedule Time: {0}", strScheduleTime);
            logger.Info("Year: {0}", intYear);
            logger.Info("Month: {0}", intMonth);
            int intHour;
            int intMinutes;
            int intDay;

            // Only the hour and minute of the parsed time are used, and seconds are set to zero.
            // "14:30" gives 14 and 30, and an unparsable string throws FormatException.
            intHour = DateTime.Parse(strScheduleTime).Hour;
            logger.Info("Hour: {0}", intHour);
            intMinutes = DateTime.Parse(strScheduleTime).Minute;
            logger.Info("Minutes: {0}", intMinutes);
            intDay = 0;

            if (intScheduleDay == 100)
            {
                logger.Info("Schedule Day: {0}. To be scheduled on last day of month.", intScheduleDay);
                // DaysInMonth supplies the last day, for example 28 or 29 for February depending
                // on the year.
                startDate = new DateTime(intYear, intMonth, DateTime.DaysInMonth(intYear, intMonth), intHour, intMinutes, 0);
            }
            else if (intScheduleDay >= 1 && intScheduleDay <= 31)
            {
                logger.Info("Schedule Day: {0}", intScheduleDay);
                // Loops until the month is long enough. For example, day 31 requested for a 30-day
                // month moves intMonth forward by one and checks again.
                while (intDay == 0)
                {
                    if (intScheduleDay <= DateTime.DaysInMonth(intYear, intMonth))
                    {
                        intDay = intScheduleDay;
                    }
                    else
                    {
                        intMonth++;
                    }
                }
                // By this point intDay holds the requested day, because the loop stopped at a
                // month with enough days.
                startDate = new DateTime(intYear, intMonth, intDay, intHour, intMinutes, 0);
            }
            else
            {
                logger.Error(String.Format("Invalid scheduled day: {0}", intScheduleDay));
                throw new Exception(String.Format("Invalid scheduled day: {0}", intScheduleDay));
            }

            logger.Info("Start Date: {0}", startDate);
            // Example: day 15 at 09:00 requested for the current month after the 15th has passed
            // gives a past date. AddMonths(1) then yields the next year and month pair, rolling
            // December into January of the following year, and the call recurses.
            if (startDate != DateTime.MinValue && startDate < DateTime.Now)
            {
                logger.Info("Skipping run for this month.");
                intYear = startDate.AddMonths(1).Year;
                intMonth = startDate.AddMonths(1).Month;
                startDate = GetStartTime(intScheduleDay, strScheduleTime, intYear, intMonth);
            }
            trace_logger.Exiting();
            return startDate;
        }

        /// <summary>
        /// Stores a job. It resolves the global configuration of the web application that hostName
        /// belongs to, opens a service context on it and inserts one entry with the payload, start
        /// date, type, assembly and class name. The using block disposes the context even if the
        /// insert throws.
        /// </summary>
        public void Add(string xml, string assemblyName, string type, string className, DateTime startDate, string hostName)
        {
            trace_logger.Entering();

            IGlobalConfiguration m_oConfiguration = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(SharePointClient.GetWebApplication(hostName).Id.ToString());
            //Creating context
            using (SVServiceContext m_Service = SVService.GetContext(m_oConfiguration))
            {
                SVServiceUtility.InsertServiceEntry(m_Service, startDate, type, xml, assemblyName, className, 0);
            }

            trace_logger.Exiting();
        }

        /// <summary>
        /// Loads all scheduled jobs for the web application of hostName, sorted by sortKey and
        /// sortOrder, and reshapes the table for display. It adds a readable Schedule and the
        /// HostName taken from each row's payload, fills an empty ProcessingDate with a message and
        /// drops the raw Xml column. Any failure is logged and rethrown as a new Exception whose
        /// message has the original message appended.
        /// </summary>
        public DataTable RetreiveAllScheduledJobs(string hostName, string sortKey, string sortOrder)
        {
            trace_logger.Entering();
            DataTable dtResult = null;

            try
            {
                string strWebAppId = SVCoreUtility.GetWebAppGuidFromUrl(hostName);
                WFServerConfiguration configuration = new WFServerConfiguration(strWebAppId);
                dtResult = configuration.GetScheduledJobs(sortKey, sortOrder);
                logger.Info("Got the scheduled jobs from database.");
                // Both columns are added before the loop so every row can be written to.
                DataColumn colSchedule = new DataColumn("Schedule");
                dtResult.Columns.Add(colSchedule);

                DataColumn colHostName = new DataColumn("HostName");
                dtResult.Columns.Add(colHostName);

                //Converting xml to get schedule column
                string strType;
                string strStartTime;
                string strSchedule;
                string strScheduleDay;
                string strScheduleTime;

                XmlDocument xmlDoc;
                XmlElement rootNode;
                XmlNode nodeHostName;
                XmlNode scheduleXmlNode;

                foreach (System.Data.DataRow row in dtResult.Rows)
                {
                    strSchedule = string.Empty;
                    xmlDoc = new XmlDocument();
                    // With no resolver, external DTDs or entities referenced in the stored XML are
                    // not fetched while loading.
                    xmlDoc.XmlResolver = null;
                    // A row whose Xml is not well-formed throws here, which ends the whole call
                    // through the catch below.
                    xmlDoc.LoadXml(row["Xml"].ToString());
                    rootNode = xmlDoc.DocumentElement;

                    // A relative name matches only direct children of the payload root, whatever
                    // that root element is called.
                    nodeHostName = rootNode.SelectSingleNode("HostName");
                    scheduleXmlNode = rootNode.SelectSingleNode("ScheduleXml");
                    if (scheduleXmlNode != null)
                    {
                        // InnerText returns the unescaped nested document written by
                        // GetScheduleXml, which is then parsed on its own.
                        string scheduleXml = scheduleXmlNode.InnerText;
                        XmlDocument xmlDocNode = new XmlDocument();
                        xmlDocNode.XmlResolver = null;
                        xmlDocNode.LoadXml(scheduleXml);
                        XmlNode nodeType = xmlDocNode.SelectSingleNode("/ScheduleSVService/Type");
                        // A schedule without Type leaves strSchedule empty; a missing day or time
                        // just becomes an empty string.
                        if (nodeType != null)
                        {
                            strType = nodeType.InnerText;
                            strStartTime = row["StartTime"].ToString();
                            strScheduleDay = string.Empty;
                            strScheduleTime = string.Empty;
                            XmlNode nodeScheduleDay = xmlDocNode.SelectSingleNode("/ScheduleSVService/ScheduleDay");
                            if (nodeScheduleDay != null)
                            {
                                strScheduleDay = nodeScheduleDay.InnerText;
                            }
                            XmlNode nodeScheduleTime = xmlDocNode.SelectSingleNode("/ScheduleSVService/ScheduleTime");
                            if (nodeScheduleTime != null)
                            {
                                strScheduleTime = nodeScheduleTime.InnerText;
                            }
                            strSchedule = GetScheduleOfJob(strStartTime, strType, strScheduleDay, strScheduleTime);
                        }

                    }
                    // Rows without a ScheduleXml or Type get an empty Schedule; HostName stays
                    // DBNull when the payload has none.
                    row["Schedule"] = strSchedule;
                    if (nodeHostName != null)
                    {
                        row["HostName"] = nodeHostName.InnerText;
                    }

                    // ToString of DBNull is empty, so both null and empty processing dates get the
                    // placeholder text.
                    if (string.IsNullOrEmpty(row["ProcessingDate"].ToString()))
                    {
                        row["ProcessingDate"] = "Never executed.";
                    }
                }
                // Xml is removed only after every row has been read, because the loop needs it.
                dtResult.Columns.Remove("Xml");
            }
            catch (Exception exGetJobs)
            {
                logger.Error("Exception thrown: {0}", exGetJobs.ToString());
                throw new Exception("Error occured while retrieving the scheduled jobs." + exGetJobs.Message);
            }

            trace_logger.Exiting();
            return dtResult;
        }

        /// <summary>
        /// Turns a stored schedule into display text. Type "now" gives "At " plus the start time.
        /// Otherwise, day 100 gives "Last day of every month", any other non-empty day gets an
        /// English ordinal suffix, and a non-empty time is appended after " at ". A non-numeric day
        /// makes Convert.ToInt32 throw.
        /// </summary>
        public string GetScheduleOfJob(string pstrStartTime, string pstrScheduleType, string pstrScheduleDay, string pstrScheduleTime)
        {
            trace_logger.Entering();
            string strScheduleOfJobs = string.Empty;

            //Creating string for schedule times 
            if (pstrScheduleType == "now")
            {
                strScheduleOfJobs = "At " + pstrStartTime;
            }
            else
            {
                if (pstrScheduleDay == "100")
                {
                    strScheduleOfJobs = "Last day of every month";
                }
                else if (!string.IsNullOrEmpty(pstrScheduleDay))
                {
                    int iDay = Convert.ToInt32(pstrScheduleDay);
                    string strPostfix = string.Empty;
                    // The suffix follows the last digit: 1 gives st, 2 gives nd, 3 gives rd and
                    // the rest give th, so 22 leaves 2 and becomes "22nd".
                    int iPostFix = iDay % 10;
                    switch (iPostFix)
                    {
                        case 1:
                            strPostfix = "st";
                            break;
                        case 2:
                            strPostfix = "nd";
                            break;
                        case 3:
                            strPostfix = "rd";
                            break;
                        default:
                            strPostfix = "th";
                            break;
                    }
                    // Eleven to thirteen take "th" despite their last digit: 12 first gets "nd"
                    // from the switch and is set to "12th" here.
                    if (iDay >= 11 && iDay <= 13)
                    {
                        strPostfix = "th";
                    }
                    // The original string is used rather than iDay, so a padded value such as "05"
                    // is shown as "05th".
                    strScheduleOfJobs = pstrScheduleDay + strPostfix + " day of every month";
                }
                // When the day is empty but the time is not, the result is just " at " followed by
                // the time.
                if (!string.IsNullOrEmpty(pstrScheduleTime))
                {
                    strScheduleOfJobs = strScheduleOfJobs + " at " + pstrScheduleTime;
                }
            }

            trace_logger.Exiting();
            return strScheduleOfJobs;
        }

        /// <summary>
        /// Converts job types between stored names and display names. With blnIsFromDatabase set, a
        /// stored name such as "PurgeProcessData" becomes "Purge Process Data"; otherwise the
        /// display name is mapped back. Matching is exact and case-sensitive.
        /// </summary>
        public string GetScheduleJobType(string pstrJobType, bool blnIsFromDatabase)
        {
            string strScheduleType = string.Empty;

            if (blnIsFromDatabase)
            {
                switch (pstrJobType)
                {
                    case "PurgeBackgroundJobs":
                        strScheduleType = "Purge Background Jobs";
                        break;
                    case "PurgeProcessData":
                        strScheduleType = "Purge Process Data";
                        break;
                    case "MarkInactiveProcesses":
                        strScheduleType = "Mark Inactive Processes";
                        break;
                    case "ArchiveObsoleteSolution":
                        strScheduleType = "Archive Obsolete Workflow Solution";
                        break;
                }
            }
            else
            {
                switch (pstrJobType)
                {
                    case "Purge Background Jobs":
                        strScheduleType = "PurgeBackgroundJobs";
                        break;
                    case "Purge Process Data":
                        strScheduleType = "PurgeProcessData";
                        break;
                    case "Mark Inactive Processes":
                        strScheduleType = "MarkInactiveProcesses";
                        break;
                    case "Archive Obsolete Workflow Solution":
                        strScheduleType = "ArchiveObsoleteSolution";
                        break;
                }
            }

            // An unknown display name becomes "All", while an unknown stored name stays an empty
            // string.
            if (!blnIsFromDatabase && string.IsNullOrEmpty(strScheduleType))
            {
                strScheduleType = "All";
            }
            return strScheduleType;
        }

        /// <summary>
        /// Looks up job history for the web application of hostName, filtered by jobType and
        /// resultType and sorted as requested. Errors are logged and rethrown with the original
        /// message appended.
        /// </summary>
        public DataTable RetreiveScheduledJobsHistory(string hostName, string jobType, string resultType, string sortKey, string sortOrder)
        {
            trace_logger.Entering();
            DataTable dtResult = null;

            try
            {
                string strWebAppId = SVCoreUtility.GetWebAppGuidFromUrl(hostName);
                WFServerConfiguration configuration = new WFServerConfiguration(strWebAppId);
                dtResult = configuration.GetJobHistoryOnSearch(jobType, resultType, sortKey, sortOrder);
                logger.Info("Got the jobs history from database.");
            }
            catch (Exception exGetJobs)
            {
                logger.Error("Exception thrown: {0}", exGetJobs.ToString());
                throw new Exception("Error occured while retrieving the scheduled jobs history." + exGetJobs.Message);
            }

            trace_logger.Exiting();
            return dtResult;
        }

        /// <summary>
        /// Rewrites the stored start date and payload of job id; the int result comes straight from
        /// UpdateScheduledJob. The timestamp string is converted to a long first: non-numeric text
        /// throws FormatException, and null converts to 0.
        /// </summary>
        public int Update(long id, string hostName, DateTime startDate, string xml, string pstrTimeStamp)
        {
            trace_logger.Entering();
            int result = 0;
            IGlobalConfiguration m_oConfiguration = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(SharePointClient.GetWebApplication(hostName).Id.ToString());
            string strWebAppId = SVCoreUtility.GetWebAppGuidFromUrl(hostName);

            WFServerConfiguration configuration = new WFServerConfiguration(strWebAppId);
            result = configuration.UpdateScheduledJob(id, 1, startDate, xml, Convert.ToInt64(pstrTimeStamp));

            trace_logger.Exiting();
            return result;
        }

        /// <summary>
        /// Passes a cutoff six months before now to ClearJobhistory for the web application of
        /// hostName, and returns its result. For example, run in the ninth month, the cutoff falls
        /// in the third month of the same year.
        /// </summary>
        public int DeleteJobHistory(string hostName)
        {
            trace_logger.Entering();
            int result = 0;

            try
            {
                string strWebAppId = SVCoreUtility.GetWebAppGuidFromUrl(hostName);
                WFServerConfiguration configuration = new WFServerConfiguration(strWebAppId);
                DateTime onDate = DateTime.Now.AddMonths(-6);
                result = configuration.ClearJobhistory(onDate);
                logger.Info("Got the jobs history from database.");
            }
            catch (Exception exGetJobs)
            {
                logger.Error("Exception thrown: {0}", exGetJobs.ToString());
                throw new Exception("Error occured while clearing the scheduled jobs history." + exGetJobs.Message);
            }

            trace_logger.Exiting();
            return result;
        }

        /// <summary>
        /// Cancels job id in two steps. First it marks the service entry complete with a summary
        /// naming the current Windows user. Then it writes a "Cancelled" history row with the same
        /// summary and the web application's GUID. The steps use separate stores, so a failure in
        /// the second leaves the first in place. Any exception from either step is logged and
        /// rethrown as one Exception.
        /// </summary>
        public void CancelScheduledJob(string hostName, long id, string jobType)
        {
            trace_logger.Entering();
            try
            {
                // GetCurrent returns the identity the thread runs under: the impersonated user
                // when impersonation is on, otherwise the process account.
                string strUserName = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
                logger.Info("User Name: {0}", strUserName);

                string strHistorySummary = "This job was cancelled by user: " + strUserName;
                IGlobalConfiguration m_oConfiguration = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(SharePointClient.GetWebApplication(hostName).Id.ToString());
                //Creating context
                using (SVServiceContext m_Service = SVService.GetContext(m_oConfiguration))
                {
                    //success status
                    SVService.Update(m_Service, id, SVService.STATUS_COMPLETE, strHistorySummary, DateTime.Now);
                    logger.Info("Updated the SVService status to complete.");
                }

                string strWebAppId = SVCoreUtility.GetWebAppGuidFromUrl(hostName);
                WFServerConfiguration configuration = new WFServerConfiguration(strWebAppId);
                // new Guid throws FormatException if strWebAppId is not in GUID form.
                configuration.InsertSchedulerHistory(jobType, DateTime.Now, DateTime.Now, "Cancelled", strHistorySummary, new Guid(strWebAppId), id);
                logger.Info("Cancellation summary successfully inserted for job type: {0}.", jobType);
            }
            catch (Exception exCancel)
            {
                logger.Error("Exception thrown: {0}", exCancel.ToString());
                throw new Exception("Error occured while cancelling the scheduled job." + exCancel.Message);
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Renames columns as listed in replaceColumns, serializes the table with the ToCSV
        /// extension limited to includeColumnsOnly, and returns UTF-8 bytes. The renaming changes
        /// the caller's DataTable in place.
        /// </summary>
        public byte[] ToCSV(DataTable dtDataTable, string[] includeColumnsOnly, Hashtable replaceColumns)
        {
            logger.Info("About to replace column names.");
            for (int index = 0; index < dtDataTable.Columns.Count; index++)
            {
                logger.Info("Verify if column name should be replaced.");
                // Hashtable returns null for a missing key, so columns without a mapping keep
                // their names.
                if (replaceColumns[dtDataTable.Columns[index].ColumnName] != null)
                {
                    dtDataTable.Columns[index].ColumnName = replaceColumns[dtDataTable.Columns[index].ColumnName].ToString();
                }
            }
            string strResult = dtDataTable.ToCSV(includeColumnsOnly);
            // Replace works on the whole CSV text, so "EndDate" is rewritten wherever it occurs,
            // in headers and cell values alike.
            strResult = strResult.Replace("EndDate", "Date Run");
            logger.Info("About to convert and return.");
            // GetBytes does not add a byte-order mark.
            return System.Text.Encoding.UTF8.GetBytes(strResult);
        }
        #endregion
    }
}

/*
 * Base class for the scheduled service executors. It holds the settings that name the site, list,
 * item and process a job targets, plus helpers those executors call around their work.
 * GetScheduleTime parses ScheduleXml and, through GetNextScheduleTime, yields the next run time
 * that an executor turns into its return value. InsertSchedulerJobSummary then writes that return
 * value to the scheduler history of the web application found from HostName. CompleteAssignment
 * and GetAssignment drive one workflow assignment to completion, and DeleteWorkflows removes the
 * workflow rows for a reference ID inside the caller's transaction.
 */
#region " Using Directives "

using System;
using System.Collections.Generic;
using System.Reflection;
using System.Diagnostics;

using ZenteVex.SVCore;
using ZenteVex.WorkFlow;

using System.Collections;
using System.Xml.Serialization;
using System.IO;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using System.Xml;

using RaltaFen.DataAccessLayer;

using System.Data.SqlClient;

#endregion

namespace ZenteVex.Service
{
    // A note.
    //  If you add a member that needs to be serialized here, make sure to also doc.
    //  the member.

    // For thread safety, each executor must copy the members that are essential to its
    //  processing.

    public class ExecutorCommon
    {

        protected string m_sListName;
        protected string m_sArguments;
        /// <summary>
        /// Host and relative URL are joined with no separator to address the site in
        /// CompleteAssignment, so any slash between them must come from one of the two values.
        /// HostName alone resolves the web application in InsertSchedulerJobSummary.
        /// </summary>
        protected string m_sHostName;
        /// <summary>
        /// Must hold GUID text when CompleteAssignment runs, because it is passed to new Guid,
        /// which throws on any other text.
        /// </summary>
        protected string m_sListId;
        protected string m_sWebId;
        protected string m_sRelativeUrl;
        protected string appWebUrl;
        protected string appName;
        /// <summary>
        /// Parsed by GetScheduleTime; null or empty means the job is not rescheduled.
        /// </summary>
        protected string scheduleXml;
        protected int m_intItemId;
        protected int m_iTag;
        protected long m_iProcessId;
        protected long m_iAssignmentId;

        /// <summary>
        /// Feeds GetDescription; null string members print as empty.
        /// </summary>
        public override string ToString()
        {
            return "ProcessId: " + ProcessId +
                   ", HostName: " + HostName +
                   ", RelativeUrl: " + RelativeUrl +
                   ", ListName: " + ListName +
                   ", ListId: " + ListId +
                   ", ItemId: " + ItemId +
                   ", AssignmentId: " + AssignmentId +
                   ", Tag: " + Tag;
        }

        public string HostName
        {
            get { return m_sHostName; }
            set { m_sHostName = value; }
        }

        public string ListId
        {
            get { return m_sListId; }
            set { m_sListId = value; }
        }

        public string WebId
        {
            get { return m_sWebId; }
            set { m_sWebId = value; }
        }

        public string ListName
        {
            get { return m_sListName; }
            set { m_sListName = value; }
        }

        public int ItemId
        {
            get { return m_intItemId; }
            set { m_intItemId = value; }
        }

        public string Arguments
        {
            get { return m_sArguments; }
            set { m_sArguments = value; }
        }

        public string RelativeUrl
        {
            get { return m_sRelativeUrl; }
            set { m_sRelativeUrl = value; }
        }

        public long ProcessId
        {
            get { return m_iProcessId; }
            set { m_iProcessId = value; }
        }

        public long AssignmentId
        {
            get { return m_iAssignmentId; }
            set { m_iAssignmentId = value; }
        }

        public int Tag
        {
            get { return m_iTag; }
            set { m_iTag = value; }
        }

        public string ScheduleXml
        {
            get { return scheduleXml; }
            set { scheduleXml = value; }
        }

        protected void CompleteAssignment(WFContext theContext, long theProcessId, int theTag)
        {
            CompleteAssignment(theContext, theProcessId, theTag, "");
        }

        /// <summary>
        /// When no assignment of the process has the given tag, the call does nothing. Otherwise it
        /// loads the assignment's process and attaches the license hook, a variables implementation
        /// bound to this site, web and list, a disposition implementation, the default context
        /// implementations and an XmlSource. Only then does it complete the assignment with the
        /// supplied note.
        /// </summary>
        protected void CompleteAssignment(WFContext theContext, long theProcessId, int theTag, string theNote)
        {

            // The same SVDateTime, built from the site URL, is passed to both the assignment query
            // and the process fetch.
            SVDateTime svDT = new SVDateTime(m_sHostName + m_sRelativeUrl);

            WFAssignment objAssignment = GetAssignment(theContext, theProcessId, theTag, svDT);

            if (objAssignment != null)
            {
                using (SiteWebPair pairSiteWeb = SVCoreUtility.GetSiteWebPair(m_sHostName + m_sRelativeUrl))
                {

                    SPSite oSite = pairSiteWeb.Site;
                    SPWeb oWeb = pairSiteWeb.Web;

                    WFProcess objProcess = WFProcess.fetch(theContext, objAssignment.getProcessId(), svDT);

                    logger.Info("About to set the license hook.");
                    ILicenseHook objLicenceHook = (ILicenseHook)ZenteVex.Core.InstanceFactory.GetInstance().GetClassInstance(typeof(ILicenseHook));
                    objProcess.setLicenseHook(objLicenceHook);
                    logger.Info("Set the license hook.");

                    logger.Info("About to set the variables implementation.");
                    ZenteVex.SharePoint.Impl.VariablesSPImpl varsImpl = new ZenteVex.SharePoint.Impl.VariablesSPImpl(oSite.ID, oWeb.ID, new Guid(ListId), theContext);
                    objProcess.setVariableImpl(varsImpl);
                    logger.Info("Set the variables implementation.");

                    logger.Info("About to set the disposition impl.");
                    objProcess.setDispositionInterface(new ZenteVex.SharePoint.Impl.DispositionSPImpl(2));
                    logger.Info("Set the disposition impl.");

                    // Add the default context implementations for remaining items.
                    ZenteVex.SharePoint.Impl.SVUtility.AddDefaultContextImplementations(theContext);

                    // We need to have an XmlSource so the data fields of Routes in
                    //  the completion action will be evaluated.
                    theContext.setXmlSource(new ZenteVex.SharePoint.Impl.XmlSourceProcessImpl(objProcess.getId(), objProcess));

                    objProcess.CompleteAssignment(theContext, 0, objAssignment.getId(), true, theNote, "");
                }
            }
        }

        /// <summary>
        /// Returns the first assignment of the process whose internal tag equals theTag. It returns
        /// null when the query gives none or no tag matches, and with duplicate tags the earliest
        /// in query order wins.
        /// </summary>
        protected WFAssignment GetAssignment(WFContext theContext, long theProcessId, int theTag, SVDateTime svDT) {

            WFAssignment objFoundAssigment = null;

            object[] allAssignments = WFAssignment.QueryByProcessId(theContext, theProcessId, true, svDT);

            foreach (WFAssignment aAssignment in allAssignments)
            {
                if (aAssignment.getInternalTag() == theTag)
                {
                    objFoundAssigment = aAssignment;
                    break;
                }
            }

            return objFoundAssigment;
        }

        /// <summary>
        /// Fields are addressed by Title on both items, so a value is copied only when the source
        /// list has a field with the same display name. theDestinationListItem must not be null,
        /// because the null checks below guard only the debug output.
        /// </summary>
        protected void SynchronizeFields(SPListItem theSourceListItem, SPListItem theDestinationListItem)
        {

            trace_logger.Entering();

            if (logger.IsDebugEnabled)
            {
                if (theSourceListItem != null)
                {
                    logger.Debug("Source List: {0}", new object[] { theSourceListItem.ParentList.Title });
                }

                if (theDestinationListItem != null)
                {
                    logger.Debug("Destination List: {0}", new object[] { theDestinationListItem.ParentList.Title });
                }
            }

            foreach (SPField aField in (SPBaseCollection)theDestinationListItem.ParentList.Fields)
            {
                // We only synchronize fields we've defined on our own.
                if (aField.FromBaseType == false && aField.Hidden == false && aField.ReadOnlyField == false)
                {

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("The column '{0}' is a candidate for copy.", new object[] { aField.Title });
                    }

                    try
                    {
                        int itemId = theDestinationListItem.ID;

                        logger.Info("About to copy the column value.");

                        // Each field is saved with its own Update. The item is then reloaded by
                        // ID, so the next field is written on a fresh copy instead of the object
                        // just updated.
                        theDestinationListItem[aField.Title] = theSourceListItem[aField.Title];
                        theDestinationListItem.Update();

                        logger.Info("Copied the column value.");

                        theDestinationListItem = theDestinationListItem.ParentList.GetItemById(itemId);
                    }
                    catch (Exception exColCopy)
                    {
                        logger.Warn("There was a problem copying the field (continuing): {0}", new object[] { exColCopy.ToString() });
                        // Any exception on one field is logged and that field is skipped. The item
                        // is reloaded so the next field starts from the stored state.
                        theDestinationListItem = theDestinationListItem.ParentList.GetItemById(theDestinationListItem.ID);
                    }
                }
            }

            trace_logger.Exiting();
        }

        /// <summary>
        /// Registers only the prefixed declarations on the document element so XPath queries can
        /// use those prefixes; for example, xmlns:my="urn:x" registers the prefix my. A plain
        /// default xmlns attribute and declarations on child elements are not registered.
        /// </summary>
        protected XmlNamespaceManager LoadXmlNamespace(XmlDocument xmlDoc)
        {
            trace_logger.Entering();

            XmlNamespaceManager xmlnsManager = new XmlNamespaceManager(xmlDoc.NameTable);

            foreach (XmlAttribute aAttribute in xmlDoc.DocumentElement.Attributes)
            {
                if (aAttribute.Name.IndexOf("xmlns:") == 0)
                {
                    // 6 is the length of "xmlns:", so the rest of the attribute name is the
                    // prefix.
                    String prefix = aAttribute.Name.Substring(6);

                    xmlnsManager.AddNamespace(prefix, aAttribute.Value);
                }
            }

            trace_logger.Exiting();

            return xmlnsManager;
        }

        /// <summary>
        /// Builds a log banner such as "****  ZenteVex.Service.PurgeProcessDataExecutor: ENTERING:
        /// ProcessId: 0, ...".
        /// </summary>
        public string GetDescription(bool start)
        {
            // Closing the StringWriter does not discard its text; ToString still returns
            // everything written.
            StringWriter sw = new StringWriter();

            sw.Write("****  ");
            sw.Write(GetType().FullName);
            sw.Write(": ");

            if (start)
            {
                sw.Write("ENTERING: ");
            }
            else
            {
                sw.Write("EXITING: ");
            }

            sw.Write(this.ToString());

            sw.Close();

            return sw.ToString();
        }

        /// <summary>
        /// Determines the time to reschedule the job.
        /// </summary>
        /// <returns>The time to reschedule the service.</returns>
        protected DateTime? GetScheduleTime()
        {
            trace_logger.Entering();

            // There are three outcomes. Null comes back when ScheduleXml is empty, has no Type
            // node, or has a Type other than schedule (compared in lower case). DateTime.MinValue
            // comes back when the type is schedule but the day is missing, not positive or not
            // handled by GetNextScheduleTime, or the time is missing or empty. Otherwise the next
            // run time comes back. Malformed XML or a non-numeric day throws to the calling
            // Execute.
            DateTime? objRescheduleDateTime = null;

            #region " Get Schedule Info "

            logger.Info("Schedule xml: {0}", new object[] { scheduleXml });

            if (String.IsNullOrEmpty(scheduleXml))
            {
                return objRescheduleDateTime;
            }

            Int32 intScheduleDay = 0;
            String strScheduleTime = String.Empty;

            XmlDocument xmlConfig = new XmlDocument();
            xmlConfig.LoadXml(scheduleXml);

            XmlNode ndScheduleTypeNode = xmlConfig.SelectSingleNode("ScheduleSVService/Type");
            
            if (ndScheduleTypeNode != null)
            {
                String strScheduleType = ndScheduleTypeNode.InnerText.ToLower();
                logger.Info("Schedule Type: {0}", new object[] { strScheduleType });
                if (strScheduleType == "schedule")
                {
                    // Set as soon as the type is schedule, so an incomplete schedule yields
                    // MinValue rather than null.
                    objRescheduleDateTime = new DateTime?(DateTime.MinValue);
                    XmlNode ndScheduleDayNode = xmlConfig.SelectSingleNode("ScheduleSVService/ScheduleDay");
                    
                    if (ndScheduleDayNode != null)
                    {
                        // Convert.ToInt16 throws on non-numeric text or on values outside the
                        // Int16 range.
                        intScheduleDay = Convert.ToInt16(ndScheduleDayNode.InnerText);
                        logger.Info("Schedule Day: {0}", new object[] { intScheduleDay });
                    }

                    XmlNode ndScheduleTimeNode = xmlConfig.SelectSingleNode("ScheduleSVService/ScheduleTime");
                    
                    if (ndScheduleTimeNode != null)
                    {
                        strScheduleTime = ndScheduleTimeNode.InnerText;
                        logger.Info("ScheduleTime: {0}", new object[] { strScheduleTime });
                    }

                    if (intScheduleDay <= 0 || String.IsNullOrEmpty(strScheduleTime))
                    {
                        objRescheduleDateTime = new DateTime?(DateTime.MinValue);
                    }
                    else
                    {
                        objRescheduleDateTime = new DateTime?(GetNextScheduleTime(intScheduleDay, strScheduleTime));
                    }
                }
            }
            else
            {
                logger.Info("Schedule Type node not found in the xml.");
            }
            
            #endregion

            trace_logger.Exiting();

            return objRescheduleDateTime;
        }

        /// <summary>
        /// Gets the schedule time for next running.
        /// </summary>
        /// <param name="pintScheduleDay">Day on which job has to schedule.</param>
        /// <param name="pstrScheduleTime">Time on which job has to schedule.</param>
        /// <returns>Next month date for schdeling the job.</returns>
        protected DateTime GetNextScheduleTime(Int32 pintScheduleDay, string pstrScheduleTime)
        {
            trace_logger.Entering();

            // The year and month come from now plus one month, so the next run never falls in the
            // current month. A day from 1 to 31 that the month lacks moves the month forward until
            // it fits; for example, in January with day 30, February is too short, so the result
            // is March 30 at the parsed time. Day 100 gives the last day of next month, and any
            // other day leaves DateTime.MinValue.
            DateTime objCreatedTime = DateTime.Now;
            DateTime objRescheduleDateTime = DateTime.MinValue;

            logger.Info("Schedule Day: {0}", new object[] { pintScheduleDay });
            logger.Info("Schedule Time: {0}", new object[] { pstrScheduleTime });

            // DateTime.Parse reads the time text with the current culture and throws on text it
            // cannot parse; only hour and minute are kept, and seconds are zero.
            Int32 intHour = DateTime.Parse(pstrScheduleTime).Hour;
            logger.Info("Hour: {0}", new object[] { intHour });
            
            Int32 intMinutes = DateTime.Parse(pstrScheduleTime).Minute;
            logger.Info("Minutes: {0}", new object[] { intMinutes });
            
            Int32 intYear = objCreatedTime.AddMonths(1).Year;
            logger.Info("Year: {0}", new object[] { intYear });
            
            Int32 intMonth = objCreatedTime.AddMonths(1).Month;
            logger.Info("Month: {0}", new object[] { intMonth });

            Int32 intDayOfMonth = 0;
            if (pintScheduleDay <= 31)
            {
                //validating the day of the month
                while (intDayOfMonth == 0)
                {
                    if (pintScheduleDay <= DateTime.DaysInMonth(intYear, intMonth))
                    {
                        intDayOfMonth = pintScheduleDay;
                    }
                    else
                    {
                        intMonth = intMonth + 1;
                    }
                }
                //next schedule date will occur after 1 month from creation of config entry in database.
                objRescheduleDateTime = new DateTime(intYear, intMonth, intDayOfMonth, intHour, intMinutes, 0);
            }
            else if (pintScheduleDay == 100) //For last day of the month
            {
                intDayOfMonth = DateTime.DaysInMonth(intYear, intMonth);
                objRescheduleDateTime = new DateTime(intYear, intMonth, intDayOfMonth, intHour, intMinutes, 0);
            }

            logger.Info("SVService reschedule date: {0}", new object[] { objRescheduleDateTime });

            trace_logger.Exiting();

            return objRescheduleDateTime;
        }

        /// <summary>
        /// Inserts the job summary into the scheduler history.
        /// </summary>
        protected int InsertSchedulerJobSummary(ServiceExecutorReturn pobjServiceExecutorReturn)
        {
            trace_logger.Entering();

            // Stays -1 only until the insert returns; on failure the method throws instead of
            // returning it.
            int intSVSchdulerJobSummaryID = -1;
            // Only an Error return is recorded as Failure; OK and Reschedule are both recorded as
            // Success.
            string strCompletionStatus = (pobjServiceExecutorReturn.Type == ServiceExecutorReturnResult.Error) ? "Failure" : "Success";

            if (logger.IsInfoEnabled)
            {
                logger.Info("Job Type: {0}", new object[] { pobjServiceExecutorReturn.JobType });
                logger.Info("Job Start Date: {0}", new object[] { pobjServiceExecutorReturn.JobStartDate });
                logger.Info("Job Completion Date: {0}", new object[] { pobjServiceExecutorReturn.JobCompletionDate });
                logger.Info("Job Result: {0}", new object[] { strCompletionStatus });
                logger.Info("Job Summary: {0}", new object[] { pobjServiceExecutorReturn.JobSummary });
                logger.Info("Service ID: {0}", new object[] { pobjServiceExecutorReturn.ServiceID });
            }

            try
            {
                // The history row is keyed to the web application found from HostName, so HostName
                // must be set before this runs.
                Guid spWebAppGuid = SVCoreUtility.GetWebAppByUrl(m_sHostName).Id;

                //Removing new line characters from summary
                string strComment = (pobjServiceExecutorReturn.JobSummary).Replace(System.Environment.NewLine, String.Empty);

                WFServerConfiguration objServerConfiguration = new WFServerConfiguration(spWebAppGuid.ToString());
                intSVSchdulerJobSummaryID = objServerConfiguration.InsertSchedulerHistory(pobjServiceExecutorReturn.JobType,
                    pobjServiceExecutorReturn.JobStartDate, pobjServiceExecutorReturn.JobCompletionDate, strCompletionStatus, strComment, spWebAppGuid, pobjServiceExecutorReturn.ServiceID);

                logger.Info("Summary successfully inserted for web app: {0}", new object[] { m_sHostName });
            }
            catch (Exception ex)
            {
                logger.Error("Exception occurred: {0}", new object[] { ex.Message });
                // Rethrown as a new Exception that carries only the original message text. The
                // calling Execute therefore ends with this exception after its email step has
                // already run.
                throw new Exception("Exception occured while inserting job summary" + ex.Message);
            }

            trace_logger.Exiting();

            return intSVSchdulerJobSummaryID;
        }

        /// <summary>
        /// Uses the connection and transaction of theContext and neither commits nor rolls back. It
        /// first collects the matching WFProcess IDs, then deletes the rows keyed by reference ID,
        /// then the rows keyed by those process IDs. Any failure is logged and rethrown.
        /// </summary>
        protected void DeleteWorkflows(WFContext theContext, string theReferenceId, string theReferenceId2)
        {

            trace_logger.Entering();

            ArrayList allProcessIds = new ArrayList();

            string sql = "select ID from WFProcess where ReferenceId = @ReferenceId";

            // With a second reference ID, the process lookup matches both IDs; a null or empty
            // second ID matches on the first alone.
            if (theReferenceId2 != null && theReferenceId2.Length > 0)
            {
                sql = sql + " and ReferenceId2 = @ReferenceId2";
            }

            SqlDataReader rdr = null;

            try
            {

                SqlCommand cmd = new SqlCommand(sql, theContext.getConn());
                cmd.Transaction = theContext.getTransaction();
                // A null first reference ID is queried as an empty string.
                cmd.Parameters.AddWithValue("@ReferenceId", theReferenceId ?? String.Empty);

                if (theReferenceId2 != null && theReferenceId2.Length > 0)
                {
                    // This parameter stays on the shared command for every later statement, but
                    // only the process lookup and the ItemData delete refer to it.
                    cmd.Parameters.AddWithValue("@ReferenceId2", theReferenceId2);
                }

                rdr = cmd.ExecuteReader();

                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {

                        int colNumber = rdr.GetOrdinal("ID");
                        Int64 iId = rdr.GetInt64(colNumber);

                        allProcessIds.Add(iId);
                    }
                }

                // The command cannot run another statement while its reader is open. Setting the
                // reader to null keeps the finally block from closing it a second time.
                rdr.Close();
                rdr = null;

                // SVAssignment, SVEvent and the non-ItemData SVItemProperty rows are matched on
                // the first reference ID alone, even when a second one is given.
                sql = "delete from SVAssignment where ReferenceId = @ReferenceId";
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();

                sql = "delete from SVEvent where ReferenceId = @ReferenceId";
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();

                sql = "delete from SVItemProperty where ReferenceId = @ReferenceId and Type != 'ItemData'";
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();

                // ItemData properties are further limited to rows whose V column equals the second
                // reference ID, when one is given.
                sql = "delete from SVItemProperty where ReferenceId = @ReferenceId and Type = 'ItemData'";

                if (theReferenceId2 != null && theReferenceId2.Length > 0)
                {
                    sql = sql + " and V = @ReferenceId2";
                }
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();

                if (allProcessIds.Count > 0)
                {

                    // Builds an SQL IN list from the collected 64-bit IDs; for example, IDs 5 and
                    // 9 give "(5,9)". bFirst turns true after the first ID, so every later ID is
                    // preceded by a comma. The block is skipped when no processes matched.
                    StringWriter allIdsSw = new StringWriter();

                    allIdsSw.Write("(");

                    bool bFirst = false;

                    foreach (Int64 anId in allProcessIds)
                    {
                        if (bFirst)
                        {
                            allIdsSw.Write(",");
                        }

                        bFirst = true;

                        allIdsSw.Write(anId);
                    }

                    allIdsSw.Write(")");

                    allIdsSw.Close();

                    String allIds = allIdsSw.ToString();

                    // Rows that refer to the processes are removed from WFAssignment, from
                    // WFPerformer (by ProcId and by OriginalProcId) and from WFAttribute, before
                    // the WFProcess rows themselves.
                    sql = "delete from WFAssignment where ProcessId in " + allIds;
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();

                    sql = "delete from WFPerformer where ProcId in " + allIds;
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();

                    sql = "delete from WFPerformer where OriginalProcId in " + allIds;
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();

                    sql = "delete from WFAttribute where ProcId in " + allIds;
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();

                    sql = "delete from WFProcess where Id in " + allIds;
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();
                }

            }
            catch (Exception ex)
            {
                logger.Error("Exception Occurred: {0}", new object[] { ex.Message });

                throw ex;
            }
            finally
            {
                if (rdr != null)
                {
                    rdr.Close();
                }
            }

            trace_logger.Exiting();
        }

        /// <summary>
        /// These static loggers belong to this class, so messages from the shared helpers are
        /// logged under ExecutorCommon's name even when a derived executor calls them.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
    }
}

/*
 * Checks workflow state around the inherited send. The assignment named by AssignmentId is
 * fetched; only an Active or Pending one leads to loading its process and definition, opening the
 * definition's site and web, calling the base send, setting the notified flag for Type and storing
 * the assignment. After a successful send with Type 4, the result becomes a time to run again if
 * the activity definition gives an overdue reminder frequency. Any path that sends nothing returns
 * OK, and exceptions become an error result.
 */
using System;
using System.Threading;
using System.Reflection;
using Microsoft.SharePoint;
using ZenteVex.SVCore;
using ZenteVex.Core;
using ZenteVex.WorkFlow;
using ZenteVex.SharePoint.Impl;

namespace ZenteVex.Service
{
    /// <summary>
    /// Sends the base e-mail only while the assignment still exists and is Active or Pending, then
    /// records which notice went out.
    /// </summary>
    public class SendEmailIfActiveAssignmentExecutorSharePointImpl : SendEmailExecutorSharePointImpl
    {
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        public SendEmailIfActiveAssignmentExecutorSharePointImpl()
            : base()
        {

        }

        /// <summary>
        /// Zero or a negative value skips all work and yields OK.
        /// </summary>
        private long assignmentId;
        private int type;

        public int Type
        {
            get { return type; }
            set { type = value; }
        }

        public long AssignmentId
        {
            get { return assignmentId; }
            set { assignmentId = value; }
        }

        public override ServiceExecutorReturn Execute(ServiceExecutorConfig theConfig)
        {
            ServiceExecutorReturn theReturn = null;

            try
            {
                if (assignmentId > 0)
                {
                    using (ContextWrapper theContextWrapper = SVUtility.GetContextWrapper(theConfig.ConfigurationContext))
                    {
                        WFContext context = theContextWrapper.GetContext();

                        // A missing assignment, or one in any other state, sends nothing and falls
                        // through to OK.
                        WFAssignment assignment = WFAssignment.fetch(context, assignmentId, theConfig.ConfigurationContext.svDT);

                        if (assignment != null)
                        {
                            // If assignment is active or pending
                            if (assignment.getStatus() == WFAssignmentState.Active || assignment.getStatus() == WFAssignmentState.Pending)
                            {
                                WFProcess process = WFProcess.fetch(context, assignment.getProcessId(), theConfig.ConfigurationContext.svDT);

                                WFProcessDef processDef = WFProcessDef.fetch(context, process.getDefinitionId(), theConfig.ConfigurationContext.svDT);

                                // The definition holds the site ID in getContext2 and the web ID
                                // in getContext.
                                using (SiteWebPair theSiteWebPair = SVCoreUtility.GetSiteWebPair(new Guid(processDef.getContext2()), new Guid(processDef.getContext())))
                                {
                                    Microsoft.SharePoint.SPSite theSite = theSiteWebPair.Site;
                                    Microsoft.SharePoint.SPWeb theWeb = theSiteWebPair.Web;

                                    SPListItem theItem = ZenteVex.SharePoint.Impl.SVUtility.GetListItem(process.getReferenceId(), theWeb);

                                    // The base class sends through the LocalUrl web, not the pair
                                    // opened here, and its result is kept whether OK or an error.
                                    theReturn = base.Execute(theConfig);

                                    // The flag is set and stored after the send whatever result it
                                    // gave. Type values other than Reminder and PastDue set no
                                    // flag, but the assignment is still stored.
                                    switch (type)
                                    {
                                        case (int)WFEventType.Reminder: // reminder
                                            assignment.setReminderNotified(true);
                                            break;

                                        case (int)WFEventType.PastDue: // overdue
                                            assignment.setLateNotified(true);
                                            break;
                                    }

                                    assignment.store(context);
                                    
                                    //Add for overdue email repeat
                                    if (theReturn != null && theReturn.Type == ServiceExecutorReturnResult.OK && type == 4)
                                    {
                                        WFActivityDef activitydef = ZenteVex.SharePoint.Impl.SVUtility.GetActivityDef(context, assignment.getId(), theConfig.ConfigurationContext.svDT);

                                        if (activitydef.getOverdueReminderFrequency() > 0)
                                        {
                                            // The frequency is in hours, so a value of 24 asks for
                                            // the next run 24 hours from now, in local time.
                                            DateTime dt = DateTime.Now.AddHours(activitydef.getOverdueReminderFrequency());
                                            theReturn = new ServiceExecutorReturn(dt);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Still null when any check above failed, so the job reports OK.
                if (theReturn == null)
                {
                    theReturn = new ServiceExecutorReturn(ServiceExecutorReturnResult.OK);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());

                theReturn = new ServiceExecutorReturn(ex);
            }

            return theReturn;
        }
    }
}

/*
 * Moves the due date of a workflow assignment, a workflow process, or both, and can then complete
 * the triggering assignment. Execute reads either an absolute date or a time span from the string
 * properties. It then opens a context from the configuration, finds the assignment on ProcessId
 * whose internal tag equals Tag, and takes site, web and list GUIDs from that assignment's process
 * definition and reference id. A second context opened on those GUIDs is used to fetch and store
 * TargetAssignmentId and TargetProcessId and, when the tagged activity is not plug-in synchronous,
 * to complete the found assignment. Exceptions do not propagate; they come back as an error
 * ServiceExecutorReturn.
 */
using System;
using System.ServiceModel;
using System.Xml.Serialization;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;

namespace ZenteVex.Service
{
    /// <summary>
    /// The caller sets the public properties before calling Execute; HostName, RelativeUrl,
    /// AssignmentId and Tag are inherited members, not declared here.
    /// </summary>
    public class AdjustDueDateExecutor : ExecutorCommon, IServiceExecutor
    {
        /// <summary>
        /// Loggers are named after this type: a plain one, plus ones prefixed with Trace. and
        /// Timer.; trace_logger brackets Execute with Entering and Exiting.
        /// </summary>
        private static SVLogger logger =
            SVLogManager.GetLogger
                (System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger =
            SVLogManager.GetLogger
                ("Trace." +
                 System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger =
            SVLogManager.GetLogger
                ("Timer." +
                 System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

        private string hostName;
        private string relativeUrl;
        private string listId;
        private string date;
        private string timespan;
        private long processId;
        private long targetProcessId;
        private long targetAssignmentId;
        private int tag;

        public long ProcessId
        {
            get { return this.processId; }
            set { this.processId = value; }
        }

        /// <summary>
        /// Absolute new due date; when it is non-empty it takes precedence and TimeSpanString is
        /// not parsed at all.
        /// </summary>
        public string DateString
        {
            get { return this.date; }
            set { this.date = value; }
        }

        /// <summary>
        /// Relative shift read only when DateString is null or empty; only its whole hours reach
        /// the business-day calculation.
        /// </summary>
        public string TimeSpanString
        {
            get { return this.timespan; }
            set { this.timespan = value; }
        }

        /// <summary>
        /// Process whose own due date is changed; 0 skips this step.
        /// </summary>
        public long TargetProcessId
        {
            get { return this.targetProcessId; }
            set { this.targetProcessId = value; }
        }

        /// <summary>
        /// Assignment whose due date is changed; 0 skips this step. Both target ids can be set, and
        /// then both are moved in one run.
        /// </summary>
        public long TargetAssignmentId
        {
            get { return this.targetAssignmentId; }
            set { this.targetAssignmentId = value; }
        }

        public override string ToString()
        {
            return base.ToString() + ", Date String: " + this.DateString +
                   ", Time Span String: "
                   + this.TimeSpanString + ", Process Id: " + this.ProcessId +
                   ", Assignment Id: " +
                   this.AssignmentId;
        }

        public ServiceExecutorReturn Execute
            (ServiceExecutorConfig theConfig)
        {
            AdjustDueDateExecutor.trace_logger.Entering();

            ServiceExecutorReturn retVal = null;
            ContextWrapper contextWrapper = null;
            // Site, web and list stay Guid.Empty unless a tagged assignment is found;
            // initializeSVContext records whether one was.
            Guid site = Guid.Empty;
            Guid web = Guid.Empty;
            Guid list = Guid.Empty;
            long assignmentId = 0;
            bool initializeSVContext = false;

            try
            {
                if (AdjustDueDateExecutor.logger.IsDebugEnabled ==
                    true)
                {
                    AdjustDueDateExecutor.logger.Debug
                        ("Host Name: {0}", this.HostName);
                    AdjustDueDateExecutor.logger.Debug
                        ("Relative Url: {0}", this.RelativeUrl);
                    AdjustDueDateExecutor.logger.Debug
                        ("Date: {0}", this.DateString);
                    AdjustDueDateExecutor.logger.Debug
                        ("Time Span: {0}", this.TimeSpanString);
                    AdjustDueDateExecutor.logger.Debug
                        ("Process ID: {0}", this.ProcessId);
                    AdjustDueDateExecutor.logger.Debug
                        ("Assignment Id ID: {0}", this.AssignmentId);
                }

                // MinValue marks a value that was not given. When DateString is set, span keeps
                // MinValue, so both targets later take the absolute-date branch. When neither
                // string is set, both stay MinValue and the targets are given DateTime.MinValue as
                // their due date.
                DateTime date = DateTime.MinValue;
                TimeSpan span = TimeSpan.MinValue;

                if (this.DateString != null &&
                    this.DateString.Length > 0)
                {
                    // DateTime.Parse uses the current culture and throws FormatException on bad
                    // text, which the outer catch turns into an error return; the parsed value is
                    // then converted to UTC.
                    date = DateTime.Parse(this.DateString);
                    date = date.ToUniversalTime();
                }
                else if (this.TimeSpanString != null &&
                         this.TimeSpanString.Length > 0)
                {
                    // For example "1.12:00:00" parses to 36 total hours, while "00:30:00" gives
                    // 0.5 hours, which the int cast further down truncates to 0.
                    span = TimeSpan.Parse(this.TimeSpanString);
                }

                // This first context comes from the configuration and only serves to find the
                // tagged assignment and read its GUIDs. The using block disposes it before the
                // variable is reused for the GUID-based context.
                using (contextWrapper =
                    SVUtility.GetContextWrapper
                        (theConfig.ConfigurationContext))
                {
                    WFContext context = contextWrapper.GetContext();
                    // The loop stops at the first assignment whose internal tag matches, and any
                    // later matches are ignored. If none match, no GUIDs are set and the else
                    // branch returns OK with a warning.
                    object[] assignments =
                        WFAssignment.QueryByProcessId
                            (context, this.ProcessId, true,
                                theConfig.ConfigurationContext.svDT);

                    foreach (WFAssignment assignment in assignments)
                    {
                        if (assignment.getInternalTag() == this.Tag)
                        {
                            assignmentId = assignment.getId();
                            WFProcess process = WFProcess.fetch
                                (context, assignment.getProcessId(),
                                    theConfig.ConfigurationContext.svDT);
                            ReferenceId refId = new
                                ReferenceId(process.getReferenceId());
                            WFProcessDef processDef =
                                WFProcessDef.fetch
                                    (context,
                                        process.getDefinitionId(),
                                        theConfig.ConfigurationContext.svDT);
                            // getContext2 supplies the site GUID and getContext the web GUID, the
                            // same order used for targetSiteContext below; new Guid throws if
                            // either string is not a valid GUID.
                            site = new Guid(processDef.getContext2());
                            web = new Guid(processDef.getContext());
                            // Unlike site and web, the list GUID comes from the process's
                            // reference id rather than from its definition.
                            list = new Guid(refId.GetListGuid());
                            initializeSVContext = true;
                            break;
                        }
                    }
                }

                if (initializeSVContext == true)
                {
                    // All target fetches, stores and the completion below run through this
                    // context, opened on the site, web and list just found.
                    using (contextWrapper =
                        SVUtility.GetContextWrapper(site, web, list))
                    {
                        AdjustDueDateExecutor.logger.Info
                            ("BRANCH: GUIDs were found.");
                        WFContext context = contextWrapper.GetContext();
                        WFProcess targetProcess = null;

                        if (this.TargetAssignmentId != 0)
                        {
                            // When fetch returns null for this id, the assignment step is skipped
                            // without an error.
                            WFAssignment targetAssignment = WFAssignment.fetch
                                (context,
                                    Convert.ToInt64
                                        (this.TargetAssignmentId),
                                    theConfig.ConfigurationContext.svDT);

                            if (targetAssignment != null)
                            {
                                if (span != TimeSpan.MinValue)
                                {
                                    targetProcess = WFProcess.fetch
                                        (context,
                                            targetAssignment.getProcessId(),
                                            theConfig.ConfigurationContext
                                                .svDT);
                                    // The business-day calculation gets a configuration context
                                    // built from the target process's own definition, and that can
                                    // name a different site and web than the GUIDs this context
                                    // was opened with.
                                    SVConfigurationContext targetSiteContext =
                                        new
                                            SVConfigurationContext
                                            (new
                                                Guid(targetProcess.getDefinition
                                                    ().
                                                    getContext2()),
                                                new
                                                    Guid(targetProcess.getDefinition
                                                        ().
                                                        getContext()));
                                    // The shift counts from the target's current due date; for
                                    // example a span of 2.00:00:00 passes 48 as the count
                                    // argument.
                                    targetAssignment.setDueDate
                                        (WFDateTime.addBusinessDays
                                            (targetAssignment.getDueDate(),
                                                (int) span.TotalHours,
                                                targetSiteContext));
                                }
                                else
                                {
                                    targetAssignment.setDueDate(date);
                                }

                                targetAssignment.store(context);
                                retVal = new
                                    ServiceExecutorReturn
                                    (ServiceExecutorReturnResult.OK);
                            }
                        }

                        // This step does not depend on the assignment step. targetProcess is
                        // fetched again by this id, replacing any process fetched for the target
                        // assignment.
                        if (this.TargetProcessId != 0)
                        {
                            targetProcess = WFProcess.fetch
                                (context,
                                    Convert.ToInt64(this.TargetProcessId),
                                    theConfig.ConfigurationContext.svDT);

                            if (targetProcess != null)
                            {
                                if (span != TimeSpan.MinValue)
                                {
                                    SVConfigurationContext targetSiteContext =
                                        new
                                            SVConfigurationContext
                                            (new
                                                Guid(targetProcess.getDefinition
                                                    ().
                                                    getContext2()),
                                                new
                                                    Guid(targetProcess.getDefinition
                                                        ().
                                                        getContext()));

                                    targetProcess.setDueDate
                                        (WFDateTime.addBusinessDays
                                            (targetProcess.getDueDate(),
                                                (int) span.TotalHours,
                                                targetSiteContext));
                                }
                                else
                                {
                                    targetProcess.setDueDate(date);
                                }

                                targetProcess.store(context);
                            }
                        }

                        // assignmentId is non-zero here whenever the GUIDs were found. The
                        // activity definition is looked up on the process named by ProcessId by
                        // the same Tag.
                        if (assignmentId != 0)
                        {
                            WFProcess schedulingProcess = WFProcess.fetch
                                (context, this.ProcessId,
                                    theConfig.ConfigurationContext.svDT);
                            WFActivityDef activityDef =
                                schedulingProcess.getDefinition().getActivityDef
                                    (this.Tag);

                            // Only activities that are not plug-in synchronous are completed here;
                            // for the others the due dates still change but the assignment is left
                            // open.
                            if (activityDef != null &&
                                !activityDef.getPlugInSync())
                            {
                                // Host and server-relative URL are set on the context before
                                // CompleteAssignment. That call is given 0, the found assignment
                                // id, true and two empty strings.
                                context.setHost(this.HostName);
                                context.setServerRelativeUrl
                                    (this.RelativeUrl);
                                schedulingProcess.CompleteAssignment
                                    (context, 0, assignmentId, true, "", "");
                            }
                        }

                        // OK is returned even when neither target id was set or a target fetch
                        // returned null.
                        retVal = new
                            ServiceExecutorReturn
                            (ServiceExecutorReturnResult.OK);
                    }
                }
                else
                {
                    // A missing tagged assignment does not count as a failure: nothing is changed
                    // and OK is returned.
                    AdjustDueDateExecutor.logger.Warn
                        ("BRANCH: GUIDs could not be found.");
                    retVal = new
                        ServiceExecutorReturn
                        (ServiceExecutorReturnResult.OK);
                }
            }
            catch (Exception e)
            {
                // Any exception is logged and returned as an error result, whether it comes from
                // parsing, a bad GUID, or a step after a target was already stored.
                AdjustDueDateExecutor.logger.Error(e.ToString());
                retVal = new ServiceExecutorReturn(e);
            }

            AdjustDueDateExecutor.trace_logger.Exiting();
            return retVal;
        }
    }
}

/*
 * Publishes a workflow design. It reads the design XML from a memory stream, builds a WFProcessDef
 * with its participants, attributes, notification texts, activities, managed attributes and
 * transitions, and stores the result through the workflow context. loadFromDesignXML keeps the
 * decoded XML text as the definition's design, then walks the same bytes with a forward-only
 * XmlTextReader. It switches on each element name and attaches every new object to the process
 * created by the latest Process element. Activity and ManagedAttribute elements share state
 * through the last activity built, and day-based durations are converted to hours as they are
 * read. Storing happens inside one database transaction that is committed only when parsing, the
 * Released status check and storeAll all succeed; failures inside it are rolled back and rethrown
 * wrapped.
 */
using System;
using System.Xml;
using System.Data;
using System.Data.SqlClient;
using System.Collections;
using ZenteVex.SVCore;
using System.Text;
using System.IO;
using System.Reflection;

namespace ZenteVex.WorkFlow
{
    /// <summary>
    /// Holds only static loggers and one static publishing method; instances carry no state.
    /// </summary>
    public class WFXML
    {
        // Logging
        static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// Trace logger, named by prefixing "Trace." to the declaring type's full name so it can be
        /// configured apart from the main logger; loadFromDesignXML brackets its work with Entering
        /// and Exiting on it.
        /// </summary>
        static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// Timer logger, named the same way with a "Timer." prefix.
        /// </summary>
        static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Empty constructor; nothing in this class needs an instance.
        /// </summary>
        public WFXML()
        {
        }

        #region publishing
        /// <summary>
        /// Builds a process definition from design XML, stores it and returns it. The stream is
        /// used twice: its byte copy gives the stored design text, and the reader parses it from
        /// position zero. relativeURL becomes the context path and svDT is passed to the
        /// WFProcessDef constructor. The definition is returned only when the commit succeeds. Any
        /// exception during parsing or storing rolls back the transaction. It is then thrown again
        /// as an Exception whose message starts with "Definition Publication aborted - ", with the
        /// original as its inner exception.
        /// </summary>
        public static WFProcessDef loadFromDesignXML(WFContext wfContext, MemoryStream stream, ArrayList objList, String relativeURL, String theWorkflowGraphicPackage, SVDateTime svDT)
        {
            // Paired with Exiting just before the return; an exception leaves the method without
            // the Exiting call.
            trace_logger.Entering();
            UTF8Encoding utf = null;

            utf = new UTF8Encoding();
            // ToArray copies the whole buffer regardless of the current Position, so the text is
            // taken from the first byte.
            byte[] xmlDoc = stream.ToArray();
            long size = xmlDoc.LongLength;
            // Decodes everything after the first two bytes as UTF-8. A stream shorter than two
            // bytes gives a negative count, and GetString throws here, before the try block, so no
            // connection is opened and nothing is rolled back.
            String design = utf.GetString(xmlDoc, 2, (int)(size - 2));
            // Drops leading characters up to the first '<' so the stored design text starts at
            // markup; if the text has no '<' at all, the result is an empty string.
            while (design.Length > 0 && design[0] != '<')
            {
                design = design.Substring(1);
            }
            // Rewinds so the reader starts at the first byte, because XmlTextReader reads from the
            // stream's current position.
            stream.Position = 0;

            XmlTextReader xmlReader = new XmlTextReader(stream);
            // With no resolver, external DTDs or entities referenced by the document are not
            // fetched.
            xmlReader.XmlResolver = null;

            // The process being built; the elements that attach to it expect a Process element to
            // have come earlier in the document.
            WFProcessDef proDefTemp = null;
            WFActivityDef actDef = null;
            WFTransDef transDef = null;
            WFPerformerDef perfDef = null;
            // Set to the UTC time at which the Process element is read and used as the creation
            // date.
            DateTime key = DateTime.MinValue;
            // Process-level duration unit that activities without their own DurationUnit inherit.
            // It starts as Day, so an Activity read before any Process element would also treat
            // its values as days.
            WFDurationType globalDurationType = WFDurationType.Day;
            // Per-activity duration unit, chosen again for every Activity element.
            WFDurationType tempDurationType = WFDurationType.Day;
            try
            {
                IGlobalConfiguration globalConfig;
                // The configuration resolved from the context is used only to obtain the database
                // impersonator.
                globalConfig = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(wfContext.GetConfigurationContext());
                // The connection is opened while the impersonation scope is active. The scope is
                // disposed before the transaction begins, so all later work uses the connection
                // that is already open.
                using (SVCoreUtility.GetDatabaseImpersonator(globalConfig))
                {
                    wfContext.openConnection();
                }
                // Every write made by storeAll belongs to this transaction, so nothing is visible
                // until the commit.
                wfContext.beginTransaction();
                // ReadElementString leaves the reader on the node after the element's end tag.
                // This flag tells the loop that the reader is already positioned there and Read()
                // must be skipped. Without it, that following node, often the next sibling
                // element, would be lost.
                bool readerAdvanced = false;
                while (readerAdvanced || xmlReader.Read())
                {
                    // Cleared on each pass so that only the case that just called
                    // ReadElementString can skip the next Read.
                    readerAdvanced = false;
                    // all nodes processed "in-stage"
                    if (xmlReader.NodeType == XmlNodeType.Element)
                    {
                        // Element names are matched case-sensitively; unknown names, text nodes
                        // and end tags fall through and are ignored. GetAttribute reads from the
                        // current start tag only.
                        switch (xmlReader.Name)
                        {
                            // A later Process element replaces the definition being built; nothing
                            // attached to the earlier one is carried over.
                            case "Process":
                                proDefTemp = new WFProcessDef(svDT);
                                proDefTemp.setName(xmlReader.GetAttribute("Name"));
                                if (theWorkflowGraphicPackage != null)
                                {
                                    proDefTemp.setWorkflowGraphicPackage(theWorkflowGraphicPackage);
                                }
                                // Duration, Status, LastCount, AssignmentStyle and Version are
                                // read without null checks, so a missing one throws and aborts the
                                // publish. Enum.Parse is called case-sensitively, so the value
                                // must match a member name exactly.
                                proDefTemp.setDuration(System.Xml.XmlConvert.ToInt32(xmlReader.GetAttribute("Duration")));
                                proDefTemp.setStatus((WFDefinitionState)Enum.Parse(typeof(WFDefinitionState), xmlReader.GetAttribute("Status"), false));
                                proDefTemp.setDesc(xmlReader.GetAttribute("Description"));
                                proDefTemp.setAuthor(xmlReader.GetAttribute("Author"));
                                proDefTemp.setActDefCount(System.Xml.XmlConvert.ToInt32(xmlReader.GetAttribute("LastCount")));
                                proDefTemp.setContext(xmlReader.GetAttribute("SPSiteGUID"));
                                proDefTemp.setContext2(xmlReader.GetAttribute("SPSiteCollectionGUID"));
                                proDefTemp.setDocTitle(xmlReader.GetAttribute("SPDoc"));
                                // SPListType is optional; an empty value leaves the list type
                                // unset instead of failing integer conversion.
                                if (xmlReader.GetAttribute("SPListType") != null && xmlReader.GetAttribute("SPListType").Length > 0)
                                {
                                    proDefTemp.setListType(System.Xml.XmlConvert.ToInt32(xmlReader.GetAttribute("SPListType")));
                                }
                                proDefTemp.setGroupName(xmlReader.GetAttribute("GroupName"));
                                if (xmlReader.GetAttribute("SharePointTaskList") != null)
                                {
                                    String sharePointTaskList = xmlReader.GetAttribute("SharePointTaskList");
                                    // The literal "<None>" means no list was chosen and is stored
                                    // as an empty string. The two status list attributes below get
                                    // the same mapping; the site attributes do not.
                                    if (sharePointTaskList == "<None>")
                                    {
                                        sharePointTaskList = "";
                                    }
                                    proDefTemp.SetSharePointTaskList(sharePointTaskList);
                                }
                                if (xmlReader.GetAttribute("SharePointTaskListSite") != null)
                                {
                                    String sharePointTaskListSite = xmlReader.GetAttribute("SharePointTaskListSite");
                                    proDefTemp.SetSharePointTaskListSite(sharePointTaskListSite);
                                }
                                if (xmlReader.GetAttribute("AutoAttachedDocumentSite") != null)
                                {
                                    String autoAttachedDocumentSite = xmlReader.GetAttribute("AutoAttachedDocumentSite");
                                    proDefTemp.SetAutoAttachedDocumentSite(autoAttachedDocumentSite);
                                }
                                if (xmlReader.GetAttribute("AutoAttachedDocumentList") != null)
                                {
                                    String autoAttachedDocumentList = xmlReader.GetAttribute("AutoAttachedDocumentList");
                                    proDefTemp.SetAutoAttachedDocumentList(autoAttachedDocumentList);
                                }

                                if (xmlReader.GetAttribute("ZenteVexProcessStatusList") != null)
                                {
                                    String zenteVexProcessStatusList = xmlReader.GetAttribute("ZenteVexProcessStatusList");
                                    if (zenteVexProcessStatusList == "<None>")
                                    {
                                        zenteVexProcessStatusList = "";
                                    }
                                    proDefTemp.SetZenteVexProcessStatusList(zenteVexProcessStatusList);
                                }
                                if (xmlReader.GetAttribute("ZenteVexAssignmentStatusList") != null)
                                {
                                    String zenteVexAssignmentStatusList = xmlReader.GetAttribute("ZenteVexAssignmentStatusList");
                                    if (zenteVexAssignmentStatusList == "<None>")
                                    {
                                        zenteVexAssignmentStatusList = "";
                                    }
                                    proDefTemp.SetZenteVexAssignmentStatusList(zenteVexAssignmentStatusList);
                                }
                                if (xmlReader.GetAttribute("ZenteVexStatusListSite") != null)
                                {
                                    String zenteVexStatusListSite = xmlReader.GetAttribute("ZenteVexStatusListSite");
                                    proDefTemp.SetZenteVexStatusListSite(zenteVexStatusListSite);
                                }
                                if (xmlReader.GetAttribute("DurationUnit") != null)
                                {
                                    // A DurationUnit that is not a WFDurationType member name
                                    // throws ArgumentException, which aborts the publish.
                                    globalDurationType = (WFDurationType)Enum.Parse(typeof(WFDurationType), xmlReader.GetAttribute("DurationUnit"), false);
                                }
                                else
                                {
                                    globalDurationType = WFDurationType.Day;
                                }
                                // Day durations are stored as hours; other units are kept as
                                // written. Example: Duration="3" with DurationUnit="Day" or with
                                // no DurationUnit stores 72, while any other unit stores 3.
                                switch (globalDurationType)
                                {
                                    case WFDurationType.Day:
                                        proDefTemp.setDuration(proDefTemp.getDuration() * 24);
                                        break;
                                    default:
                                        break;
                                }
                                // The optional attributes from here on are applied only when
                                // present; otherwise the definition keeps its own defaults.
                                // XmlConvert.ToBoolean accepts only "true", "false", "1" and "0",
                                // with surrounding whitespace allowed.
                                if (xmlReader.GetAttribute("OverrideDuration") != null)
                                {
                                    proDefTemp.setOverrideDuration(xmlReader.GetAttribute("OverrideDuration"));
                                }
                                if (xmlReader.GetAttribute("AssignmentByEmail") != null)
                                {
                                    proDefTemp.setAssignByEmail(System.Xml.XmlConvert.ToBoolean(xmlReader.GetAttribute("AssignmentByEmail")));
                                }
                                proDefTemp.setAssignmentStyle((WFAssignmentStyle)Enum.Parse(typeof(WFAssignmentStyle), xmlReader.GetAttribute("AssignmentStyle"), false));
                                key = new DateTime();
                                key = DateTime.UtcNow;
                                proDefTemp.setCreationDate(key);
                                // Version is required; the creation date set just above is the
                                // publish time, not a value from the XML.
                                proDefTemp.setVersion(System.Xml.XmlConvert.ToInt32(xmlReader.GetAttribute("Version")));
                                // Stores the whole decoded document, not just the Process element.
                                proDefTemp.setDesign(design);
                                if (xmlReader.GetAttribute("EMailApproval") != null)
                                {
                                    proDefTemp.setEMailApproval(System.Xml.XmlConvert.ToBoolean(xmlReader.GetAttribute("EMailApproval")));
                                }
                                // StrictEvaluation selects the engine version: true gives 3, false
                                // gives 2, and an absent attribute leaves it unchanged.
                                if (xmlReader.GetAttribute("StrictEvaluation") != null)
                                {
                                    bool tempBoolean = System.Xml.XmlConvert.ToBoolean(xmlReader.GetAttribute("StrictEvaluation"));
                                    if (tempBoolean == true)
                                    {
                                        proDefTemp.setEngineVerion(3);
                                    }
                                    else
                                    {
                                        proDefTemp.setEngineVerion(2);
                                    }
                                }
                                if (xmlReader.GetAttribute("Signature") != null)
                                {
                                    proDefTemp.setSignatureEnabled(System.Xml.XmlConvert.ToBoolean(xmlReader.GetAttribute("Signature")));
                                }
                                if (xmlReader.GetAttribute("ChallengeOnApproval") != null)
                                {
                                    proDefTemp.setChallengeOnApproval(System.Xml.XmlConvert.ToBoolean(xmlReader.GetAttribute("ChallengeOnApproval")));
                                }
                                if (xmlReader.GetAttribute("AutoLaunchOnCreate") != null)
                                {
                                    proDefTemp.setAutoLaunchOnCreate(System.Xml.XmlConvert.ToBoolean(xmlReader.GetAttribute("AutoLaunchOnCreate")));
                                }
                                if (xmlReader.GetAttribute("AutoLaunchOnEdit") != null)
                                {
                                    proDefTemp.setAutoLaunchOnEdit(System.Xml.XmlConvert.ToBoolean(xmlReader.GetAttribute("AutoLaunchOnEdit")));
                                }
                                if (xmlReader.GetAttribute("AutoLaunchOnEditColumns") != null)
                                {
                                    string autoLaunchOnEditColumns = xmlReader.GetAttribute("AutoLaunchOnEditColumns");
                                    proDefTemp.setAutoLaunchOnEditColumns(autoLaunchOnEditColumns);
                                }
                                if (xmlReader.GetAttribute("AutoLaunchOnCheckIn") != null)
                                {
                                    proDefTemp.setAutoLaunchOnCheckIn(System.Xml.XmlConvert.ToBoolean(xmlReader.GetAttribute("AutoLaunchOnCheckIn")));
                                }
                                break;
                            // Participants read before any Process element are dropped rather than
                            // failing. Attribute, text, Activity and Transition elements have no
                            // such check and throw in that case.
                            case "Participant":
                                perfDef = new WFPerformerDef();
                                perfDef.setName(xmlReader.GetAttribute("Name"));
                                // Type must name a WFPerformerType member; a missing Name, Role or
                                // User is stored as null.
                                perfDef.setType((WFPerformerType)Enum.Parse(typeof(WFPerformerType), xmlReader.GetAttribute("Type"), false));
                                perfDef.setRole(xmlReader.GetAttribute("Role"));
                                perfDef.setUser(xmlReader.GetAttribute("User"));
                                if (xmlReader.GetAttribute("IncludeSelf") != null)
                                {
                                    perfDef.setSelfIncluded(System.Xml.XmlConvert.ToBoolean(xmlReader.GetAttribute("IncludeSelf")));
                                }
                                if (xmlReader.GetAttribute("RoleResolution") != null)
                                {
                                    perfDef.setRoleResolution(xmlReader.GetAttribute("RoleResolution"));
                                }
                                if (xmlReader.GetAttribute("RoleResolutionArguments") != null)
                                {
                                    perfDef.setRoleResolutionArguments(xmlReader.GetAttribute("RoleResolutionArguments"));
                                }
                                if (xmlReader.GetAttribute("Description") != null)
                                {
                                    perfDef.setDescription(xmlReader.GetAttribute("Description"));
                                }
                                if (proDefTemp != null)
                                {
                                    perfDef.setProcessDef(proDefTemp);
                                    proDefTemp.addPerformerDef(perfDef);
                                }
                                break;
                            case "Attribute":
                                // The Value attribute becomes the default. A missing or unknown
                                // Type throws, and an Attribute element before Process throws a
                                // NullReferenceException; both abort the publish.
                                WFAttributeDef attDef = new WFAttributeDef();
                                attDef.setName(xmlReader.GetAttribute("Name"));
                                attDef.setType((WFAttributeType)Enum.Parse(typeof(WFAttributeType), xmlReader.GetAttribute("Type"), false));
                                attDef.setDefault(xmlReader.GetAttribute("Value"));
                                attDef.setProcessDef(proDefTemp);
                                proDefTemp.addAttributeDef(attDef);
                                break;
                            case "AssignText":
                                // Reads the element's text content and moves past its end tag,
                                // hence readerAdvanced. ReadElementString throws if the element
                                // contains child elements.
                                proDefTemp.setAssignText(xmlReader.ReadElementString());
                                readerAdvanced = true;
                                break;
                            case "ReminderText":
                                // Same read-and-advance pattern for the reminder text; the three
                                // cases below follow it too.
                                proDefTemp.setReminderText(xmlReader.ReadElementString());
                                readerAdvanced = true;
                                break;
                            case "PastDueText":
                                proDefTemp.setPastDueText(xmlReader.ReadElementString());
                                readerAdvanced = true;
                                break;
                            case "CancellationText":
                                proDefTemp.setCancellationText(xmlReader.ReadElementString());
                                readerAdvanced = true;
                                break;
                            case "ExceptionText":
                                proDefTemp.setExceptionText(xmlReader.ReadElementString());
                                readerAdvanced = true;
                                break;
                            case "Activity":
                                // Each Activity element starts a new activity that stays current
                                // until the next one, so the ManagedAttribute elements that follow
                                // attach to it.
                                actDef = new WFActivityDef();
                                actDef.setName(xmlReader.GetAttribute("Name"));
                                actDef.setHiddenFields(xmlReader.GetAttribute("HiddenFields"));
                                if (xmlReader.GetAttribute("HiddenFieldType") != null)
                                {
                                    actDef.setHiddenFieldType((WFHiddenFieldType)Enum.Parse(typeof(WFHiddenFieldType), xmlReader.GetAttribute("HiddenFieldType"), false));
                                }
                                actDef.setFormView(xmlReader.GetAttribute("FormView"));
                                actDef.setDesc(xmlReader.GetAttribute("Description"));
                                actDef.setPerformer(xmlReader.GetAttribute("Participant"));
                                // Tag, Duration, Owner, Reminder and VoteCount must parse as
                                // integers, and LoopType, ApprovalType, Type, Team,
                                // DispositionType and Sync must be present and valid; any failure
                                // aborts the publish.
                                actDef.setInternalTag(System.Xml.XmlConvert.ToInt32(xmlReader.GetAttribute("Tag")));
                                actDef.setDuration(System.Xml.XmlConvert.ToInt32(xmlReader.GetAttribute("Duration")));
                                actDef.setBlockID(System.Xml.XmlConvert.ToInt32(xmlReader.GetAttribute("Owner")));
                                actDef.setReminder(System.Xml.XmlConvert.ToInt32(xmlReader.GetAttribute("Reminder")));
                                actDef.setCondition(xmlReader.GetAttribute("Condition"));
                                actDef.setVoteCount(System.Xml.XmlConvert.ToInt32(xmlReader.GetAttribute("VoteCount")));
                                actDef.setLoopType((LoopType)Enum.Parse(typeof(LoopType), xmlReader.GetAttribute("LoopType"), false));
                                actDef.setApprovalType((ApprovalType)Enum.Parse(typeof(ApprovalType), xmlReader.GetAttribute("ApprovalType"), false));
                                actDef.setType((WFActivityType)Enum.Parse(typeof(WFActivityType), xmlReader.GetAttribute("Type"), false));
                                actDef.setTeamActivity(System.Xml.XmlConvert.ToBoolean(xmlReader.GetAttribute("Team")));
                                // Always set to false here, whatever the Type attribute holds.
                                actDef.setApprovalActivity(false);
                                actDef.setDisposition((DispositionType)Enum.Parse(typeof(DispositionType), xmlReader.GetAttribute("DispositionType"), false));
                                actDef.setNotification(xmlReader.GetAttribute("Message"));
                                actDef.setPlugInName(xmlReader.GetAttribute("PlugInName"));
                                actDef.setPlugInAssembly(xmlReader.GetAttribute("PlugInAssembly"));
                                actDef.setPlugInClass(xmlReader.GetAttribute("PlugInClass"));
                                // PlugInArgs is trimmed without a null check, so the attribute is
                                // required even for activities that use no plug-in.
                                actDef.setPlugInArgs(xmlReader.GetAttribute("PlugInArgs").Trim());
                                actDef.setPlugInSync(System.Xml.XmlConvert.ToBoolean(xmlReader.GetAttribute("Sync")));
                                // Disposition texts are set only for the Approval and Activity
                                // types, and a missing text becomes an empty string. For the
                                // Activity type, CompleteDisposition goes into the approve text.
                                if (actDef.getType() == WFActivityType.Approval)
                                {
                                    string approveDisposition = xmlReader.GetAttribute("ApproveDisposition");
                                    if (approveDisposition == null)
                                        approveDisposition = "";
                                    string rejectDisposition = xmlReader.GetAttribute("RejectDisposition");
                                    if (rejectDisposition == null)
                                        rejectDisposition = "";
                                    actDef.setApproveDispositionText(approveDisposition.Trim());
                                    actDef.setRejectDispositionText(rejectDisposition.Trim());
                                }
                                else if (actDef.getType() == WFActivityType.Activity)
                                {
                                    string completeDisposition = xmlReader.GetAttribute("CompleteDisposition");
                                    if (completeDisposition == null)
                                        completeDisposition = "";
                                    actDef.setApproveDispositionText(completeDisposition.Trim());
                                }
                                // Like the process-level options, each of these is set only when
                                // its attribute is present.
                                if (xmlReader.GetAttribute("LinkOption") != null)
                                {
                                    actDef.setLinkOption(System.Xml.XmlConvert.ToBoolean(xmlReader.GetAttribute("LinkOption")));
                                }
                                if (xmlReader.GetAttribute("MainPageLinkOption") != null)
                                {
                                    actDef.setMainPageLinkOption(System.Xml.XmlConvert.ToBoolean(xmlReader.GetAttribute("MainPageLinkOption")));
                                }
                                if (xmlReader.GetAttribute("AssignmentCompletionLinkOption") != null)
                                {
                                    actDef.setAssignmentCompletionLinkOption(System.Xml.XmlConvert.ToBoolean(xmlReader.GetAttribute("AssignmentCompletionLinkOption")));
                                }
                                if (xmlReader.GetAttribute("MainPageLinkText") != null)
                                {
                                    actDef.setMainPageLinkText(xmlReader.GetAttribute("MainPageLinkText"));
                                }
                                if (xmlReader.GetAttribute("ItemLinkText") != null)
                                {
                                    actDef.setItemLinkText(xmlReader.GetAttribute("ItemLinkText"));
                                }
                                if (xmlReader.GetAttribute("AssignmentCompletionLinkText") != null)
                                {
                                    actDef.setAssignmentCompletionLinkText(xmlReader.GetAttribute("AssignmentCompletionLinkText"));
                                }
                                if (xmlReader.GetAttribute("FormAttachmentFormat") != null)
                                {
                                    actDef.setFormAttachmentFormat(xmlReader.GetAttribute("FormAttachmentFormat"));
                                }
                                if (xmlReader.GetAttribute("HistoryOption") != null)
                                {
                                    actDef.setHistoryOption(System.Xml.XmlConvert.ToBoolean(xmlReader.GetAttribute("HistoryOption")));
                                }
                                if (xmlReader.GetAttribute("SetParms") != null)
                                {
                                    actDef.setSetParms(xmlReader.GetAttribute("SetParms"));
                                }
                                if (xmlReader.GetAttribute("AllowReassignment") != null)
                                {
                                    actDef.setAllowReassignment(System.Xml.XmlConvert.ToBoolean(xmlReader.GetAttribute("AllowReassignment")));
                                }
                                if (xmlReader.GetAttribute("AllowAddTeam") != null)
                                {
                                    actDef.setAllowTeamAddition(System.Xml.XmlConvert.ToBoolean(xmlReader.GetAttribute("AllowAddTeam")));
                                }
                                if (xmlReader.GetAttribute("AllowReplacement") != null)
                                {
                                    actDef.setAllowReplacement(System.Xml.XmlConvert.ToBoolean(xmlReader.GetAttribute("AllowReplacement")));
                                }
                                if (xmlReader.GetAttribute("AllowBulkApproval") != null)
                                {
                                    actDef.setAllowBulkApproval(System.Xml.XmlConvert.ToBoolean(xmlReader.GetAttribute("AllowBulkApproval")));
                                }
                                if (xmlReader.GetAttribute("DefaultPeriod") != null)
                                {
                                    actDef.setDefaultPeriod(System.Xml.XmlConvert.ToInt32(xmlReader.GetAttribute("DefaultPeriod")));
                                }
                                if (xmlReader.GetAttribute("SendDelay") != null)
                                {
                                    actDef.setSendDelay(System.Xml.XmlConvert.ToInt32(xmlReader.GetAttribute("SendDelay")));
                                }
                                if (xmlReader.GetAttribute("RequireReview") != null)
                                {
                                    actDef.setRequireReview(System.Xml.XmlConvert.ToBoolean(xmlReader.GetAttribute("RequireReview")));
                                }
                                if (xmlReader.GetAttribute("CommentRequirement") != null)
                                {
                                    actDef.setCommentRequirement((WFCommentType)Enum.Parse(typeof(WFCommentType), xmlReader.GetAttribute("CommentRequirement"), false));
                                }
                                if (xmlReader.GetAttribute("LinkOrder") != null)
                                {
                                    actDef.setLinkOrder((WFLinkOrder)Enum.Parse(typeof(WFLinkOrder), xmlReader.GetAttribute("LinkOrder"), false));
                                }
                                if (xmlReader.GetAttribute("ItemLevelPermissionsType") != null)
                                {
                                    actDef.setItemLevelPermissionsType((WFItemLevelPermissionsType)Enum.Parse(typeof(WFItemLevelPermissionsType), xmlReader.GetAttribute("ItemLevelPermissionsType"), false));
                                }
                                if (xmlReader.GetAttribute("EMailApproval") != null)
                                {
                                    actDef.setEMailApproval(System.Xml.XmlConvert.ToBoolean(xmlReader.GetAttribute("EMailApproval")));
                                }
                                if (xmlReader.GetAttribute("EmailFormattingType") != null)
                                {
                                    actDef.setEmailFormattingType((WFEmailFormattingType)Enum.Parse(typeof(WFEmailFormattingType), xmlReader.GetAttribute("EmailFormattingType"), false));
                                }
                                if (xmlReader.GetAttribute("OverdueReminderFrequency") != null)
                                {
                                    actDef.setOverdueReminderFrequency(System.Xml.XmlConvert.ToInt32(xmlReader.GetAttribute("OverdueReminderFrequency")));
                                }
                                if (xmlReader.GetAttribute("SendReminderEmail") != null)
                                {
                                    actDef.setSendReminderEmail(System.Xml.XmlConvert.ToBoolean(xmlReader.GetAttribute("SendReminderEmail")));
                                }
                                if (xmlReader.GetAttribute("SendDefaultApprovalEmail") != null)
                                {
                                    actDef.setSendDefaultApprovalEmail(System.Xml.XmlConvert.ToBoolean(xmlReader.GetAttribute("SendDefaultApprovalEmail")));
                                }
                                if (xmlReader.GetAttribute("SendPastDueEmail") != null)
                                {
                                    actDef.setSendPastDueEmail(System.Xml.XmlConvert.ToBoolean(xmlReader.GetAttribute("SendPastDueEmail")));
                                }
                                if (xmlReader.GetAttribute("PastDueEmailCC") != null)
                                {
                                    actDef.setPastDueEmailCC(xmlReader.GetAttribute("PastDueEmailCC"));
                                }
                                if (xmlReader.GetAttribute("SendCancellationEmail") != null)
                                {
                                    actDef.setSendCancellationEmail(System.Xml.XmlConvert.ToBoolean(xmlReader.GetAttribute("SendCancellationEmail")));
                                }
                                if (xmlReader.GetAttribute("SendAssignmentEmail") != null)
                                {
                                    actDef.setSendAssignmentEmail(System.Xml.XmlConvert.ToBoolean(xmlReader.GetAttribute("SendAssignmentEmail")));
                                }
                                if (xmlReader.GetAttribute("IncludeItem") != null)
                                {
                                    actDef.setIncludeItem(System.Xml.XmlConvert.ToBoolean(xmlReader.GetAttribute("IncludeItem")));
                                }
                                if (xmlReader.GetAttribute("ItemLevelPermissions") != null)
                                {
                                    actDef.setItemLevelPermissions(xmlReader.GetAttribute("ItemLevelPermissions"));
                                }
                                if (xmlReader.GetAttribute("AllowOverrideDuration") != null)
                                {
                                    actDef.setOverrideDuration(xmlReader.GetAttribute("AllowOverrideDuration"));
                                }
                                if (xmlReader.GetAttribute("OverrideSendDelay") != null)
                                {
                                    actDef.setOverrideSendDelay(xmlReader.GetAttribute("OverrideSendDelay"));
                                }
                                // The unit falls back to the process's DurationUnit when the
                                // activity has none.
                                if (xmlReader.GetAttribute("DurationUnit") != null)
                                {
                                    tempDurationType = (WFDurationType)Enum.Parse(typeof(WFDurationType), xmlReader.GetAttribute("DurationUnit"), false);
                                }
                                else
                                {
                                    tempDurationType = globalDurationType;
                                }
                                // Under Day, five values become hours. Example: Duration="2",
                                // Reminder="1", DefaultPeriod="5", SendDelay="0" and
                                // OverdueReminderFrequency="1" become 48, 24, 120, 0 and 24.
                                // Optional values not set from the XML are multiplied from
                                // whatever the activity definition already holds.
                                switch (tempDurationType)
                                {
                                    case WFDurationType.Day:
                                       actDef.setDuration(actDef.getDuration() * 24);
                                       actDef.setReminder(actDef.getReminder() * 24);
                                       actDef.setDefaultPeriod(actDef.getDefaultPeriod() * 24);
                                       actDef.setSendDelay(actDef.getSendDelay() * 24);
                                    actDef.setOverdueReminderFrequency(actDef.getOverdueReminderFrequency() * 24);
                                        break;
                                    default:
                                        break;
                                }
                                // Added after the conversion, so the stored activity already holds
                                // hour values.
                                proDefTemp.addActivityDef(actDef);
                                break;
                            case "ManagedAttribute":
                                // Attaches to the most recent Activity. ManagedAttribute elements
                                // before any Activity, or after an activity whose type is neither
                                // Approval nor Activity, are ignored.
                                if (actDef != null)
                                {
                                    // Only attach to Assignment / Approval types
                                    if (actDef.getType() == WFActivityType.Approval || actDef.getType() == WFActivityType.Activity)
                                    {
                                        actDef.addManagedAttribute(xmlReader.GetAttribute("Name"));
                                    }
                                }
                                break;
                            case "Transition":
                                // FromTag and ToTag must parse as integers; a missing Name or
                                // Condition is stored as null.
                                transDef = new WFTransDef();
                                transDef.setName(xmlReader.GetAttribute("Name"));
                                transDef.setCondition(xmlReader.GetAttribute("Condition"));
                                transDef.setFromAct(System.Xml.XmlConvert.ToInt32(xmlReader.GetAttribute("FromTag")));
                                transDef.setToAct(System.Xml.XmlConvert.ToInt32(xmlReader.GetAttribute("ToTag")));
                                proDefTemp.addTransitionDef(transDef);
                                break;
                            default:
                                break;
                        }
                    }
                }

                // Runs after the whole document is read. If no Process element appeared,
                // proDefTemp is null and this throws, which the catch turns into an aborted
                // publish.
                wfContext.setContainer(proDefTemp.getContext());
                // Only Released definitions are published. Any other status throws inside the try,
                // so the open transaction is rolled back.
                if (proDefTemp.getStatus() != WFDefinitionState.Released)
                {
                    Exception exc = new Exception("Definition Publication aborted - Released Status Expected");
                    throw exc;
                }
                proDefTemp.setContextPath(relativeURL);
                // Called once every activity and transition is attached and before storeAll, so
                // the stored definition includes its result.
                proDefTemp.fixUpElseCondition();
                // Writes the definition through the context's open connection and transaction;
                // nothing is committed until the next line.
                proDefTemp.storeAll(wfContext);
                // Reached only after the status check and storeAll have both succeeded.
                wfContext.commitTransaction();
                wfContext.closeConnection();
            }
            catch (Exception ex)
            {
                // Rolls back whatever storeAll wrote. Parse failures also land here, because
                // parsing runs after beginTransaction.
                wfContext.rollBackTransaction();
                wfContext.closeConnection();
                logger.Error("Exception thrown: {0}", ex.ToString());
                // Keeps the original exception as InnerException and appends its message to the
                // fixed prefix.
                Exception outException = new Exception("Definition Publication aborted - " + ex.Message, ex);
                throw outException;
            }
            finally
            {
                // Runs on both the committed path and the rolled-back path.
                wfContext.closeConnection();
            }
            trace_logger.Exiting();
            // Reached only after a successful commit; the returned object is the same definition
            // that was stored.
            return proDefTemp;
        }
        #endregion
    }
}

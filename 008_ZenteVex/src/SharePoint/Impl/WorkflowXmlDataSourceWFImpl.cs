/*
 * Builds XML descriptions of workflow processes and returns them as serialized strings, covering
 * each process's dates and status, its definition and swim lanes, its assignment history, and the
 * SharePoint users tied to it. The public methods choose processes by id, by reference id or by
 * status, then pass them to GetProcessListNode or GetProcessStateNode. Those call the per-process
 * builders, which in turn call the assignment, activity, swim-lane and user builders; each builder
 * creates its element in the caller's XmlDocument and returns it for the parent to append. The
 * SharePoint site and web are opened again for each lookup from the process definition's two
 * context GUIDs, and most lookup failures are logged so that the affected element is left out or
 * reduced rather than ending the call. The one piece of state kept between calls is the
 * performer-name-to-ordinal map, which only grows.
 */
namespace ZenteVex.SharePoint.Impl
{
    using System;
    using System.Collections;
    using System.Reflection;
    using System.Text;
    using System.Xml;
    using ZenteVex.Core;
    using ZenteVex.Model;
    using ZenteVex.SVCore;
    using ZenteVex.WorkFlow;
    using StructureMap;

    using Microsoft.SharePoint;

    /// <summary>
    /// StructureMap attribute whose first argument is the concrete key this implementation of
    /// IWorkflowXmlDataSource is registered under.
    /// </summary>
    [PluggableAttribute("ZenteVex.SharePoint.Impl.WorkflowXmlDataSourceWFImpl", "")]
	public class WorkflowXmlDataSourceWFImpl : IWorkflowXmlDataSource
	{
        /// <summary>
        /// Static loggers are named from the declaring type found by reflection. trace_logger, with
        /// the "Trace." prefix, receives the Entering/Exiting pair that brackets each method, and
        /// logger receives the warnings written when a SharePoint lookup fails and is skipped.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Maps a performer definition name to the integer written as the SwimLane "ordinal"
        /// attribute. Entries are only added, in GetActivityDefNode, so on a given instance the
        /// numbering carries over from one GetXml call to the next and a name keeps its number.
        /// </summary>
        private Hashtable performerDefToOrdinal = new Hashtable();
        /// <summary>
        /// Next ordinal to hand out; it is post-incremented, so the first performer name seen gets
        /// 0, the next new name 1, and so on.
        /// </summary>
        private int lastOrdinal = 0;

        public WorkflowXmlDataSourceWFImpl()
        {
        }

        /// <summary>
        /// Creates an element but does not attach it. A non-empty prefix gives a qualified element
        /// in theNamespaceUri; a null or empty prefix ignores theNamespaceUri and gives an element
        /// with no namespace. For example, prefix "wf" with "Name" gives wf:Name, while prefix ""
        /// gives plain Name. Every element in the output is made here, so this choice applies to
        /// the whole document.
        /// </summary>
        private XmlNode CreateNode(XmlDocument theXmlDocument, string thePrefix,
            string theLocalName, string theNamespaceUri)
        {
            trace_logger.Entering();

            XmlNode newNode = null;

            if (thePrefix != null && thePrefix.Length > 0)
            {
                newNode = theXmlDocument.CreateElement(thePrefix, theLocalName, theNamespaceUri);
            }
            else
            {
                newNode = theXmlDocument.CreateElement(theLocalName);
            }

            trace_logger.Exiting();
            return newNode;
        }

        /// <summary>
        /// Uses the same prefix rule for attributes, so with a prefix the id and ordinal attributes
        /// are namespace-qualified as well, not plain unprefixed attributes.
        /// </summary>
        private XmlAttribute CreateAttribute(XmlDocument theXmlDocument, string thePrefix,
            string theLocalName, string theNamespaceUri)
        {
            trace_logger.Entering();

            XmlAttribute newAttribute = null;

            if (thePrefix != null && thePrefix.Length > 0)
            {
                newAttribute = theXmlDocument.CreateAttribute(thePrefix, theLocalName, theNamespaceUri);
            }
            else
            {
                newAttribute = theXmlDocument.CreateAttribute(theLocalName);
            }

            trace_logger.Exiting();
            return newAttribute;
        }


        /// <summary>
        /// Fallback user element for when only a login name is known. FullName and LoginName both
        /// get the login name and Email is empty, which keeps the same three children in the same
        /// order as the SPUser overload, so every user element has the same shape.
        /// </summary>
        private XmlNode GetUserNode(string theLoginName, XmlDocument theXmlDocument, string thePrefix,
            string theLocalName, string theNamespaceUri)
        {
            trace_logger.Entering();

            XmlNode newNode = CreateNode(theXmlDocument, thePrefix, theLocalName, theNamespaceUri);

            XmlNode childNode = CreateNode(theXmlDocument, thePrefix, "FullName", theNamespaceUri);
            childNode.InnerText = theLoginName;
            newNode.AppendChild(childNode);

            childNode = CreateNode(theXmlDocument, thePrefix, "Email", theNamespaceUri);
            childNode.InnerText = "";
            newNode.AppendChild(childNode);

            childNode = CreateNode(theXmlDocument, thePrefix, "LoginName", theNamespaceUri);
            childNode.InnerText = theLoginName;
            newNode.AppendChild(childNode);

            trace_logger.Exiting();
            return newNode;
        }

        /// <summary>
        /// Copies the SharePoint user's Name, Email and LoginName into FullName, Email and
        /// LoginName children. The outer element name comes from the caller, which passes Assignee,
        /// CurrentUser, Originator or WorkflowParticipant.
        /// </summary>
        private XmlNode GetUserNode(SPUser theUser, XmlDocument theXmlDocument, string thePrefix,
            string theLocalName, string theNamespaceUri)
        {
            trace_logger.Entering();

            XmlNode newNode = CreateNode(theXmlDocument, thePrefix, theLocalName, theNamespaceUri);

            XmlNode childNode = CreateNode(theXmlDocument, thePrefix, "FullName", theNamespaceUri);
            childNode.InnerText = theUser.Name;
            newNode.AppendChild(childNode);

            childNode = CreateNode(theXmlDocument, thePrefix, "Email", theNamespaceUri);
            childNode.InnerText = theUser.Email;
            newNode.AppendChild(childNode);

            childNode = CreateNode(theXmlDocument, thePrefix, "LoginName", theNamespaceUri);
            childNode.InnerText = theUser.LoginName;
            newNode.AppendChild(childNode);

            trace_logger.Exiting();
            return newNode;
        }

        /// <summary>
        /// Wraps one "Assignment" element per list item in a container named by theLocalName. Items
        /// are appended in list order, so the XML follows whatever sort the caller applied. The
        /// foreach casts each item to WFAssignment, so any other item type throws
        /// InvalidCastException.
        /// </summary>
        private XmlNode GetAssignmentListNode(IList theAssignments,
            WFContext theContext, XmlDocument theXmlDocument, string thePrefix,
            string theLocalName, string theNamespaceUri)
        {
            trace_logger.Entering();

            XmlNode newNode = CreateNode(theXmlDocument, thePrefix, theLocalName, theNamespaceUri);
            foreach (WFAssignment wfAssignment in theAssignments)
            {
                XmlNode childNode = GetAssignmentNode(wfAssignment, theContext, theXmlDocument,
                    thePrefix, "Assignment", theNamespaceUri);
                newNode.AppendChild(childNode);
            }

            trace_logger.Exiting();
            return newNode;
        }

        /// <summary>
        /// Gives the note in line-by-line form as a Comment element with one Line child per text
        /// line. GetFullCommentNode keeps the same note as a single block.
        /// </summary>
        private XmlNode GetCommentNode(string theComment, XmlDocument theXmlDocument, string thePrefix,
            string theNamespaceUri)
        {
            trace_logger.Entering();

            // CRLF is turned into LF before splitting so that Windows line breaks do not leave a
            // trailing carriage return on each Line. For example, "Approved\r\nSee notes" gives
            // the Lines "Approved" and "See notes". A lone carriage return is not split.
            theComment = SVUtility.SafeToString(theComment).Replace("\r\n", "\n");

            // Split keeps empty pieces, so an empty note gives one empty Line and a note ending in
            // a newline gives a trailing empty Line.
            string[] splitComments = theComment.Split(new char[] {'\n'});

            XmlNode commentNode = CreateNode(theXmlDocument, thePrefix, "Comment", theNamespaceUri);

            for (int i = 0; i < splitComments.Length; i++)
            {
                XmlNode lineNode = CreateNode(theXmlDocument, thePrefix, "Line", theNamespaceUri);
                lineNode.InnerText = splitComments[i];
                
                commentNode.AppendChild(lineNode);
            }

            trace_logger.Exiting();
            return commentNode;
        }

        /// <summary>
        /// Puts the whole note into one element as a single text node with its newlines unchanged,
        /// next to the per-line Comment element.
        /// </summary>
        private XmlNode GetFullCommentNode(string theComment, XmlDocument theXmlDocument, string thePrefix,
            string theNamespaceUri)
        {
            trace_logger.Entering();

            XmlNode commentNode = CreateNode(theXmlDocument, thePrefix, "FullComment", theNamespaceUri);

            commentNode.InnerText = SVUtility.SafeToString(theComment);

            trace_logger.Exiting();
            return commentNode;
        }
        /// <summary>
        /// Produces a display string and a sortable tick count for a date. DateTime.MinValue stands
        /// for "no date" and yields "" and "0", so the paired elements are written even when there
        /// is no date.
        /// </summary>
        private void GetStringAndTicks(DateTime theDateTime, SVDateTime svDT, out String theDateString, out String theDateTicks)
        {
            theDateString = "";
            theDateTicks = "0";

            if (theDateTime != DateTime.MinValue)
            {
                // Both outputs come from the localized value. ToString uses the current culture's
                // format, while Ticks compares numerically; one day, for example, is 864000000000
                // ticks.
                DateTime localeDateTime = svDT.GetLocalizedTime(theDateTime);

                theDateString = localeDateTime.ToString();
                theDateTicks = localeDateTime.Ticks.ToString();
            }
        }

        /// <summary>
        /// Builds one Assignment element: id and ordinal attributes, the note in two forms, status,
        /// four date pairs, the activity Definition, and an Assignee when the assignment has an
        /// actor.
        /// </summary>
        private XmlNode GetAssignmentNode(WFAssignment theAssignment, WFContext theContext, XmlDocument theXmlDocument,
            string thePrefix, string theLocalName, string theNamespaceUri)
        {
            trace_logger.Entering();

            XmlNode newNode = CreateNode(theXmlDocument, thePrefix, theLocalName, theNamespaceUri);

            XmlAttribute attribute = CreateAttribute(theXmlDocument, thePrefix, "id", theNamespaceUri);
            attribute.Value = theAssignment.getId().ToString();
            newNode.Attributes.Append(attribute);

            attribute = CreateAttribute(theXmlDocument, thePrefix, "ordinal", theNamespaceUri);
            // The ordinal attribute is filled with the assignment id, the same value as the id
            // attribute.
            attribute.Value = theAssignment.getId().ToString();
            newNode.Attributes.Append(attribute);

            newNode.AppendChild(GetCommentNode(theAssignment.getNote(), theXmlDocument, thePrefix, theNamespaceUri));
            newNode.AppendChild(GetFullCommentNode(theAssignment.getNote(), theXmlDocument, thePrefix, theNamespaceUri));

            CreateAndAppendNode(theXmlDocument, thePrefix, "Status", theNamespaceUri, newNode, theAssignment.getStatusText());

            String theString = "";
            String theTicks = "";
            // Each date goes through GetStringAndTicks, which produces a string element and a
            // Ticks element. The two out variables are reused for all four dates.
            GetStringAndTicks(theAssignment.getAssignedDate(), theAssignment.svDT, out theString, out theTicks);
            CreateAndAppendNode(theXmlDocument, thePrefix, "CreatedDate", theNamespaceUri, newNode, theString);
            CreateAndAppendNode(theXmlDocument, thePrefix, "CreatedDateTicks", theNamespaceUri, newNode, theTicks);

            GetStringAndTicks(theAssignment.getReviewDate(), theAssignment.svDT, out theString, out theTicks);
            CreateAndAppendNode(theXmlDocument, thePrefix, "ReviewDate", theNamespaceUri, newNode, theString);
            CreateAndAppendNode(theXmlDocument, thePrefix, "ReviewDateTicks", theNamespaceUri, newNode, theTicks);

            GetStringAndTicks(theAssignment.getDueDate(), theAssignment.svDT, out theString, out theTicks);
            CreateAndAppendNode(theXmlDocument, thePrefix, "DueDate", theNamespaceUri, newNode, theString);
            CreateAndAppendNode(theXmlDocument, thePrefix, "DueDateTicks", theNamespaceUri, newNode, theTicks);

            GetStringAndTicks(theAssignment.getCompletedDate(), theAssignment.svDT, out theString, out theTicks);
            CreateAndAppendNode(theXmlDocument, thePrefix, "CompletedDate", theNamespaceUri, newNode, theString);
            CreateAndAppendNode(theXmlDocument, thePrefix, "CompletedDateTicks", theNamespaceUri, newNode, theTicks);

            WFActivityDef theActivityDef = null;

            // ZenteVex Designer for Visio in some cases will hang on to a cached
            // WFProcess.  We cannot always rely on it.
            if (theAssignment.getProcess() != null)
            {
                // The first try looks up the activity by the assignment's internal tag in the
                // definition of the process already attached to the assignment.
                theActivityDef = theAssignment.getProcess().getDefinition().getActivityDef(theAssignment.getInternalTag());
            }
            if (theActivityDef == null)
            {
                // Runs when no process is attached or the tag lookup returns null, and resolves
                // the activity from the assignment id instead.
                theActivityDef = SVUtility.GetActivityDef(theContext, theAssignment.getId(), theAssignment.svDT);
            }

            // The definition used for the Definition element comes from the attached process, or
            // from a process fetched by id when none is attached. That element also gets the
            // SwimLane child carrying the performer ordinal.
            XmlNode childNode = GetActivityDefNode(
                theActivityDef,
                (theAssignment.getProcess() != null ? theAssignment.getProcess()
                    : WFProcess.fetch(theContext, theAssignment.getProcessId(), theAssignment.svDT)).getDefinition(),
                theContext, theXmlDocument,
                thePrefix, "Definition", theNamespaceUri);
            newNode.AppendChild(childNode);

            // An Assignee element is considered only when the actor is non-null and non-empty.
            if (theAssignment.getActor() != null && theAssignment.getActor().Length > 0)
            {

                WFProcess theProcess = theAssignment.getProcess();
                if (theProcess == null)
                {
                    theProcess = WFProcess.fetch(theContext, theAssignment.getProcessId(), theAssignment.svDT);
                }

                // The definition may not be loaded on the process; in that case it is fetched by
                // its id so that its context GUIDs can be read.
                WFProcessDef theProcessDef = theProcess.getDefinition();
                if (theProcessDef == null)
                {
                    theProcessDef = WFProcessDef.fetch(
                        theContext, theProcess.getDefinitionId(), theProcess.svDT);
                }

                try
                {
                    // The site and web are opened from the definition's Context2 and Context GUID
                    // strings. A malformed string makes the Guid constructor throw
                    // FormatException, which the outer catch handles.
                    using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(
                        new Guid(theProcessDef.getContext2()), new Guid(theProcessDef.getContext())))
                    {
                        SPSite site = pair.Site;
                        SPWeb web = pair.Web;

                        try
                        {
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("About to get the user '{0}'.", theAssignment.getActor());
                            }

                            // A user that cannot be resolved lands in the inner catch, which
                            // writes a login-only Assignee. A null result adds no Assignee at all.
                            SPUser user = web.AllUsers[theAssignment.getActor()];
                            if (user != null)
                            {
                                childNode = GetUserNode(
                                    user, theXmlDocument, thePrefix, "Assignee", theNamespaceUri);
                                newNode.AppendChild(childNode);
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Warn("Exception thrown, probably because the user is no longer a " +
                                "member of the SharePoint site (continuing): {0}", ex.ToString());
                            logger.Info("About to create the user node with only the login name.");

                            childNode = GetUserNode(
                                theAssignment.getActor(), theXmlDocument, thePrefix, "Assignee", theNamespaceUri);
                            newNode.AppendChild(childNode);

                            logger.Info("Created the user node with only the login name.");
                        }
                    }
                }
                catch (Exception ex2)
                {
                    // Reached when the site or web cannot be opened. The Assignee is still written
                    // from the login name alone, so this failure does not cost the element.
                    logger.Warn("Exception thrown, probably because site '{0}' or web '{1}' " +
                        "is no longer available (continuing): {2}",
                        theProcessDef.getContext2(),
                        theProcessDef.getContext(),
                        ex2.ToString());
                    logger.Info("About to create the user node with only the login name.");

                    childNode = GetUserNode(
                        theAssignment.getActor(), theXmlDocument, thePrefix, "Assignee", theNamespaceUri);
                    newNode.AppendChild(childNode);

                    logger.Info("Created the user node with only the login name.");
                }
            }

            trace_logger.Exiting();
            return newNode;
        }

        /// <summary>
        /// Builds a ProcessState element holding the definition, the current SharePoint user and
        /// the process. Each part is added only when its input is non-null.
        /// </summary>
        private XmlNode GetProcessStateNode(WFContext theContext, WFProcessDef theProcessDef,
            WFProcess theProcess, XmlDocument theXmlDocument, string thePrefix, string theNamespaceUri)

        {
            trace_logger.Entering();

            XmlNode newNode = CreateNode(theXmlDocument, thePrefix, "ProcessState", theNamespaceUri);

            if (theProcessDef != null)
            {
                // GetProcessDefinitionNode adds id, ordinal, name, description, duration and the
                // swim-lane definitions.
                XmlNode childNode = GetProcessDefinitionNode(theProcessDef, theProcess, theContext, theXmlDocument,
                    thePrefix, theNamespaceUri);
                newNode.AppendChild(childNode);

                try
                {
                    using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(
                        new Guid(theProcessDef.getContext2()), new Guid(theProcessDef.getContext())))
                    {
                        SPSite site = pair.Site;
                        SPWeb web = pair.Web;

                        if (logger.IsDebugEnabled)
                        {
                            logger.Info("About to get the current user using site '{0}'.", web.Url);
                        }

                        // CurrentUser is the user of the SharePoint context the web was opened in;
                        // when it is null, no CurrentUser element is added.
                        SPUser user = web.CurrentUser;
                        if (user != null)
                        {
                            childNode = GetUserNode(user, theXmlDocument, thePrefix, "CurrentUser", theNamespaceUri);
                            newNode.AppendChild(childNode);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A site or web that cannot be opened only drops the CurrentUser element; the
                    // ProcessDefinition child is already appended.
                    logger.Warn("Exception thrown, probably because site '{0}' or web '{1}' " +
                        "is no longer available (continuing): {2}",
                        theProcessDef.getContext2(),
                        theProcessDef.getContext(),
                        ex.ToString());
                }
            }

            if (theProcess != null)
            {
                XmlNode childNode = GetProcessNode(theProcess, theContext, theXmlDocument, thePrefix, theNamespaceUri);
                newNode.AppendChild(childNode);
            }

            trace_logger.Exiting();
            return newNode;
        }

        /// <summary>
        /// Appends one Process element per process, then one shared CurrentUser element taken from
        /// the first process whose web yields a current user.
        /// </summary>
        private XmlNode GetProcessListNode(IList theProcesses, WFContext theContext, XmlDocument theXmlDocument,
            string thePrefix, string theLocalName, string theNamespaceUri)
        {
            trace_logger.Entering();

            XmlNode newNode = CreateNode(theXmlDocument, thePrefix, theLocalName, theNamespaceUri);

            foreach (WFProcess wfProcess in theProcesses)
            {
                XmlNode childNode = GetProcessNode(wfProcess, theContext, theXmlDocument, thePrefix, theNamespaceUri);
                // GetProcessNode returns null when any step outside its own try blocks fails, so
                // the failing process is left out and the rest of the list is still built.
                if (childNode != null)
                {
                    newNode.AppendChild(childNode);
                }
            }

            // With an empty list, neither loop runs and the container has no children.
            if (theProcesses.Count > 0)
            {
                foreach (WFProcess wfProcess in theProcesses)
                {
                    // Try to get the current user from the process definition.
                    WFProcessDef processDef = wfProcess.getDefinition();
                    if (processDef == null)
                    {
                        // This fetch is outside the try below, so an exception here leaves this
                        // method instead of moving on to the next process.
                        processDef = WFProcessDef.fetch(theContext, wfProcess.getDefinitionId(), wfProcess.svDT);
                    }

                    try
                    {
                        using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(
                            new Guid(processDef.getContext2()), new Guid(processDef.getContext())))
                        {
                            SPSite site = pair.Site;
                            SPWeb web = pair.Web;

                            if (logger.IsDebugEnabled)
                            {
                                logger.Info("About to get the current user using site '{0}'.", web.Url);
                            }

                            SPUser user = web.CurrentUser;
                            if (user != null)
                            {
                                XmlNode childNode = GetUserNode(user, theXmlDocument, thePrefix, "CurrentUser", theNamespaceUri);
                                newNode.AppendChild(childNode);
                                // Stops after the first user found, so the list gets at most one
                                // CurrentUser element. Processes whose site cannot be opened are
                                // logged and skipped until one succeeds.
                                break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Warn("Exception thrown (probably could not open site '{0}' or web '{1}' -- " +
                            "continuing): {2}",
                            processDef.getContext2(), processDef.getContext(), ex.ToString());
                    }
                }
            }

            trace_logger.Exiting();
            return newNode;
        }

        /// <summary>
        /// Creates a child node of the specified XmlNode with the specified name.
        /// Assigns theValue to the innertext of the node.
        /// </summary>
        /// <param name="theXmlDocument"></param>
        /// <param name="thePrefix"></param>
        /// <param name="theLocalName"></param>
        /// <param name="theNamespaceUri"></param>
        /// <param name="theParentNode"></param>
        /// <param name="theValue"></param>
        private void CreateAndAppendNode(XmlDocument theXmlDocument, string thePrefix, string theLocalName, string theNamespaceUri, XmlNode theParentNode, string theValue)
        {
            trace_logger.Entering();

            XmlNode newNode = CreateNode(theXmlDocument, thePrefix, theLocalName, theNamespaceUri);
            // InnerText stores the value as text, so markup characters in it are escaped when
            // serialized rather than parsed as elements.
            newNode.InnerText = theValue;
            theParentNode.AppendChild(newNode);

            trace_logger.Exiting();
        }

        /// <summary>
        /// Builds a SwimLaneInstance element for one performer definition: name, description and
        /// signature, plus the SharePoint users assigned to the lane when there are any.
        /// </summary>
        private XmlNode GetSwimLaneInstanceNode(WFContext theContext, WFProcessDef theProcessDef,
            WFPerformerDef thePerformerDef,
            object[] thePerformers, XmlDocument theXmlDocument,
            string thePrefix, string theNamespaceUri)
        {

            trace_logger.Entering();

            XmlNode newNode = CreateNode(theXmlDocument, thePrefix, "SwimLaneInstance", theNamespaceUri);
            CreateAndAppendNode(theXmlDocument, thePrefix, "Name", theNamespaceUri, newNode, thePerformerDef.getName());
            CreateAndAppendNode(theXmlDocument, thePrefix, "Description", theNamespaceUri, newNode, thePerformerDef.getDescription());
            // The signature element holds the performer definition's unique identifier, which lets
            // a lane instance be matched to its SwimLaneDefinition.
            CreateAndAppendNode(theXmlDocument, thePrefix, "SwimLaneSignature", theNamespaceUri, newNode, thePerformerDef.getUniqueIdentifier());

            // With no performers, no site is opened and the element has only the three definition
            // fields.
            if (thePerformers != null && thePerformers.Length > 0)
            {
                try
                {
                    using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(
                        new Guid(theProcessDef.getContext2()), new Guid(theProcessDef.getContext())))
                    {
                        SPSite site = pair.Site;
                        SPWeb web = pair.Web;

                        XmlNode containingNode = CreateNode(theXmlDocument, thePrefix, "WorkflowParticipants", theNamespaceUri);

                        for (int i = 0; i < thePerformers.Length; i++)
                        {
                            // Each performer's Name is used as the key into the web's users
                            // collection.
                            WFPerformer swimlanePerformer = (WFPerformer)thePerformers[i];
                            String userName = swimlanePerformer.Name;

                            try
                            {
                                SPUser user = web.AllUsers[userName];
                                if (user != null)
                                {
                                    // Each resolved user is written twice, once as a direct child
                                    // of SwimLaneInstance and once inside WorkflowParticipants.
                                    // Two separate nodes are built because an XML node can have
                                    // only one parent.
                                    XmlNode childNode = GetUserNode(user, theXmlDocument, thePrefix, "WorkflowParticipant", theNamespaceUri);
                                    newNode.AppendChild(childNode);

                                    childNode = GetUserNode(user, theXmlDocument, thePrefix, "WorkflowParticipant", theNamespaceUri);
                                    containingNode.AppendChild(childNode);
                                }
                            }
                            catch (Exception ex)
                            {
                                // A performer that cannot be resolved is logged and skipped; the
                                // remaining performers are still processed.
                                logger.Warn("Exception thrown (continuing): {0}", ex.ToString());
                            }
                        }

                        // The container is appended even if no performer resolved, so it may be
                        // empty. If the site or web failed to open, it is not added at all.
                        newNode.AppendChild(containingNode);
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn("Exception thrown (probably could not open site '{0}' or web '{1}' -- " +
                        "continuing): {2}",
                        theProcessDef.getContext2(), theProcessDef.getContext(), ex.ToString());
                }
            }

            trace_logger.Exiting();
            return newNode;
        }

        /// <summary>
        /// Gives the same three fields as a SwimLaneInstance but without participants, for
        /// describing the definition alone.
        /// </summary>
        private XmlNode GetSwimLaneDefinitionNode(WFContext theContext, WFProcessDef theProcessDef,
            WFPerformerDef thePerformerDef, XmlDocument theXmlDocument,
            string thePrefix, string theNamespaceUri)
        {

            trace_logger.Entering();

            XmlNode newNode = CreateNode(theXmlDocument, thePrefix, "SwimLaneDefinition", theNamespaceUri);
            CreateAndAppendNode(theXmlDocument, thePrefix, "Name", theNamespaceUri, newNode, thePerformerDef.getName());
            CreateAndAppendNode(theXmlDocument, thePrefix, "Description", theNamespaceUri, newNode, thePerformerDef.getDescription());
            CreateAndAppendNode(theXmlDocument, thePrefix, "SwimLaneSignature", theNamespaceUri, newNode, thePerformerDef.getUniqueIdentifier());

            trace_logger.Exiting();
            return newNode;
        }

        /// <summary>
        /// Builds one SwimLaneInstance per performer definition of the process definition, with the
        /// lane's participants taken from this process.
        /// </summary>
        private XmlNode GetSwimLaneInstancesNode(WFProcessDef theProcessDef, WFProcess theProcess,
            WFContext theContext, XmlDocument theXmlDocument,
            string thePrefix, string theNamespaceUri)
        {

            trace_logger.Entering();

            XmlNode newNode = CreateNode(theXmlDocument, thePrefix, "SwimLaneInstances", theNamespaceUri);

            ArrayList performerDefs = theProcessDef.getPerformerDefs(theContext);
            foreach (WFPerformerDef performerDef in performerDefs)
            {
                // Links the performer definition back to its process definition before it is used,
                // matching the order in GetSwimLaneDefinitionsNode.
                performerDef.setProcessDef(theProcessDef);
                // The process's performers for a lane are looked up by the performer definition's
                // name, so lanes are matched by name.
                object[] performers = theProcess.getPerformers(theContext, performerDef.getName());

                XmlNode containingNode = GetSwimLaneInstanceNode(theContext, theProcessDef, performerDef, performers,
                    theXmlDocument, thePrefix, theNamespaceUri);
                newNode.AppendChild(containingNode);
            }

            trace_logger.Exiting();
            return newNode;
        }

        /// <summary>
        /// Builds one SwimLaneDefinition per performer definition, in the order getPerformerDefs
        /// returns them.
        /// </summary>
        private XmlNode GetSwimLaneDefinitionsNode(WFContext theContext, WFProcessDef theProcessDef,
            XmlDocument theXmlDocument,
            string thePrefix, string theNamespaceUri)
        {

            trace_logger.Entering();

            XmlNode newNode = CreateNode(theXmlDocument, thePrefix, "SwimLaneDefinitions", theNamespaceUri);

            ArrayList performerDefs = theProcessDef.getPerformerDefs(theContext);
            foreach (WFPerformerDef performerDef in performerDefs)
            {
                performerDef.setProcessDef(theProcessDef);
                XmlNode containingNode = GetSwimLaneDefinitionNode(theContext, theProcessDef,
                    performerDef, theXmlDocument, thePrefix, theNamespaceUri);
                newNode.AppendChild(containingNode);
            }

            trace_logger.Exiting();
            return newNode;
        }

        /// <summary>
        /// Builds a ProcessDefinition element with id and ordinal attributes, name, description,
        /// duration in two forms, and the swim-lane definitions.
        /// </summary>
        private XmlNode GetProcessDefinitionNode(WFProcessDef theProcessDef, WFProcess theProcess,
            WFContext theContext, XmlDocument theXmlDocument, string thePrefix, string theNamespaceUri)
        {

            trace_logger.Entering();

            XmlNode newNode = CreateNode(theXmlDocument, thePrefix, "ProcessDefinition", theNamespaceUri);

            XmlAttribute attribute = CreateAttribute(theXmlDocument, thePrefix, "id", theNamespaceUri);
            attribute.Value = theProcessDef.getId().ToString();
            newNode.Attributes.Append(attribute);

            attribute = CreateAttribute(theXmlDocument, thePrefix, "ordinal", theNamespaceUri);
            // The ordinal attribute is filled with the definition id, the same value as id.
            attribute.Value = theProcessDef.getId().ToString();
            newNode.Attributes.Append(attribute);

            CreateAndAppendNode(theXmlDocument, thePrefix, "Name", theNamespaceUri, newNode, theProcessDef.getName());
            CreateAndAppendNode(theXmlDocument, thePrefix, "Description", theNamespaceUri, newNode, theProcessDef.getDesc());
            // Duration is the raw integer. DurationString below passes it as the hours argument of
            // TimeSpan(days, hours, minutes, seconds, milliseconds), so a value of 30 becomes 1
            // day 6 hours before formatting.
            CreateAndAppendNode(theXmlDocument, thePrefix, "Duration", theNamespaceUri, newNode, theProcessDef.getDuration().ToString());
            CreateAndAppendNode(theXmlDocument, thePrefix, "DurationString", theNamespaceUri, newNode,
                SVUtility.GetTimeSpan(new System.TimeSpan(0, theProcessDef.getDuration(), 0, 0, 0)));

            XmlNode childNode = GetSwimLaneDefinitionsNode(theContext, theProcessDef, theXmlDocument, thePrefix, theNamespaceUri);
            newNode.AppendChild(childNode);

            trace_logger.Exiting();
            return newNode;
        }

        /// <summary>
        /// Reads field XML for the process's list item and returns it as a node owned by
        /// theXmlDocument, or null when the loader returns no text.
        /// </summary>
        private XmlNode GetSharePointFieldXmlNode(WFProcessDef theProcessDef, WFProcess theProcess,
            XmlDocument theXmlDocument, string thePrefix, string theNamespaceUri)
        {
            trace_logger.Entering();

            XmlNode theNewNode = null;

            // The loader call and its parsing run inside the elevated-privileges delegate;
            // theNewNode is captured by the delegate and read after it returns.
            SVCoreUtility.RunWithElevatedPrivileges(delegate () {
                using (RemoteInterfaceFactory remoteInterfaceFactory = new RemoteInterfaceFactory())
                {
                    // The process reference id is parsed to get the list GUID and item id.
                    // Together with the definition's two context GUIDs, these identify the item.
                    ReferenceId theReferenceId = new ReferenceId(theProcess.getReferenceId());

                    String theSharePointFieldText = remoteInterfaceFactory.Loader.GetSharePointFieldXml(
                        new Guid(theProcessDef.getContext2()),
                        new Guid(theProcessDef.getContext()),
                        new Guid(theReferenceId.GetListGuid()),
                        theReferenceId.GetItemId(), thePrefix, theNamespaceUri);

                    if (theSharePointFieldText != null)
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(theSharePointFieldText);
                        // The parsed root is deep-imported because a node created by another
                        // XmlDocument cannot be appended to this one. The import copies the whole
                        // subtree into theXmlDocument.
                        theNewNode = theXmlDocument.ImportNode(doc.DocumentElement, true);
                    }
                }
            });

            trace_logger.Exiting();
            return theNewNode;
        }

        /// <summary>
        /// Builds the full Process element. The order is: attributes, name, date pairs, status,
        /// Url, swim-lane definitions and instances, process definition, Originator, and the
        /// filtered, sorted assignment list.
        /// </summary>
        private XmlNode GetProcessNode(WFProcess theProcess, WFContext theContext,
            XmlDocument theXmlDocument, string thePrefix, string theNamespaceUri)
        {

            trace_logger.Entering();

            XmlNode processNode = null;

            try
            {
                XmlNode newNode = CreateNode(theXmlDocument, thePrefix, "Process", theNamespaceUri);

                XmlAttribute attribute = CreateAttribute(theXmlDocument, thePrefix, "id", theNamespaceUri);
                attribute.Value = theProcess.getId().ToString();
                newNode.Attributes.Append(attribute);

                attribute = CreateAttribute(theXmlDocument, thePrefix, "ordinal", theNamespaceUri);
                // The ordinal attribute is filled with the process id, the same value as id.
                attribute.Value = theProcess.getId().ToString();
                newNode.Attributes.Append(attribute);

                CreateAndAppendNode(theXmlDocument, thePrefix, "Name", theNamespaceUri, newNode, theProcess.getName());

                String theString = "";
                String theTicks = "";
                GetStringAndTicks(theProcess.getCreationDate(), theProcess.svDT, out theString, out theTicks);
                CreateAndAppendNode(theXmlDocument, thePrefix, "CreatedDate", theNamespaceUri, newNode, theString);
                CreateAndAppendNode(theXmlDocument, thePrefix, "CreatedDateTicks", theNamespaceUri, newNode, theTicks);

                GetStringAndTicks(theProcess.getDueDate(), theProcess.svDT, out theString, out theTicks);
                CreateAndAppendNode(theXmlDocument, thePrefix, "DueDate", theNamespaceUri, newNode, theString);
                CreateAndAppendNode(theXmlDocument, thePrefix, "DueDateTicks", theNamespaceUri, newNode, theTicks);

                GetStringAndTicks(theProcess.getCompletionDate(), theProcess.svDT, out theString, out theTicks);
                CreateAndAppendNode(theXmlDocument, thePrefix, "CompletedDate", theNamespaceUri, newNode, theString);
                CreateAndAppendNode(theXmlDocument, thePrefix, "CompletedDateTicks", theNamespaceUri, newNode, theTicks);

                CreateAndAppendNode(theXmlDocument, thePrefix, "Status", theNamespaceUri, newNode, theProcess.getStatus().ToString());
                // Status and Inactive are written with ToString of the values the process returns.
                CreateAndAppendNode(theXmlDocument, thePrefix, "Inactive", theNamespaceUri, newNode, theProcess.getInactive().ToString());

                WFProcessDef processDef = theProcess.getDefinition();
                if (processDef == null)
                {
                    // The definition is needed for its context GUIDs and swim lanes; it is fetched
                    // by id when it is not loaded on the process.
                    processDef = WFProcessDef.fetch(theContext, theProcess.getDefinitionId(), theProcess.svDT);
                }

                try
                {
                    using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(
                        new Guid(processDef.getContext2()), new Guid(processDef.getContext())))
                    {
                        SPSite site = pair.Site;
                        SPWeb web = pair.Web;
                        // Url is added only when the site and web open; on failure the element is
                        // skipped and the build continues.
                        CreateAndAppendNode(theXmlDocument, thePrefix, "Url", theNamespaceUri, newNode, web.Url);
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn("Exception thrown (probably could not open site '{0}' or web '{1}' -- continuing): {2}",
                        processDef.getContext2(), processDef.getContext(), ex.ToString());
                }

                logger.Info("About to create the swimlane definition node.");
                // The swim-lane definitions also appear again inside the ProcessDefinition element
                // added below, since GetProcessDefinitionNode builds its own copy.
                XmlNode childNode = GetSwimLaneDefinitionsNode(theContext, processDef, theXmlDocument, thePrefix, theNamespaceUri);
                newNode.AppendChild(childNode);
                logger.Info("Got the swimlane definition node.");

                logger.Info("About to create the swimlane instances node.");
                childNode = GetSwimLaneInstancesNode(processDef, theProcess, theContext, theXmlDocument, thePrefix, theNamespaceUri);
                newNode.AppendChild(childNode);
                logger.Info("Created the swimlane instances node.");

                logger.Info("About to attach the process definition node.");
                childNode = GetProcessDefinitionNode(processDef, theProcess, theContext, theXmlDocument, thePrefix, theNamespaceUri);
                newNode.AppendChild(childNode);
                logger.Info("Attached the process definition node.");

                try
                {
                    using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(
                        new Guid(processDef.getContext2()), new Guid(processDef.getContext())))
                    {
                        SPSite site = pair.Site;
                        SPWeb web = pair.Web;

                        if (logger.IsDebugEnabled) { logger.Debug("About to search for user '{0}'.", theProcess.getOriginator()); }
                        // The originator string is used as the key into the web's users. A failed
                        // lookup or a failed site open is logged and only the Originator element
                        // is lost.
                        SPUser user = web.AllUsers[theProcess.getOriginator()];
                        if (user != null)
                        {
                            childNode = GetUserNode(user, theXmlDocument, thePrefix, "Originator", theNamespaceUri);
                            newNode.AppendChild(childNode);
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn("Exception thrown (probably could not open site '{0}' or web '{1}' " +
                        "or the user is no longer in the SharePoint site -- continuing): {2}",
                        processDef.getContext2(), processDef.getContext(), ex.ToString());
                }

                // Need to get the assignments history here.
                object[] assignments = theProcess.getAssignmentsHistory(false);

                // Copies the history into an ArrayList so that items can be removed and the list
                // sorted in place.
                ArrayList theAssignments = new ArrayList(assignments);

                if (!theContext.isIncludeAutoApproved())
                {
                    // Auto-approved assignments are removed unless the context asks to include
                    // them.
                    for (int i = 0; i < theAssignments.Count; i++)
                    {
                        WFAssignment wfAssignment = (WFAssignment)theAssignments[i];
                        if (wfAssignment.getAutoApproved())
                        {
                            theAssignments.RemoveAt(i);
                            // Steps back after RemoveAt because the next item has shifted into
                            // index i. Without this, two auto-approved assignments in a row would
                            // leave the second one in the list.
                            i--;
                        }
                    }
                }

                // The default order is by creation date.
                theAssignments.Sort(new AssignmentCreationDateComparer());

                bool sortProcessHistoryByCompletionDate = false;
                // This site/web open is not wrapped in its own try, so a failure here reaches the
                // outer catch and the whole Process element is returned as null.
                using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(
                    new Guid(processDef.getContext2()), new Guid(processDef.getContext())))
                {
                    SPSite site = pair.Site;
                    SPWeb web = pair.Web;
                    ReferenceId referenceId = new ReferenceId(theProcess.getReferenceId());

                    if (site != null && site.ID != null && web != null && web.ID != null && referenceId != null)
                    {
                        IConfigurationFactory configFactory = (IConfigurationFactory) InstanceFactory.GetInstance().GetClassInstance(
                            typeof(IConfigurationFactory));
                        SVConfigurationContext configContext = new SVConfigurationContext(
                            web.Url);
                        IConfiguration config = configFactory.GetConfiguration(configContext);
                        logger.Info("About to get value of SortProcessHistoryByCompletionDate");
                        // Reads the setting "SortProcessHistoryByCompletionDate", which is scoped
                        // by site, web and list GUID and defaults to "false". IsAffirmative turns
                        // the returned string into a bool.
                        sortProcessHistoryByCompletionDate = SVUtility.IsAffirmative(
                            config.GetValue(
                            "SortProcessHistoryByCompletionDate", "false",
                            site.ID.ToString(), web.ID.ToString(), referenceId.GetListGuid()
                            ));
                        logger.Info(String.Format("Got the value SortProcessHistoryByCompletionDate={0}",
                            sortProcessHistoryByCompletionDate.ToString()));
                    }
                }

                if (sortProcessHistoryByCompletionDate)
                {
                    // When the setting is on, the list is sorted again by completion date, and
                    // this order replaces the creation-date order.
                    theAssignments.Sort(new AssignmentCompletionDateComparer());
                }

                childNode = GetAssignmentListNode(theAssignments, theContext, theXmlDocument, thePrefix,
                    "AssignmentList", theNamespaceUri);
                newNode.AppendChild(childNode);

                // processNode is set only after every step succeeds; any exception before this
                // point leaves it null.
                processNode = newNode;
            }
            catch (Exception ex)
            {
                logger.Error("Exception thrown (continuing): {0}", ex.ToString());
            }

            trace_logger.Exiting();
            return processNode;
        }

        /// <summary>
        /// Builds an activity element named by theLocalName, with an id attribute, name,
        /// description, duration in two forms, type, and a SwimLane element for its performer.
        /// </summary>
        private XmlNode GetActivityDefNode(WFActivityDef theActivityDef,
            WFProcessDef theProcessDef, WFContext theContext,
            XmlDocument theXmlDocument, string thePrefix, string theLocalName, string theNamespaceUri)
        {
            trace_logger.Entering();

            XmlNode newNode = CreateNode(theXmlDocument, thePrefix, theLocalName, theNamespaceUri);

            XmlAttribute theIdAttr = CreateAttribute(theXmlDocument, thePrefix, "id", theNamespaceUri);
            theIdAttr.Value = theActivityDef.getId().ToString();
            newNode.Attributes.Append(theIdAttr);

            XmlNode childNode = null;
            childNode = CreateNode(theXmlDocument, thePrefix, "Name", theNamespaceUri);
            childNode.InnerText = theActivityDef.getName();
            newNode.AppendChild(childNode);

            childNode = CreateNode(theXmlDocument, thePrefix, "Description", theNamespaceUri);
            childNode.InnerText = theActivityDef.getDesc();
            newNode.AppendChild(childNode);

            childNode = CreateNode(theXmlDocument, thePrefix, "Duration", theNamespaceUri);
            childNode.InnerText = theActivityDef.getDuration().ToString();
            newNode.AppendChild(childNode);

            childNode = CreateNode(theXmlDocument, thePrefix, "DurationString", theNamespaceUri);
            childNode.InnerText = SVUtility.GetTimeSpan(
                new System.TimeSpan(0, theActivityDef.getDuration(), 0, 0, 0));
            newNode.AppendChild(childNode);

            childNode = CreateNode(theXmlDocument, thePrefix, "Type", theNamespaceUri);
            childNode.InnerText = theActivityDef.getType().ToString();
            newNode.AppendChild(childNode);

			// The performer of the activity.

            if (theActivityDef.getPerformer() != null && theActivityDef.getPerformer().Length > 0)
            {
                // The activity's performer string is resolved to a performer definition within the
                // process definition. When it does not resolve, no SwimLane element is added.
                WFPerformerDef performerDef = theProcessDef.getPerformerDef(theContext, theActivityDef.getPerformer());
                if (performerDef != null)
                {
                    int ordinal;
                    // Reuses the ordinal already given to this performer name on this instance.
                    // For example, "Reviewer" first gets 0 and "Approver" gets 1, and a later
                    // "Reviewer" gets 0 again.
                    if (performerDefToOrdinal[(String)performerDef.getName()] != null)
                    {
                        ordinal = (int)performerDefToOrdinal[performerDef.getName()];
                    }
                    else
                    {
                        // A new name takes the current counter value and the counter moves on by
                        // one, so ordinals follow the order in which names are first seen.
                        ordinal = lastOrdinal++;
                        performerDefToOrdinal[performerDef.getName()] = ordinal;
                    }
                    
                    childNode = GetPerformerDefNode(performerDef, theContext, theXmlDocument, 
                        thePrefix, "SwimLane", theNamespaceUri, ordinal);
                    newNode.AppendChild(childNode);
                }
            }

            trace_logger.Exiting();
            return newNode;
        }

        /// <summary>
        /// Builds a SwimLane element with the ordinal attribute chosen by the caller and the
        /// performer definition's name and type.
        /// </summary>
        private XmlNode GetPerformerDefNode(WFPerformerDef thePerformerDef, WFContext theContext,
            XmlDocument theXmlDocument, string thePrefix, string theLocalName, string theNamespaceUri,
            int theOrdinal)
        {
            trace_logger.Entering();

            XmlNode newNode = CreateNode(theXmlDocument, thePrefix, theLocalName, theNamespaceUri);

            XmlAttribute theIdAttribute = CreateAttribute(theXmlDocument, thePrefix, "ordinal",
                theNamespaceUri);
            theIdAttribute.Value = theOrdinal.ToString();
            newNode.Attributes.Append(theIdAttribute);

            CreateAndAppendNode(theXmlDocument, thePrefix, "Name", theNamespaceUri, newNode,
                thePerformerDef.getName().ToString());
            CreateAndAppendNode(theXmlDocument, thePrefix, "Type", theNamespaceUri, newNode,
                thePerformerDef.getType().ToString());

            trace_logger.Exiting();
            return newNode;
        }

        //
        // Get the xml for the specified process and its child processes.
        //
        public string GetXml(WFContext theContext, long theProcessId, string thePrefix,
            string theNamespaceUri, SVDateTime svDT)
        {
            trace_logger.Entering();

            ArrayList processes = new ArrayList();

            XmlDocument xmlDocument = new XmlDocument();

            // The requested process comes first in the list, ahead of its children.
            WFProcess mainProcess = WFProcess.fetch(theContext, theProcessId, svDT);
            processes.Add(mainProcess);

            // QueryChildIds takes the parent id as a string. Only the direct children it returns
            // are added here, in the order returned.
            long[] childIds = WFProcess.QueryChildIds(theContext, Convert.ToString(theProcessId));
            if (childIds != null && childIds.Length > 0)
            {
                for (int i = 0; i < childIds.Length; i++)
                {
                    WFProcess proc = WFProcess.fetch(theContext, childIds[i], svDT);
                    processes.Add(proc);
                }
            }

            // The ProcessList element becomes the document root, and the document is serialized to
            // the returned string.
            XmlNode newNode = GetProcessListNode(processes, theContext, xmlDocument, thePrefix, "ProcessList",
                theNamespaceUri);

            xmlDocument.AppendChild(newNode);
            string returnValue = SVUtility.GetString(xmlDocument);
            if (logger.IsDebugEnabled) { logger.Debug("Return: {0}", returnValue); }

            trace_logger.Exiting();
            return returnValue;
        }

        //
        // Get the xml for the specified process and its child processes.
        //
        public string GetXml(WFContext theContext, string theReferenceId, string thePrefix,
            string theNamespaceUri, WorkflowXmlDataSourceReturnType theType, SVDateTime svDT)
        {
            trace_logger.Entering();

            string returnValue = "";

            // A null or empty reference id skips every query and returns "".
            if (theReferenceId != null && theReferenceId.Length > 0)
            {
                // Single quotes in the reference id are doubled so the value stays inside the
                // quoted literal; for example, O'Brien becomes 'O''Brien'.
                string theQueryString = "ReferenceId = '" + theReferenceId.Replace("'", "''") + "'";
                // Clears the container on the caller's context before querying; the context keeps
                // this change after the call returns.
                theContext.setContainer(null);
                XmlDocument xmlDocument = new XmlDocument();

                Object[] processes = WFProcess.QueryAll(theContext, theQueryString, svDT);
                if (processes != null && processes.Length > 0)
                {
                    ArrayList thePassedProcesses = new ArrayList();
                    // With a specific type, only processes whose status equals the type's numeric
                    // value are kept, and child processes are not looked up.
                    if (theType != WorkflowXmlDataSourceReturnType.All)
                    {
                        for (int i = 0; i < processes.Length; i++)
                        {
                            WFProcess processTemp = (WFProcess)processes[i];
                            // Status and type are compared as short values, which ties the
                            // WorkflowXmlDataSourceReturnType values to the process status codes.
                            if ((short)processTemp.getStatus() == (short)theType)
                            {
                                thePassedProcesses.Add(processTemp);
                            }
                        }
                    }
                    else
                    {
                        // For All, every matched process is followed by its direct children, so a
                        // child that also carries the reference id can appear twice.
                        thePassedProcesses = new ArrayList();
                        for (int i = 0; i < processes.Length; i++)
                        {
                            thePassedProcesses.Add(processes[i]);
                            long[] childIds = WFProcess.QueryChildIds(theContext,
                                Convert.ToString(((WFProcess)processes[i]).getId()));

                            if ((childIds != null) && (childIds.Length > 0))
                            {
                                for (int j = 0; j < childIds.Length; j++)
                                {
                                    WFProcess proc = WFProcess.fetch(theContext, childIds[j], svDT);
                                    thePassedProcesses.Add(proc);
                                }
                            }                        
                        }
                    }

                    XmlNode newNode = GetProcessListNode(thePassedProcesses, theContext, xmlDocument,
                        thePrefix, "ProcessList", theNamespaceUri);
                    xmlDocument.AppendChild(newNode);
                }

                // When no process matches, the document has no root and it is serialized as it is.
                returnValue = SVUtility.GetString(xmlDocument);

                if (logger.IsDebugEnabled) { logger.Debug("Return: {0}", returnValue); }
            }

            trace_logger.Exiting();
            return returnValue;
        }

        public string GetProcessDataXml(WFContext theContext, string theReferenceId, string theReferenceId2,
            string thePrefix, string theNamespaceUri, WorkflowXmlDataSourceReturnType[] theTypes, SVDateTime svDT)
        {
            // Builds a filter for QueryAll. The types are OR-ed together inside parentheses, then
            // the reference-id tests are AND-ed onto it.
            trace_logger.Entering();

            string theQueryString = "";
            bool alreadyHasWhere = false;

            if (theTypes != null)
            {
                for (int i = 0; i < theTypes.Length; i++)
                {
                    if (alreadyHasWhere)
                    {
                        theQueryString += " or ";
                    }
                    else
                    {
                        // The first type opens the parenthesis and each later one adds " or ". For
                        // two types A and B this gives "(p.Status = A or p.Status = B)".
                        theQueryString = "(";
                    }

                    theQueryString += "p.Status = " + ((short)theTypes[i]);
                    alreadyHasWhere = true;
                }
                // An empty types array leaves the string empty and alreadyHasWhere false, so no
                // closing parenthesis is added and no status filter applies.
                if (theQueryString.Length > 0)
                {
                    theQueryString += ")";
                }
            }

            // Fetch everything
            theContext.setContainer(null);
            if (theReferenceId != null && theReferenceId.Length > 0)
            {
                if (alreadyHasWhere)
                {
                    theQueryString += " and ";
                }
                // Quotes are doubled as in GetXml. The literal starts with a space, so types plus
                // a reference give "(...) and  ReferenceId = 'r'".
                theQueryString += " ReferenceId = '" + theReferenceId.Replace("'", "''") + "'";
                alreadyHasWhere = true;
            }
            if (theReferenceId2 != null && theReferenceId2.Length > 0)
            {
                if (alreadyHasWhere)
                {
                    theQueryString += " and ";
                }
                theQueryString += " ReferenceId2 = '" + theReferenceId2.Replace("'", "''") + "'";
                alreadyHasWhere = true;
            }

            XmlDocument xmlDocument = new XmlDocument();
            // With no types and no reference ids, QueryAll receives an empty query string.
            Object[] processes = WFProcess.QueryAll(theContext, theQueryString, svDT);
            if (processes != null && processes.Length > 0)
            {
                ArrayList thePassedProcesses = new ArrayList(processes);
                XmlNode newNode = GetProcessListNode(thePassedProcesses, theContext, xmlDocument,
                    thePrefix, "ProcessList", theNamespaceUri);
                xmlDocument.AppendChild(newNode);
            }

            // Unlike GetXml, this calls GetString with a second argument of true. The document has
            // no root when nothing matched.
            string returnValue = SVUtility.GetString(xmlDocument, true);
            if (logger.IsDebugEnabled) { logger.Debug("Return: {0}", returnValue); }

            trace_logger.Exiting();
            return returnValue;
        }

        public string GetProcessDataXml(WFContext theContext,
            string thePrefix, string theNamespaceUri, WorkflowXmlDataSourceReturnType[] theTypes, SVDateTime svDT)
        {
            trace_logger.Entering();

            // Delegates with no reference id. The call binds to the overload that takes one
            // reference id, which then passes null for the second.
            string returnValue = GetProcessDataXml(theContext, null,
                thePrefix, theNamespaceUri, theTypes, svDT);

            trace_logger.Exiting();
            return returnValue;
        }

        public string GetProcessDataXml(WFContext theContext, string theReferenceId,
            string thePrefix, string theNamespaceUri, WorkflowXmlDataSourceReturnType[] theTypes, SVDateTime svDT)
        {
            trace_logger.Entering();

            // Delegates with a null second reference id, so only ReferenceId and the status types
            // filter the query.
            string returnValue = GetProcessDataXml(theContext, theReferenceId, null,
                    thePrefix, theNamespaceUri, theTypes, svDT);

            trace_logger.Exiting();
            return returnValue;
        }

        public string GetProcessStateXml(WFContext theContext, WFProcessDef theProcessDef,
            WFProcess theProcess, string thePrefix, string theNamespaceUri)
        {
            trace_logger.Entering();

            XmlDocument xmlDocument = new XmlDocument();

            // The ProcessState element becomes the document root; its parts depend on which of the
            // definition and the process are non-null.
            XmlNode newNode = GetProcessStateNode(theContext, theProcessDef, theProcess,
                xmlDocument, thePrefix, theNamespaceUri);

            xmlDocument.AppendChild(newNode);
            string returnValue = SVUtility.GetString(xmlDocument);
            if (logger.IsDebugEnabled) { logger.Debug("Return: {0}", returnValue); }

            trace_logger.Exiting();
            return returnValue;
        }
    }
}

/*
 * Holds the state shared by routable items and renders a workflow process's approval history as an
 * HTML table. An item is built in one of two ways: from an existing process, optionally with an
 * attachment descriptor, or from process definitions, site and web GUIDs and selected users when
 * no process exists yet. The Participant property chooses the matching WorkflowParticipantSPImpl
 * constructor from whichever of these was supplied. GetHistoryMarkup opens a workflow context,
 * points its container at the current SharePoint web for the duration of the query, and writes a
 * header row and a comment row for each assignment that is shown.
 */
using System;
using System.IO;
using System.Web;
using System.Collections;
using System.Collections.Generic;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using ZenteVex.SVCore;

using ZenteVex.WorkFlow;
using ZenteVex.Model;
using ZenteVex.Core;
using ZenteVex.View;

using Thinktecture.Tools.Web.Services.DynamicProxy;

namespace ZenteVex.SharePoint.Impl
{
    public abstract class RoutableCommonImpl : IRoutable
    {
        private static SVLogger logger = SVLogManager.GetLogger(typeof(RoutableCommonImpl).FullName);
        private static SVLogger trace_logger = SVLogManager.GetLogger(typeof(RoutableCommonImpl).FullName + ".Trace");
        protected string referenceId;
        /// <summary>
        /// Null for items built from process definitions; for those items GetHistoryMarkup returns
        /// an empty string.
        /// </summary>
        protected WFProcess process;
        protected string itemName;
        protected string itemUrl;
        protected string listName;
        protected string directory;
        protected string siteGuid;
        protected string webGuid;
        /// <summary>
        /// Only the definitions constructor sets this, and a non-null value makes Participant use
        /// the definitions-based participant.
        /// </summary>
        protected object[] processDefinitions;
        protected Int64 processDefinitionId;
        /// <summary>
        /// Only the second constructor sets this; when it is null, the history markup contains no
        /// attachment links.
        /// </summary>
        private AttachmentDescriptor attachmentDescriptor;
        private Hashtable selectedUsers;
        private SVConfigurationContext configurationContext;

        /// <summary>
        /// Used for items that already run in a process and have no attachments.
        /// </summary>
        public RoutableCommonImpl(string theReferenceId, WFProcess theProcess, SVConfigurationContext theConfigurationContext)
        {
            referenceId = theReferenceId;
            process = theProcess;
            configurationContext = theConfigurationContext;
        }
        /// <summary>
        /// For items that we're submitting
        /// </summary>
        public RoutableCommonImpl(string theReferenceId, WFProcess theProcess, AttachmentDescriptor theAttachmentDescriptor, SVConfigurationContext theConfigurationContext)
        {
            referenceId = theReferenceId;
            process = theProcess;
            attachmentDescriptor = theAttachmentDescriptor;
            configurationContext = theConfigurationContext;
        }

        /// <summary>
        /// Used for items without a running process; process stays null, so the history markup is
        /// empty.
        /// </summary>
        public RoutableCommonImpl(string theReferenceId, object[] theProcessDefinitions, string theSiteGuid, string theWebGuid, Int64 theProcessDefinitionId, string theCurrentUserName, Hashtable theSelectedUsers, SVConfigurationContext theConfigurationContext)
        {
            referenceId = theReferenceId;
            processDefinitions = theProcessDefinitions;
            siteGuid = theSiteGuid;
            webGuid = theWebGuid;
            processDefinitionId = theProcessDefinitionId;
            currentUserName = theCurrentUserName;
            selectedUsers = theSelectedUsers;
            configurationContext = theConfigurationContext;
        }

        public Hashtable SelectedUsers { get { return selectedUsers; } }

        public string Directory { get { return directory; } }

        public string ItemName { get { return itemName; } }

        public string ItemUrl { get { return itemUrl; } }

        public string ListName { get { return listName; } }

        /// <summary>
        /// Only the definitions constructor sets this, and it is read only when the
        /// definitions-based participant is created.
        /// </summary>
        private string currentUserName;

        /// <summary>
        /// Each read creates a new participant: definitions-based when process definitions were
        /// supplied, otherwise built from the process.
        /// </summary>
        public IWorkflowParticipant Participant
        {
            get
            {
                trace_logger.Entering();
                IWorkflowParticipant result;
                if (processDefinitions != null)
                {
                    result = new WorkflowParticipantSPImpl(processDefinitions, referenceId, siteGuid, webGuid, processDefinitionId, currentUserName, selectedUsers);
                }
                else
                {
                    result = new WorkflowParticipantSPImpl(process);
                }
                trace_logger.Exiting();
                return result;
            }
        }

        /// <summary>
        /// The default overload shows attachment links.
        /// </summary>
        public string GetHistoryMarkup(SVTransactionContext theTransactionContext)
        {
            trace_logger.Entering();
            string result = GetHistoryMarkup(theTransactionContext, true);
            trace_logger.Exiting();
            return result;
        }

        /// <summary>
        /// The table is built only when a process exists; otherwise the untouched writer yields an
        /// empty string.
        /// </summary>
        public string GetHistoryMarkup(SVTransactionContext theTransactionContext, bool theShowAttachments)
        {
            trace_logger.Entering();
            StringWriter writer = new StringWriter();
            if (this.process != null)
            {
                string creatorName = "";
                try
                {
                    // The wrapper supplies the workflow context from the given transaction context
                    // and is disposed when the block ends.
                    using (SVTransactionContextWrapper wrapper = new SVTransactionContextWrapper(theTransactionContext, configurationContext))
                    {
                        WFContext context = wrapper.GetContext();
                        // When this is false, assignments flagged as auto-approved are left out of
                        // the table.
                        bool isIncludeAutoApproved = context.isIncludeAutoApproved();
                        // This needs a current HTTP request inside a SharePoint web, because both
                        // the container and the user lookup come from that web.
                        SPWeb web = SPControl.GetContextWeb(HttpContext.Current);
                        string container = context.getContainer();
                        // The container is switched to the current web's ID for the query and set
                        // back to its previous value after the table is closed.
                        context.setContainer(web.ID.ToString());

                        SVUserCollection users = SVUtility.GetUserCollection(web);
                        writer.WriteLine("<table border=\"0\" cellspacing=\"10\" cellpadding=\"0\">");
                        object[] assignments = WFAssignment.QueryByProcessId(context, process.getId(), false, this.configurationContext.svDT);
                        foreach (WFAssignment assignment in assignments)
                        {
                            logger.Info("About to process an assignment.");
                            if (isIncludeAutoApproved || !assignment.getAutoApproved())
                            {
                                logger.Info("BRANCH: Including assignment.");
                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("Assignment ID: {0}", assignment.getId());
                                    logger.Debug("Assignment Actor: {0}", assignment.getActor());
                                    logger.Debug("Assignment Status: {0}", assignment.getStatus());
                                    logger.Debug("Assignment StatusText: {0}", assignment.getStatusText());
                                }
                                // An assignment is shown if it has a note, or if it has an actor
                                // and is not in the Reassigned state (the engine has no
                                // Responsible or Consulted state). A reassigned one appears only
                                // when it carries a note.
                                if (assignment.getNote() != null && assignment.getNote().Length > 0
                                    || (assignment.getActor() != null && assignment.getActor().Length > 0
                                        && assignment.getStatus() != WFAssignmentState.ReAssigned))
                                {
                                    writer.WriteLine("<tr><td class=\"sv-approvalcommentheader\">");
                                    // The header shows the actor's display name if the actor is
                                    // found among the web's users; otherwise it falls back to the
                                    // process originator's name.
                                    bool isResolved = false;
                                    if (assignment.getActor() != null && assignment.getActor().Length > 0)
                                    {
                                        logger.Info("About to get the user.");
                                        ISVUser user = users.GetByUserName(assignment.getActor());
                                        logger.Info("Got the user.");
                                        if (user != null)
                                        {
                                            logger.Info("The user was non-null.");
                                            writer.WriteLine(HttpUtility.HtmlEncode(user.Name));
                                            isResolved = true;
                                        }
                                    }
                                    if (!isResolved)
                                    {
                                        // The originator name is looked up once per call and
                                        // reused, so three unresolved assignments cause one
                                        // lookup, unless the name comes back empty.
                                        if (creatorName.Length == 0)
                                        {
                                            creatorName = SVUtility.GetOriginatorName(context, process.getId());
                                        }
                                        writer.WriteLine(HttpUtility.HtmlEncode(creatorName));
                                    }
                                    writer.WriteLine("</td></tr>");
                                    writer.WriteLine("<tr><td class=\"sv-approvalcomment\">");
                                    // The note is HTML-encoded, so markup in a comment is shown as
                                    // text.
                                    writer.WriteLine(HttpUtility.HtmlEncode(assignment.getNote()));
                                    if (attachmentDescriptor != null)
                                    {
                                        // The assignment's id is passed as the activity definition
                                        // id; for a Decision activity the key becomes 0, so
                                        // attachments are fetched under 0 instead.
                                        Int64 linkWFActivityDefId = assignment.getId();
                                        WFActivityDef activityDef = SVUtility.GetActivityDef(theTransactionContext, linkWFActivityDefId, this.configurationContext);
                                        if (WFActivityType.Decision == activityDef.getType())
                                        {
                                            linkWFActivityDefId = 0;
                                        }
                                        IList attachments = attachmentDescriptor.GetAttachments(linkWFActivityDefId);
                                        if (attachments.Count > 0)
                                        {
                                            // When this is false, the attachments are still looked
                                            // up, but no icon or links are written.
                                            if (theShowAttachments)
                                            {
                                                writer.WriteLine("<br/><br/>");
                                                writer.WriteLine("<img src=\"/_layouts/images/zentevex_attach.gif\">&nbsp;");
                                                // The separator is written before every link except
                                                // the first, so three attachments give two middle
                                                // dots.
                                                bool needsSep = false;
                                                foreach (AttachmentInfo info in attachments)
                                                {
                                                    if (needsSep)
                                                    {
                                                        writer.Write("&nbsp;&#183;&nbsp;");
                                                    }
                                                    // The link points to a relative page and passes the
                                                    // name, the process id and the descriptor's URL
                                                    // prefix joined with the name, with the name and
                                                    // path URL-encoded.
                                                    string url = "view_attachment.zentevex.aspx?Name=" + SPEncode.UrlEncode(info.Name) + "&ProcessId=" + process.getId() + "&Path=" + SPEncode.UrlEncode(attachmentDescriptor.UrlPrefix + info.Name);
                                                    string target = "";
                                                    // Names ending in .htm or .html, compared after
                                                    // lowercasing, open in a new window.
                                                    if (info.Name.ToLower().EndsWith(".htm") || info.Name.ToLower().EndsWith(".html"))
                                                    {
                                                        target = " target=\"_blank\" ";
                                                    }
                                                    writer.Write("<a ");
                                                    writer.Write(target);
                                                    // The name in the click handler is encoded for a
                                                    // JavaScript string and then for the HTML attribute,
                                                    // matching the two contexts it sits in.
                                                    writer.Write(" href=\"" + HttpUtility.HtmlAttributeEncode(url) + "\" onclick=\"javascript:SVFormInternalSetAttachmentReview('" + HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(info.Name)) + "'); javascript:return true;\">");
                                                    writer.Write(HttpUtility.HtmlEncode(info.Name));
                                                    writer.Write("</a>");
                                                    needsSep = true;
                                                }
                                            }
                                        }
                                    }
                                    writer.WriteLine("</td></tr>");
                                }
                            }
                            else
                            {
                                logger.Info("BRANCH: Excluding assignment.");
                            }
                        }
                        writer.WriteLine("</table>");
                        writer.Close();
                        context.setContainer(container);
                    }
                }
                catch (Exception ex)
                {
                    // The full exception is logged as a warning and then rethrown to the caller.
                    logger.Warn("ZenteVex.SharePoint.Impl.RoutableCommonImpl threw an exception: " + ex.ToString());
                    throw ex;
                }
            }
            string result = writer.ToString();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Return: {0}", result);
            }
            trace_logger.Exiting();
            return result;
        }

        /// <summary>
        /// Renders the history with a null transaction context and with attachment links shown.
        /// </summary>
        public string HistoryMarkup
        {
            get
            {
                trace_logger.Entering();
                string result = GetHistoryMarkup(null);
                trace_logger.Exiting();
                return result;
            }
        }
    }
}

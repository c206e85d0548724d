using System;
using System.Collections;
using System.Reflection;
using System.Resources;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

using ZenteVex.Core;
using ZenteVex.Model;
using ZenteVex.SVCore;
using ZenteVex.View;
using ZenteVex.WorkFlow;

namespace ZenteVex.SharePoint.Impl
{
    /// <summary>
    /// Renders the approve/reject or complete page for the assignment named by the AssignmentId
    /// request parameter: the item, optionally its field values (the activity's managed
    /// attributes editable), the process history with or without attachments, and the comments
    /// box. The markup asks for the challenge when the process definition requires it.
    /// </summary>
    public class ApproveRejectFormMarkupSPImpl : FormMarkupCommon, IFormMarkup
    {
        private static SVLogger logger = SVLogManager.GetLogger(
            MethodBase.GetCurrentMethod().DeclaringType.ToString());

        private static SVLogger trace_logger = SVLogManager.GetLogger(
            "Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        private string type;
        private bool showFieldValues;
        private AttachmentDescriptor attachmentDescriptor;
        private bool showComments;
        private bool showAssignments;
        private bool showAttachments;
        private SVConfigurationContext configurationContext;

        public ApproveRejectFormMarkupSPImpl(string theType, bool theShowFieldValues, AttachmentDescriptor theAttachmentDescriptor, bool theShowComments, bool theShowAssignments, bool theShowAttachments, SVConfigurationContext theConfigurationContext)
        {
            type = theType;
            showFieldValues = theShowFieldValues;
            attachmentDescriptor = theAttachmentDescriptor;
            showComments = theShowComments;
            showAssignments = theShowAssignments;
            showAttachments = theShowAttachments;
            configurationContext = theConfigurationContext;
        }

        /// <summary>
        /// The title, description and content are inserted as raw HTML, so callers must encode user
        /// text first, as itemMarkup does. Each section is a row of three cells (title and
        /// description, a 10-pixel spacer, content), followed by a 21-pixel spacer row that spans
        /// all three.
        /// </summary>
        private static string Section(string theTitle, string theDescription, string theContent)
        {
            return @"
                        <TR>
                            <TD class=""ms-descriptiontext"">
                                <TABLE border=0 cellpadding=1 cellspacing=0>
                                    <TR><TD class=""ms-sectionheader"" height=28 valign=top>" + theTitle + @"</TD></TR>
                                    <TR><TD class=""ms-descriptiontext"">" + theDescription + @"</TD></TR>
                                </TABLE>
                            </TD>
                            <TD class=""ms-authoringcontrols"" width=10>&nbsp;</TD>
                            <TD class=""ms-authoringcontrols"">" + theContent + @"</TD>
                        </TR>
                        <TR><TD class=""ms-authoringcontrols"" colspan=3 height=21>&nbsp;</TD></TR>";
        }

        public MarkupInfo GetMarkup(SVTransactionContext theTransactionContext)
        {
            trace_logger.Entering();

            // Labels come from the ZenteVex.ZenteVex resources of this assembly, so they follow
            // the current UI culture.
            ResourceManager markupResource = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());
            HttpContext current = HttpContext.Current;
            SPWeb web = SPControl.GetContextWeb(current);
            // A missing parameter converts to 0. A value that is not a number throws
            // FormatException.
            long assignmentId = Convert.ToInt64(current.Request["AssignmentId"]);
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Type: {0}", type);
                logger.Debug("Assignment ID: {0}", assignmentId);
            }

            WFProcess process;
            using (SVTransactionContextWrapper wrapper = new SVTransactionContextWrapper(theTransactionContext, configurationContext))
            {
                WFContext context = wrapper.GetContext();
                WFAssignment assignment = WFAssignment.fetch(context, assignmentId, configurationContext.svDT);
                process = SVUtility.GetProcess(context, assignment.getProcessId(), configurationContext.svDT);
            }

            string referenceId = process.getReferenceId();
            // The reference ID locates the list item. The list is taken from the item, so the
            // field markup uses the item's own columns.
            SPListItem item = SVUtility.GetListItem(referenceId, web);
            SPList list = item.ParentList;
            IRoutable routable = new ListItemSPImpl(referenceId, process, item, attachmentDescriptor, configurationContext);

            // The item, linked as the routable names it.
            string itemMarkup = String.Format("<table><tr><td class=\"sv-formlabel\">{0}&nbsp;&nbsp;</td><td class=\"sv-formdata\"><a target=\"_blank\" href=\"{1}\">{2}</a></td></tr></table>",
                markupResource.GetString("FormMarkupSPImpl.Title"), HttpUtility.HtmlAttributeEncode(routable.ItemUrl), HttpUtility.HtmlEncode(routable.ItemName));

            // The outer table has three columns to match the rows that Section emits, and it opens
            // with a one-pixel rule line.
            string resultingMarkup = @"                    <TABLE border=""0"" width=""100%"" cellspacing=""0"" cellpadding=""0"">
                        <TR><TD class=""ms-sectionline"" height=1 colspan=3><IMG SRC=""/_layouts/images/blank.gif"" width=1 height=1 alt=""""></TD></TR>";
            resultingMarkup += Section(markupResource.GetString("FormMarkupSPImpl.ItemInformation"),
                markupResource.GetString("FormMarkupSPImpl.ItemInformationDescription"), itemMarkup);

            if (showFieldValues)
            {
                // The activity's managed attributes are the fields this performer may change.
                WFActivityDef activityDef = SVUtility.GetActivityDef(theTransactionContext, assignmentId, configurationContext);
                // With no activity definition, no field is editable: an empty list is passed
                // instead of null.
                ArrayList managedAttributes = (activityDef != null) ? activityDef.getManagedAttributes() : null;
                resultingMarkup += Section(markupResource.GetString("FormMarkupSPImpl.FieldValues"),
                    markupResource.GetString("FormMarkupSPImpl.FieldValuesDescription"),
                    GetFieldMarkup(list, item, managedAttributes ?? new ArrayList(), null));
            }

            // showAttachments takes effect only inside the history, so it changes nothing when
            // showAssignments is false.
            if (showAssignments)
            {
                resultingMarkup += Section(markupResource.GetString("FormMarkupSPImpl.Process"), "",
                    routable.GetHistoryMarkup(theTransactionContext, showAttachments));
            }

            if (showComments)
            {
                // The form posts the comment under the name SVComments. SVCountdownChars updates
                // the span with id svcountdown and is given 4000 as its limit.
                resultingMarkup += Section(markupResource.GetString("FormMarkupSPImpl.Comments"), "", @"
                                <span id=""svcountdown"" style=""font-family: verdana;font-size: 8pt;color: #808080;"">" + markupResource.GetString("FormMarkupSPImpl.CharsLeft") + @"</span><BR>
                                <TEXTAREA accesskey=""2"" ID=""SVComments"" rows=""5"" cols=""45"" title=""Comments"" name=""SVComments"" onkeyup=""javascript:SVCountdownChars(this, 'svcountdown', 4000);""></TEXTAREA>");
            }

            // This closes the table opened above. Each section in between adds two of its rows.
            resultingMarkup += "\r\n                    </TABLE>\r\n";

            if (logger.IsDebugEnabled)
            {
                // The whole page markup is logged, but only at debug level.
                logger.Debug("Markup: {0}", resultingMarkup);
            }

            trace_logger.Exiting();
            // Whether the performer must pass the challenge is set for the whole process
            // definition, not for each activity.
            return new MarkupInfo(resultingMarkup, "", process.getDefinition().isChallengeOnApproval());
        }

        public MarkupInfo Markup
        {
            get
            {
                // Renders with a null transaction context.
                return GetMarkup(null);
            }
        }
    }
}

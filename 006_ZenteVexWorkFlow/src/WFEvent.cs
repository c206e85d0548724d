/*
 * Turns queued workflow events into queued email requests and scheduled auto-approval entries.
 * fireEvents takes every WFEvent collected on a WFContext, gives each the site's global
 * configuration and context, and dispatches by event type to a handler that builds a subject, an
 * HTML body, a plain-text copy and address lists. The handlers assemble each HTML body from
 * mailHeader, merged message rows, optional email-approval links, reference links, process history
 * and mailEnd, while mergeMessage or MergeMessage fills bracketed variables and $Format calls.
 * addTextOnly then picks the HTML, the text copy or both from the event's formatting type, and
 * notify or notifyIfAssignment write the result as XML into a timed service entry for a background
 * executor. Because the text copy, configuration and $Format variable source live in instance
 * fields, each handler has to set them before the helpers that read them run.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using ZenteVex.SVCore;
using System.Xml;
using System.IO;
using ZenteVex.WorkFlow;
using ZenteVex.Service;
using System.Security.Principal;
using System.Reflection;
using System.Resources;
using System.Text.RegularExpressions;

namespace ZenteVex.WorkFlow
{
    /// <summary>
    /// One pending workflow event, tied either to a single assignment (assignment constructor) or
    /// to a whole process (process constructor), with its type, a tag and the mail formatting
    /// choice. Instances also carry per-mail working state, the text copy in _mobileClientText and
    /// the variable source for $Format, so each handler resets that state for every mail it builds,
    /// one after another.
    /// </summary>
    public class WFEvent
    {
        /// <summary>
        /// The plain logger takes debug and info output and is named after the declaring type's
        /// full name; the loggers below add a prefix to that same name.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// Used only for the Entering and Exiting calls that bracket most methods, so method
        /// tracing can be switched on separately from the detailed debug output.
        /// </summary>
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType);
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Localized subjects, section titles, link labels and instruction lines come from the
        /// WorkFlowDef resources in this assembly; GetString returns null for a key that is absent,
        /// which concatenates as an empty string.
        /// </summary>
        static ResourceManager rm = new ResourceManager("ZenteVex.WorkFlow.WorkFlowDef", Assembly.GetExecutingAssembly());

        private WFAssignment _assignment;
        private WFProcess _process;
        /// <summary>
        /// -1 for process-level events; the assignment constructor and setTag store the caller's
        /// value, which getTag hands back.
        /// </summary>
        private int _tag;
        /// <summary>
        /// Selects the handler in fireEvents; forceCompleteEvent reads it again to choose between
        /// approval and rejection wording.
        /// </summary>
        private WFEventType _type;
        /// <summary>
        /// fireEvents stores the global EMailApprovalAddress setting here and getEmailApprover
        /// returns it; the handlers read the setting from configuration again when they need a
        /// reply-to address.
        /// </summary>
        private string _EMailApprovalAddress;

        // EmailFormattingType - Depending on value in this field format email message,
        private WFEmailFormattingType _emailFormattingType;

        // Mobile message text.
        private string _mobileClientText;

        /// To hold the GlobalConfiguration of the site
        private IGlobalConfiguration configuration;

        /// <summary>
        /// Set by fireEvents through SetConfigurationContext; SetAutoApproval passes it to
        /// WFDateTime.addBusinessDays, so auto-approval dates rely on fireEvents having run first.
        /// </summary>
        private SVConfigurationContext configurationContext;

        /// <summary>
        /// The source ReplaceFormatFunction reads $Format values from. A MatchEvaluator receives
        /// only the match, so both merge methods point this field at the current process just
        /// before running the $Format regex.
        /// </summary>
        private IWFVariables variables;

        /// <summary>
        /// Converts stored times to localized DateTimes and display strings; the parameterless
        /// constructor leaves it null, and the handlers call it without checking.
        /// </summary>
        private SVDateTime _svDT = null;

        /// <summary>
        /// Leaves every field at its default, including a null _mobileClientText and a null _svDT;
        /// the public setters fill in assignment, process, type and tag, but nothing in the class
        /// sets the formatting type or the date helper afterwards.
        /// </summary>
        public WFEvent() { }

        /// <summary>
        /// Event for a single assignment, used for assignment, notify, reminder and similar types.
        /// The process field stays null, so these handlers reach the process through the
        /// assignment; the text copy and approver address start as empty strings rather than null.
        /// </summary>
        public WFEvent(WFAssignment assign, int tag, WFEventType type, WFEmailFormattingType theFormattingType, SVDateTime svDT)
        {
            _assignment = assign;
            _tag = tag;
            _type = type;
            _process = null;
            _mobileClientText = "";
            _EMailApprovalAddress = "";

            _emailFormattingType = theFormattingType;

            _svDT = svDT;
        }

        /// <summary>
        /// Event for a whole process, used for cancellation and forced completion. With no
        /// assignment and a tag of -1, only the process-taking handlers cancelEvent and
        /// forceCompleteEvent can work with it.
        /// </summary>
        public WFEvent(WFProcess process, WFEventType type, WFEmailFormattingType theFormattingType, SVDateTime svDT)
        {
            _assignment = null;
            _tag = -1;
            _type = type;
            _process = process;
            _mobileClientText = "";
            _EMailApprovalAddress = "";

            _emailFormattingType = theFormattingType;
            _svDT = svDT;
        }

        /// <summary>
        /// Called by fireEvents before dispatch; getDefaultBody and the approval-address lookups
        /// read this field, so handling an event any other way leaves them with a null
        /// configuration.
        /// </summary>
        private void SetConfiguration(IGlobalConfiguration theConfiguration)
        {
            this.configuration = theConfiguration;
        }

        private void SetConfigurationContext(SVConfigurationContext theConfigurationContext)
        {
            this.configurationContext = theConfigurationContext;
        }

        private string ResolveEmails(WFContext theContext, string theRecipients, long theProcessId)
        { 
            trace_logger.Entering();
          
            if (logger.IsDebugEnabled) {
                logger.Debug("Recipients: {0}", theRecipients);
                logger.Debug("Process ID: {0}", theProcessId);
            }

            // A comma is added only when the buffer already holds text, so the result has no
            // leading comma and the joined entries carry no spaces.
            StringBuilder toBuffer = new StringBuilder();

            string address;

            // Iterate over the individual addresses (delimited with commas).
            foreach (string uncleaneAddress in theRecipients.Split(','))
            {
                // Throw away leading and trailing white space.
                address = uncleaneAddress.Trim();

                if (logger.IsDebugEnabled) logger.Debug("Considering recipient: {0}", address);

                // Do a very basic test to see if we have an email address.
                if (address.IndexOf("@") != -1)
                {
                    logger.Info("BRANCH: Looks like an email address.");

                    // We can use this directly.
                    if (toBuffer.ToString().Length > 0)
                    {
                        toBuffer.Append(",");
                    }
                    toBuffer.Append(address);
                }
                else
                {
                    logger.Info("BRANCH: Looks like a swimlane.");

                    // Resolve the swimlane name into a set of email addresses.
                    object[] theObjects = WFPerformer.queryByPerformerName(theContext, address, theProcessId);
                    // A swimlane with no matching performers, or a null query result, contributes
                    // nothing and adds no comma.
                    if (theObjects != null && theObjects.Length > 0)
                    {
                        int objectsCount = theObjects.Length;
                        for (int i = 0; i < objectsCount; i++)
                        {
                            WFPerformer swimlaneParticipant = (WFPerformer)theObjects[i];

                            if (toBuffer.ToString().Length > 0)
                            {
                                toBuffer.Append(",");
                            }
                            toBuffer.Append(swimlaneParticipant.Email);
                        }
                    }
                }
            }

            string toString = toBuffer.ToString();

            if (logger.IsDebugEnabled) logger.Debug("Return: {0}", toString);
            trace_logger.Exiting();

            return toString;
        }

        /// <summary>
        /// Returns the fixed opening of every HTML mail: doctype, a head with the ms-notif-*
        /// classes the row builders use, any caller styles appended inside the same STYLE block
        /// (null adds nothing), then BODY and an open TABLE and TBODY. Everything added after it
        /// has to be table rows until mailEnd closes the table; the four-column layout is why rows
        /// use colSpan=4.
        /// </summary>
        private string mailHeader(string theStyles)
        {
            string MAIL_HTML_START =

                // Open 
                "<!DOCTYPE HTML PUBLIC \"-//W3C//DTD HTML 4.0 Transitional//EN\">" +

                // Start HTML 
                "<HTML dir=ltr><HEAD>\r\n" +

                "<TITLE>Message</TITLE>\r\n" +
                "<STYLE type=text/css>\r\n" +
                ".ms-notif-detail {\r\n" +
                "	FONT-SIZE: 8pt; COLOR: black; FONT-FAMILY: verdana\r\n" +
                "}\r\n" +
                ".ms-notif-header {\r\n" +
                "	FONT-WEIGHT: bold; FONT-SIZE: 8pt; VERTICAL-ALIGN: top; FONT-FAMILY: verdana; BACKGROUND-COLOR: #f2f2f2; TEXT-ALIGN: left; TEXT-DECORATION: none\r\n" +
                "}\r\n" +
                ".ms-notif-titlearea {\r\n" +
                "	FONT-SIZE: 9pt; FONT-FAMILY: verdana\r\n" +
                "}\r\n" +
                ".ms-notif-pagetitle {\r\n" +
                "	FONT-WEIGHT: normal; FONT-SIZE: 14pt; COLOR: black; FONT-FAMILY: arial\r\n" +
                "}\r\n" +
                ".ms-notif-sectionline {\r\n" +
                "	BACKGROUND-COLOR: #2254b1\r\n" +
                "}\r\n" +
                (theStyles != null ? theStyles : "") +
                "</STYLE>" +
                "<META content=\"MSHTML 6.00.2800.1226\" name=GENERATOR></HEAD>\r\n" +
                "<BODY text=#000000 vLink=#bb1cff aLink=#ff1c2c link=#1b55fb leftMargin=0\r\n" +
                "topMargin=0 marginwidth=\"5%\" marginheight=\"0\">\r\n" +
                "<TABLE cellSpacing=0 cellPadding=2 width=\"100%\" border=0>\r\n" +
                "<TBODY>\r\n";

            return MAIL_HTML_START;
        }

        // Gets the ProcessHistory Link

        private string GetMainLink(WFAssignment assignment, WFContext context, ref bool spaceUsed)
        {
            // Builds the main-page link rows for mailRef, or returns an empty string when the
            // activity's main-page option is off or the context has no reference URL. spaceUsed is
            // shared with the two sibling builders: the first one that emits a link writes a blank
            // spacer row and sets the flag, so only one leading spacer appears whatever the link
            // order. Each emitted link is followed by its own spacer row.
            trace_logger.Entering();

            WFActivityDef actDef = assignment.getProcess().getDefinition().getActivityDef(assignment.getInternalTag());

            string PH_URL = context.getReferenceURL();

            if (logger.IsDebugEnabled) logger.Debug("Reference URL: {0}", PH_URL);

            StringWriter strWriter = new StringWriter();
            if (actDef.getMainPageLinkOption() && PH_URL != null && PH_URL.Length > 0)
            {
                if (!spaceUsed)
                {
                    strWriter.WriteLine("<TR><TD class=ms-notif-detail colspan=4 height=1>&nbsp;</TD></TR>");
                }
                spaceUsed = true;

                // The anchor text defaults to the URL itself; a non-empty main-page link text from
                // the activity replaces it, while the href always stays the URL, written as it
                // stands.
                string PH_LINK_MOUSEOVER = PH_URL;
                if (actDef.getMainPageLinkText() != null && actDef.getMainPageLinkText().Length > 0)
                {
                    PH_LINK_MOUSEOVER = actDef.getMainPageLinkText();
                }

                strWriter.Write(
                "<TR><TD class=ms-notif-detail colspan=4 height=1> <A HREF=\"");
                strWriter.Write(PH_URL);
                strWriter.WriteLine("\">");
                strWriter.WriteLine(PH_LINK_MOUSEOVER);
                strWriter.WriteLine("</A></TD></TR>" +
                "<TR><TD class=ms-notif-detail colspan=4 height=1>&nbsp;</TD></TR>"
                );
            }

            // Closing a StringWriter leaves its buffer readable, so ToString after Close still
            // returns everything written.
            strWriter.Close();

            trace_logger.Exiting();

            return strWriter.ToString();
        }

        private string GetItemLink(WFAssignment assignment, WFContext context, ref bool spaceUsed)
        {
            // Same pattern as GetMainLink for the list-item link. Its URL comes from the context's
            // URL creator, so a context without one yields no item link even when the activity's
            // link option is on.
            trace_logger.Entering();

            WFActivityDef actDef = assignment.getProcess().getDefinition().getActivityDef(assignment.getInternalTag());

            // GetItemUrl is called only when a URL creator exists; a null or empty result skips
            // the link and leaves spaceUsed unchanged for the next builder.
            string ITEM_URL = (context.getUrlCreator() != null ? context.getUrlCreator().GetItemUrl(context, assignment) : null);

            if (logger.IsDebugEnabled) logger.Debug("Reference URL: {0}", ITEM_URL);

            StringWriter strWriter = new StringWriter();
            if (actDef.getLinkOption() && ITEM_URL != null && ITEM_URL.Length > 0)
            {
                if (!spaceUsed)
                {
                    strWriter.WriteLine("<TR><TD class=ms-notif-detail colspan=4 height=1>&nbsp;</TD></TR>");
                }
                spaceUsed = true;

                // The label falls back from the activity's item link text to the URL when that
                // text is null or empty.
                string I_LINK_MOUSEOVER = ITEM_URL;
                if (actDef.getItemLinkText() != null && actDef.getItemLinkText().Length > 0)
                {
                    I_LINK_MOUSEOVER = actDef.getItemLinkText();
                }

                strWriter.Write(
                "<TR><TD class=ms-notif-detail colspan=4 height=1> <A HREF=\"");
                strWriter.Write(ITEM_URL);
                strWriter.WriteLine("\">");
                strWriter.WriteLine(I_LINK_MOUSEOVER);
                strWriter.WriteLine("</A></TD></TR>" +
                    "<TR><TD class=ms-notif-detail colspan=4 height=1>&nbsp;</TD></TR>"
                );
            }

            strWriter.Close();

            trace_logger.Exiting();

            return strWriter.ToString();
        }

      private string GetAssignmentLink(WFAssignment assignment, WFContext context, ref bool spaceUsed) {
         // Same pattern for the assignment-completion link: the URL comes from the URL creator's
         // GetAssignmentCompletionUrl, the activity's completion-link option gates it, and the
         // optional completion link text replaces the URL as the label.
         trace_logger.Entering();

         WFActivityDef actDef = assignment.getProcess().getDefinition().getActivityDef(assignment.getInternalTag());

         string POST_URL = (context.getUrlCreator() != null ? context.getUrlCreator().GetAssignmentCompletionUrl(context, assignment) : null);
         if (logger.IsDebugEnabled) logger.Debug("Reference URL: {0}", POST_URL);

         StringWriter strWriter = new StringWriter();
         if (actDef.getAssignmentCompletionLinkOption() && POST_URL != null && POST_URL.Length > 0) {
            if (!spaceUsed) {
               strWriter.WriteLine("<TR><TD class=ms-notif-detail colspan=4 height=1>&nbsp;</TD></TR>");
            }
            spaceUsed = true;

            string POST_LINK_MOUSEOVER = POST_URL;
            if (actDef.getAssignmentCompletionLinkText() != null && actDef.getAssignmentCompletionLinkText().Length > 0) {
               POST_LINK_MOUSEOVER = actDef.getAssignmentCompletionLinkText();
            }

            strWriter.Write(
            "<TR><TD class=ms-notif-detail colspan=4 height=1> <A HREF=\"");
            strWriter.Write(POST_URL);
            strWriter.WriteLine("\">");
            strWriter.WriteLine(POST_LINK_MOUSEOVER);
            strWriter.WriteLine("</A></TD></TR>" +
            "<TR><TD class=ms-notif-detail colspan=4 height=1>&nbsp;</TD></TR>"
            );
         }

         strWriter.Close();

         trace_logger.Exiting();

         return strWriter.ToString();
      }
        private string mailRef(
             WFAssignment assignment, WFContext context
         )
        {
            // Builds the reference section for assignment-based mails. When all three link options
            // are off it returns a bare '<br>' with no header; otherwise it writes the localized
            // reference header and asks the three link builders for their rows in the order the
            // activity's getLinkOrder names. Only builders whose option and URL are both present
            // emit anything, so with options on but every URL missing the section is just the
            // header row.
            trace_logger.Entering();

            WFActivityDef actDef = assignment.getProcess().getDefinition().getActivityDef(assignment.getInternalTag());

            if (!actDef.getMainPageLinkOption() && !actDef.getLinkOption() && !actDef.getAssignmentCompletionLinkOption())
            {
                return "<br>";
            }

            // Starts false so that whichever link comes out first, in any order, receives the
            // single leading spacer row.
            bool spaceUsed = false;

            StringWriter strWriter = new StringWriter();

            strWriter.WriteLine("<TR><TD class=ms-notif-header colSpan=4 height=1>" + rm.GetString("WFEvent.Reference") + "</TD></TR>");


            // Example: ItemMainAssignment with only the main-page link available gives header,
            // spacer, main link, spacer, because the item and assignment builders return empty
            // strings. An order value outside these six cases leaves only the header row.
            switch (actDef.getLinkOrder())
            {

                case WFLinkOrder.MainItemAssignment:
                    strWriter.WriteLine(GetMainLink(assignment, context, ref spaceUsed));
                    strWriter.WriteLine(GetItemLink(assignment, context, ref spaceUsed));
                    strWriter.WriteLine(GetAssignmentLink(assignment, context, ref spaceUsed));
                    break;
                case WFLinkOrder.MainAssignmentItem:
                    strWriter.WriteLine(GetMainLink(assignment, context, ref spaceUsed));
                    strWriter.WriteLine(GetAssignmentLink(assignment, context, ref spaceUsed));
                    strWriter.WriteLine(GetItemLink(assignment, context, ref spaceUsed));
                    break;
                case WFLinkOrder.ItemMainAssignment:
                    strWriter.WriteLine(GetItemLink(assignment, context, ref spaceUsed));
                    strWriter.WriteLine(GetMainLink(assignment, context, ref spaceUsed));
                    strWriter.WriteLine(GetAssignmentLink(assignment, context, ref spaceUsed));
                    break;
                case WFLinkOrder.ItemAssignmentMain:
                    strWriter.WriteLine(GetItemLink(assignment, context, ref spaceUsed));
                    strWriter.WriteLine(GetAssignmentLink(assignment, context, ref spaceUsed));
                    strWriter.WriteLine(GetMainLink(assignment, context, ref spaceUsed));
                    break;
                case WFLinkOrder.AssignmentItemMain:
                    strWriter.WriteLine(GetAssignmentLink(assignment, context, ref spaceUsed));
                    strWriter.WriteLine(GetItemLink(assignment, context, ref spaceUsed));
                    strWriter.WriteLine(GetMainLink(assignment, context, ref spaceUsed));
                    break;
                case WFLinkOrder.AssignmentMainItem:
                    strWriter.WriteLine(GetAssignmentLink(assignment, context, ref spaceUsed));
                    strWriter.WriteLine(GetMainLink(assignment, context, ref spaceUsed));
                    strWriter.WriteLine(GetItemLink(assignment, context, ref spaceUsed));
                    break;
            }

            strWriter.Close();

            string r = strWriter.ToString();

            if (logger.IsDebugEnabled) logger.Debug("Return: {0}", r);

            trace_logger.Exiting();

            return r;
        }

        /// <summary>
        /// Reference section for process-level and no-performer mails: an English 'Reference'
        /// header, a spacer, one link whose href and text are both refURL, and a closing spacer. It
        /// checks no activity options, so the section is always added, and a null refURL
        /// concatenates as empty.
        /// </summary>
        private string mailRef(string refURL)
        {
            string mailRefLink;

            mailRefLink =
                "<TR><TD class=ms-notif-header colSpan=4 height=1>Reference</TD></TR>\r\n" +
                "<TR><TD class=ms-notif-detail colSpan=4 height=1>&nbsp;</TD></TR>\r\n" +
                "<TR><TD class=ms-notif-detail colSpan=4 height=1> <A HREF=\"" +
                refURL + "\">\r\n" +
                refURL + "</A></TD></TR>" +
                "<TR><TD class=ms-notif-detail colSpan=4 height=1>&nbsp;</TD></TR>\r\n";

            return mailRefLink;
        }

        /// <summary>
        /// Builds the email-approval section and, as a side effect, appends reply instructions to
        /// _mobileClientText, so callers set the text copy first and call addTextOnly afterwards.
        /// The style comes from the site's EMailApprovalType setting, read through a configuration
        /// context built from siteGuid and webGuid; new Guid throws FormatException on malformed
        /// strings. Approval activities get an approve and a reject mailto link, plain activities
        /// one complete link, and other activity types none. Each link targets emailAdmin with a
        /// subject holding the merged template, a decision word and 'siteGuid;webGuid;id'.
        /// </summary>
        private string emailApproval(WFContext theContext, WFAssignment assignment, IPerformer performer, WFActivityType type, string siteGuid, string webGuid, long id, string emailAdmin, string theProcessName)
        {
            trace_logger.Entering();

            SVConfigurationContext configurationContext = new SVConfigurationContext(new Guid(siteGuid), new Guid(webGuid));
            IGlobalConfiguration theConfiguration = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(configurationContext);

            // Approval options.
            string value = theConfiguration.GetValue("EMailApprovalType");

            // Only the delimited style adds the begin and end marker lines to the text copy; every
            // style then adds the instruction lines below.
            if (value != null && value == "delimited")
            {
                _mobileClientText += "===Talberen Begin Comment===\r\n";
                _mobileClientText += "===Talberen End Comment===\r\n";
            }

            // Five localized instruction lines follow; the second and fifth resources are format
            // strings receiving the approval mailbox and '[Assignment ID]:' plus the assignment id
            // respectively.
            _mobileClientText += "\r\n" + rm.GetString("WFEvent.TextClientInstruction1") + "\r\n";

            _mobileClientText += string.Format(rm.GetString("WFEvent.TextClientInstruction2"), emailAdmin) + "\r\n";

            _mobileClientText += rm.GetString("WFEvent.TextClientInstruction3") + "\r\n";

            _mobileClientText += rm.GetString("WFEvent.TextClientInstruction4") + "\r\n";

            _mobileClientText += string.Format(rm.GetString("WFEvent.TextClientInstruction5"), "[Assignment ID]:" + assignment.getId().ToString()) + "\r\n";

            string emailApproval;

            // Title and description come from site settings and fall back to localized defaults
            // when null or empty; both go into the HTML without encoding.
            string title = theConfiguration.GetValue("EMailDispositionTitle");
            string description =
                theConfiguration.GetValue("EMailDispositionDescription");

            if (title == null || title.Length == 0)
            {
                title = rm.GetString("WFEvent.EmailDisposition");
            }

            if (description == null || description.Length == 0)
            {
                description = rm.GetString("WFEvent.SelectEmailDisposition");
            }

            // The section opens with a blank row, the title header, a spacer, the description and
            // another spacer; the link cells are appended beneath it.
            emailApproval =
                "<TR><TD colSpan=4>&nbsp;</TD></TR>" +
                "<TR><TD class=ms-notif-header colSpan=4 height=1>" + title + "</TD></TR>\r\n" +
                "<TR><TD class=ms-notif-detail colSpan=4 height=1>&nbsp;</TD></TR>\r\n" +
                "<TR><TD class=ms-notif-detail colSpan=4 height=1>" + description + "</TD></TR>\r\n" +
                "<TR><TD class=ms-notif-detail colSpan=4 height=1>&nbsp;</TD></TR>\r\n";

            // A null or empty style means 'plaintext'. Any value other than the four handled below
            // matches no branch, so the section keeps its header rows and closing spacer but gets
            // no links.
            if (value == null || value.Length == 0)
            {
                value = "plaintext";
            }

            // EMailApprovalBody is the body template for the regexp style; null becomes empty, and
            // spaces turn into %20 so the template can sit in the mailto query without splitting
            // the href.
            string emailRegExp = theConfiguration.GetValue("EMailApprovalRegExp");
            string emailApprovalBody = theConfiguration.GetValue("EMailApprovalBody");

            if (emailRegExp == null)
            {
                emailRegExp = "";
            }

            if (emailApprovalBody == null)
            {
                emailApprovalBody = "";
            }

            // Replace spaces with %20 to make a legal link.
            emailApprovalBody = emailApprovalBody.Replace(" ", "%20");

            // The configured expression is not used in building the links; only its presence
            // decides whether the regexp style is kept, and without it the plaintext links are
            // produced.
            if (value == "regexp" && emailRegExp.Length == 0)
            {
                value = "plaintext";
            }

            // Finding a reference to the HttpServerUtility is difficult at
            // WF Execution Service execution time.
            System.Web.HttpServerUtility theServer = null;
            // HttpContext.Current is set only while a web request is being served; when events
            // fire elsewhere theServer stays null and subjects go into the links unencoded.
            if (System.Web.HttpContext.Current != null)
            {
                theServer = System.Web.HttpContext.Current.Server;
            }

            // The four style branches build identical subjects and mailto strings and differ only
            // in what follows '&body=' in the href: plaintext adds nothing, delimited and ruled
            // add fixed percent-encoded body templates, and regexp adds the configured body.
            if (value == "plaintext")
            {
                // Approval activities take the approve and reject subject templates from the
                // context, each merged against this assignment and performer without markup.
                if (type == WFActivityType.Approval)
                {
                    String subject;
                    string escapedSubject;
                    string mailToString;

                    subject = theContext.getEmailApprovalApproveSubject();
                    subject = mergeMessage(subject, assignment, performer, false);

                    // We should HTML encode at this point.
                    escapedSubject = subject;
                    // HtmlEncode escapes characters such as '&', '<' and double quotes so they
                    // can't close the href attribute; spaces are left for the %20 step that
                    // follows.
                    if (theServer != null)
                    {
                        escapedSubject = theServer.HtmlEncode(subject);
                    }

                    // Example: subject 'Budget Approval', site S, web W and id 42 give
                    // 'mailto:<admin>?subject=Budget%20Approval%20-%20Approved:S;W;42' after the
                    // space replacement; the decision word and the id triple always follow the
                    // merged subject.
                    mailToString = "mailto:" + emailAdmin + "?subject=" + escapedSubject + " - Approved:" + siteGuid + ";" + webGuid + ";" + id.ToString();

                    // We have to URL encode the <blank> to %20 and this is about the only character that needs encoding.
                    mailToString = mailToString.Replace(" ", "%20");

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Approved Subject: {0}", subject);
                        logger.Debug("Approved Encoded Subject: {0}", escapedSubject);
                        logger.Debug("Approved URL Encoded Link: {0}", mailToString);
                    }

                    // The approve link sits in its own full-width cell, labelled from the
                    // ClickToApprove resource; the reject link below uses ClickToReject.
                    emailApproval +=
                        "<TR><TD class=ms-notif-detail colSpan=4 height=1> <A HREF=\"" +
                        mailToString + "\">\r\n" +
                        rm.GetString("WFEvent.ClickToApprove") + "</A></TD>\r\n";

                    subject = theContext.getEmailApprovalRejectSubject();
                    subject = mergeMessage(subject, assignment, performer, false);

                    // We should HTML encode at this point.
                    escapedSubject = subject;
                    if (theServer != null)
                    {
                        escapedSubject = theServer.HtmlEncode(subject);
                    }

                    mailToString = "mailto:" + emailAdmin + "?subject=" + escapedSubject + " - Rejected:" + siteGuid + ";" + webGuid + ";" + id.ToString();

                    // We have to URL encode the <blank> to %20 and this is about the only character that needs encoding.
                    mailToString = mailToString.Replace(" ", "%20");

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Rejected Subject: {0}", subject);
                        logger.Debug("Rejected Encoded Subject: {0}", escapedSubject);
                        logger.Debug("Rejected URL Encoded Link: {0}", mailToString);
                    }

                    emailApproval +=
                        "<TR><TD class=ms-notif-detail colSpan=4 height=1> <A HREF=\"" +
                        mailToString + "\">\r\n" +
                        rm.GetString("WFEvent.ClickToReject") + "</A></TD>\r\n";
                }
                else if (type == WFActivityType.Activity)
                {
                    string subject;
                    string escapedSubject;
                    string mailToString;

                    // Plain activities have nothing to approve or reject, so they get only the
                    // completion subject and a single ' - Completed:' link labelled from
                    // ClickToComplete.
                    subject = theContext.getEmailApprovalCompleteSubject();
                    subject = mergeMessage(subject, assignment, performer, false);

                    // We should HTML encode at this point.
                    escapedSubject = subject;
                    if (theServer != null)
                    {
                        escapedSubject = theServer.HtmlEncode(subject);
                    }

                    mailToString = "mailto:" + emailAdmin + "?subject=" + escapedSubject + " - Completed:" + siteGuid + ";" + webGuid + ";" + id.ToString();

                    // We have to URL encode the <blank> to %20 and this is about the only character that needs encoding.
                    mailToString = mailToString.Replace(" ", "%20");

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Completed Subject: {0}", subject);
                        logger.Debug("Completed Encoded Subject: {0}", escapedSubject);
                        logger.Debug("Completed URL Encoded Link: {0}", mailToString);
                    }

                    emailApproval +=
                        "<TR><TD class=ms-notif-detail colSpan=4 height=1> <A HREF=\"" +
                        mailToString + "\">\r\n" +
                        rm.GetString("WFEvent.ClickToComplete") + "</A></TD>\r\n";
                }
            }
            else if (value == "delimited")
            {
                // Delimited style: same subjects and links as plaintext, with a fixed body
                // template appended after '&body=' so the mail client opens the reply with that
                // body prefilled.
                if (type == WFActivityType.Approval)
                {
                    string subject;
                    string escapedSubject;
                    string mailToString;

                    subject = theContext.getEmailApprovalApproveSubject();
                    subject = mergeMessage(subject, assignment, performer, false);

                    // We should HTML encode at this point.
                    escapedSubject = subject;
                    if (theServer != null)
                    {
                        escapedSubject = theServer.HtmlEncode(subject);
                    }

                    mailToString = "mailto:" + emailAdmin + "?subject=" + escapedSubject + " - Approved:" + siteGuid + ";" + webGuid + ";" + id.ToString();

                    // We have to URL encode the <blank> to %20 and this is about the only character that needs encoding.
                    mailToString = mailToString.Replace(" ", "%20");

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Approved Subject: {0}", subject);
                        logger.Debug("Approved Encoded Subject: {0}", escapedSubject);
                        logger.Debug("Approved URL Encoded Link {0}", mailToString);
                    }

                    // The body template is already percent-encoded and is appended after the space
                    // replacement, so that replacement never touches it.
                    emailApproval +=
                        "<TR><TD class=ms-notif-detail colSpan=4 height=1> <A HREF=\"" +
                        mailToString + "&body=Enter%20your%20comment%20in%20the%20section%20between%20%22Talberen%20Begin%20Comment%22%20and%20%22Talberen%20End%20Comment%22:%0A%0A%20%3D%3D%3DTalberen%20Begin%20Comment%3D%3D%3D%0A%0A%0A%3D%3D%3DTalberen%20End%20Comment%3D%3D%3D%0A%0A\">\r\n" +
                        rm.GetString("WFEvent.ClickToApprove") + "</A></TD>\r\n";

                    subject = theContext.getEmailApprovalRejectSubject();
                    subject = mergeMessage(subject, assignment, performer, false);

                    // We should HTML encode at this point.
                    escapedSubject = subject;
                    if (theServer != null)
                    {
                        escapedSubject = theServer.HtmlEncode(subject);
                    }

                    mailToString = "mailto:" + emailAdmin + "?subject=" + escapedSubject + " - Rejected:" + siteGuid + ";" + webGuid + ";" + id.ToString();

                    // We have to URL encode the <blank> to %20 and this is about the only character that needs encoding.
                    mailToString = mailToString.Replace(" ", "%20");

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Rejected Subject: {0}", subject);
                        logger.Debug("Rejected Encoded Subject: {0}", escapedSubject);
                        logger.Debug("Rejected URL Encoded Link: {0}", mailToString);
                    }

                    emailApproval +=
                        "<TR><TD class=ms-notif-detail colSpan=4 height=1> <A HREF=\"" +
                        mailToString + "&body=Enter%20your%20comment%20in%20the%20section%20between%20%22Talberen%20Begin%20Comment%22%20and%20%22Talberen%20End%20Comment%22:%0A%0A%20%3D%3D%3DTalberen%20Begin%20Comment%3D%3D%3D%0A%0A%0A%3D%3D%3DTalberen%20End%20Comment%3D%3D%3D%0A%0A\">\r\n" +
                        rm.GetString("WFEvent.ClickToReject") + "</A></TD>\r\n";
                }
                else if (type == WFActivityType.Activity)
                {
                    string subject;
                    string escapedSubject;
                    string mailToString;

                    subject = theContext.getEmailApprovalCompleteSubject();
                    subject = mergeMessage(subject, assignment, performer, false);

                    // We should HTML encode at this point.
                    escapedSubject = subject;
                    if (theServer != null)
                    {
                        escapedSubject = theServer.HtmlEncode(subject);
                    }

                    mailToString = "mailto:" + emailAdmin + "?subject=" + escapedSubject + " - Completed:" + siteGuid + ";" + webGuid + ";" + id.ToString();

                    // We have to URL encode the <blank> to %20 and this is about the only character that needs encoding.
                    mailToString = mailToString.Replace(" ", "%20");

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Completed Subject: {0}", subject);
                        logger.Debug("Completed Encoded Subject: {0}", escapedSubject);
                        logger.Debug("Completed URL Encoded Link: {0}", mailToString);
                    }

                    emailApproval +=
                        "<TR><TD class=ms-notif-detail colSpan=4 height=1> <A HREF=\"" +
                        mailToString + "&body=Enter%20your%20comment%20in%20the%20section%20between%20%22Talberen%20Begin%20Comment%22%20and%20%22Talberen%20End%20Comment%22:%0A%0A%20%3D%3D%3DTalberen%20Begin%20Comment%3D%3D%3D%0A%0A%0A%3D%3D%3DTalberen%20End%20Comment%3D%3D%3D%0A%0A\">\r\n" +
                        rm.GetString("WFEvent.ClickToComplete") + "</A></TD>\r\n";
                }
            }
            //ruled
            else if (value == "ruled")
            {
                // Ruled style: the approve and reject links share one fixed encoded body, while
                // the complete link further down uses a different fixed encoded body.
                if (type == WFActivityType.Approval)
                {
                    string subject;
                    string escapedSubject;
                    string mailToString;

                    subject = theContext.getEmailApprovalApproveSubject();
                    subject = mergeMessage(subject, assignment, performer, false);

                    // We should HTML encode at this point.
                    escapedSubject = subject;
                    if (theServer != null)
                    {
                        escapedSubject = theServer.HtmlEncode(subject);
                    }

                    mailToString = "mailto:" + emailAdmin + "?subject=" + escapedSubject + " - Approved:" + siteGuid + ";" + webGuid + ";" + id.ToString();

                    // We have to URL encode the <blank> to %20 and this is about the only character that needs encoding.
                    mailToString = mailToString.Replace(" ", "%20");

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Approved Subject: {0}", subject);
                        logger.Debug("Approved Encoded Subject: {0}", escapedSubject);
                        logger.Debug("Completed URL Encoded Link: {0}", mailToString);
                    }

                    emailApproval +=
                        "<TR><TD class=ms-notif-detail colSpan=4 height=1> <A HREF=\"" +
                        mailToString + "&body=%0A%3Chr%3E%0A%0AEnter%20your%20comment%20above%20the%20line.%0A\">\r\n" +
                        rm.GetString("WFEvent.ClickToApprove") + "</A></TD>\r\n";

                    subject = theContext.getEmailApprovalRejectSubject();
                    subject = mergeMessage(subject, assignment, performer, false);

                    // We should HTML encode at this point.
                    escapedSubject = subject;
                    if (theServer != null)
                    {
                        escapedSubject = theServer.HtmlEncode(subject);
                    }

                    mailToString = "mailto:" + emailAdmin + "?subject=" + escapedSubject + " - Rejected:" + siteGuid + ";" + webGuid + ";" + id.ToString();

                    // We have to URL encode the <blank> to %20 and this is about the only character that needs encoding.
                    mailToString = mailToString.Replace(" ", "%20");

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Rejected Subject: {0}", subject);
                        logger.Debug("Rejected Encoded Subject: {0}", escapedSubject);
                        logger.Debug("Completed URL Encoded Link: {0}", mailToString);
                    }

                    emailApproval +=
                        "<TR><TD class=ms-notif-detail colSpan=4 height=1> <A HREF=\"" +
                        mailToString + "&body=%0A%3Chr%3E%0A%0AEnter%20your%20comment%20above%20the%20line.%0A\">\r\n" +
                        rm.GetString("WFEvent.ClickToReject") + "</A></TD>\r\n";
                }
                else if (type == WFActivityType.Activity)
                {
                    string subject;
                    string escapedSubject;
                    string mailToString;

                    subject = theContext.getEmailApprovalCompleteSubject();
                    subject = mergeMessage(subject, assignment, performer, false);

                    // We should HTML encode at this point.
                    escapedSubject = subject;
                    if (theServer != null)
                    {
                        escapedSubject = theServer.HtmlEncode(subject);
                    }

                    mailToString = "mailto:" + emailAdmin + "?subject=" + escapedSubject + " - Completed:" + siteGuid + ";" + webGuid + ";" + id.ToString();

                    // We have to URL encode the <blank> to %20 and this is about the only character that needs encoding.
                    mailToString = mailToString.Replace(" ", "%20");

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Completed Subject: {0}", subject);
                        logger.Debug("Completed Encoded Subject: {0}", escapedSubject);
                        logger.Debug("Completed URL Encoded Link: {0}", mailToString);
                    }

                    emailApproval +=
                        "<TR><TD class=ms-notif-detail colSpan=4 height=1> <A HREF=\"" +
                        mailToString + "&body=%3Chtml%3E%3Cbody%3E%3Cspan%20id%3D%22svmarker%22%3E%3C/span%3E%3Chr%3E%3C/body%3E%3C/html%3E\">\r\n" +
                        rm.GetString("WFEvent.ClickToComplete") + "</A></TD>\r\n";
                }
            }
            else if (value == "regexp")
            {
                // Regexp style, reached only when EMailApprovalRegExp is non-empty; each link
                // appends the site's EMailApprovalBody, space-encoded earlier in this method.
                if (type == WFActivityType.Approval)
                {
                    String subject;
                    string escapedSubject;
                    string mailToString;

                    subject = theContext.getEmailApprovalApproveSubject();
                    subject = mergeMessage(subject, assignment, performer, false);

                    // We should HTML encode at this point.
                    escapedSubject = subject;
                    if (theServer != null)
                    {
                        escapedSubject = theServer.HtmlEncode(subject);
                    }

                    mailToString = "mailto:" + emailAdmin +
                       "?subject=" + escapedSubject + " - Approved:" + siteGuid + ";" + webGuid + ";" + id.ToString();

                    // We have to URL encode the <blank> to %20 and this is about the only character that needs encoding.
                    mailToString = mailToString.Replace(" ", "%20");

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Approved Subject: {0}", subject);
                        logger.Debug("Approved Encoded Subject: {0}", escapedSubject);
                        logger.Debug("Completed URL Encoded Link: {0}", mailToString);
                    }

                    emailApproval +=
                        "<TR><TD class=ms-notif-detail colSpan=4 height=1> <A HREF=\"" +
                        mailToString +
                        // body retrieved as property from WF Designer
                        "&body=" + emailApprovalBody + "\">\r\n" +
                        rm.GetString("WFEvent.ClickToApprove") + "</A></TD>\r\n";

                    subject = theContext.getEmailApprovalRejectSubject();
                    subject = mergeMessage(subject, assignment, performer, false);

                    // We should HTML encode at this point.
                    escapedSubject = subject;
                    if (theServer != null)
                    {
                        escapedSubject = theServer.HtmlEncode(subject);
                    }

                    mailToString = "mailto:" + emailAdmin +
                       "?subject=" + escapedSubject + " - Rejected:" + siteGuid + ";" + webGuid + ";" + id.ToString();

                    // We have to URL encode the <blank> to %20 and this is about the only character that needs encoding.
                    mailToString = mailToString.Replace(" ", "%20");

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Rejected Subject: {0}", subject);
                        logger.Debug("Rejected Encoded Subject: {0}", escapedSubject);
                        logger.Debug("Completed URL Encoded Link: {0}", mailToString);
                    }

                    emailApproval +=
                        "<TR><TD class=ms-notif-detail colSpan=4 height=1> <A HREF=\"" +
                        mailToString +
                        // body retrieved as property from WF Designer
                        "&body=" + emailApprovalBody + "\">\r\n" +
                        rm.GetString("WFEvent.ClickToReject") + "</A></TD>\r\n";
                }
                else if (type == WFActivityType.Activity)
                {
                    String subject;
                    string escapedSubject;
                    string mailToString;

                    subject = theContext.getEmailApprovalCompleteSubject();
                    subject = mergeMessage(subject, assignment, performer, false);

                    // We should HTML encode at this point.
                    escapedSubject = subject;
                    if (theServer != null)
                    {
                        escapedSubject = theServer.HtmlEncode(subject);
                    }

                    mailToString = "mailto:" + emailAdmin +
                       "?subject=" + escapedSubject + " - Completed:" + siteGuid + ";" + webGuid + ";" + id.ToString();

                    // We have to URL encode the <blank> to %20 and this is about the only character that needs encoding.
                    mailToString = mailToString.Replace(" ", "%20");

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Completed Subject: {0}", subject);
                        logger.Debug("Completed Encoded Subject: {0}", escapedSubject);
                        logger.Debug("Completed URL Encoded Link: {0}", mailToString);
                    }

                    emailApproval +=
                        "<TR><TD class=ms-notif-detail colSpan=4 height=1> <A HREF=\"" +
                        mailToString +
                        // body retrieved as property from WF Designer
                        "&body=" + emailApprovalBody + "\">\r\n" +
                        rm.GetString("WFEvent.ClickToComplete") + "</A></TD>\r\n";
                }
            }

            // A closing spacer row is added for every style, including unknown ones and activity
            // types that received no links.
            emailApproval +=
                "<TR><TD class=ms-notif-detail colSpan=4 height=1>&nbsp;</TD></TR>\r\n";

            if (logger.IsDebugEnabled) logger.Debug("Returning: {0}", emailApproval);

            trace_logger.Exiting();

            return emailApproval;
        }

        /// <summary>
        /// Closes the table opened by mailHeader and the document; every handler adds it as the
        /// last piece of an HTML body.
        /// </summary>
        private string mailEnd()
        {
            string MAIL_HTML_END =
                "</TBODY></TABLE></HTML>";

            return MAIL_HTML_END;
        }

        /// <summary>
        /// Looks up a default message text in the global configuration under the given key, such as
        /// AssignedMessage or ReminderMessage. configuration stays null until fireEvents calls
        /// SetConfiguration, and the result is whatever the setting holds, null included.
        /// </summary>
        private string getDefaultBody(string type)
        {
            return configuration.GetValue(type);
        }

        /// <summary>
        /// Handles a new assignment in up to three independent parts. With Notify set it queues the
        /// assignment mail to go now and stores its HTML in the context's message map. Regardless
        /// of Notify it queues a reminder before the due date when the reminder period is shorter
        /// than the estimated duration and reminders are on, and queues a past-due mail for the due
        /// date when that option is on. Each part rebuilds _mobileClientText before building its
        /// HTML, so addTextOnly pairs every HTML body with its own text copy.
        /// </summary>
        private void assignmentEvent(
                               WFContext context,
                               WFAssignment assignment,
                               bool Notify
                               )
        {
            trace_logger.Entering();

            WFProcess process = assignment.getProcess();
            string emailApprovalAddress = "";
            string includeItemUrl = "";
            WFActivityDef actDef = process.getDefinition().getActivityDef(assignment.getInternalTag());
            // The performer is looked up by the activity's performer key and the assignment's
            // actor; it may be null, which is why the To address falls back to an empty string
            // below.
            IPerformer performer = process.getPerformerByKey(context, actDef.getPerformer(), assignment.getActor());

            if (Notify)
            {
                // Send Assignments
                string subject = context.getEmailAssignmentSubject();
                subject = mergeMessage(subject, assignment, performer, false);

                // The process definition's assignment text wins; only a null or empty one falls
                // back to the site's AssignedMessage default.
                string body = process.getDefinition().getAssignText();
                if (body == null || body.Length == 0)
                {
                    body = getDefaultBody("AssignedMessage");
                }

                // Message for cell phones or blackberry
                _mobileClientText = body;
                // The text copy is the same template merged without markup, with the merge's
                // '<br>' line breaks turned back into CRLF.
                _mobileClientText = mergeMessage(body, assignment, performer, false);
                _mobileClientText = _mobileClientText.Replace("<br>", "\r\n");

                // Message for normal HTML mail clients
                String mail = mailHeader(context.getStyles());
                // The HTML version is merged with markup, which HTML-encodes variable values and
                // wraps the whole result in one table row.
                mail += mergeMessage(body, assignment, performer, true);

                // With email approval on, the reply-to becomes the global EMailApprovalAddress and
                // the approval section is added; that call also appends reply instructions to the
                // text copy set just above. getContext2 and getContext supply the site and web
                // identifiers in that order.
                if (actDef.isEMailApprovalEnabled())
                {
                    emailApprovalAddress = configuration.GetValue("EMailApprovalAddress");
                    mail += emailApproval(context, assignment, performer, actDef.getType(), process.getDefinition().getContext2(), process.getDefinition().getContext(), assignment.getId(), emailApprovalAddress, process.getName());
                }

                mail += mailRef(assignment, context);

                // includeItemUrl names the item to attach as 'site;web;referenceId'. When the
                // context says to ignore include-item for approval, an approval-enabled step
                // attaches the item even if include-item is off; otherwise only include-item
                // counts. Example: approval on, include-item off gives the triple with the flag
                // true and an empty string with it false.
                bool ignoreEmailApprovalIncludeItem = context.GetEmailApprovalIgnoreIncludeItem();

                //if ignore==1 check for includeItem or isEmailApprovalEnabled else check only isIncludeItem
                includeItemUrl = (ignoreEmailApprovalIncludeItem == true
                    ? ((actDef.isEMailApprovalEnabled() || actDef.isIncludeItem())
                        ? "" + process.getDefinition().getContext2() + ";" + process.getDefinition().getContext() + ";" + process.getReferenceId()
                        : "")
                    : (actDef.isIncludeItem()
                        ? "" + process.getDefinition().getContext2() + ";" + process.getDefinition().getContext() + ";" + process.getReferenceId()
                        : ""));

                mail += addProcessHistory(context, assignment, body);
                mail += mailEnd();

                // Stores the HTML body, taken before addTextOnly is applied, in the context's
                // message map under the assignment id.
                context.GetMessageMap()[assignment.getId()] = mail;

                // CC and BCC start from the context's lists plus the CC or BCC attribute of the
                // design's Process element, then go through the merge so bracketed variables in
                // them resolve for this performer.
                string CC = mergeMessage(getAddressList(context, process.getDefinition(), context.getCc(), "CC"),
                assignment, performer, false);

                string BCC = mergeMessage(getAddressList(context, process.getDefinition(), context.getBcc(), "BCC"),
                assignment, performer, false);

                string performerEmail = (performer == null ? "" : performer.Email);

                // We are using the Global EmailApprovalAddress for the 'replyTo' header field.
                notify(context,
                        context.getPop3Server(),
                        performerEmail,
                        CC,
                        BCC,
                        context.getNotifySender(),
                        emailApprovalAddress,
                        subject,
                        addTextOnly(mail),
                        includeItemUrl,
                        actDef.getFormView(),
                        true,
                        assignment.getId(),
                        actDef.getFormAttachmentFormat()
                        );
            }

            // Reminder timing. Example: a 48-hour period against a 72-hour estimate stays 48 and
            // the reminder is queued 48 hours before the due date. Against an 8-hour estimate the
            // period is divided by 24 to 2, and since 2 < 8 the reminder is queued 2 hours before
            // the due date. A period not below the estimate queues no reminder.
            int repeatPeriod = context.getReminderPeriod();
            int duration = assignment.getEstimateDuration();

            if (repeatPeriod >= 24 && duration < 24)
                repeatPeriod = repeatPeriod / 24;

            if ((repeatPeriod < duration) && actDef.getSendReminderEmail())
            {
                // Snooze Reminders.
                DateTime remindDate = assignment.getDueDate().AddHours(-repeatPeriod);
                // The computed time is localized by the date helper before it becomes the service
                // entry's start time.
                remindDate = _svDT.GetLocalizedTime(remindDate);

                // Now, all the !@#$%^&*() parts of the email.
                string subject = context.getEmailReminderSubject();
                subject = mergeMessage(subject, assignment, performer, false);

                // The reminder body comes from the definition's reminder text, or the site's
                // ReminderMessage default when that is null or empty.
                string body = process.getDefinition().getReminderText();
                if (body == null || body.Length == 0)
                {
                    body = getDefaultBody("ReminderMessage");
                }

                _mobileClientText = mergeMessage(body, assignment, performer, false);
                _mobileClientText = _mobileClientText.Replace("<br>", "\r\n");

                // We are sending out an HTML email not a SharePoint created email so
                // I don't want to send any SharePoint UI stuff with it.
                String mail = mailHeader(context.getStyles());

                mail += mergeMessage(body,
                    assignment, performer, true);

                // The reminder repeats the approval section when approval is enabled, reading the
                // reply address from configuration again.
                if (actDef.isEMailApprovalEnabled())
                {
                    emailApprovalAddress = configuration.GetValue("EMailApprovalAddress");
                    mail += emailApproval(context, assignment, performer, actDef.getType(), process.getDefinition().getContext2(), process.getDefinition().getContext(), assignment.getId(), emailApprovalAddress, process.getName());
                }

                mail += mailRef(assignment, context);

                mail += addProcessHistory(context, assignment,
                      body);

                mail += mailEnd();

                // The activity's past-due CC list is expanded through ResolveEmails so swimlane
                // names become addresses, and is appended after the global CC with a comma only
                // when both parts are non-empty.
                string CC = ResolveEmails(context, actDef.getPastDueEmailCC(),
                                    process.getId());

                string globalCC = mergeMessage(getAddressList(context, process.getDefinition(), context.getCc(), "CC"),
                        assignment, performer, false);

                if (globalCC == null)
                {
                    globalCC = "";
                }

                if (CC != null && CC.Length > 0)
                {
                    if (globalCC.Length > 0)
                    {
                        globalCC = globalCC + ",";
                    }

                    globalCC += CC;
                }

                string BCC = mergeMessage(getAddressList(context, process.getDefinition(), context.getBcc(), "BCC"),
                assignment, performer, false);

                string performerEmail = (performer == null ? "" : performer.Email);

                // These are queued for remindDate with type 5; the reminder block sets its own
                // text copy, to which the approval links add their instructions.
                notifyIfAssignment(context,
                        context.getPop3Server(),
                        performerEmail,
                        globalCC,
                        BCC,
                        context.getNotifySender(),
                        subject,
                        addTextOnly(mail),
                remindDate,
                assignment.getId(),
                5
                        );
            }

            // Past-due mail, queued for the localized due date with type 4. It is built like the
            // reminder but from the past-due subject and text, with the past-due CC list appended
            // to the global CC, and it does not depend on the reminder period or the estimate.
            if (actDef.getSendPastDueEmail())
            {
                DateTime pastDate = assignment.getDueDate();
                pastDate = _svDT.GetLocalizedTime(pastDate);

                // Now, all the !@#$%^&*() parts of the email.
                string subject = context.getEmailPastDueSubject();
                subject = mergeMessage(subject, assignment, performer, false);

                string body = process.getDefinition().getPastDueText();
                if (body == null || body.Length == 0)
                {
                    body = getDefaultBody("PastDueMessage");
                }

                _mobileClientText = mergeMessage(body, assignment, performer, false);
                _mobileClientText = _mobileClientText.Replace("<br>", "\r\n");

                // We are sending out an HTML email not a SharePoint created email so
                // I don't want to send any SharePoint UI stuff with it.
                String mail = mailHeader(context.getStyles());

                mail += mergeMessage(body,
                    assignment, performer, true);

                if (actDef.isEMailApprovalEnabled())
                {
                    emailApprovalAddress = configuration.GetValue("EMailApprovalAddress");
                    mail += emailApproval(context, assignment, performer, actDef.getType(), process.getDefinition().getContext2(), process.getDefinition().getContext(), assignment.getId(), emailApprovalAddress, process.getName());
                }

                mail += mailRef(assignment, context);

                mail += addProcessHistory(context, assignment,
                      body);

                mail += mailEnd();

                string CC = ResolveEmails(context, actDef.getPastDueEmailCC(),
                                    process.getId());

                string globalCC = mergeMessage(getAddressList(context, process.getDefinition(), context.getCc(), "CC"),
                        assignment, performer, false);
                if (globalCC == null)
                {
                    globalCC = "";
                }

                if (CC != null && CC.Length > 0)
                {
                    if (globalCC.Length > 0)
                    {
                        globalCC = globalCC + ",";
                    }

                    globalCC += CC;
                }

                string BCC = mergeMessage(getAddressList(context, process.getDefinition(), context.getBcc(), "BCC"),
                assignment, performer, false);



                string performerEmail = (performer == null ? "" : performer.Email);

                // notifyIfAssignment always uses the sender as reply-to, so the approval address
                // read above does not become the reply-to of queued reminders and past-due mails.
                notifyIfAssignment(context,
                        context.getPop3Server(),
                        performerEmail,
                        globalCC,
                        BCC,
                        context.getNotifySender(),
                        subject,
                        addTextOnly(mail),
                pastDate,
                assignment.getId(),
                4
                        );
            }

            trace_logger.Exiting();
        }

        /// <summary>
        /// Tells every performer in the process's ProcessOwner role that the assignment is blocked.
        /// Subject and body are merged once per owner, so per-performer values such as the actor
        /// name differ between mails. The body is the definition's exception text or the site's
        /// BlockedMessage default; there is no approval section, the empty reply-to makes notify
        /// use the sender, and each mail is queued to go now.
        /// </summary>
        private void blockedEvent(WFContext context, WFAssignment assignment)
        {
            WFProcess process = assignment.getProcess();
            string cc;
            string bcc;
            WFActivityDef actDef = process.getDefinition().getActivityDef(assignment.getInternalTag());

            // Get the performers.
            object[] theObjects = process.getPerformers(context, "ProcessOwner");

            string subject = context.getEmailExceptionSubject();

            string body = process.getDefinition().getExceptionText();
            if (body == null || body.Length == 0)
            {
                body = getDefaultBody("BlockedMessage");
            }

            // Iterate over the performers. All these values are evaluated in
            // the context of the performer.
            foreach (Object theObject in theObjects)
            {
                IPerformer p = (IPerformer)theObject;

                String mergedText = mergeMessage(subject,
                           assignment, p, false);

                String mail = mailHeader(context.getStyles());
                // The text copy is rebuilt for each owner before that owner's HTML, so addTextOnly
                // below pairs the matching texts.
                _mobileClientText = body;
                _mobileClientText = mergeMessage(body, assignment, p, false);
                _mobileClientText = _mobileClientText.Replace("<br>", "\r\n");

                mail += mergeMessage(body,
                 assignment, p, true);
                mail += mailRef(assignment, context);

                mail += addProcessHistory(context, assignment,
                  body);

                mail += mailEnd();

                cc = mergeMessage(getAddressList(context, process.getDefinition(), context.getCc(), "CC"),
                    assignment, p, false);
                bcc = mergeMessage(getAddressList(context, process.getDefinition(), context.getBcc(), "BCC"),
                    assignment, p, false);

                notify(context,
                        context.getPop3Server(),
                        p.Email,
                        cc,
                        bcc,
                        context.getNotifySender(),
                        "",
                        mergedText,
                        addTextOnly(mail),
                        assignment.getId(),
                        actDef.getFormAttachmentFormat()
                        );
            }
        }

        /// <summary>
        /// Tells the ProcessOwner performers that the assignment has no performer. body starts
        /// null, so the text always comes from the site's NoPerformerMessage default, and the
        /// reference section uses the context's reference URL directly instead of the activity's
        /// link options.
        /// </summary>
        private void noPerformerEvent(WFContext context, WFAssignment assignment)
        {
            WFProcess process = assignment.getProcess();
            string cc;
            string bcc;
            WFActivityDef actDef = process.getDefinition().getActivityDef(assignment.getInternalTag());

            // Get the performers.
            object[] theObjects = process.getPerformers(context, "ProcessOwner");

            string subject = context.getEmailExceptionSubject();

            string body = null;

            if (body == null || body.Length == 0)
            {
                body = getDefaultBody("NoPerformerMessage");
            }


            // Iterate over the performers. All these values are evaluated in
            // the context of the performer.
            foreach (Object theObject in theObjects)
            {
                IPerformer p = (IPerformer)theObject;

                String mergedText = mergeMessage(subject,
                           assignment, p, false);

                String mail = mailHeader(context.getStyles());
                _mobileClientText = body;
                _mobileClientText = mergeMessage(body, assignment, p, false);
                _mobileClientText = _mobileClientText.Replace("<br>", "\r\n");

                mail += mergeMessage(body,
                 assignment, p, true);
                mail += mailRef(context.getReferenceURL());

                mail += addProcessHistory(context, assignment,
                   body);

                mail += mailEnd();

                cc = mergeMessage(getAddressList(context, process.getDefinition(), context.getCc(), "CC"),
                    assignment, p, false);
                bcc = mergeMessage(getAddressList(context, process.getDefinition(), context.getBcc(), "BCC"),
                    assignment, p, false);

                notify(context,
                        context.getPop3Server(),
                        p.Email,
                        cc,
                        bcc,
                        context.getNotifySender(),
                        "",
                        mergedText,
                        addTextOnly(mail),
                        assignment.getId(),
                        actDef.getFormAttachmentFormat()
                        );
            }
        }

        /// <summary>
        /// Sends the activity's notification text to every performer of the activity, optionally
        /// delayed. The start time is now, unless the activity's override send delay names a
        /// process variable that yields a time, or the activity has a nonzero business-day send
        /// delay. The body is the activity's notification text with no site default, and attachment
        /// depends only on include-item because no approval links are added here.
        /// </summary>
        private void notificationEvent(WFContext context, WFAssignment assignment)
        {
            trace_logger.Entering();

            WFProcess process = assignment.getProcess();
            WFActivityDef actDef = process.getDefinition().getActivityDef(assignment.getInternalTag());
            if (logger.IsDebugEnabled) logger.Debug("Activity Def: {0}", actDef.ToString());
            int sendDelay = actDef.getSendDelay();
            DateTime startDate = DateTime.Now;

            // The override is text holding a bracketed variable name: getVariable takes its first
            // '[...]' token and the brackets are stripped before the lookup. Any exception from
            // the lookup is swallowed and treated as no value.
            string overrideSendDelay = actDef.getOverrideSendDelay();
            string sendFormat = actDef.getFormAttachmentFormat();
            bool haveOverridden = false;
            if (overrideSendDelay != null && overrideSendDelay.Length > 0)
            {
                logger.Info("Override Send Delay is non-null.");
                if (logger.IsDebugEnabled) logger.Debug("Override Send Delay: {0}", overrideSendDelay);

                // getVariable returns null when the text has no bracketed token; the lookup then
                // receives a null name inside the try.
                overrideSendDelay = getVariable(overrideSendDelay);
                string cleanedVariable = overrideSendDelay;

                if (cleanedVariable != null)
                {
                    cleanedVariable = cleanedVariable.Replace("[", "");
                    cleanedVariable = cleanedVariable.Replace("]", "");
                }

                // Allowed to be null.
                object varValue = null;
                try
                {
                    varValue = process.getVariable(cleanedVariable);
                }
                catch (Exception) { varValue = null; }

                if (logger.IsDebugEnabled) logger.Debug("Override Send Delay after replace: {0}", varValue);

                // The variable's type decides its meaning. A DateTime is the send time itself. A
                // string is tried first as a TimeSpan added to now, so '3' means three days and
                // '1.02:00:00' one day and two hours, then as an absolute date. Any other type,
                // such as an int 5, replaces the business-day send delay used below; a value that
                // fits none of these falls through to the activity's own delay.
                if (varValue != null)
                {
                    if (varValue is DateTime)
                    {
                        logger.Info("Type is DateTime.");
                        startDate = (DateTime)varValue;
                        haveOverridden = true;
                    }
                    else if (varValue is string)
                    {
                        logger.Info("Type is String.");
                        TimeSpan span;
                        try
                        {
                            logger.Info("About to parse the TimeSpan.");
                            span = TimeSpan.Parse((string)varValue);
                            logger.Info("Parsed the TimeSpan.");
                            startDate = startDate.Add(span);
                            haveOverridden = true;
                        }
                        catch (Exception)
                        {
                            logger.Info("Parsing the TimeSpan was unsuccessful.");

                            try
                            {
                                logger.Info("About to parse the DateTime.");
                                startDate = DateTime.Parse((string)varValue);
                                logger.Info("Parsed the DateTime.");
                                haveOverridden = true;
                            }
                            catch (Exception) { }
                        }
                    }
                    else
                    {
                        logger.Info("Type is not String or DateTime.  Trying numeric.");
                        try
                        {
                            sendDelay = Convert.ToInt32(varValue);
                        }
                        catch (Exception) { }
                    }
                }
            }

            // Business-day delay counted by WFDateTime from the current UTC time with the
            // context's configuration context, then localized. It is skipped when an override
            // already set the time, and a zero delay leaves the mail due now.
            if (!haveOverridden && sendDelay != 0)
            {
                SVConfigurationContext configurationContext = context.GetConfigurationContext();
                startDate = WFDateTime.addBusinessDays(DateTime.UtcNow, sendDelay,
                      configurationContext);

                startDate = _svDT.GetLocalizedTime(startDate);
            }

            // Recipients are all performers under the activity's performer key, not only the
            // assigned actor, and each receives an individually merged mail.
            object[] theObjects = process.getPerformers(context, actDef.getPerformer());

            String subject = context.getEmailNotificationSubject();

            String body = actDef.getNotification();

            foreach (Object theObject in theObjects)
            {
                IPerformer p = (IPerformer)theObject;

                String mergedText = mergeMessage(subject,
                           assignment, p, false);

                String mail = mailHeader(context.getStyles());
                _mobileClientText = body;
                _mobileClientText = mergeMessage(body, assignment, p, false);
                _mobileClientText = _mobileClientText.Replace("<br>", "\r\n");

                mail += mergeMessage(body,
                 assignment, p, true);
                mail += mailRef(assignment, context);
                mail += addProcessHistory(context, assignment,
                  body);

                mail += mailEnd();

                // The item triple and the form view stay empty and null unless include-item is on;
                // the triple has the same shape as in assignment mails.
                String includeItemUrl = "";
                string includeItemFormView = null;

                // Email Approval is invalid on this type of assignment.
                if (actDef.isIncludeItem())
                {
                    includeItemUrl =
                        "" + process.getDefinition().getContext2() + ";" + process.getDefinition().getContext() + ";" + process.getReferenceId();

                    includeItemFormView = actDef.getFormView();
                }

                string CC = mergeMessage(getAddressList(context, process.getDefinition(), context.getCc(), "CC"),
                        assignment, p, false);
                string BCC = mergeMessage(getAddressList(context, process.getDefinition(), context.getBcc(), "BCC"),
                        assignment, p, false);

                // Queued with the computed start time, so a delayed notification goes out when the
                // executor reaches that time.
                notify(context,
                       context.getPop3Server(),
                       p.Email,
                       CC,
                       BCC,
                       context.getNotifySender(),
                       "",
                       mergedText,
                       addTextOnly(mail),
                       startDate,
                       includeItemUrl,
                       includeItemFormView,
                       true,
                       assignment.getId(),
                       sendFormat
                       );
            }

            trace_logger.Exiting();
        }

        /// <summary>
        /// Sends a reminder for an assignment now, to its own performer only. Unlike the reminder
        /// queued by assignmentEvent it has no approval section and uses just the context and
        /// design CC lists; a null performer gives an empty To address.
        /// </summary>
        private void reminderEvent(WFContext context, WFAssignment assignment)
        {
            WFProcess process = assignment.getProcess();
            WFActivityDef actDef = process.getDefinition().getActivityDef(assignment.getInternalTag());
            IPerformer performer = process.getPerformerByKey(context, actDef.getPerformer(), assignment.getActor());

            // Now, all the !@#$%^&*() parts of the email.
            string subject = context.getEmailReminderSubject();
            subject = mergeMessage(subject, assignment, performer, false);

            String body = process.getDefinition().getReminderText();
            if (body == null || body.Length == 0)
            {
                body = getDefaultBody("ReminderMessage");
            }

            // Message for cell phones or blackberry
            _mobileClientText = body;
            _mobileClientText = mergeMessage(body, assignment, performer, false);
            _mobileClientText = _mobileClientText.Replace("<br>", "\r\n");

            // Message for normal HTML mail clients
            String mail = mailHeader(context.getStyles());

            mail += mergeMessage(body, assignment, performer, true);

            mail += mailRef(assignment, context);
            mail += addProcessHistory(context, assignment,
                  body);
            mail += mailEnd();

            string CC = mergeMessage(getAddressList(context, process.getDefinition(), context.getCc(), "CC"),
                    assignment, performer, false);
            string BCC = mergeMessage(getAddressList(context, process.getDefinition(), context.getBcc(), "BCC"),
                    assignment, performer, false);

            notify(context,
                   context.getPop3Server(),
                   (performer == null ? "" : performer.Email),
                   CC,
                   BCC,
                   context.getNotifySender(),
                   "",
                   subject,
                   addTextOnly(mail),
                   assignment.getId(),
                   actDef.getFormAttachmentFormat()
                   );
        }

        /// <summary>
        /// Sends the past-due mail for an assignment now. The body is merged once without markup
        /// and serves both as the text copy and, unchanged, as the HTML content, so it is not
        /// wrapped in its own table row as the other handlers' bodies are.
        /// </summary>
        private void pastDueEvent(WFContext context, WFAssignment assignment)
        {
            trace_logger.Entering();

            WFProcess process = assignment.getProcess();
            WFActivityDef actDef = process.getDefinition().getActivityDef(assignment.getInternalTag());
            IPerformer performer = process.getPerformerByKey(context, actDef.getPerformer(), assignment.getActor());

            // Now, all the !@#$%^&*() parts of the email.
            string subject = context.getEmailPastDueSubject();
            subject = mergeMessage(subject, assignment, performer, false);

            string body = process.getDefinition().getPastDueText();
            if (body == null || body.Length == 0)
            {
                body = getDefaultBody("PastDueMessage");
            }
            body = mergeMessage(body,
               assignment, performer, false);

            // Message for cell phones or blackberry
            _mobileClientText = body;
            _mobileClientText = _mobileClientText.Replace("<br>", "\r\n");

            // Message for normal HTML mail clients
            String mail = mailHeader(context.getStyles());

            mail += body;

            mail += mailRef(assignment, context);
            mail += addProcessHistory(context, assignment,
                  body);
            mail += mailEnd();

            string CC = mergeMessage(getAddressList(context, process.getDefinition(), context.getCc(), "CC"),
                    assignment, performer, false);
            string BCC = mergeMessage(getAddressList(context, process.getDefinition(), context.getBcc(), "BCC"),
                    assignment, performer, false);

            notify(context,
                   context.getPop3Server(),
                   performer.Email,
                   CC,
                   BCC,
                   context.getNotifySender(),
                   "",
                   subject,
                   addTextOnly(mail),
                   assignment.getId(),
                   actDef.getFormAttachmentFormat()
                   );

            trace_logger.Exiting();
        }

        /// <summary>
        /// Tells the process originator that the process was cancelled. The originator is the first
        /// performer of the Originator role on the event's own process field, while subject, body
        /// and history use the proc argument; fireEvents passes the same process for both. History
        /// here covers this process only, without child processes or the activity's history option.
        /// </summary>
        private void cancelEvent(WFContext context, WFProcess proc)
        {
            trace_logger.Entering();

            IPerformer originator = null;
            Object[] theObjects = getProcess().getPerformers(context,
                     "Originator");
            // With no originator the To address becomes empty; the mail is still queued.
            if (theObjects != null && theObjects.Length > 0)
            {
                originator = (IPerformer)theObjects[0];
            }

            string subject = rm.GetString("WFEvent.ProcessCancelled");
            // The localized subject is a format string receiving the process definition's name as
            // {0}.
            subject = string.Format(subject, proc.getDefinition().getName());

            string body = proc.getDefinition().getCancellationText();
            if (body == null || body.Length == 0)
            {
                body = getDefaultBody("CancelMessage");
            }

            // Merged without markup and inserted as it stands, so the body is not inside a table
            // row; the same text becomes the text copy.
            body = MergeMessage(body, proc, false);

            // Message for cell phones or blackberry
            _mobileClientText = body;

            String mail = mailHeader(context.getStyles());

            mail += body;

            mail += mailRef(context.getReferenceURL());
            mail += addProcessHistory(context, proc,
                  body);
            mail += mailEnd();

            // Empty CC and BCC here are replaced by the context's global lists inside notify.
            // Assignment id 0 and an empty format go into the service entry.
            notify(context,
                   context.getPop3Server(),
                   (originator == null ? "" : originator.Email),
                   "",
                   "",
                   context.getNotifySender(),
                   "",
                   subject,
                   addTextOnly(mail),
                   0,
                   ""
                   );

            trace_logger.Exiting();
        }

        private void AssignmentCancellationEvent(WFContext context, WFAssignment assignment)
        {
            // Tells an assignment's performer that the assignment was cancelled, only when the
            // activity asks for it. The body is always the site's CancellationMessage default,
            // merged without markup; a missing performer is logged as a warning and nothing is
            // queued.
            trace_logger.Entering();

            if (logger.IsDebugEnabled) logger.Debug("Assignment: {0}", assignment);

            WFActivityDef actDef = assignment.getProcess().getDefinition().getActivityDef(assignment.getInternalTag());

            // Send Assignments
            if (actDef.getSendCancellationEmail())
            {
                WFProcess process = assignment.getProcess();
                WFActivityDef actDef1 = process.getDefinition().getActivityDef(assignment.getInternalTag());
                IPerformer performer = process.getPerformerByKey(context, actDef1.getPerformer(), assignment.getActor());

                if (performer == null)
                {
                    logger.Warn("No Performer available");
                }
                else
                {
                    logger.Debug("Performer: {0}", performer);

                    string subject = context.getEmailCancellationSubject();
                    subject = mergeMessage(subject, assignment, performer, false);
                    string body = getDefaultBody("CancellationMessage");
                    body = mergeMessage(body,
                               assignment, performer, false);

                    // Message for cell phones or blackberry
                    _mobileClientText = body;

                    // Message for normal HTML mail clients
                    string htmlBody = mailHeader(context.getStyles());

                    htmlBody += body;

                    htmlBody += mailRef(context.getReferenceURL());
                    htmlBody += addProcessHistory(context, process,
                          body);
                    htmlBody += mailEnd();

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Subject: {0}", subject);
                        logger.Debug("Message: {0}", htmlBody);
                    }

                    string CC = mergeMessage(getAddressList(context, assignment.getProcess().getDefinition(), context.getCc(), "CC"),
                    assignment, performer, false);
                    string BCC = mergeMessage(getAddressList(context, assignment.getProcess().getDefinition(), context.getBcc(), "BCC"),
                        assignment, performer, false);

                    // The format is passed empty, so the activity's attachment format is not used
                    // for cancellation mails.
                    notify(context,
                        context.getPop3Server(),
                        performer.Email,
                        CC,
                        BCC,
                        context.getNotifySender(),
                        "",
                        subject,
                        addTextOnly(htmlBody),
                        assignment.getId(),
                        ""
                        );
                }
            }
            trace_logger.Exiting();
        }

        private void forceCompleteEvent(WFContext context, WFProcess proc)
        {
            // Tells the process originator that the process was forcibly approved or rejected.
            // ForcedApproval uses the ForcedApproval subject and ForcedApprovalMessage default;
            // every other type, which from fireEvents is the rejection type, uses the rejection
            // subject and ForceRejectionMessage. Bodies are merged with markup, so each arrives as
            // one table row, and CC and BCC are built from the context and design lists, unlike in
            // cancelEvent.
            trace_logger.Entering();

            IPerformer originator = null;
            Object[] theObjects = getProcess().getPerformers(context,
                     "Originator");
            if (theObjects != null && theObjects.Length > 0)
            {
                originator = (IPerformer)theObjects[0];
            }

            string subject = null;
            string body = null;

            if (getType() == WFEventType.ForcedApproval)
            {
                subject = rm.GetString("WFEvent.ForcedApproval");
                subject = string.Format(subject, proc.getDefinition().getName());

                body = getDefaultBody("ForcedApprovalMessage");
                body = MergeMessage(body, proc, true);
            }
            else
            {
                subject = rm.GetString("WFEvent.ForcedRejection");
                subject = string.Format(subject, proc.getDefinition().getName());

                body = getDefaultBody("ForceRejectionMessage");
                body = MergeMessage(body, proc, true);
            }

            // Message for normal HTML mail clients
            String mail = mailHeader(context.getStyles());

            // Message for cell phones or blackberry
            _mobileClientText = body;
            mail += body;

            mail += mailRef(context.getReferenceURL());
            mail += addProcessHistory(context, proc,
                  body);

            mail += mailEnd();

            // addTextOnly is applied once here, and the same result is logged and sent.
            mail = addTextOnly(mail);

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Subject: {0}", subject);
                logger.Debug("Message: {0}", mail);
            }

            string CC = MergeMessage(getAddressList(context, proc.getDefinition(), context.getCc(), "CC"), proc, false);
            string BCC = MergeMessage(getAddressList(context, proc.getDefinition(), context.getBcc(), "BCC"), proc, false);

            notify(context,
                   context.getPop3Server(),
                   originator.Email,
                   CC,
                   BCC,
                   context.getNotifySender(),
                   "",
                   subject,
                   mail,
                   0,
                   ""
                   );

            trace_logger.Exiting();
        }

        private void defaultPeriodEvent(WFContext context, WFAssignment assignment)
        {
            // Tells the assignment's performer that the default completion period applied, when
            // the activity asks for that mail. The subject resource receives the definition name
            // as {0} and the activity name as {1}; the body is the site's DefaultMessage default
            // with no definition override.
            WFProcess process = assignment.getProcess();
            WFActivityDef actDef = process.getDefinition().getActivityDef(assignment.getInternalTag());

            if (actDef.getSendDefaultApprovalEmail())
            {
                IPerformer performer = process.getPerformerByKey(context, actDef.getPerformer(), assignment.getActor());

                string subject = rm.GetString("WFEvent.DefaultCompletionApproval");
                subject = string.Format(subject, process.getDefinition().getName(), actDef.getName());

                string body = getDefaultBody("DefaultMessage");

                // Message for cell phones or blackberry
                _mobileClientText = body;
                _mobileClientText = mergeMessage(body, assignment, performer, false);
                _mobileClientText = _mobileClientText.Replace("<br>", "\r\n");

                String mail = mailHeader(context.getStyles());

                mail += mergeMessage(body, assignment, performer, true);

                mail += mailRef(assignment, context);
                mail += addProcessHistory(context, assignment,
                      body);
                mail += mailEnd();

                string CC = mergeMessage(getAddressList(context, process.getDefinition(), context.getCc(), "CC"),
                        assignment, performer, false);
                string BCC = mergeMessage(getAddressList(context, process.getDefinition(), context.getBcc(), "BCC"),
                        assignment, performer, false);

                notify(context,
                       context.getPop3Server(),
                       performer.Email,
                       CC,
                       BCC,
                       context.getNotifySender(),
                       "",
                       subject,
                       addTextOnly(mail),
                       assignment.getId(),
                       actDef.getFormAttachmentFormat()
                       );
            }
        }

        private string getVariable(string body)
        {
            // Returns the first bracketed token in body, brackets included, or null when there is
            // no '[' or no ']' after it. The token runs to the first ']' after that '[', so 'Dear
            // [Name], [x' gives '[Name]' and '[a[b]c]' gives '[a[b]'. Callers strip every bracket
            // from the token before the lookup.
            string variable = null;
            int start = body.IndexOf('[');
            if (start < 0)
            {
                return variable;
            }
            int end = body.IndexOf(']', start + 1);
            if (end < 0)
            {
                return variable;
            }
            variable = body.Substring(start, end - start + 1);
            return variable;
        }

        private string ReplaceFirst(string body, string variable, string value, ref int searchFrom)
        {
            // Replaces the occurrence of variable that starts at or after searchFrom and moves
            // searchFrom past the inserted value. Example: 'Hi [N]!' with '[N]' set to 'Bob' and
            // searchFrom 0 finds the token at 3, returns 'Hi Bob!' and sets searchFrom to 6. The
            // callers found the token in the suffix from searchFrom, so IndexOf never returns -1
            // here.
            int at = body.IndexOf(variable, searchFrom, StringComparison.Ordinal);
            searchFrom = at + value.Length;
            return body.Substring(0, at) + value + body.Substring(at + variable.Length);
        }

        private string addProcessHistory(WFContext context, WFAssignment assignment,
             string source
             )
        {
            // Builds history sections for the assignment's process and its child processes, or
            // returns '<br>' when the activity's history option is off. The parent's section comes
            // first, then one per child id from WFProcess.QueryChildIds in the order returned,
            // each rendered by the process overload under its own header.
            WFProcess process = assignment.getProcess();

            WFActivityDef actDef = process.getDefinition().getActivityDef(assignment.getInternalTag());

            if (!actDef.getHistoryOption())
            {
                return "<br>";
            }

            // Get the child processes.
            long[] childIds = WFProcess.QueryChildIds(context, Convert.ToString(process.getId()));
            List<WFProcess> processes = new List<WFProcess>();
            processes.Add(process);

            if (childIds != null && childIds.Length > 0)
            {
                for (int i = 0; i < childIds.Length; i++)
                {
                    // This will catch the parent and all its children.
                    processes.Add(WFProcess.fetch(context, childIds[i], _svDT));
                }
            }

            string historyLinks = "";

            for (int i = 0; i < processes.Count; i++)
            {
                // Each link is just watermarked with the source, not the
                // existing history links.
                historyLinks += addProcessHistory(context, processes[i], source);
            }

            return historyLinks;
        }

        private string addProcessHistory(WFContext context, WFProcess proc,
             string source
             )
        {
            // Renders one process's history: a header with the localized title and the process
            // name, then a details row and a comment row for each shown assignment from
            // WFAssignment.QueryByProcessId. Auto-approved assignments are skipped unless the
            // context includes them; only Approval, Activity and top-level Start steps (block id
            // -1) appear, and only when their performer resolves. A process with no assignments
            // still yields the header rows.
            trace_logger.Entering();

            string body;
            body = source;

            string history = "";
            history =
            "<TR>\r\n" +
            "    <TD class=ms-notif-header colSpan=4 height=1>" +
            rm.GetString("WFEvent.HistorySection") + " : <i>" + proc.getName() + "</i></TD></TR>" +
            "<TR><TD class=ms-notif-detail colSpan=4 height=1>&nbsp;</TD></TR>\r\n";

            string dateLabel = null;

            WFActivityDef actDef = null;

            Object[] theObjects = WFAssignment.QueryByProcessId(context,
                proc.getId(), false, _svDT);

            if (theObjects != null)
            {
                body = body + "\n" + rm.GetString("WFEvent.History");

                foreach (Object theObject in theObjects)
                {
                    WFAssignment assign = (WFAssignment)theObject;

                    if (context.isIncludeAutoApproved() || !assign.getAutoApproved())
                    {
                        // The label of the last column follows the status: completion, approval or
                        // rejection date, and a general disposition label for any other state.
                        switch (assign.getStatus())
                        {
                            case WFAssignmentState.Completed:
                                dateLabel = rm.GetString("WFEvent.CompletionDate");
                                break;
                            case WFAssignmentState.Approved:
                                dateLabel = rm.GetString("WFEvent.Approved Date");
                                break;
                            case WFAssignmentState.Rejected:
                                dateLabel = rm.GetString("WFEvent.RejectionDate");
                                break;
                            default:
                                dateLabel = rm.GetString("WFEvent.DispositionDate");
                                break;
                        }


                        actDef =
                            proc.getDefinition().getActivityDef(assign.getInternalTag());
                        if (actDef.getType() == WFActivityType.Approval
                        || actDef.getType() == WFActivityType.Activity || (actDef.getType() == WFActivityType.Start && actDef.getBlockID() == -1)
                        )
                        {
                            history += "<TR>";

                            IPerformer performer =
                                proc.getPerformerByKey(context, actDef.getPerformer(), assign.getActor());

                            if (performer != null)
                            {
                                string assignedDateLocal = _svDT.GetLocalizedTime(assign.getAssignedDate(), "");

                                history +=
                                   "<TD vAlign=top class=ms-notif-detail height=1>" +
                                   "<b>" + performer.PerformerDefName + ": </b>" + performer.FullName + "</TD>\r\n";

                                history +=
                                   "<TD vAlign=top class=ms-notif-detail height=1><b>" +
                                   "Status: </b>" + assign.getStatusText() + "</TD>\r\n";

                                history +=
                                   "<TD vAlign=top class=ms-notif-detail height=1><b>" +
                                   "Assigned Date: </b>" + assignedDateLocal + "</TD>\r\n";

                                // A completed date in year 1 is DateTime's default and means not
                                // yet completed, so the label is shown with no date.
                                if (assign.getCompletedDate().Year > 1)
                                {
                                    string completedDateLocal = _svDT.GetLocalizedTime(assign.getCompletedDate(), "");

                                    history +=
                                       "<TD vAlign=top class=ms-notif-detail height=1>" +
                                       "<b>" + dateLabel + "</b>" + completedDateLocal + "</TD>\r\n";
                                }
                                else
                                {
                                    history +=
                                       "<TD vAlign=top class=ms-notif-detail height=1><b>" +
                                       dateLabel + " </b></TD>\r\n";
                                }

                                history += "</TR>\r\n";


                                // The note is HTML-encoded before line breaks become '<br>', so
                                // its own '<' and '&' show as text while its breaks still render;
                                // CRLF is replaced before lone CR and LF so it yields one break,
                                // not two.
                                string comment = "<b>" + rm.GetString("WFEvent.Comment") + " </b>" +
                                    System.Web.HttpUtility.HtmlEncode(assign.getNote());
                                comment = comment.Replace("\r\n", "<br>");
                                comment = comment.Replace("\r", "<br>");
                                comment = comment.Replace("\n", "<br>");

                                history +=
                                   "<TR><TD vAlign=top class=ms-notif-detail colSpan=4 height=1>\r\n" +
                                   comment + "</TD></TR>" +
                                   "<TR><TD vAlign=top class=ms-notif-detail colSpan=4 height=1>&nbsp;</TD></TR>\r\n";
                            }
                        }
                    }
                }
            }

            trace_logger.Exiting();

            return history;
        }

        private string ReplaceFormatFunction(Match m)
        {
            // MatchEvaluator for $Format calls. Group 1 is the quoted format string and group 2
            // the variable name, with one leading '[' and one trailing ']' removed. The value
            // comes from the variables field, which the merge method sets just before the regex
            // runs. Example: format '0.00' on 3.14159 gives '3.14' with the current culture's
            // separator; a null value, a failed lookup or a bad format leaves the whole
            // $Format(...) text unchanged.
            trace_logger.Entering();

            string s = null;

            // Get the format string and the variable to format.
            string format = m.Groups[1].ToString();
            string variable = m.Groups[2].ToString();

            // Clean the variable.
            if (variable.StartsWith("["))
            {
                variable = variable.Substring(1);
            }
            if (variable.EndsWith("]"))
            {
                variable = variable.Substring(0, variable.Length - 1);
            }

            try
            {
                // Get the value of the variable and format it.
                object value = variables.GetNativeVariable(variable);
                if (value != null)
                {
                    // Building '{0:' + format + '}' lets any .NET format specifier apply; a format
                    // containing braces makes String.Format throw, and the catch puts the original
                    // text back.
                    s = String.Format("{0:" + format + "}", value);
                }
                else
                {
                    // Substitute the match's value back into the output.
                    s = m.Groups[0].ToString();
                }
            }
            catch (Exception e)
            {
                logger.Warn("Exception thrown (continuing): {0}", e.ToString());

                s = m.Groups[0].ToString();
            }

            if (logger.IsDebugEnabled) logger.Debug("Return: {0}", s);

            trace_logger.Exiting();

            return s;
        }

        private string MergeMessage(string theSource,
                WFProcess theProcess, bool wrapWithMarkup)
        {
            // Process-level merge for cancellation and forced-completion mails, which have no
            // assignment or performer. It fills [$Process.Name] and [$ProcessDefinition.Name],
            // decodes &quot; and &amp;, resolves every other bracketed token from the process's
            // variables, applies $Format calls, turns line breaks into '<br>' and, if asked, wraps
            // the result in one table row. Bracketed text with no matching variable is removed, so
            // '[Draft]' disappears unless a Draft variable exists.
            trace_logger.Entering();

            if (logger.IsDebugEnabled) logger.Debug("Source: {0}", theSource);

            string body;

            body = theSource;
            body = body.Replace("[$Process.Name]", theProcess.getName());
            body = body.Replace("[$ProcessDefinition.Name]", theProcess.getDefinition().getName());
            body = body.Replace("&quot;", "\"");
            body = body.Replace("&amp;", "&");

            string variable = null;

            // getVariable returns the first bracketed token not yet merged. That occurrence is
            // replaced with the value or an empty string and the search resumes after the
            // inserted text, so the loop ends. An unclosed "[" stops the loop and stays in the text.
            int searchFrom = 0;
            while ((variable = getVariable(body.Substring(searchFrom))) != null)
            {
                string cleanedVariable = variable;

                if (cleanedVariable != null)
                {
                    cleanedVariable = cleanedVariable.Replace("[", "");
                    cleanedVariable = cleanedVariable.Replace("]", "");
                }

                // Allowed to be null.
                object varValue = null;
                try
                {
                    varValue = theProcess.getVariable(cleanedVariable);
                }
                catch (Exception) { varValue = null; }

                if (varValue != null)
                {
                    // With markup the value is HTML-encoded; without it the raw text goes in, as
                    // used for subjects, address lists and text copies.
                    body = ReplaceFirst(body, variable, wrapWithMarkup
                        ? System.Web.HttpUtility.HtmlEncode(varValue.ToString())
                        : varValue.ToString(), ref searchFrom);
                }
                else
                {
                    body = ReplaceFirst(body, variable, "", ref searchFrom);
                }
            }

            // Has to be set before the regex below, since ReplaceFormatFunction reads values only
            // through this field.
            variables = theProcess;

            // Process any $Format functions in the string. The idea of this function is given a variable name
            // and a format string use the function to apply that formatting to the variable's value.
            // e.g. $Format("YYYY MM DD", [d] )
            // or  $Format("mm/dd/yyyy", [Today])
            string formatFindPattern = @"\$Format\([\s]*\""([^\""]+)\""[\s]*,[\s]*([\[]?[^\]\)]+[\]]?)[\s]*\)";
            // Example: '$Format("0.00", Rate)' matches with group 1 '0.00' and group 2 'Rate';
            // text with no match is left untouched.
            if (System.Text.RegularExpressions.Regex.IsMatch(body, formatFindPattern))
            {
                body = System.Text.RegularExpressions.Regex.Replace(body, formatFindPattern,
                    new MatchEvaluator(ReplaceFormatFunction));
            }

            // CRLF is replaced before lone CR and LF so a Windows line break becomes one '<br>'
            // rather than two.
            body = body.Replace("\r\n", "<br>");
            body = body.Replace("\r", "<br>");
            body = body.Replace("\n", "<br>");

            if (wrapWithMarkup)
            {
                body = "<TR><TD vAlign=top class=ms-notif-detail colSpan=4 height=1>"
                        + body +
                        "</TD></TR>";
            }

            trace_logger.Exiting();

            return body;
        }

        private string mergeMessage(string source,
               WFAssignment assignment, IPerformer performer, bool wrapWithMarkup)
        {
            // Top-level form of the assignment merge: the caller's text is wrapped when asked, and
            // the activity description substituted into it is merged as an inner, unwrapped call.
            return mergeMessage(source, assignment, performer, wrapWithMarkup, true);
        }

        private string mergeMessage(string source,
                WFAssignment assignment, IPerformer performer, bool wrapWithMarkup, bool topLevel)
        {
            // Assignment-level merge for subjects, bodies and address lists; a null source returns
            // an empty string. When the text contains '[$', the pseudo-variables for activity
            // name, description, actor, dates, process name and definition name are filled first.
            // Then entities are decoded, every other bracketed token is replaced from the
            // process's variables or removed, $Format calls run and line breaks become '<br>'.
            // Only a top-level call with wrapWithMarkup wraps the result in a table row.
            trace_logger.Entering();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Source: {0}", source);
                logger.Debug("Assignment: {0}", assignment);
                logger.Debug("Performer: {0}", performer);
                logger.Debug("Wrap with markup: {0}", wrapWithMarkup);
                logger.Debug("Top level: {0}", topLevel);
            }

            string body;

            body = source;

            string variable = null;

            if (source == null)
            {
                logger.Info("BRANCH: Source was null.");

                return "";
            }

            WFProcess process = assignment.getProcess();
            WFActivityDef actDef = process.getDefinition().getActivityDef(assignment.getInternalTag());

            // Without '[$' none of the pseudo-variable replacements can match, so they are
            // skipped.
            bool hasPseudoVariable = (body.IndexOf("[$") != -1);

            if (hasPseudoVariable)
            {
                logger.Info("BRANCH: Contains pseudo-variable.");
                body = body.Replace("[$Activity.Name]", actDef.getName());
            }

            string actDesc = actDef.getDesc();

            // The activity description is itself a template. The top-level call merges it once
            // with topLevel false, which resolves its variables with the same encoding choice but
            // without a row wrapper, and that inner call does not recurse again. A null
            // description becomes an empty string.
            if (topLevel)
            {
                logger.Info("BRANCH: Top level is true.");
                actDesc = mergeMessage(actDesc,
                          assignment, performer, wrapWithMarkup, false);
            }

            if (hasPseudoVariable)
            {
                logger.Info("BRANCH: Contains pseudo.");

                logger.Info("About to replace [$Activity.Description].");
                body = body.Replace("[$Activity.Description]", actDesc);

                // The actor falls back from full name to name to email, taking the first that is
                // non-empty; with no performer or no usable value the placeholder is removed.
                if (performer != null && performer.FullName != null && performer.FullName.Length > 0)
                {
                    logger.Info("BRANCH: Full name is non-null.");
                    logger.Info("About to replace [$Activity.Actor].");
                    body = body.Replace("[$Activity.Actor]", performer.FullName);
                }
                else if (performer != null && performer.Name != null && performer.Name.Length > 0)
                {
                    logger.Info("BRANCH: Name is non-null.");
                    logger.Info("About to replace [$Activity.Actor].");
                    body = body.Replace("[$Activity.Actor]", performer.Name);
                }
                else if (performer != null && performer.Email != null && performer.Email.Length > 0)
                {
                    logger.Info("BRANCH: Email is non-null.");
                    logger.Info("About to replace [$Activity.Actor].");
                    body = body.Replace("[$Activity.Actor]", performer.Email);
                }
                else
                {
                    logger.Info("BRANCH: Replacing with empty string.");
                    logger.Info("About to replace [$Activity.Actor].");
                    body = body.Replace("[$Activity.Actor]", "");
                }

                DateTime dueDate = assignment.getDueDate();
                DateTime assignedDate = assignment.getAssignedDate();
                DateTime completedDate = assignment.getCompletedDate();

                //Convert the Date and time with the time zone
                string dueDateLocal = _svDT.GetLocalizedTime(dueDate, "");
                string assignedDateLocal = _svDT.GetLocalizedTime(assignedDate, "");

                logger.Info("About to replace [$Activity.DueDate].");
                body = body.Replace("[$Activity.DueDate]",
                    dueDateLocal);

                logger.Info("About to replace [$Activity.AssignedDate].");
                body = body.Replace("[$Activity.AssignedDate]",
                    assignedDateLocal);

                // A completed date of year 1 is the unset DateTime default, so the placeholder
                // becomes ' Not Completed ', spaces included.
                if (completedDate.Year > 1)
                {
                    logger.Info("BRANCH: Year is valid.");

                    string completedDateLocal = _svDT.GetLocalizedTime(completedDate, "");

                    logger.Info("About to replace [$Activity.CompletedDate].");
                    body = body.Replace("[$Activity.CompletedDate]", completedDateLocal);
                }
                else
                {
                    logger.Info("BRANCH: Not completed yet.");

                    logger.Info("About to replace [$Activity.CompletedDate].");
                    body = body.Replace("[$Activity.CompletedDate]", " Not Completed ");
                }

                // Process and definition names are filled here too, so these two pseudo-variables
                // work in assignment mails as in process mails.
                logger.Info("About to replace [$Process.Name].");
                body = body.Replace("[$Process.Name]", process.getName());

                logger.Info("About to replace [$ProcessDefinition.Name].");
                body = body.Replace("[$ProcessDefinition.Name]", process.getDefinition().getName());
            }

            logger.Info("About to replace &quot;.");
            // Entities are decoded before variable lookup so that quoted $Format arguments stored
            // as "&quot;" still match the pattern.
            body = body.Replace("&quot;", "\"");

            logger.Info("About to replace &amp;.");
            body = body.Replace("&amp;", "&");

            logger.Info("About to process variables.");
            // Same token loop as in MergeMessage: each '[...]' token from searchFrom on is looked
            // up by its name without brackets; a found value replaces it and anything else removes
            // it. An unknown pseudo-variable such as '[$Other]' is handled the same way and
            // vanishes unless a variable named '$Other' exists.
            int searchFrom = 0;
            while ((variable = getVariable(body.Substring(searchFrom))) != null)
            {
                string cleanedVariable = variable;

                if (cleanedVariable != null)
                {
                    cleanedVariable = cleanedVariable.Replace("[", "");
                    cleanedVariable = cleanedVariable.Replace("]", "");
                }

                // Allowed to be null.
                object varValue = null;
                try
                {
                    varValue = process.getVariable(cleanedVariable);
                }
                catch (Exception) { varValue = null; }

                if (varValue != null)
                {
                    body = ReplaceFirst(body, variable, wrapWithMarkup
                        ? System.Web.HttpUtility.HtmlEncode(varValue.ToString())
                        : varValue.ToString(), ref searchFrom);
                }
                else
                {
                    body = ReplaceFirst(body, variable, "", ref searchFrom);
                }
            }

            logger.Info("Processed variables.");

            // Points the $Format lookup at this process; it stays set after the call until the
            // next merge overwrites it.
            variables = process;

            // Process any $Format functions in the string. The idea of this function is given a variable name
            // and a format string use the function to apply that formatting to the variable's value.
            // e.g. $Format("YYYY MM DD", [d] )
            // or  $Format("mm/dd/yyyy", [Today])            
            string formatFindPattern = @"\$Format\([\s]*\""([^\""]+)\""[\s]*,[\s]*([\[]?[^\]\)]+[\]]?)[\s]*\)";
            if (Regex.IsMatch(body, formatFindPattern))
            {
                body = Regex.Replace(body, formatFindPattern,
                    new MatchEvaluator(ReplaceFormatFunction));
            }

            body = body.Replace("\r\n", "<br>");
            body = body.Replace("\r", "<br>");
            body = body.Replace("\n", "<br>");

            string retVal = body;

            // Inner merges of the activity description return unwrapped text, so the description
            // lands inside the outer call's single row.
            if (wrapWithMarkup)
            {
                if (topLevel)
                {
                    retVal = "<TR><TD vAlign=top class=ms-notif-detail colSpan=4 height=1>"
                            + body +
                            "</TD></TR>";
                }
            }

            if (logger.IsDebugEnabled) logger.Debug("Return: {0}", retVal);
            trace_logger.Exiting();

            return retVal;
        }

        private string addTextOnly(string htmlBody)
        {
            // Chooses the body notify receives from the event's formatting type. Html sends the
            // HTML; Text sends the current _mobileClientText, or the HTML if that is empty;
            // HtmlAndText sends the text, a '>>>>>Alternative Seperator<<<<<' line and the HTML,
            // or just the HTML if the text is empty. Any other type value sends the HTML. The text
            // comes from the field, so this runs after the handler set that text for the same
            // mail.
            string retVal = htmlBody;

            switch (_emailFormattingType)
            {
                case WFEmailFormattingType.Html:
                    retVal = htmlBody;
                    break;
                case WFEmailFormattingType.Text:
                    if (_mobileClientText != null && _mobileClientText.Length > 0)
                    {
                        retVal = _mobileClientText;
                    }

                    break;
                case WFEmailFormattingType.HtmlAndText:
                    if (_mobileClientText != null && _mobileClientText.Length > 0)
                    {
                        retVal = _mobileClientText + "\r\n" +
                            ">>>>>Alternative Seperator<<<<<" +
                            "\r\n" + htmlBody;
                    }

                    break;
            }

            return retVal;
        }

        public static void fireEvents(WFContext context)
        {
            // Entry point: handles every event queued on the context and then clears the queue.
            // One global configuration is read per call from the context's configuration context
            // and given to each event together with the approval address. A handler that throws
            // ends the loop, and clearEvents is then not called.
            trace_logger.Entering();

            Object[] events = context.getEvents();
            String emailApproverAddress = "";

            //Get the global configuration service for the site
            SVConfigurationContext configurationContext = context.GetConfigurationContext();
            IGlobalConfiguration configuration = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(configurationContext);

            //get the email address from the global config
            emailApproverAddress = configuration.GetValue("EMailApprovalAddress");

            // Every element of getEvents is cast to WFEvent; an element of another type throws
            // InvalidCastException.
            foreach (WFEvent wfEvent in events)
            {
                // Set the global configuration
                wfEvent.SetConfiguration(configuration);
                wfEvent.SetConfigurationContext(configurationContext);

                WFAssignment assignment = wfEvent.getAssignment();
                WFProcess process = wfEvent.getProcess();

                wfEvent.setEmailApprover(emailApproverAddress);

                switch (wfEvent.getType())
                {
                    case WFEventType.Assignment:

                        // Only send the assignment email when the step asks for it.
                        WFActivityDef actDef = assignment.getProcess().getDefinition().getActivityDef(assignment.getInternalTag());

                        // The immediate assignment mail needs both the definition's
                        // assign-by-email flag and the step's send-assignment flag; the reminder
                        // and past-due mails inside assignmentEvent are queued either way.
                        wfEvent.assignmentEvent(
                                   context,
                                   assignment,
                                   ((assignment.getProcess().getDefinition().isAssignByEmail()) && actDef.getSendAssignmentEmail())
                                   );
                        // Runs after the assignment's mails for every assignment event and
                        // schedules auto-approval whenever the step has a positive default period.
                        wfEvent.SetAutoApproval(context, assignment);
                        break;

                    case WFEventType.Notify:
                        wfEvent.notificationEvent(context, assignment);
                        break;

                    case WFEventType.Blocked:
                        wfEvent.blockedEvent(context, assignment);
                        break;

                    case WFEventType.Reminder:
                        wfEvent.reminderEvent(context, assignment);
                        break;

                    case WFEventType.PastDue:
                        wfEvent.pastDueEvent(context, assignment);
                        break;

                    case WFEventType.NoPerformer:
                        wfEvent.noPerformerEvent(context, assignment);
                        break;

                    case WFEventType.DefaultCompletion:
                        wfEvent.defaultPeriodEvent(context, assignment);
                        break;

                    // Process-level events use the event's process field; an event built with the
                    // assignment constructor would give these handlers a null process.
                    case WFEventType.Cancellation:
                        wfEvent.cancelEvent(context, process);
                        break;

                    case WFEventType.AssignmentCancellation:
                        wfEvent.AssignmentCancellationEvent(context, assignment);
                        break;

                    case WFEventType.ForcedApproval:
                    // Both forced outcomes share one handler, which reads the event type to pick
                    // the wording.
                    case WFEventType.ForcedRejetion:
                        wfEvent.forceCompleteEvent(context, process);
                        break;
                }
            }

            trace_logger.Exiting();

            // Empties the context's event list once every event was handled; event types without a
            // case above produce no mail but are cleared too.
            context.clearEvents();
        }

        public void setType(WFEventType type)
        {
            _type = type;
        }

        public void setTag(int tag)
        {
            _tag = tag;
        }

        public void setAssignment(WFAssignment assign)
        {
            _assignment = assign;
        }

        /// <summary>
        /// Only cancelEvent and forceCompleteEvent use the process field; assignment-based handlers
        /// reach the process through the assignment.
        /// </summary>
        public void setProcess(WFProcess process)
        {
            _process = process;
        }

        public WFAssignment getAssignment()
        {
            return _assignment;
        }

        public WFProcess getProcess()
        {
            return _process;
        }

        public WFEventType getType()
        {
            return _type;
        }

        public int getTag()
        {
            return _tag;
        }

        public string getEmailApprover()
        {
            return _EMailApprovalAddress;
        }

        public void setEmailApprover(string EMailApprovalAddress)
        {
            _EMailApprovalAddress = EMailApprovalAddress;
        }

        public static void notify(WFContext context,
                string server,
                string to,
                string cc,
                string bcc,
                string from,
                string replyTo,
                string subject,
                string body,
                string attachDoc,
                string theFormView,
                bool theIncludeAttachments,
                long theAssignmentId,
                string theFormat
                        )
        {
            // Queues with the current local time as start, passing the attachment, form view and
            // include-attachments arguments through.
            notify(context, server, to, cc, bcc, from, replyTo, subject, body,
             DateTime.Now, attachDoc, theFormView, theIncludeAttachments, theAssignmentId, theFormat);
        }

        public static void notify(WFContext context,
                string server,
                string to,
                string cc,
                string bcc,
                string from,
                string replyTo,
                string subject,
                string body,
                long theAssignmentId,
                string theFormat               
                )
        {
            // Shortest form: starts now, no attachment, a null form view and attachments included.
            notify(context, server, to, cc, bcc, from, replyTo, subject, body,
              DateTime.Now, "", null, true, theAssignmentId, theFormat);
        }

        public static void notify(WFContext context,
                string server,
                string to,
                string cc,
                string bcc,
                string from,
                string replyTo,
                string subject,
                string body,
                DateTime theStartDateTime,
                long theAssignmentId,
                string theFormat
                )
        {
            // Delayed form: the given start time, no attachment, a null form view and attachments
            // included.
            notify(context, server, to, cc, bcc, from, replyTo, subject,
               body, theStartDateTime, "", null, true, theAssignmentId, theFormat);
        }

        public static void notify(WFContext context,
                string server,
                string to,
                string cc,
                string bcc,
                string from,
                string replyTo,
                string subject,
                string body,
                DateTime theStartDateTime,
                string attachDoc,
                string theFormView,
                bool theIncludeAttachments,
                long theAssignmentId,
                string theFormat
                )
        {
            // Queues one email as a service entry rather than sending it. SMTP settings come from
            // the context with nulls replaced, the implementation defaulting to 'dotnet' and the
            // rest to empty strings; empty CC or BCC is replaced by the context's global list. The
            // mail is written as an XML document whose root element selects the executor and
            // inserted with theStartDateTime, the 'sendemail' type and the assignment id.
            trace_logger.Entering();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Server: {0}", server);
                logger.Debug("To: {0}", to);
                logger.Debug("Cc: {0}", cc);
                logger.Debug("Bcc: {0}", bcc);
                logger.Debug("From: {0}", from);
                logger.Debug("Reply To: {0}", replyTo);
                logger.Debug("Subject: {0}", subject);
                logger.Debug("Body: {0}", body);
                logger.Debug("Start Date: {0}", theStartDateTime);
                logger.Debug("Attach Doc: {0}", attachDoc);
                logger.Debug("Form View: {0}", theFormView);
                logger.Debug("Include Attachments: {0}", theIncludeAttachments);
                logger.Debug("Assignment Id: {0}", theAssignmentId);
            }

            try
            {
                string theSmtpImplementation = context.GetSmtpImplementation();
                string theSmtpAuthMethod = context.GetSmtpAuthMethod();
                string theSmtpLoginDomain = context.GetSmtpLoginDomain();
                string theSmtpUsername = context.GetSmtpUsername();
                string theSmtpPassword = context.GetSmtpPassword();
                Int32 theSmtpPort = context.GetSmtpPort();

                if (theSmtpImplementation == null)
                {
                    theSmtpImplementation = "dotnet";
                }

                if (theSmtpAuthMethod == null)
                {
                    theSmtpAuthMethod = "";
                }

                if (theSmtpLoginDomain == null)
                {
                    theSmtpLoginDomain = "";
                }

                if (theSmtpUsername == null)
                {
                    theSmtpUsername = "";
                }

                if (theSmtpPassword == null)
                {
                    theSmtpPassword = "";
                }

                //Check if the cc list from the WF configuration is empty - if it is use the global list
                if (cc == null || cc.Length.Equals(0))
                {
                    // Most handlers already start their lists from these same context lists;
                    // cancelEvent passes empty strings and gets the global lists here.
                    cc = context.getCc();
                }
                //Check if the bcc list from the WF configuration is empty - if it is use the global list
                if (bcc == null || bcc.Length.Equals(0))
                {
                    bcc = context.getBcc();
                }

                // This section builds the Workflow Services Service XML.
                StringWriter strWriter = new StringWriter();
                XmlTextWriter mailXML = new XmlTextWriter(strWriter);
                mailXML.WriteStartDocument();

                // The element name selects the executor type: "ZenteVex.Service." plus the element
                // name is queued.
                String element = "SendEmailExecutor"; 

                // Only the exact lowercase values 'chilkat' and 'sharepoint' change the root
                // element; any other value, the 'dotnet' default included, keeps
                // SendEmailExecutor.
                if (theSmtpImplementation == "chilkat")
                {
                    logger.Info("BRANCH: SMTP implementation is chilkat.");
                    element = "SendEmailExecutorChilkatImpl";
                }
                else if (theSmtpImplementation == "sharepoint")
                {
                    logger.Info("BRANCH: SMTP implementation is sharepoint.");
                    element = "SendEmailExecutorSharePointImpl";
                }

                mailXML.WriteStartElement(element);
                mailXML.WriteAttributeString("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
                mailXML.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
                mailXML.WriteElementString("Server", server);
                mailXML.WriteElementString("To", to);
                mailXML.WriteElementString("From", from);

                // An empty reply-to falls back to the sender. replyTo must not be null, because
                // its Length is read directly; every caller in this class passes a string.
                if (replyTo.Length > 0)
                {
                    mailXML.WriteElementString("ReplyTo", replyTo);
                }
                else
                {
                    mailXML.WriteElementString("ReplyTo", from);
                }

                mailXML.WriteElementString("Subject", subject);
                mailXML.WriteElementString("Body", body);
                mailXML.WriteElementString("Attachment", attachDoc);
                mailXML.WriteElementString("FormView", theFormView);
                mailXML.WriteElementString("Cc", cc);
                mailXML.WriteElementString("Bcc", bcc);
                // bool.ToString gives 'True' or 'False', lowered here to 'true' or 'false', the
                // spelling XML schema booleans use.
                mailXML.WriteElementString("IncludeAttachments", theIncludeAttachments.ToString().ToLower());
                mailXML.WriteElementString("SmtpAuthMethod", theSmtpAuthMethod);
                mailXML.WriteElementString("SmtpLoginDomain", theSmtpLoginDomain);
                mailXML.WriteElementString("SmtpUsername", theSmtpUsername);
                mailXML.WriteElementString("SmtpPassword", theSmtpPassword);
                mailXML.WriteElementString("SmtpPort", theSmtpPort.ToString());
                mailXML.WriteElementString("Format", theFormat);
                mailXML.WriteElementString("HostName", context.getHost());
                mailXML.WriteEndElement();

                mailXML.WriteEndDocument();
                // Closing the XmlTextWriter flushes it into strWriter, so the XML text is complete
                // only after this call.
                mailXML.Close();

                string xml = strWriter.ToString();

                // The service entry is inserted through the context's own connection and
                // transaction.
                SVServiceContext theServiceContext = new SVServiceContext(context.getConn(), context.getTransaction());
                SVServiceUtility.InsertServiceEntry( theServiceContext, theStartDateTime, 
                    "sendemail", xml,
                    SVCoreUtility.ZenteVexAssemblyName, 
                    "ZenteVex.Service." + element,
                    theAssignmentId);
            }
            catch (Exception e)
            {
                // Any failure propagates to the caller, and the trace exit below is then skipped.
                throw e;
            }

            trace_logger.Exiting();
        }

        private void SetAutoApproval(WFContext context, WFAssignment assignment)
        {
            // Schedules an automatic approval when the assignment's step has a positive default
            // period. The run time is the due date plus that many business days as WFDateTime
            // counts them, using the configuration context fireEvents set, then localized. The
            // queued AutoApproveExecutor XML carries assignment and process ids, the numeric
            // activity type, the period, the reference, item and completion URLs (empty when
            // unavailable) and the site and web identifiers.
            WFProcess process = assignment.getProcess();

            WFActivityDef actDef = process.getDefinition().getActivityDef(assignment.getInternalTag());
            if (actDef.getDefaultPeriod() > 0)
            {
                string itemUrl = "";
                string postUrl = "";

                // Without a URL creator both URLs stay empty; with one, a null result is written
                // as empty as well.
                if (context.getUrlCreator() != null)
                {
                    itemUrl = (context.getUrlCreator().GetItemUrl(context, assignment));
                    postUrl = context.getUrlCreator().GetAssignmentCompletionUrl(context, assignment);
                }
                DateTime approveDate = WFDateTime.addBusinessDays(assignment.getDueDate(),
                        actDef.getDefaultPeriod(), configurationContext);
                approveDate = _svDT.GetLocalizedTime(approveDate);

                StringWriter strWriter = new StringWriter();
                XmlTextWriter approveXML = new XmlTextWriter(strWriter);
                approveXML.WriteStartDocument();

                approveXML.WriteStartElement("AutoApproveExecutor");
                approveXML.WriteAttributeString("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
                approveXML.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");

                approveXML.WriteElementString("AssignmentId", assignment.getId().ToString());
                approveXML.WriteElementString("ProcessId", process.getId().ToString());
                // The activity type is written as its underlying short number, not its name.
                approveXML.WriteElementString("Type", ((short)actDef.getType()).ToString());
                approveXML.WriteElementString("DefaultPeriod", actDef.getDefaultPeriod().ToString());
                approveXML.WriteElementString("HostName", context.getHost());
                approveXML.WriteElementString("ReferenceUrl",
                        context.getReferenceURL() != null ? context.getReferenceURL() : "");

                approveXML.WriteElementString("ItemUrl",
                        itemUrl != null ? itemUrl : "");

                approveXML.WriteElementString("AssignmentCompletionUrl",
                        postUrl != null ? postUrl : "");

                approveXML.WriteElementString("SiteGuid", process.getDefinition().getContext2());
                approveXML.WriteElementString("WebGuid", process.getDefinition().getContext());
                approveXML.WriteElementString("HostName", context.getHost());
                approveXML.WriteEndElement();

                approveXML.WriteEndDocument();
                approveXML.Close();


                string xml = strWriter.ToString();

                SVServiceContext theServiceContext = new SVServiceContext(context.getConn(), context.getTransaction());

                // Queued as type 'autoapprove' at approveDate under the assignment id.
                SVServiceUtility.InsertServiceEntry(theServiceContext, approveDate, "autoapprove", xml,
                    SVCoreUtility.ZenteVexAssemblyName, "ZenteVex.Service.AutoApproveExecutor", assignment.getId());
            }
        }

        public static void notifyIfAssignment(WFContext context, string server, string to, string cc,
                 string bcc, string from, string subject, string body, DateTime theStartDateTime, long theAssignmentId, int theType)
        {
            // Queues an email whose root element selects one of the SendEmailIfActiveAssignment
            // executors, carrying the assignment id and a caller type code; assignmentEvent uses 4
            // for past-due and 5 for reminders. Unlike notify, empty CC and BCC are not replaced
            // by the global lists, the reply-to is always the sender, there is no attachment, form
            // view or format, and no catch surrounds the work.
            string theSmtpImplementation = context.GetSmtpImplementation();
            string theSmtpAuthMethod = context.GetSmtpAuthMethod();
            string theSmtpLoginDomain = context.GetSmtpLoginDomain();
            string theSmtpUsername = context.GetSmtpUsername();
            string theSmtpPassword = context.GetSmtpPassword();
            Int32 theSmtpPort = context.GetSmtpPort();

            if (theSmtpImplementation == null)
            {
                theSmtpImplementation = "dotnet";
            }

            if (theSmtpAuthMethod == null)
            {
                theSmtpAuthMethod = "";
            }

            if (theSmtpLoginDomain == null)
            {
                theSmtpLoginDomain = "";
            }

            if (theSmtpUsername == null)
            {
                theSmtpUsername = "";
            }

            if (theSmtpPassword == null)
            {
                theSmtpPassword = "";
            }

            StringWriter strWriter = new StringWriter();
            XmlTextWriter sendXML = new XmlTextWriter(strWriter);
            String element = "SendEmailIfActiveAssignmentExecutor";

            // Same implementation switch as notify, selecting the chilkat or sharepoint variant of
            // this executor.
            if (theSmtpImplementation == "chilkat")
            {
                logger.Info("BRANCH: SMTP implementation is chilkat.");
                element = "SendEmailIfActiveAssignmentExecutorChilkatImpl";
            }
            else if (theSmtpImplementation == "sharepoint")
            {
                logger.Info("BRANCH: SMTP implementation is sharepoint.");
                element = "SendEmailIfActiveAssignmentExecutorSharePointImpl";
            }

            sendXML.WriteStartDocument();
            sendXML.WriteStartElement(element);
            sendXML.WriteAttributeString("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
            sendXML.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
            sendXML.WriteElementString("AssignmentId", theAssignmentId.ToString());
            sendXML.WriteElementString("Type", theType.ToString());
            sendXML.WriteElementString("Server", server);
            sendXML.WriteElementString("To", to);
            sendXML.WriteElementString("Cc", cc);
            sendXML.WriteElementString("Bcc", bcc);
            sendXML.WriteElementString("From", from);
            sendXML.WriteElementString("ReplyTo", from);
            sendXML.WriteElementString("Subject", subject);
            sendXML.WriteElementString("Body", body);
            sendXML.WriteElementString("SmtpAuthMethod", theSmtpAuthMethod);
            sendXML.WriteElementString("SmtpLoginDomain", theSmtpLoginDomain);
            sendXML.WriteElementString("SmtpUsername", theSmtpUsername);
            sendXML.WriteElementString("SmtpPassword", theSmtpPassword);
            sendXML.WriteElementString("SmtpPort", theSmtpPort.ToString());
            sendXML.WriteElementString("HostName", context.getHost());
            sendXML.WriteEndElement();
            sendXML.WriteEndDocument();
            sendXML.Close();

            string xml = strWriter.ToString();

            SVServiceContext theServiceContext = new SVServiceContext(context.getConn(), context.getTransaction());
            SVServiceUtility.InsertServiceEntry(theServiceContext, theStartDateTime, "sendemail", xml,
                SVCoreUtility.ZenteVexAssemblyName, 
                "ZenteVex.Service." + element, theAssignmentId);
        }

        private string getAddressList(WFContext context, WFProcessDef procDef, String value, String key)
        {
            // Get the email addresses. If the value is non-null use it.
            String addrs = value;

            // In case there isn't really a value from the context to use.
            if (addrs == null)
            {
                addrs = "";
            }

            //  If there are new addresses available from the XML design, append them.
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(procDef.getDesign(context));
                XmlNode root = doc.DocumentElement;
                // 'descendant::Process' searches below the document element only, so a root
                // element that is itself Process is not matched; the first match in document order
                // is used.
                XmlNode node = root.SelectSingleNode("descendant::Process");

                if (node != null && ((XmlElement)node).HasAttribute(key))
                {
                    if (addrs.Length > 0)
                    {
                        addrs += ",";
                    }

                    addrs += ((XmlElement)node).Attributes[key].Value;
                }
            }
            catch (XmlException e)
            {
                logger.WarnException(e.Message, e);
            }

            return addrs;
        }
    }
}

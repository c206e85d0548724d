/*
 * Builds the HTML for a SharePoint check-in, route or publish form for one list item. The
 * constructor stores the form type (defaulting to "checkin"), an optional full file URL, reference
 * id and configuration context. GetMarkup reads the current HTTP request and context web to find
 * the item, checks the caller's CancelCheckout permission and asks the workflow engine for a
 * routable. It then renders an item-information table, the participant's step selections and one
 * of two page layouts chosen by the type. The Markup property runs the same path with a null
 * transaction context.
 */
using System;
using System.Resources;
using System.Reflection;
using System.Web;
using System.Collections;
using HttpContext=System.Web.HttpContext;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;

using ZenteVex.Core;
using ZenteVex.Model;
using ZenteVex.SVCore;
using ZenteVex.View;

namespace ZenteVex.SharePoint.Impl
{
    public class FormMarkupSPImpl : FormMarkupCommon, IFormMarkup
    {
        private static SVLogger logger = SVLogManager.GetLogger(
            MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Second logger, named with a "Trace." prefix, used only for the Entering/Exiting calls
        /// around each method.
        /// </summary>
        private static SVLogger trace_logger = SVLogManager.GetLogger(
            "Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        private static SVLogger timer_logger = SVLogManager.GetLogger(
            "Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// When non-empty, GetMarkup resolves the item from this absolute URL and its own site/web
        /// instead of from the request's FileName in the context web.
        /// </summary>
        private string fullFileUrl;
        /// <summary>
        /// "route" selects the routing layout; "publish" drops the check-in/discard radio buttons;
        /// any other value, including the "checkin" default, gets the full check-in layout.
        /// </summary>
        private string type;
        /// <summary>
        /// Takes precedence over the request's ReferenceId parameter when non-empty.
        /// </summary>
        private string referenceId;
        private AttachmentDescriptor attachmentDescriptor;
        private bool showAssignments = true;
        /// <summary>
        /// Passed to the workflow engine and to the last-version-status lookup; separate from the
        /// per-call context GetMarkup builds from the web URL.
        /// </summary>
        private SVConfigurationContext configurationContext;

        /// <summary>
        /// A null or empty type becomes "checkin"; every other argument is stored unchanged.
        /// </summary>
        public FormMarkupSPImpl(string theType, string theFullFileUrl, string theReferenceId, bool theShowAssignments, SVConfigurationContext theConfigurationContext)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Type: {0}", theType);
                logger.Debug("FullFileUrl: {0}", theFullFileUrl);
                logger.Debug("ReferenceId: {0}", theReferenceId);
                logger.Debug("ShowAssignments: {0}", theShowAssignments);
            }
            type = theType;
            fullFileUrl = theFullFileUrl;
            if (type == null || type.Length == 0)
            {
                type = "checkin";
            }
            referenceId = theReferenceId;
            showAssignments = theShowAssignments;
            configurationContext = theConfigurationContext;
            trace_logger.Exiting();
        }

        /// <summary>
        /// Needs HttpContext.Current and a SharePoint context web, so it only works inside a
        /// SharePoint page request. Throws Exception with a localized message when the item cannot
        /// be found.
        /// </summary>
        public MarkupInfo GetMarkup(SVTransactionContext theTransactionContext)
        {
            trace_logger.Entering();

            // Localized labels and messages all come from the "ZenteVex.ZenteVex" resources
            // embedded in this assembly.
            ResourceManager markupResource = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

            String resultingMarkup = "";

            HttpContext current = HttpContext.Current;
            SPWeb web = SPControl.GetContextWeb(current);

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Web URL: {0}", web.Url);
            }

            IConfigurationFactory configFactory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
            // Configuration scoped to the current web's URL; it supplies
            // DocumentWorkspaceInheritance and CheckInExcludeColumns, and is also handed to the
            // participant renderer.
            SVConfigurationContext webConfigurationContext = new SVConfigurationContext(web.Url);
            IConfiguration config = configFactory.GetConfiguration(webConfigurationContext);

            // True when the requesting user holds CancelCheckout on this site and web. It decides
            // whether the comments box and check-in radio appear, and in check-in mode whether
            // process selection is replaced by SkipProcess.
            Boolean manageLists = false;
            // The user is read before elevation and passed only by login name, so the permission
            // check concerns the requester rather than the elevated account.
            SPUser user = web.CurrentUser;
            SVCoreUtility.RunWithElevatedPrivileges(delegate
            {
                using (RemoteInterfaceFactory factory = new RemoteInterfaceFactory())
                {
                    manageLists = factory.Loader.UserHasPermission(user.LoginName, SPBasePermissions.CancelCheckout, web.Site.ID, web.ID);
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Manage Lists: {0}", manageLists);
                    }
                }
            });

            InstanceFactory iFactory = InstanceFactory.GetInstance();
            IWorkflowEngine engine = (IWorkflowEngine)iFactory.GetClassInstance(typeof(IWorkflowEngine));

            // Falls back to the request's ReferenceId when none was given to the constructor; may
            // still end up null.
            String refId = referenceId;
            if (refId == null || refId.Length == 0)
            {
                refId = current.Request["ReferenceId"];
            }
            String fileName = current.Request["FileName"];
            long processDefinitionId = 0;
            // A missing or empty ProcessDefinitionId leaves 0; a non-numeric value makes
            // Convert.ToInt64 throw FormatException.
            if (current.Request["ProcessDefinitionId"] != null && current.Request["ProcessDefinitionId"].Length > 0)
            {
                processDefinitionId = Convert.ToInt64(current.Request["ProcessDefinitionId"]);
            }
            if (logger.IsDebugEnabled)
            {
                logger.Debug("FileName: {0}", fileName);
                logger.Debug("ProcessDefinitionId: {0}", processDefinitionId);
                logger.Debug("fullFileUrl: {0}", fullFileUrl);
            }

            SPListItem item = null;
            // webGuid and siteGuid stay null unless the full-URL branch runs, and webGuid being
            // non-null later selects the GetRoutable overload that takes site, web and workspace
            // ids.
            String webGuid = null;
            String siteGuid = null;
            // Defaults to the context web; the full-URL branch may replace it with the file's web.
            String docWorkspaceGuid = web.ID.ToString();
            if (fullFileUrl != null && fullFileUrl.Length > 0)
            {
                logger.Info("Using FullFileURL");
                // The site/web pair is disposed when this block ends, so every value needed later
                // is copied out as a string inside it.
                using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(fullFileUrl))
                {
                    SPSite site = pair.Site;
                    SPWeb temp = pair.Web;
                    Uri uri = new Uri(fullFileUrl);
                    String partialFileUrl = SPEncode.UrlDecodeAsUrl(uri.AbsolutePath);
                    // Cuts the web's server-relative path off the decoded absolute path. Example:
                    // "/sites/a/Docs/x.doc" with ServerRelativeUrl "/sites/a" removes 8 + 1
                    // characters, leaving "Docs/x.doc". For a root web "/" trims to "", so only
                    // the leading slash is removed.
                    partialFileUrl = partialFileUrl.Substring(temp.ServerRelativeUrl.TrimEnd('/').Length + 1);
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("AbsolutePath: {0}",SPEncode.UrlDecodeAsUrl(uri.AbsolutePath));
                        logger.Debug("ServerRelativeUrl: {0}", temp.ServerRelativeUrl);
                        logger.Debug("FileUrl: {0}", partialFileUrl);
                    }
                    SPFile file = temp.GetFile(partialFileUrl);
                    if (file != null && file.Exists)
                    {
                        item = file.Item;
                    }
                    else
                    {
                        // A file that does not exist under the resolved web is an error here;
                        // there is no fallback to the reference id in this branch.
                        String error = String.Format(markupResource.GetString("SharePoint.Impl.FormMarkupSPImpl.MissingUrl"), fullFileUrl);
                        throw new Exception(error);
                    }
                    siteGuid = site.ID.ToString();
                    webGuid = temp.ID.ToString();
                    // With the default "false", the document workspace is the file's own web; an
                    // affirmative setting keeps the context web inherited.
                    if (!SVUtility.IsAffirmative(config.GetValue("DocumentWorkspaceInheritance", "false")))
                    {
                        docWorkspaceGuid = temp.ID.ToString();
                    }
                }
            }
            else
            {
                logger.Info("Using FileName");
                //this hack is to strip out a full relative path - ie. "/2010_06/form.xsn" will 
                //become "form.xsn" to work around a bug in the checkout form server interface.
                //Only applies to a form library which would have a relative path.
                if (fileName != null && fileName.Length > 0)
                {
                    // Each pass drops everything up to and including the first slash, so only the
                    // text after the last slash remains. A one-character name such as "/" is left
                    // alone by the Length > 1 guard.
                    for (int index = fileName.IndexOf("/"); index > -1 && fileName.Length > 1; index = fileName.IndexOf("/"))
                    {
                        fileName = fileName.Substring(index + 1);
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Modified FileName: {0}", fileName);
                        }
                    }
                    // Looked up relative to the context web, not the web of any full URL.
                    SPFile file = web.GetFile(fileName);
                    if (file != null && file.Exists)
                    {
                        item = file.Item;
                    }
                    //Just in case we're a seemingly anonymous request with the same issue as above. Happens during forwards.
                    else if (refId != null && refId.Length > 0)
                    {
                        // Under the impersonator, a fresh site/web pair for the same URL finds the
                        // item by reference id. Its file is then re-fetched through the context
                        // web so the resulting item belongs to the caller's web objects.
                        using (IDisposable impersonator = SVUtility.GetSharePointImpersonator())
                        {
                            using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(web.Url))
                            {
                                SPListItem item2 = SVUtility.GetListItem(refId, pair.Web);
                                if (item2 != null)
                                {
                                    SPFile file2 = item2.File;
                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.Debug("File2 Url: {0}", file2.Url);
                                    }
                                    file = web.GetFile(file2.Url);
                                    item = file.Item;
                                }
                            }
                        }
                    }
                }
                // Last resort, also reached when FileName is empty: find the item by reference id
                // in the context web without impersonation.
                if (item == null && refId != null && refId.Length > 0)
                {
                    item = SVUtility.GetListItem(refId, web);
                }
            }
            if (item == null)
            {
                throw new Exception(markupResource.GetString("SharePoint.Impl.FormMarkupSPImpl.ItemNull"));
            }

            // The list's Title, not a URL, is what the engine receives as the list identifier.
            SPList theList = item.ParentList;
            String theListUrl = theList.Title;

            IRoutable routable = null;
            if (webGuid != null)
            {
                // Full-URL overload: carries the file's site and web ids, the chosen document
                // workspace id and the attachment descriptor.
                routable = engine.GetRoutable(theTransactionContext, null, theListUrl, refId, siteGuid, webGuid,
                                    processDefinitionId, docWorkspaceGuid, user.LoginName, attachmentDescriptor, configurationContext);
            }
            else
            {
                // Context-web overload: no site, web or workspace ids are sent.
                routable = engine.GetRoutable(theTransactionContext, null, theListUrl, refId, processDefinitionId, user.LoginName, null, configurationContext);
            }
            
            //Get excluded column names(column's internal name is expected)
            String excludedColumns = config.GetValue("CheckInExcludeColumns", "", web.Site.ID.ToString(), web.ID.ToString(), theList.ID.ToString());
            String[] excludedColumnsArray = excludedColumns.Split(new Char[] { ',' },StringSplitOptions.RemoveEmptyEntries);
            ArrayList excludeColumnList = new ArrayList(excludedColumnsArray);
            String stepsMarkup = "";
            // With no routable there are no steps to choose, so the section shows a not-found
            // message followed by the current-state markup.
            if (routable == null)
            {
                stepsMarkup = "<span>" + markupResource.GetString("FormMarkupSPImpl.NoProcessesFound") + "</span>";
                stepsMarkup += new CurrentStateSPImpl().Markup;
            }
            else
            {
                IWorkflowParticipant user2 = routable.Participant;
                // The participant must also implement IRenderable or this cast throws. The second
                // argument is true only in route mode.
                MarkupInfo participantMarkup = ((IRenderable)user2).GetMarkup(excludeColumnList, type == "route", webConfigurationContext);
                // HTML and script are joined into one string, so the script travels inside the
                // HTML; that is why the returned MarkupInfo has an empty script part.
                stepsMarkup = participantMarkup.Html + "\r\n" + participantMarkup.Javascript;
            }
            if (refId != null && refId.Length > 0)
            {
                resultingMarkup += "<input type=\"hidden\" name=\"ReferenceId\" value=\"" + HttpUtility.HtmlAttributeEncode(refId) + "\">";
            }

            IListDisplayNameMap listDisplayMap = (IListDisplayNameMap) InstanceFactory.GetInstance().GetClassInstance(typeof(IListDisplayNameMap));
            // The list's base template number selects which item field names the item.
            String columnName = listDisplayMap.GetDisplayName((int)theList.BaseTemplate);
            String columnDisplayName = columnName;
            // Only the label is localized; columnName stays "Title" for reading the field value.
            if ("Title".Equals(columnDisplayName))
            {
                columnDisplayName = markupResource.GetString("FormMarkupSPImpl.Title");
            }

            String columnValue = "";
            String columnUrl = "";
            // Two-column table of label/value rows describing the item; it is placed in the
            // item-information section of both layouts.
            String actionMarkup = "<table cellspacing=\"0\" cellpadding=\"0\" border=\"0\" width=\"100%\">";
            // An exact runtime-type comparison, so list classes derived from SPDocumentLibrary
            // take the list-item branch below.
            if (theList.GetType() == typeof(SPDocumentLibrary))
            {
                // The link is built from the context web URL plus the file's web-relative URL.
                columnUrl = SPEncode.UrlEncodeAsUrl(web.Url + "/" + item.File.Url);
                // An empty or missing name field collapses to a single row showing the file URL as
                // both link text and target.
                if (item[columnName] == null || ((String)item[columnName]).Length == 0)
                {
                    columnValue = item.File.Url;
                    actionMarkup += String.Format("<tr><td class=\"sv-formlabel\">" +
                        markupResource.GetString("Common.URLTitle") + "&nbsp;&nbsp;</td><td class=\"sv-formdata\"><a target=\"_blank\" href=\"{0}\">{1}</a></td></tr>", HttpUtility.HtmlAttributeEncode(columnUrl), HttpUtility.HtmlEncode(columnValue));
                }
                else
                {
                    columnValue = (String)item[columnName];
                    // Field lookup failure is logged and ignored so the form still renders.
                    try
                    {
                        SPField field = item.ParentList.Fields.GetFieldByInternalName(columnName);
                        columnName = field.Title;
                    }
                    catch (Exception ignore)
                    {
                        logger.Warn("Exception thrown (continuing): {0}", ignore.ToString());
                    }
                    // Placeholders: {0} encoded link, {1} name value, {2} label, {3} file URL.
                    // Lists that IsFormExList accepts show the file URL as plain text; other
                    // libraries show it as a link opening in a new window.
                    if (SVCoreUtility.IsFormExList(theList))
                    {
                        actionMarkup += String.Format("<tr><td class=\"sv-formlabel\">{2}&nbsp;&nbsp;</td><td class=\"sv-formdata\">{1}&nbsp;&nbsp;</td></tr>" +
                            "<tr><td class=\"sv-formlabel\">" + markupResource.GetString("Common.URLTitle") + "&nbsp;&nbsp;</td><td class=\"sv-formdata\">{3}&nbsp;&nbsp;</td></tr>", HttpUtility.HtmlAttributeEncode(columnUrl), HttpUtility.HtmlEncode(columnValue), HttpUtility.HtmlEncode(columnDisplayName), HttpUtility.HtmlEncode(item.File.Url));
                    }
                    else
                    {
                        actionMarkup += String.Format("<tr><td class=\"sv-formlabel\">{2}&nbsp;&nbsp;</td><td class=\"sv-formdata\">{1}&nbsp;&nbsp;</td></tr>" +
                            "<tr><td class=\"sv-formlabel\">" + markupResource.GetString("Common.URLTitle") + "&nbsp;&nbsp;</td><td class=\"sv-formdata\"><a target=\"_blank\" href=\"{0}\">{3}</a>&nbsp;&nbsp;</td></tr>", HttpUtility.HtmlAttributeEncode(columnUrl), HttpUtility.HtmlEncode(columnValue), HttpUtility.HtmlEncode(columnDisplayName), HttpUtility.HtmlEncode(item.File.Url));
                    }
                }
            }
            else
            {
                // Non-library lists link to the list's display form with the item ID, for example
                // ".../DispForm.aspx?ID=7".
                columnUrl = SPEncode.UrlEncodeAsUrl(web.Url + "/" + SVUtility.GetDisplayForm(theList) + "?ID=" + item.ID);
                // A non-string field value makes this cast throw; a null value renders as empty
                // text.
                columnValue = (String)item[columnName];
                if (SVCoreUtility.IsFormExList(theList))
                {
                    actionMarkup += String.Format("<tr><td class=\"sv-formlabel\">{2}&nbsp;&nbsp;</td><td class=\"sv-formdata\">{1}&nbsp;&nbsp;</td></tr>", HttpUtility.HtmlAttributeEncode(columnUrl), HttpUtility.HtmlEncode(columnValue), HttpUtility.HtmlEncode(columnDisplayName));
                }
                else
                {
                    actionMarkup += String.Format("<tr><td class=\"sv-formlabel\">{2}&nbsp;&nbsp;</td><td class=\"sv-formdata\"><a target=\"_blank\" href=\"{0}\">{1}</a>&nbsp;&nbsp;</td></tr>", HttpUtility.HtmlAttributeEncode(columnUrl), HttpUtility.HtmlEncode(columnValue), HttpUtility.HtmlEncode(columnDisplayName));
                }
            }
            actionMarkup += "</table>";

            // Route layout: item information, a routing section whose comments box appears only
            // when there is a routable or the user can manage lists, then the step selections, and
            // a hidden Type=route field.
            if (type == "route")
            {
                resultingMarkup =
                    @"                    <TABLE border=""0"" width=""100%"" cellspacing=""0"" cellpadding=""0"">" +
                    @"
                        <TR>
                            <TD class=""ms-sectionline"" height=1 colspan=3><IMG SRC=""/_layouts/images/blank.gif"" width=1 height=1 alt=""""></TD>
                        </TR>
                        <TR>
                            <TD class=""ms-descriptiontext"">
                                <TABLE border=0 cellpadding=1 cellspacing=0>
                                    <TR>
                                        <TD class=""ms-sectionheader"" height=28 valign=top>" +
                                            markupResource.GetString("FormMarkupSPImpl.ItemInformation") + @"
                                        </TD>
                                    </TR>
                                    <TR>
                                        <TD class=""ms-descriptiontext"">" + 
                                            markupResource.GetString("FormMarkupSPImpl.ItemInformationDescription") + @"
                                        </TD>
                                    </TR>
                                </TABLE>
                            </TD>
                            <TD class=""ms-authoringcontrols"" width=10>&nbsp;</TD>
                            <TD class=""ms-authoringcontrols"">" + 
                                actionMarkup + @"
							</TD>
						</TR>
						<TR><TD class=""ms-authoringcontrols"" colspan=3 height=21>&nbsp;</TD></TR>
                        <TR>
                            <TD class=""ms-descriptiontext"">
                                <TABLE border=0 cellpadding=1 cellspacing=0>
                                    <TR>
                                        <TD class=""ms-sectionheader"" height=28 valign=top>" + 
                                            markupResource.GetString("FormMarkupSPImpl.ItemRoute") + @"
                                        </TD>
                                    </TR>
                                    <TR>
                                        <TD id=onetidListDescription class=""ms-descriptiontext"">" + 
                                            markupResource.GetString("FormMarkupSPImpl.ItemRouteDescription") + @"
                                        </TD>
                                    </TR>
                                </TABLE>
                            </TD>
                            <TD class=""ms-authoringcontrols"" width=10>&nbsp;</TD>" + 
                            ((routable != null || manageLists) ? @"<TD class=""ms-authoringcontrols"">" : @"<TD class=""ms-authoringcontrols""></TD>") + ((routable != null || manageLists) ? @"
                                <span style=""font-family: verdana;font-size: 8pt;color: #808080;"">" + markupResource.GetString("FormMarkupSPImpl.Comments") + @"&nbsp;&nbsp;&nbsp;-&nbsp;&nbsp;&nbsp;</span>
                                <span id=""svcountdown"" style=""font-family: verdana;font-size: 8pt;color: #808080;"">" + markupResource.GetString("FormMarkupSPImpl.CharsLeft") + @"</span><BR>
                                <TABLE border=0 cellspacing=1>
                                    <TR>
                                        <TD>&nbsp;</TD>
                                        <TD>
                                            <TEXTAREA accesskey=""2"" ID=""CheckinDescription"" rows=""5"" cols=""45"" title=""Check In comments"" name=""SVComments"" onkeyup=""javascript:SVCountdownChars(this, 'svcountdown', 4000);""></TEXTAREA>
                                        </TD>
                                    </TR>
                                </TABLE>
                            </TD>" : "") + @"</TR>
                        <TR><TD class=""ms-authoringcontrols"" colspan=3 height=21>&nbsp;</TD></TR>";
                resultingMarkup += @"
                    <TR>
                        <TD>
                            <TABLE border=0 cellpadding=1 cellspacing=0>
                                <TR>
                                    <TD class=""ms-sectionheader"" height=28 valign=top>" +
                                        markupResource.GetString("FormMarkupSPImpl.ZenteVexSelections") + @"
                                    </TD>
                                </TR>
                                <TR>
                                    <TD id=onetidListDescription class=""ms-descriptiontext"">" + 
                                        markupResource.GetString("FormMarkupSPImpl.ZenteVexSelectionsDescription") + @"
                                    </TD>
                                </TR>
                            </TABLE>
                        </TD>
                        <TD class=""ms-authoringcontrols"">
                        </TD>
                        <TD class=""ms-authoringcontrols"">
" + stepsMarkup + @"
                        </TD>
                    </TR>
                    <TR><TD class=""ms-authoringcontrols"" colspan=3 height=21>&nbsp;</TD></TR>";
                resultingMarkup += "\r\n                    </TABLE>\r\n";
                // Posted back so the handler can tell a routing submit from a check-in submit.
                resultingMarkup += "<input type=\"hidden\" name=\"Type\" value=\"route\">";
            }
            else
            {
                // Editable field values for the item, leaving out the excluded columns.
                String fieldMarkup = GetFieldMarkup(theList, item, excludeColumnList);

                resultingMarkup =
                    @"                    <TABLE border=""0"" width=""100%"" cellspacing=""0"" cellpadding=""0"">" +
                    @"
                        <TR>
                            <TD class=""ms-sectionline"" height=1 colspan=3><IMG SRC=""/_layouts/images/blank.gif"" width=1 height=1 alt=""""></TD>
                        </TR>
                        <TR>
                            <TD class=""ms-descriptiontext"">
                                <TABLE border=0 cellpadding=1 cellspacing=0>
                                    <TR>
                                        <TD class=""ms-sectionheader"" height=28 valign=top>" + 
                                            markupResource.GetString("FormMarkupSPImpl.ItemInformation") + @"
                                        </TD>
                                    </TR>
                                    <TR>
                                        <TD class=""ms-descriptiontext"">" +
                                            markupResource.GetString("FormMarkupSPImpl.ItemInformationDescription") + @"
                                        </TD>
                                    </TR>
                                </TABLE>
                            </TD>
                            <TD class=""ms-authoringcontrols"" width=10>&nbsp;</TD>
                            <TD class=""ms-authoringcontrols"">" + 
                                actionMarkup + @"
							</TD>
						</TR>
						<TR><TD class=""ms-authoringcontrols"" colspan=3 height=21>&nbsp;</TD></TR>
                        <TR>
                            <TD class=""ms-descriptiontext"">
                                <TABLE border=0 cellpadding=1 cellspacing=0>
                                    <TR>
                                        <TD class=""ms-sectionheader"" height=28 valign=top>" + 
                                            markupResource.GetString("FormMarkupSPImpl.ItemCheckIn") + @"
                                        </TD>
                                    </TR>
                                    <TR>
                                        <TD class=""ms-descriptiontext"">" +
                                            markupResource.GetString("FormMarkupSPImpl.ItemCheckInDescription") + @"
                                        </TD>
                                    </TR>
                                </TABLE>
                            </TD>
                            <TD class=""ms-authoringcontrols"" width=10>&nbsp;</TD>
                            <TD class=""ms-authoringcontrols"">";
                // Publish mode offers no check-in or discard choice.
                if (type != "publish")
                {
                    resultingMarkup += @"
                                <TABLE border=0 cellspacing=1>
                                    <TR>
                                        <TD><INPUT type=""radio"" id=""ActionCheckin"" title=""Checkin"" name=""CheckinActionRG"" " + ((routable == null && !manageLists) ? "style=\"display: none\"" : "Checked") + "></TD>\r\n                                        " +
                                        @"<TD class=""ms-authoringcontrols""><label for=""ActionCheckin""" + ((routable == null && !manageLists) ? " style=\"display: none\"" : "") + ">" + markupResource.GetString("FormMarkupSPImpl.CheckinDocument") + @"</label></TD>
                                    </TR>";
                    // The discard option is left out when the item's last version status is
                    // Rejected.
                    if (SVUtility.GetLastZenteVexVersionStatus(refId, configurationContext) != ZenteVexVersionStatus.Rejected)
                    {
                        // When check-in is hidden, discard is the pre-selected action.
                        resultingMarkup += @"<TR>
                                        <TD><INPUT type=""radio"" id=""ActionUndoCheckout"" title=""Discard"" name=""CheckinActionRG""" + ((routable == null && !manageLists) ? "checked" : "") + "></TD>\r\n                                        " +
                                        @"<TD class=""ms-authoringcontrols""><label for=""ActionUndoCheckout"">" + markupResource.GetString("FormMarkupSPImpl.DiscardChanges") + @"</label></TD>
                                    </TR>";
                    }
                    resultingMarkup += @"
                                </TABLE>";
                }
                // The grey span always opens here; the comments label, countdown and textarea
                // appear only with a routable or manage-lists permission, and the span is closed
                // either way.
                resultingMarkup += "<span style=\"font-family: verdana;font-size: 8pt;color: #808080;\">" + ((routable != null || manageLists) ? markupResource.GetString("FormMarkupSPImpl.Comments") + @"&nbsp;&nbsp;&nbsp;-&nbsp;&nbsp;&nbsp;</span>
                                <span id=""svcountdown"" style=""font-family: verdana;font-size: 8pt;color: #808080;"">" + markupResource.GetString("FormMarkupSPImpl.CharsLeft") + @"</span><BR>
                                <TABLE border=0 cellspacing=1>
                                    <TR>
                                        <TD>&nbsp;</TD>
                                        <TD>
                                            <TEXTAREA accesskey=""2"" ID=""CheckinDescription"" rows=""5"" cols=""45"" title=""Check In comments"" name=""SVComments"" onkeyup=""javascript:SVCountdownChars(this, 'svcountdown', 4000);""></TEXTAREA>
                                        </TD>
                                    </TR>
                                </TABLE>" : "") + @"</span></TD>
                        </TR>
                        <TR><TD class=""ms-authoringcontrols"" colspan=3 height=21>&nbsp;</TD></TR>";
                // Users without manage-lists permission, and all publish requests, get field
                // values and step selections. Manage-lists users checking in get the current-state
                // markup and a hidden SkipProcess=1 instead.
                if (!manageLists || type == "publish")
                {
                    // The field-values section is skipped entirely when there are no fields to
                    // show.
                    if (fieldMarkup != null && fieldMarkup.Length > 0)
                    {
                        resultingMarkup += @"
                        <TR>
                          <TD>
                            <TABLE border=0 cellpadding=1 cellspacing=0>
                                    <TR>
                                        <TD class=""ms-sectionheader"" height=28 valign=top>" +
                                            markupResource.GetString("FormMarkupSPImpl.FieldValues") + @"
                                        </TD>
                                    </TR>
                                    <TR>
                                        <TD class=""ms-descriptiontext"">" +
                                            markupResource.GetString("FormMarkupSPImpl.FieldValuesDescription") + @"
                                        </TD>
                                    </TR>
                            </TABLE>
                          </TD>
                          <TD class=""ms-authoringcontrols"">
                          </TD>
                          <TD class=""ms-authoringcontrols"">" + 
                                fieldMarkup + @"
                          </TD>
                        </TR>
                        <TR><TD class=""ms-authoringcontrols"" colspan=3 height=21>&nbsp;</TD></TR>
";
                    }
                    resultingMarkup += @"
                        <TR>
                            <TD width=""50%"">
                                <TABLE border=0 cellpadding=1 cellspacing=0>
                                    <TR>
                                        <TD class=""ms-sectionheader"" height=28 valign=top>" + 
                                            markupResource.GetString("FormMarkupSPImpl.ZenteVexSelections") + @"
                                        </TD>
                                    </TR>
                                    <TR>
                                        <TD class=""ms-descriptiontext"">" + 
                                            markupResource.GetString("FormMarkupSPImpl.ZenteVexSelectionsDescription") + @"
                                        </TD>
                                    </TR>
                                </TABLE>
                            </TD>
                            <TD class=""ms-authoringcontrols"">
                            </TD>
                            <TD class=""ms-authoringcontrols"">
" + stepsMarkup + @"
                            </TD>
                        </TR>";
                }
                else
                {
                    resultingMarkup += new CurrentStateSPImpl().Markup;
                    resultingMarkup += @"<input type=""hidden"" name=""SkipProcess"" value=""1"">";
                }
                resultingMarkup += "\r\n                    </TABLE>\r\n";
            }

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Markup: {0}", resultingMarkup);
            }

            trace_logger.Exiting();

            // The script part is empty because any participant script is already inside the HTML.
            return new MarkupInfo(resultingMarkup, "");
        }

        /// <summary>
        /// Runs the whole GetMarkup path with a null transaction context, which is passed on to the
        /// workflow engine.
        /// </summary>
        public MarkupInfo Markup
        {
            get
            {
                return GetMarkup(null);
            }
        }
    }
}

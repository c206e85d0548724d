/*
 * Renders and saves an administration page for one workflow process, chosen by the "processId"
 * request value. On each request, Page_Load checks that the user has manage-lists rights. It then
 * builds one people picker per performer definition and loads the process's assignment rows into
 * the rows field. GetMarkup turns those rows into an HTML table with status-based row styling and
 * a due-date box per row. SaveButton_Click runs inside one workflow transaction: it writes changed
 * due dates and reconciles each performer's assigned people with the picker contents, and only
 * after a commit does it redirect to "Source". The page raises Load before postback click events,
 * so rows and pickers already exist when the button handlers run.
 */
namespace ZenteVex.SharePoint.Page
{
    #region Using Directives
    using System;
    using System.Collections;
    using System.Data;
    using System.IO;
    using System.Reflection;
    using System.Resources;
    using System.Text;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;

    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration.Claims;
    using Microsoft.SharePoint.WebControls;

    using PluginHelper;
    
    using ZenteVex.Core;
    using ZenteVex.Model;
    using ZenteVex.SharePoint.Impl;
    using ZenteVex.SVCore;
    using ZenteVex.WorkFlow;
    #endregion

    /// <summary>
    /// Summary description for EditProcessPage.
    /// </summary>
    public class EditProcessPage : AdminCommon
    {
        #region Protected and Private Members
        /// <summary>
        /// Filled by Page_Load from the assignment query and read by both GetMarkup and
        /// SaveButton_Click, so both see the same rows in the same order.
        /// </summary>
        protected IWorkflowAssignmentDataRowCollection Rows
        {
            get
            {
                return rows;
            }
        }
        protected WorkflowConstants.Column OrderBy
        {
            get
            {
                return orderBy;
            }
        }
        protected WorkflowConstants.OrderDirection OrderDirection
        {
            get
            {
                return orderDirection;
            }
        }
        /// <summary>
        /// When true, GetMarkup gives every row a style class and may turn an overdue row's item
        /// link white; when false, rows get no class.
        /// </summary>
        public bool Color
        {
            get
            {
                return color;
            }
        }
        protected bool Filter
        {
            get
            {
                return filter;
            }
        }
        protected string View
        {
            get
            {
                return view;
            }
        }
        /// <summary>
        /// Maps a column to the value that should appear selected in that column's filter
        /// drop-down; GetFilterMarkup compares each candidate against this entry.
        /// </summary>
        protected Hashtable Filters
        {
            get
            {
                return filters;
            }
        }
        #endregion

        #region Protected Methods
        /// <summary>
        /// Returns the candidate list stored for the column, or an empty list when no candidate
        /// table exists at all.
        /// </summary>
        protected IList GetFilterCandidateValues(WorkflowConstants.Column c)
        {
            trace_logger.Entering();
            IList candidateValues = new ArrayList();
            // A column missing from an existing table yields null rather than an empty list, which
            // GetFilterMarkup treats as no options.
            if (filterCandidateValues != null)
                candidateValues = (IList)filterCandidateValues[c];
            trace_logger.Exiting();
            return candidateValues;
        }
        /// <summary>
        /// Builds the option elements for a filter drop-down: one option per candidate value,
        /// marking the option whose value equals the column's current filter as selected. For
        /// example, candidates "" and "Open" with "Open" selected give an option showing "(Empty)"
        /// and a selected "Open" option.
        /// </summary>
        protected string GetFilterMarkup(WorkflowConstants.Column theColumn)
        {
            trace_logger.Entering();
            StringWriter sw = new StringWriter();
            IList candidateValues = GetFilterCandidateValues(theColumn);
            if (candidateValues != null)
            {
                // A column with no current filter gives null here, which matches no candidate, so
                // no option is marked selected.
                string selectedValue = (string)Filters[theColumn];
                foreach (string c in candidateValues)
                {
                    // The option value carries the raw candidate, attribute-encoded, so a posted
                    // filter can be compared directly with Filters.
                    sw.Write("<option value=\"" + HttpUtility.HtmlAttributeEncode(c) + "\"");
                    if (selectedValue == c)
                        sw.Write(" selected");
                    sw.Write(">");
                    // The visible text goes through GetValuePresentationString, so an empty
                    // candidate shows as "(Empty)" while its value stays empty.
                    sw.Write(HttpUtility.HtmlEncode(GetValuePresentationString(c)));
                    sw.Write("</option>");
                }
            }
            string retval = sw.ToString();
            if (logger.IsDebugEnabled) logger.Debug("Return: {0}", retval);
            trace_logger.Exiting();
            return retval;
        }
        /// <summary>
        /// Produces the assignment table as one HTML string. Localized column headers are filled
        /// first, then one copy of the row template is filled per entry in Rows and the copies are
        /// spliced into %ITEMS%. Any exception is logged and rethrown, so a failed render yields no
        /// partial markup.
        /// </summary>
        protected string GetMarkup()
        {
            trace_logger.Entering();
            // Timing runs only when the timer logger has debug enabled, and it is stopped just
            // before a successful return.
            if (timer_logger.IsDebugEnabled)
            {
                SVTimerManager.Initialize();
                SVTimerManager.Start(MethodBase.GetCurrentMethod().DeclaringType.ToString() + "." + MethodBase.GetCurrentMethod().Name);
            }
            try
            {
                string MARKUP = @"
<table>
  <tr>
    <th class=""ms-vh"">%EDITPROCESS.ITEM%</th>
    <th class=""ms-vh"">%EDITPROCESS.DIRECTORY%</th>
    <th class=""ms-vh"">%EDITPROCESS.LISTNAME%</th>
    <th class=""ms-vh"">%EDITPROCESS.SITE%</th>
    <th class=""ms-vh"">%EDITPROCESS.SWIMLANE%</th>
    <th class=""ms-vh"">%EDITPROCESS.ASSIGNEDTO%</th>
    <th class=""ms-vh"">%EDITPROCESS.STATUS%</th>
    <th class=""ms-vh"">%EDITPROCESS.DUEDATE%</th>
    <th class=""ms-vh"">%EDITPROCESS.ASSIGNEDDATE%</th>
    <th class=""ms-vh"">%EDITPROCESS.COMPLETEDDATE%</th>
  </tr>
  <tr>
%ITEMS%
  </tr>
</table>
";
                // Each row holds the same script, so the due-date toggle function is redefined per
                // row. Each row's edit link passes the id of its own due-date box.
                const string ITEM_MARKUP = @"
  <tr %ROWCLASS%>
    <td class=""ms-vb2"">
      <table border=""0"" onmouseover=""javascript:SVOnMouseOver(this, '%GUID%_%ITEMINDEX%')"" onmouseout=""javascript:SVOnMouseOut(this, '%GUID%_%ITEMINDEX%')"" onmousedown=""javascript:SVOnMouseDown(this, event, '%GUID%_%ITEMINDEX%', '%GUID%_%ITEMINDEX%');"" cellpadding=""0"" cellspacing=""0"" width=""100%"" id=""%GUID%_%ITEMINDEX%_table"">
        <tr>
          <td class=""ms-vb"">
            <a %LINKSTYLE% href=""%ITEMURL%"">%ITEMNAME%</a>
          </td>
          <td align=""right""><img border=""0"" id=""%GUID%_%ITEMINDEX%_img"" src=""/_layouts/images/blank.gif"" width=""13"">
          </td>
        </tr>
      </table>
    </td><td class=""ms-vb2"">%DIRECTORYNAME%</td>
    <td class=""ms-vb2"">%LISTNAME%</td>
    <td class=""ms-vb2"">%RELATIVEURL%</td>
    <td class=""ms-vb2"">%SWIMLANE%</td>
    <td class=""ms-vb2"">%ACTORNAME%</td>
    <td class=""ms-vb2"">%ASSIGNMENTSTATUS%</td>
    <td class=""ms-vb2"" nowrap>
      <input disabled=""true"" maxLength=""24"" size=""18"" name=""duedate_%ITEMINDEX%"" id=""duedate_%ITEMINDEX%"" value=""%DUEDATE%"">	
      <a href=""javascript:"" onclick=""SVEnableDueDateEditing('duedate_%ITEMINDEX%');""><img src=""/_layouts/images/zentevex_edit_item.png"" border=""0"" width=""16"" height=""16""></a>
    </td>
    <td class=""ms-vb2"">%ASSIGNEDDATE%</td>
    <td class=""ms-vb2"">%COMPLETIONDATE%</td>
  </tr>
<script language=""javascript"">
  SVCreateAdminEditProcessEntry(""%GUID%_%ITEMINDEX%"", ""%SITEURL%"", %ASSIGNMENTID%, %ASSIGNMENTSTATUSCODE%);
  function SVEnableDueDateEditing(theId) {var theDueDateTextBox = document.getElementById(theId);theDueDateTextBox.disabled = !theDueDateTextBox.disabled;}
</script>
";
                // Each header placeholder is replaced by the resource string of the same name, so
                // headers follow the culture that the resource manager resolves.
                MARKUP = MARKUP.Replace("%EDITPROCESS.ITEM%", rm.GetString("EditProcess.Item"));
                MARKUP = MARKUP.Replace("%EDITPROCESS.DIRECTORY%", rm.GetString("EditProcess.Directory"));
                MARKUP = MARKUP.Replace("%EDITPROCESS.LISTNAME%", rm.GetString("EditProcess.ListName"));
                MARKUP = MARKUP.Replace("%EDITPROCESS.SITE%", rm.GetString("EditProcess.Site"));
                MARKUP = MARKUP.Replace("%EDITPROCESS.SWIMLANE%", rm.GetString("EditProcess.SwimLane"));
                MARKUP = MARKUP.Replace("%EDITPROCESS.ASSIGNEDTO%", rm.GetString("EditProcess.AssignedTo"));
                MARKUP = MARKUP.Replace("%EDITPROCESS.STATUS%", rm.GetString("EditProcess.Status"));
                MARKUP = MARKUP.Replace("%EDITPROCESS.DUEDATE%", rm.GetString("EditProcess.DueDate"));
                MARKUP = MARKUP.Replace("%EDITPROCESS.ASSIGNEDDATE%", rm.GetString("EditProcess.AssignedDate"));
                MARKUP = MARKUP.Replace("%EDITPROCESS.COMPLETEDDATE%", rm.GetString("EditProcess.CompletedDate"));
                StringBuilder sb = new StringBuilder();
                // Dashes are replaced by underscores so the GUID can form part of element ids and
                // script arguments; it is shared by all rows of one render and keeps them distinct
                // from another table on the same page.
                string guid = Guid.NewGuid().ToString().Replace("-", "_");
                int count = 0;
                // The configuration is resolved for the current web's URL, so threshold and style
                // settings can differ per site.
                IConfigurationFactory iCFactory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
                SVConfigurationContext cc = new SVConfigurationContext(SPControl.GetContextWeb(this.Context).Url);
                IConfiguration config = iCFactory.GetConfiguration(cc);

                // The warning threshold defaults to 7 and is overridden only by a non-empty
                // setting; a non-numeric setting makes Convert.ToInt32 throw and the whole render
                // fails.
                int colorWarningThreshold = 7;
                if (config.GetValue("ColorWarningThreshold") != null && config.GetValue("ColorWarningThreshold").Length > 0)
                    colorWarningThreshold = Convert.ToInt32(config.GetValue("ColorWarningThreshold"));
                string colorWarningThresholdUnits = config.GetValue("ColorWarningThresholdUnits", "days");
                // Any unit other than "hours" (case-insensitive) is treated as days and converted
                // to hours. For example, the default 7 days becomes 168 hours, while 7 with units
                // "Hours" stays 7.
                if (string.Compare("hours", colorWarningThresholdUnits, true) != 0)
                    colorWarningThreshold *= 24;

                string hostName = SVUtility.GetHostName(SPControl.GetContextWeb(this.Context));
                // count rises once per row, so %ITEMINDEX% equals the row's index in Rows, and
                // SaveButton_Click relies on that to pair each posted "duedate_N" with row N.
                for (int row = 0, rowCount = Rows.Count; row < rowCount; row++)
                {
                    string markup = ITEM_MARKUP;
                    IWorkflowAssignmentDataRow drow = Rows[row];
                    string referenceId = drow.ReferenceId;
                    string context = drow.Context;
                    string contextPath = drow.ContextPath;
                    string assignmentStatus = drow.AssignmentStatus;
                    string actorName = drow.ActorName;
                    string swimLane = drow.SwimLane;

                    // DateTime.MinValue marks a date as absent; those cells render as a
                    // non-breaking space instead of a date.
                    bool hasDueDate = drow.DueDate != DateTime.MinValue;
                    bool hasAssignedDate = drow.AssignedDate != DateTime.MinValue;
                    bool hasCompletionDate = drow.CompletionDate != DateTime.MinValue;

                    object dueDate = drow.DueDate;
                    object assignedDate = drow.AssignedDate;
                    object completionDate = drow.CompletionDate;

                    string assignmentStatusCode = drow.AssignmentStatusCode;
                    string assignmentId = drow.AssignmentId;
                    string listName = drow.ListName;
                    string listItemName = drow.FileUrl;
                    string shortItemName = drow.ShortItemName;
                    string directoryName = drow.DirectoryName;
                    DateTime utcNow = DateTime.UtcNow;
                    // Positive means the due date is still ahead; the difference is taken against
                    // the current UTC time.
                    TimeSpan timeTillDueDate = ((DateTime)dueDate).Subtract(utcNow);
                    bool colorize = false;
                    if (Color)
                    {
                        string rowStyle = config.GetValue("AssignmentStyleNormal", "sv-task-list-normal");
                        // Only status codes 1 and 2 are checked for lateness; any other status
                        // keeps the normal style even when the due date has passed.
                        if (Convert.ToInt32(drow.AssignmentStatusCode) == 1 || Convert.ToInt32(drow.AssignmentStatusCode) == 2)
                        {
                            // Overdue
                            if (timeTillDueDate.TotalMilliseconds < 0)
                            {
                                // Overdue rows are the only ones flagged by colorize, which later
                                // also turns the item link white.
                                rowStyle = config.GetValue("AssignmentStyleOverdue", "sv-task-list-overdue");
                                colorize = true;
                            }
                            else if (timeTillDueDate.TotalHours < colorWarningThreshold)
                                rowStyle = config.GetValue("AssignmentStyleWarn", "sv-task-list-warn");
                        }
                        // A due date within the threshold, for example 100 hours ahead against a
                        // 168-hour threshold, gets the warning class but keeps the normal link
                        // colour.
                        markup = markup.Replace("%ROWCLASS%", "class=\"" + rowStyle + "\"");
                    }
                    else
                    {
                        markup = markup.Replace("%ROWCLASS%", "");
                    }

                    string webUrl = "";
                    string webServerRelativeUrl = "";
                    // Opens the site and web that hold the row's context path on the current host,
                    // only to read the web's absolute and server-relative URLs.
                    SiteWebPair webCreds = SVCoreUtility.GetSiteWebPair(SVUtility.AddPathToUrl(hostName, contextPath));
                    try
                    {
                        SPSite Site = webCreds.Site;
                        SPWeb Web = webCreds.Web;
                        webUrl = Web.Url;
                        webServerRelativeUrl = Web.ServerRelativeUrl;
                        string webId = Web.ID.ToString();
                    }
                    finally
                    {
                        // The pair is disposed in finally so the opened site and web are released
                        // even when reading their URLs throws.
                        if (webCreds != null)
                        {
                            webCreds.Dispose();
                        }
                    }

                    // %GUID% and %ITEMINDEX% occur several times in the template; Replace handles
                    // every occurrence, so the row's table, image and script ids stay consistent.
                    markup = markup.Replace("%GUID%", guid.ToString());
                    markup = markup.Replace("%ITEMINDEX%", count.ToString());
                    // Assignment id and status code are written unquoted into the script call, so
                    // they reach the client-side entry as bare literals.
                    markup = markup.Replace("%ASSIGNMENTID%", assignmentId.ToString());
                    markup = markup.Replace("%ASSIGNMENTSTATUSCODE%", assignmentStatusCode.ToString());

                    // A white link is used only on overdue rows under colouring, to stay readable
                    // on the overdue style.
                    if (Color && colorize != false)
                    {
                        markup = markup.Replace("%LINKSTYLE%", "style=\"color: white\"");
                    }
                    else
                    {
                        markup = markup.Replace("%LINKSTYLE%", "");
                    }

                    // Text cells are HTML-encoded and the item URL is attribute-encoded, since all
                    // of these values come from stored row data.
                    markup = markup.Replace("%ITEMURL%", HttpUtility.HtmlAttributeEncode(listItemName));
                    markup = markup.Replace("%ITEMNAME%", HttpUtility.HtmlEncode(shortItemName));
                    markup = markup.Replace("%DIRECTORYNAME%", HttpUtility.HtmlEncode(directoryName));
                    markup = markup.Replace("%LISTNAME%", HttpUtility.HtmlEncode(listName));
                    markup = markup.Replace("%RELATIVEURL%", HttpUtility.HtmlEncode(webServerRelativeUrl));
                    markup = markup.Replace("%SWIMLANE%", HttpUtility.HtmlEncode(swimLane));
                    markup = markup.Replace("%ACTORNAME%", HttpUtility.HtmlEncode(actorName));
                    markup = markup.Replace("%ASSIGNMENTSTATUS%", HttpUtility.HtmlEncode(assignmentStatus));
                    // The due date is written with DateTime.ToString in the current culture;
                    // SaveButton_Click parses the posted box with Convert.ToDateTime, so both
                    // sides use the same culture.
                    if (hasDueDate && dueDate.GetType() == typeof(DateTime))
                        markup = markup.Replace("%DUEDATE%", ((DateTime)dueDate).ToString());
                    else
                        markup = markup.Replace("%DUEDATE%", "&nbsp;");
                    if (hasAssignedDate && assignedDate.GetType() == typeof(DateTime))
                        markup = markup.Replace("%ASSIGNEDDATE%", ((DateTime)assignedDate).ToString());
                    else
                        markup = markup.Replace("%ASSIGNEDDATE%", "&nbsp;");
                    if (hasCompletionDate && completionDate.GetType() == typeof(DateTime))
                        markup = markup.Replace("%COMPLETIONDATE%", ((DateTime)completionDate).ToString());
                    else
                        markup = markup.Replace("%COMPLETIONDATE%", "&nbsp;");

                    // The web URL sits inside a quoted script string, so it is script-encoded
                    // rather than HTML-encoded.
                    markup = markup.Replace("%SITEURL%", HttpUtility.JavaScriptStringEncode(webUrl));
                    sb.Append(markup);
                    count++;
                }
                // All row markup replaces the single %ITEMS% placeholder in one step after the
                // loop.
                string retval = MARKUP.Replace("%ITEMS%", sb.ToString());
                if (timer_logger.IsDebugEnabled)
                {
                    SVTimerManager.Stop();
                    timer_logger.Debug("Performance Data: {0}", SVTimerManager.GetPerformanceData());
                }
                if (logger.IsDebugEnabled) logger.Debug("Return: {0}", retval);
                trace_logger.Exiting();
                return retval;
            }
            catch (Exception e)
            {
                // The exception is logged with its full text before being rethrown to the page.
                logger.Error("Exception thrown: {0}", e.ToString());
                throw (e);
            }
        }
        /// <summary>
        /// Collects the internal tags of all activity definitions in the process's definition whose
        /// performer equals the given name; the result is empty when no activity matches.
        /// </summary>
        private IList GetInternalTagsForPerformerDefName(WFProcess theProcess, string thePerformerDefName)
        {
            trace_logger.Entering();
            ArrayList internalTags = new ArrayList();
            foreach (WFActivityDef activityDef in theProcess.getDefinition().getActivityDefs().Values)
                if (activityDef.getPerformer() == thePerformerDefName)
                    internalTags.Add(activityDef.getInternalTag());
            trace_logger.Exiting();
            return internalTags;
        }
        /// <summary>
        /// Runs on every request, postbacks included. It checks rights, rebuilds the performer
        /// pickers, applies the view filter and queries the process's assignments into rows.
        /// SaveButton_Click reads both the pickers and rows, so they must be built here before
        /// click events fire.
        /// </summary>
        private void Page_Load(object sender, System.EventArgs ev)
        {
            trace_logger.Entering();
            if (timer_logger.IsDebugEnabled)
            {
                SVTimerManager.Initialize();
                SVTimerManager.Start(MethodBase.GetCurrentMethod().DeclaringType.ToString() + "." + MethodBase.GetCurrentMethod().Name);
            }
            SPWeb Web = SPControl.GetContextWeb(Context);
            SPUser user = Web.CurrentUser;
            // A user without manage-lists rights on this web gets an exception carrying the
            // localized access-denied text, so nothing else on the page runs.
            if (!SVUtility.HasManageListsRights(user.LoginName, Web.Site.ID, Web.ID))
                throw new Exception(rm.GetString("Common.AccessDenied"));
            SVConfigurationContext cc = new SVConfigurationContext(Web.Url);
            // A missing "processId" converts to 0, while a non-numeric value makes Convert.ToInt64
            // throw.
            long processId = Convert.ToInt64(Request["processId"]);
            if (logger.IsDebugEnabled) logger.Debug("Process ID: {0}", processId);
            // The pickers are created again on each postback so that their posted selections can
            // be read when the save handler runs.
            Panel thePanel = FindPanel();
            ProcessPerformerDefs(thePanel);
            if (IsPostBack)
            {
                if (!SVUtility.HasManageListsRights(user.LoginName, Web.Site.ID, Web.ID))
                    throw new Exception(rm.GetString("Common.AccessDenied"));
            }
            // A non-empty "view" request value replaces the default "Active"; an empty value keeps
            // it.
            if (Request["view"] != null && Request["view"].ToString().Length > 0)
                view = Request["view"].ToString();
            ArrayList wheres = new ArrayList();
            // "Active" limits the query to assignments with status code 1; "All" and any
            // unrecognized view apply no condition.
            switch (view)
            {
                case "Active":
                    {
                        FilterStringImpl f = new FilterStringImpl("AssignmentStatusCode", "1");
                        wheres.Add(f);
                        break;
                    }
                case "All":
                    break;
                default:
                    break;
            }
            IWorkflowDataSource dataSource = (IWorkflowDataSource)InstanceFactory.GetInstance().GetClassInstance(typeof(IWorkflowDataSource));
            WorkflowConstants.Column orderBy = WorkflowConstants.Column.None;
            WorkflowConstants.OrderDirection orderDirection = WorkflowConstants.OrderDirection.Ascending;
            // The query uses no ordering column and ascending direction, so row order is whatever
            // the data source returns; GetMarkup's row indexes and the save handler's posted names
            // both follow that order.
            rows = dataSource.QueryProcessAssignments(processId, orderBy, orderDirection, new FilterCompoundImpl(wheres), cc);
            if (timer_logger.IsDebugEnabled)
            {
                SVTimerManager.Stop();
                timer_logger.Debug("Performance Data: {0}", SVTimerManager.GetPerformanceData());
            }
            trace_logger.Exiting();

        }
        /// <summary>
        /// Default view; only "Active" adds a filter in Page_Load.
        /// </summary>
        private string view = "Active";
        /// <summary>
        /// Searches the whole control tree for the panel with id "SVPerformerDefPanel"; an absent
        /// panel yields null, and building the pickers on it then fails.
        /// </summary>
        private Panel FindPanel()
        {
            trace_logger.Entering();
            Panel thePanel = (Panel)RecursiveFindControl("SVPerformerDefPanel", this);
            trace_logger.Exiting();
            return thePanel;
        }
        /// <summary>
        /// Builds the performer section into the given panel. A one-pixel separator row spans three
        /// columns above a row of three cells: a title and description, a spacer, and a table
        /// holding one label and one people picker per performer definition of the process.
        /// Exceptions are logged and rethrown.
        /// </summary>
        protected void ProcessPerformerDefs(Panel thePanel)
        {
            trace_logger.Entering();
            if (timer_logger.IsDebugEnabled)
            {
                SVTimerManager.Start(MethodBase.GetCurrentMethod().DeclaringType.ToString() + "." + MethodBase.GetCurrentMethod().Name);
            }
            try
            {
                long processId = Convert.ToInt64(Request["processId"]);
                SPWeb Web = SPControl.GetContextWeb(Context);
                SVConfigurationContext cc = new SVConfigurationContext(Web.Url);
                // Performer definitions are read again on each call, so the pickers reflect the
                // stored assignment of people at request time.
                PerformerInfo[] performerInfos = PerformerInfoFactory.GetPerformerInfos(processId, cc, false);
                // The root table takes the full width with no border, padding or spacing, so the
                // section lines up with the surrounding layout.
                Table rootTable = new Table();
                rootTable.ID = "SVPerformerDefRootTable";
                thePanel.Controls.Add(rootTable);
                rootTable.Width = Unit.Percentage(100);
                rootTable.BorderWidth = Unit.Pixel(0);
                rootTable.CellPadding = 0;
                rootTable.CellSpacing = 0;
                // The first row holds only a one-pixel blank image in a separator-styled cell
                // spanning all three columns.
                TableRow r1 = new TableRow();
                rootTable.Rows.Add(r1);
                TableCell c1 = new TableCell();
                r1.Cells.Add(c1);
                c1.CssClass = "ms-sectionline";
                c1.Height = Unit.Pixel(1);
                c1.ColumnSpan = 3;
                Image i1 = new Image();
                i1.ImageUrl = "/_layouts/images/blank.gif";
                i1.Width = Unit.Pixel(1);
                i1.Height = Unit.Pixel(1);
                c1.Controls.Add(i1);
                // The second row's first cell holds a nested table with the localized section
                // title and description.
                TableRow r2 = new TableRow();
                rootTable.Rows.Add(r2);
                TableCell c2 = new TableCell();
                r2.Cells.Add(c2);
                c2.CssClass = "ms-descriptiontext";
                r2.Width = Unit.Percentage(50);
                Table t1 = new Table();
                c2.Controls.Add(t1);
                t1.BorderWidth = Unit.Pixel(0);
                t1.CellPadding = 0;
                t1.CellSpacing = 0;
                TableRow r3 = new TableRow();
                t1.Rows.Add(r3);
                TableCell c3 = new TableCell();
                r3.Cells.Add(c3);
                c3.CssClass = "ms-sectionheader";
                c3.Height = Unit.Pixel(28);
                c3.VerticalAlign = VerticalAlign.Top;
                c3.Text = rm.GetString("EditProcessPage.PerformerResolutionTitle");
                TableRow r4 = new TableRow();
                t1.Rows.Add(r4);
                TableCell c4 = new TableCell();
                r4.Cells.Add(c4);
                c4.CssClass = "ms-descriptiontext";
                c4.Text = rm.GetString("EditProcessPage.PerformerResolutionDescription");
                // c2 is reused for a fixed-width spacer cell containing only a non-breaking space.
                c2 = new TableCell();
                r2.Cells.Add(c2);
                c2.Width = Unit.Pixel(10);
                c2.CssClass = "ms-authoringcontrols";
                c2.Text = "&nbsp;";
                // The third cell holds t2, which receives one row per performer definition below.
                c2 = new TableCell();
                r2.Cells.Add(c2);
                c2.Width = Unit.Pixel(10);
                c2.CssClass = "ms-authoringcontrols";
                Table t2 = new Table();
                c2.Controls.Add(t2);
                // Each performer gets an encoded name label taking 20% of the width and a picker
                // cell taking 80%.
                foreach (PerformerInfo performerInfo in performerInfos)
                {
                    TableRow rs = new TableRow();
                    t2.Rows.Add(rs);

                    TableCell c = new TableCell();
                    rs.Cells.Add(c);
                    c.CssClass = "ms-authoringcontrols";
                    c.Style.Add(HtmlTextWriterStyle.Width, "20%");
                    c.HorizontalAlign = HorizontalAlign.Right;
                    c.Text = HttpUtility.HtmlEncode(performerInfo.PerformerDefName);

                    c = new TableCell();
                    rs.Cells.Add(c);
                    c.Style.Add(HtmlTextWriterStyle.Width, "80%");

                    PeopleEditor peopleEditor = new PeopleEditor();
                    // The id is built from the performer definition name; SaveButton_Click
                    // rebuilds the same id to find this picker, so both must use the same
                    // name-to-identifier conversion.
                    peopleEditor.ID = "SVSwimlane_" + SVUtility.GetIdentifier(performerInfo.PerformerDefName);
                    peopleEditor.AllowEmpty = false;
                    peopleEditor.AllowTypeIn = true;
                    peopleEditor.ShowCreateButtonInActiveDirectoryAccountCreationMode = true;
                    peopleEditor.ValidatorEnabled = true;
                    peopleEditor.SelectionSet = "User,SPGroup";
                    // Only team-from-role performers allow several people; every other type is
                    // limited to one.
                    if (performerInfo.PerformerType != WFPerformerType.TeamFromRole)
                        peopleEditor.MultiSelect = false;
                    StringWriter sw = new StringWriter();
                    bool needsComma = false;
                    // Login names of the selected site actors are joined with commas without a
                    // leading comma; for example, selected "a" and "b" give "a,b".
                    foreach (ActorInfo siteActorInfo in performerInfo.SiteActorInfos)
                    {
                        if (siteActorInfo.Selected)
                        {
                            if (needsComma)
                            {
                                sw.Write(",");
                            }
                            needsComma = true;
                            sw.Write(siteActorInfo.UserLoginName);
                        }
                        // For a single-person performer the loop stops after the first actor
                        // whether or not it was selected, so only that first actor can be
                        // prefilled.
                        if (performerInfo.PerformerType != WFPerformerType.TeamFromRole)
                        {
                            break;
                        }
                    }
                    sw.Close();
                    // The joined logins prefill the picker, which resolves them when the page
                    // renders.
                    peopleEditor.CommaSeparatedAccounts = sw.ToString();
                    c.Controls.Add(peopleEditor);
                }
            }
            catch (Exception e)
            {
                logger.Error("Exception thrown: {0}", e.ToString());
                throw (e);
            }
            // The timer was started in this method but initialized by Page_Load, so it only stops
            // timing without reinitializing.
            if (timer_logger.IsDebugEnabled)
            {
                SVTimerManager.Stop();
            }
            trace_logger.Exiting();
        }
        /// <summary>
        /// Saves due-date edits and performer changes for the process in one workflow transaction.
        /// Due dates are compared per row with Rows, and people are reconciled per performer
        /// against the pickers, adding new performer records and detaching removed ones. Any
        /// exception rolls everything back and is rethrown; the redirect to "Source" happens only
        /// after a commit.
        /// </summary>
        protected void SaveButton_Click(object sender, System.EventArgs e)
        {
            trace_logger.Entering();
            SPWeb Web = SPControl.GetContextWeb(Context);
            SVConfigurationContext cc = new SVConfigurationContext(Web.Url);
            using (ContextWrapper cw = SVUtility.GetContextWrapper(cc))
            {
                WFContext wfCC = cw.GetContext();
                try
                {
                    // Everything from here to the commit is one unit; a throw anywhere below,
                    // including a not-found picker entry, discards all earlier writes.
                    wfCC.beginTransaction();
                    long processId = Convert.ToInt64(Request["processId"]);
                    PerformerInfo[] performerInfos = PerformerInfoFactory.GetPerformerInfos(processId, wfCC, false, cc.svDT);
                    WFProcess process = WFProcess.fetch(wfCC, processId, cc.svDT);
                    //If errors occur here, they will be due to double posts due to user hitting submit multiple times.
                    //The transaction, however, ensures that no partial state is committed to the database and so integrity is not affected.
                    if ((Request["duedate"] != null) && (Request["duedate"].Length > 0))
                    {
                        // A non-empty "duedate" request value sets the process-level due date; a
                        // value that cannot be parsed throws and rolls back.
                        process.setDueDate(Convert.ToDateTime(Request["duedate"]));
                    }
                    // Row indexes match the "duedate_N" names GetMarkup wrote, because Page_Load
                    // has just rebuilt Rows with the same view and query.
                    for (int row = 0, rowCount = Rows.Count; row < rowCount; row++)
                    {
                        IWorkflowAssignmentDataRow drow = Rows[row];
                        // Due-date boxes render disabled and browsers do not post disabled fields,
                        // so only rows whose box the user enabled send a value.
                        if ((Request["duedate_" + row.ToString()] != null) && (Request["duedate_" + row.ToString()].Length > 0))
                        {
                            DateTime requestDueDate = Convert.ToDateTime(Request["duedate_" + row.ToString()]);
                            // An unchanged value writes nothing; only a date differing from the
                            // row's stored due date fetches and updates the assignment.
                            if (!requestDueDate.Equals(drow.DueDate))
                            {
                                WFAssignment assignment = WFAssignment.fetch(wfCC, Convert.ToInt64(drow.AssignmentId), cc.svDT);
                                // The posted date is taken as local time and converted to UTC
                                // before storing.
                                assignment.setDueDate(requestDueDate.ToUniversalTime());
                                assignment.store(wfCC);
                            }
                        }
                    }
                    // Each performer definition is reconciled against its picker: before is the
                    // set of stored performers, after is the set of picker entries, both keyed by
                    // lowercased login.
                    foreach (PerformerInfo performerInfo in performerInfos)
                    {
                        // Originator and process owner are never changed here, even if the request
                        // carries a picker for them.
                        if (performerInfo.PerformerDefName == "Originator" || performerInfo.PerformerDefName == "ProcessOwner")
                            continue;
                        // Must match the id built in ProcessPerformerDefs; a performer without a
                        // matching picker is left unchanged.
                        string controlName = "SVSwimlane_" + SVUtility.GetIdentifier(performerInfo.PerformerDefName);
                        PeopleEditor peopleEditor = (PeopleEditor)RecursiveFindControl(controlName);
                        if (peopleEditor != null)
                        {
                            // These tables map a lowercased login back to its stored performer or
                            // picker entry, so set results can be turned into records again.
                            Hashtable acrToWFPerformer = new Hashtable();
                            Hashtable acrToPickerEntity = new Hashtable();
                            ISet actors_before = new ListSet();
                            // Single quotes are doubled so the performer name stays inside the
                            // quoted filter literal; a null name becomes an empty string.
                            string escapedPerformerDefName = (performerInfo.PerformerDefName ?? "").Replace("'", "''");
                            foreach (WFPerformer p in WFPerformer.query(wfCC, "PerformerDefName='" + escapedPerformerDefName + "'", processId))
                            {
                                // Stored names are lowercased and, when possible, claim-decoded,
                                // so they compare with the lowercased picker descriptions.
                                string userLoginName = p.Name.ToLower();
                                try
                                {
                                    // Decoding runs only when a local claim provider manager
                                    // exists.
                                    SPClaimProviderManager spClaimProviderManager = SPClaimProviderManager.Local;
                                    if (spClaimProviderManager != null)
                                    {
                                        logger.Info("BRANCH: SPClaimProviderManager was non-null.");
                                        if (logger.IsDebugEnabled) logger.Debug("Decoding Claim for username: {0}", userLoginName);
                                        logger.Info("About to decode claim.");
                                        userLoginName = spClaimProviderManager.DecodeClaim(userLoginName).Value;
                                        logger.Info("Decoded claim.");
                                    }
                                }
                                catch
                                {
                                    // If decoding throws, the lowercased stored name is kept as
                                    // the key.
                                    logger.Info("Decoded claim failed. Continue with initial username.");
                                    if (logger.IsDebugEnabled) logger.Info("DecodeClaim of username failed. Continue with : {0}", userLoginName);
                                }
                                // Two stored performers that reduce to the same login share one
                                // set entry, and the later one replaces the earlier one in the
                                // map.
                                actors_before.Add(userLoginName);
                                acrToWFPerformer[userLoginName] = p;
                            }

                            // Get the picker entities belonging to the people editor control.
                            ISet actors_after = new ListSet();
                            for (int j = 0, cj = peopleEditor.Entities.Count; j < cj; j++)
                            {
                                PickerEntity p = (PickerEntity)peopleEditor.Entities[j];
                                string userLoginName = Convert.ToString(p.DisplayText);
                                // An entry with empty display text aborts the save with the
                                // localized user-not-found message, rolling back all earlier
                                // writes.
                                if (userLoginName.Length.Equals(0))
                                {
                                    string message = rm.GetString("SharePoint.Page.PeopleEditor.UserNotFound");
                                    throw new Exception(message);
                                }
                                // Picker entries are keyed by their lowercased description, so a
                                // match with a stored performer depends on both holding the same
                                // login text.
                                actors_after.Add(p.Description.ToLower());
                                acrToPickerEntity[p.Description.ToLower()] = p;
                            }

                            // With before {a, b} and after {b, c}: same is {b}, new is {c} and
                            // removed is {a}; b is left untouched.
                            ISet actors_same = actors_after.Intersect(actors_before);
                            ISet actors_new = (actors_after.Minus(actors_same));

                            foreach (string s in actors_new)
                            {
                                PickerEntity p = (PickerEntity)acrToPickerEntity[s];
                                string userLoginName = Convert.ToString(p.DisplayText);
                                if (userLoginName.Length.Equals(0))
                                {
                                    string message = rm.GetString("SharePoint.Page.PeopleEditor.UserNotFound");
                                    throw new Exception(message);
                                }
                                // A new performer record uses the picker key both as its reference
                                // and its login, with the email taken from the entity data and the
                                // display text as its name.
                                WFPerformer swap = new WFPerformer(
                                    processId,
                                    performerInfo.PerformerDefName, //The PerformerDefName
                                    p.Key, //The ACR
                                    Convert.ToString(p.EntityData["Email"]), //The Email
                                    Convert.ToString(p.DisplayText),//The DisplayName
                                    p.Key); //The UserLoginName
                                swap.store(wfCC);
                            }
                            // Stored performers no longer in the picker are detached rather than
                            // deleted.
                            ISet actors_disjoint = actors_before.Minus(actors_same);
                            foreach (string s in actors_disjoint)
                            {
                                WFPerformer swap = (WFPerformer)acrToWFPerformer[s];
                                // Setting the process id to 0 removes the record from this
                                // process; Update then writes that change.
                                swap.ProcId = 0;//Disassociates processId
                                swap.Update(wfCC);
                            }
                        }
                    }
                    // The commit happens only after every due date and performer has been
                    // processed.
                    wfCC.commitTransaction();
                }
                catch (Exception ex)
                {
                    // The rollback undoes every write made since beginTransaction before the
                    // exception is rethrown, so no redirect happens on failure.
                    wfCC.rollBackTransaction();
                    throw ex;
                }
            }
            trace_logger.Exiting();
            // Runs after the context wrapper is disposed and only when no exception escaped.
            SVUtility.DoRedirect(Request["Source"]);
        }

        /// <summary>
        /// Leaves without writing anything, going back to the page named by "Source".
        /// </summary>
        protected void CancelButton_Click(object sender, System.EventArgs e)
        {
            SVUtility.DoRedirect(Request["Source"]);
        }
        /// <summary>
        /// Adds a value to the list only if an equal value is not already present. Null and empty
        /// strings become string.Empty, and non-minimum DateTimes are converted to local time and
        /// cut to the date, so values from the same local day collapse into one entry.
        /// </summary>
        private void AppendToList(object theObject, ArrayList theList, SVDateTime svDT)
        {
            trace_logger.Entering();
            // Null and "" are normalized to one empty value, so both count as a single duplicate
            // entry.
            if ((theObject == null) || (theObject.GetType() == typeof(string) && (theObject.ToString().Length == 0)))
            {
                theObject = string.Empty;
            }
            // DateTime.MinValue is kept as-is, since it marks an absent date.
            if (theObject.GetType() == typeof(DateTime))
            {
                if ((DateTime)theObject != DateTime.MinValue)
                {
                    // The localized value comes from the page's configuration context set in
                    // OnInit, not from the svDT argument. For example, two times on the same local
                    // day give the same midnight value.
                    DateTime ldt = configurationContext.svDT.GetLocalizedTime((DateTime)theObject);
                    theObject = new DateTime(ldt.Year, ldt.Month, ldt.Day);
                }
            }
            // Contains uses Equals, so the date cut above is what makes values on the same day
            // equal.
            if (!theList.Contains(theObject))
            {
                theList.Add(theObject);
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Turns a value into display text: an empty string or DateTime.MinValue gives "(Empty)",
        /// other DateTimes give their short date, other strings are returned as-is, and null or any
        /// other type gives "".
        /// </summary>
        protected string GetValuePresentationString(object theValue)
        {
            trace_logger.Entering();
            string retval = "";
            if (theValue != null)
            {
                if (theValue.GetType() == typeof(string))
                {
                    retval = (theValue.ToString() == "" ? EMPTY_STRING : theValue.ToString());
                }
                else if (theValue.GetType() == typeof(DateTime))
                {
                    if ((DateTime)theValue == DateTime.MinValue)
                        retval = EMPTY_STRING;
                    else
                        retval = ((DateTime)theValue).ToShortDateString();
                }
            }
            trace_logger.Exiting();
            return retval;
        }
        #endregion
        /// <summary>
        /// Label shown for empty strings and absent dates in filter options.
        /// </summary>
        private static string EMPTY_STRING = "(Empty)";
        /// <summary>
        /// The three loggers share the declaring type's name; the "Trace." and "Timer." prefixes
        /// let method tracing and timing be switched separately from normal logging.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// Localized strings come from the "ZenteVex.ZenteVex" resources in the executing assembly,
        /// resolved by the current UI culture.
        /// </summary>
        protected static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

        #region WebForm Designer Generated Code

        /// <summary>
        /// Hooks Page_Load to the Load event and creates the page-level configuration context
        /// before the base class's init runs, so both are in place before Load.
        /// </summary>
        override protected void OnInit(EventArgs e)
        {
            //
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            //
            InitializeComponent();
            // This context is built from the current web's URL and supplies the time conversion
            // used by AppendToList.
            configurationContext = new SVConfigurationContext(SPControl.GetContextWeb(this.Context).Url);
            base.OnInit(e);
        }

        /// <summary>
        ///		Required method for Designer support - do not modify
        ///		the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.Load += new System.EventHandler(this.Page_Load);
        }
        
        private bool filter;
        /// <summary>
        /// Set only in Page_Load; GetMarkup and SaveButton_Click expect it to be filled, and they
        /// fail if it is still null.
        /// </summary>
        private IWorkflowAssignmentDataRowCollection rows;
        private Hashtable filters;
        private bool color;
        private Hashtable filterCandidateValues;
        private WorkflowConstants.Column orderBy;
        private WorkflowConstants.OrderDirection orderDirection;
        /// <summary>
        /// Set in OnInit on every request; AppendToList reads its date-time helper.
        /// </summary>
        private SVConfigurationContext configurationContext;
        #endregion
    }
}

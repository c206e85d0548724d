/*
 * Builds a SharePoint administration view of workflow processes as HTML and script. On Load,
 * Page_Load reads sort, filter, view and paging values from the request, queries the workflow data
 * source, and stores the matching process rows, the current user and the paging state in fields.
 * GetMarkup then turns those rows into a table and one SVCreateAdminEntry script call per row, so
 * it needs Page_Load to have run first. GetDistinctValuesMarkup writes a client-side function that
 * builds filter drop-downs from filterCandidateValues. OnInit hooks Page_Load to Load and creates
 * the configuration context that the data-source queries use.
 */
using System;
using System.IO;
using System.Data;
using System.Collections;
using System.Text;
using System.Reflection;
using System.Resources;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Administration;
using ZenteVex.Model;
using ZenteVex.SharePoint.Impl;
using ZenteVex.Core;
using ZenteVex.SVCore;

namespace ZenteVex.SharePoint.Page {
	/// <summary>
	/// All state is per request: Page_Load fills the fields, and the protected accessors and markup
	/// methods read them afterwards.
	/// </summary>
	public class AdminPage : AdminCommon {
		#region Parameters
		/// <summary>
		/// Set in Page_Load from the context web's CurrentUser; GetMarkup reads its LoginName
		/// without a null check, so Page_Load must have set it.
		/// </summary>
		private SPUser user;
				        
        /// <summary>
        /// Holds IWorkflowProcessDataRow items. Page_Load sets it from one of the query paths, or
        /// to an empty list on UnauthorizedAccessException; outside the Exceptions view it is
        /// trimmed to at most max entries.
        /// </summary>
        private IList rows;
        /// <summary>
        /// Parsed from the SortField request value; stays Column.None when that value is absent or
        /// empty.
        /// </summary>
        private ZenteVex.Model.WorkflowConstants.Column orderBy;
        private ZenteVex.Model.WorkflowConstants.OrderDirection orderDirection;
        /// <summary>
        /// Maps Column enum values to a string or DateTime, one entry per FilterFieldN/FilterValueN
        /// pair read in Page_Load.
        /// </summary>
        private Hashtable filters;
        /// <summary>
        /// Column to ArrayList of distinct values. It is null until the end of Page_Load's try
        /// block, which replaces it with a new empty Hashtable.
        /// </summary>
        private Hashtable filterCandidateValues = null;

        /// <summary>
        /// True only when the request value "filter" is exactly "1".
        /// </summary>
        private bool filter = false;
        
		/// <summary>
		/// Created in OnInit from the context web's URL and passed to every workflow data-source
		/// query in Page_Load.
		/// </summary>
		private SVConfigurationContext configurationContext = null;
		#endregion

		#region Debugging
		/// <summary>
		/// Logger names come from the declaring type; the trace and timer loggers add a prefix so
		/// each can be enabled on its own.
		/// </summary>
		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		#endregion

		#region Resources
		/// <summary>
		/// Supplies the localized column headings that GetMarkup writes.
		/// </summary>
		private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());
		#endregion

		#region I18N
		/// <summary>
		/// One token with two jobs: GetValuePresentationString shows it for an empty string or
		/// DateTime.MinValue, and Page_Load turns a filter value equal to it back into
		/// String.Empty.
		/// </summary>
		private static string EMPTY_STRING = "(Empty)";
		#endregion

        #region Accessors
        /// <summary>
        /// Read by GetMarkup; Page_Load assigns the field directly.
        /// </summary>
        private IList Rows {
            get {
                return rows;
            }
        }
        protected ZenteVex.Model.WorkflowConstants.Column OrderBy {
            get {
                return orderBy;
            }
        }
        protected ZenteVex.Model.WorkflowConstants.OrderDirection OrderDirection {
            get {
                return orderDirection;
            }
        }
		/// <summary>
		/// Backed by the color field in Globals, which starts true and is turned off only by a
		/// request "color" value of "0".
		/// </summary>
		protected bool Color {
			get {
				return color;
			}
		}
		protected bool Filter {
			get {
				return filter;
			}
        }
        /// <summary>
        /// Backed by the view field, which starts as "Running" and is replaced only by a non-empty
        /// "view" request value.
        /// </summary>
        protected string View {
            get {
                return view;
            }
        }
        /// <summary>
        /// Filled by Page_Load; keys are Column values, values are a string or a DateTime.
        /// </summary>
        protected Hashtable Filters {
            get {
                return filters;
            }
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Overloads object.GetType with a parameter and maps the row's exact runtime type to the
        /// code passed to SVCreateAdminEntry: 4 for the route-info wrapper, 2 for the blocked
        /// wrapper, 3 for the dangling wrapper, 1 for anything else. The check uses exact type
        /// equality, so a subclass of a wrapper gets 1.
        /// </summary>
        protected int GetType(IWorkflowProcessDataRow theRow) {
            if (theRow.GetType() == typeof(WorkflowProcessDataRowProcessRouteInfoImpl)) {
                return 4;
            }
            else if (theRow.GetType() == typeof(WorkflowProcessDataRowBlockedImpl)) {
                return 2;
            }
            else if (theRow.GetType() == typeof(WorkflowProcessDataRowDanglingImpl)) {
                return 3;
            }
            else {
                return 1;
            }
        }

        /// <summary>
        /// Returns an empty list while filterCandidateValues is null. Once the table exists, the
        /// Hashtable indexer returns null for a column without an entry, so callers must allow for
        /// a null result.
        /// </summary>
        protected IList GetFilterCandidateValues(ZenteVex.Model.WorkflowConstants.Column c) {
            IList ret = new ArrayList();
            if (filterCandidateValues != null) {
                ret = (IList)filterCandidateValues[c];
            }
            return ret;
        }

        /// <summary>
        /// A comma-separated list of process ids, set in Page_Load either from the SVIds request
        /// value or from the full result when it held more than max rows.
        /// </summary>
        protected string GetIds() {
            return ids;
        }

        /// <summary>
        /// Writes a script block that defines GetDistinctValues(fieldName). The function returns a
        /// select element with id and name "diidFilter" plus the field name, an "(All)" option with
        /// an empty value first, then the options of whichever column branch matches fieldName.
        /// Each candidate value is ScriptEncoded because it ends up inside a JavaScript string
        /// literal.
        /// </summary>
        protected string GetDistinctValuesMarkup() {
            string ret;
            try {
                StringWriter otw = new StringWriter();
                otw.WriteLine("<script language=\"javascript\">");
                otw.WriteLine("function GetDistinctValues(fieldName)");
                otw.WriteLine("{");

                // The C# escapes produce JavaScript string text with escaped quotes, so the
                // emitted attribute values read id="diidFilter<fieldName>" after concatenation in
                // the browser.
                otw.WriteLine("var ret = \"<select id=\\\"diidFilter\" + fieldName + \"\\\" name=\\\"diidFilter\" + fieldName + \"\\\"><option value=\\\"\\\">(All)</option>\";");
                if (filterCandidateValues != null) {
                    // One if block is written per key, so a fieldName with no key gets only the
                    // "(All)" option.
                    foreach (ZenteVex.Model.WorkflowConstants.Column c in filterCandidateValues.Keys) {
                        otw.Write("if(fieldName == '");
                        otw.Write(c.ToString());
                        otw.WriteLine("') {");
                        ArrayList vals = (ArrayList)filterCandidateValues[c];
                        int len1 = vals.Count;
                        for (int i1 = 0; i1 < len1; i1++) {
                            // Whether the column name ends in "Date" decides the cast: values
                            // under such a column must be DateTime, or the cast throws. They are
                            // formatted with the current culture's short date pattern "d".
                            if (c.ToString().EndsWith("Date")) {
                                otw.Write("ret += \"<option value=\\\"" + SPEncode.ScriptEncode(((DateTime)vals[i1]).ToString("d")) + "\\\">");
                                otw.Write(SPEncode.ScriptEncode(((DateTime)vals[i1]).ToString("d")));
                            }
                            else {
                                otw.Write("ret += \"<option value=\\\"" + SPEncode.ScriptEncode(vals[i1].ToString()) + "\\\">");
                                otw.Write(SPEncode.ScriptEncode(vals[i1].ToString()));
                            }
                            otw.WriteLine("</option>\";");
                        }
                        otw.WriteLine("}");
                    }
                }
                otw.WriteLine("ret += \"</select>\";");
                otw.WriteLine("return ret;");
                otw.WriteLine("}");
                otw.WriteLine("</script>");
                otw.Close();

                ret = otw.ToString();
            }
            catch(System.Exception er) {
                // Logged and rethrown, so the caller still sees the failure.
                logger.Error("Exception thrown: {0}", er.ToString());
                throw er;
            }
            return ret;
        }
        
        /// <summary>
        /// Renders one table row and one SVCreateAdminEntry call for each valid row that the
        /// current user is allowed to see. A row is skipped without a trace when its site cannot be
        /// opened or when the rights check below excludes it.
        /// </summary>
        protected string GetMarkup() {
			trace_logger.Entering();
			// Hack for SharePoint dirty keeping in which the page is reloaded when a user does not have rights.
			System.IO.StringWriter output = new System.IO.StringWriter();
            System.IO.StringWriter jsOutput = new System.IO.StringWriter();
			// With this flag off, an access-denied error reaches this code as an exception instead
			// of being handled by SharePoint; the finally block puts back the saved value on every
			// path.
			bool savedSetting = SPSecurity.CatchAccessDeniedException;
			SPSecurity.CatchAccessDeniedException = false;

			try {
				// The GUID, with dashes replaced by underscores, prefixes every per-row element
				// id, for example "<guid>_0", "<guid>_0_table" and "<guid>_0_img", so ids differ
				// between renders.
				Guid daGuid = System.Guid.NewGuid();
				String guidString = daGuid.ToString();
				guidString = guidString.Replace("-", "_");
				// Advances only for rendered rows, so the row ids stay consecutive even when rows
				// are skipped.
				int rowCounter = 0;
				
				string serverRelativeUrl = "";
                
				SPWeb web = SPControl.GetContextWeb(Context);
                // Despite its name, the variable holds web.Url. It keys the configuration lookup
                // and is passed as the second argument of each SVCreateAdminEntry call.
                serverRelativeUrl = web.Url;
                logger.Info("About to call first HasManageListsRights().");
                if (logger.IsDebugEnabled) {
                    logger.Debug("User: {0}", new object[] { user.LoginName });
                }
                // The right on the page's own web, combined below with the right on each row's web
                // to decide whether a row is shown.
                bool hasManageListsRightsOnContainingWeb = SVUtility.HasManageListsRights(user.LoginName, web.Site.ID, web.ID);
				if (logger.IsDebugEnabled) {
					logger.Debug("Manage Lists: {0}", hasManageListsRightsOnContainingWeb);
				}

                IConfigurationFactory factory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
                SVConfigurationContext theContext = new SVConfigurationContext(serverRelativeUrl);
                IConfiguration config = factory.GetConfiguration(theContext);

				// The threshold is in days unless the units setting is "hours" (case-insensitive),
				// and it is then kept in hours. Example: the default of 7 days becomes 168; "12"
				// with units "hours" stays 12. A non-numeric setting makes Convert.ToInt32 throw.
				int warnThreshold = 7;
				if(config.GetValue("ColorWarningThreshold") != null && config.GetValue("ColorWarningThreshold").Length > 0) {
					warnThreshold = Convert.ToInt32(config.GetValue("ColorWarningThreshold"));
				}
				string warningThresholdUnits = config.GetValue("ColorWarningThresholdUnits", "days");
				if(String.Compare("hours", warningThresholdUnits, true) != 0) {
					warnThreshold = warnThreshold * 24;
				}
				
                // Ten heading cells. Each data row below writes ten cells in the same order: item,
                // directory, list, site, process, originator, status, created, due, completed.
                output.WriteLine("<table width=\"100%\" summary=\"Tasks\" border=\"0\" rules=\"rows\" cellspacing=\"0\" cellpadding=\"0\">");
                output.WriteLine("<tr>");
                output.Write("<th class=\"ms-vh\">");
						output.Write(rm.GetString("AdminWebPart.Item"));
						output.Write("&nbsp;");
						output.WriteLine("</th>");
						output.Write("<th class=\"ms-vh\">");
						output.Write(rm.GetString("SharePoint.Page.TaskListPage.Directory"));
						output.Write("&nbsp;");
						output.WriteLine("</th>");
						output.Write("<th class=\"ms-vh\">");
						output.Write(rm.GetString("SharePoint.Page.TaskListPage.ListName"));
						output.Write("&nbsp;");
						output.WriteLine("</th>");
						output.Write("<th class=\"ms-vh\">");
						output.Write(rm.GetString("SharePoint.Page.TaskListPage.Site"));
						output.Write("&nbsp;");
						output.WriteLine("</th>");
						output.Write("<th class=\"ms-vh\">");
						output.Write(rm.GetString("Common.ProcessName"));
						output.Write("&nbsp;");
						output.WriteLine("</th>");
						output.Write("<th class=\"ms-vh\">");
						output.Write(rm.GetString("Common.Originator"));
						output.Write("&nbsp;");
						output.WriteLine("</th>");
						output.Write("<th class=\"ms-vh\">");
						output.Write(rm.GetString("Common.Status"));
						output.Write("&nbsp;");
						output.WriteLine("</th>");
						output.Write("<th class=\"ms-vh\">");
						output.Write(rm.GetString("Common.CreationDate"));
						output.Write("&nbsp;");
						output.WriteLine("</th>");
						output.Write("<th class=\"ms-vh\">");
						output.Write(rm.GetString("Common.DueDate"));
						output.Write("&nbsp;");
						output.WriteLine("</th>");
						output.Write("<th class=\"ms-vh\">");
						output.Write(rm.GetString("SharePoint.Page.TaskListPage.CompletedDate"));
						output.Write("&nbsp;");
						output.WriteLine("</th>");
				output.WriteLine("</tr>");
				
                // Caches the rights result under login name plus site GUID plus web GUID, so
                // HasManageListsRights runs once per distinct web per render.
                Hashtable hm = new Hashtable();
				for (int i = 0, len = Rows.Count; i < len; i++) {
					IWorkflowProcessDataRow theRow = (IWorkflowProcessDataRow)Rows[i];

                    // Invalid rows produce no markup or script and do not advance rowCounter.
                    if (theRow.IsValidItem) {
                        string theReferenceId = theRow.ReferenceId;
                        string theContextPath = theRow.ContextPath;
                        
                        int theType;
                        string theHost;
                        string theServerRelativeUrl;
                        bool isCheckedOut = false;
                        bool hasManageListsRights = false;
                        Guid webGuid = Guid.Empty;
                        Guid siteGuid = Guid.Empty;
                        string webGuidSiteGuidAndUser = null;

                        SPSite theSite = null;
                        SPWeb theWeb = null;
                        bool shouldContinue = false;
                        // The elevation here is needed because we cannot
                        // guarantee that the user has rights to the
                        // secondary site.
                        SVCoreUtility.RunWithElevatedPrivileges(delegate() {
                            try {
                                // Opened under elevation from the row's context path; only the two
                                // IDs and the checked-out flag are kept after the using block
                                // disposes the site and web.
                                using (SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(SVUtility.GetFullyQualifiedUrl(theContextPath))) {
                                    theWeb = siteWebPair.Web;
                                    theSite = siteWebPair.Site;
                                    siteGuid = theSite.ID;
                                    webGuid = theWeb.ID;
                                    SPFile file = SVUtility.GetFile(theReferenceId, theWeb);
                                    if (file != null && file.Exists) {
                                        isCheckedOut = file.CheckedOutBy != null;
                                    }
                                }
                            }
                            catch (UnauthorizedAccessException badUserError) {
                                logger.Error("An error occured: {0}.", badUserError.Message);
                                logger.Error("Stacktrace: {0}.", badUserError.StackTrace);
                                // A continue statement cannot leave an anonymous delegate to reach
                                // the outer loop, so the flag carries the skip decision out to the
                                // check below.
                                shouldContinue = true;
                            }
                        });
                        if (shouldContinue) {
                            continue;
                        }

                        // For example, login "user1" with site GUID S and web GUID W gives the key
                        // "user1SW", and every later row on the same web reuses the cached value.
                        webGuidSiteGuidAndUser = user.LoginName + siteGuid + webGuid;
                        if (hm[webGuidSiteGuidAndUser] != null) {
                            hasManageListsRights = (bool)hm[webGuidSiteGuidAndUser];
                        }
                        else {
                        logger.Info("About to call second HasManageListsRights().");
                        if (logger.IsDebugEnabled) {
                            logger.Debug("User: {0}", user.LoginName);
                        }
                        hasManageListsRights = SVUtility.HasManageListsRights(user.LoginName, siteGuid, webGuid);
                        if (logger.IsDebugEnabled) {
                            logger.Debug("Manage Lists On Containing Web: {0}", hasManageListsRights);
                        }
                        hm[webGuidSiteGuidAndUser] = hasManageListsRights;
                        }
                        
                        // This is placed here for performance purposes.
                        if (hasManageListsRightsOnContainingWeb && !hasManageListsRights && theRow.Originator != user.LoginName) {
                            // The row is dropped when the user manages lists on the current web,
                            // lacks that right on the row's web, and did not start the process.
                            // Without the right on the current web this check drops nothing.
                            continue;
                        }

                        theType = GetType(theRow);
                        theHost = theRow.Context;
                        // Filled from ProcessStatus and written in the Status column.
                        theServerRelativeUrl = theRow.ProcessStatus;
                        string processStatusCode = theRow.ProcessStatusCode;
                        string processId = theRow.ProcessId;
                        string processName = theRow.ProcessName;
                        string originator = theRow.Originator;
                        // DateTime.MinValue marks a missing date; these flags decide between a
                        // formatted value and a blank cell.
                        bool hasDueDate = theRow.DueDate != DateTime.MinValue;
                        bool hasCreationDate = theRow.CreationDate != DateTime.MinValue;
                        bool hasCompletionDate = theRow.CompletionDate != DateTime.MinValue;
                        object dueDate = theRow.DueDate;
                        object creationDate = theRow.CreationDate;
                        object completionDate = theRow.CompletionDate;
                        string listName = theRow.ListName;
                        string fileUrl = theRow.FileUrl;
                        string itemName = theRow.ShortItemName;
                        string directoryName = theRow.DirectoryName;

                        DateTime now = DateTime.Now;
                        // A row without a due date has DateTime.MinValue, which gives a large
                        // negative span. Such a row is given neither the overdue nor the warning
                        // style. Colouring applies only to status code "2".
                        TimeSpan span = ((DateTime)dueDate).Subtract(now);
                        bool isOverdue = false;
                        if (Color) {
                            // Worked cases with warnThreshold 168: due 2 hours ago gives a
                            // negative span, so the overdue style; due in 100 hours gives 100 <
                            // 168, so the warn style; due in 200 hours keeps the normal style. The
                            // three style names come from configuration with these defaults.
                            if (processStatusCode == "2") {
                                string style = config.GetValue("ProcessStyleNormal", "sv-task-list-normal");
                                if (hasDueDate && span.TotalMilliseconds < 0) {
                                    style = config.GetValue("ProcessStyleOverdue", "sv-task-list-overdue");
                                    isOverdue = true;
                                }
                                else if (hasDueDate && span.TotalHours < warnThreshold) {
                                    style = config.GetValue("ProcessStyleWarn", "sv-task-list-warn");
                                }
                                
                                output.Write("<tr class=\"" + style + "\">");
                            }
                            else {
                                output.Write("<tr>");
                            }
                        }
                        else {
                            output.Write("<tr>");
                        }
                    
                        string tmp = "";
                        tmp = theContextPath;
                    
                        output.Write("<td class=\"ms-vb2\">");
                        // The mouse handlers receive the row id, and the inner table's id is that
                        // id plus "_table".
                        output.Write("<table border=\"0\" onmouseover=\"javascript:SVOnMouseOver(this, '" + guidString.ToString() + "_" + rowCounter.ToString() + "')\" onmouseout=\"javascript:SVOnMouseOut(this, '" + guidString.ToString() + "_" + rowCounter.ToString() + "')\" cellpadding=\"0\" cellspacing=\"0\" width=\"100%\" onmousedown=\"javascript:SVOnMouseDown(this, event, '" + guidString.ToString() + "_" + rowCounter.ToString() + "', '" + guidString.ToString() + "_" + rowCounter.ToString() + "');\" id=\"" + guidString.ToString() + "_" + rowCounter.ToString() + "_table\">");
                        output.Write("<tr>");
                        output.Write("<td class=\"ms-vb\">");
                        // isOverdue can only be true when Color is on, so the red link appears
                        // only on coloured, overdue rows.
                        if (Color && isOverdue != false) {
                            output.Write("<a target=\"_blank\" onmousedown=\"javascript:SVOnAnchorDown();\" onmouseup=\"javascript:SVOnAnchorUp();\" onmouseout=\"javascript:SVOnAnchorOut();\" style=\"color: #EE0000\" href=\"" + SPEncode.HtmlEncode(fileUrl) + "\">");
                        }
                        else {
                            output.Write("<a target=\"_blank\" onmousedown=\"javascript:SVOnAnchorDown();\" onmouseup=\"javascript:SVOnAnchorUp();\" onmouseout=\"javascript:SVOnAnchorOut();\" href=\"" + SPEncode.HtmlEncode(fileUrl) + "\">");
                        }
                        output.Write(SPEncode.HtmlEncode(itemName));
                        output.Write("</a></td>");
                        // The blank image gets the row id plus "_img", giving one addressable
                        // element per row next to the link.
                        output.Write("<td align=\"right\"><img border=\"0\" id=\"" + guidString.ToString() + "_" + rowCounter.ToString() + "_img\" src=\"/_layouts/images/blank.gif\" width=\"13\"></td></tr></table>");
                        output.Write("</td>");

                        output.Write("<td class=\"ms-vb2\">");
                        output.Write(SPEncode.HtmlEncode(directoryName));
                        output.Write("</td>");

                        output.Write("<td class=\"ms-vb2\">");
                        output.Write(SPEncode.HtmlEncode(listName));
                        output.Write("</td>");

                        output.Write("<td class=\"ms-vb2\">");
                        // The Site column shows the row's context path.
                        output.Write(SPEncode.HtmlEncode(tmp));
                        output.Write("</td>");

                        output.Write("<td class=\"ms-vb2\">");
                        output.Write(SPEncode.HtmlEncode(processName));
                        output.Write("</td>");

                        output.Write("<td class=\"ms-vb2\">");
                        output.Write(SPEncode.HtmlEncode(originator));
                        output.Write("</td>");

                        output.Write("<td class=\"ms-vb2\">");
                        output.Write(SPEncode.HtmlEncode(theServerRelativeUrl));
                        output.Write("</td>");

                        output.Write("<td class=\"ms-vb2\">");
                        object tmpObj = creationDate;
                        // Dates are written with DateTime.ToString() in the current culture, which
                        // includes the time, unlike the short-date format used in the filter
                        // drop-downs.
                        if (hasCreationDate && tmpObj.GetType() == typeof(DateTime)) {
                            output.Write(((DateTime)tmpObj).ToString());
                        }
                        else {
                            output.Write("&nbsp;");
                        }
                        output.Write("</td>");

                        output.Write("<td class=\"ms-vb2\">");
                        tmpObj = dueDate;
                        if (hasDueDate && tmpObj.GetType() == typeof(DateTime)) {
                            output.Write(((DateTime)tmpObj).ToString());
                        }
                        else {
                            output.Write("&nbsp;");
                        }
                        output.Write("</td>");

                        output.Write("<td class=\"ms-vb2\">");
                        tmpObj = completionDate;
                        if (hasCompletionDate && tmpObj.GetType() == typeof(DateTime)) {
                            output.Write(((DateTime)tmpObj).ToString());
                        }
                        else {
                            output.Write("&nbsp;");
                        }
                        output.Write("</td>");

                        output.Write("</tr>");

                        string theModifyUrl = fileUrl;
                        // Arguments in order: row id, web URL, process id, status code, type code,
                        // host, file URL, context path, manage-lists right, whether the user is
                        // the originator, checked-out flag, list GUID, item id, cancel flag. The
                        // process id, status code and item id are written unquoted, so they must
                        // already be valid JavaScript numbers.
                        jsOutput.Write("SVCreateAdminEntry(\"");
                        jsOutput.Write(guidString.ToString() + "_" + rowCounter.ToString());
                        jsOutput.Write("\", \"");
                        jsOutput.Write(SPEncode.ScriptEncode(serverRelativeUrl));
                        ReferenceId referenceId = new ReferenceId(theReferenceId);
                        // CancelEnabled is looked up at site, web and list scope with "true" as
                        // the default, so cancel can be turned off per list.
                        bool renderCancelAction = SVUtility.IsAffirmative(config.GetValue("CancelEnabled", "true", siteGuid.ToString(), webGuid.ToString(), referenceId.GetListGuid()));
                        jsOutput.Write("\", " + processId + ", " + processStatusCode + ", " + theType + ", '" + SPEncode.ScriptEncode(theHost) + "', '" + SPEncode.ScriptEncode(theModifyUrl) + "', '" + SPEncode.ScriptEncode(theContextPath) + "', " + hasManageListsRights.ToString().ToLower() + ", " + (user.LoginName == originator).ToString().ToLower() + ", " + isCheckedOut.ToString().ToLower() + ", \"" + SPEncode.ScriptEncode(referenceId.GetListGuid()) + "\", " + referenceId.GetItemId() + ", " + renderCancelAction.ToString().ToLower() + ")" + ";");
                        jsOutput.WriteLine("");

                        rowCounter++;
                    }
				}
            }
			catch(System.Exception er) {
				// Logged as a warning and rethrown; the finally block still restores the
				// access-denied setting.
				logger.Warn("Exception thrown: {0}", er.ToString());
				throw er;
			}
			finally {
				SPSecurity.CatchAccessDeniedException = savedSetting;
			}


			output.WriteLine("</table>");
            // The script block follows the closed table, so every element id that the
            // SVCreateAdminEntry calls name is already in the markup.
            String txt = output.ToString() + "<script language=\"javascript\">\r\n" + jsOutput.ToString() + "\r\n</script>";

			trace_logger.Exiting();
            return txt;
		}
		#endregion

		#region Events
        // The business logic runs here.
		private void Page_Load(object sender, System.EventArgs ev) {


			trace_logger.Entering();

            // The timer manager runs only when the timer logger has debug enabled; the matching
            // Stop near the end of the method uses the same check.
            if (timer_logger.IsDebugEnabled) {
                SVTimerManager.Initialize();
                SVTimerManager.Start(MethodBase.GetCurrentMethod().DeclaringType.ToString() + "." + MethodBase.GetCurrentMethod().Name);
            }
			
			// Start time for the elapsed-time entries written at "start" and "finish".
			System.DateTime then = System.DateTime.Now;

			timer_logger.Debug("Point {1}: {0}", System.DateTime.Now.Subtract(then), "start");
			// Hack for SharePoint dirty keeping in which the page is reloaded when a user does not have rights.
			bool savedSetting = SPSecurity.CatchAccessDeniedException;
			// As in GetMarkup, access-denied errors must reach this code as exceptions; here
			// UnauthorizedAccessException becomes an empty result instead of a SharePoint
			// redirect.
			SPSecurity.CatchAccessDeniedException = false;

			try {
				logger.Info("About to get the current SPWeb.");
				SPWeb web = SPControl.GetContextWeb(Context);
				logger.Info("About to get the current SPUser.");
				SPUser user = web.CurrentUser;
				// Stored for GetMarkup, which needs the login name for the rights checks and the
				// originator comparison.
				this.user = user;

				// Read the sorting column.
				string sortField = Request["SortField"];
				ZenteVex.Model.WorkflowConstants.Column theOrderedBy = ZenteVex.Model.WorkflowConstants.Column.None;
				if(sortField != null && sortField.Length > 0) {
					// The parse ignores case; a name that matches no Column throws, and the
					// general catch logs and rethrows it.
					theOrderedBy = (ZenteVex.Model.WorkflowConstants.Column)Enum.Parse(typeof(ZenteVex.Model.WorkflowConstants.Column), sortField, true);
				}
				this.orderBy = theOrderedBy;
				
				// Read the sorting direction.
				string sortDir = Request["SortDir"];
				// Any SortDir other than "Desc", including a missing one, sorts ascending.
				ZenteVex.Model.WorkflowConstants.OrderDirection theOrderDirection = ZenteVex.Model.WorkflowConstants.OrderDirection.Ascending;
				if(sortDir == "Asc") {
					theOrderDirection = ZenteVex.Model.WorkflowConstants.OrderDirection.Ascending;
				}
				else if(sortDir == "Desc") {
					theOrderDirection = ZenteVex.Model.WorkflowConstants.OrderDirection.Descending;
				}
                this.orderDirection = theOrderDirection;

                // Filters are read as consecutive numbered pairs starting at 1, and the first
                // missing FilterFieldN ends the loop. Example: with FilterField1, FilterField2 and
                // FilterField4, only the first two are read.
                int filterCount = 1;

                filters = new Hashtable();
                
                ArrayList filterList = new ArrayList();

                logger.Info("About to process the filter settings.");
                while (true) {
					String filterField = Request["FilterField" + filterCount];
                    if (filterField == null) {
                        break;
                    }

					String filterValue = Request["FilterValue" + filterCount];
                    // For a non-date field, a missing value or the "(Empty)" token becomes an
                    // empty string. Here Enum.Parse is case-sensitive, and a repeated field name
                    // makes Hashtable.Add throw.
                    if (!filterField.EndsWith("Date")) {
						if(filterValue == null || filterValue == EMPTY_STRING) {
							filterValue = String.Empty;
						}
						filters.Add(Enum.Parse(typeof(ZenteVex.Model.WorkflowConstants.Column), filterField), filterValue);
						filterList.Add(new FilterStringImpl(filterField, filterValue));
					}
                    else {
						// A date filter with a missing or empty value is dropped entirely;
						// otherwise DateTime.Parse reads the value with the current culture.
						if(filterValue != null && filterValue.Length > 0) {
							DateTime theDate = DateTime.Parse(filterValue);
                        
							filters.Add(Enum.Parse(typeof(ZenteVex.Model.WorkflowConstants.Column), filterField), theDate);
							filterList.Add(new FilterDateTimeImpl(filterField, theDate));
						}
                    }

                    filterCount++;
				}
                logger.Info("Processed the filter settings.");

                IWorkflowFilter filterFromStuff = null;
                // A compound filter is built only from at least one request filter; otherwise
                // nothing from the request is added.
                if (filterList.Count > 0) {
                    filterFromStuff = new FilterCompoundImpl(filterList);
                }
                
                ArrayList theList = new ArrayList();

				// Grab the filter.
				this.filter = "1" == (string)Request["filter"];

				// Grab the color setting.
				this.color = !("0" == (string)Request["color"]);
                
				// Gets what the user requested to view.
				if (Request["view"] != null && Request["view"].ToString().Length > 0) {
					// Keeps the "Running" default unless the request gives a non-empty view.
					view = Request["view"].ToString();
				}

				if (logger.IsDebugEnabled) {
					logger.Debug("View: {0}", view);
				}
				// "Exceptions" and "All" add no view filter. "Running" filters on the running
				// state, "DueToday" on today's UTC date, and "Rejected" ORs the rejected and
				// cancelled states. Any other view adds nothing and then takes the non-Exceptions
				// path.
				switch (view) {
					case "Exceptions":
						break;
					case "All":
						break;
					case "Running":
						theList.Add(new FilterIntImpl("ProcessStatusCode", (int)ZenteVex.WorkFlow.WFProcessState.Running));
						break;
					case "DueToday":
						theList.Add(new FilterDateTimeImpl("DueDate", DateTime.UtcNow));
						break;
					case "Rejected":
						ArrayList tmpValuesRejected = new ArrayList();
						tmpValuesRejected.Add(new FilterIntImpl("ProcessStatusCode", (int)ZenteVex.WorkFlow.WFProcessState.Rejected));
						tmpValuesRejected.Add(new FilterIntImpl("ProcessStatusCode", (int)ZenteVex.WorkFlow.WFProcessState.Cancelled));
						theList.Add(new FilterCompoundImpl(tmpValuesRejected, FilterCompoundImpl.OR));
						break;
				}

				logger.Info("About to get the IWorkflowDataSource.");
                IWorkflowDataSource workflowDataSource = (IWorkflowDataSource)InstanceFactory.GetInstance().GetClassInstance(typeof(IWorkflowDataSource));

                if (filterFromStuff != null) {
                    // The view filter and the request filters end up together in theList, which
                    // later becomes one compound filter.
                    theList.Add(filterFromStuff);
                }

				// The Exceptions view collects three kinds of rows, but only for a ManageLists
				// user; for anyone else allValues stays empty and so does the result.
				if (view == "Exceptions") {
                    logger.Info("About to process for the view 'Exceptions'.");
                    ArrayList allValues = new ArrayList();
                    ArrayList relevantValues = new ArrayList();
                    if (ManageLists) {
                        logger.Info("About to process the preupload entries.");
                        relevantValues.Clear();
                        DateTime now = DateTime.Now;
                        
                        // 3,000,000,000 ticks of 100 ns is 300 seconds, so spread is five minutes
                        // before now.
                        DateTime spread = new DateTime(now.Ticks - 3000000000);
                        IList tmpRouteInfoRelevantValues = DataSource.GetPreUploadEntries(spread, SPControl.GetContextWeb(this.Context).Url);
                        foreach (ProcessRouteInfo info in tmpRouteInfoRelevantValues) {
                            relevantValues.Add(new WorkflowProcessDataRowProcessRouteInfoImpl(info));
                        }

                        allValues.AddRange(relevantValues);
                        logger.Info("Processed the preupload entries.");

                        logger.Info("About to process blocked processes.");
                        relevantValues.Clear();
                        // hm1 makes each process id checked only once. A process is kept as
                        // blocked only when none of its assignments has status code 1 or 2, and
                        // only when QueryProcess returns a row for it.
                        IWorkflowAssignmentDataRowCollection assignmentRows = workflowDataSource.QueryAssignments(ZenteVex.Model.WorkflowConstants.Column.None, ZenteVex.Model.WorkflowConstants.OrderDirection.Ascending, new FilterIntImpl("AssignmentStatusCode", 8), this.configurationContext);
                        Hashtable hm1 = new Hashtable();
                        for (int i1 = 0; i1 < assignmentRows.Count; i1++) {
                            IWorkflowAssignmentDataRow row = assignmentRows[i1];
                            if (hm1[row.ProcessId] == null) {
                                hm1[row.ProcessId] = "1";
                                IWorkflowAssignmentDataRowCollection projectAssignments = workflowDataSource.QueryProcessAssignments(Convert.ToInt64(row.ProcessId), ZenteVex.Model.WorkflowConstants.Column.None, ZenteVex.Model.WorkflowConstants.OrderDirection.Ascending, null, this.configurationContext);
                                bool addMe = true;
                                for (int i2 = 0; i2 < projectAssignments.Count; i2++) {
                                    IWorkflowAssignmentDataRow projectAssignment = projectAssignments[i2];
                                    if (Convert.ToInt32(projectAssignment.AssignmentStatusCode) == 2 || Convert.ToInt32(projectAssignment.AssignmentStatusCode) == 1) {
                                        addMe = false;
                                        break;
                                    }
                                }
                                if (addMe) {
                                    IWorkflowProcessDataRow instance = workflowDataSource.QueryProcess(SPControl.GetContextWeb(this.Context), Convert.ToInt64(row.ProcessId), this.configurationContext);
                                    if (instance != null) {
                                        relevantValues.Add(new WorkflowProcessDataRowBlockedImpl(instance));
                                    }
                                }
                            }
                        }
                        allValues.AddRange(relevantValues);
                        logger.Info("Processed blocked processes.");

                        logger.Info("About to process dangling processes.");
                        relevantValues.Clear();
                        ArrayList tmpFilterValues = new ArrayList();
                        // Dangling rows are those marked not valid while still in the running
                        // state.
                        tmpFilterValues.Add(new FilterObjectImpl("Valid", false));
                        tmpFilterValues.Add(new FilterIntImpl("ProcessStatusCode", (int)ZenteVex.WorkFlow.WFProcessState.Running));
                        tmpRouteInfoRelevantValues = workflowDataSource.QueryProcesses(SPControl.GetContextWeb(this.Context), ZenteVex.Model.WorkflowConstants.Column.None, ZenteVex.Model.WorkflowConstants.OrderDirection.Ascending, new FilterCompoundImpl(tmpFilterValues), this.configurationContext).GetList();
                        foreach (IWorkflowProcessDataRow instance in tmpRouteInfoRelevantValues) {
                            relevantValues.Add(new WorkflowProcessDataRowDanglingImpl(instance));
                        }

                        allValues.AddRange(relevantValues);
                        logger.Info("Processed dangling processes.");
                    }

                    // The combined rows are wrapped, then sorted and filtered in memory with the
                    // same order and filters as the other views.
                    rows = workflowDataSource.ApplyCriteria(workflowDataSource.Wrap(allValues), orderBy, orderDirection, new FilterCompoundImpl(theList)).GetList();
				}
				else {
                    logger.Info("About to process 'non-Exceptions' view.");
                    // A user without ManageLists sees only processes they started.
                    if (!ManageLists) {
                        theList.Add(new FilterStringImpl("Originator", user.LoginName));
                    }

                    // The page size comes from SVMax when present, otherwise from
                    // DetailViewPageSize with a default of 25.
                    if (Request["SVMax"] != null && Request["SVMax"].Length > 0) {
                        max = Convert.ToInt32(Request["SVMax"]);
                    } else {
                        IConfigurationFactory factory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
                        SVConfigurationContext theContext = new SVConfigurationContext(SPControl.GetContextWeb(this.Context).Url);
                        IConfiguration config = factory.GetConfiguration(theContext);

                        int theMax = Convert.ToInt32(config.GetValue("DetailViewPageSize", "25"));
                        max = theMax;
                    }

                    if (Request["SVPage"] != null && Request["SVPage"].Length > 0) {
                        // Both of these could be modified from
                        // the client, although neither modification
                        // would have significant value.    
                        count = Convert.ToInt32(Request["SVCount"]);
                        // A non-empty SVPage means a later page, so the id list and total count
                        // from the earlier response are taken from the request instead of
                        // rerunning the full query.
                        ids = Request["SVIds"].ToString();
                        
                        int theMax = max;
                        int thePage = Convert.ToInt32(Request["SVPage"]);
                        String[] theIds = Request["SVIds"].Split(',');
                        // Pages start at 0. Example: max 25 and page 2 give indices 50 to 74; if
                        // SVIds has only 60 ids, ids 50 to 59 are queried.
                        int startIndex = theMax * thePage;
                        int endIndex = startIndex + theMax - 1;
                        ArrayList processIdsList = new ArrayList();
                        
                        for (int i = startIndex; i <= endIndex; i++) {
                            if (i >= theIds.Length) {    
                                break;
                            }
                            processIdsList.Add(Convert.ToInt64(theIds[i]));
                        }

                        rows = workflowDataSource.QueryProcesses(SPControl.GetContextWeb(this.Context), processIdsList, this.configurationContext).GetList();
                    }
                    else {
                        // With no SVPage value, the full sorted and filtered query runs.
                        rows = workflowDataSource.QueryProcesses(SPControl.GetContextWeb(this.Context), orderBy, orderDirection, new FilterCompoundImpl(theList), this.configurationContext).GetList();
                    }
                    
                    if (rows.Count > 0) {
                        SPWeb theWeb = SPControl.GetContextWeb(this.Context);
                        InvalidItemCache invalidItemCache = InvalidItemCache.GetInstance(user.LoginName);
                        Hashtable theWebStatuses = invalidItemCache.GetWebs();
                        Hashtable theListStatuses = invalidItemCache.GetLists();
                        Hashtable theReferenceIdStatuses = invalidItemCache.GetItems();
                        
                        SVCoreUtility.RunWithElevatedPrivileges(delegate() {
                            // Both filters run elevated: first the user's permissions, then the
                            // cached invalid webs, lists and items, with max passed on to the
                            // validity check.
                            rows = SVUtility.GetPermissionFilteredRows(rows, user.LoginName, theWeb.Site.ID.ToString(), theWeb.ID.ToString(), ManageLists);
                            rows = SVUtility.GetValidDataRows(rows, theWebStatuses, theListStatuses, theReferenceIdStatuses, max);
                        });
                    }
                    
                    // Only enforce at max of pageLength.
                    if (rows.Count > max) {
                        // With more rows than fit on a page, all their process ids are kept in ids
                        // and their number in count, and the list is then cut to max. Example: 60
                        // rows with max 25 give 60 ids, count 60 and 25 rendered rows; a later
                        // page request sends those ids back.
                        StringWriter tmpWriter = new StringWriter();
                        bool havePrinted = false;
                        foreach (IWorkflowProcessDataRow row in rows) {
                            if (havePrinted) {
                                tmpWriter.Write(",");
                            }
                            tmpWriter.Write(row.ProcessId);
                            havePrinted = true;
                        }                                
                        ids = tmpWriter.ToString();
                        
                        int theCount = rows.Count;
                        count = theCount;

                        while (rows.Count > max) {
                            rows.RemoveAt(rows.Count - 1);
                        }
                    }
				}

				// Replaced with an empty table, so GetDistinctValuesMarkup writes a function with
				// no per-column branches.
				filterCandidateValues = new Hashtable();
			}
            catch (UnauthorizedAccessException) {
                logger.Warn("Caught SP access denied exception");
                // Access denied while loading gives an empty row list, so GetMarkup renders only
                // the header row.
                rows = new ArrayList();
                }
			catch (System.Exception er) {
				logger.Warn("Exception thrown: {0}", er.ToString());
				throw er;
			}
			finally {
				SPSecurity.CatchAccessDeniedException = savedSetting;
			}

			if (timer_logger.IsDebugEnabled) {
                // Stops the timer started at the beginning of the method and logs its collected
                // data.
                SVTimerManager.Stop();
                timer_logger.Debug("Performance Data: {0}", SVTimerManager.GetPerformanceData());
            }
            
            timer_logger.Debug("Point {1}: {0}", System.DateTime.Now.Subtract(then), "finish");

			trace_logger.Exiting();
		}

		/// <summary>
		/// Adds a value to a distinct-value list. Null and empty strings both become string.Empty,
		/// and a DateTime other than MinValue is localized and cut to its date, so 14:30 and 09:00
		/// on the same local day become one entry. Contains compares by Equals.
		/// </summary>
		private void AppendToList(object theObject, ArrayList theList, SVDateTime svDT) {
			if(theObject == null || (theObject.GetType() == typeof(string) && theObject.ToString().Length == 0)) {
				theObject = string.Empty;
			}
			if(theObject.GetType() == typeof(DateTime) && (DateTime)theObject != DateTime.MinValue) {
				DateTime candidate = (DateTime)theObject;
				candidate = svDT.GetLocalizedTime(candidate);
				theObject = new DateTime(candidate.Year, candidate.Month, candidate.Day);
			}
			if(!theList.Contains(theObject)) {
				theList.Add(theObject);
			}				
		}

		/// <summary>
		/// Turns a value into display text: an empty string or DateTime.MinValue gives the
		/// "(Empty)" token that Page_Load maps back to an empty filter, other DateTimes give the
		/// short date, and null or any other type gives "".
		/// </summary>
		protected string GetValuePresentationString(object theValue) {
			string ret = "";
			if(theValue != null) {
				if(theValue.GetType() == typeof(string)) {
					if(theValue.ToString() == "") {
						ret = EMPTY_STRING;
					}
					else {
						ret = theValue.ToString();
					}
				}
				else if(theValue.GetType() == typeof(DateTime)) {
					if((DateTime)theValue == System.DateTime.MinValue) {
						ret = EMPTY_STRING;
					}
					else {
						ret = ((System.DateTime)theValue).ToShortDateString();
					}
				}
			}
			return ret;
		}
		#endregion
		
			
		#region Initialize
		/// <summary>
		/// Load is hooked and configurationContext created before base.OnInit, so both are ready
		/// when Page_Load runs.
		/// </summary>
		override protected void OnInit(System.EventArgs e) {
			InitializeComponent();
			configurationContext = new SVConfigurationContext(SPControl.GetContextWeb(this.Context).Url);
            base.OnInit(e);
		}
		
		/// <summary>
		///	Required method for Designer support - do not modify
		///	the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			this.Load += new System.EventHandler(Page_Load);
		}
		#endregion

		#region Globals
        /// <summary>
        /// Default for colouring rows by due date.
        /// </summary>
        private bool color = true;
        /// <summary>
        /// Default view used when the request does not name one.
        /// </summary>
        private string view = "Running";
		#endregion
        
        /// <summary>
        /// All state is set up in OnInit and Page_Load rather than here.
        /// </summary>
        public AdminPage() {
        }
    }
}

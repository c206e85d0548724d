/*
 * Reads a workflow assignment, its process and the SharePoint list item it refers to, and turns
 * them into a client script that builds a task menu entry in the parent window. Page_Load runs on
 * the page's Load event. It takes ReferenceId, TableId, AssignmentId and TaskType from the
 * request, fetches the assignment and process under elevated privileges, and fills the private
 * fields, encoding the URLs as it goes. GetJavascript then reads those fields to write calls to
 * window.parent functions. It must run only after Page_Load, because it calls StartsWith on
 * completionLink and long.Parse on indexId, and both throw while those fields are still null.
 */
using System;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

using System.Reflection;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Administration;

using Microsoft.SharePoint.Utilities;

using ZenteVex.Core;

using ZenteVex.SVCore;

using ZenteVex.WorkFlow;

using ZenteVex.SharePoint;
using ZenteVex.SharePoint.Impl;

using ZenteVex.Form;

namespace ZenteVex.SharePoint.Page
{
	/// <summary>
    /// Summary description for BuildTaskMenuPage.
    /// </summary>
    public class BuildTaskMenuPage : WorkflowPageBase
    {

        #region "MEMBER VARIABLES"

        /// <summary>
        /// URL of the context web, passed to the script as the site URL.
        /// </summary>
        private string url;

        /// <summary>
        /// Comes straight from the request; it locates the list item and is also the source of
        /// indexId.
        /// </summary>
        private string referenceId;
        /// <summary>
        /// Serves two purposes: it is passed to SVCreateTaskEntry, and it is the element id used by
        /// set_id and by the mouse-down binding.
        /// </summary>
        private string tableId;

        private string listName;
        private string listGuid;
        /// <summary>
        /// Everything after the first 37 characters of referenceId; GetJavascript parses it with
        /// long.Parse, so a tail that is not numeric throws there.
        /// </summary>
        private string indexId;

        private string listItemTitle;
        private string assignedTo;

        /// <summary>
        /// Integer value of the assignment's status, quoted as a string in the script.
        /// </summary>
        private int assignmentStatus;
        private int taskType;
        
        private string processName;

		/// <summary>
		/// Both form URLs are URL-encoded and script-encoded in Page_Load, so GetJavascript inserts
		/// them without encoding them again.
		/// </summary>
		private string displayFormUrl;
		private string editFormUrl;

        /// <summary>
        /// Encoded the same way as the form URLs.
        /// </summary>
        private string link;
        /// <summary>
        /// URL-encoded only when it is not a javascript: link, and always script-encoded;
        /// GetJavascript then wraps any non-javascript value in an SVSTSNavigate call.
        /// </summary>
        private string completionLink;

        private long assignmentId;   // assigment for initiated process

        /// <summary>
        /// Set from the TaskListPropertiesEnabled configuration value, which defaults to "true".
        /// </summary>
        private bool showProperties;

        #endregion

        #region "LOGGERS"

		/// <summary>
		/// The plain logger records errors; trace_logger brackets method entry and exit.
		/// </summary>
		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        private static System.Resources.ResourceManager rm = new System.Resources.ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

        #endregion

        /// <summary>
        /// Builds three script statements from the fields set by Page_Load: create the task entry,
        /// set its id, and bind the mouse-down handler for the row.
        /// </summary>
        protected string GetJavascript()
        {
            trace_logger.Entering();

            try
            {
				// build the javascript that will be sent to the client
				System.IO.StringWriter writer = new System.IO.StringWriter();

				// Rewrites the field in place. For example, "/site/Lists/T/Disp.aspx?ID=5" becomes
				// "SVSTSNavigate('/site/Lists/T/Disp.aspx?ID=5')", while "javascript:..." is left
				// as it is.
				if (!(completionLink.StartsWith("javascript:")))
				{
					completionLink = "SVSTSNavigate('" + completionLink + "')";
				}

				// Arguments are positional and must match SVCreateTaskEntry's parameter order.
				// assignmentId and the parsed indexId go in as bare numbers, and every other
				// argument is double-quoted. Fields already encoded in Page_Load are inserted as
				// they are; the rest are script-encoded here.
				String compJs = "var entry = window.parent.SVCreateTaskEntry(" +
									"\"" + SPEncode.ScriptEncode(listItemTitle) + "\", " +
									"\"" + SPEncode.ScriptEncode(assignedTo) + "\", " +
									"\"" + assignmentStatus + "\", " +
									"\"" + taskType + "\", " +
									"\"" + SPEncode.ScriptEncode(processName) + "\", " +
									assignmentId + ", " +
									"\"" + SPEncode.ScriptEncode(tableId) + "\", " +
									"\"" + SPEncode.ScriptEncode(url) + "\", " +
									"\"" + SPEncode.ScriptEncode(listName) + "\", " +
									"\"" + listGuid + "\", " +
									long.Parse(indexId) + ", " +
									"\"" + displayFormUrl + "\", " +
									"\"" + editFormUrl + "\", " +
									"\"" + SPEncode.ScriptEncode(referenceId) + "\", " +
									"\"" + link + "\", " +
									"\"" + completionLink + "\");";

							 writer.WriteLine(compJs);

							 string eventId = SPEncode.ScriptEncode(tableId);
							 // The same encoded tableId serves as the entry id and, below, as both
							 // id arguments to SVOnMouseDown; showProperties is written as a
							 // literal true or false.
							 writer.WriteLine("entry.set_id(\"" + eventId + "\")");


											 // bind windows events for this row
											 writer.WriteLine("window.parent.SVOnMouseDown(null, window.parent.SVSavedEvent, \"" + eventId + "\", " +
												 "\"" + eventId + "\"," +
												 (showProperties ? "true" : "false") + ");");

				writer.Close();

				// StringWriter keeps its buffer after Close, so ToString still returns everything
				// written.
				String script = writer.ToString();

				trace_logger.Exiting();

				return script;
            }
			catch (Exception e)
			{
				// The error is logged and rethrown, so the page request fails.
				logger.Error("Exception thrown: {0}", e.ToString());
				throw e;
			}
        }

        /// <summary>
        /// Attached to Load in InitializeComponent. Every field that GetJavascript needs is
        /// assigned here, inside the elevated delegate.
        /// </summary>
        private void Page_Load(object sender, System.EventArgs ev)
        {
            trace_logger.Entering();
			
            try
            {
                referenceId = (String)Request["ReferenceId"];
                tableId = (String)Request["TableId"];
                // Convert.ToInt64 gives 0 for a missing parameter and throws FormatException for
                // text that is not numeric.
                assignmentId = Convert.ToInt64(Request["AssignmentId"]);

                taskType = Convert.ToInt32(Request["TaskType"]);

                // fix date & time information
                SVDateTime svDT = new SVDateTime(SPControl.GetContextWeb(Context));

                // Every lookup below runs inside this elevated delegate, which fills the fields
                // through the closure.
                SVCoreUtility.RunWithElevatedPrivileges(delegate()
                {
                    SPWeb web = SPControl.GetContextWeb(Context);

                    url = web.Url;

                    // Name of the current user of the context web, not a value read from the
                    // assignment.
                    assignedTo = web.CurrentUser.Name;

                    SVConfigurationContext configurationContext = new SVConfigurationContext(web.Url);

                    // The using block disposes the context wrapper once the lookups finish.
                    using (ContextWrapper ctx = SVUtility.GetContextWrapper(configurationContext))
                    {

                        WFContext wfContext = ctx.GetContext();

                        // get assignment
                        WFAssignment assignment = WFAssignment.fetch(wfContext, assignmentId, svDT);
						
                        assignmentStatus = (int) assignment.getStatus();

                        // get the associated process                        
                        WFProcess process = WFProcess.fetch(wfContext, assignment.getProcessId(), svDT);

                        processName = process.getName();
                        
                        // get the sitegroup
                        Guid siteGroupGuid = new Guid(process.getDefinition().getContext2());
                        // The process definition's two context strings must parse as GUIDs, or new
                        // Guid throws; together they select the site and web where the referenced
                        // item lives.
                        Guid webGuid = new Guid(process.getDefinition().getContext());
                        using (SiteWebPair swpair = SVCoreUtility.GetSiteWebPair(siteGroupGuid, webGuid))
                        {
                            SPSite site = swpair.Site;
                            SPWeb processWeb = swpair.Web;						 
							
                            // The item is resolved against the process's web, not the request's
                            // web.
                            SPListItem item = SVUtility.GetListItem(referenceId, processWeb);

                            listItemTitle = SVUtility.GetListItemTitle(item);

                            listGuid = item.ParentList.ID.ToString();
                            listName = item.ParentList.Title;

                            // Takes the part of the reference after a fixed 37-character prefix;
                            // for example, a 37-character prefix followed by "42" yields "42".
                            indexId = referenceId.Substring(37);

                            // The form and completion URLs are built from the context web's URL,
                            // even though the item was read from processWeb.
                            string webUrl = web.Url;  // well should be on the right site for the process

                            /* get the display and edit form urls */
                            SVUtility.GetDisplayAndEditFormUrls(webUrl, item,
                                                                out displayFormUrl, out editFormUrl);
                            // URL encoding is applied first and script encoding second, so the
                            // value can sit safely inside a quoted script string.
                            displayFormUrl = SPEncode.ScriptEncode(SPEncode.UrlEncodeAsUrl(displayFormUrl));
                            editFormUrl = SPEncode.ScriptEncode(SPEncode.UrlEncodeAsUrl(editFormUrl));

                            /* get the "completed" link */
                            SVUtility.GetDisplayAndCompletionUrls(webUrl, item, assignmentId,
                                                                  out link, out completionLink);

                            /* Escape, double escape & escape again for the links and the completion link, but
								* urlEncode it as a url first as the completion link might be paramaterised.
								*/
                            link = SPEncode.ScriptEncode(SPEncode.UrlEncodeAsUrl(link));
                            
							// A javascript: link is code rather than a URL, so it skips URL
							// encoding; it is still script-encoded on the next statement.
							if ( !(completionLink.StartsWith("javascript:")) ) {
							completionLink = SPEncode.UrlEncodeAsUrl(completionLink);
							}

							completionLink = SPEncode.ScriptEncode(completionLink);

                            // check enabled
                            IConfigurationFactory configFactory = (IConfigurationFactory) InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));

                            // The configuration is looked up with the same context that was built
                            // from the context web's URL.
                            IConfiguration configuration = configFactory.GetConfiguration(configurationContext);

                            // check whether we are showing properties
                            bool showProps = SVUtility.IsAffirmative(configuration.GetValue("TaskListPropertiesEnabled", "true"));

                            showProperties = showProps;
                        }
                        
                    }
                });
            }
			catch (Exception e)
			{
				logger.Error("Exception thrown: {0}", e.ToString());
				// Rethrowing here means the Exiting trace is written only on success.
				throw e;
			}			
			trace_logger.Exiting();
		}

        #region Web Form Designer generated code
        /// <summary>
        /// InitializeComponent runs before base.OnInit, so Page_Load is attached before the Load
        /// event fires.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            //
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            //
            InitializeComponent();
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
        #endregion
    }
}

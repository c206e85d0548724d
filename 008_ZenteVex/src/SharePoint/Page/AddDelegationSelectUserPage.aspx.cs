/*
 * Lets the current user delegate to another user, chosen by a text match against the web's users.
 * On the first request the "MatchUser" text is searched. No match throws, a single match is stored
 * and redirected at once, and several matches are kept in toUsers for GetMarkup to render as a
 * select list. On postback the chosen "touser" login is looked up and stored the same way. Both
 * paths validate and parse the dates and type from the request on every load.
 */
using System;
using System.Web;
using System.Data;
using System.Resources;
using System.Reflection;
using System.IO;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;
using ZenteVex.SharePoint.Impl;
using System.Collections;

namespace ZenteVex.SharePoint.Page
{
	public class AddDelegationSelectUserPage : WorkflowPageBase {
		private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());
	  
        /// <summary>
        /// Set only on a first load with two or more matches. GetMarkup enumerates it, so it must
        /// not be called when the list is unset.
        /// </summary>
        private IList toUsers;

		protected string GetSource() {
			return Request["Source"];
		}		
		
		/// <summary>
		/// Case-insensitive substring match on login name, display name or email. A null match
		/// string throws on ToLower. An empty one matches every user, since IndexOf("") returns 0.
		/// </summary>
		private IList MatchUsers(SPWeb theWeb, string theUserMatch) {
            trace_logger.Entering();
			ArrayList result = new ArrayList();
			theUserMatch = theUserMatch.ToLower();
			foreach(SPUser user in theWeb.AllUsers) {
				if (user.LoginName.ToLower().IndexOf(theUserMatch) != -1
					|| user.Name.ToLower().IndexOf(theUserMatch) != -1
					|| user.Email.ToLower().IndexOf(theUserMatch) != -1) {
					result.Add(user);
				}
			}
			return result;
		}

		
		/// <summary>
		/// Builds a select element named "touser", whose posted value is read on postback. Each
		/// option's value is the login name, and its text reads "Name (login)". All user strings
		/// are HTML-encoded.
		/// </summary>
		protected string GetMarkup() {
			StringWriter sw = new StringWriter();
			sw.WriteLine("<select name=\"touser\">");
			foreach(SPUser user in toUsers) {
				sw.Write("<option value=\"" + HttpUtility.HtmlAttributeEncode(user.LoginName) + "\">");
				sw.Write(HttpUtility.HtmlEncode(user.Name));
				sw.Write(" (");
				sw.Write(HttpUtility.HtmlEncode(user.LoginName));
				sw.Write(")");
				sw.WriteLine("</option>");
			}
			sw.WriteLine("</select>");
            sw.Close();
            trace_logger.Exiting();
			return sw.ToString();
		}
		/// <summary>
		/// Delegates from the given login to the given target. The store runs through a context
		/// built from theWebUrl, and the wrapper is disposed afterwards.
		/// </summary>
		private void AddDelegation(string theCurrentUserLoginName, DateTime theStartDateTime, DateTime theEndDateTime
			, string theToUserLoginName, string theToUserName, string theToUserEmail, int theType, string theKey, string theValue
			, string theWebUrl)
		{
            trace_logger.Entering();
			WFDelegation delegation = new WFDelegation(theCurrentUserLoginName, theStartDateTime, theEndDateTime
				, theToUserLoginName, theToUserName, theToUserEmail, theType, theKey, theValue);
			SVConfigurationContext svctx = new SVConfigurationContext(theWebUrl);
			using (ContextWrapper svctxWrapper = SVUtility.GetContextWrapper(svctx))
			{
				WFContext theContext = svctxWrapper.GetContext();
				delegation.store(theContext);
			}
            trace_logger.Exiting();
		}
		private void Page_Load(object sender, System.EventArgs ev) {
            trace_logger.Entering();
			SPWeb web = SPControl.GetContextWeb(Context);
			string startdate, enddate, type, key, val;
			startdate = Request["startdate"];
			enddate = Request["enddate"];
			type = Request["type"];
			key = Request["key"];
			val = Request["value"];
            String layoutsPrefix = "/_layouts";
            // The "/_layouts" default is replaced by the path for the site's compatibility level.
            layoutsPrefix = SVCoreUtility.GetLayoutsPath(web.Site.CompatibilityLevel);		

            if (startdate == null || startdate.Length == 0
                || enddate == null || enddate.Length == 0) {
                throw new Exception(rm.GetString("SharePoint.Page.AddDelegationSelectUserPage.AllInputsRequired"));
            }
            // Type "4" needs both key and value, and any type other than "0" needs a value. For
            // example, type "1" with a value passes, while type "4" without a key throws.
            if (type == null || type.Length == 0
                || (type == "4"
                    && (key == null || key.Length == 0 || val == null || val.Length == 0))
                || (type != "0"
                    && (val == null || val.Length == 0))) {
                throw new Exception(rm.GetString("SharePoint.Page.AddDelegationSelectUserPage.AllInputsRequired"));
            }
            int thetype = Convert.ToInt32(type);	
			DateTime start, end;
			start = DateTime.Parse(startdate).ToUniversalTime();
			end = DateTime.Parse(enddate).ToUniversalTime();
			SPUser currentUser = web.CurrentUser;
            String returnURL = "delegations_user.zentevex.aspx";	
			
			// Postback comes from the select list; its login is resolved through AllUsers and used
			// as the delegation target.
			if (IsPostBack) {
				string touser = Request["touser"];
				SPUser spuser = web.AllUsers[touser];
				AddDelegation(currentUser.LoginName, start, end
					, spuser.LoginName, spuser.Name, spuser.Email, thetype, key, val
					, web.Url);
				SVUtility.DoRedirect(web.Url + layoutsPrefix + "/" + returnURL);
			}
			else {
                string match = Request["MatchUser"];
                IList userList = MatchUsers(web, match);
                // No matching user is reported with the search text and the web URL.
                if (userList.Count == 0)
                {
                    string message = String.Format(rm.GetString("SharePoint.Page.AddDelegationSelectUserPage.UserNotFound"), match, web.Url);
                    throw new Exception(message);
                }
                toUsers = userList;
				// A single match skips the selection step: the delegation is stored and the page
				// redirects at once.
				if (toUsers.Count == 1) {
					SPUser spuser = (SPUser)toUsers[0];
					AddDelegation(currentUser.LoginName, start, end
						, spuser.LoginName, spuser.Name, spuser.Email, thetype, key, val
						, web.Url);
					SVUtility.DoRedirect(web.Url + layoutsPrefix + "/" + returnURL);
				}
			}
            trace_logger.Exiting();
		}
		
		protected override void OnInit(System.EventArgs e)
		{
			InitializeComponent();
			base.OnInit(e);
		}		

		private void InitializeComponent()
		{
			this.Load += new System.EventHandler(this.Page_Load);
		}
	}
}

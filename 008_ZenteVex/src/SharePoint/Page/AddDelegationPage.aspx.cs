/*
 * Lets a super user record a delegation from one chosen account to another on a given web. The add
 * button reads both people pickers and the delegation fields from the request, validates them, and
 * resolves the target user in the web named by "touserweb". It then stores a WFDelegation through
 * a workflow context for that web and redirects to the delegations list under the layouts path.
 */
using System;
using System.Web;
using System.Data;
using System.Resources;
using System.Reflection;
using System.Text;
using System.Xml.Serialization;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;
using ZenteVex.SharePoint.Impl;
using System.Web.UI;

namespace ZenteVex.SharePoint.Page
{
	public class AddDelegationPage : DelegationCommonPage {
		private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// Supplies the localized error texts thrown by this page.
        /// </summary>
        private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

		protected PeopleEditor toUser;
		protected PeopleEditor fromUser;
        protected Button btnAdd = new Button();

		protected string GetSource() {
			return Request["Source"];
		}

		/// <summary>
		/// Rejects every request from a non-super user before any button handler runs, by throwing
		/// with the localized access-denied text.
		/// </summary>
		private void Page_Load(object sender, System.EventArgs ev) {
            trace_logger.Entering();

			if (!SVUtility.IsSuperUser(SPControl.GetContextWeb(Context).CurrentUser.LoginName)) {
				throw new Exception(rm.GetString("Common.AccessDenied"));
			}
            btnAdd.Text = SVUtility.GetString("AddDelegation.Add");

            trace_logger.Exiting();
        }

		protected void AddButton_Click(object sender, System.EventArgs e) {
            trace_logger.Entering();
			// Both pickers must hold at least one resolved account; otherwise the final else
			// throws the all-inputs-required error.
			if (toUser != null && toUser.CommaSeparatedAccounts != null && toUser.CommaSeparatedAccounts.Length > 0
				&& fromUser != null && fromUser.CommaSeparatedAccounts != null && fromUser.CommaSeparatedAccounts.Length > 0)
			{		
				string tousername, fromusername, touser, touserweb, fromuser, starttime, endtime, type, key, val;
				DateTime start, end;
				// Only the first entity of each picker is used, so extra selections are ignored.
				// An empty display text means the picker could not resolve the name.
				PickerEntity touserEntity = (PickerEntity)toUser.Entities[0];
				tousername = Convert.ToString(touserEntity.DisplayText);
                if (tousername.Length.Equals(0))
                {
                    string message = rm.GetString("SharePoint.Page.PeopleEditor.UserNotFound");
                    throw new Exception(message);
                }
				touser = touserEntity.Key;
				PickerEntity fromuserEntity = (PickerEntity)fromUser.Entities[0];
				fromusername = Convert.ToString(fromuserEntity.DisplayText);
                if (fromusername.Length.Equals(0))
                {
                    string message = rm.GetString("SharePoint.Page.PeopleEditor.UserNotFound");
                    throw new Exception(message);
                }
				fromuser = fromuserEntity.Key;
				touserweb = Request["touserweb"];
				starttime = Request["startdate"];
				endtime = Request["enddate"];
				type = Request["type"];
				key = Request["key"];
				val = Request["value"];
                // The target web, both account keys and both dates are required; an empty string
                // counts as missing.
                if (touserweb == null || touserweb.Length == 0
                    || touser == null || touser.Length == 0
                    || fromuser == null || fromuser.Length == 0
                    || starttime == null || starttime.Length == 0
                    || endtime == null || endtime.Length == 0) {
                    throw new Exception(rm.GetString("SharePoint.Page.AddDelegationPage.AllInputsRequired"));
                }
                // Type "4" needs both key and value, and any type other than "0" needs a value.
                // For example, type "0" with no value passes, while type "2" with an empty value
                // throws.
                if (type == null || type.Length == 0
                    || (type == "4"
                        && (key == null || key.Length == 0 || val == null || val.Length == 0))
                    || (type != "0"
                        && (val == null || val.Length == 0))) {
                    throw new Exception(rm.GetString("SharePoint.Page.AddDelegationPage.AllInputsRequired"));
                }
				// A non-numeric type makes Convert.ToInt32 throw FormatException. The dates are
				// parsed with the server culture and stored as UTC.
				int thetype = Convert.ToInt32(type);
				start = DateTime.Parse(starttime).ToUniversalTime();
				end = DateTime.Parse(endtime).ToUniversalTime();
				SiteWebPair pair = null;
                // The finally block disposes the site/web pair even when the user lookup or the
                // store throws.
                try
                {
                    pair = SVCoreUtility.GetSiteWebPair(touserweb);
				    SPSite site = pair.Site;
				    SPWeb web = pair.Web;
				    // Resolves the picked key in the target web's user list. The delegation then
				    // takes the target's login, name and email from this SPUser, not from the
				    // picker.
				    SPUser touserspuser = web.AllUsers[touser];
				    if (touserspuser == null)
				    {
				        string message = String.Format(rm.GetString("SharePoint.Page.AddDelegationPage.UserNotFound"), touser, touserweb);
				        throw new Exception(message);
				    }
				    WFDelegation delegation = new WFDelegation(fromuser, start, end, touserspuser.LoginName, touserspuser.Name, touserspuser.Email, thetype, key, val);
				    SVConfigurationContext svctx = new SVConfigurationContext(touserweb);
				    // The wrapper is disposed when the using block ends, so the context is used
				    // only for this single store.
				    using (ContextWrapper svctxWrapper = SVUtility.GetContextWrapper(svctx))
				    {
				        WFContext theContext = svctxWrapper.GetContext();
				        delegation.store(theContext);
				    }
                }
                finally
                {
                    if (pair != null)
                    {
                        pair.Dispose();
                    }
                }
                String returnURL = "delegations.zentevex.aspx";
                String layoutsPrefix = "/_layouts";
                // The "/_layouts" default is overwritten by the path for the current site's
                // compatibility level. The redirect then goes to the list page under the current
                // web, not under the target web.
                layoutsPrefix = SVCoreUtility.GetLayoutsPath(SPControl.GetContextWeb(Context).Site.CompatibilityLevel);
                SVUtility.DoRedirect(SPControl.GetContextWeb(Context).Url + layoutsPrefix + "/" + returnURL);
			}
			else {
				throw new Exception(rm.GetString("SharePoint.Page.AddDelegationPage.AllInputsRequired"));
			}
            trace_logger.Exiting();
		}

		protected override void OnInit(System.EventArgs e)
		{
			// The Load handler is wired before base.OnInit runs.
			InitializeComponent();
			base.OnInit(e);
		}		

		private void InitializeComponent()
		{
			this.Load += new System.EventHandler(this.Page_Load);
		}
	}
}

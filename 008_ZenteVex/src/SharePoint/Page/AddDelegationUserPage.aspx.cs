/*
 * Lets the current user delegate to one user chosen in a people picker. The add button validates
 * the dates, type, key and value from the request, then stores a WFDelegation through a context
 * for the current web and redirects to the user's delegation list. Name, login and email come
 * straight from the picker entity, with no lookup in the web's user list.
 */
using System;
using System.Web;
using System.Data;
using System.Resources;
using System.Reflection;
using System.Text;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;
using ZenteVex.SharePoint.Impl;

namespace ZenteVex.SharePoint.Page
{
	public class AddDelegationUserPage : DelegationCommonPage {
		private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// Supplies the localized error texts thrown by this page.
        /// </summary>
        private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

		protected PeopleEditor toUser;

		protected string GetSource() {
			return Request["Source"];
		}

		private const bool DEBUG_MARKUP = false;
		protected string GetDebuggingMarkup() {
			return "";
		}

		private void Page_Load(object sender, System.EventArgs ev) {
            trace_logger.Entering();
            trace_logger.Exiting();
        }

		protected void AddButton_Click(object sender, System.EventArgs e) {
            trace_logger.Entering();
			PeopleEditor toUser = this.toUser;
			// When the picker holds no entity, the handler does nothing and the page simply
			// re-renders.
			if (toUser != null && toUser.Entities != null && toUser.Entities.Count > 0)
			{
				SPWeb web = SPControl.GetContextWeb(Context);
				PickerEntity toUserEntity = (PickerEntity)toUser.Entities[0];
				string toUserName = Convert.ToString(toUserEntity.DisplayText);
                // An empty display text means the picker could not resolve the entry.
                if (toUserName.Length.Equals(0))
                {
                    string message = rm.GetString("SharePoint.Page.PeopleEditor.UserNotFound");
                    throw new Exception(message);
                }
				SPUser currentUser = web.CurrentUser;
				string type, startdate, enddate, key, val;
				type = Request["type"];
				startdate = Request["startdate"];
				enddate = Request["enddate"];								
				key = Request["key"];
				val = Request["value"];
				if (startdate == null || startdate.Length == 0
					|| enddate == null || enddate.Length == 0) {
					throw new Exception(rm.GetString("SharePoint.Page.AddDelegationUserPage.AllInputsRequired"));
				}
				// Type "4" needs both key and value, and any type other than "0" needs a value.
				// For example, type "0" with empty fields passes.
				if (type == null || type.Length == 0
					|| (type == "4"
						&& (key == null || key.Length == 0 || val == null || val.Length == 0))
					|| (type != "0"
						&& (val == null || val.Length == 0))) {
					throw new Exception(rm.GetString("SharePoint.Page.AddDelegationUserPage.AllInputsRequired"));
				}
				// Reads the same "type" request value that was validated above; non-numeric text
				// throws FormatException. The dates become UTC after parsing with the server
				// culture.
				int thetype = Convert.ToInt32(Request["type"]);				
				DateTime start = DateTime.Parse(startdate).ToUniversalTime();
				DateTime end = DateTime.Parse(enddate).ToUniversalTime();
				// The entity key serves as the target login name.
				String toLoginName = toUserEntity.Key;
				String toName = Convert.ToString(toUserEntity.DisplayText);
				// Convert.ToString turns a missing email entry into an empty string rather than
				// null.
				String toEmail = Convert.ToString(toUserEntity.EntityData["Email"]);
				WFDelegation delegation = new WFDelegation(currentUser.LoginName
					, start, end, toLoginName, toName, toEmail, thetype
					, key, val);
				// The delegation is stored through a context for the current web.
				SVConfigurationContext svctx = new SVConfigurationContext(web.Url);
				using (ContextWrapper svctxWrapper = SVUtility.GetContextWrapper(svctx))
				{
					WFContext theContext = svctxWrapper.GetContext();
					delegation.store(theContext);
				}

                String returnURL = "delegations_user.zentevex.aspx";
                String layoutsPrefix = "/_layouts";
                // The "/_layouts" default is replaced by the path for the current site's
                // compatibility level.
                layoutsPrefix = SVCoreUtility.GetLayoutsPath(web.Site.CompatibilityLevel);
                SVUtility.DoRedirect(web.Url + layoutsPrefix + "/" + returnURL);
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

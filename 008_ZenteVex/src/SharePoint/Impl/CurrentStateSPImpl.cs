/*
 * Renders hidden HTML input fields carrying the current SharePoint user's display name, login
 * name, email and numeric ID, plus the GUIDs of the current web and its site collection, so page
 * scripts or form posts can read them by id. The Markup getter resolves the web from the current
 * HTTP context on each read and returns an empty string when no web is found.
 */
namespace ZenteVex.SharePoint.Impl {
	using System;
	using System.Data.SqlClient;
	using System.IO;
	using System.Web;
	using ZenteVex.SVCore;
	using ZenteVex.WorkFlow;
	using Microsoft.SharePoint;
	using Microsoft.SharePoint.WebControls;
	
	public class CurrentStateSPImpl {
		private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

		public String Markup {
			get {
				trace_logger.Entering();
				// Stays empty unless a context web is found, so the property then renders no
				// fields at all.
				String returnValue = "";

				HttpContext context = HttpContext.Current;
				SPWeb web = SPControl.GetContextWeb(context);

				if (web != null) {
					logger.Info("SPWeb is non-null.");

					String fullName = web.CurrentUser.Name;
					String loginName = web.CurrentUser.LoginName;
					int id = web.CurrentUser.ID;
					String email = web.CurrentUser.Email;

					if (logger.IsDebugEnabled) {
						logger.Debug("Login Name: {0}", loginName);
						logger.Debug("Full Name: {0}", fullName);
						logger.Debug("Email: {0}", email);
						logger.Debug("ID: {0}", id);
					}
					
					StringWriter sw = new StringWriter();

					// Text values go through HtmlAttributeEncode so quotes or angle brackets in a
					// name or email cannot end the value attribute early; the integer ID and the
					// GUIDs below are written as they are, since their string forms hold only
					// digits, hex letters and hyphens.
					sw.WriteLine("<input type=\"hidden\" id=\"CurrentUserName\" name=\"CurrentUserName\" value=\"" + HttpUtility.HtmlAttributeEncode(fullName) + "\">");
					sw.WriteLine("<input type=\"hidden\" id=\"CurrentUserLoginName\" name=\"CurrentUserLoginName\" value=\"" + HttpUtility.HtmlAttributeEncode(loginName) + "\">");
					sw.WriteLine("<input type=\"hidden\" id=\"CurrentUserEmail\" name=\"CurrentUserEmail\" value=\"" + HttpUtility.HtmlAttributeEncode(email) + "\">");
					sw.WriteLine("<input type=\"hidden\" id=\"CurrentUserID\" name=\"CurrentUserID\" value=\"" + id + "\">");
					sw.WriteLine("<input type=\"hidden\" id=\"WebGuid\" name=\"WebGuid\" value=\"" + web.ID.ToString() + "\">");
					sw.WriteLine("<input type=\"hidden\" id=\"SiteGuid\" name=\"SiteGuid\" value=\"" + web.Site.ID.ToString() + "\">");

					returnValue = sw.ToString();

					if (logger.IsDebugEnabled) {
						logger.Debug("Markup: {0}", returnValue);
					}
				}

				trace_logger.Exiting();
				return returnValue;
			}
		}
	}
}

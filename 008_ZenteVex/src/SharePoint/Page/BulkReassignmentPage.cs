using System;
using System.Reflection;
using System.Resources;
using System.Data;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Utilities;
using ZenteVex.Model;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;

namespace ZenteVex.SharePoint.Page
{
	public class BulkReassignmentPage : WorkflowPageBase
	{
		//
		// Logging Facilities
		//
		private static SVLogger           logger        = SVLogManager.GetLogger (MethodBase.GetCurrentMethod ().DeclaringType.ToString ());
		private static SVLogger           trace_logger  = SVLogManager.GetLogger ("Trace." + MethodBase.GetCurrentMethod ().DeclaringType.ToString ());
		private static SVLogger           timer_logger  = SVLogManager.GetLogger ("Timer." + MethodBase.GetCurrentMethod ().DeclaringType.ToString ());
		private static System.Resources.ResourceManager rm = new System.Resources.ResourceManager("ZenteVex.ZenteVex", System.Reflection.Assembly.GetExecutingAssembly());

		protected string GetSource()
		{
			string source = Request ["Source"];
			SPWeb web = SPControl.GetContextWeb (this.Context);
			source = web.ServerRelativeUrl + "/" + source;
			return source;
		}

		protected string AlertMessage = "";

		private void Page_Load (object sender, System.EventArgs ev)
		{

			if (IsCallback)
				return;

			trace_logger.Entering ();

       SPWeb web = SPControl.GetContextWeb (this.Context);

			if (!SVUtility.HasBulkReassignmentPermission (web)) {
				throw new Exception (rm.GetString ("Common.AccessDenied"));
			}

			try {
				if (IsPostBack) {
					if (Request ["Cancel"] != null && Request ["Cancel"].Length > 0) {
						string source = this.Request ["Source"];
						SVUtility.DoRedirect (source);
					} else {
						PeopleEditor fromUser = (PeopleEditor)this.RecursiveFindControl ("From", this);
						PeopleEditor toUser = (PeopleEditor)this.RecursiveFindControl ("To", this);
						if (fromUser != null && toUser != null) {

							if (fromUser.CommaSeparatedAccounts.Length.Equals (0) == false && toUser.CommaSeparatedAccounts.Length.Equals(0) == false) {
								// get the users
								SPWeb thisSite = SPControl.GetContextWeb (this.Context);
								SVUserCollection users = SVUtility.GetUserCollection (thisSite);
								ISVUser foundUser = users.GetByUserName(toUser.CommaSeparatedAccounts);
                                if (foundUser != null)
                                {
                                    Context.Server.Transfer("bulk_reassignment_confirm.zentevex.aspx?" + Request.QueryString, true);
                                }
                                else
                                {
                                    AlertMessage = "alert('" + SPHttpUtility.EcmaScriptStringLiteralEncode(toUser.CommaSeparatedAccounts) + " is not a valid site user.');";
                                }
								
							}
						}
					}
				}
			} catch (System.Threading.ThreadAbortException e) {
				if (logger.IsDebugEnabled == true) {
					logger.Debug ("Thread aborted (continuing): {0}", e.ToString ());
				}
			} catch (System.Exception e) {
				logger.Error ("Exception thrown: {0}", e.ToString ());
				throw e;
			} finally {
				trace_logger.Exiting ();
			}
		}

		protected override void OnInit (EventArgs e)
		{
			InitializeComponent ();
			base.OnInit (e);
		}

		private void InitializeComponent ()
		{
			this.Load += new System.EventHandler (Page_Load);
		}

		protected System.Web.UI.Control RecursiveFindControl (string theId, System.Web.UI.Control theRoot)
		{
			trace_logger.Entering ();
			Control returnMe = null;
			if (theRoot.ID == theId) {
				returnMe = theRoot;
			} else {

				ControlCollection children = theRoot.Controls;

				for (int i = 0; i < children.Count; i++) {
					if (logger.IsDebugEnabled == true) {
						logger.Debug ("Considering control with ID: {0}", children [i].ID);
						logger.Debug ("Control type: {0}", children [i].GetType ().ToString ());
					}
					if (children [i].ID == theId) {
						returnMe = children [i];
						break;
					} else {
						returnMe = RecursiveFindControl (theId, children [i]);
						if (returnMe != null) {
							break;
						}
					}
				}
			}
			trace_logger.Exiting ();
			return returnMe;
		}
	}
}

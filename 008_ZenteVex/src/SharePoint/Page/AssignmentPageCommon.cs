/*
 * Reads per-list settings for workflow assignment pages and renders the HTML buttons for starting
 * a process, completing an activity or approving. InitializeConfiguration is meant to run before
 * GetButtonMarkup: it fills the label fields and the FormDefaultButtons text that the markup
 * method reads. Until it runs, the labels are null and formDefaultButtons keeps its "yes" start
 * value. GetButtonMarkup first decides from FormDefaultButtons, an optional view name and the
 * SVReadOnly request parameter whether any visible buttons appear. It then reads
 * ProcessStartButtons and AssignmentCompletionButtons to choose which optional Save, Cancel and
 * Delete buttons join each button set.
 */
using System;
using System.IO;
using System.Data;
using System.Resources;
using System.Reflection;
using System.Diagnostics;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint.Administration;
using RaltaFen.SQL;
using ZenteVex.SharePoint.Impl;
using ZenteVex.Core;
using ZenteVex.Model;
using ZenteVex.SVCore;
using Talberen.Solution;
using RaltaFen.DataAccessLayer;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.ApplicationPages;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Utilities;

namespace ZenteVex.SharePoint.Page {
	/// <summary>
	/// Subclasses read the configured labels and flags through the protected properties; web stays
	/// null under the parameterless constructor, and then InitializeConfiguration uses the
	/// request's context web instead.
	/// </summary>
	public class AssignmentPageCommon : WorkflowPageBase {
		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

		private string cancelButtonLabel;
		private string rejectButtonLabel;
		private string approveButtonLabel;
		private string saveButtonLabel;
		private string deleteButtonLabel;
		private string routeButtonLabel;
		private string continueButtonLabel;
		private bool promptOnReject;
		protected SPWeb web;
		/// <summary>
		/// A non-empty reference ID is one of the two ways a Delete button can appear; it starts
		/// empty.
		/// </summary>
		private string referenceID = "";
		/// <summary>
		/// Holds either a yes/no value or a comma-separated list of view names; starts as "yes" so
		/// GetButtonMarkup has a value even if InitializeConfiguration never runs.
		/// </summary>
		private string formDefaultButtons = "";

		protected AssignmentPageCommon() {
		}

		/// <summary>
		/// Lets a caller supply the web that configuration is read from, instead of the current
		/// request's context web.
		/// </summary>
		protected AssignmentPageCommon(SPWeb theWeb) {
			web = theWeb;
		}
		
		/// <summary>
		/// The label for the cancel button
		/// </summary>
		protected string CancelButtonLabel {
			get {
				return cancelButtonLabel;
			}
		}

		/// <summary>
		/// The label for the reject button
		/// </summary>
		protected string RejectButtonLabel {
			get {
				return rejectButtonLabel;
			}
		}

		/// <summary>
		/// The label for the approve button
		/// </summary>
		protected string ApproveButtonLabel {
			get {
				return approveButtonLabel;
			}
		}

		/// <summary>
		/// The label for the save button
		/// </summary>
		protected string SaveButtonLabel {
			get {
				return saveButtonLabel;
			}
		}

		protected string DeleteButtonLabel {
			get {
				return deleteButtonLabel;
			}
		}

		/// <summary>
		/// The label for the route button
		/// </summary>
		protected string RouteButtonLabel {
			get {
				return routeButtonLabel;
			}
		}

		/// <summary>
		/// The label for the continue button
		/// </summary>
		protected string ContinueButtonLabel {
			get {
				return continueButtonLabel;
			}
		}

		/// <summary>
		/// Whether a prompt should be shown (getting a comment) when
		/// reject is selected
		/// </summary>
		protected bool PromptOnReject {
			get {
				return promptOnReject;
			}
		}

		protected string ReferenceID {
			get { return referenceID; }
			set { referenceID = value; }
		}

		/// <summary>
		/// Initializes a bunch of parameters that we use for various aspects
		/// of this task page
		/// </summary>
		protected void InitializeConfiguration(string theListGuid) {
			SPWeb incontextweb;

			trace_logger.Entering();

			// Prefer the web given to the constructor; otherwise fall back to the web of the
			// current request.
			if (web == null) {
				incontextweb = SPControl.GetContextWeb(Context);
			} else {
				incontextweb = web;
			}

			// The configuration implementation comes from the instance factory and is bound to
			// this web's URL; the site ID, web ID and list GUID are passed to every lookup below.
			IConfigurationFactory factory = (IConfigurationFactory) InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
			SVConfigurationContext context = new SVConfigurationContext(incontextweb.Url);
			IConfiguration configuration = factory.GetConfiguration(context);

			// Each label key is paired with localized resource text as its default argument.
			approveButtonLabel = configuration.GetValue("ButtonLabelApprove",
				                                            rm.GetString("SharePoint.Page.AssignmentPageCommon.Approve"),
				                                            incontextweb.Site.ID.ToString(),
				                                            incontextweb.ID.ToString(),
			                                            theListGuid);
			cancelButtonLabel = configuration.GetValue("ButtonLabelCancel",
				                                           rm.GetString("SharePoint.Page.AssignmentPageCommon.Cancel"),
				                                           incontextweb.Site.ID.ToString(),
				                                           incontextweb.ID.ToString(),
			                                            theListGuid);
			rejectButtonLabel = configuration.GetValue("ButtonLabelReject",
				                                           rm.GetString("SharePoint.Page.AssignmentPageCommon.Reject"),
				                                           incontextweb.Site.ID.ToString(),
				                                           incontextweb.ID.ToString(),
			                                            theListGuid);
			routeButtonLabel = configuration.GetValue("ButtonLabelRoute",
				                                          rm.GetString("SharePoint.Page.AssignmentPageCommon.SaveAndRoute"),
				                                          incontextweb.Site.ID.ToString(),
				                                          incontextweb.ID.ToString(),
			                                            theListGuid);
			saveButtonLabel = configuration.GetValue("ButtonLabelSave",
				                                         rm.GetString("SharePoint.Page.AssignmentPageCommon.Save"),
				                                         incontextweb.Site.ID.ToString(),
				                                         incontextweb.ID.ToString(),
			                                            theListGuid);
			deleteButtonLabel = configuration.GetValue("ButtonLabelDelete",
				                                           rm.GetString("SharePoint.Page.AssignmentPageCommon.Delete"),
				                                           incontextweb.Site.ID.ToString(),
				                                           incontextweb.ID.ToString(),
			                                            theListGuid);
			continueButtonLabel = configuration.GetValue("ButtonLabelContinue",
				                                             rm.GetString("SharePoint.Page.AssignmentPageCommon.Continue"),
				                                             incontextweb.Site.ID.ToString(),
				                                             incontextweb.ID.ToString(),
			                                            theListGuid);

			// IsAffirmative turns the text setting into a bool; with the default "no", the reject
			// prompt stays off.
			promptOnReject = SVUtility.IsAffirmative(configuration.GetValue("PromptOnReject",
				                                                                "no",
				                                                                incontextweb.Site.ID.ToString(),
				                                                                incontextweb.ID.ToString(),
				                                                                theListGuid));
			// Kept as raw text rather than a bool because GetButtonMarkup also accepts a comma
			// list of view names here.
			formDefaultButtons = configuration.GetValue("FormDefaultButtons",
				                                            "yes",
				                                            incontextweb.Site.ID.ToString(),
				                                            incontextweb.ID.ToString(),
				                                            theListGuid);

			trace_logger.Exiting();
		}

		/// <summary>
		/// Generates the markup for buttons based on several configuration settings.
		/// </summary>
		protected string GetButtonMarkup(SVButtonType theButtonType, string theListGuid) {
			string outstr;

			trace_logger.Entering();
			// A null view means a view-list FormDefaultButtons setting never filters the buttons
			// out.
			outstr = GetButtonMarkup(theButtonType, theListGuid, null);
			trace_logger.Exiting();

			return outstr;
		}

		/// <summary>
		/// Returns the button HTML for one button type; the result always ends with three hidden
		/// inputs, even when no visible buttons are written.
		/// </summary>
		protected string GetButtonMarkup(SVButtonType theButtonType, string theListGuid, string theView) {
			StringWriter sw;
			bool possible;
			string instr;
			string[] buttonArr;
			string outstr;

			trace_logger.Entering();
			sw = new StringWriter();

			possible = false;
			// A yes/no value decides directly; anything else is read as a comma list of view
			// names. Example: "Edit, Review" with theView "Review" matches after Trim and shows
			// buttons, theView "review" does not because the comparison is case-sensitive, and a
			// null or empty view shows them.
			if (SVUtility.IsAffirmative(formDefaultButtons) || SVUtility.IsNegative(formDefaultButtons)) {
				possible = SVUtility.IsAffirmative(formDefaultButtons);
			} else {
				possible = true;
				if (theView != null && theView.Length > 0) {
					possible = false;
					buttonArr = formDefaultButtons.Split(new char[] { ',' });
					for (int i = 0; i < buttonArr.Length; i++) {
						if (theView == buttonArr[i].Trim()) {
							possible = true;
							break;
						}
					}
				}
			}

			// Only SVReadOnly equal to exactly "1" hides the buttons; unlike
			// InitializeConfiguration, the settings here always come from the context web, not the
			// web field.
			if (possible && Request["SVReadOnly"] != "1") {
				SPWeb incontextweb;
				IConfigurationFactory factory;
				SVConfigurationContext context;
				IConfiguration configuration;
				string strow;
				bool showCancelForStartProcess, showSaveForStartProcess, showCancelForEditTask, showSaveForEditTask, showDeleteForEditTask;
				string instring;

				incontextweb = SPControl.GetContextWeb(Context);

				factory = (IConfigurationFactory) InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
				context = new SVConfigurationContext(incontextweb.Url);
				configuration = factory.GetConfiguration(context);

				#region ProcessStartButtons

				strow = configuration.GetValue("ProcessStartButtons",
					                               "all",
					                               incontextweb.Site.ID.ToString(),
					                               incontextweb.ID.ToString(),
				                               theListGuid);
				// The exact value "all" enables both; otherwise substrings are checked on the
				// lowercased text. Example: "Save;Cancel" contains both, while "All" fails the
				// exact match and contains neither word, so it shows neither.
				showCancelForStartProcess = strow == "all" || (strow.ToLower().IndexOf("cancel") != -1) ? true : false;
				showSaveForStartProcess = strow == "all" || (strow.ToLower().IndexOf("save") != -1) ? true : false;

				#endregion

				#region AssignmentCompletionButtons

				strow = configuration.GetValue("AssignmentCompletionButtons",
					                               "all",
					                               incontextweb.Site.ID.ToString(),
					                               incontextweb.ID.ToString(),
				                               theListGuid);
				showCancelForEditTask = strow == "all" || (strow.ToLower().IndexOf("cancel") != -1) ? true : false;
				showSaveForEditTask = strow == "all" || (strow.ToLower().IndexOf("save") != -1) ? true : false;
				// Delete under "all" also needs a non-empty ReferenceID, while naming "delete"
				// explicitly shows it regardless. Example: "all" with ReferenceID "" gives no
				// Delete; "save,delete" gives Delete either way.
				showDeleteForEditTask = ((referenceID != null && referenceID.Length != 0) && (strow == "all")) || (strow.ToLower().IndexOf("delete") != -1) ? true : false;

				#endregion

				// Shared Cancel button markup that calls OnCancel(), reused by every case that
				// shows Cancel.
				instring = "<input id=\"Cancel\" type=\"button\" class=\"ms-ButtonHeightWidth\" name=\"Cancel\"  Value=\"" + SPEncode.HtmlEncode(cancelButtonLabel) + "\" " + "onclick=\"javascript:OnCancel();\">";

				switch (theButtonType) {
					case SVButtonType.StartProcess:
						// The route button reuses the id "Approve" and access key O but calls
						// OnSaveAndRoute.
						sw.WriteLine("<input accesskey=\"O\" id=\"Approve\" type=\"button\" name=\"Approve\" value=\"" + SPEncode.HtmlEncode(routeButtonLabel) + "\" " + "onclick=\"javascript:OnSaveAndRoute();\">");

						if (!showCancelForStartProcess) {
							break;
						}

						sw.WriteLine(instring);
						break;


					case SVButtonType.StartProcessForForm:
						// A user not allowed to launch a process from this form list is logged and
						// redirected to the error page, with the Source parameter and a resource
						// message in the query string.
						if (!SVUtility.IsUserAllowedToLaunchForm(incontextweb, incontextweb.CurrentUser.LoginName)) {
							logger.Error("This is a forms type list and user doesn't have permission to launch a process over here. So leaving the scope.");
							SVUtility.DoRedirect(SPEncode.UrlEncodeAsUrl("error.zentevex.aspx?Source=" + Request["Source"] + "&Error=" + rm.GetString("RouterPage.LaunchFormPermissionDenied")));
						}

						sw.WriteLine("<input accesskey=\"O\" id=\"Approve\" type=\"button\" name=\"Approve\" value=\"" + SPEncode.HtmlEncode(routeButtonLabel) + "\" " + "onclick=\"javascript:OnSaveAndRoute();\">");

						if (showSaveForStartProcess) {
							sw.WriteLine("<input id=\"Save\" type=\"button\" name=\"Save\" value=\"" + SPEncode.HtmlEncode(saveButtonLabel) + "\" " + "onclick=\"javascript:OnSave();\">");
						}
						// Delete in this start-form case follows the AssignmentCompletionButtons
						// setting and ReferenceID, not ProcessStartButtons.
						if (showDeleteForEditTask) {
							sw.WriteLine("<input id=\"Delete\" type=\"button\" class=\"ms-ButtonHeightWidth\" name=\"Delete\" value=\"" + SPEncode.HtmlEncode(deleteButtonLabel) + "\" " + "onclick=\"javascript:OnDelete();\">");
						}

						if (showCancelForStartProcess) {
							sw.WriteLine(instring);
						}

						// Focus handlers are attached only to buttons written above; the Save line
						// repeats the same condition because getElementById returns null for a
						// missing element and setting onfocus on it would fail in the browser.
						sw.WriteLine("<script language=\"javascript\">");
						sw.WriteLine("{ var e = document.getElementById(\"Approve\").onfocus = function() { SVFormInternalOnSetFocus(this, SVForms[0]); } }");
						if (showSaveForStartProcess) {
							sw.WriteLine("{ var e = document.getElementById(\"Save\").onfocus = function() { SVFormInternalOnSetFocus(this, SVForms[0]); } }");
						}
						sw.WriteLine("</script>");
						break;


					case SVButtonType.Activity:
						// Activities show the continue label on the Approve button, which is still
						// wired to OnApprove.
						sw.WriteLine("<input accesskey=\"O\" id=\"Approve\" type=\"button\" class=\"ms-ButtonHeightWidth\" name=\"Approve\" value=\"" + SPEncode.HtmlEncode(continueButtonLabel) + "\" " + "onclick=\"javascript:OnApprove();\">");

						if (!showCancelForEditTask) {
							break;
						}

						sw.WriteLine(instring);
						break;

					case SVButtonType.ActivityForForm:
						sw.WriteLine("<input accesskey=\"O\" id=\"Approve\" type=\"button\" class=\"ms-ButtonHeightWidth\" name=\"Approve\" value=\"" + SPEncode.HtmlEncode(continueButtonLabel) + "\" " + "onclick=\"javascript:OnApprove();\">");
						if (showSaveForEditTask) {
							sw.WriteLine("<input id=\"Save\" type=\"button\" class=\"ms-ButtonHeightWidth\" name=\"Save\" value=\"" + SPEncode.HtmlEncode(saveButtonLabel) + "\" " + "onclick=\"javascript:OnSave();\">");
						}
						if (showCancelForEditTask) {
							sw.WriteLine(instring);
						}

						sw.WriteLine("<script language=\"javascript\">");
						sw.WriteLine("{ var e = document.getElementById(\"Approve\").onfocus = function() { SVFormInternalOnSetFocus(this, SVForms[0]); } }");
						if (showSaveForEditTask) {
							sw.WriteLine("{ var e = document.getElementById(\"Save\").onfocus = function() { SVFormInternalOnSetFocus(this, SVForms[0]); } }");
						}
						sw.WriteLine("</script>");
						break;

					case SVButtonType.Approval:
						// Approval always writes both Approve and Reject; only Cancel depends on
						// configuration.
						sw.WriteLine("<input accesskey=\"O\" id=\"Approve\" type=\"button\" class=\"ms-ButtonHeightWidth\" name=\"Approve\" value=\"" + SPEncode.HtmlEncode(approveButtonLabel) + "\" " + "onclick=\"javascript:OnApprove();\">");

						sw.WriteLine("<input id=\"Reject\" type=\"button\" class=\"ms-ButtonHeightWidth\" name=\"Reject\" value=\"" + SPEncode.HtmlEncode(rejectButtonLabel) + "\" " + "onclick=\"javascript:OnReject();\">");

						if (!showCancelForEditTask) {
							break;
						}

						sw.WriteLine(instring);
						break;

					case SVButtonType.ApprovalForForm:
						sw.WriteLine("<input accesskey=\"O\" id=\"Approve\" type=\"button\" class=\"ms-ButtonHeightWidth\" name=\"Approve\" value=\"" + SPEncode.HtmlEncode(approveButtonLabel) + "\" " + "onclick=\"javascript:OnApprove();\">");
						sw.WriteLine("<input id=\"Reject\" type=\"button\" class=\"ms-ButtonHeightWidth\" name=\"Reject\" value=\"" + SPEncode.HtmlEncode(rejectButtonLabel) + "\" " + "onclick=\"javascript:OnReject();\">");
						if (showSaveForEditTask) {
							sw.WriteLine("<input id=\"Save\" type=\"button\" class=\"ms-ButtonHeightWidth\" name=\"Save\" value=\"" + SPEncode.HtmlEncode(saveButtonLabel) + "\" " + "onclick=\"javascript:OnSave();\">");
						}
						if (showCancelForEditTask) {
							sw.WriteLine(instring);
						}

						sw.WriteLine("<script language=\"javascript\">");
						sw.WriteLine("{ var e = document.getElementById(\"Approve\").onfocus = function() { SVFormInternalOnSetFocus(this, SVForms[0]); } }");
						if (showSaveForEditTask) {
							sw.WriteLine("{ var e = document.getElementById(\"Save\").onfocus = function() { SVFormInternalOnSetFocus(this, SVForms[0]); } }");
						}
						// Reject needs no condition here because this case always writes it.
						sw.WriteLine("{ var e = document.getElementById(\"Reject\").onfocus = function() { SVFormInternalOnSetFocus(this, SVForms[0]); } }");
						sw.WriteLine("</script>");
						break;

					// Other button types get no visible buttons, only the hidden inputs below.
					default:
						break;
				}
			}

			// Written regardless of type, view or read-only mode, so the returned markup always
			// holds these fields, with Operation preset to "approve".
			sw.WriteLine("<input id=\"Operation\" name=\"Operation\" type=\"hidden\" value=\"approve\">");
			sw.WriteLine("<input id=\"ReassignSwimLane\" name=\"ReassignSwimLane\" type=\"hidden\" value=\"0\">");
			sw.WriteLine("<input id=\"ButtonId\" name=\"ButtonId\" type=\"hidden\" value=\"\">");

			// StringWriter.ToString still returns the written text after Close.
			sw.Close();
			outstr = sw.ToString();

			if (logger.IsDebugEnabled) {
				logger.Debug("Return: {0}", outstr);
			}

			trace_logger.Exiting();

			return outstr;
		}
	}
}

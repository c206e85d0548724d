/*
 * Completes the workflow assignment named by the SVAssignmentId request parameter, then redirects
 * the browser. Page_Load, attached to Load in OnInit, fetches the assignment and rebuilds its
 * stored handler from XML. It runs the handler, swaps the handler's old reference ID for its new
 * one in the return URL, and saves the assignment as completed. The redirect target must pass
 * IsLocalUrl, or the current site's URL is used instead.
 */
using System;
using System.IO;
using System.Web;
using System.Xml.Serialization;
using System.Reflection;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using ZenteVex.Core;
using ZenteVex.Form;
using ZenteVex.WorkFlow;
using ZenteVex.SharePoint.Impl;
using SV = ZenteVex.SVCore.SVCoreUtility;

namespace ZenteVex.SharePoint.Page
{
	[XmlInclude(typeof(ZenteVex.Model.AssignmentHandlerDelegatorImpl))]
	public class AssignmentCompletionPage : WorkflowPageBase
	{
		private static ZenteVex.SVCore.SVLogger logger = ZenteVex.SVCore.SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static ZenteVex.SVCore.SVLogger trace_logger = ZenteVex.SVCore.SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static ZenteVex.SVCore.SVLogger timer_logger = ZenteVex.SVCore.SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private void Page_Load(object sender, System.EventArgs ev)
		{
			trace_logger.Entering();

			if (logger.IsDebugEnabled)
			{
				SVUtility.SetupLoggerMDC(logger);
			}

			long theAssignmentId = System.Convert.ToInt64(Request["SVAssignmentId"]);
			string theURL = Request["Url"];
			SVCore.SVConfigurationContext theCtx = new SVCore.SVConfigurationContext(SPControl.GetContextWeb(this.Context).Url);
			using (ContextWrapper theWFCtx = SVUtility.GetContextWrapper(theCtx))
			{
				WFContext ctx = theWFCtx.GetContext();
				Model.Assignment assignment = Model.Assignment.Fetch(ctx, theAssignmentId);
				if (assignment != null)
				{
					// The handler's concrete type is resolved from the assembly and class names
					// stored with the assignment, so XmlSerializer can rebuild the object from the
					// Handler text.
					System.Reflection.Assembly assembly = System.Reflection.Assembly.Load(assignment.AssemblyName);
					System.Type type = assembly.GetType(assignment.ClassName);
					XmlSerializer serializer = new XmlSerializer(type);
					StringReader sr = new StringReader(assignment.Handler);
					Model.IAssignmentHandler handler = (Model.IAssignmentHandler)serializer.Deserialize(sr);
					// ProcessAssignment may change ReferenceId, so the ID is read before and after
					// it. Every occurrence of the old ID in the return URL then becomes the new
					// one, e.g. ...?id=A7 turns into ...?id=B2.
					string originalReferenceId = handler.ReferenceId;
					handler.ProcessAssignment();

					string newReferenceId = handler.ReferenceId;
					if (theURL != null)
					{
						theURL = theURL.Replace(originalReferenceId, newReferenceId);
					}

					assignment.Status = (int)Model.AssignmentStatus.Completed;
					assignment.CompletedDate = DateTime.Now;
					assignment.Update(ctx);
				}
			}

			// Only same-host http or https targets reach DoRedirect.
			if (theURL == null || !IsLocalUrl(theURL))
			{
				logger.Info("Redirect target is missing or not on this host; returning to the site.");
				theURL = SPControl.GetContextWeb(this.Context).Url;
			}

			SVUtility.DoRedirect(theURL);

			trace_logger.Exiting();
		}

		private bool IsLocalUrl(string theURL)
		{
			Uri theTarget;
			// TryCreate resolves theURL against the current request URL, so a relative path like
			// /sites/a/x.aspx passes. Another host, a non-http(s) scheme or unparseable text
			// yields false, and ports are not compared.
			if (!Uri.TryCreate(Request.Url, theURL, out theTarget))
			{
				return false;
			}
			return (theTarget.Scheme == Uri.UriSchemeHttp || theTarget.Scheme == Uri.UriSchemeHttps)
				&& string.Equals(theTarget.Host, Request.Url.Host, StringComparison.OrdinalIgnoreCase);
		}
		
		protected override void OnInit(EventArgs e)
		{
			InitializeComponent();
			base.OnInit(e);
		}
		private void InitializeComponent()
		{    
			this.Load += new System.EventHandler(Page_Load);
		}
	}
}

namespace ZenteVex.SharePoint.Page
{
	using System;
	using System.Reflection;
	
	using ZenteVex.Core;
	using ZenteVex.SVCore;
	using ZenteVex.WorkFlow;
	
	using Microsoft.SharePoint;
	using Microsoft.SharePoint.WebControls;
	using Microsoft.SharePoint.Utilities;
	using ZenteVex.SharePoint.Impl;

	/// <summary>
	/// Redirects a workflow item to the page where its form is filled out.
	/// </summary>
	public class FormRedirectPage : WorkflowPageBase {
		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		
		private const bool DEBUG_MARKUP = false;

		/// <summary>
		/// The page load handler.  This happens when the page
		/// is being rendered.
		/// </summary>
		/// <param name="sender">The sender of the event.</param>
		/// <param name="ev">Event arguments.</param>
		private void Page_Load(object sender, EventArgs ev) {
			trace_logger.Entering();
			
			try {
				String theReferenceId = this.Request["rid"];
				String theAssignmentId = this.Request["aid"];
				String theSource = this.Request["s"];
				String theFormSharePointHeader = this.Request["fsph"];
				String theViewName = this.Request["vn"];			 
				String theHeadlessFormXml = this.Request["hfxml"];
	
				if(logger.IsDebugEnabled) {
					logger.Debug("Reference ID: {0}", theReferenceId);
					logger.Debug("Assignment ID: {0}", theAssignmentId);
					logger.Debug("Source: {0}", theSource);
					logger.Debug("Form SharePoint Header: {0}", theFormSharePointHeader);
					logger.Debug("View Name: {0}", theViewName);
					logger.Debug("Headless Form XML: {0}", theHeadlessFormXml);
				}
	
				
				SPWeb theLocalWeb = SPControl.GetContextWeb(this.Context);
				if(logger.IsDebugEnabled) logger.Debug("Local SPWeb: {0}", theLocalWeb);
				// The web is reopened by URL inside the elevated block, and the pair is disposed
				// when the redirect finishes or throws. Only the context web's URL crosses into
				// the delegate.
				SVCoreUtility.RunWithElevatedPrivileges(delegate() {
					using(SiteWebPair theSPPair = SVCoreUtility.GetSiteWebPair(theLocalWeb.Url)) {
						SPSite theSite = theSPPair.Site;
						SPWeb theWeb = theSPPair.Web;
					
						//after query by reference ID, get list GUID and item id within that list
						ReferenceId theRID = new ReferenceId(theReferenceId);
						String theListGUID = theRID.GetListGuid();
						// The reference ID must carry a valid GUID of a list in this web. new Guid
						// throws FormatException on a malformed value, and the general catch below
						// logs it.
						SPList theList = theWeb.Lists[new Guid(theListGUID)];
						SPListItem item = theList.GetItemById(theRID.GetItemId());
						
						String theListName = theList.Title;
						
						// DiagramInfo will be the value needed for SVFormReference
						// It is made up of site GUID, web GUID, form template item ID and item version
						String DiagramInfo = theSite.ID + ";" + theWeb.ID + ";";
						
						// Now get the forms library folder and the form template named after the list
						SPFolder SPFormLibFolder = theWeb.GetFolder(ZenteVex.SVCore.SVConstants.FORMSLIBRARY_NAME);
						// The form template is found by list title, so list "Orders" needs
						// "Orders.xsn" in the forms library. Its Item ID is used next.
						SPFile SVDispForm=SPFormLibFolder.Files[theListName + ".xsn"];
						
						DiagramInfo = DiagramInfo + SVDispForm.Item.ID + ";";
		 
						// Get the path version of the CompatibilityLevel as it is used below.
						string layoutsPathVersionString="";
						string layoutsPath = "/_layouts";
						layoutsPath = SVCoreUtility.GetLayoutsPath(theSite.CompatibilityLevel);
						
						// The item must have an SVVersion value, or ToString throws. A finished
						// reference looks like "siteGuid;webGuid;12;3", meaning template item 12
						// and version 3.
						DiagramInfo = DiagramInfo + ((SPItem)item)["SVVersion"].ToString();
					
						String theRedirectURI = theWeb.Url + layoutsPath + layoutsPathVersionString 
							+ "/fill_out_form.zentevex.aspx?SVFormReference=" + DiagramInfo
							+ "&SVLibraryName=" + SPEncode.UrlEncode(theListName)
							+ "&ListName=" + SPEncode.UrlEncode(theListName)
							+ "&ReferenceId=" + theReferenceId
							+ (theAssignmentId != null && theAssignmentId.Length > 0 ? "&AssignmentId=" + theAssignmentId : "&SVReadOnly=1");
						// Optional arguments are added only when non-empty, so the form page never
						// receives blank values for them.
						theRedirectURI += theSource != null && theSource.Length > 0 ? "&Source=" + SPEncode.UrlEncodeAsUrl(theSource) : "";
						theRedirectURI += theFormSharePointHeader != null && theFormSharePointHeader.Length > 0 ? "&FormSharePointHeader=" + SPEncode.UrlEncodeAsUrl(theFormSharePointHeader) : "";
						theRedirectURI += theViewName != null && theViewName.Length > 0 ? "&ViewName=" + SPEncode.UrlEncodeAsUrl(theViewName) : "";
						theRedirectURI += theHeadlessFormXml != null && theHeadlessFormXml.Length > 0 ? "&hfxml=" + SPEncode.UrlEncodeAsUrl(theHeadlessFormXml) : "";
						
						// The no-cache argument is added last, after every other argument is in
						// place.
						theRedirectURI = SVUtility.AddNoCacheArgument(theRedirectURI);
						
						if(logger.IsDebugEnabled) {
							logger.Debug("URL: {0}", theRedirectURI);
						}
						
						// The redirect ends the request by throwing ThreadAbortException, which
						// the first catch expects. Nothing placed after this call inside the block
						// would run.
						SVUtility.DoRedirect(theRedirectURI);
					}
				});
			} catch (System.Threading.ThreadAbortException tae) {
				// Ignore these.  This is thrown by the redirect above.
				if(logger.IsDebugEnabled) logger.Debug("Thread aborted (continuing): {0}", tae.ToString());
			} catch (Exception theException) {
				// Other failures, such as an unknown list, a missing template or a missing
				// SVVersion, are logged and rethrown to the page.
				logger.Error("Exception thrown: {0}", theException.ToString());
				throw theException;
			}
			
			trace_logger.Exiting();
		}
		
		#region Web Form Designer generated code

			/// <summary>
			/// Initializes the control.
			/// </summary>
			/// <param name="e">Arguments for the initialization event.</param>
			override protected void OnInit(EventArgs e) {
				//
				// CODEGEN: This call is required by the ASP.NET Web Form Designer.
				//
				InitializeComponent();
				base.OnInit(e);
			}
		
			/// <summary>
			/// Required method for Designer support - do not modify
			/// the contents of this method with the code editor.
			/// </summary>
			private void InitializeComponent() {
				this.Load += new System.EventHandler(this.Page_Load);
			}
		#endregion
	}
}

/*
 * Sends a SharePoint file as the response body, taking its path, download name and inline flag
 * from the request. On load, the page decides whether the user qualifies: they must be privileged
 * for the process whose id is given, and the path must lie directly in that process item's
 * attachments folder. A qualifying user's file is read under elevated privileges, and anyone
 * else's is read as themselves. If reading fails for a qualifying user, a remote loader saves the
 * attachment to a file using configured impersonation credentials, and the page streams those
 * bytes and deletes the file.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System.Reflection;
using System.Text;
using System.IO;

using logger = ZenteVex.SVCore.SVLogManager;
using ZenteVex.SVCore;
using ZenteVex.Core;
using ZenteVex.SharePoint.Impl;

using System.Resources;

using System.Threading;

namespace ZenteVex.SharePoint.Page {
	public class ViewAttachmentPage : WorkflowPageBase {

		#region Data members

		private static SVLogger logger = SVLogManager.GetLogger(
			System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger(
			"Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger(
			"Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		/// <summary>
		/// Supplies the localized messages for the exceptions thrown when an attachment is
		/// unreadable or the user lacks permission.
		/// </summary>
		private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

		#endregion

		#region Utility method(s)
		/// <summary>
		/// Any non-empty theInline selects inline display, and only then is a content type set from
		/// the name's extension. Throws when no file or no bytes are obtained, so Page_Load's
		/// handler can take over.
		/// </summary>
		private void ProcessFile (SPWeb theWeb, string thePath, string theName, string theInline) {
			trace_logger.Entering();

			if (logger.IsDebugEnabled) {
				logger.Debug("Path: {0}", thePath);
				logger.Debug("Name: {0}", theName);
				logger.Debug("Inline: {0}", theInline);
			}

			// Discards anything already buffered so the response carries only these headers and
			// the file bytes.
			Response.ClearContent();
			Response.ClearHeaders();

			if (theInline != null && theInline.Length > 0) {
				logger.Info("Inline is true.");

				Response.AddHeader("content-disposition", "inline; filename=" + theName);

				string extension = "";

				// The extension keeps its dot and starts at the last dot, so "report.final.PDF"
				// gives ".PDF", which is lowered to ".pdf" before the lookup. If the lookup yields
				// null or empty, the response keeps its default content type.
				if (theName.LastIndexOf(".") != -1) {
					extension = theName.Substring(theName.LastIndexOf("."));
				}

				string contentType = SVUtility.GetMimeType(extension.ToLower());

				if (!string.IsNullOrEmpty(contentType)) {
					Response.ContentType = contentType;
				}
			} else {
				logger.Info("Inline is NOT true.");

				Response.AddHeader("content-disposition", "attachment; filename=" + theName);
			}

			SPFile theFile = null;

			try {
				logger.Info("About to get the SPFile.");

				theFile = theWeb.GetFile(thePath);

				logger.Info("Got the SPFile.");
			}
			catch (ArgumentException ae) {
				logger.Warn("Exception thrown (continuing with server-relative file path): {0}", ae.ToString());

				var indexOfDoubleSlash = thePath.IndexOf("://");

				var indexOfNextSlash = thePath.IndexOf("/", indexOfDoubleSlash + 3);

				if (indexOfNextSlash > -1) {
					thePath = thePath.Substring(indexOfNextSlash);

					if (logger.IsDebugEnabled) {
						logger.Debug("About to get the file at path: {0}", thePath);
					}

					logger.Info("About to get the SPFile again.");

					theFile = theWeb.GetFile(thePath);

					logger.Info("Got the SPFile again.");
				}
			}

			if (theFile != null) {
				logger.Info("About to read the SPFile.");

				var theContents = theFile.OpenBinary();

				logger.Info("Read the SPFile.");

				if (theContents != null) {
					Response.OutputStream.Write(theContents, 0, theContents.Length);
				} else {
					throw new Exception(rm.GetString("SharePoint.Page.ViewAttachmentPage.AttachmentUnreadable"));
				}
			}
			else {
				throw new Exception(rm.GetString("SharePoint.Page.ViewAttachmentPage.AttachmentUnreadable"));
			}

			trace_logger.Exiting();
		}

		/// <summary>
		/// Whether the path names a file in the attachments folder of the process's item, as the
		/// history markup links the attachments; a process id of 0 names no process.
		/// </summary>
		private bool IsAttachmentOfProcess (SPWeb theWeb, long theProcessId, string thePath) {
			if (theProcessId <= 0 || string.IsNullOrEmpty(thePath)) {
				return false;
			}

			// The process's reference id locates its list item. If no process is fetched, the id
			// stays null and is passed as is to the item lookup.
			var theConfigurationContext = new SVConfigurationContext(theWeb.Url);
			string theReferenceId = null;

			using (ContextWrapper theWrapper = SVUtility.GetContextWrapper(theConfigurationContext)) {
				var theProcess = ZenteVex.WorkFlow.WFProcess.fetch(theWrapper.GetContext(), theProcessId, theConfigurationContext.svDT);

				if (theProcess != null) {
					theReferenceId = theProcess.getReferenceId();
				}
			}

			string theFolder = null;

			// Reads the item through a freshly opened, elevated site and web, so finding the
			// folder does not rest on the current user's rights to the list.
			SVCoreUtility.RunWithElevatedPrivileges(delegate () {
				using (SiteWebPair theSiteWebPair = SVCoreUtility.GetSiteWebPair(theWeb.Site.ID, theWeb.ID)) {
					var theItem = SVUtility.GetListItem(theReferenceId, theSiteWebPair.Web);

					if (theItem != null) {
						theFolder = theItem.Attachments.UrlPrefix;
					}
				}
			});

			if (theFolder == null) {
				return false;
			}

			// Compared as server-relative paths (the link's host is the request's), a query or
			// fragment being part of the name.
			var theWebUri = new Uri(theWeb.Url.TrimEnd('/') + "/");
			theFolder = Uri.UnescapeDataString(new Uri(theWebUri, theFolder).AbsolutePath);
			thePath = new Uri(theWebUri, thePath).GetComponents(UriComponents.PathAndQuery | UriComponents.Fragment, UriFormat.Unescaped);

			// A match needs the folder as prefix and no later slash, so only files directly inside
			// it pass. With folder "/Lists/T/Attachments/7/", ".../7/a.pdf" matches but
			// ".../7/x/a.pdf" does not, ignoring case.
			return thePath.StartsWith(theFolder, StringComparison.OrdinalIgnoreCase) && thePath.IndexOf('/', theFolder.Length) == -1;
		}
		#endregion

		#region WorkflowPageBase method(s)
		private void Page_Load(object sender, EventArgs ev) {
			trace_logger.Entering();

			var theWeb = SPControl.GetContextWeb(Context);

			bool hasPermissions = false;

			long procID = 0L;

			var procIdStr = Request["ProcessId"];

			if (procIdStr != null && procIdStr.Length > 0) {
				// A non-numeric id makes Convert.ToInt64 throw outside the try below, so the
				// request fails without any fallback. An absent id stays 0, which
				// IsAttachmentOfProcess rejects.
				procID = Convert.ToInt64(procIdStr);
			}

			if (logger.IsDebugEnabled) {
				logger.Debug("Process ID: {0}", procID);
			}

			// Because && short-circuits, the attachment check, with its process fetch and item
			// lookup, runs only for privileged users.
			hasPermissions = SVUtility.IsUserPrivilegedForProcess(theWeb, 
				((SPUser)theWeb.CurrentUser).LoginName, procID) && IsAttachmentOfProcess(theWeb, procID, Request["Path"]);

			if (logger.IsDebugEnabled) {
				logger.Debug("Should see: {0}", hasPermissions);
			}

			try {
				if (hasPermissions) {
					// The user may not have permissions to read the file, so elevate privileges.

					var method = new SPSecurity.CodeToRunElevated(delegate () {
						// Opens the site and web again inside the delegate, because theWeb comes
						// from the request context and would keep the current user's identity.
						using (SiteWebPair theSiteWebPair = SVCoreUtility.GetSiteWebPair(theWeb.Site.ID, theWeb.ID)) {
							SPSite elevatedSite = theSiteWebPair.Site;
							var elevatedWeb = theSiteWebPair.Web;
							ProcessFile(elevatedWeb, Request["Path"], Request["Name"], Request["Inline"]);
						}
					});

					SVCoreUtility.RunWithElevatedPrivileges(method);
				} else {
					ProcessFile(theWeb, Request["Path"], Request["Name"], Request["Inline"]);
				}
			}
			catch (Exception e) {
				// Failures from either branch land here. Only qualifying users get the remote
				// fallback, and everyone else gets a permission-error exception.
				logger.Warn("Exception thrown (continuing): {0}", e.ToString());

				if (hasPermissions) {
					// Well, try to automatically grab the attachment.

					var theName = Request["Name"];
					var thePath = Request["Path"];

					// Replaces any disposition set by ProcessFile, so the fallback always
					// downloads as an attachment.
					Response.ClearHeaders();
					Response.AddHeader("content-disposition", "attachment; filename=" + theName);

					byte[] theContents = null;

					var theFactory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(
						typeof(IConfigurationFactory));

					var theContext = new SVConfigurationContext(theWeb.Url);

					var theConfig = theFactory.GetConfiguration(theContext);

					// The impersonation user, password and domain are read from the configuration
					// for this web's URL and handed to the remote loader.
					var theUserName = theConfig.GetValue(Constants.ZENTEVEX_IMPERSONATION_USERNAME_KEY, "");
					var thePassword = theConfig.GetPValue(Constants.ZENTEVEX_IMPERSONATION_PASSWORD_KEY);
					var theDomain = theConfig.GetValue(Constants.ZENTEVEX_IMPERSONATION_DOMAIN_KEY, "");

					SVCoreUtility.RunWithElevatedPrivileges(delegate () {
						using (var theProxy = new RemoteInterfaceFactory()) {
							logger.Info("About to save the attachment.");

							var filePath = theProxy.Loader.SaveAttachment(theWeb.Site.ID, theWeb.ID, thePath,
								theUserName, thePassword, theDomain);

							// The loader returns the path of a saved copy, which is read whole and
							// then deleted.
							theContents = SVUtility.ReadFileBinary(filePath);

                            File.Delete(filePath);

							logger.Info("Saved the attachment.");
						}
					});

					// Null contents throw the unreadable message, and nothing in Page_Load catches
					// this second throw.
					if (theContents != null) {
						Response.OutputStream.Write(theContents, 0, theContents.Length);
					} else {
						throw new Exception(rm.GetString("SharePoint.Page.ViewAttachmentPage.AttachmentUnreadable"));
					}
				}
				else {
					throw new Exception(rm.GetString("SharePoint.Page.ViewAttachmentPage.AttachmentPermissionError"));
				}
			}

			trace_logger.Exiting();
		}

        /// <summary>
        /// Hooks Page_Load to the Load event during Init, which comes before Load fires.
        /// </summary>
        protected override void OnInit(EventArgs e) {
            // Required for Designer support

            InitializeComponent();
            base.OnInit(e);
        }

		/// <summary>
		/// This function is required for Designer support - do not modify
		/// the contents of this function with the code editor.
		/// </summary>
		private void InitializeComponent() {
			Load += new System.EventHandler(Page_Load);
		}
		#endregion
	}
}

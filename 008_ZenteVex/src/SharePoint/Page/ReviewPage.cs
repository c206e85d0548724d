/*
 * Delivers a document to a workflow reviewer and records when the reviewer first opened it.
 * Page_Load finds the target site, web and list in one of two ways. With AssignmentId, it uses
 * that single assignment, which must belong to the current user. With ReferenceId, it uses all of
 * the current user's assignments for that id, stamping any unset review date. When a site and web
 * are found, elevated code opens them and either streams Target through ProcessFile or redirects
 * to Target for lists that IsFormExList accepts. Otherwise the user is redirected to Target only
 * if it is an http or https URL on the request's host, and to the current web if not.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Security;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Reflection;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Utilities;


using Thinktecture.Tools.Web.Services.DynamicProxy;

using ZenteVex.SVCore;
using ZenteVex.WorkFlow;
using ZenteVex.Core;
using ZenteVex.Model;

using System.Resources;

using ZenteVex.SharePoint.Impl;

namespace ZenteVex.SharePoint.Page
{
	public class ReviewPage : WorkflowPageBase
	{

		/// <summary>
		/// Writes the file at thePath to the response, either inline or as an attachment named
		/// theName. For non-inline requests it redirects to the file instead when the list's
		/// ReviewPageRedirect setting is affirmative. Any non-empty theInline counts as inline.
		/// </summary>
		private void ProcessFile(SPWeb theWeb, string thePath, string theName, string theInline)
		{

            trace_logger.Entering();

			if (logger.IsDebugEnabled)
			{
				logger.Debug("SPWeb: {0}", theWeb);
				logger.Debug("Path: {0}", thePath);
				logger.Debug("Name: {0}", theName);
				logger.Debug("Inline: {0}", theInline);
       		}

			try
			{
                if (thePath.StartsWith("/"))
                {
                    //Path should be relative to url and not contain a leading slash
                    thePath = thePath.Substring(1);
                }

                // Clears anything already buffered so that only the headers set below and the file
                // bytes reach the client.
                Response.ClearContent();

	            Response.ClearHeaders();

                if ((theInline != null) 
                    && (theInline.Length > 0))
                {
                    logger.Info("Inline is true.");

                    Response.AddHeader("content-disposition", "inline; filename=" + theName);

                    string ext = "";

                    // The extension keeps its dot and is lowercased for the MIME lookup, e.g.
                    // Report.PDF gives .pdf. A name with no dot leaves ext empty. An empty lookup
                    // result leaves the response's default content type in place.
                    if (theName.LastIndexOf(".") != -1)
                    {
                        ext = theName.Substring(theName.LastIndexOf("."));
                    }

                    string mimetype = ZenteVex.SharePoint.Impl.SVUtility.GetMimeType(ext.ToLower());

                    if (!String.IsNullOrEmpty(mimetype))
                    {
                        Response.ContentType = mimetype;
                    }

                }
                else
                {
                    logger.Info("Inline is NOT true.");

                    Response.AddHeader("content-disposition", "attachment; filename=" + theName);
                }


                logger.Info("About to get the SPFile.");

                SPFile file = null;

                try
                {
                    // GetFile is tried with the path as given first. If that throws and the path
                    // starts with http, only the path part of the URL is retried. Any other path
                    // rethrows the original exception.
                    file = theWeb.GetFile(thePath);
                }
                catch (Exception ex)
                {
                    logger.Warn("Exception thrown (continuing by trying relative path): {0}", ex.ToString());

                    if (thePath.StartsWith("http"))
                    {
                        logger.Info("About to try the server-relative path.");

                        Uri url = new Uri(thePath);

                        thePath = url.AbsolutePath;

                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Server-relative path: {0}", thePath);
                        }

                        file = theWeb.GetFile(thePath);

                    }
                    else
                    {
                        throw ex;
                    }

                }

                logger.Info("Got the SPFile.");

                SVConfigurationContext cfgcntx = new SVConfigurationContext(theWeb);

                IConfigurationFactory cfgFac = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));

                IConfiguration cfg = cfgFac.GetConfiguration(cfgcntx);

                // The setting is read per site, web and list, with false as the default. It is
                // read before the inline check, so file.Item and its parent list are needed even
                // for inline requests.
                String redirectValue = cfg.GetValue("ReviewPageRedirect", "false", theWeb.Site.ID.ToString(), theWeb.ID.ToString(), file.Item.ParentList.ID.ToString());

                // Inline takes precedence over the redirect setting.
                if ((theInline != null) && (theInline.Length > 0))
                {
                    logger.Info("About to read the SPFile.");

                    byte[] buf = file.OpenBinary();

                    logger.Info("Read the SPFile.");

                    if (buf != null)
                    {
                        logger.Info("About to write the stream.");

                        // The whole file is read into memory, then written in one call and
                        // flushed.
                        Response.OutputStream.Write(buf, 0, buf.Length);

                        Response.Flush();

                        logger.Info("Wrote the stream.");

                    }
                    else
                    {
                        logger.Warn("About to throw an exception.");

                        throw new Exception(rm.GetString("SharePoint.Page.ReviewPage.FileUnreadable"));
                    }

                }

                else if (SVUtility.IsAffirmative(redirectValue))
                {
                    logger.Info("Redirect URL will be used.");

                    // Joins the web's server-relative URL, minus any trailing slash, with the
                    // file's web-relative URL.
                    string redirectURL = theWeb.ServerRelativeUrl.TrimEnd('/') + "/" + file.Url;

                    if (logger.IsDebugEnabled) logger.Debug("Redirecting to: {0}", redirectURL);

                    Response.Redirect(redirectURL);

                }
                else
                {
                    logger.Info("About to read the SPFile.");

                    byte[] buf = file.OpenBinary();

                    logger.Info("Read the SPFile.");

                    if (buf != null)
                    {
                        logger.Info("About to write the stream.");

                        Response.OutputStream.Write(buf, 0, buf.Length);

                        Response.Flush();

                        logger.Info("Wrote the stream.");

                    }
                    else
                    {
                        logger.Warn("About to throw an exception.");

                        throw new Exception(rm.GetString("SharePoint.Page.ReviewPage.FileUnreadable"));
                    }

                }

            }
			catch(ThreadAbortException ex)
            {
				// This is a very common case due to the fact that we do Response.End.
                if (logger.IsDebugEnabled) logger.Debug("Thread aborted (continuing): {0}", ex.ToString());

			}
            catch (Exception ex)
			{
                // Other errors are logged and rethrown to Page_Load's elevated delegate.
                logger.Error("Exception thrown: {0}", ex.ToString());
				throw ex;
			}

            trace_logger.Exiting();

		}

		void Page_Load(Object sender, EventArgs ev)
		{
            trace_logger.Entering();

            string theSiteGuid = null;

            string theWebGuid = null;

            string theListName = null;

            string theListGuid = null;

            SPWeb theWeb = SPControl.GetContextWeb(Context);

            SVConfigurationContext cfgcntx = new SVConfigurationContext(theWeb.Url);

            IConfigurationFactory cfgFac = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));

            IConfiguration cfg = cfgFac.GetConfiguration(cfgcntx);

			// When ForceUseAssignmentView2 is affirmative, that decides the flag; otherwise
			// UseAssignmentView2 does. The flag is applied only to the ReferenceId query below.
			bool useAssignmentView2 = SVUtility.IsAffirmative(cfg.GetValue("ForceUseAssignmentView2", "false"));

			if (!useAssignmentView2)
			{
				useAssignmentView2 = SVUtility.IsAffirmative(cfg.GetValue("UseAssignmentView2", "false"));
			}

			using (ContextWrapper cw = SVUtility.GetContextWrapper(cfgcntx))
			{
				WFContext ctx = cw.GetContext();

				WFAssignment asgn = null;

				string assignmentId = Request["AssignmentId"];

				// A non-empty AssignmentId takes precedence, and ReferenceId is then ignored.
				if ((assignmentId != null) && (assignmentId.Length > 0))
				{

					// Convert.ToInt64 throws on a non-numeric AssignmentId. The assignment counts
					// only when its actor matches the current login ignoring case; otherwise the
					// GUIDs stay null and the request ends in the fallback redirect.
					asgn = WFAssignment.fetch(ctx, Convert.ToInt64(assignmentId), cfgcntx.svDT);

					if (asgn != null && String.Equals(asgn.getActor(), theWeb.CurrentUser.LoginName, StringComparison.OrdinalIgnoreCase))
					{
						// Someone visited this review page...

						if (asgn.getReviewDate() == DateTime.MinValue)
						{
							// Only the first visit is recorded; an existing review date is never
							// overwritten.
							asgn.setReviewDate(DateTime.UtcNow);

							asgn.store(ctx);

						}

						WFProcess prc = WFProcess.fetch(ctx, asgn.getProcessId(), cfgcntx.svDT);

						// The process definition supplies the site GUID, the web GUID and the list
						// title. theListGuid stays null here, so the list is later found by title.
						theSiteGuid = prc.getDefinition().getContext2();

						theWebGuid = prc.getDefinition().getContext();

						theListName = prc.getDefinition().getDocTitle();

					}

				}
				else
				{

					String referenceId = Request["ReferenceId"];

					if ((referenceId != null) && (referenceId.Length > 0))
					{

						ctx.SetUseAssignmentView2(useAssignmentView2);

                        // Fetches the current user's assignment rows for the reference id. The
                        // Context2, Context and AssignmentId columns are read from them.
                        DataTable dt = WFAssignmentHelper.queryByReferenceIdAndActor(ctx, referenceId, SPControl.GetContextWeb(this.Context).CurrentUser.LoginName, true);

						if ((dt != null) && (dt.Rows != null))
						{

							if (dt.Rows.Count > 0)
							{
								theSiteGuid = (String)dt.Rows[0]["Context2"];

								theWebGuid = (String)dt.Rows[0]["Context"];

								// The first 36 characters of the reference id, the length of a
								// hyphenated GUID, are taken as the list GUID. A shorter reference
								// id makes Substring throw.
								theListGuid = referenceId.Substring(0, 36);

							}

							// One timestamp is shared by every assignment stamped in this request.
							DateTime reviewDate = DateTime.UtcNow;

							for (int i = 0; i < dt.Rows.Count; i++)
							{

								DataRow tmprow = dt.Rows[i];

								asgn = WFAssignment.fetch(ctx, (long)tmprow["AssignmentId"], cfgcntx.svDT);

								if ((asgn != null) && (asgn.getReviewDate() == DateTime.MinValue))
								{

									asgn.setReviewDate(reviewDate);

									asgn.store(ctx);

								}

							}

						}
				
					}

				}
			}

            // Both GUIDs are set only by a matching assignment or by at least one ReferenceId row;
            // without them the elevated path is skipped.
            if ((theSiteGuid != null) && (theWebGuid != null))
			{
                SPSecurity.CodeToRunElevated elevCode = null;

                if (elevCode == null)
                {
                    elevCode = new SPSecurity.CodeToRunElevated(() =>
                    {
						
                        using (SiteWebPair swPair = SVCoreUtility.GetSiteWebPair(new Guid(theSiteGuid), new Guid(theWebGuid)))
                        {

                            SPSite site = swPair.Site;

                            SPWeb theTargetWeb = swPair.Web;

                            if (logger.IsDebugEnabled) logger.Debug("Web opened from GUID: {0}", theTargetWeb.ToString());

                            SPList theList = null;
							
                            if (theListGuid != null)
                            {
                                // The list is found by GUID on the ReferenceId path and by title
                                // on the AssignmentId path.
                                theList = theTargetWeb.Lists[new Guid(theListGuid)];
                            }
                            else
                            {
                                theList = theTargetWeb.Lists[theListName];
                            }

                            String target = Request["Target"];

                            String inline = Request["Inline"];

                            if (logger.IsDebugEnabled)
							{
								logger.Debug("Target: {0}", target);
								logger.Debug("Inline: {0}", inline);
							}
							
                            if (!SVCoreUtility.IsFormExList(theList))
							{	

								// The download name is the part of Target after its last slash,
								// e.g. a/b/c.docx gives c.docx. A Target without a slash is used
								// whole.
								string tempName = target;

								int pos = tempName.LastIndexOf("/");

								if (pos != -1)
								{
									tempName = tempName.Substring(pos + 1);
								}

								ProcessFile(theTargetWeb, target, tempName, inline);
							}
							else
							{
								// Lists accepted by IsFormExList are not streamed; the browser is
								// sent to Target directly.
								Response.Redirect(target);
							}

						}

					});

                }

                SVCoreUtility.RunWithElevatedPrivileges(elevCode);
				
			}
			else
			{
				Uri redirectTarget;

				// Target is resolved against the request URL, so relative values work. The result
				// must match the request host ignoring case and use http or https. Otherwise the
				// user lands on the current web's URL.
				if (Uri.TryCreate(Request.Url, Request["Target"], out redirectTarget)
					&& String.Equals(redirectTarget.Host, Request.Url.Host, StringComparison.OrdinalIgnoreCase)
					&& (redirectTarget.Scheme == Uri.UriSchemeHttp || redirectTarget.Scheme == Uri.UriSchemeHttps))
				{
					Response.Redirect(redirectTarget.AbsoluteUri);
				}
				else
				{
					Response.Redirect(theWeb.Url);
				}
			}

            trace_logger.Exiting();
		}
	

        #region Web Form Designer generated code

        override protected void OnInit(EventArgs e)
        {
            // Unlike a page that prepares a configuration context here, Page_Load builds its own
            // from the context web.
            InitializeComponent();

            base.OnInit(e);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.Load += new System.EventHandler(this.Page_Load);
        }
        #endregion

		/// <summary>
		/// Static loggers named after the declaring type; trace_logger records entry to and exit
		/// from both methods.
		/// </summary>
		private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
    	/// <summary>
    	/// Shared by all requests; ProcessFile reads the unreadable-file message from it.
    	/// </summary>
    	private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", System.Reflection.Assembly.GetExecutingAssembly());

	}
}

/*
 * On load, an upload-mode request waits until a named system-wide mutex is free, then checks in
 * the uploaded list item's file if it is checked out and redirects to the Source URL. RootFolder
 * finds the folder, its parent list and then the item given by ID. Failed attempts are logged and
 * retried a few times before the error is rethrown.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Threading;
using System.Web;
using System.Web.UI;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using ZenteVex.SVCore;

namespace ZenteVex.SharePoint.Control
{
	[ToolboxData("<{0}:EditRedirectControl runat=server></{0}:EditRedirectControl>")]
	[DefaultProperty("Text")]
	public class EditRedirectControl : ControlCommon
	{
		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SPSecurity.CodeToRunElevated cachedWaitOnMutex;

		protected override void RenderContents(HtmlTextWriter output)
		{
			trace_logger.Entering();
			try {
				// Requests in any other mode pass through without doing anything.
				if (Page.Request["Mode"] == "Upload") {
					int tries = 0;
					// Up to five attempts, 250 ms apart; the fifth failure is rethrown.
					while (tries < 5) {
						try {
							SVCoreUtility.RunWithElevatedPrivileges(delegate {
								logger.Info("About to wait on the Mutex.");
								// Waiting and then releasing straight away only blocks until any
								// other holder lets go; the mutex is not kept held afterwards.
								Mutex m = new Mutex(false, "SVMutex");
								m.WaitOne();
								m.ReleaseMutex();
								m.Close();
								logger.Info("Released and closed the Mutex.");
							});

							SPWeb web = SPControl.GetContextWeb(HttpContext.Current);
							web.AllowUnsafeUpdates = true;
							string urlFolder = Page.Request["RootFolder"];
							string itemId = Page.Request["ID"];
							SPFolder folder = (SPFolder)web.GetFileOrFolderObject(urlFolder);
							SPList list = web.Lists[folder.ParentListId];
							// ID must parse as an integer, or the attempt fails and is retried.
							SPListItem item = list.GetItemById(Convert.ToInt32(itemId));
							SPFile f = item.File;
							if (f.CheckedOutBy != null) {
								f.CheckIn("");
							}
							SPUtility.Redirect(HttpContext.Current.Request["Source"], SPRedirectFlags.UseSource | SPRedirectFlags.Static, Context);
							break;
						} catch (ThreadAbortException tae) {
							if (logger.IsDebugEnabled) {
								logger.Debug("Thread aborted (continuing): {0}", tae.ToString());
							}
							break;
						} catch (Exception ee) {
							logger.Warn("Exception thrown (about to wait and retry): {0}", ee.ToString());
							tries++;
							if (tries >= 5) {
								throw ee;
							}
							Thread.Sleep(250);
						}
					}
				}
			} catch (Exception e) {
				logger.Error("Exception thrown: {0}", e.ToString());
				throw e;
			}
			trace_logger.Exiting();
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			// RenderContents never uses its writer, so passing null is harmless.
			this.RenderContents(null);
		}

	}
}

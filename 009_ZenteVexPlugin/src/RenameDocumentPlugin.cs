/*
 * Renames a SharePoint document to the required "name" argument and keeps it in its current
 * folder. OnWorkFlowEvent validates the arguments. Under elevated privileges it then finds the
 * file from the optional "fileurl" argument, or from the workflow's list and item ids when that
 * argument is absent or empty, and moves the file to the new name.
 */
using System;
using System.IO;
using System.Collections;
using System.Reflection;
using System.Resources;
using System.Data.OleDb;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Administration;

using ZenteVex.PluginHelper;
using ZenteVex.SVCore;

namespace ZenteVex.Plugin
{
	public class RenameDocumentPlugin : PluginCommon, IWFPluginAction
	{
		private static readonly SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static readonly SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static readonly SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static ResourceManager rm = new ResourceManager("ZenteVex.Plugin.DalsaLin", Assembly.GetExecutingAssembly());

		/// <summary>
		/// Only "name" is required. A missing or zero-length value throws the localized
		/// InvalidParameters message before any SharePoint access.
		/// </summary>
		private void ValidateArguments(Hashtable theArgumentsHashtable)
		{
			if ((theArgumentsHashtable["name"] == null) || (((string)theArgumentsHashtable["name"]).Length == 0))
				throw new Exception(rm.GetString("Plugin.RenameDocumentPlugin.InvalidParameters"));
		}

		public bool OnWorkFlowEvent()
		{
			trace_logger.Entering();

			if (logger.IsDebugEnabled)
			{
				logger.Debug("AppDomain.BaseDirectory: '{0}'", AppDomain.CurrentDomain.BaseDirectory);
				logger.Debug("Site Url: " + relativeURL);
				logger.Debug("Host: " + hostName);
				logger.Debug("Web Guid: " + webId);
				logger.Debug("List Name: " + listName);
				logger.Debug("List Guid: " + listId);
				logger.Debug("Item Id: " + itemId);
			}

			Hashtable parsedArguments = ParseArguments(this.arguments, true);
			ValidateArguments(parsedArguments);

			string theName = (string)parsedArguments["name"];
			string theFileUrl = (string)parsedArguments["fileurl"];

			SVCoreUtility.RunWithElevatedPrivileges(
				delegate()
				{
					SPFile myFile = null;
					// Without a file URL, the site is opened from hostName plus relativeURL. The
					// file comes from the item given by itemId in the list whose id is listId,
					// parsed as a Guid.
					if ((theFileUrl == null) || (theFileUrl.Length == 0))
					{
						using (SiteWebPair spSiteWeb = SVCoreUtility.GetSiteWebPair(this.hostName + this.relativeURL))
						{
							SPSite spSite = spSiteWeb.Site;
							SPWeb spWeb = spSiteWeb.Web;
							spWeb.AllowUnsafeUpdates = true;

							SPList spList = spWeb.Lists[new Guid(this.listId)];
							SPListItem spSrcItem = spList.GetItemById(this.itemId);
							myFile = spSrcItem.File;

							theFileUrl = myFile.Url;
							// Keeps everything up to and including the last slash and appends the
							// new name, so "Docs/a/report.docx" with name "final.docx" becomes
							// "Docs/a/final.docx". With no slash, LastIndexOf gives -1 and the
							// result is the name alone.
							int slashPos = theFileUrl.LastIndexOf("/");
							theFileUrl = theFileUrl.Substring(0, slashPos + 1);
							theFileUrl += theName;
							myFile.MoveTo(theFileUrl, SPMoveOperations.AllowBrokenThickets);
						}
					}
					else
					{
						// With a file URL, the web is opened from that URL, and the same
						// folder-keeping rename is applied to the file it names.
						using (SiteWebPair spSiteWeb = SVCoreUtility.GetSiteWebPair(theFileUrl))
						{
							SPSite spSite = spSiteWeb.Site;
							SPWeb spWeb = spSiteWeb.Web;
							spWeb.AllowUnsafeUpdates = true;

							myFile = spWeb.GetFile(theFileUrl);
							theFileUrl = myFile.Url;
							int slashPos = theFileUrl.LastIndexOf("/");
							theFileUrl = theFileUrl.Substring(0, slashPos + 1);
							theFileUrl += theName;
							myFile.MoveTo(theFileUrl, SPMoveOperations.AllowBrokenThickets);
						}
					}
				}
			);

			trace_logger.Exiting();
			// Returns true whenever no exception escapes; any failure propagates to the caller.
			return true;
		}
	}
}

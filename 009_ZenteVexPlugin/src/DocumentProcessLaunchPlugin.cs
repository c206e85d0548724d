/*
 * Starts one document process per file in a named SharePoint folder by recording a service entry
 * for each file. OnWorkFlowEvent reads processname, folder and newthread from the action
 * arguments. It works out the folder's full URL and the current user's login, name and email, and
 * stores them in instance fields. InsertItems is static so it can serve as a thread-pool callback.
 * It reads those fields back from the instance passed to it and, under elevated privileges, writes
 * one DocumentProcessLaunchExecutor XML entry per file. It runs inline or on a pool thread,
 * depending on newthread.
 */
using ZenteVex.PluginHelper;
using ZenteVex.SVCore;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using MySP = Microsoft.SharePoint;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Web;
using System.Xml;
using System.Xml.Serialization;


namespace ZenteVex.Plugin
{
	public class DocumentProcessLaunchPlugin : PluginCommon, IWFPluginAction
	{
		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType);
		static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType);
		private static ResourceManager rm = new ResourceManager("ZenteVex.Plugin.DalsaLin", Assembly.GetExecutingAssembly());

		/// <summary>
		/// These fields carry the values worked out in OnWorkFlowEvent to InsertItems, which gets
		/// the plugin only as an object. They must be set before InsertItems is called or queued.
		/// </summary>
		private string processDefinitionName;
		private string folder;
		private string loginName;
		private string email;
		private string name;
		private string folderUrl;

		/// <summary>
		/// Every exception is caught and logged here, so a failure never reaches the caller,
		/// whether this runs inline or on a pool thread. Entries already inserted for earlier files
		/// are not undone here.
		/// </summary>
		static void InsertItems(object o)
		{
			// Declare delegate assignment to make this easier to read
			SPSecurity.CodeToRunElevated elevator = null;

			trace_logger.Entering();

			DocumentProcessLaunchPlugin theThis = (DocumentProcessLaunchPlugin)o;
			try
			{
				logger.Debug("Folder: {0}", theThis.folder);
				if (elevator == null)
				{
					elevator = delegate()
					{
                        using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(theThis.folderUrl))
                        {
                            SPSite site = pair.Site;
                            SPWeb web = pair.Web;

                            logger.Info("About to get the folder.");
                            // The folder path is resolved against the web opened from folderUrl.
                            // SPFolder.Files lists only the files directly inside the folder, not
                            // those in subfolders.
                            SPFolder theSPFolder = web.GetFolder(theThis.folder);
                            logger.Info("Got the folder.");
                            foreach (SPFile theSPFile in theSPFolder.Files)
                            {
                                // The reference ID joins the parent list's GUID and the item ID
                                // with a semicolon, for example the list's GUID followed by ;7 for
                                // item 7.
                                string theReferenceId = theSPFile.Item.ParentList.ID.ToString() + ";" + theSPFile.Item.ID;
                                logger.Debug("Reference ID: {0}", theReferenceId);
                                // Each file takes its own time stamp, so the entries for one
                                // folder can differ slightly in time.
                                DateTime svDt = DateTime.Now;
                                StringWriter theStringWriter = new StringWriter();
                                XmlTextWriter theXmlTextWriter = new XmlTextWriter(theStringWriter);
                                theXmlTextWriter.WriteStartDocument();
                                theXmlTextWriter.WriteStartElement("DocumentProcessLaunchExecutor");
                                theXmlTextWriter.WriteAttributeString("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
                                theXmlTextWriter.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
                                theXmlTextWriter.WriteElementString("Folder", theThis.folderUrl);
                                theXmlTextWriter.WriteElementString("LoginName", theThis.loginName);
                                theXmlTextWriter.WriteElementString("Email", theThis.email);
                                theXmlTextWriter.WriteElementString("Name", theThis.name);
                                theXmlTextWriter.WriteElementString("ProcessDefinitionName", theThis.processDefinitionName);
                                theXmlTextWriter.WriteElementString("ReferenceId", theReferenceId);
                                theXmlTextWriter.WriteElementString("ParentProcessId", theThis.processId.ToString());
                                theXmlTextWriter.WriteElementString("HostName", theThis.hostName);
                                theXmlTextWriter.WriteElementString("RelativeUrl", theThis.relativeURL);
                                theXmlTextWriter.WriteEndElement();
                                theXmlTextWriter.WriteEndDocument();
                                theXmlTextWriter.Close();
                                string theXML = theStringWriter.ToString();
                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("XML: {0}", theXML);
                                }

                                // Insert a new service entry
                                WFPluginUtil.InsertServiceEntry(svDt, "documentprocesslaunch", theXML, SVCoreUtility.ZenteVexAssemblyName, "ZenteVex.Service.DocumentProcessLaunchExecutor", theThis.hostName + theThis.relativeURL);
                            }

                        }
					};
				}
				SVCoreUtility.RunWithElevatedPrivileges(elevator);
			}
			catch (Exception e)
			{
				logger.Error("Exception thrown (skipping plug-in functionality): {0}", e.ToString());
			}
			trace_logger.Exiting();
		}

		public bool OnWorkFlowEvent()
		{
			trace_logger.Entering();

			if (logger.IsDebugEnabled)
			{
				logger.Debug("Site Url: " + relativeURL);
				logger.Debug("Host: " + hostName);
				logger.Debug("Web Guid: " + webId);
				logger.Debug("List Name: " + listName);
				logger.Debug("List Guid: " + listId);
				logger.Debug("Item Id: " + itemId);
			}

			logger.Info("About to process action parameters.");
			WFParms theParms = new WFParms();
			theParms.parse(arguments, false);
			string[] keys = theParms.getKeys();
			string theFolder = null;
			string theProcessName = null;
			bool newThread = false;
			foreach (string key in keys)
			{
				if (logger.IsDebugEnabled)
				{
					logger.Debug("Processing Key: {0}", key);
				}
				// Keys are compared in lower case, so ProcessName and processname match. Unknown
				// keys are ignored. Substitutions are applied to processname and folder but not to
				// newthread.
				switch (key.ToLower())
				{
					case "processname":
						theProcessName = ProcessArgumentSubstitutions(theParms.getParm(key));
						break;
					case "folder":
						theFolder = ProcessArgumentSubstitutions(theParms.getParm(key));
						break;
					case "newthread":
						newThread = ZenteVex.PluginHelper.PluginUtil.IsAffirmative(theParms.getParm(key));
						break;
					default:
						break;
				}
			}
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Process Definition Name: {0}", theProcessName);
				logger.Debug("Folder: {0}", theFolder);
				logger.Debug("New Thread: {0}", newThread);
			}
			this.processDefinitionName = theProcessName;
			this.folder = theFolder;
			// Inside a web request, the context web and its current user are used. Otherwise the
			// site is opened from the host and relative URL. If that web has no current user, the
			// login name, name and email stay null.
			if (HttpContext.Current != null)
			{
				SPWeb parentWeb = SPControl.GetContextWeb(HttpContext.Current);
				// folderUrl is the folder's parent web URL, a slash, and the folder's URL relative
				// to that web. Together they give a full address that InsertItems can open.
				this.folderUrl = parentWeb.GetFolder(theFolder).ParentWeb.Url + "/" + parentWeb.GetFolder(theFolder).Url;
				SPUser user = parentWeb.CurrentUser;
				this.loginName = user.LoginName;
				this.name = user.Name;
				this.email = user.Email;
			}
			else
			{
				using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(hostName + relativeURL))
				{
					SPWeb parentWeb = pair.Web;
					SPFolder theSPFolder = parentWeb.GetFolder(theFolder);
					this.folderUrl = theSPFolder.ParentWeb.Url + "/" + theSPFolder.Url;
					SPUser user = parentWeb.CurrentUser;
					if (user != null)
					{
						this.loginName = user.LoginName;
						this.name = user.Name;
						this.email = user.Email;
					}
				}
			}
			// With newthread set, this method returns true at once, before any entry is inserted.
			// When run inline, it still returns true even if InsertItems logged a failure.
			if (newThread)
			{
				ThreadPool.QueueUserWorkItem(InsertItems, this);
			}
			else
			{
				InsertItems(this);
			}
			trace_logger.Exiting();
			return true;
		}
	}
}

/*
 * Copies the library documents that a form refers to into one folder, then completes the tagged
 * workflow assignment. Configurable XPath expressions pick site, web, list and item GUIDs out of
 * FormXml, and the nth node of each expression describes the nth document. Missing site or web
 * GUIDs fall back to the site and web opened from Url. Each document's bytes are added to the
 * folder at FolderUrl, which is created if missing. The copy is then approved and its fields are
 * synchronized with the source. Any exception turns into an error return. Otherwise the result is
 * OK, whether or not a matching assignment was found.
 */
namespace ZenteVex.Service
{
	using System;
	using System.Collections;
	using System.Reflection;
	using System.Xml;
	using System.Xml.XPath;

	using ZenteVex.SVCore;
	using ZenteVex.Core;
	using ZenteVex.SharePoint.Impl;
	using ZenteVex.WorkFlow;
	
	using Microsoft.SharePoint;

	#region IServiceExecutor
	public class CopyReferencedDocumentsExecutor : ExecutorCommon, ZenteVex.Service.IServiceExecutor
	{
		private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

		#region members
		private string formXml;
		private string folderUrl;
		/// <summary>
		/// The four GUID fields hold XPath expressions evaluated against FormXml, not GUID values.
		/// Site and web expressions are optional; list and item expressions are always evaluated.
		/// </summary>
		private string siteGuidXPath;
		private string webGuidXPath;
		private string listGuidXPath;
		private string itemGuidXPath;
		private string url;
		private string referenceId;
		private string localListName;
		#endregion

		public override string ToString() { return base.ToString() + ", Form XML: " + this.FormXml + ", Folder URL: " + this.FolderUrl + ", Site GUID XPath: " + this.SiteGuidXPath + ", Web GUID XPath: " + this.WebGuidXPath + ", List GUID XPath: " + this.ListGuidXPath + ", Item GUID XPath: " + this.ItemGuidXPath + ", URL: " + this.Url + ", Reference Id: " + this.ReferenceId + ", Local List Name: " + this.LocalListName; }

		#region properties
		public string FormXml
		{
			get { return this.formXml; }
			set
			{
				this.formXml = value;
			}
		}
		public string FolderUrl
		{
			get { return this.folderUrl; }
			set
			{
				this.folderUrl = value;
			}
		}
		public string SiteGuidXPath
		{
			get { return this.siteGuidXPath; }
			set
			{
				this.siteGuidXPath = value;
			}
		}
		public string WebGuidXPath
		{
			get { return this.webGuidXPath; }
			set
			{
				this.webGuidXPath = value;
			}
		}
		public string ListGuidXPath
		{
			get { return this.listGuidXPath; }
			set
			{
				this.listGuidXPath = value;
			}
		}
		public string ItemGuidXPath
		{
			get { return this.itemGuidXPath; }
			set
			{
				this.itemGuidXPath = value;
			}
		}
		public string Url
		{
			get { return this.url; }
			set
			{
				this.url = value;
			}
		}
		public string ReferenceId
		{
			get { return this.referenceId; }
			set
			{
				this.referenceId = value;
			}
		}
		public string LocalListName
		{
			get { return this.localListName; }
			set
			{
				this.localListName = value;
			}
		}
		#endregion

		/// <summary>
		/// Recursion climbs while the parent is missing, then adds each folder by name under its
		/// parent on the way back down.
		/// </summary>
		private void EnsureFolder(SPFolder theFolder)
		{
			if(theFolder.Exists == false)
			{
				if(theFolder.ParentFolder.Exists == false)
				{
					EnsureFolder(theFolder.ParentFolder);
				}

				// now add the subfolders
				theFolder.ParentFolder.SubFolders.Add(theFolder.Name);
			}
		}
		
		public ServiceExecutorReturn Execute(ServiceExecutorConfig theConfig)
		{   
			ServiceExecutorReturn myReturn = null;

			try
			{
				// The site and web opened from Url supply the fallback GUIDs and the list ID that
				// the workflow variables use later.
				using (SiteWebPair theCurrentSiteWebPair = SVCoreUtility.GetSiteWebPair(this.Url))
				{
					SPSite theCurrentSite = theCurrentSiteWebPair.Site;
					SPWeb theCurrentWeb = theCurrentSiteWebPair.Web;

					ArrayList siteGuids = new ArrayList();
					ArrayList webGuids = new ArrayList();
					ArrayList listGuids = new ArrayList();
					ArrayList itemGuids = new ArrayList();

					// The list named LocalListName must exist in the current web, because its ID
					// feeds VariablesSPImpl after the copies are done.
					SPList theLocalList = theCurrentWeb.Lists[this.LocalListName];
					SVUtility.GetListItem(this.ReferenceId, theCurrentWeb);

					string theSiteGuidField = this.SiteGuidXPath;
					string theWebGuidField = this.WebGuidXPath;
					string theListGuidField = this.ListGuidXPath;
					string theItemGuidField = this.ItemGuidXPath;
					string theFolderUrl = this.FolderUrl;
					if (logger.IsDebugEnabled)
					{
                        logger.Debug("Site Guid Field: {0}", theSiteGuidField);
						logger.Debug("Web Guid Field: {0}", theWebGuidField);
						logger.Debug("List Guid Field: {0}", theListGuidField);
						logger.Debug("Item Guid Field: {0}", theItemGuidField);
						logger.Debug("Folder Url: {0}", theFolderUrl);
					}

					string theXml = this.FormXml;
					XmlDocument myFormXmlDocument = new XmlDocument();

					myFormXmlDocument.LoadXml(theXml);
					// The namespace manager lets the configured XPath expressions use the prefixes
					// found in the form document.
					XmlNamespaceManager myXmlNamespaceManager = LoadXmlNamespace(myFormXmlDocument);

					XmlNodeList theSiteGuidNodes = null;
					if (theSiteGuidField != null && theSiteGuidField.Length > 0)
					{
						theSiteGuidNodes = myFormXmlDocument.SelectNodes(theSiteGuidField, myXmlNamespaceManager);
				}

					XmlNodeList theWebGuidNodes = null;
					if (theWebGuidField != null && theWebGuidField.Length > 0)
				{
						theWebGuidNodes = myFormXmlDocument.SelectNodes(theWebGuidField, myXmlNamespaceManager);
				}

					XmlNodeList theListGuidNodes = myFormXmlDocument.SelectNodes(theListGuidField, myXmlNamespaceManager);
					XmlNodeList theItemGuidNodes = myFormXmlDocument.SelectNodes(theItemGuidField, myXmlNamespaceManager);
					// The item node count sets the number of documents, and the same index reads
					// the site, web and list lists. For example, with two item nodes and no site
					// XPath, both siteGuids entries become the current site's ID.
					for (int nodeLoop = 0; nodeLoop < theItemGuidNodes.Count; nodeLoop++)
				{
					    bool missingSiteGuid = false;
					    if (theSiteGuidNodes != null &&
								!String.IsNullOrEmpty(theSiteGuidNodes[nodeLoop].InnerText))
					    {
						    siteGuids.Add(theSiteGuidNodes[nodeLoop].InnerText);
						    // The flag turns true when the XML supplied a non-empty value, and
						    // that skips the fallback below.
						    missingSiteGuid = true;
					}

					    if (missingSiteGuid == false)
						    {
							    siteGuids.Add(theCurrentSite.ID.ToString());
				}

					    // The same flag is reset and reused for the web GUID, with the current
					    // web's ID as the fallback.
					    missingSiteGuid = false;
					    if (theWebGuidNodes != null &&
								!String.IsNullOrEmpty(theWebGuidNodes[nodeLoop].InnerText))
					    {
						    webGuids.Add(theWebGuidNodes[nodeLoop].InnerText);
						    missingSiteGuid = true;
				}

					    if (missingSiteGuid == false)
						{
							webGuids.Add(theCurrentWeb.ID.ToString());
						}

						listGuids.Add(theListGuidNodes[nodeLoop].InnerText);
						itemGuids.Add(theItemGuidNodes[nodeLoop].InnerText);
				}

					// The destination web and folder are both resolved from FolderUrl, and unsafe
					// updates are allowed on both the site and the web for the writes below.
					using (SiteWebPair theSiteWeb = SVCoreUtility.GetSiteWebPair(theFolderUrl))
				{
						SPSite theSite = theSiteWeb.Site;
						SPWeb theWeb = theSiteWeb.Web;

						theSite.AllowUnsafeUpdates = true;
						theWeb.AllowUnsafeUpdates = true;

                        SPFolder theFolder = theWeb.GetFolder(theFolderUrl);

						// ensure the folder is there
						EnsureFolder(theFolder);

						int numDocs = itemGuids.Count;
						for (int i = 0; i < numDocs; i++)
						{
							// Entries with any empty GUID string are skipped silently, so one bad
							// node does not stop the other copies.
							if (((string)siteGuids[i]).Length > 0 &&
								((string)webGuids[i]).Length > 0 &&
								((string)listGuids[i]).Length > 0 &&
								((string)itemGuids[i]).Length > 0)
							{
                                // get the list containing this item
                                using (SiteWebPair sourceSiteWebPair = SVCoreUtility.GetSiteWebPair(new Guid((string)siteGuids[i]), new Guid((string)webGuids[i])))
								{
                                    SPWeb theSourceWeb = sourceSiteWebPair.Web;
                                    SPList theList = theSourceWeb.Lists[new Guid((string)listGuids[i])];

								    // get the item
								    SPListItem theListItem = theList.GetItemByUniqueId(new Guid((string)itemGuids[i]));

								    // get the file
								    SPFile fileObject = theListItem.File;
								    byte[] theBytes = fileObject.OpenBinary();

								    // copy it to the folder
								    SPFileCollection localFileCollection = theFolder.Files;
								    // The copy keeps the source file name and overwrites a file of
								    // that name. If two referenced documents share a name, the
								    // later one replaces the earlier one in the folder.
								    SPFile localFile = localFileCollection.Add(
									    fileObject.Name,
									    theBytes,
									    true);

                                        // Any exception from approval is swallowed, so the copy
                                        // still counts and field synchronization still runs.
                                        try
                                        {
                                            localFile.Approve("");
                                        }
                                        catch (Exception approvalEx)
									{
                                        // do nothing
									}

								    SynchronizeFields(theListItem, localFile.Item);
								}
							}
						}
					}

					using (ContextWrapper theContextWrapperApi = SVUtility.GetContextWrapper(this.Url))
					{
						// setup the context wrapper
						WFContext myWFContext = theContextWrapperApi.GetContext();
						WFProcess myWFProcess = WFProcess.fetch(myWFContext, this.ProcessId, theConfig.ConfigurationContext.svDT);

						// setup the variable implementation
						Uri theHostUri = new Uri(this.Url);
						// Only the scheme, host and port of Url are kept as the context host,
						// without the path.
						string theHostString = theHostUri.GetLeftPart(UriPartial.Authority);
						myWFContext.setHost(theHostString);

						// Workflow variables are bound to the current site, web and local list,
						// not to the destination folder's web.
						VariablesSPImpl myVariablesImpl = new VariablesSPImpl(theCurrentSite.ID, theCurrentWeb.ID, theLocalList.ID, myWFContext);
						myWFProcess.setVariableImpl(myVariablesImpl);


						// The inherited GetAssignment looks up the assignment by ProcessId and
						// Tag. When it finds none, the documents stay copied and OK is still
						// returned.
						WFAssignment theWFAssignment = GetAssignment(myWFContext, this.ProcessId, this.Tag, theConfig.ConfigurationContext.svDT);
						if (theWFAssignment != null)
						{
							// first, set the disposition so that we aren't corrupted in any way
							DispositionSPImpl theWFDispositionSPImpl = new DispositionSPImpl(2);
							myWFProcess.setDispositionInterface(theWFDispositionSPImpl);

							logger.Info("About to set the license hook.");
							ILicenseHook myLicenseHook = (ILicenseHook)InstanceFactory.GetInstance().GetClassInstance(typeof(ILicenseHook));
							myWFProcess.setLicenseHook(myLicenseHook);
							logger.Info("Set the license hook.");

							logger.Info("About to set the disposition impl.");
							DispositionSPImpl myDispositionSPImpl = new DispositionSPImpl(2);
							myWFProcess.setDispositionInterface(myDispositionSPImpl);
							logger.Info("Set the disposition impl.");
							SVUtility.AddDefaultContextImplementations(myWFContext);

							myWFProcess.CompleteAssignment(myWFContext, 0, theWFAssignment.getId(), true, "", "");
						}
					}
				}

				// OK means the loop finished without an exception. Skipped entries and failed
				// approvals do not change it.
				myReturn = new ServiceExecutorReturn(ServiceExecutorReturnResult.OK);
			}
			catch (Exception e)
			{
				logger.Error(e.ToString());
				myReturn = new ServiceExecutorReturn(e);
			}
			return myReturn;
		}
	}
	#endregion
}

/*
 * Uploads a locally converted document into a destination SharePoint folder and copies the
 * originating item's field values onto it. Execute first checks the local files: it returns a
 * retry time while only the source exists, fails when neither exists, and proceeds once DestFile
 * exists. It then reads DestFile and adds it to the folder from getDestFileCollection, with
 * security validation switched off under a lock for the upload. Next it deletes the local files
 * and copies matching editable fields from the workflow item to the new file's item. The
 * destination pair opened in getDestFileCollection is kept in a field and disposed at the end of
 * Execute.
 */
using ZenteVex.Core;
using ZenteVex.WorkFlow;
using System;
using System.Collections;
using System.IO;
using System.Resources;

namespace ZenteVex.Service
{
	public class ConvertDocExecutor : ExecutorCommon, IServiceExecutor
	{
        private static ZenteVex.SVCore.SVLogger logger =
            ZenteVex.SVCore.SVLogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        private static ZenteVex.SVCore.SVLogger trace_logger =
            ZenteVex.SVCore.SVLogManager.GetLogger("Trace." + System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        private static ZenteVex.SVCore.SVLogger timer_logger =
            ZenteVex.SVCore.SVLogManager.GetLogger("Timer." + System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType.ToString());

		/// <summary>
		/// Static, so every executor in the process shares it: one instance cannot switch security
		/// validation back on while another is still adding its file.
		/// </summary>
		private static object securityChangeLock = new object();

		/// <summary>
		/// Set by getDestFileCollection and disposed in Execute's finally; the new SPFile's item is
		/// still used during the field copy, so this web must stay open until then.
		/// </summary>
		private ZenteVex.SVCore.SiteWebPair _destFilePair;

		private string _destSite;
		public string DestSite
		{
			get
			{
				return this._destSite;
			}
			set
			{
				this._destSite = value;
			}
		}
		private string _folder;
		public string DestFolder
		{
			get
			{
				return this._folder;
			}
			set
			{
				this._folder = value;
			}
		}
		private string _type;
		public string ConvertTo
		{
			get
			{
				return this._type;
			}
			set
			{
				this._type = value;
			}
		}
		private string _sourceFile;
		public string SourceFile
		{
			get
			{
				return this._sourceFile;
			}
			set
			{
				this._sourceFile = value;
			}
		}
		private string _destFile;
		public string DestFile
		{
			get
			{
				return this._destFile;
			}
			set
			{
				this._destFile = value;
			}
		}
		public override string ToString()
		{
			return string.Concat(new string[]
			{
				base.ToString(),
				", Destination Site: ",
				this.DestSite,
				", Destination Folder: ",
				this.DestFolder,
				", Convert To: ",
				this.ConvertTo,
				", Source File: ",
				this.SourceFile,
				", Destination File: ",
				this.DestFile
			});
		}
		public ServiceExecutorReturn Execute(ServiceExecutorConfig theConfig)
		{
			ServiceExecutorReturn serviceExecutorReturn = null;
			FileInfo fi = null;
			FileInfo fiSrc=null;
			// Only the "DefaultConv" conversion is handled; any other value, including null,
			// returns an UnSupported Conversion error before anything is opened.
			string type = this.ConvertTo;
			if (type != null && type == "DefaultConv")
			{
				fiSrc = new FileInfo(this.SourceFile);
				string fileName = fiSrc.Name.Substring(0,fiSrc.Name.LastIndexOf("."));
				fi = new FileInfo(this.DestFile);
				// No output yet. If the source still exists, the return carries the current time
				// plus one minute. If the source is also gone, a SourceFile error is returned.
				// When DestFile already exists, the source need not exist.
				if (!fi.Exists)
				{
					if (fiSrc.Exists)
					{
						DateTime newRequestTime = DateTime.Now;
						newRequestTime = newRequestTime.AddMinutes(1);
						serviceExecutorReturn = new ServiceExecutorReturn(newRequestTime);
						return serviceExecutorReturn;
					}
					serviceExecutorReturn = new ServiceExecutorReturn(ServiceExecutorReturnResult.Error, "Conversion Error - SourceFile");
					return serviceExecutorReturn;
				}
			}
			else
			{
				serviceExecutorReturn = new ServiceExecutorReturn(ServiceExecutorReturnResult.Error, "UnSupported Conversion");
				return serviceExecutorReturn;
			}
			try
			{
				using (ZenteVex.SVCore.SiteWebPair webInfo = ZenteVex.SVCore.SVCoreUtility.GetSiteWebPair(this.HostName + this.RelativeUrl))
				{
					Microsoft.SharePoint.SPSite srcSite = webInfo.Site;
					Microsoft.SharePoint.SPWeb srcWeb = webInfo.Web;
					// new Guid throws on a malformed ListId, which lands in the catch below as a
					// Conversion Error return.
					Microsoft.SharePoint.SPList list = srcWeb.Lists[new Guid(this.ListId)];
					Microsoft.SharePoint.SPListItem item = list.GetItemById(this.ItemId);
					srcWeb.AllowUnsafeUpdates = true;
					logger.Info("About to build field hashtable.");
					// Keys are the titles of editable fields on the source list. Later only key
					// membership is checked, and the values themselves are read again from item.
					Hashtable theHashtable = new Hashtable();
					foreach (Microsoft.SharePoint.SPField theField in list.Fields)
					{
						if (!theField.ReadOnlyField && !theField.FromBaseType && !theField.Hidden)
						{
							theHashtable.Add(theField.Title, item[theField.Title]);
						}
					}
					logger.Info("Built field hashtable.");

					logger.Info("About to open file as a binary.");
					// Reads the whole converted file into a buffer sized from the length FileInfo
					// reports; this buffer is what gets uploaded.
					byte[] contents = new byte[fi.Length];
					FileStream f = new FileStream(this.DestFile, FileMode.Open, FileAccess.Read);
					f.Read(contents, 0, (int)fi.Length);
					f.Close();
					Microsoft.SharePoint.SPFile newFile = null;
					Microsoft.SharePoint.Administration.SPGlobalAdmin globalAdmin = new Microsoft.SharePoint.Administration.SPGlobalAdmin();
					try
					{
						globalAdmin.AllowUnsafeUpdates = true;
						Uri uri = new Uri(srcSite.Url);
						Microsoft.SharePoint.Administration.SPVirtualServer virtualServer = globalAdmin.OpenVirtualServer(uri);
						Microsoft.SharePoint.Administration.SPVirtualServerConfig config = virtualServer.Config;
						bool locked = false;
						try
						{
							// The ref flag becomes true only once the lock is held, so the finally
							// below exits the monitor only if it was actually entered.
							System.Threading.Monitor.Enter(ConvertDocExecutor.securityChangeLock, ref locked);
							// The change is saved with Update, and the inner finally restores and
							// saves the true value even if getting the folder or the upload
							// throws.
							config.Properties["securityvalidation-enabled"] = bool.FalseString;
							config.Properties.Update();
							try
							{
							logger.Info("About to get the destination file collection.");
							Microsoft.SharePoint.SPFileCollection destFileCollection = this.getDestFileCollection(this.DestSite, this.DestFolder);
							logger.Info("Got the destination file collection.");
							string theDestFilename = fi.Name;
							logger.Info("About to add the file to the destination folder.");
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Going to add '" + theDestFilename + "' to the destination folder.");
                            }
							// The true argument overwrites an existing file of the same name; the
							// name is taken from the local converted file, not from the source.
							newFile = destFileCollection.Add(theDestFilename, contents, true);
							logger.Info("Added the file to the destination folder.");
							}
							finally
							{
							config.Properties["securityvalidation-enabled"] = bool.TrueString;
							config.Properties.Update();
							}
						}
						finally
						{
							if (locked)
							{
								System.Threading.Monitor.Exit(ConvertDocExecutor.securityChangeLock);
							}
						}
					}
					finally
					{
						if (globalAdmin != null)
						{
							globalAdmin.Dispose();
						}
					}
					//Remove both the source and destination files
					fi.Delete();
					// Reached only after a successful upload, so on failure both local files stay
					// on disk; the source is deleted only if it is still present, so a missing
					// source is not an error.
					fiSrc = new FileInfo(this.SourceFile);
					if (fiSrc.Exists)
					   fiSrc.Delete();
					//Now add the fields back into the copied file
					ZenteVex.SVCore.SiteWebPair destInfo = null;
					try
					{
						logger.Info("About to copy fields.");
						logger.Info("About to get the destination fields.");
						// destInfo receives the pair opened for the destination list and is
						// disposed in the finally below.
						Microsoft.SharePoint.SPFieldCollection destFields = this.getDestFieldsCollection(this.DestSite, this.DestFolder, out destInfo);
						logger.Info("Got the destination fields.");
						bool itemUpdated = false;
						foreach (Microsoft.SharePoint.SPField theField in destFields)
						{
                            logger.Debug("Processing field '{0}'.", theField.Title);
							if (theField.ReadOnlyField || theField.FromBaseType || theField.Hidden)
							{
								logger.Info("Continuing based on field settings.");
							}
							else
							{
								// A value is copied only when the destination field is editable,
								// the source list had an editable field with the same title, and
								// the source value is non-null; any other destination field keeps
								// whatever value the upload gave it.
								if (theHashtable.Contains(theField.Title))
								{
									logger.Debug("Setting field '{0}'.", theField.Title);
									if (item[theField.Title] != null)
									{
										newFile.Item[theField.Title] = item[theField.Title];
										itemUpdated = true;
									}
								}
							}
						}
						// Update runs only when at least one value was set, so an upload with
						// nothing to copy is not saved again.
						if (itemUpdated)
						{
							logger.Info("About to update SharePoint item.");
							newFile.Item.Update();
							logger.Info("Updated SharePoint item.");
						}
						logger.Info("Copied fields.");
					}
					finally
					{
						if (destInfo != null)
						{
							destInfo.Dispose();
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Failures are logged at Info level and returned as an Error with the exception
				// message; the outer finally still disposes the destination pair.
				logger.Info("Conversion failed: " + ex.ToString());
				serviceExecutorReturn = new ServiceExecutorReturn(ServiceExecutorReturnResult.Error, "Conversion Error - " + ex.Message);
				return serviceExecutorReturn;
			}
			finally
			{
				if (this._destFilePair != null)
				{
					this._destFilePair.Dispose();
					this._destFilePair = null;
				}
			}
			serviceExecutorReturn = new ServiceExecutorReturn(ServiceExecutorReturnResult.OK);
			return serviceExecutorReturn;
		}
		
		/// <summary>
		/// Opens the destination web from site, enables unsafe updates on it, and returns the Files
		/// of the folder at the given path. The pair is stored in _destFilePair instead of being
		/// disposed here, because the returned collection and the file added to it belong to that
		/// web.
		/// </summary>
		private Microsoft.SharePoint.SPFileCollection getDestFileCollection(string site, string folders)
		{
            trace_logger.Entering();
			Microsoft.SharePoint.SPFileCollection retVal = null;
			ZenteVex.SVCore.SiteWebPair webInfo = ZenteVex.SVCore.SVCoreUtility.GetSiteWebPair(site);
			this._destFilePair = webInfo;
			{
				Microsoft.SharePoint.SPSite destination = webInfo.Site;
				Microsoft.SharePoint.SPWeb web = webInfo.Web;
				web.AllowUnsafeUpdates = true;
				Microsoft.SharePoint.SPFolder destFld = web.GetFolder(folders);
				retVal = destFld.Files;
			}
            trace_logger.Exiting();
			return retVal;
		}

		/// <summary>
		/// Takes the text before the first '/' of the folder path as the destination list title and
		/// returns that list's fields; e.g. "Docs/Converted" yields the list "Docs". The caller
		/// owns the pair returned through the out parameter and must dispose it.
		/// </summary>
		private Microsoft.SharePoint.SPFieldCollection getDestFieldsCollection(string site, string folders, out ZenteVex.SVCore.SiteWebPair pair)
		{
			pair = ZenteVex.SVCore.SVCoreUtility.GetSiteWebPair(site);
			Microsoft.SharePoint.SPSite destination = pair.Site;
			Microsoft.SharePoint.SPWeb web = pair.Web;
			string[] items = folders.Trim().Split(new char[]
			{
				'/'
			});
			Microsoft.SharePoint.SPList destFld = web.Lists[items[0]]; // List Name is always the first value after split.
			return destFld.Fields;
		}
	}
}

/*
 * Archives SharePoint documents and list items into a destination library, or replays an archive
 * history file to delete what an earlier run archived. The constructors turn the text options into
 * fields that every method reads. Execute then picks one of two paths. On the archive path,
 * CopyFiles copies a document's chosen versions in order, along with per-version field values and
 * accumulated workflow history, and can also copy the current file. It returns the version ids it
 * copied and queues deleters for the caller. Helpers create missing destination folders and
 * fields, read approved versions and process state from the workflow store, and package an item's
 * workflow data as MHTML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.SharePoint;
using ZenteVex.SVCore;
using ZenteVex.Model;
using ZenteVex.WorkFlow;
using ZenteVex.Admin;
using System.Collections;
using ZenteVex.SharePoint;
using System.Reflection;
using System.Resources;
using System.Xml;
using System.IO;
using ZenteVex.Core;
using ZenteVex.Package;
using System.Data;
using ZenteVex.SharePoint.Impl;




namespace ZenteVex.Admin.Operation
{
    public partial class OperationArchiveImpl : OperationPublishCommon, IOperation
    {
        /// <summary>
        /// Source and destination locations as passed to the constructor. _list and _destlist are
        /// used as list titles when CopyFiles looks up field collections.
        /// </summary>
        private string _site;
        private string _list;
        private string _destsite;
        private string _destlist;
        /// <summary>
        /// Path of an archive history XML file. A non-empty value makes the run delete-only, and
        /// HandleDeleteOnlyOperation loads this file.
        /// </summary>
        private string strArchivingDetailsFilePath = string.Empty;
        /// <summary>
        /// Name of the source item field that is compared with the end date when _numofversion is
        /// -1. The constructor replaces this default with its argument without checking it.
        /// </summary>
        private string strSPQueryOrderByParameter = "Modified";
        /// <summary>
        /// Version selection rule in CopyFiles. -1 selects by end date, 0 archives every approved
        /// version plus the current file, and a positive N leaves the N newest approved versions in
        /// place. The constructor always overwrites it with int.Parse of its string argument.
        /// </summary>
        private int _numofversion = -1;
        private DateTime _startDate;
        private DateTime _endDate;
        /// <summary>
        /// Filled from the text options by IsAffirmative. In delete-only mode they decide whether
        /// items or versions are removed and whether workflow data is purged.
        /// </summary>
        private bool _delete;
        private bool _deleteWorkflow;
        /// <summary>
        /// When true, CopyFiles copies every SharePoint version and the current file without
        /// consulting approved versions, and it reports no version ids.
        /// </summary>
        private bool blnIsValidNonTalberenLibrary = false;
        /// <summary>
        /// Set by the constructor only when neither deletion option is on.
        /// </summary>
        private bool blnCreateArchiveXml = false;
        /// <summary>
        /// Set by the constructor when a history file path is supplied. Execute branches on it.
        /// </summary>
        private bool blnIsDeleteOnlyOperation = false;
        /// <summary>
        /// Title of the destination column that receives accumulated history text. When it is null
        /// or empty, per-version history, destination version pruning and the final column write
        /// are all skipped.
        /// </summary>
        private string _workflowColumn;
        private bool _createFields;
        private bool _includeRunning;
        /// <summary>
        /// Row limit from the constructor. The 5000 default is always replaced during construction.
        /// </summary>
        int intRowLimit = 5000;
        /// <summary>
        /// Item id from the constructor. The date-range overload passes 0.
        /// </summary>
        int _listItemId;
        /// <summary>
        /// Source of the console and check-in message strings looked up by svadm.Archive keys,
        /// loaded from the executing assembly under the base name SVAdmin.SVAdm.
        /// </summary>
        private static ResourceManager rm = new ResourceManager("SVAdmin.SVAdm", Assembly.GetExecutingAssembly());
        /// <summary>
        /// In a static field initializer, GetCurrentMethod returns the type initializer, so
        /// DeclaringType is this class. The logger is therefore named after the class, and the
        /// trace and timer loggers add a prefix to that name.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        // Constructors
        public OperationArchiveImpl(
            string theSite,
            string theList,
            string theDest,
            string theDestList,
            DateTime theStartDate,
            DateTime theEndDate,
            int theListItemId,
            string numOfVersion,
            string deleteOption,
            bool theCreateFields,
            string theDeleteWorkflow,
            string theWorkflowColumn,
            bool theIncludeRunning,
            int pintRowLimit,
            string pstrArchivingHistoryPath,
            string pstrSPQueryOrderByParameter)
        {
            // Logs every argument at debug level, then stores them. numOfVersion must be integer
            // text: an empty or non-numeric string makes int.Parse throw, and no instance is
            // created.
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Site: {0}", theSite);
                logger.Debug("List: {0}", theList);
                logger.Debug("Destination Site: {0}", theDest);
                logger.Debug("Destination List: {0}", theDestList);
                logger.Debug("Start Date: {0}", theStartDate);
                logger.Debug("End Date: {0}", theEndDate);
                logger.Debug("List Item ID: {0}", theListItemId);
                logger.Debug("Number of Versions: {0}", numOfVersion);
                logger.Debug("Delete: {0}", deleteOption);
                logger.Debug("Create Fields: {0}", theCreateFields);
                logger.Debug("Delete Workflow: {0}", theDeleteWorkflow);
                logger.Debug("Workflow Column: {0}", theWorkflowColumn);
                logger.Debug("Include Running: {0}", theIncludeRunning);
                logger.Debug("Archiving History Path: {0}", pstrArchivingHistoryPath);
                logger.Debug("SPQueryOrderByParameter: {0}", pstrSPQueryOrderByParameter);
            }
            this._site = theSite;
            this._list = theList;
            this._destsite = theDest;
            this._destlist = theDestList;
            this._startDate = theStartDate;
            this._endDate = theEndDate;
            this._listItemId = theListItemId;
            this._numofversion = int.Parse(numOfVersion);
            // Both deletion options arrive as text and become booleans here.
            this._delete = ZenteVex.SharePoint.Impl.SVUtility.IsAffirmative(deleteOption);
            this._createFields = theCreateFields;
            this._deleteWorkflow = ZenteVex.SharePoint.Impl.SVUtility.IsAffirmative(theDeleteWorkflow);
            this._workflowColumn = theWorkflowColumn;
            this._includeRunning = theIncludeRunning;
            this.intRowLimit = pintRowLimit;
            this.strArchivingDetailsFilePath = pstrArchivingHistoryPath;
            // With either deletion option on, blnCreateArchiveXml stays false, so it marks only a
            // pure archive run.
            if (!(this._delete || this._deleteWorkflow))
            {
                blnCreateArchiveXml = true;
            }
            // Any non-empty history path makes the run delete-only, whatever the other options
            // say.
            if (!String.IsNullOrEmpty(this.strArchivingDetailsFilePath))
            {
                this.blnIsDeleteOnlyOperation = true;
            }
            // Stored as given. CopyFiles casts the source item's value for this field to DateTime
            // when the version count is -1, so the name must refer to a date field in that case.
            this.strSPQueryOrderByParameter = pstrSPQueryOrderByParameter;
            trace_logger.Exiting();
        }

        /// <summary>
        /// Date-less overload: start and end become DateTime.MinValue. With a version count of -1,
        /// that end date leaves lastVersion at 0 in CopyFiles unless a date equals MinValue
        /// exactly, so no version is copied.
        /// </summary>
        public OperationArchiveImpl(
            string theSite,
            string theList,
            string theDest,
            string theDestList,
            int theListItemId,
            string numOfVersion,
            string deleteOption,
            bool theCreateFields,
            string theDeleteWorkflow,
            string theWorkflowColumn,
            bool theIncludeRunning,
            int pintRowLimit,
            string pstrArchivingHistoryPath,
            string pstrSPQueryOrderByParameter)
            : this(theSite,
                theList,
                theDest,
                theDestList,
                DateTime.MinValue,
                DateTime.MinValue,
                theListItemId,
                numOfVersion,
                deleteOption,
                theCreateFields,
                theDeleteWorkflow,
                theWorkflowColumn,
                theIncludeRunning,
                pintRowLimit,
                pstrArchivingHistoryPath,
                pstrSPQueryOrderByParameter)
        {
        }

        /// <summary>
        /// Date-range overload that passes 0 as the list item id.
        /// </summary>
        public OperationArchiveImpl(
            string theSite,
            string theList,
            string theDest,
            string theDestList,
            DateTime theStartDate,
            DateTime theEndDate,
            string numOfVersion,
            string deleteOption,
            bool theCreateFields,
            string theDeleteWorkflow,
            string theWorkflowColumn,
            bool theIncludeRunning,
            int pintRowLimit,
            string pstrArchivingHistoryPath,
            string pstrSPQueryOrderByParameter)
            : this(theSite,
                theList,
                theDest,
                theDestList,
                theStartDate,
                theEndDate,
                0,
                numOfVersion,
                deleteOption,
                theCreateFields,
                theDeleteWorkflow,
                theWorkflowColumn,
                theIncludeRunning,
                pintRowLimit,
                pstrArchivingHistoryPath,
                pstrSPQueryOrderByParameter)
        {
        }


       /// <summary>
       /// Replays an archive history file. For each child record under the first parent element, it
       /// finds the source item by unique id and deletes its workflow data, the item, or its
       /// archived versions. This happens only when the record says the item was archived and its
       /// process completed. Skipped and failed records go into a separate deletion history file
       /// instead of stopping the loop, and totals are printed at the end.
       /// </summary>
       private void HandleDeleteOnlyOperation()
        {
            trace_logger.Entering();
            // Load the file
            XmlDocument doc = new XmlDocument();
            // A null resolver stops the load from fetching external DTDs or entities.
            doc.XmlResolver = null;
            logger.Info("Loading file for deletion:" + this.strArchivingDetailsFilePath);
            doc.Load(this.strArchivingDetailsFilePath);
            // Only the first parent element is read. If there is none, the indexer yields null and
            // the next line throws before the per-record handling starts.
            XmlNode parentNode = doc.GetElementsByTagName("parent")[0];
            string strSiteURL = parentNode.Attributes["SourceSite"].Value;
            logger.Info("Source site is:" + strSiteURL);
            bool blnIsNonStandardLibrary = false;
            // TryParse leaves false for anything other than true/false text, so a malformed flag
            // treats the library as a standard one.
            bool.TryParse(parentNode.Attributes["IsNonStandardLibrary"].Value, out blnIsNonStandardLibrary);
            logger.Info("Is a non-talberen library:" + blnIsNonStandardLibrary.ToString());
            string strListID = parentNode.Attributes["SourceLibraryID"].Value;
            
            // intTotalItems counts every child node, including failures. intDeletedItems counts
            // items on which a delete or purge ran, not individual versions.
            Int32 intTotalItems = 0;
            Int32 intDeletedItems = 0;
            using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(strSiteURL))
            {
                SPSite site = pair.Site;
                SPWeb web = pair.Web;
                // Lets the deletions below run without the request security validation SharePoint
                // otherwise applies to updates.
                web.AllowUnsafeUpdates = true;
                // SourceLibraryID must be GUID text. new Guid throws otherwise, and this happens
                // outside the per-record try.
                SPList list = web.Lists[new Guid(strListID)];
                SVConfigurationContext objOverrideContext;
                string strDestinationVersion;

                string strCurrentItemFileName = string.Empty;
                string strCurrentItemTitle = string.Empty;
                string strCurrentItemID = string.Empty;
                bool blnIsArchived = false;
                bool blnIsProcessCompleted=false;
                
                // The helper derives a deletion history file from the archive file path. Every
                // skipped or failed record below is appended to it.
                string strDeletionDetailsPath = ArchiveOperationHelper.CreateArchiveHistoryDeletionFile(this.strArchivingDetailsFilePath);

                logger.Info("Deletion file path:" + strDeletionDetailsPath);

                  foreach (XmlNode childNode in parentNode.ChildNodes)
                  {
                      // Reset per record so a failure entry never carries values from the previous
                      // node.
                      strCurrentItemFileName = string.Empty;
                      strCurrentItemTitle = string.Empty;
                      strCurrentItemID = string.Empty;
                      blnIsArchived = false;
                      blnIsProcessCompleted = false;
                      intTotalItems++;
                      try
                      {
                          // A missing attribute makes .Value throw a NullReferenceException. The
                          // catch below then records the node with whatever values were read up to
                          // that point.
                          string strIsArchived = childNode.Attributes["IsArchived"].Value;
                          logger.Info("IsArchived :" + strIsArchived);
                          Boolean.TryParse(strIsArchived, out blnIsArchived);
                          strCurrentItemFileName = childNode.Attributes["FileName"].Value;
                          logger.Info("File Name :" + strCurrentItemFileName);
                          strCurrentItemTitle = childNode.Attributes["Title"].Value;
                          logger.Info("Title:" + strCurrentItemTitle);
                          strCurrentItemID = childNode.Attributes["ItemID"].Value;
                          logger.Info("Item ID :" + strCurrentItemID);
                          // ItemID holds the item's unique id. GetItemByUniqueId throws when the
                          // item no longer exists, and that failure is recorded through the catch.
                          Guid itemID = new Guid(strCurrentItemID);
                          blnIsProcessCompleted = false;
                          Boolean.TryParse(childNode.Attributes["IsProcessCompleted"].Value, out blnIsProcessCompleted);
                          logger.Info("Process Completed :" + blnIsProcessCompleted.ToString());
                          SPListItem item = list.GetItemByUniqueId(itemID);
                                        
                          Console.WriteLine(rm.GetString("svadm.Archive.ItemProcessingMessage") + item.Title);
                          // Records whose process did not complete are left alone and written to
                          // the deletion file with the ProcessIncomplete message.
                          if (!blnIsProcessCompleted)
                          {
                              logger.Info("Process is no completed yet.Leaving this item.");
                              ArchiveOperationHelper.AppendChild(new ArchiveRecord(strCurrentItemFileName, strCurrentItemTitle, itemID.ToString(), blnIsArchived, rm.GetString("svadm.Archive.ProcessIncomplete"), blnIsProcessCompleted), strDeletionDetailsPath);
                              continue;
                          }

                          // Records not marked as archived fall through: nothing is deleted and
                          // nothing is written, though they still count toward the total.
                          if (blnIsArchived)
                          {
                              logger.Info("Item is archived.");
                              // Forms lists and non-standard libraries are handled as whole items.
                              // Workflow data is purged by reference id with no version argument,
                              // and the entire item is deleted.
                              if (blnIsNonStandardLibrary || ((int)list.BaseTemplate == SVConstants.SPLISTTYPE_FORMS))
                              {
                                  logger.Info("Either formex or a non-zentevex document library.");
                                  if (this._deleteWorkflow)
                                  {
                                      logger.Info("Delete workflow is set true.");
                                      // A fresh configuration context for this web yields the
                                      // workflow context, and the wrapper is disposed after each
                                      // purge.
                                      objOverrideContext = new SVConfigurationContext(web);
                                      using (ContextWrapper wrapper = ZenteVex.SharePoint.Impl.SVUtility.GetContextWrapper(objOverrideContext))
                                      {
                                          WFContext context = wrapper.GetContext();
                                          logger.Info("Going to delete data from db.");
                                          this.DeleteWorkflows(context, ZenteVex.SharePoint.Impl.SVUtility.GetReferenceId(item));
                                          logger.Info("Deleted data from db.");
                                      }
                                  }
                                  if (this._delete)
                                  {
                                      logger.Info("Going to delete item.");
                                      item.Delete();
                                      logger.Info("Deleted item.");
                                  }
                                  // The item counts as deleted whenever either option is on.
                                  if (this._delete || this._deleteWorkflow)
                                  {
                                      intDeletedItems++;
                                  }
                              }
                              else
                              {
                                  logger.Info("Process controlled shared documents library.");
                                  // VersionsArchived is a comma-separated list of version ids in
                                  // which 0 stands for the current version, the same form
                                  // CopyFiles returns. For example, 512,1024,0 handles two
                                  // historic versions and then the item itself.
                                  string versionsArchived = childNode.Attributes["VersionsArchived"].Value;
                                  logger.Info("Versions archived:" + versionsArchived);
                                  String[] indvVersions = versionsArchived.Split(',');
                                  foreach (string indvVersion in indvVersions)
                                  {
                                      logger.Info("Processing version:" + indvVersion);
                                      // When the item has no file, a FileNullOrCheckedOut record
                                      // is written once for each listed version.
                                      if (item.File != null)
                                      {
                                          if (this._deleteWorkflow)
                                          {
                                              logger.Info("Delete workflow is true.");
                                              objOverrideContext = new SVConfigurationContext(web);
                                              strDestinationVersion = indvVersion;
                                              using (ContextWrapper wrapper = ZenteVex.SharePoint.Impl.SVUtility.GetContextWrapper(objOverrideContext))
                                              {
                                                  WFContext context = wrapper.GetContext();
                                                  // The purge is keyed by a version string, so 0 is
                                                  // replaced by the file's current UIVersion before
                                                  // the workflow data is deleted.
                                                  if (strDestinationVersion.Equals("0"))
                                                  {
                                                      logger.Info("Version is 0. So getting UI version.");
                                                      strDestinationVersion = item.File.UIVersion.ToString();
                                                      logger.Info("Got ui version.");
                                                  }
                                                  this.DeleteWorkflows(context, ZenteVex.SharePoint.Impl.SVUtility.GetReferenceId(item), strDestinationVersion);
                                                  logger.Info("Deleted workflow data of this version.");
                                              }
                                          }

                                          if (this._delete)
                                          {
                                              logger.Info("Delete item is true.");
                                              // A historic version is removed by its id. 0 deletes
                                              // the whole item, current content and history
                                              // included.
                                              if (!indvVersion.Equals("0"))
                                              {
                                                  logger.Info("Not ui version.");
                                                  item.File.Versions.DeleteByID(Convert.ToInt16(indvVersion));
                                                  logger.Info("Deleted Item from Version.");
                                              }
                                              else
                                              {
                                                  logger.Info("going to delete UI Version.");
                                                  item.Delete();
                                                  logger.Info("Deleted UI version.");
                                              }

                                          }
                                      }
                                      else
                                      {
                                          logger.Info("File not found.");
                                          ArchiveOperationHelper.AppendChild(new ArchiveRecord(strCurrentItemFileName, strCurrentItemTitle, itemID.ToString(), blnIsArchived, rm.GetString("svadm.Archive.FileNullOrCheckedOut"), blnIsProcessCompleted), strDeletionDetailsPath);
                                      }

                                  }
                                  // Counted once per item, and only if the file is still reachable
                                  // after the version loop.
                                  if (item.File != null)
                                  {
                                      if (this._delete || this._deleteWorkflow)
                                      {
                                          intDeletedItems++;
                                      }
                                  }
                              }
                              Console.WriteLine(rm.GetString("svadm.Archive.ItemOperationCompleteMessage"));
                          }

                      }
                      catch (Exception exp)
                      {
                          // Any exception in a record, such as a missing attribute, a bad GUID or
                          // an unknown item, lands here. The record is written with the exception
                          // message and the loop moves to the next node.
                          ArchiveOperationHelper.AppendChild(new ArchiveRecord(strCurrentItemFileName, strCurrentItemTitle, strCurrentItemID, blnIsArchived, exp.Message, blnIsProcessCompleted), strDeletionDetailsPath);
                      }
                  }

                  // Prints the totals and the location of the deletion history file.
                  Console.WriteLine(String.Format(rm.GetString("svadm.Archive.DeletionSummaryMessage"), intTotalItems, intDeletedItems));
                  Console.WriteLine(String.Format(rm.GetString("svadm.Archive.DeleteHistoryMessage"), strDeletionDetailsPath));
             }
            
           trace_logger.Exiting();

        }
       
        /// <summary>
        /// Entry point after construction. A history path given to the constructor selects the
        /// delete-only replay; otherwise HandleArchivingAndLegacyDeletion runs.
        /// </summary>
        public void Execute()
        {
            trace_logger.Entering();
            if (blnIsDeleteOnlyOperation)
            {
                logger.Info("User has called for a delete only operation.");
                this.HandleDeleteOnlyOperation();
            }
            else
            {
                logger.Info("Not a delete only operation.");
                this.HandleArchivingAndLegacyDeletion();
            }

            trace_logger.Exiting();

        }

        /// <summary>
        /// Packages an item's workflow data as MHTML and returns the packaged file's path, or null
        /// when the packager produced no main file. The item is addressed as its list id and item
        /// id joined by a semicolon. When workflow XML comes back, the process-control stylesheet
        /// from the configured directory, with a culture-specific name, is passed along with it.
        /// </summary>
        private string CreateAnMhtFile(
           SPList list,
           SPListItem item,
           SVDateTime svDT
           )
        {
            trace_logger.Entering();
            // An empty language string is passed to the packager.
            string lang = "";
            string url = list.ParentWeb.Url;
            string itemUrl = list.ID + ";" + item.ID;
            string xslt = null;
            string xml = null;
            SVConfigurationContext context = new SVConfigurationContext(url);
            using (ContextWrapper wrapper = SVUtility.GetContextWrapper(context))
            {
                WFContext ctx = wrapper.GetContext();
                // The data source is resolved through the instance factory and asked for all
                // workflow data, with dates handled by svDT.
                IWorkflowXmlDataSource source = (IWorkflowXmlDataSource)InstanceFactory.GetInstance().GetClassInstance(typeof(IWorkflowXmlDataSource));
                xml = source.GetXml(
                    ctx,
                    itemUrl,
                    null,
                    null,
                    WorkflowXmlDataSourceReturnType.All,
                    svDT);
            }

            // When the XML is empty or null, xslt stays null and the packager gets no stylesheet.
            if (xml != null && xml.Length > 0)
            {
                IConfigurationFactory configFactory = (IConfigurationFactory)
                    InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
                IConfiguration config = configFactory.GetConfiguration(context);
                // Defaults apply when the configuration has no value: the Program Files config
                // path, and ZenteVexProcessControl.xsl as the stylesheet name.
                string dir = config.GetValue(
                    "ZenteVexConfigDirectory",
                    "\\Program Files\\ZenteVex\\config");
                xslt = SVUtility.GetUICultureFilename(
                    config.GetValue(
                        "ProcessControlXsl",
                        "ZenteVexProcessControl.xsl"));
                xslt = SVUtility.MakePath(dir, xslt);
            }

            IFormPackager packager = FormPackagerFactory.GetInstance().GetFormPackager("mhtml");

            FormPackagerResults results = packager.CreatePackageFromListItem(
                url,
                itemUrl,
                xml,
                xslt,
                lang,
                true,
                true,
                true,
                true);
            string file = null;
            if (results != null && results.MainFile != null && results.MainFile.Length > 0)
            {
                string mainFile = results.MainFile;
                DirectoryInfo tempDirectory = new DirectoryInfo(Path.GetTempPath());
                // A new GUID-named folder under the temp path keeps packages of items with the
                // same title apart.
                DirectoryInfo packageDirectory = tempDirectory.CreateSubdirectory(Guid.NewGuid().ToString());
                FileInfo mainFileInfo = new FileInfo(mainFile);
                string title = item.Title;
                title = SVUtility.ReplaceIllegalCharacters(title);
                // The target name is the item title with illegal characters replaced, plus the
                // packager's default extension.
                file = packageDirectory.FullName + @"\" + title + "." + packager.GetDefaultExt();
                mainFileInfo.MoveTo(file);
            }
            trace_logger.Exiting();
            return file;
        }

        /// <summary>
        /// Copies one source document's qualifying versions into the destination library, so each
        /// overwrite becomes a new destination version. It returns, as strings, the ids of versions
        /// copied with history intact, with 0 for the current file. Qualifying versions come from
        /// _numofversion, _endDate and the approved-version list. Each copy also restores that
        /// version's field values and appends its history to the workflow column. When
        /// theIsProcessCompleted holds, item and workflow deleters are queued for the caller to
        /// run.
        /// </summary>
        private ArrayList CopyFiles(
            WFContext theContext,
            SPWeb theDestWeb,
            SPFolder theDestRootFolder,
            SPWeb theSourceWeb,
            SPListItem theItem,
            ArrayList theItemDeleters,
            ArrayList theWorkflowDeleters,
            string theHistoryXslFilename,
            bool theIsProcessCompleted
            )
        {
            trace_logger.Entering();
            ArrayList successVersions = new ArrayList();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Destination Site: {0}", theDestWeb.Url);
                logger.Debug("Destination Root Folder: {0}", theDestRootFolder.Url);
                logger.Debug("Source Site: {0}", theSourceWeb.Url);
                logger.Debug("List Item: {0}", theItem.Title);
                logger.Debug("History XSL File Name: {0}", theHistoryXslFilename);
                logger.Debug("Is Process Complete: {0}", theIsProcessCompleted);
            }

            logger.Info("About to compose strings.");
            // Accumulates history entries across iterations, so each destination version carries
            // the history of all versions copied before it.
            string masterHistory = string.Empty;
            SVDateTime svDT = new SVDateTime(theDestWeb);
            SPFile file = theItem.File;
            string refId = SVUtility.GetReferenceId(theItem);
            byte[] binaryFile = null;
            // The source folder URL minus its first segment gives the subfolder path to mirror.
            // "Docs/Contracts/Legal" becomes "/Contracts/Legal", and a file at the library root
            // gives "". The target is then, for example, "Archive/Contracts/Legal/a.docx".
            string baseUrl = file.ParentFolder.Url;
            if (baseUrl.IndexOf("/") != -1)
            {
                baseUrl = baseUrl.Substring(baseUrl.IndexOf("/"));
            }
            else
            {
                baseUrl = "";
            }
            string url = theDestRootFolder.Url + "" + baseUrl + "/" + file.Name;

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Reference ID: {0}", refId);
                logger.Debug("Destination URL: {0}", url);
            }
            logger.Info("Composed strings.");

            logger.Info("About to get version count.");
            // The Versions collection holds only earlier versions. The current file is copied
            // separately in the final block.
            int versionCount = file.Versions.Count;
            logger.Info("Got version count.");

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Version Count: {0}", versionCount);
            }

            ArrayList versions = new ArrayList();
            int lastVersion = 0;



            // lastVersion is an exclusive upper bound on version ids to copy. Int32.MaxValue also
            // triggers the current-file copy after the loop, while 0 copies nothing.
            if (!this.blnIsValidNonTalberenLibrary)
            {
                logger.Info("About to get ZenteVex versions.");
                versions = this.GetZenteVexVersions(theItem, theItem.ParentList.ParentWeb.Url, versionCount);
                logger.Info("Got ZenteVex versions.");
                // Select by date. If the item's order-by field, Modified by default, is on or
                // before the end date, every approved version and the current file go. Otherwise
                // only versions created up to the end date qualify.
                if (this._numofversion == -1)
                {
                    logger.Info("BRANCH: Number of versions specified was -1.");
                    if ((DateTime)file.Item[this.strSPQueryOrderByParameter] <= this._endDate)
                    {
                        logger.Info("BRANCH: End date was greater than last date.  All versions will be archived.");
                        lastVersion = Int32.MaxValue;

                    }
                    else
                    {
                        logger.Info("BRANCH: End date was NOT greater than last date.  Some versions might be archived.");
                        logger.Info("About to find versions to archive.");
                        // Relies on SharePoint returning versions oldest first: the scan stops at
                        // the first version created after the end date. lastVersion keeps one more
                        // than the id of the last version created before it.
                        for (int i = 0; i < file.Versions.Count;
                            i++)
                        {
                            if (file.Versions[i].Created <= this._endDate)
                            {
                                // With ids 512, 1024 and 1536 and an end date between the second
                                // and third versions, lastVersion ends at 1025, so 512 and 1024
                                // pass the ID < lastVersion test below.
                                lastVersion = file.Versions[i].ID + 1;
                            }
                            else
                            {
                                break;
                            }
                        }
                        logger.Info("Found versions to archive.");


                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Last Version: {0}", lastVersion);
                        }
                    }
                }
                else if (this._numofversion < versions.Count)
                {
                    // Here versions is sorted newest first. For N = 2 and approved ids 2048, 1536,
                    // 1024, 512, lastVersion is 1536, so only 1024 and 512 are copied. A count at
                    // or above the number of approved versions leaves lastVersion at 0, and
                    // nothing is copied.
                    logger.Info("BRANCH: Number of versions specified is less than the count.");
                    if (this._numofversion == 0)
                    {
                        logger.Info("BRANCH: Version count was 0.  All will be archived.");
                        lastVersion = Int32.MaxValue;
                    }
                    else
                    {
                        logger.Info("BRANCH: Version count was not 0.  Some versions will be archived.");
                        lastVersion = (int) versions[this._numofversion - 1];
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Last Version: {0}", lastVersion);
                        }
                    }

                }
            }
            else
            {
                // Libraries outside ZenteVex take every version and the current file.
                lastVersion = Int32.MaxValue;
            }
            // Creates any missing destination subfolders before a file is added at url.
            CheckFolders(theDestRootFolder, url);
            Console.WriteLine("Number of SharePoint versions: " + versionCount + ", Number of ZenteVex versions: " + versions.Count);
            logger.Info("About to iterate through the versions.");
            for (int i = 0; i < file.Versions.Count; i++)
            {
                // Reset on each iteration. It stays 0 when the destination file does not yet
                // exist, and in that case the pruning below removes every older destination
                // version.
                int LastZenteVexVersion = 0;
                SPFileVersion version = file.Versions[i];
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Considering version: {0}", version.ID);
                }
                if (version.ID < lastVersion)
                {
                    logger.Info("BRANCH: Version will be archived.");
                    // Versions below the bound that are not approved are skipped in a ZenteVex
                    // library.
                    if (versions.Contains(version.ID) || this.blnIsValidNonTalberenLibrary)
                    {
                        logger.Info("BRANCH: Version is a ZenteVex version or it belongs to a valid document library.");
                        logger.Info("About to add the file.");
                        // Every qualifying version is written to the same url, so each copy adds
                        // one version at the destination.
                        binaryFile = version.OpenBinary();
                        SPFile destFile = theDestWeb.GetFile(url);
                        if (destFile.Exists)
                        {
                            logger.Info("BRANCH: Destination file exists.");
                            // The destination's current UIVersion before this copy. After the
                            // overwrite it becomes the newest historic version and marks where
                            // pruning stops.
                            LastZenteVexVersion = destFile.UIVersion;
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Last ZenteVex version: {0}", LastZenteVexVersion);
                            }
                        }

                        try
                        {
                            logger.Info("About to add the file to the SPWeb.");
                            // A file that requires checkout is checked out and then overwritten
                            // with overwrite true. Otherwise overwrite is false, which fails when
                            // the file exists and sends control to the catch.
                            if (destFile.Exists && destFile.RequiresCheckout && destFile.CheckOutType == SPFile.SPCheckOutType.None)
                            {
                                logger.Info("Going to checkout the file.");
                                destFile.CheckOut();
                                destFile = theDestWeb.Files.Add(url, binaryFile, true);

                            }
                            else
                            {
                                destFile = theDestWeb.Files.Add(url, binaryFile, false);
                            }

                            logger.Info("Added the file to the SPWeb.");
                        }
                        catch (Exception ex)
                        {
                            // Fallback: the existing file is found by walking folders from the
                            // root, and its content is replaced with SaveBinary.
                            logger.Warn("Exception thrown (continuing): {0}", ex.ToString());
                            logger.Info("About to try with GetFile.");
                            destFile = GetFile(theDestRootFolder, url);
                            destFile.SaveBinary(binaryFile);
                            logger.Info("Tried with GetFile.");
                        }
                        logger.Info("Added the file.");
                        // Captured once. While it is true, field values are set without per-field
                        // Update calls, and the item is checked in after the history step.
                        bool blnRequireCheckOut = destFile.RequiresCheckout;
                        if (blnRequireCheckOut && destFile.CheckOutType == SPFile.SPCheckOutType.None)
                        {
                            logger.Info("Going to checkout the file.");
                            destFile.CheckOut();
                        }
                        logger.Info("About to get the destination item.");
                        SPListItem destItem = destFile.Item;
                        logger.Info("Got the destination item.");

                        logger.Info("About to set the field values from the version properties.");
                        // Properties of this source version, not the current item, fill the
                        // destination fields, so each archived version shows the metadata it had
                        // then.
                        this.SetFieldValueFromVersionProperties(
                            file.Versions[i].Properties,
                            theDestWeb.Lists[this._destlist].Fields,
                            destItem,
                            blnRequireCheckOut);
                        logger.Info("Set the field values from the version properties.");
                        bool blnHistoryFailed = false;
                        if (this._workflowColumn != null && this._workflowColumn.Length > 0)
                        {
                            logger.Info("BRANCH: Workflow column is non-null.");
                            try
                            {
                                logger.Info("About to get the workflow column item field.");
                                // Reading the column's field first makes a missing column throw
                                // into the catch before any history is read.
                                SPField workflowColumn = destItem.Fields[this._workflowColumn];
                                logger.Info("Got the workflow column item field.");

                                logger.Info("About to get the history.");
                                // History of this single version id, rendered with the history
                                // stylesheet.
                                string strHistory = this.GetHistory(
                                    theContext,
                                    theHistoryXslFilename,
                                    refId,
                                    version.ID.ToString(),
                                    svDT);
                                logger.Info("Got the history.");

                                // comes in as 512.0 and we need to send 1. Instead, SPFile.UIVersion works. 
                                logger.Info("About to replace the item version.");
                                // For example, a UIVersion of 1536 gives 3. A minor version such
                                // as 1025 gives 2, since integer division drops the minor part.
                                strHistory = strHistory.Replace("[$Item.Version]", (destFile.UIVersion / 512).ToString());
                                logger.Info("Replaced the item version.");

                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("History after replace: {0}", strHistory);
                                }

                                logger.Info("About to append the history.");
                                // Each entry follows the earlier ones after a CRLF, and the
                                // combined text is written to this destination version.
                                strHistory = masterHistory + "\r\n" + strHistory;
                                masterHistory = strHistory;
                                logger.Info("Appended the history.Going to update in list item now.");
                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("History after append: {0}", strHistory);
                                }
                                logger.Info("About to set the history.");
                                destItem[this._workflowColumn] = strHistory;
                                logger.Info("Set the history.");

                                logger.Info("About to update the item.");
                                destItem.Update();
                                logger.Info("Updated the item.");
                                if (blnRequireCheckOut && destItem.File.CheckOutType != SPFile.SPCheckOutType.None)
                                {
                                    logger.Info("Going to checkin the item.");
                                    destItem.File.CheckIn(rm.GetString("svadm.Archive.SynchronizedVersion"));
                                }
                            }
                            catch (Exception ex)
                            {
                                logger.Warn("Exception thrown (continuing): {0}", ex.ToString());
                                // A history failure keeps this version out of the returned ids and
                                // out of the deleter lists, so it is never queued for deletion
                                // from the source.
                                blnHistoryFailed = true;
                            }

                            logger.Info("About to delete unneeded versions on the destination.");
                            // Destination versions created by the updates above are deleted newest
                            // first until the version that was current before this copy is
                            // reached. Files that require checkout are skipped.
                            if (!destFile.RequiresCheckout && destFile.Versions != null)
                            {
                                logger.Info("BRANCH: Versions on the destination is non-null.");
                                while (destFile.Versions.Count > 0)
                                {
                                    logger.Info("About to check a version.");
                                    SPFileVersion vers = destFile.Versions[destFile.Versions.Count - 1];
                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.Debug("Considering version: {0}", vers.ID);
                                    }
                                    if (vers.ID == LastZenteVexVersion)
                                    {
                                        logger.Info("BRANCH: Version is the last ZenteVex version.  Breaking.");
                                        break;
                                    }
                                    logger.Info("About to delete the version.");
                                    destFile.Versions.DeleteByID(vers.ID);
                                    logger.Info("Deleted the version.");
                                }
                            }
                            logger.Info("Deleted unneeded versions on the destination.");
                        }


                        // Saves and checks in a file still checked out, either because no history
                        // step ran or because that step failed.
                        if (blnRequireCheckOut && destItem.File.CheckOutType != SPFile.SPCheckOutType.None)
                        {
                            logger.Info("Going to update item and then checkin the file.");
                            destItem.Update();
                            destItem.File.CheckIn(rm.GetString("svadm.Archive.SynchronizedVersion"));
                        }
                        binaryFile = null;
                        destFile = null;
                        // Ids are reported only for ZenteVex libraries, and only when history
                        // succeeded.
                        if (!this.blnIsValidNonTalberenLibrary && !blnHistoryFailed)
                        {
                            successVersions.Add(version.ID.ToString());
                        }
                        // Check to see if the process is complete.
                        if (theIsProcessCompleted && !blnHistoryFailed)
                        {
                            logger.Info("BRANCH: Process is complete.");
                            logger.Info("About to add workflow deleter.");
                            // Deleters are only queued here. They act on this source version and
                            // its workflow data when the caller runs them.
                            theWorkflowDeleters.Add(new WorkflowDeleterDefaultImpl(this, refId, version.ID.ToString()));
                            logger.Info("Added workflow deleter.");

                            logger.Info("About to add item deleter.");
                            theItemDeleters.Add(new ItemDeleterDocExImpl(file, version.ID));
                            logger.Info("Added item deleter.");
                        }
                    }
                }
            }
            logger.Info("Iterated through the versions.");


            // Final pass for the current source file, reached only when all versions qualified.
            // The live content and current field values are copied, and the current version's
            // history closes the accumulated text.
            if (lastVersion == Int32.MaxValue)
            {
                logger.Info("BRANCH: Last version is max.");
                SPFile destFile;
                // Reads the current file content, not a version.
                binaryFile = file.OpenBinary();
                try
                {
                    destFile = theDestWeb.GetFile(url);
                    if (destFile.Exists && destFile.RequiresCheckout && destFile.CheckOutType == SPFile.SPCheckOutType.None)
                    {
                        destFile.CheckOut();
                        destFile = theDestWeb.Files.Add(url, binaryFile, true);
                    }
                    else
                    {
                        logger.Info("About to add the file.");
                        destFile = theDestWeb.Files.Add(url, binaryFile, false);
                        logger.Info("Added the file.");
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn("Exception thrown (continuing): {0}", ex.ToString());
                    logger.Info("About to use GetFile.");
                    destFile = GetFile(theDestRootFolder, url);
                    destFile.SaveBinary(binaryFile);
                    logger.Info("Used GetFile.");
                }

                logger.Info("About to copy the fields.");
                // Fields come from the source list found by _list, and values are copied from the
                // live item rather than from version properties.
                this.CopyFields(
                    theSourceWeb.Lists[this._list].Fields,
                    theItem,
                    destFile.Item);
                logger.Info("Copied the fields.");
                // Checks in the copy so the copied fields form their own version. The file is then
                // checked out again so the final history lands in a further version.
                if (destFile.RequiresCheckout && destFile.CheckOutType != SPFile.SPCheckOutType.None)
                {
                    logger.Info("Going to checkin.");
                    destFile.CheckIn(rm.GetString("svadm.Archive.SynchronizedVersion"));
                }
                if (destFile.RequiresCheckout && destFile.CheckOutType == SPFile.SPCheckOutType.None)
                {
                    logger.Info("Going to checkout so that final history resides in a new version.");
                    destFile.CheckOut();
                }
                // Add an entry for the last version.
                string entry = this.GetHistory(
                    theContext,
                    theHistoryXslFilename,
                    refId,
                    file.UIVersion.ToString(),
                    svDT);
                logger.Info("Got the history of last version.");

                // comes in as 512.0 and we need to send 1. Instead, SPFile.UIVersion works. 
                logger.Info("About to replace the item version.");
                entry = entry.Replace("[$Item.Version]", (destFile.UIVersion / 512).ToString());
                logger.Info("Replaced the item version.");
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("History after replace: {0}", entry);
                }

                masterHistory = masterHistory + Environment.NewLine + entry;
                // If neither the version histories nor the current entry produced text, leaving
                // only newlines, the item's complete history is fetched instead and the version
                // placeholder becomes NA.
                if (string.IsNullOrEmpty(masterHistory.Replace(Environment.NewLine, string.Empty)))
                {
                    logger.Info("No history found. About to get complete history.");
                    masterHistory = this.GetHistory(
                        theContext,
                        theHistoryXslFilename,
                        refId,
                        svDT
                    );

                    masterHistory = masterHistory.Replace("[$Item.Version]", "NA");
                }

                logger.Info("About to append the history.");
                // Written only when a workflow column was configured.
                if (this._workflowColumn != null && this._workflowColumn.Length > 0)
                {
                    destFile.Item[this._workflowColumn] = masterHistory;
                }

                logger.Info("About to update the item.");
                // Update runs even without a workflow column, saving the copied fields and Archive
                // Date.
                destFile.Item.Update();
                logger.Info("Updated the item.");
                if (destFile.RequiresCheckout && destFile.CheckOutType != SPFile.SPCheckOutType.None)
                {
                    destFile.CheckIn(rm.GetString("svadm.Archive.ExtraVersion"));

                }
                // Check to see if the process is complete.
                if (theIsProcessCompleted)
                {
                    logger.Info("BRANCH: Process is completed.");
                    logger.Info("About to add a DocEx deleter.");
                    // A deleter with no version id targets the whole source file. It is paired
                    // with a workflow deleter for the current UIVersion.
                    theItemDeleters.Add(new ItemDeleterDocExImpl(file));

                    logger.Info("About to add workflow deleter.");
                    theWorkflowDeleters.Add(new WorkflowDeleterDefaultImpl(this, refId, file.UIVersion.ToString()));
                    logger.Info("Added workflow deleter.");

                    logger.Info("Added a DocEx deleter.");
                }
                if (!this.blnIsValidNonTalberenLibrary)
                {
                    // 0 reports the current version, which the delete-only replay treats as
                    // deleting the whole item.
                    successVersions.Add("0");
                }
            }
            trace_logger.Exiting();
            return successVersions;
        }

        /// <summary>
        /// Retrieves all the versions created by ZenteVex, limited to the specified count
        /// </summary>
        /// <param name="theItem">The list item being archived</param>
        /// <param name="theURL">The URL of the site holding the item</param>
        /// <param name="theCount">The total number of SharePoint versions</param>
        /// <returns>a collection containing the version id's</returns>
        private ArrayList GetZenteVexVersions(
            SPListItem theItem,
            string theURL,
            int theCount
            )
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("List item title: {0}", theItem.Title);
                logger.Debug("URL: {0}", theURL);
                logger.Debug("Count: {0}", theCount);
            }
            
            ArrayList versions = new ArrayList();
            ItemProperty[] results = null;
            using (ContextWrapper wrapper = SVUtility.GetContextWrapper(theURL))
            {


                WFContext context = wrapper.GetContext();
                string container = context.getContainer();

                string refId = ZenteVex.SharePoint.Impl.SVUtility.GetReferenceId(theItem);

                // Queries item properties of the item-data type under the approved-version key for
                // this reference id. Each value must be integer text, or Int32.Parse throws.
                results = ZenteVex.Model.ItemProperty.Query(
                    context,
                    Constants.ITEM_PROPERTY_ITEM_DATA_TYPE,
                    refId,
                    Constants.APPROVED_VERSION_KEY
                );

                if (results != null)
                {
                    logger.Info("BRANCH: Properties was non-null.");
                    foreach (ItemProperty prop in results)
                    {
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Property value: {0}", prop.Value);
                        }
                        // Duplicate ids are kept only once.
                        if (!versions.Contains(Int32.Parse(prop.Value)))
                        {
                            logger.Info("BRANCH: Set does not contain item already.");
                            versions.Add(Int32.Parse(prop.Value));
                        }
                    }
                }
            }
            // Sorted descending so index 0 is the newest id, then cut to at most theCount entries.
            // For example, 512, 1536 and 1024 with theCount 2 give [1536, 1024].
            versions.Sort();
            versions.Reverse();
            logger.Info("About to trim set to match count.");
            int max = theCount > versions.Count ? versions.Count : theCount;
            ArrayList trimmedSet = new ArrayList();
            for (int i = 0; i < max; i++)
            {
                trimmedSet.Add((int) versions[i]);
            }
            logger.Info("Trimmed set to match count.");
            if (logger.IsDebugEnabled)
            {
                for (int i = 0, length = trimmedSet.Count; i < length; i++)
                {
                    logger.Debug("Version at index {0}: {1}", i, trimmedSet[i]);
                }
            }
            trace_logger.Exiting();
            return trimmedSet;
        }

        /// <summary>
        /// Marks each process of the item that is not running or blocked as inactive, all in one
        /// transaction. The query passes false where isProcessCompleted passes true, and every
        /// returned row is examined. Any exception is logged, and the transaction is rolled back if
        /// a context was obtained; nothing is rethrown.
        /// </summary>
        private void MarkProcessInActive(
            SPListItem theItem,
            string theUrl,
            SVDateTime svDT)
        {
            trace_logger.Entering();
            WFContext context = null;
            try
            {
                using (ContextWrapper wrapper = SVUtility.GetContextWrapper(theUrl))
                {
                    context = wrapper.GetContext();
                    context.openConnection();
                    context.beginTransaction();
                    string container = context.getContainer();

                    // The reference id is built through GetReferenceId, as elsewhere in this class.
                    string refId = ZenteVex.SharePoint.Impl.SVUtility.GetReferenceId(theItem);

                    System.Data.DataTable dt =
                        WFProcessHelper.queryByReferenceId(context, refId, false);

                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        DataRow row = dt.Rows[i];
                        // The status and ID columns are cast directly, so they must hold an int
                        // and a long.
                        int status = (int) row["ProcessStatusCode"];
                        switch (status)
                        {
                            case (int) WFProcessState.Running:
                            case (int) WFProcessState.Blocked:
                                continue;
                        }
                        long processId = (long) row["ID"];
                        WFProcess process = WFProcess.fetch(context, processId, svDT);

                        // A process the store cannot fetch is skipped.
                        if (process != null)
                        {
                            process.setInactive(true);
                            process.store(context);
                        }
                    }
                    context.commitTransaction();
                }
            }
            catch (System.Exception ex)
            {
                logger.Warn("Exception thrown (continuing): {0}", ex.ToString());
                if (context != null)
                {
                    context.rollBackTransaction();
                }
            }
            trace_logger.Exiting();
        }
        /// <summary>
        /// Walks the folder path in webRelativeUrl from rootFolder and returns the file named by
        /// the last segment. Segment 0 is skipped as the root folder itself: for
        /// Archive/Contracts/a.docx it descends into Contracts and returns Files["a.docx"]. A
        /// missing folder or file makes the indexers throw.
        /// </summary>
        private SPFile GetFile(SPFolder rootFolder, string webRelativeUrl)
        {
            trace_logger.Entering();
            String[] parts = webRelativeUrl.Split('/');
            String[] fileNames = null;
            SPFolder folder = rootFolder;
            for (int i = 1; i < parts.Length - 1; i++)
            {
                folder = folder.SubFolders[parts[i]];
            }
            String filename = parts[parts.Length - 1];
            
            fileNames = new String[folder.Files.Count];
            int j = 0;
            foreach (SPFile f in folder.Files)
            {
                fileNames[j++] = f.Name;
            }
            trace_logger.Exiting();
            return folder.Files[filename];
        }

        /// <summary>
        /// Checks all the folders in the url specified.  If a folder does not exist,
        /// creates the folder.
        /// </summary>
        /// <param name="rootFolder">The root folder in which the hierarchy resides</param>
        /// <param name="webRelativeUrl">THe URL of the file, relative to the root folder</param>
        private void CheckFolders(SPFolder rootFolder, string webRelativeUrl)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Root Folder: {0}", rootFolder.Url);
                logger.Debug("Web Relative URL: {0}", webRelativeUrl);
            }

            // Uses the same segment walk as GetFile. A SubFolders lookup that throws is treated as
            // a missing folder, which is then added, so Archive/A/B/x.docx creates A and then B as
            // needed. The last segment, the file name, is never touched.
            String[] parts = webRelativeUrl.Split('/');
            SPFolder currentFolder = rootFolder;
            for (int i = 1; i < parts.Length - 1; i++)
            {
                try
                {
                    currentFolder = currentFolder.SubFolders[parts[i]];
                }
                catch (Exception ex)
                {
                    logger.Warn("Exception thrown (continuing): {0}", ex.ToString());
                    currentFolder = currentFolder.SubFolders.Add(parts[i]);
                }
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Copies values from a version's property table onto a destination item, for each
        /// editable, visible, non-base field of the destination list. Two keys are tried per field:
        /// vti_ plus the lowercased internal name (Due_x0020_Date gives vti_due_x0020_date), and
        /// the field title. When both exist, the title value is written last and wins. With
        /// pblnDontUseUpdate true, values are only set for the caller to save; failures of single
        /// fields are logged and skipped.
        /// </summary>
        private void SetFieldValueFromVersionProperties(
            Hashtable theSourceProperty,
            SPFieldCollection theFields,
            SPListItem theItem,
            bool pblnDontUseUpdate
            )
        {
            trace_logger.Entering();
            String strPropertyName;
            foreach (SPField field in theFields)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Considering field: {0}", field.Title);
                }
                if (!field.ReadOnlyField && !field.Hidden && !field.FromBaseType)
                {
                    logger.Info("BRANCH: Field is eligible for setting.");
                    strPropertyName = "vti_" + field.InternalName.ToLower();
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Property Name: {0}", strPropertyName);
                    }

                    if (theSourceProperty.Contains(strPropertyName))
                    {
                        logger.Info("BRANCH: Hashtable contains property.");
                        try
                        {
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Key: {0}, Value: {1}", strPropertyName, theSourceProperty[strPropertyName]);
                            }

                            logger.Info("About to get the parent list.");
                            SPList list = theItem.ParentList;
                            logger.Info("Got the parent list.");

                            logger.Info("About to get the list item ID.");
                            int itemID = theItem.ID;
                            logger.Info("Got the list item ID.");
                                       
                            logger.Info("About to set value with property name.");
                            // The destination item is indexed by field title, not internal name.
                            theItem[field.Title] = theSourceProperty[strPropertyName];
                            logger.Info("Set value with property name.");
                            if (!pblnDontUseUpdate)
                            {
                                theItem.Update();
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Warn("Exception thrown (continuing): {0}", ex.ToString());
                        }
                    }
                    if (theSourceProperty.Contains(field.Title))
                    {
                        logger.Info("BRANCH: Hashtable contains title.");
                        try
                        {
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Key: {0}, Value: {1}", strPropertyName, theSourceProperty[field.Title]);
                            }

                            logger.Info("About to get the parent list.");
                            SPList list = theItem.ParentList;
                            logger.Info("Got the parent list.");

                            logger.Info("About to get the list item ID.");
                            int itemID = theItem.ID;
                            logger.Info("Got the list item ID.");

                            logger.Info("About to set value with title.");
                            theItem[field.Title] = theSourceProperty[field.Title];
                            logger.Info("Set value with title.");
                            if (!pblnDontUseUpdate)
                            {
                                logger.Info("About to update the item.");
                                theItem.Update();
                                logger.Info("Updated the item.");
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Warn("Exception thrown (continuing): {0}", ex.ToString());
                        }
                    }
                }
            }
            try
            {
                logger.Info("About to set Archive Date.");
                // Set without Update. It is saved by the caller's later Update, and a list lacking
                // the column only logs a warning.
                theItem["Archive Date"] = DateTime.Now;
                logger.Info("Set Archive Date.");
            }
            catch (Exception ex)
            {
                logger.Warn("Exception thrown (continuing): {0}", ex.ToString());
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Indicates whether or not this list item is eligible for archiving by determining
        /// if there is a process in progress for this node.
        /// </summary>
        /// <param name="sourceItem">List item</param>
        /// <param name="siteURL">URL</param>
        /// <returns>false if there is a process in progress, true otherwise.</returns>
        private bool isProcessCompleted(
            SPListItem sourceItem,
            string siteURL)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Source Item: {0}", sourceItem.Title);
                logger.Debug("Site URL: {0}", siteURL);
            }

            bool retVal = true;
            using (ContextWrapper wrapper = SVUtility.GetContextWrapper(siteURL))
            {
                logger.Info("About to query the processes.");
                WFContext context = wrapper.GetContext();
                string container = context.getContainer();
                string refId = ZenteVex.SharePoint.Impl.SVUtility.GetReferenceId(sourceItem);
                // Only the first returned row is examined, and an empty result counts as
                // completed.
                System.Data.DataTable res =
                    WFProcessHelper.queryByReferenceId(context, refId, true);

                // only one running process is allowed per item
                if (res.Rows.Count > 0)
                {
                    logger.Info("BRANCH: Row count is greater than 0.");
                    DataRow row = res.Rows[0];
                    int status = (int) row["ProcessStatusCode"];
                    if ((status == (int) WFProcessState.Running) || (status == (int) WFProcessState.Blocked))
                    {
                        logger.Info("BRANCH: Process status was either running or blocked.");
                        retVal = false;
                    }
                }
                logger.Info("Queried the processes.");
            }
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Return: {0}", retVal);
            }
            trace_logger.Exiting();
            return retVal;
        }

        /// <summary>
        /// Copies the live values of a source item's fields onto the destination item by field
        /// title, without saving. Read-only, hidden and base-type fields are skipped, except Title.
        /// An attachments field turns on attachment copying after the loop. Each failing field is
        /// logged and skipped, and Archive Date is set last.
        /// </summary>
        private void CopyFields(
            SPFieldCollection sourceFields,
            SPListItem sourceItem,
            SPListItem destItem
            )
        {
            trace_logger.Entering();
            bool includeAttachments = false;
            foreach (SPField field in sourceFields)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Considering Source Field: {0}", field.Title);
                }
                if (field.ReadOnlyField || field.Hidden || field.FromBaseType)
                {
                    if (field.InternalName != "Title")
                    {
                        logger.Info("BRANCH: Source field is read-only, hidden, from the base type, or is the title.  About to continue.");
                        continue;
                    }
                }
                if (field.Type == SPFieldType.Attachments)
                {
                    logger.Info("BRANCH: Source field type is attachment.");
                    includeAttachments = true;
                }
                else
                {
                    try
                    {
                        logger.Info("About to set the destination field to the source field.");
                        if (logger.IsDebugEnabled)
                        {
                            // Reads for the debug log are wrapped on their own, so a failing read
                            // only drops these log lines.
                            try
                            {
                                logger.Debug("Source Field Title: {0}", field.Title);
                                logger.Debug("Source Field Value: {0}", sourceItem[field.Title]);
                                logger.Debug("Destination Field Value: {0}", destItem[field.Title]);
                            }
                            catch (Exception)
                            {
                            }
                        }
                        destItem[field.Title] = sourceItem[field.Title];
                        logger.Info("Set the destination field to the source field.");
                    }
                    catch (Exception ex)
                    {
                        logger.Warn("Exception thrown (continuing): {0}", ex.ToString());
                    }
                }
            }
            if (includeAttachments)
            {
                CopyAttachments(sourceItem, destItem);
            }
            try
            {
                destItem["Archive Date"] = DateTime.Now;
            }
            catch (Exception ex)
            {
                logger.Warn("Exception thrown (continuing): {0}", ex.ToString());
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Reads each attachment of the source item as bytes, through the attachment URL prefix
        /// plus the file name. Each one is added to the destination item under the same name, and
        /// the destination item must be updated afterward for them to be stored.
        /// </summary>
        private void CopyAttachments(
            SPListItem theSourceItem,
            SPListItem theDestItem)
        {
            trace_logger.Entering();
            if (theSourceItem.Attachments.Count != 0)
            {
                logger.Info("BRANCH: Attachment count is non-zero.");
                for (int i = 0; i < theSourceItem.Attachments.Count; i++)
                {
                    String filename = theSourceItem.Attachments[i];
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Attachment Source File Name: {0}", filename);
                    }
                    logger.Info("About to add the attachment.");
                    SPFile f =
                        theSourceItem.ListItems.List.ParentWeb.GetFile(theSourceItem.Attachments.UrlPrefix + filename);
                    byte[] binary = f.OpenBinary();
                    theDestItem.Attachments.Add(filename, binary);
                    logger.Info("Added the attachment.");
                }
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Makes the destination list carry every source field by title, plus a DateTime Archive
        /// Date column, and adds each new field to the destination's default view. A title lookup
        /// that throws is taken as a missing field. The new field copies type, required flag,
        /// default formula and value, description, and, for calculated fields, the formula and
        /// output type. A field that cannot be created is logged and skipped.
        /// </summary>
        private void CheckDestFields(
            SPList sourceList,
            SPList destList)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Source List: {0}", sourceList.Title);
                logger.Debug("Destination List: {0}", destList.Title);
            }
            SPField destField = null;
            bool updateList = false;
            SPView view = destList.DefaultView;
            SPViewFieldCollection viewFields = view.ViewFields;
            foreach (SPField sourceField in sourceList.Fields)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Considering source field: {0}", sourceField.Title);
                }
                try
                {
                    logger.Info("About to get the destination field.");
                    destField = null;
                    // Cleared first so a failed lookup never leaves the previous field in
                    // destField.
                    destField = destList.Fields[sourceField.Title];
                    logger.Info("Got the destination field.");
                }
                catch (Exception ex)
                {
                    logger.Warn("Exception thrown (continuing): {0}", ex.ToString());
                    try
                    {
                        logger.Info("About to add the field.");
                        destList.Fields.Add(
                            sourceField.Title,
                            sourceField.Type,
                            sourceField.Required);

                        destField = destList.Fields[sourceField.Title];
                        destField.DefaultFormula = sourceField.DefaultFormula;
                        destField.DefaultValue = sourceField.DefaultValue;
                        destField.Description = sourceField.Description;

                        // calculated needs more properties copied
                        if (sourceField.Type == SPFieldType.Calculated)
                        {
                            SPFieldCalculated sourceCalc = (SPFieldCalculated) sourceField;
                            SPFieldCalculated destCalc = (SPFieldCalculated) destField;
                            if (sourceCalc != null && destCalc != null)
                            {
                                destCalc.Formula = sourceCalc.Formula;
                                destCalc.OutputType = sourceCalc.OutputType;
                            }
                        }
                        destField.Update();
                        viewFields.Add(destField);
                        updateList = true;
                        logger.Info("Added the field.");
                    }
                    catch (Exception addEx)
                    {
                        logger.Warn("Exception thrown.  The field could not be created.");
                        logger.Warn("Exception thrown (continuing): {0}", addEx.ToString());
                    }
                }
            }
            try
            {
                logger.Info("About to retrieve the Archive Date.");
                destField = destList.Fields["Archive Date"];
                logger.Info("Retrieved the Archive Date.");
            }
            catch (Exception ex)
            {
                logger.Warn("Exception thrown (continuing): {0}", ex.ToString());
                logger.Info("About the add the Archive Date.");
                // Added as not required, so existing items need no value.
                destList.Fields.Add("Archive Date", SPFieldType.DateTime, false);
                destField = destList.Fields["Archive Date"];
                destField.Update();
                viewFields.Add(destField);
                updateList = true;
                logger.Info("Added the Archive Date.");
            }
            // The view is saved only when at least one field was added to it.
            if (updateList)
            {
                logger.Info("BRANCH: Update list is true.");
                logger.Info("About to update the list.");
                view.Update();
                logger.Info("Updated the list.");
            }
            trace_logger.Exiting();
        }

    }
}

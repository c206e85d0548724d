/*
 * Exports items of a SharePoint form list as MHTML files into a folder, or deletes items and
 * workflow data listed in an existing archiving details XML file. The constructor picks the mode:
 * a non-empty details path makes Execute run the delete-only pass, and any other path runs the
 * archive pass. The archive pass selects items, checks each item's workflow state through
 * isProcessCompleted, renders it with CreateAnMhtFile and copies the result into the destination
 * folder. It also queues deleters for completed items. Queued deletions run only after every item
 * has been handled, and a history file is written only when neither item nor workflow deletion was
 * requested.
 */
namespace ZenteVex.Admin.Operation
{
    using System;
    using System.Collections;
    using System.Data;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Resources;
    using System.Web;
    using System.Xml;
    using Microsoft.SharePoint;
    using ZenteVex.Core;
    using ZenteVex.Model;
    using ZenteVex.Package;
    using ZenteVex.SharePoint.Impl;
    using ZenteVex.SVCore;
    using ZenteVex.WorkFlow;

    public class OperationArchiveToFolderImpl : OperationPublishCommon, IOperation
    {
        /// <summary>
        /// Base-template IDs compared against the source list's BaseTemplate. The archive pass
        /// first accepts either ID, then a second check lets only FormListTemplateId proceed.
        /// </summary>
        private const int FormListTemplateId = 32111;
        private const int AlternateFormListTemplateId = 32109;

        private string _site;
        private string _list;
        private string _destfolder;
        private DateTime _startDate;
        private DateTime _endDate;
        private bool _delete;
        /// <summary>
        /// Set only when neither deletion flag is on, so the archive pass writes history records
        /// only on runs that delete nothing.
        /// </summary>
        private bool blnCreateArchiveXml;
        /// <summary>
        /// True when an archiving details path was supplied; Execute then runs the delete-only pass
        /// instead of archiving.
        /// </summary>
        private bool blnIsDeleteOnlyOperation;
        private string strArchivingDetailsFilePath = string.Empty;
        private bool _deleteWorkflow;
        private string _workflowColumn;
        private int _numofversion = -1;
        private bool _createFields;
        /// <summary>
        /// When false, items whose workflow process is running or blocked are skipped and recorded
        /// as incomplete. When true, they are exported but still never queued for deletion.
        /// </summary>
        private bool _includeRunning;
        private int _listItemId;
        /// <summary>
        /// Page size for the SPQuery. The constructor always overwrites this default, and
        /// Convert.ToUInt32 throws OverflowException if the value passed in is negative.
        /// </summary>
        private int intRowLimit = 5000;
        /// <summary>
        /// Name of the date field that the CAML range filter compares, not a sort order. The
        /// constructor always replaces this default with its argument.
        /// </summary>
        private string strSPQueryOrderByParameter = "Modified";
        private static ResourceManager rm = new ResourceManager("SVAdmin.SVAdm", Assembly.GetExecutingAssembly());
        /// <summary>
        /// GetCurrentMethod inside a static initializer reports the type initializer, so
        /// DeclaringType is this class and each logger name is built from it.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// OperationArchiveToFolderImpl
        /// </summary>
        public OperationArchiveToFolderImpl(string theSite, string theList, string theDestFolder, DateTime theStartDate, DateTime theEndDate, int theListItemId, string numOfVersion, string deleteOption, bool theCreateFields, string theDeleteWorkflow, string theWorkflowColumn, bool theIncludeRunning, int pintRowLimit, string pstrArchivingHistoryPath, string pstrSPQueryOrderByParameter)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Site: {0}", theSite);
                logger.Debug("List: {0}", theList);
                logger.Debug("Destination Folder: {0}", theDestFolder);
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
            this._destfolder = theDestFolder;
            this._startDate = theStartDate;
            this._endDate = theEndDate;
            this._listItemId = theListItemId;
            // int.Parse throws FormatException for a non-numeric or null string, so a bad version
            // count stops construction before any SharePoint work starts.
            this._numofversion = int.Parse(numOfVersion);
            this._delete = SVUtility.IsAffirmative(deleteOption);
            this._createFields = theCreateFields;
            this._deleteWorkflow = SVUtility.IsAffirmative(theDeleteWorkflow);
            this._workflowColumn = theWorkflowColumn;
            this._includeRunning = theIncludeRunning;
            intRowLimit = pintRowLimit;

            strArchivingDetailsFilePath = pstrArchivingHistoryPath;

            // With either deletion flag set, no archive history file is created in the archive
            // pass, so such a run leaves no details file for a later delete-only pass.
            if (!_delete && !_deleteWorkflow)
            {
                blnCreateArchiveXml = true;
            }

            // Any non-empty path switches the object into delete-only mode regardless of the other
            // arguments. The delete flags then only steer what that pass removes.
            if (!string.IsNullOrEmpty(strArchivingDetailsFilePath))
            {
                blnIsDeleteOnlyOperation = true;
            }
            strSPQueryOrderByParameter = pstrSPQueryOrderByParameter;
        }

        /// <summary>
        /// Archives the list items to the destination folder and, when requested,
        /// deletes the archived items and their workflow data.
        /// </summary>
        private void HandleArchivingAndLegacyDeletion()
        {
            trace_logger.Entering();
            using (SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(_site))
            {

                SPWeb _web = siteWebPair.Web;
                // This local SPSite hides the _site field for the rest of the block; the site URL
                // string is reached as this._site further down.
                SPSite _site = siteWebPair.Site;

                // Lets the later item deletions and theSource.Update() run without the form-digest
                // check that SharePoint would otherwise apply to updates made during a GET
                // request.
                _web.AllowUnsafeUpdates = true;

                SVConfigurationContext context = new SVConfigurationContext(_web);

                using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(context))
                {
                    WFContext wfContext = contextWrapper.GetContext();
                    SPList theSource = _web.Lists[this._list];
                    SPView _currentView = theSource.DefaultView;

                    IConfigurationFactory _factory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
                    IConfiguration configuration = _factory.GetConfiguration(context);
                    
                    string dir = configuration.GetValue("ZenteVexConfigDirectory", "\\Program Files\\ZenteVex\\config");
                    string archiveXsl = configuration.GetValue("ArchiveHistoryXsl", "ZenteVexArchiveHistory.xsl", _site.ID.ToString(), _web.ID.ToString(), theSource.ID.ToString());
                    archiveXsl = SVUtility.GetUICultureFilename(archiveXsl);
                    archiveXsl = SVUtility.MakePath(dir, archiveXsl);
                    logger.Info("History xsl file is:" + archiveXsl);
                    String strMessage;

                    // Lists on any other base template stop the run here, before a query is built
                    // or a history file is created.
                    if ((int)theSource.BaseTemplate != FormListTemplateId &&
                        (int)theSource.BaseTemplate != AlternateFormListTemplateId)
                    {
                        strMessage = string.Format(rm.GetString("svadm.Archive.InvalidListType"), theSource.BaseTemplate.ToString());
                        throw new Exception(strMessage);
                    }

                    SPQuery qry = new SPQuery();
                    qry.RowLimit = Convert.ToUInt32(intRowLimit);
                    logger.Info("Set row limit:" + intRowLimit.ToString());

                    // The range is applied only when an end date was given; DateTime.MinValue
                    // means no range. Both bounds are inclusive and are written in the sortable
                    // "s" form yyyy-MM-ddTHH:mm:ss. IncludeTimeValue makes the time of day part of
                    // the comparison.
                    if (this._endDate != DateTime.MinValue)
                    {
                        logger.Info("Creating date query.");
                        string strQuery = "<Where><And><Geq><FieldRef Name='" + strSPQueryOrderByParameter + @"' />" +
                            @"<Value Type='DateTime' IncludeTimeValue='true'>" + this._startDate.ToString("s") + "</Value></Geq>" +
                            @"<Leq><FieldRef Name='" + strSPQueryOrderByParameter + "' />" +
                            @"<Value Type='DateTime' IncludeTimeValue='true'>" + this._endDate.ToString("s") + "</Value></Leq></And></Where>";

                        qry.Query = strQuery;
                        // Recursive scope makes the query reach items inside folders. It is set
                        // only together with the date filter.
                        qry.ViewAttributes = "Scope=\"Recursive\"";
                    }

                    // Narrower than the first check: a list with AlternateFormListTemplateId
                    // passes that one but is rejected here with the form-list message.
                    if ((int)theSource.BaseTemplate != FormListTemplateId)
                    {
                        strMessage = rm.GetString("svadm.Archive.FormListRequired");
                        throw new Exception(strMessage);
                    }
                    string strArchiveHistoryPath = string.Empty;

                    if (blnCreateArchiveXml)
                    {
                        logger.Info("History archive file must be generated.");
                        // The history file goes under the web application root when running inside
                        // an HTTP request. Otherwise it goes in the directory of the executable
                        // that started the process.
                        string directory = HttpContext.Current != null ? HttpRuntime.AppDomainAppPath : Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

                        strArchiveHistoryPath =
                            ArchiveOperationHelper.CreateArchiveHistoryFile(
                                theSource.ID.ToString(),
                                string.Empty, directory,
                                this._site,
                                this._list,
                                this._destfolder,
                                string.Empty, false);
                        logger.Info("History file for archiving is:" + strArchiveHistoryPath);
                    }

                    SPListItemCollection itemsToArchive = null;
                    ICollection itemsToArchiveCollection = null;
                    // A non-zero item ID archives only that item. GetItemById throws
                    // ArgumentException for an unknown ID; the exception is swallowed, so the run
                    // continues with an empty collection and reports zero items.
                    if (0 != _listItemId)
                    {
                        ArrayList arrItems = new ArrayList();
                        try
                        {
                            SPListItem item = theSource.GetItemById(_listItemId);
                            if (item != null)
                                arrItems.Add(item);
                        }
                        catch (ArgumentException)
                        {
                        }
                        itemsToArchiveCollection = arrItems;
                    }
                    else
                    {
                        if (qry != null)
                        {
                            // GetItems returns at most RowLimit items because no
                            // ListItemCollectionPosition paging is done. With no date range the
                            // query has no Where clause, so the first RowLimit items are taken
                            // unfiltered.
                            itemsToArchive = theSource.GetItems(qry);
                        }
                        else
                        {
                            itemsToArchive = theSource.Items;
                        }
                        itemsToArchiveCollection = itemsToArchive;
                    }

                    int totalItems = 0;
                    // itemsArchived is the number of items selected, not the number written. The
                    // final message reports it next to totalItems.
                    int itemsArchived = itemsToArchiveCollection.Count;
                    logger.Info("Count:" + itemsArchived.ToString());

                    // Each queue entry belongs to one completed item whose export produced a file.
                    // The queues are consumed after the loop only if the matching flag is set.
                    ArrayList itemsToDelete = new ArrayList();
                    ArrayList workflowStatesToDelete = new ArrayList();

                    foreach (SPListItem sourceItem in itemsToArchiveCollection)
                    {
                        bool blnIsProcessCompleted = false;
                        try
                        {
                            // The state is read before any export so a running or blocked item can
                            // be skipped. The flag lives outside the try so the catch can record
                            // it.
                            blnIsProcessCompleted = isProcessCompleted(sourceItem, _web.Url);
                            logger.Info("Processing item with title:" + sourceItem.Title);
                            // With _includeRunning true, incomplete items fall through and are
                            // exported, but the condition before the queues keeps them from being
                            // deleted.
                            if (!_includeRunning && !blnIsProcessCompleted)
                            {
                                Console.WriteLine("Skipping item with title '" + sourceItem.Title + "' because its process is not yet complete...");

                                if (blnCreateArchiveXml)
                                {
                                    logger.Info("Process not complete yet.");
                                    ArchiveOperationHelper.AppendChild(new ArchiveRecord(string.Empty, sourceItem.Title,
                                                                                         sourceItem.UniqueId.ToString(),
                                                                                         false,
                                                                                         rm.GetString(
                                                                                             "svadm.Archive.ProcessIncomplete"),
                                                                                         blnIsProcessCompleted),
                                                                       strArchiveHistoryPath);
                                }
                                continue;
                            }
                            Console.WriteLine("Processing item with title '" + sourceItem.Title + "'...");

                            // The reference ID is read before export and is later handed to the
                            // workflow deleter for this item.
                            string referenceId = SVUtility.GetReferenceId(sourceItem);
                            logger.Info("Going to create MHT file.");
                            string tempMHTFile = this.CreateAnMhtFile(theSource, sourceItem);

                            logger.Info("Got mht file.");
                            if ((null != tempMHTFile) && (tempMHTFile.Length > 0))
                            {
                                FileInfo tempMHTFileInfo = new FileInfo(tempMHTFile);
                                byte[] fileContent = new byte[tempMHTFileInfo.Length];
                                FileStream theStream = tempMHTFileInfo.OpenRead();
                                theStream.Read(fileContent, 0, fileContent.Length);
                                theStream.Close();

                                // Destination names come from the cleaned item title, so items
                                // with equal titles compete for the same name in _destfolder.
                                String fileName = SVUtility.ReplaceIllegalCharacters(sourceItem.Title);
                                string destinationFile = Path.Combine(_destfolder, fileName + ".mht");

                                // The counter grows until a free name is found, for example
                                // Invoice.mht, then Invoice(1).mht, then Invoice(2).mht. The
                                // counter restarts at 1 for every item.
                                int nameExtension = 1;
                                while (File.Exists(destinationFile))
                                {
                                    destinationFile = Path.Combine(_destfolder, fileName + "(" + nameExtension++ + ").mht");
                                }
                                logger.Info("Writing file with name:" + destinationFile);
                                SVUtility.WriteFileBinary(destinationFile, fileContent);
                                logger.Info("Wrote the file.");

                            }

                            // Only completed items with a written file are queued; deletion is deferred until after
                            // the loop so the collection being enumerated is not changed.
                            if (blnIsProcessCompleted && (null != tempMHTFile) && (tempMHTFile.Length > 0))
                            {
                                logger.Info("Adding item deleter.");
                                itemsToDelete.Add(new ItemDeleterFormExImpl(sourceItem));
                                logger.Info("Adding workflow deleter.");
                                workflowStatesToDelete.Add(new WorkflowDeleterDefaultImpl(this, referenceId));
                            }

                            if (blnCreateArchiveXml)
                            {
                                logger.Info("Archiving success.");
                                ArchiveOperationHelper.AppendChild(new ArchiveRecord(string.Empty, sourceItem.Title,
                                    sourceItem.UniqueId.ToString(),
                                    true, string.Empty,
                                    blnIsProcessCompleted), strArchiveHistoryPath);
                            }

                            // Reached for exported items and also for items whose export returned
                            // no file. Skipped incomplete items and failed items are not counted,
                            // so this can differ from the number of .mht files written.
                            totalItems++;
                        }
                        catch (Exception ex)
                        {
                            // A failure on one item is logged and recorded as not archived, and
                            // the loop moves on, so one bad item does not end the run or the
                            // queued deletions.
                            logger.Error("Got error,:" + ex.StackTrace);
                            if (blnCreateArchiveXml)
                            {
                                ArchiveOperationHelper.AppendChild(new ArchiveRecord(string.Empty,
                                    sourceItem.Title,
                                    sourceItem.UniqueId.ToString(),
                                    false,
                                    ex.Message,
                                    blnIsProcessCompleted), strArchiveHistoryPath);
                            }
                        }
                    }

                    // Each item deleter works against theSource, and the list is saved once with
                    // Update after all of them have run.
                    if (this._delete)
                    {
                        logger.Info("Going to use item deleters for deleting.");
                        for (int i = 0, n = itemsToDelete.Count; i < n; i++)
                        {
                            ((ItemDeleter)itemsToDelete[i]).DeleteItem(theSource);
                        }
                        theSource.Update();
                    }

                    // Workflow deleters use wfContext from the wrapper opened above, so they must
                    // run inside that using block.
                    if (this._deleteWorkflow)
                    {
                        logger.Info("going to use workflow deleters for deleting.");
                        for (int i = 0, n = workflowStatesToDelete.Count; i < n; i++)
                        {
                            ((WorkflowDeleter)workflowStatesToDelete[i]).DeleteWorkflow(wfContext);
                        }
                    }

                    string sCompleteMessage = string.Format(rm.GetString("svadm.Archive.Info"), itemsArchived, totalItems.ToString());
                    Console.WriteLine(sCompleteMessage);

                    // When no history file was created, the path printed here is an empty string.
                    Console.WriteLine(string.Format(rm.GetString("svadm.Archive.ArchiveLocationMessage"), strArchiveHistoryPath));
                }
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Delete only operation
        /// </summary>
        private void HandleDeleteOnlyOperation()
        {
            trace_logger.Entering();
            // The file is expected to have a first element named parent that carries SourceSite
            // and SourceLibraryID. Each of its child elements describes one item with IsArchived,
            // FileName, Title, ItemID and IsProcessCompleted attributes.
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(strArchivingDetailsFilePath);
            logger.Info("Loading file from:" + strArchivingDetailsFilePath);
            XmlNode archiveNode = xmlDoc.GetElementsByTagName("parent")[0];
            String strSourceSite = archiveNode.Attributes["SourceSite"].Value;
            String strSourceSiteLibrary = archiveNode.Attributes["SourceLibraryID"].Value;

            int totalitems = 0, totaldeleted = 0;
            // The site comes from the file rather than from the constructor's site argument. The
            // list is looked up by its GUID, so it is found even if its title changed.
            using (SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(strSourceSite))
            {
                SPSite _site = siteWebPair.Site;
                SPWeb _web = siteWebPair.Web;

                _web.AllowUnsafeUpdates = true;
                SPList theSource = _web.Lists[new Guid(strSourceSiteLibrary)];

                // Only skipped and failed items are appended to this deletion history file;
                // successful deletions are only counted.
                string strDeletiondetailsFile = ArchiveOperationHelper.CreateArchiveHistoryDeletionFile(strArchivingDetailsFilePath);
                logger.Info("Created deletion history file at:" + strDeletiondetailsFile);

                foreach (XmlNode itemNode in archiveNode.ChildNodes)
                {
                    bool blnIsArchived = false;
                    // totalitems counts every child node, including entries later skipped as
                    // incomplete or not archived.
                    totalitems++;
                    // TryParse leaves false when the text is not a boolean, so such an entry is
                    // treated as not archived.
                    bool.TryParse(itemNode.Attributes["IsArchived"].Value, out blnIsArchived);
                    string strFileName = itemNode.Attributes["FileName"].Value;
                    string strTitle = itemNode.Attributes["Title"].Value;
                    logger.Info("FileName:" + strFileName + " Title is:" + strTitle);
                    Guid strItemID = new Guid(itemNode.Attributes["ItemID"].Value.ToString());
                    bool blnIsProcessCompleted = false;


                    // An unparsable IsProcessCompleted value also stays false, so that entry is
                    // recorded as incomplete and skipped.
                    bool.TryParse(itemNode.Attributes["IsProcessCompleted"].Value, out blnIsProcessCompleted);

                    if (!blnIsProcessCompleted)
                    {

                        logger.Info("Process not completed.");
                        ArchiveOperationHelper.AppendChild(new ArchiveRecord(strFileName, strTitle, strItemID.ToString(),

                            blnIsArchived,
                            rm.GetString("svadm.Archive.ProcessIncomplete"), blnIsProcessCompleted),
                            strDeletiondetailsFile);
                        continue;
                    }

                    // Completed entries that were not archived are neither deleted nor recorded in
                    // the deletion file.
                    if (blnIsArchived)
                    {
                        logger.Info("Archiving done.");
                        try
                        {
                            SPListItem theListItem = theSource.GetItemByUniqueId(strItemID);
                            Console.WriteLine(rm.GetString("svadm.Archive.ItemProcessingMessage") + theListItem.Title);
                            // Workflow data is removed before the item itself, while theListItem
                            // still supplies its reference ID. A new context wrapper is opened and
                            // disposed for each item.
                            if (_deleteWorkflow)
                            {
                                logger.Info("Going to delete workflow data");
                                SVConfigurationContext context = new SVConfigurationContext(_web);
                                using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(context))
                                {
                                    WFContext wfContext = contextWrapper.GetContext();
                                    this.DeleteWorkflows(wfContext, SVUtility.GetReferenceId(theListItem));
                                    logger.Info("Delete workflow data successfully.");
                                }
                            }

                            if (_delete)
                            {
                                logger.Info("Going to delete item.");
                                theListItem.Delete();
                                logger.Info("Deleted item successfully.");
                            }
                            // An item counts as deleted when either flag is set and no exception
                            // was thrown earlier in the try.
                            if (_delete || _deleteWorkflow)
                                totaldeleted++;
                        }
                        catch (Exception ex)
                        {
                            // The error goes to the deletion history file with the original
                            // archived and completed flags, and processing continues with the next
                            // entry.
                            logger.Error("Got error:" + ex.StackTrace);
                            ArchiveOperationHelper.AppendChild(new ArchiveRecord(strFileName,
                                strTitle, strItemID.ToString(), blnIsArchived,
                                ex.Message,
                                blnIsProcessCompleted), strDeletiondetailsFile);

                        }
                        // The running totals are printed after every archived entry, not once at
                        // the end of the file.
                        Console.WriteLine(string.Format(rm.GetString("svadm.Archive.DeletionSummaryMessage"), totalitems, totaldeleted));
                        Console.WriteLine(rm.GetString("svadm.Archive.ItemOperationCompleteMessage"));
                    }
                }
                Console.WriteLine(string.Format(rm.GetString("svadm.Archive.DeleteHistoryMessage"), strDeletiondetailsFile));
            }
            trace_logger.Exiting();
        }
        /// <summary>
        /// Execute
        /// </summary>
        public void Execute()
        {
            trace_logger.Entering();

            if (blnIsDeleteOnlyOperation)
            {
                logger.Info("Its a delete only operation.");
                HandleDeleteOnlyOperation();
            }
            else
            {
                logger.Info("Its not delete only operation.");
                HandleArchivingAndLegacyDeletion();
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// CreateAnMhtFile
        /// </summary>
        private String CreateAnMhtFile(SPList list, SPListItem item)
        {
            trace_logger.Entering();
            String destination_name = "";
            String siteurl = list.ParentWeb.Url;
            // The reference ID joins the list GUID and the item's integer ID with a semicolon, for
            // example a list GUID followed by ";42".
            String reference_id = (list.ID).ToString() + ";" + item.ID.ToString();

            String data = null;
            String stylesheet_file_name = null;
            SVConfigurationContext context = new SVConfigurationContext(siteurl);
            // The wrapper is disposed in finally, so it is released even when GetXml throws. The
            // configuration context is still used afterwards for the stylesheet lookup.
            ContextWrapper contextWrapper = SVUtility.GetContextWrapper(context);
            try
            {
                WFContext wfContext = contextWrapper.GetContext();
                IWorkflowXmlDataSource ds = (IWorkflowXmlDataSource)InstanceFactory.GetInstance().GetClassInstance(typeof(IWorkflowXmlDataSource));

                // Requests one XML document holding the item's form data, data fields, process,
                // process history, attachments and user data.
                data = ds.GetXml(wfContext, reference_id, null, null, WorkflowXmlDataSourceReturnType.FormData | WorkflowXmlDataSourceReturnType.DataFields |
                                                        WorkflowXmlDataSourceReturnType.Process | WorkflowXmlDataSourceReturnType.ProcessHistory |
                                                        WorkflowXmlDataSourceReturnType.ProcessAttachments |
                                                        WorkflowXmlDataSourceReturnType.ProcessUserData |
                                                        WorkflowXmlDataSourceReturnType.ProcessUserData, context.svDT);
            }
            finally
            {
                if (contextWrapper != null)
                {
                    contextWrapper.Dispose();
                }
            }

            // The stylesheet is resolved only when XML came back. Otherwise data and
            // stylesheet_file_name both stay null and are passed to the packager that way.
            if (null != data && data.Length > 0)
            {
                IConfigurationFactory _factory =
                    (IConfigurationFactory)
                    InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));

                IConfiguration configuration = _factory.GetConfiguration(context);
                String dir = configuration.GetValue("ZenteVexConfigDirectory",
                                                    "\\Program Files\\ZenteVex\\config");

                stylesheet_file_name = SVUtility.GetUICultureFilename(configuration.GetValue("ProcessControlXsl",
                                                                        "ZenteVexProcessControl.xsl"));

                stylesheet_file_name = SVUtility.MakePath(dir, stylesheet_file_name);
            }

            // destination_name is empty, so the packager picks where its main file is created and
            // the method moves it afterwards.
            IFormPackager packager = FormPackagerFactory.GetInstance().GetFormPackager("mhtml");
            FormPackagerResults resultFile = packager.CreatePackageFromListItem(siteurl,
                reference_id, data,
                stylesheet_file_name,
                destination_name,
                true, true, true, true);

            String strFileName = null;
            // A null result or an empty MainFile makes the method return null, which the caller
            // treats as nothing to copy or delete.
            if ((null != resultFile) && (null != resultFile.MainFile) &&
                (resultFile.MainFile.Length > 0))
            {
                String tempFileName = resultFile.MainFile;

                DirectoryInfo tempDirInfo = new DirectoryInfo(Path.GetTempPath());
                // Each call moves the package into its own GUID-named temp subdirectory, so two
                // items with the same title do not collide there.
                DirectoryInfo destDirInfo = tempDirInfo.CreateSubdirectory(Guid.NewGuid().ToString());

                FileInfo destMHTFileInfo = new FileInfo(tempFileName);

                String fileName = item.Title;
                fileName = SVUtility.ReplaceIllegalCharacters(fileName);

                // The file name is the cleaned title plus the packager's default extension.
                strFileName = destDirInfo.FullName + @"\" + fileName + "." + packager.GetDefaultExt();
                destMHTFileInfo.MoveTo(strFileName);

            }
            trace_logger.Exiting();
            return strFileName;
        }

        /// <summary>
        /// isProcessCompleted
        /// </summary>
        private bool isProcessCompleted(SPListItem sourceItem, String siteURL)
        {
            trace_logger.Entering();
            // Starts as completed, so an item with no recorded workflow process counts as finished
            // and can be archived and deleted.
            bool processCompleted = true;
            using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(siteURL))
            {
                WFContext context = contextWrapper.GetContext();
                context.getContainer();

                string referenceId = SVUtility.GetReferenceId(sourceItem);
                DataTable processTable = WFProcessHelper.queryByReferenceId(context, referenceId, true);
                if (processTable.Rows.Count > 0)
                {
                    // Only the first returned row is checked. Running or Blocked means incomplete,
                    // and any other status code counts as complete.
                    DataRow theProcess = processTable.Rows[0];
                    int status = (int)theProcess["ProcessStatusCode"];
                    if (status == (int)WFProcessState.Running || status == (int)WFProcessState.Blocked)
                    {
                        processCompleted = false;
                    }
                }
            }
            trace_logger.Exiting();
            return processCompleted;
        }
    }
}

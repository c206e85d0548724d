/*
 * Copies chosen items of a source SharePoint list to a destination list on another site, version
 * by version. Both webs are opened and the source list type is checked. Missing destination fields
 * can be created, and items are picked either by a single item id or by a date-range query. Each
 * item goes to CopyFiles, which appends to two shared lists of item and workflow deleters. Those
 * deleters run only after the loop has finished, and only when the matching delete flag is set. An
 * optional history file gets one record per item, and the GetHistory overloads render workflow
 * process XML through the history stylesheet.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Web;
using Microsoft.SharePoint;
using ZenteVex.Core;
using ZenteVex.Model;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;

namespace ZenteVex.Admin.Operation
{
    /// <summary>
    /// The archiving pass of the archive operation: copies the library's documents, version by
    /// version, to the destination list and queues the deletions.
    /// </summary>
    public partial class OperationArchiveImpl
    {
        /// <summary>
        /// Compared with the source list's base template cast to int. A list with this template
        /// keeps its workflow processes; any other list must be a plain document library.
        /// </summary>
        private const int ProcessControlledLibraryTemplateId = 32109;

        /// <summary>
        /// Archives the items of the source library selected by item id or date range into the
        /// destination list. A process-controlled library keeps its workflow versions; a plain
        /// document library is copied whole. Deletions run after every item was handled.
        /// </summary>
        private void HandleArchivingAndLegacyDeletion()
        {
            trace_logger.Entering();
            // Both pairs are disposed by the using blocks when the method returns or throws.
            using (SiteWebPair sourcePair = SVCoreUtility.GetSiteWebPair(this._site))
            using (SiteWebPair destPair = SVCoreUtility.GetSiteWebPair(this._destsite))
            {
                SPWeb sourceWeb = sourcePair.Web;
                SPWeb destWeb = destPair.Web;
                // Lets the copies, deletions and list update below write without SharePoint's
                // request validation. The flag stays set until the webs are disposed.
                sourceWeb.AllowUnsafeUpdates = true;
                destWeb.AllowUnsafeUpdates = true;
                SPList theSource = sourceWeb.Lists[this._list];
                SPList theDest = destWeb.Lists[this._destlist];

                // A plain document library passes the inner check and sets the flag. Any other
                // template, such as a custom list, throws with the localized invalid-type message
                // before anything is copied.
                if ((int)theSource.BaseTemplate != ProcessControlledLibraryTemplateId)
                {
                    if (theSource.BaseTemplate != SPListTemplateType.DocumentLibrary)
                    {
                        throw new Exception(string.Format(rm.GetString("svadm.Archive.InvalidListType"), theSource.BaseTemplate.ToString()));
                    }
                    // This method only ever sets the flag, never clears it. While set, every item
                    // counts as process-completed and no process is marked inactive.
                    this.blnIsValidNonTalberenLibrary = true;
                }

                if (this._createFields)
                {
                    this.CheckDestFields(theSource, theDest);
                }

                SVConfigurationContext context = new SVConfigurationContext(sourceWeb);
                SVDateTime svDT = new SVDateTime(sourceWeb);
                using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(context))
                {
                    WFContext wfContext = contextWrapper.GetContext();
                    IConfigurationFactory factory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
                    IConfiguration configuration = factory.GetConfiguration(context);
                    // The stylesheet lookup is scoped by site, web and list ids. Its name is made
                    // culture-specific before it is joined to the configured directory.
                    string dir = configuration.GetValue("ZenteVexConfigDirectory", "\\Program Files\\ZenteVex\\config");
                    string historyXsl = configuration.GetValue("ArchiveHistoryXsl", "ZenteVexArchiveHistory.xsl", sourcePair.Site.ID.ToString(), sourceWeb.ID.ToString(), theSource.ID.ToString());
                    historyXsl = SVUtility.MakePath(dir, SVUtility.GetUICultureFilename(historyXsl));

                    string strArchiveHistoryPath = string.Empty;
                    if (blnCreateArchiveXml)
                    {
                        // The history file goes under the entry assembly's directory for a console
                        // run, or under the web application's root when an HTTP context exists.
                        string directory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                        if (HttpContext.Current != null)
                        {
                            directory = HttpRuntime.AppDomainAppPath;
                        }
                        strArchiveHistoryPath = ArchiveOperationHelper.CreateArchiveHistoryFile(
                            theSource.ID.ToString(), theDest.ID.ToString(), directory,
                            this._site, this._list, this._destsite, this._destlist,
                            this.blnIsValidNonTalberenLibrary);
                    }

                    ICollection itemsToArchive;
                    // A nonzero id selects just that item. GetItemById throws ArgumentException
                    // for an unknown id, which is swallowed, so the loop sees no items and the
                    // summary reports zero.
                    if (0 != this._listItemId)
                    {
                        ArrayList items = new ArrayList();
                        try
                        {
                            items.Add(theSource.GetItemById(this._listItemId));
                        }
                        catch (ArgumentException)
                        {
                        }
                        itemsToArchive = items;
                    }
                    else
                    {
                        // At most intRowLimit rows are returned. Without an end date the query has
                        // no filter and no recursive scope, so only items in the root folder are
                        // read.
                        SPQuery qry = new SPQuery();
                        qry.RowLimit = Convert.ToUInt32(intRowLimit);
                        if (this._endDate != DateTime.MinValue)
                        {
                            // The range is inclusive on both ends, on the field named by
                            // strSPQueryOrderByParameter. Dates are written in the sortable "s"
                            // form yyyy-MM-ddTHH:mm:ss with the time compared.
                            qry.Query = "<Where><And><Geq><FieldRef Name='" + strSPQueryOrderByParameter + "' />" +
                                "<Value Type='DateTime' IncludeTimeValue='true'>" + this._startDate.ToString("s") + "</Value></Geq>" +
                                "<Leq><FieldRef Name='" + strSPQueryOrderByParameter + "' />" +
                                "<Value Type='DateTime' IncludeTimeValue='true'>" + this._endDate.ToString("s") + "</Value></Leq></And></Where>";
                            qry.ViewAttributes = "Scope=\"Recursive\"";
                        }
                        itemsToArchive = theSource.GetItems(qry);
                    }

                    // CopyFiles fills these lists for each item; nothing is deleted while items
                    // are still being copied.
                    ArrayList itemDeleters = new ArrayList();
                    ArrayList workflowDeleters = new ArrayList();
                    int totalItems = 0;
                    foreach (SPListItem sourceItem in itemsToArchive)
                    {
                        bool blnIsProcessCompleted = false;
                        // Items with no file, such as folders or plain list items, are recorded
                        // with an empty file name.
                        string fileName = sourceItem.File != null ? sourceItem.File.Name : string.Empty;
                        try
                        {
                            // The short-circuit skips the workflow lookup entirely for a plain
                            // library.
                            blnIsProcessCompleted = this.blnIsValidNonTalberenLibrary || this.isProcessCompleted(sourceItem, sourceWeb.Url);
                            // Running items are skipped only when _includeRunning is false. They
                            // are logged as incomplete and not counted.
                            if (!_includeRunning && !blnIsProcessCompleted)
                            {
                                Console.WriteLine("Skipping item with title '" + sourceItem.Title + "' because its process is not yet complete...");
                                if (blnCreateArchiveXml)
                                {
                                    ArchiveOperationHelper.AppendChild(new ArchiveRecord(fileName, sourceItem.Title, sourceItem.UniqueId.ToString(), false,
                                        rm.GetString("svadm.Archive.ProcessIncomplete"), blnIsProcessCompleted), strArchiveHistoryPath);
                                }
                                continue;
                            }
                            Console.WriteLine("Processing item with title '" + sourceItem.Title + "'...");
                            // Returns the versions that were copied, which are stored in the
                            // history record. Deleters for this item are appended to the shared
                            // lists.
                            ArrayList versionsArchived = this.CopyFiles(wfContext, destWeb, theDest.RootFolder, sourceWeb, sourceItem,
                                itemDeleters, workflowDeleters, historyXsl, blnIsProcessCompleted);
                            // Kept workflow data no longer counts as active once its item is archived.
                            if (!this._deleteWorkflow && !this.blnIsValidNonTalberenLibrary)
                            {
                                this.MarkProcessInActive(sourceItem, sourceWeb.Url, svDT);
                            }
                            if (blnCreateArchiveXml)
                            {
                                ArchiveOperationHelper.AppendChild(new ArchiveRecord(fileName, sourceItem.Title, sourceItem.UniqueId.ToString(), true,
                                    string.Empty, blnIsProcessCompleted, versionsArchived), strArchiveHistoryPath);
                            }
                            // Counts only items copied without error. Skipped and failed items are
                            // still part of itemsToArchive.Count, so the summary might read 10
                            // selected and 7 archived.
                            totalItems++;
                        }
                        catch (Exception ex)
                        {
                            // A failure affects only this item; it is logged and recorded, and the
                            // loop goes on with the next one.
                            logger.Error("Exception thrown (continuing): {0}", ex.ToString());
                            if (blnCreateArchiveXml)
                            {
                                ArchiveOperationHelper.AppendChild(new ArchiveRecord(fileName, sourceItem.Title, sourceItem.UniqueId.ToString(), false,
                                    ex.Message, blnIsProcessCompleted), strArchiveHistoryPath);
                            }
                        }
                    }

                    // Items are removed in queue order, and the source list is updated once
                    // afterwards.
                    if (this._delete)
                    {
                        for (int i = 0, n = itemDeleters.Count; i < n; i++)
                        {
                            ((ItemDeleter)itemDeleters[i]).DeleteItem(theSource);
                        }
                        theSource.Update();
                    }
                    // Workflow deletion depends only on _deleteWorkflow, so it can run even when
                    // the items themselves are kept.
                    if (this._deleteWorkflow)
                    {
                        for (int i = 0, n = workflowDeleters.Count; i < n; i++)
                        {
                            ((WorkflowDeleter)workflowDeleters[i]).DeleteWorkflow(wfContext);
                        }
                    }

                    // Reports the selected count against the archived count.
                    Console.WriteLine(string.Format(rm.GetString("svadm.Archive.Info"), itemsToArchive.Count, totalItems));
                    if (blnCreateArchiveXml)
                    {
                        Console.WriteLine(string.Format(rm.GetString("svadm.Archive.ArchiveLocationMessage"), strArchiveHistoryPath));
                    }
                }
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// The workflow history of one version of the item (its processes with that second
        /// reference id), rendered through the history stylesheet.
        /// </summary>
        private string GetHistory(WFContext theContext, string theHistoryXslFilename, string theReferenceId, string theVersion, SVDateTime svDT)
        {
            // The data source is resolved from the instance factory on each call. Passing
            // theVersion limits the process data to that version of the reference.
            IWorkflowXmlDataSource source = (IWorkflowXmlDataSource)InstanceFactory.GetInstance().GetClassInstance(typeof(IWorkflowXmlDataSource));
            string xml = source.GetProcessDataXml(theContext, theReferenceId, theVersion, null, null,
                new WorkflowXmlDataSourceReturnType[] { WorkflowXmlDataSourceReturnType.All }, svDT);
            return ZenteVex.Plugin.XslTransformationHelper.TransformToString(xml, theHistoryXslFilename);
        }

        /// <summary>
        /// The workflow history of every version of the item.
        /// </summary>
        private string GetHistory(WFContext theContext, string theHistoryXslFilename, string theReferenceId, SVDateTime svDT)
        {
            // Same as the other overload, but with no version argument, so processes of every
            // version of the reference are included.
            IWorkflowXmlDataSource source = (IWorkflowXmlDataSource)InstanceFactory.GetInstance().GetClassInstance(typeof(IWorkflowXmlDataSource));
            string xml = source.GetProcessDataXml(theContext, theReferenceId, null, null,
                new WorkflowXmlDataSourceReturnType[] { WorkflowXmlDataSourceReturnType.All }, svDT);
            return ZenteVex.Plugin.XslTransformationHelper.TransformToString(xml, theHistoryXslFilename);
        }
    }
}

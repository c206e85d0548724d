/*
 * Adapts a SharePoint file that is routed through a workflow process to the routable item model.
 * The file constructor splits the file's library URL to get the item name and directory, builds
 * the item URL from the parent web, and records the parent list's title. The second constructor
 * passes process-definition data unchanged to the base class, for an item that has no running
 * process yet.
 */
using System;
using Microsoft.SharePoint;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;

namespace ZenteVex.SharePoint.Impl
{
    public class DocumentSPImpl : RoutableCommonImpl
    {
        private static SVLogger logger = SVLogManager.GetLogger(typeof(DocumentSPImpl).FullName);
        private static SVLogger trace_logger = SVLogManager.GetLogger(typeof(DocumentSPImpl).FullName + ".Trace");

        public DocumentSPImpl(string theReferenceId, WFProcess theProcess, SPFile theFile, SVConfigurationContext theConfigurationContext)
            : base(theReferenceId, theProcess, theConfigurationContext)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Process: {0}", theProcess);
                logger.Debug("File: {0}", theFile);
            }
            // Only elements 1 and 3 of the parsed URL are used, so the result must have at least
            // four entries or the indexing throws.
            string[] parts = SVUtility.ParseDocumentLibraryFile(theFile.Url);
            this.itemName = parts[1];
            this.directory = parts[3];
            // The list's parent web belongs to whoever opened the list, so it is not disposed here.
            SPWeb web = theFile.Item.ParentList.ParentWeb;
            // The item URL joins the parent web's URL and the file's relative URL with a single
            // slash.
            this.itemUrl = web.Url + "/" + theFile.Url;

            this.listName = theFile.Item.ParentList.Title;
            trace_logger.Exiting();
        }

        public DocumentSPImpl(string theReferenceId, object[] theProcessDefinitions, string theSiteGuid, string theWebGuid, Int64 theProcessDefinitionId, string theCurrentUserName, System.Collections.Hashtable theSelectedUsers, SVConfigurationContext theConfigurationContext)
            : base(theReferenceId, theProcessDefinitions, theSiteGuid, theWebGuid, theProcessDefinitionId, theCurrentUserName, theSelectedUsers, theConfigurationContext)
        {
        }
    }
}

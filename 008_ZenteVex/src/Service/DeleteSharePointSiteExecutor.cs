/*
 * Deletes the SharePoint site at Url under elevated privileges, then completes the requesting
 * workflow assignment unless the requester's own web was among those removed. For a root web,
 * every sub-web is deleted through DeleteWeb and then the whole site collection; any other web is
 * deleted together with its sub-webs. DeleteWeb recurses depth first and returns how many webs it
 * removed. It also sets the shared webDeleted flag when it meets the web whose ID matches the
 * inherited WebId. SiteId, WebId and ListId locate the calling process for the completion step.
 */
using System;
using System.Threading;
using System.Reflection;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;
using ZenteVex.SharePoint.Impl;
using Microsoft.SharePoint;

namespace ZenteVex.Service
{
    public class DeleteSharePointSiteExecutor : ExecutorCommon, IServiceExecutor
    {
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        public override String ToString()
        {
            return base.ToString() + ", URL: " + this.Url + ", SiteId: " + this.siteId;
        }

        private string url;
        private string siteId;
        /// <summary>
        /// Shared by the delegate and DeleteWeb. It is only ever set to true here, and once true it
        /// prevents the completion step.
        /// </summary>
        private bool webDeleted = false;

        public String Url
        {
            get { return url; }
            set { url = value; }
        }

        public String SiteId
        {
            get { return siteId; }
            set { siteId = value; }
        }

        private bool WebDeleted
        {
            get { return webDeleted; }
            set { webDeleted = value; }
        }

        public ServiceExecutorReturn Execute(ServiceExecutorConfig theConfig)
        {
            Microsoft.SharePoint.SPSecurity.CodeToRunElevated elevatedCode = null;

            trace_logger.Entering();

            ServiceExecutorReturn theReturn = null;

            try
            {
                if (elevatedCode == null)
                {
                    elevatedCode = delegate()
                    {
                        logger.Info("About to open SPSite.");
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("URL: {0}, Of site to be deleted", url);
                            logger.Debug("SiteId: {0}, Of calling process", this.siteId);
                            logger.Debug("WebId: {0}, Of calling process", this.WebId);
                        }

                        // The pair opens both the site collection and the web at Url and is
                        // disposed on leaving the block.
                        using (SiteWebPair theSiteWebPair = SVCoreUtility.GetSiteWebPair(url))
                        {
                            Microsoft.SharePoint.SPSite theSite = theSiteWebPair.Site;
                            Microsoft.SharePoint.SPWeb theWeb = theSiteWebPair.Web;

                            if(theWeb.IsRootWeb) {
                                logger.Info("Branch: Deleing top level site!!!");
                                // Counts deleted webs for logging: for a root with two sub-webs,
                                // one of which has one child, the loop adds 2 and 1, and the site
                                // itself brings the total to 4.
                                int i = 0;
                                foreach (SPWeb subWeb in theWeb.Webs)
                                {
                                    i += DeleteWeb(subWeb);
                                }

                                // The root web is never passed to DeleteWeb, so its ID is compared
                                // against WebId here, before the whole site collection is removed.
                                if (!webDeleted && this.WebId != null)
                                {
                                    if (theWeb.ID.ToString().Equals(this.WebId)) {
                                        webDeleted = true;
                                        logger.Info("Requesting process containing site is going to be deleted!!!!");
                                    }
                                }

                                theSite.Delete();

                                theSite.Dispose();
                                i = i + 1;
                                logger.Info("No of sited deleted {0} ", i);                    
                            }
                            else
                            {
                                logger.Info("Branch: Deleing NON top level site!!!");
                                // DeleteWeb removes this web and its whole subtree and returns the
                                // count, such as 1 for a web without sub-webs.
                                int i = DeleteWeb(theWeb);
                                logger.Info("No of sited deleted {0} ", i);                               
                            }
                        }

                        // Both IDs are needed because they are parsed into Guids below; a
                        // malformed string throws a FormatException that ends as an error return.
                        if (!webDeleted && this.siteId != null && this.WebId != null)
                        {
                            logger.Info("Branch: Web for process initiating call is not deleted and webid is not null and siteId is not null. Performing CompleteAssignment"); 
                            using (ContextWrapper theContextWrapper = SVUtility.GetContextWrapper(new Guid(this.siteId), new Guid(this.WebId), new Guid(this.ListId)))
                            {
                                WFContext context = theContextWrapper.GetContext();

                                CompleteAssignment(context, this.ProcessId, this.Tag);
                            }
                        }
                        else
                        {
                            logger.Info("Branch: Web for initiating process DELETED or SiteId is null or WebId is null. Not attempting CompleteAssignment");
                        }

                        // OK is returned even when the completion step was skipped.
                        theReturn = new ServiceExecutorReturn(ServiceExecutorReturnResult.OK);
                    };
                }
                   

                SVCoreUtility.RunWithElevatedPrivileges(elevatedCode);
                
            }
            catch (Exception e)
            {
                logger.Error("Exception thrown: {0}", e.ToString());

                theReturn = new ServiceExecutorReturn(e);
            }

            trace_logger.Exiting();

            return theReturn;
        }

        /// <summary>
        /// Deletes the given web and every web beneath it, children first, so each web has no
        /// sub-webs left when its own Delete runs. Returns 1 plus the counts of all its children
        /// and disposes each web after deleting it.
        /// </summary>
        private int DeleteWeb(SPWeb web)
        {
            trace_logger.Entering();

            int i = 1;
            foreach (SPWeb subWeb in web.Webs)
            {
                i += DeleteWeb(subWeb);
            }

            if (!webDeleted && this.WebId!=null)
            {
                // Guid.ToString() gives the default lowercase, hyphenated form without braces, so
                // WebId must be stored in exactly that form to match.
                if (web.ID.ToString().Equals(this.WebId))
                {
                    webDeleted = true;
                    logger.Info("Requesting process containing site is going to be deleted!!!!");
                }
            }

            logger.Info("Deleting web {0}", web.ToString());
            web.Delete();

            web.Dispose();

            trace_logger.Exiting();

            return i;           
        }
    }

}

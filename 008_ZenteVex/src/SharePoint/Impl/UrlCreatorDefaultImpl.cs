/*
 * Builds URLs that point at the list item a workflow process is bound to. The item is found by the
 * process's reference ID, inside a site and web opened from two GUIDs stored on the process
 * definition. Both public methods do this lookup under elevated privileges and dispose the
 * site/web pair when done. Each passes the URL through a preferred-hostname replacement before
 * returning it.
 */
using System;
using System.Security.Principal;

using ZenteVex.WorkFlow;
using ZenteVex.SVCore;

using Microsoft.SharePoint;

using SVLogManager = ZenteVex.SVCore.SVLogManager;
using SVLogger = ZenteVex.SVCore.SVLogger;

namespace ZenteVex.SharePoint.Impl
{
    public class UrlCreatorDefaultImpl : IUrlCreator
    {
        #region Fields

        /// <summary>
        /// Logger names come from the declaring type via reflection; the "Trace." and "Timer."
        /// prefixes keep those loggers separately configurable.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

        #endregion Fields

        #region Methods

        /// <summary>
        /// Return the url of item bound to a process for access
        /// </summary>
        /// <param name="theContext"></param>
        /// <param name="theAssignment"></param>
        /// <returns></returns>
        public string GetItemUrl(WFContext theContext, WFAssignment theAssignment)
        {
            trace_logger.Entering();
            string theReturn = null;

            // The delegate returns nothing, so the URL leaves it through the captured theReturn
            // variable, which stays null if it is never assigned.
            SVCoreUtility.RunWithElevatedPrivileges(delegate()
            {
                string itemReferenceId_param = theAssignment.getProcess().getReferenceId();

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Reference ID: {0}", itemReferenceId_param);
                }

                // Both definition context values must be GUID strings, or the Guid constructor
                // throws FormatException before any site is opened.
                SiteWebPair theSiteWebPair = SVCoreUtility.GetSiteWebPair
                    (new System.Guid(theAssignment.getProcess().getDefinition().getContext2()), new System.Guid(theAssignment.getProcess().getDefinition().getContext()));

                // The pair is disposed at the end of this block, so the item and its URL must be
                // produced while Site and Web are still open.
                using (theSiteWebPair)
                {
                    SPSite siteCollection = theSiteWebPair.Site;
                    SPWeb web = theSiteWebPair.Web;

                    SPListItem currentItem = SVUtility.GetListItem(itemReferenceId_param, web);
                    // The activity definition is looked up by the assignment's internal tag to
                    // decide which URL form to build.
                    WFActivityDef definition = theAssignment.getProcess().getDefinition().getActivityDef(theAssignment.getInternalTag());

                    // A start activity gets the bare item URL; every other activity type gets a
                    // URL that also carries the assignment ID.
                    if (definition.getType().Equals(WFActivityType.Start))
                    {
                        theReturn = SVUtility.ReplaceWithPreferredHostname(SVUtility.GetItemUrl(currentItem));
                    }
                    else
                    {
                        long assignmentId_param = theAssignment.getId();
                        theReturn = SVUtility.ReplaceWithPreferredHostname(SVUtility.GetItemUrl(currentItem, assignmentId_param));
                    }

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Returning URL: {0}", theReturn);
                    }
                }
            });

            // Exiting is logged only when no exception escapes the elevated call.
            trace_logger.Exiting();

            return theReturn;
        }

        public string GetAssignmentCompletionUrl(WFContext theContext, WFAssignment theAssignment)
        {
            trace_logger.Entering();
            string theReturn = null;

            SVCoreUtility.RunWithElevatedPrivileges(delegate()
            {
                string itemReferenceId_param = theAssignment.getProcess().getReferenceId();

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Reference ID: {0}", itemReferenceId_param);
                }

                SiteWebPair theSiteWebPair = ZenteVex.SVCore.SVCoreUtility.GetSiteWebPair
                    (new System.Guid(theAssignment.getProcess().getDefinition().getContext2()), new System.Guid(theAssignment.getProcess().getDefinition().getContext()));

                using (theSiteWebPair)
                {
                    SPSite siteCollection = theSiteWebPair.Site;
                    SPWeb web = theSiteWebPair.Web;

                    SPListItem currentItem = SVUtility.GetListItem(itemReferenceId_param, web);
                    // Unlike GetItemUrl, there is no activity-type check here; the completion URL
                    // is always built with the assignment ID.
                    string retVal = SVUtility.GetAssignmentCompletionUrl(currentItem, theAssignment.getId());

                    theReturn = SVUtility.ReplaceWithPreferredHostname(retVal);
                }
            });

            trace_logger.Exiting();

            return theReturn;
        }

        #endregion Methods
    }
}

/*
 * Renames a workflow process and, when the current activity is not plug-in synchronous, completes
 * its assignment. Execute works in two phases. First a context built from the configuration
 * context fetches the process and finds its list Guid and web URL. Then a second context opened on
 * that list and URL fetches the process again, sets the new name and stores it. Any exception is
 * logged and returned as the result instead of being thrown.
 */
using System;

using System.Web;
using System.Web.Services;

using System.Reflection;
using System.Resources;

using ZenteVex.Core;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;

using Microsoft.SharePoint;


namespace ZenteVex.Service
{
    /// <summary>
    /// The RenameProcessExecutor
    /// </summary>
    public class RenameProcessExecutor : ExecutorCommon,
                                         IServiceExecutor
    {
        private static SVLogger logger = SVLogManager.GetLogger(
           MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger(
              "Trace." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger(
              "Timer." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// The new process name, set through Name; Execute passes it unchanged to setName,
        /// including null.
        /// </summary>
        private String name;

        ///<summary>
        /// ToString override.
        ///</summary>
        public override string ToString()
        {
            // Appends the name to the base description, for example ", Name: Review".
            return base.ToString() +
                   ", Name: " + this.Name;
        }

        #region Properties

        ///<summary>
        /// The process name.
        ///</summary>
        public String Name
        {
            set
            {
                this.name = value;
            }
            get
            {
                return this.name;
            }
        }
        #endregion Properties

        /// <summary>
        /// Execute the Rename process.
        /// </summary>
        public ServiceExecutorReturn Execute(ServiceExecutorConfig theConfig)
        {
            ServiceExecutorReturn result = null;
            try
            {
                // Declared outside the first using block so that the values found there are still
                // available when the second context is opened.
                String webUrl = null;
                Guid listId = Guid.Empty;

                using (ContextWrapper configContext = SVUtility.GetContextWrapper(theConfig.ConfigurationContext))
                {
                    WFContext context = configContext.GetContext();

                    // Uses svDT from the configuration context both here and in the second fetch
                    // below.
                    WFProcess process = WFProcess.fetch(context, ProcessId, theConfig.ConfigurationContext.svDT);

                    // The process reference id holds the list Guid; a value that cannot be parsed
                    // as a Guid throws, and the catch returns it as the result.
                    ReferenceId refId = new ReferenceId(process.getReferenceId());
                    listId = new Guid(refId.GetListGuid());

                    // The definition's getContext2 and getContext values supply the two Guids, in
                    // that order.
                    using (SiteWebPair siteWeb = SVCoreUtility.GetSiteWebPair(
                            new Guid(process.getDefinition().getContext2()),
                            new Guid(process.getDefinition().getContext())))
                    {
                        SPSite site = siteWeb.Site;
                        SPWeb web = siteWeb.Web;
                        // Only the URL string leaves this block; the site and web are disposed
                        // when it ends.
                        webUrl = web.Url;
                    }
                }

                // A second context is opened on the process's own list and web, and the rename is
                // written through it.
                using (ContextWrapper wrapper = SVUtility.GetContextWrapper(listId, webUrl))
                {
                    WFContext context = wrapper.GetContext();

                    // The process is fetched again through this context, because the first wrapper
                    // has already been disposed.
                    WFProcess process = WFProcess.fetch(context, ProcessId, theConfig.ConfigurationContext.svDT);

                    process.setName(this.name);
                    // store writes the new name through the list context; there is no explicit
                    // commit or rollback call here.
                    process.store(context);

                    // When Tag matches no activity definition, or the activity is plug-in
                    // synchronous, no assignment is completed here, but the result is still OK.
                    WFActivityDef activitydef = process.getDefinition().getActivityDef(this.Tag);
                    if (activitydef != null)
                    {
                        if (!activitydef.getPlugInSync())
                        {
                            this.CompleteAssignment(context, this.ProcessId, this.Tag);
                        }
                    }

                    result = new ServiceExecutorReturn(ServiceExecutorReturnResult.OK);
                }
            }
            catch (Exception ex)
            {
                // Only ex.ToString() is logged, and the exception travels back to the caller
                // inside the return value.
                logger.Error(ex.ToString());
                result = new ServiceExecutorReturn(ex);
            }
            return result;
        }
    }
}

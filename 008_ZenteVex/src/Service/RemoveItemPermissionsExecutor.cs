/*
 * Runs SetItemPermissionsInheritancePlugin for one list item with ForceInheritFromParen set, then
 * completes the workflow assignment. The site, web and list context come from fields inherited
 * from ExecutorCommon. The plugin run and CompleteAssignment share one WFContext, which is
 * committed only if both succeed and rolled back otherwise. Failures never leave Execute as
 * exceptions; they come back inside the ServiceExecutorReturn.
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
using ZenteVex.Plugin;

using Microsoft.SharePoint;


namespace ZenteVex.Service
{
    /// <summary>
    /// The RemoveItemPermissionsExecutor
    /// </summary>
    public class RemoveItemPermissionsExecutor : ExecutorCommon,
                                                 IServiceExecutor
    {
        private static SVLogger logger = SVLogManager.GetLogger(
           MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger(
              "Trace." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger(
              "Timer." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex",
                Assembly.GetExecutingAssembly());

        ///<summary>
        /// Execute the update plugin.
        ///</summary>
        public ServiceExecutorReturn Execute(ServiceExecutorConfig theConfig)
        {
            trace_logger.Entering();
            ServiceExecutorReturn ret = null;
            try
            {
                // The site/web pair is looked up by the concatenation of HostName and Arguments,
                // so together they must form the address that GetSiteWebPair accepts.
                using (SiteWebPair sw = SVCoreUtility.GetSiteWebPair(this.HostName + this.Arguments))
                {
                    SPSite site = sw.Site;
                    SPWeb web = sw.Web;

                    // ListId must be a Guid string; a malformed value makes the Guid constructor
                    // throw, and the outer catch below reports it without any rollback.
                    using (ContextWrapper wrapper = SVUtility.GetContextWrapper(site.ID, web.ID, new Guid(this.ListId)))
                    {
                        WFContext context = wrapper.GetContext();
                        try
                        {

                            // Every field is copied from this executor before OnWorkFlowEvent
                            // runs, so the plugin acts on the same process, item and list that
                            // this entry names.
                            SetItemPermissionsInheritancePlugin plugin = new SetItemPermissionsInheritancePlugin();
                            plugin.processId = this.ProcessId;
                            plugin.arguments = this.Arguments;
                            plugin.hostName = this.HostName;
                            plugin.relativeURL = this.RelativeUrl;
                            plugin.listName = this.ListName;
                            plugin.listId = this.ListId;
                            plugin.itemId = this.ItemId;

                            // ForceInheritFromParen is set to true before the plugin runs.
                            plugin.ForceInheritFromParen = true;

                            plugin.OnWorkFlowEvent();

                            ret = new ServiceExecutorReturn(ServiceExecutorReturnResult.OK);
                            // Runs before commitTransaction, so any work it does through context
                            // is covered by that commit or by the rollback below.
                            this.CompleteAssignment(context, ProcessId, Tag);
                            context.commitTransaction();
                        }
                        catch (Exception ex)
                        {
                            // Any failure in the plugin, the assignment or the commit ends up
                            // here, and the exception is returned rather than rethrown.
                            context.rollBackTransaction();
                            logger.Error("Exception thrown - rolling back: {0}", ex.ToString());
                            ret = new ServiceExecutorReturn(ex);
                        }
                    }
                }
            }
            catch (Exception ex2)
            {
                // Catches failures that happen before the inner try, such as opening the site, web
                // or context, where there is no transaction to roll back.
                logger.Error("Exception thrown: {0}", ex2.ToString());
                ret = new ServiceExecutorReturn(ex2);
            }
            // Reached on every path, because both catch blocks turn the exception into the return
            // value.
            trace_logger.Exiting();
            return ret;
        }
    }
}

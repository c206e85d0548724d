/*
 * Produces workflow history markup as a graphic for a process. The constructor only stores display
 * settings. GetMarkup turns those settings into a packager directive and resolves a packager
 * factory from InstanceFactory. It then has a packager built for the users of the process's web
 * produce HTML and JavaScript, which it wraps in HistoryMarkupGeneratorResults.
 */
using System;
using System.Drawing;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using ZenteVex.Core;
using ZenteVex.Package;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;
using RaltaFen.DataAccessLayer;

namespace ZenteVex.Form
{
    public class HistoryMarkupGeneratorGraphicImpl : IHistoryMarkupGenerator
    {
        private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Handed to the factory each time a packager is built.
        /// </summary>
        private SVConfigurationContext configurationContext;

        private bool highlightActiveTask;
        private bool showHistoryInTooltips;
        private bool showHistoryInLightBox;

        /// <summary>
        /// Passed unchanged to the directive, as are the size, URL and binding below.
        /// </summary>
        private int graphicType;

        private Size requestedSize;
        private string graphicUrl;
        private string binding;

        public HistoryMarkupGeneratorGraphicImpl(
            SVConfigurationContext theConfigurationContext,
            bool theHighlightActiveTask,
            bool theShowHistoryInTooltips,
            bool theShowHistoryInLightBox,
            int theGraphicType,
            Size theRequestedSize,
            string theGraphicUrl,
            string theBinding
            )
        {
            trace_logger.Entering();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Configuration Context: {0}", theConfigurationContext);
                logger.Debug("Highlight Active Task: {0}", theHighlightActiveTask);
                logger.Debug("Show History in Tooltips: {0}", theShowHistoryInTooltips);
                logger.Debug("Show History in Lightbox: {0}", theShowHistoryInLightBox);
                logger.Debug("Graphic Type: {0}", theGraphicType);
                logger.Debug("Graphic Url: {0}", theGraphicUrl);
                logger.Debug("Binding: {0}", theBinding);
            }

            this.configurationContext = theConfigurationContext;
            this.highlightActiveTask = theHighlightActiveTask;
            this.showHistoryInTooltips = theShowHistoryInTooltips;
            this.showHistoryInLightBox = theShowHistoryInLightBox;
            this.graphicType = theGraphicType;
            this.graphicUrl = theGraphicUrl;
            this.requestedSize = theRequestedSize;
            this.binding = theBinding;

            trace_logger.Exiting();
        }

        
        /// <summary>
        /// Returns null for a null process; otherwise returns a result wrapping the packager's
        /// output.
        /// </summary>
        public HistoryMarkupGeneratorResults GetMarkup(WFContext theContext, WFProcess theProcess)
        {
            trace_logger.Entering();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Process: {0}", theProcess);
            }

            HistoryMarkupGeneratorResults returner = null;

            if (theProcess != null)
            {

                // The factory implementation is resolved at run time by its interface type.
                IWorkflowGraphicPackagerFactory lobjFactory = (IWorkflowGraphicPackagerFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IWorkflowGraphicPackagerFactory));
                // The directive takes binding first and the requested size before the graphic URL,
                // which differs from the constructor's parameter order.
                WorkflowGraphicPackagerFactoryDirective lobjDirective = new WorkflowGraphicPackagerFactoryDirective(
                    binding,
                    highlightActiveTask,
                    showHistoryInTooltips,
                    showHistoryInLightBox,
                    graphicType,
                    requestedSize,
                    graphicUrl);
                
                // The site and web are opened inside the impersonator's scope. The nested using
                // blocks dispose the site/web pair before the impersonator.
                using (System.IDisposable mobjSharePointImpersonator2 = SVUtility.GetSharePointImpersonator())
                {
                    // The definition's getContext2 and getContext strings must parse as Guids;
                    // otherwise the Guid constructor throws FormatException.
                    using (SiteWebPair lobjSiteWebPair = SVCoreUtility.GetSiteWebPair(new Guid(theProcess.getDefinition().getContext2()), new Guid(theProcess.getDefinition().getContext())))
                    {
                        SPSite lobjSite = lobjSiteWebPair.Site;
                        SPWeb lobjWeb = lobjSiteWebPair.Web;

                        // The users of that web are passed to the packager.
                        SVUserCollection lobjPrincipalCollection = SVUtility.GetUserCollection(lobjWeb, true);

                        IWorkflowGraphicPackager lobjPackager = lobjFactory.GetPackager(
                            configurationContext,
                            lobjPrincipalCollection,
                            lobjDirective);

                        WorkflowGraphicPackagerResults lobjResult =
                            lobjPackager.GetMarkup(
                                theContext,
                                theProcess);

                        // Only the packager's Html and Javascript are carried into the result.
                        returner =
                            new HistoryMarkupGeneratorResults(lobjResult.Html, lobjResult.Javascript);
                    }
                }
            }

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Return: {0}", returner);
            }

            trace_logger.Exiting();

            return returner;
        }
    }
}

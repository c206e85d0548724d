/*
 * Queues a deferred service entry for the Talberen Autopost executor instead of doing the work
 * inline. The parameterless OnWorkFlowEvent reads the current activity's plug-in sync value from
 * the workflow process. It then writes that value, with the item, list, process, assignment and
 * argument details, into an XML execution definition. That definition goes to
 * WFPluginUtil.InsertServiceEntryEnsuringSanity together with the executor's type name. The
 * context fields it reads, such as hostName, relativeURL, processId and internalTag, are inherited
 * from PluginCommon and must be set before the call.
 */
using System;
using System.Reflection;
using System.Xml;
using System.IO;
using Microsoft.SharePoint;
using ZenteVex.PluginHelper;
using ZenteVex.WorkFlow;
using ZenteVex.SVCore;

namespace ZenteVex.Plugin
{
    /// <summary>
    /// This plugin queues a Talberen Autopost service entry for the current
    /// workflow step, handing over the item, process and assignment details
    /// together with the passed arguments.
    /// </summary>
    public class TalberenAutopostPlugin : PluginCommon, IWFPluginAction
    {
        /// <summary>
        /// The XML overload does nothing and reports success; all work happens in the parameterless
        /// overload below.
        /// </summary>
        public override bool OnWorkFlowEvent(string theXml) 
        {
            return true;
        }

        public bool OnWorkFlowEvent() 
        { 
            trace_logger.Entering();

            // Declared outside the using block so the activity definition is still reachable after
            // the site and web are disposed; its plug-in sync value is written into the XML
            // further down.
            WFActivityDef definition = null;

            // Site.
            using (SiteWebPair wrapper = SVCoreUtility.GetSiteWebPair(hostName + relativeURL))
            {

                // Site and Web.
                SPWeb web = wrapper.Web;

                SVDateTime time = new SVDateTime(web);
                
                SVConfigurationContext ctx = new SVConfigurationContext(web);

                // Workflow Context.
                WFContext wfContext = GetContext(web.Url);

                // Fetch process and definition
                WFProcess process = WFProcess.fetch(wfContext, processId, time);
                WFProcessDef processDef = process.getDefinition();

                // internalTag picks the activity definition for the step this plugin is running
                // in.
                definition = processDef.getActivityDef(internalTag);
            }

            // Parse the passed information.
            ParseArguments(this.arguments, true);

            // Captured before the XML is built and passed as the first argument when the entry is
            // queued.
            DateTime start = DateTime.Now;

            // The definition is built in memory, so writer.ToString() below yields the complete
            // document only after Close has flushed the XmlTextWriter.
            StringWriter writer = new StringWriter();
            XmlTextWriter execdef = new XmlTextWriter(writer);
            execdef.WriteStartDocument();
            execdef.WriteStartElement("TalberenAutopostExecutor");
            execdef.WriteAttributeString("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
            execdef.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
            execdef.WriteElementString("HostName", hostName);
            execdef.WriteElementString("ListId", listId);
            execdef.WriteElementString("WebId", webId);
            execdef.WriteElementString("ListName", listName);
            execdef.WriteElementString("RelativeUrl", relativeURL);
            execdef.WriteElementString("ProcessId", processId.ToString());
            execdef.WriteElementString("AssignmentId", assignmentId.ToString());
            execdef.WriteElementString("Tag", internalTag.ToString());
            // The activity definition's plug-in sync value, rendered as text with ToString.
            execdef.WriteElementString("PluginSync", definition.getPlugInSync().ToString());
            execdef.WriteElementString("ItemId", itemId.ToString());
            // Every newly queued entry starts with an attempt count of 0.
            execdef.WriteElementString("Attempts", "0");
            // The raw argument string goes in unparsed; WriteElementString escapes it as text, so
            // any markup inside the arguments does not become child elements.
            execdef.WriteElementString("Arguments", this.arguments);
            execdef.WriteEndElement();
            execdef.WriteEndDocument();
            execdef.Close();

            String plugindef = writer.ToString();

            // Queued under the service name talberenautopost for the executor type
            // ZenteVex.Service.TalberenAutopostExecutor, with the full site URL, process id and
            // tag; the method returns true once this call returns.
            WFPluginUtil.InsertServiceEntryEnsuringSanity(
                start,
                "talberenautopost",
                plugindef,
                SVCoreUtility.ZenteVexAssemblyName,
                "ZenteVex.Service.TalberenAutopostExecutor", hostName + relativeURL, processId, internalTag);

            trace_logger.Exiting();

            return true;
        }

        #region Logging Definitions.

        /// <summary>
        /// Loggers are named after the declaring type, with Trace. and Timer. prefixes for the
        /// tracing and timing channels.
        /// </summary>
        private static readonly SVLogger logger = SVLogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        private static readonly SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        private static readonly SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());

        #endregion
	
        #region Resources

        /// <summary>
        /// Resource strings come from the ZenteVex.Plugin.DalsaLin resources in this assembly.
        /// </summary>
        private static readonly System.Resources.ResourceManager rm =
            new System.Resources.ResourceManager("ZenteVex.Plugin.DalsaLin", Assembly.GetExecutingAssembly());

        #endregion
    }
}

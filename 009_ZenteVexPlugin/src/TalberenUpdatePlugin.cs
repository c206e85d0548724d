/*
 * Queues a deferred service entry for the Talberen Update executor, naming the web service that
 * executor should call. The parameterless OnWorkFlowEvent first tries to read the current
 * activity's plug-in sync value. A failure there is only logged, so the entry is still queued,
 * with an empty sync value. It then takes the webservicename argument and writes it, with the
 * item, list, process and assignment details, into an XML execution definition. That definition
 * goes to WFPluginUtil.InsertServiceEntryEnsuringSanity.
 */
using System;
using System.Reflection;
using System.Xml;
using System.IO;
using System.Collections;
using System.Diagnostics;
using Microsoft.SharePoint;
using ZenteVex.PluginHelper;
using ZenteVex.WorkFlow;
using ZenteVex.SVCore;

namespace ZenteVex.Plugin
{
    /// <summary>
    /// This plugin provides a means of configuring an Update service. You must specify
    /// the Talberen Update webservice under the Update service name argument.
    ///
    /// The associated XML will look like:
    /// 
    ///       <Service Name="talberenupdate"
    ///       Description="This will run a Talberen Web Service Plugin"
    ///       Assembly="DalsaLin"
    ///       Class="ZenteVex.Plugin.TalberenUpdatePlugin"
    ///       Deployable="true" 
    ///       Serialized="true">
    ///
    /// </summary>
    public class TalberenUpdatePlugin : PluginCommon, IWFPluginAction
    {
        /// <summary>
        /// Does nothing and reports success; the work is done by the parameterless overload.
        /// </summary>
        public override bool OnWorkFlowEvent(string theXml) 
        {
            return true;
        }

        public bool OnWorkFlowEvent() 
        { 
            trace_logger.Entering();
            // Stays empty unless the activity definition is read successfully, and is written as
            // the PluginSync element either way.
            String PluginSync = string.Empty;

            // Any exception from opening the site, fetching the process or reading the definition
            // is caught here, so this lookup cannot stop the entry from being queued.
            try
            {
                WFActivityDef definition = null;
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

                    // internalTag picks the activity definition for the step this plugin is
                    // running in.
                    definition = processDef.getActivityDef(internalTag);
                    PluginSync = definition.getPlugInSync().ToString();
                }
            }
            catch( Exception ex)
            {
                // Logged as an error, after which execution carries on with PluginSync still
                // empty.
                logger.Error("Exception thrown(Continue) - Getting process defenition.", ex);
            }

            // Get all the passed information.
            Hashtable arguments = ParseArguments(this.arguments, true);

            // Update service information.
            String WebServiceName = (String)arguments["webservicename"];

            // Start time for the queued entry, taken after the arguments have been parsed.
            DateTime start = DateTime.Now;

            // The XML is built into a StringWriter and read back with ToString only after Close
            // has flushed the XmlTextWriter.
            StringWriter writer = new StringWriter();
            XmlTextWriter execdef = new XmlTextWriter(writer);
            execdef.WriteStartDocument();
            execdef.WriteStartElement("TalberenUpdateExecutor");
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
            // Empty when the definition lookup above failed, otherwise the sync value rendered
            // with ToString.
            execdef.WriteElementString("PluginSync", PluginSync);
            execdef.WriteElementString("ItemId", itemId.ToString());
            // Taken from the parsed arguments under the key webservicename; when that argument is
            // absent, the Hashtable lookup yields null.
            execdef.WriteElementString("WebServiceName", WebServiceName);
            // Unlike the Autopost plugin, no Attempts or raw Arguments elements are written, so
            // the executor receives only the web service name from the arguments.
            execdef.WriteEndElement();
            execdef.WriteEndDocument();
            execdef.Close();

            String plugindef = writer.ToString();

            // Queued under the service name talberenupdate for the executor type
            // ZenteVex.Service.TalberenUpdateExecutor, with the full site URL, process id and tag;
            // the method returns true once this call returns.
            WFPluginUtil.InsertServiceEntryEnsuringSanity(
                start,
                "talberenupdate",
                plugindef,
                SVCoreUtility.ZenteVexAssemblyName,
                "ZenteVex.Service.TalberenUpdateExecutor", hostName + relativeURL, processId, internalTag);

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

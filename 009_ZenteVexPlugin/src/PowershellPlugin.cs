/*
 * Queues a PowerShell step without running anything itself. OnWorkFlowEvent() writes the workflow
 * context (host, relative URL, process, tag, item, list name and ID) and the raw, unparsed
 * arguments string into a PowershellExecutor document. It then passes that document to
 * WFPluginUtil.InsertServiceEntry under "powershell". No SharePoint object is opened and no
 * privileges are elevated.
 */
using System;
using ZenteVex;
using ZenteVex.PluginHelper;
using ZenteVex.SVCore;
using System.Xml;
using Microsoft.SharePoint;
using System.Resources;
using System.Reflection;
using System.Threading;
using System.Web.Services;
using System.IO;

namespace ZenteVex.Plugin
{
    /// <summary>
    /// The class has no access modifier, so it is internal to its assembly, unlike the other plugin
    /// classes here, which are public.
    /// </summary>
    class PowershellPlugin : PluginCommon, IWFPluginAction
    {
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static ResourceManager rm = new ResourceManager("ZenteVex.Plugin.DalsaLin", Assembly.GetExecutingAssembly());

        public bool OnWorkFlowEvent()
        {
            trace_logger.Entering();
            // The entry time is taken before serialization starts and is passed to
            // InsertServiceEntry.
            DateTime theTime = DateTime.Now;

            StringWriter theStringWriter = new StringWriter();
            XmlTextWriter theWriter = new XmlTextWriter(theStringWriter);
            theWriter.WriteStartDocument();
            theWriter.WriteStartElement("PowershellExecutor");
            theWriter.WriteAttributeString("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
            theWriter.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");

            theWriter.WriteElementString("HostName", hostName);
            theWriter.WriteElementString("RelativeUrl", relativeURL);
            theWriter.WriteElementString("ProcessId", processId.ToString());
            theWriter.WriteElementString("Tag", internalTag.ToString());
            theWriter.WriteElementString("ItemId", itemId.ToString());
            theWriter.WriteElementString("ListName", listName);
            theWriter.WriteElementString("ListId", listId);
            // The arguments go through verbatim, unlike the other plugins, which call
            // ParseArguments first. The executor receives the whole string as element text,
            // escaped by the writer.
            theWriter.WriteElementString("Arguments", arguments);

            theWriter.WriteEndElement();
            theWriter.WriteEndDocument();
            // Close flushes the writer before the StringWriter is read.
            theWriter.Close();
            string theXml = theStringWriter.ToString();

            WFPluginUtil.InsertServiceEntry(theTime, "powershell", theXml, SVCoreUtility.ZenteVexAssemblyName,
                "ZenteVex.Service.PowershellExecutor", hostName + relativeURL);
            trace_logger.Exiting();
            return true;
        }
    }
}

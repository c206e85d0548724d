/*
 * Queues a service entry instead of doing work here. OnWorkFlowEvent reads an optional interval
 * argument, which defaults to one minute. It serializes the item's host, list, web, process,
 * assignment, tag and item identifiers with that interval into an XML message whose root is named
 * WaitForChildProcessesExecutor. The message is passed to WFPluginUtil.InsertServiceEntry under
 * the key "waitforchildprocesses", together with the assembly name, that executor's type name and
 * the full site URL.
 */
using System;
using System.Xml;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Resources;
using Microsoft.SharePoint;
using ZenteVex.SVCore;
using ZenteVex.PluginHelper;


namespace ZenteVex.Plugin
{
    public class WaitForChildProcessesPlugin : PluginCommon, ZenteVex.PluginHelper.IWFPluginAction
    {
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        private static ResourceManager rm = new ResourceManager("ZenteVex.Plugin.DalsaLin", Assembly.GetExecutingAssembly());


        /// <summary>
        /// Default constructor
        /// </summary>
        public WaitForChildProcessesPlugin()
        {
        }


        /// <returns>
        /// This method should return true in most cases.  Present workflow offers no meaningful way to handle exceptions thrown in events. Return value is misleading and provide a false sense of security.
        /// </returns>
        public bool OnWorkFlowEvent()
        {
            trace_logger.Entering();

            // Unlike the other plugins, this one needs no elevated site access, because it reads
            // only the inherited fields and arguments.
            Hashtable hashtbl = ParseArguments(arguments, true);
            string strInterval = (string) hashtbl["interval"];

            if (strInterval == null || strInterval.Length == 0)
            {
                // The TimeSpan arguments are days, hours, minutes, seconds and milliseconds, so
                // the default is one minute and its text is "00:01:00"; a supplied value is passed
                // through without validation.
                strInterval = new TimeSpan(0, 0, 1, 0, 0).ToString();
            }

            DateTime processingStart = System.DateTime.Now;

            StringWriter serializeWriter = new StringWriter();
            // StringWriter reports UTF-16 as its encoding, so the XML declaration names utf-16.
            XmlTextWriter xmlWriter = new XmlTextWriter(serializeWriter);
           
            xmlWriter.WriteStartDocument();

            //workaround for the factory methods
            xmlWriter.WriteStartElement("WaitForChildProcessesExecutor");
            xmlWriter.WriteAttributeString("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
            xmlWriter.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");

            xmlWriter.WriteElementString("HostName", hostName);
            xmlWriter.WriteElementString("ListId", listId);
            xmlWriter.WriteElementString("WebId", webId);
            xmlWriter.WriteElementString("ListName", listName);
            xmlWriter.WriteElementString("RelativeUrl", relativeURL);
            // SiteUrl is the full URL, the same string passed as the last argument to
            // InsertServiceEntry.
            xmlWriter.WriteElementString("SiteUrl", hostName + relativeURL);
            xmlWriter.WriteElementString("ProcessId", processId.ToString());
            xmlWriter.WriteElementString("AssignmentId", assignmentId.ToString());
            xmlWriter.WriteElementString("Tag", internalTag.ToString());
            xmlWriter.WriteElementString("ItemId", itemId.ToString());
            xmlWriter.WriteElementString("Interval", strInterval);

            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndDocument();

            // Close flushes and ends the document before the string is read.
            xmlWriter.Close();

            string xmlString = serializeWriter.ToString();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("XML: {0}", xmlString);
            }

            // The entry is stored with the start time taken before serialization, so that time
            // reflects when the event ran.
            WFPluginUtil.InsertServiceEntry(processingStart, "waitforchildprocesses", xmlString, 
                SVCoreUtility.ZenteVexAssemblyName, "ZenteVex.Service.WaitForChildProcessesExecutor", hostName + relativeURL);

            trace_logger.Exiting();

            return true;
        }
        

    }
}

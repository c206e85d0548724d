/*
 * Queues a due-date adjustment rather than performing one. OnWorkFlowEvent() parses the step
 * arguments and writes an AdjustDueDateExecutor XML document. The document holds the current host,
 * relative URL, process, list and tag, plus any of the date, timespan, processid and assignmentid
 * arguments. It is passed to WFPluginUtil.InsertServiceEntry under "adjustduedate". No SharePoint
 * object is opened and no privileges are elevated, and the adjustment itself is left to the named
 * executor type.
 */
using System;
using ZenteVex;
using ZenteVex.PluginHelper;
using ZenteVex.SVCore;
using System.Collections;
using System.Xml;
using Microsoft.SharePoint;
using System.Resources;
using System.Reflection;
using System.Threading;
using System.Web.Services;
using System.IO;

namespace ZenteVex.Plugin
{
    public class DeferredAdjustDueDatePlugin : PluginCommon, IWFPluginAction
    {
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        public bool OnWorkFlowEvent()
        {
            trace_logger.Entering();
            Hashtable theArguments = ParseArguments(arguments, true);

            // This is captured up front and handed to InsertServiceEntry as the entry time; it is
            // separate from any date argument.
            DateTime theTime = DateTime.Now;

            StringWriter theStringWriter = new StringWriter();
            XmlTextWriter theWriter = new XmlTextWriter(theStringWriter);
            theWriter.WriteStartDocument();
            theWriter.WriteStartElement("AdjustDueDateExecutor");
            theWriter.WriteAttributeString("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
            theWriter.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
            theWriter.WriteElementString("HostName", hostName);
            theWriter.WriteElementString("RelativeUrl", relativeURL);
            theWriter.WriteElementString("ProcessId", processId.ToString());
            theWriter.WriteElementString("ListId", listId);
            theWriter.WriteElementString("Tag", internalTag.ToString());
            // Each optional element is written only when its key is present, and a key whose value
            // is an empty string still produces an empty element.
            if (theArguments["date"] != null)
            {
                theWriter.WriteElementString("DateString", (string)theArguments["date"]);
            }
            if (theArguments["timespan"] != null)
            {
                theWriter.WriteElementString("TimeSpanString", (string)theArguments["timespan"]);
            }
            if (theArguments["processid"] != null)
            {
                // TargetProcessId comes from the processid argument and is distinct from the
                // ProcessId element above, which is written from the inherited processId field.
                theWriter.WriteElementString("TargetProcessId", (string)theArguments["processid"]);
            }
            if (theArguments["assignmentid"] != null)
            {
                theWriter.WriteElementString("TargetAssignmentId", (string)theArguments["assignmentid"]);
            }
            theWriter.WriteEndElement();
            theWriter.WriteEndDocument();
            // Close flushes the writer, so the StringWriter read on the next line holds the
            // finished document.
            theWriter.Close();
            string theXml = theStringWriter.ToString();

            WFPluginUtil.InsertServiceEntry(theTime, "adjustduedate", theXml, SVCoreUtility.ZenteVexAssemblyName,
                "ZenteVex.Service.AdjustDueDateExecutor", hostName + relativeURL);
            trace_logger.Exiting();
            return true;
        }
    }
}

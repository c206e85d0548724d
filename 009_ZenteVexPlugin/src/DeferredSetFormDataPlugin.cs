/*
 * Hands a set-form-data request off without touching SharePoint. It writes the workflow context
 * (host, list and web ids, list name, relative URL, process, assignment and item ids, and tag) and
 * the raw arguments string into a SetFormDataExecutor XML document. It then passes the document to
 * WFPluginUtil.InsertServiceEntry under the "setformdata" kind. Unlike the copy and delete
 * plugins, it parses no arguments and runs no elevated block.
 */
using ZenteVex.Service;
using ZenteVex.SVCore;
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Reflection;
using System.Web;
using ZenteVex.PluginHelper;
using System.Resources;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;


namespace ZenteVex.Plugin
{
    public class DeferredSetFormDataPlugin : PluginCommon, IWFPluginAction
    {
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        
        
        public bool OnWorkFlowEvent()
        {
            trace_logger.Entering();


            // The timestamp is captured before the XML is built and becomes the entry time.
            DateTime theNow = DateTime.Now;
            // assemble the XML
            StringWriter strWriter = new StringWriter();

            XmlTextWriter xtrWriter = new XmlTextWriter(strWriter);
    
            xtrWriter.WriteStartDocument();
            xtrWriter.WriteStartElement("SetFormDataExecutor");
            xtrWriter.WriteAttributeString("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
            xtrWriter.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
            xtrWriter.WriteElementString("HostName", this.hostName);
            xtrWriter.WriteElementString("ListId", this.listId);
            xtrWriter.WriteElementString("WebId", this.webId);
            xtrWriter.WriteElementString("ListName", this.listName);
            xtrWriter.WriteElementString("RelativeUrl", this.relativeURL);
            xtrWriter.WriteElementString("ProcessId", this.processId.ToString());
            xtrWriter.WriteElementString("AssignmentId", this.assignmentId.ToString());
            xtrWriter.WriteElementString("ItemId", this.itemId.ToString());
            xtrWriter.WriteElementString("Tag", this.internalTag.ToString());
            // Arguments are passed unparsed; XmlTextWriter escapes any markup characters in them
            // as element text, so reading the document back yields the original string.
            xtrWriter.WriteElementString("Arguments", this.arguments);
            xtrWriter.WriteEndElement();
            xtrWriter.WriteEndDocument();
            xtrWriter.Close();

            string theXml = strWriter.ToString();

            // The web URL passed last is host plus relative URL, the same value the other deferred
            // plugins pass.
            WFPluginUtil.InsertServiceEntry(theNow, "setformdata", theXml, SVCoreUtility.ZenteVexAssemblyName, "ZenteVex.Service.SetFormDataExecutor", this.hostName + this.relativeURL);


            
            trace_logger.Exiting();
            return true;
        }
    }
}

/*
 * Records a folder-creation request for the workflow's site and creates no folder itself.
 * OnWorkFlowEvent reads the rootfolder and name arguments and builds an XML document rooted at
 * CreateFolderExecutor. The document also carries the host, site URL, list, web, item, process,
 * assignment and tag values. The method logs the XML at debug level and records it through
 * WFPluginUtil.InsertServiceEntry under the createfolder entry name.
 */
using ZenteVex.PluginHelper;
using ZenteVex.SVCore;
using Microsoft.SharePoint;
using MySP = Microsoft.SharePoint;
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Web;
using System.Xml;
using System.Xml.Serialization;

namespace ZenteVex.Plugin
{
	public class CreateFolderPlugin : PluginCommon, IWFPluginAction
	{
		public CreateFolderPlugin()
		{
		}
		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType);
		static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType);
		private static ResourceManager rm = new ResourceManager("ZenteVex.Plugin.DalsaLin", Assembly.GetExecutingAssembly());

		public bool OnWorkFlowEvent()
		{
			trace_logger.Entering();

			Hashtable theArgumentsHashtable = ParseArguments(arguments, true);
			// Either argument may be missing. In that case the Hashtable lookup gives null, and
			// that null is what is passed to the writer for RootFolder or Name.
			string theRootFolder = (string)theArgumentsHashtable["rootfolder"];
			string theName = (string)theArgumentsHashtable["name"];

			DateTime svDt = DateTime.Now;

			StringWriter theStringWriter = new StringWriter();
			XmlTextWriter theXmlTextWriter = new XmlTextWriter(theStringWriter);
			theXmlTextWriter.WriteStartDocument();
			theXmlTextWriter.WriteStartElement("CreateFolderExecutor");
			theXmlTextWriter.WriteAttributeString("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
			theXmlTextWriter.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
			theXmlTextWriter.WriteElementString("HostName", hostName);
			theXmlTextWriter.WriteElementString("ListId", listId);
			theXmlTextWriter.WriteElementString("WebId", webId);
			theXmlTextWriter.WriteElementString("ListName", listName);
			theXmlTextWriter.WriteElementString("RelativeUrl", relativeURL);
			// SiteUrl is the same host-plus-relative-URL joined string that is given to
			// InsertServiceEntry, sent along with the separate HostName and RelativeUrl parts.
			theXmlTextWriter.WriteElementString("SiteUrl", hostName + relativeURL);
			theXmlTextWriter.WriteElementString("ProcessId", processId.ToString());
			theXmlTextWriter.WriteElementString("AssignmentId", assignmentId.ToString());
			theXmlTextWriter.WriteElementString("Tag", internalTag.ToString());
			theXmlTextWriter.WriteElementString("ItemId", itemId.ToString());
			theXmlTextWriter.WriteElementString("RootFolder", theRootFolder);
			theXmlTextWriter.WriteElementString("Name", theName);
			theXmlTextWriter.WriteEndElement();
			theXmlTextWriter.WriteEndDocument();
			// Close flushes the writer, so ToString returns the complete document.
			theXmlTextWriter.Close();
			string theXML = theStringWriter.ToString();
			if (logger.IsDebugEnabled) {
				logger.Debug("XML: {0}", theXML);
			}

			// Insert a new service request
			WFPluginUtil.InsertServiceEntry(svDt, "createfolder", theXML, SVCoreUtility.ZenteVexAssemblyName, "ZenteVex.Service.CreateFolderExecutor", hostName + relativeURL);

			trace_logger.Exiting();
			return true;
		}
	}
}

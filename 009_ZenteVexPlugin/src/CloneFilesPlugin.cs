/*
 * Turns a clone-files workflow action into a recorded service request and copies no files itself.
 * OnWorkFlowEvent parses the action arguments and writes them into one XML document rooted at
 * CloneFilesExecutor, together with the workflow's host, list, web, item, process, assignment and
 * tag values. It hands that XML to WFPluginUtil.InsertServiceEntry under the clonefiles entry
 * name, with the executor type name and the site URL.
 */
using ZenteVex.PluginHelper;
using ZenteVex.SVCore;
using Microsoft.SharePoint;
using MySP = Microsoft.SharePoint;
using System;
using System.Collections;
using System.Reflection;
using System.Resources;
using System.IO;
using System.Xml;
using System.Xml.Xsl;

namespace ZenteVex.Plugin
{
	public class CloneFilesPlugin : PluginCommon, IWFPluginAction
	{
		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType);
		static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType);

		public bool OnWorkFlowEvent() {

			trace_logger.Entering();

			// Hashtable lookups for keys missing from the arguments return null, so an omitted
			// source or destination argument reaches the writer as null instead of failing here.
			Hashtable theArgumentsHashtable = ParseArguments(arguments, true);

			// Local time, not UTC, is taken once and passed as the entry's time stamp.
			DateTime svDt = DateTime.Now;

			StringWriter theStringWriter = new StringWriter();
			XmlTextWriter theXmlTextWriter = new XmlTextWriter(theStringWriter);
			theXmlTextWriter.WriteStartDocument();
			// The root element name matches the short name of the executor type passed to
			// InsertServiceEntry, and the xsd and xsi declarations are the ones XmlSerializer
			// itself writes on a root element.
			theXmlTextWriter.WriteStartElement("CloneFilesExecutor");
			theXmlTextWriter.WriteAttributeString("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
			theXmlTextWriter.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
			theXmlTextWriter.WriteElementString("HostName", hostName);
			theXmlTextWriter.WriteElementString("ListId", listId);
			theXmlTextWriter.WriteElementString("WebId", webId);
			theXmlTextWriter.WriteElementString("ListName", listName);
			theXmlTextWriter.WriteElementString("RelativeUrl", relativeURL);
			theXmlTextWriter.WriteElementString("ProcessId", processId.ToString());
			theXmlTextWriter.WriteElementString("AssignmentId", assignmentId.ToString());
			theXmlTextWriter.WriteElementString("Tag", internalTag.ToString());
			theXmlTextWriter.WriteElementString("ItemId", itemId.ToString());
			theXmlTextWriter.WriteElementString("DestinationDirectory", (string)theArgumentsHashtable["destinationdirectory"]);
			theXmlTextWriter.WriteElementString("DestinationFile", (string)theArgumentsHashtable["destinationfile"]);
			theXmlTextWriter.WriteElementString("DestinationFolder", (string)theArgumentsHashtable["destinationfolder"]);
			theXmlTextWriter.WriteElementString("SourceDirectory", (string)theArgumentsHashtable["sourcedirectory"]);
			theXmlTextWriter.WriteElementString("SourceFile", (string)theArgumentsHashtable["sourcefile"]);
			theXmlTextWriter.WriteElementString("SourceFolder", (string)theArgumentsHashtable["sourcefolder"]);
			theXmlTextWriter.WriteEndElement();
			theXmlTextWriter.WriteEndDocument();
			// Closing flushes the writer, so the whole document is in theStringWriter before
			// ToString reads it.
			theXmlTextWriter.Close();
			string theXML = theStringWriter.ToString();

			// Insert a new service request
			WFPluginUtil.InsertServiceEntry(svDt, "clonefiles", theXML, SVCoreUtility.ZenteVexAssemblyName, "ZenteVex.Service.CloneFilesExecutor", hostName + relativeURL);

			trace_logger.Exiting();
			return true;
		}		
	}
}

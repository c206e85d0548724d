/*
 * Asks a background executor to rename a workflow process rather than renaming anything directly.
 * OnWorkFlowEvent validates the required "name" argument and writes an XML message holding the
 * process id, internal tag, new name, host name and relative URL. It passes that message to
 * WFPluginUtil.InsertServiceEntry with the current time, the "renameprocess" entry type, the
 * executor type name and the site URL.
 */
using System;
using System.IO;
using System.Collections;
using System.Reflection;
using System.Resources;
using System.Xml;
using System.Data.OleDb;

using ZenteVex.PluginHelper;
using ZenteVex.SVCore;

using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint;

namespace ZenteVex.Plugin
{
	public class RenameProcessPlugin : PluginCommon, IWFPluginAction
	{
		private static readonly SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static readonly SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static readonly SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static ResourceManager rm = new ResourceManager("ZenteVex.Plugin.DalsaLin", Assembly.GetExecutingAssembly());

		/// <summary>
		/// A missing or zero-length "name" throws the localized InvalidParameters message before
		/// any message is built.
		/// </summary>
		private void ValidateArguments(Hashtable theArgumentsHashtable)
		{
			if ((theArgumentsHashtable["name"] == null) || (((string)theArgumentsHashtable["name"]).Length == 0))
			{
				throw new Exception(rm.GetString("Plugin.RenameProcessPlugin.InvalidParameters"));
			}
		}

		public bool OnWorkFlowEvent()
		{
			trace_logger.Entering();

			Hashtable parsedArguments = ParseArguments(this.arguments, true);
			ValidateArguments(parsedArguments);

			string theName = (string)parsedArguments["name"];
			// Taken before the XML is written and passed unchanged as the entry's time, unlike
			// SendEmailPlugin, which adds a delay.
			DateTime now = DateTime.Now;

			// The element names form the message read by ZenteVex.Service.RenameProcessExecutor;
			// renaming or removing any of them changes what that executor receives.
			StringWriter theXmlDocument = new StringWriter();
			XmlTextWriter theWriter = new XmlTextWriter(theXmlDocument);
			theWriter.WriteStartDocument();
			theWriter.WriteStartElement("RenameProcessExecutor");
			theWriter.WriteAttributeString("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
			theWriter.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
			theWriter.WriteElementString("ProcessId", this.processId.ToString());
			theWriter.WriteElementString("Tag", this.internalTag.ToString());
			// WriteElementString escapes the text, so characters such as < or & in the name do not
			// break the XML.
			theWriter.WriteElementString("Name", theName);
			theWriter.WriteElementString("HostName", this.hostName.ToString());
			theWriter.WriteElementString("RelativeUrl", this.relativeURL.ToString());
			theWriter.WriteEndElement();
			theWriter.WriteEndDocument();
			// Closing the writer flushes its output into the StringWriter, so the string read next
			// holds the whole document.
			theWriter.Close();
			string theXml = theXmlDocument.ToString();
			WFPluginUtil.InsertServiceEntry(now, "renameprocess", theXml, SVCoreUtility.ZenteVexAssemblyName, "ZenteVex.Service.RenameProcessExecutor", this.hostName + this.relativeURL);

			trace_logger.Exiting();
			// Returns true once the entry is inserted and does not wait for the rename itself.
			return true;
		}
	}
}

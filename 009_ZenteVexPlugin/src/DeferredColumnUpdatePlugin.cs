using System;


using Microsoft.SharePoint;
using ZenteVex.PluginHelper;
using System.IO;
using System.Xml;
using System.Web;
using ZenteVex.SVCore;

namespace ZenteVex.Plugin
{
	/// <summary>
	///		This plugin enables an event relate to a WF activity to be sent to a SharePoint service for processing as a background task.  
	///		This allows WF to ignore the delay in processing the event.  
	/// </summary>

	public class DeferredColumnUpdatePlugin : PluginCommon, IWFPluginAction
	{
		private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

		/// <summary>
		/// This function will begin the Main Entry Point processing for a class that implements the 
		/// IWFPlugin action interface.
		/// </summary>

		public bool OnWorkFlowEvent()
		{
			trace_logger.Entering();

			// The queue entry records local time when the job was created.
			DateTime dateValue = DateTime.Now;

			StringWriter theWriter = new StringWriter();
			XmlTextWriter xmlWriter = new XmlTextWriter(theWriter);
			xmlWriter.WriteStartDocument();
			// The root element name and child element names form the contract with the service's
			// SetColumnExecutor. Renaming any of them breaks deserialisation there.
			xmlWriter.WriteStartElement("SetColumnExecutor");

			// Namespaces declarations

			xmlWriter.WriteAttributeString("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
			xmlWriter.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");

			// Write out Elements to Xml

			xmlWriter.WriteElementString("HostName", hostName);
			xmlWriter.WriteElementString("ListId", listId);
			xmlWriter.WriteElementString("WebId", webId);
			xmlWriter.WriteElementString("ListName", listName);
			xmlWriter.WriteElementString("RelativeUrl", relativeURL);
			xmlWriter.WriteElementString("ProcessId", processId.ToString());
            xmlWriter.WriteElementString("AssignmentId", assignmentId.ToString());
			xmlWriter.WriteElementString("ItemId", itemId.ToString());
			xmlWriter.WriteElementString("Tag", internalTag.ToString());
			// The raw action arguments are passed through unparsed, so the executor is the one
			// that validates them.
			xmlWriter.WriteElementString("Arguments", arguments);
			xmlWriter.WriteEndElement();
			xmlWriter.WriteEndDocument();
			xmlWriter.Close();


			string service_args = theWriter.ToString();

			WFPluginUtil.InsertServiceEntry(dateValue, "setcolumn", service_args,
											SVCoreUtility.ZenteVexAssemblyName, "ZenteVex.Service.SetColumnExecutor",
                                            hostName + relativeURL);

			trace_logger.Exiting();

			// This returns true as soon as the job is queued. The column update itself happens
			// later, and its failure is not reported back to the workflow.
			return true;
		}
	}
}

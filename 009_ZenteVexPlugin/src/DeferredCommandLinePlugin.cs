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
	///	This plugin enables a command line executor to be invoked as a background task.  
	///	This allows WF to ignore the delay in processing the event. 
	/// </summary>

	public class DeferredCommandLinePlugin : PluginCommon, IWFPluginAction
	{
		private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static System.Resources.ResourceManager rm = new System.Resources.ResourceManager("ZenteVex.Plugin.DalsaLin", System.Reflection.Assembly.GetExecutingAssembly());

		/// <summary>
		///	Kept to satisfy the IWFPluginAction Interface.
		///	Begins the Main Entry Point processing for a class that implements the 
		///	IWFPlugin action interface.
		/// </summary>
		/// <returns>Always True</returns>

		public bool OnWorkFlowEvent()
		{
			trace_logger.Entering();

			// The queue entry records local time when the job was created.
			DateTime dateValue = DateTime.Now;

			StringWriter theWriter = new StringWriter();
			XmlTextWriter xmlWriter = new XmlTextWriter(theWriter);
			xmlWriter.WriteStartDocument();
			// The element names must match what the service's CommandLineExecutor reads. Unlike
			// the other queued jobs, this one writes no WebId and no AssignmentId.
			xmlWriter.WriteStartElement("CommandLineExecutor");

			// Namespaces declarations

			xmlWriter.WriteAttributeString("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
			xmlWriter.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");

			// Write out Elements to Xml

			xmlWriter.WriteElementString("HostName", hostName);
			xmlWriter.WriteElementString("RelativeUrl", relativeURL);
			xmlWriter.WriteElementString("ProcessId", processId.ToString());
			xmlWriter.WriteElementString("Tag", internalTag.ToString());
			xmlWriter.WriteElementString("ItemId", itemId.ToString());
			xmlWriter.WriteElementString("ListName", listName);
			xmlWriter.WriteElementString("ListId", listId);
			// The arguments are queued verbatim, and interpreting them is left to the executor.
			xmlWriter.WriteElementString("Arguments", arguments);
			xmlWriter.WriteEndElement();
			xmlWriter.WriteEndDocument();
			xmlWriter.Close();


			string service_args = theWriter.ToString();

			WFPluginUtil.InsertServiceEntry(dateValue, "commandline", service_args,
											SVCoreUtility.ZenteVexAssemblyName, "ZenteVex.Service.CommandLineExecutor",
                                            hostName + relativeURL);

			trace_logger.Exiting();

			// This returns true once the job is queued. The command's result never reaches the
			// workflow.
			return true;

		}
	}
}

using System;

using System.Web;
using System.Security.Principal;

using Microsoft.SharePoint;

using System.IO;
using System.Xml;
using ZenteVex.PluginHelper;
using ZenteVex.SVCore;
using Thinktecture.Tools.Web.Services.DynamicProxy;

namespace ZenteVex.Plugin
{
	/// <summary>
	///		This plugin enables a Document copy or conversion to be invoked as a background task.  
	///		This allows WF to ignore the delay in processing the event.  As this class may perform
	///		time intensive conversions to PDF, this is a good plugin to run as a background task.  
	/// </summary>

	public class DeferredCopyDocumentPlugin : PluginCommon, IWFPluginAction
	{
		private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

		/// <summary>
		///		Kept to satisfy the IWFPluginAction Interface.
		///		Begins the Main Entry Point processing for a class that implements the 
		///		IWFPlugin action interface.
		/// </summary>

		public bool OnWorkFlowEvent()
		{
			trace_logger.Entering();
			

			// The queue entry records local time when the job was created.
			DateTime dateValue = DateTime.Now;

			StringWriter theWriter = new StringWriter();
			XmlTextWriter xmlWriter = new XmlTextWriter(theWriter);
			xmlWriter.WriteStartDocument();
			// The element names must match what the service's CopyDocumentExecutor reads.
			xmlWriter.WriteStartElement("CopyDocumentExecutor");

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
			xmlWriter.WriteElementString("Tag", internalTag.ToString());
			xmlWriter.WriteElementString("ItemId", itemId.ToString());
			// The raw action arguments are queued unparsed, so problems with them surface only
			// when the service runs the job.
			xmlWriter.WriteElementString("Arguments", arguments);
			xmlWriter.WriteEndElement();
			xmlWriter.WriteEndDocument();
			xmlWriter.Close();
			

			string service_args = theWriter.ToString();

			WFPluginUtil.InsertServiceEntry(dateValue, "copydocument", service_args,
											SVCoreUtility.ZenteVexAssemblyName, "ZenteVex.Service.CopyDocumentExecutor",
                                            hostName + relativeURL);
          
			trace_logger.Exiting();

			// This returns true after queuing. Copy or conversion failures happen later in the
			// service and are not returned here.
			return true;
		}
	}
}

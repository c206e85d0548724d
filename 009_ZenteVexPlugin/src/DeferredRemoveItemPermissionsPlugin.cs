/*
 * Records a deferred request to remove item permissions and changes no permissions itself.
 * OnWorkFlowEvent serializes the inherited workflow context into a RemoveItemPermissionsExecutor
 * XML document. It passes that document to WFPluginUtil.InsertServiceEntry with the
 * "removeitempermissions" key and the executor's assembly and type names, then returns true.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

using ZenteVex.PluginHelper;
using ZenteVex.Service;
using ZenteVex.SVCore;

namespace ZenteVex.Plugin {
	public class DeferredRemoveItemPermissionsPlugin : PluginCommon, IWFPluginAction {
		// members
		private static SVLogger logger = SVLogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType.ToString() );
		private static SVLogger trace_logger = SVLogManager.GetLogger( "Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString() );
		private static SVLogger timer_logger = SVLogManager.GetLogger( "Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString() );

		// constructors
		// instance methods
		/// <summary>
		/// The "on workflow event" method.
		/// </summary>
		/// <returns>A boolean value that indicates whether the item should be updated after a plugin action is executed.</returns>
		public bool OnWorkFlowEvent() {
			trace_logger.Entering();
			// The timestamp is captured before serializing and becomes the entry's first argument.
			DateTime theNow = DateTime.Now;
			// The XML is built in memory. XmlTextWriter.Close flushes it into the StringWriter, so
			// ToString is read only after Close.
			StringWriter theSW = new StringWriter();
			XmlTextWriter theXW = new XmlTextWriter( theSW );
			theXW.WriteStartDocument();
			theXW.WriteStartElement( "RemoveItemPermissionsExecutor" );
			theXW.WriteAttributeString( "xmlns:xsd", "http://www.w3.org/2001/XMLSchema" );
			theXW.WriteAttributeString( "xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance" );
			theXW.WriteElementString( "HostName", hostName );
			theXW.WriteElementString( "ListId", listId );
			theXW.WriteElementString( "WebId", webId );
			theXW.WriteElementString( "ListName", listName );
			theXW.WriteElementString( "RelativeUrl", relativeURL );
			theXW.WriteElementString( "ProcessId", processId.ToString() );
			theXW.WriteElementString( "AssignmentId", assignmentId.ToString() );
			theXW.WriteElementString( "Tag", internalTag.ToString() );
			theXW.WriteElementString( "ItemId", itemId.ToString() );
			// Unlike the attachment plugin, this one writes the raw inherited arguments string
			// without parsing it or escaping quotes; the only escaping is the XML escaping that
			// WriteElementString applies.
			theXW.WriteElementString( "Arguments", arguments );
			theXW.WriteEndElement();
			theXW.WriteEndDocument();
			theXW.Close();

			string serializedData = theSW.ToString();
			// hostName + relativeURL, the same URL the permission plugins use as their default
			// site, is the entry's last argument.
			WFPluginUtil.InsertServiceEntry(
				theNow,
				"removeitempermissions",
				serializedData,
				SVCoreUtility.ZenteVexAssemblyName,
				"ZenteVex.Service.RemoveItemPermissionsExecutor",
				hostName + relativeURL
				);
			trace_logger.Exiting();
			return true;
		}
		
	} // end DeferredRemoveItemPermissionsPlugin class
	
} // end ZenteVex.Plugin namespace

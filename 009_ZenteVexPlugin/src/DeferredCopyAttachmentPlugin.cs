/*
 * Records a deferred attachment-copy request and copies nothing itself. OnWorkFlowEvent turns the
 * parsed plugin arguments into a quoted, comma-separated string. It wraps that string, together
 * with the workflow context fields inherited from PluginCommon, in a CopyAttachmentsExecutor XML
 * document. The document goes to WFPluginUtil.InsertServiceEntry with the "copyattachments" key,
 * the executor's assembly and type names, and the item's web URL, and the method then returns
 * true.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Xml;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

using ZenteVex.PluginHelper;
using ZenteVex.Service;
using ZenteVex.SVCore;

namespace ZenteVex.Plugin {
	public class DeferredCopyAttachmentPlugin : PluginCommon, IWFPluginAction {
		// members
		private static SVLogger logger = SVLogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType.ToString() );
		/// <summary>
		/// The "Trace." and "Timer." prefixes give these loggers names apart from the main logger,
		/// so each can be configured on its own.
		/// </summary>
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
			// The arguments are parsed and then rebuilt rather than passed on raw, so that a null
			// value becomes empty and quotes are escaped.
			Hashtable arguments_ = ParseArguments( arguments, true );
			// arguments syntax: copyAttachmentDirection="TowardsReceiver|TowardsCaller",includePatterns="<RFC3986 encoded regular expression>",excludePatterns="<same>"
			string theArguments = "";
			StringWriter theSW = new StringWriter();
			// theSecondPass puts a comma before every pair except the first. Each key=value pair
			// is quoted as a whole, so two keys give
			// "copyAttachmentDirection=TowardsReceiver","includePatterns=x", in the Hashtable's
			// enumeration order, which is not fixed.
			bool theSecondPass = false;
			foreach ( string theKey in arguments_.Keys ) {
				if ( theSecondPass ) { theSW.Write( "," ); }
				theSecondPass = true;
				theSW.Write( "\"" );
				theSW.Write( theKey );
				theSW.Write( "=" );
				string theValue = ( string )arguments_[ theKey ];
				if ( theValue == null ) { theValue = ""; }
				// Embedded quotes become &quot; so they cannot end the surrounding quoted value
				// early.
				theSW.Write( theValue.Replace( "\"", "&quot;" ) );
				theSW.Write( "\"" );
			}
			theSW.Close();
			theArguments = theSW.ToString();
			
			// The timestamp is taken before serializing and is passed as the entry's first
			// argument.
			DateTime theNow = DateTime.Now;
			theSW = new StringWriter();
			// WriteElementString escapes element text, so a &quot; produced above is stored as
			// &amp;quot; in the XML and reads back as &quot;.
			XmlTextWriter theXW = new XmlTextWriter( theSW );
			theXW.WriteStartDocument();
			theXW.WriteStartElement( "CopyAttachmentsExecutor" );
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
			theXW.WriteElementString( "Arguments", theArguments );
			theXW.WriteEndElement();
			theXW.WriteEndDocument();
			theXW.Close();

			string serializedData = theSW.ToString();
			// Only an entry naming the executor type is inserted here, with hostName + relativeURL
			// as its last argument.
			WFPluginUtil.InsertServiceEntry(
				theNow,
				"copyattachments",
				serializedData,
				SVCoreUtility.ZenteVexAssemblyName,
				"ZenteVex.Service.CopyAttachmentsExecutor",
				hostName + relativeURL
				);
			trace_logger.Exiting();
			return true;
		}
	
	} // end DeferredCopyAttachmentPlugin class
	
} // end ZenteVex.Plugin namespace

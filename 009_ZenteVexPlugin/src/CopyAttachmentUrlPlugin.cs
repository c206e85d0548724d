/*
 * Writes links to the current item's attachments into a field of a list item, which may be in
 * another site and list. Under elevated privileges, OnWorkFlowEvent first reads the source item's
 * attachment XML and URL prefix. It then parses the site, list, field, binding, description and
 * query arguments; site and list fall back to the current ones. The destination item is the first
 * match of the query, which Evaluator turns into CAML, or else the list's item at index 0. The
 * URLs of attachments whose Binding equals the binding argument are joined with the description
 * and stored in the named field.
 */
using System;
using System.Collections;
using System.Xml;
using System.Xml.XPath;
using System.Resources;
using System.Reflection;

using System.Text.RegularExpressions ; // For regular expressions
using System.Collections.Specialized ; // For special data types

using Microsoft.SharePoint ;
using Microsoft.SharePoint.Administration ;

using WFParms = ZenteVex.PluginHelper.WFParms ;

using SPAttachmentCollection = Microsoft.SharePoint.SPAttachmentCollection ;
using SPItem = Microsoft.SharePoint.SPItem ;
using SPListItem = Microsoft.SharePoint.SPListItem ;
using SPFile = Microsoft.SharePoint.SPFile ;
using SPFileCollection = Microsoft.SharePoint.SPFileCollection ;

using SPContentDatabase = Microsoft.SharePoint.Administration.SPContentDatabase ;

using SPFolder = Microsoft.SharePoint.SPFolder ;
using SPSite = Microsoft.SharePoint.SPSite ;
using SPWeb = Microsoft.SharePoint.SPWeb ;

using SPGlobalAdmin = Microsoft.SharePoint.Administration.SPGlobalAdmin ;
using SPVirtualServer = Microsoft.SharePoint.Administration.SPVirtualServer ;
using SPVirtualServerConfig = Microsoft.SharePoint.Administration.SPVirtualServerConfig ;

using SPFieldLookup = Microsoft.SharePoint.SPFieldLookup ;

using SPListItemCollection = Microsoft.SharePoint.SPListItemCollection ;

using SPQuery = Microsoft.SharePoint.SPQuery ;


using Evaluator = ZenteVex.WorkFlow.Eval.Evaluator ;
using EvalSPField = ZenteVex.WorkFlow.Eval.EvalSPField ;

namespace ZenteVex.Plugin
{
	public class CopyAttachmentUrlPlugin : PluginCommon, ZenteVex.PluginHelper.IWFPluginAction
	{
		//==========================================================================
	
		private static object securityChangeLock = new Object();

		private static ZenteVex.SVCore.SVLogger logger = ZenteVex.SVCore.SVLogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType.ToString() ) ;
		private static ZenteVex.SVCore.SVLogger trace_logger = ZenteVex.SVCore.SVLogManager.GetLogger( "Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString() ) ;
		private static ZenteVex.SVCore.SVLogger timer_logger = ZenteVex.SVCore.SVLogManager.GetLogger( "Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString() ) ;
		private static ResourceManager rm = new ResourceManager( "ZenteVex.Plugin.DalsaLin", Assembly.GetExecutingAssembly() ) ;

		//======================================================================

		public override bool OnWorkFlowEvent(string theXml)
		{
			// Ignores the workflow XML and reports success; the work is done by the parameterless
			// overload.
			return true ;
		}

		/// <summary>
		/// Returns true once the delegate completes. A missing field or binding, no matching
		/// attachments, or no destination item only logs a warning and leaves the destination
		/// unchanged.
		/// </summary>
		public bool OnWorkFlowEvent()
		{
			trace_logger.Entering() ;
		
			if ( logger.IsDebugEnabled )
			{
				logger.Debug( "Site Url: " + relativeURL ) ;
				logger.Debug( "Host: " + hostName ) ;
				logger.Debug( "Web Guid: " + webId ) ;
				logger.Debug( "List Name: " + listName ) ;
				logger.Debug( "List Guid: " + listId ) ;
				logger.Debug( "Item Id: " + itemId ) ;
			}

			// Built from the current site URL before elevation and handed to the Evaluator that
			// turns the query into CAML.
			ZenteVex.SVCore.SVDateTime svDT = new ZenteVex.SVCore.SVDateTime(hostName + relativeURL);

			ZenteVex.SVCore.SVCoreUtility.RunWithElevatedPrivileges(
				delegate() {



			SPListItem item = null;
			string itemAttachmentsXML = null ;
			string itemUrlPrefix = null ;

			// Get our source information
			using( ZenteVex.SVCore.SiteWebPair sw = ZenteVex.SVCore.SVCoreUtility.GetSiteWebPair( hostName + relativeURL ) )
			{
				SPSite site = sw.Site ;
				SPWeb web = sw.Web ;
				SPList list = web.Lists[ listName ] ;
				// The item's attachment data and URL prefix are read while its web is open.
				item = list.GetItemById( itemId ) ;
				itemAttachmentsXML = ZenteVex.SVCore.SVCoreUtility.GetValidatedAttachmentXML( item ) ;
				itemUrlPrefix = item.Attachments.UrlPrefix ;
			}

			// Process the parms
			//
			Hashtable nameValues = ParseArguments( arguments, false );

			// Get argument site, list, field, binding, description
			string s = ( string ) nameValues[ "site" ];
			// An absent or empty site argument means the current site, and a given one is
			// substituted first; the list argument below follows the same rule with the current
			// list name.
			if( ( s == null ) || ( s.Length == 0 ) )
			{
				s = hostName + relativeURL ;
			}
			else
			{
				s = ProcessArgumentSubstitutions( s ) ;
			}

			string l = ( string ) nameValues[ "list" ] ;
			if ( (l == null) || (l.Length == 0) )
			{
				l = listName ;
			}
			else
			{
				l = ProcessArgumentSubstitutions( l ) ;
			}

			// Unlike site and list, these have no defaults; the checks further down turn an empty
			// field or binding into a logged no-op.
			String field = ProcessArgumentSubstitutions( ( string ) nameValues[ "field" ] ) ;
			String bindingId = ProcessArgumentSubstitutions( ( string ) nameValues[ "binding" ] ) ;
			String description  = ProcessArgumentSubstitutions( ( string ) nameValues[ "description" ] ) ;

			if( logger.IsDebugEnabled )
			{
				logger.Debug( "Field: {0}", field
					) ;
				logger.Debug( "Binding: {0}", bindingId
					) ;
				logger.Debug( "Description: {0}", description
					) ;
			}

			using( ZenteVex.SVCore.SiteWebPair sw = ZenteVex.SVCore.SVCoreUtility.GetSiteWebPair( s ) )
			{
				SPSite destSite = sw.Site ;
				SPWeb destWeb = sw.Web ;
				destWeb.AllowUnsafeUpdates = true;

				SPListItem destItem = null ;

				SPList destList = destWeb.Lists[ l ] ;

				string commandQuery = ( string ) nameValues["query"] ;

				// Without a query, the destination is the list's item at index 0.
				if( ( commandQuery != null ) && ( commandQuery.Length > 0 ) )
				{
					Evaluator eval = new Evaluator( svDT ) ;

					Hashtable fields = new Hashtable() ;

					// Get a list of fields
					//
					logger.Info(  "About to process the SPFields." ) ;
					// Maps each field's display title to its internal name and CLR type for
					// GenerateCAML; fields whose SharePoint type yields no CLR type are left out
					// of the map.
					foreach( SPField field2 in destList.Fields )
					{
						logger.Info(  "About to get the type." ) ;
						Type fieldType = GetTypeFromFieldType( field2.Type ) ;
						logger.Info(  "Got the type." ) ;
						if( fieldType != null )
						{
							logger.Info(  "Type is non-null." ) ;
							if( logger.IsDebugEnabled )
							{
								logger.Debug( "Type: {0}", fieldType.ToString() ) ;
							}
							fields[ field2.Title ] = new EvalSPField( fieldType, field2.InternalName ) ;
						}
					}
					logger.Info(  "Processed the SPFields." ) ;

					logger.Info(  "About to create the CAML." ) ;
					// The query arrives with &quot; entities, which are turned back into quotes
					// before CAML generation.
					commandQuery = commandQuery.Replace( "&quot;", "\"" ) ;
					string generatedCAML = eval.GenerateCAML( commandQuery, fields ) ;
					if( generatedCAML == null )
					{
						generatedCAML = "" ;
					}
					generatedCAML = ProcessArgumentSubstitutions( generatedCAML, FormXml, false, false, true ) ;
					logger.Info(  "Created the CAML." ) ;

					if( logger.IsDebugEnabled )
					{
						logger.Debug( "CAML: {0}", generatedCAML ) ;
					}

					SPQuery query = new SPQuery() ;
					query.Query = generatedCAML ;

					logger.Info(  "About to query the SPList." ) ;
					SPListItemCollection itemCol = destList.GetItems( query ) ;
					logger.Info(  "Queried the SPList." ) ;
						
					if( itemCol.Count > 0 )
					{
						// Only the first matching item is updated, even when several match.
						destItem = itemCol[ 0 ] ;
					}
				}

				// If there wasn't a match, or there wasn't a query, check for a default return
				//
				if( destItem == null )
				{
					// Also reached when the query matched nothing.
					destItem = ZenteVex.SVCore.SVCoreUtility.GetListItemByIndex( destList, 0 ) ;
				}

				if( destItem != null )
				{
					if( ( field != null ) && ( field.Length > 0 ) )
					{
						if ( ( bindingId != null ) && ( bindingId.Length > 0 ) )
						{
							string attachmentsXML = itemAttachmentsXML ;
							
							XmlDocument xmlDoc = new XmlDocument();
							xmlDoc.LoadXml( attachmentsXML ) ;

							// ToXPathLiteral quotes the binding so that a value containing quotes
							// still forms one string literal; only Attachment elements directly
							// under the Attachments root are matched.
							string xpath = "/Attachments/Attachment[@Binding=" + ToXPathLiteral( bindingId ) + "]" ;
							XmlNodeList nodes = xmlDoc.SelectNodes( xpath );

							string oldValue = String.Empty ;

							if( ( nodes != null ) && ( nodes.Count > 0 ) )
							{
								foreach( XmlNode node in nodes )
								{
									if( node != null )
									{
										string attachmentUrl = null;
										attachmentUrl = itemUrlPrefix;
										// Each URL is the prefix plus the name, and Replace runs
										// over the whole text built so far, so spaces in every URL
										// become %20 while the description added afterwards keeps
										// its spaces. With prefix p/, names "a b.doc" and c.doc
										// and description D, the field gets "p/a%20b.doc, p/c.doc,
										// D".
										oldValue += attachmentUrl + node.Attributes[ "Name" ].Value ;
										oldValue = oldValue.Replace(" ", "%20"); // Make sure it's replaced, those are only coming from copy functions
										oldValue += ", " ;
									}
								}

								oldValue += description ;

								// Replaces the field's previous contents entirely.
								destItem[ field ]  = oldValue ;
								destItem.Update() ;
							}
							else
							{
								logger.Warn(  "No XML node returned from the query '{0}'.", xpath ) ;
							}
						}
						else
						{
							logger.Warn(  "The binding was not specified.  No update will occur." ) ;
						}
					}
					else
					{
						logger.Warn(  "The field was not specified.  No update will occur." ) ;
					}
				}
				else
				{
					logger.Warn( "There are no list items in the list named '{0}' on the site '{1}'.", l, destSite ) ;
				}
			}

				});
				trace_logger.Exiting() ;

			return true ;
		}

		/// <summary>
		/// Wraps a value as an XPath 1.0 string literal, which has no escape syntax. It uses single
		/// quotes when the value has none, double quotes when it has no double quote, and otherwise
		/// a concat of pieces: a'b"c becomes concat('a',"'",'b"c').
		/// </summary>
		private static string ToXPathLiteral( string value )
		{
			if( value.IndexOf( '\'' ) < 0 )
			{
				return "'" + value + "'" ;
			}
			if( value.IndexOf( '"' ) < 0 )
			{
				return "\"" + value + "\"" ;
			}
			return "concat('" + value.Replace( "'", "',\"'\",'" ) + "')" ;
		}
	}
}

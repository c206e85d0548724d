/*
 * Copies the attachments of the workflow's current list item either into a SharePoint document
 * library folder or into a file-system directory, optionally writing mapped field values onto each
 * copied document. OnWorkFlowEvent reads the item under elevated privileges and parses the action
 * arguments into site, list, folder, binding, directory and field-map settings. It picks which
 * attachments to copy by matching them against the item's attachment XML through getAttachInfo.
 * SharePoint copies first create missing folders with isFolderExist, then go through
 * addFileToDestinationFolder, which resolves the target with getDestFileCollection; directory
 * copies go through AddFileToDestinationDirectory.
 */
using System;
using System.IO;
using System.Collections;
using System.Xml;
using System.Xml.XPath;
using System.Resources;
using System.Reflection;

using SVLogger = ZenteVex.SVCore.SVLogger ;
using SVLogManager = ZenteVex.SVCore.SVLogManager ;
using SVCoreUtility = ZenteVex.SVCore.SVCoreUtility ;

using WFParms = ZenteVex.PluginHelper.WFParms ;

using SPAttachmentCollection = Microsoft.SharePoint.SPAttachmentCollection ;
using SPItem = Microsoft.SharePoint.SPItem ;
using SPList = Microsoft.SharePoint.SPList ;
using SPListItem = Microsoft.SharePoint.SPListItem ;
using SPFile = Microsoft.SharePoint.SPFile ;
using SPFileCollection = Microsoft.SharePoint.SPFileCollection ;

using SPFolder = Microsoft.SharePoint.SPFolder ;
using SPSite = Microsoft.SharePoint.SPSite ;
using SPWeb = Microsoft.SharePoint.SPWeb ;

using SPGlobalAdmin = Microsoft.SharePoint.Administration.SPGlobalAdmin ;
using SPVirtualServer = Microsoft.SharePoint.Administration.SPVirtualServer ;
using SPVirtualServerConfig = Microsoft.SharePoint.Administration.SPVirtualServerConfig ;

using PluginUtil = ZenteVex.PluginHelper.PluginUtil ;

namespace ZenteVex.Plugin
{
	public class CopyAttachmentPlugin : PluginCommon, ZenteVex.PluginHelper.IWFPluginAction
	{
		//==========================================================================

		private static object securityChangeLock = new Object();

		private static SVLogger logger = SVLogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType.ToString() ) ;
		/// <summary>
		/// Receives the Entering/Exiting calls that bracket the methods below, while logger carries
		/// the operational messages.
		/// </summary>
		private static SVLogger trace_logger = SVLogManager.GetLogger( "Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString() ) ;
		private static SVLogger timer_logger = SVLogManager.GetLogger( "Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString() ) ;
		/// <summary>
		/// Looks up message format strings by key for the exceptions thrown on bad parameters; each
		/// format takes the offending text as argument {0}.
		/// </summary>
		private static ResourceManager rm = new ResourceManager( "ZenteVex.Plugin.DalsaLin", Assembly.GetExecutingAssembly() ) ;

		//==========================================================================
		//                              -- PROPERTIES --
		//==========================================================================

		bool securityValidation = true;
		/// <summary>
		/// When true, the default, each SharePoint copy turns off security validation on the site's
		/// virtual server around the file add; when false the file is added directly.
		/// </summary>
		public bool SecurityValidation
		{
			get { return securityValidation; }
			set { securityValidation = value; }
		}

		//==========================================================================
		//                              -- METHODS --
		//==========================================================================

		public override bool OnWorkFlowEvent(string theXml)
		{
			// Accepts the workflow XML but does no work and reports success; the copy is done by
			// the parameterless overload.
			return true ;
		}
		
		/// <summary>
		/// Returns true once the elevated delegate completes. Failures are raised as exceptions
		/// inside the delegate, such as an unknown argument name, a malformed field map, or neither
		/// site nor directory being given. When the item has no attachments, nothing is parsed or
		/// copied.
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
				logger.Debug ("Arguments: " + arguments);
			}

			// Declared outside the delegate so the elevated code can assign them through the
			// closure; they refer to objects of the SiteWebPair opened inside it.
			SPSite site = null;
			SPWeb web = null;
			SPList list = null;
			SPListItem item = null;

			ZenteVex.SVCore.SVCoreUtility.RunWithElevatedPrivileges(
				delegate() {

					using( ZenteVex.SVCore.SiteWebPair sw = ZenteVex.SVCore.SVCoreUtility.GetSiteWebPair( hostName + relativeURL ) )
					{
						site = sw.Site ;
						web = sw.Web ;
						list = web.Lists[ listName ] ;
						item = list.GetItemById( itemId ) ;

						//get current document's attachments
						if( item.Attachments.Count > 0 )
						{
							// The item's FormXml column feeds the substitutions applied to most
							// argument values below.
							string FormXml = ( string ) item[ "FormXml" ] ;

							SPWeb xweb = web ;
							xweb.AllowUnsafeUpdates = true ;

							logger.Info( "About to process action parameters." );

							// Process the parms
							//
							WFParms theInfo = new WFParms();
							theInfo.parse( arguments, false );

							string[] fieldNames = theInfo.getKeys();		

							String copySite    = null ;
							String copyFolder  = null;

							string copyRelatedDocLibrary = null;
							String copyBinding = null;
							string directory = null ;
				
							Hashtable fieldMap = new Hashtable();

							//get arguments
							foreach( string fieldName in fieldNames )
							{
								// Argument names are matched case-insensitively, and each
								// recognised value goes through ProcessArgumentSubstitutions
								// against the form XML, except directory, which uses the overload
								// without it.
								if( fieldName.ToLower() == "folder" )
								{
									copyFolder = theInfo.getParm(fieldName) ;
									
									copyFolder = ProcessArgumentSubstitutions( copyFolder, FormXml ) ;
								
									//strip a leading forward slash
									if( !String.IsNullOrEmpty( copyFolder ) && copyFolder[ 0 ] == '/' )
									{
										// For example "/Reports/Out" becomes "Reports/Out", so
										// isFolderExist does not get an empty first segment and
										// getDestFileCollection does not put a doubled '/' after
										// the list name.
										copyFolder = copyFolder.Substring( 1, copyFolder.Length - 1 );
									}
								}
								else if ( fieldName.ToLower() == "site" )
								{
									copySite = theInfo.getParm(fieldName) ;

									copySite = ProcessArgumentSubstitutions( copySite, FormXml ) ;
								}
								else if ( fieldName.ToLower() == "list" )
								{
									copyRelatedDocLibrary = theInfo.getParm(fieldName) ;

									copyRelatedDocLibrary = ProcessArgumentSubstitutions( copyRelatedDocLibrary, FormXml ) ;
								}
								else if ( fieldName.ToLower() == "binding" )
								{
									copyBinding = theInfo.getParm(fieldName) ;

									copyBinding = ProcessArgumentSubstitutions( copyBinding, FormXml ) ;
								}
								else if ( fieldName.ToLower() == "keepattachmentstructure" )
								{
									string tempBool = theInfo.getParm(fieldName) ;
									if ( tempBool.ToLower() == "yes" )
									{
									}
								}
								else if( fieldName.ToLower() == "fieldmap" )
								{
									// Entries are comma-separated name=value pairs; the name is
									// unescaped and used as the destination field name, and the
									// value is substituted against the form XML. For
									// "Title=a,Owner=b" the map holds Title and Owner, and a
									// repeated name overwrites the earlier entry.
									string singleParm = theInfo.getParm( "fieldmap") ;

									//to process single fieldmap values
									char[] sep = {','};
									string[] nameValuePairs = singleParm.Split( sep ) ;

									foreach( string nvp in nameValuePairs )
									{
										char[] sepValue = {'='};
										string[] pairVals = nvp.Split( sepValue ) ;

										// A pair without exactly one '=', such as "Title" or
										// "a=b=c", aborts the whole action.
										if( pairVals.Length != 2 )
										{
											string parmsEx = String.Format( rm.GetString( "Plugin.CopyAttachmentPlugin.InvalidFieldMap" ), singleParm )  ;
											throw new Exception( parmsEx ) ;
										}

										string fieldValue   = PluginUtil.unescaped( pairVals[ 0 ] ) ;
										string mapFieldName = ProcessArgumentSubstitutions( pairVals[ 1 ], FormXml ) ;

										fieldMap[ fieldValue ] = mapFieldName ;
									}
								}
								else if( fieldName.ToLower() == "directory" )
								{
									directory = theInfo.getParm(fieldName) ;

									directory = ProcessArgumentSubstitutions( directory ) ;
								}
								else if ( fieldName.Length > 0 )
								{	
									// Any other non-empty name aborts the action; an empty name is
									// ignored.
									string parmsEx = String.Format( rm.GetString( "Plugin.CopyAttachmentPlugin.InvalidParameter" ), fieldName )  ;
									throw new Exception( parmsEx ) ;
								}
							}

							//validate site, folders parameters				
							if( ( directory == null ) && ( copySite == null ) )
							{
								throw new Exception( rm.GetString( "Plugin.CopyAttachmentPlugin.MissingSiteOrFolder" ) );
							}
							// end process the parms

							logger.Info(  "Processed action parameters." ) ;

							// Combined with each attachment name to build the URL from which the
							// source file is read.
							string urlPrefix = item.Attachments.UrlPrefix;

							//retrieve XML of attachments of sDocUrl to use in copy process
							string attachXml = SVCoreUtility.GetValidatedAttachmentXML( item ) ;

							//strip out info about attachment files
							Hashtable attachmentInfoList = getAttachInfo( attachXml ) ;

							byte[] attachmentContent = null ;
		
							logger.Info 
								(	"About to copy file.") ;
							logger.Info 
								(	"About to open file as a binary." ) ;

							//copy attachments from sSource to sDestination
							SPFile sourceAttachFile = null;

							//create the destination directories, if it doesn't exist

							if ( copySite != null )
								isFolderExist(copySite, copyRelatedDocLibrary, copyFolder);

							// Walks the item's actual attachments rather than the XML entries, so
							// a file is copied only if it is on the item and described in the XML.
							// When a binding was given, only attachments whose Binding attribute
							// equals it exactly are taken.
							for( int i = 0; i < item.Attachments.Count ; i++ )
							{
								String attachmentName = ( String ) item.Attachments[ i ] ;

								if( attachmentInfoList.Contains( attachmentName ) == true )
								{
									AttachFileInfo theAttachmentInfo = ( AttachFileInfo ) attachmentInfoList[ attachmentName ];

									if( ( copyBinding != null ) && (theAttachmentInfo.BindingGroup != copyBinding ))
									{
										// Binding Type doesn't match, skip the attachment
										continue;
									}

									// getAttachInfo fills the versioned name with the plain name,
									// so the URL fetched is urlPrefix plus the attachment name.
									attachmentName = theAttachmentInfo.VersionedName ;

									if( logger.IsDebugEnabled )
									{
										logger.Debug( "About to get file: {0}", urlPrefix + attachmentName );
									}

									// create file handles
									SPFile sourceAttachmentFile = web.GetFile( urlPrefix + attachmentName ) ;

									// get file contents
									attachmentContent = sourceAttachmentFile.OpenBinary() ;

									//write out attachment file to destination


									if( directory == null )
									{
										// sourceAttachFile holds the newly created destination
										// file, not the source, and the field-map step below
										// writes to it.
										sourceAttachFile = addFileToDestinationFolder( site, attachmentName, attachmentContent, copySite, copyRelatedDocLibrary, copyFolder);

										try
										{
											// A failed approval only logs a warning and does not
											// stop the copy or the field mapping.
											sourceAttachFile.Approve("");
										}
										catch(Exception e)
										{
											logger.Warn( "Exception thrown (continuing): {0}", e.ToString() );
										}
									}
									else
									{
										AddFileToDestinationDirectory( attachmentName, directory, attachmentContent );
									}


									// Field values are written only for SharePoint copies, since a
									// directory copy has no list item to update.
									if( directory == null && fieldMap.Count > 0)
									{									
										bool hadFields = false;

										// Hidden or read-only destination fields are passed over.
										// DateTime fields are parsed with DateTime.Parse and
										// skipped when the mapped value is empty; any other field
										// receives the mapped string as is, even an empty one.
										foreach( String fieldValue in fieldMap.Keys )
										{
											// Only worry about the fields that aren't normally hidden or read-only
											if(
												sourceAttachFile.Item.ParentList.Fields[fieldValue].Hidden == false &&
												sourceAttachFile.Item.ParentList.Fields[fieldValue].ReadOnlyField == false)
											{										
												if( 
													sourceAttachFile.Item.ParentList.Fields[fieldValue].Type == Microsoft.SharePoint.SPFieldType.DateTime)
												{
													if(fieldMap[fieldValue] != null && ((string) fieldMap[fieldValue]).Length > 0 )
													{
														DateTime fieldTheDate = DateTime.Parse((string) fieldMap[fieldValue]) ;
						
														sourceAttachFile.Item[fieldValue] = fieldTheDate ;

														hadFields = true;
													}
												}
												else
												{
													sourceAttachFile.Item[fieldValue] = ( string ) fieldMap[ fieldValue ] ;

													hadFields = true;
												}
											}
										}
							
										// If there were fields, save the document now.
										if(hadFields == true)
										{
											// One Update per document commits all mapped fields
											// together, and only when at least one was assigned.
											sourceAttachFile.Item.Update();
										}
									}
								}
							}
						}
					}
				}
			);
			
			trace_logger.Exiting() ;
			
			return true;
		}
		
		//==========================================================================

		private void AddFileToDestinationDirectory( string theName, string theDirectory, byte[] theContents )
		{
			if( !Directory.Exists( theDirectory ) )
			{
				// Creates the directory, with any missing parents, before the containment check
				// runs.
				Directory.CreateDirectory ( theDirectory ) ;
			}

			string targetPath = theDirectory + @"\" + theName ;

			// The trailing separator makes the prefix test match whole directory names: with base
			// C:\out, a target resolving to C:\outside\f would otherwise pass because it starts
			// with C:\out.
			string baseFullPath = Path.GetFullPath( theDirectory ) ;
			if( !baseFullPath.EndsWith( Path.DirectorySeparatorChar.ToString() ) )
			{
				baseFullPath += Path.DirectorySeparatorChar ;
			}

			string targetFullPath = Path.GetFullPath( targetPath ) ;
			// A name such as ..\x.doc under C:\out resolves to C:\x.doc and is refused here; the
			// comparison ignores case.
			if( !targetFullPath.StartsWith( baseFullPath, StringComparison.OrdinalIgnoreCase ) )
			{
				throw new Exception( String.Format( "The attachment name '{0}' does not resolve to a file inside the directory '{1}'.", theName, theDirectory ) ) ;
			}

			PluginUtil.WriteFileBinary( targetPath, theContents ) ;
		}

		/// <summary>
		/// Returns the SPFile created in the destination folder, replacing any existing file of the
		/// same name. Both branches resolve the folder and add the file the same way; they differ
		/// only in the security validation toggle.
		/// </summary>
		private SPFile addFileToDestinationFolder(SPSite sSite, String sName, byte[] theContent, 
			string dsite, string theList, string dfolder)
		{
			SPFile file = null ;

			if ( securityValidation )
			{
				using(SPGlobalAdmin gAdmin = new SPGlobalAdmin())
				{
					gAdmin.AllowUnsafeUpdates = true;

					Uri webAppUri = new Uri(sSite.Url);
					SPVirtualServer SPVirtualServer = gAdmin.OpenVirtualServer(webAppUri);
					SPVirtualServerConfig virtualServerConfig = SPVirtualServer.Config ;
				
					// need a lock because this function will be called simultaneously from different threads/users
					lock (securityChangeLock)
					{
						// Switched off and saved before the add; the finally block switches it
						// back on and saves again, even when the add throws.
						virtualServerConfig.Properties["securityvalidation-enabled"]="False";
						virtualServerConfig.Properties.Update();

						try
						{
							logger.Info("About to get the destination file collection." ) ;
							SPFileCollection dFileColl = getDestFileCollection( dsite, theList, dfolder );
							logger.Info
								("Got the destination file collection.") ;
							
							String fileName = sName;
							logger.Info
								("About to add the file to the destination folder." );
							if( logger.IsDebugEnabled )
							{
								logger.Debug
									( "Going to add '" + fileName + "' to the destination folder." ) ;
							}
							file = dFileColl.Add( fileName, theContent, true); // overwrite = true
							logger.Info
								("Added the file to the destination folder." );
						}
						finally
						{
							virtualServerConfig.Properties["securityvalidation-enabled"]="True";
							virtualServerConfig.Properties.Update();
						}
					}
				}
			}
			else	// no security concerns, do it directly
			{
				logger.Info
					("About to get the destination file collection.") ;
				SPFileCollection dFileColl = getDestFileCollection( dsite, theList, dfolder );
				logger.Info
					("Got the destination file collection.") ;
						
				String fileName = sName;
				logger.Info
					("About to add the file to the destination folder." );
				if( logger.IsDebugEnabled )
				{
					logger.Debug
						( "Going to add '" + fileName + "' to the destination folder." ) ;
				}
				file = dFileColl.Add( fileName, theContent, true); // overwrite = true
				logger.Info
					("Added the file to the destination folder." );
			}


			return file;
		}


		/// <summary>
		/// Makes sure each '/'-separated segment of folders exists under the list's folder, or
		/// under the site's folder when no list is given, creating missing ones in order. For "A/B"
		/// it looks for &lt;list&gt;/A and adds A if absent, then does the same for
		/// &lt;list&gt;/A/B. Nothing happens when folders is null or empty.
		/// </summary>
		private bool isFolderExist( String site, String theList , String folders)
		{
			trace_logger.Entering() ;
			bool ret = false;

			if (folders != null && folders.Length > 0)
			{
				string[] folderArr = folders.Split('/') ;
				using( ZenteVex.SVCore.SiteWebPair sw = ZenteVex.SVCore.SVCoreUtility.GetSiteWebPair( site ) )
				{
					SPSite xsite = sw.Site ;

					SPWeb xweb = sw.Web;
					xweb.AllowUnsafeUpdates = true;

					SPFolder lfolder;
		
					if (theList != null && theList.Length > 0)  // given document library folder
					{
						lfolder = xweb.GetFolder( theList );
					}
					else
					{
						lfolder = xweb.GetFolder( site );
					}

					// create sub-folders if required

					SPFolder subFldr=lfolder;

					for (int i=0; i < folderArr.Length; i++)
					{

						// ServerRelativeUrl starts with '/', which Substring(1) drops before the
						// next segment is appended.
						if ( xweb.GetFolder(subFldr.ServerRelativeUrl.Substring(1) +"/"+ folderArr[i]).Exists)
						{
							subFldr = xweb.GetFolder(subFldr.ServerRelativeUrl.Substring(1) + "/" + folderArr[i]);					
						}
						else
						{
							subFldr = subFldr.SubFolders.Add(folderArr[i]);				
						}
					}
				}
			}
			
			trace_logger.Exiting() ;

			return ret;
		}
		/// <summary>
		/// Maps each Attachment element, found anywhere in the XML, to an AttachFileInfo that holds
		/// its Name twice, its Binding value and version 0. Every such element needs both Name and
		/// Binding attributes.
		/// </summary>
		private Hashtable getAttachInfo( string attachXml )
		{
			trace_logger.Entering() ;

			if( logger.IsDebugEnabled )
			{
				logger.Info
					("Attachment XML: {0}", attachXml);
			}

			Hashtable attachData = new Hashtable();
			
			XmlDocument doc = new XmlDocument();
			doc.LoadXml( attachXml );

			XmlNodeList nodes = doc.SelectNodes("//Attachment");
	
			string key;
			foreach (XmlNode node in nodes) 
			{
				// is there an attachment?
				key = node.Attributes["Name"].Value ;

				// Since there's only one pointer to the main file, and there'll be many
				// GUIDs, if previous binding pointer was overriden, then update it.
				if(attachData.Contains(key))
				{
					attachData.Remove(key);
				}

				attachData.Add(key, new AttachFileInfo(
					node.Attributes["Name"].Value,
					node.Attributes["Name"].Value,
					node.Attributes["Binding"].Value,
					0 ) );
			}

			trace_logger.Exiting() ;

			return attachData;
		}

		/// <summary>
		/// Builds the destination folder path and returns its Files collection. With a list, the
		/// path is the list plus "/folders" when folders is not empty, so Docs and A/B give
		/// Docs/A/B. Without a list, the site string loses one trailing '/' and folders loses one
		/// leading '/', so sites/x/ and /A give sites/x/A.
		/// </summary>
		private SPFileCollection getDestFileCollection( String site,  String theList , String folders )
		{
			trace_logger.Entering() ;

			SPFileCollection destFileColl = null;

			string rootFolder = null ;
			if (theList != null && theList.Length > 0)  // given document library folder
			{
				rootFolder = theList + ( ( folders != null && folders.Length > 0 ) ? "/" + folders : "" ) ;
			}
			else
			{
				rootFolder = site ;
				if ( rootFolder.EndsWith("/") )
				{
					rootFolder = rootFolder.Substring(0, rootFolder.Length - 1 ) ;
				}

				if (folders != null &&  folders.StartsWith("/") )
				{
					folders = folders.Substring(1);	
				}
			
				rootFolder += (folders != null && folders.Length > 0) ? "/" + folders : "";
			}

			using( ZenteVex.SVCore.SiteWebPair sw = ZenteVex.SVCore.SVCoreUtility.GetSiteWebPair( site ) )
			{
				SPSite xsite = sw.Site ;

				SPWeb xweb = sw.Web;
				xweb.AllowUnsafeUpdates = true;

				if( logger.IsDebugEnabled )
				{
					logger.Debug
						( "About to get the folder: {0}", rootFolder ) ;
				}
			
				SPFolder destFolder = xweb.GetFolder( rootFolder ) ;

				destFileColl = destFolder.Files;
			}

			trace_logger.Exiting() ;
			return destFileColl;
		}
	}

	//==========================================================================

	internal class AttachFileInfo
	{
		/// <summary>
		/// Holds one attachment's name, versioned name, binding group and version; the constructor
		/// sets them once and only getters expose them.
		/// </summary>
		private string _name ;
		private string _verName ;
		private string _bindingGroup ;
		private int _version ;

		internal string Name { get { return _name ; } }
		internal string VersionedName { get { return _verName ; } }
		internal string BindingGroup { get { return _bindingGroup ; } }
		internal int Version { get { return _version ; } }

		internal AttachFileInfo(
			string name,
			string verName,
			string bindingGroup,
			int version )
		{
			_name = name;
			_verName = verName;
			_bindingGroup = bindingGroup;
			_version = version;
		}
	}

}

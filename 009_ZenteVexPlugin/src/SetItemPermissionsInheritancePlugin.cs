/*
 * Sets or breaks role inheritance on one list item, folder item or document library.
 * OnWorkFlowEvent first resolves the target from the parsed arguments: a file path fixes the site,
 * list and item, and otherwise any missing value falls back to the workflow's own site, list and
 * item. In an elevated block it then reopens the site with the user token of the current Windows
 * identity. It acts only when the target's HasUniqueRoleAssignments differs from the requested
 * inherit state. ApplyInheritanceOnLibrary and ApplyInheritanceOnListItem make the change and save
 * it with AllowUnsafeUpdates temporarily enabled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Principal;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

using ZenteVex.PluginHelper;
using ZenteVex.Service;
using ZenteVex.SVCore;

namespace ZenteVex.Plugin {
	public class SetItemPermissionsInheritancePlugin : PluginCommon, IWFPluginAction {
		// members
		private bool forceInheritFromParen = false;
		private static SVLogger logger = SVLogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType.ToString() );
		private static SVLogger trace_logger = SVLogManager.GetLogger( "Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString() );
		private static SVLogger timer_logger = SVLogManager.GetLogger( "Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString() );

		// constructors
		// instance methods
		/// <summary>
		/// The ForceInheritFromParent property.
		/// </summary>
		public bool ForceInheritFromParen {
			get { return forceInheritFromParen; }
			set { forceInheritFromParen = value; }
		}

		/// <summary>
		/// The "on workflow event" method.
		/// </summary>
		/// <returns>A boolean value that indicates whether the item should be updated after a plugin action is executed.</returns>
		public bool OnWorkFlowEvent() {
			trace_logger.Entering();
			Hashtable arguments_ = ParseArguments( arguments, true );
			// inherit=<true|false>,
			// copy=<true|false> (affects how SPSecurableObject.BreakRoleInheritance is called, only true if inherit is false),
			// site=<if null, default workflow site>,
			// list=<if null, default workflow list>,
			// itemid=<if null, default work item item id>,
			// folder=<optional, supercedes list and itemid tokens>,
			// filepath=<optional, supercedes site, list, and itemid tokens>
			bool theInherit = IsAffirmative( ( string )arguments_[ "inherit" ] );
			bool theCopy = IsAffirmative( ( string )arguments_[ "copy" ] );
			string theSiteUrl = ( string )arguments_[ "site" ];
			string theListName = ( string )arguments_[ "list" ];
			string theItemIdString = ( string )arguments_[ "itemid" ];
			string theFolder = ( string )arguments_[ "folder" ];
			string theFilePath = ( string )arguments_[ "filepath" ];

			// The forced setting is applied after parsing, so it wins over inherit=false.
			if ( ForceInheritFromParen ) {
				theInherit = true;
			}

			// When a file path is given, look up its list and item
			// on an elevated site object.
			if ( theFilePath != null && theFilePath.Length > 0 ) {
				// theSiteUrl becomes the file path itself, which discards any site argument. The
				// list title and item id found here also replace the list and itemid arguments.
				// The folder argument, if given, still wins later.
				SVCoreUtility.RunWithElevatedPrivileges(
					delegate()
					{
						theSiteUrl = theFilePath;
						using ( SiteWebPair pair = SVCoreUtility.GetSiteWebPair( theSiteUrl ) ) {
							SPSite _site = pair.Site;
							SPWeb _web = pair.Web;
							SPFile theFile = _web.GetFile( theFilePath );
							theListName = theFile.Item.ParentList.Title;
							theItemIdString = theFile.Item.ID.ToString();
						}
					}
					);
			} else {
				// Only empty tokens fall back. For example, with no tokens at all the target is
				// item itemId in list listName on the site at hostName + relativeURL.
				if ( string.IsNullOrEmpty( theSiteUrl ) ) {
					theSiteUrl = hostName + relativeURL;
				}
				if ( string.IsNullOrEmpty( theListName ) ) {
					theListName = listName;
				}
				if ( string.IsNullOrEmpty( theItemIdString ) ) {
					theItemIdString = itemId.ToString();
				}
			}
			
			// The first SPSite is opened only to find the SPUser whose login matches the current
			// Windows identity and to take that user's token.
			SVCoreUtility.RunWithElevatedPrivileges(
				delegate()
				{
					logger.Info( "About to get the current user token." );
					SPUserToken theUserToken;
					using ( SPSite theSite = new SPSite( theSiteUrl ) ) {
						using ( SPWeb theWeb = theSite.OpenWeb() ) {
							theUserToken = theWeb.AllUsers[ WindowsIdentity.GetCurrent().Name ].UserToken;
						}
					}
					logger.Info( "Got the current user token." );
					// Everything below runs on a site opened with that token, so reads and updates
					// happen under that user.
					using ( SPSite theSite = new SPSite( theSiteUrl, theUserToken ) ) {
						using ( SPWeb theWeb = theSite.OpenWeb() ) {
							SPListItem theListItem = null;
							// A folder token takes precedence over the list and itemid tokens.
							if ( !string.IsNullOrEmpty( theFolder ) ) {
								logger.Info( "Folder is non-null." );
								SPFolder theSPFolder = theWeb.GetFolder( theFolder );
								// A folder with no list item is a library's root folder, so the
								// library itself is changed instead. theListItem then stays null
								// and the item block below is skipped.
								if ( theSPFolder.Item != null ) {
									logger.Info( "BRANCH: Folder item is non-null." );
									theListItem = theSPFolder.Item;
								} else {
									logger.Info( "BRANCH: Folder item is null." );
									// ContainingDocumentLibrary is the library's GUID. If that
									// list is not a document library, the cast throws
									// InvalidCastException.
									SPDocumentLibrary library = ( SPDocumentLibrary )theWeb.Lists[ theSPFolder.ContainingDocumentLibrary ];
									// A change is made only when the current state differs:
									// inherit=true resets unique permissions, and inherit=false
									// breaks inheritance that is still in place. Any other
									// combination leaves the library untouched.
									if ( theInherit ) {
										logger.Info( "BRANCH: Inherit is true." );
										if ( library.HasUniqueRoleAssignments ) {
											logger.Info( "BRANCH: List item has unique permissions." );
											ApplyInheritanceOnLibrary( theWeb, library, true, theCopy );
										}
									} else {
										logger.Info( "Inherit is false." );
										if ( !library.HasUniqueRoleAssignments ) {
											logger.Info( "BRANCH: List item does not have unique permissions." );
											ApplyInheritanceOnLibrary( theWeb, library, false, theCopy );
										}
									}
								}
							} else {
								logger.Info( "BRANCH: Getting the list item by ID." );
								SPList theList = theWeb.Lists[ theListName ];
								// Convert.ToInt32 throws FormatException on a non-numeric itemid
								// token.
								theListItem = theList.GetItemById( Convert.ToInt32( theItemIdString ) );
							}
							// Same rule as for the library: for example, inherit=false, copy=true
							// on an item that still inherits calls BreakRoleInheritance(true),
							// which starts the item's unique permissions from its parent's
							// assignments.
							if ( theListItem != null ) {
								logger.Info( "BRANCH: List item is non-null." );
								if ( theInherit ) {
									logger.Info( "BRANCH: Inherit is true." );
									if ( theListItem.HasUniqueRoleAssignments ) {
										logger.Info( "BRANCH: List item has unique permissions." );
										ApplyInheritanceOnListItem( theWeb, theListItem, true, theCopy );
									}
								} else {
									logger.Info( "BRANCH: Inherit is false." );
									if ( !theListItem.HasUniqueRoleAssignments ) {
										logger.Info( "BRANCH: List item does not have unique permissions." );
										ApplyInheritanceOnListItem( theWeb, theListItem, false, theCopy );
									}
								}
							}
						}
					}
				}
				);
			trace_logger.Exiting();
			return true;
		}

		/// <summary>
		/// reset=true calls ResetRoleInheritance, and reset=false calls
		/// BreakRoleInheritance(theCopy). theCopy only matters on that break path.
		/// </summary>
		private void ApplyInheritanceOnLibrary( SPWeb theWeb, SPDocumentLibrary library, bool reset, bool theCopy ) {
			trace_logger.Entering();
			// The web's previous AllowUnsafeUpdates value is saved and restored after Update, so
			// the caller's setting is kept once the change is saved.
			bool currentSetting = theWeb.AllowUnsafeUpdates;
			theWeb.AllowUnsafeUpdates = true;
			if ( reset ) {	// equivalent to Inherit == true
				logger.Info( "BRANCH: ResetRoleInheritance on library" );
				library.ResetRoleInheritance();
			} else {
				logger.Info( "BRANCH: BreakRoleInheritance on library" );
				library.BreakRoleInheritance( theCopy );
			}
			library.Update();
			theWeb.AllowUnsafeUpdates = currentSetting;
			trace_logger.Exiting();
		}

		/// <summary>
		/// Works the same way as ApplyInheritanceOnLibrary, but on a single list item; the item's
		/// Update saves the new inheritance state.
		/// </summary>
		private void ApplyInheritanceOnListItem( SPWeb theWeb, SPListItem theListItem, bool reset, bool theCopy ) {
			trace_logger.Entering();
			bool currentSetting = theWeb.AllowUnsafeUpdates;
			theWeb.AllowUnsafeUpdates = true;
			if ( reset ) {	// equivalent to Inherit == true
				logger.Info( "BRANCH: ResetRoleInheritance on theListItem" );
				theListItem.ResetRoleInheritance();
			} else {
				logger.Info( "BRANCH: BreakRoleInheritance on theListItem" );
				theListItem.BreakRoleInheritance( theCopy );
			}
			theListItem.Update();
			theWeb.AllowUnsafeUpdates = currentSetting;
			trace_logger.Exiting();
		}
		
	} // end SetItemPermissionsInheritancePlugin class
	
} // end ZenteVex.Plugin namespace

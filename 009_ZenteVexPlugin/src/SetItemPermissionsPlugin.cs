/*
 * Grants one or more permission levels to users and site groups on an item or folder.
 * OnWorkFlowEvent requires the username and permission arguments, splits both on commas, and
 * resolves the target site, list id and item id from optional arguments, falling back to the
 * workflow's own values. Inside one elevated SiteWebPair it loops over every name: names
 * containing a backslash are looked up as users, and the rest as site groups. For each principal
 * it calls an SVCoreUtility.SetItemPermissions overload once per non-empty permission, choosing
 * the folder form when a folder is given and the list and item form otherwise. A failure is logged
 * and rethrown, so it stops the remaining names.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Linq;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

using ZenteVex.PluginHelper;
using ZenteVex.Service;
using ZenteVex.SVCore;

namespace ZenteVex.Plugin {
	public class SetItemPermissionsPlugin : PluginCommon, IWFPluginAction {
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
			Hashtable arguments_ = ParseArguments( arguments, true );
			// username=<comma-separated tokens, contains domain>,
			// permission=<comma-separated tokens>,
			// site=<optional, WF must have DB access to perform this on a different site>,
			// list=<optional, null for current list, WF must have DB access to perform this on a arbitrary list>,
			// itemid=<optional, null for GetItemId::Current, fill in an integer for arbitary item>,
			// folder=<optional, fill in site-relative folder path>,
			// copyfromparent=<optional bool, defaults to true, true allows you to copy permissions from parent of folder>

			ValidateRequiredArgument( arguments_, "username" );
			ValidateRequiredArgument( arguments_, "permission" );
			
			string theUserName = ( string )arguments_[ "username" ];
			string thePermission = ( string )arguments_[ "permission" ];
			string theSiteUrl = ( string )arguments_[ "site" ];
			// An empty or absent site token falls back to the workflow item's web, hostName +
			// relativeURL.
			if ( string.IsNullOrEmpty( theSiteUrl ) ) {
				theSiteUrl = hostName + relativeURL;
			}
			string theListName = ( string )arguments_[ "list" ];
			string theItemIdString = ( string )arguments_[ "itemid" ];
			string theFolder = ( string )arguments_[ "folder" ];
			// copyfromparent defaults to true, and IsAffirmative overrides it only when the token
			// is present.
			bool copyFromParent = true;
			if ( ( string )arguments_[ "copyfromparent" ] != null ) {
				copyFromParent = IsAffirmative( ( string )arguments_[ "copyfromparent" ] );
			}
			// filepath is read although the argument list above omits it. It is used only when
			// itemid is empty.
			string theFilePath = ( string )arguments_[ "filepath" ];
			if ( logger.IsDebugEnabled ) {
				logger.Debug( "User Name: {0}", theUserName );
				logger.Debug( "Permission: {0}", thePermission );
				logger.Debug( "Site URL: {0}", theSiteUrl );
				logger.Debug( "List Name: {0}", theListName );
				logger.Debug( "Item ID: {0}", theItemIdString );
				logger.Debug( "Folder: {0}", theFolder );
				logger.Debug( "File Path: {0}", theFilePath );
			}
			// Entries are trimmed and empty ones skipped in the loops below. For example,
			// "DOMAIN\a, Owners," gives DOMAIN\a as a user, Owners as a group, and an empty entry
			// that is ignored.
			string[] theUserNames = theUserName.Split( new char[] { ',' } );
			string[] thePermissions = thePermission.Split( new char[] { ',' } );
			SVCoreUtility.RunWithElevatedPrivileges(
				delegate()
				{
					// With a file path and no itemid, the file path is opened as the site URL, so
					// the pair resolves to the site and web that contain the file.
					if ( theFilePath != null && theFilePath.Length > 0 ) {
						if ( theItemIdString == null || theItemIdString.Length == 0 ) {
							theSiteUrl = theFilePath;
						}
					}
					using ( SiteWebPair pair = SVCoreUtility.GetSiteWebPair( theSiteUrl ) ) {
						SPSite _site = pair.Site;
						SPWeb _web = pair.Web;
						Guid _siteId = _site.ID;
						Guid _webId = _web.ID;
						// The list id starts as the workflow's listId string parsed as a GUID. It
						// is then replaced by the file's parent list when the file path is used,
						// and finally by the named list, so a list token beats a file path.
						Guid _listId = new Guid( listId );
						if ( theFilePath != null && theFilePath.Length > 0 ) {
							if ( theItemIdString == null || theItemIdString.Length == 0 ) {
								logger.Info( "File Path is non-null.  About to get item id string and list GUID." );
								SPFile theFile = _web.GetFile( theFilePath );
								theItemIdString = theFile.Item.ID.ToString();
								_listId = theFile.Item.ParentList.ID;
							}
						}
						if ( !string.IsNullOrEmpty( theListName ) ) {
							logger.Info( "List name is non-null.  About to get SPList." );
							SPList theList = _web.Lists[ theListName ];
							logger.Info( "Got SPList." );
							_listId = theList.ID;
						}
						logger.Info( "About to set item permissions on each item." );
						// Work is names × permissions: two names and three permissions give up to
						// six SetItemPermissions calls.
						for ( int i = 0; i < theUserNames.Length; i++ ) {
							theUserName = theUserNames[ i ].Trim();
							if ( theUserName.Length > 0 ) {
								if ( logger.IsDebugEnabled ) {
									logger.Debug( "User Name: {0}", theUserName );
								}
								try {
									bool isUser = true;
									// A backslash is the only test: any name without one, even a
									// real login, is treated as a site group name.
									isUser = ( theUserName.IndexOf( "\\" ) != -1 );
									if ( isUser ) {
										logger.Info( "BRANCH: Looks like a user." );
										logger.Info( "About to look up the user." );
										// The converted name is used both as the key into AllUsers
										// and as the login name passed on to SetItemPermissions.
										theUserName = SVCoreUtility.GetClaimsEquivalent( theUserName, _siteId, _webId );
										SPUser theUser = _web.AllUsers[ theUserName ];
										logger.Info( "Looked up the user." );
										if ( theUser != null ) {
											logger.Info( "SPUser was non-null." );
											string theLoginName = theUserName;
											string theFullName = theUser.Name;
											string theEmail = theUser.Email;
											if ( logger.IsDebugEnabled ) {
												logger.Debug( "Login Name: {0}", theLoginName );
												logger.Debug( "Full Name: {0}", theFullName );
												logger.Debug( "Email: {0}", theEmail );
											}
											for ( int j = 0; j < thePermissions.Length; j++ ) {
												thePermission = thePermissions[ j ].Trim();
												if ( logger.IsDebugEnabled ) {
													logger.Debug( "Permission: {0}", thePermission );
												}
												if ( thePermission.Length > 0 ) {
													logger.Info( "About to set the permissions." );
													// A folder token sends the call to the folder
													// overload, which ignores the list id and item id.
													if ( !string.IsNullOrEmpty( theFolder ) ) {
														logger.Info( "BRANCH: Folder is non-null." );
														SVCoreUtility.SetItemPermissions(
															_siteId,
															_webId,
															theFolder,
															thePermission,
															theLoginName,
															theFullName,
															theEmail,
															copyFromParent
															);
														logger.Info( "Set the permissions." );
													} else {
														logger.Info( "BRANCH: Folder is null." );
														// The item id is the workflow's itemId unless an
														// itemid token was given or was filled in from the
														// file path.
														int theItemId = itemId;
														if ( theItemIdString != null && theItemIdString.Length > 0 ) {
															theItemId = Convert.ToInt32( theItemIdString );
														}
														logger.Info( "Got the item id." );
														SVCoreUtility.SetItemPermissions(
															_siteId,
															_webId,
															_listId,
															theItemId,
															thePermission,
															theLoginName,
															theFullName,
															theEmail,
															copyFromParent
															);
														logger.Info( "Set the permissions." );
													}
												}
											}
										}
									} else {
										logger.Info( "BRANCH: Looks like a group." );
										logger.Info( "About to look up the group." );
										// Group names are looked up in the site collection's
										// groups, and a null result skips the name.
										SPGroup theGroup = _web.SiteGroups[ theUserName ];
										logger.Info( "Looked up the group." );
										if ( theGroup != null ) {
											logger.Info( "BRANCH: SPGroup was non-null." );
											for ( int j = 0; j < thePermissions.Length; j++ ) {
												thePermission = thePermissions[ j ].Trim();
												if ( logger.IsDebugEnabled ) {
													logger.Debug( "Permission: {0}", thePermission );
												}
												if ( thePermission.Length > 0 ) {
													logger.Info( "About to set the permissions." );
													if ( !string.IsNullOrEmpty( theFolder ) ) {
														logger.Info( "BRANCH: Folder is non-null." );
														SVCoreUtility.SetItemPermissions(
															_siteId,
															_webId,
															theFolder,
															thePermission,
															( SPPrincipal )theGroup,
															copyFromParent
															);
													} else {
														logger.Info( "BRANCH: Folder is null." );
														int theItemId = itemId;
														if ( theItemIdString != null && theItemIdString.Length > 0 ) {
															theItemId = Convert.ToInt32( theItemIdString );
														}
														logger.Info( "Got the item id." );
														SVCoreUtility.SetItemPermissions(
															_siteId,
															_webId,
															_listId,
															theItemId,
															thePermission,
															( SPPrincipal )theGroup,
															copyFromParent
															);
													}
													logger.Info( "Set the permissions." );
												}
											}
										}
									}
								} catch ( Exception e ) {
									// The error is logged and rethrown, which ends the loop.
									// Permissions already granted to earlier names or levels stay
									// in place.
									logger.Error( "Exception thrown: {0}", e.ToString() );
									throw e;
								}
							}
						}
						logger.Info( "Set item permissions on each item." );
					}
				}
				);
			trace_logger.Exiting();
			return true;
		}
	
	} // end SetItemPermissionsPlugin class
	
} // end ZenteVex.Plugin namespace

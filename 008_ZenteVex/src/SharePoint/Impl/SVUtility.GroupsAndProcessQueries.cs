/*
 * Builds the client-side JavaScript that lays out a table of performer-selection markup for one
 * group of a process definition, and offers lookups that tie list items and files to workflow
 * processes. For each performer definition, GetGroupJavascript picks a resolution manager, either
 * from the merged configuration options or from the performer itself, and may load the item's
 * FormXml through SharePoint. It then asks the manager for markup, passing along a map and a
 * running index that are shared across performers. The role-to-login table from GetGroupData is
 * fetched once per call and handed to every performer. The other helpers form reference IDs of the
 * shape "listguid;itemid" and feed them to workflow queries for running processes, process IDs,
 * last approved versions and pending master-sync properties. Service objects come from
 * InstanceFactory.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;

using ZenteVex.Core;
using ZenteVex.Model;
using ZenteVex.SVCore;
using ZenteVex.View;
using ZenteVex.WorkFlow;

using ctx = ZenteVex.Core.Constants;
using Microsoft.SharePoint;

namespace ZenteVex.SharePoint.Impl
{
	/// <summary>
	/// This class implements a number of public utility
	/// functions.
	/// </summary>
	public partial class SVUtility
	{

		#region Public methods

		/// <summary>
		/// Returns a MarkupInfo with an empty first string, the generated script, and the performer
		/// definitions whose markup came back non-null, in input order. Every written line assigns
		/// to or appends to a client variable named html, so the caller's page must declare that
		/// variable before running the script.
		/// </summary>
		public static MarkupInfo GetGroupJavascript(
			SVTransactionContext theTransactionContext,
			WFContext theContext,
			WFProcessDef theProcessDef,
			string theGroup,
			Guid theSiteId,
			Guid theWebId,
			bool theGlobalIncludeSelf,
			string theCurrentUserName,
			string theReferenceId,
			IList thePerformerDefs,
			bool theAllowNone,
			bool theDeferLoading,
			bool theReassignSwimLane,
			string theBinding,
			Hashtable theSelectedUsers,
			Hashtable theCache,
			SVDateTime svDT)
		{
			trace_logger.Entering();
			if ( logger.IsDebugEnabled )
			{
				logger.Debug( "Process Def ID: {0}", theProcessDef.getId() );
				logger.Debug( "Process Def Name: {0}", theProcessDef.getName() );
				logger.Debug( "Group: {0}", theGroup );
				logger.Debug( "Site Guid: {0}", SafeToString( theSiteId ) );
				logger.Debug( "Web Guid: {0}", SafeToString( theWebId ) );
				logger.Debug( "Global Include Self: {0}", theGlobalIncludeSelf );
				logger.Debug( "Current User Name: {0}", SafeToString( theCurrentUserName ) );
				logger.Debug( "Reference ID: {0}", theReferenceId );
				logger.Debug( "Performer Defs: {0}", thePerformerDefs );
				if ( thePerformerDefs != null )
				{
					foreach ( WFPerformerDef performerDef in thePerformerDefs )
					{
						logger.Debug( "Performer Def Name: {0}", performerDef.getName() );
						logger.Debug( "Performer Def Role: {0}", performerDef.getRole() );
					}
				}
				logger.Debug( "Allow None: {0}", theAllowNone );
			}

			// The writer gathers the script one statement per line, and aPerformerDefList gathers
			// only the performers that actually produced markup.
			StringWriter aWriter = new StringWriter();
			ArrayList aPerformerDefList = new ArrayList();

			// A null list means the caller left the choice to the process definition, so its own
			// performer definitions are used. An empty but non-null list is kept as it is and
			// yields a table with no rows.
			if ( thePerformerDefs == null )
			{
				//#### LOG ####
				logger.Info( "Performer Defs was null.  Get from the process definition." );

				thePerformerDefs = theProcessDef.getPerformerDefs();
			}

			// If neither the caller nor the process definition supplies performers, nothing is
			// written and the script is the empty string.
			if ( thePerformerDefs != null )
			{
				aWriter.WriteLine( "html = \"<table border=\\\"1\\\" cellspacing=\\\"0\\\" cellpadding=\\\"0\\\" style=\\\"width: 100%\\\">\";" );

				// Configuration and group data are resolved once, before the loop, and every
				// performer shares them. The same configurationContext is also reused for each
				// resolver lookup.
				IConfigurationFactory configurationFactory = (IConfigurationFactory) InstanceFactory.GetInstance().GetClassInstance( typeof( IConfigurationFactory ) );
				SVConfigurationContext configurationContext = new SVConfigurationContext( theSiteId, theWebId );
				IConfiguration configuration = configurationFactory.GetConfiguration( configurationContext );
				Hashtable configurationHash = configuration.GetHashtable();
				Hashtable groupDataHash = GetGroupData( theContext, theProcessDef, theGroup );

				// Every markup context gets this same map instance, so whatever one resolver
				// stores in it can be seen by the resolvers for later performers.
				Hashtable mapHash = new Hashtable();
				// The index runs across performers: it is passed into each markup context and read
				// back afterwards. For example, if the first resolver moves it from 0 to 3, the
				// second one starts at 3.
				int aCurrentIndex = 0;

				foreach ( WFPerformerDef performerDef in thePerformerDefs )
				{
					if ( logger.IsDebugEnabled )
					{
						logger.Debug( "Processing WFPerformerDef: {0}", performerDef.getName() );
					}

					// The performer is bound to the process definition before its options, role
					// resolution and arguments are read.
					performerDef.setProcessDef( theProcessDef );

					// The merged table both selects the resolver and travels inside the markup
					// context, so options from the configuration and from the performer reach the
					// resolver together.
					Hashtable optionsHash =
						MergeHashtables( configurationHash, performerDef.getOptionsHashtable() );
					string theRoleResolutionFullName;
					string theArguments = null;

					// When the options name a resolver, theArguments stays null and
					// ReplaceExtendedAttributes is skipped. Only the performer-object branch takes
					// arguments from the performer.
					if ( optionsHash[ "PerformerResolutionManager" ] != null )
					{
						//#### LOG ####
						logger.Info( "About to get the participant resolver from the options." );

						theRoleResolutionFullName = optionsHash[ "PerformerResolutionManager" ].ToString();

						//#### LOG ####
						logger.Info( "Got the participant resolver from the options." );

						if ( logger.IsDebugEnabled )
						{
							logger.Debug( "Participant Resolver: {0}, Arguments: {1}", theRoleResolutionFullName, HidePassword( theArguments ) );
						}
					}
					else
					{
						//#### LOG ####
						logger.Info( "About to get the participant resolver from the performer object." );

						// A missing or empty role resolution falls back to "SelectFromRole". For
						// example, null becomes "SelectFromRole" while "Custom" stays "Custom".
						theRoleResolutionFullName = performerDef.getRoleResolution();

						if ( theRoleResolutionFullName == null ||
							theRoleResolutionFullName.Length == 0 )
						{
							theRoleResolutionFullName = "SelectFromRole";
						}

						theArguments = performerDef.getRoleResolutionArguments();

						if ( logger.IsDebugEnabled )
						{
							logger.Debug( "Arguments Before: {0}", HidePassword( theArguments ) );
						}

						//#### LOG ####
						logger.Info( "About to call ReplaceExtendedAttributes." );

						// Extended-attribute substitution runs on the raw arguments before they
						// reach the factory, and the logged value is the substituted one.
						theArguments = ReplaceExtendedAttributes( theArguments, theProcessDef );

						//#### LOG ####
						logger.Info( "Called ReplaceExtendedAttributes." );

						//#### LOG ####
						logger.Info( "Got the participant resolver from the performer object." );

						if ( logger.IsDebugEnabled )
						{
							logger.Debug( "Participant Resolver: {0}, Arguments: {1}", theRoleResolutionFullName, HidePassword( theArguments ) );
						}
					}

					// The factory is fetched again for every performer, and it builds the manager
					// from the resolver name, its arguments and the site/web context.
					IPerformerResolutionManagerFactory performerResolutionManagerFactory =
						(IPerformerResolutionManagerFactory) InstanceFactory.GetInstance().
						GetClassInstance( typeof( IPerformerResolutionManagerFactory ) );

					//#### LOG ####
					logger.Info( "About to get the participant resolver object from the factory." );

					IPerformerResolutionManager performerResolutionManager =
						performerResolutionManagerFactory.GetPerformerResolutionManager( theRoleResolutionFullName, theArguments, configurationContext );

					//#### LOG ####
					logger.Info( "Got the participant resolver object from the factory." );

					if ( logger.IsDebugEnabled )
					{
						logger.Debug( "Participant Resolver Object: {0}", performerResolutionManager );
					}


					// Selected users are keyed by performer name. The list stays null when no
					// table is given or when the performer has no entry.
					IList aSelectedUserNameList = null;

					if ( theSelectedUsers != null )
					{
						aSelectedUserNameList = (IList) theSelectedUsers[ performerDef.getName() ];
					}

					// FormXml is loaded only when there is a non-empty reference ID and both site
					// and web GUIDs are non-empty. Otherwise the markup context receives null.
					string theFormXml = null;
					if ( theReferenceId != null &&
						theReferenceId.Length > 0 &&
						theSiteId != Guid.Empty &&
						theWebId != Guid.Empty )
					{
						bool handled = false;

						// The web already open in the transaction context is preferred. The
						// elevated path below runs only when there is no transaction context or it
						// returns no web.
						if ( theTransactionContext != null )
						{
							SPWeb aWeb = theTransactionContext.GetWeb( theWebId );
							if ( aWeb != null )
							{
								handled = true;

								SPListItem theListItem = GetListItem( theReferenceId, aWeb );

								// FormXml is read only when the item's parent list passes
								// IsFormExList. Items in other lists leave theFormXml null.
								if ( SVCoreUtility.IsFormExList( theListItem.ParentList ) )
								{
									theFormXml = (string)theListItem[ "FormXml" ];
								}
							}
						}

						if ( !handled )
						{
							// The anonymous method writes theFormXml straight into the enclosing
							// local, so the value is available after RunWithElevatedPrivileges
							// returns.
							SPSecurity.CodeToRunElevated elevatedAction = delegate(){
								SiteWebPair siteWebPair = null;
								try
								{
									siteWebPair = SVCoreUtility.GetSiteWebPair( theSiteId, theWebId );
									SPSite aSite = siteWebPair.Site;
									SPWeb aWeb = siteWebPair.Web;
									SPListItem theListItem = GetListItem( theReferenceId, aWeb );

									if ( SVCoreUtility.IsFormExList( theListItem.ParentList ) )
									{
										theFormXml = (string)theListItem[ "FormXml" ];
									}
								}
								finally
								{
									if ( siteWebPair != null )
									{
										siteWebPair.Dispose();
										siteWebPair = null;
									}
								}
							};

							SVCoreUtility.RunWithElevatedPrivileges( elevatedAction );
						}
					}


					// The markup context carries the shared map, the merged options, the group
					// data, any FormXml, the selected user names and the current running index
					// into the resolver.
					PerformerResolutionManagerGetMarkupContext markupContext =
						new PerformerResolutionManagerGetMarkupContext(
						theTransactionContext,
						performerDef,
						theProcessDef,
						theSiteId,
						theWebId,
						mapHash,
						theCurrentUserName,
						optionsHash,
						groupDataHash,
						theGroup,
						theReferenceId,
						theFormXml,
						theAllowNone,
						theDeferLoading,
						theReassignSwimLane,
						0,
						0,
						false,
						null,
						null,
						null,
						null,
						null,
						theBinding,
						aSelectedUserNameList,
						aCurrentIndex,
						theCache,
						svDT,
						theContext );

					// A null markup result drops the performer from both the script and the
					// returned list. A non-null result is written as-is into the script.
					String result = performerResolutionManager.GetMarkup( markupContext );
					aCurrentIndex = markupContext.CurrentIndex;

					if ( logger.IsDebugEnabled )
					{
						logger.Debug( "Markup: {0}", result );
					}

					if ( result != null )
					{
						aPerformerDefList.Add( performerDef );
						aWriter.WriteLine( result );
					}
				}

				//Store the number of performers to allow front-end validation
				aWriter.WriteLine( "\r\n\t\t\t\thtml += \"<input type=\\\"hidden\\\" id=\\\"PerformerCount\\\" name=\\\"PerformerCount\\\" value=\\\"" + thePerformerDefs.Count.ToString() + "\\\">\";" );
				// The hidden PerformerCount written above takes the count of all performer
				// definitions, including those with null markup, so it can be larger than the
				// returned list.
				aWriter.WriteLine( "html += \"</table>\";" );
			}

			// StringWriter.ToString still returns the accumulated text after Close, so closing
			// before building MarkupInfo loses nothing.
			aWriter.Close();

			MarkupInfo result2 = new MarkupInfo( "", aWriter.ToString(), aPerformerDefList );
			trace_logger.Exiting();
			return result2;
		}

		/// <summary>
		/// Masks password values in resolver argument strings before they are logged. It runs four
		/// passes of SearchAndHidePasswords, each with its own prefix and key ("password=", "Pwd=",
		/// "Password="), and every pass uses the same "Password=XXXXXX" replacement.
		/// </summary>
		private static string HidePassword( string hidePWInMe )
		{
			string retVal = hidePWInMe;
			retVal = SVLogUtility.SearchAndHidePasswords( retVal, "\",\"domain=", "password=", "Password=XXXXXX" );
			retVal = SVLogUtility.SearchAndHidePasswords(retVal, "\",\"domain=\"", "Pwd=", "Password=XXXXXX" );
			retVal = SVLogUtility.SearchAndHidePasswords( retVal, "\",\"domain=", "Password=", "Password=XXXXXX" );
			retVal = SVLogUtility.SearchAndHidePasswords( retVal, "\",\"query=", "Pwd=", "Password=XXXXXX" );

			return retVal;
		}

		/// <summary>
		/// Only process definitions with the Predefined assignment style return group names; any
		/// other style gives an empty list. Names keep their first-seen order and are deduplicated
		/// with a hashtable, so rows for groups A, B, A yield [A, B].
		/// </summary>
		private static IList GetGroupNames( WFContext theContext, WFProcessDef theProcessDef )
		{
			trace_logger.Entering();
			ArrayList aGroupNameList = new ArrayList();

			if ( theProcessDef.getAssignmentStyle() == WFAssignmentStyle.Predefined )
			{
				WFActorGroup[] actorGroupArray =
					WFActorGroup.query( theContext, "ProcessDefId=" + theProcessDef.getId() );

				if ( actorGroupArray != null )
				{
					Hashtable tempGroupHash = new Hashtable();
					for ( int i = 0; i < actorGroupArray.Length; i++ )
					{
						if ( tempGroupHash[ actorGroupArray[ i ].GroupName ] == null )
						{
							aGroupNameList.Add( actorGroupArray[ i ].GroupName );
							tempGroupHash.Add( actorGroupArray[ i ].GroupName, 1 );
						}
					}
				}
			}
			trace_logger.Exiting();
			return aGroupNameList;
		}

		/// <summary>
		/// Maps each role name to an ArrayList of actor logins for the given process and group.
		/// Rows (Approver, u1), (Approver, u2), (Reviewer, u3) yield {Approver: [u1, u2], Reviewer:
		/// [u3]}. Duplicate logins are kept, and a null query result gives an empty table.
		/// </summary>
		private static Hashtable GetGroupData( WFContext theContext, WFProcessDef theProcessDef, string theGroup )
		{
			trace_logger.Entering();
			Hashtable aRoleHash = new Hashtable();

			//#### LOG ####
			logger.Info( "About to query by the process id and group name." );
			if ( logger.IsDebugEnabled )
			{
				logger.Debug( "Querying for group '{0}'.", theGroup );
			}

			WFActorGroup[] actorGroupArray = WFActorGroup.queryByProcessIdAndGroupName( theContext, theProcessDef.getId(), theGroup );

			//#### LOG ####
			logger.Info( "Queried by the process id and group name." );

			if ( actorGroupArray != null )
			{
				//#### LOG ####
				logger.Info( "About to iterate through the actor groups." );

				for ( int i = 0; i < actorGroupArray.Length; i++ )
				{
					if ( logger.IsDebugEnabled )
					{
						logger.Debug( "Processing '{0}'.", actorGroupArray[ i ].RoleName );
					}

					// The list is created lazily and stored before the login is added, so the
					// first row for a role both creates its entry and fills it.
					ArrayList aNameList = (ArrayList) aRoleHash[ actorGroupArray[ i ].RoleName ];
					if ( aNameList == null )
					{
						aNameList = new ArrayList();
						aRoleHash[ actorGroupArray[ i ].RoleName ] = aNameList;
					}

					//#### LOG ####
					logger.Info( "About to add the login to the group." );

					aNameList.Add( actorGroupArray[ i ].ActorLogin );

					if ( logger.IsDebugEnabled )
					{
						logger.Debug( "Added the login '{0}'.", actorGroupArray[ i ].ActorLogin );
					}
				}

				//#### LOG ####
				logger.Info( "Iterated through the actor groups." );
			}
			trace_logger.Exiting();
			return aRoleHash;
		}

		/// <summary>
		/// Normalises a list GUID into the reference-ID form: one leading "{" and one trailing "}"
		/// are stripped and the rest is lowercased before joining with ";". For example,
		/// "{ABCD-12}" and "7" give "abcd-12;7". The brace checks look only at the first "{" and
		/// the first "}", so a "}" that is not the last character is left in place.
		/// </summary>
		public static string GetReferenceId( string theListGuid, string theId )
		{
			trace_logger.Entering();
			if ( theListGuid.IndexOf( "{" ) == 0 )
			{
				theListGuid = theListGuid.Substring( 1 );
			}
			if ( theListGuid.IndexOf( "}" ) == theListGuid.Length - 1 )
			{
				theListGuid = theListGuid.Substring( 0, theListGuid.Length - 1 );
			}

			theListGuid = theListGuid.ToLower();
			trace_logger.Exiting();
			return theListGuid + ";" + theId;
		}

		/// <summary>
		/// Produces the same "listguid;itemid" shape from a list item, with the GUID lowercased. A
		/// null item gives the empty string rather than an exception.
		/// </summary>
		public static string GetReferenceId( this SPListItem theListItem )
		{
			trace_logger.Entering();
			string aReferenceId = "";
			if ( theListItem != null )
			{
				aReferenceId += theListItem.ParentList.ID.ToString().ToLower();
				aReferenceId += ";";
				aReferenceId += theListItem.ID.ToString();
			}
			trace_logger.Exiting();
			return aReferenceId;
		}

		/// <summary>
		/// Produces "libraryguid;itemid" for an existing file and the empty string for a null or
		/// missing file.
		/// </summary>
		public static string GetReferenceId( SPFile theFile )
		{
			trace_logger.Entering();
			string aReferenceId = "";
			if ( theFile != null && theFile.Exists )
			{
				// Debug logging sits in its own try block, so a failure while describing the file
				// is logged as a warning and does not stop the reference ID from being built.
				if ( logger.IsDebugEnabled )
				{
					try
					{
						logger.Debug( "theFile.ParentFolder = " + theFile.ParentFolder );
						if ( theFile.ParentFolder != null )
						{
							logger.Debug( "theFile.ParentFolder.ContainingDocumentLibrary = " + theFile.ParentFolder.ContainingDocumentLibrary );
						}
						logger.Debug( "theFile.Item = " + theFile.Item );
						if ( theFile.Item != null )
						{
							logger.Debug( "theFile.Item.ID = " + theFile.Item.ID );
						}
					}
					catch ( Exception ex )
					{
						logger.Warn( "Exception thrown (continuing): {0}", ex.ToString() );
					}
				}

				aReferenceId += theFile.ParentFolder.ContainingDocumentLibrary.ToString().ToLower();
				aReferenceId += ";";
				aReferenceId += theFile.Item.ID.ToString();
			}
			trace_logger.Exiting();
			return aReferenceId;
		}

		/// <summary>
		/// Delegates to the workflow data source obtained from InstanceFactory and returns its
		/// array unchanged.
		/// </summary>
		public static long[] GetLastProcessData( string theReferenceId, SVConfigurationContext theConfigurationContext )
		{
			trace_logger.Entering();
			IWorkflowDataSource dataSource = (IWorkflowDataSource) InstanceFactory.GetInstance().GetClassInstance( typeof( IWorkflowDataSource ) );

			long[] aResult = dataSource.GetLastProcessData( theReferenceId, theConfigurationContext );
			trace_logger.Exiting();
			return aResult;
		}

		/// <summary>
		/// Returns a table keyed by each reference ID, holding true if any site has a matching
		/// process and false otherwise. A null or empty input returns an empty table without
		/// querying.
		/// </summary>
		public static IDictionary IsProcessRunning( WFContext theContext, string[] theReferenceIds )
		{
			trace_logger.Entering();
			if ( logger.IsDebugEnabled  &&  theReferenceIds != null )
			{
				for ( int i = 0; i < theReferenceIds.Length; i++ )
				{
					logger.Debug( "Reference ID: {0}", theReferenceIds[ i ] );
				}
			}

			Hashtable resultHash = new Hashtable();

			if ( theReferenceIds != null  &&  theReferenceIds.Length > 0 )
			{
				System.IO.StringWriter filterValues = new System.IO.StringWriter();

				// add single-quotes to the values in the filter.
				for ( int i = 0; i < theReferenceIds.Length; i++ )
				{
					if ( i > 0 )
					{
						filterValues.Write( "," );
					}
					filterValues.Write( "'" );
					filterValues.Write( EscapeFilterValue( theReferenceIds[ i ] ) );
					filterValues.Write( "'" );
				}
				filterValues.Close();

				DataTable aDataTable = WFProcessHelper.QueryAllSites( theContext, "ReferenceId in (" + filterValues.ToString() + ")", true );

				foreach ( DataRow aDataRow in aDataTable.Rows )
				{
					// Rows set true first, then the loop below fills false only for IDs that no
					// row marked, so a duplicate input ID keeps its true value.
					resultHash[ aDataRow[ "ReferenceId" ] ] = true;
				}


				//Set any IDs that weren't returned to false.
				for ( int i = 0; i < theReferenceIds.Length; i++ )
				{
					if ( resultHash[ theReferenceIds[ i ] ] == null )
					{
						resultHash[ theReferenceIds[ i ] ] = false;
					}
				}
			}

			trace_logger.Exiting();

			return resultHash;
		}


		/// <summary>
		/// Builds a configuration context from the two GUID strings; new Guid throws
		/// FormatException if either string is not a valid GUID. The result is true when at least
		/// one master-sync property exists for the key "siteguid;webguid" and the full file URL.
		/// </summary>
		public static bool IsPendingMasterSync( string theSiteGuid, string theWebGuid, string theFullFileUrl )
		{
			trace_logger.Entering();

			bool isPendingMasterSync = false;

			if ( logger.IsDebugEnabled )
			{
				logger.Debug( "Site GUID: {0}", theSiteGuid );
				logger.Debug( "Web GUID: {0}", theWebGuid );
				logger.Debug( "Full File Url: {0}", theFullFileUrl );
			}

			SVConfigurationContext aConfigurationContext = new SVConfigurationContext(
				new Guid( theSiteGuid ),
				new Guid( theWebGuid ) );
			using ( ContextWrapper aContextWrapper = GetContextWrapper( aConfigurationContext ) )
			{
				WFContext aContext = aContextWrapper.GetContext();

				// Get the Master Synch Pending property
				ItemProperty[] aItemPropertyArray =
					ItemProperty.Query( aContext,
						ctx.ITEM_PROPERTY_MASTER_SYNC_TYPE,
						theSiteGuid + ";" + theWebGuid,
						theFullFileUrl );

				// If there is one and only one and it's one we have set indicating master synch pending,
				// it's the one we want.
				if ( aItemPropertyArray != null  &&  aItemPropertyArray.Length > 0 )
				{
					isPendingMasterSync = true;
				}
			}

			trace_logger.Exiting();
			return isPendingMasterSync;
		}

		/// <summary>
		/// Same lookup as the full-URL overload, but the path is built as serverRelativeUrl + "/" +
		/// fileUrl. For example, "/sites/a" and "Docs/f.docx" give "/sites/a/Docs/f.docx".
		/// </summary>
		public static bool IsPendingMasterSync( string theSiteGuid, string theWebGuid, string theServerRelativeUrl, string theFileUrl )
		{
			trace_logger.Entering();

			bool isPendingMasterSync = false;

			if ( logger.IsDebugEnabled )
			{
				logger.Debug( "Site GUID: {0}", theSiteGuid );
				logger.Debug( "Web GUID: {0}", theWebGuid );
				logger.Debug( "Server Relative Url: {0}", theServerRelativeUrl );
				logger.Debug( "File Url: {0}", theFileUrl );
			}

			SVConfigurationContext aConfigurationContext = new SVConfigurationContext(
				new Guid( theSiteGuid ),
				new Guid( theWebGuid ) );
			using ( ContextWrapper aContextWrapper = GetContextWrapper( aConfigurationContext ) )
			{
				WFContext aContext = aContextWrapper.GetContext();

				// Get the Master Synch Pending property
				ItemProperty[] aItemPropertyArray =
					ItemProperty.Query( aContext,
						ctx.ITEM_PROPERTY_MASTER_SYNC_TYPE,
						theSiteGuid + ";" + theWebGuid,
						theServerRelativeUrl + "/" + theFileUrl );

				// If there is one and only one and it's one we have set indicating master synch pending,
				// it's the one we want.
				if ( aItemPropertyArray != null  &&  aItemPropertyArray.Length > 0 )
				{
					isPendingMasterSync = true;
				}
			}

			trace_logger.Exiting();
			return isPendingMasterSync;
		}

		/// <summary>
		/// Goes through the transaction-context overload with no transaction context, so the
		/// wrapper there supplies the WFContext.
		/// </summary>
		public static bool IsProcessRunning( string theReferenceId, SVConfigurationContext theConfigurationContext )
		{
			trace_logger.Entering();
			// The first parameter is null so we're not reusing any WFContext.
			bool result = IsProcessRunning( null, theReferenceId, theConfigurationContext );

			if ( logger.IsDebugEnabled )
			{
				logger.Debug( "Return: {0}", result );
			}
			trace_logger.Exiting();

			return result;
		}

		/// <summary>
		/// Queries every site for processes with this escaped reference ID and returns true as soon
		/// as any row exists.
		/// </summary>
		public static bool IsProcessRunning( WFContext theContext, string theReferenceId )
		{
			trace_logger.Entering();
			DataTable aDataTable = WFProcessHelper.QueryAllSites( theContext, "ReferenceId = '" + EscapeFilterValue( theReferenceId ) + "'", true );

			bool result = aDataTable.Rows.Count > 0;

			if ( logger.IsDebugEnabled )
			{
				logger.Debug( "Return: {0}", result );
			}

			trace_logger.Exiting();
			return result;
		}

		/// <summary>
		/// The WFContext from the wrapper is used only inside the using block, because the wrapper
		/// is disposed when the block ends.
		/// </summary>
		public static bool IsProcessRunning( SVTransactionContext theTransactionContext, string theReferenceId, SVConfigurationContext theConfigurationContext )
		{
			trace_logger.Entering();
			if ( logger.IsDebugEnabled )
			{
				logger.Debug( "Reference ID: {0}", theReferenceId );
			}

			bool result = false;

			using ( SVTransactionContextWrapper aContextWrapper = new SVTransactionContextWrapper( theTransactionContext, theConfigurationContext ) )
			{
				WFContext aContext = aContextWrapper.GetContext();

				result = IsProcessRunning( aContext, theReferenceId );
			}

			trace_logger.Exiting();
			return result;
		}

		/// <summary>
		/// This overload and the two below it each fetch the workflow data source and forward to
		/// the matching GetLastProcessId overload. They differ only in whether a transaction
		/// context, a WFContext or just a configuration context is passed.
		/// </summary>
		public static long GetLastProcessId( SVTransactionContext theTransactionContext, string theReferenceId, SVConfigurationContext theConfigurationContext )
		{
			trace_logger.Entering();
			IWorkflowDataSource dataSource = (IWorkflowDataSource) InstanceFactory.GetInstance().GetClassInstance( typeof( IWorkflowDataSource ) );

			long aResult = dataSource.GetLastProcessId( theTransactionContext, theReferenceId, theConfigurationContext );

			if ( logger.IsDebugEnabled )
			{
				logger.Debug( "Return: {0}", aResult );
			}
			trace_logger.Exiting();

			return aResult;
		}

		public static long GetLastProcessId( WFContext theContext, string theReferenceId )
		{
			trace_logger.Entering();
			IWorkflowDataSource dataSource = (IWorkflowDataSource) InstanceFactory.GetInstance().GetClassInstance( typeof( IWorkflowDataSource ) );

			long aResult = dataSource.GetLastProcessId( theContext, theReferenceId );

			if ( logger.IsDebugEnabled )
			{
				logger.Debug( "Return: {0}", aResult );
			}
			trace_logger.Exiting();

			return aResult;
		}

		public static long GetLastProcessId( string theReferenceId, SVConfigurationContext theConfigurationContext )
		{
			trace_logger.Entering();
			IWorkflowDataSource dataSource = (IWorkflowDataSource) InstanceFactory.GetInstance().GetClassInstance( typeof( IWorkflowDataSource ) );

			long aResult = dataSource.GetLastProcessId( theReferenceId, theConfigurationContext );

			if ( logger.IsDebugEnabled )
			{
				logger.Debug( "Return: {0}", aResult );
			}
			trace_logger.Exiting();

			return aResult;
		}

		/// <summary>
		/// Filters processes on ReferenceId alone, with no sort column or direction. IDs are copied
		/// in the collection's order, and an empty array is returned when nothing matches.
		/// </summary>
		public static long[] GetProcessIds( SPWeb theWeb, string theReferenceId, SVConfigurationContext theConfigurationContext )
		{
			trace_logger.Entering();
			ArrayList theFilterList = new ArrayList();

			theFilterList.Add( new FilterStringImpl( "ReferenceId", theReferenceId ) );

			IWorkflowFilter theFilter = new FilterCompoundImpl( theFilterList );

			IWorkflowDataSource dataSource = (IWorkflowDataSource) InstanceFactory.GetInstance().GetClassInstance( typeof( IWorkflowDataSource ) );

			IWorkflowProcessDataRowCollection dataRowCollection =
				dataSource.QueryProcesses(
				theWeb,
				WorkflowConstants.Column.None,
				WorkflowConstants.OrderDirection.None,
				theFilter,
				theConfigurationContext );

			long[] longArray = new long[0];

			if ( dataRowCollection.Count > 0 )
			{
				longArray = new long[ dataRowCollection.Count ];

				for ( int i = 0; i < dataRowCollection.Count; i++ )
				{
					longArray[ i ] = Convert.ToInt64( dataRowCollection[ i ].ProcessId );
				}
			}
			trace_logger.Exiting();
			return longArray;
		}

		/// <summary>
		/// Same as the overload above, but queries through an existing WFContext instead of a
		/// configuration context.
		/// </summary>
		public static long[] GetProcessIds( WFContext theContext, SPWeb theWeb, string theReferenceId )
		{
			trace_logger.Entering();
			ArrayList theFilterList = new ArrayList();

			theFilterList.Add( new FilterStringImpl( "ReferenceId", theReferenceId ) );

			IWorkflowFilter theFilter = new FilterCompoundImpl( theFilterList );

			IWorkflowDataSource dataSource = (IWorkflowDataSource) InstanceFactory.GetInstance().GetClassInstance( typeof( IWorkflowDataSource ) );

			IWorkflowProcessDataRowCollection dataRowCollection =
				dataSource.QueryProcesses(
					theContext,
					theWeb,
					WorkflowConstants.Column.None,
					WorkflowConstants.OrderDirection.None,
					theFilter );

			long[] longArray = new long[0];

			if ( dataRowCollection.Count > 0 )
			{
				longArray = new long[ dataRowCollection.Count ];

				for ( int i = 0; i < dataRowCollection.Count; i++ )
				{
					longArray[ i ] = Convert.ToInt64( dataRowCollection[ i ].ProcessId );
				}
			}
			trace_logger.Exiting();
			return longArray;
		}

		/// <summary>
		/// Adds a ProcessStatusCode filter using the enum's integer value, so only processes in the
		/// given state are returned alongside the ReferenceId match.
		/// </summary>
		public static long[] GetProcessIds( SPWeb theWeb, string theReferenceId, WFProcessState theProcessState, SVConfigurationContext theConfigurationContext )
		{
			trace_logger.Entering();
			ArrayList theFilterList = new ArrayList();

			theFilterList.Add( new FilterStringImpl( "ReferenceId", theReferenceId ) );
			theFilterList.Add( new FilterIntImpl( "ProcessStatusCode", (int) theProcessState ) );

			IWorkflowFilter theFilter = new FilterCompoundImpl( theFilterList );

			IWorkflowDataSource dataSource = (IWorkflowDataSource) InstanceFactory.GetInstance().GetClassInstance( typeof( IWorkflowDataSource ) );

			IWorkflowProcessDataRowCollection dataRowCollection =
				dataSource.QueryProcesses(
				theWeb,
				WorkflowConstants.Column.None,
				WorkflowConstants.OrderDirection.None,
				theFilter,
				theConfigurationContext );

			long[] longArray = new long[0];

			if ( dataRowCollection.Count > 0 )
			{
				longArray = new long[ dataRowCollection.Count ];

				for ( int i = 0; i < dataRowCollection.Count; i++ )
				{
					longArray[ i ] = Convert.ToInt64( dataRowCollection[ i ].ProcessId );
				}
			}
			trace_logger.Exiting();
			return longArray;
		}

		/// <summary>
		/// Same state-filtered query as above, run through an existing WFContext.
		/// </summary>
		public static long[] GetProcessIds( WFContext theContext, SPWeb theWeb, string theReferenceId, WFProcessState theProcessState )
		{
			trace_logger.Entering();

			ArrayList theFilterList = new ArrayList();

			theFilterList.Add( new FilterStringImpl( "ReferenceId", theReferenceId ) );
			theFilterList.Add( new FilterIntImpl( "ProcessStatusCode", (int) theProcessState ) );

			IWorkflowFilter theFilter = new FilterCompoundImpl( theFilterList );

			IWorkflowDataSource dataSource = (IWorkflowDataSource) InstanceFactory.GetInstance().GetClassInstance( typeof( IWorkflowDataSource ) );

			IWorkflowProcessDataRowCollection dataRowCollection =
				dataSource.QueryProcesses(
				theContext,
				theWeb,
				WorkflowConstants.Column.None,
				WorkflowConstants.OrderDirection.None,
				theFilter );

			long[] longArray = new long[0];

			if ( dataRowCollection.Count > 0 )
			{
				longArray = new long[ dataRowCollection.Count ];

				for ( int i = 0; i < dataRowCollection.Count; i++ )
				{
					longArray[ i ] = Convert.ToInt64( dataRowCollection[ i ].ProcessId );
				}
			}
			trace_logger.Exiting();
			return longArray;
		}

		/// <summary>
		/// Returns a table from each reference ID to its approved version. When several properties
		/// share an ID, the first one returned wins, and IDs with no property map to 0. For
		/// example, input ["r1", "r2"] with properties r1 = "3" and r1 = "2" gives {r1: 3, r2: 0}.
		/// Null or empty input gives an empty table.
		/// </summary>
		public static IDictionary GetLastApprovedVersion( WFContext theContext, string[] theReferenceIds )
		{
			trace_logger.Entering();
			Hashtable versionMap = new Hashtable();

			if ( theReferenceIds != null  &&  theReferenceIds.Length > 0 )
			{
				ItemProperty[] approvedVersionArray =
					ItemProperty.Query( theContext, ctx.ITEM_PROPERTY_ITEM_DATA_TYPE,
					theReferenceIds, ctx.APPROVED_VERSION_KEY );

				// Contract says if there isn't one at all, zero is returned.

				for ( int i = 0; i < approvedVersionArray.Length; i++ )
				{
					if ( versionMap[ approvedVersionArray[ i ].ReferenceId ] == null )
					{
						versionMap[ approvedVersionArray[ i ].ReferenceId ] = Convert.ToInt32( approvedVersionArray[ i ].Value );
					}
				}

				// if there isn't one at all, zero is returned.
				for ( int i = 0; i < theReferenceIds.Length; i++ )
				{
					if ( versionMap[ theReferenceIds[ i ] ] == null )
					{
						versionMap[ theReferenceIds[ i ] ] = 0;
					}
				}
			}
			trace_logger.Exiting();
			return versionMap;
		}

		/// <summary>
		/// Opens a context from the configuration, runs the WFContext overload and disposes the
		/// context before returning.
		/// </summary>
		public static int GetLastApprovedVersion( string theReferenceId, SVConfigurationContext theConfigurationContext )
		{
			trace_logger.Entering();
			int version = 0;
			using ( ContextWrapper aContextWrapper = GetContextWrapper( theConfigurationContext ) )
			{
				WFContext aContext = aContextWrapper.GetContext();
				version = GetLastApprovedVersion( aContext, theReferenceId );
			}
			trace_logger.Exiting();
			return version;
		}

		/// <summary>
		/// Reads only the first property returned and converts its value with Convert.ToInt32. The
		/// result stays 0 when the query returns null or nothing.
		/// </summary>
		public static int GetLastApprovedVersion( WFContext theContext, string theReferenceId )
		{
			trace_logger.Entering();
			int version = 0;

			ItemProperty[] approvedVersionArray =
				ItemProperty.Query( theContext, ctx.ITEM_PROPERTY_ITEM_DATA_TYPE,
				theReferenceId, ctx.APPROVED_VERSION_KEY );

			// Contract says if there isn't one at all, zero is returned.
			if ( approvedVersionArray != null &&  approvedVersionArray.Length > 0 )
			{
				version = Convert.ToInt32( approvedVersionArray[ 0 ].Value );
			}

			if ( logger.IsDebugEnabled )
			{
				logger.Debug( "Return: {0}", version );
			}
			trace_logger.Exiting();
			return version;
		}

		public static string ReplaceHostname( string theUrl, string theHostname )
		{
			string url = theUrl;

			int hostnamePos = theUrl.IndexOf( "://" );
			if ( hostnamePos != -1 )
			{
				int startPortPos = theUrl.IndexOf( ":", hostnamePos + 3 );
				if ( startPortPos == -1 )
				{
					startPortPos = theUrl.IndexOf( "/", hostnamePos + 3 );
				}
				if ( startPortPos != -1 )
				{
					url = theUrl.Substring( 0, hostnamePos + 3 ) +
						theHostname +
						theUrl.Substring( startPortPos );
				}
				else
				{
					url = theUrl.Substring( 0, hostnamePos + 3 ) +
						theHostname;
				}
			}

			return url;
		}

		#endregion

		#region Utility methods

		/// <summary>
		/// Doubles single quotes so the value can sit inside a quoted filter literal, for example
		/// "o'k" becomes "o''k". A null value is returned as null.
		/// </summary>
		private static string EscapeFilterValue( string theValue )
		{
			return theValue == null ? null : theValue.Replace( "'", "''" );
		}

		#endregion
	}
}

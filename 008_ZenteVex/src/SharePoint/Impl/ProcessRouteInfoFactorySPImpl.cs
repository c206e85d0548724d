/*
 * Builds a ProcessRouteInfo from the current SharePoint web request. The parameterless method
 * reads the context web, the site and web GUIDs, the current user, comments, the process
 * definition id, the performer and recipient fields, and every request key with each of its
 * values. The form overload calls it first. It then lets the supplied form marshal request values
 * into KeyValuePairs, and sets WebKeyValuePairs to one value per key. Both methods need
 * HttpContext.Current to be a live SharePoint request.
 */
using System;
using System.Reflection;
using System.Collections;
using System.Web;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

using ZenteVex;
using ZenteVex.Core;
using ZenteVex.Model;

using StructureMap;
using ZenteVex.SVCore;

namespace ZenteVex.SharePoint.Impl
{
	/// <summary>
	/// StructureMap attribute that names this class by its full type name, so it can be picked by
	/// that key as an IProcessRouteInfoFactory plug-in.
	/// </summary>
	[Pluggable("ZenteVex.SharePoint.Impl.ProcessRouteInfoFactorySPImpl", "")]
	public class ProcessRouteInfoFactorySPImpl : IProcessRouteInfoFactory
	{
		private static SVLogger logger = SVLogManager.GetLogger( "ZenteVex.SharePoint.Impl.ProcessRouteInfoFactorySPImpl" );
		/// <summary>
		/// In a static field initializer the current method is the type initializer, so
		/// DeclaringType is this class and the logger name becomes "Trace." plus the full class
		/// name.
		/// </summary>
		private static SVLogger trace_logger = SVLogManager.GetLogger( "Trace." + MethodInfo.GetCurrentMethod().DeclaringType.ToString() );
		private static SVLogger timer_logger = SVLogManager.GetLogger( "Timer." + MethodInfo.GetCurrentMethod().DeclaringType.ToString() );

		#region Constructor and Destructor

		public ProcessRouteInfoFactorySPImpl()
		{
		}

		#endregion

		public ProcessRouteInfo CreateProcessRouteInfo( SharePointFieldForm theForm )
		{
			trace_logger.Entering();

			HttpContext context = HttpContext.Current;
			HttpRequest request = context.Request;

			logger.Info( "About to create the process route info." );
			// The request-wide data is gathered here first; the steps below only set KeyValuePairs
			// and WebKeyValuePairs on the returned object.
			ProcessRouteInfo processRouteInfo = this.CreateProcessRouteInfo();
			logger.Info( "Created the process route info." );

			ArrayList keyValuePairs = new ArrayList();

			logger.Info( "About to create the key/value pair collection." );
			IKeyValuePairCollection requestValues = new KeyValuePairCollectionWebImpl( request );
			logger.Info( "Created the key/value pair collection." );

			logger.Info( "About to marshall values." );
			// The form chooses which request values become pairs and appends them to
			// keyValuePairs; any element that is not an SVKeyValuePair makes the ToArray cast
			// below throw.
			theForm.Marshall( requestValues, keyValuePairs );
			logger.Info( "Marshalled values." );

			processRouteInfo.KeyValuePairs = ( SVKeyValuePair[] )keyValuePairs.ToArray( typeof( SVKeyValuePair ) );

			ArrayList webKeyValuePairs = new ArrayList();
			logger.Info( "About to create the Web key/value pairs." );
			string[] webKeys = requestValues.GetKeys();
			// Each key yields a single pair from GetValue, unlike the parameterless overload,
			// which yields one pair per value from GetValues.
			foreach( string webKey in webKeys )
			{
				string webValue = requestValues.GetValue( webKey );
				webKeyValuePairs.Add( new SVKeyValuePair( webKey, webValue ) );
			}
			processRouteInfo.WebKeyValuePairs = ( SVKeyValuePair[] )webKeyValuePairs.ToArray( typeof( SVKeyValuePair ) );
			logger.Info( "Created the Web key/value pairs." );

			trace_logger.Exiting();
			return processRouteInfo;
		}

		public ProcessRouteInfo CreateProcessRouteInfo()
		{
			trace_logger.Entering();

			// Get the Http context.
			HttpContext context = HttpContext.Current;
			HttpRequest request = context.Request;

			// The web relative URL.
			string webRelativeUrl = "";

			SPWeb spWeb = SPControl.GetContextWeb( context );
			webRelativeUrl = spWeb.ServerRelativeUrl;

			// The web url.
			string webUrl = spWeb.Url;

			string strSiteGuid = request[ "SiteGuid" ];
			string strWebGuid = request[ "WebGuid" ];

			// GUIDs posted with the request take priority; a missing or empty one falls back to
			// the context web's ID or its site collection's ID.
			if( strWebGuid == null || strWebGuid.Length == 0 ) { Guid spWebGuid = spWeb.ID; strWebGuid = spWebGuid.ToString(); }
			if( strSiteGuid == null || strSiteGuid.Length == 0 ) { strSiteGuid = spWeb.Site.ID.ToString(); }

			// The file url.
			string fileUrl = request[ "FileUrl" ];

			// The current user.
			SPUser spCurrentUser = spWeb.CurrentUser;
			string currentUserName = spCurrentUser.Name;
			string currentUserId = spCurrentUser.ID.ToString();
			string currentUserLoginName = spCurrentUser.LoginName;
			string currentUserEmail = spCurrentUser.Email;

			// The comments.
			string comments = SVUtility.TruncateComments(request[ "SVComments" ]);

			// The process definition id.
			string strSerialNo = request[ "ProcessDefinitionId" ];

			ActorInfo currentUser = new ActorInfo(
																					0,
																		currentUserId,
																		currentUserLoginName,
																		currentUserName,
																		currentUserEmail );

			// The performer resolution info.
			ArrayList performerResolutionInfoList = new ArrayList();
			
			foreach( string key in request.Params.AllKeys )
			{
				// The performer id lies between the "Performer_" prefix and the "_" + serial
				// suffix; with serial "42", the key "Performer_7_42" (length 14) gives
				// Substring(10, 14 - 10 - 3) = "7". If ProcessDefinitionId is absent, the suffix
				// is just "_".
				if( key.StartsWith( "Performer_" ) && key.EndsWith( "_" + strSerialNo ) )
				{
					string performerId = key.Substring( 10, key.Length - 10 - ( "_" + strSerialNo ).ToString().Length );
					string performerPersistedValue = request[ key ];

					if( performerPersistedValue != null && performerPersistedValue.Length > 0 )
					{
						// Recipient ids come from the posted form first and from the query string
						// only if the form has none, while names, login names and emails below are
						// read from the form alone.
						string[] recipientIds = request.Form.GetValues( "RecipientId_" + performerId.ToString() + "_" + strSerialNo );
						if( recipientIds == null )
							recipientIds = request.QueryString.GetValues( "RecipientId_" + performerId.ToString() + "_" + strSerialNo );

						if( recipientIds != null && recipientIds.Length > 0 )
						{
							ArrayList recipientList = new ArrayList();

							foreach( string recipientId in recipientIds )
							{
								if( recipientId.Length > 0 )
								{
									string fullName = null;
									string loginName = null;
									string email = null;

									string[] fullNames = request.Form.GetValues( "RecipientFullName_" + recipientId + "_" + performerId + "_" + strSerialNo );
									if( fullNames != null && fullNames.Length > 0 ) { fullName = fullNames[ 0 ]; }

									string[] loginNames = request.Form.GetValues( "RecipientLoginName_" + recipientId + "_" + performerId + "_" + strSerialNo );
									if( loginNames != null && loginNames.Length > 0 ) { loginName = loginNames[ 0 ]; }

									string[] emails = request.Form.GetValues( "RecipientEmail_" + recipientId + "_" + performerId + "_" + strSerialNo );
									if( emails != null && emails.Length > 0 ) { email = emails[ 0 ]; }

									// A recipient without a login name is dropped; full name and
									// email are optional and pass through SafeToString.
									if( loginName != null && loginName.Length > 0 )
									{
										fullName = SVUtility.SafeToString( fullName );
										email = SVUtility.SafeToString( email );
										recipientList.Add( new ActorInfo( 0, recipientId, loginName, fullName, email ) );
									}
								}
							}

							// The entry is added even when every recipient was dropped, leaving an
							// empty actor array for that performer.
							PerformerResolutionInfo performerResolutionInfo = new PerformerResolutionInfo( performerPersistedValue, ( ActorInfo[] )recipientList.ToArray( typeof( ActorInfo ) ) );
							performerResolutionInfoList.Add( performerResolutionInfo );
						}
					}

				}
			}

			// The key/value pairs.
			ArrayList keyValuePairList = new ArrayList();

			IKeyValuePairCollection requestKVPC = new KeyValuePairCollectionWebImpl( request );
			ArrayList newKeyValuePairs = new ArrayList();
			string[] keys = requestKVPC.GetKeys();
			foreach( string key in keys )
			{
				string[] values = requestKVPC.GetValues( key );
				foreach( string value in values )
				{
					newKeyValuePairs.Add( new SVKeyValuePair( key, value ) );
				}
			}

			SVKeyValuePair[] svNewKeyValuePairs =
				( SVKeyValuePair[] )newKeyValuePairs.ToArray( typeof( SVKeyValuePair ) );

			// Convert.ToInt64 turns a missing serial number into 0 and throws FormatException on
			// non-numeric text, after all the request parsing above is already done.
			ProcessRouteInfo processRouteInfo = new ProcessRouteInfo(
				webUrl,
				webRelativeUrl,
				strSiteGuid,
				strWebGuid,
				fileUrl,
				Convert.ToInt64( strSerialNo ),
				currentUser,
				comments,
				( PerformerResolutionInfo[] )performerResolutionInfoList.ToArray( typeof( PerformerResolutionInfo ) ),
				( SVKeyValuePair[] )keyValuePairList.ToArray( typeof( SVKeyValuePair ) ),
				svNewKeyValuePairs );

			trace_logger.Exiting();
			return processRouteInfo;
		}

		
	}
}

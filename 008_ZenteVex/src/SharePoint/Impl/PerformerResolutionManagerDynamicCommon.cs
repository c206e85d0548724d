/*
 * Provides a base for performer managers whose user choices are filled in on the client at form
 * time. GetMarkup writes script that builds a swimlane row with a hidden performer field and an
 * empty span. That script then registers a client form-event handler keyed on the comma-separated
 * changeFields. Process reads the posted Performer and Recipient fields back from the current HTTP
 * request and stores one performer record per recipient that has a login name. Both methods build
 * field names from the performer's unique id and the process definition id, so the two formats
 * must agree. Subclasses supply GetUsers; GetUserInfo and GetUser look users up in the SharePoint
 * web's user collection.
 */
using System;
using System.Collections;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Runtime;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Xml;
using ZenteVex.Model;
using ZenteVex.SVCore;
using ZenteVex.View;
using ZenteVex.WorkFlow;

namespace ZenteVex.SharePoint.Impl {
	/// <summary>
	/// Summary description for PerformerResolutionManagerDynamicCommon.
	/// </summary>
	public abstract class PerformerResolutionManagerDynamicCommon : PerformerResolutionManagerCommon {

		#region Instance Variables
		/// <summary>
		/// Comma-separated field names whose changes should trigger the client handler. When null,
		/// no names are emitted.
		/// </summary>
		protected string changeFields;
		#endregion

		#region Constructors
		public PerformerResolutionManagerDynamicCommon() {
		}
		#endregion

		#region Static Methods

		/// <summary>
		/// Implemented by subclasses to build the user list as XML from the current form field
		/// values.
		/// </summary>
		public abstract XmlDocument GetUsers( ZenteVex.Core.IKeyValuePairCollection theFieldValues );

		/// <summary>
		/// Returns three slots, in the order login name, email and full name, taken from positions
		/// 2, 3 and 1 of GetUser's list. A user not found in SharePoint yields the login name with
		/// two empty strings, so that user gets no email address.
		/// </summary>
		protected ArrayList GetUserInfo(String theLoginName, Guid theSiteGuid, Guid theWebGuid) {
			trace_logger.Entering();
			if (logger.IsDebugEnabled) { logger.Debug("Login Name: {0}", theLoginName); }
			if (logger.IsDebugEnabled) { logger.Debug("Site GUID: {0}", theSiteGuid); }
			if (logger.IsDebugEnabled) { logger.Debug("Web GUID: {0}", theWebGuid); }

			theLoginName = SVUtility.StripId( theLoginName );
			if (logger.IsDebugEnabled) { logger.Debug("Stripped Login Name: {0}", theLoginName); }

			// The stripped name must contain a backslash. For example, CORP\jdoe continues, while
			// jdoe throws the localized unrecognized-login message.
			if (theLoginName.IndexOf("\\") == -1) {
				throw new Exception( string.Format( rm.GetString("SharePoint.Impl.PerformerResolutionManagerDynamicCommon.UnrecognizedLoginName"), theLoginName ));
			}

			ArrayList result = null;

			if (theLoginName != null) {
				IList userInfo = GetUser( theLoginName, theSiteGuid, theWebGuid );
				if (userInfo != null) {
					logger.Info("Found the user from SharePoint.");
					if (logger.IsDebugEnabled) { 
						logger.Debug("About to insert the following:");
						logger.Debug( "Login Name: {0}", SVUtility.SafeToString( (string)userInfo[2] ) );
						logger.Debug( "Email: {0}", SVUtility.SafeToString( (string)userInfo[3] ) );
						logger.Debug( "Full Name: {0}", SVUtility.SafeToString( (string)userInfo[1] ) ); 
					}
					result = new ArrayList();
					result.Add( SVUtility.SafeToString( (string)userInfo[2] ) );
					result.Add( SVUtility.SafeToString( (string)userInfo[3] ) );
					result.Add( SVUtility.SafeToString( (string)userInfo[1] ) );
				}
				else {
					logger.Info("DID NOT find the user in SharePoint. Adding just the login name to the result list.  This user will not get an email notification.");
					if (logger.IsDebugEnabled) { logger.Debug("Login Name: {0}", theLoginName); }
					result = new ArrayList();
					result.Add(theLoginName);
					result.Add("");
					result.Add("");
				}
			}

			trace_logger.Exiting();
			return result;
		}//end function GetUserInfo

		/// <summary>
		/// Looks the stripped login name up in the web's user collection. It returns ID, Name,
		/// LoginName and Email in that order, or null when the user is unknown. The site and web
		/// are disposed when the using block ends.
		/// </summary>
		protected IList GetUser(String theLoginName, Guid theSiteGuid, Guid theWebGuid) {
			trace_logger.Entering();
			if (logger.IsDebugEnabled) { logger.Debug( "Login Name: {0}", theLoginName ); }
			if (logger.IsDebugEnabled) { logger.Debug( "Site GUID: {0}", theSiteGuid ); }
			if (logger.IsDebugEnabled) { logger.Debug( "Web GUID: {0}", theWebGuid ); }

			theLoginName = SVUtility.StripId( theLoginName );
			if (logger.IsDebugEnabled) { logger.Debug( "Stripped Login Name: {0}", theLoginName ); }

			IList result = null;

			using (SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair( theSiteGuid, theWebGuid )) {
				SPSite theSite = siteWebPair.Site;
				SPWeb theWeb = siteWebPair.Web;
                SVUserCollection svUsers = SVUtility.GetUserCollection( theWeb );
                ISVUser user =  svUsers.GetByUserName(theLoginName);
				if (user != null) {
					logger.Info( "Got the ISVUser from the SVUserCollection." );
					if (logger.IsDebugEnabled) { logger.Debug("Got the user: {0}, {1}, {2}, {3}", user.ID, user.Name, user.LoginName, user.Email ); }
                    result = new ArrayList()
                    {
                        user.ID,
                        user.Name,
                        user.LoginName,
                        user.Email
					};
				}
				else {
					logger.Warn("The ISVUser from the SVUserCollection was null.");
					if (logger.IsDebugEnabled) { logger.Debug("The unknown user is '{0}'.", theLoginName); }
				}

				trace_logger.Exiting();
				return result;
			}
		}//end function GetUser
		#endregion

		#region Instance Methods and Properties

		/// <summary>
		/// Only the row frame is written here, and the span stays empty. The registered client
		/// handler later fills it using the span id, the performer name and the process definition
		/// id.
		/// </summary>
		public string GetMarkup(PerformerResolutionManagerGetMarkupContext theContext) {
			trace_logger.Entering();
			string result = null; 

			StringWriter markupWriter = new StringWriter();
			IWFPerformerDef performerDef = theContext.PerformerDef;

			IDictionary userIdTable = theContext.UserIdTable;

			WFProcessDef processDef = theContext.ProcessDef;
			Guid siteGuid = theContext.SiteId;
			Guid webGuid = theContext.WebId;
			string currentUserName = theContext.CurrentUserName;

			string uniqueId = performerDef.getUniqueIdentifier() ;

			// The hidden field name Performer_<uniqueId>_<processDefId> is the same name Process
			// reads. Its value is HTML-encoded and then script-encoded because it sits inside a
			// script string literal.
			markupWriter.WriteLine("html += \"<input type=\\\"hidden\\\" name=\\\"Performer_" + uniqueId.ToString() + "_" + processDef.getId() + "\\\" value=\\\"" + SPEncode.ScriptEncode(SPEncode.HtmlEncode(performerDef.getName())) + "\\\">\";");

			markupWriter.WriteLine(@"
							html += ""<tr>"";
							html += ""<td class=\""ms-authoringcontrols\"" style=\""width: 20%\"" align=\""right\"">"";");
			markupWriter.WriteLine(@"
							html += ""<table cellspacing=\""5\"" height=\""100%\""><tr><td align=\""center\"" class=\""sv-swimlane-name\"">"";");
			markupWriter.WriteLine("html += \"" + SPEncode.ScriptEncode(performerDef.getName() ) + "\";");

			markupWriter.WriteLine("html += \"</td></tr><tr><td class=\\\"sv-swimlane-description\\\">\";");
			markupWriter.WriteLine("html += \"" + SPEncode.ScriptEncode(performerDef.getDescription()) + "\";");
			markupWriter.WriteLine("html += \"</td></tr></table>\";");
				

			markupWriter.WriteLine(@"
							html += ""</td>"";
							html += ""<td class=\""ms-authoringcontrols\"" style=\""width: 80%\"">"";");
			markupWriter.WriteLine("html += \"<span id=\\\"svdynamic_span_" + uniqueId.ToString() + "_" + processDef.getId() + "\\\"></span>\";");
			markupWriter.WriteLine(@"
								html += ""</td>"";
								html += ""</tr>"";");

			// This local shadows the field. Entries are used exactly as written, without trimming.
			// For example, "Dept,Region" yields o['Dept'] = true; o['Region'] = true;.
			string[] changeFields = new string[0];

			if (this.changeFields != null) {
				changeFields = this.changeFields.Split(new char[] { ',' });
			}

			markupWriter.WriteLine("var o = new Object();");
			for (int i=0; i<changeFields.Length; i++) {
				markupWriter.WriteLine("o['" + changeFields[i] + "'] = true;");
			}

			string spanId = "svdynamic_span_" + uniqueId.ToString() + "_" + processDef.getId();
			markupWriter.WriteLine(@"
								var e = new SVFormEventHandlerDynamicImpl(o, '" + spanId + "', '" + SPEncode.ScriptEncode(performerDef.getName()) + "', " + processDef.getId() + @");
								SVAddFormEventHandler(e);");

			markupWriter.Close();
			result = markupWriter.ToString();
			if (logger.IsDebugEnabled) { logger.Debug("Return: {0}", result); }

			trace_logger.Exiting();
			return result;
		}//end function GetMarkup

		/// <summary>
		/// Always returns true. Nothing is stored when there is no current HTTP request or no
		/// posted performer field, or when no RecipientId values were posted.
		/// </summary>
		public bool Process( PerformerResolutionManagerProcessContext theContext ) {
			trace_logger.Entering();
			if (HttpContext.Current != null) {			
				HttpRequest request = HttpContext.Current.Request;

				WFContext context = theContext.Context;
				WFProcess process = theContext.Process;
				WFProcessDef processDef = process.getDefinition();

				ReferenceId refId = new ReferenceId( process.getReferenceId() );
				long processDefId = processDef.getId();
                
				IWFPerformerDef performerDef = theContext.PerformerDef;
				string performerId = performerDef.getUniqueIdentifier().ToString();

				string performerName = request[ "Performer_" + performerId + "_" + processDef.getId() ];
				if (performerName != null && performerName.Length > 0) {
                    // GetValues returns every posted value, so one performer can receive several
                    // recipients.
                    string[] actorIdArray = request.Form.GetValues("RecipientId_" + performerId + "_" + processDefId);
					if (actorIdArray != null && actorIdArray.Length > 0) {

						if (process != null) {
							foreach (string actorId in actorIdArray) {

								string actorIdStr = actorId;

								if (actorIdStr.Length > 0) {
                                    // Each recipient's details are posted under names that join
                                    // the recipient id, performer id and process definition id,
                                    // and only the first value of each is used.
                                    string[] actorFullNameStr = request.Form.GetValues("RecipientFullName_" + actorIdStr.ToString() + "_" + performerId + "_" + processDefId);
                                    string[] actorLoginNameStr = request.Form.GetValues("RecipientLoginName_" + actorIdStr.ToString() + "_" + performerId + "_" + processDefId);
                                    string[] actorEmailStr = request.Form.GetValues("RecipientEmail_" + actorIdStr.ToString() + "_" + performerId + "_" + processDefId);
									// default to null
									string actorName = null;
									string actorLoginName = null;
									string actorEmail = null;

									if (actorFullNameStr != null && actorFullNameStr.Length > 0) {
										actorName = actorFullNameStr[0];
									}

									if (actorLoginNameStr != null && actorLoginNameStr.Length > 0) {
										actorLoginName = actorLoginNameStr[0];
									}

									if (actorEmailStr != null && actorEmailStr.Length > 0) {
										actorEmail = actorEmailStr[0];
									}

									// A recipient is stored only when it has a login name. A
									// missing full name or email becomes a string through
									// SafeToString.
									if (actorLoginName != null && actorLoginName.Length > 0) {
										actorName = SVUtility.SafeToString(actorName);
										actorEmail = SVUtility.SafeToString(actorEmail);

										WFPerformer actor = new WFPerformer( process.getId(), performerDef.getName(), actorLoginName, actorEmail, actorName, actorLoginName );
										actor.store( context );
									}
								}
							}
						}
					}//end if
				}//end if
			}
			trace_logger.Exiting();
			return true;
		}//end function Process
		#endregion
		#region Logging Variables
		/// <summary>
		/// Static loggers are named after the declaring type. rm supplies the localized
		/// unrecognized-login message.
		/// </summary>
		private static SVLogger logger = SVLogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType.ToString() );
		private static SVLogger trace_logger = SVLogManager.GetLogger( @"Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString() );
		private static SVLogger timer_logger = SVLogManager.GetLogger( @"Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString() );
		private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());
		#endregion
	}//end class PerformerResolutionManagerDynamicCommon
}//end namespace ZenteVex.SharePoint.Impl

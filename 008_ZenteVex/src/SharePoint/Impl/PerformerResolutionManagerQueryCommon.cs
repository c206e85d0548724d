/*
 * Resolves the performers of a workflow step from a query that each subclass runs through DoQuery,
 * whose rows are four-item lists of ID, full name, login name and email. The constructor reads the
 * query, the pool query, the connection and the behaviour switches from one parsed argument
 * string. GetMarkup emits client-side script for a picker of the query's users. When the query
 * returns no rows it tries the pool query through the select-from-list resolver, and after that
 * the select-from-role resolver. Process later stores a WFPerformer for each posted choice or,
 * failing that, for each queried user. Both first call an Initialize overload to fill the site,
 * web, list and item fields, and both run their queries through ProcessQueryArgumentSubstitutions
 * and DoFilteredQuery, which can drop the current user.
 */
namespace ZenteVex.SharePoint.Impl {
	using System;
	using System.Collections;
	using System.IO;
	using System.Reflection;
	using System.Web;
	using Microsoft.SharePoint;
	using Microsoft.SharePoint.Utilities;
	using ZenteVex.SVCore;
	using ISVUser = ZenteVex.Model.ISVUser;
	using SVTransactionContext = ZenteVex.SVCore.SVTransactionContext;
	using WFProcess = ZenteVex.WorkFlow.WFProcess;
	using WFProcessDef = ZenteVex.WorkFlow.WFProcessDef;
	using WFPerformer = ZenteVex.WorkFlow.WFPerformer;

	/// <summary>
	/// Subclasses supply DoQuery and pass their raw argument string to this constructor; GetMarkup
	/// and GetPool are virtual, while Process, DoFilteredQuery and the two Initialize overloads are
	/// fixed here.
	/// </summary>
	public abstract class PerformerResolutionManagerQueryCommon : PerformerResolutionManagerCommon {
		#region Logging
		/// <summary>
		/// Main logger for Info, Debug, Warn and Error messages, named after the declaring type,
		/// which MethodBase.GetCurrentMethod yields inside this static initializer.
		/// </summary>
		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		/// <summary>
		/// Separate 'Trace.'-prefixed logger that receives only the Entering and Exiting calls
		/// bracketing each method, so method flow is logged apart from the main messages.
		/// </summary>
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		#endregion
		#region Instance Variables

		/// <summary>
		/// These six values come straight from the parsed constructor arguments and stay null when
		/// their key is absent or not a string, because each lookup uses 'as string'.
		/// </summary>
		private string connectionString;
		private string query;
		private string inlineQuery;
		private string arguments;
		private string poolQuery;
		private string poolArguments;
		private string xml;
		/// <summary>
		/// Site, web, list and item identity for the current call, written by the Initialize
		/// overloads; listGuid and itemId change only when a reference id is available.
		/// </summary>
		private Guid siteGuid;
		private Guid webGuid;
		private Guid listGuid;
		private int itemId;
		private bool sqlEscape;
		private bool useAtSign;
		/// <summary>
		/// Full key/value table from SVUtility.ParseArguments, kept so subclasses can read keys
		/// that this class does not map to a property.
		/// </summary>
		private Hashtable parsedArguments = null;
		private SVTransactionContext transactionContext = null;
		/// <summary>
		/// Switch defaults: stored-procedure mode off, running at the start of the step, showing
		/// markup and allowing fallback to selection by role, each changed only by the matching
		/// constructor argument.
		/// </summary>
		private bool storedProcedure = false;
		private bool runAtStart = true;
		private bool display = true;
		private bool allowSelect = true;

		#endregion Instance Variables
		#region Constructors
		
		/// <summary>
		/// Parses theArguments once, maps the keys connectionstring, query, inlinequery, poolquery,
		/// poolarguments and arguments onto properties, then reads the switches. Switch words are
		/// lowercased before comparison, so 'Finish' or 'OFF' count; any other value, or a missing
		/// key, keeps the field's default.
		/// </summary>
		public PerformerResolutionManagerQueryCommon( string theArguments ) {
			trace_logger.Entering();

		    if (logger.IsDebugEnabled)
		    {
		        // The raw string goes through HidePassword first, so a password inside a
		        // connection string is masked in the debug log.
		        logger.Debug("Arguments: {0}", HidePassword(theArguments));
		    }

			Hashtable theParsedArguments = SVUtility.ParseArguments( theArguments );
			parsedArguments = theParsedArguments;

			ConnectionString = theParsedArguments[ "connectionstring" ] as string;
			Query = theParsedArguments[ "query" ] as string;
			InlineQuery = theParsedArguments[ "inlinequery" ] as string;
			PoolQuery = theParsedArguments[ "poolquery" ] as string;
			PoolArguments = theParsedArguments[ "poolarguments" ] as string;
			Arguments = theParsedArguments[ "arguments" ] as string;

			string theRunAt = theParsedArguments[ "runat" ] as string;

			if ( theRunAt != null ) {
				theRunAt = theRunAt.ToLower();

				// Example: runat=Last becomes 'last' and sets runAtStart false, so Process acts
				// only when the context is not at the beginning; runat=start or any unknown word
				// leaves it true.
				if ( theRunAt == "finish" || theRunAt == "end" || theRunAt == "last" ) {
					runAtStart = false;
				}
			}

			string theDisplayString = theParsedArguments[ "display" ] as string;

			if ( theDisplayString != null ) {
				theDisplayString = theDisplayString.ToLower();

				if ( theDisplayString == "false" || theDisplayString == "off" || theDisplayString == "no" ) {
					display = false;
				}
			}

			// Here the lookup is wrapped in SVUtility.SafeToString before ToLower instead of being
			// null-checked; only false, off or no clear allowSelect.
			string theAllowSelect = ( SVUtility.SafeToString( theParsedArguments[ "allowselect" ] as string ) ).ToLower();

			if ( theAllowSelect == "false" || theAllowSelect == "off" || theAllowSelect == "no" ) {
				allowSelect = false;
			}

			// Whichever words SVUtility.IsAffirmative accepts turn stored-procedure mode on;
			// subclasses read it through IsStoredProcedure.
			storedProcedure = SVUtility.IsAffirmative( SVUtility.SafeToString( theParsedArguments[ "isstoredprocedure" ] as string ) );

			trace_logger.Exiting();
		}

		/// <summary>
		/// Calls SVLogUtility.SearchAndHidePasswords four times, each with its own delimiter, key
		/// spelling (password=, Pwd=, Password=) and replacement text, so the different ways of
		/// writing the password key are covered. The masked copy is used only for logging; the
		/// constructor parses the original, unchanged argument string.
		/// </summary>
		private string HidePassword(string hidePWInMe)
		{
            string theReturn = hidePWInMe;
            theReturn = SVCore.SVLogUtility.SearchAndHidePasswords(theReturn,
                "\",\"domain=", "password=", "Password=XXXXXX");
            theReturn = SVCore.SVLogUtility.SearchAndHidePasswords(theReturn,
                "\",\"domain=\"", "Pwd=", "Pwd=XXXXXX");
            theReturn = SVCore.SVLogUtility.SearchAndHidePasswords(theReturn,
                "\",\"domain=", "Password=", "Password=XXXXXX");
            theReturn = SVCore.SVLogUtility.SearchAndHidePasswords(theReturn,
                "\",\"query=", "Pwd=", "Password=XXXXXX");
            return theReturn;
        }

		#endregion Constructors
		#region Accessors
		/// <summary>
		/// Raw parsed table for subclasses; the properties below are also writable, so a subclass
		/// can replace a parsed value after the base constructor has run.
		/// </summary>
		protected Hashtable ParsedArguments {
			get { return parsedArguments; }
		}

		protected bool Display {
			get { return display; }
			set { display = value; }
		}

		protected bool RunAtStart {
			get { return runAtStart; }
			set { runAtStart = value; }
		}

		protected bool IsStoredProcedure {
			get { return storedProcedure; }
			set { storedProcedure = value; }
		}

		protected bool AllowSelect {
			get { return allowSelect; }
			set { allowSelect = value; }
		}

		protected string ConnectionString {
			get { return connectionString; }		
			set { connectionString = value; }
		}
		
		protected string Query {
			get { return query; }
			set { query = value; }
		}
		
		protected string InlineQuery {
			get { return inlineQuery; }
			set { inlineQuery = value; }
		}
		
		protected string PoolQuery {
			get { return poolQuery; }
			set { poolQuery = value; }
		}
		
		protected string Arguments {
			get { return arguments; }
			set { arguments = value; }
		}

		protected string PoolArguments {
			get { return poolArguments; }
			set { poolArguments = value; }
		}

		#endregion Accessors
		#region Protected Methods
		
		/// <summary>
		/// Prepares state for GetMarkup by copying the site, web and transaction context. Only a
		/// non-empty reference id is parsed into the list GUID and item id, so a new form without
		/// one leaves those fields unchanged.
		/// </summary>
		protected void Initialize( ZenteVex.View.PerformerResolutionManagerGetMarkupContext theContext ) {
			siteGuid = theContext.SiteId;
			webGuid = theContext.WebId;
			transactionContext = theContext.TransactionContext;

			if ( theContext.ReferenceId != null && theContext.ReferenceId.Length > 0 ) {
				ReferenceId theReferenceId = new ReferenceId( theContext.ReferenceId );
				listGuid = new Guid( theReferenceId.GetListGuid() );
				itemId = theReferenceId.GetItemId();
			}
		}

		/// <summary>
		/// Prepares state for Process. The reference id comes from the process itself and is parsed
		/// unconditionally, so new Guid throws if the list part is not a GUID string. This overload
		/// copies no transaction context.
		/// </summary>
		protected void Initialize( ZenteVex.View.PerformerResolutionManagerProcessContext theContext ) {
			siteGuid = theContext.SiteGuid;
			webGuid = theContext.WebGuid;
			ReferenceId theReferenceId = new ReferenceId( theContext.Process.getReferenceId() );
			listGuid = new Guid( theReferenceId.GetListGuid() );
			itemId = theReferenceId.GetItemId();
		}

		protected IList GetUser( string theLoginName, SVUserCollection theUsers ) {
			trace_logger.Entering();

		    if (logger.IsDebugEnabled)
		    {
		        logger.Debug("Name: {0}", theLoginName);
		    }
			
			IList theReturn = null;
			ISVUser theUser = null;

			// handle login name
			if ( theLoginName.IndexOf( "\\" ) != -1 ) {
				logger.Info("About to get the user by login name.");

				theUser = theUsers.GetByUserName( theLoginName );
			}
			// handle email address
			else if ( theLoginName.IndexOf( "@" ) != -1 ) {
				logger.Info("About to get the user by email address.");

				theUser = theUsers.GetByEmail( theLoginName );
			}
			// handle display name
			else {
				logger.Info("About to get the user by display name.");

				theUser = theUsers.GetByFullName( theLoginName );
			}

			if ( theUser != null ) {							
				logger.Info("Got the ISVUser from the SVUserCollection.");
				
				if (logger.IsDebugEnabled)
				{
					logger.Debug("Got the user: {0}, {1}, {2}, {3}",
					              theUser.ID, theUser.Name, theUser.LoginName, theUser.Email);
				}
				
				theReturn = new ArrayList() { theUser.ID, theUser.Name, theUser.LoginName, theUser.Email };
			}
			else {
				logger.Warn("The ISVUser from the SVUserCollection returned null.");
				
				if (logger.IsDebugEnabled)
				{
					logger.Debug("The unknown user is '{0}'.", theLoginName);
				}
			}

			trace_logger.Exiting();

			return theReturn;
		}

		/// <summary>
		/// Builds the web's user collection through SVUtility.GetUserCollection and applies the
		/// name-shape lookup above, without elevating rights itself.
		/// </summary>
		protected IList GetUser( string theLoginName, SPWeb theWeb ) {
			trace_logger.Entering();
			
		    if (logger.IsDebugEnabled)
		    {
		        logger.Debug("Name: {0}", theLoginName);
		    }
			
			IList theReturn = null;			
			SVUserCollection theUsers = SVUtility.GetUserCollection( theWeb );
			theReturn = GetUser(theLoginName, theUsers);

		    if (logger.IsDebugEnabled)
		    {
		        logger.Debug("Return: {0}", theReturn);
		    }
			
			trace_logger.Exiting();

			return theReturn;
		}

		/// <summary>
		/// Opens the site and web from their GUIDs inside SVCoreUtility.RunWithElevatedPrivileges,
		/// so the lookup runs with elevated rights rather than the current user's. The using block
		/// disposes the pair before the delegate ends, and the result leaves the delegate through
		/// the captured theReturn variable.
		/// </summary>
		protected IList GetUser( string theLoginName, Guid theSiteGuid, Guid theWebGuid ) {
			trace_logger.Entering();
			
		    if (logger.IsDebugEnabled)
		    {
		        logger.Debug("Login Name: {0}", theLoginName);
                logger.Debug("Site Guid: {0}", theSiteGuid);
                logger.Debug("Web Guid: {0}", theWebGuid);
		    }

            IList theReturn = null;
            SVCoreUtility.RunWithElevatedPrivileges( delegate ()
				{
					using (SiteWebPair theSiteWebPair = SVCoreUtility.GetSiteWebPair( theSiteGuid, theWebGuid ) )
					{
						SPSite theSite = theSiteWebPair.Site;
						SPWeb theWeb = theSiteWebPair.Web;
						theReturn = GetUser( theLoginName, theWeb );
					}
				});

			trace_logger.Exiting();

			return theReturn;
		}

		/// <summary>
		/// Runs the subclass DoQuery and, when theIncludeSelf is false, removes the current user
		/// from its rows. For the removal the rows are copied into a new ArrayList, sorted with
		/// UserInfoComparer and binary-searched for theLoginName with the same comparer, so that
		/// comparer must order rows and a bare login string consistently. Only one matching row is
		/// removed; any duplicates stay. With theIncludeSelf true the DoQuery list is returned in
		/// its own order, with false the sorted copy is returned, and a null result stays null.
		/// </summary>
		private IList DoFilteredQuery( SVTransactionContext theTransactionContext, Guid theSiteGuid, Guid theWebGuid, string theLoginName, string theReferenceId, string theQuery, string theArguments, string theFormXml, bool theIncludeSelf ) {
			trace_logger.Entering();

			// DO THE ACTUAL QUERY
            IList theQueryResultData = DoQuery(theTransactionContext, theSiteGuid, theWebGuid, theLoginName, theReferenceId, theQuery, theArguments, theFormXml);

			// should we remove the current user?
			if ( !theIncludeSelf ) {
				logger.Info("IncludeSelf is false.  About to search for the current user.");
				
				if (logger.IsDebugEnabled)
				{
					logger.Debug("Current User: {0}", theLoginName);
				}
				
				// if "true", then we have some results to consider
			    if (theQueryResultData != null)
			    {
                    // Example, with the comparer ordering by login: rows for logins b, a, c and
                    // current login a sort to a, b, c; BinarySearch returns 0 and the result is b,
                    // c. A miss gives a negative index and nothing is removed.
                    ArrayList theUsers = new ArrayList( theQueryResultData );    

                    // sort based on login name
                    theUsers.Sort(new UserInfoComparer());
					
                    // attempt to find the current user in the list of users
                    int theIndex = theUsers.BinarySearch(theLoginName, new UserInfoComparer());

					if (logger.IsDebugEnabled)
					{
						logger.Debug("BinarySearch index return: {0}", theIndex.ToString());
					}
					
					// should the current user be removed?
					if (theIndex > -1)
					{
						logger.Info("About to remove the current user.");
						
						theUsers.RemoveAt( theIndex );
						
						logger.Info("Removed the current user.");
					}
					
					// copy the arraylist back into the data
                    theQueryResultData = theUsers;
			    }
			}

			trace_logger.Exiting();

			return theQueryResultData;
		}
		
		/// <summary>
		/// Returns theQuery with form data substituted, or unchanged when there is nothing to
		/// substitute from, and null when theQuery is null. Supplied form XML takes precedence and
		/// is used directly. Otherwise a non-empty reference id is resolved to its list, and only a
		/// list that SVCoreUtility.IsFormExList accepts has the item's FormXml field read and
		/// substituted. The SharePoint objects are opened with elevated privileges and disposed by
		/// the using blocks, and the new query leaves each delegate through the captured theQuery.
		/// </summary>
		private string ProcessQueryArgumentSubstitutions( string theQuery, string theReferenceId, string theFormXml, Guid theSiteId, Guid theWebId ) {
			trace_logger.Entering();
			
		    if (logger.IsDebugEnabled)
		    {
		        logger.Debug("Query: {0}", theQuery);
		        logger.Debug("Reference ID: {0}", theReferenceId);
		        logger.Debug("Form XML: {0}", theFormXml);
		        logger.Debug("Site Guid: {0}", theSiteId);
		        logger.Debug("Web Guid: {0}", theWebId);

				if ( theFormXml != null ) {
					logger.Debug("Form XML Length: {0}", theFormXml.Length);
				}
		    }
						
			// if there is a query to be processed ...
			if ( theQuery != null ) {
				// handle the case of a form XML being specified (and no reference ID obviously)
				if ( theFormXml != null ) {
					// get the SP objects we need
					ZenteVex.SVCore.SVCoreUtility.RunWithElevatedPrivileges( delegate () {
					using (ZenteVex.SVCore.SiteWebPair theSiteWebPair = ZenteVex.SVCore.SVCoreUtility.GetSiteWebPair( theSiteId, theWebId ) ) {
						SPSite theSite = theSiteWebPair.Site;
						SPWeb theWeb = theSiteWebPair.Web;

						theQuery = ProcessArgumentSubstitutions( theQuery, theWeb, null, theReferenceId, theFormXml, true, false );
					}
					});
				}
				// handle the case of the reference ID being specified
				else if ( theReferenceId != null && theReferenceId.Length > 0 ) {
					ReferenceId theReferenceIdObject = new ReferenceId( theReferenceId );

					// get the SP objects we need
					ZenteVex.SVCore.SVCoreUtility.RunWithElevatedPrivileges( delegate () {
					using (ZenteVex.SVCore.SiteWebPair theSiteWebPair = ZenteVex.SVCore.SVCoreUtility.GetSiteWebPair( theSiteId, theWebId ) ) {
						SPSite theSite = theSiteWebPair.Site;
						SPWeb theWeb = theSiteWebPair.Web;
						SPList theList = theWeb.Lists[ new Guid( theReferenceIdObject.GetListGuid() ) ];

						if ( ZenteVex.SVCore.SVCoreUtility.IsFormExList( theList ) ) {
							SPListItem theListItem = ( SPListItem )SVUtility.GetListItem( theReferenceId, theWeb );
							// The item's stored form XML fills the local theFormXml so the same
							// substitution call as the form branch can run; items of other lists
							// leave the query as it was.
							theFormXml = ( string )theListItem[ "FormXml" ];
							theQuery = ProcessArgumentSubstitutions( theQuery, theWeb, null, theReferenceId, theFormXml, true, false );
						}
					}
					});
				}
			}			

			if (logger.IsDebugEnabled)
			{
				logger.Debug("Returning: {0}", theQuery);
			}
			
			trace_logger.Exiting();
			
			return theQuery;
		}

		/// <summary>
		/// Returns client-side script rather than finished HTML: each emitted line appends to an
		/// html variable or fills a users array, and the code refers to html and SVCreateGroup
		/// without defining them. With display off it returns an empty string without querying.
		/// Otherwise it tries the main query first. With no rows it tries the pool query, rendered
		/// by PerformerResolutionManagerSelectFromListImpl. If that also gives nothing and
		/// AllowSelect is on, it uses PerformerResolutionManagerSelectFromRoleImpl; otherwise it
		/// returns an empty string.
		/// </summary>
		public virtual string GetMarkup( ZenteVex.View.PerformerResolutionManagerGetMarkupContext theContext ) {
			trace_logger.Entering();
			
		    if (logger.IsDebugEnabled)
		    {
		        logger.Debug("Current Swimlane: {0}", theContext.CurrentSwimLane);
                logger.Debug("Control Swimlane: {0}", theContext.ControlSwimLane);
		    }
			
			string theReturn = "";
			
			Initialize( theContext );

			if ( display ) {
				logger.Info("BRANCH: 'display' is set to 'on'.  About to compose swimlane markup.");
				
				ZenteVex.WorkFlow.IWFPerformerDef thePerformerDef = theContext.PerformerDef;
				Hashtable theUserIdTable = theContext.UserIdTable;
				WFProcessDef theProcessDef = theContext.ProcessDef;

				Guid theSiteGuid = theContext.SiteId;
				Guid theWebGuid = theContext.WebId;

				Hashtable theOptionTable = theContext.Options;
				SVTransactionContext theTransactionContext = theContext.TransactionContext;
				string theCurrentUserName = theContext.CurrentUserName;

				StringWriter theWriter = new StringWriter();
				
				try {
					bool theQuerySuccessfulIndicator = false;
					
					// should current user be included?
					string theIncludeSelfSetting = ( theOptionTable[ "IncludeSelf" ] != null ) ? theOptionTable[ "IncludeSelf" ].ToString() : "true";
					// The IncludeSelf option counts as 'true' when absent, so the current user
					// stays in the list unless the option says otherwise; IsAffirmative decides
					// which words count.
					bool theIncludeSelf = SVUtility.IsAffirmative( theIncludeSelfSetting );

					// variable substitution on the query (if necessary)
					string theProcessedQuery = this.ProcessQueryArgumentSubstitutions( this.Query, theContext.ReferenceId, theContext.FormXml, theSiteGuid, theWebGuid);						
					
					// This code is similar to SelectFromRoleImplementation, and it does the actual query. Use that code when changing this code.
					IList theResultList = this.DoFilteredQuery( theTransactionContext, theSiteGuid, theWebGuid, theCurrentUserName, theContext.ReferenceId, theProcessedQuery, this.Arguments, null, theIncludeSelf );

					// Rows are rendered only when there is at least one; a null or empty result
					// moves on to the pool path below.
					if ( theResultList != null && theResultList.Count > 0 ) {
						logger.Info("DoQuery returned a non-empty list.  About to process the users.");

						// The performer definition's unique identifier and the process definition
						// id form the suffix of every field name written here. Process rebuilds
						// the same names to read the posted values, so both sides must keep one
						// pattern.
						string uniqueKey = thePerformerDef.getUniqueIdentifier();
						
						// hidden form value that indicates whether or not a group has been specified
						theWriter.WriteLine( "html += \"<input type=\\\"hidden\\\" name=\\\"Performer_" + uniqueKey.ToString() + "_" + theProcessDef.getId().ToString() + "\\\" value=\\\"" + SPEncode.ScriptEncode(SPEncode.HtmlEncode(thePerformerDef.getName())) + "\\\">\";" );
					
						// process the users
						theWriter.WriteLine( "var users = new Array();" );
						// Each row must be an IList in DoQuery's order: index 1 is the display
						// name and index 2 the login name, whose hash becomes the client-side user
						// id and is what Process matches against the posted RecipientId values.
						foreach (IList theData in theResultList) {
							// start creating a new user object
							theWriter.WriteLine( "var user = new Object();" );
							
							string theLoginNameHash = GetLoginNameHash( ( string )theData[ 2 ] );
							theWriter.WriteLine( "user.id = \"" + theLoginNameHash + "\";" );
							theWriter.WriteLine( "user.name = \"" + SPEncode.ScriptEncode( theData[ 1 ].ToString() ) + "\";" );
							theWriter.WriteLine( "users.push(user);" );
							
							// add the addition data (we have to check to see if the user already exists
							// first because there are potentially duplicate logins in our user result list)
							string theIdKeyName = "RecipientFullName_" + theLoginNameHash + "_" + uniqueKey + "_" + theProcessDef.getId().ToString();
							
							// theUserIdTable comes from the context, so a login appearing twice in
							// the rows gets its three hidden fields only once, for example one
							// RecipientFullName_, RecipientLoginName_ and RecipientEmail_ field
							// per hash and suffix. Only the key's presence matters; its stored
							// value is null.
							if ( !theUserIdTable.Contains( theIdKeyName ) ) {
								theUserIdTable.Add( theIdKeyName, null );							
								theWriter.WriteLine( "html += \"<input type=\\\"hidden\\\" id=\\\"" + theIdKeyName + "\\\" name=\\\"" + theIdKeyName + "\\\" value=\\\"" + SPEncode.ScriptEncode(SPEncode.HtmlEncode( ( string )theData[ 1 ] )) + "\\\">\";" );
								
								theIdKeyName = "RecipientLoginName_" + theLoginNameHash + "_" + uniqueKey + "_" + theProcessDef.getId().ToString();
								theWriter.WriteLine( "html += \"<input type=\\\"hidden\\\" id=\\\"" + theIdKeyName + "\\\" name=\\\"" + theIdKeyName + "\\\" value=\\\"" + SPEncode.ScriptEncode(SPEncode.HtmlEncode( ( string )theData[ 2 ] )) + "\\\">\";" );
								
								theIdKeyName = "RecipientEmail_" + theLoginNameHash + "_" + uniqueKey + "_" + theProcessDef.getId().ToString();
								theWriter.WriteLine( "html += \"<input type=\\\"hidden\\\" id=\\\"" + theIdKeyName + "\\\" name=\\\"" + theIdKeyName + "\\\" value=\\\"" + SPEncode.ScriptEncode(SPEncode.HtmlEncode( ( string )theData[ 3 ] )) + "\\\">\";" );
							}

							// handle the case where we want to automatically select the
							// user if only one is in the results list
							if ( !display ) {
								theIdKeyName = "RecipientId_" + uniqueKey.ToString() + "_" + theProcessDef.getId().ToString();
								theWriter.WriteLine( "html += \"<input type=\\\"hidden\\\" id=\\\"" + theIdKeyName + "\\\" name=\\\"" + theIdKeyName + "\\\" value=\\\"" + theLoginNameHash + "\\\">\";" );
							}

							// multichoicegroups are not supported yet in the API
							// so don't iterate over all of them
							if ( thePerformerDef.getType() == ZenteVex.WorkFlow.WFPerformerType.TeamFromRole)
								break;
						}
						
						// add the data to the table if we are actually displaying the users
						// for selection
						if ( display ) {
							// Swimlane row: the performer's name and description in a 20% cell,
							// then SVCreateGroup builds the selector for the users array under the
							// field name RecipientId_ plus the same suffix, the field that Process
							// reads with Form.GetValues.
							theWriter.WriteLine( "\r\n\t\t\t\t\t\t\t\thtml += \"<tr>\";\r\n\t\t\t\t\t\t\t\thtml += \"<td class=\\\"ms-authoringcontrols\\\" style=\\\"width: 20%\\\" align=\\\"right\\\">\";" );
							theWriter.WriteLine( "\r\n\t\t\t\t\t\t\t\thtml += \"<table cellspacing=\\\"5\\\" height=\\\"100%\\\"><tr><td align=\\\"center\\\" class=\\\"sv-swimlane-name\\\">\";" );
							theWriter.WriteLine( "html += \"" + SPEncode.ScriptEncode( thePerformerDef.getName() ) + "\";" );
							theWriter.WriteLine( "html += \"</td></tr><tr><td class=\\\"sv-swimlane-description\\\">\";" );
							theWriter.WriteLine( "html += \"" + SPEncode.ScriptEncode( thePerformerDef.getDescription() ) + "\";" );
							theWriter.WriteLine( "html += \"</td></tr></table>\";" );
							theWriter.WriteLine( "\r\n\t\t\t\t\t\t\t\thtml += \"</td>\";\r\n\t\t\t\t\t\t\t\thtml += \"<td class=\\\"ms-authoringcontrols\\\" style=\\\"width: 80%\\\">\";" );
							theWriter.Write( "html += " );
							theWriter.WriteLine( "SVCreateGroup(users, \"RecipientId_" + uniqueKey.ToString() + "_" + theProcessDef.getId().ToString() +  "\");" );
							theWriter.WriteLine( "\r\n\t\t\t\t\t\t\t\thtml += \"</td>\";\r\n\t\t\t\t\t\t\t\thtml += \"</tr>\";" );
							
							// create the return value
							theReturn = theWriter.ToString();
						}

						// Success is marked once rows were found, so the pool and role fallbacks
						// below are skipped.
						theQuerySuccessfulIndicator = true;
					}
					else {
						logger.Info("About to query for the pool, and then passing to the list Performer Resolution Manager.");

						logger.Info("About to create the SVConfigurationContext.");
						// Pool path: a configuration context for the site and web yields a
						// workflow context through a disposable wrapper. The pool context carries
						// it along with the transaction, reference id, form XML, current user and
						// IncludeSelf setting.
						SVConfigurationContext contextSvc = new SVConfigurationContext( theContext.SiteId, theContext.WebId );
						logger.Info("Created the SVConfigurationContext.");
						using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper( contextSvc )) {
						ZenteVex.WorkFlow.WFContext currContext = contextWrapper.GetContext();						
						
						logger.Info("About to create the PerformerResolutionManagerGetPoolContext.");
						ZenteVex.View.PerformerResolutionManagerGetPoolContext getPoolContext = new ZenteVex.View.PerformerResolutionManagerGetPoolContext( theTransactionContext, currContext, theContext.ReferenceId, theContext.FormXml, null, null, theContext.SiteId, theContext.WebId, theContext.CurrentUserName, theIncludeSelf );
						logger.Info("Created the PerformerResolutionManagerGetPoolContext.");
						
						// A non-empty pool is handed to the select-from-list resolver, which
						// renders it with the same GetMarkup context; a null or empty pool leaves
						// the success flag false.
						theResultList = this.GetPool( getPoolContext );
						
						if ( theResultList != null ) {
							if ( !theResultList.Count.Equals( 0 ) ) {
								PerformerResolutionManagerSelectFromListImpl selectFromListPRM = new PerformerResolutionManagerSelectFromListImpl( theResultList );
								theReturn = selectFromListPRM.GetMarkup( theContext );
								theQuerySuccessfulIndicator = true;

							} // if
						} // if
						}
					}

					// delegate to the SelectFromRole impl if the query failed
					if ( theQuerySuccessfulIndicator == false) {						
						// Last fallback: with AllowSelect on, the select-from-role resolver
						// renders the step; with it off the method returns an empty string and the
						// step shows nothing.
						if ( AllowSelect ) {
							logger.Info("DoQuery returned an empty list, so delegating to the select from role implementation.");
						
							PerformerResolutionManagerSelectFromRoleImpl prm = new PerformerResolutionManagerSelectFromRoleImpl();
							theReturn = prm.GetMarkup( theContext );
						} // if
						else {
							logger.Info("DoQuery returned an empty list, and 'allowselect' is false, so nothing will be displayed.");
						} // else
					} // if
				}
				catch (Exception exception) {
					// Any failure is logged in full and thrown on to the caller, so no partial
					// markup is returned.
					logger.Error("Exception thrown: {0}", exception.ToString() );
					throw exception;
				}
			}
			else {
				logger.Info("BRANCH: 'display' is set to 'off'.  No swimlane markup returned.");
			}

		    if (logger.IsDebugEnabled)
		    {
		        logger.Debug("Return: {0}", theReturn);
		    }
			
			trace_logger.Exiting();

			return theReturn;
		}
		
		/// <summary>
		/// Records the step's performers as WFPerformer entries and returns whether any were
		/// stored. It acts only when RunAtStart equals theContext.IsBeginning. With the default
		/// runAtStart of true it runs at the beginning; with runat=finish it runs when IsBeginning
		/// is false. In any other case it returns false after Initialize. Posted choices from the
		/// current HTTP request take priority. Only when none is stored does it store every row of
		/// the query, or call the select-from-role resolver when the query returns null.
		/// </summary>
		public bool Process( ZenteVex.View.PerformerResolutionManagerProcessContext theContext ) {
			trace_logger.Entering();
			
		    if (logger.IsDebugEnabled)
		    {
		        logger.Debug("AppDomain.BaseDirectory: '{0}'", AppDomain.CurrentDomain.BaseDirectory);
                logger.Debug("Context: {0}", theContext);
		    }
			
			Initialize( theContext );

			bool theReturn = false;

			// let's do the processing
			if ( runAtStart == theContext.IsBeginning ) {
				logger.Info("Processing because run at start and beginning are the same.");

				// can we unpack the user from the response?
				bool isPerformerFromResponse = false;
				if ( HttpContext.Current != null )
				{
					HttpRequest theRequest = HttpContext.Current.Request;
					ZenteVex.WorkFlow.WFContext theEngineContext = theContext.Context;
					WFProcess theProcess = theContext.Process;
					WFProcessDef theProcessDef = theProcess.getDefinition();
					long theProcessDefId = theProcessDef.getId();
					ZenteVex.WorkFlow.IWFPerformerDef thePerformerDef = theContext.PerformerDef;
					string thePerformerDefUniqueKey = thePerformerDef.getUniqueIdentifier().ToString();
					// The hidden Performer_ field written by GetMarkup shows that a picker for
					// this performer and process was posted; without it, or without an HTTP
					// context, the request path is skipped.
					string thePerformer = theRequest[ "Performer_" + thePerformerDefUniqueKey + "_" + theProcessDef.getId() ];
				
					if (logger.IsDebugEnabled)
					{
					    logger.Debug("Performer: {0}", thePerformer);
					}
				
					// the user is obtained from the HTTP Request
					if ( thePerformer != null && thePerformer.Length > 0 ) {
						logger.Info("Performer is non-null.");
						// Form.GetValues returns every posted RecipientId_ value, so a
						// multi-select picker can yield several users, each stored in turn.
						string[] theUserIdValues = theRequest.Form.GetValues( "RecipientId_" + thePerformerDefUniqueKey.ToString() + "_" + theProcessDefId );

						if ( theUserIdValues != null && theUserIdValues.Length > 0 && theProcess != null ) {
							logger.Info("Values is non-null.");
							
							// the users the query offers, found as the step without a posted user finds them
							string theOfferedIncludeSelf = ( theContext.Options[ "IncludeSelf" ] != null ) ? theContext.Options[ "IncludeSelf" ].ToString() : "true";
							// The query is rerun with the same IncludeSelf rule as GetMarkup, so
							// posted ids can be checked against the users that were offered; the
							// form XML comes from the process context and the transaction context
							// is null.
							IList theOfferedUsers = this.DoFilteredQuery( null, theContext.SiteGuid, theContext.WebGuid, theContext.CurrentUserName, theProcess.getReferenceId(), Query, Arguments, theContext.FormXml, SVUtility.IsAffirmative( theOfferedIncludeSelf ) );
							
							foreach (string theValue in theUserIdValues)
							{							
								if (logger.IsDebugEnabled)
								{
									logger.Debug("Considering value: {0}", theValue);
								}
								
					            string theUserId = theValue;

					            if (theUserId.Length > 0)
					            {				
									// Each posted id is a login name hash, so the per-user fields
									// are found by their prefix, that hash and the suffix, and
									// only the first value of each is taken.
									string theFullName = null;
									string theLoginName = null;
									string theEmail = null;

									// get the full name
									string[] theUserFullNameValues = theRequest.Form.GetValues( "RecipientFullName_" + theUserId.ToString() + "_" + thePerformerDefUniqueKey + "_" + theProcessDefId );

									if ( theUserFullNameValues != null && theUserFullNameValues.Length > 0 ) {
										theFullName = theUserFullNameValues[ 0 ];
									}

									// get the login name
									string[] theUserLoginNameValues = theRequest.Form.GetValues( "RecipientLoginName_" + theUserId.ToString() + "_" + thePerformerDefUniqueKey + "_" + theProcessDefId );
		
									if ( theUserLoginNameValues != null && theUserLoginNameValues.Length > 0 ) {
										theLoginName = theUserLoginNameValues[ 0 ];
									}

									// get the user's email
									string[] theUserEmailValues = theRequest.Form.GetValues( "RecipientEmail_" + theUserId.ToString() + "_" + thePerformerDefUniqueKey + "_" + theProcessDefId );

									if ( theUserEmailValues != null && theUserEmailValues.Length > 0 ) {
										theEmail = theUserEmailValues[ 0 ];
									}
									
									// when the query offers users, the posted id stands only for the one of them
									// whose login name hash it is, and that user's own values are stored
									if ( theOfferedUsers != null && theOfferedUsers.Count > 0 ) {
										theLoginName = null;
										foreach ( IList theOfferedUser in theOfferedUsers ) {
											if ( GetLoginNameHash( ( string )theOfferedUser[ 2 ] ) == theUserId ) {
												theFullName = ( string )theOfferedUser[ 1 ];
												theLoginName = ( string )theOfferedUser[ 2 ];
												theEmail = ( string )theOfferedUser[ 3 ];
											}
										}
									}
									
									// add the user's slot if the data exists
									if ( theLoginName != null && theLoginName.Length > 0 ) {
										logger.Info("Login name is non-null.");
										
										if (logger.IsDebugEnabled)
										{
											logger.Debug("Login Name: {0}", theLoginName);
											logger.Debug("Full Name: {0}", theFullName);
											logger.Debug("Email: {0}", theEmail);										
										}
										
										// Full name and email go through SafeToString before
										// storing, while the login name has already been checked
										// as non-empty.
										theFullName = SVUtility.SafeToString( theFullName );
										theEmail = SVUtility.SafeToString( theEmail );

										// always create an actor
                                        logger.Info("About to store the actor.");
										WFPerformer theNewActor = new WFPerformer(theProcess.getId(), thePerformerDef.getName(), theLoginName, theEmail, theFullName, theLoginName);
										theNewActor.store(theEngineContext);
                                        logger.Info("Stored the actor.");
										
										theReturn = true;
										// This flag skips the query-based fallback below once at
										// least one posted user was stored.
										isPerformerFromResponse = true;
									} // if
								}
							} // foreach
						} // if
					} // if
				} // if

				// the user could not be obtained or there was no HTTP context, meaning
				// this is the first step so process the user as usual
				if ( !isPerformerFromResponse ) {
					logger.Info("Actor was NOT stored.");
					
					// Fallback path, also taken when a form was posted but no id resolved to a
					// login name; IncludeSelf counts as 'true' when absent, as in GetMarkup.
					Hashtable theOptionTable = theContext.Options;
					string theIncludeSelfSetting = ( theOptionTable[ "IncludeSelf" ] != null ) ? theOptionTable[ "IncludeSelf" ].ToString() : "true";
					bool theIncludeSelf = SVUtility.IsAffirmative( theIncludeSelfSetting );
					
					Guid theSiteGuid = theContext.SiteGuid;					
					Guid theWebGuid = theContext.WebGuid;
					string theCurrentUserName = theContext.CurrentUserName;
					
					ZenteVex.WorkFlow.IWFPerformerDef thePerformerDef = theContext.PerformerDef;

					// get the recipients
					IList theResultList = this.DoFilteredQuery( null, theSiteGuid, theWebGuid, theCurrentUserName, theContext.Process.getReferenceId(), Query, Arguments, theContext.FormXml, theIncludeSelf );
					
					// Every row is stored as an actor, so a query returning several users assigns
					// them all. A non-null empty list stores nothing and leaves the result false
					// without delegating; only a null result goes to the select-from-role
					// resolver.
					if ( theResultList != null ) {
						logger.Info("Filtered query returned non-null.");
						
						foreach (IList theUserData in theResultList) {
	            			// Index 0 is cast straight to int, so DoQuery must put a boxed int
	            			// there or this line throws InvalidCastException; the id is only
	            			// logged.
	            			int theUserId = ( int )theUserData[ 0 ];
							string theFullName = ( string )theUserData[ 1 ];
							string theLoginName = ( string )theUserData[ 2 ];
							string theEmail = ( string )theUserData[ 3 ];
							
							WFProcess theProcess = theContext.Process;

							if (logger.IsDebugEnabled)
							{
								logger.Debug("User ID: {0}", theUserId);
								logger.Debug("Full Name: {0}", theFullName);							
								logger.Debug("Login Name: {0}", theLoginName);							
								logger.Debug("Email: {0}", theEmail);
							}
							
                            logger.Info("About to store the actor.");
							WFPerformer theNewActor = new WFPerformer(theProcess.getId(), thePerformerDef.getName(), theLoginName, theEmail, theFullName, theLoginName);
							theNewActor.store(theContext.Context);
                            logger.Info("Stored the actor.");
							
							theReturn = true;

						} // foreach
					} // if
					else {
						logger.Info("DoQuery returned an empty list, so delegating to the select from role implementation.");
						
						PerformerResolutionManagerSelectFromRoleImpl prm = new PerformerResolutionManagerSelectFromRoleImpl();
						theReturn = prm.Process( theContext );
					}
				} // if
			}

		    if (logger.IsDebugEnabled)
		    {
		        logger.Debug("Return: {0}", theReturn);
		    }
			
			trace_logger.Exiting();

			return theReturn;
		}

		/*
		 * Get the current process data about the performers.
		 */
		public virtual IList GetPool( ZenteVex.View.PerformerResolutionManagerGetPoolContext theContext ) {
			// Returns the pool rows from PoolQuery run with PoolArguments, after the same
			// substitution and include-self filtering as the main query. Without a pool query it
			// logs a warning and returns an empty list; when DoQuery gives null, that null is
			// returned. When the context carries both a process and an assignment, users already
			// acting on that assignment are dropped.
			trace_logger.Entering();
			
			IList theReturn = new ArrayList();
			
			if ( PoolQuery != null && PoolQuery.Length > 0 ) {
				string theProcessedPoolQuery = this.ProcessQueryArgumentSubstitutions( PoolQuery, theContext.ReferenceId, theContext.FormXml, theContext.SiteGuid, theContext.WebGuid );
				
				if (logger.IsDebugEnabled)
				{
					logger.Debug("Pool Query after argument substitutions: {0}", theProcessedPoolQuery);
				}
				
				// Form data reaches the pool query only through the substitution step above;
				// DoQuery itself receives null form XML.
				theReturn = this.DoFilteredQuery( theContext.TransactionContext, theContext.SiteGuid, theContext.WebGuid, theContext.CurrentUserName, theContext.ReferenceId, theProcessedPoolQuery, this.PoolArguments, null, theContext.IncludeSelf );
				if ( theReturn != null && theReturn.Count > 0 && theContext.Process != null && theContext.Assignment != null ) {
					// filter out the actors from the data
					IList thePoolData = theReturn;
					theReturn = new ArrayList();

					WFProcess theProcess = theContext.Process;
					ZenteVex.WorkFlow.WFAssignment theAssignment = theContext.Assignment;

					// create the config context to use
					ZenteVex.Model.IWorkflowDataSource dataSource = ( ZenteVex.Model.IWorkflowDataSource )ZenteVex.Core.InstanceFactory.GetInstance().GetClassInstance( typeof( ZenteVex.Model.IWorkflowDataSource ) );
					SVConfigurationContext pConfigContext = new SVConfigurationContext( theContext.SiteGuid, theContext.WebGuid );
					
					// get the list of actors
					IList theProcessActors = dataSource.QueryAssignmentActors( theAssignment.getInternalTag(), theProcess.getId(), true, pConfigContext );
					// The actors go into a Hashtable used as a set, giving one lookup per pool
					// row; under the default comparer the match is case-sensitive. Example: pool
					// logins a, b, c with actor b leave a and c, and null rows are dropped as
					// well.
					Hashtable theActorsData = new Hashtable();
					foreach ( string theActor in theProcessActors ) {
						theActorsData[ theActor ] = true;
					}
			
					// filter the actors
					foreach ( IList theUserData in thePoolData ) {
						if ( theUserData != null && theActorsData[ ( string )theUserData[ 2 ] ] == null ) {
							theReturn.Add( theUserData );
						}
					}
				}
				
			}
			else {
				logger.Warn("A pool query was requested but no pool query was specified.");
			}

			// Debug listing only; rows with fewer than three items are skipped so index 2 is never
			// read out of range.
			if (logger.IsDebugEnabled)
			{
				if ( theReturn != null ) {
					foreach (IList theUser in theReturn) {
						if ( theUser != null && theUser.Count >= 3 ) {
							logger.Debug("Pool User: {0}", theUser[ 2 ] );
						}
					}
				}
			}
			
			trace_logger.Exiting();
			
			return theReturn;
		}

		/**
		 * Perform the actual query.  This must return an IList that contains
		 * IList representations of user objects.  The user objects have to
		 * have a name and an ID number associated with them.  The order of the items
		 * are (ID, Name, LoginName, Email).
		 */
		public abstract System.Collections.IList DoQuery( SVTransactionContext theTransactionContext, System.Guid theSiteGuid, System.Guid theWebGuid, string theLoginName, string theReferenceId, string theQuery, string theArguments, string theFormXml );

		#endregion Protected Methods	
	}
}

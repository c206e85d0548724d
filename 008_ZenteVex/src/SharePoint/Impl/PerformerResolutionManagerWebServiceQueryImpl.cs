/*
 * Resolves the people who fill a workflow swimlane by calling a SOAP web service through a
 * DynamicWebServiceProxy built from a configured WSDL. The constructor parses one settings string
 * into the WSDL, a method and a pool method with their comma-separated argument templates, a
 * display flag and optional credentials. GetMarkup writes a JavaScript fragment that builds the
 * assignment control, offering the users that GetPool fetches through the pool method, or a plain
 * text box when there is no pool. Process later stores WFPerformer records, either by calling the
 * method once per submitted login name or, when only a pool method is set, by matching posted ids
 * against a freshly fetched pool. The ProcessResult overloads turn the four accepted return shapes
 * (string, string[], string[][], XmlNode) into rows of [login, email, full name], and GetPool
 * reshapes these into rows of [id, full name, login, email].
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Resources;
using System.Reflection;
using System.Xml;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Thinktecture.Tools.Web.Services.DynamicProxy;
using ZenteVex.Core;
using ZenteVex.Model;
using ZenteVex.SharePoint;
using ZenteVex.SVCore;
using ZenteVex.View;
using ZenteVex.WorkFlow;

namespace ZenteVex.SharePoint.Impl
{


	/// <summary>
	/// This implementation of <b>PerformerResolutionManager</b> takes the input
	/// strings and treats them as the user login names.
	/// </summary>
	public class PerformerResolutionManagerWebServiceQueryImpl : PerformerResolutionManagerCommon, IPerformerResolutionManager
	{

		//
		//
		//
		// Class Attributes
		//
		//
		//

        //
        // The logger.
        //
		private static SVLogger logger        = SVLogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType.ToString());
		/// <summary>
		/// Kept apart from the main logger under a name prefixed with "Trace."; every method in
		/// this class brackets its body with its Entering and Exiting calls.
		/// </summary>
		private static SVLogger trace_logger  = SVLogManager.GetLogger("Trace."+MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger  = SVLogManager.GetLogger("Timer."+MethodBase.GetCurrentMethod().DeclaringType.ToString());

        //
        // The resource manager.
        //
        private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());



		//
		//
		//
		// Instance Attributes
		//
		//
		//

		// The WSDL.
		private string wsdl;

		// The method.
		private string method;

		// The arguments.
		private string arguments;

		// The pool method.
		private string poolMethod;

		// The pool arguments.
		private string poolArguments;

		// The list id.
		private string listId;

		// The username.
		private string username;

		// The password.
		private string password;

		// The domain.
		private string domain;

		// The item id.
		private int itemId = 0;

        // Whether to display the performer's identity.
        private bool display = true;



		//
		//
		//
		// Constructors
		//
		//
		//

		/// <summary>
        /// Constructs an instance of the object given the <b>theArguments</b>.
		/// </summary>
        /// <param name="theArguments"><b>IN</b>: The arguments from which to parse/retrieve arguments for the instantiation.</param>
		/// <param name="theConfigurationContext"><b>IN</b> The configuration context.</param>
		/// <exception cref="System.Exception">If there was a problem in the construction.</exception>
		public PerformerResolutionManagerWebServiceQueryImpl( string theArguments, SVConfigurationContext theConfigurationContext )
		{
            trace_logger.Entering();
            if (logger.IsDebugEnabled) logger.Debug("Arguments: {0}", theArguments);

            // The settings come back keyed by the names read below; a key absent from the string
            // makes the Hashtable indexer return null, so each field it feeds stays null.
            Hashtable h = SVUtility.ParseArguments(theArguments);

            // Which of method and poolMethod is non-empty decides the path Process takes; method
            // wins when both are set.
            wsdl                               = (string)h["wsdl"];
            method                             = (string)h["method"];
            arguments                          = (string)h["arguments"];
            poolMethod                         = (string)h["poolmethod"];
            poolArguments                      = (string)h["poolarguments"];
            // display starts as true and changes only when a display key is present, so leaving
            // the key out keeps the text-box markup and the RecipientId lookup in Process.
            if (h["display"] != null)
            {
                display                        = SVUtility.IsAffirmative((string)h["display"]);
            }
            username                           = (string)h["username"];
            password                           = (string)h["password"];
            domain                             = (string)h["domain"];

            // Global configuration lets each credential setting name a configuration entry rather
            // than hold the value itself.
            IGlobalConfiguration gc            = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(theConfigurationContext);
            string val                         = null;

            // The configured username is first tried as a configuration key; if that entry exists
            // and is non-empty it replaces the field, otherwise the literal text is kept. For
            // example, username=SvcUser with an entry SvcUser=CORP_svc leaves username as
            // CORP_svc, while an unknown key leaves SvcUser.
            if ((username != null) && (username.Length > 0))
            {
                logger.Info("Username is non-null.");
                logger.Info("About to attempt to get the username from the config.");
                val = gc.GetPValue(username);
                if ((val != null) && (val.Length > 0))
                {
                    logger.Info("Got the username from the config.");
                    username = val;
                    if (logger.IsDebugEnabled) logger.Debug("Username from config: {0}", username);
                }
            }

            // Same indirection as the username, using GetPValue; unlike the username and domain,
            // the resolved value is not written to the debug log.
            if ((password != null) && (password.Length > 0))
            {
                logger.Info("Password is non-null.");
                logger.Info("About to attempt to get the password from the config.");
                val = gc.GetPValue(password);
                if ((val != null) && (val.Length > 0))
                {
                    logger.Info("Got the password from the config.");
                    password = val;
                }
            }

            // Same indirection for the domain; all three fields are read again later when
            // InvokeWebServiceCall builds its credentials.
            if ((domain != null) && (domain.Length > 0))
			{
				logger.Info("Domain is non-null.");
				logger.Info("About to attempt to get the domain from the config.");
				val = gc.GetPValue(domain);
				if ((val != null) && (val.Length > 0))
				{
					logger.Info("Got the domain from the config.");
					domain = val;
					if (logger.IsDebugEnabled) logger.Debug("Domain from config: {0}", domain);
				}
			}

            trace_logger.Exiting();
		}



		/// <summary>
		/// Gets the user for the specified parameters.
		/// </summary>
		/// <param name="theLoginName"><b>IN</b>: The login name.</param>
		/// <param name="theSiteGuid"><b>IN</b>: The ID of the SharePoint site.</param>
		/// <param name="theWebGuid"><b>IN</b>: The ID of the SharePoint web.</param>
		/// <returns>The user as a <b>IList</b>, or <b>null</b> if no user was found.</returns>
		/// <exception cref="System.Exception">If there was a problem in the retrieval.</exception>
		protected IList GetUser(string theLoginName, Guid theSiteGuid, Guid theWebGuid)
		{
			// Looks a login up in the web's SVUserCollection and returns the four values in the
			// order [ID, Name, LoginName, Email]. GetMarkup's pool rows and both GetUserInfo
			// overloads read indexes 1 and 3 from this layout.
			trace_logger.Entering();

			if (logger.IsDebugEnabled)
			{
				logger.Debug("Login Name: {0}", theLoginName);
				logger.Debug("Site GUID: {0}", theSiteGuid);
				logger.Debug("Web GUID: {0}", theWebGuid);
			}

			IList returnResult = null;

            // The site/web pair is disposed when the block ends, so the user's values are read
            // into the result list inside it.
            using ( SiteWebPair swp = SVCoreUtility.GetSiteWebPair(theSiteGuid, theWebGuid) )
            {
                SPSite site = swp.Site;
                SPWeb web = swp.Web;

                SVUserCollection svuc = SVUtility.GetUserCollection(web);
                ISVUser user = svuc.GetByUserName(theLoginName);
                
                if (user != null)
                {
                    logger.Info("Got the ISVUser from the SVUserCollection.");
                    if (logger.IsDebugEnabled) logger.Debug("Got the user: {0}, {1}, {2}, {3}", user.ID, user.Name, user.LoginName, user.Email);
                    returnResult = new ArrayList(new object[] { user.ID, user.Name, user.LoginName, user.Email });
                }
                else
                {
                    // An unknown login is not an error here; the method returns null and each
                    // caller picks its own fallback.
                    logger.Warn("The ISVUser from the SVUserCollection return null.");
                    if (logger.IsDebugEnabled) logger.Debug("The unknown user is '{0}'.", theLoginName);
                }
            }

			trace_logger.Exiting();
			return returnResult;
		}



		//
		//
		//
		// Interface Operations
		//
		//
		//
		/// <summary>
		/// Gets the markup for calling this <b>PerformerResolutionManager</b>.
		/// </summary>
		/// <param name="theContext"><b>IN</b>: The <b>PerformerResolutionManagerGetMarkupContext</b>.</param>
		/// <returns>The markup for calling this <b>PerformerResolutionManager</b>.</returns>
		/// <exception cref="System.Exception">If there was a problem in the retrieval.</exception>
		public string GetMarkup(PerformerResolutionManagerGetMarkupContext theContext)
		{
			// Builds script text rather than HTML. The fragment appends to a page variable named
			// html, reuses a variable named user and calls SVAddValidator and the
			// SVCreate…Selector functions, none of which it declares, so the page that runs it
			// must supply them.
			trace_logger.Entering();

			string returnResult     = null;
			StringWriter sw         = new StringWriter();
			// Every field name written below is built as <prefix>_<swimlane unique id>_<process
			// definition id>, which is how Process later finds the posted values for this
			// swimlane.
			IWFPerformerDef swimlane= theContext.PerformerDef;

			if (logger.IsDebugEnabled) logger.Debug("Performer Name: {0}", swimlane.getName());

			// The table is shared through the context, so a recipient key already added by another
			// swimlane or an earlier call suppresses a second set of hidden inputs for the same
			// key.
			Hashtable userIdTable   = theContext.UserIdTable;
			WFProcessDef pd         = theContext.ProcessDef;
			Guid siteId             = theContext.SiteId;
			Guid webId              = theContext.WebId;
			string currentUserName  = theContext.CurrentUserName;

			string swimlaneUniqueId = swimlane.getUniqueIdentifier();



            // Write the users array for non-hardcoded ones

            sw.WriteLine("var users = new Array();");



            // Write the performer identity - this must always be written

            sw.WriteLine("html += \"<input type=\\\"hidden\\\" name=\\\"Performer_" + swimlaneUniqueId.ToString() + "_" + pd.getId().ToString() + "\\\" value=\\\"" + SPEncode.ScriptEncode(SPEncode.HtmlEncode(swimlane.getName())) + "\\\">\";");



            // Call GetPool - if it returns non-empty, then pre-fill the hash table, otherwise, just display the pieces

            PerformerResolutionManagerGetPoolContext gpCtx  = new PerformerResolutionManagerGetPoolContext(null, theContext);
		    // GetPool returns null when no pool method is configured or the service returns
		    // nothing usable, and that sends control to the display branch. A pool from which
		    // every row was dropped as the current user is an empty but non-null list, so it still
		    // takes this branch and renders a selector with no users.
		    IList                                    lst    = GetPool(gpCtx);
            if (lst != null)
            {

                logger.Info("BRANCH: GetPool returned a list.");

                // AllowNoAssignmentSwimLanes is read for this site, web and the list GUID taken
                // from the reference id, and is expected to be a comma-separated list of swimlane
                // names.
                SVConfigurationContext        configCtx = new SVConfigurationContext(theContext.SiteId, theContext.WebId);
                IConfigurationFactory         cf        = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
			    IConfiguration                config    = cf.GetConfiguration(configCtx);
                string                        swimlanes = config.GetValue("AllowNoAssignmentSwimLanes", "", theContext.SiteId.ToString(), theContext.WebId.ToString(), new ReferenceId(theContext.ReferenceId).GetListGuid());

                bool allowNone                          = theContext.AllowNone;
                // Example: with the setting "Review, Approve" and a swimlane named "Approve", the
                // trimmed entry matches exactly (case-sensitive) and allowNone becomes true. This
                // local flag only decides whether a validator is registered; the selectors below
                // still receive theContext.AllowNone.
                if ((allowNone == false) && (swimlanes != null) && (swimlanes.Length > 0))
                {
                    logger.Info("BRANCH: AllowNoAssignmentSwimLanes was set and allow none was false.");
                    foreach (string s in swimlanes.Split(new char[] { ',' }))
                    {
                        if (logger.IsDebugEnabled) logger.Debug("Considering swimlane '{0}'.", s);
                        if (s.Trim().Equals(swimlane.getName()))
                        {
                            allowNone = true;
                            break;
                        }
                    }
                }

                string selectedUser = "";
                // Only the first selected user is used, and only the person selector below
                // receives it as its preselected value.
                if ((theContext.SelectedUsers != null) && (theContext.SelectedUsers.Count > 0))
                {
                    logger.Info("BRANCH: SelectUsers was set.");
                    selectedUser = (string)theContext.SelectedUsers[0];
                }


                // A validator is registered only when an empty assignment is not allowed. The team
                // validator watches a field prefixed Team_RecipientId_, the person validator one
                // prefixed RecipientId_; other performer types get none.
                if (allowNone == false)
                {
                    logger.Info("BRANCH: AllowNone is not true.");

                    if (swimlane.getType() == WFPerformerType.TeamFromRole)
				    {
                        sw.WriteLine("SVAddValidator(SVValidators, new SVTeamValidator('" + SPEncode.ScriptEncode(swimlane.getName()) + "', '" + "Team_RecipientId_" + swimlaneUniqueId.ToString() + "_" + pd.getId().ToString() + "'));");
				    }
				    else if (swimlane.getType() == WFPerformerType.Person)
				    {
                        sw.WriteLine("SVAddValidator(SVValidators, new SVPersonValidator('" + SPEncode.ScriptEncode(swimlane.getName()) + "', '" + "RecipientId_" + swimlaneUniqueId.ToString() + "_" + pd.getId().ToString() + "'));");
                    }
                }


                // Each pool row is [id, full name, login, email]; index 2 (the login) drives the
                // id, and indexes 1 to 3 fill the script object and the hidden fields.
                foreach (IList result in lst)
                {
				    sw.WriteLine( "user = new Object();" );

				    // The value from GetLoginNameHash, not the login itself, becomes user.id and
				    // so the value the selector posts back. Process resolves it by computing the
				    // same value over a freshly fetched pool.
				    string loginNameHash = GetLoginNameHash((string)result[2]);

                    sw.WriteLine("user.id = \"" + loginNameHash + "\";");
                    sw.WriteLine("user.name = \"" + SPEncode.ScriptEncode(result[1].ToString()) + "\";");
                    sw.WriteLine("user.loginName = \"" + SPEncode.ScriptEncode(result[2].ToString()) + "\";");
                    sw.WriteLine("users.push(user);");
				    

				    // Add the markup for involved people
				    string key = "RecipientFullName_" + loginNameHash + "_" + swimlaneUniqueId + "_" + pd.getId().ToString();

				    // Only the RecipientFullName key is recorded in the table, but it gates all
				    // three hidden inputs for that user, so the login-name and email fields are
				    // written exactly when the full-name field is.
				    if (userIdTable.Contains(key) == false)
				    {
					    userIdTable.Add(key, null);
                        sw.WriteLine("html += \"<input type=\\\"hidden\\\" id=\\\"" + key + "\\\" name=\\\"" + key + "\\\" value=\\\"" + SPEncode.HtmlEncode(SPEncode.ScriptEncode((string) result[1])) + "\\\">\";");

					    key = "RecipientLoginName_" + loginNameHash + "_" + swimlaneUniqueId + "_" + pd.getId().ToString();
                        sw.WriteLine("html += \"<input type=\\\"hidden\\\" id=\\\"" + key + "\\\" name=\\\"" + key + "\\\" value=\\\"" + SPEncode.HtmlEncode(SPEncode.ScriptEncode((string) result[2])) + "\\\">\";");
					
					    key = "RecipientEmail_" + loginNameHash + "_" + swimlaneUniqueId + "_" + pd.getId().ToString();
                        sw.WriteLine("html += \"<input type=\\\"hidden\\\" id=\\\"" + key + "\\\" name=\\\"" + key + "\\\" value=\\\"" + SPEncode.HtmlEncode(SPEncode.ScriptEncode((string) result[3])) + "\\\">\";");
                    }
				    
                }



                // Now write the rest of the code to establish the person from role control.

                sw.WriteLine("html += \"<tr>\";");
                // The row pairs a 20% cell holding the swimlane name and description with an 80%
                // cell holding the selector.
                sw.WriteLine("html += \"<td class=\\\"ms-authoringcontrols\\\" style=\\\"width: 20%\\\" align=\\\"right\\\">\";");
                sw.WriteLine("html += \"<table cellspacing=\\\"5\\\" height=\\\"100%\\\"><tr><td align=\\\"center\\\" class=\\\"sv-swimlane-name\\\">\";");
                sw.WriteLine("html += \"" + SPEncode.ScriptEncode(swimlane.getName()) + "\";");
                sw.WriteLine("html += \"</td></tr><tr class=\\\"sv-swimlane-description\\\"><td class=\\\"sv-swimlane-description\\\">\";");
                sw.WriteLine("html += \"" + SPEncode.ScriptEncode(swimlane.getDescription()) + "\";");
                sw.WriteLine("html += \"</td></tr></table></td>\";");
                sw.WriteLine("html += \"<td class=\\\"ms-authoringcontrols\\\" style=\\\"width: 80%\\\">\";");

                // Team swimlanes get a team selector whose list-box height comes from the global
                // setting TeamAssignmentListBoxHeight (default "5"). The value is written
                // unquoted, so it must be a JavaScript number.
                if (swimlane.getType() == WFPerformerType.TeamFromRole)
				{
                    SVConfigurationContext        svcc = new SVConfigurationContext(theContext.SiteId, theContext.WebId);
					IGlobalConfiguration          gc   = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(svcc);
                    string                        teamAssignmentListBoxHeight = gc.GetValue("TeamAssignmentListBoxHeight", "5");
                    sw.WriteLine("html += SVCreateTeamFromRoleSelector(users, \"RecipientId_" + swimlaneUniqueId.ToString() + "_" + pd.getId().ToString() + "\", " + (theContext.AllowNone ? "true" : "false") + ", \"\", " + teamAssignmentListBoxHeight + ");");
				}
				else
				{
                    // Any other type gets a person selector; its last argument is true only when a
                    // process exists and is still in the Draft state.
                    sw.WriteLine("html += SVCreatePersonFromRoleSelector(users, \"RecipientId_" + swimlaneUniqueId.ToString() + "_" + pd.getId().ToString() + "\", " + (theContext.AllowNone ? "true" : "false") + ", \"" + SPEncode.ScriptEncode(selectedUser) + "\", " + (((theContext.Process != null) && (theContext.Process.getStatus() == WFProcessState.Draft)) ? "true" : "false") + ");");
				}

				// Closes the 80% cell and the row opened for the selector.
				sw.WriteLine("html += \"</td></tr>\";");
            }
            else if (display)
            {
                // With no pool and display on, the user types the performer into a plain text
                // input named RecipientId_<uid>_<pdid>, which Process reads back through the
                // key-value pairs. With display off, only the users array and the hidden Performer
                // field are written.
                sw.WriteLine(@"
								html += ""<tr>"";
								html += ""<td class=\""ms-authoringcontrols\"" style=\""width: 20%\"" align=\""right\"">"";");
                sw.WriteLine(@"
								html += ""<table cellspacing=\""5\"" height=\""100%\""><tr><td align=\""center\"" class=\""sv-swimlane-name\"">"";");
                sw.WriteLine("html += \"" + SPEncode.ScriptEncode(swimlane.getName()) + "\";");
                sw.WriteLine("html += \"</td></tr><tr><td class=\\\"sv-swimlane-description\\\">\";");
                sw.WriteLine("html += \"" + SPEncode.ScriptEncode(swimlane.getDescription()) + "\";");
                sw.WriteLine("html += \"</td></tr></table>\";");
                sw.WriteLine(@"
								html += ""</td>"";
								html += ""<td style=\""width: 80%\"">"";");
                sw.WriteLine("html += \"<input type=\\\"text\\\" name=\\\"RecipientId_" + swimlaneUniqueId.ToString() + "_" + pd.getId().ToString() + "\\\">\";");
                sw.WriteLine(@"
									html += ""</td>"";
									html += ""</tr>"";");
            }



			// The writer has collected the whole fragment; ToString still returns its text after
			// Close.
			sw.Close();
			returnResult = sw.ToString();

			if (logger.IsDebugEnabled) logger.Debug("Return: {0}", returnResult);
			trace_logger.Exiting();
			return returnResult;
		}



        //
        // Invokes the web service.
        //
        private object InvokeWebServiceCall(string theMethod, ArrayList theArguments)
        {
			// Builds a new proxy from the WSDL on every call, so each invocation fetches the WSDL
			// again. Both the WSDL fetch and the method call get one retry with the impersonation
			// account from global configuration, and a failure of that retry is logged and
			// rethrown by the outer catch.
			trace_logger.Entering();

			if (logger.IsDebugEnabled) logger.Debug("Method: {0}", theMethod);

            try
            {
				IGlobalConfiguration gc = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration();
				// The proxy's temporary assemblies go into a "ws" folder under the configured
				// TempDirectory, which is created on first use and passed on with a trailing
				// backslash.
				string path = gc.GetValue("TempDirectory");
				path = Path.Combine(path, "ws");
				if (!Directory.Exists(path))
				{
					Directory.CreateDirectory(path);
				}
				path = path + @"\";
                DynamicWebServiceProxy service = new DynamicWebServiceProxy();
				service.AssemblyTemporaryPath = path;

				// First, set the credentials

				if( (username != null) && (username.Length > 0) &&
					(password != null) &&
					(domain   != null) && (domain.Length   > 0))
				{
					// Explicit credentials are used only when username and domain are non-empty
					// and password is non-null, so an empty password still counts. For example,
					// "svc", "" and "CORP" give explicit credentials, while a missing domain falls
					// back to the default network credentials.
					logger.Info("About to set credentials for WSDL retrieval.");
					if (logger.IsDebugEnabled) 
					{
						logger.Debug("Username: {0}", username);
						logger.Debug("Domain: {0}", domain);
					}
					NetworkCredential credentials = new NetworkCredential(username, password, domain);
					service.WsdlCredentials = credentials;
				}
				else
				{
				    logger.Info("About to set DEFAULT WSDL credentials.");
					// The default credentials are those of the running identity; both callers run
					// this method inside elevated code.
					service.WsdlCredentials = CredentialCache.DefaultNetworkCredentials;
				}

				// Then, set the WSDL

				try
				{
					// Setting the Wsdl can throw, such as on an authorization failure; the catch
					// retries once with SharePointImpersonationUsername,
					// SharePointImpersonationPassword (read through GetPValue) and
					// SharePointImpersonationDomain.
					service.Wsdl = wsdl;
				}
				catch( Exception ex)
				{
                    logger.Warn("Exception was thrown (continuing): {0}", ex.ToString());
					logger.Info("About to set the credentials to ZenteVex Admin before retrieving the WSDL.");
					string u = gc.GetValue("SharePointImpersonationUsername");
					string p = gc.GetPValue("SharePointImpersonationPassword");
					string d = gc.GetValue("SharePointImpersonationDomain");
					NetworkCredential c = new NetworkCredential(u, p, d);
					service.WsdlCredentials = c;
					service.Wsdl = wsdl;

					logger.Info("Retrieved the WSDL.");
				}
				// The method name is set only after the WSDL has loaded, because the proxy needs
				// the WSDL to find the method.
				service.MethodName = theMethod;

				// Then, add the parameters if need be
				
				for( int i = 0; i < theArguments.Count; i++ )
				{
					// Parameters are added in list order, so the web method's signature must match
					// that order. Every caller here passes strings.
					service.AddParameter(theArguments[i]);
				}

				// Now, set the credentials again.
				
				if( (username != null) && (username.Length > 0) &&
					(password != null) &&
					(domain   != null) && (domain.Length   > 0))
				{
					logger.Info("About to set credentials.");
					if (logger.IsDebugEnabled) 
					{
						logger.Debug("Username: {0}", username);
						logger.Debug("Domain: {0}", domain);
					}
					NetworkCredential credentials = new NetworkCredential(username, password, domain);
					// Call credentials are set apart from the WSDL credentials but by the same
					// rule, so a successful WSDL retry with the impersonation account does not
					// carry over to the call.
					service.Credentials = credentials;
				}
				else
				{
					logger.Info("About to set DEFAULT credentials.");
					service.Credentials = CredentialCache.DefaultNetworkCredentials;
				}

				// Last, we invoke the call - this is where the magic happens!

				object returnResult;

				try
				{
					logger.Info("About to invoke the Web Service.");
					// If the call throws, the parameters already added stay in place and only the
					// credentials change to the impersonation account before the single retry.
					returnResult = service.InvokeCall();
					logger.Info("Invoked the Web Service.");
				}
				catch( Exception ex)
				{
                    logger.Warn("Exception was thrown (continuing): {0}", ex.ToString());
					logger.Info("About to set the credentials to ZenteVex Admin before invoking the method.");
					string u = gc.GetValue("SharePointImpersonationUsername");
					string p = gc.GetPValue("SharePointImpersonationPassword");
					string d = gc.GetValue("SharePointImpersonationDomain");
					NetworkCredential c = new NetworkCredential(u, p, d);
					service.Credentials = c;

					logger.Info("About to invoke the Web Service.");
					returnResult = service.InvokeCall();
					logger.Info("Invoked the Web Service.");
				}

				if (logger.IsDebugEnabled) logger.Debug("Return: {0}", returnResult);
                trace_logger.Exiting();
                return returnResult;
            }
            catch (Exception ex)
            {
                // Any failure, including the second attempt of either retry, is logged here and
                // raised again to the caller.
                logger.Error("Exception thrown: {0}", ex.ToString());
                throw ex;
            }
        }



		/// <summary>
		/// Gets an <b>ArrayList</b> of user informaion for the user with the
		/// specified <b>LoginName</b>, <b>SiteGuid</b>, and  <b>WebGuid</b>.
		/// </summary>
		/// <param name="theLoginName"><b>IN</b>: The user's login name.</param>
		/// <param name="theSiteGuid"><b>IN</b>: The site id.</param>
		/// <param name="theWebGuid"><b>IN</b>: The web id.</param>
		/// <returns>An <b>ArrayList</b> of user informaion for the user with the
		/// specified <b>LoginName</b>.</returns>
		/// <exception cref="System.Exception">If there was a problem in the retrieval.</exception>
		private ArrayList GetUserInfo(string theLoginName, Guid theSiteGuid, Guid theWebGuid)
		{
			trace_logger.Entering();

			if (logger.IsDebugEnabled)
			{
				logger.Debug("Login Name: {0}", theLoginName);
				logger.Debug("Site GUID: {0}", theSiteGuid);
				logger.Debug("Web GUID: {0}", theWebGuid);
			}

			// The login must contain a backslash, as in CORP\jdoe; anything else throws the
			// UnrecognizedFormat message with the WSDL, the method name and the login.
			if (theLoginName.IndexOf("\\") == -1)
			{
				throw new Exception(string.Format(rm.GetString("SharePoint.Impl.PerformerResolutionManagerWebServiceQueryImpl.UnrecognizedFormat"), wsdl, method, theLoginName));
			}

			ArrayList returnResult = null;

			if (theLoginName != null)
			{
                // Email comes from GetUser index 3 and full name from index 1.
                IList result = GetUser(theLoginName, theSiteGuid, theWebGuid);

                if (result != null)
				{
					logger.Info("Found the user from SharePoint.");
					if(logger.IsDebugEnabled) 
					{
						logger.Debug("About to insert the following:");
						logger.Debug("Login Name: {0}", theLoginName);
						logger.Debug("Email: {0}", SVUtility.SafeToString((string)result[3]));
                        logger.Debug("Full Name: {0}", SVUtility.SafeToString((string)result[1]));
					}
					returnResult = new ArrayList();
					returnResult.Add(theLoginName);
					returnResult.Add(SVUtility.SafeToString((string)result[3]));
                    returnResult.Add(SVUtility.SafeToString((string)result[1]));
				}
				else 
				{
					logger.Info("DID NOT find the user in SharePoint. Adding just the login name to the result list.  This user will not get an email notification.");
					if(logger.IsDebugEnabled) 
					{
						logger.Debug("Login Name: {0}", theLoginName);
					}
					// An unknown user still yields a row with an empty email and full name, so an
					// existing login never produces null here.
					returnResult = new ArrayList();
					returnResult.Add(theLoginName);
					returnResult.Add("");
					returnResult.Add("");
				}
			}

			trace_logger.Exiting();
			return returnResult;
		}



		/// <summary>
		/// Gets an <b>ArrayList</b> of user information.
		/// To return an empty user, pass a one-element array, with the one element
		/// as the user login name.
		/// </summary>
		/// <param name="theArray"><b>IN</b>: The array with the user information.</param>
		/// <param name="theSiteGuid"><b>IN</b>: The site id.</param>
		/// <param name="theWebGuid"><b>IN</b>: The web id.</param>
		/// <returns>An <b>ArrayList</b> of user information.</returns>
		/// <exception cref="System.Exception">If there was a problem in the retrieval.</exception>
		private ArrayList GetUserInfo(string[] theArray, Guid theSiteGuid, Guid theWebGuid)
		{
			trace_logger.Entering();

			if (logger.IsDebugEnabled)
			{
                logger.Debug("Array: {0}", LogUtility.GetString(theArray));
				logger.Debug("Site GUID: {0}", theSiteGuid);
				logger.Debug("Web GUID: {0}", theWebGuid);
			}

			ArrayList returnResult = null;
			string loginName = null;
			string email = null;
            string fullName = null;

            for (int x = 0; x < theArray.Length; x++)
			{
				string s = theArray[x];
				if (s.IndexOf("@") != -1)
				{
					email = s;
				}
				else if (s.IndexOf("\\") != -1)
				{
					loginName = s;
				}
				else
				{
                    fullName = s;
				}
			}

            // SharePoint is queried only when a login was found and the email or full name is
            // still missing; values found in the array are never replaced.
            if ((loginName != null) && ((fullName == null) || (email == null)))
			{
				IList result = GetUser(loginName, theSiteGuid, theWebGuid);
				if (result != null)
				{
					logger.Info("Found the user from SharePoint.");
                    if (fullName == null)
                    {
                        fullName = (string)result[1];
                    }
					if (email == null)
					{
						email = (string)result[3];
					}
				}
				else
				{
					logger.Info("DID NOT find the user in SharePoint.");
				}
			}

            // An array with no backslash string yields null, and the ProcessResult callers then
            // skip that row.
            if (loginName != null)
			{
				returnResult = new ArrayList();
				if(logger.IsDebugEnabled) 
				{
					logger.Debug("About to insert the following:");
                    logger.Debug("Login Name: {0}", loginName);
					logger.Debug("Email: {0}", SVUtility.SafeToString(email));
                    logger.Debug("Full Name: {0}", SVUtility.SafeToString(fullName));
				}
                // Same [login, email, full name] order as the other overload.
                returnResult.Add(loginName);
                returnResult.Add(SVUtility.SafeToString(email));
                returnResult.Add(SVUtility.SafeToString(fullName));
			}

			trace_logger.Exiting();
			return returnResult;
		}



        /// <summary>
        /// Gets an <b>ArrayList</b> of processed results from the return value from
        /// the web service call.
        /// </summary>
        /// <param name="theLoginName"><b>IN</b>: The login name.</param>
        /// <param name="theSiteGuid"><b>IN</b>: The site id.</param>
        /// <param name="theWebGuid"><b>IN</b>: The web id.</param>
        /// <returns>An <b>ArrayList</b> of processed login names from the return value from
        /// the web service call.</returns>
        /// <exception cref="System.Exception">If there was a problem in the retrieval.</exception>
        private ArrayList ProcessResult(string theLoginName, Guid theSiteGuid, Guid theWebGuid)
        {
			// Used when the service returns one string, which is treated as a single login; the
			// result is always a one-row list.
			trace_logger.Entering();

			if (logger.IsDebugEnabled)
			{
				logger.Debug("Login Name: {0}", theLoginName);
				logger.Debug("Site GUID: {0}", theSiteGuid);
				logger.Debug("Web GUID: {0}", theWebGuid);
			}

			ArrayList returnResult = new ArrayList();
			ArrayList result = GetUserInfo(theLoginName, theSiteGuid, theWebGuid);
			
			if (result != null)
			{
				logger.Info("GetUserInfo() returned a non-null value.  Adding to the result list.");
				returnResult.Add(result);
			}
			else
			{
				logger.Info("GetUserInfo() returned a NULL value.  Adding just the login name to the result list.  This user will not get an email notification.");
				if (logger.IsDebugEnabled)
				{
					logger.Debug("Login Name: {0}", theLoginName);
				}
				// Fallback row with the same shape as GetUserInfo's own not-found row, [login, "",
				// ""].
				result = new ArrayList();
				result.Add(theLoginName);
				result.Add("");
				result.Add("");
				returnResult.Add(result);
			}

			trace_logger.Exiting();
			return returnResult;
		}

		/// <summary>
		/// Gets an <b>ArrayList</b> of processed results from the return value from
		/// the web service call.
		/// </summary>
		/// <param name="theArray"><b>IN</b>: The result array.</param>
		/// <param name="theSiteGuid"><b>IN</b>: The site id.</param>
		/// <param name="theWebGuid"><b>IN</b>: The web id.</param>
		/// <param name="isTeam"><b>IN</b>: Whether this result array is for a team assignment.</param>
		/// <returns>An <b>ArrayList</b> of processed results from the return value from
		/// the web service call.</returns>
		/// <exception cref="System.Exception">If there was a problem in the retrieval.</exception>
		private ArrayList ProcessResult(string[] theArray, Guid theSiteGuid, Guid theWebGuid, bool isTeam)
		{
			trace_logger.Entering();

			if (logger.IsDebugEnabled)
			{
                logger.Debug("Array: {0}", LogUtility.GetString(theArray));
				logger.Debug("Site GUID: {0}", theSiteGuid);
				logger.Debug("Web GUID: {0}", theWebGuid);
				logger.Debug("Is Team: {0}", isTeam);
			}

			ArrayList returnResult = new ArrayList();

			// For teams every string is a separate login, giving one row each, and a string
			// without a backslash throws in GetUserInfo(string). Otherwise the whole array
			// describes a single user, as in ["Jane Doe", "CORP\jdoe"]. GetPool always passes
			// true.
			if (isTeam)
			{
				for (int y = 0; y < theArray.Length; y++)
				{
					ArrayList result = GetUserInfo(theArray[y], theSiteGuid, theWebGuid);
					if (result != null)
					{
						returnResult.Add(result);
					}
				}
			}
			else
			{
				ArrayList result = GetUserInfo(theArray, theSiteGuid, theWebGuid);
				if (result != null)
				{
                    returnResult.Add(result);
				}
			}

			trace_logger.Exiting();
			return returnResult;
		}



		/// <summary>
		/// Gets an <b>ArrayList</b> of processed results from the return value from
		/// the web service call.
		/// </summary>
		/// <param name="theArray"><b>IN</b>: The result array.</param>
        /// <param name="theSiteGuid"><b>IN</b>: The site id.</param>
        /// <param name="theWebGuid"><b>IN</b>: The web id.</param>
		/// <returns>An <b>ArrayList</b> of processed results from the return value from
		/// the web service call.</returns>
		/// <exception cref="System.Exception">If there was a problem in the retrieval.</exception>
		private ArrayList ProcessResult(string[][] theArray, Guid theSiteGuid, Guid theWebGuid)
		{
			trace_logger.Entering();

			if (logger.IsDebugEnabled)
			{
                logger.Debug("Array: {0}", LogUtility.GetString(theArray));
				logger.Debug("Site Guid: {0}", theSiteGuid);
				logger.Debug("Web Guid: {0}", theWebGuid);
			}

			ArrayList returnResult = new ArrayList();

			// Each inner array describes one user through GetUserInfo(string[]); rows without a
			// login are dropped, and a null outer array gives an empty list, which Process rejects
			// as insufficient results.
			if (theArray != null)
			{
				int length = theArray.Length;
				for (int x = 0; x < length; x++)
				{
					string[] array = theArray[x];
					ArrayList result = GetUserInfo(array, theSiteGuid, theWebGuid);
					if (result != null)
					{
						returnResult.Add(result);
					}
				}
			}

			trace_logger.Exiting();
			return returnResult;
		}


        /// <summary>
        /// Gets an <b>ArrayList</b> of processed results from the return value from
        /// the web service call.
        /// </summary>
        /// <param name="theXmlNode"><b>IN</b>: The XML node which contains the list of users.</param>
        /// <returns>An <b>ArrayList</b> of processed results from the return value from
        /// the web service call.</returns>
        /// <exception cref="System.Exception">If there was a problem in the retrieval.</exception>
        private ArrayList ProcessResult(XmlNode theXmlNode)
        {
            // Handles services that return XML. The rows are built straight from the XML, with no
            // SharePoint lookup, and carry a fourth element, UserId, which the callers ignore.
            trace_logger.Entering();

            string str = SVUtility.GetString(theXmlNode, true);

            if (logger.IsDebugEnabled) logger.Debug("Xml Node: {0}", str);

            // Empty default-namespace declarations are removed before reparsing so the unprefixed
            // XPath below still matches the elements.
            str = str.Replace("xmlns=\"\"", "");

            XmlDocument xd = new XmlDocument();
            xd.LoadXml(str);

            ArrayList returnResult = new ArrayList();

            // Only a root named ArrayOfActorInfo with ActorInfo children is read; any other shape
            // returns an empty list. Each row is [UserLoginName, UserEmail, UserName, UserId],
            // with "" for a missing child.
            XmlNodeList xnl = xd.SelectNodes("/ArrayOfActorInfo/ActorInfo");
            foreach (XmlNode n in xnl)
            {
                ArrayList al = new ArrayList();

                XmlNode xn = n.SelectSingleNode("UserLoginName");
                if (xn != null)
                {
                    al.Add(xn.InnerText);
                }
                else
                {
                    al.Add("");
                }

                xn = n.SelectSingleNode("UserEmail");
                if (xn != null)
                {
                    al.Add(xn.InnerText);
                }
                else
                {
                    al.Add("");
                }

                xn = n.SelectSingleNode("UserName");
                if (xn != null)
                {
                    al.Add(xn.InnerText);
                }
                else
                {
                    al.Add("");
                }

                xn = n.SelectSingleNode("UserId");
                if (xn != null)
                {
                    al.Add(xn.InnerText);
                }
                else
                {
                    al.Add("");
                }

                returnResult.Add(al);
            }

            trace_logger.Exiting();
            return returnResult;
        }

		/// <summary>
		/// Processes the outgoing markup and extracts the user values.
		/// </summary>
		/// <param name="theContext"><b>IN</b>: The <b>PerformerResolutionManagerProcessContext</b>.</param>
		/// <returns><b>true</b> to save the markup in the current context, <b>false</b> otherwise.</returns>
		public bool Process(PerformerResolutionManagerProcessContext theContext)
		{
			// Stores performers for this swimlane and returns true once at least one WFPerformer
			// has been stored. With a method configured it calls the service under elevated
			// privileges; otherwise, with a pool method and a live HTTP request, it maps posted
			// selections back onto the pool.
			trace_logger.Entering();
			if (logger.IsDebugEnabled)
			{
				logger.Debug("AppDomain.BaseDirectory: '{0}'", AppDomain.CurrentDomain.BaseDirectory);
				logger.Debug("Process Context: {0}", theContext.ToString());
			}

            SPSecurity.CodeToRunElevated ctre = null;


			bool bReturn = false;

			if ((method != null) && (method.Length > 0))
			{
                try
                {
					if (ctre == null)
					{
						// The delegate runs through RunWithElevatedPrivileges. It captures
						// theContext and writes the instance fields listId and itemId as it goes.
						ctre = new SPSecurity.CodeToRunElevated(delegate {
							using ( SiteWebPair swp = SVCoreUtility.GetSiteWebPair( theContext.SiteGuid, theContext.WebGuid ) )
							{
								SPSite site = swp.Site;
								SPWeb web = swp.Web;
					
								logger.Info("About to get the context items.");
								WFContext wfc                        = theContext.Context;
								WFProcess wfp                        = theContext.Process;
                        WFProcessDef wfpd                    = wfp.getDefinition();
                        string wfpReferenceId                = wfp.getReferenceId();
                        ReferenceId referenceIdObj           = new ReferenceId(wfp.getReferenceId());
                        // The list GUID and item id are parsed from the process reference id and
                        // kept on the instance.
                        listId                               = referenceIdObj.GetListGuid();
                        itemId                               = referenceIdObj.GetItemId();
								long wfpdId                          = wfpd.getId();
                        IWFPerformerDef swimlane             = theContext.PerformerDef;
                        IKeyValuePairCollection kvpc         = theContext.KeyValuePairCollection;
                        // index and the definition id rebuild the RecipientId_<index>_<pdid> name
                        // that GetMarkup gave the text input.
                        string index                         = swimlane.getUniqueIdentifier().ToString();
                        string performer                     = swimlane.getName();

								if (logger.IsDebugEnabled)
								{
									logger.Debug("Context item values:");
									logger.Debug("WFContext: {0}", wfc);
									logger.Debug("WFProcess: {0}", wfp);
									logger.Debug("WFProcessDef: {0}", wfpd);
									logger.Debug("ReferenceId: {0}", referenceIdObj);
									logger.Debug("listId: {0}", listId);
									logger.Debug("itemId: {0}", itemId);
									logger.Debug("Process Definition Id: {0}", wfpdId);
									logger.Debug("IWFPerformerDef: {0}", swimlane);
									logger.Debug("Index: {0}", index);
									logger.Debug("Performer: {0}", performer);
								}

								// With no swimlane name, nothing is stored and the method returns
								// false.
								if( (performer != null) &&
									(performer.Length > 0) )
								{
									string[] loginNames = null;

									// With display on, the login names are the values posted for
									// this swimlane's RecipientId field; with no key-value pairs
									// they become an empty array, which skips the call loop below.
									// With display off, loginNames stays null and the service is
									// called exactly once with only the configured arguments.
									if (display)
									{
										logger.Info("The 'display' attribute is set to true.");
										if (kvpc != null)
										{
											loginNames = kvpc.GetValues("RecipientId_" + index.ToString() + "_" + wfpdId);
										}
										else
										{
											loginNames = new string[0];
										}
									}
									else
									{
										logger.Info("The 'display' attribute is set to false.");
									}

                                    string[] _arguments = null;

                                    if (arguments != null)
                                    {
										logger.Info("The 'arguments' attribute is non-null.");
										if (logger.IsDebugEnabled) logger.Debug("Arguments: {0}", arguments);


										logger.Info("About to look up the current user.");
										ISVUser currentUser = GetCurrentUser(web, theContext.CurrentUserName);
										logger.Info("Looked up the current user.");


										logger.Info("About to get the Form XML from the context.");
										string formXml = theContext.FormXml;
										logger.Info("Got the Form XML.");

										// Placeholders are replaced before splitting. For example,
										// with the current user CORP\jdoe, [$CurrentUser.UserName]
										// becomes jdoe and [$CurrentUser.UserDomain] becomes CORP;
										// those two are replaced only when the name contains a
										// backslash.
										string args = arguments.Replace("[$CurrentUser.LoginName]", theContext.CurrentUserName);
										if ((theContext.CurrentUserName != null) &&
											(theContext.CurrentUserName.Length > 0) &&
											(theContext.CurrentUserName.IndexOf("\\") != -1))
										{
											args = args.Replace("[$CurrentUser.UserName]",   theContext.CurrentUserName.Substring(theContext.CurrentUserName.IndexOf("\\") + 1));
											args = args.Replace("[$CurrentUser.UserDomain]", theContext.CurrentUserName.Substring(0, theContext.CurrentUserName.IndexOf("\\")));
										}

										// Splitting on commas means no single argument value can
										// contain a comma. Each piece then goes through
										// ProcessArgumentSubstitutions with the web, the current
										// user, the reference id and the form XML.
										_arguments = args.Split(new char[] { ',' });
										for(int n = 0; n < _arguments.Length; n++)
										{
											_arguments[n] = ProcessArgumentSubstitutions(_arguments[n], web, currentUser, wfpReferenceId, formXml, false, false);
										}
										if (logger.IsDebugEnabled)
										{
											for(int n = 0; n < _arguments.Length; n++)
											{
												logger.Debug("Argument {0}: {1}", n, _arguments[n]);
											}
										}
                                    }


                                    // The loop runs once when loginNames is null, once per entry
                                    // when it has entries, and not at all when it is empty.
                                    if ((wfp != null) && ((loginNames == null) || (loginNames.Length > 0)))
                                    {
                                        logger.Info("The process is non-null.");

										ArrayList argsList = new ArrayList();
										int idx = 0;

                                        // Each pass sends [login (if not blank), fixed arguments…]
                                        // to the method, so the login always comes first in the
                                        // web method's parameter list.
                                        do
                                        {
                                            string theLoginName = null;
                                            string theEmail     = null;
                                            string theFullName  = null;
                                            argsList.Clear();

											if (loginNames != null)
											{
												theLoginName    = loginNames[idx++];
												// A blank posted entry is not sent, and that pass
												// calls the method with only the fixed arguments.
												if (!theLoginName.Trim().Equals(""))
												{
													argsList.Add(theLoginName);
												}
											}



                                            if (_arguments != null)
                                            {
                                                argsList.AddRange(_arguments);
                                            }

                                            object o = InvokeWebServiceCall(method, argsList);
                                            if (logger.IsDebugEnabled) logger.Debug("Result: {0}", o);

                                            if (o != null)
                                            {
                                                ArrayList resultList = null;

                                                // Dispatches on the runtime type of the result. A
                                                // string[] is read as a list of logins for team
                                                // swimlanes and as one user's fields otherwise.
                                                if (o is String)
                                                {
                                                    resultList = ProcessResult((string)o, site.ID, web.ID);
                                                }
                                                else if (o is String[])
                                                {
                                                    resultList = ProcessResult((string[])o, site.ID, web.ID, ((swimlane.getType() == WFPerformerType.TeamFromRole) ? true : false));
                                                }
                                                else if (o is String[][] )
                                                {
                                                    resultList = ProcessResult((string[][])o, site.ID, web.ID);
                                                }
                                                else if (o is XmlNode)
                                                {
                                                    resultList = ProcessResult((XmlNode)o);
                                                }
                                                
                                                // An unrecognized return type and an empty result
                                                // both throw, which ends the elevated code and every
                                                // remaining pass and propagates through the catch
                                                // below.
                                                if (resultList == null)
                                                {
                                                    throw new Exception(string.Format(rm.GetString("SharePoint.Impl.PerformerResolutionManagerWebServiceQueryImpl.UnrecognizedReturn"), wsdl, method));
                                                }
                                                else if (resultList.Count == 0)
                                                {
                                                    throw new Exception(string.Format(rm.GetString("SharePoint.Impl.PerformerResolutionManagerWebServiceQueryImpl.InsufficientResults"), wsdl, method));
                                                }

                                                // Only team swimlanes store every row; any other
                                                // type stores the first row and leaves the inner
                                                // loop.
                                                bool single = (swimlane.getType() == WFPerformerType.TeamFromRole) ? false : true;

												for(int j = 0, jSize = resultList.Count; j < jSize; j++)
                                                {
													ArrayList result = (ArrayList)resultList[j];
													theLoginName = (string)result[0];
													theEmail     = (string)result[1];
													theFullName  = (string)result[2];

                                                    if (logger.IsDebugEnabled)
                                                    {
                                                        logger.Debug("Swimlane: {0}", performer);
                                                        logger.Debug("Login Name: {0}", theLoginName);
                                                        logger.Debug("Email: {0}", theEmail);
                                                        logger.Debug("Full Name: {0}", theFullName);
                                                    }
                                            
                                                    logger.Info("About to create the performer database entry.");
                                                    // The login is passed twice, in the third and last
                                                    // positions.
                                                    WFPerformer pp = new WFPerformer(wfp.getId(), performer, theLoginName, theEmail, theFullName, theLoginName);
                                                    pp.store(wfc);

                                                    bReturn = true;

                                                    if (single)
                                                    {
                                                        break;
                                                    }
                                                }
                                            }
                                        } while ((loginNames != null) && (idx < loginNames.Length));
                                    }
                                }
							}
						});
					}
					// The delegate is created on every call and run elevated; any exception
					// reaching this point is logged and rethrown.
					SVCoreUtility.RunWithElevatedPrivileges(ctre);
                }
				catch (Exception ex)
				{
                    logger.Error("Exception thrown: {0}", ex.ToString());
					throw ex;
				}
			}
            else if ((poolMethod != null) && (poolMethod.Length > 0))
            {
                // This path needs a live HTTP request; without one nothing is stored and the
                // method returns false.
                if (HttpContext.Current != null)
                {
                    HttpRequest request      = HttpContext.Current.Request;
                    WFContext wfc            = theContext.Context;
                    WFProcess wfp            = theContext.Process;
                    WFProcessDef wfpd        = wfp.getDefinition();
                    long wfpdId              = wfpd.getId();
                    IWFPerformerDef swimlane = theContext.PerformerDef;
                    string swimlaneUniqueId  = swimlane.getUniqueIdentifier().ToString();
            
                    // The hidden Performer_<uid>_<pdid> field that GetMarkup always writes must be
                    // present and non-empty, which shows that this swimlane's control was on the
                    // posted form.
                    string performer         = request["Performer_" + swimlaneUniqueId.ToString() + "_" + wfpdId];
                    if (logger.IsDebugEnabled) logger.Debug("Performer: {0}", performer);

                    if ((performer != null) && (performer.Length > 0))
                    {
                        logger.Info("Performer is non-null.");
                        // These are the values the selector posted, which are the GetLoginNameHash
                        // values GetMarkup wrote as user.id, not logins.
                        string[] ids = request.Form.GetValues("RecipientId_" + swimlaneUniqueId.ToString() + "_" + wfpdId);
                        if ((ids != null) && (ids.Length > 0)  && (wfp != null))
                        {
                            logger.Info("Values is non-null.");
                            // The pool that GetMarkup offers, fetched again as it fetches it.
                            IList pool = GetPool(new PerformerResolutionManagerGetPoolContext(null, wfc, wfp.getReferenceId(), theContext.FormXml, wfp, null, theContext.SiteGuid, theContext.WebGuid, theContext.CurrentUserName, true));
                            // Each posted id is handled on its own, so a team selection stores one
                            // performer per matched id.
                            foreach (string id in ids)
                            {
                                if (logger.IsDebugEnabled) logger.Debug("Considering value: {0}", id);

                                string recipient    = id;

                                if (recipient.Length > 0)
                                {
                                    string fullName = null;
                                    string login    = null;
                                    string email    = null;

									// The hidden full-name, login and email fields are read first,
									// but a matching pool member overwrites all three, and with no
									// match the login stays null and nothing is stored for this
									// id.
									string[] vfn = request.Form.GetValues("RecipientFullName_" + recipient.ToString() + "_" + swimlaneUniqueId + "_" + wfpdId);
									if ((vfn != null) && (vfn.Length > 0))
									{
										fullName = vfn[0];
                                    }

									string[] vn = request.Form.GetValues("RecipientLoginName_" + recipient.ToString() + "_" + swimlaneUniqueId + "_" + wfpdId);
									if ((vn != null) && (vn.Length > 0))
									{
										login = vn[0];
                                    }

									string[] ve = request.Form.GetValues("RecipientEmail_" + recipient.ToString() + "_" + swimlaneUniqueId + "_" + wfpdId);
									if ((ve != null) && (ve.Length > 0))
									{
										email = ve[0];
                                    }

                                    // The posted id stands only for the member of the pool whose login name
                                    // hash it is, and that member's values are stored.
                                    login = null;
                                    if (pool != null)
                                    {
                                        foreach (IList member in pool)
                                        {
                                            // Every pool member is checked and the last one whose
                                            // value equals the posted id wins.
                                            if (GetLoginNameHash((string)member[2]) == recipient)
                                            {
                                                fullName = (string)member[1];
                                                login    = (string)member[2];
                                                email    = (string)member[3];
                                            }
                                        }
                                    }

                                    // Only an id that matched a pool member with a non-empty login
                                    // produces a stored performer.
                                    if ((login != null) && (login.Length > 0))
                                    {
                                        logger.Info("Login name is non-null.");
                                        if (logger.IsDebugEnabled)
                                        {
                                            logger.Debug("Login Name: {0}", login);
                                            logger.Debug("Full Name: {0}", fullName);
                                            logger.Debug("Email: {0}", email);
                                        }
                                        // The full name and email go through SafeToString, as in
                                        // the method path, before they are stored.
                                        fullName = SVUtility.SafeToString(fullName);
                                        email = SVUtility.SafeToString(email);

                                        logger.Info("About to store the actor.");
                                        // Unlike the method path, the performer is stored under
                                        // swimlane.getName() read directly from the definition.
                                        WFPerformer pp = new WFPerformer(wfp.getId(), swimlane.getName(), login, email, fullName, login);
                                        pp.store(wfc);
                                        logger.Info("Stored the actor.");

                                        bReturn = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }

			trace_logger.Exiting();
			return bReturn;
		}



		/// <summary>
		/// Gets the pool of users who are the potential performers to which this manager
		/// can allocate the process.
		/// </summary>
		/// <param name="theContext"><b>IN</b>: The <b>PerformerResolutionManagerGetPoolContext</b>.</param>
		/// <returns>An <b>IList</b> of user data collections assigned to this implementation.</returns>
		/// <exception cref="System.Exception">If there was a problem in the retrieval.</exception>
		public IList GetPool(PerformerResolutionManagerGetPoolContext theContext)
		{
            // Fetches the candidate users through the pool method under elevated privileges and
            // returns rows of [id, full name, login, email] in GetUser's order, so GetMarkup can
            // read rows from either source. It returns null when no pool method is set or the
            // service gives nothing usable.
            SPSecurity.CodeToRunElevated ctre = null;
			trace_logger.Entering();

			IList returnResult = null;

			// Only null disables the pool; an empty poolmethod setting still reaches the service
			// call.
			if (poolMethod != null)
			{
				if (ctre == null)
				{
					// returnResult is assigned inside this delegate, which works because the
					// anonymous method captures the local variable.
					ctre = new SPSecurity.CodeToRunElevated(delegate {
                        using (SiteWebPair swp = SVCoreUtility.GetSiteWebPair(theContext.SiteGuid, theContext.WebGuid))
						{
							SPSite site = swp.Site;
							SPWeb web = swp.Web;
							string referenceId          = theContext.ReferenceId;
							string curXML               = theContext.FormXml;
						
							//do the web service call to get the pool.
							ArrayList argsList = new ArrayList();

							if (poolArguments != null)
							{
								logger.Info("The 'poolarguments' attribute is non-null.");
								if (logger.IsDebugEnabled) logger.Debug("Pool Arguments: {0}", poolArguments);

								// Same placeholder and comma-splitting rules as the arguments in
								// Process, except that ProcessArgumentSubstitutions receives null
								// instead of the current user.
								string poolArgs = poolArguments.Replace("[$CurrentUser.LoginName]", theContext.CurrentUserName);
								if ((theContext.CurrentUserName != null) &&
									(theContext.CurrentUserName.Length > 0) &&
									(theContext.CurrentUserName.IndexOf("\\") != -1))
								{
									poolArgs = poolArgs.Replace("[$CurrentUser.UserName]",   theContext.CurrentUserName.Substring(theContext.CurrentUserName.IndexOf("\\") + 1));
									poolArgs = poolArgs.Replace("[$CurrentUser.UserDomain]", theContext.CurrentUserName.Substring(0, theContext.CurrentUserName.IndexOf("\\")));
								}

                                string[] _poolArguments = poolArgs.Split(new char[] { ',' });
								for(int n = 0; n < _poolArguments.Length; n++)
								{
	                                _poolArguments[n] = ProcessArgumentSubstitutions(_poolArguments[n], web, null, referenceId, curXML, false, false);
								}
								if (logger.IsDebugEnabled)
								{
									for(int n = 0; n < _poolArguments.Length; n++)
									{
										logger.Debug("Argument {0}: {1}", n, _poolArguments[n]);
									}
								}
                                argsList.AddRange(_poolArguments);
                            }

							// With no poolarguments the method is called with no parameters.
							object o = InvokeWebServiceCall(poolMethod, argsList);
							if (logger.IsDebugEnabled) logger.Debug("Result: {0}", o);

							if (o != null)
							{
								ArrayList resultList = null;

								if (o is String)
								{
									resultList = ProcessResult((string)o, site.ID, web.ID);
								}
								else if (o is String[])
								{
									// A string[] is always read as a list of logins here, each
									// needing a backslash.
									resultList = ProcessResult((string[])o, site.ID, web.ID, true);
								}
								else if (o is String[][] )
								{
									resultList = ProcessResult((string[][])o, site.ID, web.ID);
								}
                                else if (o is XmlNode)
                                {
                                    resultList = ProcessResult((XmlNode)o);
                                }

								// An unrecognized return type throws; a null return skips this
								// block and leaves the result null.
								if (resultList == null)
								{
									throw new Exception(string.Format(rm.GetString("SharePoint.Impl.PerformerResolutionManagerWebServiceQueryImpl.UnrecognizedReturn"), wsdl, method));
								}
								// An empty list also leaves the result null, so GetMarkup falls
								// back to the text input instead of a selector.
								if (resultList.Count > 0)
								{
									// Rows whose login equals this web's current user ignoring
									// case (ToLower on both sides) are left out. If every row
									// matches, the result is an empty but non-null list.
									string currentUserLoginName = ((SPPrincipal)web.CurrentUser).LoginName;
									returnResult = new ArrayList();
									for(int i = 0, iSize = resultList.Count; i < iSize; i++)
									{
										ArrayList result = (ArrayList)resultList[i];
										string loginName = (string)result[0];
										string email     = (string)result[1];
										string fullName  = (string)result[2];

										if (logger.IsDebugEnabled)
										{
											logger.Debug("Login Name: {0}", loginName);
											logger.Debug("Email: {0}", email);
											logger.Debug("Full Name: {0}", fullName);
										}
									
										// Only return items here that don't match the current user
                                        if (currentUserLoginName.ToLower() != loginName.ToLower())
                                        {
											IList ret  = new ArrayList();
											// The first element is the literal "0" in the id
											// position; GetMarkup and Process identify users by
											// the login in position 2.
											ret.Add("0");
											ret.Add(fullName);
											ret.Add(loginName);
											ret.Add(email);
											returnResult.Add(ret);
										}
										else
										{
											logger.Info("Skipping the addition of this user because it is the current user." );
										}
									}
								}
							}
						}
					});
				}
				// The delegate runs synchronously, so returnResult is filled before it is returned
				// below.
				SVCoreUtility.RunWithElevatedPrivileges(ctre);
			}

			trace_logger.Exiting();
			// Null means no pool, and GetMarkup checks for exactly that value.
			return returnResult;
		}



	}

}

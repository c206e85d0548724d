/*
 * Picks workflow performers for a swimlane by reading a directory attribute (by default "manager")
 * from one user's LDAP entry and mapping each value it returns to a site user. The constructor
 * turns the argument string into fields. GetMarkup and Process both run the same steps,
 * DoLdapQuery and then GetUser, so Process can work out again the users that GetMarkup offered.
 * GetMarkup writes client script with hidden inputs whose names join a login name hash, the
 * performer definition's unique identifier and the process definition id. Process reads those
 * names from the posted form and stores a WFPerformer for each match. When nothing resolves, both
 * fall back to PerformerResolutionManagerSelectFromRoleImpl; Process first tries the current user.
 */
namespace ZenteVex.SharePoint.Impl {

	using System.IO;
	using System.Reflection;
	using System.Text;
	using Microsoft.SharePoint;
	using Microsoft.SharePoint.Utilities;
	using Microsoft.SharePoint.WebControls;
	using ZenteVex.Model;
	using ZenteVex.SVCore;
	using ZenteVex.View;
	using ZenteVex.WorkFlow;



	public class PerformerResolutionManagerLdapQueryImpl : PerformerResolutionManagerCommon, IPerformerResolutionManager {

		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		/// <summary>
		/// Entering and Exiting calls go to their own logger category, prefixed "Trace.", apart
		/// from the main logger.
		/// </summary>
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		/// <summary>
		/// Resources come from base name "ZenteVex.ZenteVex" in this assembly; here they only
		/// supply the message thrown when no domain is set.
		/// </summary>
		private static System.Resources.ResourceManager rm = new System.Resources.ResourceManager("ZenteVex.ZenteVex", System.Reflection.Assembly.GetExecutingAssembly());


		/// <summary>
		/// Directory path handed to every DirectoryEntry that DoLdapQuery builds.
		/// </summary>
		private string path;
		/// <summary>
		/// Attribute matched against the account name in the lookup filter, and the attribute whose
		/// value GetUser reads when a name looks like a distinguished name; defaults to
		/// sAMAccountName.
		/// </summary>
		private string userNameAttribute;
		private string column;
		/// <summary>
		/// Attribute read from the matched entry; each of its values is a candidate performer.
		/// </summary>
		private string attribute;
		private string query;
		/// <summary>
		/// Required; put in front of bare account names as "domain\name" unless userDomain is set.
		/// </summary>
		private string domain;
		/// <summary>
		/// Set by Process from the process reference id together with itemId, and read by
		/// ReplaceSharePointColumnValue to find the list item.
		/// </summary>
		private string listId;
		private string useCurrentUser;
		/// <summary>
		/// Bind account for the directory, and also the account looked up when usecurrentuser is
		/// not affirmative.
		/// </summary>
		private string username;
		private string password;
		/// <summary>
		/// When non-empty, this prefix is used in place of domain when a login name is composed.
		/// </summary>
		private string userDomain;
		/// <summary>
		/// True renders a visible row with a selector; false writes a hidden RecipientId input for
		/// each user instead.
		/// </summary>
		private bool display = true;
		private bool allowSelect = true;
		private int itemId;

		public PerformerResolutionManagerLdapQueryImpl(string theArguments, SVConfigurationContext theConfigurationContext) {

			trace_logger.Entering();

			if (logger.IsDebugEnabled) {
				// The argument string carries the password, so only its length is logged.
				logger.Debug("Arguments received: {0} characters.", theArguments == null ? 0 : theArguments.Length);
			}

			// A key that is missing gives null from the Hashtable indexer, so each field below may
			// be null until a default is applied.
			System.Collections.Hashtable args = SVUtility.ParseArguments(theArguments);
			path = (string) args["path"];
			userNameAttribute = (string) args["usernameattribute"];
			column = (string) args["column"];
			attribute = (string) args["attribute"];
			query = (string) args["query"];
			userDomain = (string) args["userdomain"];
			useCurrentUser = (string) args["usecurrentuser"];
			username = (string) args["username"];
			password = (string) args["password"];
			domain = (string) args["domain"];


			// Load up optional parameters from the Configuration.

			IGlobalConfiguration theGlobalConfiguration = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(theConfigurationContext);
			string theConfigurationValue = null;

			// The username argument is first used as a key into the global configuration. A
			// non-empty value found there replaces it; otherwise the literal argument is kept.
			if (username != null && username.Length > 0) {
				logger.Info("Username is non-null.");
				logger.Info("About to attempt to get the username from the config.");
				theConfigurationValue = theGlobalConfiguration.GetPValue(username);
				if (theConfigurationValue != null && theConfigurationValue.Length > 0) {
					logger.Info("Got the username from the config.");
					username = theConfigurationValue;
					if (logger.IsDebugEnabled) {
						logger.Debug("Username from config: {0}", username);
					}
				}
			}

			if (password != null && password.Length > 0) {
				logger.Info("Password is non-null.");
				logger.Info("About to attempt to get the password from the config.");
				// Same lookup as for username, but the password that results is never logged.
				theConfigurationValue = theGlobalConfiguration.GetPValue(password);
				if (theConfigurationValue != null && theConfigurationValue.Length > 0) {
					logger.Info("Got the password from the config.");
					password = theConfigurationValue;
				}
			}

			if (domain != null && domain.Length > 0) {
				logger.Info("Domain is non-null.");
				logger.Info("About to attempt to get the domain from the config.");
				theConfigurationValue = theGlobalConfiguration.GetPValue(domain);
				if (theConfigurationValue != null && theConfigurationValue.Length > 0) {
					logger.Info("Got the domain from the config.");
					domain = theConfigurationValue;
					if (logger.IsDebugEnabled) {
						logger.Debug("Domain from config: {0}", domain);
					}
				}
			}


			// end of loading up optional parameters from the Configuration.


			/*
			 * Load optional parameters.
			 */

			if (args["display"] != null) {
				// Display changes only when the key is given; otherwise it stays true from its
				// initializer.
				display = SVUtility.IsAffirmative( (string) args["display"]);
			}

			if (userNameAttribute == null || userNameAttribute.Length == 0) {
				logger.Info("usernameattribute was null.  Setting to the default value of 'sAMAccountName'.");
				userNameAttribute = "sAMAccountName";
			}
			if (useCurrentUser == null || useCurrentUser.Length == 0) {
				// not really necessary to set this, but for completeness ...
				useCurrentUser = "no";
			}
			if (attribute == null || attribute.Length == 0) {
				logger.Info("attribute was null.  Setting to the default value of 'manager'.");
				attribute = "manager";
			}

			/*
			 * Check for domain.  As there is no way to find it, giving up
			 * if this is null or zero length.
			 */
			if (domain == null || domain.Length == 0) {
				throw new System.Exception(rm.GetString("SharePoint.Impl.PerformerResolutionManagerLdapQueryImpl.DomainError"));
			}

			// Only "false", "off" or "no", in any letter case, turn selection off; any other value
			// leaves allowSelect true.
			string ast = SVUtility.SafeToString((string) args["allowselect"]).ToLower();
			if (ast == "false" ||
				ast == "off" ||
				ast == "no") {

				allowSelect = false;
			}

			trace_logger.Exiting();
		}






		/// <summary>
		/// Resolves a name to a site user and returns a four-item list: ID, Name, LoginName, Email,
		/// in that order. Returns null when the name is empty, the directory search finds nothing,
		/// or the user collection has no match. The name can be a distinguished-name-like string,
		/// "domain\name", an email or a bare account name.
		/// </summary>
		protected System.Collections.IList GetUser(string theLoginName, System.Guid theSiteGuid, System.Guid theWebGuid) {

			trace_logger.Entering();

			if (logger.IsDebugEnabled) {
				logger.Debug("Login Name: {0}", theLoginName);
				logger.Debug("Site Guid: {0}", theSiteGuid);
				logger.Debug("Web Guid: {0}", theWebGuid);
			}

			System.Collections.IList ar = null;
			// The site and web are released by the using block, so the result is returned from
			// inside it.
			using (SiteWebPair theSiteWebPair = SVCoreUtility.GetSiteWebPair(theSiteGuid, theWebGuid))  {

				SPSite theSite = theSiteWebPair.Site;
				SPWeb theWeb = theSiteWebPair.Web;

				/*
				 * First off, the login name might in fact be a search filter.
				 * We detect this by looking for an '=', and so if we find 
				 * one we'll perform a search.
				 * A susbtitution is then performed, and so at the end of this
				 * chunk, we must have either null, or a normal login name.
				 */
				if (theLoginName.IndexOf("=") != -1)  {

					logger.Info("The login name contains '='.");

					// Finds the first comma that is not escaped. Example "CN=Smith\,
					// John,OU=Staff": the comma after "Smith" has a backslash before it and is
					// skipped, so the rdn becomes "CN=Smith\, John".
					int commaIndex = theLoginName.IndexOf(",");
					while (commaIndex > 0 && theLoginName[commaIndex - 1] == '\\') {
						commaIndex = theLoginName.IndexOf(",", commaIndex + 1);
					}
					// With no unescaped comma, the whole string is treated as the rdn.
					if (commaIndex == -1) {
						commaIndex = theLoginName.Length;
					}
					string rdn = theLoginName.Substring(0, commaIndex);
					int eq = rdn.IndexOf("=");
					// Continuing the example, the attribute is "CN" and the value "Smith\, John"
					// is unescaped to "Smith, John" and then filter-escaped, giving "(CN=Smith,
					// John)".
					string filter = "(" + rdn.Substring(0, eq) + "=" + EscapeLdapFilterValue(rdn.Substring(eq + 1).Replace("\\,", ",")) + ")";
					// Asks for userNameAttribute, so the result is an account name. Only its first
					// value is used, with userDomain or domain put in front.
					string[] results = DoLdapQuery(filter, userNameAttribute);

					if (results != null && results.Length > 0)  {

						if (userDomain != null && userDomain.Length > 0) {
							theLoginName = userDomain + "\\" + results[0];
						} else {
							theLoginName = domain + "\\" + results[0];
						}

					} else {

						// A distinguished name that doesn't resolve ends as null, which skips the
						// lookup below and makes the method return null.
						theLoginName = null;
					}
				}

				if (theLoginName != null && theLoginName.Length > 0) {

					if (logger.IsDebugEnabled) {
						logger.Debug("About to look up the name '{0}'.", theLoginName);
					}

					SVUserCollection tmp = SVUtility.GetUserCollection(theWeb);
					ISVUser theSVUser = null;

					// The order of checks matters: a backslash means a full login name, then "@"
					// means an email. Anything else is composed, so "jdoe" with domain "CORP"
					// becomes "CORP\jdoe".
					if (theLoginName.IndexOf("\\") != -1) {
						logger.Info("Looking up as a login name.");
						theSVUser = tmp.GetByUserName(theLoginName);

					} else if (theLoginName.IndexOf("@") != -1) {
						logger.Info("Looking up as an email.");
						theSVUser = tmp.GetByEmail(theLoginName);

					} else {
						logger.Info("Looking up as a system composed login name.");

						if (userDomain != null && userDomain.Length > 0) {
							theLoginName = userDomain + "\\" + theLoginName;
						} else {
							theLoginName = domain + "\\" + theLoginName;
						}

						if (logger.IsDebugEnabled) {
							logger.Debug("System Composed Login Name: {0}", theLoginName);
						}

						theSVUser = tmp.GetByUserName(theLoginName);
					}

					if (theSVUser != null) {

						logger.Info("Got the SPUser from the SVUserCollection.");
						if (logger.IsDebugEnabled) {
							logger.Debug("Got the user: {0}, {1}, {2}, {3}", theSVUser.ID, theSVUser.Name, theSVUser.LoginName, theSVUser.Email);
						}

						// GetMarkup and Process read these items by position (1 name, 2 login
						// name, 3 email, 0 as an int id), so the order must stay as it is.
						ar = new System.Collections.ArrayList();
						ar.Add(theSVUser.ID);
						ar.Add(theSVUser.Name);
						ar.Add(theSVUser.LoginName);
						ar.Add(theSVUser.Email);
					} else {
						logger.Warn("The SPUser from the SVUserCollection was NULL.");
						if (logger.IsDebugEnabled) {
							logger.Debug("The unknown user is '{0}'.", theLoginName);
						}
					}
				}

				trace_logger.Exiting();
				return ar;
			}
		}






		/// <summary>
		/// Binds with the configured account when username is non-empty and password is not null;
		/// otherwise uses the default binding. FindOne means only the first matching entry counts.
		/// Every value of the attribute comes back as a string. The result is never null: it is an
		/// empty array when there is no match or the attribute is missing. Directory errors are not
		/// caught here.
		/// </summary>
		private string[] DoLdapQuery(string theFilter, string theAttribute) {

			trace_logger.Entering();

			string[] theReturn = new string[0];

			System.DirectoryServices.DirectoryEntry root = null;
			if (username != null && username.Length > 0 && password != null) {
				root = new System.DirectoryServices.DirectoryEntry(path, username, password);
			} else {
				root = new System.DirectoryServices.DirectoryEntry(path);
			}


			System.DirectoryServices.DirectorySearcher searcher = new System.DirectoryServices.DirectorySearcher(root);
			searcher.Filter = theFilter;
			searcher.PropertiesToLoad.Add(theAttribute);


			if (logger.IsDebugEnabled) {
				logger.Debug("Searching path: {0}", path);
				logger.Debug("Using filter: {0}", searcher.Filter);
				logger.Debug("Retrieving attribute: {0}", theAttribute);
			}

			System.DirectoryServices.SearchResult result = searcher.FindOne();

			if (result != null)  {

				System.Collections.ArrayList temp = new System.Collections.ArrayList();

				System.DirectoryServices.SearchResult theSearchResult = result;
				if (theSearchResult.Properties[theAttribute] != null && theSearchResult.Properties[theAttribute].Count > 0) {
					for (int j = 0; j < theSearchResult.Properties[theAttribute].Count; j++)  {
						temp.Add(theSearchResult.Properties[theAttribute][j].ToString());
					}
				}

				theReturn = (string[]) temp.ToArray(typeof(string));
			}

			trace_logger.Exiting();

			return theReturn;

		}



		/*
		 * Escapes the characters that have a special meaning in an LDAP
		 * search filter value.
		 */
		private static string EscapeLdapFilterValue(string theValue) {

			StringBuilder theBuilder = new StringBuilder();
			// Each character is handled once, so the backslash it adds is not escaped again.
			// Example "a*(b)" becomes "a\2a\28b\29". Commas and "=" pass through unchanged.
			foreach (char ch in theValue) {
				switch (ch) {
					case '\\': theBuilder.Append("\\5c"); break;
					case '*': theBuilder.Append("\\2a"); break;
					case '(': theBuilder.Append("\\28"); break;
					case ')': theBuilder.Append("\\29"); break;
					case '\0': theBuilder.Append("\\00"); break;
					default: theBuilder.Append(ch); break;
				}
			}
			return theBuilder.ToString();
		}





		/// <summary>
		/// Builds a script fragment that appends to a variable named html and fills a users array.
		/// The fragment refers to html and SVCreateGroup but does not declare them. Returns null
		/// when no user resolves and allowSelect is false. Exceptions are logged and thrown again.
		/// </summary>
		public string GetMarkup(PerformerResolutionManagerGetMarkupContext theContext) {



			trace_logger.Entering();

			IWFPerformerDef theDef = theContext.PerformerDef;
			// A team swimlane takes every value of the attribute; any other type stops after the
			// first.
			bool theSwimlaneIsTeam = theDef.getType() == WFPerformerType.TeamFromRole;
			System.Collections.Hashtable theUserIdTable = theContext.UserIdTable;
			WFProcessDef theProcessDef = theContext.ProcessDef;
			string theCurrentUser = theContext.CurrentUserName;

			StringWriter theReturnScriptBuffer = new StringWriter();
			string theReturn = null;

			try {

				/*
				 * Create the query based on the arguments, running substitutions
				 * on the argument substrings.
				 */

				string username = null;
				int backslashIndex;
				// The current user's domain prefix is removed before the lookup, so "CORP\jdoe" is
				// searched as "jdoe". This local shadows the username field.
				if (SVUtility.IsAffirmative(useCurrentUser)) {
					username = theCurrentUser;
					backslashIndex = username.IndexOf("\\");
					if (backslashIndex != -1) {
						username = username.Substring(backslashIndex + 1);
					}
				} else {
					username = this.username;
				}

				System.Collections.ArrayList results = new System.Collections.ArrayList();

				string filter = null;
				string[] queryResults = null;
				// A null name skips the query, which leaves results empty and leads to the
				// fallback branches below.
				if (username != null) {
					filter = "(" + this.userNameAttribute + "=" + EscapeLdapFilterValue(username) + ")";
					queryResults = DoLdapQuery(filter, attribute);
					if (queryResults != null)  {
						if (logger.IsDebugEnabled) {
							logger.Debug("Result count: {0}", queryResults.Length);
						}
						for (int j = 0; j < queryResults.Length; j++)  {
							string queryResult = queryResults[j];
							if (queryResult != null)  {
								if (logger.IsDebugEnabled) {
									logger.Debug("Result {1}: {0}", queryResult, j);
								}
								System.Collections.IList user = GetUser(queryResult, theContext.SiteId, theContext.WebId);
								if (user != null) {
									logger.Info("GetUser returned non-null.  Adding to list.");
									results.Add(user);
								} else {
									logger.Info("GetUser NULL.");
								}
							}
							// For a non-team swimlane the loop ends after the first value even
							// when GetUser could not map it, so later values are never tried.
							if (!theSwimlaneIsTeam) {
								logger.Info("This is not a team, so breaking out of loop.");
								break;
							}
						}
					}
				}

				if (results.Count > 0) {

					logger.Info("Got a non-empty list -- processing the items.");

					if (logger.IsDebugEnabled) {
						logger.Debug("Count: {0}", results.Count);
					}

					// For swimlanes, which can be teams, we need to add a
					// hidden field for the swimlane definition's name.

					// The name field is referenced in the JavaScript
					// startProcess function.

					string uniqueIdentifier = theDef.getUniqueIdentifier();
					// Process checks that this Performer_ field is present before it reads any
					// recipients for this definition and process.
					theReturnScriptBuffer.WriteLine("html += \"<input type=\\\"hidden\\\" name=\\\"Performer_" + uniqueIdentifier + "_" + theProcessDef.getId() + "\\\" value=\\\"" + SPEncode.ScriptEncode(SPEncode.HtmlEncode(theDef.getName())) + "\\\">\";");

					theReturnScriptBuffer.WriteLine("var users = new Array();");

					for (int j = 0; j < results.Count; j++)  {

						System.Collections.IList oUser = (System.Collections.IList) results[j];

						if (logger.IsDebugEnabled) {
							logger.Debug("User ID: {0}", oUser[0]);
							logger.Debug("Name: {0}", oUser[1]);
							logger.Debug("Login Name: {0}", oUser[2]);
						}

						// This is the same writer under a second name, so user script and hidden
						// inputs interleave in one output.
						StringWriter userScriptBuffer = theReturnScriptBuffer;
						userScriptBuffer.WriteLine("var user = new Object();");

						string loginName = (string) oUser[2];
						// Process compares this hash with the posted RecipientId values, so both
						// methods must derive it from the same login name.
						string loginNameHash = GetLoginNameHash(loginName);

						userScriptBuffer.WriteLine("user.id = \"" + loginNameHash + "\";");
						userScriptBuffer.WriteLine("user.name = \"" + SPEncode.ScriptEncode(oUser[1].ToString()) + "\";");

						userScriptBuffer.WriteLine("users.push(user);");

						// Need to create the recipient display names to send as workflow task parameters.

						string tmp = "RecipientFullName_" + loginNameHash + "_" + uniqueIdentifier + "_" + theProcessDef.getId();
						// The shared table keeps the per-user hidden fields from being written
						// twice when the same login name comes back more than once.
						if (!theUserIdTable.Contains(tmp))  {
							theUserIdTable.Add(tmp, null);
							theReturnScriptBuffer.WriteLine("html += \"<input type=\\\"hidden\\\" id=\\\"" + tmp + "\\\" name=\\\"" + tmp + "\\\" value=\\\"" + SPEncode.ScriptEncode(SPEncode.HtmlEncode((string) oUser[1])) + "\\\">\";");
							string loginNameKey = "RecipientLoginName_" + loginNameHash + "_" + uniqueIdentifier + "_" + theProcessDef.getId();
							theReturnScriptBuffer.WriteLine("html += \"<input type=\\\"hidden\\\" id=\\\"" + loginNameKey + "\\\" name=\\\"" + loginNameKey + "\\\" value=\\\"" + SPEncode.ScriptEncode(SPEncode.HtmlEncode((string) oUser[2])) + "\\\">\";");

							string emailKey = "RecipientEmail_" + loginNameHash + "_" + uniqueIdentifier + "_" + theProcessDef.getId();
							theReturnScriptBuffer.WriteLine("html += \"<input type=\\\"hidden\\\" id=\\\"" + emailKey + "\\\" name=\\\"" + emailKey + "\\\" value=\\\"" + SPEncode.ScriptEncode(SPEncode.HtmlEncode((string) oUser[3])) + "\\\">\";");

						}

						// With display off, each resolved user gets a hidden RecipientId input
						// holding its hash, so Process receives every user without any selection.
						// With display on, that field name is passed to SVCreateGroup below
						// instead.
						if (!display) {
							tmp = "RecipientId_" + uniqueIdentifier + "_" + theProcessDef.getId();
							theReturnScriptBuffer.WriteLine("html += \"<input type=\\\"hidden\\\" id=\\\"" + tmp + "\\\" name=\\\"" + tmp + "\\\" value=\\\"" + loginNameHash + "\\\">\";");
						}



					} // end of working through the query's returns

					if (display) {

						theReturnScriptBuffer.WriteLine(@"
								html += ""<tr>"";
								html += ""<td style=\""width: 20%\"" align=\""right\"" class=\""sv-swimlane-name\"">"";");
						theReturnScriptBuffer.WriteLine("html += \"" + SPEncode.ScriptEncode(theDef.getName()) + "\";");
						theReturnScriptBuffer.WriteLine(@"
								html += ""</td>"";
								html += ""<td style=\""width: 80%\"">"";");
						theReturnScriptBuffer.Write("html += ");
						theReturnScriptBuffer.WriteLine("SVCreateGroup(users, \"RecipientId_" + uniqueIdentifier + "_" + theProcessDef.getId() + "\");");

						theReturnScriptBuffer.WriteLine(@"
								html += ""</td>"";
								html += ""</tr>"";");

					}

					// StringWriter still returns the text it collected after Close.
					theReturnScriptBuffer.Close();
					theReturn = theReturnScriptBuffer.ToString();


				} else if (allowSelect) {

					// No user resolved, so the role-based selector renders the markup.
					logger.Info("Got an empty list, so delegating to the select from role implementation.");

					PerformerResolutionManagerSelectFromRoleImpl prmdbi = new PerformerResolutionManagerSelectFromRoleImpl();
					theReturn = prmdbi.GetMarkup(theContext);

				} else {
					// theReturn stays null here, so this performer adds no markup.
					logger.Info("DoQuery returned an empty list, and 'allowselect' is false, so nothing will be displayed.");
				}

			} catch (System.Exception e) {
				logger.Error("Exception thrown: {0}", e.ToString());
				throw e;
			}

			trace_logger.Exiting();
			return theReturn;
		}




		/// <summary>
		/// Always returns true. Stores one WFPerformer for each posted recipient that resolves;
		/// otherwise the current user; failing that, it hands over to the role-based
		/// implementation.
		/// </summary>
		public bool Process(PerformerResolutionManagerProcessContext theContext) {

			trace_logger.Entering();

			bool bool_contains = false;

			// If we're running off of the web UI, then pick up
			// the values that came through the application.
			if (System.Web.HttpContext.Current != null) {

				System.Web.HttpRequest theHttpRequest = System.Web.HttpContext.Current.Request;

				// Need the qualified context for Process::store .
				WFContext theContext2 = theContext.Context;

				WFProcess theProcess = theContext.Process;
				WFProcessDef theProcessDef = theProcess.getDefinition();

				// listId and itemId are kept in fields so that ReplaceSharePointColumnValue can
				// find the item later.
				ReferenceId referenceId = new ReferenceId(theProcess.getReferenceId());
				listId = referenceId.GetListGuid();
				itemId = referenceId.GetItemId();


				long theProcessDefId = theProcessDef.getId();

				IWFPerformerDef theDef = theContext.PerformerDef;
				string theUniqueIdentifier = theDef.getUniqueIdentifier().ToString();


					/*
					 * The performer data will be in a hidden field named
					 * "Performer_" + theDef.getUniqueIdentifier() + "_" + theProcessDef.getId() .
					 */
					string theHiddenFieldName = "Performer_" + theUniqueIdentifier + "_" + theProcessDefId;
					// An empty or absent field means GetMarkup's markup for this definition was
					// not posted, and recipients are skipped.
					string theHiddenFieldValue = theHttpRequest[theHiddenFieldName];

					if (theHiddenFieldValue != null && theHiddenFieldValue.Length > 0) {
	
						// Each posted value is expected to be a login name hash written by
						// GetMarkup.
						string[] theRecipientIdsNames = theHttpRequest.Form.GetValues("RecipientId_" + theUniqueIdentifier.ToString() + "_" + theProcessDefId);
						if (theRecipientIdsNames != null && theRecipientIdsNames.Length > 0 && theProcess != null) {
	
							/*
							 * The users that GetMarkup offers, found again as it finds them.
							 */
							System.Collections.ArrayList theOfferedUsers = new System.Collections.ArrayList();
							// Runs the same query as GetMarkup so the posted hashes are matched
							// against users worked out again on the server. "CORP\jdoe" becomes
							// "jdoe"; a name without a backslash gives IndexOf -1, so Substring(0)
							// keeps it whole.
							string theOfferedUserName = SVUtility.IsAffirmative(useCurrentUser) ? theContext.CurrentUserName.Substring(theContext.CurrentUserName.IndexOf("\\") + 1) : this.username;
							string[] theOfferedResults = (theOfferedUserName != null) ? DoLdapQuery("(" + this.userNameAttribute + "=" + EscapeLdapFilterValue(theOfferedUserName) + ")", attribute) : null;
							for (int j = 0; theOfferedResults != null && j < theOfferedResults.Length; j++)  {
								System.Collections.IList theOfferedUser = (theOfferedResults[j] != null) ? GetUser(theOfferedResults[j], theContext.SiteGuid, theContext.WebGuid) : null;
								if (theOfferedUser != null) {
									theOfferedUsers.Add(theOfferedUser);
								}
								// Matches GetMarkup's rule: a non-team swimlane only considers the
								// first attribute value.
								if (theDef.getType() != WFPerformerType.TeamFromRole) {
									break;
								}
							}

								foreach (string theWorkingRecipientIdName in theRecipientIdsNames)  {
									string theWorkingRecipientId = theWorkingRecipientIdName;
									
									if (theWorkingRecipientId.Length > 0)  {

											string theRecipientName = null;
											string theRecipientLoginName = null;
											string theRecipientEmail = null;

											// These posted fields are kept only when the directory
											// offers no users; otherwise the block below replaces
											// them.
											string[] tmpA0 = theHttpRequest.Form.GetValues("RecipientFullName_" + theWorkingRecipientId.ToString() + "_" + theUniqueIdentifier.ToString() + "_" + theProcessDefId);
											if (tmpA0 != null && tmpA0.Length > 0) {
												theRecipientName = tmpA0[0];
											}

											string[] tmpA2 = theHttpRequest.Form.GetValues("RecipientLoginName_" + theWorkingRecipientId.ToString() + "_" + theUniqueIdentifier.ToString() + "_" + theProcessDefId);
											if (tmpA2 != null && tmpA2.Length > 0) {
												theRecipientLoginName = tmpA2[0];
											}

											string[] tmpA1 = theHttpRequest.Form.GetValues("RecipientEmail_" + theWorkingRecipientId.ToString() + "_" + theUniqueIdentifier.ToString() + "_" + theProcessDefId);
											if (tmpA1 != null && tmpA1.Length > 0) {
												theRecipientEmail = tmpA1[0];
											}

											/*
											 * When GetMarkup offers LDAP users, the posted id stands only for the
											 * one of them whose login name hash it is, and that user's values are stored.
											 */
											if (theOfferedUsers.Count > 0) {
												// Clearing the login name means a posted id that
												// matches no offered user stores nothing. If several
												// offered users share the hash, the last one wins.
												theRecipientLoginName = null;
												foreach (System.Collections.IList theOfferedUser in theOfferedUsers) {
													if (GetLoginNameHash((string) theOfferedUser[2]) == theWorkingRecipientId) {
														theRecipientName = (string) theOfferedUser[1];
														theRecipientLoginName = (string) theOfferedUser[2];
														theRecipientEmail = (string) theOfferedUser[3];
													}
												}
											}


											// A recipient is stored only when a login name is
											// known; a null name or email goes through
											// SafeToString first.
											if (theRecipientLoginName != null && theRecipientLoginName.Length > 0) {

												theRecipientName = SVUtility.SafeToString(theRecipientName);
												theRecipientEmail = SVUtility.SafeToString(theRecipientEmail);
												WFPerformer theWFPerformer = new WFPerformer(theProcess.getId(), theDef.getName(), theRecipientLoginName, theRecipientEmail, theRecipientName, theRecipientLoginName);
												theWFPerformer.store(theContext2);
												bool_contains = true;
											}
										}
									}
								}

						}
				}

				// Also reached with no HTTP context at all, since bool_contains then stays false
				// and the current user is tried as performer.
				if (!bool_contains) {

					IWFPerformerDef theDef = theContext.PerformerDef;
					System.Collections.Hashtable theOptions = theContext.Options;
					System.Guid theSiteGuid = theContext.SiteGuid;
					System.Guid theWebGuid = theContext.WebGuid;
					string theCurrentUserName = theContext.CurrentUserName;

					// The current user name goes through the same classification as other names:
					// "domain\name", email or bare name.
					System.Collections.IList ar = GetUser(theCurrentUserName, theSiteGuid, theWebGuid);
					if (ar != null) {

						int theUserId = (int) ar[0];
						string theRecipientName = (string) ar[1];
						string theRecipientLoginName = (string) ar[2];
						string theRecipientEmail = (string) ar[3];

						WFProcess theProcess = theContext.Process;

						WFPerformer theWFPerformer = new WFPerformer(theProcess.getId(), theDef.getName(), theRecipientLoginName, theRecipientEmail, theRecipientName, theRecipientLoginName);
						theWFPerformer.store(theContext.Context);

					} else {
						logger.Info("GetPerson returned an empty list, so delegating to the select from role implementation.");

						// Neither a posted recipient nor the current user resolved, so the
						// role-based implementation does the storing.
						PerformerResolutionManagerSelectFromRoleImpl prmsfri = new PerformerResolutionManagerSelectFromRoleImpl();
						prmsfri.Process(theContext);
					}
				}

			trace_logger.Exiting();
			return true;
		}







		/*
		 * This is a 'private' function (and so can't be overriden) that is used
		 * as a callback to substitute the column name for the column value.
		 */
		private string ReplaceSharePointColumnValue(System.Text.RegularExpressions.Match m) {

			trace_logger.Entering();

			string theColumnName = m.Groups[1].ToString();
			string theReturn = "";

			try {

				SPWeb theContextWeb = SPControl.GetContextWeb(System.Web.HttpContext.Current);
				// The delegate writes to the captured theReturn, which is how the value gets out
				// of the elevated block.
				SVCoreUtility.RunWithElevatedPrivileges(delegate () {
					using (SiteWebPair theSiteWebPair = SVCoreUtility.GetSiteWebPair(theContextWeb.Site.ID, theContextWeb.ID)) {

						SPSite theSite = theSiteWebPair.Site;
						SPWeb theWeb = theSiteWebPair.Web;

						// A listId that is null or not a GUID throws here and leads to the
						// bracketed fallback.
						SPList theSPList = theWeb.Lists[new System.Guid(listId)];
						SPListItem theSPListItem = theSPList.GetItemById(itemId);

						theReturn = SVUtility.SafeToString(theSPListItem[theColumnName]);

					}
					return;
				});

			} catch (System.Exception e) {
				logger.Warn("Exception thrown (continuing): {0}", e.ToString());
				theReturn = "[" + theColumnName + "]";
			}

			trace_logger.Exiting();

			return theReturn;
		}



		/// <summary>
		/// Always returns null; no pool is built here.
		/// </summary>
		public System.Collections.IList GetPool(PerformerResolutionManagerGetPoolContext theContext) {
			return null;
		}
	}
}

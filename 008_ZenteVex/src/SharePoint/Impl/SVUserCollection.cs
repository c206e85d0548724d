/*
 * Wraps several SharePoint user collections for one web and looks users up across them by login,
 * email, ID or display name. The SPWeb constructor records the site and web IDs and the current
 * user's login, and reads the FollowStrictClaims setting. It then adds AllUsers and Users when
 * AllUsers is non-empty, followed by the users of each group. Under claims authentication, each
 * added collection is narrowed to users whose logins are encoded claims. Lookups walk the
 * collections in the order they were added and stop at the first hit. Name searches can fall back
 * to resolving a principal through the web when site-group users are included, and enumeration
 * builds a fresh de-duplicated, sorted list on every call.
 */
using System;
using System.Collections;
using System.Reflection;

using ZenteVex.Model;
using ZenteVex.SVCore;

using Microsoft.SharePoint;

using Microsoft.SharePoint.Utilities;
using System.Collections.Generic;
using Microsoft.SharePoint.Administration.Claims;

namespace ZenteVex.SharePoint.Impl
{

	/// <summary>
	///  SVUserCollection is a wrapper around the collection of users where the
	///  source of users can be either a single SharePoint user collection (SP
	///  2007) or a concatenation of SharePoint user collections (SP 2010+).
	/// </summary>
	/// <since>3.0.0.0</since>
	/// <exclude />
	public class SVUserCollection : IEnumerable
	{
		/// <summary>Logger</summary>
		private static readonly SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		/// <summary>Trace Logger</summary>
		private static readonly SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		/// <summary>Timer Logger</summary>
		private static readonly SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

		/// <summary>
		/// Stays Guid.Empty when the collection is built without a web; in that case the claims
		/// checks are skipped.
		/// </summary>
		private System.Guid siteGuid;
		private System.Guid webGuid;
		/// <summary>
		/// This login is used to decode the caller's claim. In a claims web, the constructor
		/// replaces it with the encoded login of the matching user, when one decodes.
		/// </summary>
		private string currentUserLoginName;
		/// <summary>
		/// Enables the ResolvePrincipal fallback in GetByUserName and GetByFullName when no
		/// collection holds the user.
		/// </summary>
		private bool includeSiteGroupUsers;
		/// <summary>
		/// When true, IsUserHavingClaims also requires the current user's login to decode as a
		/// claim. It stays false if the configuration can't be read.
		/// </summary>
		private bool blnFollowStrictClaims;
		/// <summary>
		/// Holds SPUserCollection objects in search order. Every lookup casts its elements to
		/// SPUserCollection, so the list constructor must be given only such objects.
		/// </summary>
		private ArrayList collections = new ArrayList();

		/// <summary>Constructs a new 'SVUserCollection'.</summary>
		public SVUserCollection()
		{ }

		/// <summary>Constructs a new 'SVUserCollection'.</summary>
		public SVUserCollection(Microsoft.SharePoint.SPWeb theWeb, bool theIncludeSiteGroupUsers)
		{
			// These fields are set before AddUserCollection runs, because it reads siteGuid,
			// currentUserLoginName and blnFollowStrictClaims through IsClaimsAuthenticationEnabled
			// and IsUserHavingClaims.
			this.includeSiteGroupUsers = theIncludeSiteGroupUsers;
			this.siteGuid = theWeb.Site.ID;
			this.webGuid = theWeb.ID;
			// The web must have a current user, since CurrentUser is dereferenced here and again
			// in the claims loop.
			this.currentUserLoginName = theWeb.CurrentUser.LoginName;

			// Any failure in claims detection or configuration is logged and swallowed. The login
			// then stays as given and strict claims stay off.
			try {
				bool isClaimsBased = false;
				SVCoreUtility.RunWithElevatedPrivileges(delegate() {
					using (SPSite site = new SPSite(siteGuid)) {
						Microsoft.SharePoint.Administration.SPWebApplication contentApplication = site.WebApplication;
						isClaimsBased = contentApplication.UseClaimsAuthentication;
					}
				});

				logger.Debug("Claims based: {0}", isClaimsBased);
				/*
				 With claims based authentication on, the current user should also be changed from
				 Domain\\Username to the claims encoded value (MembershipProvider:username:domain\username),
				 as the current user is used to figure out if the identity is the same in SharePoint or not.
				*/

				if (isClaimsBased) {
					SPUserCollection allUsers = theWeb.AllUsers;

					foreach (SPUser spUsr in allUsers)
					{

						// Users are matched on display name, not login. The first match whose
						// login decodes as a claim supplies the encoded login; if none decodes,
						// the original login stays.
						if (spUsr.Name.Equals(theWeb.CurrentUser.Name))
						{
							SPClaimProviderManager mgr = SPClaimProviderManager.Local;
							if (mgr != null)
							{
								logger.Info("BRANCH: SPClaimProviderManager was non-null.");

								SPClaim claim = null;

								try
								{
									// Decode failures are swallowed, so a user whose login doesn't
									// decode is simply skipped.
									claim = mgr.DecodeClaim(spUsr.LoginName);
								}
								catch
								{
								}
								if (claim != null)
								{
									this.currentUserLoginName = spUsr.LoginName;
									logger.Info("Variable 'currentUserLoginName' is set to " + this.currentUserLoginName);
									break;
								}
							}
						}
					}
				}

				SVConfigurationContext configurationContext = new SVConfigurationContext(siteGuid, webGuid);
				IGlobalConfiguration globalConfiguration = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(configurationContext);

				// Configuration is first looked up for this site and web; the context-free lookup
				// is tried only if that yields null.
				if (globalConfiguration == null as IGlobalConfiguration)
				{
					logger.Info("Couldn't get global configuration at webapp level.Now checking again at sharepoint level");
					globalConfiguration = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration();
				}
				if (globalConfiguration != null as IGlobalConfiguration)
				{
					logger.Info("Going to get the value of FollowStrictClaims");
					// A missing key reads as "false"; strict claims turn on only if IsAffirmative
					// accepts the value.
					this.blnFollowStrictClaims = SVUtility.IsAffirmative(globalConfiguration.GetValue("FollowStrictClaims", "false"));
				}
			}
			catch (Exception ex)
			{
				logger.Info(string.Format("Error occured while retrieving FollowStrictClaims : {0}",ex.Message));
			}


			// AllUsers is added before Users, so lookups try it first and then the group
			// collections added below.
			if (theWeb.AllUsers.Count > 0) {
				logger.Info("About to add AllUsers to the SVUserCollection.");
				this.AddUserCollection(theWeb.AllUsers);
				logger.Info("Added AllUsers to the SVUserCollection.");

				logger.Info("About to add Users to the SVUserCollection.");
				this.AddUserCollection(theWeb.Users);
				logger.Info("Added Users to the SVUserCollection.");
			}

			// A group whose Users can't be read is skipped without stopping the loop.
			foreach (SPGroup group in theWeb.Groups) {
				if (logger.IsDebugEnabled) { 
					logger.Debug("About to add the group '{0}'.",group.Name); 
				}
				try {
					if (group.Users.Count > 0) {
						this.AddUserCollection(group.Users); 
					}
				} 
				catch (Exception) { 
				} // this catches the AD-protection stuff.
			}
		}

		/// <summary>Constructs a new 'SVUserCollection'.</summary>
		public SVUserCollection(IList theList)
		{ this.collections.AddRange(theList); }

		/// <summary>Backing-property.</summary>
		public int Count
		{ get { return this.collections.Count; } }

		/// <summary>
		/// Under claims authentication, only users whose logins pass IsUserHavingClaims are kept,
		/// as a sub-collection built by GetCollection; if none qualify or an error occurs, nothing
		/// is appended. Otherwise the whole collection is appended unchanged, after its users are
		/// listed when debug logging is on.
		/// </summary>
		private void AddUserCollection(SPUserCollection theCollection) {
			bool isClaimsBased = false;
			trace_logger.Entering();

			// This reopens the site with elevated privileges on every call, so it runs once per
			// added collection.
			if (this.IsClaimsAuthenticationEnabled()) {
				isClaimsBased = true;

				List<string> logins = new List<string>();
				try {
					if (theCollection != null) {
						int count = theCollection.Count;
						// Walks from the last index down, so logins are gathered in reverse
						// collection order.
						for (int i = count - 1; i >= 0; i--) {
							logger.Info("Collection User: {0}, {1}, {2}, {3}", theCollection[i].ID, theCollection[i].LoginName, theCollection[i].Name, theCollection[i].Email);
							
						    if (this.IsUserHavingClaims(theCollection[i].LoginName)) {
								logger.Info("User has claims based loginname.Going to add this user");
								logins.Add(theCollection[i].LoginName);
								logger.Info("User added");
							}
						}
					}

					if (logins.Count > 0) {
						// For example, a collection of three users of which two have encoded claim
						// logins yields a two-user sub-collection.
						this.collections.Add(theCollection.GetCollection(logins.ToArray()));
					}
				} catch (Exception e) {
					logger.Warn("Exception thrown (continuing): {0}", e.ToString());
				}
			}
			else if (logger.IsDebugEnabled) {
				try 
				{
					foreach (SPUser user in theCollection) {
						logger.Info("Collection User: {0}, {1}, {2}, {3}", user.ID, user.LoginName, user.Name, user.Email);
					}
				} catch (Exception e) { 
					logger.Warn("Exception thrown (continuing): {0}", e.ToString()); 
				}
			}

			// Set only on the claims path, so the unfiltered collection is never appended there,
			// even after an exception.
			if (isClaimsBased == false) {
				logger.Info("About to add the SPUserCollection.");
				this.collections.Add(theCollection);
				logger.Info("Added the SPUserCollection.");
			}

			trace_logger.Exiting();
		}

		/// <summary>Retrieves a ISVUser by an unknown criteria.</summary>
		public ISVUser GetByUnknown(string theName)
		{
			trace_logger.Entering();

			if (logger.IsDebugEnabled) { logger.Debug("Name: {0}",theName); }

			ISVUser theReturn = null;

			if (theName.IndexOf("\\") != -1) {
				logger.Info("Retrieving based on user name.");
				theReturn = this.GetByUserName(theName);
			} else if (theName.IndexOf("@") != -1) {
				logger.Info("Retrieving based on email.");
				theReturn = this.GetByEmail(theName);
			} else {
				logger.Info("Retrieving based on full name.");
				theReturn = this.GetByFullName(theName);

				//  If the search by the full name reutrned null, then perform a search
				//  based on the user name - this code is a stopgap to attempt to fix a
				//  problem where the full name for some users contains the role, so we
				//  don't get back the expected match.
				if (theReturn == null) {
					logger.Info("No full name retrieval, so attempting based on user name.");
					theReturn = this.GetByUserName(theName);
				}
			}

			trace_logger.Exiting();

			return theReturn;
		}

		/// <summary>Retrieves a SVUser by ID.</summary>
		public ISVUser GetByID(Int32 id)
		{
			// Returns the first match in collection order, wrapped as SVUserSPUserImpl, or null.
			trace_logger.Entering();

			SPUser user = null;
			foreach (SPUserCollection col in this.collections) {
				try {
					user = col.GetByID(id);
					if (user != null) { break; }
				} catch (SPException se) {
					// An SPException with this one error code is taken as not found in this
					// collection and the search moves on; any other SPException is rethrown.
					if (se.ErrorCode != -2146232832) { throw se; }
				}
			}

			ISVUser theReturn = null;

			if (user != null) { theReturn = new SVUserSPUserImpl(user); }

			trace_logger.Exiting();

			return theReturn;
		}

		/// <summary>
		/// Reads UseClaimsAuthentication from the web application of siteGuid under elevated
		/// privileges. Returns false when siteGuid is empty or the lookup throws.
		/// </summary>
		public bool IsClaimsAuthenticationEnabled() {
			trace_logger.Entering();

			bool isClaimsBased = false;
            if (this.siteGuid != Guid.Empty)
            {
                try
                {
                    SPSecurity.RunWithElevatedPrivileges(delegate()
					{
						using (SPSite site = new SPSite(siteGuid)) {
							Microsoft.SharePoint.Administration.SPWebApplication contentApplication = site.WebApplication;
							isClaimsBased = contentApplication.UseClaimsAuthentication;
							logger.Info(string.Format("Claims enabled is {0}", isClaimsBased));
						}
					});

				} 
				catch (Exception ex)
				{
					logger.Warn(string.Format("Error in running with elevated privileges {0}", ex.Message));
				}
            }
			else {
				logger.Info("SiteGuid found null or empty");
			}
			trace_logger.Exiting();
			return isClaimsBased;
		}

		/// <summary>
		/// Returns true only when a local claim provider manager exists and the trimmed, non-empty
		/// argument is already an encoded claim. With blnFollowStrictClaims set, the current user's
		/// login must also decode as a claim; otherwise every argument is rejected.
		/// </summary>
		public bool IsUserHavingClaims(string pstrArgument) {
			trace_logger.Entering();
			bool blnreturnValue = false;
			logger.Info(string.Format("Value of blnFollowStrictClaims={0}",blnFollowStrictClaims.ToString()));

			SPClaimProviderManager mgr = SPClaimProviderManager.Local;
			//if SPClaimProviderManager is not null and input is not empty
			if (mgr != null && !string.IsNullOrEmpty(pstrArgument))
			{
				pstrArgument = pstrArgument.Trim();

				logger.Info("BRANCH: SPClaimProviderManager was non-null.");
				logger.Info(string.Format("Got the input {0}",pstrArgument));

				SPClaim claim = null;
				if (blnFollowStrictClaims == true)
				{
					try
					{
						if (logger.IsDebugEnabled) { logger.Debug("Current User: {0}",currentUserLoginName); }

						logger.Info("About to decode claim.");
						claim = mgr.DecodeClaim(this.currentUserLoginName);
						logger.Info("Decoded claim.");
					}
					catch (Exception ex)
					{
						logger.Warn(string.Format("Got an error while decoding claims {0}", ex.Message));
					}
				}
				//if the claim was decoded or blnFollowStrictClaims=false
				if (claim != null || blnFollowStrictClaims == false)
				{
					logger.Info("BRANCH: SPClaim was non-null.");

					if (SPClaimProviderManager.IsEncodedClaim(pstrArgument)) {
						logger.Info("Claims already configured");
						blnreturnValue = true;
					}
				}
			}

			else {
				logger.Info("Manager was null or input was empty.Going to exit");
			}

			trace_logger.Exiting();
			return blnreturnValue;

		}


		/// <summary>Retrieves a SVUser by user name.</summary>
		public ISVUser GetByUserName(string theUserName)
		{
			// Normalises the name and encodes it as a claim when the web uses claims, then
			// searches the collections. If no collection has the user and site-group users are
			// included, the name is resolved as a principal through the web.
			trace_logger.Entering();

			ISVUser theReturn = null;
			SPUser user = null;

			//  Strip off the ID from the display name. (The login name should not have an ID appended.)
			theUserName = SVUtility.StripId(theUserName);

			if (logger.IsDebugEnabled) { logger.Debug("Stripped User Name: {0}",theUserName); }

			bool isClaimsBased = false;
			// With an empty siteGuid, the elevated check is skipped and the name is searched as
			// given.
			if (this.siteGuid != Guid.Empty)
			SPSecurity.RunWithElevatedPrivileges(
				delegate() {
					using (SPSite site = new SPSite(this.siteGuid)) {
						Microsoft.SharePoint.Administration.SPWebApplication contentApplication = site.WebApplication;
						isClaimsBased = contentApplication.UseClaimsAuthentication;
					}
				}
			);
			logger.Debug("Claims based: {0}", isClaimsBased);
			/*
			 * See if the passed in value is claims encoded or not, 
			 * In case it is not encoded, then create a new encoded valued
			 */

			if (isClaimsBased) {
				SPClaimProviderManager mgr = SPClaimProviderManager.Local;
				if (mgr != null) {
					logger.Info("BRANCH: SPClaimProviderManager was non-null.");

					SPClaim claim = null;
					try {
						if (logger.IsDebugEnabled) { logger.Debug("Current User: {0}", currentUserLoginName); }

						logger.Info("About to decode claim.");
						claim = mgr.DecodeClaim(this.currentUserLoginName);
						logger.Info("Decoded claim.");
					} catch {
					}
					// The current user's claim serves as a template: a plain name gets a
					// UserLogonName claim with the same issuer type and name. If the current
					// user's login doesn't decode, the name stays plain.
					if (claim != null && !string.IsNullOrEmpty(theUserName)) {
						logger.Info("BRANCH: SPClaim was non-null.");
						//Get the current claim type.
						SPOriginalIssuerType issuerType = SPOriginalIssuers.GetIssuerType(claim.OriginalIssuer);
						string issuerName = SPOriginalIssuers.GetIssuerIdentifier(claim.OriginalIssuer);

						if (logger.IsDebugEnabled) { logger.Debug("Claim provider type: {0} name: {1}",issuerType,issuerName); }

						SPClaim decodedClaim = null;
						// Names that are already encoded are left as they are.
						if (!SPClaimProviderManager.IsEncodedClaim(theUserName)) {
							decodedClaim = new SPClaim(SPClaimTypes.UserLogonName, theUserName, "http://www.w3.org/2001/XMLSchema#string", SPOriginalIssuers.Format(issuerType, issuerName));
						}

						if (decodedClaim != null) {
							logger.Info("BRANCH: SPClaim was non-null.");
							theUserName = mgr.EncodeClaim(decodedClaim);
							if (logger.IsDebugEnabled) { logger.Debug("Encoded User Name: {0}",theUserName); }
						}
					}
				}
			}

			foreach (SPUserCollection theCollection in this.collections) {
				logger.Info("About to process a collection.");

				bool isQualifiedName = theUserName.IndexOf("\\") != -1;

				if (isQualifiedName) {
					logger.Info("User Name looks like a fully qualified login name.");
					try {
						// Qualified names use the collection's login indexer; a lookup that throws
						// counts as not found in that collection.
						user = theCollection[theUserName];
						if (user != null) {
							logger.Info("Looked up SPUser was non-null.  Breaking.");
							break;
						}
					} catch (Exception) {
					}
					// catch Exception since SharePoint implementation is crap.
				} else {
					logger.Info("User Name looks like a login name without a domain.");
					foreach (SPUser aUser in theCollection) {
						// A bare name matches case-insensitively on the part after the backslash
						// or on the whole login. For example, "user" finds "DOM\User" or "user",
						// and the first match in the earliest collection wins.
						if (aUser.LoginName.ToLower().EndsWith(@"\" + theUserName.ToLower()) || aUser.LoginName.ToLower() == theUserName.ToLower()) {
							user = aUser;
							break;
						}
					}
				}

				if (user != null) { break; }
			}

			if (user != null) {
				theReturn = new SVUserSPUserImpl(user);
			} else if (this.includeSiteGroupUsers) {
				// Runs elevated against a freshly opened site and web; a null result leaves the
				// return value null.
				SVCoreUtility.RunWithElevatedPrivileges(delegate()
				{
					using (ZenteVex.SVCore.SiteWebPair webPair = SVCoreUtility.GetSiteWebPair(this.siteGuid, this.webGuid)) {
						SPSite theSite = webPair.Site;
						SPWeb theWeb = webPair.Web;

						SPPrincipalInfo info = SPUtility.ResolvePrincipal(theWeb,
																		  theUserName,
																		  SPPrincipalType.All,
																		  SPPrincipalSource.All,
																		  null,
																		  false);

						if (info != null) { theReturn = new SVUserSPPrincipalInfoImpl(info); }
					}
				});
			}

			if (logger.IsDebugEnabled) { logger.Debug("Return: {0}",theReturn); }

			trace_logger.Exiting();

			return theReturn;
		}

		/// <summary>Retrieves a SVUser by Email.</summary>
		public ISVUser GetByEmail(string theEmail)
		{
			trace_logger.Entering();

			if (logger.IsDebugEnabled) { logger.Debug("Email: {0}",theEmail); }

			ISVUser theReturn = null;

			SPUser user = null;

			//  Strip off the ID from the display name. (The login name should not have an ID appended.)
			theEmail = SVUtility.StripId(theEmail);

			// Uses the same first-hit walk and error-code handling as GetByID, after stripping any
			// ID from the input.
			foreach (SPUserCollection col in this.collections) {
				try {
					user = col.GetByEmail(theEmail);
					if (user != null) {
						logger.Info("Looked up SPUser was non-null.  Breaking.");
						break;
					}
				} catch (SPException se) {
					if (se.ErrorCode != -2146232832) { throw se; }
				}
			}

			if (user != null) { theReturn = new SVUserSPUserImpl(user); }

			trace_logger.Exiting();

			return theReturn;
		}

		/// <summary>Retrieves a SVUser by full name.</summary>
		public ISVUser GetByFullName(string theFullName)
		{
			trace_logger.Entering();

			if (logger.IsDebugEnabled) { logger.Debug("Full Name: {0}",theFullName); }

			ISVUser theReturn = null;

			//  Strip off the ID from the display name. (The login name should not have an ID appended.)
			theFullName = SVUtility.StripId(theFullName.ToLower());

			// Enumeration rebuilds the de-duplicated, sorted list from all collections. The
			// comparison below is exact and whole-name against the lowercased display name.
			IEnumerator e = this.GetEnumerator();
			while (e.MoveNext()) {
				ISVUser user = (ISVUser)e.Current;
				if (logger.IsDebugEnabled) { logger.Debug("Considering full name: {0}",user.Name); }

				if (user.Name.ToLower() == theFullName) {
					logger.Info("Name matched.  Breaking.");
					theReturn = user;
					break;
				}
			}

			// The fallback resolves the lowercased, stripped name rather than the original input.
			if (theReturn == null && this.includeSiteGroupUsers) {
				SVCoreUtility.RunWithElevatedPrivileges(delegate()
				{
					using (ZenteVex.SVCore.SiteWebPair webPair = SVCoreUtility.GetSiteWebPair(this.siteGuid, this.webGuid)) {
						SPSite theSite = webPair.Site;
						SPWeb theWeb = webPair.Web;

						SPPrincipalInfo info = SPUtility.ResolvePrincipal(theWeb,
																		  theFullName,
																		  SPPrincipalType.All,
																		  SPPrincipalSource.All,
																		  null,
																		  false);

						if (info != null) { theReturn = new SVUserSPPrincipalInfoImpl(info); }
					}
				});
			}

			trace_logger.Exiting();

			return theReturn;
		}

		/// <summary>
		/// Flattens all collections into SVUserSPUserImpl wrappers, keeping the first occurrence of
		/// each user ID and dropping domain groups. AllUsers, Users and group members overlap, so
		/// without this step users would repeat.
		/// </summary>
		private ArrayList GetAllInternal()
		{
			trace_logger.Entering();

			ArrayList theUsers = new ArrayList();
			Hashtable processed_ids = new Hashtable();

			foreach (SPUserCollection col in this.collections) {
				for (Int32 i = 0; i < col.Count; i++) {
					SPUser user = col[i];

					// The Hashtable keys are boxed IDs, which compare by value. For example, ID 7
					// seen in AllUsers and again in a group is added once.
					if (processed_ids[user.ID] == null && !user.IsDomainGroup) {
						processed_ids[user.ID] = 1;
						theUsers.Add(new SVUserSPUserImpl(user));
					}
				}
			}

			// The order is whatever SVUserComparer defines, and this sort runs again on every
			// GetAll or enumeration.
			theUsers.Sort(new SVUserComparer());

			trace_logger.Exiting();

			return theUsers;
		}

		/// <summary>Returns a list of all SVUsers.</summary>
		public IList GetAll() { return this.GetAllInternal(); }

		/// <summary>Returns an iterator over the users.</summary>
		public IEnumerator GetEnumerator() { return this.GetAllInternal().GetEnumerator(); }

	}


}

/*
 * Reads SharePoint user profile properties for a login name, either as plain text or as the key to
 * a site user. Both public methods get the profile through GetUserProfile, which opens a site
 * collection at a URL, builds a UserProfileManager from its service context and returns null on
 * any exception. GetUser does its work inside a delegate run through
 * SVCoreUtility.RunWithElevatedPrivileges. It tries up to three URLs in turn until a profile is
 * found, reads the named property, and looks up its value as a user name in the web's user
 * collection. Errors are logged and swallowed, so callers get null instead of exceptions.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Web;
using Microsoft.Office.Server.UserProfiles;
using Microsoft.SharePoint;
using ZenteVex.SVCore;
using ZenteVex.SharePoint.Impl;
using ZenteVex.Model;
using Microsoft.SharePoint.WebControls;
using System.Collections.Generic;

namespace ZenteVex.SharePoint.Portal.Impl
{
    /// <summary>
    /// Utility class to retrieve specific information from the user profiles of a given user.
    /// </summary>
    public class UserProfileRetriever
    {
        /// <summary>
        /// Retrieve the value for a given User Profile property of the given user.  Returns null if it could not be found.
        /// </summary>
        /// <param name="thePortalRoot">The URL of the Portal Root of the Web Application.</param>
        /// <param name="theUser">The login name of the user.</param>
        /// <param name="theColumn">The key of the Column/Property of the User's Profile that is needed.</param>
        /// <returns>Returns the value for a given User Profile property of the given user.  Returns null if it could not be found.</returns>
        public string GetAttribute(string thePortalRoot, string theUser, string theColumn)
        {
            // Stays null unless the property yields a non-null value, so every failure path,
            // including a missing profile, ends in a null return.
            string result = null;
            try
            {
                // GetUserProfile returns null when it fails. Indexing a null profile then throws
                // inside the inner try, which turns it into a null value, so no separate null
                // check is needed.
                UserProfile profile = GetUserProfile(thePortalRoot, theUser);
                logger.Info("About to get the column.");
                object value = null;
                try
                {
                    // Indexing with a name the profile does not hold can throw. The inner catch
                    // maps that to null, so the debug log still runs and the method returns null.
                    value = profile[theColumn];
                }
                catch (Exception e)
                {
                    logger.Warn("Exception thrown (continuing): {0}", e.ToString());
                    value = null;
                }

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("User Profile = {0}, column value = {1}", profile, value);
                }

                if (null != value)
                {
                    result = value.ToString();
                }
                
            }
            catch (Exception anyException)
            {
                // Logged only at Info level. The caller cannot tell a failure from a property that
                // is simply empty.
                logger.Info("Exception thrown (continuing): {0}", anyException.ToString());
            }
            return result;
        }

        /// <summary>
        /// Get the user named by the given column of the user profile of the given user.
        /// </summary>
        /// <param name="theSiteGuid">Guid of the current SPSite.</param>
        /// <param name="theWebGuid">Guid of the current SPWeb.</param>
        /// <param name="theCurrentUser">The login name of the user.</param>
        /// <param name="theColumn">The column to use to retrieve the username for the profile.</param>
        /// <param name="thePortalRoot">The Portal Root URL.</param>
        /// <returns>A list holding the ID, name, login name and e-mail of the user, or null if the user could not be found.</returns>
        public IList GetUser(Guid theSiteGuid, Guid theWebGuid, string theCurrentUser, string theColumn, string thePortalRoot)
        {
            // The lambda assigned below closes over the parameters and over theInfo, writing its
            // result into theInfo, which is returned after the elevated call.
            SPSecurity.CodeToRunElevated elevatedRetrievalMethod = null;
            
            trace_logger.Entering();
            // Remains null when the column is null or empty, no profile is found, the property is
            // empty, the user is not in the web, or an exception occurs.
            ArrayList theInfo = null;
            // A null or empty column skips all lookups and elevation, and the method returns null
            // straight away.
            if (theColumn != null && theColumn.Length > 0)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("About to attempt to retrieve the data with key '{0}'.", theColumn);
                }
                if (null == elevatedRetrievalMethod)
                {
                    elevatedRetrievalMethod = new SPSecurity.CodeToRunElevated(() =>
                    {
                        // The pair is disposed when the delegate ends, so site and web must not
                        // escape this block.
                        using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(theSiteGuid, theWebGuid))
                        {
                            SPSite site = pair.Site;
                            SPWeb web = pair.Web;
                            //Using the permissions of the application page, the code to run elevated retrieves site and web properties based on their GUIDs.                   
                            try
                            {
                                Uri currentURL = new Uri(HttpContext.Current.Request.Url.ToString());
                                // replace everything after site authority with an empty string
                                currentURL = new Uri(currentURL.GetLeftPart(UriPartial.Authority));

                                UserProfile profile = null;
                                // First candidate is the portal root, used only when it is
                                // supplied.
                                if (null != thePortalRoot && 0 != thePortalRoot.Length)
                                {
                                    logger.Info("About to get the UserProfile from PortalRoot.");
                                    profile = GetUserProfile(thePortalRoot, theCurrentUser);
                                }
                                // Second candidate is the current site URL, skipped only when it
                                // is the exact same string as the portal root, since that URL was
                                // already tried. A null portal root never matches, so the site URL
                                // is then tried.
                                if (null == profile && !site.Url.Equals(thePortalRoot))
                                {
                                    logger.Info("About to get the UserProfile from Site.URL.");
                                    profile = GetUserProfile(site.Url, theCurrentUser);
                                }
                                // Third candidate is the request's scheme and authority, skipped
                                // when it equals the site URL under an exact, case-sensitive
                                // string comparison.
                                if (null == profile && !site.Url.Equals(currentURL.ToString()))
                                {
                                    logger.Info("About to get the UserProfile from Current Request URL.");
                                    profile = GetUserProfile(currentURL.ToString(), theCurrentUser);
                                }
                                if (logger.IsDebugEnabled)
                                {
                                    // Debug-only dump of every profile entry. A value whose
                                    // ToString throws is logged as the text "null".
                                    IDictionaryEnumerator enumerator = profile.GetEnumerator();
                                    while (enumerator.MoveNext())
                                    {
                                        String key = enumerator.Key.ToString();
                                        String value = String.Empty;
                                        try
                                        {
                                            value = enumerator.Value.ToString();
                                        }
                                        catch (Exception)
                                        {
                                            value = "null";
                                        }
                                        logger.Debug("Key: {0}, Value: {1}", key, value);
                                    }
                                }

                                logger.Info("About to get the column.");
                                object value2 = null;
                                try
                                {
                                    // Same guarded indexer read as in GetAttribute: any exception
                                    // becomes a null value and the method continues.
                                    value2 = profile[theColumn];
                                }
                                catch (Exception e)
                                {
                                    logger.Warn("Exception thrown (continuing): {0}", e.ToString());
                                    value2 = null;
                                }

                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("User Profile = {0}, column value = {1}", profile, value2);
                                }

                                // When the indexer gave nothing, the entries are scanned for a key
                                // exactly equal to the column name (ordinal, case-sensitive). The
                                // first match wins.
                                if (null == value2)
                                {
                                    IDictionaryEnumerator enumerator = profile.GetEnumerator();
                                    while (enumerator.MoveNext())
                                    {
                                        String key = enumerator.Key.ToString();
                                        if (logger.IsDebugEnabled)
                                        {
                                            logger.Debug("About to compare '{0}' to '{1}'.", key, theColumn);
                                        }
                                        if (key == theColumn)
                                        {
                                            logger.Info("Comparison matched.");
                                            value2 = enumerator.Value;
                                            break;
                                        }
                                    }
                                }
                                // An empty string is treated the same as null, so no user lookup
                                // happens for a blank property.
                                if (null != value2 && value2.ToString().Length > 0)
                                {
                                    logger.Info("Got the column value.");
                                    String username = value2.ToString();
                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.Debug("Got the person: {0}", username);
                                    }
                                    // The property text is taken as a user name and resolved
                                    // against the users of the current web, not the profile store.
                                    SVUserCollection users = SVUtility.GetUserCollection(web);
                                    ISVUser svUser = users.GetByUserName(username);

                                    if (null != svUser)
                                    {
                                        logger.Info("Got the ISVUser from the SVUserCollection.");
                                        if (logger.IsDebugEnabled)
                                        {
                                            logger.Debug("Got the user: {0}, {1}, {2}, {3}", svUser.ID, svUser.Name, svUser.LoginName, svUser.Email);
                                        }
                                        // Callers read this list by position: index 0 is ID, 1 is
                                        // Name, 2 is LoginName and 3 is Email.
                                        theInfo = new ArrayList();
                                        theInfo.Add(svUser.ID);
                                        theInfo.Add(svUser.Name);
                                        theInfo.Add(svUser.LoginName);
                                        theInfo.Add(svUser.Email);
                                    }
                                    else
                                    {
                                        logger.Info("The ISVUser from the SVUserCollection returned null.");
                                    }
                                }
                                else
                                {
                                    logger.Info("The column value from the user profile returned null or zero-length.");
                                }
                            }
                            catch (Exception anyException)
                            {
                                // Logged as a warning and swallowed. Unless the list was already
                                // built, theInfo stays null.
                                logger.Warn("Exception thrown (continuing): {0}", anyException.ToString());
                            }
                        }
                    });
                }
                // Executes the delegate through the project wrapper. Every profile and user lookup
                // above happens inside this call.
                SVCoreUtility.RunWithElevatedPrivileges(elevatedRetrievalMethod);
            }
            trace_logger.Exiting();
            return theInfo;
		}

        /// <summary>
        /// Opens the site collection at theURL and asks the user profile service connected to it
        /// for theUserName's profile. Returns null if opening the site, getting the context or the
        /// lookup throws.
        /// </summary>
        private UserProfile GetUserProfile(string theURL, string theUserName)
        {
            trace_logger.Entering();
            UserProfile result = null;

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Opening Site: {0}", theURL);
            }
            try
            {
                // Get the SPServiceContext for the site at the given URL.
                using (SPSite siteCollection = new SPSite(theURL))
                {
                    logger.Info("About to get the SPServiceContext.");
                    // The service context ties the site collection to its user profile service, so
                    // the URL determines which profile store is searched.
                    SPServiceContext serviceContext = SPServiceContext.GetContext(siteCollection);
                    logger.Info("Got the SPServiceContext.");

                    logger.Info("About to get the UserProfileManager.");
                    UserProfileManager manager = new UserProfileManager(serviceContext);
                    logger.Info("Got the UserProfileManager.");

                    logger.Info("About to get the UserProfile.");
                    // Any exception from this lookup is caught below, leaving result null.
                    result = manager.GetUserProfile(theUserName);
                    logger.Info("Got the UserProfile.");
                }
                
                // Reached only on success. When an exception is caught, no Exiting trace entry is
                // written for this call.
                trace_logger.Exiting();
            }
            catch (Exception anyException)
            {
                // Logged at Info, not Warn. Callers see only the null result and move on to their
                // next candidate URL.
                logger.Info("Exception thrown (continuing): {0}", anyException.ToString());
            }
            return result;
        }

        /// <summary>
        /// Named after the declaring type. The trace and timer loggers add "Trace." and "Timer."
        /// prefixes so their output can be configured apart from the main log.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
    }
}

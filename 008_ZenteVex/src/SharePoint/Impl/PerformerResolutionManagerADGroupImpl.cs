/*
 * Resolves workflow performers from the user members of one Active Directory group. The
 * constructor parses the argument string into a group name, a recursion flag, a domain, optional
 * credentials and the display and allowselect flags. Domain, username and password are each
 * replaced by a configuration value when one is found. GetMarkup, Process, GetUserList and GetPool
 * all call checkClaimsAuth first, which decides the login-name format. They then call
 * findGroupMembers, which queries the directory on every call. When the group yields no users and
 * allowSelect is on, markup and processing are handed to the select-from-role manager; with
 * display off, Process stores performers itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Runtime;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using System.DirectoryServices.AccountManagement;
using ZenteVex.Core;
using ZenteVex.SVCore;
using ZenteVex.View;
using ZenteVex.WorkFlow;
using ZenteVex.Model;


namespace ZenteVex.SharePoint.Impl
{
    /// <summary>
    /// Configuration is fixed once in the constructor and then read on each directory query, so one
    /// instance always resolves the same group in the same domain.
    /// </summary>
    public class PerformerResolutionManagerADGroupImpl : PerformerResolutionManagerListCommon, IPerformerResolutionManager
    {
        #region Instance Variables      
        private string domain;
        private string groupName;
        /// <summary>
        /// Kept as text and passed through SVUtility.IsAffirmative at query time. The constructor
        /// sets "no" when the argument is absent or empty.
        /// </summary>
        private string recursive;
        /// <summary>
        /// Holds either a literal account name or a configuration key, depending on whether the
        /// constructor's lookup found a value; the same holds for password.
        /// </summary>
        private string username;
        private string password;
        private string listId;
        private int itemId;
        /// <summary>
        /// Defaults to true; it changes only when a "display" argument is present.
        /// </summary>
        private bool display = true;
        /// <summary>
        /// Defaults to true and is turned off only by an allowselect value of false, off or no, in
        /// any letter case.
        /// </summary>
        private bool allowSelect = true;
        #endregion

        #region Contructor
        public PerformerResolutionManagerADGroupImpl(string theArguments, SVConfigurationContext theConfigurationContext)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled) { logger.Debug("Arguments: {0}", theArguments); }
            // Keys are read in lower case, and a key missing from the argument string leaves its
            // field null because the Hashtable indexer returns null for absent keys.
            Hashtable args = SVUtility.ParseArguments(theArguments);
            groupName = (string)args["groupname"];
            recursive = (string)args["recursive"];
            domain = (string)args["domain"];
            username = (string)args["username"];
            password = (string)args["password"];

            // get username, password
            IGlobalConfiguration config = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(theConfigurationContext);
            string valFromDb = null;
            if (username != null && username.Length > 0)
            {
                logger.Info("Username is non-null.");
                logger.Info("About to attempt to get the username from the config.");
                // The argument is first used as a configuration key, and a non-empty result
                // replaces it. For example, with domain=AdDomain and a configuration entry
                // AdDomain→CORP, domain becomes CORP. With no entry, the literal text AdDomain
                // stays.
                valFromDb = config.GetPValue(username);
                if (valFromDb != null && valFromDb.Length > 0)
                {
                    logger.Info("Got the username from the config.");
                    username = valFromDb;
                    if (logger.IsDebugEnabled) { logger.Debug("Username from config: {0}", username); }
                }
            }
            if (password != null && password.Length > 0)
            {
                logger.Info("Password is non-null.");
                logger.Info("About to attempt to get the password from the config.");
                valFromDb = config.GetPValue(password);
                if (valFromDb != null && valFromDb.Length > 0)
                {
                    logger.Info("Got the password from the config.");
                    password = valFromDb;
                }
            }
            // get domain
            if (domain != null && domain.Length > 0)
            {
                logger.Info("Domain is non-null.");
                logger.Info("About to attempt to get the domain from the config.");
                valFromDb = config.GetPValue(domain);
                if (valFromDb != null && valFromDb.Length > 0)
                {
                    logger.Info("Got the domain from the config.");
                    domain = valFromDb;
                    if (logger.IsDebugEnabled) { logger.Debug("Domain from config: {0}", domain); }
                }
            }

            if (args["display"] != null)
            {
                // Only an explicit "display" argument changes the default of true.
                display = SVUtility.IsAffirmative((string)args["display"]);
            }

            if (recursive == null || recursive.Length == 0)
            {
                logger.Info("recursive was null.  Setting to the default value of 'no'.");
                recursive = "no";
            }

            // Checked after the configuration lookup, so the rule applies to the resolved value.
            // The domain is validated before the group name, and either failure stops
            // construction.
            if (domain == null || domain.Length == 0)
            {
                throw new Exception(rm.GetString("SharePoint.Impl.PerformerResolutionManagerADGroupImpl.DomainError"));
            }
            if (groupName == null || groupName.Length == 0)
            {
                throw new Exception("The required parameter 'groupname' is missing");
            }

            // Any value other than the three words below, including an absent key, leaves
            // allowSelect true.
            string strVal = SVUtility.SafeToString((string)args["allowselect"]).ToLower();
            if (strVal == "false" || strVal == "off" || strVal == "no")
            {
                this.allowSelect = false;
            }

            trace_logger.Exiting();
        }
        #endregion

        /// <summary>
        /// Builds DOMAIN\sam and adds the claims prefix only under claims authentication. For
        /// example, CORP and jdoe give CORP\jdoe, or i:0#.w|CORP\jdoe with claims on.
        /// </summary>
        private string getLoginName(bool useClaimsAuth, string samAccountName)
        {
            string result = domain + "\\" + samAccountName;
            if (!useClaimsAuth)
            {
                return result;
            }
            return "i:0#.w|" + result;
        }

        /// <summary>
        /// Returns a four-slot list: login name, principal Name, login name again, and email. Slots
        /// 1 to 3 match the name, login and email positions of the SharePoint-based GetUser in the
        /// dynamic base. Here slot 0 carries the login name.
        /// </summary>
        private IList GetUser(bool useClaimsAuth, UserPrincipal up)
        {
            trace_logger.Entering();
            ArrayList resultList = new ArrayList();

            resultList.Add(getLoginName(useClaimsAuth, up.SamAccountName));
            resultList.Add(up.Name);
            resultList.Add(getLoginName(useClaimsAuth, up.SamAccountName));
            resultList.Add(up.EmailAddress);

            trace_logger.Exiting();

            return resultList;
        }


        /// <summary>
        /// With display off, the result is always an empty string whatever the group holds. With
        /// display on, the choice is: base list markup when members exist, the select-from-role
        /// markup when the list is empty and allowSelect is on, and otherwise a row that shows only
        /// the performer name.
        /// </summary>
        public override string GetMarkup(PerformerResolutionManagerGetMarkupContext theContext)
        {
            trace_logger.Entering();
            Hashtable options = theContext.Options;

            // IncludeSelf defaults to "true" when the option is absent, so the current user stays
            // in the list unless it is explicitly excluded.
            string includeSelfStr = (options["IncludeSelf"] != null ? options["IncludeSelf"].ToString() : "true");
            bool includeSelf = SVUtility.IsAffirmative(includeSelfStr);

            var claimsAuth = checkClaimsAuth(theContext.SiteId, theContext.WebId);
            // An unknown group raises an exception here rather than giving an empty list, so none
            // of the branches below run in that case.
            List<UserPrincipal> members = findGroupMembers(includeSelf, theContext.CurrentUserName, claimsAuth);

            string result;

            if (members.Count > 0 && this.display)
            {
                // return normal swimlane w/ list of members
                result = base.GetMarkup(theContext);
            }
            else if (this.allowSelect && this.display)
            {
                // otherwise, if allowSelect is true,
                // do "select from a list" for the performer
                logger.Info("Got an empty list, so delegating to the select from role implementation.");
                PerformerResolutionManagerSelectFromRoleImpl performerResolutionManager = new PerformerResolutionManagerSelectFromRoleImpl();
                result = performerResolutionManager.GetMarkup(theContext);
            }
            else if (this.display) // missing required info, but still want it to display
            {
                // return no swimlane selection markup at all
                StringWriter markupWriter = new StringWriter();
                IWFPerformerDef performerDef = theContext.PerformerDef;

                // The output is script statements that append table HTML to a variable named html.
                // The left cell holds the performer name and the right cell is left blank.
                markupWriter.WriteLine(@"
								html += ""<tr>"";
								html += ""<td style=\""width: 20%\"" align=\""right\"" class=\""sv-swimlane-name\"">"";");
                markupWriter.WriteLine("html += \"" + performerDef.getName() + "\";");

                markupWriter.WriteLine(@"
								html += ""</td>"";
								html += ""<td style=\""width: 80%\"">&nbsp;</td></tr>"";");
                
                markupWriter.Close();
                result = markupWriter.ToString();
            }
            else  // missing required info AND display is off, so just skip this one
            {
                logger.Info("BRANCH: 'display' and 'autoSelect' are set to 'off'.  No swimlane markup returned.");
                result = "";
            }

            trace_logger.Exiting();
            return result;
        }//end function GetMarkup


        /// <summary>
        /// Branches are tried in this order. An empty list with allowSelect delegates to
        /// select-from-role even when display is off. Otherwise, display on uses the base
        /// processing. Display off with members stores performers directly. Only an empty list with
        /// both allowSelect and display off returns false.
        /// </summary>
        public override bool Process(PerformerResolutionManagerProcessContext theContext)
        {
            trace_logger.Entering();
            Hashtable options = theContext.Options;
            bool claimsAuth = checkClaimsAuth(theContext.SiteGuid, theContext.WebGuid);
            // Same IncludeSelf default as GetMarkup, so the performers stored match the list that
            // was shown.
            string includeSelfStr = (options["IncludeSelf"] != null ? options["IncludeSelf"].ToString() : "true");
            bool includeSelf = SVUtility.IsAffirmative(includeSelfStr);

            bool result;

            List<UserPrincipal> members = findGroupMembers(includeSelf, theContext.CurrentUserName, claimsAuth);

            if (members.Count == 0 && this.allowSelect)
            {
                // if we got an empty list and allowSelect is true,
                // ignore the 'Performer Name', 'Performer Role', and 'Permissions'
                // and default the first performer the 'Select from a Role' in the swimlane.
                logger.Info("GetPerson returned an empty list, so delegating to the select from role implementation.");
                PerformerResolutionManagerSelectFromRoleImpl performerResolutionManager = new PerformerResolutionManagerSelectFromRoleImpl();
                result = performerResolutionManager.Process(theContext);
            }
            else if (this.display)
            {
                logger.Info("BRANCH: 'display' is TRUE. Processing assignments the standard way.");
                result = base.Process(theContext);
            }
            else if (members.Count > 0)
            {
                logger.Info("BRANCH: 'display' is FALSE. Processing assignments based on performer type.");
                string loginName;
                string fullName;
                string email;

                IWFPerformerDef performerDef = theContext.PerformerDef;
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Performer Name: {0}", performerDef.getName());
                    logger.Debug("Performer Role: {0}", performerDef.getRole());
                }
                WFProcess process = theContext.Process;
                WFProcessDef processDef = process.getDefinition();
                WFContext context = theContext.Context;

                string performerId = performerDef.getUniqueIdentifier().ToString();
                string performerName = performerDef.getName();

                // TeamFromRole stores one performer per member. PersonFromRole stores only the
                // first member in the order the directory returned them. Any other performer type
                // stores nothing but still returns true.
                if (performerDef.getType() == WFPerformerType.TeamFromRole)
                {
                    logger.Info("TeamFromRole - assigning to all group members");
                    foreach (var member in members)
                    {
                        loginName = getLoginName(claimsAuth, member.SamAccountName);
                        fullName = SVUtility.SafeToString(member.DisplayName);
                        email = SVUtility.SafeToString(member.EmailAddress);

                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Login Name: {0}", loginName);
                            logger.Debug("Full Name: {0}", fullName);
                            logger.Debug("Email: {0}", email);
                        }

                        logger.Info("About to store the actor.");
                        // The login name fills both login positions of the performer record, in
                        // the same format used when the list was displayed.
                        WFPerformer wfPerformer = new WFPerformer(process.getId(), performerName, loginName, email, fullName, loginName);
                        wfPerformer.store(context);
                        logger.Info("Stored the actor.");
                    }
                }
                else if (performerDef.getType() == WFPerformerType.PersonFromRole)
                {
                    logger.Info("PersonFromRole - assigning to first group member");
                    var member = members.First();
                    loginName = getLoginName(claimsAuth, member.SamAccountName);
                    fullName = SVUtility.SafeToString(member.DisplayName);
                    email = SVUtility.SafeToString(member.EmailAddress);

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Login Name: {0}", loginName);
                        logger.Debug("Full Name: {0}", fullName);
                        logger.Debug("Email: {0}", email);
                    }

                    logger.Info("About to store the actor.");
                    WFPerformer wfPerformer = new WFPerformer(process.getId(), performerName, loginName, email, fullName, loginName);
                    wfPerformer.store(context);
                    logger.Info("Stored the actor.");
                }
                result = true;
            }
            else
            {
                result = false;
            }
            trace_logger.Exiting();
            return result;
        }//end function Process

        /// <summary>
        /// Starts from true and keeps it if the elevated check throws, so a failure leads to
        /// claims-prefixed login names.
        /// </summary>
        private bool checkClaimsAuth(Guid siteId, Guid webId)
        {
            SPSecurity.CodeToRunElevated validationRunner = null;
            bool useClaimsAuth = true;
            try
            {
                if (validationRunner == null)
                    validationRunner = delegate()
                    {
                        // The delegate writes the captured useClaimsAuth local. This works because
                        // RunWithElevatedPrivileges runs it before the method returns the value.
                        using (SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(siteId, webId))
                        {
                            SPSite theSite = siteWebPair.Site;
                            // The setting belongs to the web application that owns the site, not
                            // to the individual web.
                            useClaimsAuth = theSite.WebApplication.UseClaimsAuthentication;
                            logger.Info("useClaimsAuth is: " + useClaimsAuth);
                        }
                        return;
                    };

                SVCoreUtility.RunWithElevatedPrivileges(validationRunner);
            }
            catch (Exception e)
            {
                logger.WarnException("Error chcecking for claims authentication, assuming true ", e);
            }

            return useClaimsAuth;
        }

        /// <summary>
        /// Each entry is the four-slot list from GetUser. An empty group gives an empty list, not
        /// null.
        /// </summary>
        public override IList GetUserList(PerformerResolutionManagerGetMarkupContext theContext)
        {
            trace_logger.Entering();
            Hashtable options = theContext.Options;

            string includeSelfStr = (options["IncludeSelf"] != null ? options["IncludeSelf"].ToString() : "true");
            bool includeSelf = SVUtility.IsAffirmative(includeSelfStr);

            var claimsAuth = checkClaimsAuth(theContext.SiteId, theContext.WebId);
            List<UserPrincipal> members = findGroupMembers(includeSelf, theContext.CurrentUserName, claimsAuth);
            IList result = new ArrayList();
            if (members.Count > 0)
            {
                foreach (var member in members)
                {
                    result.Add(GetUser(claimsAuth, member));
                }
            }

            trace_logger.Exiting();
            return result;
        }//end function GetUserList

        /// <summary>
        /// Same as GetUserList, except that IncludeSelf comes as a bool on the pool context instead
        /// of an option string.
        /// </summary>
        public override IList GetPool(PerformerResolutionManagerGetPoolContext theContext)
        {
            trace_logger.Entering();
            Boolean includeSelf = theContext.IncludeSelf;

            var claimsAuth = checkClaimsAuth(theContext.SiteGuid, theContext.WebGuid);
            List<UserPrincipal> members = findGroupMembers(includeSelf, theContext.CurrentUserName, claimsAuth);
            IList result = new ArrayList();
            if (members.Count > 0)
            {
                foreach (var member in members)
                {
                    result.Add(GetUser(claimsAuth, member));
                }
            }

            trace_logger.Exiting();
            return result;
        }//end function GetPool

        /// <summary>
        /// Rebuilds the login-name format of getLoginName and compares it without regard to case.
        /// For example, current user i:0#.w|corp\jdoe matches sam jdoe in domain CORP with claims
        /// on. This format must stay in step with getLoginName, or self-exclusion stops matching.
        /// </summary>
        private bool checkCurrentUser(UserPrincipal up, string currentUserName, bool claimsAuth)
        {
            // get the login name and format it as DOMAIN\username
            string userName = domain + "\\" + up.SamAccountName;
            var currentUserFormatted = claimsAuth ? "i:0#.w|" + userName : userName;
            return currentUserName.ToLower().Equals(currentUserFormatted.ToLower());
        }

        /// <summary>
        /// Runs inside the SharePoint impersonator scope. It binds to the domain, finds the group
        /// by name and returns the user members, with the current user removed when includeSelf is
        /// false.
        /// </summary>
        private List<UserPrincipal> findGroupMembers(bool includeSelf, string currentUserName, bool claimsAuth)
        {
            trace_logger.Entering();
            try
            {
                using (IDisposable elevatedPrivileges = SVUtility.GetSharePointImpersonator())
                {
                    List<UserPrincipal> resultingMembers = new List<UserPrincipal>();
                    PrincipalContext ctx;
                    // Explicit credentials are used only when both username and password are
                    // non-empty; otherwise the context binds as the running identity.
                    if (username != null && username.Length > 0 && password != null && password.Length > 0)
                    {
                        ctx = new PrincipalContext(ContextType.Domain, domain, username, password);
                    }
                    else
                    {
                        ctx = new PrincipalContext(ContextType.Domain, domain);
                    }

                    // The group is matched by its Name property, and FindOne takes the first match
                    // when several groups share that name.
                    using (GroupPrincipal queryFilter = new GroupPrincipal(ctx) { Name = groupName })
                    using (PrincipalSearcher searcher = new PrincipalSearcher(queryFilter))
                    using (GroupPrincipal group = searcher.FindOne() as GroupPrincipal)
                    {
                        if (group != null)
                        {
                            // With recursive affirmative, GetMembers also returns users from
                            // nested groups. Otherwise only direct members are returned.
                            using (PrincipalSearchResult<Principal> found = group.GetMembers(SVUtility.IsAffirmative(recursive)))
                            {
                                foreach (var p in found)
                                {
                                    // Only user principals are kept, so nested groups, computers
                                    // and other principal types are skipped.
                                    if (p is UserPrincipal)
                                    {
                                        if (includeSelf || !checkCurrentUser(p as UserPrincipal, currentUserName, claimsAuth))
                                            resultingMembers.Add(p as UserPrincipal);
                                    }
                                }
                            }
                        }
                        else
                            throw new Exception("AD Group not found! " + groupName);
                    }
                    trace_logger.Exiting();
                    return resultingMembers;
                }
            }
            catch (Exception e)
            {
                // Logs the Windows account the code was running as, so directory access failures
                // can be traced to an identity, then rethrows.
                var userStr = Environment.UserDomainName + @"\" + Environment.UserName;
                logger.Error("Caught exception in findGroupMembers: current user is: " + userStr);
                throw e;
            }
        }//end function findGroupMembers
        #region Logging Variables
        /// <summary>
        /// Static loggers are named after the declaring type, and trace and timer output use the
        /// prefixed names. rm supplies the localized domain error text.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger(@"Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger(@"Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());
        #endregion


    }
}//end class PerformerResolutionManagerADGroupImpl

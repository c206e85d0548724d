using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Reflection;


using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Security.Principal;

using ZenteVex.Core;
using ZenteVex.SVCore;

using ZenteVex.WorkFlow;

using Resources = System.Resources;
using RNG = System.Security.Cryptography.RandomNumberGenerator;


using System.Web;
using Microsoft.SharePoint.WebControls;


namespace ZenteVex.SharePoint.Impl
{
    /// <summary>
    /// This class is a utility class and is not meant to be instantiated.  Use the static methods
    /// contained within for setting up SharePoint contexts, confirming clearance levels and
    /// other basic calls.
    /// </summary>
    public static partial class SVUtility
    {
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString ());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        // Access to the resource manager for the
        // shared resource
        private static Resources.ResourceManager rm = new Resources.ResourceManager("ZenteVex.ZenteVex",
                                                                                    System.Reflection.Assembly.GetExecutingAssembly());

        // The SMTP server as configured in central admin for 
        // outgoing mail
        private static string smtpServer = null;

        // A cache of lists for easy checking and 
        // resolution without the hit of constantly
        // retrieving from SharePoint
        private static Hashtable listNames = Hashtable.Synchronized( new Hashtable());
        private static RNG rng = RNG.Create();

        /// <summary>
        /// The Subversion revision number of the server-side of this client.
        /// </summary>
        private static string revision = null;

        
        private static Hashtable mimeTypes = new Hashtable();
        private static bool mimeTypesInitialized = false;

        private static Hashtable PERMISSION_CACHE = new Hashtable();

        /// <summary>
        /// static constructor
        /// </summary>
        static SVUtility()
        {

            //Parse the Subversion keyword into pieces. Initialize some variables.
            string SubVersionRevision = "$Rev: 81613 $";

            // The keyword is "$Rev: N $"; skipping ": " puts start on the first digit, and end -
            // start - 1 drops the space before the closing "$".
            int start = SubVersionRevision.IndexOf(":") + 2;
            

            //The end of substring, the closing $.
            int end = SubVersionRevision.LastIndexOf("$");

            //Keyword with revision number.
            string SubRev = SubVersionRevision.Substring(start, end - start -1);

            // FullString is split on single spaces, so index 3 is the revision taken from the Rev
            // keyword above. Adding or removing a word before it moves the index.
            string FullString = "Revision: $Id: SVUtility.cs " + SubRev + " 2014-08-12 02:32:48Z devuser $";
            //Return just the revision number.

            string[] FullWords = FullString.Split(' ');
            
            // Only this static constructor writes revision, so GetRevision returns the same value
            // for the life of the AppDomain.
            revision = FullWords[3];

        }

        public static string GetRevision()
        {
            return revision;
        }


        /// <summary>Gets the specified string from the ZenteVex resource fil for the current culture.</summary>
        /// <param name="theKey">The string to retrieve.</param>
        /// <exception cref="System.ArgumentNullException">theKey is null.</exception>
        /// <exception cref="Resources.MissingManifestResourceException">
        /// The main assembly does not contain the resources for the neutral culture, and
        /// they are required because of the extended constructor being used. This exception is
        /// also thrown if the ResourceManager is unable to find localized resources for the neutral
        /// culture and the UltimateResourceFallbackLocation property is set to
        /// UltimateResourceFallbackLocation.MainAssembly.
        /// </exception>
        public static string GetString(string theKey)
        {
            return rm.GetString(theKey);
        }

        /// <summary>
        /// Sets up a full context and returns the context in a ContextWrapper.  A ContextWrapper
        /// is a .NET serializable version of the WFContext which allows the context to be transported
        /// with web services.
        /// </summary>
        /// <returns>A ContextWrapper based on the current context.</returns>
        public static ContextWrapper GetContextWrapper()
        {
            // An empty URL makes the open context use the current HTTP request's web if there is
            // one, or otherwise the global configuration only.
            return new ContextWrapper (GetOpenContext());                
        }

        /// <summary>
        /// Sets up a full context with the site, web, and list of the incoming configuration
        /// context and returns the context in a ContextWrapper.  A ContextWrapper
        /// is a .NET serializable version of the WFContext which allows the context to be transported
        /// with web services.
        /// </summary>
        /// <param name="theContext">
        /// The configuration context that contains the site, web, and list values (Guids)
        /// that will be used to setup the WFContext.
        /// </param>
        /// <returns>A ContextWrapper based on the passed in parameter.</returns>
        public static ContextWrapper GetContextWrapper(SVConfigurationContext theContext)
        {
            // The empty URL means the reference URL set on the context comes from
            // ReplaceWithPreferredHostname(""), which returns it unchanged. Guid.Empty means
            // list-level configuration is not consulted.
            return new ContextWrapper(GetOpenContext(theContext, "", Guid.Empty));
        }

        /// <summary>
        /// Sets up a full context with the given URL reference and returns the context in a 
        /// ContextWrapper.  A ContextWrapper is a .NET serializable version of the WFContext 
        /// which allows the context to be transported with web services.
        /// </summary>
        /// <param name="theUrl">The URL to use as the basis for creating a WFContext.</param>
        /// <returns>A ContextWrapper with a WFContext set up with the given URL.</returns>
        public static ContextWrapper GetContextWrapper(string theUrl)
        {
            return new ContextWrapper (GetOpenContext (theUrl));
        }

        /// <summary>
        /// Based on the site and web reference, get a context.  This is typically not used 
        /// when configuring web services which use the ContextWrapper object instead.  However,
        /// this can be a useful call for getting a context that is open to a specific site and
        /// web..
        /// </summary>
        /// <param name="theSiteGuid">The GUID of the SharePoint site to reference.</param>
        /// <param name="theWebGuid">The GUID of the SharePoint web to reference.</param>
        /// <returns>
        /// A WFContext based on the specified site and web parameters.  Since no list is specified, the
        /// list GUID in the context will remain null (meaning this WFContext can be used to access 
        /// processes in any list).
        /// </returns>
        public static ContextWrapper GetContextWrapper (Guid theSiteGuid, Guid theWebGuid)
        {
            return new ContextWrapper(GetOpenContext(theSiteGuid, theWebGuid));
        }

        /// <summary>
        /// Gets a context based on the site/web/list passed in.  This context will be used to access to
        /// processes and data, and can be used by a ZenteVex providors, by the client, or by the server 
        /// to set up an environment to view information.
        /// </summary>
        /// <param name="theSiteGuid">The GUID of the SharePoint site to reference.</param>
        /// <param name="theWebGuid">The GUID of the SharePoint web to reference.</param>
        /// <param name="theListGuid">The GUID of the SharePoint list to reference.</param>
        /// <returns>
        /// A WFContext based on the specified site, web, and list parameters.
        /// </returns>
        public static ContextWrapper GetContextWrapper(Guid theSiteGuid, Guid theWebGuid, Guid theListGuid)
        {
            return new ContextWrapper(GetOpenContext(theSiteGuid, theWebGuid, theListGuid));
        }

        /// <summary>
        /// Based on a SharePoint list, create a context that is set to the site, web, and list of the
        /// list passed in.
        /// </summary>
        /// <param name="theList">The list which exists on a particular SharePoint site and web.</param>
        /// <returns>
        /// A WFContext based on the specified site, web, and list parameters as derived from the
        /// SPList parameter passed in.
        /// </returns>
        public static ContextWrapper GetContextWrapper(this SPList theList)
        {
            if (theList == null)
            {
                // This check has to come first, because the next line reads ParentWeb and Site
                // from the list.
                throw new ArgumentException("The SPList argument may not be null.");
            }
            // The three IDs are read now and passed as GUIDs. The list object itself is not kept,
            // so the wrapper carries no SharePoint objects.
            return GetContextWrapper(theList.ParentWeb.Site.ID, theList.ParentWeb.ID, theList.ID);
        }

        /// <summary>
        /// Using the given configuration context, create a context wrapper that can be 
        /// passed along via a web service request and be deserialized for operations / access
        /// checks on a remote server.  
        /// </summary>
        /// <param name="theListGuid">The list GUID for the context (a configuration context privately carries SPList objects,
        /// but those cannot be serialized because they are not compatible with .NET.  We need to send the GUID of the
        /// list within the configuration context so that we don't lose the list reference when the 
        /// ContextWrapper is serialized. </param>
        /// <param name="theDefaultUrl">This is the default URL that will be used if 
        /// there is not "ReferenceUrl" key set up in the configuration for this site/web/list.</param>
        /// <returns>A context wrapper that can be sent to remote locations.</returns>
        public static ContextWrapper GetContextWrapper(Guid theListGuid, string theDefaultUrl)
        {
            trace_logger.Entering();
            
            string theReferenceUrl = theDefaultUrl;
            // A null list ID makes the configuration lookup stop at web level instead of searching
            // with an empty GUID.
            string thelistGuidString = (theListGuid != Guid.Empty) ? theListGuid.ToString() : null;

            SVConfigurationContext context = new SVConfigurationContext(theReferenceUrl);
            // The site/web pair is opened only to learn the site and web IDs for the lookup.
            // Disposing it here is fine because only the resulting string is used afterwards.
            using (SiteWebPair data = SVCoreUtility.GetSiteWebPair(theReferenceUrl))
            {
                Microsoft.SharePoint.SPSite theSite = data.Site;
                Microsoft.SharePoint.SPWeb theWeb = data.Web;

                IConfigurationFactory theConfigurationFactory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(
                                                                                              typeof(IConfigurationFactory));
                IConfiguration theConfiguration = theConfigurationFactory.GetConfiguration(context);

                // The key is looked up at site, web and list scope. theDefaultUrl is used only
                // when none of them holds a value.
                theReferenceUrl = theConfiguration.GetValue("ReferenceUrl",
                                                             theDefaultUrl,
                                                            theSite.ID.ToString(),
                                                            theWeb.ID.ToString(),
                                                            thelistGuidString);

                if (theReferenceUrl == null || theReferenceUrl.Length == 0)
                {
                    // Processing still goes on with the empty value. The context is then built
                    // from the current request or the global settings instead of a URL.
                    logger.Warn ("The ReferenceUrl is null.  This will cause problems when instantiating SharePoint sites.");
                }
            }

            trace_logger.Exiting();
            
            // The configuration context is built from theDefaultUrl, while the reference URL
            // passed here may be the configured override.
            return new ContextWrapper(GetOpenContext(context, theReferenceUrl, theListGuid));

        }

        /// <summary>
        /// Based on a SharePoint list, create a context that is set to the site, web, and list of the
        /// list passed in.
        /// </summary>
        /// <param name="theList">The list which exists on a particular SharePoint site and web.</param>
        /// <param name="theDefaultUrl">This is the default URL that will be used if 
        /// there is not "ReferenceUrl" key set up in the configuration for this site/web/list.</param>
        /// <returns>
        /// A WFContext based on the specified site, web, and list parameters as derived from the
        /// SPList parameter passed in.
        /// </returns>
        public static ContextWrapper GetContextWrapper(SPList theList, string theDefaultUrl)
        {
            string theReferenceUrl = theDefaultUrl;
            Guid theListGuid = Guid.Empty;

            SVConfigurationContext context = new SVConfigurationContext(theReferenceUrl);

            // With a null list, no configuration lookup is done, theDefaultUrl is used unchanged,
            // and the list GUID stays empty.
            if (theList != null)
            {
                IConfigurationFactory theConfigurationFactory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(
                                                                                              typeof(IConfigurationFactory));
                
                
                IConfiguration theConfiguration = theConfigurationFactory.GetConfiguration(context);

                theReferenceUrl = theConfiguration.GetValue("ReferenceUrl", 
                                                             theDefaultUrl,
                                                             theList.ParentWeb.Site.ID.ToString(),
                                                             theList.ParentWeb.ID.ToString(),
                                                             theList.ID.ToString());
                theListGuid = theList.ID;
            }

            return new ContextWrapper(GetOpenContext(context, theReferenceUrl, theListGuid));
        }

        /// <summary>
        /// Overwrites the context's reference URL with the value configured for this list. The
        /// context's current reference URL is the fallback when no key is set.
        /// </summary>
        public static void SetContextUrl(WFContext theContext, SPList theList)
        {
            if (theList != null)
            {
                IConfigurationFactory theConfigurationFactory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(
                                                                                              typeof(IConfigurationFactory));
                // Configuration is resolved against the list's parent web URL, not the context's
                // own configuration context.
                SVConfigurationContext context = new SVConfigurationContext(theList.ParentWeb.Url);
                IConfiguration theConfiguration = theConfigurationFactory.GetConfiguration(context);

                string theReferenceUrl = theConfiguration.GetValue("ReferenceUrl",
                                                             theContext.getReferenceURL(),
                                                             theList.ParentWeb.Site.ID.ToString(),
                                                             theList.ParentWeb.ID.ToString(),
                                                             theList.ID.ToString());

                // Only a configured or inherited value gets the preferred-hostname rewrite. The
                // plain web URL in the else branch is stored as it is.
                if (theReferenceUrl != null && theReferenceUrl.Length > 0)
                {
                    theContext.setReferenceURL(ReplaceWithPreferredHostname(theReferenceUrl));
                }
                else
                {
                    theContext.setReferenceURL(theList.ParentWeb.Url);
                }
            }
        }

        /// <summary>
        /// Sets up a context based on the current running SharePoint environment.
        /// </summary>
        /// <returns>A full instantiated context.</returns>
        private static WFContext GetOpenContext()
        {
            // The empty string sends GetOpenContext(string) down the branch that passes a null
            // configuration context.
            return GetOpenContext("");
        }

        private static WFContext GetOpenContext(Guid theSiteGuid, Guid theWebGuid)
        {
            trace_logger.Entering();

            // Guid.Empty as the list means list-scoped configuration keys are ignored.
            WFContext theReturn = GetOpenContext(theSiteGuid, theWebGuid, Guid.Empty);
            
            trace_logger.Exiting();

            return theReturn;
        }

        /// <summary>
        /// Builds a context from explicit site and web GUIDs, opening them under elevated
        /// privileges. All mail, subject, bypass and reminder settings are resolved at site, web
        /// and list scope.
        /// </summary>
        private static WFContext GetOpenContext(Guid theSiteGuid, Guid theWebGuid, Guid theListGuid)
        {
            trace_logger.Entering();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Site Guid = '{0}'", theSiteGuid);
                logger.Debug("Web Guid = '{0}'", theWebGuid);
                logger.Debug("List Guid = '{0}'", theListGuid);
            }

            // Retrieve our configuration from the InstanceFactory
            object configFactoryInstance = InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
            if (logger.IsDebugEnabled)
            {
                // The configuration factory is resolved at runtime, so logging the assembly
                // location shows which implementation was actually loaded.
                logger.Debug("Created object: {0}, {1}", configFactoryInstance.GetType().Assembly.Location, configFactoryInstance.GetType().Assembly.FullName);
            }

            IConfigurationFactory configFactory = (IConfigurationFactory)configFactoryInstance;
            SVConfigurationContext context = new SVConfigurationContext(theSiteGuid, theWebGuid);
            IConfiguration theConfiguration = configFactory.GetConfiguration(context);

            // Retrieve our connection string
            string connectionSQL = theConfiguration.GetValue(Constants.SQL_CONNECTION_KEY);
            if (logger.IsDebugEnabled)
            {
                // The connection string is masked before logging because it can hold a database
                // password.
                logger.Debug("Connection String: {0}", SVLogUtility.HidePasswordSQLConnection(connectionSQL));
            }

            // The connection string may be null if the key is missing. The connection itself is
            // opened only at the end of this method.
            WFContext theReturn = new WFContext("", "", connectionSQL);
            theReturn.SetConfigurationContext(context);

            // Retrieve our SMTP server address from the outgoing email settings if we haven't already
            // done so.
            if (smtpServer == null)
            {
                // The farm SMTP server is read once per AppDomain and cached in a static field.
                // Elevation is needed because SPGlobalAdmin reads farm-level settings.
                SVCoreUtility.RunWithElevatedPrivileges(delegate()
                {
                    using (SPGlobalAdmin globalAdmin = new SPGlobalAdmin())
                    {
                        smtpServer = globalAdmin.OutboundSmtpServer;
                    }
                });
            }

            // Get the POP/SMTP server settings.  First we check the Configuration for the POP server.
            // If that's not present, we check the SharePoint
            // install for that information.  
            string pop3_server = theConfiguration.GetValue("SmtpHost", "");
            // SmtpHost must not come back null here, because .Length is read on it. The empty
            // default keeps that true when the key is missing.
            if (pop3_server.Length == 0)
            {
                // A configured SmtpHost overrides the farm outbound server. This can still be null
                // if the farm has no outbound server set.
                pop3_server = smtpServer;
            }
            string smtpimplementation = theConfiguration.GetValue("SmtpImplementation", "dotnet");
            
            string smtpAuthMethod = theConfiguration.GetValue("SmtpAuthMethod", "");
            string smtpLoginDomain = theConfiguration.GetValue("SmtpLoginDomain", "");

            string smtpusername = theConfiguration.GetValue("SmtpUsername", "");
            string smtppassword = theConfiguration.GetValue("SmtpPassword", "");

            // Throws FormatException on a non-numeric SmtpPort. The default "0" is passed on to
            // the context unchanged.
            int smtpport = Convert.ToInt32(theConfiguration.GetValue("SmtpPort", "0"));

            // Convert.ToBoolean accepts only "true" or "false" (any case). Other words such as
            // "yes" throw here, unlike IsAffirmative used further down.
            bool forceUseAssignmentView2 = Convert.ToBoolean(theConfiguration.GetValue("ForceUseAssignmentView2", "false"));
            theReturn.SetUseAssignmentView2(forceUseAssignmentView2);

            int reminderPeriod = 0;
            string returnAddress = null;

            string theUrl = null;

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Current Identity: {0}", WindowsIdentity.GetCurrent().Name);
            }
            
            // Opening the site and web by GUID runs elevated, so the lookup does not depend on the
            // calling user's rights to that web.
            SVCoreUtility.RunWithElevatedPrivileges(delegate()
            {
                using (SiteWebPair data = SVCoreUtility.GetSiteWebPair(theSiteGuid, theWebGuid))
                {
                    SPSite theSite = data.Site;
                    SPWeb theWeb = data.Web;

                    theUrl = theWeb.Url;

                    // The host is not known until after we have opened our context.  The setHost call MUST come after
                    // we have instantiated our SPSite and SPWeb objects.
                    Uri theUri = new Uri(theUrl);
                    theReturn.setHost(theUri.Scheme + "://" + theUri.Authority);

                    theReturn.setServerRelativeUrl(theWeb.ServerRelativeUrl);
                    // set the container so it can resolve its assigned tasks
                    theReturn.setContainer(theWeb.ID.ToString());
                    
                    // The return address for Admin notification.
                    returnAddress = theConfiguration.GetValue(Constants.ADMIN_EMAIL_RETURN_ADDRESS_KEY, "admin@yourcompany.com",
                                                              theSite.ID,
                                                              theWeb.ID, 
                                                              theListGuid);

                    // Figure out the reminder and grace periods
                    reminderPeriod =
                        Convert.ToInt32(theConfiguration.GetValue("ReminderPeriod", "0",
                                                                  theWeb.Site.ID,
                                                                  theWeb.ID, theListGuid));
                }
            });
            


            

            // IsAffirmative is used here, so this flag tolerates a wider set of values than the
            // Convert.ToBoolean reads.
            bool theAutoApproveFlag = SVUtility.IsAffirmative(theConfiguration.GetValue("IncludeImplicitlyCompletedHistoryItems", "true",
                                                                   theSiteGuid,
                                                                   theWebGuid,
                                                                   theListGuid));
            theReturn.setIncludeAutoApproved(theAutoApproveFlag);

            // And the subject for new assignments
            string emailAssignmentSubject =
                theConfiguration.GetValue("EMailAssignmentSubject",
                                                    "Assignment: [$ProcessDefinition.Name] - [$Process.Name] : [$Activity.Name]", 
                                                    theSiteGuid,
                                                    theWebGuid,
                                                    theListGuid);
            // The [$...] tokens are placeholders kept in the subject text as they are. The
            // context's mail code is what fills them in.
            theReturn.setEmailAssignmentSubject(emailAssignmentSubject);

            // And the subject that should be used on reminders
            emailAssignmentSubject =
                theConfiguration.GetValue("EMailReminderSubject",
                                                    "Assignment Reminder: [$ProcessDefinition.Name] - [$Activity.Name]",
                                                    theSiteGuid,
                                                    theWebGuid,
                                                    theListGuid);
            theReturn.setEmailReminderSubject(emailAssignmentSubject);

            // And the subject that should be used on expired actions
            emailAssignmentSubject =
                theConfiguration.GetValue("EMailPastDueSubject",
                                                    "Assignment Past Due: [$ProcessDefinition.Name] - [$Activity.Name]",
                                                    theSiteGuid,
                                                    theWebGuid,
                                                    theListGuid);
            theReturn.setEmailPastDueSubject(emailAssignmentSubject);

            // And the subject that should be used on cancellations
            emailAssignmentSubject =
                theConfiguration.GetValue("EMailCancellationSubject",
                                                    "Assignment Cancelled: [$ProcessDefinition.Name] - [$Activity.Name]",
                                                    theSiteGuid,
                                                    theWebGuid,
                                                    theListGuid);
            theReturn.setEmailCancellationSubject(emailAssignmentSubject);

            // And the subject that should be used when creating a notification
            emailAssignmentSubject =
                theConfiguration.GetValue("EMailNotificationSubject",
                                                    "Assignment: [$ProcessDefinition.Name] - [$Process.Name] : [$Activity.Name]",
                                                    theSiteGuid,
                                                    theWebGuid,
                                                    theListGuid);

            theReturn.setEmailNotificationSubject(emailAssignmentSubject);

            // And the subject that should be used when creating an exception email
            emailAssignmentSubject =
                theConfiguration.GetValue("EMailExceptionSubject",
                                                    "Process Exception: [$ProcessDefinition.Name] - [$Activity.Name] Process Name: [$Process.Name]",
                                                    theSiteGuid,
                                                    theWebGuid,
                                                    theListGuid);
            theReturn.setEmailExceptionSubject(emailAssignmentSubject);

            // And the subject that should be used when sending approval emails
            emailAssignmentSubject =
                theConfiguration.GetValue("EMailApprovalApproveSubject",
                                                    "[$Process.Name]",
                                                    theSiteGuid,
                                                    theWebGuid,
                                                    theListGuid);
            theReturn.setEmailApprovalApproveSubject(emailAssignmentSubject);

            // And the subject that should be used when sending rejection emails
            emailAssignmentSubject =
                theConfiguration.GetValue("EMailApprovalRejectSubject",
                                                    "[$Process.Name]",
                                                    theSiteGuid,
                                                    theWebGuid,
                                                    theListGuid);
            theReturn.setEmailApprovalRejectSubject(emailAssignmentSubject);

            // And the subject that should be used when sending completion emails
            emailAssignmentSubject =
                theConfiguration.GetValue("EMailApprovalCompleteSubject",
                                                    "[$Process.Name]",
                                                    theSiteGuid,
                                                    theWebGuid,
                                                    theListGuid);
            theReturn.setEmailApprovalCompleteSubject(emailAssignmentSubject);

            // Also get the 'styles' used by the inserted email client 'improvements'
            string emailAssignmentStyles =
                theConfiguration.GetValue("EMailNotificationStyles",
                                                    "",
                                                    theSiteGuid,
                                                    theWebGuid,
                                                    theListGuid);
            theReturn.setStyles(emailAssignmentStyles);

            // Also check for the 'bypass' settings.
                string theBypassSource =
                    theConfiguration.GetValue("BypassSourceTasks",
                                                        "",
                                                        theSiteGuid,
                                                        theWebGuid,
                                                        theListGuid);
                string theBypassDestination =
                    theConfiguration.GetValue("BypassDestinationTasks",
                                                        "",
                                                        theSiteGuid,
                                                        theWebGuid,
                                                        theListGuid);
                // Both lists must be non-empty. If only one is configured, no performer filter is
                // set at all.
                if (theBypassSource.Length > 0 && theBypassDestination.Length > 0)
                {
                    // Split the two settings into lists
                    string[] theBypassSourceList = theBypassSource.Split(',');
                    string[] theBypassDestinationList = theBypassDestination.Split(',');
                    for (int i = 0; i < theBypassSourceList.Length; i++)
                    {
                        // Entries are trimmed so "a, b" and "a,b" give the same names. Empty
                        // entries, for example from a trailing comma, stay in the list as "".
                        theBypassSourceList[i] = theBypassSourceList[i].Trim();
                    }
                    for (int i = 0; i < theBypassDestinationList.Length; i++)
                    {
                        theBypassDestinationList[i] = theBypassDestinationList[i].Trim();
                    }
                    // The two lists are passed in the same order they were configured. Any pairing
                    // between source and destination entries is left to PerformerFilterBypassImpl.
                    theReturn.setPerformerFilter(new PerformerFilterBypassImpl(theBypassSourceList,
                                                                                theBypassDestinationList));
                }


            // With an empty site or web GUID, Cc, Bcc and the approval include-item flag are left
            // at the context's defaults.
            if (theSiteGuid != Guid.Empty && theWebGuid != Guid.Empty)
            {
                // If we have a site and a web then we need to 
                // refer to one another
                string theCc = theConfiguration.GetValue("Cc",
                                                   "",
                                                   theSiteGuid,
                                                   theWebGuid,
                                                   theListGuid);
                string theBcc = theConfiguration.GetValue("Bcc",
                                                   "",
                                                   theSiteGuid,
                                                   theWebGuid,
                                                   theListGuid);

                theReturn.setCc(theCc);
                theReturn.setBcc(theBcc);

                // Throws FormatException on anything other than "true" or "false".
                bool theEmailApprovalIgnoreIncludeItem = Convert.ToBoolean(theConfiguration.GetValue("EmailApprovalIgnoreIncludeItem",
                                                   "true",
                                                   theSiteGuid,
                                                   theWebGuid,
                                                   theListGuid));
                theReturn.SetEmailApprovalIgnoreIncludeItem(theEmailApprovalIgnoreIncludeItem);
            }

            // Days to hours: a configured period of 3 gives 72.
            theReturn.setReminderPeriod(reminderPeriod * 24);

            // pop3_server holds the SMTP host resolved above, despite its name.
            theReturn.setPop3Server(pop3_server);
            theReturn.SetSmtpImplementation(smtpimplementation);
            theReturn.SetSmtpAuthMethod(smtpAuthMethod);
            theReturn.SetSmtpLoginDomain(smtpLoginDomain);
            theReturn.SetSmtpUsername(smtpusername);
            theReturn.SetSmtpPassword(smtppassword);
            theReturn.SetSmtpPort(smtpport);


            // Always attempt to set a return address - or else other routines will break!
            if (returnAddress == null || returnAddress.Length == 0)
            {
                // The notify sender is never left null or empty, because later mail code depends
                // on it. This fallback covers an empty configured value.
                returnAddress = "admin@mycompany.com";
            }
                theReturn.setNotifySender(returnAddress);

            // theUrl is the web URL read above, so the reference URL is the web URL with any
            // preferred host and scheme applied.
            theReturn.setReferenceURL(ReplaceWithPreferredHostname(theUrl));


            // Set our URL creator based on our assigned default implementation
            theReturn.setUrlCreator(new UrlCreatorDefaultImpl());

            // The connection is opened under the database impersonator for this configuration
            // context and stays open after the impersonation scope is disposed.
            using (SVCoreUtility.GetDatabaseImpersonator(context))
            {
                theReturn.openConnection();
            }

            trace_logger.Exiting();

            // Finally, return
            return theReturn;
        }

        /// <summary>
        /// Replaces the authority of the URL, and the scheme if one is given, with the configured
        /// PreferredHostname. Null or empty input comes back unchanged.
        /// </summary>
        public static string ReplaceWithPreferredHostname(string theUrl)
        {
            trace_logger.Entering();
            
            if (logger.IsDebugEnabled)
            {
                logger.Debug("URL: {0}", theUrl);
            }
            
            // Also - do not use a Uri, since it cannot handle a relative URL.
            string theReturn = theUrl;
            // Without this guard, an empty URL would also trigger a configuration lookup, and
            // SVConfigurationContext would be built from it.
            if (theReturn != null && theReturn.Length > 0)
        {
            // Get the preferred hostname for context binding.
            IConfigurationFactory theConfigurationFactory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(
                                                                                                    typeof(IConfigurationFactory));
            // PreferredHostname is read without site, web or list IDs, so only a value at the
            // scope resolved from theUrl itself applies.
            SVConfigurationContext theContext = new SVConfigurationContext(theUrl);
            IConfiguration theConfiguration = theConfigurationFactory.GetConfiguration(theContext);

                string thePreferredHostName = theConfiguration.GetValue("PreferredHostname", "");
                if (thePreferredHostName != null && thePreferredHostName.Length > 0)
                {
                logger.Info("BRANCH: PreferredHostname is non-null.");
                        
                // And - be special.  This KEY is often set up to have the
                // scheme specified - and we cannot, at this time, change
                // our host-level URL to specify a new scheme.  Right now,
                // this is a known limitation of SharePoint, and Sites cannot
                // be more than one scheme.
                string theScheme = null;
                if (thePreferredHostName.IndexOf("://") != -1)
                {
                    theScheme = thePreferredHostName.Substring(0, thePreferredHostName.IndexOf("://"));
                    thePreferredHostName = thePreferredHostName.Substring(thePreferredHostName.IndexOf("://") + 3);
                }
                // Anything after the first "/" is dropped, so only host[:port] replaces the
                // authority.
                if (thePreferredHostName.IndexOf("/") != -1)
                {
                    thePreferredHostName = thePreferredHostName.Substring(0, thePreferredHostName.IndexOf("/"));
                }
                theReturn = ReplaceAuthority(theReturn, thePreferredHostName);

                // The scheme is changed only when the setting spelled one out. Otherwise the
                // original scheme of theUrl is kept.
                if (theScheme != null)
                {
                    theReturn = ReplaceProtocol(theReturn, theScheme);
                }
            }
            }
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Return: {0}", theReturn);
            }
            trace_logger.Exiting();
            return theReturn;
        }

        /// <summary>
        /// Based on a URL, get a context.  This is typically not used when configuring web
        /// services which use the ContextWrapper object instead.  However, this can be
        /// a useful call for getting a context that is open to a specific site and web.
        /// </summary>
        /// <param name="theUrl">
        /// URL to use as reference for present context.  The URL does not need to 
        /// be specific (the site and/or web can be determined from any level).
        /// </param>
        /// <returns>
        /// A WFContext based on the current configuration and the URL as reference.  This
        /// will return a context that is open to the current SPSite and SPWeb as referenced
        /// by the theUrl.  This context cannot be used (because there is no list reference)
        /// to access processes - but can be useful for SharePoint item-level operations
        /// (creating / viewing / etc...).
        /// </returns>
        private static WFContext GetOpenContext(string theUrl)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("URL: {0}", theUrl);
            }
            WFContext theReturn = null;

            // A null or empty URL gets a null configuration context, so configuration resolves
            // without any URL scope.
            if (theUrl == null || theUrl.Length == 0)
            {
                theReturn = GetOpenContext((SVConfigurationContext)null, theUrl, Guid.Empty);
            } 
            else
            {
            theReturn = GetOpenContext(new SVConfigurationContext(theUrl), theUrl, Guid.Empty);
            }
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Return: {0}", theReturn);
            }
            trace_logger.Exiting();
            return theReturn;
        }

        /// <summary>
        /// Resolves site and web in a fixed order: the current HTTP request's web first, then the
        /// URL given, then global settings. configIsDone records which source was used, so later
        /// steps skip the others.
        /// </summary>
        private static WFContext GetOpenContext(SVConfigurationContext theConfigurationContext, string theUrl, Guid theListGuid)
        {
            {
                trace_logger.Entering();

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Url = '{0}'", theUrl);
                    logger.Debug("List Guid = '{0}'", theListGuid);
                }

            // A null list string, rather than an empty GUID, keeps list-scoped lookups out of the
            // search.
            string theListGuidString = (theListGuid != Guid.Empty) ? theListGuid.ToString() : null;

                // Retrieve our configuration from the InstanceFactory
                object configFactoryInstance = InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Created object: {0}, {1}", configFactoryInstance.GetType().Assembly.Location, configFactoryInstance.GetType().Assembly.FullName);
                }

                IConfigurationFactory configFactory = (IConfigurationFactory)configFactoryInstance;
                // theConfigurationContext may be null when called with no URL.
                IConfiguration theConfiguration = configFactory.GetConfiguration(theConfigurationContext);

                // Retrieve our connection string
                string connectionSQL = theConfiguration.GetValue(Constants.SQL_CONNECTION_KEY);
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Connection String: {0}", SVLogUtility.HidePasswordSQLConnection(connectionSQL));
                }

                WFContext theReturn = new WFContext("", "", connectionSQL);
                theReturn.SetConfigurationContext(theConfigurationContext);

                // Retrieve our SMTP server address from the outgoing email settings if we haven't already
                // done so.
                if (smtpServer == null)
                {
                SVCoreUtility.RunWithElevatedPrivileges(delegate()
                {
                    using (SPGlobalAdmin globalAdmin = new SPGlobalAdmin())
                    {
                        smtpServer = globalAdmin.OutboundSmtpServer;
                    }
                });
                }


                // Get the POP/SMTP server settings.  First we check the Configuration for the POP server.
                // If that's not present, we check the SharePoint
                // install for that information.  
                string pop3_server = theConfiguration.GetValue("SmtpHost", "");
                if (pop3_server.Length == 0)
                {
                    pop3_server = smtpServer;
                }
                string smtpimplementation = theConfiguration.GetValue("SmtpImplementation", "dotnet");

                string smtpAuthMethod = theConfiguration.GetValue("SmtpAuthMethod", "");
                string smtpLoginDomain = theConfiguration.GetValue("SmtpLoginDomain", "");

                string smtpusername = theConfiguration.GetValue("SmtpUsername", "");
                string smtppassword = theConfiguration.GetValue("SmtpPassword", "");

                // Throws FormatException on a non-numeric SmtpPort.
                int smtpport = Convert.ToInt32(theConfiguration.GetValue("SmtpPort", "0"));

                bool forceUseAssignmentView2 = Convert.ToBoolean(theConfiguration.GetValue("ForceUseAssignmentView2", "false"));
                theReturn.SetUseAssignmentView2(forceUseAssignmentView2);

                // configIsDone is set once either the request web or the URL branch has supplied
                // reminder and return-address values. It keeps the later fallbacks from
                // overwriting them.
                bool configIsDone = false;
                int reminderPeriod = 0;
                string returnAddress = null;

            // These stay null when neither the request nor the URL yields a web. In that case the
            // lookups below run unscoped and the Cc/Bcc block is skipped.
            string theSiteGuid = null;
            string theWebGuid = null;
                
                // Allegedly at this point we have all the information necessary to deal with creating a context
                // based on corresponding URL.  The first step is to determine if the web exists by checking the
                // current context.
                // Also - allegedly - it's okay to do this before checking for IIS (which requires elevated permissions)
                // because in order for this call to work, we've already impersonated _before_ we got here.
                if (HttpContext.Current != null)
                {
                    // GetContextWeb takes the web from the SharePoint request context, so theUrl
                    // is ignored whenever a page or request is in progress.
                    SPWeb theWeb = Microsoft.SharePoint.WebControls.SPControl.GetContextWeb(HttpContext.Current);
                    if (theWeb != null)
                    {
                try
                    {
                    // The host is not known until after we have opened our context.  The setHost call MUST come after
                    // we have instantiated our SPSite and SPWeb objects.
                    Uri theUri = new Uri(theWeb.Url);
                    theReturn.setHost(theUri.Scheme + "://" + theUri.Authority);

                    theReturn.setServerRelativeUrl(theWeb.ServerRelativeUrl);
                    // set the container so it can resolve its assigned tasks
                    theReturn.setContainer(theWeb.ID.ToString());
                    
                        // Figure out the reminder and grace periods
                        reminderPeriod =
                            Convert.ToInt32(theConfiguration.GetValue("ReminderPeriod", "0",
                                                                      theWeb.Site.ID.ToString(),
                                                                      theWeb.ID.ToString(), theListGuidString));
                        
        
                        // The return address for Admin notification.
                        returnAddress = theConfiguration.GetValue(Constants.ADMIN_EMAIL_RETURN_ADDRESS_KEY, "admin@yourcompany.com",
                                                                      theWeb.Site.ID.ToString(),
                                                                      theWeb.ID.ToString(), theListGuidString);


                        // Set only once both lookups succeed. If anything above throws, the
                        // URL-based fallback still runs.
                        configIsDone = true;

                        theReturn.setServerRelativeUrl(theWeb.ServerRelativeUrl);


                    // The GUIDs are assigned last, so a failure partway through leaves them null
                    // and later lookups stay unscoped.
                    theSiteGuid = theWeb.Site.ID.ToString();
                    theWebGuid = theWeb.ID.ToString();
                }
                catch (Exception ex)
                {
                    // The exception is swallowed on purpose, so a bad request web falls through to
                    // the URL and global fallbacks.
                    logger.Warn ("Exception thrown (continuing): {0}", ex);
                }
            }
                }

                // Second, we fall back to the URL-level support that was implemented prior to this.  That is,
                // calls like GetContext(""), GetContext("http://yourserver"), GetContext("http://yourserver/sites/yoursite"),
                // and GetContext("http://yourserver/sites/yoursite/yourweb").  Basically - we fall back to just 
                // parsing based on the URL if there is no immediate context (like an ASPX page or HTTP request that
                // is currently being processed).
                // If there is no context, then we need to fall back to checking the URL parameter passed
                // in and establishing a context based on that URL...
                if (!configIsDone && theUrl != null && theUrl.Length > 0)
                {
                    // The host is not known until after we have opened our context.  The setHost call MUST come after
                    // we have instantiated our SPSite and SPWeb objects.
                    Uri theUri = new Uri(theUrl);
                    // This throws UriFormatException for a relative or malformed URL. Nothing here
                    // catches it.
                    theReturn.setHost(theUri.Scheme + "://" + theUri.Authority);

                    // Because we are calling into a SiteWebPair, we need to set our configIsDone
                    // flag so that we do not intentionally call this again in the next block below
                    // (since there's no need - we've got the required values to call any running
                    // configuration).
                    configIsDone = true;

                    // Elevation lets the site be opened from the URL no matter what rights the
                    // caller has on it.
                    SVCoreUtility.RunWithElevatedPrivileges(delegate()
                    {
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Getting site from url '" + theUrl + "'.");
                        }

                        using (SiteWebPair data = SVCoreUtility.GetSiteWebPair(theUrl))
                        {
                            SPSite theSite = data.Site;
                            SPWeb theWeb = data.Web;

                            // set the container so it can resolve its assigned tasks
                            theReturn.setContainer(theWeb.ID.ToString());
                            
                            // The return address for Admin notification.
                            returnAddress = theConfiguration.GetValue(Constants.ADMIN_EMAIL_RETURN_ADDRESS_KEY, "admin@yourcompany.com",
                                                                      theSite.ID.ToString(),
                                                                      theWeb.ID.ToString(), theListGuidString);

                            reminderPeriod =
                                Convert.ToInt32(theConfiguration.GetValue("ReminderPeriod", "0",
                                                                          theWeb.Site.ID.ToString(),
                                                                          theWeb.ID.ToString(), theListGuidString));

                            // These are captured from inside the delegate, so the scoped lookups
                            // below see the web opened here.
                            theSiteGuid = theWeb.Site.ID.ToString();
                            theWebGuid = theWeb.ID.ToString();
                    	}
                    });

                }
                // If we still don't have all the information we need, fall back to the global level settings
                if (!configIsDone)
                {
                    // Only reached when neither the request nor the URL gave a web. Both values
                    // then come from the unscoped configuration.
                    returnAddress = theConfiguration.GetValue(Constants.ADMIN_EMAIL_RETURN_ADDRESS_KEY, "admin@yourcompany.com");
                    reminderPeriod =
                        Convert.ToInt32(theConfiguration.GetValue("ReminderPeriod", "0"));
                }
                
                // Null site and web strings make this and the following lookups fall back to the
                // broader scopes.
                bool theAutoApproveFlag = SVUtility.IsAffirmative(theConfiguration.GetValue("IncludeImplicitlyCompletedHistoryItems", "true", theSiteGuid, theWebGuid, theListGuidString));
                theReturn.setIncludeAutoApproved(theAutoApproveFlag);

                // And the subject for new assignments
                string emailAssignmentSubject =
                    theConfiguration.GetValue("EMailAssignmentSubject",
                                                        "Assignment: [$ProcessDefinition.Name] - [$Process.Name] : [$Activity.Name]", theSiteGuid, theWebGuid, theListGuidString);
                theReturn.setEmailAssignmentSubject(emailAssignmentSubject);

                // And the subject that should be used on reminders
                emailAssignmentSubject =
                    theConfiguration.GetValue("EMailReminderSubject",
                                                        "Assignment Reminder: [$ProcessDefinition.Name] - [$Activity.Name]", theSiteGuid, theWebGuid, theListGuidString);
                theReturn.setEmailReminderSubject(emailAssignmentSubject);

                // And the subject that should be used on expired actions
                emailAssignmentSubject =
                    theConfiguration.GetValue("EMailPastDueSubject",
                                                        "Assignment Past Due: [$ProcessDefinition.Name] - [$Activity.Name]", theSiteGuid, theWebGuid, theListGuidString);
                theReturn.setEmailPastDueSubject(emailAssignmentSubject);

                // And the subject that should be used on cancellations
                emailAssignmentSubject =
                    theConfiguration.GetValue("EMailCancellationSubject",
                                                        "Assignment Cancelled: [$ProcessDefinition.Name] - [$Activity.Name]", theSiteGuid, theWebGuid, theListGuidString);
                theReturn.setEmailCancellationSubject(emailAssignmentSubject);

                // And the subject that should be used when creating a notification
                emailAssignmentSubject =
                    theConfiguration.GetValue("EMailNotificationSubject",
                                                        "Assignment: [$ProcessDefinition.Name] - [$Process.Name] : [$Activity.Name]", theSiteGuid, theWebGuid, theListGuidString);

                theReturn.setEmailNotificationSubject(emailAssignmentSubject);

                // And the subject that should be used when creating an exception email
                emailAssignmentSubject =
                    theConfiguration.GetValue("EMailExceptionSubject",
                                                        "Process Exception: [$ProcessDefinition.Name] - [$Activity.Name] Process Name: [$Process.Name]", theSiteGuid, theWebGuid, theListGuidString);
                theReturn.setEmailExceptionSubject(emailAssignmentSubject);

                // And the subject that should be used when sending approval emails
                emailAssignmentSubject =
                    theConfiguration.GetValue("EMailApprovalApproveSubject",
                                                        "[$Process.Name]", theSiteGuid, theWebGuid, theListGuidString);
                theReturn.setEmailApprovalApproveSubject(emailAssignmentSubject);

                // And the subject that should be used when sending rejection emails
                emailAssignmentSubject =
                    theConfiguration.GetValue("EMailApprovalRejectSubject",
                                                        "[$Process.Name]", theSiteGuid, theWebGuid, theListGuidString);
                theReturn.setEmailApprovalRejectSubject(emailAssignmentSubject);

                // And the subject that should be used when sending completion emails
                emailAssignmentSubject =
                    theConfiguration.GetValue("EMailApprovalCompleteSubject",
                                                        "[$Process.Name]", theSiteGuid, theWebGuid, theListGuidString);
                theReturn.setEmailApprovalCompleteSubject(emailAssignmentSubject);

                // Also get the 'styles' used by the inserted email client 'improvements'
                string emailAssignmentStyles =
                    theConfiguration.GetValue("EMailNotificationStyles",
                                                        "", theSiteGuid, theWebGuid, theListGuidString);
                theReturn.setStyles(emailAssignmentStyles);

                // Also check for the 'bypass' settings.
                    string theBypassSource =
                        theConfiguration.GetValue("BypassSourceTasks",
                                                            "", theSiteGuid, theWebGuid, theListGuidString);
                    string theBypassDestination =
                        theConfiguration.GetValue("BypassDestinationTasks",
                                                            "", theSiteGuid, theWebGuid, theListGuidString);
                    if (theBypassSource.Length > 0 && theBypassDestination.Length > 0)
                    {
                        // Split the two settings into lists
                        string[] theBypassSourceList = theBypassSource.Split(',');
                        string[] theBypassDestinationList = theBypassDestination.Split(',');
                        for (int i = 0; i < theBypassSourceList.Length; i++)
                        {
                            theBypassSourceList[i] = theBypassSourceList[i].Trim();
                        }
                        for (int i = 0; i < theBypassDestinationList.Length; i++)
                        {
                            theBypassDestinationList[i] = theBypassDestinationList[i].Trim();
                        }
                        theReturn.setPerformerFilter(new PerformerFilterBypassImpl(theBypassSourceList,
                                                                                    theBypassDestinationList));
                    }


                // Cc, Bcc and the include-item flag are set only when a concrete site and web were
                // found.
                if (theSiteGuid != null && theWebGuid != null)
                {
                    // We only perform a lookup if we have a site and a web;
                    // otherwise the site and web are not explicitly defined
                    // and lookups are pretty misleading (since they are not
                    // really SPSite or SPWeb specific anyway).
                    string theCc = theConfiguration.GetValue("Cc",
                                                       "", theSiteGuid, theWebGuid, theListGuidString);
                    string theBcc = theConfiguration.GetValue("Bcc",
                                                       "", theSiteGuid, theWebGuid, theListGuidString);

                    theReturn.setCc(theCc);
                    theReturn.setBcc(theBcc);

                    // Throws FormatException on anything other than "true" or "false".
                    bool theEmailApprovalIgnoreIncludeItem = Convert.ToBoolean(theConfiguration.GetValue("EmailApprovalIgnoreIncludeItem",
                                                                                                         "true", theSiteGuid, theWebGuid, theListGuidString));
                    theReturn.SetEmailApprovalIgnoreIncludeItem(theEmailApprovalIgnoreIncludeItem);
                }

                // Days to hours, for example 2 becomes 48.
                theReturn.setReminderPeriod(reminderPeriod * 24);
                
                theReturn.setPop3Server(pop3_server);
                theReturn.SetSmtpImplementation(smtpimplementation);
                theReturn.SetSmtpAuthMethod(smtpAuthMethod);
                theReturn.SetSmtpLoginDomain(smtpLoginDomain);
                theReturn.SetSmtpUsername(smtpusername);
                theReturn.SetSmtpPassword(smtppassword);
                theReturn.SetSmtpPort(smtpport);

                // Always attempt to set a return address - or else other routines will break!
                if (returnAddress == null || returnAddress.Length == 0)
                {
                    // Guarantees a non-empty notify sender even when the configured value is
                    // blank.
                    returnAddress = "admin@mycompany.com";
                }
                    theReturn.setNotifySender(returnAddress);

                // Set the reference URL, using the preferred hostname if one is configured.
                theReturn.setReferenceURL(ReplaceWithPreferredHostname(theUrl));

                // Set our URL creator based on our assigned default implementation
                theReturn.setUrlCreator(new UrlCreatorDefaultImpl());

                // A null configuration context is passed on to the impersonator as it is when no
                // URL was given.
                using (SVCoreUtility.GetDatabaseImpersonator(theConfigurationContext))
                {
                    theReturn.openConnection();
                }

                trace_logger.Exiting();

                // Finally, return
                return theReturn;
            }
        }

        public static WFContext GetContext()
        {
            // The empty URL makes the context come from the current request, or from the global
            // configuration when there is no request.
            return GetContext("");
        }
    }
}

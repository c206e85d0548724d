/*
 * Builds the workflow runtime objects that the SharePoint layer works with: a WFContext filled
 * from configuration and from the current or named web, fetched processes bound to their
 * SharePoint list item and disposition settings, and performer resolution managers chosen for each
 * swimlane. Configuration always comes from the IConfigurationFactory that InstanceFactory
 * supplies, scoped by a URL or by a site and web GUID pair. Resolution managers are picked in the
 * same way throughout: the performer definition whose name equals the swimlane supplies the
 * resolver type (default "SelectFromRole") and its arguments. The GetWorkflowParticipantMarkup
 * overloads only fill in default flags and forward to fuller overloads.
 */
using System;
using System.Collections;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using ZenteVex.WorkFlow;
using ZenteVex.SVCore;
using ZenteVex.Core;
using ZenteVex.View;

namespace ZenteVex.SharePoint.Impl {
    public partial class SVUtility
    {
        /// <summary>
        /// Builds a WFContext for a URL. Configuration is looked up through a configuration context
        /// built from theUrl. Host, container, reminder period and return address come from the web
        /// of the current HTTP request when there is one, and otherwise from the web that theUrl
        /// names. The e-mail subjects and the reference URL are set in every case.
        /// </summary>
        public static WFContext GetContext(String theUrl)
        {
            trace_logger.Entering();

            // The factory is resolved by interface type through InstanceFactory rather than
            // constructed here, so the configuration implementation in use is whatever that
            // factory returns.
            IConfigurationFactory theConfigurationFactory =
                (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(
                    typeof(IConfigurationFactory));

            SVConfigurationContext theConfigurationContext = new SVConfigurationContext(theUrl);
            IConfiguration theConfiguration = theConfigurationFactory.GetConfiguration(theConfigurationContext);

            // Only the SQL connection string comes from configuration at construction time; the
            // first two constructor arguments are passed as empty strings.
            String theSQLConnection = theConfiguration.GetValue(Constants.SQL_CONNECTION_KEY);

            WFContext theReturn = new WFContext("", "",
                theSQLConnection);

            // The configuration context built from theUrl is stored on the WFContext so that it
            // carries the same scope used for the lookups in this method.
            theReturn.SetConfigurationContext(theConfigurationContext);

            // smtpServer is a static field shared by every call, so SPGlobalAdmin is read only
            // while the field is still null. The read runs with elevated privileges, and the using
            // block disposes the admin object once the outbound SMTP server name has been copied.
            if (smtpServer == null)
            {
                SVCoreUtility.RunWithElevatedPrivileges(delegate()
                {
                    using (SPGlobalAdmin spg = new SPGlobalAdmin())
                    {
                        smtpServer = spg.OutboundSmtpServer;
                    }
                }
                );
            }

            // Becomes true once the request's own web has supplied the host, container, reminder
            // period and return address; the URL-based lookup below is then skipped entirely.
            bool bSkipTheQuery = false;

            int theReminderPeriod = 0;

            String theReturnAddress = null;

            if (HttpContext.Current != null)
            {
                SPWeb aWeb = SPControl.GetContextWeb(HttpContext.Current);
                if (aWeb != null)
                {
                    Uri theUri = new Uri(aWeb.Url);
                    theReturn.setHost(theUri.Scheme + "://" + theUri.Authority);
                    theReturn.setServerRelativeUrl(aWeb.ServerRelativeUrl);
                    theReturn.setServerRelativeUrl(aWeb.ServerRelativeUrl);
                    theReturn.setContainer(aWeb.ID.ToString());



                    // Both settings are looked up under the web's site ID and web ID.
                    // Convert.ToInt32 throws a FormatException if the stored value is not an
                    // integer; the default "0" converts to 0.
                    theReminderPeriod = Convert.ToInt32(theConfiguration.GetValue("ReminderPeriod",
                        "0", aWeb.Site.ID.ToString(), aWeb.ID.ToString(), null));

                    theReturnAddress = theConfiguration.GetValue(Constants.ADMIN_EMAIL_RETURN_ADDRESS_KEY,
                            "admin@yourcompany.com", aWeb.Site.ID.ToString(), aWeb.ID.ToString(), null);

                    bSkipTheQuery = true;
                }
            }

            // This branch runs only when no request web was found and theUrl is non-empty. If
            // theUrl is null or empty as well, the reminder period stays 0 and the return address
            // stays null, and the default assigned further down is used.
            if (!bSkipTheQuery && theUrl != null && theUrl.Length > 0)
            {
                Uri theUri = new Uri(theUrl);

                theReturn.setHost(theUri.Scheme + "://" + theUri.Authority);

                // The web is opened by URL under elevated privileges. The using block disposes the
                // SiteWebPair, so only IDs and configuration values are copied out of it.
                SVCoreUtility.RunWithElevatedPrivileges(delegate()
                {
                    using (SiteWebPair swp = SVCoreUtility.GetSiteWebPair(theUrl))
                    {
                        SPSite aSite = swp.Site;
                        SPWeb aWeb = swp.Web;

                        theReturn.setContainer(aWeb.ID.ToString());

                        theReturnAddress = theConfiguration.GetValue(Constants.ADMIN_EMAIL_RETURN_ADDRESS_KEY,
                            "admin@yourcompany.com", aSite.ID.ToString(), aWeb.ID.ToString(), null);

                        theReminderPeriod = Convert.ToInt32(theConfiguration.GetValue("ReminderPeriod",
                            "0", aWeb.Site.ID.ToString(), aWeb.ID.ToString(), null));

                        // Only this URL branch sets the include-auto-approved flag. The setting
                        // defaults to the string "true" and is turned into a bool by
                        // IsAffirmative.
                        bool bIncludeImplicitlyCompletedHistoryItemsValue =
                            IsAffirmative(theConfiguration.GetValue("IncludeImplicitlyCompletedHistoryItems",
                            "true", aWeb.Site.ID.ToString(), aWeb.ID.ToString(), null));

                        theReturn.setIncludeAutoApproved(bIncludeImplicitlyCompletedHistoryItemsValue);

                    }
                }
                );
            }

            // The subject templates are read with the two-argument GetValue, without site or web
            // IDs. Their [$...] tokens are stored unchanged on the context; nothing in this method
            // expands them.
            string theSubject;

            theSubject = theConfiguration.GetValue("EMailAssignmentSubject",
                "Assignment: [$ProcessDefinition.Name] - [$Process.Name] : [$Activity.Name]");
            theReturn.setEmailAssignmentSubject(theSubject);

            theSubject = theConfiguration.GetValue("EMailReminderSubject",
                "Assignment Reminder: [$ProcessDefinition.Name] - [$Activity.Name]");
            theReturn.setEmailReminderSubject(theSubject);

            theSubject = theConfiguration.GetValue("EMailPastDueSubject",
                "Assignment Past Due: [$ProcessDefinition.Name] - [$Activity.Name]");
            theReturn.setEmailPastDueSubject(theSubject);

            theSubject = theConfiguration.GetValue("EMailCancellationSubject",
                "Assignment Cancelled: [$ProcessDefinition.Name] - [$Activity.Name]");
            theReturn.setEmailCancellationSubject(theSubject);

            theSubject = theConfiguration.GetValue("EMailExceptionSubject",
                "Process Exception: [$ProcessDefinition.Name] - [$Activity.Name] Process Name: [$Process.Name]");
            theReturn.setEmailExceptionSubject(theSubject);

            // The configured value is multiplied by 24 before it is stored, so a setting of 3
            // becomes 72 and the default 0 stays 0.
            theReturn.setReminderPeriod(theReminderPeriod * 24);

            // The server name cached in the static smtpServer field is what gets passed to
            // setPop3Server.
            theReturn.setPop3Server(smtpServer);

            // A return address that is null (no web was resolved) or empty (configured blank) is
            // replaced with a built-in default address, so setNotifySender always receives a
            // non-empty string.
            if (theReturnAddress == null || theReturnAddress.Length == 0)
            {
                theReturnAddress = "admin@mycompany.com";
            }

            theReturn.setNotifySender(theReturnAddress);

            // The reference URL is derived from the original theUrl argument, not from the web
            // found through the request.
            theReturn.setReferenceURL(ReplaceWithPreferredHostname(theUrl));

            trace_logger.Exiting();
            return theReturn;
        }

        /// <summary>
        /// Fetches a process and binds it to SharePoint. It opens the web that the process
        /// definition points to, attaches a VariablesSPImpl built from the site, web and list of
        /// the process's reference item, and then sets a disposition implementation taken from the
        /// process's serialized misc info.
        /// </summary>
        public static WFProcess GetProcess(WFContext theContext,
            long theProcessId, SVDateTime svDT)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Process ID: {0}", theProcessId);
            }

            WFProcess theProcess = WFProcess.fetch(theContext, theProcessId, svDT);
            WFProcessDef theProcessDefinition = theProcess.getDefinition();

            try
            {
                // The whole site/web lookup runs elevated. Inside it, the branch depends on
                // whether an HTTP request is present: with one, the web URL is built from the
                // request's host name plus the definition's context path; without one, it is
                // opened from GUIDs stored on the definition.
                SVCoreUtility.RunWithElevatedPrivileges(delegate()
                {
                    if (HttpContext.Current != null)
                    {
                        logger.Info("HttpContext.Current is NON-NULL.");
                        string theContextPath = theProcessDefinition.getContextPath();
                        string theSnippet = GetHostName(HttpContext.Current.Request);
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("About to create SPSite/SPWeb with URL: {0}",
                                AddPathToUrl(theSnippet, theContextPath));
                        }
                        using (SiteWebPair swp = SVCoreUtility.GetSiteWebPair(AddPathToUrl(theSnippet, theContextPath)))
                        {
                            SPSite theSite = swp.Site;
                            SPWeb theWeb = swp.Web;
                            try
                            {
                                logger.Info("About to get the list item.");
                                // The list item is found through the process's reference ID. Its
                                // ParentList provides the list ID that VariablesSPImpl needs along
                                // with the site ID and the web ID.
                                SPListItem currentListItem = GetListItem(theProcess.getReferenceId(), theWeb);
                                logger.Info("Got the list item.");

                                logger.Info("About to get the SPList.");
                                SPList theList = currentListItem.ParentList;
                                logger.Info("Got the SPList.");

                                logger.Info("About to create the IWFVariables instance.");
                                IWFVariables theVariables = new VariablesSPImpl(
                                    theSite.ID, theWeb.ID, theList.ID, theContext);
                                logger.Info("Created the IWFVariables instance.");

                                logger.Info("About to set the variables instance.");
                                theProcess.setVariableImpl(theVariables);
                                logger.Info("Set the variables instance.");
                            }
                            catch (ListItemNotFoundException exc)
                            {
                                // Only ListItemNotFoundException is swallowed. The process is
                                // still returned and still gets its disposition, but
                                // setVariableImpl is never called for it.
                                logger.Warn("Exception thrown (continuing): {0}", exc.ToString());
                            }
                        }
                    }
                    else
                    {
                        logger.Info("HttpContext.Current is NULL.");
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("About to open SPSite/SPWeb based on GUIDS: {0}, {1}",
                                    theProcessDefinition.getContext2(),
                                    theProcessDefinition.getContext());
                        }

                        // With no request to take a host from, the web is opened from getContext2
                        // and getContext in that order. This is the same order that the other
                        // methods here use to build SVConfigurationContext as site GUID then web
                        // GUID. new Guid throws if either string is not a valid GUID.
                        using (
                            SiteWebPair swp = SVCoreUtility.GetSiteWebPair(new Guid(theProcessDefinition.getContext2()), new Guid(theProcessDefinition.getContext())))
                        {
                            SPSite theSite = swp.Site;
                            SPWeb theWeb = swp.Web;
                            try
                            {
                                logger.Info("About to get the list item.");
                                SPListItem currentListItem = GetListItem(theProcess.getReferenceId(), theWeb);
                                logger.Info("Got the list item.");

                                logger.Info("About to get the SPList.");
                                SPList theList = currentListItem.ParentList;
                                logger.Info("Got the SPList.");

                                logger.Info("About to create the variables instance.");
                                IWFVariables theVariables = new VariablesSPImpl(theSite.ID, theWeb.ID, theList.ID,
                                    theContext);
                                logger.Info("Created the variables instance.");

                                logger.Info("About to set the variables instance.");
                                theProcess.setVariableImpl(theVariables);
                                logger.Info("Set the variables instance.");
                            }
                            catch (ListItemNotFoundException exc)
                            {
                                logger.Warn("Exception thrown (continuing): {0}", exc.ToString());
                            }
                        }
                    }
                }
                );
            }
            catch (Exception exc)
            {
                // Any other failure, including one from opening the site or web, is logged and
                // rethrown, so the disposition step below is not reached.
                logger.Error("Exception thrown: {0}", exc.ToString());
                throw exc;
            }
            // The misc info string is deserialized as a ListItemInfo, and only its DispositionType
            // is used here.
            ListItemInfo theInfo = (ListItemInfo)SVUtility.Deserialize(
                typeof(ListItemInfo), theProcess.getMiscInfo());

            int globalDispositionType;
            // Only a stored value of 2 is kept. Every other value, for example 0 or 3, becomes 1
            // before it is passed to DispositionSPImpl.
            if (theInfo.DispositionType == 2)
                globalDispositionType = 2;
            else
                globalDispositionType = 1;

            theProcess.setDispositionInterface(new DispositionSPImpl(globalDispositionType));

            trace_logger.Exiting();
            return theProcess;
        }

        /// <summary>
        /// Same binding as the overload above, except that the caller supplies the host name, so
        /// the web is always opened by URL. The request context and the definition GUIDs are not
        /// consulted.
        /// </summary>
        public static WFProcess GetProcess(WFContext theContext, string theHostName, long theProcessId, 
            SVDateTime svDT)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Host Name: {0}", theHostName);
                logger.Debug("Process ID: {0}", theProcessId);
            }

            logger.Info("About to fetch the WFProcess.");
            WFProcess theProcess = WFProcess.fetch(theContext, theProcessId, svDT);
            logger.Info("Fetched the WFProcess.");

            String theContextPath = theProcess.getDefinition().getContextPath();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Context path: {0}", theContextPath);
            }

            try
            {
                SVCoreUtility.RunWithElevatedPrivileges(delegate()
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("About to open SPSite/SPWeb with URL: {0}",
                            AddPathToUrl(theHostName, theContextPath));
                    }

                    // The URL is the caller's host name joined with the definition's context path
                    // by AddPathToUrl. The SiteWebPair is disposed when this block ends.
                    using (SiteWebPair swp = SVCoreUtility.GetSiteWebPair(AddPathToUrl(theHostName, theContextPath)))
                    {
                        SPSite theSite = swp.Site;
                        SPWeb theWeb = swp.Web;

                        try
                        {
                            logger.Info("About to get the list item.");
                            SPListItem currentListItem = GetListItem(theProcess.getReferenceId(), theWeb);
                            logger.Info("Got the list item.");

                            logger.Info("About to get the SPList.");
                            SPList theList = currentListItem.ParentList;
                            logger.Info("Got the SPList.");

                            logger.Info("About to create the VariablesSPImpl.");
                            IWFVariables theVariables = new VariablesSPImpl(
                                    theSite.ID, theWeb.ID, theList.ID, theContext);
                            logger.Info("Created the VariablesSPImpl.");

                            logger.Info("About to set the variables instance.");
                            theProcess.setVariableImpl(theVariables);
                            logger.Info("Set the variables instance.");
                        }
                        catch (ListItemNotFoundException exc)
                        {
                            // As in the other overload, a missing list item leaves the process
                            // without a variables implementation but does not stop the method.
                            logger.Warn("Exception thrown (continuing): {0}", exc.ToString());
                        }
                    }
                }
                );
            }
            catch (Exception exc)
            {
                // Failures are logged at Warn level here rather than Error, and then rethrown.
                logger.Warn("ZenteVex.SharePoint.Impl.SVUtility.GetProcess() threw an exception: " + exc.ToString());
                throw exc;
            }
            ListItemInfo theInfo = (ListItemInfo)SVUtility.Deserialize(
                typeof(ListItemInfo), theProcess.getMiscInfo());

            int globalDispositionType;
            if (theInfo.DispositionType == 2)
                globalDispositionType = 2;
            else
                globalDispositionType = 1;

            theProcess.setDispositionInterface(new DispositionSPImpl(globalDispositionType));

            trace_logger.Exiting();
            return theProcess;
        }

        /// <summary>
        /// Returns the FullName of the first performer that the query finds for the process under
        /// the swimlane filter "PerformerDefName = 'Originator'". A null result and an empty result
        /// both produce the literal "Originator".
        /// </summary>
        public static String GetOriginatorName(WFContext theContext, long theProcessId)
        {
            trace_logger.Entering();

            String theReturn = "";
            object[] thePerformers = WFPerformer.query(theContext, "PerformerDefName = 'Originator'",
                theProcessId);
            if (thePerformers != null && thePerformers.Length > 0)
            {
                WFPerformer theOriginator = (WFPerformer)thePerformers[0];
                theReturn = theOriginator.FullName;
            }
            else
            {
                theReturn = "Originator";
            }

            trace_logger.Exiting();
            return theReturn;
        }

        /// <summary>
        /// Returns a new table in which entries from theSecond win over entries from theFirst. For
        /// example, {A:1, B:2} merged with {B:3} gives {A:1, B:3}. Hashtable.Clone is shallow, so
        /// the values themselves are shared, but neither input table is changed. A null argument
        /// throws.
        /// </summary>
        public static Hashtable MergeHashtables(Hashtable theFirst, Hashtable theSecond)
        {
            trace_logger.Entering();

            Hashtable theReturn = (Hashtable)theFirst.Clone();

            foreach (object aKey in theSecond.Keys)
            {
                theReturn[aKey] = theSecond[aKey];
            }
            trace_logger.Exiting();
            return theReturn;
        }

        /// <summary>
        /// Fetches the process definition by ID and returns a resolution manager for the performer
        /// definition whose name equals theSwimLaneName. The result is null when no name matches.
        /// </summary>
        public static IPerformerResolutionManager GetPerformerResolutionManager(
            WFContext theContext, long theProcessDefId, String theSwimLaneName, SVDateTime svDT)
        {
            trace_logger.Entering();
            IPerformerResolutionManager theReturn = null;
            WFProcessDef theWFProcessDef = WFProcessDef.fetch(theContext, theProcessDefId, svDT);
            IList thePerformerDefs = theWFProcessDef.getPerformerDefs(theContext);
            foreach (IWFPerformerDef thePerformerDef in thePerformerDefs)
            {
                // String == is an ordinal, case-sensitive comparison. The first matching
                // definition wins, because of the break below.
                if (theSwimLaneName == thePerformerDef.getName())
                {
                    String thePerformerResolutionManagerType = thePerformerDef.getRoleResolution();
                    if (thePerformerResolutionManagerType == null || thePerformerResolutionManagerType.Length == 0)
                    {
                        thePerformerResolutionManagerType = "SelectFromRole";
                    }

                    // Extended attributes of the process definition are substituted into the
                    // role-resolution arguments before those arguments reach the factory.
                    String thePerformerResolutionManagerInit =
                        ReplaceExtendedAttributes(thePerformerDef.getRoleResolutionArguments(), theWFProcessDef);

                    // The configuration scope is built from the definition's stored GUIDs,
                    // getContext2 first, matching the site-then-web order used elsewhere.
                    SVConfigurationContext svctx = new SVConfigurationContext(new Guid(theWFProcessDef.getContext2()),
                        new Guid(theWFProcessDef.getContext()));

                    IPerformerResolutionManagerFactory theFactory = (IPerformerResolutionManagerFactory)
                        InstanceFactory.GetInstance().GetClassInstance(
                        typeof(IPerformerResolutionManagerFactory));

                    theReturn = theFactory.GetPerformerResolutionManager(thePerformerResolutionManagerType,
                        thePerformerResolutionManagerInit, svctx);
                    break;
                }
            }
            trace_logger.Exiting();
            return theReturn;
        }
        /// <summary>
        /// Transaction-aware variant. The activity definition of the assignment names the swimlane,
        /// and the manager is created with the caller's configuration context instead of one built
        /// from the definition GUIDs. It returns null when the activity definition is missing or no
        /// performer name matches.
        /// </summary>
        public static IPerformerResolutionManager GetPerformerResolutionManager(
            SVTransactionContext theTransactionContext, WFAssignment theAssignment, SVConfigurationContext theConfigurationContext)
        {
            trace_logger.Entering();
            
            IPerformerResolutionManager theReturn = null;

            // The wrapper supplies the WFContext used for the performer-definition lookup and is
            // disposed when the method leaves this block.
            using (SVTransactionContextWrapper TransactionWrapper = new SVTransactionContextWrapper(theTransactionContext, theConfigurationContext))
            {
                WFContext theContext = TransactionWrapper.GetContext();
                WFActivityDef theActivityDef = GetActivityDef(theTransactionContext, theAssignment.getId(), theConfigurationContext);
                if (null != theActivityDef)
                {
                    String theSwimLaneName = theActivityDef.getPerformer();
                    WFProcess theProcess = theAssignment.getProcess();
                    // The process is looked for in three places, in order: the assignment itself;
                    // the transaction's current assignment, but only when its ID equals this
                    // assignment's ID; and finally a fetch by process ID.
                    if (null == theProcess && null != theTransactionContext && null != theTransactionContext.Assignment
                        && theTransactionContext.Assignment.getId() == theAssignment.getId())
                    {
                        theProcess = theTransactionContext.Assignment.getProcess();
                    }
                    if (null == theProcess)
                    {
                        theProcess = WFProcess.fetch(theContext, theAssignment.getProcessId(), theAssignment.svDT);
                    }
                    WFProcessDef theWFProcessDef = theProcess.getDefinition();
                    IList thePerformerDefs = theWFProcessDef.getPerformerDefs(theContext);
                    foreach (IWFPerformerDef thePerformerDef in thePerformerDefs)
                    {
                        if (theSwimLaneName == thePerformerDef.getName())
                        {
                            String thePerformerResolutionManagerType = thePerformerDef.getRoleResolution();
                            if (null == thePerformerResolutionManagerType || thePerformerResolutionManagerType.Length == 0)
                            {
                                thePerformerResolutionManagerType = "SelectFromRole";
                            }

                            String thePerformerResolutionManagerInit =
                                ReplaceExtendedAttributes(thePerformerDef.getRoleResolutionArguments(), theWFProcessDef);

                            IPerformerResolutionManagerFactory theFactory = (IPerformerResolutionManagerFactory)
                                InstanceFactory.GetInstance().GetClassInstance(
                                typeof(IPerformerResolutionManagerFactory));

                            theReturn = theFactory.GetPerformerResolutionManager(thePerformerResolutionManagerType,
                                thePerformerResolutionManagerInit, theConfigurationContext);
                            break;
                        }
                    }
                }
            }
            trace_logger.Exiting();
            return theReturn;
        }

        /// <summary>
        /// Plain-context variant. It always fetches the process by the assignment's process ID and
        /// builds the configuration scope from the definition GUIDs, only once a matching performer
        /// definition has been found.
        /// </summary>
        public static IPerformerResolutionManager GetPerformerResolutionManager(
            WFContext theContext, WFAssignment theAssignment)
        {
            trace_logger.Entering();
            IPerformerResolutionManager theReturn = null;
            WFActivityDef theActivityDef = GetActivityDef(theContext, theAssignment.getId(), theAssignment.svDT);
            if (null != theActivityDef)
            {
                String theSwimLaneName = theActivityDef.getPerformer();
                WFProcess theProcess = WFProcess.fetch(theContext, theAssignment.getProcessId(), theAssignment.svDT);
                WFProcessDef theWFProcessDef = theProcess.getDefinition();
                IList thePerformerDefs = theWFProcessDef.getPerformerDefs(theContext);
                foreach (IWFPerformerDef thePerformerDef in thePerformerDefs)
                {
                    if (theSwimLaneName == thePerformerDef.getName())
                    {
                        String thePerformerResolutionManagerType = thePerformerDef.getRoleResolution();
                        if (null == thePerformerResolutionManagerType || thePerformerResolutionManagerType.Length == 0)
                        {
                            thePerformerResolutionManagerType = "SelectFromRole";
                        }

                        String thePerformerResolutionManagerInit =
                            ReplaceExtendedAttributes(thePerformerDef.getRoleResolutionArguments(), theWFProcessDef);

                        IPerformerResolutionManagerFactory theFactory = (IPerformerResolutionManagerFactory)
                            InstanceFactory.GetInstance().GetClassInstance(
                            typeof(IPerformerResolutionManagerFactory));

                        SVConfigurationContext theConfigurationContext =
                            new SVConfigurationContext(new Guid(theWFProcessDef.getContext2()),
                                new Guid(theWFProcessDef.getContext()));

                        theReturn = theFactory.GetPerformerResolutionManager(
                            thePerformerResolutionManagerType,
                            thePerformerResolutionManagerInit,
                            theConfigurationContext);
                        break;
                    }
                }
            }
            trace_logger.Exiting();
            return theReturn;
        }

        /// <summary>
        /// Resolve the WFPerformers participating in the process and return 
        /// the ones that could not be resolved.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="theProcess"></param>
        /// <param name="thePerformerDefs"></param>
        /// <param name="theSiteGuid"></param>
        /// <param name="theWebGuid"></param>
        /// <param name="theCurrentUserName"></param>
        /// <param name="theFormXml"></param>
        /// <param name="theKeyValuePairCollection"></param>
        /// <param name="theIsBeginning"></param>
        /// <returns></returns>
        internal static ArrayList ProcessWorkflowParticipants(WFContext context,
            WFProcess theProcess, IList thePerformerDefs, 
            Guid theSiteGuid, Guid theWebGuid, String theCurrentUserName, String theFormXml,  IKeyValuePairCollection theKeyValuePairCollection,
            bool theIsBeginning)
        {
            // Every performer definition is handed to its own resolution manager in list order. A
            // definition is added to the returned list only when Process reports false, so an
            // empty list means that every swimlane resolved or that the list was empty.
            trace_logger.Entering();

            ArrayList theReturn = new ArrayList();

            // A single configuration, scoped by the given site and web GUIDs, serves every
            // swimlane in the loop.
            IConfigurationFactory theConfigurationFactory =
                    (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(
                        typeof(IConfigurationFactory));

            SVConfigurationContext theConfigurationContext = new SVConfigurationContext(
                theSiteGuid, theWebGuid);

            IConfiguration theConfiguration = theConfigurationFactory.GetConfiguration(theConfigurationContext);

            // The global options from this configuration become the base of each swimlane's
            // key/value pairs.
            Hashtable globalOptions = theConfiguration.GetHashtable();

            WFProcessDef theProcessDef = null;
            // theProcess may be null. In that case no definition is available and the
            // role-resolution arguments are passed on without extended-attribute substitution.
            if(null != theProcess)
            {
                theProcessDef = theProcess.getDefinition();
            }

            for (int i = 0; i < thePerformerDefs.Count; i++)
            {
                WFPerformerDef thePerformerDef = (WFPerformerDef)thePerformerDefs[i];

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Considering swimlane '{0}'.", thePerformerDef.getName());
                }
                // Swimlane options override global options with the same key, because the swimlane
                // table is the second argument to MergeHashtables.
                Hashtable theKeyValuePairs = MergeHashtables(globalOptions, thePerformerDef.getOptionsHashtable());

                String theResolverType;
				String theRoleResolutionArguments = null;
                // A "PerformerResolutionManager" entry in the merged options picks the resolver
                // type outright. The role-resolution arguments then stay null and are not read
                // from the definition at all.
                if (theKeyValuePairs["PerformerResolutionManager"] != null)
                {
                    theResolverType = theKeyValuePairs["PerformerResolutionManager"].ToString();
                }
                else
                {
                    theResolverType = thePerformerDef.getRoleResolution();
                    if (theResolverType == null || theResolverType.Length == 0)
                    {
                        theResolverType = "SelectFromRole";
                    }
                    
                    theRoleResolutionArguments = thePerformerDef.getRoleResolutionArguments();
                    if(null != theProcessDef)
                    {
                        logger.Info("Process definition in NON-NULL.");
                        theRoleResolutionArguments = ReplaceExtendedAttributes(theRoleResolutionArguments, theProcessDef);
                    }

                    
                }

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Resolver Type: {0}", theResolverType);
                }

                // The factory is fetched from InstanceFactory again on every pass through the
                // loop.
                IPerformerResolutionManagerFactory theFactory = (IPerformerResolutionManagerFactory)
                    InstanceFactory.GetInstance().GetClassInstance(
                    typeof(IPerformerResolutionManagerFactory));

                IPerformerResolutionManager thePerformerResolutionManager =
                    theFactory.GetPerformerResolutionManager(theResolverType,
                        theRoleResolutionArguments,
                        theConfigurationContext);

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Resolution Manager: {0}", thePerformerResolutionManager);
                }

                // theProcess.svDT is read only when a process exists; with no process the default
                // date-time value is passed instead.
                PerformerResolutionManagerProcessContext thePerformerResolutionManagerProcessContext = 
                    new PerformerResolutionManagerProcessContext(
					context,
                    theProcess,
                    thePerformerDef,
                    theSiteGuid,
                    theWebGuid,
                    theCurrentUserName,
                    theKeyValuePairs,
                    theFormXml,
                    theKeyValuePairCollection,
                    theIsBeginning,
                    null != theProcess ? theProcess.svDT : default(SVDateTime));

                // A false result from Process marks this definition as unresolved. Each definition
                // is handled independently, so one failure does not stop the rest of the loop.
                if (!thePerformerResolutionManager.Process(thePerformerResolutionManagerProcessContext))
                    theReturn.Add(thePerformerDef);
            }

            trace_logger.Exiting();
            return theReturn;
        }

        /// <summary>
        /// Lists the performer definitions of the process that have no performers, where
        /// getPerformers returns null or an empty array. A null process gives an empty list.
        /// </summary>
        public static ArrayList GetIncompleteWorkflowParticipants(
            WFContext theContext,WFProcess theProcess)
        {
            ArrayList al = new ArrayList();

            if (null != theProcess)
            {
                WFProcessDef theProcessDef = theProcess.getDefinition();
                WFContext context = theContext;
                ArrayList thePerformerDefs = theProcessDef.getPerformerDefs(context);
                foreach (WFPerformerDef thePerformerDef in thePerformerDefs)
                {
                    object[] thePerformers = theProcess.getPerformers(context, thePerformerDef.getName());
                    if (thePerformers == null || thePerformers.Length == 0)
                    {
                        // Each returned definition has its process definition set on it. This
                        // changes the definition objects that getPerformerDefs returned, not
                        // copies of them.
                        thePerformerDef.setProcessDef(theProcessDef);
                        al.Add(thePerformerDef);
                    }
                }
            }
            return al;
        }

        /// <summary>
        /// Maps each performer definition name to that swimlane's performer array. A null process
        /// gives an empty table.
        /// </summary>
        public static Hashtable GetWorkflowParticipants(
            WFContext theContext,WFProcess theProcess)
        {
            trace_logger.Entering();
            Hashtable theReturn = new Hashtable();

            if (null != theProcess)
            {
                WFProcessDef theProcessDef = theProcess.getDefinition();
                WFContext context = theContext;
                ArrayList thePerformerDefs = theProcessDef.getPerformerDefs(context);
                foreach (WFPerformerDef thePerformerDef in thePerformerDefs)
                {
                    object[] thePerformers = theProcess.getPerformers(context, thePerformerDef.getName());
                    // A null result is stored as an empty array, so every definition name appears
                    // as a key with a non-null value.
                    if (thePerformers == null)
                    {
                        thePerformers = new object[0];
                    }
                    // If two definitions share a name, the later one's performers replace the
                    // earlier entry.
                    theReturn[thePerformerDef.getName()] = thePerformers;

                }
            }
            trace_logger.Exiting();
            return theReturn;
        }

        internal static MarkupInfo GetWorkflowParticipantMarkup(
        object[] theProcessDefs,
        String theReferenceId,
        Guid theSiteId,
        Guid theWebId,
        bool theGenerateServerUpdates,
        long theProcessDefinitionId,
        String theCurrentUserName,
        bool theDynamicUpdate,
        ZenteVex.SVCore.SVDateTime svDT)
        {
            // Passes null for the process and for the exclusion list and sets isRoute to false, so
            // this becomes the twelve-argument call with no process.
            return GetWorkflowParticipantMarkup(theProcessDefs, theReferenceId,
                theSiteId, theWebId,
                theGenerateServerUpdates, theProcessDefinitionId,
                theCurrentUserName, null, theDynamicUpdate, null, false, svDT);
        }


        internal static MarkupInfo GetWorkflowParticipantMarkup(
        object[] theProcessDefs,
        String theReferenceId,
        Guid theSiteId,
        Guid theWebId,
        bool theGenerateServerUpdates,
        long theProcessDefinitionId,
        String theCurrentUserName,
        bool theDynamicUpdate,
        IList theExclusionFields,
        bool isRoute,
        ZenteVex.SVCore.SVDateTime svDT)
        {
            // Same as the overload above, but the caller's exclusion fields and isRoute flag are
            // forwarded; the process is still null.
            return GetWorkflowParticipantMarkup(theProcessDefs, theReferenceId,
                theSiteId, theWebId,
                theGenerateServerUpdates, theProcessDefinitionId,
                theCurrentUserName, null, theDynamicUpdate, theExclusionFields, isRoute, svDT);
        }


        internal static MarkupInfo GetWorkflowParticipantMarkup(
        object[] theProcessDefs,
        String theReferenceId,
        Guid theSiteId,
        Guid theWebId,
        bool theGenerateServerUpdates,
        long theProcessDefinitionId,
        String theCurrentUserName,
        bool theDynamicUpdate,
        IList theExclusionFields,
        bool isRoute,
        bool theShowComments,
        bool theShowAssignments,
        bool theAllowNone,
        bool theDeferLoading,
        bool theReassignSwimLane,
        Hashtable theSelectedUsers,
        bool theShowProcesses,
        ZenteVex.SVCore.SVDateTime svDT)
        {
            // Forwards every flag unchanged. It passes null for the process and also for the
            // argument that sits between theReassignSwimLane and theSelectedUsers.
            return GetWorkflowParticipantMarkup(theProcessDefs, theReferenceId,
                theSiteId, theWebId,
                theGenerateServerUpdates, theProcessDefinitionId,
                theCurrentUserName, null, theDynamicUpdate, theExclusionFields, isRoute,
                theShowComments,
                theShowAssignments,
                theAllowNone,
                theDeferLoading,
                theReassignSwimLane, null, theSelectedUsers,
                theShowProcesses, svDT);
        }

        internal static MarkupInfo GetWorkflowParticipantMarkup(WFContext theContext,
        object[] theProcessDefs,
        String theReferenceId,
        Guid theSiteId,
        Guid theWebId,
        bool theGenerateServerUpdates,
        long theProcessDefinitionId,
        String theCurrentUserName,
        bool theDynamicUpdate,
        IList theExclusionFields,
        bool isRoute,
        bool theShowComments,
        bool theShowAssignments,
        bool theAllowNone,
        bool theDeferLoading,
        bool theReassignSwimLane,
        Hashtable theSelectedUsers,
        bool theShowProcesses,
        ZenteVex.SVCore.SVDateTime svDT)
        {
            // Forwards to the overload that takes an extra leading argument before the context,
            // passing null for that argument. The same two null slots as the overload above are
            // kept.
            return GetWorkflowParticipantMarkup(null, theContext, theProcessDefs, theReferenceId,
                theSiteId, theWebId,
                theGenerateServerUpdates, theProcessDefinitionId,
                theCurrentUserName, null, theDynamicUpdate, theExclusionFields, isRoute,
                theShowComments,
                theShowAssignments,
                theAllowNone,
                theDeferLoading,
                theReassignSwimLane, null, theSelectedUsers,
                theShowProcesses, svDT);
        }

        internal static MarkupInfo GetWorkflowParticipantMarkup(
        object[] theProcessDefs,
        String theReferenceId,
        Guid theSiteId,
        Guid theWebId,
        bool theGenerateServerUpdates,
        long theProcessDefinitionId,
        String theCurrentUserName,
        ZenteVex.SVCore.SVDateTime svDT)
        {
            // Supplies a fixed set of defaults: no process, no dynamic update, no exclusions, not
            // a route, comments and assignments shown, allow-none, deferred loading and swimlane
            // reassignment off, both trailing object slots null, and processes shown.
            return GetWorkflowParticipantMarkup(theProcessDefs, theReferenceId,
                theSiteId, theWebId,
                theGenerateServerUpdates, theProcessDefinitionId,
                theCurrentUserName, null, false, null, false, true, true, false, false, false, null, null, true, svDT);
        }

        internal static MarkupInfo GetWorkflowParticipantMarkup(
        object[] theProcessDefs,
        String theReferenceId,
        Guid theSiteId,
        Guid theWebId,
        bool theGenerateServerUpdates,
        long theProcessDefinitionId,
        String theCurrentUserName,
        WFProcess theProcess,
        ZenteVex.SVCore.SVDateTime svDT)
        {
            // Adds a process to the call; dynamic update, exclusions and isRoute default to false,
            // null and false.
            return GetWorkflowParticipantMarkup(theProcessDefs, theReferenceId,
                theSiteId, theWebId,
                theGenerateServerUpdates, theProcessDefinitionId,
                theCurrentUserName, theProcess, false, null, false, svDT);
        }

        internal static MarkupInfo GetWorkflowParticipantMarkup(
        object[] theProcessDefs,
        String theReferenceId,
        Guid theSiteId,
        Guid theWebId,
        bool theGenerateServerUpdates,
        long theProcessDefinitionId,
        String theCurrentUserName,
        WFProcess theProcess,
        bool theDynamicUpdate,
        ZenteVex.SVCore.SVDateTime svDT)
        {
            // Like the overload above, but with the caller's dynamic-update flag.
            return GetWorkflowParticipantMarkup(theProcessDefs, theReferenceId,
                theSiteId, theWebId,
                theGenerateServerUpdates, theProcessDefinitionId,
                theCurrentUserName, theProcess, theDynamicUpdate, null, false, svDT);
        }

        internal static MarkupInfo GetWorkflowParticipantMarkup(
        object[] theProcessDefs,
        String theReferenceId,
        Guid theSiteId,
        Guid theWebId,
        bool theGenerateServerUpdates,
        long theProcessDefinitionId,
        String theCurrentUserName,
        WFProcess theProcess,
        bool theDynamicUpdate,
        IList theExclusionFields,
        bool isRoute,
        ZenteVex.SVCore.SVDateTime svDT)
        {
            // Fills in the same display defaults as the short overload without a process:
            // comments, assignments and processes on; allow-none, deferred loading and
            // reassignment off; and both object slots null.
            return GetWorkflowParticipantMarkup(theProcessDefs, theReferenceId,
                theSiteId, theWebId,
                theGenerateServerUpdates, theProcessDefinitionId,
                theCurrentUserName, theProcess, theDynamicUpdate, theExclusionFields, isRoute,
                true,
                true,
                false,
                false,
                false,
                null,
                null,
                true, svDT);
        }
    }
}

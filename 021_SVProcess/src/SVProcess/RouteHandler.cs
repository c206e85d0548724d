/*
 * Reads an XML description of routes and, for each Route element, builds a workflow process
 * definition and starts one running process over a SharePoint list item. Each route's attributes
 * are read with defaults, the list is checked for form-launch permission, and its steps are added
 * by type, with their participants gathered as performers under a role named after the step.
 * Inside a workflow-context transaction the definition is stored and an instance is created and
 * started for the item. The participants, originator and process owner are stored before the
 * start. MakeRoute depends on the fields set by the three-argument constructor.
 */
using System;
using System.Diagnostics;
using System.Xml;
using ZenteVex.WorkFlow;
using ZenteVex.SVCore;
using Microsoft.SharePoint;
using System.Reflection;
using ZenteVex.Core;
using ZenteVex.SharePoint.Impl;
using ZenteVex.Model;
using System.Collections;
using System.IO;
using ZenteVex.Crypto;

namespace SVProcess
{
    public class RouteHandler
    {
        /// <summary>
        /// Expected shape: root Routes holding Route elements, each with Steps/Step children and,
        /// per step, Participants/Participant children.
        /// </summary>
        private XmlDocument _routeXml;
        /// <summary>
        /// Stored as the Originator performer and used as ProcessOwner when no configured owner
        /// resolves; the form-permission check and createInstance use _web.CurrentUser instead.
        /// </summary>
        private SPUser _currentUser;
        /// <summary>
        /// Source of the list, users, site and web ids and URLs used for every route in the
        /// document.
        /// </summary>
        private SPWeb _web;
        /// <summary>
        /// Logger named after the declaring type; the two below use the same name with "Trace." and
        /// "Timer." prefixes.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// Date helper built from the current user in the constructor and passed into each route
        /// definition.
        /// </summary>
        private SVDateTime _svDT;
        public RouteHandler()
        { 
        }

        public RouteHandler(XmlDocument routeXml, SPUser user, SPWeb web)
        {
            _routeXml = routeXml;
            _web = web;
            _currentUser = user;
            // Must follow the assignment of _currentUser, because SVDateTime is built from that
            // field.
            _svDT = new SVDateTime(_currentUser);
        }

        public void MakeRoute()
        { 
            try
            {
                // Absolute XPath, so a document whose root is not Routes yields no nodes and the
                // method returns without doing anything.
                XmlNodeList routes = _routeXml.SelectNodes("/Routes/Route");
                // One-based position used only for default names; the third unnamed route becomes
                // "Route 3".
                int routesCount = 1;
                foreach (XmlNode currNode in routes)
                {
                    // Created fresh per route so that performers gathered for one route are never
                    // stored against another route's process.
                    ArrayList participants = new ArrayList();
                    string routeName;
                    string description;
                    string duration;
                    string ListName;
                    string itemID;
                    // Stays empty unless a Comment child exists; it is handed to process.start at
                    // the end.
                    string comment = "";
                    if (currNode.Attributes["Name"] != null)
                    {
                        routeName = currNode.Attributes["Name"].Value;
                    }
                    else
                    {
                        routeName = "Route " + routesCount.ToString();
                    }
                    if (currNode.Attributes["Desc"] != null)
                    {
                        description = currNode.Attributes["Desc"].Value;
                    }
                    else
                    {
                        description = routeName;
                    }
                    if (currNode.Attributes["Duration"] != null)
                    {
                        duration = currNode.Attributes["Duration"].Value;
                    }
                    else
                    {
                        // Missing Duration defaults to "1"; a non-numeric value makes Int32.Parse
                        // throw, which the outer handler logs and rethrows.
                        duration = "1";
                    }
                    if (currNode.Attributes["ListName"] != null)
                    {
                        ListName = currNode.Attributes["ListName"].Value;
                    }
                    else
                    {
                        // ListName and ItemId are required; a missing one aborts this route and
                        // every later route, while routes already committed stay in place.
                        throw new Exception("CreateRoute services: SP listname not found");
                    }
                    if (currNode.Attributes["ItemId"] != null)
                    {
                        itemID = currNode.Attributes["ItemId"].Value;
                    }
                    else
                    {
                        throw new Exception("CreateRoute services: SP ItemId not found");
                    }
                    XmlNode commentNode = currNode.SelectSingleNode("Comment");
                    if (commentNode != null)
                    {
                        comment = commentNode.InnerText;
                    }
                    // The list is looked up by title in the web's Lists collection.
                    SPList docLibrary = _web.Lists[ListName];
                    if (SVCoreUtility.IsFormExList(docLibrary))
                    {
                        // Only lists that the form check recognises need this permission, and it
                        // is checked for the web's current user rather than the constructor's
                        // user.
                        if (!SVUtility.IsUserAllowedToLaunchForm(_web, _web.CurrentUser.LoginName))
                        {
                            logger.Error("This is a forms type list and user doesn't have permission to launch a process over here. So leaving the scope.");
                            throw new Exception("User does not have permission to launch a new form process.");
                        }
                    }
                    // ItemId must parse as an integer and name an existing item in the list before
                    // any workflow data is written.
                    SPListItem listItem = docLibrary.GetItemById(Int32.Parse(itemID));
                    // The definition takes the list's base template and the parsed route duration;
                    // nothing is stored until storeAll runs inside the transaction.
                    WFProcessDef route = WFProcessDef.createRoute(routeName, description, _web.ID.ToString(), _web.Site.ID.ToString(), _web.ServerRelativeUrl, ListName, (int)docLibrary.BaseTemplate, Int32.Parse(duration), true, _svDT);
                    XmlNodeList processSteps = currNode.SelectNodes("Steps/Step");
                    // Numbering for default step names restarts at 1 for each route.
                    int stepCount = 1;
                    foreach (XmlNode currSteps in processSteps)
                    {
                        string stepName;
                        string stepDescription;
                        string stepDuration;
                        string stepType;
                        string stepParticipantRole;
                        if (currSteps.Attributes["Name"] != null)
                        {
                            stepName = currSteps.Attributes["Name"].Value;
                        }
                        else
                        {
                            stepName = "Step " + stepCount.ToString();
                        }
                        if (currSteps.Attributes["Desc"] != null)
                        {
                            stepDescription = currSteps.Attributes["Desc"].Value;
                        }
                        else
                        {
                            stepDescription = stepName;
                        }
                        if (currSteps.Attributes["Duration"] != null)
                        {
                            stepDuration = currSteps.Attributes["Duration"].Value;
                        }
                        else
                        {
                            stepDuration = "1";
                        }
                        if (currSteps.Attributes["Type"] != null)
                        {
                            stepType = currSteps.Attributes["Type"].Value;
                        }
                        else
                        {
                            throw new Exception("CreateRoute services: Step '" + stepName + "' type not found");
                        }
                        // The role ties a step to its performers; for a step named "Review" both
                        // use "Review Participants", so two steps with the same name share one
                        // role.
                        stepParticipantRole = stepName + " Participants"; 
                        // Type is compared exactly and case-sensitively; anything other than the
                        // three values below throws.
                        if (stepType == "Approval")
                        {
                            route.addRouteApprovalStep(stepName, stepDescription, ApprovalType.ApprovedVote, 100, stepParticipantRole, WFPerformerType.TeamFromRole, "", Int32.Parse(stepDuration), true);
                        }
                        else if (stepType == "Activity")
                        {  
                            route.addRouteTaskStep(stepName, stepDescription, stepParticipantRole, WFPerformerType.TeamFromRole, "", Int32.Parse(stepDuration), true);
                        }
                        else if (stepType == "Notification")
                        {
                            // A notification step takes its message text from a Message child
                            // element.
                            XmlNode notificationNode = currSteps.SelectSingleNode("Message");
                            string notificationMessage = notificationNode.InnerText;
                            route.addRouteNotificationStep(stepName, stepDescription, notificationMessage, stepParticipantRole, WFPerformerType.TeamFromRole, "");
                        }
                        else
                        {
                            throw new Exception("CreateRoute services: Invalid Type '" + stepType + "'");
                        }
                        XmlNodeList stepParticipants = currSteps.SelectNodes("Participants/Participant");
                        foreach (XmlNode currParticipant in stepParticipants)
                        {
                            string participantLoginName = "";
                            if (currParticipant.Attributes["LoginName"] != null)
                            {
                                SPUser participantLogOn;
                                try
                                {
                                    participantLoginName = currParticipant.Attributes["LoginName"].Value;
                                    // An unknown login is only logged, then reported as a
                                    // WFException that names the login.
                                    participantLogOn = _web.Users[participantLoginName];
                                }
                                catch (Exception userException)
                                {
                                    logger.Error("Exception thrown: {0}", userException.ToString());
                                    throw new WFException("startRoute -> '" + participantLoginName + "' Invalid login name");
                                }
                                // The process id is given its real value through setProcId once
                                // the instance exists, so these performers cannot be stored yet.
                                WFPerformer participant = new WFPerformer(-1, stepParticipantRole, participantLoginName, participantLogOn.Email, participantLogOn.Name, participantLoginName);
                                participants.Add(participant);
                            }
                            else
                            {
                                // Each Participant element must carry LoginName, or the whole call
                                // fails.
                                throw new Exception("CreateRoute services: Participant login UN not found");
                            }
                        }
                        stepCount++;
                    }
                    // Incremented only after all steps parse, keeping default route names aligned
                    // with route position.
                    routesCount++;
                    // The wrapper is disposed at the end of each route, after commit or rollback.
                    using (ContextWrapper context = SVUtility.GetContextWrapper(listItem.ParentList, _web.Url))
                    {
                        WFContext wfContext = context.GetContext();
                        //Check whether the already process is running.
                        Int64[] processIds = SVUtility.GetProcessIds(wfContext, _web, SVUtility.GetReferenceId(listItem), WFProcessState.Running);
                        if (processIds != null && processIds.Length > 0)
                        {
                            throw new WFException("startRoute -> Item '" + listItem.ID.ToString() + "' already has a running process.");
                        }
                        // Process variables are scoped to this site, web and list.
                        VariablesSPImpl processVariables = new VariablesSPImpl(_web.Site.ID, _web.ID, docLibrary.ID, wfContext);
                        try
                        {
                            // Everything from here up to commitTransaction is undone by the
                            // rollback in the catch block below if any step throws.
                            wfContext.beginTransaction();
                            // The route is closed before storeAll persists the definition; the
                            // value returned by getId is not kept.
                            route.closeRoute();
                            route.storeAll(wfContext);
                            route.getId();
                            ListItemInfo itemInfo = null;
                            // The reference id is the list id and the item id joined by a
                            // semicolon, so item 7 gives "<list id>;7"; it keys the
                            // running-process check, signature, instance and dirty markers.
                            string refId = docLibrary.ID.ToString() + ";" + listItem.ID.ToString();

                            string listItemVersion = "";
                            // Both branches build the same ListItemInfo; for document libraries
                            // the only difference is that the file's UI version is recorded, while
                            // other lists keep an empty version.
                            if (docLibrary.BaseType == SPBaseType.DocumentLibrary)
                            {
                                string LoadFileURL = docLibrary.Title;
                                string documentLibraryName = docLibrary.Title;
                                int documentLibraryType = (int)docLibrary.BaseTemplate;
                                string documentLibraryTypeName = SVUtility.GetListTypeName(documentLibraryType, _web);
                                listItemVersion = listItem.File.UIVersion.ToString();
                                itemInfo = new ListItemInfo(0, SVUtility.GetVirtualServerGuid(_web.Site).ToString(), _web.Site.ID.ToString(), _web.ID.ToString());
                            }
                            else
                            {
                                itemInfo = new ListItemInfo(0, SVUtility.GetVirtualServerGuid(_web.Site).ToString(), _web.Site.ID.ToString(), _web.ID.ToString());
                            }
                            // Passed to createInstance in its serialized form.
                            String itemInfoStr = SVUtility.Serialize(typeof(ListItemInfo), itemInfo);
                            String initRecordDigest = null;
                            byte[] initialRecordSalt = null;
                            if (route.isSignatureEnabled())
                            {
                                // When signatures are enabled, a random salt of SALT_SIZE bytes is
                                // drawn and the digest is computed over the item's reference id
                                // with that salt.
                                initialRecordSalt = new byte[Constants.SALT_SIZE];
                                SVUtility.GetRandomBytes(initialRecordSalt);
                                ISignatureCalculatorFactory sigCalculatorFactory = (ISignatureCalculatorFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(ISignatureCalculatorFactory));
                                ISignatureCalculator sigCalculator = sigCalculatorFactory.GetSignatureCalculator((int)docLibrary.BaseTemplate);
                                // If no calculator exists for this list template the digest stays
                                // null, but the salt is still passed on.
                                if (sigCalculator != null)
                                {
                                    ReferenceId refS = new ReferenceId(refId);
                                    SPWeb web = _web;
                                    initRecordDigest = sigCalculator.GetSignature(web.Url, refS, initialRecordSalt);
                                }
                            }
                            // Default context implementations are registered before the instance
                            // is created.
                            SVUtility.AddDefaultContextImplementations(wfContext);
                            WFProcess process = route.createInstance(wfContext, routeName, _web.CurrentUser.LoginName, refId, listItemVersion, itemInfoStr, initRecordDigest, initialRecordSalt, 0, (string)null);

                            // The process is stored first so that getId returns the id that the
                            // performers below need.
                            process.store(wfContext);
                            process.setVariableImpl((IWFVariables)processVariables);
                            logger.Info("About to set the disposition impl.");
                            process.setDispositionInterface((IWFDisposition)new DispositionSPImpl(2));
                            logger.Info("Set the disposition impl.");
                            long procId = process.getId();
                            // Each gathered participant receives the new process id and is then
                            // stored, which completes the placeholder set at creation.
                            foreach (WFPerformer part in participants)
                            {
                                part.setProcId(process.getId());
                                part.store(wfContext);
                            }
                            // The current user is always recorded under the Originator role.
                            WFPerformer originator = new WFPerformer(
                                     process.getId(),
                                     "Originator",
                                     _currentUser.LoginName,
                                     _currentUser.Email,
                                     _currentUser.Name,
                                     _currentUser.LoginName);
                            originator.store(wfContext);
                            IConfigurationFactory configurationFactory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
                            SVConfigurationContext svcc = new SVConfigurationContext(_web.Url);
                            IConfiguration configuration = configurationFactory.GetConfiguration(svcc);
                            // The owner setting is resolved for this site, web and list, with an
                            // empty string as the default.
                            string theProcessOwner = configuration.GetValue("ProcessOwner", "", _web.Site.ID.ToString(), _web.ID.ToString(), docLibrary.ID.ToString());
                            bool processOwnerHandled = false;
                            if (theProcessOwner != null && theProcessOwner.Length > 0)
                            {
                                // Runs the user lookup with elevated privileges; the lambda writes
                                // to the captured originator and processOwnerHandled, and the flag
                                // becomes true only if the configured user is found.
                                SPSecurity.CodeToRunElevated ctre = new SPSecurity.CodeToRunElevated(() =>
                                {
                                    SVUserCollection svuc = SVUtility.GetUserCollection(_web);
                                    ISVUser svu = svuc.GetByUserName(theProcessOwner);
                                    if (svu != null)
                                    {
                                        originator = new WFPerformer(
                                            process.getId(),
                                            "ProcessOwner",
                                            svu.LoginName,
                                            svu.Email,
                                            svu.Name,
                                            svu.LoginName);
                                        originator.store(wfContext);
                                        processOwnerHandled = true;
                                    }
                                });
                                SVCoreUtility.RunWithElevatedPrivileges(ctre);
                            }
                            // Either the configured owner or, failing that, the current user is
                            // stored as ProcessOwner, so each process gets one ProcessOwner
                            // performer.
                            if (!processOwnerHandled)
                            {
                                originator = new WFPerformer(
                                    process.getId(),
                                    "ProcessOwner",
                                    _currentUser.LoginName,
                                    _currentUser.Email,
                                    _currentUser.Name,
                                    _currentUser.LoginName);
                                originator.store(wfContext);
                            }
                            // Started only after the definition, instance, variables, disposition
                            // and all performers are stored.
                            process.start(wfContext, comment);
                            // The item and list are marked dirty inside the same transaction, so a
                            // rollback undoes these markers as well.
                            SVUtility.InsertDirtyItem(wfContext, refId, "update");
                            SVUtility.InsertDirtyList(wfContext, refId);
                            wfContext.commitTransaction();
                            logger.Info("About to set the ZenteVex Process Status in the SharePoint column, if applicable.");
                            try
                            {
                                // Runs after commit; a failure here is only logged as a warning,
                                // and the process stays started.
                                SVUtility.SetZenteVexProcessStatusRemote(_web.Site.ID, _web.ID, refId, WFProcessState.Running);
                            }
                            catch (Exception e1)
                            {
                                logger.Warn("Exception thrown (continuing): {0}", e1.ToString());
                            }
                            logger.Info("Set the ZenteVex Process Status in the SharePoint column.");
                        }
                        catch (Exception e2)
                        {
                            logger.Error("Exception thrown: {0}", e2.ToString());
                            // Rollback happens only when a transaction is open, then the exception
                            // goes to the outer handler, which logs it again.
                            if (wfContext.getTransaction() != null)
                            {
                                wfContext.rollBackTransaction();
                            }
                            throw e2;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Every failure, including validation errors raised before any transaction, ends
                // here; routes committed earlier in the loop are not undone.
                logger.Error("Exception thrown: {0}", e.ToString());
                throw e;
            }
        }
    }
}

/*
 * Turns a workflow action's arguments into a request to launch a form-based process, then hands
 * that request as XML to WFPluginUtil.InsertServiceEntry. OnWorkFlowEvent reads the current item's
 * FormXml and parses the keyed arguments, substituting values from the form. It pairs the indexed
 * source and destination swimlanes and fields, and stores the results in instance fields.
 * InsertListItems reads those fields back, writes the XML and submits it, either on the calling
 * thread or on a thread-pool thread when the newthread argument is affirmative. The instance
 * fields are the only channel between the two methods, so every field InsertListItems reads must
 * be assigned before it is called or queued.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Reflection;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Resources;
using System.Diagnostics;
using System.Web.Services;
using Thinktecture.Tools.Web.Services.DynamicProxy;
using System.Data.SqlClient;
using System.Data.Odbc;
using Microsoft.SharePoint;

using ZenteVex.SVCore;
using ZenteVex.PluginHelper;

namespace ZenteVex.Plugin
{
#pragma warning disable 1591

    /// <summary>
    /// Workflow action that reads its context (host name, site URL, list, item, process id and raw
    /// arguments) from members it inherits rather than declares.
    /// </summary>
    public class LaunchFormPlugin : PluginCommon, IWFPluginAction
    {
        #region Private Fields

        /// <summary>
        /// Each logger is named after the declaring type, found by reflection when the class is
        /// initialized; the Trace. prefix gives entry/exit tracing its own logger name.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        private static ResourceManager rm = new ResourceManager("ZenteVex.Plugin.DalsaLin", Assembly.GetExecutingAssembly());

        /// <summary>
        /// Set by OnWorkFlowEvent from processinstancename, or from a generated default when that
        /// argument is missing or empty.
        /// </summary>
        private string processName = null;
        private string processDefinitionName = null;
        /// <summary>
        /// Comes from the substituted form argument; InsertListItems uses it both to look up a list
        /// by name and as the FormName element.
        /// </summary>
        private string formName = null;
        /// <summary>
        /// Identifies the triggering item as the list GUID and the item id joined by a semicolon,
        /// and is written as SourceReferenceId.
        /// </summary>
        private string referenceId = null;

        /// <summary>
        /// Parallel arrays: entry i of sourceSwimlanes pairs with entry i of destinationSwimlanes
        /// and of pseudoSwimlanes, and the two field arrays pair the same way. They stay null when
        /// no matched pair was configured, which makes InsertListItems leave out the matching XML
        /// blocks.
        /// </summary>
        private string[] sourceSwimlanes = null;
        private string[] destinationSwimlanes = null;
        private string[] sourceFields = null;
        private string[] destinationFields = null;

        /// <summary>
        /// One entry per source swimlane: either null, or a three-slot array holding login, name
        /// and email in that order.
        /// </summary>
        private string[][] pseudoSwimlanes = null;

        /// <summary>
        /// Captured in OnWorkFlowEvent; its login name, email, display name and ID go into the
        /// request.
        /// </summary>
        private SPUser currentUser = null;

        private bool autoSync = false;

        #endregion Private Fields

        #region Private Methods

        /// <summary>
        /// Builds the launch request from the fields OnWorkFlowEvent filled and submits it. It
        /// takes object so it can also serve as a ThreadPool callback, and o must be a
        /// LaunchFormPlugin. It runs elevated and opens the site from hostName + relativeURL. Any
        /// failure is logged and rethrown, and it reaches the workflow only on the synchronous
        /// path.
        /// </summary>
        private static void InsertListItems(Object o)
        {
            trace_logger.Entering();

            LaunchFormPlugin theThis = (LaunchFormPlugin)o;

            string theProcessDefinitionName = theThis.processDefinitionName;
            string theProcessName = theThis.processName;

            SVCoreUtility.RunWithElevatedPrivileges
            (
                delegate()
                {
                    logger.Info("About to create the SPSite and SPWeb.");
                    // The site/web pair is disposed when the using block ends, so theWeb and
                    // everything taken from it are only valid inside it.
                    using (SiteWebPair theSiteWebPair = SVCoreUtility.GetSiteWebPair(theThis.hostName + theThis.relativeURL))
                    {
                        SPSite theSite = theSiteWebPair.Site;
                        SPWeb theWeb = theSiteWebPair.Web;
                        theWeb.AllowUnsafeUpdates = true;

                        logger.Info("About to get the list.");
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("List Name: {0}", theThis.formName);
                        }
                        // The form list is resolved by name before any XML is built, so a wrong
                        // form argument fails here and nothing is submitted.
                        SPList theList = theWeb.Lists[theThis.formName];
                        logger.Info("Got the list.");

                        try
                        {
                            // Taken before the XML is built and passed on as the entry's start
                            // time.
                            System.DateTime theStartDate = System.DateTime.Now;

                            StringWriter theStringWriter = new StringWriter();
                            XmlTextWriter theWriter = new XmlTextWriter(theStringWriter);

                            theWriter.WriteStartDocument();
                            theWriter.WriteStartElement("FormProcessLaunchExecutor");

                            // The namespace declarations are written as plain attributes on the
                            // root so that the xsi prefix is in scope for the nil markers written
                            // further down.
                            theWriter.WriteAttributeString("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
                            theWriter.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");

                            // The site URL comes from the elevated web, while the user values come
                            // from currentUser, which OnWorkFlowEvent captured before calling or
                            // queuing this method.
                            theWriter.WriteElementString("Site", theWeb.Url);
                            theWriter.WriteElementString("LoginName", theThis.currentUser.LoginName);
                            theWriter.WriteElementString("Email", theThis.currentUser.Email);
                            theWriter.WriteElementString("Name", theThis.currentUser.Name);
                            theWriter.WriteElementString("UserId", theThis.currentUser.ID.ToString());
                            theWriter.WriteElementString("ProcessName", theProcessName);
                            theWriter.WriteElementString("ProcessDefinitionName", theThis.processDefinitionName);
                            theWriter.WriteElementString("SourceReferenceId", theThis.referenceId);
                            theWriter.WriteElementString("FormName", theThis.formName);
                            theWriter.WriteElementString("ParentProcessId", theThis.processId.ToString());
                            theWriter.WriteElementString("CreateItem", "true");
                            // bool.ToString() yields "True" or "False"; lower-casing gives "true"
                            // or "false", the lexical form XML Schema booleans accept.
                            theWriter.WriteElementString("AutoSync", theThis.autoSync.ToString().ToLower());
                            theWriter.WriteElementString("HostName", theThis.hostName.ToString());
                            theWriter.WriteElementString("RelativeUrl", theThis.relativeURL.ToString());

                            // The swimlane blocks are written only when at least one matched pair
                            // exists. The destination and pseudo arrays were built in the same
                            // loop as the source array, so they have the same length and are not
                            // checked separately.
                            if (theThis.sourceSwimlanes != null && theThis.sourceSwimlanes.Length > 0)
                            {
                                theWriter.WriteStartElement("SourceSwimlanes");

                                for (int i = 0; i < theThis.sourceSwimlanes.Length; i++)
                                {
                                    // Each array element becomes a <string> child, the layout
                                    // XmlSerializer uses for a string[] member.
                                    theWriter.WriteElementString("string", theThis.sourceSwimlanes[i]);
                                }

                                theWriter.WriteEndElement();

                                theWriter.WriteStartElement("DestinationSwimlanes");

                                for (int i = 0; i < theThis.destinationSwimlanes.Length; i++)
                                {
                                    theWriter.WriteElementString("string", theThis.destinationSwimlanes[i]);
                                }

                                theWriter.WriteEndElement();

                                theWriter.WriteStartElement("PseudoSwimlanes");

                                // Each pseudo swimlane becomes an ArrayOfString element, as
                                // XmlSerializer lays out string[][]. A non-null entry always has
                                // three slots, though a slot is null if its login, name or email
                                // argument was absent.
                                for (int i = 0; i < theThis.pseudoSwimlanes.Length; i++)
                                {
                                    theWriter.WriteStartElement("ArrayOfString");

                                    if (theThis.pseudoSwimlanes[i] != null)
                                    {
                                        theWriter.WriteElementString("string", theThis.pseudoSwimlanes[i][0]);
                                        theWriter.WriteElementString("string", theThis.pseudoSwimlanes[i][1]);
                                        theWriter.WriteElementString("string", theThis.pseudoSwimlanes[i][2]);
                                    }
                                    else
                                    {
                                        // A null entry belongs to a swimlane with no login, name
                                        // or email arguments. It is written as an ArrayOfString
                                        // marked xsi:nil="true", so positions still line up with
                                        // the source and destination lists.
                                        theWriter.WriteAttributeString("xsi", "nil", "http://www.w3.org/2001/XMLSchema-instance", "true");
                                    }

                                    theWriter.WriteEndElement();
                                }

                                theWriter.WriteEndElement();
                            }

                            // Field pairs follow the same rule as swimlanes: both blocks are
                            // written together and only when at least one matched pair exists.
                            if (theThis.sourceFields != null && theThis.sourceFields.Length > 0)
                            {
                                theWriter.WriteStartElement("SourceFields");

                                for (int i = 0; i < theThis.sourceFields.Length; i++)
                                {
                                    theWriter.WriteElementString("string", theThis.sourceFields[i]);
                                }

                                theWriter.WriteEndElement();

                                theWriter.WriteStartElement("DestinationFields");

                                for (int i = 0; i < theThis.destinationFields.Length; i++)
                                {
                                    theWriter.WriteElementString("string", theThis.destinationFields[i]);
                                }

                                theWriter.WriteEndElement();
                            }

                            // Closes the root element; closing the writer flushes everything into
                            // theStringWriter, so ToString below returns the complete document.
                            theWriter.WriteEndElement();

                            theWriter.WriteEndDocument();
                            theWriter.Close();

                            string theXml = theStringWriter.ToString();
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("XML: {0}", theXml);
                            }

                            // Submits the XML as a "formprocesslaunch" entry that names the
                            // executor type and its assembly, together with the site URL the
                            // request was built for.
                            WFPluginUtil.InsertServiceEntry
                                (theStartDate,
                                "formprocesslaunch",
                                theXml,
                                SVCoreUtility.ZenteVexAssemblyName,
                                "ZenteVex.Service.FormProcessLaunchExecutor",
                                theThis.hostName + theThis.relativeURL);
                        }
                        catch (Exception e)
                        {
                            // On the thread-pool path this rethrow ends in the catch inside
                            // OnWorkFlowEvent, which logs it again and stops it there.
                            logger.Error("Exception thrown: {0}", e.ToString());
                            throw e;
                        }
                    }
                }
            );

            trace_logger.Exiting();
        }

        /// <summary>
        /// Entry point for the workflow action. It reads FormXml from the current item and parses
        /// the arguments with substitution. It keeps only swimlane and field indexes that appear on
        /// both the source and destination sides, fills the instance fields, then runs
        /// InsertListItems. It returns true whenever it gets to the end: synchronous errors
        /// propagate, but errors on a new thread are only logged.
        /// </summary>
        public bool OnWorkFlowEvent()
        {
            trace_logger.Entering();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Site Url: " + this.relativeURL);
                logger.Debug("Host: " + this.hostName);
                logger.Debug("Web Guid: " + this.webId);
                logger.Debug("List Name: " + this.listName);
                logger.Debug("List Guid: " + this.listId);
                logger.Debug("Item Id: " + this.itemId);
            }

            logger.Info("About to process action parameters.");
            // WFParms splits the raw argument string into named parameters; the switch below
            // compares the key names in lower case.
            WFParms theParms = new WFParms();
            theParms.parse(this.arguments, false);

            String[] theKeys = theParms.getKeys();
            String theProcessDefinitionName = null;
            string theProcessInstanceName = null;
            string theForm = null;
            bool newThread = false;
            string theFormXml = null;

            // FormXml is read under elevated privileges so that the substitutions below can draw
            // values from the submitted form.
            SVCoreUtility.RunWithElevatedPrivileges
            (
                delegate()
                {
                    using (SiteWebPair theSiteWebPair = SVCoreUtility.GetSiteWebPair(this.hostName + this.relativeURL))
                    {
                        SPSite theSite = theSiteWebPair.Site;
                        SPWeb theWeb = theSiteWebPair.Web;

                        SPList theList = theWeb.Lists[this.listName];
                        SPListItem theListItem = theList.GetItemById(this.itemId);
                        theFormXml = (string)theListItem["FormXml"];
                    }                    
                }
            );

            // Each table is keyed by the index suffix after the prefix, so sourceswimlane2 and
            // destinationswimlane2 both land under "2"; assigning the same suffix twice keeps the
            // last value.
            Hashtable theSourceSwimlanes = new Hashtable();
            Hashtable theDestinationSwimlanes = new Hashtable();

            Hashtable theSourceFields = new Hashtable();
            Hashtable theDestinationFields = new Hashtable();

            // Maps a suffix to a string[3] of login, name and email, filled by the
            // sourceswimlanelogin, sourceswimlanename and sourceswimlaneemail arguments.
            Hashtable thePseudoSwimlanes = new Hashtable();

            bool theAutoSyncFields = false;

            foreach (String theKey in theKeys)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Key: {0}", theKey);
                    logger.Debug("Value: {0}", theParms.getParm(theKey));
                }
                switch (theKey.ToLower())
                {
                    case "processname":

                        // The processname argument becomes the process definition name, not the
                        // instance name.
                        theProcessDefinitionName = this.ProcessArgumentSubstitutions(theParms.getParm(theKey), theFormXml);
                        break;

                    case "processinstancename":

                        theProcessInstanceName = this.ProcessArgumentSubstitutions(theParms.getParm(theKey), theFormXml);
                        break;

                    case "form":

                        theForm = this.ProcessArgumentSubstitutions(theParms.getParm(theKey), theFormXml);
                        break;

                    case "newthread":

                        // newthread is interpreted as given, without substitution.
                        newThread = PluginUtil.IsAffirmative(theParms.getParm(theKey));
                        break;

                    case "autosyncfields":

                        // Unlike the other substituted arguments, this one is substituted without
                        // the form XML and is always fetched by its lower-case key.
                        theAutoSyncFields = PluginUtil.IsAffirmative(this.ProcessArgumentSubstitutions(theParms.getParm("autosyncfields")));
                        break;

                    default:

                        // Indexed arguments are recognized by prefix. The sourceswimlanelogin,
                        // name and email prefixes are tested before plain sourceswimlane, which is
                        // a prefix of all three and would otherwise capture them; for
                        // destinationswimlane3 the suffix is "3".
                        if (theKey.StartsWith("destinationswimlane"))
                        {
                            logger.Info("Found a destination swimlane.");

                            string theSuffix = theKey.Substring("destinationswimlane".Length);
                            theDestinationSwimlanes[theSuffix] = theParms.getParm(theKey);
                            break;

                        }

                        if (theKey.StartsWith("sourcefield"))
                        {
                            logger.Info("Found a source field.");

                            string theSuffix = theKey.Substring("sourcefield".Length);
                            theSourceFields[theSuffix] = theParms.getParm(theKey);
                            break;
                        }

                        if (theKey.StartsWith("destinationfield"))
                        {
                            logger.Info("Found a destination field.");

                            string theSuffix = theKey.Substring("destinationfield".Length);
                            theDestinationFields[theSuffix] = theParms.getParm(theKey);
                            break;
                        }

                        if (theKey.StartsWith("sourceswimlanelogin"))
                        {
                            logger.Info("Found a swimlane login field.");

                            string theSuffix = theKey.Substring("sourceswimlanelogin".Length);
                            // A login, name or email argument on its own is enough to register the
                            // source swimlane. The suffix itself is stored as its value unless an
                            // earlier argument already set one for this suffix.
                            if (theSourceSwimlanes[theSuffix] == null)
                            {
                                theSourceSwimlanes[theSuffix] = theSuffix;
                            }

                            // The triple is created on first use, so login, name and email
                            // arguments can arrive in any order and still fill the same array.
                            string[] thePseudoSwimlane = (string[])thePseudoSwimlanes[theSuffix];
                            if (thePseudoSwimlane == null)
                            {
                                thePseudoSwimlane = new string[3];
                                thePseudoSwimlanes[theSuffix] = thePseudoSwimlane;
                            }

                            thePseudoSwimlane[0] = this.ProcessArgumentSubstitutions(theParms.getParm(theKey), theFormXml);

                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Login set to: {0}", thePseudoSwimlane[0]);
                            }

                            break;
                        }

                        if (theKey.StartsWith("sourceswimlanename"))
                        {
                            logger.Info("Found a swimlane name field.");

                            string theSuffix = theKey.Substring("sourceswimlanename".Length);
                            if (theSourceSwimlanes[theSuffix] == null)
                            {
                                theSourceSwimlanes[theSuffix] = theSuffix;
                            }

                            string[] thePseudoSwimlane = (string[])thePseudoSwimlanes[theSuffix];
                            if (thePseudoSwimlane == null)
                            {
                                thePseudoSwimlane = new string[3];
                                thePseudoSwimlanes[theSuffix] = thePseudoSwimlane;
                            }

                            thePseudoSwimlane[1] = this.ProcessArgumentSubstitutions(theParms.getParm(theKey), theFormXml);

                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Name set to: {0}", thePseudoSwimlane[1]);
                            }

                            break;
                        }

                        if (theKey.StartsWith("sourceswimlaneemail"))
                        {
                            logger.Info("Found a swimlane email field.");

                            string theSuffix = theKey.Substring("sourceswimlaneemail".Length);
                            if (theSourceSwimlanes[theSuffix] == null)
                            {
                                theSourceSwimlanes[theSuffix] = theSuffix;
                            }

                            string[] thePseudoSwimlane = (string[])thePseudoSwimlanes[theSuffix];
                            if (thePseudoSwimlane == null)
                            {
                                thePseudoSwimlane = new string[3];
                                thePseudoSwimlanes[theSuffix] = thePseudoSwimlane;
                            }

                            thePseudoSwimlane[2] = this.ProcessArgumentSubstitutions(theParms.getParm(theKey), theFormXml);

                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Email set to: {0}", thePseudoSwimlane[2]);
                            }

                            break;
                        }

                        if (theKey.StartsWith("sourceswimlane"))
                        {
                            logger.Info("Found a source swimlane.");

                            string theSuffix = theKey.Substring("sourceswimlane".Length);
                            // A plain sourceswimlane argument always overwrites, so its value
                            // replaces any suffix placeholder stored by a login, name or email
                            // argument.
                            theSourceSwimlanes[theSuffix] = theParms.getParm(theKey);
                        }

                        break;
                }
            }

            // Only indexes present on both sides survive. For example, sources 1, 2 and 3 with
            // destinations 2, 3 and 4 keep 2 and 3, while 1 and 4 are logged and dropped. A
            // dropped index's pseudo swimlane entry is never read, because the arrays below are
            // built from the source keys only.
            if (theSourceSwimlanes.Count > 0 || theDestinationSwimlanes.Count > 0)
            {
                logger.Info("About to validate the swimlane indexes.");

                ISet theSourceIndexes = new ListSet();                
                theSourceIndexes.AddAll(theSourceSwimlanes.Keys);
                ISet theDestinationIndexes = new ListSet();
                theDestinationIndexes.AddAll(theDestinationSwimlanes.Keys);

                ISet theExceptions = theSourceIndexes.Minus(theDestinationIndexes);

                if (theExceptions.Count > 0)
                {
                    logger.Warn("There are source swimlanes specified that do not have corresponding destination swimlanes.  These will not be processed.");

                    foreach (object theException in theExceptions)
                    {
                        logger.Warn("Source Swimlane index without Destination: " + theException);
                        theSourceSwimlanes.Remove(theException);
                    }
                }

                theExceptions = theDestinationIndexes.Minus(theSourceIndexes);

                if (theExceptions.Count > 0)
                {
                    logger.Warn("There are destination swimlanes specified that do not have corresponding source swimlanes.  These will not be processed.");

                    foreach (object theException in theExceptions)
                    {
                        logger.Warn("Destination Swimlane index without Source: " + theException);
                        theDestinationSwimlanes.Remove(theException);
                    }
                }

                logger.Info("Validated the swimlane indexes.");
            }

            // Fields get the same both-sides check: an index is kept only when a sourcefield and a
            // destinationfield share it.
            if (theSourceFields.Count > 0 || theDestinationFields.Count > 0)
            {
                logger.Info("About to validate the field indexes.");

                ISet theSourceIndexes = new ListSet();
                theSourceIndexes.AddAll(theSourceFields.Keys);
                ISet theDestinationIndexes = new ListSet();
                theDestinationIndexes.AddAll(theDestinationFields.Keys);

                ISet theExceptions = theSourceIndexes.Minus(theDestinationIndexes);

                if (theExceptions.Count > 0)
                {
                    logger.Warn("There are source fields specified that do not have corresponding destination fields.  These will not be processed.");

                    foreach (object theException in theExceptions)
                    {
                        logger.Warn("Source field index without Destination: " + theException);
                        theSourceFields.Remove(theException);
                    }
                }

                theExceptions = theDestinationIndexes.Minus(theSourceIndexes);

                if (theExceptions.Count > 0)
                {
                    logger.Warn("There are destination fields specified that do not have corresponding source fields.  These will not be processed.");

                    foreach (object theException in theExceptions)
                    {
                        logger.Warn("Destination field index without Source: " + theException);
                        theDestinationFields.Remove(theException);
                    }
                }

                logger.Info("Validated the field indexes.");
            }

            logger.Info("Processed action parameters.");
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Process Definition Name: {0}", theProcessDefinitionName);
                logger.Debug("Form: {0}", theForm);
                logger.Debug("New Thread: {0}", newThread);
            }

            // Each key is looked up in all three tables in the same pass, so entry i of every
            // array belongs to the same index even though Hashtable enumeration order is
            // unspecified. thePseudoSwimlanes[theKey] is null when that index had no login, name
            // or email argument.
            if (theSourceSwimlanes.Count > 0)
            {
                ArrayList theSourceValues = new ArrayList();
                ArrayList theDestinationValues = new ArrayList();
                ArrayList thePseudoSwimlaneValues = new ArrayList();

                foreach (string theKey in theSourceSwimlanes.Keys)
                {
                    theSourceValues.Add(theSourceSwimlanes[theKey]);
                    theDestinationValues.Add(theDestinationSwimlanes[theKey]);
                    thePseudoSwimlaneValues.Add(thePseudoSwimlanes[theKey]);
                }

                // ToArray with an explicit element type produces a real string[] (and string[][]
                // for the pseudo swimlanes), which the casts require.
                this.sourceSwimlanes = (string[])theSourceValues.ToArray(System.Type.GetType("System.String"));
                this.destinationSwimlanes = (string[])theDestinationValues.ToArray(System.Type.GetType("System.String"));
                this.pseudoSwimlanes = (string[][])thePseudoSwimlaneValues.ToArray(System.Type.GetType("System.String[]"));
            }

            if (theSourceFields.Count > 0)
            {
                ArrayList theSourceValues = new ArrayList();
                ArrayList theDestinationValues = new ArrayList();

                foreach (string theKey in theSourceFields.Keys)
                {
                    theSourceValues.Add(theSourceFields[theKey]);
                    theDestinationValues.Add(theDestinationFields[theKey]);
                }

                this.sourceFields = (string[])theSourceValues.ToArray(System.Type.GetType("System.String"));
                this.destinationFields = (string[])theDestinationValues.ToArray(System.Type.GetType("System.String"));
            }

            // For example, list GUID G and item id 7 give "G;7".
            this.referenceId = this.listId.ToString() + ";" + this.itemId.ToString();

            // Without a processinstancename, the instance is named with the definition name, " - "
            // and DateTime.Now.ToString() formatted in the current culture.
            if (theProcessInstanceName == null || theProcessInstanceName.Length == 0)
            {
                theProcessInstanceName = theProcessDefinitionName + " - " + System.DateTime.Now.ToString();
            }

            this.processDefinitionName = theProcessDefinitionName;
            this.formName = theForm;

            this.processName = theProcessInstanceName;
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Process Name: {0}", theProcessInstanceName);
                logger.Debug("Process Definition Name: {0}", this.processDefinitionName);
                logger.Debug("Form Name: {0}", this.formName);
            }
            // This site/web pair is opened outside RunWithElevatedPrivileges, so CurrentUser
            // reflects the account the event runs under rather than the elevated one.
            using (SiteWebPair theSiteWebPair = SVCoreUtility.GetSiteWebPair(this.hostName + this.relativeURL))
            {
                SPSite theSite = theSiteWebPair.Site;
                SPWeb theWeb = theSiteWebPair.Web;
                this.currentUser = theWeb.CurrentUser;
            }
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Current User: {0}", this.currentUser.LoginName);
            }

            this.autoSync = theAutoSyncFields;

            // The queued work gets this object as its state, so the fields set above are read
            // later on a pool thread. Exceptions there are logged and go no further, and this
            // method returns true without waiting.
            if (newThread)
            {
                System.Threading.ThreadPool.QueueUserWorkItem(delegate(Object theState)
                {
                    try
                    {
                        LaunchFormPlugin.InsertListItems(theState);
                    }
                    catch (Exception e)
                    {
                        logger.Error("Exception thrown: {0}", e.ToString());
                    }
                }, this);
            }
            else
            {
                // On the synchronous path any exception from InsertListItems propagates to the
                // workflow caller.
                LaunchFormPlugin.InsertListItems(this);
            }

            trace_logger.Exiting();

            return true;
        }

        #endregion Private Methods
    }

#pragma warning restore 1591
}

/*
 * Workflow plugin action that reads its action arguments, resolves participants and queues one
 * form-process launch request per participant group as an XML service entry. OnWorkFlowEvent
 * parses and validates the arguments, copies them into instance fields and then calls
 * InsertListItems, either inline or on a ThreadPool thread, passing the plugin itself as state.
 * InsertListItems gathers SharePoint users from a queried user list or from a site group into
 * groups through GetGroup and AddUsers. It then builds the XML with JoinUsers and WriteArray and
 * hands it to WFPluginUtil.InsertServiceEntry. The instance fields must be fully set before
 * InsertListItems runs, because it reads only them and the inherited context values.
 */
using RaltaFen.DataAccessLayer;
using System;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;
using System.Resources;
using System.Reflection;
using System.Web;
using System.Threading;
using System.Security.Principal;
using System.IO;
using System.Xml;
using Microsoft.SharePoint;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow.Eval;
using ZenteVex.PluginHelper;
using SPSite = Microsoft.SharePoint.SPSite;

namespace ZenteVex.Plugin
{
    public partial class FormProcessLaunchPlugin : PluginCommon, IWFPluginAction
    {
        /// <summary>
        /// Static initializers run inside the type initializer, so GetCurrentMethod().DeclaringType
        /// is this class and the logger takes its full type name; the trace and timer loggers
        /// prefix that name.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// Supplies the localized message for the missing-parameter exceptions thrown by
        /// OnWorkFlowEvent.
        /// </summary>
        private static ResourceManager rm = new ResourceManager("ZenteVex.Plugin.DalsaLin", Assembly.GetExecutingAssembly());

        #region instance_variables
        /// <summary>
        /// These fields are set by OnWorkFlowEvent and read by the static InsertListItems through
        /// the instance passed to it as state.
        /// </summary>
        private string processName;
        private string processDefinitionName;
        private string swimLane;
        private string site;
        private string siteGroup;
        private string formName;
        private string userSite;
        private string userList;
        private string userColumn;
        private string query;
        /// <summary>
        /// List id and item id of the triggering item, joined by a semicolon and written as
        /// SourceReferenceId.
        /// </summary>
        private string originalReferenceId;
        private string groupColumn;
        private string repeatingGroup;

        /// <summary>
        /// When true, every user list item falls into one group, so only one launch entry is
        /// queued.
        /// </summary>
        private bool singleProcess;
        private bool autoSync;
        private string[] sourceFields;
        private string[] destinationFields;
        /// <summary>
        /// swimLanes and userColumns are parallel: userColumns[i] names the column whose users fill
        /// swimLanes[i].
        /// </summary>
        private ArrayList swimLanes;
        private ArrayList userColumns;
        /// <summary>
        /// Paired by index: source xpath i goes with destination xpath i.
        /// </summary>
        private ArrayList repeatingSectionSourceFields;
        private ArrayList repeatingsectionDestinationFields;
        /// <summary>
        /// Its Name becomes the launcher recorded in each queued entry.
        /// </summary>
        private WindowsIdentity identity;
        /// <summary>
        /// Set from resolveswimlanes; bool.TryParse leaves it false when the value cannot be
        /// parsed.
        /// </summary>
        private bool bRunChildParticipantResolvers;
        #endregion

        /// <summary>
        /// Returns true once the entries are queued or handed to the thread pool; missing required
        /// arguments throw instead.
        /// </summary>
        public bool OnWorkFlowEvent()
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Site Url: " + relativeURL);
                logger.Debug("Host: " + hostName);
                logger.Debug("Web Guid: " + webId);
                logger.Debug("List Name: " + listName);
                logger.Debug("List Guid: " + listId);
                logger.Debug("Item Id: " + itemId);
            }

            logger.Info("About to process action parameters.");

            WFParms pms = new WFParms();
            pms.parse(arguments, false);
            string[] keys = pms.getKeys();
            string theSite = null;
            string theProcessDefinitionName = null;
            string theForm = null;
            string theSiteGroup = null;
            string theSwimLane = null;
            ArrayList alstSwimLanes = new ArrayList();
            bool newThread = false;
            string userSite = null;
            string userList = null;
            string userColumn = null;
            string query = null;
            string groupColumn = null;
            ArrayList alstUserColumns = new ArrayList();
            Hashtable sourceFieldsTable = new Hashtable();
            Hashtable destinationFieldsTable = new Hashtable();
            // Reset on each call because these are instance fields; without this, repeated events
            // would keep appending xpaths from earlier runs.
            repeatingSectionSourceFields = new ArrayList();
            repeatingsectionDestinationFields = new ArrayList();
            bool bSingleProcess = false;
            // singleprocess and autosyncfields are read by name here rather than in the key loop,
            // and substitution runs before the yes/no test.
            if (pms.getParm("singleprocess") != null)
            {
                bSingleProcess = PluginUtil.IsAffirmative(ProcessArgumentSubstitutions(pms.getParm("singleprocess")));
            }
            bool bAutoSync = false;
            if (pms.getParm("autosyncfields") != null)
            {
                bAutoSync = PluginUtil.IsAffirmative(ProcessArgumentSubstitutions(pms.getParm("autosyncfields")));
            }

            // Keys compare case-insensitively through ToLower, except the sourcefield and
            // destinationfield prefixes, which are case-sensitive. Only site, processname, form,
            // sitegroup, swimlane and the three user-list keys pass through
            // ProcessArgumentSubstitutions; newthread, query, groupcolumn, repeatinggroup and the
            // xpath values are used raw.
            foreach (string key in keys)
            {
                if (logger.IsDebugEnabled)
                    logger.Debug("Processing Key: {0}", key);

                if (key.ToLower().Equals("site"))
                {
                    theSite = ProcessArgumentSubstitutions(pms.getParm(key));
                }
                else if (key.ToLower().Equals("processname"))
                {
                    theProcessDefinitionName = ProcessArgumentSubstitutions(pms.getParm(key));
                }
                else if (key.ToLower().Equals("form"))
                {
                    theForm = ProcessArgumentSubstitutions(pms.getParm(key));
                }
                else if (key.ToLower().Equals("sitegroup"))
                {
                    theSiteGroup = ProcessArgumentSubstitutions(pms.getParm(key));
                }
                else if (key.ToLower().Equals("swimlane"))
                {
                    theSwimLane = ProcessArgumentSubstitutions(pms.getParm(key));
                }
                else if (key.ToLower().Equals("newthread"))
                {
                    newThread = PluginUtil.IsAffirmative(pms.getParm(key));
                }
                else if (key.ToLower().Equals("usersite"))
                {
                    userSite = ProcessArgumentSubstitutions(pms.getParm(key));
                }
                else if (key.ToLower().Equals("userlist"))
                {
                    userList = ProcessArgumentSubstitutions(pms.getParm(key));
                }
                else if (key.ToLower().Equals("usercolumn"))
                {
                    userColumn = ProcessArgumentSubstitutions(pms.getParm(key));
                }
                else if (key.ToLower().Equals("query"))
                {
                    query = pms.getParm(key);
                }
                else if (key.ToLower().Equals("groupcolumn"))
                {
                    groupColumn = pms.getParm(key);
                }
                else if (key.ToLower().Equals("repeatinggroupfieldxpath"))
                {
                    // Only the unnumbered xpath keys are added here; numbered ones are collected
                    // by the loops further down.
                    repeatingSectionSourceFields.Add(pms.getParm(key));
                }
                else if (key.ToLower().Equals("fielddestinationxpath"))
                {
                    repeatingsectionDestinationFields.Add(pms.getParm(key));
                }
                else if (key.ToLower().Equals("repeatinggroup"))
                {
                    repeatingGroup = pms.getParm(key);
                }
                else if (key.ToLower().Equals("resolveswimlanes"))
                {
                    bool.TryParse(pms.getParm(key), out bRunChildParticipantResolvers);
                }
                else if (key.StartsWith("sourcefield"))
                {
                    logger.Info("Found a source field.");
                    string suffix = key.Substring("sourcefield".Length);
                    sourceFieldsTable[suffix] = pms.getParm(key);
                }
                else if (key.StartsWith("destinationfield"))
                {
                    logger.Info("Found a destination field.");
                    string suffix = key.Substring("destinationfield".Length);
                    destinationFieldsTable[suffix] = pms.getParm(key);
                }
            }

            // Index 0 is optional. Numbering from 1 continues until the first index whose swim
            // lane or user column is missing or empty. Example: swimlane1, swimlane2 and swimlane4
            // with matching user columns yield lanes 1 and 2 only.
            if (pms.getParm("swimlane0") != null && pms.getParm("usercolumn0") != null && pms.getParm("swimlane0").Length > 0 && pms.getParm("usercolumn0").Length > 0)
            {
                alstSwimLanes.Add(pms.getParm("swimlane0"));
                alstUserColumns.Add(pms.getParm("usercolumn0"));
            }
            for (int idx = 1; ; ++idx)
            {
                string aSwimLane = pms.getParm("swimlane" + idx.ToString());
                string aUserColumn = pms.getParm("usercolumn" + idx.ToString());
                if (aSwimLane != null && aSwimLane.Length > 0 && aUserColumn != null && aUserColumn.Length > 0)
                {
                    alstSwimLanes.Add(aSwimLane);
                    alstUserColumns.Add(aUserColumn);
                }
                else
                    break;
            }

            // Same numbering rule as the swim lanes; these pairs are appended after any unnumbered
            // xpath pair taken in the key loop.
            if (pms.getParm("repeatinggroupfieldxpath0") != null && pms.getParm("fielddestinationxpath0") != null && pms.getParm("repeatinggroupfieldxpath0").Length > 0 && pms.getParm("fielddestinationxpath0").Length > 0)
            {
                repeatingSectionSourceFields.Add(pms.getParm("repeatinggroupfieldxpath0"));
                repeatingsectionDestinationFields.Add(pms.getParm("fielddestinationxpath0"));
            }
            for (int idx = 1; ; ++idx)
            {
                string repeatinggroupfieldxpath = pms.getParm("repeatinggroupfieldxpath" + idx.ToString());
                string fielddestinationxpath = pms.getParm("fielddestinationxpath" + idx.ToString());
                if (repeatinggroupfieldxpath != null && repeatinggroupfieldxpath.Length > 0 && fielddestinationxpath != null && fielddestinationxpath.Length > 0)
                {
                    repeatingSectionSourceFields.Add(repeatinggroupfieldxpath);
                    repeatingsectionDestinationFields.Add(fielddestinationxpath);
                }
                else
                    break;
            }

            // Each source field is paired with the destination under the same suffix, so the order
            // follows the Hashtable but the pairs stay aligned. A suffix with no destination gives
            // a null entry, which is written as an empty string element. With no source fields
            // both arrays keep their prior values, and they are omitted from the XML while null.
            if (sourceFieldsTable.Count > 0)
            {
                logger.Info("Source fields are present.");
                ArrayList alstSrcFlds = new ArrayList();
                ArrayList alstDstFlds = new ArrayList();
                foreach (string suffix in sourceFieldsTable.Keys)
                {
                    alstSrcFlds.Add(sourceFieldsTable[suffix]);
                    alstDstFlds.Add(destinationFieldsTable[suffix]);
                }
                sourceFields = (String[])alstSrcFlds.ToArray(typeof(string));
                destinationFields = (String[])alstDstFlds.ToArray(typeof(string));
            }

            logger.Info("Processed action parameters.");

            // Together these checks require site, processname, form and swimlane. usersite,
            // userlist and usercolumn are optional, and without usersite the site group supplies
            // the participants.
            if (theSwimLane == null || theSwimLane.Length == 0)
            {
                if (userSite == null || userSite.Length == 0 || userList == null || userList.Length == 0 || userColumn == null || userColumn.Length == 0)
                {
                    logger.Error("Missing arguments.  Throwing an exception.");
                    throw new Exception(rm.GetString("Plugin.FormProcessLaunchPlugin.MissingParameters"));
                }
            }
            if (theSite == null || theSite.Length == 0 || theProcessDefinitionName == null || theProcessDefinitionName.Length == 0 || theForm == null || theForm.Length == 0 || theSwimLane == null || theSwimLane.Length == 0)
            {
                logger.Info("Missing arguments.  Throwing an exception.");
                throw new Exception(rm.GetString("Plugin.FormProcessLaunchPlugin.MissingParameters"));
            }
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Site: {0}", theSite);
                logger.Debug("Process Definition Name: {0}", theProcessDefinitionName);
                logger.Debug("Form: {0}", theForm);
                logger.Debug("Site Group: {0}", theSiteGroup);
                logger.Debug("Swimlane: {0}", theSwimLane);
                logger.Debug("Host Name: {0}", hostName);
                logger.Debug("List Id: {0}", listId);
                logger.Debug("List Name: {0}", listName);
                logger.Debug("Web Id: {0}", webId);
                logger.Debug("Item Id: {0}", itemId);
                logger.Debug("Relative Url: {0}", relativeURL);
                logger.Debug("Process Id: {0}", processId);
                logger.Debug("Assignment Id: {0}", assignmentId);
                logger.Debug("Single Process: {0}", bSingleProcess);
                logger.Debug("User Site: {0}", userSite);
                logger.Debug("User List: {0}", userList);
                logger.Debug("User Column: {0}", userColumn);
                logger.Debug("Group Column: {0}", groupColumn);
                logger.Debug("Additional Swimlanes Count: {0}", alstSwimLanes.Count);
                logger.Debug("Additional User Column Count: {0}", alstUserColumns.Count);
                for (int idx = 0; idx < alstSwimLanes.Count; ++idx)
                {
                    logger.Debug("Addition Swimlane {0}: {1}", (idx + 1).ToString(), alstSwimLanes[idx]);
                }
                for (int idx = 0; idx < alstUserColumns.Count; ++idx)
                {
                    logger.Debug("Addition User Column {0}: {1}", (idx + 1).ToString(), alstUserColumns[idx]);
                }
            }

            // Example: list id G and item 7 give "G;7".
            string originalRefIdStr = listId.ToString() + ";" + itemId;
            // Appends the current local time in the default string format of the running thread's
            // culture.
            string processNameStr = theProcessDefinitionName + " - " + DateTime.Now;

            processDefinitionName = theProcessDefinitionName;
            processName = processNameStr;
            site = theSite;
            siteGroup = theSiteGroup;
            swimLane = theSwimLane;
            formName = theForm;
            this.userSite = userSite;
            this.userList = userList;
            this.userColumn = userColumn;
            swimLanes = alstSwimLanes;
            userColumns = alstUserColumns;
            this.query = query;
            this.groupColumn = groupColumn;
            originalReferenceId = originalRefIdStr;

            singleProcess = bSingleProcess;
            autoSync = bAutoSync;
            // Taken before any thread switch, so the launcher is the account seen on the
            // triggering thread.
            identity = WindowsIdentity.GetCurrent();

            // On the pool thread, exceptions are only logged, since one escaping a pool work item
            // would end the process; the caller gets true either way. When run inline, exceptions
            // propagate to the caller.
            if (newThread)
                ThreadPool.QueueUserWorkItem(delegate(Object theState)
                {
                    try
                    {
                        InsertListItems(theState);
                    }
                    catch (Exception e)
                    {
                        logger.Error("Exception thrown: {0}", e.ToString());
                    }
                }, this);
            else
                InsertListItems(this);

            trace_logger.Exiting();
            return true;
        }

        /// <summary>
        /// Queues one "formprocesslaunch" entry for the FormProcessLaunchExecutor per group of
        /// participants. The participants are the users named in the user column (and the numbered
        /// user columns, for the numbered swim lanes) of the user list items that the query selects,
        /// or else the members of the site group. Items with the same group column value share one
        /// process; with singleprocess all of them do; otherwise each item starts its own.
        /// Static so it can serve as a ThreadPool WaitCallback.
        /// </summary>
        private static void InsertListItems(Object o)
        {
            trace_logger.Entering();

            // All inputs come from the plugin instance passed in; theLaneCount is the number of
            // additional swim lanes.
            FormProcessLaunchPlugin theThis = (FormProcessLaunchPlugin)o;
            int theLaneCount = theThis.swimLanes == null ? 0 : theThis.swimLanes.Count;

            // Each group: the participant lists, [0] for the swim lane and [1 + i] for swimLanes[i].
            ArrayList theGroupKeys = new ArrayList();
            Hashtable theGroups = new Hashtable();

            // Both the participant lookup and the queuing of entries run inside this delegate.
            SVCoreUtility.RunWithElevatedPrivileges
            (
                delegate()
                {
                    if (theThis.userSite != null && theThis.userSite.Length > 0)
                    {
                        using (SiteWebPair theUserPair = SVCoreUtility.GetSiteWebPair(theThis.userSite))
                        {
                            SPWeb theUserWeb = theUserPair.Web;
                            SPList theUserList = theUserWeb.Lists[theThis.userList];
                            SPQuery theQuery = new SPQuery();
                            if (theThis.query != null && theThis.query.Length > 0)
                                theQuery.Query = theThis.query;
                            int theRow = 0;
                            // If the query matches no items, no group is created and nothing is
                            // queued.
                            foreach (SPListItem theItem in theUserList.GetItems(theQuery))
                            {
                                // Group key: "" with singleprocess; otherwise the group column
                                // value as text, where a null value also becomes ""; otherwise a
                                // running row number, which gives each item its own group.
                                // Example: items with Region A, B, A form two groups, keyed A and
                                // B and queued in that order.
                                string theKey = theThis.singleProcess ? "" :
                                    (theThis.groupColumn != null && theThis.groupColumn.Length > 0) ? Convert.ToString(theItem[theThis.groupColumn]) : (theRow++).ToString();
                                ArrayList[] theGroup = GetGroup(theGroups, theGroupKeys, theKey, theLaneCount);
                                // Lane 0 takes the primary user column; lane i + 1 takes
                                // userColumns[i] of the same item.
                                AddUsers(theGroup[0], theUserWeb, theItem[theThis.userColumn]);
                                for (int i = 0; i < theLaneCount; i++)
                                    AddUsers(theGroup[i + 1], theUserWeb, theItem[(string)theThis.userColumns[i]]);
                            }
                        }
                    }
                    else
                    {
                        // Without a user site there is exactly one group, keyed "". Its primary
                        // lane holds the site group members and its additional lanes stay empty.
                        // With no site group, the entry is still queued, with no participants.
                        using (SiteWebPair thePair = SVCoreUtility.GetSiteWebPair(theThis.site))
                        {
                            ArrayList[] theGroup = GetGroup(theGroups, theGroupKeys, "", theLaneCount);
                            if (theThis.siteGroup != null && theThis.siteGroup.Length > 0)
                            {
                                foreach (SPUser theUser in thePair.Web.SiteGroups[theThis.siteGroup].Users)
                                    theGroup[0].Add(theUser);
                            }
                        }
                    }

                    // Entries are queued in theGroupKeys order, one per group.
                    using (SiteWebPair thePair = SVCoreUtility.GetSiteWebPair(theThis.site))
                    {
                        // EnsureUser resolves the captured account in the target web, adding it
                        // there if it is not yet a user.
                        SPUser theLauncher = thePair.Web.EnsureUser(theThis.identity.Name);
                        foreach (string theKey in theGroupKeys)
                        {
                            ArrayList[] theGroup = (ArrayList[])theGroups[theKey];
                            StringWriter theStringWriter = new StringWriter();
                            XmlTextWriter theWriter = new XmlTextWriter(theStringWriter);
                            theWriter.WriteStartDocument();
                            // Element names and order define the payload of the queued entry;
                            // participant lists are written as comma-joined strings.
                            theWriter.WriteStartElement("FormProcessLaunchExecutor");
                            theWriter.WriteAttributeString("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
                            theWriter.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
                            theWriter.WriteElementString("ParticipantLoginName", JoinUsers(theGroup[0], "LoginName"));
                            theWriter.WriteElementString("ParticipantEmail", JoinUsers(theGroup[0], "Email"));
                            theWriter.WriteElementString("ParticipantName", JoinUsers(theGroup[0], "Name"));
                            theWriter.WriteElementString("FormName", theThis.formName);
                            theWriter.WriteElementString("SwimLane", theThis.swimLane);
                            theWriter.WriteElementString("Site", thePair.Web.Url);
                            theWriter.WriteElementString("LoginName", theLauncher.LoginName);
                            theWriter.WriteElementString("Email", theLauncher.Email);
                            theWriter.WriteElementString("UserId", theLauncher.ID.ToString());
                            theWriter.WriteElementString("Name", theLauncher.Name);
                            theWriter.WriteElementString("ProcessName", theThis.processName);
                            theWriter.WriteElementString("ProcessDefinitionName", theThis.processDefinitionName);
                            // processId comes from the inherited workflow context and records the
                            // launching process's id.
                            theWriter.WriteElementString("ParentProcessId", theThis.processId.ToString());
                            // Four parallel arrays indexed by lane hold lane names, logins, emails
                            // and display names, so entry i of each refers to swimLanes[i].
                            // Example: lanes Review and Approve write two string children into
                            // each of the four elements.
                            if (theLaneCount > 0)
                            {
                                string[][] theLanes = new string[4][];
                                for (int f = 0; f < 4; f++)
                                    theLanes[f] = new string[theLaneCount];
                                for (int i = 0; i < theLaneCount; i++)
                                {
                                    theLanes[0][i] = (string)theThis.swimLanes[i];
                                    theLanes[1][i] = JoinUsers(theGroup[i + 1], "LoginName");
                                    theLanes[2][i] = JoinUsers(theGroup[i + 1], "Email");
                                    theLanes[3][i] = JoinUsers(theGroup[i + 1], "Name");
                                }
                                WriteArray(theWriter, "SwimLanes", theLanes[0]);
                                WriteArray(theWriter, "ParticipantLoginNames", theLanes[1]);
                                WriteArray(theWriter, "ParticipantEmails", theLanes[2]);
                                WriteArray(theWriter, "ParticipantNames", theLanes[3]);
                            }
                            // WriteArray omits these elements when their arrays are null or empty.
                            WriteArray(theWriter, "SourceFields", theThis.sourceFields);
                            WriteArray(theWriter, "DestinationFields", theThis.destinationFields);
                            WriteArray(theWriter, "SourceRepeatingSectionFieldValue", (string[])theThis.repeatingSectionSourceFields.ToArray(typeof(string)));
                            WriteArray(theWriter, "RepeatingSectionValueDestinationXpath", (string[])theThis.repeatingsectionDestinationFields.ToArray(typeof(string)));
                            theWriter.WriteElementString("SourceReferenceId", theThis.originalReferenceId);
                            // CreateItem is always true; AutoSync and ResolveSwimlanes are written
                            // as lowercase true or false.
                            theWriter.WriteElementString("CreateItem", "true");
                            theWriter.WriteElementString("AutoSync", theThis.autoSync.ToString().ToLower());
                            theWriter.WriteElementString("ResolveSwimlanes", theThis.bRunChildParticipantResolvers.ToString().ToLower());
                            theWriter.WriteEndElement();
                            theWriter.WriteEndDocument();
                            // Closing the writer flushes it into theStringWriter before its text
                            // is read.
                            theWriter.Close();

                            string theXml = theStringWriter.ToString();
                            if (logger.IsDebugEnabled)
                                logger.Debug("XML: {0}", theXml);

                            // Queues the entry with the current time, the formprocesslaunch type,
                            // the executor's assembly and type names, and the host plus relative
                            // URL.
                            WFPluginUtil.InsertServiceEntry(DateTime.Now, "formprocesslaunch", theXml, SVCoreUtility.ZenteVexAssemblyName,
                                "ZenteVex.Service.FormProcessLaunchExecutor", theThis.hostName + theThis.relativeURL);
                        }
                    }
                }
            );

            trace_logger.Exiting();
        }

        /// <summary>
        /// Returns the lists for theKey. On first use it creates theLaneCount + 1 empty lists and
        /// records the key, so groups are later processed in first-seen order, which a Hashtable
        /// does not keep. Example: two additional lanes give three lists.
        /// </summary>
        private static ArrayList[] GetGroup(Hashtable theGroups, ArrayList theGroupKeys, string theKey, int theLaneCount)
        {
            ArrayList[] theGroup = (ArrayList[])theGroups[theKey];
            if (theGroup == null)
            {
                theGroup = new ArrayList[theLaneCount + 1];
                for (int i = 0; i <= theLaneCount; i++)
                    theGroup[i] = new ArrayList();
                theGroups[theKey] = theGroup;
                theGroupKeys.Add(theKey);
            }
            return theGroup;
        }

        /// <summary>Adds the users a user column value names (one user or several).</summary>
        private static void AddUsers(ArrayList theUsers, SPWeb theWeb, object theValue)
        {
            // Null or empty column values add nothing. SPFieldUserValueCollection parses
            // SharePoint's id;#name lookup text, so multi-user columns yield several values, and
            // entries without a resolvable User are skipped. Users are not de-duplicated: someone
            // named in two items of one group appears twice.
            if (theValue == null || theValue.ToString().Length == 0)
                return;
            foreach (SPFieldUserValue theUserValue in new SPFieldUserValueCollection(theWeb, theValue.ToString()))
            {
                if (theUserValue.User != null)
                    theUsers.Add(theUserValue.User);
            }
        }

        /// <summary>
        /// Joins one property of each user with commas and no spaces; any property other than
        /// LoginName or Email falls back to Name. An empty list gives an empty string, so the
        /// element is still written, but empty.
        /// </summary>
        private static string JoinUsers(ArrayList theUsers, string theProperty)
        {
            StringBuilder theBuilder = new StringBuilder();
            foreach (SPUser theUser in theUsers)
            {
                if (theBuilder.Length > 0)
                    theBuilder.Append(",");
                theBuilder.Append(theProperty == "LoginName" ? theUser.LoginName : theProperty == "Email" ? theUser.Email : theUser.Name);
            }
            return theBuilder.ToString();
        }

        /// <summary>
        /// Writes theName with one string child per value, or nothing at all when the array is null
        /// or empty; a null value yields an empty string element.
        /// </summary>
        private static void WriteArray(XmlTextWriter theWriter, string theName, string[] theValues)
        {
            if (theValues == null || theValues.Length == 0)
                return;
            theWriter.WriteStartElement(theName);
            foreach (string theValue in theValues)
                theWriter.WriteElementString("string", theValue);
            theWriter.WriteEndElement();
        }
    }
}

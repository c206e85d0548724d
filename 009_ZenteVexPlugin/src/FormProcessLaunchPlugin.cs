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
using Microsoft.SharePoint;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow.Eval;
using ZenteVex.PluginHelper;
using HomeNetWorkFlow;
using Microsoft.SharePoint.SoapServer;
using SPSite = Microsoft.SharePoint.SPSite;

namespace ZenteVex.Plugin
{
    public partial class FormProcessLaunchPlugin : PluginCommon, IWFPluginAction
    {
        private static SVLogger logger = SVLogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        private static ResourceManager rm = new ResourceManager("ZenteVex.Plugin.DalsaLin", Assembly.GetExecutingAssembly());

        #region instance_variables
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
        private string originalReferenceId;
        private string groupColumn;
        private string repeatingGroup;

        private bool singleProcess;
        private bool autoSync;
        private string[] sourceFields;
        private string[] destinationFields;
        private ArrayList swimLanes;
        private ArrayList userColumns;
        private ArrayList repeatingSectionSourceFields;
        private ArrayList repeatingsectionDestinationFields;
        private WindowsIdentity identity;
        private bool bRunChildParticipantResolvers;
        #endregion

        /// <summary>
        /// Reads the action arguments, checks the required ones, copies them into fields and then
        /// starts the form process through InsertListItems, either on a pool thread or inline.
        /// Throws when site, process name, form or swim lane is missing or empty.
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
            repeatingSectionSourceFields = new ArrayList();
            repeatingsectionDestinationFields = new ArrayList();
            bool bSingleProcess = false;
            // These two flags are read up front, outside the key loop, and are false when absent.
            if (pms.getParm("singleprocess") != null)
            {
                bSingleProcess = PluginUtil.IsAffirmative(ProcessArgumentSubstitutions(pms.getParm("singleprocess")));
            }
            bool bAutoSync = false;
            if (pms.getParm("autosyncfields") != null)
            {
                bAutoSync = PluginUtil.IsAffirmative(ProcessArgumentSubstitutions(pms.getParm("autosyncfields")));
            }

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
                    // Query, group column and the xpath values are taken as given, with no
                    // argument substitution, unlike the other settings.
                    query = pms.getParm(key);
                }
                else if (key.ToLower().Equals("groupcolumn"))
                {
                    groupColumn = pms.getParm(key);
                }
                else if (key.ToLower().Equals("repeatinggroupfieldxpath"))
                {
                    // An unnumbered key lands in the same lists as the numbered pairs. The source
                    // and destination lists then stay aligned by position only if both keys are
                    // given together.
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
                    // A value that does not parse sets the flag to false, because TryParse writes
                    // false when it fails.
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

            if (pms.getParm("swimlane0") != null && pms.getParm("usercolumn0") != null && pms.getParm("swimlane0").Length > 0 && pms.getParm("usercolumn0").Length > 0)
            {
                alstSwimLanes.Add(pms.getParm("swimlane0"));
                alstUserColumns.Add(pms.getParm("usercolumn0"));
            }
            // Numbered pairs are read from 1 upward and stop at the first index where either the
            // swim lane or the user column is missing or empty. A gap ends the list, so with pairs
            // 1, 2 and 4 present, pair 4 is never read. Index 0 is optional and checked on its
            // own.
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

            if (pms.getParm("repeatinggroupfieldxpath0") != null && pms.getParm("fielddestinationxpath0") != null && pms.getParm("repeatinggroupfieldxpath0").Length > 0 && pms.getParm("fielddestinationxpath0").Length > 0)
            {
                repeatingSectionSourceFields.Add(pms.getParm("repeatinggroupfieldxpath0"));
                repeatingsectionDestinationFields.Add(pms.getParm("fielddestinationxpath0"));
            }
            // Same rule as the swim lane pairs: reading stops at the first index where either
            // xpath is missing or empty.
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

            // When no source fields were given, sourceFields and destinationFields are not
            // assigned here and keep whatever they already held.
            if (sourceFieldsTable.Count > 0)
            {
                logger.Info("Source fields are present.");
                ArrayList alstSrcFlds = new ArrayList();
                ArrayList alstDstFlds = new ArrayList();
                // Source and destination are matched by the text after the prefix. For example,
                // "sourcefield3" pairs with "destinationfield3". A source with no matching
                // destination gives a null at that position. Hashtable key order is not defined,
                // but both arrays are filled in the same loop, so the pairs stay aligned.
                foreach (string suffix in sourceFieldsTable.Keys)
                {
                    alstSrcFlds.Add(sourceFieldsTable[suffix]);
                    alstDstFlds.Add(destinationFieldsTable[suffix]);
                }
                sourceFields = (String[])alstSrcFlds.ToArray(typeof(string));
                destinationFields = (String[])alstDstFlds.ToArray(typeof(string));
            }

            logger.Info("Processed action parameters.");

            // With no swim lane, all three of user site, user list and user column must be present
            // and non-empty.
            if (theSwimLane == null || theSwimLane.Length == 0)
            {
                if (userSite == null || userSite.Length == 0 || userList == null || userList.Length == 0 || userColumn == null || userColumn.Length == 0)
                {
                    logger.Error("Missing arguments.  Throwing an exception.");
                    throw new Exception(rm.GetString("Plugin.FormProcessLaunchPlugin.MissingParameters"));
                }
            }
            // The swim lane is required here even when a user site, list and column were supplied,
            // so the earlier check only changes which case is reported first. Both checks throw
            // the same resource message.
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

            // The original reference has the form "<listId>;<itemId>". For example, a list id
            // "abc" and item 7 give "abc;7".
            string originalRefIdStr = listId.ToString() + ";" + itemId;
            // The process name is the definition name plus the current local time. For example,
            // "Leave - " followed by DateTime.Now in the current culture's format, so two launches
            // in the same second get the same name.
            string processNameStr = theProcessDefinitionName + " - " + DateTime.Now;

            processDefinitionName = theProcessDefinitionName;
            processName = processNameStr;
            site = theSite;
            siteGroup = theSiteGroup;
            swimLane = theSwimLane;
            formName = theForm;
            // The locals have the same names as the fields, so "this." is needed. Without it the
            // fields would never be assigned.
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
            // The caller's identity is captured here, on the calling thread, because a pool thread
            // started below does not inherit it.
            identity = WindowsIdentity.GetCurrent();

            // With newThread the method returns true before the process is started. Failures
            // inside InsertListItems then do not reach the caller.
            if (newThread)
                ThreadPool.QueueUserWorkItem(new WaitCallback(InsertListItems), this);
            else
                InsertListItems(this);

            trace_logger.Exiting();
            return true;
        }
    }
}

/*
 * Builds the node tree shown for a SharePoint document library. GetTree resolves the library, an
 * optional view and the root folder under elevated privileges. It also works out the caller's
 * checkout-cancel and delete permissions and turns display-type flags into moderation statuses.
 * ProcessFolder then queries that folder. In tree mode it first creates directory nodes for
 * approved subfolders through FindDirectory, then attaches one file node per list item that passes
 * the moderation, filter and flat-mode path checks. Every node draws its id from GetCounter, whose
 * static counter is shared by all instances. CreateFileNode, reached through
 * RetrieveOrCreateFileNode, builds a standalone file node's attribute table from list-item XML,
 * and SortNodes reorders a built tree.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Resources;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using ZenteVex.SVCore;
using ZenteVex.SharePoint.Impl;
using ZenteVex.Core;
using ZenteVex.WorkFlow;
using ZenteVex.Model;
using StructureMap;

namespace ZenteVex.View
{
    /// <summary>
    /// StructureMap registers this class under this name as an ITreeFactory implementation, so
    /// callers obtain it through the container rather than by construction.
    /// </summary>
    [Pluggable("ZenteVex.View.TreeFactoryServerWss3Impl")]
    public class TreeFactoryServerWss3Impl : ITreeFactory
    {
        #region private variables
        /// <summary>
        /// The three loggers are named after the declaring type, with "Trace." and "Timer."
        /// prefixes, so entry/exit tracing and timing output can be switched on apart from ordinary
        /// logging.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

        /// <summary>
        /// Static, so node ids are unique across every instance and request in the AppDomain; the
        /// first id handed out is 1.
        /// </summary>
        private static int counter = 1;
        /// <summary>
        /// Guards counter so concurrent requests never receive the same node id.
        /// </summary>
        private static object lockObject = new object();

        private static DateTime lastTry = DateTime.MinValue;
        #endregion

        /// <summary>
        /// Returns the current counter value and then increments it, both under the lock; two calls
        /// give 1, then 2.
        /// </summary>
        private int GetCounter()
        {
            lock (lockObject)
            {
                return counter++;
            }
        }

        /// <summary>
        /// Walks or builds a path of directory nodes below theRoot and returns the directory
        /// reached, or null if the path could not be fully consumed. theList holds path names with
        /// the deepest name at index 0 and the topmost at the end. It is consumed from the end and
        /// mutated in place. With create set, missing levels are added as new NodeDirectoryImpl
        /// children.
        /// </summary>
        private NodeDirectoryImpl FindDirectory(NodeDirectoryImpl theRoot, string theRootFolder, IList theList, bool create)
        {
            trace_logger.Entering();

            NodeDirectoryImpl theReturn = null;
            NodeDirectoryImpl aRoot = theRoot;

            IList children = new ArrayList();
            // Counts the '/' characters in theRootFolder; this local hides the static id counter
            // of the same name.
            int counter = 0;
            for (int i = 0; i < theRootFolder.Length; i++)
            {
                if (theRootFolder[i] == '/')
                    counter++;
            }

            // Drops one trailing entry per slash, discarding the ancestor names above the root
            // node. Example: ["X","B","A","Lib"] with "Lib/A/B" (two slashes) becomes ["X","B"].
            // theList must keep at least one entry afterwards, or the first lookup below indexes
            // past its end.
            for (int i = 0; i < counter; i++)
            {
                theList.RemoveAt(theList.Count - 1);
            }

            // The first pass compares only theRoot itself against the last remaining name. Later
            // passes search the children of the directory just matched.
            children.Add(theRoot);
            bool found = false;
            do
            {
                found = false;
                foreach (INode node in children)
                {
                    // Only exact NodeDirectoryImpl nodes are candidates; file nodes and subclasses
                    // never match a path segment.
                    if (node.GetType() == typeof(NodeDirectoryImpl))
                    {
                        NodeDirectoryImpl nodeDirectory = (NodeDirectoryImpl)node;

                        // Matching is an exact, case-sensitive comparison of the node name with
                        // the last list entry.
                        if (nodeDirectory.Name == theList[theList.Count - 1].ToString())
                        {
                            theList.RemoveAt(theList.Count - 1);
                            aRoot = nodeDirectory;
                            children = aRoot.Children;
                            found = true;
                            break;
                        }
                    }
                }

                // When nothing matches and create is false, found stays false and the loop ends
                // with names left in theList, so the method returns null.
                if (found == false)
                {
                    if (create == true)
                    {
                        // The new directory gets a fresh id and an empty child list. It is
                        // attached under the current level and becomes the next level to search.
                        NodeDirectoryImpl dir =
                            new NodeDirectoryImpl(
                            GetCounter(),
                            theList[theList.Count - 1].ToString(),
                            (NodeDirectoryImpl)aRoot,
                            (IList)new ArrayList());

                        aRoot.AddChild(dir);
                        theList.RemoveAt(theList.Count - 1);
                        aRoot = dir;
                        children = aRoot.Children;
                        found = true;
                    }
                }
            } 
            while ((theList.Count > 0) && (found != false));

            // A non-null result only when the whole path was resolved.
            if (theList.Count == 0)
                theReturn = aRoot;
            trace_logger.Exiting();
            return theReturn;
        }

        /// <summary>
        /// Copies a non-empty XML attribute value into theHashtable under theKey. A missing, null
        /// or empty attribute stores "" instead, so the key is always present afterwards.
        /// </summary>
        private void AddAttribute(Hashtable theHashtable, string theKey, XmlNode theXmlNode, string theAttributeName)
        {
            XmlAttribute attr = theXmlNode.Attributes[theAttributeName];
            if (attr != null)
            {
                if (attr.Value != null)
                {
                    if (attr.Value.Length > 0)
                    {
                        theHashtable[theKey] = attr.Value;
                        return;
                    }
                }
            }

            theHashtable[theKey] = "";
        }

        /// <summary>
        /// Parses theXml, derives the item's reference id from its sv_ListId and ows_ID attributes,
        /// and delegates to CreateFileNode. The result is null for anything that is not a file.
        /// </summary>
        private INode RetrieveOrCreateFileNode(WFContext theContext, SPDocumentLibrary theDocumentLibrary, string theXml, SPUser theUser, bool theManageLists, bool theDeleteItems, int theApprovalStatus)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(theXml);

            // Expects the list item as the first child of the document element's first child.
            XmlNode aListItemXmlNode = doc.DocumentElement.ChildNodes[0].ChildNodes[0];

            // retrieve the reference id from the list item
            string aScope = SVUtility.GetReferenceId(aListItemXmlNode.Attributes["sv_ListId"].Value,
                                                     aListItemXmlNode.Attributes["ows_ID"].Value);

            INode theReturn = CreateFileNode(theDocumentLibrary, doc, aScope, theUser, theManageLists, theDeleteItems, theApprovalStatus);

            return theReturn;
        }

        /// <summary>
        /// Builds a parentless NodeFileImpl from list-item XML, filling a Hashtable of display and
        /// permission values read by the tree's rendering. Returns null unless the item's
        /// ows_FSObjType is "0". Most values are stored as lowercase "true"/"false" or plain
        /// strings.
        /// </summary>
        private INode CreateFileNode(SPDocumentLibrary theDocumentLibrary, XmlDocument theXmlDocument, string theReferenceId, SPUser theUser, bool theManageLists, bool theDeleteItems,int theApprovalStatus)
        {
            trace_logger.Entering();

            NodeFileImpl theReturn = null;

            // The item node sits at the same position as in RetrieveOrCreateFileNode. The second
            // child of the document element lists the extra fields to copy.
            XmlNode aNodeXml = theXmlDocument.DocumentElement.ChildNodes[0].ChildNodes[0];
            XmlNode fieldsXml = theXmlDocument.DocumentElement.ChildNodes[1];

            // retrieve the configuration context for the given site
            SVConfigurationContext theConfigurationContext = new SVConfigurationContext(theDocumentLibrary.ParentWeb.Url);

            // StripId is applied before comparing, and "0" marks a file; folders and other objects
            // skip the whole block.
            if ((SVUtility.StripId(aNodeXml.Attributes["ows_FSObjType"].Value)) == "0")
            {
                // retrieve the last process data
                long[] lastProcessData = SVUtility.GetLastProcessData(theReferenceId, theConfigurationContext);

                // Element 0 holds the last process id and element 1 its state, compared here with
                // WFProcessState.Running.
                bool isProcessRunning = lastProcessData[1] == (long)WFProcessState.Running;

                int lastApprovedVersion = SVUtility.GetLastApprovedVersion(theReferenceId, theConfigurationContext);

                long processId = lastProcessData[0];

                Hashtable aHashtable = new Hashtable();

                AddAttribute(aHashtable, "Name", aNodeXml, SVConstants.SPFIELD_FILENAME);

                // The file name is always a string here, possibly "", because AddAttribute never
                // leaves the key unset.
                string aName = aHashtable["Name"].ToString();			

                AddAttribute(aHashtable, "Title", aNodeXml, "ows_Title");
                aHashtable["Description"] = "";
                AddAttribute(aHashtable, "ModifiedBy", aNodeXml, "ows_SVSubmitter");
                // ows_SVSubmitter is preferred. When it is empty, ows_Modified_x0020_By is used as
                // a key into the web's AllUsers collection. Any failure in that lookup leaves
                // "ModifiedBy" as "".
                try
                {
                    if ((aHashtable["ModifiedBy"] == null) || (aHashtable["ModifiedBy"].ToString().Length == 0))
                    {
                        string lookupId = (aNodeXml.Attributes["ows_Modified_x0020_By"] != null &&
                            aNodeXml.Attributes["ows_Modified_x0020_By"].Value != null) ? aNodeXml.Attributes["ows_Modified_x0020_By"].Value : null;
                        if (lookupId != null)
                        {
                            SPUser aUser = theUser.ParentWeb.AllUsers[lookupId];
                            aHashtable["ModifiedBy"] = aUser.Name;
                        }
                        else
                        {
                            aHashtable["ModifiedBy"] = "";
                        }                        
                    }
                }
                catch (Exception)
                {
                    aHashtable["ModifiedBy"] = "";
                }
                // Stays 0 when there is no checked-out user. If the id converts but the user
                // lookup throws, it keeps the converted id while CheckedOutBy becomes "".
                int checkedOutUserId = 0;
                try
                {
                    // A missing ows_CheckedOutUserId attribute throws on .Value and is caught
                    // below, giving "".
                    string aCheckedOutUserId = SVUtility.StripId(aNodeXml.Attributes["ows_CheckedOutUserId"].Value);
                    if (aCheckedOutUserId != null && aCheckedOutUserId.Length > 0)
                    {
                        checkedOutUserId = Convert.ToInt32(aCheckedOutUserId);
                        SPUser aUser = theUser.ParentWeb.AllUsers.GetByID(checkedOutUserId);
                        aHashtable["CheckedOutBy"] = aUser.Name;
                    }
                    else
                    {
                        aHashtable["CheckedOutBy"] = "";
                    }
                }
                catch (Exception)
                {
                    aHashtable["CheckedOutBy"] = "";
                }
                AddAttribute(aHashtable, "IndexId", aNodeXml, "ows_ID");
                AddAttribute(aHashtable, "ServerUrl", aNodeXml, "ows_ServerUrl");
                AddAttribute(aHashtable, "IconUrl", aNodeXml, "sv_IconUrl");
                AddAttribute(aHashtable, "Version", aNodeXml, "ows_owshiddenversion");

                // Compares the current user's id with checkedOutUserId, so an item that is not
                // checked out (id 0) yields "false".
                aHashtable["CheckedOutToCurrentUser"] = ((theUser.ID == checkedOutUserId) ? "true" : "false");

                // Moderation status 1 is SPModerationStatusType.Denied; only for such items is the
                // originator of the last process looked up.
                if (Convert.ToInt32(aNodeXml.Attributes["ows__ModerationStatus"].Value) == 1)
                {
                    IWorkflowDataSource theDataSource = (IWorkflowDataSource)InstanceFactory.GetInstance().GetClassInstance(typeof(IWorkflowDataSource));

                    // The last process is sought with argument 6 first and with 4 only when that
                    // returns nothing.
                    IWorkflowProcessDataRow theRow = theDataSource.GetLastProcess(theReferenceId, 6, theConfigurationContext);

                    if (theRow == null)
                        theRow = theDataSource.GetLastProcess(theReferenceId, 4, theConfigurationContext);

                    if (theRow != null)
                    {
                        // Login names are compared case-insensitively by lowercasing both, and the
                        // bool is stored as "true"/"false".
                        string theLastOriginatorLoginName = theRow.Originator.ToString().ToLower();
                        string theLastOriginatorCurrentUser = (theLastOriginatorLoginName == theUser.LoginName.ToLower()).ToString().ToLower();
                        aHashtable["LastOriginatorCurrentUser"] = theLastOriginatorCurrentUser;
                    }
                    else
                    {
                        logger.Warn("Possible SharePoint/ZenteVex consistency error.  A SharePoint item's status is set to 'Rejected' but no process can be found that ran against the item.");
                        aHashtable["LastOriginatorCurrentUser"] = "false";
                    }
                }
                else
                {
                    aHashtable["LastOriginatorCurrentUser"] = "false";
                }

                string progId = aNodeXml.Attributes["sv_ProgId"].Value;

                // EditText and OpenControl are set only when icon info is found and the value is
                // non-empty; otherwise the keys stay absent.
                DocIconInfo aDocIconInfo = null;
                {
                    if ((progId != null) && (progId.Length > 0))
                    {
                        aDocIconInfo = DocIconUtility.GetByProgId(progId);
                    }
                    else
                    {
                        // Without a ProgId the extension after the last dot is used, so
                        // "report.docx" looks up "docx". A name without a dot gets no icon info.
                        int index = aName.LastIndexOf(".");
                        if (index != -1)
                        {
                            string theExtension = aName.Substring(index + 1);
                            aDocIconInfo = DocIconUtility.GetByExtension(theExtension);
                        }
                    }

                    if (aDocIconInfo != null)
                    {
                        if ((aDocIconInfo.EditText != null) && (aDocIconInfo.EditText.Length > 0))
                        {
                            aHashtable["EditText"] = aDocIconInfo.EditText;
                        }
                        if ((aDocIconInfo.OpenControl != null) && (aDocIconInfo.OpenControl.Length > 0))
                        {
                            aHashtable["OpenControl"] = aDocIconInfo.OpenControl;
                        }
                    }
                }

                aHashtable["ManageLists"] = theManageLists.ToString().ToLower();
                aHashtable["DeleteItems"] = theDeleteItems.ToString().ToLower();
                
                
                aHashtable["ProcessRunning"] = isProcessRunning.ToString().ToLower();
                aHashtable["LastApprovedVersion"] = lastApprovedVersion.ToString();
                // Stored as an int, unlike the string values around it.
                aHashtable["ApprovalStatus"] = theApprovalStatus;
                
                // A zero process id means no process ran, so IsPrivileged is "false" even for
                // users who can manage lists. Otherwise it is "true" for list managers or for
                // users assigned to or originating that process.
                if (processId != 0)
                {
                    logger.Info("The process id is non-zero.");
                    aHashtable["IsPrivileged"] = (theManageLists || 
                        SVUtility.IsUserAssignedOrOriginator(theUser.LoginName, processId, theConfigurationContext)).ToString().ToLower();
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Manage Lists: {0}", theManageLists);
                        logger.Debug("IsPrivileged: {0}", aHashtable["IsPrivileged"].ToString());
                    }
                }
                else
                {
                    logger.Info("The process id is zero. Setting the IsPrivileged to false.");
                    aHashtable["IsPrivileged"] = (false).ToString().ToLower();
                }

                // Each field entry supplies an InternalName, read as the attribute
                // ows_<InternalName>, and an ExternalName used as the hashtable key. An external
                // name equal to an earlier key such as "Title" overwrites that value.
                foreach (XmlNode elementXml in fieldsXml.ChildNodes)
                {
                    string internalName = elementXml.SelectSingleNode("InternalName").InnerText;
                    string externalName = elementXml.SelectSingleNode("ExternalName").InnerText;

                    XmlAttribute anAttribute = aNodeXml.Attributes["ows_" + internalName];

                    if (anAttribute != null)
                    {
                        string aValue = null;

                        SPField theField = theDocumentLibrary.Fields.GetFieldByInternalName(internalName);

                        string displayValue = null;
                        // DateTime fields are reformatted with the current culture: "d" when the
                        // field schema contains format="dateonly" (checked case-insensitively),
                        // otherwise "G". Other fields keep the raw attribute text.
                        if (theField != null && theField.TypeAsString == "DateTime" && anAttribute.Value != null)
                        {
                            DateTime dt = Convert.ToDateTime(anAttribute.Value);

                            if (theField.SchemaXml.ToLower().IndexOf("format=\"dateonly\"") != -1)
                            {
                                displayValue = dt.ToString("d");
                            }
                            else
                            {
                                displayValue = dt.ToString("G");
                            }
                        }
                        if (displayValue == null)
                        {
                            displayValue = anAttribute.Value;
                        }
                        aValue = displayValue;
                        aHashtable[externalName] = aValue;
                    }
                }

                // The node has no parent; the caller decides where it is placed.
                theReturn = new NodeFileImpl(GetCounter(), aName, null, aHashtable);
            }

            trace_logger.Exiting();
            return theReturn;
        }

        /// <summary>
        /// Fills theNode with children for theFolder. In "tree" mode it queries direct subfolders,
        /// then direct files or the view's items. Any other mode queries recursively. Each item is
        /// then kept only if its moderation status is among theModerationTypes, it matches every
        /// filter, and in "flat" mode its path starts with theRootFolder.
        /// </summary>
        private void ProcessFolder(WFContext theContext, SPDocumentLibrary theDocumentLibrary, SPFolder theFolder, NodeDirectoryImpl theNode, SPUser theUser, bool theManageLists, bool theDeleteItems, int theMaxRetrieval, string[] theFilters, string theRootFolder, string theMode, SPModerationStatusType[] theModerationTypes, SPView theView)
        {
            trace_logger.Entering();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Document Library: {0}", theDocumentLibrary.Title);
                logger.Debug("Folder: {0}", theFolder.ServerRelativeUrl);
                logger.Debug("User: {0}", theUser.LoginName);
                logger.Debug("Manage Lists: {0}", theManageLists);
                logger.Debug("Delete Items: {0}", theDeleteItems);
                logger.Debug("Max Retrieval: {0}", theMaxRetrieval);
                logger.Debug("Root Folder: {0}", theRootFolder);
                logger.Debug("Mode: {0}", theMode);
            }

            DateTime aStartTime = DateTime.Now;
            long theStart = aStartTime.Ticks;

            SPListItemCollection aListItemCollection = null;

            DateTime folderStart = DateTime.Now;
            Guid aListId = theDocumentLibrary.ID;
            string theListId = aListId.ToString();
            string aSiteRelativeUrl = theDocumentLibrary.ParentWeb.ServerRelativeUrl;

            // Presence lookup keyed by the int value of each allowed status, so Approved and
            // Denied become keys 0 and 1.
            Hashtable theModerationTable = new Hashtable();
            for (int j = 0; j < theModerationTypes.Length; j++)
            {
                theModerationTable[(int)theModerationTypes[j]] = 1;
            }
            
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Moderation Hashtable: {0}", LogUtility.GetString(theModerationTable)); 
            }

            if (theMode == "tree")
            {
                SPQuery aFolderQuery = new SPQuery();
                // CAML selecting items with FSObjType 1 (folders) directly in theFolder, ordered
                // by file name ascending.
                aFolderQuery.Query = "<Where><Eq><FieldRef Name=\"FSObjType\" /><Value Type=\"Lookup\">1" +
                    "</Value></Eq></Where><OrderBy><FieldRef Name=\"LinkFilename\" Ascending=\"TRUE\" /></OrderBy>";
                aFolderQuery.Folder = theFolder;
                // UInt32.MaxValue removes the query's row limit, so every matching item is
                // returned in one collection.
                aFolderQuery.RowLimit = UInt32.MaxValue;

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Query: {0}", aFolderQuery.Query);
                }

                aListItemCollection = theDocumentLibrary.GetItems(aFolderQuery);

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Retrieved {0} folders from the folder.", aListItemCollection.Count);
                }

                for (int i = 0; i < aListItemCollection.Count; i++)
                {
                    SPListItem aListItem = aListItemCollection[i];

                    // The status may come back as an int or as a string; both are normalised to
                    // the string form of the number.
                    string moderationStatus = "";
                    if (aListItem["_ModerationStatus"] != null && aListItem["_ModerationStatus"] is int)
                    {
                        moderationStatus = aListItem["_ModerationStatus"].ToString();
                    }
                    else
                    {
                        moderationStatus = (string)aListItem["_ModerationStatus"];
                    }

                    // Subfolders become directory nodes only when Approved, regardless of
                    // theModerationTypes.
                    if (moderationStatus == ((int)SPModerationStatusType.Approved).ToString())
                    {
                        if (logger.IsDebugEnabled)
                        {
                            try
                            {
                                logger.Debug("Processing folder '{0}'.", aListItem[SVConstants.SPFIELD_DOCLIBFILENAME].ToString());
                            }
                            catch (Exception)
                            {

                            }
                        }

                        // the folders are handled separately
                        ArrayList aList = new ArrayList();
                        // Collects folder names from theFolder upward until a folder with an empty
                        // name or no parent. The subfolder's own name is then put first, matching
                        // the deepest-first order FindDirectory expects.
                        for (SPFolder aFolder = theFolder; (aFolder != null) && (aFolder.Name.Length > 0); aFolder = aFolder.ParentFolder)
                        {
                            aList.Add(aFolder.Name);
                        }
                        string aPath = aListItem[SVConstants.SPFIELD_DOCLIBFILENAME].ToString();
                        aList.Insert(0, aPath);
                        // Called for its side effect of creating the directory under theNode;
                        // theFolder.Url tells FindDirectory how many ancestor names to drop.
                        FindDirectory(theNode, theFolder.Url, aList, true);
                    }
                }
                if (theView != null)
                {
                    logger.Info("View is NON-NULL.");
                    // A named view supplies its own query. Clearing ViewFields keeps the view's
                    // filter and ordering but not its column restriction.
                    aFolderQuery = new SPQuery(theView);
                    aFolderQuery.ViewFields = null;
                }
                else
                {
                    logger.Info("View is NULL.");
                    aFolderQuery = new SPQuery();
                    // Without a view, only FSObjType 0 items (files) directly in theFolder are
                    // fetched, ordered by file name.
                    aFolderQuery.Query = "<Where><Eq><FieldRef Name=\"FSObjType\" /><Value Type=\"Lookup\">0" +
                        "</Value></Eq></Where><OrderBy><FieldRef Name=\"LinkFilename\" Ascending=\"TRUE\" /></OrderBy>";
                }                            
                
                aFolderQuery.Folder = theFolder;
                aFolderQuery.RowLimit = UInt32.MaxValue;
                
                aListItemCollection = theDocumentLibrary.GetItems(aFolderQuery);

                if (logger.IsDebugEnabled)
                {
                    if (aListItemCollection != null)
                    {
                        logger.Debug("Retrieved {0} files from the folder.", aListItemCollection.Count);
                    }
                    else
                    {
                        logger.Debug("Collection was NULL.");
                    }
                }
            }
            else
            {
                SPQuery aFolderQuery = null;
                if (theView != null)
                {
                    aFolderQuery = new SPQuery(theView);
                    aFolderQuery.ViewFields = null;
                }
                else
                {
                    aFolderQuery = new SPQuery();
                }
               
                aFolderQuery.Folder = theFolder;
                // Recursive scope returns items from all nested subfolders in one flat collection.
                aFolderQuery.ViewAttributes = "Scope='Recursive'";
                aFolderQuery.RowLimit = UInt32.MaxValue;

                aListItemCollection = theDocumentLibrary.GetItems(aFolderQuery);

                if (logger.IsDebugEnabled)
                {
                    if (aListItemCollection != null)
                    {
                        logger.Debug("Retrieved {0} files and folders from the folder.", aListItemCollection.Count);
                    }
                    else
                    {
                        logger.Debug("Collection was NULL.");
                    }
                }
            }

            Guid webId = theDocumentLibrary.ParentWeb.Site.ID;
            String webIdStr = webId.ToString();
            string theWebId = theDocumentLibrary.ParentWeb.ID.ToString();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Site Guid: {0}", webIdStr);
                logger.Debug("Web Guid: {0}", theWebId);
            }

            // One reference id per item in collection order, so scopes[i] always corresponds to
            // aListItemCollection[i] in the loop below.
            ArrayList scopes = new ArrayList();
            foreach (SPListItem aListItem in aListItemCollection)
            {
                scopes.Add(SVUtility.GetReferenceId(aListItem));
            }

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Found {0} reference ids.", scopes.Count);
            }

            // Queried once for all items rather than per item.
            Hashtable theRunningHashtable = WFProcess.QueryRunningProcesses(theContext, (string[])scopes.ToArray(typeof(string)));

            for (int i = 0; i < aListItemCollection.Count; i++)
            {
                SPListItem aListItem = aListItemCollection[i];

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("List item XML: {0}", aListItem.Xml);
                    logger.Debug("List item moderation status: {0}", aListItem["_ModerationStatus"]);
                }

                // Items whose moderation status is not among the allowed ones are skipped without
                // further checks.
                if (theModerationTable[Convert.ToInt32((aListItem["_ModerationStatus"]).ToString())] != null)
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("About to process item {0}.", i);
                    }

                    bool doAdd = true;

                    int anIndex = aListItem.ID;
                    string aName = aListItem[SVConstants.SPFIELD_DOCLIBFILENAME].ToString();

                    // Filters are matched against the item's full XML text, not only its URL.
                    string theAbsoluteUrl = aListItem.Xml;

                    if (theFilters != null)
                    {
                        logger.Info("About to check the filters.");
                        for (int j = 0; j < theFilters.Length; j++)
                        {
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("About to search for filter: {0}", theFilters[j]);
                            }
                            // Case-insensitive substring test, and every filter must match.
                            // Example: filters ["docx","report"] pass an item whose XML contains
                            // "Report.docx"; the first miss excludes the item.
                            if ((theAbsoluteUrl.ToLower().IndexOf(theFilters[j].ToLower()) == -1) && (true))
                            {
                                logger.Info("Did not match filter.  Continuing.");
                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("DID NOT match filter '{0}' on XML '{1}' at index {2}.", theFilters[j], theAbsoluteUrl, j);
                                }
                                doAdd = false;
                                break;
                            }
                        }
                    }

                    // Cuts everything up to and including the site's server-relative URL out of
                    // the item's server URL.
                    string aFolderName = (string)aListItem[SVConstants.SPFIELD_DOCLIBSERVERURL];
                    int folderIndex = aFolderName.IndexOf(aSiteRelativeUrl);
                    if (folderIndex != -1)
                    {
                        aFolderName = aFolderName.Substring(folderIndex + aSiteRelativeUrl.Length);
                    }

                    if (doAdd)
                    {
                        // Example: site "/sites/a", item URL "/sites/a/Lib/Sub/x.doc", root
                        // "Lib/Sub". Trimming gives "Lib/Sub/x.doc", which starts with the root,
                        // so the item is kept. An item under "Lib/Other" is dropped.
                        if (theMode == "flat")
                        {
                            aFolderName = (string)aListItem[SVConstants.SPFIELD_DOCLIBSERVERURL];
                            if (aFolderName != null)
                            {
                                folderIndex = aFolderName.IndexOf(aSiteRelativeUrl);
                                if (folderIndex != -1)
                                {
                                    aFolderName =  aFolderName.Substring(folderIndex + aSiteRelativeUrl.Length);
                                    aFolderName = aFolderName.Trim(new char[] { '/' });
                                    if (aFolderName.IndexOf(theRootFolder) != 0)
                                    {
                                        doAdd = false;
                                    }
                                }
                            }
                        }
                    }
                    if (doAdd == true)
                    {
                        logger.Info("About to create a new NodeFileSPListItemWss3Impl.");

                        // True when the running-process query returned an entry for this item's
                        // reference id.
                        bool processHasRun = (theRunningHashtable[scopes[i]] != null);
                        // The item node is attached directly to theNode, not to any directory
                        // created from the subfolder query.
                        INode aFile = new NodeFileSPListItemWss3Impl(GetCounter(), theNode, aListItem, processHasRun);
                        
                        logger.Info("Created a new NodeFileSPListItemWss3Impl.");
                        theNode.AddChild(aFile);
                    }
                }
            }
            if (timer_logger.IsDebugEnabled)
            {
                timer_logger.Debug("Process Folder Time: {0}", DateTime.Now.Subtract(folderStart).ToString());
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Recursively sorts children with NodeComparerServerImpl, replacing each Children list
        /// with the sorted copy.
        /// </summary>
        private void SortNodes(NodeDirectoryImpl theRoot)
        {
            ArrayList aList = new ArrayList();
            aList.AddRange(theRoot.Children);
            aList.Sort(new NodeComparerServerImpl());
            theRoot.Children = aList;
            foreach (INode aNode in theRoot.Children)
            {
                // Recursion stops at the first child that is not exactly a NodeDirectoryImpl, so
                // only directories sorted ahead of every other node are descended into.
                if (aNode.GetType() != typeof(NodeDirectoryImpl))
                    break;
                SortNodes((NodeDirectoryImpl)aNode);
            }
        }               

        #region ITreeFactory Members

        /// <summary>
        /// Entry point. Builds and returns the tree for the library named theName in the current
        /// web, or null when that list is not a non-catalog document library. The display-type
        /// flags decide which moderation statuses are shown. With no flags set, or with Scrolling
        /// overflow, the root node is returned without children.
        /// </summary>
        public ITree GetTree(WFContext theContext,
                             String theName,
                             String theTableId,
                             int theMaxRetrieve,
                             int theMaxDisplay,
                             int thePage,
                             string[] theFilters,
                             int theProcessingType,
                             string theRootFolder,
                             string theMode,
                             int theDisplayType, 
                             string[] theColumnTitles,
                             string[] theColumnIndexes,
                             string theViewName,
                             string theManualNameGenerator,
                             string theManualNameGeneratorDescription,
                             System.Xml.XmlDocument theEdgeXmlDocument,
                             bool showExtensions,
                             OverflowBehaviorType theOverflowBehavior,
                             string theDateFormat)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Name: {0}, Table Id: {1}, Max Retrieve: {2}, Max Display: {3}", theName, theTableId, theMaxRetrieve, theMaxDisplay);
                logger.Debug("View Name: {0}", theViewName);
                logger.Debug("Date Format: {0}", theDateFormat);
            }

            ITree theReturn = null;
            NodeDirectoryImpl theRootNode = null;

            // Web and user come from the current HTTP request, so this needs a SharePoint request
            // context.
            SPWeb theSite = SPControl.GetContextWeb(HttpContext.Current);
            SPUser theUser = theSite.CurrentUser;

            bool theManageLists = false;
            bool theDeleteItems = false;

            // Both permissions are checked for the current user's login name under elevated
            // privileges. CancelCheckout counts as managing lists and DeleteListItems as deleting
            // items.
            SVCoreUtility.RunWithElevatedPrivileges(delegate() {
                using (RemoteInterfaceFactory theFactory = new RemoteInterfaceFactory())
                {
                    theManageLists = theFactory.Loader.UserHasPermission(theUser.LoginName, SPBasePermissions.CancelCheckout, theSite.Site.ID, theSite.ID);
                    theDeleteItems = theFactory.Loader.UserHasPermission(theUser.LoginName, SPBasePermissions.DeleteListItems, theSite.Site.ID, theSite.ID);
                }
            });

            // Lets the lists collection include each list's root folder, which the folder walk
            // below starts from.
            theSite.Lists.IncludeRootFolder = true;
            SPDocumentLibrary docLibrary = (SPDocumentLibrary)theSite.Lists[theName];

            if ((docLibrary != null) && (docLibrary.BaseType == SPBaseType.DocumentLibrary) && (!docLibrary.IsCatalog))
            {
                SPView theSPView = null;
                // An unknown or unreadable view name leaves theSPView null, so the default queries
                // are used.
                if ((theViewName != null) && (theViewName.Length > 0))
                {
                    try
                    {
                        theSPView = docLibrary.Views[theViewName];
                    }
                    catch (Exception)
                    {
                        theSPView = null;
                    }
                }

                SVCoreUtility.RunWithElevatedPrivileges(delegate() {
                
                    // Library id in braces, the same form as the "B" format passed to the tree
                    // below.
                    string rootKey = "{" + docLibrary.ID.ToString() + "}";

                    // Segment 0 of theRootFolder is taken to be the library's root folder, and
                    // each later segment descends one subfolder. Example: "Lib/A/B" walks to A,
                    // then B.
                    string[] pathParts = theRootFolder.Split('/');

                    SPFolder aFolder = docLibrary.RootFolder;

                    for (int i = 1; i < pathParts.Length; i++)
                    {
                        aFolder = aFolder.SubFolders[pathParts[i]];
                    }

                    // theRootFolder is replaced by the resolved folder's URL. ProcessFolder and
                    // the tree therefore see the actual folder path, not the caller's text.
                    string aRealUrl = aFolder.Url;
                    theRootFolder = aRealUrl;

                    if (aRealUrl.LastIndexOf("/") != -1)
                    {
                        // The root node is named after the last URL segment, e.g. "B" for
                        // "Lib/A/B", which FindDirectory later matches against.
                        aRealUrl = aRealUrl.Substring(aRealUrl.LastIndexOf("/") + 1);
                    }
 
                    theRootNode = new NodeDirectoryImpl(GetCounter(), aRealUrl, null);

                    DateTime folderStart = DateTime.Now;

                    ArrayList moderationTypes = new ArrayList();
                    // Each display flag adds one moderation status: Published adds Approved,
                    // Pending adds Pending, Rejected adds Denied.
                    if ((theDisplayType & (int)(ZenteVexDocLibDisplayTypes.Published)) == (int)ZenteVexDocLibDisplayTypes.Published)
                    {
                        moderationTypes.Add(SPModerationStatusType.Approved);
                    }
                    if ((theDisplayType & (int)(ZenteVexDocLibDisplayTypes.Pending)) == (int)ZenteVexDocLibDisplayTypes.Pending)
                    {
                        moderationTypes.Add(SPModerationStatusType.Pending);
                    }
                    if ((theDisplayType & (int)(ZenteVexDocLibDisplayTypes.Rejected)) == (int)ZenteVexDocLibDisplayTypes.Rejected)
                    {
                        moderationTypes.Add(SPModerationStatusType.Denied);
                    }

                    DateTime folderEnd = DateTime.Now;

                    SPModerationStatusType[] types = (SPModerationStatusType[])moderationTypes.ToArray(typeof(SPModerationStatusType));

                    if (types.Length > 0 && theOverflowBehavior != OverflowBehaviorType.Scrolling)
                    {
                        ProcessFolder(theContext, docLibrary, aFolder, theRootNode, theUser, theManageLists, theDeleteItems, theMaxRetrieve, theFilters, theRootFolder, theMode, types, theSPView);
                    }

                    // Built inside the elevated block, so the tree object exists only when the
                    // library check passed.
                    theReturn = new TreeTreeTableServerWss3Impl(theName, theRootNode, theTableId, theSite.Url, docLibrary.RootFolder.Url, rootKey, theMaxDisplay, thePage, theFilters, theProcessingType, theRootFolder, theMode, theSite.ServerRelativeUrl, theColumnTitles, theColumnIndexes, theManualNameGenerator, theManualNameGeneratorDescription, docLibrary.ID.ToString("B"), showExtensions, theOverflowBehavior, theDateFormat);
                });
            }
            trace_logger.Exiting();
            return theReturn;
        }

        #endregion

    }
}

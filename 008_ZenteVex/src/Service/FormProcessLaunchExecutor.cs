/*
 * Launches a child workflow process tied to a form list item in a SharePoint web and, depending on
 * the flags, fills that item's form XML from a parent process's list item or from another source
 * item. Callers set the launch parameters through the constructor or the properties and then call
 * StartFormProcess, either directly or through Execute. StartFormProcess checks launch permission,
 * turns group-sourced swimlanes into participant arrays, finds the matching process definition,
 * and builds or updates the list item's FormXml. It then creates, stores and starts the process
 * with its originator, owner and swimlane performers, and finally regenerates the item's XML and
 * exported columns. CopyFields and InternalCopyField do the recursive parent-to-child XML copy,
 * using a template document to add missing repeating nodes, and StartFormProcess also overwrites
 * some of the instance's own fields as it runs.
 */
using System;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using Thinktecture.Tools.Web.Services.DynamicProxy;
using ZenteVex.Core;
using ZenteVex.SVCore;
using ZenteVex.SharePoint.Impl;
using ZenteVex.WorkFlow;
using ZenteVex.Crypto;
using ZenteVex.Model;
using ZenteVex.Form;
using Microsoft.SharePoint;
using System.Text;

namespace ZenteVex.Service
{
    /// <summary>
    /// Holds every launch parameter in instance fields. StartFormProcess reads them and in some
    /// branches writes them back: the originator identity, the participant arrays and ReferenceId.
    /// A second launch on the same instance therefore starts from whatever the first one left
    /// behind, not from the values originally set.
    /// </summary>
    public class FormProcessLaunchExecutor : ExecutorCommon, IServiceExecutor
    {
        #region Fields

        /// <summary>
        /// Site URL handed to SVCoreUtility.GetSiteWebPair. The web it opens must contain a list
        /// whose title equals formName, and a form file of that name in the forms library.
        /// </summary>
        private String site = null;
        /// <summary>
        /// Identity of the launching user, passed to the permission check, the view lookup,
        /// createInstance and UpdateXml. StartFormProcess replaces it, along with email, name and
        /// userId, when a group swimlane pair whose destination is "Originator" resolves to a user
        /// of the web.
        /// </summary>
        private String loginName = null;
        private String email = null;
        private String name = null;
        private String processName = null;
        /// <summary>
        /// Reference of the list item the process is bound to. When createItem is false it must
        /// name an existing item. When createItem is true it is overwritten with the new item's
        /// reference before the process is created.
        /// </summary>
        private String referenceId = null;
        private String processDefinitionName = null;
        private String formName = null;
        /// <summary>
        /// Single target swimlane. When non-empty it must match a performer definition name of the
        /// process definition, or the launch fails before any list item is touched. The
        /// comma-separated participantLoginName, participantEmail and participantName strings are
        /// stored against it.
        /// </summary>
        private String swimLane = null;
        private String participantLoginName = null;
        private String participantEmail = null;
        private String participantName = null;
        /// <summary>
        /// Reference of the item whose FormXml is the copy source when createItem is true and
        /// either autoSync is on or sourceFields is non-empty. It is resolved in the same web as
        /// the target list.
        /// </summary>
        private String sourceReferenceId = null;
        /// <summary>
        /// Stored in the new item's Author column when createItem is true, and always passed to
        /// UpdateXml. It stays 0 unless set or replaced during originator resolution.
        /// </summary>
        private Int32 userId = 0;
        /// <summary>
        /// Parent process id. It scopes the performer query for group swimlanes, is used to fetch
        /// the parent process whose list item supplies values in the update-item path, and becomes
        /// the parent of the created instance.
        /// </summary>
        private Int64 parentProcessId = 0;

        /// <summary>
        /// Parallel arrays read by index during performer creation. Entry i of
        /// participantLoginNames may hold several comma-separated logins, matched by position to
        /// entries split the same way from participantNames and participantEmails. StartFormProcess
        /// replaces all four arrays when group swimlanes yield at least one non-originator
        /// participant.
        /// </summary>
        private String[] swimLanes = null;
        private String[] participantLoginNames = null;
        private String[] participantEmails = null;
        private String[] participantNames = null;
        /// <summary>
        /// Destination and source swimlanes form pairs by index, so destinationSwimlanes must be at
        /// least as long as sourceSwimlanes. A source entry is a swimlane or group name looked up
        /// among the parent process's performers.
        /// </summary>
        private String[] sourceSwimlanes = null;
        private String[] destinationSwimlanes = null;
        /// <summary>
        /// Parallel arrays used only when createItem is false. Value i is written as plain text
        /// into the first node matched by XPath i, so the value array must have an entry for every
        /// XPath index.
        /// </summary>
        private String[] sourceRepeatingpSectionFieldValue = null;
        private String[] repeatingSectionValueDestinationXpath = null;
        /// <summary>
        /// Optional per-pair override indexed like sourceSwimlanes. An inner array of three or more
        /// strings (login, full name, email) supplies one participant directly and skips the
        /// performer query for that pair.
        /// </summary>
        private String[][] pseudoSwimlanes = null;
        /// <summary>
        /// Source and destination XPaths paired by index. A bare field name gets a "//my:" prefix
        /// before use. Each pair copies the inner text of the first source match to the first
        /// destination match.
        /// </summary>
        private String[] sourceFields = null;
        private String[] destinationFields = null;

        /// <summary>
        /// True creates a new list item in the target list and derives ReferenceId from it. False
        /// rewrites the existing item named by ReferenceId.
        /// </summary>
        private Boolean createItem = false;
        /// <summary>
        /// When true, the whole parent or source form XML is copied node by node into the new form
        /// XML through CopyFields, with the form's template XML used to add missing repeating
        /// nodes.
        /// </summary>
        private Boolean autoSync = false;
        /// <summary>
        /// Exposed as ResolveSwimlanes. When true, participant resolvers run against the process's
        /// performer definitions before the process starts, and run again after it starts if some
        /// performers stayed unresolved.
        /// </summary>
        private Boolean bRunChildParticipantResolvers = false;

        /// <summary>
        /// Static loggers and resource manager shared by all instances. The IsDebugEnabled guards
        /// around debug calls keep costly work, such as serializing whole XML documents, from
        /// running unless debug logging is on.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// Source of the localized error messages thrown for a missing definition, a bad swimlane,
        /// a non-form list, denied launch permission and column type mismatches.
        /// </summary>
        private static System.Resources.ResourceManager rm = new System.Resources.ResourceManager("ZenteVex.ZenteVex", System.Reflection.Assembly.GetExecutingAssembly());

        #endregion

        #region Constructor

        /// <summary>
        /// Parameterless form for callers that configure the launch entirely through properties
        /// before calling Execute or StartFormProcess.
        /// </summary>
        public FormProcessLaunchExecutor()
        {

        }

        /// <summary>
        /// Sets only the scalar launch parameters. The arrays stay null, createItem, autoSync and
        /// ResolveSwimlanes stay false, and the parent process id and source reference stay at
        /// their defaults until assigned.
        /// </summary>
        public FormProcessLaunchExecutor(String theSite, String theLoginName, String theEmail, Int32 theUserId,
                                  String theName, String theProcessName, String theProcessDefinitionName,
                                  String theReferenceId, String theFormName,
                                  String theSwimLane, String theParticipantLoginName, String theParticipantEmail,
                                  String theParticipantName)
        {
            this.site = theSite;
            this.loginName = theLoginName;
            this.email = theEmail;
            this.userId = theUserId;
            this.name = theName;
            this.processName = theProcessName;
            this.processDefinitionName = theProcessDefinitionName;
            this.referenceId = theReferenceId;
            this.formName = theFormName;
            this.swimLane = theSwimLane;
            this.participantLoginName = theParticipantLoginName;
            this.participantEmail = theParticipantEmail;
            this.participantName = theParticipantName;
        }

        #endregion

        #region ToString
        /// <summary>
        /// Extends the base description with the scalar launch parameters and both flags. The
        /// participant and swimlane arrays are left out, so two instances that differ only in those
        /// arrays print the same text.
        /// </summary>
        public override String ToString()
        {
            return base.ToString() +
                 ", Participant Login Name: " + ParticipantLoginName +
                 ", Participant Email: " + ParticipantEmail +
                 ", Participant Name: " + ParticipantName +
                 ", Form Name: " + FormName +
                 ", Swimlane: " + SwimLane +
                 ", Site: " + Site +
                 ", Login Name: " + LoginName +
                 ", Email: " + Email +
                 ", User ID: " + UserId +
                 ", Name: " + Name +
                 ", Process Name: " + ProcessName +
                 ", Process Definition Name: " + ProcessDefinitionName +
                 ", Reference ID: " + ReferenceId +
                 ", Parent Process ID: " + ParentProcessId +
                 ", Source Reference ID: " + SourceReferenceId +
                 ", Create Item: " + CreateItem +
                 ", Auto Sync: " + AutoSync;
        }
        #endregion

        #region get/set

        /// <summary>
        /// Backs the repeating-section values written as text into the XPaths of
        /// RepeatingSectionValueDestinationXpath, index by index, in the update-item path.
        /// </summary>
        public String[] SourceRepeatingSectionFieldValue
        {
            get { return sourceRepeatingpSectionFieldValue; }
            set { sourceRepeatingpSectionFieldValue = value; }
        }
        public String[] RepeatingSectionValueDestinationXpath
        {
            get { return repeatingSectionValueDestinationXpath; }
            set { repeatingSectionValueDestinationXpath = value; }
        }

        public String ParticipantLoginName
        {
            get { return participantLoginName; }
            set
            {
                participantLoginName = value;
            }
        }

        public String ParticipantEmail
        {
            get { return participantEmail; }
            set
            {
                participantEmail = value;
            }
        }

        public String ParticipantName
        {
            get { return participantName; }
            set
            {
                participantName = value;
            }
        }

        public String FormName
        {
            get { return formName; }
            set
            {
                formName = value;
            }
        }


        public String SwimLane
        {
            get { return swimLane; }
            set
            {
                swimLane = value;
            }
        }

        public String Site
        {
            get { return site; }
            set
            {
                site = value;
            }
        }

        public String LoginName
        {
            get { return loginName; }
            set
            {
                loginName = value;
            }
        }

        public String Email
        {
            get { return email; }
            set
            {
                email = value;
            }
        }

        public Int32 UserId
        {
            get { return userId; }
            set
            {
                userId = value;
            }
        }

        public String Name
        {
            get { return name; }
            set
            {
                name = value;
            }
        }

        public String ProcessName
        {
            get { return processName; }
            set
            {
                processName = value;
            }
        }


        public String ProcessDefinitionName
        {
            get { return processDefinitionName; }
            set
            {
                processDefinitionName = value;
            }
        }

        public String ReferenceId
        {
            get { return referenceId; }
            set
            {
                referenceId = value;
            }
        }

        public Int64 ParentProcessId
        {
            get { return parentProcessId; }
            set
            {
                parentProcessId = value;
            }
        }

        public String[] SwimLanes
        {
            get { return swimLanes; }
            set { swimLanes = value; }
        }

        public String[] ParticipantLoginNames
        {
            get { return participantLoginNames; }
            set { participantLoginNames = value; }
        }

        public String[] ParticipantEmails
        {
            get { return participantEmails; }
            set { participantEmails = value; }
        }

        public String[] ParticipantNames
        {
            get { return participantNames; }
            set { participantNames = value; }
        }

        public String[] SourceSwimlanes
        {
            get { return sourceSwimlanes; }
            set { sourceSwimlanes = value; }
        }

        public String[] DestinationSwimlanes
        {
            get { return destinationSwimlanes; }
            set { destinationSwimlanes = value; }
        }

        public String[][] PseudoSwimlanes
        {
            get { return pseudoSwimlanes; }
            set { pseudoSwimlanes = value; }
        }

        public String[] SourceFields
        {
            get { return sourceFields; }
            set { sourceFields = value; }
        }

        public String[] DestinationFields
        {
            get { return destinationFields; }
            set { destinationFields = value; }
        }

        public String SourceReferenceId
        {
            get { return sourceReferenceId; }
            set
            {
                sourceReferenceId = value;
            }
        }

        public Boolean CreateItem
        {
            get { return createItem; }
            set
            {
                createItem = value;
            }
        }

        public Boolean AutoSync
        {
            get { return autoSync; }
            set
            {
                autoSync = value;
            }
        }

        /// <summary>
        /// Reads and writes bRunChildParticipantResolvers, which controls whether participant
        /// resolvers run for the new process before and after it starts.
        /// </summary>
        public Boolean ResolveSwimlanes
        {
            get { return bRunChildParticipantResolvers; }
            set
            {
                bRunChildParticipantResolvers = value;
            }
        }

        #endregion

        #region Execution

        /// <summary>
        /// Delegates to FormUtility so every document in the copy routine gets its namespace
        /// manager the same way. It is called again for each node, so prefixes follow whatever the
        /// current document declares.
        /// </summary>
        private XmlNamespaceManager LoadXmlNamespace(XmlDocument xmlDoc)
        {
            return FormUtility.LoadXmlNamespace(xmlDoc);
        }

        /// <summary>
        /// useIndexes true yields a path that pins one occurrence of a repeating node. False yields
        /// a path that matches the first node of that shape, which is how a prototype is found in
        /// the template.
        /// </summary>
        private String GetXPath(XmlNode theNode, Boolean useIndexes)
        {
            return FormUtility.GetXPath(theNode, useIndexes);
        }

        /// <summary>
        /// Recursively copies one source node into the destination document. An element whose only
        /// child is text is a leaf: its text replaces the inner text of the destination node at the
        /// same indexed path, and nothing happens if that node is absent. Any other node with
        /// children is walked child by child. Before that, a node that repeats its previous
        /// sibling's name is made to exist in the destination by cloning template nodes. Nodes
        /// without children are skipped.
        /// </summary>
        private void InternalCopyField(XmlNode theNode, XmlDocument theDestinationXmlDocument, XmlDocument theTemplateXmlDocument)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Node name: {0}", theNode.Name);
            }

            // If this node is an element and it has one child that is a text node...
            if ((theNode.NodeType == XmlNodeType.Element) &&
                (theNode.HasChildNodes == true) &&
                (theNode.ChildNodes.Count == 1) &&
                (theNode.ChildNodes[0].NodeType == XmlNodeType.Text))
            {
                logger.Info("BRANCH: Node is an element with a text child.");
                logger.Info("About to copy the node's text value.");
                // We're a simple node, and have simple text.  Retrieve the XPath.
                String theXpath = GetXPath(theNode, true);
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("XPath: {0}", theXpath);
                }
                // Load the destination's XML namespace.
                XmlNamespaceManager theDestinationXmlNamespaceManager = LoadXmlNamespace(theDestinationXmlDocument);
                // Select the destination node that corresponds to the source node.
                XmlNode theDestinationXmlNode = theDestinationXmlDocument.SelectSingleNode(theXpath, theDestinationXmlNamespaceManager);
                // If the destination node exists...
                if (theDestinationXmlNode != null)
                {
                    logger.Info("BRANCH: Destination node is non-null.");
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("About to set node value to: {0}", theNode.InnerText);
                    }
                    // This is all we need to do to display control values and save changes to the database.
                    theDestinationXmlNode.InnerText = theNode.InnerText;
                }
                logger.Info("Copied the node's text value.");
            }
            else
            {
                logger.Info("BRANCH: Node does not have a text child.");
                // If the node has child nodes, they may be complex nodes.
                if (theNode.HasChildNodes)
                {
                    logger.Info("BRANCH: Node has children.");
                    // Stays true for non-repeating nodes and for first occurrences, which are
                    // recursed into without checking that the destination has them. Their leaf
                    // values are then dropped one by one if their paths are missing.
                    Boolean bShouldCopy = true;
                    // Sometimes, the source document is missing a structural repeating node.
                    // Therefore, we need to insert the destination node before copying.
                    if ((theNode.PreviousSibling != null) &&
                        (theNode.Name == theNode.PreviousSibling.Name))
                    {
                        logger.Info("BRANCH: Previous sibling is non-null and the name matches.");
                        logger.Info("About to process a repeating section.");
                        String theDestinationXpath = GetXPath(theNode, true);
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("XPath: {0}", theDestinationXpath);
                        }
                        XmlNamespaceManager theDestinationXmlNamespaceManager = LoadXmlNamespace(theDestinationXmlDocument);

                        logger.Info("About to select the destination node.");
                        XmlNode theDestinationXmlNode = theDestinationXmlDocument.SelectSingleNode(theDestinationXpath, theDestinationXmlNamespaceManager);
                        logger.Info("Selected the destination node.");
                        // If the destination node doesn't exists...
                        if (theDestinationXmlNode == null)
                        {
                            logger.Info("BRANCH: Destination node was null.");
                            XmlNamespaceManager theTemplateXmlNamespaceManager = LoadXmlNamespace(theTemplateXmlDocument);
                            // The unindexed path picks the first node of this shape in the
                            // template document. That node becomes the prototype cloned into the
                            // destination when rows are missing.
                            String theTestXpath = GetXPath(theNode, false);
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Unindexed XPath: {0}", theTestXpath);
                            }
                            logger.Info("About to select the template node.");
                            XmlNode theTestXmlNode = theTemplateXmlDocument.SelectSingleNode(theTestXpath, theTemplateXmlNamespaceManager);
                            logger.Info("Selected the template node.");
                            if (theTestXmlNode != null)
                            {
                                logger.Info("BRANCH: Template node was non-null.");
                                theTestXpath = GetXPath(theNode, true);
                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("Indexed XPath: {0}", theTestXpath);
                                }
                                logger.Info("About to modify indexed XPath.");
                                // Get the prefix XPath.
                                Int32 theBracketIndex = theTestXpath.LastIndexOf("[");
                                if (theBracketIndex != -1)
                                {
                                    // Get the suffix XPath.
                                    Int32 theBracketEndIndex = theTestXpath.LastIndexOf("]");
                                    if (theBracketEndIndex != -1)
                                    {
                                        // Modify the XPath.
                                        theTestXpath = theTestXpath.Substring(0, theBracketIndex) + ((theBracketEndIndex + 1 < theTestXpath.Length) ? theTestXpath.Substring(theBracketEndIndex + 1) : "");
                                    }
                                }
                                logger.Info("Modified indexed XPath.");
                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("Modified indexed XPath: {0}", theTestXpath);
                                }
                                // Each pass finds the first destination node on the trimmed path,
                                // walks to the last consecutive sibling with the source node's
                                // name, and inserts a deep copy of the template prototype after
                                // it. It then retests the indexed path. With a source row at index
                                // 3 and one destination row, two passes add rows 2 and 3. The loop
                                // stops early if the trimmed path matches nothing.
                                do
                                {
                                    logger.Info("About to iterate to find the destination node.");
                                    XmlNode theInsertAfterXmlNode = theDestinationXmlDocument.SelectSingleNode(theTestXpath, theDestinationXmlNamespaceManager);
                                    // Quit if dest node is null.
                                    if (theInsertAfterXmlNode == null)
                                    {
                                        logger.Info("BRANCH: Destination insert node was null.  Breaking.");
                                        break;
                                    }
                                    logger.Info("About to iterate through the destination siblings.");
                                    // Iterate to the end of matching siblings.
                                    while ((theInsertAfterXmlNode.NextSibling != null) && (theInsertAfterXmlNode.NextSibling.Name == theNode.Name))
                                    {
                                        theInsertAfterXmlNode = theInsertAfterXmlNode.NextSibling;
                                    }
                                    logger.Info("Iterated through the destination siblings.");
                                    logger.Info("About to import the node.");
                                    // ImportNode with deep true is needed because the prototype
                                    // belongs to the template document. A node from another
                                    // document cannot be inserted into this one.
                                    System.Xml.XmlNode theNodeToInsert = theDestinationXmlDocument.ImportNode(theTestXmlNode, true);
                                    logger.Info("Imported the node.");
                                    logger.Info("About to insert the node.");
                                    theInsertAfterXmlNode.ParentNode.InsertAfter(theNodeToInsert, theInsertAfterXmlNode);
                                    logger.Info("Inserted the node.");
                                    logger.Info("About to select the node.");
                                    theDestinationXmlNode = theDestinationXmlDocument.SelectSingleNode(theDestinationXpath, theDestinationXmlNamespaceManager);
                                    logger.Info("Selected the node.");
                                    logger.Info("Iterated to find the destination node.");
                                } while (theDestinationXmlNode == null);
                            }
                        }
                        logger.Info("Processed a repeating section.");
                        // If no row could be added, the node's whole subtree is skipped rather
                        // than copied into a different row.
                        if (theDestinationXmlNode == null)
                        {
                            logger.Info("BRANCH: Destination node was null.  Setting copy flag to false.");
                            bShouldCopy = false;
                        }
                    }
                    if (bShouldCopy == true)
                    {
                        logger.Info("BRANCH: Copy flag was true.");
                        // Recursion reuses the same three documents. Rows added at this level are
                        // therefore visible when deeper repeated children look up their own paths.
                        foreach (XmlNode theChildNode in theNode.ChildNodes)
                        {
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("About to process node named: {0}", theChildNode.Name);
                            }
                            InternalCopyField(theChildNode, theDestinationXmlDocument, theTemplateXmlDocument);
                        }
                    }
                }
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Starts the recursive copy at each child of the source root element, leaving the root
        /// itself alone. The destination document is changed in place. The template is read only
        /// when a repeated node is missing from the destination. The source must have a document
        /// element.
        /// </summary>
        private void CopyFields(XmlDocument theSourceXmlDocument, XmlDocument theDestinationXmlDocument, XmlDocument theTemplateXmlDocument)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Source XML: {0}", SVUtility.GetString(theSourceXmlDocument));
                logger.Debug("Destination XML: {0}", SVUtility.GetString(theDestinationXmlDocument));
                logger.Debug("Template XML: {0}", SVUtility.GetString(theTemplateXmlDocument));
            }
            // Process each root node within the source document.
            foreach (XmlNode theSourceXmlRootNode in theSourceXmlDocument.DocumentElement.ChildNodes)
            {
                InternalCopyField(theSourceXmlRootNode, theDestinationXmlDocument, theTemplateXmlDocument);
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Builds the library-relative URL of the form file by appending ".xsn" to theName under
        /// the forms library name and returns that file's UIVersion as text. For example, theName
        /// "Leave" reads "Leave.xsn". The caller stores the result in the item's SVVersion column.
        /// </summary>
        public String GetFormVersion(SPWeb web, String theName)
        {
            trace_logger.Entering();
            String nameWithXsnExt = theName + ".xsn";
            String url = SVConstants.FORMSLIBRARY_NAME + "/" + nameWithXsnExt;
            
            SPFile file = web.GetFile(url);
            String versionStr = file.UIVersion.ToString();

            trace_logger.Exiting();
            return versionStr;
        }

        /// <summary>
        /// FormUtility fills a hashtable of column name to value from the form XML, leaving out the
        /// excluded fields, and each pair is assigned to the list item. An InvalidCastException is
        /// rethrown wrapped in a localized message naming the column; other exceptions are rethrown
        /// as they are. Nothing is saved here, so the caller must call Update afterwards.
        /// </summary>
        private void ProcessExportedFields(SPListItem theListItem, IForm theForm, String theXmlText, String[] theExcludeFields)
        {
            trace_logger.Entering();

            Hashtable theKeyValueHashtable = new Hashtable();
            FormUtility.ProcessExportedFields(theKeyValueHashtable, theForm, theXmlText, theExcludeFields);

            foreach (String theFieldKey in theKeyValueHashtable.Keys)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("theKey '{0}' Type = '{1}'", theFieldKey, theFieldKey.GetType().ToString());
                }
                // We purposely allow this to throw an exception because there is no use continuing
                // if our KVP hashtable does not match the datatype in the items list
                try
                {
                    theListItem[theFieldKey] = theKeyValueHashtable[theFieldKey];
                }
                catch (Exception ex)
                {
                    logger.Error("Exception thrown: {0}", ex.ToString());

                    //Replace the solution error message for inproper value datatypes to a frieldlier message
                    if (ex.GetType() == typeof(System.InvalidCastException))
                        throw new Exception(String.Format(rm.GetString("Service.FormProcessLaunchExecutor.MismatchDataType"), theFieldKey), ex);
                    throw ex;
                }
            } // End foreach

            trace_logger.Exiting();
        }

        /// <summary>
        /// Runs the whole launch in a fixed order: permission check, group swimlane expansion,
        /// definition lookup, swimlane validation, and creating or updating the item's FormXml.
        /// Then come process creation, performer storage, start, a second resolver pass, dirty-item
        /// marking, XML regeneration with column export, and the status update. Any failure after
        /// the context is obtained rolls back an open transaction and rethrows. A failure before
        /// that point leaves nothing to undo.
        /// </summary>
        public void StartFormProcess()
        {
            trace_logger.Entering();
            String theFormLibraryItemName = null;
            String theName = "";
            SPListItem theListItem = null;
            String theXmlText = null;
            IForm theForm = null;
            FormIdentifier theFormRef = null;
            String theViewName = null;
            String theProcessOwner = null;

            // The pair is disposed when the method exits, so the site and web objects must not be
            // used by anything that outlives this call.
            using (SiteWebPair sitewp = SVCoreUtility.GetSiteWebPair(Site))
            {
                SPSite theSite = sitewp.Site;
                SPWeb theWeb = sitewp.Web;

                // Checked before any list, definition or item is touched, so a denied user causes
                // no side effects.
                if (SVUtility.IsUserAllowedToLaunchForm(theWeb, LoginName) == false)
                {
                    logger.Error("This is a forms type list and user doesn't have permission to launch a process over here. So leaving the scope.");
                    throw new System.Exception(rm.GetString("RouterPage.LaunchFormPermissionDenied"));
                }

                // Web-local start time, used as the as-of date both for the definition query and
                // for fetching the parent process.
                SVDateTime theStartDate = new SVDateTime(theWeb);
                theFormLibraryItemName = FormName;
                SPList theList = null;

                try
                {
                    // The form list is looked up by title equal to FormName, the same name used
                    // for the form file and the form source. A missing list fails the launch here.
                    theList = theWeb.Lists[theFormLibraryItemName];
                }
                catch (Exception ex)
                {
                    logger.Error("Exception thrown: {0}", ex.ToString());
                    throw ex;
                }

                // The workflow context is scoped to this site, web and list, and disposed when the
                // block ends. Every store, query and transaction below goes through it.
                using (ContextWrapper theContextWrapper = SVUtility.GetContextWrapper(theWeb.Site.ID, theWeb.ID, theList.ID))
                {
                    WFContext theContext = theContextWrapper.GetContext();
                    theContext.setContainer(theWeb.ID.ToString());

                    // Handle swimlanes populated from a group
                    if (SourceSwimlanes != null && SourceSwimlanes.Length > 0)
                    {
                        // Four parallel lists receive one entry per resolved participant. Adding
                        // to all four in the same order keeps index i describing the same person
                        // in each array produced later.
                        ArrayList theSwimlaneList = new ArrayList();
                        ArrayList theParticipantLoginNameList = new ArrayList();
                        ArrayList theParticipantEmailList = new ArrayList();
                        ArrayList theParticipantNameList = new ArrayList();

                        // Process the arrays of destination-source swimlane pairs.
                        for (Int32 nPairIndex = 0; nPairIndex < SourceSwimlanes.Length; nPairIndex++)
                        {
                            // The destination swimlane is read by the same index as the source
                            // swimlane. A shorter DestinationSwimlanes array makes this line
                            // throw.
                            String theDestinationSwimlane = DestinationSwimlanes[nPairIndex];
                            String theSourceSwimlane = SourceSwimlanes[nPairIndex];

                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Destination Swimlane: {0}", theDestinationSwimlane);
                                logger.Debug("Source Swimlane: {0}", theSourceSwimlane);
                            }

                            // The pseudo-swimlane override is used only when an entry exists for
                            // this pair and has at least three strings. A shorter entry falls back
                            // to the performer query.
                            if (PseudoSwimlanes == null || PseudoSwimlanes[nPairIndex] == null || PseudoSwimlanes[nPairIndex].Length < 3)
                            {
                                logger.Info("About to query the performers.");
                                // The source swimlane is either a group name or a real swimlane name.
                                // Therefore, query against PERFORMERNAME using parent process id to find the participants.
                                Object[] theTestPerformers = WFPerformer.queryByPerformerName(theContext, theSourceSwimlane, ParentProcessId);
                                logger.Info("Queried the performers.");
                                if (theTestPerformers != null)
                                {
                                    for (Int32 theTestPerformerIdx = 0; theTestPerformerIdx < theTestPerformers.Length; theTestPerformerIdx++)
                                    {
                                        WFPerformer theTestPerformer = (WFPerformer)theTestPerformers[theTestPerformerIdx];
                                        if (logger.IsDebugEnabled)
                                        {
                                            logger.Debug("Destination Swimlane: {0}", theDestinationSwimlane);
                                            logger.Debug("Login Name: {0}", theTestPerformer.Name);
                                            logger.Debug("Email: {0}", theTestPerformer.Email);
                                            logger.Debug("Name: {0}", theTestPerformer.FullName);
                                        }

                                        // First, make sure we've not duplicated originator.
                                        if (theDestinationSwimlane == "Originator")
                                        {
                                            try
                                            {
                                                // If this group participant is an originator...
                                                // Get the user.
                                                SPUser theOriginatorUser = theWeb.AllUsers[theTestPerformer.Name];
                                                if (theOriginatorUser != null)
                                                {
                                                    // Set properties to match the originator user.
                                                    LoginName = theTestPerformer.Name;
                                                    Email = theTestPerformer.Email;
                                                    Name = theTestPerformer.FullName;
                                                    UserId = theOriginatorUser.ID;
                                                    if (logger.IsDebugEnabled)
                                                    {
                                                        logger.Debug("New Originator Login Name: {0}", LoginName);
                                                        logger.Debug("New Originator Email: {0}", Email);
                                                        logger.Debug("New Originator Name: {0}", Name);
                                                        logger.Debug("New Originator ID: {0}", UserId);
                                                    }
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                logger.Warn("Exception thrown (continuing): {0}", ex.ToString());
                                            }
                                        }
                                        else // Otherwise add the participant to performers.
                                        {
                                            // Non-originator participants go into the parallel
                                            // lists. The same person listed twice in the source
                                            // swimlane produces two entries.
                                            theSwimlaneList.Add(theDestinationSwimlane);
                                            theParticipantLoginNameList.Add(theTestPerformer.Name);
                                            theParticipantEmailList.Add(theTestPerformer.Email);
                                            theParticipantNameList.Add(theTestPerformer.FullName);
                                        }
                                    }
                                }
                            }
                            else // Support for pseudo swimlanes.
                            {
                                logger.Info("Found a pseudo swimlane.");
                                String[] theSwimlaneStrings = PseudoSwimlanes[nPairIndex];
                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("Swimlane string: {0}", theSwimlaneStrings);
                                }
                                logger.Info("About to get the login name.");
                                // A pseudo-swimlane entry is read positionally as login name, full
                                // name, then email. That order differs from the email-before-name
                                // order used when storing performers.
                                String theLoginName = theSwimlaneStrings[0];
                                logger.Info("About to get the full name.");
                                String theFullName = theSwimlaneStrings[1];
                                logger.Info("About to get the email.");
                                String theEmail = theSwimlaneStrings[2];
                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("Destination Swimlane: {0}", theDestinationSwimlane);
                                    logger.Debug("Login Name: {0}", theLoginName);
                                    logger.Debug("Name: {0}", theFullName);
                                    logger.Debug("Email: {0}", theEmail);
                                }

                                // First, make sure we've not duplicated originator.
                                if (theDestinationSwimlane == "Originator")
                                {
                                    try
                                    {
                                        // If this group participant is an originator...
                                        // Get the user.
                                        SPUser theOriginatorUser = theWeb.AllUsers[theLoginName];
                                        if (theOriginatorUser != null)
                                        {
                                            // Set properties to match the originator user.
                                            LoginName = theLoginName;
                                            Name = theFullName;
                                            Email = theEmail;
                                            UserId = theOriginatorUser.ID;
                                            if (logger.IsDebugEnabled)
                                            {
                                                logger.Debug("New Originator Login Name: {0}", LoginName);
                                                logger.Debug("New Originator Name: {0}", Name);
                                                logger.Debug("New Originator Email: {0}", Email);
                                                logger.Debug("New Originator ID: {0}", UserId);
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        logger.Warn("Exception thrown (continuing): {0}", ex.ToString());
                                    }
                                }
                                else // Otherwise add the participant to performers.
                                {
                                    theSwimlaneList.Add(theDestinationSwimlane);
                                    theParticipantLoginNameList.Add(theLoginName);
                                    theParticipantNameList.Add(theFullName);
                                    theParticipantEmailList.Add(theEmail);
                                }
                            }
                        } // End for

                        // If greater than zero group participants were found...
                        if (theSwimlaneList.Count > 0)
                        {
                            logger.Info("Swimlane count: {0}", theSwimlaneList.Count);
                            // Conver the collections to arrays to be used down the road during swimlane assignment.
                            swimLanes = (String[])theSwimlaneList.ToArray(typeof(String));
                            participantLoginNames = (String[])theParticipantLoginNameList.ToArray(typeof(String));
                            participantEmails = (String[])theParticipantEmailList.ToArray(typeof(String));
                            participantNames = (String[])theParticipantNameList.ToArray(typeof(String));

                            // Print them out for debugging.
                            if (logger.IsDebugEnabled)
                            {
                                for (Int32 nSwimlaneIndex = 0; nSwimlaneIndex < swimLanes.Length; nSwimlaneIndex++)
                                {
                                    logger.Debug("Swimlane {0}: {1}", nSwimlaneIndex, swimLanes[nSwimlaneIndex]);
                                }
                                for (Int32 nParticipantLoginNameIndex = 0; nParticipantLoginNameIndex < participantLoginNames.Length; nParticipantLoginNameIndex++)
                                {
                                    logger.Debug("Participant Login Name {0}: {1}", nParticipantLoginNameIndex, participantLoginNames[nParticipantLoginNameIndex]);

                                }
                                for (Int32 nParticipantEmailIndex = 0; nParticipantEmailIndex < participantEmails.Length; nParticipantEmailIndex++)
                                {
                                    logger.Debug("Participant Email {0}: {1}", nParticipantEmailIndex, participantEmails[nParticipantEmailIndex]);
                                }
                                for (Int32 nParticipantNameIndex = 0; nParticipantNameIndex < participantNames.Length; nParticipantNameIndex++)
                                {
                                    logger.Debug("Participant Name {0}: {1}", nParticipantNameIndex, participantNames[nParticipantNameIndex]);
                                }
                            }
                        } // End if
                    } // End if

                    try
                    {
                        // Get the process defintion.
                        WFProcessDef theProcDef = null;

                        // Finds a definition by name with status 3, doubling single quotes so the
                        // name stays one literal. For example "Bob's Flow" becomes name = 'Bob''s
                        // Flow'. A null name searches for the empty name, and no match throws the
                        // localized missing-definition error.
                        Object[] theTestParents = WFProcessDef.query(theContext, "name = '" + (ProcessDefinitionName ?? "").Replace("'", "''") + "' and status = 3", theStartDate);
                        
                        if(theTestParents == null || theTestParents.Length == 0)
                        {
                            String theMissingDefinitionError = String.Format(rm.GetString("Service.FormProcessLaunchExecutor.MissingProcessDefinition"),
                                ProcessDefinitionName);
                            throw new Exception(theMissingDefinitionError);
                        }
                        
                        // When several definitions match, the first returned is used for
                        // validation, process creation and signature settings alike.
                        theProcDef = (WFProcessDef)theTestParents[0];

                        WFProcessDef theParentProcDef = theProcDef;

                        // If a swimlane was specified, make sure that swimlane is part of the launched wf.
                        WFPerformerDef theChildPerformerDef = null;
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Swimlane: {0}", SwimLane);
                        }
                        // An explicit swimlane must be one of the definition's performer
                        // definitions. An empty or null SwimLane skips this check and leaves
                        // theChildPerformerDef null without error.
                        if (SwimLane != null && SwimLane.Length > 0)
                        {
                            logger.Info("Swimlane is non-null.");
                            foreach (WFPerformerDef theTestPerformerDef in theProcDef.getPerformerDefs())
                            {
                                if (logger.IsDebugEnabled)
                                {
                                    logger.Info("Considering swimlane '{0}'.", theTestPerformerDef.getName());
                                }

                                if (theTestPerformerDef.getName() == SwimLane)
                                {
                                    theChildPerformerDef = theTestPerformerDef;
                                    break;
                                }
                            }
                        }
                        if (theChildPerformerDef == null)
                        {
                            // Only throw an exception if they specified a bad swimlane name.  Do not throw an error if they don't specify a swimlane name at all.
                            if (SwimLane != null && SwimLane.Length > 0)
                            {
                                String theInvalidSwimlaneError = String.Format(rm.GetString("Service.FormProcessLaunchExecutor.MissingSwimLane"), SwimLane, ProcessDefinitionName);
                                throw new Exception(theInvalidSwimlaneError);
                            }
                        }

                        // The start headline uses the server's local clock, not theStartDate, so
                        // it can differ from the web's time zone.
                        String strHeadLine = "FormProcessLaunchExecutor started process on " + System.DateTime.Now.ToString() + ".";

                        theName = ProcessName;

                        // Only form lists are accepted. The check comes after definition
                        // validation but before any form XML is built or saved.
                        if (!SVCoreUtility.IsFormExList(theList))
                        {
                            String theNotExListError = String.Format(rm.GetString("Service.FormProcessLaunchExecutor.FormListError"), theFormLibraryItemName);
                            throw new System.Exception(theNotExListError);
                        }

                        // Create or update the list item that represents the child process.
                        {
                            try
                            {
                                // The form source is resolved per web URL through the instance
                                // factory, and the form is then loaded by FormName. Everything
                                // below needs theForm: views, markup, template XML, naming and
                                // exported fields.
                                IFormSourceFactory theFormSourceFactory = (IFormSourceFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IFormSourceFactory));
                                IFormSource theFormSource = theFormSourceFactory.GetFormSource(theWeb.Url);
                                // Get the form so that we can get the form file name.
                                logger.Info("About to get the form.");
                                theForm = theFormSource.GetForm(theContext.GetConfigurationContext(), FormName);
                                logger.Info("Got the form.");
                                // Get the form information so that we can get the XML and form file name.
                                FormView theViewFromViewCollection = theForm.GetViewCollection().GetView("ZenteVexPreProcessView", LoginName, theWeb.Site.ID, theWeb.ID, false, "FormProcessLaunchExecutor");
                                if (theViewFromViewCollection != null)
                                {
                                    theViewName = theViewFromViewCollection.Viewname;
                                }
                                if ((theViewName == null) || (theViewName.Length == 0))
                                {
                                    theViewName = theForm.GetDefaultViewName();
                                }
                                theFormRef = theForm.GetFormIdentifier();
                                IConfigurationFactory theConfigurationFactory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
                                SVConfigurationContext theSVConfigurationContext = new SVConfigurationContext(theWeb.Url);
                                IConfiguration theConfiguration = theConfigurationFactory.GetConfiguration(theSVConfigurationContext);
                                SPList theSPList = theList;
                                // Configuration values are read at site, web and list scope, with
                                // built-in defaults when unset. The empty default for ProcessOwner
                                // means the launcher becomes owner unless one is configured.
                                String theFormUpdateType = theConfiguration.GetValue("FormUpdateType", "always", theWeb.Site.ID.ToString(), theWeb.ID.ToString(), theSPList.ID.ToString());
                                String theFormMsxmlType = theConfiguration.GetValue("FormMsxmlType", "auto", theWeb.Site.ID.ToString(), theWeb.ID.ToString(), theSPList.ID.ToString());
                                String theFormInternalDateFormat = theConfiguration.GetValue("FormInternalDateFormat", "yyyy-MM-dd", theWeb.Site.ID.ToString(), theWeb.ID.ToString(), theSPList.ID.ToString());
                                theProcessOwner = theConfiguration.GetValue("ProcessOwner", "", theWeb.Site.ID.ToString(), theWeb.ID.ToString(), theSPList.ID.ToString());
                                // The markup call produces fresh form XML for the chosen view.
                                // That XML is the starting point both for updating an existing
                                // item and for creating a new one.
                                FormGetMarkupReturn theFormGetMarkupReturn = theForm.GetMarkup(theFormRef.GetStringIdentifier(), null, FormName, null, theWeb.Url, theViewName, 0, theFormUpdateType, theFormMsxmlType, theFormInternalDateFormat, false, false, false, theContext.GetConfigurationContext());
                                theXmlText = theFormGetMarkupReturn.Xml;

                                // Load the XmlDocument with the form's XML.
                                XmlDocument theXmlDocument = new XmlDocument();
                                // Clearing the resolver keeps LoadXml from fetching external DTDs
                                // or entities named in the form XML.
                                theXmlDocument.XmlResolver = null;
                                theXmlDocument.LoadXml(theXmlText);
                                XmlNamespaceManager theXmlNamespaceManager = SVCoreUtility.LoadXmlNamespace(theXmlDocument);
                                // Update-existing-item path. The child item at ReferenceId gets
                                // its XML from the parent process's item through one of two
                                // strategies.
                                if (createItem == false)
                                {
                                    logger.Info("BRANCH: Create item is not true.");
                                    // The parent's list columns are copied into the form only when
                                    // autoSync is off, there are no usable field pairs, and there
                                    // are no repeating-section XPaths. Mismatched lengths count as
                                    // no usable pairs, for example two source fields with one
                                    // destination field.
                                    if ((AutoSync == false) &&
                                        (SourceFields == null || SourceFields.Length == 0 || DestinationFields == null || SourceFields.Length != DestinationFields.Length) &&
                                        (repeatingSectionValueDestinationXpath == null || repeatingSectionValueDestinationXpath.Length == 0))
                                    {
                                        logger.Info("BRANCH: Auto sync is false and source fields are empty.");
                                        logger.Info("About to copy parent form fields to the child form.");
                                        // Runs with elevated rights because the parent process's
                                        // site and web may lie outside what the current user can
                                        // read.
                                        SPSecurity.CodeToRunElevated doWork05 = delegate
                                        {
                                            logger.Info("About to get the FormElementInfos.");
                                            FormElementInfo[] theElementInfos = theForm.GetFormElementInfos();
                                            logger.Info("Got the FormElementInfos.");
                                            logger.Info("About to get the parent process.");
                                            WFProcess theParentProcess = WFProcess.fetch(theContext, ParentProcessId, theStartDate);
                                            logger.Info("Got the parent process.");
                                            logger.Info("About to open the parent SPSite.");
                                            logger.Info("Opened the parent SPSite.");
                                            logger.Info("About to open the parent SPWeb.");
                                            // The parent definition's two stored context values
                                            // are turned into Guids that identify the parent site
                                            // and web. A value that is not a Guid throws here and
                                            // aborts the launch.
                                            using (SiteWebPair theSiteWeb = SVCoreUtility.GetSiteWebPair(new Guid(theParentProcess.getDefinition().getContext2()), new Guid(theParentProcess.getDefinition().getContext())))
                                            {
                                                SPSite theParentSite = theSiteWeb.Site;
                                                SPWeb theParentWeb = theSiteWeb.Web;
                                                logger.Info("Opened the parent SPWeb.");
                                                logger.Info("About to get the parent list item.");
                                                SPListItem theParentListItem = SVUtility.GetListItem(theParentProcess.getReferenceId(), theParentWeb);
                                                logger.Info("Got the parent list item.");
                                                // Get the parent list.
                                                SPList theParentList = theParentListItem.ParentList;
                                                logger.Info("About to iterate through the parent fields.");
                                                // Iterate through all the parent list's fields.
                                                foreach (SPField theParentListField in theParentList.Fields)
                                                {
                                                    // We only care about fields that aren't read-only and that we didn't inherit.
                                                    if ((theParentListField.ReadOnlyField == false) && (theParentListField.FromBaseType == false) && (theParentListField.Hidden == false))
                                                    {
                                                        logger.Info("Found a field.");
                                                        if (logger.IsDebugEnabled)
                                                        {
                                                            logger.Debug("Field Name: {0}", theParentListField.Title);
                                                        }
                                                        logger.Info("About to iterate through the exported fields.");
                                                        for (Int32 theElementInfoIndex = 0; theElementInfoIndex < theElementInfos.Length; theElementInfoIndex++)
                                                        {
                                                            // Look for FieldRefs that match this parent list field.  This is fastest.
                                                            if (theParentListField.Title == theElementInfos[theElementInfoIndex].Field)
                                                            {
                                                                logger.Info("Matched the field.");
                                                                logger.Info("About to select the node.");
                                                                XmlNode theXmlNode = theXmlDocument.SelectSingleNode(theElementInfos[theElementInfoIndex].Xpath, theXmlNamespaceManager);
                                                                logger.Info("Selected the node.");
                                                                // If we got a match...
                                                                if (theXmlNode != null)
                                                                {
                                                                    logger.Info("The XmlNode was non-null.");
                                                                    Object theFieldValue = theParentListItem[theParentListField.Title];
                                                                    // Empty parent values leave the form's default text
                                                                    // in place instead of clearing it. Other values are
                                                                    // written using their ToString form.
                                                                    if (theFieldValue != null)
                                                                    {
                                                                        if (logger.IsDebugEnabled)
                                                                        {
                                                                            logger.Debug("Setting to value: {0}", theFieldValue.ToString());
                                                                        }
                                                                        theXmlNode.InnerText = theFieldValue.ToString();
                                                                    }
                                                                }
                                                                break;
                                                            }
                                                        }
                                                        logger.Info("Looked through the exported fields.");
                                                    }
                                                }
                                                logger.Info("Iterated through the parent fields.");
                                            }
                                        };
                                        SVCoreUtility.RunWithElevatedPrivileges(doWork05);
                                        // The changed document is serialized back into theXmlText,
                                        // which is what is saved and named below.
                                        theXmlText = SVUtility.GetString(theXmlDocument);
                                        logger.Info("Copied parent form fields to the child form.");
                                    }
                                    else
                                    {
                                        logger.Info("BRANCH: Auto sync is true and/or source fields are non-null.");
                                        logger.Info("About to process auto sync and field copy.");
                                        // Elevated for the same reason as the column copy. This
                                        // branch reads the parent item's stored FormXml instead of
                                        // its columns.
                                        SPSecurity.CodeToRunElevated doWork06 = delegate
                                        {
                                            logger.Info("About to get the parent process.");
                                            WFProcess theParentProcess = WFProcess.fetch(theContext, ParentProcessId, theStartDate);
                                            logger.Info("Got the parent process.");
                                            logger.Info("About to open the parent SPSite.");
                                            logger.Info("Opened the parent SPSite.");
                                            logger.Info("About to open the parent SPWeb.");
                                            using (SiteWebPair theSiteWeb = SVCoreUtility.GetSiteWebPair(new Guid(theParentProcess.getDefinition().getContext2()), new Guid(theParentProcess.getDefinition().getContext())))
                                            {
                                                SPSite theParentSite = theSiteWeb.Site;
                                                SPWeb theParentWeb = theSiteWeb.Web;
                                                logger.Info("Opened the parent SPWeb.");
                                                logger.Info("About to get the parent list item.");
                                                SPListItem theParentListItem = SVUtility.GetListItem(theParentProcess.getReferenceId(), theParentWeb);
                                                logger.Info("Got the parent list item.");

                                                // Load the parent XML.
                                                XmlDocument theParentXmlDocument = new XmlDocument();
                                                theParentXmlDocument.XmlResolver = null;
                                                logger.Info("About to load the source XML.");
                                                theParentXmlDocument.LoadXml((String)theParentListItem["FormXml"]);
                                                logger.Info("Loaded the source XML.");

                                                // Auto sync uses the view's template XML as the
                                                // source of prototypes for repeating rows that the
                                                // new form lacks. Explicit field pairs, if any, are
                                                // applied afterwards and can override synced values.
                                                if (AutoSync == true)
                                                {
                                                    logger.Info("BRANCH: Auto sync is true.");
                                                    logger.Info("About to get the Form Zombie.");
                                                    FormZombie theFormZombie = theForm.GetFormZombie(theViewName);
                                                    logger.Info("Got the Form Zombie.");
                                                    XmlDocument theFormXmlDocument = new XmlDocument();
                                                    logger.Info("About to load the template XML.");
                                                    theFormXmlDocument.LoadXml(theFormZombie.TemplateXml);
                                                    logger.Info("Loaded the template XML.");
                                                    logger.Info("About to copy the fields.");
                                                    CopyFields(theParentXmlDocument, theXmlDocument, theFormXmlDocument);
                                                    logger.Info("Copied the fields.");
                                                }

                                                // Pairs are applied only when both arrays are
                                                // present, non-empty and equal in length. Pairs with
                                                // an empty side are skipped one by one.
                                                if ((SourceFields != null) && (DestinationFields != null) && (SourceFields.Length > 0) && (SourceFields.Length == DestinationFields.Length))
                                                {
                                                    logger.Info("BRANCH: Source fields are non-null.");
                                                    logger.Info("About to copy fields.");
                                                    XmlNamespaceManager theSourceXmlNamespaceManager = SVCoreUtility.LoadXmlNamespace(theParentXmlDocument);
                                                    for (Int32 theSourceFieldIdx = 0, theSourceFieldLength = SourceFields.Length; theSourceFieldIdx < theSourceFieldLength; theSourceFieldIdx++)
                                                    {
                                                        logger.Info("About to process a field.");
                                                        String theSourceXPath = SourceFields[theSourceFieldIdx];
                                                        String theDestinationXPath = DestinationFields[theSourceFieldIdx];
                                                        if (logger.IsDebugEnabled)
                                                        {
                                                            logger.Debug("Source XPath: {0}", theSourceXPath);
                                                            logger.Debug("Destination XPath: {0}", theDestinationXPath);
                                                        }
                                                        if ((theSourceXPath != null) && (theSourceXPath.Length > 0) && (theDestinationXPath != null) && (theDestinationXPath.Length > 0))
                                                        {
                                                            // A path without "my:" is treated as a field name
                                                            // anywhere in the document. For example "Amount"
                                                            // becomes "//my:Amount", while "/my:root/my:Amount"
                                                            // is used as it is.
                                                            if (theSourceXPath.IndexOf("my:") == -1)
                                                            {
                                                                theSourceXPath = "//my:" + theSourceXPath;
                                                            }
                                                            if (theDestinationXPath.IndexOf("my:") == -1)
                                                            {
                                                                theDestinationXPath = "//my:" + theDestinationXPath;
                                                            }
                                                            if (logger.IsDebugEnabled)
                                                            {
                                                                logger.Debug("Source XPath after mod: {0}", theSourceXPath);
                                                                logger.Debug("Destination XPath after mod: {0}", theDestinationXPath);
                                                            }
                                                            System.Xml.XmlNode theSourceXmlNode = theParentXmlDocument.SelectSingleNode(theSourceXPath, theSourceXmlNamespaceManager);
                                                            XmlNode theDestinationXmlNode = theXmlDocument.SelectSingleNode(theDestinationXPath, theXmlNamespaceManager);
                                                            // Both ends must exist. Only the first match on each
                                                            // side is used, so repeated fields copy just their
                                                            // first occurrence.
                                                            if ((theSourceXmlNode != null) && (theDestinationXmlNode != null))
                                                            {
                                                                logger.Info("BRANCH: Source and destination nodes were non-null.");
                                                                if (logger.IsDebugEnabled)
                                                                {
                                                                    logger.Debug("Source node text: {0}", theSourceXmlNode.InnerText);
                                                                }
                                                                theDestinationXmlNode.InnerText = theSourceXmlNode.InnerText;
                                                            }
                                                        }
                                                    }
                                                    logger.Info("Copied fields.");
                                                }

                                                theXmlText = SVUtility.GetString(theXmlDocument);
                                                if (logger.IsDebugEnabled)
                                                {
                                                    logger.Debug("Modified XML after auto sync and field copy: {0}", theXmlText);
                                                }

                                                // Each non-empty destination XPath receives the
                                                // matching value verbatim. The parent XML is not
                                                // consulted, and a destination the form lacks is
                                                // skipped.
                                                if (repeatingSectionValueDestinationXpath != null)
                                                {
                                                    for (int i = 0; i < repeatingSectionValueDestinationXpath.Length; i++)
                                                    {
                                                        String sourceSwimlaneDefs = sourceRepeatingpSectionFieldValue[i];
                                                        String destinationRepeatingSectionXpath = repeatingSectionValueDestinationXpath[i];
                                                        if ((destinationRepeatingSectionXpath != null) && (destinationRepeatingSectionXpath.Length > 0))
                                                        {
                                                            logger.Info("BRANCH: Source fields are non-null.");
                                                            logger.Info("About to copy fields.");
                                                            
                                                            String theDestinationXPath = destinationRepeatingSectionXpath;
                                                            if (logger.IsDebugEnabled)
                                                            {
                                                                logger.Debug("Source value: {0}", sourceRepeatingpSectionFieldValue);
                                                                logger.Debug("Destination XPath: {0}", theDestinationXPath);
                                                            }
                                                            if ((destinationRepeatingSectionXpath != null) && (destinationRepeatingSectionXpath.Length > 0))
                                                            {
                                                                if (theDestinationXPath.IndexOf("my:") == -1)
                                                                {
                                                                    theDestinationXPath = "//my:" + theDestinationXPath;
                                                                }
                                                                if (logger.IsDebugEnabled)
                                                                {
                                                                    logger.Debug("Destination XPath after mod: {0}", theDestinationXPath);
                                                                }

                                                                XmlNode theDestinationXmlNode = theXmlDocument.SelectSingleNode(theDestinationXPath, theXmlNamespaceManager);
                                                                if (theDestinationXmlNode != null)
                                                                {
                                                                    logger.Info("BRANCH: Source and destination nodes were non-null.");
                                                                    theDestinationXmlNode.InnerText = sourceSwimlaneDefs;
                                                                }
                                                            }
                                                            logger.Info("Copied field value.");
                                                        }
                                                    }
                                                }

                                                theXmlText = SVUtility.GetString(theXmlDocument);
                                                if (logger.IsDebugEnabled)
                                                {
                                                    logger.Debug("Modified XML after auto sync and field copy: {0}", theXmlText);
                                                }
                                            }
                                        };
                                        SVCoreUtility.RunWithElevatedPrivileges(doWork06);
                                        logger.Info("Processed auto sync and field copy.");
                                    }
                                    // The item title comes from the form's own naming rule applied
                                    // to the final XML. If that gives nothing, the process name is
                                    // used.
                                    String theNewFormItemName = theForm.GetFormName(theXmlText, theViewName);
                                    if ((theNewFormItemName == null) || (theNewFormItemName.Length == 0))
                                    {
                                        theNewFormItemName = theName;
                                    }
                                    //
                                    // Get the new list item.
                                    //
                                    theListItem = SVUtility.GetListItem(ReferenceId, theWeb);
                                    theListItem["FormXml"] = theXmlText;
                                    theListItem["AttachmentXml"] = "<?xml version=\"1.0\"?><Attachments></Attachments>";
                                    theListItem["SVVersion"] = GetFormVersion(theWeb, theFormLibraryItemName);
                                    SVCoreUtility.SetListItemValue(theListItem, "Title", theNewFormItemName);
                                    // Comma-separated column names excluded from export. An empty
                                    // setting splits into a single empty string, which excludes no
                                    // real column.
                                    String theExcludeFormFieldSyncs = theConfiguration.GetValue("ExcludeFormFieldSyncs", "", theSite.ID.ToString(), theWeb.ID.ToString(), theList.ID.ToString());
                                    String[] theExcludeFieldsArray = theExcludeFormFieldSyncs.Split(',');
                                    ProcessExportedFields(theListItem, theForm, theXmlText, theExcludeFieldsArray);
                                    theListItem.Update();
                                }
                                else
                                {
                                    // Create-new-item path. The form XML is optionally filled from
                                    // the item at SourceReferenceId, then saved to a new item
                                    // whose reference replaces ReferenceId.
                                    logger.Info("BRANCH: Create item is true.");
                                    XmlDocument theSourceXmlDocument = null;
                                    Boolean bShouldUpdate = false;
                                    // Do this only if we're supposed to automatically synchronize or discriminately copy fields.
                                    if ((AutoSync == true) || (SourceFields != null && SourceFields.Length > 0))
                                    {
                                        logger.Info("BRANCH: Auto sync is true or source fields were specified.");
                                        logger.Info("About to get the source list item.");
                                        SPListItem theSourceListItem = SVUtility.GetListItem(SourceReferenceId, theWeb);
                                        logger.Info("Got the source list item.");
                                        logger.Info("About to get the FormXml.");
                                        String theSourceXmlText = (String)theSourceListItem["FormXml"];
                                        logger.Info("Got the FormXml.");
                                        if (logger.IsDebugEnabled)
                                        {
                                            logger.Debug("Source XML: {0}", theSourceXmlText);
                                        }
                                        theSourceXmlDocument = new XmlDocument();
                                        theSourceXmlDocument.XmlResolver = null;
                                        logger.Info("About to load the source XML.");
                                        theSourceXmlDocument.LoadXml(theSourceXmlText);
                                        logger.Info("Loaded the source XML.");
                                    }
                                    if (AutoSync == true)
                                    {
                                        logger.Info("BRANCH: Fields are set to auto sync.");
                                        logger.Info("About to get the Form Zombie.");
                                        FormZombie theFormZombie = theForm.GetFormZombie(theViewName);
                                        logger.Info("Got the Form Zombie.");
                                        XmlDocument theFormXmlDocument = new XmlDocument();
                                        logger.Info("About to load the template XML.");
                                        theFormXmlDocument.LoadXml(theFormZombie.TemplateXml);
                                        logger.Info("Loaded the template XML.");
                                        CopyFields(theSourceXmlDocument, theXmlDocument, theFormXmlDocument);
                                        bShouldUpdate = true;
                                    }

                                    // Unlike the update path, pairs here do not require
                                    // DestinationFields to match SourceFields in length.
                                    // Destination entries are read by the source index.
                                    if ((SourceFields != null) && (SourceFields.Length > 0))
                                    {
                                        logger.Info("BRANCH: Source fields are non-null.");
                                        logger.Info("About to copy fields.");
                                        XmlNamespaceManager theSourceXmlNamespaceManager = SVCoreUtility.LoadXmlNamespace(theSourceXmlDocument);
                                        for (Int32 theSourceFieldIdx = 0, theSourceFieldLength = SourceFields.Length; theSourceFieldIdx < theSourceFieldLength; theSourceFieldIdx++)
                                        {
                                            logger.Info("About to process a field.");
                                            String theSourceXPath = SourceFields[theSourceFieldIdx];
                                            String theDestinationXPath = DestinationFields[theSourceFieldIdx];
                                            if (logger.IsDebugEnabled)
                                            {
                                                logger.Debug("Source XPath: {0}", theSourceXPath);
                                                logger.Debug("Destination XPath: {0}", theDestinationXPath);
                                            }
                                            if ((theSourceXPath != null) && (theSourceXPath.Length > 0) && (theDestinationXPath != null) && (theDestinationXPath.Length > 0))
                                            {
                                                if (theSourceXPath.IndexOf("my:") == -1)
                                                {
                                                    theSourceXPath = "//my:" + theSourceXPath;
                                                }
                                                if (theDestinationXPath.IndexOf("my:") == -1)
                                                {
                                                    theDestinationXPath = "//my:" + theDestinationXPath;
                                                }
                                                if (logger.IsDebugEnabled)
                                                {
                                                    logger.Debug("Source XPath after mod: {0}", theSourceXPath);
                                                    logger.Debug("Destination XPath after mod: {0}", theDestinationXPath);
                                                }
                                                System.Xml.XmlNode theSourceXmlNode = theSourceXmlDocument.SelectSingleNode(theSourceXPath, theSourceXmlNamespaceManager);
                                                XmlNode theDestinationXmlNode = theXmlDocument.SelectSingleNode(theDestinationXPath, theXmlNamespaceManager);
                                                if ((theSourceXmlNode != null) && (theDestinationXmlNode != null))
                                                {
                                                    logger.Info("Source and destination nodes were non-null.");
                                                    if (logger.IsDebugEnabled)
                                                    {
                                                        logger.Debug("Source node text: {0}", theSourceXmlNode.InnerText);
                                                    }
                                                    theDestinationXmlNode.InnerText = theSourceXmlNode.InnerText;
                                                }
                                            }
                                        }
                                        logger.Info("Copied fields.");
                                        bShouldUpdate = true;
                                    }

                                    // The XML is reserialized only when something may have
                                    // changed. Otherwise theXmlText still holds the markup text
                                    // exactly as returned.
                                    if (bShouldUpdate == true)
                                    {
                                        logger.Info("BRANCH: Update is true.");
                                        logger.Info("About to get the new XML string.");
                                        theXmlText = SVUtility.GetString(theXmlDocument);
                                        logger.Info("Got the new XML string.");
                                        if (logger.IsDebugEnabled)
                                        {
                                            logger.Debug("Updated XML: {0}", theXmlText);
                                        }
                                    }
                                    logger.Info("About to create a new list item.");
                                    // The new item gets the process name as its title and UserId
                                    // as Author. Update must run before the item ID exists for the
                                    // reference built next.
                                    theListItem = theList.Items.Add();
                                    logger.Info("Created a new list item.");
                                    theListItem["FormXml"] = theXmlText;
                                    theListItem["SVVersion"] = GetFormVersion(theWeb, FormName);
                                    theListItem["Title"] = ProcessName;
                                    theListItem["Author"] = UserId;
                                    theListItem["AttachmentXml"] = "<?xml version=\"1.0\"?><Attachments></Attachments>";
                                    logger.Info("About to update the new list item.");
                                    theListItem.Update();
                                    logger.Info("Updated the new list item.");
                                    // The reference has the form list ID, a semicolon, then item
                                    // ID, for example "<list guid>;17". Every later lookup,
                                    // signature and status call uses it.
                                    String theNewReferenceId = theListItem.ParentList.ID.ToString() + ";" + theListItem.ID.ToString();
                                    ReferenceId = theNewReferenceId;
                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.Debug("New reference id: {0}", theNewReferenceId);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                logger.Error("Exception thrown: {0}", ex.ToString());
                                throw ex;
                            }
                        }

                        // Create the child process instance.
                        VariablesSPImpl theVariables = new VariablesSPImpl(theSite.ID, theWeb.ID, theList.ID, theContext);
                        String theReferenceId = ReferenceId;
                        String theReferenceItemUrl = "";
                        // Records the virtual server, site and web the item lives in. It is
                        // serialized to XML and kept with the new process instance.
                        ListItemInfo theListItemInfo = new ListItemInfo(0, SVUtility.GetVirtualServerGuid(theWeb.Site).ToString(), theWeb.Site.ID.ToString(), theWeb.ID.ToString());
                        String theListItemInfoXml = SVUtility.Serialize(typeof(ListItemInfo), theListItemInfo);
                        String theSignature = null;
                        Byte[] theSalt = null;
                        // With signing enabled, a fresh random salt of SALT_SIZE bytes is made and
                        // the item is signed by a calculator chosen from the list's base template.
                        // If no calculator exists, the signature stays null but the salt is still
                        // passed.
                        if (theParentProcDef.isSignatureEnabled())
                        {
                            theSalt = new Byte[Constants.SALT_SIZE];
                            SVUtility.GetRandomBytes(theSalt);
                            ISignatureCalculatorFactory theSignatureCalculatorFactory = (ISignatureCalculatorFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(ISignatureCalculatorFactory));
                            ISignatureCalculator theSignatureCalculator = theSignatureCalculatorFactory.GetSignatureCalculator((Int32)theList.BaseTemplate);
                            if (theSignatureCalculator != null)
                            {
                                ZenteVex.SharePoint.Impl.ReferenceId theReferenceIdObject = new ZenteVex.SharePoint.Impl.ReferenceId(theReferenceId);
                                theSignature = theSignatureCalculator.GetSignature(theWeb.Url, theReferenceIdObject, theSalt);
                            }
                        }
                        ILicenseHook theLicenseHook = (ILicenseHook)InstanceFactory.GetInstance().GetClassInstance(typeof(ILicenseHook));
                        theParentProcDef.setLicenseHook(theLicenseHook);
                        SVUtility.AddDefaultContextImplementations(theContext);
                        // The instance takes the process name, the possibly replaced originator
                        // LoginName, the final item reference and the parent process id. It is
                        // stored at once so that performers can be stored against its id.
                        WFProcess process = theParentProcDef.createInstance(theContext, theName, LoginName, theReferenceId, theReferenceItemUrl, theListItemInfoXml, theSignature, theSalt, ParentProcessId, null);
                        process.store(theContext);
                        process.setVariableImpl(theVariables);

                        ArrayList theUnresolvedPerformers = null;
                        // Resolvers read the item's saved FormXml and map library and form
                        // references. The unresolved performers they report decide whether a
                        // second pass runs after start.
                        if (ResolveSwimlanes == true)
                        {
                            Hashtable reference_map = new Hashtable();
                            reference_map["SVLibraryName"] = FormName;
                            reference_map["SVFormReference"] = theForm.GetFormIdentifier().ToString();
                            SPListItem the_sp_list_item = SVUtility.GetListItem(ReferenceId, theWeb);
                            String the_xml_text = ((String)the_sp_list_item["FormXml"]).ToString();
                            IList thePerformerDefList = theParentProcDef.getPerformerDefs(theContext);
                            if (thePerformerDefList != null)
                            {
                                logger.Info("BRANCH: PerformerDefs is non-null.");
                                theUnresolvedPerformers = SVUtility.ProcessWorkflowParticipants(theContext, process, thePerformerDefList, theWeb.Site.ID, theWeb.ID, LoginName, the_xml_text, new KeyValuePairCollectionHashtableImpl(reference_map), true);
                            }
                            else
                            {
                                logger.Warn("No WFPerformerDefs found associated with the process definition.");
                            }
                        }

                        logger.Info("About to set the disposition impl.");
                        process.setDispositionInterface(new DispositionSPImpl(2));
                        logger.Info("Set the disposition impl.");

                        // The originator performer always uses the launch identity, including any
                        // replacement made while expanding the "Originator" swimlane.
                        WFPerformer theOriginatorPerformer = new WFPerformer(process.getId(), "Originator", LoginName, Email, Name, LoginName);
                        theOriginatorPerformer.store(theContext);

                        // A configured owner is looked up with elevated rights and stored only if
                        // found. Otherwise, or when none is configured, the launcher is stored as
                        // ProcessOwner, so exactly one owner performer is added here.
                        Boolean bProcessOwnerHandled = false;
                        if (theProcessOwner != null && theProcessOwner.Length > 0)
                        {
                            SPSecurity.CodeToRunElevated doWork07 = delegate
                            {
                                SVUserCollection theOwnerUserCollection = SVUtility.GetUserCollection(theWeb);
                                ISVUser theOwnerUser = theOwnerUserCollection.GetByUserName(theProcessOwner);
                                if (theOwnerUser != null)
                                {
                                    WFPerformer theOwnerPerformer = new WFPerformer(process.getId(), "ProcessOwner", theOwnerUser.LoginName, theOwnerUser.Email, theOwnerUser.Name, theOwnerUser.LoginName);
                                    theOwnerPerformer.store(theContext);
                                    bProcessOwnerHandled = true;
                                }
                            };
                            SVCoreUtility.RunWithElevatedPrivileges(doWork07);
                        }
                        if (bProcessOwnerHandled == false)
                        {
                            WFPerformer theDefaultOwnerPerformer = new WFPerformer(process.getId(), "ProcessOwner", LoginName, Email, Name, LoginName);
                            theDefaultOwnerPerformer.store(theContext);
                        }

                        if ((SwimLane != null) && (SwimLane.Length > 0))
                        {
                            SVUserCollection theUserCollection = SVUtility.GetUserCollection(theWeb);

                            // The three participant strings are split on commas and matched by
                            // position. For example "a,b" with names "Ann" gives Ann for a and b's
                            // login as b's name, with an empty email for both.
                            String[] theLoginNameArray = ParticipantLoginName.Split(',');
                            String[] theEmailArray = ParticipantEmail.Split(',');
                            String[] theNameArray = ParticipantName.Split(',');

                            // This code sets the login name, email and name to the originator
                            // if no participant is specified in the participant fields.
                            for (Int32 theParticipantIdx = 0, theParticipantLength = theLoginNameArray.Length; theParticipantIdx < theParticipantLength; theParticipantIdx++)
                            {
                                String theParticipantLoginName = theLoginNameArray[theParticipantIdx];

                                // With claims authentication on, a plain login is converted to its
                                // claims form before storing, so performers match how users sign
                                // in. Empty entries are stored as they are.
                                if (string.IsNullOrEmpty(theParticipantLoginName) == false && theUserCollection.IsClaimsAuthenticationEnabled() && !theUserCollection.IsUserHavingClaims(theParticipantLoginName))
                                    theParticipantLoginName = SVCoreUtility.GetClaimsEquivalent(theParticipantLoginName, theWeb.Site.ID, theWeb.ID);

                                String theParticipantName = theParticipantLoginName;
                                String theParticipantEmail = "";
                                if (theNameArray.Length > theParticipantIdx)
                                {
                                    theParticipantName = theNameArray[theParticipantIdx];
                                }
                                if (theEmailArray.Length > theParticipantIdx)
                                {
                                    theParticipantEmail = theEmailArray[theParticipantIdx];
                                }
                                WFPerformer theParentPerformer = new WFPerformer(process.getId(), SwimLane, theParticipantLoginName, theParticipantEmail, theParticipantName, theParticipantLoginName);
                                theParentPerformer.store(theContext);
                            }
                        }
                        
                        // Each swimlane gets its participants from the same index of the parallel
                        // arrays. An empty login skips that swimlane, and a comma in the login
                        // splits all three entries, with empty logins skipped.
                        if (SwimLanes != null)
                        {
                            logger.Info("Swimlanes is non-null.");
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Swimlane count: {0}", SwimLanes.Length);
                            }
                            for (Int32 theSwimlaneIdx = 0; theSwimlaneIdx < SwimLanes.Length; theSwimlaneIdx++)
                            {
                                if (ParticipantLoginNames != null && ParticipantLoginNames.Length > 0 && ParticipantLoginNames[theSwimlaneIdx] != null && ParticipantLoginNames[theSwimlaneIdx].Length > 0)
                                {
                                    if (ParticipantLoginNames[theSwimlaneIdx].IndexOf(",") != -1)
                                    {
                                        Char[] theComma = { ',' };
                                        String[] theLoginNames = ParticipantLoginNames[theSwimlaneIdx].Split(theComma);
                                        String[] theParticipantNames = ParticipantNames[theSwimlaneIdx].Split(theComma);
                                        String[] theParticipantEmails = ParticipantEmails[theSwimlaneIdx].Split(theComma);
                                        if (theLoginNames != null)
                                        {
                                            for (int theMultiParticipantIdx = 0; theMultiParticipantIdx < theLoginNames.Length; theMultiParticipantIdx++)
                                            {
                                                if (string.IsNullOrEmpty(theLoginNames[theMultiParticipantIdx]) == false)
                                                {
                                                    WFPerformer theParentPerformer = new WFPerformer(process.getId(), SwimLanes[theSwimlaneIdx], theLoginNames[theMultiParticipantIdx], theParticipantEmails[theMultiParticipantIdx], theParticipantNames[theMultiParticipantIdx], theLoginNames[theMultiParticipantIdx]);
                                                    theParentPerformer.store(theContext);
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        WFPerformer theParentPerformer = new WFPerformer(process.getId(), SwimLanes[theSwimlaneIdx], ParticipantLoginNames[theSwimlaneIdx], ParticipantEmails[theSwimlaneIdx], ParticipantNames[theSwimlaneIdx], ParticipantLoginNames[theSwimlaneIdx]);
                                        theParentPerformer.store(theContext);
                                    }
                                }
                            }
                        }

                        // Start the child process.
                        process.start(theContext, strHeadLine);
                        
                        // Required in case a swimlane was added for which participants were not found.
                        if (ResolveSwimlanes == true && theUnresolvedPerformers != null && theUnresolvedPerformers.Count > 0)
                        {
                            Hashtable another_reference_map = new Hashtable();
                            another_reference_map["SVLibraryName"] = FormName;
                            another_reference_map["SVFormReference"] = theForm.GetFormIdentifier().ToString();
                            SPListItem another_list_item = SVUtility.GetListItem(ReferenceId, theWeb);
                            String another_xml_text = ((String)another_list_item["FormXml"]).ToString();
                            IList anotherPerformerDefList = theParentProcDef.getPerformerDefs(theContext);
                            if (anotherPerformerDefList != null)
                            {
                                logger.Info("About to attempt to update incomplete swimlanes.");
                                theUnresolvedPerformers = SVUtility.ProcessWorkflowParticipants(theContext, process, anotherPerformerDefList, theWeb.Site.ID, theWeb.ID, LoginName, another_xml_text, new KeyValuePairCollectionHashtableImpl(another_reference_map), true);
                                logger.Info("Attempted to update incomplete swimlanes.");
                            }
                            else
                            {
                                logger.Info("No incomplete swinlanes.");
                            }
                        }

                        // Add the dirty item here.
                        SVUtility.InsertDirtyItem(theContext, theReferenceId, "update");
                        // Add the dirty list here.
                        SVUtility.InsertDirtyList(theContext, theReferenceId);

                        // Get the generated XML from the new list item.
                        logger.Info("About to update the XML.");
                        // The item is reread and its XML passed through UpdateXml with the process
                        // now bound to it. The columns are then re-exported and the item saved, so
                        // they reflect the final XML rather than the pre-launch version.
                        theListItem = SVUtility.GetListItem(ReferenceId, theWeb);
                        theXmlText = ((String)theListItem["FormXml"]).ToString();
                        theXmlText = theForm.UpdateXml(theWeb.Url, theXmlText, theFormRef.GetStringIdentifier(), ReferenceId, Name, LoginName, Email, UserId, theViewName, 0, true, false, false, 0, theContext.GetConfigurationContext());
                        theListItem["FormXml"] = theXmlText;
                        IConfigurationFactory theConfigurationFactory2 = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
                        SVConfigurationContext theSVConfigurationContext2 = new SVConfigurationContext(theWeb.Url);
                        IConfiguration theConfiguration2 = theConfigurationFactory2.GetConfiguration(theSVConfigurationContext2);
                        String theExcludeFormFieldSyncs2 = theConfiguration2.GetValue("ExcludeFormFieldSyncs", "", theSite.ID.ToString(), theWeb.ID.ToString(), theListItem.ParentList.ID.ToString());
                        String[] theExcludeFieldsArray2 = theExcludeFormFieldSyncs2.Split(',');
                        ProcessExportedFields(theListItem, theForm, theXmlText, theExcludeFieldsArray2);
                        theListItem.Update();
                        logger.Info("Updated the XML.");

                        logger.Info("About to set the ZenteVex Process Status in the SharePoint column, if applicable.");
                        // A failure to write the status column is only logged, so the process
                        // stays launched even when this step fails.
                        try
                        {
                            SVUtility.SetZenteVexProcessStatusRemote(theWeb.Site.ID, theWeb.ID, theReferenceId, WFProcessState.Running);
                        }
                        catch (Exception ex)
                        {
                            logger.Warn("Exception thrown (continuing): {0}", ex.ToString());
                        }
                        logger.Info("Set the ZenteVex Process Status in the SharePoint column.");
                    }
                    catch (Exception ex)
                    {
                        logger.Error("Exception thrown: {0}", ex.ToString());
                        if (theContext.getTransaction() != null)
                        {
                            theContext.rollBackTransaction();
                        }
                        throw ex;
                    }
                }
            }
            trace_logger.Exiting();
        }

        #endregion

        #region IExecutor Members

        /// <summary>
        /// The config is not read. The result is OK whenever StartFormProcess returns, and any
        /// failure reaches the caller as an exception.
        /// </summary>
        public ServiceExecutorReturn Execute(ServiceExecutorConfig theConfig)
        {
            StartFormProcess();
            return new ServiceExecutorReturn(ServiceExecutorReturnResult.OK);
        }
        #endregion
    }
}

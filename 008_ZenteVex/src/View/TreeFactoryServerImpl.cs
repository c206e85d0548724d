/*
 * Builds an in-memory tree of a SharePoint document library's folders and files for the current
 * user and returns it from GetTree as an ITree. GetTree finds the library, the starting folder and
 * the user's permissions. Then, under elevated privileges, it calls ProcessFolder for approved
 * items, ProcessNonApproved for pending or rejected items, and finally SortNodes. Approved list
 * items become NodeFileSPListItemImpl nodes. Non-approved items arrive as row XML and pass through
 * InsertItems, FindDirectory and RetrieveOrCreateFileNode, and either path can reuse nodes from a
 * database-backed node cache. Every node takes its id from one static counter shared by all
 * instances.
 */
using System;
using System.IO;
using System.Resources;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Permissions;
using System.Xml;
using System.Web;

/* Sharepoint Supplied Namespaces */
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

/* ZenteVex provided namespaces */
using ZenteVex.Core;
using ZenteVex.Model;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;
using ZenteVex.SVCache;
using ZenteVex.WorkFlow;
using StructureMap;

namespace ZenteVex.View
{
	/// <summary>
	/// StructureMap's Pluggable attribute registers this class under the given concrete key, so it
	/// can be resolved as an ITreeFactory implementation.
	/// </summary>
	[Pluggable("ZenteVex.View.TreeFactoryServerImpl")]
	public class TreeFactoryServerImpl : ITreeFactory
	{
		/// <summary>
		/// Three loggers use the type name: the plain one for info and debug output, the "Trace."
		/// one for Entering/Exiting pairs and the "Timer." one for elapsed-time messages, which are
		/// only formatted when its debug level is on.
		/// </summary>
		private static SVLogger logger =
			SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger =
            SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger =
            SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Localised messages come from the ZenteVex.ZenteVex resources in this assembly; here only
        /// the missing-moderation-status message is read.
        /// </summary>
        private static ResourceManager rm =
            new ResourceManager("ZenteVex.ZenteVex",
                Assembly.GetExecutingAssembly());

		/// <summary>
		/// Next node id, shared by every instance and thread; it starts at 1 and is only advanced
		/// through GetCounter while holding lockObject.
		/// </summary>
		private static int counter = 1;
		private static object lockObject = new object();

		private static DateTime lastTry = DateTime.MinValue;
		
		/// <summary>
		/// Returns the current count and increments the static counter
		/// </summary>
		/// <returns>Int</returns>
		private int GetCounter() 
		{
			// The lock makes the read and post-increment a single step, so two requests building
			// trees at the same time never receive the same id; the value before the increment is
			// returned, so the first call yields 1.
			lock(lockObject) 
			{
				return TreeFactoryServerImpl.counter++;
			}
		}

		/// <summary>
		/// Walks or builds the directory path held in theList, which acts as a stack whose top is
		/// the last element and which the call consumes. Returns the node for the deepest segment,
		/// or null when a segment is missing and create is false. After the leading segments are
		/// dropped, the bottom of the path must match theRoot's own name.
		/// </summary>
		private NodeDirectoryImpl FindDirectory(NodeDirectoryImpl theRoot, string theRootFolder, IList theList, bool create) 
		{
            trace_logger.Entering();
            NodeDirectoryImpl theFoundNode = null;
			NodeDirectoryImpl currentNode = theRoot;
			IList children = new ArrayList();

			// Need to determine whether or not the node needs to be created as a top level,
			// or if it is sufficient enough to concatenate the root folder with the value on the stack,
			// without needing to create it recursively
			// Former examples: ROOT.FOLDER, ROOT/NEWFOLDER
			// Latter example: NEWFOLDER, NEWFOLDER1/AAA/BBB/CCC
			// For the latter case, it is assumed that all directories get built from left to right one level at a time, with
			// the right most element being the new directory to build.  This can be assumed because of the construction 
			// of the true/false flag.
			int findCount = 0;
			// One leading path segment is dropped per '/' in theRootFolder. Example: theRootFolder
			// "Docs/A" has one slash, so the stack [C, B, A, Docs] for folder "Docs/A/B/C" becomes
			// [C, B, A], and its top "A" must then equal theRoot's name.
			for(int i = 0; i < theRootFolder.Length ; i++) 
			{
				if(theRootFolder[i] == '/') 
				{
					findCount++;
				}
			}

			for(int i = 0 ; i < findCount; i++) 
			{
				theList.RemoveAt(theList.Count - 1);
			}

			// The search starts with theRoot as the only candidate, so the first segment is
			// compared with the root itself rather than with its children.
			children.Add(theRoot);
			bool found;
			// Each pass looks for a directory whose name equals the top of the stack and descends
			// into it on a match. The top is read by index before the count is checked, so theList
			// must hold more entries than theRootFolder has slashes when the method is called.
			do 
			{
				found = false;
				foreach(INode node in children) 
				{
					// Only exact NodeDirectoryImpl instances are considered, and names are
					// compared case-sensitively. A file node with the same name never matches, and
					// with duplicate directory names the first child in list order wins.
					if(node.GetType() == typeof(NodeDirectoryImpl) &&
						((NodeDirectoryImpl)node).Name == theList[theList.Count - 1].ToString()) 
					{
						// remove the top of the stack and move on to the next node
						theList.RemoveAt(theList.Count - 1);
						currentNode = (NodeDirectoryImpl)node;
						children = currentNode.Children;
						found = true;
						break;
					}
				}
				
				if(!found) 
				{
					// With create set, a missing segment is built under currentNode with a fresh
					// counter id, so the rest of the path is created one level at a time from left
					// to right. Without create the loop ends and the method returns null.
					if(create) 
					{
						// create a new directory node and attach it to the list to add
						NodeDirectoryImpl newDirectory = new NodeDirectoryImpl(GetCounter(), theList[theList.Count - 1].ToString(), 
							currentNode, new ArrayList());
						currentNode.AddChild(newDirectory);
						// remove the top of the stack and set the new current node.
						theList.RemoveAt(theList.Count - 1);
						currentNode = newDirectory;
						children = currentNode.Children;
						found = true;
					}
				}
			}while(theList.Count > 0 && found != false);

			// An empty stack means every segment was found or created; anything left over means
			// the walk stopped at a missing segment.
			if(theList.Count == 0) 
			{
				theFoundNode = currentNode;
			}

			trace_logger.Exiting();
			return theFoundNode;
		}//EndMethod: FindDirectory

		/// <summary>
		/// Places each row-XML item under its folder in the tree rooted at theRoot. Items whose
		/// sv_ItemFolder is neither theRootFolder nor below it are skipped, and so are items whose
		/// folder path FindDirectory cannot resolve.
		/// </summary>
		private void InsertItems(WFContext theContext, IList theListItems, NodeDirectoryImpl theRoot, string theRootFolder, 
			SPDocumentLibrary theDocumentLibrary, SPUser theUser, bool theManageLists, bool theDeleteItems,
            XmlDocument theEdgeXmlDocument
			) 
		{
			trace_logger.Entering();
			
			DateTime start = DateTime.Now;
			
			foreach(string theXml in theListItems) 
			{
				DateTime start1 = DateTime.Now;
				XmlDocument tempDoc = new XmlDocument();
				// Clearing the resolver stops LoadXml from fetching any external DTD or entity
				// that the item XML refers to.
				tempDoc.XmlResolver = null;
				tempDoc.LoadXml(theXml);
				// The row is expected as the first child of the first child of the document
				// element; RetrieveOrCreateFileNode and CreateFileNode read the same shape again.
				XmlNode rowNode = tempDoc.DocumentElement.ChildNodes[0].ChildNodes[0];

				string theDirectoryString = rowNode.Attributes["sv_ItemFolder"].Value;

				// A row with no moderation status aborts the whole batch with an exception, and
				// items added before it stay in the tree.
				if(rowNode.Attributes["ows__ModerationStatus"] == null)
				{
					throw new Exception(rm.GetString("View.TreeFactoryServerImpl.ModerationStatusMissing"));
				}

				int moderationStatus = System.Convert.ToInt32( rowNode.Attributes["ows__ModerationStatus"].Value );

				// The path is split and reversed so the outermost folder is last, at the top of
				// the stack that FindDirectory pops. Example: "Docs/A/B" gives [B, A, Docs].
				var theDirectories = theDirectoryString.Split('/');
				ArrayList theList = new ArrayList(theDirectories);
				theList.Reverse();

				// The prefix check appends a slash, so a sibling folder such as "Docs/AB" is not
				// treated as lying under "Docs/A".
				if(theDirectoryString == theRootFolder || theDirectoryString.IndexOf(theRootFolder + "/") == 0) 
				{
					// create is true, so any folders missing on the item's path are added to the
					// tree as directory nodes before the file is attached.
					NodeDirectoryImpl theFoundNode = FindDirectory(theRoot, theRootFolder, theList, true);

					if(theFoundNode != null) 
					{
						// insert the node with the xml and the alert definition
						INode node = RetrieveOrCreateFileNode(theContext, theDocumentLibrary, theXml, theUser, theManageLists, 
							theDeleteItems, moderationStatus, theEdgeXmlDocument);
						theFoundNode.AddChild(node);
					}
				}

				if(timer_logger.IsDebugEnabled)
					timer_logger.Debug("Item Time: {0}", DateTime.Now.Subtract(start1));
			}//EndFor

			if(timer_logger.IsDebugEnabled)
				timer_logger.Debug("InsertItems Time: {0}", DateTime.Now.Subtract(start));

            trace_logger.Exiting();
		}//EndMethod: InsertItem

		/// <summary>
		/// Copies one XML attribute into the hashtable under a different key. An absent or empty
		/// attribute is stored as an empty string, so later code can call ToString on the entry
		/// without a null check.
		/// </summary>
		private void AddAttribute(Hashtable theHashtable, string theKey, 
			XmlNode theXmlNode, string theAttributeName)
		{
			XmlAttribute attrib = theXmlNode.Attributes[theAttributeName];
			if(attrib != null && attrib.Value != null && attrib.Value.Length > 0) 
			{
				theHashtable[theKey] = attrib.Value;
			}
			else 
			{
				theHashtable[theKey] = "";
			}
		}//EndMethod: AddAttribute

		/// <summary>
		/// Returns the node for one row-XML item. The node comes from the database node cache when
		/// the NodeCacheType setting for this site, web and list is "database" (compared
		/// case-insensitively). Otherwise, or on a cache miss, CreateFileNode builds it.
		/// </summary>
		private INode RetrieveOrCreateFileNode(WFContext theContext, SPDocumentLibrary theDocumentLibrary, string theXml, 
            SPUser theUser, bool theManageLists, bool theDeleteItems, int theApprovalStatus, XmlDocument theEdgeXmlDocument)
		{
			INode returnNode = null;
			// The ticks are taken before the lookup and are stored with the node by AddNode when a
			// new node is built.
			long theStart = System.DateTime.Now.Ticks;

			XmlDocument tempDoc = new XmlDocument();
			tempDoc.XmlResolver = null;
			tempDoc.LoadXml(theXml);

			XmlNode rowNode = tempDoc.DocumentElement.ChildNodes[0].ChildNodes[0];
			
			// The cache key is derived from the item's list id and item id attributes, so the same
			// item always maps to the same key.
			string theReferenceId =
				SVUtility.GetReferenceId(rowNode.Attributes["sv_ListId"].Value, rowNode.Attributes["ows_ID"].Value);

			string siteStr = theDocumentLibrary.ParentWeb.Site.ID.ToString();
			string webStr = theDocumentLibrary.ParentWeb.ID.ToString();
			string listStr = theDocumentLibrary.ID.ToString();

            IConfigurationFactory cf = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
            SVConfigurationContext configContext = new SVConfigurationContext(theDocumentLibrary.ParentWeb.Url);
			IConfiguration config = cf.GetConfiguration(configContext);

			// NodeCache = Database
			INodeCache database_cache = null;
			if (config.GetValue(
				"NodeCacheType", "none",
				siteStr, webStr, listStr).ToLower() == "database")
			{
				logger.Info("NodeCacheEnabled is set to database.  Setting up the INodeCache.");
				ICacheManager cache_manager =
					(ICacheManager)InstanceFactory.GetInstance().GetClassInstance(
					typeof(ICacheManager));
				// The node cache is requested for this list, the user's login name and the web
				// URL; a hit skips CreateFileNode entirely.
				database_cache = cache_manager.GetNodeCache(
                    theContext,
					listStr, 
					theUser.LoginName, 
					theDocumentLibrary.ParentWeb.Url);
				returnNode = database_cache.GetNode(theReferenceId);
			}
			else 
			{
				logger.Info("NodeCacheEnabled is not set to database.");
			}

			// Continue building the node
			if (returnNode == null) 
			{
                // Runs on a cache miss or when caching is off; the new node is written back only
                // when a cache was obtained above.
                returnNode = CreateFileNode(theDocumentLibrary, tempDoc, theReferenceId, theUser, theManageLists, theDeleteItems,
                    theApprovalStatus, theEdgeXmlDocument);

                if (database_cache != null)
                    database_cache.AddNode(theReferenceId, returnNode, theStart);
            }

			return returnNode;
		}

        /// <summary>
        /// Builds a NodeFileImpl for a file row, filling a hashtable of display attributes from the
        /// row XML, workflow process data, the user's permissions, the document icon table, the
        /// edge-state XML and the library's fields. Rows whose FSObjType, after StripId, is not "0"
        /// yield null. The node is created without a parent.
        /// </summary>
        private INode CreateFileNode( 
            SPDocumentLibrary theDocumentLibrary,
			XmlDocument theXmlDocument, 
			string theReferenceId,
            SPUser theUser,
            bool theManageLists,
            bool theDeleteItems,
            int theApprovalStatus,
            XmlDocument theEdgeXmlDocument) 
		{
			trace_logger.Entering();

			DateTime start = DateTime.Now;

			NodeFileImpl returnNode = null;

            XmlNode theRowNode = theXmlDocument.DocumentElement.ChildNodes[0].ChildNodes[0];
			// The second child of the document element lists extra fields to copy; each field has
			// an InternalName and an ExternalName element.
			XmlNode theFieldListNode = theXmlDocument.DocumentElement.ChildNodes[1];
            SVConfigurationContext configContext = new SVConfigurationContext(theDocumentLibrary.ParentWeb.Site.ID, theDocumentLibrary.ParentWeb.ID);

			if(SVUtility.StripId(theRowNode.Attributes["ows_FSObjType"].Value) == "0") 
			{
                // theProcessData is read by position: element 0 is the last process id, and
                // element 1 is its status, which is compared with ProcessStatus.Running to set
                // ProcessRunning.
                long[] theProcessData = SVUtility.GetLastProcessData(theReferenceId, configContext);

				if(logger.IsDebugEnabled && theProcessData != null) 
				{
					for(int i = 0 ; i < theProcessData.Length; i++) 
					{
						logger.Debug("Process Data {0}: {1}", i.ToString(), theProcessData[i].ToString());
					}//EndFor
				}//EndIf

				bool isnotifying = (theProcessData[1] == (int)SVConstants.ProcessStatus.Running);
				int lastapprovedversion = SVUtility.GetLastApprovedVersion(theReferenceId, configContext);
                long processid = theProcessData[0];

				Hashtable attributeHashtable = new Hashtable();
                // The file name is read first because it names the node and supplies the extension
                // for the icon lookup; when the attribute is absent it is an empty string.
                AddAttribute(attributeHashtable, "Name", theRowNode, SVConstants.SPFIELD_FILENAME);
                string name = attributeHashtable["Name"].ToString();
                AddAttribute(attributeHashtable, "Title", theRowNode, "ows_Title");
				attributeHashtable["Description"] = "";
                AddAttribute(attributeHashtable, "ModifiedBy", theRowNode, "ows_SVSubmitter");
				try 
				{
					// ModifiedBy falls back from ows_SVSubmitter to the display name of the user
					// in ows_Modified_x0020_By, looked up in the web's AllUsers. Any failure
					// during that lookup leaves ModifiedBy empty instead of failing the node.
					if(attributeHashtable["ModifiedBy"] == null || attributeHashtable["ModifiedBy"].ToString().Length == 0) 
					{
						string uid = theRowNode.Attributes["ows_Modified_x0020_By"] != null && theRowNode.Attributes["ows_Modified_x0020_By"].Value != null ?
																								theRowNode.Attributes["ows_Modified_x0020_By"].Value : null;
						if(uid != null) 
						{
							SPUser suser = theUser.ParentWeb.AllUsers[uid];
							attributeHashtable["ModifiedBy"] = suser.Name;
						}
						else 
						{
							attributeHashtable["ModifiedBy"] = "";
						}
					}
				}
				catch(Exception) 
				{
					attributeHashtable["ModifiedBy"] = "";
				}

				try 
				{
                    // Modified holds the parsed date rendered again in the current culture's
                    // default format, or an empty string when the attribute is missing or cannot
                    // be parsed.
                    DateTime theDateTime = System.DateTime.Parse( SVUtility.StripId(theRowNode.Attributes["ows_Last_x0020_Modified"].Value) );
					attributeHashtable["Modified"] = theDateTime.ToString();
				}
				catch(Exception) 
				{
					attributeHashtable["Modified"] = "";
				}

				// theOwnItemUserId stays 0 when no checked-out user id is present or it cannot be
				// converted. CheckedOutToCurrentUser below is "true" only when this value equals
				// the current user's ID.
				int theOwnItemUserId = 0;
				try 
				{
                    string checkedOutUserId = SVUtility.StripId(
                        theRowNode.Attributes["ows_CheckedOutUserId"].Value
                        );
					if(checkedOutUserId != null && checkedOutUserId.Length > 0) 
					{
						theOwnItemUserId = System.Convert.ToInt32(checkedOutUserId);
						SPUser theSPUser = theUser.ParentWeb.AllUsers.GetByID(theOwnItemUserId);
						attributeHashtable["CheckedOutBy"] = theSPUser.Name;
					} 
					else 
					{
						attributeHashtable["CheckedOutBy"] = "";
					}
				}
				catch(Exception) 
				{
					attributeHashtable["CheckedOutBy"] = "";
				}

                AddAttribute(attributeHashtable, "IndexId", theRowNode, "ows_ID");
                AddAttribute(attributeHashtable, "ServerUrl", theRowNode, "ows_ServerUrl");
                AddAttribute(attributeHashtable, "IconUrl", theRowNode, "sv_IconUrl");
                AddAttribute(attributeHashtable, "Version", theRowNode, "ows_owshiddenversion");

				attributeHashtable["CheckedOutToCurrentUser"] = (theUser.ID == theOwnItemUserId).ToString().ToLower();

				// Note: item is rejected
				if(System.Convert.ToInt32( theRowNode.Attributes["ows__ModerationStatus"].Value ) == 
					(int)SPModerationStatusType.Denied) 
				{
					// Only rejected items get a computed LastOriginatorCurrentUser. The last
					// rejection process for the item is used, with the last approval process as a
					// fallback, and its originator is compared with the user's login name ignoring
					// case.
					IWorkflowDataSource dataAccess_workflow = (IWorkflowDataSource)InstanceFactory.GetInstance().GetClassInstance(typeof(IWorkflowDataSource));
					IWorkflowProcessDataRow processData = dataAccess_workflow.GetLastProcess(theReferenceId,
                                                            (int)SVConstants.ProcessType.RejectionProcess, configContext);
					if(processData == null)
					{
						processData = dataAccess_workflow.GetLastProcess(theReferenceId,
															(int)SVConstants.ProcessType.ApprovalProcess, configContext);
					}
					if(processData != null)
					{
						string origSubmitter = processData.Originator.ToString().ToLower();
						bool isLastOriginatorCurrentUser = (origSubmitter == theUser.LoginName.ToLower());
						attributeHashtable["LastOriginatorCurrentUser"] = isLastOriginatorCurrentUser.ToString().ToLower();
					}
					else
					{
						logger.Warn("Possible SharePoint/ZenteVex consistency error.  A SharePoint item's status is set to 'Rejected' but no process can be found that ran against the item.");
						attributeHashtable["LastOriginatorCurrentUser"] = "false";
					}
				}
				else
				{
					attributeHashtable["LastOriginatorCurrentUser"] = "false";
				}

				// The icon comes from the ProgId when one is present. Otherwise it comes from the
				// text after the last dot of the name, so "plan.v2.docx" gives "docx". A name
				// without a dot gets no icon info, and EditText and OpenControl are then left
				// unset.
				string theProgId = theRowNode.Attributes["sv_ProgId"].Value;
				DocIconInfo theDocIconInfo = null;
				if(theProgId != null && theProgId.Length > 0) 
				{
					theDocIconInfo = DocIconUtility.GetByProgId(theProgId);
				}
				else 
				{
					int theExtensionIndex = name.LastIndexOf( "." );
					if(theExtensionIndex != -1) 
					{
						string theExtension = name.Substring(theExtensionIndex + 1 );
						theDocIconInfo = DocIconUtility.GetByExtension(theExtension);
					}
				}

				if(theDocIconInfo != null) 
				{
					if(theDocIconInfo.EditText != null && theDocIconInfo.EditText.Length > 0) 
					{
						attributeHashtable["EditText"] = theDocIconInfo.EditText;
					}

					if(theDocIconInfo.OpenControl != null && theDocIconInfo.OpenControl.Length > 0) 
					{
						attributeHashtable["OpenControl"] = theDocIconInfo.OpenControl;
					}
				}
				
				// Flags are stored as lowercase "true"/"false" strings, while ApprovalStatus is
				// stored as the int itself.
				attributeHashtable["ManageLists"] = theManageLists.ToString().ToLower();
				attributeHashtable["DeleteItems"] = theDeleteItems.ToString().ToLower();
				attributeHashtable["ProcessRunning"] = isnotifying.ToString().ToLower();
				attributeHashtable["LastApprovedVersion"] = lastapprovedversion.ToString();
				attributeHashtable["ApprovalStatus"] = theApprovalStatus;
				// A process id of 0 means there is no process, so IsPrivileged is "false" even for
				// list managers. Otherwise managers are privileged, and anyone else is privileged
				// only if the process assigns them or they originated it.
				if(processid != 0) 
				{
					logger.Info("The process id is non-zero.");
					attributeHashtable["IsPrivileged"] = 
						(theManageLists || 
						SVUtility.IsUserAssignedOrOriginator(theUser.LoginName, processid, configContext)).ToString().ToLower();

					if(logger.IsDebugEnabled) 
					{
						logger.Debug("Manage Lists: {0}", theManageLists);
						logger.Debug("IsPrivileged: {0}", attributeHashtable["IsPrivileged"].ToString());
					}
				}
				else 
				{
					logger.Info("The process id is zero. Setting the IsPrivileged to false.");
					attributeHashtable["IsPrivileged"] = "false";
				}

				// Each configured field present on the row is copied under its ExternalName, which
				// replaces any attribute set above under the same key.
				foreach(XmlNode fieldNode in theFieldListNode.ChildNodes) 
				{
					string internalName = fieldNode.SelectSingleNode("InternalName").InnerText;
					string externalName = fieldNode.SelectSingleNode("ExternalName").InnerText;
					XmlAttribute internalNameAttribute = theRowNode.Attributes["ows_" + internalName];
					if(internalNameAttribute != null) 
					{
						SPField field = theDocumentLibrary.Fields.GetFieldByInternalName(internalName);
                        // date only fields are shown as short dates
						string attributeValue = null;


                        // DateTime fields are reformatted. A schema containing format="dateonly",
                        // matched case-insensitively, gives the short date pattern "d"; other
                        // DateTime fields use the general pattern "G". All other field types keep
                        // the raw attribute text.
                        if (field != null && field.TypeAsString == "DateTime" &&
                            internalNameAttribute.Value != null)
                        {
                            DateTime utcTime =
                                Convert.ToDateTime(internalNameAttribute.Value);
                            if (field.SchemaXml.ToLower().IndexOf("format=\"dateonly\"") != -1)
                            {
                                attributeValue = utcTime.ToString("d");
                            }
                            else
                            {
                                attributeValue = utcTime.ToString("G");
                            }
                        }
						if(attributeValue == null)
						{
							attributeValue = internalNameAttribute.Value;
						}
						attributeHashtable[externalName] = attributeValue;
					}
				}

				string theUrl = null;
				// The edge-state document is searched for an entry with this reference id. Its
				// EdgeUrl becomes Url only when the entry has an Obsolete element whose text is
				// exactly "false"; otherwise no Url attribute is set.
				if(theEdgeXmlDocument != null)
				{
					XmlDocument theEdgeDoc = theEdgeXmlDocument;
					XmlNode theEdgeNode = theEdgeDoc.SelectSingleNode("/EdgeState/Entries/Entry[ReferenceId/text() = '" + theReferenceId + "']");
					if(theEdgeNode != null)
					{
						if(theEdgeNode.SelectSingleNode("Obsolete") != null &&
							 theEdgeNode.SelectSingleNode("Obsolete").InnerText == "false")
						{
							theUrl = theEdgeNode.SelectSingleNode("EdgeUrl").InnerText;
						}
					}
				}
				if(theUrl != null)
				{
					attributeHashtable["Url"] = theUrl;
				}

				// PendingMasterSync calculation
                bool pendingmastersync = false;
                // ServerUrl is always a string here, possibly empty, because AddAttribute stored
                // it above.
                pendingmastersync = SVUtility.IsPendingMasterSync(
					theDocumentLibrary.ParentWeb.Site.ID.ToString(),
					theDocumentLibrary.ParentWeb.ID.ToString(),
					attributeHashtable["ServerUrl"] as String);

				attributeHashtable["PendingMasterSync"] = pendingmastersync.ToString().ToLower();
				
				// The node takes the next shared id and has no parent; InsertItems attaches it to
				// its directory.
				returnNode = new NodeFileImpl(GetCounter(), name, null, attributeHashtable);
			}//EndIf

			if(timer_logger.IsDebugEnabled)
				timer_logger.Debug("CreateFileNode Time: {0}", DateTime.Now.Subtract(start));

            trace_logger.Exiting();
			return returnNode;
		}//EndMethod: CreateFileNode

		/// <summary>
		/// Lists pending items only by passing a one-element status array to ProcessNonApproved.
		/// </summary>
		private void ProcessPending(WFContext theContext, SPDocumentLibrary theDocumentLibrary, NodeDirectoryImpl theNode, SPUser theUser, 
			bool theManageLists, bool theDeleteItems, string[] theFilters, string theRootFolder,
			string theMode, XmlDocument theEdgeXmlDocument) 
		{
            trace_logger.Entering();
			ProcessNonApproved(theContext, theDocumentLibrary, theNode, theUser, 
				theManageLists, theDeleteItems, theFilters, theRootFolder,
				theMode, new SPModerationStatusType[] {SPModerationStatusType.Pending}, theEdgeXmlDocument);
            trace_logger.Exiting();
		}

		/// <summary>
		/// Same as ProcessPending, but for rejected (Denied) items.
		/// </summary>
		private void ProcessRejected(WFContext theContext, SPDocumentLibrary theDocumentLibrary, NodeDirectoryImpl theNode, SPUser theUser, 
			bool theManageLists, bool theDeleteItems, string[] theFilters, string theRootFolder, 
			string theMode, XmlDocument theEdgeXmlDocument) 
		{
            trace_logger.Entering();
			ProcessNonApproved(theContext, theDocumentLibrary, theNode, theUser, 
				theManageLists, theDeleteItems, theFilters, theRootFolder,
				theMode, new SPModerationStatusType[] {SPModerationStatusType.Denied}, theEdgeXmlDocument);
            trace_logger.Exiting();
		}

		/// <summary>
		/// Fetches items in the given moderation states as row XML through the library's
		/// "Approve/reject Items" view. Keeps the items that match every filter and, in flat mode,
		/// lie in the root folder, then hands them to InsertItems as one batch.
		/// </summary>
		private void ProcessNonApproved(WFContext theContext, SPDocumentLibrary theDocumentLibrary, NodeDirectoryImpl theNode, SPUser theUser, 
			bool theManageLists, bool theDeleteItems, string[] theFilters, string theRootFolder, 
			string theMode, SPModerationStatusType[] theModerationTypes, XmlDocument theEdgeXmlDocument) 
		{
			trace_logger.Entering();


			DateTime start = DateTime.Now;

			SPView approvalview = theDocumentLibrary.Views["Approve/reject Items"];

			ArrayList theCamlListInput = new ArrayList();

            IListItemDataRetriever camlRetriever = (IListItemDataRetriever)InstanceFactory.GetInstance().GetClassInstance(typeof(IListItemDataRetriever));

            IConfigurationFactory cf = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
            SVConfigurationContext configContext = new SVConfigurationContext(theDocumentLibrary.ParentWeb.Url);
            IConfiguration config = cf.GetConfiguration(configContext);
            
			// The item cache is on unless the ItemCache setting, which defaults to "true", is not
			// affirmative; the setting only toggles the retriever used for this call.
			bool itemCacheEnabled = 
                SVUtility.IsAffirmative( 
                config.GetValue("ItemCache", "true" ) );

			camlRetriever.SetEnabled(itemCacheEnabled);

			int[] theIntModerationTypes = new int[theModerationTypes.Length];
			// The hashtable acts as a set of wanted status codes: the retriever is asked for these
			// codes, and each returned row is checked against the set again before use.
			Hashtable moderationStatusHashtable = new Hashtable();
			for(int i = 0; i < theModerationTypes.Length; i++) 
			{
				theIntModerationTypes[i] = (int)theModerationTypes[i];
				moderationStatusHashtable[(int)theModerationTypes[i]] = 1;
			}

			DateTime theRetrieveStart = DateTime.Now;
			string [] xmls = camlRetriever.GetXmls(
				theDocumentLibrary.ParentWeb.Site.ID.ToString(),
				theDocumentLibrary.ParentWeb.ID.ToString(),
				theDocumentLibrary.ID.ToString(),
				approvalview.ID.ToString(),
				theIntModerationTypes);

			if(timer_logger.IsDebugEnabled)
				timer_logger.Debug("GetXmls time: {0}", DateTime.Now.Subtract(theRetrieveStart));

			theRetrieveStart = DateTime.Now;
			for(int itemIdx = 0; itemIdx < xmls.Length ; itemIdx++) 
			{
				DateTime itemStart = DateTime.MinValue;
				if(timer_logger.IsDebugEnabled)
					itemStart = DateTime.Now;

				if(logger.IsDebugEnabled) 
				{
					logger.Debug("About to process item {0}.", itemIdx);
					logger.Debug("XML = '{0}'", xmls[itemIdx]);
				}

				XmlDocument tempDoc = new XmlDocument();
				tempDoc.XmlResolver = null;
				tempDoc.LoadXml(xmls[itemIdx]);

				XmlNode rowNode = tempDoc.DocumentElement.ChildNodes[0].ChildNodes[0];

				// Rows with no moderation status, or with a status outside the requested set, are
				// skipped.
				if(rowNode.Attributes["ows__ModerationStatus"] != null 
					&& moderationStatusHashtable[System.Convert.ToInt32( rowNode.Attributes["ows__ModerationStatus"].Value )] != null)
				{
					bool include = true;

					int id = System.Convert.ToInt32(rowNode.Attributes["ows_ID"].Value);
					string name = rowNode.Attributes[SVConstants.SPFIELD_FILENAME].Value;

					// Filters are combined with AND: each one must occur, ignoring case, somewhere
					// in the raw item XML (attribute names included), and the first miss excludes
					// the item. A null or empty filter array keeps every item.
					if(theFilters != null) 
					{
						string searchString = xmls[itemIdx];
						for(int filterIndex = 0 ; filterIndex < theFilters.Length ; filterIndex++) 
						{
							if(searchString.ToLower().IndexOf(theFilters[filterIndex].ToLower()) == -1) 
							{
								logger.Info("Did not match filter.  Continuing.");
								if(logger.IsDebugEnabled) 
								{
									logger.Debug("DID NOT match filter '{0}' on XML '{1}' at index {2}.",
										theFilters[filterIndex], searchString, filterIndex
										);
								}

								include = false;
								break;
							}
							else 
							{
								if(logger.IsDebugEnabled) 
								{
									logger.Debug("Matched filter '{0}' on XML '{1}' at index {2}.",
										theFilters[filterIndex], searchString, filterIndex
										);
								}
							}

						}//EndFor//
					}//EndIf//

					// In flat mode only items in theRootFolder or below it are kept; in other
					// modes InsertItems applies the same path check later.
					if(include && theMode == "flat") 
					{
						string fullPathInDocuments = rowNode.Attributes["sv_ItemFolder"].Value;
						if(fullPathInDocuments != theRootFolder && fullPathInDocuments.IndexOf(theRootFolder + "/") != 0) 
						{
							include = false;
						}
					}

					if(include) 
					{
						logger.Info("About to add the list item to the list.");
						theCamlListInput.Add(xmls[itemIdx]);
					}//EndIf//
				}
				else 
				{
					logger.Info("Skipping item because it is approved.");
				}

				if(timer_logger.IsDebugEnabled)
					timer_logger.Debug("Process Folder Item {1} Time: {0}", DateTime.Now.Subtract(itemStart), itemIdx);
			}//EndFor//

			if(timer_logger.IsDebugEnabled)
				timer_logger.Debug("Process GetXmls time: {0}", DateTime.Now.Subtract(theRetrieveStart));

			InsertItems(theContext, theCamlListInput, theNode, theRootFolder, theDocumentLibrary, theUser, theManageLists, theDeleteItems,theEdgeXmlDocument);

			if(timer_logger.IsDebugEnabled)
				timer_logger.Debug("Process Folder Time: {0}", DateTime.Now.Subtract(start));

			trace_logger.Exiting();
		}//EndMethod: ProcessNonApproved

		/// <summary>
		/// Adds approved items under theFolder to theNode. In tree mode it first adds directory
		/// nodes for the folder's direct subfolders and then file nodes for the folder's own
		/// documents. In any other mode it adds every document below the folder, recursively, as
		/// direct children of theNode. File nodes are reused from the database node cache when that
		/// cache is configured.
		/// </summary>
		private void ProcessFolder(WFContext theContext, SPDocumentLibrary theDocumentLibrary, SPFolder theFolder, NodeDirectoryImpl theNode, SPUser theUser,
            bool theManageLists, bool theDeleteItems, int theMaxRetrieval, string[] theFilters, string theRootFolder,
			string theMode, SPView theView, XmlDocument theEdgeXmlDocument) 
		{
			trace_logger.Entering();

			if(logger.IsDebugEnabled) 
			{
				logger.Debug("Document Library: {0}", theDocumentLibrary);
				logger.Debug("Folder: {0}", theFolder);
				logger.Debug("User: {0}", theUser);
				logger.Debug("Manage Lists: {0}", theManageLists);
				logger.Debug("Delete Items: {0}", theDeleteItems);
				logger.Debug("Max Retrieval: {0}", theMaxRetrieval);
				logger.Debug("Root Folder: {0}", theRootFolder);
				logger.Debug("View: {0}", theView);
			}

			long theStart = System.DateTime.Now.Ticks;

			DateTime start = DateTime.Now;

            SPListItemCollection items = null;
            string listIDStr = theDocumentLibrary.ID.ToString();
            // The web's server-relative URL is stripped from item paths in the flat-mode folder
            // check below.
            string url = theDocumentLibrary.ParentWeb.ServerRelativeUrl;

			// If we are in tree mode, we retrieve all folders separately, then all documents for the current 
			// directory.  Otherwise, we need to retrieve all items and create a flat structure in the tree control.
			if(theMode == "tree") 
			{
				logger.Info("Mode is tree.");

				// Retrieve everything marked as a directory and the folders in the current directory
				SPQuery query;
                
                query = new SPQuery();
                // CAML query for folder items (FSObjType 1) directly inside theFolder, ordered by
                // LinkFilename; setting RowLimit to uint.MaxValue removes the row cap.
                query.Query = "<Where><Eq><FieldRef Name=\"FSObjType\" /><Value Type=\"Lookup\">1</Value></Eq></Where><OrderBy><FieldRef Name=\"LinkFilename\" Ascending=\"TRUE\" /></OrderBy>";

                query.Folder = theFolder;
				query.RowLimit = uint.MaxValue;
				items = theDocumentLibrary.GetItems(query);
				if(logger.IsDebugEnabled) 
				{
					logger.Debug("Retrieved {0} items from the folder.", items.Count);
				}
				// Add the directories
                for (int i = 0; i < items.Count; i++)
                {
                    SPListItem item = (SPListItem)items[i];

                    // Only approved folders become directories; the status field is compared as a
                    // string with the numeric value of Approved.
                    if ((string)item["_ModerationStatus"] == ((int)SPModerationStatusType.Approved).ToString())
                    {
                        if (logger.IsDebugEnabled)
                        {
                            try
                            {
                                logger.Debug("Processing folder '{0}'.",
                                    item[SVConstants.SPFIELD_DOCLIBFILENAME].ToString()
                                    );
                            }
                            catch (Exception) { /* Do not do anything */ }
                        }

                        // The stack is filled with folder names from theFolder upward until a
                        // folder with an empty name, and the subfolder name is inserted at the
                        // bottom. Example: subfolder "Sub" in "Docs/A", where Docs's parent has an
                        // empty name, gives [Sub, A, Docs]. FindDirectory drops one entry for the
                        // slash in "Docs/A", matches the root node named "A" and creates Sub under
                        // it.
                        ArrayList theList = new ArrayList();
                        SPFolder currentFolder = theFolder;
                        while (currentFolder != null && currentFolder.Name.Length > 0)
                        {
                            theList.Add(currentFolder.Name);
                            currentFolder = currentFolder.ParentFolder;
                        }
                        string folderName = item[SVConstants.SPFIELD_DOCLIBFILENAME].ToString();
                        theList.Insert(0, folderName);

                        // The returned node is not needed; the call is made so the directory node
                        // gets created.
                        FindDirectory(theNode, theFolder.Url, theList, true);
                    }
                }//EndFor

				// Retrieve the documents of the current folder
				if( theView != null) {
					// With a view, the view's own query, folder and row limit settings are used
					// for the document fetch. Without a view, the query below asks for file items
					// (FSObjType 0) in theFolder.
					query = new SPQuery(theView);
					// Note: The following code was a bit of a hack. Though sitting on a
					// fence with this whole SharePoint cache issue, part of this is
					// the bug where the cache ignores changes to the view fields XML.
					// When the query was made as:
					// query.ViewFields = theView.ViewFields.Xml
					// The XML wasn't the same and it kept flushing to the databse. The change
					// is to make the view fields null so the XML is exactly the same between
					// each call made with the same view. We must make up for this since
					// the retrieved view fields are removed for us.
					query.ViewFields = null;
				}
				else {
					query = new SPQuery();
					query.Query = "<Where><Eq><FieldRef Name=\"FSObjType\" /><Value Type=\"Lookup\">0</Value></Eq></Where><OrderBy><FieldRef Name=\"LinkFilename\" Ascending=\"TRUE\" /></OrderBy>";
				}

				query.Folder = theFolder;
				query.RowLimit = uint.MaxValue;
				items = theDocumentLibrary.GetItems(query);
			}
			else 
			{
				logger.Info("Mode is flat.");
				// Do not show directories at this round, recursively display all documents and retrieve only from the current folder
				SPQuery query = null;
				 if( theView != null) {
					query = new SPQuery(theView);
					// Note: The following code was a bit of a hack. Though sitting on a
					// fence with this whole SharePoint cache issue, part of this is
					// the bug where the cache ignores changes to the view fields XML.
					// When the query was made as:
					// query.ViewFields = theView.ViewFields.Xml
					// The XML wasn't the same and it kept flushing to the databse. The change
					// is to make the view fields null so the XML is exactly the same between
					// each call made with the same view. We must make up for this since
					// the retrieved view fields are removed for us.
					 query.ViewFields = null;
				}
				else {
					query = new SPQuery();
				}
				query.Folder = theFolder;
				// Recursive scope returns items from every subfolder, so the flat tree holds all
				// documents below theFolder.
				query.ViewAttributes = "Scope='Recursive'";
				query.RowLimit = uint.MaxValue;

				items = theDocumentLibrary.GetItems(query);
			}//EndIf

			IConfigurationFactory cf = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
            SVConfigurationContext configContext = new SVConfigurationContext(theDocumentLibrary.ParentWeb.Url);
            IConfiguration config = cf.GetConfiguration(configContext);

			// NodeCache = Database
			INodeCache database_cache = null;

			// Uses the same NodeCacheType setting as RetrieveOrCreateFileNode; with any other
			// value database_cache stays null and every node is built fresh.
			if (config.GetValue(
				"NodeCacheType", "none",
				theDocumentLibrary.ParentWeb.Site.ID.ToString(),
				theDocumentLibrary.ParentWeb.ID.ToString(),
				theDocumentLibrary.ID.ToString()).ToLower() == "database") 
			{
				logger.Info("NodeCacheEnabled is set to database.  Setting up the INodeCache.");
				ICacheManager cache_manager = (ICacheManager)InstanceFactory.GetInstance().GetClassInstance(typeof(ICacheManager));
                database_cache = cache_manager.GetNodeCache(theContext, listIDStr, theUser.LoginName, theDocumentLibrary.ParentWeb.Url);
			}
			else 
			{
				logger.Info("NodeCacheEnabled is not set to database.");
			}

			if(logger.IsDebugEnabled) 
			{
				logger.Debug("Collection count: {0}", items.Count);
			}
            for (int i = 0; i < items.Count; i++)
            {
				DateTime itemStart = DateTime.MinValue;
				if(timer_logger.IsDebugEnabled)
					itemStart = DateTime.Now;
                SPListItem item = items[i];

                // Only approved items are processed here; pending and rejected items are added by
                // ProcessNonApproved.
                if ((string)item["_ModerationStatus"] == ((int)SPModerationStatusType.Approved).ToString())
                {
					if(logger.IsDebugEnabled) 
					{
						logger.Debug("About to process item {0}.", i);
					}

					bool include = true;

					int id = item.ID;
					string name = item[SVConstants.SPFIELD_DOCLIBFILENAME].ToString();

					if(theFilters != null) 
					{
						// Filters work as in ProcessNonApproved, but are matched against item.Xml.
						string searchString = item.Xml;
						for(int filterIndex = 0 ; filterIndex < theFilters.Length ; filterIndex++) 
						{
							if(searchString.ToLower().IndexOf(theFilters[filterIndex].ToLower()) == -1) 
							{
								logger.Info("Did not match filter.  Continuing.");
								if(logger.IsDebugEnabled) 
								{
									logger.Debug("DID NOT match filter '{0}' on XML '{1}' at index {2}.",
										theFilters[filterIndex], searchString, filterIndex
										);
								}

								include = false;
								break;
							}
							else 
							{
								if(logger.IsDebugEnabled) 
								{
									logger.Debug("Matched filter '{0}' on XML '{1}' at index {2}.",
										theFilters[filterIndex], searchString, filterIndex
										);
								}
							}

						}//EndFor//
					}//EndIf//

					// Flat-mode path check: the item path is cut after the first occurrence of the
					// web's server-relative URL, its slashes are trimmed, and the rest must start
					// with theRootFolder plus a slash. Example: web "/sites/x", path
					// "/sites/x/Docs/A/f.doc" and root "Docs/A" give "Docs/A/f.doc", which is
					// kept. A null path, or one without the web URL, keeps the item.
					if(include && theMode == "flat") 
					{
						string fullPathInDocuments = (string)item[SVConstants.SPFIELD_DOCLIBSERVERURL];
						if(fullPathInDocuments != null)
						{
							int urlIndex = fullPathInDocuments.IndexOf(url);
							if(urlIndex != -1 )
							{
								fullPathInDocuments = fullPathInDocuments.Substring(urlIndex + url.Length);
								fullPathInDocuments = fullPathInDocuments.Trim( new char[]{ '/' } );
								if(fullPathInDocuments.IndexOf(theRootFolder + "/") != 0)
								{
									include = false;
								}
							}
						}
					}

					if(include) 
					{
						logger.Info("About to create or retrieve an INode instance.");

                        string edgeUrl = null;
                        string referenceId = SVUtility.GetReferenceId(item);
                        // Unlike CreateFileNode, an entry that is not marked as non-obsolete
                        // supplies its NativeUrl instead of leaving the URL null.
                        if (theEdgeXmlDocument != null)
                        {
                            XmlDocument theEdgeDoc = theEdgeXmlDocument;
                            XmlNode theEdgeNode = theEdgeDoc.SelectSingleNode("/EdgeState/Entries/Entry[ReferenceId/text() = '" + referenceId + "']");
                            if (theEdgeNode != null)
                            {
                                if (theEdgeNode.SelectSingleNode("Obsolete") != null &&
                                     theEdgeNode.SelectSingleNode("Obsolete").InnerText == "false")
                                {
                                    edgeUrl = theEdgeNode.SelectSingleNode("EdgeUrl").InnerText;
                                }
                                else
                                {
                                    edgeUrl = theEdgeNode.SelectSingleNode("NativeUrl").InnerText;
                                }
                            }
                        }

                        INode returnNode = null;

						if(database_cache != null)
						{
							logger.Info("The INodeCache is non-null.  Attempting to retrieve from the cache.");
                            returnNode =
								database_cache.GetNode(referenceId);

							// A cached node has its Parent set to theNode of this tree before it
							// is attached.
							if(returnNode != null)
							{
								logger.Info("The INode was retrieved from the INodeCache.");
                                logger.Info("About to set the parent node on the retrieved cached node.");
                                returnNode.Parent = theNode;
                                logger.Info("Set the parent node on the retrieved cached node.");
							}//EndIf
						}//EndIf

						if(returnNode == null)
						{
							logger.Info("No node found in the cache.  About to create a new NodeFileSPListItemImpl.");
							// A fresh node receives the list item, the user's identity and
							// permission flags, the start ticks, and the cache cast to
							// INodeListener, which is null when caching is off.
							returnNode = new NodeFileSPListItemImpl(
								GetCounter(),
								name, 
								theNode,
								item,
								theUser.ID,
								theUser.LoginName,
								theManageLists,
								theDeleteItems,
                                edgeUrl,
								theStart,
								theDocumentLibrary.ParentWeb.Site.ID.ToString(),
								theDocumentLibrary.ParentWeb.ID.ToString(),
								theDocumentLibrary.ParentWeb.ServerRelativeUrl,
								item.File.Url,
								(INodeListener)database_cache);
							logger.Info("Created a new NodeFileSPListItemImpl.");
						}
						theNode.AddChild(returnNode);
						
						
						if(timer_logger.IsDebugEnabled)
							timer_logger.Debug("Process Folder Item {1} Time: {0}", DateTime.Now.Subtract(itemStart), i);
					}//EndIf
				}//EndIf//
			}//EndFor

			if(timer_logger.IsDebugEnabled)
				timer_logger.Debug("Process Folder Time: {0}", DateTime.Now.Subtract(start));

			trace_logger.Exiting();
		}//EndMethod: ProcessFolder

		/// <summary>
		/// Sorts each directory's children with NodeComparerServerImpl, replaces the Children list
		/// with the sorted copy, then recurses into directory children. The loop stops at the first
		/// non-directory child, so only directories that sort before every file are visited.
		/// </summary>
		private void SortNodes(NodeDirectoryImpl theRoot) 
		{
			ArrayList theNodes = new ArrayList();
			theNodes.AddRange(theRoot.Children);
			theNodes.Sort(new NodeComparerServerImpl());
			theRoot.Children = theNodes;
			foreach(INode node in theRoot.Children) 
			{
				if(node.GetType() != typeof(NodeDirectoryImpl)) 
				{
					break;
				}
				SortNodes((NodeDirectoryImpl)node);
			}
		}//EndMethod: SortNodes

		/// <summary>
		/// Produces the tree in memory.  The tree is not the xml recieved from sharepoint.
		/// </summary>
		/// <returns>ITree instance</returns>
		public ITree GetTree(
            WFContext theContext, 
			string theName, string theTableId, int theMaxRetrieve, int theMaxDisplay, 
			int thePage, string[] theFilters, int theProcessingType, string theRootFolder, string theMode, 
			int theDisplayType, string[] theColumnTitles, string[] theColumnIndexes, string theViewName, string theManualNameGenerator,
            string theManualNameGeneratorDescription, XmlDocument theEdgeXmlDocument, bool showExtensions, OverflowBehaviorType theOverflowBehavior, string theDateFormat) 
		{
			trace_logger.Entering();

		    if (logger.IsDebugEnabled) 
		    {
				logger.Debug("Name: {0}", theName);
				logger.Debug("Table Id: {0}", theTableId);
				logger.Debug("Max Retrieve: {0}", theMaxRetrieve);
				logger.Debug("Max Display: {0}", theMaxDisplay);
                logger.Debug("Show Extensions: {0}", showExtensions);
                logger.Debug("Root Folder: {0}", theRootFolder);
				logger.Debug("Mode: {0}", theMode);
				logger.Debug("Display Type: {0}", theDisplayType);
                logger.Debug("View Name: {0}", theViewName);
                logger.Debug("Overflow Behavior: {0}", theOverflowBehavior);
                logger.Debug("Date Format: {0}", theDateFormat);
			}

			// theReturn is only assigned inside the elevated delegate below; when the library
			// checks fail, GetTree returns null.
			ITree theReturn = null;
			
			NodeDirectoryImpl theRootNode = null;

			// Retrieve the site content (web), the user and directory based on the name parameter
			SPWeb theSite = SPControl.GetContextWeb(HttpContext.Current);

			// CurrentUser supplies both the login name for permission checks and the SPUser passed
			// down to every node builder.
			SPUser theUser = theSite.CurrentUser;

            bool theManageLists = false;
            bool theDeleteItems = false;
            // Permissions are read with elevated privileges. ManageLists means the user holds
            // CancelCheckout on the web, and DeleteItems means DeleteListItems; both stay false if
            // the delegate does not set them.
            SVCoreUtility.RunWithElevatedPrivileges(
            delegate {
                using (RemoteInterfaceFactory theFactory = new RemoteInterfaceFactory())
                {
                    theManageLists = theFactory.Loader.UserHasPermission(theUser.LoginName, SPBasePermissions.CancelCheckout, theSite.Site.ID, theSite.ID);
                    theDeleteItems = theFactory.Loader.UserHasPermission(theUser.LoginName, SPBasePermissions.DeleteListItems, theSite.Site.ID, theSite.ID);
                }
            }
            );
			
			theSite.Lists.IncludeRootFolder = true;

			SPDocumentLibrary docLibrary = null;
            docLibrary = (SPDocumentLibrary)theSite.Lists[theName];

            // Lists that are not document libraries, and catalog libraries, produce no tree.
            if (docLibrary != null && (docLibrary.BaseType == SPBaseType.DocumentLibrary) && !docLibrary.IsCatalog)
            {
                SPView approvalview = null;
                // An unknown or failing view name falls back to null, which makes ProcessFolder
                // use its own CAML queries.
                if (theViewName != null && theViewName.Length > 0)
                {
                    try
                    {
                        approvalview = docLibrary.Views[theViewName];
                    }
                    catch (Exception)
                    {
                        approvalview = null;
                    }
                }
                SVCoreUtility.RunWithElevatedPrivileges(
                delegate
                {
                    // The library id is wrapped in braces here; ToString("B") further down
                    // produces the same braced form for another constructor argument.
                    string webGuidString = "{" + docLibrary.ID.ToString() + "}";
                    string displayForm = SVUtility.GetDisplayForm(docLibrary);
                    string editForm = SVUtility.GetEditForm(docLibrary);

                    // Create the root folder
                    string[] folders = theRootFolder.Split(new Char[] { '/' });
                    SPFolder folder = docLibrary.RootFolder;
                    // The first segment of theRootFolder stands for the library root and is
                    // skipped; each later segment selects a subfolder, so "Docs/A/B" walks
                    // RootFolder, then A, then B.
                    for (int i = 1; i < folders.Length; i++)
                    {
                        folder = folder.SubFolders[folders[i]];
                    }//EndFor

                    // Note: We now know for certain the folder exists, update the theRootFolder to include all site collections
                    string url = folder.Url;
                    // From here on theRootFolder holds the resolved folder's URL, which
                    // InsertItems, ProcessNonApproved and the flat-mode checks compare paths
                    // against. The root node is named after the URL's last segment, which is the
                    // name FindDirectory matches first.
                    theRootFolder = url;
                    if (url.LastIndexOf("/") != -1)
                    {
                        url = url.Substring(url.LastIndexOf("/") + 1);
                    }//EndIf

                    theRootNode = new NodeDirectoryImpl(GetCounter(), url, (NodeDirectoryImpl)null);

                    DateTime theStart = DateTime.Now;
                    // theDisplayType is a bit mask: bit 1 adds approved items through
                    // ProcessFolder, while bits 2 and 4 add pending and rejected items through
                    // ProcessNonApproved. For example, a value of 5 shows approved and rejected
                    // items.
                    if (((theDisplayType & 1) == 1))
                    {
                        ProcessFolder(theContext, docLibrary, folder, theRootNode, theUser,
                            theManageLists, theDeleteItems, theMaxRetrieve, theFilters,
                            theRootFolder, theMode, approvalview, theEdgeXmlDocument);
                    }//EndIf
                    if (timer_logger.IsDebugEnabled)
                        timer_logger.Debug("ProcessFolder Time: {0}", DateTime.Now.Subtract(theStart));

                    ArrayList theModerationTypes = new ArrayList();
                    if (((theDisplayType & 2) == 2))
                    {
                        theModerationTypes.Add(SPModerationStatusType.Pending);
                    }
                    if (((theDisplayType & 4) == 4))
                    {
                        theModerationTypes.Add(SPModerationStatusType.Denied);
                    }

                    theStart = DateTime.Now;
                    SPModerationStatusType[] theModerations =
                        (SPModerationStatusType[])theModerationTypes.ToArray(typeof(SPModerationStatusType));
                    if (theModerations.Length > 0)
                    {
                        ProcessNonApproved(theContext, docLibrary, theRootNode, theUser,
							theManageLists, theDeleteItems, theFilters, theRootFolder, theMode, theModerations, theEdgeXmlDocument);
                    }
                    if (timer_logger.IsDebugEnabled)
                        timer_logger.Debug("ProcessNonApproved Time: {0}", DateTime.Now.Subtract(theStart));

					// Sorting runs after both passes, so nodes from ProcessFolder and
					// ProcessNonApproved are ordered together.
					SortNodes(theRootNode);

                    IConfigurationFactory cf = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
                    SVConfigurationContext configContext = new SVConfigurationContext(docLibrary.ParentWeb.Url);
                    IConfiguration config = cf.GetConfiguration(configContext);

					string theAdHocRouterEnabled = config.GetValue("AdHocRouterEnabled", "false", 
						theSite.Site.ID.ToString(),
						theSite.ID.ToString(),
						docLibrary.ID.ToString());
					// An AdHocRouterEnabled value of "adminonly" (any case) grants the ad hoc key
					// only to users with ManageLists. Any other value is tested with
					// IsAffirmative, and "false" is the default when the setting is absent.
					bool theAdHocKey = true;
					if(theAdHocRouterEnabled.ToLower() == "adminonly")
					{
						theAdHocKey = theManageLists;
					}
					else 
					{
						theAdHocKey = SVUtility.IsAffirmative(theAdHocRouterEnabled);
					}

					// The tree is built from the sorted root node together with the library's
					// URLs, forms, paging, filters and display settings passed through unchanged.
					theReturn = new TreeTreeTableServerImpl(theName, theRootNode, theTableId, theSite.Url, docLibrary.RootFolder.Url,
						 webGuidString, displayForm, editForm, theMaxDisplay, thePage, theFilters, theProcessingType, theRootFolder, theMode,
						 theSite.ServerRelativeUrl, theAdHocKey,
						 theColumnTitles, theColumnIndexes, theManualNameGenerator, theManualNameGeneratorDescription, docLibrary.ID.ToString("B"), showExtensions, theOverflowBehavior, theDateFormat);
				}
                );
            }//EndIf

			trace_logger.Exiting();
			return theReturn;
		}//EndMethod: GetTree
	}//EndClass: TreeFactoryServerImpl
}//EndNamespace: ZenteVex.View

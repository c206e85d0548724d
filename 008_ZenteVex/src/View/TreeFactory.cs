/*
 * Builds the node tree behind a document-library view for the current SharePoint user. GetTree
 * resolves the user's cancel-checkout and delete permissions, then, under elevated privileges,
 * walks the library from its root folder through the 'All Documents' view with ProcessFolder,
 * taking folders first and then files up to a retrieval cap. InsertView and FindDirectory graft
 * denied or pending items from the 'Approve/reject Items' view into matching directories. Every
 * level is then sorted with NodeComparer and the result is wrapped in a TreeTreeTableImpl.
 * CreateFileNode turns each file into a NodeFileImpl carrying a parameter table, and a
 * lock-guarded static counter gives every node its id.
 */
using StructureMap;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Web;
using ZenteVex.WorkFlow;
using ZenteVex.Model;
using ZenteVex.Core;
using ZenteVex.SVCore;
using ZenteVex.SharePoint.Impl;
using System.Xml;

namespace ZenteVex.View
{
	[PluggableAttribute("ZenteVex.View.TreeFactory", "")]
	public class TreeFactory : ITreeFactory
	{
		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		/// <summary>
		/// Static, so ids keep rising across every tree built by any TreeFactory instance in the
		/// process; lockObject serializes increments from concurrent requests.
		/// </summary>
		private static int counter = 1;
		private static object lockObject = new Object();
		
		private int GetCounter()
		{
			int counterValue;
			
			lock(lockObject)
			{
				counterValue = counter++;
			}
			
			return counterValue;
		}

		/// <summary>
		/// Counts all descendants, not just direct children: each child adds one, and each
		/// NodeDirectoryImpl child adds its own subtree. Example: a folder holding a subfolder with
		/// two files, plus one file of its own, yields 1+2+1 = 4. Types are matched exactly, so
		/// subclasses of NodeDirectoryImpl are not descended.
		/// </summary>
		private int CountNodes(NodeDirectoryImpl theNode)
		{
			int count = 0;
			
			foreach (INode child in theNode.Children)
			{
				count++;
				
				if (child.GetType() == typeof(NodeDirectoryImpl))
				{
					count += CountNodes((NodeDirectoryImpl) child);
				}
			}
			
			return count;
		}

		/// <summary>
		/// Walks down from theRoot following folder names taken from the end of theList toward its
		/// start, so the list must be innermost-first, as InsertView builds it. Each match removes
		/// the last entry, so the caller's list is consumed. Example: ['B','A','Docs'] matches the
		/// root named 'Docs', then 'A' among its children, then 'B', leaving the list empty and
		/// returning B.
		/// </summary>
		private NodeDirectoryImpl FindDirectory(NodeDirectoryImpl theRoot, IList theList)
		{
			NodeDirectoryImpl theReturn = null;
			NodeDirectoryImpl found = theRoot;
			IList children = new ArrayList();
			bool matched;
			
			children.Add(theRoot);
			
			do
			{
				matched = false;
				
				foreach (INode child in children)
				{
					if ((child.GetType() == typeof(NodeDirectoryImpl)) &&
						((NodeDirectoryImpl) child).Name == theList[theList.Count - 1].ToString())
					{
						theList.RemoveAt(theList.Count - 1);
						found = ((NodeDirectoryImpl) child);
						children = found.Children;
						matched = true;
						break;
					}
				}
			}
			while (matched && theList.Count > 0);
			
			// Only a full path match counts; if some level has no matching directory, entries
			// remain and null is returned rather than the deepest folder reached.
			if (theList.Count == 0)
			{
				theReturn = found;
			}
			
			return theReturn;
		}

		/// <summary>
		/// Fills theNode with the contents of theFolder as seen through theView, recursing into
		/// subfolders. theRetrievalCount is passed by value, so each level keeps its own copy;
		/// after a subfolder returns, CountNodes of that subtree is added to account for what the
		/// recursion took. Once the count reaches theMaxRetrieval the remaining items are skipped
		/// and theOverflowFlag is set, and a child's overflow is passed upward.
		/// </summary>
		private void ProcessFolder(SPDocumentLibrary theDocumentLibrary, SPView theView, 
			SPFolder theFolder, NodeDirectoryImpl theNode, SPUser theUser, bool theManageLists, 
			bool theDeleteItems, int theMaxRetrieval, int theRetrievalCount, out bool theOverflowFlag)
		{		
			trace_logger.Entering();
			DateTime startingTime = DateTime.Now;
			
			theOverflowFlag = false;

			SPListItemCollection itemCollection = theDocumentLibrary.GetItemsInFolder(theView, theFolder);
			
			if (logger.IsDebugEnabled)
			{
                logger.Debug("Retrieved {0} items from the folder.", itemCollection.Count);
			}

			// Do folders first.
			for (int i = 0; i < itemCollection.Count; i++)
			{
				// Example with a cap of 3: a root holding folder F (two files) and file x counts F
				// as 1, F's recursion adds its two files, and CountNodes(F) brings the parent to
				// 3. The file pass then stops before x with overflow set.
				if (theRetrievalCount >= theMaxRetrieval)
				{
					theOverflowFlag = true;
					break;
				}

				SPListItem item = itemCollection[ i ];

				// FSObjType is 1 for folders and 0 for files; the two passes over the same
				// collection put every subfolder's node ahead of this folder's files.
				if (item[ "FSObjType" ].ToString() == "1")
				{
					if (logger.IsDebugEnabled)
					{
						logger.Debug("Processing folder '{0}'.", item[ "Name" ].ToString());
					}
					
					theRetrievalCount++;
					
					string itemName = item[ "Name" ].ToString();
					// The subfolder is looked up by the item's Name among theFolder's subfolders
					// so the recursion can query its own items.
					SPFolder folder = theFolder.SubFolders[ itemName ];
					NodeDirectoryImpl newNode = new NodeDirectoryImpl( GetCounter(), folder.Name, theNode );
					theNode.AddChild( newNode );
					bool childOverflow;
					ProcessFolder(theDocumentLibrary, theView, folder, newNode, theUser, theManageLists, theDeleteItems, theMaxRetrieval, theRetrievalCount, out childOverflow);
					theRetrievalCount += CountNodes(newNode);
					
					if (childOverflow)
					{
						theOverflowFlag = true;
					}
				}
			}

			IWorkflowDataSource dataSource = (IWorkflowDataSource) InstanceFactory.GetInstance().
				GetClassInstance(typeof(IWorkflowDataSource));

			// Now do the files within this folder
			for (int i = 0; i < itemCollection.Count; i++)
			{
				DateTime startTime = DateTime.MinValue;
				
				if (timer_logger.IsDebugEnabled)
				{
					startTime = DateTime.Now;
				}
				
				// This check runs for every item of the second pass, folders included, so reaching
				// the cap ends file processing at once.
				if (theRetrievalCount >= theMaxRetrieval)
				{
					logger.Info("Breaking because maximum retrieval count has been reached.");
					theOverflowFlag = true;
					break;
				}

				SPListItem item = itemCollection[ i ];

				if (item[ "FSObjType" ].ToString() == "0")
				{
					if (logger.IsDebugEnabled)
					{
						logger.Debug("About to process item {0}.", i);
					}
					
					theRetrievalCount++;
					// Files found here get approval status 0. CreateFileNode builds nodes with no
					// parent, so Parent is set before the node is linked.
					NodeFileImpl newNode = CreateFileNode(item, theUser, theManageLists, theDeleteItems, 0);
					newNode.Parent = theNode;
					theNode.AddChild(newNode);
				}
				
				if (timer_logger.IsDebugEnabled)
				{
					timer_logger.Debug("Process Folder Item {1} Time: {0}", DateTime.Now.Subtract(startTime), i);
				}
			}

			if (timer_logger.IsDebugEnabled)
			{
					timer_logger.Debug("Process Folder Time: {0}", DateTime.Now.Subtract(startingTime));
			}
			
			trace_logger.Exiting();
		}
		
		/// <summary>
		/// Adds items from the approval view into directories already built. elements is passed in
		/// empty and afterwards read as a map from each key of xmlElements to an index into
		/// itemCollection, which is how a row of field values is tied back to its SPListItem.
		/// </summary>
		private void InsertView(SPView theView, NodeDirectoryImpl theRoot, 
			SPFolder theRootFolder, SPDocumentLibrary theDocumentLibrary, SPUser theUser,
			SPWeb theWeb, bool theManageLists, bool theDeleteItems)
		{
			DateTime startTime = DateTime.Now;
			
			SPFolder folder = theRootFolder;
			Hashtable elements = new Hashtable();
			
			SPListItemCollection itemCollection = theDocumentLibrary.GetItemsInFolder(theView, folder);
			
			Hashtable xmlElements = SVUtility.GetAttributeValues(itemCollection, 
				theWeb, elements, "ows__ModerationStatus");
			
			foreach(string guid in xmlElements.Keys)
			{
				Hashtable fields = (Hashtable) xmlElements[ guid ];
				string moderationStatus = fields[ "ows__ModerationStatus"].ToString();

				// Only moderation status 1 or 2, SharePoint's denied and pending states, is
				// inserted; the status is stored on the node as ApprovalStatus.
				if (moderationStatus == "1" || moderationStatus == "2")
				{
					SPListItem item = itemCollection[ (int) elements[ guid ] ];
					folder = item.File.ParentFolder;
					ArrayList parentStrings = new ArrayList();
					
					// Collects folder names from the item's parent upward, innermost first,
					// stopping at a folder with an empty name or no parent; FindDirectory expects
					// this order.
					for (;folder != null && folder.Name.Length > 0; folder = folder.ParentFolder)
					{
						parentStrings.Add(folder.Name);
					}
				
					NodeDirectoryImpl findRoot = FindDirectory(theRoot, parentStrings);
					
					// Items whose folder path does not lead to an existing directory node are left
					// out of the tree.
					if (findRoot != null)
					{
						findRoot.AddChild(CreateFileNode(item,
							theUser, theManageLists, 
							theDeleteItems, Convert.ToInt32(moderationStatus)));
					}
				}
			}

			timer_logger.Debug("InsertView 1 Time: {0}", DateTime.Now.Subtract(startTime));
		}
		
		/// <summary>
		/// Returns null for anything that is not a file (FSObjType other than 0). For a file it
		/// gathers display and permission data into a Hashtable keyed by string and builds a
		/// NodeFileImpl with a fresh counter id and no parent. Boolean values are stored as
		/// lowercase strings such as 'true'.
		/// </summary>
		private NodeFileImpl CreateFileNode(SPListItem theListItem, SPUser theUser, 
			bool theManageLists, bool theDeleteItems, int theApprovalStatus)
		{
			NodeFileImpl newNode = null;
			DateTime startTime = DateTime.Now;
			
			if (theListItem[ "FSObjType" ].ToString() == "0")
			{
			    timer_logger.Debug("Point 1: {0}", DateTime.Now.Subtract(startTime));
				string referenceId = SVUtility.GetReferenceId(theListItem);
				timer_logger.Debug("Point 2: {0}", DateTime.Now.Subtract(startTime));
				
				SVConfigurationContext context = new SVConfigurationContext(theListItem.ParentList.ParentWeb.Site.ID, 
					theListItem.ParentList.ParentWeb.ID);
				bool isProcessRunning = SVUtility.IsProcessRunning(referenceId, context);				
				int lastApprovedVersionId = SVUtility.GetLastApprovedVersion(referenceId, context);
				SPFile file = theListItem.File;
				
				Hashtable parms = new Hashtable();
					
				parms[ "Name" ] = file.Name;
				parms[ "Title"] = file.Title;
				parms[ "Description" ] = "";
				
				try
				{
					// The SVSubmitter column, when present, takes precedence over the file's
					// ModifiedBy user; any lookup failure leaves ModifiedBy unset for the fallback
					// below.
					SPField submitterField = file.Item.Fields.GetFieldByInternalName("SVSubmitter");
					parms[ "ModifiedBy" ] = file.Item[submitterField.Title];
				}
				catch (Exception e)
				{
					// Nothing we can do if the Submitter field is not available.
				}
				
				if (parms[ "ModifiedBy" ] == null || parms[ "ModifiedBy" ].ToString().Length == 0)
				{
					if (file.ModifiedBy != null)
					{
						parms[ "ModifiedBy" ] = file.ModifiedBy.Name;
					}
					else
					{
						parms[ "ModifiedBy" ] = "";
					}
				}
					
				try
				{
					SPField titleField = file.Item.Fields.GetFieldByInternalName("Title");
					timer_logger.Debug("Point 10: {0}", DateTime.Now.Subtract(startTime));
					// The value of the Title column replaces the earlier file.Title, and Title
					// becomes empty if the lookup throws.
					parms[ "Title" ] = file.Item[titleField.Title];
				}
				catch (Exception e)
				{
					// Nothing we can do if the Title field is not available.
					parms[ "Title" ] = "";
				}
				
				if (file.CheckedOutBy != null)
				{
					parms[ "CheckedOutBy" ] = file.CheckedOutBy.Name;
				}
				else
				{
					parms[ "CheckedOutBy" ] = "";
				}
				
				parms[ "IndexId" ] = theListItem.ID;
				
				timer_logger.Debug("Point 12: {0}", DateTime.Now.Subtract(startTime));	
				// Holds 'true' only when the current user's login name equals that of the user
				// holding the checkout. A file that is not checked out compares against an empty
				// string and gives 'false'.
				parms[ "CheckedOutToCurrentUser" ] = theUser.LoginName.Equals(
					file.CheckedOutBy != null ? file.CheckedOutBy.LoginName : "").ToString().ToLower();
				timer_logger.Debug("Point 13: {0}", DateTime.Now.Subtract(startTime));	
				parms[ "IconUrl" ] = file.IconUrl;
				timer_logger.Debug("Point 14: {0}", DateTime.Now.Subtract(startTime));
				parms[ "Version" ] = file.UIVersion;
				timer_logger.Debug("Point 15: {0}", DateTime.Now.Subtract(startTime));
				
				string progId = file.ProgID;
				DocIconInfo docIcon = null;
				
				// Icon info comes from the ProgID when there is one, otherwise from the text after
				// the last dot of the file name, e.g. 'plan.v2.docx' gives 'docx'. A name without
				// a dot gets no icon info, so neither EditText nor OpenControl is set.
				if (progId != null && progId.Length > 0)
				{
					docIcon = DocIconUtility.GetByProgId(progId);
				}
				else
				{
					int position = file.Name.LastIndexOf(".");
					
					if (position != -1)
					{
						string ext = file.Name.Substring(position + 1);
						docIcon = DocIconUtility.GetByExtension(ext);
					}
				}
				
				timer_logger.Debug("Point 16: {0}", DateTime.Now.Subtract(startTime));
				
				if (docIcon != null)
				{
					if (docIcon.EditText != null && docIcon.EditText.Length > 0)
					{
						parms[ "EditText" ] = docIcon.EditText;
					}
					
					if (docIcon.OpenControl != null && docIcon.OpenControl.Length > 0)
					{
						parms[ "OpenControl" ] = docIcon.OpenControl;
					}
				}
				
				parms[ "ManageLists" ] = theManageLists.ToString().ToLower();
				parms[ "DeleteItems" ] = theDeleteItems.ToString().ToLower();
				parms[ "ProcessRunning" ] =	isProcessRunning.ToString().ToLower();
				parms[ "LastApprovedVersion" ] = lastApprovedVersionId.ToString();
				// ApprovalStatus is stored as an int, unlike the string flags above: 0 from
				// ProcessFolder, 1 or 2 from InsertView.
				parms[ "ApprovalStatus" ] = theApprovalStatus;
				
				newNode = new NodeFileImpl( GetCounter(), 
					file.Name, null, parms );
			}
			
			return newNode;
		}

		/// <summary>
		/// Sorts each level with directories first, then by name, and recurses into subdirectories.
		/// Because the sort puts every directory ahead of the files, the loop can stop at the first
		/// non-directory child; e.g. [dirA, dirB, file1] recurses twice and stops.
		/// </summary>
		private void SortNodes(NodeDirectoryImpl theRoot)
		{
			ArrayList sorted = new ArrayList();
			
			sorted.AddRange(theRoot.Children);
			sorted.Sort(new NodeComparer());
			theRoot.Children = sorted;
				
			foreach (INode child in theRoot.Children)
			{
				if (child.GetType() != typeof(NodeDirectoryImpl))
				{
					break;
				}
					
				SortNodes((NodeDirectoryImpl) child);
			}
		}

		/// <summary>
		/// Forwards the name, table id, limits, page, filters, processing type, root folder, mode,
		/// column settings, view name, extension flag and date format to the private overload, and
		/// always asks for non-approved items to be included.
		/// </summary>
		public ITree GetTree(WFContext theContext, string theName, string theTableId, int theMaxRetrieve, 
			int theMaxDisplay, int thePage, string[] theFilters, int theProcessingType, 
			string theRootFolder, string theMode, int theDisplayType, string[] theColumnTitles, 
			string [] theColumnIndexes, string theViewName, string theManualNameGenerator,
			string theManualNameGeneratorDescription, XmlDocument theEdgeXmlDocument,
			bool showExtensions, OverflowBehaviorType theOverflowBehavior, string theDateFormat)
		{
			return GetTree(theName, theTableId, theMaxRetrieve, theMaxDisplay, true,
				thePage, theFilters, theProcessingType, theRootFolder, theMode, theColumnTitles, 
				theColumnIndexes, theViewName, showExtensions, theDateFormat);
		}

		private ITree GetTree(string theName, string theTableId, int theMaxRetrieve, 
			int theMaxDisplay, bool theIncludeNonApproved, int thePage, string[] theFilters, 
			int theProcessingType, string theRootFolder, string theMode, string[] theColumnTitles, 
			string[] theColumnIndexes, string theViewName, bool showExtensions, string theDateFormat)
		{
			trace_logger.Entering();

			if(logger.IsDebugEnabled)
			{
				logger.Debug("Name: {0}, Table Id: {1}, Max Retrieve: {2}, Max Display: {3}",
					theName, theTableId, theMaxRetrieve, theMaxDisplay);
			}

			ITree theReturn = null;
			NodeDirectoryImpl theRootNode = null;

			{	
				// Get the SPSite and SPWeb objects so we can elevate.
				SPWeb theSite = SPControl.GetContextWeb(HttpContext.Current);
				
				// The user and web are captured before elevation, so the permission checks and the
				// file nodes refer to the requesting user rather than the elevated account.
				SPUser theUser = theSite.CurrentUser;
				
				// Get the permissions of the current user.
				bool theManageLists = false;
				bool theDeleteItems = false;
				
				// CancelCheckout permission sets theManageLists and DeleteListItems sets
				// theDeleteItems, both checked for this site and web; the delegate writes to these
				// captured locals.
				SVCoreUtility.RunWithElevatedPrivileges(
					delegate ()
					{
						using (RemoteInterfaceFactory removableFactory = 
							new RemoteInterfaceFactory())
						{
							theManageLists = removableFactory.Loader.UserHasPermission(
								theUser.LoginName, SPBasePermissions.CancelCheckout,
								theSite.Site.ID, theSite.ID);
							
							theDeleteItems = removableFactory.Loader.UserHasPermission(
								theUser.LoginName, SPBasePermissions.DeleteListItems,
								theSite.Site.ID, theSite.ID);
						}
					});
				
				SVCoreUtility.RunWithElevatedPrivileges(
					delegate ()
					{
						// A new SPSite and SPWeb are opened by ID inside the elevated block so the
						// reads carry elevated rights; the using blocks dispose both.
						using (SPSite elevatedSite = new SPSite(theSite.Site.ID))
						using (SPWeb web = elevatedSite.OpenWeb(theSite.ID))
						{
					
						web.Lists.IncludeRootFolder = true;
				
						SPDocumentLibrary theDocumentLibrary = 
							(SPDocumentLibrary) web.Lists[ theName ];
							
						// Only non-catalog document libraries produce a tree; otherwise theReturn
						// stays null.
						if (theDocumentLibrary != null &&
							theDocumentLibrary.BaseType == SPBaseType.DocumentLibrary &&
							!theDocumentLibrary.IsCatalog)
						{	
							string theDocumentLibraryId = "{" + 
								theDocumentLibrary.ID.ToString() + "}";
							
							string displayForm = 
								SVUtility.GetDisplayForm(theDocumentLibrary);
							string editForm = 
								SVUtility.GetEditForm(theDocumentLibrary);

							SPFolder rootFolder = theDocumentLibrary.RootFolder;
							// The root node is named with the root folder's URL. FindDirectory
							// compares this name with the outermost folder name collected in
							// InsertView, so the two must agree for any approval item to be
							// placed.
							theRootNode = 
								new NodeDirectoryImpl(GetCounter(), rootFolder.Url, null);
							
							// Views are looked up by display name: 'All Documents' for the main
							// pass and 'Approve/reject Items' for the optional second pass.
							SPView theView = theDocumentLibrary.Views[ "All Documents" ];
							bool overflow = false;
							ProcessFolder( theDocumentLibrary, theView, rootFolder, theRootNode, theUser,
								theManageLists, theDeleteItems, theMaxRetrieve, 0, out overflow );

							if(theIncludeNonApproved)
							{
								theView = theDocumentLibrary.Views["Approve/reject Items"];
								InsertView( theView, theRootNode, rootFolder, theDocumentLibrary, 
									theUser, web, theManageLists, theDeleteItems );
							}
						
							// Sorting runs after both passes so items added by InsertView are
							// ordered together with the rest.
							SortNodes( theRootNode );
							
							theReturn = new TreeTreeTableImpl(theName, theRootNode, theTableId, 
								web.Url, theDocumentLibrary.RootFolder.Url, theDocumentLibraryId,
								displayForm, editForm, theMaxDisplay, overflow, theDateFormat);
						}
						}
					}
				);
			}
			
			trace_logger.Exiting();

			return theReturn;
		}
	}

	/// <summary>
	/// Orders directories before files and otherwise compares names with string.CompareTo, which is
	/// culture-sensitive. Type checks are exact, so any pair not made of one directory and one file
	/// falls through to the name comparison.
	/// </summary>
	internal class NodeComparer : IComparer
	{
		public int Compare(object x, object y)
		{
			if (x.GetType() == typeof(NodeDirectoryImpl) &&
				y.GetType() == typeof(NodeFileImpl))
			{
				return -1;
			}
			else if (y.GetType() == typeof(NodeDirectoryImpl) &&
				x.GetType() == typeof(NodeFileImpl))
			{
				return 1;
			}
			
			return ((INode) x).Name.CompareTo(((INode) y).Name);
		}
	}
}

using System;
using System.Collections;
using Microsoft.SharePoint;
using ZenteVex.Core;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;
using ZenteVex.Model;
using ZenteVex.WorkFlow;


using System.Reflection;

// Included to work with older and newer versions of SharePoint
using IModerationInformation =  Microsoft.SharePoint.SPModerationInformation;
using ModerationStatusType = Microsoft.SharePoint.SPModerationStatusType;

namespace ZenteVex.View
{
	/// <summary>
	/// An INode implementation based off of SharePoint SPListItem
	/// </summary>
	public class NodeFileSPListItemImpl : INode
	{

		/// <summary>
		/// Constructor
		/// </summary>
		public NodeFileSPListItemImpl(int theId, string theName, NodeDirectoryImpl theParent, SPListItem theListItem, int theUserId, string theLoginName, bool theManageLists, bool theDeleteItems, string theUrl, long theTicks, 
		                              string theSiteGuid, string theWebGuid, string theServerRelativeUrl, string theFileUrl, INodeListener theListener)
		{
			id = theId;
			name = theName;
			parent = theParent;
			listItem = theListItem;
			userId = theUserId;
			loginName = theLoginName;
			manageLists = theManageLists;
			deleteItems = theDeleteItems;
			url = theUrl;
			ticks = theTicks;
			siteGuid = theSiteGuid;
			webGuid = theWebGuid;
			serverRelativeUrl = theServerRelativeUrl;
			fileUrl = theFileUrl;
			listener = theListener;
		}
		#region Properties

		/// <summary>
		/// Gets the ID of the node.
		/// </summary>
		public int Id
		{
			get
			{
				return id;
			}
		}

		/// <summary>
		/// Gets the type of this INode.
		/// </summary>
		public int Type
		{
			get
			{
				return INode_Fields.FILE_TYPE;
			}
		}

		/// <summary>
		/// Gets the name of this node (typically the file name).
		/// </summary>
		public string Name
		{
			get
			{
				return name;
			}
		}

		/// <summary>
		/// Gets the file image associated with this node (always returns page.gif).
		/// </summary>
		public string ImageName
		{
			get
			{
				return "page.gif";
			}
		}

		/// <summary>
		/// Gets the URL of this node.  The result is the
		/// URL of the file this node represents followed
		/// by a query string of function arguments.
		/// </summary>
		public string Url
		{
			get
			{
				return url;
			}
		}
	
		/// <summary>
		/// Gets the parent of this node (the folder/directory the
		/// file is stored in).
		/// </summary>
		public INode Parent
		{
			get
			{
				return parent;
			}
			set
			{
				parent = (NodeDirectoryImpl)value;
			}
		}

		/// <summary>
		/// Gets the list of children of this node (this method always
		/// returns null since a file does not have children nodes).
		/// </summary> 
		public System.Collections.IList Children
		{
			get
			{
				return null;
			}
		}

		/// <summary>
		/// Gets the number of child nodes (always returns 0 since a file
		/// cannot have children).
		/// </summary>
		public int ChildCount
		{
			get
			{
				return 0;
			}
		}

		/// <summary>
		/// The possible attributes are: 
		/// "CreatedDate"
		/// "CreatedBy"
		/// "Description"
		/// "Title"
		/// "Name"
		/// "Url"
		/// "ModifiedBy"
		/// "ModifiedDate"
		///	"CheckedOutBy"
		/// </summary>
		public object this[string theKey]
		{
			get
			{
				// lazy load
				if(attributes == null)
				{
					InitializeAttributes();
				}
				
				return attributes[theKey];
			}
		}

		/// <summary>
		/// Gets the attributes of the list item in Hashtable
		/// form.
		/// </summary>
		internal Hashtable Attributes
		{
			get
			{
				return attributes;
			}
		}
		#endregion

		#region Private methods
		private void InitializeAttributes()
		{
			attributes = new Hashtable();

			// The SharePoint item ID goes under "IndexId"; it may differ from the node Id passed
			// to the constructor.
			attributes["IndexId"] = listItem.ID;

			string fullRefId = SVUtility.GetReferenceId(listItem);
			
			SVConfigurationContext theSPConfig = new SVConfigurationContext(listItem.ParentList.ParentWeb.Site.ID, listItem.ParentList.ParentWeb.ID);

			// IsProcessRunning can raise an exception that corrupts all transactions on the server so use it cautiously
			bool processRunning = SVUtility.IsProcessRunning(fullRefId, theSPConfig);
			long processId = SVUtility.GetLastProcessId(fullRefId, theSPConfig);

			string docName = SVUtility.SafeToString(listItem[SVConstants.SPFIELD_DOCLIBFILENAME]);
			bool pendingMasterSync = SVUtility.IsPendingMasterSync(siteGuid,webGuid,serverRelativeUrl,fileUrl);

			// Booleans are stored as lowercase "true" or "false" strings, like all the flags
			// below.
			attributes["PendingMasterSync"] = pendingMasterSync.ToString().ToLower();


			attributes["Name"] = name;
			attributes["Title"] = SVCoreUtility.GetListItemValueString(listItem,"Title");
			attributes["Description"] = "";
			if (listItem.File != null)
			{
				// The "s" format gives sortable ISO-style text, for example 2010-03-05T14:07:00,
				// which does not depend on locale.
				attributes["CreatedDate"] = listItem.File.TimeCreated.ToString("s");
				attributes["ModifiedDate"] = listItem.File.TimeLastModified.ToString("s");
				// provide and alternate full datetime format in case of locale dependencies
				attributes["Modified"] = listItem.File.TimeLastModified.ToString();

				try
				{
					// The exception is swallowed and CreatedBy becomes an empty string.
					attributes["CreatedBy"] = listItem.File.Author.LoginName; // this throws an exception with Link objects
				}
				catch (Exception e)
				{
					attributes["CreatedBy"] = "";
				}
			}
			attributes["Url"] = url;
			try
			{
				attributes["ModifiedBy"] = SVUtility.SafeToString(listItem["SVSubmitter"]);
			}
			catch(Exception e)
			{
			}
			// Falls back to the Editor field when SVSubmitter is missing, empty or could not be
			// read.
			if (((string)attributes["ModifiedBy"]==null) || ((string)attributes["ModifiedBy"]).Length==0)
			{
				try
				{
					attributes["ModifiedBy"] = SVUtility.StripId(SVUtility.SafeToString(listItem["Editor"]));
					// "Modified By" with a space is kept only for older readers and is set only
					// along this fallback path.
					attributes["Modified By"] = SVUtility.StripId(SVUtility.SafeToString(listItem["Editor"])); // deprecated
				}
				catch(Exception e)
				{
					// The SharePoint API throws an exception if $Editor is requested if the item is a link
					// not sure why that is the case, so ignoring the error, and setting value to zero-length string
					attributes["ModifiedBy"] = ""; // if the method throws an exception 
					attributes["Modified By"] = ""; // deprecated
				}
			}

			attributes["CheckedOutBy"] = listItem[SVConstants.SPFIELD_DOCLIBCHECKEDOUTTITLE];
			if (attributes["CheckedOutBy"]==null)
			{
				attributes["CheckedOutBy"] = "";
			}

			// CheckedOutUserId is expected to hold a string; any other type makes the cast throw.
			string checkedOutById = (string)listItem["CheckedOutUserId"];
			// -1 means nobody has it checked out, so it is never equal to a real user id.
			int checkedOutByIdInt = -1;
			if (checkedOutById!=null && checkedOutById.Length>0)
			{
				checkedOutById = SVUtility.StripId(checkedOutById);
				if (checkedOutById.Length>0)
				{
					// Throws FormatException if the stripped id is not a whole number.
					checkedOutByIdInt = Convert.ToInt32(checkedOutById);
				}
			}
			attributes["CheckedOutToCurrentUser"] = (checkedOutByIdInt==userId).ToString().ToLower();
			
			if (listItem.File!=null)
			{
				attributes["IconUrl"] = listItem.File.IconUrl;
			} 
			else
			{
				attributes["IconUrl"] = "";
			}
			// Stored as the integer value of the moderation status enum.
			if (listItem.ModerationInformation != null)
			{
				attributes["ApprovalStatus"] = (int)listItem.ModerationInformation.Status; // the moderation Status is said to be unreliable (file.Level may be more stable)
			}
			else
			{
				// Lists without content approval treat their items as approved.
				attributes["ApprovalStatus"] = (int)ModerationStatusType.Approved;
			}
			if (listItem.File!=null)
			{
				attributes["Version"] = listItem.File.MajorVersion;
			} 
			else
			{
				// Items without a file use the hidden version field; its value can be null.
				attributes["Version"] = listItem["owshiddenversion"];
			}

			if (listItem.ContentType!=null)
			{
				attributes["ContentType"] = listItem.ContentType.Name;
			}
			else
			{
				attributes["ContentType"] = "";
			}
			
			attributes["ServerUrl"] = listItem[SVConstants.SPFIELD_DOCLIBSERVERURL];

			int lastApprovedVersion = SVUtility.GetLastApprovedVersion(fullRefId,theSPConfig);
			attributes["LastApprovedVersion"] = lastApprovedVersion;
			
			// Only rejected items look up who started the last process; all other items report
			// "false".
			if (listItem.ModerationInformation!=null && listItem.ModerationInformation.Status==ModerationStatusType.Denied)
			{

				// This section is just for informational purposes (because the site developer may want to know who rejected the item)
				IWorkflowDataSource dataSource = (IWorkflowDataSource)InstanceFactory.GetInstance().GetClassInstance(typeof(IWorkflowDataSource));
				IWorkflowProcessDataRow row = dataSource.GetLastProcess(fullRefId,6,theSPConfig);
				
				// A rejection may also come at the completion stage of a process, so if no rejecting
				// activity is found, look for the final review completed activity instead.
				if (row==null)
					row = dataSource.GetLastProcess(fullRefId,4,theSPConfig);
				
				if (row!=null)
				{
					bool isLastOriginatorCurrentUser = row.Originator.ToString().ToLower()==loginName.ToLower();
					string isLastOriginatorCurrentUserString = isLastOriginatorCurrentUser.ToString().ToLower();
					attributes["LastOriginatorCurrentUser"] = isLastOriginatorCurrentUserString;
				} 
				else
				{
					// This can happen and it means there is a disconnect between MOSS and ZenteVex
					// MOSS says the status is rejected but ZenteVex does not have a process that corresponds,
					// so the user may not know why the item was rejected, and it does not make
					// sense to prevent the user from submitting the doc
					logger.Warn ("Possible SharePoint/ZenteVex consistency error.  A SharePoint item's status is set to 'Rejected' but no process can be found that ran against the item.");
					attributes["LastOriginatorCurrentUser"] = "false";
				}
				 
			} 
			else
			{
				attributes["LastOriginatorCurrentUser"] = "false";
			}
			
			
			// provide document icons
			// Usually we find the basis for the icon path through the file's ProgID;
			// for list items without a file we fall back to the file extension.

			// Check for the special case of this node representing a list
			string theFileProgID = null;
			if (listItem.File!=null) 
			{
				theFileProgID = listItem.File.ProgID;
			}

			DocIconInfo docIconInfo = null;
			// The ProgID is tried first; the file extension is used only when there is no ProgID.
			if (theFileProgID!=null && theFileProgID.Length>0)
			{
				docIconInfo = DocIconUtility.GetByProgId(theFileProgID);
			} 
			else 
			{
				// At this point we're at the part of the code that we can only branch to 
				// because the node is a list item but not a file.

				int dotIndex = docName.LastIndexOf(".");
				// A name without a dot gets no DocIcon and no icon information.
				if (dotIndex!=-1)
				{
					// Takes only the text after the last dot, so "report.v2.docx" gives "docx".
					string extension = docName.Substring(dotIndex+1);
					attributes["DocIcon"] = extension;
					docIconInfo = DocIconUtility.GetByExtension(extension);
				}
			}
			
			// store alternate and control information if we have it on hand
			if (docIconInfo!=null)
			{
				attributes["DocIconPath"] = "/_layouts/images/"+docIconInfo.Icon;
				attributes["DocIconName"] = docIconInfo.Icon;
				if (docIconInfo.EditText!=null && docIconInfo.EditText.Length>0)
				{
					attributes["EditText"] = docIconInfo.EditText;
				}
				if (docIconInfo.OpenControl!=null && docIconInfo.OpenControl.Length>0)
				{
					attributes["OpenControl"] = docIconInfo.OpenControl;
				}
			}

			attributes["ManageLists"] = manageLists.ToString().ToLower();
			attributes["DeleteItems"] = deleteItems.ToString().ToLower();
 
			attributes["ProcessRunning"] = (processRunning).ToString().ToLower();
			
			// A process id of 0 means no process has run, so the privilege check is skipped.
			if (processId!=0) 
			{
				attributes["IsPrivileged"] = SVUtility.IsUserPrivilegedForProcess(listItem.ParentList.ParentWeb,listItem.ParentList.ParentWeb.CurrentUser.LoginName, processId).ToString().ToLower();
			}
			else 
			{
				attributes["IsPrivileged"] = "false";
			}
			
			attributes["LoginName"] = loginName;

			// Visible, non-base-type fields are copied under their titles and can overwrite the
			// built-in keys above if a title matches.
			foreach (SPField field in listItem.Fields)
			{
				if (!field.Hidden && !field.FromBaseType)
				{
					attributes[field.Title] = listItem[field.Title];
					
					if (field.Type == SPFieldType.DateTime)
					{
						//This is the only date format string value that I've found that's present in the schema xml fact might be locale specific
						string schemaDateFormatTest = "format=\"dateonly\"";
						// Date-only fields are turned into short date strings for the current
						// culture, for example 3/5/2010 in en-US.
						if(field.SchemaXml.ToLower().IndexOf(schemaDateFormatTest) != -1)
						{
							if (listItem[field.Title] != null)
							{
								// Read back from attributes, which holds the same value that was
								// just copied.
								DateTime datetime = (DateTime)attributes[field.Title];
								attributes[field.Title] = datetime.ToString("d");
							}
						}
					}
				}
			}

            if (listener != null)
            {
                // The listener is told only after every attribute has been set.
                listener.Initialized(fullRefId, this, ticks);
            }
        }
		#endregion

		#region Private Vars
		private int id;
		private string name;
		private NodeDirectoryImpl parent;
		private SPListItem listItem;
		private Hashtable attributes;
		private bool manageLists;
		private bool deleteItems;
		private int userId;
		private string loginName;
		private string url;
		private long ticks;

		private string siteGuid;
		private string webGuid;
		private string serverRelativeUrl;
		private string fileUrl;
		private INodeListener listener;
		#endregion

		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
    }
}

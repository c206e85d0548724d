/*
 * Wraps one workflow assignment DataRow and lazily turns it into a Hashtable of display values the
 * first time the indexer or a value-backed property is read. Initialize copies plain columns and
 * localizes dates. Under elevated privileges it then resolves the actor against site users and
 * then workflow performers, and derives list, file and form URLs from the referenced list item,
 * falling back to serialized MiscInfo when the item is gone. The typed properties and the string
 * indexer all read that one table, so key names written in Initialize must match those read
 * elsewhere. ComparerWFImpl sorts such rows, or process rows, through the indexer by a column
 * name.
 */
using System;
using System.Collections;
using System.Data;
using System.Reflection;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using ZenteVex.Core;
using ZenteVex.Model;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;
using ZenteVex.View;


namespace ZenteVex.SharePoint.Impl
{
	/// <summary>
	/// Each instance holds one row plus the site and full URLs used to localize dates and open the
	/// SharePoint web; values stays empty until Initialize runs. The parameterless constructor sets
	/// no row or URLs.
	/// </summary>
	public class WorkflowAssignmentDataRowWFImpl : IWorkflowAssignmentDataRow, IDataRowContainer, IKeyedCollection
	{
		/// <summary>
		/// Set only after Initialize finishes; if Initialize throws, it stays false and the next
		/// read runs Initialize again from the start.
		/// </summary>
		private bool initialized = false;
		private DataRow dataRow;
		/// <summary>
		/// Keyed by the names written in Initialize; a key Initialize skipped, such as the item
		/// keys when the item is missing and MiscInfo is empty, reads back as null from the
		/// Hashtable.
		/// </summary>
		private Hashtable values = new Hashtable();
		private string siteUrl;
		private string fullUrl;
		/// <summary>
		/// Cleared only when the referenced list item cannot be found; exposed through IsValidItem.
		/// </summary>
		private bool validItem = true;

		/// <summary>
		/// Three loggers take the declaring type's name, the trace and timer ones with a prefix
		/// added.
		/// </summary>
		private static SVLogger logger = SVLogManager.GetLogger(
			(MethodBase.GetCurrentMethod().DeclaringType).ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger(
			"Trace." + (MethodBase.GetCurrentMethod().DeclaringType).ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger(
			"Timer." + (MethodBase.GetCurrentMethod().DeclaringType).ToString());

		public WorkflowAssignmentDataRowWFImpl()
		{
		}

		public WorkflowAssignmentDataRowWFImpl(DataRow theDataRow, string theSiteUrl, string theFullUrl)
		{
			dataRow = theDataRow;
			siteUrl = theSiteUrl;
			fullUrl = theFullUrl;
		}

		private void Initialize()
		{
			trace_logger.Entering();
			// Each timer_logger point below logs the time elapsed since this moment, labelled a
			// through g and exit.
			DateTime timerNow = DateTime.Now;
			// Built from the full URL so the row's dates are converted to that web's local time.
			SVDateTime dt = new SVDateTime(fullUrl);

			// The SiteUrl key is written only for a non-empty site URL; the SiteUrl property reads
			// the field, not this key.
			if(siteUrl != null && siteUrl.Length > 0)
				values["SiteUrl"] = siteUrl;
			values["Context"] = dataRow["Context"].ToString();
			values["Context2"] = dataRow["Context2"].ToString();
			values["ContextPath"] = dataRow["ContextPath"].ToString();
			values["ReferenceId"] = dataRow["ReferenceId"].ToString();
			// The column must hold a boxed int, and ProcessId below a boxed long; any other type,
			// including DBNull, throws InvalidCastException. Zero maps to false, anything else to
			// true.
			values["AllowBulkApproval"] = (int)dataRow["AllowBulkApproval"] == 0 ? false : true;
			long pid = (long)dataRow["ProcessId"];
			values["ProcessId"] = SVUtility.SafeToString(pid.ToString());
			values["ProcessName"] = dataRow["ProcessName"].ToString();
			values["AssignmentStatus"] = SVUtility.SafeToString(dataRow["AssignmentStatus"].ToString());
			values["AssignmentDisposition"] = SVUtility.SafeToString(
				dataRow["AssignmentDisposition"].ToString());
			values["AssignmentStatusCode"] = dataRow["AssignmentStatusCode"].ToString();
			values["AssignmentId"] = SVUtility.SafeToString(dataRow["AssignmentId"].ToString());
			values["ActivityName"] = dataRow["ActivityName"].ToString();
			values["ActivityType"] = dataRow["AssignmentType"].ToString();
			values["AssignmentNote"] = dataRow["AssignmentNote"].ToString();
			values["Originator"] = dataRow["Originator"].ToString();
			values["ProcessDefinitionName"] = dataRow["ProcessDefName"].ToString();
			values["AutoApproved"] = (int)dataRow["AutoApproved"] == 0 ? false : true;
			// Passed as the raw column object rather than its ToString result.
			values["EstimatedDuration"] = SVUtility.SafeToString(dataRow["EstimateDuration"]);
			// Kept in a local because the performer lookup below uses it as the performer name.
			string swimlane = dataRow["PerformerDefName"].ToString();
			values["SwimLane"] = swimlane;
			timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "a");

			// DBNull or any non-DateTime value, and DateTime.MinValue itself, are all stored as
			// DateTime.MinValue, which the date properties and ComparerWFImpl treat as no date;
			// real dates are localized.
			if(dataRow["CreationDate"] is DateTime && ((DateTime)dataRow["CreationDate"]) != DateTime.MinValue)
				values["CreationDate"] = dt.GetLocalizedTime((DateTime)dataRow["CreationDate"]);
			else
				values["CreationDate"] = DateTime.MinValue;
			if(dataRow["DueDate"] is DateTime && ((DateTime)dataRow["DueDate"]) != DateTime.MinValue)
				values["DueDate"] = dt.GetLocalizedTime((DateTime)dataRow["DueDate"]);
			else
				values["DueDate"] = DateTime.MinValue;
			if(dataRow["AssignedDate"] is DateTime && ((DateTime)dataRow["AssignedDate"]) != DateTime.MinValue)
				values["AssignedDate"] = dt.GetLocalizedTime((DateTime)dataRow["AssignedDate"]);
			else
				values["AssignedDate"] = DateTime.MinValue;
			if(dataRow["CompletionDate"] is DateTime && ((DateTime)dataRow["CompletionDate"]) != DateTime.MinValue)
				values["CompletionDate"] = dt.GetLocalizedTime((DateTime)dataRow["CompletionDate"]);
			else
				values["CompletionDate"] = DateTime.MinValue;
			if(dataRow["ReviewDate"] is DateTime && ((DateTime)dataRow["ReviewDate"]) != DateTime.MinValue)
				values["ReviewDate"] = dt.GetLocalizedTime((DateTime)dataRow["ReviewDate"]);
			else
				values["ReviewDate"] = DateTime.MinValue;

			timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "b");

			// Work needing SharePoint objects runs elevated; the URLs are copied into locals and
			// the SiteWebPair is disposed when the using block ends.
			SVCoreUtility.RunWithElevatedPrivileges(delegate
			{
				string locfullUrl = fullUrl;
				string locSiteUrl = siteUrl;
				using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(locfullUrl))
				{
					SPSite site = pair.Site;
					SPWeb web = pair.Web;
					timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "c");

					SVUserCollection svUserColl = SVUtility.GetUserCollection(web);
					// First try the web's users by the AssignmentActor name.
					ISVUser user = svUserColl.GetByUserName(dataRow["AssignmentActor"].ToString());
					if (user != null)
					{
						values["ActorLoginName"] = user.LoginName;
						values["ActorName"] = user.Name;
						values["ActorId"] = user.ID;
						values["ActorEmail"] = user.Email;
						values["ActorFound"] = true;
					}
					else
					{
						// Not a site user: ActorLoginName keeps the raw actor string, and the
						// workflow performer for this swimlane, process id and that name is looked
						// up instead.
						values["ActorLoginName"] = dataRow["AssignmentActor"].ToString();
						bool actorFound = false;

						using (ContextWrapper wrapper =
							SVUtility.GetContextWrapper(new SVConfigurationContext(locfullUrl)))
						{
							WFContext context = wrapper.GetContext();
							WFPerformer performer =
									WFPerformer.queryByPerformerNameAndKey(context, swimlane, pid,
									(string)values["ActorLoginName"]);
							if(performer!=null)
							{
								values["ActorName"] = performer.FullName;
								// Performers get ActorId "0" instead of a site user ID.
								values["ActorId"] = "0";
								values["ActorEmail"] = performer.Email;
								values["ActorFound"] = true;
								actorFound = true;
							}
						}
						// Neither lookup matched: the actor fields become empty strings and
						// ActorFound false, so each of the three paths sets all five actor keys.
						if(!actorFound)
						{
							values["ActorName"] = "";
							values["ActorId"] = "";
							values["ActorEmail"] = "";
							values["ActorFound"] = false;
						}

					}
		                        timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "d");
					String ReferenceId = (String)values["ReferenceId"];
					try
					{
						// Any exception from this block other than ListItemNotFoundException
						// escapes Initialize, leaving initialized false.
						SPListItem item = SVUtility.GetListItem(ReferenceId, web);
						SPList theList = item.ParentList;
						ReferenceId id = new ReferenceId(ReferenceId);
						// The full URL without trailing slash, then the list's display form path,
						// then ?ID= with the item id parsed from ReferenceId; for a document a
						// RootFolder parameter is appended below.
						values["DisplayFormUrl"] =
								SVUtility.StripTrailingSlash(locfullUrl) + "/" +
								SVUtility.GetDisplayForm(theList)
								+ "?ID=" + id.GetItemId();
						values["EditFormUrl"] =
								SVUtility.StripTrailingSlash(locfullUrl) + "/" +
								SVUtility.GetEditForm(theList)
								+ "?ID=" + id.GetItemId();

						SPFile file = item.File;

						string[] fileVersionTokens = null;

		                                timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "e");

						if (file != null)
						{
							// The tokens are used as list name, file path, file name and directory
							// name, at indexes 0 to 3.
							fileVersionTokens = SVUtility.ParseDocumentLibraryFile(file.Url);
							values["ListName"] = fileVersionTokens[0];
							values["FilePath"] = fileVersionTokens[1];
							values["FileName"] = fileVersionTokens[2];
							values["DirectoryName"] = fileVersionTokens[3];
							values["ShortItemName"] = fileVersionTokens[2];
							// RootFolder is the URL-encoded site URL, trailing slash removed, plus
							// list name, plus directory only when non-empty: list Docs with
							// directory A/B gives site + "/Docs/A/B", with an empty directory site
							// + "/Docs". The edit form URL gets the same value.
							values["DisplayFormUrl"] += "&RootFolder=" + SPEncode.UrlEncode(
								SVUtility.StripTrailingSlash(locSiteUrl) + "/" +
								fileVersionTokens[0] +
								( fileVersionTokens[3].Length > 0 ? "/" + fileVersionTokens[3] : "" ) );
							values["EditFormUrl"] += "&RootFolder=" + SPEncode.UrlEncode(
								SVUtility.StripTrailingSlash(locSiteUrl) + "/" +
								fileVersionTokens[0] +
								( fileVersionTokens[3].Length > 0 ? "/" + fileVersionTokens[3] : "" ) );
						}
						else
						{
							values["ListName"] = theList.Title;
							values["FilePath"] = "";
							values["FileName"] = SVCoreUtility.GetListItemValueString(item, "Title");
							values["DirectoryName"] = "N/A";

							// For non-document items the long name comes from the item field that
							// the display-name map names for the list's base template; the short
							// name copies it.
							IListDisplayNameMap map = (IListDisplayNameMap)
								InstanceFactory.GetInstance().GetClassInstance(typeof(IListDisplayNameMap));
							String nameProperty = map.GetDisplayName((int)theList.BaseTemplate);
							values["LongItemName"] = (string)item[nameProperty];
							values["ShortItemName"] = values["LongItemName"];
						}
		                                timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "f");

						if (file != null)
						{
							// Documents link straight to the file and use that URL as the long
							// name; other items reuse the display form URL, which then has no
							// RootFolder.
							values["FileUrl"] = SVUtility.StripTrailingSlash(locfullUrl) + "/" + file.Url;
							values["LongItemName"] = values["FileUrl"];
						}
						else
						{
							values["FileUrl"] = values["DisplayFormUrl"].ToString();
						}
		                                timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "g");

					}
					catch (ListItemNotFoundException)
					{
						// Missing item: the row is marked invalid and names come from MiscInfo,
						// deserialized as a ListItemInfo. When MiscInfo is empty, keys not yet
						// written stay unset and read back as null.
						validItem = false;
						String info = dataRow["MiscInfo"].ToString();
						ListItemInfo listItemInfo = null;
						if (info != null && info.ToString().Length > 0)
						{
							listItemInfo = (ListItemInfo)SVUtility.Deserialize(typeof(ListItemInfo), info);
						}
						if (listItemInfo != null)
						{
							values["ListName"] = listItemInfo.ListName;
							values["LongItemName"] = listItemInfo.DisplayName;
							values["ShortItemName"] = listItemInfo.DisplayName;
							values["FileUrl"] = "";
							values["FilePath"] = "";
							values["FileName"] = "";
							values["DirectoryName"] = "";
							values["DisplayFormUrl"] = "";
							values["EditFormUrl"] = "";
						}
					}
				}
			});

			// Reached only if nothing above threw.
			initialized = true;
		        timer_logger.Debug("Point {1}: {0}", DateTime.Now.Subtract(timerNow), "exit");
			trace_logger.Exiting();
		}

		/// <summary>
		/// Untyped access by key name, used by ComparerWFImpl; runs Initialize like the typed
		/// properties.
		/// </summary>
		public Object this[Object theKey]
		{
     		get
			{
				if (!initialized) Initialize();
				return values[theKey];
			}
		}
		
		#region Implementation of IWorkflowAssignmentDataRow
		public string Context
		{
			get
			{
				if (!initialized) Initialize();
				return (string)values["Context"];
			}
			// Like most setters in this class, assignments are discarded.
			set { }
		}
		public string Context2
		{
			get
			{
				if (!initialized) Initialize();
				return (string)values["Context2"];
			}
			set { }
		}

		public string ContextPath
		{
			get
			{
				if (!initialized) Initialize();
				return (string)values["ContextPath"];
			}
			set { }
		}

		public string ReferenceId
		{
			get
			{
				if (!initialized) Initialize();
				return (string)values["ReferenceId"];
			}
			set { }
		}

		/// <summary>
		/// SiteUrl and FullUrl return the constructor arguments without running Initialize.
		/// </summary>
		public String SiteUrl
		{
			get { return siteUrl; }
			set { }
		}

		public String FullUrl
		{
			get { return fullUrl; }
			set { }
		}

		public String ListName
		{
			get
			{
				if (!initialized) Initialize();
				return (string)values["ListName"];
			}
			set { }
		}

		public String DirectoryName
		{
			get
			{
				if (!initialized) Initialize();
				return (string)values["DirectoryName"];
			}
			set { }
		}

		public String FilePath
		{
			get
			{
				if (!initialized) Initialize();
				return (string)values["FilePath"];
			}
			set { }
		}

		public String FileName
		{
			get
			{
				if (!initialized) Initialize();
				return (string)values["FileName"];
			}
			set { }
		}

		public String LongItemName
		{
			get
			{
				if (!initialized) Initialize();
				return (string)values["LongItemName"];
			}
			set { }
		}

		public String ShortItemName
		{
			get
			{
				if (!initialized) Initialize();
				return (string)values["ShortItemName"];
			}
			set { }
		}

		public String FileUrl
		{
			get
			{
				if (!initialized) Initialize();
				return (string)values["FileUrl"];
			}
			set { }
		}

		public String ProcessId
		{
			get
			{
				if (!initialized) Initialize();
				return (string)values["ProcessId"];
			}
			set { }
		}

		public String ProcessName
		{
			get
			{
				if (!initialized) Initialize();
				return (string)values["ProcessName"];
			}
			set { }
		}

		public String AssignmentStatus
		{
			get
			{
				if (!initialized) Initialize();
				return (string)values["AssignmentStatus"];
			}
			set { }
		}

		public String AssignmentStatusCode
		{
			get
			{
				if (!initialized) Initialize();
				return (string)values["AssignmentStatusCode"];
			}
			set { }
		}

		public String AssignmentDisposition
		{
			get
			{
				if (!initialized) Initialize();
				return (string)values["AssignmentDisposition"];
			}
			set { }
		}

		public String AssignmentId
		{
			// Reads the row directly, without Initialize or SafeToString, unlike the other values.
			get { return dataRow["AssignmentId"].ToString(); }
			set { }
		}

		public DateTime CreationDate
		{
			get
			{
				if (!initialized) Initialize();
				// DateTime.MinValue here means the column held no date.
				return (DateTime)values["CreationDate"];
			}
			set { }
		}

		public DateTime DueDate
		{
			get
			{
				if (!initialized) Initialize();
				return (DateTime)values["DueDate"];
			}
			set { }
		}

		public DateTime AssignedDate
		{
			get
			{
				if (!initialized) Initialize();
				return (DateTime)values["AssignedDate"];
			}
			set { }
		}

		public DateTime CompletionDate
		{
			get
			{
				if (!initialized) Initialize();
				return (DateTime)values["CompletionDate"];
			}
			set { }
		}

		public DateTime ReviewDate
		{
			get
			{
				if (!initialized) Initialize();
				return (DateTime)values["ReviewDate"];
			}
			set { }
		}

		public String ActorLoginName
		{
			get
			{
				if (!initialized) Initialize();
				return (string)values["ActorLoginName"];
			}
			set { }
		}

		public String ActorName
		{
			get
			{
				if (!initialized) Initialize();
				return (string)values["ActorName"];
			}
			// The only setter that stores its value; Initialize writes ActorName on every path, so
			// a value set before the first lazy read is overwritten.
			set { values["ActorName"] = value; }
		}

		public String ActorId
		{
			get
			{
				if (!initialized) Initialize();
				// SafeToString because the stored ActorId is either the site user's ID or a
				// string.
				return SVUtility.SafeToString(values["ActorId"]);
			}
			set { }
		}

		public String ActorEmail
		{
			get
			{
				if (!initialized) Initialize();
				return (string)values["ActorEmail"];
			}
			set { }
		}

		public bool ActorFound
		{
			get
			{
				if (!initialized) Initialize();
				return (bool)values["ActorFound"];
			}
			set { }
		}

		public String ActivityName
		{
			get
			{
				if (!initialized) Initialize();
				return (string)values["ActivityName"];
			}
			set { }
		}
		public String ActivityType
		{
			get
			{
				if (!initialized) Initialize();
				return (string)values["ActivityType"];
			}
			set { }
		}

		public String DisplayFormUrl
		{
			get
			{
				if (!initialized) Initialize();
				return (string)values["DisplayFormUrl"];
			}
			set { }
		}

		public String EditFormUrl
		{
			get
			{
				if (!initialized) Initialize();
				return (string)values["EditFormUrl"];
			}
			set { }
		}

		public String AssignmentNote
		{
			get
			{
				if (!initialized) Initialize();
				return (string)values["AssignmentNote"];
			}
			set { }
		}

		public String Originator
		{
			get
			{
				if (!initialized) Initialize();
				return (string)values["Originator"];
			}
			set { }
		}

		public String ProcessDefinitionName
		{
			get
			{
				if (!initialized) Initialize();
				return (string)values["ProcessDefinitionName"];
			}
			set { }
		}

		public String EstimatedDuration
		{
			get
			{
				if (!initialized) Initialize();
				return (string)values["EstimatedDuration"];
			}
			set { }
		}

		public bool IsValidItem
		{
			get
			{
				if (!initialized) Initialize();
				// Initialize first, since validItem changes only during it.
				return validItem;
			}
			set { }
		}

		public String SwimLane
		{
			get
			{
				if (!initialized) Initialize();
				return (string)values["SwimLane"];
			}
			set { }
		}

		#endregion

		#region IWorkflowAssignmentDataRow Members

		/// <summary>
		/// Returns the wrapped row without running Initialize.
		/// </summary>
		public DataRow Row
		{
			get
			{
				return this.dataRow;
			}
		}

		#endregion
		public bool IsBulkApproval
		{
			get
			{
				if (!initialized) Initialize();
				// From the AllowBulkApproval column; read-only.
				return (bool)values["AllowBulkApproval"];
			}
		}

 	}//END class

	/// <summary>
	/// Orders IKeyedCollection rows by the value stored under the column enum's name, reversing for
	/// descending.
	/// </summary>
	internal class ComparerWFImpl : IComparer
	{
		private WorkflowConstants.Column orderBy;
		private WorkflowConstants.OrderDirection orderDirection;
		internal ComparerWFImpl(WorkflowConstants.Column theOrderBy, WorkflowConstants.OrderDirection theOrderDirection)
		{
			orderBy = theOrderBy;
			orderDirection = theOrderDirection;
		}
	  
	    public int Compare(Object x, Object y)
	    {
			int result = 0;
			// Both arguments must implement IKeyedCollection, and the chosen column's value must
			// be null or IComparable; null sorts before any value. The column enum's name is used as the key, so enum
			// names must match the keys stored in values.
			IKeyedCollection oFirst = (IKeyedCollection) x;
			IKeyedCollection oSecond = (IKeyedCollection) y;
			IComparable fieldToCompareFirst = (IComparable) oFirst[orderBy.ToString()];
			IComparable fieldToCompareSecond = (IComparable) oSecond[orderBy.ToString()];
			// When both values are DateTime, the order comes from CompletionDate, and AssignedDate
			// on ties, through the typed interfaces, whatever date column was chosen; a row of
			// neither interface leaves the result 0. Any other pair, including one with a null,
			// uses Comparer.Default.
			if (fieldToCompareFirst != null && fieldToCompareSecond != null && fieldToCompareFirst.GetType().Equals(typeof(DateTime)) && fieldToCompareSecond.GetType().Equals(typeof(DateTime)))
			{
				if (oFirst is IWorkflowAssignmentDataRow)
				{
					result = DateTimeComparer((IWorkflowAssignmentDataRow) oFirst, (IWorkflowAssignmentDataRow) oSecond);
				}
				else if (oFirst is IWorkflowProcessDataRow)
				{
					result = DateTimeComparer((IWorkflowProcessDataRow) oFirst, (IWorkflowProcessDataRow) oSecond);
				}
			}
			else 
			{
				result = Comparer.Default.Compare(fieldToCompareFirst, fieldToCompareSecond);
			}					
			// Any direction other than Ascending negates the result.
			return result * (orderDirection == WorkflowConstants.OrderDirection.Ascending ? 1 : -1);
	    }
	    
		 
		/// <summary>
		/// MinValue means no completion date, so it becomes MaxValue and open assignments sort
		/// after completed ones in ascending order: completed versus open gives a negative result.
		/// Equal completion dates fall back to AssignedDate, compared raw without the remap.
		/// </summary>
		private int DateTimeComparer(IWorkflowAssignmentDataRow oFirst, IWorkflowAssignmentDataRow oSecond)
		{
			DateTime fieldObj1 = oFirst.CompletionDate;
			DateTime fieldObj2 = oSecond.CompletionDate;
			
			if (fieldObj1 == DateTime.MinValue)
				fieldObj1 = DateTime.MaxValue;
			if (fieldObj2 == DateTime.MinValue)
				fieldObj2 = DateTime.MaxValue;
			
			if (!fieldObj1.Equals(fieldObj2))
				return fieldObj1.CompareTo(fieldObj2);
			else
			{
				DateTime fieldObjAssignedDate1 = oFirst.AssignedDate;
				if (!fieldObjAssignedDate1.Equals(oSecond.AssignedDate))
					return oFirst.AssignedDate.CompareTo(oSecond.AssignedDate);
				else
					return fieldObj1.CompareTo(fieldObj2);
			}
					
		}
		
		/// <summary>
		/// Same MinValue-to-MaxValue remap for process rows, ordering by CompletionDate alone;
		/// equal dates give 0.
		/// </summary>
		private int DateTimeComparer(IWorkflowProcessDataRow oFirst, IWorkflowProcessDataRow oSecond)
		{
			DateTime fieldObj1 = oFirst.CompletionDate;
			DateTime fieldObj2 = oSecond.CompletionDate;
			
			if (fieldObj1 == DateTime.MinValue)
				fieldObj1 = DateTime.MaxValue;
			if (fieldObj2 == DateTime.MinValue)
				fieldObj2 = DateTime.MaxValue;
			
			if (!fieldObj1.Equals(fieldObj2))
				return fieldObj1.CompareTo(fieldObj2);
			else
			{
				return fieldObj1.CompareTo(fieldObj2);
			}
		}
	}
}

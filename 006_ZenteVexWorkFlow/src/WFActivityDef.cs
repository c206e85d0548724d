/*
 * Holds the stored definition of one workflow step and moves it between this object and the
 * WFACTDEF table, with its managed attribute names kept in WFMANAGEDATTR. store inserts a new row
 * when the ID is still -1 and reads the new ID back, or updates an existing row; it then replaces
 * the attribute rows. query runs caller-supplied SQL text, builds one object per row through
 * loadAttributes and then attaches attributes to all of them with one further query. Both work on
 * the connection and transaction carried by the WFContext. isASyncAllowed consults plugin
 * descriptions, and createInstance turns the definition into a WFAssignment for a running process.
 */
using System;
using System.Collections;
using System.Data.SqlClient;
using System.Reflection;
using System.IO;
using System.Resources;
using ZenteVex.SVCore;

namespace ZenteVex.WorkFlow
{
	/// <summary>
	/// WFActivityDef - A WFActivityDef represents a WFAssignments type.  For example there may be three
	/// Judges associated with a particular WFProcessDef.  Each Judge represents an activity or WFActivityDef withId activity
	/// title, description and duration information.
	/// </summary>
	
	public class WFActivityDef 
	{
		/// <summary>
		/// Three loggers named after the declaring type. The plain one carries debug and error
		/// output, and the "Trace." and "Timer." prefixes give separate logger names that can be
		/// configured apart from it.
		/// </summary>
		static private SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		static private SVLogger trace_logger = SVLogManager.GetLogger("Trace."+MethodBase.GetCurrentMethod().DeclaringType.ToString());
		static private SVLogger timer_logger = SVLogManager.GetLogger("Timer."+MethodBase.GetCurrentMethod().DeclaringType.ToString());
		/// <summary>
		/// Resource strings for messages; isASyncAllowed formats its plugin-not-found text from
		/// here, with the plugin name as argument {0}.
		/// </summary>
		static private ResourceManager rm = new ResourceManager("ZenteVex.WorkFlow.WorkFlowDef", Assembly.GetExecutingAssembly());

		const String ACTIVITY_INSERT =  "insert into WFACTDEF " +
		"(Name, Description, PROCID, InternalTag, " +
		"Performer, Duration, Type, isApproval, " +
		"isTeam, LoopType, BlockID, Condition, " +
		"ApprovalType, VoteCount, Reminder, NotificationMessage, " +
		"Disposition, PluginName, PluginAssembly, PluginClass, " +
		"PluginMode, PluginArgs, AllowReassign, AllowAddTeam, " +
		"FormView, HiddenFieldType, HiddenFields, AllowReplace, DefaultPeriod, SendDelay, " +
		"RequireReview, CommentRequirement, SetParms, EMailEnable, HistoryOption, LinkOption, MainPageLinkOption,AssignmentCompletionLinkOption, " +
		"MainPageLinkText, ItemLinkText, AssignmentCompletionLinkText, " +
		"IncludeItem, OverrideDurarion, EmailFormattingType, OverdueReminderFrequency, SendReminderEmail, SendPastDueEmail, " +
		"SendCancellationEmail, SendAssignmentEmail, AllowBulkApproval,SendDefaultApprovalEmail,LinkOrder,OverrideSendDelay, " +
		"FormAttachmentFormat, ItemLevelPermissions, ItemLevelPermissionsType, PastDueEmailCC,ApproveDispText,RejectDispText) " +
		"VALUES " +
		"(@Name, @Description, @PROCID, @InternalTag, " +
		"@Performer, @Duration, @Type, @isApproval, " +
		"@isTeam, @Looptype, @BlockID, @Condition, " +
		"@ApprovalType, @VoteCount,@Reminder, @NotificationMessage, @Disposition, " +
		"@PluginName, @PluginAssembly, @PluginClass, " +
		"@PluginMode, @PluginArgs, @AllowReassign, @AllowAddTeam, " +
		"@FormView, @HiddenFieldType, @HiddenFields, @AllowReplacement, @DefaultPeriod, @SendDelay, " +
		"@RequireReview, @CommentRequirement, @SetParms, @EMailEnable, @HistoryOption, @LinkOption,@MainPageLinkOption, @AssignmentCompletionLinkOption, " +
		"@MainPageLinkText, @ItemLinkText, @AssignmentCompletionLinkText, " +
		"@IncludeItem, @OverrideDurarion, @EMailFormattingType, @OverdueReminderFrequency, @SendReminderEmail, @SendPastDueEmail, " +
		"@SendCancellationEmail, @SendAssignmentEmail, @AllowBulkApproval,@SendDefaultApprovalEmail,@LinkOrder,@OverrideSendDelay," +
		"@FormAttachmentFormat, @ItemLevelPermissions, @ItemLevelPermissionsType, @PastDueEmailCC,@ApproveDispText, @RejectDispText) ";
	
		/// <summary>
		/// Update text for an existing step. It ends with "Where ID=" because store appends the
		/// numeric ID directly. Only the columns listed here are written; the other parameters that
		/// store binds go unreferenced on this path, so those columns of an existing row are left
		/// as they were.
		/// </summary>
		const String ACTIVITY_UPDATE = "update WFACTDEF " +
			"Set Name = @Name, Description = @Description, " +
			" isApproval = @isApproval, isTeam = @isTeam, " +
			"Type = @Type, Performer = @Performer, ApproveDispText = @ApproveDispText, RejectDispText = @RejectDispText, Duration = @Duration, " +
			"InternalTag = @InternalTag, SendDelay = @SendDelay, " +
			"HiddenFields = @HiddenFields, HiddenFieldType = @HiddenFieldType " +
			"Where ID=";

		private String _name;
		/// <summary>
		/// -1 marks a definition that has no row yet. store tests for exactly this value to choose
		/// insert over update, then replaces it with the ID read back after the insert.
		/// </summary>
		private long _id = -1;
		/// <summary>
		/// ID of the owning process definition; written to PROCID and also used in the lookup that
		/// recovers a new row's ID.
		/// </summary>
		private long _procDefId = -1;
		private int _internalTag = 0;
		private String _description = "";
		private int _duration = 1;
		private WFActivityType _type = WFActivityType.Activity;
		/// <summary>
		/// -1 until set; createInstance copies it onto each WFAssignment.
		/// </summary>
		private int _blockID = -1;
		private String _performer = "";
		private int _reminder = 0;
		private String _condition = "";
		/// <summary>
		/// Names stored as WFMANAGEDATTR rows keyed by this step's ID; getManagedAttributes fills
		/// the list after a query and store writes it back.
		/// </summary>
		private ArrayList _managedAttributes = new ArrayList();
		private String _notificationMessage = "";
		private Boolean _teamActivity = false;
		private Boolean _approvalActivity = false;
		private Boolean _emailApproval = false;
		private WFEmailFormattingType _emailFormattingType = WFEmailFormattingType.Html;
		private Boolean _includeItem = false;
		private LoopType _loopType = LoopType.None;
		private DispositionType _disposition = DispositionType.Completed;
		private ApprovalType _approvalType = ApprovalType.Unanimous;
		/// <summary>
		/// Defaults to 100 and is stored in VoteCount next to the approval type.
		/// </summary>
		private int _voteCount = 100;
	

		private String _pluginName = "";
		private String _pluginAssembly = "";
		private String _pluginClass = "";
		/// <summary>
		/// True by default and written as PluginMode 1. Any positive value reads back as true, and
		/// a NULL PluginMode leaves this default in place.
		/// </summary>
		private	Boolean _pluginSync = true;
		private String _pluginArgs = "";
		private String _formView = "";
		private String _hiddenFields = "";
		private WFHiddenFieldType _hiddenFieldType = WFHiddenFieldType.None;
		private Boolean _allowReassignment = true;
		private Boolean _allowTeamAddition = true;
		private Boolean _allowReplacement = false;
		private Boolean _allowBulkApproval = false;
		private Boolean _requireReview = false;
		private Boolean _mainPageLinkOption = true;
		private Boolean _assignmentCompletionLinkOption = false;
		private Boolean _linkOption = false;
		private Boolean _historyOption = true;
		private String _setParms = "";
		private WFCommentType _commentRequirement = WFCommentType.None;
		private String _mainPageLinkText = "";
		private String _itemLinkText = "";
		private String _assignmentCompletionLinkText = "";
		private int _defaultPeriod = 0;
		private int _sendDelay = 0;
		/// <summary>
		/// Kept as text, unlike _duration and _sendDelay; store writes null as an empty string.
		/// </summary>
		private String _overrideDuration = "";
		private String _overrideSendDelay = "";
		private int _overdueReminderFrequency = 0;
		
		//boolean values for whether a specific email should be sent
		//default to true for emails we wish to send
		private bool _sendReminderEmail = true;
		private bool _sendPastDueEmail = true;
		private bool _sendCancellationEmail = true;
		private bool _sendAssignmentEmail = true;
		private bool _sendDefaultApprovalEmail = true;
		private WFLinkOrder _linkOrder = WFLinkOrder.MainItemAssignment;
		private String _formAttachmentFormat = "";

		private String _itemLevelPermissions = "";
		/// <summary>
		/// Has no initializer, so a new object starts with the enum's zero value until it is set or
		/// loaded.
		/// </summary>
		private WFItemLevelPermissionsType _itemLevelPermissionsType;
		private String _pastDueEmailCC="";
		private string _approveDispositionText = "";
		private string _rejectDispositionText = "";
		
		/*
		 *  The constructor creates a WFActivityDef object with default values.
		 *
		 *  It sets id and processId to -1 (i.e. invalid)
		 */

		public WFActivityDef()
		{
			// Repeats the field initializers. A new object therefore has no database row (ID -1)
			// and no process, a duration of 1, and unanimous approval with 100 votes until setters
			// or loadAttributes change them.
			_id = -1;
			_procDefId = -1;
			//The following are default initializations

			_duration = 1;
			_reminder = 0;
			_type = WFActivityType.Activity;
			_teamActivity = false;
			_approvalActivity = false;
			_description = "";
			_performer = "";
			_blockID = -1;
			_loopType = LoopType.None;
			_disposition = DispositionType.Completed;
			_approvalType = ApprovalType.Unanimous;
			_voteCount = 100;
			_overrideDuration = "";
			_overrideSendDelay = "";
		}

		/// <summary>
		/// Builds a one-line summary of the identifying fields for debug logs, for example "ID: 12,
		/// Name: Review, Duration: 3, ...". Null strings are written as nothing.
		/// </summary>
		public override string ToString()
		{
			StringWriter buff = new StringWriter();
			buff.Write("ID: ");
			buff.Write(_id);
			buff.Write(", Name: ");
			buff.Write(_name);
			buff.Write(", Duration: ");
			buff.Write(_duration);
			buff.Write(", Performer: ");
			buff.Write(_performer);
			buff.Write(", Form View: ");
			buff.Write(_formView);
			buff.Write(", Tag: ");
			buff.Write(_internalTag);
			buff.Write(", Type: ");
			buff.Write(_type);
			buff.Write(", Override Duration: ");
			buff.Write(_overrideDuration);
			buff.Write(", Override Send Delay: ");
			buff.Write(_overrideSendDelay);
			// Closing the writer does not discard its buffer, so ToString still returns the text
			// written.
			buff.Close();
			return buff.ToString();
		}

 
		/// <summary>
		/// Writes this definition inside the context's transaction. One parameterised command
		/// serves either the insert or the update, chosen by whether the ID is still -1. After an
		/// insert the new ID is read back, and a non-empty managed attribute list then replaces the
		/// stored attribute rows. Any failure is logged and rethrown as a WFException wrapping the
		/// original, which leaves commit or rollback to whoever owns the transaction.
		/// </summary>
		public void store(WFContext context)
		{
			trace_logger.Entering();
			SqlCommand command = null;
			SqlConnection conn = null;
			string sb = ACTIVITY_INSERT;
			// Built before the branch, so for a new object it reads "Where ID=-1"; it is only used
			// when the ID is already set.
			String ub = ACTIVITY_UPDATE+getId(); 
			conn = context.getConn();
	
			try
			{
				if(getId() == -1)
				{
					command = new SqlCommand(sb,conn);	
				}
				else
				{
					command = new SqlCommand(ub,conn);
				}
				
				// The command joins the context's transaction. SqlClient rejects commands on a
				// connection with a pending local transaction unless they are enlisted in it.
				command.Transaction = context.getTransaction();

				if (logger.IsDebugEnabled)
				{
					logger.Debug("Name: {0}",_name);
				}
				// All parameters are bound on both paths; the update text uses only the ones it
				// names.
				command.Parameters.Add("@Name",_name);
				command.Parameters.Add("@Description",_description);
				command.Parameters.Add("@PROCID",_procDefId);
				command.Parameters.Add("@Type",_type);
				command.Parameters.Add("@Duration",_duration);
				command.Parameters.Add("@Performer",_performer);
				command.Parameters.Add("@InternalTag",_internalTag);
				command.Parameters.Add("@LoopType",_loopType);
				command.Parameters.Add("@Condition",_condition);
				command.Parameters.Add("@BlockID",_blockID);
				command.Parameters.Add("@ApprovalType",_approvalType);
				command.Parameters.Add("@VoteCount",_voteCount);
				command.Parameters.Add("@Reminder",_reminder);
				command.Parameters.Add("@NotificationMessage",_notificationMessage);
				command.Parameters.Add("@Disposition",_disposition);
				command.Parameters.Add("@PluginName",_pluginName);
				command.Parameters.Add("@PluginAssembly",_pluginAssembly);
				command.Parameters.Add("@PluginArgs",_pluginArgs);
				command.Parameters.Add("@PluginClass",_pluginClass);
				command.Parameters.Add("@SetParms",_setParms);
				// Null strings become empty strings because a parameter whose value is a null
				// reference counts as not supplied, and SqlClient then fails the command.
				command.Parameters.Add("@FormView", _formView == null?"":_formView);
				command.Parameters.Add("@HiddenFields", _hiddenFields == null?"":_hiddenFields);
				command.Parameters.Add("@HiddenFieldType", (int)_hiddenFieldType);
				command.Parameters.Add("@MainPageLinkText",_mainPageLinkText == null?"":_mainPageLinkText);
				command.Parameters.Add("@ItemLinkText",_itemLinkText == null?"":_itemLinkText);
				command.Parameters.Add("@OverrideDurarion",_overrideDuration == null ? "" : _overrideDuration);
				command.Parameters.Add("@OverrideSendDelay",_overrideSendDelay == null ? "" : _overrideSendDelay);
				command.Parameters.Add("@AssignmentCompletionLinkText",_assignmentCompletionLinkText == null?"":_assignmentCompletionLinkText);
				command.Parameters.Add("@ApproveDispText",_approveDispositionText == null?"":_approveDispositionText);
				command.Parameters.Add("@RejectDispText",_rejectDispositionText == null?"":_rejectDispositionText);

				// Booleans are stored as the integers 1 or 0; loadAttributes turns them back with
				// a greater-than-zero test.
				if (_approvalActivity)
					command.Parameters.Add("@isApproval", 1);
				else
					command.Parameters.Add("@isApproval",Int32.Parse("0"));

				if (_teamActivity )
					command.Parameters.Add("@isTeam",1);
				else
					command.Parameters.Add("@isTeam",Int32.Parse("0"));

				if (_pluginSync )
					command.Parameters.Add("@PluginMode",1);
				else
					command.Parameters.Add("@PluginMode",Int32.Parse("0"));

				if (_allowReassignment)
					command.Parameters.Add("@AllowReassign", 1);
				else
					command.Parameters.Add("@AllowReassign",Int32.Parse("0"));

				if (_allowReplacement)
					command.Parameters.Add("@AllowReplacement", 1);
				else
					command.Parameters.Add("@AllowReplacement",Int32.Parse("0"));

				if(_allowBulkApproval)
					command.Parameters.Add("@AllowBulkApproval", 1);
				else
					command.Parameters.Add("@AllowBulkApproval",Int32.Parse("0"));

				if (_linkOption)
					command.Parameters.Add("@LinkOption", 1);
				else
					command.Parameters.Add("@LinkOption",Int32.Parse("0"));

				if (_mainPageLinkOption)
					command.Parameters.Add("@MainPageLinkOption", 1);
				else
					command.Parameters.Add("@MainPageLinkOption",Int32.Parse("0"));

				if (_assignmentCompletionLinkOption)
					command.Parameters.Add("@AssignmentCompletionLinkOption", 1);
				else
					command.Parameters.Add("@AssignmentCompletionLinkOption",Int32.Parse("0"));

				if (_historyOption)
					command.Parameters.Add("@HistoryOption", 1);
				else
					command.Parameters.Add("@HistoryOption",Int32.Parse("0"));

				if (_requireReview)
					command.Parameters.Add("@RequireReview", 1);
				else
					command.Parameters.Add("@RequireReview",Int32.Parse("0"));
				
				if(_allowTeamAddition)
					command.Parameters.Add("@AllowAddTeam",1);
				else
					command.Parameters.Add("@AllowAddTeam",Int32.Parse("0"));

				if(_sendReminderEmail)
					command.Parameters.Add("@SendReminderEmail", 1);
				else
					command.Parameters.Add("@SendReminderEmail", Int32.Parse("0"));
				
				if(_sendDefaultApprovalEmail)
					command.Parameters.Add("@SendDefaultApprovalEmail", 1);
				else
					command.Parameters.Add("@SendDefaultApprovalEmail", Int32.Parse("0"));
				if(_sendPastDueEmail)
					command.Parameters.Add("@SendPastDueEmail", 1);
				else
					command.Parameters.Add("@SendPastDueEmail", Int32.Parse("0"));

				if(_sendCancellationEmail)
					command.Parameters.Add("@SendCancellationEmail", 1);
				else
					command.Parameters.Add("@SendCancellationEmail", Int32.Parse("0"));
				 
				if(_sendAssignmentEmail)
					command.Parameters.Add("@SendAssignmentEmail", 1);
				else
					command.Parameters.Add("@SendAssignmentEmail", Int32.Parse("0"));

				// The email approval flag is stored in the EMailEnable column.
				if (isEMailApprovalEnabled())
					command.Parameters.Add("@EMailEnable",1);
				else
					command.Parameters.Add("@EMailEnable",Int32.Parse("0"));

				if (isIncludeItem())
					command.Parameters.Add("@IncludeItem",1);
				else
					command.Parameters.Add("@IncludeItem",Int32.Parse("0"));
				
				// Enums go in as their numeric values. loadAttributes reads CommentRequirement,
				// LinkOrder, ItemLevelPermissionsType and HiddenFieldType back with GetInt16,
				// which only accepts smallint columns.
				command.Parameters.Add("@EmailFormattingType", (int)_emailFormattingType);
				command.Parameters.Add("@DefaultPeriod",_defaultPeriod);
				command.Parameters.Add("@SendDelay",_sendDelay);
				command.Parameters.Add("@CommentRequirement",_commentRequirement);
				command.Parameters.Add("@LinkOrder",_linkOrder);
				command.Parameters.Add("@ItemLevelPermissionsType",_itemLevelPermissionsType);
				command.Parameters.Add("@OverdueReminderFrequency",_overdueReminderFrequency);
				command.Parameters.Add("@FormAttachmentFormat",_formAttachmentFormat==null?"":_formAttachmentFormat);
				command.Parameters.Add("@ItemLevelPermissions", _itemLevelPermissions == null?"":_itemLevelPermissions);
				command.Parameters.Add("@PastDueEmailCC", _pastDueEmailCC == null ? "":_pastDueEmailCC);

				
				// Runs the insert or update. For an update, an ID that matches no row changes
				// nothing and raises no error.
				command.ExecuteNonQuery();

				// A new row's ID is recovered by selecting rows that match name, type, process,
				// tag and duration, reusing the parameters already bound to this command.
				if(getId() == -1)
				{
					string selectId = "select * from WFACTDEF where Name=@Name AND Type = @Type AND PROCID = @PROCID AND InternalTag = @InternalTag AND Duration = @Duration  ";
					command.CommandText = selectId;
					SqlDataReader results = command.ExecuteReader();
					try {
						// Each matching row overwrites the ID. If another step in the same process
						// has the same five values, the ID kept is that of whichever row is read
						// last.
						while(results.Read())
						{
							int idCol = results.GetOrdinal("ID");
							setId(results.GetInt64(idCol));
						}
					}
					finally {
						results.Close();
					}
				}

				// Handle the case where there are managed attributes
				//
				if (_managedAttributes.Count > 0)
				{
					// This block runs only when attributes are present, so an empty list leaves
					// the stored rows for this step unchanged.
					String insert = "insert into WFMANAGEDATTR "
						+ "(Attribute, ActivityID) "
						+"VALUES"
						+"(@Attribute, @ActivityID)";
					
					// Rows already stored for this step are removed first, so the list below
					// replaces them rather than adding to them.
					SqlCommand deleteCommand = new SqlCommand("delete from WFMANAGEDATTR where ActivityID=@ActivityID",conn);
					deleteCommand.Transaction = context.getTransaction();
					deleteCommand.Parameters.Add("@ActivityID",getId());
					deleteCommand.ExecuteNonQuery();

					// One insert command is prepared and rebound for each name. Every name becomes
					// its own row, so duplicate names in the list produce duplicate rows.
					command = new SqlCommand(insert,conn);	
					command.Transaction = context.getTransaction();
					command.Parameters.Add("@Attribute",""); 
					command.Parameters.Add("@ActivityID",getId()); 
									
					foreach(String attributeName in _managedAttributes)
					{
						command.Parameters["@Attribute"].Value = attributeName;
						command.Parameters["@ActivityID"].Value = getId();
						command.ExecuteNonQuery();
					} // foreach attribute
					
				} // end if attributes > 0
				
			} 
			catch(Exception e)
			{
				// Logs the full exception text, then wraps it; callers see a WFException with the
				// original as its inner exception.
				logger.Error("Exception thrown: {0}",e.ToString());
				throw new WFException("WF - Exception WFActivityDef Store",e);
			}
		
			trace_logger.Entering();
		} // end store

		/// <summary>
		/// Runs the caller's SQL text as given, turns each row into a WFActivityDef and then
		/// attaches managed attributes to all of them. The text must return every column
		/// loadAttributes reads, for instance all WFACTDEF columns. Returns an empty array when no
		/// rows match.
		/// </summary>
		static public Object[] query(WFContext context, String exp)
		{
			trace_logger.Entering();
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Query: {0}",exp);
			}
			SqlConnection conn = context.getConn();
			ArrayList list = new ArrayList();
			SqlCommand command = new SqlCommand(exp,conn);

			// The context's transaction, when there is one, is attached so that rows written
			// earlier in it are visible to this read.
			if(context.getTransaction()!=null)
			{
				command.Transaction = context.getTransaction();
			}
			SqlDataReader reader = command.ExecuteReader();

			while(reader.Read())
			{
				WFActivityDef a = new WFActivityDef();
				a.loadAttributes(reader);
				if (logger.IsDebugEnabled)
				{
					logger.Debug("Loaded Activity Def: {0}",a);
				}
				list.Add(a);
			} // while loading from the query

			// The reader has to be closed before getManagedAttributes runs another command on the
			// same connection. SqlClient allows only one open reader per connection unless
			// multiple active result sets are enabled.
			reader.Close();

			// Go through and get the managed attributes if any
			//
			getManagedAttributes(context,list);
			
			trace_logger.Exiting();
			return list.ToArray();
		} // query returning list of process defs

		/// <summary>
		/// Loads the attribute names for every object in theList with one IN query. For example,
		/// objects with IDs 4, 7 and 9 give the text "4,7,9" and the clause "ActivityID in
		/// (4,7,9)". Each returned row is routed back to its object through a table keyed by ID,
		/// and the name is appended to that object's existing list.
		/// </summary>
		static private void getManagedAttributes(WFContext context, ArrayList theList)
		{
			trace_logger.Entering();
			SqlConnection conn = context.getConn();
			StringWriter idlist = new StringWriter();

			// iterate over the aray list to build the ID string for 
			// a query
			bool first = true;
			// Keys are boxed long IDs, which match the GetInt64 value used for the lookup below.
			// If two objects share an ID, the later one replaces the earlier and receives all its
			// attributes.
			Hashtable hashedList = new Hashtable();
			foreach(WFActivityDef a in theList)
			{
				if (!first)
				{
					idlist.Write(",");
				}
				first = false;
				idlist.Write(a.getId());
				hashedList[a.getId()] = a;
			} // build the ID for activities

			idlist.Close();

			// if there are any activities to query, then build the select statement
			// and get the attributes 
			//
			if (idlist.ToString().Length > 0)
			{

				// Reached only when theList held at least one object. The IDs are numbers written
				// by the loop above and are placed directly into the IN clause.
				String select = String.Format("select [Attribute],[ActivityID] from WFMANAGEDATTR where ActivityID in ({0})",
					idlist.ToString());

				SqlCommand command = new SqlCommand(select,conn);

				if (context.getTransaction() != null)
				{
					command.Transaction = context.getTransaction();
				}

				SqlDataReader reader = command.ExecuteReader();
				while(reader.Read())
				{
					int columnIndex = reader.GetOrdinal("Attribute") ;
					String attributeName = reader.GetString(columnIndex);

					// Save off the activity Id so that we can do a lookup and add 
					// the attribute to the object map.
					//
					columnIndex = reader.GetOrdinal("ActivityID") ;
					long activityId = reader.GetInt64(columnIndex);

					// Every ActivityID returned was in the IN list, so the table holds an object
					// for it.
					WFActivityDef act = (WFActivityDef)hashedList[activityId];
					act.addManagedAttribute(attributeName);

				} // while more rows
				
				reader.Close();

			} // if activities not empty (no need to query otherwise)
			
			trace_logger.Exiting();
		} //  getManagedAttributes

		/// <summary>
		/// Copies one WFACTDEF row into this object, reading each column by name. Columns checked
		/// with IsDBNull keep the field default when they are NULL; the rest are read directly, and
		/// a NULL in them throws. Integer flags become true for any value above zero, and enum
		/// columns are cast from their stored numbers without range checks.
		/// </summary>
		private void  loadAttributes(SqlDataReader myReader)
		{
			int columnIndex =0;

			columnIndex = myReader.GetOrdinal("ID");
			setId(myReader.GetInt64(columnIndex));

			columnIndex = myReader.GetOrdinal("Name");
			setName(myReader.GetString(columnIndex));

			columnIndex = myReader.GetOrdinal("Performer");
			if (!myReader.IsDBNull(columnIndex)) 
			{
				setPerformer(myReader.GetString(columnIndex));
			}

			columnIndex = myReader.GetOrdinal("PROCID");
			setProcDefId(myReader.GetInt64(columnIndex));

			columnIndex = myReader.GetOrdinal("InternalTag");
			setInternalTag(myReader.GetInt32(columnIndex));
		
			columnIndex = myReader.GetOrdinal("Description");
			if (!myReader.IsDBNull(columnIndex)) 
			{
				setDesc(myReader.GetString(columnIndex));
			}
		
			columnIndex = myReader.GetOrdinal("Duration");
			setDuration(myReader.GetInt32(columnIndex));
			
			columnIndex = myReader.GetOrdinal("Reminder");
			setReminder(myReader.GetInt32(columnIndex));

			columnIndex = myReader.GetOrdinal("Type");
			setType((WFActivityType)myReader.GetInt32(columnIndex));

			columnIndex = myReader.GetOrdinal("LoopType");
			setLoopType((LoopType)myReader.GetInt32(columnIndex));

			columnIndex = myReader.GetOrdinal("BlockID");
			setBlockID(myReader.GetInt32(columnIndex));

			columnIndex = myReader.GetOrdinal("VoteCount");
			setVoteCount(myReader.GetInt32(columnIndex));

			columnIndex = myReader.GetOrdinal("ApprovalType");
			setApprovalType((ApprovalType)myReader.GetInt32(columnIndex));
		
			columnIndex = myReader.GetOrdinal("Disposition");
			setDisposition((DispositionType)myReader.GetInt32(columnIndex));
			
			columnIndex = myReader.GetOrdinal("Condition");
			// Read without a NULL check, so the Condition column must hold a value in every row
			// read.
			setCondition(myReader.GetString(columnIndex));

			columnIndex = myReader.GetOrdinal("NotificationMessage");
			if (!myReader.IsDBNull(columnIndex)) 
			{
				setNotification(myReader.GetString(columnIndex));
			}

			columnIndex = myReader.GetOrdinal("isApproval");
			// Only ever sets true. query always passes a freshly constructed object, and that
			// object already starts with false.
			if ((myReader.GetInt32(columnIndex)) > 0)
			{
				setApprovalActivity(true);
			}

			columnIndex = myReader.GetOrdinal("isTeam");
			if ((myReader.GetInt32(columnIndex)) > 0)
			{
				setTeamActivity(true);
			}	
			
			//load the plugin name
			columnIndex = myReader.GetOrdinal("PluginName");
			if(!myReader.IsDBNull(columnIndex))
				setPlugInName(myReader.GetString(columnIndex));

			//load the plugin assembly
			columnIndex = myReader.GetOrdinal("PluginAssembly");
			if(!myReader.IsDBNull(columnIndex))
				setPlugInAssembly(myReader.GetString(columnIndex));
			
			//load the form view
			columnIndex = myReader.GetOrdinal("FormView");
			if(!myReader.IsDBNull(columnIndex))
				setFormView(myReader.GetString(columnIndex));
			 
			//load the hidden fields view
			columnIndex = myReader.GetOrdinal("HiddenFields");
			if(!myReader.IsDBNull(columnIndex))
				setHiddenFields(myReader.GetString(columnIndex));

			//load the plugin class
			columnIndex = myReader.GetOrdinal("PluginClass");
			if(!myReader.IsDBNull(columnIndex))
				setPlugInClass(myReader.GetString(columnIndex));

			//load the plugin argument
			columnIndex = myReader.GetOrdinal("PluginArgs");
			if(!myReader.IsDBNull(columnIndex))
				setPlugInArgs(myReader.GetString(columnIndex));

			columnIndex = myReader.GetOrdinal("OverrideDurarion");
			if (!myReader.IsDBNull(columnIndex))
				setOverrideDuration(myReader.GetString(columnIndex));

			columnIndex = myReader.GetOrdinal("OverrideSendDelay");
			if (!myReader.IsDBNull(columnIndex))
				setOverrideSendDelay(myReader.GetString(columnIndex));

			//load the plugin mode see if the value is set before calling it
			columnIndex = myReader.GetOrdinal("PluginMode");
			// A NULL PluginMode skips both branches and keeps the default of true.
			if(!myReader.IsDBNull(columnIndex))
			{
				if ((myReader.GetInt32(columnIndex)) > 0)
					{
						setPlugInSync(true);
					}
					else
						setPlugInSync(false);
			}


			columnIndex = myReader.GetOrdinal("AllowReassign");
			if ((myReader.GetInt32(columnIndex)) > 0)
				setAllowReassignment(true);
			else
				setAllowReassignment(false);

			columnIndex = myReader.GetOrdinal("LinkOption");
			if ((myReader.GetInt32(columnIndex)) > 0)
				setLinkOption(true);
			else
				setLinkOption(false);

			columnIndex = myReader.GetOrdinal("MainPageLinkOption");
			if ((myReader.GetInt32(columnIndex)) > 0)
				setMainPageLinkOption(true);
			else
				setMainPageLinkOption(false);

			columnIndex = myReader.GetOrdinal("AssignmentCompletionLinkOption");
			if ((myReader.GetInt32(columnIndex)) > 0)
				setAssignmentCompletionLinkOption(true);
			else
				setAssignmentCompletionLinkOption(false);

			columnIndex = myReader.GetOrdinal("HistoryOption");
			if ((myReader.GetInt32(columnIndex)) > 0)
				setHistoryOption(true);
			else
				setHistoryOption(false);

			columnIndex = myReader.GetOrdinal("AllowReplace");
			if ((myReader.GetInt32(columnIndex)) > 0)
				setAllowReplacement(true);
			else
				setAllowReplacement(false);
			
			columnIndex = myReader.GetOrdinal("AllowBulkApproval");
			if ((myReader.GetInt32(columnIndex)) > 0)
				setAllowBulkApproval(true);
			else
				setAllowBulkApproval(false);	
			
			columnIndex = myReader.GetOrdinal("SetParms");
			if(!myReader.IsDBNull(columnIndex))
				setSetParms(myReader.GetString(columnIndex));

			columnIndex = myReader.GetOrdinal("MainPageLinkText");
			if(!myReader.IsDBNull(columnIndex))
				setMainPageLinkText(myReader.GetString(columnIndex));

			columnIndex = myReader.GetOrdinal("ItemLinkText");
			if(!myReader.IsDBNull(columnIndex))
				setItemLinkText(myReader.GetString(columnIndex));

			columnIndex = myReader.GetOrdinal("AssignmentCompletionLinkText");
			if(!myReader.IsDBNull(columnIndex))
				setAssignmentCompletionLinkText(myReader.GetString(columnIndex));

			columnIndex = myReader.GetOrdinal("FormAttachmentFormat");
			if(!myReader.IsDBNull(columnIndex))
				setFormAttachmentFormat(myReader.GetString(columnIndex));


			columnIndex = myReader.GetOrdinal("AllowAddTeam");
			if ((myReader.GetInt32(columnIndex)) > 0)
				setAllowTeamAddition(true);
			else
				setAllowTeamAddition(false);

			columnIndex = myReader.GetOrdinal("RequireReview");
			if ((myReader.GetInt32(columnIndex)) > 0)
				setRequireReview(true);
			else
				setRequireReview(false);
		
			columnIndex = myReader.GetOrdinal("EMailEnable");
			if ((myReader.GetInt32(columnIndex)) > 0)
				setEMailApproval(true);		
			else
				setEMailApproval(false);
		
			columnIndex = myReader.GetOrdinal("IncludeItem");
			if ((myReader.GetInt32(columnIndex)) > 0)
				setIncludeItem(true);
			else
				setIncludeItem(false);
				
			columnIndex = myReader.GetOrdinal("EmailFormattingType");
			int emailFormatting = myReader.GetInt32(columnIndex);
			setEmailFormattingType((WFEmailFormattingType)emailFormatting);

			columnIndex = myReader.GetOrdinal("DefaultPeriod");
			setDefaultPeriod(myReader.GetInt32(columnIndex));

			columnIndex = myReader.GetOrdinal("SendDelay");
			setSendDelay(myReader.GetInt32(columnIndex));

			//load comment requirement
			columnIndex = myReader.GetOrdinal("CommentRequirement");
			// These four columns are read as 16-bit integers and the others as 32-bit, so each
			// getter must match the column's SQL type.
			setCommentRequirement((WFCommentType)myReader.GetInt16(columnIndex));

			//load link order
			columnIndex = myReader.GetOrdinal("LinkOrder");
			setLinkOrder((WFLinkOrder)myReader.GetInt16(columnIndex));

			columnIndex = myReader.GetOrdinal("ItemLevelPermissionsType");
			setItemLevelPermissionsType((WFItemLevelPermissionsType)myReader.GetInt16(columnIndex));

			//hidden fields
			columnIndex = myReader.GetOrdinal("HiddenFieldType");
			setHiddenFieldType((WFHiddenFieldType)myReader.GetInt16(columnIndex));

			//load overdueReminderFrequency
			columnIndex = myReader.GetOrdinal("OverdueReminderFrequency");
			setOverdueReminderFrequency(myReader.GetInt32(columnIndex));
			
			//email boolean values
			columnIndex = myReader.GetOrdinal("SendReminderEmail");
			if ((myReader.GetInt32(columnIndex)) > 0)
				setSendReminderEmail(true);
			else
				setSendReminderEmail(false);

			columnIndex = myReader.GetOrdinal("SendDefaultApprovalEmail");
			if ((myReader.GetInt32(columnIndex)) > 0)
				setSendDefaultApprovalEmail(true);
			else
				setSendDefaultApprovalEmail(false);
			
			columnIndex = myReader.GetOrdinal("SendPastDueEmail");
			if ((myReader.GetInt32(columnIndex)) > 0)
				setSendPastDueEmail(true);
			else
				setSendPastDueEmail(false);
			
			columnIndex = myReader.GetOrdinal("SendCancellationEmail");
			if ((myReader.GetInt32(columnIndex)) > 0)
				setSendCancellationEmail(true);
			else
				setSendCancellationEmail(false);
			
			columnIndex = myReader.GetOrdinal("SendAssignmentEmail");
			if ((myReader.GetInt32(columnIndex)) > 0)
				setSendAssignmentEmail(true);
			else
				setSendAssignmentEmail(false);
			
			columnIndex = myReader.GetOrdinal("ItemLevelPermissions");
			if (!myReader.IsDBNull(columnIndex))
				setItemLevelPermissions(myReader.GetString(columnIndex));

			columnIndex = myReader.GetOrdinal("PastDueEmailCC");
			if (!myReader.IsDBNull(columnIndex))
				setPastDueEmailCC(myReader.GetString(columnIndex));

			columnIndex = myReader.GetOrdinal("ApproveDispText");
			if (!myReader.IsDBNull(columnIndex))
				setApproveDispositionText(myReader.GetString(columnIndex));

			columnIndex = myReader.GetOrdinal("RejectDispText");
			if(!myReader.IsDBNull(columnIndex))
				setRejectDispositionText(myReader.GetString(columnIndex));


		}// loadAttributes

		/// <summary>
		/// Backs the EMailEnable column. setEMailApproval is internal, so only code in this
		/// assembly changes it.
		/// </summary>
		public bool isEMailApprovalEnabled()
		{
			return _emailApproval;
		}

		internal void setEMailApproval(bool flag)
		{
			_emailApproval = flag;
		}

		internal bool isIncludeItem()
		{
			return _includeItem;
		}

		internal void setIncludeItem(bool flag)
		{
			_includeItem = flag;
		}

		public string getItemLevelPermissions()
		{
			return _itemLevelPermissions;
		}

		public void setItemLevelPermissions(string s)
		{
			_itemLevelPermissions = s;
		}

		public string getPastDueEmailCC()
		{
			return _pastDueEmailCC;
		}

		public void setPastDueEmailCC(string s)
		{
			_pastDueEmailCC = s;
		}

		public WFItemLevelPermissionsType getItemLevelPermissionsType()
		{
			return _itemLevelPermissionsType;
		}

		public void setItemLevelPermissionsType(WFItemLevelPermissionsType theType)
		{
			_itemLevelPermissionsType = theType;
		}

		internal WFEmailFormattingType getEmailFormattingType()
		{
			return _emailFormattingType;
		}

		internal string getFormAttachmentFormat()
		{
			return _formAttachmentFormat;
		}

		internal void setFormAttachmentFormat(string s)
		{
			_formAttachmentFormat = s;
		}

		internal void setEmailFormattingType(WFEmailFormattingType theType)
		{
			_emailFormattingType = theType;
		}

		/// <summary>
		/// The override values are plain strings loaded from OverrideDurarion and
		/// OverrideSendDelay; a NULL column leaves the empty-string default.
		/// </summary>
		internal void setOverrideDuration(String val) 
		{_overrideDuration = val; }
		internal void setOverrideSendDelay(String val)
		{_overrideSendDelay = val;}
		internal String getOverrideDuration()
		{return _overrideDuration;}
		internal String getOverrideSendDelay()
		{return _overrideSendDelay;}

		public String getNotification()
		{
			return _notificationMessage;
		}

		public Boolean getAllowReassignment()
		{
			return _allowReassignment;
		}

		public Boolean getAllowReplacement()
		{
			return _allowReplacement;
		}

		public Boolean getAllowBulkApproval()
		{
			return _allowBulkApproval;
		}

		public Boolean getLinkOption()
		{
			return _linkOption;
		}

		public Boolean getMainPageLinkOption()
		{
			return _mainPageLinkOption;
		}

		public Boolean getAssignmentCompletionLinkOption()
		{
			return _assignmentCompletionLinkOption;
		}

		public Boolean getHistoryOption()
		{
			return _historyOption;
		}

		public Boolean getRequireReview()
		{
			return _requireReview;
		}

		public String getHiddenFields()
		{
			return _hiddenFields;
		}

		public WFHiddenFieldType getHiddenFieldType()
		{
			return _hiddenFieldType;
		}

		public WFCommentType getCommentRequirement()
		{
			return _commentRequirement;
		}

		public WFLinkOrder getLinkOrder()
		{
			return _linkOrder;
		}

		public int getDefaultPeriod()
		{
			return _defaultPeriod;
		}

		public int getSendDelay()
		{
			return _sendDelay;
		}

		/*********************
		 * getFormView
		 * 
		 * @returns form view for the activity
		 */
		 public String getFormView()
		 {
			 return _formView;
		 }

		 public void setFormView(String view)
		 {
			 _formView = view;
		 }

		 public void setHiddenFields(String hiddenFields)
		 {
		 	_hiddenFields = hiddenFields;
		 }

		 public void setAllowReassignment(Boolean flag)
		 {
		 	_allowReassignment = flag;
		 }

		 public void setDefaultPeriod(int days)
		 {
		 	_defaultPeriod = days;
		 }

		 public void setSendDelay(int days)
		 {
		 	_sendDelay = days;
		 }

		 public void setAllowReplacement(Boolean flag)
		 {
		 	_allowReplacement = flag;
		 }

		 public void setAllowBulkApproval(Boolean flag)
		 {
		 	_allowBulkApproval = flag;
		 }

		 public void setRequireReview(Boolean flag)
		 {
		 	_requireReview = flag;
		 }

		 public void setLinkOption(Boolean flag)
		 {
		 	_linkOption = flag;
		 }

		 public void setMainPageLinkOption(Boolean flag)
		 {
		 	_mainPageLinkOption = flag;
		 }

		 public void setAssignmentCompletionLinkOption(Boolean flag)
		 {
		 	_assignmentCompletionLinkOption = flag;
		 }

		 public void setHistoryOption(Boolean flag)
		 {
		 	_historyOption = flag;
		 }

		 public void setCommentRequirement(WFCommentType type)
		 {
		 	_commentRequirement = type;
		 }

		 public void setLinkOrder(WFLinkOrder order)
		 {
		 	_linkOrder = order;
		 }

		 public void setHiddenFieldType(WFHiddenFieldType type)
		 {
		 	_hiddenFieldType = type;
		 }

		 public Boolean getAllowTeamAddition()
		 {
		 	return _allowTeamAddition; 
		 }

		 public void setAllowTeamAddition(Boolean flag)
		 {
		 	_allowTeamAddition = flag;
		 }

		 public void setNotification(String message)
		 {
			_notificationMessage = message;
		 }
		 
		 public String getName()
		 {
		 	return _name;
		 }

		 public DispositionType getDisposition()
		 {
		 	return _disposition;
		 }

		 public void setDisposition(DispositionType type)
		 {
		 	_disposition = type;
		 }
		 
		 public String getDesc()
		 {
		 	return _description;
		 }
		 
		 public int getReminder()
		 {
		 	return _reminder;
		 }

		 public void setReminder(int reminder)
		 {
		 	_reminder = reminder;
		 }
		 
		 public int getBlockID()
		 {
		 	return _blockID;
		 }

		 public String getSetParms()
		 {
		 	return _setParms;
		 }

		 public String getMainPageLinkText()
		 {
		 	return _mainPageLinkText;
		 }

		 public void setMainPageLinkText(String s)
		 {
		 	_mainPageLinkText = s;
		 }

		public String getItemLinkText()
		{
			return _itemLinkText;
		}

		 public void setItemLinkText(String s)
		 {
		 	_itemLinkText = s;
		 }

		 public String getAssignmentCompletionLinkText()
		 {
		 	return _assignmentCompletionLinkText;
		 }

		 public void setAssignmentCompletionLinkText(String s)
		 {
		 	_assignmentCompletionLinkText = s;
		 }

		

		 public String getPlugInName()
		 {
		 	return _pluginName;
		 }

		 public String getPlugInArgs()
		 {
		 	return _pluginArgs;
		 }

		 public String getPlugInAssembly()
		 {
		 	return _pluginAssembly;
		 }

		 public String getPlugInClass()
		 {
		 	return _pluginClass;
		 }

		 /// <summary>
		 /// Reports whether an Action step's plugin allows asynchronous running; any other step
		 /// type gets false without anything being read. The description comes from plugindesc.xml
		 /// in the configured PluginDirectory when that file exists. Otherwise it comes from the
		 /// XML the server configuration returns for this plugin name, for the web application
		 /// given by pobjGuid. ASyncAllowed of "true" or "yes", in any letter case, gives true. A
		 /// node without that attribute gives false, and no node at all throws an exception with
		 /// the resource message.
		 /// </summary>
		 public bool isASyncAllowed(Guid pobjGuid)
		 {
			 trace_logger.Entering();
			 bool boolRetVal = false;
			 if(getType() != WFActivityType.Action)
				 return boolRetVal;

			 IGlobalConfiguration globalConfig =GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration();
			 String pluginFolder = globalConfig.GetValue("PluginDirectory");
			 
			 // The path is joined with a forward slash, so a PluginDirectory of C:\Plugins gives
			 // C:\Plugins/plugindesc.xml.
			 String pluginFile = pluginFolder+"/plugindesc.xml";
			 ////Get the plugin name
			 Boolean boolFound = false;
			 String plugName = getPlugInName();
			 System.Xml.XmlNode xmlPluginNode = null;
			 if(System.IO.File.Exists(pluginFile)) 
			 {
				 // The file is opened read-only with shared read access, so other readers can open
				 // it at the same time.
				 System.IO.FileStream xmlFS = new System.IO.FileStream(pluginFile, 
					 System.IO.FileMode.Open,System.IO.FileAccess.Read,System.IO.FileShare.Read);
				 System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
				 // With no resolver set, external DTDs and entities referenced by the document are
				 // not fetched.
				 xmlDoc.XmlResolver = null;
				 xmlDoc.Load(xmlFS);
				 // Selects the Plugin element under PluginRegistry whose Name attribute equals the
				 // plugin name, placed inside single quotes in the XPath text.
				 xmlPluginNode = xmlDoc.SelectSingleNode("/PluginRegistry/Plugin[@Name='"+ plugName + "']");
				 xmlFS.Close();
			 }
			 else
			 {
				 // The default web application GUID is replaced by the one passed in before the
				 // configuration is created, so pobjGuid decides which configuration is read.
				 String webAppGuid = SVCoreUtility.GetDefaultWebAppGuid();
				 //Now get the Xml information from the database and load it into the xml document
				 webAppGuid = pobjGuid.ToString();
				 RaltaFen.DataAccessLayer.WFServerConfiguration mobjWFConfig = new RaltaFen.DataAccessLayer.WFServerConfiguration(webAppGuid);
				 String pluginXML = mobjWFConfig.GetPluginXML(plugName);
				 System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
				 xmlDoc.XmlResolver = null;
				 xmlDoc.LoadXml(pluginXML);
				 // The XML from the database holds one description, so the node is taken as the
				 // top-level Plugin element.
				 xmlPluginNode = xmlDoc.SelectSingleNode("Plugin");
			 }// End if - os file not exists
			 
			 if(xmlPluginNode != null)
			 {
				 if(xmlPluginNode.Attributes["ASyncAllowed"]!=null)
				 {
					 String strASyncAllowed = xmlPluginNode.Attributes["ASyncAllowed"].Value;
					 if(strASyncAllowed != null)
					 {
						 if(strASyncAllowed.ToLower() == "true" || strASyncAllowed.ToLower() == "yes")
							 boolRetVal = true;
					 }
				 }
				 // Found means the node exists, whether or not it carries ASyncAllowed.
				 boolFound = true;
			 }

			 if(!boolFound)
			 {
				 String message = string.Format(rm.GetString("WFActivityDef.PluginNotFound"), plugName);
				 throw new Exception(message);
			 }

			 if (logger.IsDebugEnabled)
			 {
				 logger.Debug("Return: {0}",boolRetVal);
			 }
			 trace_logger.Exiting();
			 return boolRetVal;
		 }

		 /// <summary>
		 /// Mirrors the PluginMode column: true when the stored value is positive or the column is
		 /// NULL.
		 /// </summary>
		 public Boolean getPlugInSync()
		 {
			 return _pluginSync;
		 }

		 public void setApprovalType(ApprovalType type)
		 {
		 	_approvalType = type;
		 }

		 public ApprovalType getApprovalType()
		 {
		 	return _approvalType;
		 }

		/// <summary>
		/// Setter and Getter function for ApproveDispositionText attribute.
		/// </summary>
		 public void setApproveDispositionText(string text)
		 {
		 	_approveDispositionText = text;
		 }

		 public string getApproveDispositionText()
		 {
		 	return _approveDispositionText;
		 }

		/// <summary>
		/// Setter and Getter function for RejectDispositionText attribute.
		/// </summary>
		 public void setRejectDispositionText(string text)
		 {
		 	_rejectDispositionText = text;
		 }

		 public string getRejectDispositionText()
		 {
		 	return _rejectDispositionText;
		 }

		 public int getVoteCount()
		 {
		 	return _voteCount;
		 }

		 public void setVoteCount(int count)
		 {
		 	_voteCount = count;
		 }

		
		/**
		 * Set the value for sending a reminder email
		 */
		public void setSendReminderEmail(bool b)
		{
			_sendReminderEmail = b;
		}

		/**
		 * Get the value that determines if a reminder email is to be sent
		 */
		public bool getSendReminderEmail()
		{
			return _sendReminderEmail;
		}

		/**
		 * Set the email notification for a past due notice
		 */
		public void setSendPastDueEmail(bool b)
		{
			_sendPastDueEmail = b;
		}

		/**
		 * Get the value that determines if an email notification is to be sent for past due notices
		 */
		public bool getSendPastDueEmail()
		{
			return _sendPastDueEmail;
		}

		/**
		 * Set the email notification for a cancellation notice
		 */
		public void setSendCancellationEmail(bool b)
		{
			_sendCancellationEmail = b;
		}

		/**
		 * Get the value that determines if an email notification is to be sent for cancellation notices
		 */
		public bool getSendCancellationEmail()
		{
			return _sendCancellationEmail;
		}

		/**
		 * Set the email notification for a default approval notice
		 */
		public void setSendDefaultApprovalEmail(bool b)
		{
			_sendDefaultApprovalEmail = b;
		}

		/**
		 * Get the value that determines if an email notification is to be sent for default approval notices
		 */
		public bool getSendDefaultApprovalEmail()
		{
			return _sendDefaultApprovalEmail;
		}

		/**
		 * Set the email notification for an assigment notice
		 */
		public void setSendAssignmentEmail(bool b)
		{
			_sendAssignmentEmail = b;
		}

		/**
		 * Get the value that determines if an email notification is to be sent for assignment notices
		 */
		public bool getSendAssignmentEmail()
		{
			return _sendAssignmentEmail;
		}

		 public void setBlockID(int blockID)
		 {
		 	_blockID = blockID;
		 }

		 public void setSetParms(String parms)
		 {
			_setParms = parms;
		 }
		 public String getCondition()
		 {
		 	return _condition;
		 }

		 public void setCondition(String condition)
		 {
		 	_condition = condition;
		 }

		 public void setLoopType(LoopType type)
		 {
		 	_loopType = type;
		 }

		 public LoopType getLooptype()
		 {
		 	return _loopType;
		 }

		 public long getId()
		 {
		 	return _id;
		 }
		 public long getProcDefId()
		 {
		 	return _procDefId;
		 }
		 public int getInternalTag()
		 {
		 	return _internalTag;
		 }

		 public int getOverdueReminderFrequency()
		 {
		 	return _overdueReminderFrequency;
		 }

		 public void setOverdueReminderFrequency(int v)
		 {
		 	_overdueReminderFrequency = v;
		 }

		 public int getDuration()
		 {
		 	return _duration;
		 }
		 public WFActivityType getType()
		 {
		 	return _type;
		 }
		 public bool getTeamActivity()
		 {
		 	return _teamActivity;
		 }
		 public bool getApprovalActivity()
		 {
		 	return _approvalActivity;
		 }
		 public String getPerformer()
		 {
		 	return _performer;
		 }

		 /// <summary>
		 /// Name, type, process ID, internal tag and duration together identify a freshly inserted
		 /// row when store reads its ID back, so all five should be set before the first store.
		 /// </summary>
		 public void setName(String name)
		 {
		 	_name = name;
		 }
		 public void setDesc(String description)
		 {
		 	_description = description;
		 }
		 
		 /// <summary>
		 /// The plugin name is the key isASyncAllowed looks up in the plugin descriptions.
		 /// </summary>
		 public void setPlugInName(String name)
		 {
		 	_pluginName = name;
		 }

		 public void setPlugInAssembly(String name)
		 {
		 	_pluginAssembly = name;
		 }

		 public void setPlugInArgs(String args)
		 {
		 	_pluginArgs = args;
		 }

		 public void setPlugInClass(String name)
		 {
		 	_pluginClass = name;
		 }

		 public void setPlugInSync(Boolean flag)
		 {
		 	_pluginSync = flag;
		 }

		 /// <summary>
		 /// Returns the live list, not a copy. Names added through it are written by the next store
		 /// call, which first removes this step's old attribute rows.
		 /// </summary>
		 public ArrayList getManagedAttributes()
		 {
		 	return _managedAttributes;
		 }

		 /// <summary>
		 /// Keeps the given list object itself, so later changes the caller makes to it show up
		 /// here. A null list makes store fail at its Count check, which surfaces as a WFException.
		 /// </summary>
		 public void setManagedAttributes(ArrayList list)
		 {
		 	_managedAttributes = list;
		 }

		  public void  addManagedAttribute(String name)
		 {
		 	_managedAttributes.Add(name);
		 }


		/// <summary>
		/// Setting the ID back to -1 makes the next store insert a new row instead of updating.
		/// </summary>
		public void setId(long id)
		 {
		   _id = id;
		 }
		 public void setProcDefId(long procId)
		 {
		  _procDefId = procId;
		 }
		 public void setInternalTag(int internalflag)
		 {
		  _internalTag = internalflag;
		 }
		 
		 public void setDuration(int duration)
		 {
		  	_duration = duration;
		 }

		 public void setType(WFActivityType type)
		 {
		   _type = type;
		 }
		 public void setTeamActivity(Boolean teamActivity)
		 {
		  _teamActivity = teamActivity;
		 }
		 public void setApprovalActivity(Boolean approvalActivity)
		 {
		  _approvalActivity = approvalActivity;
		 }
		 public void setPerformer(String performer)
		 {
		  _performer = performer;
		 }
		 
		/// <summary>
		/// Always returns null: the list is created empty, the empty case turns it into null, and
		/// wfDef is not read.
		/// </summary>
		public ArrayList getPreceeding(WFProcessDef wfDef)
		{
			ArrayList list = new ArrayList();

			// No preceeding WFAssignments yet.
			if (list.Count == 0)
			{
				list = null;
			}

			return list;
		}

		 /// <summary>
		 /// Builds a running assignment from this definition for the given process. The internal
		 /// tag, block ID and email formatting are copied, and the process is linked both by ID and
		 /// by reference. svDT goes to the WFAssignment constructor unchanged; every other setting
		 /// stays on this definition.
		 /// </summary>
		 public WFAssignment createInstance(WFProcess container, SVDateTime svDT)
		 {
            WFAssignment newA = new WFAssignment(svDT);
			newA.setInternalTag(this.getInternalTag());
			newA.setProcessId(container.getId());
			newA.setBlockID(this.getBlockID());
			newA.setProcess(container);
		   
			newA.SetEmailFormattingType(this._emailFormattingType);
			return newA;
		 }
	} // end WFActivityDef 
} // end namespace

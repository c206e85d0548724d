/*
 * Loads, saves and runs workflow assignments, each being the row for one activity of one process
 * and one performer. The static query methods build SQL over WFASSIGNMENT, often joined to
 * WFPROCESS and WFPROCDEF. They run it on the context's connection and optional transaction and
 * turn each row into an instance through loadAttributes; store then inserts a new row or updates
 * an existing one, guarded by its TimeStamp. At run time, start acts according to the activity
 * type, and complete records the outcome, follows outgoing transitions and starts the next
 * assignments, which call start again. Loops re-enter through startLoop and endLoop. Setters raise
 * a dirty flag that the query methods and store clear.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;

using System.Reflection;
using System.Resources;
using System.Text;
using System.Text.RegularExpressions;

using ZenteVex.SVCore;
using ZenteVex.WorkFlow;
using ZenteVex.WorkFlow.Eval;

namespace ZenteVex.WorkFlow
{
	/// <summary>
	/// Holds the stored columns of one assignment plus a link to its in-memory process; instances
	/// come from the constructors, the query methods, fetch, or activity definitions.
	/// </summary>
	public class WFAssignment
	{
		/// <summary>
		/// Three loggers share the declaring type name: the plain one carries info, debug and error
		/// messages, the "Trace." one marks Entering/Exiting of methods, and the "Timer." one is
		/// keyed by its own prefix.
		/// </summary>
		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		
		
		/// <summary>
		/// Localized message texts such as WFAssignment.CouldNotInsertRow, WFAssignment.Blocked and
		/// WFAssignment.MissingParticipant are looked up by key from this resource set when
		/// exceptions are built.
		/// </summary>
		private static ResourceManager rm = new ResourceManager("ZenteVex.WorkFlow.WorkFlowDef", Assembly.GetExecutingAssembly());
		
		/// <summary>
		/// -1 means the row has not been inserted yet; store checks for -1 to choose INSERT over
		/// UPDATE and then replaces it with the new identity value.
		/// </summary>
		private long _id = -1;
		private int _blockID;
		
		private WFAssignmentState _status;
		private string _actor;
		private DateTime _assignedDate;
		private DateTime _dueDate;
		private DateTime _completedDate;
		private DateTime _reviewDate;
		private String _note;
		private String _userData;
		
		private int _userId;
		/// <summary>
		/// Copied from the source assignment or loaded from the ProcessId column; it is written by
		/// INSERT but is not part of the UPDATE column list.
		/// </summary>
		private long _processId = -1;
		/// <summary>
		/// Tag of the activity definition this assignment instantiates; nearly every run-time
		/// method looks up the definition through getActivityDef with this tag.
		/// </summary>
		private int _internalTag = -1;
		/// <summary>
		/// The queries treat rows with History = 0 as current, so a nonzero value keeps a row out
		/// of the open-assignment queries.
		/// </summary>
		private int _history;
		/// <summary>
		/// Starts true and is set by almost every setter; the query methods and store set it false,
		/// and complete reports assignments still marked dirty to the workflow listener after an
		/// approval.
		/// </summary>
		private bool _dirty = true;
		private WFProcess _process;
		/// <summary>
		/// Kept as 0 or 1 to match the integer column; setReminderNotified and getReminderNotified
		/// convert to and from bool, and only the value 1 reads as true.
		/// </summary>
		private int _reminderNotified;
		private int _lateNotified;
		/// <summary>
		/// Row version read by loadAttributes and read again after each store; the UPDATE matches
		/// only when the row still has this value, so a row changed elsewhere since loading makes
		/// store throw CouldNotUpdateRow.
		/// </summary>
		private SqlBinary _timestamp;
		private WFEmailFormattingType _emailFormattingType;
		private bool _autoApproved;
		private String _disposition;
		/// <summary>
		/// Used to localize dates in setValues and passed on to every Evaluator, WFEvent and new
		/// WFAssignment created from this instance.
		/// </summary>
		private SVDateTime _svDT;
		
		/// <summary>
		/// Counts how deeply loop iterations nest inside endLoop on this instance; endLoop refuses
		/// to go past 40 levels.
		/// </summary>
		private Stack loopVisitedStack = new Stack();

    /// <summary>
    /// Replacing the value changes later date formatting and what new evaluators, events and copies
    /// created from this instance receive.
    /// </summary>
    public SVDateTime svDT
    {
      get
      {
        return _svDT;
      }
      set
      {
        _svDT = value;
      }
    }

		/// <summary>
		/// Initializes a new instance of the <see cref="T:ZenteVex.WorkFlow.WFAssignment"/> class.
		/// </summary>
		public WFAssignment(SVDateTime svDT)
		{
			_svDT = svDT;
		}
		
		/// <summary>
		/// Initializes a new instance of the <see cref="T:ZenteVex.WorkFlow.WFAssignment"/> class.
		/// </summary>
		/// <param name="source">The source.</param>
		public WFAssignment(WFAssignment source, SVDateTime svDT)
		{
			// The copy takes every business field but not the id, the timestamp or the two
			// notification flags, so it keeps _id = -1 and store will insert it as a new row with
			// both flags 0.
			_processId		= source.getProcessId();
			_internalTag    = source.getInternalTag();
			_blockID		= source.getBlockID();
			_status			= source.getStatus();
			_assignedDate   = source.getAssignedDate();
			_dueDate		= source.getDueDate();
			_completedDate	= source.getCompletedDate();
			_reviewDate		= source.getReviewDate();
			_note			= source.getNote();
			_history		= source.getHistory();
			_process		= source.getProcess();
			_actor			= source.getActor();
			_userData		= source.getUserData();
			_userId			= source.getUserId();
      _emailFormattingType = source.GetEmailFormattingType();
			_autoApproved   = source.getAutoApproved();
			_disposition	= source.getDisposition();
			// Set explicitly so the copy counts as changed, since nothing here has been written to
			// the database yet.
			_dirty			= true;
			_svDT = svDT;
		}
		
		/// <summary>
		/// Converts to string.
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			return "WFAssignment: id=" + _id + ", process id=" + _processId + ", actor=" + _actor + ", status=" + _status + ", assigned date=" + _assignedDate + ", due date=" + _dueDate + ", completed date=" + _completedDate + ", disposition=" + _disposition;
		}
		
		/// <summary>
		/// Queries the by actor.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <param name="theActor">The login id for the performer.</param>
		/// <returns></returns>
		public static object[] QueryAllByActor(WFContext context, string theActor, SVDateTime svDT)
		{
			// Open assignments of one actor across all contexts: status codes 1 or 2, History 0,
			// and only processes whose Inactive flag is 0.
			string theStatement = "select a.* from WFASSIGNMENT a ";
			theStatement += "inner join WFPROCESS p on p.id = a.processid inner join WFPROCDEF d on d.id = p.defid where history = 0 and (a.status = 1 or a.status = 2) and p.Inactive = 0 and a.actor = @Actor";
			Hashtable theArguments = new Hashtable();
			theArguments["@Actor"] = theActor;
			return Query(context, theStatement, theArguments, svDT);
		}

		/// <summary>
		/// Queries the by actor.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <param name="theActor">The login id for the performer.</param>
		/// <returns></returns>
		public static object[] QueryByActor(WFContext context, string theActor, SVDateTime svDT)
		{
			string theStatement = "select a.* from WFASSIGNMENT a ";
			theStatement += "inner join WFPROCESS p on p.id = a.processid inner join WFPROCDEF d on d.id = p.defid where context=@Context and history = 0 and (a.status = 1 or a.status = 2) and p.Inactive = 0 and a.actor = @Actor";
			Hashtable theArguments = new Hashtable();
			// A null container is sent as an empty string, so the query then matches only rows
			// whose context column is empty instead of failing on a null parameter.
			theArguments["@Context"] = context.getContainer() ?? "";
			theArguments["@Actor"] = theActor;
			return Query(context, theStatement, theArguments, svDT);
		}
		
		public static object[] QueryByReferenceIdAndActor(WFContext context, string referenceId, string theActor, SVDateTime svDT)
		{
			// Unlike the other actor queries, this one also drops processes in the Completed
			// state, by embedding that enum's integer value directly in the SQL text.
			string theStatement = "select a.* from WFASSIGNMENT a inner join WFPROCESS p on a.processid = p.id inner join WFPROCDEF d on p.defid = d.id where p.Inactive = 0 and p.referenceid = @ReferenceID and p.status <> " + (int) WFProcessState.Completed + " AND d.Context = @Context AND History=0 AND (a.Status=1 OR a.Status=2) AND a.actor = @Actor";

			Hashtable theArguments = new Hashtable();

			theArguments["@ReferenceID"] = referenceId ?? "";
			theArguments["@Context"] = context.getContainer() ?? "";
			theArguments["@Actor"] = theActor;
			return Query(context, theStatement, theArguments, svDT);
		}

		/// <summary>
		/// Queries the by process id.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <param name="pid">The pid.</param>
		/// <param name="current">if set to <c>true</c> [current].</param>
		/// <returns></returns>
		public static object[] QueryByProcessId(WFContext context, long pid, bool current, SVDateTime svDT)
		{
			// The process id is a long and is written into the SQL as a number; this query binds
			// no parameters and runs through the lowercase query method.
			string theStatement = "select a.* from WFASSIGNMENT a inner join WFPROCESS p on a.processid = p.id where p.ID =" + pid.ToString();

			// current selects only live rows (History 0, status codes 1 or 2); otherwise history
			// rows are included, limited to status codes 1 to 6 and 9.
			if (current)
			{
				theStatement += " AND History=0 AND (a.Status=1 OR a.Status=2)";
			}
			else
			{
				theStatement += " AND (a.Status=1 OR a.Status=2 OR a.Status=3 OR a.Status=4 OR a.Status=5 OR a.Status=6 or a.Status=9 )";
			}

			// Newest assignment first, unless the SortProcessHistoryByCompletionDate setting makes
			// query re-sort the result afterwards.
			theStatement += " ORDER BY a.id DESC";

			object[] queryResult = query(context, theStatement, svDT);

			return queryResult;
		}

		/// <summary>
		///  This query will retrieive register data from WFASSIGNMENT table
		///  of all processes with status Assigned(1) and Active(2)
		///  This will be used for the scenario like processing assignments for all
		///  containers
		/// </summary>
		/// <param name="context">The context.</param>
		/// <returns>Assignments from the sql query</returns>
		public static object[] queryCurrentAssignments(WFContext context, SVDateTime svDT)
		{
			// select * returns the columns of all three joined tables; loadAttributes reads only
			// the names it asks for, such as ID, Status and Note.
			string theStatement = "select * from WFASSIGNMENT a inner join WFPROCESS p on a.processid = p.id inner join WFPROCDEF d on d.id = p.defid where p.Inactive = 0 and context = @Context AND History=0 AND (a.Status=1 OR a.Status=2)";
			Hashtable theArguments = new Hashtable();
			theArguments["@Context"] = context.getContainer() ?? "";
			return Query(context, theStatement, theArguments, svDT);
		}

		/// <summary>
		/// Gets the active count by user and process type.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <param name="actorId">The actor id.</param>
		/// <param name="internalTag">The internal tag.</param>
		/// <param name="processDefName">Name of the process def.</param>
		/// <returns></returns>
		public static int getActiveCountByUserAndProcessType(WFContext context, string actorId, int internalTag, string processDefName)
		{
			// Counts open assignments of one actor for processes whose definition has the given
			// name; null strings become empty strings, which then match only empty values.
			string exp = "select count(*) from WFASSIGNMENT a inner join WFPROCESS p on a.processid = p.id inner join WFPROCDEF d on d.id = p.defid where p.Inactive = 0 AND d.name = @ProcessDefName AND (a.Status = 1 or a.Status = 2) AND a.Actor = @Actor";
			Hashtable theArguments = new Hashtable();
			theArguments["@ProcessDefName"] = processDefName ?? "";
			theArguments["@Actor"] = actorId ?? "";

			// A negative tag means "any activity", so the InternalTag filter is added only for
			// tags 0 and above; the tag is written into the SQL as a number.
			if (internalTag >= 0)
			{
				exp += " AND a.InternalTag = " + internalTag;
			}

			return queryCount(context, exp, theArguments);
		}
		
		/// <summary>
		/// Querys the specified context.
		/// </summary>
		/// <param name="theContext">The context.</param>
		/// <param name="theExpression">The expression.</param>
		/// <param name="theArguments">The arguments.</param>
		/// <returns></returns>
		public static WFAssignment[] Query(WFContext theContext, String theExpression, Hashtable theArguments, SVDateTime svDT)
		{
			// Each key of theArguments is the SQL parameter name (including its @) and its value
			// is bound as given; a null or empty table binds nothing. Returns a typed array, empty
			// when no row matches.
			trace_logger.Entering();
			
			ArrayList lst = new ArrayList();
			SqlConnection conn = theContext.getConn();
			SqlCommand comm = new SqlCommand(theExpression, conn);
			if (theArguments != null && theArguments.Count > 0)
			{
				foreach (string key in theArguments.Keys)
				{
					if (logger.IsDebugEnabled)
					{
						logger.Debug("Parameter name: {0}", key);
						logger.Debug("Parameter value: {0}", theArguments[key]);
					}
					comm.Parameters.Add(key, theArguments[key]);
				}
			}
			// Without this, a command run while the connection has an open transaction would be
			// rejected by SqlClient, so every query here joins the context's transaction when
			// there is one.
			if (theContext.getTransaction() != null)
			{
				comm.Transaction = theContext.getTransaction();
			}
			SqlDataReader myReader = comm.ExecuteReader();			
			logger.Info("About to get value of SortProcessHistoryByCompletionDate");
			// The setting is read on every call and treated as false unless
			// SVCoreUtility.IsAffirmative accepts its value; when true, the sort below replaces
			// the SQL ORDER BY.
			IGlobalConfiguration theConfig = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration();
			bool canSortProcessHistory = SVCoreUtility.IsAffirmative(theConfig.GetValue("SortProcessHistoryByCompletionDate", "false"));
			logger.Info(String.Format("Got the value SortProcessHistoryByCompletionDate={0}", canSortProcessHistory.ToString()));
			while (myReader.Read())
			{
				
				// Every row becomes a new instance sharing the caller's svDT; the process link
				// stays null here and has to be set by the caller through setProcess.
				WFAssignment pm = new WFAssignment(svDT);
				pm.loadAttributes(myReader);
				// loadAttributes goes through setters that raise _dirty, so it is cleared here to
				// mark the freshly loaded object as matching its row.
				pm.setDirty(false);
				lst.Add(pm);
			}
			myReader.Close();

			if (canSortProcessHistory) 
			{
				// ArrayList.Sort with WFAssignmentCompletionDateComparer reorders the whole result
				// in place before it is turned into an array.
				lst.Sort(new WFAssignmentCompletionDateComparer());
			}

			if (logger.IsDebugEnabled)
			{
				logger.Debug("WFAssignments array length: {0}", lst.Count);
			}
			trace_logger.Exiting();
			// ToArray with a type yields a real WFAssignment[], which the object[]-returning
			// wrappers above pass on unchanged.
			return (WFAssignment[])lst.ToArray(typeof(WFAssignment));
		}

		/// <summary>
		/// Queries the assignments with the specified expression.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <param name="exp">The expression.</param>
		/// <returns></returns>
		public static WFAssignment[] query(WFContext context, string exp, SVDateTime svDT)
		{
			// Same row handling and optional completion-date sort as Query, but exp must be a
			// complete SQL statement with no parameters, and no trace markers are logged.
			SqlConnection conn = context.getConn();
			ArrayList lst = new ArrayList();
			IGlobalConfiguration theConfig = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration();
			bool canSortProcessHistory = SVCoreUtility.IsAffirmative(theConfig.GetValue("SortProcessHistoryByCompletionDate", "false"));
			logger.Info(String.Format("Got the value SortProcessHistoryByCompletionDate={0}", canSortProcessHistory.ToString()));
			SqlCommand comm = new SqlCommand(exp, conn);
			if (context.getTransaction() != null)
			{
				comm.Transaction = context.getTransaction();
			}
			SqlDataReader myReader = comm.ExecuteReader();
			while (myReader.Read())
			{
				WFAssignment pm = new WFAssignment(svDT);
				pm.loadAttributes(myReader);
				pm.setDirty(false);
				lst.Add(pm);
			}
			myReader.Close();

			if (canSortProcessHistory)
			{
				lst.Sort(new WFAssignmentCompletionDateComparer());
			}

			return (WFAssignment[])lst.ToArray(typeof(WFAssignment));
		}

		/// <summary>
		/// Queries a count with the specified expression.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <param name="exp">The expression.</param>
		/// <returns></returns>
		public static int queryCount(WFContext context, string exp)
		{
			return queryCount(context, exp, null);
		}

		/// <summary>
		/// Returns the first column of the first row as a 32-bit integer, or 0 when the statement
		/// returns no rows; the column has to be an int, as count(*) is.
		/// </summary>
		private static int queryCount(WFContext context, string exp, Hashtable theArguments)
		{
			SqlConnection conn = context.getConn();
			SqlCommand comm = new SqlCommand(exp, conn);
			if (theArguments != null)
			{
				foreach (string key in theArguments.Keys)
				{
					comm.Parameters.Add(key, theArguments[key]);
				}
			}
			if (context.getTransaction() != null)
			{
				comm.Transaction = context.getTransaction();
			}
			SqlDataReader myReader = comm.ExecuteReader();
			int count = 0;
			if (myReader.Read())
			{
				count = myReader.GetInt32(0);
			}
			myReader.Close();
			return count;
		}

		/// <summary>
		/// Queries the assignments into a table.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <param name="exp">The expression.</param>
		/// <returns></returns>
		public static DataTable queryAssignmentTable(WFContext context, string exp)
		{
			// Fills a DataSet through a SqlDataAdapter and returns only its first table, so exp
			// should be a single SELECT; the rows stay as raw columns and are not turned into
			// WFAssignment objects.
			SqlConnection conn = context.getConn();
			SqlCommand comm = new SqlCommand(exp, conn);
			if (context.getTransaction() != null)
			{
				comm.Transaction = context.getTransaction();
			}
			SqlDataAdapter adapter = new SqlDataAdapter(comm);
			DataSet ds = new DataSet();
			adapter.Fill(ds);
			return ds.Tables[0];
		}

		/// <summary>
		/// Fetches the specified context.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <param name="id">The id.</param>
		/// <returns></returns>
		public static WFAssignment fetch(WFContext context, long id, SVDateTime svDT)
		{
            SqlCommand comm = null;
            SqlConnection conn = null;

			// Reads at most one row; when no row has this id the method returns null.
			string exp = "select * from WFASSIGNMENT where ID=" + id.ToString();

			WFAssignment wfassgnmt = null;

            conn = context.getConn();
            comm = new SqlCommand(exp, conn);

            if (context.getTransaction() != null)
            {
                comm.Transaction = context.getTransaction();
            }

            SqlDataReader myReader = comm.ExecuteReader();
			try
			{
				
				// Only the first row is loaded; unlike Query, the result is not marked clean, so
				// isDirty stays true after the load.
				if (myReader.HasRows)
				{
					myReader.Read();
					wfassgnmt = new WFAssignment(svDT);
					wfassgnmt.loadAttributes(myReader);
				}
			}
			catch (InvalidOperationException e)
			{
				// Both handlers log the exception and throw it again, so callers still see the
				// failure; the finally block closes the reader on every path.
				logger.Error("Exception thrown: {0}", e.ToString());
				wfassgnmt = null;
				throw e;
			}
			catch (SqlException e)
			{
				logger.Error("Exception thrown: {0}", e.ToString());
				wfassgnmt = null;
				throw e;
			}
			finally 
			{
				if (myReader != null)
				{
					myReader.Close();
				}
			}
			
			return wfassgnmt;
		}
		
		/// <summary>
		/// Marks the sequence lock.
		/// </summary>
		/// <param name="theContext">The context.</param>
		public void SetSequenceLock(WFContext theContext)
		{
			trace_logger.Entering();
			
			SqlConnection conn = theContext.getConn();
			// Writes '0' into SEQNO for this row; ResetSequenceLock writes a new GUID instead, and
			// new rows also get a GUID in store, so '0' is the one shared value. Both methods need
			// a stored row, because with _id = -1 no row matches.
			string theQuery = "UPDATE WFASSIGNMENT SET SEQNO = '0' WHERE ID = " + _id;
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Query: {0}", theQuery);
			}
			SqlCommand comm = new SqlCommand(theQuery, conn);
			if (theContext.getTransaction() != null)
			{
				comm.Transaction = theContext.getTransaction();
			}
			comm.ExecuteNonQuery();
			
			trace_logger.Exiting();
		}
		
		/// <summary>
		/// Resets the sequence lock.
		/// </summary>
		/// <param name="theContext">The context.</param>
		public void ResetSequenceLock(WFContext theContext)
		{
			trace_logger.Entering();
			
			SqlConnection conn = theContext.getConn();
			// Format "N" gives the GUID as 32 hex digits without hyphens, the same form store
			// writes into SeqNo on insert.
			string theQuery = "UPDATE WFASSIGNMENT SET SEQNO = '" + Guid.NewGuid().ToString("N") + "' WHERE ID = " + _id;
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Query: {0}", theQuery);
			}
			SqlCommand comm = new SqlCommand(theQuery, conn);
			if (theContext.getTransaction() != null)
			{
				comm.Transaction = theContext.getTransaction();
			}
			comm.ExecuteNonQuery();
			
			trace_logger.Exiting();
		}

		///<summary>
		///</summary>
		internal void loadAttributes(SqlDataReader myReader)
		{
			// Maps columns by name, so column order does not matter. ID, InternalTag, BlockID,
			// ProcessId, Status, Actor, Note, History, UserId and the three flag columns are read
			// without a DBNull check. The four date columns, UserData and Disposition are skipped
			// when NULL, leaving the field at its current value.
			int columnIndex = 0;
			columnIndex = myReader.GetOrdinal("ID");
			setId(myReader.GetInt64(columnIndex));
			
			columnIndex = myReader.GetOrdinal("InternalTag");
			setInternalTag(myReader.GetInt32(columnIndex));
			
			columnIndex = myReader.GetOrdinal("BlockID");
			setBlockID(myReader.GetInt32(columnIndex));
			
			columnIndex = myReader.GetOrdinal("ProcessId");
			setProcessId(myReader.GetInt64(columnIndex));
			
			columnIndex = myReader.GetOrdinal("Status");
			// The stored integer is cast straight to the enum, so a value outside the enum's named
			// members is kept as a bare number.
			setStatus((WFAssignmentState) myReader.GetInt32(columnIndex));
			
			columnIndex = myReader.GetOrdinal("Actor");
			setActor(myReader.GetString(columnIndex));
			
			columnIndex = myReader.GetOrdinal("Note");
			setNote(myReader.GetString(columnIndex));
			
			columnIndex = myReader.GetOrdinal("History");
			setHistory(myReader.GetInt32(columnIndex));
			
			columnIndex = myReader.GetOrdinal("UserId");
			setUserId(myReader.GetInt32(columnIndex));
			
			// A NULL date leaves the field at default(DateTime), year 1, which store later writes
			// back as NULL and setValues shows as " Not Completed " for the completed date.
			columnIndex = myReader.GetOrdinal("AssignedDate");
			if (!myReader.IsDBNull(columnIndex))
				setAssignedDate(myReader.GetDateTime(columnIndex));

			columnIndex = myReader.GetOrdinal("DueDate");
			if (!myReader.IsDBNull(columnIndex))
				setDueDate(myReader.GetDateTime(columnIndex));
			
			columnIndex = myReader.GetOrdinal("UserData");
			if (!myReader.IsDBNull(columnIndex))
				setUserData(myReader.GetString(columnIndex));
			
			columnIndex = myReader.GetOrdinal("CompletedDate");
			if (!myReader.IsDBNull(columnIndex))
				setCompletedDate(myReader.GetDateTime(columnIndex));
			
            columnIndex = myReader.GetOrdinal("ReviewDate");
            if (!myReader.IsDBNull(columnIndex))
				setReviewDate(myReader.GetDateTime(columnIndex));
			
			// Only the value 1 counts as notified; 0 or any other integer sets the flag to false.
			columnIndex = myReader.GetOrdinal("reminderNotified");
			if (myReader.GetInt32(columnIndex) == 1)
            {
                setReminderNotified(true);
            }
			else
            {
                setReminderNotified(false);
            }
			
			columnIndex = myReader.GetOrdinal("lateNotified");
			if (myReader.GetInt32(columnIndex) == 1)
            {
                setLateNotified(true);
            }
			else
			{
                setLateNotified(false);
			}
			
			// Read like the notification flags, but setAutoApproved does not touch _dirty.
			columnIndex = myReader.GetOrdinal("AutoApproved");
			if (myReader.GetInt32(columnIndex)==1) 
            {
                setAutoApproved(true);
            }
			else
            {
                setAutoApproved(false);
            }
			
			columnIndex = myReader.GetOrdinal("TimeStamp");
			// Kept as raw bytes so store can bind it as @TimeStamp and match the row it loaded.
			_timestamp = myReader.GetSqlBinary(columnIndex);
			
			columnIndex = myReader.GetOrdinal("Disposition");
			if (!myReader.IsDBNull(columnIndex))
				setDisposition(myReader.GetString(columnIndex));
		}
		
		/// <summary>
		/// Stores the specified context.
		/// </summary>
		/// <param name="context">The context.</param>
		public void store(WFContext context)
		{
			trace_logger.Entering();
			
			SqlCommand myCommand = null;
			
			// The INSERT sets every column except ID and TimeStamp, which the database supplies;
			// SeqNo gets a new GUID below.
			String sqlinsert = "insert into WFASSIGNMENT (AssignedDate, DueDate, CompletedDate, ReviewDate, InternalTag, Status, ProcessId, Actor, Note, History, BlockID, reminderNotified, lateNotified, SeqNo, UserData, UserId, AutoApproved, Disposition)  VALUES( @AssignedDate, @DueDate,  @CompletedDate, @ReviewDate, @InternalTag, @Status, @ProcessId, @Actor, @Note, @History, @BlockID, @reminderNotified, @lateNotified, @SeqNo, @UserData, @UserId, @AutoApproved, @Disposition)";
			// The UPDATE leaves InternalTag, ProcessId, BlockID and SeqNo unchanged and matches
			// only the row whose TimeStamp still equals the loaded value.
			String sqlupdate = "update WFASSIGNMENT Set AssignedDate = @AssignedDate, DueDate = @DueDate, CompletedDate = @CompletedDate, ReviewDate = @ReviewDate,  Status = @Status, Actor = @Actor, Note = @Note, History = @History, reminderNotified = @reminderNotified, lateNotified = @lateNotified, UserData = @UserData, UserId = @UserId, AutoApproved = @AutoApproved, Disposition = @Disposition Where ID=" + getId().ToString() + " AND TimeStamp = @TimeStamp";
			if (getId() == -1) 
			{
				myCommand = new SqlCommand(sqlinsert, context.getConn());
			}
			else 
			{
				myCommand = new SqlCommand(sqlupdate, context.getConn());
			}
			// Assigned even when the context has no transaction, in which case the property is
			// simply null.
			myCommand.Transaction = context.getTransaction();
			
			// Year 1 is default(DateTime), used here as "no date": for example
			// setReviewDate(DateTime.MinValue) in reAssignPerformer stores NULL in ReviewDate.
			if (_assignedDate.Year > 1)
				myCommand.Parameters.Add("@AssignedDate", _assignedDate);
			else
				myCommand.Parameters.Add("@AssignedDate", SqlDateTime.Null);
			
			if (_dueDate.Year > 1)
				myCommand.Parameters.Add("@DueDate", _dueDate);
			else
				myCommand.Parameters.Add("@DueDate", SqlDateTime.Null);
			
			if (_completedDate.Year > 1)
				myCommand.Parameters.Add("@CompletedDate", _completedDate);
			else
				myCommand.Parameters.Add("@CompletedDate", SqlDateTime.Null);
			
			if (_reviewDate.Year > 1)
				myCommand.Parameters.Add("@ReviewDate", _reviewDate);
			else
				myCommand.Parameters.Add("@ReviewDate", SqlDateTime.Null);
			
			myCommand.Parameters.Add("@InternalTag", _internalTag);
			myCommand.Parameters.Add("@ProcessId", _processId);
			
			// Null strings are written as empty strings, so after a save and reload a null actor,
			// note, user data or disposition comes back as "".
			if (_actor != null)
				myCommand.Parameters.Add("@Actor", _actor);
			else
				myCommand.Parameters.Add("@Actor", "");
			
			if (_note != null)
				myCommand.Parameters.Add("@Note", _note);
			else
				myCommand.Parameters.Add("@Note", "");
			
			if (_userData != null)
				myCommand.Parameters.Add("@UserData", _userData);
			else
				myCommand.Parameters.Add("@UserData", "");
			
			myCommand.Parameters.Add("@UserId", _userId);
			myCommand.Parameters.Add("@Status", (int)_status);
			myCommand.Parameters.Add("@BlockID", _blockID);
			myCommand.Parameters.Add("@History", _history);
			
			if (_disposition != null)
				myCommand.Parameters.Add("@Disposition", _disposition);
			else
				myCommand.Parameters.Add("@Disposition", "");

			// The notification flags go out as the 0/1 integers they are kept as.
			myCommand.Parameters.Add("@lateNotified", _lateNotified);
			
			if (_autoApproved) 
			{
				myCommand.Parameters.Add("@AutoApproved", 1);
			}
			else 
			{
				myCommand.Parameters.Add("@AutoApproved", int.Parse("0"));
			}
			
			myCommand.Parameters.Add("@reminderNotified", _reminderNotified);
			
			// Bound on both paths, though only the UPDATE text refers to @TimeStamp.
			myCommand.Parameters.Add("@TimeStamp", _timestamp);
			
			if (getId() == -1)
			{
				// SeqNo is filled only on insert; an update never changes it, so the sequence lock
				// methods are the only later writers.
				myCommand.Parameters.Add("@SeqNo", Guid.NewGuid().ToString("N"));
			}
			
			int rows = myCommand.ExecuteNonQuery();
			// Zero rows on an update usually means the ID is gone or the TimeStamp has changed
			// since the row was read.
			if (rows < 1) 
			{
				if (getId() == -1)
				{
					throw new WFException(rm.GetString("WFAssignment.CouldNotInsertRow"));
				}
				else
				{
					throw new WFException(rm.GetString("WFAssignment.CouldNotUpdateRow"));
				}
			}
			
			if (getId() == -1) 
			{ 
                long id = 0;
                // Runs on the same command, so it stays in the same transaction; if
                // scope_identity() gives NULL, @@IDENTITY is tried, and if both are NULL the store
                // fails.
                myCommand.CommandText = "select scope_identity() as id";
                object o = myCommand.ExecuteScalar();
                if (o == DBNull.Value)
                {
                  myCommand.CommandText = "select @@IDENTITY";
                  o = myCommand.ExecuteScalar();
                  if (o == DBNull.Value)
                  {
                    throw new Exception(rm.GetString("Common.ScopeIdentityError"));
                  }
                }
                // Both identity functions return a numeric value that ADO.NET hands back as a
                // boxed decimal, so it is unboxed as decimal first and then narrowed, e.g. 42m
                // becomes 42L.
                id = (long)((decimal)o);
                setId(id);
			}
			
			// Re-reading the row version after every save lets the next store on this instance
			// pass the TimeStamp check of its UPDATE.
			myCommand.CommandText = "select TimeStamp from WFASSIGNMENT where ID = " + getId().ToString();
			object obj = myCommand.ExecuteScalar();
			if (obj != DBNull.Value)
			{
				_timestamp = new SqlBinary((byte[])obj);
			}
			
			if (logger.IsDebugEnabled)
			{
				logger.Debug("SQL Statement: " + myCommand.CommandText);

				logger.Debug("  ID: " + _id);
				logger.Debug("  AssignedDate: " + _assignedDate.ToString());
				logger.Debug("  DueDate: " + _dueDate.ToString());
				logger.Debug("  CompletedDate: " + _completedDate.ToString());
				logger.Debug("  ReviewDate: " + _reviewDate.ToString());
				logger.Debug("  InternalTag: " + _internalTag);
				logger.Debug("  ProcessId: " + _processId);
				logger.Debug("  Actor: " + _actor);
				logger.Debug("  Note: " + _note);
				logger.Debug("  UserId: " + _userId);
				logger.Debug("  Status: " + _status);
				logger.Debug("  BlockID: " + _blockID);
				logger.Debug("  History: " + _history);
				logger.Debug("  Auto Approved: " + _autoApproved);
				logger.Debug("  Disposition: " + _disposition);
			}
			
			// Cleared only after the insert or update, the identity lookup and the timestamp
			// refresh have all succeeded; any exception leaves the object dirty.
			setDirty(false);
			
			trace_logger.Exiting();
		}
		
		#region Getters for assignment data based on tag numbers
			
		/// <summary>
		/// Gets the id.
		/// </summary>
		/// <returns></returns>
		public long getId()
		{ 
			return _id; 
		}
		
		/// <summary>
		/// Gets the process.
		/// </summary>
		/// <returns></returns>
		public WFProcess getProcess()
		{
			return _process;
		}
		
		/// <summary>
		/// Gets the user data.
		/// </summary>
		/// <returns></returns>
		public String getUserData()
		{
			return _userData;
		}
		
		/// <summary>
		/// Sets the user data.
		/// </summary>
		/// <param name="data">The data.</param>
		public void setUserData(string data)
		{
			_userData = data;
		}
		
		/// <summary>
		/// Gets the user id.
		/// </summary>
		/// <returns></returns>
		public int getUserId()
		{
			return _userId;
		}
		
		/// <summary>
		/// Sets the user id.
		/// </summary>
		/// <param name="d">The d.</param>
		public void setUserId(int d)
		{
			_userId = d;
		}
		
		/// <summary>
		/// Gets the type of the email formatting.
		/// </summary>
		/// <returns></returns>
		public WFEmailFormattingType GetEmailFormattingType()
		{
			return _emailFormattingType;
		}
		
		/// <summary>
		/// Sets the type of the email formatting.
		/// </summary>
		/// <param name="theType">Type of the email formatting.</param>
		public void SetEmailFormattingType(WFEmailFormattingType theType)
		{
			_emailFormattingType = theType;
		}
		
		/// <summary>
		/// Gets the process id.
		/// </summary>
		/// <returns></returns>
		public long getProcessId()
		{
			return _processId;
		}
		
		/// <summary>
		/// Gets the internal tag.
		/// </summary>
		/// <returns></returns>
		public int getInternalTag()
		{
			return _internalTag;
		}
		
		/// <summary>
		/// Gets the block ID.
		/// </summary>
		/// <returns></returns>
		public int getBlockID()
		{
			return _blockID;
		}
		
		/// <summary>
		/// Gets the history.
		/// </summary>
		/// <returns></returns>
		public int getHistory()
		{
			return _history;
		}
		
		/// <summary>
		/// Gets the actor.
		/// </summary>
		/// <returns></returns>
		public String getActor()
		{
			return _actor;
		}
		
		/// <summary>
		/// Gets the assigned date.
		/// </summary>
		/// <returns></returns>
		public DateTime getAssignedDate()
		{
			return _assignedDate;
		}
		
		/// <summary>
		/// Gets the due date.
		/// </summary>
		/// <returns></returns>
		public DateTime getDueDate()
		{
			return _dueDate;
		}
		
		/// <summary>
		/// Gets the estimate duration.
		/// </summary>
		/// <returns></returns>
		public int getEstimateDuration()
		{
			// Whole hours from assignment to due date, with minutes dropped: assigned at 09:30 and
			// due two days later at 13:10 gives 2*24+3 = 51. A due date before the assigned date
			// gives a negative count.
			TimeSpan dur = _dueDate - _assignedDate;
			int hours = dur.Days * 24 + dur.Hours;
			return hours;
		}
		
		/// <summary>
		/// Gets the completed date.
		/// </summary>
		/// <returns></returns>
		public DateTime getCompletedDate()
		{
			return _completedDate;
		}
		
		/// <summary>
		/// Gets the review date.
		/// </summary>
		/// <returns></returns>
		public DateTime getReviewDate()
		{
			return _reviewDate;
		}

		/// <summary>
		/// Gets the note.
		/// </summary>
		/// <returns></returns>
		public String getNote()
		{
			return _note;
		}
		
		/// <summary>
		/// Determines whether this instance is dirty.
		/// </summary>
		/// <returns></returns>
		internal bool isDirty()
		{
			return _dirty;
		}	
		
		/// <summary>
		/// Gets the status.
		/// </summary>
		/// <returns></returns>
		public WFAssignmentState getStatus()
		{
			return _status;
		}
		
		/// <summary>
		/// Gets the disposition.
		/// </summary>
		/// <returns></returns>
		public String getDisposition()
		{
			return _disposition;
		}
		
		#endregion Getters
		
		#region Setters of assignment data based on tag numbers
		
		/// <summary>
		/// Sets the id.
		/// </summary>
		/// <param name="id">The id.</param>
		internal void setId(long id)
		{ 
			_id = id; 
		}
		
		/// <summary>
		/// Sets the dirty.
		/// </summary>
		/// <param name="dirty">if set to <c>true</c> [dirty].</param>
		internal void setDirty(bool dirty)
		{
			_dirty = dirty;
		}
		
		/// <summary>
		/// Sets the process id.
		/// </summary>
		/// <param name="id">The id.</param>
		internal void setProcessId(long id)
		{
			_processId = id;
			_dirty = true;
		}
		
		/// <summary>
		/// Sets the process.
		/// </summary>
		/// <param name="process">The process.</param>
		public void setProcess(WFProcess process)
		{
			_process = process;
			_dirty = true;
		}
		
		/// <summary>
		/// Sets the internal tag.
		/// </summary>
		/// <param name="tag">The tag.</param>
		internal void setInternalTag(int tag)
		{
			_internalTag = tag;
			_dirty = true;
		}
		
		/// <summary>
		/// Sets the block ID.
		/// </summary>
		/// <param name="blockId">The block id.</param>
		internal void setBlockID(int blockId)
		{
			_blockID = blockId;
			_dirty = true;
		}
		
		/// <summary>
		/// Sets the history.
		/// </summary>
		/// <param name="history">The history.</param>
		internal void setHistory(int history)
		{
			_history = history;
			_dirty = true;
		}
		
		/// <summary>
		/// Sets the actor.
		/// </summary>
		/// <param name="actor">The actor.</param>
		internal void setActor(string actor)
		{
			_actor = actor;
			_dirty = true;
		}
		
		/// <summary>
		/// Sets the assigned date.
		/// </summary>
		/// <param name="date">The date.</param>
		internal void setAssignedDate(DateTime date)
		{
			_assignedDate = date;
			_dirty = true;
		}
		
		/// <summary>
		/// Sets the due date.
		/// </summary>
		/// <param name="date">The date.</param>
		public void setDueDate(DateTime date)
		{
			_dueDate = date;
			_dirty = true;
		}
		
		/// <summary>
		/// Sets the note.
		/// </summary>
		/// <param name="note">The note.</param>
		internal void setNote(string note)
		{
			_note = note;
			_dirty = true;
		}
		
		/// <summary>
		/// Sets the reminder notified.
		/// </summary>
		/// <param name="flag">if set to <c>true</c> [flag].</param>
		public void setReminderNotified(Boolean flag)
		{
			// Only the 0/1 integer is stored, matching how loadAttributes reads the column.
			if (flag)
			{
				_reminderNotified = 1;
			}
			else
			{
				_reminderNotified = 0;
			}
			
			_dirty = true;
		}
		
		/// <summary>
		/// Sets the auto approved.
		/// </summary>
		/// <param name="b">The b.</param>
		public void setAutoApproved(bool b)
		{
			// This is the one flag setter here that leaves _dirty unchanged.
			_autoApproved = b;
		}
		
		/// <summary>
		/// Gets the auto approved.
		/// </summary>
		/// <returns></returns>
		public bool getAutoApproved() 
		{
			return _autoApproved;
		}
		
		/// <summary>
		/// Sets the late notified.
		/// </summary>
		/// <param name="flag">if set to <c>true</c> [flag].</param>
		public void setLateNotified(Boolean flag)
		{
			if (flag)
			{
				_lateNotified = 1;
			}
			else
			{
				_lateNotified = 0;
			}
			
			_dirty = true;
		}
		
		/// <summary>
		/// Gets the late notified.
		/// </summary>
		/// <returns></returns>
		public bool getLateNotified()
		{
			bool ret;
			// Only the value 1 counts as true, matching loadAttributes.
			if (_lateNotified == 1)
				ret = true;
			else
				ret = false;
			return ret;
		}
		
		/// <summary>
		/// Gets the reminder notified.
		/// </summary>
		/// <returns></returns>
		public bool getReminderNotified()
		{
			bool ret;
			if (_reminderNotified == 1)
				ret = true;
			else
				ret = false;
			return ret;
		}
		
		/// <summary>
		/// Sets the completed date.
		/// </summary>
		/// <param name="date">The date.</param>
		internal void setCompletedDate(DateTime date)
		{
			_completedDate = date;
			_dirty = true;
		}
		
		/// <summary>
		/// Sets the review date.
		/// </summary>
		/// <param name="date">The date.</param>
		public void setReviewDate(DateTime date)
		{
			_reviewDate = date;
			_dirty = true;
		}

		/// <summary>
		/// Sets the status.
		/// </summary>
		/// <param name="status">The status.</param>
		internal void setStatus(WFAssignmentState status)
		{
			_status = status;
			_dirty = true;
		}
		
		/// <summary>
		/// Sets the disposition.
		/// </summary>
		/// <param name="disposition">The disposition.</param>
		internal void setDisposition(String disposition)
		{
			_disposition = disposition;
			_dirty = true;
		}
		#endregion Setters
	
		/// <summary>
		/// Determines whether [is completed assignment].
		/// </summary>
		/// <returns>
		/// 	<c>true</c> if [is completed assignment]; otherwise, <c>false</c>.
		/// </returns>
		internal bool isCompletedAssignment()
		{
			trace_logger.Entering();			
			
			bool b = false;
			// Approved, Cancelled, Completed and Rejected are the four states treated as finished;
			// start does nothing for them, and complete uses this test on transition targets.
			if (getStatus() == WFAssignmentState.Approved || getStatus() == WFAssignmentState.Cancelled || getStatus() == WFAssignmentState.Completed || getStatus() == WFAssignmentState.Rejected)
			{
				b = true;
			}
			trace_logger.Exiting();			
			return b;
		}
		
		/// <summary>
		/// Calculates the due date.
		/// </summary>
		internal void calculateDueDate()
		{
			// This local shadows the _assignedDate field, so the due date is computed from the
			// current UTC time, not from the stored assigned date.
			DateTime _assignedDate = DateTime.UtcNow;
			// The configuration context is built from two GUID strings of the process definition;
			// the Guid constructor throws if either string is not a valid GUID.
			SVConfigurationContext theContext = new SVConfigurationContext(new System.Guid(getProcess().getDefinition().getContext2()), new System.Guid(getProcess().getDefinition().getContext()));
			DateTime dueDate = WFDateTime.addBusinessDays(_assignedDate, getProcess().getDefinition().getActivityDef(getInternalTag()).getDuration(), theContext);
			
			string theOverrideDuration = getProcess().getDefinition().getActivityDef(getInternalTag()).getOverrideDuration();

			// Both branches set the business-day due date; only an activity with an override
			// duration goes on to look for a process variable.
			if (theOverrideDuration == null || theOverrideDuration.Length == 0)
			{
				setDueDate(dueDate);
				return;
			}
			else
			{
				setDueDate(dueDate);
			}

			// The override names a process variable, possibly written as "[ReviewBy]"; the
			// brackets and spaces are stripped so it becomes "ReviewBy" before lookup.
			theOverrideDuration = theOverrideDuration.Replace("[", "");
			theOverrideDuration = theOverrideDuration.Replace("]", "");
			theOverrideDuration = theOverrideDuration.Trim();

			Object theObject = getProcess().getVariable(theOverrideDuration);

			// A DateTime value, or a string DateTime.Parse accepts, is converted to UTC; a string
			// that fails to parse is ignored and the business-day due date stays.
			if (theObject is DateTime)
			{
				dueDate = (DateTime)theObject;
				dueDate = dueDate.ToUniversalTime(); // Convert all to universal time for consistency.
			}
			else if (theObject is string)
			{
				try
				{
					dueDate = DateTime.Parse((string)theObject);
					dueDate = dueDate.ToUniversalTime(); // Convert all to universal time for consistency.
				}
				catch (Exception)
				{
				}
			}

			// The variable's date replaces the computed one only if it is not earlier than now, so
			// an override in the past is ignored.
			if (dueDate >= _assignedDate)
				setDueDate(dueDate);
		}
			
		///<summary>
		///</summary>
		private string ReplaceFormatFunction(Match m)
		{
			trace_logger.Entering();

			string theReturnString = null;
			// Group 1 is the quoted format and group 2 the variable as written: for $Format("N2",
			// [Amount]) they are N2 and [Amount].
			string theFormat = m.Groups[1].ToString();
			string theVariable = m.Groups[2].ToString();

			// One leading "[" and one trailing "]" are removed, so [Amount] and Amount name the
			// same variable.
			if (theVariable.StartsWith("["))
			{
				theVariable = theVariable.Substring(1);
			}

			if (theVariable.EndsWith("]"))
			{
				theVariable = theVariable.Substring(0, theVariable.Length-1);
			}

			Object theObject = getProcess().GetNativeVariable(theVariable);

			if (theObject != null)
			{
				// Builds the composite format "{0:N2}", so an Amount of 1234.5 becomes "1,234.50"
				// under a culture that groups with commas.
				theReturnString = String.Format("{0:" + theFormat + "}", theObject);
			}
			else
			{
				// When the variable has no value the whole match is returned, leaving the
				// $Format(...) text in place.
				theReturnString = m.Groups[0].ToString();
			}

			if (logger.IsDebugEnabled)
			{
				logger.Debug("Return: {0}", theReturnString);
			}
			
			trace_logger.Exiting();
			return theReturnString;
		}

		/// <summary>
		/// Sets the values.
		/// </summary>
		/// <param name="context">The context.</param>
		internal void setValues(WFContext context)
		{
			trace_logger.Entering();
			
			// Does nothing for Action activities or when SetParms is empty; otherwise it expands
			// placeholders in the SetParms text, parses it into key/expression pairs and stores
			// each result as a process variable.
			WFActivityDef myDef = getProcess().getDefinition().getActivityDef(getInternalTag());
			if (myDef.getType() != WFActivityType.Action )
			{
          string theSetParms = myDef.getSetParms();
          if (theSetParms!=null && theSetParms.Length!=0)
          {
              WFActivityDef theActDef = getProcess().getDefinition().getActivityDef(getInternalTag());

              theSetParms = theSetParms.Replace("[$Activity.Name]", theActDef.getName());
              theSetParms = theSetParms.Replace("[$Activity.Description]", theActDef.getDesc());

              // Only the first performer fills [$Activity.Actor], preferring FullName, then Name,
              // then Email, else an empty string; when there are no performers the placeholder is
              // left as it is.
              object[] _performers = getProcess().getPerformers(context, getProcess().getDefinition().getActivityDef(getInternalTag()).getPerformer());
              if (_performers != null && _performers.Length > 0) 
              {
                  IPerformer _performer = (IPerformer)_performers[0];

                  if (_performer.FullName != null && _performer.FullName.Length > 0) 
                  {
                      theSetParms = theSetParms.Replace("[$Activity.Actor]", _performer.FullName);
                  }
                  else if (_performer.Name != null && _performer.Name.Length > 0) 
                  {
                      theSetParms = theSetParms.Replace("[$Activity.Actor]", _performer.Name);
                  }
                  else if (_performer.Email != null && _performer.Email.Length > 0) 
                  {
                      theSetParms = theSetParms.Replace("[$Activity.Actor]", _performer.Email);
                  }
                  else
                  {
                      theSetParms = theSetParms.Replace("[$Activity.Actor]", "");
                  }
              }

              DateTime _completedDate = getCompletedDate();

              // Due and assigned dates are always localized through _svDT, even when they are
              // unset (year 1).
              String sDueDate = _svDT.GetLocalizedTime(getDueDate(), "");
              theSetParms = theSetParms.Replace("[$Activity.DueDate]", sDueDate);
              String sAssignedDate = _svDT.GetLocalizedTime(getAssignedDate(), "");
              theSetParms = theSetParms.Replace("[$Activity.AssignedDate]", sAssignedDate);

              // An unset completion date is shown as " Not Completed " instead of a localized
              // year-1 date.
              if (_completedDate.Year > 1) 
              {
                  String sCompletedDate = _svDT.GetLocalizedTime(getCompletedDate(), "");
                  theSetParms = theSetParms.Replace("[$Activity.CompletedDate]", sCompletedDate);
              }
              else
              {
                  theSetParms = theSetParms.Replace("[$Activity.CompletedDate]", " Not Completed ");
              }

              theSetParms = theSetParms.Replace("[$Process.Name]", getProcess().getName());
              theSetParms = theSetParms.Replace("[$ProcessDefinition.Name]", getProcess().getDefinition().getName());

              WFParms parms = new WFParms();
              // &quot; is turned back into a plain double quote before parsing, since the
              // expressions may hold quoted strings such as the $Format format.
              theSetParms = theSetParms.Replace("&quot;", "\"");
              parms.parse(theSetParms, true);

              // Each key is the target variable and its value is an expression; the keys are
              // processed in the order parms.getKeys returns them.
              foreach (String evalExp in parms.getKeys())
              {
                  string varExp = parms.getParm(evalExp);

                  String evaledValue = evalExp;
                  Object okey = null;

                  // Values containing $Format are expanded by regex substitution and therefore
                  // become strings; everything else goes to Evaluator.EvaluateExp, whose result
                  // keeps whatever type it returns.
                  if (varExp != null && varExp.IndexOf("$Format") != -1)
                  {
                      // Matches $Format( "format" , variable ): the format may not contain a
                      // double quote, and the variable may be bracketed but may not contain "]" or
                      // ")".
                      string pattern = "\\$Format\\([\\s]*\\\"([^\\\"]+)\\\"[\\s]*,[\\s]*([\\[]?[^\\]\\)]+[\\]]?)[\\s]*\\)";
                      okey = Regex.Replace(varExp, pattern, new MatchEvaluator(ReplaceFormatFunction));		
                  }
                  else
                  {
                      Evaluator theEvaluator = new Evaluator(getProcess(), context, _svDT);
                      okey = theEvaluator.EvaluateExp(varExp);
                  }

                  // Brackets are stripped from the key, so "[Total]" sets the variable Total.
                  evaledValue = evaledValue.Replace("[", "");
                  evaledValue = evaledValue.Replace("]", "");
                  getProcess().setVariable(evaledValue, okey);
              }
          }
			}
			trace_logger.Exiting();
		}

		/// <summary>
		/// Invokes the plugin helper.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <param name="useXml">if set to <c>true</c> [use XML].</param>
		/// <returns></returns>
		private bool invokePluginHelper(WFContext context, bool useXml, SVDateTime svDT)
		{
			trace_logger.Entering();
			
			bool ret;

            if (logger.IsDebugEnabled)
			{
                logger.Debug("Use XML: {0}", useXml);
			}

			String theXml = null;

			// Without XML the plugin is called with a null XML argument; with XML, a missing
			// source or an empty document returns false before anything is invoked.
			if (useXml)
			{
				if (context.getXmlSource()==null)
				{
					logger.Info("BRANCH: WFContext XML Source is null.  About to return false.");
					trace_logger.Exiting();
					return false;
				}
				else
				{
					logger.Info("BRANCH: WFContext XML Source is non-null.");
					theXml = context.getXmlSource().GetXml(context, svDT);
					if (logger.IsDebugEnabled)
					{
						logger.Debug("XML: {0}", theXml);
					}
					
					if (theXml == null || theXml.Length == 0)
					{
						logger.Info("The XML is null.  About to return false.");
						trace_logger.Exiting();
						return false;
					}
				}
			}

			bool isDebugEnabled = logger.IsDebugEnabled;
			bool isErrorDebugEnabled = logger.IsErrorEnabled;
			
            IGlobalConfiguration theGlobalConfig = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration();
			// The plugin directory setting is prefixed to the activity's plugin assembly name to
			// form the first argument of EventRaised.
			string pluginDirectory = theGlobalConfig.GetValue("PluginDirectory");
			
			if (isDebugEnabled)
			{
				logger.Debug("PluginDirectory: " + pluginDirectory);
			}
			
			WFProcessDef procDef = getProcess().getDefinition();
			WFActivityDef actDef = procDef.getActivityDef(getInternalTag());
			
			if (isDebugEnabled)
			{
				logger.Debug("WFProcessDef Id: " + procDef.getId());
				logger.Debug("WFActivityDef Id: " + actDef.getId());
			}
			
			// Joined with "/", e.g. directory "plugins" and assembly "Mail.dll" give
			// "plugins/Mail.dll".
			String assemblyFile = pluginDirectory + "/" + actDef.getPlugInAssembly();
			String theClassName = actDef.getPlugInClass();
			String theMethodName = actDef.getPlugInName();
				
			
			// Five definition-level values in a fixed order: context path, context, document
			// title, process reference id and host; the receiving method reads them by position.
			Object[] theDefParms = new Object[5];
			theDefParms[0] = procDef.getContextPath();
			theDefParms[1] = procDef.getContext();
			theDefParms[2] = procDef.getDocTitle();
			theDefParms[3] = getProcess().getReferenceId();
			theDefParms[4] = context.getHost();

			if (isDebugEnabled)
			{
				logger.Debug("Assembly File: " + assemblyFile);
				logger.Debug("Class Name (from WFActivityDef.getPlugInClass()): " + theClassName);
				logger.Debug("Context Path: " + procDef.getContextPath());
				logger.Debug("Context: " + procDef.getContext());
				logger.Debug("Doc Title: " + procDef.getDocTitle());
				logger.Debug("Reference Id: " + getProcess().getReferenceId());
				logger.Debug("Host: " + context.getHost());
			}
			
			// The process's assignment and history rows are handed to the plugin as DataTables.
			DataTable theAssignments = WFAssignmentHelper.queryByProcessId(context, getProcess().getId(), false);

			DataTable theHistory = WFProcessHelper.queryByProcessId(context, getProcess().getId(), false);

			// Six run-time values in a fixed order: process id, assignment id, plugin arguments,
			// history table, assignments table and internal tag.
			Object[] theProcParms = new Object[6];
			theProcParms[0] = getProcess().getId();
			theProcParms[1] = getId();
			theProcParms[2] = actDef.getPlugInArgs();
			theProcParms[3] = theHistory;
			theProcParms[4] = theAssignments;
			theProcParms[5] = getInternalTag();

			if (isDebugEnabled)
			{
				logger.Debug("Process Id: " + getProcess().getId());
				logger.Debug("Assignment Id: " + getId());
				logger.Debug("Internal Tag: " + getInternalTag());
				logger.Debug("Plugin Arguments: " + actDef.getPlugInArgs());
			}
				
			// EventRaised receives exactly these six arguments in this order, so changing the
			// order or count breaks the reflective call.
			Object[] theParms = new Object[6];
			theParms[0] = assemblyFile;
			theParms[1] = theClassName;
			theParms[2] = theMethodName;
			theParms[3] = theDefParms;
			theParms[4] = theProcParms;
			theParms[5] = theXml;

			// The factory is loaded from this fixed assembly name, not from assemblyFile; the
			// file, class and method names are only passed as arguments to EventRaised.
			String assemblyName = "DalsaLin, Version=5.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68";
			
			
			logger.Info("About to load assembly.");
			Assembly ass = System.Reflection.Assembly.Load(assemblyName);
			if (isDebugEnabled) 
			{
				logger.Debug("Assembly Name: " + assemblyName);
				logger.Debug("Assembly: " + ass);
			}
			logger.Info("Loaded assembly.");
			
			if (ass == null)
			{
				if (isErrorDebugEnabled)
				{
					logger.Error("Loaded assembly was null.");
				}
			}

			logger.Info("About to get type.");
			string typeName = "ZenteVex.Plugin.WFPluginFactory";
			Type fooType = ass.GetType(typeName);
			if (isDebugEnabled) 
			{
				logger.Debug("Type Name: " + typeName);
				logger.Debug("Type: " + fooType);
			}
			logger.Info("Got type.");
			if (fooType == null)
			{
				if (isErrorDebugEnabled)
				{
					logger.Error("Type was null.");
				}
			}

			logger.Info("About to get 'EventRaised' method.");
			// GetMethod without argument types finds the public method named EventRaised.
			MethodInfo methodInfo = fooType.GetMethod("EventRaised");
			if (isDebugEnabled)
			{
				logger.Debug("Method: " + methodInfo);
			}
			logger.Info("Got 'EventRaised' method.");
			if (methodInfo == null)
			{
				if (isErrorDebugEnabled)
				{
					logger.Error("Method was null.");
				}
			}

			logger.Info("About to create instance.");
			// CreateInstance with nonPublic false needs a public parameterless constructor on the
			// factory type.
			Object instance = System.Activator.CreateInstance(fooType, false);
			if (isDebugEnabled)
			{
				logger.Debug("Instance: " + instance);
			}
			logger.Info("Created instance.");

			logger.Info("About to invoke 'EventRaised'.");
			// Invoke returns object, so EventRaised must return a bool for this unboxing cast to
			// succeed.
			ret = (bool)methodInfo.Invoke(instance, theParms);
			logger.Info("Invoked 'EventRaised'.");

			trace_logger.Exiting();
			return ret;
		}		
		

		///<summary>
		///</summary>
		internal void invokePlugin(WFContext context, SVDateTime svDT)
		{
			trace_logger.Entering();
			
			// The plugin is first called without XML; only when it returns false is it called
			// again with XML from the context's source, and the result of that second call is not
			// used.
			bool processed = invokePluginHelper(context, false, svDT);
			if (!processed)
			{
				invokePluginHelper(context, true, svDT);
			}
			
			trace_logger.Exiting();
		}

		/// <summary>
		/// Determines whether [is false path] [the specified context].
		/// </summary>
		/// <param name="context">The context.</param>
		/// <param name="tag">The tag.</param>
		/// <returns>
		/// 	<c>true</c> if [is false path] [the specified context]; otherwise, <c>false</c>.
		/// </returns>
		internal bool isFalsePath(WFContext context, int tag)
		{
			trace_logger.Entering();
			
			// Reports whether the activity with this tag lies on a branch that will not run: it
			// follows incoming transitions back through activities that have no assignment until
			// it reaches one that does.
			bool falsePath = false;
			
			// An activity with no incoming transitions is never a false path.
			Object[] ins = getProcess().getDefinition().getIncomingTrans(tag);
			if (ins != null && ins.GetLength(0) != 0)
			{
				for (int j=0; j < ins.Length; j++) 
				{ 
					WFTransDef transition = (WFTransDef)ins[j];
					WFAssignment fromAssignment = getProcess().getAssignment(transition.getFromAct());
					// A predecessor without an assignment is examined recursively; as soon as one
					// such predecessor is not a false path, the answer is false.
					if (fromAssignment == null) 
					{
						falsePath = isFalsePath(context, transition.getFromAct());
						if (!falsePath) 
						{
							break;
						}
					}
					else 
					{
						// The first predecessor that has an assignment decides the answer and ends
						// the loop: it is a false path only if that activity is completed and its
						// non-empty transition condition evaluates to false.
						bool result = fromAssignment.getProcess().isActivityCompleted(fromAssignment.getInternalTag());
						
						if (result) 
						{
							Evaluator evaluator = new Evaluator(getProcess(), context, _svDT);
							// Example: transition 4 to 5 with condition "amount > 100", activity 4
							// completed and amount 50 gives true for tag 5; an empty condition, or
							// 4 not yet completed, gives false.
							if (transition.getCondition().Length > 0 && !evaluator.EvaluateLogicalExp(transition.getCondition())) 
							{
								falsePath = true;
							}
						}
						break;
					}
				}
			}
			
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Return: {0}", falsePath);
			}
			
			trace_logger.Exiting();
			return falsePath;
		}

		/// <summary>
		/// Determines whether [is ready to be assigned] [the specified context].
		/// </summary>
		/// <param name="context">The context.</param>
		/// <returns>
		/// 	<c>true</c> if [is ready to be assigned] [the specified context]; otherwise, <c>false</c>.
		/// </returns>
		internal bool isReadyToBeAssigned(WFContext context)
		{
			trace_logger.Entering();
			
			// Xor activities skip the check and are always ready, so any one incoming branch is
			// enough to start them.
			bool ret = true;
			
			// Every other type needs each incoming transition satisfied, and the first unsatisfied
			// one returns false; an activity with no incoming transitions is ready.
			if (getProcess().getDefinition().getActivityDef(getInternalTag()).getType() != WFActivityType.Xor)
			{
				Object[] ins = getProcess().getDefinition().getIncomingTrans(getInternalTag());
				if (ins != null && ins.GetLength(0) != 0)
				{
					for (int j=0; j < ins.GetLength(0); j++) 
					{
						WFTransDef transition = (WFTransDef)ins[j];
						WFAssignment fromAssignment = getProcess().getAssignment(transition.getFromAct());
						
						// A predecessor with an assignment must be completed and, unless the
						// definition's engine version is 2, its transition condition must hold
						// when non-empty.
						if (fromAssignment != null)
						{
							if (!fromAssignment.getProcess().isActivityCompleted(fromAssignment.getInternalTag()))
							{
								ret = false;
								break;
							}
							else
							{
								if (fromAssignment.getProcess().getDefinition().getEngineVerion() != 2) 
								{
									Evaluator evaluator = new Evaluator(getProcess(), context, _svDT);
									if (transition.getCondition().Length > 0 && !evaluator.EvaluateLogicalExp(transition.getCondition())) 
									{
										ret = false;
										break;
									}
								}
							}
						}
						else 
						{
							// A predecessor without an assignment does not hold the activity back
							// only when it lies on a false path, i.e. a branch that was decided
							// against.
							if (!isFalsePath(context, transition.getFromAct()))
							{
								ret = false;
								break;
							}
						}
					}
				}
			}
				
			trace_logger.Exiting();
			return ret;
		}
		
		/// <summary>
		/// Reassigns the performer.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <param name="actorId">The actor id.</param>
		/// <returns></returns>
		internal WFAssignment reAssignPerformer(WFContext context, String actorId)
		{
			trace_logger.Entering();
			
			WFAssignment theAssignment = null;
			
			// Only Assigned or Active assignments can be handed over, and only to a different
			// actor by case-insensitive comparison; otherwise nothing changes and null is
			// returned.
			if (getStatus() == WFAssignmentState.Active || getStatus() == WFAssignmentState.Assigned)
			{
				if (!(getActor().ToLower() == actorId.ToLower()))
				{
					
					WFEvent theEvent = null;

					// adding new assignment
					WFAssignment newAssignment = new WFAssignment(this, _svDT);

					// generic clean up
					newAssignment.setUserId(0);
					// The copy was taken before this assignment is marked, so it does not inherit
					// the completion time or ReAssigned status set just below.
					newAssignment.setReviewDate(DateTime.MinValue);
					newAssignment.setStatus(WFAssignmentState.Assigned);
					newAssignment.setActor(actorId);

					DateTime dt = new DateTime();
					dt = DateTime.UtcNow;
					// The old assignment is closed with the current UTC time and the ReAssigned
					// status before the process marks it as history.
					setCompletedDate(dt);
					setStatus(WFAssignmentState.ReAssigned);
					getProcess().markAssignmentHistory(this);
					
					getProcess().addAssignment(newAssignment);
					
					// Listeners hear about the new assignment starting before the old one
					// completing.
					if (context.getWorkflowListener() != null) 
					{
						context.getWorkflowListener().AssignmentStarted(context, newAssignment);
						context.getWorkflowListener().AssignmentCompleted(context, this);
					}
					
					// A Notify event is queued for the new actor only; the old actor gets no event
					// here.
					theEvent = new WFEvent(newAssignment, newAssignment.getInternalTag(), WFEventType.Notify, newAssignment.GetEmailFormattingType(), _svDT);
					context.addEvent(theEvent);

					theAssignment =  newAssignment;
				}
			}
			
			trace_logger.Exiting();
			return theAssignment;
		}

		/// <summary>
		/// Assigns the performers.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <returns></returns>
		internal bool assignPerformers(WFContext context)
		{
			trace_logger.Entering();

			bool theReturnBoolean = false;
			object[] performers;
			WFEvent theEvent = null;
			
			// No performer definition, or an empty performer list after the optional filter,
			// queues a NoPerformer event and returns false, which start turns into a
			// MissingParticipant exception.
			WFPerformerDef thePerformerDef = getProcess().getDefinition().getPerformerDef(context, getProcess().getDefinition().getActivityDef(getInternalTag()).getPerformer());
			if (thePerformerDef == null)
			{
				theEvent = new WFEvent(this, getInternalTag(), WFEventType.NoPerformer, GetEmailFormattingType(), _svDT);
				context.addEvent(theEvent);
			}
			else
			{
				performers = getProcess().getPerformers(context, getProcess().getDefinition().getActivityDef(getInternalTag()).getPerformer());

				// The context's performer filter, when set, may shrink or reorder the list before
				// any assignment is made.
				if (context.getPerformerFilter() != null)
				{
					performers = context.getPerformerFilter().Filter(context, getProcess(), this, performers);
				}

				if (performers == null || performers.Length == 0)
				{
					theEvent = new WFEvent(this, getInternalTag(), WFEventType.NoPerformer, GetEmailFormattingType(), _svDT);
					context.addEvent(theEvent);
				}
				else
				{
					// One slot per performer, with this assignment in slot 0; copies fill the
					// other slots only for TeamFromRole performer definitions, so for other types
					// only the first performer is assigned and the null slots are skipped.
					Object[] assignments = new Object[performers.Length];
					assignments[0] = this;
				
					int j;
					for (j = 1; j < performers.Length; j++) 
					{
						if (thePerformerDef.getType() == WFPerformerType.TeamFromRole)
						{
							assignments[j] = new WFAssignment(this, _svDT);
							getProcess().addAssignment((WFAssignment)assignments[j]);
						}
					}
					
					// i moves with every slot, null or not, so performers[i] always pairs with
					// assignments[i].
					int i = 0;
					foreach (WFAssignment theAssignment in assignments)
					{
						WFAssignment oneAssignment = theAssignment;
						IPerformer _performer = (IPerformer)performers[i++];

						if (oneAssignment != null) 
						{
							oneAssignment.setStatus(WFAssignmentState.Assigned);

							oneAssignment.setActor(_performer.Key);

							logger.Info("About to retrieve delegates.");
							// The delegations of the performer being assigned are scanned in
							// returned order and the first one that matches this process wins.
							WFDelegation[] delegates = WFDelegation.GetDelegations(context, _performer.Key);
							WFDelegation theDel = null;
							if (delegates != null && delegates.Length > 0) {
								logger.Info("Retrieved non-null delegates.");
								logger.Info("About to pick the first that matches.");
								
								WFProcess thisWFProcess = getProcess();
								WFProcessDef thisWFDef = thisWFProcess.getDefinition();
								for (int j2 = 0; j2 < delegates.Length; j2++) {
									theDel = delegates[j2];	
									switch (theDel.getType())
									{
										// All matches any process; the name tests compare the
										// process definition name with the delegation value, and
										// an empty value never matches.
										case (int)WFDelegationType.All:
											logger.Info("Found a delegation that matches everything.");
											break;
										case (int)WFDelegationType.NameStartsWith:
											logger.Info("About to test if the process name starts with the value.");
											String pattern = theDel.getValue();
											if (pattern != null && pattern.Length > 0) {
												if (!thisWFDef.getName().StartsWith(pattern)) {
													logger.Info("The process name does not start with the value.");
													theDel = null;
												} else {
													logger.Info("The process name starts with the value.");
												}
											} else {
												theDel = null;
											}
											break;
										case (int)WFDelegationType.NameEndsWith:
											logger.Info("About to test if the process name ends with the value.");
											pattern = theDel.getValue();
											if (pattern != null && pattern.Length > 0) {
												if (!thisWFDef.getName().EndsWith(pattern)) {
													logger.Info("The process name does not end with the value.");
													theDel = null;
												} else {
													logger.Info("The process name ends with the value.");
												}
											} else {
												theDel = null;
											}
											break;
										case (int)WFDelegationType.NameContains:
											logger.Info("About to test if the process name contains the value.");
											pattern = theDel.getValue();
											if (pattern != null && pattern.Length > 0) {
												if (thisWFDef.getName().IndexOf(pattern) == -1) {
													logger.Info("The process name does not contain the value.");
													theDel = null;
												} else {
													logger.Info("The process name contains the value.");
												}
											} else {
												theDel = null;
											}
											break;
										case (int)WFDelegationType.ExtendedAttributesMatch:
											logger.Info("About to test if the process extended attributes contains the key/value pair.");
											pattern = theDel.getValue();
											String key = theDel.getKey();
											if (pattern != null && pattern.Length > 0 && key != null && key.Length > 0) {
												// Matches only when the process has an extended
												// attribute with this key whose value, cast to
												// string, equals the delegation value.
												if (thisWFProcess.getAttributes() == null || thisWFProcess.getAttributes()[key] == null || (string)((WFAttribute)thisWFProcess.getAttributes()[key]).getValue() != pattern) {
													logger.Info("The process extended attributes do not contain the key/value pair.");
													theDel = null;
												} else {
													logger.Info("The process' extended attributes contain the key/value pair.");
												}
											} else {
												theDel = null;
											}
											break;
									}
							
									// A delegation type that none of the cases handles leaves
									// theDel set, so it also counts as a match.
									if (theDel != null) break;
								}
						
								if (theDel != null) {
									WFDelegation theDelegation = (WFDelegation)theDel;

									// A performer record for the delegate is stored with ProcId 0
									// before the assignment is handed over to the delegate's
									// login.
									WFPerformer p = new WFPerformer(getProcess().getId(), _performer.PerformerDefName, theDelegation.getDelegateLoginName(), theDelegation.getDelegateEMail(), theDelegation.getDelegateFullName(), theDelegation.getDelegateLoginName());
									p.ProcId = 0; // Ensure without doubt that this is an unsaved WFPerformer.
									p.store(context);
									// reAssignPerformer creates the delegate's assignment and
									// queues its Notify event; if the delegate login equals the
									// current actor it does nothing, yet the note is still set and
									// no event is queued.
									oneAssignment.reAssignPerformer(context, theDelegation.getDelegateLoginName());
									oneAssignment.setNote("Delegated to " + theDelegation.getDelegateFullName());
								}
							}
							
							// Without a matching delegation the assigned performer gets the Notify
							// event directly.
							if (theDel == null) {
								logger.Info("No delegates existed.");
								theEvent = new WFEvent(oneAssignment, oneAssignment.getInternalTag(), WFEventType.Notify, oneAssignment.GetEmailFormattingType(), _svDT);
								context.addEvent(theEvent);
							}
						}
					}
		
					// Reported as success once at least one performer was found, even when null
					// slots left some performers without an assignment.
					theReturnBoolean = true;
				}
			}
			
			trace_logger.Exiting();
			return theReturnBoolean;
		}

		///<summary>
		///</summary>
		public string getStatusText()
		{	
			// For Approved, Rejected or Completed a non-empty disposition is shown instead of the
			// state name, e.g. Approved with disposition "Accepted" gives "Accepted".
			if (this.getStatus() == WFAssignmentState.Approved || this.getStatus() == WFAssignmentState.Rejected || this.getStatus() == WFAssignmentState.Completed)
			{
				string theDisposition = getDisposition();
				if (theDisposition != null && theDisposition.Length > 0)
				{
					return theDisposition;
				}
			}

			// Otherwise the enum member name is returned, e.g. "Assigned".
			return ((WFAssignmentState)getStatus()).ToString();
		}

		/// <summary>
		/// Starts the loop.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <returns></returns>
		internal WFAssignment startLoop(WFContext context)
		{
			trace_logger.Entering();
			
			WFAssignment assignment = null;
			
			// Non-loop activities get null.
			if (getProcess().getDefinition().getActivityDef(getInternalTag()).getType() == WFActivityType.Loop)
			{
				string condition = getProcess().getDefinition().getActivityDef(getInternalTag()).getCondition();

				// A While_Cond loop tests its condition before the first iteration and returns
				// null when a non-empty condition is false; other loop types always enter at least
				// once.
				if (getProcess().getDefinition().getActivityDef(getInternalTag()).getLooptype() == LoopType.While_Cond)
                {
					Evaluator evaluator = new Evaluator(getProcess(), context, _svDT);
					if (condition.Length > 0 && !evaluator.EvaluateLogicalExp(condition))
					{
						trace_logger.Exiting();
						return assignment;
					}
				}

				// A new instance of the loop's start activity is created and added to the process;
				// it is returned but not started here.
				WFActivityDef myDef = getProcess().getDefinition().getLoopStartDef(getInternalTag());
				if (myDef != null)
				{
					WFAssignment newAssignment = myDef.createInstance(getProcess(), _svDT);
					newAssignment.getProcess().addAssignment(newAssignment);
					assignment = newAssignment;
				}
			}

			trace_logger.Exiting();
			return assignment;
		}
		
		/// <summary>
		/// Ends the loop.
		/// </summary>
		/// <param name="context">The context.</param>
		internal void endLoop(WFContext context)
		{
			trace_logger.Entering();
			
            if (getProcess().getDefinition().getActivityDef(getInternalTag()).getType() == WFActivityType.Loop)
            {
				string condition = getProcess().getDefinition().getActivityDef(getInternalTag()).getCondition();
				
				// The block's assignments are completed before the condition is evaluated, so the
				// condition sees the values set during this iteration.
				getProcess().completeBlockAssingment(getInternalTag());
				
				Evaluator evaluator = new Evaluator(getProcess(), context, _svDT);
				
				// An empty condition counts as true: a While_Cond loop then repeats and any other
				// loop type stops.
				bool cond = true;
				if (condition.Length > 0)
				{
					cond = evaluator.EvaluateLogicalExp(condition);
				}

				bool loopAgain;
				// While_Cond repeats while the condition holds; any other loop type repeats until
				// it holds, e.g. condition "count >= 3" true ends the loop.
				if (getProcess().getDefinition().getActivityDef(getInternalTag()).getLooptype() != LoopType.While_Cond)
				{
					loopAgain = !cond;
				}
				else
				{
					loopAgain = cond;
				}

				if (!loopAgain)
				{
					complete(context, false);
				}
				else 
				{
					// The finished iteration's block goes to history before the next one starts,
					// so it does not stay among the current assignments.
					getProcess().moveBlockToHistory(getInternalTag());
					WFAssignment newAssignment = startLoop(context);
					if (newAssignment != null) 
					{
						// Each iteration starts from inside the previous one's call chain, so
						// recursion deepens per iteration; at 40 nested iterations on this
						// instance the run stops with an exception.
						if (loopVisitedStack.Count < 40)
						{
							loopVisitedStack.Push(this.getInternalTag());
							newAssignment.start(context);
							loopVisitedStack.Pop();
						}
						else 
						{
							String loopActName = this.getProcess().getDefinition().getActivityDef(this.getInternalTag()).getName();
							String errmsg = "The loop '" + loopActName + "' has repeated more than 40 times and a stack overflow is imminent. Execution must be halted.";
							logger.Error(errmsg);
							throw new System.Exception(errmsg);
						}
					}
					else 
					{
						// startLoop returns null when a While_Cond condition has become false or
						// there is no start activity, and the loop then completes.
						complete(context, false);
					}
				}
            }

			trace_logger.Exiting();
		}
		
		/// <summary>
		/// Starts the specified context.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <returns></returns>
		internal bool start(WFContext context)
		{
			trace_logger.Entering();
			
			bool ret = true;
			
			// Three outcomes: finished assignments are left alone and return true, assignments
			// whose predecessors are not ready return false, and all others are stamped, given a
			// due date and run by activity type.
			if (isCompletedAssignment())
			{
				// Nothing to do for a completed assignment.
			}
			else if (!isReadyToBeAssigned(context))
			{
				logger.Info("Assignment is not ready to be assigned.");
				ret = false;
			}
			else 
			{
				// This local shadows the field; setAssignedDate is what records the UTC start
				// time.
				DateTime _assignedDate = new DateTime();
				_assignedDate = DateTime.UtcNow;
				setAssignedDate(_assignedDate);
				
				// The due date is computed only after the assigned date is set, though
				// calculateDueDate itself starts from the current time.
				calculateDueDate();
			
				WFActivityDef ad = getProcess().getDefinition().getActivityDef(getInternalTag());
				WFActivityType type = ad.getType();

				switch(type) 
				{
					case WFActivityType.Activity:
					case WFActivityType.Approval:
						// Activity and Approval wait for people: performers are assigned and the
						// assignment stays Assigned until completed from outside.
						bool assigned = assignPerformers(context);

						if (!assigned) 
						{
							string message = string.Format(rm.GetString("WFAssignment.MissingParticipant"), getProcess().getDefinition().getActivityDef(getInternalTag()).getPerformer());
							throw new Exception(message);
						}
						
						if (context.getWorkflowListener() != null) 
						{
							// Every assignment of the process in the Assigned state is reported,
							// including any that were already assigned earlier.
							foreach (WFAssignment theAssignment in getProcess().GetAssignments())
							{
								if (theAssignment.getStatus() == WFAssignmentState.Assigned)
								{
									context.getWorkflowListener().AssignmentStarted(context, theAssignment);
								}
							}
						}
						break;
					// Notification, Start, Set and any unhandled type complete at once, which
					// continues into the following activities within this same call.
					case WFActivityType.Notification:
						setStatus(WFAssignmentState.Active);
						WFEvent _event1 = new WFEvent(this, getInternalTag(), WFEventType.Notify, GetEmailFormattingType(), _svDT);
						context.addEvent(_event1);
						complete(context, false);
						break;
					// A Loop stays Active while its iterations run and completes at once when
					// startLoop returns null.
					case WFActivityType.Loop:
						setStatus(WFAssignmentState.Active);
						WFAssignment theNewAssignment = startLoop(context);
						if (theNewAssignment == null) 
						{
							complete(context, false);
						}
						else 
						{
							theNewAssignment.start(context);
						}
						break;
					case WFActivityType.Start:
						// Only a top-level Start (BlockID -1) takes the Originator as actor, and
						// only when exactly one Originator is found.
						if (getBlockID() == -1) 
						{
							object[] _performers = getProcess().getPerformers(context, "Originator");
							
							if (_performers != null && _performers.Length == 1) 
							{
								IPerformer _performer = (IPerformer)_performers[0];

								setActor(_performer.Key);
							}
						}

						setStatus(WFAssignmentState.Active);
						complete(context, false);
						break;
					case WFActivityType.Action:
						setStatus(WFAssignmentState.Active);
						invokePlugin(context, _svDT);

						// An asynchronous plugin that the web application allows stays Assigned
						// and waits; any other Action completes right after the plugin returns.
						if (!ad.getPlugInSync() && ad.isASyncAllowed(context.GetConfigurationContext().WebAppGuid))
						{
							this.setStatus(WFAssignmentState.Assigned);
						}
						else 
						{
							complete(context, false);
						}
						break;
					case WFActivityType.Set:
						setStatus(WFAssignmentState.Active);
						setValues(context);
						complete(context, false);
						break;
					default:
						//unknown activity type
						setStatus(WFAssignmentState.Active);
						complete(context, false);
						break;
				}
				ret = true;
			}
			trace_logger.Exiting();
			return ret;
		}
		///<summary>
		///<param name="context"></param>
        ///<param name="currentAssignment"></param>
		///</summary>
		internal bool start(WFContext context, WFAssignment currentAssignment)
		{
			// Behaves exactly like start(context) except for listener reporting; complete uses
			// this overload when it starts the activities that follow.
			trace_logger.Entering();
			
			bool ret = true;
			
			if (isCompletedAssignment())
			{
				// Nothing to do for a completed assignment.
			}
			else if (!isReadyToBeAssigned(context))
			{
				logger.Info("Assignment is not ready to be assigned.");
				ret = false;
			}
			else 
			{
				DateTime _assignedDate = new DateTime();
				_assignedDate = DateTime.UtcNow;
				setAssignedDate(_assignedDate);
				
				calculateDueDate();
			
				WFActivityDef ad = getProcess().getDefinition().getActivityDef(getInternalTag());
				WFActivityType type = ad.getType();

				switch(type) 
				{
					case WFActivityType.Activity:
					case WFActivityType.Approval:
						bool assigned = assignPerformers(context);

						if (!assigned) 
						{
							string message = string.Format(rm.GetString("WFAssignment.MissingParticipant"), getProcess().getDefinition().getActivityDef(getInternalTag()).getPerformer());
							throw new Exception(message);
						}
						
						if (context.getWorkflowListener() != null) 
						{
							// Uses each pending event's own assignment status, so only event
							// assignments that are Assigned are reported.
							foreach (WFEvent _event in context.getEvents()) {
								// Events without an assignment are skipped.
								WFAssignment theAssignment = _event.getAssignment();
								if (theAssignment != null && theAssignment.getStatus() == WFAssignmentState.Assigned)
								{
									context.getWorkflowListener().AssignmentStarted(context, theAssignment);
								}
							}
						}
						break;
					case WFActivityType.Notification:
						setStatus(WFAssignmentState.Active);
						WFEvent _event1 = new WFEvent(this, getInternalTag(), WFEventType.Notify, GetEmailFormattingType(), _svDT);
						context.addEvent(_event1);
						complete(context, false);
						break;
					case WFActivityType.Loop:
						setStatus(WFAssignmentState.Active);
						WFAssignment theNewAssignment = startLoop(context);
						if (theNewAssignment == null) 
						{
							complete(context, false);
						}
						else 
						{
							theNewAssignment.start(context);
						}
						break;
					case WFActivityType.Start:
						if (getBlockID() == -1) 
						{
							object[] _performers = getProcess().getPerformers(context, "Originator");
							
							if (_performers != null && _performers.Length == 1) 
							{
								IPerformer _performer = (IPerformer)_performers[0];

								setActor(_performer.Key);
							}
						}

						setStatus(WFAssignmentState.Active);
						complete(context, false);
						break;
					case WFActivityType.Action:
						setStatus(WFAssignmentState.Active);
						invokePlugin(context, _svDT);

						if (!ad.getPlugInSync() && ad.isASyncAllowed(context.GetConfigurationContext().WebAppGuid))
						{
							this.setStatus(WFAssignmentState.Assigned);
						}
						else 
						{
							complete(context, false);
						}
						break;
					case WFActivityType.Set:
						setStatus(WFAssignmentState.Active);
						setValues(context);
						complete(context, false);
						break;
					default:
						//unknown activity type
						setStatus(WFAssignmentState.Active);
						complete(context, false);
						break;
				}
				ret = true;
			}
			trace_logger.Exiting();
			return ret;
		}

		/// <summary>
		/// Completes the specified context.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <param name="approved">if set to <c>true</c> [approved].</param>
		internal void complete(WFContext context, bool approved)
		{
			trace_logger.Entering();
			
			// Only Assigned, Active or Blocked assignments can complete; any other state is logged
			// and nothing changes.
			if (getStatus() != WFAssignmentState.Assigned && getStatus() != WFAssignmentState.Active && getStatus() != WFAssignmentState.Blocked)
			{
				logger.Info("The status is not correct to complete.");
			}
			else 
			{
				int i;
				WFActivityDef thisDef = getProcess().getDefinition().getActivityDef(getInternalTag());

				// If this is an And join and there is still sub process pending
				// which indicate it is not completed yet, simply return
				if (thisDef.getType() == WFActivityType.And) 
				{
					// An And join with sub-processes still pending returns before any state
					// change, so it can be completed later.
					if (getProcess().hasPendingSubProcess(context, getInternalTag())) 
					{
						trace_logger.Exiting();
						return; // There are still sub process pending.
					}
				}

                DateTime dt = new DateTime();
                dt = DateTime.UtcNow;
                // The completion time is set before the outcome so it is recorded for approvals
                // and plain activities alike.
                setCompletedDate(dt);

				if (logger.IsDebugEnabled) 
				{
					logger.Debug("About to complete assignment named '{0}'.", thisDef.getName());
				}
				
				// Approvals end as Approved or Rejected according to the approved flag and take
				// the matching disposition text when one is defined; every other type ends as
				// Completed.
				if (thisDef.getType() == WFActivityType.Approval) 
				{
					if (approved) 
					{
						setStatus(WFAssignmentState.Approved);
						if (thisDef.getApproveDispositionText() != null && thisDef.getApproveDispositionText().Length > 0) 
						{
							setDisposition(thisDef.getApproveDispositionText());
						}
					}
					else 
					{
						setStatus(WFAssignmentState.Rejected);
						if (thisDef.getRejectDispositionText() != null && thisDef.getRejectDispositionText().Length > 0) 
						{
							setDisposition(thisDef.getRejectDispositionText());
						}
					}
					// Records this actor as the process's last approver, then asks the process to
					// complete the approval activity.
					getProcess().setLastApprover(getActor());
					getProcess().completeApprovalType(getInternalTag());
					// After the approval is recorded, every assignment of the process still marked
					// dirty is reported as completed.
					foreach (WFAssignment theAssignment in getProcess().GetAssignments())
					{
						if (theAssignment.isDirty() && context.getWorkflowListener() != null)
						{
							// Reported only when a workflow listener is set.
							context.getWorkflowListener().AssignmentCompleted(context, theAssignment);
						}
					}
				}
				else 
				{
					// Non-approval activities take the approve disposition text when one is
					// defined.
					setStatus(WFAssignmentState.Completed);
					if (thisDef.getApproveDispositionText() != null && thisDef.getApproveDispositionText().Length > 0) 
					{
						setDisposition(thisDef.getApproveDispositionText());
					}

					// Of the non-approval types, only Activity completions are reported to the
					// listener here.
					if (thisDef.getType() == WFActivityType.Activity && context.getWorkflowListener() != null) 
					{
						context.getWorkflowListener().AssignmentCompleted(context, this);
					}
				}
		
				// Follow-up work happens only once the process reports the whole activity as
				// completed.
				if (getProcess().isActivityCompleted(getInternalTag())) 
				{
					// Action and Set activities are skipped here because setValues does nothing
					// for Action and start already ran it for Set.
					if (thisDef.getType() != WFActivityType.Action && thisDef.getType() != WFActivityType.Set) 
					{
						setValues(context);
					}

					if (thisDef.getType() == WFActivityType.End) 
					{
						// An End inside a loop block hands control to the loop's assignment
						// through endLoop; a top-level End completes the whole process with the
						// activity's disposition.
						if (thisDef.getBlockID() > 0) 
						{
							WFAssignment loop = getProcess().getAssignment(getBlockID());
							loop.endLoop(context);
						}
						else
						{
							DispositionType theDispositionType = thisDef.getDisposition();

							getProcess().Complete(context, theDispositionType);
						}
					}
					else 
					{
						object [] trans = getProcess().getDefinition().getOutGoingTrans(getInternalTag());
						
						// A null transition list is an error, while an empty list just lets the
						// activity end here without blocking.
						if(trans == null) 
						{
							logger.Error("No outgoing transitions found for " + thisDef.getName());
							String msg = String.Format(rm.GetString("WFAssignment.NoOutgoingTransitions"), thisDef.getName());
							throw new Exception(msg);
						} 
						
						ArrayList startActs = new ArrayList();
						// Set when a target is already finished and its transition condition
						// holds, meaning the branch was taken earlier; this stops the Blocked
						// handling below.
						bool sparrowBlockage = false;
						Evaluator evaluator=null;
						for (i=0; i < trans.GetLength(0); i++) 
						{
							WFTransDef transition = (WFTransDef)trans[i];
							WFAssignment assignment = getProcess().getAssignment(transition.getToAct());
							// Targets that are already finished are never started again.
							if (assignment != null && assignment.isCompletedAssignment()) 
							{
								evaluator = new Evaluator(getProcess(), context, _svDT);
								if (evaluator.EvaluateLogicalExp(transition.getCondition())) 
								{
									sparrowBlockage = true;
								}
							} 
							else 
							{
								evaluator = new Evaluator(getProcess(), context, _svDT);
								// An empty condition always passes; a missing target is created
								// from its activity definition and added to the process before
								// being queued. Example: conditions "amount > 100" to 4 and none
								// to 5 with amount 50 queue only 5.
								if (transition.getCondition().Length <= 0 || evaluator.EvaluateLogicalExp(transition.getCondition())) 
								{
								
									if (assignment == null)
									{
										assignment = getProcess().getDefinition().getActivityDef(transition.getToAct()).createInstance(getProcess(), _svDT);
									}
									startActs.Add(assignment);
									assignment.getProcess().addAssignment(assignment);
								}
							}
						}
						
						// When transitions exist but none was taken and no earlier branch applies,
						// the assignment becomes Blocked with an event and an exception; complete
						// accepts Blocked, so it can be retried later.
						if (trans.Length > 0 && startActs.Count == 0) 
						{
							if (!sparrowBlockage) 
							{
								WFEvent _event = new WFEvent(this, getInternalTag(), WFEventType.Blocked, GetEmailFormattingType(), _svDT);
								context.addEvent(_event);
								setStatus(WFAssignmentState.Blocked);
								String msg = String.Format(rm.GetString("WFAssignment.Blocked"), getProcess().getDefinition().getActivityDef(getInternalTag()).getName());
								throw new Exception(msg);
							}
						} 
						else 
						{
							foreach(WFAssignment theAssignment in startActs)
							{
								// Successors whose predecessors are not all done yet are taken
								// back out of the process instead of staying as not-ready
								// assignments.
								if (!theAssignment.start(context, theAssignment))
								{
									theAssignment.getProcess().removeAssignment(theAssignment);
								}
							}
						}				
					}
				}
			}

			trace_logger.Exiting();
		}	
	}
}

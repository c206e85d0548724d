/*
 * Models one workflow process instance: its WFPROCESS row fields, current and history assignments,
 * named attributes and subprocess registry entries. The static query and fetch methods load them,
 * and updateProcess writes them back by storing the process row and then each dirty child in one
 * transaction. Variables resolve through a per-instance cache, a pluggable IWFVariables
 * implementation and the attribute table. Lifecycle operations such as start, CompleteAssignment,
 * CancelProcess and ForcedComplete check the status and change assignments in memory. They then
 * persist, run the disposition handler, fire queued events and run post executors. Most setters
 * raise the dirty flag; a store or a full load clears it.
 */
using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Collections;
using System.IO;
using System.Resources;
using System.Reflection;
using System.Globalization;
using System.Data.SqlTypes;
using System.Collections.Generic;
using ZenteVex.WorkFlow;
using ZenteVex.WorkFlow.Eval;
using ZenteVex.SVCore;
using ZenteVex.SVRemotable;


namespace ZenteVex.WorkFlow
{
	/// <summary>
	/// Implements IWFVariables so an evaluator can resolve names against the process itself. The
	/// interface overloads that take an explicit reference id return null, empty or nothing here.
	/// The single-name overloads do the work, scoped by this process's own referenceId.
	/// </summary>
	public class WFProcess: IWFVariables
	{
		/// <summary>
		/// Stays -1 until the first store inserts the row. store uses -1 to choose insert over
		/// update, then replaces it with the identity value the database generated.
		/// </summary>
		private long id = -1;
		private string name;
		private string referenceId = "";
		private string referenceId2 = "";
		private string miscInfo = "";
		private string taskItemTitle = "";
		private string itemXml = "";
		private string lastApprover = "";
		/// <summary>
		/// Written to the CreationDate column. The constructor sets it to the current UTC time, and
		/// start overwrites it when the process begins.
		/// </summary>
		private DateTime startDate;
		private DateTime completionDate;
		/// <summary>
		/// A DateTime left at its default (year 1) counts as unset: store writes SQL NULL for
		/// DueDate or CompletionDate whenever the year is not greater than 1.
		/// </summary>
		private DateTime dueDate;
		private WFProcessState status;
		/// <summary>
		/// Holds only current assignments (history flag 0). markAssignmentHistory moves items into
		/// the history list, and lookups such as getAssignment and getAssignmentById search this
		/// list alone.
		/// </summary>
		private ArrayList assignments;
		private long definitionId = -1;
		private WFProcessDef definition;
		private string definitionName;
		private string originator;
		/// <summary>
		/// Resolves variables that are not process attributes and answers role and swimlane
		/// queries. The role and swimlane methods return false or an empty string while it is null.
		/// </summary>
		private IWFVariables iVariablesImpl;
		/// <summary>
		/// getPerformers and getPerformerByKey query WFPerformer only while this is null; otherwise
		/// they return null.
		/// </summary>
		private IPerformer iPerformerImpl;
		/// <summary>
		/// Receives the completed, approved and rejected callbacks from processDisposition. The
		/// constructor installs a WFDisposition, and setDispositionInterface can replace it.
		/// </summary>
		private IWFDisposition iDispositionImpl;
		/// <summary>
		/// Row version of the WFPROCESS record as last seen. The update statement only matches a
		/// row whose TimeStamp still equals it, so the value is reread after every store and after
		/// post executors run.
		/// </summary>
		private SqlBinary timestamp;
		/// <summary>
		/// Complete copies the process id into this value once the process has been stored.
		/// </summary>
		private long seqno;
		/// <summary>
		/// Starts true so a freshly built process is written on its first updateProcess. Loaders
		/// fill the instance through setters that raise it, then clear it.
		/// </summary>
		private bool dirty = true;
		private ArrayList history = new ArrayList();
		/// <summary>
		/// Maps attribute name to WFAttribute. A variable name with a leading dot, such as .Amount,
		/// reads or writes the entry stored under Amount.
		/// </summary>
		private Hashtable attributes = new Hashtable();
		private string note = "";
        /// <summary>
        /// Stored as the text No or Yes; ForcedComplete sets Yes.
        /// </summary>
        private string isForced = "No";
		private string signature;
		private byte[] salt;
		private bool inactive;
		/// <summary>
		/// WFSubProcRegistry entries for child processes adopted by this process, each tied to a
		/// sync node. hasPendingSubProcess reads them, and a completing child's
		/// updateParentRegistry marks them done.
		/// </summary>
		private ArrayList subProcessReg = new ArrayList();
		/// <summary>
		/// Zero means no parent: Complete updates a parent registry only when this is greater than
		/// zero.
		/// </summary>
		private long parentProcessId;
		private int parentSyncNode;
		private string inheritanceLabel;
		private ILicenseHook licenseHook;
		/// <summary>
		/// New processes carry 2 until a loaded row or setArchivalStatus replaces it.
		/// </summary>
		private int archivalStatus = 2;
		private SVDateTime _svDT;

		/// <summary>
		/// The disposition handler defaults to WFDisposition, the assignment list starts empty and
		/// the creation date starts at the current UTC time. svDT is handed on to the assignments,
		/// events and definitions this instance creates or loads.
		/// </summary>
		public WFProcess(SVDateTime svDT)
		{
			startDate = new DateTime();
			startDate = DateTime.UtcNow;
			assignments = new ArrayList();
			iDispositionImpl = new WFDisposition();
			_svDT = svDT;
		}

		public override String ToString()
		{
			return "WFProcess: id=" + id + ", reference id: " + referenceId + ", reference id2: " + referenceId2;
		}

		public void setLicenseHook(ILicenseHook theLicenseHook)
		{
			licenseHook = theLicenseHook;
		}

		/// <summary>
		/// Keyed by the full variable name as given, prefix included. getVariable and
		/// GetNativeVariable both fill it, and setVariable removes the entry it changed. A value
		/// cached by one getter is therefore returned unchanged by the other: a Boolean first read
		/// through getVariable comes back from GetNativeVariable as 1.0 or 0.0.
		/// </summary>
		Hashtable variableCache = new Hashtable();

		public SVDateTime svDT
		{
			get { return _svDT; }
			set { _svDT = value; }
		}
		/// <summary>
		/// Set variable within the scoop(container) defined by processes referenceId
		/// </summary>
		/// <param name="varName"></param>
		/// <param name="val"></param>
		public void setVariable(String varName, Object val)
		{
			trace_logger.Entering();
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Variable Name: {0}", varName);
				logger.Debug("Value: {0}", val);
			}		
			WFAttribute v = null;
			// A leading dot selects the process attribute named by the rest of the string. An
			// empty varName makes Substring throw before any lookup.
			if (varName.Substring(0, 1) == ".")
			{
				v = getAttribute(varName.Substring(1, varName.Length - 1));
				if (v != null)
				{
					v.setValue(val);
					// Dropping the cached entry makes the next read go back to the attribute
					// instead of returning the old value.
					variableCache.Remove(varName);
				}
				else
				{
					// Unlike the getters, writing an undefined attribute is an error rather than a
					// silent miss.
					logger.Error("Undefined variable '" + varName + "'");
					String msg = String.Format(rm.GetString("WFProcess.UndefinedVariable"), varName);
					throw new Exception(msg);
				}
			}
			else
			{
				IWFVariables iVariablesImp = iVariablesImpl;
				// A leading slash marks an XPath-style name, which is routed to the sub-variable
				// implementation. Other names go to the main implementation, scoped by this
				// process's referenceId.
				if(varName.StartsWith("/"))
				{
					iVariablesImp = iVariablesImpl.getSubVariableInt();
				}
				try
				{
					iVariablesImp.setVariable(getReferenceId(), varName, val);
					variableCache.Remove(varName);
				}
				catch(Exception ex)
				{
					logger.Error("Exception thrown: {0}", ex.ToString());
					throw ex;	
				}
			}
			trace_logger.Exiting();
		}

		/// <summary>
		/// Interface overload taking an explicit reference id; it does nothing here, because the
		/// process scopes writes by its own referenceId.
		/// </summary>
		public void setVariable(String referenceId, String varname, Object val)
		{
		}

		public object[] getVariables(String varName)
		{
			return new object[0];
		}

		public Object GetNativeVariable(string referenceID, string varName)
		{
			return null;
		}

		
		/// <summary>
		/// Returns the value as the variable implementation or the attribute holds it, without the
		/// Boolean and numeric conversion that getVariable applies. On a cache miss it caches
		/// whatever it found, null included.
		/// </summary>
		public Object GetNativeVariable(string varName)
		{
			trace_logger.Entering();
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Variable Name: {0}", varName);
			}
			WFAttribute v = null;
			// The value is read before the Contains test, so a cached null counts as a hit and is
			// returned without a new lookup.
			Object varValue = variableCache[varName];
			if (!variableCache.Contains(varName))
			{
				// An unknown dotted attribute leaves the value null; that null is cached and
				// returned rather than reported.
				if (varName.Substring(0, 1) == ".")
				{
					v = getAttribute(varName.Substring(1, varName.Length - 1));
					if (v != null)
					{
						varValue = v.getValue();
					}
				}
				else
				{
					IWFVariables iVariablesImp = iVariablesImpl;
					if (varName.StartsWith("/"))
					{
						iVariablesImp = iVariablesImpl.getSubVariableInt();
					}
					try
					{
						varValue = iVariablesImp.GetNativeVariable(getReferenceId(), varName);
					}
					catch (Exception ex)
					{
						logger.Warn("Exception thrown: {0}", ex.ToString());
						// If the implementation throws, the name is retried unchanged as an
						// attribute key, so an attribute can also be read without its dot. Only
						// when that also misses is an EvalException raised, at position 0, 0.
						v = getAttribute(varName);
						if (v != null)
						{
							varValue = v.getValue();
						}
						else
						{
							logger.Error("Variable [" + varName + "] is not defined.");
							String msg = String.Format(rm.GetString("WFProcess.UndefinedVariable"), varName);
							throw new EvalException(msg, 0, 0);
						}
					}
				}
				
				variableCache[varName] = varValue;
			}
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Value: {0}", varValue);
			}
			trace_logger.Exiting();
			return varValue;
		}

		/// <summary>
		/// Get variable within the scoop(container) defined by processes referenceId
		/// </summary>
		/// <param name="varName"></param>
		/// <returns></returns>
		public Object getVariable(String varName)
		{
			trace_logger.Entering();
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Variable Name: {0}", varName);
			}
			WFAttribute v = null;
			Object varValue = variableCache[varName];
            // Only a key present in the cache counts as a hit. The stored value was already
            // normalized when it was cached, so it is returned as is.
            if (variableCache.Contains(varName))
            {
                logger.Info("BRANCH: Variable cache contained the value.");
            }
            else
            {
                // A dotted name reads the attribute named by the rest of the string. A missing
                // attribute yields null, which becomes an empty string further down.
                if (varName.Substring(0, 1) == ".")
                {
                    logger.Info("BRANCH: Variable is an attribute.");
                    // The variable is a Process Attribute
                    v = getAttribute(varName.Substring(1, varName.Length - 1));
                    if (v != null)
                    {
                        varValue = v.getValue();
                    }
                }
                else
                {
                    logger.Info("BRANCH: Variable is not an attribute.");
                    // The variable is a Form field, so try to use the DB implementation to resolve it
                    IWFVariables iVariablesImp = iVariablesImpl;
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Variable implementation: {0}", iVariablesImp);
                    }
                    if (varName.StartsWith("/"))
                    {
                        logger.Info("BRANCH: Variable is an XPath.");
                        iVariablesImp = iVariablesImpl.getSubVariableInt();
                    }
                    try
                    {
                        logger.Info("About to get the variable.");
                        // The implementation receives this process's referenceId as the container
                        // of the named field.
                        varValue = iVariablesImp.getVariable(getReferenceId(), varName);
                        logger.Info("Got the variable.");
                    }
                    catch (Exception ex)
                    {
                        logger.Warn("Exception thrown (continuing): {0}", ex.ToString());
                        // It could be an attribute in the meantime
                        v = getAttribute(varName);
                        if (v != null)
                        {
                            varValue = v.getValue();
                        }
                        else
                        {
                            logger.Warn("Variable [" + varName + "] is not defined.");
                            String msg = String.Format(rm.GetString("WFProcess.UndefinedVariable"), varName);
                            throw new EvalException(msg, 0, 0);
                        }
                    }
                }

                // Values are normalized so expressions compare a few predictable shapes. Null
                // turns into an empty string, so an empty field compares as text instead of
                // failing.
                if (varValue == null)
                {
                    // The variable is a form field but the value is empty (not undefined)
                    varValue = "";
                }
                else
                {
                    // convert specific types to a common denominator that can be used with
                    // any relational operator and that can take funky casts without failing
                    // the entire expression evaluated
                    if (varValue is Boolean)
                    {
                        // Booleans become 1.0 for true and 0.0 for false.
                        double newValue = 0;
                        if ((Boolean)varValue == true) newValue = 1;
                        varValue = newValue;
                    }

                    // Integer and float values are widened to double, so 5 held as an Int32
                    // compares equal to 5.0. Decimal, string and DateTime values pass through
                    // unchanged.
                    if ((varValue is Int32) ||
                        (varValue is float) ||
                        (varValue is Int16) ||
                        (varValue is short) ||
                        (varValue is int) ||
                        (varValue is Int64) ||
                        (varValue is long))
                    {
                        double newValue = Convert.ToDouble(varValue);
                        varValue = newValue;
                    }
                }

                // The normalized value is what gets cached, so later hits return it without
                // repeating the conversion.
                variableCache[varName] = varValue;
            }
			
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Variable Name: {0}", varName);
				logger.Debug("Value: {0}", varValue);
			}
			trace_logger.Exiting();
			return varValue;
		}

		public object getVariable(String referenceId, String varname)
		{
			return null;
		}

		public IWFVariables getSubVariableInt()
		{
			return null;
		}
		
		/// <summary>
		/// The processId argument is not consulted; the query uses this process's id. The answer is
		/// false when no variable implementation is set.
		/// </summary>
		public bool inRole(long processId, string swimLane, string roleName)
		{
			trace_logger.Entering();
			bool result = false;
			if (iVariablesImpl != null)
			{
				result = iVariablesImpl.inRole(getId(), swimLane, roleName);
			}
			trace_logger.Exiting();
			return result;
		}
		
		/// <summary>
		/// Returns an empty string without an implementation. Like inRole, it passes this process's
		/// id rather than theProcessId.
		/// </summary>
		public string SwimlaneParticipants(long theProcessId, string theSwimlane)
		{
			trace_logger.Entering();
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Process ID: {0}", theProcessId);
				logger.Debug("Swimlane: {0}", theSwimlane);
			}
			string result = "";
			if (iVariablesImpl != null)
			{
				result = iVariablesImpl.SwimlaneParticipants(getId(), theSwimlane);
			}
			trace_logger.Exiting();
			return result;
		}
		
		/// <summary>
		/// False without an implementation; the id passed on is this process's own, not
		/// theProcessId.
		/// </summary>
		public bool IsAssignmentValid(long theProcessId, string theSwimLane)
		{
			trace_logger.Entering();
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Process ID: {0}", theProcessId);
				logger.Debug("Swimlane: {0}", theSwimLane);
			}
			bool result = false;
			if (iVariablesImpl != null)
			{
				result = iVariablesImpl.IsAssignmentValid(getId(), theSwimLane);
			}
			trace_logger.Exiting();
			return result;
		}
		
		/// <summary>
		/// Resolves the activity by name through the loaded definition, then evaluates its current
		/// assignments by internal tag. An unknown name throws, and the definition must already be
		/// set.
		/// </summary>
		public bool isApproved(string activityName)
		{
			trace_logger.Entering();
			WFActivityDef d = getDefinition().getActivityDef(activityName);
			if (d == null)
			{
				throw new Exception("Invalid activity name: \"" + activityName + "\"");
			}
			bool result = isActivityApproved(d.getInternalTag());
			trace_logger.Exiting();
			return result;
		}
		
		/// <summary>
		/// Same name-to-tag resolution as isApproved, followed by the automatic-approval test.
		/// </summary>
		public bool isAutoApproved(string activityName)
		{
			trace_logger.Entering();
			WFActivityDef d = getDefinition().getActivityDef(activityName);
			if (d == null)
			{
				throw new Exception("Invalid activity name: \"" + activityName + "\"");
			}
			bool result = isActivityAutoApproved(d.getInternalTag());
			trace_logger.Exiting();
			return result;
		}
		
		/// <summary>
		/// True only when the vote rule approves and at least one Approved assignment was not
		/// auto-approved.
		/// </summary>
		public bool isExplicitlyApproved(string activityName)
		{
			trace_logger.Entering();
			WFActivityDef d = getDefinition().getActivityDef(activityName);
			if (d == null)
			{
				throw new Exception("Invalid activity name: \"" + activityName + "\"");
			}
			bool result = isActivityExplicitlyApproved(d.getInternalTag());
			trace_logger.Exiting();
			return result;
		}
		
		/// <summary>
		/// Same resolution as isApproved, evaluated with the rejection rules of isActivityRejected.
		/// </summary>
		public bool isRejected(string activityName)
		{
			trace_logger.Entering();
			WFActivityDef d = getDefinition().getActivityDef(activityName);
			if (d == null)
			{
				throw new Exception("Invalid activity name: \"" + activityName + "\"");
			}
			bool result = isActivityRejected(d.getInternalTag());
			trace_logger.Exiting();
			return result;
		}
		
		/// <summary>
		/// Returns a percentage, not a count: with 2 of 3 current assignments approved it returns
		/// 200 / 3 = 66, truncated by integer division.
		/// </summary>
		public int getApprovedVotes(string activityName)
		{
			trace_logger.Entering();
			WFActivityDef d = getDefinition().getActivityDef(activityName);
			if (d == null)
			{
				throw new Exception("Invalid activity name: \"" + activityName + "\"");
			}
			int result = getActivityVotes(d.getInternalTag(), WFAssignmentState.Approved);
			trace_logger.Exiting();
			return result;
		}
		
		/// <summary>
		/// Percentage of rejected votes by the same rule; 1 rejection among 4 assignments gives 25.
		/// </summary>
		public int getRejectedVotes(string activityName)
		{
			trace_logger.Entering();
			WFActivityDef d = getDefinition().getActivityDef(activityName);
			if (d == null)
			{
				throw new Exception("Invalid activity name: \"" + activityName + "\"");
			}
			int result = getActivityVotes(d.getInternalTag(), WFAssignmentState.Rejected);
			trace_logger.Exiting();
			return result;
		}
		
		/// <summary>
		/// Queries performers by name for this process id only when no performer implementation is
		/// set. With one set, it returns null.
		/// </summary>
		public object[] getPerformers(WFContext context, string name)
		{
			trace_logger.Entering();
			object[] performers = null;
			if (iPerformerImpl == null)
			{
				performers = WFPerformer.queryByPerformerName(context, name, getId());
			}
			trace_logger.Exiting();
			return performers;
		}
		
		/// <summary>
		/// Gets the performer by the given name and key
		/// </summary>
		/// <param name="context"></param>
		/// <param name="name"></param>
		/// <param name="key"></param>
		/// <returns></returns>
		public WFPerformer getPerformerByKey(WFContext context, string name, string key)
		{
			trace_logger.Entering();
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Name: {0}", name);
				logger.Debug("Key: {0}", key);
			}
			WFPerformer result = null;
			// Both queries run only without a performer implementation. A null result is logged as
			// a warning and still returned to the caller.
			if (iPerformerImpl == null)
			{
				// The first query matches on this process id; when it finds nothing, the second
				// query, keyed by the original process id, is tried.
				result = WFPerformer.queryByPerformerNameAndKey(context, name, getId(), key);
				
				// Fetch using original process id if it's not the first time
				if (result == null)
				{
					result = WFPerformer.queryByPerformerNameAndKeyWithOriginalProcId(context, name, getId(), key);
				}
			}
			
			if (result == null)
			{
				logger.Warn("No performer was located");
			}
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Return: {0}", result);
			}
			trace_logger.Exiting();
			return result;
		}

		/// <summary>
		/// Writes the process row alone: it inserts when the id is -1, otherwise updates, inside
		/// the context's transaction. Assignments, attributes and registry entries are left to
		/// updateProcess. After writing, it captures the new identity and row version and clears
		/// the dirty flag, so the next update matches the row as it now stands.
		/// </summary>
		public void store(WFContext context)
		{
			SqlCommand stmt = null;
			SqlConnection conn = context.getConn();

			string insertStmt = "insert into WFPROCESS (Name, CreationDate, DueDate, DefName, DefId, Originator, CompletionDate, Status, ReferenceId, ReferenceId2, MiscInfo, LastApprover, SeqNo, Signature, Salt, ParentProcessId, ParentNodeIntTag, InheritanceLabel, Inactive, IsForced, Note, TaskItemTitle, ItemXml, ArchivalStatus) " +
					" VALUES( @Name, @CreationDate, @DueDate, @Defname, @DefId, @Originator, @CompletionDate, @Status, @ReferenceId, @ReferenceId2, @MiscInfo, @LastApprover, @SeqNo, @Signature, @Salt, @ParentProcessId, @ParentNodeIntTag, @InheritanceLabel, @Inactive, @IsForced,  @Note, @TaskItemTitle, @ItemXml, @ArchivalStatus) ";
			// The update leaves out CreationDate's companions DefName, DefId, Originator,
			// ReferenceId and InheritanceLabel, so those columns keep the
			// values written at insert time.
			string updateStmt = "update WFPROCESS " +
				"Set Name = @Name, CreationDate = @CreationDate,  DueDate = @DueDate, CompletionDate = @CompletionDate, " +
				"Status = @Status, ReferenceId2 = @ReferenceId2, MiscInfo = @MiscInfo, " +
				"SeqNo = @SeqNo, Signature = @Signature, Salt = @Salt, LastApprover = @LastApprover, Inactive = @Inactive, " +
				" IsForced = @IsForced, " +
				"ParentProcessId = @ParentProcessId, ParentNodeIntTag= @ParentNodeIntTag, Note = @Note, TaskItemTitle = @TaskItemTitle, ItemXml = @ItemXml, ArchivalStatus = @ArchivalStatus " +
				"Where ID=" + getId() + " AND TimeStamp = @TimeStamp";
			// When the update finds no row with this ID and TimeStamp, it affects zero rows, and
			// store then throws CouldNotUpdateRow further down.
			if (getId() == -1)
			{
				stmt = new SqlCommand(insertStmt, conn);
			}
			else
			{
				stmt = new SqlCommand(updateStmt, conn);
			}
			stmt.Transaction = context.getTransaction();

			// Check if DueDate is going to be modified by some 3rd party applicaiton, in that case update our copy with the latest duedate
			// (in theory we should only need to check this for the update statement)
			bool shouldReloadDueDate = false;
			// Before an update the row's current TimeStamp is read. If it differs from the held
			// one, the held value is replaced so the update's TimeStamp condition matches, and
			// DueDate is then taken from the database instead of from this instance.
			if (getId() != -1)
			{
				string checkStmt = "select TimeStamp from WFPROCESS where ID = " + getId();
				SqlCommand checkCommand = new SqlCommand(checkStmt, conn);
				checkCommand.Transaction = context.getTransaction();
				object obj = checkCommand.ExecuteScalar();

				if (obj != null && ((byte[])obj) != timestamp)
				{
					// TimeStamp in database has changed (this can only hapen if someone/something else has modified the record).
					shouldReloadDueDate = true;
					timestamp = new SqlBinary((byte[])obj);
				}
			}

			// Set parameters
			stmt.Parameters.Add("@Name", name);
			stmt.Parameters.Add("@CreationDate", startDate);
			// A year of 1 means the due date was never set, so it goes out as SQL NULL. A set date
			// is written from memory, or reloaded through DueDateById when the row changed
			// underneath.
			if (dueDate.Year > 1)
			{
				if (!shouldReloadDueDate)
				{
					stmt.Parameters.Add("@DueDate", dueDate);
				}
				else
				{
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("DueDate updated by plugin. Loading duedate from database");
                    }
					// The reloaded value also replaces the in-memory due date, so later reads
					// through getDueDate see it.
					dueDate = DueDateById(context, getId());
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("DueDate updated by plugin. Loaded duedate from database");
                    }
					stmt.Parameters.Add("@DueDate", dueDate);
				}
			}
			else
			{
				stmt.Parameters.Add("@DueDate", SqlDateTime.Null);
			}
			// Same year-1 test: a process that has not finished writes NULL for CompletionDate.
			if (completionDate.Year > 1)
			{
				stmt.Parameters.Add("@CompletionDate", completionDate);
			}
			else
			{
				stmt.Parameters.Add("@CompletionDate", SqlDateTime.Null);
			}
			stmt.Parameters.Add("@DefName", definitionName);
			stmt.Parameters.Add("@DefId", definitionId);
			stmt.Parameters.Add("@Originator", originator);
			stmt.Parameters.Add("@Status", status);
			stmt.Parameters.Add("@Note", note);
			stmt.Parameters.Add("@IsForced", isForced);
			stmt.Parameters.Add("@ReferenceId", referenceId);
            stmt.Parameters.Add("@ArchivalStatus", archivalStatus);

			// Null strings in these columns are written as empty strings, while Signature and
			// InheritanceLabel further down write NULL instead.
			if (taskItemTitle != null)
			{
				stmt.Parameters.Add("@TaskItemTitle", taskItemTitle);
			}
			else
			{
				stmt.Parameters.Add("@TaskItemTitle", "");
			}

			if (itemXml != null)
			{
				stmt.Parameters.Add("@ItemXml", itemXml);
			}
			else
			{
				stmt.Parameters.Add("@ItemXml", "");
			}

			if (referenceId2 != null)
			{
				stmt.Parameters.Add("@ReferenceId2", referenceId2);
			}
			else
			{
				stmt.Parameters.Add("@ReferenceId2", "");
			}
			if (miscInfo != null)
			{
				stmt.Parameters.Add("@MiscInfo", miscInfo);
			}
			else
			{
				stmt.Parameters.Add("@MiscInfo", "");
			}
			if (lastApprover != null)
			{
				stmt.Parameters.Add("@LastApprover", lastApprover);
			}
			else
			{
				stmt.Parameters.Add("@LastApprover", "");
			}
			stmt.Parameters.Add("@TimeStamp", timestamp);
			stmt.Parameters.Add("@SeqNo", seqno);
			if (signature != null)
			{
				stmt.Parameters.Add("@Signature", signature);
			}
			else
			{
				stmt.Parameters.Add("@Signature", System.DBNull.Value);
			}

			if (salt != null)
			{
				// Salt carries an explicit Binary type so that a NULL value still has a SQL type.
				SqlParameter param = new SqlParameter("@Salt", SqlDbType.Binary);
				param.Value = salt;
				stmt.Parameters.Add(param);
			}
			else
			{
				SqlParameter param = new SqlParameter("@Salt", SqlDbType.Binary);
				param.Value = DBNull.Value;
				stmt.Parameters.Add(param);
			}

			stmt.Parameters.Add("@ParentProcessId", parentProcessId);
			stmt.Parameters.Add("@ParentNodeIntTag", parentSyncNode);
			if (inheritanceLabel != null)
			{
				stmt.Parameters.Add("@InheritanceLabel", inheritanceLabel);
			}
			else
			{
				stmt.Parameters.Add("@InheritanceLabel", System.DBNull.Value);
			}
			// The flag is written as 1 or 0.
			if (inactive)
			{
				stmt.Parameters.Add("@Inactive", 1);
			}
			else
			{
				stmt.Parameters.Add("@Inactive", int.Parse("0"));
			}
			// END Set parameters

			if (logger.IsDebugEnabled)
			{
				logger.Debug("SQL Statement: " + stmt.CommandText);
				logger.Debug("  Name: " + name);
				logger.Debug("  CreationDate: " + startDate);
				logger.Debug("  DueDate: " + dueDate);
				logger.Debug("  CompletionDate: " + completionDate);
				logger.Debug("  DefName: " + definitionName);
				logger.Debug("  DefId: " + definitionId);
				logger.Debug("  Originator: " + originator);
				logger.Debug("  Status: " + status);
				logger.Debug("  ReferenceId: " + referenceId);
				logger.Debug("  ReferenceId2: " + referenceId2);
				logger.Debug("  MiscInfo: " + miscInfo);
				logger.Debug("  TaskItemTitle: " + taskItemTitle);
				logger.Debug("  ItemXml: " + itemXml);
				logger.Debug("  Signature: " + signature);
				logger.Debug("  ParentProcessId: " + parentProcessId);
				logger.Debug("  InheritanceLabel: " + inheritanceLabel);
				logger.Debug("  Inactive: " + inactive);
			}
			// The timeout is read from configuration on every store; GetSQLCommandTimeout supplies
			// the fallbacks.
			stmt.CommandTimeout = GetSQLCommandTimeout();
			int rowUpdated = stmt.ExecuteNonQuery();
			// Fewer than one affected row means the insert did nothing, or the update found no row
			// with this id and timestamp.
			if (rowUpdated < 1)
			{
				if (getId() == -1)
				{
					throw new WFException(rm.GetString("WFProcess.CouldNotInsertRow"));
				}
				else
				{
					throw new WFException(rm.GetString("WFProcess.CouldNotUpdateRow"));
				}
			}

			if (getId() == -1)
			{
				long processId = 0;

				// SCOPE_IDENTITY returns the identity from the insert in this scope; if it is
				// NULL, @@IDENTITY is tried before giving up. Both come back as numeric, which the
				// provider maps to decimal, hence the double cast.
				stmt.CommandText = "select scope_identity() as id";
				object obj = stmt.ExecuteScalar();
				if (obj == DBNull.Value)
				{
					stmt.CommandText = "select @@IDENTITY";
					obj = stmt.ExecuteScalar();

					if (obj == DBNull.Value)
					{
						throw new Exception(rm.GetString("Common.ScopeIdentityError"));
					}
				}
				processId = (long)((decimal)obj);
				// setId leaves the dirty flag alone; it is cleared at the end of store.
				setId(processId);
			}

			// The TimeStamp is reread after every write because a row version changes on each
			// insert or update. Without this, the next update's TimeStamp condition would match no
			// row.
			stmt.CommandText = "select TimeStamp from WFPROCESS where ID = " + getId();
			object timestampobj = stmt.ExecuteScalar();
			if (timestampobj != DBNull.Value)
			{
				timestamp = new SqlBinary((byte[])timestampobj);
			}
			// Only the process row is marked clean; assignments, attributes and registry entries
			// keep their own flags.
			setDirty(false);
		}
		/// <summary>
		/// Reads SQLCommandTimeout from the global configuration as seconds, defaulting to 30. A
		/// value that is zero or negative, not a number, or above the Int16 limit of 32767 falls
		/// back to 30. For example 120 gives 120, while 0 and abc both give 30.
		/// </summary>
		public int GetSQLCommandTimeout()
		{
			trace_logger.Entering();
			int retVal = 30;
			try
			{
                IGlobalConfiguration globalConfiguration = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration();
                string configTimeOut = globalConfiguration.GetValue("SQLCommandTimeout", "30");
				logger.Info(String.Format("User entered :{0}", configTimeOut));
				retVal = Convert.ToInt16(configTimeOut.Trim());
				if (retVal <= 0)
				{
					retVal = 30;
				}
			}
			catch (Exception ex)
			{
				logger.Error(ex.Message);
			}
			logger.Info(String.Format("Return SQLCommandTimeout: {0}", retVal.ToString()));
			trace_logger.Entering();
			return retVal;
		}

		/**
		 * QueryByReferenceId returns the WFProcesses located by querying for the reference id.
		 * @param referenceId
		 * @return
		 */
		public static object[] QueryByReferenceId(WFContext context, string referenceId, SVDateTime svDT)
		{
			trace_logger.Entering();
			object[] result = null;
			// Single quotes are doubled before the id is embedded in the expression. A null id
			// yields ReferenceId = '', because concatenating null gives an empty string. Query
			// then limits the result to Running processes in the context's container and returns
			// null when none match.
			string expr = "ReferenceId = '" + (referenceId == null ? null : referenceId.Replace("'", "''")) + "'";
			result = Query(context, expr, svDT);
			trace_logger.Exiting();
			return result;
		}

        /// <summary>
        /// Gets an array of long objects, one per child process found.
        /// </summary>
        /// <param name="parentProcessId">Parent process id.</param>
        /// <returns>Array of long values, one per child process found.</returns>
        public static long[] QueryChildIds(WFContext context, string parentProcessId)
        {
            trace_logger.Entering();
            StringWriter sw = new StringWriter();
            sw.Write("SELECT Id FROM WFProcess WHERE ParentProcessId = ");
            sw.Write("@ParentProcessId");
            sw.Close();

            string stmtString = sw.ToString();
            SqlConnection conn = context.getConn();
            SqlCommand stmt = new SqlCommand(stmtString, conn);
            // The id is sent as a parameter, with null turned into DBNull. A comparison with NULL
            // is never true, so a null id returns no rows.
            stmt.Parameters.AddWithValue("@ParentProcessId", (object)parentProcessId ?? DBNull.Value);
            if (context.getTransaction() != null)
            {
                stmt.Transaction = context.getTransaction();
            }

            // An empty array, not null, is returned when the parent has no children.
            long[] result = new long[0];
            try
            {
                List<long> idList = new List<long>();
                using (SqlDataReader rdr = stmt.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        int loc = rdr.GetOrdinal("Id");
                        idList.Add(rdr.GetInt64(loc));
                    }
                }
                result = idList.ToArray();
            }
            catch (Exception ex)
            {
                logger.Error("Exception thrown: {0}", ex.ToString());
                throw ex;	
            }
            trace_logger.Exiting();
            return result;
        }

		/**
		 * DueDateById gets the duedate stored in the database
		 * @param id
		 * @param context
		 * @return
		 */
		public static DateTime DueDateById(WFContext theContext, long id)
		{
			trace_logger.Entering();
			// Stays DateTime.MinValue when no row has this id.
			DateTime result = DateTime.MinValue;
			StringWriter sw = new StringWriter();
			sw.Write("select DueDate from WFProcess where ID = " + id);
			sw.Close();

			string stmtString = sw.ToString();
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Query: {0}", stmtString);
			}
			SqlConnection conn = theContext.getConn();
			SqlCommand stmt = new SqlCommand(stmtString, conn);
			if (theContext.getTransaction() != null)
			{
				stmt.Transaction = theContext.getTransaction();
			}
			try
			{
				using (SqlDataReader myReader = stmt.ExecuteReader())
				{
					while (myReader.Read())
					{
						int loc = myReader.GetOrdinal("DueDate");
						result = myReader.GetDateTime(loc);
					}
				}
			}
			catch (Exception ex)
			{
				logger.Error("Exception thrown: {0}", ex.ToString());
				throw ex;	
			}
			trace_logger.Exiting();
			return result;
		}

		/// <summary>
		/// Look for the running processes with the same referenceId
		/// </summary>
		/// <param name="theContext"></param>
		/// <param name="theReferenceIds"></param>
		/// <returns></returns>
		public static Hashtable QueryRunningProcesses(WFContext theContext, string[] theReferenceIds)
		{
			trace_logger.Entering();
			Hashtable result = new Hashtable();
			// Null or empty input returns an empty table without touching the database.
			if (theReferenceIds != null && theReferenceIds.Length > 0)
			{
				StringWriter sw = new StringWriter();
				sw.Write("select ReferenceId from WFProcess where Status = ");
				sw.Write(((int)WFProcessState.Running).ToString());
				sw.Write(" and ReferenceId in (");
				// Builds a quoted, comma-separated IN list with single quotes doubled. For ids a
				// and b the clause reads ReferenceId in ('a','b'); a null entry becomes ''.
				for (int i= 0; i < theReferenceIds.Length; i++)
				{
					if (i > 0)
					{
						sw.Write(",");
					}
					sw.Write("'");
					sw.Write(theReferenceIds[i] == null ? null : theReferenceIds[i].Replace("'", "''"));
					sw.Write("'");
				}
				sw.Write(")");
				sw.Close();

				string stmtString = sw.ToString();
				if (logger.IsDebugEnabled)
				{
					logger.Debug("Query: {0}", stmtString);
				}
				SqlConnection conn = theContext.getConn();
				SqlCommand stmt = new SqlCommand(stmtString, conn);
				if (theContext.getTransaction() != null)
				{
					stmt.Transaction = theContext.getTransaction();
				}
				try
				{
					using (SqlDataReader myReader = stmt.ExecuteReader())
					{
						while (myReader.Read())
						{
							int loc = myReader.GetOrdinal("ReferenceId");
							string aReferenceId = myReader.GetString(loc);
							// Each reference id with at least one Running process appears once as
							// a key with the value true. Ids without one are absent, so looking
							// them up returns null.
							result[aReferenceId] = true;
						}
					}
				}
				catch (Exception ex)
				{
					logger.Error("Exception thrown: {0}", ex.ToString());
					throw ex;	
				}
			}
			trace_logger.Exiting();
			return result;
		}

		/// <summary>
		/// This method should return all the WFPROCESS objects from the data store.
		/// </summary>
		/// <param name="context"></param>
		/// <param name="exp"></param>
		/// <param name="svDT"></param>
		/// <returns></returns>
		public static object[] QueryAll(WFContext context, string exp, SVDateTime svDT)
		{
			trace_logger.Entering();
			// A row count of -1 leaves out the TOP clause, so every matching process of any status
			// is returned, newest first. The result is null when none match.
			return QueryTopRows(context, -1, exp, svDT);
		}

		public static object[] QueryTopRows(WFContext context, int pintRowCount, string exp, SVDateTime svDT)
		{
			trace_logger.Entering();
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Expression: {0}", exp);
			}
			// List to return 
			ArrayList wfProcessList = new ArrayList();
			object[] wfProcessArray = null;

			SqlCommand my_command = null;
			SqlConnection conn = null;

			string qStr = string.Empty;
			// Only a positive count adds TOP n; zero or a negative count returns all matching
			// rows.
			if (pintRowCount > 0)
			{
				qStr = "TOP " + pintRowCount + " ";
			}
			
			string query = "select " + qStr + "p.* from WFPROCESS p inner join WFPROCDEF d on p.defid = d.id where ";

			//Expression
			bool addAndClause = false;
			if (exp != null && exp.Length > 0)
			{
				// The expression is inserted as SQL text in parentheses, so it may refer to
				// columns of p (WFPROCESS) and d (WFPROCDEF).
				query = query + "(" + exp + ") ";
				addAndClause = true;
			}
			//Grab container
			if (context.getContainer() != null && context.getContainer().Length > 0)
			{
				if (addAndClause)
				{
					query = query + " AND ";
				}
				// Unlike Query, an empty container adds no filter here. A non-empty one restricts
				// the result to definitions whose Context equals it.
				query = query + "d.Context='" + context.getContainer().Replace("'", "''") + "'";
			}

			// With no expression and no container, the text would end in where. 1=1 completes it,
			// giving ... where 1=1 ORDER BY p.CreationDate DESC.
			if (query.EndsWith("where "))
			{
				query += "1=1";
			}
			query += " ORDER BY p.CreationDate DESC";
			//Prepare to query the database
			conn = context.getConn();
			my_command = new SqlCommand(query, conn);

			if (context.getTransaction() != null)
			{
				my_command.Transaction = context.getTransaction();
			}
			try
			{
				// All rows are read and the reader closed before the follow-up queries for
				// assignments, attributes and registry entries run on the same connection. An open
				// reader would block those queries unless the connection allowed several active
				// result sets.
				using (SqlDataReader myReader = my_command.ExecuteReader())
				{
					//Push the WFProcess objects into an array list 
					//keep t in memory
					while (myReader.Read())
					{
						//Setup the WFProcess and build its attributes using the reader
						WFProcess process = new WFProcess(svDT);
						process.loadAttributes(myReader);
						wfProcessList.Add(process);
					}
				}
				//Now traverse the arraylist and get the other data for each process like assignment, attributes		
				foreach (WFProcess process in wfProcessList)
				{
					process.loadAssignmentfromDB(context);
					//Read the attributes first
					object[] attributes = WFAttribute.query(context, "select [ProcId],[Name],[Type],[AttrValue],[Id] from WFAttribute where ProcId=" + process.getId());
					if (attributes != null)
					{
						for (int i = 0; i < attributes.GetLength(0); i++)
						{
							process.setAttribute(((WFAttribute)attributes[i]).getName(), (WFAttribute)attributes[i]);
							((WFAttribute)attributes[i]).setProcess(process);
							((WFAttribute)attributes[i]).setDirty(false);
						}
					}

					// read subprocess registry
					WFSubProcRegistry[] regs = WFSubProcRegistry.query(context, "ProcessId = " + process.getId());
					if (regs != null)
					{
						for (int i = 0; i < regs.Length; i++)
						{
							regs[i].setDirty(false);
							process.addSubProcessEntry(regs[i]);
						}
					}

					//We need the definition name so read in it also
					if (process.getDefinitionId() != -1)
					{
						// setDefinition raises the dirty flag, which is why the process is marked
						// clean only after it.
						process.setDefinition(WFProcessDef.fetch(context, process.getDefinitionId(), svDT));
					}
					process.setDirty(false);
				}
				//We have an array list containing WFProcess objects fully loaded from the database.convert it to array and return
				wfProcessArray = wfProcessList.ToArray();
				trace_logger.Exiting();
				// An empty result comes back as null rather than an empty array.
				if (wfProcessArray.Length == 0)
				{
					return null;
				}
				else
				{
					return wfProcessArray;
				}
			}
			catch (SqlException ex)
			{
				// Only SqlException is logged and rethrown here; other exceptions propagate
				// without the log entry.
				logger.Error("Exception thrown: {0}", ex.ToString());
				throw ex;	
			}
		}

		public int GetRunningChildCount(WFContext theContext)
		{
			trace_logger.Entering();
			int cnt = -1;
			// Counts children whose ParentProcessId is this instance's id and that are still
			// Running. -1 is returned only if no row is read, which COUNT without GROUP BY does
			// not produce.
			string stmtString = "select count(*) from WFPROCESS where ParentProcessId = " + id + " and Status = " + ((int)WFProcessState.Running).ToString();
			SqlConnection conn = theContext.getConn();
			SqlCommand stmt = new SqlCommand(stmtString, conn);
			if (theContext.getTransaction() != null)
			{
				stmt.Transaction = theContext.getTransaction();
			}

			SqlDataReader myReader = null;
			try
			{
				myReader = stmt.ExecuteReader();
				if (myReader.Read())
				{
					cnt = myReader.GetInt32(0);
				}
				myReader.Close();
				// The reader is nulled after the explicit close so the finally block does not
				// close it a second time. On an exception, the finally block closes it.
				myReader = null;
			}
			catch (Exception ex)
			{
				logger.Error("Exception thrown: {0}", ex.ToString());
				throw ex;	
			}
			finally
			{
				if (myReader != null)
				{
					myReader.Close();
				}
			}
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Return: {0}", cnt);
			}
			trace_logger.Exiting();
			return cnt;
		}

		public object[] GetChildren(WFContext theContext, string theInheritanceLabel)
		{
			// List to return
			ArrayList wfProcessList = new ArrayList();
			// Loads the direct children of this process, optionally narrowed to one
			// InheritanceLabel passed as a parameter. Only the row fields and the definition are
			// filled in, not assignments, attributes or registry entries. The result is an empty
			// array, not null, when there are none.
			string stmtString = "select [Name],[ID],[CreationDate],[DueDate] ,[DefName],[DefId],[Originator],[CompletionDate],[Status],[ReferenceId],[ReferenceId2],[LastApprover],[TimeStamp],[SeqNo],[MiscInfo],[FullPath],[Salt],[Signature],[ParentProcessId],[ParentNodeIntTag],[InheritanceLabel],[Inactive],[Note],[IsForced],[TaskItemTitle],[ItemXml],[ArchivalStatus] from WFPROCESS where ParentProcessId = " + id;
			if (theInheritanceLabel != null && theInheritanceLabel.Length > 0)
			{
				stmtString += " and InheritanceLabel = @InheritanceLabel";
			}
			SqlConnection conn = theContext.getConn();
			SqlCommand stmt = new SqlCommand(stmtString, conn);
			if (theContext.getTransaction() != null)
			{
				stmt.Transaction = theContext.getTransaction();
			}
			if (theInheritanceLabel != null && theInheritanceLabel.Length > 0)
			{
				stmt.Parameters.Add("@InheritanceLabel", theInheritanceLabel);
			}

			SqlDataReader myReader = null;
			try
			{
				myReader = stmt.ExecuteReader();
				while (myReader.Read())
				{
					WFProcess process = new WFProcess(_svDT);
					process.loadAttributes(myReader);
					wfProcessList.Add(process);
				}
				// The reader is closed before definitions are fetched, because those fetches run
				// further queries on the same connection.
				myReader.Close();
				myReader = null;

				foreach (WFProcess process in wfProcessList)
				{
					if (process.getDefinitionId() != -1)
					{
						process.setDefinition(WFProcessDef.fetch(theContext, process.getDefinitionId(), _svDT));
					}
				}
			}
			catch (Exception ex)
			{
				logger.Error("Exception thrown: {0}", ex.ToString());
				throw ex;	
			}
			finally
			{
				if (myReader != null)
				{
					myReader.Close();
				}
			}

			return wfProcessList.ToArray();
		}
		/// <summary>
		/// This method should return all the running WFPROCESS objects from the data store.
		/// </summary>
		/// <param name="context"></param>
		/// <param name="exp"></param>
		/// <param name="svDT"></param>
		/// <returns></returns>
		public static object[] Query(WFContext context, string exp, SVDateTime svDT)
		{
			trace_logger.Entering();
			ArrayList wfProcessList = new ArrayList();
			object[] wfProcessArray = null;

			SqlCommand my_command = null;
			SqlConnection conn = null;

			string query = "select p.* from WFPROCESS p inner join WFPROCDEF d on p.defid = d.id where ";
			// Each optional clause ends in AND, and the Running status test always closes the
			// WHERE, so no placeholder is needed. With exp p.Name='X' and container C, the text
			// reads ... where (p.Name='X') AND d.Context='C' AND p.Status = the Running value.
			if (exp != null && exp.Length > 0)
			{
				query = query + "(" + exp + ") AND ";
			}
			//Grab container
			if  (context.getContainer() != null)
			{
				// Any non-null container filters here, even an empty one, which then matches only
				// definitions whose Context is empty.
				query = query + "d.Context='" + context.getContainer().Replace("'", "''") + "' AND ";
			}

			//Status-clause
			query = query + "p.Status = " + ((int)WFProcessState.Running).ToString();

			//Prepare to query the database
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Query: {0}", query);
			}
			conn = context.getConn();
			my_command = new SqlCommand(query, conn);

			if (context.getTransaction() != null)
			{
				my_command.Transaction = context.getTransaction();
			}
			try
			{
                logger.Info("About to perform the query.");
                using (SqlDataReader myReader = my_command.ExecuteReader())
                {
                    //Push the WFProcess objects into an array list 
                    //keep t in memory
                    while (myReader.Read())
                    {
                        //Setup the WFProcess and build its attributes using the reader
                        WFProcess process = new WFProcess(svDT);
                        process.loadAttributes(myReader);
                        wfProcessList.Add(process);
                    }
                    myReader.Close();
                }

                //Now traverse the arraylist and get the other data for each process like assignment, attributes		
                logger.Info("About to process the results.");
                foreach (WFProcess process in wfProcessList)
                {
                    // Each process gets its assignments, attributes, subprocess registry and
                    // definition, the same steps fetch takes for a single id.
                    process.loadAssignmentfromDB(context);
                    //Read the attributes first
                    object[] attributes = WFAttribute.query(context, "select [ProcId],[Name],[Type],[AttrValue],[Id] from WFAttribute where ProcId=" + process.getId());
                    if (attributes != null)
                    {
                        for (int i = 0; i < attributes.GetLength(0); i++)
                        {
                            process.setAttribute(((WFAttribute)attributes[i]).getName(), (WFAttribute)attributes[i]);
                            ((WFAttribute)attributes[i]).setProcess(process);
                            ((WFAttribute)attributes[i]).setDirty(false);
                        }
                    }

                    // read subprocess registry
                    WFSubProcRegistry[] regs = WFSubProcRegistry.query(context, "ProcessId = " + process.getId());
                    if (regs != null)
                    {
                        for (int i = 0; i < regs.Length; i++)
                        {
                            regs[i].setDirty(false);
                            process.addSubProcessEntry(regs[i]);
                        }
                    }

                    //We need the definition name so read in it also
                    if (process.getDefinitionId() != -1)
                    {
                        process.setDefinition(WFProcessDef.fetch(context, process.getDefinitionId(), svDT));
                    }
                    process.setDirty(false);
                }
                //We have an array list containing WFProcess objects fully loaded from the database.convert it to array and return
                wfProcessArray = wfProcessList.ToArray();
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Returning {0} Items", wfProcessArray.Length);
                }
                trace_logger.Exiting();
                if (wfProcessArray.Length == 0)
                {
                    return null;
                }
                else
                {
                    return wfProcessArray;
                }
            }
            catch (SqlException ex)
            {
                logger.Error("Exception thrown: {0}", ex.ToString());
                throw ex;
            }
		}

		private void loadAssignmentfromDB(WFContext context)
		{
			trace_logger.Entering();
			//Load assignments
			object[] assgmts = WFAssignment.query(context, "select [ID],[InternalTag],[ProcessId],[AssignedDate],[DueDate],[ReviewDate],[CompletedDate],[Status],[Actor],[Note],[History],[BlockID],[ReminderNotified],[LateNotified],[SeqNo],[TimeStamp],[UserData],[UserId],[AutoApproved],[Disposition] from WFASSIGNMENT where ProcessId=" + getId(),_svDT);
			if (assgmts != null)
			{
				for (int i = 0; i < assgmts.GetLength(0); i++)
				{
					WFAssignment assignmentObj = (WFAssignment)assgmts[i];
					// History 0 puts the assignment in the current list through addAssignment; any
					// other value files it under history, linked to this process directly. Each
					// assignment is then marked clean. The process's own dirty flag, raised by
					// addAssignment, is left for the caller to clear.
					if (assignmentObj.getHistory() == 0)
					{
						addAssignment(assignmentObj);
					}
					else
					{
						history.Add(assignmentObj);
						assignmentObj.setProcess(this);
					}
					assignmentObj.setDirty(false);
				}
			}
			trace_logger.Exiting();
		}

		public static WFProcess fetch(WFContext context, long id, SVDateTime svDT)
		{
			trace_logger.Entering();
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Process ID: {0}", id);
			}
			SqlCommand my_command = null;
			SqlConnection conn = null;
			// Returns null when no row has this id. Otherwise the process comes back with its
			// assignments, attributes, subprocess registry and definition loaded and marked clean.
			string query = "select * from WFPROCESS where ID=" + id;
			WFProcess aProcess = new WFProcess(svDT);

			conn = context.getConn();
			my_command = new SqlCommand(query, conn);
			if (context.getTransaction() != null)
			{
				my_command.Transaction = context.getTransaction();
			}
			try
			{
				using (SqlDataReader myReader = my_command.ExecuteReader())
				{
					if (myReader.HasRows == false)
					{
						myReader.Close();
						aProcess = null;
					}
					else
					{
						//Get the first row since ID is the primary key
						if (myReader.Read())
						{
							//Setup the process and build its attributes using the reader
							aProcess.loadAttributes(myReader);
						}
						// The reader must be closed before the follow-up queries run on the same
						// connection.
						myReader.Close();
						//Load attributes

						aProcess.loadAssignmentfromDB(context);

						// Unlike the list queries, attributes here are read with select *.
						object[] attributes = WFAttribute.query(context, "select * from WFAttribute where ProcId=" + aProcess.getId());
						if (attributes != null)
						{
							for (int i = 0; i < attributes.GetLength(0); i++)
							{
								aProcess.setAttribute(((WFAttribute)attributes[i]).getName(), (WFAttribute)attributes[i]);
								((WFAttribute)attributes[i]).setProcess(aProcess);
								((WFAttribute)attributes[i]).setDirty(false);
							}
						}

						// read subprocess registry
						WFSubProcRegistry[] regs = WFSubProcRegistry.query(context, "ProcessId = " + aProcess.getId());
						if (regs != null)
						{
							for (int i = 0; i < regs.Length; i++)
							{
								regs[i].setDirty(false);
								aProcess.addSubProcessEntry(regs[i]);
							}
						}
						if (aProcess.getDefinitionId() != -1)
						{
							aProcess.setDefinition(WFProcessDef.fetch(context, aProcess.getDefinitionId(), svDT));
						}
						aProcess.setDirty(false);
					}
					if (logger.IsDebugEnabled)
					{
						logger.Debug("Return: {0}", aProcess);
					}
					trace_logger.Exiting();
					return aProcess;
				}
			}
			catch (InvalidOperationException ex)
			{
				// Only InvalidOperationException and SqlException are logged here; both are
				// rethrown.
				logger.Error("Exception thrown: {0}", ex.ToString());
				aProcess = null;
				throw ex;	
			}
			catch (SqlException ex)
			{
				logger.Error("Exception thrown: {0}", ex.ToString());
				aProcess = null;
				throw ex;	
			}
		}

		private void loadAttributes(SqlDataReader myReader)
		{
			trace_logger.Entering();
			// Fills the fields from the reader's current row through the setters, which raise the
			// dirty flag, so callers clear it after loading. Name, DefName, Originator,
			// ReferenceId, ReferenceId2, MiscInfo, LastApprover, ArchivalStatus, SeqNo and
			// Inactive are read without a null check, so a NULL in any of them makes the reader
			// throw.
			int loc = 0;
			loc = myReader.GetOrdinal("ID");
			setId(myReader.GetInt64(loc));
			loc = myReader.GetOrdinal("Status");
			setStatus((WFProcessState)myReader.GetInt32(loc));
			loc = myReader.GetOrdinal("Note");
			if (!myReader.IsDBNull(loc))
			{
				setNote(myReader.GetString(loc));
			}
			loc = myReader.GetOrdinal("IsForced");
            if (!myReader.IsDBNull(loc))
			    setForced(myReader.GetString(loc));
			loc = myReader.GetOrdinal("Name");
			setName(myReader.GetString(loc));
			loc = myReader.GetOrdinal("CreationDate");
			if (!myReader.IsDBNull(loc))
			{
				setCreationDate(myReader.GetDateTime(loc));
			}
			loc = myReader.GetOrdinal("DueDate");
			if (!myReader.IsDBNull(loc))
			{
				setDueDate(myReader.GetDateTime(loc));
			}
			loc = myReader.GetOrdinal("DefName");
			setDefinitionName(myReader.GetString(loc));
			loc = myReader.GetOrdinal("DefId");
			setDefinitionId(myReader.GetInt64(loc));
			loc = myReader.GetOrdinal("Originator");
			setOriginator(myReader.GetString(loc));
			loc = myReader.GetOrdinal("ReferenceId");
			setReferenceId(myReader.GetString(loc));
			loc = myReader.GetOrdinal("ReferenceId2");
			setReferenceId2(myReader.GetString(loc));
			loc = myReader.GetOrdinal("MiscInfo");
			setMiscInfo(myReader.GetString(loc));
            loc = myReader.GetOrdinal("ArchivalStatus");
            setArchivalStatus(myReader.GetInt32(loc));
			loc = myReader.GetOrdinal("TaskItemTitle");
			if (!myReader.IsDBNull(loc))
			{
				setTaskItemTitle(myReader.GetString(loc));
			}
			loc = myReader.GetOrdinal("ItemXml");
			if (!myReader.IsDBNull(loc))
			{
				setItemXml(myReader.GetString(loc));
			}
			loc = myReader.GetOrdinal("LastApprover");
			setLastApprover(myReader.GetString(loc));
			loc = myReader.GetOrdinal("CompletionDate");
			if (!myReader.IsDBNull(loc))
			{
				setCompletionDate(myReader.GetDateTime(loc));
			}
			loc = myReader.GetOrdinal("Signature");
			if (!myReader.IsDBNull(loc))
			{
				setSignature(myReader.GetString(loc));
			}
			loc = myReader.GetOrdinal("Salt");
			if (!myReader.IsDBNull(loc))
			{
				setSalt(myReader.GetSqlBinary(loc).Value);
			}
			loc = myReader.GetOrdinal("TimeStamp");
			// The row version is assigned straight to the field, not through a setter.
			timestamp = myReader.GetSqlBinary(loc);
			loc = myReader.GetOrdinal("SeqNo");
			setSeqNo(myReader.GetInt64(loc));
			loc = myReader.GetOrdinal("ParentProcessId");
			if (!myReader.IsDBNull(loc))
			{
				setParentProcessId(myReader.GetInt64(loc));
			}
			loc = myReader.GetOrdinal("ParentNodeIntTag");
			if (!myReader.IsDBNull(loc))
			{
				setParentSyncNode(myReader.GetInt32(loc));
			}
			loc = myReader.GetOrdinal("InheritanceLabel");
			if (!myReader.IsDBNull(loc))
			{
				setInheritanceLabel(myReader.GetString(loc));
			}
			loc = myReader.GetOrdinal("Inactive");
			// Inactive is read as a 16-bit integer; any nonzero value means inactive.
			Int16 temp = myReader.GetInt16(loc);

			if (temp == 0)
			{
				setInactive(false);
			}
			else
			{
				setInactive(true);
			}
			trace_logger.Exiting();
		}

		/// <summary>
		/// This method updates the reocord of this process itself(stores it)and its assignments.
		/// </summary>
		/// <param name="context"></param>
		public void updateProcess(WFContext context)
		{
			// A transaction is begun, committed or rolled back here only if the context had none.
			// Otherwise the caller's transaction is used and left open.
			bool ownTransaction = context.getTransaction() == null;

			try
			{
				if (ownTransaction)
				{
					context.beginTransaction();
				}

				// The process row is stored first, so a new process has its id before the rest is
				// stored. Current assignments, history assignments, attributes and registry
				// entries follow in that order, and only dirty items are written.
				if (isDirty())
				{
					store(context);
				}
				foreach (object o in assignments)
				{
					WFAssignment aAssignment = (WFAssignment)o;
					if (aAssignment.isDirty())
					{
						aAssignment.store(context);
					}
				}
				foreach (object o in history)
				{
					WFAssignment aAssignment = (WFAssignment)o;
					if (aAssignment.isDirty())
					{
						aAssignment.store(context);
					}
				}
				foreach (Object attributeVal in attributes.Values)
				{
					WFAttribute attribute = (WFAttribute)attributeVal;
					if (attribute.isDirty())
					{
						attribute.store(context);
					}
				}
				foreach (object o in subProcessReg)
				{
					WFSubProcRegistry reg = (WFSubProcRegistry)o;
					if (reg.isDirty())
					{
						reg.store(context);
					}
				}
				if (ownTransaction)
				{
					context.commitTransaction();
				}
			}
			catch (Exception ex)
			{
				logger.Error("Exception thrown: {0}", ex.ToString());
				if (ownTransaction)
				{
					context.rollBackTransaction();
				}
				// A failure whose message names the unique index IX_WFPROCESS_1 is reported as
				// ProcessAlreadyRunning; any other exception is rethrown as is.
				if(ex.Message.Contains("IX_WFPROCESS_1"))
				{
					String msg = rm.GetString("WFProcess.ProcessAlreadyRunning");
					throw new Exception(msg);
				}
				throw ex;
			}
		}

		public string getName()
		{
			return name;
		}

		public Hashtable getAttributes()
		{
			return attributes;
		}

		/// <summary>
		/// Replaces the whole table; the attribute objects keep their own dirty flags.
		/// </summary>
		internal void setAttributes(Hashtable attributes)
		{
			this.attributes = attributes;
			this.dirty = true;
		}

		public void setVariableImpl(IWFVariables impl)
		{
			trace_logger.Entering();
			if (logger.IsDebugEnabled)
			{
				logger.Debug("IWFVariables: {0}", impl);
			}
			iVariablesImpl = impl;
			trace_logger.Exiting();
		}

		public IWFVariables getVariableImpl()
		{
			trace_logger.Entering();
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Return: {0}", iVariablesImpl);
			}
			trace_logger.Entering();
			return iVariablesImpl;
		}

		/// <summary>
		/// Hashtable.Add throws ArgumentException when the name already exists, whereas
		/// setAttribute replaces the entry.
		/// </summary>
		internal void addAttribute(string name, WFAttribute val)
		{
			attributes.Add(name, val);
			dirty = true;
		}

		/// <summary>
		/// Returns null for an unknown name.
		/// </summary>
		internal WFAttribute getAttribute(string name)
		{
			return (WFAttribute)attributes[name];
		}

		public void setAttribute(string name, WFAttribute val)
		{
			attributes[name] = val;
			dirty = true;
		}

		public string getReferenceId()
		{
			return referenceId;
		}
		
		public string getReferenceId2()
		{
			return referenceId2;
		}

		public string getMiscInfo()
		{
			return miscInfo;
		}
		public string getTaskItemTitle()
		{
			return this.taskItemTitle;
		}
		public void setTaskItemTitle(string s)
		{
			this.taskItemTitle = s;
			this.dirty = true;
		}
		public string getItemXml()
		{
			return this.itemXml;
		}
		public void setItemXml(string s)
		{
			this.itemXml = s;
			this.dirty = true;
		}

		public string getSignature()
		{
			return this.signature;
		}
		public byte[] getSalt()
		{
			return this.salt;
		}
		public bool getInactive()
		{
			return this.inactive;
		}
		public string getLastApprover()
		{
			return lastApprover;
		}

		public void setDispositionInterface(IWFDisposition iDisp)
		{
			this.iDispositionImpl = iDisp;
		}
		public IWFDisposition getDispositionInterface()
		{
			return this.iDispositionImpl;
		}

		public void setReferenceId(string refId)
		{
			referenceId = refId;
			dirty = true;
		}
		public void setReferenceId2(string refId)
		{
			this.referenceId2 = refId;
			this.dirty = true;
		}
		public void setMiscInfo(string s)
		{
			this.miscInfo = s;
			this.dirty = true;
		}
		public void setSignature(string s)
		{
            // Null stays null; any other value is trimmed before it is kept.
            this.signature = s == null ? null : s.Trim();
			this.dirty = true;
		}
		public void setSalt(byte[] s)
		{
			this.salt = s;
			this.dirty = true;
		}
		public void setInactive(bool b)
		{
			this.inactive = b;
			this.dirty = true;
		}

        public void setArchivalStatus(int b)
        {
            this.archivalStatus = b;
            this.dirty = true;
        }

		public void setLastApprover(string approver)
		{
			this.lastApprover = approver;
			this.dirty = true;
		}
		public long getId()
		{
			return this.id;
		}
		public DateTime getCreationDate()
		{
			return this.startDate;
		}

		internal bool isDirty()
		{
			return dirty;
		}

		public DateTime getCompletionDate()
		{
			return this.completionDate;
		}
		public DateTime getDueDate()
		{
			return this.dueDate;
		}
		public WFProcessState getStatus()
		{
			return this.status;
		}
		public string getDefintionName()
		{
			return this.definitionName;
		}
		public long getDefinitionId()
		{
			return definitionId;
		}
		public string getOriginator()
		{
			return this.originator;
		}
		public WFProcessDef getDefinition()
		{
			return this.definition;
		}
		public string getInheritanceLabel()
		{
			return inheritanceLabel;
		}
		public void setInheritanceLabel(string s)
		{
			this.inheritanceLabel = s;
			this.dirty = true;
		}		
		public long getParentSyncNode()
		{
			return parentSyncNode;
		}
		public ArrayList getSubProcessRegistry()
		{
			return subProcessReg;
		}
		public void setParentSyncNode(int node)
		{
			parentSyncNode = node;
			dirty = true;
		}
		public long getParentProcessId()
		{
			return parentProcessId;
		}
		public void setParentProcessId(long parent)
		{
			parentProcessId = parent;
			dirty = true;
		}
		public void setName(string name)
		{
			this.name = name;
			this.dirty = true;
		}

		internal void setDefinitionName(string name)
		{
			this.definitionName = name;
			this.dirty = true;
		}

		/// <summary>
		/// Does not raise the dirty flag: it is called after the insert and while loading, when the
		/// id already matches the row.
		/// </summary>
		internal void setId(long id)
		{
			this.id = id;
		}
		internal void setCreationDate(DateTime creationDate)
		{
			this.startDate = creationDate;
			this.dirty = true;
		}

		/// <summary>
		/// Also leaves the dirty flag untouched.
		/// </summary>
		internal void setSeqNo(long seqno)
		{
			this.seqno = seqno;
		}

		public void setDueDate(DateTime dueDate)
		{
			this.dueDate = dueDate;
			this.dirty = true;
		}
		internal void setCompletionDate(DateTime completionDate)
		{
			this.completionDate = completionDate;
			this.dirty = true;
		}
		/// <summary>
		/// Copies the definition's name and id into the matching fields so the three stay
		/// consistent; a null definition throws.
		/// </summary>
		internal void setDefinition(WFProcessDef defObj)
		{
			this.definition = defObj;
			this.definitionName = defObj.getName();
			this.definitionId = defObj.getId();
			this.dirty = true;
		}
		internal void setDefinitionId(long id)
		{
			this.definitionId = id;
			this.dirty = true;
		}
		internal void setOriginator(string name)
		{
			this.originator = name;
			this.dirty = true;
		}
		internal void setNote(string note)
		{
			this.note = note;
			this.dirty = true;
		}
		public string getNote()
		{
			return this.note;
		}

        internal void setForced(string option)
		{
            this.isForced = option;
			this.dirty = true;
		}

        public string getIsForced()
		{
            return this.isForced;
		}

		internal void setStatus(WFProcessState status)
		{
			this.status = status;
			dirty = true;
		}

		internal void setDirty(bool dirty)
		{
			this.dirty = dirty;
		}

		internal void completeBlockAssingment(int blockId)
		{
			trace_logger.Entering();
			// Closes every open current assignment in the block with one shared UTC time. For a
			// Loop node, the recursion passes its internal tag as the next block id. Closing block
			// 5, which contains loop 9, therefore also closes the assignments whose block id is 9.
			object[] assignments = getAssignmentByBlockID(blockId);
			if (assignments == null)
			{
				logger.Info("Exit completeBlockAssingment");
				return;
			}
			DateTime currDate = new DateTime();
			currDate = DateTime.UtcNow;
			foreach (object o in assignments)
			{
				WFAssignment aAssignment = (WFAssignment)o;
				if (!aAssignment.isCompletedAssignment())
				{
					aAssignment.setStatus(WFAssignmentState.Completed);
					aAssignment.setCompletedDate(currDate);
					if (aAssignment.getProcess().getDefinition().getActivityDef(aAssignment.getInternalTag()).getType() == WFActivityType.Loop)
					{
						completeBlockAssingment(aAssignment.getInternalTag());
					}
				}
			}
			trace_logger.Exiting();
		}
		internal void moveBlockToHistory(int blockId)
		{
			trace_logger.Entering();
			// Works on the array that getAssignmentByBlockID returns, so removing items from the
			// current list during the loop does not disturb it. The contents of a nested Loop
			// block are moved before the Loop assignment itself.
			object[] assignments = getAssignmentByBlockID(blockId);
			if (assignments == null)
			{
				logger.Info("Exit moveBlockToHistory");
				return;
			}
			foreach (object o in assignments)
			{
				WFAssignment assignment = (WFAssignment)o;
				if (assignment.getProcess().getDefinition().getActivityDef(assignment.getInternalTag()).getType() == WFActivityType.Loop)
				{
					moveBlockToHistory(assignment.getInternalTag());
				}
				markAssignmentHistory(assignment);
			}
			trace_logger.Exiting();
		}
		internal bool isActivityApproved(int internalTag)
		{
			trace_logger.Entering();
			bool result = false;
			int approvedVotes = 0;
			int rejectedVotes = 0;
			// getAssignments returns null rather than an empty array. So whenever votes are
			// counted there is at least one assignment, and the percentage divisions cannot divide
			// by zero. With no assignment the result is false, and the definition must contain
			// this tag.
			object[] assignments = getAssignments(internalTag);
			ApprovalType approvalType = getDefinition().getActivityDef(internalTag).getApprovalType();
			if (assignments != null)
			{
				foreach (object o in assignments)
				{
					WFAssignment thisAssignment = (WFAssignment)o;
					if (thisAssignment.getStatus() == WFAssignmentState.Approved)
					{
						approvedVotes++;
					}
					if (thisAssignment.getStatus() == WFAssignmentState.Rejected)
					{
						rejectedVotes++;
					}
				}
				// The default answer is unanimous approval; the branches below override it for the
				// other approval types. SingleRejection with a rejection forces false, and without
				// one it keeps the default.
				result = (approvedVotes == assignments.Length) ? true : false;
				if (approvalType == ApprovalType.Unanimous)
				{
					result = (approvedVotes == assignments.Length) ? true : false;
				}
				else if (approvalType == ApprovalType.SingleApproval && approvedVotes > 0)
				{
					result = true;
				}
				else if (approvalType == ApprovalType.SingleDecision && approvedVotes > 0)
				{
					result = true;
				}
				else if (approvalType == ApprovalType.SingleRejection && rejectedVotes > 0)
				{
					result = false;
				}
				else if (approvalType == ApprovalType.ApprovedVote && approvedVotes * 100 / assignments.Length >= getDefinition().getActivityDef(internalTag).getVoteCount())
				{
					// Percentages use integer division. ApprovedVote with a vote count of 60 and 2
					// of 3 approved gives 200 / 3 = 66, which passes. RejectedVote with a count of
					// 50 and 1 of 4 rejected gives 25, which stays below 50, so it counts as
					// approved.
					result = true;
				}
				else if (approvalType == ApprovalType.RejectedVote && rejectedVotes * 100 / assignments.Length < getDefinition().getActivityDef(internalTag).getVoteCount())
				{
					result = true;
				}
			}
			trace_logger.Exiting();
			return result;
		}
		internal bool isActivityExplicitlyApproved(int internalTag)
		{
			// Runs the vote evaluation twice, once for approval and once for the automatic check.
			return (isActivityApproved(internalTag) && !isActivityAutoApproved(internalTag));
		}
		internal bool isActivityAutoApproved(int internalTag)
		{
			trace_logger.Entering();
			bool result = false;
			int approvedVotes = 0;
			int rejectedVotes = 0;
			object[] assignments = getAssignments(internalTag);
			ApprovalType approvalType = getDefinition().getActivityDef(internalTag).getApprovalType();
			if (assignments != null)
			{
				foreach (object o in assignments)
				{
					WFAssignment thisAssignment = (WFAssignment)o;
					if (thisAssignment.getStatus() == WFAssignmentState.Approved)
					{
						approvedVotes++;
					}
					if (thisAssignment.getStatus() == WFAssignmentState.Rejected)
					{
						rejectedVotes++;
					}
				}
				result = (approvedVotes == assignments.Length) ? true : false;
				if (approvalType == ApprovalType.Unanimous)
				{
					result = (approvedVotes == assignments.Length) ? true : false;
				}
				else if (approvalType == ApprovalType.SingleApproval && approvedVotes > 0)
				{
					result = true;
				}
				else if (approvalType == ApprovalType.SingleDecision && approvedVotes > 0)
				{
					result = true;
				}
				else if (approvalType == ApprovalType.SingleRejection && rejectedVotes > 0)
				{
					result = false;
				}
				else if (approvalType == ApprovalType.ApprovedVote && approvedVotes * 100 / assignments.Length >= getDefinition().getActivityDef(internalTag).getVoteCount())
				{
					result = true;
				}
				else if (approvalType == ApprovalType.RejectedVote && rejectedVotes * 100 / assignments.Length < getDefinition().getActivityDef(internalTag).getVoteCount())
				{
					result = true;
				}
				// After the same vote rule, the approval counts as automatic only if no Approved
				// assignment has its auto-approved flag cleared. Two approvals both flagged auto
				// give true; one manual approval among them gives false.
				if (result)
				{
					foreach (WFAssignment aAssignment in assignments)
					{
						if (aAssignment.getStatus() == WFAssignmentState.Approved && !aAssignment.getAutoApproved())
						{
							result = false;
							break;
						}
					}
				}
			}
			trace_logger.Exiting();
			return result;
		}
		internal bool isActivityRejected(int internalTag)
		{
			trace_logger.Entering();
			bool result = false;
			int approvedVotes = 0;
			int rejectedVotes = 0;
			ApprovalType approvalType = getDefinition().getActivityDef(internalTag).getApprovalType();
			object[] assignments = getAssignments(internalTag);
			if (assignments != null)
			{
				foreach (object o in assignments)
				{
					WFAssignment thisAssignment = (WFAssignment)o;
					if (thisAssignment.getStatus() == WFAssignmentState.Rejected)
					{
						rejectedVotes++;
					}
					if (thisAssignment.getStatus() == WFAssignmentState.Approved)
					{
						approvedVotes++;
					}
				}
				// Mirrors isActivityApproved with the roles swapped: the default is rejection by
				// every assignment. Unanimous is rejected by a single rejection, so 1 rejection
				// among 3 assignments already returns true. SingleApproval with an approval forces
				// false.
				result = (rejectedVotes == assignments.Length) ? true : false;
				if (approvalType == ApprovalType.Unanimous)
				{
					result = (rejectedVotes > 0) ? true : false;
				}
				else if (approvalType == ApprovalType.SingleRejection && rejectedVotes > 0)
				{
					result = true;
				}
				else if (approvalType == ApprovalType.SingleDecision && rejectedVotes > 0)
				{
					result = true;
				}
				else if (approvalType == ApprovalType.SingleApproval && approvedVotes > 0)
				{
					result = false;
				}
				else if (approvalType == ApprovalType.RejectedVote && rejectedVotes * 100 / assignments.Length >= getDefinition().getActivityDef(internalTag).getVoteCount())
				{
					result = true;
				}
				else if (approvalType == ApprovalType.ApprovedVote && approvedVotes * 100 / assignments.Length < getDefinition().getActivityDef(internalTag).getVoteCount())
				{
					// ApprovedVote counts as rejected when the approved percentage stays below the
					// vote count. With 1 of 3 approved, 33 is under a count of 50, so the result
					// is true.
					result = true;
				}
			}
			trace_logger.Exiting();
			return result;
		}
		internal bool isActivityCompleted(int internalTag)
		{
			trace_logger.Entering();
			// Starts true, so a tag with no current assignments counts as completed; a single open
			// assignment makes it false.
			bool result = true;
			object[] assignments = getAssignments(internalTag);
			if (assignments != null)
			{
				foreach (object o in assignments)
				{
					WFAssignment thisAssignment = (WFAssignment)o;
					if (!thisAssignment.isCompletedAssignment())
					{
						result = false;
					}
				}
			}
			trace_logger.Exiting();
			return result;
		}
		internal bool isAlreadyAssigned(int internalTag, string actor)
		{
			trace_logger.Entering();
			bool result = false;
			object[] assignments = getAssignments(internalTag);
			if (assignments != null)
			{
				foreach (object o in assignments)
				{
					WFAssignment thisAssignment = (WFAssignment)o;
					// String == compares values case-sensitively, so an actor differing only in
					// case is not treated as already assigned.
					if (thisAssignment.getActor() == actor)
					{
						result = true;
					}
				}
			}
			logger.Info("Exit isAlreadyAssigned");
			return result;
		}
		internal void completeApprovalType(int internalTag)
		{
			trace_logger.Entering();
			int approvedVotes = 0;
			int rejectedVotes = 0;
			WFActivityDef activityDef = getDefinition().getActivityDef(internalTag);
			// Only Approval nodes with a rule other than Unanimous are settled early here; a
			// Unanimous node waits for every assignment.
			if (activityDef.getType() == WFActivityType.Approval && activityDef.getApprovalType() != ApprovalType.Unanimous)
			{
				object[] assignments = getAssignments(internalTag);
				if (assignments != null)
				{
					foreach (object o in assignments)
					{
						WFAssignment thisAssignment = (WFAssignment)o;
						if (thisAssignment.getStatus() == WFAssignmentState.Approved)
						{
							approvedVotes++;
						}
						if (thisAssignment.getStatus() == WFAssignmentState.Rejected)
						{
							rejectedVotes++;
						}
					}
					int approvedPercent = approvedVotes * 100 / assignments.Length;
					int rejectedPercent = rejectedVotes * 100 / assignments.Length;
					DateTime currDate = new DateTime();
					currDate = DateTime.UtcNow;
					// Once the rule is decided, every still-open assignment is closed as
					// Completed, stamped with one UTC time and flagged auto-approved.
					// SingleApproval with 3 assignments and 1 approval closes the other 2. Their
					// status is Completed rather than Approved, so isActivityAutoApproved does not
					// count them as Approved votes.
					if (
						(activityDef.getApprovalType() == ApprovalType.SingleApproval && approvedVotes > 0) ||
						(activityDef.getApprovalType() == ApprovalType.SingleRejection && rejectedVotes > 0) ||
						(activityDef.getApprovalType() == ApprovalType.SingleDecision && (rejectedVotes > 0 || approvedVotes > 0)) ||
						(activityDef.getApprovalType() == ApprovalType.ApprovedVote && approvedPercent >= activityDef.getVoteCount()) ||
						(activityDef.getApprovalType() == ApprovalType.RejectedVote && rejectedPercent >= activityDef.getVoteCount())
						)
					{
						// complete the rest of the assignments
						foreach (object o in assignments)
						{
							WFAssignment thisAssignment = (WFAssignment)o;
							if (!thisAssignment.isCompletedAssignment())
							{
								thisAssignment.setStatus(WFAssignmentState.Completed);
								thisAssignment.setCompletedDate(currDate);
								thisAssignment.setAutoApproved(true);
							}
						}
					}
				}
			}
			trace_logger.Exiting();
		}
		/// <summary>
		/// Returns the percentage of the votes cast represented by the given voteType.
		/// </summary>
		/// <param name="internalTag"></param>
		/// <param name="voteType"></param>
		/// <returns></returns>
		internal int getActivityVotes(int internalTag, WFAssignmentState voteType)
		{
			trace_logger.Entering();
			int result = 0;
			int voteCount = 0;
			object[] assignments = getAssignments(internalTag);
			if (assignments != null)
			{
				foreach (object o in assignments)
				{
					WFAssignment thisAssignment = (WFAssignment)o;
					if (thisAssignment.getStatus() == voteType)
					{
						voteCount++;
					}
				}
				// Integer division truncates, so 1 of 3 gives 33; no assignments gives 0.
				result = voteCount * 100 / assignments.Length;
			}
			trace_logger.Exiting();
			return result;
		}
		/// <summary>
		/// Get all finished assignments that are to be shown in history. Specifcally means that the current running
		/// assignment will not be include, nor assignment of nodes that should not be visible for history such as switch yellow circles.
		/// </summary>
		/// <returns></returns>
		public object[] getAssignmentsHistory(bool current)
		{
			trace_logger.Entering();
			ArrayList assgmts = new ArrayList();
			foreach (object o in assignments)
			{
				WFAssignment assgnmt = (WFAssignment)o;
				WFActivityDef def = assgnmt.getProcess().getDefinition().getActivityDef(assgnmt.getInternalTag());
				// Keeps Activity and Approval nodes, and only those Start nodes whose BlockID is
				// -1, so start nodes inside a block are left out. With current true, only current
				// assignments are returned; false adds the matching history ones.
				if (def.getType() == WFActivityType.Activity || def.getType() == WFActivityType.Approval || (def.getType() == WFActivityType.Start && def.getBlockID() == -1))
				{
					assgmts.Add(assgnmt);
				}
			}
			if (!current)
			{
				foreach (object o in history)
				{
					WFAssignment assgnmt = (WFAssignment)o;
					WFActivityDef def = assgnmt.getProcess().getDefinition().getActivityDef(assgnmt.getInternalTag());
					if (def.getType() == WFActivityType.Activity || def.getType() == WFActivityType.Approval || (def.getType() == WFActivityType.Start && def.getBlockID() == -1))
					{
						assgmts.Add(assgnmt);
					}
				}
			}
			trace_logger.Exiting();
			// The combined list is ordered by assignment id, ascending.
			assgmts.Sort(new AssignmentComparer());
			return assgmts.ToArray();
		}

		/// <summary>
		/// Orders assignments by id, ascending; both arguments must be WFAssignment objects.
		/// </summary>
		internal class AssignmentComparer : IComparer
		{
			public int Compare(object x, object y)
			{
				WFAssignment a = (WFAssignment)x;
				WFAssignment b = (WFAssignment)y;
				long aid = a.getId();
				long bid = b.getId();
				return aid.CompareTo(bid);
			}
		}


		/// <summary>
		/// Returns the first current assignment with the tag, or null; history is not searched.
		/// </summary>
		internal WFAssignment getAssignment(int tag)
		{
			trace_logger.Entering();
			WFAssignment result = null;
			foreach (object o in assignments)
			{
				WFAssignment assgnmt = (WFAssignment)o;
				if (assgnmt.getInternalTag() == tag)
				{
					result = assgnmt;
					break;
				}
			}
			trace_logger.Exiting();
			return result;
		}
		/// <summary>
		/// Returns the count of the "active" assignments in the process.
		/// Only assigned or active assignments of action, activity, approval and parallel nodes are counted.
		/// </summary>
		/// <returns></returns>
		internal int getActiveAssignmentCount()
		{
			trace_logger.Entering();
			int activeCount = 0;
			foreach (object o in assignments)
			{
				WFAssignment assgnmt = (WFAssignment)o;
				// frozenStateCheck treats a count of zero on a Running process as a blocked
				// process.
				if (assgnmt.getStatus() == WFAssignmentState.Assigned || assgnmt.getStatus() == WFAssignmentState.Active)
				{
					WFActivityDef def = assgnmt.getProcess().getDefinition().getActivityDef(assgnmt.getInternalTag());
					if (def.getType() == WFActivityType.Action || def.getType() == WFActivityType.Activity || def.getType() == WFActivityType.Approval || def.getType() == WFActivityType.And)
					{
						activeCount++;
					}
				}
			}
			trace_logger.Exiting();
			return activeCount;
		}
		/// <summary>
		/// Look up assignment by id
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public WFAssignment getAssignmentById(long id)
		{
			trace_logger.Entering();
			WFAssignment result = null;
			// Only current assignments are searched, so an id that has moved to history is not
			// found. CompleteAssignment and ReAssignment then report it as missing.
			foreach (object o in assignments)
			{
				WFAssignment assgnmt = (WFAssignment)o;
				if (assgnmt.getId() == id)
				{
					result = assgnmt;
					break;
				}
			}
			trace_logger.Exiting();
			return result;
		}

		/// <summary>
		/// Returns the live list itself; changes made to it bypass addAssignment and the dirty
		/// flag.
		/// </summary>
		public ArrayList GetAssignments()
		{
			return assignments;
		}
		/// <summary>
		/// Returns all active assignments that match the given internal tag
		/// </summary>
		/// <param name="tag"></param>
		/// <returns></returns>
		public WFAssignment[] getAssignments(int tag)
		{
			trace_logger.Entering();
			ArrayList al = new ArrayList();
			WFAssignment assgnmt;
			foreach (object o in assignments)
			{
				assgnmt = (WFAssignment)o;
				if (assgnmt.getInternalTag() == tag)
				{
					al.Add(o);
				}
			}
			// No match yields null rather than an empty array; the vote methods depend on this to
			// avoid dividing by zero.
			WFAssignment[] result = null;
			if (al.Count > 0)
			{
				result = (WFAssignment[])al.ToArray(typeof(WFAssignment));
			}
			trace_logger.Exiting();
			return result;
		}

		/// <summary>
		/// gets the assignment actual and start node if no assignment exists only for scripting purposes so the start node can be resolved
		/// </summary>
		/// <param name="tag"></param>
		/// <returns></returns>
		public object[] getAssignmentsInfo(WFContext context, int tag, bool actualAssgmOnly)
		{
			trace_logger.Entering();
			object[] results = null;
			ArrayList al = new ArrayList();

			// Returns copies, never the stored assignments. A matched node that is not an
			// Approval, Activity or Notification ends the search with null. A Notification node
			// yields one copy per performer of the node, with that performer as actor; the other
			// types yield one copy each.
			foreach (object o in assignments)
			{
				WFAssignment assgmt = (WFAssignment)o;
				if (assgmt.getInternalTag() == tag)
				{
					WFActivityDef def = assgmt.getProcess().getDefinition().getActivityDef(assgmt.getInternalTag());
					if (def.getType() != WFActivityType.Approval && def.getType() != WFActivityType.Activity && def.getType() != WFActivityType.Notification)
						return null;

					if (def.getType() == WFActivityType.Notification)
					{
						string performer = getDefinition().getActivityDef(tag).getPerformer();
						object[] performers = getPerformers(context, performer);
						foreach (WFPerformer p in performers)
						{
							WFAssignment newAssgmt = new WFAssignment(assgmt, _svDT);
							newAssgmt.setActor(p.Name);
							al.Add(newAssgmt);
						}
					}
					else
					{
						WFAssignment newAssgmt = new WFAssignment(assgmt, _svDT);
						al.Add(newAssgmt);
					}
				}
			}
			// When nothing matched and actualAssgmOnly is false, unsaved placeholder assignments
			// are built, one per performer of the node's definition, carrying only the tag and the
			// actor.
			if (al.Count > 0)
			{
				results = al.ToArray();
			}
			else if (!actualAssgmOnly)
			{
				//try to retrive meta assgmn
				string performer = getDefinition().getActivityDef(tag).getPerformer();
				object[] performers = getPerformers(context, performer);
				foreach (WFPerformer p in performers)
				{
					WFAssignment newAssgmt = new WFAssignment(_svDT);
					newAssgmt.setInternalTag(tag);
					newAssgmt.setActor(p.Name);
					al.Add(newAssgmt);
				}
				if (al.Count > 0)
				{
					results = al.ToArray();
				}
			}
			trace_logger.Exiting();
			return results;
		}
		/// <summary>
		/// Returns all assignments under the same umbrella
		/// Association between assginemnt for parallel activity
		/// </summary>
		/// <param name="blockID"></param>
		/// <returns></returns>
		internal object[] getAssignmentByBlockID(int blockID)
		{
			trace_logger.Entering();
			object[] results = null;
			ArrayList resultList = new ArrayList();
			foreach (object o in assignments)
			{
				WFAssignment assgmt = (WFAssignment)o;
				if (assgmt.getBlockID() == blockID)
				{
					resultList.Add(o);
				}
			}
			// Returns null when no current assignment carries the block id.
			if (resultList.Count != 0)
			{
				results = resultList.ToArray();
			}
			trace_logger.Exiting();
			return results;
		}
		internal void markAssignmentHistory(WFAssignment assignment)
		{
			trace_logger.Entering();
			// Only a current assignment (history 0) is moved; calling this again for the same
			// assignment changes nothing.
			if (assignment.getHistory() == 0)
			{
				assignment.setHistory(1);
				assignments.Remove(assignment);
				history.Add(assignment);
				setDirty(true);
			}
			trace_logger.Exiting();
		}
		/// <summary>
		/// Links the assignment back to this process; updateProcess stores it from the current list
		/// when it is dirty.
		/// </summary>
		internal void addAssignment(WFAssignment assgnObj)
		{
			trace_logger.Entering();
			assignments.Add(assgnObj);
			assgnObj.setProcess(this);
			setDirty(true);
			trace_logger.Exiting();
		}
		/// <summary>
		/// Only drops the assignment from the current list. updateProcess stores only items still
		/// in the lists, so it is neither written again nor moved to history.
		/// </summary>
		internal void removeAssignment(WFAssignment assgnObj)
		{
			trace_logger.Entering();
			assignments.Remove(assgnObj);
			setDirty(true);
			trace_logger.Exiting();
		}
		internal void addSubProcessEntry(WFSubProcRegistry obj)
		{
			trace_logger.Entering();
			subProcessReg.Add(obj);
			setDirty(true);
			trace_logger.Exiting();
		}

		private void processDisposition(WFContext theContext)
		{
			trace_logger.Entering();
			// Chooses the handler callback from the status. Completed, Approved and Rejected call
			// their matching method, Cancelled also calls rejected, and any other status calls
			// nothing. Each call receives the definition's context and this process's referenceId,
			// so the definition must be loaded.
			switch (getStatus())
			{
				case WFProcessState.Completed:
					getDispositionInterface().completed(theContext, this, getDefinition().getContext(), getReferenceId());
					break;

				case WFProcessState.Approved:
					getDispositionInterface().approved(theContext, this, getDefinition().getContext(), getReferenceId());
					break;

				case WFProcessState.Rejected:
					getDispositionInterface().rejected(theContext, this, getDefinition().getContext(), getReferenceId());
					break;
				case WFProcessState.Cancelled:
					getDispositionInterface().rejected(theContext, this, getDefinition().getContext(), getReferenceId());
					break;
			}
			trace_logger.Exiting();
		}
		internal void ProcessPostExecutors(WFContext theContext)
		{
			bool touched = false;
			trace_logger.Entering();
			foreach (IWFPostExecutor executor in theContext.GetPostExecutors())
			{
				executor.Execute(theContext);
				touched = true;
			}
			// Executors run in the order the context returns them. If any ran, the row version is
			// reread so that a later store's TimeStamp condition matches any change they made to
			// the row.
			if (touched)
			{
				// set the new timestamp
				SqlCommand stmt = new SqlCommand("select TimeStamp from WFPROCESS where ID = " + getId(), theContext.getConn(), theContext.getTransaction());
				object obj = stmt.ExecuteScalar();
				if (obj != DBNull.Value)
				{
					timestamp = new SqlBinary((byte[])obj);
				}
			}
			trace_logger.Exiting();
		}
		/// <summary>
		/// Starts the process by creating and starting the assignment of its start node.
		/// The note typed in by the originator is stored with the first task.
		/// </summary>
		public void start(WFContext context, String note)
		{
			trace_logger.Entering();
			try
			{
				// Only a Draft process can start; any other status throws ProcessStartError naming
				// that status.
				if (getStatus() != WFProcessState.Draft)
				{
					logger.Error("WF - Can start a " + getStatus().ToString() + " process");
					String msg = String.Format(rm.GetString("WFProcess.ProcessStartError"), getStatus().ToString());
					throw new Exception(msg);
				}
				// Get reference pointers to start activity
				WFActivityDef def = definition.getStartNode();
				if (def == null)
				{
					logger.Error("Start node was null.");
					throw new WFException(rm.GetString("WFProcess.MissingStartNode"));
				}
				// The start node's assignment is created and added before the due date is worked
				// out, and it is started only after the status becomes Running.
				WFAssignment assgnObj = def.createInstance(this, _svDT);
				addAssignment(assgnObj);
				// Change the process status and start time
				DateTime timeNow = new DateTime();
				timeNow = DateTime.UtcNow;
				setCreationDate(timeNow);
				// Generate the due date
				Calendar currCalendar = CultureInfo.InvariantCulture.Calendar;
				bool ODset = false;
				// An override duration names a variable, with brackets removed: [DueIn] becomes
				// DueIn, read through getVariable. Any failure leaves ODset false, and the
				// definition's own duration applies.
				if (definition.getOverrideDuration() != null && definition.getOverrideDuration().Length > 0)
				{
					try
					{
						String varName = definition.getOverrideDuration();
						varName = varName.Trim();
						varName = varName.Replace("[", "");
						varName = varName.Replace("]", "");
						object getVal = getVariable(varName);
						if (getVal is String)
						{
							try
							{
								// A string is tried first as a TimeSpan, with its total hours
								// added as business time: 2.00:00:00 gives 48 hours. If that parse
								// fails, the string is parsed as a date and converted to UTC.
								TimeSpan t = TimeSpan.Parse((String)getVal);
								setDueDate(WFDateTime.addBusinessDays(getCreationDate(), (int)t.TotalHours, context.GetConfigurationContext()));
								ODset = true;
							}
							catch (Exception)
							{
								try
								{
									DateTime dt = DateTime.Parse((String)getVal);
									setDueDate(dt.ToUniversalTime());
									ODset = true;
								}
								catch (Exception)
								{
									ODset = false;
								}
							}
						}
						else if (getVal is DateTime)
						{
							DateTime dt = (DateTime)getVal;
							dt = dt.ToUniversalTime();
							setDueDate(dt);
							ODset = true;
						}
						else if (getVal is int)
							//assume numerical val is entered in days. convert to hours                        
						{
							setDueDate(WFDateTime.addBusinessDays(getCreationDate(), (int)getVal * 24, context.GetConfigurationContext()));
							ODset = true;
						}
						else if (getVal is float)
						{
							setDueDate(WFDateTime.addBusinessDays(getCreationDate(), (int)(float)getVal * 24, context.GetConfigurationContext()));
							ODset = true;
						}
						else if (getVal is double)
						{
							// Numbers count as days. Because getVariable turns integers into
							// double, a value of 3 arrives as 3.0 and adds 72 hours. The cast
							// truncates before multiplying, so 1.5 becomes 1 day, or 24 hours.
							// Other types, decimal among them, leave ODset false.
							setDueDate(WFDateTime.addBusinessDays(getCreationDate(), (int)(double)getVal * 24, context.GetConfigurationContext()));
							ODset = true;
						}
					}
					catch (Exception)
					{
						ODset = false;
					}
				}
				if (!ODset)
				{
					// The definition's duration is passed to addBusinessDays exactly as it is
					// stored.
					setDueDate(WFDateTime.addBusinessDays(getCreationDate(), definition.getDuration(), context.GetConfigurationContext()));
				}
				setStatus(WFProcessState.Running);
				// Store the originator's message as the Comments
				// for the first task
				assgnObj.setNote(note);
				// Start it..now anything could happen
				assgnObj.start(context);
				// start opens no transaction itself; updateProcess begins and commits its own when
				// the context has none. In that case the disposition handler, events and post
				// executors run after that commit.
				updateProcess(context);
				processDisposition(context);
				WFEvent.fireEvents(context);
				ProcessPostExecutors(context);

				// Update offline process history value
				WFProcessDef proDef = getDefinition();
				if (proDef == null)
				{
					proDef = WFProcessDef.fetch(context, getDefinitionId(), _svDT);
				}
				// The definition's Context2 and Context must parse as Guids, and the reference id
				// must have the form guid;version: a guid followed by ;3 gives that object id and
				// version 3. Without a semicolon, IndexOf returns -1 and Substring throws.
				Guid categoryID = new Guid(proDef.getContext2());
				Guid templateID = new Guid(proDef.getContext());
				string referenceid = getReferenceId();
				int indexofdelimiter = referenceid.IndexOf(";");
				Guid objectID = new Guid(referenceid.Substring(0, indexofdelimiter));
				int objectVersion = Convert.ToInt32(referenceid.Substring(indexofdelimiter+1));
				// Once the process has started, the offline history status for that object version
				// is set with false.
				SVCoreUtility.SetOfflineHistoryReadyStatus(categoryID, templateID, objectID, objectVersion, false);
			}
			catch (Exception e)
			{
				logger.Error("Exception thrown: " + e.ToString());
				throw e;
			}
			trace_logger.Exiting();
		}
		/// <summary>
		/// Completes the process with the given disposition and completes its open assignments.
		/// </summary>
		internal void Complete(WFContext context, DispositionType dispType)
		{
			// ReSubmit is recorded as Rejected. Any disposition without a case throws
			// UnknownProcessDisposition before anything is changed.
			trace_logger.Entering();
			switch (dispType)
			{
				case DispositionType.Completed: setStatus(WFProcessState.Completed); break;
				case DispositionType.Approved: setStatus(WFProcessState.Approved); break;
				case DispositionType.Rejected: setStatus(WFProcessState.Rejected); break;
				case DispositionType.ReSubmit: setStatus(WFProcessState.Rejected); break;
				default:
					String msg = String.Format(rm.GetString("WFProcess.UnknownProcessDisposition"), dispType.ToString());
					throw new Exception(msg);
			}
			DateTime currDate = new DateTime();
			currDate = DateTime.UtcNow;
			setCompletionDate(currDate);
			// The sequence number takes the process id once the row exists; an unsaved process
			// keeps its current value.
			if (getId() != -1)
			{
				setSeqNo(getId());
			}
			// Every open current assignment is closed at the same UTC time as the process. The
			// workflow listener, when present, hears about each assignment before it hears about
			// the process.
			foreach (object o in assignments)
			{
				WFAssignment aAssignment = (WFAssignment)o;
				if (!aAssignment.isCompletedAssignment())
				{
					aAssignment.setCompletedDate(currDate);
					aAssignment.setStatus(WFAssignmentState.Completed);
					if (context.getWorkflowListener() != null)
					{
						context.getWorkflowListener().AssignmentCompleted(context, aAssignment);
					}
				}
			}
			if (context.getWorkflowListener() != null)
			{
				context.getWorkflowListener().ProcessCompleted(context, this);
			}
			// A child updates its parent's registry here, before its own row is stored. Complete
			// does not store this process; its callers call updateProcess afterwards.
			if (getParentProcessId() > 0)
			{
				updateParentRegistry(context);
			}

			{
				//if config key has value true then copy the process details into history
                // check the global configuration for the context
                IGlobalConfiguration globalConfiguration = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(context.GetConfigurationContext());
				// Copying to offline history happens only when the WorkflowProcessAutoCopyEnable
				// setting for the context's configuration reads as affirmative; it defaults to
				// false.
				if (SVCoreUtility.IsAffirmative(globalConfiguration.GetValue("WorkflowProcessAutoCopyEnable", "false")))
				{
					logger.Info("About to archive process data.");
					// do the copying now.
					WFProcessHelper.SetofflineHistory(context, this,false);									
				}
				else
					logger.Info("WorkflowProcessAutoCopyEnable key is false.");
				trace_logger.Exiting();
			}
		}
		/// <summary>
		/// if any sub WF have to be completed before the given syncNode can be completed.
		/// </summary>
		/// <param name="context"></param>
		/// <param name="theSyncNode"></param>
		/// <returns></returns>
		internal bool hasPendingSubProcess(WFContext context, int theSyncNode)
		{
			trace_logger.Entering();
			bool result = false;
			ArrayList regs = getSubProcessRegistry();
			foreach (WFSubProcRegistry aReg in regs)
			{
				// Status 0 marks a pending entry; updateParentRegistry sets it to 1 when the child
				// completes. So true means some child tied to this sync node has not finished.
				if (aReg.getSyncNode() == theSyncNode)
				{
					if (aReg.getStatus() == 0) // found one pending sub proc already
					{
						result = true;
						break;
					}
				}
			}
			trace_logger.Exiting();
			return result;
		}
		private void updateParentRegistry(WFContext context)
		{
			trace_logger.Entering();
			if (getParentProcessId() > 0)
			{
				// The parent is loaded afresh from the database, independent of any parent
				// instance a caller may hold. A missing parent throws UnknownParentProcess.
				WFProcess parent = fetch(context, getParentProcessId(), _svDT);
				if (parent == null)
				{
					logger.Error("WFProcess - Parent Process not found ID = " + getParentProcessId());
					String msg = String.Format(rm.GetString("WFProcess.UnknownParentProcess"), getParentProcessId());
					throw new Exception(msg);
				}
				foreach (WFSubProcRegistry reg in parent.getSubProcessRegistry())
				{
					// The matching entry names this parent, this child and this child's sync node;
					// it is stamped with the UTC time and set to status 1. If the parent's current
					// assignment on that sync node is Active, it is completed as approved.
					if (reg.getProcessId() == getParentProcessId() && reg.getSubProcessId() == getId() && reg.getSyncNode() == getParentSyncNode())
					{
						reg.setCompleteDate(DateTime.Now.ToUniversalTime());
						reg.setStatus(1);
						// go ahead and set the current active sync node if active
						WFAssignment parentAssgmt = parent.getAssignment(reg.getSyncNode());
						if (parentAssgmt != null)
						{
							if (parentAssgmt.getStatus() == WFAssignmentState.Active)
							{
								parentAssgmt.complete(context, true);
							}
						}
					}
				}
				// The parent is stored in the caller's transaction when one is open.
				parent.updateProcess(context);
			}
			trace_logger.Exiting();
		}
		/// <summary>
		/// This method is invoked internally whenever mid flight adoption is required.
		/// </summary>
		/// <param name="context"></param>
		/// <param name="theParent"></param>
		/// <param name="theSyncNode"></param>
		public void AdoptParentProcess(WFContext context, WFProcess theParent, int theSyncNode)
		{
			trace_logger.Entering();
			if (theParent.getId() == -1)
			{
				//The parent process must be started at least once before the child process can be adopted.
				throw new Exception(rm.GetString("WFProcess.AdoptionFailed"));
			}
			if (theParent.getStatus() == WFProcessState.Completed || theParent.getStatus() == WFProcessState.Cancelled || theParent.getStatus() == WFProcessState.Rejected || theParent.getStatus() == WFProcessState.Approved)
			{
				//The parent is already complete. Child processes cannot be adopted after the parent is complete.
				throw new Exception(rm.GetString("WFProcess.ParentCompleted"));
			}
			// A sync node of 0, as the two-argument overload passes, skips the node checks. A
			// positive node must be a parallel And node, and its current assignment, if one
			// exists, must not be finished yet.
			if (theSyncNode > 0)
			{
				//check to make sure sync node type is parallel
				WFActivityType aType = theParent.getDefinition().getActivityDef(theSyncNode).getType();
				if (aType != WFActivityType.And)
				{
					//Error adopting process. The adoption node must be of type: {0}.
					String msg = String.Format(rm.GetString("WFProcess.AdoptionSynchronizationError"), aType);
					throw new Exception(msg);
				}
				WFAssignment parentAssgmt = theParent.getAssignment(theSyncNode);
				if (parentAssgmt != null)
				{
					if (parentAssgmt.getStatus() == WFAssignmentState.Completed || parentAssgmt.getStatus() == WFAssignmentState.Cancelled || parentAssgmt.getStatus() == WFAssignmentState.Approved || parentAssgmt.getStatus() == WFAssignmentState.Rejected)
					{
						//Adoption node is already complete. Node ID = {0}
						String msg = String.Format(rm.GetString("WFProcess.SynchronizationNodeComplete"), theSyncNode);
						throw new Exception(msg);
					}
				}
			}
			// The parent's registry entry records this child's id as it is now, so an unsaved
			// child is registered with -1.
			setParentProcessId(theParent.getId());
			setParentSyncNode(theSyncNode);
			theParent.addSubProcess(this, theSyncNode);
			bool own_trans = false;
			// Both processes are stored together, either in the caller's transaction or in one
			// opened, committed or rolled back here.
			if (context.getTransaction() == null)
			{
				context.beginTransaction();
				own_trans = true;
			}
			try
			{
				updateProcess(context);
				theParent.updateProcess(context);
				if (own_trans)
				{
					context.commitTransaction();
				}
			}
			catch (Exception ex)
			{
				if (own_trans)
				{
					context.rollBackTransaction();
				}
				throw ex;
			}
			trace_logger.Exiting();
		}

		/// <summary>
		/// Adopts with sync node 0, which skips the sync node checks.
		/// </summary>
		public void AdoptParentProcess(WFContext context, WFProcess theParent)
		{
			trace_logger.Entering();
			AdoptParentProcess(context, theParent, 0);
			trace_logger.Exiting();
		}

		/// <summary>
		/// Records this process's id, the child's id and the sync node in a new registry entry.
		/// </summary>
		private void addSubProcess(WFProcess theChild, int thisSyncNode)
		{
			trace_logger.Entering();
			WFSubProcRegistry child = new WFSubProcRegistry(getId(), theChild.getId(), thisSyncNode);
            addSubProcessEntry(child);
			trace_logger.Exiting();
		}
		/// <summary>
		/// Called right after an assignment completes. When the process is still Running but has no
		/// assigned or active Action, Activity, Approval or And assignments left, it queues a
		/// Blocked event, marks the assignment Blocked and throws the Frozen message. In
		/// CompleteAssignment that exception rolls back an owned transaction.
		/// </summary>
		private void frozenStateCheck(WFContext context, WFAssignment assignment)
		{
			trace_logger.Entering();
			// check for frozen state
			if (getActiveAssignmentCount() == 0 && getStatus() == WFProcessState.Running)
			{
				//frozen.error
				WFEvent theEvent = new WFEvent(assignment, assignment.getInternalTag(), WFEventType.Blocked, assignment.GetEmailFormattingType(),_svDT);
				context.addEvent(theEvent);
				//CORE-5534 : Blocked the current Assignment for this sub-process
				assignment.setStatus(WFAssignmentState.Blocked);
				String msg = String.Format(rm.GetString("WFAssignment.Frozen"), getDefinition().getActivityDef(assignment.getInternalTag()).getName());
				throw new Exception(msg);
			}
			
			trace_logger.Exiting();
		}
		
		/// <summary>
		/// Treats a note beginning with Error: on a Running process as a service failure, but only
		/// for an assignment with an empty actor. It then queues a Blocked event, marks the
		/// assignment Blocked and returns true, so CompleteAssignment skips completion yet still
		/// stores the process. The note Error: timeout on an assignment with an actor is ignored.
		/// </summary>
		private bool serviceExecutorError(WFContext context, WFAssignment assignment, string ErrMsg)
		{
			trace_logger.Entering();
			bool serviceFail = false;
			if (ErrMsg != null && ErrMsg.StartsWith("Error:") && (getStatus() == WFProcessState.Running))
			{
				//send an email that we have had a failure 
				if(assignment.getActor().Length.Equals(0))
				{
					WFEvent theEvent = new WFEvent(assignment, assignment.getInternalTag(), WFEventType.Blocked, assignment.GetEmailFormattingType(), _svDT);
					context.addEvent(theEvent);
					assignment.setStatus(WFAssignmentState.Blocked);
					serviceFail = true;
				}
			}
			return serviceFail;
		}
		/// <summary>
		/// Completes an activity within the process.
		/// </summary>
		public void CompleteAssignment(WFContext context, int thisTag, long thisId, bool approved, string note)
		{
			trace_logger.Entering();
			// Shorthand with no user data and no auto-approval flag.
			CompleteAssignment(context, thisTag, thisId, approved, note, null, false);
			trace_logger.Exiting();
		}
		/// <summary>
		/// Shorthand with user data and no auto-approval flag.
		/// </summary>
		public void CompleteAssignment(WFContext context, int thisTag, long thisId, bool approved, string note, string userData)
		{
			trace_logger.Entering();
			CompleteAssignment(context, thisTag, thisId, approved, note, userData, false);
			trace_logger.Exiting();
		}
		public void CompleteAssignment(WFContext context, int thisTag, long thisId, bool approved, string note, string userData, bool isAutoApproved)
		{
			trace_logger.Entering();

			// The assignment is found by thisId alone; thisTag is not consulted. A transaction is
			// opened here only when the context has none. It then covers the license check, the
			// completion, the store, the disposition, the events and the post executors.
			bool ownTransaction = context.getTransaction() == null;
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Own Transaction: {0}", ownTransaction);
			}
			try
			{
				if (ownTransaction)
				{
					context.beginTransaction();
				}
				// With a license hook set, the action is checked against the definition's Context2
				// and Context Guids and the object id and version split from the reference id at
				// its semicolon. A refusal throws InvalidLicense and rolls back an owned
				// transaction; the definition is fetched if it is not loaded.
				if (licenseHook != null)
				{
					WFProcessDef def = getDefinition();
					if (def == null)
					{
						def = WFProcessDef.fetch(context, getDefinitionId(), _svDT);
					}

					// check license for each licensed action
					Guid catId = new Guid(def.getContext2());
					Guid tmpId = new Guid(def.getContext());
					string refId = getReferenceId();
					int del = refId.IndexOf(";");
					Guid objId = new Guid(refId.Substring(0, del));
					int version = System.Convert.ToInt32(refId.Substring(del + 1));
					if (!licenseHook.CheckLicense(catId, tmpId, objId, version, def.getName()))
					{
						throw new Exception(rm.GetString("WFProcess.InvalidLicense"));
					}
				}
				if (logger.IsDebugEnabled)
				{
					// At debug level the connection's @@trancount is logged before and after,
					// showing the transaction nesting.
					SqlCommand cnt = new SqlCommand("select @@trancount", context.getConn(), context.getTransaction());
					object obj = cnt.ExecuteScalar();
					logger.Debug("Transaction count before CompleteAssignment: {0}", obj);
				}

				// Don't complete assignment if the status is not Running
				if (getStatus() != WFProcessState.Running)
				{
					// A transaction opened here is committed before returning, as nothing was
					// changed.
					if (ownTransaction)
					{
						context.commitTransaction();
					}
					return;
				}

				WFAssignment myAssignment = getAssignmentById(thisId);
				if(myAssignment == null)
				{
					logger.Error("Can't find Assignment Id "+thisId);
					String msg = String.Format(rm.GetString("WFProcess.MissingAssignmentError"), thisId);
					throw new Exception(msg);
				}
				// Note, user data and the auto-approval flag are set before the completion step,
				// even when the service error path blocks the assignment instead.
				myAssignment.setNote(note);
				myAssignment.setUserData(userData);
				myAssignment.setAutoApproved(isAutoApproved);
				
				if(!serviceExecutorError(context, myAssignment, note))
				{
					myAssignment.complete(context, approved);
					frozenStateCheck(context, myAssignment);
				}
				updateProcess(context);
				processDisposition(context);
				WFEvent.fireEvents(context);
				ProcessPostExecutors(context);
				if (ownTransaction)
				{
					context.commitTransaction();
				}
				if (logger.IsDebugEnabled)
				{
					SqlCommand cnt = new SqlCommand("select @@trancount", context.getConn(), context.getTransaction());
					object obj = cnt.ExecuteScalar();
					logger.Debug("Transaction count after CompleteAssignment: {0}", obj);
				}
			}
			catch (Exception e)
			{
				if (ownTransaction)
				{
					context.rollBackTransaction();
				}
				logger.Error("Exception thrown: " + e.ToString());
				throw e;
			}
			trace_logger.Exiting();
		}
		/// <summary>
		/// Shorthand without user data.
		/// </summary>
		public WFAssignment ReAssignment(WFContext context, int thisTag, long thisId, string actorId, string note)
		{
			trace_logger.Entering();
			return ReAssignment(context, thisTag, thisId, actorId, note, null);
		}

		public WFAssignment ReAssignment(WFContext context, int thisTag, long thisId, string actorId, string note, string userData)
		{
			WFAssignment result = null;
			trace_logger.Entering();
			try
			{
				// Returns null without changes when the process is not Running, or when the
				// assignment is neither Active nor Assigned. A missing id throws
				// MissingAssignmentError, and thisTag is not consulted.
				if (getStatus() != WFProcessState.Running)
				{
					trace_logger.Exiting();
					return result;
				}
				WFAssignment myAssignment = getAssignmentById(thisId);
				if(myAssignment == null)
				{
					logger.Error("Can't find Assignment Id "+thisId);
					String msg = String.Format(rm.GetString("WFProcess.MissingAssignmentError"), thisId);
					throw new Exception(msg);
				}

				// Don't allow reassign if assignment is not in Active or Assigned mode.
				if (myAssignment.getStatus() != WFAssignmentState.Active && myAssignment.getStatus() != WFAssignmentState.Assigned)
				{
					trace_logger.Exiting();
					return result;
				}
				
				//Issue if re-assignment fails it returns a copy of the assignment which is not yet store, store assignments...
				result = myAssignment.reAssignPerformer(context, actorId);
				// On success the note goes on the old assignment and the user data on the new one,
				// then everything is stored. No transaction is opened here beyond the one
				// updateProcess may open for the store.
				if(result !=null)
				{
                    myAssignment.setNote(note);
                    result.setUserData(userData);
                    updateProcess(context);
                    WFEvent.fireEvents(context);
                    ProcessPostExecutors(context);
				}
				
			}
			catch (Exception e)
			{
				logger.Error("Exception thrown: " + e.ToString());
				throw e;
			}
			trace_logger.Exiting();
			return result;
		}
		/// <summary>
		/// Add new person to task assignment in the middle of process. 
		/// </summary>
		/// <param name="context"></param>
		/// <param name="thisTag"></param>
		/// <param name="actor"></param>
		public void InsertAssignment(WFContext context, int thisTag, string actor)
		{
			trace_logger.Entering();
			try
			{
				// Returns silently when the process is not Running, the tag has no current
				// assignments, all of them are completed, or the actor already holds one. With
				// actors a (Completed) and b (Active) on the node, adding c creates a new
				// assignment, while adding b does nothing.
				if (getStatus() != WFProcessState.Running)
				{
					trace_logger.Exiting();
					return;
				}
				object[] assgmts = getAssignments(thisTag);
				if (assgmts == null)
				{
					trace_logger.Exiting();
					return;
				}
				// Don't allow reassign if assignment is completed
				if (isActivityCompleted(thisTag))
				{
					trace_logger.Exiting();
					return;
				}
				//avoid dupliate assignment
				if (isAlreadyAssigned(thisTag, actor))
				{
					trace_logger.Exiting();
					return;
				}
				//create new instance
				WFAssignment newAssgmt = getDefinition().getActivityDef(thisTag).createInstance(this, _svDT);
				if (newAssgmt != null)
				{
					DateTime timeNow = new DateTime();
					timeNow = DateTime.UtcNow;
					Calendar currCalendar = CultureInfo.InvariantCulture.Calendar;
					newAssgmt.setAssignedDate(timeNow);
					newAssgmt.calculateDueDate();
					newAssgmt.setStatus(WFAssignmentState.Assigned);
					newAssgmt.setActor(actor);
					if (context.getWorkflowListener() != null)
					{
						context.getWorkflowListener().AssignmentStarted(context, newAssgmt);
					}
					WFEvent theEvent = new WFEvent(newAssgmt, newAssgmt.getInternalTag(), WFEventType.Assignment, newAssgmt.GetEmailFormattingType(), _svDT);
					context.addEvent(theEvent);
					addAssignment(newAssgmt);
					updateProcess(context);
					WFEvent.fireEvents(context);
					ProcessPostExecutors(context);
				}
			}
			catch (Exception e)
			{
				logger.Error("Exception thrown: " + e.ToString());
				throw e;
			}
			trace_logger.Exiting();
		}
		/// <summary>
		/// Cancels the running process and notifies the actors of its open assignments.
		/// </summary>
		/// <param name="context"></param>
		/// <param name="user"></param>
		/// <param name="note"></param>
		public void CancelProcess(WFContext context, string user, string note)
		{
			trace_logger.Entering();
			try
			{
				// Only a Running process can be cancelled; for any other status nothing happens.
				// The license check matches the one in CompleteAssignment.
				if (getStatus() != WFProcessState.Running)
				{
					trace_logger.Exiting();
					return;
				}
				if (licenseHook != null)
				{
					WFProcessDef def = getDefinition();
					if (def == null)
					{
						def = WFProcessDef.fetch(context, getDefinitionId(), _svDT);
					}

					// check license for each licensed action
					Guid catId = new Guid(def.getContext2());
					Guid tmpId = new Guid(def.getContext());
					string refId = getReferenceId();
					int del = refId.IndexOf(";");
					Guid objId = new Guid(refId.Substring(0, del));
					int version = System.Convert.ToInt32(refId.Substring(del + 1));
					if (!licenseHook.CheckLicense(catId, tmpId, objId, version, def.getName()))
					{
						throw new Exception(rm.GetString("WFProcess.InvalidLicense"));
					}
				}
				//the assignments need the call to tell the associated actors to stop rubbing their palms...
				foreach (object o in assignments)
				{
					// Cancellation events are queued for the open assignments before Complete
					// closes them; afterwards none would still be open.
					WFAssignment gonnaCloseShop = (WFAssignment)o;
					if (!gonnaCloseShop.isCompletedAssignment())
					{
						WFEvent theEvent = new WFEvent(gonnaCloseShop, gonnaCloseShop.getInternalTag(), WFEventType.AssignmentCancellation, WFEmailFormattingType.Html,_svDT);
						context.addEvent(theEvent);
					}
				}
				setStatus(WFProcessState.Cancelled);
				// The note is built from the WFProcess.Cancel resource with the user, the local
				// time and the given note.
				string temp = String.Format(rm.GetString("WFProcess.Cancel"), user, DateTime.Now, note);
				setNote(temp);
				Complete(context, DispositionType.Rejected);
				// Complete records Rejected for this disposition, so Cancelled is applied again
				// afterwards. processDisposition then routes the Cancelled status to the rejected
				// callback.
				setStatus(WFProcessState.Cancelled);
				WFEvent cancelMessage = new WFEvent(this, WFEventType.Cancellation, WFEmailFormattingType.Html,_svDT);
				context.addEvent(cancelMessage);
				// Unlike ForcedComplete, the disposition runs last here, after the post executors.
				updateProcess(context);
				WFEvent.fireEvents(context);
				ProcessPostExecutors(context);
				processDisposition(context);

			}
			catch (Exception e)
			{
				logger.Error("Exception thrown: " + e.ToString());
				throw e;
			}
			trace_logger.Exiting();
		}
		/// <summary>
		/// function to accept force process into approved or rejected state
		/// </summary>
		/// <param name="context"></param>
		/// <param name="isApproved"></param>
		/// <param name="user"></param>
		/// <param name="note"></param>
		public void ForcedComplete(WFContext context, bool isApproved, string user, string note)
		{
			trace_logger.Entering();
			try
			{
				if (getStatus() != WFProcessState.Running)
				{
					trace_logger.Exiting();
					return;
				}
				if (licenseHook != null)
				{
					WFProcessDef def = getDefinition();
					if (def == null)
					{
						def = WFProcessDef.fetch(context, getDefinitionId(), _svDT);
					}

					// check license for each licensed action
					Guid catId = new Guid(def.getContext2());
					Guid tmpId = new Guid(def.getContext());
					string refId = getReferenceId();
					int del = refId.IndexOf(";");
					Guid objId = new Guid(refId.Substring(0, del));
					int version = System.Convert.ToInt32(refId.Substring(del + 1));
					if (!licenseHook.CheckLicense(catId, tmpId, objId, version, def.getName()))
					{
						throw new Exception(rm.GetString("WFProcess.InvalidLicense"));
					}
				}
				// The flag picks both the disposition passed to Complete and the ForcedApproval or
				// ForcedRejetion event; the event is queued only after Complete has run.
				DispositionType disp = DispositionType.Approved;
				WFEvent forceclose = null;
				if (!isApproved)
				{
					forceclose = new WFEvent(this, WFEventType.ForcedRejetion, WFEmailFormattingType.Html,_svDT);
					disp = DispositionType.Rejected;
				}
				else
				{
					forceclose = new WFEvent(this, WFEventType.ForcedApproval, WFEmailFormattingType.Html,_svDT);
				}
				//the assignments need the call to tell the associated actors to stop rubbing their palms...
				foreach (object o in assignments)
				{
					// As in CancelProcess, open assignments get cancellation events before
					// Complete closes them.
					WFAssignment l2lAssignment = (WFAssignment)o;
					if (!l2lAssignment.isCompletedAssignment())
					{
						WFEvent theEvent = new WFEvent(l2lAssignment, l2lAssignment.getInternalTag(), WFEventType.AssignmentCancellation, WFEmailFormattingType.Html,_svDT);
						context.addEvent(theEvent);
					}
				}
                
				string temp = "";
                // The process is marked as forced, and its note is replaced with the ForceRejected
                // or ForceCompleted text naming the user, the local time and the given note.
                setForced("Yes");
				if (!isApproved)
				{
					temp = String.Format(rm.GetString("WFProcess.ForceRejected"), user, DateTime.Now, note);
				}
				else
				{
					temp = String.Format(rm.GetString("WFProcess.ForceCompleted"), user, DateTime.Now, note);
				}
				setNote(temp);
				Complete(context, disp);
				context.addEvent(forceclose);
				// The disposition runs before the post executors here, the reverse of the order in
				// CancelProcess.
				updateProcess(context);
				WFEvent.fireEvents(context);
				processDisposition(context);
				ProcessPostExecutors(context);
			}
			catch (Exception e)
			{
				logger.Error("Exception thrown: " + e.ToString());
				throw e;
			}
			trace_logger.Exiting();
		}
		
		/// <summary>
		/// Named after the declaring type. Static initializers run before the class is first used,
		/// so their position at the end of the class does not matter.
		/// </summary>
		private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		/// <summary>
		/// Separate logger, prefixed Trace., used for the Entering and Exiting calls.
		/// </summary>
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		/// <summary>
		/// Supplies the localized messages this class logs and throws, from the WorkFlowDef
		/// resources in this assembly.
		/// </summary>
		private static ResourceManager rm = new ResourceManager("ZenteVex.WorkFlow.WorkFlowDef", Assembly.GetExecutingAssembly());
	}
	//end of class
}

using System;
using System.Data;
using System.Text;
using System.Data.SqlClient;
using System.Diagnostics;

using ZenteVex.SVCore;
using System.Resources;
using System.Reflection;

namespace ZenteVex.Service
{	// ZenteVex.Service
	/// <remarks>
	/// Class representing the main API access point for interacting with SVSERVICE rows in
	/// form database.
	/// </remarks>
	public class SVService
	{	// SVService
		/// <summary>
		/// Logger names come from the declaring type, so the trace and timer loggers share its name
		/// behind a "Trace." or "Timer." prefix and can be switched on apart from the main logger.
		/// </summary>
		private static SVLogger logger = SVLogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
		// Specifies the pending status
		public const int STATUS_PENDING = 1;
		// Specifies the completed status
		public const int STATUS_COMPLETE = 2;
		// Specifies the error status
		public const int STATUS_ERROR = 3;
		// Specifies the processing status
		public const int STATUS_PROCESSING = 4;
		
		private DateTime startDate = DateTime.MinValue;
		private DateTime completionDate = DateTime.MinValue;
		private string type;
		private string xml;
		private string error;
		private int status;
		private long referenceKey;
		
		/// <summary>
		/// Constructs the instance, specifying its type and the xml
		/// used to initialize it. Other values will be initialized to
		/// the defaults as specified by the simple constructor
		/// </summary>
		public SVService(string theType, string theXml) : this(theType, theXml, STATUS_PENDING, "", 0, DateTime.MinValue, DateTime.MinValue)
		{	// SVService
		}	// SVService

		/// <summary>
		/// Constructs the instance with the specified type, xml, 
		/// status, error, reference key, startdate and
		/// completion date values
		/// </summary>
		public SVService(string theType, string theXml, int theStatus, string theError,
			long theReferenceKey, DateTime theStartDate, DateTime theCompletionDate)
		{	// SVService
			type = theType;
			xml = theXml;
			error = theError;
			referenceKey = theReferenceKey;
			status = theStatus;
			startDate = theStartDate;
			completionDate = theCompletionDate;
		}	// SVService

		#region Context Methods
		/// <summary>
		/// Constructs a context to be used for a series of service
		/// operations in this API.
		/// </summary>
		/// <returns>SVServiceContext</returns>
		public static SVServiceContext GetContext(IGlobalConfiguration theConfiguration)
		{
			return new SVServiceContext(theConfiguration);
		}
		#endregion
		#region CRUD Methods
		/// <summary>
		/// Stores the current instance to its database.
		/// Does not set any of the database key fields specified
		/// to be auto-key fields.
		/// </summary>
		public void Store(SVServiceContext theContext)
		{	// Store
			// StartDate and CompletionDate go into the column list and the values only when they
			// are set, so an unset date (DateTime.MinValue) leaves the column to its database
			// default.
			string sql = "insert into SVSERVICE (Type, Status, Xml, Error, ReferenceKey" + 
				((startDate != DateTime.MinValue) ? ", StartDate" : "") +
				((completionDate != DateTime.MinValue) ? ", CompletionDate" : "") + 
				") VALUES(@Type, @Status, @Xml, @Error, @ReferenceKey" +
				((startDate != DateTime.MinValue) ? ", @StartDate" : "") +
				((completionDate != DateTime.MinValue) ? ", @CompletionDate" : "") + 
				")";	
				
			SqlCommand command = new SqlCommand(sql, theContext.connection);
			command.Transaction = theContext.transaction;

			command.Parameters.Add("@Type", type);
			command.Parameters.Add("@Status", status);
			// Xml is typed as NText so a long document is not inferred as a shorter nvarchar
			// value.
			command.Parameters.Add(new SqlParameter("@Xml", SqlDbType.NText));
			command.Parameters["@Xml"].Value = xml;
			command.Parameters.Add("@Error", error);
			command.Parameters.Add("@ReferenceKey", referenceKey);
			if (startDate != DateTime.MinValue)
			{	// is set
				command.Parameters.Add("@StartDate", startDate);
			}	// is set
			if (completionDate != DateTime.MinValue)
			{	// is set
				command.Parameters.Add("@CompletionDate", completionDate);
			}	// is set

			int insertCount = command.ExecuteNonQuery();
			// A row count under 1 from the insert raises an exception rather than failing without
			// notice.
			if (insertCount < 1)
			{
				throw new Exception("WFWorkflow - Can't insert SVSERVICE row");
			}
		}	// Store

		/// <summary>
		/// Updates the status and the start date fields in the
		/// database for the specified id and clears the error
		/// </summary>
		public static void Update(SVServiceContext theContext, long theId, int theStatus, DateTime theStartDate)
		{	// Update
			// The error column is cleared to an empty string, not null.
			string emptyString = "";
			// The id is a long, so putting it into the text cannot add SQL; a missing id updates
			// nothing and raises no error.
			string sql = "update SVSERVICE set Status = @Status, StartDate = @StartDate, Error = @Error where id = " + theId;
			SqlCommand command = new SqlCommand(sql, theContext.connection);
			command.Transaction = theContext.transaction;
			command.Parameters.Add("@Status", theStatus);
			command.Parameters.Add("@StartDate", theStartDate);
			command.Parameters.Add("@Error", emptyString);
			command.ExecuteNonQuery();
		}	// Update

		/// <summary>
		/// Updates the status, start date and the xml fields in the
		/// database for the specified id and clears the error
		/// </summary>
		public static void Update(SVServiceContext theContext, long theId, int theStatus, DateTime theStartDate, 
			string theXml)
		{	// Update
			string emptyString = "";
			string sql = "update SVSERVICE set Status = @Status, StartDate = @StartDate, Xml = @Xml, Error = @Error where id = " + theId;
			SqlCommand command = new SqlCommand(sql, theContext.connection);
			command.Transaction = theContext.transaction;
			command.Parameters.Add("@Status", theStatus);
			command.Parameters.Add("@StartDate", theStartDate);
			command.Parameters.Add(new SqlParameter("@Xml", SqlDbType.NText));
			command.Parameters["@Xml"].Value = theXml;
			command.Parameters.Add("@Error", emptyString);
			command.ExecuteNonQuery();
		}	// Update

		/// <summary>
		/// Updates the status, error and completion date fields in the
		/// database for the specified id
		/// </summary>
		public static void Update(SVServiceContext theContext, long theId, int theStatus, string theError, 
			DateTime theCompletionDate)
		{	// Update
			string sql = "update SVSERVICE set Status = @Status, Error = @Error, CompletionDate = @CompletionDate where id = " + theId;
			SqlCommand command = new SqlCommand(sql, theContext.connection);
			command.Transaction = theContext.transaction;
			command.Parameters.Add("@Status", theStatus);
			command.Parameters.Add("@Error", theError);
			command.Parameters.Add("@CompletionDate", theCompletionDate);
			command.ExecuteNonQuery();
		}	// Update

		/// <summary>
		/// Updates the status, error, completion date and start date fields in the
		/// database for the specified id
		/// </summary>
		public static void Update(SVServiceContext theContext, long theId, int theStatus, string theError, 
			DateTime theCompletionDate, DateTime theStartDate)
		{	// Update
			string sql = "update SVSERVICE set Status = @Status, Error = @Error, CompletionDate = @CompletionDate, StartDate = @StartDate where id = " + theId;
			SqlCommand command = new SqlCommand(sql, theContext.connection);
			command.Transaction = theContext.transaction;
			command.Parameters.Add("@Status", theStatus);
			command.Parameters.Add("@Error", theError);
			command.Parameters.Add("@CompletionDate", theCompletionDate);
			command.Parameters.Add("@StartDate", theStartDate);
			command.ExecuteNonQuery();
		}	// Update

		/// <summary>
		/// Updates the status field in the
		/// database for the specified id
		/// </summary>
		public static void Update(SVServiceContext theContext, long theId, int theStatus)
		{	// Update
			string sql = "update SVSERVICE set Status = @Status where id = " + theId;
			SqlCommand command = new SqlCommand(sql, theContext.connection);
			command.Transaction = theContext.transaction;
			command.Parameters.Add("@Status", theStatus);
			command.ExecuteNonQuery();
		}	// Update

		/// <summary>
		/// Executes the given update statement against the database
		/// </summary>
		/// <returns>int</returns>
		public static int Update(SVServiceContext theContext, string theStatement)
		{	// Update
			// The statement runs exactly as given; the returned count is the number of rows it
			// affected.
			SqlCommand command = new SqlCommand(theStatement, theContext.connection);
			command.Transaction = theContext.transaction;
			int count = command.ExecuteNonQuery();
			return count;
		}	// Update

		/// <summary>
		/// Queries rows from the database according to the 
		/// specified WHERE clause given. Uses the specified transaction.
		/// </summary>
		public static DataTable Query(SVServiceContext theContext, string theExpression)
		{	// Query
			string sql = "select * from SVSERVICE";

			if (theExpression != null && theExpression.Length > 0)
			{	// Where
				// The expression is wrapped in brackets so an OR inside it cannot escape the where
				// clause.
				sql += " where (" + theExpression + ")";
			}	// Where

			// Order by merely to gaurantee consistent ordering
			// in Query results
			sql += " order by id";

			SqlCommand command = new SqlCommand(sql, theContext.connection);
			command.Transaction = theContext.transaction;
			
			SqlDataAdapter adapter = new SqlDataAdapter(command);

			DataSet tables = new DataSet();
			adapter.Fill(tables);

			return tables.Tables[0];
		}	// Query

		/// <summary>
		/// Queries rows from the database according to the 
		/// specified WHERE clause given and the ORDER BY clause
		/// given. Uses the specified transaction.
		/// </summary>
		public static DataTable Query(SVServiceContext theContext, string theExpression, string theOrder)
		{	// Query
			string sql = "select * from SVSERVICE";

			if (theExpression != null && theExpression.Length > 0)
			{	// Where
				sql += " where (" + theExpression + ")";
			}	// Where
			if (theOrder != null && theOrder.Length > 0)
			{	// Order by
				// The order text is appended as given, so it has to include "order by" itself;
				// with no order text no ordering is applied.
				sql += " " + theOrder;
			}	// Order by

			SqlCommand command = new SqlCommand(sql, theContext.connection);
			command.Transaction = theContext.transaction;
			
			SqlDataAdapter adapter = new SqlDataAdapter(command);

			DataSet tables = new DataSet();
			adapter.Fill(tables);

			return tables.Tables[0];
		}	// Query

		/// <summary>
		/// Queries rows from the database according to the 
		/// specified WHERE clause given and the ORDER BY clause
		/// given, showing the status as the given display strings.
		/// Uses the specified transaction.
		/// </summary>
		public static DataTable Query(SVServiceContext theContext, string theExpression, string theOrder,
			string thePendingString, string theCompleteString, string theErrorString,
			string theProcessingString)
		{	// Query
			// Status is replaced by the caller's display text and the raw number is kept as
			// StatusCode; any unknown code reads 'Dont know'. TimeStamp is cast to BigInt so it
			// comes back as a number and not as bytes.
			string sql = "select ID, Type, AssemblyName, ClassName, Status = case Status when " + STATUS_PENDING + " then @PendingString when " + STATUS_COMPLETE + " then " +
				"@CompleteString when " + STATUS_ERROR + " then @ErrorString when " + STATUS_PROCESSING + " then @ProcessingString else 'Dont know' end, Status as StatusCode" + 
				", StartDate, CompletionDate, Xml, Error, ReferenceKey, Owner, Cast(TimeStamp as BigInt) as TimeStamp " +
				"from SVSERVICE ";

			if (theExpression != null && theExpression.Length > 0)
			{	// Where
				sql += " where (" + theExpression + ")";
			}	// Where
			if (theOrder != null && theOrder.Length > 0)
			{	// Order by
				sql += " " + theOrder;
			}	// Order by

			SqlCommand command = new SqlCommand(sql, theContext.connection);
			command.Transaction = theContext.transaction;
			// A null display string is sent as empty, because a parameter holding plain null is
			// not sent to the server.
			command.Parameters.Add("@PendingString", thePendingString ?? "");
			command.Parameters.Add("@CompleteString", theCompleteString ?? "");
			command.Parameters.Add("@ErrorString", theErrorString ?? "");
			command.Parameters.Add("@ProcessingString", theProcessingString ?? "");
			
			SqlDataAdapter adapter = new SqlDataAdapter(command);

			DataSet tables = new DataSet();
			adapter.Fill(tables);

			return tables.Tables[0];
		}	// Query

        /// <summary>
        /// Queries rows from the database with the given status, ordered by id.
        /// Uses the specified transaction.
        /// </summary>
        public static DataTable Query(SVServiceContext theContext, int theStatus)
        {	// Query
            string sql = "select * from SVSERVICE where status = " + theStatus + " order by id";

            SqlCommand command = new SqlCommand(sql, theContext.connection);
            command.Transaction = theContext.transaction;

            SqlDataAdapter adapter = new SqlDataAdapter(command);

            DataSet tables = new DataSet();
            adapter.Fill(tables);

            return tables.Tables[0];
        }	// Query

        /// <summary>
        /// Queries the pending rows from the database whose start date is not set or has passed,
        /// ordered by id. Uses the specified transaction.
        /// </summary>
        public static DataTable QueryPending(SVServiceContext theContext)
        {	// Query
            // Pending rows with no start date are due at once; the others are due when the server
            // clock reaches their start date.
            string sql = "select * from SVSERVICE where (StartDate is null or StartDate <= getdate()) and status = "
                + STATUS_PENDING + " order by id";

            SqlCommand command = new SqlCommand(sql, theContext.connection);
            command.Transaction = theContext.transaction;

            SqlDataAdapter adapter = new SqlDataAdapter(command);

            DataSet tables = new DataSet();
            adapter.Fill(tables);

            return tables.Tables[0];
        }	// Query

		/// <summary>
		/// Deletes the row from the database for the id specified.
		/// Uses the specified transaction.
		/// </summary>
		public static void Delete(SVServiceContext theContext, long id)
		{	// Delete
			string sql = "delete from SVSERVICE where ID=" + id.ToString();

			SqlCommand command = new SqlCommand(sql, theContext.connection);
			command.Transaction = theContext.transaction;
			command.ExecuteNonQuery();
		}	// Delete

        /// <summary>
        /// Deletes rows from database based on status. 
        /// Uses the specified transaction.
        /// </summary>
        public static void DeleteByStatus(SVServiceContext theContext, int theStatus)
        {	// Delete
            // This overload has no type filter, so it removes every row with the status, including
            // the four types the timed purge skips.
            string sql = "delete from SVSERVICE where Status = " + theStatus.ToString();

            SqlCommand command = new SqlCommand(sql, theContext.connection);
            command.Transaction = theContext.transaction;
            command.ExecuteNonQuery();
        }	// Delete

        /// <summary>
        /// It purges all the service records,  which have the same status as passed in purge interval of minutes.
        /// If duration is negative then it purges the record till all the records are deleted
        /// </summary>
        public static PurgeActionOutput DeleteByStatus(string pstrConnectionString, int pintStatus,int pintPurgeDuration)
        {
            return DeleteByStatus(pstrConnectionString, pintStatus, pintPurgeDuration, 1000);
        }

        /// <summary>
        /// It purges all the service records,  which have the same status as passed in purge interval of minutes,
        /// deleting them in chunks of the given size.
        /// If duration is negative then it purges the record till all the records are deleted
        /// </summary>
        public static PurgeActionOutput DeleteByStatus(string pstrConnectionString, int pintStatus,int pintPurgeDuration,int pintChunkSize)
        {
            trace_logger.Entering();
            logger.Info("Purge Starting with status: {0} and purgeduration: {1}", pintStatus, pintPurgeDuration);
            DateTime pobjPurgeStartTime = DateTime.Now;
            DateTime pobjEndTime = pobjPurgeStartTime.AddMinutes(pintPurgeDuration);
            PurgeActionOutput pobjPurgeActionOutput = new PurgeActionOutput();
            // The purge opens its own connection and runs no transaction, so each chunk commits
            // alone and rows deleted before a failure stay deleted.
            SqlConnection pobjSQLConnection = null;
            try
            {
                pobjSQLConnection = new SqlConnection(pstrConnectionString);
                pobjSQLConnection.Open();
                pobjPurgeActionOutput.TotalNumberOfEntriesToBePurged = TotalEntriesToBePruged(pobjSQLConnection, pintStatus);
                // A chunk size of zero or less means one chunk as large as the starting count;
                // with 5000 matching rows and a chunk size of 0, the whole delete runs as Top
                // (5000).
                pobjPurgeActionOutput.ChunkSize = pintChunkSize > 0 ? 
                    pintChunkSize : pobjPurgeActionOutput.TotalNumberOfEntriesToBePurged;
                // A negative duration loops until PurgeCompleted or an exception, with no time
                // limit and no check of the count; with zero matching rows the first chunk deletes
                // nothing, 0 >= 0 sets PurgeCompleted, and the loop ends.
                if (pintPurgeDuration < 0)
                {
                    logger.Info("Purge duration is negative,  therefore purge will occur for all records");
                    //To purge all the records irrespective of time taken
                    while (!pobjPurgeActionOutput.PurgeCompleted && pobjPurgeActionOutput.ExceptionInPurge == null)
                    {
                        PurgeInChunks(pobjSQLConnection, pintStatus, pobjPurgeActionOutput);
                        // A one second pause between chunks spaces the deletes out, so each purge
                        // takes at least a second per chunk.
                        System.Threading.Thread.Sleep(1000);
                    }
                }
                else
                {
                    // A zero or positive duration ends at the deadline, when the purged count
                    // reaches the starting total, or on an exception. With zero minutes the
                    // deadline has already passed, so no chunk runs.
                    while (DateTime.Now < pobjEndTime && pobjPurgeActionOutput.NumberOfEntriesPurged <
                        pobjPurgeActionOutput.TotalNumberOfEntriesToBePurged &&
                        !pobjPurgeActionOutput.PurgeCompleted && pobjPurgeActionOutput.ExceptionInPurge == null)
                    {
                        PurgeInChunks(pobjSQLConnection, pintStatus, pobjPurgeActionOutput);
                        System.Threading.Thread.Sleep(1000);
                    }
                }
            }
            catch (Exception pobjException)
            {
                // Failures while opening the connection or counting rows are only logged here, so
                // the caller still gets a summary, with zero purged and ExceptionInPurge left
                // null.
                logger.Error("Exception occured: {0}", pobjException.StackTrace);
            }
            finally
            {
                if (pobjSQLConnection != null && pobjSQLConnection.State == ConnectionState.Open)
                {
                    pobjSQLConnection.Close();
                }
            }
            // The reported time is capped at the requested duration; a 10 minute purge that
            // finishes at 10.3 minutes reports 10, and a negative duration reports the measured
            // time.
            double pdblTimeTakenForPurging = DateTime.Now.Subtract(pobjPurgeStartTime).TotalMinutes;
            if (pintPurgeDuration < 0 || pdblTimeTakenForPurging < pintPurgeDuration)
            {
                pobjPurgeActionOutput.TimeTakenForPurging = pdblTimeTakenForPurging;
            }
            else
            {
                pobjPurgeActionOutput.TimeTakenForPurging = pintPurgeDuration;
            }
            pobjPurgeActionOutput.StatusToBePurged = pintStatus;
            logger.Info("Purge completed for records: {0}", pobjPurgeActionOutput.NumberOfEntriesPurged);
            trace_logger.Exiting();
            return pobjPurgeActionOutput;
        }

        /// <summary>
        /// It deletes one chunk of SVSERVICE rows with the given status and records
        /// the number deleted, the completion or any exception in the purge output
        /// </summary>
        public static void PurgeInChunks(SqlConnection pobjSQLConnection,int pintStatus, 
            PurgeActionOutput pobjPurgeActionOutput)
        {
            trace_logger.Entering();
            try
            {
                // The chunk size and status are put into the text as numbers; with a chunk size of
                // 1000 one call removes at most 1000 matching rows, and a call that removes none
                // leaves the running count unchanged.
                string pdbstrQuery = "delete Top (" + pobjPurgeActionOutput.ChunkSize.ToString() + ") from SVSERVICE where Status = " + pintStatus.ToString()
                    + "and Type not in ('emailapproval','offlineformprocessor','assignmentsummary','createmhtfile')";
                SqlCommand pobjCommand = new SqlCommand(pdbstrQuery, pobjSQLConnection);
                int rows = pobjCommand.ExecuteNonQuery();
                pobjPurgeActionOutput.NumberOfEntriesPurged += rows;
                // Completion is judged against the count taken before the purge, or reached when a
                // chunk deletes nothing; rows that gain this status later can push the purged count
                // past that total, and the loop then stops anyway.
                if (rows == 0 || pobjPurgeActionOutput.NumberOfEntriesPurged >= pobjPurgeActionOutput.TotalNumberOfEntriesToBePurged)
                {
                    logger.Info("Purge Completed Successfully");
                    pobjPurgeActionOutput.PurgeCompleted = true;
                }
            }
            catch (Exception pobjException)
            {
                logger.Error("Exception occurred: " + pobjException);
                // The exception is stored rather than thrown, so the purge loops see
                // ExceptionInPurge and stop before the next chunk.
                pobjPurgeActionOutput.ExceptionInPurge = pobjException;
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Counts the rows with this status, leaving out the same four Type values that
        /// PurgeInChunks skips, so the total matches what the chunks can delete.
        /// </summary>
        public static int TotalEntriesToBePruged(SqlConnection pobjSQLConnection,int pintStatus)
        {
            trace_logger.Entering();
            int intTotalEntriesToBePurged = 0;
            SVServiceContext pobjSVServiceContext = new SVServiceContext(pobjSQLConnection, null);
            // Status is followed directly by "and" with no space; the numeric literal lets SQL
            // Server read the text as two tokens.
            string pdbstrQueryToGetTotalCount = "Select count(1) from SVSERVICE where Status = " + pintStatus.ToString()
                + "and Type not in ('emailapproval','offlineformprocessor','assignmentsummary','createmhtfile')";
            SqlCommand pobjCommand = new SqlCommand(pdbstrQueryToGetTotalCount, pobjSVServiceContext.connection);
            pobjCommand.Transaction = pobjSVServiceContext.transaction;
            intTotalEntriesToBePurged = Convert.ToInt32(pobjCommand.ExecuteScalar());
            trace_logger.Exiting();
            return intTotalEntriesToBePurged;
        }
		#endregion
	}	// SVService

    /// <summary>
    /// It contains information about the action done in the Purge Activity,
    /// how long it took and the count of number of rows that has been deleted in the table
    /// </summary>
    public class PurgeActionOutput
    {
        private int intTotalNumberOfEntriesToBePurged = 0;
        private int intNumberOfEntriesPurged = 0;
        private int intStatusToBePurged = -1;
        private double dblTimeTakenForPurging = 0;
        private int intChunkSize = 1000;
        private bool blnPurgeCompleted = false;
        private Exception pobjException = null;

        public int TotalNumberOfEntriesToBePurged
        {
            get { return intTotalNumberOfEntriesToBePurged; }
            set { intTotalNumberOfEntriesToBePurged = value; }
        }

        public int NumberOfEntriesPurged
        {
            get { return intNumberOfEntriesPurged; }
            set { intNumberOfEntriesPurged = value; }
        }

        public int StatusToBePurged
        {
            get { return intStatusToBePurged; }
            set { intStatusToBePurged = value; }
        }

        public bool PurgeCompleted
        {
            get { return blnPurgeCompleted; }
            set { blnPurgeCompleted = value; }
        }

        public Exception ExceptionInPurge
        {
            get { return pobjException; }
            set { pobjException = value; }
        }

        public double TimeTakenForPurging
        {
            get { return dblTimeTakenForPurging; }
            set { dblTimeTakenForPurging = value; }
        }

        public int ChunkSize
        {
            get { return intChunkSize; }
            set { intChunkSize = value; }
        }

        public string GetSummary()
        {
            // The lookup uses the resource name that the SelroBex class also uses, but with the
            // current thread culture instead of SelroBex.Culture.
            ResourceManager pobjResourceManager = new ResourceManager("ZenteVex.Service.SelroBex", Assembly.GetExecutingAssembly());
            string pstrSummary = string.Empty;
            // Any status other than complete or pending, processing included, is shown as ERROR.
            string pdbstrStatus = intStatusToBePurged == SVService.STATUS_COMPLETE ? "COMPLETED" : 
                intStatusToBePurged == SVService.STATUS_PENDING ? "PENDING" : "ERROR";
            // Fractional minutes are split into whole minutes and seconds; 2.75 minutes gives 165
            // seconds, shown as 2 minutes and 45 seconds.
            int pintTotalTimeTakenInSeconds = (int)(dblTimeTakenForPurging * 60);
            int pintMinutes = pintTotalTimeTakenInSeconds / 60;
            int pintSeconds = pintTotalTimeTakenInSeconds % 60;
            if (this.pobjException != null)
            {
                pstrSummary += string.Format(pobjResourceManager.GetString("PurgeActionOutputExceptionMessage"), this.pobjException.Message) + Environment.NewLine;
            }
            // Five arguments are passed, and the format string only uses the ones whose
            // placeholders it contains.
            pstrSummary += string.Format(pobjResourceManager.GetString("PurgeActionOutputSuccessMessage"),
                              intNumberOfEntriesPurged.ToString(), pdbstrStatus, 
                              intTotalNumberOfEntriesToBePurged.ToString(),
                              pintMinutes.ToString(), pintSeconds.ToString());
            return pstrSummary;
        }
    }
}	// ZenteVex.Service

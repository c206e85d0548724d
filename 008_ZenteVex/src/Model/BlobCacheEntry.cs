/*
 * Keeps binary entries, each with a modification time, as rows of the SVBlobCacheEntry table,
 * using the connection and transaction held by a WFContext. Store inserts a row and reads back the
 * generated identity into id. Fetch loads one row by id and copies the binary column in chunks.
 * Update and the two Delete methods change rows either by id or by a condition the caller
 * supplies. Each writing method starts its own transaction only when the context has none, so it
 * can also run inside a caller's transaction. Fetch uses whatever transaction the context holds,
 * possibly none.
 */
using System;
namespace ZenteVex.Model
{
    public class BlobCacheEntry
    {
        /// <summary>
        /// Stays 0 for an entry built with the two-argument constructor until Store assigns the
        /// database identity; Update and the instance Delete match rows on this value.
        /// </summary>
        private long   id;
        private DateTime modifiedDate;
        private byte[] entry;
        /// <summary>
        /// Loggers are named after the declaring type; trace_logger records entry to and exit from
        /// the writing methods.
        /// </summary>
        private static ZenteVex.SVCore.SVLogger logger = ZenteVex.SVCore.SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static ZenteVex.SVCore.SVLogger trace_logger = ZenteVex.SVCore.SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static ZenteVex.SVCore.SVLogger timer_logger = ZenteVex.SVCore.SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// Looks up the localized exception messages thrown below by resource key.
        /// </summary>
        private static System.Resources.ResourceManager rm = new System.Resources.ResourceManager("ZenteVex.ZenteVex", System.Reflection.Assembly.GetExecutingAssembly());

        /// <summary>
        /// For an entry not yet saved: id keeps its default 0, so Store must run before Update or
        /// the instance Delete can reach the new row.
        /// </summary>
        public BlobCacheEntry(System.DateTime theModifiedDate, byte[] theEntry)
        {
            this.modifiedDate = theModifiedDate;
            this.entry        = theEntry; 
        }

        /// <summary>
        /// Used by Fetch to rebuild an entry whose identity is already known.
        /// </summary>
        public BlobCacheEntry(long theId, System.DateTime theModifiedDate, byte[] theEntry)
        {
            this.id           = theId;
            this.modifiedDate = theModifiedDate;
            this.entry        = theEntry;
        }

        public long Id
        {
            get { return id; }
        }

        public DateTime ModifiedDate
        {
            get { return modifiedDate; }
            set { modifiedDate = value; }
        }

        public byte[] Entry
        {
            get { return entry; }
            set { entry = value; }
        }


        /// <summary>
        /// Inserts this entry and sets id to the identity the database generated. Entry must not be
        /// null, because its Length sizes the parameter.
        /// </summary>
        public void Store(ZenteVex.WorkFlow.WFContext theContext)
        {
            trace_logger.Entering();
            // doTransaction marks this call as the owner of the transaction. Only the owner
            // begins, commits or rolls back; a transaction the caller opened is left for the
            // caller to finish.
            bool doTransaction       = false;
            if (theContext.getTransaction() == null)
                doTransaction = true;
            try
            {
                if (doTransaction)
                    theContext.beginTransaction();

                string stmt = "insert into SVBlobCacheEntry (ModifiedDate, Entry) VALUES (@ModifiedDate, @Entry)";
                System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(stmt, theContext.getConn());
                // SqlClient requires a command on a connection with a pending local transaction to
                // carry that same transaction; when doTransaction is true, this is the one begun
                // just above.
                command.Transaction = theContext.getTransaction();
                command.Parameters.Add("@ModifiedDate", System.Data.SqlDbType.DateTime).Value = this.ModifiedDate;
                // Sent as Image with a size equal to the array length, so the whole array is
                // written to the column.
                command.Parameters.Add("@Entry", System.Data.SqlDbType.Image, this.entry.Length).Value = this.entry;

                int count = command.ExecuteNonQuery();
                // An insert that affects no rows is treated as a failure; the catch below logs it
                // and rolls back an owned transaction.
                if (count < 1)
                {
                    logger.Error("Could not insert the Blob Cache Entry.");
                    throw new System.Exception(rm.GetString("Model.BlobCacheEntry.InsertionError"));
                }

                // The same command is reused so the query runs on the same connection and
                // transaction as the insert. SCOPE_IDENTITY returns the identity produced in the
                // current scope; the insert parameters stay attached but are not referenced.
                command.CommandText = "select scope_identity() as id";
                System.Object returnValue = command.ExecuteScalar();
                if (returnValue == System.DBNull.Value)
                {
                    // Fallback when SCOPE_IDENTITY gives NULL: @@IDENTITY returns the last
                    // identity generated on this connection in any scope. If that is NULL too,
                    // Store fails.
                    command.CommandText = "select @@IDENTITY";
                    returnValue = command.ExecuteScalar();
                    if (returnValue == System.DBNull.Value)
                        throw new Exception(rm.GetString("Common.ScopeIdentityError"));
                }
                // Both identity functions return a numeric value that arrives boxed as decimal. It
                // must be unboxed as decimal before narrowing, because a direct (long) cast of a
                // boxed decimal throws InvalidCastException.
                this.id = (long) (decimal) returnValue;

                if (doTransaction)
                    theContext.commitTransaction();
            }
            catch(System.Exception e)
            {
                // Any failure, including the row-count and identity checks, is logged, rolls back
                // only an owned transaction, and is thrown again to the caller.
                logger.Error("Exception thrown: {0}", e.ToString());
                if (doTransaction)
                    theContext.rollBackTransaction();
                throw e;
            }
            // Only reached on success; the exit trace is not written when an exception propagates.
            trace_logger.Exiting();
        }

        /// <summary>
        /// Deletes every row matching theWhere. The text is appended after "where" as written, with
        /// no parameters, so it must be a complete SQL condition; an empty string yields an invalid
        /// statement and the rollback path.
        /// </summary>
        public static void Delete(ZenteVex.WorkFlow.WFContext theContext, string theWhere)
        {
            trace_logger.Entering();
            bool doTransaction       = false;
            if (theContext.getTransaction() == null)
                doTransaction = true;
            try
            {
                if (doTransaction)
                    theContext.beginTransaction();
                    
                string stmt = "delete from SVBlobCacheEntry where " + theWhere;
                System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(stmt, theContext.getConn());
                command.Transaction = theContext.getTransaction();

                // The affected-row count is ignored, so deleting nothing is not an error.
                command.ExecuteNonQuery();
                
                if (doTransaction)
                    theContext.commitTransaction();
            }
            catch (System.Exception e)
            {            
                logger.Error("Exception thrown: {0}", e.ToString());
                if (doTransaction)
                    theContext.rollBackTransaction();
                throw e;
            }
            trace_logger.Exiting();
        }
        
        /// <summary>
        /// Returns null when no row has this ID. This method never begins a transaction; it only
        /// joins the one the context already holds.
        /// </summary>
        public static BlobCacheEntry Fetch(ZenteVex.WorkFlow.WFContext theContext, long theId)
        {
            BlobCacheEntry bce = null;
            string stmt = "select * from SVBlobCacheEntry where ID = @ID";
            System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(stmt, theContext.getConn());
            command.Transaction = theContext.getTransaction();
            command.Parameters.Add("@ID", theId);
            System.Data.SqlClient.SqlDataReader reader = command.ExecuteReader();
            try 
            {
                if (reader.Read())
                {
                    int index = reader.GetOrdinal("ModifiedDate");
                    // A NULL ModifiedDate column is returned as DateTime.MinValue rather than
                    // failing.
                    DateTime modifiedDate = DateTime.MinValue;
                    if (!reader.IsDBNull(index))
                        modifiedDate = reader.GetDateTime(index);
                        
                    System.IO.MemoryStream ms = new System.IO.MemoryStream(100);
                    System.IO.BinaryWriter bw = new System.IO.BinaryWriter(ms);

                    index = reader.GetOrdinal("Entry");
                    // The blob is read in 1000-byte chunks. GetBytes returns how many bytes it
                    // copied from offset startIndex, and the loop stops when it returns 0. For a
                    // 2500-byte entry the reads return 1000, 1000, 500 and then 0, at offsets 0,
                    // 1000, 2000 and 2500.
                    byte[] byteArray = new byte[1000];
                    long startIndex = 0;
                    long bytesRead;
                    bytesRead = reader.GetBytes(index, startIndex, byteArray, 0, byteArray.Length);
                    while (bytesRead > 0)
                    {
                        bw.Write(byteArray, 0, (int) bytesRead);
                        bw.Flush();
                        startIndex = startIndex + bytesRead;
                        bytesRead = reader.GetBytes(index, startIndex, byteArray, 0, byteArray.Length);
                    }
                    // Closing the writer also closes the MemoryStream, but ToArray still works on
                    // a closed MemoryStream, so the collected bytes remain available.
                    bw.Close();
                    
                    byteArray = ms.ToArray();
        
                    bce = new BlobCacheEntry(theId, modifiedDate, byteArray);
                }
            }
            finally
            {
                reader.Close();
            }
            return bce;
        }

        /// <summary>
        /// Rewrites both columns of the row whose ID equals Id. Zero affected rows, for example on
        /// an entry never stored and still carrying id 0, throws and rolls back an owned
        /// transaction.
        /// </summary>
        public void Update(ZenteVex.WorkFlow.WFContext theContext)
        {
            trace_logger.Entering();
            bool doTransaction       = false;
            if (theContext.getTransaction() == null)
                doTransaction = true;
            try
            {
                if (doTransaction)
                    theContext.beginTransaction();
                    
                string stmt = "update SVBlobCacheEntry set ModifiedDate = @ModifiedDate, Entry = @Entry where ID = @ID";
                System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(stmt, theContext.getConn());
                command.Transaction = theContext.getTransaction();

                command.Parameters.Add("@ID",           this.Id);
                command.Parameters.Add("@ModifiedDate", System.Data.SqlDbType.DateTime).Value = this.ModifiedDate;
                // As in Store, Entry must not be null, because its length sizes the Image
                // parameter.
                command.Parameters.Add("@Entry",        System.Data.SqlDbType.Image, this.entry.Length).Value = this.Entry;

                int count = command.ExecuteNonQuery();
                if (count < 1)
                {
                    logger.Error("Could not update the Blob Cache Entry.");
                    throw new System.Exception(rm.GetString("Model.BlobCacheEntry.UpdateError"));
                }
                    
                if (doTransaction)
                    theContext.commitTransaction();
            }
            catch (System.Exception e)
            {            
                logger.Error("Exception thrown: {0}", e.ToString());
                if (doTransaction)
                    theContext.rollBackTransaction();
                throw e;
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Removes the row with this entry's Id; a missing row is not reported, because the count
        /// is not checked.
        /// </summary>
        public void Delete(ZenteVex.WorkFlow.WFContext theContext)
        {
            trace_logger.Entering();
            bool doTransaction       = false;
            if (theContext.getTransaction() == null)
                doTransaction = true;
            try
            {
                if (doTransaction)
                    theContext.beginTransaction();
                    
                string stmt = "delete from SVBlobCacheEntry where ID = @ID";
                System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(stmt, theContext.getConn());
                command.Transaction = theContext.getTransaction();
                command.Parameters.Add("@ID", this.Id);
                
                command.ExecuteNonQuery();
                
                if (doTransaction)
                    theContext.commitTransaction();
            }
            catch (System.Exception e)
            {            
                logger.Error("Exception thrown: {0}", e.ToString());
                if (doTransaction)
                    theContext.rollBackTransaction();
                throw e;
            }
            trace_logger.Exiting();
        }
    }
}

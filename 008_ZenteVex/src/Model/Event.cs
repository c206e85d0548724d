/*
 * Represents one row of the SVEvent table: a reference id, a numeric type and status, an assembly
 * name and a class name, an XML payload and an error text. Store inserts the event and captures
 * its identity, Update writes back only Status and Error, and Delete removes the event by id.
 * Query loads events that match a reference id, a status, and every bit of a type mask. None of
 * these methods begins, commits or rolls back a transaction: each binds to whatever transaction
 * the context holds and leaves completion to the caller.
 */
using System;
namespace ZenteVex.Model
{
    public class Event
    {
        /// <summary>
        /// -1 for events built with the seven-argument constructor until Store replaces it with the
        /// database identity.
        /// </summary>
        private long   id;
        private string referenceId;
        private int    type;
        private int    status;
        private string assemblyName;
        private string className;
        private string xml;
        private string error;
        private static ZenteVex.SVCore.SVLogger logger = ZenteVex.SVCore.SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static ZenteVex.SVCore.SVLogger trace_logger = ZenteVex.SVCore.SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static ZenteVex.SVCore.SVLogger timer_logger = ZenteVex.SVCore.SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static System.Resources.ResourceManager rm = new System.Resources.ResourceManager("ZenteVex.ZenteVex", System.Reflection.Assembly.GetExecutingAssembly());

        /// <summary>
        /// Used by Query to rebuild an event that already has an identity.
        /// </summary>
        public Event(long theId, string theReferenceId, int theType, int theStatus, string theAssemblyName, string theClassName, string theXml, string theError)
        {
            this.id            = theId;
            this.referenceId   = theReferenceId; 
            this.type          = theType;
            this.status        = theStatus;
            this.assemblyName  = theAssemblyName;
            this.className     = theClassName;
            this.xml           = theXml;
            this.error         = theError;
        }

        public Event(string theReferenceId, int theType, int theStatus, string theAssemblyName, string theClassName, string theXml, string theError)
        {
            // -1 marks an event not yet stored, since real identities come from the database.
            this.id            = -1;
            this.referenceId   = theReferenceId; 
            this.type          = theType;
            this.status        = theStatus;
            this.assemblyName  = theAssemblyName;
            this.className     = theClassName;
            this.xml           = theXml;
            this.error         = theError;
        }

        public long Id
        {
            get { return id; }
        }

        public string AssemblyName
        {
            get { return assemblyName; }
        }

        public string ClassName
        {
            get { return className; }
        }

        public string ReferenceId
        {
            get { return referenceId; }
        }

        public int Type
        {
            get { return type; }
        }

        /// <summary>
        /// Status and Error are the only settable values, matching the only two columns Update
        /// writes back.
        /// </summary>
        public int Status
        {
            get { return status; }
            set { status = value; }
        }

        public string Xml
        {
            get { return xml; }
        }

        public string Error
        {
            get { return error; }
            set { error = value; }
        }


        /// <summary>
        /// Inserts the event, then sets id from the generated identity. Runs in the context's
        /// current transaction, if any.
        /// </summary>
        public void Store(ZenteVex.WorkFlow.WFContext theContext)
        {
            string stmt = "insert into SVEvent (ReferenceId, Type, Status, AssemblyName, ClassName, Xml, Error) "
                        + "VALUES (@ReferenceId, @Type, @Status, @AssemblyName, @ClassName, @Xml, @Error)";
            System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(stmt, theContext.getConn());
            command.Transaction = theContext.getTransaction();
            command.Parameters.Add("@ReferenceId", ReferenceId);
            command.Parameters.Add("@Type", Type);
            command.Parameters.Add("@Status", Status);
            // Null strings are bound as DBNull so the columns receive SQL NULL; SqlClient treats a
            // parameter whose value is null as not supplied.
            if (ClassName != null)
                command.Parameters.Add("@ClassName", ClassName);
            else
                command.Parameters.Add("@ClassName", System.DBNull.Value);
            if (AssemblyName != null)
                command.Parameters.Add("@AssemblyName", AssemblyName);
            else
                command.Parameters.Add("@AssemblyName", System.DBNull.Value);
            if (Xml != null)
            {
                // Text is bound explicitly as NText instead of letting the type be inferred from
                // the string.
                command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Xml", System.Data.SqlDbType.NText));
                command.Parameters["@Xml"].Value = Xml;
            }
            else
                command.Parameters.Add("@Xml", System.DBNull.Value);
            if (Error != null)
            {
                command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Error", System.Data.SqlDbType.NText));
                command.Parameters["@Error"].Value = Error;
            }
            else
                command.Parameters.Add("@Error", System.DBNull.Value);

            // An insert that affects no rows is logged and raised as an error.
            int count = command.ExecuteNonQuery();
            if (count < 1)
            {
                logger.Error("Could not insert the Event.");
                throw new System.Exception(rm.GetString("Model.Event.InsertionError"));
            }

            // Same identity retrieval as elsewhere in this model: SCOPE_IDENTITY first, then
            // @@IDENTITY; if both are NULL, an exception is raised.
            command.CommandText = "select scope_identity() as id";
            System.Object returnValue = command.ExecuteScalar();
            if (returnValue == System.DBNull.Value)
            {
                command.CommandText = "select @@IDENTITY";
                returnValue = command.ExecuteScalar();
                if (returnValue == System.DBNull.Value)
                    throw new Exception(rm.GetString("Common.ScopeIdentityError"));
            }
            // The identity arrives boxed as decimal, so it is unboxed as decimal before narrowing
            // to long.
            this.id = (long) (decimal) returnValue;
        }

        public void Update(ZenteVex.WorkFlow.WFContext theContext)
        {
            // The id is written into the SQL text as a number. An event never stored has Id -1,
            // matches no row, and so reaches the row-count error below.
            string stmt = "update SVEvent set Status = @Status, Error = @Error where ID = " + Id;
            System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(stmt, theContext.getConn());
            command.Transaction = theContext.getTransaction();
            command.Parameters.Add("@Status", Status);
            if (Error != null)
            {
                command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Error", System.Data.SqlDbType.NText));
                command.Parameters["@Error"].Value = Error;
            }
            else
                command.Parameters.Add("@Error", System.DBNull.Value);

            // A count of zero means no row had this id, which is raised as an error.
            int count = command.ExecuteNonQuery();
            if (count < 1)
            {
                logger.Error("Could not update the Event.");
                throw new System.Exception(rm.GetString("Model.Event.UpdateError"));
            }
        }

        public void Delete(ZenteVex.WorkFlow.WFContext theContext)
        {
            string stmt = "delete from SVEvent where ID = @ID";
            System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(stmt, theContext.getConn());
            command.Transaction = theContext.getTransaction();
            // Missing rows are not reported, because the count is not checked.
            command.Parameters.Add("@ID", id);

            command.ExecuteNonQuery();
        }
        
        public static Event[] Query(ZenteVex.WorkFlow.WFContext theContext, string theReferenceId, int theType, int theStatus)
        {
            string stmt = "select * from SVEvent where ReferenceId = @ReferenceId and (Type & @Type = @Type) and Status = @Status";
            System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(stmt, theContext.getConn());
            command.Transaction = theContext.getTransaction();
            command.Parameters.Add("@ReferenceId", theReferenceId);
            command.Parameters.Add("@Type", theType);
            command.Parameters.Add("@Status", theStatus);
            
            System.Collections.ArrayList evList = new System.Collections.ArrayList();
            
            System.Data.SqlClient.SqlDataReader reader = command.ExecuteReader();
            try
            {
                while (reader.Read())
                {
                    int index = reader.GetOrdinal("ID");
                    // ID is read as a 64-bit integer.
                    long id = reader.GetInt64(index);

                    index = reader.GetOrdinal("Type");
                    // theType is overwritten with each row's own Type, read as a 16-bit value, so
                    // every returned event carries its stored type rather than the mask.
                    theType = reader.GetInt16(index);
                    
                    index = reader.GetOrdinal("AssemblyName");
                    string assemblyName = null;
                    if (!reader.IsDBNull(index))
                        assemblyName = reader.GetString(index);

                    index = reader.GetOrdinal("ClassName");
                    string className = null;
                    if (!reader.IsDBNull(index))
                        className = reader.GetString(index);

                    index = reader.GetOrdinal("Xml");
                    string xml = null;
                    if (!reader.IsDBNull(index))
                        xml = reader.GetString(index);
                    
                    index = reader.GetOrdinal("Error");
                    string error = null;
                    if (!reader.IsDBNull(index))
                        error = reader.GetString(index);

                    // ReferenceId and Status come from the arguments, because the filter
                    // guarantees they equal the stored values.
                    Event ev = new Event(id, theReferenceId, theType, theStatus, 
                                         assemblyName, className, xml, error);
                    
                    evList.Add(ev);
                }
            }
            finally
            {
                reader.Close();
            }

            return (Event[]) evList.ToArray(typeof(Event));
        }
    }
}

/*
 * Stores key/value properties in the SVItemProperty table, each tagged with a type, a reference
 * id, a creation date and a free-text Misc column. No row id is used here: Update and Delete find
 * a row by the full tuple of type, reference id, key, value and create date, so those five act as
 * its identity and only Misc can change. Static Query overloads read rows through different
 * filters, most of them newest first, and DeleteBeforeDate purges one type by age. Writes bind to
 * the context's transaction; all but one of the queries leave the command's Transaction unset.
 */
using System;
namespace ZenteVex.Model
{
    public class ItemProperty
    {
        private string type;
        private string referenceId;
        private string k;       // Key
        private string v;       // Value
        /// <summary>
        /// Never null after construction or assignment: both the constructor and the setter replace
        /// null with "", so Store and Update always send a string for Misc.
        /// </summary>
        private string misc;
        private DateTime createDate;
        private static ZenteVex.SVCore.SVLogger logger = ZenteVex.SVCore.SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static ZenteVex.SVCore.SVLogger trace_logger = ZenteVex.SVCore.SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static ZenteVex.SVCore.SVLogger timer_logger = ZenteVex.SVCore.SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static System.Resources.ResourceManager rm = new System.Resources.ResourceManager("ZenteVex.ZenteVex", System.Reflection.Assembly.GetExecutingAssembly());

        /// <summary>
        /// Creates the property in memory only; Store writes it. A null theMisc becomes "".
        /// </summary>
        public ItemProperty(string theType, string theReferenceId, string theKey, string theValue, DateTime theCreateDate, string theMisc)
        {
            this.type          = theType;
            this.referenceId   = theReferenceId; 
            this.k             = theKey;
            this.v             = theValue;
            this.misc          = theMisc;
            this.createDate    = theCreateDate;
            if (misc == null)
                misc = "";
        }

        public string Type
        {
            get { return type; }
        }
        
        public string ReferenceId
        {
            get { return referenceId; }
        }
        
        public string Key
        {
            get { return k; }
        }
        
        public string Value
        {
            get { return v; }
        }

        public string Misc
        {
            get { return misc; }
            set 
            { 
                misc = value;
                if (misc == null)
                    misc = "";
            }
        }

        public DateTime CreateDate
        {
            get { return createDate; }
        }

        /// <summary>
        /// Inserts one row in the context's current transaction. No identity is read back, because
        /// rows are addressed by their five identifying values.
        /// </summary>
        public void Store(ZenteVex.WorkFlow.WFContext theContext)
        {
            string stmt = "insert into SVItemProperty (Type, ReferenceId, K, V, CreateDate, Misc) VALUES (@Type, @ReferenceId, @K, @V, @CreateDate, @Misc)";
            System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(stmt, theContext.getConn());
            command.Transaction = theContext.getTransaction();
            
            command.Parameters.Add("@Type",         type);
            command.Parameters.Add("@ReferenceId",  referenceId);
            command.Parameters.Add("@K",            k);
            command.Parameters.Add("@V",            v);
            command.Parameters.Add("@CreateDate",   createDate);
            command.Parameters.Add("@Misc",         misc);

            // An insert that affects no rows is logged and raised as an error.
            int count = command.ExecuteNonQuery();
            if (count < 1)
            {
                logger.Error("Could not insert the ItemProperty.");
                throw new System.Exception(rm.GetString("Model.ItemProperty.InsertionError"));
            }
        }
        
        /// <summary>
        /// Writes Misc to every row that matches all five identifying values; if duplicates share
        /// them, all are updated. Zero matches, for example after a key or value changes elsewhere,
        /// throws the update error.
        /// </summary>
        public void Update(ZenteVex.WorkFlow.WFContext theContext)
        {
            string stmt = "update SVItemProperty set Misc = @Misc where Type = @Type "
                        + "and ReferenceId = @ReferenceId and K = @K and V = @V and CreateDate = @CreateDate";
            System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(stmt, theContext.getConn());
            command.Transaction = theContext.getTransaction();
            
            command.Parameters.Add("@Misc",         misc);
            command.Parameters.Add("@Type",         type);
            command.Parameters.Add("@ReferenceId",  referenceId);
            command.Parameters.Add("@K",            k);
            command.Parameters.Add("@V",            v);
            command.Parameters.Add("@CreateDate",   createDate);

            int count = command.ExecuteNonQuery();
            if (count < 1)
            {
                logger.Error("Could not update the ItemProperty.");
                throw new System.Exception(rm.GetString("Model.ItemProperty.UpdateError"));
            }
        }
        
        /// <summary>
        /// Deletes every row matching the five identifying values, without checking how many were
        /// removed.
        /// </summary>
        public void Delete(ZenteVex.WorkFlow.WFContext theContext)
        {
            string stmt = "delete from SVItemProperty where Type = @Type "
                        + "and ReferenceId = @ReferenceId and K = @K and V = @V and CreateDate = @CreateDate";
            System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(stmt, theContext.getConn());
            command.Transaction = theContext.getTransaction();
            
            command.Parameters.Add("@Type",         type);
            command.Parameters.Add("@ReferenceId",  referenceId);
            command.Parameters.Add("@K",            k);
            command.Parameters.Add("@V",            v);
            command.Parameters.Add("@CreateDate",   createDate);

            command.ExecuteNonQuery();
        }

        /// <summary>
        /// thePartial is used as a LIKE pattern exactly as given, so the caller must add % or _
        /// wildcards; without them it acts as an equality test. The command has no Transaction, so
        /// this must run while the context's connection has no pending local transaction, which
        /// SqlClient would otherwise reject.
        /// </summary>
        public static ItemProperty[] QueryPartial(ZenteVex.WorkFlow.WFContext theContext, string theType, string thePartial)
        {
            string stmt = "select * from SVItemProperty where Type = @Type and ReferenceId like @ReferenceId ORDER BY CreateDate DESC";
            System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(stmt, theContext.getConn());
            
            command.Parameters.Add("@Type", theType);
            command.Parameters.Add("@ReferenceId", thePartial);
           
            System.Collections.ArrayList ipList = new System.Collections.ArrayList();
            System.Data.SqlClient.SqlDataReader reader = command.ExecuteReader();
            try
            {
                while (reader.Read())
                {
                    int index = reader.GetOrdinal("ReferenceId");
                    // GetString throws on a NULL column, so any matching row with NULL in these
                    // columns makes the whole query fail; the catch below logs that and rethrows.
                    string referenceId = reader.GetString(index);

                    index = reader.GetOrdinal("K");
                    string k = reader.GetString(index);
                    
                    index = reader.GetOrdinal("V");
                    string v = reader.GetString(index);

                    index = reader.GetOrdinal("CreateDate");
                    DateTime createDate = reader.GetDateTime(index);
                    
                    index = reader.GetOrdinal("Misc");
                    string misc = reader.GetString(index);

                    // Type comes from the argument, since the filter fixes it.
                    ItemProperty ip = new ItemProperty(theType, referenceId, k, v, createDate, misc);
                    
                    ipList.Add(ip);
                }
            }
            catch (System.Exception e)
            {            
                logger.Error("Exception thrown: {0}", e.ToString());
                throw e;
            }
            finally
            {
                reader.Close();
            }

            return (ItemProperty[]) ipList.ToArray(typeof(ItemProperty));
        }

        /// <summary>
        /// Returns all rows when theWhere is null or empty. Otherwise theWhere is appended after a
        /// single space, so it must begin with its own keyword, such as where or order by, rather
        /// than a bare condition.
        /// </summary>
        public static ItemProperty[] Query(ZenteVex.WorkFlow.WFContext theContext, string theWhere)
        {
            string stmt = "select * from SVItemProperty";
            if (theWhere != null && theWhere.Length > 0)
                stmt = stmt + " " + theWhere;
            System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(stmt, theContext.getConn());
   
            System.Collections.ArrayList ipList = new System.Collections.ArrayList();
            System.Data.SqlClient.SqlDataReader reader = command.ExecuteReader();
            try
            {
                while (reader.Read())
                {
                    int index = reader.GetOrdinal("Type");
                    string type = reader.GetString(index);

                    index = reader.GetOrdinal("ReferenceId");
                    string referenceId = reader.GetString(index);

                    index = reader.GetOrdinal("K");
                    string k = reader.GetString(index);
                
                    index = reader.GetOrdinal("V");
                    string v = reader.GetString(index);

                    index = reader.GetOrdinal("CreateDate");
                    DateTime createDate = reader.GetDateTime(index);
                
                    index = reader.GetOrdinal("Misc");
                    string misc = reader.GetString(index);

                    ItemProperty ip = new ItemProperty(type, referenceId, k, v, createDate, misc);
                
                    ipList.Add(ip);
                }
            }
            catch (System.Exception e)
            {            
                logger.Error("Exception thrown: {0}", e.ToString());
                throw e;
            }
            finally
            {
                reader.Close();
            }

            return (ItemProperty[]) ipList.ToArray(typeof(ItemProperty));
        }

        /// <summary>
        /// Filters by Misc with LIKE. A pattern without % is wrapped as a substring search ("abc"
        /// becomes "%abc%"), while one containing % is used unchanged. negate switches to NOT LIKE.
        /// theMisc must not be null, because IndexOf is called on it.
        /// </summary>
        public static ItemProperty[] Query(ZenteVex.WorkFlow.WFContext theContext, string theType, string theReferenceId, string theMisc, bool negate)
        {
            if (theMisc.IndexOf("%") == -1)
                theMisc = "%" + theMisc + "%";
                
            // With negate the text reads "Misc not like"; without it, "Misc  like", whose extra
            // space SQL ignores. Rows with NULL Misc match neither form, since LIKE against NULL
            // is unknown.
            string stmt = "select * from SVItemProperty where Type = @Type and ReferenceId = @ReferenceId and Misc "
                        + (negate? "not" : "") + " like @Misc order by CreateDate desc";
            System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(stmt, theContext.getConn());
            
            command.Parameters.Add("@Type", theType);
            command.Parameters.Add("@ReferenceId", theReferenceId);
            command.Parameters.Add("@Misc",        theMisc);
            
            System.Collections.ArrayList ipList = new System.Collections.ArrayList();
            System.Data.SqlClient.SqlDataReader reader = command.ExecuteReader();
            try
            {
                while (reader.Read())
                {
                    int index = reader.GetOrdinal("K");
                    string k = reader.GetString(index);
                    
                    index = reader.GetOrdinal("V");
                    string v = reader.GetString(index);

                    index = reader.GetOrdinal("CreateDate");
                    DateTime createDate = reader.GetDateTime(index);
                    
                    index = reader.GetOrdinal("Misc");
                    // theMisc is reused to hold each row's stored Misc, which is what the returned
                    // property carries.
                    theMisc = reader.GetString(index);

                    ItemProperty ip = new ItemProperty(theType, theReferenceId, k, v, createDate, theMisc);
                    
                    ipList.Add(ip);
                }
            }
            catch (System.Exception e)
            {            
                logger.Error("Exception thrown: {0}", e.ToString());
                throw e;
            }
            finally
            {
                reader.Close();
            }

            return (ItemProperty[]) ipList.ToArray(typeof(ItemProperty));
        }

        /// <summary>
        /// All properties of one type and reference id, newest first. Runs without a transaction,
        /// like most queries here.
        /// </summary>
        public static ItemProperty[] Query(ZenteVex.WorkFlow.WFContext theContext, string theType, string theReferenceId)
        {
            string stmt = "select * from SVItemProperty where Type = @Type and ReferenceId = @ReferenceId order by CreateDate desc";
            System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(stmt, theContext.getConn());
            
            command.Parameters.Add("@ReferenceId", theReferenceId);
            command.Parameters.Add("@Type", theType);
            
            System.Collections.ArrayList ipList = new System.Collections.ArrayList();
            System.Data.SqlClient.SqlDataReader reader = command.ExecuteReader();
            try
            {
                while (reader.Read())
                {
                    int index = reader.GetOrdinal("K");
                    string k = reader.GetString(index);
                    
                    index = reader.GetOrdinal("V");
                    string v = reader.GetString(index);

                    index = reader.GetOrdinal("CreateDate");
                    DateTime createDate = reader.GetDateTime(index);
                    
                    index = reader.GetOrdinal("Misc");
                    string misc = reader.GetString(index);

                    ItemProperty ip = new ItemProperty(theType, theReferenceId, k, v, createDate, misc);
                    
                    ipList.Add(ip);
                }
            }
            catch (System.Exception e)
            {            
                logger.Error("Exception thrown: {0}", e.ToString());
                throw e;
            }
            finally
            {
                reader.Close();
            }

            return (ItemProperty[]) ipList.ToArray(typeof(ItemProperty));
        }

        /// <summary>
        /// Finds the properties with key theKey for any of several reference ids. A null or empty
        /// array returns an empty result without touching the database.
        /// </summary>
        public static ItemProperty[] Query(ZenteVex.WorkFlow.WFContext theContext, string theType, string[] theReferenceIds, string theKey)
        {
            System.Collections.ArrayList ips = new System.Collections.ArrayList();

            if(theReferenceIds != null && theReferenceIds.Length > 0)
            {
                System.IO.StringWriter referenceIds_stg_writer = new System.IO.StringWriter();
                System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand();
                
                // Builds one named parameter per id. For three ids the list becomes
                // "@ReferenceId0,@ReferenceId1,@ReferenceId2", and each null id is bound as "".
                // SQL Server accepts at most 2100 parameters per command, so with @Type and @K the
                // array can hold at most 2098 ids.
                for(int i = 0; i < theReferenceIds.Length; i ++)
                {
                    if(i > 0)
                        referenceIds_stg_writer.Write(",");

                    referenceIds_stg_writer.Write("@ReferenceId" + i);
                    command.Parameters.Add("@ReferenceId" + i, theReferenceIds[i] ?? "");
                }

                referenceIds_stg_writer.Close();
                string stmt = "select * from SVItemProperty where Type = @Type and ReferenceId in ({0}) and K = @K order by CreateDate desc";
                // Only generated parameter names go into the SQL text; the id values themselves
                // travel as parameters.
                string stmt_f = string.Format(stmt, referenceIds_stg_writer.ToString());
                command.CommandText = stmt_f;
                // The command was built without a connection so its parameters could be added
                // first; it must be attached before executing.
                command.Connection = theContext.getConn();
                command.Parameters.Add("@Type", theType ?? "");
                command.Parameters.Add("@K", theKey ?? "");

                System.Data.SqlClient.SqlDataReader reader = command.ExecuteReader();
                try
                {
                    while (reader.Read())
                    {
                        int index = reader.GetOrdinal("V");
                        string v = reader.GetString(index);
            
                        index = reader.GetOrdinal("CreateDate");
                        DateTime createDate = reader.GetDateTime(index);
                        
                        index = reader.GetOrdinal("Misc");
                        string misc = reader.GetString(index);
            
                        index = reader.GetOrdinal("ReferenceId");
                        string referenceId = reader.GetString(index);
            
                        // Key and type come from the arguments, since the filter fixes them.
                        ips.Add(new ItemProperty(theType, referenceId, theKey, v, createDate, misc));
                    }
                }
                finally
                {
                    reader.Close();
                }
            }
            
            return (ItemProperty[]) ips.ToArray(typeof(ItemProperty));
        }

        /// <summary>
        /// The only query that joins the context's transaction, and only when one exists, so it can
        /// read rows written earlier in that uncommitted transaction.
        /// </summary>
        public static ItemProperty[] Query(ZenteVex.WorkFlow.WFContext theContext, string theType, string theReferenceId, string theKey)
        {
            string stmt = "select * from SVItemProperty where Type = @Type and ReferenceId = @ReferenceId and K = @K order by CreateDate desc";
            System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(stmt, theContext.getConn());
            if(theContext.getTransaction() != null)
                command.Transaction = theContext.getTransaction();
            command.Parameters.Add("@Type", theType);            
            command.Parameters.Add("@ReferenceId", theReferenceId);
            command.Parameters.Add("@K", theKey);
            
            System.Data.SqlClient.SqlDataReader reader = command.ExecuteReader();
            System.Collections.ArrayList ips = new System.Collections.ArrayList();
            try
            {
                while (reader.Read())
                {
                    int index = reader.GetOrdinal("V");
                    string v = reader.GetString(index);
            
                    index = reader.GetOrdinal("CreateDate");
                    DateTime createDate = reader.GetDateTime(index);
                    
                    index = reader.GetOrdinal("Misc");
                    string misc = reader.GetString(index);
            
                    ips.Add(new ItemProperty(theType, theReferenceId, theKey, v, createDate, misc));
                }
            }
            finally
            {
                reader.Close();
            }
            
            return (ItemProperty[]) ips.ToArray(typeof(ItemProperty));
        }

        /// <summary>
        /// Returns rows matching all four values, newest first. Usually zero or one row, but
        /// duplicates with different create dates are all returned.
        /// </summary>
        public static ItemProperty[] Query(ZenteVex.WorkFlow.WFContext theContext, string theType, string theReferenceId, string theKey, string theValue)
        {
            string stmt = "select * from SVItemProperty where Type = @Type and ReferenceId = @ReferenceId and K = @K and V = @V order by CreateDate desc";
            System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(stmt, theContext.getConn());
            
            command.Parameters.Add("@Type", theType);            
            command.Parameters.Add("@ReferenceId", theReferenceId);
            command.Parameters.Add("@K", theKey);
            command.Parameters.Add("@V", theValue);
            
            System.Data.SqlClient.SqlDataReader reader = command.ExecuteReader();
            System.Collections.ArrayList ips = new System.Collections.ArrayList();
            try
            {
                while (reader.Read())
                {
                    int index = reader.GetOrdinal("CreateDate");
                    DateTime createDate = reader.GetDateTime(index);
                    
                    index = reader.GetOrdinal("Misc");
                    string misc = reader.GetString(index);
            
                    ips.Add(new ItemProperty(theType, theReferenceId, theKey, theValue, createDate, misc));
                }
            }
            finally
            {
                reader.Close();
            }
                
            return (ItemProperty[]) ips.ToArray(typeof(ItemProperty));
        }

        /// <summary>
        /// Removes all properties of one type created strictly before theDate; a row stamped
        /// exactly at theDate is kept. The number of rows removed is not checked.
        /// </summary>
        public static void DeleteBeforeDate(ZenteVex.WorkFlow.WFContext theContext, string theType, DateTime theDate)
        {   
            string stmt = "delete from SVItemProperty where Type = @Type and CreateDate < @Date";
            System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(stmt, theContext.getConn());
            command.Transaction = theContext.getTransaction();
            
            command.Parameters.Add("@Type", theType);
            command.Parameters.Add("@Date", theDate);
            
            command.ExecuteNonQuery();
        }
    }
}

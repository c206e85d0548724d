namespace ZenteVex.WorkFlow {
  using System;
  using System.Reflection;
  using System.Data.SqlClient;
  using System.Collections;
  using ZenteVex.SVCore;

	/// <summary>
	/// WFPerformer is the implementation of IPerformer.
	/// </summary>
  public class WFPerformer: IPerformer {
		#region Private variables
      long processId;
      long originalProcessId;
      string performerDefName;
      string name;
      string email;
      string fullname;
      string key;
      static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
      static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
      static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		#endregion

		/// <summary>
		/// Creates a <code>WFPerformer</code> instance.
		/// </summary>
		/// <param name="theProcessId">Process ID of the process the performer is part of.</param>
		/// <param name="thePerformerDefName">Performer Definition Name, this is often the same as the Swimlane name.</param>
		/// <param name="theName">Please see summary for <see cref="Name"/> for more details.</param>
		/// <param name="theEmail">Please see summary for <see cref="Email"/> for more details.</param>
		/// <param name="theFullName">Please see summary for <see cref="FullName"/> for more details.</param>
		/// <param name="theKey">Please see summary for <see cref="Key"/> for more details.</param>
		/// <remarks>
		/// This construct allows you to build <code>WFPerformer</code> purely from the runtime data. The
		/// <code>WFPerformerDef</code> object and <code>WFProcessDef</code> objects can be passed 
		/// for some attributes. One such example is the Work List where the performer name in the
		/// runtime tables can be passe as the 'performerDefName' argument.
		/// </remarks>
      public WFPerformer(long theProcessId, string thePerformerDefName, string theName,string theEmail, string theFullName, string theKey) {
          // Both ids start equal; OriginalProcId stays fixed as the lookup identity while ProcId
          // can later be moved by an update or by the ProcId setter.
          processId = theProcessId;
          originalProcessId = theProcessId;
          performerDefName = thePerformerDefName;
          name = theName;
          email = theEmail;
          fullname = theFullName;
          key = theKey;
      }

		/// <summary>
		/// Implementation of ToString() to help with debugging.
		/// </summary>
		/// <returns>
		/// String representation of <code>WFPerformer</code>
		/// </returns>
      public override String ToString () {
          return "WFPerformer: process id=" + processId + ", performer def name=" + performerDefName + ", name=" + name + ", email=" + email + ", full name=" + fullname + ", key=" + key;
      }

		/// <summary>
		/// Store the <code>WFPerformer</code> in the runtime tables
		/// </summary>
		/// <param name="context">
		/// Please see <see cref="WFContext"/> for more details.
		/// </param>
		/// <remarks>
		/// This method will not update the performer if it exists in the tables.
		/// </remarks>
      public void store(WFContext context) {
              InsertOrUpdate(context, false);
      }
		/// <summary>
		/// Update the <code>WFPerformer</code> in the runtime tables
		/// </summary>
		/// <param name="context">
		/// Please see <see cref="WFContext"/> for more details.
		/// </param>
		/// <remarks>
		/// This method will update the set of columns that can be edited.
		/// </remarks>
      public void Update(WFContext context) {
          InsertOrUpdate(context, true);
      }
    /// <summary>
    /// Set the Process ID but will be saved as the Original Process ID as well.
    /// </summary>
    /// <param name="theProcessId">Process ID to set.</param>
    public void setProcId(long theProcessId) {
      processId = theProcessId;
      originalProcessId = theProcessId;
    }

		#region Private Helper Methods
      /// <summary>
      /// With update false, a row whose ProcId is non-zero is left alone; a row whose ProcId is
      /// zero is re-pointed; no row at all is inserted. With update true, the update always runs,
      /// and if no row matches it changes nothing and no row is inserted.
      /// </summary>
      private void InsertOrUpdate(WFContext context, bool update) {
          trace_logger.Entering();
          // Returns 0 when there is no match, 1 when the match has a non-zero ProcId, and 2 when
          // the match has ProcId 0.
          int existingRecord = doesRecordExist(context);
          string sql = null;
          if(!update && existingRecord == 1){
              logger.Warn("Record already exists. Skipping Insert.");
          } else if (update || existingRecord == 2) {
            logger.Info("Updating.");
            // The update matches on OriginalProcId, not ProcId, and only rewrites ProcId. Name,
            // Email and FullName stay as first inserted even though they are bound below.
            sql = "update WFPERFORMER set ProcId = @ProcId where OriginalProcId = " + originalProcessId + " and PerformerDefName = @PerformerDefName and LookupKey = @LookupKey";
          } else {
            logger.Info("Inserting.");
            sql = "insert into WFPERFORMER (ProcId, PerformerDefName, Name, Email, FullName, LookupKey, OriginalProcId) " +
              " VALUES( @ProcId, @PerformerDefName, @Name, @Email, @FullName, @LookupKey, @OriginalProcId) ";
          }

          // These values are only logged at debug level, so building the strings costs nothing
          // when debug is off.
          if (logger.IsDebugEnabled) {
              logger.Debug("Process ID: {0}", processId);
              logger.Debug("Swimlane: {0}", performerDefName);
              logger.Debug("Name: {0}", name);
              logger.Debug("Email: {0}", email);
              logger.Debug("Full Name: {0}", fullname);
              logger.Debug("Lookup Key: {0}", key);
              logger.Debug("Original Proc Id: {0}", originalProcessId);
          }
          // sql stays null only on the skip path, so no command is built or run for it.
          if (sql != null) {

              SqlCommand myCommand = null;
              SqlConnection conn = context.getConn();
              myCommand = new SqlCommand(sql, conn);
              // The transaction is assigned even when it is null. Every command on a connection
              // inside an open transaction must carry that transaction, or ADO.NET rejects it.
              myCommand.Transaction = context.getTransaction();
              // Every parameter is bound whichever statement was chosen. Parameters the SQL text
              // does not reference are ignored by SQL Server.
              myCommand.Parameters.Add("@ProcId", processId);
              myCommand.Parameters.Add("@PerformerDefName", performerDefName);
              myCommand.Parameters.Add("@Name", name);
              myCommand.Parameters.Add("@Email", email);
              myCommand.Parameters.Add("@FullName", fullname);
              myCommand.Parameters.Add("@LookupKey", key);
              myCommand.Parameters.Add("@OriginalProcId", originalProcessId);
              myCommand.ExecuteNonQuery();

          }
          trace_logger.Exiting();
      }

      /// <summary>
      /// Only the first matching row is read. If more than one row shares the OriginalProcId,
      /// definition name and key, the result depends on which row the server returns first.
      /// </summary>
      private int doesRecordExist(WFContext context) {
          trace_logger.Entering();
          int retVal = 0;
          string sql = "SELECT ProcId FROM WFPERFORMER";
          sql += " WHERE OriginalProcId=@OriginalProcId";
          sql += " AND PerformerDefName=@PerformerDefName";
          sql += " AND LookupKey=@LookupKey";
          SqlConnection conn = context.getConn();
          SqlCommand myCommand = new SqlCommand(sql, conn);

          if (context.getTransaction() != null) {
              myCommand.Transaction = context.getTransaction();
          }

          myCommand.Parameters.AddWithValue("@OriginalProcId", originalProcessId);
          myCommand.Parameters.AddWithValue("@PerformerDefName", performerDefName);
          myCommand.Parameters.AddWithValue("@LookupKey", key);

          try {
              SqlDataReader myReader = myCommand.ExecuteReader();
              if (myReader.Read()) {
                  // GetInt64 assumes ProcId is a bigint column. A NULL or a narrower integer type
                  // throws here rather than reading as zero.
                  long procId = myReader.GetInt64(0);
                  if (procId == 0) {
                      retVal = 2;
                      if (logger.IsInfoEnabled) {
                          logger.Info("Record exist with Orignal ProcessId: {0}, PerformerDefName: {1} and LookupKey: {2} but ProcId is Zero", originalProcessId, performerDefName, key);
                      }
                  } else {
                      retVal = 1;
                      if (logger.IsInfoEnabled) {
                          logger.Info("Record exist with Orignal ProcessId: {0}, PerformerDefName: {1} and LookupKey: {2} but ProcId is Non-Zero", originalProcessId, performerDefName, key);
                      }

                  }
              }
              // The reader must be closed before the caller runs its insert or update on the same
              // connection. Without MARS, an open reader blocks any other command on that
              // connection.
              myReader.Close();

          } catch (Exception e) {
              logger.Error("Exception thrown: {0}", e.ToString());
              // Rethrowing with "throw e" resets the stack trace to this line. The full trace
              // survives only in the logged text.
              throw e;
          }
          trace_logger.Exiting();
          return retVal;
      }
		#endregion

		#region Public Static Query Methods
		/// <summary>
		/// Query a specific <code>WFPerformer</code> from the tables by process ID
		/// </summary>
		/// <param name="context">
		/// Please see <see cref="WFContext"/> for more details.
		/// </param>
		/// <param name="procId">
		/// This is the process ID to query by.
		/// </param>
		/// <returns>
		/// <see cref="WFPerformer"/> for the particular process ID.
		/// </returns>
      public static WFPerformer fetch(WFContext context, long procId) {
          WFPerformer spts = null;
          SqlCommand myCommand = null;
          SqlConnection conn = null;
          // procId is a long, so concatenating it into the SQL text can only produce digits and a
          // sign.
          string sql = "select * from WFPERFORMER where ProcId=" + procId;
          conn = context.getConn();
          myCommand = new SqlCommand(sql, conn);
          if (context.getTransaction() != null) {
              myCommand.Transaction = context.getTransaction();
          }

          try {

              SqlDataReader myReader = myCommand.ExecuteReader();
              // Only the first row is turned into a performer; any later rows for the same ProcId
              // are ignored. When nothing matches, the method returns null.
              if (myReader.HasRows) {
                  if (myReader.Read()) {
                      int pos = 0;
                      pos = myReader.GetOrdinal("PerformerDefName");
                      // GetString throws on a NULL column, so all five text columns must be
                      // non-null for a row to load.
                      string performerDefName = myReader.GetString(pos);

                      pos = myReader.GetOrdinal("Name");
                      string name = myReader.GetString(pos);

                      pos = myReader.GetOrdinal("Email");
                      string email = myReader.GetString(pos);

                      pos = myReader.GetOrdinal("FullName");
                      string fullName = myReader.GetString(pos);

                      pos = myReader.GetOrdinal("LookupKey");
                      string key = myReader.GetString(pos);

                      // The performer is built with the queried ProcId as both its ProcId and its
                      // OriginalProcId. The OriginalProcId stored in the row is not read back.
                      spts = new WFPerformer(procId, performerDefName, name, email, fullName, key);

                  }
              }
              myReader.Close();
              return spts;
          } catch (System.InvalidOperationException invexp) {
              logger.Error("Exception thrown: {0}", invexp.ToString());
              throw invexp;
          } catch (SqlException sqlexp) {
              logger.Error("Exception thrown: {0}", sqlexp.ToString());
              throw sqlexp;
          }
      }
		/// <summary>
		/// Query <code>WFPerformer</code>'s from the tables by process ID and name.
		/// </summary>
		/// <param name="context">
		/// Please see <see cref="WFContext"/> for more details.
		/// </param>
		/// <param name="name">
		/// This is the name of the performer def.
		/// </param>
		/// <param name="procId">
		/// This is the process ID to query by.
		/// </param>
		/// <returns>
		/// An array of <see cref="WFPerformer"/>.
		/// </returns>
      public static object[] queryByPerformerName(WFContext context, string name, long procId) {
          Hashtable theArguments = new Hashtable();
          theArguments["@PerformerDefName"] = name;
          return Query(context, theArguments, procId);
      }
		/// <summary>
		/// Query <code>WFPerformer</code>'s from the tables using the set of arguments.
		/// </summary>
		/// <param name="theContext">
		/// Please see <see cref="WFContext"/> for more details.
		/// </param>
		/// <param name="theArguments">
		/// Table of the different fields and their values to search for.
		/// </param>
		/// <param name="procId">
		/// This is the process ID to query by.
		/// </param>
		/// <returns>
		/// An array of <see cref="WFPerformer"/>.
		/// </returns>
      public static object[] Query (WFContext theContext, Hashtable theArguments, long procId)
      {
        trace_logger.Entering();
        ArrayList results = new ArrayList();
        WFPerformer performer = null;

        SqlCommand myCommand = null;
        SqlConnection theConn = null;

        // With no arguments, the WHERE clause is just the ProcId test. Otherwise each key is
        // turned into "Column=@Column" inside parentheses.
        string sq = "select * from WFPERFORMER where ";
      
        if (theArguments != null && theArguments.Count > 0) {
            sq += "(";
            // Despite its name, "first" becomes true after the first key, which puts " and " only
            // between terms.
            bool first = false;
            foreach (string key in theArguments.Keys) {
                if (first) {
                    sq += " and ";
                }
                // Each key must start with "@". Dropping that first character gives the column
                // name, so for example "@LookupKey" becomes LookupKey=@LookupKey.
                sq += key.Substring(1);
                sq += "=";
                sq += key;
                first = true;
            }
            sq += ") and ";
        }
        sq += "ProcId=" + procId;
        if (logger.IsDebugEnabled) {
            logger.Debug("Query: {0}", sq);
      }
        
        theConn = theContext.getConn();
        myCommand = new SqlCommand(sq, theConn);
        if (theArguments != null && theArguments.Count > 0) {
            foreach (string key in theArguments.Keys) {
                if (logger.IsDebugEnabled) {
                    logger.Debug("Parameter name: {0}", key);
                    logger.Debug("Parameter value: {0}", theArguments[key]);
                }
                // Parameters are bound in the same key order used to build the text, although
                // SqlClient matches parameters by name anyway.
                myCommand.Parameters.Add(key, theArguments[key]);
            }
        }

        try {
            if (theContext.getTransaction() != null) {
                myCommand.Transaction = theContext.getTransaction();
            }
            SqlDataReader myReader = myCommand.ExecuteReader();
            if (myReader.HasRows) {
                while (myReader.Read()) {
                    int pos = 0;
                    pos = myReader.GetOrdinal("PerformerDefName");
                    string performerDefName = myReader.GetString(pos);

                    pos = myReader.GetOrdinal("Name");
                    string name = myReader.GetString(pos);

                    pos = myReader.GetOrdinal("Email");
                    string email = myReader.GetString(pos);

                    pos = myReader.GetOrdinal("FullName");
                    string fullName = myReader.GetString(pos);

                    pos = myReader.GetOrdinal("LookupKey");
                    string key = myReader.GetString(pos);

                    // Every result gets the queried procId. That holds here because the filter is
                    // on ProcId.
                    performer = new WFPerformer(procId, performerDefName, name, email, fullName, key);

                    results.Add(performer);
                }
            }
            myReader.Close();

            trace_logger.Exiting();
            return results.ToArray();
        } catch (Exception e) {
            logger.Error("Exception thrown: {0}", e.ToString());
            throw e;
        }

      }
        /// <summary>
        /// Query for a Performer corresponding to the given name, procId and key.
        /// </summary>
        /// <param name="context">The context to be used for query.</param>
        /// <param name="name">Name of the Performer Definition.</param>
        /// <param name="procId">Process Id of the Process.</param>
        /// <param name="key">Lookup Key for the Performer</param>
        /// <returns></returns>
        public static WFPerformer queryByPerformerNameAndKey(WFContext context, string name, long procId, string key) {
          Hashtable theArguments = new Hashtable();
          theArguments["@PerformerDefName"] = name;
          theArguments["@LookupKey"] = key;
          object[] performers = Query(context, theArguments, procId);

          // When several rows match, the first one the server returns is used, and no order is
          // imposed on the query.
          if ( performers == null || performers.Length == 0 ) {
              return null;
          }

          return (WFPerformer) performers[0];
      }

      public static WFPerformer queryByPerformerNameAndKeyWithOriginalProcId(WFContext context, string name, long procId, string key)
      {
        string exp = "PerformerDefName = @PerformerDefName AND LookupKey=@LookupKey";
        Hashtable theArguments = new Hashtable();
        // A null name or key is replaced with an empty string. Binding a null value would send no
        // value at all, and the query would fail.
        theArguments["@PerformerDefName"] = name ?? "";
        theArguments["@LookupKey"] = key ?? "";
        // isOriginal true filters on OriginalProcId. The returned performer still takes the passed
        // procId as both its ids.
        object[] performers = query(context, exp, procId, true, theArguments);

        if (performers == null || performers.Length == 0)
        {
            return null;
     }

      return (WFPerformer)performers[0];
      }
        /// <summary>
        /// Query using the Lookup Key
        /// </summary>
        /// <param name="theContext">The context to be used for query.</param>
        /// <param name="theProcessId">Process Id of the process which is to be queried.</param>
        /// <param name="theLookupKey">The Lookup key with which the query will occur.</param>
        /// <returns>List of Worklist items</returns>
		public static object[] queryByKey(WFContext theContext, long theProcessId, string theLookupKey) {
			Hashtable theArguments = new Hashtable();
			theArguments["@LookupKey"] = theLookupKey ?? "";
			return query(theContext, "LookupKey=@LookupKey", theProcessId, false, theArguments);
		}
        /// <summary>
        /// Query <code>WFPerformer</code>'s from the tables using an exp.
        /// </summary>
        /// <param name="context">
        /// Please see <see cref="WFContext"/> for more details.
        /// </param>
        /// <param name="exp">
        /// An expression for which the search query will be made.
        /// </param>
        /// <param name="procId">
        /// This is the process ID to query by.
        /// </param>
        /// <returns>
        /// An array of <see cref="WFPerformer"/>.
        /// </returns>
      public static object[] query(WFContext context, string exp, long procId) { 
        return query(context, exp, procId, false);
      }
      public static object[] query(WFContext context, string exp, long procId, bool isOriginal) {
        return query(context, exp, procId, isOriginal, null);
      }
      /// <summary>
      /// exp is pasted into the SQL text as written, inside parentheses, so any parameters it names
      /// must be supplied in theArguments.
      /// </summary>
      private static object[] query(WFContext context, string exp, long procId, bool isOriginal, Hashtable theArguments) {
          trace_logger.Entering();
          ArrayList results = new ArrayList();
          WFPerformer performer = null;

          SqlCommand myCommand = null;
          SqlConnection theConn = null;


          string sq = "select * from WFPERFORMER where ";
          if (exp != null) {
              // The parentheses keep an OR inside exp from escaping the AND that follows.
              sq = sq + "(" + exp + ") AND ";
          }
          if (isOriginal) {
            sq = sq + "OriginalProcId=" + procId; 
          }
          else {
            sq = sq + "ProcId=" + procId;
          }
          if (logger.IsDebugEnabled) {
              logger.Debug("Query: {0}", sq);
          }
          theConn = context.getConn();
          myCommand = new SqlCommand(sq, theConn);
          if (theArguments != null) {
              foreach (string argumentKey in theArguments.Keys) {
                  myCommand.Parameters.AddWithValue(argumentKey, theArguments[argumentKey]);
              }
          }

          try {
              if (context.getTransaction() != null) {
                  myCommand.Transaction = context.getTransaction();
              }
              SqlDataReader myReader = myCommand.ExecuteReader();
              if (myReader.HasRows) {
                  while (myReader.Read()) {

                      int pos = 0;
                      pos = myReader.GetOrdinal("PerformerDefName");
                      string performerDefName = myReader.GetString(pos);

                      pos = myReader.GetOrdinal("Name");
                      string name = myReader.GetString(pos);

                      pos = myReader.GetOrdinal("Email");
                      string email = myReader.GetString(pos);

                      pos = myReader.GetOrdinal("FullName");
                      string fullName = myReader.GetString(pos);

                      pos = myReader.GetOrdinal("LookupKey");
                      string key = myReader.GetString(pos);

                      // When isOriginal is true, procId is an OriginalProcId, but it is stored on
                      // each result as the ProcId too.
                      performer = new WFPerformer(procId, performerDefName, name, email, fullName, key);
                      results.Add(performer);

                  }
              }
              myReader.Close();

              trace_logger.Exiting();
              return results.ToArray();
          } catch (InvalidOperationException invexp) {
              logger.Error("Exception thrown: {0}", invexp.ToString());
              throw invexp;
          } catch (SqlException sqlexp) {
              logger.Error("Exception thrown: {0}", sqlexp.ToString());
              throw sqlexp;
          }
      }
		#endregion

		#region IPerformer Members

        ///<exclude/>
        public long ProcId {
          get { 
            return processId;
          }
          set {
            processId = value;
          }
        }
        ///<exclude/>
        public string PerformerDefName {
          get {
            return performerDefName;
          }
        }
        ///<exclude/>
        public string Name {
          get {
            return name;
          }
        }
        ///<exclude/>
        public string Email {
          get {
            return email;
          }
        }
        ///<exclude/>
        public string FullName {
          get {
            return fullname;
          }
		}

        ///<exclude/>
		public string Key {
			get {
				return key;
			}
		}

		#endregion
	}
}

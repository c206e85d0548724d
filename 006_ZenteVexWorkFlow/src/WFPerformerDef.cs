namespace ZenteVex.WorkFlow {
    using System;
    using System.Collections;
    using System.Data.SqlClient;
    using System.Reflection;
    using System.Xml;
    using System.Xml.Serialization;
    using System.Text;
    using System.Security.Cryptography;
    using ZenteVex.SVCore;

    /// <summary>
    /// WFPerformerDef is the implementation of IWFPerformerDef.
    /// </summary>
    public class WFPerformerDef :IWFPerformerDef
    {
        #region Private Variables
        string _name;
        string _description;
        WFPerformerType _type;
        bool _team;
        string _role;
        string _user;
        WFProcessDef _process;
        bool _selfIncluded=true;
        string _resolution;
        string _resolutionArguments="";
        string _options="";

        static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        #endregion

        /// <summary>
        /// Creates the default Performer Def Object.
        /// </summary>
        public WFPerformerDef()
        {
            _team = false;
            _role = "";
            _user = "";
            _process = null;
            // A new definition is a non-team PersonFromRole with empty role and user. SelfIncluded
            // defaults to true through its field initializer.
            _type = WFPerformerType.PersonFromRole;
        }
        /// <summary>
        /// Implementation of ToString() to help with debugging.
        /// </summary>
        /// <returns>
        /// A string containing all important values in the object.
        /// </returns>
        public override String ToString () {
            return "WFPerformerDef: name=" + _name +
                ", description=" + _description +
                ", type=" + _type +
                ", team=" + _team +
                ", role=" + _role +
                ", user=" + _user +
                ", options=" + _options +
                ", selfIncluded=" + _selfIncluded +
                ", resolution=" + _resolution +
                ", resolutionArguments=" + _resolutionArguments;
        }

        /// <summary>
        /// Store the <code>WFPerformerDef</code> in the runtime tables
        /// </summary>
        /// <param name="context">
        /// Please see <see cref="WFContext"/> for more details.
        /// </param>
        public void store (WFContext context)
        {
			trace_logger.Entering();
			if (logger.IsDebugEnabled) {
				logger.Debug("This: {0}", this);
			}
			SqlCommand myCommand = null;
			SqlConnection conn = context.getConn();
			string sql;
			  
			// The Options column holds the options set through setOptionsHashtable.
			sql = "insert into WFPERFORMERDEF (Name, Description, Type , Team, RoleID, UserID, ProcDefID, SelfIncluded, RoleResolution, RoleResolutionArguments, Options) " +
				" VALUES( @Name, @Description, @Type, @Team, @RoleID, @UserID, @ProcDefID, @SelfIncluded, @RoleResolution, @RoleResolutionArguments, @Options) ";
			myCommand = new SqlCommand(sql, conn);

			myCommand.Transaction = context.getTransaction();
			myCommand.Parameters.Add("@Name", _name);
			if (_description != null) {
				myCommand.Parameters.Add("@Description", _description);
			} else {
				myCommand.Parameters.Add("@Description", "");
			}
			// The enum goes in as a boxed enum value. loadAttributes reads it back as Int16, so
			// the column must be smallint.
			myCommand.Parameters.Add("@Type", _type);
			// The int literal 1 and the Int16 0 produce parameters of different SQL types. The
			// server converts both to the column type.
			if (_team) {
				myCommand.Parameters.Add("@Team", 1);
			} else {
				myCommand.Parameters.Add("@Team", Int16.Parse("0"));
			}
            if (_selfIncluded) {
                myCommand.Parameters.Add("@SelfIncluded", 1);
            } else {
                myCommand.Parameters.Add("@SelfIncluded", int.Parse("0"));
            }
            if (_resolution == null) {
                myCommand.Parameters.Add("@RoleResolution", "");
            } else {
                myCommand.Parameters.Add("@RoleResolution", _resolution);
            }
            if (_resolutionArguments == null) {
                myCommand.Parameters.Add("@RoleResolutionArguments", "");
            } else {
                myCommand.Parameters.Add("@RoleResolutionArguments", _resolutionArguments);
            }
            myCommand.Parameters.Add("@RoleID", _role);
			myCommand.Parameters.Add("@UserID", _user);
			myCommand.Parameters.Add("@Options", _options);
			// This throws a NullReferenceException when setProcessDef has not been called.
			myCommand.Parameters.Add("@ProcDefID", _process.getId());
			myCommand.ExecuteNonQuery();
			trace_logger.Exiting();
        }

        /// <summary>
        /// Query <code>WFPerformerDef</code>'s from the tables using an exp.
        /// </summary>
        /// <param name="context">
        /// Please see <see cref="WFContext"/> for more details.
        /// </param>
        /// <param name="exp">
        /// An expression for which the search query will be made.
        /// </param>
        /// <returns>
        /// An array of <see cref="WFPerformerDef"/>.
        /// </returns>
        public static Object[] query (WFContext context, string exp)
        {
            SqlConnection conn = context.getConn();
            ArrayList results = new ArrayList();
            // exp must be a complete SQL statement, and each row it returns must contain every
            // column that loadAttributes reads.
            SqlCommand myCommand = new SqlCommand(exp, conn);
            if (context.getTransaction() != null) {
                myCommand.Transaction = context.getTransaction();
            }
            SqlDataReader myReader = myCommand.ExecuteReader();

            while (myReader.Read()) {
                WFPerformerDef p = new WFPerformerDef();
                p.loadAttributes(myReader);
                results.Add(p);
            }
            myReader.Close();
            return results.ToArray();
        }

        /// <summary>
        /// Query <code>WFPerformerDef</code>'s from the tables using an expression and a set of arguments.
        /// </summary>
        /// <param name="context">
        /// Please see <see cref="WFContext"/> for more details.
        /// </param>
        /// <param name="exp">
        /// An expression for which the search query will be made.
        /// </param>
        /// <param name="theArguments">
        /// Table of the different fields and their values to search for.
        /// </param>
        /// <returns>
        /// An array of <see cref="WFPerformerDef"/>.
        /// </returns>
        public static Object[] Query(WFContext context, string exp, Hashtable theArguments)
        {
            SqlConnection conn = context.getConn();
            ArrayList results = new ArrayList();
            SqlCommand myCommand = new SqlCommand(exp, conn);
            if (theArguments != null && theArguments.Count > 0)
            {
                foreach (string key in theArguments.Keys)
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Parameter name: {0}", key);
                        logger.Debug("Parameter value: {0}", theArguments[key]);
                    }
                    myCommand.Parameters.Add(key, theArguments[key]);
                }
            }
            if (context.getTransaction() != null)
            {
                myCommand.Transaction = context.getTransaction();
            }
            SqlDataReader myReader = myCommand.ExecuteReader();
            while (myReader.Read())
            {
                WFPerformerDef p = new WFPerformerDef();
                p.loadAttributes(myReader);
                results.Add(p);
            }
            myReader.Close();
            return results.ToArray();
        }

        /// <summary>
        /// This deletes runtime WFPERFORMER rows, not definitions. The process id is a string and
        /// is bound as an nvarchar parameter that SQL Server converts to the ProcId column type.
        /// </summary>
        public static void Delete(WFContext context, string pstrSwimlane, string pstrProcessID)
		{
			trace_logger.Entering();
			logger.Info(string.Format("Going to delete rows corresponding to swimlane {0} and process ID {1}", pstrSwimlane, pstrProcessID));
			try
			{
				SqlConnection conn = context.getConn();
				string sql = "delete from WFPERFORMER where ProcId=@ID and PerformerDefName=@Swimlane";
				SqlCommand myCommand = new SqlCommand(sql, conn);
				// The names have no "@"; SqlClient adds the prefix when the command is sent, so
				// they still match @ID and @Swimlane.
				myCommand.Parameters.Add("ID", pstrProcessID);
				myCommand.Parameters.Add("Swimlane", pstrSwimlane);
				SqlTransaction sqlTransaction = context.getTransaction();
				if (sqlTransaction != null)
				{
					myCommand.Transaction = sqlTransaction;
				}
				int noOfRecordsDeleted = myCommand.ExecuteNonQuery();
				logger.Info(string.Format("{0} rows have been deleted", noOfRecordsDeleted));
			}
			catch (Exception ex)
			{
				logger.Error("Error occured :" + ex.Message);
				throw ex;
			}
			trace_logger.Exiting();
		}
		/// <summary>
		/// Query <code>WFPerformerDef</code>'s from the tables using the set of arguments.
		/// </summary>
		/// <param name="context">
		/// Please see <see cref="WFContext"/> for more details.
		/// </param>
		/// <param name="theArguments">
		/// Table of the different fields and their values to search for.
		/// </param>
		/// <returns>
		/// An array of <see cref="WFPerformerDef"/>.
		/// </returns>
		public static Object[] Query(WFContext context, Hashtable theArguments)
		{
			SqlConnection conn = context.getConn();
			ArrayList results = new ArrayList();
			string sql = "select * from WFPERFORMERDEF ";
			if (theArguments != null && theArguments.Count > 0)
			{
				sql += "where ";
				bool first = false;
				// Same pattern as the runtime query: "@X" becomes "X=@X", joined with " and ".
				// With no arguments, every definition row is returned.
				foreach (string key in theArguments.Keys)
				{
					if (first)
					{
						sql += " and ";
					}
					sql += key.Substring(1);
					sql += "=" + key;
					first = true;
				}
			}
			SqlCommand myCommand = new SqlCommand(sql, conn);
			if (theArguments != null && theArguments.Count > 0)
			{
				foreach (string key in theArguments.Keys)
				{
					if (logger.IsDebugEnabled)
					{
						logger.Debug("Parameter name: {0}", key);
						logger.Debug("Parameter value: {0}", theArguments[key]);
					}
					myCommand.Parameters.Add(key, theArguments[key]);
				}
			}
			if (context.getTransaction() != null)
			{
				myCommand.Transaction = context.getTransaction();
			}
			SqlDataReader myReader = myCommand.ExecuteReader();
			while (myReader.Read())
			{
				WFPerformerDef p = new WFPerformerDef();
				p.loadAttributes(myReader);
				results.Add(p);
			}
			myReader.Close();
			return results.ToArray();
		}

		/// <summary>
		/// Team is read as Int16 but SelfIncluded as Int32, so the columns must be smallint and int
		/// respectively. Name, Description, RoleID and UserID must not be NULL.
		/// </summary>
		private void loadAttributes (SqlDataReader myReader) {
            int pos = 0;
            pos = myReader.GetOrdinal("Name");
            setName(myReader.GetString(pos));
            pos = myReader.GetOrdinal("Description");
            setDescription(myReader.GetString(pos));
            pos = myReader.GetOrdinal("RoleID");
            setRole(myReader.GetString(pos));
            pos = myReader.GetOrdinal("UserID");
            setUser(myReader.GetString(pos));
            pos = myReader.GetOrdinal("type");
            setType((WFPerformerType)myReader.GetInt16(pos));
            pos = myReader.GetOrdinal("Team");
            int dude = myReader.GetInt16(pos);
            if (dude == 0) {
                setTeam(false);
            } else {
                setTeam(true);
            }
            pos = myReader.GetOrdinal("SelfIncluded");
            dude = myReader.GetInt32(pos);
            if (dude == 0)
            {
                setSelfIncluded(false);
            }
            else
            {
                setSelfIncluded(true);
            }
            pos = myReader.GetOrdinal("RoleResolution");
            // A NULL in these columns leaves the field at its initial value, which is "" for
            // arguments and options and null for resolution.
            if (!myReader.IsDBNull(pos)) {
                setRoleResolution(myReader.GetString(pos));
            }
            pos = myReader.GetOrdinal("RoleResolutionArguments");
            if (!myReader.IsDBNull(pos)) {
                setRoleResolutionArguments(myReader.GetString(pos));
            }
            pos = myReader.GetOrdinal("Options");
            if (!myReader.IsDBNull(pos))
            {
                setOptions(myReader.GetString(pos));
            }
        }

        /// <summary>
        /// Flag defines whether or not the Performer Definition is included in the computation or not.
        /// </summary>
        /// <param name="flag">Included or not.</param>
        /// <exclude/>
        public void setSelfIncluded (bool flag) {
            _selfIncluded = flag;
        }
        /// <summary>
        /// Flag defines whether or not the Performer Definition is included in the computation or not.
        /// </summary>
        /// <return>Whether or not the Performer Definition is included in the computation.</return>
        /// <exclude/>
        public bool getSelfIncluded () {
            return _selfIncluded;
        }

        /// <summary>
        /// Returns the Role Resolution Handler Definition for the User Definition.
        /// </summary>
        /// <return>The Role Resolution handler that will resolve a given user (Runtime will pass in the user): 
        /// Handler.resolveRole(user);</return>
        /// <exclude/>
        public string getRoleResolution() {
            return _resolution;
        }

        /// <summary>
        /// Set the Role Resolution Handler Definition for this User Definition.
        /// </summary>
        /// <param name="resolution">Resolution handler definition.</param>
        /// <exclude/>
        public void setRoleResolution(string resolution) {
            _resolution = resolution;
        }

        /// <summary>
        /// Returns the arguments that we will pass to the above <see cref="setRoleResolution"/> method.
        /// </summary>
        /// <returns>The Role Resolution Handler(getRoleResolution) Argument's Java class or 
        /// an Open Workflow property Url.</returns>
        /// <exclude/>
        public string getRoleResolutionArguments() {
            return _resolutionArguments;
        }

        /// <summary>
        /// Set the argument for the Role Resolution Handler. 
        /// </summary>
        /// <param name="args">Argument to set.</param>
        /// <exclude/>
        public void setRoleResolutionArguments(string args) {
            _resolutionArguments = args;
        }
        /// <exclude/>
        public void setTeam(bool team) {
            _team = team;
        }
        /// <exclude/>
        public void setRole(string role) {
            _role = role;
        }
        /// <exclude/>
        public void setUser(string user) {
            _user = user;
        }
        /// <exclude/>
        public void setName(string name) {
            _name = name;
        }
        /// <exclude/>
        public void setDescription(string description) {
            _description = description;
        }
        /// <exclude/>
        public void setType(WFPerformerType type) {
            _type = type;
        }
        /// <exclude/>
        public void setProcessDef(WFProcessDef process) {
            _process = process;
        }
        /// <exclude/>
        private void setOptions (string options) {
            _options = options;
        }
        /// <exclude/>
        public bool getTeam () {
            return _team;
        }
        /// <exclude/>
        public string getRole () {
            return _role;
        }
        /// <exclude/>
        public WFPerformerType getType () {
            return _type;
        }
        /// <exclude/>
        public string getName () {
            return _name;
        }
        /// <exclude/>
        public string getDescription () {
            return _description;
        }
        /// <exclude/>
        public WFProcessDef getProcessDef () {
            return _process;
        }
        /// <exclude/>
        public string getUser () {
            return _user;
        }
        /// <exclude/>
        private string getOptions () {
            return _options;
        }
        /// <exclude/>
        public string getUniqueIdentifier () {
            return GetUniqueIdentifier(_name, getProcessDef().getId());
        }
        /// <exclude/>
        public static string GetUniqueIdentifier(string theName, long theProcessDefId) {
            // The name and the id are joined with no separator, so ("a1", 2) and ("a", 12) both
            // hash "a12" and get the same identifier.
            byte[] messageBytes = System.Text.Encoding.UTF8.GetBytes(theName + theProcessDefId);
            MD5 cryptoTransform = new MD5CryptoServiceProvider();
			byte[] hash = cryptoTransform.ComputeHash(messageBytes);
			string md5String = Convert.ToBase64String(hash);
            // The Base64 form of the 16-byte MD5 is always 24 characters before the adjustment.
            md5String = SVCoreUtility.HtmlizeBase64(md5String);
            return md5String;
        }
        /// <summary>
        /// Returns the options as a name / value pair.
        /// </summary>
        /// <returns>Hashtable of the options.</returns>
        /// <exclude/>
        public Hashtable getOptionsHashtable () {
            Hashtable h = new Hashtable();
            if (_options != null && _options.Length > 0) {
                System.IO.StringReader stream = new System.IO.StringReader(_options);
                XmlSerializer xmls = new XmlSerializer(typeof(ArrayList));
                XmlReaderSettings readerSettings = new XmlReaderSettings();
                // DTDs are prohibited and no resolver is set, so the stored XML cannot pull in
                // external entities.
                readerSettings.DtdProcessing = DtdProcessing.Prohibit;
                readerSettings.XmlResolver = null;
                ArrayList keysAndValues = (ArrayList) xmls.Deserialize(XmlReader.Create(stream, readerSettings));
                // The list alternates key, value, key, value. An odd count throws
                // ArgumentOutOfRangeException on the last pair.
                for (int i = 0; i < keysAndValues.Count; i += 2) {
                    h[keysAndValues[i]] = keysAndValues[i+1];
                }
            }
            // IncludeSelf always comes from the SelfIncluded flag and overrides any stored option
            // with that key.
            h["IncludeSelf"] = getSelfIncluded().ToString().ToLower();
            return h;
        }
        /// <summary>
        /// Takes a name value pair of options to assign.
        /// </summary>
        /// <param name="theTable">Hashtable to be assigned.</param>
        /// <exclude/>
        public void setOptionsHashtable (Hashtable theTable) {
            // A null table leaves the existing options unchanged. An empty table stores an empty
            // serialized list.
            if (theTable != null) {
                ArrayList keysAndValues = new ArrayList();
                // Every key must be a string, or the cast throws. Values must be types
                // XmlSerializer can write inside an ArrayList.
                foreach (string key in theTable.Keys) {
                    keysAndValues.Add(key);
                    keysAndValues.Add(theTable[key]);
                }
                XmlSerializer xmls = new XmlSerializer(typeof(ArrayList));
                System.IO.TextWriter textWriter = new System.IO.StringWriter();
                xmls.Serialize(textWriter, keysAndValues);
                textWriter.Close();
                setOptions(textWriter.ToString());
            }
        }

    }
}

/*
 * Stores and reads versioned records of the WSFieldPack table, each identified by a GUID plus a
 * major and a minor version, and records which forms refer to them in WSFieldPackRef. An instance
 * carries one version's fields; store inserts a new row on every save, choosing the next version
 * number after checking the latest stored minor version against the one held in memory. The static
 * queries filter every lookup by a list of context ids turned into numbered SQL parameters by
 * getContextClause and addContextParameters, which must be used together. All rows are turned into
 * objects by loadAttributes, which reads columns by name.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using ZenteVex.WorkFlow;
using ZenteVex.SVCore;


namespace ZenteVex.FieldPack {
    public class FieldPack {


        private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Column list shared by the queries that return full rows; loadAttributes reads these
        /// columns by name, so their order here does not matter.
        /// </summary>
        private static string COLUMNS = "GUID,Name,MajorVersion,MinorVersion,Description,Author,CreationDate,Content,DataConnections,Context,Comment";


        /// <summary>
        /// Null marks an object never stored or loaded; store uses that to decide between a brand
        /// new GUID and a new version of an existing one.
        /// </summary>
        private string _id;
        private string _name;
        private int _majorVersion;
        private int _minorVersion;
        /// <summary>
        /// Only loadAttributes assigns this; store writes the current time instead of this value.
        /// </summary>
        private DateTime _creationDate;
        private string _author;
        private string _description;
        private string _content;
        private string _dataConnections;
        private string _context;
        private string _comment;

        /// <summary>
        /// Used by the query methods, which fill every field through loadAttributes.
        /// </summary>
        private FieldPack() {
        }

        /// <summary>
        /// Starts with no id, so the first store creates a GUID and version 1.1.
        /// </summary>
        public FieldPack(String name) {
            this._id = null;
            this._name = name;
        }

        public string getId() {
            return this._id;
        }

        public void setId(string id) {
            this._id = id;
        }

        public int getMajorVersion() {
            return this._majorVersion;
        }

        public void setMajorVersion(int majorVersion) {
            this._majorVersion = majorVersion;
        }
        public int getMinorVersion() {
            return this._minorVersion;
        }

        public DateTime getCreationDate() {
            return this._creationDate;
        }

        public string getName() {
            return this._name;
        }

        public void setName(string name) {
            this._name = name;
        }

        public string getDescription() {
            return this._description;
        }

        public void setDescription(string description) {
            this._description = description;
        }

        public string getContent() {
            return this._content;
        }

        public void setContent(string content) {
            this._content = content;
        }

        public string getDataConnections() {
            return _dataConnections;
        }

        public void setDataConnections(string dataConnections) {
            _dataConnections = dataConnections;
        }

        public string getAuthor() {
            return this._author;
        }

        public void setAuthor(string author) {
            this._author = author;
        }
        public string getContext() {
            return _context;
        }

        public void setContext(string context) {
            this._context = context;
        }
        public string getComment() {
            return this._comment;
        }

        public void setComment(string comment) {
            _comment = comment;
        }

        public override string ToString() {
            StringWriter sw = new StringWriter();
            sw.Write("GUID: ");
            sw.Write(this._id);
            sw.Write(", Name: ");
            sw.Write(this._name);
            sw.Write(", Description: ");
            sw.Write(this._description);
            sw.Write(", MajorVersion: ");
            sw.Write(this._majorVersion);
            sw.Write(", MinorVersion: ");
            sw.Write(this._minorVersion);
            sw.Write(", Content: ");
            sw.Write(this._content);
            sw.Write(", DataConnections: ");
            sw.Write(this._dataConnections);
            sw.Write(", Context: ");
            sw.Write(this._context);
            sw.Write(", Comment: ");
            sw.Write(this._comment);
            sw.Close();
            return sw.ToString();
        }

        /// <summary>
        /// Id and major version joined by a dot, e.g. id "abc" at 2.3 gives "abc.2";
        /// getFormReferences looks up WSFieldPackRef rows by this value, so references cover every
        /// minor version of one major.
        /// </summary>
        public string getReferenceId() {
            return this.getId() + "." + Convert.ToString(this._majorVersion);
        }

        /// <summary>
        /// Full identifier including the minor version, e.g. "abc.2.3".
        /// </summary>
        public string getIdentifierString() {
            return this.getId() + "." + Convert.ToString(this._majorVersion) + "." + Convert.ToString(this._minorVersion);
        }

        /// <summary>
        /// Inserts this object as a new row and updates its version numbers in place; contextIds
        /// limit which stored rows count when finding the latest version.
        /// </summary>
        public bool store(WFContext context, bool newMajorVersion, List<string> contextIds) {
            try {
                SqlCommand command = null;
                // "D" format gives the hyphenated 36-character GUID text; newMajorVersion is
                // ignored for a new object.
                if (this.getId() == null) {
                    //New object
                    this._id = Guid.NewGuid().ToString("D");
                    this._majorVersion = 1;
                    this._minorVersion = 1;
                }
                else {
                    // Update
                    FieldPack latestInDB = queryLatestMinorVersion(context, this.getId(),
                        this.getMajorVersion(), contextIds);
                    // No stored row at this major version, so the save starts it at minor 1.
                    if (latestInDB == null) {
                        this._majorVersion = this.getMajorVersion();
                        this._minorVersion = 1;
                    }
                    else {
                        // Check for concurrent modification
                        if (latestInDB.getMinorVersion() != this.getMinorVersion()) {
                            // Optimistic check: the minor version held in memory must equal the
                            // newest stored one, so an object loaded at 2.3 cannot be saved once
                            // 2.4 exists.
                            throw new FieldPackException("FieldPack has been modified by another user");
                        }
                        // From a stored 2.3, a new major gives 3.1, otherwise 2.4.
                        if (newMajorVersion) {
                            this._majorVersion = this._majorVersion + 1;
                            this._minorVersion = 1;
                        }
                        else {
                            this._minorVersion = this._minorVersion + 1;
                        }
                    }
                }
                // Every save is an insert, so old versions stay in the table as separate rows.
                string sqlStatement = "insert into WSFieldPack (GUID, Name, Description, " +
                    "MajorVersion, MinorVersion, Context, Content, DataConnections, CreationDate, Author, " +
                    "Comment) VALUES( @GUID, @Name, @Description, @MajorVersion, @MinorVersion, " +
                    "@Context, @Content, @DataConnections, @CreationDate, @Author, @Comment) " + " ";
                command = new SqlCommand(sqlStatement, context.getConn());
                // Assigned without a null check, unlike the query methods, so store runs within
                // whatever transaction the context holds.
                command.Transaction = context.getTransaction();
                command.Parameters.Add("@GUID", this._id);
                command.Parameters.Add("@Name", this._name);
                command.Parameters.Add("@MajorVersion", this._majorVersion);
                command.Parameters.Add("@MinorVersion", this._minorVersion);
                // Context, Description and Comment are stored as empty strings when null; the
                // other values are passed as they are.
                command.Parameters.Add("@Context", this._context ?? string.Empty);
                command.Parameters.Add("@Content", this._content);
                command.Parameters.Add("@DataConnections", this._dataConnections);
                // Creation time is the local clock at save time, not the loaded _creationDate.
                command.Parameters.Add("@CreationDate", System.DateTime.Now);
                command.Parameters.Add("@Description", this._description ?? string.Empty);
                command.Parameters.Add("@Author", this._author);
                command.Parameters.Add("@Comment", this._comment ?? string.Empty);
                int rowsAffected = command.ExecuteNonQuery();
                // True only when exactly one row was inserted.
                return rowsAffected == 1;
            }
            catch (Exception e) {
                logger.Error("Exception thrown: {0}", e.ToString());
                // Every failure, including the concurrent modification check above, leaves as a
                // FieldPackException with this message and the first exception as inner exception.
                FieldPackException sve = new FieldPackException("FieldPack.store aborted", e);
                throw sve;
            }
        }

        private static string getContextClause(List<string> contextIds) {

            string whereClause = "context in (";

            for (int i = 0; i < contextIds.Count; i++)
            {
                whereClause += "@ContextId" + i.ToString();
                if (i < contextIds.Count - 1)
                {
                    whereClause += ", ";
                }
            }
            whereClause += ")";
            return whereClause;
        }

        /// <summary>
        /// Names must match those from getContextClause; null entries are sent as empty strings.
        /// </summary>
        private static void addContextParameters(SqlCommand command, List<string> contextIds) {
            for (int i = 0; i < contextIds.Count; i++)
            {
                command.Parameters.AddWithValue("@ContextId" + i.ToString(), contextIds[i] ?? string.Empty);
            }
        }

        /// <summary>
        /// GUIDs that have at least one row in any of the given contexts, each listed once.
        /// </summary>
        public static List<string> queryFieldPackNames(WFContext wfContext, List<string> contextIds) {

            // Uses the context transaction when one is open on the connection, like the other
            // queries.
            string s = "select distinct GUID from WSFieldPack where " + getContextClause(contextIds);

            List<string> res = new List<string>();
            try
            {
                using (SqlCommand command = new SqlCommand(s, wfContext.getConn()))
                {
                    if (wfContext.getTransaction() != null)
                    {
                        command.Transaction = wfContext.getTransaction();
                    }
                    addContextParameters(command, contextIds);
                    using (SqlDataReader myReader = command.ExecuteReader())
                    {
                        while (myReader.Read())
                        {
                            // Reads the first column as a string, so GUID must come back as text.
                            res.Add(myReader.GetString(0));
                        }
                    }
                }
                return res;
            }
            catch (Exception e) {
                logger.Error("Exception thrown: {0}", e.ToString());
                throw;
            }
        }

        /// <summary>
        /// Newest row for the id: highest major version, then highest minor within it; null when
        /// none.
        /// </summary>
        public static FieldPack queryLatestVersion(WFContext context, string id, List<string> contextIds) {
            string s = "select top 1 " + COLUMNS + " from WSFieldPack where GUID = @GUID AND " + getContextClause(contextIds) + " order by MajorVersion DESC,MinorVersion DESC " + " ";
            return queryOneObject(context, s, id, contextIds);
        }
        /// <summary>
        /// All rows of one major version, newest minor first; majorVersion is an int and is written
        /// straight into the SQL text.
        /// </summary>
        public static List<FieldPack> queryAllMinorVersions(WFContext context, string id, int majorVersion, List<string> contextIds) {
            string sqlQuery = "select " + COLUMNS +
                    " from WSFieldPack where GUID = @GUID AND MajorVersion = " + majorVersion + " AND " + getContextClause(contextIds) + " order by MinorVersion DESC " + " ";
            try {
                List<FieldPack> results = new List<FieldPack>();
                using (SqlCommand command = new SqlCommand(sqlQuery, context.getConn())) {
                    if (context.getTransaction() != null) {
                        command.Transaction = context.getTransaction();
                    }
                    command.Parameters.AddWithValue("@GUID", id ?? string.Empty);
                    addContextParameters(command, contextIds);
                    using (SqlDataReader myReader = command.ExecuteReader()) {
                        while (myReader.Read()) {
                            FieldPack fwobj = new FieldPack();
                            fwobj.loadAttributes(myReader);
                            results.Add(fwobj);
                        }
                    }
                }
                return results;
            }
            catch (Exception e) {
                logger.Error("FieldPack.query aborted " + e.ToString());
                throw;
            }
        }
        /// <summary>
        /// Newest minor version of each major version of the id, highest major first.
        /// </summary>
        public static List<FieldPack> queryAllMajorVersions(WFContext context, string id, List<string> contextIds) {
            string sqlQuery = "select distinct [GUID], [MajorVersion] " +
                    "from [WSFieldPack] where [GUID] = @GUID AND " + getContextClause(contextIds) + " " +
                    "order by [MajorVersion] DESC";
            try {
                List<GUIDVersionPair> foundVersions = new List<GUIDVersionPair>();
                using (SqlCommand command = new SqlCommand(sqlQuery, context.getConn()))
                {
                    if (context.getTransaction() != null)
                    {
                        command.Transaction = context.getTransaction();
                    }
                    command.Parameters.AddWithValue("@GUID", id ?? string.Empty);
                    addContextParameters(command, contextIds);
                    using (SqlDataReader myReader = command.ExecuteReader())
                    {
                        while (myReader.Read())
                        {
                            int ordinal = myReader.GetOrdinal("GUID");
                            String foundId = myReader.GetString(ordinal);
                            ordinal = myReader.GetOrdinal("MajorVersion");
                            int foundMajorVersion = myReader.GetInt32(ordinal);
                            foundVersions.Add(new GUIDVersionPair() {
                                GUID = foundId, version = foundMajorVersion
                            });
                        }
                    }
                }
                //Get the latest minor version for each major version
                List<FieldPack> result = new List<FieldPack>();
                // Pairs are gathered and the reader closed before these queries run, because a
                // connection allows only one open reader unless multiple active result sets are
                // enabled.
                foreach (GUIDVersionPair pair in foundVersions) {
                    result.Add(
                        queryLatestMinorVersion(context, pair.GUID, pair.version, contextIds)
                     );
                }
                return result;
            }
            catch (Exception e) {
                logger.Error("FieldPack.query aborted " + e.ToString());
                throw;
            }
        }
        /// <summary>
        /// Newest minor of one major version, or null; store uses this for its version check.
        /// </summary>
        public static FieldPack queryLatestMinorVersion(WFContext context, string id,
            int majorVersion, List<string> contextIds) {
            string sql = "select top 1 " + COLUMNS + " from WSFieldPack where GUID = @GUID AND MajorVersion = " + majorVersion + " AND "
                + getContextClause(contextIds) + " order by MinorVersion DESC " + " ";
            return queryOneObject(context, sql, id, contextIds);
        }
        /// <summary>
        /// Maps the first row of the result to a FieldPack and ignores any others; returns null
        /// when there is no row, and a null id is sent as an empty string.
        /// </summary>
        private static FieldPack queryOneObject(WFContext context, string sql, string id, List<string> contextIds) {
            try {
                using (SqlCommand command = new SqlCommand(sql, context.getConn()))
                {
                    if (context.getTransaction() != null)
                    {
                        command.Transaction = context.getTransaction();
                    }
                    command.Parameters.AddWithValue("@GUID", id ?? string.Empty);
                    addContextParameters(command, contextIds);
                    using (SqlDataReader myReader = command.ExecuteReader())
                    {
                        if (myReader.Read())
                        {
                            FieldPack fwobj = new FieldPack();
                            fwobj.loadAttributes(myReader);
                            return fwobj;
                        }
                        return null;
                    }
                }
            }
            catch (Exception e) {
                logger.Error("FieldPack.query aborted " + e.ToString());
                throw;
            }
        }

        public static int addFormReferences(WFContext context, String siteGUID, String formName, int version, String[] fieldPackReferenceIds) {
            try {
                StringBuilder sb = new StringBuilder();
                sb.Append("insert into WSFieldPackRef (SiteGUID, FormName, Version, FPId) VALUES");
                for (int i = 0; i < fieldPackReferenceIds.Length; i++) {
                    sb.Append("(@SiteGUID,@FormName,@Version,@FPId").Append(i.ToString()).Append("),");
                }
                string parameterizedSql = sb.ToString();
                parameterizedSql = parameterizedSql.TrimEnd(new char[] { ',' });
                SqlCommand command = new SqlCommand(parameterizedSql, context.getConn());
                // Assigned without a null check, like store.
                command.Transaction = context.getTransaction();
                command.Parameters.Add("@SiteGUID", siteGUID);
                command.Parameters.Add("@FormName", formName);
                command.Parameters.Add("@Version", version);
                for (int i = 0; i < fieldPackReferenceIds.Length; i++) {
                    command.Parameters.Add("@FPId" + i.ToString(), fieldPackReferenceIds[i]);
                }
                return command.ExecuteNonQuery();
            }
            catch (Exception e) {
                logger.Error("FieldPack.addFormReferences aborted " + e.ToString());
                throw;
            }
        }

        /// <summary>
        /// Forms that refer to this object's id and major version, through the value from
        /// getReferenceId.
        /// </summary>
        public List<FieldPackFormReference> getFormReferences(WFContext context) {

            string sql = "SELECT SiteGUID,FormName,Version FROM WSFieldPackRef WHERE FPId = @FPId";
            try {
                List<FieldPackFormReference> result = new List<FieldPackFormReference>();
                using (SqlCommand command = new SqlCommand(sql, context.getConn()))
                {
                    if (context.getTransaction() != null)
                    {
                        command.Transaction = context.getTransaction();
                    }
                    command.Parameters.AddWithValue("@FPId", getReferenceId());
                    using (SqlDataReader myReader = command.ExecuteReader())
                    {
                        int ordinal = 0;
                        while (myReader.Read())
                        {
                            FieldPackFormReference o = new FieldPackFormReference();
                            ordinal = myReader.GetOrdinal("SiteGUID");
                            o.siteGUID = myReader.GetString(ordinal);
                            ordinal = myReader.GetOrdinal("FormName");
                            o.formName = myReader.GetString(ordinal);
                            ordinal = myReader.GetOrdinal("Version");
                            o.version = myReader.GetInt32(ordinal);
                            result.Add(o);
                        }
                    }
                }
                return result;
            }
            catch (Exception e) {
                logger.Error("FieldPack.query aborted " + e.ToString());
                throw;
            }
        }
        /// <summary>
        /// Fills every field from the current reader row. Description and Comment become empty when
        /// NULL and a NULL CreationDate leaves the field unset, while NULL in Name, Author,
        /// Content, DataConnections or Context makes GetString throw, which is logged and rethrown.
        /// </summary>
        private void loadAttributes(SqlDataReader myReader) {
            int ordinal = 0;
            try {
                ordinal = myReader.GetOrdinal("GUID");
                this._id = myReader.GetString(ordinal);
                ordinal = myReader.GetOrdinal("Name");
                this.setName(myReader.GetString(ordinal));
                ordinal = myReader.GetOrdinal("MajorVersion");
                this._majorVersion = myReader.GetInt32(ordinal);
                ordinal = myReader.GetOrdinal("MinorVersion");
                this._minorVersion = myReader.GetInt32(ordinal);
                ordinal = myReader.GetOrdinal("Description");
                this.setDescription(
                    myReader.IsDBNull(ordinal) ? "" : myReader.GetString(ordinal));
                ordinal = myReader.GetOrdinal("Author");
                this._author = myReader.GetString(ordinal);
                ordinal = myReader.GetOrdinal("CreationDate");
                if (!myReader.IsDBNull(ordinal)) {
                    this._creationDate = myReader.GetDateTime(ordinal);
                }
                ordinal = myReader.GetOrdinal("Content");
                this._content = myReader.GetString(ordinal);
                ordinal = myReader.GetOrdinal("DataConnections");
                this._dataConnections = myReader.GetString(ordinal);
                ordinal = myReader.GetOrdinal("Context");
                this._context = myReader.GetString(ordinal);
                ordinal = myReader.GetOrdinal("Comment");
                this._comment = myReader.IsDBNull(ordinal) ? "" : myReader.GetString(ordinal);
            }
            catch (Exception e) {
                logger.Error("Exception thrown: {0}", e.ToString());
                throw;
            }
        }

        /// <summary>
        /// Holds one GUID and major version found by queryAllMajorVersions until the reader is
        /// closed.
        /// </summary>
        private class GUIDVersionPair {
            public string GUID;
            public int version;
        }
    }
    /// <summary>
    /// One row of WSFieldPackRef as returned by getFormReferences.
    /// </summary>
    public class FieldPackFormReference {
        public string siteGUID { get; set; }
        public string formName { get; set; }
        public int version { get; set; }
    }
}

using System;
using System.Collections;
using System.Data.SqlClient;
using System.Resources;
using System.Reflection;
using ZenteVex.SVCore;
using System.Data;

namespace ZenteVex.WorkFlow{
    /// <summary>
    /// Encapsulates WFDelegation object
    /// A WFDelegation defines the values to be delegated.
    /// </summary>
    public class WFDelegation
    {
        //Highest level Logger for the Class
        private static readonly SVLogger logger =
            SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());

        private static SVLogger trace_logger =
            SVLogManager.GetLogger("Trace."
                + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        private static SVLogger timer_logger =
            SVLogManager.GetLogger("Timer." +
                                    MethodBase.GetCurrentMethod().DeclaringType.ToString());

        private static ResourceManager rm = new ResourceManager("ZenteVex.WorkFlow.WorkFlowDef", Assembly.GetExecutingAssembly());

        private long _id = -1;
        private long _ordinal;
        private string _userKey = "";
        private DateTime _fromDate = DateTime.Today.ToUniversalTime();
        private DateTime _toDate = DateTime.Today.ToUniversalTime();
        private string _delegateLoginName = "";
        private string _delegateFullName = "";
        private string _delegateEmail = "";
        private bool _active = true;
        private int _type;
        private string _key;
        private string _value;

        public WFDelegation() {
        }

        private WFDelegation(long theId, long theOrdinal, string userKey, DateTime from, DateTime end, string delegateLoginName,
                   string delegateFullName, string delegateEmail, bool theActive, int theType, string theKey,
                   string theValue)
        {
            _id = theId;
            _ordinal = theOrdinal;
            _userKey = userKey;
            _fromDate = from;
            _toDate = end;
            _delegateLoginName = delegateLoginName;
            _delegateFullName = delegateFullName;
            _delegateEmail = delegateEmail;
            _active = theActive;
            _type = theType;
            _key = theKey;
            _value = theValue;
        }

        public WFDelegation(string userKey, DateTime from, DateTime end, string delegateLoginName,
            string delegateFullName, string delegateEmail, int theType, string theKey,string theValue)
        {
                _userKey = userKey;
                _fromDate = from;
                _toDate = end;
                _delegateLoginName = delegateLoginName;
                _delegateFullName = delegateFullName;
                _delegateEmail = delegateEmail;
                _active = true;
                _type = theType;
                _key = theKey;
                _value = theValue;
        }

        /// <summary>
        ///Returns the id of this delegation object
        /// </summary>
        public long getId() {
            return _id;
        }

        internal void setId(long id) {
            _id = id;
        }

        public long getOrdinal()
        {
            return this._ordinal;
        }

        public void setOrdinal(long ordinal)
        {
            this._ordinal = ordinal;
        }

        /// <summary>
        /// Sets the user login key for which this WFDelegation will apply
        /// </summary>
        public void setUserKey(string key) {
            _userKey = key;
        }

        /// <summary>
        /// Returns the userKey
        /// </summary>
        public string getUserKey() {
            return _userKey;
        }

        /// <summary>
        ///  Sets the from date
        /// </summary>
        public void setFromDate(DateTime date) {
            _fromDate = date;
        }

        /// <summary>
        ///  Returns the from date
        /// </summary>
        public DateTime getFromDate() {
            return _fromDate;
        }

        /// <summary>
        ///  Sets the to date
        /// </summary>
        public void setToDate(DateTime date) {
            _toDate = date;
        }

        /// <summary>
        ///  Returns the to date
        /// </summary>
        public DateTime getToDate() {
            return _toDate;
        }

        public void setDelegateLoginName(string key) {
            _delegateLoginName = key;
        }

        public string getDelegateLoginName() {
            return _delegateLoginName;
        }

        public void setDelegateFullName(string name) {
            _delegateFullName = name;
        }

        public string getDelegateFullName() {
            return _delegateFullName;
        }

        public void setDelegateEMail(string mail) {
            _delegateEmail = mail;
        }

        public string getDelegateEMail() {
            return _delegateEmail;
        }

        /// <summary>
        /// Returns true if the delegation is active.
        /// </summary>
        public bool getActive() {
            return _active;
        }

        /// <summary>
        /// Sets whether the delegation is active or not.
        /// </summary>
        public void setActive(bool a) {
            _active = a;
        }

        /// <summary>
        /// Returns the type.
        /// </summary>
        public int getType() {
            return _type;
        }

        /// <summary>
        /// Sets  the type
        /// </summary>
        public void setType(int theType) {
            _type = theType;
        }

        /// <summary>
        /// Returns the key
        /// </summary>
        public string getKey() {
            return _key;
        }

        /// <summary>
        ///Sets  the key
        /// </summary>
        public void setKey(string theKey) {
            _key = theKey;
        }

        /// <summary>
        /// Returns the value
        /// </summary>
        public string getValue() {
            return _value;
        }

        /// <summary>
        /// Sets  the theValue
        /// </summary>
        public void setValue(string theValue) {
            _value = theValue;
        }

        /*#####################################################
        # Create and Load WFDelegation objects from the       #
        # Database                                            #
        #####################################################*/
        public static WFDelegation hasDelegate(WFContext context, string key)
        {
            trace_logger.Entering();
            SqlCommand cmd = null;
            SqlConnection conn = null;
            DateTime rightNow = DateTime.Now.ToUniversalTime();
            const string SQLSELECT = "select * from WFDELEGATION " +
                "where lower(UserKey) = @UserKey AND Active <> 0  AND FromDate <= @FromDate AND EndDate >= @EndDate";

            conn = context.getConn();
            cmd = new SqlCommand(SQLSELECT, conn);

            cmd.Parameters.Add("@UserKey", key.ToLower());
            cmd.Parameters.Add("@FromDate", rightNow);
            cmd.Parameters.Add("@EndDate", rightNow);

            if (context.getTransaction() != null)
            {
                cmd.Transaction = context.getTransaction();
            }

            SqlDataReader reader = cmd.ExecuteReader();

            WFDelegation result = null;

            if (!reader.HasRows)
            {
                reader.Close();
            }
            else
            {
                reader.Read();
                result = CreateInstance(reader);
                reader.Close();
            }

            trace_logger.Exiting();
            return result;
        }

        private static WFDelegation CreateInstance(SqlDataReader theReader)
        {
            trace_logger.Entering();

            WFDelegation result = null;

            int ordinal;

            ordinal = theReader.GetOrdinal("ID");
            long Id = theReader.GetInt64(ordinal);

            ordinal = theReader.GetOrdinal("Ordinal");
            long theOrdinal = theReader.GetInt64(ordinal);

            ordinal = theReader.GetOrdinal("UserKey");
            string UserKey = theReader.GetString(ordinal);

            ordinal = theReader.GetOrdinal("FromDate");
            DateTime FromDate = theReader.GetDateTime(ordinal);

            ordinal = theReader.GetOrdinal("EndDate");
            DateTime EndDate = theReader.GetDateTime(ordinal);

            ordinal = theReader.GetOrdinal("DelegateLoginName");
            string DelegateLoginName = theReader.GetString(ordinal);

            ordinal = theReader.GetOrdinal("DelegateFullName");
            string DelegateFullName = theReader.GetString(ordinal);

            ordinal = theReader.GetOrdinal("DelegateEMail");
            string DelegateEMail = theReader.GetString(ordinal);

            ordinal = theReader.GetOrdinal("Active");
            int Active = theReader.GetInt32(ordinal);
            bool isActive = true;
            if (Active == 0)
            {
                isActive = false;
            }

            ordinal = theReader.GetOrdinal("Type");
            int type = theReader.GetInt32(ordinal);

            ordinal = theReader.GetOrdinal("K");
            string key = null;
            if (!theReader.IsDBNull(ordinal)) {
                key = theReader.GetString(ordinal);
            }

            ordinal = theReader.GetOrdinal("V");
            string value = null;
            if (!theReader.IsDBNull(ordinal)) {
                value = theReader.GetString(ordinal);
            }

            result = new WFDelegation(Id, theOrdinal, UserKey, FromDate, EndDate, DelegateLoginName, DelegateFullName,
                                    DelegateEMail, isActive, type, key, value);

            trace_logger.Exiting();

            return result;
        }

        public static WFDelegation[] GetDelegations(WFContext context, string key)
        {
            trace_logger.Entering();
            WFDelegation[] delegations = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            DateTime rightNow = DateTime.Now.ToUniversalTime();
            const string SQLSELECT =
                "select * from WFDELEGATION " +
                "where lower(UserKey) = @MyKey and Active <> 0  " +
                "AND FromDate <= @FromDate and EndDate >= @EndDate order by Ordinal";

            conn = context.getConn();
            cmd = new SqlCommand(SQLSELECT, conn);
            cmd.Parameters.Add("@MyKey", key.ToLower());
            cmd.Parameters.Add("@FromDate", rightNow);
            cmd.Parameters.Add("@EndDate", rightNow);

            if (context.getTransaction() != null)
            {
                cmd.Transaction = context.getTransaction();
            }

            SqlDataReader reader = cmd.ExecuteReader();

            if (!reader.HasRows)
            {

                reader.Close();
                delegations = new WFDelegation[0];
            }
            else
            {
                ArrayList results = new ArrayList();

                while (reader.Read())
                {
                    WFDelegation result = CreateInstance(reader);
                    results.Add(result);
                }

                reader.Close();
                delegations = (WFDelegation[])results.ToArray(typeof(WFDelegation));
            }

            trace_logger.Exiting();

            return delegations;
        }

        private static WFDelegation[] GetCurrentAndFutureDelegationsCommon(WFContext context, string theExpression, Hashtable theArguments)
        {
            trace_logger.Entering();

            WFDelegation[] delegations = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;

            DateTime rightNow = DateTime.Now.ToUniversalTime();

            string query = theExpression;

            conn = context.getConn();
            cmd = new SqlCommand(query, conn);

            // set the hashtable arguments
            if ((theArguments != null) && (theArguments.Count > 0)) {
                foreach (String key in theArguments.Keys) {
                    if (logger.IsDebugEnabled) {
                        logger.Debug("Parameter name: {0}", key);
                        logger.Debug("Parameter value: {0}", theArguments[key]);
                    }
                    cmd.Parameters.Add(key, theArguments[key]);
                }
            }

            if (context.getTransaction() != null)
            {
                cmd.Transaction = context.getTransaction();
            }

            SqlDataReader reader = cmd.ExecuteReader();

            if (!reader.HasRows)
            {
                reader.Close();
                delegations = new WFDelegation[0];
            }
            else
            {
                ArrayList results = new ArrayList();

                while (reader.Read())
                {
                    WFDelegation result = CreateInstance(reader);
                    results.Add(result);
                }

                reader.Close();
                delegations = (WFDelegation[])results.ToArray(typeof(WFDelegation));
            }

            trace_logger.Exiting();

            return delegations;
        }

        public static WFDelegation[] GetCurrentAndFutureDelegations(WFContext context)
        {
            trace_logger.Entering();

            DateTime rightNow = DateTime.Now.ToUniversalTime();

            string query = "select * from WFDELEGATION where Active <> 0  AND EndDate >= @EndDate order by Ordinal";
            Hashtable parameters = new Hashtable();
            parameters["@EndDate"] = rightNow;

            WFDelegation[] result = GetCurrentAndFutureDelegationsCommon(context, query, parameters);

            trace_logger.Exiting();

            return result;
        }

        public static WFDelegation[] GetCurrentAndFutureDelegations(WFContext context, string key)
        {
            trace_logger.Entering();

            DateTime rightNow = DateTime.Now.ToUniversalTime();

            string query = "select * from WFDELEGATION where lower(UserKey) = @MyKey and Active <> 0  AND EndDate >= @EndDate order by Ordinal";
            Hashtable parameters = new Hashtable();
            parameters["@MyKey"] = key.ToLower();
            parameters["@EndDate"] = rightNow;

            WFDelegation[] result = GetCurrentAndFutureDelegationsCommon(context, query, parameters);

            trace_logger.Exiting();

            return result;
        }

        private static WFDelegation[] QueryWithExpression(WFContext context, string theExpression, Hashtable theArguments)
        {
            trace_logger.Entering();

            WFDelegation[] delegations = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;

            const string QUERY = "select * from WFDELEGATION ";

            string query = QUERY + theExpression;

            // Open a connection for processsing
            conn = context.getConn();
            cmd = new SqlCommand(query, conn);

            // set the hashtable arguments
            if ((theArguments != null) && (theArguments.Count > 0)) {
                foreach (String key in theArguments.Keys) {
                    if (logger.IsDebugEnabled) {
                        logger.Debug("Parameter name: {0}", key);
                        logger.Debug("Parameter value: {0}", theArguments[key]);
                    }
                    cmd.Parameters.Add(key, theArguments[key]);
                }
            }

            if (context.getTransaction() != null)
            {
                cmd.Transaction = context.getTransaction();
            }

            SqlDataReader reader = cmd.ExecuteReader();

            if (!reader.HasRows)
            {
                reader.Close();
                delegations = new WFDelegation[0];
            }
            else
            {
                ArrayList results = new ArrayList();

                while (reader.Read())
                {
                    WFDelegation result = CreateInstance(reader);
                    results.Add(result);
                }

                reader.Close();
                delegations = (WFDelegation[])results.ToArray(typeof(WFDelegation));
            }

            trace_logger.Exiting();

            return delegations;
        }

        public static WFDelegation[] Query(WFContext context, string key)
        {
            trace_logger.Entering();

            string queryPart = "where Active <> 0 and Userkey = @MyKey";
            Hashtable parameters = new Hashtable();
            parameters["@MyKey"] = key.ToLower();

            WFDelegation[] result = QueryWithExpression(context, queryPart, parameters);

            trace_logger.Exiting();

            return result;
        }

        public static WFDelegation[] Query(WFContext context)
        {
            trace_logger.Entering();

            string queryPart = "where Active <> 0";
            WFDelegation[] result = QueryWithExpression(context, queryPart, null);

            trace_logger.Exiting();

            return result;
        }

        public static WFDelegation fetch(WFContext context, long theId)
        {
            trace_logger.Entering();

            string queryPart = "where ID = " + theId;
            WFDelegation[] delegations = QueryWithExpression(context, queryPart, null);

            WFDelegation result = (delegations != null && delegations.Length > 0) ? delegations[0] : null;

            trace_logger.Exiting();

            return result;
        }

        /*#####################################################
        # Insert or update a WFDelegation in                  #
        # the DataBase                                        #
        #####################################################*/
        public void store(WFContext context)
        {
            trace_logger.Entering();

            InsertOrUpdate(context, false);

            trace_logger.Exiting();
        }

        public void Update(WFContext context)
        {
            trace_logger.Entering();

            InsertOrUpdate(context, true);

            trace_logger.Exiting();
        }

        private void InsertOrUpdate(WFContext context, bool update)
        {
            trace_logger.Entering();

            try
            {

                SqlCommand cmd = null;
                SqlConnection conn = context.getConn();

                string SQLSTATEMENT;
                if (update)
                {
                    SQLSTATEMENT = "update WFDELEGATION set " +
                                "FromDate = @FromDate, EndDate = @ToDate, DelegateLoginName = @DelegateLoginName, " +
                                " DelegateFullName = @DelegateFullName, DelegateEMail = @delegateEMail, Active = @Active, Type = @Type, K = @K, V = @V, Ordinal = @Ordinal where ID = '" + _id + "'";
                }
                else
                {
                    SQLSTATEMENT = "insert into WFDELEGATION (UserKey, FromDate, EndDate, " +
                        "DelegateLoginName, DelegateFullName, DelegateEMail, Active, Type, K, V) " +
                        " VALUES( @UserKey, @FromDate, @ToDate, " +
                        "@DelegateLoginName, @DelegateFullName, @DelegateEMail, @Active, @Type, @K, @V) ";
                }

                if (logger.IsDebugEnabled) {
                    logger.Debug("SQL Statement: {0}", SQLSTATEMENT);
                }

                cmd = new SqlCommand(SQLSTATEMENT, conn);
                cmd.Transaction = context.getTransaction();
                cmd.Parameters.Add("@UserKey", _userKey);
                cmd.Parameters.Add("@FromDate", _fromDate);
                cmd.Parameters.Add("@ToDate", _toDate);
                cmd.Parameters.Add("@DelegateLoginName", _delegateLoginName);
                cmd.Parameters.Add("@DelegateFullName", _delegateFullName);
                cmd.Parameters.Add("@DelegateEMail", _delegateEmail);
                cmd.Parameters.Add("@Active", _active);
                cmd.Parameters.Add("@Type", _type);
                cmd.Parameters.Add("@Ordinal", _ordinal);
                if (_key != null) {
                    cmd.Parameters.Add("@K", _key);
                } else {
                    cmd.Parameters.Add("@K", DBNull.Value);
                }
                if (_value != null) {
                    cmd.Parameters.Add("@V", _value);
                } else {
                    cmd.Parameters.Add("@V", DBNull.Value);
                }

                cmd.ExecuteNonQuery();

                if (!update)
                {
                    // Get the ID from the delegation that we just inserted
                    long id = 0;
                    cmd.CommandText = "select scope_identity() as id";
                    Object NEW_ID_VALUE = cmd.ExecuteScalar();

                    // fall back to @@IDENTITY when scope_identity() returns null
                    if (NEW_ID_VALUE == DBNull.Value)
                    {
                        cmd.CommandText = "select @@IDENTITY";
                        NEW_ID_VALUE = cmd.ExecuteScalar();

                        if (NEW_ID_VALUE == DBNull.Value) {
                            throw new Exception(rm.GetString("Common.ScopeIdentityError"));
                        }
                    }

                    // store new ID for return value
                    id = (long)(decimal)NEW_ID_VALUE;
                    setId(id);

                    cmd.CommandText = "update WFDelegation set Ordinal = " + id.ToString() + " where id = " + id.ToString();

                    cmd.ExecuteNonQuery();
                    this.setOrdinal(id);
                }

            }
            catch (Exception ex)
            {
                logger.Error("Exception thrown: {0}", ex.ToString());
                throw ex;
            }
            trace_logger.Exiting();
        }
    }
}

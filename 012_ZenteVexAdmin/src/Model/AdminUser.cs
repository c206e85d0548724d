/*
 * Holds an administrator's login name, creation date and last login date as read-only values. It
 * can load one from the SVAdminUser table by login name, using the connection a workflow context
 * supplies.
 */
using System;
using System.Data.SqlClient;
using ZenteVex.WorkFlow;

namespace ZenteVex.Admin.Model
{
    public class AdminUser
    {
        private string loginName;
        private DateTime creationDate;
        private DateTime lastLoginDate;

        public AdminUser(string theLoginName, DateTime theCreationDate, DateTime theLastLoginDate)
        {
            loginName = theLoginName;
            creationDate = theCreationDate;
            lastLoginDate = theLastLoginDate;
        }

        public string LoginName
        {
            get { return loginName; }
        }

        public DateTime CreationDate
        {
            get { return creationDate; }
        }

        public DateTime LastLoginDate
        {
            get { return lastLoginDate; }
        }

        /// <summary>
        /// Matches regardless of case by lowering both the column and the argument. It reads only
        /// the first row when several match and returns null when none do. The result keeps the
        /// caller's spelling of the name, not the stored one.
        /// </summary>
        public static AdminUser Find(WFContext theContext, string theLoginName)
        {
            AdminUser theAdminUser = null;
            SqlConnection theConnection = theContext.getConn();
            string command = "select * from SVAdminUser where lower(LoginName) = @LoginName";
            SqlCommand cmd = new SqlCommand(command, theConnection);
            cmd.Parameters.Add("@LoginName", theLoginName.ToLower());
            SqlDataReader dataReader = cmd.ExecuteReader();

            if (dataReader.HasRows)
            {
                dataReader.Read();
                int ordinal = dataReader.GetOrdinal("CreationDate");
                DateTime creationDate = dataReader.GetDateTime(ordinal);
                ordinal = dataReader.GetOrdinal("LastLoginDate");
                // A NULL LastLoginDate column becomes DateTime.MinValue.
                DateTime lastLoginDate = DateTime.MinValue;
                if (!dataReader.IsDBNull(ordinal))
                {
                    lastLoginDate = dataReader.GetDateTime(ordinal);
                }
                theAdminUser = new AdminUser(theLoginName, creationDate, lastLoginDate);
            }

            dataReader.Close();

            return theAdminUser;
        }
    }
}

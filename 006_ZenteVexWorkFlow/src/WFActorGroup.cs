/*
 * Reads and writes rows of the WFACTORGROUP table, each row linking a process definition id and
 * group name to a role name and actor login. An instance is built from values and inserted with
 * store, or built by query from the rows its filter matches. Every command runs on the connection
 * and transaction the WFContext supplies, so one caller can insert, read and delete within the
 * same transaction.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections;
using System.Reflection;

using ZenteVex.SVCore;


namespace ZenteVex.WorkFlow {

	public class WFActorGroup  {

		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger("Timer."+ MethodBase.GetCurrentMethod().DeclaringType.ToString());

		private string _groupName = "";

		private string _roleName = ""; 

		private string _actorLogin = "";

		/// <summary>
		/// Stays -1 only when the parameterless constructor is used, since the other constructor
		/// always overwrites it.
		/// </summary>
		private long _processDefId = -1;

		
	
		#region Properties	
		public string GroupName {
			get { return _groupName; }
		}
		public string RoleName {
			get { return _roleName; }
		}
		public string ActorLogin {
			get { return _actorLogin; }
		}

		public long ProcDefId {
			get { return _processDefId; }
		}

		#endregion

		public WFActorGroup() {
		}

		public WFActorGroup(long procDefId, string groupName, string roleName, string actorLogin) {
			_groupName=	groupName;
			_roleName=	roleName;
			_actorLogin=	actorLogin;
			_processDefId = procDefId;
		}

		/// <summary>
		/// Inserts this object's four values as one new row; the connection is neither opened nor
		/// closed here, so the context must hand out a usable one.
		/// </summary>
		public void store(WFContext context) {

			SqlCommand cmd = null;
			SqlConnection connection = context.getConn();
			
			String sql = "insert into WFACTORGROUP (ProcessDefId, GroupName, RoleName, ActorLogin )  " +
				"VALUES( @ProcessDefId, @GroupName, @RoleName, @ActorLogin) ";
			cmd = new SqlCommand(sql, connection);
			// Enlisting in the context's transaction lets the insert commit or roll back with the
			// caller's other work.
			cmd.Transaction = context.getTransaction();

			cmd.Parameters.Add("@ProcessDefId", _processDefId);
			cmd.Parameters.Add("@GroupName", _groupName);
			cmd.Parameters.Add("@RoleName", _roleName);
			cmd.Parameters.Add("@ActorLogin", _actorLogin);
			cmd.ExecuteNonQuery();
			

		}

		public static WFActorGroup[] queryByProcessIdAndGroupName (WFContext context, long id, string groupName) {
			// A null group name becomes an empty one, and each single quote is doubled, so a name
			// like O'Hara becomes 'O''Hara' inside the literal.
			string exp = "ProcessDefId=" + id.ToString() + " AND GroupName='" + (groupName ?? "").Replace("'", "''") + "'" ;
			return query (context, exp);
		}
		
		public static WFActorGroup[] queryByProcessId (WFContext context, long id) {
			string exp = "ProcessDefId=" + id.ToString();
			return query (context, exp);
		}

		/// <summary>
		/// The exp text is pasted into the WHERE clause inside parentheses, so it must be a
		/// complete SQL condition on WFACTORGROUP columns.
		/// </summary>
		public static WFActorGroup[] query (WFContext context, string exp) {
			trace_logger.Entering();			

			WFActorGroup wfActorGroup = null;
			ArrayList wfActorGroupList = new ArrayList();
	    
			//Create SQL String
			string sql = "select * from WFACTORGROUP where (" + exp + ")";

			SqlConnection connection = context.getConn();

			//Create the command object
			SqlCommand cmd = new SqlCommand(sql,connection);
			cmd.Transaction = context.getTransaction();


			//Get a cursor
			SqlDataReader dr = cmd.ExecuteReader();

			try {
				// With no matching rows the loop is skipped and an empty array, not null, is
				// returned.
				if (dr.HasRows) {
					while (dr.Read()) {
            					int indexCol0 = 0;
						indexCol0 = dr.GetOrdinal("ProcessDefId");
						// GetInt64 and GetString throw if a column holds NULL or a type other than
						// bigint or string.
						long processDefId = dr.GetInt64(indexCol0);

						indexCol0 = dr.GetOrdinal("GroupName");
						string groupName = dr.GetString(indexCol0);
					
						indexCol0 = dr.GetOrdinal("RoleName");
						string roleName = dr.GetString(indexCol0);
					
						indexCol0 = dr.GetOrdinal("ActorLogin");
						string actorLogin = dr.GetString(indexCol0);

						wfActorGroup = new WFActorGroup (
							processDefId,
							groupName,
							roleName,
							actorLogin
							);
           
						wfActorGroupList.Add(wfActorGroup);
          
					}

				} 
			} finally {
				// The reader is closed even when reading a row throws.
				dr.Close();
			}

			//Return the list
			trace_logger.Exiting();
			return wfActorGroupList.ToArray(typeof(WFActorGroup)) as WFActorGroup[];
		
		}
		
		public static void deleteByProcessIdAndGroupName (WFContext context, long id, string groupName) {

			// The id is inlined as a number while the group name goes in as a parameter.
			string sql = "delete from WFActorGroup where ProcessDefId = " + id.ToString() + " and GroupName = @GroupName";
			SqlConnection conn = context.getConn();
			SqlCommand cmd = new SqlCommand (sql, conn);
			cmd.Parameters.Add("@GroupName", groupName);
			cmd.Transaction = context.getTransaction();
			cmd.ExecuteNonQuery();


		}

	}
}

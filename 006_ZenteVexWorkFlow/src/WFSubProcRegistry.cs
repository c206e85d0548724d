namespace ZenteVex.WorkFlow
{
	using System;
	using System.Data;
	using System.Data.SqlClient;
	using System.Data.SqlTypes;
	using System.Resources;
	using System.Collections;


	/// <summary>
	/// WFSubProcRegistry.
	/// 
	/// This class represents the registry that keeps track of sub processes and has some 
	/// info about those.
	/// 
	///  TABLE: WFSUBPROCREG 
	///
	///  CREATE TABLE [dbo].[WFSUBPROCREG] (
	///	[ID] [bigint] IDENTITY (1, 1) NOT NULL ,
	///	[SubProcessId] [bigint] NOT NULL ,  
	///	[NodeTag] [int] NOT NULL ,
	///	[ProcessId] [bigint] NOT NULL ,
	///	[ReturnValue] [nvarchar] (512) NULL ,
	///	[CreationDate] [datetime] NOT NULL ,
	///	[CompleteDate] [datetime] NULL ,
	///	[Status] [int] NOT NULL DEFAULT (0)
	///	) ON [PRIMARY]
	///	GO
	///
    ///	ALTER TABLE [dbo].[WFSUBPROCREG] WITH NOCHECK ADD CONSTRAINT
    ///	[PK_WFSubProcReg] PRIMARY KEY  NONCLUSTERED
    /// 	(
	///		[ID]
	///	)  ON [PRIMARY] 
	///
	///	CREATE  INDEX [WFSubProcReg_Index2] ON [dbo].[WFSUBPROCREG]([ProcessId], [Status]) ON [PRIMARY]
     ///
	/// </summary>
	public class WFSubProcRegistry
	{
		#region Instance Variables

		private long _processId;
		private long _subProcessId;
		private int _syncNodeTag;
		private DateTime _creationDate;
		private DateTime _completeDate;
		private int _status;
		private string _returned = "";
		private bool _dirty = true;
		private long _id = -1;

		#endregion Instance Variables

		#region Constructor

		/// <summary>
		/// Default constructor.
		/// 
		/// This constructor creates an emptu WFSubProcRegistry object. Use this object
		/// only if you plan to load this object from the database.
		/// </summary>
		public WFSubProcRegistry() 
		{
		}

		/// <summary>
		/// This constructor creates a new WFSubProcRegistry object with the specified attributes
		/// </summary>
		/// <param name="theProcessId">Id of the process that has the sync</param>
		/// <param name="theSubProcessId">Id of the subprocess</param>
		/// <param name="theNodeTag">The value of the node Tag in the process definition where the sync point is</param>
		public WFSubProcRegistry( long theProcessId, long theSubProcessId, int theNodeTag ) 
		{
			_processId = theProcessId;
			_subProcessId = theSubProcessId;
			_syncNodeTag = theNodeTag;
 			// The creation time is kept in UTC, matching the UTC dates that setCreationDate and
 			// setCompleteDate expect.
 			_creationDate = System.DateTime.Now.ToUniversalTime();
			_dirty = true;
		}

		public WFSubProcRegistry( long theProcessId, long theSubProcessId ) 
		{
			_processId = theProcessId;
			_subProcessId = theSubProcessId;
			// A tag of 0 marks a registry entry with no sync node in the process definition.
			_syncNodeTag = 0;
 			_creationDate = System.DateTime.Now.ToUniversalTime();
			_dirty = true;
		}
		#endregion Constructor

		#region Private/Protected Methods

		/// <summary>
		/// This loads the attribute from the recordset
		/// </summary>
		/// <param name="myReader">This is a Sql data reader</param>
		private void loadAttributes(SqlDataReader myReader)
		{
		    	int ordinal=0;

			// Each column is looked up by name, so the select must return the WFSUBPROCREG column
			// names unchanged.
			ordinal = myReader.GetOrdinal("ID");
			setId(myReader.GetInt64(ordinal));
			
			ordinal = myReader.GetOrdinal("SubProcessId");
			setSubProcessId(myReader.GetInt64(ordinal));
			
			ordinal = myReader.GetOrdinal("SubProcessId");
			setSubProcessId(myReader.GetInt64(ordinal));
			
			ordinal = myReader.GetOrdinal("ProcessId");
			setProcessId(myReader.GetInt64(ordinal));
			
			ordinal = myReader.GetOrdinal("NodeTag");
			setSyncNode(myReader.GetInt32(ordinal));
			
			ordinal = myReader.GetOrdinal("Status");
			setStatus(myReader.GetInt32(ordinal));
			
			ordinal = myReader.GetOrdinal("CreationDate");
			setCreationDate(myReader.GetDateTime(ordinal));
			
			ordinal = myReader.GetOrdinal("CreationDate");
			setCreationDate(myReader.GetDateTime(ordinal));
			
			// CompleteDate is nullable in the table; when it is NULL the field keeps
			// DateTime.MinValue, which store writes back as NULL.
			ordinal = myReader.GetOrdinal("CompleteDate");
			if (!myReader.IsDBNull(ordinal))
			{
			setCompleteDate(myReader.GetDateTime(ordinal));
			}

			ordinal = myReader.GetOrdinal("ReturnValue");
			if (!myReader.IsDBNull(ordinal))
			{
			_returned = myReader.GetString(ordinal);
			}
		}

		#endregion

		#region Operations

		/// <summary>
		/// This gets the ID for this object
		/// </summary>
		/// <returns>An Id for this object</returns>
		public long getId()
		{
			return _id;
		}

		/// <summary>
		/// This sets the id for this object
		/// </summary>
		/// <param name="id"></param>
		public void setId(long id)
		{
			_id=id;		
		}

		/// <summary>
		/// This sets the dirty flag (indicates that the object's attributes have changed)
		/// </summary>
		/// <param name="flag">dirty flag status</param>
		public void setDirty(bool flag) 
		{
			_dirty = flag;
		}

		/// <summary>
		/// This returns the dirty flag
		/// </summary>
		/// <returns>returns the current status for the dirty flag</returns>
		public bool isDirty() 
		{
			return _dirty;
		}

		/// <summary>
		/// This sets the sub process id
		/// </summary>
		/// <param name="id">Sub Process Id</param>
		public void setSubProcessId(long id)
		{
			_subProcessId = id;
			_dirty = true;
		}

		/// <summary>
		/// This returns the sub process id
		/// </summary>
		/// <returns>Returns the sub process id</returns>
		public long getSubProcessId()
		{
			return _subProcessId;
		}

		/// <summary>
		/// This sets the process id for this registry
		/// </summary>
		/// <param name="id"></param>
		public void setProcessId(long id)
		{
			_processId=id;		
			_dirty = true;
		}

		/// <summary>
		/// This returns the process id for this registry
		/// </summary>
		/// <returns></returns>
		public long getProcessId()
		{
			return _processId;
		}

		/// <summary>
		/// This sets the synchnode
		/// </summary>
		/// <param name="nodeTag">The node tag where the sync point is</param>
		public void setSyncNode(int nodeTag)
		{
			_syncNodeTag = nodeTag;
			_dirty = true;
		}

		/// <summary>
		/// This gets the synchnode
		/// </summary>
		/// <returns>Returns the node tag where the sync point is</returns>
		public int getSyncNode()
		{
			return _syncNodeTag;
			
		}

		/// <summary>
		/// This sets the creation date for this registry
		/// </summary>
		/// <param name="date">A UTC date time</param>
		public void setCreationDate(DateTime date)
		{
			_creationDate = date;
			_dirty = true;
		}

		/// <summary>
		/// This sets the complete date for this registry
		/// </summary>
		/// <param name="date">A UTC date time</param>
		public void setCompleteDate(DateTime date)
		{
			_completeDate = date;
			_dirty = true;
		}

		/// <summary>
		/// This sets the status of this registry
		/// </summary>
		/// <param name="status"></param>
		public void setStatus(int status)
		{
			_status=status;		
			_dirty = true;
		}

		/// <summary>
		/// This returns the status of this registry
		/// </summary>
		/// <returns></returns>
		public int getStatus()
		{
			return _status;
		}

		/// <summary>
		/// This queries the WFSUBPROCREG recordset and returns an array that contains all the matches (criteria is based on input)
		/// </summary>
		/// <param name="context">The context class that store's the DB reference and handles the connection</param>
		/// <param name="exp">The SQL expression you are looking for or (if null) then it will return ALL records</param>
		/// <returns>An array containing all the matching WFSubProcRegistry objects</returns>
		public static WFSubProcRegistry[] query( WFContext context, string exp)
		{
			ArrayList matches = new ArrayList();
			SqlDataReader myReader = null;
			SqlCommand myCommand = null;
			SqlConnection myConnection = null;
			string sql = "select * from WFSUBPROCREG ";

			// The expression is pasted into the where clause as raw SQL, so callers must build it
			// themselves; a null or empty value returns every row.
			if (exp!=null && exp.Length>0) 
			{
				sql=sql+" where ("+exp+")";
			}

			myConnection = context.getConn();
			myCommand = new SqlCommand(sql, myConnection);
			// The command joins the context's transaction when there is one, so it sees rows that
			// transaction has not yet committed.
			if (context.getTransaction()!=null) 
			{
				myCommand.Transaction = context.getTransaction();
			}

			try 
			{
				myReader = myCommand.ExecuteReader();
				while( myReader.Read() )
				{
					WFSubProcRegistry newObj = new WFSubProcRegistry();
					newObj.loadAttributes(myReader);
					matches.Add(newObj);
				}

				// An empty result gives an empty array, never null.
				return matches.ToArray( typeof(WFSubProcRegistry) ) as WFSubProcRegistry[];
			}
			catch( Exception e )
			{
				throw e;
			}
			finally
			{
				if( myReader != null )
				{
					myReader.Close();
				}
			}
		}

		/// <summary>This stores this WFSubProcRegistry to the database</summary>
		/// <param name="context">The system's current context</param>
		public void store( WFContext context )
		{
			SqlCommand myCommand = null;
			SqlConnection myConnection = context.getConn();
			string sql = null;

			// An id of -1 means the row was never stored, so it is inserted; any other id updates
			// the existing row.
			if (_id==-1)
			{
				// New - add to db
				sql = "insert into WFSUBPROCREG (SubProcessId, NodeTag , ProcessId, ReturnValue, CreationDate, CompleteDate, Status) " + 
					" VALUES( @SubProcessId, @NodeTag, @ProcessId, @ReturnValue, @CreationDate, @CompleteDate, @Status) ";
			}
			else
			{
				// Update
				sql = "update WFSUBPROCREG set Status = @Status,CompleteDate =@CompleteDate,ReturnValue=@ReturnValue " +
					" where Id =" + getId().ToString();
			}

			myCommand = new SqlCommand( sql, myConnection );
			
			myCommand.Transaction = context.getTransaction();

			// A DateTime never set has year 1, which SQL Server's datetime type cannot hold, so
			// such a date is sent as NULL instead.
			if (_completeDate.Year > 1)
			{
				myCommand.Parameters.Add( "@CompleteDate", _completeDate );
			}
			else
			{
				myCommand.Parameters.Add( "@CompleteDate", System.Data.SqlTypes.SqlDateTime.Null );
			}		
					
			// Parameters the update does not use are still added; SQL Server ignores the extra
			// ones.
			myCommand.Parameters.Add( "@SubProcessId", _subProcessId );
			myCommand.Parameters.Add( "@NodeTag", _syncNodeTag );
			myCommand.Parameters.Add("@Status",_status);
			myCommand.Parameters.Add("@ProcessId",_processId);
			myCommand.Parameters.Add( "@CreationDate",_creationDate );
			myCommand.Parameters.Add( "@ReturnValue", _returned );

			int rowcount = myCommand.ExecuteNonQuery();
			// No affected row means the insert failed or no row has this id, and the message says
			// which.
			if( rowcount < 1 )
			{
				if( getId() == -1 )
				{
					throw new WFException( rm.GetString("WFSubProcReg.CouldNotInsertRow") );
				}

				// Means we tried to update
				throw new WFException( rm.GetString("WFSubProcReg.CouldNotUpdateRow") );
			}
			if( getId() == -1 )
			{
				// Need to find out the ID that was automatically generated
				long newAutoId = 0;

				// The identity query reuses the same command, connection and transaction so
				// scope_identity can see the insert that just ran. If it yields NULL, @@IDENTITY
				// is tried, which can also pick up identities made by triggers.
				myCommand.CommandText = "select scope_identity() as id";
				object val = myCommand.ExecuteScalar();
				if( val == System.DBNull.Value )
				{
					myCommand.CommandText = "select @@IDENTITY";
					val = myCommand.ExecuteScalar();
					if( val == System.DBNull.Value )
					{
						throw new Exception( rm.GetString( "Common.ScopeIdentityError" ) );
					}
				}

				// The identity comes back as a decimal, so it is unboxed as decimal before
				// narrowing to long; a direct cast to long would throw.
				newAutoId = (long)((decimal)val);
				setId( newAutoId );
			}

			// Clearing the dirty flag comes last, so a failed store leaves the object marked as
			// changed.
			setDirty( false );
			
		}

		#endregion Operations

		#region Static Members

		private static System.Resources.ResourceManager rm = new System.Resources.ResourceManager( "ZenteVex.WorkFlow.WorkFlowDef", System.Reflection.Assembly.GetExecutingAssembly() );

		#endregion Static Members

	}
}

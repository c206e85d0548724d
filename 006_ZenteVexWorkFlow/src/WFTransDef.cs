namespace ZenteVex.WorkFlow
{
	using System;
	using System.Data;
	using System.Resources;
	using System.Collections;
	using System.Data.SqlClient;
	using System.Reflection;
	using System.Data.SqlTypes;
	using ZenteVex.SVCore;

  /// <summary>This defines the path between activities</summary>
public class WFTransDef {

 

       /// <summary>
	/// This stores the tag for the From activity (this is its plugin id naming)
	/// </summary>
	private int _fromTag;

        /// <summary>
	/// This stores the tag for the To activity (this is its plugin id naming)
	/// </summary>
	private int _toTag;

        /// <summary>
	/// This stores the ID for this transition. When you create this object
	/// the ID is invalid (is -1) and when you store() it, then it will get 
	/// the value from the DB.
	/// </summary>
	private long _id;

        /// <summary>
	/// This stores the (optional) name of the transition.
	/// </summary>
	private string _name;
	
        /// <summary>
	/// This stores the (optional) condition that must be valid for this transition to happen.
	/// </summary>
	private string _condition;

        /// <summary>
	/// This stores the process id associated with this transition.
	/// </summary>
	private long _procDefId;

        /// <summary>
        /// This is my SVLogger object
       /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType.ToString() );

        /// <summary>
        /// This is my System.Resources.ResourceManager
        /// </summary>
        private static System.Resources.ResourceManager rm = new System.Resources.ResourceManager(
                                                                                           "ZenteVex.WorkFlow.WorkFlowDef", 
                                                                                            System.Reflection.Assembly.GetExecutingAssembly());

        /// <summary>
        /// This is my default constructor: it is not very useful since it does nothing much... Required by xml 
        /// serializer
        /// </summary>
        public WFTransDef() 
        {

                // An id of -1 tells store to insert; the id is then filled from the database.
                _id = -1;
                _procDefId = -1;
                _name = "";
                _condition = "";
        }

	/// <summary>This stores this entity to disk</summary>
	/// <param name="context">The system's current context</param>
	public void store( WFContext context )
	{
		SqlCommand myCommand = null;
		SqlConnection myConnection = null;
		string sql = "insert into WFTRANSDEF (Name, PROCID, FromTag, ToTag, Condition ) " + 
			" VALUES( @Name, @PROCID, @FromTag, @ToTag, @Condition ) ";
		
		// PROCID is left out of the update, so a stored transition cannot be moved to another
		// process definition.
		string sqlup = "update WFTRANSDEF Set Name = @Name, FromTag = @FromTag, " +
			" ToTag = @ToTag, Condition = @Condition Where ID=" + getId().ToString();

		myConnection = context.getConn();

		if( getId() == -1 )
		{
			myCommand = new SqlCommand( sql, myConnection );
		}
		else
		{
			myCommand = new SqlCommand( sqlup, myConnection );
		}

		myCommand.Transaction = context.getTransaction();

		// The check skips building the debug lines when debug logging is off.
		if( logger.IsDebugEnabled )
		{
			logger.Debug( "About to store a WFTransDef:" );
			logger.Debug( "Name: {0}", _name );
			logger.Debug( "From Tag: {0}", _fromTag );
			logger.Debug( "Process Definition ID: {0}", _procDefId );
			logger.Debug( "To Tag: {0}", _toTag );
			logger.Debug( "Condition: {0}", _condition );
		}

		myCommand.Parameters.Add( "@Name",_name );
		myCommand.Parameters.Add("@FromTag", _fromTag);
		myCommand.Parameters.Add("@PROCID", _procDefId);
		myCommand.Parameters.Add("@ToTag", _toTag);
		myCommand.Parameters.Add("@Condition", _condition);
		
		
		
		// The affected row count is not checked here, so an update that matches no row passes
		// silently.
		myCommand.ExecuteNonQuery();
		
		if( getId() == -1 )
		{
			// Need to find out the ID that was automatically generated
			long newAutoId = 0;

			// The id is read through the same command so it stays on the connection and
			// transaction of the insert. @@IDENTITY is the fallback when scope_identity is NULL.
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

			// SQL Server returns the identity as a decimal, so it must be unboxed as decimal
			// before narrowing to long.
			newAutoId = (long)((decimal)val);
			setId( newAutoId );
		}
	}

	/// <summary>Finds the WFTransDef entities based on a query</summary>
	/// <param name="context">The system's current context</param>
	/// <param name="exp">The query (SQL expression)</param>
	public static object[] query( WFContext context, string exp )
	{
		SqlConnection myConnection = context.getConn();
		ArrayList trans = new ArrayList();
		// Here the whole SQL statement comes from the caller, not just a where clause, and it must
		// return the columns that loadAttributes reads.
		SqlCommand myCommand = new SqlCommand( exp, myConnection );
		if (context.getTransaction()!=null) 
		{
			myCommand.Transaction = context.getTransaction();
		}
			
		SqlDataReader myReader = myCommand.ExecuteReader();
		while( myReader.Read() )
		{
			WFTransDef trdef = new WFTransDef();
			trdef.loadAttributes( myReader );
			trans.Add( trdef );
		}

		// The reader is closed only on success; if reading throws, it stays open on the shared
		// connection.
		myReader.Close();
		return trans.ToArray();
	}

	/// <summary>Loads the WFTransDef's attributes from a DataReader row</summary>
	/// <param name="myReader">The DataReader row</param>
	private void loadAttributes( SqlDataReader myReader )
	{
		int ordinal=0;

		ordinal = myReader.GetOrdinal("Name");
                // GetString throws on NULL, so Name and Condition must never be NULL in stored
                // rows.
                setName( myReader.GetString( ordinal ) );

		ordinal = myReader.GetOrdinal("PROCID");
		setProcDefId( myReader.GetInt64( ordinal) );

		ordinal = myReader.GetOrdinal("ID");
		setId( myReader.GetInt64(ordinal) );

		ordinal = myReader.GetOrdinal("FromTag");
                setFromAct( myReader.GetInt32( ordinal ) );
		
		ordinal = myReader.GetOrdinal("ToTag");
		setToAct( myReader.GetInt32(ordinal) );

		ordinal = myReader.GetOrdinal("Condition");
		setCondition( myReader.GetString( ordinal ) );
	}

	// Other methods
 


   /// <summary>Gets the start of the transition</summary>
   /// <returns>The tag of the start activity</returns>
    public int getFromAct() {
        return _fromTag;
    }
	
    /// <summary>Gets the end of the transition</summary>
    /// <returns>The tag of the end activity</returns>
    public int getToAct() {
        return _toTag;
    }

    	
    /// <summary>Gets the (optional) name of the transition</summary>
    /// <returns>The name</returns>
    public string getName()
	{
		return _name;
	}

    /// <summary>Gets the (optional) condition neede for this transition to happen</summary>
    /// <returns>The condition</returns>
    public string getCondition()
	{
		return _condition;
	}

    /// <summary>Gets the process definition id associated with this transition</summary>
    /// <returns>The process definition id</returns>
    public long getProcDefId()
	{
		return _procDefId;
	}

    /// <summary>Gets the id of this transition</summary>
    /// <returns>The id for this transition</returns>
    public long getId()
	{
		return _id;
	}

    /// <summary>Sets the tag of the from activity</summary>
    /// <param name="fromTag">The tag for the from activity</param>
    internal void setFromAct( int fromTag )
	{
		_fromTag = fromTag;
	}
	
    /// <summary>Sets the tag of the to activity</summary>
    /// <param name="toTag">The tag for the to activity</param>
    internal void setToAct( int toTag )
	{
		_toTag = toTag;
	}

    /// <summary>Sets the transition's name</summary>
    /// <param name="name">The name of the transition</param>
    internal void setName( string name )
	{
		_name = name;
	}

    /// <summary>Sets the transition's id</summary>
    /// <param name="id">The id of the transition</param>
    internal void setId( long id )
	{
		_id = id;
	}

    /// <summary>Sets the transitions process definition id</summary>
    /// <param name="id">The id of the process definition</param>
    internal void setProcDefId( long id )
	{
		_procDefId = id;
	}

    /// <summary>Sets the trasition's condition</summary>
    /// <param name="condition">The condition</param>
    internal void setCondition( string condition )
	{
		_condition = condition;
	}
  }
}

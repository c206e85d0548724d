/*
 * Merges key-value pairs into the Options column of one performer definition, found by process
 * definition ID and swim lane name. Execute reads the current XML and deserializes it with
 * XmlSerializer into an ArrayList of alternating keys and values. It folds that list into a
 * Hashtable, applies the new pairs and serializes the result back with an update on the same row.
 * If no row matches, nothing is written.
 */
using System;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using System.Xml.Serialization;
using System.Collections;
using System.IO;

using ZenteVex.SVCore;

namespace ZenteVex.Admin.Operation
{
    /// <summary>
    /// This class sets some key-value pairs in the Options atribute to a performer.
    /// </summary>
    public class OperationSetOptionImpl : OperationCommon, IOperation
    {
        private long processDefinitionId;
        private String swimLane;
        private String values;
        private IGlobalConfiguration configuration;

        /// <summary>
        /// Initializing constructor
        /// </summary>
        /// <param name="theProcessDefinitionId"></param>
        /// <param name="theSwimLane"></param>
        /// <param name="theValues"></param>
        /// <param name="theConfiguration"></param>
        public OperationSetOptionImpl(long theProcessDefinitionId, string theSwimLane, string theValues, IGlobalConfiguration theConfiguration)
        {
            this.processDefinitionId = theProcessDefinitionId;
            this.swimLane = theSwimLane;
            this.values = theValues;
            this.configuration = theConfiguration;
        }

        /// <summary>
        /// This is the main execution method
        /// </summary>
        public void Execute()
        {
            SqlConnection conn = OpenConnection(configuration);
            SqlCommand cmd;

            SqlDataReader reader = null;

            try
            {
                cmd = new SqlCommand("select Options from WFPerformerDef where ProcDefID = "
                   + processDefinitionId + " and Name = @Name", conn);
                // A null swim lane is bound as DBNull. Under the default ANSI_NULLS setting, Name
                // = NULL matches no row, so nothing is changed.
                cmd.Parameters.AddWithValue( "@Name", (object) swimLane ?? DBNull.Value );
                reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    ArrayList options = new ArrayList();
                    XmlSerializer serializer = new XmlSerializer( typeof( ArrayList ) );

                    int optionsColNr = reader.GetOrdinal( "Options" );
                    // A NULL Options column starts from an empty list, so only the new pairs end
                    // up stored.
                    if ( !reader.IsDBNull( optionsColNr ) )
                    {
                        String xml = reader.GetString( optionsColNr );

                        // !!! Please note that we're deserializing !!!
                        StringReader stringReader = new StringReader( xml );
                        options = (ArrayList) serializer.Deserialize( stringReader );
                    }

                    // Convert to hashtable
                    Hashtable table = new Hashtable();
                    // The list must have an even count, because an odd count makes options[i+1]
                    // run past the end. For example, [Color, red, Size, 3] becomes {Color: red,
                    // Size: 3}.
                    for ( int i = 0; i < options.Count; i+=2 )
                    {
                        table[options[i]] = options[i+1];
                    }

                    // Insert new values, overwriting the old ones
                    foreach ( String pair in values.Split( new char[] {','} ) )
                    {
                        // Pieces are neither trimmed nor checked. "Size=4, Mode=fast" yields the
                        // keys Size and " Mode". A piece without = makes parms[1] throw, and from
                        // "a=b=c" only b is kept.
                        String[] parms = pair.Split( new char[] {'='} );
                        table[ parms[ 0 ] ] = parms[ 1 ];
                    }

                    // Convert back to an array
                    options = new ArrayList();
                    // Hashtable keeps no order, so the rewritten list can hold the keys in a
                    // different order than before. In the example it holds three pairs, with Size
                    // now 4.
                    foreach( String key in table.Keys )
			        {
                        options.Add( key );
                        options.Add( table[ key ] );
                    }

                    // Serialize the values and write them back to the database
                    StringWriter stringWriter = new StringWriter();
                    serializer.Serialize( stringWriter, options );
                    stringWriter.Close();

                    // Write back the values.
                    String s = stringWriter.ToString();
                    
                    cmd = new SqlCommand("update WFPerformerDef set Options = @Options where ProcDefID = "
                        + processDefinitionId + " and Name = @Name", conn);
                    cmd.Parameters.Add( "@Options", s );
                    cmd.Parameters.AddWithValue( "@Name", (object) swimLane ?? DBNull.Value );
                    cmd.ExecuteNonQuery();                
                }


            }
            finally
            {
                if (reader != null)
                    reader.Close();
                // The reader is closed before the connection.
                CloseConnection(conn);
            }
        }
    }
}

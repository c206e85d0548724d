/*
 * Prints rows of the svservice table as DataTable XML. The rows can be filtered by any mix of id,
 * type, status and a substring of the xml column, and optionally limited to the highest ids.
 * Execute gets a workflow context from the stored configuration, builds the where clause from
 * whichever filters are non-empty, joins them with and, and binds the matching parameters. It then
 * writes the filled table to standard output with WriteXml. A null or empty filter string counts
 * as absent.
 */
using System;
using System.IO;
using Microsoft.SharePoint;
using System.Xml;
using System.Web;
using ZenteVex.SVCore;
using System.Data.SqlClient;
using System.Data;
using ZenteVex.SharePoint.Impl;
using ZenteVex.WorkFlow;

namespace ZenteVex.Admin.Operation
{
    /// <summary>
    /// This class will dump the contents of the SVService table in XML format
    /// to standard out.
    /// </summary>
    public class OperationQuerySVServiceImpl : ZenteVex.Admin.Operation.OperationSVServiceCommon, IOperation
    {
        /// <summary>
        /// These are instance fields because they are initialized by the constructor.
        /// </summary>
        SVConfigurationContext configurationContext;
        private string id;
        private string type;
        private string status;
        private string xml;
        private string max;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="theConfigurationContext"></param>
        public OperationQuerySVServiceImpl( SVConfigurationContext theConfigurationContext, string theId, string theType, string theStatus, string theXml, string theMax )
        {
            this.configurationContext = theConfigurationContext;
            this.id = theId;
            this.type = theType;
            this.status = theStatus;
            this.xml = theXml;
            this.max = theMax;
        }

        /// <summary>
        /// This is the main executor.
        /// </summary>
        public void Execute()
        {
            using ( ContextWrapper contextWrapper = SVUtility.GetContextWrapper( this.configurationContext ) )
            {
                WFContext wfCtx = contextWrapper.GetContext();
                SqlConnection conn = wfCtx.getConn();

                string whereClause = "";
                // Each filter is added only when its string is non-empty, and the parameter block
                // after the query uses the same tests. The two must stay in step, or the SQL names
                // a parameter that was never bound.
                if( id != null && id.Length > 0 )
                {
                    whereClause = whereClause + " id = @Id";
                }

                if( type != null && type.Length > 0 )
                {
                    if( whereClause.Length > 0 )
                    {
                        whereClause += " and ";
                    }
                    whereClause = whereClause + " type = @Type";
                }

                if( status != null && status.Length > 0 )
                {
                    if( whereClause.Length > 0 )
                    {
                        whereClause += " and ";
                    }
                    // Status is not bound as a parameter: the value returned by
                    // GetStatusFromString is written straight into the SQL text.
                    whereClause = whereClause + " status = " + this.GetStatusFromString(status);
                }

                if( xml != null && xml.Length > 0 )
                {
                    if( whereClause.Length > 0 )
                    {
                        whereClause += " and ";
                    }
                    // The parameter is joined inside the LIKE pattern, so any % or _ in the
                    // supplied text still acts as a wildcard.
                    whereClause = whereClause + " xml like '%' + @Xml + '%'";
                }

                if ( whereClause.Length > 0 )
                    whereClause = "where " + whereClause;

                string sql =
                    "select * from svservice " + whereClause + " order by id";

                // With a maximum, the ordered query becomes a subquery that picks the top ids in
                // descending order, and the outer select returns those full rows in ascending
                // order. For max "5" the result is the five highest matching ids, listed lowest
                // first.
                if ( max != null && max.Length > 0 )
                {
                    sql += " desc";
                    sql = sql.Replace( "select *", "select top (@Max) id");
                    sql = "select * from svservice where id in (" + sql + ") order by id";
                }

                SqlCommand cmd = new SqlCommand( sql );
                cmd.Connection = conn;
                if( id != null && id.Length > 0 )
                    cmd.Parameters.AddWithValue( "@Id", id );
                if( type != null && type.Length > 0 )
                    cmd.Parameters.AddWithValue( "@Type", type );
                if( xml != null && xml.Length > 0 )
                    cmd.Parameters.AddWithValue( "@Xml", xml );
                // long.Parse throws a FormatException when max is not a whole number, so no query
                // is sent in that case.
                if ( max != null && max.Length > 0 )
                    cmd.Parameters.AddWithValue( "@Max", long.Parse( max ) );
                SqlDataAdapter adapter = new SqlDataAdapter( cmd );
                DataSet ds = new DataSet();
                adapter.Fill( ds );
                DataTable dt = ds.Tables[0];
                
                // Fill names its table "Table" by default, so WriteXml emits each row as a Table
                // element inside a NewDataSet root.
                StringWriter stringWriter = new StringWriter();
                dt.WriteXml(stringWriter);
                stringWriter.Close();
                Console.WriteLine(stringWriter.ToString());                
            }
        }
    }
}

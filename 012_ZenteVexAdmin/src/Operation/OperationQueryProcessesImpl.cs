/*
 * Reads rows from ProcessView and prints them as CSV on standard output. The rows can be limited
 * to those created strictly before or strictly after one moment. The constructor only stores the
 * context, the cut-off and the direction. Execute opens a workflow context from the stored
 * configuration, builds and runs the query on that context's connection, drops three columns and
 * hands the table to CsvParser.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using System.Web;
using ZenteVex.SVCore;
using System.Data.SqlClient;
using System.Data;
using ZenteVex.SharePoint.Impl;
using ZenteVex.WorkFlow;

namespace ZenteVex.Admin.Operation
{
    /// <summary>
    /// This class will query the Process table dumping the results
    /// to standard out.
    /// </summary>
    public class OperationQueryProcessesImpl : ZenteVex.Admin.Operation.OperationSVServiceCommon, IOperation
    {
        /// <summary>
        /// Date types
        /// </summary>
        public enum DateType
        {
            /// <summary>
            /// Before keeps rows whose CreationDate is strictly less than the cut-off, and After
            /// keeps rows strictly greater; a row exactly at the cut-off matches neither.
            /// </summary>
            Before,
            After
        };

        /// <summary>
        /// These are instance fields because they are initialized by the constructor.
        /// </summary>
        private SVConfigurationContext configurationContext;

        private DateTime date;

        private DateType dateType;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="theConfigurationContext"></param>
        public OperationQueryProcessesImpl( SVConfigurationContext theConfigurationContext, DateTime theDate, DateType theDateType )
        {
            this.configurationContext = theConfigurationContext;
            this.date = theDate;
            this.dateType = theDateType;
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
                // DateTime.MinValue means no date was given, so the where clause stays empty and
                // every row of the view is returned. The "s" format renders the cut-off as
                // yyyy-MM-ddTHH:mm:ss, with no fractions of a second and no offset.
                if ( date != DateTime.MinValue )
                {
                    if ( this.dateType == DateType.Before )
                        whereClause = "CreationDate < '" +date.ToString( "s" ) + "'";
                    else
                        whereClause = "CreationDate > '" + date.ToString("s") + "'";
                }

                if ( whereClause.Length > 0 )
                    whereClause = "where " + whereClause;

                string sql =
                    "select * from ProcessView " + whereClause + " order by ProcessId";

                SqlCommand cmd = new SqlCommand( sql );
                cmd.Connection = conn;
                SqlDataAdapter adapter = new SqlDataAdapter( cmd );
                DataSet ds = new DataSet();
                adapter.Fill( ds );
                // With the default schema action, Fill creates the table from the result schema
                // even when no row matches, so Tables[0] exists. The view must expose ItemXml,
                // MiscInfo and TimeStamp, because Remove throws for a column that is not there.
                DataTable dt = ds.Tables[0];
                
                // Remove columns that bloat the output.
                dt.Columns.Remove("ItemXml");
                dt.Columns.Remove("MiscInfo");
                dt.Columns.Remove("TimeStamp");
                String s = CsvParser.ToCsv(dt);
                Console.WriteLine(s);                
            }
        }
    }
}

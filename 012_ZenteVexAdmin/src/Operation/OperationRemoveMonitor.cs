/*
 * Deletes document monitor service entries from SVSERVICE whose stored XML matches a given site
 * name, list name and process name. Execute opens a connection, calls RemoveServiceEntry and
 * always closes the connection afterwards. RemoveServiceEntry loads every documentmonitor row and
 * deletes each one that isCandidate accepts. No SharePoint lookup is made: the three arguments are
 * compared exactly as given.
 */
using System;
using System.Data.SqlClient;
using System.Data;
using System.Xml;

using ZenteVex.SVCore;

namespace ZenteVex.Admin.Operation
{
    /// <summary>
    /// This class removes a service entry from the SVSERVICE table.
    /// </summary>
    public class OperationRemoveMonitor : OperationCommon, IOperation
    {       
        /// <summary>
        /// These are compared verbatim and case-sensitively with the SiteName, ListName and
        /// ProcessName elements. A URL that differs only in casing or a trailing slash therefore
        /// does not match.
        /// </summary>
        private string _theUrl, _theList, _theProcess;
        private IGlobalConfiguration configuration;

        /// <summary>
        /// Initializing constructor
        /// </summary>
        /// <param name="theUrl"></param>
        /// <param name="theList"></param>
        /// <param name="theProcess"></param>
        /// <param name="theConfiguration"></param>
        public OperationRemoveMonitor(string theUrl, string theList, string theProcess, IGlobalConfiguration theConfiguration)
        {
            this._theUrl = theUrl;
            this._theList = theList;
            this._theProcess = theProcess;
            this.configuration = theConfiguration;
        }

        /// <summary>
        /// This is the main executor method
        /// </summary>
        public void Execute()
        {
            SqlConnection conn = OpenConnection(configuration);
            try
            {                    
                RemoveServiceEntry( conn );
            }
            finally
            {
                CloseConnection( conn );
            }
        }

        /// <summary>
        /// Removes service entry.
        /// </summary>
        void RemoveServiceEntry(SqlConnection theConnection)
        {
            long id = 0;

            string expression =
                "SELECT * FROM SVSERVICE WHERE (Type=@Type AND ClassName = @ClassName)";
            try
            {
                SqlCommand cmd = new SqlCommand(
                       expression, theConnection );
                SqlDataAdapter dataAdapter = new SqlDataAdapter( cmd );
                // Only rows that have both this type and this executor class name are considered.
                cmd.Parameters.Add( "@Type", "documentmonitor" );
                cmd.Parameters.Add( "@ClassName", "ZenteVex.Service.DocumentMonitorExecutor" );
                DataSet dataSet = new DataSet();

                dataAdapter.Fill( dataSet );

                if ( dataSet.Tables.Count == 1 &&
                    dataSet.Tables[0].Rows.Count > 0 )
                {
                    // The loop runs over the copy held by the DataSet. Each match is deleted at
                    // once without a transaction, so a failure later in the loop leaves earlier
                    // deletions in place.
                    foreach ( DataRow row in dataSet.Tables[0].Rows )
                    {
                        String xml = (string) row["Xml"];
                        
                        if (this.isCandidate(xml))
                        {
                            id = (long)row["ID"];
                            expression = "DELETE FROM SVSERVICE WHERE (ID=" + id.ToString() + ")";
                            cmd = new SqlCommand(expression, theConnection);
                            cmd.ExecuteNonQuery();
                        }                    
                    }
                }
            }
            catch ( Exception e )
            {
                throw e;
            }
        }

        /// <summary>
        /// Returns true if monitor entry is candidate for removal.
        /// </summary>
        /// <param name="theXml"></param>
        /// <returns></returns>
        private bool isCandidate( string theXml )
        {
            bool retVal = false;

            XmlDocument doc = new XmlDocument();
            // Malformed XML throws here and ends the removal for all remaining rows.
            doc.LoadXml( theXml );

            // Check site name
            XmlNode node = doc.SelectSingleNode("//SiteName");
            // All three elements must be present and equal, and a missing element rejects the row.
            // Only the first element of each name anywhere in the document is read.
            if ( node == null || node.InnerText != this._theUrl )
                return retVal;

            // Check list name
            node = doc.SelectSingleNode("//ListName");
            if ( node == null || node.InnerText != this._theList )
                return retVal;

            node = doc.SelectSingleNode("//ProcessName");
            if ( node == null || node.InnerText != this._theProcess )
                return retVal;

            retVal = true;
            return retVal;
        }
    }
}

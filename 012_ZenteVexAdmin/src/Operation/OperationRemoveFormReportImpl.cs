/*
 * Deletes form report service entries from SVSERVICE whose stored XML names a given site, web and
 * list and one of a set of recipients. Execute splits the recipient list, resolves the SharePoint
 * site, web and list to GUID strings, stores them in fields, then opens a connection and calls
 * RemoveServiceEntry. That method loads each formreport row and asks isCandidate whether to delete
 * it. isCandidate reads those fields, so Execute must set them before RemoveServiceEntry runs.
 */
using System;
using System.Data.SqlClient;
using System.Data;
using System.Xml;

using ZenteVex.SVCore;

namespace ZenteVex.Admin.Operation
{
    /// <summary>
    /// This class removes a FormReport entry from the SVSERVICE table.
    /// </summary>
    public class OperationRemoveFormReportImpl : OperationCommon, IOperation
    {
        /// <summary>
        /// Execute sets these and isCandidate reads them. They hold Guid.ToString text, which is
        /// lower-case and hyphenated, and they match the XML only when it uses that same form.
        /// </summary>
        private string siteId, webId, listId;
        private string url, listName, recipients;
        private string[] recipientArray;
        private IGlobalConfiguration configuration;

        /// <summary>
        /// Initializing constructor
        /// </summary>
        /// <param name="theUrl"></param>
        /// <param name="theListName"></param>
        /// <param name="theRecipients"></param>
        /// <param name="theConfiguration"></param>
        public OperationRemoveFormReportImpl(string theUrl, string theListName, string theRecipients, IGlobalConfiguration theConfiguration)
        {
            this.url = theUrl;
            this.listName = theListName;
            this.recipients = theRecipients;
            this.configuration = theConfiguration;
        }

        /// <summary>
        /// This is the main executor method
        /// </summary>
        public void Execute()
        {
            // Recipients must not be null, because Split is called on it directly. Each
            // comma-separated name is trimmed, so "r1, r2" becomes r1 and r2; an empty piece stays
            // an empty string.
            string[] split = recipients.Split( new char[] {','} );
            recipientArray = split;
            for (int i = 0; i < recipientArray.Length; ++i)
            {
                recipientArray[i] = recipientArray[i].Trim();
            }

            using( SiteWebPair pair = SVCoreUtility.GetSiteWebPair( url ) )
            {
                Microsoft.SharePoint.SPSite site = pair.Site;
                Microsoft.SharePoint.SPWeb web = pair.Web;

                Microsoft.SharePoint.SPList list = web.Lists[listName];

                siteId = site.ID.ToString();
                webId = web.ID.ToString();
                listId = list.ID.ToString();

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
        }

        /// <summary>
        /// Removes service entry.
        /// </summary>
        void RemoveServiceEntry(SqlConnection theConnection)
        {
            long id = 0;

            // Only rows that have both this type and this executor class name are considered.
            string expression =
                "SELECT * FROM SVSERVICE WHERE (Type=@Type AND ClassName = @ClassName)";
            try
            {
                SqlCommand cmd = new SqlCommand(
                       expression, theConnection );
                SqlDataAdapter dataAdapter = new SqlDataAdapter( cmd );
                cmd.Parameters.Add( "@Type", "formreport" );
                cmd.Parameters.Add( "@ClassName", "ZenteVex.Service.FormReportExecutor" );
                DataSet dataSet = new DataSet();

                dataAdapter.Fill( dataSet );

                if ( dataSet.Tables.Count == 1 &&
                    dataSet.Tables[0].Rows.Count > 0 )
                {
                    // The rows are a copy held by the DataSet, so deleting matches in the database
                    // during the loop does not disturb it. Each match is deleted at once and not
                    // inside a transaction, so an exception part way through leaves the earlier
                    // deletions in place.
                    foreach ( DataRow row in dataSet.Tables[0].Rows )
                    {
                        String xml = (string) row["Xml"];

                        if (this.isCandidate(xml))
                        {
                            // The cast needs the ID column to come back as a 64-bit integer.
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
        /// Returns true if form report entry is candidate for removal.
        /// </summary>
        /// <param name="theXml"></param>
        /// <returns></returns>
        private bool isCandidate( string theXml )
        {
            XmlDocument doc = new XmlDocument();
            // LoadXml throws on malformed XML, which ends RemoveServiceEntry for every remaining
            // row.
            doc.LoadXml( theXml );

            // Check site Guid
            XmlNode node = doc.SelectSingleNode("//SiteId");
            if ( node == null || node.InnerText != siteId )
                return false;

            // Check web Guid
            node = doc.SelectSingleNode("//WebId");
            if ( node == null || node.InnerText != webId )
                return false;

            // Check list Guid            
            node = doc.SelectSingleNode("//ListId");
            if ( node == null || node.InnerText != listId )
                return false;

            bool foundIt = false;
            // Only the first Recipient element is checked. It is compared case-sensitively with
            // each trimmed input name, and its own text is not trimmed.
            node = doc.SelectSingleNode("//Recipient");
            if ( node != null )
            {
                foreach (string s in recipientArray)
                {
                    if (node.InnerText.Equals(s))
                    {
                        foundIt = true;
                        break;
                    }
                }
            }
            return foundIt;
        }
    }
}

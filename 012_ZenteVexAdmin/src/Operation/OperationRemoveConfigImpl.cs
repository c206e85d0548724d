/*
 * Deletes one configuration value from the SVConfig table. The value is addressed by the site and
 * web resolved from a URL, an optional list name and the parameter name. Execute opens the
 * SharePoint site and web and turns them and the list into GUID strings. It then runs a
 * parameterized delete on a connection from OpenConnection, which the finally block always closes.
 */
using System.Data.SqlClient;

using Microsoft.SharePoint;
using Microsoft.Win32;

using ZenteVex.SVCore;

namespace ZenteVex.Admin.Operation
{
    /// <summary>
    /// Removes configuration entries from the database
    /// </summary>
    public class OperationRemoveConfigImpl : OperationCommon, IOperation
    {
        private string site, listName;
        private string key;
        private IGlobalConfiguration configuration;

        /// <summary>
        /// Initializing constructor
        /// </summary>
        /// <param name="theSite"></param>
        /// <param name="theListName"></param>
        /// <param name="theKey"></param>
        /// <param name="theConfiguration"></param>
        public OperationRemoveConfigImpl( string theSite, string theListName, string theKey, IGlobalConfiguration theConfiguration )
        {
            this.site = theSite;
            this.listName = theListName;
            this.key = theKey;
            this.configuration = theConfiguration;
        }

        /// <summary>
        /// This is the main exectution method.
        /// </summary>
        public void Execute()
        {
            using( SiteWebPair pair = SVCoreUtility.GetSiteWebPair( this.site ) )
            {
                SPSite currentSite = pair.Site;
                SPWeb currentWeb = pair.Web;

                // Without a list name the scope is the literal "All", so only the entry stored for
                // the whole web is deleted, not entries stored for single lists.
                string listGuid = "All";
                if (listName != null && listName.Length > 0)
                {
                    SPList list = currentWeb.Lists[listName];
                    listGuid = list.ID.ToString();
                }

                string siteGuid = currentSite.ID.ToString();
                string webGuid = currentWeb.ID.ToString();

                SqlConnection conn = OpenConnection(configuration);
                try
                {
                    // All four columns must match. If no row does, the delete affects nothing and
                    // no error is raised. GUIDs are compared as the text that Guid.ToString
                    // produces.
                    SqlCommand cmd = new SqlCommand(
                       "delete from SVConfig where SiteGUID = @SiteGUID and WebGUID = @WebGUID and ListGUID = @ListGUID and ParmName = @Name" );
                    cmd.Connection = conn;
                    cmd.Parameters.Add( "@Name", key );
                    cmd.Parameters.Add( "@SiteGUID", siteGuid );
                    cmd.Parameters.Add( "@WebGUID", webGuid );
                    cmd.Parameters.Add( "@ListGUID", listGuid );

                    cmd.ExecuteNonQuery();
                }
                finally
                {
                    CloseConnection( conn );
                }
            }
        }
    }
}

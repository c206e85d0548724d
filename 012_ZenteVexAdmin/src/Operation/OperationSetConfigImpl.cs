/*
 * Writes one configuration value to the SVConfig table for a site, web and list scope. It updates
 * the row if one exists and inserts one otherwise. Execute resolves the scope to GUID strings and
 * runs the update and the fallback insert through one command. The connection is always closed,
 * and Invalidate is called on the configuration object after a write that succeeds.
 */
using System.Data.SqlClient;

using Microsoft.SharePoint;
using Microsoft.Win32;

using ZenteVex.SVCore;

namespace ZenteVex.Admin.Operation
{
    /// <summary>
    /// Inserts a key-value pair into the SVConfig table.
    /// </summary>
    public class OperationSetConfigImpl : OperationCommon, IOperation
    {
        private string site, listName;
        private string key, v;
        private int listType;
        private IGlobalConfiguration configuration;

        /// <summary>
        /// Initializing constructor
        /// </summary>
        /// <param name="theSite"></param>
        /// <param name="theListName"></param>
        /// <param name="theKey"></param>
        /// <param name="theValue"></param>
        /// <param name="theListType"></param>
        /// <param name="theConfiguration"></param>
        public OperationSetConfigImpl( string theSite, string theListName, string theKey, string theValue, int theListType, IGlobalConfiguration theConfiguration )
        {
            this.site = theSite;
            this.listName = theListName;
            this.key = theKey;
            this.v = theValue;
            this.listType = theListType;
            this.configuration = theConfiguration;
        }

        /// <summary>
        /// This is the main execution method
        /// </summary>
        public void Execute()
        {
            using( SiteWebPair pair = SVCoreUtility.GetSiteWebPair( this.site ) )
            {
                SPSite currentSite = pair.Site;
                SPWeb currentWeb = pair.Web;

                // An explicit list name decides the scope first. Otherwise a positive list type
                // picks the first list with that template, for example 101 for a document library.
                // Otherwise, or when no list has that template, the scope stays the literal "All"
                // for the whole web.
                string listGuid = "All";
                if (listName != null && listName.Length > 0)
                {
                    SPList list = currentWeb.Lists[listName];
                    listGuid = list.ID.ToString();
                }
                else if ( listType > 0 )
                {
                    foreach ( SPList list in currentWeb.Lists )
                    {
                        if ( (SPListTemplateType) list.BaseTemplate == (SPListTemplateType) listType )
                        {
                            listGuid = list.ID.ToString();
                            break;
                        }
                    }
                }

                string siteGuid = currentSite.ID.ToString();
                string webGuid = currentWeb.ID.ToString();

                SqlConnection conn = OpenConnection(configuration);
                try
                {
                    SqlCommand cmd = new SqlCommand(
                       "update SVConfig set ParmValue = @Value where SiteGUID = @SiteGUID and WebGUID = @WebGUID and ListGUID = @ListGUID and ParmName = @Name" );
                    cmd.Connection = conn;
                    cmd.Parameters.Add( "@Name", this.key );
                    cmd.Parameters.Add( "@Value", this.v );
                    cmd.Parameters.Add( "@SiteGUID", siteGuid );
                    cmd.Parameters.Add( "@WebGUID", webGuid );
                    cmd.Parameters.Add( "@ListGUID", listGuid );
                    // An update that matches no row returns 0 and falls through to the insert. The
                    // insert reuses the parameters already bound and stores ParmScope as 0.
                    int rowsAffected = cmd.ExecuteNonQuery();
                    if (rowsAffected < 1)
                    {
                        cmd.CommandText = "insert into SVConfig "
                            + "(SiteGUID, WebGUID, ListGUID, ParmName, ParmValue, ParmScope) "
                            + "values (@SiteGUID, @WebGUID, @ListGUID, @Name, @Value, 0)";
                        cmd.ExecuteNonQuery();
                    }
                    // This is reached only after a write succeeds; an exception from either
                    // command skips it.
                    configuration.Invalidate();
                }
                finally
                {
                    CloseConnection( conn );
                }
            }
        }
    }
}

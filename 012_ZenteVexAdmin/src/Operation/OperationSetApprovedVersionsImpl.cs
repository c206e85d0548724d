/*
 * Records an approved version for documents that have none yet and no workflow tasks. It starts at
 * a web given by URL and can also walk all subwebs. Execute opens a workflow context and the site
 * and web, then calls ProcessSites. ProcessSites gathers reference IDs from the qualifying lists
 * of one web and drops IDs that already hold an approved-version property or have any task row.
 * For each remaining file it stores the current UI version as that property. The same context is
 * passed down through every recursive call.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using System.Collections;
using System.Web;
using ZenteVex.SVCore;
using System.Data.SqlClient;
using System.Data;
using ZenteVex.SharePoint.Impl;
using ZenteVex.Core;
using ZenteVex.Model;
using ZenteVex.WorkFlow;

namespace ZenteVex.Admin.Operation
{
    public class OperationSetApprovedVersionsImpl : ZenteVex.Admin.Operation.OperationSVServiceCommon, IOperation
    {
        /// <summary>
        /// This is an instance field because it is initialized by the constructor.
        /// </summary>
        private SVConfigurationContext configurationContext;
        private string url;
        /// <summary>
        /// When false, only the web at the URL is processed.
        /// </summary>
        private bool recurse;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="theConfigurationContext"></param>
        public OperationSetApprovedVersionsImpl( SVConfigurationContext theConfigurationContext, string theUrl, bool theRecurse )
        {
            this.configurationContext = theConfigurationContext;
            this.url = theUrl;
            this.recurse = theRecurse;
        }

        /// <summary>
        /// Recursive method
        /// </summary>
        /// <param name="theWeb"></param>
        private void ProcessSites( WFContext theContext, SPWeb theWeb )
        {
            try
            {
                ArrayList ids = new ArrayList();

                foreach ( SPList list in theWeb.Lists )
                {
                    // Only lists whose base template equals SPLISTTYPE_DOCEX contribute IDs, and
                    // every item of such a list is included.
                    if ( (int) list.BaseTemplate == SVConstants.SPLISTTYPE_DOCEX )
                    {
                        foreach ( SPListItem listItem in list.Items )
                        {
                            ids.Add( SVUtility.GetReferenceId( listItem ) );
                        }
                    }
                }
                if ( ids.Count > 0 )
                {
                    ids.Sort();
                    // One query looks up the existing approved-version properties for all
                    // collected IDs. Each ID found is removed, so an existing value is never
                    // overwritten. ArrayList.Remove drops only the first occurrence of an ID.
                    ItemProperty[] itemProperties = ItemProperty.Query( theContext, Constants.ITEM_PROPERTY_ITEM_DATA_TYPE, (String[]) ids.ToArray(typeof( String ) ), Constants.APPROVED_VERSION_KEY );
                    if ( itemProperties != null )
                    {
                        for ( int i = 0; i < itemProperties.Length; ++i )
                        {
                            ids.Remove( itemProperties[ i ].ReferenceId );
                        }
                    }

                    // The loop runs over an array copy, because removing from the ArrayList while
                    // enumerating it directly would throw.
                    foreach ( String currentId in (String[]) ids.ToArray( typeof( String ) ) )
                    {
                        DataTable taskTable = WFProcessHelper.QueryAllSites( theContext, "ReferenceId = '" + currentId + "'" );
                        if ( taskTable != null && taskTable.Rows.Count > 0 )
                        {
                            ids.Remove( currentId );
                        }
                    }

                    foreach ( String currentId in ids )
                    {
                        SPListItem currentItem = SVUtility.GetListItem( currentId, theWeb );
                        SPFile currentFile = currentItem.File;
                        if ( currentFile != null )
                        {
                            // UIVersion holds major*512+minor, so version 2.1 is stored as 1025.
                            int uiVersion = currentFile.UIVersion;
                            ItemProperty itemProperty = new ItemProperty( Constants.ITEM_PROPERTY_ITEM_DATA_TYPE, currentId, Constants.APPROVED_VERSION_KEY, uiVersion.ToString(), DateTime.Now, "" );
                            itemProperty.Store( theContext );
                        }
                    }
                }
                if ( recurse )
                {
                    // Each subweb from Webs is disposed in the finally block, also when the
                    // recursive call throws; the starting web is left to SiteWebPair.
                    foreach ( SPWeb web in theWeb.Webs )
                    {
                        try
                        {
                            ProcessSites( theContext, web );
                        }
                        finally
                        {
                            web.Dispose();
                        }
                    }
                }
            }
            catch ( Exception )
            {
                throw;
            }
        }

        /// <summary>
        /// This is the main executor.
        /// </summary>
        public void Execute()
        {
            using ( ContextWrapper contextWrapper = SVUtility.GetContextWrapper( this.configurationContext ) )
            {
                WFContext wfCtx = contextWrapper.GetContext();

                using ( SiteWebPair pair = SVCoreUtility.GetSiteWebPair( url ) )
                {
                    SPSite site = pair.Site;
                    SPWeb web = pair.Web;

                    ProcessSites( wfCtx, web );
                }
            }
        }
    }
}

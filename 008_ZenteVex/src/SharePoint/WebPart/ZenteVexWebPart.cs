/*
 * Gives a web part base whose GetPreferredHostname resolves a host name for a site and web and
 * memoizes it in a caller-owned Hashtable keyed by web GUID. The name comes from global
 * configuration when that is switched on, otherwise from the current request's web URL, otherwise
 * from the configuration context URL. It is reduced by SVUtility.GetHostName before caching.
 */
using System;
using System.Collections;
using System.Reflection;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using ZenteVex.Core;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;

namespace ZenteVex.SharePoint.WebPart
{
    public class ZenteVexWebPart : Microsoft.SharePoint.WebPartPages.WebPart
    {
        private static SVLogger logger = SVLogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType.ToString() );
        private static SVLogger trace_logger = SVLogManager.GetLogger( "Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString() );
        private static SVLogger timer_logger = SVLogManager.GetLogger( "Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString() );

        protected string GetPreferredHostname( string theSiteGuid, string theWebGuid, Hashtable h )
        {
            trace_logger.Entering();

            if( logger.IsDebugEnabled )
            {
                logger.Debug( "Site GUID: {0}", theSiteGuid );
                logger.Debug( "Web GUID: {0}", theWebGuid );
                logger.Debug( "Hashtable: {0}", LogUtility.GetString( h ) );
            }

            // Only the web GUID string is the cache key; theSiteGuid is not part of it. Any
            // non-null stored value, even an empty string, is returned without being worked out
            // again.
            string hostname = (string)h[theWebGuid];
            if( hostname == null )
            {
                logger.Info( "BRANCH: Cache item is null." );

                SVConfigurationContext context = new SVConfigurationContext( new Guid( theSiteGuid ), new Guid( theWebGuid ) );
                IGlobalConfiguration globalConfig = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration( context );
                // The preferred hostname is read only when this setting is affirmative, and the
                // setting defaults to false when unset.
                string usePreferredHostname = globalConfig.GetValue( "UsePreferredHostnameForUrlComposition", "false" );
                if( SVUtility.IsAffirmative( usePreferredHostname ) )
                {
                    logger.Info( "BRANCH: UsePreferredHostnameForUrlComposition is true." );
                    hostname = globalConfig.GetValue( "PreferredHostname", "" );
                }
				
                // Fallback used when the setting is off or PreferredHostname is empty. It first
                // tries the web of the current HTTP request, if there is one, then the URL held by
                // the configuration context.
                if( hostname == null || hostname.Length == 0 )
                {
                    logger.Info( "BRANCH: Return is null.  About to get URL from the Web request context." );
                    if( System.Web.HttpContext.Current != null && SPControl.GetContextWeb( System.Web.HttpContext.Current ) != null )
                    {
                        logger.Info( "BRANCH: Web context is not null.  About to get URL from the Web request context." );
                        hostname = SPControl.GetContextWeb( System.Web.HttpContext.Current ).Url;
                    }

                    if( hostname == null || hostname.Length == 0 )
                    {
                        logger.Info( "BRANCH: Return is null.  About to get URL from configuration context." );
                        hostname = context.Url;
                    }
                }

                // Whichever source won is reduced to a host name and stored in h, so later calls
                // for this web skip the configuration and request lookups.
                hostname = SVUtility.GetHostName( hostname );
                h[theWebGuid] = hostname;
            }

            if( logger.IsDebugEnabled )
            {
                logger.Debug( "Return: {0}", hostname );
            }

            trace_logger.Exiting();
            return hostname;
        }
    }
}

/*
 * Translates between a web's URL, its site and web GUID pair, and the pair of its parent web.
 * SharePoint lookups run under elevated privileges, and results are kept in three per-instance
 * hashtables. GetGuids and GetUrl fill both the forward and the reverse URL cache from one lookup,
 * so a later call in the other direction needs no SharePoint access. GetParentGuids walks the
 * parent chain and caches each step. Every method reads UseUrlGuidCache on each call; when it is
 * off, a lookup clears the tables it touches instead of storing results. One static lock
 * serializes all three methods across every instance.
 */
using System;
using System.Collections;
using System.Reflection;

using Microsoft.SharePoint;

namespace ZenteVex.SVCore
{
  public class SharePointGuidCollectionSPImpl : ISharePointGuidCollection
  {
    public SharePointGuidPair GetGuids (string theUrl)
    {
      // The lock is held across the elevated SharePoint call too, so a slow lookup blocks every
      // other caller of any instance.
      lock (cacheLock)
        {
          trace_logger.Entering ();

          if (logger.IsDebugEnabled)
            logger.Debug ("URL: {0}", theUrl);

          IGlobalConfiguration configuration = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration ();

          // Read on every call, so a change to the setting takes effect at the next lookup.
          bool useUrlGuidCache = SVCoreUtility.IsAffirmative (configuration.GetValue ("UseUrlGuidCache", "true"));

          SharePointGuidPair theReturn = null;

          // A Hashtable indexer returns null for a missing key, so only a stored pair counts as a
          // hit.
          if (urlToGuidHashtable [theUrl] == null)
            {
              logger.Info ("BRANCH: URL to GUID entry is null.");

              Microsoft.SharePoint.SPSecurity.CodeToRunElevated elevated =
                new Microsoft.SharePoint.SPSecurity.CodeToRunElevated (
                    delegate ()
                      {
                        // Disposing the pair closes the site and web opened for this lookup.
                        using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair (theUrl))
                          {
                            SPSite site = pair.Site;
                            SPWeb web = pair.Web;

                            // Written into a captured local, which the method returns after the
                            // elevated call.
                            theReturn = new SharePointGuidPair (site.ID, web.ID);

                            if (useUrlGuidCache == true)
                              {
                                logger.Info ("BRANCH: UseUrlGuidCache is true.");

                                urlToGuidHashtable [theUrl] = theReturn;

                                // The reverse entry is added only if it is missing, so an existing
                                // URL for this pair is kept. The key is theReturn, read back from
                                // the forward table.
                                if (guidToUrlHashtable [urlToGuidHashtable [theUrl]] == null)
                                  {
                                    logger.Info ("GUID to URL is null.");

                                    logger.Info ("BRANCH: UseUrlGuidCache is true.");

                                    guidToUrlHashtable [urlToGuidHashtable [theUrl]] = theUrl;
                                  }
                              }
                            else
                              {
                                logger.Info ("BRANCH: UseUrlGuidCache is false.");

                                // With caching off, a miss empties both URL tables, including
                                // entries stored while caching was on.
                                urlToGuidHashtable.Clear ();
                                guidToUrlHashtable.Clear ();
                              }
                          }
                      });

              SVCoreUtility.RunWithElevatedPrivileges (elevated);
            }
          else
            {
              logger.Info ("BRANCH: URL to GUID entry is NOT null.");

              // Cache hit: no SharePoint access at all.
              theReturn = (SharePointGuidPair) urlToGuidHashtable [theUrl];
            }

          if (logger.IsDebugEnabled)
            logger.Debug ("Return: {0}", theReturn);

          trace_logger.Exiting ();

          return theReturn;
        }
    }

    public string GetUrl (SharePointGuidPair thePair)
    {
      lock (cacheLock)
        {
          trace_logger.Entering ();

          if (logger.IsDebugEnabled)
            logger.Debug ("GUID Pair: {0}", thePair);

          IGlobalConfiguration configuration = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration ();

          bool useUrlGuidCache = SVCoreUtility.IsAffirmative (configuration.GetValue ("UseUrlGuidCache", "true"));

          string theReturn = null;

          // Keyed by SharePointGuidPair, so a hit relies on its Equals and GetHashCode comparing
          // both GUIDs rather than object identity.
          if (guidToUrlHashtable [thePair] == null)
            {
              logger.Info ("BRANCH: GUID to URL hashtable is null.");

              Microsoft.SharePoint.SPSecurity.CodeToRunElevated elevated =
                new Microsoft.SharePoint.SPSecurity.CodeToRunElevated (
                    delegate ()
                      {
                        using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(thePair.SiteGuid, thePair.WebGuid))
                          {
                            SPSite site = pair.Site;
                            SPWeb web = pair.Web;

                            if (logger.IsDebugEnabled)
                              logger.Debug ("URL: {0}", web.Url);

                            theReturn = web.Url;

                            if (useUrlGuidCache == true)
                              {
                                logger.Info ("BRANCH: UseUrlGuidCache is true.");

                                guidToUrlHashtable [thePair] = theReturn;

                                // Added only if absent, so an existing URL-to-pair entry for
                                // web.Url is not replaced.
                                if (urlToGuidHashtable [web.Url] == null)
                                  {
                                    logger.Info ("BRANCH: URL to GUID hashtable entry is null. Adding entry.");

                                    urlToGuidHashtable [web.Url] = thePair;
                                  }
                              }
                            else
                              {
                                logger.Info ("BRANCH: UseUrlGuidCache is false.");

                                // Same rule as in GetGuids: with caching off, a miss clears both
                                // URL tables.
                                guidToUrlHashtable.Clear ();
                                urlToGuidHashtable.Clear ();
                              }
                          }
                      });

              SVCoreUtility.RunWithElevatedPrivileges (elevated);
            }
          else
            {
              logger.Info ("BRANCH: GUID to URL hashtable is NOT null.");

              theReturn = (string) guidToUrlHashtable [thePair];
            }

          if (logger.IsDebugEnabled)
            logger.Debug ("Return: {0}", theReturn);

          trace_logger.Exiting ();

          return theReturn;
        }
    }

    /// <summary>
    /// Returns the pair of the immediate parent web. It returns null for a root web, for a pair
    /// with an empty GUID, or when null was stored earlier. Example: for web C under B under root
    /// A, the first call for C returns B's pair and caches C to B and B to A. A later call for B is
    /// then answered from the cache with A.
    /// </summary>
    public SharePointGuidPair GetParentGuids (SharePointGuidPair thePair)
    {
      lock (cacheLock)
        {
          trace_logger.Entering ();

          if (logger.IsDebugEnabled)
            logger.Debug ("Pair: {0}", thePair);

          IGlobalConfiguration configuration = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration ();

          bool useUrlGuidCache = SVCoreUtility.IsAffirmative (configuration.GetValue ("UseUrlGuidCache", "true"));

          SharePointGuidPair theReturn = null;

          // Contains is used instead of a null test, so a stored null, meaning no parent, counts
          // as cached.
          if (guidToParentGuidHashtable.Contains (thePair) == false)
            {
              logger.Info ("BRANCH: GUID to Parent GUID hashtable entry is null.");

              // An empty GUID skips SharePoint and records null, so such pairs return null from
              // then on.
              if (thePair.SiteGuid != Guid.Empty && thePair.WebGuid != Guid.Empty)
                {
                  logger.Info ("BRANCH: GUIDs are valid.");

                  Microsoft.SharePoint.SPSecurity.CodeToRunElevated elevated =
                    new Microsoft.SharePoint.SPSecurity.CodeToRunElevated (
                        delegate ()
                          {
                            using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair (thePair.SiteGuid, thePair.WebGuid))
                              {
                                SPSite site = pair.Site;
                                SPWeb childWeb = pair.Web;

                                SPWeb web = childWeb;

                                if (web.ParentWeb != null)
                                  {
                                    logger.Info ("BRANCH: ParentWeb is non-null.");

                                    // Walks up to the root, caching each child-to-parent step;
                                    // only the first parent found becomes the result.
                                    while (web.ParentWeb != null)
                                      {
                                        SharePointGuidPair parentPair = new SharePointGuidPair (site.ID, web.ParentWeb.ID);

                                        if (theReturn == null)
                                          theReturn = parentPair;

                                        if (useUrlGuidCache == true)
                                          {
                                            logger.Info ("BRANCH: UseUrlGuidCache is true.");

                                            // After the first step, thePair here is the current
                                            // child in the walk, not the caller's argument.
                                            if (guidToParentGuidHashtable.Contains (thePair) == false)
                                              {
                                                logger.Info ("BRANCH: GUID to Parent GUID hashtable entry is null.  About to add.");

                                                guidToParentGuidHashtable [thePair] = parentPair;
                                              }
                                          }
                                        else
                                          {
                                            logger.Info ("BRANCH: UseUrlGuidCache is false.");

                                            // With caching off, the table is emptied at the first
                                            // step and the walk stops; theReturn already holds the
                                            // immediate parent.
                                            guidToParentGuidHashtable.Clear ();
                                            break;
                                          }

                                        // Reassigns the captured parameter, so after the walk
                                        // thePair refers to the last parent visited.
                                        thePair = parentPair;
                                        web = web.ParentWeb;
                                      }
                                  }
                                else
                                  {
                                    logger.Info ("BRANCH: ParentWeb is null.");

                                    // A root web is cached as null even when caching is off.
                                    guidToParentGuidHashtable [thePair] = null;
                                  }
                              }
                          });

                  SVCoreUtility.RunWithElevatedPrivileges (elevated);
                }
              else
                {
                  logger.Info ("BRANCH: GUIDs are NOT valid.");

                  guidToParentGuidHashtable [thePair] = null;
                }
            }
          else
            {
              logger.Info ("BRANCH: GUID to Parent GUID hashtable entry is NOT null.");

              theReturn = (SharePointGuidPair) guidToParentGuidHashtable [thePair];
            }

          if (logger.IsDebugEnabled)
            logger.Debug ("Return: {0}", theReturn);

          trace_logger.Exiting ();

          return theReturn;
        }
    }

    public SharePointGuidCollectionSPImpl() {}

    /// <summary>
    /// Static, while the hashtables belong to each instance, so one lock covers all instances.
    /// </summary>
    private static readonly object cacheLock = new object ();

    private static SVLogger logger = SVLogManager.GetLogger (MethodInfo.GetCurrentMethod().DeclaringType.ToString());
    private static SVLogger trace_logger = SVLogManager.GetLogger ("Trace."+MethodInfo.GetCurrentMethod().DeclaringType.ToString());
    private static SVLogger timer_logger = SVLogManager.GetLogger ("Timer."+MethodInfo.GetCurrentMethod().DeclaringType.ToString());

    /// <summary>
    /// URL string to SharePointGuidPair.
    /// </summary>
    private Hashtable urlToGuidHashtable = new Hashtable ();
    /// <summary>
    /// SharePointGuidPair to URL string.
    /// </summary>
    private Hashtable guidToUrlHashtable = new Hashtable ();
    /// <summary>
    /// Child pair to parent pair, or to null when the web has no parent or its GUIDs are empty.
    /// </summary>
    private Hashtable guidToParentGuidHashtable = new Hashtable();
  }
}

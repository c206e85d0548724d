/*
 * Serves JSON lookup lists to an administration front end: web applications, sites, lists,
 * document libraries and subsites, fetched through SVWebApplication and SharePointClient. Each
 * lookup action projects the source objects into small anonymous records with Text and Value (plus
 * Url, ServerUrl or Id), wraps them with Json allowing GET, and logs the serialized result when
 * Info logging is on. The web-application and site actions keep the built JsonResult in
 * CacheManager under a key made from the action name (and, for sites, the server argument) and
 * answer later calls from that entry. The list, library and subsite actions query on every call.
 * Exceptions inside the try blocks are logged and returned as a BadRequest status carrying the
 * exception message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Microsoft.SharePoint;
using ZenteVex.SVCore;
using Newtonsoft.Json;
using WFAdminWeb.Models;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using System.Net;

namespace WFAdminWeb.Controllers
{
    /// <summary>
    /// Controller for the JSON lookups; the data actions return ActionResult so one action can
    /// return either a JsonResult or an error status from HttpStatusResult.
    /// </summary>
    public class AdminController : Controller
    {
        /// <summary>
        /// Static, so one logger is shared by every controller instance; its name is the declaring
        /// type's full name, found through reflection.
        /// </summary>
        private static SVLogger logger =
            SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// The "Trace." prefix gives entry and exit tracing its own logger name, so it is
        /// configured apart from the regular logger above.
        /// </summary>
        private static SVLogger trace_logger =
            SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

        private const string DOCEX_SITE_TEMPLATE = "SV#2";
        /// <summary>
        /// Site filters compare against WebTemplate upper-cased, a "#" and Configuration; for
        /// example a site with WebTemplate "sv" and Configuration 3 yields "SV#3" and matches this
        /// constant.
        /// </summary>
        private const string FORMEX_SITE_TEMPLATE = "SV#3";

        /// <summary>
        /// Index
        /// </summary>
        /// <returns></returns>
        public ActionResult Index()
        {
            return View();
        }

        /// <summary>
        /// Gets all web applicaitons where WF is deployed on the given farm
        /// </summary>
        /// <returns></returns>
        public ActionResult GetAllWebApp()
        {
            trace_logger.Entering();

            SVWebApplication[] sites = null;
            JsonResult allSites = null;

            String key = "GetAllWebApp";
            // The cache lookup runs before the try block, so a failure in CacheManager.Get is not
            // turned into a BadRequest response.
            object webAppJsonCache = CacheManager.Get(key);
            try
            {
                if (webAppJsonCache == null)
                {
                    // The true flag is the only difference from GetNonWFWebApps; both build the
                    // same Text/Value/Url shape, so the front end can bind either list the same
                    // way.
                    sites = SVWebApplication.GetWebApplications(true);
                    var allWebApps = sites.Select(webApp => new
                    {
                                            Text = webApp.Name,
                                            Value = webApp.WebAppGuid,
                                            Url = webApp.WebAppUrl
                                        }).ToList();

                    // AllowGet is needed because MVC's Json result refuses to run for GET requests
                    // by default, and these lookups are plain GET calls.
                    allSites = Json(allWebApps, JsonRequestBehavior.AllowGet);
                    // The key is fixed, so this one list serves every caller while CacheManager
                    // holds it; web applications added later show up only after the entry leaves
                    // the cache.
                    CacheManager.Insert(key, allSites);
                }
                else
                {
                    // The cached object is the JsonResult stored above, reused as-is rather than
                    // rebuilt.
                    allSites = webAppJsonCache as JsonResult;
                }
            }
            catch (Exception ex)
            {
                logger.Error("An error occured while retrieving web applications where workflow is installed. Exception Details: {0}.", ex.ToString());
                return this.HttpStatusResult(HttpStatusCode.BadRequest, ex.Message);
            }

            // The guard skips serializing the result into a string when Info logging is off.
            if (logger.IsInfoEnabled)
                logger.Info(allSites.GetString());

            trace_logger.Exiting();

            return allSites;
        }

        /// <summary>
        /// Gets all web applications where WF is not deployed on the given farm
        /// </summary>
        /// <returns></returns>
        public ActionResult GetNonWFWebApps()
        {
            trace_logger.Entering();

            SVWebApplication[] sites = null;
            JsonResult allSites = null;

            // A key of its own keeps this list apart from the GetAllWebApp entry, since both are
            // cached results of the same call with a different flag.
            String key = "GetNonWFWebApps";
            object webAppJsonCache = CacheManager.Get(key);
            try
            {
                if (webAppJsonCache == null)
                {
                    // The false flag selects the web applications outside the set returned for
                    // true, per the summary above.
                    sites = SVWebApplication.GetWebApplications(false);
                    var allWebApps = sites.Select(webApp => new
                    {
                                            Text = webApp.Name,
                                            Value = webApp.WebAppGuid,
                                            Url = webApp.WebAppUrl
                                        }).ToList();

                    allSites = Json(allWebApps, JsonRequestBehavior.AllowGet);
                    CacheManager.Insert(key, allSites);
                }
                else
                {
                    // Returns the JsonResult cached by an earlier call for the same fixed key.
                    allSites = webAppJsonCache as JsonResult;
                }
            }
            catch (Exception ex)
            {
                logger.Error("An error occured while retrieving web applications where workflow is installed. Exception Details: {0}.", ex.ToString());
                return this.HttpStatusResult(HttpStatusCode.BadRequest, ex.Message);
            }

            if (logger.IsInfoEnabled)
                logger.Info(allSites.GetString());

            trace_logger.Exiting();

            return allSites;
        }//method ends

        /// <summary>
        /// Gets all the sites under the given server
        /// </summary>
        /// <param name="server"></param>
        /// <returns></returns>
        public ActionResult GetAllSites(String server)
        {
            trace_logger.Entering();
            logger.Debug("Server URL: {0}", server);

            JsonResult allSites = null; 
            try
            {
                // The key includes the server, so each server has its own entry; for example
                // server "alpha" gives "GetAllSites_server_alpha".
                String key = "GetAllSites_server_" + server;
                object allSitesJsonCache = CacheManager.Get(key);

                if (allSitesJsonCache == null)
                {
                    // Every site under the server is returned unfiltered; the two Formex actions
                    // below make the same call and filter in memory.
                    List<SPWeb> sites = SharePointClient.GetAllSites(server);

                    // When the client returns null nothing is built or inserted, so the next call
                    // for this server queries again.
                    if (sites != null)
                    {
                        //prepare a json object and pass it to the front end
                        var allSitesJson = sites.Select(site => new
                                            {
                                                Text = site.Name,
                                                Value = site.Url,
                                                ServerUrl = site.ServerRelativeUrl,
                                                Id = site.ID
                                            }).ToList();

                        // Value carries the site's URL and Text its Name; ServerUrl and Id travel
                        // along for the front end.
                        allSites = Json(allSitesJson, JsonRequestBehavior.AllowGet);

                        CacheManager.Insert(key, allSites);
                    }

                    logger.Debug("Created cache for GetAllSite and server: {0} , and retunred.", server);
                }
                else
                {
                    // Reuses the JsonResult built by an earlier call for the same server.
                    allSites = allSitesJsonCache as JsonResult; 
                    logger.Debug("Returned from cache for GetAllSite and server: {0}.", server);
                }

                logger.Debug("All sites under server " + server + " are: ", allSites);
            }
            catch (Exception ex) 
            {
                logger.Error("An exception occured: {0}", ex.ToString());
                return this.HttpStatusResult(HttpStatusCode.BadRequest, ex.Message);
            }

            if (logger.IsInfoEnabled)
                logger.Info(allSites.GetString());
            trace_logger.Exiting();

            return allSites;
        }//method ends

        /// <summary>
        /// Gets all the formex sites under the given server
        /// </summary>
        /// <param name="server"></param>
        /// <returns></returns>
        public ActionResult GetAllFormexSites(String server)
        {
            trace_logger.Entering();
            logger.Debug("Server URL: {0}", server);

            JsonResult allSites = null;
            try
            {
                // The prefix differs from GetAllSites, so filtered and unfiltered results for the
                // same server are cached under separate keys and never overwrite each other.
                String key = "GetAllFormexSites_server_" + server;
                object allSitesJsonCache = CacheManager.Get(key);

                if (allSitesJsonCache == null)
                {
                    List<SPWeb> sites = SharePointClient.GetAllSites(server);

                    // Only sites whose template string equals FORMEX_SITE_TEMPLATE are kept;
                    // ToUpper makes the template part case-insensitive, while the Configuration
                    // number must match exactly.
                    if (sites != null)
                    {
                        //prepare a json object and pass it to the front end
                        var allSitesJson = sites.Where(site => (site.WebTemplate.ToUpper() + "#" + site.Configuration).Equals(FORMEX_SITE_TEMPLATE)).Select(site => new
                        {
                            Text = site.Name,
                            Value = site.Url,
                            ServerUrl = site.ServerRelativeUrl,
                            Id = site.ID
                        }).ToList();

                        allSites = Json(allSitesJson, JsonRequestBehavior.AllowGet);

                        // Only the filtered list is cached, so a later call serves Formex sites
                        // alone without asking SharePointClient again.
                        CacheManager.Insert(key, allSites);
                    }

                    logger.Debug("Created cache for GetAllSite and server: {0} , and retunred.", server);
                }
                else
                {
                    allSites = allSitesJsonCache as JsonResult;
                    logger.Debug("Returned from cache for GetAllSite and server: {0}.", server);
                }

                logger.Debug("All sites under server " + server + " are: ", allSites);
            }
            catch (Exception ex)
            {
                logger.Error("An exception occured: {0}", ex.ToString());
                return this.HttpStatusResult(HttpStatusCode.BadRequest, ex.Message);
            }

            if (logger.IsInfoEnabled)
                logger.Info(allSites.GetString());
            trace_logger.Exiting();

            return allSites;
        }//method ends

        /// <summary>
        /// Gets all the non formex sites under the given server
        /// </summary>
        /// <param name="server"></param>
        /// <returns></returns>
        public ActionResult GetAllNonFormexSites(String server)
        {
            trace_logger.Entering();
            logger.Debug("Server URL: {0}", server);

            JsonResult allSites = null;
            try
            {
                // A third key prefix, so the complement list is cached apart from both the full
                // and the Formex lists for the same server.
                String key = "GetAllNonFormexSites_server_" + server;
                object allSitesJsonCache = CacheManager.Get(key);

                if (allSitesJsonCache == null)
                {
                    List<SPWeb> sites = SharePointClient.GetAllSites(server);

                    // The filter is the exact negation of the one in GetAllFormexSites, so for one
                    // fetch the two results together cover every site returned.
                    if (sites != null)
                    {
                        //prepare a json object and pass it to the front end
                        var allSitesJson = sites.Where(site => !(site.WebTemplate.ToUpper() + "#" + site.Configuration).Equals(FORMEX_SITE_TEMPLATE)).Select(site => new
                        {
                            Text = site.Name,
                            Value = site.Url,
                            ServerUrl = site.ServerRelativeUrl,
                            Id = site.ID
                        }).ToList();

                        allSites = Json(allSitesJson, JsonRequestBehavior.AllowGet);

                        CacheManager.Insert(key, allSites);
                    }

                    logger.Debug("Created cache for GetAllSite and server: {0} , and retunred.", server);
                }
                else
                {
                    allSites = allSitesJsonCache as JsonResult;
                    logger.Debug("Returned from cache for GetAllSite and server: {0}.", server);
                }

                logger.Debug("All sites under server " + server + " are: ", allSites);
            }
            catch (Exception ex)
            {
                logger.Error("An exception occured: {0}", ex.ToString());
                return this.HttpStatusResult(HttpStatusCode.BadRequest, ex.Message);
            }

            if (logger.IsInfoEnabled)
                logger.Info(allSites.GetString());
            trace_logger.Exiting();

            return allSites;
        }//method ends

        /// <summary>
        /// Gets all the process existing for the current site
        /// </summary>
        /// <param name="site"></param>
        /// <returns></returns>
        public JsonResult GetAllProcess(String site)
        {
            trace_logger.Entering();
            logger.Debug("Site URL: {0}", site);

            trace_logger.Exiting();
            return Json(String.Empty, JsonRequestBehavior.AllowGet);
        }//method ends

        /// <summary>
        /// Gets all the document libraries under the current site
        /// </summary>
        /// <param name="site"></param>
        /// <returns></returns>
        public ActionResult GetAllDocLib(String site)
        {
            trace_logger.Entering();
            logger.Debug("Site URL: {0}", site);
            JsonResult listJson = null;

            try
            {
                // Not cached: document libraries are fetched from SharePointClient on every call.
                List<SPList> listOfDocLibs = SharePointClient.GetAllDocumentLists(site);
                // Value is the parent web's server-relative URL rather than the list's own, so all
                // entries from one site share Value and are told apart by Id.
                var allDocsLibs = listOfDocLibs.Select(theList => new
                {
                    Text = theList.Title,
                    Value = theList.ParentWeb.ServerRelativeUrl,
                    Id = theList.ID
                }).ToList();

                listJson = Json(allDocsLibs, JsonRequestBehavior.AllowGet);

                logger.Info("Document libraries for the site {0} are: {1}.", site, listJson);
            }
            catch (Exception ex)
            {
                logger.Error("An exception occured: {0}", ex.ToString());
                return this.HttpStatusResult(HttpStatusCode.BadRequest, ex.Message);
            }

            if (logger.IsInfoEnabled)
                logger.Info(listJson.GetString());
            trace_logger.Exiting();

            return listJson;
        }//method ends

        /// <summary>
        /// Gets all the lists under the given site
        /// </summary>
        /// <param name="site"></param>
        /// <returns></returns>
        public ActionResult GetAllLists(String site)
        {
            trace_logger.Entering();
            logger.Debug("Site URL: {0}", site);
            JsonResult listJson = null;

            try
            {
                // Same record shape as GetAllDocLib, but over every list the client returns for
                // the site, not only document libraries.
                List<SPList> listOfLists = SharePointClient.GetAllLists(site);
                var allLists = listOfLists.Select(theList => new
                {
                    Text = theList.Title,
                    Value = theList.ParentWeb.ServerRelativeUrl,
                    Id = theList.ID
                }).ToList();

                listJson = Json(allLists, JsonRequestBehavior.AllowGet);

                logger.Debug("Lists for the site {0} are: {1}.", site, listJson);
            }
            catch (Exception ex)
            {
                logger.Error("An exception occured: {0}", ex.ToString());
                return this.HttpStatusResult(HttpStatusCode.BadRequest, ex.Message);
            }

            if (logger.IsInfoEnabled)
                logger.Info(listJson.GetString());
            trace_logger.Exiting();

            return listJson;
        }//method ends

        /// <summary>
        /// Gets all the process status lists for the given site
        /// </summary>
        /// <param name="site"></param>
        /// <returns></returns>
        public ActionResult GetAllProcessStatusLists(String site)
        {
            trace_logger.Entering();
            logger.Debug("Site URL: {0}", site);
            JsonResult listJson = null;

            try
            {
                // All lists are fetched, then filtered in memory on BaseTemplate cast to int; this
                // action keeps the value 32112.
                List<SPList> listOfLists = SharePointClient.GetAllLists(site);
                var allLists = listOfLists.Where(theList => ((int)theList.BaseTemplate == 32112)).Select(theList => new
                {
                    Text = theList.Title,
                    Value = theList.ParentWeb.ServerRelativeUrl,
                    Id = theList.ID
                }).ToList();

                listJson = Json(allLists, JsonRequestBehavior.AllowGet);

                logger.Debug("Process Status Lists for the site {0} are: {1}.", site, listJson);
            }
            catch (Exception ex)
            {
                logger.Error("An exception occured: {0}", ex.ToString());
                return this.HttpStatusResult(HttpStatusCode.BadRequest, ex.Message);
            }

            if (logger.IsInfoEnabled)
                logger.Info(listJson.GetString());
            trace_logger.Exiting();

            return listJson;
        }//method ends

        /// <summary>
        /// Gets all the assignment status lists for the given site
        /// </summary>
        /// <param name="site"></param>
        /// <returns></returns>
        public ActionResult GetAllAssignmentStatusLists(String site)
        {
            trace_logger.Entering();
            logger.Debug("Site URL: {0}", site);
            JsonResult listJson = null;

            try
            {
                List<SPList> listOfLists = SharePointClient.GetAllLists(site);
                // Same as GetAllProcessStatusLists except the BaseTemplate value kept is 32113.
                var allLists = listOfLists.Where(theList => ((int)theList.BaseTemplate == 32113)).Select(theList => new
                {
                    Text = theList.Title,
                    Value = theList.ParentWeb.ServerRelativeUrl,
                    Id = theList.ID
                }).ToList();

                listJson = Json(allLists, JsonRequestBehavior.AllowGet);

                logger.Debug("Assignment Status Lists for the site {0} are: {1}.", site, listJson);
            }
            catch (Exception ex)
            {
                logger.Error("An exception occured: {0}", ex.ToString());
                return this.HttpStatusResult(HttpStatusCode.BadRequest, ex.Message);
            }

            if (logger.IsInfoEnabled)
                logger.Info(listJson.GetString());
            trace_logger.Exiting();

            return listJson;
        }//method ends

        /// <summary>
        /// Gets all the sub sites for the given site
        /// </summary>
        /// <param name="site"></param>
        /// <returns></returns>
        public ActionResult GetSubSites(String site)
        {
            trace_logger.Entering();
            logger.Debug("Site URL: {0}", site);

            JsonResult subSiteJson = null;

            try
            {
                // Subsites are fetched fresh on every call; nothing is cached.
                List<SPWeb> listOfSubSites = SharePointClient.GetSubSites(site);

                // Text comes from Title here, while the site actions above use Name; Value,
                // ServerUrl and Id follow the same pattern as those actions.
                var allSubSitesJson = listOfSubSites.Select(theSite => new
                {
                    Text = theSite.Title,
                    Value = theSite.Url,
                    ServerUrl = theSite.ServerRelativeUrl,
                    Id = theSite.ID
                }).ToList();

                subSiteJson = Json(allSubSitesJson, JsonRequestBehavior.AllowGet);

                logger.Debug("Subsites for the site {0} are: {1}", site, subSiteJson);
            }
            catch (Exception ex)
            {
                logger.Error("An exception occured: {0}", ex.ToString());
                return this.HttpStatusResult(HttpStatusCode.BadRequest, ex.Message);
            }
            if (logger.IsInfoEnabled)
                logger.Info(subSiteJson.GetString());
            trace_logger.Exiting();
            return subSiteJson;
        }//method ends
    }//class ends
}//namespace ends

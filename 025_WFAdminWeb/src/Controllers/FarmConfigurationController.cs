/*
 * Lets a farm administrator see which web applications have the workflow installed and read or
 * change their connection and impersonation settings, stored as farm properties. Each setting
 * lives under its name plus an underscore plus the web application id, and
 * IsWorkflowInstalledHere, GetFarmKeyValue and UpdateFarmKey all build keys that way. Each action
 * checks SPFarm.Local.CurrentUserIsAdministrator first. FetchAllFarmLevelWebApp answers a
 * non-admin with an Unauthorized JSON object; the other two throw, and the catch turns that into a
 * 400 result.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Web.Mvc;
using Microsoft.SharePoint.Administration;
using Resources;
using RaltaFen.SQL;
using WFAdminWeb.Models;
using ZenteVex.SVCore;

namespace WFAdminWeb.Controllers
{
    public class FarmConfigurationController : Controller
    {
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        public ActionResult Index()
        {
            return View();
        }

        public ActionResult FetchAllFarmLevelWebApp()
        {
            trace_logger.Entering();
            var lstWebApp = new List<WebApp>();
            try
            {
                // A non-admin still gets a successful JSON response shaped {Key:"Unauthorized",
                // Value:message} instead of a list, so the caller has to tell the two shapes
                // apart.
                if (SPFarm.Local.CurrentUserIsAdministrator(true))
                {
                    logger.Info("User is farm admin.");
                    // Only SPWebService entries among the farm services hold web applications;
                    // other service types are skipped.
                    foreach (var service in SPFarm.Local.Services)
                    {
                        if (service is SPWebService)
                        {
                            var webService = (SPWebService) service;
                            foreach (SPWebApplication webApp in webService.WebApplications)
                            {
                                // Listed only if the connection-string property exists, e.g. web
                                // application <id> is checked under RaltaFenConnectionString_<id>.
                                if (IsWorkflowInstalledHere(webApp.Id.ToString()))
                                {
                                    // The URL reported is the response URI of the Default zone.
                                    lstWebApp.Add(new WebApp
                                                      {
                                                          Name = webApp.Name,
                                                          WebAppUrl = webApp.GetResponseUri(SPUrlZone.Default).AbsoluteUri,
                                                          Id = webApp.Id.ToString()
                                                      });
                                }
                            }
                        }
                    }
                    trace_logger.Exiting();
                    return Json(lstWebApp, JsonRequestBehavior.AllowGet);
                }
                logger.Info("User isn't farm admin.");
                trace_logger.Exiting();
                return Json(new { Key = "Unauthorized", Value = Resource.WFAdminWeb_Page_FarmConfiguration_UnAuthorizedMessage }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                logger.Error("Exception occured: {0}", ex.Message);
                return this.HttpStatusResult(HttpStatusCode.BadRequest, ex.Message);
            }
        }

        public ActionResult GetFarmKeyValue(string webapp)
        {
            trace_logger.Entering();
            var lstFarmProperty = new List<FarmProperty>();
            // An empty or missing webapp skips every lookup and returns 400 with the no-web-app
            // message.
            if (!string.IsNullOrEmpty(webapp))
            {
                try
                {
                    if (!SPFarm.Local.CurrentUserIsAdministrator(true))
                    {
                        logger.Info("User is not a farm admin.");
                        throw new Exception(Resource.WFAdminWeb_Page_FarmConfiguration_UnAuthorizedMessage);
                    }

                    // The four values are read in a fixed order. Each is returned under its bare
                    // name without the _<webapp> suffix, which is the form UpdateFarmKey takes as
                    // key since it appends the suffix itself.
                    var key = "RaltaFenConnectionString" + "_" + webapp;
                    string value = DBConnection.GetFarmProperty(key);
                    lstFarmProperty.Add(new FarmProperty
                                             {
                                                 Name = "RaltaFenConnectionString",
                                                 Value = value
                                             });

                    key = "DatabaseImpersonationDomain" + "_" + webapp;
                    value = DBConnection.GetFarmProperty(key);
                    lstFarmProperty.Add(new FarmProperty
                                             {
                                                 Name = "DatabaseImpersonationDomain",
                                                 Value = value
                                             });

                    key = "DatabaseImpersonationUsername" + "_" + webapp;
                    value = DBConnection.GetFarmProperty(key);
                    lstFarmProperty.Add(new FarmProperty
                                             {
                                                 Name = "DatabaseImpersonationUsername",
                                                 Value = value
                                             });

                    key = "DatabaseImpersonationPassword" + "_" + webapp;
                    value = DBConnection.GetFarmProperty(key);
                    lstFarmProperty.Add(new FarmProperty
                                             {
                                                 Name = "DatabaseImpersonationPassword",
                                                 Value = value
                                             });
                }
                catch (Exception ex)
                {
                    logger.Error("Exception occured: {0}", ex.Message);
                    return this.HttpStatusResult(HttpStatusCode.BadRequest, ex.Message);
                }
                trace_logger.Exiting();
                return Json(lstFarmProperty, JsonRequestBehavior.AllowGet);
            }
            trace_logger.Exiting();
            return this.HttpStatusResult(HttpStatusCode.BadRequest, Resource.WFAdminWeb_Page_FarmConfiguration_NoWebAppProvided);
        }

        /// <summary>
        /// Request validation is off so values such as connection strings or passwords containing
        /// markup characters reach the action.
        /// </summary>
        [ValidateInput(false)]
        public ActionResult UpdateFarmKey(string webapp, string key, string value)
        {
            trace_logger.Entering();
            try
            {
                if (!SPFarm.Local.CurrentUserIsAdministrator(true))
                {
                    logger.Info("User is not a farm admin.");
                    throw new Exception(Resource.WFAdminWeb_Page_FarmConfiguration_UnAuthorizedMessage);
                }

                // key is used as given with _<webapp> appended, e.g. DatabaseImpersonationDomain
                // for web application <id> writes DatabaseImpersonationDomain_<id>. The key is not
                // checked against the four names GetFarmKeyValue reads.
                DBConnection.SetFarmProperty(key + "_" + webapp, value);
            }
            catch (Exception ex)
            {
                logger.Error("Exception occured: {0}", ex.Message);
                return this.HttpStatusResult(HttpStatusCode.BadRequest, ex.Message);
            }
            trace_logger.Exiting();
            // Success answers 200 with a message formatted around the key name.
            return this.HttpStatusResult(HttpStatusCode.OK, string.Format(Resource.WFAdminWeb_Page_FarmConfiguration_SuccessfullyUpdated, key));
        }

        /// <summary>
        /// Checks if the farm properties hold the workflow connection key for the given web application.
        /// </summary>
        /// <returns>Returns true if workflow is installed; otherwise returns false.</returns>
        private bool IsWorkflowInstalledHere(string strWebAppGuid)
        {
            trace_logger.Entering();
            var bWFInstalled = false;
            // Reads the local farm's property bag directly rather than going through DBConnection.
            if (SPFarm.Local.Properties.ContainsKey("RaltaFenConnectionString" + "_" + strWebAppGuid))
            {
                logger.Info("Workflow is installed or extended here.");
                bWFInstalled = true;
            }
            trace_logger.Exiting();
            return bWFInstalled;
        }

        #region Private classes

        /// <summary>
        /// Its public fields give the JSON shape of each FetchAllFarmLevelWebApp entry.
        /// </summary>
        private class WebApp
        {
            public string Name;
            public string Id;
            public string WebAppUrl;
        }

        /// <summary>
        /// One name and value per setting, as returned by GetFarmKeyValue.
        /// </summary>
        private class FarmProperty
        {
            public string Name;
            public string Value;
        }

        #endregion
    }
}

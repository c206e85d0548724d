/*
 * Lists, adds and deletes license entries through a LicenseManager that each action creates anew.
 * The list and add actions get a DataTable back, which Json.NET serializes as an array of row
 * objects keyed by column name and sends with the JSON content type. Errors are logged in full
 * with exp.ToString() and answered with a 400. The add error puts the exception message into a
 * localized template, while the delete error returns only a fixed message.
 */
#region + Using Directives

using System;
using System.Data;
using System.Net;
using System.Reflection;
using System.Web.Mvc;

using Newtonsoft.Json;

using ZenteVex.SVCore;

using Resources;

using WFAdminWeb.Models;

#endregion

namespace WFAdminWeb.Controllers
{
    public class LicenseController : Controller
    {
        #region Variables

        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        static private SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        #endregion

        #region Actions

        public ActionResult Index()
        {
            return View();
        }

        /// <summary>
        /// On success the serialized table is also written to the debug log; the error path returns
        /// early with the 400.
        /// </summary>
        public ActionResult GetAll()
        {
            trace_logger.Entering();
            DataTable allLicenses = null;
            LicenseManager licenseManager;
            try
            {
                logger.Info("Retrieving all the licenses.");
                licenseManager = new LicenseManager();
                allLicenses = licenseManager.RetreiveAllLicenses();
            }
            catch (Exception exp)
            {
                logger.Error("Exception thrown: {0}", exp.ToString());
                return this.HttpStatusResult(HttpStatusCode.BadRequest, exp.Message);
            }

            logger.Info("Serializing all license data.");
            string result = JsonConvert.SerializeObject(allLicenses);
            logger.Debug(result);
            trace_logger.Exiting();
            return Content(result, ContentType.Json);
        }

        /// <summary>
        /// Passes the key to AddLicense and serializes the DataTable it returns in the same way as
        /// GetAll.
        /// </summary>
        public ActionResult Add(string key)
        {
            trace_logger.Entering();
            LicenseManager licenseManager = new LicenseManager();
            DataTable availableLicenses = null;
            try
            {
                logger.Info("Adding the license key into the system.");
                availableLicenses = licenseManager.AddLicense(key);
            }
            catch (Exception exp)
            {
                logger.Error("Exception thrown: {0}", exp.ToString());
                return this.HttpStatusResult(HttpStatusCode.BadRequest, string.Format(Resource.WFAdminWeb_Page_LicensePage_ErrorMessage, exp.Message));
            }

            logger.Info("Serializing all license data.");
            string result = JsonConvert.SerializeObject(availableLicenses);
            logger.Debug(result);
            trace_logger.Exiting();
            return Content(result, ContentType.Json);
        }

        /// <summary>
        /// Any exception from DeleteLicense becomes a 400 with a fixed failure message. Otherwise
        /// the answer is 200 with the success message whatever DeleteLicense returned; the boolean
        /// only decides whether the deletion is logged.
        /// </summary>
        public ActionResult Delete(string hostName)
        {
            trace_logger.Entering();
            LicenseManager licenseManager = new LicenseManager();
            bool deleted = false;
            try
            {
                logger.Info("Deleting the license for host: {0}", hostName);
                deleted = licenseManager.DeleteLicense(hostName);
            }
            catch (Exception exp)
            {
                logger.Error("Exception thrown: {0}", exp.ToString());
                return this.HttpStatusResult(HttpStatusCode.BadRequest, Resource.WFAdminWeb_Page_License_FailedToDeleteMessage);
            }
            if (deleted)
            {
                logger.Info("Deleted license key for the host: {0}", hostName);
            }
            trace_logger.Exiting();
            return this.HttpStatusResult(HttpStatusCode.OK, Resource.WFAdminWeb_Page_License_SuccessfullyDeletedMessage);
        }

        #endregion
    }
}

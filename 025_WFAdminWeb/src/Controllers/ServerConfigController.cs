using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Web;
using System.Web.Mvc;
using ZenteVex.SVCore;
using WFAdminWeb.Models;

namespace WFAdminWeb.Controllers
{
    #region SERVER CONFIG CONTROLLER
    /// <summary>
    /// Administration console for server configuration
    /// </summary>
    public class ServerConfigController : Controller
    {
        #region VARIABLES
        /// <summary>
        /// Logger
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Trace logger
        /// </summary>
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        #endregion

        #region PUBLIC FUNCTIONS

        /// <summary>
        /// Index view method of server configuration
        /// </summary>
        /// <returns>Index view of [ServerConfiguration]</returns>
        public ActionResult Index()
        {
            return View();
        }
        #endregion

        #region PUBLIC FUNCTIONS

        /// <summary>
        /// Plugins view method of server configuration
        /// </summary>
        /// <returns>Plugins view of [ServerConfiguration]</returns>
        public ActionResult Plugins()
        {
            return View();
        }

        /// <summary>
        /// AddPlugin view method of server configuration
        /// </summary>
        /// <returns>AddPlugin view of [ServerConfiguration]</returns>
        public ActionResult AddPlugin()
        {
           
            return View();
        }

        /// <summary>
        /// EditPlugin view method of server configuration
        /// </summary>
        /// <returns>EditPlugin view of [ServerConfiguration]</returns>
        public ActionResult EditPlugin()
        {
            return View();
        }

        /// <summary>
        /// ParticipantResolvers view method of server configuration
        /// </summary>
        /// <returns>ParticipantResolvers view of [ServerConfiguration]</returns>
        public ActionResult ParticipantResolvers()
        {
            return View();
        }

        /// <summary>
        /// EditPR view method of server configuration
        /// </summary>
        /// <returns>EditPR view of [ServerConfiguration]</returns>
        public ActionResult EditPR()
        {
            return View();
        }


        /// <summary>
        /// FormControls view method of server configuration
        /// </summary>
        /// <returns>FormControls view of [ServerConfiguration]</returns>
        public ActionResult FormControls()
        {
            return View();
        }

        /// <summary>
        /// AddFormControl view method of server configuration
        /// </summary>
        /// <returns>AddFormControl view of [ServerConfiguration]</returns>
        public ActionResult AddFormControl()
        {

            return View();
        }

        /// <summary>
        /// EditFormControl view method of server configuration
        /// </summary>
        /// <returns>EditFormControl view of [ServerConfiguration]</returns>
        public ActionResult EditFormControl()
        {
            return View();
        }

        /// <summary>
        /// Retrieves all the server configuration with plugin count
        /// </summary>
        /// <param name="server">server url</param>
        /// <returns>json list of server configuration</returns>
        public ActionResult GetAllDataWithCount(string server)
        {
            trace_logger.Entering();
            ActionResult actionResult = null;
            try
            {
                var serverData = ServerConfigurationClient
                    .GetServerConfigurationDataAndCount(server);
                // if result is HttpStatusCodeResult then set actionResult to (WebService Returned Exception Or Error Code)
                // else set as Json Result
                if (serverData is HttpStatusCodeResult)
                {
                    actionResult = serverData as HttpStatusCodeResult;
                }
                else
                {
                    actionResult = Json(serverData, JsonRequestBehavior.AllowGet);
                }

            }
            catch (Exception exp)
            {
                // log the error in log file
                if (logger.IsErrorEnabled)
                {
                    logger.Error("An Exception occured: {0}.", exp.Message);
                    logger.Error("Stack trace: {0}", exp.StackTrace);
                }
                // Set error response code
                actionResult = this.HttpStatusResult(System.Net.HttpStatusCode.BadRequest, exp.Message);
            }

            trace_logger.Exiting();
            return actionResult;
        }


        /// <summary>
        /// Retrieves all the plugins
        /// </summary>
        /// <param name="url">web application url</param>
        /// <param name="curPage">current page</param>
        /// <param name="pageSize">page size</param>
        /// <returns>json list plugins name and id</returns>
        public ActionResult GetAllPlugins(string url, string curPage, string pageSize, string sortKey, string sortOrder)
        {
            #region TRACE ENTERING
            trace_logger.Entering();
            #endregion

            logger.Info("Retrieving all the plugins for the webapp: {0}", url);
            // Get all plugin in DataTable format; Create IEnumberable for the DataTable.
            DataTable pluginTable = ServerConfigurationClient.GetAllPlugins(url);

            //Calculate the pagination
            int currPageNo = Int32.Parse(curPage);
            int pageSizeTemp = Int32.Parse(pageSize);

            // Count of total record.
            int totalRecords = pluginTable.Rows.Count;

            // Count of total page
            int totalPage = totalRecords % pageSizeTemp == 0 ? (totalRecords / pageSizeTemp) : ((totalRecords / pageSizeTemp) + 1);

            // Record sequence number from.
            int recSeqNoFrom = (currPageNo - 1) * pageSizeTemp + 1;

            // Record sequence number to.
            int recSeqNoTo = currPageNo == totalPage ? totalRecords : currPageNo * pageSizeTemp;

            // Display Message for client
            string displayMessage = string.Empty;

            // If record count is 0 then show no record display message.
            // Else show the display message
            if (totalRecords == 0)
            {
                displayMessage = Resources.Resource.WFAdminWeb_Page_Plugin_NoRecordFound;
            }
            else
            {
                displayMessage = string.Format(Resources.Resource.WFAdminWeb_Page_Plugin_DisplayMessage, recSeqNoFrom, recSeqNoTo, totalRecords);
            }

            //Allows for sorting an IEnumerable in ascending order
            IEnumerable<DataRow> pluginTableEnum = null;

            if (!string.IsNullOrEmpty(sortOrder) && sortOrder.Equals("ascending", StringComparison.OrdinalIgnoreCase))
                pluginTableEnum = pluginTable.AsEnumerable().OrderBy(row => row[sortKey]);

            else if (!string.IsNullOrEmpty(sortOrder) && sortOrder.Equals("descending", StringComparison.OrdinalIgnoreCase))
                pluginTableEnum = pluginTable.AsEnumerable().OrderByDescending(row => row[sortKey]);

            // By default ordering
            else
                pluginTableEnum = pluginTable.AsEnumerable().OrderBy(row => row["Name"]);

            #region DATA ROWS FOR PAGINATION
            // Only retrieving data rows for current page
            var pluginTableTempEnum = pluginTableEnum
                .Select(row => new 
                    { 
                        Name = row["Name"], 
                        Id = row["Id"],
                        MetaData = row["MetaData"]
                    })
                .Skip(recSeqNoFrom - 1)
                .Take(pageSizeTemp);
            #endregion

            // This is mandatory for the JS to populate plugin grid & pagination
            var details = new
            {
                TotalRecord = totalRecords,
                TotalPage = totalPage,
                DataLists = pluginTableTempEnum,
                DisplayMessage = displayMessage
            };

            #region TRACE EXITING
            trace_logger.Exiting();
            #endregion

            return Json(details, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Get the plugins by Name and Default Variant Method
        /// </summary>
        /// <param name="url">web application url</param>
        /// <param name="name">name of the plugin</param>
        /// <param name="def">defintion (default variant) of the plugin</param>
        /// <param name="curPage">current page</param>
        /// <param name="pageSize">page size</param>
        /// <param name="sortKey">column name</param>
        /// <param name="sortOrder">sort order</param>
        /// <returns>filtered plugin with pagination</returns>
        public ActionResult GetPlugins(string url, string name, string def, string curPage, string pageSize, string sortKey, string sortOrder)
        {
            #region TRACE ENTERING
            trace_logger.Entering();
            #endregion

            logger.Info("url: {0}, name: {1}, def: {2}", url, name, def);
            name = name ?? string.Empty;
            def = def ?? string.Empty;

            // Get all plugin in DataTable format; Create IEnumberable for the DataTable.
            DataTable pluginTable = ServerConfigurationClient.GetAllPlugins(url);

            // Filtering out plugins base on Name and Variant
            var totalRecord = pluginTable.AsEnumerable().Where(row => row["Name"].ToString().ToLower().IndexOf(name.ToLower()) >= 0 &&
                             row["MetaData"].ToString().ToLower().Contains(def.ToLower()))
                             .Select(row => new { Name = row["Name"], Id = row["Id"], MetaData = row["MetaData"] }).Count();
            //Calculate the pagination
            int currPageNo = Int32.Parse(curPage);
            int pageSizeTemp = Int32.Parse(pageSize);
            
            // Count of total page
            int totalPage = totalRecord % pageSizeTemp == 0 ? (totalRecord / pageSizeTemp) : ((totalRecord / pageSizeTemp) + 1);

            // Record sequence number from.
            int recSeqNoFrom = (currPageNo - 1) * pageSizeTemp + 1;

            // Record sequence number to.
            int recSeqNoTo = currPageNo == totalPage ? totalRecord : currPageNo * pageSizeTemp;

            // Display Message for client
            string displayMessage = string.Empty;

            // If record count is 0 then show no record display message.
            // Else show the display message
            if (totalRecord == 0)
            {
                displayMessage = Resources.Resource.WFAdminWeb_Page_Plugin_NoRecordFound;
            }
            else
            {
                displayMessage = string.Format(Resources.Resource.WFAdminWeb_Page_Plugin_DisplayMessage, recSeqNoFrom, recSeqNoTo, totalRecord);
            }

            //Allows for sorting an IEnumerable in ascending order
            IEnumerable<DataRow> pluginTableEnum = null;

            if (!string.IsNullOrEmpty(sortOrder) && sortOrder.Equals("ascending", StringComparison.OrdinalIgnoreCase))
                pluginTableEnum = pluginTable.AsEnumerable().Where(row => row["Name"].ToString().ToLower().IndexOf(name.ToLower()) >= 0 &&
                             row["MetaData"].ToString().ToLower().Contains(def.ToLower())).OrderBy(row => row[sortKey]);
            
            // Allows for sorting an Enumerable in descending order
            else if (!string.IsNullOrEmpty(sortOrder) && sortOrder.Equals("descending", StringComparison.OrdinalIgnoreCase))
                pluginTableEnum = pluginTable.AsEnumerable().Where(row => row["Name"].ToString().ToLower().IndexOf(name.ToLower()) >= 0 &&
                             row["MetaData"].ToString().ToLower().Contains(def.ToLower())).OrderByDescending(row => row[sortKey]);

            // By default ordering
            else
                pluginTableEnum = pluginTable.AsEnumerable().Where(row => row["Name"].ToString().ToLower().IndexOf(name.ToLower()) >= 0 &&
                             row["MetaData"].ToString().ToLower().Contains(def.ToLower())).OrderBy(row => row["Name"]);

            #region DATA ROWS FOR PAGINATION
            // Only retrieving data rows for current page
            var pluginTableTempEnum = pluginTableEnum
                    .Select(row => new { Name = row["Name"], Id = row["Id"], MetaData = row["MetaData"] })
                    .Skip(recSeqNoFrom - 1)
                    .Take(pageSizeTemp);
            #endregion

            // This is mandatory for the JS to populate plugin grid & pagination
            var details = new
            {
                TotalRecord = totalRecord,
                TotalPage = totalPage,
                DataLists = pluginTableTempEnum,
                DisplayMessage = displayMessage
            };

            #region TRACE EXITING
            trace_logger.Exiting();
            #endregion

            return Json(details, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Get plugin by Name method
        /// </summary>
        /// <param name="url">web application url</param>
        /// <param name="name">name of the plugin</param>
        /// <returns>plugin data</returns>
        public ActionResult GetPlugin(string url, string name)
        {
            #region TRACE ENTERING
            trace_logger.Entering();
            #endregion

            logger.Info("Url: {0}, Name: {1}", url, name);
            // Get plugin datatable based on the url and plugin id
            DataTable pluginTable = ServerConfigurationClient.GetPlugin(url, name);

            // Convert datatable to json
            var output = Utility.SerializeObjectToJson(pluginTable, new Newtonsoft.Json.JsonConverter[0]);
            logger.Debug(output);

            #region TRACE EXITING
            trace_logger.Exiting();
            #endregion

            return Content(output, ContentType.Json);
        }

        /// <summary>
        /// Add plugin method from UI
        /// </summary>
        /// <param name="url">web application url</param>
        /// <param name="name">name of the plugin</param>
        /// <param name="metadata">plugin meta data</param>
        [HttpPost]
        [ValidateInput(false)]
        public ActionResult AddPlugin(string url, string metadata, string name)
        {
            #region TRACE ENTERING
            trace_logger.Entering();
            #endregion

            logger.Info("Adding Plugin");
            logger.Info("Url: {0}, Name: {1}, MetaData: {2}", url, name, metadata);

            string errorMessage = string.Empty;
            // Add plugin and retrieve the status whether success or failed
            bool isAdded = ServerConfigurationClient.AddPlugin(url, metadata, name, out errorMessage);

            // if not successful then show the error message
            if (!isAdded)
            {
                return this.HttpStatusResult(System.Net.HttpStatusCode.BadRequest, errorMessage);
            }
            else
            {
                // set the temp data to show notification on add view.
                TempData["PluginAddEdit_Key"] = string.Format(Resources.Resource.WFAdminWeb_Page_Plugin_PluginCreated, name);
            }

            logger.Info("Add Plugin Status: {0}", isAdded);

            #region TRACE EXITING
            trace_logger.Exiting();
            #endregion

            return Json(isAdded, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Export plugin method
        /// </summary>
        /// <param name="url">web application url</param>
        /// <param name="name">name of plugin</param>
        /// <returns>exported plugin in csv format</returns>
        public ActionResult Export(string url, string name)
        {
            #region TRACE ENTERING
            trace_logger.Entering();
            #endregion

            // Declared csv content
            string csvContent = string.Empty;

            // Declare Datatable for storing the response of list and single plugin csv.
            DataTable pluginTable = null;

            logger.Info("Url: {0}, Name: {1}", url, name);
            // if name is empty then exports whole plugin else exports the particular plugin.
            if (string.IsNullOrEmpty(name))
            {
                // Get all the plugins from the service.
                pluginTable = ServerConfigurationClient.GetAllPlugins(url);
            }
            else
            {
                // Get the plugin on plugin id.
                pluginTable = ServerConfigurationClient.GetPlugin(url, name);
            }

            // If the plugin row count is > 0 then convert it to csv.
            if ((pluginTable != null) && (pluginTable.Rows.Count > 0))
            {
                // Defining the header mapping
                var columnMapping = new Dictionary<string, string>();
                columnMapping.Add("Name", "NAME");
                columnMapping.Add("MetaData", "DEFINITION");

                // Call to convert it to csv
                csvContent = pluginTable.ToCSV(columnMapping);
            }
            logger.Debug("Plugin CSV content");
            logger.Debug(csvContent);
            // set the plugin csv content to bytes.
            var bytes = System.Text.Encoding.UTF8.GetBytes(csvContent);

            #region TRACE EXITING
            trace_logger.Exiting();
            #endregion

            return File(bytes, ContentType.Attachment, "Plugin.csv");
        }

        /// <summary>
        /// Update plugin method from UI
        /// </summary>
        /// <param name="url">web application url</param>
        /// <param name="id">plugin id</param>
        /// <param name="metadata">plugin metadata</param>
        /// <param name="name">name of the plugin</param>
        [HttpPost]
        [ValidateInput(false)]
        public ActionResult UpdatePlugin(string url, int id, string metadata, string name)
        {
            #region TRACE ENTERING
            trace_logger.Entering();
            #endregion

            logger.Info("Url: {0}, Id: {1}, Name: {2}, Metadata: {3}", url, id, name, metadata);

            string errorMessage = string.Empty;
            // Update plugin and retrieve the status whether success or failed
            bool isUpdated = ServerConfigurationClient.UpdatePlugin(url, id, metadata, name, out errorMessage);

            logger.Info("Update Plugin Status: {0}", isUpdated);
            // if not successful then show the error message
            if (!isUpdated)
            {
                return this.HttpStatusResult(System.Net.HttpStatusCode.BadRequest, errorMessage);
            }
            else
            {
                // set the temp data to show notification on edit view.
                TempData["PluginAddEdit_Key"] = string.Format(Resources.Resource.WFAdminWeb_Page_Plugin_PluginUpdated, name);
            }
            #region TRACE EXITING
            trace_logger.Exiting();
            #endregion
            return Json(isUpdated, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Deletes a plugin
        /// </summary>
        /// <param name="url">web application url</param>
        /// <param name="id">plugin id</param>
        /// <returns>true or false</returns>
        [HttpPost]
        public JsonResult DeletePlugin(string url, int id)
        {

            #region TRACE ENTERING
            trace_logger.Entering();
            #endregion
            logger.Info("Url: {0}, Id: {1}", url, id);
            // Delete plugin and retrieve the status whether success or failed
            bool status = ServerConfigurationClient.DeletePlugin(url, id);

            logger.Info("Delete Plugin Status: {0}", status);
            #region TRACE EXITING
            trace_logger.Exiting();
            #endregion
            return Json(status, JsonRequestBehavior.AllowGet);
        }
        #endregion

        #region PARTICIPANT RESOLVER PAGE CONTROLLER ACTION METHODS
        /// <summary>
        /// Retrieves all the Participant Resolvers from
        /// server configuration
        /// </summary>
        /// <param name="server">server url</param>
        /// <returns>json list of PR meta data</returns>
        [ValidateInput(false)]
        public ActionResult GetAllParticipantResolvers(string server, int pagenumber, int pagesize, string namefilter, string descfilter, string ordersort)
        {
            trace_logger.Entering();
            ActionResult actionResult = null;
            try
            {
                var prData = ServerConfigurationClient
                    .GetAllParticipantResolvers(server, pagenumber, pagesize, namefilter, descfilter, ordersort);
                // if result is HttpStatusCodeResult then set actionResult to (WebService Returned Exception Or Error Code)
                // else set as Json Result
                if (prData is HttpStatusCodeResult)
                {
                    actionResult = prData as HttpStatusCodeResult;
                }
                else
                {
                    actionResult = Json(prData, JsonRequestBehavior.AllowGet);
                }

            }
            catch (Exception exp)
            {
                // log the error in log file
                if (logger.IsErrorEnabled)
                {
                    logger.Error("An Exception occured: {0}.", exp.Message);
                    logger.Error("Stack trace: {0}", exp.StackTrace);
                }
                // Set error response code
                actionResult = this.HttpStatusResult(System.Net.HttpStatusCode.BadRequest, exp.Message);
            }

            trace_logger.Exiting();
            return actionResult;
        }

        /// <summary>
        /// Get the Participant Resolver for editing
        /// </summary>
        /// <returns></returns>
        [ValidateInput(false)]
        public ActionResult GetParticipantResolver(string server, string name)
        {
            trace_logger.Entering();
            ActionResult actionResult = null;
            try
            {

                var participantResolver = ServerConfigurationClient.GetParticipantResolver(server, name);

                // if result is HttpStatusCodeResult then set actionResult to (WebService Returned Exception Or Error Code)
                // else set as Json Result
                if (participantResolver is HttpStatusCodeResult)
                {
                    actionResult = participantResolver as HttpStatusCodeResult;
                }
                else
                {
                    actionResult = Json(participantResolver, JsonRequestBehavior.AllowGet);
                }

            }
            catch (Exception exp)
            {
                // log the error in log file
                if (logger.IsErrorEnabled)
                {
                    logger.Error("An Exception occured: {0}.", exp.Message);
                    logger.Error("Stack trace: {0}", exp.StackTrace);
                }
                // Set error response code
                actionResult = this.HttpStatusResult(System.Net.HttpStatusCode.BadRequest, exp.Message);
            }

            trace_logger.Exiting();
            return actionResult;
        }

        /// <summary>
        /// Updates the Participant Resolver
        /// </summary>
        /// <returns></returns>
        [ValidateInput(false)]
        public ActionResult UpdateParticipantResolver(string server, int id, string param, string name, int status, string variants)
        {
            trace_logger.Entering();
            ActionResult actionResult = null;
            try
            {
                string errorMessage;
                string metaData = "<ParticipantResolver Name='" + SecurityElement.Escape(name) + "' ParmNames='" + SecurityElement.Escape(param) + "' Variants='" +
                                  SecurityElement.Escape(variants) + "' />";
                var participantResolver = ServerConfigurationClient.UpdateParticipantResolver(server, id, metaData, name, status, out errorMessage);

                // if result is HttpStatusCodeResult then set actionResult to (WebService Returned Exception Or Error Code)
                // else set as Json Result
                if (participantResolver is HttpStatusCodeResult)
                {
                    actionResult = participantResolver as HttpStatusCodeResult;
                }
                else
                {
                    // if not successful then show the error message
                    if (!(bool)participantResolver)
                    {
                        return this.HttpStatusResult(System.Net.HttpStatusCode.BadRequest, errorMessage);
                    }
                    else
                    {
                        actionResult = Json(participantResolver, JsonRequestBehavior.AllowGet);

                        // set the temp data to show notification on edit view.
                        TempData["PRMessage"] = string.Format(Resources.Resource.WFAdminWeb_Page_ServerConfig_PRUpdatedSuccessfully, name);
                    }
                }

            }
            catch (Exception exp)
            {
                // log the error in log file
                if (logger.IsErrorEnabled)
                {
                    logger.Error("An Exception occured: {0}.", exp.Message);
                    logger.Error("Stack trace: {0}", exp.StackTrace);
                }
                // Set error response code
                actionResult = this.HttpStatusResult(System.Net.HttpStatusCode.BadRequest, exp.Message);
            }

            trace_logger.Exiting();
            return actionResult;
        }
        #endregion
       
        #region FORM CONTROLS PAGE CONTROLLER ACTION METHODS
        /// <summary>
        /// Retrieves all the Controls from
        /// server configuration
        /// </summary>
        /// <param name="server">server url</param>
        /// <returns>json list of Controls meta data</returns>
        [ValidateInput(false)]
        public ActionResult GetAllInfoPathControls(string server, int pagesize, int pagenumber, string namefilter, string descfilter, string ordersort)
        {
            trace_logger.Entering();
            ActionResult actionResult = null;
            try
            {
                var formControlData = ServerConfigurationClient
                    .GetAllInfoPathControls(server, pagesize, pagenumber, namefilter, descfilter, ordersort);
                // if result is HttpStatusCodeResult then set actionResult to (WebService Returned Exception Or Error Code)
                // else set as Json Result
                if (formControlData is HttpStatusCodeResult)
                {
                    actionResult = formControlData as HttpStatusCodeResult;
                }
                else
                {
                    actionResult = Json(formControlData, JsonRequestBehavior.AllowGet);
                }

            }
            catch (Exception exp)
            {
                // log the error in log file
                if (logger.IsErrorEnabled)
                {
                    logger.Error("An Exception occured: {0}.", exp.Message);
                    logger.Error("Stack trace: {0}", exp.StackTrace);
                }
                // Set error response code
                actionResult = this.HttpStatusResult(System.Net.HttpStatusCode.BadRequest, exp.Message);
            }

            trace_logger.Exiting();
            return actionResult;
        }
        /// <summary>
        /// Export All form controls
        /// </summary>
        /// <param name="server"></param>
        /// <param name="namefilter"></param>
        /// <param name="descriptionfilter"></param>
        /// <returns></returns>
        [ValidateInput(false)]
        public ActionResult ExportControls(string server, string namefilter, string descriptionfilter)
        {
            trace_logger.Entering();
            ActionResult actionResult = null;
            try
            {
                var formControlExportData = ServerConfigurationClient
                    .ExportControls(server.Trim(), namefilter, descriptionfilter);
                // if result is HttpStatusCodeResult then set actionResult to (WebService Returned Exception Or Error Code)
                // else set as file Result
                if (formControlExportData is HttpStatusCodeResult)
                {
                    actionResult = formControlExportData as HttpStatusCodeResult;
                }
                else
                {
                    var bytes = System.Text.Encoding.UTF8.GetBytes(formControlExportData.ToString());

                    actionResult = File(bytes, ContentType.Attachment, "ExportedFormControls.csv");
                }

            }
            catch (Exception exp)
            {
                // log the error in log file
                if (logger.IsErrorEnabled)
                {
                    logger.Error("An Exception occured: {0}.", exp.Message);
                    logger.Error("Stack trace: {0}", exp.StackTrace);
                }
                // Set error response code
                actionResult = this.HttpStatusResult(System.Net.HttpStatusCode.BadRequest, exp.Message);
            }

            trace_logger.Exiting();
            return actionResult;
        }

        /// <summary>
        /// Get the Form Control for editing
        /// </summary>
        /// <returns></returns>
        [ValidateInput(false)]
        public ActionResult GetInfoPathControl(string server, string name)
        {
            trace_logger.Entering();
            ActionResult actionResult = null;
            try
            {

                var formControl = ServerConfigurationClient.GetInfoPathControl(server, name);

                // if result is HttpStatusCodeResult then set actionResult to (WebService Returned Exception Or Error Code)
                // else set as Json Result
                if (formControl is HttpStatusCodeResult)
                {
                    actionResult = formControl as HttpStatusCodeResult;
                }
                else
                {
                    actionResult = Json(formControl, JsonRequestBehavior.AllowGet);
                }

            }
            catch (Exception exp)
            {
                // log the error in log file
                if (logger.IsErrorEnabled)
                {
                    logger.Error("An Exception occured: {0}.", exp.Message);
                    logger.Error("Stack trace: {0}", exp.StackTrace);
                }
                // Set error response code
                actionResult = this.HttpStatusResult(System.Net.HttpStatusCode.BadRequest, exp.Message);
            }

            trace_logger.Exiting();
            return actionResult;
        }

        /// <summary>
        /// Adds the wfInfoPathControl
        /// </summary>
        /// <param name="server"></param>
        /// <param name="variants"></param>
        /// <param name="name"></param>
        /// <param name="clsid"></param>
        /// <returns></returns>
        [ValidateInput(false)]
        public ActionResult AddInfoPathControl(string server, string variants, string name, string clsid)
        {
            trace_logger.Entering();
            ActionResult actionResult = null;
            try
            {
                string errorMessage;

                string metaData = "<Control Name='" + SecurityElement.Escape(name) + "' Variants='" +
                                  SecurityElement.Escape(variants) + "' ClsId='" + SecurityElement.Escape(clsid) + "' />";

                var formControl = ServerConfigurationClient.AddInfoPathControl(server, metaData, name, out errorMessage);

                // if result is HttpStatusCodeResult then set actionResult to (WebService Returned Exception Or Error Code)
                // else set as Json Result
                if (!(formControl is HttpStatusCodeResult))
                {
                    // if not successful then show the error message
                    if (!(bool)formControl)
                    {
                        actionResult = this.HttpStatusResult(System.Net.HttpStatusCode.BadRequest, errorMessage);
                    }
                    else
                    {
                        actionResult = Json(formControl, JsonRequestBehavior.AllowGet);
                        // set the temp data to show notification on edit view.
                        TempData["FormControlMessage"] = string.Format(Resources.Resource.WFAdminWeb_Page_ServerConfig_FormControlAddedSuccessfully, name);
                    }
                }
                else
                {
                    actionResult = formControl as HttpStatusCodeResult;
                }

            }
            catch (Exception exp)
            {
                // log the error in log file
                if (logger.IsErrorEnabled)
                {
                    logger.Error("An Exception occured: {0}.", exp.Message);
                    logger.Error("Stack trace: {0}", exp.StackTrace);
                }
                // Set error response code
                actionResult = this.HttpStatusResult(System.Net.HttpStatusCode.BadRequest, exp.Message);
            }

            trace_logger.Exiting();
            return actionResult;
        }


        /// <summary>
        /// Updates the Control information
        /// </summary>
        /// <returns></returns>
        [ValidateInput(false)]
        public ActionResult UpdateInfoPathControl(string server, int id, string variants, string name, string clsid, int status)
        {
            trace_logger.Entering();
            ActionResult actionResult = null;
            try
            {
                string errorMessage;
                string metaData = "<Control Name='" + SecurityElement.Escape(name) + "' Variants='" +
                                  SecurityElement.Escape(variants) + "' ClsId='" + SecurityElement.Escape(clsid) + "' />";
                var formControl = ServerConfigurationClient.UpdateInfoPathControl(server, id, metaData, name, status, out errorMessage);

                // if result is HttpStatusCodeResult then set actionResult to (WebService Returned Exception Or Error Code)
                // else set as Json Result
                if (!(formControl is HttpStatusCodeResult))
                {
                    // if not successful then show the error message
                    if (!(bool)formControl)
                    {
                        actionResult = this.HttpStatusResult(System.Net.HttpStatusCode.BadRequest, errorMessage);
                    }
                    else
                    {
                        actionResult = Json(formControl, JsonRequestBehavior.AllowGet);

                        // set the temp data to show notification on edit view.
                        TempData["FormControlMessage"] = string.Format(Resources.Resource.WFAdminWeb_Page_ServerConfig_FormControlUpdatedSuccessfully, name);
                    }
                }
                else
                {
                    actionResult = formControl as HttpStatusCodeResult;
                }

            }
            catch (Exception exp)
            {
                // log the error in log file
                if (logger.IsErrorEnabled)
                {
                    logger.Error("An Exception occured: {0}.", exp.Message);
                    logger.Error("Stack trace: {0}", exp.StackTrace);
                }
                // Set error response code
                actionResult = this.HttpStatusResult(System.Net.HttpStatusCode.BadRequest, exp.Message);
            }

            trace_logger.Exiting();
            return actionResult;
        }
        /// <summary>
        /// Delete the Control Information
        /// </summary>
        /// <returns></returns>
        [ValidateInput(false)]
        public ActionResult DeleteInfoPathControl(string server, int id, int pagesize, int pagenumber, string namefilter, string descfilter, string ordersort)
        {
            trace_logger.Entering();
            ActionResult actionResult = null;
            try
            {

                var formControl = ServerConfigurationClient.DeleteInfoPathControl(server, id, pagesize, pagenumber, namefilter, descfilter, ordersort);

                // if result is HttpStatusCodeResult then set actionResult to (WebService Returned Exception Or Error Code)
                // else set as Json Result
                if (formControl is HttpStatusCodeResult)
                {
                    actionResult = formControl as HttpStatusCodeResult;
                }
                else
                {
                    actionResult = Json(formControl, JsonRequestBehavior.AllowGet);
                }

            }
            catch (Exception exp)
            {
                // log the error in log file
                if (logger.IsErrorEnabled)
                {
                    logger.Error("An Exception occured: {0}.", exp.Message);
                    logger.Error("Stack trace: {0}", exp.StackTrace);
                }
                // Set error response code
                actionResult = this.HttpStatusResult(System.Net.HttpStatusCode.BadRequest, exp.Message);
            }

            trace_logger.Exiting();
            return actionResult;
        }
        #endregion
    }
    #endregion
}

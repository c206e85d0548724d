/*
 * Stores uploaded files in the process temp folder under generated unique names and deletes them
 * again by name. Upload saves only the first posted file and returns the generated name. Remove
 * takes such a name and deletes the file if it resolves inside the temp folder and exists.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Web;
using System.Web.Mvc;
using ZenteVex.SVCore;

namespace WFAdminWeb.Controllers
{
    public class FileUploadController : Controller
    {
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        [HttpPost]
        public ActionResult Upload(string name)
        {
            trace_logger.Entering();
            HttpFileCollectionBase files = Request.Files;
            if(files.Count == 0)
            {
                return this.HttpStatusResult(HttpStatusCode.BadRequest, "No file content found.");
            }

            // The name is <name>_<guid with underscores><original extension>, e.g. name report
            // with an upload called data.csv gives report_<guid>.csv; only the extension of the
            // client's file name is kept.
            string strFileName = name + "_" + Guid.NewGuid().ToString().Replace('-', '_') + Path.GetExtension(files[0].FileName);
            logger.Info("Created file unique name: {0}", strFileName);
            string strSaveLocation = Path.GetTempPath();
            // The full-path check rejects a name whose .. segments would place the file outside
            // the temp folder.
            string strCompleteSaveLocation = Path.GetFullPath(strSaveLocation + strFileName);
            if (!strCompleteSaveLocation.StartsWith(Path.GetFullPath(strSaveLocation), StringComparison.OrdinalIgnoreCase))
            {
                logger.Info("File name resolves outside the temporary folder: {0}", strFileName);
                return this.HttpStatusResult(HttpStatusCode.BadRequest, "Invalid file name.");
            }
            logger.Info("Saving file at path: {0}", strCompleteSaveLocation);
            files[0].SaveAs(strCompleteSaveLocation);

            trace_logger.Exiting();
            // The JSON result is sent with a text/plain content type.
            return Json(new { result = strFileName }, "text/plain");
        }

        [HttpPost]
        public void Remove(string name)
        {
            trace_logger.Entering();
            try
            {
                logger.Info("File remove request came for file: {0}", name);
                // An empty name, a name resolving outside the temp folder and a missing file all
                // return without error, and exceptions are only logged, so the caller never
                // receives a failure.
                if (string.IsNullOrEmpty(name))
                {
                    logger.Info("File name is empty. Returning from here.");
                    return;
                }

                string strSaveLocation = Path.GetTempPath();
                string strCompleteFileName = Path.GetFullPath(strSaveLocation + name);
                if (!strCompleteFileName.StartsWith(Path.GetFullPath(strSaveLocation), StringComparison.OrdinalIgnoreCase))
                {
                    logger.Info("File name resolves outside the temporary folder. Returning from here.");
                    return;
                }
                if(System.IO.File.Exists(strCompleteFileName))
                {
                    logger.Info("Deleting file at path: {0}", strCompleteFileName);
                    System.IO.File.Delete(strCompleteFileName);
                }
            }
            catch (Exception ex)
            {
                logger.Error("Exception occured: {0}", ex.Message);
            }

            trace_logger.Exiting();
        }
    }
}

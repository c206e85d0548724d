/*
 * Serves an image file that belongs to a form's cache directory. The handler reads "name" and
 * "formReference" from the request, resolves the form through the configured form source within a
 * transaction context, and asks FormUtility for that form's cache directory. It combines the
 * directory and the file name into a full path, which must lie inside that directory and exist.
 * The bytes are then written inline, with a MIME type chosen from the extension. Any exception,
 * including a missing parameter, becomes a 500 response whose status description is the exception
 * message.
 */
using System;

using System.Reflection;
using System.Web;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

using ZenteVex.Core;

using ZenteVex.Form;

using ZenteVex.SVCore;

using ZenteVex.SharePoint;
using ZenteVex.SharePoint.Impl;

namespace ZenteVex.SharePoint.Page
{
    /// <summary>
    /// returns an image included in a form
    /// </summary>
    public class ComposerImageHandler : IHttpHandler
    {
        #region "LOGGERS"

		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());

        #endregion   
        /// <summary>
        /// Returning false makes ASP.NET create a new handler instance for each request.
        /// </summary>
        public bool IsReusable
        {
            get { return false; }
        }

        public void ProcessRequest(HttpContext context)
        {
            try
            {
                // get the formReference from the querystring
                String directoryPath = null;

                // Request.Params searches the query string, form fields, cookies and server
                // variables, so "name" may come from any of them.
                String filename = context.Request.Params["name"];
                if (String.IsNullOrEmpty(filename))
                {
                    throw new Exception("Missing required parameter: name");
                }

                String formReference = context.Request.Params["formReference"];
                if (String.IsNullOrEmpty(formReference))
                {
                    throw new Exception("Missing required parameter: formReference");
                }

                SPWeb currentWeb = SPControl.GetContextWeb(context);

                IFormSourceFactory formSourceFactory = (IFormSourceFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IFormSourceFactory));

                IFormSource formSource = formSourceFactory.GetFormSource(currentWeb.Url);

                // The wrapper is built from the current web's site and web IDs, and the
                // transaction context supplies the workflow context that carries the configuration
                // context.
                ContextWrapper ctx = SVUtility.GetContextWrapper(currentWeb.Site.ID, currentWeb.ID);

                SVTransactionContext svTransactionContext = new SVTransactionContext(ctx);

                WorkFlow.WFContext wfCtx = svTransactionContext.GetContext();

                SVConfigurationContext configurationContext = wfCtx.GetConfigurationContext();

                IForm form = formSource.GetForm(svTransactionContext, configurationContext, new FormIdentifier(formReference));

                // If this returns null or empty, the current working directory "." is used as the
                // base.
                directoryPath = FormUtility.GetFormCacheDirectory(configurationContext, form.GetFormIdentifier());

                // determine the path to the image static resource
                string basePath = System.IO.Path.GetFullPath(String.IsNullOrEmpty(directoryPath) ? "." : directoryPath);
                // GetFullPath resolves segments such as "..", so "..\other.png" maps to a path
                // outside basePath and then fails the containment check.
                string imagePath = System.IO.Path.GetFullPath(System.IO.Path.Combine(basePath, filename));

                // verify the file exists within the form cache directory
                if (!IsWithinDirectory(basePath, imagePath) || !System.IO.File.Exists(imagePath))
                {
                    throw new Exception("Form image does not exist!");
                }

                // read the image data in to a byte array
                byte[] documentContent = System.IO.File.ReadAllBytes(imagePath);

                if (documentContent != null)
                {                  
                    HttpResponse response = context.Response;

                    response.ClearContent();
                    // Marks the image as inline, using the requested name rather than the resolved
                    // path.
                    response.AddHeader("Content-Disposition", "inline; filename=" + filename);
                    response.AddHeader("Content-Length", documentContent.Length.ToString());
                    response.ContentType = getMIMETypeFromFileName(imagePath);

                    response.BinaryWrite(documentContent);
                    response.Flush();
                }                
            }
            catch (Exception e)
            {
                logger.Error("Exception thrown within ComposerImageHandler: " + e.ToString());
                // The whole failure is reported as status 500, and the exception message becomes
                // the status text.
                context.Response.StatusCode = 500;
                context.Response.StatusDescription = e.Message;
            }
        }

        /// <summary>
        /// Appends a separator to the base before the prefix test, so a base of "C:\cache\form"
        /// does not match "C:\cache\form2\a.png". The comparison is ordinal and ignores case.
        /// </summary>
        private static bool IsWithinDirectory(string basePath, string fullPath)
        {
            string root = basePath;
            if (!root.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()) &&
                !root.EndsWith(System.IO.Path.AltDirectorySeparatorChar.ToString()))
            {
                root += System.IO.Path.DirectorySeparatorChar;
            }
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Lower-cases the extension, so "logo.PNG" maps to "image/png"; a path with no extension,
        /// or with an extension not listed, maps to "application/octet-stream".
        /// </summary>
        private string getMIMETypeFromFileName(string fullPath)
        {
            String extension = System.IO.Path.GetExtension(fullPath);
            if (String.IsNullOrEmpty(extension))
            {
                return "application/octet-stream";
            }

            if (extension.ToLower().Equals(".jpg") || extension.ToLower().Equals(".jpeg"))
            {
                return "image/jpeg";
            }
            else if (extension.ToLower().Equals(".png"))
            {
                return "image/png";
            }
            else if (extension.ToLower().Equals(".gif"))
            {
                return "image/gif";
            }
            else if (extension.ToLower().Equals(".tif") || extension.ToLower().Equals(".tiff"))
            {
                return "image/tiff";
            }
            else if (extension.ToLower().Equals(".bmp"))
            {
                return "image/bmp";
            }
            // Anything else
            return "application/octet-stream";
        }

    }
}

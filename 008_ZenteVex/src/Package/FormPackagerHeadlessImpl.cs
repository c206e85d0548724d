/*
 * Builds a form package without a browser session. A URL for the form render page is built,
 * phantomjs is run on it to write an image into a fresh temporary directory, ImageMagick trims
 * that image, and the form's attachments are written beside it. The two public entry points differ
 * only in where the form data comes from: CreatePackageFromXml stores supplied XML as an item
 * value and names it on the URL, while CreatePackageFromListItem uses the stored list item. Both
 * run under the SharePoint impersonator and call CreatePackageCommon, which calls GetAttachments
 * last and wraps image path, directory and attachment paths in FormPackagerResults.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Xml;
using System.Reflection;
using System.Resources;
using System.Text.RegularExpressions;

using Microsoft.SharePoint;

using ZenteVex.Core;
using ZenteVex.Form;
using ZenteVex.Item;
using ZenteVex.WorkFlow;
using SVCore = ZenteVex.SVCore;
using ZenteVex.SVCore;
using ZenteVex.SharePoint.Impl;
using StructureMap;

namespace ZenteVex.Package
{
	[Pluggable("ZenteVex.Package.FormPackagerHeadlessImpl")]
	class FormPackagerHeadlessImpl : FormPackagerDefaultImpl
	{
        /// <summary>
        /// Static, so the lock around the phantomjs and convert runs covers every instance in the
        /// process, not just this one.
        /// </summary>
        private static object sync = new object();
        private static SVLogger logger = SVLogManager.GetLogger(
			MethodInfo.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger trace_logger = SVLogManager.GetLogger(
			"Trace." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
		private static SVLogger timer_logger = SVLogManager.GetLogger(
		"Timer." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());

        private static ResourceManager rm = new ResourceManager(
            "ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

        /// <summary>
        /// The lowercased type becomes the extension of both image files created in
        /// CreatePackageCommon, e.g. "PNG" gives names ending in ".png".
        /// </summary>
        public FormPackagerHeadlessImpl(string theType)
		{
            _defaultExt = theType.ToLower();
		}

        /// <summary>
        /// Writes the form's attachments into theTemporaryDirectory and returns their full paths.
        /// Files are matched by binding: for each attachment control in the chosen view, every
        /// Attachment element in theAttachmentXml whose Binding equals the control's xd:binding
        /// names a file taken from the list item's attachment folder. Returns an empty array when
        /// the item has no attachment collection or the form or view is not found.
        /// </summary>
        private static string[] GetAttachments(
            SPSite theSite, 
            SPWeb theWeb, 
            string theReferenceId,
            string theAttachmentXml,
            string theViewName, 
            bool useDefaultView, string theTemporaryDirectory)
        {
            trace_logger.Entering();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("TemporaryDirectory: {0}", theTemporaryDirectory);
            }

            String[] ret = new String[0];
            SPListItem item = SVUtility.GetListItem(theReferenceId, theWeb);
            if (item.Attachments != null)
            {
                logger.Info("BRANCH: List item has attachments.");

                IForm form = FormUtility.GetForm(theSite.ID.ToString(), theWeb.ID.ToString(), theReferenceId);
                if (form != null)
                {
                    logger.Info("BRANCH: Form is non-null.");
                    FormViewCollection viewColl = form.GetViewCollection();
                    FormView view = viewColl.GetView(theViewName, useDefaultView);
                    if (view != null)
                    {
                        logger.Info("BRANCH: Form view is non-null.");
                        FormZombie zombie = form.GetFormZombie(view.Viewname);
                        ArrayList attachCtls = zombie.AttachmentControls;

                        // parse the attachment xml
                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(theAttachmentXml);

                        List<string> attachment_list = new List<string>();
                        for (int i = 0; i < attachCtls.Count; i++)
                        {
                            Hashtable ht = (Hashtable)attachCtls[i];
                            string bin = (string)ht["xd:binding"];

                            logger.Debug("Binding: {0}", bin);

                            // An Attachments document with no children gives an empty node list,
                            // so nothing is fetched for this binding.
                            XmlNodeList node_list = doc.SelectNodes("/Attachments/Attachment[@Binding='" + bin + "']");
                            if (node_list != null)
                            {
                                logger.Info("BRANCH: Node list is non-null.");

                                foreach (XmlNode node in node_list)
                                {
                                    string file_name = node.Attributes["Name"].Value;

                                    logger.Debug("Filename: {0}", file_name);

                                    // The file URL is the attachment folder prefix followed by the
                                    // Name attribute exactly as written in the XML.
                                    SPFile shp_file = theWeb.GetFile(item.Attachments.UrlPrefix + file_name);

                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.Debug("Attachment File: {0}", shp_file.Url);
                                    }

                                    byte[] byte_array = shp_file.OpenBinary();

                                    try
                                    {
                                        logger.Info("About to write file.");

                                        string file_path = Path.Combine(theTemporaryDirectory, file_name);

                                        // A name that resolves outside the directory, such as one
                                        // with ".." segments, is logged and skipped instead of
                                        // failing the whole package.
                                        if (!IsInsideDirectory(theTemporaryDirectory, file_path))
                                        {
                                            logger.Error("Attachment file name does not resolve inside the temporary directory: {0}", file_name);
                                            continue;
                                        }

                                        // FileMode.Create replaces a file of the same name, so two
                                        // entries with one Name leave the later content on disk
                                        // and the same path twice in the list.
                                        using (FileStream stream = new FileStream(file_path, FileMode.Create))
                                        {
                                            stream.Write(byte_array, 0, byte_array.Length);
                                        }

                                        attachment_list.Add(file_path);
                                    }
                                    catch (Exception exc)
                                    {
                                        logger.Error("Exception thrown: {0}", exc.ToString());
                                        throw exc;
                                    }
                                }
                            }
                        }
                        // Only paths that were written are returned, ordered by attachment control
                        // and then by matching node.
                        ret = attachment_list.ToArray();
                    }
                }
            }

            logger.Debug("Return: {0}", String.Join(",", ret));

            trace_logger.Exiting();

            return ret;
        }

        /// <summary>
        /// Normalizes both paths and checks that the full path begins with the directory plus one
        /// trailing separator, ignoring case. Example: directory C:\temp\abc and name ..\x.png give
        /// C:\temp\x.png, which does not begin with C:\temp\abc\ and is rejected; the appended
        /// separator also keeps a sibling such as C:\temp\abcd from matching.
        /// </summary>
        private static bool IsInsideDirectory(string theDirectory, string thePath)
        {
            string base_path = Path.GetFullPath(theDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full_path = Path.GetFullPath(thePath);
            return full_path.StartsWith(base_path, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs one package: reads impersonation credentials and install paths from the global
        /// configuration, creates a uniquely named temporary directory, runs phantomjs on thePath
        /// and then convert on its output under the shared lock, and finally adds attachments. A
        /// missing final image is only logged, so the results still carry the expected image path.
        /// </summary>
        private FormPackagerResults CreatePackageCommon(
            SPSite theSite, SPWeb theWeb, string theUrl, string theReferenceId, 
            string theAttachmentXml, string theViewName, bool useDefaultView,
            string thePath)
        {
            trace_logger.Entering();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Path: {0}", thePath);
            }

            FormPackagerResults results;

            // Retrieve configuration values

            SVConfigurationContext config_context = new SVConfigurationContext(theUrl);

            IGlobalConfiguration global_config = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(config_context);

            string impersonation_username = global_config.GetValue(Constants.ZENTEVEX_IMPERSONATION_USERNAME_KEY);
            string impersonation_domain = global_config.GetValue(Constants.ZENTEVEX_IMPERSONATION_DOMAIN_KEY);
            string impersonation_password = global_config.GetPValue(Constants.ZENTEVEX_IMPERSONATION_PASSWORD_KEY);

            string specialized_directory = "\\form\\packager\\";

            string installation_directory = global_config.GetInstallDirectory();
            string install_directory_bin = Path.Combine(installation_directory, "bin");

            string phantomjs_path = Path.Combine(install_directory_bin, "phantomjs.exe");
            string imagemagick_path = Path.Combine(install_directory_bin, "convert.exe");

            // Generate temporary directory

            string target_directory;

            // The result is TempDirectory, then \form\packager\, then a new GUID, so each call
            // gets its own directory and concurrent packages do not share files.
            target_directory =  global_config.GetValue("TempDirectory", @"\Program Files\ZenteVex\temp") + specialized_directory + Guid.NewGuid();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Temporary Directory: {0}", target_directory);
            }

            logger.Info("About to create the temporary directory.");

            Directory.CreateDirectory(target_directory);

            logger.Info("Created the temporary directory.");

            // Two separate random names: phantomjs writes to the first, convert reads it and
            // writes the trimmed copy to the second, which is the path returned in the results.
            string image_phantomjs = Path.Combine(target_directory, Guid.NewGuid().ToString() + "." + _defaultExt);

            string image = Path.Combine(target_directory, Guid.NewGuid().ToString() + "." + _defaultExt);

            // Double quotes in the URL become %22 so they cannot end the quoted argument early; a
            // null path stays null and concatenates as an empty quoted argument.
            string quoted_path = thePath == null ? null : thePath.Replace("\"", "%22");

            // The account and password are quoted so spaces stay within one argument; in the
            // password, backslashes before a quote or the end are doubled and quotes escaped.
            string quoted_password = Regex.Replace(Regex.Replace(impersonation_password ?? "", @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1");

            // Render form to an image using phantomjs, then remove whitespace using ImageMagick

            lock (sync)
            {
                // Both external runs sit inside one lock, so renders and trims from different
                // calls in the process happen one at a time.
                Process p = new Process();

                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.FileName = phantomjs_path;
                p.StartInfo.Arguments = "rasterize.js " + "\"" + quoted_path + "\" " + "\"" +image_phantomjs + "\" " + "\"" + impersonation_domain + @"\" + impersonation_username + "\" \"" + quoted_password + "\" 1000 10000";

                // Same argument line with the password replaced by asterisks so it does not reach
                // the log.
                logger.Debug("phantomjs Arguments: " + "rasterize.js " + "\"" + quoted_path + "\" " + "\"" + image_phantomjs + "\" " + "\"" + impersonation_domain + @"\" + impersonation_username + "\" \"********\" 1000 10000");

                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.WorkingDirectory = install_directory_bin;
                p.Start();

                // Standard output is drained before waiting, because a child that fills the
                // redirected pipe would block and WaitForExit would only time out.
                string y = p.StandardOutput.ReadToEnd();

                logger.Debug("phantomjs Output: " + y);

                // Waits at most 30 seconds; on timeout execution carries on and the output image
                // may be missing or incomplete.
                p.WaitForExit(30000);

                Process q = new Process();

                q.StartInfo.UseShellExecute = false;
                q.StartInfo.RedirectStandardOutput = true;
                q.StartInfo.FileName = imagemagick_path;
                // -trim crops uniform borders; the trimmed result goes to image, and the untrimmed
                // image_phantomjs stays in the directory.
                q.StartInfo.Arguments = "-trim " + "\"" + image_phantomjs + "\" " + "\"" + image + "\"";

                logger.Debug("convert Arguments: " + q.StartInfo.Arguments);

                q.StartInfo.CreateNoWindow = true;
                q.StartInfo.WorkingDirectory = install_directory_bin;
                q.Start();

                string z = q.StandardOutput.ReadToEnd();
                
                logger.Debug("convert output: " + z);

                q.WaitForExit(30000);
            }

            if (!File.Exists(image))
            {
                logger.Error("Image could not be created from form: {0}", thePath);
            }

            // Attachments go into the same directory as the images, so one directory holds the
            // whole package.
            string[] attach_array = GetAttachments(theSite, theWeb, theReferenceId, theAttachmentXml, theViewName, useDefaultView, target_directory);
            results = new FormPackagerResults(image, target_directory, attach_array);

            trace_logger.Exiting();

            return results;
        }

        /// <summary>
        /// Stores theFormXml through ItemFactoryDatabaseImpl to obtain a numeric id, passes that id
        /// on the render URL as hfxml, and deletes the stored value once CreatePackageCommon
        /// returns.
        /// </summary>
        public override FormPackagerResults CreatePackageFromXml(
            string theUrl,
            string theFormXml,
            string theAttachmentXml,
            string theProcessXml,
            string theProcessXslFilename,
            string theReferenceId,
            string theViewName,
            bool theAutoTransformToReadOnly,
            bool useDefaultView,
            bool theEmbeddImagesInline)
        {
            trace_logger.Entering();

            // Log XML

            if (logger.IsDebugEnabled)
            {
                logger.Debug("URL: {0}", theUrl);
                logger.Debug("FormXml: {0}", theFormXml);
                logger.Debug("AttachmentXml: {0}", theAttachmentXml);
                logger.Debug("ProcessXml: {0}", theProcessXml);
                logger.Debug("ProcessXslFilename: {0}", theProcessXslFilename);
                logger.Debug("ReferenceId: {0}", theReferenceId);
                logger.Debug("ViewName: {0}", theViewName);
                logger.Debug("AutoTransformToReadOnly: {0}", theAutoTransformToReadOnly);
                logger.Debug("UseDefaultView: {0}", useDefaultView);
                logger.Debug("EmbeddedImagesInline: {0}", theEmbeddImagesInline);
            }

            FormPackagerResults results = null;

            // The impersonator, the site/web pair and the context wrapper are disposed in reverse
            // order when the blocks exit, including when packaging throws.
            using (IDisposable impersonator = SVUtility.GetSharePointImpersonator())
            {
                using (SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(theUrl))
                {
                    using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(siteWebPair.Site.ID, siteWebPair.Web.ID))
                    {
                        WFContext ctx = contextWrapper.GetContext();
                        ItemFactoryDatabaseImpl item_factory_impl = new ItemFactoryDatabaseImpl();

                        long item_value_id = item_factory_impl.CreateItemValue(ctx, theFormXml);

                        string layouts = "/_layouts";
                        layouts = SVCoreUtility.GetLayoutsPath(siteWebPair.Web.Site.CompatibilityLevel);
                        string url = siteWebPair.Web.Url + layouts + "/fr.sv.aspx";
                        url += "?rid=" + theReferenceId + "&vn=" + theViewName + "&fsph=no&hfxml=" + item_value_id;

                        results = CreatePackageCommon(siteWebPair.Site, siteWebPair.Web, theUrl, theReferenceId, theAttachmentXml, theViewName, useDefaultView, url);

                        // Deletion comes only after packaging, because the render loads a URL that
                        // names this stored value.
                        item_factory_impl.DeleteItemValue(ctx, item_value_id);
                    }
                }
            }

            trace_logger.Exiting();

            return results;
        }

        public override FormPackagerResults CreatePackageFromListItem(string theUrl,
            string theReferenceId,
            string theViewName,
            bool theIncludeAttachments,
            bool theAutoTransformToReadOnly,
            bool useDefaultView,
            bool theEmbeddImagesInline)
        {
            // Forwards with null process XML and null XSL filename.
            return CreatePackageFromListItem(theUrl, theReferenceId, null, null, theViewName, theIncludeAttachments, theAutoTransformToReadOnly, useDefaultView, theEmbeddImagesInline);
        }

        /// <summary>
        /// Creates a package from a list item.
        /// </summary>
        public override FormPackagerResults CreatePackageFromListItem(string theUrl,
            string theReferenceId,
            string theProcessXml,
            string theProcessXslFilename,
            string theViewName,
            bool theIncludeAttachments,
            bool theAutoTransformToReadOnly,
            bool useDefaultView,
            bool theEmbeddImagesInline)
        {
            // Renders the stored list item instead of supplied XML. Returns null when the item is
            // not found or its parent list fails IsFormExList; otherwise attachments come from the
            // item's validated attachment XML, or from an empty Attachments document when they are
            // not wanted.
            trace_logger.Entering();

            // Log XML

            if (logger.IsDebugEnabled)
            {
                logger.Debug("URL: {0}", theUrl);
                logger.Debug("ReferenceId: {0}", theReferenceId);
                logger.Debug("ProcessXml: {0}", theProcessXml);
                logger.Debug("ProcessXslFilename: {0}", theProcessXslFilename);
                logger.Debug("ViewName: {0}", theViewName);
                logger.Debug("IncludeAttachments: {0}", theIncludeAttachments);
                logger.Debug("AutoTransformToReadOnly: {0}", theAutoTransformToReadOnly);
                logger.Debug("UseDefaultView: {0}", useDefaultView);
                logger.Debug("EmbeddedImagesInline: {0}", theEmbeddImagesInline);
            }
            
            FormPackagerResults results = null;

            using (IDisposable impersonator = SVUtility.GetSharePointImpersonator())
            {
                using (SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(theUrl))
                {
                    string layouts = "/_layouts";
                    layouts = SVCoreUtility.GetLayoutsPath(siteWebPair.Web.Site.CompatibilityLevel);
                    string url = siteWebPair.Web.Url + layouts + "/fr.sv.aspx";
                    url += "?rid=" + theReferenceId + "&vn=" + theViewName + "&fsph=no";
                    
                    SPListItem item = SVUtility.GetListItem(theReferenceId, siteWebPair.Web);

                    if (item != null)
                    {
                        if (SVCoreUtility.IsFormExList(item.ParentList))
                        {
                            logger.Info("BRANCH: List Item is non-null.");

                            string attachment_xml;

                            if (theIncludeAttachments)
                            {
                                attachment_xml = SVCoreUtility.GetValidatedAttachmentXML(item);
                            }
                            else
                            {
                                // An empty Attachments root makes GetAttachments find no nodes and
                                // return an empty array.
                                attachment_xml = "<?xml version=\"1.0\"?><Attachments></Attachments>";
                            }

                            results = CreatePackageCommon(siteWebPair.Site, siteWebPair.Web, theUrl, theReferenceId, attachment_xml, theViewName, useDefaultView, url);
                        }
                    }
                }
            }

            trace_logger.Exiting();

            return results;
        }
    }
}

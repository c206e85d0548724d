/*
 * Packages a form stored in a SharePoint list item as one MHT file, a MIME multipart/related
 * archive whose first part is the rendered HTML. The public entry points load the form definition,
 * pick a view, collect history markup from the workflow process and then take one of two routes.
 * Composer forms go to the "hdl" packager, and the image it returns is wrapped in a small HTML
 * page. All other forms are rendered through the view's XSL; attachments and images are downloaded
 * into temp files and their links rewritten to bare file names, then history and process markup is
 * injected and the markup is cleaned and split into short lines. InternalCreateMhtFromHTML turns
 * each temp file into a base64 part whose Content-Location matches those rewritten names, deletes
 * the image files, and returns the attachment paths and the per-call temp directory to the caller.
 * Every HTTP fetch goes through GetWebResponse, which tries three credential setups and returns
 * null rather than throwing.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

using ZenteVex.Form;
using ZenteVex.MIME;
using ZenteVex.SharePoint;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;
using ZenteVex.Core;

using StructureMap;

namespace ZenteVex.Package
{
    /// <summary>
    /// Implementation of the IFormPackager interface which packages
    /// the form information as an MHT file.
    /// </summary>
    [Pluggable("ZenteVex.Package.FormPackagerDefaultImpl", "")]
    public class FormPackagerDefaultImpl : IFormPackager
    {

        #region Private static variables

        /// <summary>
        /// The three loggers share the class name as their category. The "Trace." and "Timer."
        /// prefixes give separate categories, so entry and exit tracing can be switched on apart
        /// from the diagnostic output.
        /// </summary>
        private static ZenteVex.SVCore.SVLogger logger = ZenteVex.SVCore.SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static ZenteVex.SVCore.SVLogger trace_logger = ZenteVex.SVCore.SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static ZenteVex.SVCore.SVLogger timer_logger = ZenteVex.SVCore.SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Supplies the localized text that is written into an attachment's file when the
        /// attachment cannot be downloaded, so the package still holds a readable entry under that
        /// name.
        /// </summary>
        private static System.Resources.ResourceManager rm = new System.Resources.ResourceManager("ZenteVex.ZenteVex", System.Reflection.Assembly.GetExecutingAssembly());


        #endregion

        #region Private member variables

        /// <summary>
        /// Returned by GetDefaultExt. It is protected, so a subclass can report a different
        /// extension without overriding the method.
        /// </summary>
        protected string _defaultExt = "mht";

        #endregion


        #region Constructors

        /// <summary>
        /// All per-call data lives in locals and parameters; the only instance field is
        /// _defaultExt, so one instance can serve repeated packaging calls.
        /// </summary>
        public FormPackagerDefaultImpl()
            : base()
        {
        }


        #endregion

        #region Private static methods

        /// <summary>
        /// Fetches a URL, trying up to three credential setups in a fixed order: explicit
        /// NetworkCredential, then the process's DefaultCredentials, then a CredentialCache
        /// offering the explicit account for Basic and Negotiate. Any exception, including the
        /// WebException that HttpWebRequest raises for an error status, moves on to the next setup.
        /// The method never throws; it returns null only when all three fail, and the caller owns
        /// the returned response.
        /// </summary>
        private static HttpWebResponse GetWebResponse(string theUrl, string theUserName, string thePassword, string theDomain)
        {
            trace_logger.Entering();

            // The password is passed in but is never written to the log; only the URL, user name
            // and domain are.
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Url: {0}", theUrl);
                logger.Debug("UserName: {0}", theUserName);
                logger.Debug("Domain: {0}", theDomain);
            }

            HttpWebResponse hwResponse = null;

            //----------------------------------------
            // First, we will try the NetworkCredential.
            //----------------------------------------
            try
            {
                logger.Info("About to try with the NetworkCredential.");

                // Each attempt builds a new request because an HttpWebRequest cannot be sent again
                // after GetResponse has been called on it.
                HttpWebRequest hwRequest = (HttpWebRequest)WebRequest.Create(theUrl);
                hwRequest.Credentials = new NetworkCredential(theUserName, thePassword, theDomain);
                hwResponse = (HttpWebResponse)hwRequest.GetResponse();

                logger.Info("Got the response with the NetworkCredential.");
            }
            //----------------------------------------
            // The first attempt failed.
            //  Let's try the DefaultCredentials.
            //----------------------------------------
            catch (Exception ex1)
            {
                logger.Warn("Exception thrown (continuing with DefaultCredential): {0}", ex1.ToString());

                try
                {
                    logger.Info("About to try with the DefaultCredentials.");

                    HttpWebRequest hwRequest = (HttpWebRequest)WebRequest.Create(theUrl);
                    // DefaultCredentials carries the identity the process or thread is running as,
                    // so this attempt ignores the configured account.
                    hwRequest.Credentials = CredentialCache.DefaultCredentials;
                    hwResponse = (HttpWebResponse)hwRequest.GetResponse();

                    logger.Info("Got the response with the DefaultCredentials.");
                }
                //----------------------------------------
                // The second attempt failed.
                //  Let's try the CredentialCache.
                //----------------------------------------
                catch (Exception ex2)
                {
                    try
                    {
                        logger.Warn("Exception thrown (continuing with CredentialCache): {0}", ex2.ToString());
                        logger.Info("About to try with the CredentialCache Negotiate and Basic.");

                        HttpWebRequest hwRequest = (HttpWebRequest)WebRequest.Create(theUrl);

                        // The cache is keyed by URI and scheme. Registering both Basic and
                        // Negotiate lets whichever challenge the server sends pick the configured
                        // account.
                        CredentialCache cCache = new CredentialCache();
                        cCache.Add(new System.Uri(theUrl), "Basic", new NetworkCredential(theUserName, thePassword, theDomain));
                        cCache.Add(new System.Uri(theUrl), "Negotiate", new NetworkCredential(theUserName, thePassword, theDomain));
                        hwRequest.Credentials = cCache;

                        hwResponse = (HttpWebResponse)hwRequest.GetResponse();

                        logger.Info("Got the response with the CredentialCache Negotiate and Basic.");
                    }
                    catch (Exception ex3)
                    {
                        logger.Warn("Exception thrown (continuing with null return): {0}", ex3.ToString());

                        // A null result tells callers to retry with the machine host name or to
                        // fall back to placeholder content.
                        hwResponse = null;
                    }
                }
            }

            trace_logger.Exiting();

            return hwResponse;
        }

        /// <summary>
        /// Resolves both paths to absolute form and appends a separator to the base, so that a
        /// sibling such as "C:\t\xy\f" does not match the base "C:\t\x". Example: base "C:\t\x"
        /// with path "C:\t\x\..\y.txt" resolves to "C:\t\y.txt", which does not start with
        /// "C:\t\x\", so the result is false. The comparison ignores case, and a path equal to the
        /// directory itself returns false.
        /// </summary>
        private static bool IsPathInDirectory(string theDirectory, string thePath)
        {
            string baseDir = Path.GetFullPath(theDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(thePath);
            return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Expands every attachment container span in the rendered form. Each container span's id
        /// starts with "svattachmentcontainer_", and its suffix is the container key. For each
        /// container, the method fills the attachment XSL template with the container's binding,
        /// index and key, transforms the attachment XML with it, and downloads every linked file
        /// into theTemporaryDirectory. Each anchor's href is rewritten to the bare file name and
        /// the markup is appended into the span. The result holds the rewritten markup and the
        /// paths of every file written, including error placeholders.
        /// </summary>
        private static ReferencedItemInfo GetAttachments(string theSource, string theAttachmentXml, SPWeb theWeb, string theReferenceId, string theTemporaryDirectory)
        {
            trace_logger.Entering();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Source: {0}", theSource);
                logger.Debug("Attachment XML: {0}", theAttachmentXml);
                logger.Debug("Reference ID: {0}", theReferenceId);
            }

            ReferencedItemInfo results = null;

            if ((theReferenceId != null) && (theReferenceId.Length > 0))
            {
                //--------------------------------------
                // Take care of attachments.
                //  This is the prefix URL to use for retrieving the form attachments.
                //--------------------------------------
                string attachUrlPrefix = "";

                RemoteInterfaceFactory factory = new RemoteInterfaceFactory();

                try
                {
                    // A separate site/web pair is opened from the web's IDs just to read the
                    // item's attachment URL prefix; the finally block disposes it even when the
                    // item lookup throws.
                    SiteWebPair pair = SVCoreUtility.GetSiteWebPair(theWeb.Site.ID, theWeb.ID);
                    try
                    {
                        SPSite siteLocal = pair.Site;
                        SPWeb webLocal = pair.Web;

                        SPListItem listItem = SVUtility.GetListItem(theReferenceId, webLocal);
                        // UrlPrefix is the base URL to which each attachment's file name is
                        // appended further down.
                        attachUrlPrefix = listItem.Attachments.UrlPrefix;
                    }
                    finally
                    {
                        if (pair != null)
                        {
                            ((IDisposable)pair).Dispose();
                        }
                    }

                    // Every attachment URL built below starts with this adjusted prefix.
                    attachUrlPrefix = SVUtility.GetUrlForRequest(attachUrlPrefix);

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Attachment URL Prefix: {0}", attachUrlPrefix);
                    }
                }
                finally
                {
                    if (factory != null)
                    {
                        ((IDisposable)factory).Dispose();
                    }
                }

                ArrayList filenames = new ArrayList();

                // The impersonation account comes from the configuration scoped to this web's URL.
                // User name and domain default to empty strings, and the same three values are
                // passed to every GetWebResponse call below.
                IConfigurationFactory cfgFactory = (IConfigurationFactory)ZenteVex.Core.InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
                SVConfigurationContext cfgSvContext = new SVConfigurationContext(theWeb.Url);
                IConfiguration cfg = cfgFactory.GetConfiguration(cfgSvContext);
                string userName = cfg.GetValue(Constants.ZENTEVEX_IMPERSONATION_USERNAME_KEY, "");
                string password = cfg.GetPValue(Constants.ZENTEVEX_IMPERSONATION_PASSWORD_KEY);
                string domain = cfg.GetValue(Constants.ZENTEVEX_IMPERSONATION_DOMAIN_KEY, "");


                new System.Uri(theWeb.Url);


                XmlDocument srcXmlDocument = new XmlDocument();
                // theSource must be well-formed XML. LoadXml throws otherwise, and nothing here
                // catches it, so the whole packaging call fails.
                srcXmlDocument.LoadXml(theSource);


                // Need to add the namespace to the XML document for use later with the XPath lookup.
                FormUtility.LoadXmlNamespace(srcXmlDocument);


                // Replace each of the span nodes denoting attachments with its markup.
                String configDir = cfg.GetValue("ZenteVexConfigDirectory", "\\Program Files\\ZenteVex\\config");
                // The template is read once per call and copied for each container, so placeholder
                // substitution never changes the shared text.
                string xsl = SVUtility.ReadFile(SVUtility.MakePath(configDir, SVUtility.GetUICultureFilename("ZenteVexAttachmentControlNoUpload.xsl")));
                // Builds a flat "binding=index," list from the attachment XML. Example:
                // attachments (b1,0) and (b2,3) give "b1=0,b2=3,". Every Attachment element must
                // have both attributes, or reading .Value throws.
                string originalIds = "";


                // Always pull the attachment information from the mail item itself and not from the attachment control. this is the most accurate copy of the data.
                XmlDocument oOutlookXmlDocument = new XmlDocument();
                oOutlookXmlDocument.LoadXml(theAttachmentXml);


                foreach (XmlNode node in oOutlookXmlDocument.SelectNodes("//Attachment"))
                {
                    string binding = node.Attributes["Binding"].Value;
                    string index = node.Attributes["Index"].Value;
                    originalIds += binding + "=" + index + ",";
                }

                // The trailing comma leaves an empty last element, which is why the matching loop
                // below stops one short of ids.Length. Example: "b1=0,b2=3," gives
                // ["b1=0","b2=3",""]. With no attachments ids is [""] and the loop runs zero
                // times.
                string[] ids = originalIds.Split(',');


                // Every span is examined, but only those whose id has the container prefix are
                // expanded; the rest are left untouched.
                foreach (XmlNode item in srcXmlDocument.SelectNodes("//span"))
                {
                    string id;
                    if (item.Attributes["id"] != null)
                    {
                        id = item.Attributes["id"].Value;

                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("id: {0}", id);
                        }

                        string compareString = "svattachmentcontainer_";

                        if (id.StartsWith(compareString))
                        {
                            // The remaining suffix is the container key. It fills
                            // $attachmentcontainerkey and is also the fallback index when no
                            // binding matches.
                            id = id.Substring(compareString.Length);

                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("theAttachmentContainerKey: {0}", id);
                            }

                            // A container span must carry a binding attribute; without it, reading
                            // .Value throws.
                            string binding = item.Attributes["binding"].Value;
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Binding: {0}", binding);
                            }


                            // The first unused entry with the same binding supplies the index, and
                            // blanking it hands the next entry to the next container with that
                            // binding. Example: ids ["b1=0","b1=2",""] give the first b1 span
                            // index 0 and the second index 2, and a third b1 span falls back to
                            // its key. A blanked entry splits to [""] and never equals a non-empty
                            // binding.
                            string index = id;
                            for (int i = 0; i < ids.Length-1; i++)
                            {
                                string fields = (string)ids[i];
                                string[] fields2 = fields.Split('=');

                                if (fields2[0] == binding)
                                {
                                    index = fields2[1];
                                    ids[i] = "";
                                    break;
                                }
                            }


                            // Placeholders are replaced as plain text, so each container gets its
                            // own stylesheet with that container's binding, index and key built
                            // in.
                            string attachXsl = xsl;
                            attachXsl = attachXsl.Replace("$svbinding", binding.ToString());
                            attachXsl = attachXsl.Replace("$svindex", index);
                            attachXsl = attachXsl.Replace("$attachmentcontainerkey", id);


                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Attachment XSL: {0}", attachXsl);
                            }


                            // The transform helper takes a stylesheet file name rather than text,
                            // so the filled template is written to a unique temp file and deleted
                            // once the transform returns.
                            string tempFilenameOnServer = System.IO.Path.GetTempFileName();

                            logger.Info("About to write the temporary file.");
                            SVUtility.WriteFile(tempFilenameOnServer, attachXsl);
                            logger.Info("Wrote the temporary file.");


                            logger.Info("About to transform the XML.");
                            // The whole attachment XML is the input; the substituted binding and
                            // index in the stylesheet select which attachments appear in this
                            // container.
                            string results2 = ZenteVex.Plugin.XslTransformationHelper.TransformToString(theAttachmentXml, tempFilenameOnServer);
                            logger.Info("Transformed the XML.");

                            logger.Info("About to delete the temp file.");
                            File.Delete(tempFilenameOnServer);
                            logger.Info("Deleted the temp file.");


                            XmlDocument theAttachmentMarkup = new XmlDocument();

                            logger.Info("About to load the attachment markup.");
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Attachment Markup: {0}", results2);
                            }
                            // The transform output must be a single-rooted XML fragment, because
                            // it is loaded as a document and its root is imported into the form.
                            theAttachmentMarkup.LoadXml(results2);
                            logger.Info("Loaded the attachment markup.");


                            // Do each of the anchor nodes contained within the markup.
                            logger.Info("About to select the anchor nodes.");
                            XmlNodeList aNodes = theAttachmentMarkup.SelectNodes("//a");
                            logger.Info("Selected the anchor nodes.");

                            foreach (XmlNode aNode in aNodes)
                            {
                                logger.Info("About to process an anchor node.");

                                // The anchor text is taken as the attachment's file name. It names
                                // both the download URL and the local file.
                                string name = aNode.InnerText;


                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("Attachment name: {0}", name);
                                }

                                // Anchors with empty text produce no file, and their href stays as
                                // the transform produced it.
                                if ((name == null) || (name.Length == 0))
                                {
                                    logger.Info("About to continue because the attachment name is null or empty.");
                                }
                                else
                                {
                                    string url = attachUrlPrefix + name;


                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.Debug("URL: {0}", url);
                                    }


                                    // Path.Combine returns the second argument unchanged when it
                                    // is rooted, and ".." segments can climb out of the directory.
                                    // The containment check that follows therefore skips such
                                    // names and leaves their anchors unchanged. Example:
                                    // "..\x.txt" resolves outside the directory and is skipped.
                                    tempFilenameOnServer = Path.Combine(theTemporaryDirectory, name);

                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.Debug("Temp Filename: {0}", tempFilenameOnServer);
                                    }

                                    if (!IsPathInDirectory(theTemporaryDirectory, tempFilenameOnServer))
                                    {
                                        logger.Warn("Attachment name resolves outside the temporary directory (continuing): {0}", name);
                                        continue;
                                    }


                                    try
                                    {
                                        logger.Info("About to retrieve the item.");


                                        // First attempt against the URL built from the site's own
                                        // attachment prefix.
                                        HttpWebResponse hwResponse = GetWebResponse(url, userName, password, domain);


                                        if (hwResponse == null)
                                        {
                                            logger.Info("Return WebResponse was null.");

                                            // When all credential setups fail, the host in the URL
                                            // is swapped for this server's machine name. The fetch
                                            // is retried only if that changes the URL, which
                                            // avoids repeating an identical three-attempt
                                            // sequence.
                                            string hostName = System.Environment.MachineName;
                                            if (logger.IsDebugEnabled)
                                            {
                                                logger.Debug("Host Name: {0}", hostName);
                                            }

                                            string tempUrl = url;

                                            url = SVUtility.ReplaceHostname(url, hostName);

                                            if (tempUrl != url)
                                            {
                                                logger.Info("A new URL was formed.  About to try to get the WebResponse using this URL.");

                                                hwResponse = GetWebResponse(url, userName, password, domain);
                                            }
                                        }


                                        if (hwResponse != null)
                                        {
                                            logger.Info("WebResponse was non-null.");


                                            // The body is buffered fully in memory before the file
                                            // is written. FileMode.Create truncates any existing
                                            // file of the same name in the directory.
                                            using (Stream stream = hwResponse.GetResponseStream())
                                            {
                                                MemoryStream ms = new MemoryStream();
                                                byte[] buf = new byte[8192];

                                                int rdl;

                                                while ((rdl = stream.Read(buf, 0, buf.Length)) > 0)
                                                {
                                                    ms.Write(buf, 0, rdl);
                                                }
                                                byte[] str = ms.ToArray();

                                                using (FileStream file = new FileStream(tempFilenameOnServer, FileMode.Create))
                                                {
                                                    file.Write(str, 0, str.Length);
                                                }
                                            }


                                            // Recording the path makes InternalCreateMhtFromHTML
                                            // embed the file as an attachment part.
                                            filenames.Add(tempFilenameOnServer);
                                        }
                                        else
                                        {
                                            // A localized error text is written under the
                                            // attachment's own name, so the rewritten link still
                                            // points to a part inside the archive.
                                            logger.Warn("WebReponse was null (continuing).");

                                            SVUtility.WriteFile(tempFilenameOnServer, rm.GetString("Package.FormPackagerDefaultImpl.AttachmentError"));

                                            filenames.Add(tempFilenameOnServer);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Exceptions get the same treatment as a null response:
                                        // one failed attachment never aborts the package, but a
                                        // failure while writing the placeholder would propagate.
                                        logger.Warn("Exception thrown (continuing): {0}", ex.ToString());

                                        SVUtility.WriteFile(tempFilenameOnServer, rm.GetString("Package.FormPackagerDefaultImpl.AttachmentError"));

                                        filenames.Add(tempFilenameOnServer);
                                    }


                                    // The href becomes the bare file name. This equals the
                                    // Content-Location given to the file's MIME part, which is how
                                    // viewers resolve the link inside the archive.
                                    FileInfo fileInfo = new FileInfo(tempFilenameOnServer);
                                    aNode.Attributes["href"].Value = fileInfo.Name;
                                }
                            }

                            // The root is replaced by the anchor.
                            XmlNode appendee = srcXmlDocument.ImportNode(theAttachmentMarkup.DocumentElement, true);
                            // The whole transformed document, including anchors skipped above,
                            // goes inside the container span after any content the span already
                            // had.
                            item.AppendChild(appendee);
                        }
                    }
                }

                results = new ReferencedItemInfo();
                // Every empty self-closed table element is removed from the serialized markup;
                // only that exact text form is matched.
                results.xml = SVUtility.GetString(srcXmlDocument);
                results.xml = results.xml.Replace("<table />", "");
                results.filenames = filenames;
            }
            else
            {
                // With no reference id, nothing is downloaded, and the returned xml is a fixed
                // empty Attachments document, not the form markup.
                results = new ReferencedItemInfo();
                results.xml = "<?xml version=\"1.0\"?><Attachments></Attachments>";
                results.filenames = new ArrayList();
            }

            trace_logger.Exiting();

            return results;
        }


        /// <summary>
        /// Handles every img element in the markup. When images are not embedded, each src is only
        /// made absolute against the web's scheme and authority. When they are embedded, images on
        /// the web's own authority are downloaded into system temp files, and src is rewritten to
        /// the bare temp file name. The result pairs the rewritten markup with the downloaded
        /// paths.
        /// </summary>
        private static ReferencedItemInfo GetImages(string theSource, SPWeb theWeb, bool theEmbeddImagesInline)
        {
            trace_logger.Entering();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Web Url: {0}", theWeb.Url);
            }

            ArrayList filenames = new ArrayList();

            IConfigurationFactory cfgFactory = (IConfigurationFactory)ZenteVex.Core.InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
            SVConfigurationContext cfgSvContext = new SVConfigurationContext(theWeb.Url);
            IConfiguration cfg = cfgFactory.GetConfiguration(cfgSvContext);
            string userName = cfg.GetValue(Constants.ZENTEVEX_IMPERSONATION_USERNAME_KEY, "");
            string password = cfg.GetPValue(Constants.ZENTEVEX_IMPERSONATION_PASSWORD_KEY);
            string domain = cfg.GetValue(Constants.ZENTEVEX_IMPERSONATION_DOMAIN_KEY, "");
            Uri urlUri = new System.Uri(theWeb.Url);
            string urlPrefix = urlUri.Scheme + "://" + urlUri.Authority;

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Url Prefix: {0}", urlPrefix);
            }

            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(theSource);


            // Need to add the namespace to the XML document for use later with the XPath lookups.
            FormUtility.LoadXmlNamespace(xmlDocument);


            XmlNodeList nodeList = xmlDocument.SelectNodes("//img");

            foreach (XmlNode aNode in nodeList)
            {
                // Every img must have a src attribute, or reading .Value throws.
                string src = aNode.Attributes["src"].Value;

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Image Src: {0}", src);
                }

                string url = src;

                string urlLower = url.ToLower();

                // We need to prepend the prefix to the URL.
                if (!urlLower.StartsWith("http"))
                {
                    url = urlPrefix + src;
                }

                if (!theEmbeddImagesInline)
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Src: {0}", src);
                        logger.Debug("Set image URL: {0}", url);
                    }

                    aNode.Attributes["src"].Value = url;
                }
                else
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Src: {0}", src);
                        logger.Debug("About to retrieve image from URL: {0}", urlPrefix + src);
                    }


                    Uri imgUri;
                    // Only absolute URLs whose authority, including the port, equals the web's are
                    // fetched with the impersonation account. Other images stay external, with
                    // their absolute URL written back into src.
                    if (!Uri.TryCreate(url, UriKind.Absolute, out imgUri) || !string.Equals(imgUri.Authority, urlUri.Authority, StringComparison.OrdinalIgnoreCase))
                    {
                        logger.Warn("Image is not on the site host (not embedded): {0}", url);
                        aNode.Attributes["src"].Value = url;
                        continue;
                    }

                    // A fetch may make up to six requests: three credential setups against the
                    // original host, then three against the machine name.
                    HttpWebResponse hwResponse = GetWebResponse(url, userName, password, domain);
                    logger.Info("Got the Web response.");


                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Web Response: {0}", hwResponse);
                    }


                    if (hwResponse == null)
                    {
                        logger.Info("Return WebResponse was null.");

                        string hostName = System.Environment.MachineName;
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Host Name: {0}", hostName);
                        }

                        string tempUrl = url;

                        url = SVUtility.ReplaceHostname(url, hostName);

                        if (tempUrl != url)
                        {
                            logger.Info("A new URL was formed.  About to try to get the WebResponse using this URL.");

                            hwResponse = GetWebResponse(url, userName, password, domain);
                        }
                    }


                    if (hwResponse != null)
                    {
                        logger.Info("WebResponse was non-null.");


                        logger.Info("About to read the image stream.");
                        // The image is buffered fully and the response stream is closed before any
                        // file is written.
                        using (Stream stream = hwResponse.GetResponseStream())
                        {
                            byte[] str;
                            using (MemoryStream ms = new MemoryStream())
                            {
                                byte[] buf = new byte[8192];
                                int rdl;
                                while ((rdl = stream.Read(buf, 0, buf.Length)) > 0)
                                {
                                    ms.Write(buf, 0, rdl);
                                }
                                str = ms.ToArray();
                            }

                            // GetTempFileName creates an empty ".tmp" file. It is deleted and the
                            // ".tmp" ending is swapped for the image's own extension, so viewers
                            // can infer the type from the name. Example: "C:\Temp\tmpA1.tmp" with
                            // path "/img/logo.png" becomes "C:\Temp\tmpA1.png". The extension
                            // comes from AbsolutePath, so a query string never leaks into it; an
                            // extension with invalid file name characters is dropped.
                            String tempFile = System.IO.Path.GetTempFileName();
                            String fileExtension = Path.GetExtension(imgUri.AbsolutePath);
                            if (fileExtension.IndexOfAny(Path.GetInvalidFileNameChars()) != -1)
                            {
                                fileExtension = "";
                            }

                            File.Delete(tempFile);
                            tempFile = tempFile.Substring(0, tempFile.LastIndexOf("."));
                            tempFile += fileExtension;

                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Final temp file name: {0}", tempFile);
                            }

                            using (FileStream file = new FileStream(tempFile, FileMode.Create))
                            {
                                file.Write(str, 0, str.Length);
                            }

                            // These files sit in the system temp directory, not the per-call
                            // directory; InternalCreateMhtFromHTML deletes each one once it is
                            // embedded.
                            filenames.Add(tempFile);

                            FileInfo fileInfo = new FileInfo(tempFile);
                            aNode.Attributes["src"].Value = fileInfo.Name;
                        }
                        logger.Info("Read the image stream.");
                    }
                    else
                    {
                        // On failure the img keeps its original src, not the absolute URL built
                        // above.
                        logger.Warn("WebResponse was null.");
                    }
                }
            }

            ReferencedItemInfo results = new ReferencedItemInfo();
            results.filenames = filenames;
            results.xml = SVUtility.GetString(xmlDocument);

            trace_logger.Exiting();

            return results;
        }


        /// <summary>
        /// Turns the rendered form into a non-editable view in ordered passes over one parsed
        /// document. Text inputs become readonly, and contentEditable markers are removed. Each
        /// select is replaced by a readonly text input, and insert-item links and attachment hover
        /// handlers are removed. Date pickers are flattened to plain readonly text boxes. The input
        /// must be well-formed XML, and the result has non-breaking spaces written back as
        /// &amp;nbsp; entities.
        /// </summary>
        private string TransformToReadOnly(string theSource)
        {
            trace_logger.Entering();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Before read-only markup modification: {0}", theSource);
            }


            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(theSource);


            XmlNamespaceManager nsMgr = FormUtility.LoadXmlNamespace(xmlDoc);


            // set input fields to readonly
            XmlNodeList nodes = xmlDoc.SelectNodes("//input[@type='text']");
            // Each text input gets readonly="readonly"; other input types, such as check boxes,
            // are left editable.
            foreach (XmlNode n in nodes)
            {
                XmlAttribute att = xmlDoc.CreateAttribute("readonly");
                att.Value = "readonly";
                n.Attributes.Append(att);
            }


            // set contentEditable(s) to false
            nodes = xmlDoc.SelectNodes("//*[@contentEditable='true']", nsMgr);
            // The XPath match is case-sensitive, so only contentEditable exactly "true" is found;
            // the attribute is removed outright rather than set to false.
            foreach (XmlNode n in nodes)
            {
                if (n.Attributes != null)
                {
                    XmlAttribute att = n.Attributes["contentEditable"];
                    if (att != null)
                    {
                        n.Attributes.Remove(att);
                    }
                }
            }


            // convert lists to a readonly textbox
            nodes = xmlDoc.SelectNodes("//select", nsMgr);
            // The replacement input takes only the select's own value attribute; options, id,
            // class and style are not carried over, so a select without a value attribute shows an
            // empty box.
            foreach (XmlNode n in nodes)
            {
                string value_ = "";
                if (n.Attributes["value"] != null && n.Attributes["value"].Value != null)
                {
                    value_ = n.Attributes["value"].Value;
                }

                XmlNode nElement = xmlDoc.CreateElement("input");
                XmlAttribute att = xmlDoc.CreateAttribute("value");
                att.Value = value_;
                nElement.Attributes.Append(att);


                att = xmlDoc.CreateAttribute("type");
                att.Value = "text";
                nElement.Attributes.Append(att);


                att = xmlDoc.CreateAttribute("readonly");
                att.Value = "readonly";
                nElement.Attributes.Append(att);

                n.ParentNode.ReplaceChild(nElement, n);
            }


            // Remove all buttons that have append functionality
            nodes = xmlDoc.SelectNodes("//a[@onclick='javascript:SVFormHandleInsertItem(this);']", nsMgr);
            // Only anchors whose onclick equals this exact string are removed, together with their
            // content.
            foreach (XmlNode n in nodes)
            {
                n.ParentNode.RemoveChild(n);
            }


            // Remove all onmouseover/onmouseout handlers from the show/hiding the attachment review
            nodes = xmlDoc.SelectNodes("//tr", nsMgr);
            // Hover handlers on rows are removed only when they call the controller functions;
            // other onmouseover and onmouseout handlers stay.
            foreach (XmlNode n in nodes)
            {
                XmlAttribute att = n.Attributes["onmouseover"];
                if (att != null && att.Value != null)
                {
                    if (att.Value.IndexOf("SVFormShowController") != -1)
                    {
                        n.Attributes.Remove(att);
                    }
                }

                att = n.Attributes["onmouseout"];
                if (att != null && att.Value != null)
                {
                    if (att.Value.IndexOf("SVFormHideController") != -1)
                    {
                        n.Attributes.Remove(att);
                    }
                }
            }


            // convert datetimepicker(s)
            nodes = xmlDoc.SelectNodes("//div[@xd:xctname='DTPicker']", nsMgr);
            // When the picker div's first child is an input, that input is retyped as text,
            // stretched to full width and made readonly. It is then moved out to sit just after
            // the div, and the div is removed with everything else inside it. A div without
            // children makes input null, and the lines that follow then throw.
            foreach (XmlNode n in nodes)
            {
                XmlNode input = n.FirstChild;
                if (input.Name.ToLower() == "input")
                {
                    if (input.Attributes != null)
                    {
                        if (input.Attributes["type"] != null)
                        {
                            input.Attributes["type"].Value = "text";
                        }

                        if (input.Attributes["class"] != null)
                        {
                            if (input.Attributes["class"].Value.StartsWith("xdDTText")
                                || input.Attributes["class"].Value.StartsWith("xdTextBox"))
                            {
                                // Both date-text and text-box classes are normalized to xdTextBox,
                                // so the flattened input is styled like an ordinary text field.
                                input.Attributes["class"].Value = "xdTextBox";
                            }
                        }

                        // Force the datetime picker to fill the space
                        if (input.Attributes["style"] == null)
                        {
                            XmlAttribute att = xmlDoc.CreateAttribute("style");
                            att.Value = "WIDTH: 100%";
                            input.Attributes.Append(att);
                        }
                        else
                        {
                            input.Attributes["style"].Value = "WIDTH: 100%";
                        }

                        // The attribute is appended before its value is set; this works because
                        // the collection holds the same object.
                        XmlAttribute att2 = xmlDoc.CreateAttribute("readonly");
                        input.Attributes.Append(att2);
                        att2.Value = "readonly";
                    }
                    input.ParentNode.RemoveChild(input);
                    n.ParentNode.InsertAfter(input, n);
                    n.ParentNode.RemoveChild(n);
                }

                // After the move, the siblings checked are those that followed the former div; at
                // most one input and then one button are removed, in that order. If the first
                // child was not an input, these checks run on its siblings inside the div instead.
                XmlNode datetimepickerButton = input.NextSibling;
                if (datetimepickerButton != null && datetimepickerButton.Name.ToLower() == "input")
                {
                    datetimepickerButton.ParentNode.RemoveChild(datetimepickerButton);
                }

                datetimepickerButton = input.NextSibling;
                if (datetimepickerButton != null && datetimepickerButton.Name.ToLower() == "button")
                {
                    datetimepickerButton.ParentNode.RemoveChild(datetimepickerButton);
                }
            }


            string results = SVUtility.GetString(xmlDoc);
            // Serialization emits non-breaking spaces as the raw U+00A0 character; turning them
            // back into &nbsp; makes the output HTML text that XmlDocument can no longer parse.
            results = results.Replace("\xA0" /*nobr*/, "&nbsp;");


            if (logger.IsDebugEnabled)
            {
                logger.Debug("Read-only modified markup: {0}", results);
            }

            trace_logger.Exiting();

            return results;
        }


        /// <summary>
        /// Returns the index of the last character to keep on the current line, searching backwards
        /// from theEnd. It prefers the nearest '&gt;', then the nearest space, and otherwise cuts
        /// at theEnd. Example: "&lt;a&gt;bc d" with start 0 and end 5 finds '&gt;' at 2, so the
        /// line is "&lt;a&gt;".
        /// </summary>
        private int FindSplitPoint(string theMarkup, int theStart, int theEnd)
        {
            int end = theEnd;
            for (; theEnd >= theStart; theEnd--)
            {
                // Find the closing part of an HTML tag
                if (theMarkup[theEnd] == '>')
                    break;
            }

            if (theEnd < theStart)
            {
                theEnd = end;
                // If there is no HTML tag, split at a space
                for (; theEnd >= theStart; theEnd--)
                {
                    if (theMarkup[theEnd] == ' ')
                        break;
                }
            }

            // If no space found, split at initial value
            if (theEnd < theStart)
            {
                theEnd = end;
            }

            return theEnd;
        }

        /// <summary>
        /// Breaks the markup into lines of at most 950 characters by inserting CRLF after the split
        /// points, which keeps every line below the 998-character line limit of Internet mail.
        /// Example: for 2000 characters, the first window is 0 to 949; a line ends at the last
        /// '&gt;' in it and the next window starts just after. Markup of 950 characters or fewer,
        /// including an empty string, is returned unchanged. Breaking after '&gt;' or at a space
        /// keeps rendering unchanged, because HTML treats the added newline as whitespace.
        /// </summary>
        private string SplitLines(string theMarkup)
        {
            System.IO.StringWriter writer = new StringWriter();

            const int MaxLth = 950;
            Int32 start = 0;
            Int32 end = start + (MaxLth - 1);

            while (end < theMarkup.Length - 1)
            {
                int splitPoint = FindSplitPoint(theMarkup, start, end);

                writer.Write(theMarkup.Substring(start, (splitPoint) - start + 1));
                writer.Write("\r\n");
                start = splitPoint + 1;
                end = start + (MaxLth - 1);
            }
            // After the loop this always holds, so the tail from start to the end is written as
            // the last line.
            if (end >= theMarkup.Length - 1)
            {
                writer.Write(theMarkup.Substring(start, (theMarkup.Length) - start));
            }
            writer.Close();
            
            return writer.ToString();
        }

        /// <summary>
        /// Wraps a rendered form image in a minimal HTML page that shows the image and lists links
        /// to the attached files. Both are referenced by bare file name, to match the
        /// Content-Location values set when the parts are built. The page, image and attachments
        /// are then packed by InternalCreateMhtFromHTML under a new per-call temp directory.
        /// </summary>
        private FormPackagerResults InternalCreateMhtFromImage(SPWeb theWeb, string theReferenceId, string theImageFile, string[] attachedFiles)
        {
            trace_logger.Entering();


            IConfigurationFactory cfgFactory = (IConfigurationFactory)ZenteVex.Core.InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
            SVConfigurationContext cfgSvContext = new SVConfigurationContext(theWeb.Url);
            IConfiguration cfg = cfgFactory.GetConfiguration(cfgSvContext);
            // The configured base, "\form\packager\" and a new GUID give every call its own
            // directory. The directory is returned in the results, and nothing in this class
            // deletes it.
            string temporaryDirectory = cfg.GetValue("TempDirectory", "\\Program Files\\ZenteVex\\temp") + "\\form\\packager\\" + Guid.NewGuid().ToString();


            if (logger.IsDebugEnabled)
            {
                logger.Debug("Temporary Directory: {0}", temporaryDirectory);
            }


            logger.Info("About to create the temporary directory.");
            System.IO.Directory.CreateDirectory(temporaryDirectory);
            logger.Info("Created the temporary directory.");


            FileInfo imageFileInfo = new FileInfo(theImageFile);


            ArrayList attachmentList = new ArrayList();
            string theResults = "<html><body><img src=\"" + imageFileInfo.Name + "\" />";

            if (attachedFiles.Length > 0)
            {
                theResults += "<p>Attachments</p><li>";
                for (int i = 0; i < attachedFiles.Length; i++)
                {
                    string fileName = System.IO.Path.GetFileName(attachedFiles[i]);
                    theResults += "<ul><a href=\"" + fileName + "\">" + fileName + "</a></ul>";
                    attachmentList.Add(attachedFiles[i]);
                }
                theResults += "</li>";
            }

            theResults += "</body></html>";

            // The list item supplies the title used as the MIME subject; a missing item makes
            // item.Title throw.
            SPListItem item = SVUtility.GetListItem(theReferenceId, theWeb);


            ArrayList images = new ArrayList();
            // The image is deleted by InternalCreateMhtFromHTML once it is embedded; the attached
            // files are left in place.
            images.Add(theImageFile);


            if (logger.IsDebugEnabled)
            {
                logger.Debug("Title: {0}", item.Title);
                logger.Debug("theResults: {0}", theResults);
            }
            FormPackagerResults results = InternalCreateMhtFromHTML(temporaryDirectory, theResults, item.Title, images, attachmentList);
            
            
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Return: {0}", results);
            }


            trace_logger.Entering();
            return results;
        }

        /// <summary>
        /// Renders a non-composer form through its view XSL and packages it. The steps run in this
        /// order: attachments are expanded, history markup is injected, process markup and styles
        /// are added, and images are handled. Then the optional read-only pass and entity and text
        /// clean-up run, followed by onclick stripping, line splitting, xd attribute removal and
        /// the charset fix. Images are handled after injection so images inside history and process
        /// markup are handled too. Each XML step reparses the current text, so every intermediate
        /// result must stay well-formed until the entity replacements.
        /// </summary>
        private FormPackagerResults InternalCreateMhtFromXml(string theFormXml, string theAttachmentXml, string theProcessXml, string theProcessXslFilename, string theXslFilename, SPWeb theWeb, string theReferenceId, Hashtable theHistoryMarkups, bool theAutoTransformToReadOnly, bool EmbeddImagesInline)
        {
            trace_logger.Entering();


            // Transform the form XML using the appropriate XSL.
            string results = ZenteVex.Plugin.XslTransformationHelper.TransformToString(theFormXml, theXslFilename);



            IConfigurationFactory cfgFactory = (IConfigurationFactory)ZenteVex.Core.InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
            SVConfigurationContext cfgSvContext = new SVConfigurationContext(theWeb.Url);
            IConfiguration cfg = cfgFactory.GetConfiguration(cfgSvContext);
            // Downloaded attachments are written into this per-call directory, which is later
            // handed back to the caller in the results.
            string temporaryDirectory = cfg.GetValue("TempDirectory", "\\Program Files\\ZenteVex\\temp") + "\\form\\packager\\" + Guid.NewGuid().ToString();


            // Create the temporary directory.
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Temporary Directory: {0}", temporaryDirectory);
            }


            logger.Info("About to create the temporary directory.");
            System.IO.Directory.CreateDirectory(temporaryDirectory);
            logger.Info("Created the temporary directory.");


            // Read the attachments and modify the XML appropriately.


            ReferencedItemInfo res = GetAttachments(results, theAttachmentXml, theWeb, theReferenceId, temporaryDirectory);
            // Attachment file paths travel separately from the markup and are only packed at the
            // end.
            ArrayList attachmentList = res.filenames;
            results = res.xml;


            if (logger.IsDebugEnabled)
            {
                logger.Debug("Attachment Markup: {0}", results);
                logger.Debug("Process XML: {0}", theProcessXml);
                logger.Debug("Process XML File Name: {0}", theProcessXslFilename);
            }


            //--------------------------------------------
            // History Markup processing.
            //--------------------------------------------
            if (theHistoryMarkups != null)
            {
                logger.Info("About to process History Controls.");

                XmlDocument srcXmlDocument = new XmlDocument();
                // The markup is parsed once for all history controls and serialized once after the
                // loop.
                srcXmlDocument.LoadXml(results);


                foreach (string spanName in theHistoryMarkups.Keys)
                {

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Span name: {0}", spanName);
                    }


                    // Keys are span ids built by the callers as "history_<identifier>_span". A key
                    // with no matching span is skipped without error.
                    XmlNode elementNode = srcXmlDocument.SelectSingleNode("//span[@id='" + spanName + "']");
                    if (elementNode != null)
                    {
                        logger.Info("Selected span was found.");


                        logger.Info("About to set the markup of the span.");

                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("History Control markup: {0}", (string)theHistoryMarkups[spanName]);
                        }

                        string value = (string)theHistoryMarkups[spanName];

                        XmlDocument markupDocument = new XmlDocument();

                        // Wrapping the fragment in a span gives it a single root, so several
                        // top-level elements or bare text parse. &nbsp; becomes a numeric
                        // character reference because the XML parser knows no named nbsp entity;
                        // any other named HTML entity still makes LoadXml throw.
                        value = "<span>" + value + "</span>";


                        value = value.Replace("&nbsp;", "&#160;");


                        markupDocument.LoadXml(value);

                        XmlNode appendee = srcXmlDocument.ImportNode(markupDocument.DocumentElement, true);
                        elementNode.AppendChild(appendee);

                        logger.Info("Set the markup of the span.");
                    }
                }

                results = SVUtility.GetString(srcXmlDocument);

                logger.Info("Processed History Controls.");

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Results after History Control processing: {0}", results);
                }
            }


            //--------------------------------------------
            // Process (post) markup processing.
            //--------------------------------------------

            if ((theProcessXml != null) && (theProcessXml.Length > 0) && (theProcessXslFilename != null) && (theProcessXslFilename.Length > 0))
            {
                // Runs only when both the process XML and its XSL file name are non-empty. If the
                // markup has no svcontrolcontainer span, the transform output is discarded and the
                // results stay as they were.
                String processMarkup = ZenteVex.Plugin.XslTransformationHelper.TransformToString(theProcessXml, theProcessXslFilename);


                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Process Control Markup: {0}", processMarkup);
                }


                XmlDocument theXmlDocument = new XmlDocument();
                theXmlDocument.LoadXml(results);


                XmlNode elementNode = theXmlDocument.SelectSingleNode("//span[@id='svcontrolcontainer']");


                if (elementNode != null)
                {
                    XmlDocument theDoc = new XmlDocument();
                    theDoc.LoadXml(processMarkup);

                    XmlNode appendee = theXmlDocument.ImportNode(theDoc.DocumentElement, true);
                    elementNode.AppendChild(appendee);


                    // The style element is created before the head check but is attached only when
                    // a head exists; its text defines the sv-tableHeader, sv-tableHeaderText and
                    // sv-dataResults classes.
                    XmlNode node = theXmlDocument.CreateElement("style");
                    elementNode = theXmlDocument.SelectSingleNode("//head");
                    if (elementNode != null)
                    {

                        // Came across a rather odd scenario in which the head node did not exist.
                        //  It's not clear how but a simple null check fixes it.

                        elementNode.AppendChild(node);
                        node.InnerText = @"
.sv-tableHeader{
	border: solid; 
	border-width: 1px; 
	border-color: #95B7F3; 
	background-color: #D3E4FD;
	height: 20px;	
}

.sv-tableHeaderText{
	margin-left: 10px;
	font: Arial;
	font-family: Arial, Verdana, Geneva, Helvetica, sans-serif;
	font-weight: bold;
	color: #074CAF;
	font-size: 12px;	
	text-decoration: none;
	font-style: normal;
	vertical-align:middle;
	line-height: 20px;
	text-align:center;
}

.sv-dataResultsTitle{
	text-align: right;
	margin-top: 3px;
	margin-bottom: 3px;
	margin-right: 8px;	
	padding-right: 4px;
	font-family: Arial, Helvetica, sans-serif;
	font-weight: bold;
	color: #3A5469;
	font-size: 12px;	
	text-decoration: none;
	line-height: 20px;
	border-bottom: solid; 
	border-width: 1px; 
	border-color: #EEEEEE;	
}

.sv-dataResultsText{
	text-align: left;
	margin-top: 3px;
	margin-bottom: 3px;
	margin-left: 8px;
	padding-left:4px;	
	font-family: arial;
	font-weight: normal;
	color: #57626B;
	font-size: 12px;	
	text-decoration: none;
	line-height: 20px;
	border-bottom: solid; 
	border-width: 1px; 
	border-color: #EEEEEE;	
}
";
                    }

                    // Serialized only when the container span was found; otherwise results keep
                    // the text from before this block.
                    results = SVUtility.GetString(theXmlDocument);

                }
            }


            // Take care of images.

            ReferencedItemInfo imageRes = GetImages(results, theWeb, EmbeddImagesInline);
            // Image paths are kept apart from attachment paths because InternalCreateMhtFromHTML
            // deletes image files but keeps attachment files.
            ArrayList images = imageRes.filenames;
            results = imageRes.xml;



            if (logger.IsDebugEnabled)
            {
                logger.Debug("Image XML BEFORE auto-transform: {0}", results);
            }


            if (theAutoTransformToReadOnly)
            {
                // Runs after image handling, so the read-only pass sees src values already
                // rewritten to temp names or absolute URLs.
                results = TransformToReadOnly(results);

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Image XML AFTER auto-transform: {0}", results);
                }
            }


            // Serialization escapes literal "&nbsp;" and "&#183;" text as "&amp;..."; these
            // replacements turn them back into entity references. Empty comment elements are
            // dropped. From here on the markup is treated as HTML text only and is never parsed as
            // XML again.
            results = results.Replace("&amp;nbsp;", "&nbsp;");
            results = results.Replace("&amp;#183;", "&#183;");
            results = results.Replace("\xA0" /*nobr*/, "&nbsp;");
            results = results.Replace("<comment />", "");
            // TRICKY: strip out the onclick handlers that set the attachment review
            StringManipulator manipulator = new StringManipulator(results);
            int end;
            // Each pass finds the next occurrence of the function name, steps back to the
            // preceding onclick, and moves forward past two double quotes; that span is then
            // replaced with nothing. Example: `<a onclick="SVFormInternalSetAttachmentReview(1)">`
            // becomes `<a >`. If no onclick precedes an occurrence, that occurrence is left and
            // the search goes on from after it.
            while (manipulator.Find("SVFormInternalSetAttachmentReview", StringManipulator.FindType.CaseSensitive, StringManipulator.PositionType.PositionAtEnd).Position != -1)
            {
                if (manipulator.ReverseFind("onclick", StringManipulator.FindType.CaseSensitive, StringManipulator.PositionType.PositionAtStart).Position != -1)
                {
                    int start = manipulator.Position;
                    if ((manipulator.Find("\"", StringManipulator.FindType.CaseSensitive, StringManipulator.PositionType.PositionAtEnd).Position != -1)
                        && (manipulator.Find("\"", StringManipulator.FindType.CaseSensitive, StringManipulator.PositionType.PositionAtEnd).Position != -1))
                    {
                        end = manipulator.Position;
                        manipulator.Position = start;
                        manipulator.Replace("", end - start);
                    }
                }
            }
            results = manipulator.Value;

            // Line splitting has to happen before packaging, because the HTML becomes a single
            // MIME text part.
            results = SplitLines(results);
                        
            results = RemoveSchemaAttributes(results);
            

            // Adding charset=utf-8 to the content meta tag matches the charset set on the MIME
            // body part, so viewers decode the text the same way.
            if (results.IndexOf("content=\"text/html\"") != -1)
            {
                results = results.Replace("content=\"text/html\"", "content=\"text/html;charset=utf-8\"");
            }


            if (logger.IsDebugEnabled)
            {
                logger.Debug("Final Results: {0}", results);
            }


            // The list item title becomes the MIME subject of the archive.
            SPListItem item = SVUtility.GetListItem(theReferenceId, theWeb);


            return InternalCreateMhtFromHTML(temporaryDirectory, results, item.Title, images, attachmentList);
        }

        /// <summary>
        /// Builds the archive as a multipart/related message. The HTML is created first so it is
        /// the root part, followed by one base64 part per image and then one per attachment. Each
        /// part's Content-Location is its bare file name, which is what the src and href values
        /// rewritten earlier point to. The message is written to a ".mht" temp file. Image files
        /// are deleted after being read, while attachment files are left for the caller and
        /// returned with the temp directory.
        /// </summary>
        private FormPackagerResults InternalCreateMhtFromHTML(string theTemporaryDirectory, string theResults, string theTitle, ArrayList theImages, ArrayList theAttachments)
        {
            MimeMessage oMessage = new MimeMessage();

            oMessage.SetDate();
            oMessage.Setversion();
            // Sender and recipient are fixed values; they only fill the mail-style headers an MHT
            // file carries.
            oMessage.SetFrom("zentevexadmin", null);
            oMessage.SetTo("zentevexadmin", null);

            string taux = theTitle;


            // This sets the title in the file properties.
            oMessage.SetSubject(taux, null);
            oMessage.SetContentType("multipart/related");
            oMessage.SetBoundary(null);


            // The body part is marked utf-8 to match the charset written into the HTML's content
            // meta tag.
            MimeBody oBody = oMessage.CreatePart();
            oBody.SetCharset("utf-8");
            oBody.SetText(theResults);
            oBody.SetContentType("text/html");


            for (int i = 0, j = theImages.Count; i < j; i++)
            {
                oBody = oMessage.CreatePart();

                oBody.SetTransferEncoding("base64");

                // The file must be read into the part before the delete below; deleting first
                // would make ReadFromFile fail.
                oBody.ReadFromFile(((string)theImages[i]));

                oBody.SetFieldValue("Content-Location", new FileInfo(((string)theImages[i])).Name, null);

                // We are completely done with the image file after it has been embedded into the MHT document,
                // so delete it here to be nice and tidy.
                File.Delete((string)theImages[i]);
            }


            for (int i = 0, j = theAttachments.Count; i < j; i++)
            {
                oBody = oMessage.CreatePart();

                oBody.SetTransferEncoding("base64");

                oBody.ReadFromFile(((string)theAttachments[i]));

                oBody.SetFieldValue("Content-Location", new FileInfo(((string)theAttachments[i])).Name, null);
            }


            StringBuilder message_content = new StringBuilder();
            oMessage.StoreBody(message_content);


            // The temp name is only reserved and freed; ".mht" is appended to the full name.
            // Example: "C:\Temp\tmpB2.tmp" becomes "C:\Temp\tmpB2.tmp.mht".
            string filename = Path.GetTempFileName();
            File.Delete(filename);
            filename += ".mht";
            SVUtility.WriteFile(filename, message_content.ToString());


            // The caller gets the archive path, the per-call temp directory and the attachment
            // paths, which still exist on disk.
            FormPackagerResults mhtFormPackagerResults = new FormPackagerResults(filename, theTemporaryDirectory, (string[])theAttachments.ToArray(typeof(string)));


            if (logger.IsDebugEnabled)
            {
                logger.Debug("Final MHTML: {0}", message_content.ToString());
            }

            trace_logger.Exiting();

            return mhtFormPackagerResults;
        }

        #endregion


        #region Protected methods

        /// <summary>
        /// Packages form XML and attachment XML supplied by the caller rather than read from the
        /// list item. It opens the site and web for theUrl, loads the form, and picks theViewName,
        /// falling back to the default view when useDefaultView allows. It then gathers history
        /// markup and either delegates composer forms to the headless wrapper or renders through
        /// the view's XSL. It returns null when the form or view is not found.
        /// </summary>
        protected FormPackagerResults CreateMhtFromXml(string theUrl, string theFormXml, string theAttachmentXml, string theProcessXml, string theProcessXslFilename, string theReferenceId, string theViewName, bool theAutoTransformToReadOnly, bool useDefaultView, bool theEmbeddImagesInline)
        {
            trace_logger.Entering();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("URL: {0}", theUrl);
                logger.Debug("Form XML: {0}", theFormXml);
                logger.Debug("Attachment XML: {0}", theAttachmentXml);
                logger.Debug("Process XML: {0}", theProcessXml);
                logger.Debug("Process XSL Filename: {0}", theProcessXslFilename);
                logger.Debug("Reference ID: {0}", theReferenceId);
                logger.Debug("View Name: {0}", theViewName);
                logger.Debug("Auto transform: {0}", theAutoTransformToReadOnly);
                logger.Debug("Use Default View: {0}", useDefaultView);
            }


            FormPackagerResults hdlFormPackagerResults = null;


            // Everything, including the packaging itself, runs inside this try, because the SPWeb
            // from the pair is used throughout; the finally block disposes the pair on every exit.
            SiteWebPair pair = SVCoreUtility.GetSiteWebPair(theUrl);
            try
            {
                SPSite theSite = pair.Site;
                SPWeb theWeb = pair.Web;


                SVConfigurationContext svContext = new SVConfigurationContext(theUrl);


                IForm form = null;
                FormViewCollection formViewCollection;
                FormView currentFormView;
                Hashtable markups;


                Guid siteId = theSite.ID;
                form = FormUtility.GetForm(siteId.ToString(), theWeb.ID.ToString(), theReferenceId);


                if (form != null)
                {
                    formViewCollection = form.GetViewCollection();

                    currentFormView = formViewCollection.GetView(theViewName, useDefaultView);

                    if (currentFormView != null)
                    {
                        //--------------------------------------
                        // Form History Packager Results
                        //  The key is the name of the control container that contains the history control.
                        //   The value is the actual markup if the history control.
                        //--------------------------------------
                        markups = new Hashtable();

                        using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(svContext))
                        {
                            WFContext context = contextWrapper.GetContext();


                            // The first process found for the reference id, or null when there is
                            // none, is passed to every history markup generator.
                            object[] theProcesses = WFProcess.QueryByReferenceId(context, theReferenceId, svContext.svDT);


                            WFProcess gotoForm = null;
                            if ((theProcesses != null) && (theProcesses.Length > 0))
                            {
                                gotoForm = (WFProcess)theProcesses[0];
                            }


                            IHistoryMarkupGeneratorFactory markupFactory = (IHistoryMarkupGeneratorFactory)ZenteVex.Core.InstanceFactory.GetInstance().GetClassInstance(typeof(IHistoryMarkupGeneratorFactory));


                            FormZombie fz = form.GetFormZombie(currentFormView.Viewname);
                            if (fz.IsComposerForm)
                            {
                                // For composer forms, the collected history markup is not used,
                                // and the supplied form and attachment XML are ignored in favour
                                // of the "hdl" packager's output.
                                hdlFormPackagerResults = InternalCreateHeadlessWrapper(theUrl, theWeb, theReferenceId, theViewName, false, theAutoTransformToReadOnly, useDefaultView, theEmbeddImagesInline);
                            }
                            else
                            {
                                foreach (Hashtable ht in fz.HistoryControls)
                                {
                                    string theBinding = (string)ht["xd:binding"];
                                    // The key must equal the id of the span holding this history
                                    // control, because InternalCreateMhtFromXml looks the span up
                                    // by this exact id.
                                    string key = "history_" + SVUtility.MakeIdentifier(theBinding) + "_span";


                                    IHistoryMarkupGenerator markupGenerator = markupFactory.CreateGenerator(svContext, ht);
                                    HistoryMarkupGeneratorResults hmgResults = markupGenerator.GetMarkup(context, gotoForm);
                                    // A generator that returns null adds no key, so that span
                                    // receives nothing.
                                    if (hmgResults != null)
                                    {
                                        string html = hmgResults.Html;
                                        markups[key] = html;
                                    }
                                }

                                hdlFormPackagerResults = InternalCreateMhtFromXml(theFormXml, theAttachmentXml, theProcessXml, theProcessXslFilename, currentFormView.Filename, theWeb, theReferenceId, markups, theAutoTransformToReadOnly, theEmbeddImagesInline);
                            }
                        }
                    }
                }
            }
            finally
            {
                if (pair != null)
                {
                    ((IDisposable)pair).Dispose();
                }
            }

            trace_logger.Exiting();

            return hdlFormPackagerResults;
        }


        /// <summary>
        /// Asks the packager registered as "hdl" to package the same list item and treats its
        /// MainFile as the form image. That image, together with the hdl result's attachments, is
        /// then wrapped into an MHT by InternalCreateMhtFromImage. The method never returns null:
        /// it logs which check failed and throws when the result is null or MainFile is empty.
        /// </summary>
        private FormPackagerResults InternalCreateHeadlessWrapper(string theUrl, SPWeb theWeb, string theReferenceId, string theViewName, bool theIncludeAttachments, bool theAutoTransformToReadOnly, bool useDefaultView, bool theEmbeddImagesInline)
        {
            trace_logger.Entering();


            if (logger.IsDebugEnabled)
            {
                logger.Debug("URL: {0}", theUrl);
                logger.Debug("Reference ID: {0}", theReferenceId);
                logger.Debug("View Name: {0}", theViewName);
                logger.Debug("Include Attachments: {0}", theIncludeAttachments);
                logger.Debug("Auto transform: {0}", theAutoTransformToReadOnly);
                logger.Debug("Use Default View: {0}", useDefaultView);
                logger.Debug("EmbedImagesInline: {0}", theEmbeddImagesInline);
            }


            IFormPackager hdlFormPackager = FormPackagerFactory.GetInstance().GetFormPackager("hdl");


            FormPackagerResults hdlFormPackagerResults = hdlFormPackager.CreatePackageFromListItem(theUrl, theReferenceId, theViewName, theIncludeAttachments, theAutoTransformToReadOnly, useDefaultView, theEmbeddImagesInline);


            if ((hdlFormPackagerResults != null) && (hdlFormPackagerResults.MainFile != null) && (hdlFormPackagerResults.MainFile.Length > 0))
            {
                string tempImageFile = hdlFormPackagerResults.MainFile;


                logger.Debug("Generated form image: {0}", tempImageFile);


                return InternalCreateMhtFromImage(theWeb, theReferenceId, tempImageFile, hdlFormPackagerResults.Attachments);
            }

            
            if (hdlFormPackagerResults == null)
            {
                logger.Error("Error generating form image: hdlFormPackagerResults is null");
            }
            else
            {
                logger.Error("Error generating form image: MainFile: {0}", hdlFormPackagerResults.MainFile);
            }

            
            throw new System.Exception("Error creating form image!");
        }


        /// <summary>
        /// The process XML and XSL are passed as null, so the process-markup step of
        /// InternalCreateMhtFromXml is skipped.
        /// </summary>
        protected FormPackagerResults CreateMhtFromListItem(string theUrl, string theReferenceId, string theViewName, bool theIncludeAttachments, bool theAutoTransformToReadOnly, bool useDefaultView, bool theEmbeddImagesInline)
        {
            trace_logger.Entering();

            FormPackagerResults cfpResults = CreateMhtFromListItem(theUrl, theReferenceId, null, null, theViewName, theIncludeAttachments, theAutoTransformToReadOnly, useDefaultView, theEmbeddImagesInline);

            trace_logger.Exiting();

            return cfpResults;
        }

        /// <summary>
        /// Reads FormXml from the list item identified by theReferenceId and packages it. It
        /// returns null when the item is missing, its list fails the form-list check, or the form
        /// definition is not found. Attachment XML is validated from the item only when
        /// theIncludeAttachments is set. The view depends on the workflow state: a completed
        /// process uses the requested view, and anything else uses the post-process view.
        /// </summary>
        protected FormPackagerResults CreateMhtFromListItem(string theUrl, string theReferenceId, string theProcessXml, string theProcessXslFilename, string theViewName, bool theIncludeAttachments, bool theAutoTransformToReadOnly, bool useDefaultView, bool theEmbeddImagesInline)
        {
            trace_logger.Entering();


            if (logger.IsDebugEnabled)
            {
                logger.Debug("URL: {0}", theUrl);
                logger.Debug("Reference ID: {0}", theReferenceId);
                logger.Debug("Process XML: {0}", theProcessXml);
                logger.Debug("Process XSL Filename: {0}", theProcessXslFilename);
                logger.Debug("View Name: {0}", theViewName);
                logger.Debug("Include Attachments: {0}", theIncludeAttachments);
                logger.Debug("Auto Transform to Read Only: {0}", theAutoTransformToReadOnly);
                logger.Debug("Use Default: {0}", useDefaultView);
            }


            FormPackagerResults hdlFormPackagerResults = null;


            SiteWebPair pair = SVCoreUtility.GetSiteWebPair(theUrl);
            try
            {
                SPSite theSite = pair.Site;
                SPWeb theWeb = pair.Web;


                SPListItem li = SVUtility.GetListItem(theReferenceId, theWeb);

                SVConfigurationContext svContext = new SVConfigurationContext(theUrl);


                IForm form = null;


                Guid siteId = theSite.ID;
                form = FormUtility.GetForm(siteId.ToString(), theWeb.ID.ToString(), theReferenceId);


                if ((li != null) && (SVCoreUtility.IsFormExList(li.ParentList)) && (form != null))
                {
                    logger.Info("List Item is non-null.");


                    // A null FormXml field makes ToString throw.
                    string theXml = li["FormXml"].ToString();
                    string attachmentXml;


                    if (theIncludeAttachments)
                    {
                        attachmentXml = SVCoreUtility.GetValidatedAttachmentXML(li);
                    }
                    // Set it to something benign so the XSLT processor has something valid to work with.
                    else
                    {
                        // An Attachments document without Attachment elements gives GetAttachments
                        // an empty index list, so every container falls back to its key and
                        // usually lists nothing.
                        attachmentXml = "<?xml version=\"1.0\"?><Attachments></Attachments>";
                    }


                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Form XML: {0}", theXml);
                        logger.Debug("Attachment XML: {0}", attachmentXml);
                    }


                    FormViewCollection formViewCollection = form.GetViewCollection();
                    FormView formView = null;

                    //--------------------------------------
                    // Form History Packager Results
                    //  The key is the name of the control container that contains the history control.
                    //   The value is the actual markup if the history control.
                    //--------------------------------------
                    Hashtable markups = new Hashtable();


                    using (ContextWrapper contextWrapper = SVUtility.GetContextWrapper(svContext))
                    {
                        WFContext context = contextWrapper.GetContext();


                        object[] theProcesses = WFProcess.QueryByReferenceId(context, theReferenceId, svContext.svDT);


                        WFProcess gotoForm = null;
                        if ((theProcesses != null) && (theProcesses.Length > 0))
                        {
                            gotoForm = (WFProcess)theProcesses[0];
                        }


                        // If the process is completed, draws from the requested view;
                        // otherwise, draws from the post-process view.
                        if ((gotoForm != null) && (gotoForm.getStatus() == WFProcessState.Completed))
                        {
                            // With no process at all, gotoForm is null and the post-process view
                            // is used.
                            formView = formViewCollection.GetView(theViewName, useDefaultView);
                        }
                        else
                        {
                            // Always use the post-processed view.
                            formView = formViewCollection.GetView("ZenteVexPostProcessView", true);
                        }


                        if (formView != null)
                        {
                            IHistoryMarkupGeneratorFactory markupFactory = (IHistoryMarkupGeneratorFactory)ZenteVex.Core.InstanceFactory.GetInstance().GetClassInstance(typeof(IHistoryMarkupGeneratorFactory));


                            FormZombie fz = form.GetFormZombie(formView.Viewname);
                            if (fz.IsComposerForm)
                            {
                                // Composer forms skip history markup and XSL rendering; the "hdl"
                                // packager produces the image instead.
                                hdlFormPackagerResults = InternalCreateHeadlessWrapper(theUrl, theWeb, theReferenceId, theViewName, theIncludeAttachments, theAutoTransformToReadOnly, useDefaultView, theEmbeddImagesInline);
                            }
                            else
                            {
                                foreach (Hashtable ht in fz.HistoryControls)
                                {
                                    string theBinding = (string)ht["xd:binding"];
                                    string key = "history_" + SVUtility.MakeIdentifier(theBinding) + "_span";


                                    IHistoryMarkupGenerator markupGenerator = markupFactory.CreateGenerator(svContext, ht);
                                    HistoryMarkupGeneratorResults hmgResults = markupGenerator.GetMarkup(context, gotoForm);


                                    // Unlike CreateMhtFromXml, every history control gets a key,
                                    // with an empty string when no markup comes back, so its span
                                    // receives an empty wrapper span.
                                    string value = "";
                                    if (hmgResults != null)
                                    {
                                        value = hmgResults.Html;
                                    }


                                    markups[key] = value;
                                }

                                hdlFormPackagerResults = InternalCreateMhtFromXml(theXml, attachmentXml, theProcessXml, theProcessXslFilename, formView.Filename, theWeb, theReferenceId, markups, theAutoTransformToReadOnly, theEmbeddImagesInline);
                            }
                        }
                    }
                }
            }
            finally
            {
                if (pair != null)
                {
                    ((IDisposable)pair).Dispose();
                }
            }


            if (logger.IsDebugEnabled)
            {
                logger.Debug("Return: {0}", hdlFormPackagerResults);
            }


            trace_logger.Exiting();

            return hdlFormPackagerResults;
        }

        /// <summary>
        /// Removes every xd-prefixed attribute with a non-empty double-quoted value, together with
        /// its leading space. Example: `&lt;span xd:binding="my:f1"&gt;` becomes `&lt;span&gt;`.
        /// Attributes with empty values or single quotes do not match and stay.
        /// </summary>
        private string RemoveSchemaAttributes(string strXml)
        {
            return System.Text.RegularExpressions.Regex.Replace(strXml, @" xd:[0-9a-zA-Z]+=\""[^""]+?\""", "");
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Virtual, so a subclass can change how XML-based packages are produced while the private
        /// pipeline stays the same.
        /// </summary>
        public virtual FormPackagerResults CreatePackageFromXml(string theUrl, string theFormXml, string theAttachmentXml, string theProcessXml, string theProcessXslFilename, string theReferenceId, string theViewName, bool theAutoTransformToReadOnly, bool useDefaultView, bool theEmbeddImagesInline)
        {
            trace_logger.Entering();

            FormPackagerResults fpdResults =  CreateMhtFromXml(theUrl, theFormXml, theAttachmentXml, theProcessXml, theProcessXslFilename, theReferenceId, theViewName, theAutoTransformToReadOnly, useDefaultView, theEmbeddImagesInline);

            trace_logger.Exiting();

            return fpdResults;
        }

        public virtual FormPackagerResults CreatePackageFromListItem(string theUrl, string theReferenceId, string theViewName, bool theIncludeAttachments, bool theAutoTransformToReadOnly, bool useDefaultView, bool theEmbeddImagesInline)
        {
            trace_logger.Entering();

            // This forwards to the public virtual overload rather than straight to the protected
            // method, so overriding that overload also changes this one.
            FormPackagerResults cfpResults = CreatePackageFromListItem(theUrl, theReferenceId, null, null, theViewName, theIncludeAttachments, theAutoTransformToReadOnly, useDefaultView, theEmbeddImagesInline);

            trace_logger.Exiting();

            return cfpResults;
        }

        public virtual FormPackagerResults CreatePackageFromListItem(string theUrl, string theReferenceId, string theProcessXml, string theProcessXslFilename, string theViewName, bool theIncludeAttachments, bool theAutoTransformToReadOnly, bool useDefaultView, bool theEmbeddImagesInline)
        {
            trace_logger.Entering();

            // The process XML and XSL given here reach the process-markup step only when both are
            // non-empty.
            FormPackagerResults cfpResults = CreateMhtFromListItem(theUrl, theReferenceId, theProcessXml, theProcessXslFilename, theViewName, theIncludeAttachments, theAutoTransformToReadOnly, useDefaultView, theEmbeddImagesInline);

            trace_logger.Exiting();

            return cfpResults;
        }

        /// <summary>
        /// Returns "mht" unless a subclass sets _defaultExt to something else.
        /// </summary>
        public string GetDefaultExt()
        {
            return _defaultExt;
        }

        #endregion
    }
}

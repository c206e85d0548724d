/*
 * Collects SharePoint helper routines: building item URLs, escaping text for script literals,
 * rebinding a process XML definition to a web, queuing e-mail as a service entry, applying
 * item-level permissions, looking up MIME types, and caching WSDL and timestamp files on disk.
 * GetItemUrl relies on GetDisplayForm and AddNoCacheArgument. The WSDL members form one chain:
 * GetWSDLLocation calls RewriteWSDL, and RewriteWSDL calls RewriteFileData; ShouldClearCache also
 * writes through RewriteFileData. GetMimeType fills the class-wide mimeTypes table once, guarded
 * by a lock on that table and the mimeTypesInitialized flag. ProcessItemPermissions serializes its
 * work per list item with a named mutex.
 */
using System;
using System.Data.SqlClient;
using System.Resources;
using System.Threading;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

using System.Collections;
using System.DirectoryServices;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

using ZenteVex.Core;
using ZenteVex.Service;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;
using ZenteVex.WorkFlow.Eval;
using ZenteVex.Form;


namespace ZenteVex.SharePoint.Impl
{
    public partial class SVUtility
    {
        /// <summary>
        /// Picks one of three URL shapes from the item's parent list: a document library file, a
        /// form list entry in short or long form, or the list's display form. In every branch the
        /// result goes through GetUrlForRequest before it is returned. An assignment ID of 0 adds
        /// no assignment argument, and smallFormReferenceUrl matters only for form lists.
        /// </summary>
        public static string GetItemUrl(SPListItem theListItem, long theAssignmentId, bool smallFormReferenceUrl)
        {
            trace_logger.Entering();
            String url = null;
            // The literal default is replaced on the next line; the layouts path actually used
            // depends on the site's compatibility level.
            String layoutsPath = "/_layouts";
            layoutsPath = SVCoreUtility.GetLayoutsPath(theListItem.Web.Site.CompatibilityLevel);
            if (theListItem.ParentList is SPDocumentLibrary)
            {
                logger.Info("The SPList is a document library.");
                // Joins the parent web URL and the file's Url with a single slash.
                url = theListItem.ParentList.ParentWeb.Url + "/" + theListItem.File.Url;
            }
            else if (SVCoreUtility.IsFormExList(theListItem.ParentList))
            {
                logger.Info("The SPList is a ZenteVex form list.");
                logger.Info("About to get the SPSite.");
                SPSite site = theListItem.ParentList.ParentWeb.Site;
                logger.Info("Got the SPSite.");
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Site: {0}", site);
                }
                logger.Info("About to get the SPWeb.");
                SPWeb web = theListItem.ParentList.ParentWeb;
                logger.Info("Got the SPWeb.");
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Web: {0}", web);
                }
                logger.Info("About to get the reference id.");
                // The reference ID is used by both the short and the long form-list URL.
                String refId = GetReferenceId(theListItem);
                logger.Info("Got the reference id.");
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Reference ID: {0}", refId);
                }
                if (smallFormReferenceUrl)
                {
                    // path is empty, so the result is webUrl + layoutsPath + "/fr.sv.aspx?rid=" +
                    // refId; with layouts "/_layouts", refId "R1" and assignment 5 that gives
                    // webUrl + "/_layouts/fr.sv.aspx?rid=R1&aid=5".
                    String path = "";
                    String webUrl = web.Url;
                    url = webUrl + layoutsPath + path + "/fr.sv.aspx?rid=" + refId;
                    if (theAssignmentId != 0)
                    {
                        url += "&aid=" + theAssignmentId;
                    }
                }
                else
                {
                    #region 3.0 style forms
                    logger.Info("About to get the SPFolder.");
                    // The long form needs the form template stored in the forms library folder,
                    // found by the list title plus ".xsn".
                    SPFolder folder = web.GetFolder(SVConstants.FORMSLIBRARY_NAME);
                    logger.Info("Got the SPFolder.");
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Folder: {0}", folder);
                    }
                    logger.Info("About to get the list name.");
                    String listName = theListItem.ParentList.Title;
                    logger.Info("Got the list name.");
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("List Name: {0}", listName);
                    }
                    logger.Info("About to get the SPFile.");
                    SPFile file = folder.Files[listName + ".xsn"];
                    logger.Info("Got the SPFile.");
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("File: {0}", file);
                        logger.Debug("File URL: {0}", file.Url);
                    }
                    logger.Info("About to get the item id.");
                    // This ID belongs to the template file's list item, not to the item being
                    // linked, and goes into the FormIdentifier.
                    int id = file.Item.ID;
                    logger.Info("Got the item id.");
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Item ID: {0}", id);
                    }
                    logger.Info("About to get the version.");
                    int version = 0;
                    // If SVVersion is empty or not boxed as an int, the cast throws, the warning
                    // is logged and version stays 0.
                    try
                    {
                        version = (int)theListItem["SVVersion"];
                    }
                    catch
                    {
                        logger.Warn("SVVersion is null (continuing)");
                    }
                    logger.Info("Got the version.");
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Version: {0}", version);
                    }
                    logger.Info("About to create the FormIdentifier.");
                    // The identifier is built from the site ID, the web ID, the template item ID
                    // and the version, all as strings.
                    String formIdentifier = new FormIdentifier(site.ID.ToString(),
                        web.ID.ToString(), id.ToString(), version.ToString())
                        .GetStringIdentifier();
                    logger.Info("Created the FormIdentifier.");
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Form Identifier: {0}", formIdentifier);
                    }
                    String path = "";
                    // The list title is URL-encoded twice, as SVLibraryName and as ListName. The
                    // reference ID is appended unencoded, and AssignmentId is added only when it
                    // is non-zero.
                    url = web.Url + layoutsPath + path + "/fill_out_form.zentevex.aspx" +
                    "?SVFormReference=" + formIdentifier +
                    "&SVLibraryName=" + SPEncode.UrlEncode(theListItem.ParentList.Title) +
                    "&ReferenceId=" + refId +
                    "&ListName=" + SPEncode.UrlEncode(theListItem.ParentList.Title) +
                    (theAssignmentId != 0 ? "&AssignmentId=" + theAssignmentId : "");
                    // The URL already contains '?', so the nocache GUID is appended with '&'.
                    url = AddNoCacheArgument(url);
                    #endregion
                }
            }
            else
            {
                // Other lists link to their display form. GetDisplayForm falls back to
                // "DispForm.aspx" when the form can't be read, and the item is selected by its ID
                // query argument.
                url = theListItem.ParentList.ParentWeb.Url + "/" +
                    GetDisplayForm(theListItem.ParentList) + "?" + "ID=" + theListItem.ID;
            }
            url = GetUrlForRequest(url);
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Return: {0}", url);
            }
            trace_logger.Exiting();
            return url;
        }

        /// <summary>
        /// Passes straight through to SVCoreUtility.ConvertObject.
        /// </summary>
        public static Object ConvertObject(String theValue, String
            theType)
        {
            return SVCoreUtility.ConvertObject(theValue, theType);
        }

        /// <summary>
        /// For any UI culture except en-US, inserts the culture name before the last extension;
        /// under fr-FR, "strings.xml" becomes "strings.fr-FR.xml". The name must contain a dot,
        /// because index -1 would make Substring throw.
        /// </summary>
        public static String GetUICultureFilename(String theFilename)
        {
            String result = theFilename;
            String currentCulture = System.Threading.Thread.
                CurrentThread.CurrentUICulture.ToString();
            if (currentCulture != "en-US")
            {
                int index = theFilename.LastIndexOf(".");
                result = theFilename.Substring(0,index)
                    + "."+currentCulture+theFilename.Substring(index);
            }
            return result;
        }

        // Escapes a string for use inside a script string literal.
        public static string ScriptEncode(string str)
        {
            // A null input gives null rather than an empty string.
            if (str == null)
                return null;

            // Reserves 255 extra characters, since escapes make the output longer than the input.
            StringBuilder results = new StringBuilder(str.Length + 255);

            for (int i = 0; i < str.Length; i++)
            {
                char c = str[i];
                if (c > 255)
                {
                    results.Append("\\u");
                    int highByte = c >> 8;
                    if (highByte >= 16)
                        results.Append(highByte.ToString("X",
                            CultureInfo.InvariantCulture));
                    else
                        results.Append("0" + highByte.ToString("X",
                            CultureInfo.InvariantCulture));
                    // Masking with 255 keeps only the low 8 bits of the character.
                    int lowByte = c & (char)255;
                    if (lowByte >= 16)
                        results.Append(lowByte.ToString("X",
                            CultureInfo.InvariantCulture));
                    else
                        results.Append("0" + lowByte.ToString("X",
                            CultureInfo.InvariantCulture));
                    continue;
                }

                switch (c)
                {
                    case '"':
                        results.Append("\\u0022"); break;
                    case '\'':
                        results.Append("\\u0027"); break;
                    case '+':
                        results.Append("\\u002b"); break;
                    case '<':
                        results.Append("\\u003c"); break;
                    case '>':
                        results.Append("\\u003e"); break;
                    case '\\':
                        results.Append(@"\\"); break;
                    case '\r':
                        results.Append(@"\r"); break;
                    case '\n':
                        results.Append(@"\n"); break;
                    default:
                        results.Append(c); break;
                }
            }

            return results.ToString();
        }

        /// <summary>
        /// Loads a process definition, points its Process element at the web found from theUrl,
        /// rebuilds its SharePointRoles and SharePointUsers lists from that web, and returns the
        /// document re-serialized with indentation. The Process element must already carry SPSite,
        /// SPSiteGUID, SPDoc and Status, plus Name when a name is given, or the attribute access
        /// throws. A missing Process, SharePointRoles or SharePointUsers element raises an
        /// exception with a resource message.
        /// </summary>
        public static string AdjustProcessToWeb(string theProcess, string
            theUrl, string theListName, string theProcessName)
        {
            trace_logger.Entering();
            XmlDocument doc = new XmlDocument();
            String newProcess = theProcess;

            // Keeps the input's whitespace nodes when the XML is loaded.
            doc.PreserveWhitespace = true;
            doc.LoadXml(newProcess);

            // The site and web are disposed with the pair, so every SharePoint read happens inside
            // this block.
            using (SiteWebPair pair = SVCoreUtility.
                GetSiteWebPair(theUrl))
            {
                SPSite site = pair.Site;
                SPWeb web = pair.Web;

                XmlNode processNode = doc.SelectSingleNode(
                    "/HomeNet/Process");
                if (processNode == null)
                {
                    throw new Exception(
                        rm.GetString("svadm.OperationPublishProcessImpl.InvalidProcessDefinition"));
                }
                // SPSite receives the web's URL and SPSiteGUID the web's ID; the site collection's
                // ID goes into SPSiteCollectionGUID below.
                processNode.Attributes["SPSite"].Value = web.Url;
                processNode.Attributes["SPSiteGUID"].Value = web.ID.ToString();
                // SPSiteCollectionGUID is the only attribute created when it is absent; the others
                // are expected to exist.
                if (processNode.Attributes["SPSiteCollectionGUID"] == null)
                {
                    XmlAttribute newAttr = doc.CreateAttribute(
                        "SPSiteCollectionGUID");
                    processNode.Attributes.Append(newAttr);
                }
                processNode.Attributes["SPSiteCollectionGUID"].Value =
                    site.ID.ToString();
                processNode.Attributes["SPDoc"].Value = theListName;
                // Every adjusted process is marked Released, whatever its earlier status.
                processNode.Attributes["Status"].Value = "Released";
                // A null or empty name leaves the definition's existing Name unchanged.
                if (theProcessName != null && theProcessName.Length > 0)
                {
                    processNode.Attributes["Name"].Value = theProcessName;
                }

                processNode = doc.SelectSingleNode(
                    "/HomeNet/Process/SharePointRoles");
                if (processNode == null)
                {
                    throw new Exception(
                        rm.GetString("SharePoint.Impl.SVUtility.InvalidProcessDefinition"));
                }
                // RemoveAll on an element drops its attributes as well as its children, so Count
                // is added again afterwards.
                processNode.RemoveAll();
                SPGroupCollection groups = web.Groups;
                XmlAttribute newAttr2 = doc.CreateAttribute("Count");
                newAttr2.Value = groups.Count.ToString();
                processNode.Attributes.Append(newAttr2);
                // Writes one SharePointRole per web group, carrying the group name as Role; Count
                // matches the number of children written.
                for (int i = 0; i < groups.Count; i++)
                {
                    SPGroup theGroup = groups[i];
                    XmlNode groupNode = doc.CreateElement(
                        "SharePointRole");
                    XmlAttribute groupAttr = doc.CreateAttribute("Role");
                    groupAttr.Value = theGroup.Name;
                    groupNode.Attributes.Append(groupAttr);
                    processNode.AppendChild(groupNode);
                }

                processNode = doc.SelectSingleNode(
                    "/HomeNet/Process/SharePointUsers");
                if (processNode == null)
                {
                    throw new Exception(
                        rm.GetString("SharePoint.Impl.SVUtility.InvalidProcessDefinition"));
                }
                processNode.RemoveAll();
                // Lists all of the web's users, each with a display name (User) and a login
                // (Login).
                SPUserCollection users = web.AllUsers;
                XmlAttribute newAttr3 = doc.CreateAttribute("Count");
                newAttr3.Value = users.Count.ToString();
                processNode.Attributes.Append(newAttr3);
                for (int i = 0; i < users.Count; i++)
                {
                    SPUser theUser = users[i];
                    XmlNode userNode = doc.CreateElement("SharePointUser");
                    XmlAttribute userAttr = doc.CreateAttribute("User");
                    userAttr.Value = theUser.Name;
                    userNode.Attributes.Append(userAttr);
                    userAttr = doc.CreateAttribute("Login");
                    userAttr.Value = theUser.LoginName;
                    userNode.Attributes.Append(userAttr);
                    processNode.AppendChild(userNode);
                }
            }

            // Serializes the edited document with indentation into the returned string.
            StringWriter temp = new StringWriter();
            XmlTextWriter textWriter = new XmlTextWriter(temp);
            textWriter.Formatting = Formatting.Indented;
            doc.WriteTo(textWriter);
            textWriter.Close();
            newProcess = temp.ToString();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Adjusted Process: {0}", newProcess);
            }
            trace_logger.Exiting();
            return newProcess;
        }

        /// <summary>
        /// Sets the task-list workflow listener and the default URL creator on the given context.
        /// </summary>
        public static void AddDefaultContextImplementations(WFContext
            theContext)
        {
            trace_logger.Entering();
            theContext.setWorkflowListener(new WorkflowListenerTaskListImpl());
            theContext.setUrlCreator(new UrlCreatorDefaultImpl());
            trace_logger.Exiting();
        }

        /// <summary>
        /// Returns a path made of the configured TempDirectory (or the built-in default), a
        /// backslash and a new GUID. Only the name is produced; no file is created.
        /// </summary>
        public static String GetTempFilename()
        {
            trace_logger.Entering();
            IConfigurationFactory configurationFactory =
                (IConfigurationFactory)InstanceFactory.GetInstance().
                GetClassInstance(typeof(IConfigurationFactory));
            IConfiguration config = configurationFactory.GetConfiguration(null);
            String value = config.GetValue("TempDirectory",
                @"\Program Files\ZenteVex\temp");
            String result = value + "\\" + Guid.NewGuid().ToString();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Temporary File: {0}", result);
            }
            trace_logger.Exiting();
            return result;
        }

        public static String GetLoginNameHash(String theLoginName)
        {
            MD5 hash = new MD5CryptoServiceProvider();
            byte[] hashValue = hash.ComputeHash(new ASCIIEncoding().
                GetBytes(theLoginName.ToLower()));
            String result = Convert.ToBase64String(hashValue);
            result = SVCoreUtility.HtmlizeBase64(result);
            return result;
        }

        /// <summary>
        /// Wraps SVCoreUtility.MakeCab with entry and exit tracing.
        /// </summary>
        public static void MakeCab(String theDirectory, String theCabName)
        {
            trace_logger.Entering();
            SVCoreUtility.MakeCab(theDirectory, theCabName);
            trace_logger.Exiting();
        }

        /// <summary>
        /// Sends nothing directly. It serializes the message and the context's SMTP settings as XML
        /// and inserts a "sendemail" service entry, using the context's connection and transaction.
        /// That entry names the executor class in ZenteVex.Service that is meant to process it.
        /// </summary>
        public static void SendEmail(WFContext theContext, String theTo,
            String theSubject, String theBody)
        {
            trace_logger.Entering();
            SVServiceContext svContext = new SVServiceContext(theContext.
                getConn(), theContext.getTransaction());
            StringWriter sw = new StringWriter();
            XmlTextWriter writer = new XmlTextWriter(sw);
            writer.WriteStartDocument();
            String className = "SendEmailExecutor";
            // The SMTP implementation setting is compared case-insensitively: "chilkat" and
            // "sharepoint" pick their own executors, and any other value or null keeps
            // SendEmailExecutor.
            if (theContext.GetSmtpImplementation() != null)
            {
                if (theContext.GetSmtpImplementation().ToLower() == "chilkat")
                {
                    className = "SendEmailExecutorChilkatImpl";
                }
                else if (theContext.GetSmtpImplementation().ToLower() == "sharepoint")
                {
                    className = "SendEmailExecutorSharePointImpl";
                }
            }
            // The root element carries the executor's class name, so the element name in the data
            // matches the type recorded in the service entry.
            writer.WriteStartElement(className);
            writer.WriteAttributeString("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
            writer.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
            // The Server element is filled from the context's getPop3Server value.
            writer.WriteElementString("Server", theContext.getPop3Server());
            writer.WriteElementString("To", theTo);
            writer.WriteElementString("From", theContext.getNotifySender());
            writer.WriteElementString("Subject", theSubject);
            writer.WriteElementString("Body", theBody);

            writer.WriteElementString("SmtpAuthMethod", theContext.GetSmtpAuthMethod());
            writer.WriteElementString("SmtpLoginDomain", theContext.GetSmtpLoginDomain());
            writer.WriteElementString("SmtpUsername", theContext.GetSmtpUsername());
            writer.WriteElementString("SmtpPassword", theContext.GetSmtpPassword());
            writer.WriteElementString("SmtpPort", theContext.GetSmtpPort().ToString());

            // Format is always written as an empty element.
            writer.WriteElementString("Format", "");
            writer.WriteEndElement();
            writer.WriteEndDocument();
            writer.Close();
            String data = sw.ToString();
            // The entry is stamped with local time, with the executor type given as
            // "ZenteVex.Service." plus the chosen class name.
            SVServiceUtility.InsertServiceEntry(svContext, DateTime.Now,
                "sendemail", data, SVCoreUtility.ZenteVexAssemblyName,
                "ZenteVex.Service." + className, 0);
            trace_logger.Exiting();
        }

        /// <summary>
        /// Uses "_" as the replacement.
        /// </summary>
        public static String ReplaceIllegalCharacters(String theFileName)
        {
            return ReplaceIllegalCharacters(theFileName, "_");
        }

        /// <summary>
        /// Replaces the eight characters / \ : * ? &lt; &gt; and " with theReplacement, so "a/b:c?"
        /// becomes "a_b_c_". A null file name throws.
        /// </summary>
        public static String ReplaceIllegalCharacters(String theFileName,
            String theReplacement)
        {
            theFileName = theFileName.Replace("/", theReplacement);
            theFileName = theFileName.Replace(@"\", theReplacement);
            theFileName = theFileName.Replace(":", theReplacement);
            theFileName = theFileName.Replace("*", theReplacement);
            theFileName = theFileName.Replace("?", theReplacement);
            theFileName = theFileName.Replace("<", theReplacement);
            theFileName = theFileName.Replace(">", theReplacement);
            theFileName = theFileName.Replace("\"", theReplacement);
            return theFileName;
        }

        /// <summary>
        /// Appends a fresh nocache argument so each call yields a different URL. The GUID is 32 hex
        /// digits without hyphens, and null input is returned as null.
        /// </summary>
        public static String AddNoCacheArgument(String theUrl)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("URL: {0}", theUrl);
            }
            String result = theUrl;
            if (theUrl != null)
            {
                // Any '?' already in the URL means a query exists, so '&' is used; otherwise the
                // query is started with '?'.
                if (theUrl.IndexOf("?") != -1)
                {
                    result = theUrl + "&nocache=" +
                        Guid.NewGuid().ToString("N");
                }
                else
                {
                    result = theUrl + "?nocache=" +
                        Guid.NewGuid().ToString("N");
                }
            }
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Return: {0}", result);
            }
            trace_logger.Exiting();
            return result;
        }

        /// <summary>
        /// Maps each field's Title to an EvalSPField holding the matched .NET type and the field's
        /// InternalName. Fields whose type GetTypeFromFieldType doesn't map (null) are left out,
        /// and where two fields share a title the later one overwrites the earlier.
        /// </summary>
        public static Hashtable GetEvaluatorTypeHashtable(SPList theList)
        {
            trace_logger.Entering();
            Hashtable result = new Hashtable();
            logger.Info("About to process the SPFields.");
            foreach (SPField field in theList.Fields)
            {
                logger.Info("About to get the type.");
                Type type = GetTypeFromFieldType(field.Type);
                logger.Info("Got the type.");
                if (type != null)
                {
                    logger.Info("Type is non-null.");
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Type: {0}", type.ToString());
                    }
                    result[field.Title] = new EvalSPField(type, field.InternalName);
                }
            }
            logger.Info("Processed the SPFields.");
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Return: {0}", LogUtility.GetString(result));
            }
            trace_logger.Exiting();
            return result;
        }

        /// <summary>
        /// Looks up a MIME type by extension in the shared mimeTypes table and returns null when
        /// the extension is unknown.
        /// </summary>
        public static String GetMimeType(String theExtension)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Extension: {0}", theExtension);
            }
            String result = null;
            // The lock on mimeTypes guards both the one-time load and every read.
            lock (mimeTypes)
            {
                if (!mimeTypesInitialized)
                {
                    // The flag is set before the load is attempted, so a failed load is not
                    // retried and later lookups return null.
                    mimeTypesInitialized = true;
                    try
                    {
                        logger.Info("About to initialize the MIME types from IIS.");
                        // The IIS MimeMap is read inside the SharePoint impersonator, which is
                        // disposed as soon as the read ends.
                        using (IDisposable impersonator = GetSharePointImpersonator())
                        {
                            using (DirectoryEntry mimeMap = new DirectoryEntry("IIS://localhost/MimeMap"))
                            {
                                PropertyValueCollection mimes = mimeMap.Properties["MimeMap"];
                                for (int i = 0, l = mimes.Count; i < l; i++)
                                {
                                    // Each entry is cast to IISOle.IISMimeType; an extension that
                                    // appears twice keeps its last MIME type.
                                    IISOle.IISMimeType mime = (IISOle.IISMimeType)mimes[i];
                                    mimeTypes[mime.Extension] = mime.MimeType;
                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.Debug(
                                            "Extension: {0}, MIME Type: {1}",
                                            mime.Extension, mime.MimeType);
                                    }
                                }
                            }
                        }
                        logger.Info("Initialized the MIME types from IIS.");
                    }
                    catch (Exception ex)
                    {
                        logger.Warn("Exception thrown (continuing): {0}", ex.ToString());
                    }
                }
                // A Hashtable gives null for a missing key, so unknown extensions return null.
                result = (string)mimeTypes[theExtension];
            }
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Return: {0}", result);
            }
            trace_logger.Exiting();
            return result;
        }

        /// <summary>
        /// Does nothing when the task's item-level permission type is None. Otherwise it locks the
        /// item with a named mutex and opens the site as the user found for the current Windows
        /// identity. It then prepares the item's role assignments according to Add or Replace and
        /// grants each comma-separated name through SVCoreUtility.SetItemPermissions. Errors are
        /// logged and rethrown, and the mutex is released in finally.
        /// </summary>
        public static void ProcessItemPermissions(Guid theSiteGuid,
            Guid theWebGuid, Guid theListGuid, int theItemId,
            String theLoginName, String theFullName, String theEmail,
            WFActivityDef theTaskDefinition)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Site GUID: {0}", theSiteGuid);
                logger.Debug("Web GUID: {0}", theWebGuid);
                logger.Debug("List GUID: {0}", theListGuid);
                logger.Debug("Item ID: {0}", theItemId);
                logger.Debug("Login Name: {0}", theLoginName);
                logger.Debug("Full Name: {0}", theFullName);
                logger.Debug("Email: {0}", theEmail);
                logger.Debug("Task Definition Name: {0}", theTaskDefinition.getName());
            }
            if (theTaskDefinition.getItemLevelPermissionsType() !=
                WFItemLevelPermissionsType.None)
            {
                logger.Info("Item level permission is not None.");
                Mutex m = null;
                try
                {
                    // The name combines the list GUID and the item ID, such as "<list guid>;42"
                    // after "SVItemPermissions-". Other threads or processes that open the same
                    // name wait for each other on that one item.
                    String groupName = theListGuid.ToString() + ";" + theItemId;
                    String mutexName = "SVItemPermissions-" + groupName;
                    logger.Info("About to wait on the Mutex.");
                    // The mutex is created and waited on with elevated privileges, and WaitOne
                    // blocks without a timeout.
                    SVCoreUtility.RunWithElevatedPrivileges(delegate()
                    {
                        m = new Mutex(false, mutexName);
                        m.WaitOne();
                    });
                    logger.Info("Waited on the Mutex.");
                    String itemLevelPermissions = theTaskDefinition.getItemLevelPermissions();
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Item Level Permissions: {0}",
                            itemLevelPermissions);
                    }
                    // The names are split on commas without trimming; empty entries are skipped
                    // below.
                    String[] nameSplit = itemLevelPermissions.Split(',');
                    SVCoreUtility.RunWithElevatedPrivileges(delegate()
                    {
                        logger.Info("About to get the current user token.");
                        SPUserToken token;
                        using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(theSiteGuid, theWebGuid))
                        {
                            SPSite siteElevated = pair.Site;
                            SPWeb webElevated = pair.Web;
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("About to look up the user: {0}", WindowsIdentity.GetCurrent().Name);
                            }
                            // The token belongs to the web user whose login matches the Windows
                            // identity current inside the elevated delegate. The site opened with
                            // this token makes its changes as that user.
                            token = webElevated.AllUsers[WindowsIdentity.GetCurrent().Name].UserToken;
                        }
                        logger.Info("Got the current user token.");
                        logger.Info("About to instantiate the site with the token.");
                        using (SPSite siteWithToken = new SPSite(theSiteGuid, token))
                        {
                            using (SPWeb webWithToken = siteWithToken.OpenWeb(theWebGuid))
                            {
                                // Allows this web object to change the item's role assignments.
                                webWithToken.AllowUnsafeUpdates = true;
                                logger.Info("About to get the list item.");
                                SPListItem item = webWithToken.Lists[theListGuid].GetItemById(theItemId);
                                logger.Info("Got the list item.");
                                // With inherited permissions the item has to break inheritance
                                // first. Add copies the parent's assignments
                                // (BreakRoleInheritance(true)), while Replace and other types
                                // start with none.
                                if (item.HasUniqueRoleAssignments == false)
                                {
                                    logger.Info("Item does not have unique permissions.");
                                    Boolean copyParents = false;
                                    if (theTaskDefinition.getItemLevelPermissionsType() ==
                                        WFItemLevelPermissionsType.Add)
                                    {
                                        logger.Info("Type is Add, so setting copy parents to true.");
                                        copyParents = true;
                                    }
                                    logger.Info("About to break the role inheritance.");
                                    item.BreakRoleInheritance(copyParents);
                                    logger.Info("Broke the role inheritance.");
                                }
                                else
                                {
                                    logger.Info("Item has unique permissions.");
                                    // An item that already has unique permissions is cleared only
                                    // under Replace; under Add its assignments stay.
                                    if (theTaskDefinition.getItemLevelPermissionsType() ==
                                        WFItemLevelPermissionsType.Replace)
                                    {
                                        logger.Info("Item level permissions is set to Replace.");
                                        logger.Info("About to remove the existing items.");
                                        // Removing index 0 repeatedly until the count reaches zero
                                        // deletes every assignment.
                                        while (item.RoleAssignments.Count != 0)
                                        {
                                            item.RoleAssignments.Remove(0);
                                        }
                                        logger.Info("Removed the existing items.");
                                    }
                                }
                                logger.Info("About to set item permissions on each item.");
                                for (int i = 0; i < nameSplit.Length; i++)
                                {
                                    if (nameSplit[i].Length > 0)
                                    {
                                        // Each name is applied by GUIDs and item ID, together with
                                        // the login, full name and e-mail.
                                        SVCoreUtility.SetItemPermissions(theSiteGuid,
                                            theWebGuid, theListGuid, theItemId,
                                            nameSplit[i], theLoginName, theFullName,
                                            theEmail, true);
                                    }
                                }
                                logger.Info("Set item permissions on each item.");
                            }
                        }
                    });
                }
                catch (Exception ex)
                {
                    logger.Error("Exception thrown: {0}", ex.ToString());
                    throw;
                }
                finally
                {
                    // m is null only if creating the mutex failed; release and close also run with
                    // elevated privileges.
                    if (m != null)
                    {
                        SVCoreUtility.RunWithElevatedPrivileges(delegate()
                        {
                            logger.Info("About to release and close the Mutex.");
                            m.ReleaseMutex();
                            m.Close();
                            logger.Info("Released and closed the Mutex.");
                        });
                    }
                }
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Returns the list's display form URL, or "DispForm.aspx" if reading it throws; the
        /// exception is logged as a warning.
        /// </summary>
        public static String GetDisplayForm(SPList theList)
        {
            trace_logger.Entering();
            String result = "DispForm.aspx";
            try
            {
                logger.Info("About to get DisplayForm");
                result = theList.Forms[PAGETYPE.PAGE_DISPLAYFORM].Url;
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("DisplayForm=" + result);
                }
            }
            catch (Exception ex)
            {
                logger.Warn("Exception thrown (continuing): {0}", ex.ToString());
            }
            trace_logger.Exiting();
            return result;
        }

        /// <summary>
        /// Returns the list's edit form URL, or "EditForm.aspx" if reading it throws; the exception
        /// is logged as a warning.
        /// </summary>
        public static String GetEditForm(SPList theList)
        {
            trace_logger.Entering();
            String result = "EditForm.aspx";
            try
            {
                logger.Info("About to get EditForm");
                result = theList.Forms[PAGETYPE.PAGE_EDITFORM].Url;
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("EditForm=" + result);
                }
            }
            catch (Exception ex)
            {
                logger.Warn("Exception thrown (continuing): {0}", ex.ToString());
            }
            trace_logger.Exiting();
            return result;
        }

        /// <summary>
        /// The cached WSDL file is named by the web service's ScriptName inside the WSDL directory.
        /// It is rewritten from the database when pblnShouldUpdate is true or the file is missing,
        /// and the path is returned in both cases.
        /// </summary>
        public static string GetWSDLLocation(
            WFContext pobjContext,
            SVRemotable.TalberenWebServiceData pobjWebservice,
            string pstrListGuid,
            string pstrProcessName,
            string pstrWSDLDirectory,
            bool pblnShouldUpdate)
        {
            trace_logger.Entering();
            logger.Info("WSDL Directory:" + pstrWSDLDirectory);
            // combine to get the file path
            string strWSDLLocation = Path.Combine(
                pstrWSDLDirectory,
                pobjWebservice.ScriptName);

            if (pblnShouldUpdate || (!File.Exists(strWSDLLocation)))
            {
                RewriteWSDL(strWSDLLocation,
                    pobjContext,
                    pobjWebservice,
                    pstrListGuid,
                    pstrProcessName);
            }

            logger.Info("Returning:"+strWSDLLocation);
            trace_logger.Exiting();
            return strWSDLLocation;
        }

        /// <summary>
        /// This function will re-write the WSDL from the DB to the 
        /// cache location
        /// </summary>
        /// <param name="pstrWSDLLocation">The WSDL path on disk</param>
        /// <param name="pobjContext">SV Context</param>
        /// <param name="pobjWebservice">The webservice</param>
        /// <param name="pstrListGuid">The List ID</param>
        /// <param name="pstrProcessName">The PN</param>
        private static void RewriteWSDL(string pstrWSDLLocation,
            WFContext pobjContext,
            SVRemotable.TalberenWebServiceData pobjWebservice,
            string pstrListGuid,
            string pstrProcessName)
        {
            // The WSDL is looked up by script name, list GUID and process name; a null or empty
            // result throws instead of writing an empty file.
            trace_logger.Entering();
            // get the WSDL stream
            string strWSDL = WFProcessHelper.GetWSDLFromDB(pobjContext,
                pobjWebservice.ScriptName,
                pstrListGuid,
                pstrProcessName);

            if (string.IsNullOrEmpty(strWSDL))
            {
                logger.Error("WSDL not found in DB");
                throw new Exception(rm.GetString("WSDLRetrieval.WSDLNotFound"));
            }
            else
            {
                logger.Info("Retrieved WSDL." +
                    "About to re-write same.");
                RewriteFileData(strWSDL, pstrWSDLLocation);
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// This method will determine if there is a need to clear the cache.
        /// This is determined by comparing the timestamps in the datbase an the cache.
        /// </summary>
        /// <param name="pobjContext">The SV context</param>
        /// <param name="pstrListGuid">The List GUID</param>
        /// <param name="pstrProcessName">The Process Name</param>
        /// <param name="pobjWebservice">The Webservice</param>
        /// <param name="pstrWSDLDirectory">The WSDL Cache Directory</param>
        /// <param name="pstrTimeStampInDB">The timestamp in the databse.</param>
        /// <returns>Yes/No</returns>
        public static bool ShouldClearCache(WFContext pobjContext,
            string pstrListGuid,
            string pstrProcessName,
            SVRemotable.TalberenWebServiceData pobjWebservice,
            string pstrWSDLDirectory,
            string pstrTimeStampInDB)
        {
            // Has a side effect: the timestamp file is brought in line with the database value, so
            // a second call with the same value returns false. The file is "<process>_<script or
            // service name>_TimeStamp.txt" in the WSDL directory. If the file holds "A" and the
            // database "B", the call returns true and the file then holds "B".
            trace_logger.Entering();
            logger.Info("WSDL Directory:" + pstrWSDLDirectory);
            logger.Info("List Guid:" + pstrListGuid);
            logger.Info("Process Name:" + pstrProcessName);
            logger.Info("TimeStamp in DB:" + pstrTimeStampInDB);
            string strWSDLTimeStampFilePath = string.Empty;

            // combine to get the file path
            string strWSDLTimeStampLocation = Path.Combine(
                pstrWSDLDirectory,
                GetTimeStampFileName(pstrProcessName, pobjWebservice) + "_TimeStamp.txt");

            bool blnReturn = false;
            // A missing file counts as a change: the database value is written, and the compare
            // below then finds a match.
            if (!(File.Exists(strWSDLTimeStampLocation)))
            {
                logger.Info("Timestamp on disk not found." +
                    "Going to create same.");
                blnReturn = true;
                RewriteFileData(pstrTimeStampInDB, strWSDLTimeStampLocation);
            }

            // we read in the time stamp on the disk.
            strWSDLTimeStampFilePath = File.ReadAllText(strWSDLTimeStampLocation);

            // The compare is exact and case-sensitive, so any difference in whitespace also counts
            // as a mismatch.
            if (!(pstrTimeStampInDB.Equals(strWSDLTimeStampFilePath)))
            {
                logger.Info("Time stamps don't match." +
                    "Going to synchronize");
                blnReturn = true;
                RewriteFileData(pstrTimeStampInDB, strWSDLTimeStampLocation);
            }

            logger.Info("Going to return :" + blnReturn.ToString());
            trace_logger.Exiting();
            return blnReturn;
        }

        /// <summary>
        /// This function will re-write the file data to a given path.
        /// </summary>
        /// <param name="pstrFileData">The file data</param>
        /// <param name="pstrFilePath">The file path</param>
        private static void RewriteFileData(string pstrFileData,
            string pstrFilePath)
        {
            // Creates or truncates the file, then writes the data with a new StreamWriter, which
            // overwrites rather than appends. Both the path and the full data are logged.
            trace_logger.Entering();
            logger.Info(string.Format("Got the FilePath:" +
                " {0} & FileData: {1}", pstrFilePath, pstrFileData));
            FileStream objFS = File.Create(pstrFilePath);
            objFS.Close();
            StreamWriter objWriter = new StreamWriter(pstrFilePath);
            objWriter.Write(pstrFileData);
            objWriter.Close();
            logger.Info("Wrote file data.");
            trace_logger.Exiting();
        }

        /// <summary>
        /// This function will return file name for the timestamp
        /// </summary>
        /// <param name="pstrProcessName">The Process Name</param>
        /// <param name="pobjWebservice">The webservice</param>
        /// <returns>The filename</returns>
        public static string GetTimeStampFileName(string pstrProcessName,
            SVRemotable.TalberenWebServiceData pobjWebservice)
        {
            // Builds "<process>_" plus ScriptName, or plus Name when ScriptName is null or empty.
            // Process "P" with ScriptName "s.wsdl" gives "P_s.wsdl"; with no script name and Name
            // "Svc" it gives "P_Svc".
            trace_logger.Entering();
            string strReturn = pstrProcessName + "_";
            if (string.IsNullOrEmpty(pobjWebservice.ScriptName))
            {
                logger.Info("Got an SVP mode webservice." +
                    "Going to use service name");
                strReturn += pobjWebservice.Name;
            }
            else
            {
                logger.Info("Got a solution mode webservice." +
                    "Going to use script name");
                strReturn += pobjWebservice.ScriptName;
            }
            logger.Info("Returning:" + strReturn);
            trace_logger.Exiting();
            return strReturn;
        }

        /// <summary>
        /// Get the value for the SQL SORT direction.
        /// </summary>
        /// <param name="theSortDirectionType">This will be Ascending or
        /// Descending.</param>
        /// <returns>ASC or DESC</returns>
        public static string GetSqlSortDirection(string theSortDirectionType)
        {
            // Only an exact, case-sensitive match with the Ascending enum name gives "ASC"; null
            // and every other value give "DESC".
            if (theSortDirectionType == SharePoint.WebPart.SortDirectionType.Ascending.ToString())
            {
                return "ASC";
            }
            return "DESC";
        }
    }
}

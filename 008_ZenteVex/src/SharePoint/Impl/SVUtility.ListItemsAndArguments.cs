using System;
using System.Collections;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

using ZenteVex.Core;
using ZenteVex.Model;
using ZenteVex.SVCore;
using ZenteVex.WorkFlow;

namespace ZenteVex.SharePoint.Impl
{
    public partial class SVUtility
    {
        /// <summary>
        /// How DoSPRedirect reads its URL: as given, or relative to the layouts folder of the current web.
        /// </summary>
        public enum SVSPRedirectFlag
        {
            Default = 0,
            RelativeToLayoutPage = 1
        }

        #region List items and files

        /// <summary>
        /// The list item that a reference id ("listGuid;itemId") names in the given web; null when
        /// the id has no semicolon.
        /// </summary>
        public static SPListItem GetListItem(string theReferenceId, SPWeb theWeb)
        {
            ReferenceId id = ParseReferenceId(theReferenceId);
            if (id == null)
            {
                return null;
            }
            return GetListItem(theReferenceId, theWeb, theWeb.Lists[new Guid(id.GetListGuid())]);
        }

        /// <summary>
        /// The list item that a reference id names in the given list.
        /// </summary>
        public static SPListItem GetListItem(string theReferenceId, SPWeb theWeb, SPList theList)
        {
            ReferenceId id = ParseReferenceId(theReferenceId);
            if (id == null || theList == null)
            {
                return null;
            }
            return theList.GetItemById(id.GetItemId());
        }

        /// <summary>
        /// GetListItem through a table of the web's lists keyed by list GUID text, which the caller
        /// fills so that many items of one list share one lookup.
        /// </summary>
        public static SPListItem GetListItem(string theReferenceId, SPWeb theWeb, Hashtable theLists)
        {
            ReferenceId id = ParseReferenceId(theReferenceId);
            if (id == null)
            {
                return null;
            }
            SPList list = theLists == null ? null : (SPList)theLists[id.GetListGuid()];
            return list == null ? GetListItem(theReferenceId, theWeb) : GetListItem(theReferenceId, theWeb, list);
        }

        /// <summary>
        /// The list item that a reference id names in the web of the current request.
        /// </summary>
        public static SPListItem GetListItem(string theReferenceId)
        {
            return GetListItem(theReferenceId, SPControl.GetContextWeb(HttpContext.Current));
        }

        private static ReferenceId ParseReferenceId(string theReferenceId)
        {
            if (theReferenceId == null || theReferenceId.IndexOf(";") == -1)
            {
                return null;
            }
            return new ReferenceId(theReferenceId);
        }

        /// <summary>
        /// The file of the document library item that a reference id names; null when there is no
        /// such item or it holds no file.
        /// </summary>
        public static SPFile GetFile(string theReferenceId, SPWeb theWeb)
        {
            SPListItem item = GetListItem(theReferenceId, theWeb);
            return item == null ? null : item.File;
        }

        /// <summary>
        /// The file at a full URL, opened in the web that holds it.
        /// </summary>
        public static SPFile GetFileFromFullUrl(string theFullUrl)
        {
            using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(theFullUrl))
            {
                return GetFileFromFullUrl(pair.Web, theFullUrl);
            }
        }

        /// <summary>
        /// The file at a full URL in the given web.
        /// </summary>
        public static SPFile GetFileFromFullUrl(SPWeb theWeb, string theFullUrl)
        {
            string url = theFullUrl;
            if (url.StartsWith(theWeb.Url, StringComparison.OrdinalIgnoreCase))
            {
                url = url.Substring(theWeb.Url.Length).TrimStart('/');
            }
            return theWeb.GetFile(url);
        }

        /// <summary>
        /// Splits a file URL relative to its web ("Library/Folder/Sub/File.docx") into the library
        /// name, the path of the file's folder, the file name and the folders below the library
        /// ("Folder/Sub", empty for a file at the library root).
        /// </summary>
        public static string[] ParseDocumentLibraryFile(string theFileUrl)
        {
            string url = theFileUrl.Replace('\\', '/').TrimStart('/');
            int firstSlash = url.IndexOf('/');
            int lastSlash = url.LastIndexOf('/');
            string[] result = new string[4];
            result[0] = firstSlash == -1 ? "" : url.Substring(0, firstSlash);
            result[1] = lastSlash == -1 ? "" : url.Substring(0, lastSlash);
            result[2] = url.Substring(lastSlash + 1);
            result[3] = firstSlash == lastSlash ? "" : url.Substring(firstSlash + 1, lastSlash - firstSlash - 1);
            return result;
        }

        /// <summary>
        /// ParseDocumentLibraryFile for a full URL, read relative to the web it lies under.
        /// </summary>
        public static string[] ParseDocumentLibraryFileFromFullUrl(string theFullUrl)
        {
            using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(theFullUrl))
            {
                return ParseDocumentLibraryFileFromFullUrl(theFullUrl, pair.Web.Url);
            }
        }

        /// <summary>
        /// ParseDocumentLibraryFile for a full URL (its query left out) under the given web URL. The web's
        /// part is taken off by path: the request may name the web's server by another host or port.
        /// </summary>
        public static string[] ParseDocumentLibraryFileFromFullUrl(string theFullUrl, string theWebUrl)
        {
            string url = new Uri(theFullUrl).AbsolutePath;
            string webPath = new Uri(theWebUrl).AbsolutePath.TrimEnd('/');
            if (url.StartsWith(webPath, StringComparison.OrdinalIgnoreCase))
            {
                url = url.Substring(webPath.Length);
            }
            return ParseDocumentLibraryFile(HttpUtility.UrlDecode(url));
        }

        public static SPListItem GetListItemByID(SPList theList, int theId)
        {
            return theList.GetItemById(theId);
        }

        /// <summary>
        /// The activity definition of an assignment, or null for an unknown assignment id.
        /// </summary>
        public static WFActivityDef GetActivityDef(WFContext theContext, long theAssignmentId, SVDateTime svDT)
        {
            System.Data.DataTable assignments = WFAssignmentHelper.QueryAllSites(theContext, "AssignmentId = " + theAssignmentId);
            if (assignments.Rows.Count == 0)
            {
                return null;
            }
            System.Data.DataRow data = assignments.Rows[0];
            WFProcess process = WFProcess.fetch(theContext, Convert.ToInt64(data["ProcessId"].ToString()), svDT);
            return process.getDefinition().getActivityDef((int)data["AssignmentTag"]);
        }

        /// <summary>
        /// Adds the files saved under the temporary names as attachments of the item, under the
        /// names given beside them. An attachment already there is replaced when theReplace is set;
        /// otherwise the file is left out and its name returned among the duplicates.
        /// </summary>
        public static IList AddAttachments(SPListItem theListItem, IList theFilenames, IList theTempFilenames, bool theReplace)
        {
            trace_logger.Entering();
            ArrayList duplicates = new ArrayList();
            for (int i = 0; i < theFilenames.Count; i++)
            {
                string name = Path.GetFileName(((string)theFilenames[i]).Replace('\\', '/'));
                bool exists = false;
                foreach (string attachment in theListItem.Attachments)
                {
                    exists |= string.Equals(attachment, name, StringComparison.OrdinalIgnoreCase);
                }
                if (exists && !theReplace)
                {
                    duplicates.Add(name);
                    continue;
                }
                if (exists)
                {
                    theListItem.Attachments.Delete(name);
                }
                theListItem.Attachments.Add(name, ReadFileBinary((string)theTempFilenames[i]));
            }
            trace_logger.Exiting();
            return duplicates;
        }

        /// <summary>
        /// The last disposition recorded in the item's archived process history (TalberenHistory),
        /// 0 when none is recorded.
        /// </summary>
        public static int GetDispositionFromHistoryXml(SPListItem theListItem)
        {
            XmlElement details = GetLastHistoryDetails(theListItem);
            return details == null ? 0 : Convert.ToInt32(details.GetAttribute("Disposition"));
        }

        /// <summary>
        /// The creation date of the last process recorded in the item's archived history.
        /// </summary>
        public static DateTime GetCreationDateFromHistoryXml(SPListItem theListItem)
        {
            XmlElement details = GetLastHistoryDetails(theListItem);
            if (details == null)
            {
                throw new ArgumentException("The item has no archived process history.");
            }
            return DateTime.ParseExact(details.GetAttribute("ProcessCreationDate"), "MM/dd/yyyy hh:mm:ss tt",
                System.Globalization.CultureInfo.InvariantCulture);
        }

        private static XmlElement GetLastHistoryDetails(SPListItem theListItem)
        {
            if (theListItem == null || !theListItem.Fields.ContainsField("TalberenArchivedHistory"))
            {
                return null;
            }
            object value = theListItem["TalberenArchivedHistory"];
            if (value == null || value.ToString().Trim().Length == 0)
            {
                return null;
            }
            XmlDocument history = new XmlDocument();
            history.XmlResolver = null;
            history.LoadXml(value.ToString());
            XmlNodeList details = history.SelectNodes("//ProcessDetails");
            return details.Count == 0 ? null : (XmlElement)details[details.Count - 1];
        }

        /// <summary>
        /// Marks a list item as changed for the list item caches of every server
        /// (ListItemDataRetrieverCacheImpl reads the marks back): "delete" drops the item there,
        /// any other disposition reloads it.
        /// </summary>
        public static void InsertDirtyItem(WFContext theContext, string theReferenceId, string theDisposition)
        {
            trace_logger.Entering();
            ReferenceId id = new ReferenceId(theReferenceId);
            new ItemProperty(Constants.ITEM_PROPERTY_CACHE_TYPE, id.GetListGuid(), id.GetItemId().ToString(),
                theDisposition, DateTime.Now, "").Store(theContext);
            trace_logger.Exiting();
        }

        /// <summary>
        /// The list-level counterpart of InsertDirtyItem. The caches read the item marks only, so
        /// nothing is stored for the list itself.
        /// </summary>
        public static void InsertDirtyList(WFContext theContext, string theReferenceId)
        {
            trace_logger.Entering();
            trace_logger.Exiting();
        }

        #endregion

        /// <summary>
        /// IsAdHocRouterEnabled for a list of the web, found by its title.
        /// </summary>
        public static bool IsAdHocRouterEnabled(SPList theList)
        {
            return IsAdHocRouterEnabled(theList.ParentWeb.Url + "/" + theList.Title + "/", theList.ParentWeb);
        }

        /// <summary>
        /// Writes the out and ref parameters of the web service's last call into the XML through
        /// the service's output mappings, as the call's return value is written.
        /// </summary>
        public static void ComposeOutRef(ZenteVex.SVRemotable.TalberenWebServiceData theData, XmlNode theNode,
            Thinktecture.Tools.Web.Services.DynamicProxy.DynamicWebServiceProxy theProxy, XmlNamespaceManager theNamespaceManager)
        {
            foreach (object outParameter in theProxy.OutParameters)
            {
                new ZenteVex.Form.ObjectToXmlComposer(outParameter, theNode, theData.OutputMappingItems, theNamespaceManager).Compose();
            }
        }

        public static void ComposeOutRef(ZenteVex.SVRemotable.TalberenWebServiceData theData, XmlDocument theDocument,
            Thinktecture.Tools.Web.Services.DynamicProxy.DynamicWebServiceProxy theProxy)
        {
            foreach (object outParameter in theProxy.OutParameters)
            {
                new ZenteVex.Form.ObjectToXmlComposer(outParameter, theDocument, theData.OutputMappingItems).Compose();
            }
        }

        /// <summary>
        /// The name of the web's list template of the given type ("Document Library", say), or the
        /// type number when the web has no such template.
        /// </summary>
        public static string GetListTypeName(int theTemplateType, SPWeb theWeb)
        {
            foreach (SPListTemplate template in theWeb.ListTemplates)
            {
                if ((int)template.Type == theTemplateType)
                {
                    return template.Name;
                }
            }
            return theTemplateType.ToString();
        }

        /// <summary>
        /// A variable of a process, read through the variables of its list item, with the extended
        /// attributes of the process definition ([.Name]) substituted.
        /// </summary>
        public static string GetProcessVariableWithSubstitution(WFContext theContext, WFProcess theProcess, WFProcessDef theProcessDef, string theVariableName)
        {
            theProcess.setVariableImpl(new VariablesSPImpl(new Guid(theProcessDef.getContext2()), new Guid(theProcessDef.getContext()),
                new Guid(new ReferenceId(theProcess.getReferenceId()).GetListGuid()), theContext));
            return ReplaceExtendedAttributes(SafeToString(theProcess.getVariable(theVariableName)), theProcessDef);
        }

        /// <summary>
        /// How the last process of the item ended, from its status in the workflow database.
        /// </summary>
        public static ZenteVexVersionStatus GetLastZenteVexVersionStatus(string theReferenceId, SVConfigurationContext theConfigurationContext)
        {
            long[] last = GetLastProcessData(theReferenceId, theConfigurationContext);
            if (last[0] == 0)
            {
                return ZenteVexVersionStatus.None;
            }
            switch ((WFProcessState)last[1])
            {
                case WFProcessState.Approved:
                    return ZenteVexVersionStatus.Approved;
                case WFProcessState.Rejected:
                    return ZenteVexVersionStatus.Rejected;
                default:
                    return ZenteVexVersionStatus.Pending;
            }
        }

        #region Users and privileges

        public static SVUserCollection GetUserCollection(SPWeb theWeb)
        {
            return GetUserCollection(theWeb, false);
        }

        public static SVUserCollection GetUserCollection(SPWeb theWeb, bool theIncludeSiteGroupUsers)
        {
            return new SVUserCollection(theWeb, theIncludeSiteGroupUsers);
        }

        public static SVUserCollection GetUserCollection(SPSite theSite)
        {
            return GetUserCollection(theSite.RootWeb, false);
        }

        /// <summary>
        /// Whether the user may see a process: a super user, a user with manage-lists rights on the
        /// web, its originator or one of its assignees.
        /// </summary>
        public static bool IsUserPrivilegedForProcess(SPWeb theWeb, string theLoginName, long theProcessId)
        {
            trace_logger.Entering();
            bool result = IsSuperUser(theLoginName) ||
                HasManageListsRights(theLoginName, theWeb.Site.ID, theWeb.ID) ||
                IsUserAssignedOrOriginator(theLoginName, theProcessId, new SVConfigurationContext(theWeb.Url));
            trace_logger.Exiting();
            return result;
        }

        /// <summary>
        /// The manifest (manifest.xsf) of the form template theFormName.xsn in the web's forms
        /// library, read from the template's cabinet; the form identifiers are the manifest's
        /// document class names (its xsf:xDocumentClass name).
        /// </summary>
        public static string GetManifest(int theCompatibilityLevel, SPWeb theWeb, string theSiteUrl, string theLayoutsFolderName, string theFormName, string theSignatureXml, out string[] theFormIdentifiers)
        {
            trace_logger.Entering();
            SPDocumentLibrary formsLibrary = (SPDocumentLibrary)theWeb.Lists[SVConstants.FORMSLIBRARY_NAME];
            SPFile formFile = formsLibrary.RootFolder.Files[theFormName + ".xsn"];
            string directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            try
            {
                string cabinet = Path.Combine(directory, theFormName + ".xsn");
                File.WriteAllBytes(cabinet, formFile.OpenBinary());
                CabinetFile.TCabinetFile cab = new CabinetFile.TCabinetFile();
                cab.OutputDirectory = directory;
                cab.IgnoreInsidePath = true;
                cab.Name = cabinet;
                cab.Extract("manifest.xsf");
                string manifestXml = File.ReadAllText(Path.Combine(directory, "manifest.xsf"));
                XmlDocument manifest = new XmlDocument();
                manifest.LoadXml(manifestXml);
                theFormIdentifiers = new string[] { manifest.DocumentElement.GetAttribute("name") };
                trace_logger.Exiting();
                return manifestXml;
            }
            finally
            {
                Directory.Delete(directory, true);
            }
        }

        /// <summary>
        /// The named attributes of each item as the items' XML gives them (an "ows_" prefix on the
        /// field's internal name), keyed by the item's unique id; theElements receives each id's
        /// index in the collection.
        /// </summary>
        public static Hashtable GetAttributeValues(SPListItemCollection theItems, SPWeb theWeb, Hashtable theElements, params string[] theAttributeNames)
        {
            Hashtable result = new Hashtable();
            for (int i = 0; i < theItems.Count; i++)
            {
                SPListItem item = theItems[i];
                string guid = item.UniqueId.ToString();
                Hashtable fields = new Hashtable();
                foreach (string attribute in theAttributeNames)
                {
                    fields[attribute] = Convert.ToString(item[attribute.Substring("ows_".Length)]);
                }
                result[guid] = fields;
                theElements[guid] = i;
            }
            return result;
        }

        /// <summary>
        /// As above, for a caller that already holds a transaction context.
        /// </summary>
        public static bool IsUserPrivilegedForProcess(SVTransactionContext theTransactionContext, SPWeb theWeb, string theLoginName, long theProcessId, SVConfigurationContext theConfigurationContext)
        {
            return IsSuperUser(theLoginName) ||
                HasManageListsRights(theLoginName, theWeb.Site.ID, theWeb.ID) ||
                IsUserAssignedOrOriginator(theLoginName, theProcessId, theConfigurationContext);
        }

        /// <summary>
        /// Whether the user started the process or holds (or held) one of its assignments.
        /// </summary>
        public static bool IsUserAssignedOrOriginator(string theLoginName, long theProcessId, SVConfigurationContext theConfigurationContext)
        {
            trace_logger.Entering();
            bool result = false;
            using (ContextWrapper wrapper = GetContextWrapper(theConfigurationContext))
            {
                WFContext context = wrapper.GetContext();
                WFProcess process = WFProcess.fetch(context, theProcessId, theConfigurationContext.svDT);
                if (process != null)
                {
                    result = string.Equals(process.getOriginator(), theLoginName, StringComparison.OrdinalIgnoreCase);
                    foreach (WFAssignment assignment in WFAssignment.QueryByProcessId(context, theProcessId, false, theConfigurationContext.svDT))
                    {
                        result |= string.Equals(assignment.getActor(), theLoginName, StringComparison.OrdinalIgnoreCase);
                    }
                }
            }
            trace_logger.Exiting();
            return result;
        }

        #endregion

        #region Process definitions

        /// <summary>
        /// The released process definitions of a list (or form) in the web at the URL.
        /// </summary>
        public static WFProcessDef[] GetProcessDefs(string theWebUrl, string theListName)
        {
            using (ContextWrapper wrapper = GetContextWrapper(theWebUrl))
            {
                return GetProcessDefs(wrapper.GetContext(), theWebUrl, theListName);
            }
        }

        public static WFProcessDef[] GetProcessDefs(WFContext theContext, string theWebUrl, string theListName)
        {
            trace_logger.Entering();
            Hashtable args = new Hashtable();
            args["@Status"] = Convert.ToInt32(WFDefinitionState.Released);
            args["@DocOrForm"] = theListName;
            object[] defs = WFProcessDef.Query(theContext, args, new SVConfigurationContext(theWebUrl).svDT);
            WFProcessDef[] result = new WFProcessDef[defs == null ? 0 : defs.Length];
            if (defs != null)
            {
                Array.Copy(defs, result, defs.Length);
            }
            trace_logger.Exiting();
            return result;
        }

        /// <summary>
        /// GetProcessDefs for an existing item of the list; the definitions do not depend on the
        /// item, whose filtering the caller applies afterwards.
        /// </summary>
        public static WFProcessDef[] GetProcessDefsWithFilter(string theWebUrl, string theListName, int theItemId)
        {
            return GetProcessDefs(theWebUrl, theListName);
        }

        #endregion

        #region Redirects and URLs

        /// <summary>
        /// Sends the browser of the current request to the URL and ends the request.
        /// </summary>
        public static void DoRedirect(string theUrl)
        {
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Redirect: {0}", theUrl);
            }
            HttpContext.Current.Response.Redirect(theUrl, true);
        }

        public static void DoSPRedirect(string theUrl, SVSPRedirectFlag theFlag, HttpContext theContext)
        {
            string url = theUrl;
            if (theFlag == SVSPRedirectFlag.RelativeToLayoutPage)
            {
                url = StripTrailingSlash(SPControl.GetContextWeb(theContext).Url) + "/_layouts/" + theUrl;
            }
            theContext.Response.Redirect(url, true);
        }

        /// <summary>
        /// "scheme://host[:port]" of a URL, without a trailing slash; a text that is not an absolute
        /// URL comes back unchanged.
        /// </summary>
        public static string GetHostName(string theUrl)
        {
            Uri uri;
            if (theUrl != null && Uri.TryCreate(theUrl, UriKind.Absolute, out uri))
            {
                return uri.GetLeftPart(UriPartial.Authority);
            }
            return theUrl;
        }

        public static string GetHostName(HttpRequest theRequest)
        {
            return theRequest.Url.GetLeftPart(UriPartial.Authority);
        }

        public static string GetHostName(SPWeb theWeb)
        {
            return GetHostName(theWeb.Url);
        }

        /// <summary>
        /// The URL with its scheme and authority replaced by those the current request came in on,
        /// so that links follow the address the user used.
        /// </summary>
        public static string GetUrlForRequest(string theUrl)
        {
            if (HttpContext.Current == null || theUrl == null || !theUrl.ToLower().StartsWith("http"))
            {
                return theUrl;
            }
            Uri uri = new Uri(theUrl);
            return GetHostName(HttpContext.Current.Request) + uri.PathAndQuery;
        }

        /// <summary>
        /// A server-relative URL made absolute with the host of the current request.
        /// </summary>
        public static string GetFullyQualifiedUrl(string theUrl)
        {
            if (theUrl == null || theUrl.ToLower().StartsWith("http") || HttpContext.Current == null)
            {
                return theUrl;
            }
            return AddPathToUrl(GetHostName(HttpContext.Current.Request), theUrl);
        }

        /// <summary>
        /// Joins a host (or any URL) and a path with exactly one slash between them.
        /// </summary>
        public static string AddPathToUrl(string theUrl, string thePath)
        {
            if (thePath == null || thePath.Length == 0)
            {
                return theUrl;
            }
            return StripTrailingSlash(theUrl) + "/" + thePath.TrimStart('/');
        }

        #endregion

        #region Files and paths

        public static string ReadFile(string theFilename)
        {
            return SVCoreUtility.ReadFile(theFilename);
        }

        public static void WriteFile(string theFilename, string theContents)
        {
            SVCoreUtility.WriteFile(theFilename, theContents);
        }

        public static byte[] ReadFileBinary(string theFilename)
        {
            return SVCoreUtility.ReadFileBinary(theFilename);
        }

        public static void WriteFileBinary(string theFilename, byte[] theContents)
        {
            SVCoreUtility.WriteFileBinary(theFilename, theContents);
        }

        /// <summary>
        /// The XML of a node (a whole document, say) as text, unindented unless asked.
        /// </summary>
        public static string GetString(this XmlNode theNode)
        {
            return SVCoreUtility.GetString(theNode, false);
        }

        public static string GetString(XmlNode theNode, bool theIndent)
        {
            return SVCoreUtility.GetString(theNode, theIndent);
        }

        public static void SetListItemValue(this SPListItem theListItem, string theColName, object theValue)
        {
            SVCoreUtility.SetListItemValue(theListItem, theColName, theValue);
        }

        public static string Serialize(Type theType, object o)
        {
            return SVCoreUtility.Serialize(theType, o);
        }

        public static object Deserialize(Type theType, string theXml)
        {
            return SVCoreUtility.Deserialize(theType, theXml);
        }

        /// <summary>
        /// A file in a directory, in the backslash form of the other paths of the product.
        /// </summary>
        public static string MakePath(string theDirectory, string theFilename)
        {
            if (theDirectory == null || theDirectory.Length == 0)
            {
                return theFilename;
            }
            return theDirectory.TrimEnd('\\', '/') + "\\" + theFilename.TrimStart('\\', '/');
        }

        /// <summary>
        /// The name with every character that a file name may not hold replaced by an underscore.
        /// </summary>
        public static string MakeFileSystemSafe(string theName)
        {
            StringBuilder result = new StringBuilder(theName);
            foreach (char c in "\\/:*?\"<>|")
            {
                result.Replace(c, '_');
            }
            for (int i = 0; i < result.Length; i++)
            {
                if (char.IsControl(result[i]))
                {
                    result[i] = '_';
                }
            }
            return result.ToString();
        }

        #endregion

        #region Text

        /// <summary>
        /// Splits a comma-separated text, leaving quoted items whole (without their quotes).
        /// </summary>
        public static string[] SplitQuoted(string theText)
        {
            return SplitQuoted(theText, ",", "\"", false);
        }

        public static string[] SplitQuoted(string theText, bool theIncludeQuotes)
        {
            return SplitQuoted(theText, ",", "\"", theIncludeQuotes);
        }

        public static string[] SplitQuoted(string theText, string theSeparator, string theQuotes)
        {
            return SplitQuoted(theText, theSeparator, theQuotes, false);
        }

        /// <summary>
        /// Splits the text at each separator character outside quotes; theQuotes gives the opening
        /// and closing quote as its first and last character. With theIncludeQuotes a quoted item
        /// keeps its quotes. Whitespace around items is dropped and empty items are skipped.
        /// </summary>
        public static string[] SplitQuoted(string theText, string theSeparator, string theQuotes, bool theIncludeQuotes)
        {
            ArrayList items = new ArrayList();
            string open = Regex.Escape(theQuotes.Substring(0, 1));
            string close = Regex.Escape(theQuotes.Substring(theQuotes.Length - 1, 1));
            string separators = Regex.Escape(theSeparator).Replace("]", "\\]");
            string pattern = @"\s*(" + open + "([^" + close + "]*)" + close + "|([^" + separators + "]+))\\s*";
            foreach (Match m in Regex.Matches(theText, pattern))
            {
                if (m.Groups[3].Success)
                {
                    string item = m.Groups[3].Value.Trim();
                    if (item.Length > 0)
                    {
                        items.Add(item);
                    }
                }
                else
                {
                    items.Add(theIncludeQuotes ? m.Groups[1].Value : m.Groups[2].Value);
                }
            }
            return (string[])items.ToArray(typeof(string));
        }

        /// <summary>
        /// Reads name=value items (comma separated, values may be quoted) into a table keyed by
        /// the lower-cased name. An item without "=" is refused.
        /// </summary>
        public static Hashtable ParseArguments(string theArguments)
        {
            Hashtable result = new Hashtable();
            if (theArguments == null)
            {
                return result;
            }
            foreach (string item in SplitQuoted(theArguments, true))
            {
                int equals = item.IndexOf('=');
                if (equals == -1)
                {
                    throw new ArgumentException("Invalid argument (expected name=value): " + item);
                }
                string value = item.Substring(equals + 1).Trim();
                if (value.Length > 1 && value.StartsWith("\"") && value.EndsWith("\""))
                {
                    value = value.Substring(1, value.Length - 2);
                }
                result[item.Substring(0, equals).Trim().ToLower()] = value;
            }
            return result;
        }

        /// <summary>
        /// Replaces the [$CurrentUser.*] and [$Site.*] tokens from the current request, and every
        /// other [Name] token that the field values hold with its value. With theResolve a
        /// substituted value is itself substituted once more. Tokens with no value stay.
        /// </summary>
        public static string ProcessArgumentSubstitutions(string theArguments, IKeyValuePairCollection theFieldValues, bool theResolve)
        {
            if (theArguments == null)
            {
                return null;
            }
            string result = theArguments;
            if (HttpContext.Current != null)
            {
                SPWeb web = SPControl.GetContextWeb(HttpContext.Current);
                if (web != null)
                {
                    SPUser user = web.CurrentUser;
                    if (user != null)
                    {
                        result = result.Replace("[$CurrentUser.LoginName]", user.LoginName);
                        result = result.Replace("[$CurrentUser.Email]", user.Email);
                        result = result.Replace("[$CurrentUser.Name]", user.Name);
                    }
                    result = result.Replace("[$Site.Url]", web.Url);
                    result = result.Replace("[$Site.ServerRelativeUrl]", web.ServerRelativeUrl);
                }
            }
            if (theFieldValues != null)
            {
                result = Regex.Replace(result, @"\[([^\]\$]+)\]", delegate(Match m)
                {
                    string value = theFieldValues.GetValue(m.Groups[1].Value);
                    if (value == null)
                    {
                        return m.Value;
                    }
                    return theResolve ? ProcessArgumentSubstitutions(value, theFieldValues, false) : value;
                });
            }
            return result;
        }

        /// <summary>
        /// The text made usable as an HTML id and JavaScript name: every character other than a
        /// letter, digit or underscore becomes an underscore.
        /// </summary>
        public static string MakeIdentifier(string theText)
        {
            return Regex.Replace(theText ?? "", "[^A-Za-z0-9_]", "_");
        }

        public static string GetIdentifier(string theText)
        {
            return MakeIdentifier(theText);
        }

        /// <summary>
        /// The text escaped for a single- or double-quoted JavaScript string literal.
        /// </summary>
        public static string EscapeJavascriptString(string theText)
        {
            if (theText == null)
            {
                return "";
            }
            return theText.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"")
                .Replace("\r", "\\r").Replace("\n", "\\n").Replace("</", "<\\/");
        }

        /// <summary>
        /// Every form parameter of the current request, one "name: value" a line.
        /// </summary>
        public static string GetFormParameters()
        {
            StringBuilder result = new StringBuilder();
            HttpRequest request = HttpContext.Current.Request;
            foreach (string key in request.Form.AllKeys)
            {
                result.Append(key).Append(": ").Append(request.Form[key]).Append("\r\n");
            }
            return result.ToString();
        }

        #endregion
        #region Offline history and purge

        /// <summary>
        /// The ids of the finished processes (completed, cancelled, approved or rejected) whose
        /// ArchivalStatus is theArchivalStatus: 2 until the history is copied to the item, then 1
        /// for a form that still waits for its MHT copy, 0 when all is done (WFProcessHelper.SetofflineHistory).
        /// </summary>
        private static ArrayList GetFinishedProcessIds(WFContext theContext, int theArchivalStatus)
        {
            SqlCommand command = new SqlCommand("SELECT ID FROM WFPROCESS WHERE ArchivalStatus = @ArchivalStatus"
                + " AND Status IN (@Completed, @Cancelled, @Approved, @Rejected) ORDER BY ID", theContext.getConn());
            command.Parameters.AddWithValue("@ArchivalStatus", theArchivalStatus);
            return ReadFinishedProcessIds(command);
        }

        /// <summary>
        /// Runs a query of process ids whose @Completed, @Cancelled, @Approved and @Rejected name the finished states.
        /// </summary>
        private static ArrayList ReadFinishedProcessIds(SqlCommand theCommand)
        {
            ArrayList ids = new ArrayList();
            theCommand.Parameters.AddWithValue("@Completed", (int)WFProcessState.Completed);
            theCommand.Parameters.AddWithValue("@Cancelled", (int)WFProcessState.Cancelled);
            theCommand.Parameters.AddWithValue("@Approved", (int)WFProcessState.Approved);
            theCommand.Parameters.AddWithValue("@Rejected", (int)WFProcessState.Rejected);
            using (SqlDataReader reader = theCommand.ExecuteReader())
            {
                while (reader.Read())
                {
                    ids.Add(Convert.ToInt64(reader[0]));
                }
            }
            return ids;
        }

        /// <summary>
        /// Copies the history of every finished process whose history is not on its item yet into
        /// the item's TalberenArchivedHistory column, as a process does when it completes.
        /// </summary>
        public static void CopyOfflineHistory(SVConfigurationContext theConfigurationContext)
        {
            trace_logger.Entering();
            using (ContextWrapper wrapper = GetContextWrapper(theConfigurationContext))
            {
                WFContext context = wrapper.GetContext();
                foreach (long id in GetFinishedProcessIds(context, 2))
                {
                    logger.Info("Copying the history of process " + id + ".");
                    WFProcessHelper.SetofflineHistory(context, GetProcess(context, id, theConfigurationContext.svDT), true);
                }
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Attaches an MHT copy of the form (its default view, with attachments) to each form item
        /// whose history was copied, then marks its offline history ready and the process archived.
        /// </summary>
        public static void AttachMhtToListItems(SVConfigurationContext theConfigurationContext)
        {
            trace_logger.Entering();
            IGlobalConfiguration configuration = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(theConfigurationContext);
            using (ContextWrapper wrapper = GetContextWrapper(theConfigurationContext))
            {
                WFContext context = wrapper.GetContext();
                foreach (long id in GetFinishedProcessIds(context, 1))
                {
                    WFProcess process = GetProcess(context, id, theConfigurationContext.svDT);
                    string referenceId = process.getReferenceId();
                    ReferenceId itemId = new ReferenceId(referenceId);
                    // The definition holds the site (context2) and web (context) of its list.
                    Guid siteGuid = new Guid(process.getDefinition().getContext2());
                    Guid webGuid = new Guid(process.getDefinition().getContext());
                    SVCoreUtility.RunWithElevatedPrivileges(delegate()
                    {
                        using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(siteGuid, webGuid))
                        {
                            SPListItem item = GetListItem(referenceId, pair.Web);
                            ZenteVex.Form.IForm form = ZenteVex.Form.FormUtility.GetForm(siteGuid.ToString(), webGuid.ToString(), referenceId);
                            ZenteVex.Package.FormPackagerResults results = ZenteVex.Package.FormPackagerFactory.GetInstance().GetFormPackager("mhtml").CreatePackageFromXml(
                                pair.Web.Url, (string)item["FormXml"], form.GetAttachmentXml(referenceId, pair.Web.Url), null, null,
                                referenceId, form.GetDefaultViewName(), true, true, true);
                            pair.Web.AllowUnsafeUpdates = true;
                            item.Attachments.Add(process.getName() + " " + id + ".mht", ReadFileBinary(results.MainFile));
                            item.SystemUpdate();
                        }
                    });
                    SVCoreUtility.SetOfflineHistoryReadyStatus(siteGuid, webGuid, new Guid(itemId.GetListGuid()), itemId.GetItemId(), true);
                    WFProcessHelper.SetArchivalStatus(configuration, id, 0);
                }
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Purges the workflow data of the processes finished before thePriorTo on the list named
        /// theListName of the web at theSiteUrl, or on each of its lists but theIgnoreLists when no
        /// list is named. Returns the ids of the processes purged, as a JSON array.
        /// </summary>
        public static string PurgeProcesses(SVConfigurationContext theConfigurationContext, string theSiteUrl, string theListName, DateTime thePriorTo, ArrayList theIgnoreLists)
        {
            trace_logger.Entering();
            IGlobalConfiguration configuration = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(theConfigurationContext);
            ArrayList listGuids = new ArrayList();
            SVCoreUtility.RunWithElevatedPrivileges(delegate()
            {
                using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(theSiteUrl))
                {
                    foreach (SPList list in pair.Web.Lists)
                    {
                        if (String.IsNullOrEmpty(theListName) ? !theIgnoreLists.Contains(list.Title) : list.Title == theListName)
                        {
                            listGuids.Add(list.ID.ToString());
                        }
                    }
                }
            });
            ArrayList purged = new ArrayList();
            using (ContextWrapper wrapper = GetContextWrapper(theConfigurationContext))
            {
                WFContext context = wrapper.GetContext();
                foreach (string listGuid in listGuids)
                {
                    SqlCommand command = new SqlCommand("SELECT ID FROM WFPROCESS WHERE ReferenceId LIKE @ListGuid"
                        + " AND CompletionDate < @PurgeBefore AND Status IN (@Completed, @Cancelled, @Approved, @Rejected) ORDER BY ID", context.getConn());
                    command.Parameters.AddWithValue("@ListGuid", listGuid + ";%");
                    command.Parameters.AddWithValue("@PurgeBefore", thePriorTo);
                    purged.AddRange(ReadFinishedProcessIds(command));
                    WFProcessHelper.RemoveWorkflowDetails(configuration, listGuid, thePriorTo);
                }
            }
            string theReturn = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(purged);
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Return: {0}", theReturn);
            }
            trace_logger.Exiting();
            return theReturn;
        }

        #endregion
    }
}

/*
 * Helpers for plugin code that runs against SharePoint: saving files into library folders,
 * updating list item columns from a name-to-value table with check-out handling, substituting
 * bracketed tokens in argument strings, converting typed strings, reading and writing local files,
 * and checking or deleting rows of a tracking table. Token substitution is the one stateful part:
 * an instance wraps one list item, and ProcessArgumentSubstitutions stores the XML text and
 * at-sign mode in fields that its two regex match evaluators read, so those fields must be set
 * before each Regex.Replace runs. Field updates all pass through ProcessFieldValues, which both
 * updateItemFields overloads call once they have found the item. The two database methods read the
 * connection string from global configuration and run their SQL while a database impersonator is
 * held.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Security;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using ZenteVex.SVCore;

namespace ZenteVex.PluginHelper
{
    public class PluginUtil
    {
        /// <summary>
        /// Logger categories are the declaring type's full name, found through reflection; the
        /// trace and timer loggers use the same name behind "Trace." and "Timer." prefixes, so each
        /// can be switched on separately.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// Supplies the localized texts placed in the exceptions that ProcessFieldValues throws.
        /// </summary>
        private static ResourceManager rm = new ResourceManager("ZenteVex.PluginHelper.PluginHelper", Assembly.GetExecutingAssembly());
        private static object securityChangeLock = new object();

        /// <summary>
        /// Item whose columns the column-substitution pass reads; the constructor sets it once.
        /// </summary>
        private SPListItem listItem;
        /// <summary>
        /// useAtSign and xml hold the mode and XML of the current ProcessArgumentSubstitutions
        /// call, because MatchEvaluator callbacks receive only the Match; one instance should
        /// therefore serve one substitution call at a time.
        /// </summary>
        private bool useAtSign;
        private string xml;

        public PluginUtil(SPListItem item)
        {
            listItem = item;
        }

        /// <summary>
        /// Stores theContent as fileName in the folder at path folders, inside the web opened from
        /// siteUrl, and replaces any file of the same name.
        /// </summary>
        public void saveFile(byte[] theContent, string fileName, string siteUrl, string folders)
        {
            Uri siteUri = new Uri(siteUrl);
            // The collection is taken from a SiteWebPair that stays open until the file is added
            // below.
            using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(siteUrl))
            {
                SPWeb web = pair.Web;
                // Lets the web accept these writes without the form digest check that SharePoint
                // otherwise applies to updates made during a request.
                web.AllowUnsafeUpdates = true;
                SPFileCollection files = web.GetFolder(folders).Files;
                // Example: a folder Url of "Shared Documents/Reports" and a fileName of "a.pdf"
                // give "Shared Documents/Reports/a.pdf".
                string fileUrl = files.Folder.Url + "/" + fileName;
                try
                {
                    // This lookup only logs whether a file already exists at this URL. The file
                    // returned is never used.
                    SPFile existingFile = files[fileUrl];
                }
                catch (Exception ex)
                {
                    logger.Warn("Exception thrown (continuing): {0}", new object[] { ex.Message });
                }
                // The true argument overwrites an existing file at fileUrl instead of failing; the
                // item update then saves the list item behind the new file.
                SPFile newFile = files.Add(fileUrl, theContent, true);
                newFile.Item.Update();
            }
        }

        /// <summary>
        /// Resolves the folder path folders against the web opened from site and returns that
        /// folder's file collection.
        /// </summary>
        private SPFileCollection getDestFileCollection(string site, string folders)
        {
            trace_logger.Entering();
            SPFileCollection files = null;
            using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(site))
            {
                SPSite spSite = pair.Site;
                SPWeb web = pair.Web;
                web.AllowUnsafeUpdates = true;
                SPFolder folder = web.GetFolder(folders);
                files = folder.Files;
            }
            trace_logger.Exiting();
            return files;
        }

        /// <summary>
        /// Opens the web by site and web GUID, finds the item by its numeric id in the list with
        /// GUID theListGuid, and hands theFields to ProcessFieldValues. A list or item that is not
        /// found makes the SharePoint lookup throw, and that exception reaches the caller.
        /// </summary>
        public static void updateItemFields(Hashtable theFields, int theItemId, Guid theListGuid, Guid theSiteGuid, Guid theWebGuid, bool AutoCheckout)
        {
            using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(theSiteGuid, theWebGuid))
            {
                SPSite site = pair.Site;
                SPWeb web = pair.Web;
                web.AllowUnsafeUpdates = true;
                SPList list = web.Lists[theListGuid];
                SPListItem item = list.GetItemById(theItemId);
                ProcessFieldValues(theFields, item, AutoCheckout);
            }
        }

        /// <summary>
        /// Finds the item by matching theSearchKey against the column titled theSearchField in the
        /// list titled theListName. Only the first item the query returns is updated, and no match
        /// leaves the list unchanged without raising an error.
        /// </summary>
        public static void updateItemFields(Hashtable theFields, string theSiteUrl, string theListName, string theSearchKey, string theSearchField, bool AutoCheckout)
        {
            using (SiteWebPair pair = SVCoreUtility.GetSiteWebPair(theSiteUrl))
            {
                SPSite site = pair.Site;
                SPWeb web = pair.Web;
                web.AllowUnsafeUpdates = true;
                SPList list = web.Lists[theListName];
                SPField searchField = list.Fields[theSearchField];
                // CAML needs the field's internal name and type name, not its display title. The
                // key is escaped with SecurityElement.Escape so characters such as & or < cannot
                // break the query XML; for example, "A&B" becomes "A&amp;B".
                string queryText = "<Where><Eq><FieldRef Name=\"" + searchField.InternalName + "\" /><Value Type=\"";
                queryText = queryText + searchField.TypeAsString + "\">" + SecurityElement.Escape(theSearchKey) + "</Value></Eq></Where>";
                SPQuery query = new SPQuery();
                query.Query = queryText;
                SPListItemCollection items = list.GetItems(query);
                if (items.Count > 0)
                {
                    ProcessFieldValues(theFields, items[0], AutoCheckout);
                }
            }
        }

        /// <summary>
        /// Writes each entry of theFields into theListItem and saves once at the end. If the list
        /// forces check-out, the file is checked out first when AutoCheckout is true. It is then
        /// checked back in with a comment naming the changes, or the check-out is undone when
        /// nothing was set or a value fails.
        /// </summary>
        private static void ProcessFieldValues(Hashtable theFields, SPListItem theListItem, bool AutoCheckout)
        {
            string changes = "";
            bool updated = false;
            theListItem["_ModerationStatus"].ToString();
            SPList parentList = theListItem.ParentList;
            // checkedOut starts as "a check-out is required and the file is not already checked
            // out". After the branch below, it means "this method checked the file out and must
            // check it in or undo it". When AutoCheckout is false it is cleared, and the updates
            // are attempted without a check-out.
            bool checkedOut = parentList.ForceCheckout && theListItem.File.Level != SPFileLevel.Checkout;
            if (checkedOut)
            {
                logger.Info("The list item must be checked out for updating");
                if (AutoCheckout)
                {
                    logger.Info("About to CheckOut");
                    theListItem.File.CheckOut();
                }
                else
                {
                    logger.Info("Parameter 'AutoCheckout' is not true");
                    checkedOut = false;
                }
            }
            // Hashtable keys come out in no defined order, so columns are set, and listed in the
            // check-in comment, in an arbitrary order.
            foreach (string fieldName in theFields.Keys)
            {
                SPField field = null;
                try
                {
                    field = theListItem.Fields[fieldName];
                }
                catch (Exception)
                {
                    // An unknown column name makes the indexer above throw. The check-out taken by
                    // this method is undone before the localized error is thrown, so the file is
                    // not left checked out.
                    logger.Error(fieldName + ": unknown column name");
                    if (checkedOut)
                    {
                        theListItem.File.UndoCheckOut();
                    }
                    throw new Exception(fieldName + ": " + rm.GetString("Plugin.PluginHelper.Utility.UnknownColumn"));
                }
                SPFieldType fieldType = field.Type;
                object value = theFields[fieldName];
                // changes collects ",name=value" pairs for the check-in comment; the leading comma
                // is trimmed before check-in.
                changes = changes + "," + fieldName + "=" + value.ToString();
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Field Name: {0}", new object[] { fieldName });
                    logger.Debug("New Value: {0}", new object[] { value });
                }
                try
                {
                    // Date columns given as strings are parsed with DateTime.Parse in the current
                    // culture. An empty string leaves the column as it is but still counts as an
                    // update.
                    if (fieldType == SPFieldType.DateTime && value is string)
                    {
                        if (((string)value).Length > 0)
                        {
                            theListItem[fieldName] = DateTime.Parse((string)value);
                        }
                    }
                    else if (fieldType == SPFieldType.User)
                    {
                        // For user columns, a string is taken as a login name and looked up among
                        // all users of the parent web. A value that is not a string sets nothing,
                        // yet still counts as an update.
                        SPUser user = null;
                        if (value is string)
                        {
                            logger.Info("Field is a string.  About to look up the user.");
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Login name string: {0}", new object[] { (string)value });
                            }
                            user = theListItem.ParentList.ParentWeb.AllUsers[(string)value];
                        }
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("User: {0}", new object[] { user });
                        }
                        if (user != null)
                        {
                            theListItem[fieldName] = user;
                        }
                    }
                    else
                    {
                        // Values for any other column type are assigned as given, and SharePoint's
                        // own conversion decides whether they are accepted; a rejection lands in
                        // the catch below.
                        theListItem[fieldName] = value;
                    }
                }
                catch (Exception)
                {
                    // Any failure while setting a value, including a date that does not parse,
                    // undoes this method's check-out and throws one exception naming the value and
                    // the column. Fields already set are not saved, because Update has not run.
                    logger.Error(value + ": Invalid data for column - " + fieldName);
                    if (checkedOut)
                    {
                        theListItem.File.UndoCheckOut();
                    }
                    throw new Exception(value + ": " + String.Format(rm.GetString("Plugin.PluginHelper.Invalid data for column"), fieldName));
                }
                // updated becomes true for every field that reached this point, even one that was
                // skipped, so a non-empty theFields always leads to Update.
                updated = true;
            }
            if (updated)
            {
                theListItem.Update();
                if (checkedOut)
                {
                    logger.Info("About to CheckIn");
                    // Example: fields Title=A and Status=Done give changes ",Title=A,Status=Done"
                    // and the check-in comment "Set Title=A,Status=Done", with the pair order
                    // following the Hashtable.
                    changes = changes.Length == 0 ? "nothing" : changes.Substring(1);
                    theListItem.File.CheckIn("Set " + changes);
                }
            }
            else if (checkedOut)
            {
                // Reached only with an empty theFields; the check-out is released rather than
                // checked in with no changes.
                logger.Info("About to UndoCheckOut");
                theListItem.File.UndoCheckOut();
            }
        }

        /// <summary>
        /// Strips every square bracket, not just the outer pair: "[Due Date]" becomes "Due Date",
        /// and "[a]b]" becomes "ab".
        /// </summary>
        public static string getFieldTitle(string token)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Token: {0}", new object[] { token });
            }
            string title = token.Replace("[", "");
            title = title.Replace("]", "");
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Return: {0}", new object[] { title });
            }
            trace_logger.Exiting();
            return title;
        }

        /// <summary>
        /// Returns the item's value for a column token such as "[Title]" as a string. Any token
        /// that isField rejects, including "[$Site.Url]" or plain text, is returned unchanged.
        /// </summary>
        public static string getValue(string token, SPListItem item)
        {
            trace_logger.Entering();
            string result;
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Token: {0}", new object[] { token });
            }
            if (isField(token))
            {
                logger.Info("Token is a field.");
                string fieldTitle = getFieldTitle(token);
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("About to get the value of the field '{0}'.", new object[] { fieldTitle });
                }
                object fieldValue = item[fieldTitle];
                result = fieldValue.ToString();
            }
            else
            {
                result = token;
            }
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Return: {0}", new object[] { result });
            }
            trace_logger.Exiting();
            return result;
        }

        public static bool isField(string token)
        {
            trace_logger.Entering();
            bool result = false;
            // A field token starts with '[', has its first ']' as its final character, and
            // contains no '/' (XML path) and no '$' (built-in variable). Examples: "[Title]" is
            // true, while "[/a/b]", "[$Site.Url]", "Title" and "[a]b]" are false.
            if (token != null && token.Length > 0 && token.IndexOf("[", 0) == 0 && token.IndexOf("]") == token.Length - 1 && token.IndexOf("/") == -1 && token.IndexOf("$") == -1)
            {
                result = true;
            }
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Return: {0}", new object[] { result });
            }
            trace_logger.Exiting();
            return result;
        }

        /// <summary>
        /// Same bracket removal as getFieldTitle, without logging.
        /// </summary>
        public static string unescaped(string token)
        {
            string result = token.Replace("[", "");
            result = result.Replace("]", "");
            return result;
        }

        /// <summary>
        /// Converts theValue to the type named by theType, matched case-insensitively; a name not
        /// listed below returns theValue unchanged as a string. Conversions use the current
        /// culture, and a malformed number or date throws from Convert.
        /// </summary>
        public static object ConvertObject(string theValue, string theType)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Value: {0}", new object[] { theValue });
                logger.Debug("Type: {0}", new object[] { theType });
            }
            object result = theValue;
            switch (theType.ToLower())
            {
                case "int16":
                    result = Convert.ToInt16(theValue);
                    break;
                case "uint16":
                    result = Convert.ToUInt16(theValue);
                    break;
                case "int32":
                    result = Convert.ToInt32(theValue);
                    break;
                case "uint32":
                    result = Convert.ToUInt32(theValue);
                    break;
                case "int64":
                    result = Convert.ToInt64(theValue);
                    break;
                case "uint64":
                    result = Convert.ToUInt64(theValue);
                    break;
                case "decimal":
                    result = Convert.ToDecimal(theValue);
                    break;
                case "double":
                    result = Convert.ToDouble(theValue);
                    break;
                case "bool":
                case "boolean":
                    // Only "off", "0", "false" and "no", in any case, give false; every other
                    // string, including "" and "maybe", gives true. Example: "No" gives false and
                    // "y" gives true.
                    theValue = theValue.ToLower();
                    if (theValue == "off" || theValue == "0" || theValue == "false" || theValue == "no")
                    {
                        result = false;
                    }
                    else
                    {
                        result = true;
                    }
                    break;
                case "single":
                case "float":
                    result = Convert.ToSingle(theValue);
                    break;
                case "date":
                case "datetime":
                    result = Convert.ToDateTime(theValue);
                    break;
            }
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Return: {0}", new object[] { result });
            }
            trace_logger.Exiting();
            return result;
        }

        /// <summary>
        /// Stricter than the boolean case of ConvertObject: only "true", "on", "1" and "yes", in
        /// any case, are true. So "y" is false here, though ConvertObject reads it as true, and
        /// null gives false.
        /// </summary>
        public static bool IsAffirmative(string s)
        {
            if (s == null)
            {
                return false;
            }
            string lower = s.ToLower();
            return lower == "true" || lower == "on" || lower == "1" || lower == "yes";
        }

        /// <summary>
        /// Regex callback for "[/xpath]" tokens. The pattern's optional leading character is part
        /// of the match but not of group 1, so it is handed back as prefix, unless it is '[' (the
        /// match began at the token) or, in at-sign mode, a consumed '@'. In at-sign mode only
        /// "@[/...]" tokens are evaluated, and others come back as matched. Example: "id=[/doc/id]"
        /// against "&lt;doc&gt;&lt;id&gt;7&lt;/id&gt;&lt;/doc&gt;" gives "id=7".
        /// </summary>
        private string ReplaceXmlValue(Match m)
        {
            string path = m.Groups[1].ToString();
            string prefix = "";
            bool replace = true;
            if (useAtSign)
            {
                if (m.Groups[0].ToString().Substring(0, 1) != "@")
                {
                    replace = false;
                    if (m.Groups[0].ToString().Substring(0, 1) != "[")
                    {
                        prefix = m.Groups[0].ToString().Substring(0, 1);
                    }
                }
            }
            else if (m.Groups[0].ToString().Substring(0, 1) != "[")
            {
                prefix = m.Groups[0].ToString().Substring(0, 1);
            }
            string value = "";
            if (replace)
            {
                try
                {
                    StringWriter writer = new StringWriter();
                    // first records that a node has already been written, so a comma goes before
                    // every node after the first: two matching nodes with texts 7 and 8 give
                    // "7,8", and no match gives "".
                    bool first = false;
                    XmlDocument doc = new XmlDocument();
                    // With XmlResolver set to null, no external DTD or entity is fetched during
                    // loading. The document is parsed again for every token matched.
                    doc.XmlResolver = null;
                    doc.LoadXml(xml);
                    XmlNamespaceManager nsManager = LoadXmlNamespace(doc);
                    XmlNodeList nodes = doc.SelectNodes(path, nsManager);
                    foreach (XmlNode node in nodes)
                    {
                        if (first)
                        {
                            writer.Write(",");
                        }
                        if (node.NodeType == XmlNodeType.Attribute)
                        {
                            // Attributes contribute their value, and other nodes their InnerText,
                            // which joins all descendant text.
                            writer.Write(node.Value);
                        }
                        else
                        {
                            writer.Write(node.InnerText);
                        }
                        first = true;
                    }
                    writer.Close();
                    value = writer.ToString();
                }
                catch (Exception ex)
                {
                    logger.Warn("Exception thrown (continuing): {0}", new object[] { ex.ToString() });
                    // Malformed XML or an invalid XPath leaves the token in place with its prefix,
                    // instead of failing the whole substitution.
                    value = "[" + path + "]";
                }
            }
            else
            {
                value = "[" + path + "]";
            }
            return prefix + value;
        }

        /// <summary>
        /// Regex callback for the column pass, with the same prefix and at-sign rules as
        /// ReplaceXmlValue; group 1 is read as a column of listItem. A null column value becomes
        /// "", and a lookup that throws, such as for an unknown column, leaves "[column]" in place.
        /// </summary>
        private string ReplaceSharePointColumnValue(Match m)
        {
            string column = m.Groups[1].ToString();
            string prefix = "";
            bool replace = true;
            if (useAtSign)
            {
                if (m.Groups[0].ToString().Substring(0, 1) != "@")
                {
                    replace = false;
                    if (m.Groups[0].ToString().Substring(0, 1) != "[")
                    {
                        prefix = m.Groups[0].ToString().Substring(0, 1);
                    }
                }
            }
            else if (m.Groups[0].ToString().Substring(0, 1) != "[")
            {
                prefix = m.Groups[0].ToString().Substring(0, 1);
            }
            string value = "";
            if (replace)
            {
                try
                {
                    object columnValue = listItem[column];
                    value = columnValue != null ? columnValue.ToString() : "";
                }
                catch (Exception ex)
                {
                    logger.Warn("Exception thrown (continuing): {0}", new object[] { ex.ToString() });
                    value = "[" + column + "]";
                }
            }
            else
            {
                value = "[" + column + "]";
            }
            return prefix + value;
        }

        /// <summary>
        /// These overloads default to no XML and at-sign mode off.
        /// </summary>
        public string ProcessArgumentSubstitutions(string theArguments)
        {
            return ProcessArgumentSubstitutions(theArguments, (string)null, false);
        }

        public string ProcessArgumentSubstitutions(string theArguments, bool theUseAtSign)
        {
            return ProcessArgumentSubstitutions(theArguments, (string)null, theUseAtSign);
        }

        public string ProcessArgumentSubstitutions(string theArguments, string theXml)
        {
            return ProcessArgumentSubstitutions(theArguments, theXml, false);
        }

        /// <summary>
        /// Substitutes tokens in a fixed order. First come current-user and site variables, only
        /// inside an HTTP request. Next come "[/xpath]" tokens against theXml, only if it is
        /// non-empty. Last, every remaining bracketed token is read as a column of listItem. In
        /// at-sign mode only "@"-prefixed XML and column tokens are replaced, while plain variable
        /// tokens are still replaced.
        /// </summary>
        public string ProcessArgumentSubstitutions(string theArguments, string theXml, bool theUseAtSign)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Arguments: {0}", new object[] { theArguments });
                logger.Debug("XML: {0}", new object[] { theXml });
                logger.Debug("Use At Sign: {0}", new object[] { theUseAtSign });
            }
            string result = theArguments;
            useAtSign = theUseAtSign;
            if (HttpContext.Current != null)
            {
                logger.Info("Http context is non-null.");
                SPWeb web = SPControl.GetContextWeb(HttpContext.Current);
                SPUser currentUser = web.CurrentUser;
                if (currentUser != null)
                {
                    // The "@" forms are replaced before the plain forms, because the other order
                    // would turn "@[$CurrentUser.Name]" into "@" followed by the name.
                    if (useAtSign)
                    {
                        result = result.Replace("@[$CurrentUser.LoginName]", currentUser.LoginName);
                        result = result.Replace("@[$CurrentUser.Email]", currentUser.Email);
                        result = result.Replace("@[$CurrentUser.Name]", currentUser.Name);
                        if (currentUser.LoginName != null && currentUser.LoginName.Length > 0 && currentUser.LoginName.IndexOf("\\") != -1)
                        {
                            result = result.Replace("@[$CurrentUser.UserName]", currentUser.LoginName.Substring(currentUser.LoginName.IndexOf("\\") + 1));
                            result = result.Replace("@[$CurrentUser.UserDomain]", currentUser.LoginName.Substring(0, currentUser.LoginName.IndexOf("\\")));
                        }
                    }
                    result = result.Replace("[$CurrentUser.LoginName]", currentUser.LoginName);
                    result = result.Replace("[$CurrentUser.Email]", currentUser.Email);
                    result = result.Replace("[$CurrentUser.Name]", currentUser.Name);
                    if (currentUser.LoginName != null && currentUser.LoginName.Length > 0 && currentUser.LoginName.IndexOf("\\") != -1)
                    {
                        result = result.Replace("[$CurrentUser.UserName]", currentUser.LoginName.Substring(currentUser.LoginName.IndexOf("\\") + 1));
                        result = result.Replace("[$CurrentUser.UserDomain]", currentUser.LoginName.Substring(0, currentUser.LoginName.IndexOf("\\")));
                    }
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Value after user processing: {0}", new object[] { result });
                    }
                }
                if (web != null)
                {
                    if (useAtSign)
                    {
                        result = result.Replace("@[$Site.Url]", web.Url);
                        result = result.Replace("@[$Site.ServerRelativeUrl]", web.ServerRelativeUrl);
                        result = result.Replace("@[$Site.Authority]", new Uri(web.Url).GetLeftPart(UriPartial.Authority));
                    }
                    result = result.Replace("[$Site.Url]", web.Url);
                    result = result.Replace("[$Site.ServerRelativeUrl]", web.ServerRelativeUrl);
                    Uri webUri = new Uri(web.Url);
                    result = result.Replace("[$Site.Authority]", webUri.GetLeftPart(UriPartial.Authority));
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Value after web processing: {0}", new object[] { result });
                    }
                }
            }
            // Stored for ReplaceXmlValue, which reads it for every match.
            xml = theXml;
            string pattern;
            if (xml != null && xml.Length > 0)
            {
                logger.Info("About to process XML.");
                // The XML pass must run before the column pass, whose pattern also matches
                // "[/...]". Without XML, such tokens, like any $ token not replaced above, reach
                // the column pass and are looked up as column names.
                pattern = ".?\\[(/[^\\]]+)\\]";
                result = Regex.Replace(result, pattern, new MatchEvaluator(ReplaceXmlValue));
                logger.Info("Processed XML.");
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Value after XML processing: {0}", new object[] { result });
                }
            }
            logger.Info("About to process SharePoint columns.");
            pattern = ".?\\[([^\\]]+)\\]";
            result = Regex.Replace(result, pattern, new MatchEvaluator(ReplaceSharePointColumnValue));
            logger.Info("Processed SharePoint columns.");
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Return: {0}", new object[] { result });
            }
            trace_logger.Exiting();
            return result;
        }

        /// <summary>
        /// Registers each "xmlns:prefix" attribute of the root element under its prefix ("xmlns:my"
        /// gives "my"), so XPath in tokens can use those prefixes. A default namespace declared
        /// with a plain "xmlns" is not registered, and neither are declarations on inner elements.
        /// </summary>
        private XmlNamespaceManager LoadXmlNamespace(XmlDocument xmlDoc)
        {
            trace_logger.Entering();
            XmlNamespaceManager nsManager = new XmlNamespaceManager(xmlDoc.NameTable);
            foreach (XmlAttribute attribute in xmlDoc.DocumentElement.Attributes)
            {
                if (attribute.Name.IndexOf("xmlns:") == 0)
                {
                    string prefix = attribute.Name.Substring(6);
                    nsManager.AddNamespace(prefix, attribute.Value);
                }
            }
            trace_logger.Exiting();
            return nsManager;
        }

        /// <summary>
        /// Reads the whole text file as UTF-8 unless a byte order mark says otherwise; any error is
        /// logged and rethrown.
        /// </summary>
        public static string ReadFile(string theFilename)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("File Name: {0}", new object[] { theFilename });
            }
            try
            {
                using (StreamReader reader = new StreamReader(theFilename))
                {
                    trace_logger.Exiting();
                    return reader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                logger.Error("An exception was thrown: {0}", new object[] { ex.ToString() });
                throw ex;
            }
        }

        /// <summary>
        /// Creates or overwrites theFilename with theContents; errors are logged as warnings and
        /// rethrown.
        /// </summary>
        public static void WriteFile(string theFilename, string theContents)
        {
            trace_logger.Entering();
            try
            {
                using (StreamWriter writer = new StreamWriter(theFilename))
                {
                    writer.Write(theContents);
                    trace_logger.Exiting();
                }
            }
            catch (Exception ex)
            {
                logger.Warn("Exception thrown: {0}", new object[] { ex.ToString() });
                throw ex;
            }
        }

        /// <summary>
        /// FileMode.Create replaces any existing file, truncating it to the new bytes.
        /// </summary>
        public static void WriteFileBinary(string theFilename, byte[] theContents)
        {
            trace_logger.Entering();
            try
            {
                using (FileStream stream = new FileStream(theFilename, FileMode.Create))
                {
                    stream.Write(theContents, 0, theContents.Length);
                }
                trace_logger.Exiting();
            }
            catch (Exception ex)
            {
                logger.Warn("Exception thrown: {0}", new object[] { ex.ToString() });
                throw ex;
            }
        }

        /// <summary>
        /// Sizes the buffer from the file length, then loops because Stream.Read may return fewer
        /// bytes than requested. The finally closes the stream even when reading throws, and that
        /// exception reaches the caller unlogged.
        /// </summary>
        public static byte[] ReadFileBinary(string theFilename)
        {
            FileStream stream = null;
            byte[] buffer = null;
            try
            {
                int remaining = (int)new FileInfo(theFilename).Length;
                buffer = new byte[remaining];
                stream = File.OpenRead(theFilename);
                int offset = 0;
                while (remaining > 0)
                {
                    int read = stream.Read(buffer, offset, remaining);
                    offset += read;
                    remaining -= read;
                }
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                }
            }
            return buffer;
        }

        /// <summary>
        /// Serializes theNode and its children to a string. The flush is needed before reading the
        /// StringWriter, since XmlTextWriter may still hold buffered output.
        /// </summary>
        public static string GetString(XmlNode theNode, bool theIndent)
        {
            trace_logger.Entering();
            StringWriter stringWriter = new StringWriter();
            XmlTextWriter xmlWriter = new XmlTextWriter(stringWriter);
            if (theIndent)
            {
                xmlWriter.Formatting = Formatting.Indented;
            }
            else
            {
                xmlWriter.Formatting = Formatting.None;
            }
            theNode.WriteTo(xmlWriter);
            xmlWriter.Flush();
            trace_logger.Exiting();
            return stringWriter.ToString();
        }

        /// <summary>
        /// Unindented form.
        /// </summary>
        public static string GetString(XmlNode theNode)
        {
            return GetString(theNode, false);
        }

        /// <summary>
        /// Reports whether SVSERVICESANITY holds at least one row with the given process id and
        /// internal tag. The connection string comes from the "SqlConnection" configuration value.
        /// The impersonator is held for the whole query and disposed in the outer finally, after
        /// the connection is closed. Any database error is logged and reported as false.
        /// </summary>
        public static bool DuplicateEntryExists(SVConfigurationContext pobjConfigurationContext, long plongProcessID, int pintInternalTag)
        {
            trace_logger.Entering();
            bool exists = false;
            IGlobalConfiguration configuration = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(pobjConfigurationContext);
            string connectionString = configuration.GetValue("SqlConnection");
            SqlConnection connection = null;
            ISVCoreImpersonator impersonator = SVCoreUtility.GetDatabaseImpersonator(configuration);
            try
            {
                try
                {
                    connection = new SqlConnection(connectionString);
                    connection.Open();
                    // Parameters keep the ids out of the SQL text; BigInt and Int match the long
                    // and int arguments.
                    SqlCommand command = new SqlCommand("select count(1) from SVSERVICESANITY where ProcessId=@ProcessId and InternalTag=@InternalTag", connection);
                    command.Parameters.Add("@ProcessId", SqlDbType.BigInt).Value = plongProcessID;
                    command.Parameters.Add("@InternalTag", SqlDbType.Int).Value = pintInternalTag;
                    logger.Info(string.Format("Going to execute query with ProcessID:{0},InternalTag:{1}", plongProcessID, pintInternalTag));
                    object scalar = command.ExecuteScalar();
                    logger.Info("Executed the query.");
                    int count = 0;
                    if (scalar != null)
                    {
                        // The count is read through its string form, so a null or unparsable
                        // scalar leaves exists false.
                        bool parsed = int.TryParse(scalar.ToString(), out count);
                        logger.Info("Number of rows received:" + count);
                        if (parsed && count > 0)
                        {
                            exists = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error("Exception thrown: {0}" + ex.StackTrace);
                    exists = false;
                }
                finally
                {
                    if (connection != null)
                    {
                        connection.Close();
                    }
                }
            }
            finally
            {
                if (impersonator != null)
                {
                    ((IDisposable)impersonator).Dispose();
                }
            }
            logger.Info("Returning:" + exists.ToString());
            trace_logger.Exiting();
            return exists;
        }

        /// <summary>
        /// Deletes the rows matching the process id and tag, using configuration built from
        /// pstrWebUrl, with the same connection and impersonation pattern as DuplicateEntryExists.
        /// Failures are logged and not rethrown, so callers cannot tell whether a row was removed.
        /// </summary>
        public static void RemoveRowFromSVSERVICESANITY(string pstrWebUrl, long plongProcessID, int pintInternalTag)
        {
            trace_logger.Entering();
            SVConfigurationContext context = new SVConfigurationContext(pstrWebUrl);
            IGlobalConfiguration configuration = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(context);
            string connectionString = configuration.GetValue("SqlConnection");
            SqlConnection connection = null;
            ISVCoreImpersonator impersonator = SVCoreUtility.GetDatabaseImpersonator(configuration);
            try
            {
                try
                {
                    connection = new SqlConnection(connectionString);
                    connection.Open();
                    SqlCommand command = new SqlCommand("delete from SVSERVICESANITY where ProcessId=@ProcessId and InternalTag=@InternalTag", connection);
                    command.Parameters.Add("@ProcessId", SqlDbType.BigInt).Value = plongProcessID;
                    command.Parameters.Add("@InternalTag", SqlDbType.Int).Value = pintInternalTag;
                    logger.Info(string.Format("Going to execute query with ProcessID:{0},InternalTag:{1}", plongProcessID, pintInternalTag));
                    command.ExecuteNonQuery();
                    logger.Info("Executed the query.");
                }
                catch (Exception ex)
                {
                    logger.Error(string.Format("Deletion of row failed with ProcessID:{0},InternalTag:{1}", plongProcessID, pintInternalTag));
                    logger.Error("Exception thrown: {0}" + ex.StackTrace);
                }
                finally
                {
                    if (connection != null)
                    {
                        connection.Close();
                    }
                }
            }
            finally
            {
                if (impersonator != null)
                {
                    ((IDisposable)impersonator).Dispose();
                }
            }
            trace_logger.Exiting();
        }
    }
}

/*
 * Keeps the configuration keys of a SharePoint web application in step with two cached XML views
 * and with the stored key settings. GetAllKeys merges key definitions from App_Data/SVOptions.xml
 * with global and site/list values read through WFServerConfiguration. The result is a Keys
 * document of Key elements with KeyAssignment children, cached under the web application id plus
 * "Keys". GetKeysWithStructureXML takes the web application's site and list tree from
 * SharePointClient, writes key tallies into the Count attributes of its option nodes, and caches
 * it under "GetKeysWithStructureXML_" plus the id. GetKeys, GetKeyNames and GetKey read and filter
 * the Keys document. UpdateKey replaces all assignments of one key, persisting each change through
 * RemoveKey and AddOrUpdateKey (which edit appSettings XML and can run a "deleteformcache"
 * operation), then patches the counts and reinserts both cached documents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Mvc;
using System.Reflection;
using System.Data;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Net;
using System.IO;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using ZenteVex.SVCore;
using RaltaFen.DataAccessLayer;
using ZenteVex.SVConfig;
using ZenteVex.Admin.Operation;
using Resources;

namespace WFAdminWeb.Models
{
    /// <summary>
    /// All members are static and the class holds no state of its own; the shared state is the two
    /// CacheManager entries. RemoveKey and AddOrUpdateKey never touch those entries, so a caller
    /// that uses them directly leaves the cached documents with their old content until the entries
    /// are removed or UpdateKey patches them.
    /// </summary>
    public class KeyConfigurationManager
    {
        /// <summary>
        /// Named after the declaring type through reflection; it receives all Debug, Info and Error
        /// messages of the class.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// A separate logger under the "Trace." prefix receives only the Entering and Exiting
        /// calls, so method entry and exit tracing can be switched on apart from the debug output.
        /// </summary>
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Lower-case scope words. GetKeys switches on the lower-cased type against all four;
        /// RemoveKey and AddOrUpdateKey treat GLOBAL as the global store and pass SITE or LIST as
        /// the form cache scope. ALL also marks a ListGUID that stands for the whole web rather
        /// than one list, and is always compared ignoring case.
        /// </summary>
        private const string GLOBAL = "global";
        private const string SITE = "site";
        private const string LIST = "list";
        private const string ALL = "all";
        /// <summary>
        /// Names of the two keys whose change makes RemoveKey and AddOrUpdateKey run the
        /// "deleteformcache" operation; key names are matched against them ignoring case.
        /// </summary>
        private const string FormLibraryCacheDayLimitKey = "FormLibraryCacheDayLimit";
        private const string FormLibraryCacheSharedKey = "FormLibraryCacheShared";


        #region UpdateKey

        /// <summary>
        /// Lowers by one the Count attribute of the structure document node that tallies one
        /// assignment: the Global option when siteguid is empty, the option matching SiteGUID and
        /// WebGUID when listguid equals ALL in any case, or the option matching all three GUIDs
        /// otherwise. UpdateKey calls it for every stored assignment it drops or keeps, so the
        /// increments in its add loop leave each tally right. Nothing changes when no node matches.
        /// </summary>
        private static void DeductCountByOne(string siteguid, string webguid, string listguid, XmlDocument theKeyStructureDocument)
        {
            #region Traces
            trace_logger.Entering();
            logger.Debug("siteguid: {0}", siteguid);
            logger.Debug("webguid: {0}", webguid);
            logger.Debug("listguid: {0}", listguid);
            #endregion
            // An empty or null siteguid marks a global assignment, the same rule UpdateKey uses
            // when it builds its hash keys.
            if (string.IsNullOrEmpty(siteguid))
            {
                #region Traces
                logger.Debug("Key is global");
                #endregion
                // Only the first matching node is changed, even if several match.
                XmlNodeList theXmlNodeList = theKeyStructureDocument.SelectNodes("//option[@Name='Global']");
                if (theXmlNodeList != null && theXmlNodeList.Count > 0)
                {
                    // The matched node must carry a Count attribute, since its value is written
                    // back below.
                    XmlAttribute theCountAttribute = theXmlNodeList[0].Attributes["Count"];
                    int oldKeyCount = 0;
                    // A Count that is empty or not a number reads as 0, so the decrement gives -1
                    // and the attribute is cleared.
                    try
                    {
                        oldKeyCount = Convert.ToInt32(theCountAttribute.Value);
                    }
                    catch { }
                    #region Traces
                    logger.Debug("Old Keycount value: {0}", oldKeyCount);
                    #endregion
                    // Counts at zero or below are stored as an empty string rather than "0".
                    // Example: "3" becomes "2", "1" becomes empty, and an empty Count stays empty.
                    oldKeyCount -= 1;
                    if (oldKeyCount > 0)
                        theCountAttribute.Value = oldKeyCount.ToString();
                    else
                        theCountAttribute.Value = string.Empty;
                    #region Traces
                    logger.Debug("New Keycount value: {0}", oldKeyCount);
                    #endregion
                }
            }
            else
            {
                // Site or list assignment: which node holds the tally depends on whether the list
                // GUID stands for the whole web.
                XmlNodeList theXmlNodeList = null;
                // UpdateKey passes listguid already normalised, with a blank ListGUID turned into
                // the title-cased ALL; the comparison ignores case, so either spelling selects the
                // site option.
                if (string.Compare(listguid, ALL, true) == 0)
                {
                    // The GUIDs are spliced into the XPath text. Any option carrying these
                    // SiteGUID and WebGUID values matches, whatever its ListGUID, and only the
                    // first in document order is updated.
                    theXmlNodeList = theKeyStructureDocument.SelectNodes("//option[@SiteGUID='" + siteguid + "'][@WebGUID='" + webguid + "']");
                    #region Traces
                    logger.Debug("Key is site level.");
                    #endregion
                }
                else
                {
                    // List-level tally: the option must match all three GUIDs, compared as exact
                    // strings.
                    theXmlNodeList = theKeyStructureDocument.SelectNodes("//option[@SiteGUID='" + siteguid + "'][@WebGUID='" + webguid + "'][@ListGUID='" + listguid + "']");
                    #region Traces
                    logger.Debug("Key is list level.");
                    #endregion
                }
                if (theXmlNodeList != null && theXmlNodeList.Count > 0)
                {
                    // Same count rule as the global branch: a missing or non-numeric Count reads
                    // as 0 and a result at or below zero is stored empty.
                    XmlAttribute theCountAttribute = theXmlNodeList[0].Attributes["Count"];
                    int oldKeyCount = 0;
                    try
                    {
                        oldKeyCount = Convert.ToInt32(theCountAttribute.Value);
                    }
                    catch { }
                    #region Traces
                    logger.Debug("Old Keycount value: {0}", oldKeyCount);
                    #endregion
                    oldKeyCount -= 1;
                    if (oldKeyCount > 0)
                        theCountAttribute.Value = oldKeyCount.ToString();
                    else
                        theCountAttribute.Value = string.Empty;
                    #region Traces
                    logger.Debug("New Keycount value: {0}", oldKeyCount);
                    #endregion
                }
            }
            #region Traces
            trace_logger.Exiting();
            #endregion
        }

        /// <summary>
        /// Replaces the whole set of assignments of key name with the parallel arrays siteguids,
        /// webguids, listguids and values. Index i of each array describes one assignment, and an
        /// empty site GUID means a global one. Stored assignments absent from the input are removed
        /// through RemoveKey and every input assignment is written through AddOrUpdateKey. The
        /// cached Keys document and structure counts are then patched rather than rebuilt. Returns
        /// the success resource string, or an HttpStatusCodeResult with status 400 when server
        /// names no web application.
        /// </summary>
        public static object UpdateKey(string server, string name, string[] siteguids, string[] webguids, string[] listguids, string[] values)
        {
            #region Traces
            trace_logger.Entering();
            #endregion
            object theReturn = null;
            // Set when an input assignment cannot be resolved to a web or list. At the end it
            // removes both cache entries, so the next read rebuilds them from the stored settings
            // instead of using the patched copies.
            bool expireCache = false;
            #region Traces
            logger.Debug("Server URL: {0}.", server);
            #endregion
            #region Traces
            logger.Debug("About to get the web application object.");
            #endregion
            // Null when the URL resolves to no web application; then nothing is read or written.
            SPWebApplication theServer = SharePointClient.GetWebApplication(server);
            #region Traces
            logger.Debug("Got the web application object.");
            #endregion
            if (theServer != null)
            {
                #region Traces 
                logger.Debug("Web application object is not null.");
                #endregion
                // The whole update runs with elevated privileges, so the SharePoint lookups,
                // configuration writes and cache updates below share that identity. theReturn is
                // assigned inside the delegate and read after it returns.
                SVCoreUtility.RunWithElevatedPrivileges(delegate()
                {
                    #region Locals
                    // The web application id forms both cache keys: id plus "Keys" for the Keys
                    // document and "GetKeysWithStructureXML_" plus id for the structure document.
                    string key_webapp_guid = theServer.Id.ToString();
                    // Opened webs are kept per "siteguid_webguid" pair, so inputs that share a web
                    // look it up once.
                    Dictionary<string, Microsoft.SharePoint.SPWeb> theWebHash = new Dictionary<string, SPWeb>();
                    // Collects the new KeyAssignment elements in input order; they replace the
                    // key's old children at the end.
                    List<XElement> theKeyAssignmentElements = new List<XElement>();
                    #endregion
                    #region Traces
                    logger.Debug("About to get all the Config key xml.");
                    #endregion
                    // The as cast yields null for anything other than an XDocument, which skips
                    // straight to the success message.
                    var theKeyStructureDocument = GetAllKeys(server) as XDocument;
                    #region Traces
                    logger.Debug("Got the Config key xml.");
                    #endregion
                    if (theKeyStructureDocument != null)
                    {
                        #region Traces
                        logger.Debug("Config key xml is not null, and is {0}.", theKeyStructureDocument.ToString());
                        #endregion
                        #region Traces
                        logger.Debug("About to get the key '{0}' in  Config key xml.", name);
                        #endregion
                        // The key's element in the Keys document, with the name spliced into the
                        // XPath. Null means the key has neither a definition nor stored values
                        // yet, and the else branch creates it.
                        XElement theKeyStructureDocumentButton = theKeyStructureDocument.XPathSelectElement("/Keys/Key[@Name='" + name + "']");
                        #region Traces
                        logger.Debug("Got the key '{0}' in  Config key xml.", name);
                        #endregion
                        // The structure document whose option Count attributes are patched
                        // alongside the assignments.
                        XmlDocument theKeyXMLDocument = GetKeysWithStructureXML(server) as XmlDocument;
                        // Running total for the All option, starting at -1 when the All node or
                        // its Count cannot be read. Worked example: All Count 10, and the key
                        // currently has 3 assignments with 2 in the input, gives 10 - 3 + 2 = 9,
                        // written back after both branches.
                        int theAllCount = -1;
                        try
                        {
                            theAllCount = Convert.ToInt32(theKeyXMLDocument.SelectSingleNode("//option[@Name='All']").Attributes["Count"].Value);
                        }
                        catch { }
                        // Existing key: the stored assignments are diffed against the input.
                        if (theKeyStructureDocumentButton != null)
                        {
                            #region Traces
                            logger.Debug("The key '{0}' in  Config key xml is not null.", name);
                            #endregion
                            string theKeyscope = string.Empty;
                            string theKeyScope = string.Empty;
                            // Stored assignments keyed by name plus "_global", or by
                            // name_site_web_list_Value for site and list ones. The input hash
                            // below uses the same format, so stored and input entries match by
                            // key.
                            Dictionary<string, XElement> theDatastoreKeyHash = new Dictionary<string, XElement>();
                            Dictionary<string, string> theInputHash = new Dictionary<string, string>();
                            XAttribute theScopeAttribute = theKeyStructureDocumentButton.Attribute("Scope");
                            if (theScopeAttribute != null)
                            {
                                theKeyscope = theScopeAttribute.Value;
                                #region Traces
                                logger.Debug("About to get the key '{0}' in  Config key xml.", name);
                                #endregion
                            }
                            #region Traces
                            logger.Debug("About to build the cache for the key '{0}' from the Cache at the server.", name);
                            #endregion
                            // All KeyAssignment descendants of the key. Their number is taken off
                            // the All total now, and the input count is added back once the input
                            // passes validation.
                            IEnumerable<XElement> theKeyAssignments = theKeyStructureDocumentButton.Descendants("KeyAssignment");
                            theAllCount -= (theKeyAssignments != null && theKeyAssignments.Count() > 0) ? theKeyAssignments.Count() : 0;
                            foreach (var theKeyAssignmentElement in theKeyAssignments)
                            {
                                // Every stored assignment must carry SiteGUID, WebGUID, ListGUID
                                // and Value attributes. A blank ListGUID becomes the title-cased
                                // ALL, so it builds the same hash key as an input with a blank
                                // list.
                                var theSiteGUID = theKeyAssignmentElement.Attribute("SiteGUID").Value;
                                var theWebGUID = theKeyAssignmentElement.Attribute("WebGUID").Value;
                                var theListGUID = theKeyAssignmentElement.Attribute("ListGUID").Value;
                                theListGUID = (string.IsNullOrEmpty(theListGUID.Trim())) ? Utility.ToTitleCase(ALL) : theListGUID;
                                var theValue = theKeyAssignmentElement.Attribute("Value").Value;
                                // Assignments without an AssignedTo value stay out of the hash, so
                                // they are neither removed through RemoveKey nor deducted; they
                                // still vanish from the document when the children are replaced.
                                // Dictionary.Add throws if two stored assignments produce the same
                                // composite key.
                                if (theKeyAssignmentElement.Attribute("AssignedTo") != null && theKeyAssignmentElement.Attribute("AssignedTo").Value != string.Empty)
                                {
                                    var theAssignedTo = theKeyAssignmentElement.Attribute("AssignedTo").Value;
                                    // AssignedTo equal to "global" in any case marks the global
                                    // entry, whatever the GUID attributes hold.
                                    if (string.Compare(theAssignedTo, GLOBAL, true) == 0)
                                        theDatastoreKeyHash.Add(name + "_global", theKeyAssignmentElement);
                                    else
                                        theDatastoreKeyHash.Add(name + "_" + theSiteGUID + "_" + theWebGUID + "_" + theListGUID + "_Value", theKeyAssignmentElement);
                                }
                                #region Traces
                                logger.Debug("Built the cache for the key '{0}' from the Cache at the server.", name);
                                if (logger.IsDebugEnabled)
                                    logger.Debug("Key Cache built is: {0}", theDatastoreKeyHash.ToString());
                                #endregion
                            }
                            #region Traces
                            logger.Debug("About to build the cache for the key '{0}' from the key values in the input received.", name);
                            #endregion
                            // Accepts either all three GUID arrays null, meaning no assignments,
                            // or four arrays of equal length. && binds tighter than ||, so the
                            // length test runs only when some GUID array is not null. When the
                            // test fails the branch is skipped, but the All count write and
                            // structure cache insert after the outer if still run.
                            if (siteguids == null && webguids == null && listguids == null || siteguids.Length == webguids.Length && webguids.Length == listguids.Length && listguids.Length == values.Length)
                            {
                                // Number of input assignments. It is zero when the arrays are
                                // null, which leaves every stored assignment to be removed below.
                                var theInputKeyValuesCount = (siteguids != null) ? siteguids.Length : 0;
                                theAllCount += theInputKeyValuesCount;
                                #region Traces
                                logger.Debug("Number of key values in the input is {0}.", theInputKeyValuesCount);
                                #endregion
                                #region Traces 
                                logger.Debug("About to build cache for keys in the collection received.");
                                #endregion
                                // Builds the input hash. Two input entries with the same site, web
                                // and list, or two global entries, make Dictionary.Add throw.
                                for (int ctr = 0; ctr < theInputKeyValuesCount; ctr++)
                                {
                                    var siteguid = siteguids[ctr];
                                    var webguid = webguids[ctr];
                                    var listguid = listguids[ctr];
                                    // listguid must not be null, since Trim is called on it. A
                                    // blank one becomes the title-cased ALL, matching the stored
                                    // side.
                                    listguid = (string.IsNullOrEmpty(listguid.Trim())) ? Utility.ToTitleCase(ALL) : listguid;
                                    var thevalue = values[ctr];
                                    if (string.IsNullOrEmpty(siteguid))
                                        theInputHash.Add(name + "_global", thevalue);
                                    else
                                        theInputHash.Add(name + "_" + siteguid + "_" + webguid + "_" + listguid + "_Value", thevalue);
                                }
                                #region Traces 
                                logger.Debug("Built cache for keys in the collection received.");
                                if (logger.IsDebugEnabled)
                                    logger.Debug("Keys in the input: {0}", theInputHash.ToString());
                                #endregion
                                #region Traces
                                logger.Debug("About to remove keys from key cache at server which are also in the collection received.");
                                #endregion
                                // Input assignments that already exist are taken out of the stored
                                // hash so they are not removed below. Their tally is deducted here
                                // because the add loop increments every input assignment, old or
                                // new. Example: a site option with Count 2 whose assignment is
                                // kept goes to 1 here and back to 2 in the add loop.
                                foreach (var kvp in theInputHash)
                                {
                                    var theProcessedKey = kvp.Key;
                                    if (theDatastoreKeyHash.ContainsKey(theProcessedKey))
                                    {
                                        // The stored element supplies the GUIDs, so the deduction
                                        // hits the node the old assignment was counted on.
                                        XElement theXKey = theDatastoreKeyHash[theProcessedKey];
                                        var theSiteguid = theXKey.Attribute("SiteGUID").Value;
                                        var theWebguid = theXKey.Attribute("WebGUID").Value;
                                        var theListguid = theXKey.Attribute("ListGUID").Value;
                                        // Unlike the hash key built above, the list GUID passed on
                                        // here is trimmed.
                                        theListguid = (string.IsNullOrEmpty(theListguid.Trim())) ? Utility.ToTitleCase(ALL) : theListguid.Trim();
                                        theDatastoreKeyHash.Remove(theProcessedKey);
                                        DeductCountByOne(theSiteguid, theWebguid, theListguid, theKeyXMLDocument);
                                    }
                                }
                                if (logger.IsDebugEnabled)
                                    logger.Debug("Keys left in the Key XML Cache at the server after removing the keys received in the input are: {0}", theDatastoreKeyHash.ToString());
                                #region Traces
                                logger.Debug("Removed keys from key cache at server which are also in the collection received.");
                                logger.Debug("About to Remove keys from key cache at server as well as from Database which are not in the collection received.");
                                #endregion
                                // What remains in the stored hash are assignments missing from the
                                // input. Each is deleted from its configuration store and its
                                // tally lowered.
                                foreach (var di in theDatastoreKeyHash)
                                {
                                    var theProcessedKey = di.Value;
                                    var theSiteGUID = theProcessedKey.Attribute("SiteGUID").Value;
                                    var theWebGUID = theProcessedKey.Attribute("WebGUID").Value;
                                    var theListGUID = theProcessedKey.Attribute("ListGUID").Value;
                                    logger.Debug("SiteGUID: {0}, WebGUID: {1}, ListGUID: {2}, KeyName: {3}", theSiteGUID, theWebGUID, theListGUID, name);
                                    theListGUID = (string.IsNullOrEmpty(theListGUID.Trim())) ? Utility.ToTitleCase(ALL) : theListGUID.Trim();
                                    // A non-empty SiteGUID marks a site or list assignment; an
                                    // empty one marks the global assignment.
                                    if (!string.IsNullOrEmpty(theSiteGUID))
                                    {
                                        #region Traces
                                        logger.Debug("About to Remove Site level or list level key: {0}.", name);
                                        #endregion
                                        // An empty type makes RemoveKey use the site/list store,
                                        // which it loads for these three GUIDs.
                                        RemoveKey(server, theSiteGUID, theWebGUID, theListGUID, string.Empty, name);
                                        #region Traces
                                        logger.Debug("Removed Site level or list level key: {0}.", name);
                                        #endregion
                                    }
                                    else
                                    {
                                        #region Traces
                                        logger.Debug("About to Remove Global key: {0}.", name);
                                        #endregion
                                        // GLOBAL makes RemoveKey edit the global store; the empty
                                        // GUIDs play no part in loading it.
                                        RemoveKey(server, theSiteGUID, theWebGUID, theListGUID, GLOBAL, name);
                                        #region Traces
                                        logger.Debug("Removed Site level or list level key: {0}.", name);
                                        #endregion
                                    }
                                    // Runs for both kinds; DeductCountByOne routes to the Global
                                    // option when theSiteGUID is empty.
                                    DeductCountByOne(theSiteGUID, theWebGUID, theListGUID, theKeyXMLDocument);
                                }
                                #region Traces
                                logger.Debug("Removed keys from key cache at server as well as from Database which are not in the collection received.");
                                #endregion
                                // Add loop: every input assignment is rebuilt as a KeyAssignment
                                // element, written through AddOrUpdateKey and counted, in input
                                // order.
                                for (int ctr = 0; ctr < theInputKeyValuesCount; ctr++)
                                {
                                    var siteguid = siteguids[ctr];
                                    var webguid = webguids[ctr];
                                    var listguid = listguids[ctr];
                                    listguid = (string.IsNullOrEmpty(listguid.Trim())) ? Utility.ToTitleCase(ALL) : listguid;
                                    var thevalue = values[ctr];
                                    // Global entry: AssignedTo is the literal "Global" and the
                                    // three GUID attributes are empty, the same shape GetAllKeys
                                    // produces for global rows.
                                    if (string.IsNullOrEmpty(siteguid))
                                    {
                                        theKeyAssignmentElements.Add(new XElement("KeyAssignment",
                                            new XAttribute("AssignedTo", "Global"),
                                            new XAttribute("SiteGUID", string.Empty),
                                            new XAttribute("WebGUID", string.Empty),
                                            new XAttribute("ListGUID", string.Empty),
                                            new XAttribute("Value", thevalue)));
                                        // Type GLOBAL makes AddOrUpdateKey write to the global
                                        // store; the GUID arguments play no part in loading it.
                                        AddOrUpdateKey(server, siteguid, webguid, listguid, GLOBAL, name, thevalue);
                                        // Raises the Global option tally by one with the same
                                        // parse rule as DeductCountByOne, so an empty Count
                                        // becomes "1".
                                        XmlNodeList theXmlNodeList = theKeyXMLDocument.SelectNodes("//option[@Name='Global']");
                                        if (theXmlNodeList != null && theXmlNodeList.Count > 0)
                                        {
                                            XmlAttribute theCountAttribute = theXmlNodeList[0].Attributes["Count"];
                                            int oldKeyCount = 0;
                                            try
                                            {
                                                oldKeyCount = Convert.ToInt32(theCountAttribute.Value);
                                            }
                                            catch { }
                                            oldKeyCount += 1;
                                            if (oldKeyCount > 0)
                                                theCountAttribute.Value = oldKeyCount.ToString();
                                            else
                                                theCountAttribute.Value = string.Empty;
                                        }
                                    }
                                    else
                                    {
                                        // isError is captured by the delegate below, so a failure
                                        // inside it is seen here after the call returns.
                                        bool isError = false;
                                        var theKey = siteguid + "_" + webguid;
                                        // The web for this site and web pair is opened only once;
                                        // later inputs for the same pair reuse the stored SPWeb.
                                        if (!theWebHash.ContainsKey(theKey))
                                        {
                                            // Nested inside the outer elevated block; the inner
                                            // call wraps only the lookup.
                                            SVCoreUtility.RunWithElevatedPrivileges(delegate()
                                            {
                                                try
                                                {
                                                    // new Guid throws FormatException on a malformed
                                                    // GUID string. That and any lookup failure are
                                                    // logged and mark the input as unusable.
                                                    using (SiteWebPair theSWP = SVCoreUtility.GetSiteWebPair(new Guid(siteguid), new Guid(webguid)))
                                                    {
                                                        theWebHash[theKey] = theSWP.Web;
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    isError = true;
                                                    if (logger.IsErrorEnabled)
                                                        logger.Error("An error occured: {0}, Stacktrace: {1}", ex.Message, ex.StackTrace);
                                                }
                                            });
                                        }
                                        // On failure the entry is skipped: no element, no write
                                        // and no count. expireCache then makes the final step drop
                                        // both cache entries.
                                        if (!isError)
                                        {
                                            // Present in the hash because isError stayed false, so
                                            // the lookup above succeeded or an earlier input
                                            // stored this pair.
                                            SPWeb theProcessedWeb = theWebHash[theKey];
                                            string thePath = string.Empty;
                                            // A specific list adds its title as the last path
                                            // segment. A blank list never reaches here, because it
                                            // was normalised to ALL.
                                            if (!string.IsNullOrEmpty(listguid) && string.Compare(ALL, listguid, true) != 0)
                                            {
                                                try
                                                {
                                                    // The list collection indexer throws when the web
                                                    // has no list with that id, which marks the entry as
                                                    // failed in the same way.
                                                    thePath = thePath + theProcessedWeb.Lists[new Guid(listguid)].Title;
                                                }
                                                catch (Exception ex)
                                                {
                                                    isError = true;
                                                    if (logger.IsErrorEnabled)
                                                        logger.Error("An error occured: {0}, Stacktrace: {1}", ex.Message, ex.StackTrace);
                                                }
                                            }
                                            if (!isError)
                                            {
                                                // Builds AssignedTo by prefixing each web title
                                                // while walking ParentWeb up to the top. Example:
                                                // list "Docs" in web "Team" under root web "Portal"
                                                // gives "Portal/Team/Docs"; for the whole web it
                                                // gives "Portal/Team/" with a trailing slash.
                                                while (theProcessedWeb != null)
                                                {
                                                    thePath = theProcessedWeb.Title + "/" + thePath;
                                                    theProcessedWeb = theProcessedWeb.ParentWeb;
                                                }
                                                // Site and list entries keep the raw input GUIDs,
                                                // with ListGUID already normalised to the
                                                // title-cased ALL when it was blank.
                                                theKeyAssignmentElements.Add(new XElement("KeyAssignment",
                                                    new XAttribute("AssignedTo", thePath),
                                                    new XAttribute("SiteGUID", siteguid),
                                                    new XAttribute("WebGUID", webguid),
                                                    new XAttribute("ListGUID", listguid),
                                                    new XAttribute("Value", thevalue)));
                                                // An empty type makes AddOrUpdateKey load and save
                                                // the configuration for this site, web and list.
                                                AddOrUpdateKey(server, siteguid, webguid, listguid, string.Empty, name, thevalue);
                                                // Picks the tally node the same way DeductCountByOne
                                                // does, the site option for ALL and the list option
                                                // otherwise, and raises its Count by one.
                                                var theXmlNodeList = (string.Compare(listguid, ALL, true) == 0)
                                                                    ? theKeyXMLDocument.SelectNodes("//option[@SiteGUID='" + siteguid + @"'][@WebGUID='" + webguid + "']")
                                                                    : theKeyXMLDocument.SelectNodes("//option[@SiteGUID='" + siteguid + @"'][@WebGUID='" + webguid + @"'][@ListGUID='" + listguid + "']");
                                                if (theXmlNodeList != null && theXmlNodeList.Count > 0)
                                                {
                                                    XmlAttribute theCountAttribute = theXmlNodeList[0].Attributes["Count"];
                                                    int oldKeyCount = 0;
                                                    try
                                                    {
                                                        oldKeyCount = Convert.ToInt32(theCountAttribute.Value);
                                                    }
                                                    catch { }
                                                    oldKeyCount += 1;
                                                    if (oldKeyCount > 0)
                                                        theCountAttribute.Value = oldKeyCount.ToString();
                                                    else
                                                        theCountAttribute.Value = string.Empty;
                                                }
                                            }
                                            else
                                                expireCache = true;
                                        }
                                        else
                                            expireCache = true;
                                    }
                                }
                                // The key's old KeyAssignment children are all discarded and the
                                // rebuilt ones added, so its assignments follow input order.
                                // Entries that failed to resolve are absent from the result.
                                theKeyStructureDocumentButton.Descendants("KeyAssignment").Remove();
                                theKeyStructureDocumentButton.Add(theKeyAssignmentElements);
                                #region Traces
                                logger.Debug("About to update the Key XML cache.");
                                #endregion
                                // Reinserts the patched Keys document. Only children of an
                                // existing key changed, so the Key elements are not re-sorted
                                // here.
                                CacheManager.Remove(key_webapp_guid + "Keys");
                                CacheManager.Insert(key_webapp_guid + "Keys", theKeyStructureDocument);
                                #region Traces
                                logger.Debug("Updated the Key XML cache.");
                                #endregion
                            }
                        }
                        else
                        {
                            #region Traces
                            // Unknown key: it is created holding only the input assignments, so
                            // nothing needs removing.
                            logger.Debug("The key '{0}' not found in the Config key xml.", name);
                            logger.Debug("About to create the key '{0}' to be added key config xml at the server, as well as database.", name);
                            #endregion
                            // Same validity test as the existing-key branch; when it fails the key
                            // is not created.
                            if (siteguids == null && webguids == null && listguids == null || siteguids.Length == webguids.Length && webguids.Length == listguids.Length && listguids.Length == values.Length)
                            {
                                #region Traces
                                logger.Debug("Valid key collection values received in the input.");
                                #endregion
                                // Number of assignments the new key gets. With null arrays it is
                                // zero, and a Key with no assignments is still created.
                                int theValueCount = (siteguids != null) ? siteguids.Length : 0;
                                // No stored assignments were subtracted for a new key, so the All
                                // total simply gains the input count.
                                theAllCount += theValueCount;
                                #region Traces
                                logger.Debug("Number of values received for the key: {0}.", theValueCount);
                                #endregion
                                for (int ctr = 0; ctr < theValueCount; ctr++)
                                {
                                    var siteguid = siteguids[ctr];
                                    var webguid = webguids[ctr];
                                    var listguid = listguids[ctr];
                                    listguid = (string.IsNullOrEmpty(listguid.Trim())) ? Utility.ToTitleCase(ALL) : listguid;
                                    var thevalue = values[ctr];
                                    #region Traces
                                    logger.Debug("SiteGUID: {0}, WebGUID: {1}, ListGUID: {2}, KeyName: {3}, KeyValue: {4}", siteguid, webguid, listguid, name, thevalue);
                                    #endregion
                                    // Global, site and list entries follow the same steps as the
                                    // add loop of the existing-key branch.
                                    if (string.IsNullOrEmpty(siteguid))
                                    {
                                        theKeyAssignmentElements.Add(new XElement("KeyAssignment",
                                            new XAttribute("AssignedTo", "Global"),
                                            new XAttribute("SiteGUID", string.Empty),
                                            new XAttribute("WebGUID", string.Empty),
                                            new XAttribute("ListGUID", string.Empty),
                                            new XAttribute("Value", thevalue)));
                                        #region Traces
                                        logger.Debug("About to add the GLOBAL Key for the Value: {0}", thevalue);
                                        #endregion
                                        AddOrUpdateKey(server, siteguid, webguid, listguid, GLOBAL, name, thevalue);
                                        XmlNodeList theXmlNodeList = theKeyXMLDocument.SelectNodes("//option[@Name='Global']");
                                        if (theXmlNodeList != null && theXmlNodeList.Count > 0)
                                        {
                                            XmlAttribute theCountAttribute = theXmlNodeList[0].Attributes["Count"];
                                            int oldKeyCount = 0;
                                            try
                                            {
                                                oldKeyCount = Convert.ToInt32(theCountAttribute.Value);
                                            }
                                            catch { }
                                            oldKeyCount += 1;
                                            if (oldKeyCount > 0)
                                                theCountAttribute.Value = oldKeyCount.ToString();
                                            else
                                                theCountAttribute.Value = string.Empty;

                                        }
                                        #region Traces
                                        logger.Debug("Added the GLOBAL Key for the Value: {0}", thevalue);
                                        #endregion
                                    }
                                    else
                                    {
                                        // Same web cache, error capture and skip-with-cache-expiry
                                        // rules as in the existing-key branch.
                                        bool isError = false;
                                        var theKey = siteguid + "_" + webguid;
                                        if (!theWebHash.ContainsKey(theKey))
                                        {
                                            SVCoreUtility.RunWithElevatedPrivileges(delegate()
                                            {
                                                try
                                                {
                                                    using (SiteWebPair theSWP = SVCoreUtility.GetSiteWebPair(new Guid(siteguid), new Guid(webguid)))
                                                    {
                                                        theWebHash[theKey] = theSWP.Web;
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    isError = true;
                                                    if (logger.IsErrorEnabled)
                                                        logger.Error("An error occured: {0}, Stacktrace: {1}", ex.Message, ex.StackTrace);
                                                }
                                            });
                                        }
                                        if (!isError)
                                        {
                                            SPWeb theProcessedWeb = theWebHash[theKey];
                                            string thePath = string.Empty;
                                            if (!string.IsNullOrEmpty(listguid) && string.Compare(ALL, listguid, true) != 0)
                                            {
                                                try
                                                {
                                                    thePath = thePath + theProcessedWeb.Lists[new Guid(listguid)].Title;
                                                }
                                                catch (Exception ex)
                                                {
                                                    isError = true;
                                                    if (logger.IsErrorEnabled)
                                                        logger.Error("An error occured: {0}, Stacktrace: {1}", ex.Message, ex.StackTrace);
                                                }
                                            }
                                            if (!isError)
                                            {
                                                while (theProcessedWeb != null)
                                                {
                                                    thePath = theProcessedWeb.Title + "/" + thePath;
                                                    theProcessedWeb = theProcessedWeb.ParentWeb;
                                                }
                                                theKeyAssignmentElements.Add(new XElement("KeyAssignment",
                                                    new XAttribute("AssignedTo", thePath),
                                                    new XAttribute("SiteGUID", siteguid),
                                                    new XAttribute("WebGUID", webguid),
                                                    new XAttribute("ListGUID", listguid),
                                                    new XAttribute("Value", thevalue)));
                                                #region Traces
                                                logger.Debug("About to add the SITE/LIST LEVEL Key for the Value: {0}", thevalue);
                                                #endregion
                                                AddOrUpdateKey(server, siteguid, webguid, listguid, string.Empty, name, thevalue);
                                                var theXmlNodeList = (string.Compare(listguid, ALL, true) == 0)
                                                                    ? theKeyXMLDocument.SelectNodes("//option[@SiteGUID='" + siteguid + @"'][@WebGUID='" + webguid + "']")
                                                                    : theKeyXMLDocument.SelectNodes("//option[@SiteGUID='" + siteguid + @"'][@WebGUID='" + webguid + @"'][@ListGUID='" + listguid + "']");
                                                if (theXmlNodeList != null && theXmlNodeList.Count > 0)
                                                {
                                                    XmlAttribute theCountAttribute = theXmlNodeList[0].Attributes["Count"];
                                                    int oldKeyCount = 0;
                                                    try
                                                    {
                                                        oldKeyCount = Convert.ToInt32(theCountAttribute.Value);
                                                    }
                                                    catch { }
                                                    oldKeyCount += 1;
                                                    if (oldKeyCount > 0)
                                                        theCountAttribute.Value = oldKeyCount.ToString();
                                                    else
                                                        theCountAttribute.Value = string.Empty;
                                                }
                                                #region Traces
                                                logger.Debug("Added the SITE/LIST LEVEL Key for the Value: {0}", thevalue);
                                                #endregion
                                            }
                                            else
                                                expireCache = true;
                                        }
                                        else
                                            expireCache = true;
                                    }
                                }
                                #region Traces
                                logger.Debug("About to add the new key '{0}' to the Server XML Key Cache.", name);
                                #endregion
                                // The new Key gets Scope set to the title-cased LIST, Type "text"
                                // and an empty Description, the same defaults GetKey and
                                // GetAllKeys give keys without a definition.
                                XElement theNewKeyElement = new XElement("Key",
                                    new XAttribute("Name", name),
                                    new XAttribute("Scope", Utility.ToTitleCase(LIST)),
                                    new XAttribute("Type", "text"),
                                    new XAttribute("Description", string.Empty));
                                #region Traces
                                logger.Debug("About to add the child elements to the new key '{0}' to the Server XML Key Cache.", name);
                                #endregion
                                theNewKeyElement.Add(theKeyAssignmentElements);
                                #region Traces
                                logger.Debug("Added the child elements to the new key '{0}' to the Server XML Key Cache.", name);
                                #endregion
                                // Appended to the first Keys element, which puts it at the end;
                                // the SortXDocument call below restores Name order before caching.
                                theKeyStructureDocument.Descendants("Keys").First().Add(theNewKeyElement);
                                #region Traces
                                logger.Debug("Added the new key '{0}' to the Server XML Key Cache.", name);
                                #endregion
                                #region Traces
                                logger.Debug("About to update the Cache ");
                                logger.Debug("About to remove key xml from the Cache at server.");
                                #endregion
                                CacheManager.Remove(key_webapp_guid + "Keys");
                                #region Traces
                                logger.Debug("Removed key xml from the Cache at server.");
                                #endregion
                                // Unlike the existing-key branch, the cached object is a newly
                                // sorted document rather than the one read at the start.
                                CacheManager.Insert(key_webapp_guid + "Keys", SortXDocument(theKeyStructureDocument, "Name"));
                                #region Traces
                                logger.Debug("Added key xml from the Cache at server.");
                                #endregion
                            }
                        }
                        #region Traces
                        logger.Debug("About to update the allnode count.");
                        #endregion
                        // Writes the running All total computed above. The All option and its
                        // Count attribute must exist in the structure document for this write.
                        theKeyXMLDocument.SelectSingleNode("//option[@Name='All']").Attributes["Count"].Value = theAllCount.ToString();
                        #region Traces
                        logger.Debug("Updated the allnode count.");
                        #endregion
                        // Reinserts the patched structure document, so the next
                        // GetKeysWithStructureXML call returns it from the cache without
                        // rebuilding.
                        CacheManager.Remove("GetKeysWithStructureXML_" + key_webapp_guid);
                        CacheManager.Insert("GetKeysWithStructureXML_" + key_webapp_guid, theKeyXMLDocument);
                    }
                    // The success message is set whatever happened to individual entries. Skipped
                    // entries show only in the error log and in the cache removal below.
                    theReturn = Resources.Resource.WFAdminWeb_Models_KeyConfigurationManager_KeysUpdatedSuccessfully;
                    #region Traces
                    logger.Debug("Return Message: {0}", theReturn.ToString());
                    #endregion
                    // Removes both entries after they were reinserted above, so the next
                    // GetAllKeys and GetKeysWithStructureXML calls rebuild them from the stored
                    // settings.
                    if (expireCache)
                    {
                        CacheManager.Remove("GetKeysWithStructureXML_" + key_webapp_guid);
                        CacheManager.Remove(key_webapp_guid + "Keys");
                    }
                });
            }
            else
            {
                #region Traces 
                logger.Debug("Web application object for URL: {0} is null.", server);
                #endregion
                // The not-found message is formatted with the server URL, while the other methods
                // return the resource text as it is.
                theReturn = new HttpStatusCodeResult(HttpStatusCode.BadRequest, string.Format(Resources.Resource.WFAdminWeb_Models_SharepointClient_WebAppNotFound, server));
                #region Traces
                logger.Debug("Return Message: {0}", theReturn.ToString());
                #endregion
            }
            #region Traces
            trace_logger.Exiting();
            #endregion
            return theReturn;
        }
        #endregion UpdateKey

        #region GetKeysWithStructureXML_Helpers
        /// <summary>
        /// Reads the site and list key rows for one web application from WFServerConfiguration.
        /// Callers read the ParmName, ParmValue, SiteGUID, WebGUID and ListGUID columns and pass
        /// the table through ExtractWebAppSpecificKeys before use.
        /// </summary>
        private static DataTable GetSiteListKeys(string webappGuid)
        {
            #region Traces
            trace_logger.Entering();
            logger.Debug("Webapp GUID: {0}", webappGuid);
            #endregion
            WFServerConfiguration theWFServerConfiguration = new WFServerConfiguration(webappGuid);
            #region Traces
            logger.Debug("About to get the datatable object for site/list keys.");
            #endregion
            DataTable theDT = theWFServerConfiguration.GetSiteListConfigurationKeyData();
            #region Traces
            logger.Debug("Got the datatable object for site/list keys.");
            if (logger.IsDebugEnabled)
                logger.Debug("Datatable object for site/list keys returned: {0}.", theDT.ToString());
            trace_logger.Exiting();
            #endregion
            return theDT;
        }

        /// <summary>
        /// Reads the global key rows for one web application. Callers read the Name and Value
        /// columns and use Rows.Count as the global tally.
        /// </summary>
        private static DataTable GetGlobalKeys(string webappGuid)
        {
            #region Traces
            trace_logger.Entering();
            logger.Debug("Webapp GUID: {0}", webappGuid);
            #endregion
            WFServerConfiguration theWFServerConfiguration = new WFServerConfiguration(webappGuid);
            #region Traces
            logger.Debug("About to get the datatable object for GLOBAL keys.");
            #endregion
            DataTable theDT = theWFServerConfiguration.GetAllGlobalConfigurations();
            #region Traces
            logger.Debug("Got the datatable object for GLOBAL keys.");
            if (logger.IsDebugEnabled)
                logger.Debug("Datatable object for GLOBAL keys returned: {0}.", theDT.ToString());
            trace_logger.Exiting();
            #endregion
            return theDT;
        }

        /// <summary>
        /// Tells whether theWeb holds a list with the id in theListGUID. A malformed GUID makes new
        /// Guid throw, and a missing list makes the collection indexer throw; both are caught,
        /// logged as errors and reported as false.
        /// </summary>
        private static bool HasList(SPWeb theWeb, string theListGUID)
        {
            #region Traces
            trace_logger.Entering();
            #endregion
            bool hasList = false;
            try
            {
                // Only whether the lookup succeeds matters; theList itself is not used.
                SPList theList = theWeb.Lists[new Guid(theListGUID)];
                hasList = true;
                #region Traces
                logger.Info("List '{0}' found.", theListGUID);
                #endregion
            }
            catch (Exception ex)
            {
                if (logger.IsErrorEnabled)
                    logger.Error(@"An error occured while checking the existance of the list on site: {0}, Error: {1}", theWeb.ID.ToString() + theWeb.Title, ex.Message);
            }
            #region Traces
            trace_logger.Exiting();
            #endregion
            return hasList;
        }
        #endregion GetKeysWithStructureXML_Helpers

        #region GetKeysWithStructureXML
        /// <summary>
        /// Returns the web application's structure XML, with key tallies in its option Count
        /// attributes, from the cache when present. On a miss it rebuilds under elevated
        /// privileges: the Global option gets the number of global rows, each site or list option
        /// the number of site/list rows for it, and the All option the sum. Returns an
        /// HttpStatusCodeResult with status 400 when server names no web application. UpdateKey
        /// reads the returned document and patches its counts.
        /// </summary>
        public static object GetKeysWithStructureXML(string server)
        {
            #region Traces
            trace_logger.Entering();
            #endregion
            #region Traces
            logger.Debug("Server URL: {0}", server);
            #endregion
            object theReturn = null;
            XmlDocument theDoc = null;
            #region Traces
            logger.Debug("About to get the web application");
            #endregion
            SPWebApplication theWebApplication = SharePointClient.GetWebApplication(server);
            #region Traces
            logger.Debug("Got the web application");
            #endregion
            if (theWebApplication != null)
            {
                #region Traces
                logger.Debug("Web application object is not null.");
                #endregion
                // The id names the cache entry and is passed to the data calls, so rows are read
                // for this web application only.
                string guid = theWebApplication.Id.ToString();
                #region Traces
                logger.Debug("Web application GUID is: {0}.", guid);
                #endregion
                #region Traces
                logger.Debug("About to get the key structure for the web application '{0}' in the cache.", server);
                #endregion
                // The same cache key UpdateKey writes after patching counts, so its patched copy
                // is what this method returns next time.
                object theCachedObject = CacheManager.Get("GetKeysWithStructureXML_" + guid);
                if (theCachedObject != null)
                {
                    #region Traces
                    logger.Debug("About to return the key structure for the web application '{0}' from the cache.", server);
                    #endregion
                    // The as cast does not throw; a cached object of another type makes the method
                    // return null without rebuilding.
                    try
                    {
                        return theReturn = theCachedObject as XmlDocument;
                    }
                    catch (Exception ex)
                    {
                        if (logger.IsErrorEnabled)
                        {
                            logger.Error("An error occured: {0}.", ex.Message);
                            logger.Error("Stack Trace: {0}.", ex.StackTrace);
                        }
                    }
                }
                #region Traces
                logger.Debug("StructureXML not found in the cache.");
                logger.Debug("About to impersonate with Workflow Admin user to build the cache for the key structure for the web application: {0}.", server);
                #endregion
                // theReturn is set inside the delegate, so the rebuilt document is returned only
                // after the delegate has run.
                SVCoreUtility.RunWithElevatedPrivileges(delegate()
                {
                    #region Traces
                    logger.Debug("About to get the global keys for the web application: {0}.", server);
                    #endregion
                    // Global rows carry no site or web, so they are only counted as a whole.
                    DataTable theGlobalKeysDataTable = GetGlobalKeys(guid);
                    #region Traces
                    logger.Debug("Got the global keys for the web application: {0}.", server);
                    #endregion
                    #region Traces
                    logger.Debug("About to get the site/list keys for the web application: {0}.", server);
                    #endregion
                    DataTable theSiteListKeysDataTable = GetSiteListKeys(guid);
                    #region Traces
                    logger.Debug("Got the site/list keys for the web application: {0}.", server);
                    #endregion
                    // Removes rows that belong to another web application, point to a web that
                    // cannot be opened or to a list that no longer exists, so the tallies below
                    // count only live targets.
                    ExtractWebAppSpecificKeys(guid, theSiteListKeysDataTable);
                    if (logger.IsDebugEnabled)
                        logger.Debug(theSiteListKeysDataTable.ToString());
                    #region Traces
                    logger.Debug("About to get the Web application structure for the web application: {0}.", server);
                    #endregion
                    // The site and list tree comes from SharePointClient; only its option Count
                    // attributes are changed here.
                    theDoc = SharePointClient.GetWebAppStrXML(server);
                    #region Traces
                    logger.Debug("Got the Web application structure for the web application: {0}.", server);
                    logger.Debug("About to add the count for global keys for the Web application: {0}.", server);
                    #endregion
                    // The XmlNodeList indexer yields null when nothing matched, so the check below
                    // covers a tree without a Global option. A present Global option must carry a
                    // Count attribute.
                    XmlNode theNode = theDoc.SelectNodes("//option[@Name='Global']")[0];
                    if (theNode != null)
                    {
                        XmlAttribute theGlobalKeysCountAttribute = theNode.Attributes["Count"];
                        // Set from Rows.Count, replacing whatever Count the tree came with.
                        theGlobalKeysCountAttribute.Value = theGlobalKeysDataTable.Rows.Count.ToString();
                        #region Traces
                        logger.Debug("Global keys count for the Web application: '{0}' is {1}.", server, theGlobalKeysDataTable.Rows.Count);
                        #endregion
                    }
                    #region Traces
                    logger.Debug("Added the count for global keys for the Web application: {0}.", server);
                    logger.Debug("About to set the counts for the site/list keys for the Web application: {0}.", server);
                    #endregion
                    // Groups the remaining rows by site, web and list. Example: two rows for web W
                    // with ListGUID "All" and one row for list L1 in W give groups (W, All) of 2
                    // and (W, L1) of 1.
                    var theGroupedAssignedKeys = from row in theSiteListKeysDataTable.AsEnumerable()
                                                 group row by new { SiteGUID = row["SiteGUID"], WebGUID = row["WebGUID"], ListGUID = row["ListGUID"] }
                                                     into grps
                                                 select new
                                                {
                                                    grps.Key,
                                                    Count = grps.Count(),
                                                    grps
                                                };
                    // One option is updated per group; a group whose option is missing from the
                    // tree is skipped.
                    foreach (var groupedKeys in theGroupedAssignedKeys)
                    {
                        var keys = groupedKeys.Key;
                        #region Traces
                        logger.Debug("Key: {0}", keys);
                        logger.Debug("SiteGUID: {0}", keys.SiteGUID);
                        logger.Debug("WebGUID: {0}", keys.WebGUID);
                        logger.Debug("ListGUID: {0}", keys.ListGUID);
                        #endregion
                        // A ListGUID equal to ALL in any case counts toward the site option, any
                        // other toward the list option.
                        if (string.Compare(ALL, keys.ListGUID.ToString(), true) == 0)
                        {
                            // The first matching option gets the group count. Counts are set, not
                            // added, so options with no rows keep the Count they came with from
                            // GetWebAppStrXML.
                            XmlNodeList theXmlNodes = theDoc.SelectNodes("//option[@SiteGUID='" +
                                            keys.SiteGUID + "' and @WebGUID='" + keys.WebGUID + "']");
                            if (theXmlNodes != null && theXmlNodes.Count > 0)
                            {
                                XmlAttribute theCountAttribute = theXmlNodes[0].Attributes["Count"];
                                theCountAttribute.Value = groupedKeys.Count.ToString();
                                #region Traces
                                logger.Debug(@"Count of the keys defined at the Site is '{0}'.", groupedKeys.Count.ToString());
                                #endregion                            
                            }
                        }
                        else
                        {
                            XmlNodeList theXMLNodes = theDoc.SelectNodes("//option[@SiteGUID='" +
                                                    keys.SiteGUID + "' and @WebGUID='" + keys.WebGUID +
                                                    "' and @ListGUID='" + keys.ListGUID + "']");
                            if (theXMLNodes != null && theXMLNodes.Count > 0)
                            {
                                XmlAttribute theCountAttribute = theXMLNodes[0].Attributes["Count"];
                                theCountAttribute.Value = groupedKeys.Count.ToString();
                                #region Traces
                                logger.Debug(@"Count of the keys defined at the List is '{0}'.", groupedKeys.Count.ToString());
                                #endregion
                            }
                        }
                    }
                    #region Traces
                    logger.Debug("Done with the setting of the counts for the site/list keys for the Web application: {0}.", server);
                    logger.Debug("About to set the count for the All Sites and List option for the Web application: {0}.", server);
                    #endregion
                    // The All option gets the global rows plus the site/list rows left after the
                    // filter above.
                    XmlNodeList theNodeList = theDoc.SelectNodes("//option[@Name='All']");
                    if (theNodeList != null && theNodeList.Count > 0)
                    {
                        // Example: 4 global rows and 3 remaining site/list rows give All Count
                        // "7".
                        theNodeList[0].Attributes["Count"].Value = (theGlobalKeysDataTable.Rows.Count + theSiteListKeysDataTable.Rows.Count).ToString();
                        if (logger.IsDebugEnabled)
                            logger.Debug(@"Count of the keys defined at the List is '{0}'.", (theGlobalKeysDataTable.Rows.Count + theSiteListKeysDataTable.Rows.Count).ToString());
                    }
                    theReturn = theDoc;
                    #region Traces
                    logger.Debug("About to remove KeysWithStructureXML in the cache.");
                    #endregion
                    // Remove then Insert replaces any entry; the document is cached as built,
                    // without sorting.
                    CacheManager.Remove("GetKeysWithStructureXML_" + guid);
                    #region Traces
                    logger.Debug("Removed KeysWithStructureXML in the cache.");
                    logger.Debug("About to Insert KeysWithStructureXML in the cache.");
                    #endregion
                    CacheManager.Insert("GetKeysWithStructureXML_" + guid, theDoc);
                    #region Traces
                    logger.Debug("Inserted KeysWithStructureXML in the cache.");
                    logger.Debug("The Return is {0}", theDoc.OuterXml);
                    #endregion
                });
            }
            else
            {
                #region Traces
                logger.Debug("Web application object for URL: {0} is null.", server);
                #endregion
                // Here the not-found message is the resource text without the URL.
                theReturn = new HttpStatusCodeResult(HttpStatusCode.BadRequest, Resources.Resource.WFAdminWeb_Models_SharepointClient_WebAppNotFound);
                #region Traces
                logger.Debug("The Return is {0}", theReturn.ToString());
                #endregion
            }
            #region Traces
            trace_logger.Exiting();
            #endregion
            return theReturn;
        }
        #endregion GetKeysWithStructureXML

        #region GetAllKeys
        /// <summary>
        /// Returns the Keys document: one Key element per known key, each holding KeyAssignment
        /// children with AssignedTo, SiteGUID, WebGUID, ListGUID and Value. A cached copy is
        /// returned as it is. Otherwise the document is rebuilt from SVOptions.xml, the global rows
        /// and the site/list rows, sorted by Name and cached under the web application id plus
        /// "Keys". Returns an HttpStatusCodeResult with status 400 when server names no web
        /// application.
        /// </summary>
        public static object GetAllKeys(string server)
        {
            #region Traces
            trace_logger.Entering();
            #endregion
            #region Traces
            logger.Debug("Server URL: {0}", server);
            #endregion
            object theReturn = null;
            XmlDocument theDoc = null;
            #region Traces
            logger.Debug("About to get the web application object for URL: {0}", server);
            #endregion
            SPWebApplication theWebApplication = SharePointClient.GetWebApplication(server);
            #region Traces
            logger.Debug("Got the web application object for URL: {0}", server);
            #endregion
            if (theWebApplication != null)
            {
                #region Traces
                logger.Debug("Web application object for URL: {0} is not null.", server);
                #endregion
                string guid = theWebApplication.Id.ToString();
                #region Traces
                logger.Debug("About to check keys in the cache for Web application: {0}.", server);
                #endregion
                // UpdateKey writes the same entry after patching, so its changes are what later
                // callers see until the entry is removed.
                object theCachedObject = CacheManager.Get(guid + "Keys");
                if (theCachedObject != null)
                {
                    #region Traces
                    logger.Debug("Found the keys in the cache for Web application: {0}.", server);
                    logger.Debug("About to return keys from the cache for Web application: {0}.", server);
                    #endregion
                    // The cached object is returned untyped; callers cast it with as XDocument.
                    theReturn = theCachedObject;
                    if (logger.IsDebugEnabled)
                    {
                        if (theReturn != null)
                        {
                            logger.Debug("Keys XML: {0}", (theReturn as XDocument).ToString());
                        }
                        else
                        {
                            #region Traces
                            logger.Debug("Keys XML returned from cache is null. Trying to build it again.");
                            #endregion
                        }
                    }
                }
                // Rebuild path, taken only when nothing usable was cached.
                if (theReturn == null)
                {
                    #region Traces
                    logger.Debug("About to build keys cache for Web application: {0}.", server);
                    logger.Debug("About to impersonate to build keys cache for Web application: {0}.", server);
                    #endregion
                    SVCoreUtility.RunWithElevatedPrivileges(delegate()
                    {
                        #region Traces
                        logger.Debug("Web application GUID: {0}", guid);
                        #endregion
                        #region Traces
                        logger.Debug("About to read keys cache from SVOptions.xml file.");
                        #endregion
                        // MapPath goes through HttpContext.Current, so the rebuild works only
                        // while serving a web request.
                        string theOptionsFilePath = System.Web.HttpContext.Current.Server.MapPath("~/App_Data/SVOptions.xml");
                        #region Traces
                        logger.Debug("SVOptions.xml path is: {0}.", theOptionsFilePath);
                        #endregion
                        XmlDocument theXmlDocument = new XmlDocument();
                        // With no resolver, loading does not fetch external DTDs or entities
                        // referenced from SVOptions.xml.
                        theXmlDocument.XmlResolver = null;
                        theXmlDocument.LoadXml(System.IO.File.ReadAllText(theOptionsFilePath));
                        #region Traces
                        if (logger.IsDebugEnabled)
                            logger.Debug("Keys xml is: {0}.", theXmlDocument.OuterXml);
                        logger.Debug("About to create new Key XML from keys in the SVOptions.xml file.");
                        #endregion
                        // Each /options/option becomes a Key. Every option must carry name, scope,
                        // type and description attributes, which are copied under capitalised
                        // names.
                        XmlNodeList theNodeList = theXmlDocument.SelectNodes("/options/option");
                        if (theNodeList != null)
                        {
                            theDoc = new XmlDocument();
                            XmlNode theKeysNode = theDoc.CreateElement("Keys");
                            theDoc.AppendChild(theKeysNode);
                            XmlAttribute theNewAttribute = null;
                            XmlNode theXmlNode = null;
                            foreach (XmlNode node in theNodeList)
                            {
                                // Key attributes are appended in the order Name, Scope, Type,
                                // Description.
                                theXmlNode = theDoc.CreateElement("Key");
                                theNewAttribute = theDoc.CreateAttribute("Name");
                                theNewAttribute.Value = node.Attributes["name"].Value;
                                theXmlNode.Attributes.Append(theNewAttribute);

                                theNewAttribute = theDoc.CreateAttribute("Scope");
                                theNewAttribute.Value = node.Attributes["scope"].Value;
                                theXmlNode.Attributes.Append(theNewAttribute);

                                theNewAttribute = theDoc.CreateAttribute("Type");
                                theNewAttribute.Value = node.Attributes["type"].Value;
                                theXmlNode.Attributes.Append(theNewAttribute);

                                theNewAttribute = theDoc.CreateAttribute("Description");
                                theNewAttribute.Value = node.Attributes["description"].Value;
                                theXmlNode.Attributes.Append(theNewAttribute);

                                // Child nodes of the option are imported into this document, since
                                // a node cannot be appended to a document other than its own, and
                                // are kept under PossibleValues.
                                if (node.HasChildNodes)
                                {
                                    XmlNode thePossibleValuesNode = theDoc.CreateElement("PossibleValues");

                                    foreach (XmlNode childnode in node.ChildNodes)
                                    {
                                        XmlNode impNode = theDoc.ImportNode(childnode, true);

                                        thePossibleValuesNode.AppendChild(impNode);
                                    }

                                    theXmlNode.AppendChild(thePossibleValuesNode);
                                }

                                theKeysNode.AppendChild(theXmlNode);
                            }
                            #region Traces
                            logger.Debug("Created new Key XML from keys in the SVOptions.xml file.");
                            if (logger.IsDebugEnabled)
                                logger.Debug("New Key XML created from the keys in SVOptions.xml is: {0}.", theKeysNode.OuterXml);
                            logger.Debug("About to Process global keys for new Key XML.");
                            #endregion
                            // Global rows are merged first. A row whose Name matches one or more
                            // Keys adds a Global assignment to each; an unknown name gets a new
                            // Key with Scope "Global", Type "text" and an empty Description.
                            DataTable theGlobalKeysDataTable = GetGlobalKeys(guid);
                            #region Traces
                            logger.Debug("Global Key Count: {0}.", (theGlobalKeysDataTable != null && theGlobalKeysDataTable.Rows.Count > 0) ? theGlobalKeysDataTable.Rows.Count : 0);
                            if (logger.IsDebugEnabled)
                                logger.Debug("Global Key Datatable is: {0}.", theGlobalKeysDataTable.ToString());
                            #endregion
                            if (theGlobalKeysDataTable.Rows.Count > 0)
                            {
                                foreach (DataRow theRow in theGlobalKeysDataTable.Rows)
                                {
                                    var keyName = theRow["Name"].ToString();
                                    #region Traces
                                    logger.Debug("Global Key Name: {0}.", keyName);
                                    #endregion
                                    // The key name is spliced into the XPath text. A second global
                                    // row with the same unknown name finds the Key created by the
                                    // first row and joins it.
                                    var keyNameNode = theDoc.SelectNodes("/Keys/Key[@Name='" + keyName + "']");
                                    if (keyNameNode != null && keyNameNode.Count > 0)
                                    {
                                        #region Traces
                                        logger.Debug("Global Key Name: {0} count is {1}.", keyName, keyNameNode.Count);
                                        #endregion
                                        // Several Keys may share a Name; each gets its own Global
                                        // assignment element.
                                        foreach (XmlNode processedKeyNode in keyNameNode)
                                        {
                                            XmlNode theKeyAssignmentNode = theDoc.CreateElement("KeyAssignment");
                                            XmlAttribute theAttribute = theDoc.CreateAttribute("AssignedTo");
                                            theAttribute.Value = "Global";
                                            theKeyAssignmentNode.Attributes.Append(theAttribute);

                                            theAttribute = theDoc.CreateAttribute("SiteGUID");
                                            theAttribute.Value = string.Empty;
                                            theKeyAssignmentNode.Attributes.Append(theAttribute);

                                            theAttribute = theDoc.CreateAttribute("WebGUID");
                                            theAttribute.Value = string.Empty;
                                            theKeyAssignmentNode.Attributes.Append(theAttribute);

                                            theAttribute = theDoc.CreateAttribute("ListGUID");
                                            theAttribute.Value = string.Empty;
                                            theKeyAssignmentNode.Attributes.Append(theAttribute);

                                            theAttribute = theDoc.CreateAttribute("Value");
                                            theAttribute.Value = theRow["Value"].ToString();
                                            theKeyAssignmentNode.Attributes.Append(theAttribute);

                                            // Global assignments have empty GUID attributes;
                                            // GetKeys and UpdateKey recognise them by AssignedTo
                                            // "Global" or an empty SiteGUID.
                                            processedKeyNode.AppendChild(theKeyAssignmentNode);
                                            if (logger.IsDebugEnabled)
                                                logger.Debug("Key Value: {0}", theRow["Value"].ToString());
                                        }
                                    }
                                    else
                                    {
                                        #region Traces
                                        logger.Debug("Global Key Name: {0} is not found. About to add it in new XML.", keyName);
                                        logger.Debug("Global Key Name: {0} count is {1}.", keyName, keyNameNode.Count);
                                        #endregion
                                        // New Key for a global row with no definition. It carries
                                        // the same four attributes as the Keys built from
                                        // SVOptions.xml, in the same order, with its assignment
                                        // already inside.
                                        XmlNode theKeyNode = theDoc.CreateElement("Key");
                                        XmlAttribute theAttribute = theDoc.CreateAttribute("Name");
                                        theAttribute.Value = keyName;
                                        theKeyNode.Attributes.Append(theAttribute);

                                        theAttribute = theDoc.CreateAttribute("Scope");
                                        theAttribute.Value = "Global";
                                        theKeyNode.Attributes.Append(theAttribute);

                                        theAttribute = theDoc.CreateAttribute("Type");
                                        theAttribute.Value = "text";
                                        theKeyNode.Attributes.Append(theAttribute);

                                        theAttribute = theDoc.CreateAttribute("Description");
                                        theAttribute.Value = "";
                                        theKeyNode.Attributes.Append(theAttribute);

                                        XmlNode	theKeyAssignmentNode = theDoc.CreateElement("KeyAssignment");
                                        theAttribute = theDoc.CreateAttribute("AssignedTo");
                                        theAttribute.Value = "Global";
                                        theKeyAssignmentNode.Attributes.Append(theAttribute);

                                        theAttribute = theDoc.CreateAttribute("SiteGUID");
                                        theAttribute.Value = string.Empty;
                                        theKeyAssignmentNode.Attributes.Append(theAttribute);

                                        theAttribute = theDoc.CreateAttribute("WebGUID");
                                        theAttribute.Value = string.Empty;
                                        theKeyAssignmentNode.Attributes.Append(theAttribute);

                                        theAttribute = theDoc.CreateAttribute("ListGUID");
                                        theAttribute.Value = string.Empty;
                                        theKeyAssignmentNode.Attributes.Append(theAttribute);

                                        theAttribute = theDoc.CreateAttribute("Value");
                                        theAttribute.Value = theRow["Value"].ToString();
                                        theKeyAssignmentNode.Attributes.Append(theAttribute);

                                        theKeyNode.AppendChild(theKeyAssignmentNode);
                                        theKeysNode.AppendChild(theKeyNode);
                                        if (logger.IsDebugEnabled)
                                            logger.Debug("Key Value: {0}", theRow["Value"].ToString());
                                    }
                                }
                            }
                            #region Traces
                            logger.Debug("Processed global keys for new Key XML.");
                            logger.Debug("About to get site/list key table for new Key XML.");
                            #endregion
                            // Site/list rows are read after the global merge, then filtered to
                            // this web application.
                            DataTable theSiteListKeysDataTable = GetSiteListKeys(guid);
                            #region Traces
                            logger.Debug("Got site/list key table for new Key XML.");
                            if (logger.IsDebugEnabled)
                                logger.Debug("Site/List Keys are: {0}", theSiteListKeysDataTable.ToString());
                            #endregion
                            #region Traces
                            logger.Debug("About to filter Keys for the web application: {0}", server);
                            #endregion
                            ExtractWebAppSpecificKeys(guid, theSiteListKeysDataTable);
                            #region Traces
                            logger.Debug("Filtered Keys for the web application: {0}", server);
                            if (logger.IsDebugEnabled)
                                logger.Debug("Filtered Keys for the web application: {0} are '{1}'", server, theSiteListKeysDataTable.ToString());
                            logger.Debug("About to Process site/list level keys for new Key XML.");
                            logger.Debug("About to Create Webs Hash.");
                            #endregion
                            // Opens one SPWeb per site and web pair in the filtered rows; these
                            // supply the titles for the AssignedTo paths below. Failures here are
                            // not caught in this method.
                            Dictionary<string, Microsoft.SharePoint.SPWeb> theWebsHash = new Dictionary<string, SPWeb>();
                            foreach (DataRow theRow in theSiteListKeysDataTable.Rows)
                            {
                                var theSiteGUID = theRow["SiteGUID"].ToString();
                                var theWebGUID = theRow["WebGUID"].ToString();
                                var theKey = theSiteGUID + "_" + theWebGUID;
                                if (!theWebsHash.ContainsKey(theKey))
                                {
                                    SVCoreUtility.RunWithElevatedPrivileges(delegate()
                                    {
                                        using (SiteWebPair theSWP = SVCoreUtility.GetSiteWebPair(new Guid(theSiteGUID), new Guid(theWebGUID)))
                                        {
                                            theWebsHash.Add(theKey, theSWP.Web);
                                        }
                                    });
                                }
                            }
                            #region Traces
                            logger.Debug("Created Webs Hash.");
                            if (logger.IsDebugEnabled)
                                logger.Debug("Webs Hash Created is: {0}", theWebsHash.ToString());
                            #endregion
                            // Names of site/list rows that have no Key yet. It is used as a set;
                            // the int value is not read.
                            Dictionary<string, int> theNotFoundKeys = new Dictionary<string, int>();
                            #region Traces
                            logger.Debug("About to Process site/list Keys for the web application: {0}", server);
                            logger.Debug("Count of site/list Keys for the web application: {0} is {1}.", server, theSiteListKeysDataTable.Rows.Count);
                            #endregion
                            // Second pass over the same rows: each becomes a KeyAssignment on
                            // every Key with its ParmName, or is held back when no Key has that
                            // name.
                            foreach (DataRow theRow in theSiteListKeysDataTable.Rows)
                            {
                                var parmName = theRow["ParmName"].ToString();
                                var parmValue = theRow["ParmValue"].ToString();
                                var siteGUID = theRow["SiteGUID"].ToString();
                                var webGUID = theRow["WebGUID"].ToString();
                                var listGUID = theRow["ListGUID"].ToString();

                                string theKey = siteGUID + "_" + webGUID;
                                // Every filtered row has its pair in the webs hash, built from the
                                // same rows above.
                                SPWeb theProcessedWeb = theWebsHash[theKey];
                                string thePath = string.Empty;
                                // A ListGUID other than ALL must be the GUID of a list in the web,
                                // and its title becomes the last path segment. Paths are built as
                                // in UpdateKey, for example "Portal/Team/Docs", or "Portal/Team/"
                                // for the whole web.
                                if (string.Compare(listGUID, ALL, true) != 0)
                                    thePath = thePath + theProcessedWeb.Lists[new Guid(listGUID)].Title;
                                while (theProcessedWeb != null)
                                {
                                    thePath = theProcessedWeb.Title + "/" + thePath;
                                    theProcessedWeb = theProcessedWeb.ParentWeb;
                                }

                                // A matching Key takes the assignment directly, whether it came
                                // from SVOptions.xml or was created by the global merge. A site
                                // value for a name known only from a global row therefore lands in
                                // a Key with Scope "Global".
                                var parmNameNode = theDoc.SelectNodes("/Keys/Key[@Name='" + parmName + "']");
                                if (parmNameNode != null && parmNameNode.Count > 0)
                                {
                                    #region Traces
                                    logger.Debug("Key '{0}' is found in the new XMLCreated.", parmName);
                                    #endregion
                                    foreach (XmlNode processedKeyNode in parmNameNode)
                                    {
                                        // Site and list assignments keep the row's GUIDs as
                                        // stored; ListGUID keeps the row's spelling of ALL and is
                                        // not normalised.
                                        XmlNode theKeyAssignmentNode = theDoc.CreateElement("KeyAssignment");

                                        XmlAttribute theAttribute = theDoc.CreateAttribute("AssignedTo");
                                        theAttribute.Value = thePath;
                                        theKeyAssignmentNode.Attributes.Append(theAttribute);

                                        theAttribute = theDoc.CreateAttribute("SiteGUID");
                                        theAttribute.Value = siteGUID;
                                        theKeyAssignmentNode.Attributes.Append(theAttribute);

                                        theAttribute = theDoc.CreateAttribute("WebGUID");
                                        theAttribute.Value = webGUID;
                                        theKeyAssignmentNode.Attributes.Append(theAttribute);

                                        theAttribute = theDoc.CreateAttribute("ListGUID");
                                        theAttribute.Value = listGUID;
                                        theKeyAssignmentNode.Attributes.Append(theAttribute);

                                        theAttribute = theDoc.CreateAttribute("Value");
                                        theAttribute.Value = parmValue;
                                        theKeyAssignmentNode.Attributes.Append(theAttribute);

                                        processedKeyNode.AppendChild(theKeyAssignmentNode);
                                        #region Traces
                                        if (logger.IsDebugEnabled)
                                            logger.Debug("KeyAssignment Node added is: {0}", theKeyAssignmentNode.OuterXml);
                                        #endregion
                                    }
                                }
                                else
                                {
                                    #region Traces
                                    logger.Debug("Key '{0}' is not found in the new XMLCreated. Therefore it will be added later in the new XML.", parmName);
                                    logger.Debug("About to add the Key '{0}' in the NotFound List.", parmName);
                                    #endregion
                                    // Only the first row of an unknown name is recorded; all rows
                                    // of that name are picked up again by name below.
                                    if (!theNotFoundKeys.ContainsKey(parmName))
                                        theNotFoundKeys.Add(parmName, 1);
                                    #region Traces
                                    logger.Debug("Added the Key '{0}' in the NotFound List.", parmName);
                                    #endregion
                                }
                            }
                            #region Traces
                            logger.Debug("About to Prcoess the NOTFOUND keys");
                            #endregion
                            if (theNotFoundKeys.Count > 0)
                            {
                                #region Traces
                                if (logger.IsDebugEnabled)
                                    logger.Debug("NotFound keys are: {0}", theNotFoundKeys.ToString());
                                #endregion
                                // Each undefined name becomes one Key holding an assignment for
                                // every row with that name.
                                foreach (var di in theNotFoundKeys)
                                {
                                    // Collects every filtered row with that ParmName; the name is
                                    // spliced into the DataTable filter expression.
                                    var theProcessingKeys = theSiteListKeysDataTable.Select("ParmName = '" + di.Key + "'");
                                    if (theProcessingKeys != null && theProcessingKeys.Length > 0)
                                    {
                                        string theKeyScope = string.Empty;
                                        string theKeyType = string.Empty;
                                        // Equals di.Key, read back from the first selected row.
                                        string theKeyName = theProcessingKeys[0]["ParmName"].ToString();
                                        // Every assignment of the new key takes the value of its
                                        // own row.
                                        string theKeyValue = theProcessingKeys[0]["ParmValue"].ToString();
                                        // Key element for an undefined name, with Name, Type
                                        // "text" and an empty Description; Scope is added after
                                        // its assignments.
                                        XmlNode theKeyNode = theDoc.CreateElement("Key");
                                        XmlAttribute theAttribute = theDoc.CreateAttribute("Name");
                                        theAttribute.Value = theKeyName;
                                        theKeyNode.Attributes.Append(theAttribute);

                                        theAttribute = theDoc.CreateAttribute("Type");
                                        theAttribute.Value = "text";
                                        theKeyNode.Attributes.Append(theAttribute);

                                        theAttribute = theDoc.CreateAttribute("Description");
                                        theAttribute.Value = "";
                                        theKeyNode.Attributes.Append(theAttribute);

                                        // One KeyAssignment per row, with path and attributes
                                        // built the same way as in the loop above.
                                        foreach (DataRow theRow in theProcessingKeys)
                                        {
                                            var siteGUID = theRow["SiteGUID"].ToString();
                                            var webGUID = theRow["WebGUID"].ToString();
                                            var listGUID = theRow["ListGUID"].ToString();

                                            string theKey = siteGUID + "_" + webGUID;

                                            SPWeb theProcessedWeb = theWebsHash[theKey];
                                            string thePath = string.Empty;
                                            if (string.Compare(listGUID, ALL, true) != 0)
                                                thePath = thePath + theProcessedWeb.Lists[new Guid(listGUID)].Title;
                                            while (theProcessedWeb != null)
                                            {
                                                thePath = theProcessedWeb.Title + "/" + thePath;
                                                theProcessedWeb = theProcessedWeb.ParentWeb;
                                            }
                                            XmlNode theKeyAssignmentNode = theDoc.CreateElement("KeyAssignment");
                                            theAttribute = theDoc.CreateAttribute("AssignedTo");
                                            theAttribute.Value = thePath;
                                            theKeyAssignmentNode.Attributes.Append(theAttribute);

                                            theAttribute = theDoc.CreateAttribute("SiteGUID");
                                            theAttribute.Value = siteGUID;
                                            theKeyAssignmentNode.Attributes.Append(theAttribute);

                                            theAttribute = theDoc.CreateAttribute("WebGUID");
                                            theAttribute.Value = webGUID;
                                            theKeyAssignmentNode.Attributes.Append(theAttribute);

                                            theAttribute = theDoc.CreateAttribute("ListGUID");
                                            theAttribute.Value = listGUID;
                                            theKeyAssignmentNode.Attributes.Append(theAttribute);

                                            theAttribute = theDoc.CreateAttribute("Value");
                                            theAttribute.Value = theRow["ParmValue"].ToString();
                                            theKeyAssignmentNode.Attributes.Append(theAttribute);

                                            theKeyNode.AppendChild(theKeyAssignmentNode);
                                        }

                                        // Scope is added after the assignments, so on these Keys
                                        // it is the last attribute; readers look attributes up by
                                        // name.
                                        theAttribute = theDoc.CreateAttribute("Scope");
                                        theAttribute.Value = "List";
                                        theKeyNode.Attributes.Append(theAttribute);

                                        // Undefined keys are appended at the end; the sort below
                                        // puts them into Name order.
                                        theKeysNode.AppendChild(theKeyNode);
                                        #region Traces
                                        if (logger.IsDebugEnabled)
                                            logger.Debug("Newly added not found node is: {0}.", theKeyNode.OuterXml);
                                        #endregion
                                    }
                                }
                            }
                        }
                    });
                }
                #region Traces
                logger.Debug("About to return the Key object.");
                #endregion
                // theDoc is set only by the rebuild, so a cache hit skips the conversion and
                // reinsert. The XmlDocument is reparsed into an XDocument because callers cast the
                // result to XDocument.
                if (theDoc != null)
                {
                    XDocument theDocument = XDocument.Parse(theDoc.OuterXml);
                    // Every child of the root must have a Name attribute for the sort.
                    theReturn = SortXDocument(theDocument, "Name");
                    #region Traces
                    logger.Debug("About to add the newly created Keys object in the cache.");
                    #endregion
                    // Insert without a Remove first; this path runs only when the entry was
                    // missing.
                    CacheManager.Insert(guid + "Keys", theReturn);
                    #region Traces
                    logger.Debug("Added the newly created Keys object in the cache.");
                    logger.Debug("The returned object is: {0}", theReturn.ToString());
                    #endregion
                }
            }
            else
            {
                #region Traces
                logger.Debug("Web application object for URL: {0} is null.", server);
                #endregion
                theReturn = new HttpStatusCodeResult(HttpStatusCode.BadRequest, Resources.Resource.WFAdminWeb_Models_SharepointClient_WebAppNotFound);
                #region Traces
                logger.Debug("The returned object is: {0}", theReturn.ToString());
                #endregion
            }
            #region Traces
            trace_logger.Exiting();
            #endregion
            return theReturn;
        }
        #endregion GetAllKeys

        #region GetAllKeys_Helpers
        /// <summary>
        /// Filters theSiteListKeys in place, deleting rows whose site and web belong to a web
        /// application other than guid, cannot be opened, or name a list that the web lacks. Each
        /// SiteWebPair of this web application is kept in webAppsHash, so later rows for the same
        /// pair only check their list. Every kept pair is disposed in the finally block. Rows for a
        /// pair from another web application are not cached, so each such row opens the pair again.
        /// </summary>
        private static void ExtractWebAppSpecificKeys(string guid, System.Data.DataTable theSiteListKeys)
        {
            #region Traces
            trace_logger.Entering();
            #endregion
            Dictionary<string, SiteWebPair> webAppsHash = null;
            try
            {
                // A null or empty table means nothing to filter and nothing to dispose.
                if (theSiteListKeys != null && theSiteListKeys.Rows.Count > 0)
                {
                    webAppsHash = new Dictionary<string, SiteWebPair>();
                    foreach (System.Data.DataRow theRow in theSiteListKeys.Rows)
                    {
                        var theSiteGUID = theRow["SiteGUID"].ToString();
                        var theWebGUID = theRow["WebGUID"].ToString();
                        var theListGUID = theRow["ListGUID"].ToString();
                        // Key of the pair cache, in the "siteguid_webguid" format used throughout
                        // the class.
                        var theKey = theSiteGUID + "_" + theWebGUID;
                        if (!webAppsHash.ContainsKey(theKey))
                        {
                            SVCoreUtility.RunWithElevatedPrivileges(delegate()
                            {
                                bool removeRow = false;
                                try
                                {
                                    SiteWebPair theSWP = SVCoreUtility.GetSiteWebPair(new Guid(theSiteGUID), new Guid(theWebGUID));
                                    string the_webapp_guid = theSWP.Site.WebApplication.Id.ToString();
                                    // Web application ids are compared as strings, ignoring case.
                                    if (string.Compare(guid, the_webapp_guid, true) != 0)
                                    {
                                        removeRow = true;
                                    }
                                    else
                                    {
                                        webAppsHash.Add(theKey, theSWP);
                                        // ALL in any case stands for the whole web and needs no
                                        // list check.
                                        if (string.Compare(ALL, theListGUID, true) != 0 && !HasList(webAppsHash[theKey].Web, theListGUID))
                                            removeRow = true;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Any failure, including a malformed GUID, deletes the row
                                    // instead of stopping the filter.
                                    removeRow = true;
                                    if (logger.IsErrorEnabled)
                                    {
                                        logger.Error("An error occured while getting web application for the key: {0}, SiteGUID: {1} and WebGUID:{2}", theRow["ParmName"], theSiteGUID, theWebGUID);
                                        logger.Error("Error Message:{0}.", ex.Message);
                                    }
                                }
                                if (removeRow)
                                {
                                    if (logger.IsInfoEnabled)
                                        logger.Info("About to remove row: Site ID: {0}, Web ID: {1}, List ID: {2}.", theRow["SiteGUID"], theRow["WebGUID"], theRow["ListGUID"]);
                                    // Delete marks the row; it leaves the table when AcceptChanges
                                    // runs after the loop.
                                    theRow.Delete();
                                }
                            });
                        }
                        else if (string.Compare(ALL, theListGUID, true) != 0 && !HasList(webAppsHash[theKey].Web, theListGUID))
                        {
                            // The pair is already open and known to be in this web application, so
                            // only the list check remains.
                            theRow.Delete();
                        }
                    }
                    // Commits the deletions, so callers see only the kept rows in Rows.
                    theSiteListKeys.AcceptChanges();
                }
            }
            finally
            {
                // Disposes the pairs kept here; callers open their own webs afterwards.
                if (webAppsHash != null)
                {
                    foreach (var kvp in webAppsHash)
                    {
                        webAppsHash[kvp.Key].Dispose();
                    }
                }
            }
            #region Traces
            trace_logger.Exiting();
            #endregion
        }
        #endregion

        #region Get_Helpers
        /// <summary>
        /// Returns a new document whose root has the old root's name and whose child elements are
        /// ordered ascending by the string value of attribute column, using the default string
        /// comparer. Every child needs that attribute. Attributes on the old root are not carried
        /// over.
        /// </summary>
        private static XDocument SortXDocument(XDocument theDocument, string column)
        {
            #region Traces
            trace_logger.Entering();
            logger.Debug("Sort Column: {0}", column);
            #endregion
            XDocument theReturn = new XDocument(new XElement(theDocument.Root.Name, theDocument.Root.Elements().OrderBy(node => node.Attribute(column).Value)));
            #region Traces
            if (logger.IsDebugEnabled)
                logger.Debug("Sorted XML is: {0}.", theReturn.ToString());
            trace_logger.Exiting();
            #endregion
            return theReturn;
        }

        /// <summary>
        /// Returns the root's children as a list ordered by orderby ("type", "value", or name for
        /// anything else, matched ignoring case). ordersort "desc" in any case gives descending
        /// order; every other value gives ascending. GetKeys uses it for its final ordering.
        /// </summary>
        private static List<XElement> SortXDocument(XDocument theDocument, string orderby, string ordersort)
        {
            #region Traces
            trace_logger.Entering();
            logger.Debug("Sort Column: {0}", orderby);
            logger.Debug("Sort Order: {0}", ordersort);
            #endregion
            List<XElement> theResults = new List<XElement>();
            switch (orderby.ToLower())
            {
                case "type":
                    if (string.Compare(ordersort, "desc", true) == 0)
                        theResults = theDocument.Root.Elements().OrderByDescending(node => node.Attribute("Type").Value).ToList();
                    else
                        theResults = theDocument.Root.Elements().OrderBy(node => node.Attribute("Type").Value).ToList();
                    break;
                // Value order uses the Value of each key's first KeyAssignment. Keys without
                // assignments have no value and go last when descending and first when ascending;
                // Union keeps each element once.
                case "value":
                    if (string.Compare(ordersort, "desc", true) == 0)
                    {
                        // Example descending: keys A with no values, B with first value "x" and C
                        // with first value "m" come out B, C, A; ascending gives A, C, B.
                        var theKeysWithoutAssignments = theDocument.Root.Elements().Where(node => node.Descendants("KeyAssignment").Count() == 0);
                        var theKeysWithAssignments = from ele in theDocument.Root.Elements()
                                                     where ele.Descendants("KeyAssignment").Count() > 0
                                                     orderby ele.Descendants("KeyAssignment").First().Attribute("Value").Value descending
                                                     select ele;
                        theResults = theKeysWithAssignments.Union(theKeysWithoutAssignments).ToList();
                    }
                    else
                    {
                        var theKeysWithoutAssignments = theDocument.Root.Elements().Where(node => node.Descendants("KeyAssignment").Count() == 0);
                        var theKeysWithAssignments = from ele in theDocument.Root.Elements()
                                                     where ele.Descendants("KeyAssignment").Count() > 0
                                                     orderby ele.Descendants("KeyAssignment").First().Attribute("Value").Value
                                                     select ele;
                        theResults = theKeysWithoutAssignments.Union(theKeysWithAssignments).ToList();
                    }
                    break;
                // The name case also serves any unknown orderby value.
                case "name":
                default:
                    if (string.Compare(ordersort, "desc", true) == 0)
                        theResults = theDocument.Root.Elements().OrderByDescending(node => node.Attribute("Name").Value).ToList();
                    else
                        theResults = theDocument.Root.Elements().OrderBy(node => node.Attribute("Name").Value).ToList();
                    break;
            }
            #region Traces
            if (logger.IsDebugEnabled)
            {
                string theReturn = string.Empty;
                theResults.ForEach(item => { theReturn += "\n" + item.ToString(); });
                logger.Debug("Keys Sorted are:{0}", theReturn);
            }
            trace_logger.Exiting();
            #endregion
            return theResults;
        }
        #endregion

        #region GetKeyNames
        /// <summary>
        /// Returns the Name of every Key in the Keys document as a List&lt;string&gt; in ascending
        /// order, or an HttpStatusCodeResult with status 400 when server names no web application.
        /// Every Key must carry a Name attribute.
        /// </summary>
        public static object GetKeyNames(string server)
        {
            #region Traces
            trace_logger.Entering();
            #endregion
            object theReturn = null;
            #region Traces
            logger.Debug("Server URL: {0}", server);
            #endregion
            #region Traces
            logger.Debug("Server URL: {0}", server);
            #endregion
            #region Traces
            logger.Debug("About to get web application object for server URL: {0}", server);
            #endregion
            SPWebApplication theWebApplication = SharePointClient.GetWebApplication(server);
            #region Traces
            logger.Debug("Got web application object for server URL: {0}", server);
            #endregion
            if (theWebApplication != null)
            {
                #region Traces
                logger.Debug("Web application object for server URL: {0} is not null.", server);
                #endregion
                // Goes through GetAllKeys, so the names come from the cached document when
                // present.
                XDocument theObject = GetAllKeys(server) as XDocument;
                theReturn = (from key in theObject.Root.Elements("Key")
                             orderby key.Attribute("Name").Value
                             select key.Attribute("Name").Value).ToList();
                if (logger.IsDebugEnabled)
                {
                    string theResult = string.Join<string>(", ", (theReturn as List<string>).ToArray());
                    logger.Debug("Keys Sorted are:{0}", theResult);
                }
            }
            else
            {
                #region Traces
                logger.Debug("Web application object for server URL: {0} is null.", server);
                #endregion
                theReturn = new HttpStatusCodeResult(HttpStatusCode.BadRequest, Resources.Resource.WFAdminWeb_Models_SharepointClient_WebAppNotFound);
            }
            #region Traces
            trace_logger.Exiting();
            #endregion
            return theReturn;
        }
        #endregion GetKeyNames

        #region GetKeys
        /// <summary>
        /// Filters the Keys document for display. namefilter keeps keys whose Name contains it,
        /// ignoring case. type selects all keys, global ones, one web's keys (siteguid, webguid) or
        /// one list's keys (plus listguid). havingvalues 1 keeps keys with matching assignments, 2
        /// keys still open for a value at that level, any other number both. The result is sorted
        /// by orderby and ordersort, defaulting to Name descending, in a new Keys document. A type
        /// outside the four words yields null.
        /// </summary>
        public static object GetKeys(string server, string siteguid, string webguid, string listguid,
                        string type, int havingvalues, string namefilter,
                        int pagesize, int pagenumber, string orderby, string ordersort)
        {
            #region Traces
            trace_logger.Entering();
            logger.Debug("SERVER: {0}", server);
            logger.Debug("SITEGUID: {0}", siteguid);
            logger.Debug("WEBGUID: {0}", webguid);
            logger.Debug("LISTGUID: {0}", listguid);
            logger.Debug("TYPE: {0}", type);
            logger.Debug("HAVINGVALUES: {0}", havingvalues);
            logger.Debug("NAMEFILTER: {0}", namefilter);
            logger.Debug("PAGESIZE: {0}", pagesize);
            logger.Debug("PAGENUMBER: {0}", pagenumber);
            logger.Debug("ORDERBY: {0}", orderby);
            logger.Debug("ORDERSORT: {0}", ordersort);
            #endregion
            object theReturn = null;
            XDocument theXDocument = null;
            // A null web application leads to the HttpStatusCodeResult at the end.
            SPWebApplication webapp = SharePointClient.GetWebApplication(server);
            if (webapp != null)
            {
                theXDocument = GetAllKeys(server) as XDocument;
                // Works on a copy, so the cached document keeps all its keys; the new document
                // holds only keys whose Name contains the trimmed filter. Example: filter "cache"
                // keeps "FormLibraryCacheShared".
                if (!string.IsNullOrEmpty(namefilter) && namefilter.Trim().Length > 0)
                {
                    namefilter = namefilter.Trim();
                    XDocument theXDocumentCopy = new XDocument(theXDocument);
                    theXDocument = new XDocument(new XElement("Keys", theXDocumentCopy.Descendants("Key").Where(theElement => theElement.Attribute("Name").Value.ToLower().IndexOf(namefilter.ToLower()) != -1)));
                }
                // type is lower-cased before matching, so "Global" and "GLOBAL" select the same
                // case.
                switch (type.ToLower())
                {
                    case ALL:
                        switch (havingvalues)
                        {
                            // havingvalues 1: keys with at least one assignment of any kind.
                            case 1:
                                var theKeysWithAssignments = theXDocument.Root.Elements("Key").Where(ele => ele.Descendants("KeyAssignment").Count() > 0);
                                theReturn = new XDocument(new XElement("Keys", theKeysWithAssignments));
                                break;
                            case 2:
                                // havingvalues 2: keys with no assignment at any level.
                                var theKeysWithoutAssignments = theXDocument.Root.Elements("Key").Where(ele => ele.Descendants("KeyAssignment").Count() == 0);
                                theReturn = new XDocument(new XElement("Keys", theKeysWithoutAssignments));
                                break;
                            // Any other number returns the filtered document unchanged.
                            default:
                                theReturn = theXDocument;
                                break;
                        }
                        break;
                    case GLOBAL:
                        switch (havingvalues)
                        {
                            // Keys whose Type attribute is "Global" and that have assignments,
                            // united below with copies of every key that has an assignment with
                            // AssignedTo "Global".
                            case 1:
                                var theKeysWithAssignments = theXDocument.Root.Elements("Key").Where(ele => ele.Attribute("Type").Value == "Global" &&
                                                            ele.Descendants("KeyAssignment").Count() > 0);
                                // Originals holding at least one Global assignment. The ForEach
                                // below strips every assignment from their copies before the loop
                                // puts the Global ones back.
                                var theKeysWithGlobalValues = theXDocument.Root.Elements("Key").Where(ele => ele.Descendants("KeyAssignment").Count(element => element.Attribute("AssignedTo").Value == "Global") > 0);
                                var theKeyWithGlobalAssignments = (from ele in theXDocument.Root.Elements("Key")
                                                                   where ele.Descendants("KeyAssignment").Count(element => element.Attribute("AssignedTo").Value == "Global") > 0
                                                                   select new XElement(ele)).ToList();
                                theKeyWithGlobalAssignments.ForEach(item => item.Descendants("KeyAssignment").Remove());
                                // The originals and the copies come from the same filter over the
                                // same element order, so index i in one is the same key in the
                                // other. ElementAt and Count re-run the filter on each step.
                                for (int i = 0; i < theKeysWithGlobalValues.Count(); i++)
                                {
                                    var theProcessingKey = theKeysWithGlobalValues.ElementAt(i);
                                    foreach (var keyassignment in theProcessingKey.Descendants("KeyAssignment"))
                                    {
                                        if (keyassignment.Attribute("AssignedTo").Value == "Global")
                                        {
                                            XElement keyassignmentclone = new XElement(keyassignment);
                                            theKeyWithGlobalAssignments.ElementAt(i).Add(keyassignmentclone);
                                        }
                                    }
                                }
                                var theGlobalResult = theKeysWithAssignments.Union(theKeyWithGlobalAssignments);
                                theReturn = new XDocument(new XElement("Keys", theGlobalResult));
                                break;
                            // Keys with Scope "Global" and no assignment at all.
                            case 2:
                                var theKeysWithoutAssignments = theXDocument.Root.Elements("Key").Where(ele => ele.Attribute("Scope").Value == "Global" &&
                                                            ele.Descendants("KeyAssignment").Count() == 0);
                                theReturn = new XDocument(new XElement("Keys", theKeysWithoutAssignments));
                                break;
                            // Default: keys whose Type is "Global", copies holding only their
                            // Global assignments, and Global-scope keys without assignments,
                            // united.
                            default:
                                var theGlobalKeys = theXDocument.Root.Elements("Key").Where(ele => ele.Attribute("Type").Value == "Global");
                                var theNewKeysWithGlobalValues = theXDocument.Root.Elements("Key").Where(ele => ele.Descendants("KeyAssignment").Count(element => element.Attribute("AssignedTo").Value == "Global") > 0);
                                var theNewKeyWithGlobalAssignments = (from ele in theXDocument.Root.Elements("Key")
                                                                      where ele.Descendants("KeyAssignment").Count(element => element.Attribute("AssignedTo").Value == "Global") > 0
                                                                      select new XElement(ele)).ToList();
                                theNewKeyWithGlobalAssignments.ForEach(item => item.Descendants("KeyAssignment").Remove());
                                for (int i = 0; i < theNewKeysWithGlobalValues.Count(); i++)
                                {
                                    var theProcessingKey = theNewKeysWithGlobalValues.ElementAt(i);
                                    foreach (var keyassignment in theProcessingKey.Descendants("KeyAssignment"))
                                    {
                                        if (keyassignment.Attribute("AssignedTo").Value == "Global")
                                        {
                                            XElement keyassignmentclone = new XElement(keyassignment);
                                            theNewKeyWithGlobalAssignments.ElementAt(i).Add(keyassignmentclone);
                                        }
                                    }
                                }
                                var theNewKeysWithoutAssignments = theXDocument.Root.Elements("Key").Where(ele => ele.Attribute("Scope").Value == "Global" &&
                                                                ele.Descendants("KeyAssignment").Count() == 0);
                                // Union removes only repeated references, and the copies are new
                                // elements, so a copy never counts as equal to its original.
                                var result = theGlobalKeys.Union(theNewKeyWithGlobalAssignments).Union(theNewKeysWithoutAssignments);
                                theReturn = new XDocument(new XElement("Keys", result));
                                break;
                        }
                        break;
                    case SITE:
                        switch (havingvalues)
                        {
                            // Assignments on this site and web that cover the whole web, with
                            // ListGUID empty or ALL in any case, select their parent Key. A Key
                            // with several such assignments appears once per assignment in both
                            // queries, so the pairing by position still holds.
                            case 1:
                                var theKeysWithAssignments = from ele in theXDocument.XPathSelectElements("/Keys/Key/KeyAssignment")
                                                             where ele.Attribute("SiteGUID").Value == siteguid &&
                                                             ele.Attribute("WebGUID").Value == webguid &&
                                                             (ele.Attribute("ListGUID").Value == string.Empty || ele.Attribute("ListGUID").Value.ToLower() == ALL)
                                                             select ele.Parent;
                                var theKeyWithGlobalAssignments = (from ele in theXDocument.XPathSelectElements("/Keys/Key/KeyAssignment")
                                                                   where ele.Attribute("SiteGUID").Value == siteguid && ele.Attribute("WebGUID").Value == webguid && (ele.Attribute("ListGUID").Value == string.Empty || ele.Attribute("ListGUID").Value.ToLower() == ALL)
                                                                   select new XElement(ele.Parent)).ToList();
                                theKeyWithGlobalAssignments.ForEach(item => item.Descendants("KeyAssignment").Remove());
                                // Refills each copy with its original's whole-web assignments for
                                // this site and web, pairing originals and copies by position.
                                for (int i = 0; i < theKeysWithAssignments.Count(); i++)
                                {
                                    var theProcessingKey = theKeysWithAssignments.ElementAt(i);
                                    foreach (var keyassignment in theProcessingKey.Descendants("KeyAssignment"))
                                    {
                                        if (keyassignment.Attribute("SiteGUID").Value == siteguid && keyassignment.Attribute("WebGUID").Value == webguid)
                                        {
                                            if (keyassignment.Attribute("ListGUID").Value == string.Empty || keyassignment.Attribute("ListGUID").Value.ToLower() == ALL)
                                            {
                                                XElement keyassignmentclone = new XElement(keyassignment);
                                                theKeyWithGlobalAssignments.ElementAt(i).Add(keyassignmentclone);
                                            }
                                        }
                                    }
                                }
                                // Only the copies are returned, each holding just the assignments
                                // for this web.
                                theReturn = new XDocument(new XElement("Keys", theKeyWithGlobalAssignments));
                                break;
                            case 2:
                                // Site-scope keys with no assignments, or none on this web
                                // according to IsSiteKeyEligible, are offered as copies without
                                // assignments, ready to receive a value here.
                                var theKeysWithoutAssignments = (from ele in theXDocument.Root.Elements("Key")
                                                                 where ele.Attribute("Scope").Value == "Site" &&
                                                                 (ele.Descendants("KeyAssignment").Count() == 0 ||
                                                                 IsSiteKeyEligible(ele, webguid))
                                                                 select new XElement(ele)).ToList();
                                theKeysWithoutAssignments.ForEach(item => item.Descendants("KeyAssignment").Remove());
                                theReturn = new XDocument(new XElement("Keys", theKeysWithoutAssignments));
                                break;
                            // Default: copies holding this web's values united with the Site-scope
                            // keys still open on this web.
                            default:
                                var Withassignments = from ele in theXDocument.XPathSelectElements("/Keys/Key/KeyAssignment")
                                                      where ele.Attribute("SiteGUID").Value == siteguid && ele.Attribute("WebGUID").Value == webguid && (ele.Attribute("ListGUID").Value == string.Empty || ele.Attribute("ListGUID").Value.ToLower() == ALL)
                                                      select ele.Parent;
                                var Globalassignments = (from ele in theXDocument.XPathSelectElements("/Keys/Key/KeyAssignment")
                                                         where ele.Attribute("SiteGUID").Value == siteguid && ele.Attribute("WebGUID").Value == webguid && (ele.Attribute("ListGUID").Value == string.Empty || ele.Attribute("ListGUID").Value.ToLower() == ALL)
                                                         select new XElement(ele.Parent)).ToList();
                                Globalassignments.ForEach(item => item.Descendants("KeyAssignment").Remove());
                                for (int i = 0; i < Withassignments.Count(); i++)
                                {
                                    var theProcessingKey = Withassignments.ElementAt(i);
                                    foreach (var keyassignment in theProcessingKey.Descendants("KeyAssignment"))
                                    {
                                        if (keyassignment.Attribute("SiteGUID").Value == siteguid && keyassignment.Attribute("WebGUID").Value == webguid)
                                        {
                                            if (keyassignment.Attribute("ListGUID").Value == string.Empty || keyassignment.Attribute("ListGUID").Value.ToLower() == ALL)
                                            {
                                                XElement keyassignmentclone = new XElement(keyassignment);
                                                Globalassignments.ElementAt(i).Add(keyassignmentclone);
                                            }
                                        }
                                    }
                                }
                                var WithoutassignmentsSite = (from ele in theXDocument.Root.Elements("Key")
                                                              where ele.Attribute("Scope").Value == "Site" &&
                                                              (ele.Descendants("KeyAssignment").Count() == 0 ||
                                                              IsSiteKeyEligible(ele, webguid))
                                                              select new XElement(ele)).ToList();
                                WithoutassignmentsSite.ForEach(item => item.Descendants("KeyAssignment").Remove());
                                var newkeys = Globalassignments.Union(WithoutassignmentsSite);
                                theReturn = new XDocument(new XElement("Keys", newkeys));
                                break;
                        }
                        break;
                    case LIST:
                        switch (havingvalues)
                        {
                            case 1:
                                // List level: an assignment must match siteguid, webguid and
                                // listguid exactly, case included.
                                var theKeysWithAssignments = from ele in theXDocument.XPathSelectElements("/Keys/Key/KeyAssignment")
                                                             where ele.Attribute("SiteGUID").Value == siteguid && ele.Attribute("WebGUID").Value == webguid && ele.Attribute("ListGUID").Value == listguid
                                                             select ele.Parent;
                                var theKeyListAssignments = (from ele in theXDocument.XPathSelectElements("/Keys/Key/KeyAssignment")
                                                             where ele.Attribute("SiteGUID").Value == siteguid && ele.Attribute("WebGUID").Value == webguid && ele.Attribute("ListGUID").Value == listguid
                                                             select new XElement(ele.Parent)).ToList();
                                theKeyListAssignments.ForEach(item => item.Descendants("KeyAssignment").Remove());
                                // Same positional pairing as the site case, refilling each copy
                                // with only this list's assignments.
                                for (int i = 0; i < theKeysWithAssignments.Count(); i++)
                                {
                                    var theProcessingKey = theKeysWithAssignments.ElementAt(i);
                                    foreach (var keyassignment in theProcessingKey.Descendants("KeyAssignment"))
                                    {
                                        if (keyassignment.Attribute("SiteGUID").Value == siteguid && keyassignment.Attribute("WebGUID").Value == webguid && keyassignment.Attribute("ListGUID").Value == listguid)
                                        {
                                            XElement keyassignmentclone = new XElement(keyassignment);
                                            theKeyListAssignments.ElementAt(i).Add(keyassignmentclone);
                                        }
                                    }
                                }
                                theReturn = new XDocument(new XElement("Keys", theKeyListAssignments));
                                break;
                            case 2:
                                // List-scope keys with no assignments, or none whose ListGUID
                                // equals listguid, are offered as copies without assignments.
                                var theKeysWithoutAssignments =
                                    (from ele in theXDocument.Root.Elements("Key")
                                     where ele.Attribute("Scope").Value == "List" &&
                                     (ele.Descendants("KeyAssignment").Count() == 0 ||
                                     IsListKeyEligible(ele, listguid))
                                     select new XElement(ele)).ToList();
                                theKeysWithoutAssignments.ForEach(item => item.Descendants("KeyAssignment").Remove());
                                theReturn = new XDocument(new XElement("Keys", theKeysWithoutAssignments));
                                break;
                            // Default: this list's values united with the List-scope keys still
                            // open on it.
                            default:
                                var theWithassignments = from ele in theXDocument.XPathSelectElements("/Keys/Key/KeyAssignment")
                                                         where ele.Attribute("SiteGUID").Value == siteguid && ele.Attribute("WebGUID").Value == webguid && ele.Attribute("ListGUID").Value == listguid
                                                         select ele.Parent;
                                var theListassignments = (from ele in theXDocument.XPathSelectElements("/Keys/Key/KeyAssignment")
                                                          where ele.Attribute("SiteGUID").Value == siteguid && ele.Attribute("WebGUID").Value == webguid && ele.Attribute("ListGUID").Value == listguid
                                                          select new XElement(ele.Parent)).ToList();
                                theListassignments.ForEach(item => item.Descendants("KeyAssignment").Remove());
                                for (int i = 0; i < theWithassignments.Count(); i++)
                                {
                                    var theProcessingKey = theWithassignments.ElementAt(i);
                                    foreach (var keyassignment in theProcessingKey.Descendants("KeyAssignment"))
                                    {
                                        if (keyassignment.Attribute("SiteGUID").Value == siteguid && keyassignment.Attribute("WebGUID").Value == webguid && keyassignment.Attribute("ListGUID").Value == listguid)
                                        {
                                            XElement keyassignmentclone = new XElement(keyassignment);
                                            theListassignments.ElementAt(i).Add(keyassignmentclone);
                                        }
                                    }
                                }
                                var Withoutassignments = (from ele in theXDocument.Root.Elements("Key")
                                                          where ele.Attribute("Scope").Value == "List" &&
                                                          (ele.Descendants("KeyAssignment").Count() == 0 ||
                                                          IsListKeyEligible(ele, listguid))
                                                          select new XElement(ele)).ToList();
                                Withoutassignments.ForEach(item => item.Descendants("KeyAssignment").Remove());
                                // List keys with a value here come first in the union, then the
                                // open List-scope keys; the final sort sets the real order.
                                var result = theListassignments.Union(Withoutassignments);
                                theReturn = new XDocument(new XElement("Keys", result));
                                break;
                        }
                        break;
                }
                // Defaults: Name order, descending.
                if (string.IsNullOrEmpty(orderby))
                    orderby = "Name";
                if (string.IsNullOrEmpty(ordersort))
                    ordersort = "DESC";
                // Null when type matched none of the four words; the method then returns null.
                if (theReturn != null)
                {
                    // SortXDocument returns the root's children as a list, which is wrapped again
                    // in a Keys root.
                    var theResults = SortXDocument(theReturn as XDocument, orderby, ordersort);
                    theReturn = new XDocument(new XElement("Keys", theResults));
                }
            }
            else
            {
                theReturn = new HttpStatusCodeResult(HttpStatusCode.BadRequest, Resources.Resource.WFAdminWeb_Models_SharepointClient_WebAppNotFound);
            }
            #region Traces
            trace_logger.Exiting();
            #endregion
            return theReturn;
        }
        #endregion GetKeys

        #region GetKeys_Helpers
        /// <summary>
        /// True when theElement is null or none of its KeyAssignment descendants has a WebGUID
        /// equal to webguid. GetKeys uses it to offer a Site-scope key that has no value on this
        /// web yet. Only WebGUID is compared, with exact string equality.
        /// </summary>
        private static bool IsSiteKeyEligible(XElement theElement, string webguid)
        {
            #region Traces
            trace_logger.Entering();
            logger.Debug("SiteGUID: {0}", webguid);
            #endregion
            bool iseligible = true;
            if (theElement != null)
            {
                foreach (XElement element in theElement.Descendants("KeyAssignment"))
                {
                    if (element.Attribute("WebGUID").Value == webguid)
                    {
                        iseligible = false;
                        break;
                    }
                }
            }
            #region Traces
            logger.Debug("IsSiteKeyEligible returned {0} for listguid {1}", iseligible, webguid);
            trace_logger.Exiting();
            #endregion
            return iseligible;
        }

        /// <summary>
        /// True when theElement is null or none of its KeyAssignment descendants has a ListGUID
        /// equal to listguid. Only ListGUID is compared, with exact string equality, so GetKeys
        /// offers the key on a list that has no value of its own.
        /// </summary>
        private static bool IsListKeyEligible(XElement theElement, string listguid)
        {
            #region Traces
            trace_logger.Entering();
            logger.Debug("ListGUID: {0}", listguid);
            #endregion
            bool iseligible = true;
            if (theElement != null)
            {
                foreach (XElement element in theElement.Descendants("KeyAssignment"))
                {
                    if (element.Attribute("ListGUID").Value == listguid)
                    {
                        iseligible = false;
                        break;
                    }
                }
            }
            #region Traces
            logger.Debug("IsListKeyEligible returned {0} for listguid {1}", iseligible, listguid);
            trace_logger.Exiting();
            #endregion
            return iseligible;
        }
        #endregion

        #region GetKey
        /// <summary>
        /// Returns the Key element named keyname from the Keys document or, when none exists, a new
        /// detached Key with Type "text", an empty Description, Scope "List" and no assignments.
        /// Returns null when server names no web application. A found element belongs to the
        /// document GetAllKeys returned, so changes a caller makes to it change that document.
        /// </summary>
        public static XElement GetKey(string server, string keyname)
        {
            #region Traces
            trace_logger.Entering();
            logger.Debug("Server URL: {0}", server);
            logger.Debug("Key Name: {0}", keyname);
            #endregion
            XElement theXElement = null;
            XDocument theXDocument = null;
            #region Traces
            logger.Debug("About to get the web application object for URL: {0}", server);
            #endregion
            SPWebApplication webapp = SharePointClient.GetWebApplication(server);
            #region Traces
            logger.Debug("Got the web application object for URL: {0}", server);
            #endregion
            if (webapp != null)
            {
                string guid = webapp.Id.ToString();
                #region Traces
                logger.Debug("Web application object for URL: {0} is not null.", server);
                logger.Debug("About to get the Key XML for the web application object for URL: {0}", server);
                #endregion
                theXDocument = GetAllKeys(server) as XDocument;
                #region Traces
                logger.Debug("Got the Key XML for the web application object for URL: {0}", server);
                logger.Debug("About to get the Key XML from the XML Cache");
                #endregion
                // keyname is spliced into the XPath text; the first match is taken.
                theXElement = theXDocument.XPathSelectElement("/Keys/Key[@Name='" + keyname + "']");
                #region Traces
                logger.Debug("Got the Key XML from the XML Cache");
                #endregion
                // A key with no definition and no stored values still yields an element, so
                // callers can show and edit it.
                if (theXElement == null)
                {
                    #region Traces
                    logger.Debug("The Key XML from the XML Cache was null.");
                    #endregion
                    theXElement = new XElement("Key", new XAttribute("Name", keyname),
                        new XAttribute("Type", "text"), new XAttribute("Description", string.Empty),
                        new XAttribute("Scope", "List"));
                    #region Traces
                    if (logger.IsDebugEnabled)
                        logger.Debug("The Key XML is: {0}", theXElement.ToString());
                    #endregion
                }
            }
            if (theXElement != null)
            {
                #region Traces
                logger.Debug("The Return is: {0}", theXElement.ToString());
                #endregion
            }
            else
            {
                #region Traces
                logger.Debug("The Return is null.");
                #endregion
            }
            #region Traces
            trace_logger.Exiting();
            #endregion
            return theXElement;
        }
        #endregion GetKey

        #region RemoveKey
        /// <summary>
        /// Deletes the appSettings entry keyname from one configuration store: the global one when
        /// type is "global" in any case, otherwise the one for siteguid, webguid and listguid. The
        /// edited document is saved back through SVConfiguration. For the two form-library cache
        /// keys it also compares their values against a snapshot and, on a change, runs the
        /// "deleteformcache" operation. The cached XML documents are left alone; UpdateKey patches
        /// those itself.
        /// </summary>
        public static void RemoveKey(string server, string siteguid, string webguid, string listguid, string type, string keyname)
        {
            #region Traces
            trace_logger.Entering();
            logger.Debug("SERVER: {0}", server);
            logger.Debug("SITEGUID: {0}", siteguid);
            logger.Debug("WEBGUID: {0}", webguid);
            logger.Debug("LISTGUID: {0}", listguid);
            logger.Debug("TYPE: {0}", type);
            logger.Debug("KEYNAME: {0}", keyname);
            #endregion
            IGlobalConfiguration theGlobalConfiguration = null;
            XmlDocument theDoc = null;
            // All keys live under /configuration/appSettings as add elements with key and value
            // attributes.
            string theXmlKeyPath = "appSettings";
            bool isFormLibraryCacheDayLimitKeyChanged = false;
            bool isFormLibraryCacheSharedKeyChanged = false;
            XmlNode theXmlNode = null;
            Dictionary<string, string> theDatastoreKeyHash = null;
            #region Traces
            logger.Debug("About to look for web application with URL: {0}.", server);
            #endregion
            SPWebApplication webapp = SharePointClient.GetWebApplication(server);
            #region Traces
            logger.Debug("Got web application with URL: {0}.", server);
            #endregion
            // Without a web application nothing is loaded or saved and the method returns
            // silently.
            if (webapp != null)
            {
                var webapp_guid = webapp.Id.ToString();
                #region Traces
                logger.Debug("Web application with URL: {0} was not null.", server);
                #endregion
                // The store is chosen per web application id; the factory is reached through
                // GetInstance.
                theGlobalConfiguration = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(webapp_guid);
                SVConfiguration theSVConfiguration = new SVConfiguration(theGlobalConfiguration);
                // type must not be null. Any value other than "global" selects the site/list
                // store, which is how the empty type from UpdateKey works.
                if (type.ToLower().Equals(GLOBAL))
                {
                    #region Traces
                    logger.Debug("About to load Global keys for web application with URL: {0}", server);
                    #endregion
                    theDoc = theSVConfiguration.LoadZenteVexConfig();
                    #region Traces
                    logger.Debug("Loaded Global keys for web application with URL: {0}.", server);
                    if (logger.IsDebugEnabled)
                        logger.Debug("Global Key XML: {0}", theDoc.OuterXml);
                    #endregion
                }
                else
                {
                    #region Traces
                    logger.Debug("About to load site/list keys for web application with URL: {0}.", server);
                    #endregion
                    theDoc = theSVConfiguration.LoadSharePointConfig(siteguid, webguid, listguid);
                    #region Traces
                    logger.Debug("Loaded site/list keys for web application with URL: {0}.", server);
                    if (logger.IsDebugEnabled)
                        logger.Debug("Site/List Key XML: {0}", theDoc.OuterXml);
                    #endregion
                }
                #region Traces
                logger.Debug("About to check for FormLibraryCacheDayLimitKey and FormLibraryCacheSharedKey.");
                #endregion
                // Snapshot of both form-library cache key values, taken only when keyname is one
                // of them. Each found add element must carry a value attribute.
                if (string.Compare(keyname, FormLibraryCacheDayLimitKey, true) == 0 || string.Compare(keyname, FormLibraryCacheSharedKey, true) == 0)
                {
                    theDatastoreKeyHash = new Dictionary<string, string>();
                    // Snapshot entries are keyed by configuration_appSettings_key_ plus the key
                    // name, one per form cache key.
                    theXmlNode = theDoc.SelectSingleNode("/configuration/" + theXmlKeyPath + "/add[@key='FormLibraryCacheDayLimit']");
                    if (theXmlNode != null)
                    {
                        theDatastoreKeyHash.Add("configuration" + "_" + theXmlKeyPath + "_" + "key" + "_FormLibraryCacheDayLimit", theXmlNode.Attributes["value"].Value);
                        #region Traces
                        logger.Debug("FormLibraryCacheDayLimitKey was found and added to theKeyTable.");
                        #endregion
                    }
                    theXmlNode = theDoc.SelectSingleNode("/configuration/" + theXmlKeyPath + "/add[@key='FormLibraryCacheShared']");
                    if (theXmlNode != null)
                    {
                        theDatastoreKeyHash.Add("configuration" + "_" + theXmlKeyPath + "_" + "key" + "_FormLibraryCacheShared", theXmlNode.Attributes["value"].Value);
                        #region Traces
                        logger.Debug("FormLibraryCacheSharedKey was found and added to theKeyTable.");
                        #endregion
                    }
                }
                #region Traces
                logger.Debug("Processed FormLibraryCacheDayLimitKey and FormLibraryCacheSharedKey if existed.");
                logger.Debug("About to check if FormLibraryCacheDayLimitKey or/and FormLibraryCacheSharedKey was changed or added or removed.");
                #endregion
                // Compares each form cache key's value now in theDoc with the snapshot; a flag is
                // set when a value differs, appears or disappears.
                if (string.Compare(keyname, FormLibraryCacheDayLimitKey, true) == 0 || string.Compare(keyname, FormLibraryCacheSharedKey, true) == 0)
                {
                    theXmlNode = theDoc.SelectSingleNode("/configuration/" + theXmlKeyPath + "/add[@key='FormLibraryCacheDayLimit']");
                    if (theXmlNode != null)
                    {
                        XmlAttribute theAttribute = theXmlNode.Attributes["value"];
                        if (theAttribute != null)
                        {
                            string valToChk = theAttribute.Value.ToString().Trim();
                            if (theDatastoreKeyHash.ContainsKey("configuration" + "_" + theXmlKeyPath + "_" + "key" + "_FormLibraryCacheDayLimit"))
                            {
                                object val = theDatastoreKeyHash["configuration" + "_" + theXmlKeyPath + "_" + "key" + "_FormLibraryCacheDayLimit"];
                                if (val != null)
                                {
                                    // Any two negative day limits count as the same setting.
                                    // Example: "-1" against "-5" is no change, while "7" against
                                    // "14" is one. Both values must parse as integers, or
                                    // Convert.ToInt32 throws out of the method.
                                    if (Convert.ToInt32(valToChk) < 0 && Convert.ToInt32(val) < 0)
                                        isFormLibraryCacheDayLimitKeyChanged = false;
                                    else
                                        if (string.Compare(val.ToString().Trim(), valToChk, StringComparison.InvariantCultureIgnoreCase) != 0)
                                        {
                                            theDatastoreKeyHash["configuration" + "_" + theXmlKeyPath + "_" + "key" + "_FormLibraryCacheDayLimit"] = valToChk;
                                            isFormLibraryCacheDayLimitKeyChanged = true;
                                        }
                                }
                            }
                            else
                            {
                                theDatastoreKeyHash.Add("configuration" + "_" + theXmlKeyPath + "_" + "key" + "_FormLibraryCacheDayLimit", valToChk);
                                isFormLibraryCacheDayLimitKeyChanged = true;
                            }
                        }
                    }
                    else
                    {
                        // A day limit present in the snapshot but absent now counts as a change
                        // and drops the snapshot entry.
                        if (theDatastoreKeyHash.ContainsKey("configuration" + "_" + theXmlKeyPath + "_" + "key" + "_FormLibraryCacheDayLimit"))
                        {
                            theDatastoreKeyHash.Remove("configuration" + "_" + theXmlKeyPath + "_" + "key" + "_FormLibraryCacheDayLimit");
                            isFormLibraryCacheDayLimitKeyChanged = true;
                        }
                    }
                    theXmlNode = theDoc.SelectSingleNode("/configuration/" + theXmlKeyPath + "/add[@key='FormLibraryCacheShared']");
                    // The shared key has no numeric rule: values compare as trimmed strings
                    // ignoring case, so "True" against "true" is no change.
                    if (theXmlNode != null)
                    {
                        XmlAttribute theAttribute = theXmlNode.Attributes["value"];
                        if (theAttribute != null)
                        {
                            string valToChk = theAttribute.Value.ToString().Trim();
                            if (theDatastoreKeyHash.ContainsKey("configuration" + "_" + theXmlKeyPath + "_" + "key" + "_FormLibraryCacheShared"))
                            {
                                object val = theDatastoreKeyHash["configuration" + "_" + theXmlKeyPath + "_" + "key" + "_FormLibraryCacheShared"];
                                if (val != null)
                                    if (string.Compare(val.ToString().Trim(), valToChk, StringComparison.InvariantCultureIgnoreCase) != 0)
                                    {
                                        theDatastoreKeyHash["configuration" + "_" + theXmlKeyPath + "_" + "key" + "_FormLibraryCacheShared"] = valToChk;
                                        isFormLibraryCacheSharedKeyChanged = true;
                                    }
                            }
                            else
                            {
                                theDatastoreKeyHash.Add("configuration" + "_" + theXmlKeyPath + "_" + "key" + "_FormLibraryCacheShared", valToChk);
                                isFormLibraryCacheSharedKeyChanged = true;
                            }
                        }
                    }
                    else
                    {
                        if (theDatastoreKeyHash.ContainsKey("configuration" + "_" + theXmlKeyPath + "_" + "key" + "_FormLibraryCacheShared"))
                        {
                            theDatastoreKeyHash.Remove("configuration" + "_" + theXmlKeyPath + "_" + "key" + "_FormLibraryCacheShared");
                            isFormLibraryCacheSharedKeyChanged = true;
                        }
                    }
                }
                #region Traces
                logger.Debug("Checked if FormLibraryCacheDayLimitKey or/and FormLibraryCacheSharedKey was changed or added or removed.");
                logger.Debug("FormLibraryCacheDayLimitKey changed: {0}", isFormLibraryCacheDayLimitKeyChanged);
                logger.Debug("FormLibraryCacheSharedKey changed: {0}", isFormLibraryCacheSharedKeyChanged);
                logger.Debug("About to Remove the Key.");
                #endregion
                // keyname is spliced into the XPath. Only the first matching add element is
                // removed, and the document is saved even when none matched.
                string theXpath = "/configuration/appSettings/add[@key='" + keyname + "']";
                #region Traces
                logger.Debug("About to find the key {0} in the key XML.", keyname);
                #endregion
                XmlNode theRootNode = theDoc.SelectSingleNode(theXpath);
                if (theRootNode != null)
                {
                    #region Traces
                    logger.Debug("Found the key {0} in the key XML.", keyname);
                    logger.Debug("About to delete the key: {0}.", keyname);
                    #endregion
                    XmlNode node = theRootNode.ParentNode;
                    node.RemoveChild(theRootNode);
                    #region Traces
                    logger.Debug("Deleted the key: {0}.", keyname);
                    #endregion
                }
                #region Traces
                logger.Debug("About to update the keys.");
                #endregion
                // The global store takes -url arguments for the form cache operation, the
                // site/list store GUID arguments.
                if (type.ToLower().Equals(GLOBAL))
                {
                    #region Traces
                    logger.Debug("About to update the GLOBAL keys.");
                    #endregion
                    theSVConfiguration.UpdateZenteVexConfig(theDoc);
                    #region Traces
                    logger.Debug("Updated the GLOBAL keys.");
                    #endregion
                    // At most one deleteformcache run: a shared key change takes precedence, and
                    // the day limit run happens only when the shared key is unchanged.
                    if (string.Compare(keyname, FormLibraryCacheDayLimitKey, true) == 0 || string.Compare(keyname, FormLibraryCacheSharedKey, true) == 0)
                    {
                        if (isFormLibraryCacheSharedKeyChanged)
                        {
                            #region Traces
                            logger.Debug("FormLibraryCacheSharedKey changed, About to Delete Form Cache command.");
                            #endregion
                            // The argument string is joined with spaces and split on spaces before
                            // it reaches the operation, so each value is URL-encoded to contain no
                            // space; "%" encodes to "%25".
                            StringBuilder theStringBuilder = new StringBuilder();
                            theStringBuilder.Append("-url");
                            theStringBuilder.Append(" " + HttpUtility.UrlEncode(server));
                            theStringBuilder.Append(" -list");
                            theStringBuilder.Append(" " + HttpUtility.UrlEncode("%"));
                            theStringBuilder.Append(" -scope");
                            theStringBuilder.Append(" global");
                            theStringBuilder.Append(" -keyname");
                            theStringBuilder.Append(" " + HttpUtility.UrlEncode(FormLibraryCacheSharedKey));
                            theStringBuilder.Append(" -username");
                            theStringBuilder.Append(" " + HttpUtility.UrlEncode(@"%"));
                            #region Traces
                            if (logger.IsDebugEnabled)
                                logger.Debug("Arguments: {0}", theStringBuilder.ToString());
                            #endregion
                            // The operation is looked up by the name "deleteformcache" and
                            // executed within this call.
                            IOperation theIOperation = OperationImplFactory.GetOperation("deleteformcache", server, theStringBuilder.ToString().Split(new char[] { ' ' }));
                            theIOperation.Execute();
                            #region Traces
                            logger.Debug("Executed Delete Form Cache command.");
                            #endregion
                        }
                        // Reached only when the shared key is unchanged; the day limit flag alone
                        // then decides.
                        if (!isFormLibraryCacheSharedKeyChanged)
                        {
                            if (isFormLibraryCacheDayLimitKeyChanged)
                            {
                                #region Traces
                                logger.Debug("FormLibraryCacheDayLimitKey changed, About to Delete Form Cache command.");
                                #endregion
                                StringBuilder theStringBuilder = new StringBuilder();
                                theStringBuilder.Append("-url");
                                theStringBuilder.Append(" " + HttpUtility.UrlEncode(server));
                                theStringBuilder.Append(" -list");
                                theStringBuilder.Append(" " + HttpUtility.UrlEncode("%"));
                                theStringBuilder.Append(" -scope");
                                theStringBuilder.Append(" global");
                                theStringBuilder.Append(" -keyname");
                                theStringBuilder.Append(" " + HttpUtility.UrlEncode(FormLibraryCacheDayLimitKey));
                                theStringBuilder.Append(" -username");
                                theStringBuilder.Append(" " + HttpUtility.UrlEncode(@"%"));
                                #region Traces
                                if (logger.IsDebugEnabled)
                                    logger.Debug("Arguments: {0}", theStringBuilder.ToString());
                                #endregion
                                IOperation theIOperation = OperationImplFactory.GetOperation("deleteformcache", server, theStringBuilder.ToString().Split(new char[] { ' ' }));
                                theIOperation.Execute();
                                #region Traces
                                logger.Debug("Executed Delete Form Cache command.");
                                #endregion
                            }
                        }
                    }
                }
                else
                {
                    #region Traces
                    logger.Debug("About to update the site/list keys.");
                    #endregion
                    // Saves the edited document for this site, web and list, the same GUIDs that
                    // chose which document was loaded.
                    theSVConfiguration.UpdateSharePointConfig(theDoc, siteguid, webguid, listguid);
                    #region Traces
                    logger.Debug("Updated the site/list keys.");
                    #endregion
                    if (string.Compare(keyname, FormLibraryCacheDayLimitKey, true) == 0 || string.Compare(keyname, FormLibraryCacheSharedKey, true) == 0)
                    {
                        // Form cache scope is "site" when listguid equals ALL in any case and
                        // "list" otherwise; listguid must not be null.
                        var theFormCacheScope = String.Compare(listguid.ToLower(), ALL, StringComparison.InvariantCultureIgnoreCase) == 0 ? SITE : LIST;
                        if (isFormLibraryCacheSharedKeyChanged)
                        {
                            #region Traces
                            logger.Debug("FormLibraryCacheSharedKey changed, About to Delete Form Cache command.");
                            #endregion
                            // Site/list form: -site, -web and -list carry the GUIDs instead of
                            // -url, each URL-encoded for the space split.
                            StringBuilder theStringBuilder = new StringBuilder();
                            theStringBuilder.Append("-site");
                            theStringBuilder.Append(" " + HttpUtility.UrlEncode(siteguid));
                            theStringBuilder.Append(" -web");
                            theStringBuilder.Append(" " + HttpUtility.UrlEncode(webguid));
                            theStringBuilder.Append(" -list");
                            theStringBuilder.Append(" " + HttpUtility.UrlEncode(listguid));
                            theStringBuilder.Append(" -scope");
                            theStringBuilder.Append(" " + HttpUtility.UrlEncode(theFormCacheScope));
                            theStringBuilder.Append(" -keyname");
                            theStringBuilder.Append(" " + HttpUtility.UrlEncode(FormLibraryCacheSharedKey));
                            theStringBuilder.Append(" -username");
                            theStringBuilder.Append(" " + HttpUtility.UrlEncode(@"%"));
                            #region Traces
                            if (logger.IsDebugEnabled)
                                logger.Debug("Arguments: {0}", theStringBuilder.ToString());
                            #endregion
                            IOperation theIOperation = OperationImplFactory.GetOperation("deleteformcache", server, theStringBuilder.ToString().Split(new char[] { ' ' }));
                            theIOperation.Execute();
                            #region Traces
                            logger.Debug("Executed Delete Form Cache command.");
                            #endregion
                        }
                        // Reached only when the shared key is unchanged; the day limit flag alone
                        // then decides.
                        if (!isFormLibraryCacheSharedKeyChanged)
                        {
                            if (isFormLibraryCacheDayLimitKeyChanged)
                            {
                                #region Traces
                                logger.Debug("FormLibraryCacheDayLimitKey changed, About to Delete Form Cache command.");
                                #endregion
                                StringBuilder theStringBuilder = new StringBuilder();
                                theStringBuilder.Append("-site");
                                theStringBuilder.Append(" " + HttpUtility.UrlEncode(siteguid));
                                theStringBuilder.Append(" -web");
                                theStringBuilder.Append(" " + HttpUtility.UrlEncode(webguid));
                                theStringBuilder.Append(" -list");
                                theStringBuilder.Append(" " + HttpUtility.UrlEncode(listguid));
                                theStringBuilder.Append(" -scope");
                                theStringBuilder.Append(" " + HttpUtility.UrlEncode(theFormCacheScope));
                                theStringBuilder.Append(" -keyname");
                                theStringBuilder.Append(" " + HttpUtility.UrlEncode(FormLibraryCacheDayLimitKey));
                                theStringBuilder.Append(" -username");
                                theStringBuilder.Append(" " + HttpUtility.UrlEncode(@"%"));
                                #region Traces
                                if (logger.IsDebugEnabled)
                                    logger.Debug("Arguments: {0}", theStringBuilder.ToString());
                                #endregion
                                IOperation theIOperation = OperationImplFactory.GetOperation("deleteformcache", server, theStringBuilder.ToString().Split(new char[] { ' ' }));
                                theIOperation.Execute();
                                #region Traces
                                logger.Debug("Executed Delete Form Cache command.");
                                #endregion
                            }
                        }
                    }
                }
                #region Traces
                logger.Debug("Updated the keys.");
                #endregion
            }
            else
            {
                #region Traces
                logger.Debug("Web application with URL: {0} was null.", server);
                #endregion
            }
            #region Traces
            trace_logger.Exiting();
            #endregion
        }
        #endregion RemoveKey

        #region AddOrUpdateKey
        /// <summary>
        /// Sets keyname to keyvalue in one store: the global one when type is "global" in any case,
        /// otherwise the one for siteguid, webguid and listguid. Any existing add element for the
        /// key is removed, a new one is appended under appSettings, and the document is saved
        /// through SVConfiguration. For the two form-library cache keys, a value that differs from
        /// the one read before the edit runs the "deleteformcache" operation. UpdateKey calls it
        /// once per assignment and patches the caches itself.
        /// </summary>
        public static void AddOrUpdateKey(string server, string siteguid, string webguid, string listguid,
            string type, string keyname, string keyvalue)
        {
            #region Traces
            trace_logger.Entering();
            logger.Debug("SERVER: {0}", server);
            logger.Debug("SITEGUID: {0}", siteguid);
            logger.Debug("WEBGUID: {0}", webguid);
            logger.Debug("LISTGUID: {0}", listguid);
            logger.Debug("TYPE: {0}", type);
            logger.Debug("KEYNAME: {0}", keyname);
            logger.Debug("KEYVALUE: {0}", keyvalue);
            #endregion
            IGlobalConfiguration theGlobalConfiguration = null;
            XmlDocument theDoc = null;
            string theXmlKeyPath = "appSettings";
            bool isFormLibraryCacheDayLimitKeyChanged = false;
            bool isFormLibraryCacheSharedKeyChanged = false;
            Dictionary<string, string> theDatastoreKeyHash = null;
            #region Traces
            logger.Debug("About to look for web application {0}", server);
            #endregion
            XmlNode theXmlNode = null;
            SPWebApplication webapp = SharePointClient.GetWebApplication(server);
            #region Traces
            logger.Debug("Got the web application object for URL: {0}", server);
            #endregion
            // Without a web application nothing is loaded or saved and the method returns
            // silently.
            if (webapp != null)
            {
                var webapp_guid = webapp.Id.ToString();
                #region Traces
                logger.Debug("Web application object for URL: {0} was not null.", server);
                #endregion
                theGlobalConfiguration = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(webapp_guid);
                SVConfiguration theSVConfiguration = new SVConfiguration(theGlobalConfiguration);
                // type must not be null; any value other than "global", such as the empty string
                // from UpdateKey, selects the site/list store.
                if (type.ToLower().Equals(GLOBAL))
                {
                    #region Traces
                    logger.Debug("About to load Global keys for web application with URL: {0}", server);
                    #endregion
                    theDoc = theSVConfiguration.LoadZenteVexConfig();
                    #region Traces
                    logger.Debug("Loaded Global keys for web application with URL: {0}.", server);
                    if (logger.IsDebugEnabled)
                        logger.Debug("Global Key XML: {0}", theDoc.OuterXml);
                    #endregion
                }
                else
                {
                    #region Traces
                    logger.Debug("About to load site/list keys for web application with URL: {0}.", server);
                    #endregion
                    theDoc = theSVConfiguration.LoadSharePointConfig(siteguid, webguid, listguid);
                    #region Traces
                    logger.Debug("Loaded site/list keys for web application with URL: {0}.", server);
                    if (logger.IsDebugEnabled)
                        logger.Debug("Site/List Key XML: {0}", theDoc.OuterXml);
                    #endregion
                }
                #region Traces
                logger.Debug("About to check for FormLibraryCacheDayLimitKey and FormLibraryCacheSharedKey.");
                #endregion
                // Snapshot of both form cache values before the edit, taken only when keyname is
                // one of them; each found element must carry a value attribute.
                if (string.Compare(keyname, FormLibraryCacheDayLimitKey, true) == 0 || string.Compare(keyname, FormLibraryCacheSharedKey, true) == 0)
                {
                    theDatastoreKeyHash = new Dictionary<string, string>();
                    theXmlNode = theDoc.SelectSingleNode("/configuration/" + theXmlKeyPath + "/add[@key='FormLibraryCacheDayLimit']");
                    if (theXmlNode != null)
                    {
                        theDatastoreKeyHash.Add("configuration" + "_" + theXmlKeyPath + "_" + "key" + "_FormLibraryCacheDayLimit", theXmlNode.Attributes["value"].Value);
                        #region Traces
                        logger.Debug("FormLibraryCacheDayLimitKey was found and added to theKeyTable.");
                        #endregion
                    }
                    theXmlNode = theDoc.SelectSingleNode("/configuration/" + theXmlKeyPath + "/add[@key='FormLibraryCacheShared']");
                    if (theXmlNode != null)
                    {
                        theDatastoreKeyHash.Add("configuration" + "_" + theXmlKeyPath + "_" + "key" + "_FormLibraryCacheShared", theXmlNode.Attributes["value"].Value);
                        #region Traces
                        logger.Debug("FormLibraryCacheSharedKey was found and added to theKeyTable.");
                        #endregion
                    }
                }
                #region Traces
                logger.Debug("Processed FormLibraryCacheDayLimitKey and FormLibraryCacheSharedKey if existed.");
                #endregion
                // Removing the old element and appending a new one moves the key to the end of
                // appSettings. keyname is spliced into the XPath.
                string theXpath = "/configuration/appSettings/add[@key='" + keyname + "']";
                XmlNode xNode = theDoc.SelectSingleNode(theXpath);
                if (xNode != null)
                {
                    XmlNode node = xNode.ParentNode;
                    node.RemoveChild(xNode);
                }
                // The relative path finds configuration/appSettings from the document node, and
                // the document must contain it.
                XmlNode rootNode = theDoc.SelectSingleNode("configuration/appSettings");
                // keyvalue is stored as given, untrimmed, while the comparisons below trim it.
                XmlElement theNode = theDoc.CreateElement("add");
                theNode.SetAttribute("key", keyname);
                theNode.SetAttribute("value", keyvalue);
                rootNode.AppendChild(theNode);
                #region Traces
                logger.Debug("About to check if FormLibraryCacheDayLimitKey or/and FormLibraryCacheSharedKey was changed or added or removed.");
                #endregion
                // Compares the values after the edit with the snapshot. Example: a day limit going
                // from "7" to "14" sets its flag, and adding the key where it was absent also sets
                // it, while "-1" to "-3" does not.
                if (string.Compare(keyname, FormLibraryCacheDayLimitKey, true) == 0 || string.Compare(keyname, FormLibraryCacheSharedKey, true) == 0)
                {
                    theXmlNode = theDoc.SelectSingleNode("/configuration/" + theXmlKeyPath + "/add[@key='FormLibraryCacheDayLimit']");
                    if (theXmlNode != null)
                    {
                        XmlAttribute theAttribute = theXmlNode.Attributes["value"];
                        if (theAttribute != null)
                        {
                            string valToChk = theAttribute.Value.ToString().Trim();
                            if (theDatastoreKeyHash.ContainsKey("configuration" + "_" + theXmlKeyPath + "_" + "key" + "_FormLibraryCacheDayLimit"))
                            {
                                object val = theDatastoreKeyHash["configuration" + "_" + theXmlKeyPath + "_" + "key" + "_FormLibraryCacheDayLimit"];
                                if (val != null)
                                {
                                    // Any two negative day limits are treated as equal; a value
                                    // that is not an integer throws out of the method.
                                    if (Convert.ToInt32(valToChk) < 0 && Convert.ToInt32(val) < 0)
                                        isFormLibraryCacheDayLimitKeyChanged = false;
                                    else if (string.Compare(val.ToString().Trim(), valToChk, StringComparison.InvariantCultureIgnoreCase) != 0)
                                    {
                                        theDatastoreKeyHash["configuration" + "_" + theXmlKeyPath + "_" + "key" + "_FormLibraryCacheDayLimit"] = valToChk;
                                        isFormLibraryCacheDayLimitKeyChanged = true;
                                    }
                                }
                            }
                            else
                            {
                                theDatastoreKeyHash.Add("configuration" + "_" + theXmlKeyPath + "_" + "key" + "_FormLibraryCacheDayLimit", valToChk);
                                isFormLibraryCacheDayLimitKeyChanged = true;
                            }
                        }
                    }
                    else
                    {
                        // A day limit present before the edit but absent after it counts as a
                        // change.
                        if (theDatastoreKeyHash.ContainsKey("configuration" + "_" + theXmlKeyPath + "_" + "key" + "_FormLibraryCacheDayLimit"))
                        {
                            theDatastoreKeyHash.Remove("configuration" + "_" + theXmlKeyPath + "_" + "key" + "_FormLibraryCacheDayLimit");
                            isFormLibraryCacheDayLimitKeyChanged = true;
                        }
                    }
                    theXmlNode = theDoc.SelectSingleNode("/configuration/" + theXmlKeyPath + "/add[@key='FormLibraryCacheShared']");
                    // Shared key values compare as trimmed strings ignoring case; there is no
                    // numeric rule.
                    if (theXmlNode != null)
                    {
                        XmlAttribute theAttribute = theXmlNode.Attributes["value"];
                        if (theAttribute != null)
                        {
                            string valToChk = theAttribute.Value.ToString().Trim();
                            if (theDatastoreKeyHash.ContainsKey("configuration" + "_" + theXmlKeyPath + "_" + "key" + "_FormLibraryCacheShared"))
                            {
                                object val = theDatastoreKeyHash["configuration" + "_" + theXmlKeyPath + "_" + "key" + "_FormLibraryCacheShared"];
                                if (val != null)
                                    if (string.Compare(val.ToString().Trim(), valToChk, StringComparison.InvariantCultureIgnoreCase) != 0)
                                    {
                                        theDatastoreKeyHash["configuration" + "_" + theXmlKeyPath + "_" + "key" + "_FormLibraryCacheShared"] = valToChk;
                                        isFormLibraryCacheSharedKeyChanged = true;
                                    }
                            }
                            else
                            {
                                theDatastoreKeyHash.Add("configuration" + "_" + theXmlKeyPath + "_" + "key" + "_FormLibraryCacheShared", valToChk);
                                isFormLibraryCacheSharedKeyChanged = true;
                            }
                        }
                    }
                    else
                    {
                        if (theDatastoreKeyHash.ContainsKey("configuration" + "_" + theXmlKeyPath + "_" + "key" + "_FormLibraryCacheShared"))
                        {
                            theDatastoreKeyHash.Remove("configuration" + "_" + theXmlKeyPath + "_" + "key" + "_FormLibraryCacheShared");
                            isFormLibraryCacheSharedKeyChanged = true;
                        }
                    }
                }
                #region Traces
                logger.Debug("Checked if FormLibraryCacheDayLimitKey or/and FormLibraryCacheSharedKey was changed or added or removed.");
                logger.Debug("FormLibraryCacheDayLimitKey changed: {0}", isFormLibraryCacheDayLimitKeyChanged);
                logger.Debug("FormLibraryCacheSharedKey changed: {0}", isFormLibraryCacheSharedKeyChanged);
                logger.Debug("About to update the keys.");
                #endregion
                // The configuration is saved before any deleteformcache run.
                if (type.ToLower().Equals(GLOBAL))
                {
                    #region Traces
                    logger.Debug("About to update the GLOBAL keys.");
                    #endregion
                    theSVConfiguration.UpdateZenteVexConfig(theDoc);
                    #region Traces
                    logger.Debug("Updated the GLOBAL keys.");
                    #endregion
                    if (string.Compare(keyname, FormLibraryCacheDayLimitKey, true) == 0 || string.Compare(keyname, FormLibraryCacheSharedKey, true) == 0)
                    {
                        // Only one run: a shared key change wins, and the day limit run happens
                        // only when the shared key is unchanged.
                        if (isFormLibraryCacheSharedKeyChanged)
                        {
                            #region Traces
                            logger.Debug("FormLibraryCacheSharedKey changed, About to execute Delete Form Cache command.");
                            #endregion
                            // Values are URL-encoded because the argument string is later split on
                            // spaces; "%" becomes "%25".
                            StringBuilder theStringBuilder = new StringBuilder();
                            theStringBuilder.Append("-url");
                            theStringBuilder.Append(" " + HttpUtility.UrlEncode(server));
                            theStringBuilder.Append(" -list");
                            theStringBuilder.Append(" " + HttpUtility.UrlEncode("%"));
                            theStringBuilder.Append(" -scope");
                            theStringBuilder.Append(" global");
                            theStringBuilder.Append(" -keyname");
                            theStringBuilder.Append(" " + HttpUtility.UrlEncode(FormLibraryCacheSharedKey));
                            theStringBuilder.Append(" -username");
                            theStringBuilder.Append(" " + HttpUtility.UrlEncode(@"%"));
                            #region Traces
                            if (logger.IsDebugEnabled)
                                logger.Debug("Arguments: {0}", theStringBuilder.ToString());
                            #endregion
                            IOperation theIOperation = OperationImplFactory.GetOperation("deleteformcache", server, theStringBuilder.ToString().Split(new char[] { ' ' }));
                            theIOperation.Execute();
                            #region Traces
                            logger.Debug("Executed Delete Form Cache command.");
                            #endregion
                        }
                        if (!isFormLibraryCacheSharedKeyChanged)
                        {
                            if (isFormLibraryCacheDayLimitKeyChanged)
                            {
                                #region Traces
                                logger.Debug("FormLibraryCacheDayLimitKey changed, About to Delete Form Cache command.");
                                #endregion
                                StringBuilder theStringBuilder = new StringBuilder();
                                theStringBuilder.Append("-url");
                                theStringBuilder.Append(" " + HttpUtility.UrlEncode(server));
                                theStringBuilder.Append(" -list");
                                theStringBuilder.Append(" " + HttpUtility.UrlEncode("%"));
                                theStringBuilder.Append(" -scope");
                                theStringBuilder.Append(" global");
                                theStringBuilder.Append(" -keyname");
                                theStringBuilder.Append(" " + HttpUtility.UrlEncode(FormLibraryCacheDayLimitKey));
                                theStringBuilder.Append(" -username");
                                theStringBuilder.Append(" " + HttpUtility.UrlEncode(@"%"));
                                #region Traces
                                if (logger.IsDebugEnabled)
                                    logger.Debug("Arguments: {0}", theStringBuilder.ToString());
                                #endregion
                                IOperation theIOperation = OperationImplFactory.GetOperation("deleteformcache", server, theStringBuilder.ToString().Split(new char[] { ' ' }));
                                theIOperation.Execute();
                                #region Traces
                                logger.Debug("Executed Delete Form Cache command.");
                                #endregion
                            }
                        }
                    }
                }
                else
                {
                    #region Traces
                    logger.Debug("About to update the site/list keys.");
                    #endregion
                    // Saves the edited document for this site, web and list, the same GUIDs that
                    // chose which document was loaded.
                    theSVConfiguration.UpdateSharePointConfig(theDoc, siteguid, webguid, listguid);
                    #region Traces
                    logger.Debug("Updated the site/list keys.");
                    #endregion
                    if (string.Compare(keyname, FormLibraryCacheDayLimitKey, true) == 0 || string.Compare(keyname, FormLibraryCacheSharedKey, true) == 0)
                    {
                        // Scope is "site" for a whole-web listguid (ALL in any case) and "list"
                        // otherwise.
                        var theFormCacheScope = String.Compare(listguid.ToLower(), ALL, StringComparison.InvariantCultureIgnoreCase) == 0 ? SITE : LIST;
                        if (isFormLibraryCacheSharedKeyChanged)
                        {
                            #region Traces
                            logger.Debug("FormLibraryCacheSharedKey changed, About to run Delete Form Cache command.");
                            #endregion
                            StringBuilder theStringBuilder = new StringBuilder();
                            // Site/list form of the arguments, naming the site, web and list GUIDs
                            // and that scope.
                            theStringBuilder.Append("-site");
                            theStringBuilder.Append(" " + HttpUtility.UrlEncode(siteguid));
                            theStringBuilder.Append(" -web");
                            theStringBuilder.Append(" " + HttpUtility.UrlEncode(webguid));
                            theStringBuilder.Append(" -list");
                            theStringBuilder.Append(" " + HttpUtility.UrlEncode(listguid));
                            theStringBuilder.Append(" -scope");
                            theStringBuilder.Append(" " + HttpUtility.UrlEncode(theFormCacheScope));
                            theStringBuilder.Append(" -keyname");
                            theStringBuilder.Append(" " + HttpUtility.UrlEncode(FormLibraryCacheSharedKey));
                            theStringBuilder.Append(" -username");
                            theStringBuilder.Append(" " + HttpUtility.UrlEncode(@"%"));
                            #region Traces
                            if (logger.IsDebugEnabled)
                                logger.Debug("Arguments: {0}", theStringBuilder.ToString());
                            #endregion
                            IOperation theIOperation = OperationImplFactory.GetOperation("deleteformcache", server, theStringBuilder.ToString().Split(new char[] { ' ' }));
                            theIOperation.Execute();
                            #region Traces
                            logger.Debug("Executed Delete Form Cache command.");
                            #endregion
                        }
                        // Reached only when the shared key is unchanged; the day limit flag alone
                        // then decides.
                        if (!isFormLibraryCacheSharedKeyChanged)
                        {
                            if (isFormLibraryCacheDayLimitKeyChanged)
                            {
                                #region Traces
                                logger.Debug("FormLibraryCacheDayLimitKey changed, About to Delete Form Cache command.");
                                #endregion
                                StringBuilder theStringBuilder = new StringBuilder();
                                theStringBuilder.Append("-site");
                                theStringBuilder.Append(" " + HttpUtility.UrlEncode(siteguid));
                                theStringBuilder.Append(" -web");
                                theStringBuilder.Append(" " + HttpUtility.UrlEncode(webguid));
                                theStringBuilder.Append(" -list");
                                theStringBuilder.Append(" " + HttpUtility.UrlEncode(listguid));
                                theStringBuilder.Append(" -scope");
                                theStringBuilder.Append(" " + HttpUtility.UrlEncode(theFormCacheScope));
                                theStringBuilder.Append(" -keyname");
                                theStringBuilder.Append(" " + HttpUtility.UrlEncode(FormLibraryCacheDayLimitKey));
                                theStringBuilder.Append(" -username");
                                theStringBuilder.Append(" " + HttpUtility.UrlEncode(@"%"));
                                #region Traces
                                if (logger.IsDebugEnabled)
                                    logger.Debug("Arguments: {0}", theStringBuilder.ToString());
                                #endregion
                                IOperation theIOperation = OperationImplFactory.GetOperation("deleteformcache", server, theStringBuilder.ToString().Split(new char[] { ' ' }));
                                theIOperation.Execute();
                                #region Traces
                                logger.Debug("Executed Delete Form Cache command.");
                                #endregion
                            }
                        }
                    }
                }
                #region Traces
                logger.Debug("Keys updated.");
                #endregion
            }
            else
            {
                #region Traces
                logger.Debug("Web application object for URL: {0} was null.", server);
                #endregion
            }
            #region Traces
            trace_logger.Exiting();
            #endregion
        }
        #endregion AddOrUpdateKey
    }
}

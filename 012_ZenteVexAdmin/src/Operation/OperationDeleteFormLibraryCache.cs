/*
 * Deletes cached form rows from the SVSPListItem table for one of four scopes: a web application,
 * a site collection, a web and all its subwebs, or a single list, optionally limited to one
 * creator. A constructor normalizes the arguments: empty user, list or key values become "%",
 * meaning "no filter", and GUID strings that fail to parse become Guid.Empty. It then loads the
 * configuration. Execute fills in any missing GUIDs from SharePoint using the stored URL, then
 * either deletes every row in the scope or, for a named configuration key, uses GetCacheData to
 * collect the lists whose setting still equals the default and deletes only theirs. Both helpers
 * build their WHERE clause from comma-separated lists of quoted GUIDs. The resulting count, or -1
 * when no delete ran and -2 when it failed, drives the closing console report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Collections;
using System.Reflection;
using System.Data.SqlClient;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using ZenteVex.SVCore;
using ZenteVex.Core;
using ZenteVex.SharePoint.Impl;
using ZenteVex.WorkFlow;

namespace ZenteVex.Admin.Operation
{
    /// <summary>
    /// The constructors only record and normalize their arguments and load configuration; all
    /// SharePoint and database work happens in Execute, which reads the fields they set.
    /// </summary>
    public class OperationDeleteFormLibraryCache : OperationCommon, IOperation
    {
        #region init_vars
        /// <summary>
        /// The three static loggers share the class name and differ only by prefix, so trace and
        /// timer output can be routed apart from the debug messages written through logger.
        /// </summary>
        private static SVLogger logger = ZenteVex.SVCore.SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = ZenteVex.SVCore.SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = ZenteVex.SVCore.SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Execute switches on the lowercased scope against these four values; any other value,
        /// including a typo, falls into the global branch through its default label.
        /// </summary>
        private const string GLOBAL_SCOPE = "global";
        private const string SITECOLLECTION_SCOPE = "sitecollection";
        private const string SITE_SCOPE = "site";
        private const string LIST_SCOPE = "list";
        private const string ALL_STRING = "All";
        /// <summary>
        /// These are the only two keys the key-specific cleanup understands; the constructors map
        /// any other key except "%" onto the day-limit key.
        /// </summary>
        const string FORMLIBRARYCACHEDAYLIMITKEY = "FormLibraryCacheDayLimit";
        const string FORMLIBRARYCACHESHAREDKEY = "FormLibraryCacheShared";
        /// <summary>
        /// These fallbacks are passed to configuration lookups so that a key with no stored value
        /// still yields a comparable default string.
        /// </summary>
        const string CACHEDAYLIMITDEFAULT = "-1";
        const string CACHESHAREDDEFAULT = "false";
        /// <summary>
        /// "%" is a sentinel compared in C# to decide whether a filter applies; the helpers never
        /// put it into the SQL text.
        /// </summary>
        const string SELECT_ALL = "%";

        /// <summary>
        /// The stored context serves both to obtain theConfiguration and, in the two helpers, to
        /// open database context wrappers.
        /// </summary>
        private SVConfigurationContext configurationContext = null;
        private IConfiguration theConfiguration = null;

        private string scope = null;

        /// <summary>
        /// Holds the raw URL-or-GUID argument so that Execute can resolve missing GUIDs through
        /// GetSiteWebPair when parsing gave Guid.Empty.
        /// </summary>
        private string webURL = null;
        private string listName = null;
        private string userName = null;
        private string keyName = null;
        /// <summary>
        /// Guid.Empty in any of these means the value was not supplied or did not parse; Execute
        /// replaces it with the ID read from SharePoint where its scope needs one.
        /// </summary>
        private Guid theWebAppGUID = Guid.Empty;
        private Guid theSiteGUID = Guid.Empty;
        private Guid theWebGUID = Guid.Empty;
        private Guid theListGUID = Guid.Empty;

        /// <summary>
        /// theSite, theWeb and theList are only assigned inside Execute from SiteWebPair objects
        /// that each branch disposes before it ends.
        /// </summary>
        private SPSite theSite = null;

        private SPWeb theWeb = null;
        private SPList theList = null;

        /// <summary>
        /// Governs only the console messages; debug logging happens regardless of this flag.
        /// </summary>
        private bool verbose = false;
        #endregion

        #region methods
        //Method to initialize configuration context
        private void InitializeConfigurationContext()
        {
            trace_logger.Entering();

            // Resolves the factory by interface type and asks it for configuration bound to the
            // stored context, which is why both constructors assign configurationContext before
            // calling this method.
            IConfigurationFactory configurationFactory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
            theConfiguration = configurationFactory.GetConfiguration(this.configurationContext);

            trace_logger.Exiting();
        }

        private Guid ReturnValidGUID(string theValue)
        {
            trace_logger.Entering();

            Guid returnValue = Guid.Empty;
            try
            {
                returnValue = new Guid(theValue);
            }
            catch
            {
            }
            trace_logger.Exiting();
            return returnValue;
        }
        #endregion

        #region ctors
        //Ctor doing global cleanup        
        public OperationDeleteFormLibraryCache(SVConfigurationContext theConfigurationContext, 
            string theWebURLOrGUID, string theList, string theScope, string theKeyName, string theUserName, bool theVerbose)
        {
            trace_logger.Entering();

            logger.Debug("Inside Constructor for global changes.");
            logger.Debug("WebAppURLorGUID - {0}", theWebURLOrGUID);
            logger.Debug("Listname - {0}", theList);
            logger.Debug("Scope - {0}", theScope);
            logger.Debug("Keyname - {0}", theKeyName);
            logger.Debug("Username - {0}", theUserName);

            // The first argument may be a web application GUID or a URL; webURL keeps the raw
            // string either way, and only the parse result decides whether Execute looks it up.
            this.configurationContext = theConfigurationContext;            
            // An empty user becomes "%", so DeleteFormCache adds no CreatedBy filter and removes
            // rows from every user.
            this.userName = string.IsNullOrEmpty(theUserName) ? SELECT_ALL : theUserName;
            // listName keeps the raw text, so in list scope a value that is not a GUID is used as
            // a list title lookup.
            this.listName = !string.IsNullOrEmpty(theList) ? theList : SELECT_ALL;
            this.webURL = theWebURLOrGUID;
            
            this.theWebAppGUID = ReturnValidGUID(theWebURLOrGUID);
            // Site and web GUIDs are not taken from this constructor's arguments, so they start
            // empty and are only resolved in the site-collection, site and list branches.
            this.theSiteGUID = Guid.Empty;
            this.theWebGUID = Guid.Empty;
            this.theListGUID = ReturnValidGUID(theList);

            this.verbose = theVerbose;
            // An empty scope means global; otherwise the value is lowercased so, for example,
            // "List" matches LIST_SCOPE in Execute's switch.
            if (string.IsNullOrEmpty(theScope))
            {
                this.scope = GLOBAL_SCOPE;
            }
            else
            {
                this.scope = theScope.ToLower();
            }

            // Key normalization: an empty key becomes "%". A key equal to "FormLibraryCacheShared"
            // in any case becomes that constant, and any other value, including "cacheshared",
            // becomes FormLibraryCacheDayLimit.
            if (string.IsNullOrEmpty(theKeyName))
            {
                theKeyName = SELECT_ALL;
            }
            if (string.Compare(theKeyName, SELECT_ALL, StringComparison.InvariantCultureIgnoreCase) != 0)
            {
                this.keyName = string.Compare(theKeyName, FORMLIBRARYCACHESHAREDKEY, StringComparison.InvariantCultureIgnoreCase) == 0 ? FORMLIBRARYCACHESHAREDKEY : FORMLIBRARYCACHEDAYLIMITKEY;
            }
            else
            {
                this.keyName = theKeyName;
            }
            // Runs last so that the configuration is built from the context already stored above.
            InitializeConfigurationContext();

            trace_logger.Exiting();
        }

        //Ctor doing cleanup from site collection, site and list level.                
        public OperationDeleteFormLibraryCache(SVConfigurationContext theConfigurationContext, string theSiteURLOrGUID,
            string theWebGUID, string theListGUID, string theScope, string theKeyName, string theUserName, bool theVerbose)
        {
            trace_logger.Entering();

            logger.Debug("Inside Constructor for global changes.");
            logger.Debug("WebGUID - {0}", theWebGUID);
            logger.Debug("SiteURLOrGUID - {0}", theSiteURLOrGUID);
            logger.Debug("ListGUID - {0}", theListGUID);
            logger.Debug("Scope - {0}", theScope);
            logger.Debug("Keyname - {0}", theKeyName);
            logger.Debug("Username - {0}", theUserName);

            this.configurationContext = theConfigurationContext;            
            // This constructor takes GUIDs for site collection, web and list. A raw web argument
            // that is not a GUID goes into webURL; otherwise the site argument does, so the URL
            // lookups can use it when the GUIDs fail to parse.
            this.userName = string.IsNullOrEmpty(theUserName) ? SELECT_ALL : theUserName;
            // As in the first constructor, a list argument that is not a GUID stays in listName
            // and is looked up by title in list scope.
            this.listName = !string.IsNullOrEmpty(theListGUID) ? theListGUID : SELECT_ALL;
            this.webURL = (!string.IsNullOrEmpty(theWebGUID) && ReturnValidGUID(theWebGUID) == Guid.Empty) ? theWebGUID : theSiteURLOrGUID;
            
            // Each argument is parsed independently. For example, a site URL with a valid web GUID
            // gives theSiteGUID = Guid.Empty, a set theWebGUID and webURL equal to the site URL.
            this.theWebGUID = ReturnValidGUID(theWebGUID);
            this.theSiteGUID = ReturnValidGUID(theSiteURLOrGUID);
            this.theListGUID = ReturnValidGUID(theListGUID);

            this.verbose = theVerbose;
            if (string.IsNullOrEmpty(theScope))
            {
                this.scope = GLOBAL_SCOPE;
            }
            else
            {
                this.scope = theScope.ToLower();
            }

            // Same key mapping as the first constructor: an empty key means "%", and any key other
            // than the shared-cache key is treated as the day-limit key.
            if (string.IsNullOrEmpty(theKeyName))
            {
                theKeyName = SELECT_ALL;
            }

            if (string.Compare(theKeyName, SELECT_ALL, true) != 0)
            {
                this.keyName = string.Compare(theKeyName, FORMLIBRARYCACHESHAREDKEY, StringComparison.InvariantCultureIgnoreCase) == 0 ? FORMLIBRARYCACHESHAREDKEY : FORMLIBRARYCACHEDAYLIMITKEY;
            }
            else
            {
                this.keyName = theKeyName;
            }
            InitializeConfigurationContext();

            trace_logger.Exiting();
        }
        #endregion

        #region helper_methods
        /// <summary>
        /// Builds a DELETE on SVSPListItem with up to five filters. Each GUID argument is either
        /// "%" to skip it or a ready-made list of single-quoted GUIDs that is lowercased and placed
        /// inside IN (...). The user name goes in as a parameter. Returns the deleted row count, -2
        /// after a rolled-back failure, and -1 only if the count was never assigned.
        /// </summary>
        private int DeleteFormCache(string theWebAppGUID, string theSiteCollectionGUID, string theWebGUID, string theListGUID, string theUserName) 
        {
            trace_logger.Entering();

            int returnValue = -1;
            string deleteCommandText = "Delete From SVSPListItem ";
            string whereClause = string.Empty;
            ContextWrapper cw = null;
            WFContext WFC = null;
            bool filterByUser = false;

            // Every GUID clause ends in "and"; the list clause also has a trailing space, which
            // the Trim below removes.
            if (string.Compare(theWebAppGUID, SELECT_ALL, StringComparison.InvariantCultureIgnoreCase) != 0)
            {
                whereClause = whereClause + " (Lower(WebAppGUID) IN (" + theWebAppGUID.ToLower() + ")) and";
            }
            if (string.Compare(theSiteCollectionGUID, SELECT_ALL, StringComparison.InvariantCultureIgnoreCase) != 0)
            {
                whereClause = whereClause + " ( Lower(SiteGUID) IN (" + theSiteCollectionGUID.ToLower() + ")) and";
            }
            if (string.Compare(theWebGUID, SELECT_ALL, StringComparison.InvariantCultureIgnoreCase) != 0)
            {
                whereClause = whereClause + " ( Lower(WebGUID) IN (" + theWebGUID.ToLower() + ")) and";
            }
            if (string.Compare(theListGUID, SELECT_ALL, StringComparison.InvariantCultureIgnoreCase) != 0)
            {
                whereClause = whereClause + " ( Lower(ListID) IN (" + theListGUID.ToLower() + ")) and ";
            }
            if (string.Compare(theUserName, SELECT_ALL, StringComparison.InvariantCultureIgnoreCase) != 0)
            {
                whereClause = whereClause + " (Lower(CreatedBy) = @CreatedBy)";
                filterByUser = true;
            }

            // Removes the dangling connective. For a web-application-only filter,
            // "(Lower(WebAppGUID) IN ('x')) and" becomes "(Lower(WebAppGUID) IN ('x')) ". When the
            // user filter is present the clause ends with ")" and nothing is cut.
            whereClause = whereClause.Trim();
            if (whereClause.EndsWith("and"))
            {
                whereClause = whereClause.Substring(0, whereClause.LastIndexOf("and"));
            }

            // With every argument "%", no WHERE is added and the statement covers the whole table;
            // every call from Execute supplies at least one GUID filter.
            if (whereClause.Length > 0)
            {
                deleteCommandText = deleteCommandText + " Where " + whereClause;
            }

            logger.Debug("Query to delete items in SVSPListItem - {0}.", deleteCommandText);
            // The wrapper is disposed in the finally block. A failure in GetContext is not caught
            // here and propagates to Execute.
            cw = SVUtility.GetContextWrapper(configurationContext);
            try
            {
                WFC = cw.GetContext();
                // The delete runs inside a transaction, so a failure midway leaves the table
                // unchanged after the rollback below.
                WFC.beginTransaction();

                try
                {
                    // The command must be given the open transaction because SqlClient rejects
                    // commands on a connection with a pending local transaction unless they are
                    // enlisted in it.
                    SqlCommand cmd = new SqlCommand(deleteCommandText, WFC.getConn(), WFC.getTransaction());
                    cmd.CommandType = CommandType.Text;
                    if (filterByUser)
                    {
                        // The value is lowercased to match Lower(CreatedBy) in the clause, giving
                        // a case-insensitive match on the creator.
                        cmd.Parameters.AddWithValue("@CreatedBy", theUserName.ToLower());
                    }
                    returnValue = cmd.ExecuteNonQuery();

                    logger.Debug("No. of items deleted from SVSPListItem - {0}", returnValue);
                    WFC.commitTransaction();
                }
                catch (Exception ex)
                {
                    // A failed delete is logged, rolled back and reported as -2, which Execute
                    // turns into the "verify parameters" message.
                    logger.Debug("Exception occured : {0}", ex);
                    if (verbose)
                    {
                        Console.WriteLine("Exception thrown: {0}", ex.ToString());
                    }
                    WFC.rollBackTransaction();
                    returnValue = -2;
                }
            }
            finally
            {
                if (cw != null) cw.Dispose();
            }

            trace_logger.Exiting();

            return returnValue;
        }

        /// <summary>
        /// Builds the same GUID filters as DeleteFormCache, without a user filter, and inserts
        /// theSelectClause verbatim after "Select", for example "Distinct WebGUID, ListID". Returns
        /// the filled table, or null when the query fails. It opens no transaction because it only
        /// reads.
        /// </summary>
        private DataTable GetCacheData(string theWebAppGUID, string theSiteGUID, string theWebGUID, string theListGUID, string theSelectClause)
        {
            trace_logger.Entering();

            DataTable returnValue = null;

            string queryToExecute = "Select " + theSelectClause + " From SVSPListItem ";
            string whereClause = string.Empty;
            ContextWrapper cw = null;
            WFContext WFC = null;

            if (string.Compare(theWebAppGUID, SELECT_ALL, StringComparison.InvariantCultureIgnoreCase) != 0)
            {
                whereClause = whereClause + " (Lower(WebAppGUID) IN (" + theWebAppGUID.ToLower() + ")) and";
            }
            if (string.Compare(theSiteGUID, SELECT_ALL, StringComparison.InvariantCultureIgnoreCase) != 0)
            {
                whereClause = whereClause + " ( Lower(SiteGUID) IN (" + theSiteGUID.ToLower() + ")) and";
            }
            if (string.Compare(theWebGUID, SELECT_ALL, StringComparison.InvariantCultureIgnoreCase) != 0)
            {
                whereClause = whereClause + " ( Lower(WebGUID) IN (" + theWebGUID.ToLower() + ")) and";
            }
            if (string.Compare(theListGUID, SELECT_ALL, StringComparison.InvariantCultureIgnoreCase) != 0)
            {
                // Unlike the other clauses, the list clause has no trailing "and", so when it is
                // present the strip step below leaves the clause intact.
                whereClause = whereClause + " ( Lower(ListID) IN (" + theListGUID.ToLower() + ")) ";
            }

            whereClause = whereClause.Trim();
            if (whereClause.EndsWith("and"))
            {
                whereClause = whereClause.Substring(0, whereClause.LastIndexOf("and"));
            }

            if (whereClause.Length > 0)
            {
                queryToExecute = queryToExecute + " Where " + whereClause;
            }

            logger.Debug("Query to get form cache - {0}.", queryToExecute);
            cw = SVUtility.GetContextWrapper(configurationContext);
            try
            {
                WFC = cw.GetContext();

                try
                {
                    SqlCommand selectcmd = new SqlCommand();
                    selectcmd.CommandText = queryToExecute;
                    selectcmd.CommandType = CommandType.Text;
                    // Only the connection is set; the adapter's Fill opens and closes it as
                    // needed.
                    selectcmd.Connection = WFC.getConn();

                    SqlDataAdapter da = new SqlDataAdapter(selectcmd);
                    DataTable dt = new DataTable();
                    da.Fill(dt);

                    returnValue = dt;
                    logger.Debug("Form Cache Data : {0}.", dt);
                }
                catch (Exception ex)
                {
                    // A failed query returns null, which the callers treat as "no lists to delete
                    // from", so result stays -1.
                    if (verbose)
                    {
                        Console.WriteLine("Exception thrown: {0}", ex.ToString());
                    }
                    logger.Debug("Exception thrown: " + ex.Message);
                    returnValue = null;
                }
            }
            finally
            {
                if (cw != null) cw.Dispose();
            }

            trace_logger.Exiting();

            return returnValue;
        }
        #endregion

        #region Execute
        /// <summary>
        /// Each branch first resolves the GUIDs its filter needs from SharePoint when the
        /// constructor could not parse them. It then deletes every cached row in scope, or, for a
        /// named key, only the rows of lists whose effective setting equals the default. Early
        /// returns for missing input skip the final report.
        /// </summary>
        public void Execute()
        {
            trace_logger.Entering();

            // result starts at -1 so the report prints "No form deleted" when no branch reaches
            // DeleteFormCache. listIDsToDeleteFrom accumulates a list such as "'a','b'" for the IN
            // clause.
            int result = -1;
            string defaultValue = string.Empty;
            string listIDsToDeleteFrom = string.Empty;

            switch (this.scope)
            {
                // The default label shares this branch, so unknown scopes behave as global.
                case GLOBAL_SCOPE:
                default:
                    {
                        logger.Debug("Scope - Global.");

                        // Runs only when the first constructor argument was not a GUID; the stored
                        // string is then treated as a URL and its web application ID is read.
                        if (theWebAppGUID == Guid.Empty)
                        {
                            if (string.IsNullOrEmpty(this.webURL))
                            {
                                logger.Debug("Please enter the web application URL.");
                                if (verbose)
                                {
                                    Console.WriteLine("Please enter the web application URL.");
                                }
                                return;
                            }

                            SiteWebPair curSiteWebPair = SVCoreUtility.GetSiteWebPair(this.webURL);
                            try
                            {
                                this.theWebAppGUID = curSiteWebPair.Site.WebApplication.Id;
                                logger.Debug("Web App GUID: {0} ", this.theWebAppGUID.ToString());
                            }
                            finally
                            {
                                // The pair is needed only to read the ID, so it is disposed right
                                // away.
                                if (curSiteWebPair != null) curSiteWebPair.Dispose();
                            }
                        }

                        // With key "%", every cached row of the web application is deleted,
                        // filtered by user when one was given.
                        if (string.Compare(keyName, SELECT_ALL, StringComparison.InvariantCultureIgnoreCase) == 0)
                        {
                            logger.Debug("Deleting all rows - Keyname is {0}", SELECT_ALL);
                            if (verbose)
                            {
                                Console.WriteLine("Deleting all rows");
                            }

                            // The GUID is wrapped in single quotes to form a one-element IN list.
                            result = DeleteFormCache("'" + this.theWebAppGUID.ToString() + "'", SELECT_ALL, SELECT_ALL, SELECT_ALL, userName);

                            logger.Debug("No. of forms deleted - {0}", result);
                        }
                        else
                        {
                            logger.Debug("Deleting specific rows - Keyname is {0}", keyName);
                            if (verbose)
                            {
                                Console.WriteLine("Deleting specific rows");
                            }

                            // Collects each distinct site, web and list combination cached under
                            // this web application, so each list's setting can be checked.
                            DataTable theDataTable = GetCacheData("'" + this.theWebAppGUID.ToString() + "'", SELECT_ALL, SELECT_ALL, SELECT_ALL, "Distinct SiteGUID, WebGUID, ListID");
                            
                            //Get the default value for the specified key.
                            if (string.Compare(keyName, FORMLIBRARYCACHEDAYLIMITKEY, StringComparison.InvariantCultureIgnoreCase) == 0)
                            {
                                // The default is read without site, web or list IDs, so it is the
                                // value each list's lookup falls back to.
                                defaultValue = theConfiguration.GetValue(FORMLIBRARYCACHEDAYLIMITKEY, CACHEDAYLIMITDEFAULT);
                                logger.Debug("Default value for the key {0} is {1}", keyName, defaultValue);
                            }
                            else if (string.Compare(keyName, FORMLIBRARYCACHESHAREDKEY, StringComparison.InvariantCultureIgnoreCase) == 0)
                            {
                                defaultValue = theConfiguration.GetValue(FORMLIBRARYCACHESHAREDKEY, CACHESHAREDDEFAULT);
                                logger.Debug("Default value for the key {0} is {1}", keyName,defaultValue);
                            }

                            //Now fetch the values for each row in the data table, and based on the default value, add to list of forms to be deleted.
                            if (theDataTable != null)
                            {
                                for (int index = 0; index < theDataTable.Rows.Count; index++)
                                {
                                    DataRow curRow = theDataTable.Rows[index];
                                    string curListID = curRow["ListID"].ToString();
                                    string curWebGUID = curRow["WebGUID"].ToString();
                                    string curSiteGUID = curRow["SiteGUID"].ToString();
                                    // The list-level lookup falls back to defaultValue. A list is
                                    // added when the two match case-insensitively: with a default
                                    // of "30", a list that yields "30" is added and one that
                                    // yields "7" is left alone.
                                    string valueForListID = theConfiguration.GetValue(keyName, defaultValue, new Guid(curSiteGUID), new Guid(curWebGUID), new Guid(curListID));
                                    if (string.Compare(defaultValue, valueForListID, StringComparison.InvariantCultureIgnoreCase) == 0)
                                    {
                                        listIDsToDeleteFrom = listIDsToDeleteFrom + "'" + curListID + "'" + ",";
                                    }
                                }

                                //Remove the last "," from the lists to be deleted.
                                if (listIDsToDeleteFrom.EndsWith(","))
                                {
                                    // Strips the final comma: "'a','b'," becomes "'a','b'".
                                    listIDsToDeleteFrom = listIDsToDeleteFrom.Substring(0, listIDsToDeleteFrom.LastIndexOf(","));
                                }
                            }

                            //Call for delete.
                            if (!string.IsNullOrEmpty(listIDsToDeleteFrom))
                            {
                                logger.Debug("List IDs to delete : {0}", listIDsToDeleteFrom);
                                // Only list IDs are passed because they were already limited to
                                // this web application by the select above.
                                result = DeleteFormCache(SELECT_ALL, SELECT_ALL, SELECT_ALL, listIDsToDeleteFrom.ToLower(), userName);
                            }
                            
                        }
                    }
                    break;
                case SITECOLLECTION_SCOPE:
                    {
                        logger.Debug("Scope - sitecollection");
                        // The site collection ID is resolved from the stored URL only when the
                        // constructor could not parse one; an empty URL ends Execute early.
                        if (theSiteGUID == Guid.Empty)
                        {
                            if (string.IsNullOrEmpty(this.webURL))
                            {
                                if (verbose)
                                {
                                    Console.WriteLine("Please enter the site URL.");
                                }
                                logger.Debug("Site Collection URL blank.");
                                return;
                            }
                            
                            SiteWebPair curSiteWebPair = SVCoreUtility.GetSiteWebPair(this.webURL);
                            try 
                            {
                                this.theSiteGUID = curSiteWebPair.Site.ID;
                                logger.Debug("Site Collection GUID: {0}", this.theSiteGUID);
                            }
                            finally
                            {
                                if (curSiteWebPair != null) curSiteWebPair.Dispose();
                            }
                        }

                        if (string.Compare(keyName, SELECT_ALL, StringComparison.InvariantCultureIgnoreCase) == 0)
                        {
                            // Deletes every cached row of the site collection, filtered by user
                            // when one was given.
                            result = DeleteFormCache(SELECT_ALL, "'" + this.theSiteGUID.ToString() + "'", SELECT_ALL, SELECT_ALL, userName);
                            logger.Debug("No. of forms deleted- {0}", result);
                        }
                    }
                    break;
                case SITE_SCOPE:
                    {
                        logger.Debug("Scope - Site(Web)");
                        // Holds the pair opened in this branch and is disposed in the outer
                        // finally, because theWeb and theSite are used through the configuration
                        // lookups and the subweb walk.
                        SiteWebPair siteScopePair = null;
                        try
                        {
                        // With neither GUID known, the web and site are opened from the URL.
                        if (theWebGUID == Guid.Empty && theSiteGUID == Guid.Empty)
                        {
                            logger.Debug("WebGUID and SiteGUID are empty.");
                            if (string.IsNullOrEmpty(webURL))
                            {
                                if (verbose)
                                {
                                    Console.WriteLine("Please enter the site URL.");
                                }
                                logger.Debug("Site URL blank");
                                return;
                            }

                            SiteWebPair curSiteWebPair = SVCoreUtility.GetSiteWebPair(this.webURL);
                            try
                            {
                                this.theWeb = curSiteWebPair.Web;
                                this.theWebGUID = this.theWeb.ID;
                                this.theSite = curSiteWebPair.Site;
                                this.theSiteGUID = this.theSite.ID;
                                logger.Debug("Site Collection GUID: {0}, Site GUID: {1}", this.theSiteGUID, this.theWebGUID);
                            }
                            finally
                            {
                                // Assigned in finally so the pair is still recorded for disposal
                                // if reading Web or Site throws.
                                siteScopePair = curSiteWebPair;
                            }
                        }

                        // Skipped when the URL path above already set both objects; otherwise the
                        // web is opened from the GUIDs given to the constructor.
                        if (this.theSite == null || this.theWeb == null)
                        {
                            SiteWebPair curSiteWebPair = SVCoreUtility.GetSiteWebPair(this.theSiteGUID, this.theWebGUID);
                            try
                            {
                                this.theWeb = curSiteWebPair.Web;
                                this.theWebGUID = this.theWeb.ID;
                                this.theSite = curSiteWebPair.Site;
                                this.theSiteGUID = this.theSite.ID;                                
                                logger.Debug("Site Collection GUID: {0}, Site GUID: {1}", this.theSiteGUID, this.theWebGUID);
                            }
                            finally
                            {
                                siteScopePair = curSiteWebPair;
                            }                            
                        }

                        //Get the default value for the key
                        if (string.Compare(keyName, FORMLIBRARYCACHEDAYLIMITKEY, StringComparison.InvariantCultureIgnoreCase) == 0)
                        {
                            logger.Debug("Key name is : FormLibraryCacheDayLimit");
                            // The default is read for this site and web with no list, so the
                            // baseline is the web's own setting, and lists are compared against
                            // it.
                            defaultValue = this.theConfiguration.GetValue(FORMLIBRARYCACHEDAYLIMITKEY, CACHEDAYLIMITDEFAULT, this.theSiteGUID.ToString(), this.theWeb.ID.ToString(), null);
                            logger.Debug("Default value for the key 'FormLibraryCacheDayLimit' is " + defaultValue);
                        }
                        else if (string.Compare(keyName, FORMLIBRARYCACHESHAREDKEY, StringComparison.InvariantCultureIgnoreCase) == 0)
                        {
                            logger.Debug("Key name is : FormLibraryCacheShared");
                            defaultValue = theConfiguration.GetValue(FORMLIBRARYCACHESHAREDKEY, CACHESHAREDDEFAULT, this.theSiteGUID.ToString(), this.theWeb.ID.ToString(), null);
                            logger.Debug("Default value for the key 'FormLibraryCacheShared' is " + defaultValue);
                        }
                        
                        //Get WebGUIDs based on current web
                        ArrayList WebsToBeTraversed = ReturnSubWebGUIDs(this.theWeb);

                        if (WebsToBeTraversed != null)
                        {
                            logger.Debug("Branch - WebsToBeTraversed is not null.");
                            string lookupWebGUIDVals = string.Empty;
                            foreach (Object s in WebsToBeTraversed)
                            {
                                // Each ID is quoted and followed by " ,", giving "'a' ,'b' ,"; the
                                // step below trims the last comma, leaving "'a' ,'b' ".
                                lookupWebGUIDVals = lookupWebGUIDVals + "'" + s.ToString() + "' ,";
                            }

                            if (!string.IsNullOrEmpty(lookupWebGUIDVals))
                            {
                                logger.Debug("Branch - Web IDs is not null.");
                                if (lookupWebGUIDVals.EndsWith(","))
                                {
                                    lookupWebGUIDVals = lookupWebGUIDVals.Substring(0, lookupWebGUIDVals.LastIndexOf(","));
                                }
                                // Reads the distinct web and list pairs cached in this site
                                // collection for the collected webs only.
                                DataTable theDataTable = GetCacheData(SELECT_ALL, "'" + this.theSiteGUID.ToString() + "'", lookupWebGUIDVals, SELECT_ALL, "Distinct WebGUID, ListID");
                                if (theDataTable != null)
                                {
                                    logger.Debug("Data table not null. No. of rows- {0}.", theDataTable.Rows.Count);
                                    for (int index = 0; index < theDataTable.Rows.Count; index++)
                                    {
                                        DataRow curRow = theDataTable.Rows[index];
                                        string curListID = curRow["ListID"].ToString();
                                        string curWebGUID = curRow["WebGUID"].ToString();
                                        // Same rule as the global branch: the list's effective
                                        // value is compared with the web-level default, and only
                                        // matching lists are queued.
                                        string valueForListID = theConfiguration.GetValue(keyName, defaultValue, this.theSiteGUID, new Guid(curWebGUID), new Guid(curListID));
                                        if (string.Compare(defaultValue, valueForListID, StringComparison.InvariantCultureIgnoreCase) == 0)
                                        {
                                            listIDsToDeleteFrom = listIDsToDeleteFrom + "'" + curListID + "'" + ",";
                                        }
                                    }

                                    if (listIDsToDeleteFrom.EndsWith(","))
                                    {
                                        logger.Debug("Branch - List IDs to delete cache for is not null.");
                                        listIDsToDeleteFrom = listIDsToDeleteFrom.Substring(0, listIDsToDeleteFrom.LastIndexOf(","));
                                    }
                                }

                                if (!string.IsNullOrEmpty(listIDsToDeleteFrom))
                                {
                                    logger.Debug("List IDs to delete : {0}", listIDsToDeleteFrom);
                                    // The list IDs already come from the chosen site and its
                                    // subwebs, so no further GUID filter is needed.
                                    result = DeleteFormCache(SELECT_ALL, SELECT_ALL, SELECT_ALL, listIDsToDeleteFrom.ToLower(), userName);
                                }
                                else
                                {
                                    logger.Debug("List IDs is null");
                                }
                            }
                        }
                        }
                        finally
                        {
                            if (siteScopePair != null) siteScopePair.Dispose();
                        }
                    }
                    break;
                case LIST_SCOPE:
                    {
                        logger.Debug("Scope - List");
                        // Without a list GUID, both a URL and a list name are required to find the
                        // list; a missing one ends Execute early with a message.
                        if (theListGUID == Guid.Empty)
                        {
                            logger.Debug("List GUID - blank");
                            if (string.IsNullOrEmpty(this.webURL))
                            {
                                if (verbose)
                                {
                                    Console.WriteLine("Please enter the site URL.");
                                }
                                logger.Debug("Site URL blank");
                                return;
                            }
                            if (string.Compare(SELECT_ALL, this.listName, StringComparison.InvariantCultureIgnoreCase) == 0)
                            {
                                if (verbose)
                                {
                                    Console.WriteLine("Please enter the list name.");
                                }
                                logger.Debug("List name blank");
                                return;
                            }

                            logger.Debug("Web URL - {0}", webURL);

                            SiteWebPair curSiteWebPair = SVCoreUtility.GetSiteWebPair(this.webURL);
                            try
                            {
                                this.theWeb = curSiteWebPair.Web;
                                this.theWebGUID = this.theWeb.ID;
                                this.theSite = curSiteWebPair.Site;
                                this.theSiteGUID = this.theSite.ID;
                                logger.Debug("Site Collection GUID- {0}", this.theSiteGUID);
                                logger.Debug("Web GUID- {0}", this.theWebGUID);

                                try
                                {
                                    // Looks the list up by title in the resolved web. A failed
                                    // lookup is caught and logged, which leaves theList null and
                                    // theListGUID empty for the check below.
                                    this.theList = this.theWeb.Lists[this.listName];
                                    this.theListGUID = this.theList.ID;
                                    logger.Debug("List '{0}' found in site '{1}. GUID found- {2}", this.listName, this.webURL, this.theListGUID);
                                }
                                catch (Exception ex)
                                {
                                    logger.Debug("Exception occured: " + ex.Message);
                                }

                                // With no list found, Execute returns without deleting and without
                                // the final report.
                                if (this.theList == null && this.theListGUID == Guid.Empty)
                                {
                                    if (verbose)
                                    {
                                        Console.WriteLine("List not found in the site " + this.webURL);
                                    }
                                    logger.Debug("List '{1}' not found in the site '{0}'.", this.webURL, this.listName);
                                    return;
                                }
                                
                                // The delete runs while the pair is still open and uses the list's
                                // GUID, lowercased and quoted as a one-element IN list.
                                result = DeleteFormCache(SELECT_ALL, SELECT_ALL, SELECT_ALL, "'" + this.theListGUID.ToString().ToLower() + "'", userName);
                                logger.Debug("No. of forms deleted- {0}", result);
                            }
                            finally
                            {
                                if (curSiteWebPair != null) curSiteWebPair.Dispose();
                            }
                            
                        }
                        else //List GUID != blank
                        {
                            logger.Debug("List GUID not null.");
                            // A parsed list GUID is used directly, without opening SharePoint, so
                            // rows are deleted even when no such list exists any more.
                            result = DeleteFormCache(SELECT_ALL, SELECT_ALL, SELECT_ALL, "'" + this.theListGUID.ToString().ToLower() + "'", userName);
                            logger.Debug("No. of forms deleted- {0}", result);
                        }
                    }
                    break;
            }

            // -1 means no delete ran or none was chosen, and -2 means the delete failed and was
            // rolled back. Any other value is the row count, so 0 prints "0 forms deleted".
            switch (result)
            {
                case -1:
                    if (verbose)
                    {
                        Console.WriteLine("No form deleted from Cache.");
                    }
                    break;
                case -2:
                    if (verbose)
                    {
                        Console.WriteLine("An error has occured. Please verify parameters and try again.");
                    }
                    break;
                default:
                    if (verbose)
                    {
                        Console.WriteLine(result + " forms deleted from Cache.");
                    }
                    break;
            }

            trace_logger.Exiting();
        }

        /// <summary>
        /// Walks the web tree depth first in pre-order, adding each parent before its children. A
        /// root with children A and B, where A has child A1, yields [root, A, A1, B]. A null web
        /// yields an empty list. The IDs are stored as boxed Guid values, which the caller turns
        /// into strings.
        /// </summary>
        private ArrayList ReturnSubWebGUIDs(SPWeb theWeb)
        {
            trace_logger.Entering();

            ArrayList returnValue = new ArrayList();

            if (theWeb != null)
            {
                returnValue.Add(theWeb.ID);
                logger.Debug("Current Web URL - " + theWeb.Url + ", and webGUID - " + theWeb.ID);

                foreach (SPWeb subWeb in theWeb.Webs)
                {
                    returnValue.AddRange(ReturnSubWebGUIDs(subWeb));
                }
            }

            trace_logger.Exiting();
            return returnValue;
        }
        #endregion        
    }
}

/*
 * Reads and writes key/value configuration for a SharePoint-hosted product from two stores: a
 * global configuration object, exposed as an XML appSettings document, and an SVConfig database
 * table keyed by site, web and list GUIDs. Load methods rebuild the shared _configXMLDoc in
 * memory, and the single-key getAttribute overloads load it lazily on first use. The four-argument
 * getAttribute walks from the list scope up through parent webs, querying the table at each step.
 * When nothing matches it falls back to the global document, and it caches each outcome with an
 * expiry under a lock. Update methods either rewrite the config file or the farm settings, or
 * replace a scope's table rows inside a transaction.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Data.SqlClient;
using System.Data;
using System.Collections;
using Microsoft.SharePoint;
using System.Threading;

namespace ZenteVex.SVConfig
{
    /// <summary>
    /// Immutable pair of a cached string, possibly null, and the UTC instant after which
    /// getAttribute treats it as stale and removes it.
    /// </summary>
    public class CacheItem
    {
        private String item;
        private DateTime expiry;

        public CacheItem(String theItem, DateTime theExpiry)
        {
            item = theItem;
            expiry = theExpiry;
        }

        public String Item
        {
            get { return item; }
        }

        public DateTime Expiry
        {
            get { return expiry; }
        }
    }

    public class SVConfiguration
    {
        /// <summary>
        /// Shared by every Load and lookup method; each Load call replaces it with a freshly built
        /// document, and a null value triggers a lazy load from the global configuration.
        /// </summary>
        private XmlDocument _configXMLDoc = null;
        private String _sqlstring = null;
        /// <summary>
        /// When null, each database method opens its own connection from _sqlstring; when set, the
        /// methods reuse it together with _sqlTransaction and leave commit and close to whoever
        /// owns it.
        /// </summary>
        private SqlConnection _sqlConnection = null;
        private SqlTransaction _sqlTransaction = null;
        private SVCore.IGlobalConfiguration configuration = null;

        /// <summary>
        /// Static, so one lock serialises cache access across all instances, even though each
        /// instance has its own _cache.
        /// </summary>
        private static Object cacheLock = new Object();
        /// <summary>
        /// Maps the composite string built in the four-argument getAttribute to a CacheItem.
        /// </summary>
        private Hashtable _cache = new Hashtable();
        /// <summary>
        /// How long a cached lookup stays valid, set once in the constructor.
        /// </summary>
        private TimeSpan ttl;

        private static SVCore.SVLogger logger =
           SVCore.SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

        private static SVCore.SVLogger trace_logger =
            SVCore.SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

        private static SVCore.SVLogger timer_logger =
            SVCore.SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Takes the connection string from the global configuration's SqlConnection value.
        /// configuration must be assigned before UpdateTtl runs, because UpdateTtl reads the field
        /// rather than its parameter.
        /// </summary>
        public SVConfiguration(SVCore.IGlobalConfiguration theConfiguration)
        {
            this._sqlstring = theConfiguration.GetValue("SqlConnection");
            this._sqlConnection = null;
            this.configuration = theConfiguration;

            UpdateTtl(theConfiguration);
        }

        /// <summary>
        /// Prefers ConfiguratorValueTTL, then ConfiguratorCacheTTL, then five minutes.
        /// TimeSpan.Parse reads "0.00:05:00" as days.hours:minutes:seconds, so zero days and five
        /// minutes; any value that fails to parse also yields five minutes.
        /// </summary>
        private void UpdateTtl(SVCore.IGlobalConfiguration theConfiguration)
        {
            try
            {
                String timespanVal = configuration.GetValue("ConfiguratorValueTTL", "");
                // An empty value, the default passed above, means the first key is absent.
                if (timespanVal.Length == 0)
                {
                    timespanVal = configuration.GetValue("ConfiguratorCacheTTL", "0.00:05:00");
                }
                ttl = TimeSpan.Parse(timespanVal);
            }
            catch (Exception)
            {
                ttl = new TimeSpan(0, 0, 5, 0);
            }
        }


        public XmlDocument GetXml()
        {
            return this._configXMLDoc;
        }

        /// <summary>
        /// Rebuilds the document as configuration/appSettings with one add element per entry of the
        /// global hashtable, key as written and value via ToString, so a later getAttribute(sKey)
        /// searches these values.
        /// </summary>
        public XmlDocument LoadZenteVexConfig()
        {
            _configXMLDoc = new XmlDocument();

            Hashtable configuration_hash = configuration.GetHashtable();

            XmlElement configurationEle = _configXMLDoc.CreateElement("configuration"); ;
            _configXMLDoc.AppendChild(configurationEle);

            XmlElement appSettingsEle = _configXMLDoc.CreateElement("appSettings"); ;
            configurationEle.AppendChild(appSettingsEle);

            //Populate with the default values
            foreach (String key in configuration_hash.Keys)
            {
                XmlElement templateEle = null;
                templateEle = _configXMLDoc.CreateElement("add");
                templateEle.SetAttribute("key", key);
                templateEle.SetAttribute("value", configuration_hash[key].ToString());
                appSettingsEle.AppendChild(templateEle);
            }
            return _configXMLDoc;
        }



        /// <summary>
        /// Builds the same configuration/appSettings shape as LoadZenteVexConfig, but from the
        /// database rows stored for one server, site and list GUID triple, replacing the shared
        /// document. No rows gives an empty appSettings element.
        /// </summary>
        public XmlDocument LoadSharePointConfig(String serverGuid, String siteGuid, String listGuid)
        {
            _configXMLDoc = new XmlDocument();

            XmlElement configurationEle = _configXMLDoc.CreateElement("configuration"); ;
            _configXMLDoc.AppendChild(configurationEle);

            XmlElement appSettingsEle = _configXMLDoc.CreateElement("appSettings"); ;
            configurationEle.AppendChild(appSettingsEle);

            //getting the overridding configuaration from database
            DataTable dt = querySPConfigSet(serverGuid, siteGuid, listGuid);
            if (dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    XmlElement templateEle = null;
                    templateEle = _configXMLDoc.CreateElement("add");
                    templateEle.SetAttribute("key", (String)dr["ParmName"]);
                    templateEle.SetAttribute("value", (String)dr["ParmValue"]);
                    appSettingsEle.AppendChild(templateEle);
                }
            }
            return _configXMLDoc;
        }

        /// <summary>
        /// Returns every SVConfig row matching the three GUIDs; null GUIDs are sent as empty
        /// strings. The connection is not opened here because SqlDataAdapter.Fill opens a closed
        /// connection and closes it again.
        /// </summary>
        private DataTable querySPConfigSet(String sGuid, String siteGuid, String lGuid)
        {
            DataSet ds;

            SqlCommand sqlCm = null;
            SqlConnection sqlCnn = null;

            String sqlStr = "select * FROM SVConfig WHERE SiteGUID=@SiteGUID AND WebGUID =@WebGUID AND ListGUID=@ListGUID";

            // The query runs under whatever identity the database impersonator supplies, and that
            // identity is dropped when the using block disposes it.
            using (IDisposable impersonator = DoDatabaseImpersonation())
            {
                if (this._sqlConnection == null)
                {
                    sqlCnn = new SqlConnection(this._sqlstring);
                }
                else
                {
                    sqlCnn = _sqlConnection;
                }
                sqlCm = new SqlCommand(sqlStr, sqlCnn);
                sqlCm.Parameters.Add("@SiteGUID", sGuid ?? "");
                sqlCm.Parameters.Add("@WebGUID", siteGuid ?? "");
                sqlCm.Parameters.Add("@ListGUID", lGuid ?? "");
                // Null unless a caller-supplied transaction is in use.
                sqlCm.Transaction = this._sqlTransaction;
                SqlDataAdapter da = new SqlDataAdapter(sqlCm);
                ds = new DataSet();
                da.Fill(ds);
            }
            return ds.Tables[0];
        }

        /// <summary>
        /// Backs up the specified file into a timestamped name.  Returns the name of the backup file.
        /// </summary>
        public static String BackupFile(String theFilename)
        {
            String retval = "";
            // The name comes from DateTime.Now.Ticks, in 100-nanosecond units, and the loop
            // retries until no file with that name exists. For example,
            // "config.xml.638000000000000000.zentevex".
            do
            {
                long tstamp = DateTime.Now.Ticks;
                retval = theFilename + "." + tstamp + ".zentevex";
            }
            while (File.Exists(retval));

            //Create the file.
            File.Copy(theFilename, retval);
            return retval;
        }

        /// <summary>
        /// Takes one of two paths. When the file named by the global configuration exists, it is
        /// backed up with BackupFile and then overwritten, since FileMode.Create truncates it.
        /// Otherwise the XML is sent to the farm-level store for the web application found from
        /// LocalUrl, along with the database credentials read from the same XML.
        /// </summary>
        public void UpdateZenteVexConfig(XmlDocument xmlDoc)
        {
            string filename = this.configuration.GetPath();

            if (File.Exists(filename))
            {
                // The backup name is discarded; the copy is made before the file is truncated, so
                // a failed save still leaves the previous contents on disk in the backup.
                BackupFile(filename);
                using (FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    xmlDoc.Save(fs);
                }
            }
            else
            {
                SVCore.SVConfigurationContext this_context = new SVCore.SVConfigurationContext(this.configuration.GetValue("LocalUrl"));
                string webguid = this_context.WebAppGuid.ToString();

                RaltaFen.DataAccessLayer.WFServerConfiguration wfsc = new RaltaFen.DataAccessLayer.WFServerConfiguration(webguid);

                wfsc.SendZentevexConfig(xmlDoc.OuterXml);

                // Each lookup returns null when the document lacks the key, and that null is
                // passed on as is.
                String username = this.SearchXmlForKey(xmlDoc, "DatabaseImpersonationUsername");
                String password = this.SearchXmlForKey(xmlDoc, "DatabaseImpersonationPassword");
                String domain = this.SearchXmlForKey(xmlDoc, "DatabaseImpersonationDomain");
                String connstr = this.SearchXmlForKey(xmlDoc, "SqlConnection");

                wfsc.SetDBCredentialOnFarm(username, password, domain, connstr);

                // Only this branch invalidates the global configuration; the file branch does not.
                configuration.Invalidate();
            }
        }

        /// <summary>
        /// Replaces all rows for one site, web and list triple: it deletes the existing rows and
        /// then inserts one row per configuration/appSettings/add element, reusing one command
        /// object. With its own connection both steps share one transaction, so a failure part way
        /// rolls back the delete as well and the exception is rethrown.
        /// </summary>
        public void UpdateSharePointConfig(XmlDocument xmlDoc, String sGuid, String siteGuid, String lGuid)
        {
            SqlCommand sqlCm = null;
            SqlConnection sqlCnn = null;

            //Make SCF refresh itself: this is updating the SCF values
            configuration.Invalidate();

            String sqlStr = "delete FROM SVConfig WHERE SiteGUID=@SiteGUID AND WebGUID =@WebGUID AND ListGUID=@ListGUID";

            using (IDisposable impersonator = DoDatabaseImpersonation())
            {

                try
                {
                    if (_sqlConnection == null)
                    {
                        sqlCnn = new SqlConnection(this._sqlstring);
                        sqlCm = new SqlCommand(sqlStr, sqlCnn);
                        sqlCnn.Open();
                        // The transaction is begun on the just-opened connection and attached to
                        // the command; the commit and rollback below reach it through
                        // sqlCm.Transaction.
                        sqlCm.Transaction = sqlCnn.BeginTransaction();
                    }
                    else
                    {
                        sqlCnn = _sqlConnection;
                        sqlCm = new SqlCommand(sqlStr, sqlCnn);
                        sqlCm.Transaction = this._sqlTransaction;
                    }
                    sqlCm.Parameters.Add("@SiteGUID", sGuid ?? "");
                    sqlCm.Parameters.Add("@WebGUID", siteGuid ?? "");
                    sqlCm.Parameters.Add("@ListGUID", lGuid ?? "");
                    sqlCm.ExecuteNonQuery();


                    // Every inserted row is stored with scope 0.
                    int scop = 0;
                    XmlNodeList nodelist = xmlDoc.SelectNodes("configuration/appSettings/add");
                    if ((nodelist.Count > 0) && (nodelist != null))
                    {
                        for (int j = 0; j < nodelist.Count; j++)
                        {
                            XmlAttribute keyattribute = nodelist[j].Attributes["key"];
                            XmlAttribute valueattribute = nodelist[j].Attributes["value"];

                            String sqlstr = "insert into SVConfig (SiteGUID,WebGUID,ListGUID,ParmName,ParmValue,ParmScope)  VALUES(@SiteGUID,@WebGUID,@ListGUID,@ParmName,@ParmValue,@ParmScope)";
                            
                            // The delete's three parameters are still attached, so they are
                            // cleared before the insert's six are added; the same command keeps
                            // its transaction while its text changes.
                            sqlCm.Parameters.Clear();
                            sqlCm.Parameters.Add("@SiteGUID", sGuid ?? "");
                            sqlCm.Parameters.Add("@WebGUID", siteGuid ?? "");
                            sqlCm.Parameters.Add("@ListGUID", lGuid ?? "");
                            sqlCm.Parameters.Add("@ParmName", keyattribute.Value.ToString());
                            sqlCm.Parameters.Add("@ParmValue", valueattribute.Value.ToString());
                            sqlCm.Parameters.Add("@ParmScope", scop);

                            sqlCm.CommandText = sqlstr;
                            sqlCm.ExecuteNonQuery();
                        }
                    }
                    // Only a connection opened here is committed and closed; a caller-supplied one
                    // is left to its owner.
                    if (this._sqlConnection == null)
                    {
                        sqlCm.Transaction.Commit();
                        sqlCnn.Close();
                    }
                }
                catch (Exception e)
                {
                    if (this._sqlConnection == null)
                    {
                        sqlCm.Transaction.Rollback();
                        sqlCnn.Close();
                    }
                    throw e;
                }
            }

        }

        /// <summary>
        /// Returns every add element under the named section, for example appSettings gives
        /// /configuration/appSettings/add, loading the global configuration first if no document is
        /// held. Whichever document was loaded last, global or SharePoint, is the one searched.
        /// </summary>
        public XmlNodeList getZenteVexSectionNodes(String section)
        {

            if (this._configXMLDoc == null)
            {
                //Will probably load twice, as I assume you are calling the getAttribute function after this.
                LoadZenteVexConfig();
            }

            String strxpath = "/configuration/" + section + "/add";
            return _configXMLDoc.SelectNodes(strxpath);
        }

        /// <summary>
        /// Looks a key up in the appSettings section of the held document, loading from the global
        /// configuration only when nothing is held; returns null when the key is absent.
        /// </summary>
        public String getAttribute(String sKey)
        {
            if (this._configXMLDoc == null)
            {
                LoadZenteVexConfig();
            }
            return SearchXmlForKey(_configXMLDoc,sKey);
        }

        public String getAttribute(String section, String sKey)
        {
            if (this._configXMLDoc == null)
            {
                LoadZenteVexConfig();
            }
            return SearchXmlForKey(_configXMLDoc, section, sKey);
        }

        /// <summary>
        /// Resolves a key by scope, narrowest first. With site a, web w1 and list L it queries (a,
        /// w1, L), then (a, w1, All), then (a, parent of w1, All) and so on up the web chain, and
        /// finally the global document. The site GUID never changes during the walk, only the web
        /// GUID does. The result, null included, is cached for ttl.
        /// </summary>
        public String getAttribute(String sKey, String sGuid, String wGuid, String lGuid)
        {
            String retval = null;

            trace_logger.Entering();

            // "All" is the list GUID value used for rows that apply to a whole web; a null or
            // empty list GUID starts the walk at that level.
            String listGuidScope = "All";

            if(lGuid != null) { 
                if(lGuid.Length > 0) {
                    listGuidScope = lGuid;
                }
            }

            // Example: key Timeout, site s, web w, no list gives
            // key=Timeout,site=s,web=w,list=All. It is built before the walk changes wGuid, so the
            // entry is filed under the starting web and the list scope as passed.
            String internal_key = "key=" + sKey + ",site=" + sGuid + ",web=" + wGuid + ",list=" + listGuidScope;

            // The whole lookup, including the database and SharePoint calls, runs inside the lock,
            // so concurrent callers wait for one another.
            lock (cacheLock) {
                bool found = false;
                if (_cache.Contains(internal_key))
                {
                    logger.Info("Cache contained the key.");
                    
                    CacheItem theCacheItem = (CacheItem)_cache[internal_key];
                    DateTime timenow = DateTime.UtcNow;

                    // Valid only while now is strictly before the expiry; both sides are UTC.
                    if(timenow.CompareTo( theCacheItem.Expiry ) < 0) {

                        retval = theCacheItem.Item;
                        if (logger.IsDebugEnabled)
                            logger.Debug("Cached value: {0}", retval);
                        found = true;
                    }
                    else {
                        //Entry has expired...remove it
                        _cache.Remove(internal_key);
                    }
                }
                // Any earlier entry for this key was either returned or removed above, so the Add
                // at the end of this block cannot hit a duplicate key.
                if (!found)
                {            
                    // Without both a site and a web GUID the scope walk is skipped and only the
                    // global document is consulted.
                    if (sGuid != null && wGuid != null && sGuid.Length > 0 && wGuid.Length > 0) 
                    {
                        //Get parent webs
                        System.Collections.ArrayList myOpenSPWebsList = new System.Collections.ArrayList();

                        // new Guid throws FormatException when either string is not a GUID.
                        using (SVCore.SiteWebPair siteWeb = SVCore.SVCoreUtility.GetSiteWebPair(new Guid(sGuid), new Guid(wGuid)))
                        {
                            SPSite site = siteWeb.Site;
                            SPWeb web = siteWeb.Web;

                            SPWeb nextWeb = web;
                            do
                            {
                                // Each pass queries with the current GUID strings, not with
                                // nextWeb itself; nextWeb only drives the climb, and wGuid is
                                // updated below to follow it.
                                if (logger.IsDebugEnabled)
                                    logger.Debug("Considering Web: {0}", nextWeb.Url);

                                //Get the value using this SPWEb
                                retval = fetchAttributeValue(sKey, sGuid, wGuid, listGuidScope);
                                if (retval != null)
                                    break;

                                //Starting from the list, move up toward the Web App
                                if (listGuidScope != "All")
                                {
                                    // A web is tried at most twice: first with the list GUID if
                                    // one is set, then with All; only after the All query misses
                                    // does the walk move to the parent.
                                    listGuidScope = "All";
                                }
                                else
                                {
                                    //switch directly from list scope to site scope
                                    //Get the parent web

                                    //Apparently SPWeb has a parent property
                                    logger.Info("About to get parent SPWeb.");
                                    try
                                    {
                                        // ParentWeb is null at the top web, which ends the loop;
                                        // an access failure is treated the same way.
                                        nextWeb = nextWeb.ParentWeb;
                                    }
                                    catch (UnauthorizedAccessException e)
                                    {
                                        logger.Warn("Exception thrown (continuing): {0}", e.ToString());
                                        nextWeb = null;
                                    }
                                    logger.Info("Got parent SPWeb.");

                                    if (nextWeb != null)
                                    {
                                        // Parent webs opened here are kept so they can be closed
                                        // after the walk.
                                        myOpenSPWebsList.Add(nextWeb);

                                        wGuid = nextWeb.ID.ToString();
                                    }
                                }
                            } while (nextWeb != null);
                        }


                        foreach (Microsoft.SharePoint.SPWeb AWeb in myOpenSPWebsList)
                        {
                            AWeb.Close();
                        }
                    }

                    //We did not get the value from the SPWeb, try the Web App
                    if (retval == null) 
                        retval = getAttribute(sKey);                    

                    // The expiry is fixed at insertion time, now plus ttl.
                    _cache.Add(internal_key, new CacheItem(retval, DateTime.UtcNow.Add(ttl)));
                }
            }

            if (logger.IsDebugEnabled)
                logger.Debug("Return: {0}",retval);

            trace_logger.Exiting();

            return retval;
        }

        /// <summary>
        /// Returns the ParmValue of the first row matching all four values, or null when none
        /// match, which the scope walk reads as a signal to go up a level. Null arguments are sent
        /// as empty strings.
        /// </summary>
        public String fetchAttributeValue(String sKey, String sGuid, String wGuid, String lGuid)
        {
            trace_logger.Entering();

            DataSet ds;
            String keyvalue = "";

            SqlCommand sqlCm = null;
            SqlConnection sqlCnn = null;

            String sqlStr =
                    "select * FROM SVConfig WHERE SiteGUID=@SiteGUID" +
                    " AND WebGUID =@WebGUID" +
                    " AND ListGUID=@ListGUID" +
                    " AND ParmName=@ParmName";

            using (IDisposable impersonator = DoDatabaseImpersonation())
            {
                if (this._sqlConnection == null)
                {
                    sqlCnn = new SqlConnection(this._sqlstring);
                }
                else
                {
                    sqlCnn = _sqlConnection;
                }

                sqlCm = new SqlCommand(sqlStr, sqlCnn);
                sqlCm.Parameters.Add("@SiteGUID", sGuid ?? "");
                sqlCm.Parameters.Add("@WebGUID", wGuid ?? "");
                sqlCm.Parameters.Add("@ListGUID", lGuid ?? "");
                sqlCm.Parameters.Add("@ParmName", sKey ?? "");
                sqlCm.Transaction = this._sqlTransaction;
                SqlDataAdapter da = new SqlDataAdapter(sqlCm);
                ds = new DataSet();
                da.Fill(ds);
                DataTable dt = ds.Tables[0];

                if (dt.Rows.Count > 0)
                {
                    keyvalue = (String)dt.Rows[0]["ParmValue"];
                }
                else
                {
                    //return null so we can backtrack up the heirarchy
                    keyvalue = null;
                }
            }
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Return: {0}", keyvalue);
            }
            trace_logger.Exiting();

            return keyvalue;
        }

        private String SearchXmlForKey(XmlDocument xmldoc, String SearchKey)
        {
            String readValue = "";
            String strxpath = "/configuration/appSettings/add[@key='" + SearchKey + "']"; //For sharepoint scope changes 
            XmlNode tmpNode = xmldoc.SelectSingleNode(strxpath);
            if ((tmpNode != null) && (tmpNode.Attributes["value"] != null))
            {
                readValue = tmpNode.Attributes["value"].Value;
            }
            else
            {
                readValue = null;
            }
            return readValue;
        }

        /// <summary>
        /// Same search as the two-argument overload but under /configuration/section instead of
        /// appSettings.
        /// </summary>
        private String SearchXmlForKey(XmlDocument xmldoc, String section, String SearchKey)
        {
            String readValue = "";
            String strxpath = "/configuration/" + section + "/add[@key='" + SearchKey + "']"; //For sharepoint scope changes 
            XmlNode tmpNode = xmldoc.SelectSingleNode(strxpath);
            if ((tmpNode != null) && (tmpNode.Attributes["value"] != null))
            {
                readValue = tmpNode.Attributes["value"].Value;
            }
            else
            {
                readValue = null;
            }
            return readValue;
        }

        /// <summary>
        /// Returns the disposable impersonation scope that every database method wraps its work in.
        /// </summary>
        private IDisposable DoDatabaseImpersonation()
        {
         return SVCore.SVCoreUtility.GetDatabaseImpersonator(this.configuration);
        }

    }
}

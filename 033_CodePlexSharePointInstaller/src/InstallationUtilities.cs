/*
 * Builds the appSettings XML text for a web application in one of two ways: from global settings
 * rows read from the database, or from an existing config file whose stored password is
 * re-encrypted and whose path keys are rewritten. Both ways then pass the document through
 * MergeConfig, which adds keys missing from the packaged zentevex.config, updates LocalUrl and
 * removes database credential keys, and the result is returned as a string. Separately,
 * CompatibilityDeployer schedules deployment of a solution's language pack with a compatibility
 * range by invoking a non-public SharePoint method through reflection. SiteLoc and WebLoc pair
 * site or web IDs with lists of nullable feature IDs.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Administration.Claims;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using ZenteVex.SVCore;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Configuration;
using System.Xml;

namespace CodePlex.SharePointInstaller
{
    public class MergeZentevexConfigImpl
    {
        /// <summary>
        /// Static, so every instance shares this logger, which is named after the declaring type's
        /// full name.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        ///<summary>
        /// Logger used for logging the main application trace info
        ///</summary>
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// The class keeps no instance state; each method works only from its parameters and the
        /// static loggers.
        /// </summary>
        public MergeZentevexConfigImpl()
        {

        }
        /// <summary>
        /// Builds the settings from the global configuration stored for this web application.
        /// Missing keys are then filled from the packaged zentevex.config.
        /// </summary>
        public string MergeNewZentevexConfig(string strWebAppGUID, string strlocalUrl)
        {

            // The web application GUID is used twice: once to scope the farm interactions object,
            // and once to select which global configuration rows are read.
            trace_logger.Entering();
            // Instantiation of ZenteVex.WFDatabaseConfigurator.SharepointFarmInteractions class

            ZenteVex.WFDatabaseConfigurator.SharepointFarmInteractions oSharepointFarmInteractions = new ZenteVex.WFDatabaseConfigurator.SharepointFarmInteractions(strWebAppGUID);

            //Get the string from FarmProperty
            logger.Info("About to get connection string Farm property.");
            // The database connection string comes from the farm property store, not from any
            // file, so the farm and the database must both be reachable before any merging starts.
            string connectionString = oSharepointFarmInteractions.GetFarmProperty("RaltaFenConnectionString", true);

            logger.Info("Web App GUID:" + strWebAppGUID);
            logger.Info("About to get server global configuration.");

            // Get Global configurations from database server
            ZenteVex.WFDatabaseConfigurator.SQLInteractions oConfiguratorSQLInteractions = new ZenteVex.WFDatabaseConfigurator.SQLInteractions(connectionString);
            // Each row must have Name and Value columns. An empty table gives an empty appSettings
            // section, which MergeConfig then fills entirely from the packaged file.
            DataTable globalConfigurations = oConfiguratorSQLInteractions.GetAllGlobalConfigurations(strWebAppGUID);

            logger.Info("About to create temp XML file");
            // create a temporary xml document.
            StringBuilder sb = new StringBuilder();
            // The document built here has the /configuration/appSettings/add shape that every
            // XPath query in MergeConfig expects.
            sb.AppendLine("<configuration>");
            sb.AppendLine("<appSettings>");
            // Keyed by the single characters that the regex below matches. Each character in the
            // regex class needs an entry here, or the lambda throws KeyNotFoundException.
            var replacements = new Dictionary<string, string>()
            {
                    {"<", "&lt;"},
                    {">", "&gt;"},
                    {"\"", "&quot;"},
                    {"'", "&apos;"},
                    {"&", "&amp;"}
            };
            Regex rgx = new Regex("[<>\"'&]");
            string strvalue;
            foreach (DataRow row in globalConfigurations.Rows)
            {
                // One regex pass escapes every special character from the original value, so the
                // "&" produced by an earlier entity is never escaped again. For example, a<b&c
                // becomes a&lt;b&amp;c. A null or DBNull value becomes an empty string.
                strvalue = rgx.Replace(Convert.ToString(row["Value"]), m => replacements[m.Value]);
                // row["Name"] is formatted through its ToString, so a DBNull name yields an empty
                // key attribute.
                sb.AppendLine(String.Format("<add key=\"{0}\" value=\"{1}\" />", row["Name"], strvalue));

            }
            sb.AppendLine("</appSettings>");
            sb.AppendLine("</configuration>");
            //Get the config file path
            string tempConfigFilePath = Path.GetTempFileName();
            logger.Info("Temporary zentevex config path:{0}", tempConfigFilePath);
            //Write the content into file
            File.WriteAllText(tempConfigFilePath, sb.ToString(), System.Text.Encoding.UTF8);
            XmlDocument xmlDocumentOriginal = new XmlDocument();
            // Loading parses the UTF-8 text back into a DOM. From here on only the in-memory
            // document is used, so the temporary file is deleted right away.
            xmlDocumentOriginal.Load(tempConfigFilePath);
            InstallationUtility.DeleteFileIfExists(tempConfigFilePath);

            // for keys which are not in db - from zentevex.config file
            MergeConfig(strlocalUrl, xmlDocumentOriginal);

            // The merged document is returned as text; this method saves no configuration file.
            string returnValue = InstallationUtility.GetString(xmlDocumentOriginal);

            trace_logger.Exiting();
            return returnValue;
        }

        /// <summary>
        /// Loads an existing config file and converts it in place: the impersonation password is
        /// moved to the new encryption, and path-valued keys are rewritten to locations under the
        /// farm's setup path or wwwroot path. Each key is changed only if it is already present;
        /// absent keys are not added here. The document is then merged in the same way as the
        /// database-built one.
        /// </summary>
        public string MergeOldZentevexConfig(string strlocalUrl, string zentevexConfigPath, string pstrWebAppId)
        {
            trace_logger.Entering();

            logger.Info("About to load shareviconfig:{0}", zentevexConfigPath);
            XmlDocument xmlDocumentOriginal = new XmlDocument();
            xmlDocumentOriginal.Load(zentevexConfigPath);

            logger.Info("Verify if the first node is of type XML declaration.");
            XmlNode firstChildNode = xmlDocumentOriginal.FirstChild;
            // With the declaration removed, the returned text matches the shape of the document
            // that MergeNewZentevexConfig builds, which has no declaration. Load rejects an empty
            // file, so FirstChild is not null here.
            if (firstChildNode.NodeType == XmlNodeType.XmlDeclaration)
            {
                logger.Info("About to remove XML declaration.");
                xmlDocumentOriginal.RemoveChild(firstChildNode);
            }

            ZenteVex.WFDatabaseConfigurator.SharepointFarmInteractions oSharepointFarmInteractions = new ZenteVex.WFDatabaseConfigurator.SharepointFarmInteractions(pstrWebAppId);

            //Get the value, decrypt and encrypt
            //update the new value in zentevex.config
            XmlNode xmlZentevexConfigPathNode = xmlDocumentOriginal.SelectSingleNode("/configuration/appSettings/add[@key='SharePointImpersonationPassword']");
            string strValue;
            // The element must carry a value attribute, because its Value is read directly. The
            // value is decrypted with the old scheme, wrapped in a SecureString and encrypted
            // again. Removing and re-appending the attribute puts value after key.
            if (xmlZentevexConfigPathNode != null)
            {
                logger.Info("Get the value of SharePointImpersonationPassword key.");
                strValue = xmlZentevexConfigPathNode.Attributes.GetNamedItem("value").Value;
                logger.Info("About to decrypt old password.");
                strValue = oSharepointFarmInteractions.DecryptOld(strValue);
                logger.Info("About to encrypt with new mechanism.");
                strValue = oSharepointFarmInteractions.Encrypt(oSharepointFarmInteractions.ToSecureString(strValue));
                logger.Info("Updating SharePointImpersonationPassword.");
                xmlZentevexConfigPathNode.Attributes.RemoveNamedItem("value");
                XmlAttribute xmlIntervalAttribute = xmlDocumentOriginal.CreateAttribute("value");
                xmlIntervalAttribute.Value = strValue;
                xmlZentevexConfigPathNode.Attributes.Append(xmlIntervalAttribute);
            }
            //Get the value and replace path
            //update the new value in zentevex.config
            xmlZentevexConfigPathNode = xmlDocumentOriginal.SelectSingleNode("/configuration/appSettings/add[@key='ZenteVexConfigDirectory']");
            // The old value is discarded, not edited. The new value is derived from the setup
            // path: for example, a setup path S gives S\WorkflowRoot\Config. Appending a fresh
            // attribute works even if the element had no value attribute before.
            if (xmlZentevexConfigPathNode != null)
            {
                logger.Info("Get the value of ZenteVexConfigDirectory key.");
                xmlZentevexConfigPathNode.Attributes.RemoveNamedItem("value");
                XmlAttribute xmlIntervalAttribute = xmlDocumentOriginal.CreateAttribute("value");
                string pstrLayoutsFullPath = oSharepointFarmInteractions.GetGenericSetupPath(String.Empty);
                pstrLayoutsFullPath = Path.Combine(pstrLayoutsFullPath, @"WorkflowRoot\Config");
                xmlIntervalAttribute.Value = pstrLayoutsFullPath;
                xmlZentevexConfigPathNode.Attributes.Append(xmlIntervalAttribute);
            }

            //Get the value and replace path
            //update the new value in zentevex.config
            xmlZentevexConfigPathNode = xmlDocumentOriginal.SelectSingleNode("/configuration/appSettings/add[@key='TempDirectory']");
            // Gets the same treatment as above, with S\WorkflowRoot\temp as the new value.
            if (xmlZentevexConfigPathNode != null)
            {
                logger.Info("Get the value of TempDirectory key.");
                xmlZentevexConfigPathNode.Attributes.RemoveNamedItem("value");
                XmlAttribute xmlIntervalAttribute = xmlDocumentOriginal.CreateAttribute("value");
                string pstrLayoutsFullPath = oSharepointFarmInteractions.GetGenericSetupPath(String.Empty);
                pstrLayoutsFullPath = Path.Combine(pstrLayoutsFullPath, @"WorkflowRoot\temp");
                xmlIntervalAttribute.Value = pstrLayoutsFullPath;
                xmlZentevexConfigPathNode.Attributes.Append(xmlIntervalAttribute);
            }

            //Get the value and replace path
            //update the new value in zentevex.config
            xmlZentevexConfigPathNode = xmlDocumentOriginal.SelectSingleNode("/configuration/appSettings/add[@key='PublicTempDirectory']");
            // The only rewritten key based on the wwwroot directory instead of the setup path. A
            // wwwroot path W gives W\zentevex.
            if (xmlZentevexConfigPathNode != null)
            {
                logger.Info("Get the value of PublicTempDirectory key.");
                xmlZentevexConfigPathNode.Attributes.RemoveNamedItem("value");
                XmlAttribute xmlIntervalAttribute = xmlDocumentOriginal.CreateAttribute("value");
                string pstrWWWRootFullPath = oSharepointFarmInteractions.GetWWWRootDirectoryPath();
                string strZentevexWwwroot = Path.Combine(pstrWWWRootFullPath, "zentevex");

                logger.Debug("Adding PublicTempDirectory");
                xmlIntervalAttribute.Value = strZentevexWwwroot;
                xmlZentevexConfigPathNode.Attributes.Append(xmlIntervalAttribute);
            }

            //Get the value and replace path
            //update the new value in zentevex.config
            xmlZentevexConfigPathNode = xmlDocumentOriginal.SelectSingleNode("/configuration/appSettings/add[@key='ReportXml']");
            // Points at a file rather than a folder: S\WorkflowRoot\Config\ReportTemplates.xml.
            if (xmlZentevexConfigPathNode != null)
            {
                logger.Info("Get the value of ReportXml key.");
                xmlZentevexConfigPathNode.Attributes.RemoveNamedItem("value");
                XmlAttribute xmlIntervalAttribute = xmlDocumentOriginal.CreateAttribute("value");
                string pstrLayoutsFullPath = oSharepointFarmInteractions.GetGenericSetupPath(String.Empty);
                pstrLayoutsFullPath = Path.Combine(pstrLayoutsFullPath, @"WorkflowRoot\Config\ReportTemplates.xml");

                logger.Debug("Adding ReportXml");
                xmlIntervalAttribute.Value = pstrLayoutsFullPath;
                xmlZentevexConfigPathNode.Attributes.Append(xmlIntervalAttribute);
            }

            // Takes the setup path itself, with nothing appended.
            xmlZentevexConfigPathNode = xmlDocumentOriginal.SelectSingleNode("/configuration/appSettings/add[@key='SharePointRoot']");
            if (xmlZentevexConfigPathNode != null)
            {
                logger.Info("Get the value of SharePointRoot key.");
                xmlZentevexConfigPathNode.Attributes.RemoveNamedItem("value");
                XmlAttribute xmlIntervalAttribute = xmlDocumentOriginal.CreateAttribute("value");
                string pstrLayoutsFullPath = oSharepointFarmInteractions.GetGenericSetupPath(String.Empty);
                logger.Debug("Adding SharePointRoot");
                xmlIntervalAttribute.Value = pstrLayoutsFullPath;
                xmlZentevexConfigPathNode.Attributes.Append(xmlIntervalAttribute);

            }
            // for keys which are not in zentevex.config - from db
            MergeConfig(strlocalUrl, xmlDocumentOriginal);

            // Keys already in the old file keep the values set above, because MergeConfig only
            // adds keys it cannot find.
            string returnValue = InstallationUtility.GetString(xmlDocumentOriginal);

            trace_logger.Exiting();
            return returnValue;
        }

        /// <summary>
        /// Copies into xmlDocumentOriginal every add element from the zentevex.config in
        /// DBScriptsPath whose key is not already present, so existing values always win. It then
        /// sets LocalUrl and strips the database credential keys. It throws if that file is
        /// missing. It requires /configuration/appSettings in the original as soon as one key has
        /// to be copied.
        /// </summary>
        private static void MergeConfig(string strlocalUrl, XmlDocument xmlDocumentOriginal)
        {
            XmlNode xmlNode;
            XmlAttribute xmlAttr;
            string strFormetedFile = "zentevex.config";
            // DBScriptsPath and the file name are joined with a single literal backslash.
            string pathToConfig = string.Format("{0}\\{1}", InstallConfiguration.DBScriptsPath, strFormetedFile);

            if (File.Exists(pathToConfig))
            {
                logger.Info("Config Path:" + pathToConfig);

                XmlDocument xmlDocumentNew = new XmlDocument();
                StreamReader oStreamReader = new StreamReader(pathToConfig);
                xmlDocumentNew.Load(oStreamReader);
                oStreamReader.Close();

                XmlNode xmlNodeSW = xmlDocumentOriginal.SelectSingleNode("/configuration/appSettings");
                // Only add elements directly under appSettings are read; any other element in the
                // packaged file is ignored.
                XmlNodeList xmlNodeList = xmlDocumentNew.SelectNodes("/configuration/appSettings/add");
                foreach (XmlNode node in xmlNodeList)
                {
                    // Every add element in the packaged file needs a key attribute. The key is
                    // placed inside a single-quoted XPath literal, so a key containing an
                    // apostrophe would make the query invalid.
                    string key = node.Attributes["key"].Value;
                    XmlNode matchingElement = xmlDocumentOriginal.SelectSingleNode("/configuration/appSettings/add[@key='" + key + "']");
                    // Example: the original has A=1 and the packaged file has A=2 and B=3. A stays
                    // 1, and a copy of B=3 is appended. If the packaged file lists a key twice,
                    // the first copy is appended and the second then finds it and is skipped.
                    if (matchingElement == null)
                    {
                        // Create an alias for the node.
                        XmlNode oNode = xmlDocumentOriginal.ImportNode(node, true);
                        // ImportNode with deep=true makes a copy, with attributes, owned by the
                        // original document. A node owned by another document cannot be appended
                        // directly.
                        xmlNodeSW.AppendChild(oNode);
                    }
                }

                //Get the value of LocalUrl key
                //replace it with new value
                xmlNode = xmlDocumentOriginal.SelectSingleNode("/configuration/appSettings/add[@key='LocalUrl']");

                // LocalUrl is replaced only when the key already exists with a different value; if
                // neither file has it, it is not created.
                if (xmlNode != null && xmlNode.Attributes["value"] != null && xmlNode.Attributes["value"].Value != null && xmlNode.Attributes["value"].Value != strlocalUrl)
                {
                    //replace the value                    
                    logger.Info("LocalUrl is different in zentevex.config.");
                    logger.Info("zentevex.config value: " + xmlNode.Attributes["value"].Value);
                    logger.Info("Retrieved value: " + strlocalUrl);
                    // Same pattern as the other updates: the old attribute is removed and a new
                    // one is appended.
                    xmlNode.Attributes.RemoveNamedItem("value");
                    xmlAttr = xmlDocumentOriginal.CreateAttribute("value");
                    xmlAttr.Value = strlocalUrl;
                    xmlNode.Attributes.Append(xmlAttr);
                }
                // Ensure that the config file does not contain any old db credentials.
                xmlNode = xmlDocumentOriginal.SelectSingleNode("/configuration/appSettings/add[@key='DatabaseImpersonationPassword']");
                // These removals run after the copy loop, so the four credential keys are dropped
                // whether they came from the original document or were just copied in. Each query
                // removes the first matching element.
                if (xmlNode != null)
                {
                    logger.Info("Remove DatabaseImpersonationPassword key.");
                    xmlNode.ParentNode.RemoveChild(xmlNode);
                }
                xmlNode = xmlDocumentOriginal.SelectSingleNode("/configuration/appSettings/add[@key='DatabaseImpersonationDomain']");
                if (xmlNode != null)
                {
                    logger.Info("Remove DatabaseImpersonationDomain key.");
                    xmlNode.ParentNode.RemoveChild(xmlNode);
                }

                xmlNode = xmlDocumentOriginal.SelectSingleNode("/configuration/appSettings/add[@key='DatabaseImpersonationUsername']");
                if (xmlNode != null)
                {
                    logger.Info("Remove DatabaseImpersonationUsername key.");
                    xmlNode.ParentNode.RemoveChild(xmlNode);
                }

                xmlNode = xmlDocumentOriginal.SelectSingleNode("/configuration/appSettings/add[@key='SqlConnection']");
                if (xmlNode != null)
                {
                    logger.Info("Remove SqlConnection key.");
                    xmlNode.ParentNode.RemoveChild(xmlNode);
                }
            }
            else
            {
                logger.Info("zentevex.config DOES NOT exist.");
                // Nothing has been changed before this check, but both merge methods fail here
                // without returning a document.
                throw new Exception("Zentevex.config file not found.");
            }

        }
    }

    /// <summary>
    /// Deploys a solution to the given web applications for a compatibility level range by building
    /// the argument list that a non-public language pack method expects and invoking it.
    /// </summary>
    internal class CompatibilityDeployer
    {
        public static void Deploy(SPSolution solution, Collection<SPWebApplication> applications, int minCompat, int maxCompat, ILog log)
        {
            SPSolutionLanguagePack languagePack = solution.GetLanguagePack(0u);
            SPCompatibilityRange range = new SPCompatibilityRange(minCompat, maxCompat);

            Type spSolutionLanguagePackType = languagePack.GetType();
            // The types must match the target method's parameters in order. Otherwise GetMethod
            // returns null and the Invoke below fails. applications.GetType() gives the runtime
            // type, so the collection passed in must be of exactly the type the method declares.
            Type[] typeArray = new Type[]{
                typeof(DateTime),
                applications.GetType(),
                typeof(SPSolutionDeploymentJobType),
                typeof(bool),
                typeof(bool),
                typeof(bool),
                range.GetType()
            };

            // One modifier entry per argument. All entries default to false, so every argument is
            // passed by value.
            ParameterModifier[] modifiers = { new ParameterModifier(7) };

            MethodInfo methodInfo = spSolutionLanguagePackType.GetMethod("CreateSolutionDeployTimerJob", BindingFlags.Instance | BindingFlags.NonPublic,
                null, typeArray, modifiers);

            DateTime immediateJobTime = GetImmediateJobTime();

            // The order mirrors typeArray: job time, target applications, the default job type,
            // three flags passed as true, true and false, and then the range.
            object[] objs = {
                immediateJobTime,
                applications,
                default(SPSolutionDeploymentJobType),
                true,
                true,
                false,
                range

            };

            methodInfo.Invoke(languagePack, objs);
        }

        protected static DateTime GetImmediateJobTime()
        {
            // One day before the current local time, so a job given this time is already due when
            // it is created.
            return DateTime.Now - TimeSpan.FromDays(1);
        }
    }

    /// <summary>
    /// Only the site's ID is copied from the SPSite, so the struct holds no reference to the site
    /// object. Copying the struct copies the list reference, so all copies share and change one
    /// feature list.
    /// </summary>
    public struct SiteLoc
    {
        public Guid SiteId;
        public List<Guid?> featureList;

        public SiteLoc(SPSite site)
        {
            this.SiteId = site.ID;
            this.featureList = new List<Guid?>();
        }
    }

    public struct WebLoc
    {
        /// <summary>
        /// readonly stops reassigning siteInfo or its fields outside the constructor, but a list
        /// stored in its featureList can still be changed.
        /// </summary>
        public readonly SiteLoc siteInfo;
        public readonly Guid WebId;
        public List<Guid?> featureList;

        /// <summary>
        /// siteInfo is filled field by field, and its featureList is left null, unlike in
        /// SiteLoc(SPSite). Code that reads siteInfo.featureList from a WebLoc must therefore allow
        /// for null.
        /// </summary>
        public WebLoc(SPWeb web)
        {
            this.WebId = web.ID;
            this.siteInfo.SiteId = web.Site.ID;
            this.siteInfo.featureList = null;
            this.featureList = new List<Guid?>();
        }
    }
}

using System;
using System.Collections;
using System.Xml;

namespace CodePlex.SharePointInstaller
{
    /// <summary>
    /// This class contains the implementation of the merging the existing plugins with the new ones.
    /// The separation just keeps the code better organized.
    /// </summary>
    class MergePluginDescImpl
    {
        private static ZenteVex.SVCore.SVLogger logger = ZenteVex.SVCore.SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static ZenteVex.SVCore.SVLogger trace_logger = ZenteVex.SVCore.SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

        public MergePluginDescImpl()
        {
        }

        /// <summary>
        /// Merges plugins that are in the file (newFilename) with the ones that are currently deployed.
        /// </summary>
        /// <param name="strWebAppGUID">Web app GUID for the desired web application.</param>
        /// <param name="newFilename">The filename of the plugins we are going to deploy.</param>
        /// <param name="oldFilename">The filename of the currently saved plugins for the specified web application.</param>
        public string MergeFiles(string strWebAppGUID, string newFilename,string oldFilename)
        {
            trace_logger.Entering();
            logger.Info("About to load the Plugin file.");
            XmlDocument theOldXmlDocument = new XmlDocument();
            // With no resolver, external DTDs and entities are not fetched while loading.
            theOldXmlDocument.XmlResolver = null;
            theOldXmlDocument.Load(oldFilename);

            // Get the first child to check if it is XML declaration.
            logger.Info("Verify if the first node is of type XML declaration.");
            XmlNode xmlNode = theOldXmlDocument.FirstChild;

            //  Verify if it is an XML Declaration.
            if (xmlNode.NodeType == XmlNodeType.XmlDeclaration)
            {
                logger.Info("About to remove XML declaration.");
                theOldXmlDocument.RemoveChild(xmlNode);
            }

            string strResult = MergePlugins(strWebAppGUID, newFilename, theOldXmlDocument);

            trace_logger.Exiting();
            return strResult;
        }

        /// <summary>
        /// Merges plugins that are stored in the database with the ones that are currently stored in the file (newFilename).
        /// </summary>
        /// <param name="strWebAppGUID">Web app GUID for the desired web application.</param>
        /// <param name="newFilename">The filename of the plugins we are going to deploy.</param>
        /// <returns>XML for the given web app.</returns>
        public string MergeFiles(string strWebAppGUID, string newFilename)
        {
            trace_logger.Entering();

            // Create plugin registry from the DB
            ZenteVex.WFDatabaseConfigurator.SharepointFarmInteractions farmInteractions = new ZenteVex.WFDatabaseConfigurator.SharepointFarmInteractions(strWebAppGUID);

            logger.Info("About to get connection string Farm property.");
            string theConnectionString = farmInteractions.GetFarmProperty("RaltaFenConnectionString", true);
            logger.Info("Web App GUID:" + strWebAppGUID);
            logger.Info("File Name:" + newFilename);

            logger.Info("About to get all plugins.");
            ZenteVex.WFDatabaseConfigurator.SQLInteractions sqlInteractions = new ZenteVex.WFDatabaseConfigurator.SQLInteractions(theConnectionString);
            System.Data.DataTable theDataTable = sqlInteractions.GetAllPlugins(strWebAppGUID);

            logger.Info("About to create XML file");
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            // The root lets the "/PluginRegistry/Plugin" queries in MergePlugins match the stored
            // fragments.
            stringBuilder.Append("<PluginRegistry>");

            logger.Info("About to add plugins.");
            foreach (System.Data.DataRow dr in theDataTable.Rows)
            {
                // Each row is expected to hold one Plugin element. A DBNull value appends nothing.
                // With no rows the registry is empty, so every new plugin is added.
                stringBuilder.Append(dr["MetaData"]);
            }

            stringBuilder.Append("</PluginRegistry>");

            logger.Info("About to load XMLDocument.");
            XmlDocument theOldXmlDocumentFromDB = new XmlDocument();
            theOldXmlDocumentFromDB.XmlResolver = null;
            theOldXmlDocumentFromDB.LoadXml(stringBuilder.ToString());

            string strResult = MergePlugins(strWebAppGUID, newFilename, theOldXmlDocumentFromDB);

            trace_logger.Exiting();

            return strResult;
        }


        /// <summary>
        /// Internal method that performs the merge operation.
        /// </summary>
        /// <param name="strWebAppGUID">Web app GUID for the desired web application.</param>
        /// <param name="newFilename">The filename of the plugins we are going to deploy.</param>
        /// <returns>XML code for the merged plugins.</returns>
        private string MergePlugins(string strWebAppGUID, string newFilename,XmlDocument theOldXmlDocument)
        {
            trace_logger.Entering();
            string strMergedPlugins;
            try
            {
                logger.Info("Web App GUID:" + strWebAppGUID);
                logger.Info("New File Name:" + newFilename);
                logger.Info("About to load XML document.");

                XmlDocument theNewXmlDocument = new XmlDocument();
                theNewXmlDocument.XmlResolver = null;
                theNewXmlDocument.Load(newFilename);

                // Now process all plugin definitions
                logger.Info("About to select plugin nodes xml.");
                XmlNodeList theNewXmlNodeList = theNewXmlDocument.SelectNodes("/PluginRegistry/Plugin");

                foreach (XmlNode node in theNewXmlNodeList)
                {
                    // Class and Assembly are required. A missing one throws here and is rewrapped
                    // below.
                    string theClass = node.Attributes["Class"].Value;
                    string theAssembly = node.Attributes["Assembly"].Value;

                    logger.Info("Processing plugin class:" + theClass);

                    // Plugins are matched on the Class and Assembly pair, not on Name. Values go
                    // through ToXPathLiteral so a quote inside them cannot break the query.
                    XmlNode oldNode = theOldXmlDocument.SelectSingleNode("/PluginRegistry/Plugin[@Class=" + ToXPathLiteral(theClass) + " and @Assembly = " + ToXPathLiteral(theAssembly) + "]");
                    XmlNode parametersNode;

                    if (oldNode == null)
                    {
                        // The node belongs to the new document, so it must be imported before it
                        // can join the saved one.
                        oldNode = theOldXmlDocument.ImportNode(node, true);
                        theOldXmlDocument.DocumentElement.AppendChild(oldNode);
                    }
                    else
                    {
                        // Parameters are replaced as a whole, not merged. If the new plugin has no
                        // Parameters element, the saved one is dropped.
                        parametersNode = oldNode.SelectSingleNode("./Parameters");
                        if (parametersNode != null)
                        {
                            oldNode.RemoveChild(parametersNode);
                        }

                        // Update Parameters
                        parametersNode = node.SelectSingleNode("./Parameters");
                        if (parametersNode != null)
                        {
                            XmlNode importNode = theOldXmlDocument.ImportNode(parametersNode, true);
                            if (importNode != null)
                            {
                                oldNode.AppendChild(importNode);
                            }
                        }

                        // Update attributes
                        foreach (XmlAttribute theAttribute in node.Attributes)
                        {
                            XmlAttribute attrib = oldNode.Attributes[theAttribute.Name];
                            if (attrib != null)
                            {
                                oldNode.Attributes.Remove(attrib);
                            }
                            attrib = theOldXmlDocument.CreateAttribute(theAttribute.Name);
                            attrib.Value = theAttribute.Value;
                            oldNode.Attributes.Append(attrib);
                        }
                    }
                }

                logger.Info("About the sort the merge XML.");

                //Reorder the result.
                ArrayList strListNames = new ArrayList();

                // This selects again so plugins appended during the merge are sorted too.
                theNewXmlNodeList = theOldXmlDocument.SelectNodes("/PluginRegistry/Plugin");
                foreach (XmlNode node in theNewXmlNodeList)
                {
                    // Every plugin, old or new, must have a Name attribute. A missing one throws
                    // here, and the catch below rewraps it.
                    strListNames.Add(node.Attributes["Name"].Value);
                }

                // ArrayList.Sort uses the default comparer, which compares strings by the current
                // culture.
                strListNames.Sort();

                foreach (String str in strListNames)
                {
                    // Each name is moved to the end in sorted order, so once the loop ends the
                    // children are in sorted order.
                    XmlNode node = theOldXmlDocument.SelectSingleNode("/PluginRegistry/Plugin[@Name=" + ToXPathLiteral(str) + "]");
                    if (node != null)
                    {
                        node.ParentNode.RemoveChild(node);
                        theOldXmlDocument.DocumentElement.AppendChild(node);
                    }
                }

            }
            catch (Exception ex)
            {
                // Callers get a plain Exception carrying only the original message. The original
                // type and stack trace are not kept.
                throw new Exception("Exception occurred during plugins merge:" + ex.Message);
            }

            // This runs outside the try, so serialization errors reach the caller unwrapped.
            strMergedPlugins = InstallationUtility.GetString(theOldXmlDocument);

            trace_logger.Exiting();
            return strMergedPlugins;
        }

        /// <summary>
        /// Builds an XPath string literal for the given value, whatever quotes it holds.
        /// </summary>
        private static string ToXPathLiteral(string value)
        {
            if (value == null)
            {
                return "''";
            }
            if (value.IndexOf('\'') < 0)
            {
                return "'" + value + "'";
            }
            if (value.IndexOf('"') < 0)
            {
                return "\"" + value + "\"";
            }
            // Wraps a value holding both quote kinds as alternating pieces. For a'b"c this gives
            // concat('a', "'", 'b"c'), since XPath 1.0 literals have no escape syntax.
            return "concat('" + value.Replace("'", "', \"'\", '") + "')";
        }
    }
}

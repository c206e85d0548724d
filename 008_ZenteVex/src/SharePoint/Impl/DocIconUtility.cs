/*
 * Loads the SharePoint document-icon XML file once and answers lookups of icon entries by program
 * id or by file extension. The first lookup of either kind calls InitializeTables, which reads the
 * file and fills two static Hashtables, one per key kind. Later lookups reuse those tables. Both
 * public lookups take the same lock, so the one-time load runs inside it and two threads cannot
 * build the tables at once.
 */
using System.Xml;
using System.IO;
using ZenteVex.Core;

namespace ZenteVex.SharePoint.Impl
{
    public class DocIconUtility
    {

        public DocIconUtility()
        {
        }

        /// <summary>
        /// Static caches shared by all callers; they stay null until InitializeTables succeeds, and
        /// both are filled by the same call.
        /// </summary>
        private static System.Collections.Hashtable progIdTable;
        private static System.Collections.Hashtable extensionTable;

        private static readonly object svLock = new object();

        private static System.Collections.Hashtable GetProgIdTable()
        {
            if (progIdTable == null)
            {
                InitializeTables();
            }
            return progIdTable;
        }

        private static System.Collections.Hashtable GetExtensionTable()
        {
            if (extensionTable == null)
            {
                InitializeTables();
            }
            return extensionTable;
        }

        /// <summary>
        /// The path is the configured SharePointRoot value with the relative template path
        /// appended, so a root ending in a backslash yields a doubled separator. If opening or
        /// parsing the file throws, the tables are never assigned, and the next lookup retries the
        /// load.
        /// </summary>
        private static void InitializeTables()
        {
            IConfigurationFactory cfgFactory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
            IConfiguration aggregateConfiguration = cfgFactory.GetConfiguration(null);
            string path = aggregateConfiguration.GetValue("SharePointRoot");
            path += @"\template\xml\docicon.xml";
            FileStream fs = new FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
            XmlDocument xd = new XmlDocument();
            xd.Load(fs);
            // The stream is closed as soon as the document is in memory, so the file is not held
            // open while the nodes are walked.
            fs.Close();
            XmlNodeList nl = xd.GetElementsByTagName("ByProgID");
            progIdTable = new System.Collections.Hashtable();
            // Only the first ByProgID element is read; if there is none, the table stays empty and
            // every program-id lookup returns null.
            if (nl.Count > 0)
            {
                XmlNode n = nl[0];
                if (n.HasChildNodes)
                {
                    XmlNodeList nl2 = n.ChildNodes;
                    foreach (XmlNode n2 in nl2)
                    {
                        // Text and comment child nodes have no Attributes and are skipped, as are
                        // elements whose Key is missing or empty.
                        string key = n2.Attributes != null && n2.Attributes["Key"] != null ? n2.Attributes["Key"].Value : null;
                        if (key != null && key.Length > 0)
                        {
                            string value = n2.Attributes["Value"] != null ? n2.Attributes["Value"].Value : null;
                            string editText = n2.Attributes["EditText"] != null ? n2.Attributes["EditText"].Value : null;
                            string openControl = n2.Attributes["OpenControl"] != null ? n2.Attributes["OpenControl"].Value : null;
                            // Hashtable.Add throws ArgumentException on a repeated Key, which
                            // aborts the rest of the load.
                            progIdTable.Add(key, new DocIconInfo(key, null, value, editText, openControl));
                        }
                    }
                }
            }
            nl = xd.GetElementsByTagName("ByExtension");
            extensionTable = new System.Collections.Hashtable();
            if (nl.Count > 0)
            {
                XmlNode n = nl[0];
                if (n.HasChildNodes)
                {
                    XmlNodeList nl2 = n.ChildNodes;
                    foreach (XmlNode n2 in nl2)
                    {
                        string key = n2.Attributes != null && n2.Attributes["Key"] != null ? n2.Attributes["Key"].Value : null;
                        if (key != null && key.Length > 0)
                        {
                            string value = n2.Attributes["Value"] != null ? n2.Attributes["Value"].Value : null;
                            string editText = n2.Attributes["EditText"] != null ? n2.Attributes["EditText"].Value : null;
                            string openControl = n2.Attributes["OpenControl"] != null ? n2.Attributes["OpenControl"].Value : null;
                            // Keys are compared with the default case-sensitive string equality,
                            // so an extension must match the file's Key casing exactly.
                            extensionTable.Add(key, new DocIconInfo(null, key, value, editText, openControl));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns null for an unknown program id, because the Hashtable indexer yields null for a
        /// missing key; a null argument makes the indexer throw ArgumentNullException.
        /// </summary>
        public static DocIconInfo GetByProgId(string theProgId)
        {
            lock (svLock)
            {
                System.Collections.Hashtable pt = GetProgIdTable();
                return (DocIconInfo)pt[theProgId];
            }
        }

        /// <summary>
        /// Works the same way as GetByProgId, but searches the table built from the ByExtension
        /// element.
        /// </summary>
        public static DocIconInfo GetByExtension(string theExtension)
        {
            lock (svLock)
            {
                System.Collections.Hashtable at = GetExtensionTable();
                return (DocIconInfo)at[theExtension];
            }
        }

    }
}

/*
 * Loads field metadata from the site template's ONET.XML and serves it by list base type. The
 * public lookup takes a static lock and then builds a two-level static table lazily on first use.
 * The outer Hashtable maps the integer value of each BaseType's Type attribute to an inner
 * Hashtable. Each inner Hashtable maps a field's Name attribute to a FieldMetaDataInfo that pairs
 * that name with its DisplayName. Once the table is non-null, the file is not read again.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using System.Collections;
using Microsoft.SharePoint;
using ZenteVex.Core;
using ZenteVex.SVCore;

namespace ZenteVex.SharePoint.Impl
{
    /// <summary>
    /// Immutable pair of a field's display title and internal name, taken from the DisplayName and
    /// Name attributes of a Field element.
    /// </summary>
    public class FieldMetaDataInfo
    {
        // members
        private string title;
        private string internalName;

        // Constructor
        public FieldMetaDataInfo(string theTitle, string theInternalName)
        {
            title = theTitle;
            internalName = theInternalName;
        }

        // Properties
        public string Title
        {
            get { return title; }
        }

        public string InternalName
        {
            get { return internalName; }
        }
    }

    public class SPConfigurationUtility
    {
        static private object svLock = new object();

        private static Hashtable fieldMetaDataTable;

        /// <summary>
        /// Reached only through GetFieldMetaDataTable, which the public lookup calls under svLock.
        /// The relative path is appended directly to the configured root, so a root of C:\SP gives
        /// C:\SP\template\SiteTemplates\SV\XML\ONET.XML.
        /// </summary>
        private static void InitializeFieldMetaDataTable()
        {
            // Get the Configuration object
            IConfigurationFactory configurationFactory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
            IConfiguration conf = configurationFactory.GetConfiguration(null);

            // Get the root location of the Share Point installation
            string sharepointRoot = conf.GetValue("SharePointRoot");

            // Relative path of the ONET file
            string filePath = @"\template\SiteTemplates\SV\XML\ONET.XML";

            // Give read access to all
            FileStream fs = new FileStream(sharepointRoot + filePath, FileMode.Open, FileAccess.Read, FileShare.Read);

            XmlDocument xmlDoc = new XmlDocument();
            // With a null resolver, external resources such as DTDs or entities referenced by the
            // file are not fetched during Load.
            xmlDoc.XmlResolver = null;
            xmlDoc.Load(fs);

            fs.Close();

            fieldMetaDataTable = new Hashtable();

            // Select all the BaseTypes
            XmlNodeList baseTypes = xmlDoc.SelectNodes("/Project/BaseTypes/BaseType");
           
            foreach (XmlNode baseType in baseTypes)
            {
                // A BaseType without a Type attribute makes this indexer return null and the build
                // throw; the same holds for a Field without DisplayName or Name below.
                string type = baseType.Attributes["Type"].Value;

                // Select all the fields for the current type
                XmlNodeList fields = baseType.SelectNodes("MetaData/Fields/Field");

                Hashtable ht = new Hashtable();

                foreach (XmlNode field in fields)
                {                    
                    FieldMetaDataInfo fieldMetadata = new FieldMetaDataInfo(field.Attributes["DisplayName"].Value, field.Attributes["Name"].Value);
                    // Keyed by internal name, so if one BaseType repeats a Name, only the last
                    // Field with that name is kept.
                    ht[fieldMetadata.InternalName] = fieldMetadata;
                }

                // A Type of "1" becomes key 1, and a repeated Type replaces the earlier inner
                // table; non-numeric text makes Convert.ToInt32 throw.
                fieldMetaDataTable[Convert.ToInt32(type)] = ht;
            }
        }

        private static Hashtable GetFieldMetaDataTable()
        {
            // Null means the table has not been built yet; afterwards the static table is reused
            // for the life of the application domain.
            if (fieldMetaDataTable == null)
            {
                InitializeFieldMetaDataTable();
            }

            return fieldMetaDataTable;
        }

        public static Hashtable GetFieldMetaData(int theType)
        {
            Hashtable fields;

            // Need to lock because the static function above will modify object
            lock (svLock)
            {    
                fields = GetFieldMetaDataTable();
                // A type absent from the file yields null, not an empty table. The boxed int
                // argument finds the boxed int keys stored at build time because Hashtable
                // compares keys with Equals.
                return (Hashtable)fields[theType];
            }
        }
    }
}

/*
 * Loads an InfoPath form template (.xsn) from a SharePoint web's Forms library, extracts it into a
 * folder under a temp directory keyed by site, web, item and version, and uses the extracted
 * manifest.xsf to copy values from a filled-in form into a list item. getManifestFile reuses an
 * earlier extraction when the manifest is already there, or else writes the .xsn to disk and hands
 * it to ExpandUtil. getExportFields reads the manifest's field-to-XPath pairs, and
 * updateSharePointItem evaluates each XPath against the form and stores the text in the matching
 * list column.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Schema;
using System.Xml.XPath;
using System.Collections;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

using CabinetFile;

using ZenteVex.SVCore;

namespace SVProcess
{
    /// <summary>
    /// Plain data holder for a workflow: identifiers and names plus four XML documents held as LINQ
    /// XDocument values.
    /// </summary>
    public class PhoneWorkFlowInfo
    {
        public long workflowId { get; set; }
        public String Name { get; set; }
        public String ListName { get; set; }
        public String Description { get; set; }

        public System.Xml.Linq.XDocument DesignXml { get; set; }
        public System.Xml.Linq.XDocument SampleForm { get; set; }
        public System.Xml.Linq.XDocument ManifestXml { get; set; }
        public System.Xml.Linq.XDocument SchemaXsd { get; set; }
    }

    public class SVProcessHelper
    {
        /// <summary>
        /// My standard utility logger.
        /// </summary>
        private static SVLogger logger =
            SVLogManager.GetLogger(
                MethodBase.GetCurrentMethod().DeclaringType.ToString()
            );

        /// <summary>
        /// My Trace Logger. This pretty-prints the entry 
        /// and exit of each method.
        /// </summary>
        private static SVLogger trace_logger =
            SVLogManager.GetLogger(
                "Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString()
            );

        /// <summary>
        /// My Timer logger. This pretty-prints entry
        /// and exit times of methods.
        /// </summary>
        private static SVLogger timer_logger =
            SVLogManager.GetLogger(
                "Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString()
            );

        #region public static methods

        /// <summary>
        /// Every shown member of this class is static, so an instance carries no state.
        /// </summary>
        public SVProcessHelper()
        {
        }

        #region public static methods

        /// <summary>
        /// Serializes the node and its subtree into markup through a StringWriter; the node itself
        /// is left unchanged.
        /// </summary>
        public static string XmlNodeToString(XmlNode theNode)
        {
            TextWriter output = new StringWriter();
            XmlTextWriter xml = new XmlTextWriter(output);
            theNode.WriteTo(xml); // Here we are telling Node to write itself to our XmlWriter.

            output.Close();
            return output.ToString();
        }

        /// <summary>
        /// Returns the UI version of Forms/&lt;theName&gt;.xsn in the given web, for example
        /// "Forms/Expense.xsn" for theName "Expense".
        /// </summary>
        public static String getFormVersion(SPWeb web, string theName)
        {
            string formName = theName + ".xsn";
            SPFile f = web.GetFile("Forms/" + formName);
            return f.UIVersion.ToString();
        }

        /// <summary>
        /// Returns the path of manifest.xsf for the named form, extracting the .xsn only when no
        /// manifest exists yet for this exact version.
        /// </summary>
        public static string getManifestFile(SPWeb web, string tempDir, string theName)
        {
            trace_logger.Entering();
            string formName = theName + ".xsn";

            SPFile f = web.GetFile("Forms/" + formName);
            // The folder path holds the site ID, web ID, list item ID and UI version, so
            // publishing a new form version yields a new folder and a fresh extraction instead of
            // reusing stale files.
            string theFolder = tempDir + @"\form\" + web.Site.ID.ToString() +
               @"\" + web.ID.ToString() + @"\" + f.Item.ID.ToString() +
               @"\" + f.UIVersion.ToString();

            FileInfo fi = new FileInfo(theFolder + @"\manifest.xsf");
            // The manifest's presence is taken as proof of a completed earlier extraction; a
            // folder holding only the copied .xsn does not count.
            if (fi.Exists)
            {
                // if the file exists, then we actually extracted the xsn in a previous
                // step. So, just return the manifest file.
                return theFolder + @"\manifest.xsf";
            }

            DirectoryInfo di = new DirectoryInfo(theFolder);
            if (!di.Exists)
            {
                Directory.CreateDirectory(theFolder);
            }

            // Get the Form.
            byte[] b = f.OpenBinary();
            FileStream fs = new FileStream(
                theFolder + @"\" + formName, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None
                );
            BinaryWriter w = new BinaryWriter(fs);
            w.Write(b, 0, b.Length);
            w.Close();
            fs.Close();

            // Expansion writes into the directory that holds the .xsn, which is theFolder, so the
            // manifest lands beside it.
            ExpandUtil ee = new ExpandUtil();
            ee.ExpandXsn(di.Name, theFolder + @"\" + formName);

            string ret = theFolder + @"\manifest.xsf";

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Return: {0}", ret);
            }

            trace_logger.Exiting();
            return ret;
        }

        /// <summary>
        /// Reads each xsf:field under xsf:listProperties/xsf:fields and pairs its name attribute
        /// (the SharePoint column) with its node attribute (the XPath into the form); the
        /// manifest's root must declare the xsf prefix or the query cannot resolve.
        /// </summary>
        static public InfoPath2SPMap[] getExportFields(string theFile)
        {
            trace_logger.Entering();
            ArrayList ret = new ArrayList();
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(theFile);
            XmlNamespaceManager nsManager = LoadXmlNamespace(xmlDoc);
            XmlNodeList exportList = xmlDoc.SelectNodes("/xsf:xDocumentClass/xsf:listProperties/xsf:fields/xsf:field", nsManager);
            foreach (XmlNode n in exportList)
            {
                // A field element without a name or node attribute makes the indexer return null,
                // and reading Value then throws.
                string fieldName = n.Attributes["name"].Value;
                string xPath = n.Attributes["node"].Value;
                ret.Add(new InfoPath2SPMap(fieldName, xPath));
            }

            trace_logger.Exiting();
            return ret.ToArray(typeof(InfoPath2SPMap)) as InfoPath2SPMap[];
        }

        /// <summary>
        /// Builds a namespace manager only from prefixed declarations on the document's root
        /// element; for example xmlns:my="..." registers prefix "my", while a default xmlns or
        /// declarations on deeper elements are not added.
        /// </summary>
        static public XmlNamespaceManager LoadXmlNamespace(XmlDocument xmlDoc)
        {
            XmlNamespaceManager nsManager = new XmlNamespaceManager(xmlDoc.NameTable);
            foreach (XmlAttribute attr in xmlDoc.DocumentElement.Attributes)
            {
                if (attr.Name.IndexOf("xmlns:") == 0)
                {
                    string prefix = attr.Name.Substring(6);
                    nsManager.AddNamespace(prefix, attr.Value);
                }
            }
            return nsManager;
        }

        /// <summary>
        /// Copies each exported field from the filled-in form into the item's columns; values are
        /// assigned on the item object here.
        /// </summary>
        static public void updateSharePointItem(SPListItem item, XmlDocument theForm, string manifestFile)
        {
            trace_logger.Entering();
            SPList l = item.ParentList;

            InfoPath2SPMap[] ret = getExportFields(manifestFile);

            // Prefixes in the manifest's XPaths are resolved against the form's own root
            // declarations, so the form must declare the same prefixes the manifest uses.
            XmlNamespaceManager nsManager = LoadXmlNamespace(theForm);

            if (ret != null && ret.Length > 0)
            {
                logger.Info("Exported fields is non-null.");
                // Process all export fields.
                foreach (InfoPath2SPMap ipMap in ret)
                {
                    // Get the field from the InfoPath document.
                    string field = ipMap.FieldName;
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Export Field: {0}", field);
                    }
                    logger.Info("About to select the node.");
                    // convert the XPathName to XPath for getting the innerText.
                    XmlNode xpathNode = theForm.SelectSingleNode(
                        "/" + ipMap.XPathName, nsManager
                        );
                    logger.Info("Selected the node.");
                    // The column is looked up by the manifest's field name; if the XPath matched
                    // nothing, xpathNode is null and reading InnerText throws.
                    if (l.Fields[field].Type == SPFieldType.DateTime)
                    {
                        // convert the value to the same format.
                        logger.Info("Field is a date/time.");
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Inner text: {0}", xpathNode.InnerText);
                        }
                        // DateTime.Parse uses the current culture, so the form text must be in a
                        // format that culture accepts.
                        item[field] = System.DateTime.Parse(xpathNode.InnerText);
                    }
                    else
                    {
                        logger.Info("Field is NOT a date/time.");
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Inner text: {0}", xpathNode.InnerText);
                        }
                        item[field] = xpathNode.InnerText;
                    }
                    
                }
            }

            trace_logger.Exiting();
        }

        /// <summary>
        /// Returns the titles of the list's fields that are neither hidden nor inherited from the
        /// base content type, in collection order.
        /// </summary>
        static public String[] getListField(SPList list)
        {
            SPFieldCollection fieldColl = list.Fields;
            ArrayList t = new ArrayList();

            foreach (SPField f in fieldColl)
            {
                if (!f.Hidden && !f.FromBaseType)
                {
                    t.Add(f.Title);
                }
            }

            return (String[])t.ToArray(typeof(string));
        }

        #endregion
        #endregion
    }

    /// <summary>
    /// One manifest mapping: FieldName is the SharePoint column and XPathName the form path; the
    /// internal constructor means only code in this assembly, such as getExportFields, creates
    /// these.
    /// </summary>
    public class InfoPath2SPMap
    {
        public string FieldName;                        // SharePoint fieldName.
        public string XPathName;                        // InfopPath xpath.
        
        internal InfoPath2SPMap(string fieldName, string xPathName)
        {
            FieldName = fieldName;
            XPathName = xPathName;
        }
    }

    /// <summary>
    /// Extracts the entries of a cabinet (.xsn) file next to that file, keeping the entries' inner
    /// paths.
    /// </summary>
    class ExpandUtil
    {
        /// <summary>
        /// Filled by CabinetFile_FileFound with each entry's full name as the cabinet reports it.
        /// </summary>
        private ArrayList cabinetFileList = new ArrayList();

        public ExpandUtil()
        {
        }

        internal void ExpandXsn(String theFolderName, String theXsnFilename)
        {
            FileInfo fi = new FileInfo(theXsnFilename);

            TCabinetFile oFile = new TCabinetFile();
            oFile.FileFound += new EventHandler(this.CabinetFile_FileFound);
            // With inside paths kept, an entry name with folders or ".." could point outside the
            // output directory, which is why each entry is checked below.
            oFile.IgnoreInsidePath = false;
            oFile.OutputDirectory = fi.DirectoryName;
            oFile.Name = theXsnFilename;


            // Entries whose resolved path falls outside the .xsn's directory are skipped rather
            // than extracted.
            foreach (string s in cabinetFileList)
            {
                if (!IsInsideFolder(fi.DirectoryName, s))
                {
                    continue;
                }
                oFile.Extract(s);
            }
        }

        /// <summary>
        /// Resolves the entry against the base folder and checks that the result still starts with
        /// it; for base "C:\t\f", root becomes "C:\t\f\", entry "a\b.xml" gives "C:\t\f\a\b.xml"
        /// (inside) and "..\x" gives "C:\t\x" (outside).
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string entryName)
        {
            string root = Path.GetFullPath(baseFolder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                // The trailing separator stops a sibling such as "C:\t\f2" from passing the prefix
                // test for "C:\t\f".
                root += Path.DirectorySeparatorChar;
            }
            string target = Path.GetFullPath(Path.Combine(root, entryName));
            return target.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The sender is expected to be the TFile that was found; a sender of any other type makes
        /// the cast throw.
        /// </summary>
        internal void CabinetFile_FileFound(object sender, EventArgs e)
        {
            CabinetFile.TFile file = (CabinetFile.TFile)sender;
            cabinetFileList.Add(file.FullName);
        }
    }
}
